using System;
using System.Linq;
using Inventor;

namespace Calsavel;

/// <summary>One unit system for every number Calsavel shows. Settings can fix it; by default it follows the
/// part's length unit.</summary>
public static class Units
{
    /// <summary>"si" or "us" from Settings; anything else follows the part.</summary>
    public static string Mode { get { var m = UserSettings.Load().Units; return m == "si" || m == "us" ? m : "follow"; } }

    /// <summary>What the part itself is in, for the note under Settings and for the default.</summary>
    public static string? PartLength(PartDocument? doc)
    {
        // Any failure reading the unit gives null, which Why shows as "?".
        try { return doc?.UnitsOfMeasure.GetStringFromType(doc.UnitsOfMeasure.LengthUnits); }
        catch { return null; }
    }

    /// <summary>True when numbers are shown in US customary units: fixed by Settings, otherwise when the part's
    /// length unit is inch, foot, mil, mile or yard.</summary>
    public static bool US(PartDocument? doc)
    {
        if (Mode == "us") return true;
        // A fixed "si", or no part at all, means metric.
        if (Mode == "si" || doc is null) return false;
        try
        {
            var u = doc.UnitsOfMeasure.LengthUnits;
            // Only these five lengths mean US. Every other unit shows metric, as does a read that
            // throws.
            return u == UnitsTypeEnum.kInchLengthUnits || u == UnitsTypeEnum.kFootLengthUnits || u == UnitsTypeEnum.kMilLengthUnits
                || u == UnitsTypeEnum.kMileLengthUnits || u == UnitsTypeEnum.kYardLengthUnits;
        }
        catch { return false; }
    }

    /// <summary>
    /// In follow mode the part's own unit is named, so the reader can see where the choice came
    /// from.
    /// </summary>
    public static string Why(PartDocument? doc) =>
        "Units: " + (US(doc) ? "US customary" : "Metric (SI)") + (Mode == "follow" ? " (from the part: " + (PartLength(doc) ?? "?") + "; Settings can fix them)" : " (Settings)");

    // What a number of that kind is, where the two systems agree except by a factor and a zero point: inch of H₂O is
    // 249.08891 Pa, Fahrenheit is Celsius at 1.8x plus 32. Any input the solver gets stays in SI: this only ever
    // changes the words and the numbers going in and out.
    private static (double scale, double offset, string si, string us) Def(Q q) => q switch
    {
        Q.Speed        => (3.280839895,    0, "m/s", "ft/s"),
        Q.WindSpeed    => (2.236936292,    0, "m/s", "mph"),
        Q.FlowRate     => (2118.880003,    0, "m³/s", "CFM"),
        Q.Pressure     => (1 / 249.08891,  0, "Pa", "inH₂O"),
        Q.WindPressure => (0.02088543,     0, "Pa", "psf"),
        Q.Force        => (0.2248089431,   0, "N", "lbf"),
        Q.Length       => (3.280839895,    0, "m", "ft"),
        Q.SmallLength  => (39.37007874,    0, "mm", "in"),
        Q.Density      => (0.06242796,     0, "kg/m³", "lb/ft³"),
        Q.KinViscosity => (10.76391042,    0, "m²/s", "ft²/s"),
        Q.Temperature  => (1.8,            32, "°C", "°F"),
        _ => (1, 0, "", "")
    };

    public static string Unit(Q q, bool us) => us ? Def(q).us : Def(q).si;
    /// <summary>
    /// SmallLength is held in metres but labelled mm, so metric multiplies by 1000, while the US
    /// factor goes straight from metres to inches: 0.0254 m shows as 25.4 mm or 1 in. Offsets are
    /// added after scaling, so 20 °C shows as 68 °F.
    /// </summary>
    public static double Out(Q q, double si, bool us) { if (!us) return q == Q.SmallLength ? si * 1000 : si; var d = Def(q); return si * d.scale + d.offset; }
    /// <summary>
    /// This is the exact inverse of Out: 68 °F comes back as (68 − 32) / 1.8 = 20 °C.
    /// </summary>
    public static double In(Q q, double shown, bool us) { if (!us) return q == Q.SmallLength ? shown / 1000 : shown; var d = Def(q); return (shown - d.offset) / d.scale; }

    /// <summary>Formatting is identical either way: this is where it finally happens, on display values.</summary>
    public static string Show(Q q, double si, bool us) => Fmt.Sig4(Out(q, si, us)) + " " + Unit(q, us);

    // Three significant figures below 1 000; from 1 000 up, whole numbers with thousands grouped.
    public static string Show3(Q q, double si, bool us) { double v = Out(q, si, us); return (Math.Abs(v) >= 1000 ? v.ToString("N0", Fmt.Num) : double.Parse(v.ToString("G3", Fmt.Num), Fmt.Num).ToString(Fmt.Num)) + " " + Unit(q, us); }

    /// <summary>The displayed value to four significant figures, as text for an input box.</summary>
    public static string Box(Q q, double si, bool us) => Out(q, si, us).ToString("G4", Fmt.Num);

    /// <summary>In US units, the value with the metric value alongside; in metric, the metric value alone.</summary>
    public static string Both(Q q, double si, bool us) => us ? Show(q, si, true) + " (" + Show(q, si, false) + ")" : Show(q, si, false);

    /// <summary>The pressure kind for a study: internal flow uses Pressure, external flow (or no study) WindPressure.</summary>
    public static Q PressureOf(Study? st) => st != null && st.Type == FlowType.Internal ? Q.Pressure : Q.WindPressure;
}
