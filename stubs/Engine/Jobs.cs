// Stand-in for the solver engine and its job watcher: one job folder, one step per watcher pass.
// Where a job stands is kept in its own files (job.json status, results/progress.json phase,
// mesh_stage, iteration, paused), so a stopped watcher picks up where it left off and --once runs
// are deterministic. Markers honoured: cancel, stop (+ converged = "converged enough"), continue.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Calsavel.Engine;

/// <summary>How a run settles, as functions of the iteration: residuals decaying to a floor set by the
/// mesh, the key result swinging down onto its value. The same iteration always gives the same numbers.</summary>
sealed class Series
{
    public int Total; public bool Transient;
    public double Tau, Floor, Goal, Amp, Period, Dt, TPass, End, Freq;

    public Series(Flow f, MeshInfo mesh, Model m)
    {
        Goal = f.Goal; Transient = m.Transient;
        double lc = Math.Log10(Math.Max(mesh.Cells, 1000));
        Tau = (10 + 6 * lc) * (1 + 0.05 * Math.Log10(Math.Max(f.Re > 0 ? f.Re : m.U * f.CharLen / m.Nu, 10)));
        Floor = 4e-6 * (1 + mesh.NonOrth / 20) * (1 + mesh.Skew);
        Amp = f.HasForces ? 0.002 + 0.01 * Math.Max(0, Math.Min(1, f.Cd - 0.6)) : 0.0008;
        Period = 40 + 6 * lc;
        if (Transient)
        {
            double u = f.HasForces && m.Kind == "wind" ? m.U : Math.Max(f.Q / Math.Max(f.APass, 1e-12), m.U);
            TPass = Math.Max((f.HasForces ? f.CharLen : f.L) / Math.Max(u, 1e-9), 1e-6);
            End = Math.Max(m.EndTime, 1e-6);
            Dt = Math.Max(mesh.H / (1.5 * u), End / 20000);
            Total = (int)Math.Ceiling(End / Dt);
            Freq = Math.Max(f.ShedHz, 0.5 / TPass);
        }
        else Total = Math.Max(10, m.Iterations);
    }

    double Wave(double x) => Math.Sin(x) + 0.35 * Math.Sin(2.7 * x + 1);
    public double ResP(int it) => Math.Exp(-it / Tau) * (1 + 0.25 * Math.Sin(it / 6.3)) + Floor * (1 + 0.3 * Wave(it / 17.0));
    public double ResU(int it) => 0.4 * Math.Exp(-it / (1.2 * Tau)) * (1 + 0.2 * Math.Sin(it / 5.1)) + 0.6 * Floor * (1 + 0.3 * Wave(it / 13.0));
    public double G(int it)
    {
        if (Transient) { double t = it * Dt; return Goal * (1 + 0.3 * Math.Exp(-t / TPass) + 0.05 * Wave(2 * Math.PI * Freq * t)); }
        return Goal * (1 + 0.3 * Math.Exp(-it / (1.4 * Tau)) * Math.Cos(2 * Math.PI * it / Period) + Amp * Wave(2 * Math.PI * it / (3.1 * Period)));
    }
    /// <summary>Half the key result's range over the window before it, as a fraction of its mean.</summary>
    public double Band(int it, int window = 200)
    {
        var v = Enumerable.Range(0, 101).Select(k => G(Math.Max(0, it - window + window * k / 100))).ToList();
        return Math.Abs(v.Average()) > 1e-30 ? (v.Max() - v.Min()) / 2 / Math.Abs(v.Average()) : 1;
    }
    public double Mean(int it) => Enumerable.Range(0, 21).Select(k => G(Math.Max(0, it - it / 10 * k / 20))).Average();
    public bool Low(int it) => Math.Max(ResP(it), ResU(it)) < 1e-4;
    public bool Flat(int it) => it > 150 && ResP(it) / ResP(it - 150) > 0.7;
    /// <summary>The first iteration from 300 on where the key result holds inside the stop band with the
    /// residuals low or flat; null when the run never gets there.</summary>
    public int? StopAt(double tol)
    {
        if (Transient || tol <= 0) return null;
        for (int it = 300; it <= Total; it += 10) if (Band(it) <= tol && (Low(it) || Flat(it))) return it;
        return null;
    }
    // time-averaged statistics of a transient run up to step it: mean, σ, ±95 %, passes averaged
    public (double mean, double sd, double se95, double avgPasses, bool startup) Stats(int it)
    {
        double t = it * Dt, t0 = 2 * TPass;
        if (t <= t0) return (G(it), 0, 0, 0, true);
        int n = 200; var v = Enumerable.Range(0, n).Select(k => G((int)((t0 + (t - t0) * (k + 0.5) / n) / Dt))).ToList();
        double mean = v.Average(), sd = Math.Sqrt(v.Sum(x => (x - mean) * (x - mean)) / n);
        double indep = Math.Max(1, (t - t0) * Freq * 2);
        return (mean, sd, 1.96 * sd / Math.Sqrt(indep), (t - t0) / TPass, false);
    }
}

