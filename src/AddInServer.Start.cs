/*
 * Starts and stops the add-in inside the host. Activate sets the static hooks that other windows
 * call back through, builds the study tree pane, the ribbon buttons and a hidden run pane,
 * subscribes to the host's document and input events, and starts the two timers. Deactivate undoes
 * the same steps, each in its own try, then nulls the hooks and the application last. In between,
 * button clicks, face picks, double clicks and right-click menus come through the handlers below.
 * Step windows are closed and their pressed buttons kept in step through CloseStepWindows and
 * UpdatePressed. Run and mesh endings are reported as corner toasts.
 */
using System.Drawing;
using Inventor;
using WinForms = System.Windows.Forms;

namespace Calsavel;

/// <summary>The add-in's start and end: the ribbon, the browser pane, the run window's dock, the
/// host's events and the timers, and the small pieces of state they share.</summary>
public partial class AddInServer : ApplicationAddInServer
{
    /// <summary>
    /// The study tree pane; its callbacks are wired in Activate and it is closed in Deactivate.
    /// </summary>
    private StudyBrowser browser;
    /// <summary>
    /// Set only when Activate throws, so the steps after the throw never ran.
    /// </summary>
    private bool failed;
    private Api api;
    /// <summary>The part check's orange faces, and the faces picked by our own click model.</summary>
    private HighlightSet highlight, lamHl;
    private PartDocument lamHlDoc;
    /// <summary>
    /// Dismissed in Deactivate.
    /// </summary>
    private FaceBar faceBar;
    /// <summary>The face under the pointer, and the one a menu was opened over.</summary>
    private Face preFace, menuFace;
    /// <summary>The study a tree row's menu was opened on.</summary>
    private string menuStudy;
    /// <summary>
    /// refreshTimer stops itself in its Tick, so each start gives one Refresh 400 ms later;
    /// runTimer repeats every 2 s until Deactivate stops it.
    /// </summary>
    private WinForms.Timer refreshTimer, runTimer;
    private (string, int)? shownRun;
    private string shownRunTip;
    private int settleTries, hashTick;
    /// <summary>
    /// While focusingTree or clearingOwn is set, OnSelectFaces returns at once, so picks made by
    /// the add-in itself are not handled as the user's.
    /// </summary>
    private bool partChanged, focusingTree, clearingOwn;
    private DateTime savingSince;
    /// <summary>The Calsavel tab (the environment's own), the host tab its entry button sits on,
    /// and the assembly's tab.</summary>
    private RibbonTab lamTab, envHost, asmTab;
    /// <summary>Picks on the part while in the environment: preselect, click and double click.</summary>
    private InteractionEvents envIe;
    /// <summary>
    /// Every definition made by Button, so Deactivate can delete each one.
    /// </summary>
    private readonly List<ControlDefinition> defs = new();
    /// <summary>
    /// Keyed "rename", "copy", "active", "delete" and "edit" in AddRibbon; AddMenuItems reads the
    /// same keys.
    /// </summary>
    private readonly Dictionary<string, ButtonDefinition> menuDefs = new();

