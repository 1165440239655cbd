// Stand-in for the solver engine and its job watcher: what a finished (or stopped) run leaves in
// results/ - summary.json, view3d/ (meta.json + grid.bin + surface.bin), pressure.png and
// velocity.png, Results.html, Quality.html and measurements.json - all from the run's own numbers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Calsavel.Engine;

static class Post
{
    public static void Write(string dir, JsonNode job, Model m, Flow f, MeshInfo mesh, Series s, int it, JsonNode pr, bool ownMesh)
    {
        string res = Path.Combine(dir, "results");
        bool stopped = File.Exists(Path.Combine(dir, "stop")), userOk = File.Exists(Path.Combine(dir, "converged"));
        var st = s.Transient ? s.Stats(it) : default;
        double mean = s.Transient ? st.mean : s.Mean(it), k = f.Goal != 0 ? mean / f.Goal : 1;   // the run's own value against the settled one
        double band = s.Transient ? (Math.Abs(st.mean) > 0 ? st.se95 / Math.Abs(st.mean) : 1) : s.Band(it);
        double tol = Json.Num(job, "stopWhen") is double t0 && t0 > 0 ? t0 : 0.01;
        string goal = f.GoalName, unitSp = f.GoalUnit != null ? " " + f.GoalUnit : "";
        string level = band * 100 <= 1 && (s.Transient || it >= 300) ? "good" : band * 100 <= 3 ? "trends" : "not";
        string grade = s.Transient ? "transient" : it < 300 ? "not" : band <= tol ? "converged" : band <= 0.05 ? "nearly" : "not";
        double rp = s.ResP(it), ru = s.ResU(it);
        string where = m.Kind == "wind" || f.HasForces ? "in the wake behind the body" : "near the outlet";
        string lead = level == "good" ? "Good enough for engineering use" : level == "trends" ? "Usable for trends and comparisons" : "Not settled yet: run longer";
        string text = s.Transient
            ? $"{lead}: the time average of {goal} is {Json.R(mean, 4)}{unitSp} ± {Json.R(band * 100, 2)} % (95 %) over {Json.R(st.avgPasses, 2)} averaged passes."
            : $"{lead}: {goal} steady within ±{Json.R(band * 100, 2)} % over the last {Math.Min(200, it)} iterations.";
        var bands = s.Transient ? new Dictionary<string, double>() : Jobs.Bands(f, s, it).ToDictionary(x => x.Key, x => Json.R(x.Value * 100, 3));
        string shed = f.HasForces && f.Cd > 0.9 ? $"A bluff body sheds vortices at about {Json.R(f.ShedHz, 3)} Hz (Strouhal 0.21): the steady result is the mean of a swinging wake." : null;
        var sum = new Dictionary<string, object>
        {
            ["engine"] = "Calsavel engine stand-in (textbook estimates from the geometry, not a CFD solution)",
            ["mesh_cells"] = mesh.Cells, ["iterations"] = it, ["turbulence"] = job?["numerics"]?["turbulence"]?.DeepClone(),
            ["stopped_by_user"] = stopped ? (userOk ? "converged enough" : "stop") : null,
            ["convergence"] = new Dictionary<string, object>
            {
                ["grade"] = grade, ["text"] = text, ["goal"] = goal, ["swing_pct"] = Json.R(band * 100, 3), ["mean"] = Json.R(mean),
                ["lo"] = Json.R(mean * (1 - band)), ["hi"] = Json.R(mean * (1 + band)), ["iterations"] = it,
                ["res_p"] = Json.R(rp, 3), ["res_U"] = Json.R(ru, 3), ["preliminary"] = !s.Transient && it < 300,
                ["shedding"] = shed, ["transient_possible"] = shed != null && !s.Transient,
                ["precision"] = new Dictionary<string, object>
                {
                    ["level"] = level, ["window"] = 200, ["bands_pct"] = bands,
                    ["mass_balance_pct"] = f.HasDrop ? Json.R(5 * rp, 3) : null,
                    ["residual_text"] = $"The residuals fell to {rp:0e0} (pressure) and {ru:0e0} (velocity)" + (s.Low(it) ? ": the equations are solved closely." : $" and stopped falling there. The remaining unsettledness is {where}."),
                    ["where"] = s.Low(it) ? null : $"The remaining unsettledness is {where}.",
                },
            },
        };
        // "worst" only when there is one: the add-in looks its name up in bands_pct
        if (bands.Count > 0) ((Dictionary<string, object>)((Dictionary<string, object>)sum["convergence"])["precision"])["worst"] = bands.OrderByDescending(x => x.Value).First().Key;
        if (pr?["auto_stop"] is JsonObject au)
            sum["auto_stop"] = new Dictionary<string, object> { ["text"] = Json.Str(au, "text"), ["iteration"] = it, ["residual_level"] = Json.R(Math.Max(rp, ru), 3) };
        var notes = new List<string>
        {
            $"Dynamic pressure ½ρU² = {Json.R(f.QDyn, 4)} Pa ({m.Medium}, ρ = {Json.R(m.Rho, 4)} kg/m³).",
            f.HasDrop ? $"Reynolds number {Json.R(f.Re, 3)} on the hydraulic diameter {Json.R(f.Dh * 1000, 3)} mm: {(f.Re < 2300 ? "laminar" : "turbulent")}."
                      : $"Reynolds number {Json.R(m.U * f.CharLen / m.Nu, 3)} on the body's length {Json.R(f.CharLen, 3)} m.",
            "Made by the engine stand-in: estimates from the geometry and the settings, not a flow solution.",
        };
        if (s.Transient) notes.Add($"The time average ≈ {Json.R(mean, 4)}{unitSp} is trustworthy from pass 3 on (the first 2 passes are the start-up).");
        sum["notes"] = notes;
        string hl;
        if (f.HasForces)
        {
            string key = m.Kind == "wind" ? "object" : string.Join(" + ", m.Bodies.Select(b => b.Name).Distinct());
            double Z(double x) => Math.Abs(x) < 1e-9 * (Math.Abs(f.Drag) + 1e-30) ? 0 : Json.R(x);
            V Zv(V x) => new V(Z(x.X), Z(x.Y), Z(x.Z));
            sum["forces"] = new Dictionary<string, object>
            {
                [key] = new Dictionary<string, object>
                {
                    ["drag_N"] = Json.R(f.Drag * k), ["lift_N"] = Z(f.Lift * k), ["side_N"] = Z(f.SideF * k),
                    ["Cd"] = Json.R(f.Cd * k, 4), ["Cl"] = Z(f.Cl * k), ["A_ref_m2"] = Json.R(f.AFront, 4),
                    ["pressure_N"] = Zv(f.FPressure * k).Arr, ["friction_N"] = Zv(f.FFriction * k).Arr,
                },
            };
            hl = $"Drag {Json.R(f.Drag * k, 4)} N · Cd {Json.R(f.Cd * k, 3)} at {Json.R(m.Kind == "wind" ? m.U : f.Q / f.APass, 3)} m/s";
        }
        else hl = "";
        if (f.HasDrop)
        {
            double kd = f.HasForces ? 1 : k, dp = f.DpTotal * kd, qh = f.Q * 3600;
            sum["pressure_drop"] = new Dictionary<string, object>
            {
                ["total_Pa"] = Json.R(dp), ["static_Pa"] = Json.R(f.DpStatic * kd), ["K_total"] = Json.R(f.K * kd, 4),
                ["flow_m3_s"] = Json.R(f.Q), ["flow_m3_h"] = Json.R(qh), ["v_in_m_s"] = Json.R(f.VIn),
                ["kv_m3_h"] = dp > 0 ? Json.R(qh * Math.Sqrt(m.Rho / 1000 / (dp / 1e5)), 4) : null,
                ["cv"] = dp > 0 ? Json.R(1.156 * qh * Math.Sqrt(m.Rho / 1000 / (dp / 1e5)), 4) : null,
                ["Dh_m"] = Json.R(f.Dh), ["Re"] = Json.R(f.Re, 4), ["L_m"] = Json.R(f.L),
            };
            sum["ports"] = f.Ports.Select(p => new Dictionary<string, object>
            {
                ["name"] = p.P.Name, ["label"] = p.P.Label, ["role"] = p.P.Role, ["area_m2"] = Json.R(p.P.Area),
                ["flow_m3_s"] = Json.R(Math.Abs(p.Flow)), ["v_m_s"] = Json.R(p.V), ["p_Pa"] = Json.R(p.Pstat), ["pt_Pa"] = Json.R(p.Ptot),
            }).ToList();
            hl = (hl.Length > 0 ? hl + " · " : "") + $"Pressure drop {Json.R(dp, 4)} Pa · Flow {Json.R(f.Q * 1000, 4)} l/s";
            if (!f.HasForces) hl += $" at {Json.R(f.VIn, 3)} m/s";
            var th = job?["thermal"]?["inlets"] as JsonArray;
            if (th != null && th.Count > 0)
            {
                double qt = 0, qs = 0;
                foreach (var ti in th)
                {
                    var port = f.Ports.FirstOrDefault(p => p.P.Name == Json.Str(ti, "patch"));
                    double qi = Math.Abs(port?.Flow ?? 0); qt += qi * (Json.Num(ti, "tempC") ?? m.TempC); qs += qi;
                }
                double tOut = qs > 0 ? qt / qs : m.TempC;
                sum["temperature"] = new Dictionary<string, object>
                {
                    ["ports"] = f.Ports.Where(p => p.P.Role != "inlet").Select(p => new Dictionary<string, object>
                        { ["name"] = p.P.Name, ["label"] = p.P.Label, ["T_c"] = Json.R(tOut, 4), ["normal_to_flow"] = true }).ToList(),
                };
            }
        }
        if (s.Transient)
        {
            var tr = new Dictionary<string, object>
            {
                ["averaged_from_s"] = Json.R(2 * s.TPass), ["t_end_s"] = Json.R(it * s.Dt), ["passes"] = Json.R(it * s.Dt / s.TPass, 3),
                ["passes_planned"] = Json.R(s.End / s.TPass, 3), ["passes_averaged"] = Json.R(st.avgPasses, 3), ["in_startup"] = st.startup,
            };
            if (!f.HasForces) { tr["dp_sd_Pa"] = Json.R(st.sd); tr["dp_se95_Pa"] = st.startup ? null : Json.R(st.se95); }
            else { tr["cd_sd"] = Json.R(st.sd); tr["cd_se95"] = st.startup ? null : Json.R(st.se95); }
            sum["transient"] = tr;
        }
        sum["headline"] = hl;

        WriteView3d(res, m, f);
        var pics = Pictures(res, m, f);
        Json.Write(Path.Combine(res, "summary.json"), sum);
        var rows = new List<(string, string, string)>();
        if (f.HasForces) { rows.Add(("Drag", Json.R(f.Drag * k, 4) + " N", "frontal area " + Json.R(f.AFront, 3) + " m²")); rows.Add(("Cd", Json.R(f.Cd * k, 3).ToString(), "")); rows.Add(("Lift", Json.R(f.Lift * k, 4) + " N", "")); }
        if (f.HasDrop) { rows.Add(("Pressure drop", Json.R(f.DpTotal * (f.HasForces ? 1 : k), 4) + " Pa", "total, inlet to outlet")); rows.Add(("Flow rate", Json.R(f.Q * 1000, 4) + " l/s", "")); rows.Add(("Loss coefficient K", Json.R(f.K, 3).ToString(), "on the mean inlet velocity")); }
        rows.Add(("Cells", mesh.Cells.ToString("N0"), string.Join(" · ", mesh.Words)));
        rows.Add(("Convergence", level, text));
        File.WriteAllText(Path.Combine(res, "Results.html"), Docs.Page("Results · " + Path.GetFileName(dir), rows, notes.Prepend(hl), pics));
        var q = new List<(string, string, string)>
        {
            ("Mesh", mesh.Cells.ToString("N0") + " cells", mesh.Failed == 0 ? "all mesh checks passed" : mesh.Failed + " failed check(s)"),
            ("Non-orthogonality", Json.R(mesh.NonOrth, 3) + "°", mesh.NonOrth < 65 ? "good" : "high"),
            ("Convergence", level, text),
            ("Residuals", $"{Math.Max(rp, ru):0e0}", s.Low(it) ? "low" : "flat: " + where),
        };
        var advice = new List<string>();
        if (mesh.Failed > 0) advice.Add("Try another mesh level: the mesh failed a check.");
        // the add-in's quality actions, each where it applies to this run
        string fine = Json.Str(job?["estimate"], "fineness") ?? "Standard";
        var vr = job?["verify"];
        var acts = new List<(string act, string text, string why)>();
        if (level != "good") acts.Add(("run_longer", "Run longer", "the key result still moves more than ±1 %."));
        if (!s.Transient && vr == null)
        {
            acts.Add(("check_mesh", "Check the mesh", "one coarser run tells how much the result still depends on the mesh."));
            acts.Add(("verify", "Verify ×3", "three meshes 2.5× apart measure the mesh uncertainty of every key result."));
        }
        if (!s.Transient && Json.Num(vr, "count") == 2) acts.Add(("verify_finer", "Complete the mesh check", "one finer mesh beside this coarser one and its base run."));
        if (fine == "Draft") acts.Add(("run_standard", "Run on the Standard mesh", "this run was on the Draft mesh."));
        if (fine == "Draft" || fine == "Standard") acts.Add(("run_fine", "Run on the Fine mesh", $"this run was on the {fine} mesh."));
        if (shed != null && !s.Transient) acts.Add(("transient", "Continue as transient", "the flow is unsteady: " + shed));
        File.WriteAllText(Path.Combine(res, "Quality.html"), Docs.Page("Study quality", q, advice, new string[0],
            string.Concat(acts.Select(a => $"<p><a href='calsavel://{a.act}'>{Docs.H(a.text)} ›</a>{Docs.H(a.why)}</p>"))));
        // the study's saved measurements, measured on this run
        if (job?["measures"] is JsonArray ms && ms.Count > 0)
            Requests.SaveMeasured(dir, ms.Select(d => Measure.Item(d, m, f)).ToList(), m);
        // a case of a parameter study: the study as far as its cases have got, this one included
        if (job?["param"] is JsonObject pa)
        {
            sum["param_study"] = ParamStudy(dir, pa);
            Json.Write(Path.Combine(res, "summary.json"), sum);
        }
    }

