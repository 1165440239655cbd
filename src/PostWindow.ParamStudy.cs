/*
 * Finds the parameter study the shown run belongs to, tabulates its cases in the post-run window,
 * and exposes static hooks that screen tests use to drive and read that window. ParamForRun gets
 * the study id through ParamId, scans the sibling job folders for summaries carrying the same id,
 * and passes the study with the most finished cases to FillParam. FillParam picks up to three
 * result columns, writes one row per case and sizes the list. The static members act on the shared
 * current instance, which Open reuses or replaces and CloseCurrent clears.
 */
#pragma warning disable CS0067, CS0414, CS0169, CS8073, CS0219, SYSLIB0014
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using Inventor;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using WinForms = System.Windows.Forms;
using Application = Inventor.Application;

namespace Calsavel
{
    /// <summary>The post-run window: the results, and the way to ask for more.</summary>
    public sealed partial class PostWindow : WinForms.Form
    {
        void ParamForRun()
        {
            // Everything is hidden first, so a plain run, a miss or a caught error leaves no table
            // from an earlier job on screen.
            paramList.Visible = paramNote.Visible = paramHead.Visible = false;
            paramPng = null;
            try
            {
                string id = ParamId(run?.JobFolder);
                // Null means there is no job.json or it has no param object with an id, so this is
                // a plain run and the table stays hidden.
                if (id == null) return;
                // The cases of a study are looked for among the folders beside this job, and this
                // job's own folder is one of them.
                string dir = Path.GetDirectoryName(run.JobFolder);
                JsonElement best = default;
                int bestN = -1;
                string bestDir = null;
                foreach (string d in Directory.GetDirectories(dir))
                {
                    if (ParamId(d) != id) continue;
                    // A summary under results is preferred; one at the folder root is the
                    // fallback.
                    string s = new[] { Path.Combine(d, "results", "summary.json"),
                                       Path.Combine(d, "summary.json") }.FirstOrDefault(File.Exists);
                    if (s == null) continue;
                    using var doc = JsonDocument.Parse(File.ReadAllText(s));
                    if (!doc.RootElement.TryGetProperty("param_study", out JsonElement ps)) continue;
                    // the fullest study: the one still running must not hide the one that just finished
                    int done = ps.GetProperty("cases").EnumerateArray()
                        .Count(c => c.GetProperty("results").EnumerateObject().Any());
                    // The strict comparison keeps the first folder found on a tie. Because bestN
                    // starts at -1, a study with no finished cases still wins when it is the only
                    // one.
                    if (done <= bestN) continue;
                    // Clone is needed because doc is disposed at the end of each pass, and a bare
                    // element would point into freed memory.
                    bestN = done; best = ps.Clone(); bestDir = d;
                }
                // No sibling had a summary with a param_study entry.
                if (bestN < 0) return;
                FillParam(best);
                // The chart is taken from the first of three places where the file exists;
                // paramPng stays null when there is none.
                paramPng = new[] { Path.Combine(bestDir, "results", "param.png"),
                    Path.Combine(bestDir, "pictures", "param.png"),
                    Path.Combine(bestDir, "param.png") }.FirstOrDefault(File.Exists);
            }
            catch (Exception e) { Log.Write("parameter study view: " + e.Message); }
        }

        /// <summary>The parameter study a job belongs to: the id in its job.json, null for a plain run.</summary>
        static string ParamId(string jobFolder)
        {
            try
            {
                string f = Path.Combine(jobFolder ?? "", "job.json");
                if (!File.Exists(f)) return null;
                using var doc = JsonDocument.Parse(File.ReadAllText(f));
                // An id is returned only when "param" is an object that has "id". A parse error,
                // or an id that is not a string, throws, and the catch turns either into null.
                return doc.RootElement.TryGetProperty("param", out var pv) && pv.ValueKind == JsonValueKind.Object &&
                       pv.TryGetProperty("id", out var idv) ? idv.GetString() : null;
            }
            catch { return null; }
        }

