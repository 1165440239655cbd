/*
 * Keeps the boundary list, the current row, the viewer highlight and the editor in step, and turns
 * several rows or clicked faces into one multi-selection that a single setting can be applied to.
 * Reload re-analyses the part, rebuilds rows, refills the list view, picks curKey again and writes
 * the footer warnings; it then calls OnRowSelected, which highlights the row and fills the editor
 * between Freeze and Thaw. SetMultiFaces, SetMultiKeys and ToggleFace all route through SetMulti,
 * and ApplyMulti writes the tags inside Edit and then empties multi. The shared state is curKey,
 * rows, multi, hl, editMode, mode and the frozen counter.
 */
#pragma warning disable IDE0044
#pragma warning disable IDE0060
#pragma warning disable CA1416
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Inventor;
using Color = System.Drawing.Color;
using Point = Inventor.Point;

namespace Calsavel
{
    /// <summary>
    /// The boundary window: every boundary of the part in one list, a single editor below it,
    /// a live set of warnings, and a face becomes a selected row the moment it's clicked.
    /// </summary>
    public sealed partial class BoundaryWindow : Form
    {
        /// <summary>
        /// Searched afresh on each use, so it is null when curKey is null and also when no row in
        /// the current rows list carries that key, for example after a Reload dropped it.
        /// </summary>
        BRow Cur => curKey == null ? null : rows.FirstOrDefault(r => r.Key == curKey);

        /// <summary>
        /// Each clear has its own try, so a failure clearing the document selection still lets the
        /// highlight be cleared.
        /// </summary>
        void EndEdit()
        {
            try { doc.SelectSet.Clear(); } catch { }
            try { hl?.Clear(); } catch { }

            // Leaving the window must not keep a multi-selection around
            if (multi.Count > 0)
            {
                multi.Clear();
                oneBoundary.Visible = false;
            }
        }

        /// <summary>How many boundaries are selected at once.</summary>
        public int MultiCount => multi.Count;

        /// <summary>A row for one clicked face on its own.</summary>
        static BRow FaceRow(Face f) => new()
        {
            Key = "face:" + BoundaryModel.Key(f),
            Kind = "patch",
            Faces = [f],
            Body = f.Parent,
            Tag = Roles.Read(f),
            Label = "face",
        };

        /// <summary>Turns the given rows into a multi-selection: one editor for all of them.
        /// Fewer than two of them is an ordinary row again, like a plain click.</summary>
        public void SetMulti(IEnumerable<BRow> targets)
        {
            // Starts from empty on every call; callers that build on the current selection, like
            // ToggleFace, must pass a copy of multi, not multi itself.
            multi.Clear();
            foreach (var t in targets ?? [])
            {
                // Skips nulls (SetMultiKeys yields one for a key with no row), body and side rows,
                // and duplicates: a row whose face count matches an added row and whose every face
                // TransientKey is in it. Two rows for the same single face keep only the first.
                if (t is null || t.Kind is "body" or "side"
                    || multi.Any(m => m.Faces.Count == t.Faces.Count && m.Faces.All(a => t.Faces.Any(b => b.TransientKey == a.TransientKey)))) continue;
                multi.Add(t);
            }
            // With one row left, for instance after ToggleFace takes off the second face, that row
            // is dropped as well and the editor goes back to whatever Cur is; curKey is not moved
            // to it.
            if (multi.Count < 2)
            {
                multi.Clear();
                oneBoundary.Visible = false;
                OnRowSelected();
                return;
            }
            editMode = true;
            // the first one is the row shown in the editor, if there is a row for it
            int k = rows.FindIndex(r => r.Faces.Any(x => x.TransientKey == multi[0].Faces[0].TransientKey));
            if (k >= 0) curKey = rows[k].Key;
            // OnRowSelected highlights only Cur, so HighlightMulti has to run after it to replace
            // that highlight with every selected face.
            OnRowSelected();
            SetMode();
            foreach (var b in new[] { splitBtn, mergeBtn, removeBtn, pickBtn, allBtn, openingBtn })
                b.Visible = false; // set them all to the same boundary: Apply is the way to do it
            HighlightMulti();
        }

        /// <summary>The clicked faces become one multi-selection, each face a row of its own.</summary>
        public void SetMultiFaces(IEnumerable<Face> faces) => SetMulti(faces.Select(FaceRow));