    public void Activate(ApplicationAddInSite addInSiteObject, bool firstTime)
    {
        try
        {
            // The hooks below are closures over this field, so they stop working once Deactivate
            // sets it to null.
            app = addInSiteObject.Application;
            Ui.App = app;
            Ui.PartOf = () => app.ActiveDocument as PartDocument;
            // A failure to get the main window handle leaves the owner unset and does not stop the
            // start.
            try { Ui.SetOwner(new IntPtr(app.MainFrameHWND)); } catch { }
            Tour.App = app;
            Tour.OpenRow = (d, key) => OpenPanel(d, key);
            // Opens the results window only when the part has a last run; with none, nothing
            // happens.
            Tour.OpenPost = d => { var last = Studies.LastRun(d); if (last != null) PostWindow.Open(app, d, last.JobFolder); };
            Tour.CloseEditors = () => { try { BoundaryWindow.Current?.Close(); } catch { } Tagger.Active?.Stop(); };
            Finder.Commands = FinderCommands;
            Finder.StudyText = () => app.ActiveDocument is PartDocument d && Studies.HasAny(d) ? Study.Analyse(d).Report() : null;
            Finder.UnitsText = () => app.ActiveDocument is PartDocument d && Units.US(d) ? "US" : "SI";
            Finder.OpenSettings = () => SettingsDialog.Show(ReapplyIcons);
            // The quality action runs through Guard, like every other button.
            PostWindow.Act = (a, job) => Guard(() => QualityAction(a, job));
            RunWindow.UseDock = true;

            // InEnv is true only for the active document and only while the Calsavel tab is
            // active.
            browser = new StudyBrowser(app, ClientId)
            {
                OnOpen = OpenNode,
                OnChanged = Refresh,
                IsBusy = () => Busy,
                BeforeDelete = BeforeDeleteStudy,
                LamTabActive = () => lamTab?.Active == true,
                InEnv = d => InEnvNow() && ReferenceEquals(app.ActiveDocument, d),
            };

            // Button fills iconFns, quickDefs and setBoundaryN here, so the ribbon must exist
            // before any Refresh uses them.
            AddRibbon();
            // The run status pane is made now and stays hidden until a run or mesh job shows it.
            ShowRunWindow();
            runWindow.Hide();

            var ev = app.ApplicationEvents;
            ev.OnActivateDocument += OnActivate;
            ev.OnSaveDocument += OnSave;
            ev.OnDocumentChange += OnChange;
            ev.OnCloseDocument += OnClose;
            var input = app.CommandManager.UserInputEvents;
            input.OnRadialMarkingMenu += OnRadialMenu;
            input.OnLinearMarkingMenu += OnLinearMenu;
            input.OnDoubleClick += OnDoubleClickFace;
            input.OnSelect += OnSelectFaces;
            // Made here but not started; EnterEnv starts it and LeaveEnv and Deactivate stop it.
            envIe = app.CommandManager.CreateInteractionEvents();
            envIe.Name = "Calsavel.Env";
            envIe.SelectEvents.OnPreSelect += OnPreSelect;
            envIe.SelectEvents.OnStopPreSelect += OnStopPreSelect;
            // This select event has no additional-selection argument, so a null collection is
            // passed; OnSelectFaces does not use it.
            envIe.SelectEvents.OnSelect += (just, dev, mp, vp, v) => { ObjectCollection more = null; OnSelectFaces(just, ref more, dev, mp, vp, v); };

            refreshTimer = new WinForms.Timer { Interval = 400 };
            refreshTimer.Tick += (_, _) => { refreshTimer.Stop(); Refresh(); };
            runTimer = new WinForms.Timer { Interval = 2000 };
            runTimer.Tick += (_, _) => RunTick();
            runTimer.Start();

            // The welcome is posted through the tree so it runs after Activate returns, and only
            // on the host's first load when Explore agrees.
            if (firstTime && Explore.FirstTime())
                browser.Post(() => Explore.Show(OpenExample));
            RefreshSoon();
            Log.Write("add-in started, version " + Ver);
        }
        catch (Exception e)
        {
            // Logged instead of thrown, so the host keeps running without the add-in.
            failed = true;
            Log.Write("start failed: " + e);
        }
    }

