using Inventor;

namespace Calsavel;

/// <summary>
/// A fan inside the part, shown in the model while its dialog is open: where its work plane cuts
/// the fluid body (the rings) and which way it blows (the arrow). Lengths in metres, as Geometry.
/// </summary>
public static class FanPreview
{
    const string Id = "Calsavel.FanPreview";

    /// <summary>One piece of the fluid's cross-section in the plane: an outline with its holes.</summary>
    public sealed class Cut
    {
        public double A { get; init; }              // m²
        internal List<List<double[]>> Rings;        // the outline, then its holes (m)
        internal double[] Centre;                   // m
    }

    /// <summary>The piece of the fluid the fan fills: the cut nearest the plane's origin; null when the plane misses the fluid or is gone.</summary>
    public static Cut? CutOf(PartDocument doc, InnerFan fan)
    {
        var g = InnerFans.Geometry(doc, fan);
        return g == null ? null : Section(doc, g.Value.origin, g.Value.normal).FirstOrDefault();
    }

    /// <summary>
    /// The pieces of the fluid body's cross-section in the plane through target (m) square to
    /// axis, nearest to target first. Empty when the study has no fluid body or the plane misses it.
    /// </summary>
    public static List<Cut> Section(PartDocument doc, double[] target, double[] axis)
    {
        var cuts = new List<Cut>();
        var fluid = Study.Analyse(doc).Fluid;
        var n = Geometry.Unit(axis);
        if (fluid == null || n == null) return cuts;

        // Each facet that the plane crosses gives one segment. A corner on the plane counts as in
        // front of it, so a crossing is never counted twice; an edge's point is worked out from its
        // corners in a fixed order, so the two facets beside it give the very same point.
        var segs = new List<double[][]>();
        foreach (Face f in fluid.Faces)
        {
            f.CalculateFacets(0.05, out _, out int nt, out double[] xyz, out _, out int[] idx);
            for (int t = 0; t < nt; t++)
            {
                var p = Enumerable.Range(0, 3).Select(k => { int i = idx[3 * t + k] - 1; return new[] { xyz[3 * i] / 100, xyz[3 * i + 1] / 100, xyz[3 * i + 2] / 100 }; }).ToArray();
                var d = p.Select(q => Geometry.Dot(Geometry.Sub(q, target), n)).ToArray();
                var hits = new List<double[]>();
                for (int k = 0; k < 3; k++)
                {
                    int a = k, b = (k + 1) % 3;
                    if ((d[a] >= 0) == (d[b] >= 0)) continue;
                    if (Before(p[b], p[a])) (a, b) = (b, a);
                    double s = d[a] / (d[a] - d[b]);
                    hits.Add(new[] { p[a][0] + s * (p[b][0] - p[a][0]), p[a][1] + s * (p[b][1] - p[a][1]), p[a][2] + s * (p[b][2] - p[a][2]) });
                }
                if (hits.Count == 2) segs.Add(hits.ToArray());
            }
        }

        // The segments joined end to end into closed rings; a chain that does not close is dropped.
        const double tol = 1e-6;   // m
        bool Near(double[] a, double[] b) { var e = Geometry.Sub(a, b); return Geometry.Dot(e, e) < tol * tol; }
        var rings = new List<List<double[]>>();
        while (segs.Count > 0)
        {
            var ring = new List<double[]> { segs[0][0], segs[0][1] };
            segs.RemoveAt(0);
            bool closed = false;
            while (true)
            {
                var end = ring[ring.Count - 1];
                if (Near(end, ring[0])) { ring.RemoveAt(ring.Count - 1); closed = true; break; }
                int k = segs.FindIndex(s => Near(s[0], end) || Near(s[1], end));
                if (k < 0) break;
                ring.Add(Near(segs[k][0], end) ? segs[k][1] : segs[k][0]);
                segs.RemoveAt(k);
            }
            if (closed && ring.Count >= 3) rings.Add(ring);
        }

        // In the plane's own (u, v): each ring's area and centre, and how many rings hold it. A ring
        // inside an even number of others is an outline; inside an odd number, a hole of the
        // outline just around it.
        double[] u = Geometry.Unit(Math.Abs(n[0]) < 0.9 ? Geometry.Cross(n, new[] { 1.0, 0, 0 }) : Geometry.Cross(n, new[] { 0.0, 1, 0 }))!;
        double[] v = Geometry.Cross(n, u);
        var flat = rings.Select(r => r.Select(q => { var e = Geometry.Sub(q, target); return (X: Geometry.Dot(e, u), Y: Geometry.Dot(e, v)); }).ToList()).ToList();
        var area = new double[rings.Count];
        var centre = new double[rings.Count][];
        for (int i = 0; i < rings.Count; i++)
        {
            double a = 0, cx = 0, cy = 0;
            var r = flat[i];
            for (int k = 0; k < r.Count; k++)
            {
                var (x0, y0) = r[k]; var (x1, y1) = r[(k + 1) % r.Count];
                double w = x0 * y1 - x1 * y0;
                a += w; cx += (x0 + x1) * w; cy += (y0 + y1) * w;
            }
            area[i] = Math.Abs(a / 2);
            cx /= 3 * a; cy /= 3 * a;
            centre[i] = new[] { target[0] + cx * u[0] + cy * v[0], target[1] + cx * u[1] + cy * v[1], target[2] + cx * u[2] + cy * v[2] };
        }
        bool Inside((double X, double Y) q, List<(double X, double Y)> r)
        {
            bool inside = false;
            for (int k = 0, j = r.Count - 1; k < r.Count; j = k++)
                if ((r[k].Y > q.Y) != (r[j].Y > q.Y) && q.X < (r[j].X - r[k].X) * (q.Y - r[k].Y) / (r[j].Y - r[k].Y) + r[k].X)
                    inside = !inside;
            return inside;
        }
        var holders = Enumerable.Range(0, rings.Count)
            .Select(i => Enumerable.Range(0, rings.Count).Where(j => j != i && Inside(flat[i][0], flat[j])).ToList()).ToList();
        for (int o = 0; o < rings.Count; o++)
        {
            if (holders[o].Count % 2 != 0) continue;
            var holes = Enumerable.Range(0, rings.Count)
                .Where(h => holders[h].Count == holders[o].Count + 1 && holders[h].Contains(o)).ToList();
            double a = area[o] - holes.Sum(h => area[h]);
            if (a <= 0) continue;
            var c = Enumerable.Range(0, 3).Select(k => (area[o] * centre[o][k] - holes.Sum(h => area[h] * centre[h][k])) / a).ToArray();
            cuts.Add(new Cut { A = a, Rings = new[] { rings[o] }.Concat(holes.Select(h => rings[h])).ToList(), Centre = c });
        }
        return cuts.OrderBy(c => { var e = Geometry.Sub(c.Centre, target); return Geometry.Dot(e, e); }).ToList();
    }

