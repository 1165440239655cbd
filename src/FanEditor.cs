using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text.Json;

namespace Calsavel;

/// <summary>
/// A fan's curve as its datasheet gives it: a table of flow Q and static pressure rise Δp, in the
/// table's own units (the study's SI or US ones to start with), with a preview of the curve as the
/// run will read it (monotone cubic, or straight lines when Linear is ticked). The curve goes in and
/// out in SI (m³/s, Pa). A datasheet can be read into it through the AI help; when it holds several
/// fans, each is offered to pick.
/// </summary>
public sealed class FanEditor : FlowLayoutPanel
{
    static readonly (string Name, double PerSi)[] QUnits = { ("m³/h", 3600), ("m³/s", 1), ("l/s", 1000), ("CFM", 2118.880003) };
    static readonly (string Name, double PerSi)[] PUnits = { ("Pa", 1), ("inH₂O", 1 / 249.08891), ("mmH₂O", 1 / 9.80665) };
    static readonly CultureInfo C = CultureInfo.InvariantCulture;

    readonly ComboBox qUnit = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(70) },
        pUnit = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(70) };
    readonly DataGridView grid = new()
    {
        AllowUserToAddRows = true, AllowUserToDeleteRows = true, AllowUserToResizeRows = false, RowHeadersVisible = false,
        SelectionMode = DataGridViewSelectionMode.CellSelect, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
        BackgroundColor = SystemColors.Window, Margin = new Padding(0, Ui.Px(2), 0, 0)
    };
    readonly CheckBox linear = new() { Text = "Straight lines between the points", AutoSize = true };
    readonly Panel plot = new() { Margin = new Padding(0, Ui.Px(4), 0, 0), BackColor = Color.White };
    readonly LinkLabel readLink = new() { Text = "Read the curve from its datasheet (PDF or picture)…", AutoSize = true };
    readonly FlowLayoutPanel picks = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0), Visible = false };
    readonly Label hint = new() { AutoSize = true, ForeColor = Color.DimGray, UseMnemonic = false, MaximumSize = new Size(Ui.Px(300), 0) };
    List<(double Q, double Dp)> shown = new();                       // the curve the preview draws (SI)
    readonly List<(string Name, List<(double Q, double Dp)> Curve)> read = new();   // the fans a datasheet held
    string source;                                                   // the datasheet fan the curve came from
    int qi, pi;                                                      // the table's units
    bool filling, committing;                                        // committing: Mono's grid raises CellValueChanged again on the EndEdit of a commit
    Action cancelRead;

    /// <summary>Raised when the user changes the curve or its Linear tick.</summary>
    public event Action Changed;

    /// <summary>How the last datasheet reading went: idle, reading, read (with the fans it held) or failed.</summary>
    public string ReadState { get; private set; } = "idle";

    public FanEditor()
    {
        SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        AutoSize = true; FlowDirection = FlowDirection.TopDown; WrapContents = false; Margin = new Padding(0);
        qUnit.Items.AddRange(QUnits.Select(u => (object)u.Name).ToArray());
        pUnit.Items.AddRange(PUnits.Select(u => (object)u.Name).ToArray());
        qUnit.SelectedIndex = 0; pUnit.SelectedIndex = 0;
        qUnit.SelectedIndexChanged += (_, _) => { if (!filling) ToUnits(qUnit.SelectedIndex, pi); };
        pUnit.SelectedIndexChanged += (_, _) => { if (!filling) ToUnits(qi, pUnit.SelectedIndex); };
        var units = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        units.Controls.AddRange(new Control[] { L("Flow in"), qUnit, L("· pressure in"), pUnit, Info.Mark("fanTwo") });
        Controls.Add(units);

        grid.Columns.Add("q", "");
        grid.Columns.Add("p", "");
        foreach (DataGridViewColumn c in grid.Columns) { c.SortMode = DataGridViewColumnSortMode.NotSortable; c.Width = Ui.Px(120); }
        grid.Size = new Size(Ui.Px(262), Ui.Px(150));
        grid.CellValueChanged += (_, _) => { if (filling) return; Redraw(); Changed?.Invoke(); };
        grid.UserDeletedRow += (_, _) => { if (filling) return; Redraw(); Changed?.Invoke(); };
        grid.Leave += (_, _) => Tidy();
        Controls.Add(grid);
        Heads();

        linear.CheckedChanged += (_, _) => { if (filling) return; plot.Invalidate(); Changed?.Invoke(); };
        Controls.Add(linear);
        plot.Size = new Size(Ui.Px(262), Ui.Px(110));
        plot.Paint += (_, e) => Draw(e.Graphics);
        Controls.Add(plot);

        readLink.LinkClicked += (_, _) =>
        {
            using var dlg = new OpenFileDialog { Title = "The fan's datasheet", Filter = "Datasheets (*.pdf;*.png;*.jpg;*.jpeg)|*.pdf;*.png;*.jpg;*.jpeg|All files|*.*" };
            if (dlg.ShowDialog(FindForm()) == DialogResult.OK) ReadDatasheet(dlg.FileName);
        };
        Controls.Add(readLink);
        Controls.Add(picks);
        Controls.Add(hint);
    }

    static Label L(string t) => new() { Text = t, AutoSize = true, Padding = new Padding(0, Ui.Px(6), Ui.Px(2), 0) };

    /// <summary>Whether the run joins the points with straight lines instead of the monotone cubic.</summary>
    public bool Linear => linear.Checked;

    /// <summary>The study's unit system: m³/h and Pa, or CFM and inH₂O. The numbers in the table follow.</summary>
    public void SetUnits(bool us) => ToUnits(us ? 3 : 0, us ? 1 : 0);

    /// <summary>The table's own units by name (m³/h, m³/s, l/s, CFM; Pa, inH2O, mmH2O); an unknown name leaves that one.</summary>
    public void SetUnitsByName(string q, string p)
    {
        static string N(string s) => (s ?? "").Replace('₂', '2').Replace('³', '3').Replace(" ", "").ToLowerInvariant();
        int a = Array.FindIndex(QUnits, u => N(u.Name) == N(q)), b = Array.FindIndex(PUnits, u => N(u.Name) == N(p));
        ToUnits(a < 0 ? qi : a, b < 0 ? pi : b);
    }

    /// <summary>
    /// Puts a curve (SI pairs, null for none) in the table. With meta, what belongs to the curve goes
    /// with it: the Linear tick is set from linear and a datasheet it came from is forgotten; without,
    /// only the points change.
    /// </summary>
    public void SetCurve(IEnumerable<(double Q, double Dp)> curve, bool linear = false, bool meta = true)
    {
        filling = true;
        try
        {
            var pts = (curve ?? Enumerable.Empty<(double Q, double Dp)>()).OrderBy(x => x.Q).ToList();
            Fill(pts.Select(x => (T(x.Q * QUnits[qi].PerSi), T(x.Dp * PUnits[pi].PerSi))).ToList());
            if (meta)
            {
                this.linear.Checked = linear;
                source = null;
                read.Clear(); picks.Controls.Clear(); picks.Visible = false;
            }
            shown = pts;
            plot.Invalidate();
        }
        finally { filling = false; }
    }

    /// <summary>The curve in SI, sorted by flow; null when the table does not hold one, and err says why.</summary>
    public List<(double Q, double Dp)> GetCurve(out string err)
    {
        try { grid.EndEdit(); } catch { }
        return Parse(out err);
    }

    /// <summary>Takes the edit in hand into the table and the preview.</summary>
    public void Commit()
    {
        if (committing) return;
        committing = true;
        try { grid.EndEdit(); } catch { }
        finally { committing = false; }
        Redraw();
    }

    /// <summary>Redraws the preview at the editor's size.</summary>
    public void UpdateCurve() => plot.Invalidate();

    /// <summary>
    /// The table as leaving it leaves it: empty rows gone, the points in the order of their flow and
    /// their numbers written alike. Rows that do not read stay, at the end, to be mended.
    /// </summary>
    public void Tidy()
    {
        try { grid.EndEdit(); } catch { }
        var good = new List<(double q, double p)>();
        var bad = new List<(string, string)>();
        foreach (var (q, p) in Cells())
        {
            if (q.Length == 0 && p.Length == 0) continue;
            if (Num(q, out var a) && Num(p, out var b)) good.Add((a, b)); else bad.Add((q, p));
        }
        filling = true;
        try { Fill(good.OrderBy(x => x.q).Select(x => (T(x.q), T(x.p))).Concat(bad).ToList()); }
        finally { filling = false; }
        Redraw();
    }

    /// <summary>Headless: types a cell (col 0 = flow, 1 = static pressure) as editing it does; returns the state.</summary>
    public string TypeCell(int row, int col, string text)
    {
        while (grid.Rows.Count - 1 <= row) grid.Rows.Add();
        grid.Rows[row].Cells[col].Value = text;
        return State;
    }

    /// <summary>What the editor holds: its units, its rows as typed, and whether they read as a curve.</summary>
    public string State
    {
        get
        {
            var rows = Cells().Where(c => c.q.Length > 0 || c.p.Length > 0).Select(c => c.q + " / " + c.p).ToList();
            var ok = Parse(out var err);
            return $"{QUnits[qi].Name}, {PUnits[pi].Name}{(Linear ? " · linear" : "")} · {rows.Count} rows: {string.Join(" | ", rows)}"
                 + (source != null ? " · from " + source : "") + " · " + (ok != null ? $"curve ok, {ok.Count} points" : err);
        }
    }

    /// <summary>A curve in a line, for the boundary list: its points, the highest pressure and the largest flow.</summary>
    public static string Summary(List<(double Q, double Dp)> pts, bool us)
    {
        if (pts == null || pts.Count == 0) return "fan curve: none yet";
        var (q, p) = us ? (QUnits[3], PUnits[1]) : (QUnits[0], PUnits[0]);
        return $"fan curve, {pts.Count} point{(pts.Count == 1 ? "" : "s")}: up to {Fmt.SigN(pts.Max(x => x.Dp) * p.PerSi, 3)} {p.Name}, "
             + $"up to {Fmt.SigN(pts.Max(x => x.Q) * q.PerSi, 3)} {q.Name}";
    }

    /// <summary>
    /// Sends the datasheet to the AI help and waits for the fans it finds there; the outcome lands in
    /// ReadState and under the table. One fan goes straight into the table; several are offered to pick.
    /// </summary>
    public void ReadDatasheet(string file)
    {
        if (!AiAssist.Allowed()) { Say("failed: AI help is off in Settings", "Reading a datasheet needs the AI help, which is off in Settings."); return; }
        if (!File.Exists(file)) { Say("failed: no file " + file, "There is no file " + file + "."); return; }
        cancelRead?.Invoke();
        read.Clear(); picks.Controls.Clear(); picks.Visible = false;
        string dir;
        try { dir = AiAssist.Send(new { action = "read_fan_curve", file = Path.GetFileName(file), units = "SI" }, file); }
        catch (Exception ex) { Say("failed: " + ex.Message, "Could not send the datasheet: " + ex.Message); return; }
        Say("reading " + Path.GetFileName(file), "Reading the datasheet on " + AiAssist.Who() + "…");
        cancelRead = AiAssist.Wait(dir,
            s => hint.Text = $"Reading the datasheet on {AiAssist.Who()}… {s} s",
            r => { cancelRead = null; Got(r, Path.GetFileName(file)); },
            msg => { cancelRead = null; Say("failed: " + msg, "Could not read the datasheet: " + msg); });
    }

    /// <summary>Headless: picks the datasheet's fan at this index, as clicking it; returns the state.</summary>
    public string PickForTest(int i)
    {
        if (i < 0 || i >= read.Count) return $"no fan {i} (the datasheet gave {read.Count})";
        Take(i);
        return State;
    }

    // The answer: { "fans": [ { "name": "...", "curve": [[Q m³/s, Δp Pa], ...] }, ... ] }.
    void Got(JsonElement r, string file)
    {
        try
        {
            if (r.TryGetProperty("fans", out var fans) && fans.ValueKind == JsonValueKind.Array)
                foreach (var f in fans.EnumerateArray())
                {
                    var pts = new List<(double Q, double Dp)>();
                    if (f.TryGetProperty("curve", out var cv) && cv.ValueKind == JsonValueKind.Array)
                        foreach (var pt in cv.EnumerateArray())
                            if (pt.ValueKind == JsonValueKind.Array && pt.GetArrayLength() >= 2)
                                pts.Add((pt[0].GetDouble(), pt[1].GetDouble()));
                    if (pts.Count >= 2)
                        read.Add((f.TryGetProperty("name", out var nm) ? nm.GetString() ?? "fan" : "fan " + (read.Count + 1), pts.OrderBy(x => x.Q).ToList()));
                }
        }
        catch { }
        if (read.Count == 0) { Say("failed: no fan curve in " + file, "No fan curve was found in " + file + ": type its points from the datasheet."); return; }
        ReadState = $"read {read.Count} fan{(read.Count == 1 ? "" : "s")}: " + string.Join(" | ", read.Select(x => x.Name));
        if (read.Count == 1) { Take(0); hint.Text = "Read from " + file + ": check the points against the datasheet."; return; }
        hint.Text = file + " holds " + read.Count + " fans: pick yours.";
        for (int i = 0; i < read.Count; i++)
        {
            int k = i;
            var lk = new LinkLabel { Text = read[i].Name, AutoSize = true, UseMnemonic = false };
            lk.LinkClicked += (_, _) => Take(k);
            picks.Controls.Add(lk);
        }
        picks.Visible = true;
    }

    void Take(int i)
    {
        SetCurve(read[i].Curve, linear: false, meta: false);
        source = read[i].Name;
        Changed?.Invoke();
    }

    void Say(string state, string text) { ReadState = state; hint.Text = text; }

    // The table's units change; the numbers are converted, so the curve stays what it was.
    void ToUnits(int q, int p)
    {
        var rows = Cells().Select(c => (Num(c.q, out var a) ? T(a / QUnits[qi].PerSi * QUnits[q].PerSi) : c.q,
                                        Num(c.p, out var b) ? T(b / PUnits[pi].PerSi * PUnits[p].PerSi) : c.p)).ToList();
        filling = true;
        try
        {
            qi = q; pi = p;
            qUnit.SelectedIndex = q; pUnit.SelectedIndex = p;
            Fill(rows);
            Heads();
        }
        finally { filling = false; }
        plot.Invalidate();
    }

    void Heads()
    {
        grid.Columns[0].HeaderText = "Flow Q (" + QUnits[qi].Name + ")";
        grid.Columns[1].HeaderText = "Static Δp (" + PUnits[pi].Name + ")";
    }

    void Fill(List<(string q, string p)> rows)
    {
        grid.Rows.Clear();
        foreach (var (q, p) in rows) grid.Rows.Add(q, p);
    }

    List<(string q, string p)> Cells() => grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow)
        .Select(r => (Convert.ToString(r.Cells[0].Value, C)?.Trim() ?? "", Convert.ToString(r.Cells[1].Value, C)?.Trim() ?? "")).ToList();

    void Redraw()
    {
        var pts = Parse(out _);
        if (pts != null) shown = pts;
        plot.Invalidate();
    }

    List<(double Q, double Dp)> Parse(out string err)
    {
        err = null;
        var pts = new List<(double Q, double Dp)>();
        int n = 0;
        foreach (var (q, p) in Cells())
        {
            n++;
            if (q.Length == 0 && p.Length == 0) continue;
            if (!Num(q, out var a) || !Num(p, out var b)) { err = $"Fan curve, row {n}: the flow and the pressure, each a number."; return null; }
            if (a < 0 || b < 0) { err = $"Fan curve, row {n}: no negative flow or pressure."; return null; }
            pts.Add((a / QUnits[qi].PerSi, b / PUnits[pi].PerSi));
        }
        pts = pts.OrderBy(x => x.Q).ToList();
        if (pts.Count < 2) { err = "The fan curve needs at least two points: a flow and the static pressure the fan gives there (from its datasheet)."; return null; }
        for (int i = 1; i < pts.Count; i++)
            if (pts[i].Q - pts[i - 1].Q <= 1e-12) { err = "Fan curve: two points at the same flow. Each flow once."; return null; }
        if (pts[^1].Dp >= pts[0].Dp) { err = "Fan curve: the pressure falls as the flow rises (the highest pressure at the lowest flow)."; return null; }
        return pts;
    }

    // The preview: the curve as the run reads it, past the last point to where it reaches no
    // pressure; left of the highest pressure (stall) hatched.
    void Draw(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int w = plot.ClientSize.Width, h = plot.ClientSize.Height, m = Ui.Px(6);
        using var frame = new Pen(Color.FromArgb(201, 210, 220));
        g.DrawRectangle(frame, 0, 0, w - 1, h - 1);
        var p = shown;
        if (p == null || p.Count < 2)
        {
            TextRenderer.DrawText(g, "The curve shows here once it has two points.", Font, new Rectangle(0, 0, w, h), Color.DimGray,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            return;
        }
        double qEnd = p[^1].Q * FanMath.Reach(p), pTop = p.Max(x => x.Dp) * 1.1;
        if (qEnd <= 0 || pTop <= 0) return;
        float X(double q) => (float)(m + (w - 2 * m) * q / qEnd);
        float Y(double dp) => (float)(h - m - (h - 2 * m) * Math.Max(0, dp) / pTop);
        if (FanMath.HasStall(p))
        {
            using var hatch = new HatchBrush(HatchStyle.BackwardDiagonal, Color.FromArgb(229, 115, 115), Color.Transparent);
            g.FillRectangle(hatch, X(0), m, X(FanMath.PeakFlow(p)) - X(0), h - 2 * m);
        }
        var line = Enumerable.Range(0, 81).Select(k => qEnd * k / 80)
            .Select(q => new PointF(X(q), Y(FanMath.Eval(p, q, Linear)))).ToArray();
        using (var pen = new Pen(Color.FromArgb(30, 111, 200), 2)) g.DrawLines(pen, line);
        using (var dot = new SolidBrush(Color.FromArgb(13, 71, 161)))
            foreach (var x in p) g.FillEllipse(dot, X(x.Q) - 3, Y(x.Dp) - 3, 6, 6);
        TextRenderer.DrawText(g, $"{Fmt.SigN(p.Max(x => x.Dp) * PUnits[pi].PerSi, 3)} {PUnits[pi].Name}", Font, new Point(m, m), Color.DimGray);
        var qt = $"{Fmt.SigN(qEnd * QUnits[qi].PerSi, 3)} {QUnits[qi].Name}";
        TextRenderer.DrawText(g, qt, Font, new Point(w - m - TextRenderer.MeasureText(qt, Font).Width, h - m - Font.Height), Color.DimGray);
    }

    static string T(double v) => Fmt.SigN(v, 4);

    static bool Num(string t, out double v) => double.TryParse((t ?? "").Replace(',', '.').Trim(), NumberStyles.Float, C, out v);
}
