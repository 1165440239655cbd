using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text.Json;
using Inventor;
using Color = System.Drawing.Color;

namespace Calsavel
{
    public partial class AddInServer : ApplicationAddInServer
    {
        private static Image ExamplesIcon(int size)
        {
            Bitmap bm = new Bitmap(size, size);
            // All artwork is laid out on a 32-unit grid. At 16px s is 0.5, so the 14-unit mid line
            // lands at 7px.
            float s = size / 32f;
            using (Graphics g = Graphics.FromImage(bm))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                PointF[] box = { new PointF(5 * s, 11 * s), new PointF(14 * s, 7 * s), new PointF(23 * s, 11 * s),
                                 new PointF(23 * s, 21 * s), new PointF(14 * s, 25 * s), new PointF(5 * s, 21 * s) };
                using (SolidBrush b = new SolidBrush(Color.FromArgb(215, 219, 225)))
                    g.FillPolygon(b, box);
                // The floor of 1 keeps strokes at least a pixel wide at 16px, where s alone would
                // give half a pixel.
                using (Pen p = new Pen(Color.FromArgb(122, 133, 148), Math.Max(1f, s)))
                {
                    g.DrawPolygon(p, box);
                    g.DrawLines(p, new[] { new PointF(5 * s, 11 * s), new PointF(14 * s, 15 * s), new PointF(23 * s, 11 * s) });
                    g.DrawLine(p, 14 * s, 15 * s, 14 * s, 25 * s);
                }
                using (SolidBrush b = new SolidBrush(Color.FromArgb(30, 136, 229)))
                    g.FillEllipse(b, 19 * s, 19 * s, 12 * s, 12 * s);
                using (Pen p = new Pen(Color.White, Math.Max(1f, 1.6f * s)))
                {
                    g.DrawLine(p, 22 * s, 25 * s, 28 * s, 25 * s);
                    g.DrawLine(p, 26 * s, 22.5f * s, 28.5f * s, 25 * s);
                    g.DrawLine(p, 26 * s, 27.5f * s, 28.5f * s, 25 * s);
                }
                // Returning inside the using disposes only the Graphics; the caller owns the
                // bitmap.
                return bm;
            }
        }

