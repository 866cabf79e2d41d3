namespace DaltaZo.Models;

/// <summary>
/// The default value is Window, not Empty.
/// </summary>
public enum OpeningType
{
    Window,
    Door,
    Gate,
    Empty
}

public enum NodeType
{
    Primary,
    Auxiliary
}

public enum WallBlockSystem
{
    MegaBlock,
    Ralmebex,
    BalconyRailing,
    // The standard (GOST) masonry block system under its older names.
    Classic = MegaBlock,
    Gost = MegaBlock
}

public enum MortarJointType
{
    CementSandMortar,
    ThinBedMineralGlue,
    PolyurethaneFoam,
    CustomCompound,
    CementSand = CementSandMortar
}

public enum RebarMaterialKind
{
    SteelRibbed,
    FiberglassComposite,
    BasaltComposite,
    SteelWireMesh,
    CustomRebar
}

/// <summary>
/// The default value is BaseFoundation, so an unset relation reads as BaseFoundation.
/// </summary>
public enum PlaneRelationMode
{
    BaseFoundation,
    SteppedLevel,
    NextFloorOverSlab
}
