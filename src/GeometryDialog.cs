/*
 * Shows a Windows Forms dialog in which the user names a study, says whether the flow is inside or
 * around the part, picks where the fluid is and gives each body a role, then returns the answers
 * as a Result or null on cancel. Show builds the form, preselects choices from stored tags, the
 * current flow settings and name or shape guesses, and keeps the linked controls consistent
 * through the Tune and Sync handlers. Apply then writes each body's role and the chosen flow type
 * back into the part's stored data. CheckView renders a part-check report, both inside the dialog
 * and in the off-screen snapshot routine.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Inventor;
using Point = System.Drawing.Point;
using Application = System.Windows.Forms.Application;

namespace Calsavel
{
public static class GeometryDialog
{
    /// <summary>
    /// Answers collected by Show; Roles holds one entry for every body passed in, and Fluid is null
    /// when Calsavel is to build the fluid volume.
    /// </summary>
    public sealed class Result
    {
        public string Name; // new study: its name
        public FlowType Type;
        public SurfaceBody Fluid;
        /// <summary>
        /// Show always sets this to false.
        /// </summary>
        public bool Openings;
        /// <summary>
        /// Null when the dialog had no model question (no study name given), "cooling" when heat
        /// transfer was ticked, and an empty string otherwise.
        /// </summary>
        public string Question;
        public bool Heat;
        public Dictionary<SurfaceBody, BodyRole> Roles = new Dictionary<SurfaceBody, BodyRole>();
    }

    // Test hook
    public static string TestSnap;

    /// <summary>
    /// Renders two sample check reports on a borderless form placed off screen and saves them as
    /// images: the ready case to the given path, and the problem case to the same path with ".png"
    /// replaced by "_problem.png".
    /// </summary>
    public static string SnapCheckForTest(string png)
    {
        var f = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            BackColor = SystemColors.Control,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Font = new Font("Segoe UI", 9f),
            StartPosition = FormStartPosition.Manual,
            Location = new Point(-4000, 0),
            ShowInTaskbar = false,
        };
        try
        {
            // The Highlight delegate here always returns true, so the ready image also shows the
            // highlight toggle link.
            f.Controls.Add(CheckView(new CheckReport(true,
                new List<CheckItem> { new CheckItem("12 small details narrower than the mesh cell (~5 mm) will be smoothed over by the mesher",
                    "Features smaller than a cell (small fillets, chamfers, narrow strips) cannot be resolved; the mesher rounds them off. For overall forces and pressure drops this is normally fine.",
                    "Nothing to do. If such a detail matters for your question (e.g. a sharp edge that sets where the flow separates), choose Fine in 4 Mesh, or remove tiny cosmetic fillets in a simulation copy of the part.", false) },
                "The part is in millimetres; Calsavel converts it, so the results are right whatever the part's units.", _ => true)));
            // The form must be shown and its messages pumped so AutoSize lays out the controls
            // before DrawToBitmap captures them.
            f.Show(); Application.DoEvents();
            using (var bmp = new Bitmap(f.Width, f.Height))
            {
                f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height)); bmp.Save(png);

                var prob = new CheckReport(false,
                    new List<CheckItem> { new CheckItem("Body 'Duct' is not closed (3 open edges)",
                        "The mesher needs a watertight solid to know what is inside.",
                        "Close the gaps in Inventor (Stitch, Patch), or tell Calsavel to leave the body out.", true) },
                    "The part is in inches; Calsavel converts it, so the results are right whatever the part's units.", null);
                // The problem report is swapped into the same form; with a null Highlight, no
                // toggle link is drawn.
                f.Controls.Clear(); f.Controls.Add(CheckView(prob)); Application.DoEvents();
                using (var bmp2 = new Bitmap(f.Width, f.Height))
                {
                    f.DrawToBitmap(bmp2, new Rectangle(0, 0, f.Width, f.Height)); bmp2.Save(png.Replace(".png", "_problem.png"));
                }
                f.Close();
                return "ok";
            }
        }
        finally { f.Dispose(); }
    }

    // The part check: green or a list of what is needed.
    private static Control CheckView(CheckReport c)
    {
        // W caps the width of wrapping text, and lab is the fixed width of the caption column
        // ("Why", "What to do"), so text beside a caption wraps at W minus lab.
        int W = Ui.Px(620), lab = Ui.Px(92);
        var stack = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, Ui.Px(10), 0, 0) };
        var big = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        stack.Controls.Add(new Label
        {
            AutoSize = true, Font = big, UseMnemonic = false,
            ForeColor = c.Ready ? Card.Good : Ui.Amber,
            Text = c.Ready ? "Part check: ready ✓" : "Part check: fix these first",
        });
        // The note that nothing needs doing appears only when the part is ready but still has
        // items listed.
        if (c.Ready && c.Items.Count > 0)
            stack.Controls.Add(new Label { AutoSize = true, ForeColor = Ui.Note, MaximumSize = new Size(W, 0),
                UseMnemonic = false, Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(2)),
                Text = "The mesher takes care of these; nothing to do unless they matter for your question." });
        foreach (var it in c.Items)
        {
            var box = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Margin = new Padding(0, Ui.Px(6), 0, 0) };
            box.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, lab));
            box.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var t = new Label { AutoSize = true, Font = big, UseMnemonic = false, MaximumSize = new Size(W, 0),
                ForeColor = it.Problem ? Ui.Amber : Card.Ink,
                Text = (it.Problem ? "⚠ " : "") + it.Title };
            // The title spans both columns of row 0, which is why the caption rows below start at
            // row 1.
            box.Controls.Add(t, 0, 0); box.SetColumnSpan(t, 2);
            int rr = 1;
            void add(string name, string text)
            {
                // Empty or blank Why and Fix texts add no row at all, so an item can show just its
                // title.
                if (string.IsNullOrWhiteSpace(text)) return;
                box.Controls.Add(new Label { AutoSize = true, ForeColor = Ui.Note, Text = name, Padding = new Padding(Ui.Px(12), Ui.Px(2), 0, 0) }, 0, rr);
                box.Controls.Add(new Label { AutoSize = true, UseMnemonic = false, MaximumSize = new Size(W - lab, 0),
                    ForeColor = it.Problem ? Card.Ink : Color.FromArgb(74, 85, 99), Text = text,
                    Padding = new Padding(0, Ui.Px(2), 0, 0) }, 1, rr++);
            }
            add("Why", it.Why);
            add("What to do", it.Fix);
            stack.Controls.Add(box);
        }
        if (c.Highlight != null)
        {
            // Highlight is called once with true while the view is built; the toggle link is
            // offered only when that call reports that something was highlighted.
            bool on = c.Highlight(true);
            if (on)
            {
                var show = new LinkLabel { AutoSize = true, Text = "Hide the orange highlight", Margin = new Padding(Ui.Px(92), Ui.Px(4), 0, 0) };
                // Each click flips the state, passes it to Highlight and relabels the link; the
                // closure keeps on between clicks.
                show.LinkClicked += (s, e) =>
                {
                    on = !on;
                    c.Highlight(on);
                    show.Text = on ? "Hide the orange highlight" : "Show them in orange on the part";
                };
                stack.Controls.Add(show);
            }
        }
        if (!string.IsNullOrEmpty(c.Unit))
            stack.Controls.Add(new Label { AutoSize = true, ForeColor = Ui.Note, UseMnemonic = false, Text = c.Unit, Margin = new Padding(0, Ui.Px(10), 0, 0) });
        return stack;
    }

    // ---------------------------------------------------------------- Dialog
    public static Result Show(string title, List<SurfaceBody> bodies, FlowSettings cur, string name, CheckReport check, string okText = "OK")
    {
        var f = Ui.NewForm(title);
        var pnl = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
        TextBox nameBox = null;
        // A non-null name marks a new study: only then does the dialog show the name box and the
        // question of what to model, and mIn, mOut and mHeat stay null otherwise.
        if (name != null)
        {
            var nr = new FlowLayoutPanel { AutoSize = true };
            nameBox = new TextBox { Width = Ui.Px(300), Text = name };
            nr.Controls.Add(new Label { Text = "Study name:", AutoSize = true, Padding = new Padding(0, 4, 6, 0) });
            nr.Controls.Add(nameBox);
            pnl.Controls.Add(nr);
        }
        RadioButton mIn = null, mOut = null;
        CheckBox mHeat = null;
        ToolTip mTips = new ToolTip();
        if (name != null)
        {
            pnl.Controls.Add(new Label { Text = "What do you want to model?", AutoSize = true, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), Padding = new Padding(0, 6, 0, 2) });
            mIn = new RadioButton { Text = "The flow inside a part (a duct, an enclosure, a channel)", AutoSize = true };
            mOut = new RadioButton { Text = "The flow around a part (wind, drag, the flow past it)", AutoSize = true };
            mHeat = new CheckBox { Text = "Heat transfer (heat sources, temperatures, natural convection)", AutoSize = true, Margin = new Padding(Ui.Px(3), Ui.Px(6), 0, 0) };
            var qr = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) };
            qr.Controls.Add(mIn); qr.Controls.Add(mOut);
            pnl.Controls.Add(qr);
            pnl.Controls.Add(mHeat);
            // The heat check box exists either way but is only visible when the edition offers
            // heat.
            mHeat.Visible = Edition.Heat;
            pnl.Controls.Add(new Label { Text = Edition.Heat && Edition.Porous
                    ? "Also possible: porous bodies (filters, screens: a body's Role below), fans (2 Boundaries, or a work plane), radiation (3 Fluid & flow, with heat). Every step stays open to change."
                    : "Also possible: fans (2 Boundaries, or a work plane). Every step stays open to change.",
                AutoSize = true, ForeColor = Ui.Note, Padding = new Padding(0, 2, 0, 0), MaximumSize = new Size(Ui.Px(560), 0), UseMnemonic = false });
        }
        pnl.Controls.Add(new Label { Text = "Where is the fluid?", AutoSize = true, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), Padding = new Padding(0, 6, 0, 2) });
        var rAuto = new RadioButton { Text = "Calsavel shall build the fluid volume around my part", AutoSize = true };
        var rOwn = new RadioButton { Text = "I've modelled the fluid myself as a separate body:", AutoSize = true };
        var fluidPick = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        // Item 0 is a prompt, not a body, so item i stands for bodies[i - 1] throughout the
        // dialog.
        fluidPick.Items.Add("Choose the fluid body from this list");
        var compOf = ComponentNames(bodies);
        string DisplayName(SurfaceBody b) => compOf.TryGetValue(b, out var c2) ? b.Name + " (" + c2 + ")" : b.Name;
        foreach (var b in bodies) fluidPick.Items.Add(DisplayName(b));
        // Example: with a widest entry of 250 px, the list is 250 plus the scroll bar width plus
        // 12 px wide, and never narrower than 200 px (both scaled by Ui.Px).
        fluidPick.Width = Math.Max(Ui.Px(200), fluidPick.Items.Cast<object>().Max(o => TextRenderer.MeasureText(o.ToString(), fluidPick.Font).Width)
                          + SystemInformation.VerticalScrollBarWidth + Ui.Px(12));
        var row2 = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0) };
        row2.Controls.Add(rOwn); row2.Controls.Add(fluidPick);
        pnl.Controls.Add(rAuto); pnl.Controls.Add(row2);
        var match = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(0, 8, 0, 0) };
        match.Controls.Add(new Label { Text = "Body", AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold) }, 0, 0);
        match.Controls.Add(new Label { Text = "Role", AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold) }, 1, 0);
        var roleBox = new Dictionary<SurfaceBody, ComboBox>();
        int r = 1;
        foreach (var b in bodies)
        {
            var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            var prev = Store.ReadBody(b)?.Role;
            // The porous entry is also offered when the edition lacks it but the body is already
            // stored as porous, so its stored role can still be shown and kept.
            RoleItems(cb, Edition.Porous || prev == BodyRole.Porous);
            cb.Width = TextRenderer.MeasureText(PorousText, cb.Font).Width
                       + SystemInformation.VerticalScrollBarWidth + Ui.Px(16);
            // The index mapping follows RoleItems' order: 0 Solid, 1 Excluded, 2 Porous; any other
            // stored role starts as Solid.
            cb.SelectedIndex = prev == BodyRole.Excluded ? 1 : prev == BodyRole.Porous ? 2 : 0;
            HookComing(cb);
            var material = MaterialOf(b);
            match.Controls.Add(new Label { Text = DisplayName(b) + (string.IsNullOrEmpty(material) ? "" : "  ·  " + material), AutoSize = true, Anchor = AnchorStyles.Left, UseMnemonic = false }, 0, r); match.Controls.Add(cb, 1, r); r++;
            roleBox[b] = cb;
        }
        pnl.Controls.Add(match);
        if (check != null) pnl.Controls.Add(CheckView(check));

        // The first body whose stored role is Fluid, from an earlier run of this dialog.
        var openIn = bodies.FirstOrDefault(b => Store.ReadBody(b)?.Role == BodyRole.Fluid);
        FlowType? pre = cur?.Type;
        // Preselection from the current settings: ExternalBox, or Internal with a stored fluid
        // body, selects that body; Internal without one leaves the prompt selected; anything else,
        // including no settings, starts with Calsavel building the volume.
        if (pre == FlowType.ExternalBox || (pre == FlowType.Internal && openIn != null))
        { rOwn.Checked = true; fluidPick.SelectedIndex = openIn != null ? bodies.IndexOf(openIn) + 1 : 0; }
        else if (pre == FlowType.Internal) { rOwn.Checked = true; fluidPick.SelectedIndex = 0; }
        else { rAuto.Checked = true; fluidPick.SelectedIndex = 0; }
        // With no settings yet the preselection is replaced by guesses: first a uniquely
        // fluid-named body or the stored fluid body, then, only when no body is stored as fluid,
        // SuggestFluid's answer, which wins when not null. Example: bodies "Housing" and "Air"
        // select "Air" at list index 2.
        if (cur == null) rAuto.Checked = false;
        if (cur == null) { var named = NamedFluid(bodies) ?? openIn;
            if (named != null) { rOwn.Checked = true; fluidPick.SelectedIndex = bodies.IndexOf(named) + 1; } }
        if (cur == null && openIn == null) { var fluid = SuggestFluid(bodies);
            if (fluid != null) { rOwn.Checked = true; fluidPick.SelectedIndex = bodies.IndexOf(fluid) + 1; } }

        SurfaceBody FluidPick() => rOwn.Checked && fluidPick.SelectedIndex > 0 ? bodies[fluidPick.SelectedIndex - 1] : null;
        void Tune()
        {
            // Only the flow around a part may let Calsavel build the volume, so the choice is
            // disabled otherwise, and ticking "around" with nothing chosen selects it.
            rAuto.Enabled = mOut.Checked;
            if (mOut.Checked && !rAuto.Checked && !rOwn.Checked) rAuto.Checked = true;
            // Picking the flow around a part is the only case where Calsavel may build the fluid
            // volume; the flow inside a part needs the user's own fluid body.
            if (mIn.Checked && rAuto.Checked) { rAuto.Checked = false; rOwn.Checked = true; }
            mHeat.Enabled = mIn.Checked;
            mHeat.Text = mIn.Checked ? "Heat transfer (heat sources, temperatures, natural convection)" : "Heat transfer (with the flow inside a part)";
            // Heat is tied to the inside flow, so switching to "around" clears it as well as
            // disabling it.
            if (!mIn.Checked) mHeat.Checked = false;
            mTips.SetToolTip(mHeat, mIn.Checked
                ? "Heat sources on faces and in bodies, conduction through the solid parts, gravity and radiation"
                : "Heat is modelled with the flow inside a part (an enclosure, a channel); its outside faces can give heat to the room (2 Boundaries › a body › Outside faces)");
        }
        if (mIn != null)
        {
            // The model question starts from the fluid choice: a picked own body means the flow
            // inside, otherwise around.
            if (rOwn.Checked) mIn.Checked = true; else mOut.Checked = true;
            mIn.CheckedChanged += (s, e) => { if (mIn.Checked) mOut.Checked = false; Tune(); };
            mOut.CheckedChanged += (s, e) => { if (mOut.Checked) mIn.Checked = false; Tune(); };
            Tune();
        }

        // Only one of the two together: "Calsavel shall build it" gives way
        bool syncing = false;
        // rAuto and rOwn sit in different containers, so Windows Forms does not make them
        // exclusive; the handlers below do, and here, if both are checked, rAuto gives way.
        if (rAuto.Checked && rOwn.Checked) rAuto.Checked = false;
        void Sync()
        {
            // Sync changes combo items and selections, which raise SelectedIndexChanged and call
            // Sync again; the flag turns those nested calls into no-ops.
            if (syncing) return; syncing = true;
            try
            {
            var fl = FluidPick();
            foreach (var kv in roleBox)
                if (kv.Key == fl) { kv.Value.Items.Clear(); kv.Value.Items.Add("Fluid region"); kv.Value.SelectedIndex = 0; kv.Value.Enabled = false; }
                else if (kv.Value.Items.Count == 1) { RoleItems(kv.Value, Edition.Porous); kv.Value.SelectedIndex = 0; kv.Value.Enabled = true; }
            fluidPick.Enabled = rOwn.Checked;
            }
            finally { syncing = false; }
        }
        // Choosing Calsavel's volume unchecks the own-body option and resets the list to its
        // prompt, so no body stays marked as fluid.
        rAuto.CheckedChanged += (s, e) => { if (rAuto.Checked) { rOwn.Checked = false; if (fluidPick.SelectedIndex != 0) fluidPick.SelectedIndex = 0; } Sync(); };
        rOwn.CheckedChanged += (s, e) => { if (rOwn.Checked) rAuto.Checked = false; Sync(); };
        // Picking any real body from the list also switches to the own-body option.
        fluidPick.SelectedIndexChanged += (s, e) => { if (fluidPick.SelectedIndex > 0) rOwn.Checked = true; Sync(); };
        EventHandler ch = (s, e) => Sync();
        foreach (var cb in roleBox.Values) cb.SelectedIndexChanged += ch;
        // The handlers were attached after preselection, so these calls bring the role boxes and
        // the list's enabled state in line with it.
        Sync(); Sync();

        var buttons = Ui.Buttons(f, out var go);
        go.Text = okText;
        // Without a study name, the dialog also gets navigation buttons.
        if (name == null) Ui.AddNav(buttons, f, go, 1);
        pnl.Controls.Add(buttons);
        f.Controls.Add(pnl);

        Result res = null;
        go.Click += (s, e) =>
        {
            // Each failed check resets the form's DialogResult to None, which keeps the dialog
            // open instead of closing it with the button's result, and leaves res null.
            if (mIn != null && !mIn.Checked && !mOut.Checked)
            { Ui.Notice("note", "Say what you want to model: the flow inside a part or around it.", true, f); f.DialogResult = DialogResult.None; return; }
            if (!rAuto.Checked && !rOwn.Checked)
            { Ui.Notice("note", "Say where the fluid is: Calsavel builds the volume around the part, or pick the body you modelled as the fluid.", true, f); f.DialogResult = DialogResult.None; return; }
            if (mIn != null && mIn.Checked && FluidPick() == null)
            { Ui.Notice("note", "The flow inside a part needs the fluid modelled as its own body (e.g. the inside of the duct as a body): pick it under \"Where is the fluid?\".", true, f); f.DialogResult = DialogResult.None; return; }
            var pick = FluidPick();
            if (rOwn.Checked && pick == null)
            { Ui.Notice("note", "Pick the body that is your fluid volume.", true, f); f.DialogResult = DialogResult.None; return; }
            // The study name is trimmed, and is null when the dialog had no name box.
            var chosen = new Result { Name = nameBox?.Text?.Trim(), Fluid = pick, Openings = false, Heat = mHeat?.Checked == true,
                Question = mIn == null ? null : mHeat.Checked ? "cooling" : "" };
            // The picked fluid body is always Fluid, whatever its locked role box shows; other
            // bodies map by index: 1 Excluded, 2 Porous, anything else Solid.
            foreach (var kv in roleBox)
                chosen.Roles[kv.Key] = (kv.Key == pick ? BodyRole.Fluid
                    : kv.Value.SelectedIndex == 1 ? BodyRole.Excluded
                    : kv.Value.SelectedIndex == 2 ? BodyRole.Porous : BodyRole.Solid);
            // Without a fluid body, Calsavel builds the volume around the solid bodies, so at
            // least one must stay.
            if (pick == null && !chosen.Roles.Values.Any(x => x == BodyRole.Solid))
            { Ui.Notice("note", "At least one body must be a solid body (all are excluded).", true, f); f.DialogResult = DialogResult.None; return; }
            var used = bodies.Where(b => chosen.Roles[b] != BodyRole.Excluded && chosen.Roles[b] != BodyRole.Porous).ToList();
            // Openings is always false here, so no fluid body gives ExternalAuto. A picked body
            // that encloses the other used bodies gives ExternalBox, any other Internal; excluded
            // and porous bodies are left out of that test.
            chosen.Type = pick == null ? (chosen.Openings ? FlowType.Internal : FlowType.ExternalAuto)
                : (used.Count > 1 && Steps.Encloser(used) == pick) ? FlowType.ExternalBox
                : FlowType.Internal;
            // When the model question was asked, the user's answer overrides the Encloser-based
            // type for a picked fluid body.
            if (mIn != null && pick != null)
                chosen.Type = mIn.Checked ? FlowType.Internal : FlowType.ExternalBox;
            res = chosen;
        };
        // TestSnap is cleared when read, so only the next dialog is captured; that dialog saves
        // its image once it is shown and then cancels itself, so Show returns null.
        if (TestSnap != null)
        {
            var tpng = TestSnap; TestSnap = null;
            f.Shown += (s, e) =>
            {
                Application.DoEvents();
                using (var bmp = new Bitmap(f.Width, f.Height))
                {
                    f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                    bmp.Save(tpng);
                    f.DialogResult = DialogResult.Cancel;
                }
            };
        }
        // Only an OK result that got past every check in the click handler returns res; any other
        // close returns null.
        if (f.ShowDialog(Ui.Owner) != DialogResult.OK) return null;
        return res;
    }

    /// <summary>
    /// Extra role entries, as (list text, message) pairs, that are listed after Porous in every
    /// role box.
    /// </summary>
    private static readonly (string, string)[] ComingRoles = new (string, string)[0];

    // Roles that are not done yet: picking one goes back to the last choice and says it is coming.
    private static void HookComing(ComboBox cb)
    {
        // The last accepted index, to which a pick of an extra role is reset.
        int last = 0;
        cb.SelectedIndexChanged += (s, e) =>
        {
            // An index of 3 or more with more than three entries is an extra role; k indexes
            // ComingRoles.
            if (cb.SelectedIndex >= 3 && cb.Items.Count > 3)
            {
                int k = cb.SelectedIndex - 3; // beyond Porous, which works now
                // BeginInvoke defers the reset until the current change event is over, then shows
                // the entry's message.
                cb.BeginInvoke(new Action(() => { cb.SelectedIndex = last; Coming.Show(ComingRoles[k].Item2); }));
            }
            else if (cb.SelectedIndex >= 0) last = cb.SelectedIndex;
        };
    }

    public const string ExcludedText = "Shall be excluded from study";

    // "Porous: a filter, screen, perforated plate": the extra body role,
    // offered only when the edition has porous bodies.
    public const string PorousText = "Porous: a filter, screen, perforated plate";

    /// <summary>
    /// Fills a role box in a fixed order that Show relies on: 0 Solid, 1 Excluded, 2 Porous (only
    /// when porous is true), then any ComingRoles entries.
    /// </summary>
    private static void RoleItems(ComboBox cb, bool porous = true)
    {
        cb.Items.Clear();
        cb.Items.AddRange(new object[] { "Solid body", ExcludedText });
        if (porous) cb.Items.Add(PorousText);
        foreach (var (t, _) in ComingRoles) cb.Items.Add(t);
    }

    // The body's material name, or null when it cannot be read.
    private static string MaterialOf(SurfaceBody b)
    {
        // Any failure, including a parent that is not a part definition, gives null, so the body
        // is shown without a material.
        try { return ((PartComponentDefinition)b.Parent).Material?.Name; } catch { return null; }
    }

    // Tells a body of the fluid by its name; nothing when the reading is not
    // certain (the user then chooses in the dialog).
    public static SurfaceBody NamedFluid(List<SurfaceBody> bodies)
    {
        try
        {
            // Matches one of the listed words only when no letter touches it on either side,
            // ignoring case: "Air_1" and "Flow domain" match, "Chair" does not.
            var rx = new Regex(@"(^|[^a-z])(air|luft|water|wasser|vand|fluid|domain|gas|flow|stroemung|strömung|tunnel)([^a-z]|$)", RegexOptions.IgnoreCase);
            var named = bodies.Where(b => rx.IsMatch(b.Name ?? "")).ToList();
            // Two or more matches are ambiguous, so the user chooses: "Air" and "Water tank"
            // together give null.
            return named.Count == 1 ? named[0] : null;
        }
        catch { return null; }
    }

    // Which component of the assembly the part is derived from each body
    // belongs to, by where the components sit.
    private static Dictionary<SurfaceBody, string> ComponentNames(List<SurfaceBody> bodies)
    {
        var result = new Dictionary<SurfaceBody, string>();
        try
        {
            // Only the first body's parent part is looked at, and only the first derived assembly,
            // which is index 1 because Inventor's collections count from 1.
            var part = bodies.Count > 0 ? bodies[0].Parent as PartComponentDefinition : null;
            if (part == null) return result;
            var refs = part.ReferenceComponents.DerivedAssemblyComponents;
            if (refs.Count == 0) return result;
            var asm = refs[1].ReferencedDocumentDescriptor.ReferencedDocument as AssemblyDocument;
            if (asm == null) return result;
            var occ = new List<(string name, double[] c)>();
            // Collects the centre of the range box of every leaf occurrence, going down through
            // sub-assemblies.
            void Walk(System.Collections.IEnumerable os)
            {
                foreach (ComponentOccurrence oc in os)
                {
                    if (oc.SubOccurrences != null && oc.SubOccurrences.Count > 0) Walk(oc.SubOccurrences);
                    else { var b = oc.RangeBox;
                        occ.Add((oc.Name, new[] { (b.MinPoint.X + b.MaxPoint.X) / 2, (b.MinPoint.Y + b.MaxPoint.Y) / 2, (b.MinPoint.Z + b.MaxPoint.Z) / 2 })); }
                }
            }
            Walk(asm.ComponentDefinition.Occurrences);
            foreach (var b in bodies)
            {
                var bx = b.RangeBox;
                var cx = (bx.MinPoint.X + bx.MaxPoint.X) / 2; var cy = (bx.MinPoint.Y + bx.MaxPoint.Y) / 2; var cz = (bx.MinPoint.Z + bx.MaxPoint.Z) / 2;
                // Nearest leaf occurrence by squared distance between box centres; with no
                // occurrences this is the default tuple, whose null centre gives the distance 1e9
                // below.
                var o = occ.OrderBy(p => Math.Pow(p.c[0] - cx, 2) + Math.Pow(p.c[1] - cy, 2) + Math.Pow(p.c[2] - cz, 2)).FirstOrDefault();
                var d = o.c == null ? 1e9 : Math.Sqrt(Math.Pow(o.c[0] - cx, 2) + Math.Pow(o.c[1] - cy, 2) + Math.Pow(o.c[2] - cz, 2));
                // The tolerance scales with the body's size: a box of 100 × 50 × 20 has an extent
                // sum of 170, so the centres must lie within 0.17 plus 1e-6; the sum is never
                // taken below 1.
                double diag = Math.Max(1, Math.Abs(bx.MaxPoint.X - bx.MinPoint.X) + Math.Abs(bx.MaxPoint.Y - bx.MinPoint.Y) + Math.Abs(bx.MaxPoint.Z - bx.MinPoint.Z));
                if (o.name != null && d < 0.001 * diag + 1e-6) result[b] = o.name;
            }
        }
        catch { }
        return result;
    }

    // The body that is likely the fluid volume: one named like a fluid, one
    // that encloses the others, or a lone body with inlet or outlet faces.
    public static SurfaceBody SuggestFluid(List<SurfaceBody> bodies)
    {
        try
        {
            // Guesses are tried in order: a uniquely fluid-named body, then the body
            // Steps.Encloser returns when there are two or more bodies, then a single name match,
            // then a lone body with an inlet or outlet face.
            var named = NamedFluid(bodies);
            if (named != null) return named;
            if (bodies.Count > 1) { var enc = Steps.Encloser(bodies); if (enc != null) return enc; }
            var rx = new Regex(@"(^|[^a-z])(air|luft|water|wasser|vand|fluid|domain|gas|flow|stroemung|strömung|tunnel)([^a-z]|$)", RegexOptions.IgnoreCase);
            var matches = bodies.Where(b => rx.IsMatch(b.Name ?? "")).ToList();
            if (matches.Count == 1) return matches[0];
            var op = bodies.Where(b => b.Faces.Cast<Face>().Any(f => {
                var tg = Roles.Read(f); return tg != null && (tg.Role == Role.Inlet || tg.Role == Role.Outlet); })).ToList();
            // The face test only applies when there is exactly one body; with several bodies this
            // step gives null.
            return op.Count == 1 && bodies.Count == 1 ? op[0] : null;
        }
        catch { return null; }
    }

    public static void Apply(PartDocument doc, Result r)
    {
        foreach (var kv in r.Roles)
        {
            // The stored tag is read and updated so its other fields are kept; a body without a
            // tag gets a new one.
            var tag = Store.ReadBody(kv.Key) ?? new BodyTag();
            tag.Role = kv.Value;
            Store.WriteBody(kv.Key, tag);
        }
        // New flow settings start with Terrain "II"; existing settings keep everything but the
        // type.
        var s = Store.ReadFlow(doc) ?? new FlowSettings { Terrain = "II" };
        s.Type = r.Type;
        Store.WriteFlow(doc, s);
        // Marks the geometry step as confirmed after the roles and the flow type are written.
        Store.Confirm(doc, "geometry", true);
    }
}
}
