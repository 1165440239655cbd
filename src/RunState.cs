using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Calsavel;

/// <summary>What a run's job folder says, read once, shared by everything that shows it.</summary>
public sealed class RunState
{
    /// <summary>"none" | "queued" | "running" | "done" | "stopped" | "failed" | "cancelled" | "unknown".</summary>
    public string Status = "none";
    /// <summary>
    /// ResIt pairs with ResP and ResU, and GoalIt with GoalV, index by index.
    /// </summary>
    public List<double> ResIt = new(), ResP = new(), ResU = new(), GoalIt = new(), GoalV = new();
    public List<double> ResT = new(), GoalT = new();     // time axis: simulated seconds (steady: iterations)
    /// <summary>
    /// Stays 200 until progress.json reports a window.
    /// </summary>
    public int Window = 200;                              // iterations (steady) / passes (transient) per band window
    public Dictionary<string, List<double>> ResMore = new();        // other scaled residuals: Ux,Uy,Uz,k,omega,cont
    public Dictionary<string, double> Bands = new();      // key result -> its current swing, as a fraction
    public RunState() { }

    public string Folder, Phase, Message;
    public int Iteration, Total;
    public double? Fraction, EtaS;
    public bool MayFinishEarlier, StopRequested, CancelRequested;
    public int MeshStage; public string MeshStageName; public long? MeshCells;
    public int QueuePos; public string AheadName, AheadDetail;
    public bool Paused, MeshKilled, ProgressStale;
    public long? EstimatedCells;

    /// <summary>
    /// Static, so one timer is shared by every read in the process.
    /// </summary>
    private static DateTime reviveTried = DateTime.MinValue;   // log the watcher restart at most every 2 min

    /// <summary>Read a shared file while the solver may be writing it (a file another process has open for write cannot be
    /// opened for reading unless writing is shared too).</summary>
    public static string ReadShared(string path)
    {
        // Sharing ReadWrite and Delete lets the open succeed while the solver holds the file for
        // writing or replaces it. Without this the open throws, and callers turn that into an
        // unknown status or an empty reading.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var r = new StreamReader(stream);
        return r.ReadToEnd();
    }

    /// <summary>Whether the run is judged converged, by the live reading or by its summary.</summary>
    public bool Settled => Verdict.verdict == "converged" || ConvGrade == "converged";

    /// <summary>Did the user take the stop button (marker next to job.json) rather than the run deciding the result was settled?</summary>
    public bool UserStopped => File.Exists(Path.Combine(Folder ?? "", "converged"));

    /// <summary>What the key result has been swinging between over the second half of the run: the picture of waiting is a range,
    /// and where it swings from and to is what says whether to wait for it. <see langword="null"/> until there is enough of it.</summary>
    public string GoalRange => GoalV.Count < 3 ? null :
        $"{GoalName ?? "the key result"} {Fmt.Sig4(GoalV.Skip(GoalV.Count / 2).Min())}–{Fmt.Sig4(GoalV.Skip(GoalV.Count / 2).Max())}{(GoalUnit != null ? " " + GoalUnit : "")}";

    /// <summary>When this is a transient run that is still in its start-up, the line the window says so with; otherwise null.</summary>
    public string StartupLine
    {
        get
        {
            if (!Transient || !InStartup || Passes == null) return null;
            // The time left is scaled by the share of the remaining simulated time that lies
            // before the end of pass 3. With EtaS 400 s, EndTime 10, SimTime 2 and TPass 1.2: 400
            // × (3.6 − 2) / 8 = 80 s, shown as "~80 s". Once pass 3 is past, Max(0, …) makes it 0,
            // which Minutes shows as "1 s".
            string ends = EtaS is double e && EndTime > SimTime && TPass is double tp
                ? " (~" + Minutes(e * Math.Max(0, 3 * tp - SimTime) / (EndTime - SimTime)) + ")" : "";
            return $"Start-up: the first 2 passes are not averaged (pass {Fmt.F(Passes.Value, "0.0")} now); the mean and its ± follow from pass 3{ends}.";
        }
    }

    /// <summary>The uncertainty as a percentage of the mean, for the choice of whether to stop now and what quality of result you
    /// will keep; <see langword="null"/> until there is an averaged mean of a value that is not zero.</summary>
    public double? TSePct => TMean is double m && TSe95 is double se && Math.Abs(m) > 1e-12 ? 100 * se / Math.Abs(m) : null;

