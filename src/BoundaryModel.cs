/*
 * Turns a part's bodies and their stored face roles into a flat list of BRow entries for display,
 * and writes role edits back to faces, edges and bodies. Build drives the read side: it groups
 * fluid faces into patches through Patches and SurfaceKey, finds where the fluid meets solid
 * bodies through Against and Wetted, and fills each row's texts through Describe and ValueText.
 * Faces are identified throughout by the transient-key string from Key, so rows, problem lookups
 * and caches only line up while those keys hold. Against and Wetted keep static caches keyed by
 * the Steps.Hash document signature. SetTag, Remove, Split, Merge and AddGroup change the stored
 * roles and group ids that the next Build reads.
 */
using System.Globalization;
using Inventor;

namespace Calsavel;

/// <summary>Read the part: faces + tags. Shared by the dialog and the report.</summary>
public static class BoundaryModel
{
    /// <summary>
    /// Formats interpolated text with the invariant culture, so numbers always use a dot as the
    /// decimal separator.
    /// </summary>
    static string Inv(FormattableString s) => FormattableString.Invariant(s);
    /// <summary>
    /// Invariant culture shared by every number-to-text conversion in this class.
    /// </summary>
    static readonly CultureInfo C = CultureInfo.InvariantCulture;
    /// <summary>A face's stable identity across re-reads: its transient key.</summary>
    public static string Key(Face f) => "f" + f.TransientKey.ToString(C);

    /// <summary>
    /// Labels for the six sides of an ExternalBox fluid; Build looks up OuterSide values here with
    /// the indexer, so a side name outside these six keys would throw.
    /// </summary>
    static readonly Dictionary<string, string> SideLabel = new()
    {
        ["xmin"] = "−X side", ["xmax"] = "+X side", ["ymin"] = "−Y side",
        ["ymax"] = "+Y side", ["zmin"] = "−Z side", ["zmax"] = "+Z side",
    };

    // The fluid's faces that some solid body reaches, keyed by fluid face → solid
    // body name. Cached by document state, so the per-step lookups during a build
    // reuse one scan.
    static readonly Dictionary<string, Dictionary<string, string>> againstCache = new();
    /// <summary>
    /// Matches each fluid face to a solid face with nearly the same area and bounding box, and
    /// takes that solid's body name. The returned map is the cached instance itself, so it is
    /// shared with later callers for the same signature. If anything throws, the partly filled map
    /// is returned uncached.
    /// </summary>
    public static Dictionary<string, string> Against(Study st)
    {
        var map = new Dictionary<string, string>();
        try
        {
            // With no fluid or no solids there is nothing to compare, so the empty map is returned
            // and nothing is cached.
            if (st.Fluid == null || st.Solids.Count == 0) return map;
            // A null signature turns caching off for this call: the scan runs and its result is
            // not stored.
            var sig = Steps.Hash(st.Doc);
            if (sig != null && againstCache.TryGetValue(sig, out var cached)) return cached;
            var infos = st.Solids.SelectMany(b => b.Faces.Cast<Face>()
                .Select(f => (Body: b.Name, Info: Extent(f)))).ToList();
            foreach (Face ff in st.Fluid.Faces)
            {
                var info = Extent(ff);
                // Faces with zero or negative area are skipped, since the relative area test would
                // have no room.
                if (info.Area <= 0) continue;
                // Box tolerance is 0.5 % of the face's largest box dimension, floored at 1e-6
                // before scaling; e.g. a box 0.2 × 0.1 × 0 gives tol 0.001.
                var tol = 0.005 * Math.Max(1e-6, Enumerable.Range(0, 3).Max(i => info.Max[i] - info.Min[i]));
                // Area must agree within 0.5 % and all six box coordinates within tol; for area
                // 0.02 the area tolerance is 0.0001. The first solid face that passes wins.
                var hit = infos.FirstOrDefault(x => Math.Abs(x.Info.Area - info.Area) <= 0.005 * info.Area
                    && Enumerable.Range(0, 3).All(i => Math.Abs(x.Info.Min[i] - info.Min[i]) <= tol
                        && Math.Abs(x.Info.Max[i] - info.Max[i]) <= tol));
                // With no match FirstOrDefault returns the default tuple, whose Body is null, so
                // the face is left out.
                if (hit.Body != null) map[Key(ff)] = hit.Body;
            }
            if (sig != null)
            {
                // The cache is emptied once it holds more than 20 signatures, before the new entry
                // goes in.
                if (againstCache.Count > 20) againstCache.Clear();
                againstCache[sig] = map;
            }
        }
        catch { }
        return map;
    }