        /// <summary>
        /// Runs when a type is chosen; only inlet and outlet get their value reset.
        /// </summary>
        void TypeChosen()
        {
            Role? r = SelectedRole();
            if (r is Role.Inlet or Role.Outlet)
            {
                var cur = Cur;
                // A new value is put in only when the chosen role differs from the stored tag's
                // role (or there is no current row), so changing the type back and forth on a
                // tagged inlet keeps its typed value.
                bool changed = cur == null ? r.HasValue : cur.Tag?.Role != r;
                if (changed) Put(value, ValueQ(r.Value, 0), Roles.Info(r.Value).Default);
            }
            SyncEditor();
            MarkDirty();
            // The swatch is only touched with the colour setting on; it is not hidden here when
            // the setting is off.
            if (UserSettings.Load().BoundaryColours)
            {
                swatch.Visible = true;
                swatch.ForeColor = BoundaryColours.Preview(r);
            }
        }

        /// <summary>Picks this boundary type in the editor, fills in its default value and puts the cursor there.
        /// False if this type is not in the list of this part.</summary>
        public bool PresetType(Role r)
        {
            // Maps the role to the combo index; a leading unset entry shifts it by one. With
            // typeRoles [Inlet, Outlet] and typeHasUnset true, Outlet gives index 2.
            int at = Array.IndexOf(typeRoles, r);
            if (at < 0 || type.Items.Count == 0) return false;
            type.SelectedIndex = at + (typeHasUnset ? 1 : 0);
            TypeChosen();
            try { BeginInvoke(() => { try { value.Focus(); value.SelectAll(); } catch { } }); } catch { } // once the call comes back, not now
            return true;
        }

        /// <summary>The text of the type box, so a caller can check which boundary type is chosen.</summary>
        public string TypeText => type.Text;

        /// <summary>One or more boundaries, as stored keys.</summary>
        public void SetMultiKeys(IEnumerable<string> keys)
            => SetMulti(keys.Select(k => rows.FirstOrDefault(r => r.Key == k)));
        /// <summary>Adds a face to the selection, or takes it off again if it is there already.</summary>
        public void ToggleFace(Face f)
        {
            // Clicking one face of a multi-face row does not take that row off, because a match
            // needs a row with exactly one face.
            if (multi.Count == 0 && Cur is { Kind: not ("body" or "side") }) multi.Add(Cur); // the selection in hand when the first one is added (never the whole part)
            int i = multi.FindIndex(m => m.Faces.Count == 1 && m.Faces[0].TransientKey == f.TransientKey);
            if (i >= 0) multi.RemoveAt(i); else multi.Add(FaceRow(f));
            // ToList makes a copy; SetMulti clears multi before it reads its argument, so passing
            // multi itself would give an empty selection.
            SetMulti(multi.ToList());
        }
        void HighlightMulti()
        {
            // A single row is highlighted by Highlight instead; failures in the viewer are
            // swallowed so the window keeps working.
            if (multi.Count < 2) return;
            try
            {
                hl?.Clear();
                foreach (var f in multi.SelectMany(m => m.Faces))
                    hl?.AddItem(f);
            }
            catch { }
        }

        // Whether the selected boundaries have different settings.
        bool MultiDiffers => multi.Count > 1
            && multi.Select(m => m.Tag == null ? "–" : $"{m.Tag.Role}|{m.Tag.Kind}|{m.Tag.Value:R}").Distinct().Count() > 1;

