/*
 * Exposes the add-in as a set of string-returning calls that read and change the open Inventor
 * part's simulation setup and report the result as text. Most calls run their work through
 * s.browser.OnUi. Edits are wrapped in s.Tx(Doc, name, ...) transactions that return 0. The usual
 * order is: read the stored settings or tags through Store or Roles, change them, write them back,
 * call s.Refresh, then re-run Study.Analyse or BoundaryModel.Build so the text shows the state
 * after the change. A few calls write attributes straight to the document without OnUi or a
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Inventor;

namespace Calsavel;

partial class AddInServer
{
    public partial class Api
    {
        /// <summary>
        /// Builds the heat setup from a fresh analysis and flattens it to one line of IN, OUT and
        /// CHECKS sections. A row key is added in brackets only when it is non-null, so a line
        /// "Inlet" with key "r1" shows as "Inlet [r1]". Each check prints its second item, then its
        /// first.
        /// </summary>
        public string HeatOverview()
        {
            return s.browser.OnUi(() =>
            {
                var o = Calsavel.HeatSetup.Build(Doc, Study.Analyse(Doc));
                return "IN: " + string.Join(" / ", o.In.Select(l => l.Text + (l.RowKey != null ? " [" + l.RowKey + "]" : "")))
                    + " || OUT: " + string.Join(" / ", o.Out.Select(l => l.Text + (l.RowKey != null ? " [" + l.RowKey + "]" : "")))
                    + " || CHECKS: " + string.Join(" / ", o.Checks.Select(c => c.Item2 + ": " + c.Item1))
                    + $" || room users {o.RoomUsers} · up {Calsavel.HeatSetup.InventorUp(Doc)}";
            });
        }

        /// <summary>
        /// Stores or replaces the thermal contact between bodies a and b. It then reports every
        /// boundary row whose Kind starts with "contact".
        /// </summary>
        public string ContactSet(string a, string b, string kind, double r, double mm, double k)
        {
            return s.browser.OnUi(() =>
            {
                s.Tx(Doc, "contact", () =>
                {
                    var flow = Store.ReadFlow(Doc);
                    var list = Calsavel.HeatSetup.ReadContacts(flow);
                    var old = Calsavel.HeatSetup.Find(list, a, b);
                    // Removing the match found by HeatSetup.Find before adding keeps one entry per
                    // matched pair, so calling again with new values updates the contact instead
                    // of duplicating it.
                    if (old != null) list.Remove(old);
                    list.Add(new Calsavel.HeatSetup.Contact { A = a, B = b, Kind = kind, R = r, Mm = mm, K = k });
                    flow.Contacts = Calsavel.HeatSetup.WriteContacts(list);
                    Store.WriteFlow(Doc, flow);
                    return 0;
                });
                // Refresh runs after the transaction closes, so the report built below sees the
                // rewritten contact list.
                s.Refresh();
                return string.Join(" | ", BoundaryModel.Build(Doc, Study.Analyse(Doc), null)
                    .Where(x => x.Kind.StartsWith("contact"))
                    .Select(x => x.Label + " · " + x.TypeText));
            });
        }

        /// <summary>
        /// faceIndex is a zero-based index into one list of the faces of all surface bodies, in
        /// body order. With two six-face bodies, index 7 is the second face of the second body. The
        /// chosen face is tagged as a Wall with the given kind and value.
        /// </summary>
        public string HeatFace(int faceIndex, string kind, double value)
        {
            return s.browser.OnUi(() =>
            {
                var faces = Doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>()
                    .SelectMany(x => x.Faces.Cast<Face>()).ToList();
                var f = faces[faceIndex];
                s.Tx(Doc, "heat face", () =>
                {
                    Roles.Write(f, new Roles.Tag { Role = Role.Wall, Kind = kind, Value = value });
                    return 0;
                });
                s.Refresh();
                return string.Join(" | ", BoundaryModel.Build(Doc, Study.Analyse(Doc), null)
                    .Select(r => r.Label + " · " + r.TypeText + " · " + r.ValueText));
            });
        }

        /// <summary>
        /// Enum.Parse throws on a name that is not a FlowType member. The reply is the type
        /// reported by a fresh analysis, not the input string.
        /// </summary>
        public string FlowTypeSet(string type)
        {
            return s.browser.OnUi(() =>
            {
                s.Tx(Doc, "flow type", () =>
                {
                    var flow = Store.ReadFlow(Doc) ?? new FlowSettings();
                    flow.Type = Enum.Parse<FlowType>(type);
                    Store.WriteFlow(Doc, flow);
                    return 0;
                });
                s.Refresh();
                return Study.Analyse(Doc).Type.ToString();
            });
        }

        /// <summary>
        /// When no flow settings are stored, an Internal flow is created.
        /// </summary>
        public string ConductionSetup(bool on)
        {
            return s.browser.OnUi(() =>
            {
                s.Tx(Doc, "conduction", () =>
                {
                    var flow = Store.ReadFlow(Doc) ?? new FlowSettings { Type = FlowType.Internal };
                    // The OR means switching conduction on also switches heat on, while switching
                    // it off leaves HeatOn unchanged. For example, HeatOn true and on false leaves
                    // HeatOn true and sets Conduction to false.
                    flow.HeatOn |= on;
                    flow.Conduction = on;
                    Store.WriteFlow(Doc, flow);
                    return 0;
                });
                s.Refresh();
                return string.Join(" || ", Study.Analyse(Doc).Issues.Select(i => (i.Blocking ? "BLOCK " : "note ") + i.Message));
            });
        }

        /// <summary>
        /// First throws when no body has the given name. An existing tag keeps its role, and a new
        /// one starts as Solid.
        /// </summary>
        public string BodySet(string body, string material, double powerW, double contactR, double coatMm, double coatK)
        {
            return s.browser.OnUi(() =>
            {
                var b = Doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().First(x => x.Name == body);
                s.Tx(Doc, "body heat", () =>
                {
                    var tag = Store.ReadBody(b) ?? new BodyTag { Role = BodyRole.Solid };
                    var m = Materials.Find(material);
                    // Material properties are copied only when Materials.Find returns a match. An
                    // unknown name leaves the previous material fields as they were, while power,
                    // contact and coating values below are always overwritten.
                    if (m != null)
                    {
                        tag.Material = m.Name;
                        tag.K = m.K;
                        tag.SolidRho = m.Rho;
                        tag.Cp = m.Cp;
                        tag.Emis = m.Emis;
                        tag.KThrough = m.KThrough;
                    }
                    tag.PowerW = powerW;
                    tag.ContactR = contactR;
                    tag.CoatMm = coatMm;
                    tag.CoatK = coatK;
                    Store.WriteBody(b, tag);
                    return 0;
                });
                s.Refresh();
                // Reading the tag back after the transaction reports what was actually stored.
                var t = Store.ReadBody(b);
                return $"{b.Name}: {t.Material} · {t.PowerW} W · contact {t.ContactR} · coat {t.CoatMm} mm k {t.CoatK}";
            });
        }

        public string BodiesRepair()
        {
            // When Repair returns null, the reply is "nothing to do".
            return s.browser.OnUi(() => MeshView.Repair(Doc) ?? "nothing to do");
        }

        public string BodiesVisible()
        {
            // Lists each body's name with "on" or "off" from its Visible flag.
            return s.browser.OnUi(() => string.Join(", ", Doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>()
                .Select(b => b.Name + (b.Visible ? " on" : " off"))));
        }

        public string FinderSearch(string q)
        {
            return s.browser.OnUi(() => string.Join(" | ", Finder.Search(q, 8).Select(c => c.Title)));
        }

        public string FanDown(string plane)
        {
            return s.browser.OnUi(() => InnerFans.DownstreamSign(Doc, plane, null).ToString());
        }

        public string StudyIssues()
        {
            return s.browser.OnUi(() => string.Join(" || ", Study.Analyse(Doc).Issues
                .Select(i => (i.Blocking ? "BLOCK " : "note ") + i.Message)));
        }

        public string InfoTopics()
        {
            return string.Join(", ", Info.Topics.Keys);
        }

        public string InnerFanDialogState()
        {
            return s.browser.OnUi(() =>
            {
                // Builds the dialog for the first stored inner fan, or for null when there is
                // none, without showing it. The using declaration disposes it after State is read.
                using var d = new InnerFanDialog(Doc, InnerFans.Read(Doc).FirstOrDefault(), false, null);
                return d.State;
            });
        }

        public string SnapInnerFanDialog(string png)
        {
            return s.browser.OnUi(() =>
            {
                using var d = new InnerFanDialog(Doc, InnerFans.Read(Doc).FirstOrDefault(), false, null);
                // Showing the form and pumping messages lets it lay out and paint before
                // DrawToBitmap captures it at its current size.
                d.Show();
                System.Windows.Forms.Application.DoEvents();
                using var bmp = new System.Drawing.Bitmap(d.Width, d.Height);
                d.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, d.Width, d.Height));
                bmp.Save(png);
                d.Close();
                return d.Width + "x" + d.Height;
            });
        }

        public string TabState()
        {
            try
            {
                // Runs outside OnUi, and any exception is returned as its message. A null lamTab
                // prints an empty value.
                return $"lam tab {s.lamTab?.Active} · pane {((BrowserPaneObject)Doc.BrowserPanes.ActivePane)?.InternalName}";
            }
            catch (Exception e) { return e.Message; }
        }

        public string ActivateTab(string internalName)
        {
            return s.browser.OnUi(() =>
            {
                // Only tabs on the "Part" ribbon can be activated. DoEvents lets the switch take
                // effect before returning.
                s.app.UserInterfaceManager.Ribbons["Part"].RibbonTabs[internalName].Active = true;
                System.Windows.Forms.Application.DoEvents();
                return "ok";
            });
        }

        public string StudyMenuItems(string id)
        {
            return s.browser.OnUi(() =>
            {
                // The reply reads the selection back, showing "none" when no study is selected.
                s.browser.SelectStudyNode(Doc, id);
                return "selected study: " + (s.browser.SelectedStudy(Doc) ?? "none");
            });
        }

        public string SetIcons(string size, string format)
        {
            Icons.Apply(size, format);
            // Icons are reapplied after Icons.Apply, and the reply is Icons.Diag.
            s.ReapplyIcons();
            return Icons.Diag;
        }

        public string Click(string internalName)
        {
            s.app.CommandManager.ControlDefinitions[internalName].Execute();
            return "clicked " + internalName;
        }

        public string CheckReport()
        {
            var st = Study.Analyse(Doc);
            // Prefixes the analysis report with OK or BLOCKED according to st.Ok.
            return (st.Ok ? "OK\n" : "BLOCKED\n") + st.Report();
        }

        public string StepsReport()
        {
            // The text is built before Refresh, so it reflects the state at evaluation time.
            var text = string.Join("\n", Steps.Evaluate(Doc).Select(x => x.Line));
            s.Refresh();
            return text;
        }

        /// <summary>
        /// Sets the body's role to Porous whatever its previous role, and keeps any other fields
        /// already stored on its tag.
        /// </summary>
        public string BodyPorous(string body, string mode, double v1, double dp1, double v2, double dp2, double open)
        {
            return s.browser.OnUi(() =>
            {
                var b = Doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().First(x => x.Name == body);
                s.Tx(Doc, "porous", () =>
                {
                    var tag = Store.ReadBody(b) ?? new BodyTag();
                    tag.Role = BodyRole.Porous;
                    tag.PorMode = mode;
                    tag.PorV1 = v1;
                    tag.PorDp1 = dp1;
                    tag.PorV2 = v2;
                    tag.PorDp2 = dp2;
                    tag.PorOpen = open;
                    Store.WriteBody(b, tag);
                    return 0;
                });
                s.Refresh();
                // One analysis feeds the boundary rows, the issue list and the flow type in the
                // reply.
                var st = Study.Analyse(Doc);
                return string.Join(" | ", BoundaryModel.Build(Doc, st, null)
                        .Where(r => r.Kind == "porous" || r.Kind == "body")
                        .Select(r => r.Label + " · " + r.TypeText + " · " + r.ValueText))
                    + " || " + string.Join(" || ", st.Issues.Select(i => (i.Blocking ? "BLOCK " : "note ") + i.Message))
                    + $" || type {st.Type}";
            });
        }

        public string EnvEnter()
        {
            return s.browser.OnUi(() =>
            {
                // DoEvents processes pending UI messages before the environment state is read
                // back.
                s.EnterEnv(Doc);
                System.Windows.Forms.Application.DoEvents();
                return s.EnvState();
            });
        }

        public string EnvLeave()
        {
            return s.browser.OnUi(() =>
            {
                s.LeaveEnv(Doc);
                System.Windows.Forms.Application.DoEvents();
                return s.EnvState();
            });
        }

        public string EnvInfo()
        {
            return s.browser.OnUi(() => s.EnvState());
        }

        public string ExportDuct(string dir)
        {
            var st = Study.Analyse(Doc);
            // Export runs only when the analysis is Ok. Otherwise the blocking report is returned.
            if (!st.Ok) return "BLOCKED\n" + st.Report();
            try
            {
                // Creating the folder first lets a new path be used. Unlike ExportTo, this call
                // prepares the folder itself.
                System.IO.Directory.CreateDirectory(dir);
                Exporter.RunDuct(Doc, st, dir, 2.0);
            }
            catch (Exception e) { return "ERROR " + e; }
            return "OK " + dir;
        }

        public string ExportTo(string dir)
        {
            var st = Study.Analyse(Doc);
            // Same gate as ExportDuct, but the folder is not created here.
            if (!st.Ok) return "BLOCKED\n" + st.Report();
            try
            {
                Exporter.Run(Doc, st, dir, 2.0);
            }
            catch (Exception e) { return "ERROR " + e; }
            return "OK " + dir;
        }

        /// <summary>
        /// faceIndex goes straight into the body's Faces collection, which Inventor numbers from 1.
        /// "None" clears the face's role, and any other string must parse as a Role. No transaction
        /// is opened.
        /// </summary>
        public string TagByIndex(string bodyName, int faceIndex, string role, double value)
        {
            var b = Doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().First(x => x.Name == bodyName);
            if (role == "None") Roles.Clear(b.Faces[faceIndex]);
            else Roles.Write(b.Faces[faceIndex], Enum.Parse<Role>(role), value);
            return "ok";
        }

        public string SetBody(string bodyName, string role, string medium, double rho, double nu, double tempC)
        {
            var b = Doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().First(x => x.Name == bodyName);
            // "None" deletes the body's "Calsavel.Body" attribute set, if present.
            if (role == "None")
            {
                if (b.AttributeSets.get_NameIsUsed("Calsavel.Body")) b.AttributeSets["Calsavel.Body"].Delete();
                return "ok";
            }
            // A fresh tag is built rather than merged with the stored one. Any role other than
            // "Fluid", for example "Porous", is stored as Solid.
            Store.WriteBody(b, new BodyTag
            {
                Role = role == "Fluid" ? BodyRole.Fluid : BodyRole.Solid,
                Medium = medium, Rho = rho, Nu = nu, TempC = tempC
            });
            return "ok";
        }

        public string SetFlow(string type, string medium, double rho, double nu, double windSpeed, string windDir, string up, bool ground, double z0)
        {
            // "None" removes the document's "Calsavel.Flow" attribute set. Any other type must
            // parse as a FlowType.
            if (type == "None")
            {
                if (Doc.AttributeSets.get_NameIsUsed("Calsavel.Flow")) Doc.AttributeSets["Calsavel.Flow"].Delete();
                return "ok";
            }
            Store.WriteFlow(Doc, new FlowSettings
            {
                Type = Enum.Parse<FlowType>(type), Medium = medium, Rho = rho, Nu = nu,
                WindSpeed = windSpeed, WindDir = windDir, Up = up, Ground = ground, Z0 = z0
            });
            return "ok";
        }

        /// <summary>
        /// Read by Submit. Null means "Standard", and only the exact value "Quick" turns on quick
        /// mode.
        /// </summary>
        public string QuickFineness { get; set; }

        public string Detected()
        {
            return Study.Detect(Doc).ToString();
        }

        public string RepairsReport()
        {
            var st = Study.Analyse(Doc);
            var found = Repairs.Find(s.app, Doc, st);
            // SurfaceCellCm is multiplied by 10 to show millimetres, so 0.25 cm prints as "2.5". A
            // face count is appended only when a repair lists faces.
            return "cell~" + Fmt.F(Repairs.SurfaceCellCm(st) * 10.0, "0.##") + " mm; "
                + string.Join(" | ", found.Select(x => x.Message + (x.Faces.Count > 0 ? $" [{x.Faces.Count} faces]" : "")));
        }

        public string OpenExample(string key)
        {
            try
            {
                // Opening errors come back as "ERROR" with the exception text.
                var d = Examples.Open(s.app, key);
                return "OK " + d.FullFileName;
            }
            catch (Exception e) { return "ERROR " + e; }
        }

        public string ApplyTemplate(int index)
        {
            // An index outside Templates.All throws.
            Templates.Apply(Doc, Templates.All[index]);
            return Templates.All[index].Name;
        }

        public string TaggingSelfTest(string bodyName, string faceIndices, string roles)
        {
            var b = Doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().First(x => x.Name == bodyName);
            // Face indices are comma separated. Roles are semicolon-separated "Role:value" pairs
            // matched to them by position. "3,5" with "Wall:1.5;None:0" tags face 3 as Wall 1.5
            // and gives face 5 no role with value 0.
            var idx = faceIndices.Split(',').Select(int.Parse).ToList();
            var parts = roles.Split(';');
            var items = new List<(object, Role?, double)>();
            for (int i = 0; i < idx.Count; i++)
            {
                var p = parts[i].Split(':');
                Role? r = p[0] == "None" ? null : Enum.Parse<Role>(p[0]);
                // Values are parsed with the invariant culture, so a dot is the decimal separator.
                // Parse errors here are thrown before the try, which catches only failures inside
                // Tagger.SelfTest.
                items.Add((b.Faces[idx[i]], r, double.Parse(p[1], CultureInfo.InvariantCulture)));
            }
            try
            {
                return Tagger.SelfTest(s.app, Doc, items);
            }
            catch (Exception e) { return "ERROR " + e; }
        }

        public string TagOpening(string bodyName, int edgeIndex, string role, double value)
        {
            var edge = Doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().First(x => x.Name == bodyName).Edges[edgeIndex];
            // Clearing does not check geometry. Tagging needs the edge to lie on a flat opening
            // loop.
            if (role == "None")
            {
                Roles.Clear(edge);
                return "ok";
            }
            var loop = Geometry.OpeningLoop(edge);
            if (loop == null) return "not a flat opening";
            Roles.Write(edge, Enum.Parse<Role>(role), value);
            // The reply gives the loop's hydraulic diameter, centroid and normal in general number
            // format.
            return $"ok D_h={loop.HydraulicD:g} m, centroid=({loop.Centroid[0]:g},{loop.Centroid[1]:g},{loop.Centroid[2]:g}), n=({loop.Normal[0]:g},{loop.Normal[1]:g},{loop.Normal[2]:g})";
        }

        public string ListOpeningCandidates(string bodyName)
        {
            var b = Doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().First(x => x.Name == bodyName);
            var r = new System.Text.StringBuilder();
            // Edges are numbered from 1 as Inventor does, so the listed indices can be passed to
            // TagOpening. Only edges with an opening loop are listed.
            for (int i = 1; i <= b.Edges.Count; i++)
            {
                var loop = Geometry.OpeningLoop(b.Edges[i]);
                if (loop != null)
                    r.Append($"{i}: D_h={loop.HydraulicD:g} c=({loop.Centroid[0]:g},{loop.Centroid[1]:g},{loop.Centroid[2]:g})\n");
            }
            return r.ToString();
        }

        public string SetSim(bool transient, int iterations, double endTime)
        {
            Store.WriteSim(Doc, new SimSettings { Transient = transient, Iterations = iterations, EndTime = endTime });
            return "ok";
        }

        public string SetResults(bool forces, bool pressureDrop, bool pictures, bool video, bool report)
        {
            Store.WriteResults(Doc, new ResultsWanted { Forces = forces, PressureDrop = pressureDrop, Pictures = pictures, Video = video, Report = report });
            return "ok";
        }

        public string Estimate()
        {
            // Same as EstimateAs with "Standard" fineness and quick mode off.
            return EstimateAs("Standard", false);
        }

        public string EstimateAs(string fineness, bool quick)
        {
            var st = Study.Analyse(Doc);
            if (!st.Ok) return "BLOCKED";
            // Uses default simulation settings when none are stored.
            var e = Job.Make(st, Store.ReadSim(Doc) ?? new SimSettings(), fineness, quick);
            return $"{e.Fineness}{(e.Quick ? " quick" : "")}: cells {e.Cells} cell_m {e.CellM:g} iters {e.Iterations} minutes {e.Minutes:F1} mem_GB {e.MemGB:F1}";
        }

        /// <summary>
        /// Records a run for the given job and run folders, stamped with the UTC time in "u"
        /// format, a fixed "Standard" level and the current part and geometry hashes.
        /// </summary>
        public string AttachRun(string job, string run)
        {
            s.Tx(Doc, "attach run", () =>
            {
                Studies.AddRun(Doc, new RunInfo
                {
                    JobFolder = job,
                    RunFolder = run,
                    Submitted = DateTime.UtcNow.ToString("u"),
                    Level = "Standard",
                    PartHash = Steps.PartHash(Doc),
                    GeometryHash = Steps.Hash(Doc)
                }, null);
                return 0;
            });
            // Results are collected for the run just added, and the document is saved so the
            // record persists.
            Studies.CollectResults(Studies.LastRun(Doc, null));
            Doc.Save2(false, Type.Missing);
            return Studies.Runs(Doc, null).Count + " runs · " + Studies.ResultsDir(Studies.LastRun(Doc, null));
        }

        public string ForgetRuns()
        {
            s.Tx(Doc, "forget runs", () =>
            {
                // The runs attribute set is keyed by the active study id, so only that study's
                // runs are removed.
                var key = Store.Key("Calsavel.Runs", Studies.ActiveId(Doc));
                if (Doc.AttributeSets.get_NameIsUsed(key)) Doc.AttributeSets[key].Delete();
                return 0;
            });
            return Studies.Runs(Doc, null).Count + " runs";
        }

        public string SetMm()
        {
            try
            {
                // Any failure setting units is returned as its message.
                Doc.UnitsOfMeasure.LengthUnits = UnitsTypeEnum.kMillimeterLengthUnits;
                return Doc.UnitsOfMeasure.LengthUnits.ToString();
            }
            catch (Exception e) { return e.Message; }
        }

        public string Submit()
        {
            return s.browser.OnUi(() =>
            {
                var st = Study.Analyse(Doc);
                // Submission is refused with the report when the analysis is not Ok.
                if (!st.Ok) return "BLOCKED\n" + st.Report();
                var sim = Store.ReadSim(Doc) ?? new SimSettings();
                var wanted = Steps.AllGoals(st);
                try
                {
                    // Fineness comes from QuickFineness, and every goal from Steps.AllGoals is
                    // requested. Job.Submit runs inside KeepSaved, and the reply is the job folder
                    // or "ERROR" with the exception.
                    return "OK " + s.KeepSaved(Doc, () => Job.Submit(Doc, st, sim, wanted,
                        Job.Make(st, sim, QuickFineness ?? "Standard", QuickFineness == "Quick"),
                        false, null, null, null, null, null)).Folder;
                }
                catch (Exception e) { return "ERROR " + e; }
            });
        }
    }
}
