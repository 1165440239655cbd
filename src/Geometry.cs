using Inventor;

namespace Calsavel;

/// <summary>
/// Vector and face helpers in metres. Inventor gives lengths in centimetres, so every point read
/// here is divided by 100 before it comes out. Vectors are double[3].
/// </summary>
public static class Geometry
{
    /// <summary>A flat closed edge loop: the rim of an opening.</summary>
    public sealed class Loop
    {
        /// <summary>The centre of the area it encloses (m).</summary>
        public double[] Centroid { get; init; }
        /// <summary>Unit normal of its plane, pointing out of the opening, away from the body.</summary>
        public double[] Normal { get; init; }
        public double Area { get; init; }           // m²
        public double HydraulicD { get; init; }     // 4 · area / perimeter (m)
        internal List<double[]> Pts;                // the rim in order, not closed (m)
    }

    public static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

    public static double[] Cross(double[] a, double[] b) =>
        new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };

    public static double[] Sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };

    /// <summary>
    /// The vector scaled to length 1. A vector shorter than 1e-12 has no direction and gives null.
    /// </summary>
    public static double[]? Unit(double[] v)
    {
        double l = Math.Sqrt(Dot(v, v));
        return l < 1e-12 ? null : new[] { v[0] / l, v[1] / l, v[2] / l };
    }

    /// <summary>"+X", "-Y", "Z" … as the unit vector along that axis; anything else gives +Z.</summary>
    public static double[] Axis(string axis)
    {
        string a = (axis ?? "").Trim().ToUpperInvariant();
        double s = a.StartsWith("-") ? -1 : 1;
        return a.TrimStart('+', '-') switch
        {
            "X" => new[] { s, 0, 0 }, "Y" => new[] { 0, s, 0 }, "Z" => new[] { 0, 0, s },
            _ => new[] { 0.0, 0, 1 },
        };
    }

    public static double AreaM2(Face f) => f.Evaluator.Area / 1e4;

    /// <summary>The centre of the face's area (m), from its facets, so a flat face's centre lies in its plane.</summary>
    public static double[] Center(Face f)
    {
        f.CalculateFacets(0.01, out _, out int nt, out double[] xyz, out _, out int[] idx);
        double a = 0;
        var c = new double[3];
        for (int t = 0; t < nt; t++)
        {
            // The indices are 1-based.
            double[] p0 = P(xyz, idx[3 * t] - 1), p1 = P(xyz, idx[3 * t + 1] - 1), p2 = P(xyz, idx[3 * t + 2] - 1);
            double[] n = Cross(Sub(p1, p0), Sub(p2, p0));
            double w = Math.Sqrt(Dot(n, n)) / 2;
            a += w;
            for (int k = 0; k < 3; k++) c[k] += w * (p0[k] + p1[k] + p2[k]) / 3;
        }
        if (a <= 0)
        {
            Box b = f.Evaluator.RangeBox;
            return new[] { (b.MinPoint.X + b.MaxPoint.X) / 200, (b.MinPoint.Y + b.MaxPoint.Y) / 200, (b.MinPoint.Z + b.MaxPoint.Z) / 200 };
        }
        return c.Select(x => x / a).ToArray();
    }

    /// <summary>A flat face's outward unit normal; null for a face that is not flat.</summary>
    public static double[]? Normal(Face f)
    {
        if (f.SurfaceType != SurfaceTypeEnum.kPlaneSurface) return null;
        var p = f.PointOnFace;
        double[] pts = { p.X, p.Y, p.Z }, n = new double[3];
        f.Evaluator.GetNormalAtPoint(ref pts, ref n);
        return Unit(n);
    }

    /// <summary>
    /// The edge loop the edge lies on, when it is flat and closed: where it is, which way it faces,
    /// its area and hydraulic diameter. Null otherwise. A loop that is a hole in a face (the rim
    /// of a pipe end is a hole in its end face) is taken before a face's outer boundary.
    /// </summary>
    public static Loop? OpeningLoop(Edge e)
    {
        try
        {
            var loops = e.Faces.Cast<Face>().SelectMany(f => f.EdgeLoops.Cast<EdgeLoop>().Select(l => (Face: f, L: l)))
                .Where(x => x.L.Edges.Cast<Edge>().Any(y => y.TransientKey == e.TransientKey)).ToList();
            if (loops.Any(x => !x.L.IsOuterEdgeLoop)) loops = loops.Where(x => !x.L.IsOuterEdgeLoop).ToList();
            foreach (var (face, l) in loops)
            {
                var pts = Chain(e, l.Edges.Cast<Edge>().ToList());
                var loop = pts == null ? null : Flat(pts, face, e.Parent);
                if (loop != null) return loop;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// The loop closed with a lid: triangles (three corners in m each) that fill it, wound to face
    /// against its Normal, into the body's passage as the walls' facets do.
    /// </summary>
    public static List<double[][]> Lid(Loop loop)
    {
        double[] n = loop.Normal;
        double[] u = Unit(Math.Abs(n[0]) < 0.9 ? Cross(n, new[] { 1.0, 0, 0 }) : Cross(n, new[] { 0.0, 1, 0 }))!;
        double[] v = Cross(n, u);
        // In the plane's (u, v) a counter-clockwise polygon faces +n.
        var ring = loop.Pts.ToList();
        double[] X(double[] p) => new[] { Dot(p, u), Dot(p, v) };
        double Turn(double[] a, double[] b, double[] c) { double[] A = X(a), B = X(b), C = X(c); return (B[0] - A[0]) * (C[1] - A[1]) - (B[1] - A[1]) * (C[0] - A[0]); }
        double signed = 0;
        for (int i = 0; i < ring.Count; i++) { double[] a = X(ring[i]), b = X(ring[(i + 1) % ring.Count]); signed += a[0] * b[1] - b[0] * a[1]; }
        if (signed < 0) ring.Reverse();
        var tris = new List<double[][]>();
        while (ring.Count > 3)
        {
            int ear = -1;
            for (int i = 0; i < ring.Count && ear < 0; i++)
            {
                double[] a = ring[(i + ring.Count - 1) % ring.Count], b = ring[i], c = ring[(i + 1) % ring.Count];
                if (Turn(a, b, c) <= 0) continue;
                // An ear holds no other corner of the ring.
                if (ring.Any(p => p != a && p != b && p != c && Turn(a, b, p) > 0 && Turn(b, c, p) > 0 && Turn(c, a, p) > 0)) continue;
                ear = i;
            }
            // A ring with no ear left is degenerate (corners in a line): it is cut at its first corner.
            if (ear < 0) ear = 0;
            tris.Add(new[] { ring[(ear + ring.Count - 1) % ring.Count], ring[(ear + 1) % ring.Count], ring[ear] });
            ring.RemoveAt(ear);
        }
        tris.Add(new[] { ring[0], ring[2], ring[1] });
        return tris;
    }

    static double[] P(double[] xyz, int i) => new[] { xyz[3 * i] / 100, xyz[3 * i + 1] / 100, xyz[3 * i + 2] / 100 };

    /// <summary>The edge's stroke points (m), at a chord tolerance of 0.15 % of its size.</summary>
    static List<double[]> Strokes(Edge e)
    {
        var ev = e.Evaluator;
        Box b = ev.RangeBox;
        double span = Math.Max(b.MaxPoint.X - b.MinPoint.X, Math.Max(b.MaxPoint.Y - b.MinPoint.Y, b.MaxPoint.Z - b.MinPoint.Z));
        ev.GetParamExtents(out double t0, out double t1);
        ev.GetStrokes(t0, t1, Math.Max(1e-4, span * 0.0015), out int n, out double[] xyz);
        return Enumerable.Range(0, n).Select(i => P(xyz, i)).ToList();
    }

    /// <summary>
    /// The closed ring of points that starts with the edge and goes on through the loop's edges
    /// end to end; null when it does not close.
    /// </summary>
    static List<double[]>? Chain(Edge start, List<Edge> edges)
    {
        const double tol = 1e-5;   // m
        bool Near(double[] a, double[] b) { var d = Sub(a, b); return Dot(d, d) < tol * tol; }
        var left = edges.Where(x => x.TransientKey != start.TransientKey).Select(Strokes).ToList();
        var pts = Strokes(start);
        if (pts.Count < 2) return null;
        while (!Near(pts[0], pts[pts.Count - 1]))
        {
            int k = left.FindIndex(s => Near(s[0], pts[pts.Count - 1]) || Near(s[s.Count - 1], pts[pts.Count - 1]));
            if (k < 0) return null;
            var s = left[k];
            left.RemoveAt(k);
            if (!Near(s[0], pts[pts.Count - 1])) s.Reverse();
            pts.AddRange(s.Skip(1));
        }
        pts.RemoveAt(pts.Count - 1);   // the last point is the first again
        return pts.Count >= 3 ? pts : null;
    }

    /// <summary>The loop's numbers when its points lie in one plane; null otherwise.</summary>
    static Loop? Flat(List<double[]> pts, Face face, SurfaceBody body)
    {
        // Newell's normal: its length is twice the enclosed area.
        var nw = new double[3];
        double perim = 0, size = 0;
        for (int i = 0; i < pts.Count; i++)
        {
            double[] a = pts[i], b = pts[(i + 1) % pts.Count];
            nw[0] += (a[1] - b[1]) * (a[2] + b[2]);
            nw[1] += (a[2] - b[2]) * (a[0] + b[0]);
            nw[2] += (a[0] - b[0]) * (a[1] + b[1]);
            var d = Sub(b, a);
            perim += Math.Sqrt(Dot(d, d));
            var r = Sub(a, pts[0]);
            size = Math.Max(size, Math.Sqrt(Dot(r, r)));
        }
        double area = Math.Sqrt(Dot(nw, nw)) / 2;
        var n = Unit(nw);
        if (n == null || area <= 0 || perim <= 0) return null;
        if (pts.Any(p => Math.Abs(Dot(Sub(p, pts[0]), n)) > 1e-6 + 1e-5 * size)) return null;

        // The centroid from a fan of triangles about the first point, each weighted by its signed
        // area, so a ring that is not convex comes out right too.
        var c = new double[3];
        double sum = 0;
        for (int i = 1; i + 1 < pts.Count; i++)
        {
            double w = Dot(Cross(Sub(pts[i], pts[0]), Sub(pts[i + 1], pts[0])), n) / 2;
            sum += w;
            for (int k = 0; k < 3; k++) c[k] += w * (pts[0][k] + pts[i][k] + pts[i + 1][k]) / 3;
        }
        c = c.Select(x => x / sum).ToArray();

        // Outward: as the flat face the loop is cut in faces; otherwise away from the body's middle.
        var fn = Normal(face);
        if (fn != null) { if (Dot(n, fn) < 0) n = n.Select(x => -x).ToArray(); }
        else if (body != null)
        {
            Box b = body.RangeBox;
            double[] mid = { (b.MinPoint.X + b.MaxPoint.X) / 200, (b.MinPoint.Y + b.MaxPoint.Y) / 200, (b.MinPoint.Z + b.MaxPoint.Z) / 200 };
            if (Dot(n, Sub(c, mid)) < 0) n = n.Select(x => -x).ToArray();
        }
        return new Loop { Centroid = c, Normal = n, Area = area, HydraulicD = 4 * area / perim, Pts = pts };
    }
}