        void ApplyMulti(Roles.Tag t)
        {
            // Only a flow value can be split; for other kinds total stays 0 and is unused.
            double total = t.Kind == "flow" ? t.Value : 0;
            bool split = false;
            // The split question is only asked for an inlet set by flow rate; split is the answer
            // from Ui.Confirm.
            if (t.Role == Role.Inlet && t.Kind == "flow")
                split = Ui.Confirm("flow rate", $"The flow rate {Units.Show(Q.FlowRate, t.Value, us)} for {multi.Count} boundaries: for each of them, or in total (split by their areas)?", "In total, split by area", "For each one", this);
            // Summed before Edit runs, over every face of every selected row, as the denominator
            // of each share.
            double areaAll = multi.Sum(m => m.Faces.Sum(Geometry.AreaM2));
            Edit($"{multi.Count} boundaries", () =>
            {
                // The grouped path writes one tag for all faces through SetTag, so the per-area
                // split is not applied there.
                if (oneBoundary.Checked)
                {
                    // As one boundary: every face of the selection gets the same setting, grouped
                    var one = new BRow { Kind = "patch", Faces = multi.SelectMany(m => m.Faces).ToList() };
                    BoundaryModel.SetTag(doc, one, t);
                    return;
                }
                foreach (var m in multi)
                {
                    var mt = Roles.Copy(t);
                    // Example: 0.3 in total over rows of 1 m² and 2 m² gives 0.1 and 0.2, which
                    // add back to 0.3.
                    if (split && areaAll > 0) mt.Value = total * m.Faces.Sum(Geometry.AreaM2) / areaAll; // each one its share of the flow rate, so their sum is the one set here
                    // A multi-face row keeps its faces in one shared new group; a single-face row
                    // gets a fresh group id of its own.
                    string g = m.Faces.Count > 1 ? Roles.NewGroupId() : null;
                    foreach (var f in m.Faces) { Roles.Write(f, mt); Roles.SetGroup(f, m.Faces.Count > 1 ? g : Roles.NewGroupId()); }
                }
            }, keepFace: multi[0].Faces.FirstOrDefault());
            // Cleared after Edit, and keepFace was read from multi[0] before it, so Reload can
            // select the first applied face again.
            multi.Clear();
            oneBoundary.Visible = false;
            oneBoundary.Checked = false;
        }

        List<BRow> Selected()
        {
            // A merge in progress with two or more rows wins over the current row; otherwise it is
            // the current row or an empty list.
            if (merging.Count > 1) return merging;
            return Cur == null ? [] : [Cur];
        }

        void Reload(string keepKey, Face keepFace = null)
        {
            // loading stays true throughout the rebuild and is reset in finally even if the
            // analysis throws; OnRowSelected below runs only when nothing threw.
            loading = true;
            try
            {
                study = Study.Analyse(doc);
                rows = BoundaryModel.Build(doc, study, expanded);

                list.BeginUpdate();
                list.Items.Clear();
                foreach (var r in rows)
                {
                    var it = new ListViewItem(r.Dot) { UseItemStyleForSubItems = false };
                    // Four spaces per indent level plus a corner mark: a row at indent 2 shows
                    // eight spaces, then the mark and its label.
                    it.SubItems.Add(new string(' ', 4 * r.Indent) + (r.Indent > 0 ? "└ " : "") + r.Label);
                    it.SubItems.Add(r.TypeText);
                    it.SubItems.Add(r.ValueText ?? "");
                    it.SubItems.Add(r.DirText ?? "");
                    it.ForeColor = r.Dot == "✗" ? Color.FromArgb(217, 59, 59) : r.Dot == "!" ? Color.FromArgb(194, 122, 0) : r.Dot == "●" ? Color.FromArgb(67, 160, 71) : Color.Gray;
                    // Only the type column goes grey for an untagged boundary, so its status
                    // colour stays readable.
                    if (r.Tag is null && r.Kind is not ("body" or "side")) it.SubItems[2].ForeColor = Color.Gray;
                    list.Items.Add(it);
                }
                list.EndUpdate();
                FitColumns();

                // Priority: the non-body row holding keepFace, then keepKey, then the previous
                // curKey.
                int i = keepFace != null ? rows.FindIndex(r => r.Faces.Any(f => f.TransientKey == keepFace.TransientKey) && r.Kind != "body")
                      : keepKey != null ? rows.FindIndex(r => r.Key == keepKey)
                      : rows.FindIndex(r => r.Key == curKey);
                // A face found only in a body row still selects that body row rather than nothing.
                if (i < 0 && keepFace != null) i = rows.FindIndex(r => r.Faces.Any(f => f.TransientKey == keepFace.TransientKey));
                // Falls back to the first row, or to null when there are no rows.
                curKey = i >= 0 ? rows[i].Key : rows.FirstOrDefault()?.Key;

                int unset = BoundaryModel.UnsetFaces(rows);
                var issues = study.Issues.Where(i => i.Blocking).ToList();
                var miss = issues.Where(i => Study.IsMissingInletOutlet(i.Message)).ToList();
                var other = issues.Except(miss).ToList();
                var lines = new List<string>();
                if (miss.Count > 0)
                    lines.Add("Set at least one inlet and one outlet: double-click a face above."
                        + (HeatHere && (study.Flow?.Gravity ?? false) ? " (Natural convection without a fan: the bottom opening as an inlet at 0 Pa total pressure, the top as an outlet.)" : ""));
                if (unset > 0) lines.Add(unset == 1 ? "1 face not set: it is a wall" : $"{unset} faces not set: they are walls");
                string warnings = string.Join("\n", lines);
                footer.Text = warnings;
                // In edit mode the help text belongs to the editor and is left alone.
                if (!editMode)
                {
                    help.Text = miss.Count > 0 ? "" : "Double-click a boundary in the tree to edit it.";
                    help.Visible = help.Text.Length > 0;
                }
                footer.ForeColor = Ui.Note;
                // Other blocking issues replace the footer: the first three messages, a count of
                // the rest, a hint when any has faces, then the earlier warnings. Five issues show
                // three lines and "… and 2 more".
                if (other.Count > 0)
                {
                    footer.Text = string.Join("\n", other.Take(3).Select(i => i.Message))
                                + (other.Count > 3 ? $"\n… and {other.Count - 3} more" : "")
                                + (other.Any(i => i.Faces.Count > 0) ? "   (click to go there)" : "")
                                + (warnings.Length > 0 ? "\n" + warnings : "");
                    footer.ForeColor = Ui.Amber;
                }
                // At least Ui.Px(300) wide, otherwise the client width less Ui.Px(260); height 0
                // leaves it free to wrap.
                footer.MaximumSize = new Size(Math.Max(Ui.Px(300), ClientSize.Width - Ui.Px(260)), 0);
                openingBtn.Visible = study.Type == FlowType.Internal && study.Fluid == null; // an opening only bounds an internal flow
                innerFanBtn.Visible = false;
            }
            finally { loading = false; }
            OnRowSelected();
        }

