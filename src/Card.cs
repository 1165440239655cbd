/*
 * Builds and restyles WinForms controls in one flat look: a white background, dark text, grey
 * captions and a single blue accent for the action that moves forward. The colour fields and the
 * font helper F feed every builder here, including headers, captions, button bars, label/value
 * tables and segmented choice buttons. Polish restyles a form that has already been built: it
 * walks the whole control tree, recolours panels and links, and then picks one button as primary.
 * The static sets primaries and hooked persist across calls, so later polishes can tell which
 * buttons are already styled and never attach the enabled-state handler twice.
 */
namespace Calsavel;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

/// <summary>Shared visual language: flat, calm white, one blue accent.</summary>
internal static class Card
{
    /// <summary>
    /// Palette used by the builders below; Good, Fair and Bad are the verdict colours chosen by
    /// VerdictColour.
    /// </summary>
    public static readonly Color
        Bg = Color.White,
        Blue = Color.FromArgb(0x1E, 0x60, 0xB0),
        BlueHover = Color.FromArgb(0x17, 0x4E, 0x93),
        Ink = Color.FromArgb(0x1F, 0x29, 0x37),
        Grey = Color.FromArgb(0x6B, 0x72, 0x80),
        Line = Color.FromArgb(0xE5, 0xE7, 0xEB),
        Border = Color.FromArgb(0xD0, 0xD5, 0xDD),
        Soft = Color.FromArgb(0xF3, 0xF6, 0xFA),
        Good = Color.FromArgb(0x2E, 0x7D, 0x32),
        Fair = Color.FromArgb(0xB0, 0x60, 0x00),
        Bad = Color.FromArgb(0xC6, 0x28, 0x28);

    /// <summary>
    /// Each call creates a new Segoe UI font at the given point size and style.
    /// </summary>
    public static Font F(float pt, FontStyle st = FontStyle.Regular) => new("Segoe UI", pt, st);

    public static void Style(Form f)
    {
        int head = Ui.HeadOf(f);
        f.BackColor = Bg;
        f.Font = F(9.5f);
        f.ForeColor = Ink;
        // The top padding adds Ui.HeadOf(f) to the normal inset, so content starts below that
        // extra height.
        f.Padding = new(Ui.Px(18), Ui.Px(14) + head, Ui.Px(18), Ui.Px(14));
    }

