using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Inventor;

namespace Calsavel;

/// <summary>Turbulence model choice. Key on the wire; Name on screen. Parsing never throws: anything unknown is
/// Automatic, so a settings file written by a future version cannot stop this one from opening.</summary>
public static class Turb
{
    // These strings are stored on disk; never rename one, only add and retarget the screen text. A study written by
    // any earlier version still has one of these and must keep meaning the same model.
    public static readonly string[] Keys  = { "auto", "laminar", "sst", "realizableKE" };
    /// <summary>
    /// Name looks up Names by position in Keys, so the two arrays must stay the same length and in
    /// the same order.
    /// </summary>
    public static readonly string[] Names = { "Automatic", "Laminar", "k-ω SST", "k-ε realizable" };

    /// <summary>The hover text, per model.</summary>
    public const string WhichOne =
        "Automatic: Calsavel picks from the Reynolds number: laminar for slow, small flows, k-ω SST otherwise. Keep it unless you have a reason.\n" +
        "Laminar: no turbulence model. Right for low Reynolds numbers (pipe Re below ~2 000, slow flow round small parts). Wrong, and too optimistic, at high Re.\n" +
        "k-ω SST: the industry default for separation, wakes, ducts and wind loads. Good near walls.\n" +
        "k-ε realizable: for comparing with older reports, and for fully turbulent internal flow and mixing. Weaker where the flow separates.\n" +
        "If unsure, keep Automatic. To check: run k-ω SST and k-ε on the same mesh and compare them (Compare): if the key result moves more than its band, the flow is sensitive to the model.";

    public static string Key(string? stored)
    {
        // Only the first space-separated word counts, so "sst" followed by anything still reads as
        // k-ω SST. Null means Automatic.
        var k = (stored ?? "auto").Split(' ')[0];
        return Keys.Contains(k) ? k : "auto";
    }

    /// <summary>
    /// An unknown key gives index -1, which Math.Max turns into 0, so it shows as Automatic.
    /// </summary>
    public static string Name(string key) => Names[Math.Max(0, Array.IndexOf(Keys, key))];

    /// <summary>Reynolds number from the state of the flow, nothing else: density and viscosity from the fluid,
    /// speed from the study, length scale from the geometry. For internal flow the geometry is the inlet; for
    /// external it is the part. Returns Re = 0 when it cannot be worked out, so the default says so instead of
    /// guessing. Also returns the length it used and what to call it.</summary>
    public static (double Re, double Length, string Scale) Reynolds(Study s)
    {
        double nu = 1.516e-5;
        // A fluid lookup that throws leaves this fallback viscosity in place.
        try { nu = Job.Fluid(s).Nu; } catch { }
        // Automatic external flow takes the wind speed, which is Vb0 when WindKind is "en".
        // Internal flow and a box use the inlet velocity.
        double v = s.Type == FlowType.ExternalAuto ? (s.Flow.WindKind == "en" ? s.Flow.Vb0 : s.Flow.WindSpeed) : s.InletVelocity;
        double L; string scale;
        if (s.Type == FlowType.Internal)
        {
            var inlet = s.Inlets.FirstOrDefault();
            // This is the diameter of the circle with the first inlet's area: 0.01 m² gives about
            // 0.113 m. No inlet or no area gives 0, and so Re 0.
            L = inlet != null && inlet.AreaM2 > 0 ? Math.Sqrt(4 * inlet.AreaM2 / Math.PI) : 0;
            scale = "inlet diameter";
        }
        else
        {
            L = double.MaxValue; scale = "size of the part";
            foreach (SurfaceBody b in s.Solids)
            {
                try
                {
                    var box = b.RangeBox;
                    // This keeps the smallest box edge over all solids, skipping edges of 1e-6 cm
                    // or less: a 250 cm edge becomes 2.5 m. A body whose box throws is skipped.
                    foreach (var d in new[] { box.MaxPoint.X - box.MinPoint.X, box.MaxPoint.Y - box.MinPoint.Y, box.MaxPoint.Z - box.MinPoint.Z })
                        if (d > 1e-6) L = Math.Min(L, d / 100);   // internal units are centimetres
                }
                catch { }
            }
            // With no usable edge, 0 makes Re read as unknown rather than enormous.
            if (L == double.MaxValue) L = 0;
        }
        // Abs makes a reversed speed count the same. For example, 2 m/s over 0.1 m with ν 1e-6
        // m²/s gives Re 200 000.
        return (Math.Abs(v) * L / nu, L, scale);
    }
    /// <summary>The smallest and largest Reynolds over the inlets that set up a flow. For external flow, or when no
    /// inlet gives a number, both are the same as Reynolds(s).Re.</summary>
    public static (double Lo, double Hi) InletRange(Study s)
    {
        if (s.Type != FlowType.Internal) { double r = Reynolds(s).Re; return (r, r); }
        double nu = 1.516e-5; try { nu = Job.Fluid(s).Nu; } catch { }
        // Each inlet uses its own speed when positive, otherwise the study's inlet velocity.
        // Zero-area inlets and zero results drop out.
        var all = s.Inlets.Where(p => p.AreaM2 > 0).Select(p => Math.Abs(p.Speed > 0 ? p.Speed : s.InletVelocity)
             * Math.Sqrt(4 * p.AreaM2 / Math.PI) / nu).Where(x => x > 0).ToList();
        if (all.Count == 0) { double r = Reynolds(s).Re; return (r, r); }
        return (all.Min(), all.Max());
    }

