using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Inventor;

namespace Calsavel;

public partial class AddInServer : ApplicationAddInServer
{
    // run watcher (timer)
    void RunTick()
    {
        try
        {
            if (app?.ActiveDocument is not PartDocument doc || Busy) return;
            if (pendingDiscard.Count > 0) DiscardPending();
            // The time is stamped before the cleanup, so a cleanup that throws still waits another
            // 20 s before it is retried.
            if (app.ActiveDocument is PartDocument pd && Studies.HasAny(pd)
                && (DateTime.UtcNow - lastMeshCheck).TotalSeconds > 20)
            {
                lastMeshCheck = DateTime.UtcNow; StaleMeshCleanup(pd);
            }
            UpdatePressed();
            browser.SyncColours(doc);     // colours by state

            var active = Studies.LastRun(doc);

            // watch-only: track a job that was started outside Inventor (detached)
            if (watchFolder != null)
            {
                // The watch-only path returns before results are collected or the run button is
                // touched; watchDone limits the final Refresh to one.
                var rs = RunState.Read(watchFolder);
                if (runWindow != null && runWindow.Visible) runWindow.Update(rs);   // live read-only view
                if (rs.Live) { try { browser.Refresh(doc); } catch { } }
                else if (!watchDone) { watchDone = true; Refresh(); }   // refresh once the job ends
                return;
            }

            bool collected = false;
            // Only the last three runs are checked. Any one yielding results is enough to refresh
            // below.
            foreach (var r in Studies.Runs(doc).TakeLast(3))   // pick up just-finished runs
                collected |= Studies.CollectResults(r);
            var run = RunState.Read(active?.JobFolder);
            // Keeps the previous live state so the end-of-run branch below runs once, on the tick
            // where the run stops being live.
            bool wasLive = liveParts.Remove(doc);
            // Another part's live run no longer owns the run button: it is drawn afresh for this one.
            if (runLive && !run.Live) { shownRun = null; shownRunTip = null; shownState[4] = null; }
            runLive = run.Live;
            // A part left while its run was live: its end is reported here once that run stops.
            foreach (var other in liveParts.ToList())
            {
                try
                {
                    var oa = Studies.LastRun(other);
                    var os = RunState.Read(oa?.JobFolder);
                    if (os.Live) continue;
                    liveParts.Remove(other);
                    shownRun = null; shownRunTip = null; shownState[4] = null;
                    Notify(oa, os);
                    Refresh();
                }
                catch { liveParts.Remove(other); }
            }
            if (run.Live) liveParts.Add(doc);
            if (run.Live)
            {
                // The icon is redrawn only when this pair changes, not on every tick.
                var key = (run.IconState, run.Tenths);
                if (shownRun != key)
                {
                    shownRun = key;   // set first: a late repaint must not reset it
                    try
                    {
                        dynamic runBtn = stepBtn[4];
                        runBtn.StandardIcon = Icons.Ring(run.IconState, run.Tenths, Icons.Pair.Item1);
                        runBtn.LargeIcon = Icons.Ring(run.IconState, run.Tenths, Icons.Pair.Item2);
                    }
                    catch { }
                }
                // a flow that keeps mixing has no steady answer: the window says so, and offers up
                if (run.Verdict.verdict == "unsteady" && active?.JobFolder != null
                    && !System.IO.File.Exists(System.IO.Path.Combine(active.JobFolder, "unsteady")))
                {
                    // The marker file in the job folder keeps the toast to one per job folder,
                    // even across restarts.
                    try { Disk.WriteAllText(System.IO.Path.Combine(active.JobFolder, "unsteady"),
                              $"transient flow detected at iteration {run.Iteration} · {DateTime.UtcNow:u}\n"); }
                    catch { }
                    // Captured so the click opens the window on this run's folder, even if another
                    // run has become active by then.
                    var jf = active.JobFolder;
                    Toast("Transient flow detected. Switch to a transient simulation?",
                        RunWindow.Pretty(System.IO.Path.GetFileName(jf)) + "\nThe flow keeps swinging; the steady run continues meanwhile. Click to choose.",
                        icon: ToolTipIcon.Info,
                        onClick: () =>
                        {
                            ShowRunWindow();
                            runWindow.Update(RunState.Read(jf));
                        });
                }
                // a slow boundary edit drifts the run behind the model: watch for it
                if (++hashTick % 3 == 0 && active != null)
                {
                    // Runs every third tick while live. A run with no stored hash is never flagged
                    // as changed, and a failed hash keeps the previous flag.
                    try { partChanged = active.GeometryHash != null && Steps.Hash(doc) != active.GeometryHash; }
                    catch { }
                }
                if (runWindow != null) runWindow.PartChanged = partChanged;
                var tip = run.Line
                          + (run.Verdict.verdict == "unsteady"
                              ? "\n≈ Transient flow detected: the run window offers a transient simulation." : "")
                          + "\nClick for the run window (progress, Stop).";
                if (shownRunTip != tip)
                {
                    shownRunTip = tip;
                    try { stepBtn[4].DescriptionText = tip; } catch { }
                }
            }
            else if (wasLive)
            {
                // Clears the cached icon key and tip so the next run repaints both from scratch.
                shownRun = null; shownRunTip = null; shownState[4] = null;
                partChanged = false;
                Notify(active, run);
                Refresh();
            }
            // drive the software's own Post Results window at the run (live view)
            PostWindow.LiveDoc = runLive ? doc
                : ReferenceEquals(PostWindow.LiveDoc, doc) ? null : PostWindow.LiveDoc;
            if (run.Live) { try { app.StatusBarText = "CalsavelCFD: " + run.Line; } catch { } }
            if (runWindow != null && runWindow.Visible) runWindow.Update(run);
            if (run.Live || collected)   // just-finished runs feed the comparison folder
            {
                try { browser.Refresh(doc); } catch { }
                if (collected) Refresh();
            }
        }
        catch { /* never let a timer crash Inventor */ }
    }

