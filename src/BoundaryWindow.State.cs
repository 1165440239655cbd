using System.Globalization;
using System.Runtime.InteropServices;
using Inventor;
using Application = Inventor.Application;
using Color = System.Drawing.Color;
using Control = System.Windows.Forms.Control;
using Point = System.Drawing.Point;

namespace Calsavel;

// The window's state and its life: opening it (one at a time), the pick modes it runs in the
// model, whether what the editor shows is in the model yet, and the small helpers its own code
// calls.
public sealed partial class BoundaryWindow
{
    /// <summary>The boundary window now open, or null.</summary>
    public static BoundaryWindow Current { get; private set; }

    Study study;                       // the part as analysed at the last reload
    string curKey;                     // the key of the row in the editor
    HighlightSet hl;                   // the editing colour on the row's faces
    bool loading;                      // the editor is being filled: changes are not the user's
    bool Loading { get => loading; set => loading = value; }
    bool editMode;                     // a row was picked to edit (not only shown)
    string mode;                       // the pick running in the model: browse, pick, dir, opening; null for none
    bool typeHasUnset;                 // the type list starts with a "not set" entry
    Control turbPresets;               // the three turbulence intensities
    bool turbOwn, tempOwn;             // the inlet's turbulence / temperature are its own, not suggested
    bool matChosen, matGuessed, matGeneric;
    string matFromInventor;            // the material note's source, when Inventor's
    Control contactRow;
    FlowLayoutPanel coatRow, otherHead;
    bool porBuilt;
    BRow pickFor;                      // the row a pick in the model is for
    InteractionEvents ie;
    SelectEvents se;
    bool settingMulti;                 // a row is selected as part of setting a multi-selection
    Action<string> onRow;              // told the key of each row selected (the model tree follows)
    Action<int> onNav;                 // asks for another step of the set-up
    bool dirty;                        // the editor holds what the model does not, yet
    int frozen;                        // Freeze depth
    /// <summary>Headless: Freeze only counts, so what repaints is seen.</summary>
    public static bool NoFreezeForTest;
    int Repaints, Relayouts;
    int startStep;                     // the step the session started at (2: from the ribbon's step 2)
    bool ToolTime;                     // a pick tool is in hand
    Satellite editBox, vaneBox, carteBox;
    List<Color> overview = new();      // the colours of the boundaries, in their order
    /// <summary>Headless: the SI curve ("Q:Δp;…") a scripted fan row takes.</summary>
    public string FanForTest { get; set; }
    /// <summary>The fan-inside button's action, when the add-in offers one.</summary>
    public Action OnInnerFan;

    /// <summary>
    /// Opens the boundary window of this part, or brings back the one open for it, and shows the row
    /// of key (edit) or of face. onRow hears each row selected, onNav a step asked for.
    /// </summary>
    public static BoundaryWindow Open(Application app, PartDocument doc, Action onChanged, Face face, string key,
        Action<string> onRow, Action<int> onNav)
    {
        var w = Current;
        if (w == null || w.IsDisposed || !w.IsFor(doc))
        {
            if (w is { IsDisposed: false }) w.Close();
            BoundarySession.NoWork = BoundarySession.Dismantled = false;
            w = new BoundaryWindow(app, doc, onChanged) { onRow = onRow, onNav = onNav, startStep = key == null ? 2 : 0 };
            Current = w;
            var opened = w;
            opened.FormClosed += (_, _) => { if (Current == opened) Current = null; };
            Ui.Floored[w] = doc;
            if (Ui.Owner != null) w.Show(Ui.Owner); else w.Show();
            w.StartBrowse();
        }
        else
        {
            w.onRow = onRow ?? w.onRow;
            w.onNav = onNav ?? w.onNav;
            if (!w.Visible) w.Show();
            try { w.Activate(); } catch { }
        }
        if (key != null) w.ShowKey(key);
        else if (face != null) w.FocusFace(face);
        return w;
    }