    /// <summary>Solid faces that the fluid also has: the interface where a solid
    /// body meets the fluid. Cached by document state.</summary>
    static readonly Dictionary<string, HashSet<string>> wetCache = new();
    /// <summary>
    /// The reverse of Against: it tests each solid face against all fluid faces with the same area
    /// and box tolerances, and collects the keys of the solid faces that match. Caching, the
    /// null-signature rule and the partial result on exceptions work as in Against.
    /// </summary>
    public static HashSet<string> Wetted(Study st)
    {
        var set = new HashSet<string>();
        try
        {
            if (st.Fluid == null || st.Solids.Count == 0) return set;
            var sig = Steps.Hash(st.Doc);
            if (sig != null && wetCache.TryGetValue(sig, out var cached)) return cached;
            // Extents of all fluid faces, computed once for the whole loop over solid faces.
            var pairs = st.Fluid.Faces.Cast<Face>().Select(WetExtent).ToList();
            foreach (SurfaceBody b in st.Solids)
                foreach (Face sf in b.Faces)
                {
                    var info = WetExtent(sf);
                    if (info.Area <= 0) continue;
                    // Same tolerance as in Against, but scaled by the solid face's own box.
                    var tol = 0.005 * Math.Max(1e-6, Enumerable.Range(0, 3).Max(i => info.Max[i] - info.Min[i]));
                    bool hit = pairs.Any(x => Math.Abs(x.Area - info.Area) <= 0.005 * info.Area
                        && Enumerable.Range(0, 3).All(i => Math.Abs(x.Min[i] - info.Min[i]) <= tol
                            && Math.Abs(x.Max[i] - info.Max[i]) <= tol));
                    if (hit) set.Add(Key(sf));   // the same facet, seen from both sides
                }
            if (sig != null)
            {
                if (wetCache.Count > 20) wetCache.Clear();
                wetCache[sig] = set;
            }
        }
        catch { }
        return set;
    }

    /// <summary>
    /// Returns a face's area from Geometry.AreaM2 and the min and max corners of its evaluator
    /// range box as [x, y, z] arrays, in the range box's own units.
    /// </summary>
    internal static (double Area, double[] Min, double[] Max) Extent(Face f)
    {
        Box box = f.Evaluator.RangeBox;
        return (Geometry.AreaM2(f), new[] { box.MinPoint.X, box.MinPoint.Y, box.MinPoint.Z },
            new[] { box.MaxPoint.X, box.MaxPoint.Y, box.MaxPoint.Z });
    }

    /// <summary>
    /// Gives the same tuple as Extent; Wetted uses this one.
    /// </summary>
    internal static (double Area, double[] Min, double[] Max) WetExtent(Face f)
    {
        Box box = f.Evaluator.RangeBox;
        return (Geometry.AreaM2(f), new[] { box.MinPoint.X, box.MinPoint.Y, box.MinPoint.Z },
            new[] { box.MaxPoint.X, box.MaxPoint.Y, box.MaxPoint.Z });
    }