    // parts whose last run was live when last seen
    readonly HashSet<PartDocument> liveParts = new();

    // back on a document: repair the mesh view, re-sync the tutorial bar, and close an editor
    // that belongs to another document
    void OnActivate(_Document doc, EventTimingEnum t, NameValueMap ctx, out HandlingCodeEnum h)
    {
        h = HandlingCodeEnum.kEventNotHandled;
        if (t != EventTimingEnum.kAfter) return;
        try { if (doc is PartDocument apd) MeshView.Repair(apd); } catch { }
        try { TutorBar.Sync(InCalsavel(), true); } catch { }
        RefreshSoon();
        try
        {
            // Closes the editor when the activated document isn't a part, or is a different part.
            // BeginInvoke defers the close to the window's own message loop instead of running it
            // inside the event.
            if (BoundaryWindow.Current is BoundaryWindow w && (doc is not PartDocument cd || !w.IsFor(cd)))
                w.BeginInvoke(new Action(w.Close));
        }
        catch { }
    }

    bool Busy
    {
        // a save that never reports its end must not block forever: time the flag out
        get
        {
            // For example, a save whose before-event came 121 s ago with no after-event counts as
            // finished.
            if (saving && (DateTime.UtcNow - savingSince).TotalSeconds > 120) saving = false;
            if (saving) return true;
            // If readiness can't be read, the add-in treats Inventor as busy.
            try { return !app.Ready; } catch { return true; }
        }
    }

    void OnSave(_Document doc, EventTimingEnum t, NameValueMap ctx, out HandlingCodeEnum h)
    {
        h = HandlingCodeEnum.kEventNotHandled;
        if (t == EventTimingEnum.kBefore) { saving = true; savingSince = DateTime.UtcNow; try { if (doc is PartDocument spd) MeshView.BeforeSave(spd); } catch { } }
        else { saving = false; try { if (doc is PartDocument aspd) MeshView.AfterSave(aspd); } catch { } RefreshSoon(); }
    }

