/*
 * Drives the add-in's meshing, runs, results, measurements, reports and fan datasheet reading
 * through its commands, panes and test hooks, using job folders on disk that EngineTests.Engine
 * works through between steps. A test builds a part, writes a submitted run with Run where one is
 * needed, starts the add-in, then presses buttons and waits with Pump. A 50 ms WinForms timer
 * answers each modal dialog from the expected list and records its text in said. Any dialog that
 * is not expected is closed and collected, and Dispose fails the test if there were any.
 */
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Inventor;
using Microsoft.Web.WebView2.WinForms;
using Application = Inventor.Application;
using File = System.IO.File;
using Path = System.IO.Path;

namespace Calsavel.Tests;

/// <summary>Jobs 7 to 14 (mesh, run, monitor, check, view, measure, report, AI) through the
/// add-in's buttons, windows and hooks. A run stops at the licence gate; what lies behind the gate
/// starts from job folders the engine stand-in made.</summary>
public class RunJobsTests : IDisposable
{
    /// <summary>
    /// Kept so that Dispose can deactivate the add-in that Start launched.
    /// </summary>
    AddInServer? addIn;
    /// <summary>
    /// A WinForms timer ticks only while messages are pumped: in Pump's DoEvents, or in the loop of
    /// a modal dialog. That is how it answers a dialog while the test is blocked in the call that
    /// showed it.
    /// </summary>
    readonly System.Windows.Forms.Timer watch = new() { Interval = 50 };
    /// <summary>
    /// Pending answers. Each is matched once, by a dialog title that contains the given text. A
    /// null button means the dialog is closed.
    /// </summary>
    readonly List<(string title, string? button)> expected = new();
    /// <summary>
    /// The text of each answered dialog, keyed by the expected title. A later dialog under the same
    /// title replaces the earlier text.
    /// </summary>
    readonly Dictionary<string, string> said = new();
    readonly List<string> unexpected = new();