static class Jobs
{
    sealed class Ctx { public Model M; public Flow F; public MeshInfo Mesh; public Series S; public double StopTol; }
    static readonly Dictionary<string, Ctx> cache = new();
    const int Chunks = 10;

    static Ctx Load(string dir, JsonNode job)
    {
        if (cache.TryGetValue(dir, out var c) && c.M != null) return c;
        var m = Model.Load(dir, job);
        c = new Ctx { M = m, StopTol = Json.Num(job, "stopWhen") ?? 0 };
        c.Mesh = MeshInfo.Of(m, job);
        // a run on another job's mesh takes that mesh's own count
        string from = Json.Str(job, "mesh_job");
        var rep = from != null ? Json.Read(Path.Combine(Program.Root, from, "results", "mesh_report.json")) : null;
        if (Json.Num(rep, "cells") is double cells) c.Mesh.Cells = (long)cells;
        if (Json.Str(job, "mode") != "mesh") { c.F = new Flow(m); c.S = new Series(c.F, c.Mesh, m); }
        return cache[dir] = c;
    }

    public static (bool moved, string state) Step(string dir)
    {
        string name = Path.GetFileName(dir), res = Path.Combine(dir, "results");
        var job = Json.Read(Path.Combine(dir, "job.json"));
        string status = Json.Str(job, "status");
        bool mesh = Json.Str(job, "mode") == "mesh";
        var pr = Json.Read(Path.Combine(res, "progress.json")) ?? new JsonObject();
        string phase = Json.Str(pr, "phase");
        bool Has(string marker) => File.Exists(Path.Combine(dir, marker));
        try
        {
            if (status == "queued")
            {
                SetStatus(dir, "running", j => j["started_utc"] = Json.Utc());
                cache.Remove(dir);
                Progress(res, new() { ["phase"] = "preparing", ["message"] = "reading the job and its geometry" });
                Program.Log("started " + name);
                return (true, "running: " + name);
            }
            if (Has("cancel"))
            {
                SetStatus(dir, "cancelled", null);
                Progress(res, Merge(pr, new() { ["message"] = "cancelled", ["updated_utc"] = Json.Utc() }));
                return (true, "idle");
            }
            var c = Load(dir, job);
            int it = (int)(Json.Num(pr, "iteration") ?? 0), stage = (int)(Json.Num(pr, "mesh_stage") ?? 0);
            if (Has("stop") && !Json.Bool(pr, "solver_done"))
            {
                if (phase != "solving" || mesh)
                {
                    SetStatus(dir, "stopped", null);
                    Progress(res, Merge(pr, new() { ["mesh_killed"] = phase == "meshing", ["paused"] = false, ["message"] = "stopped before solving", ["updated_utc"] = Json.Utc() }));
                    return (true, "idle");
                }
                Progress(res, Solving(c, it, true, null));
                return (true, "solving: " + name);
            }
            if (Json.Bool(pr, "paused"))
            {
                if (!Has("continue")) return (false, "paused: " + name);
                File.Delete(Path.Combine(dir, "continue"));
                Progress(res, Solving(c, 0, false, null));
                return (true, "solving: " + name);
            }
            bool ownMesh = mesh || Json.Str(job, "mesh_job") == null;
            if (phase == "preparing" && !ownMesh)
            {
                Progress(res, Solving(c, 0, false, "on the mesh of " + Json.Str(job, "mesh_job")));
                return (true, "solving: " + name);
            }
            if (phase == "preparing" || phase == "meshing" && stage < 3)
            {
                int k = phase == "preparing" ? 1 : stage + 1;
                Progress(res, new()
                {
                    ["phase"] = "meshing", ["mesh_stage"] = k, ["mesh_stage_name"] = RunStateWords(k),
                    ["mesh_cells"] = c.Mesh.Cells * k / 3, ["estimated_cells"] = c.Mesh.Cells,
                });
                return (true, "meshing: " + name);
            }
            if (phase == "meshing")
            {
                c.Mesh.WriteFiles(res, c.M);
                if (mesh)
                {
                    Progress(res, new() { ["phase"] = "solving", ["mesh_cells"] = c.Mesh.Cells, ["message"] = "checking the mesh", ["solver_done"] = true, ["fraction"] = 1.0 });
                    return (true, "meshing: " + name);
                }
                double planned = Json.Num(job?["estimate"], "cells") ?? 0;
                string why = Program.PauseAfterMesh ? "the mesh is made: look at it, then Continue or Stop"
                    : c.Mesh.Failed > 0 ? $"the mesh has {c.Mesh.Failed} failed check(s) (max skewness {c.Mesh.Skew:0.0}): Continue anyway or Stop"
                    : planned > 0 && c.Mesh.Cells > 1.5 * planned ? $"the mesh came out at {c.Mesh.Cells:N0} cells, {100 * (c.Mesh.Cells / planned - 1):0} % over the plan: Continue or Stop"
                    : null;
                if (why != null)
                {
                    Progress(res, new() { ["phase"] = "meshing", ["mesh_stage"] = 3, ["mesh_cells"] = c.Mesh.Cells, ["paused"] = true, ["message"] = why });
                    return (true, "paused: " + name);
                }
                Progress(res, Solving(c, 0, false, null));
                return (true, "solving: " + name);
            }
            if (mesh)
            {
                Json.Write(Path.Combine(res, "mesh_report.json"), c.Mesh.Report(job));
                SetStatus(dir, "done", j => j["finished_utc"] = Json.Utc());
                Program.Log($"mesh {name}: {c.Mesh.Cells:N0} cells");
                return (true, "idle");
            }
            if (!Json.Bool(pr, "solver_done"))
            {
                int stopAt = c.S.StopAt(c.StopTol) ?? int.MaxValue;
                int next = Math.Min(Math.Min(c.S.Total, it + (int)Math.Ceiling(c.S.Total / (double)Chunks)), stopAt);
                Progress(res, Solving(c, next, next >= c.S.Total || next >= stopAt, next >= stopAt ? next : null));
                return (true, "solving: " + name);
            }
            // the solver has written its result: the summary, the pictures, the 3D data and the reports
            Post.Write(dir, job, c.M, c.F, c.Mesh, c.S, it, pr, ownMesh);
            bool userStop = Has("stop");
            SetStatus(dir, userStop && !Has("converged") ? "stopped" : "done", j => j["finished_utc"] = Json.Utc());
            Program.Log($"run {name}: {Json.Str(pr, "phase")} ended at iteration {it}");
            cache.Remove(dir);
            return (true, "idle");
        }
        catch (JobFailure f) { Fail(dir, f.Why, f.Message, f.Fix); cache.Remove(dir); return (true, "idle"); }
    }

