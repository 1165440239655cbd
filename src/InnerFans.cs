using System.Globalization;
using Inventor;

namespace Calsavel;

/// <summary>
/// The fans inside the part: each on a work plane across the flow, with its curve and the way it
/// blows. Kept in one attribute set on the part document, as text like Store's sets. They belong
/// to the part, not to a study.
/// </summary>
public static class InnerFans
{
    const string SetName = "Calsavel.InnerFans";
    static readonly CultureInfo C = CultureInfo.InvariantCulture;

    /// <summary>The part's inner fans in the order they were added; empty when none is stored.</summary>
    public static List<InnerFan> Read(PartDocument doc)
    {
        var list = new List<InnerFan>();
        if (!doc.AttributeSets.get_NameIsUsed(SetName)) return list;
        var d = new Dictionary<string, string>();
        foreach (global::Inventor.Attribute a in doc.AttributeSets.get_Item(SetName))
            d[a.Name] = Convert.ToString(a.Value, C)!;
        // Fan i (from 1) is "plane.i", "sign.i" and "curve.i"; the first missing plane ends the list.
        for (int i = 1; d.TryGetValue("plane." + i, out var plane); i++)
            list.Add(new InnerFan
            {
                Plane = plane,
                Sign = d.GetValueOrDefault("sign." + i) == "-1" ? -1 : 1,
                Curve = d.GetValueOrDefault("curve." + i, ""),
            });
        return list;
    }

    /// <summary>Rewrites the set from the list; an empty list leaves no set.</summary>
    public static void Write(PartDocument doc, List<InnerFan> fans)
    {
        if (doc.AttributeSets.get_NameIsUsed(SetName)) doc.AttributeSets.get_Item(SetName).Delete();
        if (fans.Count == 0) return;
        var set = doc.AttributeSets.Add(SetName, false);
        for (int i = 1; i <= fans.Count; i++)
        {
            set.Add("plane." + i, ValueTypeEnum.kStringType, fans[i - 1].Plane ?? "");
            set.Add("sign." + i, ValueTypeEnum.kStringType, fans[i - 1].Sign < 0 ? "-1" : "1");
            set.Add("curve." + i, ValueTypeEnum.kStringType, fans[i - 1].Curve ?? "");
        }
    }

    /// <summary>The fan's work plane, or null when the part has none of that name (renamed or deleted).</summary>
    public static WorkPlane? PlaneOf(PartDocument doc, InnerFan fan)
    {
        try { return doc.ComponentDefinition.WorkPlanes.Cast<WorkPlane>().FirstOrDefault(w => w.Name == fan.Plane); }
        catch { return null; }
    }

    /// <summary>
    /// Where the fan sits and which way it blows: the work plane's origin (m) and its unit normal
    /// turned by the fan's sign. Null when the plane is gone.
    /// </summary>
    public static (double[] origin, double[] normal)? Geometry(PartDocument doc, InnerFan fan)
    {
        var wp = PlaneOf(doc, fan);
        if (wp == null) return null;
        var pl = wp.Plane;
        var n = Calsavel.Geometry.Unit(new[] { pl.Normal.X, pl.Normal.Y, pl.Normal.Z });
        if (n == null) return null;
        int s = fan.Sign < 0 ? -1 : 1;
        return (new[] { pl.RootPoint.X / 100, pl.RootPoint.Y / 100, pl.RootPoint.Z / 100 }, n.Select(x => s * x).ToArray());
    }

    /// <summary>
    /// +1 when the plane's normal points downstream (the inlets all lie behind the plane and the
    /// outlets all in front), −1 when it points upstream, 0 when the plane has no downstream side
    /// (it is gone, or the inlets and outlets are not on either side of it). st null analyses the part.
    /// </summary>
    public static int DownstreamSign(PartDocument doc, string plane, Study? st)
    {
        var g = Geometry(doc, new InnerFan { Plane = plane, Sign = 1 });
        if (g == null) return 0;
        st ??= Study.Analyse(doc);
        var (o, n) = g.Value;
        var ins = st.Inlets.Where(p => p.Centre != null).Select(p => Calsavel.Geometry.Dot(Calsavel.Geometry.Sub(p.Centre, o), n)).ToList();
        var outs = st.Outlets.Where(p => p.Centre != null).Select(p => Calsavel.Geometry.Dot(Calsavel.Geometry.Sub(p.Centre, o), n)).ToList();
        if (ins.Count == 0 || outs.Count == 0) return 0;
        if (ins.All(x => x < 0) && outs.All(x => x > 0)) return 1;
        if (ins.All(x => x > 0) && outs.All(x => x < 0)) return -1;
        return 0;
    }

    /// <summary>The fan's line in the browser: its plane and its curve.</summary>
    public static string Line(PartDocument doc, InnerFan fan, bool us) =>
        "Fan inside on " + fan.Plane
        + (PlaneOf(doc, fan) == null ? " (no work plane of that name: place it again or remove the fan)" : "")
        + " · " + FanEditor.Summary(fan.Points, us);

    /// <summary>
    /// What the inner fans are, as text for the mesh and run fingerprints: each fan's plane,
    /// where the plane is, its sign and its curve. Empty when the part has none.
    /// </summary>
    public static string Signature(PartDocument doc)
    {
        var fans = Read(doc);
        if (fans.Count == 0) return "";
        string V(double[]? v) => v == null ? "-" : string.Join(",", v.Select(x => Math.Round(x, 6).ToString("R", C)));
        return string.Join("\n", fans.Select(f =>
        {
            var g = Geometry(doc, f);
            return $"ifan:{f.Plane}@{V(g?.origin)}/{V(g?.normal)}:{(f.Sign < 0 ? -1 : 1)}:{f.Curve}";
        }));
    }
}
