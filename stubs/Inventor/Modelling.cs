// Stand-in for the CAD host's modelling: work features, planar sketches (points, lines, arcs,
// circles, profiles) and the extrude, revolve and sweep features the add-in calls, building
// faceted bodies through Solid. A join keeps both pieces' faces in one body. Centimetres.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Inventor
{

    public sealed partial class WorkPlane
    {
        public string Name { get; set; }
        public bool Visible { get; set; } = true;
        public bool IsCoordinateSystemElement { get; internal set; }
        public Plane Plane { get; internal set; }
        /// <summary>The sketch axes on this plane (model space).</summary>
        internal Vector XAxis, YAxis;
    }

    public sealed partial class WorkAxis
    {
        public string Name { get; set; }
        public bool Visible { get; set; } = true;
        public bool IsCoordinateSystemElement { get; internal set; }
        public Line Line { get; internal set; }
    }

    public sealed partial class WorkPoint
    {
        public string Name { get; set; }
        public Point Point { get; internal set; }
    }

    public sealed partial class WorkPlanes : Items<WorkPlane>
    {
        internal WorkPlanes(PartComponentDefinition def)
        {
            List.Add(new WorkPlane { Name = "YZ Plane", IsCoordinateSystemElement = true, Plane = new Plane(new Point(0, 0, 0), new UnitVector(1, 0, 0)), XAxis = new Vector(0, 1, 0), YAxis = new Vector(0, 0, 1) });
            List.Add(new WorkPlane { Name = "XZ Plane", IsCoordinateSystemElement = true, Plane = new Plane(new Point(0, 0, 0), new UnitVector(0, 1, 0)), XAxis = new Vector(0, 0, 1), YAxis = new Vector(1, 0, 0) });
            List.Add(new WorkPlane { Name = "XY Plane", IsCoordinateSystemElement = true, Plane = new Plane(new Point(0, 0, 0), new UnitVector(0, 0, 1)), XAxis = new Vector(1, 0, 0), YAxis = new Vector(0, 1, 0) });
        }
        public WorkPlane this[string name] => List.First(w => w.Name == name);

        public WorkPlane AddByPlaneAndOffset(object plane, object offset, bool construction = false)
        {
            // The plane must be a WorkPlane here, and the offset must be a number or a numeric
            // string in centimetres. Inventor also takes a planar face and a unit expression. The
            // construction flag is ignored, so the new plane is always visible and listed like any
            // other.
            var b = (WorkPlane)plane; double d = Convert.ToDouble(offset);
            var w = new WorkPlane {
                Plane = new Plane(b.Plane.RootPoint.Plus(b.Plane.Normal, d), b.Plane.Normal), XAxis = b.XAxis, YAxis = b.YAxis };
            w.Name = "Work Plane" + (List.Count(x => !x.IsCoordinateSystemElement) + 1);
            List.Add(w);
            return w;
        }
    }

    public sealed partial class WorkAxes : Items<WorkAxis>
    {
        internal WorkAxes(PartComponentDefinition def)
        {
            List.Add(new WorkAxis { Name = "X Axis", IsCoordinateSystemElement = true, Line = new Line(new Point(0, 0, 0), new UnitVector(1, 0, 0)) });
            List.Add(new WorkAxis { Name = "Y Axis", IsCoordinateSystemElement = true, Line = new Line(new Point(0, 0, 0), new UnitVector(0, 1, 0)) });
            List.Add(new WorkAxis { Name = "Z Axis", IsCoordinateSystemElement = true, Line = new Line(new Point(0, 0, 0), new UnitVector(0, 0, 1)) });
        }
        public WorkAxis this[string name] => List.First(w => w.Name == name);
    }

    public sealed partial class WorkPoints : Items<WorkPoint> { }

    public sealed partial class PlanarSketches : Items<PlanarSketch>
    {
        private readonly PartComponentDefinition def;
        internal PlanarSketches(PartComponentDefinition def) { this.def = def; }
        public PlanarSketch Add(object plane, bool useFaceEdges = false)
        {
            // The plane must be a WorkPlane here, and useFaceEdges is ignored. Inventor also
            // accepts a planar face and can project that face's edges into the new sketch.
            var s = new PlanarSketch((WorkPlane)plane) { Name = "Sketch" + (List.Count + 1) };
            List.Add(s);
            return s;
        }
    }

    public sealed partial class SketchPoint
    {
        internal PlanarSketch Sketch;
        public Point2d Geometry { get; internal set; }
        internal Point Model => Sketch.SketchToModel(Geometry);
    }

    /// <summary>A sketch curve: a line, an arc (centre, sense) or a full circle.</summary>
    public partial class SketchEntity
    {
        internal PlanarSketch Sketch;
        public SketchPoint StartSketchPoint { get; internal set; }
        public SketchPoint EndSketchPoint { get; internal set; }
        internal Point2d Center; internal double Radius; internal bool CounterClockwise;
        public void Delete() => Sketch.Curves.Remove(this);
    }

    public sealed partial class SketchLine : SketchEntity { }
    public sealed partial class SketchArc : SketchEntity { }
    public sealed partial class SketchCircle : SketchEntity { }

    public sealed partial class PlanarSketch
    {
        internal readonly WorkPlane Plane;
        internal readonly List<SketchEntity> Curves = new List<SketchEntity>();
        public string Name { get; set; }
        public bool Visible { get; set; } = true;
        internal PlanarSketch(WorkPlane plane) { Plane = plane; }
        public SketchPoints SketchPoints => new SketchPoints(this);
        public SketchLines SketchLines => new SketchLines(this);
        public SketchCircles SketchCircles => new SketchCircles(this);
        public SketchArcs SketchArcs => new SketchArcs(this);
        public Profiles Profiles => new Profiles(this);
        /// <summary>
        /// Does nothing in this stub, whereas in Inventor it ends the sketch's edit mode.
        /// </summary>
        public void ExitEdit() { }

        public Point2d ModelToSketchSpace(Point p)
        {
            var d = Plane.Plane.RootPoint.VectorTo(p);
            return new Point2d(d.DotProduct(Plane.XAxis), d.DotProduct(Plane.YAxis));
        }
        internal Point SketchToModel(Point2d p) => Plane.Plane.RootPoint.Plus(Plane.XAxis, p.X).Plus(Plane.YAxis, p.Y);
        internal SketchPoint Pt(object p) => p as SketchPoint ?? new SketchPoint { Sketch = this, Geometry = (Point2d)p };
        internal T Add<T>(T e) where T : SketchEntity { e.Sketch = this; Curves.Add(e); return e; }
    }

    public sealed partial class SketchPoints
    {
        private readonly PlanarSketch s;
        internal SketchPoints(PlanarSketch s) { this.s = s; }
        /// <summary>
        /// The point is returned but never stored in the sketch, and holeCenter is ignored.
        /// Inventor adds the point to the sketch's SketchPoints.
        /// </summary>
        public SketchPoint Add(Point2d p, bool holeCenter = false) => new SketchPoint { Sketch = s, Geometry = p };
    }

    public sealed partial class SketchLines
    {
        private readonly PlanarSketch s;
        internal SketchLines(PlanarSketch s) { this.s = s; }
        public SketchLine AddByTwoPoints(object a, object b) => s.Add(new SketchLine { StartSketchPoint = s.Pt(a), EndSketchPoint = s.Pt(b) });
        public SketchEntitiesEnumerator AddAsTwoPointRectangle(object a, object b)
        {
            Point2d p = s.Pt(a).Geometry, q = s.Pt(b).Geometry;
            var c = new[] { p, new Point2d(q.X, p.Y), q, new Point2d(p.X, q.Y) }.Select(x => new SketchPoint { Sketch = s, Geometry = x }).ToArray();
            return new SketchEntitiesEnumerator(Enumerable.Range(0, 4).Select(i => (object)AddByTwoPoints(c[i], c[(i + 1) % 4])));
        }
    }

    public sealed partial class SketchEntitiesEnumerator : Items<object>
    {
        internal SketchEntitiesEnumerator(IEnumerable<object> items) : base(items) { }
    }

    public sealed partial class SketchCircles
    {
        private readonly PlanarSketch s;
        internal SketchCircles(PlanarSketch s) { this.s = s; }
        public SketchCircle AddByCenterRadius(object center, double radius) => s.Add(new SketchCircle { Center = s.Pt(center).Geometry, Radius = radius });
    }

    public sealed partial class SketchArcs
    {
        private readonly PlanarSketch s;
        internal SketchArcs(PlanarSketch s) { this.s = s; }
        /// <summary>An arc about the centre from the start point to the end point's angle.</summary>
        public SketchArc AddByCenterStartEndPoint(object center, object start, object end, bool counterClockwise = true)
        {
            var c = s.Pt(center).Geometry; var a = s.Pt(start); var e = s.Pt(end).Geometry;
            double r = c.DistanceTo(a.Geometry), ang = Math.Atan2(e.Y - c.Y, e.X - c.X);
            var endPt = new SketchPoint { Sketch = s, Geometry = new Point2d(c.X + r * Math.Cos(ang), c.Y + r * Math.Sin(ang)) };
            return s.Add(new SketchArc { Center = c, Radius = r, CounterClockwise = counterClockwise, StartSketchPoint = a, EndSketchPoint = endPt });
        }
    }

    /// <summary>The closed loops of a sketch: each circle, and each chain of lines that closes.</summary>
    public sealed partial class Profile
    {
        internal readonly List<Solid.Outline> Loops = new List<Solid.Outline>();
        internal PlanarSketch Sketch;
    }

    public sealed partial class Profiles
    {
        private readonly PlanarSketch s;
        internal Profiles(PlanarSketch s) { this.s = s; }
        public Profile AddForSolid(bool combine = true, object curves = null, object reserved = null)
        {
            // The combine, curves and reserved arguments are ignored, and arcs take no part in any
            // loop. Each closed loop stays a separate outline, so a loop inside another gives its
            // own solid rather than the hole that Inventor's combined profile would make.
            var p = new Profile { Sketch = s };
            foreach (var c in s.Curves.OfType<SketchCircle>())
                p.Loops.Add(Solid.CircleOutline(s.SketchToModel(c.Center), s.Plane.XAxis, s.Plane.YAxis, c.Radius));
            var lines = s.Curves.OfType<SketchLine>().ToList();
            while (lines.Count > 0)
            {
                var loop = new List<Point2d> { lines[0].StartSketchPoint.Geometry };
                var at = lines[0].EndSketchPoint.Geometry; lines.RemoveAt(0);
                while (at.DistanceTo(loop[0]) > 1e-9)
                {
                    loop.Add(at);
                    int i = lines.FindIndex(l => l.StartSketchPoint.Geometry.DistanceTo(at) < 1e-9 || l.EndSketchPoint.Geometry.DistanceTo(at) < 1e-9);
                    if (i < 0) { loop = null; break; }
                    var l2 = lines[i]; lines.RemoveAt(i);
                    at = l2.StartSketchPoint.Geometry.DistanceTo(at) < 1e-9 ? l2.EndSketchPoint.Geometry : l2.StartSketchPoint.Geometry;
                }
                if (loop != null && loop.Count >= 3) p.Loops.Add(new Solid.Outline { Pts = loop.Select(s.SketchToModel).ToList() });
            }
            if (p.Loops.Count == 0) throw new InvalidOperationException("The sketch has no closed profile.");
            return p;
        }
    }

    public sealed partial class Sketch3D
    {
        /// <summary>
        /// Does nothing in this stub, whereas in Inventor it ends the 3D sketch's edit mode.
        /// </summary>
        public void ExitEdit() { }
    }

    public sealed partial class SketchPath
    {
        internal readonly List<SketchEntity> Curves = new List<SketchEntity>();
    }

    public sealed partial class PartFeature
    {
        internal PartFeatures Owner; internal List<SurfaceBody> Made = new List<SurfaceBody>(); internal SurfaceBody JoinedTo; internal List<Face> JoinedFaces;
        public string Name { get; internal set; }
        /// <summary>Takes the feature's bodies (or joined faces) out of the part again.</summary>
        public void Delete()
        {
            foreach (var b in Made) Owner.Def.SurfaceBodies.Remove(b);
            if (JoinedTo != null) JoinedTo.Own(JoinedTo.Faces.List.Except(JoinedFaces));
        }
    }

    public sealed partial class ExtrudeDefinition
    {
        internal Profile Profile; internal PartFeatureOperationEnum Operation; internal double Distance; internal PartFeatureExtentDirectionEnum Direction;
        public void SetDistanceExtent(object distance, PartFeatureExtentDirectionEnum direction) { Distance = Convert.ToDouble(distance); Direction = direction; }
    }

    public sealed partial class SweepDefinition
    {
        internal Profile Profile; internal SketchPath Path; internal PartFeatureOperationEnum Operation;
    }

    public sealed partial class PartFeatures
    {
        internal readonly PartComponentDefinition Def;
        internal PartFeatures(PartComponentDefinition def) { Def = def; }
        public ExtrudeFeatures ExtrudeFeatures => new ExtrudeFeatures(this);
        public RevolveFeatures RevolveFeatures => new RevolveFeatures(this);
        public SweepFeatures SweepFeatures => new SweepFeatures(this);

        /// <summary>The sketch curves joined end to end, starting from the given one.</summary>
        public SketchPath CreatePath(object start)
        {
            var first = (SketchEntity)start; var pool = first.Sketch.Curves.Where(c => c != first && !(c is SketchCircle)).ToList();
            var path = new SketchPath(); path.Curves.Add(first);
            var at = first.EndSketchPoint.Geometry;
            for (int i; (i = pool.FindIndex(c => c.StartSketchPoint.Geometry.DistanceTo(at) < 1e-6 || c.EndSketchPoint.Geometry.DistanceTo(at) < 1e-6)) >= 0;)
            {
                var c = pool[i]; pool.RemoveAt(i); path.Curves.Add(c);
                at = c.StartSketchPoint.Geometry.DistanceTo(at) < 1e-6 ? c.EndSketchPoint.Geometry : c.StartSketchPoint.Geometry;
            }
            return path;
        }

        internal PartFeature Finish(IEnumerable<SurfaceBody> bodies, PartFeatureOperationEnum op, string name)
        {
            var f = new PartFeature { Owner = this, Name = name };
            foreach (var b in bodies)
            {
                // Only a join into an existing body is merged, and that merge just pools the faces
                // with no boolean. Every other operation, cut and intersect included, adds the
                // piece as a new body, where Inventor would remove or intersect material.
                if (op == PartFeatureOperationEnum.kJoinOperation && Def.SurfaceBodies.Count > 0)
                {
                    var into = Def.SurfaceBodies[1];
                    f.JoinedTo = into; f.JoinedFaces = b.Faces.List.ToList();
                    into.Own(into.Faces.List.Concat(b.Faces.List));
                }
                else f.Made.Add(Def.AddBody(b));
            }
            return f;
        }
    }

    public sealed partial class ExtrudeFeatures
    {
        private readonly PartFeatures f;
        internal ExtrudeFeatures(PartFeatures f) { this.f = f; }
        public ExtrudeDefinition CreateExtrudeDefinition(Profile profile, PartFeatureOperationEnum operation) => new ExtrudeDefinition { Profile = profile, Operation = operation };
        public PartFeature Add(ExtrudeDefinition d)
        {
            var n = d.Profile.Sketch.Plane.Plane.Normal;
            // Every direction other than negative, kSymmetricExtentDirection included, extrudes
            // the full distance along the normal here. Inventor splits a symmetric extent half to
            // each side of the sketch plane.
            var by = n.Scaled(d.Direction == PartFeatureExtentDirectionEnum.kNegativeExtentDirection ? -d.Distance : d.Distance);
            return f.Finish(d.Profile.Loops.Select(l => Solid.Prism(l, by)).ToList(), d.Operation, "Extrusion");
        }
    }

    public sealed partial class RevolveFeatures
    {
        private readonly PartFeatures f;
        internal RevolveFeatures(PartFeatures f) { this.f = f; }
        public PartFeature AddFull(Profile profile, object axis, PartFeatureOperationEnum operation)
        {
            // The axis must be a WorkAxis or a Line here, so a sketch line fails with an invalid
            // cast, though Inventor accepts one as the revolve axis.
            var line = axis is WorkAxis wa ? wa.Line : (Line)axis;
            return f.Finish(profile.Loops.Select(l => Solid.Revolve(l.Pts, line)).ToList(), operation, "Revolution");
        }
    }

    public sealed partial class SweepFeatures
    {
        private readonly PartFeatures f;
        internal SweepFeatures(PartFeatures f) { this.f = f; }
        public SweepDefinition CreateSweepDefinition(SweepTypeEnum type, Profile profile, SketchPath path, PartFeatureOperationEnum operation) =>
            new SweepDefinition { Profile = profile, Path = path, Operation = operation };
        public PartFeature Add(SweepDefinition d) =>
            f.Finish(d.Profile.Loops.Select(l => Solid.Sweep(l, d.Path)).ToList(), d.Operation, "Sweep");
    }
}