    // Deleting a study: close what still shows its results and stop watching its jobs.
    void BeforeDeleteStudy(PartDocument doc, string id)
    {
        CloseStepWindows(-1);
        try { PostWindow.CloseCurrent(); } catch { }   // a post window's frames and maps outlive the model
        // the 3D viewer is an independent window of its own: its zones, slices and streamlines
        // would still be on screen showing results that no longer exist
        try { MeshViewerWindow.CloseCurrent(); } catch { }
        try { if (MeshView.IsShown(doc)) MeshView.Clear(doc); } catch { }
        try { highlight?.Clear(); } catch { }
        // every job folder a study points at — not just the active one
        var deadJobs = new HashSet<string>(Studies.Runs(doc, id).Select(r => r.JobFolder)
            .Append(Store.ReadMeshJobOf(doc, id).Job).Where(j => j != null), StringComparer.OrdinalIgnoreCase);
        // Setting watchDone skips the end-of-watch refresh for a job that no longer exists. Paths
        // compare case-insensitively.
        if (watchFolder != null && deadJobs.Contains(watchFolder)) { watchFolder = null; watchDone = true; }
        try
        {
            if (runWindow != null && runWindow.Visible && (Studies.ActiveId(doc) == id || (runWindow.Folder != null && deadJobs.Contains(runWindow.Folder))))
                runWindow.Hide();
        }
        catch { }
    }

    void OnChange(_Document doc, EventTimingEnum t, CommandTypesEnum r, NameValueMap ctx, out HandlingCodeEnum h)
    {
        h = HandlingCodeEnum.kEventNotHandled;
        try { if (t == EventTimingEnum.kAfter) RefreshSoon(); }
        catch (Exception e) { Log.Write("change event: " + e.Message); }
    }

    void OnClose(_Document doc, string name, EventTimingEnum t, NameValueMap ctx, out HandlingCodeEnum h)
    {
        h = HandlingCodeEnum.kEventNotHandled;
        // The nested if belongs to the before-close check; only parts are cleaned up.
        if (t == EventTimingEnum.kBefore)
            if (doc is PartDocument cd)
            {
                try { if (MeshView.IsShown(cd)) MeshView.Clear(cd); } catch { }
                BoundaryColours.Forget(cd);
                // without this the pane keeps the closed part's tree and a stale SelectSet
                try { browser?.Forget(cd); } catch { }
                // a window left open from the closed part has nothing left to edit
                try
                { if (BoundaryWindow.Current is BoundaryWindow w && w.IsFor(cd)) w.BeginInvoke(new Action(w.Close)); }
                catch { }
            }
        if (t == EventTimingEnum.kAfter)
        {
            // the faded editor has nothing left to edit once its document is gone
            try { TutorBar.Sync(InCalsavel(), true); } catch { }
        }
    }

    // true while a part is being worked on in the add-in: its environment, a tagger or an open editor
    bool InCalsavel()
    {
        try
        {
            if (app.ActiveDocument is not PartDocument) return false;
            if (InEnvNow() || Tagger.Active != null) return true;
            return BoundaryWindow.Current is BoundaryWindow w && !w.IsDisposed;
        }
        catch { return false; }
    }

    static int FaceCount(ObjectsEnumerator sel)
    {
        int n = 0;
        // Inventor collections are 1-based.
        if (sel != null)
            for (int i = 1; i <= sel.Count; i++)
                if (sel[i] is Face) n++;
        return n;
    }

    // the radial menu opened over a bare face (nothing selected): remember that face
    void OnRadialMenu(ObjectsEnumerator sel, SelectionDeviceEnum dev, RadialMarkingMenu menu, NameValueMap info)
    {
        try
        {
            if (!InCalsavel()) return;
            // With faces already selected, the menu face is cleared so the selection wins.
            menuFace = FaceCount(sel) == 0 ? preFace : null;
        }
        catch { }
    }

