/*
 * Sends the study's set-up, and after a run its chosen numbers, to an AI service through AiAssist,
 * then shows the answer's cleaned findings. Setup runs once a run has started: it saves the raw
 * answer in the job folder and, if there is at least one finding, opens a floating card near the
 * owner window. Result fills a results-page panel, caching the answer as ai_review.json beside the
 * results, and uses a Guid in host.Tag so only the newest request may touch the panel. Both paths
 * go through Findings, Summary and Clean, and Body builds the labels. The static card and resForm
 * fields hold the latest windows, which the test hooks read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Calsavel
{
    // The AI checks (Settings → AI Checks): the set-up review sends the set-up we already hold (study text, units, notes)
    // and puts a small non-modal card up with what's unusual; the result review fills the results page. Every finding is advice.
    public static class AiReview
    {
        /// <summary>
        /// Fields are lowercase to match the answer's keys; only the exact level "important" gets
        /// the warning style, and basis may be empty.
        /// </summary>
        private sealed record Finding(string level, string title, string text, string basis);

        /// <summary>
        /// Body places its link by the length of this text, so the note's text must begin with
        /// exactly these characters.
        /// </summary>
        private const string Sent = "AI Checks by Claude (Anthropic) from the study's set-up and the run's numbers; " +
                                    "your CAD model is never sent · ";

        // ---------- on/off shorthand ----------
        public static bool On()
        {
            // Settings are reloaded on every call, so a change in Settings takes effect on the
            // next review.
            UserSettings cfg = UserSettings.Load();
            // Only the literal "no" turns a switch off, so a missing or null value counts as on.
            return cfg.AiHelp != "no" && cfg.AiChecks != "no";
        }

        // ---------- set-up review (after the run has started) ----------
        public static void Setup(string jobFolder, IEnumerable<string> fixedNotes)
        {
            if (!On()) return;
            string id;
            try
            {
                // If sending throws, the error is logged and no wait is started.
                id = AiAssist.Send(new
                {
                    action = "review_setup",
                    machine_id = Environment.MachineName,
                    job_id = Path.GetFileName(jobFolder ?? ""),
                    study = Finder.StudyText(),
                    units = Finder.UnitsText(),
                    fixed_notes = fixedNotes?.ToList() ?? new List<string>()
                });
            }
            catch (Exception ex) { Log.Write("ai checks: " + ex.Message); return; }
            Log.Write("ai checks: set-up review sent");
            AiAssist.Wait(id, s => { },
                el =>
                {
                    // The raw answer is saved before parsing, and a failed write is swallowed so
                    // the card still shows.
                    try { if (jobFolder != null) Disk.WriteAllText(Path.Combine(jobFolder, "ai_setup_review.json"), el.GetRawText()); } catch { }
                    List<Finding> findings = Findings(el);
                    Log.Write("ai checks: set-up · " + findings.Count + " finding(s)" +
                              string.Concat(findings.Select(x => " · " + x.level + ": " + x.title)));
                    // An answer with a summary but no findings shows no card, only the log line.
                    if (findings.Count > 0) ShowCard("AI review of the set-up", Summary(el), findings);
                },
                why => Log.Write("ai checks: set-up review failed: " + why), 240);
        }

        // ---------- after a run: the review on the results page ----------
        // A cached review is shown straight away; otherwise the request is sent and the answer fills host when it comes back.
        // host.Tag marks the request, so a late answer for a page that moved on or closed is dropped.
        public static void Result(FlowLayoutPanel host, string resDir, string jobFolder,
                                  JsonElement summary, string verdictText)
        {
            // Clearing and hiding come first, so a call with checks off or no results folder
            // leaves an empty, hidden panel.
            host.Controls.Clear();
            host.Visible = false;
            if (!On() || resDir == null) return;
            Guid token = Guid.NewGuid();
            // A later call replaces Tag, so callbacks from earlier requests fail their token check
            // and change nothing.
            host.Tag = token;
            string cache = Path.Combine(resDir, "ai_review.json");
            if (File.Exists(cache))
            {
                // Clone is needed because the parsed document is disposed when the using block
                // ends; an unreadable cache falls through and a fresh request is sent.
                try { using (JsonDocument di = JsonDocument.Parse(File.ReadAllText(cache))) { Fill(host, di.RootElement.Clone()); return; } }
                catch { }
            }
            Head(host, "AI review of the result");
            // This label is kept so the progress and failure callbacks can rewrite it in place.
            Label wait = Line(host, "Checking the result against Calsavel's reference runs…", Ui.Note);
            host.Visible = true;
            string id;
            try
            {
                // the run's numbers + the set-up, not the mesh — the numbers are all advice needs
                string[] keep = { "headline", "notes", "heat", "pressure_drop", "convergence", "mesh_cells", "turbulence",
                                  "fans", "transient", "auto_stop", "temperature", "pressure_inlets" };
                // Only top-level summary properties named in keep are sent; absent ones are simply
                // left out, and a summary that is not an object throws here and is reported
                // through the catch below.
                var slim = new Dictionary<string, JsonElement>();
                foreach (var p in summary.EnumerateObject()) if (keep.Contains(p.Name)) slim[p.Name] = p.Value;
                id = AiAssist.Send(new
                {
                    action = "review_result",
                    machine_id = Environment.MachineName,
                    job_id = Path.GetFileName(jobFolder ?? ""),
                    study = Finder.StudyText(),
                    units = Finder.UnitsText(),
                    verdict = new[] { verdictText },
                    summary = slim
                });
            }
            catch (Exception ex) { wait.Text = "The review could not be sent: " + ex.Message; return; }
            // After 10 seconds the waiting text changes once to warn of a longer wait; a disposed
            // label is left alone.
            AiAssist.Wait(id,
                secs => { if (!wait.IsDisposed && secs >= 10) wait.Text = "Checking the result against Calsavel's reference runs (up to half a minute)…"; },
                el =>
                {
                    // The answer is cached even if the page has moved on, so the next Result call
                    // for this results folder shows it without sending again.
                    try { Disk.WriteAllText(cache, el.GetRawText()); } catch { }
                    Log.Write("ai checks: result · " + Findings(el).Count + " finding(s)");
                    if (host.IsDisposed || !Equals(host.Tag, token)) return;   // the window moved on or closed
                    Fill(host, el);
                },
                why => { if (!host.IsDisposed && Equals(host.Tag, token)) { wait.Text = "No AI review this time: " + why; wait.ForeColor = Ui.Note; } },
                240);
        }

        // ---------- the findings (already cleaned) ----------
        private static List<Finding> Findings(JsonElement el)
        {
            // A missing or non-array findings property gives an empty list.
            var findings = new List<Finding>();
            if (el.TryGetProperty("findings", out JsonElement fs) && fs.ValueKind == JsonValueKind.Array)
                foreach (JsonElement f in fs.EnumerateArray())
                {
                    string S(string k) => f.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";
                    // Entries with no string title are skipped; other missing or non-string fields
                    // become "", and level is kept uncleaned for the exact match in Body.
                    if (S("title").Length > 0) findings.Add(new Finding(S("level"), Clean(S("title")), Clean(S("text")), Basis(S("basis"))));
                }
            return findings;
        }
        private static string Summary(JsonElement el)
        {
            // A missing or non-string summary gives "", which Body treats as no summary line.
            if (!el.TryGetProperty("summary", out JsonElement s) || s.ValueKind != JsonValueKind.String) return "";
            return Clean(s.GetString());
        }

        // section references and "playbook" wording are not for the user: a basis that carries them becomes the plain reference runs
        private static string Basis(string b) => b.Contains('§') || b.Contains("playbook", StringComparison.OrdinalIgnoreCase)
                                                 || b.Contains("reference", StringComparison.OrdinalIgnoreCase)
            ? "Calsavel's reference runs" : b;
        private static string Clean(string t)
        {
            // Removes a parenthesised section reference with its leading space: "Fan too weak
            // (§2b); the playbook says 2 m/s" becomes "Fan too weak; the playbook says 2 m/s", and
            // the later steps make it "Fan too weak; Calsavel's reference runs say 2 m/s".
            t = Regex.Replace(t ?? "", @"\s*\(§[^)]*\)", "");
            // Removes a "see §…" reference, with an optional leading comma or semicolon and
            // optional brackets, stopping at the first period, semicolon or closing bracket.
            t = Regex.Replace(t, @"[,;]?\s*\(?see\s+§[^.;)]*\)?", "", RegexOptions.IgnoreCase);
            // Drops any bare section mark that is left, such as "§12a ", together with its
            // trailing space.
            t = Regex.Replace(t, @"§\s*\d+[a-z]?\s*", "");
            // "The playbook says 2 m/s" becomes "Calsavel's reference runs say 2 m/s": the verb
            // loses its s to match the plural.
            t = Regex.Replace(t, @"\b[Tt]he playbook('s)? (show|say|find|give)s\b", "Calsavel's reference runs $2");   // "the playbook shows…" reads wrong for a reference table
            // The verb form must be replaced before this step, and this step before the bare form,
            // or "the playbook's" would become "Calsavel's reference runs's".
            t = Regex.Replace(t, @"\b[Tt]he playbook's\b", "Calsavel's reference runs'");
            t = Regex.Replace(t, @"\b[Tt]he playbook\b", "Calsavel's reference runs");
            // This case-sensitive sweep catches lowercase "playbook" the patterns above missed.
            t = t.Replace("playbook", "reference runs");
            // Tidies the gaps the removals leave: runs of spaces become one, and space before
            // punctuation goes, so "text ." becomes "text.".
            return Regex.Replace(Regex.Replace(t, @"  +", " "), @"\s+([.,;:])", "$1").Trim();
        }

        // ---------- the card (placed at the bottom-left of the owner's screen) ----------
        private static Form card;
        /// <summary>
        /// Labels wrap at this scaled width instead of widening the card.
        /// </summary>
        private static int Wd => Ui.Px(560);
        private static Label Head(Control host, string t)
        {
            // UseMnemonic is off so an "&" in the text shows literally instead of becoming an
            // underline.
            var h = new Label { Text = t, AutoSize = true, UseMnemonic = false,
                                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Card.Ink,
                                Margin = new Padding(0, Ui.Px(6), 0, Ui.Px(2)) };
            host.Controls.Add(h);
            return h;
        }
        private static Label Line(Control host, string t, Color c, Font f = null)
        {
            // A maximum height of 0 sets no height limit, so an AutoSize label wraps at Wd and
            // grows downward.
            var l = new Label { Text = t, AutoSize = true, UseMnemonic = false, MaximumSize = new Size(Wd, 0), ForeColor = c, Font = f,
                                Margin = new Padding(0, Ui.Px(1), 0, Ui.Px(3)) };
            host.Controls.Add(l);
            return l;
        }
        private static void Body(Control host, string summary, List<Finding> f)
        {
            if (summary.Length > 0) Line(host, summary, Card.Ink);   // the whole text, never cut off with "…"
            foreach (Finding x in f)
            {
                // Any level other than exactly "important" shows as a plain bullet.
                bool warn = x.level == "important";
                Line(host, (warn ? "⚠ " : "• ") + x.title, warn ? Ui.Amber : Card.Ink, new Font("Segoe UI", 9.5f, FontStyle.Bold));
                // The basis follows the text in brackets only when it is not empty.
                Line(host, x.text + (string.IsNullOrEmpty(x.basis) ? "" : "  (" + x.basis + ")"), Card.Ink);
            }
            var note = new LinkLabel
            {
                AutoSize = true, UseMnemonic = false, Font = new Font("Segoe UI", 8.5f), ForeColor = Ui.Note,
                MaximumSize = new Size(Wd, 0), Margin = new Padding(0, Ui.Px(4), 0, 0),
                Text = "AI Checks by Claude (Anthropic) from the study's set-up and the run's numbers; your CAD model is never sent · advice only · Turn off in Settings"
            };
            // Clearing removes the default link over the whole text, so only "Turn off in
            // Settings" stays clickable.
            note.Links.Clear();
            // The link starts after Sent plus "advice only · ", which is where "Turn off in
            // Settings" begins in the note's text.
            note.Links.Add(Sent.Length + "advice only · ".Length, "Turn off in Settings".Length);
            note.LinkClicked += (s, e) => Finder.OpenSettings();
            host.Controls.Add(note);
        }
        private static void Fill(FlowLayoutPanel host, JsonElement el)
        {
            // Layout is suspended while the panel is rebuilt and made visible only at the end, so
            // the half-built panel does not show.
            host.SuspendLayout();
            host.Controls.Clear();
            Head(host, "AI review of the result");
            Body(host, Summary(el), Findings(el));
            host.ResumeLayout();
            host.Visible = true;
        }
        private static void ShowCard(string title, string summary, List<Finding> f)
        {
            // Closing the previous card keeps at most one open; errors from an already-closed card
            // are ignored.
            try { card?.Close(); } catch { }
            var form = new Form { Text = "CalsavelCFD: " + title, FormBorderStyle = FormBorderStyle.FixedToolWindow,
                                  ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, AutoSize = true,
                                  AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Card.Bg,
                                  Font = new Font("Segoe UI", 9.5f), MaximizeBox = false, MinimizeBox = false };
            var flow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                                             Padding = new Padding(Ui.Px(14), Ui.Px(8), Ui.Px(14), Ui.Px(10)) };
            Line(flow, "The run has started; this is advice from Calsavel's validated reference runs. Change the set-up and run again if a point applies.", Ui.Note);

            Body(flow, summary, f);
            Button ok = Card.Secondary("Got it");
            ok.Margin = new Padding(0, Ui.Px(8), 0, 0);
            ok.Click += (s, e) => form.Close();
            flow.Controls.Add(ok);
            form.Controls.Add(flow);
            Ui.LayoutNow(form);   // measure before placing, or the card lands where the blank panel ended
            // The card goes on the screen that holds the owner window, or on the primary screen
            // when there is no owner.
            Rectangle wa = Ui.Owner != null ? Screen.FromHandle(Ui.Owner.Handle).WorkingArea : Screen.PrimaryScreen.WorkingArea;
            // It sits 40 scaled pixels in from the left and 90 up from the bottom, kept below the
            // top for tall cards: with a bottom of 1040, a height of 400 and a scale of 1, its top
            // is 550.
            form.Location = new Point(wa.Left + Ui.Px(40), Math.Max(wa.Top, wa.Bottom - form.Height - Ui.Px(90)));
            // Kept in the static field so the next card can replace it and the test hooks can find
            // it.
            card = form;
            // Shown non-modally with the owner, so work goes on while it is open.
            form.Show(Ui.Owner);
        }

        // ---------- test hooks: show the result review from a run's summary, snap the windows, list the card's text ----------
        private static Form resForm;
        public static string ResultShowForTest(string resDir)
        {
            // Closes any earlier test window, then runs Result on that folder's summary.json with
            // no job folder, so job_id is sent as "".
            try { resForm?.Close(); } catch { }
            using (JsonDocument d = JsonDocument.Parse(File.ReadAllText(Path.Combine(resDir, "summary.json"))))
            {
                resForm = new Form { Text = "test: AI review in ①", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                                     BackColor = Card.Bg, Font = new Font("Segoe UI", 9.5f), StartPosition = FormStartPosition.CenterScreen };
                var host = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(8) };
                resForm.Controls.Add(host);
                resForm.Show(Ui.Owner);
                Result(host, resDir, null, d.RootElement.Clone(), "Good enough for engineering use.");
                // Returns as soon as the panel is set up, before any answer arrives.
                return "shown";
            }
        }
        public static string ResultSnapForTest(string png)
        {
            // Saves an image of the whole test window and returns its size as "WxH".
            if (resForm == null || resForm.IsDisposed) return "no window";
            using (var bmp = new Bitmap(resForm.Width, resForm.Height))
            {
                resForm.DrawToBitmap(bmp, new Rectangle(0, 0, resForm.Width, resForm.Height));
                bmp.Save(png);
                return resForm.Width + "x" + resForm.Height;
            }
        }

        public static string SnapCardForTest(string png)
        {
            // Only a card that exists, is not disposed and is visible can be captured.
            if (card == null || card.IsDisposed || !card.Visible) return "no card";
            using (var bmp = new Bitmap(card.Width, card.Height))
            {
                card.DrawToBitmap(bmp, new Rectangle(0, 0, card.Width, card.Height));
                bmp.Save(png);
                return card.Width + "x" + card.Height;
            }
        }
        /// <summary>
        /// Joins the non-empty text of every control in the card, parents before children, with " |
        /// "; gives "" when no card is showing.
        /// </summary>
        public static string CardForTest() => card == null || card.IsDisposed || !card.Visible ? "" :
            string.Join(" | ", DescendantsOf(card).Select(c => c.Text).Where(t => !string.IsNullOrEmpty(t)));
        internal static string RegexReplace(string s, string p, string r, RegexOptions o = RegexOptions.None) => Regex.Replace(s, p, r, o);
        internal static IEnumerable<Control> DescendantsOf(Control c)
        {
            // Walks the tree recursively, yielding each child before its own descendants.
            foreach (Control k in c.Controls)
            {
                yield return k;
                foreach (Control d in DescendantsOf(k)) yield return d;
            }
        }
    }
}
