/*
 * Shows the progress and outcome of one simulation or meshing run, either in an Inventor dockable
 * pane (when UseDock is set and the pane can be added) or in a plain sizable tool window; Build
 * creates all the controls on the first Show. The owner pushes RunState snapshots into Update,
 * which keeps the latest one in last. From it Update sets the stage ladder, the progress bar, the
 * wait, pause and verdict boxes, the results table read from results/summary.json, the chart, and
 * which buttons show. Update does nothing until Show has built the controls. Buttons act through
 * delegate fields the owner sets, or by writing marker files such as stop, cancel, continue and
 * converged into the run folder and then re-reading it with RunState.Read. The nested Stages and
 * Chart panels draw the stage ladder and the residual and goal plot from the values Update hands
 * them.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Calsavel
{
    // The run window: a dockable pane (falling back to a plain window), built in code.
    public sealed class RunWindow
    {
        private readonly Inventor.Application app;
        private readonly string clientId;
        /// <summary>
        /// The two possible containers for ui: dw is the docked pane, host is the fallback form.
        /// Visible checks both, and Close clears both so the next Show starts over.
        /// </summary>
        private Inventor.DockableWindow dw;
        private Form host;

        /// <summary>
        /// The one control tree shown in either container; Show calls Build again whenever this is
        /// null or disposed.
        /// </summary>
        private UserControl ui;
        private CheckBox allRes;
        private Label title, line, detail, wait;
        private ProgressBar bar;
        private Chart chart;
        private Button stopBtn, resultsBtn, folderBtn, backBtn, contBtn;
        private Stages stages;
        private Panel pauseBox;
        private Label pauseText;
        /// <summary>
        /// The latest snapshot passed to Update. Build's own Update(new RunState()) sets it to an
        /// empty state, and the button handlers read the run folder from it.
        /// </summary>
        private RunState last;
        /// <summary>
        /// Hooks the owner sets. Most handlers call them with ?. so an unset hook makes that button
        /// do nothing; Back instead falls back to Hide.
        /// </summary>
        public Action OpenResults, Back;
        public Action OpenResultsNow;
        public Action<string> SwitchToTransient;
        public Action OpenRun;
        public Action<string> CancelMeshing;
        public Func<bool> AnyLive;
        /// <summary>
        /// Set by the owner; read only in Update, which shows changedLine while a run is live and
        /// this is true.
        /// </summary>
        public bool PartChanged;
        private Button closeBtn;
        private Label changedLine;
        private LinkLabel supportLink;
        public Action<string> SaveAndPost, RunLonger, InspectMesh;
        /// <summary>
        /// Returns true when the run's files were removed; only then does the discard button clear
        /// the window and hide it.
        /// </summary>
        public Func<string, bool> Discard;
        /// <summary>
        /// Takes the run folder and returns a note that goes under the mesh line, or null when
        /// there is nothing to add.
        /// </summary>
        public Func<string, string> ShowMeshOnPart;
        public Action HideMeshOnPart;
        public Func<bool> MeshShown;
        private Button saveBtn, discardBtn, longerBtn, vUnsteadyDone, inspectBtn;
        private Label convLabel;
        private Button goodBtn, showMeshBtn, runBtn2;
        private Panel verdictBox;
        private Label verdictText;
        private Button vGood, vUnsteady, vStop, vKeep;
        /// <summary>
        /// dismissedFor is the folder whose verdict box the user closed with Keep going; the box
        /// stays hidden for that folder only. autoOpenFor is set by StopAndShow and cleared by
        /// Update once that run has a summary, after it calls OpenResultsNow a single time.
        /// </summary>
        private string dismissedFor, autoOpenFor;
        private PictureBox meshPic;
        private Label meshText;
        private Panel legendBox;
        private Panel legendBar;     // the ramp itself
        private ComboBox colourBy;   // what the colours mean
        private Label legendTitle;
        private Label legendLo, legendHi;
        /// <summary>
        /// Kept so Fit can ask the table for its preferred height.
        /// </summary>
        private TableLayoutPanel grid;
        // The run's own results folder, as job.json names it.
        private static string RunFolderOf(RunState r)
        {
            // A null r, a missing job.json or unreadable JSON all land in the catch and give null;
            // folderBtn then stays disabled and its click opens nothing.
            try
            {
                using (var j = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(r.Folder, "job.json"))))
                {
                    // Only a string-valued run_folder counts; a missing key or a value of any
                    // other kind gives null.
                    return j.RootElement.TryGetProperty("run_folder", out var e)
                        && e.ValueKind == System.Text.Json.JsonValueKind.String ? e.GetString() : null;
                }
            }
            catch { return null; }
        }
        private readonly ToolTip tips = new ToolTip();
        private readonly ToolTip legendTip = new ToolTip();   // the two ends' words
        /// <summary>
        /// Ticks every 500 ms only while Update sees a wait reason; each tick flips the current
        /// stage circle between filled and outlined.
        /// </summary>
        private readonly System.Windows.Forms.Timer blink = new System.Windows.Forms.Timer { Interval = 500 };
        /// <summary>
        /// Holds the line without any show-mesh note, so the note can be added and removed without
        /// losing the cell count.
        /// </summary>
        private string meshTextBase = "";   // the cell/quality line; the show-mesh note goes under it
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr h, uint cmd);
        /// <summary>
        /// The blink phase shared by the timer tick and Stages.Blink.
        /// </summary>
        private bool blinkOn;

        /// <summary>
        /// Only stores its arguments; no control exists until Show calls Build.
        /// </summary>
        public RunWindow(Inventor.Application app, string clientId)
        { this.app = app; this.clientId = clientId; }

        /// <summary>
        /// True when either container is on screen, so it works whether the pane docked or the
        /// plain window was used.
        /// </summary>
        public bool Visible => (dw != null && dw.Visible) || (host != null && host.Visible);
        /// <summary>
        /// Draws the plain window into a bitmap at path and returns its size, whether it has an
        /// owner (checked through WinForms and through the native owner query), whether it is
        /// topmost, and whether it shows in the taskbar. A docked-only window has no host, so the
        /// result is "no window".
        /// </summary>
        public string Snap(string path)
        {
            if (host == null) return "no window";
            using (var b = new Bitmap(host.Width, host.Height))
            {
                host.DrawToBitmap(b, new Rectangle(0, 0, host.Width, host.Height));
                b.Save(path);
                return $"{host.Width}x{host.Height} owner={host.Owner != null || GetWindow(host.Handle, 4) != IntPtr.Zero} topmost={host.TopMost} taskbar={host.ShowInTaskbar}";
            }
        }

        /// <summary>
        /// Static, so it applies to every instance; it is read on each Show, so a change takes
        /// effect at the next Show that has no pane yet.
        /// </summary>
        public static bool UseDock;
        public bool Docked => dw != null;
        /// <summary>
        /// The order matters: stale handles are dropped first, then the controls are rebuilt if
        /// needed, and only then is a container chosen, so a rebuilt ui is never parented into a
        /// disposed host.
        /// </summary>
        public void Show()
        {
            // A host the user closed (X) is disposed: rebuild over it.
            if (host != null && host.IsDisposed) host = null;
            // A disposed ui rebuilds.
            if (ui == null || ui.IsDisposed) { ui = null; Build(); }
            if (UseDock)
            {
                try
                {
                    // The pane is added once per RunWindow and reused. ui.Handle forces the
                    // control's window handle to be created so Inventor can reparent it as the
                    // pane's child.
                    if (dw == null)
                    {
                        dw = app.UserInterfaceManager.DockableWindows.Add(clientId,
                            "Calsavel.RunStatus", "CalsavelCFD: run status");
                        dw.AddChild(ui.Handle.ToInt64());
                        // Blocks docking at the top and bottom of the Inventor window. A failed
                        // minimum size is ignored so the pane still shows.
                        dw.DisabledDockingStates = Inventor.DockingStateEnum.kDockTop | Inventor.DockingStateEnum.kDockBottom;
                        try { dw.SetMinimumSize(260, 300); } catch { }
                    }
                    dw.Visible = true;
                    return;
                }
                catch { dw = null; }   // a failed Add falls back to the plain window
            }
            // The plain form is created once and reused until it is disposed; its FormClosing
            // handler turns most closes into a hide.
            if (host == null || host.IsDisposed)
            {
                host = new Form
                {
                    Text = "CalsavelCFD: run status",
                    FormBorderStyle = FormBorderStyle.SizableToolWindow,
                    ShowInTaskbar = false, Size = new Size(Ui.Px(572), Ui.Px(564)),
                    MinimumSize = new Size(Ui.Px(420), Ui.Px(260)),
                    StartPosition = FormStartPosition.CenterScreen,
                    Font = new System.Drawing.Font("Segoe UI", 9f)
                };
                // Sizes are already scaled through Ui.Px, so automatic scaling is off to avoid
                // scaling them a second time.
                host.AutoScaleMode = AutoScaleMode.None;
                host.ControlBox = true;
                // KeyPreview lets Escape reach the form before the focused control, so Escape goes
                // through the same TryClose rules as the X button.
                host.KeyPreview = true;
                host.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.Handled = true; TryClose(); } };
                ui.Dock = DockStyle.Fill;
                host.Controls.Add(ui);
                host.FormClosing += (s, e) =>
                {
                    // Application exit, Windows shutdown, Task Manager and the owner closing
                    // really close the form; only the blink timer is stopped.
                    if (e.CloseReason == CloseReason.ApplicationExitCall
                        || e.CloseReason == CloseReason.WindowsShutDown
                        || e.CloseReason == CloseReason.TaskManagerClosing
                        || e.CloseReason == CloseReason.FormOwnerClosing)
                    { blink.Stop(); return; }
                    // Every other close is cancelled. The X button defers to TryClose through
                    // BeginInvoke, so its confirm dialog runs after the event returns; any other
                    // reason just hides the form.
                    e.Cancel = true;
                    if (e.CloseReason == CloseReason.UserClosing)
                        // The close decision runs after, not inside, this event.
                        host.BeginInvoke(new Action(TryClose));
                    else
                    {
                        Ui.FrontInventor();
                        host.Hide();
                    }
                };
            }
            // The form is shown at opacity 0 and raised to 1 in a posted call after layout, so the
            // user sees one finished paint. Fit only resizes while the opacity is below 1, so the
            // height is set during this gap.
            if (!host.Visible)
            {
                // Build over an invisible host, then show in one paint.
                host.Opacity = 0;
                // Shown with Ui.Owner as its owner, then moved by Ui.KeepOnScreen so it lies on a
                // visible screen.
                host.Show(Ui.Owner);
                Ui.KeepOnScreen(host);
                host.BeginInvoke(new Action(() =>
                {
                    try { host.PerformLayout(); host.Update(); host.Opacity = 1; } catch { }
                }));
            }
            else host.Activate();
        }

        // ESC or close: a finished simulation closes outright; a live one asks first
        // (stop or cancel is a choice, never a side effect).
        private void TryClose()
        {
            // Only a live run needs a choice; with no snapshot or a finished run the window simply
            // hides.
            var r = last;
            if (r != null && r.Live)
            {
                bool mesh = r.IsMesh;
                // Example: a non-mesh run with status "queued" asks "Cancel this queued
                // simulation?" with a "Cancel run" button. A running run whose phase is meshing or
                // not yet known warns that there will be no result.
                string asking = mesh ? "Cancel meshing? The mesh job stops and is discarded; the Mesh step opens again with its settings."
                    : r.Status == "queued" ? "Cancel this queued simulation?"
                    : "Stop this simulation? " + (r.Phase == "meshing" || r.Phase == null
                        ? "The mesh is not finished yet, so there will be no result."
                        : "The result so far is kept.");
                if (!Ui.Confirm(mesh ? "cancel meshing" : "stop simulation", asking,
                    mesh ? "Cancel meshing" : r.Status == "queued" ? "Cancel run" : "Stop run",
                    mesh ? "Keep meshing" : "Keep running", ui?.FindForm())) return;
                // Meshing is cancelled through the owner's hook, with no marker file and no
                // re-read here.
                if (mesh) { CancelMeshing?.Invoke(r.Folder); return; }
                // A running run gets a "stop" marker; any other live status, such as queued, gets
                // a "cancel" marker. A failed write is ignored and the state is re-read anyway.
                try { Disk.WriteAllText(Path.Combine(r.Folder, r.Status == "running" ? "stop" : "cancel"),
                        $"requested by {Environment.MachineName} at {DateTime.UtcNow:u}\n"); } catch { }
                Update(RunState.Read(r.Folder));
                return;
            }
            Hide();
        }

        // Hide, never Close, on the live window: it keeps the run's state.
        public void Hide()
        {
            // Calls Ui.FrontInventor, then hides whichever container exists, each in its own try
            // so a failure with one does not skip the other.
            Ui.FrontInventor();
            try { host?.Hide(); } catch { }
            try { if (dw != null) dw.Visible = false; } catch { }
        }

        // Really closed: the docked pane is deleted with the window.
        public void Close()
        {
            // Unlike Hide, this deletes the pane and disposes the form, then clears all three
            // references so the next Show rebuilds everything.
            try { blink.Stop(); } catch { }
            try { dw?.Delete(); } catch { }
            try { host?.Dispose(); } catch { }
            dw = null; host = null; ui = null;
        }

        private void Build()
        {
            // Creates every control and wires its handler. The controls are then added to the grid
            // in their top-to-bottom order, and the method ends with an Update on an empty state
            // to set the initial visibility.
            ui = new UserControl { Font = new System.Drawing.Font("Segoe UI", 9f), BackColor = SystemColors.Window, Padding = new Padding(10) };
            Ui.NoMnemonics(ui);
            // One full-width column; AutoScroll lets the content scroll when the window is shorter
            // than it.
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoSize = false, AutoScroll = true };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The wrap width for every auto-sized label, scaled with Ui.Px.
            int w = Ui.Px(520);
            title = new Label { AutoSize = true, Font = new System.Drawing.Font("Segoe UI", 10.5f, FontStyle.Bold), MaximumSize = new Size(w, 0) };
            line = new Label { AutoSize = true, MaximumSize = new Size(w, 0) };
            stages = new Stages { Height = Ui.Px(26), Dock = DockStyle.Top };
            wait = new Label { AutoSize = true, MaximumSize = new Size(w, 0), ForeColor = System.Drawing.Color.FromArgb(176, 96, 0) };
            // A 0–1000 range gives Update a resolution of a tenth of a percent when it maps
            // RunState.Overall onto the bar.
            bar = new ProgressBar { Height = Ui.Px(16), Dock = DockStyle.Top, Minimum = 0, Maximum = 1000, MarqueeAnimationSpeed = 40 };
            pauseText = new Label { AutoSize = true, MaximumSize = new Size(w - Ui.Px(16), 0), ForeColor = System.Drawing.Color.FromArgb(122, 69, 0) };
            contBtn = new Button { AutoSize = true, Text = "Continue meshing" };
            // Writes a "continue" marker into the run folder and disables the button; Update
            // enables it again once the run is no longer paused. Any failure leaves the button
            // enabled.
            contBtn.Click += (s, e) => { try { Disk.WriteAllText(Path.Combine(last.Folder, "continue"), $"requested by {Environment.MachineName} at {DateTime.UtcNow:u}\n"); contBtn.Enabled = false; } catch { } };
            var pauseButtons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            pauseButtons.Controls.AddRange(new Control[] { contBtn });
            var pauseLayout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
            pauseLayout.Controls.Add(pauseText); pauseLayout.Controls.Add(pauseButtons);
            pauseBox = new Panel { AutoSize = true, Dock = DockStyle.Top, BackColor = System.Drawing.Color.FromArgb(255, 244, 214),
                Padding = new Padding(8), Visible = false };
            pauseBox.Controls.Add(pauseLayout);
            // Stages draws the outline instead of the filled circle only when both Waiting and
            // Blink are true, so this toggle has no effect outside a wait.
            blink.Tick += (s, e) => { blinkOn = !blinkOn; stages.Blink = blinkOn; stages.Invalidate(); };
            detail = new Label { AutoSize = true, ForeColor = System.Drawing.Color.DimGray, MaximumSize = new Size(w, 0) };
            chart = new Chart { Height = Ui.Px(230), Dock = DockStyle.Top };
            allRes = new CheckBox { Text = "Show all residuals", AutoSize = true, ForeColor = System.Drawing.Color.DimGray };
            // The chart keeps its own ShowAll flag and must be repainted to add or drop the extra
            // residual lines and their legend row.
            allRes.CheckedChanged += (s, e) => { chart.ShowAll = allRes.Checked; chart.Invalidate(); };
            stopBtn = new Button { AutoSize = true, Text = "Stop" };
            resultsBtn = new Button { AutoSize = true, Text = "Open results" };
            folderBtn = new Button { AutoSize = true, Text = "Results folder" };
            supportLink = new LinkLabel { Text = "For support: make a support bundle (a zip in Downloads)",
                AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
            // Builds a support bundle for the current run's folder, or for null when no run has
            // been shown, and selects the zip in Explorer. Any failure is ignored.
            supportLink.LinkClicked += (s, e) =>
            {
                try
                {
                    string z = EngineInfo.SupportBundle(last?.Folder);
                    Process.Start("explorer.exe", "/select,\"" + z + "\"");
                }
                catch { /* no file manager in this session */ }
            };
            backBtn = new Button { AutoSize = true, Text = "Back to the study set-up" };
            // Falls back to Hide when no Back hook is set.
            backBtn.Click += (s, e) => { if (Back != null) Back(); else Hide(); };
            // Does nothing without a live run. Meshing is cancelled through the owner's hook; a
            // solver run goes through RunState.RequestStopOrCancel, and the folder is re-read only
            // when that returns true.
            stopBtn.Click += (s, e) =>
            {
                if (last == null || !last.Live) return;
                if (last.IsMesh) { CancelMeshing?.Invoke(last.Folder); return; }
                if (RunState.RequestStopOrCancel(last, ui.FindForm()))
                    Update(RunState.Read(last.Folder));
            };
            closeBtn = new Button { AutoSize = true, Text = "Close" };
            closeBtn.Click += (s, e) => Hide();
            changedLine = new Label { AutoSize = true, MaximumSize = new Size(w, 0),
                ForeColor = Ui.Amber, Visible = false, Text =
                "The part changed after this job started: its result will belong to the old part (Undo brings it back)." };
            goodBtn = new Button { AutoSize = true, Text = "Converged enough: stop and show results" };
            // Goes through StopAndShow, which asks first when the result has not settled.
            goodBtn.Click += (s, e) => StopAndShow();
            showMeshBtn = new Button { AutoSize = true, Text = "Show mesh on part" };
            // Acts as a toggle. When the mesh is already shown it is hidden and the note removed;
            // otherwise the returned note is added, and the label follows MeshShown after the
            // call, so a show that did not take keeps the "Show" label.
            showMeshBtn.Click += (s, e) =>
            {
                if (MeshShown?.Invoke() == true)
                {
                    HideMeshOnPart?.Invoke();
                    showMeshBtn.Text = "Show mesh on part";
                    meshText.Text = meshTextBase;
                    return;
                }
                string note = ShowMeshOnPart?.Invoke(last?.Folder);
                if (note != null) { meshText.Text = meshTextBase + "\n" + note; meshText.Visible = true; }
                showMeshBtn.Text = MeshShown?.Invoke() == true ? "Hide mesh on part" : "Show mesh on part";
                Fit();
            };
            inspectBtn = new Button { AutoSize = true, Text = "The mesh in 3D…" };
            inspectBtn.Click += (s, e) => InspectMesh?.Invoke(last?.Folder);
            saveBtn = new Button { AutoSize = true, Text = "Save results and continue to post-processing",
                Font = new System.Drawing.Font("Segoe UI", 9f, FontStyle.Bold) };
            // The folder is taken from last before Hide, so SaveAndPost receives it whatever Hide
            // leads to.
            saveBtn.Click += (s, e) =>
            {
                string f = last?.Folder; Hide(); SaveAndPost?.Invoke(f);
            };
            discardBtn = new Button { AutoSize = true, Text = "Discard results" };
            // After a confirm, Discard runs only on the current folder. When it succeeds, an empty
            // RunState resets the window to "No simulation yet" before hiding it.
            discardBtn.Click += (s, e) =>
            {
                if (!Ui.Confirm("discard results",
                    "Discard these results? Are you sure?\n\nThe run's files are deleted. The study set-up and the mesh stay.",
                    "Yes", "No", ui.FindForm())) return;
                if (Discard?.Invoke(last?.Folder) == true) { Update(new RunState()); Hide(); }
            };
            longerBtn = new Button { AutoSize = true, Text = "Run longer (continues from this result)" };
            longerBtn.Click += (s, e) => { var f = last?.Folder; RunLonger?.Invoke(f); };
            convLabel = new Label { AutoSize = true, MaximumSize = new Size(w, 0), Padding = new Padding(0, 2, 0, 4), Visible = false };
            vUnsteadyDone = new Button { AutoSize = true, Text = "Continue as transient…", Visible = false };
            // Offered on a finished run, so no stop marker is written, unlike vUnsteady, which
            // first stops a live run.
            vUnsteadyDone.Click += (s, e) =>
            {
                if (Ui.Confirm("continue as transient", "Start a transient run from this result (same mesh, its flow as the start)? A transient run takes typically 5–20× as long; the run window shows its estimate.",
                    "Start transient", "Not now", ui.FindForm())) SwitchToTransient?.Invoke(last.Folder);
            };
            runBtn2 = new Button { AutoSize = true, Text = "Next: Run ›", Font = new System.Drawing.Font("Segoe UI", 9f, FontStyle.Bold) };
            // Hides the window before OpenRun so the run set-up is not opened behind it.
            runBtn2.Click += (s, e) => { Hide(); OpenRun?.Invoke(); };
            meshPic = new PictureBox { Height = Ui.Px(170), Dock = DockStyle.Top, SizeMode = PictureBoxSizeMode.Zoom,
                BorderStyle = BorderStyle.FixedSingle, Visible = false, Cursor = Cursors.Hand };
            // A click on the picture goes through showMeshBtn, so both share one toggle state.
            meshPic.Click += (s, e) => showMeshBtn.PerformClick();   // toggles the display: same state change
            meshText = new Label { AutoSize = true, MaximumSize = new Size(w, 0), Visible = false };
            // The legend for the colours on the cut: a field to colour by, the ramp,
            // and the values at both ends (MeshView.Legend).
            legendTitle = new Label { AutoSize = true, Text = "Colours on the cut through the cells:", Padding = new Padding(0, 4, 4, 0) };
            // The list items follow MeshView.Fields in order, so SelectedIndex is used directly as
            // an index into that array.
            colourBy = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(150) };
            foreach (var ft in MeshView.Fields) colourBy.Items.Add(ft.Label);
            // Selects the field that MeshView.ColourBy currently names. If none matches, FindIndex
            // gives -1 and Math.Max turns it into the first field.
            colourBy.SelectedIndex = Math.Max(0, Array.FindIndex(MeshView.Fields, x => x.Field == MeshView.ColourBy));
            legendBar = new Panel { Height = Ui.Px(12), Width = Ui.Px(220), Margin = new Padding(0, 4, 0, 0) };
            // Draws one vertical line per pixel column, coloured at position i/(width−1) along the
            // ramp. Example: at 220 px, column 110 gets 110/219 ≈ 0.502. Math.Max(1, …) keeps a 1
            // px bar from dividing by zero.
            legendBar.Paint += (s, e) =>
            {
                string field = MeshView.Fields[Math.Max(0, colourBy.SelectedIndex)].Field;
                for (int x = legendBar.Width, i = 0; i < x; i++)
                    using (var pen = new System.Drawing.Pen(MeshView.LegendColour(field, i / (double)Math.Max(1, x - 1))))
                        e.Graphics.DrawLine(pen, i, 0, i, legendBar.Height);
            };
            legendLo = new Label { AutoSize = true, ForeColor = System.Drawing.Color.DimGray };
            legendHi = new Label { AutoSize = true, ForeColor = System.Drawing.Color.DimGray };
            var ends = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            ends.Controls.AddRange(new Control[] { legendLo, legendBar, legendHi });
            var head = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            head.Controls.AddRange(new Control[] { legendTitle, colourBy });
            var legendLayout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
            legendLayout.Controls.Add(head);
            legendLayout.Controls.Add(ends);
            legendBox = new Panel { AutoSize = true, Dock = DockStyle.Top, Visible = false, Padding = new Padding(0, 2, 0, 4) };
            legendBox.Controls.Add(legendLayout);
            // Sets the shared MeshView.ColourBy. If the mesh is already on the part, it is shown
            // again so the part uses the new field and the note under the mesh line is refreshed;
            // then the legend's end values follow.
            colourBy.SelectedIndexChanged += (s, e) =>
            {
                MeshView.ColourBy = MeshView.Fields[Math.Max(0, colourBy.SelectedIndex)].Field;
                if (MeshShown?.Invoke() == true)
                {
                    string note = ShowMeshOnPart?.Invoke(last?.Folder);
                    if (note != null) meshText.Text = meshTextBase + "\n" + note;
                }
                UpdateLegend();
                Fit();
            };
            verdictText = new Label { AutoSize = true, MaximumSize = new Size(w - Ui.Px(16), 0) };
            vGood = new Button { AutoSize = true, Text = "Converged enough: show results" };
            vGood.Click += (s, e) => StopAndShow();
            vUnsteady = new Button { AutoSize = true, Text = "Switch to unsteady flow…" };
            // After a confirm, writes a "stop" marker whose text is "switch to transient", then
            // hands the same folder to SwitchToTransient.
            vUnsteady.Click += (s, e) =>
            {
                if (Ui.Confirm("switch to unsteady flow", "Stop this run and start a transient run from its current flow? A transient run takes typically 5–20× as long; the run window shows its estimate.", "Switch", "Keep this run", ui.FindForm()))
                {
                    string f = last.Folder;
                    Disk.WriteAllText(Path.Combine(f, "stop"), "switch to transient\n");
                    SwitchToTransient?.Invoke(f);
                }
            };
            vStop = new Button { AutoSize = true, Text = "Stop run" };
            // Forwards to stopBtn, so the verdict box's Stop follows the same mesh, stop and
            // cancel rules.
            vStop.Click += (s, e) => stopBtn.PerformClick();
            vKeep = new Button { AutoSize = true, Text = "Keep going" };
            // Remembers the folder so later polls of the same run keep the box hidden; a different
            // run shows its verdict again.
            vKeep.Click += (s, e) => { dismissedFor = last?.Folder; verdictBox.Visible = false; Fit(); };
            // The buttons wrap within the box's inner width, which is w less the box padding.
            var vButtons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, MaximumSize = new Size(w - Ui.Px(16), 0) };
            vButtons.Controls.AddRange(new Control[] { vGood, vUnsteady, vStop, vKeep });
            // Its own table: the text above, the buttons below.
            var verdictLayout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
            verdictLayout.Controls.Add(verdictText); verdictLayout.Controls.Add(vButtons);
            verdictBox = new Panel { AutoSize = true, Dock = DockStyle.Top, BackColor = System.Drawing.Color.FromArgb(232, 241, 251),
                Padding = new Padding(8), Visible = false };
            verdictBox.Controls.Add(verdictLayout);
            resultsBtn.Click += (s, e) => OpenResults?.Invoke();
            // Opens the folder named in job.json rather than the job folder; Directory.Exists("")
            // is false, so a null folder opens nothing.
            folderBtn.Click += (s, e) => { var f = RunFolderOf(last); if (Directory.Exists(f ?? "")) Process.Start("explorer.exe", "\"" + f + "\""); };
            // Docked to the bottom and wrapping; the AddRange order is the left-to-right order of
            // the buttons.
            var tail = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Bottom, FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true, Padding = new Padding(0, Ui.Px(6), 0, 0) };
            tail.Controls.AddRange(new Control[] { discardBtn, longerBtn, vUnsteadyDone, goodBtn, stopBtn,
                showMeshBtn, inspectBtn, closeBtn, saveBtn, runBtn2 });
            // Secondary buttons; saving and Next stay the solid actions.
            foreach (var b0 in new Button[] { discardBtn, longerBtn, vUnsteadyDone, goodBtn, stopBtn,
                showMeshBtn, inspectBtn, closeBtn })
                Card.AsSecondary(b0);
            Card.AsPrimary(saveBtn);
            Card.AsPrimary(runBtn2);
            // Replaces the label given at construction; this is the text the button shows.
            saveBtn.Text = "Save and continue to post-processing ›";
            foreach (Control b0 in tail.Controls) b0.Margin = new Padding(0, 0, Ui.Px(6), Ui.Px(4));
            resTable = new Card.Table(110, 0, 0)
            { Visible = false, Margin = new Padding(0, Ui.Px(4), 0, Ui.Px(6)), Dock = DockStyle.Top };
            // This order is the top-to-bottom order of the window, because the grid has a single
            // column.
            foreach (Control c in new Control[] { title, line, stages, wait, bar, changedLine, pauseBox, verdictBox, resTable, convLabel,
                detail, supportLink, chart, allRes, meshText, legendBox })
                grid.Controls.Add(c);
            this.grid = grid;
            ui.Controls.Add(tail);
            ui.Controls.Add(grid);
            // WinForms docks controls from the back of the z-order to the front. Bringing the Fill
            // grid to the front makes it take only the space left above the bottom button row.
            grid.BringToFront();   // docked fill behind the bottom-docked button row
            // Sets the initial visibility of every control from an empty snapshot, so nothing
            // run-specific shows before the first real Update.
            Update(new RunState());
        }

        private Card.Table resTable;
        /// <summary>
        /// The folder plus status that the table was last built for. Example: folder C:\runs\A with
        /// status "done" gives "C:\runs\Adone"; a change in status rebuilds the table.
        /// </summary>
        private string resFor;

        // The "Results in brief" table.
        private void ResultTable(RunState r, bool hasResult)
        {
            // Hidden with no result or for a mesh job. Clearing resFor makes the next result build
            // the table afresh.
            if (!hasResult || r.IsMesh) { resTable.Visible = false; resFor = null; return; }
            if (r.Transient) { TransientTable(r); return; }
            // The summary is read only when the key changes; a repeated poll of the same result
            // just keeps the rows already built.
            if (resFor == r.Folder + r.Status) { resTable.Visible = true; return; }   // rebuild once per result
            resFor = r.Folder + r.Status;
            resTable.SuspendLayout();
            resTable.Controls.Clear(); resTable.RowStyles.Clear();
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(
                    ReadSharedText(Path.Combine(r.Folder, "results", "summary.json")));
                var root = doc.RootElement;
                // A missing object becomes a default JsonElement whose ValueKind is Undefined, so
                // the lookups below return null instead of throwing.
                var conv = root.TryGetProperty("convergence", out var x) && x.ValueKind == System.Text.Json.JsonValueKind.Object ? x : default;
                var prec = conv.ValueKind == System.Text.Json.JsonValueKind.Object && conv.TryGetProperty("precision", out var pr0) && pr0.ValueKind == System.Text.Json.JsonValueKind.Object ? pr0 : default;
                string grade = prec.ValueKind == System.Text.Json.JsonValueKind.Object && prec.TryGetProperty("level", out var g) ? g.GetString() : null;
                // Reads a number field as double, or null when the object, the key or a numeric
                // value is missing.
                System.Nullable<double> N(System.Text.Json.JsonElement o, string k) =>
                    o.ValueKind == System.Text.Json.JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number ? (double?)v.GetDouble() : null;
                double? swing = N(conv, "swing_pct");
                // The averaging window defaults to 200. It is cut to the iterations done when
                // fewer have run. Example: window 200 after 150 iterations gives "over the last
                // 150 iterations"; zero iterations are ignored.
                int win = (int)(N(prec, "window") ?? 200);
                if (N(conv, "iterations") is double done && done >= 1 && done < win) win = (int)done;
                string basis = swing != null
                    ? $"steady within {RunState.Pm(swing.Value)} over the last {win} iterations" : null;
                // The grade from the summary comes first; without one, the RunState convergence
                // grade decides between Good and Not settled.
                string verdict = grade == "good" ? "Good" : grade == "trends" ? "Trends"
                    : r.ConvGrade == "converged" ? "Good" : "Not settled";
                // Reverse flow first: the flow ran backwards at an opening.
                if (root.TryGetProperty("reversed", out var rev) && rev.ValueKind == System.Text.Json.JsonValueKind.Array && rev.GetArrayLength() > 0)
                {
                    var names = rev.EnumerateArray().Select(x =>
                    {
                        // Uses the label when present, otherwise the name, cut at the first " (".
                        // Example: label "Fan A (front)" with role "inlet" becomes "Fan A out",
                        // since the flow leaves through an inlet; any other role reads "in".
                        string whose = x.TryGetProperty("label", out var lb) ? lb.GetString() : x.GetProperty("name").GetString();
                        return whose.Split(" (")[0] + " " + (x.GetProperty("role").GetString() == "inlet" ? "out" : "in");
                    }).ToList();
                    resTable.Add("Reverse flow", string.Join(" · ", names), "Reversed",
                        "the flow does not go the way the set-up says: check which way the fans blow and the pressures at the openings");
                }
                // The pressure drop's own band, when there is one, sets the verdict.
                var bands = prec.ValueKind == System.Text.Json.JsonValueKind.Object && prec.TryGetProperty("bands_pct", out var bw) && bw.ValueKind == System.Text.Json.JsonValueKind.Object ? bw : default;
                double? band = bands.ValueKind == System.Text.Json.JsonValueKind.Object && bands.TryGetProperty("Δp", out var bp) ? (double?)bp.GetDouble() : null;
                // When the summary has a band for the pressure drop, it replaces both the wording
                // and the verdict: ≤1 % is Good, ≤3 % Trends, more is Not settled. Example: 2.4
                // gives Trends.
                if (band is double b)
                {
                    basis = $"steady within {RunState.Pm(b)} over the last {win} iterations";
                    verdict = b <= 1 ? "Good" : b <= 3 ? "Trends" : "Not settled";
                }
                // A run stopped in its start-up never earns "Good".
                if (r.StoppedInStartup && verdict == "Good") verdict = "Trends";
                // The pressure drop row comes first when total_Pa exists. Otherwise the
                // convergence mean is shown under the goal's name and unit, or under "Key result".
                if (root.TryGetProperty("pressure_drop", out var dp) && dp.ValueKind == System.Text.Json.JsonValueKind.Object && N(dp, "total_Pa") is double tp)
                    resTable.Add("Pressure drop", Fmt.Sig4(tp) + " Pa", verdict, basis + (basis != null ? " · " : "") + "mean of the last 10 %");
                else if (N(conv, "mean") is double mean)
                    resTable.Add(r.GoalName ?? "Key result", Fmt.Sig4(mean) + (r.GoalUnit != null ? " " + r.GoalUnit : ""), verdict, basis);
                // The worst of the other watched quantities, when it stands out.
                if (bands.ValueKind == System.Text.Json.JsonValueKind.Object
                    && bands.EnumerateObject().Where(x => x.Name != "Δp" && x.Name != "Cd")
                        .OrderByDescending(x => x.Value.GetDouble()).FirstOrDefault() is var worst && worst.Value.ValueKind != System.Text.Json.JsonValueKind.Undefined
                    && worst.Value.GetDouble() > Math.Max(1, band ?? 0))
                {
                    // The row just above was chosen as the largest band other than Δp and Cd, and
                    // only when it exceeds both 1 % and the Δp band. Example: Δp 0.8 % and "T hot"
                    // 2.5 % give a Trends row for the temperature.
                    double v = worst.Value.GetDouble();
                    // The name from RunState.Whose starts with a capital here, because it begins a
                    // row.
                    string nm = RunState.Whose(worst.Name); nm = char.ToUpper(nm[0]) + nm.Substring(1);
                    resTable.Add(nm, RunState.Pm(v), v <= 3 ? "Trends" : "Not settled", $"how much it still moved over the last {win} iterations");
                }
                if (root.TryGetProperty("heat", out var heat) && heat.ValueKind == System.Text.Json.JsonValueKind.Object
                    && heat.TryGetProperty("hottest", out var hy) && hy.ValueKind == System.Text.Json.JsonValueKind.Object && N(hy, "T_max_c") is double T)
                {
                    var lim = N(heat, "limit_c");
                    double? hb = bands.ValueKind == System.Text.Json.JsonValueKind.Object && bands.TryGetProperty("T hot", out var th) ? (double?)th.GetDouble() : null;
                    // A temperature limit decides first (Over limit or Good). Without one, the "T
                    // hot" band grades with the same 1 % / 3 % steps; with neither, the grade is
                    // left blank.
                    string hgrade = lim != null ? (T > lim.Value ? "Over limit" : "Good")
                        : hb != null ? (hb <= 1 ? "Good" : hb <= 3 ? "Trends" : "Not settled") : "";
                    // The temperature and any limit are shown in the units of the active part.
                    resTable.Add("Hottest: " + hy.GetProperty("label").GetString(), Units.Show(Q.Temperature, T, Units.US(Ui.ActivePart)),
                        hgrade, (lim != null ? "limit " + Units.Show(Q.Temperature, lim.Value, Units.US(Ui.ActivePart)) : "")
                            + (hb != null ? (lim != null ? " · " : "") + "steady within " + RunState.Pm(hb.Value) + " of its rise" : ""));
                    // Below 0.1 % the value reads "in = out"; the grade is Good up to 2 %, Trends
                    // up to 5 %.
                    if (N(heat, "balance_pct") is double bbp)
                        resTable.Add("Heat balance", bbp < 0.1 ? "in = out" : Fmt.F(bbp, "0.#") + " %",
                            bbp <= 2 ? "Good" : bbp <= 5 ? "Trends" : "Not settled", "heat in against heat carried and radiated out");
                }
                // Graded OK below 0.5 %, Fair below 2 %, otherwise Poor.
                if (N(prec, "mass_balance_pct") is double mb)
                    resTable.Add("Mass balance", Fmt.F(mb, "0.00") + " %", mb < 0.5 ? "OK" : mb < 2 ? "Fair" : "Poor",
                        "inflow = outflow");
                // The auto-stop residual level comes first. Otherwise the larger of res_p and
                // res_U that is present is used; with neither, NaN is used and the row is skipped.
                double? worst2 = root.TryGetProperty("auto_stop", out var au) && au.ValueKind == System.Text.Json.JsonValueKind.Object ? N(au, "residual_level") : null;
                worst2 ??= new[] { N(conv, "res_p"), N(conv, "res_U") }.Where(x => x != null).Select(x => x.Value).DefaultIfEmpty(double.NaN).Max();
                if (worst2 is double wrs && !double.IsNaN(wrs))
                {
                    string where = prec.ValueKind == System.Text.Json.JsonValueKind.Object && prec.TryGetProperty("where", out var wh) ? wh.GetString() : null;
                    // Example: 3e-4 is not below 1e-4, so the row reads "~3e-4" as Flat, and any
                    // location text from the summary is put in brackets.
                    bool goodR = wrs < 1e-4;
                    resTable.Add("Residuals", $"~{wrs:0e+0}".Replace("e-0", "e-").Replace("e+0", "e"), goodR ? "Low" : "Flat",
                        goodR ? "the equations are solved closely"
                              : "parts of the flow keep moving"
                                + (where != null ? " (" + where.Replace("The remaining unsettledness is ", "").TrimEnd('.') + ")" : "")
                                + ": fine for the key result, not for the detailed flow pattern");
                    ((Label)resTable.Controls[resTable.Controls.Count - 2]).ForeColor =
                        goodR ? Card.Good : Card.Fair;
                }
                string overall = grade == "good" ? "Good enough for engineering use"
                    : grade == "trends" ? "Usable for trends and comparisons"
                    : r.ConvGrade == "converged" ? "Converged" : "Not settled yet: run longer";
                // A run the user stopped before it settled is called rough, whatever the grade
                // says.
                if (r.UserStopped && !r.Settled)
                    overall = "A rough result: stopped by you before it settled";
                var vlab = resTable.Add("Verdict", overall, null, null).Value;
                vlab.ForeColor = grade == "good" || r.ConvGrade == "converged" ? Card.Good : Card.Fair;
                resTable.Visible = true;
            }
            catch (Exception ex)
            {   // a missing or just-rewritten summary.json must not break the status poll
                // Logged and hidden rather than thrown, because Update runs on every status poll.
                Log.Write("result table: " + ex.Message);
                resTable.Visible = false;
            }
            finally { resTable.ResumeLayout(); }
        }

        // The time-averaged twin of that table: the mean drop and its ± under the one chosen key.
        private void TransientTable(RunState r)
        {
            // The same number-or-null reader as in ResultTable; it works on default elements too,
            // so a missing transient block simply yields nulls.
            System.Nullable<double> N(System.Text.Json.JsonElement o, string k) =>
                o.ValueKind == System.Text.Json.JsonValueKind.Object && o.TryGetProperty(k, out var v)
                && v.ValueKind == System.Text.Json.JsonValueKind.Number ? (double?)v.GetDouble() : null;
            // Cached per folder plus status, the same as the steady table.
            if (resFor == r.Folder + r.Status) { resTable.Visible = true; return; }   // rebuild once per result
            resFor = r.Folder + r.Status;
            resTable.SuspendLayout();
            resTable.Controls.Clear(); resTable.RowStyles.Clear();
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(
                    ReadSharedText(Path.Combine(r.Folder, "results", "summary.json")));
                var root = doc.RootElement;
                var t = root.TryGetProperty("transient", out var x) ? x : default;
                var dp = root.TryGetProperty("pressure_drop", out var y) ? y : default;
                var mean = N(dp, "total_Pa");
                // The averaged stretch and the time the run ended, both in seconds of simulated
                // time.
                var span1 = N(t, "averaged_from_s");   // the averaged stretch: from …
                var span2 = N(t, "t_end_s");           // … to …
                var sd = N(t, "dp_sd_Pa");             // these two can be absent
                var se95 = N(t, "dp_se95_Pa");
                var passesAll = N(t, "passes");
                var passesPlanned = N(t, "passes_planned");
                var passesAvg = N(t, "passes_averaged");              // those behind the mean, after the start-up
                if (mean != null)
                {
                    // The ± relative to the mean decides the grade.
                    double? rel = se95 != null && Math.Abs(mean.Value) > 1e-12
                        ? (double?)(100 * se95.Value / Math.Abs(mean.Value)) : null;
                    // The 95 % ± relative to the mean grades it: below 1 % Good, otherwise Trends;
                    // without a ± it is Rough. Example: mean 120 Pa with ± 0.9 Pa gives 0.75 %,
                    // which is Good, and 0.05–0.2 s reads "50–200 ms".
                    resTable.Add("Pressure drop", Fmt.Sig4(mean) + " Pa",
                        rel is double r0 ? (r0 < 1 ? "Good" : "Trends") : "Rough",
                        (span1 != null && span2 != null
                            ? $"time average {Sig3(span1.Value * 1000)}–{Sig3(span2.Value * 1000)} ms"
                            : "time average") + (se95 != null ? " · ± " + Sig3(se95.Value) + " Pa (95 %)" : ""));
                    if (sd != null)
                    {
                        // Called steady when one standard deviation is under 1 % of the mean.
                        // Example: mean 120 Pa with σ 0.5 Pa, and 0.5 < 1.2.
                        bool steady = sd.Value < 0.01 * Math.Abs(mean.Value);
                        resTable.Add("Swing in time", "± " + Sig3(sd.Value) + " Pa",
                            steady ? "Steady" : "Swings",
                            steady ? "steady in time: a steady run gives the same answer faster"
                                   : "± " + Fmt.F(100 * sd.Value / Math.Abs(mean.Value), "0.#") + " % (1 σ): the flow itself changes in time");
                    }
                    // Only a JSON true counts as still in the start-up; a missing key or any other
                    // value reads as past it.
                    bool stUp = t.ValueKind == System.Text.Json.JsonValueKind.Object
                        && t.TryGetProperty("in_startup", out var su) && su.ValueKind == System.Text.Json.JsonValueKind.True;
                    // Shows the passes done, with the planned count when known. Graded Start-up
                    // while in the start-up, OK with at least one averaged pass, otherwise Few.
                    if (passesAll != null)
                        resTable.Add("Passes", Fmt.F(passesAll.Value, "0.0")
                                + (passesPlanned != null ? " of " + Fmt.F(passesPlanned.Value, "0") : ""),
                            stUp ? "Start-up" : passesAvg != null && passesAvg.Value >= 1 ? "OK" : "Few",
                            stUp ? "still in the start-up (the first 2 passes are not averaged): a rough value"
                                 : passesAvg != null ? Fmt.F(passesAvg.Value, "0.0") + " averaged (after the first 2: the start-up)"
                                 : "too short to average after the start-up");
                    // The ± grade wins when there is one; otherwise the text says why the result
                    // is rough.
                    string conclusion = rel is { } c ? (c < 1 ? "Good enough for engineering use" : "Usable for trends and comparisons")
                        : stUp ? "A rough result: stopped in the start-up" : "A rough result: too few passes";
                    if (r.Status == "stopped") conclusion += " (stopped by you)";
                    var vlab = resTable.Add("Verdict", conclusion, null, null).Value;
                    vlab.ForeColor = rel is { } r0t && r0t < 1 ? Card.Good : Card.Fair;
                }
                // Visible only when rows were added, so a summary without a mean shows no table.
                resTable.Visible = resTable.Controls.Count > 0;
            }
            catch (Exception ex)
            {   // a missing or just-rewritten summary.json must not break the status poll
                Log.Write("transient table: " + ex.Message);
                resTable.Visible = false;
            }
            finally { resTable.ResumeLayout(); }
        }

        // 3 significant digits, invariant dot.
        private static string Sig3(double v) => double.Parse(v.ToString("G3", CultureInfo.InvariantCulture),
            CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);

        // Reads a file the solver may still be writing.
        private static string ReadSharedText(string path)
        {
            // Sharing ReadWrite and Delete lets the open succeed while the writer still holds the
            // file or is replacing it.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
        }

        // The current run's folder.
        public string Folder => last?.Folder;

        // The two ends' values and the tooltip come from MeshView.Legend.
        private void UpdateLegend()
        {
            // Does nothing before the first Update or before the legend is built.
            if (last == null || legendBox == null) return;
            string field = MeshView.Fields[Math.Max(0, colourBy.SelectedIndex)].Field;
            // Returns the tooltip and the words for both ends, and whether the field has data at
            // all; "any" false marks the high end "(no data in this mesh)".
            var (tip, lo, hi, inverted, any, _) = MeshView.Legend(last.Folder, field);
            legendLo.Text = lo;
            legendHi.Text = hi + (any ? "" : "  (no data in this mesh)");
            legendTitle.Text = "Colours on the cut through the cells:";
            legendTip.SetToolTip(legendBar, tip);
            legendBar.Invalidate();
        }

        /// <summary>
        /// The single refresh path, called on each poll and after every button that changes the
        /// run. Ordering matters inside it: the results table is built before convLabel, which
        /// shows only when the table is hidden; the verdict box is settled before the detail text,
        /// which hides the band line under it; and stopBtn and goodBtn are hidden last when the
        /// verdict box shows.
        /// </summary>
        public void Update(RunState r)
        {
            if (ui == null || r == null) return;
            last = r;
            title.Text = string.IsNullOrEmpty(r.Folder) ? "No simulation yet" : Pretty(Path.GetFileName(r.Folder));
            line.Text = r.Line;
            bool running = r.Live;
            bar.Visible = running || r.Status == "done";
            if (bar.Style != ProgressBarStyle.Continuous) bar.Style = ProgressBarStyle.Continuous;
            // RunState.Overall is clamped to [0, 1] and scaled to 0–1000. A live run gets at least
            // 0.02, so the bar is never empty. Example: 0.005 while live gives 20, and 0.37 gives
            // 370.
            bar.Value = (int)Math.Round(1000 * Math.Min(1, Math.Max(running ? 0.02 : 0, r.Overall)));
            // The mesh ladder has its own stage keys rather than the run ladder with stages
            // skipped.
            stages.Mesh = r.IsMesh;   // two different ladders, not one with stages skipped
            // A stopped run with a result reads as done, with the Solving circle amber.
            bool capped = !r.IsMesh && r.Status == "stopped"
                && File.Exists(Path.Combine(r.Folder ?? "", "results", "summary.json"));
            // Solving goes amber for a stopped run that has a result, or for a live run already
            // asked to stop while it solves.
            stages.StoppedSolving = capped || (r.Live && r.StopRequested && r.Phase == "solving");
            // A stopped run with a summary is drawn as "done" with status "done", so every circle
            // turns green except the amber Solving one.
            stages.Set(r.IsMesh ? r.MeshStageKey : capped ? "done" : r.Stage, capped ? "done" : r.Status);
            // Residuals and the goal chart only mean anything under a solver.
            allRes.Visible = chart.Visible = !r.IsMesh;
            // Offered only while a steady run solves with no stop pending; a transient run also
            // needs its first time mean.
            goodBtn.Visible = !r.IsMesh && r.Status == "running" && r.Phase == "solving" && !r.StopRequested
                && (!r.Transient || r.TMean != null);   // a transient run needs its first mean before "use this result" is honest
            goodBtn.Text = r.Transient ? "Stop now and use this result"
                : r.Settled ? "Converged enough: stop and show results" : "Stop now and show results";
            // On a transient run only an honest band goes primary.
            if (r.Transient)
            {
                // A null TSePct compares false, so a transient run without a ± keeps the secondary
                // style.
                if (r.TSePct < 1) Card.AsPrimary(goodBtn); else Card.AsSecondary(goodBtn);
            }
            // These three appear only when a mesh job has finished; Enter then triggers Next: Run.
            runBtn2.Visible = inspectBtn.Visible = r.IsMesh && r.Status == "done";
            showMeshBtn.Visible = runBtn2.Visible;
            if (r.IsMesh && r.Status == "done" && ui?.FindForm() is Form mf) mf.AcceptButton = runBtn2;
            showMeshBtn.Enabled = MeshView.Available(r.Folder);
            showMeshBtn.Text = MeshShown?.Invoke() == true ? "Hide mesh on part" : "Show mesh on part";
            resultsBtn.Visible = folderBtn.Visible = false;
            // A finished or stopped solver run counts as having a result only once
            // results/summary.json exists.
            bool doneOk = !r.IsMesh && (r.Status == "done" || r.Status == "stopped")
                && File.Exists(Path.Combine(r.Folder ?? "", "results", "summary.json"));
            saveBtn.Visible = doneOk;
            discardBtn.Visible = doneOk || (!r.IsMesh && r.Status == "failed");
            // Run longer is offered only when the run has ended short of a good grade: convergence
            // "not" or "nearly", or a precision level other than "good".
            longerBtn.Visible = doneOk && !r.Live && (r.ConvGrade == "not" || r.ConvGrade == "nearly" || (r.PrecisionLevel != null && r.PrecisionLevel != "good"));
            // No second run can start from here, so no buttons offering one do.
            bool blocked = AnyLive?.Invoke() == true;
            // While any run is live, the buttons that would start a new one stay visible but
            // disabled, with a tooltip saying when they become available.
            vUnsteadyDone.Enabled = longerBtn.Enabled = !blocked;
            tips.SetToolTip(longerBtn, blocked ? "Available when the current run has ended." : null);
            tips.SetToolTip(vUnsteadyDone, blocked ? "Available when the current run has ended." : null);
            changedLine.Visible = r.Live && PartChanged;
            if (doneOk && ui?.FindForm() is Form f) f.AcceptButton = saveBtn;
            ResultTable(r, doneOk);
            // The plain convergence text is a fallback shown only when there is a result and the
            // results table is hidden.
            convLabel.Visible = doneOk && r.ConvText != null && !resTable.Visible;
            convLabel.Text = (r.AutoStopText != null ? r.AutoStopText + "\n" : "") + r.ConvText
                + (r.ConvShedding != null ? "\n" + r.ConvShedding : "");
            // The plain-language residual text from the same summary.json.
            tips.SetToolTip(convLabel, ResidualText(r.Folder));
            // Continue as transient needs both a shedding note and a run that allows a transient
            // restart.
            vUnsteadyDone.Visible = doneOk && r.ConvShedding != null && r.TransientPossible;
            convLabel.ForeColor = r.ConvGrade == "converged" ? System.Drawing.Color.FromArgb(46, 125, 50)
                : r.ConvGrade == "transient" ? System.Drawing.Color.DimGray : Ui.Amber;
            meshText.Visible = false;
            if (r.IsMesh && r.Status == "done")
                try
                {
                    // Only a finished mesh reads its report. The cell count uses the current
                    // culture's group separators, and the words are joined with " · ".
                    using var d = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(r.Folder, "results", "mesh_report.json")));
                    var root = d.RootElement;
                    meshTextBase = $"Mesh ready: {root.GetProperty("cells").GetInt64():N0} cells · " +
                        string.Join(" · ", root.GetProperty("words").EnumerateArray().Select(x => x.GetString()));
                    // The text is reset only when it does not already start with the base line, so
                    // a show-mesh note under it survives the polls.
                    if (!meshText.Text.StartsWith(meshTextBase)) meshText.Text = meshTextBase;
                    meshText.Visible = true;
                }
                catch { /* a half-written report must not break the status poll */ }
            // The legend shows only for a finished mesh that MeshView can display.
            legendBox.Visible = r.IsMesh && r.Status == "done" && MeshView.Available(r.Folder);
            if (legendBox.Visible) UpdateLegend();
            var (verdict, vmsg) = r.Verdict;
            // The verdict box stays hidden once the user dismissed it for this folder, or once a
            // stop is pending.
            bool showV = verdict != null && dismissedFor != r.Folder && !r.StopRequested;
            verdictBox.Visible = showV;
            if (showV)
            {
                // The prefix mark follows the verdict: converged, unsteady or swinging, settling,
                // or any other verdict.
                verdictText.Text = (verdict == "converged" ? "✓ " : verdict == "unsteady" || verdict == "swinging" ? "≈ " : verdict == "settling" ? "⏳ " : "⚠ ") + vmsg;
                vUnsteady.Text = "Switch to transient…";
                vUnsteady.Visible = verdict != "diverging" && verdict != "settling";
                // Keep going is relabelled to fit the verdict; for settling it is only an
                // acknowledgement.
                vKeep.Text = verdict == "unsteady" ? "Keep steady" : verdict == "settling" ? "OK" : "Keep going";
                // The recommended option is bold.
                foreach (var b in new[] { vGood, vUnsteady, vStop })
                    b.Font = new System.Drawing.Font(b.Font, FontStyle.Regular);
                // Each button is set back to regular before the recommended one is made bold, so a
                // bold left from an earlier verdict does not remain.
                var rec = verdict == "converged" ? (Control)vGood
                    : verdict == "unsteady" || verdict == "swinging" ? vUnsteady : vStop;
                // Show results is offered only when a usable result already exists: converged or
                // swinging.
                vGood.Visible = verdict == "converged" || verdict == "swinging";   // an honest result already exists
                rec.Font = new System.Drawing.Font(rec.Font, FontStyle.Bold);
            }
            // Fires once, for the run StopAndShow stopped, when it has finished and written its
            // summary; clearing autoOpenFor first keeps a failing hook from firing again on the
            // next poll.
            if (autoOpenFor != null && autoOpenFor == r.Folder && (r.Status == "done" || r.Status == "stopped")
                && File.Exists(Path.Combine(r.Folder, "results", "summary.json")))
            { autoOpenFor = null; try { OpenResultsNow?.Invoke(); } catch { } }
            string blocker = r.WaitReason;
            stages.Waiting = blocker != null;
            // The wait line is left empty while paused, or when the run's own line already names
            // the blocker, matched without regard to case.
            wait.Text = blocker == null || r.Paused
                || (r.Line ?? "").IndexOf(blocker, StringComparison.OrdinalIgnoreCase) >= 0   // the load line already says it: never twice
                ? "" : "● " + blocker;
            // The timer runs only while there is a blocker; stopping it also resets Blink so the
            // circle is left filled.
            if (blocker != null) { if (!blink.Enabled) blink.Start(); }
            else { blink.Stop(); stages.Blink = false; }
            pauseBox.Visible = r.Paused && !r.StopRequested;
            pauseText.Text = r.Message ?? "";
            // Re-enables Continue once the pause is over, so the next pause starts with a usable
            // button.
            if (!r.Paused) contBtn.Enabled = true;
            backBtn.Visible = false;
            // Close is offered only when nothing else ends the window's use: no live run, no
            // result to save, no finished mesh and no discard button.
            closeBtn.Visible = !r.Live && !doneOk && !(r.IsMesh && r.Status == "done") && !discardBtn.Visible;
            // The point of the window while it runs: how fast it is going.
            detail.Text = r.Status == "running" && r.Phase == "solving" && r.Transient && r.EndTime > 0
                ? $"Phase: solving in time · {Fmt.Sig4(r.SimTime)} of {Fmt.Sig4(r.EndTime)} s simulated · time step {Fmt.F(r.Iteration, "N0")}"
                    + (r.StepsTotal != null ? " of ~" + Fmt.F(r.StepsTotal.Value, "N0") : "")
                    + (r.Dt is double d0 ? " · Δt ≈ " + (d0 < 1e-3 ? Fmt.F(d0 * 1e6, d0 < 1e-5 ? "0.#" : "0") + " µs" : Fmt.F(d0 * 1e3, "0.##") + " ms") + " (the flow moves at most one cell per step)" : "")
                    + (r.StartupLine != null ? "\n" + r.StartupLine : "")
                    + (r.StopNowLine != null ? "\n" + (r.StopRequested ? r.StopNowLine.Replace("If you stop now:", "Stopping with:").Replace(", you can stop.", ".") : r.StopNowLine)
                    : r.GoalV.Count > 0 && r.StartupLine == null ? $"\n{r.GoalName ?? "The key result"} now {Fmt.Sig4(r.GoalV.Last())}{(r.GoalUnit != null ? " " + r.GoalUnit : "")}; the average and its ± come after the start-up"
                        + (r.AvgFrom is double a0 ? " (from " + Fmt.Sig4(a0) + " s)." : ".") : "")
                    + "\nThe chart: the residuals at the start of each time step (each step is solved to ~10⁻⁶ before the next), the key result in time; a tick per pass of the flow through the part"
                    + (r.AvgFrom != null ? ", the stretch averaged for the result shaded." : ".")
                : r.Status == "running" && r.Phase == "solving"
                ? "Phase: solving · iteration " + Fmt.F(r.Iteration, "N0") + " of " + Fmt.F(r.Total, "N0") + (r.EtaS != null ? " · ~" + RunState.Minutes(r.EtaS.Value) + " left" : "")
                    + (r.BandLine != null && !verdictBox.Visible ? "\n" + r.BandLine : "")
                    + "\nThe chart shows how the solution settles (residuals, log scale): flat and below 10⁻⁴ = converged; flat higher up (10⁻³ to 10⁻²) = parts of the flow keep moving, though the key result can still be settled (its band says)."
                : r.Status == "running" && r.Phase == "meshing"
                ? "Meshing in three steps: filling the fluid region with cells → fitting them to the surface → thin cells along the walls."
                : r.Status == "running" ? "Phase: " + (r.Phase ?? "starting")
                : r.Status == "failed" ? FailureText(r.Folder) : "";
            // The unit the goal axis and stop band are read in.
            chart.Unit = r.GoalUnit;
            // A steady run's stop band is drawn at StopTol; a transient run has none, because a
            // number of passes ends it, not a level.
            chart.Tol = r.Transient ? 0 : r.StopTol ?? 0;   // transient has no steady stop band: passes, not a level, end it
            // The simulated-time axis is used only when each residual and goal value has its time,
            // with more than one point. Otherwise a transient run falls back to time steps, and a
            // steady run to iterations.
            bool tt = r.Transient && r.ResT.Count == r.ResIt.Count && r.ResT.Count > 1 && r.GoalT.Count == r.GoalIt.Count;
            chart.XLabel = tt ? "simulated time [s]" : r.Transient ? "time step" : null;
            chart.Transient = r.Transient;
            chart.TPass = tt ? r.TPass : null;
            chart.AvgFrom = tt ? r.AvgFrom : null;
            chart.MeanNow = r.Transient ? r.TMean : null;
            // Without a reported start-up end, the start-up is taken as two passes. Example: one
            // pass of 0.04 s gives 0.08 s.
            chart.StartupEnd = tt ? r.StartupEnd ?? (r.TPass is double tp2 ? 2 * tp2 : (double?)null) : null;
            chart.Final = !r.Live && (r.Status == "done" || r.Status == "stopped");
            chart.Set(tt ? r.ResT : r.ResIt, r.ResP, r.ResU, r.GoalName, tt ? r.GoalT : r.GoalIt, r.GoalV, r.ResMore);
            stopBtn.Visible = r.Live;
            // Disabled once a stop is pending, and for a queued run once its cancel is pending.
            stopBtn.Enabled = !r.StopRequested && (!r.CancelRequested || r.Status != "queued");
            stopBtn.Text = r.IsMesh ? "Cancel meshing"
                : r.Status == "queued" ? "Cancel run" : r.StopRequested ? "Stopping…" : "Stop run";
            // While the verdict box shows, its own buttons replace Stop and the converged button.
            if (verdictBox.Visible) { stopBtn.Visible = false; goodBtn.Visible = false; }
            resultsBtn.Enabled = File.Exists(Path.Combine(r.Folder ?? "", "results", "summary.json"));
            var rf = RunFolderOf(r);
            // A run folder holding one entry or none counts as empty, so the button is enabled
            // only when it holds more.
            folderBtn.Enabled = rf != null && Directory.Exists(rf) && Directory.GetFileSystemEntries(rf).Length > 1;   // ≠ only the solver's own /case
            supportLink.Visible = r.Status == "failed";
            // Fit changes the height only while the plain window is hidden or still fading in.
            Fit();   // keep the plain window as tall as its content
        }

        /// <summary>
        /// Any missing file or missing key gives null, which clears the tooltip.
        /// </summary>
        private static string ResidualText(string folder)
        {
            try
            {
                using var d = System.Text.Json.JsonDocument.Parse(
                    RunState.ReadShared(Path.Combine(folder ?? "", "results", "summary.json")));
                return d.RootElement.GetProperty("convergence").GetProperty("precision")
                    .GetProperty("residual_text").GetString();
            }
            catch { return null; }
        }

        // Fits the plain window's height to its content, only while it is not yet
        // fully shown, and within the work area.
        private void Fit()
        {
            try
            {
                var f = ui?.FindForm();
                // Fit works only on a form in its normal state. A window that is shown and fully
                // opaque keeps the height the user gave it.
                if (f == null || f.WindowState != FormWindowState.Normal || grid == null) return;
                if (f.Visible && f.Opacity >= 1) return;
                // Lays out first so the grid's preferred size reflects the controls that Update
                // just showed or hid.
                ui.PerformLayout();
                // The grid's preferred height, the padding, the window's own chrome and
                // the bottom-docked button row.
                int gridH = grid.GetPreferredSize(new Size(ui.ClientSize.Width - ui.Padding.Horizontal, 0)).Height
                    + ui.Padding.Vertical + (f.Height - f.ClientSize.Height) + Ui.Px(6)
                    + ui.Controls.Cast<Control>().Where(c => c != grid && c.Visible && c.Dock == DockStyle.Bottom).Sum(c => c.Height);
                // Clamped between the form's minimum height and the work area less 40 scaled px.
                // Example: 600 for the grid, 20 of padding, 39 of chrome, 6 and a 35 px button row
                // give 700. A change under 8 scaled px is skipped so polls do not make the window
                // jitter.
                gridH = Math.Max(f.MinimumSize.Height, Math.Min(gridH, Ui.WorkArea(f).Height - Ui.Px(40)));
                if (Math.Abs(f.Height - gridH) > Ui.Px(8)) f.Height = gridH;
            }
            catch { }
        }

        // "Duct study 2026-05-16 2030" → "Duct study · 16 May 20:30" (case names may hold spaces: match the stamp at the END)
        public static string Pretty(string name)
        {
            // The lazy first group and the anchored stamp take the last date and time, so a name
            // that itself contains digits and spaces still splits correctly.
            var m = System.Text.RegularExpressions.Regex.Match(name ?? "",
                @"^(.*?) (\d{4})-(\d{2})-(\d{2}) (\d{2})(\d{2})$");
            if (!m.Success) return name;
            // A stamp with an impossible month or hour makes the DateTime constructor throw, and
            // the name comes back unchanged.
            try
            {
                var t = new DateTime(int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value), int.Parse(m.Groups[4].Value),
                    int.Parse(m.Groups[5].Value), int.Parse(m.Groups[6].Value), 0);
                return m.Groups[1].Value + " · " + t.ToString("d MMM HH:mm", CultureInfo.InvariantCulture);
            }
            catch { return name; }
        }

        /// <summary>
        /// Prefers "why", then "error", then "unknown", and supplies a default fix. An unreadable
        /// job.json gives a fixed sentence instead.
        /// </summary>
        private static string FailureText(string folder)
        {
            try
            {
                using var d = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(folder ?? "", "job.json")));
                var r = d.RootElement;
                string S(string k) => r.TryGetProperty(k, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() : null;
                return "Why: " + (S("why") ?? S("error") ?? "unknown") + "\nFix: " + (S("fix") ?? "send the run's folder to support");
            }
            catch { return "The run failed; its job.json could not be read."; }
        }

        // "Converged enough": stop at the current field and post-process it. Asks first
        // when the result has not settled.
        private void StopAndShow()
        {
            // Re-reads the run so the decision uses its current state, not the last poll.
            var r = RunState.Read(last.Folder);
            // A transient run stops without asking only when its ± is under 1 %; a steady run only
            // when it has settled. Otherwise the user confirms first.
            if (r.Transient)
            {
                // A transient run converges no steady level: the mean's band is the
                // only honest stop-now signal.
                if (!(r.TSePct is double se1 && se1 < 1)
                    && !Ui.Confirm("stop now", (r.StopNowLine ?? "The run has not averaged a pass after its start-up yet: the values are rough.")
                    + "\n\nStop now and use this result? The solver finishes its current step and writes the result (usually under a minute); then the pictures and the report are made.",
                    "Stop now", "Keep running", ui.FindForm())) return;
            }
            else if (!r.Settled)
            {
                // The goal's range is quoted with a capital first letter when RunState has one.
                string asking = r.GoalRange == null ? "The result is still moving."
                    : char.ToUpper(r.GoalRange[0]) + r.GoalRange.Substring(1) + " over the second half so far: the result is still moving.";
                if (!Ui.Confirm("stop now", asking + "\n\nStop now anyway? You get the result so far as a rough range; letting it run gives a number you can report.",
                    "Stop now", "Keep running", ui.FindForm())) return;
            }
            try
            {
                // The "converged" marker is written before "stop". autoOpenFor then makes Update
                // open the results once this run has its summary. A write failure leaves
                // everything unchanged.
                Disk.WriteAllText(Path.Combine(last.Folder, "converged"), $"converged enough · {Environment.MachineName} · {DateTime.UtcNow:u}\n");
                Disk.WriteAllText(Path.Combine(last.Folder, "stop"), "converged enough\n");
                autoOpenFor = last.Folder;
                Update(RunState.Read(last.Folder));
            }
            catch { }
        }

        // The stage ladder: stages lit as they happen.
        private sealed class Stages : Panel
        {
            public bool Mesh;
            public bool Waiting, Blink;
            public bool StoppedSolving;   // a stopped run's Solving circle goes amber
            /// <summary>
            /// Chooses the ladder on each paint from Mesh, so switching job kinds needs no other
            /// reset.
            /// </summary>
            private (string k, string t)[] All => Mesh ? MeshStages : RunStages;
            private static readonly (string k, string t)[] RunStages =
                {("sent","Sent"),("desk","Started"),("meshing","Meshing"),("solving","Solving"),("pictures","Pictures"),("done","Done")};
            private static readonly (string k, string t)[] MeshStages =
                { ("sent", "Sent"), ("desk", "Started"), ("meshing", "Meshing"),
                  ("quality", "Quality check"), ("done", "Done") };
            /// <summary>
            /// The current stage key and run status; Set repaints only when either changes.
            /// </summary>
            private string stage = "sent", status = "none";
            public Stages() { DoubleBuffered = true; }
            public void Set(string st, string stat)
            {
                if (st != stage || stat != status) { stage = st; status = stat; Invalidate(); }
            }
            protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                float fs = 8f, gap = 12f;
                System.Drawing.Font f = null;
                // Tries fonts from 8 pt down to 6 pt in half-point steps until every circle, label
                // and gap fits the width. If none fits, the 6 pt font from the last pass stays in
                // use.
                for (; fs >= 6f; fs -= 0.5f)
                {
                    f?.Dispose(); f = new System.Drawing.Font("Segoe UI", fs);
                    // The circle radius is 18 % of the panel height. Example: 26 px high gives a
                    // radius of about 4.7 px.
                    float rad = Height * 0.18f, need = 0;
                    foreach (var s in All) need += 2 * rad + 3 + TextRenderer.MeasureText(g, s.t, f).Width + 4;
                    // Below 7.5 pt the gap between stages shrinks from 12 to 6 px, so a narrow
                    // pane keeps all labels.
                    gap = fs < 7.5f ? 6 : 12;
                    if (need + gap * (All.Length - 1) <= Width - 2) break;
                }
                try
                {
                    // An unknown stage key gives -1, which makes every circle silver.
                    int cur = Array.FindIndex(All, a => a.k == stage);
                    bool bad = status == "stopped" || status == "failed" || status == "cancelled";
                    float x = 0, mid = Height;
                    for (int i = 0; i < All.Length; i++)
                    {
                        var (key, name) = All[i];
                        var sz = TextRenderer.MeasureText(g, name, f);
                        // Stages before the current one, or all of them once the status is done,
                        // are green. The current stage is red for a stopped, failed or cancelled
                        // run and blue otherwise; later stages are silver.
                        var col = cur < 0 ? System.Drawing.Color.Silver
                            : i < cur || status == "done" ? System.Drawing.Color.FromArgb(67, 160, 71)
                            : i == cur ? (bad ? System.Drawing.Color.FromArgb(217, 59, 59) : System.Drawing.Color.FromArgb(30, 136, 229))
                            : System.Drawing.Color.Silver;
                        // The amber override applies only once the ladder has reached Solving.
                        if (StoppedSolving && All[i].k == "solving" && cur >= i)
                            col = System.Drawing.Color.FromArgb(245, 158, 11);   // amber: Stop done, still winding down
                        float rad = mid * 0.18f, y = mid / 2;
                        // While waiting, the current stage alternates between an outline and a
                        // filled circle as Blink flips.
                        using (var b = new SolidBrush(col))
                        if (i == cur && Waiting && Blink)
                            using (var pen = new System.Drawing.Pen(col, 1.5f))
                                g.DrawEllipse(pen, x + 0.75f, y - rad + 0.75f, 2 * rad - 1.5f, 2 * rad - 1.5f);
                        else g.FillEllipse(b, x, y - rad, 2 * rad, 2 * rad);
                        TextRenderer.DrawText(g, name, f, new Point((int)(x + 2 * rad + 3), (int)(y - sz.Height / 2)),
                            i == cur ? System.Drawing.Color.Black : System.Drawing.Color.Gray);
                        // Moves past the circle, the label and a margin; the connector and the gap
                        // follow every stage except the last.
                        x += 2 * rad + 3 + sz.Width + 4;
                        if (i < All.Length - 1)
                        {
                            using (var pen = new System.Drawing.Pen(System.Drawing.Color.Gainsboro)) g.DrawLine(pen, x, y, x + gap - 4, y);
                            x += gap;
                        }
                    }
                }
                finally { f?.Dispose(); }
            }
        }

        /// <summary>
        /// Plots the residuals on a log axis from 1 down to 1e-6 against iteration or simulated
        /// time. The goal is plotted on its own linear scale in the same box; Set replaces all
        /// series and repaints.
        /// </summary>
        private sealed class Chart : Panel
        {
            public bool ShowAll;
            public string Unit, XLabel;
            public double Tol;
            public bool Final, Transient;
            /// <summary>
            /// Set by Update only for the simulated-time axis, so these stay null on iteration or
            /// time-step axes.
            /// </summary>
            public double? TPass;     // one tick per pass of the flow through the part (sim time)
            public double? AvgFrom;   // the stretch the time mean averages (sim time)
            public double? MeanNow;
            public double? StartupEnd;
            private System.Collections.Generic.List<double> it = new(), p = new(), u = new(),
                git = new(), gv = new();
            private string gname;
            private System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<double>> more = new();
            public Chart() { DoubleBuffered = true; BackColor = System.Drawing.Color.White; BorderStyle = BorderStyle.FixedSingle; }
            /// <summary>
            /// Null goal series and a null extra-residual dictionary become empty, so OnPaint never
            /// has to check them.
            /// </summary>
            public void Set(System.Collections.Generic.List<double> i, System.Collections.Generic.List<double> pr, System.Collections.Generic.List<double> ur,
                string goalName = null, System.Collections.Generic.List<double> goalIt = null, System.Collections.Generic.List<double> goalV = null,
                System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<double>> others = null)
            { it = i; p = pr; u = ur; gname = goalName; git = goalIt ?? new(); gv = goalV ?? new(); more = others ?? new(); Invalidate(); }

            protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var grid = new System.Drawing.Pen(System.Drawing.Color.Gainsboro))
                using (var f = new System.Drawing.Font("Segoe UI", 7.5f))
                {
                    var lab = TextRenderer.MeasureText(g, "1e-6", f); int ly = lab.Height;
                    // The plot box leaves room on the left for the decade labels and at the top
                    // for the legend rows, with one more row when ShowAll is on. Two label rows
                    // stay free at the bottom.
                    int x0 = lab.Width + 4, y0 = ly + ly / 2 + 6 + (ShowAll ? ly + 2 : 0);   // room for the residual legend row
                    int h = Height - y0 - 2 * ly - 4;
                    int w = Width - x0 - ly;
                    // One pen scale derived from Ui.Px, so lines thicken on high-DPI screens.
                    float S = Ui.Px(100) / 100f;   // pen thickness grows with the DPI scale
                    // A box under 20 px in either direction is not drawn at all.
                    if (w < 20 || h < 20) return;
                    // the y grid: decades from 1 (top) to 1e-6 (bottom)
                    for (int k = 0; k <= 6; k++)
                    {
                        // Each decade is one sixth of the height: k = 0 is 1 at the top and k = 6
                        // is 1e-6 at the bottom.
                        float yy = y0 + h * k / 6f;
                        g.DrawLine(grid, x0, yy, x0 + w, yy);
                        string lab1 = k == 0 ? "1" : $"1e-{k}";
                        TextRenderer.DrawText(g, lab1, f, new Point(x0 - 3 - TextRenderer.MeasureText(g, lab1, f).Width, (int)(yy - ly / 2f)), System.Drawing.Color.Gray);
                    }
                    using (var px = new System.Drawing.Pen(System.Drawing.Color.Silver)) { g.DrawLine(px, x0, y0, x0, y0 + h); g.DrawLine(px, x0, y0 + h, x0 + w, y0 + h); }
                    // Fewer than two residual points gives only a placeholder line of text.
                    if (it.Count < 2) { TextRenderer.DrawText(g, "Residuals appear when the solver starts.", f, new Point(x0 + 6, y0 + h / 2 - ly / 2), System.Drawing.Color.Gray); return; }
                    bool tt = Transient && XLabel != null && XLabel.StartsWith("simulated");
                    // The x span gets a floor so the scale never divides by zero: 1e-12 s on the
                    // time axis, 1 on iteration axes.
                    double imax = tt ? Math.Max(1e-12, it.Max()) : Math.Max(1, it.Max());
                    // X ticks: zero, the middle, the end
                    foreach (double v in new[] { 0, tt ? imax / 2 : Math.Round(imax / 2), imax })
                    {
                        float tx = x0 + (float)(w * v / imax);
                        // On the time axis each tick is rounded to three significant digits before
                        // formatting; iteration ticks use group separators.
                        string lab1 = tt ? Fmt.Sig4(double.Parse(v.ToString("G3", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)) : Fmt.F(v, "N0");
                        var sz = TextRenderer.MeasureText(g, lab1, f);
                        g.DrawLine(System.Drawing.Pens.Silver, tx, y0 + h, tx, y0 + h + 3);
                        TextRenderer.DrawText(g, lab1, f, new Point((int)Math.Min(Math.Max(tx - sz.Width / 2f, 0), Width - sz.Width - 2), y0 + h + 3), System.Drawing.Color.Gray);
                    }
                    string xname = XLabel ?? "iteration";
                    var xsz = TextRenderer.MeasureText(g, xname, f);
                    TextRenderer.DrawText(g, xname, f, new Point(x0 + (w - xsz.Width) / 2, y0 + h + 3 + ly), System.Drawing.Color.DimGray);
                    // The other residuals (Show all), with their own legend row
                    if (ShowAll)
                    {
                        // NaN values are drawn at 1e-12, which the log clamp puts on the bottom
                        // line.
                        foreach (var (field, c, _) in new[] { ("Ux", System.Drawing.Color.FromArgb(156, 204, 101), "Ux"), ("Uy", System.Drawing.Color.FromArgb(38, 166, 154), "Uy"),
                            ("Uz", System.Drawing.Color.FromArgb(126, 87, 194), "Uz"), ("k", System.Drawing.Color.FromArgb(239, 108, 0), "k (turbulence)"),
                            ("omega", System.Drawing.Color.FromArgb(141, 110, 99), "ω (turbulence)"), ("cont", SystemColors.GrayText, "continuity") })
                            if (more.TryGetValue(field, out var v)) Line(v.Select(x => double.IsNaN(x) ? 1e-12 : x).ToList(), System.Drawing.Color.FromArgb(215, c.R, c.G, c.B), 1.5f * S);
                        int rx = x0 + w, ry = ly + 4;
                        // The legend is laid out from the right edge leftward; it stops when the
                        // next entry would cross the left edge.
                        foreach (var (field, c, name) in Enumerable.Reverse(new[] { ("Ux", System.Drawing.Color.FromArgb(156, 204, 101), "Ux"), ("Uy", System.Drawing.Color.FromArgb(38, 166, 154), "Uy"),
                            ("Uz", System.Drawing.Color.FromArgb(126, 87, 194), "Uz"), ("k", System.Drawing.Color.FromArgb(239, 108, 0), "k (turbulence)"),
                            ("omega", System.Drawing.Color.FromArgb(141, 110, 99), "ω (turbulence)"), ("cont", System.Drawing.Color.Gray, "continuity") }))
                            if (more.ContainsKey(field))
                            {
                                int wname = TextRenderer.MeasureText(g, name, f).Width;
                                rx -= wname + ly + 10;
                                if (rx < 2) break;
                                using (var pn = new System.Drawing.Pen(c, 2.5f * S)) g.DrawLine(pn, rx + 2, ry + ly / 2, rx + ly, ry + ly / 2);
                                TextRenderer.DrawText(g, name, f, new Point(rx + ly + 4, ry), System.Drawing.Color.DimGray);
                            }
                    }

                    // Transient decoration: the start-up, the averaged stretch, a tick per pass
                    // of the flow (capped so short passes do not draw a wall of ticks).
                    if (tt)
                    {
                        if (StartupEnd is double se && se > 0)
                        {   // the not-averaged stretch
                            // A start-up end beyond the data still prints the caption, but the
                            // dotted line is drawn only inside the span.
                            float xs = x0 + (float)(w * Math.Min(se, imax) / imax);
                            using (var px = new System.Drawing.Pen(System.Drawing.Color.FromArgb(176, 190, 197), 1f) { DashStyle = DashStyle.Dot })
                                if (se < imax) g.DrawLine(px, xs, y0, xs, y0 + h);
                            TextRenderer.DrawText(g, "start-up (not averaged)", f, new Point(x0 + 4, y0 + h - ly - 2), System.Drawing.Color.FromArgb(138, 148, 163));
                        }
                        // The shading runs from the averaging start to the right edge, and only
                        // when that start lies inside the span.
                        if (AvgFrom is double af && af < imax)
                        {   // the stretch behind the time mean
                            float xa = x0 + (float)(w * af / imax);
                            using (var wb = new SolidBrush(System.Drawing.Color.FromArgb(22, 30, 136, 229)))
                                g.FillRectangle(wb, xa, y0, x0 + w - xa, h);
                            TextRenderer.DrawText(g, "averaged for the result (from " + Fmt.Sig4(af) + " s)", f, new Point((int)xa + 3, y0 + h - ly - 2), System.Drawing.Color.FromArgb(30, 96, 165));
                        }
                        // Pass ticks are drawn only when fewer than 200 passes fit the span.
                        if (TPass is double tpv && tpv > 0 && imax / tpv < 200)
                        {
                            using (var pn = new System.Drawing.Pen(System.Drawing.Color.FromArgb(176, 190, 197), 1f) { DashStyle = DashStyle.Dash })
                                for (double x = tpv; x < imax; x += tpv)
                                {
                                    float xf = x0 + (float)(w * x / imax);
                                    g.DrawLine(pn, xf, y0 + h - Ui.Px(8), xf, y0 + h);
                                }
                        }
                    }

                    // The converged line at 1e-4 (steady runs only).
                    if (!Transient)
                    {
                        // 1e-4 sits four decades down, at 4/6 of the height.
                        float gy = y0 + h * 4 / 6f;
                        using (var pn = new System.Drawing.Pen(System.Drawing.Color.FromArgb(46, 125, 50), 1f) { DashStyle = DashStyle.Dot })
                        { g.DrawLine(pn, x0 + 1, gy, x0 + w, gy); TextRenderer.DrawText(g, "converged below", f, new Point(x0 + 4, (int)gy + 1), System.Drawing.Color.FromArgb(46, 125, 50)); }
                    }
                    Line(p, System.Drawing.Color.FromArgb(21, 101, 192));
                    Line(u, System.Drawing.Color.FromArgb(46, 125, 50));
                    // The goal: its own linear scale over the same plot box
                    if (gv.Count > 1)
                    {
                        // The scale spans the tail of the values, with a relative floor so a
                        // nearly flat tail does not blow up the scale.
                        var tail = gv.Skip(gv.Count / 3).ToList();
                        // The scale spans the last two thirds of the goal values. The half-range
                        // is padded to the largest of 1e-6, 0.6 × the tail's range and 0.1 % of
                        // its midpoint. Example: a tail from 98 to 102 gives 97.6–102.4; a tail
                        // from 100 to 100.01 gives 99.9–100.1.
                        double mid2 = (tail.Min() + tail.Max()) / 2;
                        double pad = Math.Max(Math.Max(1e-6, (tail.Max() - tail.Min()) * 0.6),
                            0.001 * Math.Abs(mid2));
                        double lo = mid2 - pad, hi = mid2 + pad;
                        string unitStr = string.IsNullOrEmpty(Unit) ? "" : " " + Unit;
                        // The band's centre is the mean of the last quarter of the goal values.
                        double avgNow = gv.Skip(gv.Count * 3 / 4).Average();
                        if (Tol > 0)   // the stop band around the recent mean
                        {
                            // The band's edges are clamped into the plot box, and the band is
                            // filled only when it has a positive height.
                            float _y0 = Math.Max(y0, ToY(avgNow * (1 + Tol), y0, h, lo, hi)),
                                _y1 = Math.Min(y0 + h, ToY(avgNow * (1 - Tol), y0, h, lo, hi));
                            if (_y1 > _y0)
                                using (var b = new SolidBrush(System.Drawing.Color.FromArgb(28, 229, 57, 53))) g.FillRectangle(b, x0 + 1, _y0, w - 1, _y1 - _y0);
                            TextRenderer.DrawText(g, "stop band ±" + Fmt.F(Tol * 100, "0.#") + " %", f, new Point(x0 + 4, (int)_y0 - ly - 1), System.Drawing.Color.FromArgb(198, 40, 40));
                        }
                        using (var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(211, 47, 47), 2.4f * S))
                        {
                            var seg = new System.Collections.Generic.List<PointF>();
                            // The open polyline flush: values off the scale break the line.
                            void Flush() { if (seg.Count > 1) g.DrawLines(pen, seg.ToArray()); seg.Clear(); }
                            // Starts at the first tenth of the values, and stops at the shorter of
                            // the x and goal lists. Values outside the scale end the current
                            // segment, so the line breaks instead of leaving the box.
                            for (int i = gv.Count / 10; i < Math.Min(git.Count, gv.Count); i++)
                            {
                                if (gv[i] < lo || gv[i] > hi) { Flush(); continue; }
                                seg.Add(new PointF(x0 + (float)(w * git[i] / imax), y0 + (float)(h * (hi - gv[i]) / (hi - lo))));
                            }
                            Flush();
                            // axis bounds + the latest value; the latest draws last so nothing paints over it
                            foreach (var (bound, y) in new[] { (hi, y0 + ly / 2f + 1), (lo, y0 + h - ly / 2f - 1) })
                            {
                                // The scale's upper and lower bounds are printed at the right
                                // edge, top and bottom.
                                string bs = Fmt.F(bound, "G3") + unitStr;
                                var bsz = TextRenderer.MeasureText(bs, f);
                                TextRenderer.DrawText(g, bs, f, new Point(x0 + w - bsz.Width - 2, (int)(y - ly / 2f)), System.Drawing.Color.FromArgb(229, 154, 154));
                            }
                            using (var bf = new System.Drawing.Font(f, FontStyle.Bold))
                            {
                                // Live runs show the latest value. A finished transient run with a
                                // mean shows that mean as a line over the averaged stretch. A
                                // finished run with more than ten values shows the mean of its
                                // last tenth: 500 values average items 450 to 499.
                                double show = gv.Last(); string label = "now";
                                if (Final && Transient && MeanNow is double mn && AvgFrom is double af0)
                                {   // the mean line spans the averaged stretch only
                                    show = mn; label = "tmean";
                                    float xa = x0 + (float)(w * af0 / imax), yx = ToY(show, y0, h, lo, hi);
                                    using (var rmp = new System.Drawing.Pen(System.Drawing.Color.FromArgb(127, 0, 0), 2.5f * S)) g.DrawLine(rmp, xa, yx, x0 + w, yx);
                                }
                                else if (Final && gv.Count > 10)
                                {
                                    int from = gv.Count - Math.Max(1, gv.Count / 10);
                                    show = gv.Skip(from).Average(); label = "mean";
                                    float xs = x0 + (float)(w * git[Math.Min(from, git.Count - 1)] / imax), ym = ToY(show, y0, h, lo, hi);
                                    using (var rmp = new System.Drawing.Pen(System.Drawing.Color.FromArgb(127, 0, 0), 2.5f * S)) g.DrawLine(rmp, xs, ym, x0 + w, ym);
                                }
                                string ns = label == "tmean" ? "mean " + Fmt.Sig4(show) + unitStr + " (averaged stretch)"
                                    : label == "mean" ? "mean " + Fmt.Sig4(show) + unitStr + " (last 10 %)" : "now " + Fmt.Sig4(show) + unitStr;
                                var nsz = TextRenderer.MeasureText(ns, bf);
                                // The label follows the shown value vertically but is kept 1.6
                                // rows inside the box, so it is never clipped.
                                float ny = Math.Max(y0 + ly * 1.6f, Math.Min(y0 + h - ly * 1.6f, ToY(show, y0, h, lo, hi)));
                                TextRenderer.DrawText(g, ns, bf, new Point(x0 + w - nsz.Width - 2, (int)(ny - ly - 2)), System.Drawing.Color.FromArgb(198, 40, 40));
                            }
                        }
                    }
                    var leg = new System.Collections.Generic.List<(string, System.Drawing.Color)>
                        { ("p (pressure)", System.Drawing.Color.FromArgb(30, 136, 229)), ("U (velocity)", System.Drawing.Color.FromArgb(67, 160, 71)) };
                    // The goal joins the legend only when it has at least two values.
                    if (gv.Count > 1) leg.Add(((gname ?? "goal") + (string.IsNullOrEmpty(Unit) ? "" : " [" + Unit + "]") + " (right axis)", System.Drawing.Color.FromArgb(229, 57, 53)));
                    int lx = x0 + w, ly2 = 2;
                    for (int i = leg.Count - 1; i >= 0; i--)
                    {
                        var sz = TextRenderer.MeasureText(g, leg[i].Item1, f);
                        lx -= sz.Width + ly + 10;
                        using (var pen = new System.Drawing.Pen(leg[i].Item2, 2)) g.DrawLine(pen, lx + 2, ly2 + ly / 2, lx + ly, ly2 + ly / 2);
                        TextRenderer.DrawText(g, leg[i].Item1, f, new Point(lx + ly + 4, ly2), System.Drawing.Color.DimGray);
                    }

                    // Draws one residual series on the log axis. Each value is clamped to 1 …
                    // 1e-6. Example: 3e-4 gives log10 ≈ −3.52, drawn 3.52/6 of the height down.
                    // Goal values instead go through ToY, which maps lo to the bottom and hi to
                    // the top.
                    void Line(System.Collections.Generic.List<double> v, System.Drawing.Color c, float width = 0f)
                    {
                        // A width of zero means the default stroke of 2 scaled px, used for p and
                        // U; the ShowAll lines pass their own thinner width.
                        float strokeWidth = width > 0f ? width : 2f * S;
                        var pts = new System.Collections.Generic.List<PointF>();
                        for (int i = 0; i < Math.Min(it.Count, v.Count); i++)
                        {
                            double lg = Math.Max(-6, Math.Min(0, Math.Log10(Math.Max(1e-12, v[i]))));   // clamped to the axis, 1 … 1e-6
                            pts.Add(new PointF(x0 + (float)(w * it[i] / imax), y0 + (float)(h * (-lg) / 6.0)));
                        }
                        if (pts.Count > 1) using (var pen = new System.Drawing.Pen(c, strokeWidth)) g.DrawLines(pen, pts.ToArray());
                    }
                    // Goal coordinates in the chart box.
                    float ToY(double val, int oy, int hh, double lo, double hi) => oy + (float)(hh * (hi - val) / (hi - lo));
                }
            }
        }
    }
}
