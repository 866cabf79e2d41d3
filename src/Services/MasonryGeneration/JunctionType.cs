namespace DaltaZo.Services.MasonryGeneration;

/// <summary>
/// The default value is CornerL, so an unassigned junction reads as CornerL.
/// </summary>
public enum JunctionType
{
    CornerL,
    TeeJunction,
    CrossX,
    Straight
}
