using System.Drawing;
using System.Globalization;
using Inventor;

namespace Calsavel;

/// <summary>
/// Picks boundary roles by clicking faces in the live 3D view. A docked, non-modal mini-toolbar
/// (view.MiniToolbar) offers one button per role plus a value box for velocities — clicking a
/// role tags the clicked face immediately, then re-arms for the next face.
/// </summary>
public sealed class Tagger
{
    private readonly Inventor.Application app;
    private readonly PartDocument doc;
    private readonly Action onEnd;
    private InteractionEvents ie;
    private SelectEvents se;
    private MiniToolbar mt;
    private MiniToolbarButton clearBtn;
    private MiniToolbarTextBox valueBox;
    /// <summary>
    /// Failures while setting the status text are swallowed, so a status message never interrupts
    /// picking.
    /// </summary>
    private sealed class StatusLabel { public MiniToolbarControl C; public void Set(string t) { try { C.DisplayName = t; } catch { } } }
    private StatusLabel info;
    private object? current;     // Edge (opening) or Face currently picked
    private bool auto;           // faces of the solid bodies are Wall by default
    public static Tagger? Active;     // at most one at a time

    /// <summary>The face colours, one per role.</summary>
    public static readonly (Role Role, System.Drawing.Color Colour)[] Palette =
    {
        (Role.Inlet,         System.Drawing.Color.FromArgb(40, 110, 230)),
        (Role.Outlet,        System.Drawing.Color.FromArgb(40, 170, 80)),
        (Role.OpenFarField,  System.Drawing.Color.FromArgb(40, 190, 200)),
        (Role.Wall,          System.Drawing.Color.FromArgb(150, 150, 150)),
        (Role.SlipSymmetry,  System.Drawing.Color.FromArgb(230, 200, 40)),
        (Role.Ground,        System.Drawing.Color.FromArgb(140, 95, 55)),
    };
    private static readonly System.Drawing.Color Untagged = System.Drawing.Color.FromArgb(230, 40, 40);
    private bool plainButtons;     // buttons show no colour sample; the status bar then carries a legend
    private readonly List<MiniToolbarButton> roleButtons = new();
    /// <summary>
    /// Keyed by role name, plus "untagged". Sets are created on first use, kept for the session and
    /// emptied on each recolour.
    /// </summary>
    private readonly Dictionary<string, HighlightSet> sets = new();

    public Tagger(Inventor.Application app, PartDocument doc, Action onEnd)
    { this.app = app; this.doc = doc; this.onEnd = onEnd; }

    /// <summary>Headless exercise: applies each step to its item and reports what happened.</summary>
    public static string SelfTest(Inventor.Application app, PartDocument doc, IList<(object item, Role? apply, double value)> steps)
    {
        var log = new System.Text.StringBuilder();
        var t = new Tagger(app, doc, () => log.Append("ended; "));
        t.Start();
        log.Append($"started (mini toolbar {t.mt.Controls.Count} controls); ");
        foreach (var (item, apply, value) in steps)
        {
            // The test sets the pick directly, so the opening check and the button filtering in
            // OnSelect are not exercised.
            t.current = item;
            // Apply hides the toolbar after each step, so it is shown again before the next one.
            t.mt.Visible = true;
            // The value goes through the box because Apply parses it from there.
            t.valueBox.Text = value.ToString(CultureInfo.InvariantCulture);
            t.Apply(apply);
            log.Append($"{(item is Edge ? "edge" : "face")}->{apply?.ToString() ?? "clear"}; ");
        }
        // Only sets that hold items are listed.
        log.Append($"colour sets: {string.Join(",", t.sets.Where(kv => kv.Value.Count > 0).Select(kv => kv.Key + "=" + kv.Value.Count))}; ");
        log.Append($"status: {t.ie.StatusBarText}; ");
        t.Stop();
        return log.ToString();
    }

    /// <summary>
    /// ie is null until interaction has started, and errors on stop are ignored.
    /// </summary>
    public void Stop() { try { ie?.Stop(); } catch { } }

