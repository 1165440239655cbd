using System.Text.RegularExpressions;
using Inventor;

namespace Calsavel;

/// <summary>
/// What a solid body is made of, for heat conduction: the materials offered per body, and which
/// one a body has. The body's own choice counts first, then the part's Inventor material, then a
/// guess from the body's name.
/// </summary>
public static class Materials
{
    public sealed class Mat
    {
        public string Name { get; init; }
        /// <summary>Conductivity (W/m·K); along the board for a circuit board.</summary>
        public double K { get; init; }
        /// <summary>Conductivity through a layered body (W/m·K); 0 when it is the same every way.</summary>
        public double KThrough { get; init; }
        public double Rho { get; init; }    // kg/m³
        public double Cp { get; init; }     // J/kg·K
        public double Emis { get; init; }   // surface emissivity
    }

    /// <summary>The materials offered, in the order of the material box (Info "material").</summary>
    public static readonly List<Mat> All = new()
    {
        new Mat { Name = "Aluminium (alloy)", K = 180, Rho = 2700, Cp = 900, Emis = 0.2 },
        new Mat { Name = "Steel (carbon)", K = 50, Rho = 7850, Cp = 470, Emis = 0.7 },
        new Mat { Name = "Stainless steel", K = 16, Rho = 8000, Cp = 500, Emis = 0.4 },
        new Mat { Name = "Plastic (ABS, PC)", K = 0.2, Rho = 1100, Cp = 1400, Emis = 0.9 },
        new Mat { Name = "Circuit board (FR-4 with copper layers)", K = 20, KThrough = 0.35, Rho = 1900, Cp = 1100, Emis = 0.9 },
    };

    /// <summary>
    /// The body's material, and whether it is only a guess. The name of one that carries
    /// Inventor's own values ends in " (from Inventor)".
    /// </summary>
    public static (Mat, bool heuristic) For(BodyTag? t, SurfaceBody b)
    {
        if (!string.IsNullOrEmpty(t?.Material))
            // "Custom", or a name the list no longer has: the values stored with it.
            return (Find(t.Material) ?? new Mat { Name = t.Material, K = t.K, KThrough = t.KThrough, Rho = t.SolidRho, Cp = t.Cp, Emis = t.Emis }, false);
        string inv = InventorName(b);
        if (inv != null && !InventorGeneric(b))
        {
            var named = Match(inv);
            if (named != null) return (named, false);
            var m = ((PartComponentDefinition)b.Parent).Material;
            // Inventor keeps density in kg/cm³.
            if (m.ThermalConductivity > 0 && m.Density > 0 && m.SpecificHeat > 0)
                return (new Mat { Name = inv + " (from Inventor)", K = m.ThermalConductivity, Rho = m.Density * 1e6, Cp = m.SpecificHeat, Emis = 0.9 }, false);
        }
        return (Match(b.Name) ?? All[0], true);
    }

    /// <summary>The listed material of that name, or of the name before its bracket ("Stainless steel", "Aluminium"); null if none.</summary>
    public static Mat? Find(string name) =>
        All.FirstOrDefault(m => string.Equals(m.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? All.FirstOrDefault(m => string.Equals(m.Name.Split(" (")[0], name?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether the part's Inventor material is "Generic", Inventor's placeholder.</summary>
    public static bool InventorGeneric(SurfaceBody b) =>
        InventorName(b)?.StartsWith("Generic", StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>The name of the part's Inventor material, or null when it cannot be read.</summary>
    public static string? InventorName(SurfaceBody b)
    {
        try { string n = ((PartComponentDefinition)b.Parent).Material?.Name; return string.IsNullOrWhiteSpace(n) ? null : n; }
        catch { return null; }
    }

    /// <summary>The listed material a name speaks of ("Aluminum 6061", "Stainless Steel 440C", "PCB_main"), or null.</summary>
    static Mat? Match(string name)
    {
        string s = name ?? "";
        bool Has(string rx) => Regex.IsMatch(s, rx, RegexOptions.IgnoreCase);
        if (Has(@"stainless|inox|\b(304|316)\b")) return All[2];
        if (Has(@"pcb|fr-?4|circuit|board")) return All[4];
        if (Has(@"alumin|\balu")) return All[0];
        if (Has(@"steel|iron|stahl")) return All[1];
        if (Has(@"plastic|\babs\b|polycarbonate|\bpc\b|nylon|polyamide|acetal|\bpom\b|acrylic|pmma|polyethylene|polypropylene|\bpvc\b")) return All[3];
        return null;
    }
}
