/*
 * Shows one finished run in the results window. It reads the run's summary.json, builds the grid
 * of result tiles for drag and lift, pressure drop, flow coefficients, outlet temperatures, fans,
 * porous regions and heat, and then sets the verdict banner with a grade and colours that later
 * checks can only make worse. After that it reloads the 3-D view and the quality page, and
 * restores the brief and ticked presets of any pending request. The method sets the fields us,
 * prec, hasPrec and meshU before the tile code reads them, and resets the viewer fields before
 * Fill3d builds a new view.
 */
using System.Diagnostics; using System.IO.Compression; using System.Text.Json; using System.Text.RegularExpressions;
namespace Calsavel;

public sealed partial class PostWindow : Form
{
    /// <summary>
    /// Runs top to bottom in a fixed order: tiles first, then EqualTiles, then the verdict text and
    /// grade, then the one-line verdict taken from that text, and last the views and outputs.
    /// </summary>
    void Show(RunInfo r)
    {
        // All four are reset before summary.json is read, so a failed read below leaves nothing
        // from the old run in these fields.
        run = r; previousId = null; previousBrief = null; viewJson = null;  // a new run: the decided-on improvement belongs to the previous run
        JsonElement j;
        // Clone is needed because the JsonDocument is disposed at the end of the using statement,
        // and j must outlive it. Any failure, such as a missing file or bad JSON, shows the
        // message and returns before any tile is touched.
        try { using var d = JsonDocument.Parse(File.ReadAllText(Path.Combine(ResDir, "summary.json"))); j = d.RootElement.Clone(); }
        catch { head.Text = "The results of this run could not be read."; return; }
        // The unsteady-flow video only means something for a run in flow-time mode.
        var hasTransient = j.TryGetProperty("transient", out var tr) && tr.ValueKind == JsonValueKind.Object;
        // The chip is found by its caption. When hidden it is also unticked, so a hidden chip
        // can't stay selected. notes is searched as raw JSON text, so the phrase is found anywhere
        // inside it.
        foreach (var c in chipButtons) if (c.Text == "Flow in time video") { c.Visible = hasTransient; if (!hasTransient) c.Checked = false; tip.SetToolTip(c, hasTransient ? "The flow on the plane along the part at each saved time, with the time and the passes in the corner." + (j.TryGetProperty("notes", out var tn) && tn.ToString().Contains("hardly changes in time") ? " This flow is steady in time: the frames will look alike." : "") : ""); }

        // With no headline in the summary, the generic "Result" is shown.
        head.Text = j.TryGetProperty("headline", out var hl) ? hl.GetString() : "Result";
        head.Text = UsHeadline(head.Text);
        // Splits the headline after the pressure-drop part. Example: "Valve · Pressure drop 12 Pa
        // · Flow 3 l/s" gives head "Valve · Pressure drop 12 Pa" and headSub "Flow 3 l/s"; the +3
        // skips the " · " separator.
        var dp = head.Text.IndexOf("Pressure drop"); var sep = dp >= 0 ? head.Text.IndexOf(" · ", dp) : -1;
        headSub.Visible = sep > 0; headSub.MaximumSize = head.MaximumSize;
        if (sep > 0) { headSub.Text = head.Text.Substring(sep + 3); head.Text = head.Text.Substring(0, sep); }
        // The warning shows only when the current document's hash differs from the hash stored
        // with the run.
        changed.Visible = Steps.Hash(doc) != r.GeometryHash;
        // designCopy is null unless design.ipt really exists in the job folder; a null JobFolder
        // makes this a relative path.
        designCopy = new[] { Path.Combine(r.JobFolder ?? "", "design.ipt") }.FirstOrDefault(File.Exists);
        openDesign.Visible = changed.Visible && designCopy != null;
        // EarlierPart chooses between the two messages: one for a changed part, and one for a
        // changed set-up on the same part.
        changed.Text = Steps.EarlierPart(doc, r) ? "This run is on an earlier version of the part (before your last change): its results show that version. Run again to update; to keep both variants, Copy study first." : "The set-up has changed since this run: these are the previous set-up's results.";

        tiles.Controls.Clear(); resTab = null;   // empty until the first Settle below fills the grid: no bare gap in between
        // conv is false when the summary has no convergence object; every later read of cv is
        // guarded by it. The unit system is read once here and used for all tiles.
        var conv = j.TryGetProperty("convergence", out var cv); us = Units.US(doc);
        var grade = conv && cv.TryGetProperty("grade", out var cg) ? cg.GetString() : null;
        // The range form applies only to an unconverged run with a lower bound and a Cd goal. Then
        // drag and Cd are shown as lo – hi instead of a single number.
        var headlineScale = grade == "not" && conv && Num(cv, "lo") != null && cv.TryGetProperty("goal", out var cgGoal) && cgGoal.GetString() == "Cd";
        // prec is reset first because the short-circuit skips TryGetProperty when conv is false,
        // which would otherwise leave the previous run's element in the field.
        prec = default; hasPrec = conv && cv.TryGetProperty("precision", out prec) && prec.ValueKind == JsonValueKind.Object;
        var level = hasPrec && prec.TryGetProperty("level", out var pl) ? pl.GetString() : null;
        meshU = CompareWindow.VerifyFor(doc, r);

        // Only the first entry of forces is shown; the break at the end of the loop body stops
        // after it.
        if (j.TryGetProperty("forces", out var f))
            foreach (var fEl in f.EnumerateObject())
            {
                double dragN = Num(fEl.Value, "drag_N") ?? 0, cd = Num(fEl.Value, "Cd") ?? 0;
                // Drag is scaled by each Cd bound over the run's Cd. Example: drag 10 N, Cd 0.5,
                // lo 0.4, hi 0.6 gives 8 – 12 N. The cd == 0 test keeps the division from running.
                var dragV = !headlineScale || cd == 0 ? ForceText(dragN) : Fmt.Sig4(Units.Out(Q.Force, dragN * Num(cv, "lo")!.Value / cd, us)) + " – " + ForceText(dragN * Num(cv, "hi")!.Value / cd);
                // The SI subtitle in newtons exists only in US mode; in SI mode the main value is
                // already in N.
                var dragS = !us ? null : !headlineScale || cd == 0 ? Fmt.Sig4(dragN) + " N" : Fmt.Sig4(dragN * Num(cv, "lo")!.Value / cd) + " – " + Fmt.Sig4(dragN * Num(cv, "hi")!.Value / cd) + " N";
                Tile("Drag", dragV, dragS, Detail(ConvergenceText("Cd"), "drag_N"));
                Tile("Cd", headlineScale ? Fmt.Sig4(Num(cv, "lo")) + " – " + Fmt.Sig4(Num(cv, "hi")) : Fmt.Sig4(cd), null, Detail(ConvergenceText("Cd"), "Cd"));
                Tile("Lift", ForceText(Num(fEl.Value, "lift_N") ?? 0), us ? Fmt.Sig4(Num(fEl.Value, "lift_N") ?? 0) + " N" : null);
                break;
            }

        if (j.TryGetProperty("pressure_drop", out var pd))
        {
            var totalPa = Num(pd, "total_Pa") ?? 0;
            var flowM3 = Num(pd, "flow_m3_s") ?? 0;

            // With the startup and a time average: an unsteady run must say whether its number is a moment or an average.
            string? avgDetail = null;
            // Three cases for an unsteady run. Past the start-up with a 95 % error it gets ± and a
            // time average. Past the start-up without one it gets a plain time average. Still in
            // the start-up, it gets "rough". A steady run leaves avgDetail null.
            if (j.TryGetProperty("transient", out var td) && td.ValueKind == JsonValueKind.Object)
                if (!(td.TryGetProperty("in_startup", out var su) && su.ValueKind == JsonValueKind.True)
                    && Num(td, "dp_se95_Pa") is {} se95)
                    avgDetail = "± " + Units.Show(Q.Pressure, se95, us) + " (95 %), time average" +
                                (Num(td, "passes_averaged") is {} passes ? " of " + Fmt.F(passes, "0.0") + " passes" : "");
                else if (!(td.TryGetProperty("in_startup", out var su2) && su2.ValueKind == JsonValueKind.True))
                    avgDetail = "time average";
                else
                    avgDetail = "rough: stopped in the start-up";
            // A steady run falls back to the convergence text for Δp.
            var dpDetail = avgDetail ?? Detail(ConvergenceText("Δp"), "dp_total_Pa");
            // The number of significant digits follows the percentage PctOf finds in the detail
            // text, so a looser result shows fewer digits.
            int dpDigits = Fmt.DigitsFor(PctOf(dpDetail));
            Tile("Pressure drop", Fmt.SigN(Units.Out(Q.Pressure, totalPa, us), dpDigits) + " " + Units.Unit(Q.Pressure, us),
                us ? Fmt.SigN(totalPa, dpDigits) + " Pa" : null, dpDetail);

            // The rate measures of real pressure components (skipped when there's no flow to say it of).
            if (Num(pd, "kv_m3_h") is {} kv0 && kv0 > 0)
            {
                // In US mode Cv is the main value and Kv the subtitle; in SI mode they swap. With
                // no cv in the summary it is taken as Kv × 1.156. Example: Kv 10 gives Cv 11.6.
                var kvVal = us ? Fmt.SigN(Num(pd, "cv") ?? kv0 * 1.156, 3) : Fmt.SigN(kv0, 3) + " m³/h";
                var kvUnit = us ? "Kv " + Fmt.SigN(kv0, 3) + " m³/h" : "Cv " + Fmt.SigN(Num(pd, "cv") ?? kv0 * 1.156, 3);
                Tile(us ? "Cv (flow coefficient)" : "Kv (flow coefficient)", kvVal, kvUnit,
                    Detail(ConvergenceText("Δp"), "kv_m3_h"),
                    "the flow at 1 bar drop, from this run's flow and total-pressure drop", kind: "kv");
            }
            // The loss coefficient, with the velocity it's measured at — so two different runs say what each used.
            double kTotal = Num(pd, "K_total") ?? 0, rhoA = 0;
            // rhoA stays 0 on any failure, including a null JobFolder or no medium density; the
            // empty catch lets the tiles go on without a velocity.
            try { using var jd = JsonDocument.Parse(File.ReadAllText(Path.Combine(run.JobFolder!, "job.json"))); if (jd.RootElement.TryGetProperty("medium", out var fl) && fl.TryGetProperty("density_kg_m3", out var rv)) rhoA = rv.GetDouble(); }
            catch { }
            // If this run also swept the flow rate, its Δp–Q curve verdicts the lumped K — by name.
            if (j.TryGetProperty("sweep", out var sw) && sw.ValueKind == JsonValueKind.Object && Num(sw, "a_Pa_per_ls2") is {} sa)
            {
                // A missing field falls back to a default that makes the power law lose. For
                // example, powDev 99 is never below a real quadratic deviation.
                double fitDev = Num(sw, "fit_dev_pct") ?? 0;
                double expo = Num(sw, "exponent") ?? 2, powDev = Num(sw, "power_dev_pct") ?? 99, cPerLsN = Num(sw, "c_Pa_per_ls_n") ?? 0;
                // The power law is used only when Q² misses by more than 5 %, the power fit is
                // closer, and its coefficient is positive. Example: Q² within 8 % and power within
                // 2 % gives Δp = c·Q^n.
                bool usePower = fitDev > 5 && powDev < fitDev && cPerLsN > 0;
                string curve = usePower ? "Δp = " + Fmt.Sig4(cPerLsN) + "·Q^" + Fmt.F(expo, "0.00") : "Δp = " + Fmt.Sig4(sa) + "·Q²";
                // The detail gives the case count, the deviation of the curve shown, and, for a
                // power law, how far Q² would have been off.
                Tile("System curve", curve, null, "Pa with Q in l/s · " + sw.GetProperty("points").GetArrayLength() + " cases · fit within " + Fmt.F(usePower ? powDev : fitDev, "0.#") + " %" + (usePower ? " (Q² fits within " + Fmt.F(fitDev, "0") + " %)" : ""));
            }
            // Solves Δp = K·½ρv² for v. Example: Δp 200 Pa, ρ 1.2 kg/m³, K 2 gives v = √(400/2.4)
            // ≈ 12.9 m/s. Both K and ρ must be positive, or the generic text is used.
            var kFrom = kTotal > 0 && rhoA > 0 ? "at v = " + Units.Show(Q.Speed, Math.Sqrt(2 * totalPa / (rhoA * kTotal)), us) + ", the mean inlet velocity" : "at the mean inlet velocity";
            Tile("Loss coefficient K", Fmt.SigN(kTotal, dpDigits), null, Detail(ConvergenceText("Δp"), "K_total"), kFrom, kind: "K");

            // A mass balance is reported only when the precision object holds it as a number.
            double? massBal = hasPrec && prec.TryGetProperty("mass_balance_pct", out var mb) && mb.ValueKind == JsonValueKind.Number ? mb.GetDouble() : null;
            // The total-flow convergence text is preferred, with the "flow *" entry as fallback.
            var flowDetail = ConvergenceText("flow total") ?? ConvergenceText("flow *");
            int flDigits = Fmt.DigitsFor(PctOf(flowDetail));
            // The second text depends on the summary. A reversed flag names every opening, a mass
            // balance gives in = out, and otherwise the text says the total through the inlets.
            Tile("Flow rate",
                us ? Fmt.SigN(Units.Out(Q.FlowRate, flowM3, true), flDigits) + " " + Units.Unit(Q.FlowRate, true) : Fmt.SigN(flowM3 * 1000, flDigits) + " l/s",
                us ? Fmt.SigN(flowM3 * 1000, flDigits) + " l/s" : null, flowDetail,
                j.TryGetProperty("reversed", out var _rv0) ? "all that comes in, through any opening" : (massBal is { } mb1 ? "in = out within " + Fmt.F(mb1, "0.00") + " %" : "total through the inlets"));

            // The outlet bands: how much of the flow leaves through which opening, with what spread.
            if (hasPrec && prec.TryGetProperty("bands_pct", out var bands) && j.TryGetProperty("ports", out var portsEl) && portsEl.ValueKind == JsonValueKind.Array)
            {
                var totB = PctOf(flowDetail) ?? 0;
                // The Δp band is not an opening. Of the rest, the two with the largest spread get
                // tiles.
                foreach (var b in bands.EnumerateObject().Where(p => p.Name != "Δp").OrderByDescending(p => p.Value.GetDouble()).Take(2))
                {
                    // The band is matched to a port by name. With no match the default element
                    // fails the object test and the band is skipped, as is a port without a flow.
                    var port = portsEl.EnumerateArray().FirstOrDefault(p => p.GetProperty("name").GetString() == b.Name);
                    if (port.ValueKind != JsonValueKind.Object || Num(port, "flow_m3_s") is not double flo) continue;
                    // The label is cut before its first " (". A negative flow is shown as its size
                    // plus "backwards", and the tile is marked as a warning.
                    Tile("Flow through " + port.GetProperty("label").GetString()!.Split(" (")[0],
                        Fmt.SigN(Math.Abs(flo) * 1000, Fmt.DigitsFor(b.Value.GetDouble())) + " l/s" + (flo < 0 ? " backwards" : ""), null, "± " + Fmt.F(b.Value.GetDouble(), "0.#") + " %"
                        , "still moving: run longer for this opening's share", kind: "band", warn: flo < 0); // warn: names the backwards case seen just above
                }
            }
        }

        // These outlet tiles appear only when there is no heat object; with heat, the openings
        // section below reports outlet temperatures instead.
        if (j.TryGetProperty("temperature", out var temp) && temp.TryGetProperty("ports", out var temps))
        {
            if (!j.TryGetProperty("heat", out var heatEl) || heatEl.ValueKind != JsonValueKind.Object)
            {
                // Only ports normal to the flow count as outlets. At most four get tiles, and a
                // single outlet gets the plain label.
                var outletTemps = temps.EnumerateArray().Where(p => p.GetProperty("normal_to_flow").GetBoolean()).ToList();
                foreach (var p in outletTemps.Take(4))
                {
                    var T = p.GetProperty("T_c").GetDouble();
                    var label = outletTemps.Count <= 1 ? "Outlet temperature" : p.GetProperty("label").GetString()!.Split(" (")[0] + ": temperature";
                    Tile(label, Units.Show(Q.Temperature, T, us), us ? Fmt.Sig4(T) + " °C" : null, Detail(null, "T_" + p.GetProperty("name").GetString()) ?? "mixed (flow-weighted)");
                }
                // Outlets past the fourth are only counted, not shown.
                if (outletTemps.Count > 4) Tile("More outlets", (outletTemps.Count - 4) + " more in the report");
            }
        }

        // A fan: what it does against what's on it. "Backwards" is vital — the azimuth sign convention is otherwise silent.
        if (j.TryGetProperty("fans", out var fans) && fans.ValueKind == JsonValueKind.Array)
            foreach (var ff in fans.EnumerateArray())
            {
                // Each fan gets one tile, in one of three cases: driven backwards, blowing toward
                // the inlets, or at its operating point. The first two are warnings.
                var fanName = "Fan: " + ff.GetProperty("label").GetString()!.Split(" (")[0];
                var Qf = ff.GetProperty("flow_m3_s").GetDouble();
                if (ff.TryGetProperty("backwards", out var bw) && bw.ValueKind == JsonValueKind.True)
                    Tile(fanName, Fmt.SigN(-Qf * 1000, 3) + " l/s backwards", null,
                         null, "driven backwards: no operating point", "reverse", warn: true);
                else if (ff.TryGetProperty("toward_inlets", out var ti) && ti.ValueKind == JsonValueKind.True)
                    Tile(fanName, Fmt.SigN(Qf * 1000, 3) + " l/s", null, null,
                         "blows toward the inlets (against the flow), at " + Fmt.SigN(ff.GetProperty("rise_Pa").GetDouble(), 3) + " Pa", "fanDir", warn: true);
                else
                    Tile(fanName, Fmt.SigN(Qf * 1000, 3) + " l/s", null, null,
                         "at " + Fmt.SigN(ff.GetProperty("rise_Pa").GetDouble(), 3) + " Pa, its operating point", kind: "opPoint");
            }

        // A porous region: what's over it, and how many l/s flow through it.
        if (j.TryGetProperty("porous", out var poro) && poro.ValueKind == JsonValueKind.Array)
            foreach (var ppo in poro.EnumerateArray().Take(6))
            {
                // At most six porous regions are shown. In US mode Δp is divided by 249.0889 Pa
                // per inH₂O, with the value in Pa as subtitle.
                var dpo = ppo.GetProperty("dp_Pa").GetDouble(); var vo = ppo.GetProperty("v_m_s").GetDouble(); var Qo = ppo.GetProperty("flow_m3_s").GetDouble();
                Tile(ppo.GetProperty("label").GetString()! + ": across it",
                     us ? Fmt.SigN(dpo / 249.0889, 3) + " inH₂O" : Fmt.SigN(dpo, 3) + " Pa", us ? Fmt.SigN(dpo, 3) + " Pa" : null,
                     null, Fmt.SigN(Qo * 1000, 3) + " l/s through it at " + Fmt.SigN(vo, 3) + " m/s face velocity", kind: "porous");
            }

        // The temperatures: where it peaked, its margin against your stated limit, and every face's share.
        if (j.TryGetProperty("heat", out var heat) && heat.ValueKind == JsonValueKind.Object)
        {
            // Ambient defaults to 20 °C when the summary has none.
            var tAmb = Num(heat, "t_amb_c") ?? 20;
            // The hottest spot is a maximum, so only its heat-up carries an error bar; everything else is a mean.
            double? hotBand = null;
            // The band percentage applies to the heat-up above ambient, not to the absolute
            // temperature. Example: band 5 %, hottest 80 °C, ambient 20 °C gives ± 3 K.
            if (hasPrec && prec.TryGetProperty("bands_pct", out var hb) && hb.TryGetProperty("T hot", out var hot) && heat.TryGetProperty("hottest", out var h0) && Num(h0, "T_max_c") is {} hTmax)
                hotBand = hot.GetDouble() / 100.0 * Math.Abs(hTmax - tAmb);
            // The hottest spot: its value, and how close that is to the temperature you said matters.
            if (heat.TryGetProperty("hottest", out var hot2) && hot2.ValueKind == JsonValueKind.Object && Num(hot2, "T_max_c") is {} tmax)
            {
                // over is true only when a limit is given and the hottest temperature is above it.
                bool over = Num(heat, "limit_c") is {} limA && tmax > limA;
                Tile("Hottest: " + hot2.GetProperty("label").GetString(), TemperatureText(tmax), null, hotBand != null ? "± " + DeltaText(hotBand.Value, 2) : null, "its mean " + TemperatureText(Num(hot2, "T_avg_c") ?? tmax) + " · ambient " + TemperatureText(tAmb), "hottest", warn: over);
                // Over the limit the tile shows the excess; otherwise it shows the remaining
                // margin. Example: limit 85, hottest 80 gives 5 K.
                if (Num(heat, "limit_c") is {} lim)
                    Tile("Margin to your limit", over ? DeltaText(tmax - lim, 3) + " over" : DeltaText(lim - tmax, 3), null, null, "limit " + TemperatureText(lim), warn: over);
            }
            // Every face's own temperature (the Max row already states the worst one): its value and its share of the heating.
            if (heat.TryGetProperty("faces", out var faces) && faces.ValueKind == JsonValueKind.Array)
            {
                // Only faces flagged own count. Tiles appear only when there are at least two, at
                // most five, and the leading spaces indent them under the hottest tile.
                var own = faces.EnumerateArray().Where(p => p.TryGetProperty("own", out var o) && o.ValueKind == JsonValueKind.True).ToList();
                if (own.Count > 1)
                    foreach (var face in own.Take(5))
                    {
                        var label = "  " + face.GetProperty("label").GetString();
                        // A missing value shows a dash instead of dropping the tile.
                        var val = Num(face, "T_max_c") is {} tfh ? TemperatureText(tfh) : "–";
                        var heatBit = Num(face, "heat_W") is {} qW ? "gives " + Fmt.SigN(qW, 3) + " W" : "";
                        var meanBit = Num(face, "T_avg_c") is {} tavg ? " · mean " + TemperatureText(tavg) : "";
                        Tile(label, val, null, null, heatBit + meanBit + FilmText(face));
                    }
            }
            // Every solid's hottest point: each part fails at its own temperature, so each gets its own answer.
            if (heat.TryGetProperty("solids", out var solids) && solids.ValueKind == JsonValueKind.Array)
            {
                // At most eight solids are shown. Each part of the detail is added only when its
                // field exists.
                foreach (var sl in solids.EnumerateArray().Take(8))
                {
                    var slMat = sl.TryGetProperty("material", out var slm) && slm.ValueKind == JsonValueKind.String ? slm.GetString() : null;
                    var label = "  " + sl.GetProperty("label").GetString();
                    var val = Num(sl, "T_max_c") is { } tp ? TemperatureText(tp) : "–";
                    Tile(label, val, null, null,
                         (Num(sl, "T_avg_c") is { } ta ? "mean " + TemperatureText(ta) : "") +
                         (Num(sl, "T_surface_c") is { } ts ? " · surface " + TemperatureText(ts) : "") +
                         (Num(sl, "power_W") is { } pw && pw > 0 ? " · makes " + Fmt.SigN(pw, 3) + " W" : "") +
                         (Num(sl, "heat_W") is { } hw ? " · " + Fmt.SigN(hw, 3) + " W to the fluid" : "") + FilmText(sl) +
                         (Num(sl, "to_room_W") is { } rw2 ? " · " + Fmt.SigN(rw2 + (Num(sl, "sun_W") ?? 0), 3) + " W to the room" + (Num(sl, "sun_W") is { } swh && swh > 0 ? " (" + Fmt.SigN(swh, 3) + " W sun taken in)" : "") : "") +
                         (slMat != null ? " · " + slMat : ""),
                         "material");
                }
            }
            // Each outlet's own temperature — flow-weighted (mixed) — and how many l/s leave through it.
            if (heat.TryGetProperty("openings", out var oports) && oports.ValueKind == JsonValueKind.Array)
            {
                // Results.IsOpen picks the openings; at most four get tiles, and a single one gets
                // the plain label.
                var open = oports.EnumerateArray().Where(Results.IsOpen).ToList();
                foreach (var op in open.Take(4))
                {
                    var olabel = op.TryGetProperty("label", out var olv) && olv.ValueKind == JsonValueKind.String ? olv.GetString()! : "Outlet";
                    var mixLo = Num(op, "T_lo_c"); var mixHi = Num(op, "T_hi_c");
                    // The low-to-high spread is shown only when both ends exist; otherwise the
                    // text says flow-weighted.
                    var mixTxt = mixLo is { } mlo && mixHi is { } mhi ? TemperatureText(mlo) + " to " + TemperatureText(mhi) + " across it" : "flow-weighted";
                    var mixDeg = Num(op, "mixing") is { } mx ? " · mixing " + Fmt.F(mx, "0.00") + " (1 = even)" : "";
                    // The inlet temperature falls back to ambient when the summary doesn't give
                    // it.
                    var mixFin = mixTxt + mixDeg + " · comes in at " + TemperatureText(Num(heat, "T_in_c") ?? tAmb);
                    Tile(open.Count > 1 ? olabel + ": leaves at" : "The fluid leaves at", TemperatureText(Num(op, "T_c")!.Value), null, null, mixFin, "outletMix");
                }

                // Shown only with gravity on and a positive outflow in kg/s, converted to g/s.
                if (heat.TryGetProperty("gravity", out var gr) && gr.ValueKind == JsonValueKind.True)
                    if (Num(heat, "flow_out_kg_s") is double gmOut && gmOut > 0)
                        Tile("Flow out", Fmt.SigN(gmOut * 1000, 3) + " g/s", null, null, "with gravity on: includes what the warm fluid rising draws through", "natConv");
            }
            // Skipped when the heat input is missing or practically zero.
            if (Num(heat, "heat_in_W") is { } hi && Math.Abs(hi) > 1e-9)
            {
                // With radiation on, the detail also gives the radiated share.
                var nodiff = heat.TryGetProperty("radiation", out var rd) && rd.ValueKind == JsonValueKind.True;
                Tile("Heat in", Fmt.SigN(hi, 3) + " W",
                    null, null,
                    Fmt.SigN(Num(heat, "carried_out_W") ?? 0, 3) + " W carried out with the flow" + (nodiff ? " · " + Fmt.SigN(Num(heat, "radiated_out_W") ?? 0, 3) + " W radiated out" : ""),
                    "heatBalance");
                // The answer the balance figures support when the run is in steady flow: a number in W is
                // not an answer until you know whether it has stopped growing — this is how you know.
                if (Num(heat, "balance_pct") is { } hbal)
                    Tile("Heat balance", hbal < 0.1 ? "in = out" : "within " + Fmt.F(hbal, "0.#") + " %",
                         null, null, hbal <= 5 ? "the heat has found its way out" : "not settled yet: let it run longer",
                         "heatBalance", warn: hbal > 5);
            }
        }

        // Called once all tiles exist, so the sizing sees the full set.
        EqualTiles();
        // A failure is logged and doesn't stop the verdict and views below.
        try { ParamForRun(); } catch (Exception ex) { Log.Write("parameter study: " + ex); }

        ShowPath(ResDir);

        // The verdict starts from the convergence text and is then only prefixed or extended.
        verdict.Text = conv && cv.TryGetProperty("text", out var vt) ? vt.GetString() : "No convergence check for this run (made with an older version).";
        if (j.TryGetProperty("transient", out var td2) && td2.ValueKind == JsonValueKind.Object && j.TryGetProperty("notes", out var notes) && notes.ValueKind == JsonValueKind.Array)
        {
            // The first note containing "≈" says where a flow-time result holds. It is put in
            // front unless the verdict already starts with it.
            var whereTrust = notes.EnumerateArray().Select(n => n.GetString()!).FirstOrDefault(n => n.Contains("≈"));
            if (whereTrust != null && !verdict.Text.StartsWith(whereTrust)) verdict.Text = whereTrust + " " + verdict.Text;  // flow-time result: say where its current is trustworthy
        }
        // The mesh check's text is appended once, and only when this run has mesh results.
        if (meshU != null) { var vTxt = CompareWindow.LastVerifyText; if (vTxt != null && !verdict.Text.Contains(vTxt)) verdict.Text = verdict.Text + " " + vTxt; }   // this mesh's own independence check
        // Grade, shading and left-edge colour come from one place. The mesh spread can only make it worse.
        string? g = level ?? (grade == "converged" ? "good" : grade == "nearly" ? "trends" : grade == "not" ? "not" : null);
        // Acts only when some positive mesh spread is above 1 % and the verdict doesn't already
        // speak of mesh independence.
        if (meshU != null && meshU.Values.Where(v => v > 0).ToList() is { Count: > 0 } movesR && movesR.Max() > 1 && !verdict.Text.Contains("mesh-independent yet") && !verdict.Text.Contains("the mesh moves the result"))
        {
            var moves = movesR.Max();
            // Strip a leading grade that isn't about mesh at all ("Good enough…" is about the END-time check) before saying the run isn't.
            verdict.Text = Regex.Replace(verdict.Text, @"^(Good enough for engineering use|Usable for trends and comparisons)\.\s*", "");
            // Above 3 % the grade becomes "not". Between 1 and 3 % a "good" grade drops to
            // "trends", and any other grade stays.
            if (moves > 3) { g = "not"; verdict.Text = "Not mesh-independent yet: the mesh still moves the result by up to ±" + Fmt.F(moves, "0.#") + " %; run on a finer mesh before you report it. " + verdict.Text; }   // too coarse: the end-time verdict should NOT claim "Good enough"
            else { if (g == "good") g = "trends"; verdict.Text = "Usable for trends and comparisons: the mesh moves the result by up to ±" + Fmt.F(moves, "0.#") + " %. " + verdict.Text; }
        }
        // A negative margin makes the grade "bad". In US mode the excess is a temperature
        // difference, so it is multiplied by 1.8 without an offset. Example: −5 K gives 9 °F.
        if (j.TryGetProperty("heat", out var hm) && hm.TryGetProperty("margin_K", out var mk) && mk.ValueKind == JsonValueKind.Number && mk.GetDouble() < 0) { g = "bad"; var msg = "Too hot: the hottest place is " + (Units.US(doc) ? Fmt.SigN(-mk.GetDouble() * 1.8, 2) + " °F" : Fmt.SigN(-mk.GetDouble(), 2) + " K") + " above your limit."; if (!verdict.Text.StartsWith(msg)) verdict.Text = msg + " " + verdict.Text; }
        // A reversed-flow text also makes the grade "bad" and is put in front once.
        if (j.TryGetProperty("reversed_text", out var rvt) && rvt.ValueKind == JsonValueKind.String) { g = "bad"; if (!verdict.Text.StartsWith(rvt.GetString())) verdict.Text = rvt.GetString() + " " + verdict.Text; }
        // Each grade has its own background; null or any other value gets the neutral blue-grey.
        verdict.BackColor = g == "bad" ? Color.FromArgb(253, 236, 234) : g == "good" ? Color.FromArgb(232, 245, 233) : g == "trends" ? Color.FromArgb(255, 248, 225) : g == "not" ? Color.FromArgb(255, 243, 224) : Color.FromArgb(238, 243, 249);
        verdict.ForeColor = g == "bad" ? Color.FromArgb(183, 28, 28) : g == "good" ? Color.FromArgb(27, 94, 32) : (g == "trends" || g == "not") ? Color.FromArgb(122, 69, 0) : Color.FromArgb(51, 64, 80);
        // Without a residual text the tooltip is cleared with null.
        tip.SetToolTip(verdict, hasPrec && prec.TryGetProperty("residual_text", out var rt) && rt.ValueKind == JsonValueKind.String ? rt.GetString() : null);
        // A failure here is only logged, so the rest of the window still loads.
        try { AiReview.Result(aiRev, ResDir, r.JobFolder, j, verdict.Text); } catch (Exception ex) { Log.Write("ai checks: " + ex.Message); }

        // One decisive line where the verdict finally lives, in its colour, the full text one click away on the report.
        var v0 = Regex.Match(verdict.Text, @"^.*?[.:](\s|$)").Value.Trim().TrimEnd('.', ':');
        // The icon follows the grade: a tick for good, a stop sign for bad, a warning sign for any
        // other grade, and none for null. An empty first sentence falls back to the whole verdict.
        verdictLine.Text = (g == "good" ? "✓ " : g == "bad" ? "⛔ " : (g == null ? "" : "⚠ ")) + (v0.Length > 0 ? v0 : verdict.Text);
        verdictLine.BackColor = verdict.BackColor; verdictLine.ForeColor = verdict.ForeColor;
        tip.SetToolTip(verdictLine, verdict.Text + "\n\nClick for ① Check the result.");

        // Whatever was in view before (the mesh, or the previous run) is gone with the
        // folder it pointed at — reload the 3-D view the result opens on.
        try { viewer?.Dispose(); page?.Dispose(); meshViewer?.Dispose(); } catch { }
        // All viewer and mesh state is reset before Fill3d, so nothing points at the previous
        // folder.
        viewer = page = null; viewerReady = false; lastViewJson = null; meshViewer = null; meshReady = false; meshMode = false;
        Fill3d(view3dHost, r);

        var qHtml = Path.Combine(ResDir, "Quality.html");
        // When the results folder has no Quality.html, the job folder's results subfolder is
        // tried.
        if (!File.Exists(qHtml))                         // older runs kept it in the results folder
        {
            var oldQ = Path.Combine(r.JobFolder ?? "", "results", "Quality.html");
            if (File.Exists(oldQ)) qHtml = oldQ;
        }
        // Cleared first so the old page or note never stays next to the new one.
        qualityHost.Controls.Clear();
        if (File.Exists(qHtml))
        {
            // Links clicked on the page go to QualityLink with this run, and FitQuality is passed
            // for sizing.
            page = Web.Page(qHtml, href => QualityLink(href, r), FitQuality);
            page.Dock = DockStyle.Fill; qualityHost.Controls.Add(page);
        }
        else qualityHost.Controls.Add(new Label { Text = "This run was made before v0.13, so it has no study quality check and no improvement suggestions. Run it again for them.", AutoSize = true, Padding = new Padding(12), ForeColor = Ui.Note });

        StagesForRun();
        // The existing comment's reason: a bad measurements file is only logged.
        try { MeasureForRun(); } catch (Exception ex) { Log.Write("measurements: " + ex); }   // the tabs must outlive a bad file
        // Settings are read on each Show, so a change in Settings applies to the next run shown.
        var aiOn = UserSettings.Load().AiReports == "yes";
        aiNote.Text = aiOn ? "Written by Claude from the run's numbers and pictures; the CAD model stays here." : "AI is off (Settings): fixed template; the ticked videos (or one) when MP4 or GIF is ticked.";
        tip.SetToolTip(aiNote, aiOn ? "Written by Claude (Anthropic) from this run's numbers and pictures. Your CAD model is never sent to the cloud." : null);

        var req = PendingRequest();
        // The request is restored only into an empty brief, so text the user already typed is
        // kept.
        if (req != null && brief.Text.Trim().Length == 0)   // carry on where the last session stopped
        {
            try
            {
                using var d = JsonDocument.Parse(File.ReadAllText(Path.Combine(req, "request.json")));
                if (d.RootElement.TryGetProperty("brief", out var b) && b.ValueKind == JsonValueKind.String) brief.Text = b.GetString();
                if (d.RootElement.TryGetProperty("presets", out var ps) && ps.ValueKind == JsonValueKind.Array)
                {
                    var ticked = ps.EnumerateArray().Select(p => p.GetString()!).ToList();
                    // Every chip is set, not only the listed ones: chips whose Tag is missing from
                    // the saved presets are unticked.
                    foreach (var c in chipButtons) c.Checked = ticked.Contains((string)c.Tag!);
                }
            }
            catch { }
        }
        // Runs whether or not a request is pending; req may be null here.
        SetMaking(req);
        ListOutputs();
    }
}