    /// <summary>
    /// Builds the display rows in a fixed order: the fluid boundary rows (automatic sides or
    /// patches), then porous bodies, then each solid body followed by its tagged faces and, when
    /// expanded, its untagged faces, and last, for internal flow, the contact and opening rows.
    /// expanded holds body names whose remaining faces get one row each.
    /// </summary>
    public static List<BRow> Build(PartDocument doc, Study st, ISet<string>? expanded = null)
    {
        var rows = new List<BRow>();
        // Face key to a flag that is true if any issue naming that face is blocking.
        var problems = st.Issues.SelectMany(i => i.Faces.Select(f => (Key(f), i.Blocking)))
                                .GroupBy(x => x.Item1).ToDictionary(g => g.Key, g => g.Any(x => x.Blocking));
        // Status mark for a row: ✗ if any face has a blocking issue, ! if faces have only
        // non-blocking issues, otherwise ● when set and · when not. With no faces the result
        // depends on set alone.
        string Dot(IEnumerable<Face> faces, bool set)
        {
            bool? bad = null; foreach (var f in faces) if (problems.TryGetValue(Key(f), out var b)) bad = (bad ?? false) | b;
            return bad == true ? "✗" : bad == false ? "!" : set ? "●" : "·";
        }

        // Automatic external flow has no fluid faces to read; its four sides come from the flow
        // settings.
        if (st.Type == FlowType.ExternalAuto) rows.AddRange(AutoSides(st));
        if (st.Type != FlowType.ExternalAuto && st.Fluid != null)
        {
            // An ExternalBox uses only the faces listed in OuterSide; other flow types use every
            // face Roles gives for the fluid.
            var fb = st.Type == FlowType.ExternalBox ? st.OuterSide.Keys.ToList() : Roles.Faces(st.Fluid).ToList();
            // Only internal flow looks for solids touching the fluid; other types get an empty map
            // so the lookup below finds nothing.
            var against = st.Type == FlowType.Internal ? Against(st) : new Dictionary<string, string>();
            foreach (var patch in Patches(fb))
            {
                // A patch's tag and group come from its first face; Patches only merges faces of
                // equal role or shared group.
                var tag = Roles.Read(patch[0]);
                string grp = Roles.Group(patch[0]);
                // Side label for box faces; otherwise "face N (shape)" for a single face or "N
                // faces (shape)" for a patch, the shape taken from the first face.
                string label = st.Type == FlowType.ExternalBox && st.OuterSide.TryGetValue(patch[0], out var sd)
                    ? SideLabel[sd]
                    : patch.Count == 1 ? $"face {Index(st.Fluid, patch[0])} ({Shape(patch[0])})"
                    : $"{patch.Count} faces ({Shape(patch[0])})";
                // Named groups key as group:id so the row follows the group; other patches key on
                // their first face's transient key.
                var r = new BRow
                {
                    Key = grp != null ? "group:" + grp : "patch:" + Key(patch[0]),
                    Kind = grp != null ? "group" : "patch",
                    Label = st.Fluid.Name + " · " + label
                            + (patch.Count > 1 && st.Type == FlowType.ExternalBox ? $" ({patch.Count} faces)" : "")
                            + (against.TryGetValue(Key(patch[0]), out var sn) ? " · against " + sn : ""),
                    Body = st.Fluid, Faces = patch, Tag = tag, Default = "Wall (no-slip)",
                    OutNormal = Geometry.Normal(patch[0]),
                };
                Describe(r, st);
                r.Dot = Dot(patch, tag != null);
                rows.Add(r);
            }
        }
        foreach (SurfaceBody b in st.Porous)
        {
            // A body without a stored tag is shown with a fresh BodyTag's values.
            BodyTag pt = Store.ReadBody(b) ?? new BodyTag();
            var pr = new BRow { Key = "porous:" + b.Name, Kind = "porous", Label = b.Name + " · porous",
                Body = b, Faces = Roles.Faces(b).ToList(), Default = "the flow passes through it" };
            pr.TypeText = "Porous · " + (pt.PorMode == "plate" ? "perforated plate"
                        : pt.PorMode == "screen" ? "wire screen" : "from its datasheet");
            pr.ValueText = pt.PorMode == "plate"
                ? $"{Fmt.SigN(pt.PorOpen * 100, 3)} % open, holes {Fmt.SigN(pt.PorHoleMm, 3)} mm, {Fmt.SigN(pt.PorThickMm, 3)} mm thick"
                : pt.PorMode == "screen" ? Fmt.SigN(pt.PorOpen * 100, 3) + " % open"
                : pt.PorDp1 > 0 ? Fmt.SigN(pt.PorDp1, 4) + " Pa at " + Fmt.SigN(pt.PorV1, 3) + " m/s"
                  + (pt.PorDp2 > 0 ? $", {Fmt.SigN(pt.PorDp2, 4)} Pa at {Fmt.SigN(pt.PorV2, 3)} m/s" : "")
                : "resistance not given yet";
            pr.DirText = "";
            // With no faces passed, the mark is ● when a first datasheet point is given or the
            // mode is not "datasheet", and · otherwise.
            pr.Dot = Dot(Enumerable.Empty<Face>(), pt.PorDp1 > 0 || pt.PorMode != "datasheet");
            rows.Add(pr);
        }
        foreach (SurfaceBody b in st.Solids)
        {
            var t = Store.ReadBody(b);
            var body = new BRow { Key = "body:" + b.Name, Kind = "body", Label = b.Name + " · solid body",
                Body = b, Faces = Roles.Faces(b).ToList(), Default = "Wall (no-slip)",
                Tag = t != null && t.Boundary == Role.SlipSymmetry ? new Roles.Tag { Role = Role.SlipSymmetry } : null };
            body.TypeText = (body.Tag != null ? Roles.Info(body.Tag.Role).Label : "Wall (no-slip)") + " · all other faces";
            body.ValueText = "";
            body.DirText = "";
            if (st.Type == FlowType.Internal && st.Fluid != null)
            {
                // Fluid faces that Against assigned to this body, turned back into Face objects
                // and labelled by their 1-based index in the fluid.
                var touches = Against(st).Where(kv => kv.Value == b.Name)
                    .Select(kv => st.Fluid.Faces.Cast<Face>().FirstOrDefault(f => Key(f) == kv.Key))
                    .Where(f => f != null)
                    .Select(f => st.Fluid.Name + " · face " + Index(st.Fluid, f)).ToList();
                // The list is shown only when conduction is off; with conduction on, the material
                // text below fills ValueText instead.
                if (touches.Count > 0 && !(st.Flow?.Conduction ?? false))
                {
                    body.ValueText = "touches the fluid at " + string.Join(", ", touches.Take(3))
                        + (touches.Count > 3 ? " …" : "") + (st.Flow?.HeatOn ?? false ? ": give its heat there" : "");
                }
            }
            // Outside heat settings and material apply only when heat is on with conduction
            // through the solids.
            var setOutside = st.Flow?.HeatOn == true && st.Flow.Conduction;
            var suggested = false;
            if (setOutside)
            {
                var (mat, heuristic) = Materials.For(t, b);
                // A material counts as suggested when Materials.For picked it by heuristic and the
                // tag names no material.
                suggested = heuristic && string.IsNullOrEmpty(t?.Material);
                // Shows the material name up to its first " (", then a suggestion or source note,
                // the power made and the coating thickness when these are above zero.
                body.ValueText = mat.Name.Split(" (")[0]
                    + (heuristic && string.IsNullOrEmpty(t?.Material) ? " (suggested: confirm it)" : mat.Name.EndsWith(" (from Inventor)") ? " (from Inventor)" : "")
                    + ((t?.PowerW ?? 0) > 0 ? " · makes " + Fmt.SigN(t!.PowerW, 3) + " W" : "")
                    + ((t?.CoatMm ?? 0) > 0 ? " · coated " + Fmt.SigN(t!.CoatMm, 2) + " mm" : "");
                // Tag values other than "room" and "h", including a missing tag, select the
                // heat_none card.
                var outCard = t?.Outside switch
                {
                    "room" => "heat_room", "h" => "heat_h", _ => "heat_none",
                };
                body.TypeText = HeatCards.Title(outCard, t?.OutsidePreset)
                    + (outCard == "heat_h" ? " h " + Fmt.SigN(t!.OutsideH, 3) : "") + " · all other faces";
                // When every face of the body touches the fluid, no outside face is left for the
                // default, so the type text says so.
                if (body.Faces.Count > 0 && body.Faces.All(f => Wetted(st).Contains(Key(f))))
                    body.TypeText = "All its faces against the fluid";
            }
            // Dot over no faces with set true always yields ●, so a suggested material turns the
            // mark into ○.
            body.Dot = Dot(Enumerable.Empty<Face>(), set: true);
            if (suggested && body.Dot == "●") body.Dot = "○";
            rows.Add(body);

            // Only faces with a stored role get their own rows under the body.
            var perFace = Roles.Faces(b).ToList().Where(f => Roles.Read(f) != null).ToList();
            var headed = setOutside;
            var painted = new HashSet<string>();
            // Faces sharing a group id form one row; ungrouped faces fall back to their own key
            // and so stand alone.
            foreach (var grp in perFace.GroupBy(f => Roles.Group(f) ?? Key(f)))
            {
                var fs = grp.ToList();
                var tag = Roles.Read(fs[0]);
                var r = new BRow
                {
                    Key = Roles.Group(fs[0]) != null ? "group:" + Roles.Group(fs[0]) : "face:" + Key(fs[0]),
                    Kind = Roles.Group(fs[0]) != null ? "group" : "face",
                    Label = fs.Count == 1 ? $"face {Index(b, fs[0])} ({Shape(fs[0])})" : $"{fs.Count} faces picked together",
                    Indent = 1, Body = b, Faces = fs, Tag = tag, Default = "Wall (no-slip)",
                };
                Describe(r, st);
                r.Dot = Dot(fs, set: true);
                // When the body has an outside heat default, a heat tag on a face is shown as
                // overriding it.
                if (headed && tag != null && tag.IsHeat) r.TypeText = HeatCards.Title(tag) + " · overrides the default";
                rows.Add(r);
                // Faces already shown are recorded so the expanded listing below does not repeat
                // them.
                foreach (var f in fs) painted.Add(Key(f));
            }
            if (expanded != null && expanded.Contains(b.Name))
                foreach (Face f in b.Faces)
                    if (!painted.Contains(Key(f)))
                    {
                        // The default is the body's type text up to the first '·', e.g. "Wall
                        // (no-slip) · all other faces" gives "Wall (no-slip)".
                        var r = new BRow { Key = "face:" + Key(f), Kind = "face", Label = $"face {Index(b, f)} ({Shape(f)})",
                            Indent = 1, Body = b, Faces = new List<Face> { f }, Default = body.TypeText.Split('·')[0].Trim() };
                        Describe(r, st);
                        r.Dot = "·";
                        rows.Add(r);
                    }
        }
        if (st.Type == FlowType.Internal)
        {
            // Contacts between the solids: one row per pair of bodies that touch.
            if (st.Flow?.HeatOn == true && st.Flow.Conduction && st.Solids.Count > 1)
            {
                var pairs = HeatSetup.Touching(st);
                var contacts = HeatSetup.ReadContacts(st.Flow);
                rows.Add(new BRow
                {
                    Key = "contacts", Kind = "contacts", Label = "Contacts between solid bodies",
                    Editable = false, Dot = "●",
                    TypeText = pairs.Count == 0 ? "none touch" : $"{pairs.Count} found by Calsavel",
                    ValueText = pairs.Count == 0 ? "" : "click one to set it", DirText = "",
                });
                // One row per touching pair, each pair named by body names a and b.
                foreach (var (a, b) in pairs)
                {
                    // A contact stored in the flow settings for this pair takes precedence over
                    // the bodies' own resistances.
                    var hit = HeatSetup.Find(contacts, a, b);
                    var ba = st.Solids.FirstOrDefault(x => x.Name == a);
                    var bb = st.Solids.FirstOrDefault(x => x.Name == b);
                    // The larger of the bodies' own two, so the row shows what will be set.
                    var baseR = Math.Max(Store.ReadBody(ba)?.ContactR ?? 0, Store.ReadBody(bb)?.ContactR ?? 0);
                    // Dot is ● when a stored contact or a body resistance exists, and ○ when the
                    // pair falls back to perfect contact.
                    rows.Add(new BRow
                    {
                        Key = "contact:" + a + "|" + b, Kind = "contact",
                        Label = a + " ↔ " + b, Indent = 1, Body = ba, Side = b,
                        Dot = hit != null || baseR > 0 ? "●" : "○",
                        TypeText = hit?.Text ?? (baseR > 0
                            ? "Resistance " + Fmt.SigN(baseR, 3) + " K·cm²/W (the bodies' own)"
                            : "Perfect contact · default"),
                        ValueText = "", DirText = "",
                    });
                }
            }
            // Opening rows appear only for internal flow with no fluid body; each opening is a
            // (body, edge, tag) tuple, numbered from 1.
            if (st.Fluid == null)
            foreach (var o in st.Openings.Select((o, n) => (o, n + 1)))
            {
                var (opening, i) = o;
                // The opening's loop gives the hydraulic diameter, shown in mm after multiplying
                // by 1000, and the area used for the value text; without a loop the area is 0.
                var loop = Geometry.OpeningLoop(opening.Item2);
                var r = new BRow
                {
                    Key = "opening:" + opening.Item2.TransientKey.ToString(C), Kind = "opening",
                    Label = $"Opening {i} on {opening.Item1.Name}" + (loop != null ? Inv($" (D_h {loop.HydraulicD * 1000:0.#} mm)") : ""),
                    Body = opening.Item1, Edge = opening.Item2, Tag = opening.Item3, Indent = 0,
                    OpeningArea = loop?.Area ?? 0,
                };
                Describe(r, st);
                r.Dot = "●";
                rows.Add(r);
            }
        }
        return rows;
    }