    /// <summary>Runs a once the window is up and its first messages have run.</summary>
    public void WhenReady(Action a)
    {
        if (IsDisposed) return;
        if (IsHandleCreated && Visible) { try { BeginInvoke(a); } catch { } return; }
        EventHandler h = null;
        h = (_, _) => { Shown -= h; try { BeginInvoke(a); } catch { } };
        Shown += h;
    }

    /// <summary>The key of the row at i, or null.</summary>
    public string KeyAt(int i) => i >= 0 && i < rows.Count ? rows[i].Key : null;

    /// <summary>Brings the row of this key into the editor.</summary>
    void ShowKey(string key)
    {
        int i = rows.FindIndex(r => r.Key == key);
        if (i < 0) return;
        editMode = true;
        SelectIndex(i);
    }

    /// <summary>What the help line says when nothing else is under way.</summary>
    string HelpText => Cur == null ? "Double-click a boundary in the tree to edit it."
        : editMode ? "Set its type and value, then Apply or OK. Ctrl+click faces in the model to set several at once."
        : "Double-click a boundary in the tree, or click its face in the model, to edit it.";

    /// <summary>Added to an outlet's description.</summary>
    string OutletNote => (study?.Outlets.Count(p => p.Role == Role.Outlet) ?? 0) > 1
        ? " With several outlets, each keeps its own pressure: the run finds how the flow splits between them."
        : " 0 is the ambient pressure, the usual choice.";

    /// <summary>The type now chosen in the editor, or null for none.</summary>
    RoleInfo CurrentType() => SelectedRole() is Role r ? Roles.Info(r) : null;

    // ------------------------------------------------------------------ edits and their state

    /// <summary>The user changed something in the editor: it is not in the model until applied.</summary>
    void OnChanged()
    {
        if (loading) return;
        MarkDirty();
    }

    void MarkDirty()
    {
        dirty = true;
        stateL.Text = "● not applied yet";
        stateL.ForeColor = Ui.Amber;
    }

    /// <summary>The model now holds what is shown: nothing is waiting to be applied.</summary>
    void MarkStored()
    {
        dirty = false;
        stateL.Text = "✓ in the model";
        stateL.ForeColor = Color.FromArgb(46, 125, 50);
    }

    /// <summary>Whether the editor holds what the model does not, yet.</summary>
    internal bool Unapplied => dirty;

    /// <summary>Applies what waits; false when it was refused (the reason stands beside OK).</summary>
    internal bool Finish() => TryCloseOut();

    /// <summary>Asks for step n of the set-up.</summary>
    internal void GoToStep(int n)
    {
        if (onNav != null) onNav(n);
        else Ui.PendingNav = n;
    }

    /// <summary>
    /// Applies what the editor shows for its row, so the model holds what is seen. False when it was
    /// refused: the reason then stands in red beside Apply and OK.
    /// </summary>
    bool TryCloseOut()
    {
        if (Cur is not { Editable: true }) { dirty = false; return true; }   // nothing of its own to apply
        dirty = true;
        refuseL.Text = "";
        Apply();
        if (!dirty) return true;
        if (refuseL.Text.Length == 0)
            Refuse(errL.Text.Length > 0 ? errL.Text : "the boundary above is not set yet.", flashFan: false);
        return false;
    }

    /// <summary>Cancel: what the editor holds is dropped, with the pick in hand and the selection.</summary>
    void DropWork()
    {
        dirty = false;
        merging.Clear();
        StopInteraction();
        EndEdit();
    }

    /// <summary>One click: the type with its default value, applied at once.</summary>
    void ApplyQuick(Role r)
    {
        if (PresetType(r)) Apply();
    }

    void OnKindChanged()
    {
        // The wind row shows v_b,0 or the uniform velocity, whichever is now chosen.
        var r = Cur;
        if (r is { Kind: "side", Side: "up" })
        {
            var f = Store.ReadFlow(doc) ?? study.Flow;
            Put(value, Q.WindSpeed, kind.SelectedIndex == 0 ? f.Vb0 : f.WindSpeed);
        }
        SyncEditor();
        if (IsFan) fanEd.UpdateCurve();
    }