    /// <summary>
    /// Undoes Activate's subscriptions one for one; the hook reset after the catch runs even if a
    /// step above throws.
    /// </summary>
    public void Deactivate()
    {
        try
        {
            // Timers stop first, so no tick runs against windows and tabs that are being torn
            // down.
            runTimer?.Stop(); refreshTimer?.Stop();
            var ev = app.ApplicationEvents;
            ev.OnActivateDocument -= OnActivate;
            ev.OnSaveDocument -= OnSave;
            ev.OnDocumentChange -= OnChange;
            ev.OnCloseDocument -= OnClose;
            var input = app.CommandManager.UserInputEvents;
            input.OnRadialMarkingMenu -= OnRadialMenu;
            input.OnLinearMarkingMenu -= OnLinearMenu;
            input.OnDoubleClick -= OnDoubleClickFace;
            input.OnSelect -= OnSelectFaces;
            try { envIe?.Stop(); } catch { }
            // -1 matches no step, so every step window is asked to close; a refusal is ignored
            // here.
            CloseStepWindows(-1);
            try { runWindow?.Close(); } catch { }
            // The dock window is found by the internal name it was made with and deleted, so a
            // later Activate can make it again.
            try { app.UserInterfaceManager.DockableWindows["Calsavel.RunStatus"].Delete(); } catch { }
            browser?.Close();
            foreach (var t in new[] { lamTab, asmTab }) try { t?.Delete(); } catch { }
            // Only our panel is removed from the environments tab, because that tab may be the
            // host's own.
            try { envHost?.RibbonPanels["Calsavel.EnvPanel"].Delete(); } catch { }
            foreach (var d in defs) try { d.Delete(); } catch { }
            // Emptied so that a later Activate starts from empty lists.
            defs.Clear(); menuDefs.Clear(); iconFns.Clear(); quickDefs.Clear(); setBoundaryN.Clear();
            faceBar?.Dismiss();
            TutorBar.Sync(false);
        }
        catch (Exception e) { Log.Write("stop: " + e.Message); }
        // An empty command list rather than null, so the finder still has a list to call.
        Finder.Commands = () => [];
        PostWindow.Act = null;
        Tour.OpenRow = null; Tour.OpenPost = null; Tour.CloseEditors = null;
        Ui.PartOf = null; Ui.App = null;
        // Cleared last, because the steps above still read the application.
        app = null;
    }

    /// <summary>
    /// Makes and registers one command: the tip serves as both description and tooltip, and the
    /// icon function is called at the two sizes in Icons.Pair.
    /// </summary>
    private ButtonDefinition Button(string name, string label, string tip, Func<int, object> icon, Action run)
    {
        var b = app.CommandManager.ControlDefinitions.AddButtonDefinition(label, name, CommandTypesEnum.kShapeEditCmdType, ClientId,
            tip, tip, icon?.Invoke(Icons.Pair.Item1), icon?.Invoke(Icons.Pair.Item2));
        // Refresh follows the guarded action, so the ribbon reflects what it changed; with run
        // null, the caller adds its own handler.
        if (run != null) b.OnExecute += _ => { Guard(run); Refresh(); };
        defs.Add(b);
        // Kept so ReapplyIcons can redraw this button's icons later.
        if (icon != null) iconFns.Add((b, icon));
        return b;
    }