    void OnLinearMenu(ObjectsEnumerator sel, SelectionDeviceEnum dev, CommandControls menu, NameValueMap info)
    {
        var items = new List<object>();
        try
        {
            if (sel != null)
                for (int i = 1; i <= sel.Count; i++)
                    items.Add(sel[i]);
        }
        catch { }
        LinearMenu(items, menu);
    }

    // Right-click menu: with rows of our pane selected the native entries go; our items follow,
    // separated from the native ones.
    internal void LinearMenu(List<object> sel, CommandControls menu)
    {
        try
        {
            if (app.ActiveDocument is not PartDocument doc) return;
            if (!InCalsavel()) return;
            bool ours = false;
            try { ours = doc.BrowserPanes.ActivePane?.InternalName == "Calsavel.Browser"; } catch { }
            // An empty list is filled from the document's selection, which also changes the
            // caller's list.
            if (sel != null && sel.Count == 0)
            {
                try { foreach (object o in doc.SelectSet) sel.Add(o); } catch { }
            }
            // Anything other than a face or an edge keeps Inventor's own entries.
            bool foreign = sel != null && sel.Any(o => o is not Face && o is not Edge);
            bool rows = ours && (browser?.AnySelected(doc) ?? false);
            if (ours && !rows)
                Log.Write($"menu: pane reported as CalsavelCFD but none of its rows selected ({sel?.Count ?? 0} of Inventor's): Inventor's menu kept");
            ours = rows;
            if (ours && !foreign)
                for (int k = menu.Count; k >= 1; k--)
                {
                    try { menu[k].Delete(); } catch { }
                }
            string top = null;
            // Remembers the first native entry before our items are added, so the separator lands
            // between ours and Inventor's. It stays null when the native entries were removed, so
            // no separator is added then.
            try { if ((!ours || foreign) && menu.Count > 0) top = menu[1].InternalName; } catch { }
            int added = 0;
            try { AddMenuItems(doc, sel, menu, top, ref added); }
            finally
            {
                // This runs in finally, so whatever items did get added are still separated even
                // if AddMenuItems throws partway.
                if (added > 0 && top != null)
                {
                    try { menu.AddSeparator(top, true); } catch { }
                }
            }
        }
        catch { }
    }

    // same face: same transient key on the same body
    static bool SameFace(Face a, Face b)
    {
        // A transient key alone can repeat across bodies, so the parent body's name is compared
        // too. A face that no longer resolves counts as different.
        try { return a.TransientKey == b.TransientKey && a.Parent.Name == b.Parent.Name; }
        catch { return false; }
    }

    // our own click model: only in the environment, with a study, no tagger and no editor busy
    bool OwnClicks(PartDocument doc)
    {
        try
        {
            return InEnvNow() && Tagger.Active == null && Studies.HasAny(doc)
                && (BoundaryWindow.Current is not BoundaryWindow w || w.IsDisposed || w.Mode == "none");
        }
        catch { return false; }
    }

