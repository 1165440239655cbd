// Stand-in for the CAD host's files: parts and assemblies saved in the stand-in's own plain JSON
// format under the .ipt/.iam name — the document's internal name (it stays with the file),
// attribute sets, bodies (faces with their triangles and geometry, edges with their polylines),
// parameters, work features and components.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Inventor
{
    internal static class PartFile
    {
        static JsonArray Arr(IEnumerable<double> v) => new JsonArray(v.Select(x => (JsonNode)x).ToArray());
        static double[] Nums(JsonNode n) => n.AsArray().Select(x => x.GetValue<double>()).ToArray();
        static JsonArray P(Point p) => Arr(p.ToArray());
        static Point Pt(JsonNode n) { var a = Nums(n); return new Point(a[0], a[1], a[2]); }
        static UnitVector U(JsonNode n) { var a = Nums(n); return new UnitVector(a[0], a[1], a[2]); }
        static JsonArray V(Vector v) => Arr(new[] { v.X, v.Y, v.Z });

        static JsonArray Attrs(AttributeSets sets) => new JsonArray(sets.Sets.Select(s => (JsonNode)new JsonObject
        {
            ["name"] = s.Name, ["copy"] = s.CopyWithOwner,
            ["attrs"] = new JsonArray(s.Attributes.Select(a => (JsonNode)new JsonObject
            {
                ["name"] = a.Name, ["type"] = a.ValueType.ToString(),
                ["value"] = a.Value is string str ? str : a.Value is int i ? i : Convert.ToDouble(a.Value, CultureInfo.InvariantCulture),
            }).ToArray()),
        }).ToArray());

        static void ReadAttrs(JsonNode n, AttributeSets into)
        {
            foreach (var s in n?.AsArray() ?? new JsonArray())
            {
                var set = into.Add((string)s["name"], (bool)s["copy"]);
                foreach (var a in s["attrs"].AsArray())
                {
                    var t = (ValueTypeEnum)Enum.Parse(typeof(ValueTypeEnum), (string)a["type"]);
                    object v = t == ValueTypeEnum.kStringType ? (object)(string)a["value"]
                        : t == ValueTypeEnum.kDoubleType ? (object)a["value"].GetValue<double>() : a["value"].GetValue<int>();
                    set.Add((string)a["name"], t, v);
                }
            }
        }

        /// <summary>
        /// Only plane, cylinder, circle and line-segment geometry is written; any other kind is
        /// saved as null and reads back as null, whereas a file the host saves reopens with its
        /// exact geometry.
        /// </summary>
        static JsonNode Geom(object g) => g switch
        {
            Plane p => new JsonObject { ["plane"] = P(p.RootPoint), ["normal"] = V(p.Normal) },
            Cylinder c => new JsonObject { ["cylinder"] = P(c.BasePoint), ["axis"] = V(c.AxisVector), ["r"] = c.Radius },
            Circle c => new JsonObject { ["circle"] = P(c.Center), ["normal"] = V(c.Normal), ["r"] = c.Radius },
            LineSegment l => new JsonObject { ["line"] = P(l.StartPoint), ["end"] = P(l.EndPoint) },
            _ => null,
        };

        static object ReadGeom(JsonNode n) =>
            n == null ? null
            : n["plane"] != null ? new Plane(Pt(n["plane"]), U(n["normal"]))
            : n["cylinder"] != null ? new Cylinder(Pt(n["cylinder"]), U(n["axis"]), (double)n["r"])
            : n["circle"] != null ? new Circle(Pt(n["circle"]), U(n["normal"]), (double)n["r"])
            : (object)new LineSegment(Pt(n["line"]), Pt(n["end"]));

        static JsonObject Body(SurfaceBody b)
        {
            var edges = b.Faces.List.SelectMany(f => f.Edges.List).Distinct().ToList();
            return new JsonObject
            {
                ["name"] = b.Name, ["visible"] = b.Visible, ["attrs"] = Attrs(b.AttributeSets),
                ["edges"] = new JsonArray(edges.Select(e => (JsonNode)new JsonObject
                {
                    ["type"] = e.CurveType.ToString(), ["geom"] = Geom(e.Geometry), ["attrs"] = Attrs(e.AttributeSets),
                    ["pts"] = Arr(e.Pts.SelectMany(p => p.ToArray())),
                }).ToArray()),
                ["faces"] = new JsonArray(b.Faces.List.Select(f => (JsonNode)new JsonObject
                {
                    ["type"] = f.SurfaceType.ToString(), ["geom"] = Geom(f.Geometry), ["outward"] = f.Outward, ["attrs"] = Attrs(f.AttributeSets),
                    ["edges"] = new JsonArray(f.Edges.List.Select(e => (JsonNode)edges.IndexOf(e)).ToArray()),
                    ["tris"] = Arr(f.Tris.SelectMany(t => t.SelectMany(p => p.ToArray()))),
                }).ToArray()),
            };
        }

        static SurfaceBody ReadBody(JsonNode n, Vector offset)
        {
            Point Moved(double x, double y, double z) => new Point(x + offset.X, y + offset.Y, z + offset.Z);
            var edges = n["edges"].AsArray().Select(en =>
            {
                var a = Nums(en["pts"]); var pts = Enumerable.Range(0, a.Length / 3).Select(i => Moved(a[3 * i], a[3 * i + 1], a[3 * i + 2])).ToList();
                var type = (CurveTypeEnum)Enum.Parse(typeof(CurveTypeEnum), (string)en["type"]);
                var e = new Edge { Pts = pts, CurveType = type, Geometry = Shift(ReadGeom(en["geom"]), offset) };
                e.StartVertex = new Vertex(pts[0]); e.StopVertex = type == CurveTypeEnum.kCircleCurve ? e.StartVertex : new Vertex(pts[pts.Count - 1]);
                ReadAttrs(en["attrs"], e.AttributeSets);
                return e;
            }).ToList();
            var faces = n["faces"].AsArray().Select(fn =>
            {
                var f = new Face { SurfaceType = (SurfaceTypeEnum)Enum.Parse(typeof(SurfaceTypeEnum), (string)fn["type"]), Geometry = Shift(ReadGeom(fn["geom"]), offset), Outward = (bool)fn["outward"] };
                var a = Nums(fn["tris"]);
                for (int i = 0; i + 8 < a.Length; i += 9) f.Tris.Add(new[] { Moved(a[i], a[i + 1], a[i + 2]), Moved(a[i + 3], a[i + 4], a[i + 5]), Moved(a[i + 6], a[i + 7], a[i + 8]) });
                f.Edges = new Edges(fn["edges"].AsArray().Select(x => edges[x.GetValue<int>()]));
                foreach (var e in f.Edges.List) e.Owners.Add(f);
                ReadAttrs(fn["attrs"], f.AttributeSets);
                return f;
            }).ToList();
            var b = new SurfaceBody { Name = (string)n["name"], Visible = (bool)n["visible"] };
            b.Own(faces);
            ReadAttrs(n["attrs"], b.AttributeSets);
            return b;
        }

        static object Shift(object g, Vector o) => g switch
        {
            Plane p => new Plane(p.RootPoint.Plus(o), p.Normal),
            Cylinder c => new Cylinder(c.BasePoint.Plus(o), c.AxisVector, c.Radius),
            Circle c => new Circle(c.Center.Plus(o), c.Normal, c.Radius),
            LineSegment l => new LineSegment(l.StartPoint.Plus(o), l.EndPoint.Plus(o)),
            _ => g,
        };

        internal static void Save(_Document d, string path)
        {
            if (string.IsNullOrEmpty(path)) throw new InvalidOperationException("The document has no file name yet: use SaveAs.");
            var o = new JsonObject { ["kind"] = d is AssemblyDocument ? "assembly" : "part", ["id"] = d.InternalName, ["units"] = d.UnitsOfMeasure.LengthUnits.ToString(), ["attrs"] = Attrs(d.AttributeSets) };
            if (d is PartDocument p)
            {
                var def = p.ComponentDefinition;
                // Only the material's name is saved, and Load makes a new Material holding nothing
                // but that name, unlike the host, whose materials carry their own properties.
                o["material"] = def.Material?.Name;
                o["bodies"] = new JsonArray(def.SurfaceBodies.List.Select(b => (JsonNode)Body(b)).ToArray());
                o["params"] = new JsonArray(def.Parameters.List.Select(x => (JsonNode)new JsonObject { ["name"] = x.Name, ["units"] = x.Units, ["expr"] = x.Expression, ["user"] = x is UserParameter }).ToArray());
                o["planes"] = new JsonArray(def.WorkPlanes.List.Where(w => !w.IsCoordinateSystemElement).Select(w => (JsonNode)new JsonObject
                    { ["name"] = w.Name, ["root"] = P(w.Plane.RootPoint), ["normal"] = V(w.Plane.Normal), ["x"] = V(w.XAxis), ["y"] = V(w.YAxis) }).ToArray());
                o["axes"] = new JsonArray(def.WorkAxes.List.Where(w => !w.IsCoordinateSystemElement).Select(w => (JsonNode)new JsonObject
                    { ["name"] = w.Name, ["root"] = P(w.Line.RootPoint), ["dir"] = V(w.Line.Direction) }).ToArray());
            }
            else if (d is AssemblyDocument a)
                o["occurrences"] = new JsonArray(a.ComponentDefinition.Occurrences.List.Select(x => (JsonNode)new JsonObject
                    { ["name"] = x.Name, ["part"] = x.PartFile, ["offset"] = V(x.Offset) }).ToArray());
            var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            File.WriteAllText(path, o.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }

        internal static _Document Load(Application app, string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("No such file", path);
            var o = JsonNode.Parse(File.ReadAllText(path));
            _Document d;
            if ((string)o["kind"] == "assembly")
            {
                var a = new AssemblyDocument();
                foreach (var x in o["occurrences"].AsArray())
                {
                    var off = Nums(x["offset"]);
                    // Each component is placed by a plain offset, not by the full transformation
                    // the host gives an occurrence, so a rotated component cannot be written in
                    // this format.
                    a.ComponentDefinition.Occurrences.AddByFile((string)x["part"], off[0], off[1], off[2]).Name = (string)x["name"];
                }
                d = a;
            }
            else
            {
                var p = new PartDocument(); var def = p.ComponentDefinition;
                if (o["material"] != null) def.Material = new Material { Name = (string)o["material"] };
                foreach (var b in o["bodies"].AsArray()) def.AddBody(ReadBody(b, new Vector(0, 0, 0)));
                foreach (var x in o["params"].AsArray())
                {
                    Parameter prm = (bool)x["user"] ? new UserParameter() : (Parameter)new ModelParameter();
                    prm.Name = (string)x["name"]; prm.Units = (string)x["units"];
                    def.Parameters.Add(prm, (string)x["expr"]);
                }
                foreach (var x in o["planes"].AsArray())
                    def.WorkPlanes.List.Add(new WorkPlane { Name = (string)x["name"], Plane = new Plane(Pt(x["root"]), U(x["normal"])), XAxis = U(x["x"]), YAxis = U(x["y"]) });
                foreach (var x in o["axes"].AsArray())
                    def.WorkAxes.List.Add(new WorkAxis { Name = (string)x["name"], Line = new Line(Pt(x["root"]), U(x["dir"])) });
                d = p;
            }
            ReadAttrs(o["attrs"], d.AttributeSets);
            if (o["id"] != null) d.InternalName = (string)o["id"];
            d.UnitsOfMeasure.LengthUnits = (UnitsTypeEnum)Enum.Parse(typeof(UnitsTypeEnum), (string)o["units"]);
            d.App = app; d.FullFileName = System.IO.Path.GetFullPath(path); d.DisplayName = System.IO.Path.GetFileName(path); d.Dirty = false;
            app.Documents.OpenDocs.Add(d);
            return d;
        }

        internal static List<SurfaceBody> ReadBodies(string path, Vector offset)
        {
            var o = JsonNode.Parse(File.ReadAllText(path));
            return o["bodies"].AsArray().Select(b => ReadBody(b, offset)).ToList();
        }
    }
}
