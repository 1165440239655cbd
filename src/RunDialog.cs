/*
 * Builds the modal "5 Run" dialog. It shows what a run takes (mesh, time, quick look, solver) and
 * lets the user choose one case, a sweep of the inflow or a parameter study on a named dimension
 * of the active Inventor part. It also sets steady or transient flow, the run length and a
 * stopping rule. Edits go straight into the passed SimSettings, and Fill rebuilds both Job.Make
 * estimates after each change. When Run or the quick look is pressed, SimLocal and StudyLocal
 * validate the inputs, write the settings and set the static Sweep or Param. The chosen estimate
 * is returned, or null on cancel. Static fields expose the controls to tests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>
/// Step 5: the run dialog. The simulation uses the part as it is now.
/// </summary>
public static class RunDialog
{
    /// <summary>
    /// Every named parameter (Manage > Parameters, e.g. "D"): Name, Unit, ValueInModelUnits, Expression.
    /// Inventor's own numbered rows d1, d2, ... are left out unless they are user parameters; text and yes/no parameters too. At most 40.
    /// </summary>
    public static List<(string Name, string Unit, double V, string Expression)> Params(Inventor.PartDocument doc)
    {
        // Returned empty, never null, when there is no document; the dialog enables the
        // parameter-study option only when this list has entries.
        var outp = new List<(string, string, double, string)>();
        if (doc == null) return outp;
        try
        {
            // A failure reading the collection drops to the catch below, which logs it and returns
            // whatever was gathered so far.
            foreach (Inventor.Parameter p in doc.ComponentDefinition.Parameters)
            {
                // Everything the user named; Inventor's own rows d1, d2, ... are left out.
                bool usr = p is Inventor.UserParameter;
                // Only "d" followed by nothing but digits counts as Inventor's numbering: "d1" is
                // skipped unless it is a user parameter, while "D" or "d1x" is kept.
                bool auto = System.Text.RegularExpressions.Regex.IsMatch(p.Name, @"^d\d+$");
                if (!usr && auto) continue;
                string u;
                // A parameter whose units can't be read is skipped rather than ending the whole
                // list.
                try { u = Convert.ToString(p.Units); } catch { continue; }
                if (string.IsNullOrEmpty(u) || u == "Text" || u == "Boolean") continue;
                string txt;
                // The value is written out in the parameter's own unit, so the number kept later
                // is in that unit: a value shown as "25.4 mm" yields 25.4.
                try { txt = doc.UnitsOfMeasure.GetStringFromValue(p.ModelValue, u); }
                catch { continue; }
                // Commas become points before matching so a decimal comma from the unit formatting
                // still parses; only the first number in the text is taken, with an optional
                // fraction and exponent.
                var m = System.Text.RegularExpressions.Regex.Match(txt.Replace(",", "."), @"-?[0-9]+(\.[0-9]+)?([eE][-+]?[0-9]+)?");
                if (!m.Success) continue;
                // "ul" is stored as an empty unit, which the dialog uses to print the value
                // without a unit and to skip the length check.
                outp.Add((p.Name, u == "ul" ? "" : u,
                    double.Parse(m.Value, CultureInfo.InvariantCulture), p.Expression));
                // The cap is tested after adding, so the list holds at most 40 entries.
                if (outp.Count >= 40) break;
            }
        }
        catch (Exception ex) { Log.Write("parameters: " + ex.Message); }
        return outp;
    }

    /// <summary>
    /// Handles to the main controls and the form, assigned once the dialog is built so tests can
    /// drive it; every call to Show replaces them.
    /// </summary>
    public static (Button Button, RadioButton Steady, RadioButton Transient, CheckBox Stop, ComboBox Minutes, Form Form) Test;

    // Test-only: run something once the dialog is on screen.
    public static Action OnShown;
    /// <summary>
    /// Cleared at the start of each Show and set only by the study check when a sweep is chosen;
    /// after the dialog closes it holds the sorted fractions, e.g. 0.5, 1.0, 1.5.
    /// </summary>
    public static double[] Sweep;                 // fractions of the set inflow, when "a sweep of the flow" is picked

    /// <summary>
    /// The parameter study built by the study check when the user runs it; one run per entry of
    /// Values.
    /// </summary>
    public sealed class ParamPlan
    {
        public string Name, Unit;      // the dimension to vary ("D") and its unit ("mm") so the values can be written in that unit
        public double[] Values;        // in model units
        public string Original;        // the expression it carried
        public string Aim;             // the result to compare, e.g. "dp:min"; empty for none
        /// <summary>
        /// The wording shown for Aim in the dialog's list, e.g. "the lowest pressure drop".
        /// </summary>
        public string AimLabel;
    }
    /// <summary>
    /// Like Sweep, cleared when the dialog opens and set only when a parameter study passes its
    /// checks; one check never sets both.
    /// </summary>
    public static ParamPlan Param;    // chosen study: one dimension, several values, one run each

    /// <summary>
    /// Test handles for the study controls, assigned as each control is created below.
    /// </summary>
    public static RadioButton TestParam;
    public static ComboBox TestParBox;
    public static ComboBox TestAimBox;
    public static TextBox TestValBox;
    public static RadioButton TestSweep;
    public static Button TestQuick;

    // One window: what the run takes, then the settings. Returns the estimate of the chosen run, or null when cancelled.
    public static Job.Estimate Show(Study st, SimSettings sim, string level, IList<string> suggestedSteps, IList<string> warnings = null, long meshCells = 0)
    {
        var f = Ui.NewForm("5 Run");
        Card.Style(f);
        var g = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill,
                                       BackColor = Card.Bg };
        // Both estimates are made now for the first layout and made again by Fill whenever a
        // setting changes; the quick look always uses the Draft level.
        Job.Estimate full = Job.Make(st, sim, level, false), quick = Job.Make(st, sim, "Draft", true);
        // True when the set-up can run but deserves a look: a step still only suggested, or any
        // warning. It picks the amber note and the "Run anyway" label.
        bool reading = suggestedSteps.Count > 0 || (warnings != null && warnings.Count > 0);
        string part = "the part", sub = "";
        try
        {
            Inventor.PartDocument act = Ui.ActivePart;
            // An unsaved part has no file name, so its display name is used; otherwise the file
            // name without folder or extension. Any failure here keeps "the part" and no study
            // name.
            if (act != null) { part = string.IsNullOrEmpty(act.FullFileName) ? act.DisplayName
                : System.IO.Path.GetFileNameWithoutExtension(act.FullFileName); sub = Studies.Active(act).Name + " · "; }
        }
        catch { }
        g.Controls.Add(Card.Header("5 Run · " + part, sub + FlowSettings.Label(st.Type).ToLowerInvariant()));
        g.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(Ui.Px(760), 0),
            Padding = new Padding(Ui.Px(8), Ui.Px(5), Ui.Px(8), Ui.Px(5)),
            Margin = new Padding(0, 0, 0, Ui.Px(4)),
            BackColor = reading ? System.Drawing.Color.FromArgb(255, 244, 214) : System.Drawing.Color.FromArgb(232, 245, 233),
            ForeColor = reading ? System.Drawing.Color.FromArgb(122, 69, 0) : System.Drawing.Color.FromArgb(27, 94, 32),
            Text = reading ? "Unusual but allowed: you can run anyway (see below)."
                : "Ready to run: every step is set and checked."
        });
        // The licence line, shown only when the licence needs attention.
        try
        {
            // Licence.Now is called for its state; the token it gives out is not used here.
            Licence.State ls = Licence.Now(out Licence.Token lk);
            string lt = null;
            // With no licence at all the link offers the trial; in any other state that needs
            // attention it shows the licence's own line. When nothing needs attention no link is
            // added.
            if (Licence.NeedsAttention())
                lt = ls == Licence.State.None ?
                    "No licence on this PC: start the free trial or subscribe ›" : Licence.Line() + " ›";
            if (lt != null)
            {
                // UseMnemonic is off so an ampersand in the licence line shows as written.
                var llk = new LinkLabel
                {
                    AutoSize = true,
                    UseMnemonic = false,
                    MaximumSize = new System.Drawing.Size(Ui.Px(760), 0),
                    Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(4)),
                    Text = lt,
                    LinkColor = Licence.NeedsAttention()
                        ? Card.Fair : System.Drawing.Color.FromArgb(30, 96, 176)
                };
                llk.LinkClicked += (_, __) => Licence.Show();
                g.Controls.Add(llk);
            }
        }
        catch { }
        // Lists by name the steps that were filled in automatically; the run is still allowed.
        if (suggestedSteps.Count > 0)
            g.Controls.Add(new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(Ui.Px(760), 0), ForeColor = Card.Fair, Margin = new Padding(0, Ui.Px(4), 0, 0),
                Text = "Still only suggested (filled in for you, not yet checked by you): " + string.Join(", ", suggestedSteps)
                     + ". You can run anyway; opening and confirming them first is recommended." });
        if (warnings != null && warnings.Count > 0)
            g.Controls.Add(new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(Ui.Px(760), 0), ForeColor = Card.Fair, Margin = new Padding(0, Ui.Px(4), 0, 0),
                Text = string.Join("\n", warnings) });

        // What the run takes: one meaning per line, in one column.
        g.Controls.Add(Card.Caption("What the run takes"));
        var table = new Card.Table(140, 78, 300);
        // Mesh and solver rows are filled right away; the two time rows are filled by Fill.
        Card.Row rM     = table.Add("Mesh", "");
        Card.Row rTime  = table.Add("Run time", "");
        Card.Row rQuick = table.Add("Quick look", "");
        Card.Row rSolv  = table.Add("Solver", "");
        g.Controls.Add(table);

        // An existing mesh shows its exact cell count; otherwise the estimate's target, or its
        // cell count when the target is 0, in thousands: a target of 480000 gives "~480 k cells".
        string meshTxt = meshCells > 0 ? Fmt.F(meshCells, "N0") + " cells" : "~" + Fmt.F(System.Math.Round((full.Target > 0 ? full.Target : full.Cells) / 1000.0), "N0") + " k cells";
        // Levels of at most 150000 target cells are marked Coarse and advised against for reported
        // numbers.
        bool coarse = Job.TargetCells(level) <= 150000;
        rM.Set(meshTxt, coarse ? "Coarse" : "Good", coarse ? Card.Fair : Card.Good,
            Job.LevelText(level) + (meshCells > 0 ? ", made already" : ", meshed first") + (coarse ? " · use Standard for numbers you report" : ""));
        // Declared early because Fill can run before these are created, when the sweep is
        // preselected below; Fill checks them for null.
        Button runBtn = null;
        string runBase = null;
        Label longNote = null;

        // Seconds for the flow to pass once through the part; 0 for external flow, which turns off
        // the long-run suggestion in Fill.
        double passS = st.Type == FlowType.Internal ? Job.FlowPassS(st) : 0;
        // A placeholder until CaseCount is assigned below, so any earlier call counts one case.
        Func<int> caseCount = () => 1;

        // Grey caption for the left column of the settings grid.
        static Label SL(string text) => new Label { Text = text, AutoSize = true, ForeColor = Card.Grey,
                                                    Margin = new Padding(0, Ui.Px(6), Ui.Px(8), Ui.Px(4)) };

        // Where it runs: this PC, or a remote solver.
        string remote = Job.RemoteSolver();
        // A null remote solver means the run stays on this PC.
        bool local = remote == null;
        int logic = Cpu.Info().Item1;
        // The cores shown are capped by the saved setting, the logical cores and 12: with 16
        // logical cores and a setting of 32, 12 are shown and 4 left.
        int shown = System.Math.Min(System.Math.Min(UserSettings.Load().Cores, logic), 12);
        rSolv.Set(local ? "this PC" : remote, null, null, local ? $"{shown} of {logic} cores · {logic - shown} left for your other work · {Fmt.Mem(full.MemGB)} of {Fmt.F(Cpu.RamGB, "0")} GB" : "this PC stays free");

        // Every decision the run needs: what to run, steady or over time, and when it stops.
        g.Controls.Add(Card.Caption("Settings"));
        // Two columns: a fixed caption column of 140 scaled pixels and an auto-sized column for
        // the controls.
        var left = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill,
                                          Margin = new Padding(0) };

        left.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Ui.Px(140)));
        left.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // What to run: one case, or a run per value, all on the geometry that is set; the solver, flow and stop rule below apply to each.
        Sweep = null;                                  // fractions of the set inflow, when "a sweep of the flow" is picked
        // Both are cleared on each opening; only a Run or quick look that passes its checks sets
        // one of them.
        Param = null;
        // A study with no inlets can't sweep either.
        bool internalOk = st.Type == FlowType.Internal && st.Inlets.Any()
            && st.Inlets.All(p => !p.TotalPa.HasValue && p.FanCurve == null);   // a sweep scales velocities or flow rates: not a fixed pressure or a fan

        var what = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(2)) };
        // The three choices share one container, so WinForms keeps exactly one of them checked.
        var oneOnly = new RadioButton { Text = "One case (the set-up as it is)", AutoSize = true, Checked = true };
        var swp = new RadioButton { Text = "A sweep of the flow: Δp against the flow rate", AutoSize = true, Enabled = internalOk };
        TestSweep = swp;
        var swRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(Ui.Px(18), 0, 0, 0) };
        var swBox = new TextBox { Width = Ui.Px(130), Text = "50, 100, 150" };
        var swNote = new Label { AutoSize = true, ForeColor = Card.Grey, Padding = new Padding(4, 4, 0, 0),
                                 MaximumSize = new System.Drawing.Size(Ui.Px(420), 0), Text = "% of the set inflow" };
        swRow.Controls.Add(swBox); swRow.Controls.Add(swNote); swRow.Controls.Add(Info.Mark("sweep"));

        // A parameter study: any parameter named in Manage > Parameters (for example D).
        Inventor.PartDocument stDoc = Ui.ActivePart;
        // Read once when the dialog opens; a parameter named in Inventor afterwards appears only
        // the next time.
        var pars = Params(stDoc);
        var prm = new RadioButton { Text = "A parameter study: vary a dimension of the part", AutoSize = true, Enabled = pars.Count > 0 };
        TestParam = prm;
        var pTab = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Margin = new Padding(Ui.Px(18), 0, 0, 0) };
        var pPick = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        var parBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(190) };
        // Items are added in the order of pars, so this box's selected index indexes pars
        // directly.
        foreach (var p in pars) parBox.Items.Add(p.Unit.Length > 0 ? $"{p.Name} = {Fmt.Sig4(p.V)} {p.Unit}" : $"{p.Name} = {Fmt.Sig4(p.V)}");
        var valBox = new TextBox { Width = Ui.Px(130) };
        var pNote = new Label { AutoSize = true, ForeColor = Card.Grey, Padding = new Padding(4, 4, 0, 0), MaximumSize = new System.Drawing.Size(Ui.Px(300), 0) };
        pPick.Controls.Add(parBox); pPick.Controls.Add(valBox); pPick.Controls.Add(pNote); pPick.Controls.Add(Info.Mark("paramStudy"));

        var pPar = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, Ui.Px(2), 0, 0) };
        var aimBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(330) };
        // Each aim pairs a code, stored in ParamPlan.Aim, with the wording shown; the box is
        // filled in the same order, so its index picks the pair.
        var aims = new List<(string, string)>();
        if (st.Type == FlowType.Internal)
            aims.Add(("dp:min", "the lowest pressure drop"));
        else
            aims.Add(("drag:min", "the lowest drag"));
        if (st.Flow?.HeatOn == true) aims.Add(("tmax:min", "the lowest hottest temperature"));
        // Measures that can't be read leave just the built-in aims.
        try
        {
            if (stDoc != null)
                foreach (var mm in PostWindow.StudyMeasures(Studies.StudyFolder(stDoc)))
                {
                    // A measure of any kind other than "body" gets a most-flow and a least-flow
                    // aim; a body gets a least-force aim, e.g. a body named "Fin" gives
                    // "m:Fin:force:min".
                    if (mm.Kind != "body") { aims.Add(("m:" + mm.Name + ":flow:max", "the most flow through \"" + mm.Name + "\"")); aims.Add(("m:" + mm.Name + ":flow:min", "the least flow through \"" + mm.Name + "\"")); }
                    else aims.Add(("m:" + mm.Name + ":force:min", "the least force on \"" + mm.Name + "\""));
                }
        }
        catch { }
        // The empty code comes last and means compare without a best.
        aims.Add(("", "none: just the results side by side"));
        foreach (var a in aims) aimBox.Items.Add(a.Item2);
        aimBox.SelectedIndex = 0;
        pPar.Controls.Add(new Label { Text = "Best =", AutoSize = true, ForeColor = Card.Grey, Padding = new Padding(0, 4, 4, 0) });
        pPar.Controls.Add(aimBox);
        pTab.Controls.Add(pPick); pTab.Controls.Add(pPar);
        TestParBox = parBox; TestValBox = valBox; TestAimBox = aimBox;
        // Choosing a dimension replaces the typed values with a suggestion around its current
        // value.
        parBox.SelectedIndexChanged += (s, e) => FillVal();
        // Selecting the first entry fires FillVal; valBox's refresh handler is attached only
        // further down, so this does not re-estimate.
        if (pars.Count > 0) parBox.SelectedIndex = 0;

        what.Controls.Add(oneOnly); what.Controls.Add(swp); what.Controls.Add(swRow); what.Controls.Add(prm); what.Controls.Add(pTab);
        if (pars.Count == 0)
            what.Controls.Add(new Label { AutoSize = true, ForeColor = Card.Grey, MaximumSize = new System.Drawing.Size(Ui.Px(560), 0), Margin = new Padding(Ui.Px(18), 0, 0, 0),
                Text = "To vary a dimension, give it a name in Inventor (Manage › Parameters, e.g. D): it is listed here." });
        // The study controls are hidden and disabled unless the parameter option is chosen.
        void SetPrm() { pTab.Enabled = pTab.Visible = prm.Checked; }
        SetPrm();
        prm.CheckedChanged += (s, e) => { SetPrm(); Refresh(); };
        if (!internalOk)
            what.Controls.Add(new Label { AutoSize = true, ForeColor = Card.Grey, MaximumSize = new System.Drawing.Size(Ui.Px(560), 0),
                Text = st.Type == FlowType.Internal
                    ? "A sweep scales the inlets' velocities or flow rates: not for inlets set by a pressure or a fan."
                    : "A sweep is for flow inside a part." });
        void SetSwp() { swRow.Enabled = swRow.Visible = swp.Checked; }
        swp.CheckedChanged += (s, e) => { SetSwp(); Refresh(); };
        SetSwp();

        // How many simulations: the sweep percentages, or the parameter values (never both at once).
        int CaseCount()
        {
            // A list that doesn't parse still counts as one case, so the estimate stays shown
            // while the user types.
            if (swp.Checked) return SweepValues()?.Length ?? 1;
            return prm.Checked ? (ParsSelected()?.Length ?? 1) : 1;
        }
        // From here on, Fill counts cases from the current choice.
        caseCount = CaseCount;

        void Refresh() { Fill(); }
        // Typing in either list box re-estimates at once, so the time row and the button follow
        // the number of cases.
        swBox.TextChanged += (s, e) => Fill();
        valBox.TextChanged += (s, e) => Fill();
        // A study set up as a sweep opens with the sweep chosen.
        try
        {
            var sdoc = Ui.ActivePart;
            // Checking the sweep fires its handler, which calls Fill before longNote and the run
            // button exist.
            if (internalOk && sdoc != null && Studies.Active(sdoc).Question == "sweep") swp.Checked = true;
        }
        catch { }

        left.Controls.Add(SL("What to run"));        left.Controls.Add(what);

        var where = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(2)) };
        var wPc = new RadioButton { Text = "This PC", AutoSize = true, Checked = true };
        where.Controls.Add(wPc);
        var flowRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(2)) };
        var steady = new RadioButton { Text = "Steady", AutoSize = true, Checked = !sim.Transient };
        var trans = new RadioButton { Text = "Transient (changes in time)", AutoSize = true, Checked = sim.Transient };
        var why = new LinkLabel { Text = "Which one do I need?", AutoSize = true, Padding = new Padding(Ui.Px(8), 4, 0, 0) };
        double pass = st.Type == FlowType.Internal ? Job.FlowPassS(st) : 0;
        // For internal flow, a stored end time that is unset, under 4 passes or over 200 passes is
        // replaced by the suggested one: with 0.5 s per pass, 1 s (2 passes) is replaced.
        if (pass > 0 && (sim.EndTime <= 0 || sim.EndTime > 200 * pass || sim.EndTime < 4 * pass))
            sim.EndTime = Job.SuggestedEndS(st);
        why.LinkClicked += (s, e) => System.Windows.Forms.MessageBox.Show(f,
            "Steady (most studies): the flow settles to one state, and you get one drag, one pressure drop, one flow split. "
            + "If the flow does not settle, Calsavel notices during the run and tells you.\n\nTransient: the flow itself keeps changing: vortices shedding behind a blunt part "
            + "(a pole, a cylinder, a cable), a jet that flaps or pulses, or when you need peak or fluctuating loads or a shedding frequency. "
            + "It simulates a stretch of real time in small time steps and takes several times longer; the result is a mean plus the swing.",
            "Steady or transient?");
        flowRow.Controls.AddRange(new Control[] { steady, trans });
        left.Controls.Add(Info.Labelled(SL("Flow"), "steady"));
        left.Controls.Add(flowRow);
        var tRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(2)) };
        var lenBox = new TextBox { Width = Ui.Px(70) };
        var lenErr = new Label { AutoSize = true, ForeColor = Ui.Amber, Padding = new Padding(4, 4, 0, 0) };
        var lenPost = new Label { AutoSize = true, ForeColor = Card.Grey, Padding = new Padding(4, 4, 0, 0), MaximumSize = new System.Drawing.Size(Ui.Px(560), 0) };
        tRow.Controls.AddRange(new Control[] { lenBox, lenPost, lenErr });
        var lenPre = SL(""); left.Controls.Add(lenPre); left.Controls.Add(tRow);
        var stopRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(2)) };
        // The stop rule starts ticked only when a positive tolerance is stored.
        var stopOn = new CheckBox { Text = "", AutoSize = true, Checked = sim.StopTol > 0, Padding = new Padding(0, 3, 0, 0) };
        var stopLvl = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(120) };
        stopLvl.Items.AddRange(new object[] { "Quick ±2 %", "Normal ±1 %", "Strict ±0.5 %" });
        // Tolerances matched by index to the three list entries.
        var tols = new[] { 0.02, 0.01, 0.005 };
        // A stored tolerance of 0.015 or more picks Quick, one above 0 and under 0.0075 picks
        // Strict, anything else, 0 included, picks Normal: 0.01 gives Normal.
        stopLvl.SelectedIndex = sim.StopTol >= 0.015 ? 0 : ((sim.StopTol > 0 && sim.StopTol < 0.0075) ? 2 : 1);
        stopLvl.Enabled = stopOn.Checked;
        stopOn.CheckedChanged += (s, e) => stopLvl.Enabled = stopOn.Checked;
        Label stopHelp = Info.Mark("stop");
        stopHelp.Margin = new Padding(Ui.Px(4), Ui.Px(4), 0, 0);
        stopRow.Controls.AddRange(new Control[] { stopOn, stopLvl, stopHelp });
        var stopL = SL("Stop when converged");
        left.Controls.Add(stopL); left.Controls.Add(stopRow);

        g.Controls.Add(left);

        // Created only here, after the early Fill, which is why Fill tests it for null.
        longNote = new Label
        {
            AutoSize = true,
            ForeColor = Ui.Amber,
            MaximumSize = new System.Drawing.Size(Ui.Px(760), 0),
            Visible = false,
            Margin = new Padding(0, Ui.Px(4), 0, 0)
        };
        g.Controls.Add(longNote);
        // Relabels the length row for the chosen mode and reloads the box from sim, which also
        // clears any error shown.
        void UpdFlow()
        {
            bool t = trans.Checked;
            lenPre.Text = t ? "Simulated time" : "Iterations at most";
            // The pass count is rounded and at least 1: an end time of 10 s with 0.5 s per pass
            // reads "~20 times".
            lenPost.Text = t ? (pass > 0 ? "s of real time: the flow passes through the part ~"
                + Fmt.F(System.Math.Max(1, System.Math.Round(sim.EndTime / pass)), "0")
                + " times; the second half is averaged" : "s of real time (small time steps, set by the solver)")
                : "it usually stops earlier, when converged";
            // Setting the text fires the box's handler once it is attached; in steady mode that
            // handler returns at once.
            lenBox.Text = t ? Ui.S(sim.EndTime) : sim.Iterations.ToString(CultureInfo.InvariantCulture);
            stopRow.Visible = stopL.Visible = !t;           // a stopping rule is for steady runs; a transient stops by time
            lenErr.Text = ""; lenBox.BackColor = System.Drawing.SystemColors.Window;
        }
        UpdFlow();
        lenBox.TextChanged += (s, e) =>
        {
            // In steady mode nothing is stored while typing; the iteration count is written only
            // by SimLocal when a run starts.
            if (!trans.Checked) return;
            // An unparsable or non-positive time is ignored here and left to SimLocal to report.
            if (!Ui.Num(lenBox, out double v) || v <= 0) return;
            sim.EndTime = v;
            lenPost.Text = pass > 0 ? "s of real time: the flow passes through the part ~"
                + Fmt.F(System.Math.Max(1, System.Math.Round(v / pass)), "0") + " times; the second half is averaged"
                : "s of real time";
            Fill();
        };
        // Each handler acts only for the button being checked, since unchecking the other raises
        // its own event.
        steady.CheckedChanged += (s, e) => { if (!steady.Checked) return; sim.Transient = false; UpdFlow(); Fill(); };
        trans.CheckedChanged += (s, e) => { if (!trans.Checked) return; sim.Transient = true; UpdFlow(); Fill(); };
        g.Controls.Add(new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(Ui.Px(760), 0), ForeColor = Card.Grey, Margin = new Padding(0, Ui.Px(10), 0, 0),
            Text = "The run uses the part as it is now. If you change the part while it runs, the results still belong to this version." });
        // Returns true only when the box holds a value we can keep.
        bool SimLocal()
        {
            // The assignments inside the conditions store the typed value into sim only when it is
            // valid: a transient needs a time above 0, a steady run a whole number of at least 10.
            bool ok = sim.Transient
                ? (Ui.Num(lenBox, out double n) && n > 0 && (sim.EndTime = n) > 0)
                : (int.TryParse(lenBox.Text, out int it) && it >= 10 && (sim.Iterations = it) >= 10);
            lenErr.Text = ok ? "" : (sim.Transient ? "Type a time above 0 s." : "Type a whole number of at least 10.");
            lenBox.BackColor = ok ? System.Drawing.SystemColors.Window : System.Drawing.Color.FromArgb(255, 241, 214);
            // The tolerance is written whether or not the length was valid; Max turns a missing
            // selection into the first tolerance.
            sim.StopTol = stopOn.Checked ? tols[System.Math.Max(0, stopLvl.SelectedIndex)] : 0;
            return ok;
        }

        // Checks the study row (the chosen dimension and its values, and the result to compare). Sets Param; true when it can run.
        bool StudyLocal()
        {
            // Cleared first so a failed check never leaves an earlier plan behind.
            Param = null;
            if (prm.Checked)
            {
                Sweep = null;
                double[] inVals = ParsSelected();
                // ParsSelected gives null for fewer than 2 or more than 8 entries or any entry
                // that isn't a number.
                if (inVals == null || parBox.SelectedIndex < 0)
                {
                    pNote.ForeColor = Ui.Amber; pNote.Text = "Type 2 to 8 values, e.g. 80, 100, 120 (with a space after each comma).";
                    return false;
                }
                var par = pars[parBox.SelectedIndex];
                // Max turns an unselected aim box into the first aim.
                var aim = aims[System.Math.Max(0, aimBox.SelectedIndex)];
                // A length must stay above 0.
                if (Array.IndexOf(new[] { "mm", "cm", "m", "in", "ft", "mil", "um", "µm" }, par.Unit) >= 0)
                {
                    // Only the listed length units are checked; other units and unitless
                    // parameters accept any number, 0 and negatives included.
                    if (inVals.Any(v => v <= 0))
                    { pNote.ForeColor = Ui.Amber; pNote.Text = par.Name + " is a length: every value must be above 0."; return false; }
                }
                Param = new ParamPlan { Name = par.Name, Unit = par.Unit,
                    Original = par.Expression, Values = inVals, Aim = aim.Item1, AimLabel = aim.Item2 };
                return true;
            }
            // With neither study nor sweep chosen, nothing is kept from another choice.
            if (!swp.Checked) { Sweep = null; return true; }
            Sweep = SweepValues();
            if (Sweep == null) { swNote.ForeColor = Ui.Amber; swNote.Text = "Type 2 to 8 percentages of the set inflow, e.g. 50, 100, 150."; return false; }
            return true;
        }

        // Set only by Quick or Go; any other way of closing returns null.
        var result = (Job.Estimate)null;

        var quickBtn = Card.Secondary("Run quick look");
        TestQuick = quickBtn;
        void Quick()
        {
            // SimLocal runs first; when it fails the study row isn't checked and keeps its last
            // note.
            if (!SimLocal() || !StudyLocal()) return;
            // The quick look keeps the chosen study or sweep but uses the Draft level.
            result = Job.Make(st, sim, "Draft", true);
            f.DialogResult = DialogResult.OK; f.Close();
        }
        void Go()
        {
            if (!SimLocal() || !StudyLocal()) return;
            result = Job.Make(st, sim, level, false);
            f.DialogResult = DialogResult.OK; f.Close();
        }
        bool wasCoarse = Job.TargetCells(level) <= 150000;
        // The base label is "Run anyway" when something needs a look, "Run to convergence" on a
        // coarse level, else "Run". runBase keeps it so Fill can add the case count and time.
        runBtn = Card.Primary(reading ? "Run anyway" : (wasCoarse ? "Run to convergence" : "Run"));
        runBase = runBtn.Text;
        // First fill of the time rows and the button text with the starting settings.
        Fill();

        void Fill()
        {
            // Both estimates are rebuilt from sim as it now is.
            full = Job.Make(st, sim, level, false);
            quick = Job.Make(st, sim, "Draft", true);
            int cases = System.Math.Max(1, caseCount());
            // The likely time is shown only for steady runs whose likely time is positive and at
            // most 85 % of the full time: 30 of 40 minutes qualifies (the limit is 34), 36 does
            // not.
            bool showLikely = !full.Transient && full.LikelyMinutes > 0 && full.LikelyMinutes <= 0.85 * full.Minutes;
            // Run time and button scale with the number of cases run one after another; the quick
            // look row does not.
            rTime.Set(showLikely ? "likely " + Fmt.About(cases * full.LikelyMinutes) : Fmt.About(cases * full.Minutes), null, null,
                (cases > 1 ? $"{cases} cases, one after the other · " : "")
                + (showLikely ? "at most " + Fmt.About(cases * full.Minutes) + " · stops when converged"
                : (full.Transient ? Fmt.F(full.Iterations, "N0") + " time steps" : Fmt.F(full.Iterations, "N0") + " iterations")));
            // For a transient, the quick look covers a tenth of the end time, e.g. 0.2 s for an
            // end time of 2 s.
            rQuick.Set(Fmt.About(quick.Minutes), null, null, sim.Transient ? "Draft mesh, a tenth of the time (" + Ui.S(0.1 * sim.EndTime) + " s): checks the set-up"
                                                        : "Draft mesh, few iterations: checks the set-up before a long run");
            if (runBtn != null) runBtn.Text = (cases > 1 ? $"Run {cases} cases" : runBase) + " · " + (showLikely ? Fmt.About(cases * full.LikelyMinutes) : Fmt.About(cases * full.Minutes));
            if (longNote != null)
            {
                // The suggestion appears only for internal transient runs estimated at over an
                // hour.
                longNote.Visible = sim.Transient && full.Minutes > 60 && passS > 0;
                if (longNote.Visible)
                {
                // An estimate for a shorter run of about 5 passages.
                var probe = new SimSettings { Transient = true, EndTime = 5 * passS,
                                              Iterations = sim.Iterations, Turbulence = sim.Turbulence };
                // The probe copies only time, iterations and turbulence from sim; every other
                // setting keeps the default of a new SimSettings.
                var pe = Job.Make(st, probe, level, false);
                // Five passes are rounded to two significant digits: with 0.473 s per pass, 2.365
                // s becomes 2.4 s.
                longNote.Text = "A long run. Try "
                    + Ui.S(double.Parse((5 * passS).ToString("G2", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture))
                    + " s first (≈ 5 passages, " + Fmt.About(pe.Minutes) + ") to see whether the flow swings.";
                }
            }
        }

        var cancel = Card.Secondary("Cancel");
        // Cancel closes the form with Cancel, so Show returns null.
        cancel.DialogResult = DialogResult.Cancel;
        quickBtn.Click += (s, e) => Quick();
        runBtn.Click += (s, e) => Go();
        // Enter starts the quick look, not the full run; Escape cancels.
        f.AcceptButton = quickBtn; f.CancelButton = cancel;

        var bar = Card.Buttons(new[] { cancel }, new[] { quickBtn, runBtn });
        g.Controls.Add(bar);
        f.Controls.Add(g);
        Test = (runBtn, steady, trans, stopOn, stopLvl, f);
        // After the form appears it is fitted and kept on screen, then OnShown is taken and
        // cleared before it runs, so a test hook fires once.
        f.Shown += (s, e) => { Ui.FitTall(f, g, bar); Ui.KeepOnScreen(f); var k = OnShown; OnShown = null; k?.Invoke(); };

        // The sweep percentages as fractions of the set inflow: 2 to 8 values, each above 0 and at most 1000 %.
        double[] SweepValues()
        {
            // Commas, semicolons and spaces all separate entries, and a percent sign is stripped
            // before parsing.
            var v = swBox.Text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => double.TryParse(x.Replace("%", ""), NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : double.NaN).ToList();
            // The count and range are checked first, then duplicates are merged, values sorted and
            // turned into fractions: "150, 50, 100" gives 0.5, 1.0, 1.5.
            if (v.Count < 2 || v.Count > 8 || v.Any(x => double.IsNaN(x) || x <= 0 || x > 1000)) return null;
            return v.Distinct().OrderBy(x => x).Select(x => x / 100).ToArray();
        }

        // The values typed for the chosen dimension: 2 to 8 numbers, distinct and in order.
        double[] ParsSelected()
        {
            // A comma followed by whitespace separates entries, while a comma with no space is a
            // decimal comma: "80, 100, 120" gives three values, "12,5; 15" gives 12.5 and 15.
            return Regex.Replace(valBox.Text, @",\s+", " ").Split(new[] { ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => double.TryParse(x.Replace(',', '.'), NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : double.NaN).ToArray() is var arr && arr.Length >= 2 && arr.Length <= 8 && !arr.Any(double.IsNaN)
                ? arr.Distinct().OrderBy(x => x).ToArray() : null;
        }

        // A suggestion around the current value, so typing the list never starts from empty.
        void FillVal()
        {
            // With no dimension chosen the box is left as typed.
            if (parBox.SelectedIndex < 0) return;
            var v = pars[parBox.SelectedIndex];
            // The suggestion is 80, 100 and 120 % of the current value, each rounded to three
            // significant digits: 25 gives "20, 25, 30".
            valBox.Text = string.Join(", ", new[] { 0.8, 1.0, 1.2 }.Select(k => Fmt.Sig4(double.Parse((v.V * k).ToString("G3", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture))));
            pNote.ForeColor = Card.Grey;
            pNote.Text = (v.Unit.Length > 0 ? v.Unit + ", " : "") + "2 to 8 values: one run each";
        }

        // Modal over Ui.Owner; the result is null unless Run or the quick look passed its checks.
        return f.ShowDialog(Ui.Owner) == DialogResult.OK ? result : null;
    }
}
