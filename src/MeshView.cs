using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Inventor;
namespace Calsavel;

/// <summary>
/// The mesh shown ON the part: its boundary, a cut through its cells and its edges, drawn as
/// graphics in 3D, so it can be looked at where it is.
///
/// The part's own surfaces are put out of sight while this is showing: the mesh sits
/// exactly on them, and left visible, half the lines would vanish behind the solid. They are
/// put back when the mesh view is taken away, and for as long as the part is being saved.
/// </summary>
public static class MeshView
{
    const string Id = "CalsavelMesh";
    static readonly Dictionary<string, Shown> shown = new();
    public static string ColourBy = "size";

    /// <summary>The field the cut was coloured by when the mesh was last shown.</summary>
    public static string ShownBy = "size";
    /// <summary>
    /// Hidden holds only the bodies this view hid itself, so Clear shows nothing else.
    /// </summary>
    sealed class Shown { public string Hash; public string Level; public string Folder; public List<SurfaceBody> Hidden = new(); }

    public static bool Available(string meshJob)
        => File.Exists(Path.Combine(meshJob ?? "", "results", "mesh_lines.bin"));

    /// <summary>The label and limits of the colour legend: quality judges the cell by how it is
    /// shaped, size by how big it is.</summary>
    public static (string Title, string Lo, string Hi, bool Log, bool HasData, double Hi0)
        Legend(string meshJob, string by)
    {
        // Any read or parse failure gives a size legend with no data.
        try
        {
            using JsonDocument d = JsonDocument.Parse(File.ReadAllText(Path.Combine(meshJob, "results", "mesh_lines.json")));
            var root = d.RootElement;
            // A missing key or a non-array gives null. An array with fewer than two numbers throws
            // into the catch.
            double[] Pair(string k) => root.TryGetProperty(k, out var a) && a.ValueKind == JsonValueKind.Array
                ? new[] { a[0].GetDouble(), a[1].GetDouble() } : null;
            bool us = Units.US(Ui.ActivePart);
            if (by == "size")
            {
                var c = Pair("cut_size_m");
                // Lengths of the region in the part's own units.
                return ("Cell size: each tick is one refinement level",
                    c == null ? "" : Units.Show3(Q.SmallLength, c[0], us),
                    c == null ? "" : Units.Show3(Q.SmallLength, c[1], us), true, c != null, c?[1] ?? 1);
            }
            var v = Pair(by == "no" ? "cut_non_orth" : "cut_skew");
            // The top of the scale is at least 70° or 4, so the "good" threshold stays on the
            // legend. A worst cell of 40° still gets a 0 to 70 scale, and the ramp divides by this
            // value.
            double hi = by == "no" ? Math.Max(70, v?[1] ?? 0) : Math.Max(4, v?[1] ?? 0);
            return (by == "no" ? "Non-orthogonality (below 65° is good)" : "Skewness (below 4 is good)",
                "0", by == "no" ? Fmt.F(hi, "0") + "°" : Fmt.Sig4(hi), false, v != null, hi);
        }
        catch { return ("Cell size (side of a cube of the same volume; log scale)", "", "", true, false, 1); }
    }

    /// <summary>The cut's own cell-size range, for stretching the slider to what the mesh really has.</summary>
    public static double[] SizeRange(string meshJob)
    {
        try
        {
            using JsonDocument d = JsonDocument.Parse(File.ReadAllText(Path.Combine(meshJob, "results", "mesh_lines.json")));
            var root = d.RootElement;
            return root.TryGetProperty("cut_size_m", out var a) && a.ValueKind == JsonValueKind.Array
                ? new[] { a[0].GetDouble(), a[1].GetDouble() } : null;
        }
        catch { return null; }
    }

    /// <summary>The colour a point of the legend gradient is drawn in - the same ramps the
    /// mesh is shaded by, so the legend reads against the part.</summary>
    public static System.Drawing.Color LegendColour(string by, double t)
    {
        var (r, g, b) = by == "size" ? SizeColour(t) : QualityColour(t);
        return System.Drawing.Color.FromArgb(r, g, b);
    }

