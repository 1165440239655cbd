// Stand-in modelling kernel, continued: bodies of revolution and circular sweeps along a sketch
// path, faceted into plane, cylinder, cone and torus faces. Centimetres.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Inventor
{
    internal static partial class Solid
    {
        static (Vector U, Vector V) Basis(Vector axis)
        {
            var a = axis.AsUnitVector();
            var t = Math.Abs(a.X) < 0.9 ? new Vector(1, 0, 0) : new Vector(0, 1, 0);
            var u = a.CrossProduct(t).AsUnitVector();
            return (u, a.CrossProduct(u).AsUnitVector());
        }

        static Edge Ring(List<Point> pts, Point c, UnitVector n, double r)
        {
            var e = MakeEdge(pts.Concat(new[] { pts[0] }).ToList(), new Circle(c, n, r), CurveTypeEnum.kCircleCurve);
            return e;
        }

        /// <summary>A closed profile revolved a full turn about the axis line.</summary>
        internal static SurfaceBody Revolve(List<Point> profile, Line axis)
        {
            var ax = axis.Direction; var (u, v) = Basis(ax); int n = CircleSegments;
            var rz = profile.Select(p => { var d = axis.RootPoint.VectorTo(p); double z = d.DotProduct(ax); var rad = new Vector(d.X - ax.X * z, d.Y - ax.Y * z, d.Z - ax.Z * z); return (r: rad.Length, z); }).ToList();
            double area = 0; for (int i = 0; i < rz.Count; i++) { var a = rz[i]; var b = rz[(i + 1) % rz.Count]; area += a.r * b.z - b.r * a.z; }
            double sense = area > 0 ? 1 : -1;      // counter-clockwise in (r, z): the outside is to the right of each segment
            Point At(double r, double z, int k) { double t = 2 * Math.PI * k / n; return axis.RootPoint.Plus(ax, z).Plus(u, r * Math.Cos(t)).Plus(v, r * Math.Sin(t)); }
            var rings = rz.Select(p => p.r < 1e-9 ? null : Ring(Enumerable.Range(0, n).Select(k => At(p.r, p.z, k)).ToList(), axis.RootPoint.Plus(ax, p.z), ax, p.r)).ToList();
            var faces = new List<Face>();
            for (int i = 0; i < rz.Count; i++)
            {
                var a = rz[i]; var b = rz[(i + 1) % rz.Count];
                if (a.r < 1e-9 && b.r < 1e-9) continue;
                double or = (b.z - a.z) * sense, oz = -(b.r - a.r) * sense;     // outward normal in (r, z)
                Face f;
                if (Math.Abs(a.z - b.z) < 1e-9)
                    f = new Face { SurfaceType = SurfaceTypeEnum.kPlaneSurface, Geometry = new Plane(axis.RootPoint.Plus(ax, a.z), oz > 0 ? ax : new UnitVector(-ax.X, -ax.Y, -ax.Z)) };
                else if (Math.Abs(a.r - b.r) < 1e-9)
                    f = new Face { SurfaceType = SurfaceTypeEnum.kCylinderSurface, Geometry = new Cylinder(axis.RootPoint.Plus(ax, Math.Min(a.z, b.z)), ax, a.r), Outward = or > 0 };
                else
                    f = new Face { SurfaceType = SurfaceTypeEnum.kConeSurface, Geometry = null };
                for (int k = 0; k < n; k++)
                {
                    Point a0 = At(a.r, a.z, k), a1 = At(a.r, a.z, k + 1), b0 = At(b.r, b.z, k), b1 = At(b.r, b.z, k + 1);
                    if (a.r >= 1e-9) f.Tris.Add(new[] { a0, a1, b1 });
                    if (b.r >= 1e-9) f.Tris.Add(new[] { a0, b1, b0 });
                }
                Link(f, new[] { rings[i], rings[(i + 1) % rz.Count] }.Where(e => e != null).ToArray());
                faces.Add(f);
            }
            var body = new SurfaceBody();
            body.Own(faces);
            return body;
        }

        /// <summary>A circular profile swept along a path of sketch lines and arcs: a tube with flat ends.</summary>
        internal static SurfaceBody Sweep(Outline profile, SketchPath path)
        {
            double r = profile.Circle.Radius; int n = CircleSegments;
            // The path sampled as model points, one list per curve, each carrying on from the last.
            var pieces = new List<(List<Point> Pts, bool Arc, Point Centre)>();
            var sk = path.Curves[0].Sketch;
            var at = path.Curves[0].StartSketchPoint.Geometry;
            if (path.Curves.Count > 1)
            {
                var c1 = path.Curves[1];
                var e0 = path.Curves[0];
                if (e0.StartSketchPoint.Geometry.DistanceTo(c1.StartSketchPoint.Geometry) < 1e-6 || e0.StartSketchPoint.Geometry.DistanceTo(c1.EndSketchPoint.Geometry) < 1e-6)
                    at = e0.EndSketchPoint.Geometry;
            }
            foreach (var c in path.Curves)
            {
                bool fwd = c.StartSketchPoint.Geometry.DistanceTo(at) < 1e-6;
                var from = fwd ? c.StartSketchPoint.Geometry : c.EndSketchPoint.Geometry;
                var to = fwd ? c.EndSketchPoint.Geometry : c.StartSketchPoint.Geometry;
                var pts = new List<Point2d>();
                if (c is SketchArc arc)
                {
                    double a0 = Math.Atan2(from.Y - arc.Center.Y, from.X - arc.Center.X), a1 = Math.Atan2(to.Y - arc.Center.Y, to.X - arc.Center.X);
                    bool ccw = arc.CounterClockwise == fwd;
                    double sweep = ccw ? a1 - a0 : a0 - a1; while (sweep <= 1e-9) sweep += 2 * Math.PI;
                    int m = Math.Max(4, (int)Math.Ceiling(sweep / (2 * Math.PI) * n));
                    for (int k = 0; k <= m; k++) { double t = a0 + (ccw ? 1 : -1) * sweep * k / m; pts.Add(new Point2d(arc.Center.X + arc.Radius * Math.Cos(t), arc.Center.Y + arc.Radius * Math.Sin(t))); }
                    pieces.Add((pts.Select(sk.SketchToModel).ToList(), true, sk.SketchToModel(arc.Center)));
                }
                else pieces.Add((new List<Point> { sk.SketchToModel(from), sk.SketchToModel(to) }, false, null));
                at = to;
            }
            // Rings along the path, carried from one to the next so the tube does not twist.
            var first = pieces[0].Pts;
            var t0 = first[0].VectorTo(first[1]).AsUnitVector();
            var (u, _) = Basis(t0);
            List<Point> RingAt(Point c, Vector t) { var w = t.CrossProduct(u).AsUnitVector(); var uu = w.CrossProduct(t).AsUnitVector(); u = uu; return Enumerable.Range(0, n).Select(k => c.Plus(uu, r * Math.Cos(2 * Math.PI * k / n)).Plus(w, r * Math.Sin(2 * Math.PI * k / n))).ToList(); }
            var faces = new List<Face>();
            List<Point> startRing = RingAt(first[0], t0);
            var startEdge = Ring(startRing, first[0], new UnitVector(-t0.X, -t0.Y, -t0.Z), r);
            var prevRing = startRing; var prevEdge = startEdge;
            foreach (var pc in pieces)
            {
                // Arc pieces are given no torus object here, only straight pieces get a cylinder,
                // unlike the host, which gives a torus for a face swept round an arc.
                var face = new Face { SurfaceType = pc.Arc ? SurfaceTypeEnum.kTorusSurface : SurfaceTypeEnum.kCylinderSurface };
                if (!pc.Arc) face.Geometry = new Cylinder(pc.Pts[0], pc.Pts[0].VectorTo(pc.Pts[1]).AsUnitVector(), r);
                for (int i = 1; i < pc.Pts.Count; i++)
                {
                    var t = pc.Pts[i - 1].VectorTo(pc.Pts[i]);
                    if (i + 1 < pc.Pts.Count) t = pc.Pts[i - 1].VectorTo(pc.Pts[i + 1]);
                    var ring = RingAt(pc.Pts[i], t.AsUnitVector());
                    for (int k = 0; k < n; k++)
                    {
                        Point a0 = prevRing[k], a1 = prevRing[(k + 1) % n], b0 = ring[k], b1 = ring[(k + 1) % n];
                        face.Tris.Add(new[] { a0, a1, b1 }); face.Tris.Add(new[] { a0, b1, b0 });
                    }
                    prevRing = ring;
                }
                var last = pc.Pts[pc.Pts.Count - 1];
                var endT = pc.Pts[pc.Pts.Count - 2].VectorTo(last).AsUnitVector();
                var endEdge = Ring(prevRing, last, endT, r);
                Link(face, prevEdge, endEdge);
                faces.Add(face);
                prevEdge = endEdge;
            }
            var lastPts = pieces[pieces.Count - 1].Pts;
            var tEnd = lastPts[lastPts.Count - 2].VectorTo(lastPts[lastPts.Count - 1]).AsUnitVector();
            var cap0 = PlaneFace(startRing, new UnitVector(-t0.X, -t0.Y, -t0.Z)); Link(cap0, startEdge);
            var cap1 = PlaneFace(prevRing, tEnd); Link(cap1, prevEdge);
            faces.Insert(0, cap0); faces.Add(cap1);
            var body = new SurfaceBody();
            body.Own(faces);
            return body;
        }
    }
}