    void ApplyTerrain()
    {
        var t = Terrain.All[Math.Max(0, terrain.SelectedIndex)];
        tips.SetToolTip(terrain, "Roughness length z0 " + Units.Show(Q.Length, t.Z0, us) + ", from " + Units.Show(Q.Length, t.Zmin, us) + " up");
        OnChanged();
    }

    /// <summary>The hints beside the numbers, as they are typed: a direction's angle off the normal,
    /// a flow rate's mean velocity.</summary>
    void UpdateHints()
    {
        var r = Cur;
        if (r == null) return;
        try
        {
            var v = dir.SelectedIndex == 2 ? ParseVec(vec.Text) : null;
            var n = r.OutNormal ?? (r.Faces.Count > 0 ? Geometry.Normal(r.Faces[0]) : null);
            if (v != null && n != null)
                dirAngle.Text = Fmt.F(Math.Acos(Math.Min(1, Math.Abs(Geometry.Dot(v, n)))) * 180 / Math.PI, "0") + "° off normal";
        }
        catch { }
        string tip = "";
        try
        {
            if (SelectedRole() == Role.Inlet && KindKey == "flow" && Num(value.Text, out var typed) && r.Faces.Count > 0)
            {
                double area = r.Faces.Sum(Geometry.AreaM2);
                if (area > 0)
                    tip = "= " + Units.Show(study?.Type == FlowType.Internal ? Q.Speed : Q.WindSpeed, Take(value, Q.FlowRate, typed) / area, us) + " mean velocity over its faces";
            }
        }
        catch { }
        tips.SetToolTip(value, tip);
    }

