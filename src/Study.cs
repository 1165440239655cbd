using Inventor;

namespace Calsavel;

/// <summary>
/// The analysis of a part for the flow set-up, which every step reads: each body's role, the flow
/// type, the fluid body, the ports, the wind and the problems. It only reads the part: body tags
/// through Store.ReadBody, face and edge tags through Roles, the flow settings through
/// Store.ReadFlow.
/// </summary>
public sealed class Study
{
    const double TolCm = 0.01;    // as Steps: 0.1 mm

    public PartDocument Doc;
    public FlowType Type;
    /// <summary>No flow type is stored yet: Type (and, with it, the fluid body) is Detect's guess.</summary>
    public bool TypeDetected;
    public bool US;
    /// <summary>The stored flow settings; the defaults with the detected type when none are stored.</summary>
    public FlowSettings Flow;
    public SurfaceBody? Fluid;
    /// <summary>The body whose box holds all the others (Steps.Encloser), over the bodies not excluded.</summary>
    public SurfaceBody? Encloser;
    public List<SurfaceBody> Solids = new(), Excluded = new(), Porous = new();
    public List<Port> Ports = new();
    public List<Issue> Issues = new();
    /// <summary>Every tagged edge of the part; Port.Opening indexes this list.</summary>
    public List<(SurfaceBody Body, Edge Edge, Roles.Tag Tag)> Openings = new();
    /// <summary>ExternalBox: the fluid body's faces that lie on its box, each with its side ("xmin" … "zmax").</summary>
    public Dictionary<Face, string> OuterSide = new();
    public string? GroundSide;
    public Terrain? GroundTerrain;
    /// <summary>A signed axis ("+Z"): away from the ground face, else up as gravity or the flow settings say.</summary>
    public string UpAxis = "+Z";
    /// <summary>The inlet's own direction into the fluid (ExternalBox); null along the face normal.</summary>
    public double[]? InletDir;
    /// <summary>m/s: the wind speed for ExternalAuto, otherwise the first inlet that has a speed.</summary>
    public double InletVelocity;
    /// <summary>Pa: the outlets' pressure.</summary>
    public double OutletPressure;
    /// <summary>The box inlet is the EN 1991-1-4 profile: v_b,0 (m/s) and the reference height above the ground (m).</summary>
    public bool WindProfile;
    public double ProfileZref, ProfileVb0;

    public bool Ok => !Issues.Any(i => i.Blocking);
    public IEnumerable<Port> Inlets => Ports.Where(p => p.Role == Role.Inlet);
    /// <summary>Outlets and open boundaries: where the flow can leave.</summary>
    public IEnumerable<Port> Outlets => Ports.Where(p => p.Role != Role.Inlet);

    /// <summary>The patch of the port the face belongs to; null when it is in none.</summary>
    public string? PatchOf(Face f) => Ports.FirstOrDefault(p => p.Keys.Contains(f.TransientKey))?.Patch;

    /// <summary>One place where the flow enters or leaves: a patch of the fluid body's faces, or a tagged opening.</summary>
    public sealed class Port
    {
        public string Patch = "", Label = "";
        public string? Side;                          // ExternalBox: the box side it lies on
        public double[]? Dir;                         // inlet: its own direction; null along the normal
        public Role Role;
        public double Speed;                          // m/s; 0 where a total pressure or a fan drives it
        public double AreaM2;
        public double? PressurePa, TotalPa, TempC;
        public List<(double q, double dp)>? FanCurve;
        public bool FanLinear;
        public List<Face> Faces = new();
        public int Opening = -1;                      // index in Openings; -1 for faces
        public double[]? Centre;                      // m
        public HashSet<int> Keys = new();             // the faces' transient keys
    }

    public sealed class Issue
    {
        public string Message = "";
        public bool Blocking;
        public List<Face> Faces = new();
    }

    public static List<SurfaceBody> Bodies(PartDocument doc) => doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().ToList();

    /// <summary>The body's stored role; Unset when it carries none.</summary>
    public static BodyRole RoleOf(SurfaceBody b) => Store.ReadBody(b)?.Role ?? BodyRole.Unset;

