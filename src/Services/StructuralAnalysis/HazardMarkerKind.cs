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
    FoundationDpcSlip,
    // The names the analysis uses for the shear markers: a cut on the foundation damp-proof course
    // and a shear break in a bed joint, drawn as a joint separation.
    FoundationCutShear = FoundationDpcSlip,
    PointShearBreak = SeamSeparation
}
