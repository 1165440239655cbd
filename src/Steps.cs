using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

using Inventor;
using File = System.IO.File;
using Path = System.IO.Path;

namespace Calsavel;

/// <summary>
///  The six steps of the Calsavel workflow - Geometry, Boundaries, Fluid & flow, Mesh, Run,
///  Post-processing - as the checker sees them. A pane said what it was missing; its number,
///  its title and the check now live here in one table, where the number supports the code's
///  wording - "number X" and "step X" are told apart exactly.
/// </summary>
public static class Steps
{
    /// <summary>
    /// Index order here is the step order: Evaluate, Next and Label all read titles by step index.
    /// </summary>
    public static readonly string[] Titles = { "Geometry", "Boundaries", "Fluid & flow", "Mesh", "Run", "Post-processing" };
    /// <summary>
    /// Must equal Titles.Length, because Evaluate builds exactly Count rows and reads Titles[i - 1]
    /// for each of them.
    /// </summary>
    public const int Count = 6;
    /// <summary>
    /// These are zero-based list indices. StepStatus.Number is one higher, so Mesh is index 3 but
    /// shows as "4".
    /// </summary>
    public const int Geometry = 0, Boundaries = 1, FluidFlow = 2, Mesh = 3, Run = 4, Post = 5;
    /// <summary>Four to a row: the row's number badge and its right-hand prompt share this glyph.</summary>
    public static readonly int[] Glyph = { 1, 3, 2, 6, 4, 7 };
    const double TolCm = 0.01;    // internal length unit (cm): 0.1 mm

    /// <summary>
    /// A single &amp; in a WinForms Text marks a mnemonic, so it is doubled: index 2 gives "3 Fluid
    /// &amp;&amp; flow", which displays as "3 Fluid &amp; flow".
    /// </summary>
    public static string Label(int i) => $"{i + 1} {Titles[i].Replace("&", "&&")}";  // for MenuItem/Text: "1 Geometry"

    /// <summary>
    /// The state is always overwritten. A message is only appended when one is given, so earlier
    /// messages stay in the list.
    /// </summary>
    static void Set(StepStatus s, string state, string? msg = null) { s.State = state; if (msg != null) s.Missing.Add(msg); }

    /// <summary>The problems Study names itself (IsWrongInlet, IsOppositeInlet, IsAxisWind).</summary>
    static bool IsGeometryMessage(string m) =>
        m.Contains("is a fluid region, but this study") ||
        m.Contains("surrounds the other bodies but is a solid body") ||
        m.StartsWith("No body is the fluid region") ||
        m.Contains("bodies are fluid regions") ||
        m.StartsWith("Internal flow supports one fluid body") ||
        m.StartsWith("No solid body to put in the flow") ||
        m.StartsWith("The part has no bodies");

    /// <summary>The result boxes now ask every time - ticked when a check notices wind, a surface that
    ///  can carry forces, or inlet/outlet openings; Pictures is always available. <c>SuggestedGoals</c>
    ///  keeps the old name for its callers.</summary>
    public static ResultsWanted SuggestedGoals(Study s) => AllGoals(s);

    /// <summary>
    /// Forces is ticked whenever a solid exists, and PressureDrop needs both an inlet and an outlet
    /// unless the flow is internal. Pictures is always ticked.
    /// </summary>
    public static ResultsWanted AllGoals(Study s)
    {
        bool anyForces = s.Solids.Count > 0;                                  // a body there, and that's a load path
        bool inletAndOutlet = s.Inlets.Any() && s.Outlets.Any();                       // a flow to send through
        return new ResultsWanted { Forces = anyForces, PressureDrop = inletAndOutlet || s.Type == FlowType.Internal, Pictures = true };
    }

