// Stand-in for the solver engine and its job watcher: the requests the add-in drops in the jobs
// root - _measure/<id>/request.json (measurements on a run) and _ai/<id>/request.json (the AI
// checks of a set-up or a result, a fan's datasheet read) - answered with response.json from the
// run's own data; and the reports a finished run asks for in <job>/reports/<id>/request.json, made
// step by step with status.json as the add-in follows them. The "AI" here is a set of plain rules
// over the numbers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Calsavel.Engine;

static class Requests
{
    /// <summary>Answers every request.json in root/* that has no response yet and no cancel marker.</summary>
    public static bool Quick(string root, Func<string, JsonNode, Dictionary<string, object>> answer)
    {
        if (!Directory.Exists(root)) return false;
        bool moved = false;
        foreach (var dir in Directory.GetDirectories(root).OrderBy(x => x, StringComparer.Ordinal))
        {
            string req = Path.Combine(dir, "request.json"), resp = Path.Combine(dir, "response.json");
            if (!File.Exists(req) || File.Exists(resp) || File.Exists(Path.Combine(dir, "cancel"))) continue;
            File.WriteAllText(Path.Combine(dir, "taken"), Program.Machine + " " + Json.Utc() + "\n");
            var sw = Stopwatch.StartNew();
            Dictionary<string, object> r;
            try { r = answer(dir, Json.Read(req)); r["status"] = "done"; }
            catch (Exception e) { r = new Dictionary<string, object> { ["status"] = "failed", ["error"] = e is JobFailure jf ? jf.Why : e.Message }; }
            r["seconds"] = Json.R(Math.Max(sw.Elapsed.TotalSeconds, 0.1), 3);
            Json.Write(resp, r);
            Program.Log("answered " + Path.GetFileName(root) + "/" + Path.GetFileName(dir) + ": " + r["status"]);
            moved = true;
        }
        return moved;
    }

    static (string dir, JsonNode job, Model m, Flow f) Run(string name)
    {
        string dir = Path.Combine(Program.Root, Path.GetFileName(name ?? ""));
        var job = Json.Read(Path.Combine(dir, "job.json"));
        if (job == null) throw new JobFailure("the run " + name + " is not in the jobs folder", "no job.json", "");
        var m = Model.Load(dir, job);
        return (dir, job, m, new Flow(m));
    }

    public static Dictionary<string, object> Measure(string reqDir, JsonNode rq)
    {
        var (dir, _, m, f) = Run(Json.Str(rq, "run"));
        var patches = new List<object>();
        foreach (var p in m.Ports) patches.Add(new Dictionary<string, object> { ["name"] = p.Name, ["label"] = p.Label, ["role"] = p.Role == "inlet" || p.Role == "outlet" ? p.Role : "opening" });
        if (m.Kind != "wind" && m.Boundary.Any(p => !m.Ports.Any(o => o.Name == p.Name)))
            patches.Add(new Dictionary<string, object> { ["name"] = "walls", ["label"] = "The walls", ["role"] = "walls" });
        foreach (var b in m.Bodies.Select(b => b.Name).Distinct())
            patches.Add(new Dictionary<string, object> { ["name"] = b, ["label"] = b == "object" ? "The object" : b, ["role"] = "body" });
        var items = (rq?["defs"] as JsonArray ?? new JsonArray()).Select(d => Engine.Measure.Item(d, m, f)).ToList();
        if (items.Count > 0) SaveMeasured(dir, items, m);
        return new Dictionary<string, object> { ["items"] = items, ["patches"] = patches, ["cp"] = Cp(m), ["heat"] = m.Thermal };
    }

    static double Cp(Model m) => m.Medium.StartsWith("Water", StringComparison.OrdinalIgnoreCase) ? 4182 : 1005;

