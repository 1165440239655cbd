#nullable disable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Inventor;
using Environment = System.Environment;
using File = System.IO.File;
using Path = System.IO.Path;
using WinForms = System.Windows.Forms;

namespace Calsavel;

/// <summary>The Inventor add-in. Everything (ribbon, pane, properties tab, watcher)
/// and every hop onto Inventor's thread funnels through here.</summary>
[GuidAttribute("7BA4C44D-3880-4484-BE52-4474542A8F75")]
[ComVisible(true)]
public partial class AddInServer : ApplicationAddInServer
{
    private const string ClientId = "{7BA4C44D-3880-4484-BE52-4474542A8F75}";
    private Inventor.Application app;
    private RunWindow runWindow;
    /// <summary>Whether the run window keeps its top: true while a verify ×3 or mesh
    /// check is going, where the window is the only place that says so.</summary>
    private bool runLive;
    private System.Windows.Forms.Timer navTimer;
    private string watchFolder;
    private bool watchDone;
    private bool saving;
    /// <summary>Cancelled meshes kept for viewing, deleted once their folder is safe:
    /// not with the process tree still attached, and never one a design point used.</summary>
    private readonly HashSet<string> pendingDiscard = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Steps 1–6 in pane order: 1 Geometry, 2 Boundaries, 3 Fluid & flow, 4 Mesh, 5 Run, 6 Results.</summary>
    private Action[] StepActions => [Step1, Step2, Step3, StepMesh, StepRun, StepPost];

    /// <summary>The parked navigation target from a card's Back, if any. A moment later,
    /// on the UI timer, the step windows past it are closed and that step is opened
    /// (or, for a results row, that run's results panel).</summary>
    private void RunPendingNav()
    {
        if (Ui.PendingNav is not { } n)
            return;
        // Both slots are cleared before the timer is armed. A Back parked while the timer waits is
        // then picked up by the call at the end of the tick.
        Ui.PendingNav = null;
        string row = Ui.PendingRow;
        Ui.PendingRow = null;

        _ = StepActions;

        // Deferred a moment so Inventor finishes the current ribbon transition first.
        navTimer ??= new WinForms.Timer { Interval = 60 };
        // The handler is declared first so it can refer to itself. It detaches on its first tick,
        // so each parked target fires once on the shared timer.
        EventHandler h = null;
        h = (_, _) =>
        {
            navTimer.Stop();
            navTimer.Tick -= h;
            Guard(() =>
            {
                if (CloseStepWindows(n - 1))
                {
                    // A results row's Back aimed at that run's results, carried as the
                    // Post index (2) and the job as the row. Step 4 only ever opens
                    // the newest, so landing there would look right and be wrong.
                    if (n == 2 && row != null
                        && app.ActiveDocument is PartDocument pd)
                    {
                        OpenPanel(pd, row);
                        return;
                    }
                    RunStep(n - 1);
                }
            });
            Refresh();
            RunPendingNav();   // the path may turn out to be longer than one hop
        };
        navTimer.Tick += h;
        navTimer.Start();
    }

    private void ShowRunWindow()
    {
        // The window is built once, and its callbacks are bound at that point; later calls only
        // show it.
        runWindow ??= new RunWindow(app, ClientId)
        {
            OpenResults = () => Guard(StepPost),
            Back = BackToStudy,
            OpenResultsNow = () => Guard(StepPost),
            OpenRun = () => Guard(StepRun),
            SwitchToTransient = f => Guard(() => SwitchToTransient(f)),
            SaveAndPost = f => Guard(() => OpenPost(f)),
            Discard = f => { bool ok = false; Guard(() => ok = DiscardRun(f)); return ok; },
            RunLonger = f => Guard(() => RunLonger(f)),
            // Show this run's mesh on the part; returns the view's note.
            ShowMeshOnPart = f =>
            {
                string note = null;
                Guard(() =>
                {
                    if (app.ActiveDocument is PartDocument pd)
                        note = MeshView.Show(app, pd, f,
                            MeshLevelOf(f) ?? Store.ReadMeshLevel(pd) ?? "Standard");
                });
                return note;
            },
            // Put the part's own view back (its solid body as it always was).
            HideMeshOnPart = () => Guard(() =>
            {
                if (app.ActiveDocument is PartDocument pd)
                {
                    MeshView.Clear(pd);
                    try { app.ActiveView.Update(); } catch { } //nv — the close did its own update
                }
            }),
            MeshShown = () => app.ActiveDocument is PartDocument pd && MeshView.IsShown(pd),
            // Open that mesh job in the mesh viewer.
            InspectMesh = f =>
            {
                Guard(() =>
                {
                    if (app.ActiveDocument is PartDocument pd && f != null)
                        MeshViewerWindow.Open(f, Study.Analyse(pd).UpAxis);
                });
            },
            CancelMeshing = f => Guard(() => CancelMeshJob(f)),
            AnyLive = () => runLive,
        };
        runWindow.Show();
    }