    public static Control Header(string title, string sub)
    {
        var p = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill, Margin = new(0, 0, 0, Ui.Px(8)) };
        p.Controls.Add(new Label { Text = title, AutoSize = true, Font = F(12.5f, FontStyle.Bold), ForeColor = Ink, Margin = new(0) });
        // The subtitle label is added only when there is text, and its maximum width lets long
        // text wrap instead of widening the window.
        if (!string.IsNullOrEmpty(sub))
            p.Controls.Add(new Label { Text = sub, AutoSize = true, ForeColor = Grey, Margin = new(Ui.Px(1), Ui.Px(2), 0, 0), MaximumSize = new(Ui.Px(600), 0) });
        return p;
    }

    public static Label Caption(string text) => new()
    {
        Text = text.ToUpperInvariant(), AutoSize = true, Font = F(8f, FontStyle.Bold), ForeColor = Grey,
        Margin = new(0, Ui.Px(10), 0, Ui.Px(4)),
    };

    /// <summary>
    /// Matching ignores case. For example, "Fits" gives Good, "Too slow" gives Bad because it
    /// starts with "too", "moderate" gives Fair, and null or "" gives Grey.
    /// </summary>
    public static Color VerdictColour(string? w)
    {
        if (string.IsNullOrEmpty(w)) return Grey;
        string v = w.ToLowerInvariant();
        if (v is "good" or "ok" or "passed" or "fits" or "steady") return Good;
        if (v.StartsWith("too") || v is "high" or "poor" or "failed" or "bad" or "reversed" or "backwards" or "over limit") return Bad;
        return Fair;
    }

    /// <summary>Restyle every button in the window into primary (one blue filled
    /// one, the one that moves you forward) or secondary (everything else).</summary>
    public static void Polish(Form f)
    {
        // Any exception is logged and swallowed, so a styling failure never stops the window from
        // opening.
        try
        {
            var all = new List<Control>();
            // Collects every descendant depth-first, not just the direct children, so controls
            // nested in panels are styled as well.
            void Walk(Control p) { foreach (Control c in p.Controls) { all.Add(c); Walk(c); } }
            Walk(f);

            foreach (Control c in all)
                if (c is Label l) l.UseMnemonic = false;   // a stray & must not underline a letter
            // A window or panel still at the system colour gets the card background.
            if (f.BackColor != Bg) { f.BackColor = Bg; f.ForeColor = Ink; }
            foreach (Control c in all)
            {
                // Only containers still at the system colour are changed; a panel given its own
                // colour keeps it.
                if (c is Panel or TableLayoutPanel or FlowLayoutPanel or GroupBox
                    && c.BackColor == System.Drawing.SystemColors.Control)
                    c.BackColor = Bg;
                if (c is System.Windows.Forms.LinkLabel ll) { ll.LinkColor = Blue; ll.ActiveLinkColor = BlueHover; }
            }
            // Hidden buttons are skipped once their handle exists, but buttons without a handle
            // yet are kept, since their Visible value is not settled before first show.
            var btns = all.OfType<Button>().Where(b => b.Visible || !b.IsHandleCreated).ToList();
            if (btns.Any(primaries.Contains)) return;   // already polished; EnabledChanged keeps it correct

            // The primary is chosen in this order: a button whose DialogResult is Yes, then the
            // form's AcceptButton, then text starting with "Next", then text "OK". If none match,
            // every button becomes secondary.
            Button? primary = btns.FirstOrDefault(b => b.DialogResult == DialogResult.Yes)
                ?? (f.AcceptButton as Button)
                ?? btns.FirstOrDefault(b => (b.Text ?? "").StartsWith("Next"))
                ?? btns.FirstOrDefault(b => b.Text == "OK");
            foreach (Button b in btns)
                if (b == primary) AsPrimary(b); else AsSecondary(b);
        }
        catch (Exception ex) { Log.Write("Polish: " + ex.Message); }
    }

    /// <summary>
    /// Buttons currently styled as primary; AsSecondary removes a button, and Polish uses
    /// membership to detect a window it has already styled.
    /// </summary>
    private static readonly HashSet<Button> primaries = new();
    /// <summary>
    /// Buttons whose EnabledChanged handler is attached, so the handler is never added twice.
    /// </summary>
    private static readonly HashSet<Button> hooked = new();

    public static void AsPrimary(Button b)
    {
        // Buttons may be added between polishes for an open window;
        // re-apply so a styled primary beside a fresh flat one cannot mislead.
        if (primaries.Contains(b) && b.BackColor == (b.Enabled ? Blue : Border)) return;
        // A throwaway button from Primary supplies the primary style, so both paths share one
        // definition; only its properties are copied before it is disposed.
        var r = Primary(b.Text);
        b.FlatStyle = r.FlatStyle; b.BackColor = b.Enabled ? Blue : Border; b.ForeColor = r.ForeColor;
        b.Font = r.Font; b.Padding = r.Padding; b.MinimumSize = r.MinimumSize; b.Cursor = r.Cursor;
        b.FlatAppearance.BorderSize = 0; b.FlatAppearance.MouseOverBackColor = BlueHover;
        r.Dispose();
        primaries.Add(b);
        // The handler checks membership at run time, so a button later demoted by AsSecondary
        // keeps its secondary colour when enabled or disabled.
        if (hooked.Add(b)) b.EnabledChanged += (s, e) => { if (primaries.Contains(b)) b.BackColor = b.Enabled ? Blue : Border; };
    }

    public static void AsSecondary(Button b)
    {
        primaries.Remove(b);
        b.FlatStyle = FlatStyle.Flat; b.BackColor = Bg; b.ForeColor = Ink;
        b.FlatAppearance.BorderSize = 1;
        b.Font = F(9f); b.Padding = new(Ui.Px(8), Ui.Px(3), Ui.Px(8), Ui.Px(3)); b.MinimumSize = new(0, Ui.Px(32)); b.Cursor = Cursors.Hand;
        b.FlatAppearance.BorderColor = Border; b.FlatAppearance.MouseOverBackColor = Soft;
    }

    public static Button Primary(string text)
    {
        var b = new Button
        {
            Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat,
            BackColor = Blue, ForeColor = Color.White, Font = F(9.5f, FontStyle.Bold),
            Padding = new(Ui.Px(12), Ui.Px(3), Ui.Px(12), Ui.Px(3)), MinimumSize = new(Ui.Px(110), Ui.Px(32)), Cursor = Cursors.Hand,
        };
        b.FlatAppearance.BorderSize = 0;
        b.FlatAppearance.MouseOverBackColor = BlueHover;
        b.FlatAppearance.MouseDownBackColor = BlueHover;
        // A disabled primary turns to the Border grey so it no longer looks clickable.
        b.EnabledChanged += (s, e) => b.BackColor = b.Enabled ? Blue : Border;
        // Registering the new button means a later Polish on its window sees it and keeps its
        // existing styling.
        primaries.Add(b);
        return b;
    }

    public static Button Secondary(string text)
    {
        var b = new Button
        {
            Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat,
            BackColor = Bg, ForeColor = Ink,
            Padding = new(Ui.Px(8), Ui.Px(3), Ui.Px(8), Ui.Px(3)), MinimumSize = new(0, Ui.Px(32)), Cursor = Cursors.Hand,
        };
        b.FlatAppearance.BorderColor = Border;
        b.FlatAppearance.MouseOverBackColor = Soft;
        return b;
    }

    /// <summary>A two-column button bar: the fixed block on the left, actions on the right.</summary>
    public static Control Buttons(Control[] left, params Control[] right)
    {
        var bar = new TableLayoutPanel
        {
            ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill,
            Margin = new(0, Ui.Px(14), 0, 0), Padding = new(0, Ui.Px(12), 0, 0),
            Tag = Ui.BarTag,
        };
        // The left column takes all spare width and the right column shrinks to its buttons, which
        // pushes the actions to the right edge.
        bar.ColumnStyles.Add(new(SizeType.Percent, 100f));
        bar.ColumnStyles.Add(new(SizeType.AutoSize));
        // Draws a single divider line across the top of the bar.
        bar.Paint += (s, e) =>
        {
            using var p = new Pen(Line);
            e.Graphics.DrawLine(p, 0, 0, bar.Width, 0);
        };
        var l = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new(0), Dock = DockStyle.Left };
        // A null array counts as empty, and each control's own margin is replaced by the bar's
        // spacing.
        foreach (var c in left ?? Array.Empty<Control>()) { c.Margin = new(0, 0, Ui.Px(6), 0); l.Controls.Add(c); }
        var r = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new(Ui.Px(24), 0, 0, 0), Anchor = AnchorStyles.Right };
        foreach (var c in right ?? Array.Empty<Control>()) { c.Margin = new(Ui.Px(6), 0, 0, 0); r.Controls.Add(c); }
        bar.Controls.Add(l, 0, 0);
        bar.Controls.Add(r, 1, 0);
        return bar;
    }

    /// <summary>A label/value row. Verdict colours only the verdict word.</summary>
    public sealed class Row
    {
        public Label Item = null!, Value = null!, Verdict = null!, Note = null!;

        /// <summary>
        /// A null value, verdict or note shows as empty text; an explicit colour overrides the
        /// colour derived from the verdict.
        /// </summary>
        public void Set(string value, string? verdict = null, Color? colour = null, string? note = null)
        {
            Value.Text = value ?? "";
            Verdict.Text = verdict ?? "";
            Verdict.ForeColor = colour ?? VerdictColour(verdict);
            Note.Text = note ?? "";
        }
    }

    public sealed class Table : TableLayoutPanel
    {
        public Table(int itemW = 140, int verdictW = 78, int noteW = 300)
        {
            ColumnCount = 4;
            // The table sizes to its rows.
            AutoSize = true;
            Dock = DockStyle.Fill;
            Margin = new(0, Ui.Px(2), 0, Ui.Px(4));
            Padding = new(0);
            ColumnStyles.Add(new(SizeType.Absolute, Ui.Px(itemW)));
            ColumnStyles.Add(new(SizeType.AutoSize));
            // A verdict width of 0 or less lets that column size to its content instead of a fixed
            // width.
            ColumnStyles.Add(verdictW > 0 ? new(SizeType.Absolute, Ui.Px(verdictW)) : new(SizeType.AutoSize));
            // With noteW above 0 the note column sizes to labels capped at noteW; with 0 it fills
            // the remaining width and FitNotes sets the cap.
            ColumnStyles.Add(noteW > 0 ? new(SizeType.AutoSize) : new(SizeType.Percent, 100));
            this.noteW = noteW;
            // Without a maximum a note cannot wrap; with noteW 0 the cap
            // follows the table width and is re-measured on every layout.
            if (noteW == 0)
            {
                Resize += (s, e) => FitNotes();
                Layout += (s, e) => FitNotes();
            }
            // Drawing a line at the bottom of each cell makes a separator under every row.
            CellPaint += (s, e) =>
            {
                using var p = new Pen(Card.Line);
                e!.Graphics.DrawLine(p, e.CellBounds.Left, e.CellBounds.Bottom - 1, e.CellBounds.Right, e.CellBounds.Bottom - 1);
            };
        }

        private readonly int noteW;

        private void FitNotes()
        {
            try
            {
                var w = GetColumnWidths();
                if (w.Length < 4) return;
                // The cap is the table width minus the first three columns and a small gap, with a
                // floor of Ui.Px(120) so notes stay readable in a narrow table.
                int cap = Math.Max(Ui.Px(120), Width - w[0] - w[1] - w[2] - Ui.Px(6));
                foreach (var n in notes)
                    if (n.MaximumSize.Width != cap) n.MaximumSize = new(cap, 0);
            }
            catch { }
        }
        /// <summary>
        /// Note labels of rows that use all four columns, whose maximum width FitNotes adjusts.
        /// </summary>
        private readonly List<Label> notes = new();

        /// <summary>Add a row; note may wrap onto a second line when noteW is 0.</summary>
        public Row Add(string item, string value = "", string? verdict = null, string? note = null)
        {
            var m = new Padding(0, Ui.Px(5), Ui.Px(10), Ui.Px(5));
            var r = new Row
            {
                Item = new() { Text = item, AutoSize = true, ForeColor = Grey, Margin = m },
                Value = new() { Text = value, AutoSize = true, ForeColor = Ink, Font = F(9.5f, FontStyle.Bold), Margin = m },
                Verdict = new()
                {
                    Text = verdict ?? "", AutoSize = true, Font = F(9.5f, FontStyle.Bold),
                    ForeColor = VerdictColour(verdict), Margin = m,
                },
                Note = new()
                {
                    Text = note ?? "", AutoSize = true, ForeColor = Grey,
                    Margin = new(0, Ui.Px(5), 0, Ui.Px(5)),
                    MaximumSize = new(noteW > 0 ? Ui.Px(noteW) : Ui.Px(200), 0),
                },
            };
            // A long value with no verdict or note spans the Verdict and Note
            // columns, so it is not cut off.
            if (verdict == null && note == null && value.Length > 24)
            {
                Controls.Add(r.Item);
                Controls.Add(r.Value);
                // The value label spans three columns and is capped in width so it wraps; its
                // Verdict and Note labels are never added to the table.
                SetColumnSpan(r.Value, 3);
                r.Value.MaximumSize = new(Ui.Px(380), 0);
            }
            else
            {
                Controls.Add(r.Item); Controls.Add(r.Value); Controls.Add(r.Verdict); Controls.Add(r.Note);
                notes.Add(r.Note);
                // A new note gets the current cap at once instead of waiting for the next layout.
                if (noteW == 0) FitNotes();
            }
            return r;
        }
    }

    /// <summary>Three or four equal choices, one filled when chosen.</summary>
    public sealed class Segments : TableLayoutPanel
    {
        private readonly Button[] b;
        /// <summary>
        /// Reports the clicked index only; the caller must call Select to show that segment as
        /// filled.
        /// </summary>
        public event Action<int>? Picked;

        public Segments((string Title, string Sub)[] items, int width)
        {
            ColumnCount = items.Length;
            AutoSize = true;
            Margin = new(0, 0, 0, Ui.Px(6));
            Padding = new(0);
            b = new Button[items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                // Integer division sets every column width: 600 across 4 items gives 150 each, and
                // 500 across 3 gives 166 each, leaving 2 pixels unused.
                ColumnStyles.Add(new(SizeType.Absolute, width / items.Length));
                // The loop index is copied so each click handler reports its own segment and not
                // the final value of i.
                int idx = i;
                var x = new Button
                {
                    Text = items[i].Title + "\n" + items[i].Sub,
                    Width = width / items.Length, Height = Ui.Px(48), FlatStyle = FlatStyle.Flat,
                    Margin = new(0), Font = F(9.5f), Cursor = Cursors.Hand, TextAlign = ContentAlignment.MiddleCenter,
                    UseMnemonic = false,
                };
                x.FlatAppearance.BorderColor = Border;
                x.Click += (s, e) => Picked?.Invoke(idx);
                b[i] = x;
                Controls.Add(x, i, 0);
            }
            // Starts with no segment chosen.
            Select(-1);
        }

        /// <summary>
        /// Any index outside the range, such as -1, leaves every segment unfilled; a new font is
        /// created for each button on every call.
        /// </summary>
        public void Select(int i)
        {
            for (int k = 0; k < b.Length; k++)
            {
                bool on = k == i;
                b[k].BackColor = on ? Blue : Bg;
                b[k].ForeColor = on ? Color.White : Ink;
                b[k].FlatAppearance.MouseOverBackColor = on ? BlueHover : Soft;
                b[k].Font = F(9.5f, on ? FontStyle.Bold : FontStyle.Regular);
            }
        }
    }
}