    /// <summary>Draws the fan in the model in place of the last one: the rings of its cut and an arrow the way it blows.</summary>
    public static void Show(PartDocument doc, InnerFan fan)
    {
        Clear(doc);
        try
        {
            var g = InnerFans.Geometry(doc, fan);
            var cut = CutOf(doc, fan);
            if (g == null || cut == null) return;
            // Line segments as pairs of points, in the part's centimetres.
            var xyz = new List<double>();
            void Seg(double[] a, double[] b) { xyz.AddRange(a.Select(x => x * 100)); xyz.AddRange(b.Select(x => x * 100)); }
            foreach (var r in cut.Rings)
                for (int k = 0; k < r.Count; k++) Seg(r[k], r[(k + 1) % r.Count]);
            // The arrow: from the cut's centre, half as long as the cut is wide, with a head.
            double[] n = g.Value.normal, c = cut.Centre;
            double len = 0.5 * Math.Sqrt(cut.A);
            double[] side = Geometry.Unit(Math.Abs(n[0]) < 0.9 ? Geometry.Cross(n, new[] { 1.0, 0, 0 }) : Geometry.Cross(n, new[] { 0.0, 1, 0 }))!;
            double[] At(double along, double across) => Enumerable.Range(0, 3).Select(k => c[k] + along * n[k] + across * side[k]).ToArray();
            Seg(c, At(len, 0));
            Seg(At(len, 0), At(0.75 * len, 0.15 * len));
            Seg(At(len, 0), At(0.75 * len, -0.15 * len));

            GraphicsDataSets ds = doc.GraphicsDataSetsCollection.AddNonTransacting(Id);
            ClientGraphics cg = doc.ComponentDefinition.ClientGraphicsCollection.AddNonTransacting(Id);
            GraphicsCoordinateSet cs = ds.CreateCoordinateSet(1);
            double[] pts = xyz.ToArray();
            cs.PutCoordinates(ref pts);
            GraphicsColorSet col = ds.CreateColorSet(2);
            col.Add(1, 0x7E, 0x57, 0xC2);   // the fan's colour in the browser
            LineGraphics ln = cg.AddNode(1).AddLineGraphics();
            ln.CoordinateSet = cs; ln.ColorSet = col; ln.ColorBinding = ColorBindingEnum.kOverallColor;
            // Above the fluid's faces, which the rings lie on.
            ln.DepthPriority = 3;
            Ui.App?.ActiveView.Update();
        }
        catch (Exception e) { Log.Write("fan preview: " + e.Message); }
    }

    /// <summary>Takes the fan's rings and arrow out of the model.</summary>
    public static void Clear(PartDocument doc)
    {
        try { doc.ComponentDefinition.ClientGraphicsCollection[Id].Delete(); } catch { }
        try { doc.GraphicsDataSetsCollection[Id].Delete(); } catch { }
        try { Ui.App?.ActiveView.Update(); } catch { }
    }

    /// <summary>A fixed order of points (by x, then y, then z).</summary>
    static bool Before(double[] a, double[] b) =>
        a[0] != b[0] ? a[0] < b[0] : a[1] != b[1] ? a[1] < b[1] : a[2] < b[2];
}