    /// <summary>Ask whatever is meshing this job to stop, clear the part's pointer to it,
    /// take its mesh off the part's view, and tidy the folder away once nothing is using
    /// it. Unless told not to, it then goes on to step 4.</summary>
    private void CancelMeshJob(string folder, bool reopen = true)
    {
        if (string.IsNullOrEmpty(folder))
            return;
        var rs = RunState.Read(folder);
        if (rs.Live)
            try
            {
                // A job whose status is "running" gets a "stop" file, and any other live job gets
                // a "cancel" file. A failed write is only logged, and the rest of the cancel still
                // happens.
                Disk.WriteAllText(Path.Combine(folder,
                    rs.Status == "running" ? "stop" : "cancel"),
                    $"cancel meshing · {Environment.MachineName} · {DateTime.UtcNow:u}\n");
            }
            catch (Exception ex) { Log.Write("cancel meshing: " + ex.Message); }

        var doc = app.ActiveDocument as PartDocument;
        if (doc is not null)
        {
            // The pointer is cleared only when the part still points at this folder. The
            // comparison ignores case, as Windows paths do.
            string id = Store.ReadMeshJob(doc).Item1;
            if (string.Equals(id, folder, StringComparison.OrdinalIgnoreCase))
                Tx(doc, "cancel meshing", () => { Store.ClearMeshJob(doc); return 0; });
            try { if (MeshView.IsShown(doc)) MeshView.Clear(doc); }
            catch { } //nv — the cancel does not depend on leaving the view
        }

        // DiscardPending deletes the folder once its task has let go of it.
        pendingDiscard.Add(folder);
        if (watchFolder != null && string.Equals(watchFolder, folder, StringComparison.OrdinalIgnoreCase))
        {
            watchFolder = null;   // the mesh-done watcher is not waiting on a dead job
            // Marking the watch done stops it from waiting on a cancelled job.
            watchDone = true;
        }
        Log.Write("cancel meshing: " + Path.GetFileName(folder));

        if (!reopen)
        {
            Refresh();
            return;
        }
        runWindow?.Hide();
        Refresh();
        // Step 4 is Mesh. RunPendingNav closes the windows past it and opens it a moment later.
        Ui.PendingNav = 4;
        RunPendingNav();   // land on step 4
    }

    /// <summary>If the mesh the part points at is one the current settings would not
    /// produce, drop the pointer (a stale mesh must never be used) and queue the job
    /// folder for deletion. A mesh behind a run that ran on it is never deleted: that
    /// run stays viewable, and the mesh goes with it.</summary>
    private void StaleMeshCleanup(PartDocument doc)
    {
        try
        {
            var (job, _, kind) = Steps.CurrentMesh(doc,
                Store.ReadMeshLevel(doc) ?? "Standard");
            // Only a mesh judged stale is touched; a current mesh or an absent one leaves the part
            // alone.
            if (kind != "stale" || job == null)
                return;

            // A mesh that a run used still loses the part's pointer, but its folder is never
            // queued for deletion.
            bool shared = UsedByRun(doc, job);
            Tx(doc, "drop out-of-date mesh", () => { Store.ClearMeshJob(doc); return 0; });
            if (!shared)
                pendingDiscard.Add(job);   // deleted once its task is gone
            Log.Write("out-of-date mesh " + Path.GetFileName(job) + " dropped"
                + (shared ? " (kept on disk: a run ran on it)" : ", folder deleted"));
        }
        catch (Exception ex) { Log.Write("stale mesh: " + ex.Message); }
    }

