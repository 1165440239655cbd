using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Inventor;

namespace Calsavel;

/// <summary>Post-process a finished run: numbers, plot, report, comparisons, AI.</summary>
public sealed partial class PostWindow : Form
{
    /// <summary>Marks a report as being made in <paramref name="dir"/> (null = none)
    /// and locks the controls that would change the request meanwhile.</summary>
    private void SetMaking(string? dir)
    {
        makingDir = dir;
        bool busy = dir != null;
        bool on = UserSettings.Load().AiReports == "yes";
        // During the making the same button offers the way out.
        make.Text = busy ? "Stop making" : previousId != null ? "Make it again" : "Make it";
        // The brief stays enabled while busy but becomes read-only, so the request can still be
        // read and scrolled without being changed. The grey backdrop marks that state.
        brief.ReadOnly = busy;
        brief.Enabled = on;
        brief.BackColor = busy ? Color.FromArgb(243, 245, 248) : SystemColors.Window;
        lang.Enabled = anon.Enabled = on && !busy;
        foreach (var c in chipButtons)
        {
            // The video suggestions stay available even with AI reports off.
            c.Enabled = !busy && (on || ((string)c.Tag!).Contains("video"));
            c.ForeColor = c.Enabled ? Card.Ink : Color.Silver;
        }
        foreach (var f in formats.Values) f.Enabled = !busy;
        noVideo.Visible = false;
        // Layout is only redone when the visibility really changes.
        if (chipsRef != null && chipsRef.Visible == busy)
        {
            chipsRef.Visible = !busy;
            chipsRef.Parent?.PerformLayout();
        }
    }

    /// <summary>Analysed at most once per open of the window - every later call
    /// reuses the answer.</summary>
    private bool InternalFlow => internalFlow ??= Study.Analyse(doc).Type == FlowType.Internal;

    /// <summary>Stop what is being made: once confirmed, the request folder and
    /// whatever had already been copied back are discarded.</summary>
    private void StopMaking()
    {
        string? dir = makingDir;
        if (dir == null) return;
        if (!Ui.Confirm("stop making", "Stop and discard this report? Files already made will be deleted.", "Stop", "Keep making", this)) return;
        DiscardRequest(dir);
        // Answer state pointing at the discarded folder is cleared so nothing refers to it
        // afterwards.
        if (answerDir == dir) { answerDir = null; answerBox = null; }
        SetMaking(null);
        aiNote.Text = "Stopped and discarded. Your request is still here: change it or click Make it.";
        ListOutputs();
    }

    /// <summary>Mark the request cancelled, delete what was already copied back
    /// (the folder named in copied.txt), then the request folder itself.</summary>
    private static void DiscardRequest(string dir)
    {
        // The cancel marker goes first because PendingRequest skips any folder holding it. The
        // request then stops counting as pending even if the deletes below fail.
        try { Disk.WriteAllText(Path.Combine(dir, "cancel"), $"stop making · {Environment.MachineName} · {DateTime.UtcNow:u}\n"); }
        catch { }   // gone already; the folder cleanup covers the rest
        try
        {
            string note = Path.Combine(dir, "copied.txt");
            if (File.Exists(note))
            {
                string origin = File.ReadAllText(note).Trim();
                if (Directory.Exists(origin)) Directory.Delete(origin, true);
            }
        }
        catch (Exception ex) { Log.Write("stop making: copy: " + ex.Message); }
        try { Directory.Delete(dir, true); }
        catch (Exception ex) { Log.Write("stop making: " + ex.Message + " (the watcher removes it)"); }
        Log.Write("stop making: " + dir);
    }