    /// <summary>Every window that waits for an answer is answered as the test expects it (its
    /// button pressed), or closed and noted as unexpected.</summary>
    public RunJobsTests()
    {
        watch.Tick += (_, _) =>
        {
            // A snapshot list, because clicking or closing a form changes OpenForms during the
            // loop.
            foreach (var f in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.Modal).ToList())
            {
                // With no match, FirstOrDefault on value tuples gives a default whose title is
                // null, which is what the next line checks.
                var e = expected.FirstOrDefault(x => f.Text.Contains(x.title));
                string text = string.Join(" | ", PostWindow.TextsOf(f));
                if (e.title == null) { unexpected.Add(text); f.Close(); continue; }
                // Removed, so one expectation answers only one dialog. A second dialog with that
                // title counts as unexpected unless it is expected again.
                expected.Remove(e);
                said[e.title] = text;
                var b = Controls(f).OfType<Button>().FirstOrDefault(x => x.Text == e.button);
                // If no button has the expected text, or the button is null, the form is closed
                // instead.
                if (b != null) b.PerformClick(); else f.Close();
            }
        };
        watch.Start();
    }

    public void Dispose()
    {
        // The timer goes first so that no tick answers forms while they are disposed. Deactivation
        // and disposal run before the unexpected-dialog assert, so clean-up happens even when the
        // test fails.
        watch.Dispose();
        addIn?.Deactivate();
        foreach (var f in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
        Assert.Empty(unexpected);
    }

    /// <summary>The dialog titled so is answered with that button; what it said is kept.</summary>
    void Expect(string title, string? button = null) => expected.Add((title, button));

    (Application app, AddInServer.Api api) Start(PartDocument doc)
    {
        // Start also returns the add-in, which is kept in addIn for Dispose.
        var (app, a, api) = AddInTests.Start(doc);
        addIn = a;
        return (app, api);
    }

    /// <summary>A saved duct with a study.</summary>
    static PartDocument Duct()
    {
        // A study named Duct is made active. The part is saved under a random six-character name,
        // so tests never share a file.
        var doc = Sandbox.Duct(Sandbox.App());
        Studies.SetActive(doc, Studies.Create(doc, "Duct", "").Id);
        doc.SaveAs(Path.Combine(Sandbox.Root, Guid.NewGuid().ToString("N").Substring(0, 6) + " duct.ipt"), false);
        return doc;
    }

    /// <summary>Runs the messages of the add-in's windows and timers until it holds (20 s at most).</summary>
    static void Pump(Func<bool> until)
    {
        // Wall-clock deadline. The final assert fails with a message if the condition never held.
        var end = DateTime.Now.AddSeconds(20);
        while (!until() && DateTime.Now < end) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(20); }
        Assert.True(until(), "waited 20 s in vain");
    }

    /// <summary>A run of the part as Job.Submit leaves it behind the licence gate: its job folder
    /// (the mesh job's geometry, job.json as a queued run on that mesh or meshing its own), its run
    /// folder with run.json, and the run on the study.</summary>
    static string Run(PartDocument doc, string mesh, bool ownMesh = false)
    {
        var st = Studies.Active(doc);
        // The run number is taken before AddRun, so two Run calls on one part get consecutive
        // numbers.
        int n = Studies.NextRunNumber(doc);
        // The job folder is named "<part> · <study> · run <n> <timestamp>" in the sandbox jobs
        // folder.
        string run = Path.Combine(Sandbox.Jobs, $"{Studies.PartName(doc)} · {st.Name} · run {n} {DateTime.Now:yyyy-MM-dd HHmm}");
        string runFolder = Studies.RunFolderFor(doc, st, n, "Draft", false);
        Directory.CreateDirectory(Path.Combine(run, "geom"));
        // Only the mesh job's geometry is copied. Its job.json is rewritten as a queued Draft run
        // that carries the run number and run folder.
        foreach (var f in Directory.GetFiles(Path.Combine(mesh, "geom"))) File.Copy(f, f.Replace(mesh, run));
        var job = JsonNode.Parse(File.ReadAllText(Path.Combine(mesh, "job.json")))!;
        job["mode"] = "run"; job["status"] = "queued"; job["runNumber"] = n; job["run_folder"] = runFolder;
        // With ownMesh the mesh_job is null, so the run makes its own mesh, as the pause tests
        // show with "Paused · the mesh is made". Otherwise the run names the mesh job's folder.
        job["mesh_job"] = ownMesh ? null : Path.GetFileName(mesh);
        File.WriteAllText(Path.Combine(run, "job.json"), job.ToJsonString());
        Directory.CreateDirectory(runFolder);
        // run.json in the run folder records the study, run number, fineness and job folder.
        File.WriteAllText(Path.Combine(runFolder, "run.json"), new JsonObject { ["study"] = st.Name, ["runNumber"] = n, ["fineness"] = "Draft", ["jobFolder"] = run }.ToJsonString());
        Studies.AddRun(doc, new RunInfo { JobFolder = run, RunFolder = runFolder, Submitted = DateTime.UtcNow.ToString("u"),
            GeometryHash = Steps.Hash(doc), PartHash = Steps.PartHash(doc), Level = "Draft" });
        return run;
    }

    /// <summary>A meshed duct with a finished run on it, the add-in started, the AI reports setting as
    /// given and delivered reports not opened (that goes through the Windows shell).</summary>
    (PartDocument doc, string run, Application app, AddInServer.Api api) Finished(string aiReports = "no")
    {
        // The engine finishes the run before the add-in starts, so the add-in first sees it as
        // already done.
        var (doc, mesh) = EngineTests.Meshed();
        string run = Run(doc, mesh);
        EngineTests.Engine();
        var s = UserSettings.Load(); s.AiReports = aiReports; s.OpenReports = false; s.Save();
        var (app, api) = Start(doc);
        return (doc, run, app, api);
    }

    static JsonNode Json(string file) => JsonNode.Parse(File.ReadAllText(file))!;
    /// <summary>
    /// Yields each control before its descendants, walking the whole tree.
    /// </summary>
    static IEnumerable<Control> Controls(Control c) => c.Controls.Cast<Control>().SelectMany(k => Controls(k).Prepend(k));
    /// <summary>
    /// Joins the texts of visible controls that are not panels and have text, using " | ".
    /// </summary>
    static string Shown(Control c) => string.Join(" | ", Controls(c).Where(k => k.Visible && k is not Panel && !string.IsNullOrWhiteSpace(k.Text)).Select(k => k.Text));
    static void Press(Control c, string button) => Controls(c).OfType<Button>().Single(b => b.Visible && b.Text == button).PerformClick();
    /// <summary>
    /// Calls the protected OnLinkClicked through reflection with the label's first link, raising
    /// LinkClicked as a user click would.
    /// </summary>
    static void Click(LinkLabel l) => typeof(LinkLabel).GetMethod("OnLinkClicked", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
        .Invoke(l, new object[] { new LinkLabelLinkClickedEventArgs(l.Links[0]) });
    /// <summary>
    /// Fails unless exactly one results window is open.
    /// </summary>
    static PostWindow Post() => System.Windows.Forms.Application.OpenForms.OfType<PostWindow>().Single();
    /// <summary>The run window's pane in the host.</summary>
    static Control RunPane(Application app) =>
        Control.FromHandle(new IntPtr(app.UserInterfaceManager.DockableWindows["Calsavel.RunStatus"].Children[0]));
    /// <summary>
    /// Counting job folders before and after an action shows whether anything was submitted.
    /// </summary>
    static int JobCount => Directory.GetDirectories(Sandbox.Jobs).Length;
    static string LastLog => File.ReadAllLines(Log.FilePath).Last();

    [Fact]
    public void Step4MeshesThePartAndShowsItsReport()
    {
        var doc = Duct();
        var (app, _) = Start(doc);
        app.CommandManager.ControlDefinitions["Calsavel.Step4"].Execute();
        var w = MeshWindow.Current!;
        Assert.StartsWith("settings · Standard", w.Dump());
        Assert.StartsWith("generating", w.Press("Generate mesh"));
        // Item1 of ReadMeshJob is the mesh job's folder.
        string job = Store.ReadMeshJob(doc).Item1;
        Assert.Equal("mesh", Json(Path.Combine(job, "job.json"))["mode"]!.GetValue<string>());
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(job, "geom"), "*.stl"));
        EngineTests.Engine();
        Pump(() => w.Stage == "ready");                       // the window's poll reads the job
        // The cell count is shown with thousands separators, as N0 formats it.
        long cells = Json(Path.Combine(job, "results", "mesh_report.json"))["cells"]!.GetValue<long>();
        Assert.Contains("Cells ⓘ | " + cells.ToString("N0"), w.Dump());
        // Showing the mesh on the part turns the button into Hide on part.
        Assert.Contains("Hide on part", w.Press("Show on part"));
        Assert.True(MeshView.IsShown(doc));
        w.Press("3D view…");
        Assert.Single(System.Windows.Forms.Application.OpenForms.OfType<MeshViewerWindow>());
    }

    [Fact]
    public void Step5StopsTheRunAtTheLicenceGate()
    {
        var doc = Duct();
        var (app, _) = Start(doc);
        int jobs = JobCount;
        string? dialog = null;
        // The run dialog is answered through its OnShown hook rather than the timer: the hook
        // keeps the dialog's text and presses its main button.
        RunDialog.OnShown = () => { dialog = string.Join(" | ", PostWindow.TextsOf(RunDialog.Test.Form)); RunDialog.Test.Button.PerformClick(); };
        // After the run dialog, the licence window is expected and closed.
        Expect("Licence", "Close");
        app.CommandManager.ControlDefinitions["Calsavel.Step5"].Execute();
        Assert.Contains("No licence on this PC", dialog);
        Assert.EndsWith("licence: Runs need a licence: start the free trial or enter a key.", LastLog);
        Pump(() => said.ContainsKey("Licence"));                          // the licence window says why
        Assert.Contains("Licence | Runs need a licence: start the free trial or enter a key.", said["Licence"]);
        // The gate stops the run before anything is recorded on the study or any job folder is
        // made.
        Assert.Empty(Studies.Runs(doc));
        Assert.Equal(jobs, JobCount);
    }

    [Fact]
    public void TheRunWindowFollowsARunAndItsButtonsSteerIt()
    {
        var (doc, mesh) = EngineTests.Meshed();
        var (app, api) = Start(doc);
        // The run makes its own mesh, so the engine can pause it after meshing.
        string run = Run(doc, mesh, ownMesh: true);
        EngineTests.Engine("--pause");                                    // the engine pauses the run once its mesh is made
        api.ShowRunWindow();
        var pane = RunPane(app);
        Assert.Contains("Paused · the mesh is made", Shown(pane));
        Press(pane, "Continue meshing");
        // Continue meshing leaves a "continue" marker in the job folder, and the next Engine call
        // goes on from it.
        Assert.True(File.Exists(Path.Combine(run, "continue")));
        EngineTests.Engine();
        Assert.StartsWith("done", api.RunStatus());
        Assert.Contains("Save and continue to post-processing ›", Shown(pane));
        // Discard asks for confirmation. Yes removes the run from the study and deletes its job
        // folder.
        Expect("discard results", "Yes");
        Press(pane, "Discard results");
        Assert.Empty(Studies.Runs(doc));
        Assert.False(Directory.Exists(run));
    }

    [Fact]
    public void TheEndOfARunIsToldWhileAnotherPartIsActive()
    {
        var (doc, mesh) = EngineTests.Meshed();
        var (app, api) = Start(doc);
        Run(doc, mesh);
        // This first call lets the add-in's tick note the run as live before another part is made
        // active.
        api.RunStatus();                                                  // the tick sees the run live
        Sandbox.Duct(app);                                                // another part, made active
        // Counts the "The run is finished" notices in the log.
        int Told() => File.ReadAllLines(Log.FilePath).Count(l => l.EndsWith("notice: The run is finished"));
        int told = Told();
        api.RunStatus();
        EngineTests.Engine();
        api.RunStatus();
        // Exactly one notice, even though RunStatus is called twice more while another part is
        // active.
        Assert.Equal(told + 1, Told());
    }

    [Fact]
    public void TheRunWindowShowsTheResultsOfARunWhoseBandsHoldOnlyThePressureDrop()
    {
        var (_, run, app, api) = Finished();
        string file = Path.Combine(run, "results", "summary.json");
        var sum = Json(file);
        // Leaves only a Δp band of 0.5 %, and the pane must still show the pressure drop graded
        // Good.
        sum["convergence"]!["precision"]!["bands_pct"] = new JsonObject { ["Δp"] = 0.5 };
        File.WriteAllText(file, sum.ToJsonString());
        api.ShowRunWindow();
        Assert.Contains("Pressure drop | " + Fmt.Sig4(sum["pressure_drop"]!["total_Pa"]!.GetValue<double>()) + " Pa | Good", Shown(RunPane(app)));
    }

    [Fact]
    public void AQualityLinkReachesTheGateAndStopsThere()
    {
        var (doc, run, app, _) = Finished();
        app.CommandManager.ControlDefinitions["Calsavel.Step6"].Execute();
        int jobs = JobCount;
        var page = Controls(Post()).OfType<WebView2>().Single(v => v.CoreWebView2?.Source?.EndsWith("Quality.html") == true);
        // Two dialogs in turn: the offer of a coarser run, then the licence window.
        Expect("check the mesh", "Run the coarser mesh");
        Expect("Licence", "Close");
        page.CoreWebView2.Navigate("calsavel://check_mesh");
        // The results window closes before the licence window appears.
        Pump(() => !PostWindow.IsOpen && said.ContainsKey("Licence"));
        Assert.Contains("Check the mesh with one coarser run", said["check the mesh"]);
        Assert.EndsWith("licence: Runs need a licence: start the free trial or enter a key.", LastLog);
        // Still only the finished run, and no new job folder.
        Assert.Single(Studies.Runs(doc));
        Assert.Equal(jobs, JobCount);
    }

    [Fact]
    public void Step6ShowsTheRunsResults()
    {
        var (doc, run, app, _) = Finished();
        app.CommandManager.ControlDefinitions["Calsavel.Step6"].Execute();
        var w = Post();
        var sum = Json(Path.Combine(run, "results", "summary.json"));
        // Opening the results collects summary.json from the job folder into the run folder beside
        // the part.
        Assert.True(File.Exists(Path.Combine(Studies.Runs(doc)[0].RunFolder, "summary.json")));   // collected beside the part
        string texts = string.Join(" | ", PostWindow.TextsOf(w));
        // Only the headline's text before its first " · " is looked for.
        Assert.Contains(sum["headline"]!.GetValue<string>().Split(new[] { " · " }, StringSplitOptions.None)[0], texts);
        Assert.Contains("Pressure drop | " + Fmt.Sig4(sum["pressure_drop"]!["total_Pa"]!.GetValue<double>()) + " Pa", texts);
        Assert.Contains(sum["convergence"]!["text"]!.GetValue<string>(), texts);
        var webs = Controls(w).OfType<WebView2>().Select(v => v.CoreWebView2).ToList();
        // One web view maps the virtual host data.calsavel to a folder that holds meta.json.
        Assert.Contains(webs, c => c?.HostFolders.TryGetValue("data.calsavel", out var d) == true && File.Exists(Path.Combine(d, "meta.json")));
        Click(Controls(w).OfType<LinkLabel>().Single(l => l.Text.StartsWith("Compare this run")));
        Assert.Single(System.Windows.Forms.Application.OpenForms.OfType<CompareWindow>());
    }

    [Fact]
    public void AParameterStudysResultsShowItsCasesAndTheBestOne()
    {
        var (doc, mesh) = EngineTests.Meshed();
        // Two runs on one mesh, later tagged as the two cases of one parameter study.
        string[] cases = { Run(doc, mesh), Run(doc, mesh) };
        var longer = Sandbox.Duct(Sandbox.App(), length: 40);                  // the part as the study rebuilds it at L = 400 mm
        // The second case's geometry is replaced by the longer duct's export.
        Directory.Delete(Path.Combine(cases[1], "geom"), true);
        Exporter.RunDuct(longer, Study.Analyse(longer), Path.Combine(cases[1], "geom"));
        for (int i = 0; i < 2; i++)
        {
            var job = Json(Path.Combine(cases[i], "job.json"));
            // Each case gets index i of 2, L of 200 or 400 mm and the aim dp:min. The table must
            // mark 200 as best and quote the aim's label.
            job["param"] = new JsonObject { ["id"] = "p1", ["index"] = i, ["count"] = 2, ["name"] = "L", ["unit"] = "mm", ["value"] = 200 * (i + 1),
                ["values"] = new JsonArray(200, 400), ["aim"] = "dp:min", ["aimLabel"] = "the lowest pressure drop", ["original"] = "200 mm" };
            File.WriteAllText(Path.Combine(cases[i], "job.json"), job.ToJsonString());
        }
        EngineTests.Engine();
        var s = UserSettings.Load(); s.AiReports = "no"; s.Save();
        var (app, _) = Start(doc);
        app.CommandManager.ControlDefinitions["Calsavel.Step6"].Execute();
        string table = PostWindow.ParamTest();
        Assert.Contains("Parameter study: L, 2 of 2 cases finished\nL [mm] | Δp ★ | Flow", table);
        Assert.Contains("\n200  ✓ best | ", table);
        Assert.Contains("\n400 | ", table);
        Assert.Contains("Best (the lowest pressure drop): L = 200 mm.", table);
    }

    [Fact]
    public void AMeasurementIsAnsweredShownAndSaved()
    {
        var (doc, run, app, _) = Finished();
        app.CommandManager.ControlDefinitions["Calsavel.Step6"].Execute();
        // "asklist" asks the engine for the list of patches. The next Engine call answers it, and
        // Pump waits until the window holds the list.
        Assert.Equal("asked", PostWindow.MeasureTest("asklist"));
        EngineTests.Engine();
        Pump(() => PostWindow.MeasureTest("list") != "no list");
        // The list has entries "name=…/inlet" separated by semicolons. The inlet's name is the
        // part before "=".
        string inlet = PostWindow.MeasureTest("list").Split(';').Select(x => x.Trim()).First(x => x.EndsWith("/inlet")).Split('=')[0];
        Assert.Equal("asked", PostWindow.MeasureTest("patch " + inlet));
        // The request for the inlet patch is a single folder under _measure holding request.json.
        Assert.Single(Directory.GetDirectories(Path.Combine(Sandbox.Jobs, "_measure")), d => File.Exists(Path.Combine(d, "request.json")));
        EngineTests.Engine();
        Pump(() => PostWindow.MeasureTest("").Contains("Measured in"));
        Assert.Contains("Through " + inlet + " | 8 l/s", PostWindow.MeasureTest(""));     // 4 × 4 cm at 5 m/s
        // The measurement is saved in "Calsavel measurements.json" in the folder above the run
        // folder, and in the job's results.
        Assert.Contains("Through " + inlet, File.ReadAllText(Path.Combine(Path.GetDirectoryName(Studies.Runs(doc)[0].RunFolder)!, "Calsavel measurements.json")));
        Assert.NotNull(Json(Path.Combine(run, "results", "measurements.json"))["items"]);
    }

    [Fact]
    public void AReportIsMadeAndDeliveredToDownloads()
    {
        // With "ask", Step6 offers AI post-processing. Pressing Use the AI stores "yes" in the
        // settings.
        var (doc, run, app, _) = Finished(aiReports: "ask");
        Expect("AI post-processing", "Use the AI");
        app.CommandManager.ControlDefinitions["Calsavel.Step6"].Execute();
        Assert.Equal("yes", UserSettings.Load().AiReports);
        Assert.Equal("submitted", PostWindow.TestSubmit("A short report for the team", "html,pdf"));
        // The submitted report has a single folder under the run's reports, and its request.json
        // marks AI as used.
        string dir = Directory.GetDirectories(Path.Combine(run, "reports")).Single();
        Assert.True(Json(Path.Combine(dir, "request.json"))["ai"]!.GetValue<bool>());
        EngineTests.Engine();
        Assert.Equal("done", Json(Path.Combine(dir, "status.json"))["status"]!.GetValue<string>());
        PostWindow.TestDump();                                // the window's poll delivers it
        // Delivered to the report folder as "<part> · Duct · …" in both formats. copied.txt in the
        // report folder marks the delivery.
        var delivered = Directory.GetFiles(UserSettings.Load().ReportDir, Studies.PartName(doc) + " · Duct · *");
        Assert.Equal(new[] { ".html", ".pdf" }, delivered.Select(Path.GetExtension).OrderBy(x => x));
        Assert.True(File.Exists(Path.Combine(dir, "copied.txt")));
    }

    [Fact]
    public void TheAiReviewsTheResultOnTheResultsPage()
    {
        var (doc, run, app, _) = Finished();
        app.CommandManager.ControlDefinitions["Calsavel.Step6"].Execute();
        // The checking line shows until the engine writes ai_review.json. Either verdict ends the
        // wait.
        Assert.Contains("Checking the result against Calsavel's reference runs…", PostWindow.TextsOf(Post()));
        EngineTests.Engine();
        Pump(() => PostWindow.TextsOf(Post()).Any(t => t.StartsWith("The result looks plausible") || t.StartsWith("Look at the points")));
        Assert.Contains("• Settled", PostWindow.TextsOf(Post()));
        Assert.True(File.Exists(Path.Combine(Studies.ResultsDir(Studies.Runs(doc)[0]), "ai_review.json")));
    }

    [Fact]
    public void AFanDatasheetIsReadIntoTheBoundaryWindowsFanCurve()
    {
        var (_, api) = Start(Duct());
        api.BndOpen();
        // Opens the fan editor for boundary 0 with a two-point curve written as "Q,Δp;Q,Δp".
        Assert.DoesNotContain("error", api.FanEditorShow(0, "0,100;0.01,0"));
        string sheet = Path.Combine(Sandbox.Root, "fan datasheet.txt");
        // A datasheet with a title line, a header and four rows. FanRead starts a read that the
        // Engine call completes.
        File.WriteAllText(sheet, "Fan 120 · static pressure\nQ [m³/h]   Δp [Pa]\n0   120\n180 100\n360 60\n540 0\n");
        Assert.Equal("reading", api.FanRead(sheet));
        EngineTests.Engine();
        Pump(() => !api.FanReadState().StartsWith("reading"));
        Assert.StartsWith("read 1 fan: fan datasheet", api.FanReadState());
        Assert.Contains("4 rows: 0 / 120 | 180 / 100 | 360 / 60 | 540 / 0", api.FanReadState());
    }

    // ---- the rules and branches the jobs rest on ----

    [Fact]
    public void CancelMeshingStopsTheJobAndTheWindowGoesBackToItsSettings()
    {
        var doc = Duct();
        var (app, api) = Start(doc);
        app.CommandManager.ControlDefinitions["Calsavel.Step4"].Execute();
        MeshWindow.Current!.Press("Generate mesh");
        string job = Store.ReadMeshJob(doc).Item1;
        // Cancel meshing leaves a cancel marker and clears the mesh job from the part. The engine
        // then marks the job cancelled.
        Assert.StartsWith("settings", MeshWindow.Current.Press("Cancel meshing"));
        Assert.True(File.Exists(Path.Combine(job, "cancel")));
        Assert.Null(Store.ReadMeshJob(doc).Item1);
        EngineTests.Engine();
        Assert.Equal("cancelled", RunState.Read(job).Status);
        api.RunStatus();                                      // the add-in's tick tidies the folder away
        Assert.False(Directory.Exists(job));
    }

    [Fact]
    public void Step5AsksForWhatIsMissingAndGatesASweepAsAWhole()
    {
        var doc = Duct();
        var (app, _) = Start(doc);
        // Clearing the roles of the z side face at 20 leaves the study without an outlet, so Step5
        // lists what is still to set.
        var outlet = Sandbox.Side(doc.ComponentDefinition.SurfaceBodies[1], 'z', 20);
        Roles.Clear(outlet);
        Expect("not ready to run", "Close");
        app.CommandManager.ControlDefinitions["Calsavel.Step5"].Execute();
        Assert.Contains("Not ready to run yet. Still to set:", said["not ready to run"]);

        Roles.Write(outlet, Role.Outlet, 0);
        // With the sweep ticked, the gate counts three runs as one request and records none of
        // them.
        RunDialog.OnShown = () => { RunDialog.TestSweep.Checked = true; RunDialog.Test.Button.PerformClick(); };
        Expect("Licence", "Close");
        app.CommandManager.ControlDefinitions["Calsavel.Step5"].Execute();
        Assert.EndsWith("licence: These 3 runs need a licence: start the free trial or enter a key.", LastLog);
        Pump(() => said.ContainsKey("Licence"));
        Assert.Empty(Studies.Runs(doc));
    }

    [Fact]
    public void TheRunWindowsStopAndCancelLeaveTheMarkersTheEngineHonours()
    {
        var (doc, mesh) = EngineTests.Meshed();
        var (app, api) = Start(doc);
        string paused = Run(doc, mesh, ownMesh: true);
        EngineTests.Engine("--pause");
        api.ShowRunWindow();
        var pane = RunPane(app);
        // Stopping while meshing warns that there will be no result. The engine then reports the
        // run as stopped at 0/10.
        Expect("stop simulation", "Stop");
        Press(pane, "Stop run");
        Assert.Contains("no result", said["stop simulation"]);
        Assert.Contains("Stopping: the mesh is not finished, so there will be no result.", Shown(pane));
        EngineTests.Engine();
        Assert.Equal("stopped / stopped 0/10 / Stopped during meshing · no result", api.RunStatusFor(paused));

        // A second run, queued on the existing mesh. The RunStatus call lets the pane take it up
        // before Cancel run is pressed.
        string queued = Run(doc, mesh);
        api.RunStatus();
        Expect("cancel simulation", "Cancel run");
        Press(pane, "Cancel run");
        // Until the engine acts on the cancel marker, the line reads Cancelling….
        Assert.Equal("Cancelling…", RunState.Read(queued).Line);
        EngineTests.Engine();
        Assert.Equal("cancelled", RunState.Read(queued).Status);
    }

    [Fact]
    public void RunStateReadsTheEnginesFilesAndTheMarkers()
    {
        // A job folder that does not exist reads as no simulation yet.
        Assert.Equal("No simulation yet. Run starts one.", RunState.Read(Path.Combine(Sandbox.Root, "no such job")).Line);
        // Writes a job folder with job.json, holding the status and why, plus an optional
        // progress.json and summary.json and empty marker files.
        string Job(string status, JsonObject? progress = null, JsonObject? summary = null, params string[] markers)
        {
            string dir = Path.Combine(Sandbox.Root, "state " + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(Path.Combine(dir, "results"));
            File.WriteAllText(Path.Combine(dir, "job.json"), new JsonObject { ["status"] = status, ["mode"] = "run", ["why"] = "the mesh could not be made" }.ToJsonString());
            if (progress != null) File.WriteAllText(Path.Combine(dir, "results", "progress.json"), progress.ToJsonString());
            if (summary != null) File.WriteAllText(Path.Combine(dir, "results", "summary.json"), summary.ToJsonString());
            foreach (var m in markers) File.WriteAllText(Path.Combine(dir, m), "");
            return dir;
        }
        // Progress at iteration it of 1000 with 60 s left, updated now unless a time is given. For
        // example, 400 reads as "400/1,000 it · ~60 s left".
        JsonObject Solving(int it, string? updated = null) => new() { ["phase"] = "solving", ["iteration"] = it, ["total"] = 1000, ["fraction"] = it / 1000.0, ["eta_s"] = 60, ["updated_utc"] = updated ?? DateTime.UtcNow.ToString("u") };

        Assert.Equal("Failed · the mesh could not be made", RunState.Read(Job("failed")).Line);
        Assert.Equal("Running · 400/1,000 it · ~60 s left", RunState.Read(Job("running", Solving(400))).Line);
        // A stop marker on a running job turns the line into Stopping.
        var stopping = RunState.Read(Job("running", Solving(400), null, "stop"));
        Assert.True(stopping.StopRequested);
        Assert.StartsWith("Stopping: the solver finishes its current step", stopping.Line);
        // Progress last updated five minutes ago counts as stale.
        var stale = RunState.Read(Job("running", Solving(400, DateTime.UtcNow.AddMinutes(-5).ToString("u"))));
        Assert.True(stale.ProgressStale);
        Assert.StartsWith("⚠ No news from the run for a few minutes", stale.Line);
        // A rough summary, graded not with an 8 % swing. A done job with both converged and stop
        // markers reads as stopped by the user at iteration 500.
        var rough = new JsonObject { ["convergence"] = new JsonObject { ["grade"] = "not", ["swing_pct"] = 8 } };
        var byYou = RunState.Read(Job("done", Solving(500), rough, "converged", "stop"));
        Assert.True(byYou.UserStopped);
        Assert.StartsWith("Done · stopped by you at iteration 500 · a rough result", byYou.Line);
        Assert.Equal("Stopped before solving · no result", RunState.Read(Job("stopped")).Line);
    }

    [Fact]
    public void QualityActionsStopShortOfTheGateWhenTheUserOrTheStudySaysSo()
    {
        var (doc, run, app, _) = Finished();
        app.CommandManager.ControlDefinitions["Calsavel.Step6"].Execute();
        // Not now leaves the results window open.
        Expect("run longer", "Not now");
        PostWindow.Act("run_longer", run);
        Assert.True(PostWindow.IsOpen);

        // Accepting the three verify runs closes the results window and reaches the gate.
        Expect("verify ×3", "Start the three runs");
        Expect("Licence", "Close");
        PostWindow.Act("verify", run);
        Assert.False(PostWindow.IsOpen);
        Pump(() => said.ContainsKey("Licence"));
        Assert.EndsWith("licence: These 3 runs need a licence: start the free trial or enter a key.", LastLog);

        // A transient study makes the mesh check refuse with its message alone, and the run count
        // stays at one.
        var sim = Store.ReadSim(doc) ?? new SimSettings(); sim.Transient = true; Store.WriteSim(doc, sim);
        Expect("check the mesh");
        PostWindow.Act("check_mesh", run);
        Assert.Contains("The mesh check is for steady runs", said["check the mesh"]);
        Assert.Single(Studies.Runs(doc));
    }

    [Fact]
    public void AReportQuestionIsAnsweredInTheWindowAndTheReportGoesOn()
    {
        var (doc, run, app, _) = Finished();
        app.CommandManager.ControlDefinitions["Calsavel.Step6"].Execute();
        // The third argument lets the engine ask a question. TestAnswer sends the reply, and the
        // next Engine call finishes the report with it.
        PostWindow.TestSubmit("For the customer", "html", "ask");
        EngineTests.Engine();
        Assert.Contains("Who is the report for: engineers or a customer?", PostWindow.TestDump());
        Assert.Equal("answered", PostWindow.TestAnswer("a customer"));
        EngineTests.Engine();
        string dir = Directory.GetDirectories(Path.Combine(run, "reports")).Single();
        Assert.Contains("Written for: a customer", Json(Path.Combine(dir, "report.json"))["lines"]!.ToJsonString());
    }
}
