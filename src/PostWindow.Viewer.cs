/*
 * Turns the part's visible, non-excluded bodies into edge strokes, facet triangles and
 * work-feature markers, and sends them to the WebView2 page in one script call. It also handles
 * the messages that the main viewer and the mesh viewer send back. Requests that need an answer,
 * such as applying a view or taking a picture, go through Call. Call stores a TaskCompletionSource
 * under a fresh id in `waiting`, and the page's matching "applied" or "png" message completes it.
 * Thumbnails and report figures are built from ApplyView and Picture, then the view and mesh mode
 * that were showing are put back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Inventor;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using File = System.IO.File;
using Path = System.IO.Path;
using Application = System.Windows.Forms.Application;

namespace Calsavel;

/// <summary>The results window.  The part and its mesh are shown in a WebView2
/// viewer; views may be kept and ordered, photographed at a given size, and taken
/// in their order as the document's figures.</summary>
public sealed partial class PostWindow : Form
{
    /// <summary>
    /// Gives "none" when there is no current window or it has no result yet.
    /// </summary>
    public static string TestGeometry() => current?.GeometryResult ?? "none";

// Sends the converted geometry to the viewer, once, when it is ready.  Shape
// only: no part number or identity.
void SendGeometry()
{
    // Any failure outside the per-edge and per-face guards is logged and recorded as "failed: …",
    // and no script is sent.
    try
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Formats a point as a JavaScript array literal with at most six decimals in the invariant
        // culture, so a locale that uses a decimal comma cannot break the script.
        string PpJs(double x, double y, double z) =>
            "[" + x.ToString("0.######", inv) + "," + y.ToString("0.######", inv) + "," + z.ToString("0.######", inv) + "]";
        var def = doc.ComponentDefinition;
        // Every visible body that is not excluded.  The frame is taken from the
        // bodies given the fluid role, or from all of them when none is.
        var all = def.SurfaceBodies.Cast<SurfaceBody>().Where(x => x.Visible && Study.RoleOf(x) != BodyRole.Excluded).ToList();
        // Stays "null" when there are no bodies or reading a range box throws, so the script still
        // reads frame:null.
        string frame = "null";
        try {
            if (all.Count > 0) {
                // The ±1e9 starting values are replaced by the first box on both ends.
                double[] mn = {1e9,1e9,1e9}, mx = {-1e9,-1e9,-1e9};
                var fluids = all.Where(x => Study.RoleOf(x) == BodyRole.Fluid).ToList();
                if (fluids.Count == 0) fluids = all;
                foreach (var b in fluids) { var r = b.RangeBox;
                    mn[0]=Math.Min(mn[0],r.MinPoint.X);mn[1]=Math.Min(mn[1],r.MinPoint.Y);mn[2]=Math.Min(mn[2],r.MinPoint.Z);
                    mx[0]=Math.Max(mx[0],r.MaxPoint.X);mx[1]=Math.Max(mx[1],r.MaxPoint.Y);mx[2]=Math.Max(mx[2],r.MaxPoint.Z);}
                // The frame is left in Inventor's units, while the strokes, facets and feature
                // points below are divided by 100.
                frame = "[[" + string.Join(",", mn.Select(x => x.ToString(inv))) + "],[" + string.Join(",", mx.Select(x => x.ToString(inv))) + "]]";
            }
        } catch { }
        var bodies = all;
        // Once any body has a role, bodies with no role are dropped. When no body has one, all are
        // kept.
        if (bodies.Any(x => Study.RoleOf(x) != BodyRole.Unset)) bodies = bodies.Where(x => Study.RoleOf(x) != BodyRole.Unset).ToList();
        // The largest bounding-box diagonal, or 1.0 with no bodies. For example, a 10 × 10 × 10
        // box gives √300 ≈ 17.32, so tol = max(0.0001, 17.32 × 0.0003) ≈ 0.0052.
        double size = bodies.Count == 0 ? 1.0 :
            bodies.Max(x => { var r = x.RangeBox;
                return Math.Sqrt(Math.Pow(r.MaxPoint.X - r.MinPoint.X, 2) + Math.Pow(r.MaxPoint.Y - r.MinPoint.Y, 2) + Math.Pow(r.MaxPoint.Z - r.MinPoint.Z, 2)); });
        double tol = Math.Max(0.0001, size * 0.0003);   // 3e-4 of the part's size, never finer than 0.001 mm

        var edges = new StringBuilder();
        var pos = new StringBuilder();
        var nor = new StringBuilder();
        int segments = 0, tris = 0;
        foreach (var body in bodies)
        {
            // Only the wire the surfaces were built from, every sheet edge.
            foreach (Edge e in body.Edges)
            {
                try
                {
                    CurveEvaluator ce = e.Evaluator;
                    // The parameter range covers the whole edge, so the strokes run end to end.
                    ce.GetParamExtents(out double t0, out double t1);
                    int np = 0; double[] pts = new double[0];
                    double tolLimit = tol;
                    // Each edge is stroked at the finest tolerance of its faces, so
                    // that arcs stay round.
                    foreach (Face efl in e.Faces) tolLimit = Math.Min(tolLimit, Exporter.FaceTolCm(efl, tol));
                    // Returns np points as one flat array of x, y, z triples.
                    ce.GetStrokes(t0, t1, tolLimit, out np, out pts);
                    // Points k and k+1 make one segment of six numbers, pts[3k … 3k+5], so np
                    // points give np − 1 segments, and each inner point is written twice.
                    for (int k = 0; k + 1 < np; k++)
                    {
                        for (int c = 0; c < 6; c++) edges.Append((pts[3 * k + c] / 100.0).ToString("0.######", inv)).Append(',');
                        segments++;
                    }
                }
                catch { }
            }
            // The faces themselves, triangulated by Inventor's own facets, for
            //     the view and the cut's cap, with a normal at each vertex.
            foreach (Face face in body.Faces)
            {
                try
                {
                    // Each face is faceted at its own tolerance from Exporter.FaceTolCm, based on
                    // the part-wide tol.
                    face.CalculateFacets(Exporter.FaceTolCm(face, tol),
                        out int vc, out int ntri,
                        out double[] vcoord, out double[] ncoord,
                        out int[] vi);
                    // Base-1 indices, unless a 0 among them shows they are base 0.
                    int ibase = vi.Length > 0 && vi.Min() >= 1 ? 1 : 0;
                    // Triangles are expanded in place: every index writes its own vertex's
                    // position and normal. Shared vertices repeat, and no index list is sent, so
                    // pos and nor hold three vertices per triangle.
                    foreach (int a in vi)
                    {
                        int k = a - ibase;
                        for (int c = 0; c < 3; c++)
                        {
                            pos.Append((vcoord[3 * k + c] / 100.0).ToString("0.######", inv)).Append(',');
                            // Normals keep three decimals and are not scaled by 100.
                            nor.Append(ncoord[3 * k + c].ToString("0.###", inv)).Append(',');
                        }
                    }
                    // One triangle per index triple.
                    tris += vi.Length / 3;
                }
                catch (Exception fe) { Log.Write("geometry facets: " + fe.Message); }
            }
        }
        // Work planes and axes, from the part's own feature list: every visible
        // plane and every axis, bar the coordinate system's three planes / three axes.
        var feat = new StringBuilder();
        try
        {
            var boxRef = bodies.Count > 0 ? bodies[0].RangeBox : null;
            // The centre stays at the origin when there are no bodies.
            double cx = 0, cy = 0, cz = 0;
            if (boxRef != null) {
                // The centre is the mean of the bodies' box centres, not the centre of their
                // combined box.
                cx = bodies.Average(b => (b.RangeBox.MinPoint.X + b.RangeBox.MaxPoint.X) / 2);
                cy = bodies.Average(b => (b.RangeBox.MinPoint.Y + b.RangeBox.MaxPoint.Y) / 2);
                cz = bodies.Average(b => (b.RangeBox.MinPoint.Z + b.RangeBox.MaxPoint.Z) / 2);
            }
            foreach (WorkPlane wp in def.WorkPlanes)
            {
                // Planes from the coordinate system and hidden planes are skipped.
                if (wp.IsCoordinateSystemElement || !wp.Visible) continue;
                var pl = wp.Plane;
                var nrm = pl.Normal; var rp = pl.RootPoint;
                // tt is the dot product of (centre − root point) with the normal. Subtracting tt·n
                // moves the centre onto the plane when the normal has unit length. For example, a
                // plane z = 0 with normal (0,0,1) and a centre (1,2,5) gives tt = 5 and the point
                // (1,2,0).
                double tt = (cx - rp.X) * nrm.X + (cy - rp.Y) * nrm.Y + (cz - rp.Z) * nrm.Z;
                if (feat.Length > 0) feat.Append(',');
                // Names pass through JsonSerializer so quotes in them stay inside a string
                // literal. The marker size is 0.6 of the part diagonal, scaled like the points.
                feat.Append($"{{kind:'plane',name:{JsonSerializer.Serialize(wp.Name)},p:{PpJs((cx - tt * nrm.X) / 100.0, (cy - tt * nrm.Y) / 100.0, (cz - tt * nrm.Z) / 100.0)},n:{PpJs(nrm.X, nrm.Y, nrm.Z)},size:{(size / 100.0 * 0.6).ToString("0.######", inv)}}}");
            }
            foreach (WorkAxis wa in def.WorkAxes)
            {
                // Axes are filtered only by coordinate-system membership; visibility is not
                // checked.
                if (wa.IsCoordinateSystemElement) continue;
                var ln = wa.Line;
                var dir = ln.Direction; var rp = ln.RootPoint;
                // root + tt·dir is the point on the axis nearest the centre when dir has unit
                // length.
                double tt = (cx - rp.X) * dir.X + (cy - rp.Y) * dir.Y + (cz - rp.Z) * dir.Z;
                if (feat.Length > 0) feat.Append(',');
                feat.Append($"{{kind:'axis',name:{JsonSerializer.Serialize(wa.Name)},p:{PpJs((rp.X + tt * dir.X) / 100.0, (rp.Y + tt * dir.Y) / 100.0, (rp.Z + tt * dir.Z) / 100.0)},d:{PpJs(dir.X, dir.Y, dir.Z)},size:{(size / 100.0 * 0.6).ToString("0.######", inv)}}}");
            }
        }
        catch (Exception ex) { Log.Write("work features: " + ex.Message); }
        // edges, pos and nor each end with a comma, which a JavaScript array literal accepts.
        string js = $"calsavel.setGeometry({{edges:[{edges}],pos:[{pos}],nor:[{nor}],features:[{feat}],frame:{frame}}})";
        // The size is the script's character count divided by 1024, rounded down.
        GeometryResult = $"{segments} segments, {tris} triangles, {js.Length / 1024} kB, {sw.ElapsedMilliseconds} ms";
        Log.Write("geometry: " + GeometryResult);
        // Sent only once the page has reported ready.
            _ = SendGeometryJs(js);
    }
    catch (Exception ex)
    {
        Log.Write("geometry: " + ex);
        GeometryResult = "failed: " + ex.Message;
    }
}
    /// <summary>
    /// Appends the page's return value to GeometryResult. Failures are only logged.
    /// </summary>
    async Task SendGeometryJs(string js)
    {
        try
        {
            string? r = await Wv.CoreWebView2.ExecuteScriptAsync(js);
            GeometryResult += " · viewer: " + r;
            Log.Write("geometry viewer: " + r);
        }
        catch (Exception ex)
        {
            Log.Write("geometry js: " + ex.Message);
        }
    }

    /// <summary>
    /// Thumbnails live in the study folder under views/&lt;id&gt;.png.
    /// </summary>
    string ThumbFile(SavedView v) => Path.Combine(StudyFolder(), "views", v.Id + ".png");

    /// <summary>
    /// Skips views already in the image list or with no file. Each image is copied into a new
    /// Bitmap, so the file and stream can close; an image from Image.FromStream needs its stream
    /// open for its lifetime.
    /// </summary>
    void LoadThumbs()
    {
        foreach (var v in Store.Views)
        {
            if (thumbs.Images.ContainsKey(v.Id)) continue;
            string file = ThumbFile(v);
            if (!File.Exists(file)) continue;
            try
            {
                using var fs = File.OpenRead(file);
                using var img = Image.FromStream(fs);
                thumbs.Images.Add(v.Id, new Bitmap(img));
            }
            catch (Exception ex) { Log.Write("thumb: " + ex.Message); }
        }
    }

    /// <summary>
    /// Does nothing until the viewer is ready. With apply false it photographs whatever is on
    /// screen. The size is four times Ui.Px(64) by Ui.Px(36), with no title or caption, in thumb
    /// mode.
    /// </summary>
    async Task MakeThumb(SavedView v, bool apply)
    {
        if (!viewerReady) return;
        if (apply) await ApplyView(v.View);
        byte[] png = await Picture(Ui.Px(64) * 4, Ui.Px(36) * 4, "", "", true);
        string file = ThumbFile(v);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        Disk.WriteAllBytes(file, png);
        // The old image is removed first, so the list holds only the fresh one under this id.
        thumbs.Images.RemoveByKey(v.Id);
        using (var ms = new MemoryStream(png))
        using (var img = Image.FromStream(ms))
            thumbs.Images.Add(v.Id, new Bitmap(img));
        // Items whose Tag is this view, in either list, are pointed at the new image.
        foreach (ListViewItem it in viewList.Items) if (it.Tag == v) it.ImageKey = v.Id;
        foreach (ListViewItem it in trayList.Items) if (it.Tag == v) it.ImageKey = v.Id;
        viewList.Invalidate();
        trayList.Invalidate();
    }

    async Task MakeMissingThumbs()
    {
        // Does not run again while thumbnails are being made, before the viewer is ready, or while
        // figures are being made.
        if (thumbing || !viewerReady || makingFigures) return;
        var missing = Store.Views.Where(v => !File.Exists(ThumbFile(v))).ToList();
        if (missing.Count == 0) return;
        thumbing = true;
        // ApplyView may switch to mesh mode, so the view and the mode on screen are kept for the
        // finally block.
        string? keep = lastViewJson;
        bool keepMesh = meshMode;
        try
        {
            foreach (var v in missing) await MakeThumb(v, true);
        }
        finally
        {
            thumbing = false;
            // Runs even when a thumbnail fails. The kept view's own mode decides where it is
            // applied, then mesh mode is restored if it was on.
            if (keep != null) await ApplyView(keep);
            if (keepMesh) await SetMode(true);
        }
    }

    /// <summary>
    /// Sends the number of starred views to the main viewer. The script is not awaited, and errors
    /// are ignored.
    /// </summary>
    void PushCount()
    {
        try
        {
            if (!viewerReady || Wv?.CoreWebView2 == null) return;
            int n = Store.Views.Count(x => x.Star);
            Wv.CoreWebView2.ExecuteScriptAsync($"calsavel.setCount({n})");
        }
        catch { }
    }

    /// <summary>
    /// Uses the run's own results folder when it holds mesh_cells.json. Otherwise it follows
    /// job.json's "mesh_job" to that name's results folder beside the run folder. It gives null
    /// when neither has the file, or on any error, including a null folder or a missing job.json.
    /// </summary>
    static string MeshDir(RunInfo r)
    {
        try
        {
            string direct = Path.Combine(r.JobFolder ?? "", "results");
            if (File.Exists(Path.Combine(direct, "mesh_cells.json"))) return direct;
            using var j = JsonDocument.Parse(File.ReadAllText(Path.Combine(r.JobFolder, "job.json")));
            if (j.RootElement.TryGetProperty("mesh_job", out var mj) && mj.ValueKind == JsonValueKind.String)
            {
                // The run carries its mesh by reference; the mesh itself lives with
                // the mesh job.
                string p = Path.Combine(Path.GetDirectoryName(r.JobFolder)!, mj.GetString()!, "results");
                if (File.Exists(Path.Combine(p, "mesh_cells.json"))) return p;
            }
        }
        catch { }
        return null;
    }
    // The count a mode's own view carries, read where the view lives.
    void PushCountTo(WebView2 w)
    {
        // Unlike PushCount, this does not check readiness; it only needs the control's
        // CoreWebView2.
        try
        {
            if (w?.CoreWebView2 == null) return;
            int n = Store.Views.Count(x => x.Star);
            w.CoreWebView2.ExecuteScriptAsync($"calsavel.setCount({n})");
        }
        catch { }
    }

    /// <summary>
    /// Both viewers share `waiting`. Ids are fresh GUIDs, so replies cannot collide. An unknown id,
    /// such as one dropped after a timeout, is ignored.
    /// </summary>
    void OnMeshMessage(string type, string raw)
    {
        try
        {
            using var d = JsonDocument.Parse(raw);
            var p = d.RootElement;
            switch (type)
            {
                case "state": lastMeshJson = p.GetProperty("view").GetRawText(); break;
                case "ready": meshReady = true; PushCountTo(MeshWv); break;
                // BeginInvoke posts AddView to the UI thread's queue instead of running it inside
                // the message handler.
                case "addView": BeginInvoke(new Action(() => Guard(() => AddView(true)))); break;
                case "png":
                case "applied":
                    string id = p.GetProperty("id").GetString()!;
                    if (waiting.TryGetValue(id, out var tm))
                    {
                        waiting.Remove(id);
                        tm.TrySetResult(type == "png" ? p.GetProperty("data").GetString()! : "ok");
                    }
                    break;
            }
        }
        catch (Exception ex) { Log.Write("mesh view message: " + ex.Message); }
    }
    // A saved viewpoint is told by the mode it carries, not by whichever one
    // happens to be on screen.
    static bool IsMeshView(string json) =>
        json != null && json.Contains("\"mode\":\"mesh\"");
    /// <summary>
    /// `as` gives null when the control is not a WebView2, which the callers check for.
    /// </summary>
    WebView2 Wv => viewer as WebView2;
    WebView2 MeshWv => meshViewer as WebView2;
    WebView2 ActiveWv => meshMode ? MeshWv : Wv;
    /// <summary>
    /// &amp;&amp; binds before ||, so the active viewer's own readiness flag is the one used.
    /// </summary>
    bool ActiveReady => meshMode && meshReady || !meshMode && viewerReady;
    static bool HintSeen
    {
        // Only the key's presence counts. Any failure reading the settings counts as not seen.
        get { try { return UserSettings.Load().Windows is { } w && w.ContainsKey("post.hint"); } catch { return false; } }
    }
    void OnViewerMessage(string type, string raw)
    {
        try
        {
            using var d = JsonDocument.Parse(raw);
            var p = d.RootElement;
            switch (type)
            {
                case "state":
                    // The latest viewpoint is kept in memory and in the store, and marked dirty so
                    // FlushLast writes it later.
                    lastViewJson = p.GetProperty("view").GetRawText();
                    Store.Last = lastViewJson;
                    lastDirty = true;
                    break;
                // Order on ready: restore the stored view (not awaited), push the count, show the
                // hint, fill missing thumbnails when tab 1 is shown, then send the geometry. This
                // happens again on every ready message.
                case "ready":
                    viewerReady = true;
                    if (Store.Last != null) _ = ApplyView(Store.Last);
                    PushCount();
                    Wv.CoreWebView2.ExecuteScriptAsync(HintSeen ? "calsavel.hintQ && calsavel.hintQ()" : "calsavel.showHint()");
                    if (tabs.SelectedIndex == 1) _ = GuardAsync(MakeMissingThumbs);
                    SendGeometry();
                    break;
                case "addView":
                    BeginInvoke(new Action(() => Guard(() => AddView(true))));
                    break;
                case "gotoTray":
                    tabs.SelectedIndex = 2;
                    break;
                case "hintSeen":
                    // Any failure to save the setting is ignored, and the hint may show again.
                    try { var s = UserSettings.Load();
                        (s.Windows ??= new()) ["post.hint"] = "seen"; s.Save(); } catch { }
                    break;
                case "applied":
                case "png":
                    string id = p.GetProperty("id").GetString()!;
                    if (waiting.TryGetValue(id, out var tcs))
                    {
                        waiting.Remove(id);
                        tcs.TrySetResult(type == "png" ? p.GetProperty("data").GetString()! : "ok");
                    }
                    break;
            }
        }
        catch (Exception ex) { Log.Write("viewer message: " + ex.Message); }
    }

    /// <summary>
    /// The flag is cleared before saving, and nothing is written until the store exists.
    /// </summary>
    void FlushLast()
    {
        if (lastDirty && store != null) { lastDirty = false; SaveStore(); }
    }
/// <summary>
/// Installs a WinForms synchronization context when a different one is current, so awaits in Call,
/// GuardAsync and MakeFigures continue on the UI thread.
/// </summary>
static void UiContext()
    {
        if (SynchronizationContext.Current is not WindowsFormsSynchronizationContext)
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
    }
    /// <summary>
    /// Throws when the active viewer is not ready, and throws TimeoutException after ms (30 s by
    /// default).
    /// </summary>
    async Task<string> Call(string js, string id, int ms = 30000)
    {
        var wv = ActiveWv;
        // On another thread, the call is repeated on the control's thread and its task awaited.
        if (wv != null && wv.InvokeRequired)
            return await (Task<string>)wv.Invoke(() => Call(js, id, ms));
        UiContext();
        if (wv?.CoreWebView2 == null || !ActiveReady)
            throw new InvalidOperationException("The 3D view is not ready yet.");
        var tcs = new TaskCompletionSource<string>();
        // The id is registered before the script runs, so even an immediate reply finds its
        // waiter.
        waiting[id] = tcs;
        await wv.CoreWebView2.ExecuteScriptAsync(js);
// ExecuteScriptAsync only starts the work. The answer arrives later as a message carrying the id.
var done = await Task.WhenAny(tcs.Task, Task.Delay(ms));
    // The entry is removed on timeout, so a late reply is dropped by the message handlers.
    if (done != tcs.Task) { waiting.Remove(id); throw new TimeoutException("The 3D view did not answer."); }
    // The task has completed here, so Result does not block.
    return tcs.Task.Result;
    }
    async Task ApplyView(string viewJson)
    {
        // Switches mode when the view's mode differs, or when it is a mesh view and the mesh
        // viewer is not ready yet.
        bool mesh = IsMeshView(viewJson);
        if (mesh != meshMode || mesh && !meshReady) await SetMode(mesh);
        string id = Guid.NewGuid().ToString("N");
        await Call($"calsavel.apply('{id}', {viewJson})", id);
    }

    /// <summary>Takes a w × h photograph of the active view, with its title and caption.</summary>
    async Task<byte[]> Picture(int w, int h, string? title, string? cap, bool thumb = false)
    {
        // A fresh id ties this request to its "png" reply. Pictures wait up to 60 s.
        string id = Guid.NewGuid().ToString("N");
        string js = $"calsavel.picture('{id}', {w}, {h}, {JsonSerializer.Serialize(title ?? "")}, {JsonSerializer.Serialize(cap ?? "")}, {(thumb ? "{thumb:true}" : "{}")})";
        string r = await Call(js, id, 60000);
        // The reply is a data URL; everything after the first comma is decoded. With no comma,
        // IndexOf gives −1, so the whole string is decoded.
        return Convert.FromBase64String(r[(r.IndexOf(',') + 1)..]);
    }
    /// <summary>
    /// name is not used. A missing study or run leaves an empty part between the separators.
    /// </summary>
    string CaptionFor(string name) =>
        $"{Studies.PartName(doc)} · {Studies.Active(doc)?.Name} · {run?.Label}";
    async Task SavePicture(bool clipboard)
    {
        var item = viewList.SelectedItems.Cast<ListViewItem>().FirstOrDefault();
        // Takes the first selected saved view's name, or "3D view" when none is selected.
        string name = item?.Tag is SavedView v ? v.Name : "3D view";
        Confirm("Making the picture…");
        byte[] png = await Picture(3840, 2160, name, CaptionFor(name));
        if (clipboard)
        {
            using var ms = new MemoryStream(png);
            Clipboard.SetImage(Image.FromStream(ms));
            Confirm("Copied the picture (3840 × 2160): paste it into Word, PowerPoint or an e-mail.");
        }
        else
        {
            string dir = UserSettings.Load().ReportDir;
            Directory.CreateDirectory(dir);
            string stem = SafeFileName($"{Studies.PartName(doc)} · {Studies.Active(doc)?.Name} · {name} · {run?.Label}");
            string path = Path.Combine(dir, stem + ".png");
            // A taken name gets " (2)", " (3)" and so on until a free one is found.
            for (int i = 2; File.Exists(path); i++) path = Path.Combine(dir, $"{stem} ({i}).png");
            Disk.WriteAllBytes(path, png);
            lastPicture = path; picOpen.Tag = path;
            // The trailing backslash is trimmed so GetFileName gives the folder's own name instead
            // of an empty string.
            exploreStatus.Text = $"Saved the picture (3840 × 2160) in {Path.GetFileName(dir.TrimEnd('\\'))}:";
            tip.SetToolTip(exploreStatus, path);
            picOpen.Visible = picFolder.Visible = true;
        }
    }
    /// <summary>
    /// Logs the full exception and shows only its message.
    /// </summary>
    async Task GuardAsync(Func<Task> a)
    {
        UiContext();
        try { await a(); }
        catch (Exception ex) { Log.Write("post: " + ex); Confirm(ex.Message); }
    }

    /// <summary>
    /// Gives an empty list when no view is starred or the viewer is not ready. Otherwise it makes
    /// one 1920 × 1080 picture per starred view, in Order, as fig1.png … figN.png.
    /// </summary>
    async Task<List<object>> MakeFigures(string dir)
    {
        UiContext();
        var figs = new List<object>();
        var picked = Store.Views.Where(x => x.Star).OrderBy(x => x.Order).ToList();
        if (picked.Count == 0 || !viewerReady) return figs;
        // Remember what the model was looking like, and put it back afterwards.
        string? keep = lastViewJson;
        bool keepMesh = meshMode;
        string? keepMeshView = lastMeshJson;
        Directory.CreateDirectory(Path.Combine(dir, "figures"));
        int i = 0;
        foreach (var v in picked)
        {
            i++;
            aiNote.Text = $"Making figure {i} of {picked.Count}: {v.Name}…";
            // Lets the progress note repaint between figures.
            Application.DoEvents();
            await ApplyView(v.View);
            byte[] png = await Picture(1920, 1080, v.Name,
                string.IsNullOrWhiteSpace(v.Caption) ? CaptionFor(v.Name) : v.Caption);
            // The relative path uses a forward slash whatever the platform separator is.
            string rel = $"figures/fig{i}.png";
            Disk.WriteAllBytes(Path.Combine(dir, "figures", $"fig{i}.png"), png);
            // The figure's caption falls back to the view name, while the picture's drawn caption
            // falls back to CaptionFor.
            figs.Add(new { id = $"fig{i}", file = rel, title = v.Name, caption = string.IsNullOrWhiteSpace(v.Caption) ? v.Name : v.Caption });
        }
        // The main view goes back first. Then, if the mesh was showing, its mode and last mesh
        // viewpoint are restored.
        if (keep != null) await ApplyView(keep);
        if (keepMesh) { await SetMode(true); if (keepMeshView != null) await ApplyView(keepMeshView); }
        return figs;
    }
}
