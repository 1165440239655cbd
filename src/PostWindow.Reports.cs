/*
 * Shows a run's 3D view, its table of result rows and its report posts. Fill3d opens the first
 * ready view3d folder, or says how much has arrived and retries on a timer. Tile adds one row to a
 * results table that is shared across calls and made the first time it is needed. Submit turns the
 * form into a request.json in a new timestamped folder under the job folder, then ListOutputs
 * rebuilds the list with one Row per post folder, read from its status.json and request.json.
 * Answer puts an answer.json into a post that is waiting on a question and rebuilds the list.
 */
using System.Text;
using System.Text.Json;

namespace Calsavel;

public sealed partial class PostWindow : Form
{
    /// <summary>The run's 3D view: the flow view in a panel of its own, with a switch to the mesh view
    /// when the run has one. While the 3D data is still arriving from the solver PC, a note on how far
    /// it has come, and a timer that looks again every few seconds.</summary>
    void Fill3d(Control host, RunInfo r)
    {
        // Fill3d calls itself from this timer's tick, so the previous timer must go first; without
        // this each retry would leave another live timer refilling the same host.
        wait3d?.Stop(); wait3d?.Dispose(); wait3d = null;
        host.Controls.Clear();

        Studies.CollectView3d(r);
        // Two candidate folders, checked in this order, so the results folder wins when both are
        // ready; a null JobFolder gives the relative path results\view3d.
        var dirs = new[]
            {
                Path.Combine(ResDir, "view3d"),
                Path.Combine(r.JobFolder ?? "", "results", "view3d"),
            };
        if (dirs.FirstOrDefault(d => Studies.View3dState(d).ok) is { } ready)
        {
            // The viewer reports its view back through the callback into viewJson, and gets the
            // model's up axis and unit system from the document.
            viewer = Web.Viewer(ready, Study.Analyse(doc).UpAxis, json => viewJson = json,
                us: Units.US(doc),
                onMsg: OnViewerMessage);
            viewer.Dock = DockStyle.Fill;
            // the mesh view is loaded the first time the user asks for it, not here
            meshDir = MeshDir(r); meshViewer = null; meshReady = false; meshMode = false; lastMeshJson = null;
            // The flow viewer sits in its own panel so the mesh viewer can later be put in that
            // panel beside or in place of it.
            viewHost = new Panel { Dock = DockStyle.Fill };
            viewHost.Controls.Add(viewer);
            if (meshDir != null)
            {
                modeSwitch = new Card.Segments([("Flow", "the run's results"), ("Mesh", "the cells it ran on")], Ui.Px(300))
                    { Dock = DockStyle.Top, Margin = new(0) };
                modeSwitch.Select(0);
                // Segment index 1 is "Mesh", so SetMode(true) asks for the mesh view and
                // SetMode(false) for the flow view.
                modeSwitch.Picked += i => Guard(() => GuardAsync(() => SetMode(i == 1)));
                var switchHost = new Panel { Dock = DockStyle.Top, Height = Ui.Px(52), Padding = new(0, 0, 0, Ui.Px(4)) };
                switchHost.Controls.Add(modeSwitch);
                // WinForms docks the last-added control first, so the top switch is added after
                // the fill panel; in the other order the fill panel would take the whole host and
                // cover the switch.
                host.Controls.Add(viewHost);
                host.Controls.Add(switchHost);
            }
            else
            {
                host.Controls.Add(viewHost);
            }
            return;
        }

        // what is not ready yet is probably still arriving from the solver PC:
        // show how far through that it is and look again in a few seconds
        var arriving = dirs.Select(d => (d, Studies.View3dState(d))).FirstOrDefault(x =>
            File.Exists(Path.Combine(x.d, "meta.json")) || x.Item2.have > 0);
        // A folder counts as arriving when it has a meta.json or some bytes; when neither folder
        // does, the default tuple leaves d null and the run simply has no 3D view.
        if (arriving.d == null)
        {
            host.Controls.Add(new Label
            {
                Text = "This run has no 3D view (made with an older version, or the 3D export failed: " +
                        "see the run log). Run it again for the 3D view.",
                AutoSize = true, Padding = new(12), ForeColor = Ui.Note
            });
            return;
        }

        // have and total are byte counts shown as MB with the format 0.#: for example 12,400,000
        // of 30,000,000 gives "12.4 of 30 MB"; a zero total drops the numbers.
        var s = arriving.Item2;
        host.Controls.Add(new Label
        {
            AutoSize = true, Padding = new(12), ForeColor = Color.FromArgb(30, 96, 176),
            Text = s.total > 0
                ? "The 3D data is still arriving from the solver PC: " +
                  $"{Fmt.F(s.have / 1e6, "0.#")} of {Fmt.F(s.total / 1e6, "0.#")} MB… It opens by itself when it is complete."
                : "The 3D data is still arriving from the solver PC… It opens by itself when it is complete.",
        });
        wait3d = new System.Windows.Forms.Timer { Interval = 3000 };
        // Each tick refills only while the same run is still shown and the window lives; the
        // refill stops and disposes this timer, then either opens the view or starts a fresh
        // timer.
        wait3d.Tick += (_, _) => { if (run == r && !IsDisposed) Fill3d(host, r); };
        wait3d.Start();
    }

