using System.Runtime.InteropServices;

namespace Calsavel;

/// <summary>The CFD Tutor's bar: a small panel under the ribbon where the user types what they want
/// to do. Finder ranks Calsavel's commands against it and each answer is a link that runs its
/// command.</summary>
public static class TutorBar
{
    static Form bar;
    static TextBox box;
    static FlowLayoutPanel answer;

    // Ui.AvoidTutor finds the bar by this title, so panels opening later keep clear of it.
    const string Title = "CalsavelCFD: CFD Tutor";

    // Panels are placed 178 px below the top of the host's window (Ui.PlacePanel), just under the
    // ribbon: its title bar, tabs and buttons take the band above.
    const int RibbonH = 172;

    static int W => Ui.Px(420);

    /// <summary>The bar, or null before it is first opened.</summary>
    public static Form Current => bar != null && !bar.IsDisposed ? bar : null;

    /// <summary>Keeps the bar with Calsavel: hidden while the user is elsewhere (want false), shown
    /// again when they come back; open also brings it up when it was never opened.</summary>
    public static void Sync(bool want = true, bool open = false)
    {
        var f = Current;
        if (!want) { f?.Hide(); return; }
        // Not focused: a document coming back or a new study must not take the keys from Inventor.
        if (open || f != null) Reveal(false);
    }

    /// <summary>The ribbon's find button: shows the bar ready for typing, or puts it away.</summary>
    public static void Toggle()
    {
        if (Current is Form f && f.Visible) f.Hide();
        else Reveal(true);
    }

    /// <summary>An "Ask the Tutor" line of the Explore page: the question goes into the bar and is
    /// answered there.</summary>
    public static void AskFromExplore(string q) => Ask(q);