    /// <summary>results/measurements.json of a run: items by id, merged with what was there.</summary>
    public static void SaveMeasured(string dir, List<Dictionary<string, object>> items, Model m)
    {
        string p = Path.Combine(dir, "results", "measurements.json");
        var old = Json.Read(p)?["items"] as JsonObject;
        var all = new Dictionary<string, object>();
        if (old != null) foreach (var kv in old) all[kv.Key] = kv.Value?.DeepClone();
        foreach (var it in items) all[(string)it["id"]] = it;
        Json.Write(p, new Dictionary<string, object> { ["items"] = all, ["cp"] = Cp(m), ["heat"] = m.Thermal, ["updated_utc"] = Json.Utc() });
    }

    public static Dictionary<string, object> Ai(string reqDir, JsonNode rq)
    {
        string action = Json.Str(rq, "action");
        var findings = new List<Dictionary<string, object>>();
        void Add(string level, string title, string text, string basis) =>
            findings.Add(new Dictionary<string, object> { ["level"] = level, ["title"] = title, ["text"] = text, ["basis"] = basis });
        string jobName = Json.Str(rq, "job_id") ?? "";
        var job = Json.Read(Path.Combine(Program.Root, jobName, "job.json"));
        if (action == "review_setup")
        {
            foreach (var n in rq?["fixed_notes"] as JsonArray ?? new JsonArray()) Add("note", "From the set-up check", (string)n, "the add-in's own check");
            if (job != null)
            {
                var m = Model.Load(Path.Combine(Program.Root, jobName), job);
                var f = new Flow(m);
                double re = f.HasDrop ? f.Re : m.U * f.CharLen / m.Nu;
                Add(re < 2300 ? "important" : "note", re < 2300 ? "Laminar flow" : "Turbulent flow",
                    $"The Reynolds number is about {Json.R(re, 2)}: " + (re < 2300 ? "the flow is laminar; a turbulence model over-predicts the losses." : "a turbulence model is right for it."), "Reynolds number from the set-up");
                double planned = Json.Num(job["estimate"], "cells") ?? 0, h = MeshInfo.Of(m, job).H;
                var small = m.Ports.OrderBy(p => p.Area).FirstOrDefault();
                if (small != null && small.D / h < 8)
                    Add("important", "Few cells across " + small.Label, $"About {Json.R(small.D / h, 2)} cells span the smallest opening ({Json.R(small.D * 1000, 3)} mm); 10 or more resolve its jet.", "cell size against the opening");
                if (planned > 0) Add("note", "Mesh size", $"{planned:N0} cells planned at {Json.R(h * 1000, 3)} mm.", "the job's mesh");
            }
            return new Dictionary<string, object> { ["summary"] = findings.Count == 0 ? "Nothing unusual in the set-up." : $"{findings.Count} point(s) on the set-up.", ["findings"] = findings };
        }
        if (action == "review_result")
        {
            var sum = rq?["summary"];
            var conv = sum?["convergence"];
            double? swing = Json.Num(conv, "swing_pct"), k = Json.Num(sum?["pressure_drop"], "K_total"), cells = Json.Num(sum, "mesh_cells");
            if (swing is double sp)
                Add(sp > 3 ? "important" : "note", sp > 3 ? "Not settled" : "Settled", $"The key result still moves ±{Json.R(sp, 2)} %" + (sp > 3 ? ": run longer before you use it." : ": fine for engineering use."), "the run's convergence");
            if (k is double kk && (kk > 50 || kk < 0.05))
                Add("important", "Unusual loss coefficient", $"K = {Json.R(kk, 3)} is {(kk > 50 ? "very high: check for a blocked passage or a wrong opening" : "very low: check that the flow passes the part at all")}.", "usual K of 0.1 to 20");
            if (sum?["forces"] is JsonObject fo) foreach (var b in fo)
                    if (Json.Num(b.Value, "Cd") is double cd && (cd < 0.05 || cd > 2.5))
                        Add("important", "Unusual drag coefficient", $"Cd = {Json.R(cd, 3)} on {b.Key} is outside the usual 0.05 to 2.5: check the speed and the reference area.", "usual Cd of bodies");
            if (cells is double c && c < 50_000) Add("note", "Coarse mesh", $"{c:N0} cells: check the result on a finer mesh before reporting it.", "mesh size");
            return new Dictionary<string, object> { ["summary"] = findings.Any(x => (string)x["level"] == "important") ? "Look at the points marked before you report this result." : "The result looks plausible for this kind of study.", ["findings"] = findings };
        }
        if (action == "read_fan_curve")
        {
            // A datasheet as text (or a PDF's plain text strings): each line of its table a flow and a pressure, in the units it names.
            string file = Path.Combine(reqDir, Path.GetFileName(Json.Str(rq, "file") ?? "")), text = File.Exists(file) ? File.ReadAllText(file) : "";
            // Only literal strings drawn with the Tj operator are collected, and only where the
            // page content is stored uncompressed. Text in TJ arrays, hex strings or
            // Flate-compressed content streams, all common in PDF files, is not found, so such a
            // datasheet yields no lines and fails with the error below.
            if (text.StartsWith("%PDF")) text = string.Join("\n", Regex.Matches(text, @"\((.*?)\)\s*Tj").Cast<Match>().Select(m => m.Groups[1].Value));
            string low = text.ToLowerInvariant().Replace('³', '3');
            double qk = low.Contains("m3/h") ? 1 / 3600.0 : low.Contains("l/s") ? 1e-3 : low.Contains("cfm") ? 4.71947e-4 : 1, pk = low.Contains("inh2o") ? 249.089 : low.Contains("mmh2o") ? 9.80665 : 1;
            var curve = text.Split('\n').Select(l => Regex.Matches(l, @"-?\d+(\.\d+)?").Cast<Match>().Select(m => double.Parse(m.Value, CultureInfo.InvariantCulture)).ToList())
                .Where(n => n.Count == 2).Select(n => new[] { Json.R(n[0] * qk), Json.R(n[1] * pk) }).ToList();
            if (curve.Count < 2) throw new JobFailure("no fan curve the stand-in can read in " + Path.GetFileName(file) + " (it reads a table of flow and pressure as text)", action, "");
            return new Dictionary<string, object> { ["fans"] = new[] { new Dictionary<string, object> { ["name"] = Path.GetFileNameWithoutExtension(file), ["curve"] = curve } } };
        }
        throw new JobFailure("the stand-in does not know the request " + action, action, "");
    }
}