    /// <summary>The Calsavel tab on the part ribbon (steps, study, boundaries, tools), its entry
    /// button on the host's environments tab, and the assembly's button.</summary>
    private void AddRibbon()
    {
        // The part ribbon's tabs; the Calsavel tab and the entry panel both go on this ribbon.
        var part = app.UserInterfaceManager.Ribbons["Part"].RibbonTabs;
        lamTab = part.Add("CalsavelCFD", "Calsavel.Tab", ClientId);
        var study = lamTab.RibbonPanels.Add("Study", "Calsavel.StudyPanel", ClientId);
        study.CommandControls.AddButton(Button("Calsavel.NewStudy", "New study", "A new flow study on this part", StartIcon, NewStudy), true);
        study.CommandControls.AddButton(Button("Calsavel.Examples", "Examples", Examples.Tip, s => ExamplesIcon(s),
            () => { var e = Examples.Pick(); if (e != null) OpenExample(e.Key); }), true);

        var steps = lamTab.RibbonPanels.Add("Steps", "Calsavel.Steps", ClientId);
        // One button per step; k copies i so each closure keeps its own step index.
        for (int i = 0; i < StepMarkCount; i++)
        {
            int k = i;
            int glyph = Steps.Glyph[i];
            stepBtn[i] = Button("Calsavel.Step" + (i + 1), Steps.Label(i).Replace("&&", "&"), Tips[i],
                s => Icons.Picture(glyph, shownState[k] ?? "todo", s), k == 1 ? null : () => OpenStep(k));
            // Step 2 (index 1) gets no run action, so Button adds no Guard and Refresh for it;
            // OnStep2Button handles its clicks instead.
            if (k == 1) stepBtn[i].OnExecute += OnStep2Button;
            steps.CommandControls.AddButton(stepBtn[i], true);
        }
        // Not placed on any panel here; its run is empty, so a click gives Guard, Refresh and then
        // OnStep2Shortcut.
        Button("Calsavel.Step2Key", "2 Boundaries (shortcut)", Tips[1], null, () => { }).OnExecute += OnStep2Shortcut;

        var bnd = lamTab.RibbonPanels.Add("Boundaries", "Calsavel.Quick", ClientId);
        // quickDefs and setBoundaryN are filled in QuickTypes' order, which is what
        // SetBoundaryFor(n) relies on.
        for (int i = 0; i < QuickTypes.Length; i++)
        {
            var (type, label, word) = QuickTypes[i];
            var q = Button("Calsavel.Quick" + word, label, "Set the selected faces to " + word, null, () => QuickBoundary(type));
            quickDefs.Add(q);
            setBoundaryN[i] = q;
            bnd.CommandControls.AddButton(q);
        }

        bnd.CommandControls.AddButton(Button("Calsavel.Tag", "Tag faces…", "The selected faces' boundary type and value", null, TagFaces));
        bnd.CommandControls.AddButton(Button("Calsavel.Tagger", "Tag by clicking", "Click faces in the model and tag each from the mini toolbar", null,
            () => { if (StudyPart() is { } d) new Tagger(app, d, Refresh).Start(); }));

        var tools = lamTab.RibbonPanels.Add("Tools", "Calsavel.Tools", ClientId);
        tools.CommandControls.AddButton(Button("Calsavel.Find", "Find", "Where do I …? Find a command, or ask the tutor",
            s => SimpleIcon("find", s), Finder.Show));
        tools.CommandControls.AddButton(Button("Calsavel.Compare", "Compare", "Two runs or studies side by side",
            s => SimpleIcon("compare", s), () => WithPart(d => CompareWindow.Open(d))));
        tools.CommandControls.AddButton(Button("Calsavel.Report", "Report", "Results, report, pictures and videos of the last run",
            s => SimpleIcon("report", s), () => OpenStep(5)));
        tools.CommandControls.AddButton(Button("Calsavel.Export", "Export", "The study's geometry and set-up, to a folder", null, Export));
        tools.CommandControls.AddButton(Button("Calsavel.Settings", "Settings", "Units, cores, folders, AI",
            s => SimpleIcon("tune", s), () => SettingsDialog.Show(ReapplyIcons)));
        var exit = lamTab.RibbonPanels.Add("Exit", "Calsavel.Exit", ClientId);
        exit.CommandControls.AddButton(Button("Calsavel.Finish", "Finish CalsavelCFD", "Back to modelling",
            FinishIcon, () => { if (app.ActiveDocument is PartDocument d) LeaveEnv(d); }), true);

        // The entry to the environment, on the host's own environments tab.
        try { envHost = part["id_TabEnvironments"]; }
        catch { envHost = part.Add("Environments", "id_TabEnvironments", ClientId); }
        // Enters the environment only when Part() returns a part.
        envHost.RibbonPanels.Add("CalsavelCFD", "Calsavel.EnvPanel", ClientId).CommandControls.AddButton(
            Button("Calsavel.Env", "CalsavelCFD", "Flow simulation of this part", EnvIcon, () => { if (Part() is { } d) EnterEnv(d); }), true);

        asmTab = app.UserInterfaceManager.Ribbons["Assembly"].RibbonTabs.Add("CalsavelCFD", "Calsavel.AsmTab", ClientId);
        asmTab.RibbonPanels.Add("Simulate", "Calsavel.AsmPanel", ClientId).CommandControls.AddButton(
            Button("Calsavel.Assembly", "Simulate this assembly", "Derive the assembly into a part, one body per component", EnvIcon, AssemblyRoute), true);

        // The menu commands on a study's tree line and on faces.
        menuDefs["rename"] = Button("Calsavel.StudyRename", "Rename study…", "", null, () => StudyCommand("rename", (d, id) => browser.RenameStudy(d, id)));
        menuDefs["copy"] = Button("Calsavel.StudyCopy", "Copy study", "", null, () => StudyCommand("copy", (d, id) => browser.DuplicateStudy(d, id)));
        menuDefs["active"] = Button("Calsavel.StudyActive", "Make active", "", null, () => StudyCommand("make active", (d, id) => browser.MakeActive(d, id)));
        menuDefs["delete"] = Button("Calsavel.StudyDelete", "Delete study…", "", null, () => StudyCommand("delete", (d, id) => browser.DeleteStudy(d, id)));
        menuDefs["edit"] = Button("Calsavel.BndEdit", "Edit boundary…", "", null, () =>
        {
            // Opens the first boundary picked in the tree, but only after the mesh and results
            // windows agreed to close.
            if (app.ActiveDocument is PartDocument d && menuBnd.Count > 0 && CloseStepWindows(1)) OpenPanel(d, menuBnd[0]);
        });
    }

