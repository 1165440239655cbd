using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Application = Inventor.Application;
using PartDocument = Inventor.PartDocument;

namespace Calsavel;

/// <summary>
/// The boundary editor, in a window of its own: the type and value of what is picked, and the
/// operations on it (splitting and merging, opening edges).
/// </summary>
public sealed partial class BoundaryWindow : Form {
    readonly Application app;
    readonly PartDocument doc;
    readonly Action onChanged;

    // The whole body in one list, one row per body and one per split-off face, each their
    // own boundary.
    readonly ListView list = new() { View = View.Details, FullRowSelect = true,
        HideSelection = false, MultiSelect = true, GridLines = false, Dock = DockStyle.Fill };
    readonly Label help = new() { AutoSize = true, ForeColor = Color.DimGray },    // set in the constructor
    selLabel = new() { AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold) },
    footer = new() { AutoSize = true },
    swatch = new() { AutoSize = true, Text = "■", Font = new Font("Segoe UI", 11F),
        Padding = new Padding(0, 0, 2, 0), Visible = false };   // the colour a boundary wears in the model, beside what is selected
    readonly CheckBox colourTick = new() { Text = "Boundary colours", AutoSize = true };   // set in the constructor, from the setting

    readonly ComboBox type = new() { DropDownStyle = ComboBoxStyle.DropDownList },
        kind = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly FlowLayoutPanel quick = new() { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 0) };   // the three one-click setups
    readonly TextBox value = new();
    readonly Label unit = new() { AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
    readonly ComboBox terrain = new() { DropDownStyle = ComboBoxStyle.DropDownList };   // EN 1991-1-4 Annex A terrain categories, an inlet wind profile
    readonly FanEditor fanEd = new() { Visible = false };                               // shown when the type is Fan: the manufacturer's curve
    readonly Label fanL = new() { Text = "Fan curve:", AutoSize = true,
        Padding = new Padding(0, 6, 0, 0), Visible = false };
    readonly ComboBox dir = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly TextBox vec = new();
    // Turbulence: intensity and length scale.
    readonly Label turbL = new() { Text = "Turbulence:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
    readonly TextBox turbI = new(), turbLen = new();
    readonly Label dirAngle = new() { AutoSize = true, ForeColor = Color.DimGray,
        Padding = new Padding(4, 6, 0, 0) };
    readonly Label tempL = new() { Text = "Temperature:", AutoSize = true,
        Padding = new Padding(0, 6, 0, 0) };
    readonly TextBox tempBox = new();
    readonly Label tempU = new() { AutoSize = true, Padding = new Padding(0, 6, 0, 0), ForeColor = Color.DimGray };
    readonly Label turbU1 = new() { Text = "% intensity ·", AutoSize = true, Padding = new Padding(0, 6, 0, 0) },
        turbU2 = new() { Text = "m length scale", AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
    readonly LinkLabel turbReset = new() { Text = "Use suggested", AutoSize = true,
        Padding = new Padding(0, 6, 0, 0) };
    readonly Button pickBtn = new() { Text = "Pick faces that differ…", AutoSize = true },
        allBtn = new() { Text = "Show all faces", AutoSize = true },
        splitBtn = new() { Text = "Split into faces", AutoSize = true },
        mergeBtn = new() { Text = "Merge selected rows", AutoSize = true },
        removeBtn = new() { Text = "Remove (back to the body's type)", AutoSize = true },
        openingBtn = new() { Text = "Pick an opening edge…", AutoSize = true },
        innerFanBtn = new() { Text = "Fan inside, on a work plane…", AutoSize = true, Visible = false },  // a work plane is location geometry: pick one, then the rotor disc on it
        finishBtn = new() { Text = "Finish picking (Enter)", AutoSize = true, Visible = false },
        cancelPickBtn = new() { Text = "Cancel (Esc)", AutoSize = true, Visible = false },
        doneBtn = new() { Text = "Done", AutoSize = true, MinimumSize = new Size(80, 0) },
        backBtn = new() { Text = "‹ Geometry", AutoSize = true, MinimumSize = new Size(80, 0) };   // back to the model's own panel
    readonly Button okBtn = new() { Text = "OK", AutoSize = true, MinimumSize = new Size(80, 0) },
        applyBtn = new() { Text = "Apply", AutoSize = true, MinimumSize = new Size(80, 0) },
        cancelBtn = new() { Text = "Cancel", AutoSize = true, MinimumSize = new Size(80, 0) };
    /// <summary>
    /// When true, a Cancel closes the form but keeps the session's work (see FormClosing); the
    /// Cancel button clears it.
    /// </summary>
    public bool KeepOnCancel;
    readonly Label stateL = new() { AutoSize = true, Padding = new Padding(6, 8, 0, 0) };
    readonly Label typeL = new() { Text = "Type:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) },
        valueL = new() { Text = "Value:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) },
        terrainL = new() { Text = "Terrain (EN 1991-1-4):", AutoSize = true, Padding = new Padding(0, 6, 0, 0) },
        dirL = new() { Text = "Direction:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
    readonly Label desc = new() { AutoSize = true, ForeColor = Color.FromArgb(85, 95, 107),
        Padding = new Padding(0, 2, 0, 4) };
    readonly Label errL = new() { AutoSize = true, ForeColor = Ui.Amber,              // why the boundaries are not applicable, in the dialog
        Padding = new Padding(4, 6, 0, 0), Visible = false };
    readonly ToolTip tips = new() { AutoPopDelay = 20000, InitialDelay = 300 };       // a fan's full name, where a chip has no room for it
    readonly TableLayoutPanel ed;
    List<BRow> rows = [];                     // the boundaries on offer: one per entire body, and one per split-off face
    readonly HashSet<string> expanded = [];   // the bodies whose split-off faces are shown under their row
    /// <summary>
    /// Empty until the first load, so the first Reload always builds the Type list.
    /// </summary>
    string kindsLoaded = "";                  // what the Type list was loaded for: rebuilding it (a curves folder read) is not repeated
    readonly System.Windows.Forms.Timer fade = new() { Interval = 6000 };                       // the hint strip forgets its message after six seconds
    List<BRow> merging = [];                   // boundaries picked, between pressing Merge and finishing the pick
    readonly List<BRow> multi = [];           // rows whose type is set as one of several rows chosen at once
    readonly CheckBox oneBoundary = new() { Text = "Make them one boundary", AutoSize = true, Visible = false };   // for a merge done over several picks
    readonly Label refuseL = new() { AutoSize = true, ForeColor = Color.FromArgb(198, 40, 40), Visible = false,   // why the form would not close (a missing fan curve, say), in red beside Apply and OK and again under the list
        Padding = new Padding(6, 8, 0, 0) };
    /// <summary>
    /// Empty until the Type list is built; its order follows the items in type.
    /// </summary>
    Role[] typeRoles = new Role[0];
    readonly Label matL = new() { Text = "Material:", AutoSize = true, Padding = new Padding(0, 6, 0, 0), Visible = false };
    readonly FlowLayoutPanel solidBox = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
        Margin = new Padding(0), Visible = false };
    readonly ComboBox mat = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly Label matNote = new() { AutoSize = true, ForeColor = Color.DimGray, Padding = new Padding(0, 2, 0, 2), UseMnemonic = false };
    readonly FlowLayoutPanel customRow = new() { AutoSize = true, WrapContents = false, Margin = new Padding(0), Visible = false };
    readonly TextBox kBox = new(), rhoBox = new(), cpBox = new(), powBox = new(), contactBox = new(), coatMm = new(), coatK = new();
    readonly ComboBox outsideBox = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly TextBox outH = new(), outEmis = new(), outAbs = new();
    readonly FlowLayoutPanel outRow2 = new() { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
    readonly FlowLayoutPanel porBox = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
        Margin = new Padding(0), Visible = false };
    readonly ComboBox porMode = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly TextBox porV1 = new(), porDp1 = new(), porV2 = new(), porDp2 = new(), porOpen = new(), porHole = new(), porThick = new();
    readonly FlowLayoutPanel porSheet = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) },
        porOpenRow = new() { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
    readonly Label porNote = new() { AutoSize = true, ForeColor = Color.DimGray, UseMnemonic = false, Padding = new Padding(0, 4, 0, 0) };
    readonly LinkLabel coatLink = new() { Text = "＋ Coating on its faces…", AutoSize = true, Margin = new Padding(0, Ui.Px(2), 0, 0) },
        faceHeatLink = new() { Text = "A face that differs (a heater pad, one face to the room, one under a fan)? Pick that face ›", AutoSize = true,
            Margin = new Padding(Ui.Px(2), 0, 0, Ui.Px(2)) };
    readonly HeatCards faceCards = new(false), bodyCards = new(true);
    readonly Label allWetNote = new() { AutoSize = true, ForeColor = Color.FromArgb(46, 125, 50), UseMnemonic = false,
        MaximumSize = new Size(Ui.Px(520), 0), Padding = new Padding(0, Ui.Px(6), 0, 0), Visible = false };
    readonly FlowLayoutPanel contactPanel = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
        Margin = new Padding(0), Visible = false };
    readonly RadioButton cPerfect = new() { Text = "Perfect contact (bonded, soldered, one piece)", AutoSize = true },
        cPaste = new() { Text = "Thermal paste · 0.2 K·cm²/W", AutoSize = true },
        cMetal = new() { Text = "Dry metal on metal, screwed · 1.5 K·cm²/W (0.5-5 with the pressure and finish)", AutoSize = true },
        cPad = new() { Text = "A thermal pad:", AutoSize = true },
        cR = new() { Text = "A resistance I know:", AutoSize = true };
    readonly TextBox cMm = new(), cK = new(), cRBox = new();
    readonly Label cNote = new() { AutoSize = true, ForeColor = Color.FromArgb(85, 95, 107), UseMnemonic = false,
        MaximumSize = new Size(Ui.Px(520), 0), Padding = new Padding(0, Ui.Px(4), 0, 0) };
    readonly TextBox emisBox = new() { Width = 44 };
    readonly Label emisU = new() { AutoSize = true, Padding = new Padding(0, 6, 0, 0), ForeColor = Color.DimGray,
        Text = "(0.9 any paint, whatever its colour; plastic; anodised · 0.05-0.2 bare metal)" };
    readonly Dictionary<TextBox, (string text, double stamp)> shownVals = [];
    Point editSpot;              // where this form stood: the panels open where it was

    private BoundaryWindow(Application app, PartDocument doc, Action onChanged) {
        this.app = app;
        this.doc = doc;
        this.onChanged = onChanged;
        Text = "CalsavelCFD: Boundaries · " + Studies.Active(doc).Name;
        Font = new Font("Segoe UI", 9F);
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MinimizeBox = MaximizeBox = false;
        ShowIcon = false;
        Ui.AsPanel(this, "2 Boundaries · " + Studies.Active(doc).Name);  // open as its own wizard step
        Ui.NoFit(this);
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        try {
            // The window opens on the screen that holds the host's main frame. If that handle
            // cannot be read, the catch leaves Location and editSpot unset.
            var wa = Screen.FromHandle(new IntPtr(app.MainFrameHWND)).WorkingArea;
            // The offset is 330 by 190 logical pixels from the working area's corner, scaled by
            // Ui.Px. editSpot keeps it so the panels can open at the same place.
            editSpot = new(wa.Left + Ui.Px(330), wa.Top + Ui.Px(190));
            Location = editSpot;
        } catch { }
        // When this form moves, every satellite box that is still alive moves with it. The
        // disposed check keeps a closed box from being touched.
        Move += (_, _) => { if (editBox is { IsDisposed: false }) editBox.MoveTo(); if (vaneBox is { IsDisposed: false }) vaneBox.MoveTo(); if (carteBox is { IsDisposed: false }) carteBox.MoveTo(); };
        // The timer stops itself on its first tick, so each start restores the help text once, six
        // seconds later.
        fade.Tick += (_, _) => { fade.Stop(); help.Text = HelpText; };
        // Entering the form raises the satellite boxes so they are not left buried behind it.
        MouseEnter += (_, _) => { if (editBox is { IsDisposed: false }) editBox.Raise(); if (vaneBox is { IsDisposed: false }) vaneBox.Raise(); if (carteBox is { IsDisposed: false }) carteBox.Raise(); };
        // Without KeyPreview the focused text box or list would swallow Escape and Enter before
        // the form's KeyDown saw them.
        KeyPreview = true;   // Escape and Enter reach this form before its list controls take them

        list.Columns.Add("", Ui.Px(26));
        list.Columns.Add("Body / face", Ui.Px(300)); list.Columns.Add("Type", Ui.Px(190)); list.Columns.Add("Value", Ui.Px(200));
        list.Columns.Add("Direction", Ui.Px(120));

        help.Text = HelpText;
        type.Width = Ui.Px(170); kind.Width = Ui.Px(150); value.Width = Ui.Px(60); terrain.Width = Ui.Px(300); dir.Width = Ui.Px(200);
        vec.Width = Ui.Px(120);
        terrain.Items.AddRange(Terrain.All.Select(t => t.Label).ToArray());
        // The drop-down width is estimated at 7 px per character of the longest label, plus the
        // scrollbar and 12 px of margin. A 40-character label with a 17 px scrollbar gives 280 +
        // 17 + 12 = 309 px.
        terrain.DropDownWidth = Terrain.All.Max(t => t.Label.Length) * 7 + SystemInformation.VerticalScrollBarWidth + 12;
        ed = new TableLayoutPanel { ColumnCount = 6, AutoSize = true, Dock = DockStyle.Fill,
            Padding = new Padding(0, 6, 0, 0) };
        var boxrow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        boxrow.Controls.Add(swatch);      // the colour this boundary wears, beside its name
        boxrow.Controls.Add(selLabel);
        ed.Controls.Add(boxrow, 0, 0); ed.SetColumnSpan(boxrow, 6);

        var typecol = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) };
        typecol.Controls.Add(type); typecol.Controls.Add(quick);
        // Each quick button is bound to its own role through the loop variable, so all three do
        // not apply the last one.
        foreach (var (r, n) in new[] { (Role.Inlet, "Inlet"), (Role.Outlet, "Outlet"), (Role.Wall, "Wall") }) {   // the three quick setups, under the type list
            var qb = Card.Secondary(n);
            qb.MinimumSize = new Size(0, Ui.Px(26)); qb.Margin = new Padding(0, 0, Ui.Px(6), 0);
            qb.Click += (_, _) => ApplyQuick(r);
            quick.Controls.Add(qb);
        }
        ed.Controls.Add(typeL, 0, 1); ed.Controls.Add(typecol, 1, 1); ed.Controls.Add(kind, 2, 1);
        ed.Controls.Add(value, 3, 1); ed.Controls.Add(unit, 4, 1);
        ed.Controls.Add(errL, 1, 2); ed.SetColumnSpan(errL, 5);   // under the value it is about
        ed.Controls.Add(desc, 1, 3); ed.SetColumnSpan(desc, 5);  // a line of what the chosen type means, under the numbers it asks for
        var termcol = new FlowLayoutPanel { AutoSize = true, WrapContents = false,
            FlowDirection = FlowDirection.TopDown, Margin = new Padding(0) };   // the fan curve, when the type is Fan
        termcol.Controls.Add(terrainL);
        termcol.Controls.Add(fanL);
        termcol.Controls.Add(matL);
        var termbox = new FlowLayoutPanel { AutoSize = true, WrapContents = false,
            FlowDirection = FlowDirection.TopDown, Margin = new Padding(0) };
        termbox.Controls.Add(terrain); termbox.Controls.Add(fanEd);
        termbox.Controls.Add(solidBox); termbox.Controls.Add(porBox); termbox.Controls.Add(faceCards); termbox.Controls.Add(contactPanel);
        BuildSolidBox();   // the materials pick, under the material choice on their own panels beside it
        BuildContact();    // the thermal pad and resistances the solid pair exchanges heat across
        faceCards.Visible = false;   // the picked face's cards lie down until a body carries one
        // Changes made while Loading come from filling the cards, not from the user, so they are
        // not pushed or reported.
        faceCards.Changed += () => { if (!Loading) { UpdateTurbOwn(); OnChanged(); } };
        ed.Controls.Add(termcol, 0, 4);
        ed.Controls.Add(termbox, 1, 4); ed.SetColumnSpan(termbox, 5);
        // The curve is committed before the hints are refreshed and the change is reported. Edits
        // made while Loading are ignored so filling the editor does not count as a change.
        fanEd.Changed += () => { if (!Loading) { fanEd.Commit(); UpdateHints(); OnChanged(); } };
        SizeChanged += (_, _) => fanEd.UpdateCurve();   // the hatching is drawn from the panel's own width
        ed.Controls.Add(dirL, 0, 5);
        ed.Controls.Add(dir, 1, 5); ed.Controls.Add(vec, 2, 5); ed.Controls.Add(dirAngle, 3, 5);
        var tbox = new TableLayoutPanel { AutoSize = true, ColumnCount = 5, RowCount = 2, Margin = new Padding(0) };
        turbI.Width = Ui.Px(44); turbLen.Width = Ui.Px(60);
        tbox.Controls.Add(turbI, 0, 0); tbox.Controls.Add(turbU1, 1, 0);
        tbox.Controls.Add(turbLen, 2, 0); tbox.Controls.Add(turbU2, 3, 0);
        tbox.Controls.Add(turbReset, 4, 0);
        // Three intensities, from a quiet wind tunnel's 1 % to right behind a fan's 10 %; Medium is Calsavel's own default.
        var presets = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, Ui.Px(2), 0, 0) };
        turbPresets = presets;
        foreach (var (txt, v, tip2) in new[] {
            ("Low 1 %", 1.0, "calm inflow: a large plenum, a free stream, a wind tunnel"),
            ("Medium 5 %", 5.0, "flow from a straight pipe or duct, a fan far upstream (Calsavel's default)"),
            ("High 10 %", 10.0, "right after a fan, a valve, a bend, a grille or a burner") }) {
            var lk = new LinkLabel { Text = txt, AutoSize = true, Margin = new Padding(0, 0, Ui.Px(10), 0) };
            // The percentage is copied into a local so each link's handler keeps its own value.
            double pct = v;
            // A preset only writes the intensity while the current type is Inlet; for any other
            // type the click does nothing.
            lk.LinkClicked += (_, _) => { if (CurrentType()?.Role == Role.Inlet) turbI.Text = Fmt.Sig4(pct); };
            tips.SetToolTip(lk, tip2);
            presets.Controls.Add(lk);
        }
        presets.Controls.Add(Info.Mark("inletTurb"));
        tbox.Controls.Add(presets, 0, 1); tbox.SetColumnSpan(presets, 5);
        ed.Controls.Add(turbL, 0, 6); ed.Controls.Add(tbox, 1, 6); ed.SetColumnSpan(tbox, 5);
        tempBox.Width = Ui.Px(60);
        var trow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        trow.Controls.Add(tempBox); trow.Controls.Add(tempU);
        emisBox.Width = Ui.Px(44);
        trow.Controls.Add(emisBox); trow.Controls.Add(emisU);
        ed.Controls.Add(tempL, 0, 7); ed.Controls.Add(trow, 1, 7); ed.SetColumnSpan(trow, 5);
        // Like the turbulence boxes, it is skipped while Loading so the values filled in on
        // selection are not reported back as edits.
        tempBox.TextChanged += (_, _) => { if (!Loading) { UpdateTurbOwn(); OnChanged(); } };   // the 3D balloon follows the typed value, not the last one validated
        // Emissivity is reported as a change but, unlike temperature, is not pushed to the model's
        // balloon.
        emisBox.TextChanged += (_, _) => { if (!Loading) OnChanged(); };
        var picks = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(0, 4, 0, 0) };
        picks.Controls.AddRange(new Control[] { pickBtn, finishBtn, cancelPickBtn, allBtn, splitBtn, mergeBtn, removeBtn, openingBtn, innerFanBtn });
        innerFanBtn.Click += (_, _) => { try { OnInnerFan?.Invoke(); } catch { } };
        ed.Controls.Add(picks, 0, 8); ed.SetColumnSpan(picks, 6);   // the picking tools, under the value they are about
        picks.Controls.Add(oneBoundary);
        // The cap is 400 logical pixels; without it a long description would widen the whole
        // window.
        desc.MaximumSize = new Size(Ui.Px(400), 0);   // the quick setups run across their row; the description and the errors below them keep the window the width they had
        errL.MaximumSize = new Size(Ui.Px(400), 0);
        errL.Padding = new Padding(0, 0, 0, 2);

        footer.Cursor = Cursors.Hand; footer.Click += (_, _) => {
            var d = app.ActiveDocument as PartDocument;
            Web.OpenExternal(d == null ? Job.Root() : Studies.StudyFolder(d));
        };
        var cols = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
        var nav = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight };
        nav.Controls.Add(backBtn); nav.Controls.Add(doneBtn);
        nav.Controls.Add(okBtn); nav.Controls.Add(applyBtn); nav.Controls.Add(cancelBtn);
        nav.Controls.Add(stateL); nav.Controls.Add(refuseL);
        // onChanged fires only when TryCloseOut accepts the boundaries; a refused apply changes
        // nothing outside the form.
        applyBtn.Click += (_, _) => { if (TryCloseOut()) onChanged(); };   // keep the form open, so the next boundary can be edited right away
        // Step 2 is marked done only after a successful close-out, never on a refused OK.
        okBtn.Click += (_, _) => { if (TryCloseOut()) { try { Tx("boundaries", () => Store.Confirm(doc, "boundaries", true)); } catch { } DialogResult = DialogResult.OK; Close(); } };
        // DropWork runs before the flags are set. KeepOnCancel is cleared so FormClosing takes the
        // full teardown path rather than the keep path.
        cancelBtn.Click += (_, _) => { DropWork(); KeepOnCancel = false; DialogResult = DialogResult.Cancel; Close(); };
        cols.Controls.Add(footer, 0, 0);
        cols.Controls.Add(nav, 0, 1);
        // The tick is set before its CheckedChanged handler is attached, so loading the setting
        // neither redraws nor saves.
        colourTick.Checked = UserSettings.Load().BoundaryColours;
        // The model's colours are redrawn at once from the new tick, and the choice is saved so
        // the next window starts with it.
        colourTick.CheckedChanged += (_, _) => { ShowColours(); var st = UserSettings.Load(); st.BoundaryColours = colourTick.Checked; st.Save(); };
        cols.Controls.Add(colourTick, 0, 2);
        // GoBack is handed this form and runs before Close, so it can finish any unapplied
        // boundary while the form still exists.
        backBtn.Click += (_, _) => { BoundarySession.GoBack(doc, app, onChanged, this); Close(); };   // the model's own panel, finished first if a boundary is still unapplied
        var box = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill,
            Padding = new Padding(Ui.Px(10)) };
        // The body and its split-off faces live in the model tree now; this window is the
        // type/value editor plus the split and merge operations over whatever is picked.
        list.Visible = false;        // the left panel replaces this list
        list.Dock = DockStyle.None;
        list.Size = new Size(1, 1);

        help.MaximumSize = new Size(Ui.Px(420), 0);
        footer.MaximumSize = new Size(Ui.Px(420), 0);
        box.Controls.Add(help, 0, 0);
        box.Controls.Add(ed, 0, 1);
        box.Controls.Add(cols, 0, 2);
        box.Controls.Add(list, 0, 3);
        Controls.Add(box);

        // Any change of list selection ends a load, so edits after that point count as the user's.
        list.SelectedIndexChanged += (_, _) => Loading = false;
        // A click in the list closes the edit box; the null check covers a box that was never
        // opened.
        list.MouseDown += (_, e) => editBox?.Close();
        type.SelectionChangeCommitted += (_, _) => TypeChosen();
        kind.SelectionChangeCommitted += (_, _) => { OnKindChanged(); OnChanged(); };
        terrain.SelectionChangeCommitted += (_, _) => ApplyTerrain();
        // An inlet's choice takes effect at once: the vector's box, or the pick of an edge, axis or plane (as F3).
        dir.SelectionChangeCommitted += (_, _) => { OnChanged(); if (Cur?.Kind == "side") return; SyncEditor(); if (dir.SelectedIndex == 1) PickRange(); };
        value.TextChanged += (_, _) => { UpdateHints(); OnChanged(); };
        turbI.TextChanged += (_, _) => { if (!Loading) { UpdateTurbOwn(); OnChanged(); } };
        turbLen.TextChanged += (_, _) => { if (!Loading) { UpdateTurbOwn(); OnChanged(); } };
        turbReset.LinkClicked += (_, _) => { if (!Loading) { FillTurb(null); UpdateTurbOwn(); OnChanged(); } };
        vec.TextChanged += (_, _) => { UpdateHints(); OnChanged(); };
        // Enter steps the value with NudgeStep(1), F3 picks a range and Shift+F3 picks a source.
        // Each clears ToolTime first and suppresses the key so the text box gets no beep or
        // newline.
        value.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { ToolTime = false; NudgeStep(1); e.Handled = e.SuppressKeyPress = true; } else if (e.KeyCode == Keys.F3 && !e.Shift) { ToolTime = false; PickRange(); e.Handled = e.SuppressKeyPress = true; } else if (e.KeyCode == Keys.F3 && e.Shift) { ToolTime = false; PickSource(); e.Handled = e.SuppressKeyPress = true; } };
        // In the vector box Enter picks a range; ToolTime is left as it is here.
        vec.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { PickRange(); e.Handled = e.SuppressKeyPress = true; } };

        pickBtn.Click += (_, _) => StartPick();
        finishBtn.Click += (_, _) => FinishPick();
        cancelPickBtn.Click += (_, _) => CancelPick(this);
        allBtn.Click += (_, _) => ShowAllFaces();
        splitBtn.Click += (_, _) => SplitBody();
        mergeBtn.Click += (_, _) => MergeRows();
        // A face row goes back to its body's type, an opening loses its tag.
        removeBtn.Click += (_, _) => { var r = Cur; if (r != null) Edit("remove", () => { if (r.Kind == "opening") BoundaryModel.SetTag(doc, r, null); else BoundaryModel.Remove(r); }, keepFace: r.Faces.FirstOrDefault()); };   // its split-out faces go with it
        openingBtn.Click += (_, _) => StartOpeningPick();
        // Done closes all three satellite boxes but only hides this form, so its state survives
        // for the next time it is shown.
        doneBtn.Click += (_, _) => { if (editBox is { IsDisposed: false }) editBox.Close(); if (vaneBox is { IsDisposed: false }) vaneBox.Close(); if (carteBox is { IsDisposed: false }) carteBox.Close(); Hide(); };
        // Escape closes the innermost open box first (editBox, then vaneBox) and hides the form
        // only when neither is open. Enter finishes a pick only while pickBtn is disabled, that
        // is, while a pick is under way. Ctrl+R remeasures only when manifold holds something.
        // SuppressKeyPress keeps the key from reaching the focused control as well.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { ToolTime = false; if (editBox is { IsDisposed: false }) editBox.Close(); else if (vaneBox is { IsDisposed: false }) vaneBox.Close(); else Hide(); e.Handled = e.SuppressKeyPress = true; } else if (e.KeyCode == Keys.Return && !pickBtn.Enabled) { ToolTime = false; FinishPick(); e.Handled = true; } else if (e.Control && e.KeyCode == Keys.R && rows.Any()) { ToolTime = false; Reload(curKey); e.Handled = e.SuppressKeyPress = true; } };   // Enter ends the pick instead of minimising the window
        try {
            // One highlight set is made for the document and coloured with the editing colour at
            // full opacity. If the host refuses it, hl stays unset and the form still opens.
            hl = doc.CreateHighlightSet();
            var c = BoundaryColours.Editing;
            hl.Color = app.TransientObjects.CreateColor(c.R, c.G, c.B, 1);
        } catch { }
        // Paint draws the boundaries straight onto the form, and double buffering keeps those
        // redraws from flickering.
        DoubleBuffered = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        Paint += (_, e) => PaintBoundaries(e.Graphics);
        // The overview is rebuilt on every layout pass, so it always follows the current order of
        // rows.
        Layout += (_, _) => BuildOverview(Order().ToList());
        // The rows are loaded in the constructor, before Shown, so the first layout already has
        // something to build from.
        Reload(null, null);
        // On first show the overview is rebuilt at the final size, then the window is moved within
        // the floor bounds for its preferred size. The Ctrl+click hint appears only when the
        // session starts at step 2, for four seconds.
        Shown += (_, _) => { BuildOverview(Order().ToList()); Ui.KeepOnScreen(this); if (startStep == 2) NotificationBar.Nudge(this, "Ctrl+click chooses more than one face. That is how you measure a junction, and how you pick a flange to repeat.", 4000); };
        FormClosing += (_, e) => {
            // A Cancel with KeepOnCancel set leaves before anything is torn down: the satellite
            // boxes stay open and Dismantled is never set; only NoWork is raised.
            if (KeepOnCancel && DialogResult == DialogResult.Cancel) { BoundarySession.NoWork = true; return; }
            // If the floor may not be left and the form is not closing with OK, it returns here
            // too, so the boxes below are not closed and the session is not marked dismantled.
            if (!Ui.FloorLeave(doc) && DialogResult != DialogResult.OK) { BoundarySession.NoWork = true; return; }
            // Only user closes are queued in FloorGone. FormClosed sweeps that queue once the form
            // is actually gone.
            if (e.CloseReason == CloseReason.UserClosing) FloorGone.Add(this);
            // With DebugTrace.Keep, a user close only hides the form and cancels the close, so it
            // survives for inspection. It is still added to FloorGone first.
            if (e.CloseReason == CloseReason.UserClosing && DebugTrace.Keep)
                { Hide(); e.Cancel = true; return; }
            editBox?.Close();
            vaneBox?.Close(); carteBox?.Close();
            BoundarySession.Dismantled = true;
        };
        // Removing the form from Floored and sweeping the queue happen only once the form is
        // really closed, never when a close was cancelled.
        FormClosed += (_, _) => { Ui.Floored.Remove(this); FloorGone.Sweep(); };
    }
}
