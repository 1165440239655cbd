/*
 * Turns a study's stored heat settings into a plain-language report of where heat enters and
 * leaves a part, plus the contact settings between touching bodies. Contacts are stored as one
 * delimited string: ReadContacts parses it and WriteContacts rebuilds it. Touching finds which
 * solid pairs are actually in contact. Build walks inlets, outlets, tagged boundary rows and
 * per-body settings, and adds a line for each source and sink. It also sums heat in (W) and the
 * conductance out (W/K), then derives pass/fail checks and a rough temperature rise from those two
 * totals.
 */
using System.Globalization;
using Inventor;

namespace Calsavel;

/// <summary>How the two sides touch. A joint has its own resistance, and at a slow rise it decides where the heat goes and how warm each part's system gets.</summary>
public static class HeatSetup
{

    /// <summary>
    /// One contact setting between two bodies, named by A and B; Kind chooses which of R, Mm and K
    /// matter.
    /// </summary>
    public sealed class Contact
    {
        public string A, B, Kind = "perfect";
        public double R, Mm = 1, K = 3;
        /// <summary>
        /// Area-specific resistance in K·cm²/W. For a pad, Mm is converted to metres, divided by k,
        /// and multiplied by 1e4 to go from m² to cm²: 1 mm at k 3 gives 0.001/3·1e4 ≈ 3.33.
        /// "perfect" and any unrecognised kind give 0, as does a pad with a zero or negative
        /// thickness or k.
        /// </summary>
        public double RNow => Kind == "paste" ? 0.2 : Kind == "metal" ? 1.5 : Kind == "pad" ? (Mm > 0 && K > 0 ? Mm / 1000 / K * 1e4 : 0) : Kind == "r" ? R : 0;
        /// <summary>
        /// Label shown to the user, built from the same Kind branches as RNow so the two stay in
        /// step.
        /// </summary>
        public string Text => Kind == "paste" ? "Thermal paste · 0.2 K·cm²/W"
            : Kind == "metal" ? "Dry metal on metal · 1.5 K·cm²/W"
            : Kind == "pad" ? "Thermal pad " + Fmt.SigN(Mm, 3) + " mm, k " + Fmt.SigN(K, 3) + " W/m·K · " + Fmt.SigN(RNow, 3) + " K·cm²/W"
            : Kind == "r" ? "Resistance " + Fmt.SigN(R, 3) + " K·cm²/W"
            : "Perfect contact";
    }

    public static List<Contact> ReadContacts(FlowSettings f)
    {
        var o = new List<Contact>();
        // Records are separated by ';' and fields by '|', in the order A|B|Kind|R|Mm|K; a null
        // setting or empty string yields an empty list.
        foreach (var s in (f?.Contacts ?? "").Split(';', System.StringSplitOptions.RemoveEmptyEntries))
        {
            var p = s.Split('|');
            // Missing or unparsable numbers become 0, not the field defaults of 1 mm and k 3, so a
            // pad record without them has zero resistance.
            double D(int i) => p.Length > i && double.TryParse(p[i], System.Globalization.NumberStyles.Float, C, out var v) ? v : 0;
            // Records with fewer than three fields are dropped without notice.
            if (p.Length >= 3) o.Add(new Contact { A = p[0], B = p[1], Kind = p[2], R = D(3), Mm = D(4), K = D(5) });
        }
        return o;
    }

    /// <summary>
    /// Numbers use round-trip format in the invariant culture, so ReadContacts reads back exactly
    /// the values written here.
    /// </summary>
    public static string WriteContacts(IEnumerable<Contact> l) =>
        string.Join(";", l.Select(c => string.Join("|", c.A, c.B, c.Kind, c.R.ToString("R", C), c.Mm.ToString("R", C), c.K.ToString("R", C))));

    /// <summary>
    /// Matches the pair in either order; returns null when no contact is stored for it.
    /// </summary>
    public static Contact Find(List<Contact> l, string a, string b) =>
        l.FirstOrDefault(c => (c.A == a && c.B == b) || (c.A == b && c.B == a));

    // memoised per body set, keyed by the document's hash and the body names
    private static readonly Dictionary<string, List<(string, string)>> touchCache = new();