        /// <summary>The table of the parameter study: a column per quantity, a '★' on the aim, a row per case, the best one flagged.</summary>
        void FillParam(JsonElement ps)
        {
            // The four built-in keys get fixed names. Any other key is read as colon-separated
            // parts, so "m:inlet:flow" becomes "inlet flow", and a suffix that matches none of the
            // four becomes " heat". A key without ':' throws here.
            static string Head(string k) => k switch
            {
                "dp" => "Δp",
                "flow" => "Flow",
                "drag" => "Drag",
                "tmax" => "Hottest",
                _ => k.Split(':')[1] + (k.EndsWith(":flow") ? " flow" : k.EndsWith(":force") ? " force"
                    : k.EndsWith(":pt") ? " pt" : k.EndsWith(":T") ? " T" : " heat"),
            };

            var us = Units.US(doc);
            string name = ps.GetProperty("name").GetString();
            string unit = ps.TryGetProperty("unit", out var uv) ? uv.GetString() : "";
            string aim = ps.TryGetProperty("aim", out var av) ? av.GetString() : "";
            // The aim's last colon segment is dropped to give the column key, so "dp:min" gives
            // "dp". A non-empty aim must contain ':'.
            string aimKey = string.IsNullOrEmpty(aim) ? "" : aim.Substring(0, aim.LastIndexOf(':'));
            // Null when best_value is absent or is not a number, for example a JSON null. The note
            // then gives no winner.
            double? best = ps.TryGetProperty("best_value", out var bv) && bv.ValueKind == JsonValueKind.Number
                ? bv.GetDouble() : null;
            var cases = ps.GetProperty("cases").EnumerateArray().ToList();

            // what is worth a column: anything some case produced, plus what the aim put there
            var cols = new List<string>();
            // The built-in quantities come in a fixed order, and each is kept only if at least one
            // case reported it.
            foreach (string k in new[] { "dp", "flow", "drag", "tmax" })
                if (cases.Any(c => c.GetProperty("results").TryGetProperty(k, out _))) cols.Add(k);
            // Measured "m:" keys get a column only when the aim names them.
            if (aimKey.StartsWith("m:") && !cols.Contains(aimKey)) cols.Add(aimKey);
            cols = cols.Take(3).ToList();                            // a column per quantity, not a wall of numbers
            // The aim always gets a column: it replaces the last of the three. Example: with dp,
            // flow, drag and tmax all reported and the aim on tmax, Take(3) keeps dp, flow and
            // drag, and then drag becomes tmax.
            if (aimKey.Length > 0 && !cols.Contains(aimKey))
            {
                if (cols.Count == 0) cols.Add(aimKey);
                else cols[cols.Count - 1] = aimKey;
            }

            // Repainting is suspended while the columns and rows are rebuilt.
            paramList.BeginUpdate();
            paramList.Items.Clear(); paramList.Columns.Clear();
            paramList.Columns.Add(unit.Length > 0 ? $"{name} [{unit}]" : name);
            foreach (string k in cols) paramList.Columns.Add(Head(k) + (k == aimKey ? " ★" : ""));

            // Finished cases are counted with the same rule as ParamForRun: a case counts when its
            // results object is non-empty.
            int done = 0;
            foreach (JsonElement c in cases)
            {
                double v = c.GetProperty("value").GetDouble();
                var res = c.GetProperty("results");
                bool has = res.EnumerateObject().Any();
                if (has) done++;
                // The best row is matched by exact equality between the case value and best_value.
                // The row's Tag carries the case's job string.
                var it = new WinForms.ListViewItem((Fmt.Sig4(v)) + (best == v ? "  ✓ best" : ""))
                { Tag = c.GetProperty("job").GetString() };
                // Each cell holds one of three things. A reported number is formatted by
                // MetricText. A finished case that lacks this quantity gets a blank. An unfinished
                // case shows its status, or "…" when it has none.
                foreach (string k in cols)
                    it.SubItems.Add(res.TryGetProperty(k, out var n) && n.ValueKind == JsonValueKind.Number
                        ? MetricText(k, n.GetDouble(), us)
                        : has ? "" : c.TryGetProperty("status", out var st) ? st.GetString() : "…");
                if (best == v) { it.BackColor = System.Drawing.Color.FromArgb(232, 245, 233); it.Font = new System.Drawing.Font(paramList.Font, System.Drawing.FontStyle.Bold); }
                if (!has) it.ForeColor = Card.Grey;
                paramList.Items.Add(it);
            }
            paramList.EndUpdate();
            // "of" is the planned case count; without it, the number of listed cases is used.
            int of = ps.TryGetProperty("of", out var ofv) && ofv.ValueKind == JsonValueKind.Number ? ofv.GetInt32() : cases.Count;
            paramHead.Text = $"Parameter study: {name}, {done} of {of} cases finished";
            string label = ps.TryGetProperty("aim_label", out var lv) ? lv.GetString() : null;
            // A winner is named only once two cases have finished. With more than two cases, a
            // best at the first or last listed value earns the end-of-range remark. Example: for
            // values 1, 2 and 3 with best 3, the note ends "(at the end of the range…)".
            paramNote.Text = (best != null && done >= 2
                ? $"Best ({label}): {name} = {Fmt.Sig4((double)best)} {unit}" +
                  (cases.Count > 2 && ((double)best == cases.First().GetProperty("value").GetDouble() ||
                                       (double)best == cases.Last().GetProperty("value").GetDouble())
                      ? " (at the end of the range: values beyond it were not run)." : ".")
                : done >= 2 ? "No aim chosen: the cases side by side."
                : "The comparison starts once two cases have finished.")
              + (done < of ? " The rest are queued or running; the table grows as they finish." : "")
              + " Double-click a case to show it.";
            // Row height and header offset come from the first item, with pixel fallbacks when the
            // list is empty.
            int row = paramList.Items.Count > 0 ? paramList.GetItemRect(0).Height : Ui.Px(20);
            int top = paramList.Items.Count > 0 ? paramList.GetItemRect(0).Top : Ui.Px(26);
            // The height covers the header and every row plus a margin, so all cases show without
            // an inner scroll.
            paramList.Height = top + paramList.Items.Count * row + Ui.Px(6);
            paramList.Visible = paramHead.Visible = paramNote.Visible = true;
            paramList.Width = 0;
            // The target width is at least 300 px. It comes from the parent's width less 20 px, or
            // 400 px when there is no parent, because the null from ?. falls through to ??.
            FitParam(Math.Max(Ui.Px(300), paramList.Parent?.ClientSize.Width - Ui.Px(20) ?? Ui.Px(400)));
        }