    /// <summary>The cases of the study (the jobs beside this one with its param id), each with the
    /// results its own summary has, and the best value by the aim ("dp:min", "m:inlet:flow:max", …).</summary>
    static Dictionary<string, object> ParamStudy(string dir, JsonObject pa)
    {
        string id = Json.Str(pa, "id"), aim = Json.Str(pa, "aim") ?? "", key = aim.Contains(':') ? aim.Substring(0, aim.LastIndexOf(':')) : "";
        var cases = new List<(double index, JsonNode value, Dictionary<string, double> results, string job, string status)>();
        foreach (var d in Directory.GetDirectories(Path.GetDirectoryName(dir)))
        {
            var j = Json.Read(Path.Combine(d, "job.json"));
            if (j?["param"] is not JsonObject p || Json.Str(p, "id") != id) continue;
            var sum = Json.Read(Path.Combine(d, "results", "summary.json"));
            var r = new Dictionary<string, double>();
            if (sum?["pressure_drop"] is JsonObject pd && Json.Num(pd, "total_Pa") is double dp)
            { r["dp"] = dp; r["flow"] = Json.R((Json.Num(pd, "flow_m3_s") ?? 0) * 1000); }
            if (sum?["forces"] is JsonObject fo && fo.Select(x => Json.Num(x.Value, "drag_N")).FirstOrDefault() is double drag) r["drag"] = drag;
            if (sum != null && key.StartsWith("m:"))
            {
                // a saved measurement as this case measured it: its flow in l/s or its force in N
                string name = key.Substring(2, key.LastIndexOf(':') - 2);
                var vals = (Json.Read(Path.Combine(d, "results", "measurements.json"))?["items"] as JsonObject)?
                    .Select(x => x.Value).FirstOrDefault(x => Json.Str(x, "name") == name)?["values"];
                double? v = key.EndsWith(":flow") ? Json.Num(vals?["flow_m3_s"], "v") * 1000 : Json.Num(vals?["force_mag_N"], "v");
                if (v is double x) r[key] = Json.R(Math.Abs(x));
            }
            cases.Add((Json.Num(p, "index") ?? 0, p["value"]?.DeepClone(), r, Path.GetFileName(d), Json.Str(j, "status")));
        }
        cases = cases.OrderBy(c => c.index).ToList();
        var ranked = cases.Where(c => c.results.ContainsKey(key)).OrderBy(c => c.results[key] * (aim.EndsWith(":max") ? -1 : 1)).ToList();
        var ps = new Dictionary<string, object>
        {
            ["name"] = Json.Str(pa, "name"), ["unit"] = Json.Str(pa, "unit") ?? "", ["aim"] = aim, ["aim_label"] = Json.Str(pa, "aimLabel"),
            ["cases"] = cases.Select(c => new Dictionary<string, object>
                { ["value"] = c.value, ["job"] = c.job, ["status"] = c.status, ["results"] = c.results }).ToList(),
        };
        if (ranked.Count > 1) ps["best_value"] = ranked[0].value;   // a best once two cases can be set side by side
        return ps;
    }