    private static string ReText(Study s, double re)
    {
        var (lo, hi) = InletRange(s);
        // A range shows only when the fastest inlet exceeds the slowest by more than 5%, so 2 000
        // and 2 100 show as one number.
        return s.Type == FlowType.Internal && hi > lo * 1.05 ? $"Re ≈ {Fmt(lo)} – {Fmt(hi)} (inlets)" : "Re ≈ " + Fmt(re);
    }

    /// <summary>The model Automatic picks, the number it came from, and whether it is near enough the laminar limit
    /// that the answer could go either way (transitional: says so rather than picking confidently).</summary>
    public static (string Key, string Why, bool Transitional) Suggest(Study s)
    {
        var (re, L, scale) = Reynolds(s);
        bool inside = s.Type == FlowType.Internal;
        // Internal flow is judged by its fastest inlet, so one fast inlet makes the whole study
        // turbulent.
        if (inside) { double hi = InletRange(s).Hi; if (hi > 0) re = hi; }
        // 2300 is the commonly quoted pipe-flow transition; below it the flow down a channel is laminar.
        double low = inside ? 2300 : 1000, high = inside ? 4000 : 5000;
        string val = re > 0 ? ReText(s, re) : "Re unknown (no velocity or size yet)";
        // Unknown Re falls back to SST and is not flagged transitional.
        if (re <= 0) return ("sst", val, false);
        if (re < low) return ("laminar", $"{val} ({scale} {Calsavel.Fmt.F(L, "0.###")} m): laminar flow", false);
        if (re < high) return ("sst", val + ": transitional, results less certain", true);
        return ("sst", val + ": turbulent" + (inside && InletRange(s).Lo < low ? " in the fastest inlet" : ""), false);
    }

    /// <summary>What a stored key means for THIS study. Automatic resolves to a real model.</summary>
    public static string Resolve(string? stored, Study s) { var k = Key(stored); return k == "auto" ? Suggest(s).Key : k; }

    /// <summary>A model that disagrees with the flow badly enough to matter, phrased for the person who picked it.
    /// Null when the choice is defensible.</summary>
    public static string? Contradiction(string key, Study s)
    {
        var (re, _, _) = Reynolds(s);
        bool inside = s.Type == FlowType.Internal;
        // This uses the same fastest-inlet rule as Suggest, so the warning and the automatic pick
        // judge the same number.
        if (inside) { double hi = InletRange(s).Hi; if (hi > 0) re = hi; }
        if (re <= 0) return null;
        // Laminar is flagged only above the top of the transitional band, so laminar inside the
        // band passes.
        if (key == "laminar" && re > (inside ? 4000 : 5000))
            return "Laminar at Re ≈ " + Fmt(re) + (inside ? " (the fastest inlet)" : "") + ": the real flow is turbulent there, so forces and pressure drop will be wrong. Automatic is safer.";
        // These limits sit below Suggest's laminar limits (1 000 against 2 300 inside, 300 against
        // 1 000 outside). Between them, either choice passes without a warning.
        if ((key == "sst" || key == "realizableKE") && re < (inside ? 1000 : 300))
            return "A turbulence model at Re ≈ " + Fmt(re) + ": the flow is laminar here; the model adds turbulence that isn't there. Laminar (or Automatic) is safer.";
        return null;
    }

    /// <summary>Starting guesses for the inlet turbulence: intensity 1% for an automatic external wind, 5% otherwise;
    /// length scale 7% of the flow's length scale (0.1 m when that is unknown), never below 0.1 mm.</summary>
    public static (double TI, double LengthM, string Basis) InletDefault(Study s)
    {
        double L = Reynolds(s).Length;
        double ti = s.Type == FlowType.ExternalAuto ? 0.01 : 0.05;
        // An inlet diameter of 0.113 m gives 7.9 mm, and an unknown scale gives 7 mm.
        double len = Math.Max(1e-4, 0.07 * (L > 0 ? L : 0.1));
        return (ti, len, s.Type == FlowType.ExternalAuto ? "free-stream air" : "fully developed duct flow");
    }

    // Numbers from 10 000 up are written 1.2·10⁴; smaller ones as whole numbers with thousands grouped.
    public static string Fmt(double re)
    {
        // Inside Turb the bare name Fmt is this method, so the formatting class needs its full
        // name.
        if (re < 10000) return Calsavel.Fmt.F(Math.Round(re), "#,0");
        // For example, 123 456 gives e = 5 and m ≈ 1.23, shown as 1.2·10⁵.
        int e = (int)Math.Floor(Math.Log10(re)); double m = re / Math.Pow(10, e);
        const string sup = "⁰¹²³⁴⁵⁶⁷⁸⁹";
        // Each exponent digit indexes the superscript table. The exponent is at least 4 here, so
        // no minus sign occurs. Invariant culture keeps the decimal point a dot.
        return m.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "·10" + new string(e.ToString().Select(c => sup[c - '0']).ToArray());
    }

    /// <summary>
    /// The Automatic text quotes Suggest's internal limits of 2 300 and 4 000, so change them
    /// together.
    /// </summary>
    public static string Meaning(string key) => key switch
    {
        "auto" => "Calsavel picks from the Reynolds number of the fastest inlet: laminar below ~2 300 inside a part, k-ω SST above (2 300–4 000 is transitional: less certain, said so).",
        "laminar" => "No turbulence model: slow flow, small channels, thick fluids (oils). Only when Re stays below ~2 000 everywhere.",
        "sst" => "The engineering default: pressure drop, drag, separation behind bends and edges" + (Edition.Heat ? ", heat transfer at walls" : "") + ". Uses the thin wall layers.",
        "realizableKE" => "Robust for jets, mixing and large rooms (ventilation) where the walls matter less. Less accurate where flow separates from smooth walls.",
        _ => ""
    };
}