    /// <summary>
    /// 1-based position of the face in the body's face list, compared by transient key; 0 when the
    /// face is not found.
    /// </summary>
    static int Index(SurfaceBody b, Face f) { int i = 0; foreach (Face g in b.Faces) { i++; if (g.TransientKey == f.TransientKey) return i; } return 0; }

    /// <summary>
    /// Short shape word for labels; any failure reading the surface type gives "face".
    /// </summary>
    static string Shape(Face f)
    {
        try { return f.SurfaceType == SurfaceTypeEnum.kPlaneSurface ? "flat" : f.SurfaceType == SurfaceTypeEnum.kCylinderSurface ? "cylindrical" : "curved"; }
        catch { return "face"; }
    }

    /// <summary>
    /// Fills a row's type, value and direction texts from its tag, or shows its default when
    /// untagged.
    /// </summary>
    static void Describe(BRow r, Study st)
    {
        var t = r.Tag;
        if (t == null) { r.TypeText = r.Default + " · default"; r.ValueText = ""; r.DirText = ""; return; }
        r.TypeText = Roles.Info(t.Role).Label;
        // Openings use the loop area stored on the row; face rows use the sum of their faces'
        // areas.
        r.ValueText = ValueText(t, r.Kind == "opening" ? r.OpeningArea : r.Faces.Sum(Geometry.AreaM2), st);
        // Only inlets have a direction: internal inlets always point along the face normal, other
        // inlets show their vector.
        r.DirText = t.Role == Role.Inlet ? (st.Type == FlowType.Internal ? "normal to the face" : DirText(t.DirVector)) : "";
    }

