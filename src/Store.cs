using System;
using System.Collections.Generic;
using Inventor;

namespace Calsavel;

/// <summary>
/// Everything the tags remember, in one place: attribute sets on the part
/// document and on its bodies.
/// </summary>
public static class Store
{
    /// <summary>
    /// BodySet and BodySetName hold the same text. Both name the unscoped body set.
    /// </summary>
    const string FlowSet = "Calsavel.Flow", BodySet = "Calsavel.Body",
                 StudySet = "Calsavel.Study", ResultsSet = "Calsavel.Results";
    const string JobSet = "Calsavel.Job";          // the older single set – migration source
    const string MeshSet = "Calsavel.Mesh";
    const string ConfirmSet = "Calsavel.Confirm";  // confirmed-downstream flags
    public const string BodySetName = "Calsavel.Body";

    // ---------------------------------------------------------------- study-aware keys

    /// <summary>Setup stores (Flow, Study, Results, Confirm, Mesh) live per study,
    /// so a started run is never overwritten by opening Setup on another study.
    /// s1 keeps the original unsuffixed name - old docs read as they were.</summary>
    public static string Key(string baseName, string studyId) =>
        studyId == "s1" ? baseName : baseName + "." + studyId;

    /// <summary>
    /// Resolves against the study active at call time. If the active study changes between a read
    /// and a write, the write lands in the other study's set.
    /// </summary>
    static string K(PartDocument doc, string baseName) => Key(baseName, Studies.ActiveId(doc));

    /// <summary>Delete-then-add: the set is always rebuilt from scratch.</summary>
    static AttributeSet Fresh(AttributeSets sets, string name)
    {
        // Delete-then-add drops every key that is not passed in. A caller that changes one key
        // must therefore read the whole set first and write all of it back.
        if (sets.get_NameIsUsed(name)) sets.get_Item(name).Delete();
        return sets.Add(name, false);
    }

    /// <summary>
    /// Null means the set was never written. Callers handle that differently from a set that exists
    /// but lacks some keys.
    /// </summary>
    static Dictionary<string, string>? ReadAll(AttributeSets sets, string name)
    {
        if (!sets.get_NameIsUsed(name)) return null;
        var d = new Dictionary<string, string>();
        foreach (global::Inventor.Attribute a in sets.get_Item(name))
            d[a.Name] = Convert.ToString(a.Value, C)!;   // attribute value → string
        return d;
    }

    static void WriteAll(AttributeSets sets, string name, Dictionary<string, string> kv)
    {
        var set = Fresh(sets, name);
        foreach (var (k, v) in kv)
            set.Add(k, ValueTypeEnum.kStringType, v ?? "");
    }

    /// <summary>
    /// A missing key, or text that does not parse, gives the default. Invariant culture means
    /// "0.03" reads the same under any locale.
    /// </summary>
    static double D(Dictionary<string, string>? d, string k, double def) =>
        d != null && d.TryGetValue(k, out var s) && double.TryParse(s, System.Globalization.NumberStyles.Float, C, out var v) ? v : def;

    /// <summary>
    /// Only "1" reads as true. Any other stored text, "true" included, reads as false, and the
    /// default applies only when the key is missing.
    /// </summary>
    static bool B(Dictionary<string, string>? d, string k, bool def) =>
        d != null && d.TryGetValue(k, out var s) ? s == "1" : def;

    /// <summary>Full round-trip, invariant culture.</summary>
    static string F(double x) => x.ToString("R", C);

    // ---------------------------------------------------------------- body tags

    /// <summary>The part document that owns the body, or null.</summary>
    static PartDocument? DocOf(SurfaceBody b)
    {
        // Any failure to cast the parent or reach its document yields null instead of an
        // exception.
        try { return (PartDocument)((PartComponentDefinition)b.Parent).Document; } catch { return null; }
    }

