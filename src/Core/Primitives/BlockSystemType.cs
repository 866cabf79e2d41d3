using DaltaZo.Models;

namespace DaltaZo.Core.Primitives;

/// <summary>
/// The block systems under their core names: the program's own system is the one that
/// <see cref="WallBlockSystem"/> calls Ralmebex.
/// </summary>
public static class BlockSystemType
{
    public const WallBlockSystem DaltaZo = WallBlockSystem.Ralmebex;
}
