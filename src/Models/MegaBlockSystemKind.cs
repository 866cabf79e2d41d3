namespace DaltaZo.Models;

/// <summary>
/// The block systems under the names the settings checks use.
/// </summary>
public static class MegaBlockSystemKind
{
    public const WallBlockSystem RalmebexBlock = WallBlockSystem.Ralmebex;
}
