using Inventor;

namespace Calsavel.Tests;

/// <summary>What the jobs rest on in the host stand-in: a part built from the examples' sketches,
/// saved in the stand-in's own file and opened again with its tags.</summary>
public class HostTests
{
    [Fact]
    public void AnExampleBuiltFromItsSketchesKeepsItsTagsThroughSaveAndOpen()
    {
        var app = Sandbox.App();
        var doc = Examples.Open(app, "expansion")!;
        Assert.True(System.IO.File.Exists(doc.FullFileName));
        var air = doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().Single(b => b.Name == "Air");
        Assert.Equal(BodyRole.Fluid, Study.RoleOf(air));
        string file = doc.FullFileName;
        doc.Close(true);

        var again = (PartDocument)app.Documents.Open(file);
        Assert.Equal(new[] { "Air", "Pipe" }, again.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().Select(b => b.Name).OrderBy(n => n));
        var st = Study.Analyse(again);
        Assert.True(st.Ok, st.Report());
        Assert.Equal(10, Assert.Single(st.Inlets).Speed, 9);
        Assert.Equal(Math.PI * 0.025 * 0.025, st.Inlets.Single().AreaM2, 4);   // the Ø50 mm bore, faceted
        Assert.Single(st.Outlets);
        Assert.StartsWith("Example", Studies.Active(again).Name);
    }
}