    /// <summary>Equal heights for every tile, so the columns run straight.</summary>
    void EqualTiles()
    {
        int h = 0;
        foreach (Control c in tiles.Controls)
        {
            // MinimumSize is cleared before measuring, so the preferred height is not inflated by
            // the last equalised height and tiles can shrink again.
            c.MinimumSize = Size.Empty; h = Math.Max(h, c.GetPreferredSize(Size.Empty).Height);
        }
        foreach (Control c in tiles.Controls)
        {
            c.MinimumSize = new(0, h);
        }
    }

    /// <summary>The "± 21.3 %" in a band string, as a number of percent, or null when a band carries
    /// no relative error.</summary>
    static double? PctOf(string? band)
    {
        // The group takes the digits, dots and commas between ± and %, and a comma is read as a
        // decimal point: "± 21,3 %" gives 21.3; text that will not parse gives null.
        var m = band == null ? null : System.Text.RegularExpressions.Regex.Match(band, @"±\s*([\d.,]+)\s*%");
        return m is { Success: true } && double.TryParse(m.Groups[1].Value.Replace(',', '.'),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
            out var v) ? v : null;
    }

    /// <summary>
    /// Adds one result as a row of the shared table: name (with an info mark when kind is given),
    /// value (red when warn), a shortened band, and the SI value with the definition.
    /// </summary>
    void Tile(string label, string value, string? si = null, string? band = null, string? def = null,
        string? kind = null, bool warn = false)
    {
        // every result is a row of one shared table (name, value, band, definition), whose
        // header row stands where a title would
        Label H(string t) => new()
        {
            Text = t, AutoSize = true, ForeColor = Color.FromArgb(90, 100, 115),
            Font = new("Segoe UI", 8f),
            Margin = new(Ui.Px(8), Ui.Px(4), Ui.Px(10), Ui.Px(2))
        };
        // The table is rebuilt when there is none yet or when tiles no longer holds it (after
        // tiles was cleared), so each fresh list starts with its header row.
        if (resTab == null || resTab.Parent != tiles)
        {
            resTab = new()
            {
                AutoSize = true, ColumnCount = 4, Margin = new(0, 0, 0, Ui.Px(4)), Padding = new(0),
                BackColor = Color.FromArgb(242, 245, 249)
            };
            resTab.Controls.Add(H("Result"), 0, 0); resTab.Controls.Add(H("Value"), 1, 0);
            resTab.Controls.Add(Info.Labelled(H("±"), "band"), 2, 0);
            resTab.Controls.Add(H(""), 3, 0);
            tiles.Controls.Add(resTab);   // before any row, so the header never slips below one
        }
        // The header takes row 0, so the first result goes in row 1: RowCount 0 becomes Max(0, 1)
        // + 1 = 2 and r = 1; the next call makes it 3 and r = 2.
        int r = resTab.RowCount = Math.Max(resTab.RowCount, 1) + 1;
        --r;
        var n = new Label
        {
            Text = label, AutoSize = true, ForeColor = Color.FromArgb(50, 60, 72),
            Font = new("Segoe UI", 9f),
            Margin = new(Ui.Px(8), Ui.Px(3), Ui.Px(10), Ui.Px(3)),
            Anchor = AnchorStyles.Left
        };
        // the name is at least as high as an info mark, so rows with and without one line up
        int rowH = Info.Mark("band", null).GetPreferredSize(Size.Empty).Height + Ui.Px(2);
        // A minimum height equal to an info mark's height plus 2 px keeps rows with and without a
        // mark at one height.
        n.MinimumSize = new(0, rowH);
        n.TextAlign = ContentAlignment.MiddleLeft;
        resTab.Controls.Add(kind != null ? Info.Labelled(n, kind) : n, 0, r);
        resTab.Controls.Add(new Label
        {
            Text = value, AutoSize = true, Font = new("Segoe UI", 10f, FontStyle.Bold),
            ForeColor = warn ? Color.FromArgb(183, 28, 28) : Color.FromArgb(30, 110, 200),
            Margin = new(0, Ui.Px(2), Ui.Px(10), Ui.Px(2)),
            Anchor = AnchorStyles.Left
        }, 1, r);
        // Only the shown text is trimmed: "± 21.3 % (convergence)" becomes "± 21.3 %", and "(95
        // %), time average" becomes "(95 %)".
        string? bandNum = band
            ?.Replace(" (convergence)", "").Replace("(95 %), time average", "(95 %)");
        var nBand = new Label
        {
            Text = bandNum ?? "", AutoSize = true,
            ForeColor = Color.FromArgb(90, 100, 115),
            Font = new("Segoe UI", 8.5f),
            Margin = new(0, Ui.Px(4), Ui.Px(10), Ui.Px(2)),
            Anchor = AnchorStyles.Left
        };
        // The tooltip is set only when the trimming changed the text.
        if (band is not null && band != bandNum) tip.SetToolTip(nBand, band);   // the full sentence
        resTab.Controls.Add(nBand, 2, r);
        // the definition and the SI value join into one string in one label
        string? pointer = def ?? si;
        // The last column holds the definition alone, the SI value alone, or "SI · definition"
        // when both are given.
        if (def != null && si != null)
            pointer = si + " · " + def;
        // Wraps the last column within the width that tiles allows less 330 px for the first three
        // columns, with a floor of 150 px; with no maximum set, 560 px is the base, which leaves
        // 230 px.
        resTab.Controls.Add(new Label
        {
            Text = pointer ?? "", AutoSize = true,
            MaximumSize = new(Math.Max(Ui.Px(150), (tiles.MaximumSize.Width > 0 ? tiles.MaximumSize.Width : Ui.Px(560)) - Ui.Px(330)), 0),
            ForeColor = Color.FromArgb(90, 100, 115),
            Font = new("Segoe UI", 8.5f),
            Margin = new(0, Ui.Px(4), Ui.Px(8), Ui.Px(2)),
            Anchor = AnchorStyles.Left
        }, 3, r);
    }