    /// <summary>The quick boundary buttons answer to the selection: on while faces are picked.</summary>
    private void QuickDefs()
    {
        // The quick buttons are on when our own selection has faces or the host's selection holds
        // at least one face.
        bool faces = lamSel.Count > 0 || (app.ActiveDocument is PartDocument d && d.SelectSet.Cast<object>().Any(o => o is Face));
        foreach (var q in quickDefs) q.Enabled = faces;
    }

    /// <summary>The quick button of boundary type n (QuickTypes' order).</summary>
    private ButtonDefinition SetBoundaryFor(int n) => setBoundaryN[n];

    /// <summary>The selected faces' boundary type and value, from the tag dialog.</summary>
    private void TagFaces()
    {
        // The dialog is seeded from the first face's role only; the choice is then written to
        // every face.
        var doc = StudyPart(); if (doc == null) return;
        var faces = MenuFaces(doc);
        if (faces.Count == 0) { Show("tag faces", "Select one or more faces first (Ctrl+click adds more).", false); return; }
        using var d = new TagDialog(faces.Count, Roles.Read(faces[0]));
        if (d.ShowDialog(Ui.Owner) != WinForms.DialogResult.OK) return;
        // All faces change in one "tag faces" transaction, with ClearTags removing the tags
        // instead of writing them.
        Tx(doc, "tag faces", () =>
        {
            foreach (var f in faces) { if (d.ClearTags) Roles.Clear(f); else Roles.Write(f, d.SelectedRole, d.Value); }
            return 0;
        });
        browser.Refresh(doc);
    }

    /// <summary>Opens step k (0 to 5) as its button does.</summary>
    private void RunStep(int k)
    {
        // An index outside StepActions is ignored. modalStep holds k while the action runs, so
        // that step shows pressed, and the finally clears it even when the action throws.
        if (k < 0 || k >= StepActions.Length) return;
        modalStep = k;
        UpdatePressed();
        try { Guard(StepActions[k]); }
        finally { modalStep = -1; UpdatePressed(); }
    }

