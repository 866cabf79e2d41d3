namespace DaltaZo.Services.MasonryGeneration;

/// <summary>
/// The default value is CornerL, so an unassigned junction reads as CornerL.
/// </summary>
public enum JunctionType
{
    CornerL,
    TeeJunction,
    CrossX,
    Straight,
    // A two-wall corner, a three-wall tee and a junction of more walls under the generators' names.
    RegularJoint = CornerL,
    ReverseTee = TeeJunction,
    Tee = CrossX
}
