using Inventor;

namespace Calsavel;

/// <summary>
/// One-click defaults: "Wind load", "Pressure drop", "Pressure drop, water".
/// Applying one sets the fluid + result defaults; the boundaries are still tagged in the 3D view,
/// and the use case itself is picked in the case panel.
/// </summary>
public static class Templates
{
    public sealed class Template
    {
        public string Name;
        /// <summary>Which use case the template is for.</summary>
        public FlowType Type;
        public bool Forces, PressureDrop;
        public string Medium = "Air (20 °C)";
        public double Wind = 10;
        public string WindKind = "uniform";     // "uniform" or "en"
        public double Vb0 = 25;
        public bool Ground = true;
        public string Terrain = "II";
        public bool Pictures = true;
        public int Iterations = 1500;
    }
    public static readonly Template[] All =
    {
        new() { Name = "Wind load", Type = FlowType.ExternalAuto, WindKind = "en", Vb0 = 25, Ground = true, Terrain = "II", Forces = true, Pictures = true },
        new() { Name = "Pressure drop", Type = FlowType.Internal, PressureDrop = true, Pictures = true },
        new() { Name = "Pressure drop, water", Type = FlowType.Internal, PressureDrop = true, Medium = "Water (20 °C)", Pictures = true },
    };

    /// <summary>Switches the use case and marks its settings unconfirmed.</summary>
    public static void Defaults(PartDocument doc, FlowType type)
    {
        // With no stored flow, settings start from terrain "II".
        var f = Store.ReadFlow(doc) ?? new FlowSettings { Terrain = "II" };
        f.Type = type;
        Store.WriteFlow(doc, f);
        // Switching use case starts unconfirmed: a region or conditions confirmed for the other one
        // do not hold here.
        foreach (string key in new[] { "fluid", "goals", "mesh", "boundaries" })
            Store.Confirm(doc, key, false);
        // This replaces any earlier iterations or transient choice.
        Store.WriteSim(doc, new SimSettings());     // steady by default
    }

    public static void Apply(PartDocument doc, Template t)
    {
        // The template's Medium must exactly match a preset name, or First throws.
        var m = Medium.Presets.First(p => p.Name == t.Medium);
        var flow = Store.ReadFlow(doc) ?? new FlowSettings();
        bool switched = flow.Type != t.Type;
        flow.Type = t.Type;
        flow.Medium = m.Name; flow.Rho = m.Rho; flow.Nu = m.Nu; flow.TempC = m.TempC; flow.MediumSet = true;
        // Other use cases leave the stored wind fields as they were.
        if (t.Type == FlowType.ExternalAuto)        // a preset with no wind would hand the user a case that cannot run
        {
            flow.WindSpeed = t.Wind; flow.Ground = t.Ground; flow.Terrain = t.Terrain;
            flow.WindKind = t.WindKind; flow.Vb0 = t.Vb0;
        }
        Store.WriteFlow(doc, flow);
        // Switching use case starts unconfirmed, as in Defaults.
        if (switched)
            foreach (string key in new[] { "fluid", "goals", "mesh", "boundaries" })
                Store.Confirm(doc, key, false);
        // Templates always give a steady run with their own iteration count, 1500 unless set.
        Store.WriteSim(doc, new SimSettings { Transient = false, Iterations = t.Iterations });
        // Results settings are replaced as a whole. Unless the use case changed, confirmations
        // are left as they are.
        Store.WriteResults(doc, new ResultsWanted { Forces = t.Forces, PressureDrop = t.PressureDrop, Pictures = t.Pictures });
    }
}
