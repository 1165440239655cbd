using System.Text.Json;
using Inventor;

namespace Calsavel;

/// <summary>Two runs side by side (A vs B): their key results, the measurements both made, and how
/// far B lies from A. Also the mesh check of a run: how much its results still move over the meshes
/// of its check (VerifyFor).</summary>
public sealed class CompareWindow : Form
{
    static CompareWindow current;

    /// <summary>The last mesh check VerifyFor found, as a sentence for the verdict; null: none.</summary>
    public static string LastVerifyText { get; private set; }

    readonly PartDocument doc;
    readonly bool us;
    readonly List<(string Label, RunInfo Run)> runs;
    readonly ComboBox pickA, pickB;
    readonly ListView table;
    readonly Label note;

    public static void Open(PartDocument doc)
    {
        // One compare window at a time: a new one replaces it.
        try { current?.Close(); } catch { }
        current = new CompareWindow(doc);
        current.Show(Ui.Owner);
    }

    public static void CloseCurrent()
    {
        try { if (current != null && !current.IsDisposed) current.Close(); } catch { }
        current = null;
    }

    CompareWindow(PartDocument doc)
    {
        this.doc = doc;
        us = Units.US(doc);
        Text = "CalsavelCFD: compare runs · " + Studies.PartName(doc);
        Font = new Font("Segoe UI", 9);
        BackColor = Color.White;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        Ui.Place(this, "compare", new Size(Ui.Px(820), Ui.Px(620)), new Size(Ui.Px(520), Ui.Px(360)));
        FormClosed += (s, e) => { Ui.Remember(this, "compare"); if (current == this) current = null; Ui.FrontInventor(); };

        // every finished run of every study of the part: the studies are the variants
        runs = new List<(string, RunInfo)>();
        foreach (var st in Studies.All(doc))
            foreach (var r in Studies.Runs(doc, st.Id))
            {
                Studies.CollectResults(r);
                if (File.Exists(Path.Combine(Studies.ResultsDir(r) ?? "", "summary.json")))
                    runs.Add((st.Name + " · " + r.Label + " · " + RunWindow.Pretty(Path.GetFileName(r.JobFolder ?? "")).Split(" · ").LastOrDefault(), r));
            }

        var top = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(Ui.Px(10), Ui.Px(10), Ui.Px(10), Ui.Px(4)) };
        top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        pickA = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        pickB = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        foreach (var (label, _) in runs) { pickA.Items.Add(label); pickB.Items.Add(label); }
        top.Controls.Add(new Label { Text = "A", AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Margin = new Padding(0, Ui.Px(5), Ui.Px(8), 0) }, 0, 0);
        top.Controls.Add(pickA, 1, 0);
        top.Controls.Add(new Label { Text = "B", AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Margin = new Padding(0, Ui.Px(5), Ui.Px(8), 0) }, 0, 1);
        top.Controls.Add(pickB, 1, 1);

        table = new ListView { View = System.Windows.Forms.View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable, Dock = DockStyle.Fill };
        table.Columns.Add("Result", Ui.Px(240));
        table.Columns.Add("A", Ui.Px(160));
        table.Columns.Add("B", Ui.Px(160));
        table.Columns.Add("B vs A", Ui.Px(120));
        note = new Label { Dock = DockStyle.Bottom, AutoSize = true, ForeColor = Ui.Note, Padding = new Padding(Ui.Px(10), Ui.Px(6), Ui.Px(10), Ui.Px(10)), MaximumSize = new Size(Ui.Px(780), 0) };

        Controls.Add(table);
        Controls.Add(note);
        Controls.Add(top);