    /// <summary>
    /// Queues one report post: checks the form, saves its settings, makes the post folder, renders
    /// figures for a fresh post, writes request.json and then shows the post as being made. It
    /// returns early with nothing written when no run is open, figures are still rendering, or no
    /// format is ticked.
    /// </summary>
    async void Submit()
    {
        UiContext();
        if (run == null) return;
        if (makingFigures) return;      // a second click while the first's pictures are still rendering

        var s = UserSettings.Load();
        bool ai = s.AiReports == "yes";

        // what goes into the reports: the kinds of file ticked here
        var fm = formats.Where(kv => kv.Value.Checked).Select(kv => kv.Key).ToList();
        // With no kind of file ticked, nothing is saved or created and the user is told why.
        if (fm.Count == 0)
        {
            Ui.Notice("note", "Tick at least one kind of file (PDF, Word, PowerPoint, HTML, MP4 or GIF).", true, this);
            return;
        }
        // Presets, figures and the outline belong only to a fresh post; a follow-up (previousId
        // set) sends none of them.
        var presets = previousId == null ? Presets() : null;
        s.ReportLanguage = lang.Text;
        s.AnonymiseReports = anon.Checked;
        s.Save();

        // every post is a subfolder of its own in reports\ of the run's job folder
        var id = DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss");
        // The timestamp with dots for the time parts is a valid folder name, and it sorts by time
        // under ordinal comparison, which ListOutputs relies on.
        string dir = Path.Combine(run.JobFolder, "reports", id);
        Directory.CreateDirectory(dir);

        List<object> figures = [];
        if (previousId == null)
        {
            try
            {
                // Make is disabled while figures render, and finally enables it again even when
                // rendering throws; after a throw figures stays empty and the request leaves it
                // out.
                makingFigures = true; make.Enabled = false;
                figures = await MakeFigures(dir);
            }
            catch (Exception e)
            {
                Log.Write("figures: " + e.Message);
                aiNote.Text = "The figures could not be made (" + e.Message +
                              "); the report uses Calsavel's standard pictures.";
            }
            finally { makingFigures = false; make.Enabled = true; }
        }

        // what the study is about, read off the model
        var outline = previousId == null ? OutlineLines() : null;
        object? reference = null;

        // Empty lists are turned into null so that WhenWritingNull leaves them out of
        // request.json, together with every other null field.
        var request = new
        {
            figures = figures.Count > 0 ? figures : null,
            outline = outline?.Count > 0 ? outline : null,
            // a follow-up post keeps the brief of the post it follows
            brief = previousId == null ? brief.Text.Trim() : previousBrief,
            presets = presets?.Count > 0 ? presets : null,
            sourceBrief = previousId == null ? null : brief.Text.Trim(),
            sourcePostId = previousId,
            language = lang.Text, ai, anonymise = anon.Checked,
            formats = fm,
            reference,
            sent = DateTime.UtcNow.ToString("u"), machine = Environment.MachineName,
            reportUnits = Units.US(doc) ? "us" : "si",
            // testing only: both absent outside CFD_REPORT_TEST_FLAGS
            tFake = testFlags?.Contains("fake") == true ? true : (bool?)null,
            tAsk = testFlags?.Contains("ask") == true ? true : (bool?)null,
        };
        // Test flags apply to one request only.
        testFlags = null;
        // The sidecar goes into the folder before request.json is written.
        Licence.WriteSidecar(dir);
        Disk.WriteAllText(Path.Combine(dir, "request.json"),
            JsonSerializer.Serialize(request, new JsonSerializerOptions { WriteIndented = true,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull }));
        // a follow-up post done: the next click starts a fresh one again
        previousId = previousBrief = null;
        SetMaking(dir);
        ListOutputs();
    }

