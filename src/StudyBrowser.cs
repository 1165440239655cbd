using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Inventor;
using Color = System.Drawing.Color;
using File = System.IO.File;
using Path = System.IO.Path;

namespace Calsavel;

/// <summary>
/// One browser tree for the part's flow studies: each study is a folder in
/// it, and the active one has its steps, boundaries and runs inside. Below
/// the studies sits the line that starts a new one.
///
/// The roles — chosen faces, one run, fan curves, ports, the profile — are
/// per-study, and the active study is where they live. Making a study
/// active is done through Studies, inside an undoable transaction.
/// </summary>
public sealed partial class StudyBrowser
{
    private readonly Inventor.Application app;
    private readonly string clientId;

    /// <summary>Double-click a step: (node, document). The part's own study
    /// is already active when this runs.</summary>
    public Action<Node, PartDocument> OnOpen;
    /// <summary>The tree changed (for the command UI to refresh its steps).</summary>
    public Action OnChanged;
    /// <summary>True while a refresh is pending or the form is open: defer it.</summary>
    public Func<bool> IsBusy;
    /// <summary>About to remove a study: the form on it has to let go first,
    /// or a render still has the jobs folder open when the delete removes it.</summary>
    public Action<PartDocument, string> BeforeDelete;
    /// <summary>Is the command UI (the Calsavel tab) the one showing. With
    /// study earlier marked faces red, the tab's red has to win wherever it is on
    /// screen; with the tree it is this, with no tree it is the mode panel
    /// (which exists exactly when it is on screen).</summary>
    public Func<bool> LamTabActive;
    /// <summary>Is this (our part, the Calsavel environment) — the tab only
    /// exists with it, so only then.</summary>
    public Func<PartDocument, bool> InEnv;

    /// <summary>
    /// Which document Summary belongs to, set by StepRows.
    /// </summary>
    public static string SummaryDoc;
    /// <summary>Summary lines, keyed by document and node and kept across
    /// rebuilds, so opening a node — which rebuilds the tree — does not blank
    /// the one above it.</summary>
    public static readonly Dictionary<string, string> Summary = new();
    private static int nextId = 1000;
    /// <summary>Icons are found by id; names survive rebuilds, ids do not.
    /// Every id has its image (ClientNodeResources needs one before an
    /// icon can be used). Finding one is the P/Invoke probe, which throws
    /// while Inventor is busy, so it is tried once per icon per document,
    /// not once per node per refresh.</summary>
    private static readonly string[] IconKinds = { "done", "sug", "warn", "bad", "todo", "run", "study", "add", "legend", "logo", "later" };
    private readonly HashSet<PartDocument> iconsAdded = new();

    // Inventor's node display states, by value.
    private const BrowserNodeDisplayStateEnum StateDefault = (BrowserNodeDisplayStateEnum)46849;
    private const BrowserNodeDisplayStateEnum StateActive = (BrowserNodeDisplayStateEnum)46850;
    private const BrowserNodeDisplayStateEnum StateInactive = (BrowserNodeDisplayStateEnum)46851;
    private const BrowserNodeDisplayStateEnum StateNext = (BrowserNodeDisplayStateEnum)46868;

    private bool rebuilding;

    /// <summary>Work deferred to the next turn of the UI thread, run in
    /// order once Inventor is no longer busy.</summary>
    private readonly System.Windows.Forms.Timer later = new() { Interval = 60 };
    private readonly Queue<Action> todo = new();
    /// <summary>Made on the add-in's thread, so calls from elsewhere can be
    /// marshalled back to it.</summary>
    private readonly System.Windows.Forms.Control ui = new();

    /// <summary>
    /// One list for the whole instance, from whichever document last built its boundaries.
    /// FocusFace, MarkFaces, KeyForFace and RowByKey all read it.
    /// </summary>
    private List<BRow> lastRows = new();

    /// <summary>The boundary whose tree row a face pick last focused.</summary>
    private string lastFocused;

    public StudyBrowser(Inventor.Application app, string clientId)
    {
        this.app = app;
        this.clientId = clientId;
        // Without a handle, InvokeRequired reads false on every thread, so OnUi and Later would
        // run the work on whatever thread called them.
        _ = ui.Handle;   // the handle ties the control to this thread
        later.Tick += (s, e) =>
        {
            later.Stop();
            // While busy, nothing is dropped: the queue waits and is tried again every 300 ms, and
            // the next calm tick puts the interval back to 60.
            if (IsBusy?.Invoke() ?? false)
            {
                later.Interval = 300;
                later.Start();
                return;
            }
            later.Interval = 60;
            while (todo.Count > 0)
            {
                var a = todo.Dequeue();
                // Each action is caught on its own, so one failure neither empties the rest of the
                // queue nor stops the timer.
                try { a(); }
                catch (Exception ex) { Ui.ErrorOnce("CalsavelCFD: " + ex.Message, "CalsavelCFD"); }
            }
        };
    }

    /// <summary>Run a call on the add-in's thread and hand back its text, or
    /// the error it ended in.</summary>
    public string OnUi(Func<string> f)
    {
        Func<string> run = () =>
        {
            try { return f(); }
            catch (Exception ex) { return "error: " + ex; }
        };
        // Invoke blocks the caller until run returns. An exception comes back as "error: …" text,
        // never as a throw across threads.
        return ui.InvokeRequired ? (string)ui.Invoke(run) : run();
    }

    private void Later(Action a)
    {
        // The queue and the Forms timer are only touched on the UI thread. A call from elsewhere
        // posts itself back and enqueues from there.
        if (ui.InvokeRequired)
        {
            ui.BeginInvoke(new Action(() => Later(a)));
            return;
        }
        todo.Enqueue(a);
        // Stop then Start restarts the 60 ms wait, so a burst of calls drains once, 60 ms after
        // the last one.
        later.Stop();
        later.Start();
    }

    /// <summary>A boundary colour's id is its RGB value; the fixed icons
    /// count up from 201.</summary>
    private static int IconId(string kind) =>
        kind.StartsWith("col_")
            ? 1000000 + ((int)Convert.ToUInt32(kind.Substring(4), 16) & 0xFFFFFF)
            : 201 + Array.IndexOf(IconKinds, kind);

    /// <summary>
    /// ItemById throws when the icon is not in this document yet. The image is then made once per
    /// key and size through Icons.Keep and added, and the lookup is repeated.
    /// </summary>
    private ClientNodeResource Res(PartDocument doc, string k)
    {
        var resources = doc.BrowserPanes.ClientNodeResources;
        try { return resources.ItemById(clientId, IconId(k)); }
        catch { /* not added to this document yet */ }
        ((dynamic)resources).Add(clientId, IconId(k),
            Icons.Keep($"dot_{k}_{Icons.Pair.Item1}", () => Dot(k, Icons.Pair.Item1)));
        return resources.ItemById(clientId, IconId(k));
    }