static class Reports
{
    static readonly string[] Stages = { "started", "reading", "writing", "pictures", "files", "done" };

    /// <summary>One step of a report request; true when it moved.</summary>
    public static bool Step(string job, string dir)
    {
        string req = Path.Combine(dir, "request.json"), stp = Path.Combine(dir, "status.json");
        if (!File.Exists(req) || File.Exists(Path.Combine(dir, "cancel")) || File.Exists(Path.Combine(dir, "copied.txt"))) return false;
        var st = Json.Read(stp); var rq = Json.Read(req);
        string status = Json.Str(st, "status"), stage = Json.Str(st, "stage");
        if (status == "done" || status == "failed") return false;
        var sum = Json.Read(Path.Combine(job, "results", "summary.json"));
        // titled "<part>.ipt: <what>" as the add-in expects (it names the file by part and study itself), no names when anonymised
        string part = Json.Str(Json.Read(Path.Combine(job, "job.json")), "assembly");
        string title = (part != null && !Json.Bool(rq, "anonymise") ? Path.GetFileNameWithoutExtension(part) + ".ipt: " : "")
            + (Json.Str(sum, "headline") is { Length: > 0 } hl ? hl : "Result").Split('·')[0].Trim();
        void Status(string s, string sg, string step, object more = null)
        {
            var d = new Dictionary<string, object> { ["status"] = s, ["stage"] = sg, ["step"] = step, ["title"] = title, ["updated_utc"] = Json.Utc(),
                ["fraction"] = Json.R((Array.IndexOf(Stages, sg) + 1) / (double)Stages.Length, 3) };
            if (more is Dictionary<string, object> m) foreach (var kv in m) d[kv.Key] = kv.Value;
            Json.Write(stp, d);
        }
        if (sum == null) { Status("failed", "reading", "no result", new Dictionary<string, object> { ["note"] = "This run has no results/summary.json to report on." }); return true; }
        if (status == null) { Status("running", "started", "Started on " + Program.Machine); return true; }
        if (stage == "started") { Status("running", "reading", "Reading the run's numbers"); return true; }
        if (stage == "reading" || status == "question")
        {
            if (Json.Bool(rq, "tAsk") && !File.Exists(Path.Combine(dir, "answer.json")))
            {
                if (status == "question") return false;
                Status("question", "writing", "Waiting for your answer", new Dictionary<string, object> { ["questions"] = new[] { "Who is the report for: engineers or a customer?" } });
                return true;
            }
            Status("running", "writing", "Writing the text"); return true;
        }
        if (stage == "writing") { Status("running", "pictures", "Making the pictures"); return true; }
        if (stage == "pictures")
        {
            Status("running", "files", "Making the files");
            Make(job, dir, rq, sum, title);
            return true;
        }
        var notMade = new List<string>();
        foreach (var x in rq?["formats"] as JsonArray ?? new JsonArray())
            if ((string)x is "pptx" or "mp4" or "gif") notMade.Add((string)x);
        Status("done", "done", "Done", notMade.Count == 0 ? null : new Dictionary<string, object> { ["note"] = "The engine stand-in makes no " + string.Join(", ", notMade) + ": the HTML, PDF and Word files carry the report." });
        return true;
    }