    /// <summary>Closes the step windows that are open, but step k's own (−1: all). False when one
    /// of them would not close (it keeps unsaved work).</summary>
    private bool CloseStepWindows(int k)
    {
        // A null, disposed or hidden form counts as closed; otherwise Close is tried, and a form
        // that cancels its close stays visible and gives false.
        bool Gone(WinForms.Form f) { if (f == null || f.IsDisposed || !f.Visible) return true; f.Close(); return f.IsDisposed || !f.Visible; }
        bool ok = true;
        // k names the step window kept: 1 boundaries, 3 mesh, 5 results. So CloseStepWindows(1)
        // closes mesh and results but keeps the boundary window. &= tries each window even after
        // one refuses.
        if (k != 1) ok &= Gone(BoundaryWindow.Current);
        if (k != 3) ok &= Gone(MeshWindow.Current);
        if (k != 5 && PostWindow.IsOpen) { PostWindow.CloseCurrent(); ok &= !PostWindow.IsOpen; }
        UpdatePressed();
        return ok;
    }

    /// <summary>The step whose window is open shows pressed.</summary>
    private void UpdatePressed()
    {
        // In priority order: a step running through RunStep, then the boundary, mesh and results
        // windows; -1 when none is open.
        int open = modalStep >= 0 ? modalStep
            : BoundaryWindow.Current is { IsDisposed: false } ? 1
            : MeshWindow.IsOpen ? 3
            : PostWindow.IsOpen ? 5 : -1;
        // No button is touched when the pressed step is unchanged.
        if (open == pressedStep) return;
        pressedStep = open;
        for (int i = 0; i < StepMarkCount; i++)
            try { if (stepBtn[i] != null) stepBtn[i].Pressed = i == open; } catch { }
    }

    private void ReapplyIcons()
    {
        // Each registered icon function is run again at both sizes, so a settings change shows on
        // every button; a failure skips only that button.
        foreach (var (def, fn) in iconFns)
            try
            {
                if (def is ButtonDefinition b) { b.StandardIcon = fn(Icons.Pair.Item1); b.LargeIcon = fn(Icons.Pair.Item2); }
            }
            catch { }
        Array.Clear(shownState, 0, shownState.Length);
        Refresh();
    }

    // ---- the environment --------------------------------------------------------------------

    private bool InEnvNow()
    {
        // Host errors, such as during shutdown, count as not in the environment.
        try { return lamTab?.Active == true && app.ActiveDocument is PartDocument; }
        catch { return false; }
    }

    private void EnterEnv(PartDocument doc)
    {
        // Setting Active on every part tab, true only for ours, switches the ribbon to the
        // Calsavel tab.
        foreach (RibbonTab t in app.UserInterfaceManager.Ribbons["Part"].RibbonTabs) t.Active = t == lamTab;
        browser.ShowPane(doc, true);
        browser.Refresh(doc);
        // Starts the pick events only when they are not already running; a failure leaves the tree
        // and ribbon work above in place.
        try { if (!envIe.Running) envIe.Start(); } catch { }
        try { TutorBar.Sync(InCalsavel(), true); } catch { }
        Refresh();
    }

    private void LeaveEnv(PartDocument doc)
    {
        // Our own face selection is cleared before the pick events stop, while they still run.
        ClearOwn(doc, true);
        try { envIe.Stop(); } catch { }
        lamTab.Active = false;
        // The host's environments tab comes back, where the entry button sits.
        try { envHost.Active = true; } catch { }
        browser.ShowPane(doc, false);
        BoundaryColours.Clear(doc);
        try { TutorBar.Sync(InCalsavel(), true); } catch { }
    }

    /// <summary>
    /// A one-line diagnostic, such as "env on · tab Calsavel · pane …", with the pane part only for
    /// a part document.
    /// </summary>
    private string EnvState() =>
        $"env {(InEnvNow() ? "on" : "off")} · tab {(lamTab?.Active == true ? "Calsavel" : "other")}"
        + (app.ActiveDocument is PartDocument d ? $" · pane {d.BrowserPanes.ActivePane?.InternalName}" : "");

    // ---- picks and menus ----------------------------------------------------------------------