        /// <summary>Step icons: find, compare, report, tune. Designed at 32x32 and
        /// scaled, so the same artwork serves the 16/24/32/40 set; at 16px the
        /// detail drops away and only the silhouette and accent remain.</summary>
        private static Image SimpleIcon(string kind, int size)
        {
            Bitmap bm = new Bitmap(size, size);
            float s = size / 32f;
            using (Graphics g = Graphics.FromImage(bm))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                Color light = Color.FromArgb(215, 219, 225), dark = Color.FromArgb(122, 133, 148),
                      blue = Color.FromArgb(30, 136, 229);
                using (SolidBrush fill = new SolidBrush(light))
                using (Pen edge = new Pen(dark, Math.Max(1f, s)))
                using (Pen accent = new Pen(blue, Math.Max(1f, 1.8f * s)))
                {
                    // Any kind other than find, compare or report falls through to the gear.
                    if (kind == "find")
                    {
                        // A magnifier over the model, so "find objects" reads
                        // as what it does: look at what is here.
                        using (Pen thick = new Pen(dark, Math.Max(1.5f, 2.4f * s)))
                        using (Pen handle = new Pen(blue, Math.Max(2f, 3.6f * s)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                        {
                            g.FillEllipse(fill, 5 * s, 5 * s, 16 * s, 16 * s);
                            g.DrawEllipse(thick, 5 * s, 5 * s, 16 * s, 16 * s);
                            g.DrawLine(handle, 19 * s, 19 * s, 27 * s, 27 * s);
                        }
                        // The early return still disposes the pens, brush and Graphics through the
                        // using blocks.
                        return bm;
                    }
                    if (kind == "compare")
                    {
                        // Two panels and a double arrow: the side-by-side
                        // comparison, readable at 16px as two bars.
                        g.FillRectangle(fill, 4 * s, 7 * s, 10 * s, 18 * s);
                        g.DrawRectangle(edge, 4 * s, 7 * s, 10 * s, 18 * s);
                        g.FillRectangle(fill, 18 * s, 7 * s, 10 * s, 18 * s);
                        g.DrawRectangle(edge, 18 * s, 7 * s, 10 * s, 18 * s);
                        g.DrawLine(accent, 14 * s, 13 * s, 18 * s, 13 * s);
                        g.DrawLine(accent, 14 * s, 19 * s, 18 * s, 19 * s);
                    }
                    else if (kind == "report")
                    {
                        // A page with a corner fold and a bar chart growing
                        // on it: the briefing document.
                        PointF[] page = { new PointF(8 * s, 4 * s), new PointF(20 * s, 4 * s),
                                          new PointF(25 * s, 9 * s), new PointF(25 * s, 28 * s), new PointF(8 * s, 28 * s) };
                        using (SolidBrush paper = new SolidBrush(Color.FromArgb(238, 240, 243)))
                            g.FillPolygon(paper, page);
                        g.DrawPolygon(edge, page);
                        using (SolidBrush bar = new SolidBrush(Color.FromArgb(124, 198, 75)))
                            g.FillRectangle(bar, 11 * s, 15 * s, 11 * s, 7 * s);
                        g.DrawLine(accent, 11 * s, 10 * s, 19 * s, 10 * s);
                    }
                    else
                    {
                        // Gear outline with an accent ring: tune.
                        using (Pen tap = new Pen(dark, Math.Max(1.5f, 2.6f * s)))
                        {
                            for (int i = 0; i < 8; i++)
                            {
                                // Eight spokes 45° apart run from radius 8 to 12 around the centre
                                // (16,16). They are drawn first so the body's outline at radius 8
                                // covers their inner ends.
                                double a = i * Math.PI / 4;
                                g.DrawLine(tap, (float)(16 * s + Math.Cos(a) * 8 * s), (float)(16 * s + Math.Sin(a) * 8 * s),
                                    (float)(16 * s + Math.Cos(a) * 12 * s), (float)(16 * s + Math.Sin(a) * 12 * s));
                            }
                            g.FillEllipse(fill, 8 * s, 8 * s, 16 * s, 16 * s);
                            g.DrawEllipse(edge, 8 * s, 8 * s, 16 * s, 16 * s);
                            // The ring spans 12.5 to 19.5 units: radius 3.5, centred at 16.
                            g.DrawEllipse(accent, 12.5f * s, 12.5f * s, 7 * s, 7 * s);
                        }
                    }
                }
                return bm;
            }
        }

        /// <summary>Status word of a job from its job.json, or "unknown" when it cannot be read.</summary>
        private static string ReadStatus(string folder)
        {
            try
            {
                // A missing file, bad JSON, a missing "status" key or a non-string status all give
                // "unknown". A JSON null status comes back as null.
                using (JsonDocument doc = JsonDocument.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(folder, "job.json"))))
                    return doc.RootElement.GetProperty("status").GetString();
            }
            catch { return "unknown"; }
        }

        /// <summary>Error, why and fix of a failed job, from its job.json.</summary>
        private static (string error, string why, string fix) ReadFailure(string folder)
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(folder, "job.json"))))
                {
                    JsonElement root = doc.RootElement;
                    // A missing key gives null. A value that is present but not a string throws
                    // and ends in the catch, so the whole result becomes "job.json unreadable".
                    string S(string k) => root.TryGetProperty(k, out JsonElement v) ? v.GetString() : null;
                    // Only error gets a default; why and fix may come back null.
                    return (S("error") ?? "unknown error", S("why"), S("fix"));
                }
            }
            catch { return ("job.json unreadable", null, null); }
        }

        /// <summary>Result summary as text: headline, forces per body, pressure drop and notes.</summary>
        private static string SummaryText(string path)
        {
            // Read and parse errors are not caught here and reach the caller. Every section is
            // optional, but each body under "forces" must carry drag_N, Cd, lift_N and side_N, or
            // GetProperty throws. With no sections present the result is an empty string.
            using (JsonDocument doc = JsonDocument.Parse(System.IO.File.ReadAllText(path)))
            {
                JsonElement root = doc.RootElement;
                var lines = new List<string>();
                if (root.TryGetProperty("headline", out JsonElement headline))
                    lines.Add(headline.GetString());
                if (root.TryGetProperty("forces", out JsonElement forces))
                {
                    foreach (JsonProperty f in forces.EnumerateObject())
                        lines.Add($"{f.Name}: drag {f.Value.GetProperty("drag_N").GetDouble():N0} N (Cd {f.Value.GetProperty("Cd").GetDouble():0.000}), "
                            + $"lift {f.Value.GetProperty("lift_N").GetDouble():N0} N, side {f.Value.GetProperty("side_N").GetDouble():N0} N");
                }
                if (root.TryGetProperty("pressure_drop", out JsonElement drop))
                {
                    // Flow arrives in m³/s and is shown in l/s, so 0.0025 becomes "2.5".
                    lines.Add($"Pressure drop inlet → outlet: {Fmt.F(drop.GetProperty("total_Pa").GetDouble(), "0.##")} Pa total, {Fmt.F(drop.GetProperty("static_Pa").GetDouble(), "0.##")} Pa static; "
                        + $"K = {Fmt.F(drop.GetProperty("K_total").GetDouble(), "0.###")}; flow {Fmt.F(drop.GetProperty("flow_m3_s").GetDouble() * 1000d, "0.##")} l/s");
                }
                if (root.TryGetProperty("notes", out JsonElement notes))
                {
                    foreach (JsonElement n in notes.EnumerateArray())
                        lines.Add("• " + n.GetString());
                }
                return string.Join("\n", lines);
            }
        }

        /// <summary>Exports the active part's study to a dated folder under My Documents.</summary>
        private void Export()
        {
            PartDocument pd = Part();
            if (pd == null) return;
            Study st = Study.Analyse(pd);
            // A failed analysis shows its report and writes nothing.
            if (!st.Ok)
            {
                Show("export", st.Report(), false);
                return;
            }
            string name = Studies.PartName(pd);
            // HHmm has no colon because ':' is not allowed in Windows folder names. Two exports in
            // the same minute get the same folder name.
            string folder = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments),
                "Calsavel", $"{name} {DateTime.Now:yyyy-MM-dd HHmm}");
            Exporter.Run(pd, st, folder, 2d);
            Show("export", "Exported to:\n" + folder + "\n\n" + st.Report(), true);
        }

        /// <summary>
        /// Tips has six entries; it must change together with this count.
        /// </summary>
        private const int StepMarkCount = 6;
        private readonly ButtonDefinition[] stepBtn = new ButtonDefinition[StepMarkCount];
        /// <summary>Assemblies we have already explained the refusal for, so
        /// opening one does not ask the same question every time it comes up.</summary>
        private readonly System.Collections.Generic.HashSet<string> asmTold =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        private List<string> menuBnd = new List<string>();
        /// <summary>Last state each step mark was given.</summary>
        private readonly string[] shownState = new string[StepMarkCount];
        private readonly List<(ButtonDefinition def, Func<int, object> fn)> iconFns =
            new List<(ButtonDefinition def, Func<int, object> fn)>();
        private int browserWas = -1;
        private int modalStep = -1;
        private int pressedStep = -2;
        private DateTime lastMeshCheck = DateTime.MinValue;
        /// <summary>Faces of the currently active part that are laminar-mesh sources: the studies of THIS
        /// part that use the laminar layer, plus faces picked since.</summary>
        private readonly System.Collections.Generic.List<Face> lamSel = new System.Collections.Generic.List<Face>();
        /// <summary>Quick-add buttons of the open boundaries window, kept so a selection can enable or disable them.</summary>
        private readonly System.Collections.Generic.List<ButtonDefinition> quickDefs = new System.Collections.Generic.List<ButtonDefinition>();
        /// <summary>Quick-add button per boundary type number, so inserting at a place enables or disables each next to it.</summary>
        private readonly System.Collections.Generic.Dictionary<int, ButtonDefinition> setBoundaryN = new System.Collections.Generic.Dictionary<int, ButtonDefinition>();
        /// <summary>Last-seen body count per part path: a change means a body was added or removed.</summary>
        private readonly System.Collections.Generic.Dictionary<string, int> lastBodies = new System.Collections.Generic.Dictionary<string, int>();
        public AddInServer() { }
        internal static readonly string Ver = typeof(AddInServer).Assembly.GetName().Version.ToString(3);
        /// <summary>
        /// One tip per step, in step order.
        /// </summary>
        private static readonly string[] Tips = new[]
        {
            "Where is the fluid (Calsavel builds it around the part, or you modelled it as a separate body) and each body's role: solid body, fluid region or excluded. Plus the part check.",
            "A list of every body and face group: click a row and it lights up in the model; set its type, value and direction. Solid bodies are walls unless you pick faces that differ.",
            "The fluid (air, water or custom) and the turbulence model (suggested from the Reynolds number).",
            "Mesh fineness Draft · Standard · Fine with live cells, minutes and memory; Generate mesh and see it on the part.",
            "Quick look (2 min set-up check) or the full run. Every run starts steady; the run window offers transient when the flow doesn't settle.",
            "Say in words what you want from the run: reports (PDF, Word, HTML), pictures, videos; turn the result in 3D with section cuts.",
        };
        /// <summary>What picking a face of the model as the boundary type gives: type, panel button label, result word.</summary>
        private static readonly (Role type, string label, string word)[] QuickTypes = new[]
        {
            (Role.Inlet, "Inlet…", "Inlet"), (Role.Outlet, "Outlet…", "Outlet"),
            (Role.Wall, "Wall (no-slip)", "Wall"), (Role.SlipSymmetry, "Wall (slip) / symmetry", "Slip"),
            (Role.OpenFarField, "Open (far field)", "Open"), (Role.Ground, "Ground", "Ground"),
        };
        private void OnStep2Button(NameValueMap context)
        {
            Guard(Step2);
            Refresh();
        }
        /// <summary>
        /// Does the same as the button handler; keep the two in step.
        /// </summary>
        private void OnStep2Shortcut(NameValueMap context)
        {
            Guard(Step2);
            Refresh();
        }
        /// <summary>
        /// The advice is looked up by the message text, so rewording a message changes the why and
        /// fix it gets.
        /// </summary>
        internal static CheckItem MakeCheck(string msg, bool problem)
        {
            var (why, fix) = Advice.For(msg);
            return new CheckItem(msg, why, fix, problem);
        }
        /// <summary>
        /// Refresh and pending navigation run even when CloseStepWindows refuses and the step is
        /// not opened.
        /// </summary>
        private bool OpenStep(int k)
        {
            bool open = CloseStepWindows(k);
            if (open)
                RunStep(k);
            Refresh();
            RunPendingNav();
            return open;
        }
        /// <summary>
        /// The action runs only with a part active. Otherwise a message appears under "find" and
        /// nothing else happens.
        /// </summary>
        private void WithPart(System.Action<PartDocument> act)
        {
            if (app.ActiveDocument is PartDocument pd) { act(pd); return; }
            Show("find", "Open a part (.ipt) first.", false);
        }

        /// <summary>The dispatch object UI.js calls by name. Exposed through
        /// AddInServer.get_Automation, COM-visible by Inventor's binding.</summary>
        [ComVisible(true)]
        [ClassInterface(ClassInterfaceType.AutoDispatch)]
        public partial class Api
        {
            private readonly AddInServer s;
            internal Api(AddInServer server) { s = server; }
            /// <summary>
            /// The cast throws when an assembly or drawing is active, so every member that uses Doc
            /// needs a part open.
            /// </summary>
            private PartDocument Doc => (PartDocument)s.app.ActiveDocument;

            /// <summary>Installed version, so the browser's opening message can say what it is showing.</summary>
            public string Version => AddInServer.Ver;
            public string IconPair => $"{Icons.Pair.Item1}/{Icons.Pair.Item2} at {Fmt.F(Icons.SystemDpi(), "0")} dpi";

            /// <summary>The Calsavel ribbon as panel: buttons, read back so the checker can verify the
            /// panel shape exists on the same commands the step strip uses.</summary>
            public string RibbonPanels()
            {
                // Both indexers throw if the Part ribbon or the Calsavel tab is missing.
                var tab = s.app.UserInterfaceManager.Ribbons["Part"].RibbonTabs["Calsavel.Tab"];
                return string.Join(" | ", tab.RibbonPanels.Cast<RibbonPanel>()
                    .Select(p => p.DisplayName + ": " + string.Join(", ",
                        p.CommandControls.Cast<CommandControl>().Select(c => c.ControlDefinition?.DisplayName ?? "|"))));
            }

            /// <summary>Active study's run: status, progress and most recent line, for the UI poll.</summary>
            public string RunStatus()
            {
                // RunTick runs after the state is read, so the returned line shows the state from
                // before this tick. The format is "Status / IconState n/10 / Line", where 7 tenths
                // shows as "7/10".
                var stateNow = RunState.Read(Store.ReadJob(this.Doc)?.Folder);
                s.RunTick();
                return $"{stateNow.Status} / {stateNow.IconState} {stateNow.Tenths}/10 / {stateNow.Line}";
            }

            /// <summary>A specific study's run state, for the per-case tiles; folder is the full path.</summary>
            public string RunStatusFor(string folder)
            {
                var stateNow = RunState.Read(folder);
                return $"{stateNow.Status} / {stateNow.IconState} {stateNow.Tenths}/10 / {stateNow.Line}";
            }
            /// <summary>
            /// The window is built once and reused until HideRunWindow clears it. OpenResults is a
            /// no-op on this route.
            /// </summary>
            public string ShowRunWindow() => s.browser.OnUi(() =>
            {
                s.runWindow ??= new RunWindow(s.app, AddInServer.ClientId) { OpenResults = () => { } };
                s.runWindow.Show();
                s.RunTick();
                return s.runWindow.Docked ? "docked" : "fallback window";
            });

            /// <summary>One-line licence summary (state, api, key), polled by the licence window.</summary>
            public string LicenceLine() => Licence.Line() + " · state "
                + Licence.Now(out _) + " · api " + Licence.Api + " · machine " + Licence.Machine;
            /// <summary>Activate a key against the API and report what came back.</summary>
            public string LicenceActivate(string key)
            {
                // GetResult blocks the calling thread until the server replies, and rethrows a
                // failure directly rather than wrapped in an AggregateException.
                var a = Licence.Activate(key).GetAwaiter().GetResult();
                return (a.Ok ? "OK " : "ERR " + a.Error + ": " + a.Message + " · ") + Licence.Line();
            }
            /// <summary>Release this seat on the server and forget it here.</summary>
            public string LicenceDeactivate()
            {
                var a = Licence.Deactivate().GetAwaiter().GetResult();
                return (a.Ok ? "OK " : "ERR " + a.Message + " · ") + Licence.Line();
            }
            /// <summary>Start a trial for an email and verify the code the server issued, in one step.</summary>
            public string LicenceTrial(string email)
            {
                var a = Licence.TrialStart(email).GetAwaiter().GetResult();
                if (!a.Ok) return "ERR start " + a.Error + ": " + a.Message;
                // With no dev_code in the reply an empty code is sent, and the verify step reports
                // the refusal.
                string code = a.Body.TryGetProperty("dev_code", out var c) ? c.GetString() : "";
                var v = Licence.TrialVerify(email, code).GetAwaiter().GetResult();
                return (v.Ok ? "OK " : "ERR verify " + v.Error + ": " + v.Message + " · ") + Licence.Line();
            }
            /// <summary>A wrong six-character code, tried against a fresh email: must come back refused.</summary>
            public string LicenceTrialBadCode(string email)
            {
                // The start result is ignored; only the verify outcome decides the answer. "OK?!"
                // means the server accepted the wrong code.
                Licence.TrialStart(email).GetAwaiter().GetResult();
                var v = Licence.TrialVerify(email, "000000").GetAwaiter().GetResult();
                return v.Ok ? "OK?! " : "refused: " + v.Error + " · " + v.Message;
            }
            /// <summary>The gate a run goes through. Returns allowed or blocked, plus the state line.</summary>
            public string LicenceBeforeRun()
            {
                // Only Licence.Blocked becomes "blocked"; any other exception reaches the caller.
                try { Licence.BeforeRun(true); return "allowed · " + Licence.Line(); }
                catch (Licence.Blocked) { return "blocked · " + Licence.Line(); }
            }
            public string HideRunWindow() => s.browser.OnUi(() =>
            {
                // Clearing the field makes the next ShowRunWindow build a fresh window.
                s.runWindow?.Close(); s.runWindow = null; return "ok";
            });
            /// <summary>Step button tooltips (what each step does now), for the checker.</summary>
            public string StepTooltips() => string.Join(" || ",
                s.stepBtn.Select(b => b.DisplayName + ": " + b.DescriptionText));
            public string StartTagger()
            {
                new Tagger(s.app, this.Doc, () => { }).Start();
                // The answer reads Tagger.Active after Start, so it reports whether Start actually
                // registered a tagger.
                return Tagger.Active is null ? "not running" : "tagger running";
            }
            public string StopTagger()
            {
                Tagger.Active?.Stop();
                return "ok";
            }
            /// <summary>Creates a study from what the ADDED window's dialog returned (row plan, fluid with restored
            /// body properties, type): the same Studies + GeometryDialog.Apply automation used before, behind the scenes.</summary>
            public string NewStudy11(string name, string where, string? fluid, string? excluded)
            {
                return s.browser.OnUi(() =>
                {
                    var all = Study.Bodies(this.Doc);
                    // A null list counts as empty. Names are trimmed, blanks are dropped, and
                    // matching is case-sensitive against the body names.
                    var excl = (excluded ?? "").Split(',', System.StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.Trim()).ToHashSet();
                    var result = new GeometryDialog.Result
                    {
                        Name = name,
                        Openings = where == "openings",
                        Fluid = where == "own" ? all.First(b => b.Name == fluid) : null
                    };
                    // The fluid body is checked first, so a body that is both the fluid and listed
                    // as excluded stays Fluid.
                    foreach (var b in all)
                        result.Roles[b] = b == result.Fluid ? BodyRole.Fluid :
                            excl.Contains(b.Name) ? BodyRole.Excluded : BodyRole.Solid;
                    var solids = all.Where(b => result.Roles[b] != BodyRole.Excluded).ToList();
                    // The type follows these rules. With no own fluid body it is Internal when
                    // openings were chosen, otherwise External. With an own fluid body it is
                    // ExternalBox only when more than one non-excluded body exists and Steps.Encloser
                    // picks the fluid body, otherwise Internal. The fluid body is counted among
                    // the solids here, so a fluid plus one solid already counts as two.
                    result.Type = result.Fluid == null ? (result.Openings ? FlowType.Internal : FlowType.ExternalAuto)
                        : solids.Count > 1 && Steps.Encloser(solids) == result.Fluid
                            ? FlowType.ExternalBox : FlowType.Internal;
                    // Create, activate, load template defaults and apply the plan all run in one
                    // "new study" transaction. Apply comes after Defaults, so the plan is written
                    // last.
                    s.Tx<int>(this.Doc, "new study", () =>
                    {
                        StudyInfo x = Studies.Create(this.Doc, name, "");
                        Studies.SetActive(this.Doc, x.Id);
                        // Every case starts from zero; an earlier case's
                        // geometry plan is not handed on.
                        Templates.Defaults(this.Doc, result.Type);
                        GeometryDialog.Apply(this.Doc, result);
                        return 0;
                    });
                    s.Refresh();
                    return $"{Studies.Active(this.Doc).Id} {Studies.Active(this.Doc).Name} · {result.Type}";
                });
            }
            /// <summary>Creates a study headless without hanging the ADDED window.</summary>
            public string NewStudyHeadless(string name, int template) => NewStudy11(name, template == 1 ? "openings" : "auto", null, null);
            public bool HasStudy => Studies.HasAny(this.Doc);
            public bool Dirty => this.Doc.Dirty;
            public string Panes()
            {
                var l = new List<string>();
                foreach (BrowserPane p in this.Doc.BrowserPanes) l.Add(p.InternalName);
                return string.Join(", ", l);
            }
            public string Encloser() => Study.Analyse(this.Doc).Encloser?.Name ?? "none";
            /// <summary>
            /// Missing flow or sim settings are created with defaults. Sim settings are written
            /// back even when unchanged, so a stored record exists afterwards.
            /// </summary>
            public string ConfirmFluid() => s.browser.OnUi(() => { s.Tx<int>(this.Doc,"confirm",() => { var st = Store.ReadFlow(this.Doc) ?? new FlowSettings(); st.MediumSet = true; Store.WriteFlow(this.Doc, st); Store.WriteSim(this.Doc, Store.ReadSim(this.Doc) ?? new SimSettings()); Store.Confirm(this.Doc, "fluid", true); return 0; }); s.Refresh(); return "ok"; });

            // ===================================================================
            // Boundaries window: attachment points by body and face selection,
            // role, value, direction.
            // ===================================================================
            private BoundaryWindow? W => BoundaryWindow.Current;
            /// <summary>
            /// DoEvents lets the new window finish laying out before Dump reads it; W! expects Open
            /// to have set Current.
            /// </summary>
            public string BndOpen() => s.browser.OnUi(() => { BoundaryWindow.Open(s.app, Doc, new Action(s.Refresh), null, null, null, null); System.Windows.Forms.Application.DoEvents(); return W!.Dump(); });
            public string BndEditor() => s.browser.OnUi(() => W!.EditorState());
            public string BndTemp(int i, double c) => s.browser.OnUi(() => W!.TempForTest(i, c));
            /// <summary>
            /// The flag is reset in finally, so a throwing test call cannot leave freezing switched
            /// off for later calls.
            /// </summary>
            public string BndOpenCount(int i, bool freeze) => s.browser.OnUi(() => { BoundaryWindow.NoFreezeForTest = !freeze; try { return W!.OpenCountForTest(i); } finally { BoundaryWindow.NoFreezeForTest = false; } });
            public string BndHeat(int kindIdx, double v) => s.browser.OnUi(() => W!.HeatForTest(kindIdx, v));
            public string BndDump() => s.browser.OnUi(() => W?.Dump() ?? "closed");
            public string BndSelect(int i) => s.browser.OnUi(() => W!.SelectRow(i));
            public string BndDown() => s.browser.OnUi(() => W!.ArrowDown());
            /// <summary>Set and rebuild the selected row; empty terrain or direction is passed as null.</summary>
            public string BndSet(int i, string role, string kind, double value, string terrain, string dir) =>
                s.browser.OnUi(() => W!.SetRow(i, role, kind, value, terrain == "" ? null : terrain, dir == "" ? null : dir));
            public string BndPick(int bodyRow, string body, string faces) => s.browser.OnUi(() => W!.PickFaces(bodyRow, body, faces));
            public string BndSplit(int i) => s.browser.OnUi(() => W!.Split(i));
            public string BndMerge(string rows) => s.browser.OnUi(() => W!.Merge(rows));
            public string BndRemove(int i) => s.browser.OnUi(() => W!.RemoveRow(i));
            public string BndAll(int i) => s.browser.OnUi(() => W!.ToggleAll(i));
            /// <summary>Picks one face of a body in the model (body may be ""), scripted.</summary>
            public string BndClickFace(string body, int face) => s.browser.OnUi(() => W!.ClickFace(body, face));
            public string BndMode => s.browser.OnUi(() => W?.Mode ?? "closed");
            /// <summary>Edit route: opens the panel of the given row.</summary>
            public string BndEdit(int i) => s.browser.OnUi(() =>
            {
                // The row key is taken before OpenPanel, and DoEvents runs before the dump so the
                // panel's state is included.
                var key = W!.KeyAt(i);
                s.OpenPanel(Doc, key, null);
                System.Windows.Forms.Application.DoEvents();
                return W!.Dump();
            });
            /// <summary>Adds the heat card by script: the chosen type, optional values.</summary>
            public string BndHeatCard(int i, string key, string h, string v) => s.browser.OnUi(() =>
            {
                var rowKey = W!.KeyAt(i);
                s.OpenPanel(Doc, rowKey, null);
                System.Windows.Forms.Application.DoEvents();
                return W!.HeatCardForTest(key, h == "" ? null : h, v == "" ? null : v);
            });
            public string BndTurb(string i, string l) => s.browser.OnUi(() => W!.SetTurb(i, l));
            public string BndOk() => s.browser.OnUi(() => W!.PressOk());
            public string BndSetCurrent(string role, double value) => s.browser.OnUi(() => W!.SetCurrent(role, value));
            /// <summary>
            /// Returns "closed" whether or not a window was open.
            /// </summary>
            public string BndClose() => s.browser.OnUi(() => { W?.Close(); return "closed"; });
            // ===================================================================
            // Mesh step
            // ===================================================================
            public string Hash() => Steps.Hash(this.Doc);
            public string GenerateMesh(string level) => s.browser.OnUi(() =>
            {
                // The level and the mesh confirmation are written in their own transaction before
                // the submit runs in a second one.
                s.Tx<int>(this.Doc,"mesh",() => { Store.WriteMeshLevel(this.Doc, level); Store.Confirm(this.Doc, "mesh", true); return 0; });
                return s.Tx( this.Doc,"generate mesh",() => Job.SubmitMesh(this.Doc, Study.Analyse(this.Doc), level));
            });

            /// <summary>Fineness window, driven by script: open it, set cells, press, snap,
            /// close, or dump its state.</summary>
            public string MeshWin(string cmd, string arg) => s.browser.OnUi(() =>
            {
                // "open" matches none of the later commands and so ends in a Dump, as does any
                // unknown command.
                if (cmd == "open") { s.StepMesh(); System.Windows.Forms.Application.DoEvents(); }
                var w = MeshWindow.Current;
                // Current can still point at a form that has been closed, so disposal is checked
                // as well as null.
                if (w == null || w.IsDisposed) return "no mesh window";
                // long.Parse throws on text that is not a whole number.
                if (cmd == "cells") return w.SetCells(long.Parse(arg));
                if (cmd == "press") return w.Press(arg);
                if (cmd == "snap") return w.Snap(arg);
                if (cmd == "close") { w.Close(); return "closed"; }
                return w.Dump();
            });
        }
    }
}