        static string FlowText(double m3s, bool us)
        {
            // Metric flow is converted from m³/s to l/s, so 0.0025 becomes "2.5 l/s" through Sig4.
            if (!us) return (Fmt.Sig4(m3s * 1000)) + " l/s";
            return Units.Show(Q.FlowRate, m3s, true);
        }

        /// <summary>The parameter table as text, for the screen tests.</summary>
        public static string ParamTest()
        {
            var o = current;
            if (o == null || o.IsDisposed || o.run == null) return "no window";
            if (!o.paramList.Visible) return "no parameter study";
            // The output has one line for the heading, one for the column titles, one per row
            // joined with " | ", then the note and the chart path.
            return o.paramHead.Text + "\n"
                 + string.Join(" | ", o.paramList.Columns.Cast<WinForms.ColumnHeader>().Select(c => c.Text)) + "\n"
                 + string.Join("\n", o.paramList.Items.Cast<WinForms.ListViewItem>().Select(i =>
                     string.Join(" | ", i.SubItems.Cast<WinForms.ListViewItem.ListViewSubItem>().Select(s => s.Text))))
                 + "\n" + o.paramNote.Text + "\npng: " + o.paramPng;
        }

        /// <summary>Whether the window is open and showing.</summary>
        public static bool IsOpen => current != null && !current.IsDisposed && current.Visible;

        /// <summary>Where one chip lands: the report chips in Report, the videos in Videos, the rest in Add.</summary>
        static string ChipRow(string chip) => chip == "2-page summary" || chip == "Full technical report" ? "Report"
            : chip.EndsWith("video") ? "Videos" : "Add";
        /// <summary>The inside/outside a chip needs, stated where the looked-at surface is known; null: either.</summary>
        static bool? ChipInside(string chip) => chip == "Wake video" || chip == "Cut behind the part" ? false
            : chip == "Sweep video" || chip == "Streamlines video" ? true : null;

        /// <summary>Scripted submit: type text, tick the listed formats, submit. For screen tests.</summary>
        public static string TestSubmit(string text, string fmts) => TestSubmit(text, fmts, null);