    /// <summary>BCs are per study. A body whose document cannot be found keeps the
    /// unscoped set.</summary>
    static string BodyKey(SurfaceBody b)
    {
        var doc = DocOf(b);
        return doc != null ? K(doc, BodySet) : BodySet;
    }

    /// <summary>
    /// In study s1 both lookups use the same name, so the fallback only matters in other studies.
    /// </summary>
    public static BodyTag? ReadBody(SurfaceBody b)
    {
        // Fall back to the unscoped set: old documents, and passive parts.
        var d = ReadAll(b.AttributeSets, BodyKey(b)) ?? ReadAll(b.AttributeSets, BodySet);
        // The body carries no tag in the active study and none in the unscoped set, or its tag
        // in the active study was cleared.
        if (d == null || d.Count == 0) return null;
        // Only the exact text "SlipSymmetry" gives a slip boundary. Anything else, a missing key
        // included, reads as a no-slip wall, and an unknown role reads as Unclassified.
        return new BodyTag
        {
            Role     = System.Enum.TryParse<BodyRole>(d.GetValueOrDefault("role", ""), out var r) ? r : BodyRole.Unclassified,
            Medium   = d.GetValueOrDefault("medium", ""),
            Rho      = D(d, "rho", 1.204),
            Nu       = D(d, "nu", 1.516e-5),
            TempC    = D(d, "tempC", 20),
            Boundary = d.GetValueOrDefault("boundary") == nameof(Role.SlipSymmetry) ? Role.SlipSymmetry : Role.Wall,
            Material = d.GetValueOrDefault("material", ""), SolidRho = D(d, "srho", 0), K = D(d, "k", 0),
            Cp = D(d, "cp", 0), Emis = D(d, "emis", 0.9),
            KThrough = D(d, "kthrough", 0), PowerW = D(d, "power", 0),
            PorMode = d.GetValueOrDefault("porMode", "datasheet"),
            PorV1 = D(d, "porV1", 1), PorDp1 = D(d, "porDp1", 0),
            PorV2 = D(d, "porV2", 0), PorDp2 = D(d, "porDp2", 0),
            PorOpen = D(d, "porOpen", 0.40),
            // Optional keys: a project saved before them reads with the defaults.
            PorHoleMm = D(d, "porHole", 3), PorThickMm = D(d, "porThick", 2),
            Outside  = d.GetValueOrDefault("outside", "insulated"),
            OutsideH = D(d, "outsideH", 0),
            OutsideTaC = d.TryGetValue("outsideTa", out var ta) && double.TryParse(ta, System.Globalization.NumberStyles.Float, C, out var taV) ? taV : null,
            Absorb   = D(d, "absorb", 0.6),
            OutsidePreset = d.GetValueOrDefault("outsidePreset", ""),
            ContactR = D(d, "contactR", 0), CoatMm = D(d, "coatMm", 0), CoatK = D(d, "coatK", 0),
        };
    }

    /// <summary>Rewrites the body's set for the active study.</summary>
    public static void WriteBody(SurfaceBody b, BodyTag t)
    {
        var sets = b.AttributeSets;
        var key = BodyKey(b);
        // outsideTa is written as "" when unset, and ReadBody reads that back as null. Only the
        // active study's set is rewritten; the sets of other studies are left as they were.
        WriteAll(sets, key, new()
        {
            ["role"]    = t.Role.ToString(), ["medium"] = t.Medium, ["rho"] = F(t.Rho), ["nu"] = F(t.Nu), ["tempC"] = F(t.TempC),
            ["boundary"] = t.Boundary.ToString(), ["schema"] = "2",
            ["material"] = t.Material ?? "", ["srho"] = F(t.SolidRho), ["k"] = F(t.K),
            ["cp"] = F(t.Cp), ["emis"] = F(t.Emis), ["kthrough"] = F(t.KThrough),
            ["power"] = F(t.PowerW), ["porMode"] = t.PorMode ?? "datasheet",
            ["porV1"] = F(t.PorV1), ["porDp1"] = F(t.PorDp1), ["porV2"] = F(t.PorV2), ["porDp2"] = F(t.PorDp2),
            ["porOpen"] = F(t.PorOpen), ["porHole"] = F(t.PorHoleMm), ["porThick"] = F(t.PorThickMm),
            ["outside"] = t.Outside ?? "insulated", ["outsideH"] = F(t.OutsideH),
            ["absorb"] = F(t.Absorb), ["outsidePreset"] = t.OutsidePreset ?? "",
            ["outsideTa"] = t.OutsideTaC is double ta ? F(ta) : "",
            ["contactR"] = F(t.ContactR), ["coatMm"] = F(t.CoatMm), ["coatK"] = F(t.CoatK),
        });
    }