        // A is the run before the newest, B the newest.
        if (runs.Count >= 2) { pickA.SelectedIndex = runs.Count - 2; pickB.SelectedIndex = runs.Count - 1; }
        else if (runs.Count == 1) pickA.SelectedIndex = pickB.SelectedIndex = 0;
        pickA.SelectedIndexChanged += (s, e) => Fill();
        pickB.SelectedIndexChanged += (s, e) => Fill();
        Fill();
    }

    /// <summary>Pick runs ia and ib (in the pickers' order) as A and B, and say what shows. For screen tests.</summary>
    public static string TestPick(int ia, int ib)
    {
        var w = current;
        if (w == null || w.IsDisposed) return "no window";
        if (ia < 0 || ia >= w.runs.Count) return "no run " + ia;
        if (ib < 0 || ib >= w.runs.Count) return "no run " + ib;
        w.pickA.SelectedIndex = ia;
        w.pickB.SelectedIndex = ib;
        w.Fill();
        return TestDump();
    }

    /// <summary>The runs on show and the table as text. For screen tests.</summary>
    public static string TestDump()
    {
        var w = current;
        if (w == null || w.IsDisposed) return "no window";
        return "A: " + w.pickA.Text + " · B: " + w.pickB.Text + "\n"
             + string.Join("\n", w.table.Items.Cast<ListViewItem>().Select(i =>
                 string.Join(" | ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))))
             + "\n" + w.note.Text;
    }

    void Fill()
    {
        table.BeginUpdate();
        table.Items.Clear();
        try
        {
            if (runs.Count < 2)
            {
                note.Text = $"Comparing needs two finished runs; this part has {runs.Count}. Run the study again, or a copy of it with a change, to compare.";
                return;
            }
            if (pickA.SelectedIndex < 0 || pickB.SelectedIndex < 0) return;
            var a = runs[pickA.SelectedIndex].Run;
            var b = runs[pickB.SelectedIndex].Run;
            var va = Values(a);
            var vb = Values(b);
            // rows in the order A states them, then what only B has
            foreach (var key in va.Keys.Concat(vb.Keys.Where(k => !va.ContainsKey(k))))
            {
                bool hasA = va.TryGetValue(key, out double x), hasB = vb.TryGetValue(key, out double y);
                table.Items.Add(new ListViewItem(new[]
                {
                    Label(key), hasA ? ValueText(key, x) : "–", hasB ? ValueText(key, y) : "–", hasA && hasB ? Diff(key, x, y) : "",
                }));
            }
            note.Text = (a == b ? "A and B are the same run. " : "")
                + (a.GeometryHash != b.GeometryHash ? "The two runs are on different versions of the part. " : "")
                + "B vs A: how far B lies from A, in % (temperatures as a difference).";
        }
        catch (Exception ex) { Log.Write("compare: " + ex.Message); note.Text = "The results could not be read: " + ex.Message; }
        finally { table.EndUpdate(); }
    }

    /// <summary>A run's results by key: the summary's key numbers and its measurements
    /// ("m:name:flow|pt|force|T", as the parameter study keys them).</summary>
    static Dictionary<string, double> Values(RunInfo r)
    {
        var d = new Dictionary<string, double>();
        void Put(string k, double? v) { if (v is double x && !d.ContainsKey(k)) d[k] = x; }
        string res = Studies.ResultsDir(r);
        using (var sd = JsonDocument.Parse(File.ReadAllText(Path.Combine(res, "summary.json"))))
        {
            var s = sd.RootElement;
            if (s.TryGetProperty("forces", out var f) && f.ValueKind == JsonValueKind.Object)
                foreach (var p in f.EnumerateObject())
                {
                    Put("drag", PostWindow.Num(p.Value, "drag_N")); Put("Cd", PostWindow.Num(p.Value, "Cd")); Put("lift", PostWindow.Num(p.Value, "lift_N"));
                    break;
                }
            if (s.TryGetProperty("pressure_drop", out var pd))
            {
                Put("dp", PostWindow.Num(pd, "total_Pa")); Put("flow", PostWindow.Num(pd, "flow_m3_s")); Put("K", PostWindow.Num(pd, "K_total"));
            }
            if (s.TryGetProperty("ports", out var ports) && ports.ValueKind == JsonValueKind.Array)
                foreach (var p in ports.EnumerateArray())
                    if (PostWindow.Str(p, "role") != "inlet" && PostWindow.Str(p, "label") is string l) Put("port:" + l, PostWindow.Num(p, "flow_m3_s"));
            if (s.TryGetProperty("temperature", out var t) && t.TryGetProperty("ports", out var tp) && tp.ValueKind == JsonValueKind.Array)
                foreach (var p in tp.EnumerateArray())
                    if (PostWindow.Str(p, "label") is string l) Put("T:" + l, PostWindow.Num(p, "T_c"));
            if (s.TryGetProperty("heat", out var h) && h.ValueKind == JsonValueKind.Object && h.TryGetProperty("hottest", out var hot))
                Put("tmax", PostWindow.Num(hot, "T_max_c"));
            Put("cells", PostWindow.Num(s, "mesh_cells"));
        }
        // the measurements this run made, by their names (each study keeps its own ids)
        foreach (var file in new[] { Path.Combine(r.JobFolder ?? "", "results", "measurements.json"), Path.Combine(res, "measurements.json") })
            try
            {
                if (!File.Exists(file)) continue;
                using var md = JsonDocument.Parse(File.ReadAllText(file));
                if (!md.RootElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Object) continue;
                foreach (var it in items.EnumerateObject().Select(x => x.Value))
                {
                    if (!it.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True || PostWindow.Str(it, "name") is not string n) continue;
                    if (!it.TryGetProperty("values", out var vals)) continue;
                    double? V(string k) => vals.TryGetProperty(k, out var e) ? PostWindow.Num(e, "v") : null;
                    Put("m:" + n + ":flow", V("flow_m3_s") is double q ? Math.Abs(q) : null);
                    Put("m:" + n + ":pt", V("pt_flow_Pa"));
                    Put("m:" + n + ":force", V("force_mag_N"));
                    Put("m:" + n + ":T", V("T_flow_C"));
                }
            }
            catch (Exception ex) { Log.Write("compare: measurements: " + ex.Message); }
        return d;
    }

    static string Label(string k) =>
        k == "Cd" ? "Cd" : k == "lift" ? "Lift" : k == "K" ? "Loss coefficient K" : k == "cells" ? "Mesh cells"
        : k.StartsWith("port:") ? "Flow through " + k.Substring(5) : k.StartsWith("T:") ? k.Substring(2) + ": temperature"
        : PostWindow.KeyLabel(k);

    static Q? QOf(string k) =>
        k is "drag" or "lift" || k.EndsWith(":force") ? Q.Force
        : k == "dp" || k.EndsWith(":pt") ? Q.Pressure
        : k == "flow" || k.StartsWith("port:") || k.EndsWith(":flow") ? Q.FlowRate
        : k == "tmax" || k.StartsWith("T:") || k.EndsWith(":T") ? Q.Temperature
        : null;

    string ValueText(string k, double v)
    {
        if (k == "cells") return v.ToString("N0", Fmt.Num);
        var q = QOf(k);
        // a flow in SI reads in l/s, as in the results window
        if (q == Q.FlowRate && !us) return Fmt.Sig4(v * 1000) + " l/s";
        return q is Q qq ? Units.Show(qq, v, us) : Fmt.Sig4(v);
    }

    string Diff(string k, double a, double b)
    {
        // a temperature compares as a difference: °F is K × 1.8, with no offset
        if (QOf(k) == Q.Temperature) return (b >= a ? "+" : "") + Fmt.SigN((b - a) * (us ? 1.8 : 1), 3) + (us ? " °F" : " K");
        if (Math.Abs(a) < 1e-12) return "";
        double pct = (b - a) / Math.Abs(a) * 100;
        return (pct >= 0 ? "+" : "") + Fmt.F(pct, "0.#") + " %";
    }

    // ---- The mesh check of a run ------------------------------------------------

    /// <summary>The mesh uncertainty of a run's results in %, keyed as the results window asks for
    /// them ("drag_N", "Cd", "dp_total_Pa", "kv_m3_h", "K_total", "T_" + outlet), from the finished
    /// runs of its mesh check: its verify ×3 set, or the coarser/finer runs that name it as their
    /// base. Grid convergence index: with three meshes the order is measured, with two it is taken
    /// as 2 with a safety factor of 3. Null when the run has no finished check.</summary>
    public static Dictionary<string, double> VerifyFor(PartDocument doc, RunInfo r)
    {
        LastVerifyText = null;
        try
        {
            if (string.IsNullOrEmpty(r?.JobFolder)) return null;
            string Name(RunInfo x) => Path.GetFileName(x.JobFolder.TrimEnd('\\', '/'));
            string me = Name(r);
            // the runs of the part by their job folder's name, each with its check tag
            var all = Studies.All(doc).SelectMany(s => Studies.Runs(doc, s.Id)).Where(x => !string.IsNullOrEmpty(x.JobFolder))
                .GroupBy(Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            all[me] = r;
            var tags = all.ToDictionary(x => x.Key, x => VerifyOf(x.Value.JobFolder), StringComparer.OrdinalIgnoreCase);
            // the check this run is in: its own set, or the set of the runs that check it
            string set = tags[me].Set ?? tags.Values.FirstOrDefault(v => v.Base != null && string.Equals(v.Base, me, StringComparison.OrdinalIgnoreCase)).Set;
            if (set == null) return null;
            string baseJob = tags.Values.Where(v => v.Set == set).Select(v => v.Base).FirstOrDefault(b => b != null);
            var members = all.Where(x => tags[x.Key].Set == set || string.Equals(x.Key, baseJob, StringComparison.OrdinalIgnoreCase) || x.Key == me)
                .Select(x => x.Value).ToList();

            // each finished member: its cells and its results
            var done = new List<(RunInfo Run, long Cells, Dictionary<string, double> V)>();
            foreach (var m in members)
            {
                string sum = Path.Combine(Studies.ResultsDir(m) ?? "", "summary.json");
                if (!File.Exists(sum)) continue;
                using var sd = JsonDocument.Parse(File.ReadAllText(sum));
                long cells = PostWindow.Num(sd.RootElement, "mesh_cells") is double c ? (long)c : tags[Name(m)].Cells;
                if (cells > 0) done.Add((m, cells, MeshValues(sd.RootElement)));
            }
            var own = done.FirstOrDefault(x => x.Run == r);
            if (own.Run == null || done.Count < 2) return null;
            done = done.OrderByDescending(x => x.Cells).ToList();

            var u = new Dictionary<string, double>();
            foreach (var key in own.V.Keys)
            {
                var series = done.Where(x => x.V.ContainsKey(key)).Select(x => (x.Cells, x.V[key])).ToList();
                if (Gci(series, own.V[key]) is double pct) u[key] = pct;
            }
            LastVerifyText = $"Mesh check on {done.Count} meshes ({string.Join(", ", done.OrderBy(x => x.Cells).Select(x => Fmt.Sig4(x.Cells / 1000d) + " k"))} cells)."
                + (done.Count == 2 ? " With two meshes the mesh uncertainty is an estimate; a third, finer mesh measures it." : "");
            return u;
        }
        catch (Exception ex) { Log.Write("mesh check: " + ex.Message); return null; }
    }

    /// <summary>A job's mesh-check tag in its job.json: the set, the run it checks, its cells.</summary>
    static (string Set, string Base, long Cells) VerifyOf(string jobFolder)
    {
        try
        {
            using var j = JsonDocument.Parse(File.ReadAllText(Path.Combine(jobFolder, "job.json")));
            if (!j.RootElement.TryGetProperty("verify", out var v) || v.ValueKind != JsonValueKind.Object) return (null, null, 0);
            return (PostWindow.Str(v, "set"), PostWindow.Str(v, "base"), (long)(PostWindow.Num(v, "cells") ?? 0));
        }
        catch { return (null, null, 0); }
    }

    /// <summary>The results the mesh check measures, under the keys the result tiles ask for.</summary>
    static Dictionary<string, double> MeshValues(JsonElement s)
    {
        var d = new Dictionary<string, double>();
        void Put(string k, double? v) { if (v is double x) d[k] = x; }
        if (s.TryGetProperty("forces", out var f) && f.ValueKind == JsonValueKind.Object)
            foreach (var p in f.EnumerateObject()) { Put("drag_N", PostWindow.Num(p.Value, "drag_N")); Put("Cd", PostWindow.Num(p.Value, "Cd")); break; }
        if (s.TryGetProperty("pressure_drop", out var pd))
        {
            Put("dp_total_Pa", PostWindow.Num(pd, "total_Pa")); Put("kv_m3_h", PostWindow.Num(pd, "kv_m3_h")); Put("K_total", PostWindow.Num(pd, "K_total"));
        }
        if (s.TryGetProperty("temperature", out var t) && t.TryGetProperty("ports", out var tp) && tp.ValueKind == JsonValueKind.Array)
            foreach (var p in tp.EnumerateArray())
                if (PostWindow.Str(p, "name") is string n) Put("T_" + n, PostWindow.Num(p, "T_c"));
        return d;
    }

    /// <summary>The grid convergence index of a value on one of the meshes, in %: the distance from
    /// the value extrapolated to a zero cell size, times a safety factor. series runs finest first.</summary>
    static double? Gci(List<(long Cells, double V)> series, double mine)
    {
        if (series.Count < 2 || Math.Abs(mine) < 1e-12) return null;
        double f1 = series[0].V, f2 = series[1].V;
        // the ratio of the cell sizes: the cube root of the ratio of the cell counts
        double r21 = Math.Pow((double)series[0].Cells / series[1].Cells, 1.0 / 3);
        if (r21 < 1.01) return null;
        double p = 2, fs = 3;
        if (series.Count >= 3)
        {
            double e21 = f2 - f1, e32 = series[2].V - f2;
            fs = 1.25;
            // Results that swing back and forth over the meshes have no order: their spread stands.
            if (e21 * e32 < 0) return fs * (series.Max(x => x.V) - series.Min(x => x.V)) / Math.Abs(mine) * 100;
            if (Math.Abs(e21) > 1e-12 && Math.Abs(e32) > 1e-12)
                p = Math.Max(0.5, Math.Min(4, Math.Abs(Math.Log(Math.Abs(e32 / e21))) / Math.Log(r21)));
        }
        double exact = f1 + (f1 - f2) / (Math.Pow(r21, p) - 1);
        return fs * Math.Abs(mine - exact) / Math.Abs(mine) * 100;
    }
}
