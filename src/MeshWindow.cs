using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>
/// The Mesh window (step 4). Two faces: the settings the engineer picks
/// from before meshing, and the generation with its proof once it is chosen.
/// Neither is a modal: they stay open while the
/// model is handled, floating over Inventor, and close when the engineer
/// goes on to the next step or presses Escape.
/// </summary>
public sealed class MeshWindow : Form
{
    /// <summary>The open Mesh window, or null. Singleton.</summary>
    public static MeshWindow? Current;

    /// <summary>Bring the Mesh window up, keeping what is already on screen.</summary>
    public static MeshWindow Open(Inventor.PartDocument doc, Host host)
    {
        // The same part reuses the open window. Another part closes it first and opens a fresh
        // one.
        if (Current is { IsDisposed: false } && ReferenceEquals(Current.doc, doc))
        {
            Current.Activate();      // raises it per its TopMost setting
            return Current;
        }
        try { Current?.Close(); } catch { }
        Current = new MeshWindow(doc, host);
        // Shown, not ShowDialog: Inventor keeps its own commands working
        // while this is up, and a dialog would lock the window. Owned so it
        // shares Inventor's focus handling.
        Current.Show(Ui.Owner);
        return Current;
    }

    /// <summary>True while the window is up.</summary>
    public static bool IsOpen => Current is { IsDisposed: false, Visible: true };

    /// <summary>True while a mesh is being generated.</summary>
    public bool Generating => stage == "generating";

    /// <summary>The window's current stage: "settings", "generating" or "ready".</summary>
    public string Stage => stage;

    /// <summary>One line describing what is on screen, for checks.</summary>
    public string Dump()
        => $"{stage} · {level} · " + string.Join(" | ", Texts(this).Where(t => t.Length > 0));

    static IEnumerable<string> Texts(Control c)
    {
        // Panel and Form texts are left out so the caption is not listed. Newlines are flattened
        // to keep Dump on one line.
        if (c is not (Panel or Form) && !string.IsNullOrWhiteSpace(c.Text) && c.Visible)
            yield return c.Text.Replace("\n", " ");
        foreach (Control k in c.Controls)
            foreach (var t in Texts(k)) yield return t;
    }

    readonly Inventor.PartDocument doc;
    readonly Host host;
    Study? st;
    SimSettings sim = null!;
    string level;
    string? job;
    string stage = "settings";     // settings | generating | ready
    readonly System.Windows.Forms.Timer poll = new() { Interval = 2000 };

    TableLayoutPanel body = null!;
    TrackBar slider = null!;
    Label countL = null!;
    Card.Segments seg = null!;
    Card.Row est = null!, timeR = null!, mem = null!, resolves = null!, levelR = null!, limR = null!;
    const int W0 = 660;
    Label line = null!, wait = null!;
    ProgressBar bar = null!;
    Card.Row[]? steps;
    Label? changedL;
    string? startHash;
    int ticks;
    Label noteL = null!;
    ComboBox colourBy = null!;
    Panel legendBar = null!;
    Label legLo = null!, legHi = null!, legCap = null!;
    Button showBtn = null!;
    readonly ToolTip tip = new();

    MeshWindow(Inventor.PartDocument doc, Host host)
    {
        this.doc = doc;
        this.host = host;
        Text = "CalsavelCFD: Mesh · " + Studies.Active(doc).Name;
        ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = MinimizeBox = false;
        ShowIcon = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Card.Style(this);
        Ui.AsPanel(this, "4 Mesh", false, null, true);
        Ui.NoFit(this);
        StartPosition = FormStartPosition.Manual;
        try
        {
            var wa = Screen.FromHandle(Ui.Owner.Handle).WorkingArea;
            int x = wa.Left + Ui.Px(330), y = wa.Top + Ui.Px(140);
            // Keeps at least these offsets from the work area and from Inventor's own window. If
            // the rect cannot be read, only the work-area offset applies.
            if (GetWindowRect(Ui.Owner.Handle, out var r)) { x = Math.Max(x, r.L + Ui.Px(380)); y = Math.Max(y, r.T + Ui.Px(170)); }
            Location = new Point(x, y);
        }
        catch { }
        Shown += (_, _) => Ui.KeepOnScreen(this);
        // Escape closes the window.
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { e.Handled = true; Close(); } };

        // The level the engineer chose; defaults to Standard. Kept on the
        // part, so the generation list runs for this part without asking.
        level = Store.ReadMeshLevel(doc) ?? "Standard";
        // st must be loaded before Build, since SubLine reads it.
        Reload();
        (job, _, var s) = Steps.CurrentMesh(doc, level);
        // Reopening picks up an existing job: running resumes the progress face, and ok shows the
        // ready face.
        stage = s == "running" ? "generating" : s == "ok" ? "ready" : "settings";
        Build();