        /// <summary>Room enough for the text, without the window growing too wide.</summary>
        void FitColumns()
        {
            // Column 0 is left as it is. Each other column gets the larger of content width plus
            // 12 and header text plus 16, capped at 440, all in Ui.Px. Content 100 with a header
            // of 80 gives 112.
            if (!list.IsHandleCreated) return;
            for (int i = 1; i < list.Columns.Count; i++)
            {
                list.AutoResizeColumn(i, ColumnHeaderAutoResizeStyle.ColumnContent);
                int byHeader = TextRenderer.MeasureText(list.Columns[i].Text, list.Font).Width + Ui.Px(16);
                list.Columns[i].Width = Math.Min(Math.Max(list.Columns[i].Width + Ui.Px(12), byHeader), Ui.Px(440));
            }
        }

        void OnRowSelected()
        {
            var r = Cur;
            ClearError();
            // In pick, dir and opening mode the help text is left as it is.
            if (mode != "pick" && mode != "dir" && mode != "opening")
            {
                help.Text = HelpText;
                help.ForeColor = Color.DimGray;
            }
            Highlight(r);
            FillEditor(r);
        }

        void GoToProblem()
        {
            // The first face of the first blocking issue that names any; nothing happens if none
            // does.
            Face face = study?.Issues.Where(i => i.Blocking).SelectMany(i => i.Faces).FirstOrDefault();
            if (face is not null) FocusFace(face);
        }

        void ShowError(string msg)
        {
            errL.Text = msg;
            // The label shows only for a non-empty message, but the value box is tinted either
            // way.
            errL.Visible = !string.IsNullOrEmpty(msg);
            value.BackColor = Color.FromArgb(255, 241, 214);
            Refuse(msg, flashFan: false);
        }

        void ClearError()
        {
            errL.Text = "";
            errL.Visible = false;
            value.BackColor = SystemColors.Window;
            // Both the value and the vector box are reset, whichever one ShowError or another path
            // tinted.
            vec.BackColor = SystemColors.Window;
            refuseL.Visible = false;
        }