    /// <summary>
    ///  The six steps in the order they're set up - the model.cfd window's checklist and its
    ///  Next task read this. Only what's asked is checked; the order lies on nothing.
    ///    1 Geometry      - the checks answer: one main fluid, it encloses the solid, no solid inside solid
    ///    2 Boundaries    - an inlet and an outlet are defined (internal flow: both automatic)
    ///    3 Fluid & flow  - the fluid is set and OK is clicked (sea-level air, still nothing typed, is ready)
    ///    4 Mesh          - Step 2 (mesh window) covers this study's geometry and level
    ///    5 Run           - the last run is done and its set-up matches
    ///    6 Post-processing - the results are the last run's, current, and the run said done
    ///  The color comes out of the order: the first not-done space is "todo" (yellow),
    ///  everything after is "waiting" (grey).
    /// </summary>
    public static List<StepStatus> Evaluate(PartDocument doc)
    {
        // Every body of the part. Excluded bodies are taken out before PartIssues sees them.
        List<SurfaceBody> all = doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().ToList();
        Study s = Study.Analyse(doc);               // <- the part and its decisions, in their own window
        FlowType type = s.Type;
        // These hold both blocking and non-blocking geometry messages. The split from Boundaries
        // rests only on message text, so a reworded Study message lands in Boundaries instead.
        List<Study.Issue> geoWarn = s.Issues.Where(i => IsGeometryMessage(i.Message)).ToList();

        // Numbers run 1..Count, so steps[Geometry] is step 1.
        var steps = Enumerable.Range(1, Count).Select(i => new StepStatus { Number = i, Title = Titles[i - 1] }).ToList();

        // 1 Geometry - the checks answer. The part may lie in three problems a solve can't cover,
        //  even before anyone has typed anything: the same geometry says so to both windows.
        //  Excluded bodies (see Lost.Check) don't count as problems.
        var part = PartIssues(all.Except(s.Excluded).ToList(), type);
        // - plus the blocking geometry problems Study names itself.
        part.AddRange(geoWarn.Where(i => i.Blocking).Select(i => i.Message));
        // Part problems win over everything else. The confirm question and the warnings are only
        // looked at when the part itself is sound, and TypeDetected keeps the step at "sug" even
        // after a confirm.
        if (part.Count > 0) { steps[Geometry].State = "bad"; steps[Geometry].Missing.AddRange(part); }
        // - then whether someone has answered the confirm question. "Something can be read off
        //  the part" goes no further: a suggestion is still not right until OK is clicked, and -
        //  where it has nothing to question (see Study.TypeDetected) - the task is still open.
        else if (!Store.Confirmed(doc, "geometry") || s.TypeDetected) Set(steps[Geometry], "sug", "open Geometry and say where the fluid is (then OK)");
        // - and then any warning the checks gave: both here and in the window.
        else if (geoWarn.Count > 0) { steps[Geometry].State = "warn"; steps[Geometry].Missing.AddRange(geoWarn.Select(i => i.Message)); }
        else steps[Geometry].State = "done";

        // 2 Boundaries - the blocking problems (Study's). "every port had a reason" is listed in
        //  the window too: when it is, the Boundaries task is colour-coded too, and the Run pane
        //  carries straight on. Internal flow having no inlet or opening isn't an error - the
        //  walls drive: it's advice.
        var bIssues = s.Issues.Where(i => i.Blocking && !IsGeometryMessage(i.Message)).Select(i => i.Message).ToList();
        var bWarn = s.Issues.Where(i => !i.Blocking && !IsGeometryMessage(i.Message)).Select(i => i.Message).ToList();
        // This path only fires when every blocking issue is a missing inlet or outlet. Those are
        // then replaced by one sentence, while any other blocking issue makes the step "bad" with
        // all its messages.
        if (bIssues.Count > 0 && bIssues.All(Study.IsMissingInletOutlet))
        { steps[Boundaries].State = "todo"; steps[Boundaries].Missing.Add("At least one inlet and one outlet must be defined."); }
        else if (bIssues.Count > 0) { steps[Boundaries].State = "bad"; steps[Boundaries].Missing.AddRange(bIssues); }
        else if (type == FlowType.ExternalAuto && !Store.Confirmed(doc, "boundaries")) Set(steps[Boundaries], "sug", "open Boundaries and check the wind on the fluid region's sides");
        else if (bWarn.Count > 0) { steps[Boundaries].State = "warn"; steps[Boundaries].Missing.AddRange(bWarn); }
        else steps[Boundaries].State = "done";

        // - and if Edit ▸ Mesh sizing settings has moved a surface the previews have seen, this is
        //  no longer quite what they showed. Not for Geometry: that's Edit ▸ Geometry fixes.
        if (type == FlowType.Internal || s.Inlets.Any() || s.Outlets.Any())
        {
            // Only checked when there is a boundary to lose: internal flow, or at least one port.
            var lost = Lost.Check(doc, BoundaryModel.Build(doc, s));
            if (lost.Count > 0)
            {
                if (steps[Boundaries].State is "done" or "sug") steps[Boundaries].State = "warn";
                // Inserted at the front so that Next, which shows only the first message, shows a
                // lost surface first.
                steps[Boundaries].Missing.InsertRange(0, lost);
            }
        }

        // 3 Fluid & flow - the table is there, between what was asked for (see Store.ReadFlow)
        //  and what a fluid should be: the properties, and the terrain and wind speed under a
        //  weather station as well if the EN curve is asked for (or the ground roughness z0 for
        //  Log law). The rest have their own fields, and are read then.
        var flowSuggestion = Store.ReadFlow(doc);
        // - a wrong special fluid (water in the air's place, a missing property, etc.) ends here.
        if (flowSuggestion is { } asked && (asked.Rho <= 0 || asked.Nu <= 0))
            Set(steps[FluidFlow], "bad", "the fluid's density and viscosity must be > 0");
        // - and whether there is a decision to sign off on. Sea-level air, still and 20 °C is
        //  OK from when the part is opened - the click on that row is what makes it done
        //  (see Store.Confirmed, and control.cs's Go()).
        else if (Store.Confirmed(doc, "fluid")) steps[FluidFlow].State = "done";
        else Set(steps[FluidFlow], "sug", "suggested: " + Job.Fluid(s).Name + "; open Fluid & flow and click OK to confirm");

        // 4 Mesh - if the previews have seen a surface that Edit ▸ Mesh sizing settings has just
        //  moved since, they're no longer what the run makes: the task says so, and comes
        //  undone. The level remembered in the choice is the answer to the question too: until
        //  one's made, No.4 says so, and the Run pane makes the call before the studio opens.
        string level = Store.ReadMeshLevel(doc) ?? "Standard";
        if (CurrentMesh(doc, level).Status == "stale")
            Set(steps[Mesh], "done", "the next run makes a new mesh");
        else if (Store.Confirmed(doc, "mesh") && Store.ReadMeshLevel(doc) != null)
            steps[Mesh].State = "done";
        else Set(steps[Mesh], "sug", "suggested: " + Job.LevelText(level) + "; open Mesh to see the estimate and confirm");

        // 5 Run - the last run, its set-up. If the geometry's gone, its results aren't what it did.
        RunInfo? last = Studies.LastRun(doc);
        // Read once and reused by Post. It is null exactly when there is no last run, which is why
        // the Run chain below can use ls! after the null check.
        RunState? ls = last == null ? null : RunState.Read(last.JobFolder);
        // Order sets which message wins: no run, then changed part, then changed set-up, then
        // failure or cancel. A failed run on a changed part reports the part change.
        if (last == null) Set(steps[Run], "todo", "no run yet");
        else if (Steps.EarlierPart(doc, last)) Set(steps[Run], "warn", "the part changed since the last run; run again (Copy study first to keep the old variant)");
        else if (last.GeometryHash != Hash(doc)) Set(steps[Run], "warn", "set-up changed since the last run; run again");
        else if (ls!.Status == "failed") Set(steps[Run], "warn", "the last run failed: " + (ls.Message ?? "the run window says why") + "; fix it and run again");
        else if (ls.Status == "cancelled") Set(steps[Run], "todo", "the last run was cancelled; run again");
        else steps[Run].State = "done";

        // 6 Post-processing - reads what the run left in result.cfd. Say so if the last run isn't
        //  the one whose results are there (the replot rewrites them). And say so before a run
        //  has even been made, or while the solver is still writing the first columns.
        string? resDir = Studies.ResultsDir(last);
        // A missing summary.json is checked before the hashes, so a run still writing shows the
        // solver's line rather than a stale warning.
        if (last == null) Set(steps[Post], "todo", "no run yet");
        else if (!File.Exists(Path.Combine(resDir ?? "", "summary.json")))
            Set(steps[Post], "todo", ls is { Live: true } ? $"waiting for the solver ({ls.Line})" : "no results yet");
        // - results from an earlier part are still yellow: the next run makes fresh ones
        else if (Steps.EarlierPart(doc, last)) Set(steps[Post], "warn", "results from the earlier part: run again to update");
        else if (last.GeometryHash != Hash(doc)) Set(steps[Post], "warn", "results belong to an older set-up");
        else steps[Post].State = "done";

        // Index order matches the constants Geometry..Post, which Next relies on.
        return steps;
    }