    /// <summary>A pick on the part: our own click model in the environment, else the tree follows.</summary>
    private void OnSelectFaces(ObjectsEnumerator just, ref ObjectCollection more, SelectionDeviceEnum dev, Inventor.Point mp, Point2d vp, Inventor.View v)
    {
        try
        {
            // Picks made while the add-in clears its own selection or focuses the tree, or in a
            // document that is not a part, are skipped.
            if (clearingOwn || focusingTree || app.ActiveDocument is not PartDocument doc) return;
            var faces = just.Cast<object>().OfType<Face>().ToList();
            if (faces.Count == 0) return;
            // In our click model, Ctrl held adds to the selection and the cursor position goes
            // along; otherwise the tree follows the host's own selection.
            if (OwnClicks(doc))
                OwnSelect(doc, faces, (WinForms.Control.ModifierKeys & WinForms.Keys.Control) != 0, WinForms.Cursor.Position);
            else
                SyncFaceMarks(doc, faces[0], doc.SelectSet.Cast<object>().OfType<Face>().ToList());
            // The quick boundary buttons are updated after each handled pick.
            QuickDefs();
        }
        catch (Exception e) { Log.Write("pick: " + e.Message); }
    }

    /// <summary>The tree follows the picked faces: one face focuses its line, several mark theirs.</summary>
    private void SyncFaceMarks(PartDocument doc, Face face, List<Face> faces)
    {
        // Two or more faces mark their rows; one face clears the marks and focuses its row, and a
        // null face only clears them.
        if (faces != null && faces.Count > 1) { browser.MarkFaces(doc, faces); return; }
        browser.MarkFaces(doc, null);
        if (face != null) browser.FocusFace(doc, face);
    }

    /// <summary>A double click on a face opens the boundary editor on its line, with the other
    /// selected faces when it is one of them.</summary>
    private void OnDoubleClickFace(ObjectsEnumerator sel, SelectionDeviceEnum dev, MouseButtonEnum button, ShiftStateEnum shift,
        Inventor.Point mp, Point2d vp, Inventor.View v, NameValueMap info, out HandlingCodeEnum handled)
    {
        // The default lets the host handle the double click unless a face is found below.
        handled = HandlingCodeEnum.kEventNotHandled;
        try
        {
            if (button != MouseButtonEnum.kLeftMouseButton || app.ActiveDocument is not PartDocument doc || !Studies.HasAny(doc)) return;
            // The event's collection is one-based; when it is empty or holds no face, the face
            // under the pointer is used.
            var face = (sel != null && sel.Count > 0 ? sel[1] as Face : null) ?? preFace;
            if (face == null) return;
            var faces = doc.SelectSet.Cast<object>().OfType<Face>().ToList();
            // When the clicked face is not in the selection, the editor gets that face alone.
            if (!faces.Any(x => SameFace(x, face))) faces = new List<Face> { face };
            string key = browser.KeyForFace(doc, face, true);
            // Claimed before the step windows are asked to close, so the host does not act on the
            // click even when a window refuses.
            handled = HandlingCodeEnum.kEventHandled;
            if (!CloseStepWindows(1)) return;
            // With no row key for the face, the window opens on the face itself.
            var w = OpenPanel(doc, key, key == null ? face : null);
            // The selected faces are set only once the window is shown, through WhenReady.
            if (faces.Count > 1) w.WhenReady(() => w.SetMultiFaces(faces));
            UpdatePressed();
        }
        catch (Exception e) { Log.Write("double click: " + e.Message); }
    }