        void Refuse(string msg, bool flashFan = true)
        {
            refuseL.Text = "Not saved: " + msg;
            refuseL.MaximumSize = new Size(Ui.Px(380), 0);
            refuseL.Visible = !string.IsNullOrEmpty(msg);
            // A fan editor that holds the refused value flashes red a few times.
            if (flashFan && fanEd.Visible)
            {
                // Six ticks of 160 ms: k 0, 2 and 4 tint the fan editor red and 1, 3 and 5 clear
                // it, so about a second with three flashes. On the sixth tick the timer stops,
                // disposes itself and leaves the colour transparent.
                var f = new System.Windows.Forms.Timer { Interval = 160 };
                int k = 0;
                f.Tick += (_, _) =>
                {
                    fanEd.BackColor = k++ % 2 == 0 ? Color.FromArgb(255, 224, 224) : Color.Transparent;
                    if (k >= 6) { f.Stop(); f.Dispose(); fanEd.BackColor = Color.Transparent; }
                };
                f.Start();
            }
        }

        /// <summary>Says what a boundary's setting means.</summary>
        static string Explain(Role? r, Study st, BRow row) => r switch
        {
            Role.Inlet => "Inlet: the flow enters here, at the velocity, flow rate or wind profile you set." + (st.Type == FlowType.ExternalBox && st.GroundSide == null ? " For the EN 1991-1-4 wind profile, set a Ground face (the box's bottom side)." : ""),
            Role.Outlet => "Outlet: the flow leaves here at a fixed pressure. Use it where the flow goes out (behind the part, a duct's end).",
            Role.OpenFarField => "Open (far field): a side far from the part where the fluid can go in or out freely at ambient pressure. Use it on box sides and the top that are far away.",
            Role.Wall => "Wall (no-slip): a real wall; the fluid sticks to it (friction).",
            Role.SlipSymmetry => "Wall (slip) / symmetry: a wall without friction, or a mirror plane (half models). Also used for box sides that only guide the flow.",
            Role.Ground => "Ground: the earth under the wind, with its terrain (roughness). With a Ground face, the inlet can use the EN 1991-1-4 wind profile.",
            _ => row is { Indent: 0, Kind: not "body" } ? "Not set: treated as a wall (no-slip)." : "",
        };

        void Highlight(BRow r)
        {
            // Viewer failures are swallowed so a bad face does not break row selection.
            try
            {
                if (hl is null) return;
                hl.Clear();
                if (r is null) return;
                // An opening is shown by its edge, a side row highlights nothing, and a body row
                // highlights its faces but is never zoomed to.
                if (r.Kind == "opening" && r.Edge is not null) hl.AddItem(r.Edge);
                else if (r.Kind != "side") foreach (var f in r.Faces) hl.AddItem(f);
                if (r.Kind != "side" && r.Kind != "body") ZoomIfHidden(r);
            }
            catch { }
        }

        void ZoomIfHidden(BRow r)
        {
            double[] P(Point cc) => [cc.X, cc.Y, cc.Z];
            Camera cam = app.ActiveView.Camera;
            // The current view size at the target, used to test whether the boundary is visible.
            cam.GetExtents(out double viewW, out double viewH);

            double[] eye = P(cam.Eye), tgt = P(cam.Target), up = [cam.UpVector.X, cam.UpVector.Y, cam.UpVector.Z];
            // A camera frame: look from eye to target, right across it, down across both; only the
            // magnitude along right and down is compared, so their signs do not matter.
            double[] look = Geometry.Unit(Geometry.Sub(tgt, eye));
            double[] right = Geometry.Unit(Geometry.Cross(look, up));
            double[] down = Geometry.Unit(Geometry.Cross(right, look));

            double xMin = 1e30, yMin = 1e30, zMin = 1e30, xMax = -1e30, yMax = -1e30, zMax = -1e30;
            IEnumerable<Box> boxes = r.Edge is null
                ? r.Faces.Select(f => f.Evaluator.RangeBox)
                : [r.Edge.Evaluator.RangeBox];
            foreach (var b in boxes)
            {
                xMin = Math.Min(xMin, b.MinPoint.X); yMin = Math.Min(yMin, b.MinPoint.Y);
                zMin = Math.Min(zMin, b.MinPoint.Z); xMax = Math.Max(xMax, b.MaxPoint.X);
                yMax = Math.Max(yMax, b.MaxPoint.Y); zMax = Math.Max(zMax, b.MaxPoint.Z);
            }
            // No boxes leave the minimum above the maximum, so there is nothing to show.
            if (xMin > xMax) return;
            double[] mid = [(xMin + xMax) / 2, (yMin + yMax) / 2, (zMin + zMax) / 2];

            // Corners and centre of the box: if any of them is in view, the camera stays put.
            // Otherwise the view moves to the boundary, zoomed out to three times its size if it is larger than the view.
            bool inView = false;
            // 27 points: each of min, max and middle on every axis, measured from the target along
            // right and down against half the view size. Depth is not tested.
            foreach (double dx in new[] { xMin, xMax, mid[0] }) foreach (double dy in new[] { yMin, yMax, mid[1] })
            foreach (double dz in new[] { zMin, zMax, mid[2] })
            {
                double[] p = Geometry.Sub([dx, dy, dz], tgt);
                if (Math.Abs(Geometry.Dot(p, right)) <= viewW / 2 && Math.Abs(Geometry.Dot(p, down)) <= viewH / 2) inView = true;
            }
            if (inView) return; // already in view: leave the zoom alone
            // The largest side of the box, and the present eye-to-target distance so the move
            // keeps the same distance and direction.
            double part = Math.Max(xMax - xMin, Math.Max(yMax - yMin, zMax - zMin));
            double dist = Math.Sqrt(Geometry.Dot(Geometry.Sub(tgt, eye), Geometry.Sub(tgt, eye)));
            cam.Target = app.TransientGeometry.CreatePoint(mid[0], mid[1], mid[2]);
            cam.Eye = app.TransientGeometry.CreatePoint(mid[0] - look[0] * dist, mid[1] - look[1] * dist, mid[2] - look[2] * dist);
            // Extents only ever grow, keeping the aspect ratio. With part 2, viewW 4 and viewH 3,
            // 6 exceeds 4 and the extents become 6 by 4.5.
            if (part * 3 > viewW) cam.SetExtents(part * 3, part * 3 * viewH / Math.Max(viewW, 1e-9));
            cam.Apply();
        }