        poll.Tick += (_, _) => Tick();
        poll.Start();
        FormClosing += (_, e) =>
        {
            // Only a user close while generating asks first; any other close reason ends without
            // asking.
            if (e.CloseReason != CloseReason.UserClosing || stage != "generating") return;
            if (Ui.Confirm("cancel meshing", "Cancel meshing? The mesh job stops and is discarded.",
                "Cancel meshing", "Keep meshing", this)) host.Cancel?.Invoke(job!);
            else e.Cancel = true;
        };
        FormClosed += (_, _) =>
        {
            poll.Stop();
            poll.Dispose();
            // Clears Current only if it still points here, so a window opened since is not
            // forgotten.
            if (ReferenceEquals(Current, this)) Current = null;
            Ui.FrontInventor();
            host.Changed?.Invoke();
        };
    }

    void Reload()
    {
        st = Study.Analyse(doc);
        sim = Store.ReadSim(doc) ?? new SimSettings();
    }

    /// <summary>The part's name without its folder or file extension, for the
    /// header: never the full path.</summary>
    string PartName
    {
        get
        {
            try
            {
                return string.IsNullOrEmpty(doc.FullFileName)
                    ? doc.DisplayName
                    : System.IO.Path.GetFileNameWithoutExtension(doc.FullFileName);
            }
            catch { return "the part"; }
        }
    }

    /// <summary>The report line under the header, so the engineer sees what
    /// each setting is applied to.</summary>
    string SubLine(string? what) =>
        Studies.Active(doc).Name + " · " + FlowSettings.Label(st!.Type).ToLowerInvariant()
        + (string.IsNullOrEmpty(what) ? "" : " · " + what);

    void Build()
    {
        SuspendLayout();
        // Each face is rebuilt from scratch, and the old body is disposed so its controls and
        // handlers go with it.
        if (body is not null) { Controls.Remove(body); body.Dispose(); }

        var g = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        g.Location = new Point(Padding.Left, Padding.Top);
        g.BackColor = Card.Bg;

        if (stage == "settings") BuildSettings(g);
        else if (stage == "generating") BuildGenerating(g);
        else BuildReady(g);

        body = g;
        Controls.Add(g);
        ResumeLayout(true);
        if (stage == "generating") Tick();
    }

    /// <summary>Target cells from 20 k to the hard cap: logarithmic in the slider.</summary>
    static double SliderFor(long n) => 1000.0 * Math.Log(n / (double)Job.MinCells) / Math.Log(Job.MaxCells / (double)Job.MinCells);

    /// <summary>
    /// The inverse of SliderFor. Slider 0 gives 20 000 cells and 1000 gives Job.MaxCells. 500 gives their
    /// geometric mean, √(20 000 · MaxCells).
    /// </summary>
    static long CellsFor(int t) => (long)Math.Round(Job.MinCells * Math.Pow(Job.MaxCells / (double)Job.MinCells, t / 1000.0));

    // ----- face 1: the mesh settings, picked before meshing ----

    void BuildSettings(TableLayoutPanel g)
    {
        g.Controls.Add(Card.Header("4 Mesh · " + PartName, SubLine("how fine the mesh is")));

        g.Controls.Add(Card.Caption("Number of cells"));
        seg = new Card.Segments(Job.Marks
            .Select(m => (m.Name, m.Cells > Job.MaxCells ? "over this PC's limit"
                : m.Cells >= 1_000_000 ? "~" + Fmt.F(m.Cells / 1e6, "0.#") + " M cells"
                : "~" + Fmt.F(m.Cells / 1000.0, "0") + " k cells")).ToArray(), Ui.Px(W0));
        seg.Picked += i =>
        {
            var m = Job.Marks[i];
            // Marks above the cap are clamped to MaxCells so they pin the slider at its right end.
            // Setting Value raises ValueChanged, which recomputes the level and the estimate.
            slider.Value = (int)Math.Max(0, Math.Min(1000, Math.Round(SliderFor(Math.Min(m.Cells, Job.MaxCells)))));
        };
        g.Controls.Add(seg);

        slider = new TrackBar
        {
            Minimum = 0, Maximum = 1000, TickStyle = TickStyle.None, Width = Ui.Px(530),
            SmallChange = 5, LargeChange = 50, BackColor = Card.Bg, Margin = new Padding(0),
        };
        // Clamped to 0–1000 because TrackBar.Value throws outside Minimum..Maximum, and SliderFor is
        // negative below 20 000 cells. This is set before ValueChanged is hooked, so the estimate
        // is filled by the explicit call at the end.
        slider.Value = (int)Math.Max(0, Math.Min(1000, Math.Round(SliderFor(Job.TargetCells(level)))));
        countL = new Label { AutoSize = true, Font = Card.F(10.5f, FontStyle.Bold), ForeColor = Card.Ink,
            Margin = new Padding(Ui.Px(8), Ui.Px(4), 0, 0) };
        var sliderLine = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, Ui.Px(4)) };
        sliderLine.Controls.Add(new Label { Text = "or any number:", AutoSize = true, ForeColor = Card.Grey, Margin = new Padding(0, Ui.Px(5), Ui.Px(4), 0) });
        sliderLine.Controls.Add(slider);
        sliderLine.Controls.Add(countL);
        g.Controls.Add(sliderLine);

        g.Controls.Add(Card.Caption("What this mesh means"));
        var tbl = new Card.Table(140, 78, 300);
        est = tbl.Add("Cells", "");
        timeR = tbl.Add("Run time", "");
        mem = tbl.Add("Memory", "");
        resolves = tbl.Add("Smallest opening", "");
        levelR = tbl.Add("Level", "");
        limR = tbl.Add("Limits", "");
        limR.Set(Fmt.F(Job.MinCells / 1000.0, "0") + " k – " + Fmt.F(Job.MaxCells / 1e6, "0.#") + " M cells",
            note: Job.RemoteSolver() is not null ? "what the solver PC's memory allows" : "what this PC's memory allows");
        g.Controls.Add(tbl);

        var (oldJob, oldCells, oldStatus) = Steps.CurrentMesh(doc, level);
        if (oldStatus == "stale" || oldStatus == "failed" || oldStatus == "stopped" || oldStatus == "cancelled")
            g.Controls.Add(new Label
            {
                Text = oldStatus == "stale"
                ? "The mesh generated before (" + Fmt.F(oldCells, "N0") + " cells) belongs to another setting or set-up: generate it again."
                : oldStatus == "failed" ? "Generating the mesh failed: " + (RunState.Read(oldJob).Message
                    ?? "see the run log")
                : "The last mesh job was stopped.",
                AutoSize = true, MaximumSize = new Size(Ui.Px(W0), 0), ForeColor = Ui.Amber, Margin = new Padding(0, Ui.Px(8), 0, 0),
            });

        var generate = Card.Primary("Generate mesh");
        var close = Card.Secondary("Close");
        var back = Card.Secondary("‹ " + Steps.Titles[2].Replace("&", "&&"));
        generate.Click += (_, _) => Generate();
        close.Click += (_, _) => Close();
        // The level is kept before closing, so the Changed raised on close sees it. The next
        // window opens only after this one has closed.
        back.Click += (_, _) => { Keep(); var b = host.Back; Close(); b?.Invoke(); };
        g.Controls.Add(Card.Buttons(new Control[] { back }, close, generate));
        AcceptButton = generate;

        slider.ValueChanged += (_, _) =>
        {
            level = Job.LevelFor(CellsFor(slider.Value));
            UpdateEstimate();
        };
        UpdateEstimate();
    }

    void UpdateEstimate()
    {
        var e = Job.Make(st!, sim, level);
        countL.Text = e.Target >= 1_000_000
            ? Fmt.F(e.Target / 1e6, "0.#") + " M"
            : Fmt.F(e.Target / 1000.0, "0") + " k";
        // FindIndex gives -1 when the level is not one of the named marks.
        seg.Select(Array.FindIndex(Job.Marks, m => m.Name == level));

        est.Set("~" + Fmt.F(e.Cells / 1000.0, "N0") + " k", note: "the mesher lands near it");
        RunTime(timeR, e);   // the decision number also has its likely value

        // Memory against this PC: too tight above 80 % of its memory.
        double avail = Cpu.RamGB;
        // On a 16 GB PC, anything above 12.8 GB is too tight.
        bool tight = e.MemGB > 0.8 * avail;
        string remote = Job.RemoteSolver();
        mem.Set(Fmt.Mem(e.MemGB), tight ? "Too tight" : "OK",
            note: (remote is not null ? "on the solver PC (this PC has " + Fmt.F(avail, "0") + " GB)"
                : "of this PC's " + Fmt.F(avail, "0") + " GB") + (tight ? ": choose fewer cells" : ""));

        // The level from the size actually produced, not from the slider,
        // without calling a near level mismatched.
        var near = Job.Marks.OrderBy(m => Math.Abs(Math.Log(Math.Max(1, m.Cells)) - Math.Log(Math.Max(1, e.Cells)))).First();
        // A level is shown by name only when it is a mark. Between marks it reads "near" the
        // closest mark by log distance, with Max(1, …) keeping Log off zero. With marks at 200 k
        // and 800 k, a 350 k mesh is nearer 200 k (0.56 against 0.83).
        levelR.Set(Job.Marks.Any(m => m.Name == level) ? level : "near " + near.Name,
            note: near.Name == "Draft" ? "a fast trend check" : near.Name == "Standard" ? "the normal engineering answer"
                : "checks that the answer no longer changes with the mesh");

        Resolves(e);
    }

    /// <summary>Time shown so it cannot be confused with "minutes simulated":
    /// transient shows the step count, steady shows "at most".</summary>
    void RunTime(Card.Row r, Job.Estimate e)
    {
        string remote = Job.RemoteSolver();
        // The likely time is shown only for a steady run whose likely time is clearly below the
        // cap. With a 60 min cap, a likely 55 min (above 51) shows the cap with its iteration
        // count. A likely 40 min shows "likely 40 · at most 60".
        if (e.Transient || e.LikelyMinutes <= 0 || e.LikelyMinutes > 0.85 * e.Minutes)
            r.Set(Fmt.About(e.Minutes),
                note: Fmt.F(e.Iterations, "N0") + " " + (e.Transient ? "time steps" : "iterations"));
        else
            r.Set("likely " + Fmt.About(e.LikelyMinutes),
                note: "at most " + Fmt.About(e.Minutes) + " · stops when converged");
    }

    /// <summary>Does the mesh at the engine's first cut resolve the smallest
    /// opening? Cells across the narrowest channel the port admits.</summary>
    void Resolves(Job.Estimate e)
    {
        if (resolves is null) return;
        resolves.Set("–", note: "no opening to check");
        try
        {
            // The "–" set above stays for every early return: external flow, no ports, or no cell
            // size.
            if (st is null || st.Ports.Count == 0 || e.CellM <= 0 || st.Type == FlowType.ExternalAuto) return;
            // Ports with zero area are ignored, and the smallest remaining one is checked.
            var p = st.Ports.Where(x => x.AreaM2 > 0).OrderBy(x => x.AreaM2).FirstOrDefault();
            if (p is null) return;
            var (d, round) = Narrow(p);  // die diameter when the port is one
            // Cells across = width / first-cut cell size. A 2.4 mm opening with 0.2 mm cells gives
            // 12.
            double across = d / e.CellM;
            SetOpening(resolves, p.Label?.Split(" (")[0] ?? "an opening", d, across, round: round);
        }
        catch { }
    }

    /// <summary>The narrowest the fluid gets across the port, in metres, and
    /// whether that is a full across (a round die) or the narrowest strip
    /// (a die passed tangentially gives an annulus). Falls back to the hole's
    /// own diameter when its edges cannot be read.</summary>
    static (double d, bool round) Narrow(Study.Port p)
    {
        double a = p.AreaM2, P = 0;
        try
        {
            foreach (Inventor.Face f in p.Faces)
                foreach (Inventor.Edge ed in f.Edges)
                {
                    ed.Evaluator.GetParamExtents(out double p0, out double p1);
                    ed.Evaluator.GetLengthAtParam(p0, p1, out double len);
                    P += len / 100.0;   // edge lengths are in cm
                }
        }
        catch { P = 0; }
        if (a <= 0) return (0, true);
        // With no readable edges, this is the diameter of the circle with the same area, √(4a/π).
        if (P <= 0) return (Math.Sqrt(4 * a / Math.PI), true);   // a round hole
        // Treats the port as a rectangle with the same perimeter and area: 2(w+L)=P and wL=a give
        // w=(P−√(P²−16a))/4. A 10 × 2 mm strip has P=24 and a=20, so disc=256 and w=(24−16)/4=2
        // mm.
        double disc = P * P - 16 * a;
        // A negative discriminant means no rectangle fits, as with any round hole. 4a/P is then
        // the hydraulic diameter: a 10 mm circle has a≈78.5 and P≈31.4, which gives 10 mm.
        if (disc < 0) return (4 * a / P, true);                  // an excluded disc
        return ((P - Math.Sqrt(disc)) / 4, false);               // tangential: narrowest strip
    }

    /// <summary>"~12 cells across · 2.4 mm opening · Good".
    /// <paramref name="round"/> marks whether the opening is across (round) or
    /// the narrowest it gets.</summary>
    void SetOpening(Card.Row r, string name, double d, double n, bool round = true)
    {
        string cells = "~" + Fmt.F(Math.Max(1, Math.Round(n)), "0") + " cells across";
        string note = name + " · " + Units.Show3(Q.SmallLength, d, st!.US) + (round ? " across" : " at its narrowest");
        // Fewer than 4 cells is too few, and fewer than 10 is coarse. The Max(1, …) above keeps
        // the text from reading 0 cells.
        if (n < 4) r.Set(cells, "Too few", note: note + " · choose more cells");
        else if (n < 10) r.Set(cells, "Coarse", note: note + " · coarse for its velocity profile");
        else r.Set(cells, "Good", note: note);
    }

    void Keep()
    {
        try { host.Keep?.Invoke(level); }
        catch (Exception e) { Log.Write("mesh level: " + e.Message); }
    }

    void Generate()
    {
        var j = host.Generate?.Invoke(level);
        // When no job is returned, the settings face is rebuilt from freshly read state.
        if (j is null) { Reload(); Build(); return; }
        job = j;
        stage = "generating";
        Build();
    }

    // ----- face 2a: generating ---------------------------------

    void BuildGenerating(TableLayoutPanel g)
    {
        g.Controls.Add(Card.Header("4 Mesh · " + PartName, SubLine("generating " + Job.LevelText(level))));

        line = new Label { AutoSize = true, MaximumSize = new Size(Ui.Px(W0), 0), Font = Card.F(9.5f, FontStyle.Bold), Margin = new Padding(0, Ui.Px(6), 0, Ui.Px(6)) };
        wait = new Label { AutoSize = true, MaximumSize = new Size(Ui.Px(W0), 0), ForeColor = Card.Fair };
        bar = new ProgressBar { Width = Ui.Px(W0), Height = Ui.Px(10), Minimum = 0, Maximum = 1000, Style = ProgressBarStyle.Continuous, Margin = new Padding(0, 0, 0, Ui.Px(6)) };
        g.Controls.Add(line);
        g.Controls.Add(bar);
        g.Controls.Add(wait);

        var tbl = new Card.Table(140, 78, 300);
        steps = new[]
        {
            tbl.Add("Step 1", "Fill", note: "the fluid region with cells"),
            tbl.Add("Step 2", "Fit", note: "the cells to the part's surface"),
            tbl.Add("Step 3", "Layers", note: "thin cells along the walls"),
        };
        g.Controls.Add(tbl);
        g.Controls.Add(new Label
        {
            Text = "Leave the part as it is until the mesh is ready: it was exported when you started.",
            AutoSize = true, MaximumSize = new Size(Ui.Px(W0), 0), ForeColor = Card.Grey, Margin = new Padding(0, Ui.Px(8), 0, 0),
        });
        changedL = new Label
        {
            Text = "The part changed after this job started: the mesh will belong to the old part (Undo brings it back).",
            AutoSize = true, MaximumSize = new Size(Ui.Px(W0), 0), ForeColor = Ui.Amber, Margin = new Padding(0, Ui.Px(4), 0, 0),
            Visible = false,
        };
        g.Controls.Add(changedL);
        // Taken only once per job: rebuilding this face during the same job keeps the hash from
        // its start.
        if (startHash is null) { try { startHash = Steps.Hash(doc); } catch { } }

        var cancel = Card.Secondary("Cancel meshing");
        cancel.Click += (_, _) =>
        {
            // Cancelled is not a failure: back to the settings.
            host.Cancel?.Invoke(job!);
            // Goes back to settings at once, without waiting for the poll to see the cancel.
            stage = "settings";
            Reload();
            Build();
        };
        g.Controls.Add(Card.Buttons(null, cancel));
        AcceptButton = null;
    }

    void Tick()
    {
        // This also covers the call from Build and any ticks after the job has ended.
        if (IsDisposed || stage != "generating" || job is null) return;
        var r = RunState.Read(job);
        // Every fourth tick, check whether the part changed since the job started.
        if (changedL is not null && startHash is not null && ++ticks % 4 == 0)
        {
            // At the 2 s poll, the hash is compared every 8 s.
            try
            {
                bool changed = Steps.Hash(doc) != startHash;
                if (changedL.Visible != changed) changedL.Visible = changed;
            }
            catch { }
        }
        if (line is not null)
        {
            line.Text = r.Line;
            // A live job shows at least 2 % so the bar visibly moves. Overall is clamped to 0–1
            // and scaled to the bar's 0–1000.
            bar.Value = (int)Math.Round(1000 * Math.Min(1, Math.Max(r.Live ? 0.02 : 0, r.Overall)));
            var why = r.WaitReason ?? "";
            // The reason is on the line already: do not say it twice
            // (one wait line, not two mechanisms).
            wait.Text = why.Length > 0 && r.Line.IndexOf(why, StringComparison.OrdinalIgnoreCase) < 0 ? why : "";
            if (steps is not null && r.Status == "running")
            {
                // MeshStage counts from 1, and cur is -1 outside the meshing stage, so no row is
                // marked then. MeshStage 2 gives Step 1 Done, Step 2 Now and Step 3 blank.
                int cur = r.Stage == "meshing" ? Math.Max(0, r.MeshStage - 1) : -1;
                for (int i = 0; i < 3; i++)
                {
                    steps[i].Verdict.Text = i < cur ? "Done" : i == cur ? "Now" : "";
                    steps[i].Verdict.ForeColor = i < cur ? Card.Good : Card.Blue;
                }
            }
        }
        // The hash is dropped once the job leaves running or queued, so the next generation takes
        // a fresh one in BuildGenerating.
        if (r.Status != "running" && r.Status != "queued") startHash = null;
        if (r.Status == "done")
        {
            // The mesh is ready: the window shows the mesh's own proof.
            stage = "ready";
            Reload();
            Build();
            host.Changed?.Invoke();
            host.Ended?.Invoke(job, r);
        }
        else if (!r.Live && r.Status != "none")
        {
            // The job ended without a mesh: back to the settings, with the
            // reason in its report line.
            stage = "settings";
            Reload();
            Build();
            host.Changed?.Invoke();
            // Ended is not raised for cancel or stop, since the engineer chose those.
            if (r.Status != "cancelled" && r.Status != "stopped")
                host.Ended?.Invoke(job, r);
        }
    }

    // ----- face 2b: the mesh's own proof ------------------------

    void BuildReady(TableLayoutPanel g)
    {
        long cells = 0;
        double? nonOrth = null, skew = null;
        int failed = 0;
        double? meanLayers = null;
        int wanted = 3;
        try
        {
            string path = System.IO.Path.Combine(job!, "results", "mesh_report.json");
            using var j = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(path));
            var r = j.RootElement;
            // A report without "cells" throws here and skips the rest, leaving cells at 0 and no
            // quality rows.
            cells = r.GetProperty("cells").GetInt64();
            if (r.TryGetProperty("max_non_orthogonality", out var no) && no.ValueKind == System.Text.Json.JsonValueKind.Number)
                nonOrth = no.GetDouble();
            if (r.TryGetProperty("max_skewness", out var sk) && sk.ValueKind == System.Text.Json.JsonValueKind.Number)
                skew = sk.GetDouble();
            if (r.TryGetProperty("failed_checks", out var fc) && fc.ValueKind == System.Text.Json.JsonValueKind.Number)
                failed = fc.GetInt32();
            if (r.TryGetProperty("layers", out var ly) && ly.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                // The mean over every entry in "layers", each read from its own "layers" number.
                var ls = ly.EnumerateObject().Select(x => x.Value.GetProperty("layers").GetDouble()).ToList();
                if (ls.Count > 0) meanLayers = ls.Average();
            }
            // Read last, so if the report's words hold no "of N on average", int.Parse throws but
            // everything before it keeps its value. wanted then stays 3.
            wanted = int.Parse(Regex.Match(string.Join(" ", r.GetProperty("words").EnumerateArray().Select(x => x.GetString())),
                @"of (\d+) on average").Groups[1].Value);
        }
        catch { }

        g.Controls.Add(Card.Header("4 Mesh ready · " + PartName, SubLine(null)));

        var t = new Card.Table(140, 78, 300);
        Info.Attach(t.Add("Cells", Fmt.F(cells, "N0"), note: "target " + Job.LevelText(level)).Item, "cells");
        if (nonOrth is not null)
            Info.Attach(t.Add("Non-orthogonality", "max " + Fmt.F(nonOrth.Value, "0") + "°",
                nonOrth < 65 ? "Good" : nonOrth < 75 ? "Acceptable" : "Poor").Item, "nonorth");
        if (skew is not null)
            Info.Attach(t.Add("Skewness", "max " + Fmt.F(skew.Value, "0.0"),
                skew < 4 ? "Good" : skew < 8 ? "Acceptable" : "High").Item, "skew");
        t.Add("Mesh checks", failed == 0 ? "all passed" : failed + " failed", failed == 0 ? "OK" : "Failed",
            note: failed == 0 ? null : "the solver may struggle: try another level");
        if (meanLayers is not null)
            Info.Attach(t.Add("Wall layers", Fmt.F(meanLayers.Value, "0.0") + " of " + wanted,
                meanLayers >= wanted - 0.5 ? "Good" : meanLayers >= 1.5 ? "Partial" : "Too few").Item, "layers");
        // The first cut's cells across the smallest opening, so the
        // engineer can judge the level.
        Job.Estimate? e = null;
        try
        {
            e = Job.Make(st!, sim, level);
            var fine = st?.Ports.Where(u => u.AreaM2 > 0).OrderBy(u => u.AreaM2).FirstOrDefault();
            if (fine is not null && st!.Type != FlowType.ExternalAuto && e.CellM > 0)
            {
                var (d, round) = Narrow(fine);  // die diameter when the port is one
                SetOpening(t.Add("Smallest opening", ""), fine.Label?.Split(" (")[0] ?? "an opening", d, d / e.CellM, round);
            }
            RunTime(t.Add("Run time", ""), e);   // step count, or "at most"
        }
        catch { }
        g.Controls.Add(t);

        g.Controls.Add(Card.Caption("Colours on the cut through the cells"));
        colourBy = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(150), Margin = new Padding(0, 0, Ui.Px(12), 0) };
        foreach (var (_, label) in MeshView.Fields) colourBy.Items.Add(label);
        // Set before SelectedIndexChanged is hooked, so Legend is called explicitly below. Max(0,
        // …) falls back to the first field when the stored key is not in the list.
        colourBy.SelectedIndex = Math.Max(0, Array.FindIndex(MeshView.Fields, x => x.Field == MeshView.ColourBy));

        var legend = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        legendBar = new Panel { Height = Ui.Px(28), Width = Ui.Px(220), Margin = new Padding(Ui.Px(4), Ui.Px(4), Ui.Px(4), 0) };
        legendBar.Paint += (_, e) =>
        {
            var f = MeshView.Fields[Math.Max(0, colourBy.SelectedIndex)].Field;
            // Draws one vertical line per pixel, with the fraction running from 0 to 1. Max(1, …)
            // keeps a 1 px bar from dividing by zero.
            for (int i = 0; i < legendBar.Width; i++)
                using (var p = new Pen(MeshView.LegendColour(f, i / (double)Math.Max(1, legendBar.Width - 1))))
                    e.Graphics.DrawLine(p, i, 0, i, Ui.Px(12));

            // Ticks under the bar for the cell size, on a logarithmic scale:
            // smallest at the left.
            var sr = f == "size" ? MeshView.SizeRange(job!) : null;
            // This also keeps vals non-empty below, since its first value is sr[1], and keeps the
            // log span from being zero.
            if (sr is null || sr[1] <= sr[0]) return;
            bool us = Units.US(Ui.ActivePart);
            using var font = new Font("Segoe UI", 7.5f);
            // Halving values from the largest down, the smallest end when it
            // is far enough away, and never two labels that collide.
            using var tick = new Pen(Color.FromArgb(31, 41, 55));
            var vals = new List<double>();
            // Halves from the largest size down to just under the smallest, with 3 % slack, and
            // makes at most eight ticks. For 0.2–5 mm this gives 5, 2.5, 1.25, 0.625 and 0.3125.
            for (double d = sr[1]; d >= sr[0] * 0.97 && vals.Count < 8; d /= 2) vals.Add(d);
            // The smallest end is added only when it lies at least 1.4× below the last halving. In
            // the 0.2–5 mm case 0.2 < 0.3125/1.4 ≈ 0.223, so it is added.
            if (sr[0] < vals[^1] / 1.4) vals.Add(sr[0]);
            int avoid = int.MaxValue;
            foreach (double v in vals)
            {
                // Log position across the bar: sr[0] lands at 0 and sr[1] at Width−1.
                int x = (int)Math.Round((legendBar.Width - 1) * (Math.Log(v) - Math.Log(sr[0])) / (Math.Log(sr[1]) - Math.Log(sr[0])));
                e.Graphics.DrawLine(tick, x, Ui.Px(12) - Ui.Px(4), x, Ui.Px(12));
                // "0.5", not "0.5 mm" or "0.5 in": the unit is in the
                // cap, and the row is about leaving the bar readable.
                string s = Units.Show3(Q.SmallLength, v, us).Split(' ')[0];
                var sz = TextRenderer.MeasureText(s, font);
                // Centred on the tick but kept inside the bar.
                int tx = Math.Max(0, Math.Min(legendBar.Width - sz.Width, x - sz.Width / 2));
                // Labels run from right to left, and avoid holds the left edge of the last label
                // drawn. A label reaching within 2 px of it is skipped, though its tick line has
                // already been drawn.
                if (tx + sz.Width > avoid - 2) continue;   // drop the tick rather than overlap the label
                TextRenderer.DrawText(e.Graphics, s, font, new Point(tx, Ui.Px(12) + 1), Card.Grey);
                avoid = tx;
            }
        };
        legLo = new Label { AutoSize = true, ForeColor = Card.Grey, Margin = new Padding(0, Ui.Px(5), 0, 0) };
        legHi = new Label { AutoSize = true, ForeColor = Card.Grey, Margin = new Padding(0, Ui.Px(5), 0, 0) };
        legend.Controls.AddRange(new Control[] { colourBy, legLo, legendBar, legHi });
        g.Controls.Add(legend);
        legCap = new Label { AutoSize = true, ForeColor = Card.Grey, MaximumSize = new Size(Ui.Px(W0), 0), Margin = new Padding(0, Ui.Px(4), 0, 0) };
        g.Controls.Add(legCap);

        noteL = new Label { AutoSize = true, MaximumSize = new Size(Ui.Px(W0), 0), ForeColor = Ui.Note, Margin = new Padding(0, Ui.Px(4), 0, 0) };
        g.Controls.Add(noteL);

        colourBy.SelectedIndexChanged += (_, _) =>
        {
            MeshView.ColourBy = MeshView.Fields[Math.Max(0, colourBy.SelectedIndex)].Field;
            // Refreshes the colouring on the part only when it is already shown; a hidden part
            // stays hidden.
            if (host.Shown?.Invoke() == true) noteL.Text = host.ShowOnPart?.Invoke(job!) ?? "";
            Legend();
        };
        Legend();

        var back = Card.Secondary("‹ Mesh settings");
        var view = Card.Secondary("3D view…");
        showBtn = Card.Secondary("Show on part");
        var next = Card.Primary("Next: Run ›");
        back.Click += (_, _) => { stage = "settings"; Reload(); Build(); };
        view.Click += (_, _) => host.Inspect?.Invoke(job!);
        showBtn.Click += (_, _) =>
        {
            if (host.Shown?.Invoke() == true) { host.HideOnPart?.Invoke(); noteL.Text = ""; }
            else noteL.Text = host.ShowOnPart?.Invoke(job!) ?? "";
            ShowText();
        };
        next.Click += (_, _) => { var n = host.Next; Close(); n?.Invoke(); };
        showBtn.Enabled = MeshView.Available(job!);
        ShowText();
        g.Controls.Add(Card.Buttons(new Control[] { back, view, showBtn }, next));
        AcceptButton = next;
    }

    void ShowText()
    {
        if (showBtn is not null) showBtn.Text = host.Shown?.Invoke() == true ? "Hide on part" : "Show on part";
    }

    void Legend()
    {
        var field = MeshView.Fields[Math.Max(0, colourBy.SelectedIndex)].Field;
        var (cap, lo, hi, auto, any, _) = MeshView.Legend(job!, field);
        legLo.Text = lo;
        legHi.Text = hi + (any ? "" : "  (no data in this mesh)");
        // For cell size with data, the tick labels carry the numbers, so the ends show only the
        // unit. Without a size range the high label stays as it was.
        if (field == "size" && any) { legLo.Text = ""; legHi.Text = MeshView.SizeRange(job!) is not null ? (Units.US(Ui.ActivePart) ? "in" : "mm") : legHi.Text; }
        if (legCap is not null)
        {
            legCap.Text = cap;
            if (field == "size") Info.Attach(legCap, "cellsize");
        }
        tip.SetToolTip(legendBar, cap);
        legendBar.Invalidate();
    }

    /// <summary>Test hook: set the target cells so every face can be reached.</summary>
    public string SetCells(long n)
    {
        if (slider is null) return "not in settings";
        slider.Value = (int)Math.Max(0, Math.Min(1000, Math.Round(SliderFor(n))));
        return Dump();
    }

    /// <summary>Test hook: save the current window to a PNG, so the layout
    /// can be read without covering the screen with a screenshot.</summary>
    public string Snap(string path)
    {
        // Pending layout and paint are processed before the capture.
        Application.DoEvents();
        using var bmp = new Bitmap(Width, Height);
        DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
        bmp.Save(path);
        return path + " · " + Width + "×" + Height;
    }

    /// <summary>Test hook: press the button whose text matches, if it is
    /// visible and enabled.</summary>
    public string Press(string text)
    {
        Button? Find(Control c)
        {
            foreach (Control k in c.Controls)
            {
                // Matches the exact text and takes the first visible, enabled button, depth first.
                if (k is Button b && b.Text == text && b.Visible && b.Enabled) return b;
                if (Find(k) is { } f) return f;
            }
            return null;
        }
        var button = Find(this);
        if (button is null) return "no button " + text;
        button.PerformClick();
        Application.DoEvents();
        // A press that closed the window reports "closed", since Dump would read a disposed form.
        return IsDisposed ? "closed" : Dump();
    }

    public sealed class Host
    {
        public Func<string, string?>? Generate;
        public Action<string>? Cancel;
        public Action? Next;
        public Action? Back;
        public Func<string, string>? ShowOnPart;
        public Action? HideOnPart;
        public Func<bool>? Shown;
        public Action<string>? Inspect;
        public Action? Changed;     // study or settings changed: the Simulation window reloads
        public Action<string>? Keep;   // the level the engineer chose: kept on the part
        public Action<string, RunState>? Ended;   // the mesh job ended (not on cancel or stop)
    }

    /// <summary>
    /// The field order must match the Win32 RECT: left, top, right, bottom.
    /// </summary>
    struct RECT { public int L, T, R, B; }

    [DllImport("user32.dll")]
    static extern bool GetWindowRect(nint h, out RECT r);
}
