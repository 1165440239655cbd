using System.Text.Json;
using Timer = System.Windows.Forms.Timer;

namespace Calsavel;

/// <summary>The window itself: its controls, the four stages, the 3D view beside them, and the
/// members its pages call.</summary>
public sealed partial class PostWindow : Form
{
    // ---- How the numbers of the run on show read; Show sets them --------------
    bool us;                            // the part's units are inch-and-pound
    JsonElement prec; bool hasPrec;     // the summary's convergence precision, when it has one
    Dictionary<string, double> meshU;   // this run's mesh check: the mesh uncertainty in % by result

    CancellationTokenSource endStudy;
    Label rib;                          // ④'s first line: what the report is made from

    /// <summary>The made-so-far list never gets less than this height.</summary>
    static int MinMade => Ui.Px(150);

    /// <summary>The width of one row of the made-so-far list, from the width it was listed at.</summary>
    int RowW => Math.Max(Ui.Px(280), listedWidth - SystemInformation.VerticalScrollBarWidth - Ui.Px(40));

    PostWindow(Inventor.Application app, Inventor.PartDocument doc)
    {
        this.app = app;
        this.doc = doc;
        Text = "CalsavelCFD: results · " + Studies.PartName(doc);
        Font = new Font("Segoe UI", 9);
        BackColor = Color.White;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        Ui.Place(this, "post", new Size(Ui.Px(1400), Ui.Px(900)), new Size(Ui.Px(940), Ui.Px(600)));
        tip = new ToolTip { AutoPopDelay = 20000, InitialDelay = 400 };
        seen = new Dictionary<string, string>();
        var settings = UserSettings.Load();

        // ---- Measure in this run
        measureList = new ListView
        {
            View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = true,
            HeaderStyle = ColumnHeaderStyle.Nonclickable, Margin = new Padding(0, Ui.Px(4), 0, Ui.Px(4)),
        };
        measureNote = new Label { AutoSize = true, ForeColor = Card.Grey, Margin = new Padding(0, Ui.Px(4), 0, 0) };
        measureDetail = new Label { AutoSize = true, Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(4)) };
        mBoundary = new Button { Text = "＋ Through an opening…", AutoSize = true };
        mCut = new Button { Text = "＋ Across a passage…", AutoSize = true };
        mBody = new Button { Text = "＋ Force on a body…", AutoSize = true };
        mRename = new Button { Text = "Rename…", AutoSize = true };
        mRemove = new Button { Text = "Remove", AutoSize = true };

        // ---- The parameter study's table
        paramList = new ListView
        {
            View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false,
            HeaderStyle = ColumnHeaderStyle.Nonclickable, Visible = false, Margin = new Padding(0, Ui.Px(4), 0, Ui.Px(4)),
        };
        paramHead = new Label { AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Visible = false, Margin = new Padding(0, Ui.Px(8), 0, 0) };
        paramNote = new Label { AutoSize = true, ForeColor = Card.Grey, Visible = false };

