/*
 * Drives one piece of the add-in's UI or stored model data per method and reports the outcome as a
 * short readable string. Most bodies are lambdas handed to s.browser.OnUi, whose string result is
 * returned, and many call Application.DoEvents so pending window messages are pumped before state
 * is read back. The methods that change stored settings wrap the write in s.Tx, call s.Refresh,
 * and only then read results through Study.Analyse or BoundaryModel.Build. Methods taking a body
 * name find it with First on an exact name match, so an unknown name throws
 * InvalidOperationException.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Inventor;
using Application = System.Windows.Forms.Application;
using Button = System.Windows.Forms.Button;
using Environment = System.Environment;
using Exception = System.Exception;
using Font = System.Drawing.Font;
using Path = System.IO.Path;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using TextBox = System.Windows.Forms.TextBox;

namespace Calsavel;

public partial class AddInServer : ApplicationAddInServer
{
    public partial class Api
    {
        public string BndPickTest(int i)
        {
            // W.KeyAt(i) feeds W.PickKey, and messages are pumped before W.HintState is read, so
            // the returned hint already reflects what the pick caused.
            return s.browser.OnUi(() => { W.PickKey(W.KeyAt(i)); Application.DoEvents(); return W.HintState; });
        }

        public string PressedSteps()
        {
            // UpdatePressed runs first so every Pressed flag is current; the result has one
            // character per step button, so three buttons with only the second pressed give "□■□".
            return s.browser.OnUi(() => { s.UpdatePressed(); return string.Join("", s.stepBtn.Select(b => b.Pressed ? "■" : "□")); });
        }

        public string ColoursState()
        {
            // Colours are synced to Doc before BoundaryColours.State reads them, so the text
            // describes this sync rather than an earlier one.
            return s.browser.OnUi(() => { s.browser.SyncColours(Doc); return BoundaryColours.State(Doc); });
        }

        /// <summary>
        /// With no BoundaryWindow open, Current is null and the null-conditional chain yields
        /// "closed" instead of throwing.
        /// </summary>
        public string BndCtrlClick(string body, int i) { return s.browser.OnUi(() => BoundaryWindow.Current?.CtrlClickFace(body, i) ?? "closed"); }
        /// <summary>
        /// Same null handling as BndCtrlClick: with no open window, MultiSet is never called.
        /// </summary>
        public string BndMultiSet(string role, string kind, double v, bool one)
        { return s.browser.OnUi(() => BoundaryWindow.Current?.MultiSet(role, kind, v, one) ?? "closed"); }

        public string DoubleClickFaceHook(string body, int i)
        {
            return s.browser.OnUi(() =>
            {
                var b = Doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().First(x => x.Name == body);
                // A null key ends the call early with a text reason, and no panel is opened.
                var key = s.browser.KeyForFace(Doc, b.Faces[i]);
                if (key == null) return "inventor (no line, or another pane showing)";
                // The panel opens only when CloseStepWindows(1) returns true, but the returned
                // text names the key either way, with the hint of whichever BoundaryWindow is
                // current.
                if (s.CloseStepWindows(1)) s.OpenPanel(Doc, key);
                Application.DoEvents();
                return "opened " + key + " · " + (BoundaryWindow.Current?.HintState ?? "no window");
            });
        }

        // the real thing: Inventor's own double click on the face
        public string DblClickReal(string body, int i, int keep)
        {
            return s.browser.OnUi(() =>
            {
                var b = Doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().First(x => x.Name == body);
                // A negative keep leaves the selection untouched; otherwise that face is selected
                // first, so the double click meets an existing selection.
                if (keep >= 0) Doc.SelectSet.Select(b.Faces[keep]);
                // The handler is given null or default for most arguments, so the face under test
                // reaches it only through s.preFace, set just before the call.
                s.preFace = b.Faces[i];
                s.OnDoubleClickFace(null, default, MouseButtonEnum.kLeftMouseButton, default, null, null, null, null, out HandlingCodeEnum handled);
                // Two pumps let work posted while the first pump runs also finish before the
                // window is read.
                Application.DoEvents(); Application.DoEvents();
                var w = BoundaryWindow.Current;
                // If no window is open, w is null and MultiCount and HintState interpolate as
                // empty text.
                return $"handled {handled} · multi {w?.MultiCount} · sel {Doc.SelectSet.Count} · {w?.HintState}";
            });
        }

        public string FaceBarHook(string body, string faces, bool ctrl)
        {
            return s.browser.OnUi(() =>
            {
                var b = Doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().First(x => x.Name == body);
                // faces is a comma-separated list of face indexes, so "2,5" gives faces 2 and 5 of
                // the body; any non-numeric entry makes int.Parse throw FormatException.
                var sel = faces.Split(',').Select(x => b.Faces[int.Parse(x)]).ToList();
                // The screen point is fixed at (900, 500) rather than taken from the mouse.
                s.OwnSelect(Doc, sel, ctrl, new Point(900, 500));
                Application.DoEvents();
                // A null faceBar reports as not visible.
                return $"own {s.lamSel.Count} · bar {s.faceBar?.Visible ?? false} · sel {Doc.SelectSet.Count}";
            });
        }

        public string FaceBarAct(string a)
        {
            // The state is read after pumping messages, so it shows the effect of the action named
            // by a; with no editor open, the hint part reads "no editor".
            return s.browser.OnUi(() => { s.FaceBarAction(a); Application.DoEvents(); return $"own {s.lamSel.Count} · sel {Doc.SelectSet.Count} · {BoundaryWindow.Current?.HintState ?? "no editor"}"; });
        }

        public string BndOkState()
        {
            // PressOk runs only when a window is open, and the selection count is read after it,
            // so the text shows the state after OK.
            return s.browser.OnUi(() => { var w = BoundaryWindow.Current; return w == null ? "no window" : w.PressOk() + $" · sel {Doc.SelectSet.Count} · {w.HintState}"; });
        }

        public string FocusFaceHook(string body, int i)
        {
            return s.browser.OnUi(() =>
            {
                var b = Doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().First(x => x.Name == body);
                // The browser is refreshed from Doc before FocusFace, so the lookup works on
                // current contents.
                s.browser.Refresh(Doc);
                // A false result from FocusFace reports "nothing"; otherwise the selected
                // boundaries are listed comma-separated.
                if (!s.browser.FocusFace(Doc, b.Faces[i])) return "nothing";
                return "focused " + string.Join(",", s.browser.SelectedBoundaries(Doc));
            });
        }

        // where the study files really are
        public string StudyFolders(string id)
        {
            // Unlike most methods here, this reads folders directly without OnUi; results and jobs
            // are each joined with " ; ".
            var f = Studies.FoldersOf(Doc, id);
            return "results: " + string.Join(" ; ", f.results) + " || jobs: " + string.Join(" ; ", f.jobs);
        }

        // next free Study N
        public string NextStudyName() { return $"Study {Studies.NameNumber(Doc)}"; }

        /// <summary>
        /// SelectStudyNode's own string result is returned unchanged.
        /// </summary>
        public string SelectStudyNode(string id) { return s.browser.OnUi(() => s.browser.SelectStudyNode(Doc, id)); }

        public string IconDiag { get { return Icons.Diag; } }

        // a real paint of the run window over some state, then a look at the pixels
        public string SnapRunWindow(string path)
        {
            // The window is shown and ticked once before Snap writes the image to path, so the
            // snapshot is of a painted, updated window.
            return s.browser.OnUi(() => { s.ShowRunWindow(); s.RunTick(); return s.runWindow.Snap(path); });
        }

        // show an existing run in the run window
        public string SnapRunFor(string folder, string path)
        {
            return s.browser.OnUi(() =>
            {
                s.ShowRunWindow();
                // watchFolder points at the given folder only for this snapshot and is set back to
                // null before returning, so the setting does not outlive the call.
                s.watchFolder = folder;
                s.runWindow.Update(RunState.Read(folder));
                Application.DoEvents();
                var r = s.runWindow.Snap(path);
                s.watchFolder = null;
                // RunState.Read runs a second time here, so the returned line reflects the folder
                // as it is after the snapshot.
                return r + " · " + RunState.Read(folder).Line;
            });
        }

        public string RunLineFor(string folder)
        {
            var r = RunState.Read(folder);
            // A null StopNowLine shows as "-", so a run with no stop line gives text like "... ||
            // - || passes ...".
            return r.Line + " || " + (r.StopNowLine ?? "-") + " || passes " + r.Passes + " · Δt " + r.Dt + " · steps " + r.StepsTotal + " · stage " + r.Stage;
        }

        public string FanEditorTest(int row, string curveSi)
        {
            // FanForTest is assigned before SetRow, which is called for the given row with
            // "Inlet", "fan", 0 and two nulls.
            return s.browser.OnUi(() => { W.FanForTest = curveSi; var r = W.SetRow(row, "Inlet", "fan", 0, null, null); Application.DoEvents(); return W.FanState + " || " + r; });
        }

        public string RunDialogHook(string sweep, bool quick)
        {
            return s.browser.OnUi(() =>
            {
                // The callback is assigned before s.StepRun; when invoked, it ticks TestSweep,
                // writes the same sweep text into every TextBox of every FlowLayoutPanel beside
                // it, then clicks TestQuick or Test.Item1.
                RunDialog.OnShown = () =>
                {
                    // Failures inside the callback are logged with their message only and do not
                    // propagate to this method's caller.
                    try
                    {
                        if (!string.IsNullOrEmpty(sweep))
                        {
                            RunDialog.TestSweep.Checked = true;
                            foreach (var panel in RunDialog.TestSweep.Parent.Controls.OfType<FlowLayoutPanel>())
                                foreach (var box in panel.Controls.OfType<TextBox>()) box.Text = sweep;
                        }
                        (quick ? RunDialog.TestQuick : RunDialog.Test.Item1).PerformClick();
                    }
                    catch (Exception ex) { Log.Write("run hook: " + ex.Message); }
                };
                s.StepRun();
                // The folder names of the last four runs are listed; with fewer runs, all of them
                // appear.
                return string.Join(" | ", Studies.Runs(Doc, null).TakeLast(4).Select(r => Path.GetFileName(r.JobFolder)));
            });
        }

        public string RunParamHook(int par, string values, int aim, bool quick)
        {
            return s.browser.OnUi(() =>
            {
                // seen stays null if the callback never runs or fails before the aim list is read,
                // leaving "aims: " followed by nothing.
                string seen = null;
                RunDialog.OnShown = () =>
                {
                    try
                    {
                        RunDialog.TestParam.Checked = true;
                        // An index outside the list makes SelectedIndex throw
                        // ArgumentOutOfRangeException, which the catch below logs in full, stack
                        // trace included.
                        RunDialog.TestParBox.SelectedIndex = par;
                        RunDialog.TestValBox.Text = values;
                        RunDialog.TestAimBox.SelectedIndex = aim;
                        seen = string.Join(" / ", RunDialog.TestAimBox.Items.Cast<object>());
                        (quick ? RunDialog.TestQuick : RunDialog.Test.Item1).PerformClick();
                    }
                    catch (Exception ex) { Log.Write("param hook: " + ex); }
                };
                s.StepRun();
                // Six recent job folders are listed here, where RunDialogHook lists four.
                return "aims: " + seen + " || " + string.Join(" | ", Studies.Runs(Doc, null).TakeLast(6).Select(r => Path.GetFileName(r.JobFolder)));
            });
        }

        public string ParamList()
        {
            // Each parameter tuple prints as Item1=Item3 Item2 (Item4), so ("L", "mm", 10, "x")
            // would print "L=10 mm (x)".
            return s.browser.OnUi(() => string.Join("; ", RunDialog.Params(Doc).Select(p => $"{p.Item1}={p.Item3} {p.Item2} ({p.Item4})")));
        }

        public string StudyMeasuresIn(string folder)
        {
            // Runs without OnUi; each measure prints as Name/Kind, followed by the study folder of
            // Doc.
            return string.Join("; ", PostWindow.StudyMeasures(folder).Select(m => m.Name + "/" + m.Kind)) + " · study folder " + Studies.StudyFolder(Doc);
        }

        public string ParamView() { return s.browser.OnUi(() => PostWindow.ParamTest()); }

        /// <summary>
        /// These four forward straight to W and return its string result.
        /// </summary>
        public string FanTypeHook(int row, int col, string text) { return s.browser.OnUi(() => W.FanType(row, col, text)); }
        public string FanUnitsHook(string q, string p) { return s.browser.OnUi(() => W.FanUnits(q, p)); }
        public string FanOk() { return s.browser.OnUi(() => W.PressOkRefuse()); }
        public string FanLeaveHook() { return s.browser.OnUi(() => W.FanLeave()); }

        public string InnerFanDialogSnap(string plane, string png)
        {
            return s.browser.OnUi(() =>
            {
                // using var disposes the dialog when the lambda returns, after the Close call
                // below.
                using var d = new InnerFanDialog(Doc, null, false, plane);
                d.Show();                                    // not ShowDialog: the test drives this directly
                Application.DoEvents();
                // The 300 ms sleep blocks this thread between two pumps, so anything queued
                // meanwhile is handled by the second pump before the bitmap is drawn.
                System.Threading.Thread.Sleep(300);
                Application.DoEvents();
                // The bitmap matches the dialog's full outer size, so DrawToBitmap captures the
                // whole window, not just its client area.
                using var bmp = new Bitmap(d.Width, d.Height);
                d.DrawToBitmap(bmp, new Rectangle(0, 0, d.Width, d.Height));
                bmp.Save(png);
                // State is read before Close so it describes the dialog as drawn.
                var st = d.State;
                d.Close();
                return st;
            });
        }

        public string AsmDerive(string iam)
        {
            return s.browser.OnUi(() =>
            {
                // The file is opened visibly; a file that is not an assembly makes the cast throw
                // InvalidCastException.
                var asm = (AssemblyDocument)s.app.Documents.Open(iam, true);
                // The body count and names come from the part document returned by DeriveAssembly.
                var p = s.DeriveAssembly(asm);
                return $"{p.ComponentDefinition.SurfaceBodies.Count} bodies: " +
                    string.Join(", ", p.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().Select(b => b.Name));
            });
        }

        public string AsmTab()
        {
            // Any exception while reading the tab is returned as its message, and a null asmTab
            // gives "no tab".
            return s.browser.OnUi(() => { try { return s.asmTab == null ? "no tab" : $"tab {s.asmTab.DisplayName} · " + string.Join(" | ", s.asmTab.RibbonPanels.Cast<RibbonPanel>().Select(x => x.DisplayName)); } catch (Exception ex) { return ex.Message; } });
        }

        // what the tutor window is doing and where
        public string TutorState() => TutorBar.StateForTest();
        /// <summary>
        /// TutorState and TutorDrop call TutorBar directly, without OnUi.
        /// </summary>
        public string TutorDrop(int x, int y) => TutorBar.DropForTest(x, y);
        public string TutorType(string t) { return s.browser.OnUi(() => TutorBar.TypeForTest(t)); }
        public string TutorSnap(string png) { return s.browser.OnUi(() => TutorBar.SnapForTest(png)); }

        /// <summary>
        /// TestSnap is assigned before Show, and "snapped" is returned whatever Show did.
        /// </summary>
        public string NewStudySnap(string png) { return s.browser.OnUi(() => { GeometryDialog.TestSnap = png; GeometryDialog.Show("new study", Study.Bodies(Doc), null, "Study 9", null, "Create study"); return "snapped"; }); }
        public string ComingSnap(string key, string png) { return s.browser.OnUi(() => { Coming.TestSnap = png; Coming.Show(key, null); return "snapped"; }); }

        public string AiResultShow(string resDir) { return s.browser.OnUi(() => AiReview.ResultShowForTest(resDir)); }
        public string AiResultSnap(string png) { return s.browser.OnUi(() => AiReview.ResultSnapForTest(png)); }

        public string AiCardSnap(string png) { return s.browser.OnUi(() => AiReview.SnapCardForTest(png)); }
        public string AiCard() { return s.browser.OnUi(() => AiReview.CardForTest()); }
        /// <summary>
        /// The messages of the current analysis issues are passed to Setup, with null as the first
        /// argument.
        /// </summary>
        public string AiSetupNow() { return s.browser.OnUi(() => { AiReview.Setup(null, Study.Analyse(Doc).Issues.Select(i => i.Message)); return "sent"; }); }

        /// <summary>
        /// The setting is stored as the text "yes" or "no", saved, and the stored value is
        /// returned.
        /// </summary>
        public string AiChecksSet(bool on) { return s.browser.OnUi(() => { var us = UserSettings.Load(); us.AiChecks = on ? "yes" : "no"; us.Save(); return us.AiChecks; }); }

        public string TutorAsk(string q) { return s.browser.OnUi(() => { Finder.AskForTest(q); return "asked"; }); }
        public string TutorClick() { return s.browser.OnUi(() => TutorBar.ClickLinkForTest()); }
        public string TutorAnswer() { return s.browser.OnUi(() => Finder.AnswerForTest()); }

        // push a real fan file into the editor
        public string FanRead(string file)
        {
            // Returns a fixed text at once; the outcome of the read is reported separately by
            // FanReadState.
            return s.browser.OnUi(() => { W.FanReadForTest(file); return "reading"; });
        }

        public string SnapCheck(string png) { return s.browser.OnUi(() => GeometryDialog.SnapCheckForTest(png)); }

        public string FanPick(int i) { return s.browser.OnUi(() => W.FanPickForTest(i)); }
        public string FanReadState() { return s.browser.OnUi(() => W.FanReadState + " || " + W.FanState); }

        public string FanEditorShow(int row, string curveSi)
        {
            return s.browser.OnUi(() => { W.ShowFanForTest(row, curveSi); Application.DoEvents(); return W.FanState; });
        }

        // the inner fan (plane + sign + curve) as the panel sets it
        public string InnerFanSet(string plane, int sign, string curveSi)
        {
            return s.browser.OnUi(() =>
            {
                // The existing set is cleared, so at most one inner fan remains, and an empty
                // plane removes them all.
                var set = InnerFans.Read(Doc);
                set.Clear();
                if (plane != "") set.Add(new InnerFan { Plane = plane, Sign = sign, Curve = curveSi });
                // The write runs inside s.Tx labelled "fan inside"; the lambda's 0 is only its
                // required return value.
                s.Tx(Doc, "fan inside", () => { InnerFans.Write(Doc, set); return 0; });
                s.Refresh();
                return string.Join(" | ", InnerFans.Read(Doc).Select(f =>
                {
                    var g = InnerFans.Geometry(Doc, f);
                    // A null geometry prints "none"; otherwise origin values are followed by
                    // normal values in G4, so origin (0,0,0.125) with normal (0,0,1) prints
                    // "0,0,0.125,0,0,1".
                    return InnerFans.Line(Doc, f, false) + " @ " + (g != null ? string.Join(",", g.Value.origin.Concat(g.Value.normal).Select(x => x.ToString("G4"))) : "none");
                }));
            });
        }

        public string CloseForm(string title)
        {
            // Only the first visible form whose title contains the text, ignoring case, is
            // cancelled and closed; ToList snapshots OpenForms so closing does not change the
            // collection being enumerated.
            return s.browser.OnUi(() => { foreach (var f in Application.OpenForms.Cast<Form>().ToList()) if (f.Visible && f.Text.IndexOf(title, StringComparison.OrdinalIgnoreCase) >= 0) { f.DialogResult = DialogResult.Cancel; f.Close(); return "closed " + f.Text; } return "none"; });
        }

        /// <summary>
        /// Messages are pumped before OpenStep is tried, and a false result gives the scroll text.
        /// </summary>
        public string OpenStepLater(int k) { return s.browser.OnUi(() => { Application.DoEvents(); return s.OpenStep(k) ? "open" : "scroll in model browser"; }); }

        public string BodyOutside(string body, string mode, double h, double emis, double absorb)
        {
            return s.browser.OnUi(() =>
            {
                var b = Doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().First(x => x.Name == body);
                s.Tx(Doc, "outside", () =>
                {
                    // A body without a stored tag starts as a new Solid tag.
                    var t = Store.ReadBody(b) ?? new BodyTag { Role = BodyRole.Solid };
                    t.Outside = mode;
                    t.OutsideH = h;
                    // An emis of zero or less keeps the stored emissivity, while Absorb is always
                    // overwritten.
                    if (emis > 0) t.Emis = emis;
                    t.Absorb = absorb;
                    Store.WriteBody(b, t);
                    return 0;
                });
                s.Refresh();
                // Only rows of kind "body" are listed, each as label and value.
                return string.Join(" | ", BoundaryModel.Build(Doc, Study.Analyse(Doc)).Where(r => r.Kind == "body").Select(r => r.Label + " · " + r.ValueText));
            });
        }

        // sun and gravity
        public string SunSetup(bool on, string mode, string dir, string date, string time, double tz, double lat, double lon, double g, double roomC)
        {
            return s.browser.OnUi(() =>
            {
                s.Tx(Doc, "sun", () =>
                {
                    // Missing flow settings start as Internal flow before the sun fields are
                    // applied.
                    var fs = Store.ReadFlow(Doc) ?? new FlowSettings { Type = FlowType.Internal };
                    fs.SunOn = on; fs.SunMode = mode; fs.SunDir = dir;
                    fs.SunDate = date; fs.SunTime = time; fs.SunTz = tz;
                    fs.SunLat = lat; fs.SunLon = lon; fs.SunG = g;
                    // A roomC at or below -273 clears the room temperature, so -300 stores null
                    // and 20 stores 20.
                    fs.RoomC = roomC <= -273 ? null : roomC;
                    Store.WriteFlow(Doc, fs);
                    return 0;
                });
                s.Refresh();
                return string.Join(" || ", Study.Analyse(Doc).Issues.Select(i => (i.Blocking ? "BLOCK " : "note ") + i.Message));
            });
        }

        public string HeatSetup(bool on, bool gravity, bool radiation, double limitC)
        {
            return s.browser.OnUi(() =>
            {
                s.Tx(Doc, "heat", () =>
                {
                    var fs = Store.ReadFlow(Doc) ?? new FlowSettings { Type = FlowType.Internal };
                    fs.HeatOn = on; fs.Gravity = gravity; fs.Radiation = radiation;
                    // A limitC of zero or less clears the limit instead of storing it.
                    fs.LimitC = limitC <= 0 ? null : limitC;
                    Store.WriteFlow(Doc, fs);
                    return 0;
                });
                s.Refresh();
                return string.Join(" || ", Study.Analyse(Doc).Issues.Select(i => (i.Blocking ? "BLOCK " : "note ") + i.Message));
            });
        }

        public string FaceHeat(string body, int faceNo, string kind, double value, string preset, double taC)
        {
            return s.browser.OnUi(() =>
            {
                var b = Doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().First(x => x.Name == body);
                var f = b.Faces[faceNo];
                s.Tx(Doc, "heat face", () =>
                {
                    // An empty preset is stored as null, and a taC at or below -273 is stored as
                    // null.
                    Roles.Write(f, new Roles.Tag { Role = Role.Wall, Kind = kind, Value = value, Preset = string.IsNullOrEmpty(preset) ? null : preset, TaC = taC <= -273 ? null : taC });
                    return 0;
                });
                s.Refresh();
                // Unlike BodyOutside, every boundary row is listed, each with key, label, type and
                // value.
                return string.Join(" | ", BoundaryModel.Build(Doc, Study.Analyse(Doc)).Select(r => r.Key + " = " + r.Label + " · " + r.TypeText + " · " + r.ValueText));
            });
        }

        // where the tutor window actually is, and whether it is over the button the user sees
        public string TutorPlace()
        {
            return s.browser.OnUi(() =>
            {
                // ButtonsRect can yield no rectangle, matched by the pattern below as "not found".
                var btn = TutorBar.ButtonsRect();
                var f = Finder.Current;
                // Overlap is tested only when the bar is visible and the buttons were found;
                // otherwise no overlap part is added.
                return "buttons " + (btn is Rectangle r ? $"{r.Left},{r.Top}-{r.Right},{r.Bottom}" : "not found")
                     + " · bar " + (f != null && f.Visible ? $"{f.Left},{f.Top}-{f.Right},{f.Bottom}" : "hidden")
                     + (f != null && f.Visible && btn != null ? (f.Bounds.IntersectsWith(btn.Value) ? " · OVERLAPS" : " · clear") : "");
            });
        }
        public string FlowTypeSet(string t, bool heatSolids)
        {
            return s.browser.OnUi(() =>
            {
                s.Tx(Doc, "flow type", () =>
                {
                    // Missing settings here start from a default FlowSettings, not from Internal
                    // as in SunSetup and HeatSetup.
                    var fs = Store.ReadFlow(Doc) ?? new FlowSettings();
                    // Enum.Parse is case-sensitive and throws ArgumentException for a name that is
                    // not a FlowType member.
                    fs.Type = Enum.Parse<FlowType>(t);
                    // heatSolids only switches heat and conduction on; false leaves both as they
                    // were stored.
                    if (heatSolids) { fs.HeatOn = true; fs.Conduction = true; }
                    Store.WriteFlow(Doc, fs);
                    return 0;
                });
                s.Refresh();
                // The type is read back from a fresh analysis, so the text shows what the analysis
                // sees after the write.
                return Study.Analyse(Doc).Type.ToString();
            });
        }
    }
}