    /// <summary>The first step not done, and the sentence for it (for the window's Next task).</summary>
    public static (int Index, string Text) Next(List<StepStatus> st)
    {
        // Only the four set-up steps stop here, and "warn" does not stop the scan. Run and Post
        // are handled below whatever their state.
        for (int i = 0; i < 4; i++)
            if (st![i].State is "todo" or "bad" or "sug")
            {
                string? m = st[i].Missing.FirstOrDefault();
                // A 75-character message becomes its first 57 characters plus "…", 58 in all.
                if (m?.Length > 60) m = m[..57] + "…";
                // Uses the plain title, not Label, so "&" is not doubled in this text.
                return (i, $"Next: {i + 1} {Titles[i]}" + (m != null ? $" · {m}" : ""));
            }
        // Geometry -> Boundaries -> Fluid & flow -> Mesh done: before a run it's the quick
        //  look/confirm in Run; after one, post-processing's review. Either way, Run is Next.
        if (st![4].State != "done") return (4, "Next: 5 Run · a quick look first (about a minute, it checks the set-up)");
        // Reached only when Run is done. Post being anything but "done" means its results are not
        // there yet.
        return (5, st[5].State == "done" ? "Next: 6 Post-processing · the results are ready" : "Next: wait for the run · post-processing opens when it is done");
    }