    /// <summary>The messages that only say an inlet or an outlet is missing (Steps folds them into one).</summary>
    public static bool IsMissingInletOutlet(string m) =>
        m.StartsWith("At least one inlet") || m.StartsWith("At least one outlet") || m.StartsWith("No faces of the fluid body are tagged yet");

    /// <summary>The flow type the bodies suggest, for a part that has none stored.</summary>
    public static FlowType Detect(PartDocument doc) => Guess(doc).Type;

    /// <summary>A body marked Fluid (or the only body, when it carries inlet or outlet faces) is the
    /// fluid: around the others it is a modelled box, otherwise the inside of a part. Without one, an
    /// untagged box around the others is the fluid box; tagged openings mean flow inside the part;
    /// anything else is the automatic fluid region.</summary>
    static (FlowType Type, SurfaceBody? Fluid) Guess(PartDocument doc)
    {
        var inFlow = Bodies(doc).Where(b => RoleOf(b) != BodyRole.Excluded).ToList();
        var used = inFlow.Where(b => RoleOf(b) != BodyRole.Porous).ToList();
        var encl = inFlow.Count > 1 ? Steps.Encloser(inFlow) : null;
        var fluid = used.FirstOrDefault(b => RoleOf(b) == BodyRole.Fluid)
                    ?? (used.Count == 1 && Roles.Faces(used[0]).Any(f => Roles.Read(f)?.Role is Role.Inlet or Role.Outlet) ? used[0] : null);
        if (fluid != null) return (fluid == encl ? FlowType.ExternalBox : FlowType.Internal, fluid);
        if (encl != null && RoleOf(encl) == BodyRole.Unset && Steps.IsBox(encl)) return (FlowType.ExternalBox, encl);
        return (Roles.Openings(doc).Any() ? FlowType.Internal : FlowType.ExternalAuto, null);
    }