    /// <summary>
    /// Turns a tag's value into display text for its role, using the study's unit system. Roles not
    /// listed, and walls without heat, give an empty string.
    /// </summary>
    public static string ValueText(Roles.Tag t, double areaM2, Study st)
    {
        switch (t.Role)
        {
            case Role.Inlet:
                var us = st.US;
                // Wind inlets show the basic wind speed; when a profile is on with a positive
                // inlet speed, the speed at the reference height is appended.
                if (t.Kind == "wind")
                    return "v_b,0 " + Units.Show(Q.WindSpeed, t.Value, us) + " · EN 1991-1-4"
                        + (st.WindProfile && st.InletVelocity > 0 ? $" (= {Units.Show(Q.WindSpeed, st.InletVelocity, us)} at {Units.Show(Q.Length, st.ProfileZref, us)})" : "");
                if (t.Kind == "flow")
                {
                    var qty = st.Type == FlowType.Internal ? Q.Speed : Q.WindSpeed;
                    // Flow rate is also shown as mean speed, flow divided by area, e.g. 0.01 over
                    // 0.02 gives 0.5; a zero area omits it.
                    return Units.Show(Q.FlowRate, t.Value, us) + (areaM2 > 0 ? " (= " + Units.Show(qty, t.Value / areaM2, us) + ")" : "");
                }
                if (t.Kind == "ptotal") return "total " + Units.Show(Units.PressureOf(st), t.Value, us);
                if (t.Kind == "fan") return FanEditor.Summary(t.FanCurve, us);
                // Any other inlet kind is shown as a plain speed.
                return Units.Show(st.Type == FlowType.Internal ? Q.Speed : Q.WindSpeed, t.Value, us);
            case Role.Outlet:        return Units.Show(Units.PressureOf(st), t.Value, st.US);
            case Role.Ground:
                // A tag without a terrain falls back to category "II".
                var tr = Terrain.Of(t.Terrain ?? "II");
                return $"terrain {tr.Cat} (z0 {Units.Show(Q.Length, tr.Z0, st.US)})";
            case Role.Wall when t.IsHeat:
                // Emissivity is appended only when it is above zero, and the room temperature only
                // when one is set.
                var em = t.Emis > 0 ? " · emissivity " + t.Emis.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "";
                var amb = t.TaC is double a ? " at " + Units.Show(Q.Temperature, a, st.US) : "";
                return (t.Kind switch
                {
                    "heat_power" => "heat " + Fmt.Sig4(t.Value) + " W",
                    "heat_flux"  => "heat " + Fmt.Sig4(t.Value) + " W/m²",
                    "heat_temp"  => "held at " + Units.Show(Q.Temperature, t.Value, st.US),
                    "heat_room"  => "still room air" + amb,
                    "heat_h"     => "h " + Fmt.SigN(t.Value, 3) + " W/m²·K to "
                        + (t.TaC is double ta ? Units.Show(Q.Temperature, ta, st.US) : "the room air"),
                    _            => "insulated",
                }) + em;
            default: return "";
        }
    }
    /// <summary>
    /// Components with absolute value below 0.0005 print as 0, so (0.0001, -1, 0) shows as "(0, -1,
    /// 0)"; a null vector means the face normal.
    /// </summary>
    public static string DirText(double[]? v) =>
        v == null ? "normal to the face" : "(" + string.Join(", ", v.Select(x => (Math.Abs(x) < 0.0005 ? 0 : x).ToString("0.###", C))) + ")";

