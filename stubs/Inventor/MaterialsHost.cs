// Part of the CAD host stand-in: the part's material (GeometryDialog.MaterialOf and
// Calsavel.Materials read it). A new part is "Generic", the host's placeholder, with no values.
namespace Inventor
{
    public sealed partial class Material
    {
        public string Name { get; set; }
        /// <summary>kg/cm³ (the host's units of mass and length).</summary>
        public double Density { get; set; }
        /// <summary>J/(kg·K).</summary>
        public double SpecificHeat { get; set; }
        /// <summary>W/(m·K).</summary>
        public double ThermalConductivity { get; set; }
    }

    public sealed partial class PartComponentDefinition
    {
        public Material Material { get; set; } = new Material { Name = "Generic" };
    }
}
