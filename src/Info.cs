/*
 * Keeps a table of help topics, each with a title and a text, and turns them into small clickable
 * info marks that open a borderless popup panel. Mark, Attach and Labelled each link a label to a
 * topic key. Hovering shows a tooltip with the topic's first sentence, taken by FirstLine.
 * Clicking calls Open with the title and either the caller's text delegate or the stored text.
 * Open and CloseOpen share the static field open, so a new panel first closes the previous one.
 * InEdition lets callers drop topics that the current Edition flags exclude, and InnerFan holds a
 * fan's settings and parses its point list from the Curve string on every read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Calsavel
{
    /// <summary>The help texts of the guided setup: one short page per control, shown by a
    /// small (i) mark next to it in a bordered panel under it.</summary>
    public static class Info
    {
        /// <summary>
        /// A positional record, so two topics are equal when both their title and text strings are
        /// equal; the properties are init-only, so an entry's text cannot be edited in place.
        /// </summary>
        public sealed record Topic(string Title, string Text);

        /// <summary>
        /// Uses the default ordinal, case-sensitive string comparer, so "K" and "kv" are distinct
        /// keys, as are "contact" and "contacts". The field is readonly but the dictionary is not,
        /// so entries can still be added or replaced. The "measure" and "layers" texts read
        /// Edition.Heat once, when Info is first initialised, and keep that wording even if the
        /// flag changes later.
        /// </summary>
        public static readonly Dictionary<string, Topic> Topics = new()
        {
            ["fluid"] = new("The fluid",
                "One fluid fills the part and enters through every inlet (the inlets have no fluid of their own). " +
                "Its temperature is the inlet's (2 Boundaries › the inlet › Temperature); with several inlets at " +
                "different temperatures, their flow-weighted mean. Air or water: density ρ and viscosity ν follow " +
                "that temperature. Custom: type ρ and ν yourself (another gas or liquid, or a mixture).\n\n" +
                "Without heat sources the walls pass no heat, and the temperature is carried with the flow " +
                "without changing it (no buoyancy)."),
            ["turbulence"] = new("Turbulence model",
                "Automatic picks one from the Reynolds number at the inlets:\n" +
                "• Laminar: Re below about 2 000 in a duct; slow, viscous flow, no eddies.\n" +
                "• k-ω SST: the general choice for turbulent flow; good at separation behind steps and bends.\n" +
                "• k-ε realizable: an older, robust model; fine for flows without much separation.\n" +
                "Between laminar and turbulent (Re ≈ 2 000–4 000) every model is uncertain: compare two if it matters.\n\n" +
                "The turbulence at each inlet is suggested by Calsavel (5 % in ducts, 1 % in free air); change it " +
                "in that inlet's boundary if you know it."),
            ["heat"] = new("Heat",
                "Heat transfer on: the fluid's temperature follows what heats and cools it, its density follows " +
                "its temperature (warm fluid rises with gravity on), and the result is the hottest place against " +
                "your limit, with where the heat goes. The solid parts conduct: the bodies inside the fluid region " +
                "carry heat by their material (a heat sink spreading it into its fins), each can make heat (W), " +
                "and the hottest place can be inside a body. Everything else is set per face in 2 Boundaries, one " +
                "question each: what happens to heat at this face? Insulated, still room air, a breeze or fan, " +
                "liquid cooled, held at a temperature, or heated with power. A solid body has a default for its " +
                "other faces; faces that differ are picked and set. This panel lists what comes in and what can " +
                "leave, and checks before the run that a temperature is set somewhere and that the heat has a way out."),
            ["gravity"] = new("Gravity",
                "With gravity, warm fluid rises and cool fluid sinks (natural convection): the flow a heated part " +
                "makes by itself, a chimney, a fanless box. 'Up' is along one of the part's axes; Calsavel starts " +
                "from Inventor's own Up (the part's ground plane, the ViewCube's top) and draws an arrow marked " +
                "Up beside the part. The Richardson number under it says whether rising warm fluid matters: below " +
                "0.1 the flow is forced and gravity changes little (off runs faster); above 0.1 keep it on."),
            ["material"] = new("What a body is made of",
                "Heat flows through a solid body by its conductivity k: aluminium (~180 W/m·K) spreads heat well, " +
                "steel (~50) less, stainless (~16) poorly, plastics (~0.2) hardly at all. Calsavel starts from the " +
                "part's Inventor material and you can pick another per body. A circuit board (FR-4 with copper " +
                "layers) conducts well along the board and poorly through it. Density ρ and specific heat cp " +
                "matter only for a run in time (how fast it warms up). The emissivity ε is its surface's, for radiation."),
            ["porous"] = new("Porous parts",
                "A filter, a screen, a perforated plate, a grille or a heat-exchanger core: the air passes through " +
                "the body and loses pressure, without every hole being modelled. The body is part of the fluid; the " +
                "flow goes through its thickness (its thinnest direction) and hardly along it. Its resistance from " +
                "the datasheet: the pressure drop at one or two face velocities (face velocity = the flow ÷ the " +
                "body's face area); two points let Calsavel fit the curve's shape (Δp = a·v + b·v²). Or from a " +
                "perforated plate's open area, hole size and thickness, or a wire screen's open area (Idelchik's " +
                "handbook coefficients). ① shows the pressure drop across it, the flow through it and its face velocity."),
            ["outside"] = new("A body's other faces",
                "The faces of a body that are not against the fluid inside the part: its outside. This is their " +
                "default; a face that differs (one to the room, one under a fan, one held at a temperature) is " +
                "picked with 'Pick faces that differ…' and set on its own. Insulated: no heat passes. " +
                "Still room air: natural convection (h from textbook correlations for each way a face points: " +
                "up, down, sideways, at the body's expected temperature) and radiation to the surroundings (its " +
                "emissivity ε); it takes in the sun if that is on (its absorptivity α). " +
                "Breeze or fan: moving air, h 10-25 for a breeze, 25-100 for a fan. Liquid cooled: a cold plate or a water " +
                "jacket, h 500-5 000. Radiation is added to both. The surroundings are at the room's " +
                "temperature (3 Fluid & flow) unless you give their own."),
            ["sun"] = new("The room and the sun",
                "The room air's temperature (empty = the fluid's) is what outside faces give their heat to, by " +
                "convection and radiation. The sun: its direct beam in W/m² (a clear midday 800-1000) from a " +
                "direction you give, or from a date, a local time with its offset from UTC, a place " +
                "(latitude, longitude) and which of the part's axes points north; Calsavel works out where " +
                "the sun stands (NOAA's solar position, checked against NREL's reference to 0.01°). Each " +
                "outside face takes in α x W/m² x the cosine of the sun's angle to it; faces turned away get none. Not yet: shading by " +
                "other parts, the sky's diffuse light, reflections."),
            ["contacts"] = new("Contacts between bodies",
                "Calsavel finds the solid bodies that touch (Inventor's minimum distance) and lists each " +
                "pair once. Set how the heat crosses there: perfect (bonded, soldered), thermal paste " +
                "(~0.2 K·cm²/W), dry metal on metal (0.5-5 with the pressure and finish; 1.5 taken), a " +
                "thermal pad (its thickness ÷ its k), or a resistance from a datasheet. The temperature " +
                "steps across the contact by the resistance × the heat flux (W/cm²)."),
            ["contact"] = new("Contact between bodies",
                "Where two bodies touch, the heat crosses a contact that is never perfect: tiny gaps " +
                "between the surfaces resist it. The contact resistance says how much, per area: a thermal " +
                "pad about 1 K·cm²/W, thermal grease 0.1-0.3, two bare machined metals pressed together 1-5, " +
                "a loose or dry contact 10 or more. The temperature then jumps across the contact by the " +
                "resistance x the heat flux (W/cm²). 0 = a perfect contact (bonded, soldered, one part)."),
            ["bodyPower"] = new("Heat a body makes",
                "The watts the body turns into heat: a chip's or a regulator's losses, a resistor's I²R, a " +
                "motor's or coil's losses, a heater's rating. Calsavel spreads them evenly through the body's " +
                "volume; the heat then flows through the body and its neighbours to the fluid. 0 = the body only " +
                "carries heat from elsewhere. For a heat made at one face only (a heater pad), model " +
                "that pad as its own thin body."),
            ["radiation"] = new("Radiation between surfaces",
                "Hot surfaces send heat to cooler ones by radiation, across the fluid. In still air it often " +
                "carries 30-50 % of the heat, so leaving it out makes hot parts come out too hot. The " +
                "emissivity says how well a surface radiates: about 0.9 for paint, plastic, anodised or " +
                "oxidised metal; 0.05-0.2 for bare, polished metal. The air itself is taken as transparent. " +
                "Radiation makes a run take longer."),
            ["steady"] = new("Steady or transient?",
                "Steady (most studies): the flow settles to one state; you get one pressure drop, one drag, " +
                "one flow split. If it does not settle, Calsavel notices during the run and tells you.\n\n" +
                "Transient: the flow keeps changing: vortices shedding behind a blunt part, a jet that flaps or " +
                "pulses, or when you need peak or fluctuating loads or a frequency. It simulates real time in " +
                "small steps and takes several times longer; the result is a mean plus the swing."),
            ["sweep"] = new("A sweep of the flow",
                "Runs the study at several flows (e.g. 50, 100, 150 % of the set inflow), one case each on " +
                "one mesh, and fits the system curve Δp = a·Q² through them. When that does not fit " +
                "within 5 % (a slow, partly viscous flow), the power law Δp = c·Qⁿ that does. Read the " +
                "pressure drop at any flow between the points, or match it against a fan's curve."),
            ["stop"] = new("Stop when converged",
                "The run stops by itself when the key results (pressure drop, flows, forces) stay within the " +
                "chosen band over the last 200 iterations and the residuals are low or no longer falling. Quick ±2 % for trends, Normal " +
                "±1 % for engineering numbers, Strict ±0.5 % for small differences between designs."),
            ["inletTurb"] = new("Inlet turbulence",
                "Intensity: how strongly the incoming flow fluctuates.\n" +
                "• Low 1 %: calm inflow: a large plenum, a free stream, a wind tunnel.\n" +
                "• Medium 5 %: flow from a straight pipe or duct, a fan far upstream (the default).\n" +
                "• High 10 %: right after a fan, a valve, a bend, a grille or a burner.\n\n" +
                "Length scale: the largest eddies. Calsavel uses ≈ 0.07 × the opening's size; with a " +
                "screen just upstream, use its mesh size.\n\nIt matters little for the pressure drop of a part with bends (they " +
                "make their own turbulence), more for heat transfer, separation on smooth walls and how far " +
                "a jet spreads."),
            ["fanDir"] = new("Which way the fan blows",
                "Toward the outlet: the fan pushes the air the way it should go through the part (the usual " +
                "case). Toward the inlets: it pushes against the flow, only for a fan that works against the " +
                "main flow on purpose. The arrow in the model shows the direction."),
            ["fanTwo"] = new("A curve from two numbers",
                "Many fan listings give only two figures: the pressure at zero flow (the datasheet's 'max " +
                "static pressure') and the flow at zero pressure (its 'max airflow', free air). A straight " +
                "line between them is rough: real curves bow above it in the middle and may dip near zero " +
                "flow (stall). Use the full curve when the datasheet has one."),
            ["kv"] = new("Kv and Cv",
                "The flow coefficient a valve or fitting datasheet gives: Kv is the water flow in m³/h that passes " +
                "with a 1 bar pressure drop; Cv the same in US gallons per minute at 1 psi (Cv = 1.156 × Kv). " +
                "Calsavel works it out from this run: Kv = Q (m³/h) × √((ρ/1000) ÷ Δp (bar)), with Δp the " +
                "total-pressure drop between the part's inlet and outlet. It is shown for a liquid with one inlet " +
                "and one outlet. Compare it with a supplier's Kv to check your part, or use it in a piping " +
                "calculation. The total drop of the part includes the straight pipe you modelled before and after " +
                "the fitting: model the lengths your datasheet assumes, or subtract their friction."),
            ["K"] = new("Loss coefficient K",
                "How many velocity heads the part costs: K = Δp ÷ ½ρv², with v the mean velocity over all inlets " +
                "(total inflow ÷ total inlet area). K = 1: the pressure drop equals the dynamic pressure of the " +
                "incoming flow. K stays about the same when the flow changes (turbulent flow), so Δp at another " +
                "flow ≈ K·½ρv²."),
            ["band"] = new("The ± after a result",
                "How much the result still moved over the last 200 iterations (a steady run) or its 95 % " +
                "uncertainty from the averaged time (a transient run). ≤ ±1 %: good enough for engineering use; " +
                "±1–3 %: trends and comparisons; above ±3 %: not settled yet. It does not include the mesh's own " +
                "error: Check the mesh for that."),
            ["opPoint"] = new("A fan's operating point",
                "Where the fan's curve meets the part's resistance: the flow the fan delivers in this part and the " +
                "pressure rise it makes at that flow. Left of the curve's peak (stall) a fan pulses and is noisy."),
            ["cellsize"] = new("Cell size",
                "The side of a cube of the same volume as the cell (for the thin wall-layer cells: smaller than " +
                "their side along the wall, larger than their thickness). The bar is on a log scale because each " +
                "refinement level halves the cell: every level gets an equal share of the colours, and each tick " +
                "marks one level (the largest cells, ½, ¼ …)."),
            ["paramStudy"] = new("A parameter study",
                "One of the part's parameters (a dimension with a name in Manage › Parameters, e.g. D for a pipe's " +
                "diameter) set to each value you type, one run each, one after another. Calsavel sets the value, " +
                "lets the part rebuild and checks it before each run: it rebuilt without errors, every inlet, " +
                "outlet and heated face kept its faces, the study still has what a run needs. A value that fails a " +
                "check is skipped and said why. After the last case the parameter is back to what it was.\n" +
                "The results come side by side in ① Check the result of any of its runs: the value, the pressure " +
                "drop, the flow, the drag or the hottest temperature, your measurements (① Measure in this run, " +
                "kept with the study), the best case by the aim you chose, and the chart. The table grows as the " +
                "cases finish.\n" +
                "Each case meshes its own geometry, so a study takes about as long as its runs one after the " +
                "other. A tip: a feature that rebuilds a tagged face (a new sketch through it) loses the face's " +
                "boundary; Direct Edit or a parameter on an existing dimension keeps it."),
            ["measure"] = new("Measuring in a run",
                string.Concat(
                    "Named measurements on the run's flow, kept with the study (every run of it is measured the same " +
                    "way, and Compare and the report show them):\n" +
                    "• Through a boundary: an inlet's or an outlet's flow, its average pressures, velocity and temperature.\n" +
                    "• Across a passage: click a cylindrical face in Inventor for a cut square across that pipe (only " +
                    "the pipe you clicked), a flat face for a cut in its plane, or a work plane for the whole plane " +
                    "through the fluid.\n",
                    Edition.Heat
                        ? "• Force / heat of a body: the force and moment the flow puts on it (pressure + wall friction) " +
                          "and the heat it gives to the fluid.\nSelect two measurements for the difference: the " +
                          "pressure lost between them (and its loss coefficient K), the share of the flow, the " +
                          "temperature rise and the heat picked up."
                        : "• Force on a body: the force and moment the flow puts on it (pressure + wall friction).\n" +
                          "Select two measurements for the difference: the pressure lost between them (and its loss " +
                          "coefficient K), the share of the flow, the temperature rise.",
                    "\nThe averages are flow-weighted (what a downstream part feels: the mixed-cup temperature, the " +
                    "total pressure that drives the flow); area averages are listed too. The ± is how much a value " +
                    "moves between the solver's cell values and the same field smoothed over the cell corners: large " +
                    "means the mesh is coarse there.")),
            ["explore"] = new("Making the report's pictures",
                "1  Turn, cut and colour the 3D view (its controls are top left; a cut can also come from Inventor, below).\n" +
                "2  Click ＋ Add this view to the report (bottom right of the 3D view, or below).\n" +
                "3  Repeat for each picture you want, then Next: ③ sets their order and captions."),
            ["cutFromInventor"] = new("A cut from Inventor",
                "Click the button, then in Inventor: a work plane or a flat face (the cut in its plane), one " +
                "cylindrical face or work axis (a cut through its axis; turn it in the cut's panel), two " +
                "cylinders (through both axes) or three vertices / work points (through them). Something " +
                "already selected is used at once. The part's work planes are also listed by name."),
            ["hottest"] = new("The hottest place",
                "The highest temperature on any heated face or wall, and that face's mean. The ± is how much it still moved over " +
                "the last 200 iterations. Judged against your limit (3 Fluid & flow) when you set one."),
            ["heatBalance"] = new("Heat balance",
                "The heat the faces give to the fluid against the heat that leaves: carried out with the flow " +
                "through the openings, and (with radiation) radiated out through them. Below 5 % the heat has " +
                "found its way out and the temperatures are settled; more means the run should go on."),
            ["nonorth"] = new("Non-orthogonality",
                "How far the line between two cells' centres leans away from the face between them (0° = " +
                "square on). Below 65°: good. 65–75°: fair, the solver corrects for it. Above 75°: poor: " +
                "less accurate gradients, slower to settle, sometimes a blow-up.\n\n" +
                "If poor: a finer mesh where it happens (sharp edges, thin gaps), or fewer wall layers there."),
            ["skew"] = new("Skewness",
                "How far the face between two cells sits from the midpoint of the line between their centres, " +
                "relative to the cell size. Below 4: good. 4–8: fair. Above 8: poor: the values on the " +
                "faces are interpolated wrongly and the result loses accuracy.\n\n" +
                "If poor: a finer mesh near curved walls and small features, or smooth tiny details away in Inventor."),
            ["cells"] = new("Cells",
                "The number of cells the flow was computed on. More cells: finer detail and less mesh error, " +
                "but a longer run. Draft is for set-up checks and trends, Standard for numbers you report, Fine " +
                "to confirm them (Check the mesh compares two or three)."),
            ["layers"] = new("Wall layers",
                string.Concat(
                    "Thin cells stacked along the walls, where the velocity changes fastest. Fewer than planned show up at sharp " +
                    "edges and complex corners: ",
                    Edition.Heat ? "the friction and heat transfer there are" : "the wall friction there is",
                    " less accurate. A finer mesh or rounding sharp edges helps.")),
            ["yplus"] = new("y⁺ on the walls",
                "The first cell's distance from the wall in viscous units. The wall functions used here want " +
                "about 30–300; below 5 also works with k-ω SST; 5–30 is the least accurate band. " +
                "Too high: a finer mesh level; in the 5–30 band: finer or coarser to leave it."),
            ["mass"] = new("Mass balance",
                "Inflow against outflow: below 0.5 % means the flow field is consistent. A larger gap means " +
                "the run has not settled or the mesh leaks at an opening."),
            ["where"] = new("Where it is still settling",
                "The part of the flow that still changes between iterations. The 3D view colours it " +
                "(Colour → Where still settling). Next to the walls or in a wake it often settles last."),
            ["residuals"] = new("Residuals",
                "How much the solver's equations are still out of balance, scaled. Low (below 10⁻³) or no " +
                "longer falling with steady key results means the run is done. They are a hint; the ± on " +
                "the key results is the measure that counts."),
            ["reverse"] = new("Reverse flow",
                "Air goes out of an inlet or into an outlet over the whole opening: the set-up drives the " +
                "flow the other way. Usually a fan blowing the wrong way, or an outlet pressure higher than " +
                "the inlets can push against. The numbers then answer a different question: fix the " +
                "set-up and run again."),
        };

        /// <summary>
        /// Falls back to the key itself when no topic matches, so Title("xyz") returns "xyz" and
        /// the panel still has a heading. A null key throws ArgumentNullException from TryGetValue.
        /// </summary>
        public static string Title(string key) => Topics.TryGetValue(key, out var t) ? t.Title : key;
        /// <summary>
        /// Falls back to an empty string for an unknown key, so a mark for a missing topic opens a
        /// panel with only its heading.
        /// </summary>
        public static string Text(string key) => Topics.TryGetValue(key, out var t) ? t.Text : "";
        /// <summary>
        /// Gives the tooltip its short form: the text up to and including the first period or line
        /// break, with surrounding whitespace trimmed.
        /// </summary>
        public static string FirstLine(string key)
        {
            // Goes through Text rather than the dictionary, so an unknown key gives an empty text
            // here instead of throwing.
            var t = Text(key);
            // Takes whichever of '.' or '\n' comes first, and every period counts. In the
            // "turbulence" text the first sentence ends with a colon, so the cut falls at the line
            // break.
            var i = t.IndexOfAny(new[] { '.', '\n' });
            // i + 1 keeps the stop character; Trim then removes a kept '\n'. If no stop is found
            // (i = -1) or the text starts with one (i = 0), the whole text is returned untrimmed.
            return i > 0 ? t[..(i + 1)].Trim() : t;
        }

        /// <summary>
        /// Keys of topics that belong only to the heat edition. "measure" and "layers" are not
        /// listed because they adapt their wording to Edition.Heat instead of being hidden.
        /// </summary>
        static readonly HashSet<string> HeatKeys = new() { "heat", "gravity", "material", "outside", "sun",
            "contacts", "contact", "bodyPower", "radiation", "hottest", "heatBalance" };
        /// <summary>
        /// Both conditions must pass. With Heat false and Porous true, "sun" gives false, "porous"
        /// gives true and "fluid" gives true. With Porous false, "porous" gives false whatever Heat
        /// is.
        /// </summary>
        public static bool InEdition(string key) =>
            (Edition.Heat || !HeatKeys.Contains(key)) && (Edition.Porous || key != "porous");
        /// <summary>
        /// One shared ToolTip serves every mark and attached label. Each SetToolTip call registers
        /// another control with it, and its 300 ms delay applies to all of them.
        /// </summary>
        static readonly ToolTip tips = new() { InitialDelay = 300 };

        /// <summary>
        /// Title of the most recently opened panel. It is set only in Open and is not cleared by
        /// CloseOpen or when the panel closes itself.
        /// </summary>
        public static string LastOpened;
        /// <summary>
        /// The panel Open last showed. It stays set after the panel closes itself through Escape or
        /// deactivation, which is why every Close on it is wrapped in try.
        /// </summary>
        static Form open;

        /// <summary>
        /// Builds a fresh ⓘ label for the caller to place. The optional text delegate runs at click
        /// time, so the panel can show values current at that moment; without it the stored topic
        /// text is used.
        /// </summary>
        public static Label Mark(string key, Func<string> text = null)
        {
            // The Tag "info:" plus the key marks the label with its topic; the blue hand-cursor
            // glyph has no padding so it sits tight against the label beside it.
            var m = new Label
            {
                Text = "ⓘ", AutoSize = true, ForeColor = Color.FromArgb(30, 111, 200), Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 9.5f), Margin = new Padding(Ui.Px(3), Ui.Px(1), 0, 0),
                Padding = new Padding(0), Tag = "info:" + key
            };
            // The tooltip always uses the stored text's first sentence, even when a text delegate
            // is given, so live text only appears in the clicked panel.
            tips.SetToolTip(m, FirstLine(key) + "  (click for more)");
            // The lambda captures key and text. If the delegate returns null, the ?? falls back to
            // the stored text as well.
            m.Click += (s, e) => Open(m, Title(key), text?.Invoke() ?? Text(key));
            return m;
        }

        /// <summary>
        /// Makes an existing label the trigger itself instead of adding a separate mark: it appends
        /// the glyph, a hand cursor, a tag, a tooltip and a click handler.
        /// </summary>
        public static void Attach(Label lab, string key, Func<string> text = null)
        {
            // The suffix check makes a repeat call on the same label a no-op. Without it the glyph
            // would be appended again and a second Click handler would open the panel twice. A
            // null label is ignored.
            if (lab == null || lab.Text.EndsWith(" ⓘ")) return;
            // The label's Text changes here, so any code that later compares or replaces this
            // label's text sees the " ⓘ" suffix.
            lab.Text += " ⓘ";
            lab.Cursor = Cursors.Hand;
            // Overwrites whatever Tag the label already had.
            lab.Tag = "info:" + key;
            tips.SetToolTip(lab, FirstLine(key) + "  (click for more)");
            // Same click behaviour as Mark: the title, then the delegate's text or the stored
            // text.
            lab.Click += (s, e) => Open(lab, Title(key), text?.Invoke() ?? Text(key));
        }

        /// <summary>
        /// Wraps a label and a new mark in one non-wrapping row and returns the row, which the
        /// caller adds in place of the label. A null label throws NullReferenceException at
        /// label.Margin.
        /// </summary>
        public static Control Labelled(Control label, string key, Func<string> text = null)
        {
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = label.Margin, Padding = new Padding(0) };
            // Zeroed so the spacing is not applied twice, once on the row and once on the label
            // inside it.
            label.Margin = new Padding(0);
            row.Controls.Add(label);
            row.Controls.Add(Mark(key, text));
            // Copies the label's anchor, so the row is aligned in a table cell the way the bare
            // label would have been.
            row.Anchor = label.Anchor;
            return row;
        }

        /// <summary>
        /// Shows a topic in a small borderless window just under the anchor control. The window is
        /// moved to stay inside the screen's working area and is closed by Escape or by losing
        /// activation.
        /// </summary>
        public static void Open(Control anchor, string title, string text)
        {
            // Only one panel is kept at a time, so the previous one is closed first. Any exception
            // from closing it is ignored.
            try { open?.Close(); } catch { }
            // The grey BackColor shows only through the one-pixel Padding around the white body,
            // which draws a thin frame. KeyPreview lets the form see Escape before its labels do,
            // and TopMost keeps it above other windows.
            var f = new Form
            {
                FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual,
                BackColor = Color.FromArgb(201, 210, 220), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(1), KeyPreview = true, TopMost = true
            };
            // A single-column table stacks the title above the text, and AutoSize lets the form's
            // GrowAndShrink size follow its content.
            var body = new TableLayoutPanel
            {
                AutoSize = true, ColumnCount = 1, BackColor = Color.White,
                Padding = new Padding(Ui.Px(12), Ui.Px(8), Ui.Px(12), Ui.Px(10)), Margin = new Padding(0)
            };
            // The bold heading is drawn in Card.Ink with a small gap below it.
            body.Controls.Add(new Label
            {
                Text = title, AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Card.Ink,
                Margin = new Padding(0, 0, 0, Ui.Px(4))
            });
            // MaximumSize has a height of 0, which means no height limit, so the AutoSize label
            // wraps at the given width and grows downward for long texts such as "paramStudy".
            body.Controls.Add(new Label
            {
                Text = text, AutoSize = true, MaximumSize = new Size(Ui.Px(380), 0), Font = new Font("Segoe UI", 9f),
                ForeColor = Color.FromArgb(51, 64, 80), Margin = new Padding(0)
            });
            f.Controls.Add(body);
            // A screen point just below the anchor's bottom-left corner, with a small gap. It is
            // also used to pick the screen further down.
            var at = anchor.PointToScreen(new Point(0, anchor.Height + Ui.Px(2)));
            f.Location = at;
            // Escape closes the panel; this works through KeyPreview even when focus is not on the
            // form itself.
            f.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) f.Close(); };
            // Clicking anywhere outside the panel deactivates it and closes it. The try guards
            // against a Close on a form that is already closing or closed.
            f.Deactivate += (s, e) => { try { f.Close(); } catch { } };
            // f.Width and f.Height are read for placement only after this call, so the panel's
            // size must be settled here.
            Ui.LayoutNow(f);
            // The working area leaves out the taskbar, so the panel is kept off it.
            var area = Screen.FromPoint(at).WorkingArea;
            // Moves the panel left just enough to leave 4 px at the right edge. With area.Right
            // 1920, Width 400 and Left 1700, left becomes min(1700, 1516) = 1516.
            int left = Math.Min(f.Left, area.Right - f.Width - 4);
            // If the panel would pass the bottom, it flips above the anchor: the anchor's top Y
            // minus the panel's height minus the gap. An anchor top at 1000 with a height of 200
            // and a gap of 2 gives 798.
            int top = f.Bottom > area.Bottom
                ? anchor.PointToScreen(Point.Empty).Y - f.Height - Ui.Px(2)
                : f.Top;
            // Clamping to the left and top edges wins over the right and bottom adjustments, so a
            // panel larger than the room left is pinned to the working area's top-left corner.
            f.Location = new Point(Math.Max(area.Left, left), Math.Max(area.Top, top));
            // Recorded before Show, so the next Open or CloseOpen can close this panel.
            open = f;
            LastOpened = title;
            // An owned form stays above its owner and is minimised with it. Show is non-modal, so
            // Open returns at once either way.
            var owner = anchor.FindForm();
            if (owner != null) f.Show(owner);
            else f.Show();
        }

        /// <summary>
        /// Lets callers dismiss the current panel on demand; it also clears open, unlike a panel
        /// that closes itself. LastOpened is left unchanged.
        /// </summary>
        public static void CloseOpen()
        {
            // Swallows exceptions in case the panel has already closed itself through Escape or
            // deactivation.
            try { open?.Close(); } catch { }
            open = null;
        }
    }

    /// <summary>
    /// A fan's settings: the names Plane and Curve as strings, and a sign that defaults to 1.
    /// </summary>
    public sealed class InnerFan
    {
        public string Plane { get; set; }
        public string Curve { get; set; }
        /// <summary>
        /// Starts at 1; nothing in this class limits it to 1 or -1.
        /// </summary>
        public int Sign { get; set; } = 1;
        /// <summary>
        /// Parsed from Curve by Roles.ParseCurve on every read and never cached here, so a change
        /// to Curve shows on the next read, and each read pays the parsing cost again.
        /// </summary>
        public List<(double q, double dp)> Points => Roles.ParseCurve(Curve);
    }
}