    /// <summary>The line under the mean of a transient run: what it is now, how many passes it is averaged over and how much the
    /// answer would be taken from with that. <see langword="null"/> when the command has not printed a mean yet.</summary>
    public string StopNowLine
    {
        get
        {
            if (!Transient || TMean == null) return null;
            string unit = GoalUnit != null ? " " + GoalUnit : "";
            string over = PassesAveraged is double p ? ", from " + Fmt.F(p, "0.0") + " averaged passes" : "";
            // Rounds the spread to 3 significant digits and prints it without an exponent, with
            // "." as the decimal point on any locale: 0.012345 gives "0.0123", and 12345 (G3
            // "1.23E+04") gives "12300".
            string spread = TSe95 is double se ? " ± " + double.Parse(se.ToString("G3", System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture) + unit + " (95 %)" : "";
            string verdict = TSePct is double pct ? (pct < 1 ? ": good enough for engineering use, you can stop" : "; each further pass narrows it") : "";
            return $"If you stop now: {GoalName ?? "the key result"} = {Fmt.Sig4(TMean.Value)}{unit}{spread}{over}{verdict}.";
        }
    }

    /// <summary>The period of the key result's swing, in iterations, when it repeats with one; <see langword="null"/> when it
    /// crosses its own mean upwards fewer than four times or the periods are not regular.</summary>
    public double? SwingPeriod
    {
        get
        {
            // Only the last 200 samples at most are looked at, and at least 60 are needed. it[k]
            // is taken as the iteration of v[k], so GoalIt and GoalV must be the same length.
            int n = Math.Min(GoalV.Count, 200);
            if (n < 60) return null;
            var v = GoalV.Skip(GoalV.Count - n).ToList(); var it = GoalIt.Skip(GoalIt.Count - n).ToList();
            double m = v.Average();
            var crossings = new List<double>();
            // Counts upward crossings of the window's mean only, so one full swing gives one
            // crossing.
            for (int k = 1; k < v.Count; k++) if (v[k - 1] < m && v[k] >= m) crossings.Add(it[k]);
            if (crossings.Count < 4) return null;
            var gaps = crossings.Zip(crossings.Skip(1), (a, b) => b - a).ToList();
            double gm = gaps.Average();
            // Four crossings give three gaps, and these must be regular: their standard deviation
            // must stay under 30 % of their mean, and the mean must be at least 4 iterations. Gaps
            // of 20, 22 and 18 give a mean of 20 and a deviation of about 1.6, so the period is
            // 20.
            if (Math.Sqrt(gaps.Select(d => (d - gm) * (d - gm)).Average()) >= 0.3 * gm || gm < 4) return null;
            return gm;
        }
    }

    /// <summary>True when a steady run was stopped inside the start-up: its value is rough and must not be called settled or
    /// reported.</summary>
    public bool StoppedInStartup => Status == "stopped" && !Transient && Iteration > 0 && Iteration < MinIt;

    /// <summary>The iteration below which convergence is not judged at all: what stands here is still the start-up's own running
    /// values, and a goal that has stopped moving then is transport, not a settled solution.</summary>
    public const int MinIt = 300;

    /// <summary>Is this a meshing run (a saved mesh, no simulation after it)?</summary>
    public bool IsMesh;

    /// <summary>The swing band that says the key result is steady enough for engineering use, as a fraction; null until reported.</summary>
    public double? StopTol;

    /// <summary>What the command said when it stopped itself; null when it did not.</summary>
    public string AutoStopText;

    /// <summary>The note on reversed flow the summary gives; null when there is none.</summary>
    public string Reversed;

    // the result's convergence grade (read from results/summary.json), read by the Converge window and the result dialog
    public string ConvGrade, ConvText, ConvShort;   // ConvShort: one calm line, the grade and its main number; ConvText: the full explanation
    public string ConvShedding;                     // the note for a shedding wake, else null
    public string PrecisionLevel;                   // good | trends | … when the tail has been measured (summary.json "precision")
    public bool Preliminary;                        // the summary says the result is preliminary
    public bool TransientPossible;

    /// <summary>What it swings over as a percentage: the measurement for the client line and the result dialog.</summary>
    public static string Pm(double pct) { return pct < 0.05 ? "under ±0.1 %" : "±" + Fmt.F(pct, "0.#") + " %"; }
    /// <summary>
    /// Under 90 s the value is rounded to the nearest 10 s, with at least 1: 44 gives "40 s" and 3
    /// gives "1 s". From 90 s on it is shown in minutes.
    /// </summary>
    public static string Minutes(double s) { return s < 90 ? Fmt.F(Math.Max(1, Math.Round(s / 10) * 10), "0") + " s" : Fmt.Dur(s / 60); }

    public static RunState Read(string folder) => Read(folder, false);

    /// <summary>
    /// nested is true only for the read Queue makes of the run ahead; it suppresses the queue
    /// lookup on that read.
    /// </summary>
    private static RunState Read(string folder, bool nested)
    {
        var r = new RunState { Folder = folder };
        // A missing folder returns the blank state with Status "none"; Folder is set anyway so the
        // folder-based checks stay valid.
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return r;
        try
        {
            using var doc = JsonDocument.Parse(ReadShared(Path.Combine(folder, "job.json")));
            var root = doc.RootElement;
            r.Status = root.TryGetProperty("status", out var s) ? s.GetString() : "unknown";
            r.IsMesh = root.TryGetProperty("mode", out var m) && m.ValueKind == JsonValueKind.String && m.GetString() == "mesh";
            r.Internal = root.TryGetProperty("flow_type", out var ty) && ty.ValueKind == JsonValueKind.String && ty.GetString() == "Internal";
            if (r.Status == "failed" && root.TryGetProperty("why", out var w) && w.ValueKind == JsonValueKind.String) r.Message = w.GetString();
            // created_utc is taken as UTC even without an offset. A queued job counts as "desk
            // off" only after 60 s with no live runner; otherwise WatcherState is still filled in.
            if (r.Status == "queued" && root.TryGetProperty("created_utc", out var ucq) &&
                DateTime.TryParse(ucq.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var tq))
                r.DeskOff = (DateTime.UtcNow - tq).TotalSeconds > 60 && !WatcherAlive(out r.WatcherState);
            else WatcherAlive(out r.WatcherState);
            // ReviveLocalWatcher limits itself to once every 2 minutes, so calling it on every
            // read is cheap.
            if (r.DeskOff) ReviveLocalWatcher();
            // WatcherJob is what lets QueueKey report "starting" for the job the runner has picked
            // up.
            r.WatcherFresh = WatcherAlive(out _, out r.WatcherJob);
        }
        catch { r.Status = "unknown"; }

        // The stop and cancel markers are checked even when job.json could not be parsed.
        r.StopRequested = File.Exists(Path.Combine(folder, "stop"));
        r.CancelRequested = File.Exists(Path.Combine(folder, "cancel"));

        try
        {
            var p = Path.Combine(folder, "results", "progress.json");
            if (File.Exists(p))
            {
                using var doc = JsonDocument.Parse(ReadShared(p));
                var root = doc.RootElement;
                // phase, iteration, total, fraction and eta_s are required. A missing one throws,
                // and the empty catch keeps only what was read before it, so the order of these
                // lines decides which fields survive a partial file.
                r.Phase = root.GetProperty("phase").GetString();
                r.Iteration = root.GetProperty("iteration").GetInt32();
                r.Total = root.GetProperty("total").GetInt32();
                r.Transient = root.TryGetProperty("transient", out var tr) && tr.ValueKind == JsonValueKind.True;
                r.EndTime = root.TryGetProperty("end_time", out var et) && et.ValueKind == JsonValueKind.Number ? et.GetDouble() : 0;
                r.SimTime = root.TryGetProperty("time", out var sim) && sim.ValueKind == JsonValueKind.Number ? sim.GetDouble() : 0;
                r.Fraction = root.GetProperty("fraction").ValueKind == JsonValueKind.Number ? root.GetProperty("fraction").GetDouble() : (double?)null;
                r.EtaS = root.GetProperty("eta_s").ValueKind == JsonValueKind.Number ? root.GetProperty("eta_s").GetDouble() : (double?)null;
                r.MayFinishEarlier = root.TryGetProperty("may_finish_earlier", out var me) && me.ValueKind == JsonValueKind.True;
                if (root.TryGetProperty("stop_in_reach", out var sin))
                {
                    r.StopInReach = sin.ValueKind == JsonValueKind.True;
                    // may_finish_earlier counts only when stop_in_reach is also true; when
                    // stop_in_reach is absent the file's own flag stands.
                    r.MayFinishEarlier = r.MayFinishEarlier && r.StopInReach;   // the scale of the result, not the arithmetic, answers it
                }
                // The failure reason from job.json, read first, wins over the progress message.
                if (root.TryGetProperty("message", out var p1) && p1.ValueKind == JsonValueKind.String && r.Message == null) r.Message = p1.GetString();
                if (root.TryGetProperty("mesh_stage", out var st) && st.ValueKind == JsonValueKind.Number) r.MeshStage = st.GetInt32();
                if (root.TryGetProperty("mesh_stage_name", out var sn) && sn.ValueKind == JsonValueKind.String) r.MeshStageName = sn.GetString();
                if (root.TryGetProperty("mesh_cells", out var mc) && mc.ValueKind == JsonValueKind.Number) r.MeshCells = mc.GetInt64();
                r.Paused = root.TryGetProperty("paused", out var pz) && pz.ValueKind == JsonValueKind.True;
                r.MeshKilled = root.TryGetProperty("mesh_killed", out var mk) && mk.ValueKind == JsonValueKind.True;
                if (root.TryGetProperty("estimated_cells", out var ec) && ec.ValueKind == JsonValueKind.Number) r.EstimatedCells = ec.GetInt64();
                // Staleness is judged only for running jobs, as more than 2.5 minutes since the
                // progress file's updated_utc.
                if (r.Status == "running" && root.TryGetProperty("updated_utc", out var up) &&
                    DateTime.TryParse(up.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var t))
                    r.ProgressStale = (DateTime.UtcNow - t).TotalMinutes > 2.5;
                if (r.ProgressStale) ReviveLocalWatcher();
                if (root.TryGetProperty("residuals", out var rr))
                {
                    // Once residuals are present, it, p and U are required and are taken as
                    // parallel arrays.
                    r.ResIt = rr.GetProperty("it").EnumerateArray().Select(x => x.GetDouble()).ToList();
                    r.ResP = rr.GetProperty("p").EnumerateArray().Select(x => x.GetDouble()).ToList();
                    r.ResU = rr.GetProperty("U").EnumerateArray().Select(x => x.GetDouble()).ToList();
                    // the axis the charts are drawn on: iterations for the steady run, simulated seconds for the transient one
                    if (rr.TryGetProperty("t", out var tt)) r.ResT = tt.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Number ? x.GetDouble() : 0).ToList();
                    foreach (var key in new[] { "Ux", "Uy", "Uz", "k", "omega", "cont" })
                        if (rr.TryGetProperty(key, out var more)) r.ResMore[key] = more.EnumerateArray()
                            .Select(x => x.ValueKind == JsonValueKind.Number ? x.GetDouble() : double.NaN).ToList();
                }
                if (root.TryGetProperty("bands", out var bands) && bands.ValueKind == JsonValueKind.Object)
                    foreach (var b in bands.EnumerateObject())
                        if (b.Value.ValueKind == JsonValueKind.Number) r.Bands[b.Name] = b.Value.GetDouble();
                if (root.TryGetProperty("stop_tol", out var stt) && stt.ValueKind == JsonValueKind.Number) r.StopTol = stt.GetDouble();
                if (root.TryGetProperty("window", out var wn) && wn.ValueKind == JsonValueKind.Number) r.Window = wn.GetInt32();
                r.ResLow = (root.TryGetProperty("residuals_low", out var lo) && lo.ValueKind == JsonValueKind.True);
                r.ResFlat = (root.TryGetProperty("residuals_flat", out var fl) && fl.ValueKind == JsonValueKind.True);
                r.SolverDone = (root.TryGetProperty("solver_done", out var so) && so.ValueKind == JsonValueKind.True);
                if (root.TryGetProperty("transient_stats", out var ts) && ts.ValueKind == JsonValueKind.Object) {
                    double? D(string k) => ts.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : (double?)null;
                    r.Dt = D("dt"); r.TPass = D("t_pass"); r.Passes = D("passes"); r.PassesTotal = D("passes_total");
                    r.AvgFrom = D("averaged_from"); r.TMean = D("mean"); r.TSe95 = D("se95"); r.PassesAveraged = D("passes_averaged");
                    r.StepsTotal = D("steps_total") is double sx ? (long)sx : (long?)null;
                    // When in_startup is absent, the run counts as in start-up for as long as no
                    // mean has been printed.
                    r.InStartup = ts.TryGetProperty("in_startup", out var sup) ? sup.ValueKind == JsonValueKind.True : r.TMean == null;
                    r.StartupEnd = D("startup_end");
                    // The mean, its spread and where averaging starts are cleared, so TSePct and
                    // StopNowLine stay null through the start-up. Passes and TPass are kept
                    // because StartupLine needs them.
                    if (r.InStartup) { r.TMean = r.TSe95 = r.AvgFrom = null; }   // what the command printed is flagged as the start-up's, not the run's
                }

                if (root.TryGetProperty("auto_stop", out var auto) && auto.ValueKind == JsonValueKind.Object && auto.TryGetProperty("text", out var atext))
                    r.AutoStopText = atext.GetString();

                if (root.TryGetProperty("goal", out var g) && g.TryGetProperty("v", out var gv))
                {
                    r.GoalName = g.TryGetProperty("name", out var gn) && gn.ValueKind == JsonValueKind.String ? gn.GetString() : null;
                    r.GoalUnit = g.TryGetProperty("unit", out var gu) && gu.ValueKind == JsonValueKind.String ? gu.GetString() : null;
                    r.GoalIt = g.GetProperty("it").EnumerateArray().Select(x => x.GetDouble()).ToList();
                    r.GoalV = gv.EnumerateArray().Select(x => x.GetDouble()).ToList();
                    if (g.TryGetProperty("t", out var gt)) r.GoalT = gt.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Number ? x.GetDouble() : 0).ToList();
                }
            }
        }
        catch { }