    // Plain click replaces; Ctrl+click toggles.
    void OwnSelect(PartDocument doc, List<Face> clicked, bool ctrl, System.Drawing.Point at)
    {
        // A plain click replaces the selection, while Ctrl+click on a face already held removes
        // it. A face already held is never added twice. A face kept from a menu gives way to it.
        if (!ctrl) lamSel.Clear();
        menuFace = null;
        foreach (var f in clicked)
        {
            int i = lamSel.FindIndex(x => SameFace(x, f));
            if (i >= 0 && ctrl) lamSel.RemoveAt(i);
            else if (i < 0) lamSel.Add(f);
        }
        // The flag marks this clear as our own while it runs. Finally resets it even if Clear
        // throws.
        clearingOwn = true;
        try { doc.SelectSet.Clear(); } catch { }
        finally { clearingOwn = false; }
        try
        {
            // A new highlight set is made only when the document changes; the colour is fully
            // opaque.
            if (lamHl == null || lamHlDoc != doc)
            {
                lamHlDoc = doc;
                System.Drawing.Color c = BoundaryColours.Editing;
                lamHl = doc.CreateHighlightSet();
                lamHl.Color = app.TransientObjects.CreateColor(c.R, c.G, c.B, 1.0);
            }
            lamHl.Clear();
            foreach (var f in lamSel) lamHl.AddItem(f);
        }
        catch { }
        if (lamSel.Count == 0)
        {
            faceBar?.Dismiss();
            browser.MarkFaces(doc, null);
            return;
        }
        browser.ForgetFocus();
        focusingTree = true;
        try { SyncFaceMarks(doc, lamSel.Count == 1 ? lamSel[0] : null, lamSel); }
        finally { focusingTree = false; }
        // A null role stands for an untagged face. For example, two walls and an inlet give two
        // distinct roles, shown as "mixed types". lamSel is non-empty here, so roles[0] exists.
        var roles = lamSel.Select(x => Roles.Read(x)).ToList()
            .Select(t => t == null ? (Role?)null : t.Role).Distinct().ToList();
        string what = roles.Count > 1 ? "mixed types"
            : !roles[0].HasValue ? "not set (wall)" : Roles.Info(roles[0].Value).Label;
        if (roles.Count == 1 && roles[0].HasValue && lamSel.Count == 1)
        {
            try
            {
                var row = browser.RowByKey(browser.KeyForFace(doc, lamSel[0], true));
                if (row != null)
                    what = row.TypeText.Replace(" · default", "") + (string.IsNullOrEmpty(row.ValueText) ? "" : " " + row.ValueText);
            }
            catch { }
        }
        string summary = (lamSel.Count == 1 ? "1 face" : $"{lamSel.Count} faces") + " · " + what;
        if (faceBar == null)
            faceBar = new FaceBar(
                act => Guard(() => FaceBarAction(act)),
                () => { try { return app.ActiveDocument is PartDocument d && OwnClicks(d); } catch { return false; } },
                () => preFace != null,
                () => { try { if (app.ActiveDocument is PartDocument d) ClearOwn(d, true); } catch { } });
        // True only for internal flow with heat on. A failed read leaves it false.
        bool internalHeat = false; try { var flow = Store.ReadFlow(doc); internalHeat = flow != null && flow.HeatOn && flow.Type == FlowType.Internal; } catch { }
        faceBar.ShowFor(summary, roles.Count == 1 ? BoundaryColours.Preview(roles[0]) : BoundaryColours.Wall, at, internalHeat);
    }

    void ClearOwn(PartDocument doc, bool marks)
    {
        lamSel.Clear();
        try { lamHl?.Clear(); } catch { }
        faceBar?.Dismiss();
        if (marks) try { browser.MarkFaces(doc, null); } catch { }
    }

    // the floating bar's actions: open the editor on exactly the selected faces, or a quick type
    void FaceBarAction(string a)
    {
        if (app.ActiveDocument is not PartDocument doc || lamSel.Count == 0) return;
        if (a is "Edit" or "Heat")
        {
            // Copied first because ClearOwn empties lamSel.
            var faces = lamSel.ToList();
            ClearOwn(doc, false);
            string key = browser.KeyForFace(doc, faces[0], true);
            if (!CloseStepWindows(1)) return;
            var w = OpenPanel(doc, key, key == null ? faces[0] : null);
            if (faces.Count > 1) w.WhenReady(() => w.SetMultiFaces(faces));
            UpdatePressed();
            return;
        }
        var role = QuickTypes.First(q => q.Item3 == a).Item1;
        QuickBoundary(role);
        // Default and Outlet open the editor, which uses the selection, so it is kept for them.
        if (role != default(Role) && role != Role.Outlet) try { doc.SelectSet.Clear(); } catch { }
        Refresh();
    }