    static void WriteView3d(string res, Model m, Flow f)
    {
        string dir = Path.Combine(res, "view3d");
        var sec = new Section(m);
        double span = Math.Max(sec.U1 - sec.U0, sec.W1 - sec.W0), cell = span / 160;
        int nu = Math.Max(2, (int)Math.Ceiling((sec.U1 - sec.U0) / cell)), nv = Math.Max(2, (int)Math.Ceiling((sec.W1 - sec.W0) / cell));
        var g = new List<float>(nu * nv * 4);
        double uLo = 1e300, uHi = 0, pLo = 1e300, pHi = -1e300;
        for (int j = 0; j < nv; j++)
            for (int i = 0; i < nu; i++)
            {
                double u = sec.U0 + (i + 0.5) * cell, w = sec.W0 + (j + 0.5) * cell;
                if (!sec.Fluid(u, w)) { g.AddRange(new[] { float.NaN, float.NaN, float.NaN, float.NaN }); continue; }
                var (vel, p) = f.At(sec.Point(u, w), sec.WallDist(u, w));
                var vm = m.ToModel(vel);
                g.AddRange(new[] { (float)vm.X, (float)vm.Y, (float)vm.Z, (float)p });
                uLo = Math.Min(uLo, vel.Len); uHi = Math.Max(uHi, vel.Len); pLo = Math.Min(pLo, p); pHi = Math.Max(pHi, p);
            }
        var tris = Surface(m, f);
        var sf = new List<float>();
        foreach (var (t, p) in tris) { foreach (var c in new[] { t.A, t.B, t.C }) { var q = m.ToModel(c); sf.Add((float)q.X); sf.Add((float)q.Y); sf.Add((float)q.Z); } sf.Add((float)p); pLo = Math.Min(pLo, p); pHi = Math.Max(pHi, p); }
        byte[] gb = MeshInfo.Bytes(g), sb = MeshInfo.Bytes(sf);
        Json.WriteBytes(Path.Combine(dir, "grid.bin"), gb);
        Json.WriteBytes(Path.Combine(dir, "surface.bin"), sb);
        Json.Write(Path.Combine(dir, "meta.json"), new Dictionary<string, object>
        {
            ["version"] = 2, ["units"] = "m", ["frame"] = "part", ["up"] = m.Kind == "wind" ? null : m.Up,
            ["fields"] = new Dictionary<string, object> { ["p"] = new[] { Json.R(pLo), Json.R(pHi) }, ["U"] = new[] { Json.R(uLo > uHi ? 0 : uLo), Json.R(uHi) } },
            ["grid"] = new Dictionary<string, object>
            {
                ["origin"] = m.ToModel(sec.Point(sec.U0, sec.W0)).Arr, ["u"] = m.ToModel(sec.U).Arr, ["v"] = m.ToModel(sec.W).Arr,
                ["nu"] = nu, ["nv"] = nv, ["cell_m"] = Json.R(cell), ["values"] = new[] { "Ux", "Uy", "Uz", "p" }, ["solid"] = "NaN",
            },
            ["surface"] = new Dictionary<string, object> { ["triangles"] = tris.Count, ["stride"] = 10, ["values"] = new[] { "x1", "y1", "z1", "x2", "y2", "z2", "x3", "y3", "z3", "p" } },
            ["files"] = new Dictionary<string, long> { ["grid.bin"] = gb.Length, ["surface.bin"] = sb.Length },
        });
    }