    static string RunStateWords(int k) => k switch
    {
        1 => "filling the fluid region with cells", 2 => "fitting the cells to the surface", _ => "adding thin cells along the walls",
    };

    /// <summary>The progress file of a solving run at iteration it (or simulated step it).</summary>
    static Dictionary<string, object> Solving(Ctx c, int it, bool done, object stopIt)
    {
        var s = c.S; var f = c.F;
        int stride = Math.Max(1, s.Total / 400);
        var its = Enumerable.Range(1, Math.Max(0, it / stride)).Select(k => k * stride).ToList();
        var d = new Dictionary<string, object>
        {
            ["phase"] = "solving", ["iteration"] = it, ["total"] = s.Total,
            ["fraction"] = Json.R(Math.Min(1, it / (double)s.Total), 4), ["transient"] = s.Transient,
            ["eta_s"] = done ? 0 : Json.R((s.Total - it) * c.Mesh.Cells * 1.7e-6 * (s.Transient ? 1.45 : 1), 3),
            ["mesh_cells"] = c.Mesh.Cells, ["solver_done"] = done, ["window"] = 200,
            ["stop_tol"] = c.StopTol > 0 ? c.StopTol : null,
            ["residuals"] = new Dictionary<string, object>
            {
                ["it"] = its, ["p"] = its.Select(i => Json.R(s.ResP(i), 3)), ["U"] = its.Select(i => Json.R(s.ResU(i), 3)),
                ["k"] = its.Select(i => Json.R(0.7 * s.ResU(i), 3)), ["omega"] = its.Select(i => Json.R(0.2 * s.ResP(i), 3)),
                ["cont"] = its.Select(i => Json.R(1e-3 * s.ResP(i), 3)),
            },
            ["goal"] = new Dictionary<string, object>
            {
                ["name"] = f.GoalName, ["unit"] = f.GoalUnit, ["it"] = its, ["v"] = its.Select(i => Json.R(s.G(i))),
            },
        };
        // the time axis only on a transient run (the add-in reads a "t" it finds as an array)
        if (s.Transient)
        {
            ((Dictionary<string, object>)d["residuals"])["t"] = its.Select(i => Json.R(i * s.Dt)).ToList();
            ((Dictionary<string, object>)d["goal"])["t"] = its.Select(i => Json.R(i * s.Dt)).ToList();
        }
        if (s.Transient)
        {
            var st = s.Stats(it);
            d["end_time"] = Json.R(s.End); d["time"] = Json.R(it * s.Dt);
            d["transient_stats"] = new Dictionary<string, object>
            {
                ["dt"] = Json.R(s.Dt), ["t_pass"] = Json.R(s.TPass), ["passes"] = Json.R(it * s.Dt / s.TPass, 3),
                ["passes_total"] = Json.R(s.End / s.TPass, 3), ["steps_total"] = s.Total, ["startup_end"] = Json.R(2 * s.TPass),
                ["in_startup"] = st.startup, ["averaged_from"] = st.startup ? null : Json.R(2 * s.TPass),
                ["mean"] = st.startup ? null : Json.R(st.mean), ["se95"] = st.startup ? null : Json.R(st.se95),
                ["passes_averaged"] = Json.R(st.avgPasses, 3),
            };
        }
        else if (it > 0)
        {
            d["bands"] = Bands(f, s, it);
            d["residuals_low"] = s.Low(it); d["residuals_flat"] = s.Flat(it);
            d["stop_in_reach"] = s.Band(it) < 0.05;
            d["may_finish_earlier"] = true;
        }
        if (stopIt is int at)
            d["auto_stop"] = new Dictionary<string, object> { ["text"] = AutoText(f, s, at), ["iteration"] = at };
        else if (stopIt is string msg) d["message"] = msg;
        return d;
    }

