/*
 * Reports whether the simulation engine is ready on this PC, offers a repair, and packs support
 * files into a zip. Line reads engine.json from the per-user Calsavel folder, checks that every
 * path it lists still exists, folds in the optional self-test result, and returns one line of UI
 * text with an overall flag. Repair finds the installer script and starts it in its own PowerShell
 * window. SupportBundle calls Line for its engine summary and zips PC details, add-in and engine
 * logs, and the chosen job's files.
 */
using System.IO.Compression;
using System.Text.Json;

namespace Calsavel;

// "Will it run on this PC?" answered before the first job fails: reads the engine manifest the
// installer writes (engine.json) and says what is there.
public static class EngineInfo
{
    /// <summary>
    /// Per-user folder that holds engine.json, the engine logs, the installer copy and the solver
    /// run folders.
    /// </summary>
    private static string Local => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                "Calsavel");
    public static string JsonPath => Path.Combine(Local, "engine.json");

    // (line of UI text, everything-in-order flag)
    public static (string line, bool ok) Line()
    {
        try
        {
            // With no manifest, the engine still counts as ready when Job.RemoteSolver() returns a
            // solver, because jobs then run on that PC.
            if (!File.Exists(JsonPath))
                return Job.RemoteSolver() != null
                    ? ("on the solver PC (this PC sends its jobs there)", true)
                    : ("not installed on this PC: Install… sets it up (about 15 minutes, ~2 GB)", false);
            using var doc = JsonDocument.Parse(File.ReadAllText(JsonPath));
            var r = doc.RootElement;
            // S gives null for a missing or non-string property; has also needs the path to exist
            // on disk, so a manifest naming a deleted folder reports that part as missing.
            string? S(string n) => r.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.String
                ? p.GetString() : null;
            bool has(string n) { var p = S(n); return p != null && (File.Exists(p) || Directory.Exists(p)); }
            var parts = new[] { ("OpenFOAM v2606", has("openfoam")), ("Microsoft MPI", has("msmpi")),
                                ("ParaView", has("paraview")), ("Python", has("python")) };
            var missing = parts.Where(p => !p.Item2).Select(p => p.Item1).ToList();
            var st = "";
            // The self-test block is optional: without it, st stays empty and only the four parts
            // decide. A missing or unparseable utc just drops the date.
            if (r.TryGetProperty("selftest", out var se) && se.ValueKind == JsonValueKind.Object)
            {
                var ok = se.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
                var when = se.TryGetProperty("utc", out var u) && DateTime.TryParse(u.GetString(), out var d)
                    ? d.ToLocalTime().ToString("d MMM") : "";
                st = ok ? " · self-test passed " + when : " · self-test FAILED " + when + ": Repair…";
                // Example: all four parts found but ok is false, so the result is ("missing: a
                // working self-test. Repair… puts it right", false), and the self-test suffix in
                // st is not shown.
                if (!ok) missing.Add("a working self-test");
            }
            return missing.Count == 0
                ? (string.Join(" · ", parts.Select(p => p.Item1)) + st, true)
                : ("missing: " + string.Join(", ", missing) + ". Repair… puts it right", false);
        }
        catch (Exception e) { return ("could not be read: " + e.Message, false); }
    }
    /// <summary>
    /// Candidates are tried in order and the first existing one wins; GetFullPath collapses the
    /// ".." so callers get a clean path.
    /// </summary>
    public static string? Installer()       // find install_engine.ps1 wherever this install can
    {
        var dir = Path.GetDirectoryName(typeof(EngineInfo).Assembly.Location) ?? "";
        foreach (var f in new[] {
                     Path.Combine(Local, "pipeline", "install_engine.ps1"),     // the on-PC copy of a sent install
                     Path.Combine(dir, "pipeline", "install_engine.ps1"),       // this release's install folder
                     Path.Combine(dir, "..", "pipeline", "install_engine.ps1"), // running from the release/ folder
                     @"C:\Users\devuser\CFD\pipeline\install_engine.ps1" })     // standing dev PC
            if (File.Exists(f)) return Path.GetFullPath(f);
        return null;
    }
    public static void Repair(IWin32Window owner)
    {
        var ps = Installer();
        if (ps == null) { Ui.Notice("note", "The engine installer (install_engine.ps1) is not on this PC. Unpack the CalsavelCFD zip again; it is in its pipeline folder.", true, owner); return; }
        try
        {
            // UseShellExecute opens a separate console, and -NoExit keeps it open after the script
            // ends; this method does not wait for the installer.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "powershell.exe", "-NoProfile -ExecutionPolicy Bypass -NoExit -File \"" + ps + "\" -Repair")
            { UseShellExecute = true });
        }
        catch (Exception e) { Ui.Notice("note", "The installer did not start: " + e.Message, true, owner); }
    }

    // For "Send it to Calsavel": one zip with what the add-in knows (version, engine summary,
    // the job folder's state and logs, files under 30 MB only), chosen and sent by the user.
    // Returns the zip path.
    public static string SupportBundle(string? jobFolder)
    {
        var zip = Path.Combine(Directory.CreateDirectory(Ui.Downloads).FullName, $"Calsavel support {DateTime.Now:yyyy-MM-dd HH.mm}.zip");
        using var z = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create);
        void Add(string? path, string name)
        {
            // Files that are null, absent or 30,000,000 bytes or larger are skipped, and any error
            // is swallowed, so one locked log cannot stop the bundle.
            try { if (path != null && File.Exists(path) && new FileInfo(path).Length < 30_000_000) z.CreateEntryFromFile(path, name); }
            catch { }
        }
        var info = $"CalsavelCFD {AddInServer.Ver}\nWindows {Environment.OSVersion.VersionString}\n" +
                   $"{Cpu.Describe}\nmemory {Cpu.RamGB:0.#} GB\nmachine {Environment.MachineName}\n" +
                   $"created {DateTime.UtcNow:u}\n" +
                   $"engine: {Line().line}\njob: {(jobFolder != null ? Path.GetFileName(jobFolder) : "none")}\n";
        // The writer is disposed before the next entry is added, because a zip in Create mode
        // allows only one open entry at a time.
        using (var w = new StreamWriter(z.CreateEntry("pc.txt").Open())) w.Write(info);
        Add(Log.FilePath, "addin.log");
        Add(Coming.WishPath, "wishes.json");
        foreach (var n in new[] { "engine.json", "install.log", "selftest.log", "watcher.log" })
            Add(Path.Combine(Local, n), "engine/" + n);
        if (jobFolder != null && Directory.Exists(jobFolder))
        {
            Add(Path.Combine(jobFolder, "job.json"), "job/job.json");
            foreach (var n in new[] { "run.log", "progress.json", "summary.json", "duct_report.json", "mesh_report.json", "quality.json" })
                Add(Path.Combine(jobFolder, "results", n), "job/" + n);
            // The solver working folder, in each of the two known places
            var name = "job_" + System.Text.RegularExpressions.Regex.Replace(Path.GetFileName(jobFolder), "[^A-Za-z0-9]+", "_").Trim('_');
            // Only the top-level log.* files of each existing working folder are added.
            foreach (var root in new[] { Path.Combine(Local, "run", name), Path.Combine(@"C:\Users\devuser\CFD\run", name) })
                if (Directory.Exists(root))
                    foreach (var f in Directory.GetFiles(root, "log.*")) Add(f, "solver/" + Path.GetFileName(f));
        }
        // The using on z closes the archive when the method exits, so the file is complete once
        // the caller has the path.
        return zip;
    }
}