    /// <summary>
    /// Rows for the four sides of an automatic external domain, built from the flow settings; Flow
    /// must not be null here.
    /// </summary>
    static IEnumerable<BRow> AutoSides(Study st)
    {
        var fl = st.Flow!;
        bool en = fl.WindKind == "en";
        var tr = Terrain.Of(fl.Terrain ?? "II");
        // The inlet is marked ✗ while the wind speed is not above zero.
        yield return new BRow { Key = "side:up", Kind = "side", Side = "up", Label = "Fluid region · upstream side",
            TypeText = "Inlet · " + (en ? "wind EN 1991-1-4" : "uniform velocity"),
            ValueText = en ? $"v_b,0 {Units.Show(Q.WindSpeed, fl.Vb0, st.US)} (= {Units.Show(Q.WindSpeed, fl.WindSpeed, st.US)} at the top)" : Units.Show(Q.WindSpeed, fl.WindSpeed, st.US), DirText = "towards " + fl.WindDir,
            Dot = fl.WindSpeed > 0 ? "●" : "✗" };
        yield return new BRow { Key = "side:down", Kind = "side", Side = "down", Label = "Fluid region · downstream side",
            TypeText = "Outlet", ValueText = "0 " + Units.Unit(Q.WindPressure, st.US), DirText = "", Dot = "●", Editable = false };
        yield return new BRow { Key = "side:sides", Kind = "side", Side = "sides", Label = "Fluid region · sides and top",
            TypeText = "Wall (slip) / symmetry", ValueText = fl.Ground ? "top: steady wind shear" : "", DirText = "", Dot = "●", Editable = false };
        // EN wind without ground is marked ✗; everything else on the floor row is marked ●.
        yield return new BRow { Key = "side:floor", Kind = "side", Side = "floor", Label = "Fluid region · floor",
            TypeText = fl.Ground ? "Ground" : "Open (part free in the air)",
            ValueText = fl.Ground ? (fl.Terrain != null ? Inv($"terrain {tr.Cat} (z0 {tr.Z0:g} m)") : Inv($"z0 {fl.Z0:g} m")) : "",
            DirText = "up is " + fl.Up,
            Dot = en && !fl.Ground ? "✗" : "●" };
    }