    /// <summary>The goal boxes as the sentence that says what is asked for - "none" if all are clear.</summary>
    public static string GoalsText(ResultsWanted rw)
    {
        // Order is fixed: forces, pressure drop, pictures. Forces and Pictures ticked gives
        // "forces, pictures". Video and Report are not part of this text.
        string g = string.Join(", ", new[] { rw.Forces ? "forces" : null, rw.PressureDrop ? "pressure drop" : null, rw.Pictures ? "pictures" : null }.Where(x => x != null));
        return g.Length > 0 ? g : "none";
    }
    /// <summary>What's wrong with this part whether or not anyone has typed anything - the same
    ///  checks, for both windows. One fluid body in My domain, one in Internal flow; the rest
    ///  solid + enclosed box (>= 6 outer faces, v0.1 limitation). No mention of the fixtures:
    ///  what they do is in the checker (control.cs's Issues).</summary>
    public static List<string> PartIssues(List<SurfaceBody> bodies, FlowType type)
    {
        var m = new List<string>();
        // An empty list returns this one message at once; no other check runs.
        if (bodies.Count == 0) { m.Add("the part has no bodies"); return m; }
        var ns = bodies.Where(x => !x.IsSolid).Select(x => x.Name).ToList();
        if (ns.Count > 0) m.Add("not closed solids: " + string.Join(", ", ns));
        // The box-shape checks below only apply to ExternalBox; other types stop after the
        // closed-solid check.
        if (type != FlowType.ExternalBox) return m;
        // Returns early because Encloser on one body would return that body itself.
        if (bodies.Count < 2) { m.Add($"'my own box' needs a fluid body + at least one solid body (found {bodies.Count})"); return m; }
        SurfaceBody? encl = Encloser(bodies);
        // The count that follows is of faces lying on box sides, so six such faces pass.
        if (encl == null) m.Add("no body encloses all the others (the fluid body must contain the solid bodies)");
        else if (encl.Faces.Cast<Face>().Count(f => IsOnBox(f, encl.RangeBox)) < 6) m.Add($"fluid domain '{encl.Name}' is not a box with 6 flat outer faces (v0.1 limitation)");
        // An empty list means the part has no problems of its own.
        return m;
    }

    /// <summary>True if a body's outer faces alone make up every side of its box - the shape the
    ///  My domain check wants of a surface carrying no roles at all.</summary>
    public static bool IsBox(SurfaceBody b) => b.Faces.Cast<Face>().Count(f => IsOnBox(f, b.RangeBox)) >= 6;

    /// <summary>The body enclosing all the others (bounding box within theirs), the largest one
    ///  on a tie - the fluid domain of an external flow, by its bounding box.</summary>
    public static SurfaceBody? Encloser(List<SurfaceBody> bodies)
    {
        // Largest bounding box first, so on a tie the biggest qualifying body is returned. With a
        // single body, the All over no others is true, and that body is returned.
        foreach (SurfaceBody cand in bodies.OrderByDescending(b => Vol(b.RangeBox)))
            if (bodies.Where(o => o != cand).All(o => Inside(o.RangeBox, cand.RangeBox)))
                return cand;
        return null;
    }

