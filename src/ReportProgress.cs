using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>The run's steps as a horizontal timeline: done / current / pending, with a progress
/// bar and the current step's wait reason shown below it.</summary>
internal sealed class ReportProgress : Panel
{
    /// <summary>
    /// The ids must match the stage strings the run reports; a "question" stage is mapped onto
    /// "writing" in the constructor.
    /// </summary>
    private static readonly (string Id, string Label)[] All =
    {
        ("sent", "Sent"), ("started", "Started"), ("reading", "Reading the run"),
        ("writing", "Writing"), ("pictures", "Pictures / video"), ("files", "Files"), ("done", "Done"),
    };
    private readonly string stage, why;
    private readonly double fraction;          // 0..1: done only, where the stage reports it
    private bool blink;                        // phase of the pause dots
    private readonly bool question;            // paused on a decision (writing + actions)
    private readonly System.Windows.Forms.Timer t = new() { Interval = 500 };

    public ReportProgress(string stage, double fraction, string why)
    {
        // "question" is not a step of its own: it is drawn on the writing step, with the flag
        // below read from the raw argument.
        this.stage = stage == "question" ? "writing" : stage;
        this.fraction = fraction;
        this.why = why;
        question = stage == "question";
        DoubleBuffered = true;
        Margin = new Padding(0, 2, 0, 2);
        // The timer runs only while there is something to blink; a plain running step never
        // repaints on its own.
        if (why != null || question) { t.Tick += (s, e) => { blink = !blink; Invalidate(); }; t.Start(); }
        // A running timer on a disposed control would keep firing into it.
        Disposed += (s, e) => { t.Stop(); t.Dispose(); };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // An unknown stage gives -1 from FindIndex; clamping shows it as the first step.
        int cur = Math.Max(0, Array.FindIndex(All, a => a.Id == stage));
        float size = 8f;
        Font f = null;
        for (; size >= 6f; size -= 0.5f)          // fit the whole timeline on one row at any DPI or slice width
        {
            f?.Dispose();
            f = new Font("Segoe UI", size);
            float needed = 0f;
            // Must match the advance used while drawing: 12 for the dot and its gap, the label,
            // then 8 of spacing.
            foreach (var a in All) needed += 12 + TextRenderer.MeasureText(g, a.Label, f).Width + 8;
            // If even 6 pt is too wide, the loop ends holding the 6 pt font and the row runs past
            // the right edge.
            if (needed <= Width - 2) break;
        }
        using var fnt = f;                         // every exit below also frees the escaped font
        float x = 0; float cy = Ui.Px(8);
        for (int i = 0; i < All.Length; i++)
        {
            var col = i < cur || stage == "done" ? Color.FromArgb(67, 160, 71)
                : i == cur ? (question ? Color.FromArgb(245, 158, 11) : Color.FromArgb(30, 136, 229)) : Color.Silver;
            if (i != cur || (why == null && !question) || !blink)       // the current pause blinks
                using (var b = new SolidBrush(col)) g.FillEllipse(b, x, cy - 4, 8, 8);
            var size2 = TextRenderer.MeasureText(g, All[i].Label, fnt);
            TextRenderer.DrawText(g, All[i].Label, fnt, new Point((int)x + 11, (int)(cy - size2.Height / 2f)),
                i == cur ? Color.Black : Color.Gray);
            x += 12 + size2.Width + 8;
        }
        int barY = Ui.Px(19), barH = Ui.Px(8);
        using (var track = new SolidBrush(Color.FromArgb(230, 233, 238))) g.FillRectangle(track, 0, barY, Width - 1, barH);
        // With no reported fraction, the step index is used, e.g. "writing" is 3 of 6 steps, so
        // 0.5. The bar never drops below 2% and is full when done.
        double pct = Math.Max(stage == "done" ? 1 : 0.02, Math.Min(1, fraction > 0 ? fraction : cur / (double)(All.Length - 1)));
        using (var fill = new SolidBrush(question ? Color.FromArgb(245, 158, 11) : Color.FromArgb(30, 136, 229)))
            g.FillRectangle(fill, 0f, barY, (float)((Width - 1) * pct), barH);
        if (why != null) TextRenderer.DrawText(g, "● " + why, Font, new Point(0, barY + barH + Ui.Px(4)), Color.FromArgb(176, 96, 0));
    }
}
