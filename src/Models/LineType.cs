namespace DaltaZo.Models;

/// <summary>
/// What a plan line stands for: a wall, an auxiliary construction line, or the edge of a roof or
/// a slab.
/// </summary>
public enum LineType
{
    Wall,
    Construction,
    Roof,
    Slab
}