    /// <summary>
    /// Bounding-box volume, not the body's own volume; it only ranks candidates.
    /// </summary>
    static double Vol(Box b) => (b.MaxPoint.X - b.MinPoint.X) * (b.MaxPoint.Y - b.MinPoint.Y) * (b.MaxPoint.Z - b.MinPoint.Z);
    /// <summary>
    /// Each side of the outer box is widened by TolCm. An inner min X of -0.005 cm against an outer
    /// min of 0 still counts as inside.
    /// </summary>
    static bool Inside(Box i, Box o) =>
        i.MinPoint.X >= o.MinPoint.X - TolCm && i.MinPoint.Y >= o.MinPoint.Y - TolCm && i.MinPoint.Z >= o.MinPoint.Z - TolCm &&
        i.MaxPoint.X <= o.MaxPoint.X + TolCm && i.MaxPoint.Y <= o.MaxPoint.Y + TolCm && i.MaxPoint.Z <= o.MaxPoint.Z + TolCm;

    /// <summary>The face lies flat against one of its body's box sides (a side of its bounding
    ///  box): internal flow's wind direction is the free one; the My domain outer box's, fixed
    ///  level. (Edit ▸ Relax distances only touches gaps off those sides - see Boundaries.RelaxedPatches.)</summary>
    static bool IsOnBox(Face f, Box bb)
    {
        // A face counts when its range box is flat along one axis and sits at that axis's min or
        // max. With a body Z range of 0..10, a face spanning Z 10.000..10.004 is on the box.
        Box r = f.Evaluator.RangeBox;
        double[] rmin = { r.MinPoint.X, r.MinPoint.Y, r.MinPoint.Z }, rmax = { r.MaxPoint.X, r.MaxPoint.Y, r.MaxPoint.Z };
        double[] bmin = { bb.MinPoint.X, bb.MinPoint.Y, bb.MinPoint.Z }, bmax = { bb.MaxPoint.X, bb.MaxPoint.Y, bb.MaxPoint.Z };
        for (int i = 0; i < 3; i++)
            if (Math.Abs(rmax[i] - rmin[i]) < TolCm &&
                (Math.Abs(rmin[i] - bmin[i]) < TolCm || Math.Abs(rmin[i] - bmax[i]) < TolCm))
                return true;
        return false;
    }

