// Stand-in for the CAD host's geometry: transient points and vectors, and faceted bodies whose
// faces are planes or cylinders, in centimetres. Faces keep their triangles; edges their polylines.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Inventor
{
    public partial class Point
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public Point(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double DistanceTo(Point p) => Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y) + (Z - p.Z) * (Z - p.Z));
        public Vector VectorTo(Point p) => new Vector(p.X - X, p.Y - Y, p.Z - Z);
        public Point Plus(Vector v, double s = 1) => new Point(X + s * v.X, Y + s * v.Y, Z + s * v.Z);
        public void TranslateBy(Vector v) { X += v.X; Y += v.Y; Z += v.Z; }
        public double[] ToArray() => new[] { X, Y, Z };
    }

    public partial class Point2d
    {
        public double X { get; set; }
        public double Y { get; set; }
        public Point2d(double x, double y) { X = x; Y = y; }
        public double DistanceTo(Point2d p) => Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y));
    }

    public partial class Vector
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public Vector(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DotProduct(Vector v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector CrossProduct(Vector v) => new Vector(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public UnitVector AsUnitVector() { double l = Length; return new UnitVector(X / l, Y / l, Z / l); }
        public Vector Scaled(double s) => new Vector(X * s, Y * s, Z * s);
    }

    public sealed partial class UnitVector : Vector
    {
        public UnitVector(double x, double y, double z) : base(x, y, z) { }
        public Vector AsVector() => new Vector(X, Y, Z);
    }

    public sealed partial class Box
    {
        public Point MinPoint { get; set; }
        public Point MaxPoint { get; set; }
        public Box(Point min, Point max) { MinPoint = min; MaxPoint = max; }
        public static Box Of(IEnumerable<Point> pts)
        {
            var l = pts.ToList();
            if (l.Count == 0) return new Box(new Point(0, 0, 0), new Point(0, 0, 0));
            return new Box(new Point(l.Min(p => p.X), l.Min(p => p.Y), l.Min(p => p.Z)), new Point(l.Max(p => p.X), l.Max(p => p.Y), l.Max(p => p.Z)));
        }
        public bool Contains(Point p) => p.X >= MinPoint.X && p.X <= MaxPoint.X && p.Y >= MinPoint.Y && p.Y <= MaxPoint.Y && p.Z >= MinPoint.Z && p.Z <= MaxPoint.Z;
    }

    public sealed partial class Plane
    {
        public Point RootPoint { get; set; }
        public UnitVector Normal { get; set; }
        public Plane(Point root, UnitVector normal) { RootPoint = root; Normal = normal; }
    }

    public sealed partial class Cylinder
    {
        public Point BasePoint { get; set; }
        public UnitVector AxisVector { get; set; }
        public double Radius { get; set; }
        public Cylinder(Point basePoint, UnitVector axis, double radius) { BasePoint = basePoint; AxisVector = axis; Radius = radius; }
    }

    public sealed partial class LineSegment
    {
        public Point StartPoint { get; set; }
        public Point EndPoint { get; set; }
        public LineSegment(Point a, Point b) { StartPoint = a; EndPoint = b; }
        public UnitVector Direction => StartPoint.VectorTo(EndPoint).AsUnitVector();
    }

    public sealed partial class Line
    {
        public Point RootPoint { get; set; }
        public UnitVector Direction { get; set; }
        public Line(Point root, UnitVector dir) { RootPoint = root; Direction = dir; }
    }

    public sealed partial class Circle
    {
        public Point Center { get; set; }
        public UnitVector Normal { get; set; }
        public double Radius { get; set; }
        public Circle(Point c, UnitVector n, double r) { Center = c; Normal = n; Radius = r; }
    }

    public sealed partial class RgbColor
    {
        public byte Red { get; set; }
        public byte Green { get; set; }
        public byte Blue { get; set; }
        public double Opacity { get; set; } = 1;
        public RgbColor(byte r, byte g, byte b) { Red = r; Green = g; Blue = b; }
    }

    public sealed partial class TransientGeometry
    {
        public Point CreatePoint(double x = 0, double y = 0, double z = 0) => new Point(x, y, z);
        public Point2d CreatePoint2d(double x = 0, double y = 0) => new Point2d(x, y);
        public Vector CreateVector(double x = 0, double y = 0, double z = 0) => new Vector(x, y, z);
        public UnitVector CreateUnitVector(double x = 0, double y = 0, double z = 1) => new Vector(x, y, z).AsUnitVector();
    }

    public sealed partial class TransientObjects
    {
        public RgbColor CreateColor(byte red, byte green, byte blue, double opacity = 1) => new RgbColor(red, green, blue) { Opacity = opacity };
        public ObjectCollection CreateObjectCollection(object seed = null) { var c = new ObjectCollection(); if (seed != null) c.Add(seed); return c; }
        public NameValueMap CreateNameValueMap() => new NameValueMap();
    }
}