    public static Dictionary<string, double> Bands(Flow f, Series s, int it)
    {
        double b = s.Band(it);
        var d = new Dictionary<string, double> { [f.GoalName] = Json.R(b, 3) };
        if (f.HasDrop)
        {
            d["flow total"] = Json.R(b * 0.25, 3);
            foreach (var p in f.Ports.Where(p => p.P.Role != "inlet"))
                d["flow " + p.P.Name] = Json.R(b * (0.3 + 0.7 * p.P.Area / Math.Max(f.Ports.Max(x => x.P.Area), 1e-12)), 3);
        }
        return d;
    }

    public static string AutoText(Flow f, Series s, int at) =>
        $"Converged: {f.GoalName} held within ±{s.Band(at) * 100:0.##} % over the last 200 iterations, so the run stopped itself at iteration {at}.";

    static Dictionary<string, object> Merge(JsonNode pr, Dictionary<string, object> add)
    {
        var d = new Dictionary<string, object>();
        if (pr is JsonObject o) foreach (var kv in o) d[kv.Key] = kv.Value?.DeepClone();
        foreach (var kv in add) d[kv.Key] = kv.Value;
        return d;
    }

    static void Progress(string res, Dictionary<string, object> d)
    {
        if (!d.ContainsKey("iteration")) d["iteration"] = 0;
        if (!d.ContainsKey("total")) d["total"] = 0;
        if (!d.ContainsKey("fraction")) d["fraction"] = 0.0;
        if (!d.ContainsKey("eta_s")) d["eta_s"] = null;
        d["updated_utc"] = Json.Utc();
        Json.Write(Path.Combine(res, "progress.json"), d);
        File.AppendAllText(Path.Combine(res, "run.log"), Json.Utc() + " " + d["phase"] + " it " + d["iteration"] + "/" + d["total"] + "\n");
    }

    /// <summary>job.json's status as the engine sets it, every other field kept as the add-in wrote it.</summary>
    public static void SetStatus(string dir, string status, Action<JsonObject> more)
    {
        var p = Path.Combine(dir, "job.json");
        var j = Json.Read(p) as JsonObject ?? new JsonObject();
        j["status"] = status;
        j["engine"] = "stand-in";
        more?.Invoke(j);
        Json.Write(p, j);
    }

    public static void Fail(string dir, string why, string error, string fix)
    {
        SetStatus(dir, "failed", j => { j["why"] = why; j["error"] = error; j["fix"] = fix; j["finished_utc"] = Json.Utc(); });
        Program.Log("failed " + Path.GetFileName(dir) + ": " + why);
    }
}
