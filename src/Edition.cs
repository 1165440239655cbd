namespace Calsavel;

// Optional features are switched on through the CALSAVEL_FEATURES environment variable, a list
// separated by commas, semicolons or spaces ("heat", "porous"); without it both are off.
public static class Edition
{
    public const string HeatKept = "This part has heat settings from an earlier version. They are kept in the " +
        "part, and this edition simulates the flow only.";
    public const string PorousKept = "is set as a porous body, which this edition doesn't simulate: set its Role " +
        "to Solid body or Shall be excluded from study (1 Geometry).";

    /// <summary>
    /// Read once, when the type is first used, so a changed variable takes effect only after a
    /// restart. Matching ignores case: "Heat; PORous" turns on both.
    /// </summary>
    private static readonly string[] On = (Environment.GetEnvironmentVariable("CALSAVEL_FEATURES") ?? "")
        .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
        .Select(s => s.Trim().ToLowerInvariant()).ToArray();

    public static readonly bool Heat = On.Contains("heat");
    public static readonly bool Porous = On.Contains("porous");
}