    public static Study Analyse(PartDocument doc)
    {
        var s = new Study { Doc = doc, US = Units.US(doc) };
        var stored = Store.ReadFlow(doc);
        (FlowType Type, SurfaceBody? Fluid) guess = stored == null ? Guess(doc) : (stored.Type, null);
        s.TypeDetected = stored == null;
        s.Flow = stored ?? new FlowSettings { Type = guess.Type };
        s.Type = s.Flow.Type;
        s.Openings = Roles.Openings(doc).ToList();
        s.UpAxis = s.Flow.Up ?? "+Z";
        var all = Bodies(doc);
        if (all.Count == 0) { s.Add("The part has no bodies", true); return s; }

        // ---- bodies
        var role = all.ToDictionary(b => b, RoleOf);
        s.Excluded = all.Where(b => role[b] == BodyRole.Excluded).ToList();
        s.Porous = all.Where(b => role[b] == BodyRole.Porous).ToList();
        var inFlow = all.Where(b => role[b] != BodyRole.Excluded).ToList();
        var used = inFlow.Where(b => role[b] != BodyRole.Porous).ToList();
        var fluids = used.Where(b => role[b] == BodyRole.Fluid).ToList();
        s.Encloser = inFlow.Count > 1 ? Steps.Encloser(inFlow) : null;

        if (s.Type == FlowType.ExternalAuto)
        {
            foreach (var b in fluids) s.Add($"'{b.Name}' is a fluid region, but this study lets Calsavel build the fluid around the part", true);
            s.Solids = used.Where(b => role[b] != BodyRole.Fluid).ToList();
            // A body around all the others is usually modelled air; a housing may be meant, so it is only noted.
            if (s.Encloser != null && s.Solids.Contains(s.Encloser))
                s.Add($"'{s.Encloser.Name}' surrounds the other bodies but is a solid body", false);
            if (s.Solids.Count == 0) s.Add("No solid body to put in the flow: every body is excluded or a fluid region", true);
        }
        else
        {
            // The tagged fluid body; without a stored type the guessed one, when it carries no role.
            s.Fluid = fluids.Count > 0 ? (s.Encloser != null && fluids.Contains(s.Encloser) ? s.Encloser : fluids[0])
                    : s.TypeDetected && guess.Fluid != null && role[guess.Fluid] == BodyRole.Unset ? guess.Fluid : null;
            s.Solids = used.Where(b => b != s.Fluid && role[b] != BodyRole.Fluid).ToList();
            if (fluids.Count > 1)
                s.Add(s.Type == FlowType.Internal
                    ? $"Internal flow supports one fluid body (found {fluids.Count}: {Names(fluids)})"
                    : $"{fluids.Count} bodies are fluid regions ({Names(fluids)}): the bodies are marked Fluid, but a study meshes one fluid region", true);
            if (s.Type == FlowType.ExternalBox)
            {
                if (s.Fluid == null) s.Add("No body is the fluid region: pick the fluid box you modelled around the part", true);
                if (s.Encloser != null && s.Encloser != s.Fluid && s.Solids.Contains(s.Encloser))
                    s.Add($"'{s.Encloser.Name}' surrounds the other bodies but is a solid body", true);
                if (s.Solids.Count == 0) s.Add("No solid body to put in the flow inside the fluid box", true);
            }
            else if (s.Fluid != null && s.Openings.Count > 0)
                s.Add("Both a fluid body and tagged openings found: the fluid body's faces bound the flow", true);
            else if (s.Fluid == null && s.Openings.Count == 0)
                s.Add("No body is the fluid region: flow inside a part needs the fluid modelled as a separate body", true);
            else if (s.Fluid == null)
                s.Add("Openings from an older Calsavel version close the cavity with lids", false);
        }
        if (s.Type != FlowType.Internal && s.Openings.Count > 0)
            s.Add("Openings are tagged, which only applies to internal flow", false);

        // ---- tags where they are not used
        var solidFaces = s.Solids.SelectMany(Roles.Faces).Select(f => (Face: f, Tag: Roles.Read(f))).Where(x => x.Tag != null).ToList();
        var ioOnSolids = solidFaces.Where(x => x.Tag!.Role is Role.Inlet or Role.Outlet or Role.OpenFarField).Select(x => x.Face).ToList();
        if (ioOnSolids.Count > 0)
        {
            string on = Names(s.Solids.Where(b => ioOnSolids.Any(f => f.Parent == b)));
            s.Add(s.Type == FlowType.ExternalAuto
                ? $"Inlet/outlet tags are not used with the automatic fluid region ({ioOnSolids.Count} face(s) of {on})"
                : $"Inlet, outlet or open faces on a solid body ({on}): only the fluid region's faces bound the flow", false, ioOnSolids);
        }
        var slipOnSolids = solidFaces.Where(x => x.Tag!.Role is Role.SlipSymmetry or Role.Ground).Select(x => x.Face).ToList();
        if (slipOnSolids.Count > 0)
            s.Add($"{slipOnSolids.Count} face(s) of the solid bodies are set to slip or ground: they are solved as no-slip walls", false, slipOnSolids);

        // ---- the fluid body's faces: box sides, ports
        if (s.Fluid != null)
        {
            var fluidFaces = Roles.Faces(s.Fluid).ToList();
            if (s.Type == FlowType.ExternalBox)
            {
                Box bb = s.Fluid.RangeBox;
                foreach (var f in fluidFaces)
                    if (SideOf(f, bb) is { } side) s.OuterSide[f] = side;
                var inner = fluidFaces.Where(f => !s.OuterSide.ContainsKey(f) && Roles.Read(f)?.Role is { } r && r != Role.Wall).ToList();
                var innerGround = inner.Where(f => Roles.Read(f)!.Role == Role.Ground).ToList();
                if (innerGround.Count > 0) s.Add("The ground must be an outer face of the fluid box", true, innerGround);
                if (inner.Count > innerGround.Count)
                    s.Add($"{inner.Count - innerGround.Count} face(s) with a flow type must be on the outer box faces, not inside the fluid region", true, inner.Except(innerGround));
                var unset = s.OuterSide.Keys.Where(f => Roles.Read(f) == null).ToList();
                if (unset.Count > 0) s.Add($"{unset.Count} outer face(s) of the fluid region are not set: treated as Wall", false, unset);
                var ground = s.OuterSide.Where(kv => Roles.Read(kv.Key)?.Role == Role.Ground).ToList();
                if (ground.Select(kv => kv.Value).Distinct().Count() > 1)
                    s.Add("Only one ground face is allowed: Ground is set on more than one side of the fluid box", true, ground.Select(kv => kv.Key));
                if (ground.Count > 0)
                {
                    s.GroundSide = ground[0].Value;
                    s.GroundTerrain = Terrain.Of(Roles.Read(ground[0].Key)!.Terrain ?? "II");
                }
            }
            else
            {
                var ground = fluidFaces.Where(f => Roles.Read(f)?.Role == Role.Ground).ToList();
                if (ground.Count > 0) s.Add("Ground is an external-flow boundary: inside a part a wall is a Wall", true, ground);
            }
            var portFaces = (s.Type == FlowType.ExternalBox ? s.OuterSide.Keys.ToList() : fluidFaces)
                .Where(f => Roles.Read(f)?.Role is Role.Inlet or Role.Outlet or Role.OpenFarField).ToList();
            foreach (var patch in BoundaryModel.Patches(portFaces))
            {
                double area = patch.Sum(Geometry.AreaM2);
                var p = new Port
                {
                    Faces = patch, Keys = new HashSet<int>(patch.Select(f => f.TransientKey)), AreaM2 = area,
                    Centre = area > 0 ? Enumerable.Range(0, 3).Select(k => patch.Sum(f => Geometry.AreaM2(f) * Geometry.Center(f)[k]) / area).ToArray()
                                      : Geometry.Center(patch[0]),
                    Side = s.OuterSide.TryGetValue(patch[0], out var side) ? side : null,
                };
                Fill(s, p, Roles.Read(patch[0])!);
                s.Ports.Add(p);
            }
        }
        else if (s.Type == FlowType.Internal)
        {
            // The openings of an older study: each one a port, closed with a lid on export.
            for (int i = 0; i < s.Openings.Count; i++)
            {
                var (body, edge, t) = s.Openings[i];
                if (t.Role is not (Role.Inlet or Role.Outlet or Role.OpenFarField)) continue;
                var loop = Geometry.OpeningLoop(edge);
                if (loop == null) s.Add($"Opening {i + 1} on {body.Name} is not a flat closed loop", true);
                var p = new Port { Opening = i, AreaM2 = loop?.Area ?? 0, Centre = loop?.Centroid };
                Fill(s, p, t);
                s.Ports.Add(p);
            }
        }

        // ---- names: the role's patch, numbered when the role has more than one port
        foreach (var g in s.Ports.GroupBy(p => p.Role))
        {
            int n = 0, count = g.Count();
            string name = g.Key == Role.Inlet ? "Inlet" : g.Key == Role.Outlet ? "Outlet" : "Open";
            foreach (var p in g)
            {
                n++;
                p.Patch = Roles.Info(g.Key)!.Patch + (count > 1 ? "_" + n : "");
                string where = p.Opening >= 0 ? $"opening {p.Opening + 1} on {s.Openings[p.Opening].Body.Name}"
                    : p.Side != null ? p.Side + " side"
                    : p.Faces.Count == 1 ? "face " + (Roles.Faces(s.Fluid!).ToList().IndexOf(p.Faces[0]) + 1)
                    : p.Faces.Count + " faces";
                p.Label = (count > 1 ? name + " " + n : name) + " (" + where + ")";
            }
        }

        // ---- the inlets' values
        foreach (var p in s.Inlets)
        {
            var t = p.Opening >= 0 ? s.Openings[p.Opening].Tag : Roles.Read(p.Faces[0])!;
            if (t.Kind == "wind")
            {
                if (s.Type == FlowType.Internal)
                    s.Add($"The wind profile is for wind over the ground ({p.Label}): inside a part give the inlet a velocity or a flow rate", true, p.Faces);
                else if (t.Value <= 0)
                    s.Add($"The basic wind velocity v_b,0 must be greater than 0 ({p.Label})", true, p.Faces);
                else if (s.GroundTerrain == null)
                    s.Add($"The wind profile (EN 1991-1-4) needs a Ground face: the bottom side of the fluid box ({p.Label})", true, p.Faces);
                else
                {
                    s.WindProfile = true;
                    s.ProfileVb0 = t.Value;
                    s.ProfileZref = Math.Max(s.GroundTerrain.Zmin, HeightAboveGround(s));
                    p.Speed = s.GroundTerrain.MeanWind(t.Value, s.ProfileZref);
                }
            }
            else if (t.Kind is not ("ptotal" or "fan") && t.Value <= 0)
                s.Add($"Inlet velocity must be greater than 0 ({p.Label})", true, p.Faces);
            if (p.Dir != null && s.Type == FlowType.Internal)
                s.Add($"Inside a part the flow enters along the inlet's normal ({p.Label}): its direction is not used", false, p.Faces);
            else if (p.Dir != null && p.Faces.Count > 0 && Geometry.Normal(p.Faces[0]) is { } n && Geometry.Dot(p.Dir, n) > 0)
                s.Add($"The inlet direction points out of the fluid region ({p.Label})", true, p.Faces);
        }

        // ---- inlets and outlets
        if (s.Type == FlowType.ExternalBox)
        {
            var sides = s.Inlets.Select(p => p.Side).Distinct().ToList();
            if (sides.Count > 1) s.Add("The inlet must be one outer side of the fluid box: Inlet is set on " + string.Join(", ", sides) + " sides", true, s.Inlets.SelectMany(p => p.Faces));
            else if (s.Inlets.Count() > 1) s.Add($"Exactly one inlet is needed (found {s.Inlets.Count()})", true, s.Inlets.SelectMany(p => p.Faces));
        }
        if (s.Outlets.Where(p => p.Role == Role.Outlet).Select(p => p.PressurePa).Distinct().Count() > 1)
            s.Add("All outlets must have the same pressure", true, s.Outlets.Where(p => p.Role == Role.Outlet).SelectMany(p => p.Faces));
        if (s.Type != FlowType.ExternalAuto && (s.Fluid != null || s.Type == FlowType.Internal && s.Openings.Count > 0)
            && (!s.Inlets.Any() || !s.Outlets.Any()))
        {
            // A closed cavity with gravity is driven by its walls: natural convection needs no inlet.
            bool blocking = !(s.Type == FlowType.Internal && s.Ports.Count == 0 && s.Flow.HeatOn && s.Flow.Gravity);
            if (s.Fluid != null && Roles.Faces(s.Fluid).All(f => Roles.Read(f) == null))
                s.Add("No faces of the fluid body are tagged yet: at least one inlet and one outlet are needed", blocking);
            else
            {
                if (!s.Inlets.Any()) s.Add("At least one inlet is needed: Inlet where the flow comes in", blocking);
                if (!s.Outlets.Any()) s.Add("At least one outlet (or open boundary) is needed: Outlet where the flow leaves", blocking);
            }
        }

        // ---- the study's numbers
        s.InletVelocity = s.Type == FlowType.ExternalAuto ? s.Flow.WindSpeed : s.Inlets.Select(p => p.Speed).FirstOrDefault(v => v > 0);
        s.InletDir = s.Type == FlowType.ExternalBox ? s.Inlets.FirstOrDefault()?.Dir : null;
        s.OutletPressure = s.Outlets.Where(p => p.Role == Role.Outlet).Select(p => p.PressurePa).FirstOrDefault() ?? 0;
        if (s.GroundSide != null) s.UpAxis = (s.GroundSide.EndsWith("min") ? "+" : "-") + char.ToUpperInvariant(s.GroundSide[0]);
        else if (s.Type == FlowType.Internal && (s.Flow.DownSet || s.Flow.HeatOn && s.Flow.Gravity)) s.UpAxis = FlowSettings.Opp(s.Flow.Down);
        if (s.Type == FlowType.ExternalAuto)
        {
            if ((s.Flow.WindKind == "en" ? s.Flow.Vb0 : s.Flow.WindSpeed) <= 0)
                s.Add("Wind velocity must be greater than 0", true);
            if (s.Flow.WindKind == "en" && !s.Flow.Ground)
                s.Add("The wind profile (EN 1991-1-4) needs the ground: set the floor of the fluid region to Ground", true);
        }
        return s;
    }

