// Stand-in for the solver engine and its job watcher: the job's geometry as the add-in exported it
// (geom/*.stl in metres, duct.json / ports.json / geometry.json / study.json), read into patches,
// openings and bodies, with the areas, volumes and sections the stand-in's numbers come from.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Calsavel.Engine;

struct V
{
    public double X, Y, Z;
    public V(double x, double y, double z) { X = x; Y = y; Z = z; }
    public static V operator +(V a, V b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static V operator -(V a, V b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static V operator -(V a) => new(-a.X, -a.Y, -a.Z);
    public static V operator *(V a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public static double Dot(V a, V b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static V Cross(V a, V b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public double Len => Math.Sqrt(Dot(this, this));
    public V Unit => Len > 1e-300 ? this * (1 / Len) : new V(1, 0, 0);
    public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;
    public double[] Arr => new[] { Json.R(X), Json.R(Y), Json.R(Z) };
    public static V Of(double[] a) => a == null || a.Length < 3 ? new V() : new V(a[0], a[1], a[2]);
    /// <summary>"+X", "-Z" …: a unit axis; anything else is +X.</summary>
    public static V Axis(string s)
    {
        s = (s ?? "+X").Trim().ToUpperInvariant();
        double g = s.StartsWith("-") ? -1 : 1;
        char c = s.Length > 0 ? s[s.Length - 1] : 'X';
        return c == 'Y' ? new V(0, g, 0) : c == 'Z' ? new V(0, 0, g) : new V(g, 0, 0);
    }
}

sealed class Tri
{
    public V A, B, C;
    public V Cross => V.Cross(B - A, C - A);
    public double Area => Cross.Len / 2;
    public V N => Cross.Unit;
    public V Mid => (A + B + C) * (1.0 / 3);
}

sealed class Patch
{
    public string Name, File;
    public List<Tri> Tris = new();
    public double Area => Tris.Sum(t => t.Area);
    public V Centre { get { double a = Area; return a <= 0 ? new V() : Tris.Aggregate(new V(), (s, t) => s + t.Mid * t.Area) * (1 / a); } }
    /// <summary>The mean of the triangles' normals, area-weighted: outward for a body's own faces.</summary>
    public V Normal => Tris.Aggregate(new V(), (s, t) => s + t.Cross * 0.5).Unit;
}

sealed class Port
{
    public string Name, Label, Role;
    public double Area, Speed, PressurePa, D;
    public V Centre, Out;     // Out: the normal pointing out of the flow region
}

sealed class Box3
{
    public V Lo = new(1e300, 1e300, 1e300), Hi = new(-1e300, -1e300, -1e300);
    public void Add(V p) { Lo = new V(Math.Min(Lo.X, p.X), Math.Min(Lo.Y, p.Y), Math.Min(Lo.Z, p.Z)); Hi = new V(Math.Max(Hi.X, p.X), Math.Max(Hi.Y, p.Y), Math.Max(Hi.Z, p.Z)); }
    public void Add(IEnumerable<Tri> ts) { foreach (var t in ts) { Add(t.A); Add(t.B); Add(t.C); } }
    public V Size => Hi - Lo;
    public V Mid => (Lo + Hi) * 0.5;
    public bool Empty => Hi.X < Lo.X;
}

/// <summary>A job's flow problem: what the flow runs through, what stands in it, where it comes in and
/// goes out, with the medium and the speed from job.json.</summary>
sealed class Model
{
    public string Kind;                       // wind | duct | box
    public List<Patch> Boundary = new();      // the flow region's own faces (duct, box)
    public List<Patch> Bodies = new();        // what stands in the flow (wind: the object, box: solids)
    public List<Port> Ports = new();
    public V Flow = new(1, 0, 0);             // the direction the flow comes from upstream, going downstream
    public double U, Rho = 1.2, Nu = 1.5e-5, POut, Cell, TempC = 20;
    public string Medium = "Air", Up = "+Z";
    public bool Thermal, Ground, Transient;
    public double EndTime;
    public int Iterations;
    public Box3 Domain = new();
    public double FluidVolume;
    public Func<V, V> ToModel = p => p;       // wind: from the wind frame back to the part's axes

    public IEnumerable<Tri> All => Boundary.Concat(Bodies).SelectMany(p => p.Tris);
    public IEnumerable<Port> Inlets => Ports.Where(p => p.Role == "inlet");
    public IEnumerable<Port> Outlets => Ports.Where(p => p.Role != "inlet");

    /// <summary>The engine's own arguments (job.json "args": "--U 5 --rho 1.2 …").</summary>
    public static Dictionary<string, string> Args(string args)
    {
        var d = new Dictionary<string, string>();
        var w = (args ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < w.Length; i++)
            if (w[i].StartsWith("--"))
            {
                var vals = new List<string>();
                while (i + 1 < w.Length && !w[i + 1].StartsWith("--")) vals.Add(w[++i]);
                d[w[i - vals.Count].Substring(2)] = string.Join(" ", vals);
            }
        return d;
    }

    static double? Arg(Dictionary<string, string> a, string k) =>
        a.TryGetValue(k, out var s) && double.TryParse(s.Split(' ')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    public static Model Load(string job, JsonNode j)
    {
        string geom = Path.Combine(job, "geom");
        if (!Directory.Exists(geom) || !Directory.GetFiles(geom, "*.stl").Any())
            throw new JobFailure("the job has no geometry: geom/*.stl is missing", "no STL in " + geom,
                "make the job again from the add-in (the geometry export did not finish)");
        var a = Args(Json.Str(j, "args"));
        var m = new Model { Kind = Json.Str(j, "runType") ?? "box" };
        var med = j?["medium"];
        m.Rho = Arg(a, "rho") ?? Json.Num(med, "density_kg_m3") ?? 1.2;
        m.Nu = Arg(a, "nu") ?? Json.Num(med, "nu") ?? 1.5e-5;
        m.TempC = Json.Num(med, "tempC") ?? 20;
        m.Medium = Json.Str(med, "fluid") ?? Json.Str(med, "name") ?? "Air";
        m.U = Arg(a, "U") ?? Json.Num(j, "inlet_m_s") ?? 0;
        m.POut = (Arg(a, "p-out") ?? 0) * m.Rho;               // the args carry it kinematic (p/ρ)
        m.Cell = Arg(a, "cell") ?? Json.Num(j?["estimate"], "level") ?? 0;
        var num = j?["numerics"];
        m.Transient = a.ContainsKey("transient") || Json.Bool(num, "transient");
        m.EndTime = Arg(a, "end-time") ?? Json.Num(num, "endTimeS") ?? 1;
        m.Iterations = (int)(Arg(a, "iters") ?? Json.Num(num, "iterations") ?? 1000);
        m.Thermal = j?["thermal"] is JsonObject || a.ContainsKey("temp-ref");
        m.Up = Json.Str(j, "gravityAxis") ?? "+Z";

        if (m.Kind == "wind")
        {
            m.Bodies.AddRange(Stl.Read(Path.Combine(geom, "object.stl")).Select(p => { p.Name = "object"; return p; }));
            var w = j?["wind"];
            m.U = Arg(a, "U") ?? Json.Num(w, "speedMs") ?? m.U;
            m.Ground = !a.ContainsKey("free") && (a.ContainsKey("z0") || Json.Bool(w, "ground"));
            V ex = V.Axis(Json.Str(w, "direction") ?? "+X"), ez = V.Axis(Json.Str(w, "up") ?? "+Z"), ey = V.Cross(ez, ex);
            m.ToModel = p => ex * p.X + ey * p.Y + ez * p.Z;
            m.Up = "+Z";
            var ob = new Box3(); ob.Add(m.Bodies.SelectMany(p => p.Tris));
            var s = ob.Size; double L = Math.Max(s.X, Math.Max(s.Y, s.Z));
            m.Domain.Add(new V(ob.Lo.X - 3 * L, ob.Lo.Y - 3 * L, m.Ground ? ob.Lo.Z : ob.Lo.Z - 3 * L));
            m.Domain.Add(new V(ob.Hi.X + 8 * L, ob.Hi.Y + 3 * L, ob.Hi.Z + 3 * L));
            var d = m.Domain.Size;
            m.FluidVolume = d.X * d.Y * d.Z - m.Bodies.Sum(Stl.Volume);
            return m;
        }

        if (m.Kind == "duct")
        {
            m.Boundary.AddRange(Stl.Read(Path.Combine(geom, "duct.stl")));
            foreach (var f in Directory.GetFiles(geom, "solid_*.stl").Where(f => !Path.GetFileName(f).Contains("_f")))
                m.Bodies.AddRange(Stl.Read(f));
            var dj = Json.Read(Path.Combine(geom, "duct.json"));
            if (dj?["ports"] is JsonArray ps)
                foreach (var p in ps) m.Ports.Add(PortOf(p, m, inwardNormal: true));
        }
        else
        {
            // a boxed flow: the fluid body and the solids, as geometry.json names them
            var gj = Json.Read(Path.Combine(geom, "geometry.json"));
            string fluidStl = null;
            if (gj?["bodies"] is JsonObject bodies)
                foreach (var b in bodies)
                {
                    string file = Path.Combine(geom, Path.GetFileName(Json.Str(b.Value, "stl") ?? (b.Key + ".stl")));
                    if (!File.Exists(file)) continue;
                    if (Json.Str(b.Value, "role") == "fluid") { fluidStl = file; m.Boundary.AddRange(Stl.Read(file)); }
                    else m.Bodies.AddRange(Stl.Read(file).Select(p => { p.Name = b.Key; return p; }));
                }
            if (fluidStl == null)
            {
                // no record: the largest STL is the flow region, the others stand in it
                var all = Directory.GetFiles(geom, "*.stl").Select(f => (f, Stl.Read(f))).ToList();
                var big = all.OrderByDescending(x => x.Item2.Sum(p => p.Area)).First();
                m.Boundary.AddRange(big.Item2);
                foreach (var x in all.Where(x => x.f != big.f))
                    m.Bodies.AddRange(x.Item2.Select(p => { p.Name = Path.GetFileNameWithoutExtension(x.f); return p; }));
            }
            if (Json.Read(Path.Combine(geom, "ports.json")) is JsonArray ps)
                foreach (var p in ps) m.Ports.Add(PortOf(p, m, inwardNormal: false));
        }
        if (m.Ports.Count == 0)
            foreach (var p in m.Boundary.Where(p => p.Name.StartsWith("inlet") || p.Name.StartsWith("outlet")))
                m.Ports.Add(new Port { Name = p.Name, Label = p.Name, Role = p.Name.StartsWith("inlet") ? "inlet" : "outlet", Area = p.Area, Centre = p.Centre, Out = p.Normal });
        m.Domain.Add(m.Boundary.SelectMany(p => p.Tris));
        if (m.Domain.Empty) m.Domain.Add(m.Bodies.SelectMany(p => p.Tris));
        // the flow region's volume: the closed boundary's own volume, less the solids standing in it
        // when the boundary does not already leave them out
        double vb = m.Boundary.Sum(Stl.Volume), vs = m.Bodies.Sum(Stl.Volume);
        var bodyBox = new Box3(); bodyBox.Add(m.Bodies.SelectMany(p => p.Tris));
        bool holes = m.Bodies.Count > 0 && m.Boundary.SelectMany(p => p.Tris).Any(t =>
            t.Mid.X > bodyBox.Lo.X && t.Mid.X < bodyBox.Hi.X && t.Mid.Y > bodyBox.Lo.Y && t.Mid.Y < bodyBox.Hi.Y && t.Mid.Z > bodyBox.Lo.Z && t.Mid.Z < bodyBox.Hi.Z);
        m.FluidVolume = Math.Max(vb * 0.05, holes ? vb : vb - vs);
        var dir = Json.Vec(j, "dir_m3s_or_v_ms");
        var inlet = m.Inlets.FirstOrDefault();
        m.Flow = dir != null && V.Of(dir).Len > 0 && m.Kind == "box" ? V.Of(dir).Unit
               : inlet != null ? (-inlet.Out).Unit : new V(1, 0, 0);
        foreach (var p in m.Inlets) if (p.Speed <= 0) p.Speed = m.U;
        if (m.U <= 0) m.U = m.Inlets.Select(p => p.Speed).DefaultIfEmpty(0).Max();
        return m;
    }

    static Port PortOf(JsonNode p, Model m, bool inwardNormal)
    {
        var port = new Port
        {
            Name = Json.Str(p, "name"), Label = Json.Str(p, "label") ?? Json.Str(p, "name"),
            Role = Json.Str(p, "role") ?? "outlet", Area = Json.Num(p, "area_m2") ?? 0,
            Speed = Json.Num(p, "speed_m_s") ?? 0, PressurePa = Json.Num(p, "pressure_pa") ?? 0, D = Json.Num(p, "D") ?? 0,
        };
        var patch = m.Boundary.FirstOrDefault(x => x.Name == port.Name);
        var c = Json.Vec(p, "centre"); var n = Json.Vec(p, "normal");
        port.Centre = c != null ? V.Of(c) : patch?.Centre ?? new V();
        port.Out = patch != null ? patch.Normal : n != null ? (inwardNormal ? -V.Of(n) : V.Of(n)).Unit : new V(1, 0, 0);
        if (port.Area <= 0 && patch != null) port.Area = patch.Area;
        if (port.D <= 0) port.D = Math.Sqrt(4 * Math.Max(port.Area, 1e-12) / Math.PI);
        return port;
    }
}

/// <summary>The job cannot be run as sent: the why and fix the add-in shows.</summary>
sealed class JobFailure : Exception
{
    public string Why, Fix;
    public JobFailure(string why, string error, string fix) : base(error) { Why = why; Fix = fix; }
}

static class Stl
{
    /// <summary>An STL file, one patch per "solid NAME" (ASCII), or one patch for a binary file.</summary>
    public static List<Patch> Read(string file)
    {
        var res = new List<Patch>();
        if (!File.Exists(file)) return res;
        var bytes = File.ReadAllBytes(file);
        string stem = Path.GetFileNameWithoutExtension(file);
        bool ascii = bytes.Length > 5 && System.Text.Encoding.ASCII.GetString(bytes, 0, 5) == "solid" &&
                     (bytes.Length < 84 || 84 + 50L * BitConverter.ToUInt32(bytes, 80) != bytes.Length);
        if (!ascii)
        {
            var p = new Patch { Name = stem, File = file };
            uint n = BitConverter.ToUInt32(bytes, 80);
            for (int i = 0; i < n; i++)
            {
                int o = 84 + 50 * i + 12;
                V F(int k) => new(BitConverter.ToSingle(bytes, o + k), BitConverter.ToSingle(bytes, o + k + 4), BitConverter.ToSingle(bytes, o + k + 8));
                p.Tris.Add(new Tri { A = F(0), B = F(12), C = F(24) });
            }
            res.Add(p);
            return res;
        }
        Patch cur = null; var vs = new List<V>();
        foreach (var raw in System.Text.Encoding.ASCII.GetString(bytes).Split('\n'))
        {
            var l = raw.Trim();
            if (l.StartsWith("solid"))
            {
                string name = l.Length > 6 ? l.Substring(6).Trim() : stem;
                cur = res.FirstOrDefault(x => x.Name == name);
                if (cur == null) res.Add(cur = new Patch { Name = name == "" ? stem : name, File = file });
            }
            else if (l.StartsWith("vertex"))
            {
                var w = l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                vs.Add(new V(P(w[1]), P(w[2]), P(w[3])));
                if (vs.Count == 3)
                {
                    if (cur == null) res.Add(cur = new Patch { Name = stem, File = file });
                    cur.Tris.Add(new Tri { A = vs[0], B = vs[1], C = vs[2] });
                    vs.Clear();
                }
            }
        }
        return res.Where(p => p.Tris.Count > 0).ToList();
    }

    static double P(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>The volume a closed surface holds (divergence theorem); its size, whatever the winding.</summary>
    public static double Volume(Patch p) => Math.Abs(p.Tris.Sum(t => V.Dot(t.A, V.Cross(t.B, t.C))) / 6);
    public static double Volume(IEnumerable<Patch> ps) => Math.Abs(ps.SelectMany(p => p.Tris).Sum(t => V.Dot(t.A, V.Cross(t.B, t.C))) / 6);

    /// <summary>The area a surface's shadow covers on the plane square to dir, counted on a raster.</summary>
    public static double Projected(IEnumerable<Tri> tris, V dir, int res = 200)
    {
        var list = tris.ToList(); if (list.Count == 0) return 0;
        dir = dir.Unit;
        V u = V.Cross(dir, Math.Abs(dir.Z) < 0.9 ? new V(0, 0, 1) : new V(1, 0, 0)).Unit, v = V.Cross(dir, u);
        double ulo = 1e300, uhi = -1e300, vlo = 1e300, vhi = -1e300;
        foreach (var t in list) foreach (var p in new[] { t.A, t.B, t.C })
            { double a = V.Dot(p, u), b = V.Dot(p, v); ulo = Math.Min(ulo, a); uhi = Math.Max(uhi, a); vlo = Math.Min(vlo, b); vhi = Math.Max(vhi, b); }
        double cell = Math.Max(uhi - ulo, vhi - vlo) / res; if (cell <= 0) return 0;
        int nu = (int)Math.Ceiling((uhi - ulo) / cell) + 1, nv = (int)Math.Ceiling((vhi - vlo) / cell) + 1;
        var hit = new bool[nu, nv];
        foreach (var t in list)
        {
            double[] x = { V.Dot(t.A, u), V.Dot(t.B, u), V.Dot(t.C, u) }, y = { V.Dot(t.A, v), V.Dot(t.B, v), V.Dot(t.C, v) };
            int i0 = (int)((x.Min() - ulo) / cell), i1 = (int)((x.Max() - ulo) / cell), j0 = (int)((y.Min() - vlo) / cell), j1 = (int)((y.Max() - vlo) / cell);
            double den = (y[1] - y[2]) * (x[0] - x[2]) + (x[2] - x[1]) * (y[0] - y[2]);
            if (Math.Abs(den) < 1e-30) continue;
            for (int i = i0; i <= i1 && i < nu; i++)
                for (int k = j0; k <= j1 && k < nv; k++)
                {
                    double px = ulo + (i + 0.5) * cell, py = vlo + (k + 0.5) * cell;
                    double l1 = ((y[1] - y[2]) * (px - x[2]) + (x[2] - x[1]) * (py - y[2])) / den;
                    double l2 = ((y[2] - y[0]) * (px - x[2]) + (x[0] - x[2]) * (py - y[2])) / den;
                    if (l1 >= -1e-9 && l2 >= -1e-9 && l1 + l2 <= 1 + 1e-9) hit[i, k] = true;
                }
        }
        int n = 0; foreach (var h in hit) if (h) n++;
        return n * cell * cell;
    }

    /// <summary>Where a plane cuts a closed surface: the section's segments, each oriented so that the
    /// section's area is Σ ½ (a × b)·n, and that area.</summary>
    public static (List<(V a, V b)> segs, double area) Slice(IEnumerable<Tri> tris, V p0, V n)
    {
        n = n.Unit;
        var segs = new List<(V, V)>(); double area = 0;
        foreach (var t in tris)
        {
            var pts = new List<V>();
            var c = new[] { t.A, t.B, t.C };
            for (int k = 0; k < 3; k++)
            {
                V a = c[k], b = c[(k + 1) % 3];
                double da = V.Dot(a - p0, n), db = V.Dot(b - p0, n);
                if ((da < 0) != (db < 0)) pts.Add(a + (b - a) * (da / (da - db)));
            }
            if (pts.Count != 2) continue;
            V along = V.Cross(n, t.N);
            var s = V.Dot(pts[1] - pts[0], along) >= 0 ? (pts[0], pts[1]) : (pts[1], pts[0]);
            segs.Add(s);
            area += 0.5 * V.Dot(V.Cross(s.Item1 - p0, s.Item2 - p0), n);
        }
        return (segs, Math.Abs(area));
    }
}
