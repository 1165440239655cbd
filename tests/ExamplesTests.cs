/*
 * Checks that each worked example opens correctly, either built from its sketches or fetched as a
 * packed zip from a local HTTP server. ExamplesFrom stores the examples address in user settings,
 * and Examples.Open reads it from there. Fresh removes whatever an earlier open left, so every
 * open does its work again. Pack makes a zip of a part that already holds a finished run, and
 * Serve hosts the folder of zips. The fetching tests set the address back to the sandbox folder in
 * finally blocks, so later tests build from sketches.
 */
using System.Net;
using System.Text.Json.Nodes;
using Inventor;
using Microsoft.Web.WebView2.WinForms;
using Path = System.IO.Path;
using File = System.IO.File;

namespace Calsavel.Tests;

/// <summary>Job 16: the examples built from their sketches, the packed ones fetched from the
/// examples address, and Explore's example link starting the guided tour.</summary>
public class ExamplesTests
{
    /// <summary>
    /// A sandbox folder that nothing here writes zips into, so an open pointed at it builds the
    /// example from its sketches.
    /// </summary>
    static string Empty => Path.Combine(Sandbox.Root, "examples");

    /// <summary>
    /// The settings are saved before any Examples.Open call, which reads them back. AI reports are
    /// switched off for every open.
    /// </summary>
    static void ExamplesFrom(string url)
    {
        var us = UserSettings.Load();
        us.ExamplesUrl = url;
        us.AiReports = "no";
        us.Save();
    }

    /// <summary>Takes away what an earlier open left, so the example is built or fetched again:
    /// its pack folder, and its part, study folder and stamp among the worked examples.</summary>
    static Examples.Example Fresh(string key)
    {
        var e = Examples.All.Single(x => x.Key == key);
        // The part's file name is the example's own File when set. Otherwise it is the name up to
        // its first parenthesis plus .ipt, so "Tee (water)" gives "Tee.ipt".
        string part = e.File ?? e.Name.Split('(')[0].Trim() + ".ipt";
        // Two folders: the pack folder named by the key, and the study folder beside the part,
        // named "<part name> · CalsavelCFD".
        foreach (var d in new[] { Path.Combine(Examples.Pack, key), Path.Combine(Examples.Folder, Path.GetFileNameWithoutExtension(part) + " · CalsavelCFD") })
            if (Directory.Exists(d)) Directory.Delete(d, true);
        // Also deletes the part file and the hidden ".<key>.from-pack" file in the examples
        // folder.
        foreach (var f in new[] { Path.Combine(Examples.Folder, part), Path.Combine(Examples.Folder, "." + key + ".from-pack") })
            if (File.Exists(f)) File.Delete(f);
        return e;
    }

    /// <summary>The packed example as it is published: the part built from its sketches, run by
    /// the engine stand-in (its run job made behind the licence gate, as EngineTests does), saved
    /// in the stand-in's format beside its study folder, zipped as &lt;key&gt;.zip into the folder.</summary>
    static void Pack(string key, string into)
    {
        var e = Fresh(key);
        // Building needs the empty address; otherwise an address left by an earlier test could
        // make this open fetch a zip.
        ExamplesFrom(Empty);
        var doc = Examples.Open(Sandbox.App(), key)!;
        string built = doc.FullFileName, stage = Path.Combine(Sandbox.Root, "stage-" + key);
        // The copy in the stage folder under the example's published file name becomes the only
        // copy once the built part is deleted. e.File! requires packed examples to name their
        // file.
        doc.SaveAs(Path.Combine(stage, e.File!), false);
        File.Delete(built);
        // Submits a mesh job, and the first EngineTests.Engine call carries it out.
        string mesh = Job.SubmitMesh(doc, Study.Analyse(doc), "Draft");
        EngineTests.Engine();
        string run = Path.Combine(Sandbox.Jobs, key + " run 1");
        // The run job folder repeats the mesh job's folder tree but copies only its geometry. Its
        // job.json becomes a queued run that names the mesh job's folder, so the second Engine
        // call solves on that mesh.
        foreach (var d in Directory.GetDirectories(mesh, "*", SearchOption.AllDirectories)) Directory.CreateDirectory(d.Replace(mesh, run));
        foreach (var f in Directory.GetFiles(Path.Combine(mesh, "geom"))) File.Copy(f, f.Replace(mesh, run));
        var job = JsonNode.Parse(File.ReadAllText(Path.Combine(mesh, "job.json")))!;
        job["mode"] = "run"; job["status"] = "queued"; job["mesh_job"] = Path.GetFileName(mesh);
        File.WriteAllText(Path.Combine(run, "job.json"), job.ToJsonString());
        EngineTests.Engine();
        // Records the run as run 1 of the active study at Draft level. The hashes tie it to the
        // part's geometry as it is now.
        var r = Studies.AddRun(doc, new RunInfo { JobFolder = run, RunFolder = Studies.RunFolderFor(doc, Studies.Active(doc), 1, "Draft", false),
            Level = "Draft", GeometryHash = Steps.Hash(doc), PartHash = Steps.PartHash(doc) });
        // CollectResults copies the results into the run folder beside the part inside the stage
        // folder. doc.Save then writes the run into the part before it is zipped.
        Assert.True(Studies.CollectResults(r));
        doc.Save();
        Directory.CreateDirectory(into);
        // The zip holds the stage folder's contents at its root: the part and its study folder.
        System.IO.Compression.ZipFile.CreateFromDirectory(stage, Path.Combine(into, key + ".zip"));
        // What was packed is not on the user's PC: the example's runs are found in its zip only.
        foreach (var d in new[] { run, mesh, stage }) Directory.Delete(d, true);
    }