    /// <summary>A node's icon, drawn at the given size: a tick, a cross, a
    /// warning triangle, a question mark, a swatch for a boundary's colour.</summary>
    private static Image Dot(string kind, int size)
    {
        var bmp = new Bitmap(size, size);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);
        var c = size / 2f;
        var rad = size * 0.28f;
        var line = Math.Max(1.2f, size / 10f);
        if (kind.StartsWith("col_"))
        {
            using (var fill = new SolidBrush(Color.FromArgb(unchecked((int)0xFF000000) | (int)Convert.ToUInt32(kind.Substring(4), 16))))
                g.FillRectangle(fill, size * 0.2f, size * 0.2f, size * 0.6f, size * 0.6f);
            using (var edge = new Pen(Color.FromArgb(85, 95, 107), 1f))
                g.DrawRectangle(edge, size * 0.2f, size * 0.2f, size * 0.6f, size * 0.6f);
            return bmp;
        }
        var col = kind switch
        {
            "done" => Color.FromArgb(67, 160, 71),
            "warn" => Color.FromArgb(245, 158, 11),
            "bad" => Color.FromArgb(217, 59, 59),
            "run" or "todo" => Color.FromArgb(30, 136, 229),
            _ => Color.FromArgb(122, 133, 148)
        };
        var stroke = Math.Max(1.6f, size / 7.5f);
        if (kind == "done")
        {
            using var pen = new Pen(col, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            g.DrawLines(pen, new[] { new PointF(size * 0.2f, size * 0.52f), new PointF(size * 0.42f, size * 0.74f), new PointF(size * 0.82f, size * 0.28f) });
            return bmp;
        }
        if (kind == "bad")
        {
            using var pen = new Pen(col, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawLine(pen, size * 0.25f, size * 0.25f, size * 0.75f, size * 0.75f);
            g.DrawLine(pen, size * 0.75f, size * 0.25f, size * 0.25f, size * 0.75f);
            return bmp;
        }
        if (kind == "sug" || kind == "warn")
        {
            using (var fill = new SolidBrush(Color.FromArgb(224, 138, 0)))
                g.FillPolygon(fill, new[] { new PointF(c, size * 0.12f), new PointF(size * 0.9f, size * 0.86f), new PointF(size * 0.1f, size * 0.86f) });
            using (var pen = new Pen(Color.White, Math.Max(1.2f, size / 9f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                g.DrawLine(pen, c, size * 0.38f, c, size * 0.6f);
                g.DrawLine(pen, c, size * 0.72f, c, size * 0.74f);
            }
            return bmp;
        }
        if (kind == "todo")
        {
            using (var pen = new Pen(col, Math.Max(1.2f, size / 10f)))
                g.DrawEllipse(pen, size * 0.1f, size * 0.1f, size * 0.8f, size * 0.8f);
            using var font = new System.Drawing.Font("Segoe UI", size * 0.52f, FontStyle.Bold, GraphicsUnit.Pixel);
            using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            using var brush = new SolidBrush(col);
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            g.DrawString("?", font, brush, new RectangleF(0f, size * 0.02f, size, size), format);
            return bmp;
        }
        if (kind == "logo")
        {
            var logo = Icons.Png("logo", size);
            if (logo != null) return logo;
        }
        if (kind == "later")
        {
            using (var pen = new Pen(Color.FromArgb(154, 163, 178), Math.Max(1.2f, size / 10f)))
                g.DrawEllipse(pen, size * 0.18f, size * 0.18f, size * 0.64f, size * 0.64f);
            return bmp;
        }
        if (kind == "run")
        {
            using (var fill = new SolidBrush(col))
                g.FillPolygon(fill, new[] { new PointF(size * 0.28f, size * 0.18f), new PointF(size * 0.82f, c), new PointF(size * 0.28f, size * 0.82f) });
            return bmp;
        }
        if (kind == "study")
        {
            using var fill = new SolidBrush(Color.FromArgb(215, 219, 225));
            using var pen = new Pen(col, line * 0.8f);
            g.FillRectangle(fill, size * 0.15f, size * 0.2f, size * 0.7f, size * 0.6f);
            g.DrawRectangle(pen, size * 0.15f, size * 0.2f, size * 0.7f, size * 0.6f);
            return bmp;
        }
        if (kind == "add")
        {
            using var pen = new Pen(Color.FromArgb(30, 136, 229), line * 1.3f);
            g.DrawLine(pen, c, size * 0.2f, c, size * 0.8f);
            g.DrawLine(pen, size * 0.2f, c, size * 0.8f, c);
            return bmp;
        }
        if (kind != "legend")
        {
            using var fill = new SolidBrush(col);
            g.FillEllipse(fill, c - rad, c - rad, 2f * rad, 2f * rad);
        }
        return bmp;
    }

    /// <summary>The boundary row behind a key, from the last build.</summary>
    public BRow RowByKey(string bkey) => lastRows.FirstOrDefault(r => r.Key == bkey);

    /// <summary>
    /// A face was picked in the model: if it is one of this study's
    /// boundary faces, put the mark in the tree on that boundary. The
    /// face's own line wins over a side or body it is also in. False when
    /// the face is not part of this study's region.
    /// </summary>
    public bool FocusFace(PartDocument doc, Inventor.Face f)
    {
        try
        {
            // Only answers while Calsavel's own pane is the active one; otherwise the pick is left
            // alone.
            if (f == null || !panes.ContainsKey(doc) || doc.BrowserPanes.ActivePane?.InternalName != "Calsavel.Browser") return false;
            var study = Study.Analyse(doc);
            // Faces are matched to the fluid body by name; a face on any other body is not in the
            // study.
            if (study.Fluid == null || f.Parent == null || f.Parent.Name != study.Fluid.Name) return false;
            var tk = f.TransientKey;
            // The face's own line wins over its side or body earlier in the
            // list; otherwise the first one it is in (a side, for one face).
            var hit = lastRows.FirstOrDefault(r => r.Kind != "body" && r.Faces.Any(x => x.TransientKey == tk))
                      ?? lastRows.FirstOrDefault(r => r.Faces.Any(x => x.TransientKey == tk));
            // A repeat pick of the same boundary returns true without focusing again, since
            // FocusBoundary rebuilds the tree each time.
            if (hit == null || hit.Key == lastFocused) return hit != null;
            lastFocused = hit.Key;
            FocusBoundary(doc, hit.Key);
            return true;
        }
        catch (Exception ex) { Log.Write("face → tree: " + ex.Message); return false; }
    }

    /// <summary>Forget the remembered tree boundary, so the next face pick
    /// is thrown against the tree again — used after a change to the model
    /// (a new report view), since the mark in the tree is what draws or
    /// hides the name over the model.</summary>
    public void ForgetFocus() => lastFocused = null;

    /// <summary>Enter or leave edit mode: when idle the tab is up and the
    /// tree is hidden, so a box with no tree is never stranded on screen.
    /// Calsavel's own tree must be active for it to be hidden at all.</summary>
    public void ShowPane(PartDocument doc, bool on)
    {
        try
        {
            foreach (BrowserPane p in doc.BrowserPanes)
                if (p.InternalName == "Calsavel.Browser")
                {
                    // Hiding a pane Inventor has active leaves it between
                    // panes when work continues (a fan, a Quick Look), and then
                    // every right-click in the model is answered as if Calsavel
                    // were still the active tab — which then refuses the ones
                    // Calsavel does not have, Inventor's own included.
                    if (!on)
                    {
                        // The Model pane is made active before the hide, so Calsavel's pane is
                        // never hidden while it is still the active one.
                        if (doc.BrowserPanes.ActivePane?.InternalName == "Calsavel.Browser")
                        {
                            try { doc.BrowserPanes["Model"].Activate(); }
                            catch { /* nowhere better to go: the pane stays as Inventor's */ }
                        }
                    }
                    if (p.Visible != on) p.Visible = on;   // only writes when it changes
                }
        }
        catch (Exception ex) { Log.Write("tree: pane " + (on ? "shown" : "hidden") + ": " + ex.Message); }
    }

    /// <summary>The model mirrors the table on the Calsavel tab: each
    /// boundary's colour on its faces, when the tree is the one showing.</summary>
    public void SyncColours(PartDocument doc)
    {
        try
        {
            var tabShowing = panes.ContainsKey(doc) && Studies.HasAny(doc)
                             && (doc.BrowserPanes.ActivePane?.InternalName == "Calsavel.Browser"
                                 || (LamTabActive?.Invoke() ?? false));
            if (tabShowing) BoundaryColours.Show(doc, lastRows);
            else BoundaryColours.Clear(doc);
        }
        catch { /* styling is cosmetic */ }
    }

    // ---------------------------------------------------------------- build

    private List<Row> Model(PartDocument doc)
    {
        var roots = new List<Row>();
        var activeId = Studies.ActiveId(doc);

        foreach (var s in Studies.All(doc))
        {
            var row = new Row { Key = "study:" + s.Id, Icon = "study", Node = new Node { Kind = "study", StudyId = s.Id } };

            if (s.Id == activeId)
            {
                // The active study is a folder like the others: its name, with its
                // steps, boundaries and runs inside.
                var stats = Steps.Evaluate(doc);
                // Precedence is bad, then warn, then sug. Only when every step is done does the
                // study read done, and an empty list counts as done too.
                var worst = stats.Any(x => x.State == "bad") ? "bad" : stats.Any(x => x.State == "warn") ? "warn"
                          : stats.Any(x => x.State == "sug") ? "sug"
                          : stats.All(x => x.State == "done") ? "done" : "todo";
                row.Icon = worst;
                row.Label = s.Name;     // plain; progress lives in the step icons and the tooltip
                row.Look = "active";
                row.Tip = "Active study";
                // The mark goes on the next step's own line, under the study
                // like the rest.
                var (next, nextStep) = Steps.Next(stats);
                // StepRows is a lazy iterator, and it sets lastRows and the Summary entries only
                // as it is walked. ToList runs it once, here, and lets the next step's label be
                // changed before the rows join the study.
                var body = StepRows(doc, s.Id, stats).ToList();
                // Step numbers in the rows run 1 to 6, while Steps.Next counts from 0 like st[],
                // so a next of 1 marks step 2 (Boundaries).
                var under = body.FirstOrDefault(x => x.Node?.Step == next + 1);
                if (under != null)
                {
                    // The action after the first " · " of the next-step text,
                    // cut short, follows the line's own label.
                    var i = nextStep.IndexOf(" · ");
                    var act = i > 0 ? nextStep.Substring(i + 3) : "";
                    var close = act.IndexOf(" (");
                    if (close > 0) act = act.Substring(0, close);
                    // Over 34 characters, the text is cut at the last space at or before index 33,
                    // provided that space is past index 10. Otherwise it is cut hard at 33, and
                    // "…" is added either way.
                    if (act.Length > 34)
                    {
                        var cut = act.LastIndexOf(' ', 33);
                        act = act.Substring(0, cut > 10 ? cut : 33) + "…";
                    }
                    // When the label already holds the action, it only gains " · next".
                    var mark = under.Label + (act.Length > 0 && !under.Label.Contains(act) ? " · next: " + act : " · next");
                    // Capped at 88 characters plus "…" before the "▶ " prefix.
                    under.Label = "▶ " + (mark.Length > 90 ? mark.Substring(0, 88) + "…" : mark);
                    under.Look = "next";
                    under.Tip = (under.Tip != null ? under.Tip + "\n" : "") + nextStep.Replace("Next: ", "Next step: ") + "\nDouble-click to open it.";
                }
                row.Kids.AddRange(body);
            }
            else
            {
                row.Label = s.Name;
                row.Look = "inactive";
                row.Tip = "Double-click to make this study active";
            }
            roots.Add(row);
        }

        // New study sits below the studies, out of the way.
        roots.Add(new Row { Key = "new", Label = "New study…", Icon = "add", Node = new Node { Kind = "new" } });
        roots.Add(new Row { Key = "licence", Label = Licence.Line(), Icon = Licence.NeedsAttention() ? "warn" : "done", Node = new Node { Kind = "licence" } });
        return roots;
    }

    /// <summary>
    /// The active study's steps, in order, each its own line, with the
    /// boundaries under their step and the runs before the run step.
    /// </summary>
    private IEnumerable<Row> StepRows(PartDocument doc, string sid, List<StepStatus> st)
    {
        // The summaries belong to one document: another one starts them afresh.
        string docName = null;
        try { docName = doc.InternalName; } catch { /* no name to go by */ }
        // Summary is static and shared. Switching to another document, or to one whose name could
        // not be read (null), empties it.
        if (SummaryDoc != docName)
        {
            Summary.Clear();
            SummaryDoc = docName;
        }

        // Geometry first.
        var g = Study.Analyse(doc);
        var place = g.TypeDetected ? "say where the fluid is"
                  : g.Type == FlowType.ExternalAuto ? "Calsavel builds the fluid"
                  : g.Fluid != null ? "fluid region " + g.Fluid.Name : "choose where the fluid is";
        var bodies = doc.ComponentDefinition.SurfaceBodies.Count - g.Excluded.Count;
        // The st[0] to st[5] reads expect Steps.Evaluate to return at least six entries, one per
        // step, in order.
        yield return R(sid, 1, st[0].State, $"Geometry · {place}, " +
            $"{bodies} bod{(bodies == 1 ? "y" : "ies")}" +
            (g.Excluded.Count > 0 ? $" ({g.Excluded.Count} excluded)" : ""));

        // Then its boundaries: the actual faces, each with its condition
        // underneath (inlet v, outlet p, far field, nothing: wall).
        var bState = st[1].State;
        var bText = bState == "done" ? (g.Type != FlowType.ExternalAuto
            ? (g.Inlets.Count() <= 1 && g.Outlets.Count() <= 1
                ? (g.Inlets.FirstOrDefault()?.TotalPa != null ? "complete, inlet at total " + Units.Show(Units.PressureOf(g), g.Inlets.First().TotalPa!.Value, g.US)
                   : g.Inlets.FirstOrDefault()?.FanCurve != null ? "complete, a fan at the inlet"
                   : "complete, inlet " + Units.Show(g.Type == FlowType.Internal ? Q.Speed : Q.WindSpeed, g.InletVelocity, g.US) +
                     (g.Outlets.Count() == 1 ? ", outlet " + Units.Show(Units.PressureOf(g), g.OutletPressure, g.US) : ""))
                : $"complete, {g.Inlets.Count()} inlet{(g.Inlets.Count() > 1 ? "s" : "")}, {g.Outlets.Count()} outlet{(g.Outlets.Count() > 1 ? "s" : "")}")
            : "wind " + Units.Show(Q.WindSpeed, g.Flow.WindSpeed, g.US) + " " + g.Flow.WindDir + (g.Flow.Ground ? ", on the ground" : ", free stream"))
            : (st[1].Missing.FirstOrDefault() ?? "");
        var rows = BoundaryModel.Build(doc, g, null);
        // Set here as a side effect of walking the iterator, and before any boundary row is
        // yielded.
        lastRows = rows;   // remembered for the model: a face's mark is its row, its row its colour
        var bRow = R(sid, 2, bState, "Boundaries · " + bText);
        // One colour per boundary: CONSISTENT each refresh (a sort, never a
        // hash) so the table and the painted faces cannot disagree.
        Dictionary<string, System.Drawing.Color> colours = UserSettings.Load().BoundaryColours
            ? BoundaryColours.Assign(rows)
            : new Dictionary<string, System.Drawing.Color>();
        // True when every row names at most one body; only then is the body prefix stripped from
        // labels.
        var onBody = rows.Select(x => x.Body?.Name).Where(x => x != null).Distinct().Count() <= 1;
        Row parentRow = null;
        var under = new Dictionary<Row, List<Row>>();
        foreach (var r in rows)
        {
            var s = r.Dot switch { "●" => "done", "○" => "sug", "!" => "warn", "✗" => "bad", _ => "todo" };
            // A wall nobody has given a type wears grey, the colour walls
            // have in the model.
            if (s == "todo" && r.Tag == null && (r.TypeText ?? "").StartsWith("Wall")) s = "col_9E9E9E";
            // Example: a colour of (30, 136, 229) becomes "col_1E88E5". Colour kinds are not in
            // IconKinds, so Res adds each one the first time a node uses it.
            if (s == "done" && colours.TryGetValue(r.Key, out var col)) s = $"col_{col.ToArgb() & 0xFFFFFF:X6}";
            // Under its own body the "<part> · " head wastes the label's width,
            // enough that everything to the right of it is cut off across the
            // whole tree.
            var label = r.Label;
            // The 3 is the length of " · ".
            if (onBody && r.Body != null && r.Kind != "body" && label.StartsWith(r.Body.Name + " · "))
                label = label.Substring(r.Body.Name.Length + 3);
            var text = label + " · " + r.TypeText.Replace(" · default", "") + (string.IsNullOrEmpty(r.ValueText) ? "" : " · " + r.ValueText);
            var bNode = new Row { Key = sid + ":bnd:" + r.Key, Icon = s, Label = text, Tip = "Double-click to edit; right-click for more", Node = new Node { Kind = "bnd", StudyId = sid, BKey = r.Key } };
            // An indented row goes under the last body or contacts row; anything else goes
            // straight under the Boundaries step.
            var to = r.Indent > 0 && parentRow != null ? parentRow : bRow;
            // Unedited walls travel as one closed line when there are three
            // or more of them under the same parent.
            if (r.Tag == null && r.Kind != "body" && r.Kind != "opening" && r.Kind != "side"
                && r.Faces != null && r.Faces.Count > 0 && r.Dot != "!" && r.Dot != "✗")
            {
                if (!under.TryGetValue(to, out var bag)) under[to] = bag = new();
                bag.Add(bNode);
            }
            else to.Kids.Add(bNode);
            // Indented rows leave parentRow as it is. A top-level row becomes the next parent only
            // when it is a body or contacts row, and otherwise clears it.
            if (r.Indent <= 0 || parentRow == null) parentRow = r.Kind == "body" || r.Kind == "contacts" ? bNode : null;
        }
        foreach (var (parent, bag) in under)
        {
            // Two or fewer gathered walls go back as plain lines, after the parent's other
            // children rather than in their first place.
            if (bag.Count < 3)
            {
                parent.Kids.AddRange(bag);
                continue;
            }
            // The group's children keep their own ":bnd:" keys, so FocusBoundary and MarkFaces
            // still find a wall inside it.
            parent.Kids.Add(new Row
            {
                Key = parent.Key + ":untouched", Icon = "col_9E9E9E",
                Label = $"Walls: all other faces ({bag.Count}) · no-slip",
                Tip = "The faces you have not given a type: walls where the fluid sticks (no-slip). Open the line to see them; double-click one to give it a type.",
                Node = new Node { Kind = "legend", StudyId = sid }, Kids = bag, Closed = true
            });
        }
        // The fans inside the part: each one on its work plane, named for the
        // plane, so editing or removing is by line rather than by the number
        // Inventor forgot.
        var ifans = InnerFans.Read(doc);
        // Run carries the fan's index in InnerFans.Read; the add line uses -1.
        for (var i = 0; i < ifans.Count; i++)
            bRow.Kids.Add(new Row { Key = $"{sid}:ifan{i}",
                Icon = InnerFans.PlaneOf(doc, ifans[i]) == null ? "warn" : "col_7E57C2",
                Label = InnerFans.Line(doc, ifans[i], g.US),
                Tip = "A fan inside the part on a work plane. Double-click to edit or remove it.",
                Node = new Node { Kind = "innerfan", StudyId = sid, Run = i } });
        if (g.Type == FlowType.Internal && g.Fluid != null)
            bRow.Kids.Add(new Row { Key = sid + ":ifanadd", Icon = "add",
                Label = ifans.Count == 0 ? "+ Fan inside the part (on a work plane)…" : "+ Another fan inside…",
                Tip = "A fan where a work plane cuts the flow: place the work plane in Inventor first (3D Model › Work Features › Plane). Or right-click the work plane on the CalsavelCFD tab: Fan on this plane…",
                Node = new Node { Kind = "innerfan", StudyId = sid, Run = -1 } });

        // The table's values are the model's colours. One row says which is
        // which, and that they can be turned off, instead of four (inlet,
        // outlet, far field, slip) telling the same story over and over.
        if (UserSettings.Load().BoundaryColours && rows.Count > 0)
            bRow.Kids.Add(new Row { Key = sid + ":colours", Icon = "col_1E88E5",
                Label = "Colours: inlets blue, outlets orange (pale = low)",
                Tip = "Inlets blue (pale = slow, dark = fast) · outlets orange (pale = low, dark = high pressure) · far field green · slip violet. The faces in the model are coloured by their boundary while the CalsavelCFD tab or tree is showing (Settings: Boundary colours).",
                Node = new Node { Kind = "legend", StudyId = sid } });
        yield return bRow;

        // Then the fluid and the flow together - one step, not two.
        var fl = Job.Fluid(g);
        var tchoice = Turb.Key((Store.ReadSim(doc) ?? new SimSettings()).Turbulence);
        var tname = tchoice == "auto" ? Turb.Name(Turb.Suggest(g).Item1) + " (automatic)" : Turb.Name(tchoice);
        var flow = g.Flow;
        var heatText = flow != null && flow.HeatOn && g.Type == FlowType.Internal
            ? " · heat " + (flow.Conduction ? "through the solid parts" : "on faces")
              + (flow.Gravity ? " · gravity" : "") + (flow.Radiation ? " · radiation" : "")
              // The inputs a type can need, named, or their absence names nothing
              // that was asked for.
              + (flow.LimitC is double lim ? " · limit " + Units.Show(Q.Temperature, lim, Units.US(doc)) : "")
              + (flow.RoomC is double room ? " · room " + Units.Show(Q.Temperature, room, Units.US(doc)) : "")
              + (flow.SunOn ? " · sun " + Fmt.SigN(flow.SunG, 3) + " W/m² " + (flow.SunMode == "dir"
                  ? "from (" + flow.SunDir + ")" : flow.SunDate + " " + flow.SunTime) : "")
            : "";
        yield return R(sid, 3, st[2].State, $"Fluid & flow · {fl.Item1} · {tname}{heatText}" +
            (st[2].State == "sug" ? " (suggested)" : ""));

        // Then mesh: always below flow and boundaries, so a mesh can be set
        // while geometry is still being sorted.
        var meshLevel = Store.ReadMeshLevel(doc) ?? "Standard";
        var (_, mcells, mstate) = Steps.CurrentMesh(doc, meshLevel);
        var mnote = mstate switch
        {
            "ok" => " · " + (mcells < 1_000_000 ? Fmt.F(mcells / 1000.0, "0") + " k" : Fmt.F(mcells / 1e6, "0.##") + " M") + " cells (generated)",
            "running" => " · generating…",
            "stale" => " · the next run makes a new mesh",
            "failed" => " · mesh failed",
            _ => ""
        };
        // Substring(3) drops the leading " · " of mnote.
        yield return R(sid, 4, st[3].State, mstate == "ok"
            ? "Mesh · " + mnote.Substring(3).Replace(" (generated)", " ✓")
            : "Mesh · " + Job.LevelText(meshLevel) + mnote + (st[3].State == "sug" ? " (suggested)" : ""));

        // Then the runs (may be empty). A run made for an earlier part is
        // marked: an earlier part has been changed since, so this run no
        // longer represents the model as it stands.
        foreach (var run in Studies.Runs(doc, sid))
        {
            var rs = RunState.Read(run.JobFolder);
            // Cancelled and any unknown status both show the question mark.
            var ic = rs.Status switch { "done" => "done", "running" or "queued" => "run", "failed" or "stopped" => "warn", "cancelled" => "todo", _ => "todo" };
            var text = rs.Status switch
            {
                "running" => rs.StopRequested ? "stopping · making the pictures" : (rs.Phase == "solving" ? "solving" : rs.Phase == "pictures" ? "making the pictures" : rs.Phase ?? "starting"),
                "queued" => "queued", "done" => "done", "failed" => "failed", "stopped" => "stopped", "cancelled" => "cancelled",
                _ => rs.Status
            };
            if (Steps.EarlierPart(doc, run)) text += " · earlier part";
            if (rs.Status == "done" || rs.Status == "stopped") text += MeshNote(run.JobFolder);
            yield return new Row { Key = $"{sid}:run{run.N}", Icon = ic, Label = run.Label + " · " + text, Node = new Node { Kind = "run", StudyId = sid, Run = run.N } };
        }
        // Runs is read a second time here; the loop above has already been walked by then.
        var hasRuns = Studies.Runs(doc, sid).Any();
        yield return R(sid, 5, st[4].State, "Run · " + (
            st[4].State == "done" ? (hasRuns ? "another run…" : "sent for this set-up")
            : (st[4].Missing.FirstOrDefault() ?? "")));
        var p5 = st[5].State == "done" ? "ready"
            : (st[5].Missing.FirstOrDefault() ?? "");
        // Capped at 46 characters plus "…".
        if (p5.Length > 48) p5 = p5.Substring(0, 46) + "…";
        // Post-processing shows the later ring, not a question mark, while nothing has run yet.
        yield return R(sid, 6, st[5].State == "todo" && !hasRuns ? "later" : st[5].State, "Post-processing · " + p5);
    }

    /// <summary>The mesh a run is on, quoted for a run's tree line. Empty when
    /// the run could not be read.</summary>
    private static readonly Dictionary<string, string> meshNotes = new();
    private static string MeshNote(string jobFolder)
    {
        if (string.IsNullOrEmpty(jobFolder)) return "";
        // The cache is static and kept for the process's lifetime. An unreadable job.json is
        // cached as "" too, so that run stays without a note until a restart.
        if (meshNotes.TryGetValue(jobFolder, out var hit)) return hit;
        string note;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(jobFolder, "job.json")));
            // A non-empty string "mesh_job" means the run reused another generate's mesh; its
            // absence means it made its own.
            note = doc.RootElement.TryGetProperty("mesh_job", out var shared)
                && shared.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(shared.GetString())
                ? " · on the mesh of " + MeshDate(shared.GetString()) : " · own mesh";
        }
        catch { note = ""; }
        return meshNotes[jobFolder] = note;
    }

