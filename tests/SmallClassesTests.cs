/*
 * Tests the small helpers the set-up steps use: number text, face and opening geometry in metres,
 * the choice of material, and inner fans stored in the part. The geometry, material and fan tests
 * build parts with the host's sketch and feature calls. The fan test saves, closes and reopens the
 * part, so what it reads comes from the file.
 */
using System.Globalization;
using Inventor;

namespace Calsavel.Tests;

/// <summary>Number text, the metre geometry of faces and openings, the material order and the
/// inner fans kept in the part: the rules the set-up steps rest on.</summary>
public class SmallClassesTests
{
    [Fact]
    public void FmtRoundsInTheInvariantCultureWhateverTheMachine()
    {
        var was = CultureInfo.CurrentCulture;
        try
        {
            // de-DE writes a decimal comma, so the points in the expected text show that the
            // culture is ignored; finally restores the thread's culture for later tests.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Assert.Equal("1230", Fmt.SigN(1234.5, 3));
            Assert.Equal("0.012", Fmt.SigN(0.012345, 2));
            Assert.Equal("12.35", Fmt.Sig4(12.345));
            Assert.Equal("–", Fmt.Sig4(null));
            Assert.Equal("2.5", Fmt.F(2.5, "0.#"));
            // 83 is read as minutes: 60 + 23.
            Assert.Equal("1 h 23 min", Fmt.Dur(83));
            Assert.Equal("35 min", Fmt.About(37));
            Assert.Equal("1.6 GB", Fmt.Mem(1.6));
            Assert.Equal(2, Fmt.DigitsFor(12));
            Assert.Equal(4, Fmt.DigitsFor(0.5));
        }
        finally { CultureInfo.CurrentCulture = was; }
    }

    [Fact]
    public void GeometryGivesMetresAndTheOpeningOfAPipeEnd()
    {
        var app = Sandbox.App();
        var doc = Sandbox.NewPart(app);
        // A 10 × 20 × 30 cm block: its top face is 200 cm² = 0.02 m², centred at (5, 10, 30) cm.
        var box = Sandbox.Box(doc, "Block", 0, 0, 0, 10, 20, 30);
        var top = Sandbox.Side(box, 'z', 30);
        Assert.Equal(0.02, Geometry.AreaM2(top), 9);
        Assert.Equal(new[] { 0.05, 0.1, 0.3 }, Geometry.Center(top).Select(x => Math.Round(x, 9)));
        Assert.Equal(new[] { 0.0, 0, 1 }, Geometry.Normal(top)!.Select(x => Math.Round(x, 9)));

        // A tube wall, bore 5 cm, revolved from its half-section: the bore's rim at z = 0 is an opening.
        var def = doc.ComponentDefinition;
        var sk = def.Sketches.Add(def.WorkPlanes[2]);
        // The model points (x, 0, z) give a band 2.5 to 2.8 cm across and 0 to 40 cm along Z.
        // Revolved fully about WorkAxes[3], the band becomes the part's second body, a tube wall.
        var pts = new[] { (2.5, 0.0), (2.8, 0.0), (2.8, 40.0), (2.5, 40.0) }
            .Select(p => sk.SketchPoints.Add(sk.ModelToSketchSpace(app.TransientGeometry.CreatePoint(p.Item1, 0, p.Item2)))).ToList();
        for (int i = 0; i < 4; i++) sk.SketchLines.AddByTwoPoints(pts[i], pts[(i + 1) % 4]);
        def.Features.RevolveFeatures.AddFull(sk.Profiles.AddForSolid(), def.WorkAxes[3], PartFeatureOperationEnum.kNewBodyOperation);
        var tube = def.SurfaceBodies[2];
        var rim = tube.Faces.Cast<Face>().SelectMany(f => f.Edges.Cast<Edge>())
            .First(e => e.Geometry is Circle c && Math.Abs(c.Radius - 2.5) < 1e-9 && Math.Abs(c.Center.Z) < 1e-9);
        var loop = Geometry.OpeningLoop(rim)!;
        // π × 0.025² ≈ 0.0019635 m².
        Assert.Equal(Math.PI * 0.025 * 0.025, loop.Area, 4);        // the faceted circle, within 1 %
        // 4A/P for a circle equals its diameter, here 0.05 m.
        Assert.Equal(0.05, loop.HydraulicD, 3);
        Assert.Equal(-1, Math.Round(loop.Normal[2], 6));           // out of the tube's end, away from the body
        Assert.Equal(loop.Area, Geometry.Lid(loop).Sum(t => Area(t)), 6);
    }

    /// <summary>
    /// Half the length of the cross product of two edges, where that length is the square root of
    /// the vector's dot product with itself.
    /// </summary>
    static double Area(double[][] t) => 0.5 * Math.Sqrt(Geometry.Dot(Geometry.Cross(Geometry.Sub(t[1], t[0]), Geometry.Sub(t[2], t[0])), Geometry.Cross(Geometry.Sub(t[1], t[0]), Geometry.Sub(t[2], t[0]))));

    [Fact]
    public void MaterialsTakeTheStoredOneThenTheHostsByNameThenAGuess()
    {
        var doc = Sandbox.NewPart(Sandbox.App());
        var board = Sandbox.Box(doc, "PCB main", 0, 0, 0, 10, 10, 1);
        // With no tag and no part material, the guess comes from the body's name; this is the one
        // case here where the flag is true.
        Assert.Equal(("Circuit board (FR-4 with copper layers)", true), Name(Materials.For(null, board)));
        doc.ComponentDefinition.Material = new Material { Name = "Stainless Steel 316" };
        Assert.Equal(("Stainless steel", false), Name(Materials.For(null, board)));
        Assert.Equal(("Plastic (ABS, PC)", false), Name(Materials.For(new BodyTag { Material = "Plastic (ABS, PC)" }, board)));
        // Item1 is the material; for Custom, K and SolidRho come straight from the tag.
        var custom = Materials.For(new BodyTag { Material = "Custom", K = 3, SolidRho = 1000 }, board).Item1;
        Assert.Equal((3.0, 1000.0), (custom.K, custom.Rho));
    }

    static (string, bool) Name((Materials.Mat m, bool h) r) => (r.m.Name, r.h);

    [Fact]
    public void InnerFansSurviveTheAttributesAndTheSavedPart()
    {
        var app = Sandbox.App();
        var doc = Sandbox.Duct(app);
        // The plane is offset 10 cm from WorkPlanes[3], so the fan's origin reads back as z = 0.1
        // m.
        var plane = doc.ComponentDefinition.WorkPlanes.AddByPlaneAndOffset(doc.ComponentDefinition.WorkPlanes[3], 10.0);
        InnerFans.Write(doc, new List<InnerFan> { new() { Plane = plane.Name, Curve = "0:200;0.01:0", Sign = -1 } });
        string file = System.IO.Path.Combine(Sandbox.Root, "fan.ipt");
        doc.SaveAs(file, false);
        doc.Close(true);
        var again = (PartDocument)app.Documents.Open(file);
        var fan = Assert.Single(InnerFans.Read(again));
        Assert.Equal((plane.Name, -1), (fan.Plane, fan.Sign));
        Assert.Equal(new List<(double q, double dp)> { (0, 200), (0.01, 0) }, fan.Points);
        var (origin, normal) = InnerFans.Geometry(again, fan)!.Value;
        Assert.Equal(0.1, origin[2], 9);
        Assert.Equal(-1, normal[2], 9);
        // Writing an empty list removes the stored fans.
        InnerFans.Write(again, new List<InnerFan>());
        Assert.Empty(InnerFans.Read(again));
    }
}