    /// <summary>A folder served over HTTP on 127.0.0.1; every path asked for is listed in asked.</summary>
    static HttpListener Serve(string dir, List<string> asked, out string url)
    {
        // Port 0 lets the system pick a free port. The probe listener is stopped right away so
        // HttpListener can take that port.
        var free = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        free.Start();
        url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        var http = new HttpListener();
        http.Prefixes.Add(url);
        http.Start();
        // The server thread is a background thread. GetContext throws once the test's using
        // disposes the listener, and that exception ends the loop.
        new Thread(() =>
        {
            for (;;)
            {
                HttpListenerContext c;
                try { c = http.GetContext(); } catch { return; }
                // The request path is mapped onto the folder. A file that is not there gets a 404,
                // which the fetch test expects to lead to a build from sketches.
                string f = Path.Combine(dir, c.Request.Url.AbsolutePath.TrimStart('/'));
                // The list is shared with the test thread, so additions are made under its lock.
                lock (asked) asked.Add(c.Request.Url.AbsolutePath);
                if (File.Exists(f)) { var b = File.ReadAllBytes(f); c.Response.ContentLength64 = b.Length; c.Response.OutputStream.Write(b, 0, b.Length); }
                else c.Response.StatusCode = 404;
                c.Response.Close();
            }
        }) { IsBackground = true }.Start();
        return http;
    }

    /// <summary>
    /// bodies lists "Name:Role" pairs, sorted and joined by spaces. ports lists "Role speed [temp
    /// °C]", sorted and joined by " · ". An empty ports value marks an example with no inlets or
    /// outlets.
    /// </summary>
    [Theory]
    [InlineData("plate", "Plate:Solid", "")]
    [InlineData("silo", "Silo:Solid", "")]
    [InlineData("expansion", "Air:Fluid Pipe:Solid", "Inlet 10 · Outlet 0")]
    [InlineData("tee", "Water:Fluid", "Inlet 1 15 °C · Inlet 1.5 60 °C · Outlet 0")]
    [InlineData("elbow", "Water:Fluid", "Inlet 2 · Outlet 0")]
    public void AnExampleBuiltFromItsSketchesOpensWithItsBodiesAndTagsAndIsSaved(string key, string bodies, string ports)
    {
        Fresh(key);
        ExamplesFrom(Empty);
        var doc = Examples.Open(Sandbox.App(), key)!;
        // An example built from sketches does not count as solved.
        Assert.False(Examples.Solved(Examples.All.Single(x => x.Key == key)));
        Assert.True(File.Exists(doc.FullFileName));
        Assert.Equal(bodies, string.Join(" ", Study.Bodies(doc).Select(b => b.Name + ":" + Study.RoleOf(b)).OrderBy(s => s)));
        var st = Study.Analyse(doc);
        Assert.True(st.Ok, st.Report());
        // Speed keeps up to two decimals, so 1.5 stays 1.5 and 10 stays 10. A temperature is added
        // only when the port has one, as in "Inlet 1 15 °C".
        Assert.Equal(ports, string.Join(" · ", st.Ports.Select(p => $"{p.Role} {p.Speed:0.##}" + (p.TempC is double t ? $" {t:0} °C" : "")).OrderBy(s => s)));
        Assert.StartsWith("Example · ", Studies.Active(doc).Name);
        // Building the example also confirms its boundaries in the part's store.
        Assert.True(Store.Confirmed(doc, "boundaries"));
        // With no ports, the flow is expected to come from +X.
        if (st.Ports.Count == 0) Assert.Equal("+X", st.Flow.WindDir);
    }

