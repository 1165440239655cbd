/*
 * Holds the event handlers of the request page and the results page, grouped in small nested
 * classes that each keep references to the window and to the controls they act on.
 * RequestPageLayout sizes the brief box, the format chips and the scroll area and places the
 * splitter, ChipToggle keeps format choices consistent, ResultFormat turns one run's figures into
 * text in SI or US units with their uncertainty, and RunBar and AnswerBox act on a finished run's
 * folder. StageHandlers serves the result card, the saved-view list, the tray of starred views and
 * its outline. Handlers that change saved views write the store and then refill the views list and
 * the tray so both show the same state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace Calsavel
{
    public sealed partial class PostWindow : Form
    {
        #region The page

        /// <summary>Sizing of the request page: the brief grows with its text, the chips take what they need.</summary>
        private sealed partial class RequestPageLayout
        {
            /// <summary>
            /// Runs on every layout of the page; the row heights and scroll size it sets cause
            /// further layout passes.
            /// </summary>
            internal void LayoutPage(object s, LayoutEventArgs e)
            {
                // Guards against re-entry, since changing row styles and AutoScrollMinSize below
                // raises Layout again from inside this handler.
                if (sizing) return;
                sizing = true;
                try
                {
                    int width = Math.Max(Ui.Px(200), rep.ClientSize.Width - rep.Padding.Horizontal);
                    // Below 600 scaled pixels the chips go in two columns, otherwise four; they
                    // are only re-laid when the count changes.
                    int cols = width < Ui.Px(600) ? 2 : 4;
                    if (cols != chipCols && chipRows.Count > 0)
                        LayOutChips(cols);
                    TextBox brief = window.brief;
                    // Measures the brief at the width available, with one extra character appended
                    // to its text.
                    Size text = TextRenderer.MeasureText(brief.Text + "W", brief.Font, new Size(Math.Max(50, width - Ui.Px(8)), 0), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
                    // Lines are clamped to 3..10; a measured height of 4 font lines gives 5 lines,
                    // leaving one spare line below the text.
                    int lines = Math.Max(3, Math.Min(10, text.Height / Math.Max(1, brief.Font.Height) + 1));
                    float briefHeight = lines * brief.Font.Height + Ui.Px(10);
                    // Row heights are only written when they differ by more than a pixel, so a
                    // pass that changes nothing does not start another.
                    if (Math.Abs(rep.RowStyles[1].Height - briefHeight) > 1f)
                        rep.RowStyles[1].Height = briefHeight;
                    // At the 10-line cap the box stops growing and scrolls instead.
                    brief.ScrollBars = lines >= 10 ? ScrollBars.Vertical : ScrollBars.None;
                    float chipsHeight = chips.Visible ? chips.GetPreferredSize(new Size(width, 0)).Height + 2 : 0;
                    if (Math.Abs(rep.RowStyles[2].Height - chipsHeight) > 1f)
                        rep.RowStyles[2].Height = chipsHeight;
                    // Labels that wrap, marked by a non-zero maximum width, are given the current
                    // width.
                    foreach (Control c in rep.Controls)
                        if (c is Label l && l.MaximumSize.Width > 0)
                            l.MaximumSize = new Size(width, 0);
                    // The scroll height is the sum of padding, the brief row, the chip row,
                    // MinMade and the preferred heights of the controls in rows 0, 3 and 4.
                    int total = rep.Padding.Vertical + (int)rep.RowStyles[1].Height + (int)chipsHeight + MinMade;
                    foreach (Control c in rep.Controls)
                    {
                        int row = rep.GetPositionFromControl(c).Row;
                        if (row == 0 || row >= 3 && row <= 4)
                            total += c.GetPreferredSize(new Size(width, 0)).Height + c.Margin.Vertical;
                    }
                    // A zero width means only vertical scrolling is asked for.
                    Size min = new Size(0, total);
                    if (rep.AutoScrollMinSize != min)
                        rep.AutoScrollMinSize = min;
                    if (rep.HorizontalScroll.Visible)
                    {
                        // If a horizontal scrollbar still appears, snap back to the left edge; the
                        // getter's Y is negative while the setter expects a positive offset, hence
                        // the negation to keep the vertical position.
                        rep.HorizontalScroll.Value = 0;
                        rep.AutoScrollPosition = new Point(0, -rep.AutoScrollPosition.Y);
                    }
                }
                finally
                {
                    sizing = false;
                }
            }

            internal void RelayoutPage(object s, EventArgs e)
            {
                rep.PerformLayout();
            }

            internal void PaintRowLine(object s, PaintEventArgs e)
            {
                using (Pen line = new Pen(Card.Line))
                    e.Graphics.DrawLine(line, 0, 0, mrow.Width, 0);
            }

            internal void FitNote(object s, LayoutEventArgs e)
            {
                int width = Math.Max(Ui.Px(160), mrow.ClientSize.Width - Ui.Px(14));
                if (window.aiNote.MaximumSize.Width != width)
                    window.aiNote.MaximumSize = new Size(width, 0);
            }

            internal void PlaceSplitter(object s, EventArgs e)
            {
                try
                {
                    split.Panel1MinSize = Ui.Px(440);
                    split.Panel2MinSize = Ui.Px(420);
                    // The splitter sits at the saved fraction of the window width, clamped so each
                    // side keeps its minimum. Example: width 1200 and fraction 0.5 give 600.
                    split.SplitterDistance = Math.Max(Ui.Px(440), Math.Min(window.ClientSize.Width - Ui.Px(420), (int)(window.ClientSize.Width * frac)));
                }
                catch
                {
                }
            }

            internal void KeepSplitFraction(object s, SplitterEventArgs e)
            {
                // Skipped at zero width, which would divide by zero.
                if (window.ClientSize.Width > 0)
                    window.splitFrac = (double)split.SplitterDistance / window.ClientSize.Width;
            }
        }

        /// <summary>A format chip: a video needs a movie format, and only one of the two reports is made.</summary>
        private sealed class ChipToggle
        {
            public string key;
            public CheckBox box;
            public RequestPageLayout page;

            internal void Checked(object s, EventArgs e)
            {
                // Only reacts to a chip being turned on; turning one off changes nothing else.
                if (!box.Checked) return;
                PostWindow window = page.window;
                // A video chip needs a movie format; if neither mp4 nor gif is on, mp4 is switched
                // on.
                if (key.Contains("video") && !window.formats["mp4"].Checked && !window.formats["gif"].Checked)
                    window.formats["mp4"].Checked = true;
                // The two report chips, matched by their caption text, are exclusive: checking one
                // unchecks the other.
                if (box.Text == "2-page summary" || box.Text == "Full technical report")
                {
                    foreach (CheckBox other in window.chipButtons)
                        if (other != box && (other.Text == "2-page summary" || other.Text == "Full technical report"))
                            other.Checked = false;
                }
            }
        }

        /// <summary>How the figures of one run read: units, convergence and mesh uncertainty.</summary>
        private sealed class ResultFormat
        {
            public bool hasPrec;
            public JsonElement prec;
            public Dictionary<string, double> meshU;
            public bool us;
            public PostWindow window;
            public RunInfo r;

            internal string ConvergenceText(params string[] keys)
            {
                // Returns null when the run has no precision data or no "bands_pct" entry.
                if (!hasPrec || !prec.TryGetProperty("bands_pct", out JsonElement bands))
                    return null;
                double? worst = null;
                // A key ending in '*' matches every band name starting with the rest; other keys
                // must match exactly. The worst matching band is kept, starting from 0 once
                // anything matches.
                foreach (JsonProperty p in bands.EnumerateObject())
                    if (keys.Any(k => k.EndsWith("*") ? p.Name.StartsWith(k.TrimEnd('*')) : p.Name == k))
                        worst = Math.Max(worst.GetValueOrDefault(), p.Value.GetDouble());
                if (!worst.HasValue)
                    return null;
                // Values under 0.1 % read as "< ±0.1 %".
                return worst < 0.1 ? "< ±0.1 % (convergence)" : "± " + Fmt.F(worst, "0.#") + " % (convergence)";
            }

            internal string UncertaintyText(string conv, string meshKey)
            {
                // The mesh part is present only when this quantity has a mesh uncertainty; the
                // result joins whichever parts exist, or is null when neither does.
                string mesh = meshU != null && meshU.TryGetValue(meshKey, out double u)
                    ? u < 0.1 ? "< ±0.1 % (mesh)" : "± " + Fmt.F(u, "0.#") + " % (mesh)"
                    : null;
                if (conv == null)
                    return mesh;
                return mesh != null ? conv + " " + mesh : conv;
            }

            internal string ForceText(double si)
            {
                return Units.Show(Q.Force, si, us);
            }

            internal string FilmText(JsonElement x)
            {
                double? h = Num(x, "h_W_m2K");
                if (!h.HasValue)
                    return "";
                double value = h.Value;
                // The value is read in W/m²·K and multiplied by 0.17611 for BTU/h·ft²·°F when US
                // units are on; with no h value the text is empty.
                return " · h " + Fmt.SigN(us ? value * 0.17611 : value, 3) + " " + (us ? "BTU/h·ft²·°F" : "W/m²·K");
            }

            internal string TemperatureText(double c)
            {
                return Units.Show(Q.Temperature, c, us);
            }

            /// <summary>
            /// A temperature difference, so conversion to °F is the factor 1.8 alone, with no 32°
            /// offset.
            /// </summary>
            internal string DeltaText(double k, int d = 2)
            {
                if (!us)
                    return Fmt.SigN(k, d) + " K";
                return Fmt.SigN(k * 1.8, d) + " °F";
            }

            internal void RunAction(string a)
            {
                // Passes the action name and this run's job folder to the Act subscribers, inside
                // the window's Guard.
                window.Guard(() => Act?.Invoke(a, r.JobFolder));
            }
        }

        /// <summary>Flows worth a mention: above 3 and above the total by more than one.</summary>
        private sealed class FlowFilter
        {
            public double totB;

            internal bool IsHigh(JsonProperty x)
            {
                // Only "flow …" entries other than "flow total" count; the threshold is the larger
                // of 3 and totB + 1, e.g. totB 2.5 gives 3.5 and totB 1 gives 3.
                if (x.Name.StartsWith("flow ") && x.Name != "flow total")
                    return x.Value.GetDouble() > Math.Max(3d, totB + 1d);
                return false;
            }
        }

        private sealed class FlowMatch
        {
            public JsonProperty flow;

            internal bool Matches(JsonElement x)
            {
                // Drops the five-character "flow " prefix from the property name to compare with
                // the element's name.
                return x.GetProperty("name").GetString() == flow.Name.Substring(5);
            }
        }

        /// <summary>The buttons under a finished run: its files, its folder, and make it again.</summary>
        private sealed class RunBar
        {
            public PostWindow window;
            public string dir;
            public FlowLayoutPanel bar;
            public string first;
            public JsonElement rq;

            internal void AddButton(string text, Action a, bool on = true)
            {
                Button b = new Button() { Text = text, AutoSize = true, Margin = new Padding(0, 2, 4, 0), Enabled = on };
                b.Click += delegate { a(); };
                bar.Controls.Add(b);
            }

            internal void ShowFirst()
            {
                // Opens Explorer with the run's first file selected.
                Process.Start("explorer.exe", "/select,\"" + first + "\"");
            }

            internal void OpenFolder()
            {
                Process.Start("explorer.exe", "\"" + dir + "\"");
            }

            /// <summary>
            /// Prepares the request page for a change request based on this run: the earlier id
            /// from source.txt, if present, and the earlier brief are kept on the window, and the
            /// brief box is cleared for the new instructions.
            /// </summary>
            internal void MakeAgain()
            {
                string source = File.Exists(Path.Combine(dir, "source.txt")) ? File.ReadAllText(Path.Combine(dir, "source.txt")).Trim() : null;
                window.previousId = source;
                window.previousBrief = RequestText(rq);
                // When Str gives nothing for "formats" but the request object has that property,
                // it is read as an array of format keys and each chip is checked exactly when its
                // key is listed.
                if (Str(rq, "formats") == null && rq.ValueKind == JsonValueKind.Object && rq.TryGetProperty("formats", out JsonElement formats))
                {
                    foreach (KeyValuePair<string, CheckBox> kv in window.formats)
                        kv.Value.Checked = formats.EnumerateArray().Any(x => x.GetString() == kv.Key);
                }
                window.brief.Text = "";
                window.brief.Focus();
                window.make.Text = "Make it again";
                window.aiNote.Text = "Say what should change; the rest stays as it was.";
            }
        }

        private sealed class AnswerBox
        {
            public TextBox box;
            public RunBar bar;

            internal void Send(object s, EventArgs e)
            {
                // An empty answer is not sent; focus goes back to the box.
                if (box.Text.Trim().Length == 0)
                {
                    box.Focus();
                    return;
                }
                bar.window.Answer(bar.dir, box.Text.Trim());
            }
        }

        /// <summary>The result card, the views and the tray.</summary>
        private sealed partial class StageHandlers
        {
            public PostWindow window;
            public TableLayoutPanel r1;
            public Button showV;
            public Button ren;
            public Button del;

            internal void OpenPath(object s, EventArgs e)
            {
                if (window.pathFile != null && File.Exists(window.pathFile))
                    OpenFile(window.pathFile);
            }

            internal void Compare(object s, LinkLabelLinkClickedEventArgs e)
            {
                window.Guard(() => CompareWindow.Open(window.doc));
            }

            internal void FitResult(object s, LayoutEventArgs e)
            {
                int width = Math.Max(Ui.Px(240), r1.ClientSize.Width - r1.Padding.Horizontal);
                window.FitMeasure(width);
                window.FitParam(width);
                WrapIn(window.aiRev, width - window.aiRev.Padding.Horizontal - Ui.Px(24));
                if (window.verdict.MaximumSize.Width != width)
                    window.verdict.MaximumSize = new Size(width, 0);
                window.tiles.MaximumSize = new Size(width, 0);
                if (window.qualityHost.Width != width)
                    window.qualityHost.Width = width;
            }

            internal void Pick(object s, EventArgs e)
            {
                window.Guard(() =>
                {
                    // The same button starts a pick and, pressed again while picking, finishes it.
                    if (window.picking)
                    {
                        window.FinishPick();
                        return;
                    }
                    window.StartPick();
                });
            }

            internal void CancelPick(object s, EventArgs e)
            {
                window.StopPick("Cancelled: no cut made.");
            }

            internal void AddViewWith(object s, EventArgs e)
            {
                window.Guard(() => window.AddView(true));
            }

            internal void AddViewWithout(object s, EventArgs e)
            {
                window.Guard(() => window.AddView(false));
            }

            internal void OpenPicture(object s, LinkLabelLinkClickedEventArgs e)
            {
                if (window.lastPicture != null)
                    OpenFile(window.lastPicture);
            }

            internal void ShowPicture(object s, LinkLabelLinkClickedEventArgs e)
            {
                if (window.lastPicture != null)
                    Process.Start("explorer.exe", "/select,\"" + window.lastPicture + "\"");
            }

            internal async void ShowView(object s, EventArgs e)
            {
                await window.GuardAsync(window.ShowSelectedView);
            }

            internal void ViewChecked(object s, ItemCheckedEventArgs e)
            {
                try
                {
                    // Checks changed while the list is being filled are not user actions and are
                    // ignored.
                    if (window.filling) return;
                    SavedView v = e.Item?.Tag as SavedView;
                    if (v == null) return;
                    v.Star = e.Item.Checked;
                    // A newly starred view with no order yet goes to the end of the tray, one past
                    // the highest order.
                    if (v.Star && v.Order == 0)
                        v.Order = window.Store.Views.Max(x => x.Order) + 1;
                    window.SaveStore();
                    // The tray and labels are refilled after the check event has finished, not
                    // inside it.
                    window.BeginInvoke(new Action(() =>
                    {
                        window.FillTray();
                        window.ViewLabels();
                    }));
                }
                catch (Exception ex)
                {
                    Log.Write("tick view: " + ex);
                }
            }

            internal void SyncViewButtons()
            {
                // Show, rename and delete are enabled only when a selected item carries a saved
                // view.
                bool any = window.viewList.SelectedItems.Cast<ListViewItem>().Any(i => i.Tag is SavedView);
                showV.Enabled = ren.Enabled = del.Enabled = any;
            }

            internal void ViewSelected(object s, EventArgs e)
            {
                window.syncViewButtons();
            }

            internal async void ViewActivated(object s, EventArgs e)
            {
                await window.GuardAsync(window.ShowSelectedView);
            }

            internal void RenameView(object s, EventArgs e)
            {
                window.Guard(() =>
                {
                    SavedView v = window.viewList.SelectedItems.Cast<ListViewItem>().FirstOrDefault()?.Tag as SavedView;
                    if (v == null) return;
                    string name = Ui.Ask("rename view", "Name of the view:", v.Name);
                    // A blank or cancelled name leaves the view unchanged.
                    if (string.IsNullOrWhiteSpace(name)) return;
                    v.Name = name.Trim();
                    window.SaveStore();
                    window.FillViews();
                    window.FillTray();
                });
            }

            internal void DeleteView(object s, EventArgs e)
            {
                window.Guard(() =>
                {
                    SavedView v = window.viewList.SelectedItems.Cast<ListViewItem>().FirstOrDefault()?.Tag as SavedView;
                    if (v == null) return;
                    if (!Ui.Confirm("delete view", "Delete the view \"" + v.Name + "\"?", "Delete", "Keep", window)) return;
                    window.Store.Views.Remove(v);
                    // The thumbnail file is deleted on a best-effort basis; a failure does not
                    // stop the view from being removed.
                    try { File.Delete(window.ThumbFile(v)); } catch { }
                    window.thumbs.Images.RemoveByKey(v.Id);
                    window.SaveStore();
                    window.FillViews();
                    window.FillTray();
                });
            }

            internal void FitExplore(TableLayoutPanel t)
            {
                t.Layout += delegate (object s, LayoutEventArgs e)
                {
                    int width = Math.Max(Ui.Px(200), t.ClientSize.Width - t.Padding.Horizontal - Ui.Px(4));
                    FitWidths(t, width);
                    // The status label's maximum width follows the table width less 140 scaled
                    // pixels, but never below 160.
                    if (window.exploreStatus.MaximumSize.Width != width - Ui.Px(140))
                        window.exploreStatus.MaximumSize = new Size(Math.Max(Ui.Px(160), width - Ui.Px(140)), 0);
                };
            }

            internal void SyncTrayCaption(object s, EventArgs e)
            {
                // The filling flag is raised while the caption box is written so SaveCaption does
                // not store that text back as an edit.
                window.filling = true;
                window.caption.Text = (window.trayList.SelectedItems.Cast<ListViewItem>().FirstOrDefault()?.Tag as SavedView)?.Caption ?? "";
                window.caption.Enabled = window.trayList.SelectedItems.Count > 0;
                window.filling = false;
            }

            internal void MoveTrayUp(object s, EventArgs e)
            {
                window.MoveTray(-1);
            }

            internal void MoveTrayDown(object s, EventArgs e)
            {
                window.MoveTray(1);
            }

            internal void Unstar(object s, EventArgs e)
            {
                SavedView v = window.trayList.SelectedItems.Cast<ListViewItem>().FirstOrDefault()?.Tag as SavedView;
                if (v != null)
                {
                    v.Star = false;
                    window.SaveStore();
                    window.FillViews();
                    window.FillTray();
                }
            }

            internal void SaveCaption(object s, EventArgs e)
            {
                if (window.filling) return;
                ListViewItem item = window.trayList.SelectedItems.Cast<ListViewItem>().FirstOrDefault();
                if (item != null && item.Tag is SavedView v)
                {
                    v.Caption = window.caption.Text;
                    // The tray's third column shows the caption, so it is kept in step with the
                    // saved value.
                    item.SubItems[2].Text = window.caption.Text;
                    window.SaveStore();
                    // The outline is regenerated from captions only while the user has not edited
                    // it by hand.
                    if (!window.outlineEdited)
                        window.MakeOutline();
                }
            }

            internal void ResetOutline(object s, LinkLabelLinkClickedEventArgs e)
            {
                // Clears the hand-edit flag so later caption and tab changes regenerate the
                // outline again.
                window.outlineEdited = false;
                window.MakeOutline();
            }

            internal void OutlineEdited(object s, EventArgs e)
            {
                // Text set while filling is not counted as a user edit.
                if (!window.filling)
                    window.outlineEdited = true;
            }

            internal void TabChanged(object s, EventArgs e)
            {
                // Opening the tray tab refreshes the generated outline unless it was edited by
                // hand.
                if (window.tabs.SelectedTab == window.trayPage && !window.outlineEdited)
                    window.MakeOutline();
            }

            internal void ShowResult(object s, EventArgs e)
            {
                window.tabs.SelectedTab = window.resultPage;
            }

            internal void RefreshOutline(object s, EventArgs e)
            {
                if (!window.outlineEdited)
                    window.MakeOutline();
            }

            internal void Closed(object s, FormClosedEventArgs e)
            {
                // Closing the window while picking ends the pick without a message.
                if (window.picking)
                    window.StopPick(null);
            }
        }

        #endregion
    }
}
