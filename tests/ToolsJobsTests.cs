/*
 * Drives the add-in's tool commands end to end, then checks the rules beneath them directly. Each
 * Job test starts the add-in on a sandbox duct and acts through a ribbon button, a browser node or
 * the automation object. It deactivates the add-in in finally. Windows the add-in opens are caught
 * by the SettingsDialog.OnShown hook, or by CloseWhenShown, whose timer polls the open forms while
 * Pump works off the UI thread's messages. Tests that change settings.json or the engine manifest
 * restore or delete them in finally.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Inventor;
using Application = Inventor.Application;

namespace Calsavel.Tests;

/// <summary>The tool jobs of the add-in (export, find, settings, licence, engine status and
/// automation) from its buttons, browser nodes and automation object, and the rules under them.</summary>
public class ToolsJobsTests
{
    /// <summary>The add-in started on the duct, whose set-up is its one study.</summary>
    static (Application app, PartDocument doc, AddInServer addIn, AddInServer.Api api) Started()
    {
        var app = Sandbox.App();
        var doc = Sandbox.Duct(app);
        var (_, addIn, api) = AddInTests.Start(doc);
        return (app, doc, addIn, api);
    }

    /// <summary>The messages of the UI thread worked off until the condition holds.</summary>
    static void Pump(Func<bool> until)
    {
        // The deadline is in UTC, so a change of local time cannot shorten or stretch the 30
        // seconds.
        var end = DateTime.UtcNow.AddSeconds(30);
        // DoEvents runs queued messages, including timer ticks and work posted back to the UI
        // thread; the short sleep keeps the loop from spinning.
        while (!until() && DateTime.UtcNow < end) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(10); }
        Assert.True(until(), "timed out");
    }

    /// <summary>Waits for the add-in's window of this title (it may be modal), reads its text and
    /// closes it with Cancel: the test's hand on a window that has no hook of its own.</summary>
    static Func<string?> CloseWhenShown(string title)
    {
        // got stays null until the window is seen, and that is what the caller's Pump waits on
        // through the returned function.
        string? got = null;
        // A WinForms timer ticks through the UI thread's messages, so it still fires inside a
        // modal window's own loop while the code that opened the window is blocked.
        var t = new System.Windows.Forms.Timer { Interval = 50 };
        t.Tick += (_, _) =>
        {
            // Only a visible form whose title is exactly "CalsavelCFD: " plus the title counts;
            // until one shows, each tick returns at once.
            if (System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == "CalsavelCFD: " + title) is not { } f) return;
            t.Stop();
            got = Texts(f);
            f.DialogResult = DialogResult.Cancel;
            f.Close();
        };
        t.Start();
        return () => got;
    }

    static string Texts(Control c) => c.Text + "\n" + string.Join("\n", c.Controls.Cast<Control>().Select(Texts));

    /// <summary>
    /// Depth-first search for the first control of type T that passes match; the result is null
    /// when none does, despite the ! on it.
    /// </summary>
    static T Find<T>(Control c, Func<T, bool> match) where T : Control =>
        c is T t && match(t) ? t : c.Controls.Cast<Control>().Select(k => Find(k, match)).FirstOrDefault(x => x != null)!;

    /// <summary>The sandbox's settings.json (the sandbox is made first, so never the machine's own).</summary>
    static string SettingsFile { get { _ = Sandbox.Root; return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Calsavel", "settings.json"); } }

    // ---- one test a job ----

    [Fact]
    public void Job15_ExportWritesTheStlAndTheTwoJsonFilesOfTheStudy()
    {
        var (_, doc, addIn, api) = Started();
        try
        {
            string dir = System.IO.Path.Combine(Sandbox.Root, "export");
            // ExportTo answers "OK " plus the folder on success; the BLOCKED answer is checked in
            // Job21.
            Assert.Equal("OK " + dir, api.ExportTo(dir));
            Assert.StartsWith("solid ", System.IO.File.ReadAllText(System.IO.Path.Combine(dir, "Air.stl")));
            var air = JsonNode.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(dir, "geometry.json")))!["bodies"]!["Air"]!;
            Assert.Equal("fluid", (string)air["role"]!);
            // A box has six faces of two triangles each, so 12.
            Assert.Equal(12, (int)air["triangles"]!);
            var study = JsonNode.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(dir, "study.json")))!;
            Assert.Equal("Air", (string)study["fluid"]!);
            Assert.Equal(new[] { "Inlet", "Outlet" }, study["wall_models"]!.AsArray().Select(w => (string)w!["role"]!).OrderBy(r => r));
        }
        finally { addIn.Deactivate(); }
    }

    [Fact]
    public void Job17_TheFindButtonOpensTheTutorAndItsAnswerRunsTheCommand()
    {
        var (app, doc, addIn, _) = Started();
        try
        {
            int n = Studies.All(doc).Count;
            var find = app.CommandManager.ControlDefinitions["Calsavel.Find"];
            find.Execute();
            Assert.StartsWith("shown", TutorBar.StateForTest());
            Assert.StartsWith("Copy this study", TutorBar.TypeForTest("duplicate the study"));
            Assert.Equal("ran Copy this study", TutorBar.ClickLinkForTest());
            Assert.Equal(n + 1, Studies.All(doc).Count);
            Assert.Equal(Studies.All(doc).Last().Id, Studies.ActiveId(doc));
            find.Execute();
            Assert.Equal("hidden", TutorBar.StateForTest());
        }
        finally { TutorBar.Current?.Hide(); addIn.Deactivate(); }
    }

    [Fact]
    public void Job18_TheSettingsButtonSavesWhatTheUserChoseAndTheUnitsFollowIt()
    {
        var (app, doc, addIn, _) = Started();
        // The file is kept so finally can write it back; the licence URL is kept to show that
        // saving from the dialog leaves fields not set here alone.
        string was = System.IO.File.ReadAllText(SettingsFile), licenceUrl = UserSettings.Load().LicenceUrl;
        try
        {
            Assert.False(Units.US(doc));
            // OnShown acts for the user: it picks US customary, clears the notify box and accepts
            // with OK.
            SettingsDialog.OnShown = f =>
            {
                Find<ComboBox>(f, c => c.Items.Contains("US customary")).SelectedItem = "US customary";
                Find<CheckBox>(f, c => c.Text.StartsWith("Notify me")).Checked = false;
                f.DialogResult = DialogResult.OK;
            };
            // Execute returns after the dialog has closed and saved, so Load below reads the new
            // choices.
            app.CommandManager.ControlDefinitions["Calsavel.Settings"].Execute();
            var us = UserSettings.Load();
            Assert.Equal(("us", false), (us.Units, us.Notifications));
            Assert.Equal(licenceUrl, us.LicenceUrl);                     // what was not touched stays
            Assert.True(Units.US(doc));
            Assert.Equal("Units: US customary (Settings)", Units.Why(doc));
        }
        finally { SettingsDialog.OnShown = null; System.IO.File.WriteAllText(SettingsFile, was); addIn.Deactivate(); }
    }

    [Fact]
    public void Job19_TheLicenceLineOpensTheLicenceWindowWithTheServersAnswerAndRunsStayBlocked()
    {
        // The licence URL is changed in settings.json below, so the file is kept so finally can
        // write it back.
        string was = System.IO.File.ReadAllText(SettingsFile);
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        using var server = Process.Start(new ProcessStartInfo("mono", $"\"{System.IO.Path.Combine(AppContext.BaseDirectory, "LicenceServer.exe")}\" {port}")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        server.StandardOutput.ReadLine();
        // The URL is saved before the add-in starts, so the add-in's licence calls in this test go
        // to this server.
        var s = UserSettings.Load(); s.LicenceUrl = $"http://127.0.0.1:{port}/"; s.Save();
        var (_, doc, addIn, api) = Started();
        try
        {
            // The server answers each POST to a path ending in activate with 403 and error
            // "refused"; the add-in turns that into "ERR refused:" followed by the server's
            // message.
            Assert.StartsWith("ERR refused: The licence server refused the activate", api.LicenceActivate("ABCD-1234"));
            Assert.Contains("[warn] No licence on this PC · the licence server said: The licence server refused the activate", api.BrowserDump());

            // A double-click on the browser's licence line opens the licence window.
            var pane = doc.BrowserPanes["Calsavel.Browser"];
            var line = pane.TopNode.BrowserNodes.Cast<BrowserNode>().Single(n => n.BrowserNodeDefinition.Label.StartsWith("No licence"));
            // The watcher is armed before the activation because the licence window may be modal
            // and hold up the next line until it closes.
            var window = CloseWhenShown("Licence");
            // Activating the node's definition through the pane events does what a double-click
            // does; the test expects true back.
            Assert.True(doc.BrowserPanes.BrowserPanesEvents.Activate(line.BrowserNodeDefinition));
            Pump(() => window() != null);
            Assert.Contains("the licence server said: The licence server refused the activate", window());
            Assert.Contains($"Licence server: http://127.0.0.1:{port}/", window());

            // Without a licence a run is blocked at the gate, and the licence window says why.
            var gate = CloseWhenShown("Licence");
            // The gate answers "blocked" with the reason and also opens the licence window, which
            // the second watcher catches.
            Assert.StartsWith("blocked · No licence on this PC", api.LicenceBeforeRun());
            Pump(() => gate() != null);
            Assert.Contains("Runs need a licence: start the free trial or enter a key.", gate());
        }
        finally { addIn.Deactivate(); try { server.Kill(); } catch { } System.IO.File.WriteAllText(SettingsFile, was); }
    }

    [Fact]
    public void Job20_TheEngineStatusShowsInSettingsAndAFailedJobsSupportLinkWritesTheZip()
    {
        var (app, _, addIn, api) = Started();
        // Downloads may be the machine's own folder, so its state is noted first, and finally
        // removes only what this test added.
        bool hadDownloads = Directory.Exists(Ui.Downloads);
        string[] zips = [];
        try
        {
            // With --engine-json the engine program prints the path of the manifest it writes, and
            // that must be the path EngineInfo reads.
            var p = Process.Start(new ProcessStartInfo("mono", $"\"{System.IO.Path.Combine(AppContext.BaseDirectory, "Engine.exe")}\" --engine-json")
                { UseShellExecute = false, RedirectStandardOutput = true })!;
            Assert.Equal(EngineInfo.JsonPath, p.StandardOutput.ReadToEnd().Trim());  // where the add-in reads it
            string? shown = null;
            SettingsDialog.OnShown = f => { shown = Texts(f); f.DialogResult = DialogResult.Cancel; };
            app.CommandManager.ControlDefinitions["Calsavel.Settings"].Execute();
            Assert.Contains("OpenFOAM v2606 · Microsoft MPI · ParaView · Python · self-test passed", shown);

            // A job the engine failed, shown in the run window, offers the support bundle.
            string job = System.IO.Path.Combine(Sandbox.Jobs, "no geometry");
            Directory.CreateDirectory(job);
            // A queued mesh job with no geometry, so the engine run below fails it.
            System.IO.File.WriteAllText(System.IO.Path.Combine(job, "job.json"), "{\"mode\": \"mesh\", \"status\": \"queued\"}");
            EngineTests.Engine();
            Assert.Contains("no geometry", api.SnapRunFor(job, System.IO.Path.Combine(Sandbox.Root, "failed.png")));
            // Children[0] holds a window handle; Control.FromHandle turns it back into the
            // WinForms control behind it.
            var ui = Control.FromHandle(new IntPtr(app.UserInterfaceManager.DockableWindows["Calsavel.RunStatus"].Children[0]));
            var link = Find<LinkLabel>(ui, k => k.Text.StartsWith("For support") && k.Visible);
            var before = hadDownloads ? Directory.GetFiles(Ui.Downloads) : [];
            // OnLinkClicked is protected, so it is invoked by reflection with the link's first
            // Link, as a click would raise it.
            typeof(LinkLabel).GetMethod("OnLinkClicked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .Invoke(link, [new LinkLabelLinkClickedEventArgs(link.Links[0])]);
            // Only zips that are new since the snapshot count, so older support bundles in
            // Downloads don't upset Single.
            zips = Directory.GetFiles(Ui.Downloads, "Calsavel support *.zip").Except(before).ToArray();
            using var z = ZipFile.OpenRead(Assert.Single(zips));
            // Log files are set aside; apart from them, the bundle holds exactly the engine
            // manifest, the job's two JSON files and pc.txt.
            Assert.Equal(new[] { "engine/engine.json", "job/job.json", "job/progress.json", "pc.txt" }, z.Entries.Select(e => e.FullName).Where(n => !n.EndsWith(".log")).OrderBy(n => n));
            using var pc = new StreamReader(z.GetEntry("pc.txt")!.Open());
            Assert.Contains("engine: OpenFOAM v2606", pc.ReadToEnd());
        }
        finally
        {
            SettingsDialog.OnShown = null;
            addIn.Deactivate();
            // The manifest is deleted so that later tests find the engine not installed.
            System.IO.File.Delete(EngineInfo.JsonPath);
            // Downloads is the machine's own under Mono (its home is read once, at start).
            foreach (var z in zips) System.IO.File.Delete(z);
            if (!hadDownloads && Directory.Exists(Ui.Downloads)) Directory.Delete(Ui.Downloads);
        }
    }

    [Fact]
    public void Job21_AutomationCallsDriveTheSameCodeAsTheClicksAndAnswerInText()
    {
        var (_, doc, addIn, api) = Started();
        try
        {
            // With the duct's inlet and outlet tagged, the check passes.
            Assert.StartsWith("OK\n", api.CheckReport());
            Assert.Equal(6, api.StepsReport().Split('\n').Length);
            Assert.StartsWith("4 Mesh: the cells", api.FinderSearch("refine the mesh"));
            Assert.Equal("clicked Calsavel.Find", api.Click("Calsavel.Find"));
            Assert.StartsWith("shown", api.TutorState());
            api.Click("Calsavel.Find");
            var outlet = Sandbox.Side(doc.ComponentDefinition.SurfaceBodies[1], 'z', 20);
            // The host's face collections count from 1, so the list index is raised by one.
            int i = doc.ComponentDefinition.SurfaceBodies[1].Faces.Cast<Face>().ToList().IndexOf(outlet) + 1;
            // Tagging the outlet face None takes the outlet away, so the check and the export
            // below are blocked and no folder is made.
            Assert.Equal("ok", api.TagByIndex("Air", i, "None", 0));
            Assert.StartsWith("BLOCKED\n", api.CheckReport());
            Assert.StartsWith("BLOCKED\n", api.ExportTo(System.IO.Path.Combine(Sandbox.Root, "not exported")));
            Assert.False(Directory.Exists(System.IO.Path.Combine(Sandbox.Root, "not exported")));
        }
        finally { TutorBar.Current?.Hide(); addIn.Deactivate(); }
    }

    // ---- the rules under them ----

    [Fact]
    public void FinderRanksWordStartsAndTitlesFirstAndNamesWhatIsNeverCovered()
    {
        var ran = new List<string>();
        // Each command's action records its title in ran.
        Finder.Cmd C(string title, string keys) => new(title, "", keys, () => ran.Add(title));
        // Finder.Commands is swapped for four fixed commands, so the ranking rests only on these
        // titles and keys; finally sets an empty list.
        Finder.Commands = () => [C("Mesh", "cells subinlet"), C("Inlet speed", "velocity"), C("Walls", "wall no-slip"), C("Outlet", "pressure inlet")];
        try
        {
            // "inlet" starts a word in the title "Inlet speed", starts a word in Outlet's keys,
            // and lies inside "subinlet" in Mesh's keys. Walls has no match, so it is left out.
            Assert.Equal(new[] { "Inlet speed", "Outlet", "Mesh" }, Finder.Search("How do I set the inlet?").Select(c => c.Title));
            Assert.Equal("Walls", Assert.Single(Finder.Search("walls")).Title);         // the plural is trimmed
            Assert.Empty(Finder.Search("how do I put it in my part?"));                 // stop words only
            Assert.Single(Finder.Search("inlet", max: 1));
            Assert.StartsWith("Not in Calsavel: free surfaces", Finder.Never("Boiling water in a tank"));
            Assert.Null(Finder.Never("inlet velocity"));
        }
        finally { Finder.Commands = () => []; }
    }

    [Fact]
    public void UserSettingsFallBackToTheirDefaultsOnABrokenFileAndKeepThemForWhatIsAbsent()
    {
        string was = System.IO.File.ReadAllText(SettingsFile);
        try
        {
            // A file that is not JSON and the JSON literal null must both give the defaults rather
            // than throw.
            foreach (var broken in new[] { "{ not json", "null" })
            {
                System.IO.File.WriteAllText(SettingsFile, broken);
                var d = UserSettings.Load();
                Assert.Equal(("follow", true, "ask", null as string), (d.Units, d.ResultsBesidePart, d.AiReports, d.LicenceUrl));
            }
            System.IO.File.WriteAllText(SettingsFile, "{\"Units\": \"inch\", \"ReportFolder\": \"/no/such/folder\"}");
            var s = UserSettings.Load();
            Assert.Equal(("inch", true), (s.Units, s.Notifications));
            Assert.Equal("follow", Units.Mode);                                        // an unknown unit follows the part
            Assert.Equal(Ui.Downloads, s.ReportDir);                                    // a folder gone falls back to Downloads
        }
        finally { System.IO.File.WriteAllText(SettingsFile, was); }
    }

    [Fact]
    public void ExportPutsEverySolidFaceInOneWallPatchAndLeavesExcludedBodiesOut()
    {
        var doc = Sandbox.Duct(Sandbox.App());
        // A 2 × 2 × 4 cm block inside the duct, from z = 8 to 12 cm, tagged as solid.
        var fin = Sandbox.Box(doc, "Fin", 1, 1, 8, 3, 3, 12);
        Store.WriteBody(fin, new BodyTag { Role = BodyRole.Solid });
        Roles.Write(Sandbox.Side(fin, 'z', 8), Role.Inlet, 3);                      // a role on a solid is not exported
        // The excluded body gets no STL and no geometry entry, only its name in study.json's
        // excluded list.
        Store.WriteBody(Sandbox.Box(doc, "Stand", 10, 10, 0, 12, 12, 2), new BodyTag { Role = BodyRole.Excluded });
        var st = Study.Analyse(doc);
        Assert.True(st.Ok, st.Report());
        string dir = System.IO.Path.Combine(Sandbox.Root, "export rules");
        Exporter.Run(doc, st, dir);

        var bodies = JsonNode.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(dir, "geometry.json")))!["bodies"]!.AsObject();
        Assert.Equal(new[] { "Air", "Fin" }, bodies.Select(b => b.Key).OrderBy(k => k));
        Assert.False(System.IO.File.Exists(System.IO.Path.Combine(dir, "Stand.stl")));
        var wall = bodies["Fin"]!["patches"]!.AsObject().Single();
        // All six faces of the fin land in its one wall patch, including the face tagged as inlet.
        Assert.Equal(("wall", 6), (wall.Key, (int)wall.Value!["faces"]!));
        Assert.Equal(4, (int)bodies["Air"]!["patches"]!["walls"]!["faces"]!);       // the untagged sides of the duct
        Assert.Equal(0.0016, (double)bodies["Air"]!["patches"]!.AsObject().Single(p => p.Key.StartsWith("inlet")).Value!["area_m2"]!, 4);
        var study = JsonNode.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(dir, "study.json")))!;
        Assert.DoesNotContain(study["wall_models"]!.AsArray(), w => (string)w!["body"]! == "Fin");
        Assert.Equal("Stand", (string)Assert.Single(study["excluded"]!.AsArray())!);
    }

    [Fact]
    public void AStudyWhoseFluidCalsavelBuildsIsExportedWithItsStudyFile()
    {
        var doc = Sandbox.NewPart(Sandbox.App());
        // A 20 × 1 × 20 cm plate and no fluid body; the "auto" study below builds the air around
        // it.
        Sandbox.Box(doc, "Plate", 0, 0, 0, 20, 1, 20);
        var (_, addIn, api) = AddInTests.Start(doc);
        try
        {
            Assert.EndsWith("· ExternalAuto", api.NewStudy11("Plate", "auto", null, null));
            string dir = System.IO.Path.Combine(Sandbox.Root, "export wind");
            Assert.Equal("OK " + dir, api.ExportTo(dir));
            var study = JsonNode.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(dir, "study.json")))!;
            // study.json then carries no fluid field, and the plate is its one solid.
            Assert.Null(study["fluid"]);
            Assert.Equal("Plate", (string)Assert.Single(study["solids"]!.AsArray())!);
        }
        finally { addIn.Deactivate(); }
    }

    [Fact]
    public void EngineLineSaysWhatIsMissingAFailedSelfTestAndAnUnreadableManifest()
    {
        _ = Sandbox.Root;
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(EngineInfo.JsonPath)!);
        string me = typeof(EngineInfo).Assembly.Location;
        try
        {
            Assert.Equal((false, true), (System.IO.File.Exists(EngineInfo.JsonPath), EngineInfo.Line().line.StartsWith("not installed on this PC")));
            // OpenFOAM and MPI point at the test assembly, a file that exists. ParaView's path is
            // gone, Python's entry is a number and the self-test says false, so those three are
            // named.
            System.IO.File.WriteAllText(EngineInfo.JsonPath, new JsonObject { ["openfoam"] = me, ["msmpi"] = me, ["paraview"] = "/gone/paraview", ["python"] = 3,
                ["selftest"] = new JsonObject { ["ok"] = false, ["utc"] = "2026-01-02T03:04:05Z" } }.ToJsonString());
            Assert.Equal(("missing: ParaView, Python, a working self-test. Repair… puts it right", false), EngineInfo.Line());
            // Broken JSON gives a "could not be read" line rather than an exception.
            System.IO.File.WriteAllText(EngineInfo.JsonPath, "{ half");
            var (line, ok) = EngineInfo.Line();
            Assert.False(ok);
            Assert.StartsWith("could not be read: ", line);
        }
        finally { System.IO.File.Delete(EngineInfo.JsonPath); }
    }
}
