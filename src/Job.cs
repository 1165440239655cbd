using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Inventor;
using Microsoft.Win32;
using Environment = System.Environment;

namespace Calsavel;

public static class Job
{
    // seconds for one cell and one iteration, with the pace fitted on twelve cores
    private const double SecPerCellIter = 1.7170586039567003e-6;
    // extra time for a flow inside a part and for a flow around one
    private const double NativeInside = 1.05, NativeAround = 1.35;
    // the fewest cells a run is planned with
    public const long MinCells = 20_000;

    private static double SafeTemp(Study st)
    {
        // If the medium cannot be read, 20 °C is assumed.
        try { return Fluid(st).TempC; } catch { return 20.0; }
    }

    /// <summary>Where this PC is pointed at a shared folder (_watcher.json), the machine that actually
    /// runs the solver, or null to run here. The run still starts on this PC, which is where the part
    /// is open and where the results go back to; only the solving moves.</summary>
    public static string? RemoteSolver()
    {
        try
        {
            using var d = System.Text.Json.JsonDocument.Parse(
                System.IO.File.ReadAllText(System.IO.Path.Combine(Root(), "_watcher.json")));
            string? m = d.RootElement.GetProperty("machine").GetString();
            // When the named machine is this PC, the solve stays here. A missing file or "machine"
            // field also means here.
            return m == null || string.Equals(m, Environment.MachineName, StringComparison.OrdinalIgnoreCase) ? null : m;
        }
        catch { return null; }
    }

    /// <summary>The newest job: the one the project folder jumps to when it opens a part with nothing
    /// of its own yet, instead of the bare library.</summary>
    public static string? LastJobFolder()
    {
        try
        {
            return new DirectoryInfo(Root()).GetDirectories()
                .Where(d => System.IO.File.Exists(System.IO.Path.Combine(d.FullName, "job.json")))
                .OrderByDescending(d => d.LastWriteTimeUtc).FirstOrDefault()?.FullName;
        }
        catch { return null; }
    }

