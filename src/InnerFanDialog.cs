/*
 * Edits one fan placed inside the part, made of a work plane, a blowing direction and a fan curve.
 * On OK it builds an InnerFan in Result, or the Remove button sets Removed instead. The
 * constructor tests every work plane once for a cut through the fluid. It also runs one Study to
 * find each plane's downstream side. Local functions share the plane list, the missing set and
 * that Study to fill the direction list and refresh the in-model preview. The preview is cleared
 * when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Inventor;

namespace Calsavel {
    /// <summary>
    /// A fan inside the part: a work plane across the flow and the fan's curve. The plane is the
    /// position (place it in Inventor where the fan sits); the fan fills the duct's cross-section
    /// where the plane cuts the flow, and the run finds its operating point.
    /// </summary>
    public sealed class InnerFanDialog : Form {
        readonly ComboBox plane = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly ComboBox way = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly FanEditor curve = new FanEditor();
        readonly Label err = new Label { AutoSize = true, ForeColor = Card.Bad },
            wayNote = new Label { AutoSize = true, ForeColor = Ui.Amber, MaximumSize = new Size(Ui.Px(420), 0) };
        readonly Label cutL = new Label { AutoSize = true, ForeColor = Ui.Note, Padding = new Padding(0, Ui.Px(2), 0, Ui.Px(4)) };
        /// <summary>
        /// Names of planes whose FanPreview.CutOf gave null when the dialog opened; it is filled
        /// only in the constructor, so moving a plane while the dialog is open does not update it.
        /// </summary>
        readonly HashSet<string> missing = new HashSet<string>();
        /// <summary>
        /// Set only by the OK button after the plane and curve pass their checks; Remove leaves it
        /// null but still closes with DialogResult.OK, so callers test Removed first.
        /// </summary>
        public InnerFan Result;
        public bool Removed;

        public InnerFanDialog(PartDocument doc, InnerFan cur, bool us, string preselect = null) {
            Text = "CalsavelCFD: Fan inside the part";
            Font = new Font("Segoe UI", 9f);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false; ShowIcon = false; ShowInTaskbar = false;
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = Card.Bg;
            Ui.AsPanel(this, "Fan inside the part");

            var t = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Padding = new Padding(Ui.Px(14)) };
            var note = new Label { AutoSize = true, MaximumSize = new Size(Ui.Px(440), 0), ForeColor = Card.Ink,
                Padding = new Padding(0, 0, 0, Ui.Px(8)),
                Text = "A fan inside the part, where a work plane cuts the flow. Place the work plane in Inventor (3D Model › Work Features › Plane) across the duct where the fan sits; the fan fills the duct's cross-section there. The run finds its operating point." };
            t.Controls.Add(note, 0, 0); t.SetColumnSpan(note, 2);

            // Item indexes in the plane combo follow this list one for one, because PlaneName and
            // the OK handler index back into it.
            var planes = doc.ComponentDefinition.WorkPlanes.Cast<WorkPlane>().Select(w => w.Name).ToList();
            foreach (string nm in planes) if (FanPreview.CutOf(doc, new InnerFan { Plane = nm }) == null) missing.Add(nm);
            // A plane that does not cross the fluid is marked as such in the list.
            plane.Items.AddRange(planes.Select(nm => (object)(missing.Contains(nm) ? nm + "   (does not cross the flow)" : nm)).ToArray());
            plane.Width = Ui.Px(300);
            // Selection falls back in this order: the preselected name, the current fan's plane,
            // the first plane that crosses the flow, then the first plane at all; with no planes
            // nothing is selected.
            string want = preselect ?? cur?.Plane;
            if (want != null && planes.Contains(want)) plane.SelectedIndex = planes.IndexOf(want);
            else { string crossing = planes.FirstOrDefault(nm => !missing.Contains(nm)); if (crossing != null) plane.SelectedIndex = planes.IndexOf(crossing); else if (planes.Count > 0) plane.SelectedIndex = 0; }
            // One analysis for the dialog, used for the blowing direction
            Study studyNow = Study.Analyse(doc);
            way.Width = Ui.Px(300);
            // The Focused test lets only a user's own change trigger a preview; when FillWay sets
            // the index while the plane combo has focus, this is skipped and the plane handler
            // previews once itself.
            way.SelectedIndexChanged += delegate { try { if (plane.SelectedIndex >= 0 && way.Focused) WayPreview(); } catch { } };
            var prow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) };
            prow.Controls.Add(plane); prow.Controls.Add(cutL);
            t.Controls.Add(L("Work plane:"), 0, 1); t.Controls.Add(prow, 1, 1);
            // Returning to the fan's saved plane restores its saved sign; any other plane gets 0,
            // which FillWay treats as the default first entry.
            plane.SelectedIndexChanged += delegate { string nm = PlaneName(); FillWay(nm, nm == cur?.Plane ? cur.Sign : 0); WayPreview(); };
            FillWay(PlaneName(), cur?.Sign ?? 0);
            FormClosed += delegate { FanPreview.Clear(doc); }; // the rings go with the dialog

            // Which way it blows: where the plane has a downstream side, the choice is downstream or
            // upstream; otherwise along or against the plane's normal.
            int DownSign(string nm) => nm == null ? 0 : InnerFans.DownstreamSign(doc, nm, studyNow);
            void FillWay(string nm, int sign) {
                way.Items.Clear();
                int ds = DownSign(nm);
                if (ds != 0) {
                    way.Items.AddRange(new object[] { "Toward the outlet (downstream)", "Toward the inlets (upstream, against the flow)" });
                    // Index 0 means downstream. Example: if ds is -1, a saved sign of -1 or 0
                    // picks index 0, and a saved sign of +1 picks index 1 (upstream).
                    way.SelectedIndex = sign == 0 || sign == ds ? 0 : 1;
                } else {
                    way.Items.AddRange(new object[] { "Along the plane's normal (+)", "Against the plane's normal (−)" });
                    way.SelectedIndex = sign < 0 ? 1 : 0;
                }
            }
            // Maps the list choice back to a sign along the plane normal; for example, with ds =
            // -1, index 0 gives -1 and index 1 gives +1, and without a downstream side index 1
            // gives -1.
            int WaySign(string nm) { int ds = DownSign(nm); return ds == 0 ? (way.SelectedIndex == 1 ? -1 : +1) : (way.SelectedIndex == 1 ? -ds : ds); }
            void WayPreview() {
                string nm = PlaneName(); if (nm == null) return;
                var probe = new InnerFan { Plane = nm, Sign = WaySign(nm) };
                wayNote.Text = DownSign(nm) != 0 && way.SelectedIndex == 1 ? "Against the flow: this fan pushes the air back toward the inlets. Only for a fan that works against the main flow on purpose." : "";
                if (missing.Contains(nm)) {
                    cutL.Text = "This plane does not cross the fluid region: choose another, or move it across the duct in Inventor.";
                    cutL.ForeColor = Card.Bad;
                    // Clears the rings so they no longer show the previous plane.
                    FanPreview.Clear(doc); // no cut, no fan: and say so (the rings were of the last plane)
                    return;
                }
                FanPreview.Cut cut = FanPreview.CutOf(doc, probe);
                // Counts how many separate fluid sections the plane meets at its origin and
                // normal, or 0 when there is no geometry; this only feeds the note below.
                var geometry = InnerFans.Geometry(doc, probe); int sections = geometry == null ? 0 : FanPreview.Section(doc, geometry.Value.origin, geometry.Value.normal).Count;
                cutL.ForeColor = Ui.Note;
                // cut.A is converted as square metres; for example, 0.01 shows as 100 cm² or 15.5
                // in². The invariant culture keeps the decimal point fixed.
                cutL.Text = cut == null ? "" : "Cuts the duct: " + (us ? cut.A * 1550.0031 : cut.A * 10000).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " " + (us ? "in²" : "cm²") + (sections > 1 ? $" (it cuts the fluid {sections} times: the cut nearest the plane's origin is used)" : "") + "; the arrow in the model shows which way it blows.";
                FanPreview.Show(doc, probe);
            }
            string PlaneName() => plane.SelectedIndex < 0 ? null : planes[plane.SelectedIndex];
            var wrow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) };
            wrow.Controls.Add(way); wrow.Controls.Add(wayNote);
            t.Controls.Add(L("Blows:"), 0, 2); t.Controls.Add(wrow, 1, 2);
            t.Controls.Add(L("Fan curve:"), 0, 3); t.Controls.Add(curve, 1, 3);
            curve.SetUnits(us);
            // With no current fan, both arguments are null and the editor starts empty.
            curve.SetCurve(cur?.Points, FanMath.IsLinear(cur?.Curve));
            t.Controls.Add(err, 1, 4);

            var btns = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Tag = "calsavel:bar" };
            var ok = new Button { Text = "OK", AutoSize = true };
            var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
            // DialogResult None keeps the button from closing the form on its own, and its click
            // handler closes it; the button is shown only when editing an existing fan.
            var remove = new Button { Text = "Remove the fan", AutoSize = true, Visible = cur != null, DialogResult = DialogResult.None };
            Card.AsPrimary(ok); Card.AsSecondary(cancel); Card.AsSecondary(remove);
            btns.Controls.AddRange(new Control[] { ok, cancel, remove });
            t.Controls.Add(btns, 0, 5); t.SetColumnSpan(btns, 2);

            ok.Click += delegate {
                // The checks run in order (a plane is chosen, it crosses the flow, the curve
                // parses), and each failure shows its message and keeps the dialog open.
                if (plane.SelectedIndex < 0) { err.Text = "Choose a work plane (or place one in Inventor first)."; return; }
                if (missing.Contains(planes[plane.SelectedIndex])) { err.Text = "Not saved: this plane does not cross the fluid region."; return; }
                var pts = curve.GetCurve(out var e);
                if (pts == null) { err.Text = e; return; }
                // The sign is worked out again from the saved plane at this moment, so it matches
                // what the last preview showed.
                Result = new InnerFan { Plane = planes[plane.SelectedIndex], Sign = WaySign(planes[plane.SelectedIndex]),
                    Curve = FanMath.WithLinear(Roles.CurveString(pts), curve.Linear) };
                DialogResult = DialogResult.OK; Close();
            };
            remove.Click += delegate { Removed = true; DialogResult = DialogResult.OK; Close(); };

            // Escape cancels and Enter runs the OK checks.
            CancelButton = cancel; AcceptButton = ok;
            Controls.Add(t);
            // With no work plane there is nothing to save, so OK is disabled and the message says
            // how to add one.
            if (planes.Count == 0) { err.Text = "This part has no work plane yet: place one in Inventor (3D Model › Work Features › Plane) where the fan sits."; ok.Enabled = false; }
            // The first preview waits until the form is on screen; errors are swallowed so a
            // failed preview never blocks the dialog.
            Shown += delegate { try { Ui.KeepOnScreen(this); WayPreview(); } catch { } };
        }

        /// <summary>
        /// A left-column caption, padded to line up with the controls beside it.
        /// </summary>
        static Label L(string t) => new Label { Text = t, AutoSize = true, Padding = new Padding(0, Ui.Px(5), Ui.Px(6), 0), ForeColor = Card.Ink };

        /// <summary>A snapshot of the dialog's choices.</summary>
        public string State => $"planes {plane.Items.Count} · selected {plane.SelectedItem} · blows {way.SelectedItem} · {curve.State}";
    }
}
