using System.Linq;
using DaltaZo.Models;
using DaltaZo.Services.Geometry;

namespace DaltaZo.Services.Optimization
{
    /// <summary>Допуски подбора блоков со склада.</summary>
    internal static class BlockTolerances
    {
        /// <summary>
        /// Наибольшая заводская длина рядового блока для системы и толщины стены; без каталога —
        /// длина рядового блока стены.
        /// </summary>
        public static double GetMaxStockLength(LineModel line)
        {
            var lengths = BlockCatalogService.Instance.GetAvailableFactoryLengthsForWall(line.BlockSystem, line.Thickness, BlockRole.Wall);
            return lengths.Count > 0 ? lengths.Max() : LineSceneHelpers.GetPreferredUnitLength(line);
        }
    }
}