    /// <summary>The blocking problems with their why and fix, or a one-line summary when there are
    /// none; then the notes. The first line sums the study up.</summary>
    public string Report()
    {
        var lines = Issues.Where(i => i.Blocking).Select(i => Advice.Explain(i.Message)).ToList();
        if (Ok)
            lines.Add(FlowSettings.Label(Type)
                + (Fluid != null ? " · fluid region " + Fluid.Name : "")
                + $" · {Solids.Count} solid bod{(Solids.Count == 1 ? "y" : "ies")}"
                + (Type == FlowType.ExternalAuto
                    ? $" · wind {Units.Show(Q.WindSpeed, Flow.WindSpeed, US)} towards {Flow.WindDir}"
                    : $" · {Inlets.Count()} inlet(s), {Outlets.Count()} outlet(s)"));
        lines.AddRange(Issues.Where(i => !i.Blocking).Select(i => "Note: " + i.Message));
        return string.Join("\n", lines);
    }

    void Add(string message, bool blocking, IEnumerable<Face>? faces = null) =>
        Issues.Add(new Issue { Message = message, Blocking = blocking, Faces = faces?.ToList() ?? new() });

    /// <summary>A port's values from its tag: an inlet's speed (a flow rate over the area), total
    /// pressure, fan curve, temperature and direction; an outlet's pressure (0 for an open boundary).</summary>
    static void Fill(Study s, Port p, Roles.Tag t)
    {
        p.Role = t.Role;
        if (t.Role != Role.Inlet) { p.PressurePa = t.Role == Role.Outlet ? t.Value : 0; return; }
        p.Dir = Roles.DirOf(s.Doc, t);
        p.TempC = t.TempC;
        p.Speed = t.Kind switch
        {
            "flow" => p.AreaM2 > 0 ? t.Value / p.AreaM2 : 0,
            "ptotal" or "fan" or "wind" => 0,
            _ => t.Value,
        };
        if (t.Kind == "ptotal") p.TotalPa = t.Value;
        if (t.Kind == "fan") { p.FanCurve = t.FanCurve; p.FanLinear = FanMath.IsLinear(t.Curve); }
    }