        public string TempForTest(int i, double c)
        {
            // Drives the window as a click would: shows row i, types a temperature in invariant
            // culture and presses OK, pumping messages between steps. It then reports the fluid
            // state from a fresh analysis.
            ShowKey(KeyAt(i));
            System.Windows.Forms.Application.DoEvents();
            tempBox.Text = c.ToString(CultureInfo.InvariantCulture);
            System.Windows.Forms.Application.DoEvents();
            okBtn.PerformClick();
            System.Windows.Forms.Application.DoEvents();
            var st = Study.Analyse(doc);
            var fl = Job.Fluid(st);
            return $"fluid {fl.Item1} · {fl.Item4:0.###} °C · rho {fl.Item2:0.####} · nu {fl.Item3:0.###e0} · inlets "
                 + string.Join(", ", st.Inlets.Select(p => $"{p.Patch} {p.TempC}"));
        }

        public string OpenCountForTest(int i)
        {
            // Counters are zeroed first so the result counts only the opening of row i; about 300
            // ms of message pumping lets pending paints and layouts finish.
            Repaints = Relayouts = 0;
            ShowKey(KeyAt(i));
            for (int k = 0; k < 10; k++) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(30); }
            return $"repaints {Repaints} · relayouts {Relayouts} · {Width}x{Height}";
        }
        void Freeze()
        {
            // In the test mode, calls are still counted so Thaw stays balanced, but redraw is
            // never suppressed.
            if (NoFreezeForTest) { frozen++; return; }
            // Only the outermost call suspends drawing and layout; nested calls just raise the
            // count.
            if (frozen++ > 0 || !IsHandleCreated) return;
            try { SendMessage(Handle, 0x000B, nint.Zero, nint.Zero); } catch { }
            SuspendLayout();
        }

        void Thaw()
        {
            // Inner thaws return early; the reset to 0 stops an extra Thaw from driving the count
            // negative.
            if (--frozen > 0) return;
            frozen = 0;
            if (NoFreezeForTest) return;
            ResumeLayout(true);
            if (!IsHandleCreated) return;
            try { SendMessage(Handle, 0x000B, (nint)1, nint.Zero); } catch { }
            // Invalidate with children and Update repaint everything at once, since nothing was
            // drawn while frozen.
            Invalidate(true);
            Update();
        }

        void FillEditor(BRow r)
        {
            // finally thaws even when FillEditorCore throws, so the window cannot stay frozen.
            Freeze();
            try { FillEditorCore(r); }
            finally { Thaw(); }
        }
    }
}