    /// <summary>Whether any run of this part ran on that mesh folder (a run records the
    /// mesh it built on in job.json as its full path).</summary>
    private static bool UsedByRun(PartDocument doc, string meshFolder)
    {
        // Runs are matched by folder name alone, with trailing separators trimmed, so a run's
        // record matches whatever root its path was written under.
        string folderName = Path.GetFileName(meshFolder.TrimEnd('\\', '/'));
        foreach (var s in Studies.All(doc))
            foreach (var run in Studies.Runs(doc, s.Id))
                try
                {
                    using var jdoc = JsonDocument.Parse(
                        File.ReadAllText(Path.Combine(run.JobFolder, "job.json")));
                    if (jdoc.RootElement.TryGetProperty("mesh_job", out var m)
                        && m.ValueKind == JsonValueKind.String
                        && Path.GetFileName(m.GetString()!.TrimEnd('\\', '/')) == folderName)
                        return true;
                }
                catch { } //nv — a run with no readable record is the sweep's to judge, not to keep on faith
        return false;
    }

    /// <summary>Delete queued mesh folders whose task is gone: neither live nor the
    /// watcher's current job.</summary>
    private void DiscardPending()
    {
        // The queue is copied first so entries can be removed inside the loop.
        foreach (var folder in pendingDiscard.ToList())
        {
            var rs = RunState.Read(folder);
            // WatcherJob holds a folder name, not a full path, so it is compared to the name.
            if (rs.Live || rs.WatcherJob == Path.GetFileName(folder))
                continue;   // the task has not let go of the folder yet
            try
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
                // An entry leaves the queue only once the folder is gone. A failed delete is
                // logged and the entry stays for a later pass.
                pendingDiscard.Remove(folder);
                Log.Write("discarded mesh job " + Path.GetFileName(folder));
            }
            catch (Exception ex) { Log.Write("discard mesh job: " + ex.Message); }
        }
    }

    /// <summary>The mesh level a job was meshed at, from its job.json; null when the
    /// folder has no readable record.</summary>
    private static string MeshLevelOf(string jobFolder)
    {
        try
        {
            using var jdoc = JsonDocument.Parse(File.ReadAllText(Path.Combine(jobFolder, "job.json")));
            // Any missing property or unreadable file gives null, so callers fall back to the
            // part's level.
            return jdoc.RootElement.GetProperty("estimate").GetProperty("fineness").GetString();
        }
        catch { return null; }
    }

    /// <summary>Discard a run: take it off the part's run list and remove its run
    /// folder and its job folder.</summary>
    private bool DiscardRun(string jobFolder)
    {
        if (app.ActiveDocument is not PartDocument doc || string.IsNullOrEmpty(jobFolder))
            return false;

        // removed is null when the part has no such run. The job folder is still deleted in that
        // case.
        var removed = Tx(doc, "discard results", () => Studies.RemoveRun(doc, jobFolder));

        foreach (var dir in new[] { removed?.RunFolder, jobFolder })
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                try { Directory.Delete(dir, true); }
                catch (Exception ex) { Log.Write("discard: " + dir + ": " + ex.Message); }

        Log.Write("discarded run " + Path.GetFileName(jobFolder));
        Refresh();
        return true;
    }

    private void QualityAction(string action, string job)
    {
        if (app.ActiveDocument is not PartDocument doc) return;
        var study = Study.Analyse(doc);
        var sim = Store.ReadSim(doc) ?? new SimSettings();

        switch (action)
        {
            case "run_longer":
                if (!Ui.Confirm("run longer", "Continue this run from its result for another full run length?", "Run longer", "Not now"))
                    break;
                PostWindow.CloseCurrent();
                RunLonger(job);
                break;

            case "run_standard":
            case "run_fine":
                {
                    string level = action == "run_fine" ? "Fine" : "Standard";
                    var est = Job.Make(study, sim, level, quick: false);
                    if (!Ui.Confirm("run on the " + level + " mesh",
                        $"Start a full run on the {level} mesh? " +
                        $"About {Fmt.Sig4(est.Cells / 1e6)} M cells, ~{Fmt.Dur(est.Minutes)} on this PC. " +
                        "This run stays as it is, for comparing.",
                        "Run " + level, "Not now"))
                        break;
                    PostWindow.CloseCurrent();
                    // The level is written and adopted as the mesh in its own transaction before
                    // the run is submitted, so the part's level matches the estimate the run
                    // starts with.
                    KeepSaved(doc, () => Tx(doc, "mesh level", () =>
                    {
                        Store.WriteMeshLevel(doc, level);
                        Store.Confirm(doc, "mesh", true);   // adopt the chosen level as the mesh
                        return 0;
                    }));
                    // Every path here that starts a run clears the mesh-done watch first.
                    watchFolder = null;
                    KeepSaved(doc, () => Tx(doc, "run", () =>
                        Job.Submit(doc, study, sim, Steps.AllGoals(study), est, meshOnly: false)));
                    ShowRunWindow();   // the run is the window's whole purpose; it opens with the start
                    RunTick();
                    Refresh();
                    break;
                }

            case "verify":
                Verify(job);
                break;

            case "check_mesh":
                MeshCheck(job, finer: false);
                break;

            case "verify_finer":
                MeshCheck(job, finer: true);
                break;

            case "transient":
                if (Ui.Confirm("continue as transient",
                    "Start a transient run from this result (same mesh, its flow as the start)? "
                    + "A transient run takes typically 5–20× as long; the run window shows its estimate.",
                    "Start transient", "Not now"))
                {
                    PostWindow.CloseCurrent();
                    SwitchToTransient(job);
                }
                break;
        }
    }

    /// <summary>Verify ×3: the same steady case on three meshes about a 2.5× cell factor
    /// apart, around this run's cell count, each stopping once converged within 0.5 %
    /// (with a ceiling of at least 1500 iterations). The three runs are submitted as one
    /// verify set, one after the other; this run stays as it is.</summary>
    private void Verify(string fromJob)
    {
        if (app.ActiveDocument is not PartDocument doc) return;
        var study = Study.Analyse(doc);
        if (!study.Ok)
        {
            Show("verify", "The study is not complete:" + Environment.NewLine + Environment.NewLine + study.Report());
            return;
        }
        var sim = Store.ReadSim(doc) ?? new SimSettings();
        if (sim.Transient)
        {
            Show("verify", "Verify ×3 is for steady runs "
                + "(a transient run's swing is the flow itself).");
            return;
        }

        // The cell count is taken from the first source that gives a positive number. That is the
        // result's mesh_cells, then the job's estimated cells, then the part's level target.
        long ours = 0;
        try
        {
            using var sdoc = JsonDocument.Parse(File.ReadAllText(Path.Combine(fromJob, "results", "summary.json")));
            if (sdoc.RootElement.TryGetProperty("mesh_cells", out var mc) && mc.ValueKind == JsonValueKind.Number)
                ours = mc.GetInt64();
        }
        catch { } //nv — a sizing hint only; the level's target stands in below
        if (ours <= 0)
            try
            {
                using var jdoc = JsonDocument.Parse(File.ReadAllText(Path.Combine(fromJob, "job.json")));
                ours = jdoc.RootElement.GetProperty("estimate").GetProperty("cells").GetInt64();
            }
            catch { } //nv — fall through to the level's target
        if (ours <= 0)
            ours = Job.TargetCells(Store.ReadMeshLevel(doc) ?? "Standard");

        // The fine mesh is ours × 2.5, so ours is capped at MaxCells / 2.5. Were MaxCells 10 M,
        // ours would be cut to 4 M and the fine mesh asks for exactly 10 M.
        if (ours * 2.5 > Job.MaxCells)
            ours = (long)(Job.MaxCells / 2.5);   // the fine step must keep its headroom
        // Below 50,000 cells the coarse mesh would fall under 20,000, so the base is raised to
        // 50,000. That gives 20,000 · 50,000 · 125,000.
        if (ours / 2.5 < Job.MinCells) ours = 50_000;  // and the coarse step is not too little to mean anything

        // These are level names, not cell counts. E.g. 400,000 asks LevelFor for 160,000, 400,000
        // and 1,000,000, and each estimate's cells then come from its level.
        string[] levels = [Job.LevelFor((long)(ours / 2.5)), Job.LevelFor(ours), Job.LevelFor((long)(ours * 2.5))];
        var vsim = new SimSettings
        {
            Transient = false,
            Iterations = Math.Max(sim.Iterations, 1500), // a high ceiling the stop test normally ends well before
            EndTime = sim.EndTime,
            Turbulence = sim.Turbulence,
            StopTol = 0.005,   // stop when an outcome has changed by under 0.5% over its last window
        };
        var ests = levels.Select(l => Job.Make(study, vsim, l, quick: false)).ToList();
        // The runs go one after the other, so the total time is the sum of the three estimates.
        double minutes = ests.Sum(e => e.Minutes);
        if (!Ui.Confirm("verify ×3",
            $"Verify the result on three meshes: ~{string.Join(" · ~", ests.Select(e => Fmt.Sig4(e.Cells / 1000d) + " k"))} cells, " +
            $"one after the other, about {Fmt.Dur(minutes)} in all (each stops when converged within ±0.5 %)." +
            Environment.NewLine + Environment.NewLine +
            "When the last is done, every key result gets its mesh uncertainty beside the convergence band, " +
            "e.g. 161.8 N ± 0.3 % (convergence) ± 1.8 % (mesh). This run stays as it is.",
            "Start the three runs", "Not now"))
            return;
        PostWindow.CloseCurrent();
        string set = "v" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        watchFolder = null;
        // The licence is asked for all three runs before any of them is submitted.
        Licence.EnsureRuns(3);   // same run, three meshes — ask once, not for the second

        for (int n = 0; n < 3; n++)
        {
            // These locals are declared fresh on each pass, so the lambda never reads the loop
            // variable.
            int member = n + 1;
            var est = ests[n];
            Tx(doc, "verify ×3", () => Job.Submit(doc, study, vsim, Steps.AllGoals(study), est,
                meshOnly: false, verify: new { set, member, count = 3, cells = est.Cells }));
        }
        ShowRunWindow();   // the run is the window's whole purpose; it opens with the start
        RunTick();
        Refresh();
    }

    /// <summary>Check the mesh with one more run of the same steady case on a mesh about
    /// 2.5× coarser (or, to complete the check, 2.5× finer) than the base run's, tagged
    /// as a mesh check of that base run. The base run stays as it is.</summary>
    private void MeshCheck(string fromJob, bool finer)
    {
        if (app.ActiveDocument is not PartDocument doc) return;
        var study = Study.Analyse(doc);
        if (!study.Ok)
        {
            Show("check the mesh", "The study is not complete:" + Environment.NewLine + Environment.NewLine + study.Report());
            return;
        }
        var sim = Store.ReadSim(doc) ?? new SimSettings();
        if (sim.Transient)
        {
            Show("check the mesh", "The mesh check is for steady runs "
                + "(a transient run's swing is the flow itself).");
            return;
        }

        string set = null;
        // baseJob starts as this run's own folder name. When this run is itself a check member
        // that records a base, the base is used instead, so a finer check opened from a coarser
        // one is sized from the original run and not from the coarse mesh.
        var baseJob = Path.GetFileName(fromJob.TrimEnd('\\'));
        long ours = 0;
        try
        {
            using var jdoc = JsonDocument.Parse(File.ReadAllText(Path.Combine(fromJob, "job.json")));
            if (jdoc.RootElement.TryGetProperty("verify", out var vr) && vr.ValueKind == JsonValueKind.Object)
            {
                set = vr.GetProperty("set").GetString();
                if (vr.TryGetProperty("base", out var b) && b.ValueKind == JsonValueKind.String)
                    baseJob = b.GetString();
            }
        }
        catch { } //nv — a mesh check without a readable base is still a mesh check
        // The base run's folder is taken as a sibling of this one, so all job folders of the part
        // are assumed to share one parent.
        string baseDir = Path.Combine(Path.GetDirectoryName(fromJob.TrimEnd('\\')), baseJob);
        try
        {
            using var sdoc = JsonDocument.Parse(File.ReadAllText(Path.Combine(baseDir, "results", "summary.json")));
            if (sdoc.RootElement.TryGetProperty("mesh_cells", out var mc) && mc.ValueKind == JsonValueKind.Number)
                ours = mc.GetInt64();
        }
        catch { } //nv — a sizing hint only; the level's target stands in below
        if (ours <= 0)
            ours = Job.TargetCells(Store.ReadMeshLevel(doc) ?? "Standard");
        // The finer target is capped at MaxCells and the coarser one floored at 20,000. E.g.
        // 400,000 cells give 160,000 coarser or 1,000,000 finer, while 30,000 cells give 20,000
        // and not 12,000.
        long target = finer ? (long)Math.Min(Job.MaxCells, ours * 2.5) : (long)Math.Max(Job.MinCells, ours / 2.5);

        var vsim = new SimSettings
        {
            Transient = false,
            Iterations = Math.Max(sim.Iterations, 1500),
            EndTime = sim.EndTime,
            Turbulence = sim.Turbulence,
            StopTol = 0.005,         // the same convergence test as the base, or the two are not comparable
        };
        var est = Job.Make(study, vsim, Job.LevelFor(target), quick: false);
        string detail = finer
            ? $"Complete the mesh check with one finer mesh: ~{Fmt.Sig4(est.Cells / 1000d)} k cells, about {Fmt.Dur(est.Minutes)}. With three meshes the result's mesh uncertainty is measured, not assumed."
            : $"Check the mesh with one coarser run: ~{Fmt.Sig4(est.Cells / 1000d)} k cells (this run ~{Fmt.Sig4(ours / 1000d)} k), about {Fmt.Dur(est.Minutes)}. " +
              "Comparing the two shows how much the cell size still moves the result; this run stays as it is.";
        if (!Ui.Confirm("check the mesh", detail,
            finer ? "Run the finer mesh" : "Run the coarser mesh", "Not now"))
            return;
        PostWindow.CloseCurrent();
        // A run that already belongs to a set keeps that set, so the check joins it. Otherwise a
        // new "m" set is named from the UTC time to the second.
        set ??= "m" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");

        watchFolder = null;
        KeepSaved(doc, () => Tx(doc, "check the mesh", () =>
            Job.Submit(doc, study, vsim, Steps.AllGoals(study), est, meshOnly: false,
                verify: new { set = set!, member = finer ? 3 : 2, count = finer ? 3 : 2, cells = est.Cells, @base = baseJob })));
        ShowRunWindow();   // the run is the window's whole purpose; it opens with the start
        RunTick();
        Refresh();
    }

    /// <summary>Run an action and, if the part had no unsaved changes before (and has a
    /// file), save it again after, so the action's own changes do not leave it dirty.
    /// A part that was dirty stays as the engineer left it.</summary>
    private T KeepSaved<T>(PartDocument doc, Func<T> f)
    {
        bool wasClean = false;
        // The state is read before the action, so only changes made by the action itself get
        // saved.
        try { wasClean = !doc.Dirty && !string.IsNullOrEmpty(doc.FullFileName); } catch { } //nv — a document with no file on disk simply is not kept saved
        T result = f();
        // The part is saved only if it was clean before and the action has dirtied it.
        if (wasClean)
            try { if (doc.Dirty) doc.Save(); }
            catch (Exception ex) { Log.Write("keep saved: " + ex.Message); }
        return result;
    }

    /// <summary>The prompt to save unsaved changes before a mesh or a run: Save and
    /// continue / Continue without saving / Cancel, with a per-user "always save"
    /// tick (UserSettings). Returns false only when the prompt is cancelled.</summary>
    private bool SaveFirst(PartDocument doc, string what)
    {
        try
        {
            // A part that has never been saved to a file is never prompted for, since there is
            // nothing to save it to.
            if (!doc.Dirty || string.IsNullOrEmpty(doc.FullFileName))
                return true;                                  // nothing unsaved, or unsaved for good
            var prefs = UserSettings.Load();
            if (prefs.AlwaysSaveFirst)
            {
                doc.Save();
                return true;
            }
            bool? go = Ui.AskTick("save first",
                $"{Path.GetFileName(doc.FullFileName)} has unsaved changes. Save it before the {what}?" +
                "\n\nLike Inventor's own simulations, Calsavel keeps the study inside the part file " +
                "(boundaries, fluid, mesh, runs). Saving now keeps it together with the results; " +
                $"the {what} uses the part as it is now either way.",
                "Save and continue", "Continue without saving",
                "Always save before a mesh or a run (don't ask again)", out bool always);
            if (go == null)
                return false;                                 // cancelled
            // Choosing Continue without saving goes ahead unsaved. The "always save" tick is
            // stored only together with Save and continue.
            if (go == true)
            {
                if (always)
                {
                    prefs.AlwaysSaveFirst = true;
                    prefs.Save();
                }
                doc.Save();
            }
        }
        catch (Exception ex) { Log.Write("save first: " + ex.Message); }
        return true;
    }

    /// <summary>Another full run, continuing from a finished run's flow field
    /// (from_job), on the mesh level that run used (or the part's), with the part's
    /// current settings and all goals.</summary>
    private void RunLonger(string fromJob)
    {
        if (app.ActiveDocument is not PartDocument doc) return;
        var study = Study.Analyse(doc);
        var sim = Store.ReadSim(doc) ?? new SimSettings();
        string level = MeshLevelOf(fromJob) ?? Store.ReadMeshLevel(doc) ?? "Standard";
        var est = Job.Make(study, sim, level, quick: false);
        KeepSaved(doc, () => Tx(doc, "run longer", () =>
            Job.Submit(doc, study, sim, Steps.AllGoals(study), est, meshOnly: false,
                       restartFrom: Path.GetFileName(fromJob))));
        watchFolder = null;
        ShowRunWindow();
        RunTick();
        Refresh();
    }

    /// <summary>Start a transient run from this run's flow field (from_job): the same
    /// mesh level, Transient switched on and saved with the study, all goals. For an
    /// internal flow the end time is reset to the suggested one when it falls outside
    /// 4–200 flow passes.</summary>
    private void SwitchToTransient(string fromJob)
    {
        if (app.ActiveDocument is not PartDocument doc) return;
        var study = Study.Analyse(doc);
        var sim = Store.ReadSim(doc) ?? new SimSettings();
        sim.Transient = true;
        if (study.Type == FlowType.Internal)
        {
            // Keep the end within a 4–200 flow passes band; otherwise use the suggested end.
            double flowPass = Job.FlowPassS(study);
            // Example: with a flow pass of 0.5 s, an end time between 2 s and 100 s is kept;
            // anything outside that range is replaced by the suggested end.
            if (sim.EndTime > 200 * flowPass || sim.EndTime < 4 * flowPass)
                sim.EndTime = Job.SuggestedEndS(study);
        }

        var rw = Steps.AllGoals(study);
        string level = Store.ReadMeshLevel(doc) ?? "Standard";
        try
        {
            using var jdoc = JsonDocument.Parse(File.ReadAllText(Path.Combine(fromJob, "job.json")));
            // A null fineness keeps the level found so far.
            level = jdoc.RootElement.GetProperty("estimate").GetProperty("fineness").GetString() ?? level;
        }
        catch { } //nv — the mesh as it currently stands is the level to name
        var est = Job.Make(study, sim, level, quick: false);

        // The settings are saved in the same transaction as the submit, so the part keeps
        // Transient switched on afterwards.
        Tx(doc, "switch to transient", () =>
        {
            Store.WriteSim(doc, sim);
            return Job.Submit(doc, study, sim, rw, est, meshOnly: false,
                              restartFrom: Path.GetFileName(fromJob));
        });
        watchFolder = null;
        ShowRunWindow();   // the run is the window's whole purpose; it opens with the start
        RunTick();
        Refresh();
    }

    /// <summary>The run window's Back: hide the window and put the active part's
    /// Calsavel browser pane back in front.</summary>
    private void BackToStudy()
    {
        try { runWindow?.Hide(); } catch { } //nv — the switch to the study goes ahead wherever the window is
        try
        {
            if (app.ActiveDocument is PartDocument doc)
                foreach (BrowserPane bp in doc.BrowserPanes)
                    if (bp.InternalName == "Calsavel.Browser")
                        bp.Activate();
        }
        catch { } //nv — the pane-switch may race a browser click
        Refresh();
    }
}
