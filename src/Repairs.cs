using System;
using System.Collections.Generic;
using System.Linq;
using Inventor;
using Application = Inventor.Application;

namespace Calsavel;

/// <summary>Geometry checks: MeasureTools.GetMinimumDistance between the study's own solids,
/// and a range-box test for details the mesher cannot represent.</summary>
public static class Repairs
{
    /// <summary>The mesher's cell size at default settings, from the model's own dimensions:
    /// the external case at character 5, the internal one at 20, the block mesher at character 8.
    /// The checks below share this one estimate.</summary>
    public static double SurfaceCellCm(Study st)
    {
        // Any failure, e.g. no solids for Max or a missing fluid body, gives 0, which Find reads
        // as "skip every check".
        try
        {
            switch (st.Type)
            {
                case FlowType.ExternalAuto:
                    // With a ground plane only the height counts; otherwise the largest of the
                    // height and the horizontal extent.
                    double tall = st.Solids.Max(b => b.RangeBox.MaxPoint.Z - b.RangeBox.MinPoint.Z);
                    double wide = st.Solids.Max(b => Math.Max(b.RangeBox.MaxPoint.X - b.RangeBox.MinPoint.X, b.RangeBox.MaxPoint.Y - b.RangeBox.MinPoint.Y));
                    // E.g. 200 cm tall, 150 cm wide, no ground: 200 / 5 / 16 = 2.5 cm.
                    return (st.Flow.Ground ? tall : Math.Max(tall, wide)) / 5.0 / 16.0;   // char 5 = edge/5
                case FlowType.Internal:
                    // With a fluid body the base is a fixed 10, so 0.5 cm. Otherwise the largest
                    // opening hydraulic diameter is used, with 0.1 when unknown or there are no
                    // openings, e.g. 0.05 × 100 / 20 = 0.25 cm.
                    return (st.Fluid != null ? 10.0 : (st.Openings.Select(o => Geometry.OpeningLoop(o.Edge)?.HydraulicD ?? 0.1).DefaultIfEmpty(0.1).Max() * 100.0)) / 20.0;
                default:
                    var fb = st.Fluid.RangeBox;
                    // E.g. a fluid box whose longest edge is 400 cm gives 400 / 100 / 8 = 0.5 cm.
                    return Math.Max(fb.MaxPoint.X - fb.MinPoint.X, Math.Max(fb.MaxPoint.Y - fb.MinPoint.Y, fb.MaxPoint.Z - fb.MinPoint.Z)) / 100.0 / 8.0;
                }
        }
        catch { return 0; }
    }

    public sealed class Finding
    {
        public string Message;
        public List<Face> Faces = new();
    }

    public static List<Finding> Find(Application app, PartDocument doc, Study st)
    {
        var findings = new List<Finding>();
        double cell = SurfaceCellCm(st);
        if (cell <= 0) return findings;

        // An internal study with a fluid body checks that body's faces instead of the solids.
        var solids = st.Type == FlowType.Internal && st.Fluid != null ? new List<SurfaceBody> { st.Fluid } : st.Solids;

        // 1. Details no mesher can represent.
        var small = solids.SelectMany(b => b.Faces.Cast<Face>())
            .Where(f =>
            {
                var box = f.Evaluator.RangeBox; 
                double sx = box.MaxPoint.X - box.MinPoint.X, sy = box.MaxPoint.Y - box.MinPoint.Y, sz = box.MaxPoint.Z - box.MinPoint.Z;
                // The middle extent is tested, so a face must be narrow in two directions: a 30 ×
                // 0.2 mm strip is flagged at a 2.5 mm cell, while a large flat face with zero
                // depth is not.
                var v = new[] { sx, sy, sz }.OrderBy(v2 => v2).ToArray();
                return v[1] < cell;
            }).ToList();
        if (small.Count > 0)
            findings.Add(new Finding { Message = $"{small.Count} small detail(s) narrower than the mesh cell (~{Fmt.F(cell * 10.0, "0.#")} mm) will be smoothed over by the mesher", Faces = small });

        // 2. Gaps and seams between the study's own solids.
        var bodies = st.Solids.Take(12).ToList();
        // Only the first 12 solids are paired, at most 66 distance measurements.
        for (int i = 0; i < bodies.Count; i++)
            for (int j = i + 1; j < bodies.Count; j++)
            {
                double d;
                try
                {
                    object p1 = null;
                    d = app.MeasureTools.GetMinimumDistance(bodies[i], bodies[j],
                        InferredTypeEnum.kNoInference, InferredTypeEnum.kNoInference, ref p1);
                }
                catch { continue; }
                string pair = $"'{bodies[i].Name}' and '{bodies[j].Name}'";
                // Distances are in Inventor's centimetres, so under 0.0001 cm (1 µm) counts as
                // touching; the messages multiply by 10 for mm.
                if (d < 0.0001)
                    findings.Add(new Finding { Message = $"{pair} touch or overlap: they are meshed as one solid" });
                else if (d < cell)
                    findings.Add(new Finding { Message = $"The gap between {pair} ({Fmt.F(d * 10.0, "0.#")} mm) is narrower than the mesh cell (~{Fmt.F(cell * 10.0, "0.#")} mm): the mesher closes it" });
            }
        return findings;
    }
}
