// Stand-in for the solver engine and its job watcher: the "mesh" - no cells are really made. Its
// numbers come from the geometry: the cell size (the job's --cell or mesh.level), the flow region's
// volume and the surfaces that get refined cells and wall layers; its quality from how far the
// surfaces turn away from the grid's axes. The files the add-in draws (mesh_lines, mesh_tris,
// cut_tris, mesh_cells) are the real surface of the job and a section through the region.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Calsavel.Engine;

/// <summary>A plane through the flow region, with its in-plane axes (u along the flow) and the
/// section's outline, to tell what is fluid and how far a point is from a wall.</summary>
sealed class Section
{
    public V P0, N, U, W;
    public double U0, U1, W0, W1;
    readonly double[] wall, body;     // 2D segments: u1 w1 u2 w2 …
    readonly bool open;

    public Section(Model m)
    {
        N = V.Axis(m.Up).Unit;
        var f = m.Flow - N * V.Dot(m.Flow, N);
        U = f.Len > 0.1 ? f.Unit : V.Cross(N, Math.Abs(N.X) < 0.9 ? new V(1, 0, 0) : new V(0, 1, 0)).Unit;
        W = V.Cross(N, U);
        open = m.Kind == "wind";
        var bb = new Box3(); bb.Add(m.Bodies.SelectMany(p => p.Tris));
        P0 = open && !bb.Empty ? bb.Mid : m.Domain.Mid;
        wall = Flat(m.Boundary.SelectMany(p => p.Tris));
        body = Flat(m.Bodies.SelectMany(p => p.Tris));
        U0 = W0 = 1e300; U1 = W1 = -1e300;
        foreach (var c in Corners(m.Domain)) { double a = V.Dot(c, U), b = V.Dot(c, W); U0 = Math.Min(U0, a); U1 = Math.Max(U1, a); W0 = Math.Min(W0, b); W1 = Math.Max(W1, b); }
    }

    static IEnumerable<V> Corners(Box3 b) { for (int i = 0; i < 8; i++) yield return new V((i & 1) == 0 ? b.Lo.X : b.Hi.X, (i & 2) == 0 ? b.Lo.Y : b.Hi.Y, (i & 4) == 0 ? b.Lo.Z : b.Hi.Z); }

    double[] Flat(IEnumerable<Tri> tris)
    {
        var (segs, _) = Stl.Slice(tris, P0, N);
        var a = new double[segs.Count * 4];
        for (int i = 0; i < segs.Count; i++) { a[4 * i] = V.Dot(segs[i].a, U); a[4 * i + 1] = V.Dot(segs[i].a, W); a[4 * i + 2] = V.Dot(segs[i].b, U); a[4 * i + 3] = V.Dot(segs[i].b, W); }
        return a;
    }

    static bool Parity(double[] s, double u, double w)
    {
        bool inside = false;
        for (int i = 0; i < s.Length; i += 4)
        {
            double u1 = s[i], w1 = s[i + 1], u2 = s[i + 2], w2 = s[i + 3];
            if ((w1 > w) != (w2 > w) && u < u1 + (w - w1) / (w2 - w1) * (u2 - u1)) inside = !inside;
        }
        return inside;
    }

    static double Dist(double[] s, double u, double w)
    {
        double best = 1e300;
        for (int i = 0; i < s.Length; i += 4)
        {
            double du = s[i + 2] - s[i], dw = s[i + 3] - s[i + 1], l2 = du * du + dw * dw;
            double t = l2 > 0 ? Math.Max(0, Math.Min(1, ((u - s[i]) * du + (w - s[i + 1]) * dw) / l2)) : 0;
            double x = s[i] + t * du - u, y = s[i + 1] + t * dw - w;
            best = Math.Min(best, x * x + y * y);
        }
        return Math.Sqrt(best);
    }

