/*
 * Tour runs a guided slide panel for one study at a time. Start reads the figures of the latest
 * finished run (Facts), fills the study's built-in script with them (Script), builds a non-modal
 * WinForms panel and shows the first stop through Go. Each Go first undoes the previous stop's
 * highlight and hidden bodies (ClearLight), then runs the new stop's action: light a body (Light),
 * open a boundary row's dialog (Row), or show a stage of the result window (Post), using delegates
 * the command sets beforehand. All state is static, so only one tour exists at a time; End, or
 * closing the panel, resets it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using Inventor;
using Point = System.Drawing.Point;

namespace Calsavel
{
    /// A guided tour through the part.
    ///
    /// A tour is a short conversation: one slide, what it says, what the
    /// part shows, and what to try next. Which slides, and what they
    /// say, is the script built in here for each study; the figures in
    /// it come from the study's last run.
    /// A study with no built-in script has no tour.
    ///
    /// Move anything by hand, or run it, at any point: the tour waits.
    public static class Tour
    {
        /// What the tour needs from the command:
        ///  OpenRow = open a row's dialog,
        ///  OpenPost = show ① on the finished part,
        ///  CloseEditors = close the quick editors the command left
        ///            open, so ① is not left behind a palette.
        public static Inventor.Application App;
        /// <summary>
        /// Called by Row with the document and the matching row's Key; Tour ignores the returned
        /// object. Null means Row opens nothing.
        /// </summary>
        public static Func<PartDocument, string, object> OpenRow;
        /// <summary>
        /// Called by Post before it switches the result window's stage; null is skipped.
        /// </summary>
        public static Action<PartDocument> OpenPost;
        /// <summary>
        /// Called by Post, and directly by some stops, before the result window is brought up; null
        /// is skipped.
        /// </summary>
        public static Action CloseEditors;

        /// <summary>
        /// The open tour form, or null when no tour is running. Go, State and NextForTest use it as
        /// the "tour running" test.
        /// </summary>
        static Form panel;
        /// <summary>
        /// The current script. Start sets it and End sets it back to null; closing the form with
        /// its own close box leaves it set, but Go still stops at the null panel.
        /// </summary>
        static List<Stop> stops;
        /// <summary>
        /// Index of the shown stop, always kept between 0 and stops.Count - 1 by Go.
        /// </summary>
        static int at;
        /// <summary>
        /// The document each stop's action is run against.
        /// </summary>
        static PartDocument tdoc;
        /// <summary>
        /// Highlight set made by the last Light call; ClearLight clears it and drops it.
        /// </summary>
        static HighlightSet hs;
        /// <summary>
        /// Bodies Light made invisible, so ClearLight can show exactly those again and no others.
        /// </summary>
        static List<SurfaceBody> hidden = [];
        /// <summary>
        /// Study name shown in the header line.
        /// </summary>
        static string tname;
        /// <summary>
        /// Slide text label; State reads it back.
        /// </summary>
        static Label txt;
        /// <summary>
        /// Header label ("Tour · name · n of m"); State reads it back.
        /// </summary>
        static Label head;

        /// What the tour says and does. Text is what you read; Do, if any,
        /// puts the part in its view (gray the rest, open a dialog, ...).
        /// A tour ends by saying so ("End the tour" is on the panel).
        sealed record Stop(string Text, Action<PartDocument> Do = null);

        /// <summary>
        /// The script is built with an empty fact set, so every figure becomes "?"; only whether
        /// the key has a script matters. An unknown key gives false.
        /// </summary>
        public static bool Has(string key) => Script(key, new()) != null;

        // ---------------------------------------------------------- script

        /// The slides of a study's tour, with what the last run found
        /// filled in from f. A study with no script has no tour (null).
        static List<Stop> Script(string key, Dictionary<string, string> f)
        {
            // Looks up a run figure by key. A missing key gives the default, so with no heat
            // results Fact("tmax") yields "?" in the text.
            string Fact(string k, string dflt = "?") => f.TryGetValue(k, out var v) ? v : dflt;

            // One arm per study key, each a list of stops; any other key gives null, which means
            // no tour. The texts are built now with the facts, but each Do lambda runs later, when
            // Go reaches its stop. Row pickers take the first row they match. In the tee script an
            // inlet counts as cold below 30 °C and as hot above it, so an inlet with no
            // temperature, or one of exactly 30, opens no dialog.
            return key switch
            {
                "expansion" =>
                [
                    new("A pipe that widens suddenly from Ø50 to Ø100 mm, with air flowing in at 10 m/s. It has "
                      + "already been run: this tour shows how it is set up and what Calsavel found. Next › moves on; "
                      + "type a question in the CFD Tutor's bar at any time."),
                    new("The air inside the pipe is a body of its own, called Air (lit in the model). The flow is "
                      + "calculated in it; the pipe around it is a solid body. That is how flow inside a part is "
                      + "modelled: draw the air as a body (e.g. a block, Combine › Cut with the part, keeping the tool body).",
                        d => Light(d, "Air")),
                    new("The narrow end of the air body is the inlet: 10 m/s straight in. This is its row in 2 Boundaries; "
                      + "double-clicking any row in the CalsavelCFD tree opens it like this.",
                        d => Row(d, r => r.Tag?.Role == Role.Inlet && r.Kind != "side")),
                    new("The wide end is the outlet, at 0 Pa: the air leaves into the open. Every face you do not set is "
                      + "a wall (no-slip): here the pipe's inside.",
                        d => Row(d, r => r.Tag?.Role == Role.Outlet && r.Kind != "side")),
                    new("3 Fluid & flow: air at 20 °C (the inlet's temperature). The turbulence model is chosen "
                      + "automatically from the Reynolds number (about 33 000 in the narrow pipe: turbulent). "
                      + "4 Mesh: Standard, fine enough for a pressure drop within a few percent.",
                        d => CloseEditors?.Invoke()),
                    new($"The result in ① Check the result: the pressure drop {Fact("dp", "?")} with its ±, and the "
                      + $"loss coefficient K = {Fact("K", "?")}. That is for the whole pipe: the step plus the friction "
                      + $"along 1.2 m of pipe.",
                        d => Post(d, 0)),
                    new("Four measurements are kept with this study (Measure in this run, below in ①): the inlet, the "
                      + "outlet, and a cut before and after the step. Select the two cuts together (Ctrl+click): the "
                      + "total pressure lost across the step comes out at about 0.6 of the narrow pipe's dynamic "
                      + "pressure. A textbook (Borda–Carnot) gives 0.56 for the step alone; the cuts also include a "
                      + "little pipe friction.",
                        d => Post(d, 0)),
                    new("② Explore and pick: the 3D view. Turn it, cut it, colour it by velocity or pressure: the jet "
                      + "leaving the narrow pipe and the eddies around it are where the pressure is lost.",
                        d => Post(d, 1)),
                    new("Now change it yourself: in Inventor make the wide pipe Ø80 (edit the sketch), then 5 Run › Run "
                      + "quick look. When it is done, Compare (in ①) shows what changed. That is the whole cycle: set up, run, check, compare."),
                ],
                "silo" =>
                [
                    new("A silo, Ø3 m and 6 m tall, on open ground in a design wind to EN 1991-1-4 (basic wind "
                      + "velocity 25 m/s, terrain category II). It has already been run: this tour shows how it is "
                      + "set up and what Calsavel found."),
                    new("The silo is a solid body (lit in the model). For flow around a part Calsavel builds the box "
                      + "of air around it itself: you only say where the wind comes from and where the ground is.",
                        d => Light(d, "Silo")),
                    new("The upstream side: the wind to EN 1991-1-4, from the basic wind velocity v_b,0 of the "
                      + "national wind map (25 m/s). The wind grows with height over the ground, as the standard says.",
                        d => Row(d, r => r.Kind == "side" && r.Side == "up")),
                    new("The floor is the ground, with its roughness: terrain category II (open country, z0 = 0.05 m). "
                      + "A town (category IV) slows the wind near the ground and changes the load.",
                        d => Row(d, r => r.Kind == "side" && r.Side == "floor")),
                    new($"The result in ① Check the result: the drag force on the silo {Fact("drag", "?")} and its "
                      + $"drag coefficient Cd = {Fact("Cd", "?")}, each with its ±. The report sets the force beside "
                      + "the Eurocode's.",
                        d => { CloseEditors?.Invoke(); Post(d, 0); }),
                    new("② Explore and pick: the 3D view. The pressure on the silo (positive on the windward "
                      + "face, suction around its sides) and the wake behind it.",
                        d => Post(d, 1)),
                    new("Now change it yourself: set the floor to terrain category IV, or make the silo taller in "
                      + "Inventor, and run a quick look (5 Run). Compare shows the difference."),
                ],
                "tee" =>
                [
                    new("Hot and cold water meeting in a tee: cold water at 15 °C comes along the Ø50 mm main "
                      + "pipe at 1 m/s, hot water at 60 °C comes down the Ø32 mm branch at 1.5 m/s. It has already "
                      + "been run: this tour shows how it is set up and what Calsavel found. Next › moves on."),
                    new("The water is the part's only body (lit in the model): the inside of the pipes, as a boolean cut gives it.",
                        d => Light(d, "Water")),
                    new("The cold inlet: 1 m/s, with its own temperature, 15 °C. Each inlet can bring water at its "
                      + "own temperature; Calsavel carries it with the flow and tells you how well the streams mix.",
                        d => Row(d, r => r.Tag?.Role == Role.Inlet && r.Tag?.TempC is double c && c < 30)),
                    new("The hot inlet on the branch: 1.5 m/s at 60 °C. The outlet at the far end is at 0 Pa; every "
                      + "other face is a wall.",
                        d => Row(d, r => r.Tag?.Role == Role.Inlet && r.Tag?.TempC is double k && k > 30)),
                    new("The result in ① Check the result: the mixed temperature at the outlet, the flow through "
                      + "each inlet and the pressure each stream needs. Calsavel tells you if the water leaves well mixed or "
                      + "still in layers.",
                        d => { CloseEditors?.Invoke(); Post(d, 0); }),
                    new("② Explore and pick: colour the cut by temperature. The hot jet bends over with the cold stream and "
                      + "stays on top of it for a while before it mixes: that is the length a sensor or a thermostat needs "
                      + "downstream.",
                        d => Post(d, 1)),
                    new("Now change it yourself: a faster branch (3 m/s), or a branch that meets the pipe at 45°, and "
                      + "run a quick look (5 Run). Compare shows how the mixing changes."),
                ],
                "elbow" =>
                [
                    new("Water through a 90° bend in a Ø50 mm pipe (bend radius 75 mm), 2 m/s in, with straight "
                      + "pipe before and after. It has already been run: this tour shows how it is set up and what "
                      + "Calsavel found. Next › moves on; type a question in the CFD Tutor's bar at any time."),
                    new("The water is the part's only body (lit in the model): the inside of the pipe, as you get it "
                      + "from a boolean cut of your pipe model. Its round face is the pipe wall; the flow is "
                      + "calculated inside it.", d => Light(d, "Water")),
                    new("The inlet: 2 m/s of water, straight in. 25 cm of straight pipe (5 diameters) before "
                      + "the bend lets the flow arrive like it would in a real line.",
                        d => Row(d, r => r.Tag?.Role == Role.Inlet && r.Kind != "side")),
                    new("The outlet, at 0 Pa, after 50 cm (10 diameters) of straight pipe: the flow needs that "
                      + "length to recover from the bend, and the loss it causes there belongs to the bend.",
                        d => Row(d, r => r.Tag?.Role == Role.Outlet && r.Kind != "side")),
                    new($"The result in ① Check the result, answer first: the pressure drop {Fact("dp", "?")} at {Fact("Qh", "?")}, "
                      + $"and the flow coefficient Kv = {Fact("Kv", "?")} (Cv {Fact("Cv", "?")}): the number a valve or fitting "
                      + $"datasheet gives, so you can compare your part with a supplier's. K = {Fact("K", "?")} is the same "
                      + "loss as a multiple of ½ρv².",
                        d => { CloseEditors?.Invoke(); Post(d, 0); }),
                    new("② Explore and pick: the 3D view. Colour a cut by velocity: the water is flung to the "
                      + "outside of the bend, and a slow region forms on the inside just after it. That separation is "
                      + "where most of the pressure is lost.",
                        d => Post(d, 1)),
                    new("Now change it yourself: make the bend radius 50 mm (tighter), or put your own valve body in its "
                      + "place, and run a quick look (5 Run). Compare shows how Δp and Kv change."),
                ],
                "heatsink" =>
                [
                    new("An aluminium heat sink, here a single plate (10 × 80 × 200 mm) making 50 W, cooled by air at "
                      + "10 m/s in a 40 × 100 mm channel. It has already been run: this tour shows how it is set up "
                      + "and what Calsavel found."),
                    new("The heat sink is a solid body that conducts heat (lit in the model). The air around it is its "
                      + "own body, the channel.", d => Light(d, "Heatsink")),
                    new("Its row in 2 Boundaries: its material (aluminium, conductivity 180 W/m·K), the 50 W it makes "
                      + "inside, and its outside faces. The heat flows through the metal and into the air wherever the "
                      + "two touch: Calsavel computes that, nothing to set.",
                        d => Row(d, r => r.Kind == "body" && r.Body?.Name == "Heatsink")),
                    new("The inlet: 10 m/s of air at 20 °C. The inlet's temperature is the air's: type it here.",
                        d => Row(d, r => r.Tag?.Role == Role.Inlet && r.Kind != "side")),
                    new("The result in ① Check the result: the hottest place is " + Fact("tmax")
                      + " with its ±, the heat balance closes, and the heat transfer coefficient h is reported. Is it "
                      + "cool enough? Calsavel judges it against the temperature limit set in 3 Fluid & flow (here 150 °C).",
                        d => { CloseEditors?.Invoke(); Post(d, 0); }),
                    new("② Explore and pick: the 3D view. Colour it by temperature: the cut through the plate shows "
                      + "the metal at about 45 °C and the air warming next to it, carrying the heat downstream.",
                        d => Post(d, 1)),
                    new("Now change it yourself: a longer or thicker plate, a second plate beside it, or 5 m/s instead "
                      + "of 10, and run a quick look (5 Run). Compare shows how much each helps."),
                ],
                "filter" =>
                [
                    new("A filter in a duct: air at 2 m/s through a 40 mm filter block whose datasheet gives 40 Pa at "
                      + "1 m/s and 120 Pa at 2 m/s. It has already been run: this tour shows how a porous part is "
                      + "set up and what Calsavel found."),
                    new("The filter is a body of its own inside the air (lit in the model). Its role is Porous: the "
                      + "air flows through it and loses pressure by its resistance, without modelling every fibre or hole.",
                        d => Light(d, "Filter")),
                    new("Its row in 2 Boundaries: the resistance from the datasheet, as two points (the pressure drop "
                      + "at a face velocity). One point gives the velocity-squared part only; a perforated plate or a "
                      + "wire screen can be given by its open area instead.",
                        d => Row(d, r => r.Kind == "porous")),
                    new("The inlet: 2 m/s straight in; the outlet at the far end is at 0 Pa. Everything else is a wall.",
                        d => Row(d, r => r.Tag?.Role == Role.Inlet && r.Kind != "side")),
                    new("The result in ① Check the result: the duct's pressure drop " + Fact("dp")
                      + ": the filter's 120 Pa at 2 m/s plus a little duct friction. ① also lists the flow "
                      + "through the filter and the pressure lost across it.",
                        d => { CloseEditors?.Invoke(); Post(d, 0); }),
                    new("② Explore and pick: the 3D view. Colour it by pressure: it falls in one step across the "
                      + "filter, while the velocity stays even through it.",
                        d => Post(d, 1)),
                    new("Now try your own: type your filter's datasheet points, or put two filters in parallel "
                        + "branches: the flow splits by their resistances, and Calsavel gives each branch's share."),
                ],
                "diameter" =>
                [
                    new("A 1 m pipe of air whose diameter is a named parameter, D. A parameter study has run it "
                      + "at D = 60, 80 and 100 mm, at 5 m/s. This tour shows how."),
                    new("Give a dimension a name in Inventor (Manage › Parameters, here the circle's diameter D): "
                      + "then 5 Run › What to run › A parameter study can vary it. Calsavel sets each value, lets the "
                      + "part rebuild, checks it, and runs it.",
                        d => Light(d, "Air")),
                    new("① Check the result shows the cases side by side: the pressure drop at each diameter (" + Fact("ps")
                      + "), the best one marked, and the chart. Double-click a case to show it.",
                        d => Post(d, 0)),
                    new("Each case is a full run on its own mesh, with its own saved copy of the part at that value: "
                      + "the report always belongs to a design you can open."),
                    new("Now try it on your own part: name a dimension, give it 3 values, and choose what 'best' means "
                      + "(the lowest pressure drop, the lowest temperature, the most flow through a measurement)."),
                ],
                _ => null,
            };
        }

        // --------------------------------------------------------- the panel

        public static void Start(PartDocument doc, string key, string name)
        {
            // Any earlier tour is ended first, so its lit body and hidden bodies are restored
            // before this tour's state replaces them.
            End();
            // The figures are read once here. A run that finishes while the tour is open does not
            // change the texts until Start is called again.
            var facts = Facts(doc);
            stops = Script(key, facts);
            // With no script the earlier tour is already gone, and no panel is shown.
            if (stops == null) return;                  // no tour for this study yet
            // Every tour starts at the first stop.
            tdoc = doc; at = 0; tname = name;

            var f = Ui.NewForm("tour");
            f.Text = "CalsavelCFD: tour";
            f.ShowInTaskbar = false;
            // A single column: the rows stack in the order they are added below (header, text,
            // buttons, hint).
            var lay = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                Padding = new Padding(Ui.Px(12)),
                AutoSize = true,
            };
            head = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 9.0f, FontStyle.Bold),
                ForeColor = Card.Blue,
            };
            // MaximumSize with height 0 caps the width at 400 scaled pixels and lets the label
            // wrap and grow downward. UseMnemonic off makes an '&' in a slide show as itself.
            txt = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(Ui.Px(400), 0),
                Font = new Font("Segoe UI", 10.0f),
                Padding = new Padding(0, Ui.Px(6), 0, Ui.Px(8)),
                UseMnemonic = false,
            };
            // No wrapping keeps the three buttons on one line.
            var btns = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0),
            };
            var back = new Button { Text = "‹ Back", AutoSize = true };
            var next = new Button { Text = "Next ›", AutoSize = true };
            var end = new Button { Text = "End the tour", AutoSize = true };
            Card.AsSecondary(back); Card.AsPrimary(next); Card.AsSecondary(end);
            // Go clamps the index, so Back on the first stop stays there; the button is also
            // disabled there.
            back.Click += (_, _) => Go(at - 1);
            next.Click += (_, _) =>
            {
                // On the last stop Next ends the tour instead of moving on; Go labels it "Finish"
                // there.
                if (at >= stops.Count - 1) End();
                else Go(at + 1);
            };
            end.Click += (_, _) => End();
            // Buttons are laid out left to right in this order.
            btns.Controls.AddRange([back, next, end]);
            var ask = new Label
            {
                AutoSize = true,
                ForeColor = Color.DimGray,
                Text = "Questions? Type them in the CFD Tutor's bar.",
                Padding = new Padding(0, Ui.Px(6), 0, 0),
            };
            lay.Controls.Add(head);
            lay.Controls.Add(txt);
            lay.Controls.Add(btns);
            lay.Controls.Add(ask);
            f.Controls.Add(lay);
            // Together with GrowAndShrink, the form resizes to fit each slide's text as Go changes
            // it.
            f.AutoSize = true;
            f.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // Also runs when the user closes the panel with its close box. In that case the light
            // is cleared and panel is reset here.
            f.FormClosed += (_, _) =>
            {
                // End sets panel to null before it closes the form, so this check fails and
                // cleanup is not repeated. It also keeps an older form that closes late from
                // clearing a newer tour.
                if (ReferenceEquals(panel, f))
                {
                    ClearLight();
                    panel = null;
                }
            };
            panel = f;
            // Go unpacks this by casting to a (Button, Button) tuple, so Tag must keep exactly
            // this shape.
            f.Tag = (back, next);                       // for Go to find them
            // Show, not ShowDialog: the panel is non-modal, so the user can keep working in
            // Inventor while it is open.
            f.Show(Ui.Owner);
            // NOT TopMost: it must not sit on top of Inventor. Just below
            // and over toward the right, so the picture keeps the middle.
            try
            {
                // GetWindowRect gives the owner window's screen rectangle. The panel is placed 380
                // by 230 scaled pixels in from its top-left corner. Any failure leaves the default
                // position.
                if (Ui.Owner != null && GetWindowRect(Ui.Owner.Handle, out var r))
                    f.Location = new Point(r.L + Ui.Px(380), r.T + Ui.Px(230));
            }
            catch { }

            // The first stop is shown only after the form exists and is visible, so its action
            // runs and the panel can be activated.
            Go(0);
            Log.Write($"tour: {key} started ({stops.Count} stops)");
        }

        /// <summary>
        /// Win32 call that fills a RECT with a window's screen coordinates; it returns false on
        /// failure.
        /// </summary>
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out RECT r);
        /// <summary>
        /// Sequential layout matches the Win32 RECT field order: left, top, right, bottom.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct RECT { public int L, T, R, B; }

        /// <summary>
        /// Moves to stop i and runs that stop's action; both the buttons and the test hooks come
        /// through here.
        /// </summary>
        static void Go(int i)
        {
            // Does nothing once the panel is closed or the tour has ended.
            if (panel == null || stops == null) return;
            // Out-of-range requests are clamped. With 9 stops, Go(9) shows stop 8 (the ninth) and
            // Go(-1) shows stop 0.
            at = Math.Max(0, Math.Min(stops.Count - 1, i));
            // The count is 1-based: at = 2 of 9 stops reads "3 of 9".
            head.Text = $"Tour · {tname} · {at + 1} of {stops.Count}";
            txt.Text = stops[at].Text;
            // Reads back the buttons Start stored in the form's Tag.
            var (back, next) = ((Button back, Button next))panel.Tag;
            back.Enabled = at > 0;
            // The last stop relabels Next, whose click handler then ends the tour.
            next.Text = at >= stops.Count - 1 ? "Finish" : "Next ›";

            // What this slide puts in its view. The one before's is undone
            // first, so every slide starts from an unlit part.
            ClearLight();
            // A failing action is logged and the slide text still shows, so the tour can go on.
            try { stops[at].Do?.Invoke(tdoc); }
            catch (Exception ex) { Log.Write("tour stop: " + ex.Message); }
            // Runs after the action because the action may open dialogs or windows; this brings
            // the panel forward again.
            try { panel.Activate(); panel.BringToFront(); } catch { }
        }

        /// <summary>
        /// Safe with no tour open: f is null and ClearLight only restores what is recorded.
        /// </summary>
        public static void End()
        {
            ClearLight();
            var f = panel;
            // Cleared before Close, so the FormClosed handler sees a different panel and skips its
            // own cleanup.
            panel = null;
            stops = null;
            try { f?.Close(); } catch { }
        }

        // ------------------------------------------------------ what to point at

        /// The body to be lit: the part's other bodies are hidden, this body
        /// in colour.
        public static string Lit;

        /// <summary>
        /// Lights the first body with the given name. If no body has that name, nothing is lit or
        /// hidden.
        /// </summary>
        static void Light(PartDocument d, string body)
        {
            try
            {
                var sb = d.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>()
                    .FirstOrDefault(x => x.Name == body);
                if (sb == null) return;
                // A new set on each call; Go has already cleared the previous one through
                // ClearLight.
                hs = d.CreateHighlightSet();
                hs.Color = App.TransientObjects.CreateColor(245, 158, 11, 1);
                // Every face of the body is added, so the whole body shows in the set's colour.
                foreach (Face fa in sb.Faces) hs.AddItem(fa);
                // Grey the rest by hiding them (HighlightSet can only tint, not gray).
                foreach (SurfaceBody x in d.ComponentDefinition.SurfaceBodies)
                    if (x.Name != body && x.Visible) { x.Visible = false; hidden.Add(x); }
                // Set only after the body was found and the others were hidden; a failure before
                // this leaves Lit as it was.
                Lit = body;
            }
            catch (Exception ex) { Log.Write("tour light: " + ex.Message); }
        }
        /// <summary>
        /// Undoes Light. Each body is restored in its own try, so one failure does not keep the
        /// others hidden.
        /// </summary>
        static void ClearLight()
        {
            // hs is dropped only if Clear succeeds.
            try { hs?.Clear(); hs = null; } catch { }
            Lit = null;
            foreach (SurfaceBody x in hidden) { try { x.Visible = true; } catch { } }
            // Emptied after restoring, so the next Light starts its own record.
            hidden.Clear();
        }

        /// The boundary row the slide is about, dialog opened.
        static void Row(PartDocument d, Func<BRow, bool> pick)
        {
            try
            {
                // The boundary rows are rebuilt from the part each time, so the pick sees the
                // current setup and not the one at Start. The first row that matches is used; if
                // none matches, no dialog opens.
                var r = BoundaryModel.Build(d, Study.Analyse(d), null).FirstOrDefault(pick);
                if (r != null) OpenRow?.Invoke(d, r.Key);
            }
            catch (Exception ex) { Log.Write("tour row: " + ex.Message); }
        }

        /// <summary>
        /// In the scripts, stage 0 goes with ① Check the result and stage 1 with ② Explore and
        /// pick.
        /// </summary>
        static void Post(PartDocument d, int stage)
        {
            try
            {
                CloseEditors?.Invoke();                 // ① behind a palette says nothing
                OpenPost?.Invoke(d);                    // opens ① if it is not open
                PostWindow.TestStage(stage);
            }
            catch (Exception ex) { Log.Write("tour post: " + ex.Message); }
        }

        // ------------------------------------------------------------- facts

        static Dictionary<string, string> Facts(PartDocument d)
        {
            // Any failure returns what was gathered so far. An empty set turns every figure in the
            // texts into "?".
            var o = new Dictionary<string, string>();
            try
            {
                // The newest run that has a summary.json in its results folder. The ?? "" keeps
                // Path.Combine from throwing when a run has no results folder.
                var run = Studies.Runs(d).LastOrDefault(r =>
                    File.Exists(Path.Combine(Studies.ResultsDir(r) ?? "", "summary.json")));
                if (run == null) return o;                  // nothing run yet: a tour needs results
                using var s = JsonDocument.Parse(File.ReadAllText(
                    Path.Combine(Studies.ResultsDir(run), "summary.json")));
                var root = s.RootElement;
                // Gives a number only when e is an object and the property is a JSON number.
                // Missing or non-numeric values give null, so that fact stays unset.
                static double? N(JsonElement e, string k)
                    => e.ValueKind == JsonValueKind.Object
                       && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number
                        ? v.GetDouble() : null;
                if (root.TryGetProperty("pressure_drop", out var pd))
                {
                    // Each pressure-drop figure is stored only if present, with its unit added for
                    // the text.
                    if (N(pd, "total_Pa") is double dp) o["dp"] = Fmt.Sig4(dp) + " Pa";
                    if (N(pd, "K_total") is double k) o["K"] = Fmt.SigN(k, 3);
                    if (N(pd, "kv_m3_h") is double kv) o["Kv"] = Fmt.SigN(kv, 3) + " m³/h";
                    if (N(pd, "cv") is double cv) o["Cv"] = Fmt.SigN(cv, 3);
                    if (N(pd, "flow_m3_h") is double q) o["Qh"] = Fmt.SigN(q, 3) + " m³/h";
                }
                // Only the first entry under forces is used (the loop breaks after it).
                if (root.TryGetProperty("forces", out var fs))
                    foreach (var p in fs.EnumerateObject())
                    {
                        // Newtons are shown as kilonewtons: 2350 N becomes 2.35 before formatting,
                        // then " kN" is added.
                        if (N(p.Value, "drag_N") is double dr) o["drag"] = Fmt.SigN(dr / 1000, 3) + " kN";
                        if (N(p.Value, "Cd") is double cd) o["Cd"] = Fmt.SigN(cd, 3);
                        break;
                    }
                // Collects T_max_c from both the solids and the faces arrays and keeps the
                // highest. For example, 44.8 from a solid and 46.1 from a face gives 46.1.
                var tmax = new List<double>();
                if (root.TryGetProperty("heat", out var h))
                    foreach (var k in new[] { "solids", "faces" })
                    {
                        if (h.TryGetProperty(k, out var a) && a.ValueKind == JsonValueKind.Array)
                            foreach (var x in a.EnumerateArray())
                                if (N(x, "T_max_c") is double tm) tmax.Add(tm);
                    }
                if (tmax.Count > 0) o["tmax"] = Fmt.SigN(tmax.Max(), 3) + " °C";
                // One "D value mm: dp Pa" entry per case, joined with commas. Cases whose results
                // have no dp are skipped. A case without results or value throws; the catch below
                // logs it and keeps the facts already stored.
                if (root.TryGetProperty("param_study", out var ps)
                    && ps.TryGetProperty("cases", out var cases))
                    o["ps"] = string.Join(", ", cases.EnumerateArray()
                        .Where(c => c.GetProperty("results").TryGetProperty("dp", out _))
                        .Select(c => $"D {Fmt.Sig4(c.GetProperty("value").GetDouble())} mm: "
                                     + Fmt.Sig4(c.GetProperty("results").GetProperty("dp").GetDouble()) + " Pa"));
            }
            catch (Exception ex) { Log.Write("tour facts: " + ex.Message); }
            // Returned even after a failure, so earlier figures still reach the script.
            return o;
        }

        /// <summary>
        /// One line for tests: the header and slide text, or "no tour" once the panel is gone.
        /// </summary>
        public static string State()
            => panel == null ? "no tour" : head.Text + " · " + txt.Text;
        /// <summary>
        /// Advances like Next, but at the last stop Go's clamp keeps it there instead of ending the
        /// tour.
        /// </summary>
        public static string NextForTest()
        {
            if (panel != null) Go(at + 1);
            return State();
        }

        /// The script as text, for the acceptance test.
        public static string ScriptForTest(PartDocument d, string key)
        {
            // Uses the same facts as Start but opens no panel. Stops are numbered from 1, one per
            // line, and "none" means the key has no script.
            var s = Script(key, Facts(d));
            return s == null ? "none" : string.Join("\n", s.Select((x, i) => $"{i+1}. {x.Text}"));
        }
    }
}
