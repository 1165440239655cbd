/*
 * Builds and manages the add-in's own WinForms windows inside Inventor: borderless panels with a
 * painted title band that can be dragged, tucked and closed, stock dialogs for questions and
 * notices, and the placement logic that keeps windows inside a screen's work area. Owner and App
 * are set from outside and shared by everything here: Owner parents the dialogs and anchors panel
 * positions, and App carries undo and redo. NewForm hands every dialog to AsPanel, which wires up
 * painting, hit testing, dragging and the remembered offset. Step dialogs get Back and Next
 * through AddNav, which leaves the requested step in PendingNav for the caller to read after the
 * dialog closes. Window rectangles and panel offsets persist through UserSettings under string
 * keys. Fit, FitTall and KeepOnScreen pull oversized or stray windows back inside the work area,
 * which the CALSAVEL_TEST_SCREEN_H variable can shrink.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Calsavel;

internal static partial class Ui
{
  /// <summary>
  /// Parent for every dialog shown here and the reference window for panel offsets. It is null when
  /// SetOwner received a zero handle.
  /// </summary>
  public static IWin32Window Owner;
  public static Inventor.Application App;
  // Supplies the active Part document, or null.
  public static Func<Inventor.PartDocument> PartOf;

  /// <summary>
  /// Any exception the supplier throws is swallowed, so callers only have to handle null.
  /// </summary>
  public static Inventor.PartDocument ActivePart
  { get { try { return PartOf?.Invoke(); } catch { return null; } } }

  /// <summary>
  /// A zero handle clears the owner, so dialogs then open unparented and panels fall back to
  /// work-area positions.
  /// </summary>
  public static void SetOwner(IntPtr hwnd)
  { Owner = hwnd != IntPtr.Zero ? new Hwnd { Handle = hwnd } : null; }

  // Brings Inventor's main window to the front.
  public static void FrontInventor()
  {
    // With no owner this does nothing. Any failure of the native call is ignored.
    try
    { if (Owner != null) SetForegroundWindow(Owner.Handle); }
    catch { }
  }

  public static string Downloads
  {
    get
    {
      // SHGetKnownFolderPath resolves a redirected Downloads folder; the user profile's
      // "Downloads" subfolder is the fallback.
      try
      {
        if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"),
                                 0, IntPtr.Zero, out var p) == 0)
        {
          var path = Marshal.PtrToStringUni(p);
          // The shell allocates the returned string, so it is copied into managed memory first and
          // then freed with the COM allocator.
          Marshal.FreeCoTaskMem(p);
          // A non-zero result or an empty path falls through to the profile-based folder below.
          if (!string.IsNullOrEmpty(path)) return path;
        }
      }
      catch { }
      return Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }
  }

  // The CFD Tutor's window title.
  const string TutorTitle = "CalsavelCFD: CFD Tutor";

  // Moves r below the tutor window if that is free room and the bottom would otherwise be
  // overlapped - never raises the top edge.
  static void AvoidTutor(ref Rectangle r, Size min)
  {
    try
    {
      // The tutor is found only by its exact window title. If no such window exists, or it is
      // hidden, or its rectangle cannot be read, r is left unchanged.
      var h = FindWindow(null, TutorTitle);
      if (h == IntPtr.Zero || !IsWindowVisible(h) || !GetWindowRect(h, out var t)) return;
      var body = Rectangle.FromLTRB(t.L, t.T, t.R, t.B);
      // The move goes ahead only if the window would keep at least its minimum height. Example:
      // the tutor ends at y=300 and r spans 100..900 with a minimum height of 400; 300 is less
      // than 900-400=500, so the move proceeds.
      if (!body.IntersectsWith(r) || body.Bottom >= r.Bottom - min.Height) return;
      int gap = Px(6), top = body.Bottom + gap;
      int bottom = r.Bottom;
      var wa = Screen.FromRectangle(r).WorkingArea;
      // If the full height fits below the tutor, the window keeps it and slides down; otherwise
      // the bottom stays put and the window shrinks. Continuing the example at 96 DPI: top=306,
      // height 800 > 1040-306=734, so r becomes 306..900.
      if (r.Height <= wa.Bottom - top) bottom = top + r.Height;
      // The bottom is still capped at the work area, so a slid window can end up shorter than
      // before.
      r = Rectangle.FromLTRB(r.Left, top, r.Right, Math.Min(bottom, wa.Bottom));
    }
    catch { }
  }

  // Mono's WinForms has no DpiChanged event: there the form is kept on screen without it.
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  static void OnDpiChanged(Form f) => f.DpiChanged += (s, e) => f.BeginInvoke(new System.Action(() => KeepOnScreen(f)));

  // Anchors to the owner's screen, falling back to the primary screen's working area. No saved
  // rectangle, or one that is off every current screen or too small, gets the centred default
  // at the wanted size.
  public static void Place(Form f, string key, Size want, Size min)
  {
    // Re-clamped after the first show and after every user move or resize, because those can carry
    // the form off its screen.
    f.Shown += (s, e) => KeepOnScreen(f);
    f.ResizeEnd += (s, e) => KeepOnScreen(f);
    // Without the event (older WinForms runtimes), only the Shown and ResizeEnd hooks remain.
    try { OnDpiChanged(f); } catch (MissingMemberException) { } catch (TypeLoadException) { }
    Rectangle area;
    try
    { area = Owner != null ? Screen.FromHandle(Owner.Handle).WorkingArea : Screen.PrimaryScreen.WorkingArea; }
    catch { area = Screen.PrimaryScreen.WorkingArea; }
    // The test height only ever shrinks the area, and values of 200 or less are ignored; the same
    // rule appears in Place, WorkArea and everywhere that reads TestH.
    if (TestH > 200 && TestH < area.Height) area.Height = TestH;
    // The requested minimum is capped at the work area, so a small screen cannot force the form
    // past its edges.
    f.MinimumSize = new Size(Math.Min(min.Width, area.Width), Math.Min(min.Height, area.Height));
    try
    {
      var s = UserSettings.Load();
      if (s.Windows != null && s.Windows.TryGetValue(key, out var saved))
      {
        // The saved value is "x,y,width,height" in invariant digits, as Remember writes it. A
        // malformed entry, or one with fewer than four numbers, throws into the catch below and
        // the default placement is used.
        var v = saved.Split(',').Select(x => int.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        var r = new Rectangle(v[0], v[1], v[2], v[3]);
        // The saved rectangle is judged against the screen it lies on now, not against the owner's
        // screen.
        var screen = Screen.FromRectangle(r).WorkingArea;
        if (TestH > 200 && TestH < screen.Height) screen.Height = TestH;
        // Adopted only if it is on a current screen and at least the minimum size.
        if (screen.IntersectsWith(r) && r.Width >= f.MinimumSize.Width && r.Height >= f.MinimumSize.Height)
        {
          // Clamped the same way as in KeepOnScreen: shrink to the screen first, then slide inside
          // it. Example: a screen spanning 0..1920 wide and r at x=1800 with width 400 gives
          // x=min(1800,1520)=1520.
          r.Width = Math.Min(r.Width, screen.Width);
          r.Height = Math.Min(r.Height, screen.Height);
          r.X = Math.Max(screen.Left, Math.Min(r.X, screen.Right - r.Width));
          r.Y = Math.Max(screen.Top, Math.Min(r.Y, screen.Bottom - r.Height));
          AvoidTutor(ref r, f.MinimumSize);
          f.StartPosition = FormStartPosition.Manual;
          f.Bounds = r;
          return;
        }
      }
    }
    catch { }
    // Default placement: the wanted size capped at the area and centred in it. Example: area
    // 1920x1040 and want 600x900 give a position of (660, 70).
    var size = new Size(Math.Min(want.Width, area.Width), Math.Min(want.Height, area.Height));
    f.StartPosition = FormStartPosition.Manual;
    var set = new Rectangle(area.Left + (area.Width - size.Width) / 2, area.Top + (area.Height - size.Height) / 2,
                            size.Width, size.Height);
    AvoidTutor(ref set, f.MinimumSize);
    f.Bounds = set;
  }

  // The work area a panel lives on: a test-hook aware read of its current screen.
  public static Rectangle WorkArea(Control c)
  {
    var wa = Screen.FromControl(c).WorkingArea;
    // The test hook from Place is applied here too, so panels measure against the same reduced
    // height.
    if (TestH > 200 && TestH < wa.Height) wa.Height = TestH;
    return wa;
  }

  /// <summary>
  /// Forms that Fit has already rearranged, kept so the scroll wrapper is never added twice.
  /// </summary>
  static readonly System.Collections.Generic.HashSet<Form> fitted = new();
  /// <summary>
  /// Forms exempted through NoFit, removed when they close.
  /// </summary>
  static readonly System.Collections.Generic.HashSet<Form> noFit = new();
  /// <summary>
  /// Last display time per error text, used by ErrorOnce to throttle repeats.
  /// </summary>
  static readonly System.Collections.Generic.Dictionary<string, DateTime> shownErrors = new();
  /// <summary>
  /// True while an error box is open, so a second error during that time is only logged.
  /// </summary>
  static bool showingError;

  // Exempts a form from Fit while it is open.
  public static void NoFit(Form f)
  {
    noFit.Add(f);
    // Removal on close keeps the set from holding closed forms.
    f.FormClosed += (s, e) => noFit.Remove(f);
  }

  public static void ErrorOnce(string text, string title)
  {
    // Every error is logged, even when no box is shown.
    Log.Write("error: " + text.Replace("\n", " "));
    if (showingError) return;
    // The same text is not shown again within 60 seconds. Because the timestamp is written when
    // the box closes, the 60 seconds count from dismissal: an error dismissed at 10:00:00 and
    // raised again at 10:00:40 is only logged.
    if (shownErrors.TryGetValue(text, out var last) && (DateTime.UtcNow - last).TotalSeconds < 60) return;
    showingError = true;
    try { MessageBox.Show(Owner, text, title, MessageBoxButtons.OK, MessageBoxIcon.Error); }
    finally { showingError = false; shownErrors[text] = DateTime.UtcNow; }
  }

  /// <summary>
  /// Shared text colours, used outside this class.
  /// </summary>
  public static readonly Color Amber = Color.FromArgb(154, 91, 0);
  public static readonly Color Note = Color.DimGray;
  /// <summary>
  /// Title band colours: the band, the band under the pointer, the hovered tuck button and the
  /// glyphs.
  /// </summary>
  static readonly Color HeadBand = Color.FromArgb(51, 65, 85);
  static readonly Color HeadHover = Color.FromArgb(65, 82, 106);
  static readonly Color HeadButton = Color.FromArgb(78, 97, 123);
  static readonly Color HeadGlyph = Color.FromArgb(213, 220, 230);
  /// <summary>
  /// Set on the first hover over the band in this process, so the settings store is read at most
  /// once per session for the drag tip.
  /// </summary>
  static bool dragTipShown;

  public static Form NewForm(string title)
  {
    // The border and position settings here are mostly overridden by AsPanel; AutoSize with
    // GrowAndShrink lets the dialog size itself to its content.
    var f = new Form
    {
      Text = "CalsavelCFD: " + title,
      FormBorderStyle = FormBorderStyle.FixedDialog,
      MaximizeBox = false,
      MinimizeBox = false,
      StartPosition = FormStartPosition.CenterParent,
      ShowInTaskbar = false,
      AutoSize = true,
      AutoSizeMode = AutoSizeMode.GrowAndShrink,
      Padding = new Padding(12),
      Font = new Font("Segoe UI", 9),
    };
    AsPanel(f, title);
    return f;
  }

  // The panel head: height of the title band, read by paint, hit testing and layout.
  static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Form, object> PanelHead = new();
  /// <summary>
  /// Forms that never went through AsPanel report a head height of 0. The table holds the forms
  /// weakly, so entries vanish along with their forms.
  /// </summary>
  public static int HeadOf(Form f) => PanelHead.TryGetValue(f, out var h) ? (int)h : 0;

  // Turns a form into a borderless panel with its own painted title band: drag, tuck and close.
  public static void AsPanel(Form f, string title, bool place = true, Action onClose = null,
                             bool hold = true)
  {
    f.FormBorderStyle = FormBorderStyle.None;
    f.ShowInTaskbar = false;
    f.KeyPreview = true;
    // Sets KeyPreview again and hooks Ctrl+Z and Ctrl+Y, so panels created directly get undo too.
    PassUndo(f);
    if (place) f.StartPosition = FormStartPosition.Manual;
    try
    {
      // DoubleBuffered is protected, so it is set through reflection to stop the painted band
      // flickering; any failure is ignored.
      typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic)
        ?.SetValue(f, true);
    }
    catch { }

    // The form stays transparent until it is polished, laid out and fitted.
    if (hold) { f.Opacity = 0; f.Shown += (s, e) => f.BeginInvoke(new Action(() =>
    {
      // Deferred with BeginInvoke so it runs after Shown returns and the first layout has
      // happened. Only then is the panel made visible, and only then is the previous panel's ghost
      // image removed.
      try { Card.Polish(f); f.PerformLayout(); Fit(f); PaintAll(f); f.Opacity = 1; CloseGhost(); }
      catch { }
    })); }
    // WatchFit skips the form while its opacity is below 1, so it stays idle until the reveal
    // above.
    WatchFit(f);

    int hh = Px(34);
    // The top padding grows by the band height, so docked and flowed content starts below the
    // band.
    f.Padding = new Padding(f.Padding.Left, f.Padding.Top + hh, f.Padding.Right, f.Padding.Bottom);
    // hh is recorded per form so that paint, hit testing and layout code elsewhere can read it
    // through HeadOf.
    PanelHead.AddOrUpdate(f, hh);
    var titleFont = new Font("Segoe UI", 9.5f, FontStyle.Bold);
    var xFont = new Font("Segoe UI", 10);
    // Hover state for the close button, the tuck button and the bare band; it drives both painting
    // and the cursor.
    bool overX = false, overT = false, tucked = false;
    // Controls hidden by a tuck, so that exactly these are shown again when it is undone.
    var hidden = new List<Control>();
    Size minBefore = Size.Empty;
    int hBefore = 0;
    bool overH = false;
    // The close button takes the rightmost 36 px of the band, and the tuck button the 34 px just
    // to its left. Both are scaled with Px.
    Rectangle XR() => new(f.ClientSize.Width - Px(36), 0, Px(36), hh);
    Rectangle TR() => new(f.ClientSize.Width - Px(70), 0, Px(34), hh);
    f.Paint += (s, e) =>
    {
      var g = e.Graphics;
      // The band is painted on every paint of the form, in the hover colour while the pointer is
      // over a bare part of it.
      using (var b = new SolidBrush(overH ? HeadHover : HeadBand))
        g.FillRectangle(b, 0, 0, f.ClientSize.Width, hh);
      if (overX) { using var b = new SolidBrush(Color.FromArgb(198, 40, 40)); g.FillRectangle(b, XR()); }
      if (overT) { using var b = new SolidBrush(HeadButton); g.FillRectangle(b, TR()); }
      // A grip of three rows by two columns of small dots at the band's left edge.
      using (var b = new SolidBrush(Color.FromArgb(159, 174, 194)))
        for (int r = 0; r < 3; r++) for (int k = 0; k < 2; k++)
          g.FillEllipse(b, Px(9) + k * Px(5), hh / 2 - Px(6) + r * Px(5), Px(3), Px(3));
      // The arrow glyph reflects the tuck state, pointing down while the panel is tucked.
      TextRenderer.DrawText(g, tucked ? "▾" : "▴", xFont, TR(), HeadGlyph,
        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
      // The title is drawn between the grip and the buttons, cut with an ellipsis, and with
      // NoPrefix so that '&' shows literally.
      TextRenderer.DrawText(g, title, titleFont, new Rectangle(Px(24), 0, f.ClientSize.Width - Px(96), hh),
        Color.White, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis
                     | TextFormatFlags.NoPrefix);
      TextRenderer.DrawText(g, "✕", xFont, XR(), overX ? Color.White : HeadGlyph,
        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
      // A one-pixel outline on the form's outer edge; the Resize handler invalidates it.
      using var p = new Pen(Color.FromArgb(140, 153, 170));
      g.DrawRectangle(p, 0, 0, f.Width - 1, f.Height - 1);
    };
    // Toggle: tuck to the head, back on a second click.
    void Tuck()
    {
      tucked = !tucked;
      if (tucked)
      {
        // The minimum size and height are saved before tucking so that untucking restores them
        // exactly.
        minBefore = f.MinimumSize;
        hBefore = f.Height;
        // The minimum height goes to 0; otherwise the form could not shrink to its band.
        f.MinimumSize = new Size(f.Width, 0);
        hidden.Clear();
        foreach (Control c in f.Controls)
          if (c.Visible) { hidden.Add(c); c.Visible = false; }
        // A fixed-size form is cut to the band plus its one-pixel border lines; an AutoSize form
        // is left to size itself to its now hidden content.
        if (!f.AutoSize) f.Height = hh + 2;
      }
      else
      {
        foreach (var c in hidden) c.Visible = true;
        hidden.Clear();
        f.MinimumSize = minBefore;
        if (!f.AutoSize) f.Height = hBefore;
      }
      f.Invalidate();
    }

    var dragTip = new ToolTip { InitialDelay = 300 };
    f.MouseMove += (s, e) =>
    {
      bool x = XR().Contains(e.Location), t = TR().Contains(e.Location);
      // The bare band is the band minus both buttons; only there does the drag cursor and tip
      // apply.
      bool over = e.Y <= hh && !x && !t;
      // Only a change in hover state triggers a repaint, and then only of the band, so moving the
      // pointer does not repaint constantly.
      if (x != overX || t != overT || over != overH)
      {
        overX = x;
        overT = t;
        overH = over;
        f.Invalidate(new Rectangle(0, 0, f.ClientSize.Width, hh));
      }
      f.Cursor = x || t ? Cursors.Hand : e.Y <= hh ? Cursors.SizeAll : Cursors.Default;
      if (over && !dragTipShown)
      {
        dragTipShown = true;
        try
        {
          var settings = UserSettings.Load();
          settings.Windows ??= new Dictionary<string, string>();
          // The "tip.drag" key in the saved window settings records that the tip has been shown,
          // so it appears once per user, not once per session.
          if (!settings.Windows.ContainsKey("tip.drag"))
          {
            settings.Windows["tip.drag"] = "1";
            // The flag is saved before the tip shows, so a failure while showing it does not make
            // it come back.
            settings.Save();
            dragTip.Show("Drag here to move this panel", f, e.X + Px(12), hh + Px(4), 3000);
          }
        }
        catch { }
      }
    };
    f.MouseLeave += (s, e) =>
    {
      // Hover is cleared when the pointer leaves the form; without this a button would stay
      // highlighted.
      if (overX | overT | overH)
      {
        overX = overT = overH = false;
        f.Invalidate(new Rectangle(0, 0, f.ClientSize.Width, hh));
      }
      f.Cursor = Cursors.Default;
    };
    // The tooltip belongs to this panel and is disposed when the panel closes.
    f.FormClosed += (s, e) => dragTip.Dispose();
    void Drag()
    {
      // Off Windows (Mono) there is no user32 to hand the drag to: the panel stays where it is.
      try
      {
        ReleaseCapture();
        // ReleaseCapture comes first because the form holds the mouse after the press; the message
        // then hands the press on to the window manager so it moves the form.
        SendMessage(f.Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
      }
      catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException) { }
    }

    f.MouseDown += (s, e) =>
    {
      if (e.Button != MouseButtons.Left) return;
      if (e.Y <= hh)
      {
        if (XR().Contains(e.Location))
        {
          // A supplied onClose replaces the default close entirely, so it is responsible for
          // closing the panel.
          if (onClose != null) onClose();
          else
          {
            // A modal panel closed with the cross reports Cancel, so ShowDialog callers treat it
            // as a dismissal.
            if (f.Modal) f.DialogResult = DialogResult.Cancel;
            f.Close();
          }
        }
        else if (TR().Contains(e.Location))
          Tuck();
        else
          Drag();
      }
      else
        Drag();
    };

    // Layout containers pass a left-button press on their bare surface on as a drag.
    void Guard(Control c)
    {
      // Only exact Panel instances without AutoScroll count, alongside the table and flow layouts;
      // subclasses and scrolling panels keep their own mouse handling.
      if (c is TableLayoutPanel or FlowLayoutPanel
          || c.GetType() == typeof(Panel) && c is Panel { AutoScroll: false })
      {
        c.MouseDown += (s2, e2) => { if (e2.Button == MouseButtons.Left) Drag(); };
        // Applied down the tree, and again to children added later, so nested containers also pass
        // on the drag.
        foreach (Control k in c.Controls) Guard(k);
        c.ControlAdded += (s2, e2) => Guard(e2.Control);
      }
    }

    // Moves undocked children that would sit under the title band below it.
    void Defend(Control c)
    {
      // A control is shifted down by the full top padding, not just up to it. Example: a control
      // at Top 10 with padding top 46 moves to 56, and its left edge is raised to the left padding
      // if it was smaller.
      if (c.Dock == DockStyle.None && c.Top < f.Padding.Top)
        c.Location = new Point(Math.Max(c.Left, f.Padding.Left), c.Top + f.Padding.Top);
    }

    // Controls added later get the same treatment as those present at Load.
    f.ControlAdded += (s, e) => { Defend(e.Control); Guard(e.Control); };
    f.Load += (s, e) => { foreach (Control c in f.Controls) Defend(c); };
    f.Resize += (s, e) =>
    {
      // Besides the band, the two-pixel strips at the right and bottom edges are invalidated so
      // the outline is redrawn at the new edges after a resize.
      f.Invalidate(new Rectangle(0, 0, f.ClientSize.Width, hh));
      f.Invalidate(new Rectangle(f.ClientSize.Width - 2, 0, 2, f.ClientSize.Height));
      f.Invalidate(new Rectangle(0, f.ClientSize.Height - 2, f.ClientSize.Width, 2));
    };
    {
      // Keyed by the title up to a " ·" suffix, so each panel remembers its own place.
      var key = "panel." + System.Text.RegularExpressions.Regex.Replace(title, @"\s·.*$", "");
      // ResizeEnd also fires when a move ends, so every drag stores the panel's offset from the
      // owner's top-left as "dx,dy".
      f.ResizeEnd += (s, e) =>
      {
        try
        {
          // Without an owner nothing is stored, since the offset would have no reference point.
          if (Owner != null && GetWindowRect(Owner.Handle, out var o))
          {
            var settings = UserSettings.Load();
            settings.Windows ??= new Dictionary<string, string>();
            settings.Windows[key] = $"{f.Left - o.L},{f.Top - o.T}";
            settings.Save();
          }
        }
        catch { }
      };
      // Placed after Shown so the form has its real screen and size before KeepOnScreen clamps it.
      if (place) f.Shown += (s, e) => { try { PlacePanel(f, key); } catch { } };
    }
  }

  // Places a panel relative to Inventor's window, at its remembered offset if there is one.
  public static void PlacePanel(Form f, string key = null)
  {
    var wa = Screen.FromControl(f).WorkingArea;
    // Without an owner window the panel opens at a fixed offset inside its work area.
    int left = wa.Left + Px(360), top = wa.Top + Px(190);
    if (Owner != null && GetWindowRect(Owner.Handle, out var o))
    {
      // The default offset from the owner's top-left corner; it is used when no offset is
      // remembered or the stored value is unreadable.
      left = o.L + Px(372);
      top = o.T + Px(178);
      try
      {
        var s = UserSettings.Load();
        if (key != null && s.Windows != null && s.Windows.TryGetValue(key, out var at))
        {
          var v = at.Split(',');
          // Only a two-part "dx,dy" value is used; anything else leaves the default offset. The
          // parts are parsed with the current culture.
          if (v.Length == 2)
          { left = o.L + int.Parse(v[0]); top = o.T + int.Parse(v[1]); }
        }
      }
      catch { }
    }
    f.Location = new Point(left, top);
    KeepOnScreen(f); // the remembered spot may no longer be on any screen
  }

  // Pulls a panel back on screen.
  public static void KeepOnScreen(Form f)
  {
    try
    {
      // Maximized and minimized forms are left alone, because their bounds are not their resting
      // rectangle.
      if (f.WindowState != FormWindowState.Normal) return;
      var wa = WorkArea(f);
      var r = f.Bounds;
      if (wa.Contains(r)) return;
      // The form is shrunk to fit first, then slid inside the area. Example: an area spanning y
      // 0..1000 and a form 1200 tall at y=300 give height 1000 and y=max(0, min(300, 0))=0.
      r.Width = Math.Min(r.Width, wa.Width);
      r.Height = Math.Min(r.Height, wa.Height);
      r.X = Math.Max(wa.Left, Math.Min(r.X, wa.Right - r.Width));
      r.Y = Math.Max(wa.Top, Math.Min(r.Y, wa.Bottom - r.Height));
      f.Bounds = r;
    }
    catch { }
  }

  // The button bar FlowLayoutPanels carry this Tag.
  public const string BarTag = "calsavel:bar";

  // CALSAVEL_TEST_SCREEN_H simulates a smaller work area height for testing.
  static readonly int TestH =
    int.TryParse(Environment.GetEnvironmentVariable("CALSAVEL_TEST_SCREEN_H"), out var testH) ? testH : 0;

  // Ctrl+Z / Ctrl+Y run Inventor's undo and redo, except in text entry fields that own their own.
  public static void PassUndo(Form f)
  {
    f.KeyPreview = true;
    f.KeyDown += (s, e) =>
    {
      // The handler acts only on Ctrl+Z or Ctrl+Y without Alt.
      if (!e.Control || e.Alt || e.KeyCode != Keys.Z && e.KeyCode != Keys.Y) return;
      // A text entry field owns its own undo. A combobox entry too.
      if (f.ActiveControl is TextBoxBase) return;
      // A drop-down list has no text to undo, so only editable combo boxes keep the keys.
      if (f.ActiveControl is ComboBox cb && cb.DropDownStyle != ComboBoxStyle.DropDownList) return;
      try
      {
        // The keys are marked handled only when the command runs without throwing, so they are not
        // processed twice.
        App?.CommandManager.ControlDefinitions[e.KeyCode == Keys.Z ? "AppUndoCmd" : "AppRedoCmd"].Execute();
        e.Handled = e.SuppressKeyPress = true;
      }
      catch { }
    };
  }

  public static void Remember(Form f, string key)
  {
    try
    {
      // Only a normal window is stored, so a maximized size is never recorded as the resting
      // rectangle.
      if (f.WindowState != FormWindowState.Normal) return;
      var s = UserSettings.Load();
      s.Windows ??= new Dictionary<string, string>();
      var r = f.Bounds;
      // Written as "x,y,width,height" in invariant digits, the format Place parses back.
      s.Windows[key] = string.Join(",", new[] { r.X, r.Y, r.Width, r.Height }.Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)));
      s.Save();
    }
    catch { }
  }

  // Fits an AutoSize panel taller than the work area by giving its content a vertical scroll.
  public static void Fit(Form f)
  {
    try
    {
      var area = WorkArea(f);
      // Fit acts only on an AutoSize form that is not exempt, is taller than the work area minus
      // an 8 px margin, has not been fitted yet and holds exactly one child.
      if (f.AutoSize && !noFit.Contains(f) && f.Height > area.Height - Px(8) && !fitted.Contains(f)
          && f.Controls.Count == 1)
      {
        var content = f.Controls[0];
        // If the content holds a button bar tagged with BarTag, the last such bar is kept outside
        // the scroll area.
        var bar = content.Controls.Cast<Control>().LastOrDefault(c => Equals(c.Tag, BarTag));
        // The form is marked before the rearrangement, so a size change during it cannot start a
        // second fit.
        fitted.Add(f);
        f.FormClosed += (s, e) => fitted.Remove(f); // the set stops growing with every open
        if (bar != null)
          FitTall(f, content, bar);
        else
        {
          var width = f.Width;
          f.SuspendLayout();
          // AutoSize is switched off before the height is set; otherwise the form would grow back
          // to its content. The width is kept as it was.
          f.AutoSize = false;
          f.Width = width;
          // Example: a 1040 px work area and a form 1300 tall at 96 DPI give a height of 1032.
          f.Height = area.Height - Px(8);
          f.Controls.Remove(content);
          var scroller = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = content.BackColor };
          // Docked to the top rather than filling, the content keeps its natural height, so the
          // AutoScroll panel sees overflow and shows a scrollbar.
          content.Dock = DockStyle.Top;
          scroller.Controls.Add(content);
          f.Controls.Add(scroller);
          f.ResumeLayout(true);
        }
      }
      // Runs for every form, fitted or not, so a form that fits can still be pulled back into
      // view.
      KeepOnScreen(f);
    }
    catch (Exception x) { Log.Write("Fit: " + x.Message); }
  }

  // Refits a visible panel whose size change took it off the work area.
  static void WatchFit(Form f)
  {
    // busy blocks re-entry, because Fit changes the size itself and so raises SizeChanged again.
    bool busy = false;
    f.SizeChanged += (s, e) =>
    {
      // Hidden forms and forms still in AsPanel's transparent phase are skipped; that phase runs
      // its own Fit.
      if (busy || !f.Visible || f.Opacity < 1) return;
      try
      {
        if (WorkArea(f).Contains(f.Bounds)) return;
        busy = true;
        Fit(f);
      }
      catch { }
      finally { busy = false; }
    };
  }

  public static void LayoutNow(Form f)
  {
    try
    {
      // Reading Handle forces the window to be created, so the layout below runs against the real
      // window.
      _ = f.Handle;
      f.PerformLayout();
    }
    catch { }
  }

  /// <summary>
  /// Flags for RedrawWindow, combined in PaintAll.
  /// </summary>
  const uint RDW_INVALIDATE = 0x1, RDW_ERASE = 0x4, RDW_ALLCHILDREN = 0x80, RDW_UPDATENOW = 0x100,
             RDW_FRAME = 0x400;

  // Repaints the form, its frame and all its children at once.
  public static void PaintAll(Form f)
  {
    try
    {
      // Invalidates and erases the form, its frame and every child, and the update-now flag paints
      // them before the call returns.
      RedrawWindow(f.Handle, IntPtr.Zero, IntPtr.Zero,
                   RDW_INVALIDATE | RDW_ERASE | RDW_ALLCHILDREN | RDW_UPDATENOW | RDW_FRAME);
    }
    catch { }
  }

  // Like Fit, but keeps the button bar docked below the scrolling content.
  public static void FitTall(Form f, Control content, Control bar)
  {
    try
    {
      var wa = WorkArea(f);
      // A form that already fits is left unchanged.
      if (f.Height <= wa.Height - Px(8)) { return; }
      var width = f.Width;
      f.SuspendLayout();
      f.AutoSize = false;
      f.Width = width;
      f.Height = wa.Height - Px(8);
      // The bar is taken out of the content so it can stay docked below the scroll area and not
      // scroll away.
      content.Controls.Remove(bar);
      f.Controls.Remove(content);

      var scroller = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = content.BackColor };
      content.Dock = DockStyle.Top;
      scroller.Controls.Add(content);
      bar.Dock = DockStyle.Bottom;
      f.Controls.Add(bar);
      // The bar is added before the scroller.
      f.Controls.Add(scroller);
      // BringToFront makes the fill panel dock last in WinForms, so it takes only the space left
      // above the bottom-docked bar.
      scroller.BringToFront();
      f.ResumeLayout(true);
      // The shortened form is moved near the top of the work area so its full height is on screen.
      f.Top = wa.Top + Px(4);
    }
    catch (Exception x) { Log.Write("FitTall: " + x.Message); }
  }

  /// <summary>
  /// At most one ghost image exists at a time, and it is held here until CloseGhost.
  /// </summary>
  static Form ghost;
  static System.Windows.Forms.Timer ghostTimer;

  // Shows a still image of a panel in its place for a moment while the next one opens.
  public static void Ghost(Form f)
  {
    try
    {
      // Any earlier ghost is removed first, so a quick second navigation does not leave stale
      // images behind.
      CloseGhost();
      // The snapshot taken here becomes the ghost's background, and CloseGhost disposes it.
      var bmp = new Bitmap(f.Width, f.Height);
      f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
      ghost = new Form
      {
        Text = f.Text,
        FormBorderStyle = FormBorderStyle.None,
        ShowInTaskbar = false,
        StartPosition = FormStartPosition.Manual,
        Bounds = f.Bounds,
        BackgroundImage = bmp,
        TopMost = false,
      };
      ghost.Show(Owner);
      // The ghost removes itself after 1.5 s at most; AsPanel's reveal usually removes it sooner,
      // once the next panel is visible.
      ghostTimer = new System.Windows.Forms.Timer { Interval = 1500 };
      ghostTimer.Tick += (s, e) => CloseGhost();
      ghostTimer.Start();
    }
    catch { CloseGhost(); }
  }

  public static void CloseGhost()
  {
    try
    {
      // The timer is stopped and released before the form, so a pending tick cannot fire while the
      // form is being closed.
      ghostTimer?.Stop();
      ghostTimer?.Dispose();
      ghostTimer = null;
    }
    catch { }
    try
    {
      var c = ghost;
      // The field is cleared before closing, so a re-entrant call during the close sees no ghost.
      ghost = null;
      if (c != null)
      {
        c.BackgroundImage?.Dispose();
        c.Close();
        c.Dispose();
      }
    }
    catch { }
  }

  // The step a Next or Back click asked for, read after the dialog closes. Null means none.
  public static int? PendingNav;
  public static string PendingRow;

  // Adds Back and Next buttons to a step dialog's bar. The commit, when given, writes the open
  // step's data into the model before the close.
  public static void AddNav(FlowLayoutPanel bar, Form f, Button ok, int step,
                            bool nextIsDefault = false, Func<bool> commit = null)
  {
    // A stale value left from an earlier dialog is cleared when new buttons are added.
    PendingNav = null;
    // Insertion index in the right-to-left bar. Without commit, the two buttons from Buttons sit
    // at 0 and 1, so navigation goes after them, to their left; with commit, it goes first, at the
    // right edge.
    int at = commit != null ? 0 : 2;
    if (step < 6)
    {
      // Steps.Titles is indexed by step number minus one, so Titles[step] titles the next step.
      // '&' is doubled so it shows literally instead of marking a mnemonic.
      Button next = MakePill(step + 1, "Next: " + Steps.Titles[step].Replace("&", "&&") + " ›");
      if (nextIsDefault)
      {
        next.Font = new Font(next.Font, FontStyle.Bold);
        // With nextIsDefault, Enter triggers Next instead of any earlier accept button.
        f.AcceptButton = next;
      }
      bar.Controls.Add(next);
      bar.Controls.SetChildIndex(next, at);
    }
    if (step > 1)
    {
      var back = MakePill(step - 1, "‹ " + Steps.Titles[step - 2].Replace("&", "&&"));
      bar.Controls.Add(back);
      // Back goes just after Next; on step 6 there is no Next, so Back takes Next's slot. Example
      // for step 3 without commit: Next at index 2 and Back at 3; in a right-to-left bar this
      // shows Back, Next, OK, Cancel.
      bar.Controls.SetChildIndex(back, step < 6 ? at + 1 : at);
    }

    Button MakePill(int target, string text)
    {
      var b = new Button { Text = text, AutoSize = true, MinimumSize = new Size(Px(80), 0) };
      b.Click += (s, e) =>
      {
        // The target is set before the commit runs, and cleared again if the commit or OK click
        // does not close the dialog with OK.
        PendingNav = target;
        if (commit != null)
        {
          // A commit that returns false keeps the dialog open and navigates nowhere.
          if (commit()) { Ghost(f); f.DialogResult = DialogResult.OK; f.Close(); }
          else PendingNav = null;
        }
        else
        {
          // The OK button's own click logic decides whether the dialog is accepted; only an OK
          // result leads on.
          ok.PerformClick();
          if (f.DialogResult != DialogResult.OK) { PendingNav = null; return; }
          // The ghost is taken before the close, so the dialog's image stays in place until the
          // next step's panel appears.
          Ghost(f);
          f.Close();
        }
      };
      return b;
    }

    // A cancelled dialog navigates nowhere.
    f.FormClosed += (s, e) =>
    {
      if (f.DialogResult != DialogResult.OK) PendingNav = null;
      // Focus goes back to Inventor when any step dialog closes.
      FrontInventor();
    };
  }

  // The FlowLayoutPanel a dialog's buttons go in, tagged so Fit can find it.
  public static FlowLayoutPanel Bar()
  {
    // Right to left, so the first button added sits at the right edge.
    return new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
                                 Dock = DockStyle.Fill, Padding = new Padding(0, 10, 0, 0),
                                 Tag = BarTag };
  }

  // OK and Cancel in a bar, with an optional reset button.
  public static FlowLayoutPanel Buttons(Form f, out Button ok, Action reset = null)
  {
    ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true, MinimumSize = new Size(80, 0) };
    var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new Size(80, 0) };
    f.AcceptButton = ok;
    f.CancelButton = cancel;
    var bar = Bar();
    // Cancel is added first and so sits rightmost, with OK to its left.
    bar.Controls.AddRange(new Control[] { cancel, ok });
    if (reset != null)
    {
      var r = new Button { Text = "Reset to defaults", AutoSize = true,
                           Margin = new Padding(3, 3, 24, 3) };
      // The reset button has no DialogResult, so clicking it runs the reset and keeps the dialog
      // open.
      r.Click += (s, e) => reset();
      bar.Controls.Add(r);
    }
    return bar;
  }

  // Asks for a line of text; null when cancelled.
  public static string Ask(string title, string prompt, string value)
  {
    using var f = NewForm(title);
    var box = new TextBox { Width = Px(320), Text = value };
    var col = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Dock = DockStyle.Fill };
    col.Controls.Add(new Label { Text = prompt, AutoSize = true });
    col.Controls.Add(box);
    col.Controls.Add(Buttons(f, out _));
    f.Controls.Add(col);
    f.Shown += (s, e) => { box.Focus(); box.SelectAll(); };
    // The entered text comes back trimmed; any other dialog result gives null.
    return f.ShowDialog(Owner) == DialogResult.OK ? box.Text.Trim() : null;
  }

  // Three choices: returns 0, 1 or 2; closing the panel counts as the third.
  public static int Ask3(string title, string text, string a, string b, string c, IWin32Window owner = null)
  {
    using var f = NewForm(title);
    var col = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Dock = DockStyle.Fill };
    col.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(Px(460), 0),
                                 Padding = new Padding(0, 0, 0, 8) });
    var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
    // Starts at the third choice, so closing the panel with the cross returns 2.
    int res = 2;
    foreach (var (label, index) in new[] { (a, 0), (b, 1), (c, 2) })
    {
      var button = new Button { Text = label, AutoSize = true, MinimumSize = new Size(Px(90), 0) };
      button.Click += (s, e) => { res = index; f.Close(); };
      row.Controls.Add(button);
      // Enter selects the first choice and Esc the third.
      if (index == 0) f.AcceptButton = button;
      if (index == 2) f.CancelButton = button;
    }
    col.Controls.Add(row);
    f.Controls.Add(col);
    // The label is wrapped after its form has been built, so it measures in the form's font.
    Wrap((Label)col.Controls[0]);
    f.ShowDialog(owner ?? Owner);
    return res;
  }

  // A destructive choice: true only when the danger button is clicked; Enter and Esc are safe.
  public static bool Confirm(string title, string text, string dangerLabel, string safeLabel, IWin32Window owner = null)
  {
    using var f = NewForm(title);
    var label = new Label { Text = text, AutoSize = true, MaximumSize = new Size(Px(420), 0),
                            Padding = new Padding(0, 0, 0, 8) };
    var danger = Card.Secondary(dangerLabel);
    danger.DialogResult = DialogResult.Yes;
    danger.MinimumSize = new Size(Px(90), danger.MinimumSize.Height);
    var safe = Card.Primary(safeLabel);
    safe.DialogResult = DialogResult.No;
    safe.MinimumSize = new Size(Px(90), safe.MinimumSize.Height);
    // Enter and Esc both map to the safe button, so only a deliberate click on the danger button
    // returns true.
    f.AcceptButton = safe;
    f.CancelButton = safe;
    var bar = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
    // The safe button is added first and so sits at the right edge.
    bar.Controls.AddRange(new Control[] { safe, danger });
    var col = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Dock = DockStyle.Fill };
    col.Controls.AddRange(new Control[] { label, bar });
    f.Controls.Add(col);
    Wrap(label);
    // Focus starts on the safe button, so Space does not trigger the danger button either.
    f.Shown += (s, e) => safe.Focus();
    return f.ShowDialog(owner ?? Owner) == DialogResult.Yes;
  }

  // Shows '&' literally in every label below root, also in labels added later.
  public static void NoMnemonics(Control root)
  {
    try
    {
      // Labels present now are cleared; the watch then covers labels added later at any depth.
      ClearMnemonics(root);
      WatchMnemonics(root);
    }
    catch { }
  }

  public static void Notice(string title, string text, bool ok = true, IWin32Window owner = null)
  {
    using var f = NewForm(title);
    var label = new Label { Text = text, AutoSize = true, MaximumSize = new Size(Px(460), 0),
                            Padding = new Padding(0, 0, 0, 8), UseMnemonic = false,
                            ForeColor = ok ? Card.Ink : Card.Fair,
                            Font = new Font("Segoe UI", 9.5f, ok ? FontStyle.Regular : FontStyle.Bold) };
    var go = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true, MinimumSize = new Size(Px(80), 0) };
    f.AcceptButton = go;
    // Enter and Esc both close the notice.
    f.CancelButton = go;
    var bar = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
    bar.Controls.Add(go);
    var col = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Dock = DockStyle.Fill };
    col.Controls.AddRange(new Control[] { label, bar });
    f.Controls.Add(col);
    Wrap(label);
    f.Shown += (s, e) => go.Focus();
    f.ShowDialog(owner ?? Owner);
  }

  // True for primary, false for secondary, null when closed or escaped.
  public static bool? Ask(string title, string text, string primary, string secondary)
  {
    using var f = NewForm(title);
    var label = new Label { Text = text, AutoSize = true, MaximumSize = new Size(Px(460), 0),
                            Padding = new Padding(0, 0, 0, 8) };
    var go = new Button { Text = primary, DialogResult = DialogResult.Yes, AutoSize = true, MinimumSize = new Size(Px(90), 0) };
    var no = new Button { Text = secondary, DialogResult = DialogResult.No, AutoSize = true, MinimumSize = new Size(Px(80), 0) };
    f.AcceptButton = go;
    // Without a cancel button, Esc is caught here through KeyPreview, which AsPanel turns on, and
    // gives Cancel, which maps to null.
    f.KeyDown += (s, e) =>
    {
      if (e.KeyCode == Keys.Escape) { f.DialogResult = DialogResult.Cancel; f.Close(); }
    };
    var bar = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
    bar.Controls.AddRange(new Control[] { no, go });
    var col = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Dock = DockStyle.Fill };
    col.Controls.AddRange(new Control[] { label, bar });
    f.Controls.Add(col);
    Wrap(label);
    f.Shown += (s, e) => go.Focus();
    // Closing with the cross also gives Cancel for this modal panel, and so null.
    return f.ShowDialog(Owner) switch
    {
      DialogResult.Yes => true,
      DialogResult.No => false,
      _ => null,
    };
  }

  // Like Ask, with a tick box; the secondary button is disabled while it is ticked.
  public static bool? AskTick(string title, string text, string primary, string secondary, string tickText, out bool ticked)
  {
    using var f = NewForm(title);
    var label = new Label { Text = text, AutoSize = true, MaximumSize = new Size(Px(460), 0),
                            Padding = new Padding(0, 0, 0, 6), UseMnemonic = false };
    var tick = new CheckBox { Text = tickText, AutoSize = true, Margin = new Padding(0, 0, 0, Px(8)) };
    var go = new Button { Text = primary, DialogResult = DialogResult.Yes, AutoSize = true, MinimumSize = new Size(Px(90), 0) };
    var no = new Button { Text = secondary, DialogResult = DialogResult.No, AutoSize = true, MinimumSize = new Size(Px(80), 0) };
    f.AcceptButton = go;
    f.KeyDown += (s, e) =>
    {
      if (e.KeyCode == Keys.Escape) { f.DialogResult = DialogResult.Cancel; f.Close(); }
    };
    // The secondary button starts enabled and is disabled while the box is ticked, so a ticked
    // answer can only be true or null.
    no.Enabled = true;
    tick.CheckedChanged += (s, e) => no.Enabled = !tick.Checked;
    var bar = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
    bar.Controls.AddRange(new Control[] { no, go });
    var col = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Dock = DockStyle.Fill };
    col.Controls.AddRange(new Control[] { label, tick, bar });
    f.Controls.Add(col);
    Wrap(label);
    f.Shown += (s, e) => go.Focus();
    var result = f.ShowDialog(Owner);
    // The tick state is returned whatever button closed the dialog, including Esc.
    ticked = tick.Checked;
    return result switch
    {
      DialogResult.Yes => true,
      DialogResult.No => false,
      _ => null,
    };
  }

  // True for primary; secondary, Esc and close give false.
  public static bool Choice(string title, string text, string primary, string secondary)
  {
    using var f = NewForm(title);
    var label = new Label { Text = text, AutoSize = true, MaximumSize = new Size(Px(460), 0),
                            Padding = new Padding(0, 0, 0, 8) };
    var go = new Button { Text = primary, DialogResult = DialogResult.Yes, AutoSize = true, MinimumSize = new Size(Px(90), 0) };
    var no = new Button { Text = secondary, DialogResult = DialogResult.No, AutoSize = true, MinimumSize = new Size(Px(80), 0) };
    f.AcceptButton = go;
    // Here Esc maps to the secondary button, so it returns false, not null.
    f.CancelButton = no;
    var bar = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
    bar.Controls.AddRange(new Control[] { no, go });
    var col = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Dock = DockStyle.Fill };
    col.Controls.AddRange(new Control[] { label, bar });
    f.Controls.Add(col);
    Wrap(label);
    f.Shown += (s, e) => go.Focus();
    return f.ShowDialog(Owner) == DialogResult.Yes;
  }

  public static bool Num(TextBox t, out double v)
  {
    // A comma is read as a decimal point regardless of culture, so "1,5" gives 1.5; a value with
    // both separators such as "1,000.5" becomes "1.000.5" and fails.
    return double.TryParse(t.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
  }
  /// <summary>
  /// Six significant digits in invariant form: 0.1234567 gives "0.123457" and 1234567 gives
  /// "1.23457e+06".
  /// </summary>
  public static string S(double v) { return v.ToString("g6", CultureInfo.InvariantCulture); }

  // Mono's Label wraps at its MaximumSize when laid out but not in its PreferredSize, so a dialog came
  // out too short for its text: the label gets the size of its wrapped text (once in the form, in its font).
  public static void Wrap(Label l) { l.AutoSize = false; l.Size = l.GetPreferredSize(new Size(l.MaximumSize.Width, 0)); }

  // Scales a 96 DPI pixel value to the current DPI.
  public static int Px(int at96)
  {
    // The scale factor comes from Icons.ScaleDpi; if that is 144, Px(34) gives 51. Any failure
    // returns the unscaled value.
    try { return (int)Math.Round(at96 * Icons.ScaleDpi / 96f); }
    catch { return at96; }
  }

  static void ClearMnemonics(Control c)
  {
    // Only Label and its subclasses are changed; buttons and other controls keep their mnemonics.
    if (c is Label l) l.UseMnemonic = false;
    foreach (Control k in c.Controls) ClearMnemonics(k);
  }

  static void WatchMnemonics(Control c)
  {
    // Every control in the tree gets this handler, so a control added at any depth is cleared and
    // then watched in turn.
    c.ControlAdded += (s, e) => { ClearMnemonics(e.Control); WatchMnemonics(e.Control); };
    foreach (Control k in c.Controls) WatchMnemonics(k);
  }

  /// <summary>
  /// Wraps a raw window handle as IWin32Window so it can be passed as a dialog owner.
  /// </summary>
  sealed class Hwnd : IWin32Window
  {
    public IntPtr Handle { get; init; }
  }

  /// <summary>
  /// Used by AvoidTutor to find the tutor by its window title; the class name is left null.
  /// </summary>
  [DllImport("user32.dll", EntryPoint = "FindWindow", CharSet = CharSet.Unicode)]
  static extern IntPtr FindWindow(string cls, string title);
  [DllImport("user32.dll")]
  static extern bool IsWindowVisible(IntPtr h);
  [DllImport("shell32.dll")]
  static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags,
                                         IntPtr token, out IntPtr path);
  /// <summary>
  /// Sequential layout matching the native rectangle: left, top, right and bottom in screen pixels.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  struct RECT { public int L, T, R, B; }
  [DllImport("user32.dll")]
  static extern bool GetWindowRect(IntPtr h, out RECT r);
  [DllImport("user32.dll")]
  static extern bool RedrawWindow(IntPtr h, IntPtr r, IntPtr rgn, uint flags);

  [DllImport("user32.dll")]
  static extern bool SetForegroundWindow(IntPtr h);
  [DllImport("user32.dll")]
  static extern bool ReleaseCapture();
  /// <summary>
  /// Used by Drag to hand a left-button press on to the window manager.
  /// </summary>
  [DllImport("user32.dll")]
  static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
}