    // preselect: remember the face under the pointer
    void OnPreSelect(ref object entity, out bool highlight, ref ObjectCollection more, SelectionDeviceEnum dev,
        Inventor.Point mp, Point2d vp, Inventor.View v)
    {
        // The pointer highlight is always left on. Anything that isn't a face leaves no
        // pre-selected face.
        highlight = true;
        try { preFace = entity as Face; }
        catch { preFace = null; }
    }

    void OnStopPreSelect(Inventor.Point mp, Point2d vp, Inventor.View v)
    {
        preFace = null;
    }

    bool RadialOn()
    {
        // If the setting can't be read, the marking menu is assumed on.
        try { return app.UserInterfaceManager.ShowMarkingMenu; }
        catch { return true; }
    }

    // the faces a menu command applies to: Inventor's selection, else our own, else the face under the menu
    List<Face> MenuFaces(PartDocument doc)
    {
        var faces = doc.SelectSet.Cast<object>().OfType<Face>().ToList();
        // Our own selection is used only when the menu opened over no face or over one of our
        // faces. Faces whose parent can't be read are dropped.
        if (faces.Count == 0 && lamSel.Count > 0
            && (menuFace == null || lamSel.Any(x => SameFace(x, menuFace))))
        {
            faces.AddRange(lamSel.Where(x => { try { return x.Parent != null; } catch { return false; } }));
            // Pushed into Inventor's selection so the command that follows sees the same faces.
            try { foreach (var f in faces) doc.SelectSet.Select(f); } catch { }
            ClearOwn(doc, false);
            menuFace = null;
            return faces;
        }
        if (faces.Count == 0 && menuFace != null)
        {
            try
            {
                if (menuFace.Parent != null)
                {
                    faces.Add(menuFace);
                    doc.SelectSet.Select(menuFace);
                }
            }
            catch { }
        }
        // Cleared on every path so a stale face never carries into the next menu.
        menuFace = null;
        return faces;
    }

    // Quick modelling without opening the panel: the default type and Outlet open the editor,
    // everything else is tagged straight in 3D.
    void QuickBoundary(Role role)
    {
        var doc = StudyPart();
        if (doc == null) return;
        var faces = MenuFaces(doc);
        if (faces.Count == 0)
        {
            Show("set boundary", "Select one or more faces first (Ctrl+click adds more).", false);
            return;
        }
        if (role == default(Role) || role == Role.Outlet)
        {
            if (!CloseStepWindows(1)) return;
            string key = browser.KeyForFace(doc, faces[0], true);
            var w = OpenPanel(doc, key, key == null ? faces[0] : null);
            w.WhenReady(() => Guard(() =>
            {
                if (faces.Count > 1) w.SetMultiFaces(faces);
                if (!w.PresetType(role)) Log.Write($"quick {role}: the editor has no such type here");
            }));
            UpdatePressed();
            return;
        }
        var info = Roles.Info(role);
        // All faces are tagged in one transaction, and each face gets a group id of its own.
        Tx(doc, $"{info.Label}: {faces.Count} face{(faces.Count > 1 ? "s" : "")}", () =>
        {
            foreach (var f in faces)
            {
                Roles.Write(f, new Roles.Tag { Role = role, Value = info.Default });
                Roles.SetGroup(f, Roles.NewGroupId());
            }
            return 0;
        });
        // Tagged: the faces leave the selection, so the next menu acts on the face under it.
        try { doc.SelectSet.Clear(); } catch { }
        try { browser.Refresh(doc); } catch { }
        try { if (BoundaryWindow.Current is BoundaryWindow open && !open.IsDisposed) open.Close(); } catch { }
    }

    // coalesce refreshes
    void RefreshSoon()
    {
        // Stopping before starting restarts the interval, so a burst of change events ends in a
        // single refresh one interval after the last of them.
        try { refreshTimer.Stop(); refreshTimer.Start(); } catch { }
    }
}
