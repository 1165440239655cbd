// Stand-in modelling kernel: builds faceted bodies (plane and cylinder faces) from a closed
// profile swept straight along a direction. Centimetres.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Inventor
{
    internal static partial class Solid
    {
        /// <summary>
        /// Circles become 32 straight pieces, so measures taken from the triangles fall short of
        /// the host's exact geometry: an inscribed 32-gon has area 16·sin(π/16)·r² ≈ 3.1214·r²,
        /// about 0.6% under π·r² ≈ 3.1416·r².
        /// </summary>
        internal const int CircleSegments = 32;

        /// <summary>A closed outline in model space: its points, and the circle it samples, if any.</summary>
        internal sealed class Outline
        {
            public List<Point> Pts = new List<Point>();
            public Circle Circle;
        }

        static Edge MakeEdge(IList<Point> pts, object geometry, CurveTypeEnum type)
        {
            var e = new Edge { Pts = pts.ToList(), Geometry = geometry, CurveType = type };
            e.StartVertex = new Vertex(pts[0]);
            e.StopVertex = type == CurveTypeEnum.kCircleCurve ? e.StartVertex : new Vertex(pts[pts.Count - 1]);
            return e;
        }

        static void Link(Face f, params Edge[] edges) { f.Edges = new Edges(edges); foreach (var e in edges) e.Owners.Add(f); }

        static Face PlaneFace(List<Point> loop, UnitVector normal)
        {
            var f = new Face { SurfaceType = SurfaceTypeEnum.kPlaneSurface, Geometry = new Plane(loop[0], normal) };
            f.Tris.AddRange(Triangulate(loop, normal));
            return f;
        }

        /// <summary>Ear clipping of a simple polygon, wound counter-clockwise about the normal.</summary>
        internal static List<Point[]> Triangulate(List<Point> loop, Vector normal)
        {
            var pts = loop.ToList();
            if (Normal(pts).DotProduct(normal) < 0) pts.Reverse();
            var tris = new List<Point[]>();
            int guard = pts.Count * pts.Count;
            while (pts.Count > 3 && guard-- > 0)
            {
                for (int i = 0; i < pts.Count; i++)
                {
                    Point a = pts[(i + pts.Count - 1) % pts.Count], b = pts[i], c = pts[(i + 1) % pts.Count];
                    if (a.VectorTo(b).CrossProduct(b.VectorTo(c)).DotProduct(normal) <= 1e-12) continue;
                    if (pts.Any(p => p != a && p != b && p != c && Inside(p, a, b, c, normal))) continue;
                    tris.Add(new[] { a, b, c }); pts.RemoveAt(i); break;
                }
            }
            if (pts.Count == 3) tris.Add(pts.ToArray());
            return tris;
        }

        static bool Inside(Point p, Point a, Point b, Point c, Vector n) =>
            a.VectorTo(b).CrossProduct(a.VectorTo(p)).DotProduct(n) > 0 && b.VectorTo(c).CrossProduct(b.VectorTo(p)).DotProduct(n) > 0 && c.VectorTo(a).CrossProduct(c.VectorTo(p)).DotProduct(n) > 0;

        /// <summary>Newell's normal of a polygon.</summary>
        internal static Vector Normal(IList<Point> p)
        {
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < p.Count; i++)
            {
                var a = p[i]; var b = p[(i + 1) % p.Count];
                x += (a.Y - b.Y) * (a.Z + b.Z); y += (a.Z - b.Z) * (a.X + b.X); z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new Vector(x, y, z);
        }

        /// <summary>The outline swept by the vector: bottom, top and side faces, outward normals.</summary>
        internal static SurfaceBody Prism(Outline o, Vector by)
        {
            var bottom = o.Pts.ToList();
            if (Normal(bottom).DotProduct(by) > 0) bottom.Reverse();      // bottom's normal points against the sweep
            var top = bottom.Select(p => p.Plus(by)).ToList();
            var up = by.AsUnitVector(); var down = new UnitVector(-up.X, -up.Y, -up.Z);
            var fb = PlaneFace(bottom, down); var ft = PlaneFace(top, up);
            var faces = new List<Face> { fb, ft };
            int n = bottom.Count;
            if (o.Circle != null)
            {
                var side = new Face { SurfaceType = SurfaceTypeEnum.kCylinderSurface, Geometry = new Cylinder(o.Circle.Center, up, o.Circle.Radius) };
                for (int i = 0; i < n; i++)
                {
                    Point a = bottom[i], b = bottom[(i + 1) % n], c = top[(i + 1) % n], d = top[i];
                    side.Tris.Add(new[] { a, b, c }); side.Tris.Add(new[] { a, c, d });
                }
                var eb = MakeEdge(bottom.Concat(new[] { bottom[0] }).ToList(), new Circle(o.Circle.Center, down, o.Circle.Radius), CurveTypeEnum.kCircleCurve);
                var et = MakeEdge(top.Concat(new[] { top[0] }).ToList(), new Circle(o.Circle.Center.Plus(by), up, o.Circle.Radius), CurveTypeEnum.kCircleCurve);
                Link(fb, eb); Link(ft, et); Link(side, eb, et);
                faces.Add(side);
            }
            else
            {
                var be = new Edge[n]; var te = new Edge[n]; var ve = new Edge[n];
                for (int i = 0; i < n; i++)
                {
                    be[i] = MakeEdge(new[] { bottom[i], bottom[(i + 1) % n] }, new LineSegment(bottom[i], bottom[(i + 1) % n]), CurveTypeEnum.kLineSegmentCurve);
                    te[i] = MakeEdge(new[] { top[i], top[(i + 1) % n] }, new LineSegment(top[i], top[(i + 1) % n]), CurveTypeEnum.kLineSegmentCurve);
                    ve[i] = MakeEdge(new[] { bottom[i], top[i] }, new LineSegment(bottom[i], top[i]), CurveTypeEnum.kLineSegmentCurve);
                }
                Link(fb, be); Link(ft, te);
                for (int i = 0; i < n; i++)
                {
                    Point a = bottom[i], b = bottom[(i + 1) % n];
                    var quad = new List<Point> { a, top[i], top[(i + 1) % n], b };
                    var f = PlaneFace(quad, Normal(quad).AsUnitVector());
                    Link(f, be[i], ve[(i + 1) % n], te[i], ve[i]);
                    faces.Add(f);
                }
            }
            var body = new SurfaceBody();
            body.Own(faces);
            return body;
        }

        /// <summary>A circle sampled into a closed outline.</summary>
        internal static Outline CircleOutline(Point c, Vector xAxis, Vector yAxis, double r)
        {
            var o = new Outline { Circle = new Circle(c, xAxis.CrossProduct(yAxis).AsUnitVector(), r) };
            for (int i = 0; i < CircleSegments; i++)
            {
                double a = 2 * Math.PI * i / CircleSegments;
                o.Pts.Add(c.Plus(xAxis, r * Math.Cos(a)).Plus(yAxis, r * Math.Sin(a)));
            }
            return o;
        }
    }
}