    /// <summary>Delete the body's whole set for the active study.</summary>
    public static void ClearBody(SurfaceBody b)
    {
        var key = BodyKey(b);
        if (b.AttributeSets.NameIsUsed[key]) b.AttributeSets.get_Item(key).Delete();
        // An empty set keeps ReadBody from falling back to the unscoped tags in a later study.
        if (key != BodySet && b.AttributeSets.NameIsUsed[BodySet]) b.AttributeSets.Add(key, false);
    }

    /// <summary>BCs are per study: copy them from one study to another, so a new
    /// study starts with the tags of the study it came from.</summary>
    public static void CopyBodies(PartDocument doc, string fromId, string toId)
    {
        foreach (SurfaceBody b in doc.ComponentDefinition.SurfaceBodies)
        {
            var from = Key(BodySet, fromId); var to = Key(BodySet, toId);
            // A body with no tags in the source study keeps whatever target set it already has.
            if (!b.AttributeSets.NameIsUsed[from]) continue;
            // The target is replaced, not merged, so keys that existed only in the old target set
            // are gone.
            if (b.AttributeSets.NameIsUsed[to]) b.AttributeSets.get_Item(to).Delete();
            var set = b.AttributeSets.Add(to, false);
            // Each attribute keeps its own value type, so sets of any type copy unchanged.
            foreach (global::Inventor.Attribute a in b.AttributeSets.get_Item(from))
                set.Add(a.Name, a.ValueType, a.Value);
        }
    }

    /// <summary>
    /// With id "s1" this removes the unscoped set, which older documents also use.
    /// </summary>
    public static void DeleteBodies(PartDocument doc, string id)
    {
        foreach (SurfaceBody b in doc.ComponentDefinition.SurfaceBodies)
        {
            var key = Key(BodySet, id);
            if (b.AttributeSets.NameIsUsed[key]) b.AttributeSets.get_Item(key).Delete();
        }
    }

    /// <summary>Is any body tagged for this study?</summary>
    public static bool AnyBodyRole(PartDocument doc, string id)
    {
        // A set with any keys is what counts, whatever role it holds, Unclassified included.
        var key = Key(BodySet, id);
        foreach (SurfaceBody b in doc.ComponentDefinition.SurfaceBodies)
            if (b.AttributeSets.NameIsUsed[key] && b.AttributeSets.get_Item(key).Count > 0) return true;
        return false;
    }

    // ---------------------------------------------------------------- document tags

