/*
 * Drives the add-in's step workflow for the active part document. Refresh re-reads the part and
 * updates the step buttons' text and icons. OpenNode sends study-browser picks to panels, dialogs
 * and run windows. The Step methods open each step's dialog and write the results back to the
 * part. Every write goes through Tx as one undoable transaction that aborts on failure, usually
 * wrapped in KeepSaved. Guard wraps user actions so licence blocks stay silent and other errors
 * are logged and shown. Refresh keeps lastBodies, settleTries and shownState across calls so it
 * can wait out rebuilds and skip icon work.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Inventor;

namespace Calsavel;

public partial class AddInServer : ApplicationAddInServer
{
    /// <summary>Refresh the step buttons. Their images are assigned only when the
    /// step's state has changed.</summary>
    private void Refresh()
    {
        try
        {
            // Only part documents update the step buttons; for any other document they keep what
            // they last showed.
            if (app?.ActiveDocument is not PartDocument doc) return;
            // While Busy, the refresh is rescheduled through RefreshSoon instead of reading the
            // part now.
            if (Busy) { RefreshSoon(); return; }
            int solids = 0;
            try
            {
                // If the count fails, solids stays 0, the same as a part with no solid, and the
                // settle check below treats both alike.
                solids = doc.ComponentDefinition.SurfaceBodies.Count;
            }
            catch { }
            // Last seen solid count for each file; all unsaved parts share the empty-string key,
            // and prior is 0 for a file not seen before.
            lastBodies.TryGetValue(doc.FullFileName ?? "", out int prior);
            // A fall from some bodies to none is retried up to ten times before it is believed.
            // Example: prior 1, solids 0, settleTries 3 becomes 4 and a refresh is rescheduled;
            // once settleTries reaches 10, the zero is stored.
            if (solids == 0 && prior > 0 && settleTries < 10)
            {
                settleTries++;           // the solid is mid-rebuild: read again shortly
                RefreshSoon();
                return;
            }
            // Reset here so the next fall to zero gets its full ten retries.
            settleTries = 0;
            lastBodies[doc.FullFileName ?? ""] = solids;
            try { MeshView.ClearIfStale(doc); }
            catch (Exception mx) { Log.Write($"mesh view: {mx.Message}"); }
            // Steps are indexed by step number minus one; Next gives the index and name of the
            // step to cue.
            var steps = Steps.Evaluate(doc);
            bool hasStudy = Studies.HasAny(doc);
            var (cue, cueName) = Steps.Next(steps);
            // The status bar cue appears only when a study exists and neither a tagging session
            // nor a boundary window is open.
            if (hasStudy && Tagger.Active == null && BoundaryWindow.Current == null)
                try
                {
                    // Do not touch the status bar while an operation is talking to it.
                    string bar = app.StatusBarText ?? "";
                    // Overwrite the bar only when it is not showing an operation's "CalsavelCFD: "
                    // message.
                    if (!bar.StartsWith("CalsavelCFD: ") || bar.StartsWith("CalsavelCFD · Next"))
                        app.StatusBarText = "CalsavelCFD · " + cueName;
                }
                catch { }
            // A browser failure is ignored so the step buttons below still update.
            try { browser.Refresh(doc); } catch { }
            for (int i = 0; i < StepMarkCount; i++)
            {
                // Index 4 is the fifth step; while a run is live, its button is left to the run
                // window.
                if (i == 4 && runLive) continue; // the live run window owns this step
                string state = steps[i].State;
                if (hasStudy && i == cue && state != "done") state = "next:" + state;
                string? summary = null;
                string? internalName = null;                 // the internal name a summary is stored under
                try { internalName = doc.InternalName; } catch { }
                // Summaries are used only for the first four steps, and only when the stored
                // summary belongs to this document by internal name. The key for i = 1 is the
                // active study id followed by ":2".
                if (hasStudy && i <= 3 && StudyBrowser.SummaryDoc == internalName)
                {
                    StudyBrowser.Summary.TryGetValue($"{Studies.ActiveId(doc)}:{i + 1}", out summary);
                }
                // "next:"-prefixed states fall to the default arm, so the cued step's text carries
                // no ● / ○ / ! mark.
                string text = state switch
                {
                    "done" => "● Done — click to change." + (string.IsNullOrEmpty(summary) ? "" : "\n" + summary),
                    "sug" => "○ " + string.Join("\n", steps[i].Missing.Select(m => Advice.Explain(m, "   "))),
                    "warn" => "! " + string.Join("\n", steps[i].Missing.Select(m => Advice.Explain(m, "   "))),
                    "bad" => "! " + string.Join("\n", steps[i].Missing.Select(m => Advice.Explain(m, "   "))),
                    _ => string.Join("\n", steps[i].Missing.Select(m => Advice.Explain(m, "   "))),
                };
                try
                {
                    // The description is checked on every pass, independent of the state check
                    // below, so a changed summary or advice shows even when the state is the same.
                    if (stepBtn[i].DescriptionText != text) stepBtn[i].DescriptionText = text;
                }
                catch { }
                // Icons are rebuilt only when the state string differs from the one last shown for
                // that button.
                if (shownState[i] == state) continue;
                // The state is recorded before the icons are set, so if setting an icon throws, it
                // is not retried until the state changes again.
                shownState[i] = state;
                try
                {
                    dynamic btn = stepBtn[i];
                    btn.StandardIcon = Icons.Picture(Steps.Glyph[i], state, Icons.Pair.Item1);
                    btn.LargeIcon = Icons.Picture(Steps.Glyph[i], state, Icons.Pair.Item2);
                }
                catch { }
            }
            // This call and UpdatePressed have no inner try; an exception here reaches the outer
            // catch and skips UpdatePressed.
            browser.SyncColours(doc);
            UpdatePressed();
        }
        catch { }
    }

    /// <summary>Act on a node picked in the study browser.</summary>
    private void OpenNode(StudyBrowser.Node n, PartDocument doc)
    {
        _ = StepActions;
        if (n.Kind == "new")
            Guard(NewStudy);
        else if (n.Kind == "licence")
            Guard(() =>
            {
                // After the licence dialog closes, the browser is refreshed so its licence node
                // reflects any change.
                Licence.Show((string?)null);
                browser!.Refresh(doc);
            });
        else if (n.Kind == "bnd")
            Guard(() => OpenPanel(doc, n.BKey));
        else if (n.Kind == "innerfan")
            Guard(() => EditInnerFan(doc, n.Run));
        else if (n.Kind == "step" && n.Step >= 1 && n.Step <= 6)
        {
            // Browser steps 1–6 map to indices 0–5; the step runs only when CloseStepWindows
            // returns true for that index.
            Guard(() =>
            {
                if (CloseStepWindows(n.Step - 1))
                    RunStep(n.Step - 1);
            });
            // Runs after the Guard call and outside it, whether or not the step opened.
            RunPendingNav();
        }
        else if (n.Kind == "run")
            Guard(() =>
            {
                // The run is matched by N; if no run matches, the pick does nothing.
                var run = Studies.Runs(doc, null).FirstOrDefault(x => x.N == n.Run);
                if (run == null) return;
                Studies.CollectResults(run);
                // After results are collected, a summary.json in the results folder opens the
                // results window; otherwise the run progress window shows the job's current state.
                if (System.IO.File.Exists(System.IO.Path.Combine(Studies.ResultsDir(run), "summary.json")))
                {
                    PostWindow.Open(app!, doc, run.JobFolder);
                    return;
                }
                ShowRunWindow();
                runWindow!.Update(RunState.Read(run.JobFolder));
            });
        // Every pick ends with a refresh, including kinds that match no branch.
        Refresh();
    }

    /// <summary>Add, change or remove a fan inside the part; ``index`` outside the
    /// list adds a new one.</summary>
    private void EditInnerFan(PartDocument doc, int index, string? plane = null)
    {
        var list = InnerFans.Read(doc);
        // An index outside the list, such as -1 or list.Count, leaves fan null, so the dialog
        // creates a new fan.
        var fan = index >= 0 && index < list.Count ? list[index] : null;
        using var dialog = new InnerFanDialog(doc, fan, Study.Analyse(doc).US, plane);
        // Anything other than OK leaves both the list and the part untouched.
        if (dialog.ShowDialog(Ui.Owner) != System.Windows.Forms.DialogResult.OK) return;
        // Removed counts only for an existing fan. A new fan that was removed, or an OK with no
        // result, still rewrites the unchanged list below.
        if (dialog.Removed && fan != null)
            list.RemoveAt(index);
        else if (dialog.Result != null)
        {
            if (fan != null) list[index] = dialog.Result;
            else list.Add(dialog.Result);
        }
        // The whole list is written back in one transaction; the 0 only fills Tx's result type.
        Tx(doc, "fan inside", () => { InnerFans.Write(doc, list); return 0; });
        Refresh();
    }

    public void ExecuteCommand(int commandID) { }

    /// <summary>Other code can ask the add-in to react through this object.</summary>
    public object? Automation => failed ? null : api ??= new Api(this);

    /// <summary>The active part, out of any sketch edit, or null with a notice.</summary>
    private PartDocument? Part()
    {
        if (app!.ActiveDocument is PartDocument doc)
        {
            LeaveSketch(doc);
            return doc;
        }
        Ui.Notice("note", "Open a part (.ipt) first.", true, null);
        return null;
    }

    private static void LeaveSketch(PartDocument doc)
    {
        try
        {
            // Only an active 2D or 3D sketch is exited; errors are swallowed, so Part still
            // returns the document.
            object active = doc.ActivatedObject;
            if (active is PlanarSketch sketch) sketch.ExitEdit();
            else if (active is Sketch3D sketch3d) sketch3d.ExitEdit();
        }
        catch { }
    }

    /// <summary>Run an action; a licence block is silent, any other error is logged and shown once.</summary>
    private void Guard(Action action)
    {
        try
        {
            // A Licence.Blocked is ignored whether it is thrown directly or arrives as the inner
            // exception of another error.
            action();
        }
        catch (Licence.Blocked) { }
        catch (Exception e) when (e.InnerException is Licence.Blocked) { }
        catch (Exception e)
        {
            Log.Write("error: " + e);
            // The user sees only the message, while the log gets the full exception text.
            Ui.ErrorOnce("CalsavelCFD hit an error:\n\n" + e.Message, "CalsavelCFD " + Ver);
        }
    }

    private void Show(string title, string text, bool ok = true) => Ui.Notice(title, text, ok, null);

    /// <summary>Run ``f`` as one undoable transaction on the part.</summary>
    private T Tx<T>(PartDocument doc, string name, Func<T> f)
    {
        var transaction = app!.TransactionManager.StartTransaction((_Document)doc, "CalsavelCFD: " + name);
        try
        {
            // The result is returned only after End. Any exception aborts the transaction, rolling
            // back what f changed, and is rethrown so the caller's Guard still sees it.
            T result = f();
            transaction.End();
            return result;
        }
        catch
        {
            transaction.Abort();
            throw;
        }
    }

    /// <summary>The active part with a study on it, starting one if there is none.</summary>
    private PartDocument? StudyPart()
    {
        var doc = Part();
        if (doc == null) return null;
        if (Studies.HasAny(doc)) return doc;
        // If NewStudyOn fails or is declined, there is no study to work on, so null is returned.
        if (!NewStudyOn(doc)) return null;
        return doc;
    }

    /// <summary>The unit table gives a title like "millimetres"; any other unit
    /// gets its name with an "s", plus the notice Calsavel converts.</summary>
    private CheckReport PartCheck(PartDocument doc, Study study, List<SurfaceBody> bodies)
    {
        // Excluded bodies are left out of the blocking checks.
        var issues = Steps.PartIssues(bodies.Except(study.Excluded).ToList(), study.Type);
        // Repair findings are searched only when there are no blocking issues; otherwise the list
        // is empty.
        var findings = issues.Count == 0 ? Repairs.Find(app, doc, study) : new List<Repairs.Finding>();
        highlight?.Clear();
        // The unit name is lower-cased before the match, and any unit not listed just gets an "s"
        // appended.
        string unit = (doc.UnitsOfMeasure.GetStringFromType(doc.UnitsOfMeasure.LengthUnits) ?? "").ToLowerInvariant();
        string unitName = unit switch
        {
            "millimeter" => "millimetres",
            "centimeter" => "centimetres",
            "meter" => "metres",
            "micron" => "microns",
            "inch" => "inches",
            "foot" => "feet",
            "mil" => "mils",
            _ => unit + "s",
        };
        string note = $"The part is in {unitName}; Calsavel converts it, so the results are right whatever the part's units.";
        // With blocking issues the report fails, lists them as issues, and offers no highlight
        // callback.
        if (issues.Count > 0)
            return new CheckReport(false, issues.Select(i => MakeCheck(i, true)).ToList(), note, null);
        // A passing report lists the findings as advice, and offers a highlight toggle only when
        // some finding names faces.
        return new CheckReport(true, findings.Select(f => MakeCheck(f.Message, false)).ToList(), note,
            findings.Any(f => f.Faces.Count > 0) ? on =>
            {
                try
                {
                    // Each toggle clears first, so turning it off just clears the set. The set is
                    // created once and reused, and true is returned only when faces were
                    // highlighted.
                    highlight?.Clear();
                    if (!on || !findings.Any(f => f.Faces.Count > 0)) return false;
                    highlight ??= doc.CreateHighlightSet();
                    highlight.Color = app!.TransientObjects.CreateColor(245, 150, 30, 1.0);
                    foreach (var f in findings.SelectMany(f => f.Faces)) highlight.AddItem(f);
                    return true;
                }
                catch { return false; }
            } : null);
    }

    private void Step1()
    {
        var doc = StudyPart(); if (doc == null) return;
        var before = Study.Bodies(doc);
        // When the flow type was not detected, the stored flow is passed to the dialog instead.
        var study0 = Study.Analyse(doc);
        var r = GeometryDialog.Show("1 Geometry", before, study0.TypeDetected ? null : Store.ReadFlow(doc), null,
            PartCheck(doc, study0, before), "OK");
        highlight?.Clear(); // the repair advice highlights are one sitting only
        // A null result means the dialog was dismissed, and nothing is written.
        if (r == null) return;
        Tx(doc, "geometry", () => { GeometryDialog.Apply(doc, r); return 0; });
    }

    private void Step2()
    {
        var doc = StudyPart(); if (doc == null) return;
        // The first menu face preselects the new panel; with more than one face, they are all
        // handed to the panel once it is ready.
        var faces = MenuFaces(doc);
        var open = OpenPanel(doc, null, faces.FirstOrDefault());
        if (faces.Count > 1)
            open.WhenReady(() =>
            {
                open.SetMultiFaces(faces);
            });
    }

    /// <summary>One boundary panel on this part. ``key`` set opens that tag to
    /// edit; unset adds a fresh one, pre-set to ``face``.</summary>
    private BoundaryWindow OpenPanel(PartDocument doc, string? key, Face? face = null) =>
        BoundaryWindow.Open(app!, doc, Refresh, face, key,
            k => { try { browser!.FocusBoundary(doc, k); } catch { } },
            n =>
            {
                // A navigation request from the panel is stored as pending and acted on at once.
                Ui.PendingNav = n;
                RunPendingNav();
            });

    private void Step3()
    {
        var doc = StudyPart(); if (doc == null) return;
        var study = Study.Analyse(doc);
        var (defLiq, defT, defP, defH) = Job.Fluid(study);
        // A flow stored on the part is preferred over the one the study derives.
        if (!FluidDialog.Show(Store.ReadFlow(doc) ?? study.Flow, defLiq, defT, defP, defH,
                              Store.ReadSim(doc), study, out var flow, out var sim)) return;
        // The flow, the sim settings and the fluid confirmation are written in one transaction.
        KeepSaved(doc, () => Tx(doc, "fluid and flow", () =>
        {
            Store.WriteFlow(doc, flow); Store.WriteSim(doc, sim);
            Store.Confirm(doc, "fluid", true); return 0;
        }));
    }

    private void StepMesh()
    {
        var doc = StudyPart(); if (doc == null) return;
        MeshWindow.Open(doc, MeshHost(doc)); UpdatePressed();
    }

    private MeshWindow.Host MeshHost(PartDocument doc) => new MeshWindow.Host
    {
        Keep = level => { KeepSaved(doc, () => Tx(doc, "mesh", () =>
        {
            // Keep stores and confirms the level without generating a mesh.
            Store.WriteMeshLevel(doc, level);
            Store.Confirm(doc, "mesh", true); return 0;
        })); },
        Generate = level =>
        {
            string? folder = null;
            // If the part is not saved first, null is returned and no mesh is generated.
            if (!SaveFirst(doc, "mesh")) return null;
            Guard(() =>
            {
                // The level is stored and confirmed even when the study check below then stops the
                // generation.
                KeepSaved(doc, () => Tx(doc, "mesh", () =>
                {
                    Store.WriteMeshLevel(doc, level);
                    Store.Confirm(doc, "mesh", true); return 0;
                }));
                var study = Study.Analyse(doc);
                if (!study.Ok)
                {
                    Show("generate mesh", "Still to define before meshing:\n\n" + study.Report(), false);
                    return;
                }
                // The job folder from SubmitMesh is returned, and the mesh currently shown on the
                // part is cleared.
                folder = KeepSaved(doc, () => Tx(doc, "generate mesh", () => Job.SubmitMesh(doc, study, level)));
                MeshView.Clear(doc);
            });
            // Runs whether or not Guard caught an error; in that case folder is still null.
            Refresh();
            return folder;
        },
        Cancel = folder => Guard(() => CancelMeshJob(folder, false)),
        Next = () =>
        {
            Ui.PendingNav = 5;
            RunPendingNav();
        },
        Back = () =>
        {
            Ui.PendingNav = 3;
            RunPendingNav();
        },
        // The mesh in the 3D view of the part.
        ShowOnPart = folder =>
        {
            string? note = null;
            // The level comes from the mesh folder first, then from the part, then defaults to
            // "Standard"; note stays null if Guard catches.
            Guard(() => note = MeshView.Show(app!, doc, folder,
                                            MeshLevelOf(folder) ?? Store.ReadMeshLevel(doc) ?? "Standard"));
            return note;
        },
        HideOnPart = () => Guard(() =>
        {
            MeshView.Clear(doc);
            try { app!.ActiveView.Update(); } catch { }
        }),
        Shown = () => MeshView.IsShown(doc),
        Inspect = folder => Guard(() => MeshViewerWindow.Open(folder, Study.Analyse(doc).UpAxis)),
        Changed = () => { Refresh(); UpdatePressed(); },
        Ended = (folder, job) => NotifyMesh(folder, job),
    };

    private void StepRun()
    {
        var doc = StudyPart(); if (doc == null) return;
        // While a run is live, the run window is reopened and updated instead of starting another
        // run.
        if (runLive) { ShowRunWindow(); RunTick(); return; } // a running job keeps this window
        var steps = Steps.Evaluate(doc);
        var needed = steps.Take(3).Where(s => s.State is "bad" or "todo").ToList();
        if (needed.Count > 0)
        {
            var first = needed[0];
            string headline = "not ready to run", detail =
                "Not ready to run yet. Still to set:\n\n" +
                string.Join("\n\n", needed.Select(s => s.Explained));
            // When the user accepts, the first blocking step opens, provided its windows close.
            if (Ui.Choice(headline, detail, $"Open {first.Number} {first.Title}", "Close")
                && CloseStepWindows(first.Number - 1))
                RunStep(first.Number - 1);
            return;
        }
        var study = Study.Analyse(doc);
        var sim = Store.ReadSim(doc) ?? new SimSettings();
        var rw = Steps.AllGoals(study);
        var suggested = steps.Where(s => s.State == "sug").Select(s => $"{s.Number} {s.Title}").ToList();
        var notes = study.Issues.Where(i => !i.Blocking &&
            i.Message.Contains("surrounds the other bodies")).Select(i => i.Message).ToList();
        // Changes to the part since the last stored run.
        var lost = steps[1].Missing.Where(m => m.Contains("in the last change to the part")).ToList();
        if (lost.Count > 0)
            notes.Add(string.Join(" ", lost) + " Tip: to move or resize a tagged face, "
                + "use 3D Model › Direct Edit (Move / Size): the boundary stays on the face.");
        if (string.IsNullOrEmpty(doc.FullFileName))
            notes.Add($"'{Studies.PartName(doc)}' is not saved yet: its results go to Documents\\Calsavel\\Results. "
                + "Save the part first to keep them beside it.");
        var levelName = Store.ReadMeshLevel(doc) ?? "Standard";
        // The cell count goes to the dialog only when the current mesh is "ok"; otherwise 0 is
        // passed.
        var (_, cells, meshStatus) = Steps.CurrentMesh(doc, levelName);
        var estimate = RunDialog.Show(study, sim, levelName, suggested, notes,
                                      meshStatus == "ok" ? cells : 0);
        // A null estimate means the run dialog was cancelled.
        if (estimate == null) return;
        // The sim settings are stored before SaveFirst, so they are kept even if the save is
        // declined.
        KeepSaved(doc, () => Tx(doc, "run length", () => { Store.WriteSim(doc, sim); return 0; }));
        if (!SaveFirst(doc, "run")) return;
        watchFolder = null;
        JobState? job = null;
        // Three paths: a parameter study, a sweep of at least two values, or a single run.
        if (RunDialog.Param is { } ps)
        {
            (job, string? note) = ParamStudy(doc, study, sim, rw, estimate, ps);
            if (note != null) Show("Parameter study", note, false);
            // A parameter study that produced no job shows its note, refreshes and stops.
            if (job == null) { Refresh(); return; }
        }
        else if (RunDialog.Sweep is { Length: >= 2 } fs)
        {
            // One run per value, grouped, because each value is a different solid, mesh
            // and solve.
            string group = Guid.NewGuid().ToString("N")[..8];
            string? reuse = null;
            // The licence is checked for all sweep runs before any of them is submitted.
            Licence.EnsureRuns(fs.Length);
            for (int i = 0; i < fs.Length; i++)
            {
                int ii = i;
                // The first run passes null; later runs pass the first run's folder name. With
                // three values, run 0 sets reuse, and runs 1 and 2 use it, while job keeps run 0.
                string? myReuse = reuse; // all later runs reuse the first one's folder
                var queued = KeepSaved(doc, () => Tx(doc, "run", () => Job.Submit(doc, study, sim, rw, estimate,
                    false, null, null, new { group = group, index = ii, count = fs.Length, value = fs[ii], values = fs },
                    myReuse, null)));
                reuse ??= System.IO.Path.GetFileName(queued!.Folder);
                job ??= queued;
            }
        }
        else
            job = KeepSaved(doc, () => Tx(doc, "run", () => Job.Submit(doc, study, sim, rw, estimate)));
        // The lost-boundary changes are accepted only after a job has been submitted.
        if (lost.Count > 0) Lost.Accept(doc);
        ShowRunWindow();
        RunTick();
        try
        {
            // The review receives the study issues, the notes and the suggested steps; a failure
            // here is only logged and does not affect the run.
            AiReview.Setup(job?.Folder, study.Issues.Select(i => i.Message).Concat(notes)
                .Concat(suggested.Select(s => "suggested, not confirmed: " + s)));
        }
        catch (Exception ax)
        {
            Log.Write($"ai checks: {ax.Message}");
        }
    }
}