    /// <summary>The request folder that nobody has ended yet, if any (newest one).</summary>
    private string? PendingRequest()
    {
        // The path is built before the null check, so a missing run only falls through to return
        // null.
        string reports = Path.Combine(run?.JobFolder ?? "", "reports");
        if (run == null || !Directory.Exists(reports)) return null;
        // Folders are scanned in descending ordinal name order, and the first that has not ended
        // is returned.
        foreach (string dir in Directory.GetDirectories(reports).OrderByDescending(x => x, StringComparer.Ordinal))
        {
            if (File.Exists(Path.Combine(dir, "copied.txt")) || File.Exists(Path.Combine(dir, "cancel"))) continue;
            string? state = null;
            // Any read or parse failure, or a missing status, leaves state null, and the folder
            // counts as still pending.
            try { using var j = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "status.json"))); j.RootElement.TryGetProperty("status", out var e); state = e.GetString(); }
            catch { }
            if (state == "done" || state == "failed") continue;   // ended, the copy-back is on its way: nothing to stop
            return dir;
        }
        return null;
    }

    private void Load(string? jobFolder)
    {
        // Collect every run's results again on each open, so the numbers are
        // as current as the files they come from.
        foreach (var r in Studies.Runs(doc))
        {
            // Collecting comes before the filter below, because the filter depends on summary.json
            // already being written.
            Studies.CollectResults(r);
        }
        // Only runs with a summary belong in the picker.
        runs = Studies.Runs(doc).Where(r => File.Exists(Path.Combine(Studies.ResultsDir(r) ?? "", "summary.json"))).ToList();
        picker.Items.Clear();
        foreach (var r in runs) picker.Items.Add(r.Label + " · " + RunWindow.Pretty(Path.GetFileName(r.JobFolder ?? "")).Split(" · ").LastOrDefault() + Grade(Studies.ResultsDir(r)));
        // The folder match ignores case. Without a match, the last run is picked.
        var pick = runs.FirstOrDefault(r => jobFolder != null && string.Equals(r.JobFolder, jobFolder, StringComparison.OrdinalIgnoreCase))
                   ?? runs.LastOrDefault();
        if (pick == null) { head.Text = $"No finished run with results in this study yet."; return; }
        picker.SelectedIndex = runs.IndexOf(pick);
        Show(pick);
    }

    /// <summary>A short verdict for the picker from the summary's convergence: the
    /// precision level if there is one, otherwise the grade. Empty when the
    /// summary cannot be read.</summary>
    private static string Grade(string? dir)
    {
        try
        {
            // A null dir makes Path.Combine throw, which lands in the catch and yields "".
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(dir!, "summary.json")));
            if (doc.RootElement.TryGetProperty("convergence", out var c)
                && c.TryGetProperty("precision", out var p) && p.TryGetProperty("level", out var l))
            {
                // The precision level wins over the grade. An unknown level reads as not settled,
                // while an unknown grade prints nothing.
                return l.GetString() switch
                {
                    "good" => " · good enough for engineering use",
                    "trends" => " · usable for trends",
                    _ => " · not settled yet",
                };
            }
            if (doc.RootElement.TryGetProperty("convergence", out var cv)
                && cv.TryGetProperty("grade", out var g))
            {
                return g.GetString() switch
                {
                    "converged" => " · converged",
                    "nearly" => " · nearly converged",
                    "not" => " · not converged",
                    "transient" => " · transient",
                    _ => "",
                };
            }
        }
        catch { /* unreadable summary: no grade to print */ }
        return "";
    }

    /// <summary>On inch-and-pound studies a metre-per-second figure in a sentence
    /// gets its inch-and-pound value in front. Anything already carrying a US
    /// figure is left exactly as the text reads. On metric studies a US figure
    /// with the metric one beside it in brackets is reduced to the metric one.</summary>
    private string UsHeadline(string t)
    {
        // Metric study, for example "12 mph (5.4 m/s)" becomes "5.4 m/s". A US figure without
        // brackets is left as it is.
        if (!Units.US(doc)) return System.Text.RegularExpressions.Regex.Replace(t, @"\d[\d.,]*\s*(?:mph|ft/s|ft|in|lbf|psf|inH₂O|°F)\s*\(([^()]*)\)", m => m.Groups[1].Value);
        // One mph or ft/s anywhere leaves the whole sentence untouched, including any m/s figures
        // in it.
        if (t.Contains("mph") || t.Contains("ft/s")) return t;                       // already a US sentence
        Q axis = Study.Analyse(doc).Type == FlowType.Internal ? Q.Speed : Q.WindSpeed;
        // The narrow no-break space is dropped before parsing with invariant culture. For example,
        // "3.5 m/s" becomes the US value followed by " (3.5 m/s)". A number that fails to parse
        // keeps its original text.
        return System.Text.RegularExpressions.Regex.Replace(t, @"(\d[\d.\u202F]*) m/s", m =>
            double.TryParse(m.Groups[1].Value.Replace("\u202F", ""), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)
                ? Units.Show(axis, v, true) + " (" + m.Value + ")" : m.Value);
    }

    private string? ResDir => Studies.ResultsDir(run);

    /// <summary>
    /// The run folder is used when it exists, otherwise the results folder under the job. Run must
    /// be set.
    /// </summary>
    private string OutRoot => Path.Combine(!string.IsNullOrEmpty(run!.RunFolder) && Directory.Exists(run.RunFolder)
        ? run.RunFolder! : Path.Combine(run.JobFolder!, "results"), "post-processing");
}