    public static FlowSettings? ReadFlow(PartDocument doc)
    {
        var d = ReadAll(doc.AttributeSets, K(doc, FlowSet));
        if (d == null) return null;
        // HeatOn is true only when it is stored on and the edition allows heat. HeatStored keeps
        // the stored choice either way.
        return new FlowSettings
        {
            Type     = System.Enum.TryParse<FlowType>(d.GetValueOrDefault("type", ""), out var t) ? t : FlowType.Internal,
            Medium   = d.GetValueOrDefault("medium", "Air (20 °C)"),
            Rho      = D(d, "rho", 1.204),
            Nu       = D(d, "nu", 1.516e-5),
            TempC    = D(d, "tempC", 20),
            WindSpeed = D(d, "windSpeed", 10),
            WindDir  = d.GetValueOrDefault("windDir", "+X"),
            Up       = d.GetValueOrDefault("up", "+Z"),
            Ground   = B(d, "ground", true),
            Z0       = D(d, "z0", 0.03),
            WindKind = d.GetValueOrDefault("windKind", "uniform"),
            Vb0      = D(d, "vb0", 25),
            Terrain  = string.IsNullOrEmpty(d.GetValueOrDefault("terrain")) ? null : d["terrain"],
            MediumSet = B(d, "mediumSet", false),
            UpSet     = B(d, "upSet", false),
            LimitC    = d.TryGetValue("limitC", out var lv) && double.TryParse(lv, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var lvd) ? lvd : null,
            RoomC     = d.TryGetValue("roomC", out var rv) && double.TryParse(rv, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var rvd) ? rvd : null,
            SunOn   = B(d, "sunOn", false),
            SunMode = d.GetValueOrDefault("sunMode", "place"),
            SunDir  = d.GetValueOrDefault("sunDir", "0,0,1"),
            SunDate = d.GetValueOrDefault("sunDate", "2026-06-21"),
            SunTime = d.GetValueOrDefault("sunTime", "13:00"),
            SunNorth = d.GetValueOrDefault("sunNorth", "+Y"),
            SunTz   = D(d, "sunTz", 2),
            SunLat  = D(d, "sunLat", 47.17),
            SunLon  = D(d, "sunLon", 8.52),
            SunG    = D(d, "sunG", 800),
            DownSet = B(d, "downSet", false),
            HeatOn = B(d, "heatOn", false) && Edition.Heat,
            // The stored value is carried through so a PRO project's heat settings stay
            // intact when it is reopened in PRO; in Standard the engine stays off.
            HeatStored = B(d, "heatOn", false),
            Conduction = B(d, "conduction", false),
            Gravity    = B(d, "gravity", false),
            Radiation  = B(d, "radiation", false),
            Down       = d.GetValueOrDefault("down", "-Z"),
            EmisWalls  = D(d, "emisWalls", 0.9),
            Contacts   = d.GetValueOrDefault("contacts", ""),
        };
    }

    public static void WriteFlow(PartDocument doc, FlowSettings f)
    {
        var sets = doc.AttributeSets;
        var key = K(doc, FlowSet);
        // WriteAll stores a null string such as Terrain as "", which ReadFlow reads back as null.
        // An empty limitC or roomC also reads back as null, since "" does not parse. In Standard,
        // HeatOn is false while HeatStored is true, so "1" is still written.
        WriteAll(sets, key, new()
        {
            ["type"] = f.Type.ToString(), ["medium"] = f.Medium, ["rho"] = F(f.Rho), ["nu"] = F(f.Nu), ["tempC"] = F(f.TempC),
            ["windSpeed"] = F(f.WindSpeed), ["windDir"] = f.WindDir, ["up"] = f.Up,
            ["ground"] = f.Ground ? "1" : "0", ["z0"] = F(f.Z0), ["windKind"] = f.WindKind, ["vb0"] = F(f.Vb0),
            ["terrain"] = f.Terrain, ["mediumSet"] = f.MediumSet ? "1" : "0", ["upSet"] = f.UpSet ? "1" : "0",
            ["schema"] = "2",
            // Stores the CHOICE, above what this edition may run: a PRO document reopened in
            // Standard must keep its heat ON so that reopening in PRO resumes the physics.
            ["heatOn"] = (f.HeatOn || (!Edition.Heat && f.HeatStored)) ? "1" : "0",
            ["conduction"] = f.Conduction ? "1" : "0", ["gravity"] = f.Gravity ? "1" : "0",
            ["radiation"] = f.Radiation ? "1" : "0", ["down"] = f.Down ?? "-Z", ["emisWalls"] = F(f.EmisWalls),
            ["limitC"] = f.LimitC is double lc ? F(lc) : "",
            ["roomC"]  = f.RoomC  is double rc ? F(rc) : "",
            ["sunOn"]   = f.SunOn ? "1" : "0",
            ["sunMode"] = f.SunMode, ["sunDir"] = f.SunDir,
            ["sunDate"] = f.SunDate, ["sunTime"] = f.SunTime, ["sunNorth"] = f.SunNorth,
            ["sunTz"]   = F(f.SunTz), ["sunLat"] = F(f.SunLat), ["sunLon"] = F(f.SunLon),
            ["sunG"]    = F(f.SunG),
            ["downSet"] = f.DownSet ? "1" : "0",
            ["contacts"] = f.Contacts ?? "",
        });
    }

