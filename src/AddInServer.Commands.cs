/*
 * Runs the add-in's ribbon and finder commands on Inventor parts. The parameter sweep writes each
 * value into one part parameter, rebuilds the part, and checks the read-back value, the rebuild
 * and the boundary faces. It queues one job per case that passes, then puts the user's expression
 * back in a finally. The post-processing entry points find a study's last run and check its
 * folders and status before opening the post window. The finder list, the assembly derive route,
 * new-study creation and the per-size cached icons complete the command set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Inventor;
using Color = System.Drawing.Color;
using File = System.IO.File;
using Path = System.IO.Path;

namespace Calsavel
{
    public partial class AddInServer : ApplicationAddInServer
    {
        /// <summary>
        /// A parameter sweep: the listed values of one parameter of this part, one isolated
        /// job each, across every core the project has, merged into one chart later on.
        /// Cases that the rebuild or the model check rejects are listed rather than queued.
        /// </summary>
        public (JobState? last, string skipped) ParamStudy(PartDocument doc, Study study, SimSettings sim,
                                                          ResultsWanted rw, Job.Estimate est, RunDialog.ParamPlan pp)
        {
            // The value with six significant digits, written in the unit the
            // sweep names; Inventor rebuilds the part from that expression.
            static string V(double n) => n.ToString("G6", System.Globalization.CultureInfo.CurrentCulture);

            // The parameter is looked up by exact name among all the part's parameters, and the
            // first match is used. If no parameter has that name, nothing in the part is changed
            // and the result carries no job, only the message.
            Parameter param = null;
            foreach (Parameter x in doc.ComponentDefinition.Parameters)
                if (x.Name == pp.Name) { param = x; break; }
            if (param == null) return (null, "The parameter " + pp.Name + " is not in the part any more.");

            // The expression is kept as text, so the restore writes back exactly what the user had
            // typed, not just its evaluated value.
            string original = param.Expression;
            bool wasSaved = !doc.Dirty;       // a part you just opened must not be left marked as saved-with-changes by the sweep's setup and restore
            // These are the boundary face counts per key on the unmodified part. Every case is
            // compared against this one snapshot, not against the case before it.
            var baseline = Lost.Counts(doc, study);
            // The first eight characters of a GUID in "N" format, which has 32 hex digits and no
            // hyphens. The same id goes into every case's job parameters, so the cases of one
            // sweep share it.
            string id = Guid.NewGuid().ToString("N")[..8];
            // This is assigned with ??= only, so it ends up holding the first job queued. It stays
            // null when no case is queued.
            JobState last = null;
            var skipped = new List<string>();
            int queued = 0;
            // This is called once, with the count of all values, before the part is touched. Cases
            // that are skipped later are included in that count.
            Licence.EnsureRuns(pp.Values.Length);
            // The whole sweep in one pass — each value replaces the expression,
            // rebuilds the part and queues its own job — under a restore in a
            // finally, so the part gets the user's own expression back even when
            // a case throws.
            try
            {
            // Cases run in the order the plan lists them. Each case's position i goes into its job
            // as index, next to count and the full values array.
            for (int i = 0; i < pp.Values.Length; i++)
            {
                double v = pp.Values[i];
                // This label heads every skip message for the case. The unit is appended only when
                // the sweep names one.
                string tag = pp.Name + " = " + Fmt.Sig4(v) + (pp.Unit.Length > 0 ? " " + pp.Unit : "");
                try
                {
                    // For example, 12.5 with unit "mm" gives the expression "12.5 mm", and with no
                    // unit just "12.5". V formats with the current culture, so on a comma-decimal
                    // system the text is "12,5 mm".
                    param.Expression = (pp.Unit.Length > 0 ? V(v) + " " + pp.Unit : V(v));
                    // If setting the expression or rebuilding throws, the case is skipped with
                    // only the first line of Inventor's message. The loop then goes on to the next
                    // value. The finally block still restores the original expression at the end.
                    doc.Update2(true);
                }
                catch (Exception ex) { skipped.Add(tag + ": Inventor could not rebuild the part (" + ex.Message.Split('\n')[0] + ")"); continue; }

                // The rebuild counts as failed when the part still asks for an update or has no
                // solid bodies left. If reading these throws, the case is not treated as failed.
                // The failure is acted on only after the value check, so a wrong read-back value
                // is reported before a failed feature.
                bool tipFailed = false;
                try { tipFailed = doc.RequiresUpdate || doc.ComponentDefinition.SurfaceBodies.Count == 0; } catch { }
                try
                {
                    // The model value is read back as a string in the sweep's unit, or "ul"
                    // (unitless) when none is given. Commas become dots so the number parses with
                    // the invariant culture. The first number found is matched: group 1 is the
                    // fraction including its dot, and group 2 is the exponent including its
                    // letter.
                    var m = System.Text.RegularExpressions.Regex.Match(
                        doc.UnitsOfMeasure.GetStringFromValue((double)param.ModelValue, pp.Unit.Length > 0 ? pp.Unit : "ul").Replace(',', '.'),
                        @"-?[0-9]+(\.[0-9]+)?([eE][-+]?[0-9]+)?");
                    // The allowed difference is half a unit of the last digit read back (the
                    // part's display precision: "250.333" gives 5e-4, "1.5e-05" 5e-7) plus 1e-5
                    // of the value, at least 1e-5 (the value is written with six significant
                    // digits). If the read-back throws or finds no number, the case is not
                    // rejected here.
                    double shown = 0.5 * Math.Pow(10, (m.Groups[2].Success ? int.Parse(m.Groups[2].Value.Substring(1), System.Globalization.CultureInfo.InvariantCulture) : 0)
                                                      - Math.Max(0, m.Groups[1].Length - 1));
                    // Worked example: the sweep asks for 250.3333 and the read-back is "250.5".
                    // The fraction ".5" has length 2, so shown is 0.5·10⁻¹ = 0.05, plus
                    // 1e-5·250.33 ≈ 0.0025. The difference of 0.1667 exceeds that tolerance, so
                    // the case is skipped. A read-back of "250.333" would allow about 0.003 and
                    // pass.
                    if (m.Success && Math.Abs(double.Parse(m.Value, System.Globalization.CultureInfo.InvariantCulture) - v)
                                     > shown + 1e-5 * Math.Max(1, Math.Abs(v)))
                    { skipped.Add(tag + ": Inventor made it " + m.Value + (pp.Unit.Length > 0 ? " " + pp.Unit : "") + " instead"); continue; }
                }
                catch { }
                // This check comes after the value comparison on purpose: a case that is both
                // wrong in value and failed in rebuild is reported by its value.
                if (tipFailed) { skipped.Add(tag + ": the part did not rebuild cleanly (a feature failed)"); continue; }

                // The rebuilt part is analysed again, and that fresh study is what the job runs.
                // An analysis that is not Ok skips the case with the first line of its report.
                var variant = Study.Analyse(doc);
                if (!variant.Ok) { skipped.Add(tag + ": " + variant.Report().Split('\n')[0]); continue; }
                // Faces that carried a boundary before the rebuild must still carry it: when a
                // feature made new faces in their place, the boundary is gone, so the case is
                // listed with the faces it lost rather than run.
                var after = Lost.Counts(doc, variant);
                // A boundary key counts as lost when it is missing after the rebuild or its face
                // count went down. For example, an inlet with 2 faces before and 1 after is listed
                // by its label. New keys or higher counts are not checked.
                var lost = baseline.Where(kv => !after.TryGetValue(kv.Key, out var c) || c.n < kv.Value.n)
                                   .Select(kv => kv.Value.label).ToList();
                if (lost.Count > 0)
                {
                    skipped.Add(tag + ": the rebuild dropped faces of " + string.Join(", ", lost) +
                                " (the feature made new faces without their boundary). Tip: to move or resize a " +
                                "tagged face, use 3D Model › Direct Edit (Move / Size): the boundary stays on the face.");
                    continue;
                }
                // A for loop's i is one variable shared by all iterations. This copy gives the
                // closure this case's own index even if the lambda runs later.
                int idx = i;
                // The job is submitted inside a Tx named "run". Its anonymous parameter carries
                // the sweep id, the case's index and value, all values, the aim and the original
                // expression, so each job can be tied back to its sweep.
                JobState j = Tx(doc, "run", () => Job.Submit(doc, variant, sim, rw, est, false,
                    param: new { id, index = idx, count = pp.Values.Length, name = pp.Name, unit = pp.Unit, value = v, values = pp.Values, aim = pp.Aim, aimLabel = pp.AimLabel, original }));
                last ??= j;
                // The number of jobs actually submitted. It is compared with the number of values
                // to choose the report.
                queued++;
            }
            }
            finally
            {
                // This finally runs once: after the loop, including after skipped cases, or when
                // Tx or Job.Submit throws. A failure here is only logged. An exception from the
                // loop still propagates after the restore.
                try
                {
                    param.Expression = original;
                    doc.Update2(true);
                    // The part is saved only when it was clean before the sweep and has a file. A
                    // new part that was never saved is left unsaved.
                    if (wasSaved && !string.IsNullOrEmpty(doc.FullFileName)) doc.Save2(false); // saved before the sweep, saved again after the restore
                }
                catch (Exception e) { Log.Write("parameter study: restore " + e.Message); }
            }
            // The report is null when every case was queued. Otherwise it lists the skipped cases,
            // separated by blank lines. For example, with 5 values and 2 skipped, it reads "3 of 5
            // cases queued. Skipped:" followed by the two reasons.
            string report = queued == pp.Values.Length ? null
                : queued == 0 ? "No case could run:\n\n" + string.Join("\n\n", skipped)
                : $"{queued} of {pp.Values.Length} cases queued. Skipped:\n\n" + string.Join("\n\n", skipped);
            // The log lists the values in the same six-digit form the expressions used, not the
            // four-digit labels.
            Log.Write($"parameter study {id}: {pp.Name} {string.Join(", ", pp.Values.Select(V))}: {queued} queued" +
                      (skipped.Count > 0 ? "; " + string.Join(" | ", skipped) : ""));
            return (last, report);
        }

        void OpenExample(string key)
        {
            Guard(() =>
            {
                // First throws when no example has this key, and it does so before anything is
                // opened.
                var e = Examples.All.First(x => x.Key == key);
                var doc = Examples.Open(app, key);
                // A null document means the example was not opened, so the environment and the
                // view are left as they are.
                if (doc == null) return;
                EnterEnv(doc);
                Refresh();
                // The guided tour starts only for an example that is solved and has a tour.
                // Otherwise the example's blurb with next steps is shown.
                if (Examples.Solved(e) && Tour.Has(key))
                {
                    Tour.Start(doc, key, e.Name);
                    return;
                }
                Show("example: " + e.Name, e.Blurb +
                     "\n\nEverything is set up and confirmed: click 5 Run › Run quick look, then 6 Post-processing.");
            });
        }

        void StepPost()
        {
            var doc = Part();
            if (doc == null) return;
            // A part with no study gets a pointer to New study instead of the post window.
            if (!Studies.HasAny(doc))
            {
                Show("Post-processing", "This part has no CalsavelCFD study yet: start one with New study, at the left of the ribbon.");
                return;
            }
            var last = Studies.LastRun(doc);
            // A run counts only if its job folder or its run folder exists on disk. ?? "" turns a
            // missing path into "", for which Directory.Exists is false.
            if (last == null || (!Directory.Exists(last.JobFolder ?? "") && !Directory.Exists(last.RunFolder ?? "")))
            {
                // Index 4 is the zero-based step "5 Run", the same index the finder uses. The run
                // step opens only when CloseStepWindows returns true.
                if (Ui.Choice("Post-processing", "No run yet in this study. Run it first (5 Run); its results open here.", "Open 5 Run", "Close"))
                    Guard(() => { if (CloseStepWindows(4)) RunStep(4); });
                return;
            }
            // Collection runs before the summary.json test, so that test sees the results folder
            // as it is after collection.
            Studies.CollectResults(last);
            // No summary.json: say why. Stopped or cancelled means there is no
            // result; failed says what happened, why and what to do; otherwise
            // the run's progress is shown.
            if (!File.Exists(Path.Combine(Studies.ResultsDir(last), "summary.json")))
            {
                // The job folder's status string is compared in lowercase, exactly as written.
                string st = ReadStatus(last.JobFolder);
                if (st == "stopped" || st == "cancelled")
                {
                    Show("Post-processing", st == "cancelled"
                        ? "This run was cancelled before it started. Run starts a new one."
                        : "This run was stopped before the solver started, so there is no result. Run starts a new one.");
                    return;
                }
                if (st == "failed")
                {
                    // The why and fix parts may be null, and each falls back to its own default
                    // text. The job folder path ends the message so the user can find it.
                    var (what, why, fix) = ReadFailure(last.JobFolder);
                    Show("The run failed", $"What happened: {what}\n\nWhy: {why ?? "see run.log in the results folder"}" +
                                           $"\n\nFix: {fix ?? "send the results folder to support"}\n\n{last.JobFolder}");
                    return;
                }
                // Any other status, such as a run still in progress or an unknown one, shows the
                // run's current state line instead of results.
                Show("Post-processing", "No results yet (" + RunState.Read(last.JobFolder).Line + ").\nRun status (right end of the tab) shows the progress.");
                return;
            }
            // The post window is opened on the job folder only once summary.json exists in the
            // results folder.
            PostWindow.Open(app, doc, last.JobFolder);
        }

        /// <summary>A run from the CalsavelCFD panel, by its results folder.</summary>
        void OpenPost(string jobFolder)
        {
            // This silently does nothing when the active document is not a part.
            var doc = app.ActiveDocument as PartDocument;
            if (doc == null) return;
            // Folders are matched case-insensitively, as Windows paths are. When no run of the
            // part matches, nothing is collected, but the window still opens on that folder.
            var r = Studies.Runs(doc).FirstOrDefault(x => string.Equals(x.JobFolder, jobFolder, StringComparison.OrdinalIgnoreCase));
            if (r != null) Studies.CollectResults(r);
            PostWindow.Open(app, doc, jobFolder);
            Refresh();
        }

        // ----- commands -------------------------------------------------------

        void NewStudy()
        {
            var doc = Part();
            if (doc == null) return;
            NewStudyOn(doc);
        }

        void StudyCommand(string what, Action<PartDocument, string> action)
        {
            var doc = app.ActiveDocument as PartDocument;
            if (doc == null) { Show(what, "Open a part (.ipt) first."); return; }
            var ids = Studies.All(doc).Select(x => x.Id).ToHashSet();
            // The target is chosen in this order: the study picked from a context menu, if it
            // still exists in this part; then the browser's selection; then the part's active
            // study.
            string target = menuStudy != null && ids.Contains(menuStudy) ? menuStudy
                          : browser?.SelectedStudy(doc) ?? Studies.ActiveId(doc);
            Log.Write($"study command {what}: menu {menuStudy ?? "none"} → {target ?? "none"}");
            // The browser selection or the active id may name no study of this part, so the choice
            // is checked against the part's ids again.
            if (target == null || !ids.Contains(target)) { Show(what, "No study to act on: click the study's line in the CalsavelCFD tree first."); return; }
            action(doc, target);
            // The context-menu choice is cleared only after an action has run. Without this, the
            // next ribbon command would act on the study that was right-clicked earlier.
            menuStudy = null;
            Refresh();
        }

        /// <summary>What the "Where do I ...?" finder can be asked about: an
        /// operation to run here and now (Do), a setting to open at its tab, or
        /// a screen to open, each with its keywords.</summary>
        List<Finder.Cmd> FinderCommands()
        {
            // The order of this list matters: the edition-specific entries below are inserted at
            // fixed positions counted on it.
            var list = new List<Finder.Cmd>
            {
                new("Fan inside the part, on a work plane",
                    "Adds a fan where a work plane cuts the flow (also: right-click a work plane)",
                    "fan inside plane work plane inline axial blower ventilator propeller duct fan",
                    () => WithPart(d => { EditInnerFan(d, -1); Refresh(); })),
                new("Fan at an inlet", "2 Boundaries › an inlet › Kind: Fan (its curve)",
                    "fan inlet curve blower ventilator supply", () => OpenStep(1)),
                new("2 Boundaries: inlets, outlets, walls", "Velocities, flow rates, pressures, fans at the openings",
                    "boundary boundaries inlet outlet wall opening speed velocity flow rate pressure total pressure condition", () => OpenStep(1)),
                new("1 Geometry: the fluid and the solid bodies", "Which body is the air or water, which are solid, which are left out",
                    "geometry body bodies fluid solid region air volume left out exclude material", () => OpenStep(0)),
                new("3 Fluid & flow: air, water, turbulence", Edition.Heat ? "The fluid, its temperature, the turbulence model, heat and gravity"
                                                       : "The fluid, its temperature, the turbulence model",
                    "fluid air water density viscosity temperature turbulence laminar model physics", () => OpenStep(2)),
                new("4 Mesh: the cells", "Draft, Standard or Fine; refinement near the walls",
                    "mesh cells grid refine refinement fine coarse resolution layers", () => OpenStep(3)),
                new("5 Run: start the simulation", "One case, a quick look, steady or transient",
                    "run start solve simulate calculation quick look transient steady time", () => OpenStep(4)),
                new("A sweep of the flow (Δp against flow)", "5 Run › What to run › A sweep of the flow: the system curve",
                    "sweep system curve several flows range characteristic resistance curve dp flow", () => OpenStep(4)),
                new("6 Post-processing: results, report, videos", "The numbers, the 3D view, the report and the videos",
                    "result results post processing report pdf word video animation pictures streamline particle pressure drop velocity", () => OpenStep(5)),
                new("Moving particles (animation)", "6 Post-processing › 3D view › Streamlines › look: moving particles",
                    "particle particles animation animate moving flow movie", () => OpenStep(5)),
                new("Measure: flow through a pipe, Δp between two places, force on a body", "6 Post-processing › ① Check the result › Measure in this run (kept with the study)",
                    "measure measurement calculator flow through branch pipe cut section plane average mean pressure loss between two force moment body heat temperature mixed cup integrate", () => OpenStep(5)),
                new("Parameter study: vary a dimension (Δp against a diameter, a fin height…)", "5 Run › What to run › A parameter study: one of the part's parameters at several values, one run each; the best case in ①",
                    "parameter parametric study vary variation dimension optimise optimize optimum best diameter height length angle design of experiments doe table", () => OpenStep(4)),
                new("Explore CalsavelCFD: what it can do", "The CalsavelCFD tab › Explore CalsavelCFD: each capability with Ask the Tutor, and solved examples with a guided tour",
                    "explore what can calsavel do capabilities features overview possible list help learn tour example examples",
                    () => Explore.Show(key => OpenExample(key))),
                new("Compare two runs", "Side by side: two runs or studies, with what differs",
                    "compare comparison difference versus vs a b variant", () => WithPart(d => CompareWindow.Open(d))),
                new("New study", "A new study on this part", "new study start begin",
                    () => WithPart(d => NewStudyOn(d))),
                new("Simulate an assembly: derive it into a part", "In the assembly: CalsavelCFD › Simulate this assembly (Inventor's Derive, each component a body)",
                    "assembly assemblies iam components derive derived combine parts", AssemblyRoute),
                new("Copy this study", "A variant of the active study with the same set-up",
                    "copy duplicate variant clone study", () => WithPart(d => browser.DuplicateStudy(d, Studies.ActiveId(d)))),
                new("Settings: units, cores, results folder", "Calsavel's settings", "setting settings unit units imperial inch metric cores processors folder ai",
                    () => SettingsDialog.Show(ReapplyIcons)),
                new("Examples", "Ready-made studies to try", "example examples sample tutorial demo learn",
                    () => { var e = Examples.Pick(); if (e != null) { Examples.Open(app, e.Key); Refresh(); } })
            };
            // This entry is built in every edition but added only when the Porous edition flag is
            // set.
            var porousCmd = new Finder.Cmd("A porous part: a filter, screen, perforated plate",
                    "1 Geometry › the body's role: Porous; its resistance in 2 Boundaries (datasheet Δp at a face velocity, or a plate's or screen's open area)",
                    "porous filter screen mesh perforated plate grille resistance pressure drop datasheet core heat exchanger media",
                    () => OpenStep(0));
            // Without heat, the porous entry goes to index 2, right after the two fan entries, and
            // nothing else is added.
            if (!Edition.Heat)
            {
                if (Edition.Porous) list.Insert(2, porousCmd);
                return list;
            }
            // The positions 2 to 8 count on the entries inserted before them. With porous off,
            // "What happens to heat at a face" lands at 6, which is after "2 Boundaries". With
            // porous on, it lands before "2 Boundaries".
            list.Insert(2, new Finder.Cmd("Heat on a face: a chip, a heater, a hot wall",
                "2 Boundaries › a wall › Power (W), Heat flux (W/m²) or Fixed temperature (heat sources on in 3 Fluid & flow)",
                "heat heated hot power watt flux temperature chip heater cooling thermal warm", () => OpenStep(1)));
            list.Insert(3, new Finder.Cmd("Heat, gravity and radiation",
                "3 Fluid & flow › Heat · Gravity · Radiation · your temperature limit",
                "heat gravity buoyancy natural convection radiation emissivity limit thermal cooling", () => OpenStep(2)));
            list.Insert(4, new Finder.Cmd("Heat through solid parts: a heat sink, a chip, a housing",
                "3 Fluid & flow › Heat › Also through the solid parts; each body's material and the heat it makes in 2 Boundaries",
                "conduction solid body bodies heat sink fins chip component material aluminium copper steel plastic conduct watt hottest inside", () => OpenStep(2)));
            if (Edition.Porous) list.Insert(5, porousCmd);
            list.Insert(6, new Finder.Cmd("What happens to heat at a face",
                "2 Boundaries › a face or a solid body's other faces: insulated, still room air, a breeze or fan, liquid cooled, held at a temperature, heated with power",
                "outside room ambient surroundings natural convection still air breeze fan liquid cooled cold plate water jacket held fixed temperature heater power face thermal condition adiabatic insulated radiation emissivity enclosure housing case outer surface h heat transfer coefficient film coefficient contact paste pad",
                () => OpenStep(1)));
            list.Insert(7, new Finder.Cmd("The sun on the part", "3 Fluid & flow › The room and the sun: W/m², a direction or a date, time and place; each body's absorptivity in 2 Boundaries",
                "sun solar sunlight outdoor exposed irradiance absorptivity date time latitude longitude", () => OpenStep(2)));
            list.Insert(8, new Finder.Cmd("A body's material and the heat it makes", "2 Boundaries › a solid body › Material · Heat it makes (W)",
                "material body power watt chip resistor coil motor heater component conductivity", () => OpenStep(1)));
            return list;
        }

        /// <summary>The assembly route: Calsavel works on parts, so an assembly
        /// is derived into one part, each component its own body, and a study
        /// can be started on that part.</summary>
        void AssemblyRoute()
        {
            // Outside an assembly, only the explanation of the derive route is shown.
            if (!(app.ActiveDocument is AssemblyDocument asm))
            {
                Show("assemblies", "Calsavel works on parts. To simulate an assembly, open it and click CalsavelCFD › Simulate this assembly: Calsavel derives it into a part (Inventor's Derive, each component its own body), and the study is set up in that part.\n\nThe derived part stays linked to the assembly: a change there comes across with Update.");
                return;
            }
            // Derive reads the assembly from its file, so an assembly that was never saved cannot
            // be derived.
            if (string.IsNullOrEmpty(asm.FullFileName))
            {
                Show("assembly", "Save the assembly first: Derive reads it from its file.");
                return;
            }
            // "Go on without" derives from the file as it was last saved.
            if (asm.Dirty && Ui.Choice("assembly",
                "Derive reads the assembly from its file: unsaved changes would not come across.\n\nSave the assembly first?", "Save it", "Go on without"))
                asm.Save();
            // This counts leaf occurrences, so parts inside sub-assemblies are counted one by one.
            // The number only appears in the prompt.
            int n = asm.ComponentDefinition.Occurrences.AllLeafOccurrences.Count;
            if (!Ui.Choice("assembly", $"Calsavel works on parts. This assembly ({n} components) becomes one part with each component as its own body: Inventor's Derive, linked to the assembly (a change here comes across with Update).\n\nIn the part, model the fluid as its own body if the flow is inside (or let Calsavel build the air around it), then New study.", "Derive it into a part", "Not now"))
                return;
            // The body count read next comes from the derived part, so it can differ from the
            // component count shown earlier.
            var p = DeriveAssembly(asm);
            int solids = p.ComponentDefinition.SurfaceBodies.Count;
            Log.Write($"assembly: derived {asm.DisplayName} → {solids} bodies");
            // The new study is started only on request. The derived part is left open and unsaved
            // either way.
            if (Ui.Choice("assembly", $"The part is made: {solids} bodies, one per component.\n\nSave it (beside the assembly is a good place). The bodies are named Solid1, Solid2 … (rename them in the Model browser if you like). Components that do not matter for the flow (screws, labels) can go: right-click the derived assembly in the Model browser › Edit Derived Part, or exclude the body in New study.\n\nStart a study on it now?", "New study", "Later"))
                Guard(() => NewStudyOn(p));
        }

        /// <summary>
        /// Inventor's Derive: the assembly into a new part, one body per component,
        /// kept linked to the assembly.
        /// </summary>
        PartDocument DeriveAssembly(AssemblyDocument asm)
        {
            // The new part is created from the default part template, and the third argument makes
            // it visible.
            var p = (PartDocument)app.Documents.Add(DocumentTypeEnum.kPartDocumentObject,
                app.FileManager.GetTemplateFile(DocumentTypeEnum.kPartDocumentObject), true);
            var refs = p.ComponentDefinition.ReferenceComponents.DerivedAssemblyComponents;
            // The definition is built from the assembly's file path. This is why AssemblyRoute
            // requires a saved file.
            var def = refs.CreateDefinition(asm.FullFileName);
            def.DeriveStyle = DerivedComponentStyleEnum.kDeriveAsMultipleBodies; // one body per component
            refs.Add(def);
            // The rebuild runs before returning, so the caller sees the derived bodies when it
            // counts them.
            p.Update();
            return p;
        }

        /// <summary>Apply the new-study dialog's choices: the environment on the model, the regions as roles, the settings on the body.</summary>
        bool NewStudyOn(PartDocument doc)
        {
            // The number is taken before the dialog. It gives the default name both in the dialog
            // and when the user leaves the name blank.
            int number = Studies.NameNumber(doc);
            var bodies = Study.Bodies(doc);
            if (bodies.Count == 0) { Show("new study", "The part has no bodies yet. Model the part (and, if you want, the fluid volume around it) first."); return false; }
            var r = GeometryDialog.Show("new study", bodies, null,
                                   $"Study {number}", null, "Create study");
            // A cancelled dialog returns false without changing the part.
            if (r == null) return false;
            // When heat is chosen with an external box and a fluid body is named, the type is
            // switched to Internal. This makes the heat branch below apply.
            if (r.Heat && r.Type == FlowType.ExternalBox && r.Fluid != null) r.Type = FlowType.Internal;
            // All changes happen in one transaction. Templates.Defaults runs before
            // GeometryDialog.Apply, so the dialog's choices are written last. The heat settings
            // are written last of all.
            Tx(doc, "new study", () =>
            {
                var info = Studies.Create(doc, string.IsNullOrWhiteSpace(r.Name) ? $"Study {number}" : r.Name, r.Question ?? "");
                Studies.SetActive(doc, info.Id);
                Templates.Defaults(doc, r.Type);
                GeometryDialog.Apply(doc, r);
                if (r.Heat && r.Type == FlowType.Internal)
                {
                    // Heat chosen: heat, gravity and radiation on; conduction when a body is solid.
                    var f = Store.ReadFlow(doc) ?? new FlowSettings { Type = r.Type };
                    f.HeatOn = true; f.Gravity = true; f.Radiation = true;
                    // Conduction is on only when at least one body's role is Solid.
                    f.Conduction = r.Roles.Values.Any(x => x == BodyRole.Solid);
                    Store.WriteFlow(doc, f);
                }
                return 0;
            });
            Refresh();                   // new study appears in the body
            // A failure to sync the tutor bar is ignored, so the study is still reported as
            // created.
            try { TutorBar.Sync(open: true); } catch { }
            string name = Studies.Active(doc).Name;
            // The external-flow text asks for the wind and the floor. The internal text names the
            // fluid body whose faces need types.
            string story = r.Type != FlowType.Internal
                ? $"{name} is created. Let's set up the pre-processing.\n\nFirst define the study boundaries: set the wind on the fluid region's upstream side (velocity or the EN 1991-1-4 profile, and its direction) and what the floor is (ground with its terrain, or open air)."
                : $"{name} is created. Let's set up the pre-processing.\n\nFirst define the study boundaries: give each face of '{r.Fluid.Name}' its type: where the flow comes in (Inlet), where it leaves (Outlet), and what the other sides are (wall, slip or open). Faces you leave without a type are walls.";
            try { app.StatusBarText = "CalsavelCFD · " + name + " · Next: Boundaries"; } catch { }
            // If the part already carries boundary types from an earlier study, offer to keep
            // them or to start empty; "Start empty" clears them.
            var carried = Roles.Summary(doc);
            // A null summary means the part has no carried boundary types, so the usual first-step
            // prompt follows.
            if (carried != null)
            {
                var keep = Ui.Ask("new study", $"{name} is created. This part's faces already have boundary types from an earlier study: " + carried
                                             + ".\n\nKeep them, or start with no boundaries (every face a wall)?", "Keep them", "Start empty");
                // Only an explicit false, "Start empty", clears the types. Any other answer keeps
                // them.
                if (keep == false) { Tx(doc, "start empty", () => { Roles.ClearAll(doc); return 0; }); Refresh(); }
                else
                {
                    Refresh();
                    // The part is analysed after the refresh so the carried boundaries are read as
                    // the new study sees them.
                    var carriedStudy = Study.Analyse(doc);
                    // With both an inlet and an outlet carried, the user chooses between checking
                    // the boundaries and going on to Fluid & flow. The usual prompt is skipped.
                    if (carriedStudy.Inlets.Any() && carriedStudy.Outlets.Any())
                    {
                        // Inlet and outlet both carried: the boundaries are set, so go on from there.
                        if (Ui.Choice("new study", "The boundaries are set (" + carried + "). Check them, or go on to Fluid & flow?",
                                     "Check the boundaries", "Fluid & flow")) Guard(() => Step2());
                        else Guard(() => Step3());
                        return true;
                    }
                }
            }
            // "Later" leaves the study created with no step window open. The method returns true
            // in both cases.
            if (Ui.Choice("new study", story, "Let's define boundaries", "Later"))
                Guard(() => Step2());
            return true;
        }

        // ----- icons ----------------------------------------------------------
        // Drawn in code, once per size.

        static object EnvIcon(int size) => Icons.Keep($"env_{size}", () =>    // the shipped house with streamlines
        {
            // A shipped PNG for this size takes precedence. Drawing is only the fallback, and
            // Icons.Keep keeps the result per size key.
            var png = Icons.Png("env", size);
            if (png != null) return png;
            var bmp = new Bitmap(size, size);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            // u scales a 32-unit design grid to the requested size. At size 16, u is 0.5, so the
            // pen width is max(1.5, 1.3) = 1.5 px.
            float u = size / 32f;
            using var p = new Pen(Color.FromArgb(0x1e, 0x88, 0xe5), MathF.Max(1.5f, 2.6f * u)) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
            for (int i = 0; i < 3; i++)
            {
                // The three streamlines sit at 9, 16 and 23 grid units. Each runs from x 4 to x
                // 28, with control points 5 units above and below, giving an S-shaped curve.
                float y = (9 + 7 * i) * u;
                g.DrawBezier(p, 4 * u, y, 12 * u, y - 5 * u, 20 * u, y + 5 * u, 28 * u, y);
            }
            return bmp;
        });

        static object FinishIcon(int size) => Icons.Keep($"finish_{size}", () =>        // a tick
        {
            var bmp = new Bitmap(size, size);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            float u = size / 32f;
            // The tick's pen is at least 2 px wide, so it stays visible at small sizes.
            using var p = new Pen(Color.FromArgb(0x2e, 0x9e, 0x44), MathF.Max(2f, 4f * u)) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
            // The tick runs down from (6,17) to (13,24), then up to (26,8), in grid units.
            g.DrawLines(p, new[] { new PointF(6 * u, 17 * u), new PointF(13 * u, 24 * u), new PointF(26 * u, 8 * u) });
            return bmp;
        });

        static object StartIcon(int size) => Icons.Keep($"start_{size}", () =>        // a page with list
        {
            var bmp = new Bitmap(size, size);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            float u = size / 32f;
            using (var b = new SolidBrush(Color.FromArgb(238, 240, 243)))
            using (var p = new Pen(Color.FromArgb(122, 133, 148), MathF.Max(1, u)))
            {
                // The page is 16 by 22 grid units, filled and then outlined so the outline sits on
                // top.
                g.FillRectangle(b, 6 * u, 3 * u, 16 * u, 22 * u);
                g.DrawRectangle(p, 6 * u, 3 * u, 16 * u, 22 * u);
            }
            using (var p = new Pen(Color.FromArgb(0x1e, 0x88, 0xe5), MathF.Max(1, 1.6f * u)))
            {
                // The three list lines get shorter, at 10, 8 and 6 units, from the same left edge.
                g.DrawLine(p, 9 * u, 9 * u, 19 * u, 9 * u);
                g.DrawLine(p, 9 * u, 13 * u, 17 * u, 13 * u);
                g.DrawLine(p, 9 * u, 17 * u, 15 * u, 17 * u);
            }
            using (var b = new SolidBrush(Color.FromArgb(0x1e, 0x88, 0xe5)))
                g.FillEllipse(b, 19 * u, 19 * u, 12 * u, 12 * u);
            using (var b = new SolidBrush(Color.White))
                g.FillPolygon(b, new[] { new PointF(23 * u, 22 * u), new PointF(23 * u, 28 * u), new PointF(28 * u, 25 * u) });
            return bmp;
        });
    }
}
