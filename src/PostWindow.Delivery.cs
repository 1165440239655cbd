using System.Globalization;

using System.Runtime.InteropServices;

using System.Text.Json;

using System.Text.Json.Serialization;

using System.Text.RegularExpressions;

using Thread = System.Threading.Thread;

using TabControl = System.Windows.Forms.TabControl;

using Application = Inventor.Application;





namespace Calsavel;

/// <summary>

/// The Make window. Local results are generated after Start and arrive by Poll. The

/// layout is a stage strip and one tab shown at a time.

/// </summary>

public sealed partial class PostWindow : Form
{
    /// <summary>Open a delivered file in its own program and bring that program's window forward.</summary>
    private static void OpenFile(string p)
    {
        try
        {
            if (!File.Exists(p))
            {
                // The early return happens before anything is started, so a missing file never
                // launches a program or starts the search timer.
                Ui.Notice("note", "The file is not here (yet):\n" + p + "\n\nIf the report was just made, a sync app (OneDrive, Dropbox) may still be copying it; try again in a moment, or Show in folder.", true, null);
                return;
            }

            // Any process may take the foreground; off Windows (Mono) there is no user32 to ask.
            try { _ = AllowSetForegroundWindow(-1); } catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException) { }
            _ = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(p) { UseShellExecute = true });

