/*
 * Tests the pure rules with no host: fluid properties by name and temperature, the wind profile by
 * terrain category, and fan-curve evaluation and flags.
 */
using Calsavel;

namespace Calsavel.Tests;

/// <summary>The fluid, wind and fan rules that the set-up and run steps rest on.</summary>
public class RulesTests
{
    [Fact]
    public void MediumPropsFollowSutherlandForAirAndTheTableForWater()
    {
        var air = Medium.Props("Air (20 °C)", 20)!.Value;
        Assert.Equal(1.204, air.rho, 3);
        Assert.Equal(1.51e-5, air.nu, 7);
        var water = Medium.Props("Water", 25)!.Value;         // half way between 20 and 30 °C
        Assert.Equal(996.93, water.rho, 2);
        Assert.Equal(0.9025e-6, water.nu, 10);
        Assert.Equal(Medium.Props("Water", 100), Medium.Props("Water", 150));   // clamped, not null
        Assert.Null(Medium.Props("Oil", 20));
        Assert.Null(Medium.Props("Air", -230));
    }

    [Fact]
    public void WindProfileRaisesLowHeightsAndFallsBackToCategoryTwo()
    {
        var ii = Terrain.Of("II");
        // Worked: 0.19 × ln 200 ≈ 1.0067, and times 25 that is about 25.17 for MeanWind(25, 10).
        Assert.Equal(0.19 * Math.Log(200) * 25, ii.MeanWind(25, 10), 9);
        Assert.Equal(ii.MeanWind(25, ii.Zmin), ii.MeanWind(25, 0.1), 9);
        Assert.Same(ii, Terrain.Of("nonsense"));
        Assert.True(Terrain.Of("IV").MeanWind(25, 10) < Terrain.Of("0").MeanWind(25, 10));
    }

    [Fact]
    public void FanCurveIsMonotoneBetweenPointsAndStraightPastTheEnd()
    {
        var p = new List<(double x, double y)> { (0, 100), (1, 90), (2, 40), (3, 0) };
        // Linear between (1, 90) and (2, 40): 90 + 0.5 × (40 − 90) = 65.
        Assert.Equal(65, FanMath.Eval(p, 1.5, linear: true), 9);
        for (double q = 1.0; q <= 2.0; q += 0.1)
        {
            double v = FanMath.Eval(p, q, linear: false);
            Assert.InRange(v, 40, 90);                           // no overshoot between samples
        }
        // The segment from (2, 40) to (3, 0) falls 40 per unit, so at 4 it gives −40.
        Assert.Equal(-40, FanMath.Eval(p, 4, linear: false), 9);  // last segment continued
        // Before the first point the value is held at 100; continuing the first segment would give
        // 110.
        Assert.Equal(100, FanMath.Eval(p, -1, linear: false));
        Assert.True(FanMath.IsLinear(FanMath.WithLinear("0,100;3,0", true)));
        Assert.False(FanMath.IsLinear("0,100;3,0"));
        Assert.False(FanMath.HasStall(p));
        // This curve rises from 50 to 80 before it falls, whereas the first curve only falls.
        Assert.True(FanMath.HasStall(new List<(double x, double y)> { (0, 50), (1, 80), (2, 0) }));
    }
}