    public static string Root()
    {
        string? env = Environment.GetEnvironmentVariable("CALSAVEL_JOBS");
        if (!string.IsNullOrWhiteSpace(env)) return env!;
        // prefer the shared vault
        string shared = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Dropbox", "Brain Vault", "Brain", "Projects", "Calsavel", "jobs");
        // The shared folder is chosen once its parent exists, even before its own jobs folder
        // does.
        if (System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(shared)!)) return shared;
        string docs = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Calsavel", "jobs");
        try
        {
            // The Documents folder is used only if it already holds a job; otherwise the local app
            // data folder is.
            if (System.IO.Directory.Exists(docs) &&
                System.IO.Directory.EnumerateFiles(docs, "job.json", System.IO.SearchOption.AllDirectories).Any())
                return docs;
        }
        catch { }
        return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                      "Calsavel", "jobs");
    }

    /// <summary>The cell count at which a run stops fitting in memory: 70% of the machine's memory at
    /// about 2 GB a million cells, and never below 100 000.</summary>
    public static long MaxCells => Math.Max(100_000, (long)(0.7 * Cpu.RamGB / 2.0 * 1e6));

    /// <summary>The fineness steps the solid's wizard offers, from the draft a flow pattern works out
    /// on up to the fine mesh a boundary layer wants. The multiplier is on the base cell size.</summary>
    public static readonly (string Name, double Mult)[] Fineness =
    {
        ("Draft", 1.6), ("Standard", 1.0), ("Fine", 0.7) };

    /// <summary>The cells a level asks for, either one of the named ticks in Marks or a user's own
    /// count ("250k", "3M", "850000"): that is what the wizard's editable box takes, so a run can be
    /// planned for an exact cell budget instead of the nearest rung.</summary>
    public static long TargetCells(string level)
    {
        // A name that is not a tick gives the default tuple, whose 0 cells marks "not a named
        // level".
        long t = Marks.FirstOrDefault(m => m.Name == level).Cells;
        if (t == 0 && !string.IsNullOrEmpty(level))
        {
            string s = level.Trim().ToLowerInvariant();
            // Input is lowercased first, so "3M" and "3m" both mean 3e6. Parsing is invariant, so
            // "2.5M" gives 2 500 000 on any locale. "250k" gives 250 000.
            double scale = s.EndsWith("m") ? 1e6 : s.EndsWith("k") ? 1e3 : 1;
            if (double.TryParse(s.TrimEnd('k', 'm'), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double n))
                t = (long)(n * scale);
        }
        // A zero count, including a parse failure or "0", falls back to 500 000 cells.
        if (t == 0) t = 500_000;                     // nonsense in: the standard mesh out
        // MaxCells is at least 100 000, so the range always holds MinCells.
        return Math.Max(MinCells, Math.Min(MaxCells, t));
    }

    /// <summary>The level a cell count sits on, the named ticks first and the number otherwise, which
    /// is what you read from a finished run or a library entry.</summary>
    public static string LevelFor(long cells)
    {
        // A count within 8% of a tick takes its name: 530 000 reads as Standard.
        cells = Math.Max(Job.MinCells, Math.Min(MaxCells, cells));
        foreach (var (name, c) in Marks)
            if (Math.Abs(cells - c) <= 0.08 * c) return name;               // close to a tick, say the tick
        // 237 000 reads "240k" and 1 260 000 reads "1.3M".
        return cells < 1e6 ? (Math.Round(cells / 1e4) * 10).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "k"
                           : (Math.Round(cells / 1e5) / 10).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "M";
    }

    /// <summary>A level's own names carry its cell count ("Draft (~100 k cells)"), the part's records
    /// and the library say the number.</summary>
    public static string LevelText(string level)
    {
        long c = TargetCells(level);
        string n = c >= 1e6 ? "~" + Fmt.F(c / 1e6, "0.#") + " M cells" : "~" + Fmt.F(Math.Round(c / 1000.0), "0") + " k cells";
        return Marks.Any(m => m.Name == level) ? $"{level} ({n})" : n;
    }

    public static readonly (string Name, long Cells)[] Marks =
        { ("Draft", 100_000), ("Standard", 500_000), ("Fine", 2_000_000) };

    /// <summary>How long the flow takes to cross the longest side of the flow region, in seconds: the
    /// unit a transient is asked to run for. The speed is the slowest inlet; with no inlet picked yet,
    /// the speed the user set. One second when it cannot be worked out.</summary>
    public static double FlowPassS(Study st)
    {
        try
        {
            // the fluid body's extent, or the solids' where there is no fluid body
            double len = Box(st.Fluid != null ? new[] { st.Fluid } : st.Solids.ToArray()).size.Max();
            // The slowest inlet with positive speed is used. With none, the set inlet velocity is
            // used.
            double v = st.Inlets.Select(p => p.Speed).Where(s => s > 0).DefaultIfEmpty(st.InletVelocity).Min();
            // A 2 m side at 4 m/s takes 0.5 s. The speed is floored at 1e-6 m/s so it never
            // divides by zero.
            return len / Math.Max(1e-6, v);
        }
        catch { return 1.0; }
    }

    /// <summary>A simulation end time worth suggesting: long enough for a flow to cross the part about
    /// twenty times, which lets a flow settle and gives enough averaging for a force mean and a
    /// frequency.</summary>
    public static double SuggestedEndS(Study st) =>
        double.Parse((20.0 * FlowPassS(st)).ToString("G2", System.Globalization.CultureInfo.InvariantCulture),
                     System.Globalization.CultureInfo.InvariantCulture);   // two significant digits

    /// <summary>The cost and size of a run before it is started: total cells and the predicted wall
    /// time.</summary>
    public sealed class Estimate
    {
        public double CellM, Minutes, LikelyMinutes;
        public int Iterations;
        public int Level = 3;
        public string Fineness = "Standard";
        public double BgPerH = 5.0;
        public bool Transient, Quick;
        public long Cells, Target;
        /// <summary>
        /// 500 000 cells need 1.0 GB.
        /// </summary>
        public double MemGB => Cells / 1e6 * 2.0;   // ~2 GB per million cells, standard: the wall this run will hit
        public string TimeText(bool where = true)
        {
            string t = where ? " on " + (Job.RemoteSolver() != null ? "the solver PC" : "this PC") : "";
            // the usual stop is convergence, not the written iteration count, and a queued run that
            // is conditional names the run it waits for
            string wait = where && Job.RemoteSolver() == null && Job.Busy() is { } b
                ? " · it starts when " + b + " is done" : "";
            // The Likely line is shown only for a steady run whose likely time is under 85% of the
            // cap. Likely 40 min against 100 shows both; 90 against 100 shows the cap alone.
            return Transient || LikelyMinutes <= 0 || LikelyMinutes > 0.85 * Minutes
                ? Fmt.About(Minutes) + t + wait
                : $"likely {Fmt.About(LikelyMinutes)} (most runs stop when converged) · at most {Fmt.About(Minutes)}{t}{wait}";
        }
    }

    /// <summary>The cells, cell size, iterations and minutes of a run with these settings.</summary>
    public static Estimate Make(Study st, SimSettings sim,
                                string fineness = "Standard", bool quick = false)
    {
        // A quick run always uses Draft, whatever fineness was asked.
        if (quick) fineness = "Draft";              // a short run on the coarsest grid there is
        // the cell count is solved for: pick the cell target, then find the base cell size that
        // gives that many cells
        long target = TargetCells(fineness);
        // bisect the base size against the count in log space
        double ca = 0.02, cb = 50.0;                 // multipliers on the base size, fine to coarse
        // Bisection in log space: the cell count falls as the multiplier grows (about as 1/m³), so
        // a count above the target means the grid is still too fine and the fine end moves up. The
        // first probe is √(0.02·50) = 1.0. Sixty halvings of a 2500-fold range leave the bounds
        // equal to within double precision. A target beyond what the range can reach settles on
        // 0.02 or 50.
        for (int g = 0; g < 60; g++) { double m = Math.Sqrt(ca * cb); if (Raw(st, m).cells > target) ca = m; else cb = m; }
        double c = Math.Sqrt(ca * cb);               // geometric mean, after 60 halvings
        int iters = sim.Transient
            ? (int)Math.Ceiling((quick ? 0.1 : 1.0) * sim.EndTime / 0.005)
            : quick ? Math.Min(150, sim.Iterations) : sim.Iterations;
        var (n, cm) = Raw(st, c);
        if (sim.Transient && st.Type == FlowType.Internal)   // enough iterations for the flow to pass: ~1.5 passes
        {
            double vMax = 1.5 * st.Inlets.Select(p => p.Speed).DefaultIfEmpty(st.InletVelocity).Max();
            // This replaces the step-based count. EndTime 1 s, fastest inlet 2 m/s (vMax 3) and cm
            // 0.005 give ⌈1.5·3/0.005⌉ = 900 iterations.
            iters = (int)Math.Ceiling(1.5 * (quick ? 0.1 : 1.0) * sim.EndTime * vMax / Math.Max(1e-6, cm));
        }
        // heat makes each step dearer: conduction most, a heated flow or an inlet at another
        // temperature a little
        bool inlet = st.Type != FlowType.ExternalAuto &&
                     st.Inlets.Any(p => p.TempC.HasValue && Math.Abs(p.TempC.Value - SafeTemp(st)) > 1e-9);
        bool jointHeat = st.Flow?.HeatOn == true && st.Flow.Conduction;
        bool runHeats = st.Flow?.HeatOn == true || inlet;
        // With conduction the time goes up by 80%. A heated flow or a warmer or cooler inlet adds
        // 10%.
        double jointF = jointHeat ? 1.8 : runHeats ? 1.1 : 1.0;
        // the pace was fitted on twelve cores, so the time scales by the cores used (twelve on a
        // solver PC)
        double threadFit = 12.0 / Math.Max(1, Math.Min(12, RemoteSolver() != null ? 12 : UserSettings.Load().Cores));
        // Minutes per iteration. 500 000 cells × 1.717e-6 s = 0.86 s, or 0.0143 min, which becomes
        // 0.0193 min for a flow around a part.
        double minutes = n * SecPerCellIter / 60.0 *
                         (sim.Transient ? 1.45 : 1.0) *
                         (st.Type == FlowType.Internal ? NativeInside : NativeAround) *
                         jointF * threadFit;
        int likelyIt = sim.Transient | quick ? iters
                     : Math.Min(iters, jointHeat ? Math.Max(800, LikelyIterations(st.Type))
                                                     : LikelyIterations(st.Type));
        // BgPerH grows as the grid gets finer: multiplier 1 gives 5, and 0.5 gives 10.
        return new Estimate { CellM = cm, Cells = n, Iterations = iters,
            Minutes = minutes * iters, LikelyMinutes = minutes * likelyIt,
            Transient = sim.Transient, Fineness = fineness, Quick = quick,
            BgPerH = 5.0 / c, Target = target };         // how often to look at the background
    }

    /// <summary>Another simulation already in progress, or null.</summary>
    public static string? Busy()
    {
        try
        {
            var current = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Calsavel", "refs_case.json");
            // A refs_case.json in local app data means a run is in progress on this PC.
            if (System.IO.File.Exists(current)) return "the run now in progress";
            foreach (var d in System.IO.Directory.GetDirectories(Root()))
            {
                var j = System.IO.Path.Combine(d, "job.json");
                // A "running" status counts only in a job.json written within the last three days.
                if (System.IO.File.Exists(j) && System.IO.File.GetLastWriteTimeUtc(j) >= DateTime.UtcNow.AddDays(-3)
                    && System.IO.File.ReadAllText(j).Contains("\"status\": \"running\"")) return "the run now in progress";
            }
        }
        catch { }
        return null;
    }

    private static readonly Dictionary<FlowType, int> likelyItByType = new();

    /// <summary>The iterations a finished run reads in its own log, per kind of flow: the median
    /// of the ten most recent that auto-stopped, which is the number the Likely line is built on
    /// and moves as the cases do. Three hundred is the floor, and five hundred the answer with no
    /// runs yet.</summary>
    public static int LikelyIterations(FlowType t)
    {
        // The value is cached per flow type for the life of the process, so runs that finish later
        // in the same session leave it unchanged.
        if (likelyItByType.TryGetValue(t, out var v)) return v;
        var endAt = new List<(DateTime, int)>();
        try
        {
            foreach (var dir in System.IO.Directory.GetDirectories(Root()))
            {
                string sum = System.IO.Path.Combine(dir, "results", "summary.json");
                if (!System.IO.File.Exists(sum)) continue;
                try
                {
                    using var d = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(sum));
                    // Runs that hit their iteration cap are left out so they do not pull the
                    // median up.
                    if (!d.RootElement.TryGetProperty("auto_stop", out var a)) continue;   // the run reached its cap
                    if (!a.TryGetProperty("iteration", out var it)) continue;
                    using var j = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(
                        System.IO.Path.Combine(dir, "job.json")));
                    if ((j.RootElement.TryGetProperty("flow_type", out var ft) ? ft.GetString() : null)
                        != t.ToString()) continue;
                    endAt.Add((System.IO.File.GetLastWriteTimeUtc(sum), it.GetInt32()));
                }
                catch { }
            }
        }
        catch { }
        // The ten newest are chosen by when the summary was written, then sorted for the median.
        // With an even count the upper middle is taken: four runs give index 2.
        var recent = endAt.OrderByDescending(x => x.Item1).Take(10).Select(x => x.Item2).OrderBy(x => x).ToList();
        // For example, sorted counts 280, 310, 420 give 310. A lone run of 250 gives 300.
        int n = recent.Count == 0 ? 500 : Math.Max(300, recent[recent.Count / 2]);
        likelyItByType[t] = n;
        return n;
    }

    /// <summary>Cells and cell size for a multiplier on the base size: a free stream from the solids'
    /// extent, a duct from its fluid volume (or a share of the solids' box), and a boxed flow from the
    /// fluid box, the solid surface and the refinement zones.</summary>
    private static (long cells, double c) Raw(Study st, double c)
    {
        long n;
        if (st.Type == FlowType.ExternalAuto)
        {
            var (s, _) = Box(st.Solids);
            double larg = Math.Max(1e-6, s[2]), tall = Math.Max(s[0], s[1]);
            // The cell size follows s[2], floored at 1 µm so it is never zero.
            double cm = larg / 5.0 * c;          // a fifth of the side at the base
            // At multiplier 1, with no side taller than s[2], this is 1 510 000 cells. Multiplier
            // 2 gives about 188 750. A taller side raises the count in proportion.
            n = (long)(151e4 * Math.Max(1.0, tall / larg) / (c * c * c));
            return (n, cm);
        }
        if (st.Type == FlowType.Internal)
        {
            // the hydraulic diameter of the biggest opening, 0.1 m with a fluid body
            double dH = st.Fluid != null ? 0.1
                      : st.Openings.Select(o => Geometry.OpeningLoop(o.Edge)?.HydraulicD ?? 0.0)
                                   .DefaultIfEmpty(0.1).Max();
            // c also turns into metres here. With dH = 0.1 and multiplier 1 it is 0.005 m, and it
            // never drops below 0.1 mm. A port whose loop gave no diameter (0) is treated as 0.1
            // m.
            c = Math.Max(1e-4, (dH > 0 ? dH : 0.1) / 20.0 * c);   // ~20 base cells across the port
            // Inventor reports volume in cm³; dividing by 1e6 gives m³.
            double fv = st.Fluid != null ? st.Fluid.get_Volume(0.01) / 1e6        // m³ from cm³, measured
                                         : 0.30 * Box(st.Solids).prod;
            // 30% extra over the bare volume count. For 0.001 m³ at c = 0.005, 0.001/1.25e-7 =
            // 8000, which becomes 10 400 cells.
            n = (long)(1.3 * fv / (c * c * c));
            return (n, c);
        }
        // A boxed flow is sized from the fluid body's box, so this branch needs a fluid body.
        var rb = st.Fluid.RangeBox;
        // Lengths are in cm; dividing by 100 gives metres.
        double lx = (rb.MaxPoint.X - rb.MinPoint.X) / 100, ly = (rb.MaxPoint.Y - rb.MinPoint.Y) / 100, lz = (rb.MaxPoint.Z - rb.MinPoint.Z) / 100;
        // the base size is the largest side over a hundred, rounded to 1, 2, 5 or 10 of its decade
        c = Nice(Math.Max(lx, Math.Max(ly, lz)) / 100.0) * c;
        double fluidVol = lx * ly * lz / (c * c * c), surf = 0;
        // Areas are in cm²; dividing by 1e4 gives m².
        foreach (var b in st.Solids) foreach (Face f in b.Faces) surf += f.Evaluator.Area / 1e4;
        double surfC = c / 8.0;
        // Surface cells are an eighth of the base size, counted four deep. 1 m² of solid at c =
        // 0.02 gives surfC = 0.0025 and 4·1/6.25e-6 = 640 000 cells.
        n = (long)(fluidVol + 4.0 * surf / (surfC * surfC) + Zones(st, c));
        return (n, c);
    }

    /// <summary>Cells in the refinement boxes around the solids: one padded by 0.9 of their narrowest
    /// width with 4.5 downstream, seven cells to a base cell, and one padded by 0.4 with 2.5
    /// downstream, 56 cells to a base cell.</summary>
    private static double Zones(Study st, double cell)
    {
        if (st.Fluid == null || st.Solids.Count == 0) return 0;
        var rb = st.Fluid.RangeBox;
        double[] lo = { rb.MinPoint.X / 100, rb.MinPoint.Y / 100, rb.MinPoint.Z / 100 },
                 hi = { rb.MaxPoint.X / 100, rb.MaxPoint.Y / 100, rb.MaxPoint.Z / 100 },
                 olo = { 1e30, 1e30, 1e30 }, ohi = { -1e30, -1e30, -1e30 };
        foreach (var b in st.Solids)
        {
            var o = b.RangeBox;
            double[] l = { o.MinPoint.X / 100, o.MinPoint.Y / 100, o.MinPoint.Z / 100 },
                     h = { o.MaxPoint.X / 100, o.MaxPoint.Y / 100, o.MaxPoint.Z / 100 };
            for (int i = 0; i < 3; i++) { olo[i] = Math.Min(olo[i], l[i]); ohi[i] = Math.Max(ohi[i], h[i]); }
        }
        // Side names start with the axis letter and end in "min" or "max". With no inlet side the
        // wake runs along x toward +x. A first letter other than x, y or z gives -1, and then no
        // axis gets a wake.
        string? side = st.OuterSide.FirstOrDefault(kv => Roles.Read(kv.Key)?.Role == Role.Inlet).Value;
        int ax = side == null ? 0 : "xyz".IndexOf(side[0]);
        // An inlet on the max face blows toward min, so the wake is added on the min side.
        double dir = side != null && side.EndsWith("max") ? -1 : 1;
        // Lc is the solids' narrowest width across the flow, at least 1 mm. d is the volume of one
        // base cell.
        double Lc = Math.Max(0.001, Enumerable.Range(0, 3).Where(i => i != ax).Min(i => ohi[i] - olo[i])), d = cell * cell * cell;
        double Vol(double pad, double wake)
        {
            double v = 1;
            for (int i = 0; i < 3; i++)
            {
                // Each zone is clipped to the fluid box. An axis with no overlap gives a zero
                // width, which makes the whole volume zero.
                double a = Math.Max(lo[i], olo[i] - pad * Lc), b = Math.Min(hi[i], ohi[i] + pad * Lc);
                if (i == ax)
                {
                    if (dir < 0) a = Math.Max(lo[i], olo[i] - wake * Lc);
                    else b = Math.Min(hi[i], ohi[i] + wake * Lc);
                }
                v *= Math.Max(0, b - a);
            }
            return v;
        }
        return Vol(0.9, 4.5) / d * 7 + Vol(0.4, 2.5) / d * 56;
    }

    private static (double[] size, double prod) Box(IEnumerable<SurfaceBody> bodies)
    {
        double[] lo = { 1e30, 1e30, 1e30 }, hi = { -1e30, -1e30, -1e30 };
        foreach (var b in bodies)
        {
            var r = b.RangeBox;
            double[] a = { r.MinPoint.X, r.MinPoint.Y, r.MinPoint.Z }, q = { r.MaxPoint.X, r.MaxPoint.Y, r.MaxPoint.Z };
            // Lengths are converted from cm to metres.
            for (int i = 0; i < 3; i++) { lo[i] = Math.Min(lo[i], a[i] / 100); hi[i] = Math.Max(hi[i], q[i] / 100); }
        }
        double[] s = { hi[0] - lo[0], hi[1] - lo[1], hi[2] - lo[2] };
        return (s, s[0] * s[1] * s[2]);
    }

    /// <summary>Round a size to the nearest 1, 2, 5 or 10 of its decade.</summary>
    private static double Nice(double x)
    {
        // 0.034 gives p = 0.01 and f = 3.4, which rounds to 0.02.
        double p = Math.Pow(10, Math.Floor(Math.Log10(x))), f = x / p;
        return (f < 1.5 ? 1 : f < 3.5 ? 2 : f < 7.5 ? 5 : 10) * p;
    }

    /// <summary>When inlets name temperatures, set their mean, weighted by area and speed, as the
    /// run's medium temperature, with the medium's properties at that temperature.</summary>
    public static void FluidFromInlets(PartDocument doc)
    {
        try
        {
            var st = Study.Analyse(doc);
            var tp = st.Inlets.Where(p => p.TempC.HasValue).ToList();
            if (tp.Count == 0) return;
            // Every weight is positive, so the divisor is never zero. An inlet at 20 °C with
            // weight 1 and one at 60 °C with weight 3 give 50 °C.
            double tC = tp.Sum(p => p.TempC!.Value * InletWeight(p)) / tp.Sum(InletWeight);
            var fw = Store.ReadFlow(doc) ?? new FlowSettings();
            var f = Fluid(st);
            // The medium is left unchanged when the temperature already matches.
            if (Math.Abs(f.TempC - tC) < 1e-6) return; // already the same temperature
            string? m = Medium.Base(f.Name);
            var nd = m != null ? Medium.Props(m, tC) : null;
            fw.Medium = m != null ? $"{m} ({Fmt.F(tC, "0.#")} °C)" : f.Name;
            if (nd != null) { fw.Rho = nd.Value.rho; fw.Nu = nd.Value.nu; }
            else { fw.Rho = f.Rho; fw.Nu = f.Nu; }
            fw.TempC = tC; fw.MediumSet = true;
            Store.WriteFlow(doc, fw);
        }
        catch (Exception x) { Log.Write("fluid from inlets: " + x.Message); }
    }

    /// <summary>Flow properties: the fluid body's own medium, unless the ribbon's medium was set on
    /// purpose (`MediumSet`) or the body carries none.</summary>
    public static (string Name, double Rho, double Nu, double TempC) Fluid(Study st)
    {
        // A medium set on purpose on the ribbon overrides the body's own.
        var own = st.Fluid != null && !st.Flow.MediumSet ? Store.ReadBody(st.Fluid) : null;
        // The body's medium counts only when it has a name.
        return own is { Medium: { Length: > 0 } } ? (own.Medium, own.Rho, own.Nu, own.TempC)
                                                  : (st.Flow.Medium, st.Flow.Rho, st.Flow.Nu, st.Flow.TempC);
    }

    /// <summary>Per-inlet turbulence, keyed by boundary patch, for the solver: only the fractions and
    /// lengths a user set (blank fields stay on the right heuristic).</summary>
    private static Dictionary<string, object?> TurbInlets(Study st)
    {
        var d = new Dictionary<string, object?>();
        foreach (var p in st.Inlets)
        {
            // The first face that sets its own turbulence speaks for the whole inlet.
            var t = p.Faces.Select(Roles.Read).FirstOrDefault(x => x is { TurbOwn: true });
            // Inlets on the same patch overwrite each other, so the last one wins.
            if (t != null) d[p.Patch] = new { U = p.Speed, I = t.TurbI, L = t.TurbL };
        }
        return d;
    }

    /// <summary>A mesh to examine: a run of its own that stops the moment the mesh is made. The mesh
    /// name carries the design part, level and settings, so asking again with the same ones reuses
    /// it and asking again after a change to the part makes another. Returns the job folder.</summary>
    public static string SubmitMesh(PartDocument doc, Study st, string level)
    {
        var sim = Store.ReadSim(doc) ?? new SimSettings();
        var est = Make(st, sim, level);             // mesh jobs keep the dropdown's cell count
        var js = Submit(doc, st, sim, Steps.AllGoals(st), est, true);
        Store.WriteMeshJob(doc, js.Folder, Steps.MeshHash(doc, level), level);
        return js.Folder;
    }

    /// <summary>Save a copy of the design into the job folder, through a temp file so the open
    /// document stays where it is, retrying while the file is still held. Returns a record of the
    /// copy with the part's user and named parameters (up to 60), or null when it fails.</summary>
    private static object? KeepDesign(PartDocument doc, string dir)
    {
        try
        {
            System.IO.Directory.CreateDirectory(dir);
            string path = System.IO.Path.Combine(dir, "design.ipt");
            string tmpDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Calsavel");
            System.IO.Directory.CreateDirectory(tmpDir);
            string tmp = System.IO.Path.Combine(tmpDir, "design-" + Guid.NewGuid().ToString("N") + ".ipt");
            string was = doc.FullFileName;
            // Saving as a copy leaves the open document on its own file. The check below only logs
            // if it moved anyway.
            doc.SaveAs(tmp, true);
            if (!string.Equals(doc.FullFileName, was, StringComparison.OrdinalIgnoreCase))
                Log.Write("keep design: the open document moved to " + doc.FullFileName);
            // Up to eight retries with waits of 250, 500 … 2000 ms, 9 s in all. A ninth
            // IOException, or any other error, reaches the outer catch and the result is null.
            for (int k = 0; ; k++)
            {
                try { Disk.Copy(tmp, path, true); break; }
                catch (System.IO.IOException) when (k < 8) { System.Threading.Thread.Sleep(250 * (k + 1)); }
            }
            try { System.IO.File.Delete(tmp); } catch { }
            // user parameters and the named ones, up to sixty
            var ps = new List<object>();
            try
            {
                foreach (Inventor.Parameter p in doc.ComponentDefinition.Parameters)
                {
                    bool user = p is Inventor.UserParameter;
                    // Names of the form d0, d12 are model dimensions that were never renamed. They
                    // are kept only when they are user parameters.
                    bool feature = System.Text.RegularExpressions.Regex.IsMatch(p.Name, @"^d\d+$");
                    if (user || !feature)
                    {
                        string? v; try { v = Convert.ToString(p.Value, System.Globalization.CultureInfo.InvariantCulture); } catch { v = null; }
                        ps.Add(new { name = p.Name, expression = p.Expression, value = v,
                            unit = Convert.ToString(p.Units), user });
                        // The check comes after the add, so the list stops at exactly sixty.
                        if (ps.Count >= 60) break;
                    }
                }
            }
            catch { }
            return new { file = "design.ipt", source = string.IsNullOrEmpty(doc.FullFileName) ? doc.DisplayName : doc.FullFileName,
                savedAt = DateTime.UtcNow.ToString("u"), partHash = Steps.PartHash(doc), parameters = ps };
        }
        catch (Exception ex) { Log.Write("keep design: " + ex.Message); return null; }
    }

    public static JobState Submit(PartDocument doc, Study st, SimSettings sim,
                                  ResultsWanted rw, Estimate est, bool meshOnly = false,
                                  string? restartFrom = null, object? verify = null,
                                  object? sweep = null, string? meshFrom = null, object? param = null)
    {
        Licence.BeforeRun(!meshOnly);
        string part = Studies.PartName(doc);
        var s = Studies.Active(doc);
        int n = Studies.NextRunNumber(doc);
        // mesh jobs have their own folders and hash records: a run and its mesh check are two
        // jobs now, so the check neither asks for what the run does nor ends in a "placeholder"
        string dir = System.IO.Path.Combine(Root(),
            meshOnly ? $"{part} · {s.Name} · mesh {est.Fineness} {DateTime.Now:yyyy-MM-dd HHmm}"
                     : $"{part} · {s.Name} · run {n} {DateTime.Now:yyyy-MM-dd HHmm}");
        // A mesh job carries no mesh of its own to start from.
        var mesh = meshOnly ? ((string?)null, 0L, "none") : Steps.CurrentMesh(doc, est.Fineness);
        string runFolder = Studies.RunFolderFor(doc, s, n, est.Fineness, est.Quick);
        string geomDir = System.IO.Path.Combine(dir, "geom");
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var fl = Fluid(st);     // the body's own medium, over the ribbon's

        string type, args;
        switch (st.Type)
        {
            case FlowType.ExternalAuto: Exporter.RunWind(doc, st, geomDir, 2.0); type = "wind";
                args = string.Format(inv, "--U {0:g} --rho {1:g} --nu {2:g} --iters {3} --bg {4:0.###}",
                           st.Flow.WindSpeed, fl.Rho, fl.Nu, est.Iterations, est.BgPerH)
                     + (st.Flow.Ground ? string.Format(inv, " --z0 {0:g}", st.Flow.Z0) : " --free");
                break;
            case FlowType.Internal: Exporter.RunDuct(doc, st, geomDir, 2.0); type = "duct";
                args = string.Format(inv, "--U {0:g} --rho {1:g} --nu {2:g} --iters {3} --cell {4:g}",
                           st.InletVelocity, fl.Rho, fl.Nu, est.Iterations, est.CellM)
                     + (sim.Transient ? string.Format(inv, " --transient --end-time {0:g}", est.Quick ? 0.1 * sim.EndTime : sim.EndTime) : "")
                     + (Math.Abs(st.OutletPressure) > 0 ? string.Format(inv, " --p-out {0:g}", st.OutletPressure / fl.Rho) : "")
                     + " --medium " + ((fl.Name ?? "Air").StartsWith("Water", StringComparison.OrdinalIgnoreCase) ? "Water"
                                       : (fl.Name ?? "Air").StartsWith("Air", StringComparison.OrdinalIgnoreCase) ? "Air" : "Custom")
                     + ((st.Flow?.HeatOn == true) ? string.Format(inv, " --temp-ref {0:g}", fl.TempC) : "");
                break;
            default: Exporter.Run(doc, st, geomDir, 2.0); Exporter.WritePorts(st, geomDir); type = "box";
                args = string.Format(inv, "--U {0:g} --rho {1:g} --nu {2:g} --cell {3:g} --level {4} ",
                           st.InletVelocity, fl.Rho, fl.Nu, est.CellM, est.Level) +
                       (sim.Transient ? string.Format(inv, "--transient --end-time {0:g}", est.Quick ? 0.1 * sim.EndTime : sim.EndTime) : $"--iters {est.Iterations}");
                if (st.InletDir != null)
                    args += string.Format(inv, " --inlet-dir {0:g} {1:g} {2:g}", st.InletDir[0], st.InletDir[1], st.InletDir[2]);
                if (Math.Abs(st.OutletPressure) > 0) args += string.Format(inv, " --p-out {0:g}", st.OutletPressure / fl.Rho);
                if (st.WindProfile) args += string.Format(inv, " --abl-z0 {0:g} --abl-zref {1:g}", st.GroundTerrain!.Z0, st.ProfileZref);
                else if (st.GroundTerrain != null && st.GroundSide != null) args += string.Format(inv, " --ground-z0 {0:g}", st.GroundTerrain.Z0);
                break;
        }

        // body temperatures travel with the inlets: each inlet that names one is held at it
        var tp = st.Inlets.Where(p => p.TempC.HasValue && Math.Abs(p.TempC!.Value - fl.TempC) > 1e-9).ToList();
        double pr = (fl.Name ?? "").StartsWith("Water", StringComparison.OrdinalIgnoreCase) ? 7.0 : 0.71;
        if (tp.Count > 0 && type != "wind")
            args += string.Format(inv, " --temp-ref {0:g} --pr {1:g}", fl.TempC, pr);
        // Only runs keep a copy of the design. Mesh jobs record null.
        object? designSave = meshOnly ? null : KeepDesign(doc, dir);        // geometry only, no computation
        var jobRecord = new
        {
            schema = 2, status = "queued", created_utc = DateTime.UtcNow.ToString("u"),
            plugin = "Calsavel add-in v" + AddInServer.Ver + " Beta",
            licence = Licence.IsTrial, assembly = string.IsNullOrEmpty(doc.FullFileName) ? Studies.PartName(doc) : doc.FullFileName,
            machine = Environment.MachineName,
            cores = UserSettings.Load().Cores,
            study = s.Name, runNumber = n, run_folder = runFolder, flow_type = st.Type.ToString(), runType = type,
            units = st.US ? "us" : "si",
            medium = new { name = st.Fluid?.Name, fluid = fl.Name, density_kg_m3 = fl.Rho, nu = fl.Nu, tempC = fl.TempC },
            inlet_m_s = st.InletVelocity,
            ground = st.GroundSide,
            dir_m3s_or_v_ms = st.InletDir,
            p_out_m2s2 = st.OutletPressure,
            excluded_bodies = st.Excluded.Select(b => b.Name),
            up = Geometry.Axis(st.UpAxis), gravityAxis = st.UpAxis,
            wind = st.Type != FlowType.ExternalAuto
                ? (st.WindProfile ? new { speedMs = st.InletVelocity, direction = (string?)null, up = (string?)null,
                    ground = true, z0 = st.GroundTerrain!.Z0, lang = "en", vb0 = (double?)st.ProfileVb0,
                    terrain = st.GroundTerrain.Cat } : null)
                : new { speedMs = st.Flow.WindSpeed, direction = st.Flow.WindDir, up = st.Flow.Up,
                    ground = st.Flow.Ground, z0 = st.Flow.Z0, lang = st.Flow.WindKind,
                    vb0 = st.Flow.WindKind == "en" ? st.Flow.Vb0 : (double?)null, terrain = st.Flow.Terrain },
            numerics = new { transient = sim.Transient, iterations = sim.Iterations, endTimeS = sim.EndTime,
                turbulence = Turb.Resolve(sim.Turbulence, st),
                turbulenceRequested = Turb.Key(sim.Turbulence), turbulenceAuto = Turb.Suggest(st).Key },
            turbInlets = TurbInlets(st),      // per-inlet I and L where a user set them, for the solver to honour
            // an inlet at a temperature of its own makes the run thermal, except for wind
            thermal = tp.Count > 0 && type != "wind" ? new {
                tRef = fl.TempC, pr,
                inlets = st.Inlets.Select(p => new { patch = p.Patch, label = p.Label, tempC = p.TempC ?? fl.TempC }) }
                : null,
            stopWhen = sim.Transient || est.Quick ? 0.0 : sim.StopTol,
            results = new { forces = rw.Forces, pressureDrop = rw.PressureDrop, pictures = rw.Pictures, video = rw.Video, report = rw.Report },
            estimate = new { fineness = est.Fineness, target = est.Target, quick = est.Quick, level = est.CellM, cells = est.Cells, memGB = Math.Round(est.MemGB, 1), est = Math.Round(est.Minutes, 1) },
            args, mode = meshOnly ? "mesh" : "run",
            mesh_job = meshFrom ?? (restartFrom == null && mesh.Item3 == "ok" ? System.IO.Path.GetFileName(mesh.Item1) : null),
            sweep, param, restart = restartFrom, verify, record = designSave,
            measures = meshOnly ? null : PostWindow.StudyMeasures(System.IO.Path.GetDirectoryName(runFolder)!)
                .Select(d => new { id = d.Id, name = d.Name, kind = d.Kind, patches = d.Patches,
                    p0 = d.P0, n = d.N, cofr = d.Cofr, pick = d.Pick ?? "nearest" }).ToList()
        };
        // job.json is written after the geometry and the design copy are in place. LastJobFolder
        // and Busy only look at folders that hold this file.
        Disk.WriteAllText(System.IO.Path.Combine(dir, "job.json"),
            System.Text.Json.JsonSerializer.Serialize(jobRecord, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        // A mesh job ends here, with no run folder, run record or entry in the study.
        if (meshOnly) return new JobState { Folder = dir, Submitted = DateTime.UtcNow.ToString("u") };
        System.IO.Directory.CreateDirectory(runFolder);
        Disk.WriteAllText(System.IO.Path.Combine(runFolder, "run.json"),
            System.Text.Json.JsonSerializer.Serialize(new { study = s.Name, runNumber = n, fineness = est.Fineness,
                quick = est.Quick, jobFolder = dir, submitted = DateTime.UtcNow.ToString("u") },
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        var js = new JobState { Folder = dir, Submitted = DateTime.UtcNow.ToString("u"),
            GeometryHash = Steps.Hash(doc), EstCells = est.Cells, EstMinutes = est.Minutes };
        Studies.AddRun(doc, new RunInfo { JobFolder = dir, RunFolder = runFolder, Submitted = js.Submitted,
            GeometryHash = js.GeometryHash, PartHash = Steps.PartHash(doc), Level = est.Fineness,
            Quick = est.Quick, EstCells = est.Cells, EstMinutes = est.Minutes });
        return js;
    }

    // an inlet's share in a mean: its area times its speed, never zero
    internal static double InletWeight(Study.Port p) =>
        Math.Max(1e-12, Math.Max(p.AreaM2, 1e-9) * Math.Max(Math.Abs(p.Speed), 0.001));
}