    /// <summary>
    /// The generate a mesh-sharing run used, named by its date: the sharing is
    /// what makes a run part of an earlier part's chain, so "on the mesh of an
    /// earlier part" repeated under every such run adds nothing.
    /// </summary>
    private static string MeshDate(string folder)
    {
        // Only a folder name holding a four-two-two digit group joined by hyphens gets a day and
        // short month; anything else reads "an earlier generate".
        var m = Regex.Match(Path.GetFileName(folder.TrimEnd('\\', '/')) ?? "", @"(\d{4})-(\d{2})-(\d{2})");
        return m.Success && DateTime.TryParse(m.Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("d MMM", CultureInfo.InvariantCulture) : "an earlier generate";
    }

    private static Row R(string sid, int step, string icon, string label)
    {
        // Summary is keyed "sid:step". R0 builds the same row without recording it.
        Summary[$"{sid}:{step}"] = label;
        return R0(sid, step, icon, label);
    }
    private static Row R0(string sid, int step, string icon, string label) =>
        new() { Key = $"{sid}:step{step}", Icon = icon, Label = label,
                Node = new Node { Kind = "step", StudyId = sid, Step = step } };

    /// <summary>
    /// Null when the pane no longer answers.
    /// </summary>
    private static bool? Hidden(BrowserPane p)
    {
        try { return !p.Visible; } catch { return null; }
    }

    /// <summary>The node's display state and tooltip.</summary>
    private static void Style(object def, Row r)
    {
        try
        {
            var d = (BrowserNodeDefinition)def;
            // Rows with no Look, or an unknown one, fall back to the default state.
            d.DisplayState = r.Look == "active" ? StateActive
                           : r.Look == "next" ? StateNext
                           : r.Look == "inactive" ? StateInactive
                           : StateDefault;
            // A line explains its own mark, by the same words the commands give
            // it in a message box: a hover is all the room there is, and saying
            // what it means is what stops it reading as decoration.
            var meaning = r.Icon switch
            {
                "done" => "✓ Done: set and confirmed.",
                "sug" => "⚠ Suggested: filled in by Calsavel, not confirmed yet: open it and click OK.",
                "todo" => "? Not set yet.",
                "warn" => "⚠ Check this.",
                "bad" => "✗ Blocks the run: fix this first.",
                "run" => "▶ Running.",
                "later" => "Opens after the first run.",
                _ => (r.Icon?.StartsWith("col_") == true ? "■ A boundary, in its face's colour." : null)
            };
            var tip = meaning == null ? r.Tip
                    : r.Tip == null ? meaning
                    : meaning + "\n" + r.Tip;
            if (tip != null) d.ToolTipText = tip;   // nothing empty, or the box disappears
        }
        catch { /* styling is cosmetic */ }
    }

    /// <summary>Every row, parents before their children.</summary>
    private static IEnumerable<Row> Flatten(IEnumerable<Row> rows)
    {
        // Depth first: each row, then its whole subtree, before the next sibling.
        foreach (var r in rows)
        {
            yield return r;
            foreach (var c in Flatten(r.Kids)) yield return c;
        }
    }

    // ------------------------------------------------------------- callbacks

    /// <summary>What a tree line stands for: the study, step, boundary or
    /// run a double-click opens. Each tree keeps its own map of them by
    /// node id.</summary>
    public sealed class Node
    {
        public string Kind, StudyId, BKey;     // BKey: the boundary's model key, for right-click
        public int Step, Run;
    }

    private sealed class PaneState
    {
        public BrowserPane Pane;                 // this document's own pane, once created
        public BrowserPanesEvents Events;        // the handlers sink, while connected
        public Dictionary<int, Node> ById = new();
        public Dictionary<string, BrowserNodeDefinition> ByKey = new();
        public Dictionary<string, BrowserNode> NodeByKey = new();
        public string Structure;                 // what names are showing right now

        // These have to be STORED — one local per handler variable falls out
        // of scope, the delegate is freed, and the call back into a commit
        // hook was infinite recursion with no callers on the stack.
        public BrowserPanesSink_OnBrowserNodeGetDisplayObjectsEventHandler Disp;
        public BrowserPanesSink_OnBrowserNodeActivateEventHandler Act;
        public BrowserPanesSink_OnBrowserNodeLabelEditEventHandler Edit;
        public BrowserPanesSink_OnBrowserNodeDeleteEntryEventHandler Del;
        public Dictionary<string, string> Labels = new();   // label, icon and look, what is currently showing
    }
    private readonly Dictionary<PartDocument, PaneState> panes = new();

    /// <summary>
    /// One line of the tree, with the lines under it.
    /// </summary>
    private sealed class Row
    {
        public string Key, Label, Icon, Look, Tip;
        public Node Node;
        public bool Closed;   // an evaluated tree opens on errors; this one would open on 43 rows
        public List<Row> Kids = new();
    }

    private void EnsureIcons(PartDocument doc)
    {
        // Once per document. Forget clears the entry, so a rebuilt pane adds its icons again.
        if (iconsAdded.Contains(doc)) return;
        foreach (var k in IconKinds) Res(doc, k);
        iconsAdded.Add(doc);
    }

    private Node Find(PartDocument doc, object def)
    {
        try
        {
            if (!panes.TryGetValue(doc, out var ps)) return null;
            // A null or unknown definition throws into the catch and gives null.
            int id = (int)((dynamic)def).Id;
            return ps.ById.TryGetValue(id, out var n) ? n : null;
        }
        catch { return null; }
    }

    private (int, object) NewDef(PartDocument doc, string label, string icon)
    {
        var tries = 0;
        while (true)
        {
            // Ids come from one static counter shared by every document. A create that throws
            // moves the counter 998 on before the next try, and the 41st failure is thrown to the
            // caller.
            var id = nextId++;
            try { return (id, doc.BrowserPanes.CreateBrowserNodeDefinition(label, id, Res(doc, icon))); }
            catch { if (++tries > 40) throw; nextId += 997; }
        }
    }

    private void Activate(PartDocument doc, Node n)
    {
        // Making a study active: put its data back, and let the whole
        // surface follow.
        if (n.Kind == "study" && Studies.ActiveId(doc) != n.StudyId)
        {
            Tx(doc, "make study active", () => Studies.SetActive(doc, n.StudyId));
            Changed(doc);
            return;
        }
        // Any other row of an inactive study first makes that study active, which OnOpen relies
        // on. Changed then runs twice on this path.
        if (n.StudyId != null && Studies.ActiveId(doc) != n.StudyId)
        {
            Tx(doc, "make study active", () => Studies.SetActive(doc, n.StudyId));
            Changed(doc);
        }
        OnOpen?.Invoke(n, doc);
        Changed(doc);
    }

    private void Changed(PartDocument doc)
    {
        // A failed refresh is swallowed, and OnChanged still fires.
        try { Refresh(doc); } catch { /* surface must not fail the command */ }
        OnChanged?.Invoke();
    }

    /// <summary>The tree's title.</summary>
    private static string TitleOf(PartDocument doc) => "CalsavelCFD";

    private void FixTitle(PartDocument doc)
    {
        // Inventor keeps the name a pane was created with: writing the label
        // does not stick, so a title from an earlier name is logged, once
        // per document.
        try
        {
            foreach (BrowserPane pane in doc.BrowserPanes)
            {
                if (pane.InternalName != "Calsavel.Browser") continue;
                var top = pane.TopNode.BrowserNodeDefinition.Label;
                // FullFileName is "" for every unsaved part, so those share one log entry.
                if (top != TitleOf(doc) && !staleTitleLogged.Contains(doc.FullFileName ?? ""))
                {
                    staleTitleLogged.Add(doc.FullFileName ?? "");
                    Log.Write("tree title is '" + top + "' (from an earlier name; Inventor cannot relabel it)");
                }
            }
        }
        catch { /* nothing to fix is not an error */ }
    }
    private static readonly HashSet<string> staleTitleLogged = new();

    /// <summary>A change to the study model is an undoable operation for the
    /// document. Without this, Ctrl+Z or Edit > Undo on the part can revert
    /// the last property set while the study tree still shows step 3 ticked
    /// ("Done: type, walls"), so the user cannot tell why "Run saved" disappeared.</summary>
    private void Tx(PartDocument doc, string name, System.Action a)
    {
        // The action runs inside the transaction. Any throw aborts it and is rethrown to the
        // caller.
        var t = app.TransactionManager.StartTransaction((_Document)doc, "CalsavelCFD: " + name);
        try { a(); t.End(); }
        catch { t.Abort(); throw; }
    }

    // --------------------------------------------------------------- menu

    public void MakeActive(PartDocument doc, string id) =>
        Activate(doc, new Node { Kind = "study", StudyId = id });

    public void RenameStudy(PartDocument doc, string id)
    {
        // First throws when no study has this id.
        var cur = Studies.All(doc).First(x => x.Id == id).Name;
        var name = Ui.Ask("rename study", "New name for the study:", cur);
        // Cancel or a blank name changes nothing.
        if (string.IsNullOrWhiteSpace(name)) return;
        Tx(doc, "rename study", () => Studies.Rename(doc, id, name));
        Changed(doc);
    }

    public void DuplicateStudy(PartDocument doc, string id)
    {
        // Duplicate and activation are one transaction, so a single undo reverts both.
        Tx(doc, "duplicate study", () => Studies.SetActive(doc, Studies.Duplicate(doc, id).Id));
        Changed(doc);
    }

    public void DeleteStudy(PartDocument doc, string id)
    {
        var st = Studies.All(doc).First(x => x.Id == id);
        var sole = Studies.All(doc).Count <= 1;
        // A running case must not have its record and results removed under
        // itself: orphaned artefacts, a solver still writing to C, and a job
        // folder that cannot be reopened after the dialog is dismissed.
        var running = Studies.Runs(doc, id).Where(r => RunState.Read(r.JobFolder).Live).ToList();
        if (running.Count > 0)
        {
            Ui.Notice("delete study", $"\"{st.Name}\" has a run in progress ({running[0].Label}). Stop it in the run window first, then delete the study.", ok: false);
            return;
        }
        var folders = Studies.FoldersOf(doc, id);
        // Example: five result folders show three names and "(+2 more)".
        var resultsText = folders.results.Count == 0 ? ""
            : "\n\nIts results are deleted too:\n" + string.Join("\n", folders.results.Take(3))
              + (folders.results.Count > 3 ? $"\n(+{folders.results.Count - 3} more)" : "");
        if (!Ui.Confirm("delete study", "Delete the study \"" + st.Name + "\"? Its settings are removed from the part." + resultsText
            + (sole ? "\n\nIt is the part's only study: the CalsavelCFD browser goes away until you start a new study." : ""),
            "Delete study", "Keep")) return;

        DeleteCore(doc, id, folders);

        // Roles are only offered for removal when the last study has gone.
        if (sole)
        {
            var applied = Roles.Summary(doc);
            if (applied != null && Ui.Choice("delete study",
                "Also remove the boundary types on the part's faces (" + applied + ")? Otherwise a new study starts with them.",
                "Remove them", "Keep them"))
                Tx(doc, "remove boundary types", () => Roles.ClearAll(doc));
        }
        // The tree is rebuilt on the next turn: a dialog's pump must not run
        // inside a handler that then rebuilds Inventor's panes.
        Later(() => Changed(doc));
    }

    private void DeleteCore(PartDocument doc, string id, Studies.StudyFolders folders)
    {
        // The form lets go first, and a failure there is logged without stopping the delete.
        try { BeforeDelete?.Invoke(doc, id); }
        catch (Exception ex) { Log.Write("delete study: before: " + ex.Message); }
        try { doc.SelectSet.Clear(); } catch { /* nothing selected is the point */ }
        // The record goes first. If its transaction throws, the folders are left in place.
        Tx(doc, "delete study", () => Studies.Delete(doc, id));
        Studies.DeleteFolders(folders);
    }

    /// <summary>Same removal without the question-box — for the Python suite,
    /// which confirms in its own words before calling in.</summary>
    public string DeleteStudyNoAsk(PartDocument doc, string id)
    {
        var folders = Studies.FoldersOf(doc, id);
        DeleteCore(doc, id, folders);
        Changed(doc);
        // Each folder is reported after the delete: "KEPT" when it still exists, "gone" otherwise.
        return string.Join(" | ", folders.results.Concat(folders.jobs).Select(f => (Directory.Exists(f) ? "KEPT " : "gone ") + f));
    }

    /// <summary>Whether any tree item is selected, for the Calsavel tab to
    /// decide its red.</summary>
    public bool AnySelected(PartDocument doc)
    {
        try
        {
            if (!panes.TryGetValue(doc, out var ps)) return false;
            // One dead node is skipped without ending the scan.
            foreach (var kvp in ps.NodeByKey)
                try { if (kvp.Value.Selected) return true; }
                catch { }
        }
        catch { }
        return false;
    }

    /// <summary>The boundaries named by the tree's selected rows, when the
    /// tree itself is the active surface.</summary>
    public List<string> SelectedBoundaries(PartDocument doc)
    {
        var keys = new List<string>();
        try
        {
            if (!panes.TryGetValue(doc, out var ps)
                || doc.BrowserPanes.ActivePane?.InternalName != "Calsavel.Browser") return keys;
            foreach (var kvp in ps.NodeByKey)
                try { if (kvp.Value.Selected && Find(doc, kvp.Value.BrowserNodeDefinition) is Node n && n.Kind == "bnd") keys.Add(n.BKey); }
                catch { }
        }
        catch { }
        return keys;
    }

    /// <summary>Select the tree row for one boundary, opening the
    /// boundaries step and scrolling the row into view.</summary>
    public void FocusBoundary(PartDocument doc, string bkey)
    {
        try
        {
            // The row to select is found against the tree as the model is now.
            Refresh(doc);
            if (!panes.TryGetValue(doc, out var ps)) return;
            // Activating a tree yanks the edit box off the side of the screen:
            // only when the tree is not already showing.
            if (doc.BrowserPanes.ActivePane?.InternalName != "Calsavel.Browser")
                ps.Pane.Activate();
            // Matched by suffix, since tree keys are "sid:bnd:key" and the group row adds no level
            // to them.
            var key = ps.NodeByKey.Keys.FirstOrDefault(k => k.EndsWith(":bnd:" + bkey));
            if (key == null) return;
            var node = ps.NodeByKey[key];
            // Open the boundaries step first, so the row is not folded away.
            try
            {
                if (ps.NodeByKey.TryGetValue(Studies.ActiveId(doc) + ":step2", out var bf)) bf.Expanded = true;
            }
            catch { }
            try { node.EnsureVisible(); } catch { }
            try { node.DoSelect(); } catch { }
            lastFocused = bkey;
        }
        catch { /* informed affordance, not worth affecting the dialog that called it */ }
    }

    /// <summary>
    /// Tree keys ("sid:bnd:key") of rows currently shown in the next-step state by MarkFaces.
    /// </summary>
    private readonly HashSet<string> marked = new();

    /// <summary>
    /// Highlight the tree's rows for the boundaries the given faces belong
    /// to. Rows that stop applying go back to normal, so repeated picks do
    /// not accumulate stale marks. The count of rows marked.
    /// </summary>
    public int MarkFaces(PartDocument doc, IList<Inventor.Face> faces)
    {
        try
        {
            if (!panes.TryGetValue(doc, out var ps)
                || doc.BrowserPanes.ActivePane?.InternalName != "Calsavel.Browser") return 0;
            var want = new HashSet<string>();
            if (faces != null && faces.Count > 0)
            {
                var study = Study.Analyse(doc);
                foreach (var f in faces)
                {
                    if (study.Fluid == null || f.Parent == null || f.Parent.Name != study.Fluid.Name) continue;
                    var tk = f.TransientKey;
                    var row = lastRows.FirstOrDefault(r => r.Kind != "body" && r.Faces.Any(x => x.TransientKey == tk))
                              ?? lastRows.FirstOrDefault(r => r.Faces.Any(x => x.TransientKey == tk));
                    if (row == null) continue;
                    var key = ps.NodeByKey.Keys.FirstOrDefault(k => k.EndsWith(":bnd:" + row.Key));
                    if (key != null) want.Add(key);
                }
            }
            // Rows that stop applying go back to the default state before new ones are marked.
            foreach (var k in marked.Where(k => !want.Contains(k)).ToList())
            {
                try { if (ps.ByKey.TryGetValue(k, out var def)) def.DisplayState = StateDefault; }
                catch { }
                marked.Remove(k);
            }
            var first = true;
            foreach (var k in want)
            {
                // Only newly wanted rows are written; rows still marked keep their state
                // untouched.
                try { if (!marked.Contains(k) && ps.ByKey.TryGetValue(k, out var def)) def.DisplayState = StateNext; }
                catch { }
                marked.Add(k);
                // Only the first wanted row is expanded into view and scrolled to.
                if (!first) continue;
                first = false;
                try
                {
                    if (ps.NodeByKey.TryGetValue(Studies.ActiveId(doc) + ":step2", out var bf)) bf.Expanded = true;
                }
                catch { }
                try { ps.NodeByKey[k].EnsureVisible(); } catch { }
            }
            // Clears FocusFace's memory, so the next single pick focuses again even on the same
            // boundary.
            if (want.Count > 0) lastFocused = null;
            return want.Count;
        }
        catch (Exception ex) { Log.Write("faces → tree: " + ex.Message); return 0; }
    }

    /// <summary>The boundary keys of the marked rows, for test proof.</summary>
    public string Marked => string.Join(", ", marked.Select(k => k.Substring(k.IndexOf(":bnd:") + 5)));

    /// <summary>
    /// The boundary key of the tree row a face belongs to: its own line
    /// first, then its body's line, then any line it is in. Null when the
    /// tree is not showing (unless anyPane) or the part has no study.
    /// </summary>
    public string KeyForFace(PartDocument doc, Inventor.Face f, bool anyPane = false)
    {
        try
        {
            // Reads as (tree not needed or not showing) or no study at all.
            if (f == null || (!anyPane && doc.BrowserPanes.ActivePane?.InternalName != "Calsavel.Browser" || !Studies.HasAny(doc))) return null;
            Refresh(doc);                       // the rows answer against the model as it now is
            var tk = f.TransientKey;
            var body = f.Parent.Name;
            // After the face's own row comes its body's row by name, and only then any row holding
            // the face.
            var row = lastRows.FirstOrDefault(r => r.Kind != "body" && r.Faces.Any(x => x.TransientKey == tk))
                      ?? lastRows.FirstOrDefault(r => r.Kind == "body" && r.Body?.Name == body)
                      ?? lastRows.FirstOrDefault(r => r.Faces.Any(x => x.TransientKey == tk));
            return row?.Key;
        }
        catch { return null; }
    }

    /// <summary>Run a callback on the UI thread, as soon as the current call
    /// unwinds — wakes a command that is on a worker (Async).</summary>
    public void Post(Action a) => Later(a);

    /// <summary>The study a highlighted top-level tree row names, when the
    /// tree is the active surface: the command works on its row banner then
    /// instead of the primary study (badge tooltips, etc.).</summary>
    public string SelectedStudy(PartDocument doc)
    {
        try
        {
            if (!panes.TryGetValue(doc, out var ps)
                || doc.BrowserPanes.ActivePane?.InternalName != "Calsavel.Browser") return null;
            foreach (var kvp in ps.NodeByKey)
                try
                {
                    if (kvp.Value.Selected && Find(doc, kvp.Value.BrowserNodeDefinition) is Node n && n.Kind == "study")
                        return n.StudyId;
                }
                catch { }
        }
        catch { }
        return null;
    }

    /// <summary>Detach this pane's handlers, so the next construction does
    /// not stack a second one. Inventor keeps connection sinks alive past
    /// the C# reference, so an old delegate stays registered; on a
    /// rebuild both the old and the new pane's nodes carried the same
    /// Position id and the first callback found whichever was built
    /// first — an edit made in one pane fired every pane's condition
    /// commit.</summary>
    public void Forget(PartDocument doc)
    {
        if (!panes.TryGetValue(doc, out var ps)) return;
        try
        {
            // Each detach has its own try, so a failure on the first handler still leaves the
            // other three to be removed.
            if (ps.Disp != null)
                ps.Events.OnBrowserNodeGetDisplayObjects -= ps.Disp;
        }
        catch { /* nothing left to detach */ }
        try
        {
            ps.Events.OnBrowserNodeActivate -= ps.Act;
            ps.Events.OnBrowserNodeLabelEdit -= ps.Edit;
            ps.Events.OnBrowserNodeDeleteEntry -= ps.Del;
        }
        catch { /* nothing left to detach */ }
        // The document's entries go whether or not the detach worked, so a later build starts
        // fresh.
        panes.Remove(doc);
        iconsAdded.Remove(doc);
    }

    /// <summary>Every tree's sinks are detached before the commands close, or
    /// an Inventor that stays up keeps pre-close delegates registered: a
    /// pick in another document then fires them, runs into the closed form's
    /// widgets and ends in an error message box.</summary>
    public void Close()
    {
        // No draw is waiting on a closed window: the next open starts clean.
        foreach (var d in panes.Keys.ToList()) { Forget(d); }
        // Stopping the timer leaves any queued actions unrun.
        later.Stop();
    }

    /// <summary>Make a study's tree line the thing shown, for the command
    /// (the model tab's Study dropdown). "no node" when the study is not
    /// in the tree.</summary>
    public string SelectStudyNode(PartDocument doc, string id)
    {
        Refresh(doc);
        if (!panes.TryGetValue(doc, out var ps)) return "no pane";
        // The pane is activated even when the study then turns out to have no node.
        ps.Pane.Activate();
        if (!ps.NodeByKey.TryGetValue("study:" + id, out var n)) return "no node";
        n.DoSelect();
        return "selected";
    }

    /// <summary>Plain-text form of the current tree, for the command UI and
    /// for test proof.</summary>
    public string Dump(PartDocument doc) =>
        string.Join("\n", Flatten(Model(doc)).Select(r =>
            ((r.Kids.Count > 0 || r.Node.Kind == "study" || r.Node.Kind == "new") ? "" : "    ")
            + "[" + r.Icon + "] " + r.Label + (r.Look != null ? "  <" + r.Look + ">" : "")));

    // ------------------------------------------------------- natural test

    /// <summary>Each node's display state, read back from the tree: proof
    /// the colours are what the commit stored, not only what it was asked.</summary>
    public string Looks(PartDocument doc)
    {
        try
        {
            // Only study rows are read back.
            return panes.TryGetValue(doc, out var ps)
                ? string.Join(" | ", ps.ByKey.Where(k => k.Key.StartsWith("study:"))
                    .Select(k => k.Key + "=" + k.Value.DisplayState)) : "no pane";
        }
        catch (Exception ex) { return "error: " + ex.Message; }
    }

    /// <summary>Test support: what the pane object thinks of itself.</summary>
    public string PaneInfo(PartDocument doc)
    {
        try
        {
            return panes.TryGetValue(doc, out var ps)
                ? $"pane '{ps.Pane.Name}' with {ps.Pane.TopNode.BrowserNodes.Count} top nodes" : "no pane";
        }
        catch (Exception ex) { return "pane error: " + ex.Message; }
    }

    /// <summary>The double-click path without a double-click: the same
    /// callback, the node stays here to be found again.
    /// </summary>
    public string ActivateByKey(PartDocument doc, string key)
    {
        // Model is built afresh here, which also refreshes lastRows and Summary.
        var row = Flatten(Model(doc)).FirstOrDefault(r => r.Key == key);
        if (row == null) return "no such node";
        // Deferred, as the real callback is: a commit initiated out of a
        // handler rebuilds the pane in the middle of its own callback.
        Later(() => Activate(doc, row.Node));
        return "queued";
    }
}
