using System.Collections.Generic;
using DaltaZo.Models;
using DaltaZo.Services.Rendering3D;

namespace DaltaZo.Services.Optimization
{
    /// <summary>
    /// Сдвиг и подрезка блоков ряда для глобального оптимайзера швов: проверки и изменения
    /// выполняет RalmebexBlockPlacementService.
    /// </summary>
    internal static class BlockShiftService
    {
        /// <summary>Переводит блок с пролёта [oldStart, oldEnd] на [newStart, newEnd] вдоль стены.</summary>
        public static void ApplyBlockShift(BlockModel block, LineModel line, double dx, double dy, int oldStart, int oldEnd, int newStart, int newEnd,
            string reason, ProjectWarehouse warehouse, List<BlockModel> allBlocks, IReadOnlyList<PhysicalSeam> forbiddenNeighborSeams, double angleTolerance)
            => RalmebexBlockPlacementService.ResizeBlock(block, line, dx, dy, oldStart, oldEnd, newStart, newEnd, reason, warehouse, allBlocks, forbiddenNeighborSeams, angleTolerance);

        /// <summary>Возвращает складскую позицию блока на склад и снимает с блока отметки обрезка.</summary>
        public static void ReleaseBlockToWarehouse(BlockModel block, ProjectWarehouse warehouse)
            => RalmebexBlockPlacementService.ReleaseWarehouseItem(block, warehouse);

        /// <summary>Отдаёт остаток [keepStart, keepEnd] соседнему обычному блоку того же ряда.</summary>
        public static bool TryFillRemainderFromWarehouse(CourseBlockSpan span, int keepStart, int keepEnd, Dictionary<int, List<CourseBlockSpan>> spansByCourse,
            LineModel line, double dx, double dy, List<BlockModel> allBlocks, ProjectWarehouse warehouse)
            => RalmebexBlockPlacementService.TryMergeIntoNeighbor(span, keepStart, keepEnd, spansByCourse, line, dx, dy, allBlocks, warehouse);

        /// <summary>Фигурный блок, лежащий вдоль стены, можно резать по длине.</summary>
        public static bool CanPhysicallySplitBlock(BlockModel block, double dx, double dy)
            => RalmebexBlockPlacementService.IsCornerAlignedWithLine(block, dx, dy);

        /// <summary>Армированный блок над проёмом должен и после сдвига опираться за грани проёма.</summary>
        public static bool CanPlaceSpan(LineModel line, CourseBlockSpan span, int newStart, int newEnd)
            => RalmebexBlockPlacementService.CanCutAroundLintel(line, span, newStart, newEnd);

        /// <summary>Пролёт перемычки с опорными зонами для армированного блока.</summary>
        public static (int, int) GetReinforcedSpanLimits(LineModel line, CourseBlockSpan span)
            => RalmebexBlockPlacementService.GetLintelSpan(line, span);

        /// <summary>Наибольшая заводская длина фигурного блока.</summary>
        public static double GetMaxAvailableLength(BlockModel block)
            => RalmebexBlockPlacementService.GetCornerFactoryLength(block);

        /// <summary>Можно ли перевести блок на новый пролёт заданной длины.</summary>
        public static bool ValidateBlock(LineModel line, int lineLength, double dx, double dy, CourseBlockSpan span, int newStart, int newEnd, int cutLength)
            => RalmebexBlockPlacementService.CanResizeBlock(line, lineLength, dx, dy, span, newStart, newEnd, cutLength);
    }
}