    public bool Fluid(double u, double w) => (open || Parity(wall, u, w)) && !Parity(body, u, w);
    public double WallDist(double u, double w) => Math.Min(Dist(wall, u, w), Dist(body, u, w));
    public V Point(double u, double w) => U * u + W * w + N * V.Dot(P0, N);
    /// <summary>How far the nearest section edge turns from the grid, 0 (along an axis) to 1 (45°).</summary>
    public double OffAxis(double u, double w)
    {
        double best = 1e300, off = 0;
        foreach (var s in new[] { wall, body })
            for (int i = 0; i < s.Length; i += 4)
            {
                double d = Math.Abs(s[i] - u) + Math.Abs(s[i + 1] - w);
                if (d < best) { best = d; double a = Math.Atan2(Math.Abs(s[i + 3] - s[i + 1]), Math.Abs(s[i + 2] - s[i])); off = Math.Min(a, Math.PI / 2 - a) / (Math.PI / 4); }
            }
        return off;
    }
}

sealed class MeshInfo
{
    public double H, Volume, NonOrth, Skew;
    public long Cells;
    public int Failed;
    public Dictionary<string, (double layers, double area)> Layers = new();
    public List<string> Words = new();

    public static MeshInfo Of(Model m, JsonNode job)
    {
        var mi = new MeshInfo { Volume = m.FluidVolume };
        var mesh = job?["estimate"];
        double target = Json.Num(mesh, "cells") ?? Json.Num(mesh, "target") ?? 500_000;
        mi.H = m.Cell > 0 ? m.Cell : Math.Pow(m.FluidVolume / Math.Max(target, 1000) / 1.3, 1.0 / 3);
        double h = mi.H;
        var walls = m.Kind == "wind" ? new List<Patch>() : m.Boundary.Where(p => !m.Ports.Any(o => o.Name == p.Name)).ToList();
        double sBody = m.Bodies.Sum(p => p.Area), sWall = walls.Sum(p => p.Area);
        double vFine = m.FluidVolume;
        if (m.Kind == "wind")
        {
            // open air: the cell size holds in a box around the object and its wake; beyond it the
            // background cells are four times coarser
            var bb = new Box3(); bb.Add(m.Bodies.SelectMany(p => p.Tris)); var s = bb.Size;
            double pad = 0.5 * Math.Max(s.X, Math.Max(s.Y, s.Z));
            vFine = Math.Min(m.FluidVolume, (s.X + 3 * pad + 2 * s.X) * (s.Y + 2 * pad) * (s.Z + (m.Ground ? 1 : 2) * pad) - m.Bodies.Sum(Stl.Volume));
        }
        mi.Cells = (long)Math.Round(vFine / (h * h * h) + (m.FluidVolume - vFine) / Math.Pow(4 * h, 3) + 12 * sBody / (h * h) + 12 * (sBody + sWall) / (h * h));
        // quality: a surface square to an axis meets the hex grid cleanly; the further it turns, the more skewed the cut cells
        var tris = m.Bodies.Concat(walls).SelectMany(p => p.Tris).ToList();
        double Off(Tri t) { var n = t.N; double c = Math.Max(Math.Abs(n.X), Math.Max(Math.Abs(n.Y), Math.Abs(n.Z))); return Math.Acos(Math.Min(1, c)) * 180 / Math.PI; }
        double worst = tris.Count > 0 ? tris.Max(Off) : 0;
        mi.NonOrth = 12 + 0.95 * worst;
        double minEdge = tris.Count > 0 ? tris.Min(t => Math.Min((t.B - t.A).Len, Math.Min((t.C - t.B).Len, (t.A - t.C).Len))) : h;
        double small = tris.Count > 0 ? tris.Count(t => t.Area < h * h / 400) / (double)tris.Count : 0;
        mi.Skew = Math.Min(12, 0.4 + 0.5 * Math.Log10(1 + h / Math.Max(minEdge, 1e-9)) + 6 * small);
        mi.Failed = (mi.NonOrth > 70 ? 1 : 0) + (mi.Skew > 4 ? 1 : 0);
        foreach (var p in m.Bodies.Concat(walls).GroupBy(p => p.Name))
        {
            var ts = p.SelectMany(x => x.Tris).ToList(); double a = ts.Sum(t => t.Area);
            double mean = a > 0 ? ts.Sum(t => Off(t) * t.Area) / a : 0;
            double lay = a < h * h ? 1 : 3 * (1 - 0.45 * mean / 54.7);
            mi.Layers[p.Key] = (Json.R(lay, 3), Json.R(a, 4));
        }
        double meanLayers = mi.Layers.Count > 0 ? mi.Layers.Values.Average(x => x.layers) : 3;
        mi.Words.Add($"cell size {Json.R(h * 1000, 3)} mm");
        mi.Words.Add($"wall layers {meanLayers:0.0} of 3 on average");
        mi.Words.Add($"max non-orthogonality {mi.NonOrth:0}°");
        mi.Words.Add($"max skewness {mi.Skew:0.0}");
        mi.Words.Add(mi.Failed == 0 ? "all mesh checks passed" : mi.Failed + " mesh check(s) failed");
        return mi;
    }