        // ---- Top bar
        picker = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(340), Margin = new Padding(0, Ui.Px(2), Ui.Px(12), 0) };
        head = new Label { AutoSize = true, Font = new Font("Segoe UI", 12f, FontStyle.Bold), ForeColor = Card.Ink, Margin = new Padding(0) };
        headSub = new Label { AutoSize = true, Font = new Font("Segoe UI", 10f), ForeColor = Card.Grey, Visible = false, Margin = new Padding(0, Ui.Px(2), 0, 0) };
        verdictLine = new Label
        {
            AutoSize = true, Cursor = Cursors.Hand, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Padding = new Padding(Ui.Px(8), Ui.Px(4), Ui.Px(8), Ui.Px(4)), Margin = new Padding(0, Ui.Px(6), 0, 0),
        };
        changed = new Label { AutoSize = true, ForeColor = Ui.Amber, Visible = false, Margin = new Padding(0, Ui.Px(4), 0, 0) };
        openDesign = new LinkLabel { Text = "Open the design this run was made on", AutoSize = true, Visible = false, Margin = new Padding(0, Ui.Px(4), 0, 0) };

        // ---- ① Check the result
        tiles = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0) };
        verdict = new Label
        {
            AutoSize = true, Font = new Font("Segoe UI", 9.5f),
            Padding = new Padding(Ui.Px(10), Ui.Px(8), Ui.Px(10), Ui.Px(8)), Margin = new Padding(0, Ui.Px(6), 0, Ui.Px(6)),
        };
        aiRev = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Visible = false, Margin = new Padding(0, 0, 0, Ui.Px(6)) };
        qualityHost = new Panel { BackColor = Card.Bg, Margin = new Padding(0, Ui.Px(6), 0, Ui.Px(6)) };
        pathPic = new PictureBox
        {
            SizeMode = PictureBoxSizeMode.Zoom, Height = Ui.Px(230), Visible = false, Cursor = Cursors.Hand,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Margin = new Padding(0, Ui.Px(6), 0, Ui.Px(6)),
        };

        // ---- ② Explore and pick
        pickBtn = new Button { Text = "Pick", AutoSize = true };
        pickCancel = new Button { Text = "Cancel", AutoSize = true, Enabled = false };
        pickStatus = new Label { AutoSize = true, Visible = false, Margin = new Padding(0, Ui.Px(4), 0, 0) };
        planesRow = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
        exploreStatus = new Label { AutoSize = true, ForeColor = Ui.Note, Margin = new Padding(0, Ui.Px(4), Ui.Px(6), 0) };
        picOpen = new LinkLabel { Text = "Open", AutoSize = true, Visible = false, Margin = new Padding(0, Ui.Px(4), Ui.Px(6), 0) };
        picFolder = new LinkLabel { Text = "Show in folder", AutoSize = true, Visible = false, Margin = new Padding(0, Ui.Px(4), 0, 0) };
        thumbs = new ImageList { ImageSize = new Size(Ui.Px(64), Ui.Px(36)), ColorDepth = ColorDepth.Depth32Bit };
        viewList = new ListView
        {
            View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false,
            Height = Ui.Px(240), Width = Ui.Px(440),
        };

        // ---- ③ Arrange the report
        trayList = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, Dock = DockStyle.Fill };
        trayNote = new Label { AutoSize = true, ForeColor = Ui.Note, Margin = new Padding(Ui.Px(6), Ui.Px(6), 0, 0) };
        caption = new TextBox { Dock = DockStyle.Fill };
        outline = new TextBox { Multiline = true, WordWrap = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };

        // ---- ④ Make the report
        brief = new TextBox { Multiline = true, WordWrap = true, AcceptsReturn = true, Dock = DockStyle.Fill };
        tip.SetToolTip(brief, "Say what you want: for whom, what it should show, how long. The chips below add the usual ones.");
        outputs = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Dock = DockStyle.Fill,
            MinimumSize = new Size(0, MinMade), Margin = new Padding(0, Ui.Px(6), 0, 0),
        };
        formats = new Dictionary<string, CheckBox>();
        foreach (var (key, label) in new[] { ("pdf", "PDF"), ("docx", "Word"), ("pptx", "PowerPoint"), ("html", "HTML"), ("mp4", "MP4"), ("gif", "GIF") })
            formats[key] = new CheckBox { Text = label, AutoSize = true, Checked = key == "pdf", Margin = new Padding(0, Ui.Px(3), Ui.Px(8), 0) };
        lang = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = Ui.Px(110) };
        lang.Items.AddRange(Languages);
        lang.Text = settings.ReportLanguage;
        anon = new CheckBox { Text = "Leave out the part's and the study's names", AutoSize = true, Checked = settings.AnonymiseReports, Margin = new Padding(Ui.Px(8), Ui.Px(3), 0, 0) };
        aiNote = new Label { AutoSize = true, ForeColor = Ui.Note, Margin = new Padding(0, Ui.Px(4), 0, 0) };
        make = new Button { Text = "Make it", AutoSize = true };
        noVideo = new Label { AutoSize = true, ForeColor = Ui.Amber, Visible = false, Text = "No video without MP4 or GIF: tick one of them.", Margin = new Padding(Ui.Px(8), Ui.Px(8), 0, 0) };
        saveTo = new Label { AutoSize = true, ForeColor = Ui.Note, Margin = new Padding(0, Ui.Px(6), Ui.Px(6), 0) };
        changeTo = new Button { Text = "Change…", AutoSize = true };
        backToDl = new LinkLabel { Text = "Back to Downloads", AutoSize = true, Margin = new Padding(Ui.Px(6), Ui.Px(6), 0, 0) };
        timer = new Timer { Interval = 1000 };

        // ---- The stages and the 3D view
        tabs = new TabControl { Dock = DockStyle.Fill };
        resultPage = new TabPage(StageNames[0]) { BackColor = Card.Bg };
        explorePage = new TabPage(StageNames[1]) { BackColor = Card.Bg };
        trayPage = new TabPage(StageNames[2]) { BackColor = Card.Bg };
        reportPage = new TabPage(StageNames[3]) { BackColor = Card.Bg };
        strip = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 4, RowCount = 1, Height = Ui.Px(34), Margin = new Padding(0) };
        strip.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        stageLabels = new Label[4];
        stageNote = new LinkLabel { Dock = DockStyle.Top, Height = Ui.Px(38), Visible = false, ForeColor = Ui.Amber, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(Ui.Px(4), 0, 0, 0) };
        view3dHost = new Panel { Dock = DockStyle.Fill, BackColor = Card.Bg };

        BuildStages();
        Control stages = StageHost();

        // ---- ④: the request (brief, chips, files), the button, and what was made so far
        var page = new RequestPageLayout { window = this };
        var rep = page.rep = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoScroll = true, Padding = new Padding(Ui.Px(8)) };
        rep.RowStyles.Add(new RowStyle(SizeType.AutoSize));              // what the report is made from
        rep.RowStyles.Add(new RowStyle(SizeType.Absolute, Ui.Px(60)));   // the brief, as high as its text
        rep.RowStyles.Add(new RowStyle(SizeType.Absolute, Ui.Px(90)));   // the chips
        rep.RowStyles.Add(new RowStyle(SizeType.AutoSize));              // the kinds of file, the language
        rep.RowStyles.Add(new RowStyle(SizeType.AutoSize));              // Make it, and its note
        rep.RowStyles.Add(new RowStyle(SizeType.Percent, 100));          // made so far
        rib = new Label { AutoSize = true, MaximumSize = new Size(Ui.Px(560), 0), Font = new Font("Segoe UI", 9.5f), Margin = new Padding(0, 0, 0, Ui.Px(6)) };
        rep.Controls.Add(rib, 0, 0);
        rep.Controls.Add(brief, 0, 1);
        brief.TextChanged += page.RelayoutPage;

        var chips = chipsRef = page.chips = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = new Padding(0, Ui.Px(4), 0, 0) };
        foreach (var (label, text) in Chips)
        {
            // a chip that needs the other side of the surface (a wake on flow inside a part) is left out
            if (ChipInside(label) is bool inside && inside != InternalFlow) continue;
            var c = new CheckBox { Text = label, Tag = text, AutoSize = true, Margin = new Padding(0, Ui.Px(2), Ui.Px(8), Ui.Px(2)) };
            tip.SetToolTip(c, text);
            c.CheckedChanged += new ChipToggle { key = text, box = c, page = page }.Checked;
            chipButtons.Add(c);
            string row = ChipRow(label);
            int at = page.chipRows.FindIndex(x => x.Head == row);
            if (at < 0) page.chipRows.Add((row, new List<CheckBox> { c }));
            else page.chipRows[at].Boxes.Add(c);
        }
        rep.Controls.Add(chips, 0, 2);

        var fileRow = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Dock = DockStyle.Fill, Margin = new Padding(0, Ui.Px(4), 0, 0) };
        fileRow.Controls.Add(new Label { Text = "Make it as:", AutoSize = true, Margin = new Padding(0, Ui.Px(4), Ui.Px(6), 0) });
        foreach (var f in formats.Values) { fileRow.Controls.Add(f); f.CheckedChanged += (_, _) => UpdateView(); }
        fileRow.Controls.Add(new Label { Text = "Language:", AutoSize = true, Margin = new Padding(Ui.Px(8), Ui.Px(4), Ui.Px(4), 0) });
        fileRow.Controls.Add(lang);
        fileRow.Controls.Add(anon);
        tip.SetToolTip(anon, "The report calls the part and the study by neutral names.");
        rep.Controls.Add(fileRow, 0, 3);

        var mrow = page.mrow = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(0, Ui.Px(8), 0, 0), Margin = new Padding(0, Ui.Px(6), 0, 0) };
        var makeRow = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0) };
        Card.AsPrimary(make);
        make.Click += (_, _) => Guard(() => { if (makingDir != null) StopMaking(); else Submit(); });
        makeRow.Controls.Add(make);
        makeRow.Controls.Add(noVideo);
        mrow.Controls.Add(makeRow);
        mrow.Controls.Add(aiNote);
        mrow.Paint += page.PaintRowLine;
        mrow.Layout += page.FitNote;
        rep.Controls.Add(mrow, 0, 4);
        rep.Controls.Add(outputs, 0, 5);
        rep.Layout += page.LayoutPage;
        outputs.Resize += (_, _) => { if (run != null && Math.Abs(outputs.ClientSize.Width - listedWidth) > Ui.Px(20)) ListOutputs(); };

        // where the reports and videos are delivered
        var saveBar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = true, Padding = new Padding(Ui.Px(8), Ui.Px(2), Ui.Px(8), Ui.Px(6)) };
        saveBar.Controls.AddRange(new Control[] { saveTo, changeTo, backToDl });
        void ShowSaveTo()
        {
            var s = UserSettings.Load();
            saveTo.Text = "The reports and videos go to " + s.ReportDir;
            backToDl.Visible = !string.Equals(s.ReportDir, Ui.Downloads, StringComparison.OrdinalIgnoreCase);
        }
        changeTo.Click += (_, _) => Guard(() =>
        {
            using var d = new FolderBrowserDialog { Description = "Where the reports and videos go", SelectedPath = UserSettings.Load().ReportDir };
            if (d.ShowDialog(this) != DialogResult.OK) return;
            var s = UserSettings.Load(); s.ReportFolder = d.SelectedPath; s.Save();
            ShowSaveTo();
        });
        backToDl.LinkClicked += (_, _) => Guard(() => { var s = UserSettings.Load(); s.ReportFolder = null; s.Save(); ShowSaveTo(); });
        ShowSaveTo();
        reportPage.Controls.Add(rep);
        reportPage.Controls.Add(saveBar);

        // ---- The window: the top bar over the 3D view and the stages side by side
        var split = page.split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, SplitterWidth = Ui.Px(6) };
        split.Panel1.Controls.Add(view3dHost);
        split.Panel2.Controls.Add(stages);
        split.SplitterMoved += page.KeepSplitFraction;

        var top = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new Padding(Ui.Px(10), Ui.Px(8), Ui.Px(10), Ui.Px(4)) };
        var headRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        headRow.Controls.Add(picker);
        headRow.Controls.Add(head);
        top.Controls.Add(headRow);
        top.Controls.Add(headSub);
        top.Controls.Add(verdictLine);
        var changedRow = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0) };
        changedRow.Controls.Add(changed);
        changedRow.Controls.Add(openDesign);
        top.Controls.Add(changedRow);
        Controls.Add(split);
        Controls.Add(top);

        picker.SelectedIndexChanged += (_, _) =>
        {
            // Load shows its own pick right after choosing it; a pick made later (here, or by a
            // double-click in the parameter table) is shown once the event is over.
            int i = picker.SelectedIndex;
            if (i < 0 || runs == null || i >= runs.Count || !IsHandleCreated) return;
            var r = runs[i];
            BeginInvoke(new Action(() => { if (IsDisposed || run == r) return; Show(r); if (tabs.SelectedTab == reportPage) FillRib(); }));
        };
        openDesign.LinkClicked += (_, _) => Guard(() => { if (designCopy != null) app.Documents.Open(designCopy, true); });
        tip.SetToolTip(openDesign, "The copy of the part kept with this run, opened beside yours.");

        Resize += (_, _) =>
        {
            int w = Math.Max(Ui.Px(300), ClientSize.Width - Ui.Px(30));
            head.MaximumSize = new Size(Math.Max(Ui.Px(200), w - picker.Width - Ui.Px(20)), 0);
            verdictLine.MaximumSize = new Size(w, 0);
            changed.MaximumSize = new Size(Math.Max(Ui.Px(200), w - Ui.Px(260)), 0);
        };
        Resize += page.PlaceSplitter;
        Shown += page.PlaceSplitter;
        Shown += (_, _) => timer.Start();
        timer.Tick += (_, _) =>
        {
            try { Poll(); }
            catch (Exception ex) { Log.Write("post poll: " + ex.Message); }
        };
        FormClosed += new StageHandlers { window = this }.Closed;
        FormClosed += (_, _) =>
        {
            timer.Stop(); timer.Dispose();
            wait3d?.Stop(); wait3d?.Dispose(); wait3d = null;
            mStopWait?.Invoke(); mStopWait = null;
            if (mPicking) StopMeasurePick(null);
            FlushLast();
            Ui.Remember(this, "post");
            if (current == this) current = null;
            Ui.FrontInventor();
        };
        UpdateView();
    }

    // ---- The numbers of the run on show, read as ResultFormat reads them ------

    ResultFormat Rf => new() { hasPrec = hasPrec, prec = prec, meshU = meshU, us = us, window = this, r = run };

    /// <summary>A temperature in the part's units.</summary>
    string TemperatureText(double c) => Rf.TemperatureText(c);
    /// <summary>A temperature difference in K or °F, with d significant digits.</summary>
    string DeltaText(double k, int d = 2) => Rf.DeltaText(k, d);
    /// <summary>" · h …" for a face or a solid that states its film coefficient.</summary>
    string FilmText(JsonElement x) => Rf.FilmText(x);
    /// <summary>A force in the part's units.</summary>
    string ForceText(double si) => Rf.ForceText(si);
    /// <summary>The convergence band and this mesh's uncertainty, as one text; null: neither.</summary>
    string Detail(string conv, string meshKey) => Rf.UncertaintyText(conv, meshKey);
    /// <summary>The widest convergence band among the keys (a trailing * matches a prefix).</summary>
    string ConvergenceText(params string[] keys) => Rf.ConvergenceText(keys);
    /// <summary>A link clicked on the study quality page: its action on this run.</summary>
    void QualityLink(string action, RunInfo r) => new ResultFormat { window = this, r = r }.RunAction(action);

    /// <summary>The openings of the heat summary.</summary>
    static class Results
    {
        /// <summary>An opening the fluid leaves through, with its mixed temperature.</summary>
        internal static bool IsOpen(JsonElement op) => Str(op, "role") != "inlet" && Num(op, "T_c") != null;
    }

    // ---- ④ --------------------------------------------------------------------

    /// <summary>The chips ticked: what the report, the pictures and the videos should be.</summary>
    List<string> Presets() => chipButtons.Where(c => c.Checked).Select(c => (string)c.Tag).ToList();

    /// <summary>What a request asked for: its brief, else the chips it was made with.</summary>
    static string RequestText(JsonElement rq)
    {
        string brief = Str(rq, "brief");
        if (!string.IsNullOrWhiteSpace(brief)) return brief.Trim();
        return rq.ValueKind == JsonValueKind.Object && rq.TryGetProperty("presets", out var ps) && ps.ValueKind == JsonValueKind.Array
            ? string.Join("; ", ps.EnumerateArray().Where(p => p.ValueKind == JsonValueKind.String).Select(p => p.GetString()))
            : "";
    }

    /// <summary>④'s first line: the run and the figures the report is made from (the views may
    /// have been renamed or ticked on ② and ③).</summary>
    void FillRib()
    {
        var figs = store?.Views.Where(v => v.Star).OrderBy(v => v.Order).Select(v => v.Name).ToList() ?? new List<string>();
        rib.Text = "Say what you want made from " + (run?.Label ?? "this run") + ": for whom, what to show, how long. "
            + (figs.Count == 0 ? "The pictures are Calsavel's standard ones (no figures picked in ③)."
                : $"Its figure{(figs.Count > 1 ? "s" : "")}: {string.Join(", ", figs)} (③).");
    }

    /// <summary>After a chip or a kind of file changed: the video note, and the outline that
    /// follows the chips.</summary>
    void UpdateView()
    {
        bool video = chipButtons.Any(c => c.Checked && ((string)c.Tag).Contains("video"));
        noVideo.Visible = makingDir == null && video && !formats["mp4"].Checked && !formats["gif"].Checked;
        if (!outlineEdited && run != null) MakeOutline();
    }

    // ---- Picking in Inventor ---------------------------------------------------

    /// <summary>Start picking a cut in Inventor; what is already selected is used at once.</summary>
    void StartPick()
    {
        if (picking) return;
        var sel = doc.SelectSet.Cast<object>().ToList();
        if (sel.Count > 0 && CutFrom(sel, say: false)) return;
        if (mPicking) StopMeasurePick(null);
        picked.Clear();
        picked.AddRange(sel);
        pickIe = app.CommandManager.CreateInteractionEvents();
        pickSel = pickIe.SelectEvents;
        pickSel.SingleSelectEnabled = false;
        pickSel.OnSelect += OnPick;
        pickIe.OnTerminate += OnPickEnd;
        picking = true;
        pickIe.Start();
        pickBtn.Text = "Done";
        pickCancel.Enabled = true;
        PickSay("Click in Inventor: a work plane, a flat face, one or two cylindrical faces (or work axes), or three vertices / work points.");
    }

    /// <summary>End the pick: the buttons back, the Inventor events stopped; msg, if given, becomes the note.</summary>
    void StopPick(string msg)
    {
        picking = false;
        pickBtn.Text = "Pick";
        pickCancel.Enabled = false;
        try { pickIe?.Stop(); } catch { }
        pickIe = null; pickSel = null;
        picked.Clear();
        if (msg != null) PickSay(msg);
    }

    /// <summary>Pick a cut for a measurement: a cylindrical face, a flat face or a work plane. A
    /// second click cancels.</summary>
    void StartMeasurePick()
    {
        if (mPicking) { StopMeasurePick("Cancelled."); return; }
        if (picking) StopPick(null);
        mIe = app.CommandManager.CreateInteractionEvents();
        mSel = mIe.SelectEvents;
        mSel.SingleSelectEnabled = true;
        mSel.AddSelectionFilter(Inventor.SelectionFilterEnum.kPartFaceFilter);
        mSel.AddSelectionFilter(Inventor.SelectionFilterEnum.kWorkPlaneFilter);
        mSel.OnSelect += OnMeasurePick;
        mIe.OnTerminate += OnMeasurePickEnd;
        mPicking = true;
        mIe.Start();
        mCut.Text = "Cancel the pick";
        measureNote.Text = "Click in Inventor: a cylindrical face (a cut across that pipe), a flat face (a cut in its plane) or a work plane.";
    }

    /// <summary>Sizing of the request page: the closure's own state.</summary>
    private sealed partial class RequestPageLayout
    {
        internal PostWindow window;
        internal TableLayoutPanel rep, chips;
        internal Control mrow;
        internal SplitContainer split;
        /// <summary>The chip rows (Report, Add, Videos), each with its chips.</summary>
        internal readonly List<(string Head, List<CheckBox> Boxes)> chipRows = new();
        internal int chipCols;
        internal bool sizing;
        /// <summary>The 3D view's share of the window's width.</summary>
        double frac => window.splitFrac;

        /// <summary>Lay the chips out in cols columns, a row of them per kind.</summary>
        internal void LayOutChips(int cols)
        {
            chipCols = cols;
            chips.SuspendLayout();
            foreach (var l in chips.Controls.OfType<Label>().ToList()) l.Dispose();
            chips.Controls.Clear();
            chips.ColumnStyles.Clear();
            chips.ColumnCount = cols + 1;
            chips.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            for (int i = 0; i < cols; i++) chips.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / cols));
            int row = 0;
            foreach (var (head, boxes) in chipRows)
            {
                chips.Controls.Add(new Label { Text = head, AutoSize = true, ForeColor = Card.Grey, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), Margin = new Padding(0, Ui.Px(4), Ui.Px(8), 0) }, 0, row);
                for (int i = 0; i < boxes.Count; i++) chips.Controls.Add(boxes[i], 1 + i % cols, row + i / cols);
                row += Math.Max(1, (boxes.Count + cols - 1) / cols);
            }
            chips.RowCount = row;
            chips.ResumeLayout();
        }
    }
}
