/*
 * Checks the licence gate against a separate process of the licence server, which refuses
 * everything. xUnit makes a new instance for each test. So each test starts its own server on a
 * free port, saves that address as the licence URL, and kills the server in Dispose.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Calsavel.Tests;

/// <summary>The licence gate against the licence server's stand-in, which refuses everything.</summary>
public class LicenceTests : IDisposable
{
    readonly Process server;

    public LicenceTests()
    {
        // Reading Sandbox.Root runs the sandbox's static constructor first, so the settings saved
        // below land in the sandbox's folders.
        _ = Sandbox.Root;
        SynchronizationContext.SetSynchronizationContext(null);   // no host window to open the licence window in
        // Port 0 lets the system pick a free port, which is released at once so the server can
        // bind it.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        server = Process.Start(new ProcessStartInfo("mono", $"\"{System.IO.Path.Combine(AppContext.BaseDirectory, "LicenceServer.exe")}\" {port}")
            { UseShellExecute = false, RedirectStandardOutput = true });
        // The server writes its first line only after its listener has started, so this read waits
        // until the server can answer.
        server.StandardOutput.ReadLine();          // listening
        var s = UserSettings.Load();
        s.LicenceUrl = $"http://127.0.0.1:{port}/";
        s.Save();
    }

    /// <summary>
    /// Kill may throw if the server has already ended; that is ignored.
    /// </summary>
    public void Dispose() { try { server.Kill(); } catch { } }

    [Fact]
    public void WithoutALicenceARunIsBlockedAndAMeshIsNot()
    {
        Licence.BeforeRun(false);
        Assert.Throws<Licence.Blocked>(() => Licence.BeforeRun(true));
        Assert.Throws<Licence.Blocked>(() => Licence.EnsureRuns(3));
        Assert.Equal(Licence.State.None, Licence.Now(out _));
        Assert.True(Licence.NeedsAttention());
    }

    [Fact]
    public void TheServerRefusesActivationAndTrialAndTheLineSaysSo()
    {
        var a = Licence.Activate("ABCD-1234").GetAwaiter().GetResult();
        Assert.False(a.Ok);
        Assert.Equal(403, a.Status);
        Assert.Contains("refused the activate", Licence.Line());
        Assert.False(Licence.TrialStart("me@example.com").GetAwaiter().GetResult().Ok);
        var v = Licence.TrialVerify("me@example.com", "123456").GetAwaiter().GetResult();
        Assert.False(v.Ok);
        Assert.Contains("refused the trial verify", Licence.Line());
        Assert.Equal(Licence.State.None, Licence.Now(out _));
    }

    [Fact]
    public void ATokenFileTheServerDoesNotConfirmOpensNothing()
    {
        string file = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calsavel", "licence.json");
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        System.IO.File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(new Licence.Token
            { Key = "HAND-MADE", Kind = "subscription", Until = DateTime.UtcNow.AddDays(30), Machine = Licence.Machine }));
        try { Assert.Throws<Licence.Blocked>(() => Licence.BeforeRun(true)); }
        finally { System.IO.File.Delete(file); }
    }
}