    [Fact]
    public void APackedExampleIsFetchedFromTheExamplesAddressAndOpensWithItsStudyFolder()
    {
        // Each test uses its own zip folder, so the tour test's zip cannot be served here.
        string zips = Path.Combine(Sandbox.Root, "zips-fetch");
        Pack("tee", zips);
        // elbow is cleared but never packed, so the server has no zip for it.
        Fresh("elbow");
        var asked = new List<string>();
        // Disposing at the end of the test stops the listener, which ends the server thread.
        using var http = Serve(zips, asked, out var url);
        ExamplesFrom(url);
        try
        {
            var app = Sandbox.App();
            var tee = Examples.Open(app, "tee")!;
            // Proves the part came over HTTP, not from a local build.
            Assert.Contains("/tee.zip", asked);
            Assert.True(Examples.Solved(Examples.All.Single(x => x.Key == "tee")));
            // The fetched part lands in the examples folder under its published file name.
            Assert.Equal(Path.Combine(Examples.Folder, "Hot and cold water mixing in a tee.ipt"), tee.FullFileName);
            // Its run, found beside the part where the study folder was unpacked with it.
            var run = Assert.Single(Studies.Runs(tee));
            Assert.StartsWith(Examples.Folder, run.RunFolder);
            Assert.True(File.Exists(Path.Combine(Studies.ResultsDir(run), "summary.json")));
            // The unpacked tee keeps its three ports.
            Assert.Equal(3, Study.Analyse(tee).Ports.Count);

            // One the address does not have (404) is built from its sketches instead.
            var elbow = Examples.Open(app, "elbow")!;
            Assert.Contains("/elbow.zip", asked);
            Assert.False(Examples.Solved(Examples.All.Single(x => x.Key == "elbow")));
            Assert.Equal("Water", Assert.Single(Study.Bodies(elbow)).Name);
        }
        finally { ExamplesFrom(Empty); }
    }

    [Fact]
    public void ExploresExampleLinkOpensThePackedExampleAndTheTourRunsThroughItsStops()
    {
        string zips = Path.Combine(Sandbox.Root, "zips-tour");
        Pack("expansion", zips);
        using var http = Serve(zips, new List<string>(), out var url);
        ExamplesFrom(url);
        var (app, addIn, api) = AddInTests.Start();
        try
        {
            // ExploreOpen returns the rows of the Explore window, and the expansion row carries
            // its example link.
            Assert.Contains("Flow inside a part · ask 'How do I set up the flow inside a part?' · example expansion", api.ExploreOpen());
            var explore = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().Single(f => f.Text.EndsWith("Explore CalsavelCFD"));
            var page = Controls(explore).OfType<WebView2>().Single().CoreWebView2;
            // The link is looked for in the HTML file the page was loaded from.
            Assert.Contains("calsavel://example/expansion", File.ReadAllText(new Uri(page.Source).LocalPath));
            // The row's Example link, clicked.
            page.Navigate("calsavel://example/expansion");
            // DoEvents lets the add-in handle the navigation before the asserts. Handling it
            // closes Explore and starts the tour at stop 1 of 9.
            System.Windows.Forms.Application.DoEvents();
            Assert.True(explore.IsDisposed);
            Assert.StartsWith("Tour · Pipe with a sudden expansion · 1 of 9", api.TourState());

            var said = new List<string>();
            // For each stop from 2 to 9, records what is lit on the part, whether the boundary row
            // window is visible and whether a results window is visible. All eight lines are then
            // compared at once.
            for (int i = 2; i <= 9; i++)
            {
                Assert.StartsWith($"Tour · Pipe with a sudden expansion · {i} of 9", api.TourNext());
                said.Add($"{i}: lit {api.TourLit()} · row {BoundaryWindow.Current?.Visible == true} · post {System.Windows.Forms.Application.OpenForms.OfType<PostWindow>().Any(f => f.Visible)}");
            }
            Assert.Equal(new[]
            {
                "2: lit Air · row False · post False",
                "3: lit  · row True · post False",            // the inlet's row
                "4: lit  · row True · post False",            // the outlet's row
                "5: lit  · row False · post False",
                "6: lit  · row False · post True",            // ① on the run the example came with
                "7: lit  · row False · post True",
                "8: lit  · row False · post True",
                "9: lit  · row False · post True",
            }, said);
            var run = Studies.LastRun((PartDocument)app.ActiveDocument)!;
            // The tour script quotes the pressure drop of the run that came in the zip, formatted
            // with Fmt.Sig4.
            double dp = JsonNode.Parse(File.ReadAllText(Path.Combine(Studies.ResultsDir(run), "summary.json")))!["pressure_drop"]!["total_Pa"]!.GetValue<double>();
            Assert.Contains("the pressure drop " + Fmt.Sig4(dp) + " Pa", api.TourScript("expansion"));
            // The tour writes no lines about its stops, rows, results windows or lights into the
            // log.
            Assert.DoesNotMatch("tour (stop|row|post|light)", File.ReadAllText(Log.FilePath));
            Assert.Equal("ended", api.TourEnd());
            Assert.Equal("no tour", api.TourState());
        }
        finally
        {
            // Clean-up, so later tests start with no results windows, no tutor bar and no active
            // add-in.
            foreach (var f in System.Windows.Forms.Application.OpenForms.OfType<PostWindow>().ToList()) f.Close();
            TutorBar.Current?.Hide();
            addIn.Deactivate();
            ExamplesFrom(Empty);
        }
    }

    /// <summary>
    /// Walks depth-first: each child, then all of that child's descendants.
    /// </summary>
    static IEnumerable<System.Windows.Forms.Control> Controls(System.Windows.Forms.Control c) =>
        c.Controls.Cast<System.Windows.Forms.Control>().SelectMany(k => new[] { k }.Concat(Controls(k)));
}