    /// <summary>The box side a flat face lies on ("xmin" … "zmax"), or null.</summary>
    static string? SideOf(Face f, Box bb)
    {
        Box r = f.Evaluator.RangeBox;
        double[] rmin = { r.MinPoint.X, r.MinPoint.Y, r.MinPoint.Z }, rmax = { r.MaxPoint.X, r.MaxPoint.Y, r.MaxPoint.Z };
        double[] bmin = { bb.MinPoint.X, bb.MinPoint.Y, bb.MinPoint.Z }, bmax = { bb.MaxPoint.X, bb.MaxPoint.Y, bb.MaxPoint.Z };
        for (int i = 0; i < 3; i++)
            if (rmax[i] - rmin[i] < TolCm)
            {
                if (Math.Abs(rmin[i] - bmin[i]) < TolCm) return "xyz"[i] + "min";
                if (Math.Abs(rmax[i] - bmax[i]) < TolCm) return "xyz"[i] + "max";
            }
        return null;
    }

    /// <summary>How high the solids reach above the ground side of the fluid box (m); the box's own
    /// height when there are no solids.</summary>
    static double HeightAboveGround(Study s)
    {
        int i = "xyz".IndexOf(s.GroundSide![0]);
        bool atMin = s.GroundSide.EndsWith("min");
        static double[] Lo(Box b) => new[] { b.MinPoint.X, b.MinPoint.Y, b.MinPoint.Z };
        static double[] Hi(Box b) => new[] { b.MaxPoint.X, b.MaxPoint.Y, b.MaxPoint.Z };
        Box fb = s.Fluid!.RangeBox;
        var boxes = s.Solids.Count > 0 ? s.Solids.Select(b => b.RangeBox).ToList() : new List<Box> { fb };
        double h = atMin ? boxes.Max(b => Hi(b)[i]) - Lo(fb)[i] : Hi(fb)[i] - boxes.Min(b => Lo(b)[i]);
        return h / 100;                              // cm to m
    }

    static string Names(IEnumerable<SurfaceBody> bodies) => string.Join(", ", bodies.Select(b => b.Name));
}
