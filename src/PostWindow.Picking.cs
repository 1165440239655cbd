/*
 * Picked Inventor geometry becomes plane cuts in the WebView2 3D view, and the report outline is
 * built from the starred saved views. Selection events gather objects into `picked`, count planes,
 * axes and points, and post FinishPick once enough is there. FinishPick hands a copy to CutFrom,
 * which turns the geometry into a root, a normal and an optional axis in metres and sends them to
 * the viewer script. Measurement picks take only the first object, turn it into a definition with
 * CutDef and add it on the window's thread. The static Test methods drive the open window through
 * `current`, pumping messages with DoEvents so that handlers run before its state is read back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Inventor;
using Application = System.Windows.Forms.Application;
using View = Inventor.View;
using Point = Inventor.Point;
namespace Calsavel;

/// <summary>The result window: check the result, explore it in the 3D view and pick cuts, arrange the report
/// and make it.</summary>
public sealed partial class PostWindow : Form
{
    /// <summary>
    /// Each chip has a short label and the request text it stands for. MakeOutline looks for a
    /// checked chip button whose text is exactly "2-page summary", so that label and the check in
    /// MakeOutline must stay equal.
    /// </summary>
    private static readonly (string Label, string Text)[] Chips =
    {
        ("2-page summary", "A two-page summary for my client"),
        ("Full technical report", "A full technical report for a reviewer"),
        ("Can I trust it?", "Can I trust this result? Explain the convergence"),
        ("Cut behind the part", "Show the flow behind the part in a cross-section"),
        ("Turntable video", "A turntable video around the part with the pressure on it"),
        ("Wake video", "A video of a cut sweeping through the wake"),
        ("Sweep video", "A video of a cut sweeping along the flow through the part"),
        ("Streamlines video", "A video of streamlines growing from the inlets"),
        ("Flow in time video", "A video of the flow in time, from the transient run's saved times")};

    private static readonly string[] Languages = { "English", "German", "Danish", "French", "Italian", "Spanish" };

    private static readonly string[] StageNames =
        { "① Check the result", "② Explore and pick", "③ Arrange the report", "④ Make the report" };

    /// <summary>
    /// These pair with StageNames index for index, as shorter texts for the same four stages.
    /// </summary>
    private static readonly string[] StageShort = { "① Check", "② Explore", "③ Arrange", "④ Report" };

    /// <summary>The report outline: the result first, then one section per starred view in its order, the
    /// mesh and convergence chart unless a short summary is asked for, and the limits and set-up last.</summary>
    private void MakeOutline()
    {
        // With no run loaded, the outline text is left as it is.
        if (run == null) return;
        // `filling` is raised only while the outline text is rewritten, and it is lowered again
        // after the write.
        filling = true;
        var lines = new List<string>();
        bool summary = chipButtons.Any(b => b.Checked && b.Text == "2-page summary");
        lines.Add("1 The result and how sure it is (key numbers ± convergence, the verdict)");
        int n = 2;
        // Sections are numbered from 2 in Order. For example, two starred views with Order 2 and 1
        // become sections 2 and 3, with the Order 1 view first. A blank caption falls back to the
        // view's name.
        foreach (SavedView v in Store.Views.Where(x => x.Star).OrderBy(x => x.Order))
            lines.Add($"{n++} {v.Name} (figure: {(string.IsNullOrWhiteSpace(v.Caption) ? v.Name : v.Caption)})");
        // With two starred views and no summary chip, mesh is section 4 and limits section 5. With
        // the summary chip, limits becomes section 4.
        if (!summary) lines.Add($"{n++} Mesh and convergence (chart)");
        lines.Add($"{n++} What the result rests on (limits) · Set-up");
        outline.Text = string.Join(System.Environment.NewLine, lines);
        filling = false;
    }

    /// <summary>
    /// These are the outline lines as the user left them, trimmed, with blank lines dropped.
    /// </summary>
    private List<string> OutlineLines() =>
        outline.Lines.Select(x => x.Trim()).Where(x => x.Length > 0).ToList();

    /// <summary>
    /// The tab is switched and messages are pumped, so the stage strip and note are read after the
    /// tab change has been handled.
    /// </summary>
    public static string TestStage(int i)
    {
        if (current == null || current.IsDisposed) return "no window";
        current.tabs.SelectedIndex = i;
        Application.DoEvents();
        return current.tabs.SelectedTab.Text + " · ready "
            + current.viewerReady + " · views " + current.Store.Views.Count
            + " · file " + current.storeFile + " · strip " + string.Join(" | ",
                current.stageLabels.Select(l => l.Text))
            + (current.stageNote.Visible ? " · note: " + current.stageNote.Text : "");
    }

    public static string TestSaveView(string name, bool star, string cap)
    {
        if (current == null || current.IsDisposed) return "no window";
        // In mesh mode the last mesh state is used, or a minimal mesh state if none has arrived.
        // In flow mode the last view state from the viewer is required.
        string? vw = current.meshMode ? (current.lastMeshJson ?? "{\"v\":1,\"mode\":\"mesh\"}") : current.lastViewJson;
        if (vw == null) return "no view state yet";
        // The Id is the first eight hex digits of a new GUID. A starred view's Order is the count
        // before it is added, plus one, so with three views it gets 4. An unstarred view gets 0.
        var v = new SavedView { Id = Guid.NewGuid().ToString("N")[..8], Name = name, View = vw,
            Star = star, Caption = cap, Order = star ? current.Store.Views.Count + 1 : 0,
            Saved = DateTime.Now.ToString("yyyy-MM-dd HH:mm") };
        // The store is saved and the lists refilled first; the thumbnail is made afterwards and is
        // not awaited.
        current.Store.Views.Add(v); current.SaveStore(); current.FillViews(); current.FillTray();
        current.GuardAsync(() => current.MakeThumb(v, false));
        return "saved · tray " + current.trayList.Items.Count + "\n" + current.outline.Text;
    }

    public static string TestMode(bool mesh)
    {
        if (current == null || current.IsDisposed) return "no window";
        current.tabs.SelectedIndex = 1; Application.DoEvents();
        Task t = current.SetMode(mesh);
        var watch = Stopwatch.StartNew();
        // The loop keeps the message pump running while SetMode's task completes. After 40 seconds
        // it gives up and reports "still loading".
        while (!t.IsCompleted && watch.ElapsedMilliseconds < 40000)
        {
            Application.DoEvents(); Thread.Sleep(20);
        }
        return $"mesh dir {current.meshDir ?? "none"} · mode {(current.meshMode ? "mesh" : "flow")} " +
               $"· mesh ready {current.meshReady} · " + (t.IsFaulted ? "error " + t.Exception?.InnerException?.Message
                   : t.IsCompleted ? "ok" : "still loading");
    }

    public static string TestTickView(int i, bool on)
    {
        if (current == null || current.IsDisposed) return "no window";
        current.tabs.SelectedIndex = 1; Application.DoEvents();
        // An index past the end of the list returns a message instead of ticking.
        if (i >= current.viewList.Items.Count) return "no item " + i;
        // Setting Checked runs the list's check handling; the Arrange tab is then shown so the
        // tray and strip reflect the change.
        try { current.viewList.Items[i].Checked = on; Application.DoEvents(); }
        catch (Exception e) { return "tick failed: " + e; }
        current.tabs.SelectedIndex = 2; Application.DoEvents();
        return "star: " + string.Join(",", current.Store.Views.Select(v => v.Name + "=" + v.Star))
            + " · tray " + current.trayList.Items.Count + " · thumbs " + current.thumbs.Images.Count
            + " · filling " + current.filling + " · strip " + current.stageLabels[2].Text;
    }

    /// <summary>A cut from the part's selection, as the ② Explore page makes it.</summary>
    public static string TestCutFromSelection()
    {
        if (current == null || current.IsDisposed) return "no window";
        current.CutFromSelection();
        return current.exploreStatus.Text;
    }

    /// <summary>start/done/cancel the cut picking; returns what happened.</summary>
    public static string TestPick(string what)
    {
        if (current == null || current.IsDisposed) return "no window";
        // Any value other than "start" or "done" cancels the pick.
        if (what == "start") current.StartPick();
        else if (what == "done") current.FinishPick();
        else current.StopPick("Cancelled: no cut made.");
        return $"picking {current.picking} · button {current.pickBtn.Text} · {current.exploreStatus.Text}";
    }

    public static string TestLastView() => current?.lastViewJson ?? "none";

    public static async Task<string> TestEval(string js)
    {
        var cw = current?.Wv?.CoreWebView2;
        if (cw == null) return "no viewer";
        // ExecuteScriptAsync hands back the script's result as JSON text.
        return await cw.ExecuteScriptAsync(js);
    }

    public static async Task<string> TestPicture(string path)
    {
        if (current == null || current.IsDisposed) return "no window";
        // The picture is made at 3840 by 2160.
        byte[] bytes = await current.Picture(3840, 2160, "Test picture", current.CaptionFor("Test picture"), false);
        Disk.WriteAllBytes(path, bytes);
        return bytes.Length + " bytes";
    }

    // -------------------- selection and picking (the Explore capability) --------------------

    /// <summary>One pick while a cut is being picked: a work plane or a flat face, two cylinders or work axes,
    /// or three points finish the pick at once; otherwise it says how far the pick has got.</summary>
    private void OnPick(ObjectsEnumerator just, SelectionDeviceEnum dev, Point mp, Point2d vp, View v)
    {
        try
        {
            // `picked` builds up across selection events until the pick is finished or stopped,
            // and the counts below are taken over all of it.
            foreach (object o in just) picked.Add(o);
            int planes  = picked.Count(o => o is WorkPlane || (o is Face fp && fp.SurfaceType == SurfaceTypeEnum.kPlaneSurface));
            int axes    = picked.Count(o => o is WorkAxis || (o is Face fa && fa.SurfaceType == SurfaceTypeEnum.kCylinderSurface));
            int points  = picked.Count(o => o is WorkPoint || o is Vertex);
            // FinishPick is posted to the window's thread rather than called here. For example, a
            // cylinder followed by a work axis makes axes 2 and finishes. A single axis waits for
            // Done.
            if (planes > 0 || axes >= 2 || points >= 3) { BeginInvoke(new Action(FinishPick)); return; }
            PickSay(axes == 1 ? "One axis picked: click Done for a cut through it, or pick a second cylinder / axis."
                : points > 0 ? $"{points} of 3 points picked."
                : "Pick a work plane, a flat face, cylinders or three points.");
        }
        catch (Exception e) { Log.Write("pick: " + e); }
    }

    /// <summary>Inventor ended the selection on its own: the pick is cancelled.</summary>
    private void OnPickEnd()
    {
        // Any failure while posting the cancel is ignored.
        try { if (picking) BeginInvoke(new Action(() => StopPick("Cancelled: no cut made."))); }
        catch { }
    }

    /// <summary>Pick done: make the cut from what is picked. The window comes back to the front so the
    /// result is seen.</summary>
    private void FinishPick()
    {
        if (!picking) return;
        // A copy is taken before StopPick, so the cut is made from what was picked whatever
        // StopPick does to the list.
        var objs = picked.ToList();
        StopPick(null);
        if (objs.Count == 0) { PickSay("Nothing was picked: no cut made."); return; }
        CutFrom(objs, say: true);
        // The window is brought to the front, and a failure to do so is ignored.
        try { Activate(); } catch { }
    }

    /// <summary>A cut from what is selected in the part.</summary>
    private void CutFromSelection() =>
        CutFrom(doc.SelectSet.Cast<object>().ToList(), say: true);

    /// <summary>
    /// A null or empty text hides the status label.
    /// </summary>
    private void PickSay(string text) { pickStatus.Text = text ?? ""; pickStatus.Visible = !string.IsNullOrEmpty(text); }

    /// <summary>The part's own work planes (origin planes last, at most ten), one button each: the button
    /// makes the planar cut from the plane exactly where it is now. Remade on every fill (the work planes
    /// may have changed).</summary>
    private void FillPlanes()
    {
        planesRow.Controls.Clear();
        try
        {
            // Ordering by the bool puts the part's own planes before the origin planes, each group
            // by name. Only the first ten are kept, so with ten or more own planes the origin
            // planes are left out.
            var wps = doc.ComponentDefinition.WorkPlanes.Cast<WorkPlane>()
                .OrderBy(w => w.IsCoordinateSystemElement).ThenBy(w => w.Name).Take(10).ToList();
            if (wps.Count == 0) return;
            planesRow.Controls.Add(new Label { Text = "Work planes:", AutoSize = true,
                ForeColor = Card.Grey, Padding = new Padding(0, Ui.Px(6), Ui.Px(4), 0) });
            foreach (WorkPlane wp in wps)
            {
                var b = new Button { Text = wp.Name, AutoSize = true, Margin = new Padding(0, 0, Ui.Px(4), Ui.Px(2)) };
                Card.AsSecondary(b);
                b.Click += (s, e) => Guard(() => {
                    // The switch back to the flow view is started but not awaited before the cut
                    // is sent.
                    if (meshMode) GuardAsync(() => SetMode(false)); // cuts live in the flow view
                    CutFrom(new List<object> { wp }, say: true);
                });
                tip.SetToolTip(b, wp.IsCoordinateSystemElement
                    ? "The part's origin plane: a cut in it."
                    : "A cut in this work plane (move the plane in Inventor and reopen the window: the cut follows).");
                planesRow.Controls.Add(b);
            }
        }
        catch (Exception e) { Log.Write("work planes: " + e.Message); }
    }

    /// <summary>Make a cut from picked geometry: a work plane, a flat face, one or two axes (work axes or
    /// cylinders) or three points. Returns whether a cut was made.</summary>
    private bool CutFrom(List<object> objs, bool say)
    {
        // P divides the part's centimetre lengths by 100 to give metres.
        static double[] P(Inventor.Point cf) => new[] { cf.X / 100.0, cf.Y / 100.0, cf.Z / 100.0 };
        static double[] Cross(double[] h, double[] p) => Geometry.Cross(h, p);
        static double[] Sub(double[] z, double[] d) => Geometry.Sub(z, d);
        static double Len(double[] v) => Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
        static double[]? Norm(double[] v) => Geometry.Unit(v);
        // Numbers are written round-trip in the invariant culture, so the script always sees a
        // point as the decimal separator.
        static string A(double[] a) => "[" + string.Join(",", a.Select(x => x.ToString("R", CultureInfo.InvariantCulture))) + "]";
        if (!viewerReady) { PickSay("The 3D view is not ready yet."); return false; }
        var axes = new List<(double[] Root, double[] Dir, string Name)>();
        var points = new List<double[]>();
        double[]? root = null, normal = null, dirA = null;
        string what = null!;
        foreach (object o in objs)
        {
            // A work plane wins outright: the loop stops, and any axes or points gathered so far
            // are not used because root is already set.
            if (o is WorkPlane wp)
            {
                var pl = wp.Plane;
                root = P(pl.RootPoint); normal = Norm(Xyz(pl.Normal)); what = wp.Name;
                break;
            }
            if (o is WorkAxis wk) { var ln = wk.Line; axes.Add((P(ln.RootPoint), Norm(Xyz(ln.Direction))!, wk.Name)); continue; }
            if (o is WorkPoint wpt) { points.Add(P(wpt.Point)); continue; }
            if (o is Vertex vx) { points.Add(P(vx.Point)); continue; }
            if (o is Face f)
            {
                // A flat face only counts if no axis came before it, and a later flat face
                // replaces an earlier one. A cylinder after a face still adds an axis, but root is
                // set, so the axis cases below are skipped.
                if (f.SurfaceType == SurfaceTypeEnum.kPlaneSurface && axes.Count == 0)
                { root = Geometry.Center(f); normal = Geometry.Normal(f); what = "The plane of the picked face"; }
                else if (f.SurfaceType == SurfaceTypeEnum.kCylinderSurface)
                {
                    dynamic s = f.Geometry; // its axis, as the part carries it (lengths cm)
                    axes.Add((P((Inventor.Point)s.BasePoint), Norm(Xyz((object)s.AxisVector))!, "cylinder"));
                }
            }
        }
        // With two or more axes only the first two are used. For example, d0 (0,0,1) and d1
        // (1,0,0) give the normal (0,1,0): a plane through the first axis and parallel to the
        // second.
        if (root == null && axes.Count >= 2)
        {
            var (r0, d0, _) = axes[0];
            var (r1, d1, _) = axes[1];
            var cross = Cross(d0, d1);
            // For parallel axes the normal is d0 crossed with the offset between the roots. If
            // that offset lies along d0 too, the vector is zero, and the null check below relies
            // on Norm returning null.
            if (Len(cross) < 1e-6) { normal = Norm(Cross(d0, Sub(r1, r0))); } // parallel axes: the plane containing both
            else normal = Norm(cross);
            root = r0; dirA = d0; what = "Through both cylinders' axes";
            if (normal == null) { if (say) PickSay("The two axes are the same line: pick one cylinder, then turn the cut."); return false; }
        }
        else if (root == null && axes.Count == 1)
        {
            var (r0, d0, nm) = axes[0];
            var aux = new[] { 0.0, 0.0, 1.0 };
            // The helper vector is z unless the axis is within about 25° of z, when x is used, so
            // the cross product never nearly vanishes. For example, axis (0,0,1) uses x and gives
            // the normal (0,1,0).
            if (Math.Abs(d0[2]) > 0.9) aux = new[] { 1.0, 0.0, 0.0 };
            normal = Norm(Cross(d0, aux))!;
            root = r0; dirA = d0; what = nm == "cylinder" ? "Through the cylinder's axis"
                : "Through " + nm;
        }
        else if (root == null && points.Count >= 3)
        {
            // Only the first three points are used, and the normal is the cross of the two edges
            // from point 0.
            normal = Norm(Cross(Sub(points[1], points[0]), Sub(points[2], points[0])));
            root = points[0]; what = "Through three points";
            if (normal == null) { if (say) PickSay("The three points lie on one line: no cut made."); return false; }
        }
        if (root == null || normal == null)
        {
            // One or two points get a count message; anything else gets the general hint.
            if (say) PickSay(points.Count > 0
                ? $"{points.Count} point{(points.Count > 1 ? "s" : "")} picked: a cut needs three. No cut made."
                : "That does not define a plane: pick a work plane, a flat face, one or two cylinders (or work axes), or three points.");
            return false;
        }
        // Root, normal and axis are in metres, the label is JSON-escaped, and the script call is
        // not awaited.
        Wv.CoreWebView2.ExecuteScriptAsync("calsavel.addPlaneCut(" + A(root) + ", " + A(normal) + ", "
            + JsonSerializer.Serialize(what) + ", " + (dirA != null ? A(dirA) : "null") + ")");
        PickSay("New cut: " + what + "." + (dirA != null ? " Turn it about the axis in the cut's panel (top left of the 3D view)." : ""));
        return true;
    }

    // -------------------- measurement picking --------------------

    private void OnMeasurePick(ObjectsEnumerator just, SelectionDeviceEnum dev, Point mp, Point2d vp, View v)
    {
        try
        {
            // Inventor collections are 1-based, so `just[1]` is the first object; any others are
            // ignored.
            object? o = just.Count > 0 ? just[1] : null;
            MeasureDef? d = o != null ? CutDef(o) : null;
            BeginInvoke(new Action(() => {
                // A null message stops the measurement pick without a complaint; the definition is
                // then added with the window in front.
                StopMeasurePick(d == null ? "That does not make a cut: click a cylindrical face, a flat face or a work plane." : null);
                if (d != null) { try { Activate(); } catch { } AddDef(d); }
            }));
        }
        catch (Exception e) { Log.Write("measure pick: " + e); }
    }

    private void OnMeasurePickEnd()
    {
        // The cancel only happens while a measurement pick is running, and posting failures are
        // ignored.
        try { if (mPicking) BeginInvoke(new Action(() => StopMeasurePick("Cancelled."))); } catch { }
    }

    // -------------------- small helpers --------------------

    internal static double[] Xyz(dynamic v) => new[] { (double)v.X, (double)v.Y, (double)v.Z };

    // -------------------- result keys, "section:scalar[:measure]" --------------------

    internal static string KeyLabel(string k) => k switch
    {
        "dp" => "Δp", "flow" => "Flow", "drag" => "Drag", "tmax" => "Hottest",
        _ => k.Split(':')[1] + (k.EndsWith(":flow") ? " flow" : k.EndsWith(":force") ? " force" :
            k.EndsWith(":pt") ? " pt" : k.EndsWith(":T") ? " T" : " heat"),
    };
}