    /// <summary>Our entries in the right-click menu, before the host's first one: the quick
    /// boundary types for faces, and the study or boundary commands for a tree line.</summary>
    private void AddMenuItems(PartDocument doc, List<object> sel, CommandControls menu, string top, ref int added)
    {
        // Kept in fields for the menu commands, which run after this returns.
        menuStudy = browser.SelectedStudy(doc);
        menuBnd = browser.SelectedBoundaries(doc);
        var add = new List<ButtonDefinition>();
        if (menuStudy != null) add.AddRange(new[] { menuDefs["rename"], menuDefs["copy"], menuDefs["active"], menuDefs["delete"] });
        if (menuBnd.Count > 0) add.Add(menuDefs["edit"]);
        // Quick types appear only for a part that has a study, and only when faces are picked, our
        // own selection is not empty, or a face was under the menu.
        if ((sel != null && sel.Any(o => o is Face) || lamSel.Count > 0 || menuFace != null) && Studies.HasAny(doc)) add.AddRange(quickDefs);
        foreach (var b in add)
        {
            // With top null, the buttons are added without a target entry; added counts every
            // button put in.
            menu.AddButton(b, false, true, top ?? "", top != null);
            added++;
        }
    }

    // ---- notices ------------------------------------------------------------------------------

    /// <summary>A short notice in the corner of the screen, gone after a few seconds; a click on
    /// it runs onClick. Off when the user turned notifications off.</summary>
    private void Toast(string title, string text, WinForms.ToolTipIcon icon = WinForms.ToolTipIcon.Info, Action onClick = null)
    {
        // Logged even when notices are off.
        Log.Write("notice: " + title);
        // Settings are read on each call, so turning notices off takes effect at the next notice.
        if (!UserSettings.Load().Notifications) return;
        var f = new WinForms.Form
        {
            FormBorderStyle = WinForms.FormBorderStyle.None, ShowInTaskbar = false, TopMost = true,
            StartPosition = WinForms.FormStartPosition.Manual, BackColor = Card.Bg, Width = Ui.Px(340), Height = Ui.Px(96),
            Text = title,
        };
        var l = new WinForms.Label { Dock = WinForms.DockStyle.Fill, Padding = new WinForms.Padding(Ui.Px(10)), Text = title + "\n" + text,
            ForeColor = icon == WinForms.ToolTipIcon.Error ? Color.FromArgb(176, 40, 40) : Color.Black };
        f.Controls.Add(l);
        var area = WinForms.Screen.PrimaryScreen.WorkingArea;
        // Bottom right of the primary screen's working area, 12 px (scaled) in from each edge.
        f.Location = new System.Drawing.Point(area.Right - f.Width - Ui.Px(12), area.Bottom - f.Height - Ui.Px(12));
        // The notice closes first, then onClick runs through Guard; a null onClick does nothing.
        void Click(object s, EventArgs e) { f.Close(); Guard(() => onClick?.Invoke()); }
        l.Click += Click; f.Click += Click;
        // After 8 s the timer disposes of itself and closes the notice if the user has not
        // already.
        var t = new WinForms.Timer { Interval = 8000 };
        t.Tick += (_, _) => { t.Stop(); t.Dispose(); if (!f.IsDisposed) f.Close(); };
        t.Start();
        f.Show();
    }

    /// <summary>A run has stopped being live: say how it ended; a click opens its results or the run window.</summary>
    private void Notify(RunInfo active, RunState run)
    {
        // The folder is captured now, so a later click uses this run even after another has
        // started.
        if (active == null) return;
        string jf = active.JobFolder;
        // Only "done" counts as finished; for any other status the click shows the run window with
        // the state read again from the folder.
        bool done = run.Status == "done";
        Toast(done ? "The run is finished" : "The run ended: " + run.Status, run.Line,
            done ? WinForms.ToolTipIcon.Info : WinForms.ToolTipIcon.Warning,
            () => { if (done) OpenPost(jf); else { ShowRunWindow(); runWindow.Update(RunState.Read(jf)); } });
    }

    /// <summary>A mesh job has ended: say so; a click opens the mesh step.</summary>
    private void NotifyMesh(string folder, RunState job) =>
        Toast(job.Status == "done" ? "The mesh is ready" : "Meshing ended: " + job.Status, job.Line,
            job.Status == "done" ? WinForms.ToolTipIcon.Info : WinForms.ToolTipIcon.Warning,
            () => OpenStep(3));
}
