using System;
using System.IO;
using System.Text.Json;

namespace Calsavel;

/// <summary>AI requests and answers through the _ai folder in the jobs folder.</summary>
public static class AiAssist
{
    static string Base => Path.Combine(Job.Root(), "_ai");

    /// <summary>Whether the user allows AI help.</summary>
    public static bool Allowed() => UserSettings.Load().AiHelp != "no";

    /// <summary>Send a request through the jobs folder; returns the request's folder.</summary>
    public static string Send(object request, string? file = null) => Send(request, file, "_ai");

    /// <summary>As <see cref="Send"/> but in a specific folder (e.g. "_helpai").</summary>
    public static string Send(object request, string? file, string folder)
    {
        // The folder name is a sortable UTC time stamp plus six hex characters from a new GUID.
        // Two requests sent in the same second therefore still get separate folders.
        var dir = Path.Combine(Job.Root(), folder, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(dir);
        if (file is not null) Disk.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        Licence.WriteSidecar(dir);
        // The request is written as request.tmp and then renamed. A watcher that waits for
        // request.json therefore never reads a half-written file. The attachment and licence
        // sidecar are written first, so they are already there when request.json appears.
        var tmp = Path.Combine(dir, "request.tmp");
        Disk.WriteAllText(tmp, JsonSerializer.Serialize(request, new JsonSerializerOptions { WriteIndented = true }));
        Disk.Move(tmp, Path.Combine(dir, "request.json"));
        return dir;
    }

    /// <summary>Where requests end up, for the status line.</summary>
    public static string Who()
    {
        var remote = Job.RemoteSolver();
        return remote is not null ? remote + " (through the shared jobs folder)" : "this PC";
    }

    /// <summary>Wait for response.json; calls back on the main thread. Returns a cancel action.</summary>
    public static Action Wait(string dir, Action<int> progress, Action<JsonElement> done, Action<string> failed, int timeoutS = 300)
    {
        // A Windows Forms timer ticks on the UI thread, so progress, done and failed all run
        // there. It polls every 500 ms.
        var t = new System.Windows.Forms.Timer { Interval = 500 };
        var t0 = DateTime.UtcNow;
        var warnedOff = false;
        t.Tick += (_, _) =>
        {
            var elapsed = (int)(DateTime.UtcNow - t0).TotalSeconds;
            var resp = Path.Combine(dir, "response.json");
            if (File.Exists(resp))
            {
                JsonElement r;
                // A response that does not parse yet is taken as still being written, and the next
                // tick tries again. Clone keeps the element usable after the parsed document is
                // gone.
                try { r = JsonDocument.Parse(File.ReadAllText(resp)).RootElement.Clone(); }
                catch { return; }          // still being written
                // The timer is stopped before the callbacks run, so no later tick reports a second
                // result. The folder is then removed.
                t.Stop(); t.Dispose();
                try { Directory.Delete(dir, true); } catch { }
                // A response without "status" counts as failed.
                if ((r.TryGetProperty("status", out var st) ? st.GetString() : "failed") == "done") done(r);
                else failed(r.TryGetProperty("error", out var er) ? er.GetString()! : "The AI gave no answer.");
                return;
            }
            // While nothing has picked it up and no watcher is alive, the answering PC is off.
            if (elapsed >= 20 && !warnedOff && !File.Exists(Path.Combine(dir, "taken")) && !RunState.Watcher().alive)
            {
                warnedOff = true;
                t.Stop(); t.Dispose();
                try { Directory.Delete(dir, true); } catch { }
                failed("The PC that answers is off or its Calsavel watcher is not running, so the AI cannot answer now.");
                return;
            }
            if (elapsed > timeoutS)
            {
                t.Stop(); t.Dispose();
                // On timeout the folder is kept and a "cancel" marker is written into it.
                try { Disk.WriteAllText(Path.Combine(dir, "cancel"), ""); } catch { }
                // Integer division: the default 300 s reads as 5 minutes, and 90 s as 1.
                failed($"No answer after {timeoutS / 60} minutes. Try again.");
                return;
            }
            progress(elapsed);
        };
        t.Start();
        // The cancel action swallows all errors, so calling it after the wait has already ended
        // does nothing harmful.
        return () => { try { t.Stop(); t.Dispose(); Directory.Delete(dir, true); } catch { } };
    }
}