        /// <summary>Scripted chip tick: clear the panel and tick the chips named. </summary>
        public static string TestTick(string labels)
        {
            if (current == null || current.IsDisposed) return "no window";
            // Labels are comma-separated and trimmed, and empty entries are dropped. A name that
            // matches no chip text is ignored.
            var wanted = (labels ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
            foreach (var c in current.chipButtons) c.Checked = false;
            foreach (string w in wanted)
            {
                var chip = current.chipButtons.FirstOrDefault(x => x.Text == w);
                if (chip != null) chip.Checked = true;
            }
            // The result echoes what is checked now, chips and formats together.
            return string.Join(", ", current.chipButtons.Where(b => b.Checked).Select(b => b.Text))
                + " | formats " + string.Join(",", current.formats.Where(kv => kv.Value.Checked).Select(kv => kv.Key));
        }

        /// <summary>How the post-run window lays out right now, for the screen tests.</summary>
        public static string TestLayout()
        {
            if (current == null || current.IsDisposed) return "no window";
            // The report column is the parent of outputs when that parent scrolls; otherwise its
            // figures print blank.
            var scroll = current.outputs.Parent as WinForms.ScrollableControl;
            return $"window {current.Width}x{current.Height} · made-so-far {current.outputs.Height} px (min {MinMade})" +
                   $" · report column {scroll?.ClientSize.Height} px, scroll {scroll?.AutoScrollMinSize.Height}" +
                   $" · top {current.tiles.Parent?.Height} px";
        }

        /// <summary>Scripted answer: answer the question waiting in the stream. For screen tests.</summary>
        public static string TestAnswer(string text)
        {
            if (current == null || current.IsDisposed) return "no window";
            // The stream is polled and the outputs listed first, so a question that arrived since
            // the last refresh sets answerDir.
            current.Poll();
            current.ListOutputs();
            if (current.answerDir == null) return "no question waiting";
            current.Answer(current.answerDir, text);
            return "answered";
        }

        public static string TestSubmit(string text, string fmts, string flags)
        {
            if (current == null || current.IsDisposed) return "no window";
            // The flags are stored in the static testFlags before Submit runs. The two-argument
            // overload passes null, which clears them.
            testFlags = flags;
            current.brief.Text = text;
            var fs = (fmts ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
            // Each format is checked exactly when its key is in the list, so any format left out
            // is unchecked.
            foreach (var kv in current.formats) kv.Value.Checked = fs.Contains(kv.Key);
            current.Submit();
            return "submitted";
        }

        /// <summary>Scripted study quality: show its tab and click the named link on the page. For screen tests.</summary>
        public static string TestQuality(string action)
        {
            if (current == null || current.IsDisposed) return "no window";
            current.tabs.SelectedIndex = 0;
            if (string.IsNullOrEmpty(action)) return "tab " + current.tabs.SelectedTab.Text;
            if (current.page is WebView2 wv && wv.CoreWebView2 != null)
            {
                // JSON-encoding the selector yields a quoted JavaScript string literal, with the
                // quotes and backslashes of action escaped.
                string selector = JsonSerializer.Serialize("a[href='calsavel://" + action + "']");
                wv.CoreWebView2.ExecuteScriptAsync("(document.querySelector(" + selector + ")||{click(){}}).click()");
                return "clicked " + action;
            }
            return "no page";
        }

        /// <summary>The output folders and the rows of the outputs list as text. For screen tests.</summary>
        public static string TestDump()
        {
            if (current == null || current.IsDisposed || current.run == null) return "no window";
            current.Poll();
            var lines = new List<string> { "out root: " + current.OutRoot };
            // Each output folder is listed with its file names, without recursing into subfolders.
            if (Directory.Exists(current.OutRoot))
                foreach (string d in Directory.GetDirectories(current.OutRoot))
                    lines.Add(Path.GetFileName(d) + ": " + string.Join(", ", Directory.GetFiles(d).Select(Path.GetFileName)));
            // TextsOf supplies the texts of each row control in the outputs list.
            foreach (WinForms.Control row in current.outputs.Controls)
                lines.Add("row: " + string.Join(" | ", TextsOf(row)));
            return string.Join("\n", lines);
        }

        /// <summary>
        /// True only while a run is live on the same part document as this window.
        /// </summary>
        bool RunLive => LiveDoc != null && LiveDoc == doc;

        /// <summary>Greys out the page's links while the run on this part is live; they keep a tooltip saying why.</summary>
        void ShowLive()
        {
            if (page is not WebView2 wv || wv.CoreWebView2 == null) return;
            liveShown = RunLive;
            // The empty strings undo the opacity, pointer blocking and tooltip once the run has
            // ended.
            wv.CoreWebView2.ExecuteScriptAsync(
                "document.querySelectorAll(\"a[href^='calsavel://']\").forEach(a=>{a.style.opacity=" +
                (RunLive ? "'0.45'" : "''") + ";a.style.pointerEvents=" + (RunLive ? "'none'" : "''") +
                ";a.title=" + (RunLive ? "'Available when the current run has ended.'" : "''") + ";})");
        }
        /// <summary>
        /// Any exception from the action is logged in full and shown as a notice on this window; it
        /// is not rethrown.
        /// </summary>
        void Guard(Action a)
        {
            try { a(); }
            catch (Exception e) { Log.Write("study quality action: " + e); Ui.Notice("note", "CalsavelCFD: " + e.Message, true, this); }
        }
        /// <summary>
        /// Errors from Close are swallowed, and current is cleared either way.
        /// </summary>
        public static void CloseCurrent()
        {
            { try { if (current != null && !current.IsDisposed) current.Close(); } catch { } current = null; }
        }
        public static void Open(Application app, PartDocument doc, string jobFolder = null)
        {
            // The same part reuses the open window: it reloads for jobFolder and comes to the
            // front.
            if (current != null && !current.IsDisposed && current.doc == doc)
            { current.Load(jobFolder); current.Activate(); return; }
            // A window for another part is closed before the new one is made.
            try { current?.Close(); } catch { }
            var settings = UserSettings.Load();
            // An "ask" setting is settled once through OptIn and saved, so later opens do not ask
            // again.
            if (settings.AiReports == "ask") { settings.AiReports = OptIn() ? "yes" : "no"; settings.Save(); }
            current = new PostWindow(app, doc);
            current.Load(jobFolder);
            // The window is shown modeless, owned by Ui.Owner.
            current.Show(Ui.Owner);
        }
    }
}
