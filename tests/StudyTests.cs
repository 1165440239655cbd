/*
 * Runs Study.Analyse on three parts built through the host: the sandbox duct, a house inside an
 * external air box, and the duct with its outlet tag cleared.
 */
using Inventor;

namespace Calsavel.Tests;

/// <summary>Study.Analyse on parts built through the host stand-in.</summary>
public class StudyTests
{
    [Fact]
    public void InternalDuctGivesItsInletAndOutletPorts()
    {
        var st = Study.Analyse(Sandbox.Duct(Sandbox.App(), speed: 5));
        Assert.True(st.Ok, st.Report());
        Assert.Equal(FlowType.Internal, st.Type);
        Assert.Equal("Air", st.Fluid.Name);
        var inlet = Assert.Single(st.Inlets);
        Assert.Equal(5, inlet.Speed, 9);
        // The 4 × 4 cm duct end: 16 cm² = 0.0016 m².
        Assert.Equal(0.0016, inlet.AreaM2, 9);
        Assert.Single(st.Outlets);
        Assert.Equal(5, st.InletVelocity, 9);
        Assert.Equal(0, st.OutletPressure, 9);
    }

    [Fact]
    public void ExternalBoxNamesItsSides()
    {
        var doc = Sandbox.NewPart(Sandbox.App());
        // The air spans x −50 to 150, y −50 to 50 and z 0 to 80 cm, and the house lies inside it;
        // only the air is tagged as fluid.
        var air = Sandbox.Box(doc, "Air", -50, -50, 0, 150, 50, 80);
        Sandbox.Box(doc, "House", 0, -10, 0, 20, 10, 15);
        Store.WriteBody(air, new BodyTag { Role = BodyRole.Fluid });
        Templates.Defaults(doc, FlowType.ExternalBox);
        Roles.Write(Sandbox.Side(air, 'x', -50), Role.Inlet, 12);
        Roles.Write(Sandbox.Side(air, 'x', 150), Role.Outlet, 0);
        var st = Study.Analyse(doc);
        Assert.Equal(FlowType.ExternalBox, st.Type);
        // Each of the six outer sides gets one name.
        Assert.Equal(new[] { "xmax", "xmin", "ymax", "ymin", "zmax", "zmin" }, st.OuterSide.Values.OrderBy(v => v));
        Assert.Equal("xmin", st.OuterSide[Sandbox.Side(air, 'x', -50)]);
        Assert.Equal("House", Assert.Single(st.Solids).Name);
        Assert.Equal(12, st.InletVelocity, 9);
    }

    [Fact]
    public void MissingOutletBlocksWithTheIssueAdviceExplains()
    {
        var app = Sandbox.App();
        var doc = Sandbox.Duct(app);
        // The air body's face at z = 20 is the outlet that Sandbox.Duct tagged.
        Roles.Clear(Sandbox.Side(doc.ComponentDefinition.SurfaceBodies[1], 'z', 20));
        var st = Study.Analyse(doc);
        Assert.False(st.Ok);
        var issue = Assert.Single(st.Issues, i => i.Blocking);
        // IsMissingInletOutlet recognises the issue by its message text, the same text Advice.For
        // takes.
        Assert.True(Study.IsMissingInletOutlet(issue.Message));
        var (why, fix) = Advice.For(issue.Message);
        Assert.False(string.IsNullOrEmpty(why));
        Assert.False(string.IsNullOrEmpty(fix));
    }
}
