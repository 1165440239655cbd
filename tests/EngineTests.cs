using System.Diagnostics;
using System.Text.Json.Nodes;
using Inventor;

namespace Calsavel.Tests;

/// <summary>Jobs the add-in writes, answered by the solver engine's stand-in and read back.</summary>
public class EngineTests
{
    /// <summary>The engine stand-in with options (--pause), run until nothing queued can move.</summary>
    internal static void Engine(string options = "")
    {
        var p = Process.Start(new ProcessStartInfo("mono", $"\"{System.IO.Path.Combine(AppContext.BaseDirectory, "Engine.exe")}\" --once --root \"{Sandbox.Jobs}\" {options}")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(120000), "engine stand-in did not finish");
        Assert.Equal(0, p.ExitCode);
    }

    /// <summary>A saved duct with a study, its mesh job submitted as the mesh step does and meshed.</summary>
    internal static (PartDocument doc, string meshJob) Meshed()
    {
        var app = Sandbox.App();
        var doc = Sandbox.Duct(app);
        Studies.SetActive(doc, Studies.Create(doc, "Duct", "").Id);
        doc.SaveAs(System.IO.Path.Combine(Sandbox.Root, Guid.NewGuid().ToString("N").Substring(0, 6) + " duct.ipt"), false);
        string job = Job.SubmitMesh(doc, Study.Analyse(doc), "Draft");
        Assert.Equal("queued", RunState.Read(job).Status);
        Engine();
        return (doc, job);
    }

    [Fact]
    public void AMeshJobFromTheAddInIsMeshedAndItsReportReadBack()
    {
        var (doc, job) = Meshed();
        Assert.Equal("done", RunState.Read(job).Status);
        var (folder, cells, status) = Steps.CurrentMesh(doc, "Draft");
        Assert.Equal((job, "ok"), (folder, status));
        Assert.True(cells > 0);
    }

    [Fact]
    public void ARunJobShowsProgressThenASummary()
    {
        var (_, mesh) = Meshed();
        // Behind the licence gate: the run's job folder is written here as the add-in would.
        string run = System.IO.Path.Combine(Sandbox.Jobs, "duct run 1");
        Directory.CreateDirectory(run);
        foreach (var d in Directory.GetDirectories(mesh, "*", SearchOption.AllDirectories)) Directory.CreateDirectory(d.Replace(mesh, run));
        foreach (var f in Directory.GetFiles(System.IO.Path.Combine(mesh, "geom"))) System.IO.File.Copy(f, f.Replace(mesh, run));
        var job = JsonNode.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(mesh, "job.json")))!;
        job["mode"] = "run"; job["status"] = "queued"; job["mesh_job"] = System.IO.Path.GetFileName(mesh);
        System.IO.File.WriteAllText(System.IO.Path.Combine(run, "job.json"), job.ToJsonString());
        Engine();
        var rs = RunState.Read(run);
        Assert.Equal("done", rs.Status);
        Assert.True(rs.Iteration > 0);
        var summary = JsonNode.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(run, "results", "summary.json")))!;
        Assert.True(summary["pressure_drop"]!["total_Pa"]!.GetValue<double>() > 0);
    }
}
