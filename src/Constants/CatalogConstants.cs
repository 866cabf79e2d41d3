using DaltaZo.Models;

namespace DaltaZo.Constants;

public static class CatalogConstants
{
    /// <summary>Type name of the U-shaped belt block (see <see cref="BlockModel.BlockType"/>).</summary>
    public const string UBlockTypeName = nameof(BlockRole.UShapeBelt);
}
