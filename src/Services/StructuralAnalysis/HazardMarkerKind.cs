namespace DaltaZo.Services.StructuralAnalysis;

/// <summary>
/// Values are numbered from 0 in declaration order; inserting members shifts later values.
/// </summary>
public enum HazardMarkerKind
{
    SeamSeparation,
    DiagonalCrack,
    BearingCrushZone,
    LintelBendingBreak,
    PierOverload,
    CornerUnbondedJoint,
    FoundationDpcSlip
}
