using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace Calsavel
{
    /// <summary>
    /// An action palette that follows an armed cell picker.
    ///
    /// The picker owns the mouse, so the faces under it must stay clickable. A real
    /// pop-up is a separate window that only opens on a click, which is too late:
    /// that click is what picks. So this is a small borderless window pinned over
    /// the cursor the moment you pick something, ready before you need it. It
    /// never takes focus (WS_EX_NOACTIVATE) so the click behind it still lands,
    /// and it must never appear while the cursor is anywhere else.
    /// </summary>
    public sealed class FaceBar : Form
    {
        /// <summary>The buttons, in order, each with what it does and the hint a tooltip shows.</summary>
        private static readonly (string act, string label, string hint)[] Items =
        {
            ("Inlet",   "Inlet\u2026",  "Opens the editor with Inlet set: type the velocity or flow rate"),
            ("Outlet",  "Outlet\u2026", "Opens the editor with Outlet set: type the pressure"),
            ("Wall",    "Wall",         "A real wall: the fluid sticks to it (no-slip). Applied at once"),
            ("Slip",    "Slip",         "Wall (slip) / symmetry: the fluid slides along it. Applied at once"),
            ("Open",    "Far field",    "Open (far field): the undisturbed flow around the part. Applied at once"),
            ("Ground",  "Ground",       "The ground under an outdoor part. Applied at once"),
            ("Heat",    "Heat\u2026",   "What happens to heat at this face: insulated, still room air, a breeze or fan, liquid cooled, held at a temperature, heated with power"),
            ("Edit",    "Edit\u2026",   "Opens the boundary editor for these faces (all settings)"),
        };

        /// <summary>
        /// Receives the act name of the pressed button from Items, after the bar has hidden itself.
        /// </summary>
        private readonly Action<string> act;
        /// <summary>
        /// Polled on every tick; when it turns false the bar closes and dismissed runs.
        /// </summary>
        private readonly Func<bool> stillOn;
        /// <summary>
        /// Polled when a new click lands outside the bar; a click on a face keeps the bar open.
        /// </summary>
        private readonly Func<bool> overFace;
        /// <summary>
        /// Runs only when Watch closes the bar, not after a button press or a direct Dismiss call.
        /// </summary>
        private readonly Action dismissed;
        private readonly Label swatch = new Label
        {
            AutoSize = true,
            Text = "\u25a0",
            Font = new Font("Segoe UI", 11F),
            Padding = new Padding(2, 2, 0, 0),
        };
        private readonly Label what = new Label
        {
            AutoSize = true,
            Padding = new Padding(0, 5, 6, 0),
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
        };
        /// <summary>
        /// The bar never becomes active, so it learns of Escape and outside clicks by polling every
        /// 80 ms.
        /// </summary>
        private readonly Timer watch = new Timer { Interval = 80 };
        // One press must not act twice: keep the state from the tick before.
        private bool mouseWasDown;
        /// <summary>
        /// Start of a 2 second grace period in which the foreground window is not checked.
        /// </summary>
        private DateTime shownAt;

        /// <summary>
        /// The high bit (0x8000) of the result means the key is down at the moment of the call.
        /// </summary>
        [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);
        [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();

        public FaceBar(Action<string> act, Func<bool> stillOn, Func<bool> overFace, Action dismissed)
        {
            this.act = act;
            this.stillOn = stillOn;
            this.overFace = overFace;
            this.dismissed = dismissed;
            Text = "Calsavel face bar";
            FormBorderStyle = FormBorderStyle.None;     // no title, no sizing grips
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = Color.FromArgb(43, 49, 59);
            Font = new Font("Segoe UI", 9F);
            Padding = new Padding(4);

            var row = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                BackColor = BackColor,
                Margin = new Padding(0),
                Padding = new Padding(0),
            };
            what.ForeColor = Color.White;
            row.Controls.Add(swatch);
            row.Controls.Add(what);

            var tips = new ToolTip();
            foreach (var (actName, label, hint) in Items)
            {
                var b = new Button
                {
                    Text = label,
                    AutoSize = true,
                    FlatStyle = FlatStyle.Flat,
                    ForeColor = Color.White,
                    BackColor = Color.FromArgb(58, 66, 79),
                    Margin = new Padding(2, 0, 0, 0),
                    Cursor = Cursors.Hand,
                };
                b.FlatAppearance.BorderColor = Color.FromArgb(85, 96, 112);
                b.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, 96, 176);
                b.Click += (s, e) =>
                {
                    // Hidden before the action runs; the next tick sees the bar hidden and stops
                    // the timer.
                    Hide();
                    act(actName);
                };
                tips.SetToolTip(b, hint);
                row.Controls.Add(b);
                if (actName == "Heat")
                {
                    // Kept so ShowFor can show or hide the Heat button on each call.
                    heatBtn = b;
                    b.BackColor = Color.FromArgb(122, 62, 18);      // amber: heat
                    b.FlatAppearance.BorderColor = Color.FromArgb(224, 138, 60);
                }
            }
            Controls.Add(row);

            watch.Tick += (s, e) => Watch();
        }

        private Button? heatBtn;

        // Clicking a button must not steal focus from the application.
        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= 0x00000080     // WS_EX_TOOLWINDOW: not for alt-tab
                            | 0x08000000;    // WS_EX_NOACTIVATE: never takes focus
                return cp;
            }
        }

        /// <summary>Shows the bar just above the cursor, with what the selection reads as.</summary>
        public void ShowFor(string text, Color colour, Point cursor, bool heat = false)
        {
            what.Text = text;
            swatch.ForeColor = colour;
            if (heatBtn != null) heatBtn.Visible = heat;    // only where heat is kept
            // Size and place it before it appears, so it never shows in the wrong
            // place first: above the cursor, or below it if there is no room, and
            // always on the monitor the cursor is on.
            if (IsHandleCreated == false) _ = Handle;
            PerformLayout();
            var bounds = Screen.FromPoint(cursor).WorkingArea;
            // The gap is 22 px above the cursor: with the cursor at Y 500 and a height of 40, the
            // top lands at 438.
            int y = cursor.Y - Height - 22;
            // Below the cursor instead, but kept 4 px above the bottom of the working area.
            if (y < bounds.Top + 4) y = Math.Min(cursor.Y + 22, bounds.Bottom - Height - 4);
            // Centred on the cursor and clamped 4 px inside the working area. With Left 0, a width
            // of 600 and the cursor at X 100, X becomes 4 rather than -200.
            Location = new Point(
                Math.Max(bounds.Left + 4, Math.Min(cursor.X - Width / 2, bounds.Right - Width - 4)),
                y);
            // A bar that is already visible is only relabelled and moved.
            if (!Visible) Show(Ui.Owner);
            // The button may still be held from the picking click, so only a later press counts as
            // a click away.
            mouseWasDown = true;                    // the click that picked is over
            shownAt = DateTime.Now;
            watch.Start();
        }

        public void Dismiss()
        {
            // Stopped before hiding, so no tick runs on a hidden bar.
            watch.Stop();
            if (Visible) Hide();
        }

        private void Watch()
        {
            try
            {
                // A button press hides the bar without stopping the timer, so the timer is stopped
                // here.
                if (!Visible) { watch.Stop(); return; }
                bool escape = (GetAsyncKeyState(0x1B) & 0x8000) != 0;
                bool down = (GetAsyncKeyState(0x01) & 0x8000) != 0;      // left button
                bool inside = Bounds.Contains(Cursor.Position);
                // A new click elsewhere that is neither on the bar nor on a face: done here.
                bool clickAway = down && !mouseWasDown && !inside && !overFace();
                mouseWasDown = down;
                // Escape, a click away, the picker being switched off, or another
                // application coming to the front means this is finished.
                IntPtr fg = GetForegroundWindow();
                // With no owner the foreground is never checked. For 2 s after showing, a
                // foreground change does not close the bar.
                bool inventorFront = Ui.Owner == null || fg == Ui.Owner.Handle
                    || fg == Handle || (DateTime.Now - shownAt).TotalSeconds < 2;
                if (escape || clickAway || !stillOn() || !inventorFront)
                {
                    Dismiss();
                    dismissed();
                }
            }
            catch { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) watch.Dispose();
            base.Dispose(disposing);
        }
    }
}