    /// <summary>
    /// Starts picking: faces (and, for a flow inside the part without a fluid body, opening edges)
    /// in the model, a mini-toolbar with one button per role in its colour, Clear, the value box and
    /// a status line. The faces show their colours at once. Esc, or the toolbar's Cancel, ends it.
    /// </summary>
    public void Start()
    {
        Active?.Stop();
        var st = Study.Analyse(doc);
        // Wind round solid bodies: their faces are walls until retagged.
        auto = st.Type == FlowType.ExternalAuto;
        ie = app.CommandManager.CreateInteractionEvents();
        se = ie.SelectEvents;
        se.SingleSelectEnabled = true;
        se.AddSelectionFilter(SelectionFilterEnum.kPartFaceFilter);
        if (st.Type == FlowType.Internal && st.Fluid == null) se.AddSelectionFilter(SelectionFilterEnum.kPartEdgeFilter);
        se.OnSelect += OnSelect;
        ie.KeyboardEvents.OnKeyPress += k => { if (k == 27) OnEscape(); };
        ie.OnTerminate += OnEnd;

        mt = app.CommandManager.CreateMiniToolbar();
        mt.ShowOK = mt.ShowApply = false;
        mt.ShowCancel = true;
        mt.OnCancel += OnEscape;
        info = new StatusLabel { C = mt.Controls.AddLabel("lam_info", "Click a face", "") };
        mt.Controls.AddNewLine();
        foreach (var (role, colour) in Palette)
        {
            var ri = Roles.Info(role);
            MiniToolbarButton b;
            // A host that takes no picture on a button gets plain ones; the status line then names the colours.
            try { b = mt.Controls.AddButton("lam_" + role, ri.Label, "Set the face to " + ri.Label, Swatch(colour, 16), Swatch(colour, 32)); }
            catch { plainButtons = true; b = mt.Controls.AddButton("lam_" + role, ri.Label, "Set the face to " + ri.Label + " (" + ColourName(role) + ")"); }
            var r = role;
            b.OnClick += _ => Apply(r);
            roleButtons.Add(b);
        }
        clearBtn = mt.Controls.AddButton("lam_clear", "Clear", "Take the face's type off");
        clearBtn.OnClick += _ => OnClear();
        mt.Controls.AddNewLine();
        mt.Controls.AddLabel("lam_vlabel", "Value:", "The inlet's velocity (m/s) or the outlet's pressure (Pa)");
        valueBox = mt.Controls.AddTextBox("lam_value", Roles.Info(Role.Inlet).Default.ToString("g", CultureInfo.InvariantCulture), "The inlet's velocity (m/s) or the outlet's pressure (Pa)");
        mt.Visible = false;      // floated under the pointer once a face is clicked
        Active = this;
        ie.Start();
        Recolour();
    }

    /// <summary>The picking ended (Esc, Cancel, or another command): the toolbar and the colours go.</summary>
    private void OnEnd()
    {
        try { mt?.Delete(); } catch { }
        foreach (var s in sets.Values) { try { s.Clear(); s.Delete(); } catch { } }
        sets.Clear();
        if (Active == this) Active = null;
        try { onEnd?.Invoke(); } catch { }
    }

    private void OnSelect(ObjectsEnumerator just, SelectionDeviceEnum dev, Inventor.Point model, Point2d view, Inventor.View v)
    {
        try
        {
            // Inventor collections are 1-based, so index 1 is the first picked object.
            current = just.Count > 0 ? just[1] : null;
            if (current == null) return;
            bool isEdge = current is Edge;
            // An edge is accepted only when it bounds a flat opening loop.
            if (isEdge && Geometry.OpeningLoop((Edge)current!) == null)
            { current = null; info.Set("Not a flat opening — pick the rim of a pipe end"); return; }
            var tag = isEdge ? Roles.Read((Edge)current!) : Roles.Read((Face)current!);
            // Edges are always an opening, so only the opening roles are offered for them.
            Role[] allowed = isEdge
                ? new[] { Role.Inlet, Role.Outlet, Role.OpenFarField }
                : auto
                    // Only the solid's own surface roles are offered here.
                    ? new[] { Role.Wall, Role.SlipSymmetry, Role.Ground }
                    : Palette.Select(p => p.Role).ToArray();
            // Buttons are matched to roles by the internal name "lam_" plus the role name.
            foreach (var b in roleButtons) b.Visible = allowed.Any(r => b.InternalName == "lam_" + r);
            info.Set((isEdge ? "Opening: " : "Face: ") +
                (tag == null ? (auto ? "Wall (default)" : "no type yet")
                             : Roles.Info(tag.Role).Label + (Roles.Info(tag.Role).HasValue ? $" {tag.Value:g} {Roles.Info(tag.Role).Unit}" : "")));
            // For a role without a value, the box keeps whatever was typed last.
            if (tag != null && Roles.Info(tag.Role).HasValue) valueBox.Text = tag.Value.ToString("g", CultureInfo.InvariantCulture);
            // Float the toolbar just under the pointer, then show it.
            var c = System.Windows.Forms.Cursor.Position;
            // This is in screen coordinates, offset 24 px right and 12 px down so the toolbar does
            // not cover the picked spot.
            mt.Position = app.TransientGeometry.CreatePoint2d(c.X + 24, c.Y + 12);
            mt.Visible = true;
        }
        catch { }
    }