    /// <summary>The surfaces with their pressure (the flow region's walls, thinned to 60 000 triangles).</summary>
    public static List<(Tri, double)> Surface(Model m, Flow f)
    {
        var all = (m.Kind == "wind" ? new List<Patch>() : m.Boundary).SelectMany(p => p.Tris).Select(t => (t, false))
            .Concat(m.Bodies.SelectMany(p => p.Tris).Select(t => (t, true))).ToList();
        int every = Math.Max(1, all.Count / 60000);
        return all.Where((x, i) => i % every == 0).Select(x => (x.t, f.SurfaceP(x.t, x.Item2))).ToList();
    }

    static List<string> Pictures(string res, Model m, Flow f)
    {
        var sec = new Section(m);
        var surf = (f.HasForces ? m.Bodies.SelectMany(p => p.Tris).Select(t => (t, f.SurfaceP(t, true))) : Surface(m, f)).ToList();
        var view = f.HasForces ? sec.U * 0.5 + sec.W - sec.N * 0.4 : -sec.N;
        Json.WriteBytes(Path.Combine(res, "pressure.png"), Image.Render(surf, view, f.HasForces ? sec.N : sec.W).Png());
        int n = 320; double span = Math.Max(sec.U1 - sec.U0, sec.W1 - sec.W0), cell = span / n;
        var img = new Image(n, Math.Max(8, (int)((sec.W1 - sec.W0) / cell)));
        double top = Math.Max(1e-9, f.HasForces && m.Kind == "wind" ? 1.3 * m.U : 1.3 * f.Q / Math.Max(f.APass, 1e-12));
        for (int i = 0; i < img.W; i++)
            for (int j = 0; j < img.H; j++)
            {
                double u = sec.U0 + (i + 0.5) * cell, w = sec.W1 - (j + 0.5) * cell;
                if (sec.Fluid(u, w)) img.Set(i, j, Image.Ramp(f.At(sec.Point(u, w), sec.WallDist(u, w)).u.Len / top));
                else img.Set(i, j, (200, 204, 210));
            }
        Json.WriteBytes(Path.Combine(res, "velocity.png"), img.Png());
        return new List<string> { "pressure.png", "velocity.png" };
    }
}

