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
    // MegaBlock under the name the support snapshot uses; kept next to it so the members after
    // it keep their values.
    Normal = MegaBlock,
    Ralmebex,
    BalconyRailing,
    // The large-format series under the name the contour inspector uses.
    Series400 = MegaBlock,
    // The standard (GOST) masonry block system under its older names.
    Classic = MegaBlock,
    Gost = MegaBlock,
    // Ralmebex under the short name the 2D plan uses.
    RC = Ralmebex,
    // The names the group inspectors use: the building (regular) blocks, the reinforced-block
    // series and the railing columns.
    Regular = MegaBlock,
    BuildingBlock = MegaBlock,
    ArmoBlock = Ralmebex,
    RailingColumn = BalconyRailing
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
    CustomRebar,
    Rebar6,
    Rebar8
}

/// <summary>
/// The default value is BaseFoundation, so an unset relation reads as BaseFoundation.
/// </summary>
public enum PlaneRelationMode
{
    BaseFoundation,
    SteppedLevel,
    NextFloorOverSlab,
    // The foundation plane under the name the plane bar uses: it sits at 0.
    Ground = BaseFoundation
}
