/*
 * Shows the modal "3 Fluid & flow" form, where the user edits the fluid's density, viscosity and
 * temperature and the turbulence model. In editions with heat it also edits the heat, gravity,
 * radiation, room and sun settings. Show seeds every control from the current FlowSettings,
 * SimSettings and Study, and wires local refresh actions that keep enabled and visible states in
 * step. Input is validated only when the form is applied. Apply is reached from the navigation
 * bar, from a link into 2 Boundaries or from closing the window, and it builds new settings into
 * locals that Show hands out after the dialog returns.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using static Calsavel.Fmt;

namespace Calsavel;

public static class FluidDialog
{
    /// <summary>
    /// Returns true only when the form closed with OK and Apply built settings; flow and simOut get
    /// whatever Apply last stored, and stay null if it never succeeded. rho, nu and tc are in
    /// internal units and are shown converted to US units when the study asks for them.
    /// </summary>
    public static bool Show(FlowSettings? cur, string medium, double rho, double nu, double tc,
        SimSettings? sim, Study? study, out FlowSettings? flow, out SimSettings? simOut)
    {
        // Bold label maker shared by the column headers and section titles in the main table.
        Label Bold(string t) => new()
        {
            Text = t, AutoSize = true, Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold),
            Anchor = AnchorStyles.Left
        };
        // The out parameters must be assigned before any return. tmRef and fluidExtra are read by
        // info lambdas created before the values they hold are set, so the lambdas see the later
        // values.
        flow = null; simOut = null; ComboBox? tmRef = null; string fluidExtra = "";
        // heatUi validates the heat inputs and, on success, fills heatOut; Apply reads heatOut
        // only after heatUi returned null.
        Func<string?>? heatUi = null; (bool on, bool grav, bool rad, string down, double em, double? lim) heatOut = default;
        // roomOut copies the room and sun inputs into a FlowSettings; conductionOut and downSetOut
        // are also written by the heat validation step.
        Action<FlowSettings>? roomOut = null; bool conductionOut = false; bool downSetOut = false;
        var f = Ui.NewForm("3 Fluid & flow");
        var panel = new TableLayoutPanel { ColumnCount = 4, AutoSize = true, Dock = DockStyle.Fill };
        // A null study means SI display units throughout.
        var us = study?.US ?? false;
        panel.Controls.Add(Info.Labelled(Bold("Fluid"), "fluid", () => Info.Text("fluid") + fluidExtra), 0, 0);
        panel.Controls.Add(Bold("ρ [" + Units.Unit(Q.Density, us) + "]"), 1, 0);
        panel.Controls.Add(Bold("ν [" + Units.Unit(Q.KinViscosity, us) + "]"), 2, 0);
        panel.Controls.Add(Bold("T [" + Units.Unit(Q.Temperature, us) + "]"), 3, 0);

        var med = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(150) };
        // The list holds one entry per preset and then "Custom", so index Presets.Length always
        // means custom values.
        med.Items.AddRange(Medium.Presets.Select(m => (object)Medium.Base(m.Name)).Append("Custom").ToArray());
        // Both sides pass through Medium.Base before comparing; when no preset matches, FindIndex
        // gives -1 and the next line selects "Custom".
        int mi = System.Array.FindIndex(Medium.Presets, m => Medium.Base(m.Name) == Medium.Base(medium));
        med.SelectedIndex = mi >= 0 ? mi : Medium.Presets.Length;
        // All three boxes show display-unit values formatted with G4, and Apply compares its input
        // against these exact strings to detect untouched custom values.
        var tr = new TextBox { Width = Ui.Px(70), Text = Units.Out(Q.Density, rho, us).ToString("G4", Num) };
        var tn = new TextBox { Width = Ui.Px(80), Text = Units.Out(Q.KinViscosity, nu, us).ToString("G4", Num) };
        var tt = new TextBox { Width = Ui.Px(50), Text = Units.Out(Q.Temperature, tc, us).ToString("G4", Num) };
        var ttTip = new ToolTip();
        // a preset's density and viscosity follow the temperature typed in
        void FillFromTemperature()
        {
            // Custom values are never overwritten, and an unparsable temperature leaves ρ and ν as
            // they are. The typed temperature is converted to internal units before the lookup.
            if (med.SelectedIndex >= Medium.Presets.Length || !Ui.Num(tt, out double t)) return;
            var props = Medium.Props(Medium.Presets[med.SelectedIndex].Name, Units.In(Q.Temperature, t, us));
            // A null result from Medium.Props leaves the shown density and viscosity unchanged.
            if (props == null) return;
            tr.Text = Units.Out(Q.Density, props.Value.Item1, us).ToString("G4", Num);
            tn.Text = Units.Out(Q.KinViscosity, props.Value.Item2, us).ToString("G4", Num);
        }
        // Custom unlocks ρ and ν. A study with inlets locks the temperature, since it comes from
        // the inlets. Choosing a preset refills ρ and ν from the current temperature.
        void ManualMedium()
        {
            bool custom = med.SelectedIndex == Medium.Presets.Length;
            bool fromInlets = study?.Inlets.Any() ?? false;
            tr.Enabled = tn.Enabled = custom;
            tt.Enabled = !fromInlets;
            if (fromInlets)
                ttTip.SetToolTip(tt, "The temperature comes from the inlet (2 Boundaries › the inlet › Temperature); with several inlets, their flow-weighted mean.");
            if (!custom) FillFromTemperature();
        }
        // Typing a temperature re-reads the preset's properties on every keystroke;
        // FillFromTemperature ignores partial text that does not parse.
        tt.TextChanged += (_, _) => FillFromTemperature();
        panel.Controls.Add(med, 0, 1); panel.Controls.Add(tr, 1, 1); panel.Controls.Add(tn, 2, 1); panel.Controls.Add(tt, 3, 1);
        // A missing SimSettings becomes a default one, so Apply can copy its transient, iteration
        // and end-time values without a null check.
        sim ??= new SimSettings();
        // The info text uses tmRef! because the combo box does not exist yet; the lambda only runs
        // when the info is opened, after tmRef is set below.
        var tmLbl = Info.Labelled(Bold("Turbulence model"), "turbulence", () =>
            Turb.Meaning(Turb.Keys[tmRef!.SelectedIndex])
            + "\n\nAutomatic: Calsavel picks from the Reynolds number: laminar for slow, small flows, k-ω SST otherwise. Keep it unless you have a reason.\nLaminar: no turbulence model. Right for low Reynolds numbers (pipe Re below ~2 000, slow flow round small parts). Wrong, and too optimistic, at high Re.\nk-ω SST: the industry default for separation, wakes, ducts and wind loads. Good near walls.\nk-ε realizable: for comparing with older reports, and for fully turbulent internal flow and mixing. Weaker where the flow separates.\nIf unsure, keep Automatic. To check: run k-ω SST and k-ε on the same mesh and compare them (Compare): if the key result moves more than its band, the flow is sensitive to the model."
            + "\n\nThe turbulence at each inlet is suggested by Calsavel (5 % in ducts, 1 % in free air); change it in that inlet's boundary if you know it.");
        tmLbl.Padding = new System.Windows.Forms.Padding(0, Ui.Px(10), 0, Ui.Px(2));
        panel.Controls.Add(tmLbl, 0, 2);
        panel.SetColumnSpan(tmLbl, 4);
        var tm = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(150) };
        tm.Items.AddRange(Turb.Names.Cast<object>().ToArray());
        // IndexOf returns -1 for an unknown stored key, and Max turns that into the first entry.
        tm.SelectedIndex = System.Math.Max(0, System.Array.IndexOf(Turb.Keys, Turb.Key(sim.Turbulence)));
        tmRef = tm;
        var tmWhy = new Label { AutoSize = true, ForeColor = Ui.Note, Anchor = AnchorStyles.Left,
            MaximumSize = new System.Drawing.Size(Ui.Px(330), 0) };
        var tmWarn = new Label { AutoSize = true, ForeColor = Ui.Amber, MaximumSize = new System.Drawing.Size(Ui.Px(480), 0), Visible = false };
        var whichLink = new LinkLabel { Text = "Which one do I need?", AutoSize = true };
        var whichText = new Label
        {
            Text = "Automatic: Calsavel picks from the Reynolds number: laminar for slow, small flows, k-ω SST otherwise. Keep it unless you have a reason.\n"
                 + "Laminar: no turbulence model. Right for low Reynolds numbers (pipe Re below ~2 000, slow flow round small parts). Wrong, and too optimistic, at high Re.\n"
                 + "k-ω SST: the industry default for separation, wakes, ducts and wind loads. Good near walls.\n"
                 + "k-ε realizable: for comparing with older reports, and for fully turbulent internal flow and mixing. Weaker where the flow separates.\n"
                 + "If unsure, keep Automatic. To check: run k-ω SST and k-ε on the same mesh and compare them (Compare): if the key result moves more than its band, the flow is sensitive to the model.",
            AutoSize = true, ForeColor = System.Drawing.Color.FromArgb(85, 95, 107),
            MaximumSize = new System.Drawing.Size(Ui.Px(480), 0), Visible = false
        };
        whichLink.LinkClicked += (_, _) => whichText.Visible = !whichText.Visible;
        var mean = new Label { AutoSize = true, ForeColor = System.Drawing.Color.FromArgb(85, 95, 107), MaximumSize = new System.Drawing.Size(Ui.Px(480), 0), Padding = new System.Windows.Forms.Padding(0, 2, 0, 2) };
        (string sugKey, string sugWhy, bool transitional) = Turb.Suggest(study);
        Label? inletNoteRef = null; string tempNoteRef = "";
        // With "auto" selected, the contradiction check and the reason use the suggested key. The
        // transitional warning appears only when no contradiction was found. The inlet note is
        // skipped until inletNoteRef is set.
        var refreshMode = new Action(() =>
        {
            string key = Turb.Keys[tm.SelectedIndex];
            tmWhy.Text = key == "auto" ? "suggested: " + Turb.Name(sugKey) + " · " + sugWhy : sugWhy;
            mean.Text = Turb.Meaning(key);
            string? why = Turb.Contradiction(key == "auto" ? sugKey : key, study)
                          ?? (key == "auto" && transitional ? "Between laminar and turbulent: results are less certain. Compare with Laminar if it matters." : null);
            tmWarn.Text = why ?? "";
            tmWarn.Visible = why != null;
            // The note drops the inlet-turbulence sentence for laminar, because a laminar run has
            // no inlet turbulence to set.
            if (inletNoteRef != null)
                inletNoteRef.Text = (key != "laminar"
                    ? "The turbulence at each inlet is suggested by Calsavel; change it in that inlet's boundary if you know it.\n" : "") + tempNoteRef;
        });
        tm.SelectedIndexChanged += (_, _) => refreshMode();
        // This first call runs before the inlet note exists, so only the reason, meaning and
        // warning are filled here.
        refreshMode();
        panel.Controls.Add(tm, 0, 3); panel.Controls.Add(tmWhy, 1, 3); panel.SetColumnSpan(tmWhy, 3);
        var warnFlow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new System.Windows.Forms.Padding(0) };
        warnFlow.Controls.Add(tmWarn);
        panel.Controls.Add(warnFlow, 0, 4); panel.SetColumnSpan(warnFlow, 4);

        // n counts inlets carrying their own temperature. With n = 1 the tail reads " (1 inlet
        // with its own temperature: mixing only, no buoyancy)."; with n = 2 it reads "2 inlets
        // with their own…". With n = 0 the tail is just ".".
        var n = study?.Inlets.Count(p => p.TempC != null) ?? 0;
        {
            string tail = n > 0 ? $" ({n} inlet{(n > 1 ? "s" : "")} with {(n > 1 ? "their" : "its")} own temperature: mixing only, no buoyancy)." : ".";
            tempNoteRef = "The fluid's temperature comes from the inlets (2 Boundaries › the inlet › Temperature); several at different temperatures: " +
                "their flow-weighted mean, and the temperature is carried with the flow. Walls pass no heat. " +
                "Density and viscosity stay the fluid's: temperature is carried with the flow and does not change them" + tail;
        }
        var inletNote = new Label
        {
            Text = "The turbulence at each inlet is suggested by Calsavel; change it in that inlet's boundary if you know it.\n" + tempNoteRef,
            AutoSize = true, ForeColor = Ui.Note, MaximumSize = new System.Drawing.Size(Ui.Px(480), 0),
            Padding = new System.Windows.Forms.Padding(0, 4, 0, 0)
        };
        // Once inletNote is assigned, refreshMode can rewrite it; calling refreshMode again brings
        // the note in line with the current model.
        inletNoteRef = inletNote;
        refreshMode();
        // The same inlet count is appended to the fluid's info text through the fluidExtra
        // variable that the earlier lambda captured.
        fluidExtra = n > 0
            ? $"\n\n{n} inlet{(n > 1 ? "s" : "")} with {(n > 1 ? "their" : "its")} own temperature: mixing only, no buoyancy."
            : "";

        // The handler is attached after the initial selection, so setting SelectedIndex above
        // fired nothing. The explicit call sets the starting enabled states and refills preset
        // values.
        med.SelectedIndexChanged += (_, _) => ManualMedium();
        ManualMedium();

        // rf and rs are filled only by a successful Apply, and are handed out after the dialog
        // closes.
        FlowSettings? rf = null;
        SimSettings? rs = null;
        var heatPanel = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill, Margin = new System.Windows.Forms.Padding(0, Ui.Px(8), 0, 0) };
        heatPanel.Controls.Add(Info.Labelled(Bold("Heat"), "heat", null));
        // Heat options apply only to internal flow. Every heat checkbox is unchecked and disabled
        // otherwise, whatever the stored settings say.
        bool canHeat = study?.Type == FlowType.Internal;
        // cf seeds the heat controls; Apply declares its own cf, so this instance is read only
        // while the form is built and refreshed.
        var cf = cur ?? new FlowSettings();
        bool hasSolids = (study?.Solids.Count ?? 0) > 0;
        var hOn = new CheckBox { Text = "Heat transfer: temperatures, heat sources and where the heat goes", AutoSize = true,
            Checked = cf.HeatOn && canHeat, Enabled = canHeat };
        var hSolid = new CheckBox { Text = "The solid parts conduct heat (each body's material, power and other faces in 2 Boundaries)",
            AutoSize = true, Checked = cf.HeatOn && cf.Conduction && canHeat, Enabled = canHeat, Margin = new System.Windows.Forms.Padding(Ui.Px(18), 0, 0, 0) };
        heatPanel.Controls.Add(hOn);
        if (!canHeat) heatPanel.Controls.Add(new Label { AutoSize = true, ForeColor = Card.Grey,
            Text = "Heat transfer, and with it gravity, radiation and the sun, is calculated for flow inside a part (the fluid modelled as its own body)." });
        heatPanel.Controls.Add(hSolid);
        // the heat sources, the ways out and the checks, built from the model, each linking to 2 Boundaries
        var ov = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Margin = new System.Windows.Forms.Padding(Ui.Px(18), Ui.Px(4), 0, Ui.Px(4)) };
        heatPanel.Controls.Add(ov);
        HeatSetup.Overview? ovm = null;
        // Any failure while building the heat overview is swallowed and leaves ovm null, which
        // refreshHeat shows as the "Next, in 2 Boundaries" hint.
        try
        {
            if (study?.Doc != null && canHeat) ovm = HeatSetup.Build(study.Doc, study);
        }
        catch { }
        var linkTips = new ToolTip();
        // the temperature the hottest place must stay below (optional)
        var limRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new System.Windows.Forms.Padding(Ui.Px(18), Ui.Px(2), 0, 0) };
        limRow.Controls.Add(new Label { Text = "The hottest place must stay below", AutoSize = true, Padding = new System.Windows.Forms.Padding(0, Ui.Px(5), Ui.Px(4), 0) });
        var limBox = new TextBox { Width = Ui.Px(50), Text = cf.LimitC is double l ? Units.Out(Q.Temperature, l, us).ToString("G4", Num) : "" };
        limRow.Controls.Add(limBox);
        limRow.Controls.Add(new Label { Text = Units.Unit(Q.Temperature, us) + " (optional: the result is judged against it)", AutoSize = true, ForeColor = Card.Grey, Padding = new System.Windows.Forms.Padding(Ui.Px(2), Ui.Px(5), 0, 0) });
        heatPanel.Controls.Add(limRow);
        var gravTitle = Info.Labelled(Bold("Gravity"), "gravity", null);
        gravTitle.Padding = new System.Windows.Forms.Padding(0, Ui.Px(6), 0, 0);
        heatPanel.Controls.Add(gravTitle);
        var grpRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new System.Windows.Forms.Padding(0) };
        var grav = new CheckBox { Text = "Gravity: warm fluid rises (natural convection) · up is", AutoSize = true,
            Checked = cf.Gravity && canHeat, Enabled = canHeat };
        var down = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(200) };
        // Without a document, "+Z" counts as the model's up.
        string invUp = study?.Doc != null ? HeatSetup.InventorUp(study.Doc) : "+Z";
        var ups = new[] { "+Z", "-Z", "+Y", "-Y", "+X", "-X" };
        down.Items.AddRange(ups.Select(x => (object)(x == invUp ? x + " (Inventor's up)" : x + " (the part's axes)")).ToArray());
        // A direction counts as chosen if it was set explicitly before or if heat with gravity was
        // on. Only then does the stored down direction, passed through FlowSettings.Opp, decide
        // the shown up; otherwise the model's up is shown.
        bool upSet = cf.DownSet || (cf.HeatOn && cf.Gravity);
        string shownUp = upSet ? FlowSettings.Opp(cf.Down ?? "-Z") : invUp;
        down.SelectedIndex = System.Math.Max(0, System.Array.IndexOf(ups, shownUp));
        // SelectionChangeCommitted fires only for a user's choice and not for the SelectedIndex
        // set above, so upChosen becomes true only when the user picks.
        bool upChosen = upSet;
        down.SelectionChangeCommitted += (_, _) => upChosen = true;
        grpRow.Controls.Add(grav); grpRow.Controls.Add(down);
        heatPanel.Controls.Add(grpRow);
        // gravity's size: how much of the motion it drives (the Richardson number); small means the flow is
        // forced and gravity changes little
        var gravNum = new Label { AutoSize = true, ForeColor = Card.Grey, MaximumSize = new System.Drawing.Size(Ui.Px(540), 0),
            Margin = new System.Windows.Forms.Padding(Ui.Px(18), 0, 0, Ui.Px(2)) };
        try
        {
            // Ri = g·β·ΔT·d / v², using the fastest inlet. For example, air at 20 °C gives β =
            // 1/293.15. With ΔT = 20 K, d = 0.05 and v = 1, Ri ≈ 0.033, which counts as forced. At
            // v = 0.2 the same values give Ri ≈ 0.84, where both matter.
            var fp = study?.Inlets.ToList() ?? new System.Collections.Generic.List<Study.Port>();
            double sp = fp.Select(p => p.Speed).DefaultIfEmpty(0).Max();
            var big = fp.OrderByDescending(p => p.Speed).FirstOrDefault();
            // d is the diameter of a circle with the inlet's area, sqrt(4A/π); with no usable
            // inlet area an assumed 0.05 is used.
            double dh = big != null && big.AreaM2 > 0 ? System.Math.Sqrt(4 * big.AreaM2 / System.Math.PI) : 0.05;
            double Ta = Job.Fluid(study).Item4;
            // Water uses a fixed expansion coefficient; any other fluid uses 1/T in kelvin, as for
            // an ideal gas.
            double beta = (Job.Fluid(study).Item1 ?? "").StartsWith("Water") ? 2.1e-4 : 1.0 / (Ta + 273.15);
            double dTh = cf.LimitC is double lm && lm > Ta ? lm - Ta : 20; // the difference the parts settle at: the limit, if set, else an assumed 20 K
            // Below 0.05 there is taken to be no forced flow, which also avoids dividing by a
            // speed near zero.
            if (sp < 0.05)
                gravNum.Text = "No forced flow at an inlet: rising warm fluid drives it all (natural convection). Keep gravity on.";
            else
            {
                double Ri = 9.81 * beta * dTh * dh / (sp * sp);
                gravNum.Text = "Ri ≈ " + Fmt.SigN(Ri, 2) + " (at " + Units.Show(Q.Speed, sp, us) + ", "
                    + (cf.LimitC is double ? "with the hottest place at your limit, " + Fmt.SigN(dTh, 2) + " K above the inlet"
                       : "for a place " + Fmt.SigN(dTh, 2) + " K warmer than the inlet")
                    + "): " + (Ri < 0.1 ? "the flow is forced; warm fluid rising changes little. Off runs faster, on is safe."
                        : Ri > 10 ? "rising warm fluid dominates (natural convection): keep gravity on."
                        : "both the flow and rising warm fluid matter: keep gravity on.");
            }
        }
        catch { }
        // The Richardson note is added only for internal flow; if the estimate threw, the label
        // stays empty.
        if (canHeat) heatPanel.Controls.Add(gravNum);
        var radTitle = Info.Labelled(Bold("Radiation"), "radiation", null);
        radTitle.Padding = new System.Windows.Forms.Padding(0, Ui.Px(6), 0, 0);
        heatPanel.Controls.Add(radTitle);
        var radRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new System.Windows.Forms.Padding(0) };
        var rad = new CheckBox { Text = "Radiation between surfaces · the walls' emissivity", AutoSize = true, Checked = cf.Radiation && canHeat, Enabled = canHeat };
        // Emissivity is written with the invariant culture and read back with commas turned into
        // dots, so either decimal mark parses.
        var emis = new TextBox { Width = Ui.Px(44), Text = cf.EmisWalls.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) };
        radRow.Controls.Add(rad); radRow.Controls.Add(emis);
        radRow.Controls.Add(new Label { Text = "(0.9 painted, 0.1 bare metal)", AutoSize = true, ForeColor = Card.Grey,
            Padding = new System.Windows.Forms.Padding(Ui.Px(2), Ui.Px(5), 0, 0) });
        heatPanel.Controls.Add(radRow);
        // the room air round the part, and the sun
        var sunTitle = Info.Labelled(Bold("The room and the sun"), "sun", null);
        sunTitle.Padding = new System.Windows.Forms.Padding(0, Ui.Px(6), 0, 0);
        heatPanel.Controls.Add(sunTitle);
        var roomRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new System.Windows.Forms.Padding(0) };
        var Tl = (string t) => new Label { Text = t, AutoSize = true, Padding = new System.Windows.Forms.Padding(0, Ui.Px(5), Ui.Px(2), 0) };
        var Gl = (string t) => new Label { Text = t, AutoSize = true, ForeColor = Card.Grey, Padding = new System.Windows.Forms.Padding(Ui.Px(2), Ui.Px(5), Ui.Px(2), 0) };
        // An empty box means no room temperature of its own; roomOut then stores null and the
        // fluid's temperature applies.
        var roomBox = new TextBox { Width = Ui.Px(50), Text = cf.RoomC is double rC ? Units.Out(Q.Temperature, rC, us).ToString("G4", Num) : "" };
        int roomUsers = ovm?.RoomUsers ?? 0;
        roomRow.Controls.Add(Tl("Room air round the part:")); roomRow.Controls.Add(roomBox);
        roomRow.Controls.Add(Gl(Units.Unit(Q.Temperature, us) + " (empty = the fluid's) · " +
            (roomUsers != 0 ? $"used by {roomUsers} face setting{(roomUsers == 1 ? "" : "s")} (2 Boundaries)"
                            : "not used yet: no face is given to the room air, a breeze or a liquid (2 Boundaries)")));
        heatPanel.Controls.Add(roomRow);
        var sunOn = new CheckBox { Text = "Sun on the faces given to the surroundings · direct beam", AutoSize = true,
            Checked = cf.SunOn && canHeat, Enabled = canHeat };
        var sunG = new TextBox { Width = Ui.Px(50), Text = Fmt.Sig4(cf.SunG) };
        var sunRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new System.Windows.Forms.Padding(0) };
        var sunU = Gl("W/m² (clear midday 800-1000, hazy 400-600)");
        var sunHint = Gl("tick to set the sun's strength and its direction");
        sunRow.Controls.Add(sunOn); sunRow.Controls.Add(sunG); sunRow.Controls.Add(sunU); sunRow.Controls.Add(sunHint);
        heatPanel.Controls.Add(sunRow);
        // The two radio buttons sit in different FlowLayoutPanels, so WinForms does not group
        // them. The CheckedChanged handlers below uncheck the other button by hand.
        var sPlace = new RadioButton { Text = "From a date, time and place:", AutoSize = true, Checked = cf.SunMode != "dir" };
        var sDir = new RadioButton { Text = "From a direction (towards the sun, the part's axes x, y, z):", AutoSize = true, Checked = cf.SunMode == "dir" };
        var sDate = new TextBox { Width = Ui.Px(82), Text = cf.SunDate };
        var sTime = new TextBox { Width = Ui.Px(44), Text = cf.SunTime };
        var sTz = new TextBox { Width = Ui.Px(34), Text = Fmt.Sig4(cf.SunTz) };
        var sLat = new TextBox { Width = Ui.Px(54), Text = Fmt.Sig4(cf.SunLat) };
        var sLon = new TextBox { Width = Ui.Px(54), Text = Fmt.Sig4(cf.SunLon) };
        var axes6 = new[] { "+Y", "-Y", "+X", "-X", "+Z", "-Z" };
        var sNorth = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(60) };
        sNorth.Items.AddRange(axes6);
        // An unknown or missing north axis falls back to index 0, "+Y".
        sNorth.SelectedIndex = System.Math.Max(0, System.Array.IndexOf(axes6, cf.SunNorth ?? "+Y"));
        var sVec = new TextBox { Width = Ui.Px(90), Text = cf.SunDir };
        var pRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new System.Windows.Forms.Padding(Ui.Px(18), 0, 0, 0) };
        pRow.Controls.AddRange([sPlace, sDate, Gl("(yyyy-mm-dd)"), sTime, Tl(" UTC+"), sTz, Tl(" lat"), sLat, Tl("° lon"), sLon, Tl("° · north is"), sNorth]);
        var dRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new System.Windows.Forms.Padding(Ui.Px(18), 0, 0, 0) };
        dRow.Controls.AddRange([sDir, sVec, Gl("e.g. 0, 0, 1 = straight above")]);
        heatPanel.Controls.Add(pRow); heatPanel.Controls.Add(dRow);
        var sunNote = new Label { AutoSize = true, ForeColor = Card.Grey, Margin = new System.Windows.Forms.Padding(Ui.Px(18), 0, 0, Ui.Px(2)),
            Text = "Faces turned away from the sun get none; other parts do not shade it. Each body's absorptivity α in 2 Boundaries." };
        heatPanel.Controls.Add(sunNote);
        // Sun off hides the strength, the mode rows and the note, and shows the hint instead.
        // Within each row only the inputs of the checked mode are enabled, while both radio
        // buttons stay usable.
        var refreshSun = new Action(() =>
        {
            bool on = sunOn.Checked && canHeat;
            sunG.Enabled = on;
            sPlace.Enabled = sDir.Enabled = on;
            dRow.Visible = sunNote.Visible = on;
            pRow.Visible = on;
            sunG.Visible = sunU.Visible = on;
            sunHint.Visible = canHeat && !on;
            foreach (Control c in pRow.Controls)
                if (c != sPlace) c.Enabled = on && sPlace.Checked;
            foreach (Control c in dRow.Controls)
                if (c != sDir) c.Enabled = on && sDir.Checked;
        });
        sPlace.CheckedChanged += (_, _) => { if (sPlace.Checked) sDir.Checked = false; refreshSun(); };
        sDir.CheckedChanged += (_, _) => { if (sDir.Checked) sPlace.Checked = false; refreshSun(); };
        sunOn.CheckedChanged += (_, _) => refreshSun();
        refreshSun();
        string? roomErr = null;
        // Runs only after heatApply has validated the inputs. The room box gives null when empty
        // or unparsable. Sun numbers that fail to parse, and a strength of 0 or less, keep the
        // previous values.
        roomOut = fs2 =>
        {
            roomErr = null;
            fs2.RoomC = roomBox.Text.Trim().Length > 0 && Ui.Num(roomBox, out double rv) ? Units.In(Q.Temperature, rv, us) : null;
            // Sun
            fs2.SunOn = sunOn.Checked && canHeat;
            fs2.SunMode = sDir.Checked ? "dir" : "place";
            if (Ui.Num(sunG, out double sgv) && sgv > 0) fs2.SunG = sgv;
            fs2.SunDate = sDate.Text.Trim(); fs2.SunTime = sTime.Text.Trim();
            if (Ui.Num(sTz, out double tzv)) fs2.SunTz = tzv;
            if (Ui.Num(sLat, out double lav)) fs2.SunLat = lav;
            if (Ui.Num(sLon, out double lov)) fs2.SunLon = lov;
            fs2.SunNorth = axes6[System.Math.Max(0, sNorth.SelectedIndex)];
            fs2.SunDir = sVec.Text.Trim();
        };

        // Rebuilds the heat overview from scratch each time, with layout suspended so the rows are
        // laid out once. The overview is shown only while heat is ticked and allowed.
        var refreshHeat = () =>
        {
            ov.SuspendLayout(); ov.Controls.Clear();
            ov.Visible = hOn.Checked && canHeat;
            if (ov.Visible)
            {
                // The test reads HeatOn as stored when the dialog opened, not the checkbox. So
                // heat ticked for the first time shows the hint until the faces are set up in 2
                // Boundaries.
                if (ovm == null || !cf.HeatOn) ov.Controls.Add(new Label { AutoSize = true, ForeColor = Card.Grey,
                    MaximumSize = new System.Drawing.Size(Ui.Px(540), 0),
                    Text = "Next, in 2 Boundaries: what makes the heat (a body's power, a heater face) and where it goes (the outlets, faces to the room air, a breeze or a liquid, a face held at a temperature). This panel then lists them." });
                else
                {
                    // Lines without a row key become plain labels. Keyed lines become links that
                    // apply the form and jump to that row. UseMnemonic is off so an "&" in the
                    // text shows as typed.
                    Control Row2(HeatSetup.Line l)
                    {
                        if (l.RowKey == null)
                            return new Label { Text = "· " + l.Text, AutoSize = true, MaximumSize = new System.Drawing.Size(Ui.Px(540), 0), UseMnemonic = false };
                        var lk = new LinkLabel { Text = "· " + l.Text + " ›", AutoSize = true, MaximumSize = new System.Drawing.Size(Ui.Px(540), 0), UseMnemonic = false };
                        // The key is copied to a local so each link's handler keeps its own row.
                        string k = l.RowKey;
                        lk.LinkClicked += (_, _) => GoTo(k);
                        linkTips.SetToolTip(lk, "Opens it in 2 Boundaries");
                        return lk;
                    }
                    var T2 = (string t) => new Label { Text = t, AutoSize = true, Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold), Padding = new System.Windows.Forms.Padding(0, Ui.Px(4), 0, 0) };
                    // With no key, GoTo opens 2 Boundaries without picking a row.
                    var Add2 = (string t, string? key = null) => {
                        var lk = new LinkLabel { Text = t, AutoSize = true, Margin = new System.Windows.Forms.Padding(Ui.Px(8), 0, 0, Ui.Px(2)) };
                        lk.LinkClicked += (_, _) => GoTo(key);
                        return lk;
                    };
                    ov.Controls.Add(T2("Heat comes in"));
                    foreach (var l in ovm.In) ov.Controls.Add(Row2(l));
                    if (ovm.In.Count == 0) ov.Controls.Add(new Label { Text = "· nothing yet", AutoSize = true, ForeColor = Card.Grey });
                    ov.Controls.Add(Add2("+ Add a heat source ›"));
                    ov.Controls.Add(T2("Heat can leave"));
                    foreach (var l in ovm.Out)
                    {
                        var r = Row2(l);
                        // Ways out flagged as hints are drawn in amber to stand apart from the
                        // rest.
                        if (l.Hint && r is LinkLabel hl) hl.LinkColor = Ui.Amber;
                        ov.Controls.Add(r);
                    }
                    if (ovm.Out.Count == 0) ov.Controls.Add(new Label { Text = "· nowhere yet: every other face is insulated", AutoSize = true, ForeColor = Card.Grey });
                    ov.Controls.Add(Add2("+ Add a way out ›", ovm.AddWayOutKey));
                    // "red" gets ✗ in the bad colour, "amber" gets ! in amber, and any other kind
                    // gets ✓ in the good colour.
                    foreach (var (t, k) in ovm.Checks)
                        ov.Controls.Add(new Label { Text = (k == "red" ? "✗ " : k == "amber" ? "! " : "✓ ") + t, AutoSize = true,
                            MaximumSize = new System.Drawing.Size(Ui.Px(540), 0), UseMnemonic = false,
                            ForeColor = k == "red" ? Card.Bad : k == "amber" ? Ui.Amber : Card.Good,
                            Padding = new System.Windows.Forms.Padding(0, Ui.Px(2), 0, 0) });
                }
            }
            ov.ResumeLayout();
        };
        // heatTouched starts true when heat was already on, so the defaults below are applied at
        // most once per dialog and never to stored settings.
        bool heatTouched = cf.HeatOn;
        var refresh = new Action(() =>
        {
            bool on = hOn.Checked && canHeat;
            // Heat off also clears conduction; that change raises hSolid's handler, which runs
            // refresh again with the same result.
            hSolid.Enabled = on; if (!on) hSolid.Checked = false;
            limRow.Enabled = on;
            down.Enabled = grav.Checked && canHeat; emis.Enabled = rad.Checked && canHeat;
            // first heat: settle the defaults (gravity, and the conduction if there are solids)
            if (on && !heatTouched) { grav.Checked = true; if (hasSolids) hSolid.Checked = true; heatTouched = true; }
            refreshHeat();
        });
        hOn.CheckedChanged += (_, _) => refresh();
        hSolid.CheckedChanged += (_, _) => refresh();
        grav.CheckedChanged += (_, _) => refresh();
        rad.CheckedChanged += (_, _) => refresh();
        // The initial call sets the enabled states and builds the overview before the form is
        // shown.
        refresh();
        // Returns the first problem as a message, or null after writing heatOut, conductionOut and
        // downSetOut. The limit and room boxes may be empty; the sun is checked only when ticked.
        Func<string?> heatApply = () =>
        {
            double? lim = null;
            if (limBox.Text.Trim().Length > 0) { if (!Ui.Num(limBox, out double lv)) return "The temperature limit: a number (or leave it empty)."; lim = Units.In(Q.Temperature, lv, us); }
            if (roomBox.Text.Trim().Length > 0 && !Ui.Num(roomBox, out _)) return "The room air's temperature: a number (or leave it empty for the fluid's).";
            if (sunOn.Checked)
            {
                // The accepted sun strength is above 0 and at most 1400 W/m².
                if (!Ui.Num(sunG, out double sg) || sg <= 0 || sg > 1400) return "The sun: its W/m², above 0 (at most ~1360 above the atmosphere).";
                // Place mode needs an exact yyyy-MM-dd date, a time TimeSpan can parse, a numeric
                // zone, |lat| ≤ 90 and |lon| ≤ 180, all read with the invariant culture.
                if (sPlace.Checked && (!System.DateTime.TryParseExact(sDate.Text.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _)
                                       || !System.TimeSpan.TryParse(sTime.Text.Trim(), System.Globalization.CultureInfo.InvariantCulture, out _)
                                       || !Ui.Num(sLat, out double la) || System.Math.Abs(la) > 90 || !Ui.Num(sLon, out double lo) || System.Math.Abs(lo) > 180 || !Ui.Num(sTz, out _)))
                    return "The sun: a date (yyyy-mm-dd), a time (hh:mm), the time zone (hours from UTC), the latitude (-90…90) and longitude (-180…180).";
                // Direction mode needs exactly three comma-separated numbers. "0, 0, 1" passes; "0
                // 0 1" is one piece that does not parse, so it is refused.
                if (sDir.Checked && sVec.Text.Split(',').Select(x => double.TryParse(x.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : double.NaN).Count(v => !double.IsNaN(v)) != 3)
                    return "The sun's direction: three numbers x, y, z (towards the sun), e.g. 0, 0, 1.";
            }
            // Emissivity is checked even with radiation or heat off; anything above 0 and up to 1
            // is accepted.
            if (!double.TryParse(emis.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double e) || e <= 0 || e > 1)
                return "The walls' emissivity: a number from 0.01 to 1.";
            conductionOut = hOn.Checked && hSolid.Checked && canHeat;
            // Every flag is ANDed with canHeat. The shown up passes back through FlowSettings.Opp
            // so the stored value is the down direction.
            heatOut = (hOn.Checked && canHeat, grav.Checked && canHeat, rad.Checked && canHeat, FlowSettings.Opp(ups[System.Math.Max(0, down.SelectedIndex)]), e, lim);
            downSetOut = upChosen;
            return null;
        };
        heatUi = heatApply;
        // Without the heat edition, Apply never calls heatUi, so the heat fields of cur pass
        // through unchanged.
        if (Edition.Heat) { panel.Controls.Add(heatPanel, 0, 8); panel.SetColumnSpan(heatPanel, 4); }
        else if (cf.HeatStored)
        {
            // an earlier edition's heat settings stay in the part untouched; this edition simulates the flow only
            var noHeat = new Label { AutoSize = true, ForeColor = Card.Grey, MaximumSize = new System.Drawing.Size(Ui.Px(540), 0),
                Margin = new System.Windows.Forms.Padding(0, Ui.Px(8), 0, 0),
                Text = "This part has heat settings from an earlier version. They are kept in the part, and this edition simulates the flow only." };
            panel.Controls.Add(noHeat, 0, 8); panel.SetColumnSpan(noHeat, 4);
        }
        var navBar = Ui.Bar();
        // Validates the fluid, builds the new FlowSettings on cur, or on a fresh one, and runs the
        // heat validation. It stores the results in rf and rs and returns false after showing a
        // notice when anything is refused.
        bool Apply()
        {
            FlowSettings cf = cur ?? new FlowSettings();
            cf.Medium = med.SelectedIndex < Medium.Presets.Length ? Medium.Presets[med.SelectedIndex].Name : "Custom";
            // The fields are parsed as display units, and the positivity check is made on them
            // before conversion. Temperature may be zero or negative.
            if (!Ui.Num(tr, out cf.Rho) || !Ui.Num(tn, out cf.Nu) || !Ui.Num(tt, out cf.TempC) || cf.Rho <= 0 || cf.Nu <= 0)
            { Ui.Notice("note", "Check ρ, ν and T of the fluid (positive numbers).", true); return false; }
            // Unchanged custom text restores the exact incoming values, so the G4 round trip does
            // not alter them. For example, ρ 998.2071 is shown as "998.2" and would otherwise be
            // stored as 998.2.
            if (tr.Text == Units.Out(Q.Density, rho, us).ToString("G4", Num) &&
                tn.Text == Units.Out(Q.KinViscosity, nu, us).ToString("G4", Num) &&
                tt.Text == Units.Out(Q.Temperature, tc, us).ToString("G4", Num) &&
                med.SelectedIndex == Medium.Presets.Length)
            {
                cf.Rho = rho; cf.Nu = nu; cf.TempC = tc;
            }
            else if (med.SelectedIndex < Medium.Presets.Length)
            {
                // a preset whose properties depend on temperature keeps that dependence
                Medium pm = Medium.Presets[med.SelectedIndex];
                // For a preset, the typed ρ and ν are ignored and the values are looked up again
                // at the typed temperature.
                double tC = Units.In(Q.Temperature, cf.TempC, us);
                var props = Medium.Props(pm.Name, tC);
                // With no lookup result, or at the preset's own temperature, the preset is stored
                // as is, under its own name.
                if (props == null || System.Math.Abs(tC - pm.TempC) < 1e-9)
                { cf.Rho = pm.Rho; cf.Nu = pm.Nu; cf.TempC = pm.TempC; cf.Medium = pm.Name; }
                else
                {
                    cf.Rho = props.Value.Item1; cf.Nu = props.Value.Item2; cf.TempC = tC;
                    // Other temperatures store the looked-up values and add the temperature to the
                    // name; for 40 °C the suffix is " (40 °C)".
                    cf.Medium = Medium.Base(pm.Name) + " (" + Fmt.F(tC, "0.#") + " °C)";
                }
            }
            else
            { cf.Rho = Units.In(Q.Density, cf.Rho, us); cf.Nu = Units.In(Q.KinViscosity, cf.Nu, us); cf.TempC = Units.In(Q.Temperature, cf.TempC, us); }
            // MediumSet marks the fluid as chosen once Apply gets this far, even if the heat check
            // below then fails.
            cf.MediumSet = true;
            // A heat error shows its message and keeps the form open; on success the heat results
            // are copied in, and the room and sun fields are written last.
            if (heatUi != null && Edition.Heat) { var e = heatUi(); if (e != null) { Ui.Notice("note", e, true); return false; }
                cf.HeatOn = heatOut.on; cf.Gravity = heatOut.grav; cf.Radiation = heatOut.rad; cf.Down = heatOut.down;
                cf.EmisWalls = heatOut.em; cf.LimitC = heatOut.lim; cf.Conduction = conductionOut; cf.DownSet = downSetOut;
                roomOut?.Invoke(cf);
            }
            rf = cf;
            // Only the turbulence model comes from this form; the transient, iteration and
            // end-time values are carried over from sim.
            rs = new SimSettings { Transient = sim.Transient, Iterations = sim.Iterations, EndTime = sim.EndTime,
                Turbulence = Turb.Keys[tm.SelectedIndex] };
            return true;
        }
        Ui.AddNav(navBar, f, null, 3, false, Apply);
        // a link into 2 Boundaries: apply this panel, close it and open that tab at the row
        void GoTo(string? key)
        {
            // The target tab and row are set before Apply; if Apply refuses, they are cleared
            // again so nothing stays pending for tab 2.
            Ui.PendingNav = 2;
            Ui.PendingRow = key;
            if (Apply())
            {
                f.DialogResult = DialogResult.OK;
                f.Close();
            }
            else
            {
                Ui.PendingNav = null;
                Ui.PendingRow = null;
            }
        }
        panel.Controls.Add(navBar, 0, 9);
        panel.SetColumnSpan(navBar, 4);
        f.Controls.Add(panel);
        // Closing the window by the user also applies the form. Invalid input cancels the close,
        // so the user stays on the form with a notice and no edits are lost.
        f.FormClosing += (_, e) => { if (f.DialogResult != DialogResult.OK && e.CloseReason == CloseReason.UserClosing) { if (Apply()) f.DialogResult = DialogResult.OK; else e.Cancel = true; } };
        // ShowDialog blocks until the form closes. ok also needs rf, so an OK result without a
        // successful Apply still returns false.
        bool ok = f.ShowDialog(Ui.Owner) == DialogResult.OK && rf != null;
        flow = rf;
        simOut = rs;
        return ok;
    }
}