    /// <summary>
    /// Splits faces into patches: faces sharing a group id form one patch each, and the rest are
    /// joined by union-find when an edge links two of them on the same plane or cylinder with the
    /// same role, a missing role counting as equal. Patches are then ordered by their earliest face
    /// in the input list. Duplicate transient keys in the input would make ToDictionary throw.
    /// </summary>
    public static List<List<Face>> Patches(List<Face> faces)
    {
        var parent = faces.ToDictionary(f => f.TransientKey, f => f.TransientKey);
        // Find with path halving: each step points x at its grandparent before moving on.
        int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
        var patches = new List<List<Face>>();
        // Named patches are a deliberate choice by whoever built the part, so they
        // are never merged with whatever happens to sit behind them.
        patches.AddRange(faces.Where(f => Roles.Group(f) != null).GroupBy(Roles.Group).Select(g => g.ToList()));
        var rest = faces.Where(f => Roles.Group(f) == null).ToList();
        var sk = rest.ToDictionary(f => f.TransientKey, SurfaceKey);
        var restSet = new HashSet<int>(rest.Select(f => f.TransientKey));
        // Faces with no surface key are never joined, though a neighbour may still attach to them
        // only if keys match, which a null key never does.
        foreach (Face f in rest) if (sk[f.TransientKey] != null)
                foreach (Edge e in f.Edges) foreach (Face g in e.Faces)
                    if (g.TransientKey != f.TransientKey && restSet.Contains(g.TransientKey)
                        && sk[g.TransientKey] == sk[f.TransientKey]
                        && Roles.Read(f)?.Role == Roles.Read(g)?.Role) parent[Find(f.TransientKey)] = Find(g.TransientKey);
        patches.AddRange(rest.GroupBy(f => Find(f.TransientKey)).Select(g => g.ToList()));
        var pos = new Dictionary<int, int>();
        for (int i = 0; i < faces.Count; i++) pos[faces[i].TransientKey] = i;
        // Ordering by the lowest input position keeps patches in the order their faces were
        // listed, whatever group they came from.
        return patches.OrderBy(p => p.Min(f => pos.TryGetValue(f.TransientKey, out var i) ? i : int.MaxValue)).ToList();
    }