    public object Report(JsonNode job) => new Dictionary<string, object>
    {
        ["cells"] = Cells, ["cell_m"] = Json.R(H), ["words"] = Words,
        ["max_non_orthogonality"] = Json.R(NonOrth, 3), ["max_skewness"] = Json.R(Skew, 3), ["failed_checks"] = Failed,
        ["layers"] = Layers.ToDictionary(x => x.Key, x => (object)new Dictionary<string, object> { ["layers"] = x.Value.layers, ["area_m2"] = x.Value.area }),
        ["fluid_volume_m3"] = Json.R(Volume), ["target_cells"] = Json.Num(job?["estimate"], "cells"),
        ["fineness"] = Json.Str(job?["estimate"], "fineness"), ["made_utc"] = Json.Utc(),
        ["engine"] = "stand-in: counted from the geometry, no cells made",
    };

    /// <summary>The files the add-in draws the mesh from, in results/. Lines and triangles for the
    /// part are in centimetres on the part's own axes (the CAD host's length unit: MeshView draws them
    /// as they are); the cells for the 3D viewer in metres.</summary>
    public void WriteFiles(string res, Model m)
    {
        Directory.CreateDirectory(res);
        void P(List<float> f, V v) { var q = m.ToModel(v) * 100; f.Add((float)q.X); f.Add((float)q.Y); f.Add((float)q.Z); }
        // the surface: its triangles and their edges (thinned to at most 60 000 triangles)
        var tris = (m.Kind == "wind" ? m.Bodies : m.Boundary.Concat(m.Bodies)).SelectMany(p => p.Tris).ToList();
        int every = Math.Max(1, tris.Count / 60000);
        var surfTris = new List<float>(); var lines = new List<float>();
        var seen = new HashSet<(long, long, long, long, long, long)>();
        long K(double x) => (long)Math.Round(x * 1e7);
        for (int i = 0; i < tris.Count; i += every)
        {
            var t = tris[i]; P(surfTris, t.A); P(surfTris, t.B); P(surfTris, t.C);
            foreach (var (a, b) in new[] { (t.A, t.B), (t.B, t.C), (t.C, t.A) })
            {
                var k1 = (K(a.X), K(a.Y), K(a.Z)); var k2 = (K(b.X), K(b.Y), K(b.Z));
                if (k1.CompareTo(k2) > 0) (k1, k2) = (k2, k1);
                var key = (k1.Item1, k1.Item2, k1.Item3, k2.Item1, k2.Item2, k2.Item3);
                if (seen.Add(key)) { P(lines, a); P(lines, b); }
            }
        }
        int surface = lines.Count / 6;
        // the cut: the cells a plane through the region crosses, halved near the walls
        var sec = new Section(m);
        double cell = Math.Max(H, Math.Max(sec.U1 - sec.U0, sec.W1 - sec.W0) / 120);
        var cut = new List<float>(); var cells = new List<float>();
        double sLo = 1e300, sHi = 0, nLo = 1e300, nHi = 0, kLo = 1e300, kHi = 0;
        void Cell(double u, double w, double s, double no, double sk)
        {
            V a = sec.Point(u, w), b = sec.Point(u + s, w), c = sec.Point(u + s, w + s), d = sec.Point(u, w + s);
            foreach (var (x, y) in new[] { (a, b), (b, c), (c, d), (d, a) }) { P(lines, x); P(lines, y); }
            foreach (var tr in new[] { (a, b, c), (a, c, d) })
            { P(cut, tr.Item1); P(cut, tr.Item2); P(cut, tr.Item3); cut.Add((float)s); cut.Add((float)no); cut.Add((float)sk); }
            var mid = m.ToModel(sec.Point(u + s / 2, w + s / 2));
            cells.AddRange(new[] { (float)mid.X, (float)mid.Y, (float)mid.Z, (float)s, (float)no, (float)sk });
            sLo = Math.Min(sLo, s); sHi = Math.Max(sHi, s); nLo = Math.Min(nLo, no); nHi = Math.Max(nHi, no); kLo = Math.Min(kLo, sk); kHi = Math.Max(kHi, sk);
        }
        for (double u = sec.U0; u < sec.U1; u += cell)
            for (double w = sec.W0; w < sec.W1; w += cell)
            {
                double cu = u + cell / 2, cw = w + cell / 2;
                if (!sec.Fluid(cu, cw)) continue;
                if (sec.WallDist(cu, cw) < cell)
                {
                    double off = sec.OffAxis(cu, cw);
                    for (int k = 0; k < 4; k++)
                    {
                        double su = u + (k & 1) * cell / 2, sw = w + (k >> 1) * cell / 2;
                        if (sec.Fluid(su + cell / 4, sw + cell / 4)) Cell(su, sw, cell / 2, NonOrth * (0.35 + 0.65 * off), Skew * (0.3 + 0.7 * off));
                    }
                }
                else Cell(u, w, cell, 2 + 3 * sec.OffAxis(cu, cw), 0.1 + 0.2 * Skew / 12);
            }
        int cutLines = lines.Count / 6 - surface;
        Json.WriteBytes(Path.Combine(res, "mesh_tris.bin"), Bytes(surfTris));
        Json.WriteBytes(Path.Combine(res, "cut_tris.bin"), Bytes(cut));
        byte[] cb = Bytes(cells);
        Json.WriteBytes(Path.Combine(res, "mesh_cells.bin"), cb);
        Json.WriteBytes(Path.Combine(res, "mesh_lines.bin"), Bytes(lines));
        bool none = cells.Count == 0;
        Json.Write(Path.Combine(res, "mesh_lines.json"), new Dictionary<string, object>
        {
            ["surface"] = surface, ["cut"] = cutLines, ["units"] = "cm", ["frame"] = "part",
            ["cut_size_m"] = none ? null : new[] { Json.R(sLo), Json.R(sHi) },
            ["cut_non_orth"] = none ? null : new[] { Json.R(nLo, 3), Json.R(nHi, 3) },
            ["cut_skew"] = none ? null : new[] { Json.R(kLo, 3), Json.R(kHi, 3) }, ["cut_stride"] = 12,
            ["note"] = cell > H * 1.01 ? $"The cut is drawn with {Json.R(cell * 1000, 3)} mm cells (the mesh's are {Json.R(H * 1000, 3)} mm) so it stays readable." : null,
        });
        Json.Write(Path.Combine(res, "mesh_cells.json"), new Dictionary<string, object>
        {
            ["files"] = new Dictionary<string, long> { ["mesh_cells.bin"] = cb.Length }, ["cells"] = Cells,
            ["shown"] = cells.Count / 6, ["stride"] = 6, ["fields"] = new[] { "x", "y", "z", "size_m", "non_orth", "skew" },
            ["units"] = "m", ["up"] = m.Kind == "wind" ? null : m.Up, ["plane"] = new { origin = m.ToModel(sec.P0).Arr, normal = m.ToModel(sec.N).Arr },
        });
    }

    public static byte[] Bytes(List<float> f) { var b = new byte[f.Count * 4]; Buffer.BlockCopy(f.ToArray(), 0, b, 0, b.Length); return b; }
}