            // The program opens its window a moment later: look for it by title for a few seconds.
            string stem = Path.GetFileNameWithoutExtension(p);
            // The search runs every 250 ms and gives up after the 21st tick, about 5 seconds, if
            // no window matches.
            int tries = 0;
            System.Windows.Forms.Timer timer = new() { Interval = 250 };
            timer.Tick += (_, _) =>
            {
                tries++;
                nint found = IntPtr.Zero;
                _ = EnumWindows((h, l) =>
                {
                    System.Text.StringBuilder caption = new(512);
                    _ = GetWindowText(h, caption, 512);
                    if (IsWindowVisible(h) && caption.Length > 0)
                    {
                        // A window matches when its title contains the file's name, or when the
                        // file's name starts with the title's text before the first " - " and the
                        // whole title is longer than 12 characters.
                        if (caption.ToString().Contains(stem) || (stem.StartsWith(caption.ToString().Split(" - ")[0].Trim()) && caption.Length > 12))
                        {
                            found = h;
                            // Returning false stops the enumeration at the first match.
                            return false;
                        }
                    }
                    return true;
                }, IntPtr.Zero);
                if (found != IntPtr.Zero)
                {
                    _ = ShowWindow(found, 9); // restore
                    _ = SetForegroundWindow(found);
                }
                // The timer disposes itself on a match or on the last try, so each call to
                // OpenFile leaves no timer running.
                if (found != IntPtr.Zero || tries > 20)
                {
                    timer.Stop();
                    timer.Dispose();
                }
            };
            timer.Start();
        }
        catch (Exception ex)
        {
            Log.Write("open file: " + ex.Message);
            Ui.Notice("note", $"Could not open {Path.GetFileName(p)}: {ex.Message}\n\nUse Show in folder.", true, null);
        }
    }

    private void Poll()
    {
        if (run == null)
        {
            return;
        }














        // Runs before the early returns below, so it happens even when there is no reports folder
        // yet.
        FlushLast(); // in case the window opened after a finished run missed its events

        // Shows the live view whenever the running state flips, and on every poll while a run is
        // live. A failure there must not stop the copying below.
        if (liveShown != RunLive || RunLive)
        {
            try { ShowLive(); } catch { }
        }

        string resDir = Path.Combine(run.JobFolder ?? "", "reports");
        if (!Directory.Exists(resDir))
        {
            return;
        }

        bool changed = false; // re-list only when something actually changed — reading
                              // every folder's files each second froze the window
        foreach (string dir in Directory.GetDirectories(resDir))
        {
            // Already copied out.
            if (File.Exists(Path.Combine(dir, "copied.txt")))
            {
                continue;
            }

            string? st = null;
            string? humanTitle = null;
            try
            {
                using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "status.json")));
                System.Text.Json.JsonElement e = doc.RootElement;
                st = e.TryGetProperty("status", out System.Text.Json.JsonElement a) ? a.GetString() : null;
                humanTitle = e.TryGetProperty("title", out System.Text.Json.JsonElement t) && t.ValueKind == System.Text.Json.JsonValueKind.String ? t.GetString() : null;
            }
            catch { }
            // The finished form names the folder: (date, part, what it is). The title is
            // read best-effort — it may still be being written.
            string? humanStep = null;
            try { using System.Text.Json.JsonDocument sd = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "status.json"))); humanStep = sd.RootElement.TryGetProperty("step", out System.Text.Json.JsonElement hs) ? hs.GetString() : null; } catch { }
            // One string sums up everything that should trigger a re-list: status (missing counts
            // as queued), step, whether answer.json exists, and the watcher value only when no
            // status could be read. For example, "running|Meshing" changing to
            // "done|Meshing+answer" counts as a change.
            string state = (st ?? "queued") + "|" + humanStep + (File.Exists(Path.Combine(dir, "answer.json")) ? "+answer" : "") + (st == null ? "|" + RunState.Watcher().Item2 : "");
            if (seen.TryGetValue(dir, out string? prev) && prev == state)
            {
                continue; // nothing happened to this folder since the last poll
            }

            seen[dir] = state;
            changed = true;

            // Folders that are not done are only tracked so the list refreshes. Only done folders
            // are copied out.
            if (st != "done")
            {
                continue;
            }

            try
            {

                string leaf = Path.GetFileName(dir);
                // A leaf such as "yyyy-MM-dd HH.mm.ss" loses its seconds. Any other leaf name is
                // used as it is.
                string when = DateTime.TryParseExact(leaf, "yyyy-MM-dd HH.mm.ss", null, DateTimeStyles.None, out DateTime t) ? t.ToString("yyyy-MM-dd HH.mm") : leaf;


                // The name is the TITLE only: the quick-look and part prefix stay out.
                string titleBlock = Regex.Replace(humanTitle ?? "output", "^(QUICK LOOK\\s*·\\s*)?[^·:]*\\.ipt\\s*[:꞉]\\s*", "").Replace("→","to").Replace("±","+-").Replace("/","-").Replace(":","-").Replace("꞉","-");
                // Characters Windows forbids in file names are removed after the replacements
                // above. So "Bracket.ipt: Load/deflection" first becomes "Load-deflection" and
                // keeps its hyphen.
                string title = new string(titleBlock.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Trim();

                {
                    // Keep it short. Cut where a word or figure begins, and drop an
                    // unclosed parenthesis.
                    if (title.Length > 40)
                    {
                        // Example: a 55-character title is cut to 40. If the last space or comma
                        // falls after position 20, it is cut back there. An unclosed "(" after
                        // position 20 is dropped together with what follows it.
                        title = title[..40];
                        int cut = title.LastIndexOfAny([' ', ',']);
                        if (cut > 20) { title = title[..cut]; }
                        int paren = title.LastIndexOf('(');
                        if (paren > 20 && title.IndexOf(')', paren) < 0) { title = title[..paren]; }
                        title = title.Trim(' ', ',', '·');
                    }
                }

                // This folder holds the bookkeeping. The delivered reports themselves go to the
                // report folder in Deliver.
                string outDir = Path.Combine(OutRoot, when + " · " + title);
                _ = Directory.CreateDirectory(outDir);
                List<string> files = Deliver(dir, title, when);



                // Pop out once, for the open run only — not for old folders the
                // window finds while sitting idle.
                if (string.Equals(dir, makingDir, StringComparison.OrdinalIgnoreCase) && UserSettings.Load().OpenReports)
                {


                    foreach (string f in files) OpenFile(f);
                }





                // Keep the run's artifacts in the output folder too.
                foreach (string keep in new[] { "report.json", "status.json", "request.json" })
                {


                    string from = Path.Combine(dir, keep);
                    if (File.Exists(from))
                    {
                        // The overwrite lets a re-delivered run replace its earlier copies.
                        Disk.Copy(from, Path.Combine(outDir, keep), overwrite: true);
                    }
                }

                // Where a "run again" knows its own folder, and Undo knows what to remove.
                Disk.WriteAllText(Path.Combine(outDir, "record.json"),
                    JsonSerializer.Serialize(new { files, answer = humanTitle, made = when }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                Disk.WriteAllText(Path.Combine(outDir, "source.txt"), leaf);
                try
                {
                    using System.Text.Json.JsonDocument rd = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "request.json")));
                    System.Text.Json.JsonElement ra = rd.RootElement;
                    // Returns "" for a missing or non-string value, so the Length checks below
                    // never see null.
                    string s(string k) => ra.TryGetProperty(k, out System.Text.Json.JsonElement e) && e.ValueKind == System.Text.Json.JsonValueKind.String ? e.GetString()! : "";
                    Disk.WriteAllText(Path.Combine(outDir, "Your request.txt"),
                        $"Request ({leaf}):\r\n{RequestText(ra)}\r\n"
                        + (s("feedback").Length > 0 ? "\r\nChange asked for:\r\n" + s("feedback") + "\r\n" : ""));
                }
                catch { }

                // Written last, so only a fully delivered folder is skipped at the top of the
                // loop. Any failure above leaves this marker unwritten.
                Disk.WriteAllText(Path.Combine(dir, "copied.txt"), outDir);
            }
            catch (Exception ex)
            {

                Log.Write("post-processing copy: " + ex.Message);
            }
        }

        // The request being made is over when its folder is gone or its status says
        // done or failed.
        if (makingDir != null)
        {
            string? makeStatus = null;
            try
            {
                using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(makingDir, "status.json")));
                makeStatus = doc.RootElement.TryGetProperty("status", out System.Text.Json.JsonElement e) ? e.GetString() : null;
            }
            catch { }

            // A folder that has vanished also ends the request, even though no status could be
            // read.
            if (!Directory.Exists(makingDir) || makeStatus == "done" || makeStatus == "failed")
            {
                // Only a successful request clears the brief and the chips. A failed one keeps
                // them as they were.
                if (makeStatus == "done") { brief.Text = ""; foreach (System.Windows.Forms.CheckBox c in chipButtons) c.Checked = false; }
                SetMaking(null);
                changed = true;




            }
        }


        if (changed) ListOutputs();
    }

    private List<string> Deliver(string d, string title, string when)
    {
        string ReportsRoot = UserSettings.Load().ReportDir;

        _ = Directory.CreateDirectory(ReportsRoot);
        HashSet<string> wanted = [];
        try
        {
            using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(d, "request.json")));
            // Formats are listed without the dot, e.g. "pdf" becomes ".pdf". An empty or
            // unreadable list means every format is wanted.
            if (doc.RootElement.TryGetProperty("formats", out System.Text.Json.JsonElement f)) { foreach (System.Text.Json.JsonElement x in f.EnumerateArray()) { _ = wanted.Add("." + x.GetString()); } }
        }
        catch { }

        // Reports are named by part and study, then title and time.
        string prefix = Studies.PartName(doc) + " · " + new string(Studies.Active(doc).Name.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()) + " · ";

        List<string> kept = [];
        foreach (string file in Directory.GetFiles(d).OrderBy(x => x))
        {
            string extension = Path.GetExtension(file).ToLowerInvariant();
            string base_ = Path.GetFileNameWithoutExtension(file);
            if (!new[] { ".pdf", ".docx", ".pptx", ".html", ".mp4", ".gif" }.Contains(extension))
            {
                continue;
            }

            // Of the HTML pages, only the report itself is delivered.
            if (extension == ".html" && !base_.StartsWith("Report", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The formats list filters only documents. Videos and GIFs are delivered whatever it
            // says.
            if (wanted.Count > 0 && extension is ".html" or ".pdf" or ".docx" or ".pptx" && !wanted.Contains(extension))
            {
                continue;
            }
            // Example names: "Bracket · Static 1 · Stress map · <when>.pdf", and for sweep.mp4
            // "Bracket · Static 1 · Stress map · sweep · <when>.mp4". A video named Report... gets
            // no extra part.
            string stem = extension is ".mp4" or ".gif" ? (base_.StartsWith("Report", StringComparison.OrdinalIgnoreCase) ? "" : " · " + base_) : "";
            string name = prefix + title + stem + " · " + when;
            string dest = Path.Combine(ReportsRoot, name + extension);
            int tries = 2;
            // An existing name gets " (2)", then " (3)" and so on. Nothing in the report folder is
            // overwritten.
            while (File.Exists(dest)) { dest = Path.Combine(ReportsRoot, $"{name} ({tries}){extension}"); tries++; }
            Disk.Copy(file, dest);
            kept.Add(dest);
            if (extension == ".html" && Directory.Exists(Path.Combine(d, "pictures")))
            {
                // The media folder is named after the final file name, including any " (n)", so
                // each copy of the page has its own folder.
                string media = Path.Combine(ReportsRoot, Path.GetFileNameWithoutExtension(dest) + " files");
                CopyDir(Path.Combine(d, "pictures"), media);
                // Only references written as "pictures/ in double quotes are rewritten. The folder
                // name is URL-escaped because it contains spaces and "·".
                string html = System.IO.File.ReadAllText(dest).Replace("\"pictures/", "\"" + System.Uri.EscapeDataString(Path.GetFileName(media)) + "/");
                Disk.WriteAllText(dest, html);
            }
        }
        return kept;
    }

    /// <summary>The file paths a folder's record names, or null for an older folder.</summary>
    private static List<string>? Recorded(string dir)
    {
        try
        {
            string f = Path.Combine(dir, "record.json");
            // Both a missing record and a record that cannot be read give null.
            if (!File.Exists(f)) { return null; }
            using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(f));
            System.Text.Json.JsonElement e = doc.RootElement;
            e = e.GetProperty("files");
            return e.EnumerateArray().Select(x => x.GetString()!).ToList();
        }
        catch { return null; }
    }
    private static void CopyDir(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (string f in Directory.GetFiles(src))
        {
            string name = Path.GetFileName(f);
            // A half-written file or our own bookkeeping would otherwise travel
            // inside the report's media folder.
            if (name.EndsWith(".tmp") || name == "copied.txt") continue;
            Disk.Copy(f, Path.Combine(dst, name), overwrite: true);
        }
        // Subfolders are copied the same way, with the same files skipped at every level.
        foreach (string sub in Directory.GetDirectories(src)) CopyDir(sub, Path.Combine(dst, Path.GetFileName(sub)));
    }


    /// <summary>One-time onboarding: what leaves the machine, and the fixed-template alternative.</summary>
    public static bool OptIn()
    {
        using Form f = Ui.NewForm("AI post-processing");
        FlowLayoutPanel panel = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown, Dock = DockStyle.Fill };
        panel.Controls.Add(new Label { Text = "Post-processing in your own words", AutoSize = true, Font = new System.Drawing.Font("Segoe UI", 11f, System.Drawing.FontStyle.Bold) });

        panel.Controls.Add(new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(Ui.Px(520), 0), Padding = new Padding(0, 6, 0, 6), Text =
            "Calsavel can make reports, pictures and videos the way you describe them: what to show, for whom, in which language. The text is written by Claude, an AI by Anthropic.\n\n" +
            "What is sent: this run's numbers, pictures of the results (they show your part's shape) and your request. Your CAD model is never sent to the cloud. Part and study names are left out unless you choose otherwise.\n\n" +
            "Every number in a report is inserted from your run by Calsavel and checked; the AI only writes the words around them.\n\n" +
            "Without the AI, Calsavel uses a fixed template. You can change this later in Settings." });
        Button use = new() { Text = "Use the AI", AutoSize = true, DialogResult = DialogResult.Yes, MinimumSize = new System.Drawing.Size(Ui.Px(120), 0) };
        Button noAI = new() { Text = "Fixed template only", AutoSize = true, DialogResult = DialogResult.No, MinimumSize = new System.Drawing.Size(Ui.Px(120), 0) };
        FlowLayoutPanel buttons = new() { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        // Laid out right to left, so "Fixed template only" sits at the far right and "Use the AI"
        // to its left.
        buttons.Controls.AddRange([noAI, use]);
        panel.Controls.Add(buttons);
        f.Controls.Add(panel);
        f.AcceptButton = use;
        f.CancelButton = noAI;
        // Only the Yes button counts as consent. Escape, the No button and closing the window all
        // return false.
        return f.ShowDialog(Ui.Owner) == DialogResult.Yes;
    }


    /// <summary>The stage strip above the tabs, with the note below it.</summary>
    private System.Windows.Forms.Control StageHost()
    {
        tabs.Appearance = TabAppearance.FlatButtons;
        // A one-pixel item height on fixed-size flat buttons hides the tab headers. The stage
        // strip takes their place.
        tabs.ItemSize = new System.Drawing.Size(0, 1);
        tabs.SizeMode = TabSizeMode.Fixed;
        for (int i = 0; i < 4; i++)
        {
            strip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
        var l = new System.Windows.Forms.Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Margin = new Padding(i == 0 ? 0 : 2, 0, 0, 0), Cursor = Cursors.Hand, Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold) };
            // A for loop shares one variable across iterations, so without this copy every label
            // would select tab 4.
            int idx = i; // capture
            l.Click += (_, _) => tabs.SelectedIndex = idx;
            stageLabels[i] = l;
            strip.Controls.Add(l, i, 0);
        }

        // Tab indices start at 0, so index 1 is stage ②, the one the note's link names.
        stageNote.LinkClicked += (_, _) => tabs.SelectedIndex = 1;


        Panel panel = new() { Dock = DockStyle.Fill, Margin = new Padding(0, Ui.Px(4), 0, 0) };
        panel.Controls.Add(tabs);
        panel.Controls.Add(stageNote);
        panel.Controls.Add(strip);

        tabs.SelectedIndexChanged += (_, _) => { StageTitles(); };
        strip.SizeChanged += (_, _) => FitStrip();
        StageTitles();
        return panel;
    }

    /// <summary>Numbers, titles and colour for the strip.</summary>
    private void StageTitles()
    {
        // SelectedIndex is -1 when no tab is selected; that case is treated as the first stage.
        int cur = Math.Max(0, tabs.SelectedIndex);
        int saved = store?.Views.Count(x => x.Star) ?? 0;
        for (int i = 0; i < 4; i++)
        {
            System.Windows.Forms.Label? l = stageLabels[i];
            if (l == null) continue;
            string t = (shortStages ? StageShort : StageNames)[i] + (i == 2 && saved > 0 ? $" ({saved})" : "");
            // Earlier stages get a check mark and green, the current one is blue with white text,
            // and later ones are grey.
            l.Text = (i < cur ? "✓ " : "") + t;
            l.BackColor = i == cur ? Card.Blue : i < cur ? System.Drawing.Color.FromArgb(232, 245, 233) : System.Drawing.Color.FromArgb(240, 242, 245);
            l.ForeColor = i == cur ? System.Drawing.Color.White : i < cur ? System.Drawing.Color.FromArgb(27, 94, 32) : System.Drawing.Color.FromArgb(96, 102, 112);
        }

        if (trayPage != null) trayPage.Text = StageNames[2] + (saved > 0 ? $" ({saved})" : "");

        // The pictures page with no saved view: a note with a link to picking them.
        {
            bool unpicked = cur == 3 && saved == 0;
            stageNote.Visible = unpicked;
            if (unpicked)
            {
                stageNote.Text = "No figures picked yet: the report uses Calsavel's standard pictures. Pick your own in ② Explore and pick.";
                // The link area is found by searching the text, so the phrase here must match the
                // sentence above character for character.
                stageNote.LinkArea = new LinkArea(stageNote.Text.IndexOf("② Explore and pick", StringComparison.Ordinal), "② Explore and pick".Length);
            }


        }

        // The standard plots are made on the first look at this page.
        if (cur == 1 && viewerReady) GuardAsync(MakeMissingThumbs);

        FitStrip();
    }

    /// <summary>Fill the strip's width from its REAL width; long titles go short instead of clipping.</summary>
    private void FitStrip()
    {
        // Skips sizing before the strip has a real width.
        if (stageLabels[0] == null || strip.Width < 50) return;
        int pad = Ui.Px(14);

        int avail = strip.ClientSize.Width - Ui.Px(6);
        using var probe = new System.Drawing.Font("Segoe UI", 8.5f, System.Drawing.FontStyle.Bold);

        var ss = tabs.SelectedIndex;
        int viewsn = store?.Views.Count(x => x.Star) ?? 0;


        // The full names are measured at 8.5 pt. If they do not fit, the short names are used.
        int natural = Enumerable.Sum(Enumerable.Range(0, 4), i => System.Windows.Forms.TextRenderer.MeasureText((i < ss ? "✓ " : "") + StageNames[i] + (i == 2 && viewsn > 0 ? $" ({viewsn})" : ""), probe).Width + pad);
        bool want = natural > avail;
        // StageTitles calls FitStrip again. That call ends here, because shortStages then already
        // equals want.
        if (want != shortStages) { shortStages = want; StageTitles(); }

        // Take the first size that fits with every column's own pad; the smallest
        // size is taken even when it does not.
        foreach (float size in new[] { 9.5f, 9f, 8.5f, 8f, 7.5f })
        {
            using var f = new System.Drawing.Font("Segoe UI", size, System.Drawing.FontStyle.Bold);
            int[] widths = stageLabels.Select(l => System.Windows.Forms.TextRenderer.MeasureText(l!.Text, f).Width + pad).ToArray();
            if (widths.Sum() > avail && size > 7.5f) continue;



            // Leftover width is shared evenly. Example: avail 600 and widths totalling 520 give
            // each column 20 extra.
            int spare = Math.Max(0, (avail - widths.Sum()) / 4);
            strip.SuspendLayout();
            for (int i = 0; i < 4; i++)
            {
                strip.ColumnStyles[i].SizeType = SizeType.Absolute;
                strip.ColumnStyles[i].Width = widths[i] + spare;
                // A new font is made only when the size actually changes.
                if (Math.Abs(stageLabels[i]!.Font.Size - size) > 0.01)
                    stageLabels[i]!.Font = new System.Drawing.Font("Segoe UI", size, System.Drawing.FontStyle.Bold);
            }
            strip.ResumeLayout();

            // A bar tall enough for its text.
            strip.Height = System.Windows.Forms.TextRenderer.MeasureText("①", stageLabels[0]!.Font).Height + Ui.Px(16);

            break;
        }
    }

    /// <summary>Show the current parameter's own picture, or else the run's sweep picture.</summary>
    private void ShowPath(string? resDir)
    {
        try
        {
            // Preference order: the parameter's own picture, then pictures/sweep.png, then
            // sweep.png in the folder itself.
            pathFile = new[] { paramPng, Path.Combine(resDir ?? "", "pictures", "sweep.png"), Path.Combine(resDir ?? "", "sweep.png") }
                .FirstOrDefault(x => x != null && File.Exists(x));

            pathPic.Image?.Dispose();
            pathPic.Image = null;
            if (pathFile != null)
            {
                using FileStream fs = new(pathFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); // the run rewrites it
                using Image img = Image.FromStream(fs);
                // Copying into a new Bitmap lets the stream close, so the file is not held open
                // while the run rewrites it.
                pathPic.Image = new System.Drawing.Bitmap(img);
                pathPic.Height = Ui.Px(230);
                pathPic.Visible = true;
            }
            else
            {
                pathPic.Visible = false;
            }
        }
        catch { pathPic.Visible = false; }
    }

    /// <summary>Reserve the quality tile's height for its content, given in CSS pixels
    /// and converted to the window's DPI.</summary>
    private void FitQuality(int cssPx)
    {
        // Example: at 144 DPI, 300 CSS px reserve 450 px plus Px(6). The height never goes below
        // Px(120).
        double s = DeviceDpi / 96.0;
        int reserve = Math.Max(Ui.Px(120), (int)Math.Ceiling(cssPx * s) + Ui.Px(6));
        // Differences of 2 px or less are ignored, so rounding alone never resizes the tile.
        if (Math.Abs(qualityHost.Height - reserve) > 2) qualityHost.Height = reserve;
    }

    /// <summary>The quality tile's current height.</summary>
    public int QualityHeight => qualityHost.Height;

    /// <summary>Give every label in a box a width it can wrap to; nested boxes get
    /// the width less their padding.</summary>
    private static void WrapIn(System.Windows.Forms.Control box, int w)
    {
        foreach (System.Windows.Forms.Control c in box.Controls)
        {
            if (c is Label l)
            {
                // Never narrower than Px(120), however small the box.
                if (l.MaximumSize.Width != w) l.MaximumSize = new System.Drawing.Size(Math.Max(Ui.Px(120), w), 0);
            }
            else if (c.HasChildren) WrapIn(c, w - c.Padding.Horizontal);
        }
    }
}