        // This runs after progress.json, so an auto_stop text in the summary replaces the one from
        // the progress file.
        if (r.Status == "done" || r.Status == "stopped") r.ReadConvergence();
        // Only the top-level read looks up the queue, so the nested read of the run ahead never
        // recurses.
        if (r.Status == "queued" && !nested) Queue(r);

        return r;
    }

    /// <summary>Where this run stands in the shared queue of one machine: its place, the run ahead of it when there is one, and the work ahead of that. A broken queue says nothing.</summary>
    private static void Queue(RunState r)
    {
        try
        {
            var all = new List<(string folder, string status, string created)>();
            foreach (var dir in Directory.GetDirectories(Job.Root()))
                try
                {
                    using var doc = JsonDocument.Parse(ReadShared(Path.Combine(dir, "job.json")));
                    var status = doc.RootElement.GetProperty("status").GetString();
                    // && binds tighter than ||, so this keeps queued jobs without a cancel marker
                    // and every running job; a queued job being cancelled no longer holds a place
                    // in line.
                    if (status == "queued" && !File.Exists(Path.Combine(dir, "cancel")) || status == "running")
                        all.Add((dir, status, doc.RootElement.TryGetProperty("created_utc", out var c) ? c.GetString() : ""));
                }
                catch { }
            // Running jobs come first, then queued ones by created_utc compared as plain text,
            // which matches time order only while every stamp has the same sortable, fixed-width
            // form; a job with no stamp sorts as "" and so ahead of all the others.
            var order = all.OrderBy(x => x.status == "running" ? 0 : 1).ThenBy(x => x.created, StringComparer.Ordinal).ToList();
            // Both paths are made full and compared without case, so the same folder written two
            // ways still finds itself.
            int ix = order.FindIndex(x => string.Equals(Path.GetFullPath(x.folder), Path.GetFullPath(r.Folder), StringComparison.OrdinalIgnoreCase));
            // The run is not in the list when its own job.json failed to parse or it carries a
            // cancel marker; QueuePos then stays 0 and the "inline" key never applies.
            if (ix < 0) return;
            r.QueuePos = ix + 1;
            if (ix > 0)
            {
                // AheadName and AheadDetail always describe the head of the line (order[0]), not
                // the entry just before this one; a 3rd-placed run names the 1st.
                var ahead = order[0];
                r.AheadName = Path.GetFileName(ahead.folder);
                // nested = true stops this read from calling Queue again, so two queued runs
                // cannot recurse into each other.
                var a = Read(ahead.folder, true);
                r.AheadDetail = a.Status == "running" && a.Phase == "solving" && a.Total > 0
                    ? "iteration " + Fmt.F(a.Iteration, "N0") + "/" + Fmt.F(a.Total, "N0") + (a.EtaS is double e ? ", ~" + Minutes(e) + " left" : "")
                    : a.Status == "running" ? (a.Phase ?? "starting") : "queued";
            }
        }
        catch { }
    }

    private const string HereText = "Calsavel's job runner on this PC has stopped; it is being started again (a run it had begun is then resumed or repeated).";
    private const string AwayText = "the computer that runs the simulations has not reported for a few minutes: it may be asleep or off, or its Calsavel watcher stopped. Wake it, or start Calsavel there.";

    /// <summary>Start the local watcher again and return the line that says so.</summary>
    public static string ReviveAndSay() { ReviveLocalWatcher(); return HereText; }

    /// <summary>If this machine is the one that should be solving, start its watcher task again (at most every 2 minutes).</summary>
    private static void ReviveLocalWatcher()
    {
        try
        {
            // reviveTried is static, so the 2-minute limit holds across every RunState in the
            // process.
            if ((DateTime.UtcNow - reviveTried).TotalMinutes < 2) return;
            // only the machine the watcher file names starts its watcher again
            string m = null;
            var w = Path.Combine(Job.Root(), "_watcher.json");
            if (File.Exists(w)) { using var wd = JsonDocument.Parse(ReadShared(w)); if (wd.RootElement.TryGetProperty("machine", out var mm)) m = mm.GetString(); }
            // When there is no watcher file or it names no machine, this PC counts as the runner.
            if (m != null && !string.Equals(m, Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return;
            // The time is stamped only after the machine check, so a PC that is not the runner
            // never uses up the 2-minute window.
            reviveTried = DateTime.UtcNow;
            using var p = Process.Start(new ProcessStartInfo("schtasks.exe", "/Run /TN \"Calsavel job watcher\"")
                { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // If schtasks has not exited within 5 s, reading ExitCode throws and the catch logs
            // that instead.
            p?.WaitForExit(5000);
            Log.Write($"watcher quiet: started its task again (exit {p?.ExitCode})");
        }
        catch (Exception ex) { Log.Write("watcher restart: " + ex.Message); }
    }

    /// <summary>Whether this computer is the one that runs the queue (or no runner has said otherwise).</summary>
    public static bool SolvesHere()
    {
        try
        {
            var p = Path.Combine(Job.Root(), "_watcher.json");
            // A missing or unreadable watcher file counts as "solves here".
            if (!File.Exists(p)) return true;
            using var d = JsonDocument.Parse(ReadShared(p));
            return !d.RootElement.TryGetProperty("machine", out var m) || string.Equals(m.GetString(), Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }
        catch { return true; }
    }

    private static bool WatcherAlive(out string state) => WatcherAlive(out state, out _);

    /// <summary>Whether the runner is reporting, and which state it says it is in. A heartbeat two minutes old or more is not the
    /// runner running.</summary>
    public static (bool alive, string state) Watcher() { bool alive = WatcherAlive(out var st); return (alive, st); }

    private static bool WatcherAlive(out string state, out string job)
    {
        state = null; job = null;
        try
        {
            var p = Path.Combine(Job.Root(), "_watcher.json");
            if (!File.Exists(p)) return false;
            using var doc = JsonDocument.Parse(ReadShared(p));
            state = doc.RootElement.GetProperty("state").GetString();
            if (doc.RootElement.TryGetProperty("job", out var j) && j.ValueKind == JsonValueKind.String) job = j.GetString();
            var t = DateTime.Parse(doc.RootElement.GetProperty("updated_utc").GetString(),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
            // A heartbeat under 2 minutes old is alive. A missing file, a missing state or
            // updated_utc, or an unparsable time counts as not alive.
            return (DateTime.UtcNow - t).TotalMinutes < 2;
        }
        catch { return false; }
    }

    /// <summary>What to say about stopping a simulation that is still in its start-up;
    /// <see langword="null"/> once there is nothing to warn about.</summary>
    private static string StartupWarning(RunState r)
    {
        // Warns only for a steady run that is solving below MinIt; meshing and transient runs get
        // their own wording.
        if (r.Transient || r.Phase != "solving" || r.Iteration >= MinIt) return null;
        string extra = "";
        // At least 12 samples, so each quarter has 3 or more.
        if (r.GoalV.Count >= 12) { int n = r.GoalV.Count / 4;
            double before = r.GoalV.Skip(r.GoalV.Count - 2 * n).Take(n).Average(), now = r.GoalV.Skip(r.GoalV.Count - n).Average();
            // Compares the average of the second-to-last quarter with the last quarter. With 40
            // samples averaging 100 and then 110, |110 − 100| / 110 ≈ 9 % is over 3 %, giving
            // "rises steeply".
            if (Math.Abs(now) > 1e-12 && Math.Abs(now - before) / Math.Abs(now) > 0.03) extra = $" {(r.GoalName == "Δp" ? "The pressure drop" : r.GoalName ?? "The result")} still {(now > before ? "rises" : "falls")} steeply."; }
        return $"Iteration {r.Iteration} of {r.Total}: the run is still in its start-up (judged from iteration {MinIt} on).{extra} Stopping now gives a rough value, not one to report. Stop anyway?";
    }

    /// <summary>Stop a running simulation (it keeps its result and is completed normally) or cancel a queued one (no result).</summary>
    public static bool RequestStopOrCancel(RunState r, System.Windows.Forms.IWin32Window owner = null)
    {
        if (r == null || !r.Live) return false;
        bool running = r.Status == "running";
        var msg = running
            ? (r.Phase == "meshing" || r.Phase == null
                ? "Stop now? The mesh is not finished yet, so this run will give no result."
                : (StartupWarning(r) ?? "Are you sure you want to stop this simulation? The result so far is kept.")
                  + "\n\nThe solver then finishes its current step and writes the result (usually under a minute); then the pictures and the report are made."
                  + (r.StopNowLine is string s ? "\n\n" + s : ""))
            : "Are you sure you want to cancel this queued simulation?";
        // Nothing is written when the user keeps the run.
        if (!Ui.Confirm(running ? "stop simulation" : "cancel simulation", msg, running ? "Stop" : "Cancel run", running ? "Keep running" : "Keep", owner)) return false;
        // The marker names are the ones Read checks for; writing one is the whole request.
        Disk.WriteAllText(Path.Combine(r.Folder, running ? "stop" : "cancel"), $"requested by {Environment.MachineName} at {DateTime.UtcNow:u}\n");
        return true;
    }

    public string Line
    {
        get
        {
            switch (Status)
            {
                case "none": return "No simulation yet. Run starts one.";
                case "queued":
                    switch (QueueKey)
                    {
                        case "cancelling": return "Cancelling…";
                        // When this PC is the runner, the case breaks out to the line after the
                        // switch instead of returning.
                        case "deskoff" when !SolvesHere():
                            return "Queued, but the computer that runs the simulations has not reported for a few minutes.";
                        case "deskoff": break;
                        case "starting": return "Starting on the computer that runs the simulations";
                        case "inline":
                            return "Queued · " + Ordinal(QueuePos) + " in line" + (AheadName != null ? " · after " + AheadName + (AheadDetail != null ? " (" + AheadDetail + ")" : "") : "");
                        case "waiting": return "Queued · next in line · waiting for another simulation to finish";
                        default: return "Sending the job to the computer that runs the simulations";
                    }
                    return "Queued: Calsavel's job runner on this PC is being started again.";   // this computer runs it: once the runner reports again, the run is started here

                case "running":
                    // A cancel marker can meet a job that has already moved to running.
                    if (CancelRequested) return "Cancelling: the run had just started, stopping it.";
                    // Checked before StopRequested, so a run that stops itself reads as converged,
                    // not as stopped by the user.
                    if (AutoStopText != null) return "Converged: stopping and writing the result…";
                    if (StopRequested)
                    {
                        if (Phase == "meshing" || Phase == null) return "Stopping: the mesh is not finished, so there will be no result.";
                        return SolverDone ? "Stopping: the result is written; making the pictures and the report…"
                            : "Stopping: the solver finishes its current step and writes the result (usually under a minute), then the pictures and the report are made…";
                    }
                    if (Paused) return "Paused · " + (Message ?? "waiting for you: Continue or Stop");
                    if (ProgressStale) return "⚠ " + (SolvesHere()
                        ? "No news from the run for a few minutes: " + HereText
                        : "No news: " + AwayText);
                    if (Phase == "meshing")
                    {
                        if (MeshStage <= 0) return "Running · meshing: preparing the background cells";
                        return $"Running · meshing {MeshStage}/3: {MeshWords(MeshStage)}"
                               + (MeshCells != null ? " · " + Fmt.F(MeshCells / 1e6, "0.0#") + " M cells so far" : "");
                    }
                    // a transient run counts simulated seconds, a steady one iterations
                    if (Phase == "solving" && Transient && EndTime > 0)
                    {
                        var left = EtaS == null ? "estimating time left" : "~" + Minutes(EtaS.Value) + " left";
                        return $"Running · {Fmt.Sig4(SimTime)} of {Fmt.Sig4(EndTime)} s simulated ({Fmt.F(100 * SimTime / EndTime, "0")} %)"
                            + (Passes != null && PassesTotal != null ? $" · {Fmt.F(Passes.Value, "0.0")} of {Fmt.F(PassesTotal.Value, "0")} passes" : "") + " · " + left;
                    }
                    if (Phase == "solving" && Total > 0)
                    {
                        string eta = EtaS == null ? "estimating time left" : "~" + Minutes(EtaS.Value) + " left" + (MayFinishEarlier ? " (may finish earlier)" : "");
                        return $"Running · {Fmt.F(Iteration, "N0")}/{Fmt.F(Total, "N0")} it · {eta}";
                    }
                    return "Running · preparing";

                case "done":
                    if (IsMesh) return "Done · the mesh is ready";
                    if (UserStopped && ConvGrade != "converged" && PrecisionLevel != "good")
                        return $"Done · stopped by you at iteration {Fmt.F(Iteration, "N0")} · a rough result{(GoalRange != null ? " (" + GoalRange + ")" : "")} · save it or discard it";
                    return "Done · " + (AutoStopIt is string sti ? "converged at iteration " + sti + " · " : "") + (ConvShort ?? "results ready") + " · save the results or discard them";

                case "stopped":
                    // Whether summary.json exists decides whether a stopped run has any result at
                    // all.
                    bool hasSummary = File.Exists(Path.Combine(Folder ?? "", "results", "summary.json"));
                    if (!hasSummary) return MeshKilled ? "Stopped during meshing · no result" : "Stopped before solving · no result";
                    if (Transient && Passes is double pt)
                        return "Stopped by you after " + Fmt.F(pt, "0.0") + " passes · "
                            + (TSePct is double pct
                                ? (pct < 1 ? "good enough for engineering use" : "± " + Fmt.F(pct, "0.#") + " % on the mean")
                                : "a rough result") + " · save it or discard it";
                    if (StoppedInStartup) return $"Stopped by you at iteration {Fmt.F(Iteration, "N0")}, inside the start-up (results count from iteration {MinIt} on) · a rough value for trends, not one to report · save it or discard it";
                    return "Stopped early · " + (ConvShort ?? "the result so far") + " · save it or discard it";

                case "cancelled": return "Cancelled";
                case "failed": return "Failed · " + (Message ?? "see below for why and how to fix it");
                default: return "Status unknown";
            }
        }
    }

    /// <summary>Read what the run says about its own convergence (results/summary.json): the grade, its explanation, its short
    /// form for the status line and the note for a shedding wake.</summary>
    private void ReadConvergence()
    {
        try
        {
            var p = Path.Combine(Folder ?? "", "results", "summary.json");
            if (!File.Exists(p)) return;
            using var doc = JsonDocument.Parse(ReadShared(p));
            var root = doc.RootElement;
            if (root.TryGetProperty("auto_stop", out var auto) && auto.ValueKind == JsonValueKind.Object && auto.TryGetProperty("text", out var atext))
                AutoStopText = atext.GetString();
            if (!root.TryGetProperty("convergence", out var c)) return;
            string S(string k) => c.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            double? N(string k) => c.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : (double?)null;
            ConvGrade = S("grade");
            ConvText = S("text");
            ConvShedding = S("shedding");
            TransientPossible = c.TryGetProperty("transient_possible", out var tp) && tp.ValueKind == JsonValueKind.True;
            Preliminary = c.TryGetProperty("preliminary", out var pre) && pre.ValueKind == JsonValueKind.True;
            string goal = S("goal") ?? "the result";
            double? swing = N("swing_pct");
            string level = c.TryGetProperty("precision", out var prec) && prec.TryGetProperty("level", out var lv) ? lv.GetString() : null;
            double? worstBand = prec.ValueKind == JsonValueKind.Object && prec.TryGetProperty("worst", out var worst)
                && prec.TryGetProperty("bands_pct", out var bandsPct) && bandsPct.TryGetProperty(worst.GetString(), out var wb)
                ? wb.GetDouble() : (double?)null;
            PrecisionLevel = level;
            // A measured precision level replaces the grade-based wording below and returns before
            // it.
            if (level != null)
            {
                string worstKey = prec.ValueKind == JsonValueKind.Object && prec.TryGetProperty("worst", out var wk) ? wk.GetString() : null;
                string pm = worstBand.HasValue ? " (" + (worstKey != null ? Whose(worstKey) + " " : "") + Pm(worstBand.Value) + ")" : "";
                if (root.TryGetProperty("reversed_text", out var rv) && rv.ValueKind == JsonValueKind.String) Reversed = rv.GetString();
                // An "unsteady" marker in the job folder adds the mean-values prefix unless the
                // grade is converged.
                ConvShort = (File.Exists(Path.Combine(Folder ?? "", "unsteady")) && ConvGrade != "converged" ? "unsteady flow, mean values · " : "")
                    + (level == "good" ? "good enough for engineering use" + pm : level == "trends" ? "usable for trends" + pm : "not settled yet" + pm);
                return;
            }
            ConvShort = ConvGrade switch
            {
                "converged" => "converged",
                "nearly" => swing.HasValue ? $"nearly converged: {goal} still changes by ±{Fmt.F(swing, "0.#")} %" : "nearly converged",
                "not" => swing > 5 ? $"not converged: {goal} still changes by ±{Fmt.F(swing, "0")} %" : "not converged: the residuals are still high",
                "transient" => "transient run",
                _ => null
            };
        }
        catch { }
    }

    /// <summary>The iteration the command stopped itself at, read off its own wording ("iteration N"); null when it did not
    /// say one.</summary>
    private string AutoStopIt
    {
        get
        {
            if (AutoStopText == null) return null;
            // The first "iteration N" in the text is taken.
            var m = System.Text.RegularExpressions.Regex.Match(AutoStopText, @"iteration (\d+)");
            return m.Success ? m.Groups[1].Value : null;
        }
    }

    private static string Ordinal(int n) => n switch { 1 => "1st", 2 => "2nd", 3 => "3rd", _ => n + "th" };

    public string MeshStageKey => Status == "queued" ? Stage : Status == "done" ? "done" : Status == "running"
        ? (Phase == "meshing" ? "meshing" : Phase == "solving" ? "quality" : "desk") : Status;

    /// <summary>What a queued job is waiting for: cancelling, a silent runner, being started, its place in line, another
    /// simulation, or being sent. <see langword="null"/> while the job is not queued.</summary>
    public string QueueKey => Status != "queued" ? null
        : CancelRequested ? "cancelling"
        : DeskOff ? "deskoff"
        : WatcherJob != null && Folder != null && WatcherJob == Path.GetFileName(Folder) ? "starting"
        : QueuePos > 1 ? "inline"
        : WatcherState != null && WatcherState.StartsWith("waiting") ? "waiting"
        : "sending";

    /// <summary>Where the run stands: sent, desk, meshing, solving, pictures, done.</summary>
    public string Stage => Status switch
    {
        "queued" => QueueKey == "starting" ? "desk" : "sent",
        "running" => Phase == "meshing" ? "meshing"
            : Phase == "solving" ? ((Total <= 0 || Iteration < Total) && !(Fraction >= 1) && !SolverDone ? "solving" : "pictures")
            : "desk",
        "done" => "done",
        _ => Status
    };

    public string WaitReason
    {
        get
        {
            if (Paused) return Message ?? "paused: Continue or Stop";
            if (ProgressStale) return SolvesHere() ? HereText : AwayText;
            if (Status != "queued") return null;
            return QueueKey switch
            {
                "cancelling" => null,
                "deskoff" when !SolvesHere() => AwayText,
                "deskoff" => HereText,
                "starting" => "the computer is starting the job",
                "inline" => "waiting for the computer: " + Ordinal(QueuePos) + " in line",
                "waiting" when WatcherState.StartsWith("waiting: reference") =>
                    "the computer is finishing other work; starting within ~1 min",
                "waiting" => "waiting for the computer: another simulation is running",
                _ => "sending the job to the computer that runs it"
            };
        }
    }

    /// <summary>A single 0..1 number for the overall progress bar.</summary>
    public double Overall => Stage switch
    {
        "sent" => 0.02,
        "desk" => 0.04,
        "meshing" => IsMesh ? 0.05 + (0.9 * Math.Max(0, MeshStage - 1)) / 3.0 + (MeshStage > 0 ? 0.15 : 0)
                            : 0.05 + 0.25 * Math.Max(0, MeshStage) / 3.0,
        "solving" => Math.Min(1, Fraction ?? 0),
        "pictures" => 0.97,
        "done" => 1,
        _ => 0
    };

    public static string MeshWords(int stage) => stage switch
    {
        1 => "filling the fluid region with cells",
        2 => "fitting the cells to the surface",
        3 => "adding thin cells along the walls",
        _ => "preparing"
    };
    /// <summary>
    /// The 1e-9 makes a fraction that lands just under a tenth, such as 0.7 stored as 0.6999…,
    /// still count as 7.
    /// </summary>
    public int Tenths => Status == "running" && Fraction is double f ? (int)Math.Floor(f * 10 + 1e-9) : 0;
    public string IconState => Status switch
    {
        "running" => "running", "queued" => "queued", "done" => "done",
        "failed" => "failed", "stopped" => "stopped", "cancelled" => "stopped", _ => "idle"
    };
    public bool Live => Status == "queued" || Status == "running";

    /// <summary>The queued run has waited over a minute with no runner reporting; the runner's state and job, and whether it
    /// reported lately.</summary>
    public bool DeskOff; public string WatcherState, WatcherJob; public bool WatcherFresh;
    /// <summary>The key result's name and unit, for the window's readout line.</summary>
    public string GoalName, GoalUnit;
    /// <summary>Whether the flow is internal (job.json flow_type), which the messages describe differently.</summary>
    public bool Internal;
    /// <summary>Whether the progress file says the stop band is within reach; "may finish earlier" counts only then.</summary>
    public bool StopInReach;

    // transient runs: the simulated end time and where the run stands in it
    public bool Transient;
    public double EndTime, SimTime;

    // transient statistics from the progress file
    public double? Dt, TPass, Passes, PassesTotal;
    public double? AvgFrom, TMean, TSe95, PassesAveraged;   // mean of the key result over averaged passes, with its 95 % spread
    public long? StepsTotal;                                       // solver steps the run spans
    public bool InStartup;          // the run has not yet reached the start-up's end (TMean is then not the run's mean)
    public double? StartupEnd;      // that same end, in simulated seconds

    // the solver has finished writing; the residuals are low / have stopped falling
    public bool SolverDone, ResLow, ResFlat;

    // verdict of the residual/goal reading: "converged", "swinging", "settling", "diverging", "unsteady" or null
    public (string verdict, string text) Verdict
    {
        get
        {
            // Judged only for a running, solving run that has at least 30 residual samples and has
            // reached iteration 200.
            if (Status != "running" || Phase != "solving" || ResIt.Count < 30 || Iteration < 200) return (null, null);
            if (Transient) return (null, null);                     // a transient run's own decay and swing are not its stall
            // w is the number of residual samples that span about the last 150 iterations, never
            // fewer than 10. With 600 samples over 1200 iterations it is 600 × 150 / 1200 = 75.
            int w = Math.Max(10, ResIt.Count * 150 / Math.Max(1, Iteration)); // the residual chart covers the last ~150 iterations
            // Takes the upper middle element for an even count; no averaging.
            static double Med(IEnumerable<double> xs) { var a = xs.OrderBy(v => v).ToList(); return a[a.Count / 2]; }
            // Decades the residual fell between the median of the first third and of the last
            // third of the window, counting positive values only. With fewer than 9 such values it
            // returns 9, which counts as still falling. Medians of 1e-3 and 5e-4 give log10(2) ≈
            // 0.30.
            static double Dec(List<double> v, int w) { var a = v.Skip(Math.Max(0, v.Count - w)).Where(x => x > 0).ToList(); if (a.Count < 9) return 9; int k = a.Count / 3;
                return Math.Abs(Math.Log10(Med(a.Take(k)) / Med(a.Skip(a.Count - k)))); }
            // Settled means both p and U moved less than 0.2 decades (a factor of about 1.6)
            // across the window, with the last p residual above 1e-4.
            bool settled = Dec(ResP, w) < 0.2 && Dec(ResU, w) < 0.2 && ResP.Last() > 1e-4;
            // diverging: the latest residuals rise together
            double latest = ResU.Skip(Math.Max(0, ResU.Count - 10)).Average(), minRes = ResU.Min();
            // Diverging means the mean of the last 10 U residuals is over 30 times the lowest ever
            // seen and above 1e-2; for example, a minimum of 1e-4 and a latest mean of 5e-2. This
            // is checked before the settled and MinIt gates, so it can show from iteration 200.
            if (latest > 30.0 * minRes && latest > 1e-2)
                return ("diverging", "The residuals are rising: the solution is drifting away. Stop and check the velocities, units and the mesh.");
            // otherwise, on a settled run, read the key result
            if (!settled || GoalV.Count < 50) return (null, null);
            if (Iteration < MinIt) return (null, null);
            int tail = Math.Min(GoalV.Count, 100);
            var g = GoalV.Skip(GoalV.Count - tail).ToList();
            double avg = g.Average(), spread = g.Max() - g.Min();
            // The swing is half the range over the last (up to) 100 values, relative to their
            // mean: values from 98 to 102 around 100 give 0.02. A mean of about zero counts as a
            // 100 % swing.
            double rel = Math.Abs(avg) > 1e-9 ? spread / 2 / Math.Abs(avg) : 1;
            // when the command measured bands, the widest one is the swing
            if (Bands.Count > 0) rel = Bands.Values.Max();
            string unit = GoalUnit != null ? " " + GoalUnit : "";
            string what = GoalName ?? "the result";
            // GoalName must be null or non-empty, because what[0] needs a first character.
            string W = char.ToUpper(what[0]) + what[1..];
            double levelNow = Math.Max(ResP.Skip(Math.Max(0, ResP.Count - 5)).Average(), ResU.Skip(Math.Max(0, ResU.Count - 5)).Average());
            double stopAt = StopTol is double ts && ts > 0 ? ts : 0;       // where the band says the value is settled
            // A value below the band only counts as stopping when the residuals are also low or
            // flat, the same condition BandLine states.
            bool belowBand = stopAt > 0 && rel <= stopAt && (ResLow || ResFlat);
            string resNote = levelNow > 1e-3
                ? (ResFlat
                    ? " The residuals have stopped falling at about " + Fmt.F(levelNow, "0.0e0") + ": parts of the flow keep moving" + (belowBand ? ", the key result does not, so the run stops by itself now." : ".")
                    : " The residuals are still at about " + Fmt.F(levelNow, "0.0e0") + ", so the flow field may still change a little elsewhere.")
                : "";
            // A stop band of 0 means none was reported, and then nothing is said about one.
            if (stopAt > 0 && rel > stopAt) resNote += $" It swings more than the ±{Fmt.F(stopAt * 100, "0.#")} % stop band, so it runs to {Fmt.F(Total, "N0")} iterations unless you stop it.";
            if (SwingPeriod is double per) { if (rel > stopAt) resNote += $" {W} swings regularly, every ~{Fmt.F(per, "0")} iterations: typical of unsteady flow (or a coarse mesh); a transient run shows it for real."; }
            resNote += " (at iteration " + Fmt.F(Iteration, "N0") + ")";
            string over = Bands.Count > 0 ? $"the last {Window} iterations" : $"the last {g.Count} iterations";
            double xb = GoalName != null && Bands.TryGetValue(GoalName, out var gb) ? gb : rel;
            var top = Bands.Count > 0 ? Bands.OrderByDescending(kv => kv.Value).First() : default;
            string also = top.Key != null && top.Key != GoalName && top.Value > xb + 1e-9
                ? $"; {KeyName(top.Key)} still moves ± {Fmt.F(top.Value * 100, "0.#")} %" : "";
            // With no stop band reported, 1 % is the steady line. Up to 2 %, the result is
            // "swinging" only when it is over that line and also has a regular SwingPeriod;
            // otherwise it counts as converged. With rel 1.5 % and a period of 40, it is swinging.
            double settled2 = StopTol is double st && st > 0 ? st : 0.01;          // 1 % when no stop band was reported
            if (rel <= 0.02) return (rel <= settled2 || (SwingPeriod == null && rel > settled2) ? "converged" : "swinging",
                $"{W} is {(rel <= settled2 ? "steady" : "nearly steady")}: {Fmt.Sig4(avg)}{unit} ± {Fmt.F(xb * 100, "0.#")} % over {over}{also}." + resNote);
            // From 2 % to 5 % the result still counts as converged, only usable for trends.
            if (rel <= 0.05) return ("converged", $"{W} settles at {Fmt.Sig4(avg)}{unit} ± {Fmt.F(rel * 100, "0.#")} % over {over}: usable for trends; a transient run shows whether the swing is real"
                + (Internal ? " (e.g. a jet that flaps or a separation that pulses)." : " (e.g. vortex shedding).") + resNote);
            // about ±5 % or more with the residuals low: before calling it unsteady, say whether the swing is still one of the
            // start-up dying out (settling) or repeats like itself (wake shedding/swirl breakdown): both need a real answer
            var (periodic, startAvg, endAvg) = Oscillation(GoalV.Skip(Math.Max(0, GoalV.Count - Math.Max(60, GoalV.Count * Window / Math.Max(1, Iteration)))).ToList());
            // A swing about the trend line only counts as repeating once the run has covered two
            // windows; a regular SwingPeriod counts at once.
            bool looksSteady = SwingPeriod != null || (periodic && Iteration >= 2 * Window);
            if (rel > 0.05 && !looksSteady)
                return ("settling", $"Still settling: {what} went from {Fmt.Sig4(startAvg)} to {Fmt.Sig4(endAvg)}{unit} over {over}, one way, not up and down: the start-up is still dying out. The run goes on; it stops by itself when {what} holds steady.");
            // The message names the key with the widest band when that band is at least the
            // measured swing and is not the goal itself.
            string moving = top.Key != null && top.Value >= rel - 1e-9 && top.Key != GoalName ? KeyName(top.Key) : what;
            if (rel > 0.05) { what = moving;
                return ("unsteady", Internal
                ? $"Transient flow detected: {what} keeps swinging (± {Fmt.F(rel * 100, "0")} %) although the residuals have levelled off, so the flow itself probably changes in time (e.g. a jet that flaps or a separation that pulses). Switch to a transient simulation? The steady run continues meanwhile; its result would be a mean of a swinging flow."
                : $"Transient flow detected: {what} keeps swinging (± {Fmt.F(rel * 100, "0")} %) although the residuals have levelled off, so the flow itself probably changes in time (e.g. vortex shedding). Switch to a transient simulation? The steady run continues meanwhile; its result would be a mean of a swinging flow.");
            }
            return (null, null);
        }
    }

    /// <summary>
    /// "flow inlet_a" gives "inlet a's flow" here and "the flow through inlet a" in KeyName.
    /// </summary>
    public static string Whose(string k) => k == "Δp" ? "the pressure drop" : k == "Cd" ? "Cd" : k == "flow total" ? "the total flow" : k == "T hot" ? "the hottest temperature" : k == "heat out" ? "the heat carried out" : k.StartsWith("flow ", StringComparison.Ordinal) ? k[5..].Replace('_', ' ') + "'s flow" : k;
    private static string KeyName(string k) => k == "Δp" ? "the pressure drop" : k == "flow total" ? "the total flow" : k == "T hot" ? "the hottest temperature" : k.StartsWith("flow ", StringComparison.Ordinal) ? "the flow through " + k[5..].Replace('_', ' ') : k;

    /// <summary>The line on the key result's band: the widest band over the window, and where the run stops by itself.</summary>
    public string BandLine
    {
        get
        {
            if (Bands.Count == 0) return null;
            var top = Bands.OrderByDescending(kv => kv.Value).First();
            string name = KeyName(top.Key);
            // A null StopTol compares as false, so the stop clause is left out.
            if (Iteration < MinIt)
                return $"Key result: {name} is checked from iteration {MinIt} on (the start-up does not count)"
                    + (StopTol > 0 ? "; the run stops by itself at ±" + Fmt.F(StopTol * 100, "0.#") + " %" : "") + ".";
            // Bands under 10 % get up to two decimals, wider ones none.
            return $"Key result: {name} is within ±{Fmt.F(top.Value * 100, top.Value < 0.1 ? "0.0#" : "0")} % over the last {Window} iterations"
                + (StopTol > 0 ? " (stops at ±" + Fmt.F(StopTol * 100, "0.#") + " % once the residuals are low or have stopped falling)" : "");
        }
    }

    /// <summary>A careful fit: does the key result swing up and down about a line through it; returns that, and the averages of
    /// its first and last thirds.</summary>
    private static (bool periodic, double startAvg, double endAvg) Oscillation(List<double> v)
    {
        // Under 12 points there is no fit: not periodic, and the first and last values stand in
        // for the two averages.
        int n = v.Count; if (n < 12) return (false, n > 0 ? v[0] : 0, n > 0 ? v[^1] : 0);
        // least-squares line through the window, and how the points swing about it
        double xm = (n - 1) / 2.0, ym = v.Average(), num = 0, den = 0;
        // Least-squares slope with x centred on the middle index, so the line passes through the
        // mean of the values.
        for (int k = 0; k < n; k++) { num += (k - xm) * (v[k] - ym); den += (k - xm) * (k - xm); }
        double slope = den > 0 ? num / den : 0;
        var devs = v.Select((y, i) => y - (ym + slope * (i - xm))).ToList();
        // amp is the RMS distance of the points from the line.
        double amp = Math.Sqrt(devs.Select(x => x * x).Average());
        // swings: how often it changes side of the line by more than a quarter of its spread
        double thresh = 0.25 * amp; int changes = 0, dir = 0;
        // A dead band of ±¼ amp around the line: points inside it keep the last side, so noise
        // near the line is not counted as a swing.
        foreach (var d in devs) { int s = d > thresh ? 1 : d < -thresh ? -1 : 0;
            if (s != 0 && dir != 0 && s != dir) changes++; if (s != 0) dir = s; }
        int k3 = n / 3;
        // Four side changes, which is about two full swings, count as periodic. The averages come
        // from the first and last n/3 points.
        return (changes >= 4, v.Take(k3).Average(), v.Skip(n - k3).Average());
    }
}
