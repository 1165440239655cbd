/*
 * Stores flow boundary-condition tags on Inventor part faces and edges as named attribute sets,
 * reads them back, and converts their text fields such as fan curves and flow directions. Tag is
 * the in-memory form of a condition. Write clears the condition set and adds back only the
 * attributes that apply to the tag's role. Read rebuilds a Tag, keeps field defaults for
 * attributes that are absent, and returns null on any failure. Face grouping uses a second
 * attribute set that Read never looks at. Summary, ClearAll and Openings each walk every surface
 * body of a part.
 */
using System.Globalization;
using Inventor;

namespace Calsavel;

public static class Roles
{
    // One attribute set holds everything. Planes and mounting faces carry the
    // "far field" role — same condition, the box happens to align with them.
    public const string SetName = "Calsavel";
    /// <summary>
    /// Written as an Int32 "schema" attribute into every condition set that Write creates.
    /// </summary>
    public const int Schema = 1;

    // Face grouping — not a boundary condition.
    private const string GroupSet = "Calsavel.Group";

    /// <summary>
    /// Array.Find returns the first entry in All whose Role matches.
    /// </summary>
    public static RoleInfo? Info(Role r) =>
        Array.Find(All, i => i.Role == r);

    /// <summary>An independent copy — reader hands these back and callers mutate them.</summary>
    public static Tag? Copy(Tag? t) => t == null ? null : new Tag
    { Role = t.Role, Value = t.Value, Kind = t.Kind, Dir = t.Dir, Terrain = t.Terrain,
      TurbI = t.TurbI, TurbL = t.TurbL, TempC = t.TempC, Curve = t.Curve,
      Emis = t.Emis, Preset = t.Preset, TaC = t.TaC };

