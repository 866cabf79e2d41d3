namespace DaltaZo.Services.StructuralAnalysis;

/// <summary>
/// The default value is ExteriorLoadBearing, so an unset role reads as ExteriorLoadBearing.
/// </summary>
public enum WallStructuralRole
{
    ExteriorLoadBearing,
    LoadBearingPartition,
    NonBearingPartition,
    // A curtain wall carries no load from above: the non-bearing partition.
    Curtain = NonBearingPartition
}