    /// <summary>the post folders, newest first (names are timestamps)</summary>
    void ListOutputs()
    {
        // Lists posts from two roots: OutRoot folders as done, and the job folder's reports
        // subfolders as still being made, unless they hold copied.txt or cancel. All rows are
        // sorted together by folder name, descending.
        if (run == null) return;
        outputs.SuspendLayout();
        outputs.Controls.Clear();

        listedWidth = outputs.ClientSize.Width;
        // one listing across two roots: the output root, and the job folder's reports\ subfolders
        var rows = new List<(string, Control)>();
        if (Directory.Exists(OutRoot))
            foreach (string d in Directory.GetDirectories(OutRoot))
                rows.Add((Path.GetFileName(d), Row(d, done: true)));
        string old = Path.Combine(run.JobFolder ?? "", "reports");
        if (Directory.Exists(old))
            foreach (string d in Directory.GetDirectories(old))
                if (!File.Exists(Path.Combine(d, "copied.txt")) && !File.Exists(Path.Combine(d, "cancel")))
                    rows.Add((Path.GetFileName(d), Row(d, done: false)));
        foreach (var (_, row) in rows.OrderByDescending(x => x.Item1, StringComparer.Ordinal))
            outputs.Controls.Add(row);

        if (rows.Count == 0)
            outputs.Controls.Add(new Label { Text = "Nothing yet: say what you want and click Make it.", AutoSize = true, ForeColor = Ui.Note });
        outputs.ResumeLayout();
    }