    static void Make(string job, string dir, JsonNode rq, JsonNode sum, string title)
    {
        var formats = (rq?["formats"] as JsonArray ?? new JsonArray()).Select(x => (string)x).ToList();
        var lines = new List<string>();
        string brief = Json.Str(rq, "brief"), answer = Json.Str(Json.Read(Path.Combine(dir, "answer.json")), "text");
        if (!string.IsNullOrWhiteSpace(brief)) lines.Add("Asked for: " + brief);
        if (!string.IsNullOrWhiteSpace(answer)) lines.Add("Written for: " + answer);
        lines.Add(Json.Str(sum, "headline") ?? "");
        if (sum?["forces"] is JsonObject fo) foreach (var b in fo)
                lines.Add($"{b.Key}: drag {Json.Num(b.Value, "drag_N")} N, lift {Json.Num(b.Value, "lift_N")} N, Cd {Json.Num(b.Value, "Cd")}.");
        if (sum?["pressure_drop"] is JsonObject pd)
            lines.Add($"Pressure drop {Json.Num(pd, "total_Pa")} Pa total ({Json.Num(pd, "static_Pa")} Pa static), K = {Json.Num(pd, "K_total")}, flow {Json.R((Json.Num(pd, "flow_m3_s") ?? 0) * 1000)} l/s.");
        lines.Add(Json.Str(sum?["convergence"], "text") ?? "");
        lines.Add($"Mesh: {Json.Num(sum, "mesh_cells"):N0} cells, {Json.Num(sum, "iterations")} iterations.");
        foreach (var n in sum?["notes"] as JsonArray ?? new JsonArray()) lines.Add((string)n);
        string res = Path.Combine(job, "results");
        Directory.CreateDirectory(Path.Combine(dir, "pictures"));
        var pics = new List<string>();
        foreach (var png in Directory.GetFiles(res, "*.png")) { File.Copy(png, Path.Combine(dir, "pictures", Path.GetFileName(png)), true); pics.Add("pictures/" + Path.GetFileName(png)); }
        var made = new List<string>();
        if (formats.Count == 0 || formats.Contains("html"))
        { File.WriteAllText(Path.Combine(dir, "Report.html"), Docs.Page(title, new List<(string, string, string)>(), lines, pics)); made.Add("Report.html"); }
        if (formats.Contains("pdf")) { Json.WriteBytes(Path.Combine(dir, "Report.pdf"), Docs.Pdf(title, lines)); made.Add("Report.pdf"); }
        if (formats.Contains("docx")) { Json.WriteBytes(Path.Combine(dir, "Report.docx"), Docs.Docx(title, lines)); made.Add("Report.docx"); }
        Json.Write(Path.Combine(dir, "report.json"), new Dictionary<string, object> { ["title"] = title, ["lines"] = lines, ["files"] = made, ["pictures"] = pics, ["language"] = Json.Str(rq, "language") });
    }
}
