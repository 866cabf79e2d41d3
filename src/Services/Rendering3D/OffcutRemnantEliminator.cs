/*
 * Replaces whole factory-length masonry blocks, 400 mm or longer and a multiple of 100 mm, with
 * sequences of warehouse bricks cut to 100 mm calibrated lengths. The pieces are ordered so that
 * their internal joints stay away from the joints of the courses above and below.
 * TryEliminateOffcutRemnants builds a seam grid for each wall and course, collects and sorts the
 * target blocks, and then runs ExecuteGluePass twice, first strict and then relaxed to an 80 mm
 * overlap. Both passes share one list of warehouse segments, one set of eliminated blocks and one
 * seam map that grows as pieces are laid. For each target, GetItemsCombos, GetTrimCombos and
 * PermuteSegments produce candidate sequences, GetBestWarehouseItemsForRemnant scores them, and
 * ApplyCollectiveGlueToBlock swaps the blocks and updates the stock. Block and warehouse snapshots
 * are taken before any change, so a declined confirmation restores both and switches the option
 * off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using DaltaZo.Constants;
using DaltaZo.Models;
using DaltaZo.Services.MasonryGeneration;
using DaltaZo.Services.Optimization;

namespace DaltaZo.Services.Rendering3D;

/// <summary>
/// Дополнительный проход glue-down post-processing в cut-list optimizer.
/// <para>
/// Ищет в кладке огрызки (блоки кратной 100 мм длины от 400 мм) и заменяет каждый комбинацией
/// кирпичей со склада, подобранной так, чтобы внутренние швы комбинации не совпадали со швами соседних рядов.
/// Логика разбита на ступени: идентификация огрызков, поиск комбинаций из склада,
/// укладка комбинаций, remap и запрос подтверждения при недоборе нормы перекрытия.
/// </para>
/// </summary>
public static class OffcutRemnantEliminator
{
    /// <summary>
    /// Mutable working view of one warehouse item for the duration of the pass. When a cut leaves
    /// at least 200 mm, ApplyCollectiveGlueToBlock shrinks the lengths in place so the same segment
    /// can serve later targets.
    /// </summary>
    private sealed class WarehouseSegment
    {
        /// <summary>Исходная единица склада.</summary>
        public required WarehouseItem SourceItem { get; init; }

        /// <summary>Полная длина кирпича на складе (округлённая до 1 мм из WarehouseItem.Length).</summary>
        public int RawLengthMm { get; set; }

        /// <summary>Длина, округлённая вниз до 100 мм (RawLengthMm - RawLengthMm mod 100). Если меньше 200 — кандидат отбраковывается.</summary>
        public int CalibratedLengthMm { get; set; }

        /// <summary>Флаг, выставляемый при укладке, если кирпич потреблён полностью или его остаток отбраковывается.</summary>
        public bool IsConsumed { get; set; }
    }

    /// <summary>
    /// A block selected for replacement, together with its span on the wall axis. StartPosMm and
    /// EndPosMm are in the same coordinates as the seam map, so new joints can be compared directly
    /// with the seams of neighbouring courses.
    /// </summary>
    private sealed class RemnantTarget
    {
        public required BlockModel Block { get; init; }
        public required LineModel Line { get; init; }
        public required string WallMark { get; init; }
        public int StartPosMm { get; init; }
        public int EndPosMm { get; init; }

        /// <summary>Длина огрызка в мм (EndPosMm - StartPosMm).</summary>
        public int LengthMm => EndPosMm - StartPosMm;

        /// <summary>Норма минимального перекрытия швов для стены, мм.</summary>
        public double NormMinOverlapMm { get; init; }

        /// <summary>Локальная ось X блока направлена вдоль направления стены.</summary>
        public bool LocalXAlongWallDirection { get; init; }
    }

    /// <summary>
    /// Chosen replacement for one target. Segments is in laying order, and OutLen is the length cut
    /// from each segment. ExtraTrimWasteMm is the extra pull of 0 to 300 mm that was trimmed off,
    /// and AchievedMinOverlapMm comes from EvaluateSourceTransitionMargin.
    /// </summary>
    private sealed class RemnantCombo
    {
        public required RemnantTarget Target { get; init; }
        public required List<(WarehouseSegment Segment, int OutLen)> Segments { get; init; }
        public double AchievedMinOverlapMm { get; init; }
        public int ExtraTrimWasteMm { get; init; }
    }

    #region Helper Funcs

    /// <summary>
    /// Отбирает неиспользованные кирпичи склада той же системы, сечения и роли, что и огрызок.
    /// Сортирует по убыванию длины (сначала самые длинные).
    /// </summary>
    private static List<WarehouseSegment> GetMatchingWarehouseSegments(RemnantTarget target, List<WarehouseSegment> warehouseItems)
    {
        var block = target.Block;
        // Width and height must match within 1 mm, and the role must be compatible for the block's
        // course. Sorting longest first matters because GetBestWarehouseItemsForRemnant uses only
        // the first 14 entries, so the shortest matches drop out when more than 14 qualify.
        return warehouseItems
            .Where(w => 
                !w.IsConsumed && 
                w.CalibratedLengthMm >= 200 &&
                w.SourceItem.BlockSystem == block.BlockSystem &&
                Math.Abs(w.SourceItem.Width - block.Width) < 1.0 &&
                Math.Abs(w.SourceItem.Height - block.Height) < 1.0 &&
                ProjectWarehouse.IsRoleMatch(w.SourceItem.Role, block.Role, block.CourseIndex))
            .OrderByDescending(w => w.CalibratedLengthMm)
            .ToList();
    }

    /// <summary>Собирает швы соседних рядов (ниже и выше) той же стены.</summary>
    private static List<int> GetNeighborCourseSeams(LineModel line, int courseIndex, Dictionary<ValueTuple<Guid, int>, List<int>> wallSeamsMap)
    {
        var seams = new List<int>();
        // The course below is read only when one exists. A missing key for the course above simply
        // adds nothing.
        if (courseIndex > 0 && wallSeamsMap.TryGetValue((line.Id, courseIndex - 1), out var below))
            seams.AddRange(below);
        if (wallSeamsMap.TryGetValue((line.Id, courseIndex + 1), out var above))
            seams.AddRange(above);
        // Seams shared by both neighbouring courses are kept once, and the list is returned in
        // ascending order.
        return seams.Distinct().OrderBy(p => p).ToList();
    }

    /// <summary>
    /// Подбирает лучшую комбинацию кирпичей склада для огрызка: суммарная длина с допуском на обрезку до 300 мм,
    /// внутренние швы как можно дальше от швов соседних рядов.
    /// </summary>
    private static RemnantCombo? GetBestWarehouseItemsForRemnant(RemnantTarget target, List<WarehouseSegment> candidates,
        List<int> neighborSeams, bool relaxedOverlap)
    {
        int targetLen = target.LengthMm;
        double normOverlap = target.NormMinOverlapMm;
        // The strict pass accepts only combos within 0.5 mm of the norm. The relaxed pass accepts
        // anything from a fixed 80 mm. For example, with a norm of 150 the floor is 149.5 in the
        // strict pass and 80 in the relaxed pass.
        double minAcceptableOverlap = relaxedOverlap ? 80.0 : normOverlap - 0.5;

        // Limiting the search to the 14 longest candidates, together with the caps of 24 in the
        // helpers, keeps the nested search bounded.
        var warehouseIterator = candidates.Take(14).ToList();
        RemnantCombo? bestCombo = null;
        double bestScore = double.MinValue;

        // Tries stock totals of the target length plus 0, 100, 200 and 300 mm. Any surplus is
        // later cut from a single piece by GetTrimCombos.
        for (int extraPull = 0; extraPull <= 300; extraPull += 100) 
        {
            int pullLengthMm = targetLen + extraPull;

            foreach (var itemsCombo in GetItemsCombos(warehouseIterator, pullLengthMm, maxItems: 5))
            {
                foreach (var trimCombo in GetTrimCombos(itemsCombo, targetLen))
                {
                    foreach (var sequence in PermuteSegments(trimCombo))
                    {
                        double achievedOverlapMm = EvaluateSourceTransitionMargin(target, sequence, neighborSeams);
                        if (achievedOverlapMm < minAcceptableOverlap) continue;

                        // Meeting the norm is judged with the same 0.5 mm tolerance as the strict
                        // floor.
                        bool meetsNormOverlap = achievedOverlapMm >= normOverlap - 0.5;
                        
                        // Clamping at norm + 200 stops very large margins from outweighing the
                        // piece count and pull penalties. This includes the 9999 returned when
                        // there is a single piece or no neighbouring seam.
                        double clampedOverlapMm = Math.Min(achievedOverlapMm, normOverlap + 200.0);
                        
                        // The 1,000,000 bonus makes any combo that meets the norm beat any that
                        // does not. After that, each 100 mm of pull costs 5000 and each piece
                        // costs 800. Example: norm 150, pull 100, two pieces, overlap 180 gives
                        // 1,000,000 − 5000 − 1600 + 1800 = 995,200.
                        double score = (meetsNormOverlap ? 1000000.0 : 0.0)
                                     - (extraPull * 50.0)
                                     - (sequence.Count * 800.0)
                                     + (clampedOverlapMm * 10.0);

                        // A strict comparison, so among equal scores the first sequence generated
                        // is kept.
                        if (score > bestScore)
                        {
                            bestScore = score;
                            bestCombo = new RemnantCombo
                            {
                                Target = target,
                                Segments = sequence,
                                AchievedMinOverlapMm = achievedOverlapMm,
                                ExtraTrimWasteMm = extraPull
                            };
                        }
                    }
                }
            }
            // Larger pulls are tried only while the best combo is still below the norm. In the
            // relaxed pass a sub-norm combo can therefore be replaced by a costlier one found at a
            // later pull.
            if (bestCombo != null && bestCombo.AchievedMinOverlapMm >= normOverlap - 0.5) break;
        }

        return bestCombo;
    }

    /// <summary>
    /// Depth-first search for subsets of items whose calibrated lengths sum exactly to
    /// pullLengthMm. Each subset has at most maxItems pieces, every item is used at most once, and
    /// the search stops after 24 results.
    /// </summary>
    private static List<List<WarehouseSegment>> GetItemsCombos(List<WarehouseSegment> items, int pullLengthMm, int maxItems)
    {
        var results = new List<List<WarehouseSegment>>();
        var currentCombo = new List<WarehouseSegment>();
        const int MaxCombinations = 24;

        void Backtrack(int startIdx, int remainingSum)
        {
            // Once the cap is reached, every pending branch returns immediately.
            if (results.Count >= MaxCombinations) return;
            if (remainingSum == 0)
            {
                // Stores a copy because currentCombo keeps changing as the search backtracks.
                results.Add([.. currentCombo]);
                return;
            }
            // No candidate is shorter than 200 mm, so a remainder below that can never be filled.
            if (remainingSum < 200 || currentCombo.Count >= maxItems) return;

            int lastUsedLen = -1;
            for (int i = startIdx; i < items.Count; i++)
            {
                var item = items[i];
                // Items arrive sorted by length, so equal lengths are adjacent. Skipping a length
                // already tried at this depth avoids subsets that differ only in which same-length
                // brick is used. For example, with 600, 600, 400 and a pull of 1000, only one 600
                // + 400 subset is produced.
                if (item.CalibratedLengthMm == lastUsedLen) continue;
                if (item.CalibratedLengthMm > remainingSum) continue;

                lastUsedLen = item.CalibratedLengthMm;
                currentCombo.Add(item);
                Backtrack(i + 1, remainingSum - item.CalibratedLengthMm);
                currentCombo.RemoveAt(currentCombo.Count - 1);
            }
        }

        Backtrack(0, pullLengthMm);
        return results;
    }

    /// <summary>
    /// Cuts the whole surplus from exactly one piece and returns one variant for each piece that
    /// still keeps at least 200 mm. For example, 600 + 500 for a 900 mm target has a surplus of
    /// 200, giving 400 + 500 or 600 + 300. If no piece can absorb the surplus, the result is empty
    /// and the subset is dropped.
    /// </summary>
    private static List<List<(WarehouseSegment, int)>> GetTrimCombos(List<WarehouseSegment> items, int targetLen)
    {
        var results = new List<List<(WarehouseSegment, int)>>();
        int sumLen = items.Sum(item => item.CalibratedLengthMm);
        int excess = sumLen - targetLen;

        if (excess == 0)
        {
            // The sum matches the target exactly, so the only variant uses every piece at full
            // calibrated length.
            results.Add(items.Select(item => (item, item.CalibratedLengthMm)).ToList());
            return results;
        }

        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].CalibratedLengthMm - excess >= 200)
            {
                var trimCombo = new List<(WarehouseSegment, int)>(items.Count);
                for (int j = 0; j < items.Count; j++)
                {
                    int trimmedLen = j == i
                        ? items[j].CalibratedLengthMm - excess
                        : items[j].CalibratedLengthMm;
                    trimCombo.Add((items[j], trimmedLen));
                }
                results.Add(trimCombo);
            }
        }

        return results;
    }

    /// <summary>
    /// Generates orderings by swapping items in place and swapping back, with at most 24 results.
    /// Orders with the same sequence of trimmed lengths produce the same joint positions, so they
    /// are kept once.
    /// </summary>
    private static List<List<(WarehouseSegment, int)>> PermuteSegments(List<(WarehouseSegment Segment, int TrimmedLen)> items)
    {
        var results = new List<List<(WarehouseSegment, int)>>();
        var seen = new HashSet<string>();
        const int MaxPermutations = 24;

        void Backtrack(int idx)
        {
            if (results.Count >= MaxPermutations) return;
            // With one position left there is nothing to swap, so the current order is complete.
            if (idx == items.Count - 1)
            {
                var sig = string.Join(",", items.Select(x => x.TrimmedLen));
                // Copies the list because items is reordered again by the later swaps.
                if (seen.Add(sig)) results.Add([.. items]);
                return;
            }
            for (int i = idx; i < items.Count; i++)
            {
                (items[idx], items[i]) = (items[i], items[idx]);
                Backtrack(idx + 1);
                (items[idx], items[i]) = (items[i], items[idx]);
            }
        }

        Backtrack(0);
        return results;
    }

    /// <summary>Расстояние (в мм) от внутренних швов комбинации до ближайшего шва соседних рядов.</summary>
    private static double EvaluateSourceTransitionMargin(RemnantTarget target, List<(WarehouseSegment Segment, int OutLen)> orderedSegments, List<int> neighborSeams)
    {
        // A single piece has no internal joints, and with no neighbouring seams nothing can clash.
        // The 9999 sentinel is limited later by the scoring clamp.
        if (orderedSegments.Count <= 1 || neighborSeams.Count == 0) return 9999.0;
        double minDist = double.MaxValue;
        int accMms = 0;
        // Only the joints between pieces count; the outer ends coincide with the ends of the
        // replaced block.
        for (int i = 0; i < orderedSegments.Count - 1; i++)
        {
            accMms += orderedSegments[i].OutLen;
            // Joint positions are measured from whichever span end the block's local X starts at.
            // For a span of 1000 to 1900 with pieces 500 then 400, the joint is at 1500 along the
            // wall and at 1400 against it.
            int seamPos = target.LocalXAlongWallDirection
                ? (target.StartPosMm + accMms)
                : (target.EndPosMm - accMms);
            foreach (int sp in neighborSeams)
            {
                double d = Math.Abs(seamPos - sp);
                if (d < minDist) minDist = d;
            }
        }
        return minDist;
    }

    /// <summary>Проверяет, попадает ли участок ряда в зону опирания перемычки над проёмом.</summary>
    private static bool IntersectsWindowDepth(
        LineModel line, int courseIdx,
        int startPos, int endPos)
    {
        if (line.Openings == null || line.Openings.Count == 0) return false;
        // A line without its own course height falls back to the project-wide course height.
        double courseH = line.UnitCourseHeight > 0.0 ? line.UnitCourseHeight : ProjectConstants.CourseHeight;
        double courseTopZ = (courseIdx + 1) * courseH;
        double tol = ProjectConstants.LintelSupportOverlap;

        foreach (var opening in line.Openings)
        {
            // Only openings whose top lies within 0.6 course heights of this course's top are
            // checked, meaning the course that carries their lintel.
            if (Math.Abs(opening.Elevation + opening.Height - courseTopZ) > courseH * 0.6) continue;
            
            // The bearing zone extends LintelSupportOverlap beyond each side of the opening.
            double ocLeft = opening.DistanceFromStart - tol;
            double ocRight = opening.DistanceFromStart + opening.Width + tol;
            
            double openingLeft = opening.DistanceFromStart;
            double openingRight = opening.DistanceFromStart + opening.Width;

            // Each condition flags a span that reaches more than 10 mm into the bearing strip on
            // that side. A span lying entirely above the opening itself is not flagged.
            bool overlapsLeft = endPos > ocLeft + 10.0 && startPos < openingLeft - 10.0;
            bool overlapsRight = endPos > openingRight + 10.0 && startPos < ocRight - 10.0;

            if (overlapsLeft || overlapsRight) return true;
        }
        return false;
    }

    /// <summary>Глубокое копирование блока для отката.</summary>
    private static BlockModel SnapshotBlock(BlockModel b) => new()
    {
        Id = b.Id,
        PlaneId = b.PlaneId,
        BlockSystem = b.BlockSystem,
        CatalogItemId = b.CatalogItemId,
        CustomMarkPrefix = b.CustomMarkPrefix,
        ParentLineId = b.ParentLineId,
        CourseIndex = b.CourseIndex,
        Length = b.Length,
        Width = b.Width,
        Height = b.Height,
        FactoryLength = b.FactoryLength,
        Role = b.Role,
        Shape = b.Shape,
        Position = b.Position,
        RotationZ = b.RotationZ,
        StartInsetY0 = b.StartInsetY0,
        StartInsetYWidth = b.StartInsetYWidth,
        EndInsetY0 = b.EndInsetY0,
        EndInsetYWidth = b.EndInsetYWidth,
        Note = b.Note,
        IsReinforced = b.IsReinforced,
        IsLocked = b.IsLocked,
        IsTenonCutOff = b.IsTenonCutOff,
        HasOpeningCutout = b.HasOpeningCutout,
        HasCustomSideGroove = b.HasCustomSideGroove,
        LeftEdge = b.LeftEdge,
        RightEdge = b.RightEdge,
        WarehouseItemId = b.WarehouseItemId,
        IsOffcut = b.IsOffcut,
        SourceInfo = b.SourceInfo == null ? null : new OffcutSourceInfo
        {
            SourceBlockId = b.SourceInfo.SourceBlockId,
            SourceLineId = b.SourceInfo.SourceLineId,
            SourceCourseIndex = b.SourceInfo.SourceCourseIndex,
            Description = b.SourceInfo.Description
        }
    };
    #endregion

    /// <summary>
    /// Главный оркестратор glue-down post-pass.
    /// 1. Сшивает транзитные цепочки стен и рассчитывает швы каждого ряда.
    /// 2. Идентифицирует огрызки (целые блоки кратной 100 мм длины от 400 мм, не под перемычками).
    /// 3. Подбирает комбинации из остатков склада, обрезанных до калибровочного размера.
    /// 4. Удаляет блок огрызка и вписывает кирпичи склада, дополняя сетку швов ряда.
    /// 5. Если норма перекрытия не достигнута, спрашивает пользователя; при отказе откатывает изменения и отключает опцию.
    /// </summary>
    public static string? TryEliminateOffcutRemnants(
        List<BlockModel> finalBlocks,
        ProjectDocument project,
        int maxCourses,
        ProjectWarehouse warehouse)
    {
        // Returns null, meaning no change and no message, when the option is off or there are no
        // blocks.
        if (!ProjectConstants.EliminateOffcutRemnants || finalBlocks.Count == 0)
            return null;

        // Снэпшот для отката
        var originalBlocksSnapshot = finalBlocks.Select(SnapshotBlock).ToList();
        // Snapshots are taken before chain binding and every later change, so the decline path can
        // return both the blocks and the stock to their state on entry.
        var warehouseSnapshot = warehouse.CreateSnapshot();

        // Spatial сегменты складских кирпичей
        var warehouseSegments = warehouse.GetAllItems()
            .Where(w => !w.IsUserInventory && w.Status != WarehouseItemStatus.Used && Math.Round(w.Length) >= 200.0)
            .Select(w => 
            {
                // Example: a length of 1749.6 becomes 1750 raw and 1700 calibrated. User inventory
                // and items already marked Used are excluded from the stock.
                int raw = (int)Math.Round(w.Length);
                int calibrated = (raw / 100) * 100;
                return new WarehouseSegment
                {
                    SourceItem = w,
                    RawLengthMm = raw,
                    CalibratedLengthMm = calibrated,
                    IsConsumed = false
                };
            })
            .Where(w => w.CalibratedLengthMm >= 200)
            .OrderByDescending(w => w.CalibratedLengthMm)
            .ToList();

        // With no usable stock the method returns before any chain binding, so there is nothing to
        // remap.
        if (warehouseSegments.Count == 0)
            return null;

        // Карта маркировки стен для сообщений
        var wallMarksMap = ProjectWarehouse.BuildWallMarksMap(project);

        // 3. Идентификация огрызков через осевую сетку Topology-Aware выкладки
        var topoMap = new BuildingTopologyMap(project);
        var layoutController = new CourseLayoutController(project);
        
        // ШАГ 1.2/1.3/1.4: Сшивка транзитных цепочек в виртуальные линии (автономный биндинг блоков и чистка складов)
        var transitChains = TransitWallChainService.BuildChains(project, topoMap, layoutController);
        if (transitChains.Count > 0)
        {
            // Blocks are bound to virtual chains before the seams are computed. Every later exit
            // except the decline path calls RemapBlocksAndWarehouseToSegments.
            TransitWallChainService.BindBlocksToVirtualChains(transitChains, finalBlocks);
        }

        var effectiveLines = TransitWallChainService.BuildEffectiveLineList(
            TopologyGridAllocator.GetAllLines(project).Where(l => l.IsMasonryWall).ToList(),
            transitChains);

        var wallSeamsMap = new Dictionary<(Guid LineId, int CourseIndex), List<int>>();
        var remnantTargets = new List<RemnantTarget>();

        foreach (var line in effectiveLines)
        {
            // Arcs and lines without both end nodes are not processed, so their courses get no
            // entries in the seam map.
            if (line.StartNode == null || line.EndNode == null || line.IsArc) continue;
            double dx = line.EndNode.X - line.StartNode.X;
            double dy = line.EndNode.Y - line.StartNode.Y;
            double wallLen = Math.Sqrt(dx * dx + dy * dy);
            if (wallLen <= 1.0) continue;

            // dx and dy become the unit direction of the wall and are passed to the allocator and
            // the orientation test below.
            dx /= wallLen;
            dy /= wallLen;
            int wallLenRounded = (int)Math.Round(wallLen);
            // A line without its own course count uses maxCourses.
            int courseCount = line.CourseCount > 0 ? line.CourseCount : maxCourses;

            double normMinOverlap = TopologyGridAllocator.GetNormativeMinOverlapMm(line);
            double zSpan = TopologyGridAllocator.GetLineEffectiveZSpan(line, finalBlocks, dx, dy);

            var goldenSeams = TopologyGridAllocator.GetOpeningGoldenSeams(line);

            TopologyGridAllocator.CalculateAlignedSeams(
                line, finalBlocks, courseCount, dx, dy, wallLen, wallLenRounded, zSpan, goldenSeams, normMinOverlap,
                out var seamsByCourse, out var spansByCourse, out _, out _);

            for (int ci = 0; ci < courseCount; ci++)
            {
                // Every course gets an entry, even an empty one, so the map holds the full seam
                // set per course for neighbour lookups.
                List<int> allWallSeams = seamsByCourse.TryGetValue(ci, out var clist)
                    ? clist.Select(s => s.Position).Distinct().OrderBy(p => p).ToList()
                    : [];
                // This map is shared by both passes and gains new joints in
                // ApplyCollectiveGlueToBlock, so later targets are scored against pieces already
                // laid.
                wallSeamsMap[(line.Id, ci)] = allWallSeams;

                if (!spansByCourse.TryGetValue(ci, out var spans))
                    continue;

                foreach (var span in spans)
                {
                    var block = span.Block;
                    // Обрабатываем блоки, только прямые, не склеенные ранее, и без проемов/запилов
                    if (!span.IsOwnBlock || block.IsLocked || block.IsReinforced ||
                        block.HasOpeningCutout || block.HasAngledCut ||
                        block.Shape != BlockShapeType.Regular || block.IsOffcut)
                        continue;

                    // Блоки, уже взятые со склада, не трогаем
                    if (block.WarehouseItemId != null)
                        continue;

                    // The span length is the block's measured extent on the wall axis, and it must
                    // agree with the block length within 5 mm.
                    int spanLen = span.EndPos - span.StartPos;
                    // Example: a block of Length 600 on a span of 1200 to 1803 passes, because 603
                    // − 600 ≤ 5. A block of Length 650 fails the multiple-of-100 test.
                    int blockIdealLen = (int)Math.Round(block.Length);
                    double factoryLen = block.FactoryLength > 0 ? block.FactoryLength : block.Length;
                    
                    // Огрызок должен быть >= 400мм, кратен 100мм, быть фабричным и не попадать под опорные распилы перемычек
                    if (blockIdealLen < 400 || blockIdealLen % 100 != 0)
                        continue;
                    
                    if (Math.Abs(spanLen - blockIdealLen) > 5)
                        continue;
                    
                    // A block cut shorter than its factory length is rejected. A FactoryLength of
                    // zero falls back to Length, so such a block passes this check.
                    if (Math.Abs(block.Length - factoryLen) > 2.0)
                        continue;

                    // Blocks reaching into a lintel bearing zone keep their original layout.
                    if (IntersectsWindowDepth(line, ci, span.StartPos, span.EndPos))
                        continue;

                    // bDirX is the dot product of the block's local X (from RotationZ) with the
                    // wall direction. For example, a rotation of 180° on a wall running along +X
                    // gives −1, so joints are counted back from EndPosMm.
                    double rotRad = block.RotationZ * Math.PI / 180.0;
                    double bDirX = Math.Cos(rotRad) * dx + Math.Sin(rotRad) * dy;
                    // Марка стены (для сообщения пользователю)
                    string wallMark = wallMarksMap.TryGetValue(line.Id, out var mark) ? mark : line.Mark ?? ",";

                    remnantTargets.Add(new RemnantTarget
                    {
                        Block = block,
                        Line = line,
                        WallMark = wallMark,
                        StartPosMm = span.StartPos,
                        EndPosMm = span.EndPos,
                        NormMinOverlapMm = normMinOverlap,
                        LocalXAlongWallDirection = bDirX >= 0.0
                    });
                }
            }
        }

        // No targets: chains bound above are remapped before the null return.
        if (remnantTargets.Count == 0)
        {
            if (transitChains.Count > 0) TransitWallChainService.RemapBlocksAndWarehouseToSegments(transitChains, finalBlocks, warehouse);
            return null;
        }

        // 4. Подбираем комбинации из склада (с приоритетом маленьких штрафов и максимального overlap)
        int eliminatedCount = 0;
        int totalWarehouseBricksUsed = 0;
        // double.MaxValue means that no combo below the norm has been recorded. worstCourse is
        // 1-based for the message.
        double worstOverlap = double.MaxValue;
        double worstNorm = 0.0;
        string worstMark = ",";
        int worstCourse = 1;

        // Сортируем по Tier: UShapeBelt -> Standard -> прочие, затем Length DESC -> CourseIndex ASC
        var sortedTargets = remnantTargets
            .OrderBy(t => t.Block.Role == BlockRole.UShapeBelt ? 0 : (t.Block.Role == BlockRole.Standard ? 1 : 2))
            .ThenByDescending(t => t.LengthMm)
            .ThenBy(t => t.Block.CourseIndex)
            .ToList();

        // Shared by both passes so that the relaxed pass skips blocks already replaced in the
        // strict pass. Targets are processed UShapeBelt first, then Standard, then the rest,
        // longer first within each group.
        var consumedBlocksInMemory = new HashSet<BlockModel>();

        // Проход run 1
        ExecuteGluePass(sortedTargets, consumedBlocksInMemory, warehouseSegments, wallSeamsMap, finalBlocks, warehouse, false,
            ref eliminatedCount, ref totalWarehouseBricksUsed, ref worstOverlap,
            ref worstNorm, ref worstMark, ref worstCourse);

        // 4.7 Run 2 (Second Pass) с пониженным порогом перекрытия 80мм
        if (warehouseSegments.Any(w => !w.IsConsumed && w.CalibratedLengthMm >= 200))
        {
            // The relaxed pass runs only while some stock of at least 200 mm is left. Its 80 mm
            // floor is the only way a combo below the norm can be placed.
            ExecuteGluePass(sortedTargets, consumedBlocksInMemory, warehouseSegments, wallSeamsMap, finalBlocks, warehouse, true,
                ref eliminatedCount, ref totalWarehouseBricksUsed, ref worstOverlap,
                ref worstNorm, ref worstMark, ref worstCourse);
        }

        // Nothing was replaced, so only the chain remap is needed.
        if (eliminatedCount == 0)
        {
            if (transitChains.Count > 0) TransitWallChainService.RemapBlocksAndWarehouseToSegments(transitChains, finalBlocks, warehouse);
            return null;
        }

        // 5. Проверяем худшее достигнутое перекрытие ниже нормы
        if (worstOverlap < double.MaxValue)
        {
            string msg =
                $"Обнаружены блоки с недостаточным нормативным перекрытием.\n" +
                $"Ликвидировано огрызков: {eliminatedCount} шт.\n" +
                $"Занаряжено складских кирпичей для решения: {totalWarehouseBricksUsed} шт.\n\n" +
                $"Худший случай — стена «{worstMark}» (Ряд {worstCourse}): " +
                $"перекрытие {worstOverlap:F0} мм при норме {worstNorm:F0} мм.\n\n" +
                $"Согласно текущей решетке выкладки?\n\n" +
                $"«Нет» — Оставить как есть (со всеми швами на ПСБ и выводом огрызков).";

            // The modal WPF dialog blocks until the user answers.
            var dr = MessageBox.Show(
                msg,
                "НЕДОСТАТОЧНОЕ НОРМ. ПЕРЕКРЫТИЕ",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer other than Yes, including closing the dialog, reverts the changes. Clear
            // and AddRange keep the caller's list instance, the warehouse is restored, and the
            // saved option makes later calls return null at the first check.
            if (dr != MessageBoxResult.Yes)
            {
                finalBlocks.Clear();
                finalBlocks.AddRange(originalBlocksSnapshot);
                warehouse.RestoreSnapshot(warehouseSnapshot);

                // Отключаем галку на будущее
                ProjectConstants.EliminateOffcutRemnants = false;
                ProjectConstants.Save();

                return "GLUE-DOWN ОТМЕНЕН: добавлен резервный кирпич (улучшенные швы), флаг комплексной решетки отключен.";
            }
        }

        // 6. Применяем в движке (Remap)
        if (transitChains.Count > 0) TransitWallChainService.RemapBlocksAndWarehouseToSegments(transitChains, finalBlocks, warehouse);

        // Success summary. eliminatedCount and totalWarehouseBricksUsed include both passes.
        return $"Сработал алгоритм Остатков: ликвидировано огрызков {eliminatedCount} и сжигано складских кирпичей {totalWarehouseBricksUsed} шт.";
    }

    /// <summary>
    /// Один проход склейки огрызков по уже выстроенным швам. При relaxedOverlap допускается перекрытие от 80 мм.
    /// Накапливает счётчики и худшее достигнутое перекрытие ниже нормы.
    /// </summary>
    private static void ExecuteGluePass(List<RemnantTarget> sortedTargets, HashSet<BlockModel> consumedBlocksInMemory,
        List<WarehouseSegment> warehouseSegments, Dictionary<ValueTuple<Guid, int>, List<int>> wallSeamsMap,
        List<BlockModel> finalBlocks, ProjectWarehouse warehouse, bool relaxedOverlap,
        ref int eliminatedCount, ref int totalWarehouseBricksUsed, ref double worstOverlap,
        ref double worstNorm, ref string worstMark, ref int worstCourse)
    {
        // Targets are handled in sorted order. Stock taken by an earlier target is unavailable or
        // shortened for the ones that follow.
        foreach (var target in sortedTargets)
        {
            // Skips blocks already replaced in an earlier pass.
            if (consumedBlocksInMemory.Contains(target.Block)) continue;

            var candidates = GetMatchingWarehouseSegments(target, warehouseSegments);
            if (candidates.Count == 0)
                continue;

            // Quick rejection when even all matching stock is too short. Only the 14 longest
            // candidates are searched, so passing this test does not guarantee a combo.
            if (candidates.Sum(w => w.CalibratedLengthMm) < target.LengthMm)
                continue;

            // Read per target, so it includes joints added for targets already placed in the
            // adjacent courses.
            List<int> neighborsSeams = GetNeighborCourseSeams(target.Line, target.Block.CourseIndex, wallSeamsMap);

            var chosenCombo = GetBestWarehouseItemsForRemnant(target, candidates, neighborsSeams, relaxedOverlap);
            if (chosenCombo != null)
            {
                ApplyCollectiveGlueToBlock(chosenCombo, wallSeamsMap, finalBlocks, warehouse);
                consumedBlocksInMemory.Add(target.Block);
                eliminatedCount++;
                totalWarehouseBricksUsed += chosenCombo.Segments.Count;

                // Запоминаем худшее перекрытие ниже нормы для сообщения пользователю
                if (chosenCombo.AchievedMinOverlapMm < target.NormMinOverlapMm - 0.5 &&
                    chosenCombo.AchievedMinOverlapMm < worstOverlap)
                {
                    worstOverlap = chosenCombo.AchievedMinOverlapMm;
                    worstNorm = target.NormMinOverlapMm;
                    worstMark = target.WallMark;
                    worstCourse = target.Block.CourseIndex + 1;
                }
            }
        }
    }

    /// <summary>
    /// Removes the target block, adds one new block per piece along the old block's local X,
    /// updates each warehouse item and segment, and appends the new internal joints to the course's
    /// seam list.
    /// </summary>
    private static void ApplyCollectiveGlueToBlock(
        RemnantCombo combo,
        Dictionary<ValueTuple<Guid, int>, List<int>> wallSeamsMap,
        List<BlockModel> finalBlocks,
        ProjectWarehouse warehouse)
    {
        var originalBlock = combo.Target.Block;
        // Blocks are matched by reference, so a copy from the rollback snapshot would not be found
        // here.
        int originalIdx = finalBlocks.IndexOf(originalBlock);
        if (originalIdx >= 0) finalBlocks.RemoveAt(originalIdx);
        else finalBlocks.Remove(originalBlock);

        // Pieces are placed from the original Position along the block's own rotation, so the
        // laying order in Segments maps directly to the position offsets.
        double rotRad = originalBlock.RotationZ * Math.PI / 180.0;
        double dirX = Math.Cos(rotRad);
        double dirY = Math.Sin(rotRad);

        // Uses the list stored in the map, or creates and stores one, so new joints become visible
        // to later targets.
        List<int> mutableSeams = wallSeamsMap.TryGetValue((combo.Target.Line.Id, originalBlock.CourseIndex), out var seams)
            ? seams
            : wallSeamsMap[(combo.Target.Line.Id, originalBlock.CourseIndex)] = new List<int>();

        double currentAccumMm = 0.0;
        int totalSegments = combo.Segments.Count;

        for (int i = 0; i < totalSegments; i++)
        {
            var (segment, outLen) = combo.Segments[i];
            var warehouseItem = segment.SourceItem;
            int originalRawLen = segment.RawLengthMm;

            // Автоматическая регенерация остатка из куска, размер которого больше выреза
            int remPartLenMm = segment.CalibratedLengthMm - outLen;
            // When at least 200 mm of calibrated length remains, a clone with a new Id becomes the
            // used piece. The original item stays Available, shortened to the remainder with a
            // flat left edge, and its segment is shrunk to match. Example: 1200 calibrated with a
            // 700 cut leaves a 500 mm item in stock.
            if (remPartLenMm >= 200)
            {
                var remWarehouseItem = warehouseItem.Clone();
                remWarehouseItem.Id = Guid.NewGuid();
                warehouse.AddItemDirect(remWarehouseItem);

                warehouseItem.Length = remPartLenMm;
                warehouseItem.LeftEdge = EdgeTopology.FlatCut;
                warehouseItem.Status = WarehouseItemStatus.Available;

                segment.CalibratedLengthMm = remPartLenMm;
                segment.RawLengthMm = remPartLenMm;
                warehouseItem = remWarehouseItem;
            }
            else
            {
                // A remainder under 200 mm is not kept, and the segment is excluded from all later
                // searches.
                segment.IsConsumed = true;
            }

            // Counted from the raw pre-cut length, so calibration loss is included. For example,
            // raw 1250 cut to 1200 gives 50 and the label 1250→1200.
            int trimQty = Math.Max(0, originalRawLen - outLen);
            warehouseItem.Length = outLen;
            warehouseItem.Status = WarehouseItemStatus.Used;
            warehouseItem.UsedInCourseIndex = originalBlock.CourseIndex;
            warehouseItem.UsedInLineId = originalBlock.ParentLineId;
            warehouseItem.UsedInWallMark = combo.Target.WallMark;

            // Отметка о разрезе в описании источника
            if (trimQty > 0 && warehouseItem.SourceInfo != null)
            {
                warehouseItem.SourceInfo.Description =
                    $"{warehouseItem.SourceInfo.Description} (обрезка {originalRawLen}→{outLen})";
            }

            // Cut ends default to flat unless the edge inheritance below applies.
            EdgeTopology boundL = EdgeTopology.FlatCut;
            EdgeTopology boundR = EdgeTopology.FlatCut;

            // Схватываем назначение соседних естественных краёв (для соблюдения ПСБ-соединений)
            if (!originalBlock.IsRalmebex)
            {
                // Tenon and groove are inherited only for non-RALMEBEX blocks. The first piece takes
                // the remnant's left tenon and the last piece its right groove, and only if the
                // stock brick has that profile on either end. Otherwise the cut end is flat.
                if (i == 0 && originalBlock.LeftEdge == EdgeTopology.Tenon)
                {
                    // Первый кирпич наследует гребень огрызка, если он есть у кирпича склада
                    if (warehouseItem.LeftEdge == EdgeTopology.Tenon || warehouseItem.RightEdge == EdgeTopology.Tenon)
                        boundL = EdgeTopology.Tenon;
                }
                if (i == totalSegments - 1 && originalBlock.RightEdge == EdgeTopology.Groove)
                {
                    // Последний кирпич наследует паз огрызка, если он есть у кирпича склада
                    if (warehouseItem.RightEdge == EdgeTopology.Groove || warehouseItem.LeftEdge == EdgeTopology.Groove)
                        boundR = EdgeTopology.Groove;
                }
            }

            // Метка блока: откуда и на какую длину вырезан
            string piecesLbl = trimQty <= 0
                ? $"ВЫРЕЗ ИЗ {warehouseItem.SourceWallMark} (НА {outLen} ММ)"
                : $"ВЫРЕЗ ИЗ {warehouseItem.SourceWallMark} (НА {originalRawLen}→{outLen})";

            // Each piece is offset by the total length of the pieces laid before it.
            double posOffsetMm = currentAccumMm;
            var posCenter = new Point3D(
                originalBlock.Position.X + posOffsetMm * dirX,
                originalBlock.Position.Y + posOffsetMm * dirY,
                originalBlock.Position.Z);

            // The new block is marked as an offcut and carries a warehouse id, so later target
            // selection always skips it. Its FactoryLength equals the cut length.
            var newBlock = new BlockModel
            {
                BlockSystem = originalBlock.BlockSystem,
                CatalogItemId = originalBlock.CatalogItemId,
                CustomMarkPrefix = originalBlock.CustomMarkPrefix,
                ParentLineId = originalBlock.ParentLineId,
                CourseIndex = originalBlock.CourseIndex,
                Length = outLen,
                Width = originalBlock.Width,
                Height = originalBlock.Height,
                FactoryLength = outLen,
                Role = originalBlock.Role,
                Shape = BlockShapeType.Regular,
                Position = posCenter,
                RotationZ = originalBlock.RotationZ,
                Note = piecesLbl,
                IsReinforced = false,
                IsTenonCutOff = boundL == EdgeTopology.FlatCut && !originalBlock.IsRalmebex,
                LeftEdge = boundL,
                RightEdge = boundR,
                WarehouseItemId = warehouseItem.Id,
                IsOffcut = true
            };

            // Links the warehouse item to the block that uses it.
            warehouseItem.UsedInBlockId = newBlock.Id;
            finalBlocks.Add(newBlock);

            // Внутренние швы комбинации добавляем в сетку швов ряда
            currentAccumMm += outLen;
            // Only joints between pieces are added. The formula matches
            // EvaluateSourceTransitionMargin, so the stored joints are the ones that were scored.
            if (i < totalSegments - 1)
            {
                int physSeamX = combo.Target.LocalXAlongWallDirection
                    ? (combo.Target.StartPosMm + (int)Math.Round(currentAccumMm))
                    : (combo.Target.EndPosMm - (int)Math.Round(currentAccumMm));
                // A joint already in the course grid is not added twice.
                if (!mutableSeams.Contains(physSeamX))
                    mutableSeams.Add(physSeamX);
            }
        }
    }
}
