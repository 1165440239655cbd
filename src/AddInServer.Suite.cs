/*
 * Exposes the add-in's studies, mesh settings, face boundary roles, windows and dialogs as methods
 * that each return one line or block of text, so a caller can drive an action and read back the
 * result. Most calls that touch Inventor objects or forms run their work inside s.browser.OnUi and
 * return the string that lambda produces. Document edits run inside a lambda given to s.Tx, which
 * returns 0 as a placeholder, and are often followed by s.Refresh before the reply is built. Faces
 * are addressed by body name plus an index into Inventor's 1-based Faces collection, so face
 * numbers in replies start at 1.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Inventor;
using Application = System.Windows.Forms.Application;
namespace Calsavel
{
public partial class AddInServer
{
    public partial class Api
    {
        /// <summary>
        /// Reports the cell bounds, then one entry per level label with its target count, level
        /// text and an estimate from Job.Make, for example "Draft→N (text, est M)". Study.Analyse
        /// and Store.ReadSim run again for each of the six labels inside the Select, and default
        /// SimSettings are used when none are stored.
        /// </summary>
        public string MeshMarks()
        {
            return $"min {Job.MinCells} · max {Job.MaxCells} · " +
                string.Join(", ", new[] { "Draft", "Standard", "Fine", "350k", "1.2M", "5k" }.Select(l =>
                    $"{l}→{Job.TargetCells(l)} ({Job.LevelText(l)}, est {Job.Make(Study.Analyse(Doc), Store.ReadSim(Doc) ?? new SimSettings(), l, false).Cells})"));
        }
        /// <summary>
        /// The tuple comes back as (n, c, d) but is printed in the order d, c, n.
        /// </summary>
        public string MeshState(string level) { var (n, c, d) = Steps.CurrentMesh(Doc, level); return $"{d} · {c} cells · {n}"; }
        /// <summary>
        /// The active id is read again for each study, and the active one gets a leading "*",
        /// giving entries like "*id:name runs=2" joined by " | ".
        /// </summary>
        public string StudiesList() => string.Join(" | ",
            Studies.All(Doc).Select(x => (x.Id == Studies.ActiveId(Doc) ? "*" : "") + x.Id + ":" + x.Name + $" runs={Studies.Runs(Doc, x.Id).Count}"));
        /// <summary>
        /// Returns the active id read back after the change, so the caller sees which study is
        /// actually active rather than the id it asked for.
        /// </summary>
        public string SetActiveStudy(string id)
        {
            s.Tx(Doc, "activate", () => { Studies.SetActive(Doc, id); return 0; });
                        s.Refresh();
            return Studies.ActiveId(Doc);
        }
        /// <summary>Set the study's turbulence choice. Returns what the solver will be sent.</summary>
        public string SetTurbulence(string key)
        {
            // Reads the stored settings, or defaults when none exist, changes only Turbulence and
            // writes the whole object back, leaving the other settings as they were.
            s.Tx(Doc, "turbulence", () => { var x = Store.ReadSim(Doc) ?? new SimSettings(); x.Turbulence = key; Store.WriteSim(Doc, x); return 0; });
                        s.Refresh();
            // Settings are read again after the write, so the reply shows what was stored.
            var sim = Store.ReadSim(Doc) ?? new SimSettings();
            var a = Study.Analyse(Doc);
            // Reply shape: the stored key, then what Turb.Resolve picks for this key against the
            // current analysis, then the reason attached to Turb.Suggest's own choice.
            return Turb.Key(sim.Turbulence) + " → runs " + Turb.Resolve(sim.Turbulence, a) + " · " + Turb.Suggest(a).Why;
        }
        /// <summary>Set one inlet face's own turbulence.</summary>
        public string InletTurb(string bodyName, int faceIndex, double i, double l)
        {
            // First throws InvalidOperationException when no body has this name.
            var body = Doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().First(x => x.Name == bodyName);
            var f = body.Faces[faceIndex];
            var t = Roles.Read(f);
            // A face with no stored role, or with a role other than inlet, is left untouched.
            if (t == null || t.Role != Role.Inlet) return "not an inlet";
            // Only the in-memory copy changes here; nothing reaches the face until Roles.Write
            // runs in the callback below.
            t.TurbI = i; t.TurbL = l;
            s.Tx(Doc, "inlet turbulence", () => { Roles.Write(f, t); return 0; });
            // Reads the role back from the face, so TurbOwn shows the stored value after the
            // write.
            return $"inlet {bodyName}:{faceIndex} I {i} L {l} own={Roles.Read(f).TurbOwn}";
        }
        /// <summary>
        /// Falls back to the "Draft" level when MeshLevelOf returns null for the folder.
        /// </summary>
        public string MeshOnPart(string folder) => s.browser.OnUi(() => MeshView.Show(s.app, Doc, folder, MeshLevelOf(folder) ?? "Draft"));
        /// <summary>
        /// ClearIfStale runs before IsShown, so the answer reflects the state after that check.
        /// </summary>
        public string MeshOnPartState() => s.browser.OnUi(() => { MeshView.ClearIfStale(Doc); return MeshView.IsShown(Doc) ? "shown" : "not shown"; });
        public string MeshOff() => s.browser.OnUi(() => { MeshView.Clear(Doc); return "cleared"; });
        /// <summary>
        /// DoEvents lets pending window messages be handled before "open" is returned.
        /// </summary>
        public string PostOpen() => s.browser.OnUi(() => { PostWindow.Open(s.app, Doc, null); Application.DoEvents(); return "open"; });
        /// <summary>Discard the run in the given folder, then report the studies.</summary>
        public string DiscardHeadless(string folder) => s.browser.OnUi(() => s.DiscardRun(folder) ? "discarded; " + StudiesList() : "not discarded");
        /// <summary>Run the given run longer and report the newest run's job folder.</summary>
        public string RunLongerHeadless(string folder) => s.browser.OnUi(() => { s.RunLonger(folder); return Studies.LastRun(Doc, null)?.JobFolder ?? "none"; });
        public string PostMake(string brief, string formats) => s.browser.OnUi(() => PostWindow.TestSubmit(brief, formats));
        public string PostMakeTest(string brief, string formats, string flags) => s.browser.OnUi(() => PostWindow.TestSubmit(brief, formats, flags));
        public string PostAnswer(string text) => s.browser.OnUi(() => PostWindow.TestAnswer(text));
        /// <summary>
        /// The mesh viewer is given the up axis from a fresh analysis of the document.
        /// </summary>
        public string MeshInspect(string folder) => s.browser.OnUi(() =>
        { MeshViewerWindow.Open(folder, Study.Analyse(Doc).UpAxis); return "open"; });
        public string PostQuality(string action) => s.browser.OnUi(() => PostWindow.TestQuality(action));
        /// <summary>Whether the 3D view file in the folder is complete, and how far it has come.</summary>
        public string View3dCheck(string dir) { var (ok, size, total) = Studies.View3dState(dir); return $"complete {ok} · {size} of {total} bytes"; }
        public string PostDump() => s.browser.OnUi(() => PostWindow.TestDump());
        public string MeasureDo(string action) => s.browser.OnUi(() => PostWindow.MeasureTest(action));
        /// <summary>
        /// Snaps the first visible open form whose title contains the given text, ignoring case, in
        /// Application.OpenForms order, and saves it at the form's full size.
        /// </summary>
        public string SnapForm(string title, string png) => s.browser.OnUi(() =>
        {
            // Pending messages are handled first, so a window opened just before this call can be
            // visible and painted when it is captured.
            Application.DoEvents();
            foreach (Form f in Application.OpenForms)
            {
                if (f.Visible && f.Text.IndexOf(title, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    using (var bmp = new System.Drawing.Bitmap(f.Width, f.Height))
                    {
                        f.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, f.Width, f.Height));
                        bmp.Save(png);
                        return f.Text + " " + f.Width + "x" + f.Height;
                    }
                }
            }
            // Reached only when no visible form's title matched.
            return "no window " + title;
        });
        /// <summary>Show the settings dialog, snap it once it has laid out, close it.</summary>
        public string SettingsPeek(string png) => s.browser.OnUi(() =>
        {
            // Captured by the OnShown callback; it stays "not shown" if the dialog never raises
            // it.
            string got = "not shown";
            // The hook must be set before Show. Its finally block cancels and closes the dialog
            // even when drawing or saving throws.
            SettingsDialog.OnShown = (f) =>
            {
                try
                {
                    // Lets the dialog finish laying out and painting before it is drawn to the
                    // bitmap.
                    Application.DoEvents();
                    using (var bmp = new System.Drawing.Bitmap(f.Width, f.Height))
                    {
                        f.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, f.Width, f.Height));
                        bmp.Save(png);
                        got = "snapped " + f.Width + "x" + f.Height;
                    }
                }
                finally { f.DialogResult = System.Windows.Forms.DialogResult.Cancel; f.Close(); }
            };
            // The hook is cleared in finally, so later openings of the settings dialog are not
            // snapped and closed.
            try { SettingsDialog.Show(null); } finally { SettingsDialog.OnShown = null; }
            return got;
        });
        /// <summary>
        /// Pending messages are handled before the window is dumped, so the dump sees its shown
        /// state.
        /// </summary>
        public string CompareOpen() => s.browser.OnUi(() => { CompareWindow.Open(Doc); Application.DoEvents(); return CompareWindow.TestDump(); });
        public string ComparePick(int ia, int ib) => s.browser.OnUi(() => CompareWindow.TestPick(ia, ib));
        public string CompareClose() => s.browser.OnUi(() => { CompareWindow.CloseCurrent(); return "closed"; });
        /// <summary>
        /// After Verify, reports the job folders of the last three runs across all studies, one per
        /// line.
        /// </summary>
        public string VerifyStart(string job) => s.browser.OnUi(() => { s.Verify(job); return string.Join("\n", Studies.Runs(Doc, null).TakeLast(3).Select(r => r.JobFolder)); });
        public string PostStage(int i) => s.browser.OnUi(() => PostWindow.TestStage(i));
        public string PostMode(bool mesh) => s.browser.OnUi(() => PostWindow.TestMode(mesh));
        public string PostSaveView(string name, bool star, string cap) => s.browser.OnUi(() => PostWindow.TestSaveView(name, star, cap));
        public string PostTickView(int i, bool on) => s.browser.OnUi(() => PostWindow.TestTickView(i, on));
        public string PostCutFromSelection() => s.browser.OnUi(() => PostWindow.TestCutFromSelection());
        public string PostPick(string what) => s.browser.OnUi(() => PostWindow.TestPick(what));
        public string PostGeometry() => s.browser.OnUi(() => PostWindow.TestGeometry());
        /// <summary>
        /// Waits up to 20 seconds, handling window messages every 20 ms, so the UI thread keeps
        /// serving messages while the script task runs. t.Result is read only once the task has
        /// completed.
        /// </summary>
        public string PostEval(string js) => s.browser.OnUi(() =>
        {
            var t = PostWindow.TestEval(js);
            var deadline = DateTime.Now.AddSeconds(20);
            while (!t.IsCompleted && DateTime.Now < deadline) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            return t.IsCompleted ? t.Result : "timeout";
        });
        public string PostLastView() => s.browser.OnUi(() => PostWindow.TestLastView());
        /// <summary>
        /// Same wait loop as PostEval but with a 60 second limit. A faulted task is reported as
        /// "error: " with the inner exception's message instead of reading Result.
        /// </summary>
        public string PostPicture(string path) => s.browser.OnUi(() =>
        {
            var t = PostWindow.TestPicture(path);
            var deadline = DateTime.Now.AddSeconds(60);
            while (!t.IsCompleted && DateTime.Now < deadline) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            if (!t.IsCompleted) return "timeout";
            return t.IsFaulted ? "error: " + t.Exception?.InnerException?.Message : t.Result;
        });
        /// <summary>
        /// Replaces the selection with the listed faces and replies with each selected face's
        /// surface type. Empty tokens from doubled commas are skipped, and a non-numeric token
        /// makes int.Parse throw.
        /// </summary>
        public string SelectCylinders(string body, string csv)
        {
            return s.browser.OnUi(() =>
            {
                var b = Doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().First(x => x.Name == body);
                Doc.SelectSet.Clear();
                foreach (var t in csv.Split(',', StringSplitOptions.RemoveEmptyEntries)) Doc.SelectSet.Select(b.Faces[int.Parse(t)]);
                return string.Join(" ", Doc.SelectSet.Cast<object>().OfType<Face>().Select(f => f.SurfaceType.ToString()));
            });
        }
        public string FaceTypes(string body) => s.browser.OnUi(() =>
        {
            var b = Doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().First(x => x.Name == body);
            int i = 0;
            // ++i numbers the faces from 1 to match the Faces index. The type name loses "Surface"
            // and then every lowercase "k", so "kPlaneSurface" becomes "kPlane" and then "Plane".
            return string.Join(" ", b.Faces.Cast<Face>().Select(f => $"{++i}:{f.SurfaceType.ToString().Replace("Surface", "").Replace("k", "")}"));
        });
        public string PostTick(string labels) => s.browser.OnUi(() => PostWindow.TestTick(labels));
        public string PostLayout() => s.browser.OnUi(() => PostWindow.TestLayout());
        public string SelectFaces(string body, string csv)
        {
            return s.browser.OnUi(() =>
            {
                var b = Doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().First(x => x.Name == body);
                // The browser is refreshed and the add-in's own pane, found by internal name, is
                // activated first. Activation errors are swallowed so selection still goes ahead.
                s.browser.Refresh(Doc);
                try { foreach (BrowserPane q in Doc.BrowserPanes) if (q.InternalName == "Calsavel.Browser") q.Activate(); } catch { }
                Doc.SelectSet.Clear();
                // A null csv is treated as empty, which leaves nothing selected.
                foreach (var t in (csv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)) Doc.SelectSet.Select(b.Faces[int.Parse(t)]);
                // Lets selection events raised by the Select calls be handled before the marks are
                // synced.
                Application.DoEvents();
                // SelectSet is 1-based, so index 1 is the first selected item; it is passed as
                // null when nothing is selected or when that item is not a Face.
                s.SyncFaceMarks(Doc, Doc.SelectSet.Count > 0 ? Doc.SelectSet[1] as Face : null, null);
                return $"selected {Doc.SelectSet.Count} · active pane {Doc.BrowserPanes.ActivePane?.InternalName} · marked: {s.browser.Marked}";
            });
        }
        /// <summary>
        /// alreadySelected sets up the SelectSet beforehand. The csv faces are not selected; they
        /// go to SyncFaceMarks directly as a list plus its first face, which is null when the list
        /// is empty.
        /// </summary>
        public string ClickEvent(string body, string csv, string alreadySelected)
        {
            return s.browser.OnUi(() =>
            {
                var b = Doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().First(x => x.Name == body);
                s.browser.Refresh(Doc);
                try { foreach (BrowserPane q in Doc.BrowserPanes) if (q.InternalName == "Calsavel.Browser") q.Activate(); } catch { }
                Doc.SelectSet.Clear();
                foreach (var t in (alreadySelected ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)) Doc.SelectSet.Select(b.Faces[int.Parse(t)]);
                var picked = (csv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(i => b.Faces[int.Parse(i)]).ToList();
                s.SyncFaceMarks(Doc, picked.FirstOrDefault(), picked);
                // Reports the boundaries the browser tree now has selected alongside its marked
                // state.
                return "tree selected: " + string.Join(",", s.browser.SelectedBoundaries(Doc)) + " · marked: " + s.browser.Marked;
            });
        }
        public string QuickSet(string body, string csv, string role)
        {
            return s.browser.OnUi(() =>
            {
                var b = Doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().First(x => x.Name == body);
                Doc.SelectSet.Clear();
                // Passing csv without a null check means a null csv throws here.
                foreach (var t in csv.Split(',', StringSplitOptions.RemoveEmptyEntries)) Doc.SelectSet.Select(b.Faces[int.Parse(t)]);
                s.QuickDefs();
                // Enum.Parse is case-sensitive and throws ArgumentException when the text names no
                // Role.
                s.QuickBoundary((Role)Enum.Parse(typeof(Role), role));
                Application.DoEvents();
                // When the boundary window is not showing after the quick set, the reply lists
                // each listed face's role, or "-" for none. When it is showing, the reply gives
                // the window's type text and selection count.
                var w = BoundaryWindow.Current;
                if (w == null || w.IsDisposed || !w.Visible)
                    return "applied · " + string.Join(" | ", csv.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(i => { var r = Roles.Read(b.Faces[int.Parse(i)]); return r?.Role.ToString() ?? "-"; }));
                return $"editor open · type {w.TypeText} · {w.MultiCount} selected";
            });
        }
        public string FaceTags(string body)
        {
            return s.browser.OnUi(() =>
            {
                var b = Doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().First(x => x.Name == body);
                // Each face gives its 1-based number plus the role's first letter, or "-" when it
                // has no role. Inlets with a temperature add it rounded to whole degrees, so an
                // inlet at 24.6 on face 2 gives "2I25C".
                return string.Join(" ", b.Faces.Cast<Face>().Select((f, i) => { var t = Roles.Read(f); return t == null ? (i + 1) + "-" : $"{i + 1}{t.Role.ToString().Substring(0, 1)}{(t.Role == Role.Inlet && t.TempC != null ? ((double)t.TempC).ToString("0") + "C" : "")}"; }));
            });
        }
        /// <summary>Set one inlet face's temperature.</summary>
        public string SetFaceTemp(string body, int i, double c)
        {
            return s.browser.OnUi(() =>
            {
                var f = Doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().First(x => x.Name == body).Faces[i];
                var t = Roles.Read(f);
                if (t == null || t.Role != Role.Inlet) return "not an inlet";
                // NaN clears the temperature to null; any other value is stored as given.
                t.TempC = double.IsNaN(c) ? null : c;
                // The role write and a new group id for the face are made in the same callback.
                s.Tx(Doc, "inlet temperature", () => { Roles.Write(f, t); Roles.SetGroup(f, Roles.NewGroupId()); return 0; });
                return "ok " + Roles.Read(f).TempC;
            });
        }
        public string MenuItemFor(int n)
        {
            // Replies with the DisplayName of the object SetBoundaryFor returns for n.
            return s.browser.OnUi(() => s.SetBoundaryFor(n).DisplayName);
        }
        /// <summary>Open the run dialog, optionally choose transient, report its choices and save a picture of it, then cancel it.</summary>
        public string RunDialogPeek(bool transient, string png)
        {
            return s.browser.OnUi(() =>
            {
                string got = "not shown";
                // The hook runs when the run dialog is shown. It optionally ticks transient, reads
                // the dialog's controls, saves a picture and always cancels and closes the dialog
                // in finally.
                RunDialog.OnShown = () =>
                {
                    var t = RunDialog.Test;
                    try
                    {
                        if (transient) t.Transient.Checked = true;
                        // Handling messages after ticking transient lets controls that depend on
                        // it update before they are read.
                        Application.DoEvents();
                        got = $"button: {t.Button.Text} | steady {t.Steady.Checked} transient {t.Transient.Checked} | stop row visible {t.Stop.Parent.Visible}: {t.Stop.Checked} {t.Minutes.Text}";
                        // A picture is saved only when a path is given.
                        if (!string.IsNullOrEmpty(png)) using (var bmp = new System.Drawing.Bitmap(t.Form.Width, t.Form.Height))
                            {
                                t.Form.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, t.Form.Width, t.Form.Height));
                                bmp.Save(png);
                            }
                    }
                    finally { t.Form.DialogResult = System.Windows.Forms.DialogResult.Cancel; t.Form.Close(); }
                };
                // Opens the run dialog through the normal run step, and the hook above closes it.
                s.StepRun();
                RunDialog.OnShown = null;
                return got;
            });
        }
        public string PostClose() => s.browser.OnUi(() => { PostWindow.CloseCurrent(); return "closed"; });
        public string ConfirmAll()
        {
                        // Marks the fluid, goals and mesh sections confirmed, and writes
                        // "Standard" as the mesh level only when none is stored, so an existing
                        // choice is kept.
                        return s.browser.OnUi(() => { s.Tx(Doc, "confirm", () => { foreach (var c in new[] { "fluid", "goals", "mesh" }) Store.Confirm(Doc, c, true); if (Store.ReadMeshLevel(Doc) == null) Store.WriteMeshLevel(Doc, "Standard"); return 0; }); s.Refresh(); return "ok"; });
        }
        /// <summary>
        /// One line per run of every study. Results count as "copied" when summary.json exists in
        /// the run folder, and each line ends with the state line read from the job folder.
        /// </summary>
        public string RunsReport() => string.Join("\n", Studies.All(Doc).SelectMany(x => Studies.Runs(Doc, x.Id).Select(r =>
            $"{x.Name} · {r.Label} · job={System.IO.Path.GetFileName(r.JobFolder)} · run folder={r.RunFolder} · results={(System.IO.File.Exists(System.IO.Path.Combine(r.RunFolder ?? "", "summary.json")) ? "copied" : "not yet")} · {RunState.Read(r.JobFolder).Line}")));
        public string Collect()
        {
            return s.browser.OnUi(() =>
            {
                int n = 0;
                // Counts only the runs for which CollectResults returns true, across every study.
                foreach (var x in Studies.All(Doc)) foreach (var r in Studies.Runs(Doc, x.Id)) if (Studies.CollectResults(r)) n++;
                s.Refresh();
                return n + " run(s) copied";
            });
        }
        public string BrowserDump()
        {
            // Refreshes first, so the pane info, looks and dump all describe the current document.
            return s.browser.OnUi(() => { s.browser.Refresh(Doc); return s.browser.PaneInfo(Doc) + "\n" + s.browser.Looks(Doc) + "\n" + s.browser.Dump(Doc); });
        }
        public string BrowserActivate(string key) => s.browser.OnUi(() => s.browser.ActivateByKey(Doc, key));
        public string RenameStudyHeadless(string id, string name)
        {

            s.Tx(Doc, "rename", () => { Studies.Rename(Doc, id, name); return 0; });
                        s.Refresh(); return StudiesList();
        }
        public string DuplicateStudyHeadless(string id)
        {

            // The copy becomes the active study in the same edit.
            s.Tx(Doc, "dup", () => { var d = Studies.Duplicate(Doc, id); Studies.SetActive(Doc, d.Id); return 0; });
                        s.Refresh(); return StudiesList();
        }
        /// <summary>Delete a study without asking, then report the studies.</summary>
        public string DeleteStudyHeadless(string id)
        {

                // The study is deleted without a confirmation prompt, and the reply joins the
                // delete result with the updated study list.
                return s.browser.OnUi(() => s.browser.DeleteStudyNoAsk(Doc, id) + " || " + StudiesList());
        }
        public string ResultsRootOf() => Studies.ResultsRoot(Doc);
        /// <summary>
        /// Stores the colour choice in MeshView.ColourBy; nothing is redrawn in this call.
        /// </summary>
        public string MeshColourBy(string by) => s.browser.OnUi(() => { MeshView.ColourBy = by; return "colour by " + by; });
        /// <summary>
        /// Replies "closed" when W is null or its hint state is null.
        /// </summary>
        public string BndHint() => s.browser.OnUi(() => W?.HintState ?? "closed");
        /// <summary>
        /// The explorer gets a callback that opens the chosen example, and the reply is its dump
        /// once pending messages are handled.
        /// </summary>
        public string ExploreOpen() => s.browser.OnUi(() => { Explore.Show(k => s.OpenExample(k)); Application.DoEvents(); return Explore.TestDump(); });
        /// <summary>
        /// Replies with the opened document's file name, its run count across studies and the
        /// tour's state.
        /// </summary>
        public string ExampleOpen(string key) => s.browser.OnUi(() => { s.OpenExample(key); Application.DoEvents(); return Doc?.FullFileName + " · runs " + Studies.Runs(Doc, null).Count + " · " + Tour.State(); });
        public string TourNext() => s.browser.OnUi(() => { var r = Tour.NextForTest(); Application.DoEvents(); return r; });
        public string TourState() => s.browser.OnUi(() => Tour.State());
        public string TourLit() => s.browser.OnUi(() => Tour.Lit ?? "");
        public string TourScript(string key) => s.browser.OnUi(() => Tour.ScriptForTest(Doc, key));
        public string TourEnd() => s.browser.OnUi(() => { Tour.End(); return "ended"; });
        /// <summary>Build a test panel, select the named body, let the menu builder fill the panel, and report the panel's controls before and after.</summary>
        public string MenuTest(string body)
        {
            return s.browser.OnUi(() =>
            {
                var ui = s.app.UserInterfaceManager;
                // Works on the add-in's tab in the Part ribbon. The panel indexer throws when the
                // panel is absent, so a failed lookup leads to creating it.
                var tab = ui.Ribbons["Part"].RibbonTabs["Calsavel.Tab"];
                RibbonPanel panel = null;
                try { panel = tab.RibbonPanels["Calsavel.MenuTest"]; } catch { }
                if (panel == null) panel = tab.RibbonPanels.Add("menu test", "Calsavel.MenuTest", ClientId, "", false);
                // Removes every existing control, so leftovers from an earlier call do not show up
                // in the "before" list.
                foreach (CommandControl cc in panel.CommandControls) { try { cc.Delete(); } catch { } }
                var defs = s.app.CommandManager.ControlDefinitions;
                // Two built-in commands are added as a known baseline; any that cannot be found or
                // added are skipped.
                foreach (var internalName in new[] { "AppZoomallCmd", "AppVisibilityCmd" })
                    try { panel.CommandControls.AddButton((ButtonDefinition)defs[internalName], false, true, "", false); } catch { }
                // Lists the panel's control names comma-separated, and is called before and after
                // the menu builder runs.
                string decoration() => string.Join(",", panel.CommandControls.Cast<CommandControl>().Select(c => c.DisplayName));
                var before = decoration();
                // The default model pane is activated before selecting, and the add-in's pane is
                // activated again at the end.
                foreach (BrowserPane q in Doc.BrowserPanes) if (q.InternalName == "PmDefault") { try { q.Activate(); } catch { } }
                Doc.SelectSet.Clear();
                if (!string.IsNullOrEmpty(body))
                    Doc.SelectSet.Select(Doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().First(b => b.Name == body));
                var sel = Doc.SelectSet.Cast<object>().ToList();
                var col = s.app.TransientObjects.CreateObjectCollection();
                foreach (object o in sel) col.Add(o);
                // The menu builder fills the panel from the current selection list.
                s.LinearMenu(sel, panel.CommandControls);
                var after = decoration();
                // The temporary panel is deleted before replying, and any error from that is
                // ignored.
                try { panel.Delete(); } catch { }
                foreach (BrowserPane q in Doc.BrowserPanes) if (q.InternalName == "Calsavel.Browser") { try { q.Activate(); } catch { } }
                // The reply shows the before and after control lists, plus menuBnd or an empty
                // list when it is null.
                return before + "  →  " + after + "  · menuBnd " + string.Join(",", s.menuBnd ?? new List<string>());
            });
        }
    }
}
}
