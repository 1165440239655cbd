using System.Globalization;

namespace Calsavel;

/// <summary>Number and time text, always in the invariant culture: a point for the decimal and no
/// group separator unless the format asks for one, so text put in a box reads back with Ui.Num.</summary>
public static class Fmt
{
    /// <summary>The format provider every number shown or parsed goes through.</summary>
    public static readonly CultureInfo Num = CultureInfo.InvariantCulture;

    /// <summary>
    /// The value in the given .NET format ("0.#", "N0", "0.0e0"…); a missing value shows as "–".
    /// </summary>
    public static string F(double? v, string fmt) => v is double d ? d.ToString(fmt, Num) : "–";

    /// <summary>Four significant figures, trailing zeros dropped: 1234.5 gives "1235", 0.1 gives
    /// "0.1"; a missing value shows as "–".</summary>
    public static string Sig4(double? v) => v is double d ? SigN(d, 4) : "–";

    /// <summary>
    /// n significant figures written out plainly (no exponent for ordinary sizes, no group
    /// separator): SigN(1234.5, 3) gives "1230", SigN(0.012345, 2) gives "0.012".
    /// </summary>
    public static string SigN(double v, int n) =>
        double.Parse(v.ToString("G" + Math.Max(1, n), Num), NumberStyles.Float, Num).ToString(Num);

    /// <summary>
    /// The significant figures a value with a ± band of pct percent deserves: 2 from ±10 %, 3
    /// from ±1 %, 4 below that; 3 when there is no band.
    /// </summary>
    public static int DigitsFor(double? pct) => pct is not double p ? 3 : p >= 10 ? 2 : p >= 1 ? 3 : 4;

    /// <summary>A duration to the minute: "7 min", "1 h 20 min", "2 d 3 h". Never under "1 min".</summary>
    public static string Dur(double minutes)
    {
        long m = Math.Max(1, (long)Math.Round(minutes));
        if (m < 60) return m + " min";
        if (m < 24 * 60) return m % 60 == 0 ? m / 60 + " h" : $"{m / 60} h {m % 60} min";
        long h = (long)Math.Round(m / 60.0);
        return h % 24 == 0 ? h / 24 + " d" : $"{h / 24} d {h % 24} h";
    }

    /// <summary>
    /// An estimated duration, rounded as far as an estimate deserves: whole minutes under 10 min,
    /// 5 min under an hour, a quarter hour under 10 h, the hour above. 37 gives "35 min", 83 gives
    /// "1 h 30 min".
    /// </summary>
    public static string About(double minutes)
    {
        double step = minutes < 10 ? 1 : minutes < 60 ? 5 : minutes < 600 ? 15 : 60;
        return Dur(Math.Round(minutes / step) * step);
    }

    /// <summary>Memory: "300 MB" under a gigabyte, "1.5 GB" under ten, "24 GB" above.</summary>
    public static string Mem(double GB) =>
        GB < 0.95 ? F(Math.Max(100, Math.Round(GB * 10) * 100), "0") + " MB"
        : GB < 10 ? F(GB, "0.#") + " GB"
        : F(GB, "0") + " GB";
}