    /// <summary>Fingerprint of everything that's asked for this level - so that, if the Mesh task
    ///  has been confirmed on one set-up and the part is then changed in Edit ▸ Geometry fixes,
    ///  the window can say the preview they saw is no longer what the run makes. The level is in
    ///  it: going back up a step and changing it can't say a made mesh is still current.</summary>
    public static string MeshHash(PartDocument doc, string level)
    {
        // Analyses the part again on every call, so CurrentMesh pays for a full Study.Analyse.
        Study s = Study.Analyse(doc);
        var sb = new StringBuilder();
        // Any change to the text fed into this hash changes every hash, so every stored mesh then
        // reads as "stale".
        sb.Append($"v15|{s.Type}|{level}|fluid:{s.Fluid?.Name}|ex:{string.Join(",", s.Excluded.Select(b => b.Name))}|dir:{Roles.DirString(s.InletDir)}\n");
        if (s.Type == FlowType.ExternalAuto) sb.Append($"{s.Flow.WindDir}|{s.Flow.Up}|{s.Flow.Ground}\n");
        string inners = InnerFans.Signature(doc);                       // the width of each opening's fan: what's made
        // An empty signature adds nothing, so parts without inner fans hash the same with or
        // without this line.
        if (inners != "") sb.Append(inners + "\n");
        foreach (SurfaceBody b in doc.ComponentDefinition.SurfaceBodies)
        {
            Box r = b.RangeBox;
            // F3 rounds, so a volume of 12.34567 enters as "12.346". Changes below 0.0005 do not
            // alter the hash.
            sb.Append($"{b.Name}|{b.get_Volume(TolCm):F3}|{r.MinPoint.X:F3},{r.MinPoint.Y:F3},{r.MinPoint.Z:F3}|{r.MaxPoint.X:F3},{r.MaxPoint.Y:F3},{r.MaxPoint.Z:F3}|{b.Faces.Count}\n");
            // One-based and counting untagged faces too, so a tag stays tied to its face's
            // position.
            int fi = 0;
            foreach (Face f in b.Faces)
            {
                fi++;
                Roles.Tag? t = Roles.Read(f);
                if (t == null) continue;
                // Only the patch, not the tag's value. Changing an inlet speed does not stale a
                // mesh, but it does change Hash.
                sb.Append($"{fi}:{Roles.Info(t.Role).Patch};");      // which boundary this face is
            }
            sb.Append('\n');
        }
        foreach ((SurfaceBody ob, Edge? edge, Roles.Tag t) in Roles.Openings(doc))   // which surface and edge the fan is drawn on
            sb.Append($"op:{ob.Name}:{edge!.TransientKey}:{t.Role};");
        // Forty uppercase hex characters, compared only for equality with the stored hash.
        return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    /// <summary>The mesh a marked Geometry Exchange Input currently holds part for, plus the cell
    ///  count its run reported (0 until the mesh is done) - still running, failed, stopped, or
    ///  ready. Hash describes what was asked for: the whole tree (not just the picked body) for
    ///  an iterating run - the wheel pool checks the whole tree against it at close time.
    ///  Status: "none", "running", "done", "failed", "cancelled", or - if the geometry or level
    ///  has changed since - "stale".</summary>

    public static (string? Folder, long Cells, string Status) CurrentMesh(PartDocument doc, string level)
    {
        var (folder, hash, mlevel) = Store.ReadMeshJob(doc);
        // No mesh job stored yet.
        if (folder == null) return (null, 0, "none");
        RunState state = RunState.Read(folder);
        // A live run is reported before its status is read, and it has no cell count yet.
        if (state.Live) return (folder, 0, "running");
        // Any status other than "done" is passed on unchanged, with 0 cells.
        if (state.Status != "done") return (folder, 0, state.Status);   // from the folder, not the file name: a legacy folder is "hex.stl"
        // Stays 0 if the report is missing or unreadable; the mesh still counts as done.
        long cells = 0;
        try
        {
            using var jd = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "results", "mesh_report.json")));
            cells = jd.RootElement.GetProperty("cells").GetInt64();
        }
        catch { }
        // Either a level change or a changed fingerprint makes the mesh "stale".
        return (folder, cells, mlevel != level || hash != MeshHash(doc, level) ? "stale" : "ok");
    }


    /// <summary>What the part is, independent of this study's settings: the bodies' names, volumes
    ///  and boxes plus each body's roles, fluid properties and opening directions, their edges
    ///  and where the other bodies sit (exactly what <see cref="Lost.Geom"/> names) - so the
    ///  windows notice when Geometry has put the part back and the mesh preview shows a surface somewhere else.</summary>
    public static string PartHash(PartDocument doc)
        => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Lost.Geom(doc))));

    /// <summary>True if this run was made on a version of the part that isn't the current one.
    ///  Runs from before the study seal (no part hash) said nothing either way - they're there,
    ///  it's just allowed to ask.</summary>
    public static bool EarlierPart(PartDocument doc, RunInfo r)
    {
        // A run without a part hash, or any exception while hashing, reports no change.
        try { return r != null && r.PartHash != null && r.PartHash != PartHash(doc); }
        catch { return false; }   // a locked part, or a hash from another version: no yellow then either
    }

    /// <summary>The setup that defines a run's results: geometry + physics. The level is in it, but not as a
    ///  change - it's shown in its own box at the top of the run and mesh sizing pages: the level
    ///  that was picked can always make another run, as can a new level.</summary>
    public static string Hash(PartDocument doc)
    {
        var sb = new StringBuilder();
        foreach (SurfaceBody b in doc.ComponentDefinition.SurfaceBodies)
        {
            Box r = b.RangeBox;
            var t = Store.ReadBody(b);
            sb.Append($"{b.Name}|{b.get_Volume(TolCm):F3}|{r.MinPoint.X:F3},{r.MinPoint.Y:F3},{r.MinPoint.Z:F3}|{r.MaxPoint.X:F3},{r.MaxPoint.Y:F3},{r.MaxPoint.Z:F3}|{b.Faces.Count}|{t?.Role}|{t?.Rho}|{t?.Nu}" + (t?.Boundary == Role.SlipSymmetry ? "|slip" : "") + "\n");
            int i = 0;
            foreach (Face f in b.Faces)
            {
                i++;
                Roles.Tag? t2 = Roles.Read(f);
                if (t2 == null) continue;
                // Default fields are left out. A tag with kind "speed", direction "normal" and no
                // terrain adds only index, role and value.
                sb.Append($"{i}:{t2.Role}:{t2.Value}"
                          + (t2.Kind != "speed" || t2.Dir != "normal" || t2.Terrain != null ? $":{t2.Kind}:{t2.Dir}:{t2.Terrain}" : "")
                          + (t2.TurbOwn ? $":t{t2.TurbI}:{t2.TurbL}" : "")
                          + (t2.TempC is { } tc ? $":T{tc}" : "")
                          // the terrain waypoints - position offsets plus a point marker's kind
                          + (t2.Curve != null ? $":f{t2.Curve}" : "")
                          // and the picked direction - if one is made where none is really
                          + (Roles.FeatureOf(t2.Dir) is { } && Roles.DirOf(doc, t2) is { } dd ? $":d{string.Join(",", dd.Select(x => x.ToString("F4", CultureInfo.InvariantCulture)))}" : "")
                          + ";");
            }
            sb.Append('\n');
        }
        FlowSettings? fl = Store.ReadFlow(doc);
        // Nothing is added when no flow settings are stored.
        if (fl != null) sb.Append($"{fl.Type}|{fl.Rho}|{fl.Nu}|{fl.WindSpeed}|{fl.WindDir}|{fl.Up}|{fl.Ground}|{fl.Z0}"
                                 + (fl.WindKind == "en" || fl.Terrain != null ? $"|{fl.WindKind}|{fl.Vb0}|{fl.Terrain}" : "")
                                 + (fl.UpSet ? $"|up{fl.Up}" : "") + "\n");
        // the openings are part of the simulation; the direction fields aren't - what a run makes
        // of them is in its own hashes (WheelJob.Stamp, Geom) - so they don't say a run has gone
        // stale. A paddle is asked for - see the wheel's own makeup.
        foreach ((SurfaceBody ob, Edge? edge, Roles.Tag t) in Roles.Openings(doc))
            sb.Append($"op:{ob.Name}:{edge!.TransientKey}:{t.Role}:{t.Value}" + (t.Kind != "speed" ? $":{t.Kind}" : "") + ";");
        SimSettings? sim = Store.ReadSim(doc);
        ResultsWanted? rw = Store.ReadResults(doc);
        // The study id is included, so the same set-up in another study gives a different hash.
        // Video and Report count here although GoalsText ignores them.
        sb.Append($"study:{Studies.ActiveId(doc)}|{sim?.Transient}|{sim?.Iterations}|{sim?.EndTime}|{rw?.Forces}|{rw?.PressureDrop}|{rw?.Pictures}|{rw?.Video}|{rw?.Report}");
        string theory = Turb.Key(sim?.Turbulence);
        if (theory != "auto") sb.Append($"|turb:{theory}");            // only a deliberate choice makes a different run
        sb.Append(InnerFans.Signature(doc));                           // opening width: what the fan is, byte for byte
        return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }
}

/// <summary>A study as the Open window lists it.</summary>
public sealed class StudyInfo
{
    public string Id, Name;
    public string? Question, Folder;         // filled in when asked for: the reading, the study's own name
    public string Dir => Studies.CleanName(Folder ?? Name);   // its place in results/ (not from the id: it can be read before the id is moved to the new name)
}

/// <summary>A finished (or attempted) run of a study, as the Open window lists it.</summary>
public sealed class RunInfo
{
    public int N;
    public string JobFolder, RunFolder;
    public string? Submitted, GeometryHash, PartHash, Level;
    public bool Quick;                        // a cheap look run, not the results tile
    public long EstCells;
    public double EstMinutes;
    /// <summary>
    /// N = 3 with Level "Fine" gives "Run 3 · Fine". A quick run shows "Quick look" whatever its
    /// level.
    /// </summary>
    public string Label => $"Run {N} · {(Quick ? "Quick look" : Level)}";
}