    /// <summary>Smooth quality ramp, normalised: green (good) -> amber -> red (bad).</summary>
    static (byte, byte, byte) QualityColour(double t)
    {
        t = Math.Max(0, Math.Min(1, t));
        (double, double, double)[] stops =
        {
            (0.30, 0.69, 0.31), (0.55, 0.78, 0.30), (0.98, 0.85, 0.25), (0.95, 0.55, 0.20), (0.85, 0.20, 0.15)
        };
        double u = t * (stops.Length - 1);
        // Capping i at Length - 2 lets t = 1 land on the last segment with v = 1 instead of
        // running past the end. For t = 0.6: u = 2.4, i = 2, v = 0.4.
        int i = (int)Math.Min(stops.Length - 2, u);
        double v = u - i;
        byte L(double a, double b) => (byte)(255 * (a + v * (b - a)));
        return (L(stops[i].Item1, stops[i + 1].Item1), L(stops[i].Item2, stops[i + 1].Item2), L(stops[i].Item3, stops[i + 1].Item3));
    }

    /// <summary>Draws the mesh of a job on the part and hides the part's surfaces under it.
    /// Returns the message to show.</summary>
    public static string Show(Inventor.Application app, PartDocument doc, string meshJob, string level)
    {
        string root = Path.Combine(meshJob, "results");
        string lines = Path.Combine(root, "mesh_lines.bin");
        if (!File.Exists(lines)) return "This mesh has no 3D view (generated with an older version): generate it again.";
        int surface = 0, cutLines = 0; string note = null;
        try
        {
            using JsonDocument d = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "mesh_lines.json")));
            var r = d.RootElement;
            // Missing keys leave the counts at zero, which the fallback below handles.
            surface = r.GetProperty("surface").GetInt32();
            cutLines = r.GetProperty("cut").GetInt32();
            if (r.TryGetProperty("note", out var nt) && nt.ValueKind == JsonValueKind.String) note = nt.GetString();
        }
        catch { }

        byte[] raw = File.ReadAllBytes(lines);
        int total = raw.Length / 4;
        // Each line segment is 6 floats (two xyz points) of 4 bytes. With no split given, every
        // segment counts as surface: 2400 bytes is 600 floats, which is 100 segments.
        if (surface + cutLines == 0) surface = total / 6;   // a mesh that does not say how it splits them

        // Clearing first also shows again the bodies a previous Show hid. Without it they would
        // still be hidden when the loop below runs, would not be recorded, and would never be
        // restored.
        Clear(doc);
        GraphicsDataSets dsc = doc.GraphicsDataSetsCollection.AddNonTransacting(Id);
        ClientGraphics g = doc.ComponentDefinition.ClientGraphicsCollection.AddNonTransacting(Id);
        GraphicsNode node = g.AddNode(1);
        int setId = 1;

        // A null colour makes Tris draw nothing, so internal parts get no outline.
        bool internalFlow = Study.Analyse(doc).Type == FlowType.Internal;
        // The boundary faces, grey, drawn first: the whole shape, so the cells that stick
        // out of it are obvious. On an internal part the outer boundary is the part's own
        // skin, so there is no outline.
        Tris(dsc, node, ref setId, Path.Combine(root, "mesh_tris.bin"), 9,
            internalFlow ? null : (float[] v, int k) => ((byte)214, (byte)219, (byte)226));

        // Then the cut: every cell crossed by the plane, filled by the chosen field, so the
        // ugly ones can be found in the middle of the shape. After its 9 coordinates each
        // triangle carries the cell size, then non-orthogonality and skewness where the mesh has them.
        string cutFile = Path.Combine(root, "cut_tris.bin");
        double sLo = 1, sHi = 1;
        // The default covers 9 coordinates plus the cell size.
        int stride = 10;
        try
        {
            using JsonDocument m = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "mesh_lines.json")));
            var r = m.RootElement;
            if (r.TryGetProperty("cut_size_m", out var rng) && rng.ValueKind == JsonValueKind.Array)
            { sLo = rng[0].GetDouble(); sHi = rng[1].GetDouble(); }
            if (r.TryGetProperty("cut_stride", out var sc) && sc.ValueKind == JsonValueKind.Number) stride = sc.GetInt32();
        }
        catch { }
        // Flooring at 1e-9 keeps the log defined for zero or negative sizes. Raising l1 above sLo
        // keeps (l1 - l0) nonzero when sLo equals sHi, e.g. 0.001 and 0.001 give log(0.0010001).
        double l0 = Math.Log(Math.Max(1e-9, sLo)), l1 = Math.Log(Math.Max(sLo * 1.0001, sHi));
        string by = ColourBy;
        // Quality colours need the quality values on the cut; without them it is coloured by size.
        var legend = Legend(meshJob, by);
        // Non-orthogonality and skewness sit at columns 10 and 11, so a stride below 12 cannot
        // carry both.
        if (by != "size" && (stride < 12 || !legend.HasData))
        {
            by = "size";
            note = (note == null ? "" : note + " ") + "This mesh has no quality data on its cut (made before v0.14): coloured by cell size; generate it again for quality colours.";
        }
        double qhi = legend.Hi0;
        var sizeColour = (float[] v, int k) => SizeColour((Math.Log(Math.Max(1e-9, v[k * stride + 9])) - l0) / (l1 - l0));
        var qualityColour = (float[] v, int k) =>
        {
            // "no" reads column 10; any other quality field reads column 11.
            float q = v[k * stride + (by == "no" ? 10 : 11)];
            // A NaN value means the cell has no quality value, and it is drawn in a neutral grey.
            return float.IsNaN(q) ? ((byte)200, (byte)204, (byte)210) : QualityColour(q / qhi);
        };
        Tris(dsc, node, ref setId, cutFile, stride, by == "size" ? sizeColour : qualityColour);
        ShownBy = by;

        // Lines on top, so the mesh reads on the grey surface and in the cut.
        void AddRange(int first, int count, byte r, byte gc, byte b)
        {
            if (count <= 0) return;
            double[] xyz = new double[count * 6];
            // The byte offset of float i of segment first is (first * 6 + i) * 4.
            for (int i = 0; i < count * 6; i++) xyz[i] = BitConverter.ToSingle(raw, (first * 6 + i) * 4);
            GraphicsCoordinateSet c = dsc.CreateCoordinateSet(setId++); c.PutCoordinates(ref xyz);
            GraphicsColorSet col = dsc.CreateColorSet(setId++); col.Add(1, r, gc, b);
            LineGraphics ln = node.AddLineGraphics();
            ln.CoordinateSet = c; ln.ColorSet = col; ln.ColorBinding = ColorBindingEnum.kOverallColor;
            // Priority 3 is above the triangles' default of 1, so the lines draw over the faces.
            ln.DepthPriority = 3;
        }
        AddRange(0, Math.Min(surface, total / 6), 30, 64, 128);
        // The Min calls keep both ranges inside what the file holds. A negative count, when
        // surface already exceeds the file, is dropped by AddRange.
        AddRange(surface, Math.Min(cutLines, total / 6 - surface), 42, 48, 56);

        var s = new Shown { Hash = Steps.MeshHash(doc, level), Level = level, Folder = meshJob };
        foreach (SurfaceBody b in doc.ComponentDefinition.SurfaceBodies)
        {
            // Only bodies visible now are recorded, so a body that was already hidden stays hidden
            // after Clear.
            try { if (b.Visible) { b.Visible = false; s.Hidden.Add(b); } } catch { }
        }
        MarkHidden(doc, s.Hidden.Select(b => b.Name));
        shown[doc.FullFileName ?? ""] = s;
        try { app.ActiveView.Update(); } catch { }
        return $"Mesh shown on the part: {Fmt.F(surface, "N0")} surface edges" + (cutLines > 0 ? $" + a cut through the cells ({Fmt.F(cutLines, "N0")} edges), coloured by {Fields.First(f => f.Field == by).Label.ToLowerInvariant()}" : "") + ". Turn and zoom it with Inventor's view." + (note != null ? " " + note : "");
    }

    /// <summary>One set of triangles, coloured per triangle. stride is how many values each
    /// triangle has: its 9 coordinates, then any values it is coloured by. Returns the
    /// number of triangles.</summary>
    static int Tris(GraphicsDataSets dsc, GraphicsNode node, ref int setId, string file, int stride,
        Func<float[], int, (byte R, byte G, byte B)> colour, int depth = 1)
    {
        if (colour == null || !File.Exists(file)) return 0;
        byte[] raw = File.ReadAllBytes(file);
        int total = raw.Length / 4;
        int n = total / stride;
        if (n == 0) return 0;
        var v = new float[total];
        // Floats past n * stride, and bytes past a multiple of 4, are ignored.
        Buffer.BlockCopy(raw, 0, v, 0, total * 4);
        var xyz = new double[n * 9];
        for (int i = 0; i < n; i++) for (int k = 0; k < 9; k++) xyz[i * 9 + k] = v[i * stride + k];
        GraphicsCoordinateSet c = dsc.CreateCoordinateSet(setId++);
        c.PutCoordinates(ref xyz);

        // Three colour rows per triangle: a triangle takes one colour per corner.
        GraphicsColorSet col = dsc.CreateColorSet(setId++);
        for (int i = 0; i < n; i++)
        {
            var (R, G, B) = colour(v, i);
            // Colour set indices are 1-based and follow the vertex order of the coordinate set.
            for (int k = 0; k < 3; k++) col.Add(i * 3 + k + 1, R, G, B);
        }
        TriangleGraphics tg = node.AddTriangleGraphics();
        tg.CoordinateSet = c; tg.ColorSet = col; tg.ColorBinding = ColorBindingEnum.kPerVertexColors;
        tg.DepthPriority = depth;
        return n;
    }

    /// <summary>Cool (small) -> warm (large), on the log of the size: the legend is the same.</summary>
    static (byte, byte, byte) SizeColour(double t)
    {
        t = Math.Max(0, Math.Min(1, t));
        (double, double, double)[] stops =
        {
            (0.30, 0.45, 0.95), (0.35, 0.80, 0.95), (0.55, 0.85, 0.45), (0.98, 0.88, 0.35), (0.95, 0.45, 0.35)
        };
        double u = t * (stops.Length - 1);
        int i = (int)Math.Min(stops.Length - 2, u);
        double v = u - i;
        // Channels are mapped from 0..1 into 0.25..1, so none drops below 63 of 255.
        byte L(double a, double b) => (byte)(255 * (0.25 + 0.75 * (a + v * (b - a))));   // kept visible over the grey surfaces
        return (L(stops[i].Item1, stops[i + 1].Item1), L(stops[i].Item2, stops[i + 1].Item2), L(stops[i].Item3, stops[i + 1].Item3));
    }

    public static bool IsShown(PartDocument doc) => shown.ContainsKey(doc?.FullFileName ?? "");

    public static void Clear(PartDocument doc)
    {
        try
        {
            foreach (ClientGraphics g in doc.ComponentDefinition.ClientGraphicsCollection)
                if (g.ClientId == Id) { g.Delete(); break; }
        }
        catch { }
        // This is a second attempt by name; failures are ignored, since the set may already be
        // gone.
        try { doc.ComponentDefinition.ClientGraphicsCollection[Id].Delete(); } catch { }
        try { doc.GraphicsDataSetsCollection[Id].Delete(); } catch { }
        // Put the part's own surfaces back the way they were.
        if (shown.TryGetValue(doc.FullFileName ?? "", out var s))
            foreach (SurfaceBody b in s.Hidden)
                try { b.Visible = true; } catch { }
        // The entry and the note are removed even if the part was not shown.
        shown.Remove(doc.FullFileName ?? "");
        MarkHidden(doc, null);
    }

    // Which bodies are hidden for the mesh view. Stored on the part, so the note outlives the
    // session: a part left with its surfaces hidden can be told which ones to show again.
    const string HiddenSet = "Calsavel.MeshHidden";

    static readonly Dictionary<string, List<SurfaceBody>> unhiddenForSave = new();

    static void MarkHidden(PartDocument doc, IEnumerable<string> names)
    {
        try
        {
            // The set is replaced as a whole. A null or empty list leaves no set, which Repair
            // reads as nothing to restore.
            if (doc.AttributeSets.NameIsUsed[HiddenSet]) doc.AttributeSets[HiddenSet].Delete();
            var list = names?.ToList();
            if (list != null && list.Count > 0)
                doc.AttributeSets.Add(HiddenSet).Add("bodies", ValueTypeEnum.kStringType, string.Join("\n", list));
        }
        catch (Exception ex) { Log.Write("mesh view mark: " + ex.Message); }
    }

    /// <summary>Put the skin back in sight before the part is written, so the part is not
    /// saved with its surfaces hidden. Hidden again once the save is over.</summary>
    public static void BeforeSave(PartDocument doc)
    {
        if (!shown.TryGetValue(doc.FullFileName ?? "", out var s)) return;
        var back = new List<SurfaceBody>();
        // Only bodies still hidden are shown and remembered, so AfterSave hides exactly these
        // again.
        foreach (SurfaceBody b in s.Hidden)
            try { if (!b.Visible) { b.Visible = true; back.Add(b); } } catch { }
        MarkHidden(doc, null);                                  // the body shows: nothing to note
        // This entry is keyed like shown. AfterSave removes it even if the view was cleared during
        // the save, and then leaves the bodies visible.
        unhiddenForSave[doc.FullFileName ?? ""] = back;
    }

    public static void AfterSave(PartDocument doc)
    {
        if (!unhiddenForSave.TryGetValue(doc.FullFileName ?? "", out var back)) return;
        unhiddenForSave.Remove(doc.FullFileName ?? "");
        if (!shown.TryGetValue(doc.FullFileName ?? "", out var s)) return;
        foreach (SurfaceBody b in back) try { b.Visible = false; } catch { }
        // The note is written again with the full hidden list, since BeforeSave removed it.
        MarkHidden(doc, s.Hidden.Select(b => b.Name));
    }

    /// <summary>A part that is not in the mesh view but still has surfaces hidden for it (the
    /// mesh view was on when the session ended, or an earlier version hid the surfaces and left
    /// nothing to remember which) gets its skin back.</summary>
    /// <returns>A note saying how many bodies were shown again, or null when none were.</returns>
    public static string Repair(PartDocument doc)
    {
        // A part in the mesh view keeps its surfaces hidden on purpose.
        if (doc == null || IsShown(doc)) return null;
        try
        {
            var bodies = doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().ToList();
            if (bodies.Count == 0) return null;
            var named = new HashSet<string>();
            if (doc.AttributeSets.NameIsUsed[HiddenSet])
                foreach (Inventor.Attribute a in doc.AttributeSets[HiddenSet])
                    if (a.Name == "bodies") foreach (string name in Convert.ToString(a.Value).Split('\n')) named.Add(name);
            // The old marking: every body hidden and at least one analysis in the file.
            bool legacy = bodies.All(b => !b.Visible) && Studies.HasAny(doc);
            if (named.Count == 0 && !legacy) return null;
            int n = 0;
            foreach (SurfaceBody b in bodies)
                if (!b.Visible && (legacy || named.Contains(b.Name)))
                    try { b.Visible = true; n++; } catch { }
            // The note is dropped even when no body needed showing, so the check is not repeated.
            MarkHidden(doc, null);
            if (n > 0) Log.Write($"bodies shown again on {doc.DisplayName}: {n} (hidden for the mesh view when the part was saved)");
            return n > 0 ? $"{n} bod{(n == 1 ? "y" : "ies")} shown again" : null;
        }
        catch (Exception ex) { Log.Write("mesh view repair: " + ex.Message); return null; }
    }

    /// <summary>A mesh that changed under the shown one is dropped - it no longer describes the part.</summary>
    public static void ClearIfStale(PartDocument doc)
    {
        if (!shown.TryGetValue(doc.FullFileName ?? "", out var s)) return;
        // The hash is taken at the level stored when the mesh was shown, so it compares like with
        // like.
        if (Steps.MeshHash(doc, s.Level) != s.Hash)
        {
            Clear(doc);
            Log.Write("mesh view cleared: the part changed");
        }
    }

    /// <summary>
    /// The Field codes are what ColourBy and ShownBy hold; "no" and "sk" also choose the quality
    /// column and the legend.
    /// </summary>
    public static readonly (string Field, string Label)[] Fields =
    {
        ("size", "Cell size"), ("no", "Non-orthogonality"), ("sk", "Skewness"),
    };
}
