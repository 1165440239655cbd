// Stand-in for the solver engine and its job watcher: the real engine (meshing, solver, reports,
// AI review, measurements) runs behind a scheduled watcher that is not part of this project. This
// console program watches the jobs root (CALSAVEL_JOBS), keeps _watcher.json fresh, takes each
// queued job folder and answers it in the files and fields the add-in reads. Its numbers are
// worked out from job.json and the job's STL (simple physics, no CFD), never fixed values.
//
//   mono Engine.exe                 watch the jobs root, a pass every 0.5 s (--tick S to change)
//   mono Engine.exe --once          process what is queued until nothing more can move, then exit
//   options: --root DIR (instead of CALSAVEL_JOBS), --machine NAME, --pause (pause every run after
//            its mesh until a "continue" marker), --engine-json (write the install manifest and exit)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace Calsavel.Engine;

static class Program
{
    public static string Root = "";
    public static string Machine = Environment.MachineName;
    public static bool PauseAfterMesh;
    static string watcherState = "idle", watcherJob;

    static int Main(string[] args)
    {
        double tick = 0.5; bool once = false;
        for (int i = 0; i < args.Length; i++)
            switch (args[i])
            {
                case "--once": once = true; break;
                case "--tick": tick = double.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--root": Root = args[++i]; break;
                case "--machine": Machine = args[++i]; break;
                case "--pause": PauseAfterMesh = true; break;
                case "--engine-json": return WriteEngineJson();
                default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
            }
        if (Root == "") Root = Environment.GetEnvironmentVariable("CALSAVEL_JOBS") ?? "";
        if (Root == "") { Console.Error.WriteLine("set CALSAVEL_JOBS (or --root) to the jobs folder"); return 2; }
        Directory.CreateDirectory(Root);
        Log("engine stand-in on " + Machine + " watching " + Root + (once ? " (once)" : ""));
        while (true)
        {
            bool moved;
            try { moved = Pass(); }
            catch (Exception e) { Log("pass: " + e); moved = false; }
            Heartbeat();
            if (once && !moved) break;
            if (!once) Thread.Sleep(TimeSpan.FromSeconds(tick));
        }
        return 0;
    }

    /// <summary>One pass over the jobs root: cancels, one step of the active job, the quick
    /// requests, and a report step when no simulation is running. True when anything moved.</summary>
    static bool Pass()
    {
        bool moved = false;
        var jobs = new List<(string dir, string status, string order)>();
        foreach (var d in Directory.GetDirectories(Root))
        {
            var j = Json.Read(Path.Combine(d, "job.json"));
            if (j == null) continue;
            string st = Json.Str(j, "status") ?? "";
            if (st == "queued" && File.Exists(Path.Combine(d, "cancel")))
            { Jobs.SetStatus(d, "cancelled", null); Log("cancelled " + Path.GetFileName(d)); moved = true; continue; }
            if (st == "queued" || st == "running")
                jobs.Add((d, st, (Json.Str(j, "created_utc") ?? "") + Path.GetFileName(d)));
        }
        // The queue: a run already going first, then the queued ones in the order they were sent.
        var head = jobs.OrderBy(x => x.status == "running" ? 0 : 1).ThenBy(x => x.order, StringComparer.Ordinal).FirstOrDefault();
        if (head.dir != null)
        {
            watcherJob = Path.GetFileName(head.dir);
            try
            {
                var (did, state) = Jobs.Step(head.dir);
                moved |= did;
                watcherState = state;
            }
            catch (Exception e)
            {
                Log("job " + watcherJob + " failed: " + e);
                Jobs.Fail(head.dir, "the engine stopped on an error: " + e.Message, e.GetType().Name + ": " + e.Message,
                    "send the run's folder to support");
                moved = true;
            }
            Heartbeat();
        }
        else { watcherState = "idle"; watcherJob = null; }
        moved |= Requests.Quick(Path.Combine(Root, "_measure"), Requests.Measure);
        moved |= Requests.Quick(Path.Combine(Root, "_ai"), Requests.Ai);
        // Reports are made between simulations.
        if (!jobs.Any(x => x.status == "running" || x.status == "queued"))
            foreach (var d in Directory.GetDirectories(Root))
                if (Directory.Exists(Path.Combine(d, "reports")))
                    foreach (var r in Directory.GetDirectories(Path.Combine(d, "reports")).OrderBy(x => x, StringComparer.Ordinal))
                        if (Reports.Step(d, r)) { moved = true; watcherState = "reports: " + Path.GetFileName(r); }
        return moved;
    }

