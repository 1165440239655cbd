/*
 * Turns the user's measurements into text and handles the case table of the results window.
 * Measurement definitions live in MStore.Items, and their JSON results sit in `measured`, keyed by
 * each definition's Id. CutDef builds a cut definition from an Inventor object. FillMeasures
 * rebuilds the list from both stores and then calls MeasureDetail, which shows DetailText for one
 * selection or DiffText for two. Val, Vec and VecPm read the result JSON, and Pm, PQ and
 * Units.US(doc) choose the units shown. MeasureTest drives the same steps from a text command: add
 * to the store, SaveMeasures, FillMeasures, then Measure on the definitions that have no result
 * yet.
 */
using System.Globalization;
using System.Text.Json;
using Inventor;

namespace Calsavel;

public sealed partial class PostWindow : Form
{
    // A name not yet in use: the name itself, else the name with " 2", " 3" … after it
    string UniqueName(string n)
    {
        // The comparison is ordinal and case-sensitive, so "cut" and "Cut" count as different
        // names.
        if (!MStore.Items.Any(x => x.Name == n)) return n;
        // The loop has no upper bound and stops at the first free suffix. For example, with "Cut"
        // and "Cut 2" taken, it returns "Cut 3".
        for (int i = 2; ; i++) if (!MStore.Items.Any(x => x.Name == n + " " + i)) return n + " " + i;
    }

    // Ends the pick of a cut: the button's text back, the Inventor events stopped; `msg`, if
    // given, becomes the note
    void StopMeasurePick(string? msg)
    {
        mPicking = false;
        mCut.Text = "＋ Across a passage…";
        // Any exception from Stop is swallowed, so the fields below are still cleared and the pick
        // counts as ended either way.
        try { mIe?.Stop(); } catch { }
        mIe = null; mSel = null;
        if (msg is not null) measureNote.Text = msg;
    }

    // A cut from a picked object: a work plane, a pipe's round face (the plane across the pipe,
    // square to its axis, through the face's centre) or a flat face
    static MeasureDef? CutDef(object? o)
    {
        static double[]? Unit(double[] q) => Geometry.Unit(q);
        if (o is WorkPlane wp)
        {
            // Inventor's points are in cm, and each coordinate is divided by 100, so P0 is stored
            // in metres. The normal is made unit length.
            Plane p = wp.Plane;
            return new MeasureDef { Kind = "cut", Pick = "all",
                P0 = [p.RootPoint.X / 100.0, p.RootPoint.Y / 100.0, p.RootPoint.Z / 100.0],
                N = Unit([p.Normal.X, p.Normal.Y, p.Normal.Z]),
                Name = "In " + wp.Name };
        }
        // For a round face, the cut plane's normal is the cylinder's axis, and the plane passes
        // through the point on the axis level with the face's centre.
        if (o is Face f && f.SurfaceType == SurfaceTypeEnum.kCylinderSurface)
        {
            var cyl = (Cylinder)f.Geometry;
            double[] p0 = [cyl.BasePoint.X, cyl.BasePoint.Y, cyl.BasePoint.Z];
            double[]? n = Unit([cyl.AxisVector.X, cyl.AxisVector.Y, cyl.AxisVector.Z]);
            // The centre is compared with p0 after p0's cm-to-m scaling, so it is used as being in
            // the same unit.
            double[] c = Geometry.Center(f);
            // A null here means Geometry.Unit gave no direction for the axis, and the face then
            // yields no cut.
            if (n is null) return null;
            p0 = [p0[0] / 100.0, p0[1] / 100.0, p0[2] / 100.0];
            // t is the projection of (centre − base point) onto the unit axis, and foot is the
            // axis point nearest the centre. For example, p0 (0,0,0), n (0,0,1) and c (0.01,0,0.3)
            // give t = 0.3 and foot (0,0,0.3).
            double t = ((c[0] - p0[0]) * n[0] + (c[1] - p0[1]) * n[1] + (c[2] - p0[2]) * n[2]);
            double[] foot = [p0[0] + t * n[0], p0[1] + t * n[1], p0[2] + t * n[2]];
            // A radius of 1.27 cm gives 2 × 1.27 × 10 = 25.4 mm.
            double dia = 2 * cyl.Radius * 10;  // mm (Inventor's length unit is cm)
            return new MeasureDef { Kind = "cut", Pick = "nearest", P0 = foot, N = n,
                Name = "Across the Ø" + Fmt.Sig4(dia) + " mm pipe" };
        }
        // A flat face uses its own centre and normal directly, with no scaling applied here.
        if (o is Face f2 && f2.SurfaceType == SurfaceTypeEnum.kPlaneSurface)
            return new MeasureDef { Kind = "cut", Pick = "nearest", P0 = Geometry.Center(f2), N = Geometry.Normal(f2),
                Name = "In the plane of the face" };
        return null;
    }