    /// <summary>Typed turbulence is the inlet's own once it differs from Calsavel's suggestion (grey);
    /// "Use suggested" brings the suggestion back.</summary>
    void UpdateTurbOwn()
    {
        if (study == null) return;
        try
        {
            var (i, l, _) = Turb.InletDefault(study);
            string sI = (i * 100).ToString("0.##", CultureInfo.InvariantCulture);
            string sL = double.Parse(Units.Out(TurbQ, l, us).ToString("G3", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            turbOwn = turbI.Text.Trim() != sI || turbLen.Text.Trim() != sL;
        }
        catch { turbOwn = true; }
        turbI.ForeColor = turbLen.ForeColor = turbOwn ? SystemColors.WindowText : Color.Gray;
        turbReset.Visible = turbOwn && SelectedRole() == Role.Inlet && KindKey != "wind";
    }

    /// <summary>Enter in the value: the boundary in hand is applied, then the next one comes up (step rows on).</summary>
    void NudgeStep(int step)
    {
        if (!TryCloseOut()) return;
        try { onChanged?.Invoke(); } catch { }
        int i = rows.FindIndex(r => r.Key == curKey);
        for (int k = i + step; i >= 0 && k >= 0 && k < rows.Count; k += step)
            if (rows[k].Editable && rows[k].Kind is not ("body" or "side" or "contacts"))
            {
                SelectIndex(k);
                value.Focus(); value.SelectAll();
                return;
            }
    }

    /// <summary>The inlet's direction, picked in the model (an edge, a work axis or plane).</summary>
    void PickRange()
    {
        if (SelectedRole() == Role.Inlet && (study?.Type == FlowType.ExternalBox || study?.Type == FlowType.Internal)) StartDirPick();
        else Status("A direction is picked for an inlet of an internal flow or a box: choose Inlet first.");
    }

    /// <summary>An opening where the flow comes from, picked by its rim edge in the model.</summary>
    void PickSource()
    {
        if (study?.Type == FlowType.Internal && study.Fluid == null) StartOpeningPick();
        else Status("Openings are picked for an internal flow without a fluid body.");
    }

    /// <summary>Ends the pick under way without taking it; back is the window to take the keys again.</summary>
    void CancelPick(Form back)
    {
        StopInteraction();
        merging.Clear();
        OnRowSelected();             // the editor's own buttons again
        StartBrowse();
        try { back?.Activate(); } catch { }
    }

    /// <summary>The faces of the row's body under its row, or not.</summary>
    void ShowAllFaces()
    {
        var r = Cur;
        if (r?.Body == null) return;
        if (!expanded.Remove(r.Body.Name)) expanded.Add(r.Body.Name);
        Reload(r.Key);
    }

    /// <summary>Each face of the row becomes a row of its own.</summary>
    void SplitBody()
    {
        var r = Cur;
        if (r == null || r.Faces.Count < 2) return;
        Edit("split into faces", () => BoundaryModel.Split(r), keepFace: r.Faces[0]);
    }

    /// <summary>The rows picked together become one boundary.</summary>
    void MergeRows()
    {
        var sel = Selected().ToList();
        merging.Clear();
        if (sel.Count < 2) { Status("Pick at least two rows to merge."); return; }
        Edit("merge faces", () => BoundaryModel.Merge(sel), keepFace: sel[0].Faces.FirstOrDefault());
    }

    /// <summary>The tick of the boundary colours: the model's colours and this window's follow it at once
    /// (once the tick is saved, which its handler does next).</summary>
    void ShowColours()
    {
        void Paint()
        {
            if (colourTick.Checked) BoundaryColours.Show(doc, rows); else BoundaryColours.Clear(doc);
            Highlight(Cur);
            Invalidate();
        }
        try { if (IsHandleCreated) BeginInvoke(new Action(Paint)); else Paint(); } catch { }
    }

    // ------------------------------------------------------------------ picks in the model

    /// <summary>Starts a pick in the model: its mode, the status line, whether several are picked, and what can be.</summary>
    void Start(string m, string status, bool multiPick, params SelectionFilterEnum[] filters)
    {
        StopInteraction();
        var e = app.CommandManager.CreateInteractionEvents();
        e.StatusBarText = "CalsavelCFD: " + status;
        var s = e.SelectEvents;
        s.SingleSelectEnabled = !multiPick;
        s.WindowSelectEnabled = multiPick;
        foreach (var f in filters) s.AddSelectionFilter(f);
        s.OnSelect += OnSelect;
        e.KeyboardEvents.OnKeyPress += OnKeyPress;
        e.OnTerminate += OnTerminate;
        ie = e; se = s; mode = m;
        ToolTime = m != "browse";
        e.Start();
        SetMode();
    }

    /// <summary>Ends the pick running in the model, if any. Its end is not heard as a terminate.</summary>
    void StopInteraction()
    {
        var e = ie;
        ie = null; se = null; mode = null; ToolTime = false;
        if (e != null)
        {
            try
            {
                e.OnTerminate -= OnTerminate;
                e.SelectEvents.OnSelect -= OnSelect;
                e.KeyboardEvents.OnKeyPress -= OnKeyPress;
            }
            catch { }
            try { e.Stop(); } catch { }
        }
        SetMode();
    }

    /// <summary>The pick buttons follow the mode: Finish (and Enter) while faces are picked, with the pick
    /// button off; Cancel while any pick is under way. A row picked to edit gets the edit help.</summary>
    void SetMode()
    {
        finishBtn.Visible = mode == "pick";
        cancelPickBtn.Visible = mode is "pick" or "dir" or "opening";
        pickBtn.Enabled = mode != "pick";
        if (editMode && mode is null or "browse") { help.Text = HelpText; help.ForeColor = Color.DimGray; help.Visible = true; }
    }

    // ------------------------------------------------------------------ the window itself

    /// <summary>The boundaries that wear a colour, in the order the list holds them, by type.</summary>
    IEnumerable<BRow> Order() => rows.Where(r => r.Tag != null && r.Faces.Count > 0).OrderBy(r => r.Tag.Role);

    /// <summary>The colours of the boundaries, in that order, for the band (counted: a relayout).</summary>
    void BuildOverview(List<BRow> order)
    {
        Relayouts++;
        List<Color> now;
        try
        {
            var col = BoundaryColours.Assign(rows);
            now = order.Where(r => col.ContainsKey(r.Key)).Select(r => col[r.Key]).ToList();
        }
        catch { now = new List<Color>(); }
        if (now.SequenceEqual(overview)) return;
        overview = now;
        Invalidate(new Rectangle(0, 0, ClientSize.Width, Ui.HeadOf(this)));
    }

    /// <summary>One short bar per boundary, in the colour it wears in the model, along the foot of the
    /// head band (counted: a repaint).</summary>
    void PaintBoundaries(Graphics g)
    {
        Repaints++;
        int head = Ui.HeadOf(this);
        if (!colourTick.Checked || overview.Count == 0 || head == 0) return;
        int h = Ui.Px(3), w = Ui.Px(14), x = Ui.Px(24);
        foreach (var c in overview)
        {
            if (x + w > ClientSize.Width - Ui.Px(80)) break;
            using var b = new SolidBrush(c);
            g.FillRectangle(b, x, head - h, w, h);
            x += w + Ui.Px(3);
        }
    }

    [DllImport("user32.dll")]
    static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    /// <summary>Headless: the editor as it stands.</summary>
    public string EditorState() =>
        $"{selLabel.Text} · type '{type.Text}' · kind '{kind.Text}' (shown {kind.Visible}) · value '{value.Text}' {unit.Text} (shown {value.Visible})"
        + $" · direction '{dir.Text}' '{vec.Text}' · temperature '{tempBox.Text}' {tempU.Text} · turbulence '{turbI.Text}' % '{turbLen.Text}' · fan shown {fanEd.Visible}"
        + $" · heat cards shown {faceCards.Visible} ({faceCards.SelectedTitle}) · {stateL.Text}" + (errL.Text.Length > 0 ? " · error: " + errL.Text : "");

    /// <summary>Headless: the help line and the pick under way.</summary>
    public string HintState => $"{Mode} · {help.Text}" + (errL.Text.Length > 0 ? " · error: " + errL.Text : "");

    /// <summary>Headless: press OK the way the user does.</summary>
    public string PressOk()
    {
        okBtn.PerformClick();
        return (IsDisposed ? "closed" : refuseL.Visible ? "refused: " + refuseL.Text : "open") + " · " + stateL.Text;
    }

    /// <summary>Headless: the heat of the current row by the wall's list (0 none, 1 power W, 2 flux W/m², 3 held
    /// at a temperature), through its heat card, then OK.</summary>
    public string HeatForTest(int kindIdx, double v)
    {
        var k = new[] { "heat_none", "heat_power", "heat_flux", "heat_temp" }[Math.Max(0, Math.Min(3, kindIdx))];
        return HeatCardForTest(k, null, v.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>A box that stands beside this window and goes where it goes.</summary>
    sealed class Satellite : Form
    {
        readonly Form owner;
        readonly Size offset;

        public Satellite(Form owner, Size offset)
        {
            this.owner = owner; this.offset = offset;
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual;
            MoveTo();
        }

        public void MoveTo() => Location = owner.Location + offset;

        public void Raise() { if (Visible) BringToFront(); }
    }

    /// <summary>Windows the user closed, torn down once they are really gone (off the floor).</summary>
    static class FloorGone
    {
        static readonly List<BoundaryWindow> queue = new();

        public static void Add(BoundaryWindow w) { if (!queue.Contains(w)) queue.Add(w); }

        public static void Sweep()
        {
            foreach (var w in queue.Where(x => !Ui.Floored.ContainsKey(x)).ToList())
            {
                queue.Remove(w);
                w.StopInteraction();
                w.EndEdit();
            }
        }
    }

    /// <summary>Keeps a closed window for inspection (hidden, not closed).</summary>
    static class DebugTrace
    {
        public static bool Keep;
    }
}