    // ---------------------------------------------------------------- study tags

    public static SimSettings? ReadSim(PartDocument doc)
    {
        var d = ReadAll(doc.AttributeSets, K(doc, StudySet));
        if (d == null) return null;
        // Iterations is read as a double and truncated, so a stored "1500.7" reads as 1500.
        return new SimSettings
        {
            Transient    = B(d, "transient", false),
            Iterations   = (int)D(d, "iterations", 1500),
            EndTime      = D(d, "endTime", 6),
            Turbulence   = d.GetValueOrDefault("turbulence", "auto (k-ω SST)"),
            StopTol      = D(d, "stopTol", 0.01),
        };
    }

    public static void WriteSim(PartDocument doc, SimSettings s)
    {
        WriteAll(doc.AttributeSets, K(doc, StudySet), new()
        {
            ["transient"] = s.Transient ? "1" : "0", ["iterations"] = s.Iterations.ToString(C),
            ["endTime"] = F(s.EndTime), ["turbulence"] = s.Turbulence, ["stopTol"] = F(s.StopTol),
        });
    }

    public static ResultsWanted? ReadResults(PartDocument doc)
    {
        var d = ReadAll(doc.AttributeSets, K(doc, ResultsSet));
        if (d == null) return null;
        return new ResultsWanted
        {
            Forces = B(d, "forces", false), PressureDrop = B(d, "pressureDrop", false),
            Pictures = B(d, "pictures", false), Video = B(d, "video", false), Report = B(d, "report", false),
        };
    }

    public static void WriteResults(PartDocument doc, ResultsWanted r)
    {
        WriteAll(doc.AttributeSets, K(doc, ResultsSet), new()
        {
            ["forces"] = r.Forces ? "1" : "0", ["pressureDrop"] = r.PressureDrop ? "1" : "0",
            ["pictures"] = r.Pictures ? "1" : "0", ["video"] = r.Video ? "1" : "0", ["report"] = r.Report ? "1" : "0",
        });
    }

    // ---------------------------------------------------------------- job tags

    public static JobState? ReadJob(PartDocument doc)
    {
        // Per study: each study owns its own run.
        var last = Studies.LastRun(doc, null);
        // Null when the active study has no run. The legacy job set is read only through
        // ReadLegacyJob.
        if (last == null) return null;
        return new JobState { Folder = last.JobFolder, Submitted = last.Submitted,
                              GeometryHash = last.GeometryHash, EstCells = last.EstCells, EstMinutes = last.EstMinutes };
    }

    /// <summary>Step 2's own choice of mesh level; null when none is stored.</summary>
    public static string? ReadMeshLevel(PartDocument doc) =>
        ReadAll(doc.AttributeSets, K(doc, MeshSet))?.GetValueOrDefault("level");

    public static void WriteMeshLevel(PartDocument doc, string level)
    {
        // Read-modify-write. Without it, storing the level would erase the job, hash and meshLevel
        // kept in the same set.
        var d = ReadAll(doc.AttributeSets, K(doc, MeshSet)) ?? new Dictionary<string, string>();
        d["level"] = level;
        WriteAll(doc.AttributeSets, K(doc, MeshSet), d);
    }