    // ---- one measurement's result: "values" → key → { "v": number or array, "pm": its ± } ----
    static bool Val(JsonElement it, string key, out double v, out double pm)
    {
        // On any failure, both outs stay NaN.
        v = pm = double.NaN;
        if (!it.TryGetProperty("values", out var vals) || !vals.TryGetProperty(key, out var e)) return false;
        // A vector value ("v" is an array) makes this return false. Vec reads those values
        // instead.
        if (e.GetProperty("v").ValueKind != JsonValueKind.Number) return false;
        v = e.GetProperty("v").GetDouble();
        // A missing or non-numeric "pm" becomes 0, which Pm and the callers treat as "show no ±".
        pm = e.TryGetProperty("pm", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetDouble() : 0;
        return true;
    }
    static double[]? Vec(JsonElement it, string key)
    {
        // Returns null unless "v" is a JSON array, such as the three force components.
        if (!it.TryGetProperty("values", out var vals) || !vals.TryGetProperty(key, out var e)
            || e.GetProperty("v").ValueKind != JsonValueKind.Array) return null;
        return e.GetProperty("v").EnumerateArray().Select(x => x.GetDouble()).ToArray();
    }
    static double[]? VecPm(JsonElement it, string key)
    {
        // The ± of a vector is an array with one entry per component. Null means there is none.
        if (!it.TryGetProperty("values", out var vals) || !vals.TryGetProperty(key, out var e)
            || !e.TryGetProperty("pm", out var p) || p.ValueKind != JsonValueKind.Array) return null;
        return p.EnumerateArray().Select(x => x.GetDouble()).ToArray();
    }
    // A value in the shown units, with its ± scaled to the same unit (a temperature step has no offset)
    string Pm(Q q, double v, double pm, bool abs = false)
    {
        bool us = Units.US(doc);
        // With abs set, the sign is dropped, as for the mean velocity, whose sign only reflects
        // direction.
        string s = Units.Show(q, abs ? Math.Abs(v) : v, us);
        // A ± of 0 or NaN adds nothing to the text.
        if (pm > 0 && !double.IsNaN(pm))
        {
            // A temperature ± is a step, so the US scale is 1.8 °F per K. Other quantities take
            // the slope Out(1) − Out(0), which leaves out any offset in the conversion.
            double scale = q == Q.Temperature ? (us ? 1.8 : 1) : Math.Abs(Units.Out(q, 1, us) - Units.Out(q, 0, us));
            s += " ±" + Fmt.SigN(pm * scale, 2);
        }
        return s;
    }
    // Pressures are wind pressures when the run has an object in the flow
    Q PQ => runPatches is null || !runPatches.Any(p => p.Item1 == "object") ? Q.Pressure : Q.WindPressure;

    // ---- measurement (the Measurements card): the list, its rows sized to at most eight ----
    void FillMeasures()
    {
        measureList.BeginUpdate();
        measureList.Items.Clear();
        foreach (MeasureDef d in MStore.Items)
        {
            var it = new ListViewItem(d.Name) { Tag = d };
            // Only results whose "ok" is JSON true fill the value columns. Any other stored result
            // counts as failed below.
            if (measured.TryGetValue(d.Id, out var res) && res.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            {
                // The flow is shown without its sign. DetailText adds the direction note instead.
                it.SubItems.Add(Val(res, "flow_m3_s", out double flow, out _) ? FlowText(Math.Abs(flow), Units.US(doc)) : "");
                it.SubItems.Add(Val(res, "pt_flow_Pa", out double pt, out _) ? Units.Show(PQ, pt, Units.US(doc)) : "");
                // The third column shows the force if there is one, otherwise the flow-averaged
                // temperature, otherwise the average wall temperature.
                it.SubItems.Add(Val(res, "force_mag_N", out double force, out _) ? Units.Show(Q.Force, force, Units.US(doc))
                    : Val(res, "T_flow_C", out double temp, out _) || Val(res, "T_wall_avg_C", out temp, out _) ? Units.Show(Q.Temperature, temp, Units.US(doc)) : "");
            }
            else if (measured.TryGetValue(d.Id, out var failed))
            {
                it.SubItems.Add("not measured");
                it.ForeColor = Ui.Amber;
                // The tooltip belongs to the whole list, so with several failures the error shown
                // is the last failed row's.
                tip.SetToolTip(measureList, failed.TryGetProperty("error", out var err) ? err.GetString() : null);
            }
            else
            {
                // A definition with no result shows "measuring…" only while mBusy is set.
                it.SubItems.Add(mBusy ? "measuring…" : "—");
                it.ForeColor = Card.Grey;
            }
            measureList.Items.Add(it);
        }
        measureList.EndUpdate();
        measureList.Visible = MStore.Items.Count > 0;
        // Without rows, fallbacks of 20 px per row and 26 px for the header are used.
        int rowH = measureList.Items.Count > 0 ? measureList.GetItemRect(0).Height : Ui.Px(20);
        int top = measureList.Items.Count > 0 ? measureList.GetItemRect(0).Top : Ui.Px(26);
        // Between one and eight rows are visible, with scrolling past that. For example, top 26,
        // rowH 20 and 12 items give 26 + 8 × 20 + 6 = 192.
        measureList.Height = top + Math.Min(8, Math.Max(1, MStore.Items.Count)) * rowH + Ui.Px(6);
        mRename.Visible = mRemove.Visible = MStore.Items.Count > 0;
        // The hint is written only into an empty note, so a message already there, such as one
        // passed to StopMeasurePick, stays.
        if (MStore.Items.Count == 0 && !mBusy && string.IsNullOrEmpty(measureNote.Text))
            measureNote.Text = "Flows through a branch, the pressure between two places, the force on a body: add a measurement. It is kept with the study: every run of it is measured the same way.";
        // Rebuilding the items can change the selection, so the detail text is refreshed last.
        MeasureDetail();
    }
    // One selected: all its values; two: the difference between them
    void MeasureDetail()
    {
        List<MeasureDef> sel = SelectedDefs();
        if (sel.Count == 0)
        {
            measureDetail.Text = MStore.Items.Count > 0 ? "Select a measurement for all its values; select two for the difference between them." : "";
            measureDetail.ForeColor = Card.Grey;
            return;
        }
        measureDetail.ForeColor = Card.Ink;
        if (sel.Count == 1) { measureDetail.Text = DetailText(sel[0]); return; }
        // With three or more selected, only the first two from SelectedDefs are compared.
        measureDetail.Text = DiffText(sel[0], sel[1]);
    }
    public string DetailText(MeasureDef d)
    {
        if (!measured.TryGetValue(d.Id, out var res)) return d.Name + ": not measured yet.";
        if (!res.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
            return d.Name + ": " + (res.TryGetProperty("error", out var err) ? err.GetString() : "not measured");
        bool us = Units.US(doc);
        string VecText(double[] x, Q q) => "(" + string.Join(", ", x.Select(c => Units.Show(q, c, us))) + ")";
        // Converts N·m to lbf·ft using 0.737562149 lbf·ft per N·m.
        string MomentText(double x) => Fmt.Sig4(us ? x * 0.737562149 : x);
        var lines = new List<string> { d.Name + (d.Kind == "cut" ? d.Pick == "all" ? " (the whole plane through the fluid)" : " (the cut's piece around the picked place)" : "") };
        if (Val(res, "area_m2", out double area, out _))
            lines.Add("Area " + Fmt.Sig4(area * (us ? 1550.0031 : 10000)) + " " + (us ? "in²" : "cm²"));
        if (Val(res, "flow_m3_s", out double flow, out double flowPm))
        {
            // The flow's ± is scaled by 1000 (m³/s to L/s) or by 2118.88 (m³/s to ft³/min). A
            // negative flow is labelled as going into the fluid.
            lines.Add("Flow " + FlowText(Math.Abs(flow), us)
                + (flowPm > 0 ? " ±" + (us ? Fmt.SigN(flowPm * 2118.88, 2) : Fmt.SigN(flowPm * 1000, 2)) : "")
                + (flow < 0 ? " (into the fluid)" : "")
                + (Val(res, "mass_kg_s", out double mass, out _) ? " · " + Fmt.Sig4(Math.Abs(mass)) + " kg/s" : ""));
            if (Val(res, "speed_avg_m_s", out double speed, out double speedPm))
                lines.Add("Mean velocity " + Pm(Q.Speed, speed, speedPm, true) + " · highest "
                    + (Val(res, "speed_max_m_s", out double speedMax, out _) ? Units.Show(Q.Speed, speedMax, us) : ""));
        }
        if (Val(res, "pt_flow_Pa", out double pt, out double ptPm))
            lines.Add("Total pressure (flow-averaged) " + Pm(PQ, pt, ptPm));
        if (Val(res, "p_flow_Pa", out double ps, out double psPm))
            lines.Add("Static pressure (flow-averaged) " + Pm(PQ, ps, psPm)
                + (Val(res, "p_area_Pa", out double psArea, out _) ? " · area-averaged " + Units.Show(PQ, psArea, us) : ""));
        if (Val(res, "T_flow_C", out double temp, out double tempPm))
            lines.Add("Temperature (flow-averaged, the mixed-cup) " + Pm(Q.Temperature, temp, tempPm)
                + (Val(res, "T_area_C", out double tempArea, out _) ? " · area-averaged " + Units.Show(Q.Temperature, tempArea, us) : ""));
        double[]? force = Vec(res, "force_N");
        if (force is not null)
        {
            double[]? forcePm = VecPm(res, "force_N");
            // The magnitude is √(Fx²+Fy²+Fz²), and its ± is the root-sum-square of the component
            // ±. For example, force (3,4,0) with ± (0.3,0.4,0) gives 5 ±0.5.
            lines.Add($"Force on it {VecText(force, Q.Force)} = {Pm(Q.Force, Math.Sqrt(force.Sum(x => x * x)), forcePm is not null ? Math.Sqrt(forcePm.Sum(x => x * x)) : 0)} along x, y, z");
            double[]? byPressure = Vec(res, "force_pressure_N");
            double[]? byFriction = Vec(res, "force_friction_N");
            if (byPressure is not null && byFriction is not null)
                lines.Add("  of it pressure " + VecText(byPressure, Q.Force) + ", friction " + VecText(byFriction, Q.Force));
            double[]? moment = Vec(res, "moment_Nm");
            if (moment is not null)
                lines.Add("Moment about the part's centre (" + string.Join(", ", moment.Select(MomentText)) + ") " + (us ? "lbf·ft" : "N·m"));
            // The note is read only when the result has a force vector.
            if (res.TryGetProperty("note", out var note)) lines.Add(note.GetString()!);
        }
        if (Val(res, "heat_W", out double heat, out double heatPm))
            lines.Add("Heat into the fluid " + Fmt.Sig4(heat) + " W" + (heatPm > 0 ? " ±" + Fmt.SigN(heatPm, 2) : ""));
        // The line appears only when both h and its reference temperature are present.
        if (Val(res, "h_W_m2K", out double h, out _) && Val(res, "T_ref_C", out double tRef, out _))
            lines.Add($"Heat transfer coefficient h = {Fmt.Sig4(h)} W/m²·K (its heat ÷ its area × (mean surface temperature − the incoming {Units.Show(Q.Temperature, tRef, us)}))");
        if (Val(res, "T_wall_max_C", out double wallMax, out _))
            lines.Add("Surface temperature: hottest " + Units.Show(Q.Temperature, wallMax, us)
                + (Val(res, "T_wall_avg_C", out double wallAvg, out _) ? ", average " + Units.Show(Q.Temperature, wallAvg, us) : ""));
        lines.Add("± = how much the value moves between the solver's cell values and the same field smoothed over the cell corners: the mesh's resolution there.");
        return string.Join("\n", lines);
    }
    public string DiffText(MeasureDef a, MeasureDef b)
    {
        // Both definitions need a stored result, but it is not checked here that either result is
        // "ok". Each line below simply needs its values.
        if (!measured.TryGetValue(a.Id, out var ra) || !measured.TryGetValue(b.Id, out var rb)) return "Both must be measured first.";
        bool us = Units.US(doc);
        var lines = new List<string> { $"From \"{a.Name}\" to \"{b.Name}\":" };
        // The two ± values are added, not combined as a root-sum-square. K divides the loss by
        // ½ρv² of the first, with ρ = |ṁ / Q|. For example, a loss of 60 Pa, 1.2 kg/s, 1 m³/s and
        // 10 m/s give ρ = 1.2 and K = 60 / 60 = 1.
        if (Val(ra, "pt_flow_Pa", out double pt1, out double pt1Pm) && Val(rb, "pt_flow_Pa", out double pt2, out double pt2Pm))
            lines.Add("Total pressure lost " + Pm(PQ, pt1 - pt2, pt1Pm + pt2Pm)
                + (Val(ra, "speed_avg_m_s", out double speed1, out _) && Math.Abs(speed1) > 1e-9
                    && Val(ra, "mass_kg_s", out double mass1, out _) && Val(ra, "flow_m3_s", out double vol1, out _) && Math.Abs(vol1) > 0
                    ? " (K = " + Fmt.SigN((pt1 - pt2) / (0.5 * Math.Abs(mass1 / vol1) * speed1 * speed1), 3) + " of the first's dynamic pressure)" : ""));
        if (Val(ra, "p_flow_Pa", out double ps1, out double ps1Pm) && Val(rb, "p_flow_Pa", out double ps2, out double ps2Pm))
            lines.Add("Static pressure difference " + Pm(PQ, ps1 - ps2, ps1Pm + ps2Pm));
        // For example, flows of 0.2 and 0.05 m³/s read "25 %". A zero first flow skips the line.
        if (Val(ra, "flow_m3_s", out double flow1, out _) && Val(rb, "flow_m3_s", out double flow2, out _) && Math.Abs(flow1) > 0)
            lines.Add("Flow: the second carries " + Fmt.SigN(100 * Math.Abs(flow2) / Math.Abs(flow1), 3) + " % of the first's");
        if (Val(ra, "T_flow_C", out double t1, out double t1Pm) && Val(rb, "T_flow_C", out double t2, out double t2Pm))
        {
            double rise = t2 - t1;
            // A temperature difference converts with 1.8 only, with no offset, so it reads in K or
            // °F.
            lines.Add($"Temperature rise {Fmt.SigN(us ? rise * 1.8 : rise, 3)} {(us ? "°F" : "K")} ±{Fmt.SigN((t1Pm + t2Pm) * (us ? 1.8 : 1), 2)}");
            // Uses the second place's mass flow and runCp. For example, 0.5 kg/s × 1005 × 10 K
            // gives 5025 W. A NaN or non-positive cp skips the line.
            if (!double.IsNaN(runCp) && runCp > 0 && Val(rb, "mass_kg_s", out double mass2, out _))
                lines.Add("Heat the stream picked up between them ṁ·cp·ΔT = " + Fmt.Sig4(Math.Abs(mass2) * runCp * rise) + " W");
        }
        return string.Join("\n", lines);
    }

    // Test hook: drives the measurements of the open window from a one-line command
    public static string MeasureTest(string action)
    {
        PostWindow? w = current;
        // The command works only on the current window, and only while it is open with a run
        // loaded.
        if (w is null || w.IsDisposed || w.run is null) return "no window";
        // A null action becomes "", which falls through to the default status dump.
        string[] a = (action ?? "").Split(' ');
        switch (a[0])
        {
            case "patch":
            case "body":
                // The words after the command are patch names. A "body" also gets BodyCentre as
                // its Cofr.
                w.MStore.Items.Add(new MeasureDef
                {
                    Id = "m" + Guid.NewGuid().ToString("N")[..8], Kind = a[0], Patches = a.Skip(1).ToList(),
                    Name = (a[0] == "body" ? "Force on " : "Through ") + string.Join("+", a.Skip(1)),
                    Cofr = a[0] == "body" ? w.BodyCentre() : null
                });
                w.SaveMeasures(); w.FillMeasures();
                // Only definitions with no stored result are passed to Measure, so earlier results
                // are kept.
                w.Measure(w.MStore.Items.Where(d => !w.measured.ContainsKey(d.Id)).ToList(), false, null);
                return "asked";
            case "cut":
                // The numbers are px py pz nx ny nz, parsed with the invariant culture so "." is
                // the decimal point. An optional eighth word sets Pick.
                double[] c = a.Skip(1).Take(6).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                w.MStore.Items.Add(new MeasureDef
                {
                    Id = "m" + Guid.NewGuid().ToString("N")[..8], Kind = "cut", P0 = c.Take(3).ToArray(), N = c.Skip(3).Take(3).ToArray(),
                    Pick = a.Length > 7 ? a[7] : "nearest",
                    Name = "Cut at " + string.Join(" ", c.Take(3).Select(x => x.ToString(CultureInfo.InvariantCulture)))
                });
                w.SaveMeasures(); w.FillMeasures();
                w.Measure(w.MStore.Items.Where(d => !w.measured.ContainsKey(d.Id)).ToList(), false, null);
                return "asked";
            case "list":
                if (w.runPatches is not null) return string.Join("; ", w.runPatches.Select(p => $"{p.Item1}={p.Item2}/{p.Item3}"));
                return "no list";
            case "asklist":
                w.Measure(new List<MeasureDef>(), false, null);
                return "asked";
            case "clear":
                // Clears both the definitions and their results, then saves and redraws.
                w.MStore.Items.Clear(); w.measured.Clear();
                w.SaveMeasures(); w.FillMeasures();
                return "cleared";
            case "select":
                w.measureList.SelectedItems.Clear();
                // The words are zero-based row indices into the list.
                foreach (string k in a.Skip(1)) w.measureList.Items[int.Parse(k)].Selected = true;
                w.MeasureDetail();
                return w.measureDetail.Text;
            case "pickdef":
                // Uses the first object in Inventor's current selection, and prints P0 to four
                // decimals and N to three.
                object? o = w.doc.SelectSet.Cast<object>().FirstOrDefault();
                MeasureDef? def = o is null ? null : CutDef(o);
                if (def is not null)
                    return $"{def.Name} p0 {string.Join(",", def.P0.Select(x => x.ToString("0.####", CultureInfo.InvariantCulture)))} n {string.Join(",", def.N.Select(x => x.ToString("0.###", CultureInfo.InvariantCulture)))} {def.Pick}";
                return "no cut";
            default:
                // Prints the busy flag, the note and each row's cells joined by " | ".
                return $"busy {w.mBusy} · note: {w.measureNote.Text}\n"
                    + string.Join("\n", w.measureList.Items.Cast<ListViewItem>()
                        .Select(i => string.Join(" | ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))));
        }
    }

    // ---- the parameters table: one row per case; a double-click shows that case ----
    void BuildParam(TableLayoutPanel r1)
    {
        r1.Controls.Add(paramHead); r1.Controls.Add(paramList); r1.Controls.Add(paramNote);
        paramList.DoubleClick += (_, _) => Guard(() =>
        {
            // Each row's Tag holds the case's job-folder name.
            var job = paramList.SelectedItems.Cast<ListViewItem>().FirstOrDefault()?.Tag as string;
            if (job is null) return;
            // Matches on the folder's last path part, ignoring case. A null JobFolder compares as
            // "".
            int at = runs.FindIndex(r => string.Equals(System.IO.Path.GetFileName(r.JobFolder ?? ""), job, StringComparison.OrdinalIgnoreCase));
            // The index found in runs is used as the picker's index, so the picker is taken to
            // list the runs in the same order.
            if (at >= 0) { picker.SelectedIndex = at; return; }
            paramNote.Text = "That case has no results here yet.";
        });
        tip.SetToolTip(paramList, "Double-click a case to show it (its 3D view, its numbers).");
    }
    // Sizes the table, its heading and its note to the column's width; the columns share it evenly
    void FitParam(int w)
    {
        // Never narrower than Ui.Px(200).
        int cs = Math.Max(Ui.Px(200), w - Ui.Px(4));
        // The maximum sizes are reassigned only when the width has changed.
        if (paramNote.MaximumSize.Width != cs)
        {
            paramNote.MaximumSize = new(cs, 0); paramHead.MaximumSize = new(cs, 0);
        }
        if (paramList.Width != cs && paramList.Columns.Count > 0)
        {
            paramList.Width = cs;
            // Room is left for a vertical scrollbar, and integer division drops any remainder. For
            // example, if Ui.Px(6) is 6, then cs 400, a 17 px scrollbar and 3 columns give 377 / 3
            // = 125 px each.
            int cw = cs - SystemInformation.VerticalScrollBarWidth - Ui.Px(6), n = paramList.Columns.Count;
            foreach (ColumnHeader c in paramList.Columns) c.Width = cw / n;
        }
    }
}