    static void Heartbeat() =>
        Json.Write(Path.Combine(Root, "_watcher.json"), new Dictionary<string, object>
        {
            ["machine"] = Machine, ["state"] = watcherState, ["job"] = watcherJob,
            ["updated_utc"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            ["engine"] = "Calsavel engine stand-in", ["pid"] = System.Diagnostics.Process.GetCurrentProcess().Id,
        });

    /// <summary>The installer's manifest (engine.json under local app data) naming this program for
    /// each engine component, with a passed self-test: what EngineInfo reads.</summary>
    static int WriteEngineJson()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calsavel");
        Directory.CreateDirectory(dir);
        string me = typeof(Program).Assembly.Location;
        string path = Path.Combine(dir, "engine.json");
        Json.Write(path, new Dictionary<string, object>
        {
            ["openfoam"] = me, ["msmpi"] = me, ["paraview"] = me, ["python"] = me, ["standin"] = true,
            ["selftest"] = new Dictionary<string, object> { ["ok"] = true, ["utc"] = DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture) },
        });
        Console.WriteLine(path);
        return 0;
    }

    public static void Log(string s) => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss ", CultureInfo.InvariantCulture) + s);
}

/// <summary>JSON in and out: shared reads that tolerate a file being written, atomic writes.</summary>
static class Json
{
    static readonly JsonSerializerOptions Opt = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, Converters = { new Shortest() } };

    /// <summary>Doubles in their shortest round-trip form (0.005, not 0.0050000000000000001).</summary>
    sealed class Shortest : System.Text.Json.Serialization.JsonConverter<double>
    {
        public override double Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) => r.GetDouble();
        public override void Write(Utf8JsonWriter w, double v, JsonSerializerOptions o)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) { w.WriteNullValue(); return; }
            double a = Math.Abs(v);
            if (a == 0 || a > 1e-20 && a < 1e20) w.WriteNumberValue((decimal)v);
            else w.WriteRawValue(v.ToString("R", CultureInfo.InvariantCulture), skipInputValidation: true);
        }
    }

    public static JsonNode Read(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var r = new StreamReader(s);
            return JsonNode.Parse(r.ReadToEnd());
        }
        catch { return null; }
    }

    public static string Text(object o) => o is JsonNode n ? n.ToJsonString(Opt) : JsonSerializer.Serialize(o, Opt);

    public static void Write(string path, object o) => WriteText(path, Text(o));

    /// <summary>Written beside the file and moved over it, so a reader never sees half a file.</summary>
    public static void WriteText(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, text, new System.Text.UTF8Encoding(false));
        Move(tmp, path);
    }

    public static void WriteBytes(string path, byte[] b)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path + ".tmp", b);
        Move(path + ".tmp", path);
    }

    static void Move(string tmp, string path)
    {
        for (int k = 0; ; k++)
            try
            {
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
                return;
            }
            catch (IOException) when (k < 20) { Thread.Sleep(50); }
    }

    public static string Str(JsonNode n, string k)
    { try { return n?[k] is JsonValue v && v.TryGetValue(out string s) ? s : null; } catch { return null; } }

    public static double? Num(JsonNode n, string k)
    {
        try
        {
            if (n?[k] is not JsonValue v) return null;
            if (v.TryGetValue(out double d)) return d;
            if (v.TryGetValue(out long l)) return l;
            return null;
        }
        catch { return null; }
    }

    public static bool Bool(JsonNode n, string k)
    { try { return n?[k] is JsonValue v && v.TryGetValue(out bool b) && b; } catch { return false; } }

    public static double[] Vec(JsonNode n, string k)
    {
        try { return n?[k] is JsonArray a && a.Count == 3 ? a.Select(x => x.GetValue<double>()).ToArray() : null; }
        catch { return null; }
    }

    public static string Utc() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    /// <summary>A number for a JSON file: rounded to 6 significant digits, never NaN.</summary>
    public static double R(double v, int sig = 6)
    {
        if (double.IsNaN(v) || double.IsInfinity(v)) return 0;
        if (v == 0) return 0;
        double scale = Math.Pow(10, sig - 1 - Math.Floor(Math.Log10(Math.Abs(v))));
        return scale > 1e15 ? v : Math.Round(v * scale) / scale;
    }
}