    /// <summary>
    /// Builds one post's row. It reads status.json and request.json if they parse, then shows one
    /// of four forms: a question with an answer box, progress, a failure note, or, for a done post,
    /// buttons for its files.
    /// </summary>
    Control Row(string dir, bool done)
    {
        JsonElement status = default;
        try
        {
            using var d = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "status.json")));
            // The root is cloned because the document is disposed at the end of the using; a
            // missing or broken file leaves the element undefined.
            status = d.RootElement.Clone();
        }
        catch { }
        JsonElement rq = default;
        try
        {
            using var d = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "request.json")));
            rq = d.RootElement.Clone();
        }
        catch { }

        // A post with no status text counts as queued.
        string Status() => Str(status, "status") ?? "queued";
        var row = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Margin = new(0, 0, 0, Ui.Px(8)), Width = RowW };
        string? title = Str(status, "title");
        string name = Path.GetFileName(dir);
        string req = RequestText(rq);
        // Done posts show the folder name; pending ones show its first 16 characters with dots
        // turned to colons, which is the date and hours:minutes, plus the status title.
        row.Controls.Add(new Label
        {
            AutoSize = true, MaximumSize = new(RowW, 0), Font = new("Segoe UI", 9f, FontStyle.Bold),
            Text = (done ? name : name.Replace('.', ':')[..Math.Min(16, name.Length)]) + (title != null && !done ? " · " + title : "")
        });
        // Requests longer than 140 characters are cut to 137 plus an ellipsis.
        if (req.Length > 0)
            row.Controls.Add(new Label
            {
                AutoSize = true, MaximumSize = new(RowW, 0), ForeColor = Ui.Note,
                Text = "“" + (req.Length > 140 ? req[..137] + "…" : req) + "”"
            });

        if (!done && Status() == "question")
        {
            bool answered = File.Exists(Path.Combine(dir, "answer.json"));
            // Without a numeric fraction the bar stands at 0.3.
            double f = status.ValueKind == JsonValueKind.Object && status.TryGetProperty("fraction", out var ff) && ff.ValueKind == JsonValueKind.Number
                ? ff.GetDouble() : 0.3;
            // Once answer.json exists the bar reads "writing" and the answer box is no longer
            // offered.
            row.Controls.Add(new ReportProgress(answered ? "writing" : "question", f, null) { Width = RowW, Height = Ui.Px(34) });
            row.Controls.Add(new Label
            {
                AutoSize = true, MaximumSize = new(RowW, 0), ForeColor = Color.FromArgb(30, 96, 176), Font = new("Segoe UI", 9f, FontStyle.Bold),
                Text = answered ? "Answer sent: Claude continues with the report." : "Claude has a question:"
            });
            if (status.ValueKind == JsonValueKind.Object && status.TryGetProperty("questions", out var qs))
                foreach (var q in qs.EnumerateArray())
                    row.Controls.Add(new Label { AutoSize = true, MaximumSize = new(RowW, 0), Text = "• " + q.GetString() });
            // answerBox and answerDir keep only the last question row built, so with two open
            // questions the window remembers the later one.
            if (!answered)
            {
                // the open answer box and its folder are remembered on the window
                var box = answerBox = new TextBox
                {
                    Multiline = true, Width = RowW - Ui.Px(20), Height = Ui.Px(52),
                    ScrollBars = ScrollBars.Vertical
                };
                // The Send handler captures its own copy of the folder.
                string rowDir = dir;
                var send = new Button { Text = "Send", AutoSize = true, MinimumSize = new(Ui.Px(80), 0) };
                send.Click += (_, _) => Answer(rowDir, box.Text);
                row.Controls.Add(box);
                row.Controls.Add(send);
                answerDir = dir;
            }
            return row;
        }

        // Any pending post that has not failed shows progress.
        if (!done && Status() != "failed")
        {
            double f = status.ValueKind == JsonValueKind.Object && status.TryGetProperty("fraction", out var ff) && ff.ValueKind == JsonValueKind.Number
                ? ff.GetDouble() : 0;
            // The stage falls back to "reading" when a status exists without one, and to "sent"
            // when there is no status file.
            string stage = Str(status, "stage") ?? (status.ValueKind == JsonValueKind.Object ? "reading" : "sent");
            // what the wait is actually about right now, if one is known
            string? why = null;
            // A reason for the wait is worked out only while no status file exists, that is,
            // before the solver side has picked the request up.
            if (status.ValueKind != JsonValueKind.Object)
            {
                var (watching, lastSeen) = RunState.Watcher();
                why = !watching
                    ? RunState.SolvesHere()
                        ? RunState.ReviveAndSay()
                        : "the solver PC has not reported for a few minutes: it may be asleep or off, or its Calsavel watcher stopped. Wake it, or start Calsavel there."
                    : lastSeen is { } seen && (seen.StartsWith("running") || seen.StartsWith("meshing") || seen.StartsWith("solving"))
                        ? "waiting for the solver PC: a simulation is running (reports are made between simulations)"
                        : "sending the request to the solver PC";
            }
            // The bar is made taller when it has to hold a reason line.
            row.Controls.Add(new ReportProgress(stage, f, why) { Width = RowW, Height = Ui.Px(why != null ? 50 : 34) });
            row.Controls.Add(new Label { AutoSize = true, MaximumSize = new(RowW, 0), ForeColor = Color.FromArgb(30, 96, 176), Text = Str(status, "step") ?? "Queued" });
            return row;
        }

        if (!done)
        {
            // A pending post that gets this far has a failed status, so it shows the status note
            // or a pointer to the log.
            bool failed = Status() == "failed";
            row.Controls.Add(new Label
            {
                AutoSize = true, MaximumSize = new(RowW, 0),
                ForeColor = failed ? Ui.Amber : Color.FromArgb(30, 96, 176),
                Text = failed
                    ? "Could not be made: " + (Str(status, "note") ?? "see the solver PC's log")
                    : Status() == "queued"
                        ? Job.RemoteSolver() != null
                            ? "Queued: the solver PC makes it (usually within a few minutes)."
                            : "Queued."
                        : Str(status, "step") ?? "Working…"
            });
            return row;
        }

        // Only done posts reach this point.
        if (Str(status, "note") is { } note)
        {
            // the reason can be a page long: one line of it in the flow, the rest in a tooltip
            string firstLine = note.Split([". ", ": "], 2, StringSplitOptions.None)[0].TrimEnd('.');
            // Capped at 90 characters: 87 and an ellipsis.
            if (firstLine.Length > 90) firstLine = firstLine[..87] + "…";
            var warn = new Label
            {
                AutoSize = true, MaximumSize = new(RowW, 0), ForeColor = Ui.Amber,
                Text = firstLine + (firstLine.Length < note.TrimEnd('.').Length ? " (more)" : "")
            };
            tip.SetToolTip(warn, note);
            row.Controls.Add(warn);
        }

        var bar = new FlowLayoutPanel { AutoSize = true, WrapContents = true, MaximumSize = new(RowW, 0) };
        var rb = new RunBar { window = this, dir = dir, bar = bar, rq = rq };
        // Files recorded for the post are used when known; otherwise every file in the folder, in
        // name order.
        var recorded = Recorded(dir);
        bool recordedKnown = recorded != null;
        var made = recorded ?? Directory.GetFiles(dir).OrderBy(x => x).ToList();

        string? first = null;
        bool gone = false;
        foreach (string p in made)
        {
            string ext = Path.GetExtension(p).ToLowerInvariant();
            string base_ = Path.GetFileName(p);
            // An MP4 whose name holds "video" gets the last " · " part of its name, with a space
            // after "video": "Report · video2.mp4" gives "MP4 video 2".
            string? label = ext switch
            {
                ".pdf" => "PDF",
                ".docx" => "Word",
                ".pptx" => "PowerPoint",
                ".html" => recordedKnown || base_.StartsWith("Report") ? "HTML" : null,
                ".mp4" => "MP4" + (base_.Contains("video")
                    ? " " + Path.GetFileNameWithoutExtension(base_).Split(" · ").Last().Replace("video", "video ").Trim()
                    : ""),
                ".gif" => "GIF"
                ,
                _ => null
            };
            if (label == null) continue;

            // Without a record, an HTML file is listed only when its name starts with Report and
            // request.json's formats include "html".
            if (!recordedKnown && ext == ".html")
            {
                // with nothing recorded, HTML is listed only when the request asked for it
                if (rq.ValueKind != JsonValueKind.Object || !rq.TryGetProperty("formats", out var fmAr))
                    continue;
                if (!fmAr.EnumerateArray().Any(x => x.GetString() == "html")) continue;
            }
            string path = p;       // the click handler must capture its own file (loop variable):
            bool exists = File.Exists(path);   // recorded names may point elsewhere by now
            // first is the first file that still exists; any missing one sets gone.
            if (!exists) gone = true; else first ??= path;
            rb.AddButton(label, () => OpenFile(path), exists);
        }

        // With recorded files, the reveal goes to the first existing file; without a record, the
        // post folder itself is opened.
        if (recordedKnown)
        {
            // recorded files may have been moved since: offer the reveal only when something is actually there
            if (first != null) { rb.first = first; rb.AddButton("Show in folder", () => Guard(rb.ShowFirst)); }
            if (gone) row.Controls.Add(new Label
            {
                AutoSize = true, MaximumSize = new(RowW, 0), ForeColor = Ui.Note,
                Text = first == null ? "The files were moved or deleted (filed elsewhere)." : "Some files were moved or deleted (filed elsewhere)."
            });
        }
        else
            rb.AddButton("Show in folder", () => Guard(rb.OpenFolder));

        // Changing a post is offered only with AI reports on and a report.json in the folder.
        if (UserSettings.Load().AiReports == "yes" && File.Exists(Path.Combine(dir, "report.json")))
            rb.AddButton("Change it…", () => Guard(rb.MakeAgain));

        row.Controls.Add(bar);
        return row;
    }

    /// <summary>
    /// Writes the answer beside the question's status and rebuilds the list, so the row shows
    /// "writing" and no longer shows the answer box.
    /// </summary>
    void Answer(string dir, string text)
    {
        Disk.WriteAllText(Path.Combine(dir, "answer.json"), JsonSerializer.Serialize(
            new { text, sent = DateTime.UtcNow.ToString("u"), machine = Environment.MachineName },
            new JsonSerializerOptions { WriteIndented = true }));
        seen.Remove(dir);
        ListOutputs();
    }

}