    // which pairs of bodies are actually in with each other (not near — in)
    public static List<(string A, string B)> Touching(Study st)
    {
        var pairs = new List<(string, string)>();
        try
        {
            var bb = st.Solids.ToList();
            if (bb.Count < 2) return pairs;
            // The key combines the document hash with the ordered body names, so editing the
            // document or changing the body set misses the cache.
            var key = Steps.Hash(st.Doc) + "|" + string.Join(",", bb.Select(b => b.Name));
            // The cached list object itself is returned, so every caller with the same key gets
            // the same instance.
            if (touchCache.TryGetValue(key, out var hit)) return hit;
            var mt = ((Inventor.Application)st.Doc.Parent).MeasureTools;
            const double tol = 0.01; // cm
            for (int i = 0; i < bb.Count; i++)
                for (int j = i + 1; j < bb.Count; j++)
                {
                    // Cheap bounding-box rejection on each axis, with 0.01 cm of slack, before the
                    // costly exact distance call.
                    var ra = bb[i].RangeBox; var rb = bb[j].RangeBox;
                    if (ra.MinPoint.X > rb.MaxPoint.X + tol || rb.MinPoint.X > ra.MaxPoint.X + tol) continue;
                    if (ra.MinPoint.Y > rb.MaxPoint.Y + tol || rb.MinPoint.Y > ra.MaxPoint.Y + tol) continue;
                    if (ra.MinPoint.Z > rb.MaxPoint.Z + tol || rb.MinPoint.Z > ra.MaxPoint.Z + tol) continue;
                    double d;
                    // If the distance measurement throws, the pair is treated as distance 0 and so
                    // counted as touching.
                    try { d = mt.GetMinimumDistance(bb[i], bb[j], InferredTypeEnum.kNoInference, InferredTypeEnum.kNoInference); }
                    catch { d = 0; }
                    if (d <= 0.001) pairs.Add((bb[i].Name, bb[j].Name));
                }
            // The cache is emptied completely once it holds more than 20 entries, which keeps its
            // size bounded.
            if (touchCache.Count > 20) touchCache.Clear();
            touchCache[key] = pairs;
        }
        catch { }
        // If anything above throws, the pairs found so far are returned and nothing is cached.
        return pairs;
    }

    // the direction Inventor draws as up, so "stands up" matches the screen
    public static string InventorUp(PartDocument doc)
    {
        try
        {
            var u = doc.DisplaySettings.GroundPlaneSettings.UpDirection;
            double[] v = { u.X, u.Y, u.Z };
            // Picks the axis with the largest absolute component: an up vector of (0, 0.9, -0.3)
            // gives index 1, so "+Y".
            int best = Enumerable.Range(0, 3).OrderByDescending(i => Math.Abs(v[i])).First();
            return (v[best] < 0 ? "-" : "+") + "XYZ"[best];
        }
        catch { return "+Z"; }
    }

    // ---------------- the overview: every source one by one, where the heat goes ----------------

    private static readonly System.Globalization.CultureInfo C = System.Globalization.CultureInfo.InvariantCulture;

    public sealed class Line { public string Text; public string RowKey; public bool In, Hint; }
    /// <summary>
    /// Result of Build: the In and Out lines each point at a settings row through RowKey, and
    /// Checks pairs a message with a tone of red, amber or green.
    /// </summary>
    public sealed class Overview
    {
        public List<Line> In = new(), Out = new();
        public List<(string Text, string Tone)> Checks = new();
        /// <summary>
        /// Counts sinks that have no temperature of their own and so fall back to the room
        /// temperature.
        /// </summary>
        public int RoomUsers;
        /// <summary>
        /// Total heat entering in watts, from fixed powers, fluxes times area, and body powers.
        /// </summary>
        public double PowerW;
        public string AddWayOutKey;  // the row to give a way out to
    }

    private static double Area(IEnumerable<Face> fs) => fs.Sum(Geometry.AreaM2);

    /// <summary>
    /// Total face area of a body; any failure while reading faces gives 0.
    /// </summary>
    private static double AreaOf(SurfaceBody b)
    {
        try
        {
            double a = 0;
            foreach (Face f in b.Faces) a += Geometry.AreaM2(f);
            return a;
        }
        catch { return 0; }
    }

