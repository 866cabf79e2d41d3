using System.Collections.Generic;
using DaltaZo.Models;
using DaltaZo.Services.Rendering3D;

namespace DaltaZo.Services.Optimization
{
    /// <summary>
    /// Подбор складского блока или обрезка под изменённый пролёт блока; подбор ведёт BlockReuseHelper.
    /// </summary>
    internal static class WarehouseOffcutService
    {
        /// <summary>RALMEBEX: обрезок или блок со склада под длину newLength.</summary>
        public static bool TryPlaceRalmebexOffcut(BlockModel block, LineModel line, int newLength, double factoryLength, int newStart, int newEnd, ProjectWarehouse warehouse)
            => BlockReuseHelper.TryReuseExisting(block, line, newLength, factoryLength, newStart, newEnd, warehouse);

        /// <summary>Мегаблок: обрезок или блок со склада точно под пролёт [newStart, newEnd].</summary>
        public static bool TryPlaceOffcut(BlockModel block, LineModel line, double dx, double dy, int newStart, int newEnd, bool trimStartTenon, bool trimEndTenon,
            string note, ProjectWarehouse warehouse, List<BlockModel> allBlocks, IReadOnlyList<PhysicalSeam> forbiddenNeighborSeams, double integrityOverlap, int largestStoreLength)
            => BlockReuseHelper.TryCutToExactFit(block, line, dx, dy, newStart, newEnd, trimStartTenon, trimEndTenon, note, warehouse, allBlocks,
                forbiddenNeighborSeams, integrityOverlap, largestStoreLength);

        /// <summary>Проём частично вырезает ряд на этом пролёте.</summary>
        public static bool HasOpeningCutout(LineModel line, int courseIndex, double start, double end)
            => BlockReuseHelper.IsRalmebexOpeningZone(line, courseIndex, start, end);
    }
}