    /// <summary>Signature used to tell a flat face from a cylindrical one, and to group
    /// the faces of a plane or cylinder as a whole. Null for faces that match neither.</summary>
    static string? SurfaceKey(Face f)
    {
        // Any failure reading the geometry yields null, so the face stays a patch of its own.
        try
        {
            if (f.SurfaceType == SurfaceTypeEnum.kPlaneSurface)
            {
                // The key is the normal rounded to 3 decimals plus the plane's offset along it,
                // the root point scaled by 1/100, rounded to 4 decimals.
                double[]? n = Geometry.Normal(f);
                double[] p = Geometry.Center(f);
                if (n == null) return null;
                dynamic g = f.Geometry;
                double[] rt = { (double)(g.RootPoint.X / 100), (double)(g.RootPoint.Y / 100), (double)(g.RootPoint.Z / 100) };
                double off = Geometry.Dot(n, rt);
                return "p:" + string.Join(",", n.Select(x => Math.Round(x, 3).ToString(C))) + "," + Math.Round(off, 4).ToString(C);
            }
            if (f.SurfaceType == SurfaceTypeEnum.kCylinderSurface)
            {
                dynamic g = f.Geometry;
                double[] ax = { (double)g.AxisVector.X, (double)g.AxisVector.Y, (double)g.AxisVector.Z };
                // The axis is made a unit vector, then its first non-zero component is made
                // positive, so (0, 0, -1) and (0, 0, 1) give the same key.
                ax = Geometry.Unit(ax);
                int k = Math.Abs(ax[0]) > 1e-6 ? 0 : Math.Abs(ax[1]) > 1e-6 ? 1 : 2;
                if (ax[k] < 0) ax = ax.Select(x => -x).ToArray();   // an axis has two ways to say itself; keep one
                double[] b = { (double)(g.BasePoint.X / 100), (double)(g.BasePoint.Y / 100), (double)(g.BasePoint.Z / 100) };
                // The base point is moved along the axis to the plane through the origin
                // perpendicular to it, so any base point on the same axis gives the same centre;
                // e.g. base (1, 2, 5) on axis (0, 0, 1) gives (1, 2, 0).
                double t = Geometry.Dot(b, ax);
                double[] ctr = b.Select((x, i) => x - t * ax[i]).ToArray();
                return "c:" + string.Join(",", ax.Concat(ctr).Select(x => Math.Round(x, 4).ToString(C))) + ","
                    + Math.Round((double)g.Radius / 100, 4).ToString(C);
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Stores a row's new tag, or clears it when t is null. Body rows keep only slip/symmetry or
    /// wall on the body tag, creating a solid tag when none is stored; opening rows write to the
    /// edge.
    /// </summary>
    public static void SetTag(PartDocument doc, BRow r, Roles.Tag? t)
    {
        if (r.Kind == "body")
        {
            var bt = Store.ReadBody(r.Body!) ?? new BodyTag { Role = BodyRole.Solid };
            bt.Boundary = t?.Role == Role.SlipSymmetry ? Role.SlipSymmetry : Role.Wall;
            Store.WriteBody(r.Body!, bt);
            return;
        }
        if (r.Kind == "opening")
        {
            if (t == null) Roles.Clear(r.Edge!); else Roles.Write(r.Edge!, t);
            return;
        }
        // A single face keeps whatever group it has; several faces share the first face's group,
        // or a new one when it has none, so the row stays one patch.
        var grp = r.Faces.Count <= 1 ? Roles.Group(r.Faces[0]) : Roles.Group(r.Faces[0]) ?? Roles.NewGroupId();
        foreach (Face f in r.Faces)
        {
            if (t == null) Roles.Clear(f); else Roles.Write(f, t);
            if (r.Faces.Count > 1) Roles.SetGroup(f, grp);
        }
    }

    /// <summary>
    /// Clears both role and group, so the faces fall back to default and may merge into plain
    /// patches again.
    /// </summary>
    public static void Remove(BRow r) { foreach (Face f in r.Faces) { Roles.Clear(f); Roles.SetGroup(f, null); } }

    /// <summary>
    /// Each face gets its own new group id, so each becomes a separate named patch.
    /// </summary>
    public static void Split(BRow r) { foreach (Face f in r.Faces) Roles.SetGroup(f, Roles.NewGroupId()); }

    /// <summary>
    /// Joins all faces of the rows under one new group; the first non-null tag among the rows is
    /// written to every face, and with none the faces keep their own tags.
    /// </summary>
    public static void Merge(List<BRow> rows)
    {
        var gid = Roles.NewGroupId();
        var t = rows.Select(r => r.Tag).FirstOrDefault(x => x != null);
        foreach (Face f in rows.SelectMany(r => r.Faces))
        {
            if (t != null) Roles.Write(f, t);
            Roles.SetGroup(f, gid);
        }
    }

    /// <summary>
    /// Tags the given faces and puts them in one new group, returning its id.
    /// </summary>
    public static string AddGroup(SurfaceBody b, List<Face> faces, Roles.Tag t)
    {
        var gid = Roles.NewGroupId();
        foreach (Face f in faces) { Roles.Write(f, t); Roles.SetGroup(f, gid); }
        return gid;
    }

    /// <summary>
    /// Counts faces in top-level fluid patch and group rows that have no tag; indented per-face
    /// rows under bodies are not counted.
    /// </summary>
    public static int UnsetFaces(List<BRow> rows) =>
        rows.Where(r => (r.Kind == "patch" || r.Kind == "group") && r.Indent == 0 && r.Tag == null).Sum(r => r.Faces.Count);
}