    /// <summary>Tag the picked face (or clear it when role is null) from a mini-toolbar button.</summary>
    private void Apply(Role? role)
    {
        try
        {
            if (current == null) { info.Set("Click a face first"); return; }
            double v = 0;
            if (role.HasValue && Roles.Info(role.Value).HasValue)
            {
                // An empty box fails to parse. A comma counts as the decimal point.
                if (!double.TryParse((valueBox.Text ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                { info.Set("Value must be a number (" + Roles.Info(role.Value).Unit + ")"); return; }
                // Only Inlet must be strictly positive. Other valued roles accept zero or negative
                // values.
                if (role == Role.Inlet && v <= 0) { info.Set("Inlet velocity must be > 0 m/s"); return; }
            }
            // The write happens in one transaction, so it is one undo step. On failure it is
            // aborted and the error goes to the outer catch.
            var t = app.TransactionManager.StartTransaction(doc, "CalsavelCFD: set boundary");
            try
            {
                if (current is Edge e)
                {
                    if (!role.HasValue) Roles.Clear(e); else Roles.Write(e, role.Value, v);
                }
                else if (current is Face f)
                {
                    if (!role.HasValue) Roles.Clear(f); else Roles.Write(f, role.Value, v);
                }
                t.End();
            }
            catch { t.Abort(); throw; }
            info.Set(role == null ? "Tag removed · click the next face"
                                  : Roles.Info(role.Value).Label + " set · click the next face");
            // The pick is reset only after a commit succeeds. A failed write keeps current, so the
            // user can retry.
            se.ResetSelections();
            current = null;
            mt.Visible = false;      // waiting for the next pick — no need to float it over the face
            Recolour();
        }
        catch (Exception ex) { info.Set("Could not set: " + ex.Message); }
    }

    // One HighlightSet per colour: a face has exactly one role, so colours cannot overlap.
    private void Recolour()
    {
        HighlightSet Set(string key, System.Drawing.Color c)
        {
            if (!sets.TryGetValue(key, out var s))
            {
                s = doc.CreateHighlightSet();
                s.Color = app.TransientObjects.CreateColor(c.R, c.G, c.B, 1);
                sets[key] = s;
            }
            return s;
        }
        try
        {
            // Emptying every set first makes cleared or changed tags lose their old colour.
            foreach (var s in sets.Values) s.Clear();
            var st = Study.Analyse(doc);
            // Tagged faces: their role colour (wins over Wall/Untagged below).
            foreach (SurfaceBody sb in doc.ComponentDefinition.SurfaceBodies)
                foreach (Face f in sb.Faces)
                {
                    var tag = Roles.Read(f);
                    if (tag != null) Set(tag.Role.ToString(), Palette.First(p => p.Role == tag.Role).Colour).AddItem(f);
                }
            // Tagged openings: their role colour.
            foreach (var op in Roles.Openings(doc))
                Set(op.Tag.Role.ToString(), Palette.First(p => p.Role == op.Tag.Role).Colour).AddItem(op.Rim);
            // Solid task: the solid's own surfaces show their type right away (Wall until retagged).
            if (auto)
                foreach (var sb in st.Solids)
                    foreach (Face f in sb.Faces)
                        if (Roles.Read(f) == null) Set(Role.Wall.ToString(), Palette.First(p => p.Role == Role.Wall).Colour).AddItem(f);
            // External box: its outer faces without a type show red; other use cases have none to show.
            var outer = st.Type == FlowType.ExternalBox
                ? st.OuterSide.Keys.Where(f => Roles.Read(f) == null).ToList()
                : new List<Face>();
            foreach (var f in outer) Set("untagged", Untagged).AddItem(f);
            // Only outer faces of an external box are counted.
            int untagged = outer.Count;
            // The text is reassigned here, so the legend appended below never accumulates.
            ie.StatusBarText = auto
                ? "CalsavelCFD: faces of the solid bodies are Wall by default (grey); click one to change it · Esc to finish"
                : (untagged > 0 ? $"CalsavelCFD: {untagged} outer face(s) still without a type (red) · " : "CalsavelCFD: ")
                  + "click a face to set its type · Esc to finish";
            ie.StatusBarText += Legend();
        }
        catch { }   // colouring is cosmetic; never let it break tagging
    }

    /// <summary>
    /// Keep these names in step with the Palette colours.
    /// </summary>
    private static string ColourName(Role r) => r switch
    {
        Role.Inlet => "blue", Role.Outlet => "green", Role.OpenFarField => "cyan",
        Role.Wall => "grey", Role.SlipSymmetry => "yellow", Role.Ground => "brown", _ => "" };

    /// <summary>Appended to the status bar only on the fallback path, where colour is the sole cue.</summary>
    private string Legend() => plainButtons
        ? " · colours: inlet blue, outlet green, open cyan, wall grey, slip yellow, ground brown" + (auto ? "" : ", no type red")
        : "";

    /// <summary>A small solid square in the role colour, cached per colour and size.</summary>
    private static object Swatch(System.Drawing.Color c, int size) => Icons.Keep($"swatch{c.ToArgb()}_{size}", () =>
    {
        // The cache key combines ARGB and size, so each colour and size pair is drawn once.
        var bmp = new System.Drawing.Bitmap(size, size);
        using var g = System.Drawing.Graphics.FromImage(bmp);
        g.Clear(System.Drawing.Color.Transparent);
        using var fill = new System.Drawing.SolidBrush(c);
        // The square is inset 12% per side. At size 16 it starts at 1.92 and is 12.16 wide.
        g.FillRectangle(fill, size * .12f, size * .12f, size * .76f, size * .76f);
        using var edge = new System.Drawing.Pen(System.Drawing.Color.FromArgb(60, 60, 60), 1);
        g.DrawRectangle(edge, size * .12f, size * .12f, size * .76f, size * .76f);
        return bmp;
    });

    private void OnEscape() => ie.Stop();

    private void OnClear() => Apply(null);
}