/// <summary>One measurement on a run, as the add-in asks for it: an opening's flow and pressures, a
/// body's force and moment, or a cut's area and flow.</summary>
static class Measure
{
    static object Val(double v, double pm = 0) => new Dictionary<string, object> { ["v"] = Json.R(v), ["pm"] = Json.R(Math.Abs(pm), 3) };
    static object Vec(V v, double pm) => new Dictionary<string, object> { ["v"] = v.Arr, ["pm"] = new[] { Json.R(Math.Abs(v.X) * pm, 3), Json.R(Math.Abs(v.Y) * pm, 3), Json.R(Math.Abs(v.Z) * pm, 3) } };

    public static Dictionary<string, object> Item(JsonNode d, Model m, Flow f)
    {
        string id = Json.Str(d, "id"), kind = Json.Str(d, "kind");
        var names = (d?["patches"] as JsonArray)?.Select(x => (string)x).ToList() ?? new List<string>();
        var it = new Dictionary<string, object> { ["id"] = id, ["name"] = Json.Str(d, "name"), ["ok"] = false };
        var vals = new Dictionary<string, object>();
        double pm = 0.01;   // the mesh's resolution there: a percent of the value
        if (kind == "patch")
        {
            var ps = f.Ports.Where(p => names.Contains(p.P.Name)).ToList();
            if (ps.Count == 0) { it["error"] = "no opening called " + string.Join(", ", names) + " in this run"; return it; }
            double area = ps.Sum(p => p.P.Area), q = ps.Sum(p => p.Flow);
            vals["area_m2"] = Val(area); vals["flow_m3_s"] = Val(q, q * pm); vals["mass_kg_s"] = Val(q * m.Rho, q * m.Rho * pm);
            vals["speed_avg_m_s"] = Val(Math.Abs(q) / Math.Max(area, 1e-12), Math.Abs(q) / Math.Max(area, 1e-12) * pm);
            vals["speed_max_m_s"] = Val(1.2 * ps.Max(p => p.V));
            double w = ps.Sum(p => Math.Abs(p.Flow)) is double sw && sw > 0 ? sw : 1;
            vals["pt_flow_Pa"] = Val(ps.Sum(p => p.Ptot * Math.Abs(p.Flow)) / w, f.QDyn * pm);
            vals["p_flow_Pa"] = Val(ps.Sum(p => p.Pstat * Math.Abs(p.Flow)) / w, f.QDyn * pm);
            vals["p_area_Pa"] = Val(ps.Sum(p => p.Pstat * p.P.Area) / Math.Max(area, 1e-12));
        }
        else if (kind == "body")
        {
            // a body in the flow: the face pressures and friction; the walls of a passage: its momentum balance
            var tris = m.Bodies.Where(b => names.Contains(b.Name)).SelectMany(b => b.Tris).ToList();
            V fp = new(), ff = new(), mo = new(), cofr = V.Of(Json.Vec(d, "cofr"));
            foreach (var t in tris)
            {
                var n = t.N; var dF = n * (-f.SurfaceP(t, true) * t.Area);
                var tang = m.Flow - n * V.Dot(m.Flow, n); var dT = tang * (f.QDyn * f.Cf * t.Area);
                fp = fp + dF; ff = ff + dT; mo = mo + V.Cross(m.ToModel(t.Mid) - cofr, m.ToModel(dF + dT));
            }
            if (names.Any(x => x == "wall" || x == "walls") && f.HasDrop)
                foreach (var p in f.Ports) fp = fp - p.P.Out * ((p.Pstat + m.Rho * p.V * p.V) * p.P.Area);
            if (tris.Count == 0 && !(names.Any(x => x == "wall" || x == "walls") && f.HasDrop)) { it["error"] = "no wall or body called " + string.Join(", ", names) + " in this run"; return it; }
            V tot = fp + ff;
            vals["area_m2"] = Val(tris.Sum(t => t.Area) + (names.Any(x => x == "wall" || x == "walls") ? m.Boundary.Where(p => !m.Ports.Any(o => o.Name == p.Name)).Sum(p => p.Area) : 0));
            vals["force_N"] = Vec(m.ToModel(tot), pm); vals["force_pressure_N"] = Vec(m.ToModel(fp), pm); vals["force_friction_N"] = Vec(m.ToModel(ff), pm);
            vals["force_mag_N"] = Val(tot.Len, tot.Len * pm); vals["moment_Nm"] = Vec(mo, pm);
            it["note"] = "Moments about " + string.Join(", ", cofr.Arr) + " m on the part's axes.";
        }
        else if (kind == "cut")
        {
            if (m.Kind == "wind") { it["error"] = "a cut through the open air around the object has no edge: measure the object (a body) instead"; return it; }
            V p0 = V.Of(Json.Vec(d, "p0")), n = V.Of(Json.Vec(d, "n"));
            if (n.Len < 1e-9) { it["error"] = "the cut has no direction"; return it; }
            var (_, area) = Stl.Slice(m.Boundary.SelectMany(p => p.Tris), p0, n);
            if (area <= 0) { it["error"] = "the plane does not cross the flow region"; return it; }
            double across = V.Dot(n.Unit, f.Axis), q = Math.Abs(across) > 0.3 ? f.Q * Math.Sign(across) : 0;
            double ps = f.BackP(p0), v = Math.Abs(q) / area;
            vals["area_m2"] = Val(area); vals["flow_m3_s"] = Val(q, q * pm); vals["mass_kg_s"] = Val(q * m.Rho);
            vals["speed_avg_m_s"] = Val(v, v * pm); vals["speed_max_m_s"] = Val(1.2 * v);
            vals["p_flow_Pa"] = Val(ps, f.QDyn * pm); vals["p_area_Pa"] = Val(ps); vals["pt_flow_Pa"] = Val(ps + 0.5 * m.Rho * v * v, f.QDyn * pm);
            if (Json.Str(d, "pick") != "all") it["note"] = "The stand-in measures the whole plane through the fluid.";
        }
        else { it["error"] = "unknown kind of measurement: " + kind; return it; }
        if (m.Thermal && vals.ContainsKey("flow_m3_s")) vals["T_flow_C"] = Val(m.TempC, 0.1);
        it["ok"] = true; it["values"] = vals;
        return it;
    }
}