    /// <summary>The mesh in use: which job made it, from what geometry, at which level.
    /// Kept across edits on purpose, so a mesh that no longer matches the model can be
    /// shown as stale instead of ok.</summary>
    public static (string Job, string Hash, string Level) ReadMeshJob(PartDocument doc)
    {
        // Only the "job" key decides the result. Hash and level may still be null when they were
        // never written.
        var d = ReadAll(doc.AttributeSets, K(doc, MeshSet));
        return d != null && d.ContainsKey("job")
            ? (d["job"], d.GetValueOrDefault("hash"), d.GetValueOrDefault("meshLevel")) : (null!, null!, null!);
    }

    public static void ClearMeshJob(PartDocument doc)
    {
        var d = ReadAll(doc.AttributeSets, K(doc, MeshSet));
        // Nothing is written when the set is absent, so clearing never creates an empty mesh set.
        if (d == null) return;
        d.Remove("job"); d.Remove("hash"); d.Remove("meshLevel");
        WriteAll(doc.AttributeSets, K(doc, MeshSet), d);
    }

    // Per study: opening a new study must not inherit the previous study's mesh.
    public static (string Job, string Hash, string Level) ReadMeshJobOf(PartDocument doc, string studyId)
    {
        // Takes an explicit study id instead of the active one.
        var d = ReadAll(doc.AttributeSets, Key(MeshSet, studyId));
        return d != null && d.ContainsKey("job")
            ? (d["job"], d.GetValueOrDefault("hash"), d.GetValueOrDefault("meshLevel")) : (null!, null!, null!);
    }

    public static void WriteMeshJob(PartDocument doc, string job, string hash, string level)
    {
        // "level" is Step 2's choice and "meshLevel" is the level the mesh was built at. Both
        // share this set, so neither write may drop the other.
        var d = ReadAll(doc.AttributeSets, K(doc, MeshSet)) ?? new Dictionary<string, string>();
        d["job"] = job; d["hash"] = hash; d["meshLevel"] = level;
        WriteAll(doc.AttributeSets, K(doc, MeshSet), d);
    }

    /// <summary>Has this step been confirmed for the active study? True only when it
    /// was accepted -- closing the dialog is not consent.</summary>
    public static bool Confirmed(PartDocument doc, string step) =>
        ReadAll(doc.AttributeSets, K(doc, ConfirmSet))?.GetValueOrDefault(step) == "1";

    public static void Confirm(PartDocument doc, string step, bool yes = true)
    {
        // Read-modify-write keeps the other steps' flags. Writing "0" instead of removing the key
        // still reads as not confirmed, because only "1" counts.
        var d = ReadAll(doc.AttributeSets, K(doc, ConfirmSet)) ?? new Dictionary<string, string>();
        d[step] = yes ? "1" : "0";
        WriteAll(doc.AttributeSets, K(doc, ConfirmSet), d);
    }

    /// <summary>One-time import of the older single job set. Guarded by the caller:
    /// only when the study has no run of its own - otherwise the old set would win
    /// over a newer submission and resurrect a study wrongly marked started.</summary>
    public static JobState? ReadLegacyJob(PartDocument doc)
    {
        // JobSet is not passed through Key, so every study sees the same set.
        var d = ReadAll(doc.AttributeSets, JobSet);
        if (d == null) return null;
        // estCells is truncated the same way through double.
        return new JobState { Folder = d.GetValueOrDefault("folder"), Submitted = d.GetValueOrDefault("submitted"),
                              GeometryHash = d.GetValueOrDefault("hash"), EstCells = (long)D(d, "estCells", 0),
                              EstMinutes = D(d, "estMinutes", 0) };
    }

    /// <summary>
    /// Body sets are study scoped too. They live on the bodies rather than in the document's sets,
    /// so they are not listed here.
    /// </summary>
    public static readonly string[] StudyScopedSets =
        { FlowSet, StudySet, ResultsSet, MeshSet, ConfirmSet };  // the job set is not study scoped

    /// <summary>
    /// Shared by every read and write, so values written under one locale parse the same under
    /// another.
    /// </summary>
    static readonly System.Globalization.CultureInfo C = System.Globalization.CultureInfo.InvariantCulture;
}