    public static Overview Build(PartDocument doc, Study st)
    {
        var ov = new Overview();
        var f = st.Flow;
        // Only internal-flow studies with flow settings get a report; otherwise an empty Overview
        // comes back.
        if (f == null || st.Type != FlowType.Internal)
            return ov;
        bool us = st.US;
        string ShowTemp(double c) => Units.Show(Q.Temperature, c, us);
        double roomC = f.RoomC ?? Job.Fluid(st).Item4;
        bool anchor = false;
        // wayOutW adds up in W/K how easily heat leaves, so PowerW / wayOutW estimates a
        // temperature rise.
        double wayOutW = 0; bool anyWayOut = false;

        // boundaries, named as the user called them
        List<BRow> rows;
        // If the boundary rows cannot be built, the report continues with none, so RowKey lookups
        // return null.
        try { rows = BoundaryModel.Build(doc, st); } catch { rows = new List<BRow>(); }

        // the inlets hold the fluid at a temperature — an anchor whatever else says
        foreach (var p in st.Inlets)
        {
            anchor = true;
            // The label keeps only the text before the first " (".
            ov.In.Add(new Line { In = true, Text = (p.Label ?? p.Patch).Split(" (")[0] + ": the fluid comes in at " + ShowTemp(p.TempC ?? Job.Fluid(st).Item4), RowKey = RowOf(rows, p.Faces) });
        }

        // the cooling the fluid takes away starts as what comes in warming it: mdot·cp·dT
        double flux = 0;
        try
        {
            double cp = (Job.Fluid(st).Name ?? "").StartsWith("Water") ? 4180 : 1006;
            // Sum of speed·area is a volume flow in m³/s; times density it becomes kg/s, and times
            // cp it becomes W/K. Water uses 4180 J/kg·K and any other fluid 1006.
            flux = st.Inlets.Sum(p => p.Speed * p.AreaM2) * Job.Fluid(st).Rho * cp;
        }
        catch { }

        // the outlets carry the heat away with the fluid
        foreach (var p in st.Outlets)
        {
            anyWayOut = true;
            // The estimate is shown only on the first outlet, scaled to watts per 10 K of warming.
            ov.Out.Add(new Line { Text = (p.Label ?? p.Patch).Split(" (")[0] + ": the flow carries it out" + (flux > 0 && p == st.Outlets.First() ? " (~" + Fmt.SigN(flux * 10, 2) + " W per 10 K the fluid warms)" : ""), RowKey = RowOf(rows, p.Faces) });
        }
        wayOutW += flux;


        foreach (var r in rows)
        {
            var t = r.Tag;
            // Rows without a heat tag, or without faces, add nothing.
            if (t == null || !t.IsHeat || r.Faces.Count == 0) continue;
            // Indented rows belonging to a body are prefixed with that body's name so that rows
            // with the same label stay distinct.
            string w = r.Indent > 0 && r.Body != null ? r.Body.Name + " · " + r.Label : r.Label;
            double a = Area(r.Faces);
            switch (t.Kind)
            {
                case "heat_power": ov.In.Add(new Line { In = true, Text = w + ": " + Fmt.SigN(t.Value, 3) + " W", RowKey = r.Key }); ov.PowerW += t.Value; break;
                case "heat_flux": ov.In.Add(new Line { In = true, Text = $"{w}: {Fmt.SigN(t.Value, 3)} W/m² (= {Fmt.SigN(t.Value * a, 3)} W)", RowKey = r.Key }); ov.PowerW += t.Value * a; break;
                // A held temperature counts as a strong sink of 100 W/m²·K times its area.
                case "heat_temp": anchor = anyWayOut = true; ov.Out.Add(new Line { Text = w + ": held at " + ShowTemp(t.Value) + " (takes or gives heat)", RowKey = r.Key }); wayOutW += 100 * a; break;
                case "heat_room":
                    anyWayOut = anchor = true;
                    if (t.TaC == null) ov.RoomUsers++;
                    ov.Out.Add(new Line { Text = w + ": to the still room air at " + ShowTemp(t.TaC ?? roomC), RowKey = r.Key });
                    // Still room air counts as 6 W/m²·K: 0.01 m² adds 0.06 W/K.
                    wayOutW += 6 * a; break;
                case "heat_h": // a fan, a breeze, a liquid or anything else moving
                    anyWayOut = anchor = true;
                    if (t.TaC == null) ov.RoomUsers++;
                    ov.Out.Add(new Line { Text = $"{w}: {HeatCards.Title(t).ToLowerInvariant()}, h {Fmt.SigN(t.Value, 3)} W/m²·K to {ShowTemp(t.TaC ?? roomC)}", RowKey = r.Key });
                    wayOutW += t.Value * a; break;
            }
        }

        // the body conditions; the faces they leave on are left empty when one covers them
        if (f.Conduction)
        {
            foreach (var body in st.Solids)
            {
                var bt = Store.ReadBody(body) ?? new BodyTag();
                string key = "body:" + body.Name;
                if (bt.PowerW > 0) { ov.In.Add(new Line { In = true, Text = body.Name + ": makes " + Fmt.SigN(bt.PowerW, 3) + " W inside", RowKey = key }); ov.PowerW += bt.PowerW; }
                if (bt.Outside == "room" || bt.Outside == "h")
                {
                    anchor = anyWayOut = true;
                    if (bt.OutsideTaC == null) ov.RoomUsers++;
                    string to = bt.Outside == "room" ? "the still room air" : HeatCards.Title("heat_h", bt.OutsidePreset).ToLowerInvariant() + ", h " + Fmt.SigN(bt.OutsideH, 3) + " W/m²·K,";
                    ov.Out.Add(new Line { Text = $"{body.Name} · all other faces: to {to} at {ShowTemp(bt.OutsideTaC ?? roomC)}", RowKey = key });
                    // Only half the body's total area is counted, at 6 W/m²·K for room air or at
                    // the body's own h.
                    wayOutW += (bt.Outside == "room" ? 6 : bt.OutsideH) * AreaOf(body) * 0.5;
                }
                else if (!body.Faces.Cast<Face>().All(x => BoundaryModel.Wetted(st).Contains(BoundaryModel.Key(x))))
                {
                    // The hint is shown only when some face is not wetted by the fluid; a fully
                    // wetted body has no left-over faces.
                    ov.Out.Add(new Line { Hint = true, Text = body.Name + " · all other faces: insulated, so no heat leaves there (change it)", RowKey = key });
                }
            }

            // The target for adding a way out is the first insulated-faces hint, otherwise the
            // first solid; it is set only when conduction is on.
            ov.AddWayOutKey = ov.Out.FirstOrDefault(l => l.Hint)?.RowKey ?? st.Solids.Select(b => "body:" + b.Name).FirstOrDefault();
        }

        if (f.SunOn)
            ov.In.Add(new Line { In = true, Text = "The sun: " + Fmt.SigN(f.SunG, 3) + " W/m² on the faces given to the room", RowKey = null });

        // checks
        if (!anchor) ov.Checks.Add(("No temperature is set anywhere: give an inlet, a face held at a temperature, or a face to the room air. Without one the temperatures have no anchor.", "red"));
        else ov.Checks.Add(("A temperature is set: " + (st.Inlets.Any() ? "the inlets'" : "on the faces to the surroundings") + ".", "green"));
        // The red check fires when heat has nowhere to go and something drives it: any power, any
        // In line other than an inlet line (for example the sun), or inlets at more than one
        // temperature.
        if (!anyWayOut && (ov.PowerW > 0 || ov.In.Any(l => !l.Text.Contains("comes in")) || st.Inlets.Select(p => p.TempC ?? Job.Fluid(st).Item4).Distinct().Count() > 1))
            ov.Checks.Add(("The heat has no way out: add an outlet, or give faces to the room air, a breeze, a liquid or a temperature.", "red"));
        else if (anyWayOut)
            ov.Checks.Add(("The heat can leave: " + string.Join(", ", new[] { st.Outlets.Any() ? "through the outlets" : null, ov.Out.Any(l => l.RowKey != null && !l.Hint && !st.Outlets.Any(p => RowOf(rows, p.Faces) == l.RowKey)) ? "through faces to the surroundings" : null }.Where(x => x != null)) + ".", "green"));
        if (ov.PowerW > 0 && wayOutW > 0)
        {
            // Worked example: 5 W in over 0.5 W/K gives dT 10 K. roomLimit stays NaN when no limit
            // is set, which leads to the green message.
            double dT = ov.PowerW / wayOutW, roomLimit = f.LimitC == null ? double.NaN : f.LimitC.Value - roomC;
            if (!double.IsNaN(roomLimit) && dT > roomLimit)
                ov.Checks.Add(($"{Fmt.SigN(ov.PowerW, 3)} W in, but what can leave takes only ~{Fmt.SigN(wayOutW, 2)} W per kelvin: about {Fmt.SigN(dT, 2)} K above the room, over your limit of {ShowTemp(f.LimitC.Value)}. Give it more ways out (a fan, more area) or less power, unless that is what you want to find out.", "amber"));
            else
                ov.Checks.Add(($"{Fmt.SigN(ov.PowerW, 3)} W in: what can leave takes ~{Fmt.SigN(wayOutW, 2)} W per kelvin, so the fluid and the outside warm by roughly {Fmt.SigN(dT, 2)} K; the hottest place is warmer (the run gives it).", "green"));
        }
        return ov;
    }

    // the boundary row (not a body row) that holds the first of these faces
    private static string RowOf(List<BRow> rows, List<Face> faces)
    {
        // Only the first face is used to find the row; null when there are no faces.
        if (faces == null || faces.Count == 0) return null;
        int k = faces[0].TransientKey;
        // Matching is by transient key, and body rows are skipped so the key always names a
        // boundary row, or is null if none holds the face.
        return rows.FirstOrDefault(r => r.Faces.Any(x => x.TransientKey == k) && r.Kind != "body")?.Key;
    }
}
