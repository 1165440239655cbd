/*
 * Enumerations shared across Calsavel: body roles, flow types, displayed quantity kinds and
 * boundary roles.
 */
namespace Calsavel;

public enum BodyRole
{
    Fluid = 0,
    Solid = 1,
    Excluded = 2,
    Porous = 3,
    Unset = 4,
    Unclassified = 5,
}

/// <summary>
/// Only Internal takes Reynolds length from the inlet; both external kinds use the part's size.
/// </summary>
public enum FlowType
{
    ExternalAuto = 0,
    Internal = 1,
    ExternalBox = 2,
}

public enum Q
{
    Speed = 0,
    WindSpeed = 1,
    FlowRate = 2,
    Pressure = 3,
    WindPressure = 4,
    Force = 5,
    Length = 6,
    SmallLength = 7,
    Density = 8,
    KinViscosity = 9,
    /// <summary>
    /// Temperature is the only kind converted with an offset as well as a scale.
    /// </summary>
    Temperature = 10,
}

public enum Role
{
    Inlet = 0,
    Outlet = 1,
    OpenFarField = 2,
    Wall = 3,
    SlipSymmetry = 4,
    Ground = 5,
}