    // "Q:Δp;…" → points sorted by Q. Empty or malformed → empty list.
    public static List<(double Q, double Dp)> ParseCurve(string? c)
    {
        var pts = new List<(double Q, double Dp)>();
        // A null string is treated as empty, and empty items such as a trailing ";" are dropped
        // before parsing.
        foreach (var item in (c ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // An item must hold exactly one colon and two invariant-culture numbers, or it is
            // skipped. For example, "2:50;1:80;x" gives [(1,80),(2,50)].
            var kv = item.Split(':');
            if (kv.Length == 2 &&
                double.TryParse(kv[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var q) &&
                double.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var dp))
                pts.Add((q, dp));
        }
        return pts.OrderBy(p => p.Q).ToList();
    }

    /// <summary>
    /// The "R" format and the invariant culture let ParseCurve read back exactly the same doubles.
    /// </summary>
    public static string CurveString(IEnumerable<(double Q, double Dp)> pts) =>
        string.Join(";", pts.Select(p => p.Q.ToString("R", CultureInfo.InvariantCulture) + ":" +
                                         p.Dp.ToString("R", CultureInfo.InvariantCulture)));

    // Direction tokens, stable across rebuilds: "wp:<name>:<sign>", "wa:<name>:<sign>"
    public static string FeatureDir(string kind, string name, int sign) => $"{kind}:{name}:{(sign < 0 ? -1 : 1)}";

    public static (string kind, string name, int sign)? FeatureOf(string? dir)
    {
        // Only the "wp:" and "wa:" prefixes count as feature tokens. Any other string, including a
        // literal vector, gives null.
        if (string.IsNullOrEmpty(dir) || (!dir.StartsWith("wp:") && !dir.StartsWith("wa:"))) return null;
        // The name is taken between the first and the last colon, so a name that itself contains
        // colons survives. "wp:A:B:-1" gives ("wp", "A:B", -1).
        var a = dir.IndexOf(':'); var b = dir.LastIndexOf(':');
        // A string with a single colon, such as "wp:", has no name or sign part.
        if (b <= a) return null;
        // Any sign text other than exactly "-1" is read as +1.
        return (dir[..a], dir[(a + 1)..b], dir[(b + 1)..] == "-1" ? -1 : 1);
    }

    /// <summary>
    /// Gives the tag's flow direction as a unit vector, or null. Feature tokens are looked up in
    /// the current document on every call, so the result follows the work plane or axis if it
    /// moves. All other strings go to DirParse.
    /// </summary>
    public static double[]? DirOf(PartDocument doc, Tag? t)
    {
        if (t == null) return null;
        var f = FeatureOf(t.Dir);
        if (!f.HasValue) return t.DirVector;
        try
        {
            var def = doc.ComponentDefinition;
            double[]? n = null;
            if (f.Value.kind == "wp")
            {
                // Only the first work plane with a matching name is used. If none matches, n stays
                // null and the method returns null.
                var wp = def.WorkPlanes.Cast<WorkPlane>().FirstOrDefault(w => w.Name == f.Value.name);
                if (wp != null) { var v = wp.Plane.Normal; n = new[] { v.X, v.Y, v.Z }; }
            }
            else
            {
                var wa = def.WorkAxes.Cast<WorkAxis>().FirstOrDefault(w => w.Name == f.Value.name);
                if (wa != null) { var v = wa.Line.Direction; n = new[] { v.X, v.Y, v.Z }; }
            }
            if (n == null) return null;
            var L = Math.Sqrt(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
            // Normalises the vector and then applies the token's sign. A normal of (0,0,2) with
            // sign -1 gives (0,0,-1).
            return n.Select(x => f.Value.sign * x / L).ToArray();
        }
        catch { return null; }
    }

    // "0,-1,0" or "normal" (= out of face). Anything else: null.
    public static double[]? DirParse(string? dir)
    {
        // Null, empty and "normal" all mean "out of the face", which is shown as null.
        if (string.IsNullOrEmpty(dir) || dir == "normal") return null;
        var p = dir.Split(',');
        if (p.Length != 3) return null;
        var v = new double[3];
        for (int i = 0; i < 3; i++)
            if (!double.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return null;
        var n = Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
        // "0,-2,0" has length 2 and gives (0,-1,0). A vector shorter than 1e-9 cannot be
        // normalised, so it is rejected as null.
        return n < 1e-9 ? null : new[] { v[0] / n, v[1] / n, v[2] / n };
    }

    /// <summary>
    /// Inverse of DirParse. Null becomes "normal", and each component is rounded to 6 decimals, so
    /// (0.1234567,0,0) is written as "0.123457,0,0".
    /// </summary>
    public static string DirString(double[]? v) =>
        v == null ? "normal" : string.Join(",", v.Select(x => Math.Round(x, 6).ToString("R", CultureInfo.InvariantCulture)));

    // Round-trips with Write. Null when nothing (or a garbled set) is stored;
    // the caller decides whether to treat that as Wall.
    public static Tag? Read(Face f) => Read(f.AttributeSets);
    public static Tag? Read(Edge e) => Read(e.AttributeSets);

    public static void Write(Face f, Role r, double value) => Write(f.AttributeSets, new Tag { Role = r, Value = value });
    public static void Write(Edge e, Role r, double value) => Write(e.AttributeSets, new Tag { Role = r, Value = value });
    public static void Write(Face f, Tag t) => Write(f.AttributeSets, t);
    public static void Write(Edge e, Tag t) => Write(e.AttributeSets, t);
    public static void Clear(Face f) => Clear(f.AttributeSets);
    public static void Clear(Edge e) => Clear(e.AttributeSets);

    /// <summary>
    /// Plain fields hold either value types or strings, so Copy's member-wise copy fully detaches a
    /// copy from the original. DirVector and FanCurve are re-parsed from the strings on every
    /// access.
    /// </summary>
    public sealed class Tag
    {
        public Role Role;
        public double Value;
        public string Kind = "speed";    // inlet kind (speed|mdot|pressure|fan) or heat kind
        public string Dir = "normal";    // inlet flow direction
        public string?   Terrain;        // null = flat
        public double    TurbI, TurbL;   // per-face override; 0 = none
        public double?   TempC;          // °C; inlet flow temperature
        public string?   Curve;          // fan: "Q:Δp;…" fan curve
        public double    Emis;           // radiation: 0 = not written
        public string?   Preset;         // heat: preset slug
        public double?   TaC;            // heat: ambient °C

        /// <summary>
        /// A turbulence override applies only when both intensity and length scale are positive.
        /// </summary>
        public bool TurbOwn => TurbI > 0 && TurbL > 0;
        /// <summary>Heat kind (prefix-matched).</summary>
        public bool IsHeat => Role == Role.Wall && (Kind ?? "").StartsWith("heat_");
        /// <summary>Way-out heat class (room/h/temp).</summary>
        public bool IsWayOut => IsHeat && Kind is "heat_room" or "heat_h" or "heat_temp";
        /// <summary>
        /// Reflects only a literal vector. Feature tokens give null here, so use DirOf for those.
        /// </summary>
        public double[]? DirVector => DirParse(Dir);
        /// <summary>Fan curve sorted by Q. Empty when the fan has no valid curve.</summary>
        public List<(double Q, double Dp)> FanCurve => ParseCurve(Curve);
    }

    private static Tag? Read(AttributeSets sets)
    {
        try
        {
            // A face or edge with no condition set returns null, without an exception.
            if (!sets.get_NameIsUsed(SetName)) return null;
            var s = sets[SetName];
            // The role is required. A missing or unknown role name throws, and the catch below
            // turns that into null.
            var t = new Tag { Role = (Role)Enum.Parse(typeof(Role), (string)s["role"].Value) };
            // Each optional attribute overwrites the field only if it is present. Otherwise Kind
            // stays "speed" and Dir stays "normal".
            if (s.get_NameIsUsed("value"))   t.Value   = (double)s["value"].Value;
            if (s.get_NameIsUsed("kind"))    t.Kind    = (string)s["kind"].Value;
            if (s.get_NameIsUsed("dir"))     t.Dir     = (string)s["dir"].Value;
            if (s.get_NameIsUsed("terrain")) t.Terrain = (string)s["terrain"].Value;
            if (s.get_NameIsUsed("turbI"))   t.TurbI   = (double)s["turbI"].Value;
            if (s.get_NameIsUsed("turbL"))   t.TurbL   = (double)s["turbL"].Value;
            if (s.get_NameIsUsed("tempC"))   t.TempC   = (double)s["tempC"].Value;
            if (s.get_NameIsUsed("curve"))   t.Curve   = (string)s["curve"].Value;
            if (s.get_NameIsUsed("emis"))    t.Emis    = (double)s["emis"].Value;
            if (s.get_NameIsUsed("preset"))  t.Preset  = (string)s["preset"].Value;
            if (s.get_NameIsUsed("taC"))     t.TaC     = (double)s["taC"].Value;
            return t;
        }
        catch { return null; }
    }

    private static void Write(AttributeSets sets, Tag t)
    {
        // Deleting the whole set first means attributes from a previous role do not linger. For
        // example, re-tagging an inlet as a wall drops its kind and dir.
        Clear(sets);
        var s = sets.Add(SetName, false);
        s.Add("role",   ValueTypeEnum.kStringType,  t.Role.ToString());
        s.Add("schema", ValueTypeEnum.kInt32Type,   Schema);
        // Conditions without a scalar don't get one.
        if (Info(t.Role).HasValue) s.Add("value", ValueTypeEnum.kDoubleType, t.Value);
        // Only inlets store kind and dir, and null fields are written as their defaults.
        if (t.Role == Role.Inlet)
        {
            s.Add("kind", ValueTypeEnum.kStringType, t.Kind ?? "speed");
            s.Add("dir",  ValueTypeEnum.kStringType, t.Dir  ?? "normal");
        }
        // Per-condition turbulence overrides: inlet only.
        if (t.Role == Role.Inlet && t.TurbOwn)
        {
            s.Add("turbI", ValueTypeEnum.kDoubleType, t.TurbI);
            s.Add("turbL", ValueTypeEnum.kDoubleType, t.TurbL);
        }
        // Per-face temperature override: inlet only.
        if (t.Role == Role.Inlet && t.TempC != null) s.Add("tempC", ValueTypeEnum.kDoubleType, t.TempC.Value);
        // A curve is stored only for a fan inlet with a non-empty curve string.
        if (t.Role == Role.Inlet && t.Kind == "fan" && !string.IsNullOrEmpty(t.Curve))
            s.Add("curve", ValueTypeEnum.kStringType, t.Curve);
        if (t.Role == Role.Ground && t.Terrain != null) s.Add("terrain", ValueTypeEnum.kStringType, t.Terrain);
        // Heat kinds are a Wall role whose Kind starts with "heat_". Emissivity, preset and
        // ambient temperature are optional and written only when set.
        if (t.IsHeat)
        {
            s.Add("kind", ValueTypeEnum.kStringType, t.Kind);
            s.Add("value", ValueTypeEnum.kDoubleType, t.Value);
            if (t.Emis > 0) s.Add("emis", ValueTypeEnum.kDoubleType, t.Emis);
            if (!string.IsNullOrEmpty(t.Preset)) s.Add("preset", ValueTypeEnum.kStringType, t.Preset);
            if (t.TaC != null) s.Add("taC", ValueTypeEnum.kDoubleType, t.TaC.Value);
        }
    }

    private static void Clear(AttributeSets sets)
    {
        // Removes only the condition set. The group set is left alone.
        if (sets.get_NameIsUsed(SetName)) sets[SetName].Delete();
    }

    // Usage is not a condition, so the standard attribute reader (which insists
    // on a role) deliberately doesn't see it.
    public static string? Group(Face f)
    {
        // Any failure while reading the group id, such as a missing "id" attribute, is reported as
        // no group.
        try { return f.AttributeSets.get_NameIsUsed(GroupSet) ? (string)f.AttributeSets[GroupSet]["id"].Value : null; }
        catch { return null; }
    }

    public static void SetGroup(Face f, string? id)
    {
        // Replaces the group by deleting the old set first. Passing null just ungroups the face.
        if (f.AttributeSets.get_NameIsUsed(GroupSet)) f.AttributeSets[GroupSet].Delete();
        if (id != null) f.AttributeSets.Add(GroupSet, false).Add("id", ValueTypeEnum.kStringType, id);
    }

    // What a part's faces are already assigned to, for the command dialog's header.
    public static string? Summary(PartDocument doc)
    {
        var n = 0; var by = new Dictionary<Role, int>();
        // Formats a role's count with its singular or plural label, or gives null when the role
        // never occurred so that it is left out.
        string? P(Role r, string one, string many) { if (!by.TryGetValue(r, out var c)) return null; return $"{c} {(c == 1 ? one : many)}"; }
        try
        {
            foreach (SurfaceBody b in doc.ComponentDefinition.SurfaceBodies)
            {
                // Faces and edges are counted together, so an edge tag adds to the same role total
                // as a face tag.
                foreach (Face f in b.Faces)   { var t = Read(f); if (t != null) { n++; by[t.Role] = by.GetValueOrDefault(t.Role) + 1; } }
                foreach (Edge e in b.Edges)   { var t = Read(e); if (t != null) { n++; by[t.Role] = by.GetValueOrDefault(t.Role) + 1; } }
            }
        }
        catch { }
        if (n == 0) return null;
        // The output order is fixed by this array, not by the order the tags were found. Two
        // inlets and one outlet give "2 inlets, 1 outlet".
        var parts = new[] { P(Role.Inlet, "inlet", "inlets"), P(Role.Outlet, "outlet", "outlets"),
                            P(Role.Wall, "wall set", "walls set"), P(Role.SlipSymmetry, "slip face", "slip faces"),
                            P(Role.OpenFarField, "far field", "far fields"), P(Role.Ground, "ground", "grounds") }.Where(x => x != null);
        return string.Join(", ", parts);
    }

    // Removes every condition and group from the part's faces and edges.
    public static void ClearAll(PartDocument doc)
    {
        foreach (SurfaceBody b in doc.ComponentDefinition.SurfaceBodies)
        {
            foreach (Face f in b.Faces) { Clear(f); SetGroup(f, null); }
            // Edges carry conditions but no group, so only the condition set is cleared on them.
            foreach (Edge e in b.Edges) Clear(e);
        }
    }

    /// <summary>
    /// "g" plus the first 10 of the GUID's 32 hex digits, giving an 11-character id.
    /// </summary>
    public static string NewGroupId() => "g" + Guid.NewGuid().ToString("N")[..10];

    // Every tagged edge, with its body and tag.
    public static IEnumerable<(SurfaceBody Body, Edge Rim, Tag Tag)> Openings(PartDocument doc)
    {
        // The sequence is lazy, so each enumeration re-reads the attributes and sees current tags.
        foreach (SurfaceBody body in doc.ComponentDefinition.SurfaceBodies)
            foreach (Edge e in body.Edges)
            {
                var t = Read(e);
                if (t != null) yield return (body, e, t);
            }
    }

    public static IEnumerable<Face> Faces(SurfaceBody b)
    {
        // Yields the faces as a typed Face sequence.
        foreach (Face f in b.Faces) yield return f;
    }

    // ===== Role tags =====

    public static readonly RoleInfo[] All = new[]
    {
        new RoleInfo { Role = Role.Inlet,          Label = "Inlet",                Patch = "inlet",    ValueName = "Velocity", Unit = "m/s", Default = 10  },
        new RoleInfo { Role = Role.Outlet,         Label = "Outlet",               Patch = "outlet",   ValueName = "Pressure", Unit = "Pa",  Default = 0   },
        new RoleInfo { Role = Role.OpenFarField,   Label = "Open (far field)",           Patch = "farfield"                                                      },
        new RoleInfo { Role = Role.Wall,           Label = "Wall (no-slip)",             Patch = "walls"                                                         },
        new RoleInfo { Role = Role.SlipSymmetry,   Label = "Wall (slip) / symmetry",     Patch = "symmetry"                                                      },
        new RoleInfo { Role = Role.Ground,         Label = "Ground",                     Patch = "ground"                                                        },
    };
}