    static Form Build()
    {
        var f = new Form
        {
            Text = Title,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Card.Bg,
            ForeColor = Card.Ink,
            Font = Card.F(9.5f),
            ShowInTaskbar = false,
            Padding = new Padding(Ui.Px(12), Ui.Px(8), Ui.Px(12), Ui.Px(10)),
        };
        // The head's close puts the bar away; it keeps its question for the next time.
        Ui.AsPanel(f, "CFD Tutor", onClose: f.Hide);
        var col = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                                        Dock = DockStyle.Fill, Margin = new Padding(0) };
        col.Controls.Add(new Label
        {
            Text = "What do you want to do? A few words find the command, e.g. \"inlet velocity\", \"fan\" or \"make a report\".",
            AutoSize = true, UseMnemonic = false, ForeColor = Card.Grey, MaximumSize = new Size(W, 0),
            Margin = new Padding(0, 0, 0, Ui.Px(4)),
        });
        box = new TextBox { Width = W, Font = Card.F(10.5f), Margin = new Padding(0) };
        // Answered as the user types, so the links follow every word.
        box.TextChanged += (s, e) => Answer(box.Text);
        box.KeyDown += (s, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            // Enter runs the best match, as a click on the first link would.
            e.SuppressKeyPress = true;
            if (answer.Controls.OfType<LinkLabel>().FirstOrDefault() is LinkLabel l) Run((Finder.Cmd)l.Tag);
        };
        answer = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                                       Margin = new Padding(0, Ui.Px(6), 0, 0), Visible = false };
        col.Controls.Add(box);
        col.Controls.Add(answer);
        f.Controls.Add(col);
        foreach (var l in col.Controls.OfType<Label>()) Ui.Wrap(l);
        // After the panel's own placing, and after every drag of the user's.
        f.Shown += (s, e) => KeepClearOfRibbon(f);
        f.ResizeEnd += (s, e) => KeepClearOfRibbon(f);
        return f;
    }

    static void Reveal(bool focus)
    {
        if (Current == null) bar = Build();
        if (!bar.Visible) bar.Show(Ui.Owner);
        if (!focus) return;
        bar.Activate();
        box.Focus();
    }

    static void Ask(string q)
    {
        Log.Write("tutor: ask " + q);
        Reveal(true);
        // TextChanged gives the answer.
        box.Text = q ?? "";
        box.SelectionStart = box.TextLength;
    }

    // The matching commands as links, best first; a multiphase question gets Finder's note above them.
    static void Answer(string q)
    {
        answer.SuspendLayout();
        while (answer.Controls.Count > 0) answer.Controls[0].Dispose();
        if (!string.IsNullOrWhiteSpace(q))
        {
            var never = Finder.Never(q);
            if (never != null) answer.Controls.Add(Note(never, Ui.Amber));
            var found = Finder.Search(q);
            foreach (var c in found) answer.Controls.Add(Link(c));
            if (never == null && found.Count == 0)
                answer.Controls.Add(Note("Nothing found for that. Try other words: inlet, wall, fan, mesh, run, results, report, settings.", Card.Grey));
        }
        foreach (var l in answer.Controls.OfType<Label>()) Ui.Wrap(l);
        answer.Visible = answer.Controls.Count > 0;
        answer.ResumeLayout();
    }

    static Label Note(string text, Color colour) => new()
    {
        Text = text, AutoSize = true, UseMnemonic = false, ForeColor = colour, MaximumSize = new Size(W, 0),
        Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(4)),
    };

    // The title is the link; where the command lives follows it in grey.
    static LinkLabel Link(Finder.Cmd c)
    {
        var l = new LinkLabel
        {
            Text = c.Title + "  ·  " + c.Where, Tag = c, AutoSize = true, UseMnemonic = false,
            MaximumSize = new Size(W, 0), ForeColor = Card.Grey, LinkColor = Card.Blue, ActiveLinkColor = Card.BlueHover,
            LinkBehavior = LinkBehavior.HoverUnderline, Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(4)),
        };
        l.Links.Clear();
        l.Links.Add(0, c.Title.Length);
        l.LinkClicked += (s, e) => Run(c);
        return l;
    }

    static void Run(Finder.Cmd c)
    {
        Log.Write("tutor: run " + c.Title);
        try { c.Run?.Invoke(); }
        catch (Exception e) { Log.Write("tutor: " + c.Title + ": " + e.Message); }
    }

    // A bar over the ribbon would hide the very buttons it points at: it moves to just below them.
    static void KeepClearOfRibbon(Form f)
    {
        if (ButtonsRect() is Rectangle r && f.Bounds.IntersectsWith(r)) f.Top = r.Bottom + Ui.Px(6);
        Ui.KeepOnScreen(f);
    }

    /// <summary>Where the ribbon's buttons are on screen: the band across the top of the host's
    /// window; null without the host's window.</summary>
    public static Rectangle? ButtonsRect()
    {
        if (Ui.Owner == null) return null;
        Rectangle w;
        try
        {
            // The host's window may be one of this process's own forms; otherwise Windows is asked.
            if (Control.FromHandle(Ui.Owner.Handle) is Control c) w = c.RectangleToScreen(new Rectangle(Point.Empty, c.ClientSize));
            else if (GetWindowRect(Ui.Owner.Handle, out var o)) w = Rectangle.FromLTRB(o.L, o.T, o.R, o.B);
            else return null;
        }
        catch { return null; }
        return new Rectangle(w.Left, w.Top, w.Width, Math.Min(w.Height, Ui.Px(RibbonH)));
    }

    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int L, T, R, B; }
    [DllImport("user32.dll")]
    static extern bool GetWindowRect(IntPtr h, out RECT r);

    // ---- seams for the bench tests, which drive the real bar ----

    // The calls that come without the UI thread are passed to it.
    static string OnBar(Func<string> act) => Current is Form f && f.InvokeRequired ? (string)f.Invoke(act) : act();

    public static string StateForTest() => OnBar(() =>
    {
        var f = Current;
        if (f == null) return "closed";
        if (!f.Visible) return "hidden";
        return $"shown {f.Left},{f.Top}-{f.Right},{f.Bottom} · asked \"{box.Text}\" · {answer.Controls.OfType<LinkLabel>().Count()} link(s)";
    });

    /// <summary>The bar let go at (x, y) as after a drag, then its state.</summary>
    public static string DropForTest(int x, int y) => OnBar(() =>
    {
        var f = Current;
        if (f == null || !f.Visible) return "no bar";
        f.Location = new Point(x, y);
        KeepClearOfRibbon(f);
        return StateForTest();
    });

    public static string TypeForTest(string t)
    {
        Reveal(true);
        box.Text = t ?? "";
        return AnswerForTest();
    }

    public static void AskForTest(string q) => Ask(q);

    public static string AnswerForTest() =>
        Current == null ? "" : string.Join(" | ", answer.Controls.Cast<Control>().Select(c => c.Text));

    /// <summary>Clicks the first link, which runs its command.</summary>
    public static string ClickLinkForTest()
    {
        if (Current == null || answer.Controls.OfType<LinkLabel>().FirstOrDefault() is not LinkLabel l) return "no link";
        var c = (Finder.Cmd)l.Tag;
        Run(c);
        return "ran " + c.Title;
    }

    public static string SnapForTest(string png)
    {
        var f = Current;
        if (f == null || !f.Visible) return "no bar";
        using var bmp = new Bitmap(f.Width, f.Height);
        f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
        bmp.Save(png);
        return f.Width + "x" + f.Height;
    }
}
