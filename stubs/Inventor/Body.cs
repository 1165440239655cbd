// Stand-in for the CAD host's B-rep: bodies of plane and cylinder faces kept as triangles, their
// edges as polylines (centimetres). Enough for areas, boxes, facets, strokes and picking.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Inventor
{
    public sealed partial class SurfaceBodies : Items<SurfaceBody>
    {
        internal void Add(SurfaceBody b) => List.Add(b);
        internal void Remove(SurfaceBody b) => List.Remove(b);
    }

    public sealed partial class Faces : Items<Face>
    {
        public Faces() { }
        public Faces(IEnumerable<Face> f) : base(f) { }
    }

    public sealed partial class Edges : Items<Edge>
    {
        public Edges() { }
        public Edges(IEnumerable<Edge> e) : base(e) { }
    }

    public sealed partial class Vertices : Items<Vertex>
    {
        public Vertices(IEnumerable<Vertex> v) : base(v) { }
    }

    public sealed partial class EdgeLoops : Items<EdgeLoop>
    {
        public EdgeLoops(IEnumerable<EdgeLoop> l) : base(l) { }
    }

    public sealed partial class EdgeLoop
    {
        public Edges Edges { get; internal set; }
        public bool IsOuterEdgeLoop { get; internal set; } = true;
        public Face Parent { get; internal set; }
    }

    public sealed partial class Vertex
    {
        public Point Point { get; internal set; }
        internal Vertex(Point p) { Point = p; }
    }

    public sealed partial class SurfaceBody
    {
        private static int nextKey = 1;
        public string Name { get; set; }
        public bool Visible { get; set; } = true;
        public bool IsSolid { get; internal set; } = true;
        public int TransientKey { get; } = nextKey++;
        public object Parent { get; internal set; }
        public AttributeSets AttributeSets { get; }
        public Faces Faces { get; internal set; } = new Faces();
        public SurfaceBody() { AttributeSets = new AttributeSets(this); }

        public Edges Edges => new Edges(Faces.List.SelectMany(f => f.Edges.List).Distinct());
        public Vertices Vertices => new Vertices(Edges.List.SelectMany(e => new[] { e.StartVertex, e.StopVertex }).Where(v => v != null).Distinct());
        public Box RangeBox => Box.Of(Faces.List.SelectMany(f => f.Points));

        /// <summary>Volume from the closed triangle shell (divergence theorem), cm³.</summary>
        public Indexer<double, double> Volume => new Indexer<double, double>(get_Volume);
        public double get_Volume(double tolerance) => Math.Abs(Faces.List.Sum(f => f.Triangles().Sum(t =>
            (t[0].X * (t[1].Y * t[2].Z - t[2].Y * t[1].Z) - t[1].X * (t[0].Y * t[2].Z - t[2].Y * t[0].Z) + t[2].X * (t[0].Y * t[1].Z - t[1].Y * t[0].Z)) / 6)));

        internal void Own(IEnumerable<Face> faces)
        {
            Faces = new Faces(faces);
            foreach (var f in Faces.List) f.Parent = this;
        }
    }

    public sealed partial class Face
    {
        private static int nextKey = 1;
        /// <summary>Triangles as corner points (cm), and the outward-facing geometry.</summary>
        internal readonly List<Point[]> Tris = new List<Point[]>();
        public object Geometry { get; internal set; }
        public SurfaceTypeEnum SurfaceType { get; internal set; }
        public SurfaceBody Parent { get; internal set; }
        public int TransientKey { get; } = nextKey++;
        public string InternalName => "F" + TransientKey;
        public AttributeSets AttributeSets { get; }
        public Edges Edges { get; internal set; } = new Edges();
        /// <summary>The face's edges chained into closed loops; the widest is the outer one.</summary>
        public EdgeLoops EdgeLoops
        {
            get
            {
                var left = Edges.List.ToList(); var loops = new List<List<Edge>>();
                while (left.Count > 0)
                {
                    var loop = new List<Edge> { left[0] }; left.RemoveAt(0);
                    for (int i; (i = left.FindIndex(e => loop.Any(l => Touch(l, e)))) >= 0; left.RemoveAt(i)) loop.Add(left[i]);
                    loops.Add(loop);
                }
                double Size(List<Edge> l) { var b = Box.Of(l.SelectMany(e => e.Pts)); return b.MinPoint.DistanceTo(b.MaxPoint); }
                // The outer loop is picked by the diagonal of each loop's bounding box, whereas
                // the real property reports it from the face's topology.
                var outer = loops.OrderByDescending(Size).First();
                return new EdgeLoops(loops.Select(l => new EdgeLoop { Edges = new Edges(l), Parent = this, IsOuterEdgeLoop = l == outer }));
            }
        }
        static bool Touch(Edge a, Edge b) =>
            new[] { a.Pts[0], a.Pts[a.Pts.Count - 1] }.Any(p => new[] { b.Pts[0], b.Pts[b.Pts.Count - 1] }.Any(q => p.DistanceTo(q) < 1e-7));
        public SurfaceEvaluator Evaluator => new SurfaceEvaluator(this);
        public Face() { AttributeSets = new AttributeSets(this); }

        internal bool Outward = true;
        internal IEnumerable<Point> Points => Tris.SelectMany(t => t);
        internal IEnumerable<Point[]> Triangles() => Tris;
        public Point PointOnFace
        {
            get { var t = Tris[0]; return new Point((t[0].X + t[1].X + t[2].X) / 3, (t[0].Y + t[1].Y + t[2].Y) / 3, (t[0].Z + t[1].Z + t[2].Z) / 3); }
        }
        /// <summary>
        /// Always empty in this stub, whereas the real property returns the faces joined to this
        /// one along tangent edges.
        /// </summary>
        public Faces TangentiallyConnectedFaces => new Faces();

        /// <summary>Triangles with 1-based indices; coordinates in cm.</summary>
        public void CalculateFacets(double tolerance, out int vertexCount, out int facetCount, out double[] vertexCoordinates, out double[] normalVectors, out int[] vertexIndices)
        {
            // The tolerance is ignored and no vertex is shared. Each triangle adds its own three
            // corners with its flat facet normal, so vertexCount is always three times facetCount.
            // The real call shares vertices and gives surface normals.
            var coords = new List<double>(); var normals = new List<double>(); var idx = new List<int>();
            foreach (var t in Tris)
            {
                var n = t[0].VectorTo(t[1]).CrossProduct(t[0].VectorTo(t[2])).AsUnitVector();
                foreach (var p in t) { coords.AddRange(p.ToArray()); normals.AddRange(new[] { n.X, n.Y, n.Z }); idx.Add(idx.Count + 1); }
            }
            vertexCount = coords.Count / 3; facetCount = Tris.Count;
            vertexCoordinates = coords.ToArray(); normalVectors = normals.ToArray(); vertexIndices = idx.ToArray();
        }

        internal double Area => Tris.Sum(t => t[0].VectorTo(t[1]).CrossProduct(t[0].VectorTo(t[2])).Length / 2);
    }

    public sealed partial class SurfaceEvaluator
    {
        private readonly Face face;
        internal SurfaceEvaluator(Face f) { face = f; }
        public double Area => face.Area;
        public Box RangeBox => Box.Of(face.Points);

        /// <summary>The outward normal at each point (x, y, z triples), as the face's geometry gives it.</summary>
        public void GetNormalAtPoint(ref double[] points, ref double[] normals)
        {
            normals = new double[points.Length];
            for (int i = 0; i + 2 < points.Length; i += 3)
            {
                var n = NormalAt(new Point(points[i], points[i + 1], points[i + 2]));
                normals[i] = n.X; normals[i + 1] = n.Y; normals[i + 2] = n.Z;
            }
        }

        internal UnitVector NormalAt(Point p)
        {
            if (face.Geometry is Plane pl) return pl.Normal;
            var c = (Cylinder)face.Geometry;
            var d = c.BasePoint.VectorTo(p);
            var along = c.AxisVector.Scaled(d.DotProduct(c.AxisVector));
            var r = new Vector(d.X - along.X, d.Y - along.Y, d.Z - along.Z).AsUnitVector();
            return face.Outward ? r : new UnitVector(-r.X, -r.Y, -r.Z);
        }
    }

    public sealed partial class Edge
    {
        private static int nextKey = 1;
        /// <summary>The edge's polyline (cm), closed for a full circle.</summary>
        internal List<Point> Pts = new List<Point>();
        public object Geometry { get; internal set; }
        public CurveTypeEnum CurveType { get; internal set; }
        public CurveTypeEnum GeometryType => CurveType;
        public Vertex StartVertex { get; internal set; }
        public Vertex StopVertex { get; internal set; }
        public int TransientKey { get; } = nextKey++;
        public AttributeSets AttributeSets { get; }
        internal readonly List<Face> Owners = new List<Face>();
        public Faces Faces => new Faces(Owners);
        public SurfaceBody Parent => Owners.FirstOrDefault()?.Parent;
        public CurveEvaluator Evaluator => new CurveEvaluator(this);
        public Edge() { AttributeSets = new AttributeSets(this); }
    }

    public sealed partial class CurveEvaluator
    {
        private readonly Edge edge;
        internal CurveEvaluator(Edge e) { edge = e; }
        public Box RangeBox => Box.Of(edge.Pts);

        /// <summary>The parameter runs from 0 to the number of polyline segments.</summary>
        public void GetParamExtents(out double from, out double to) { from = 0; to = edge.Pts.Count - 1; }

        public void GetLengthAtParam(double from, double to, out double length)
        {
            length = 0;
            // Parameters are rounded outward to whole segments, so from 0.5 to 1.5 sums segments 0
            // and 1 in full. The real evaluator measures along the curve between the exact
            // parameters.
            for (int i = (int)Math.Floor(from); i < (int)Math.Ceiling(to) && i + 1 < edge.Pts.Count; i++) length += edge.Pts[i].DistanceTo(edge.Pts[i + 1]);
        }
    }
}
