/*
 * Spreads apart the vertical seams of neighbouring courses on straight wall lines by trimming,
 * shifting and sliding blocks, then scores what conflicts are left. MarkGlobalSeamConflicts first
 * binds blocks to virtual segments of transit chains, then handles each effective line that has
 * both end nodes and a nonzero length. For each such line it asks SeamLayoutAnalyzer for
 * per-course seams, spans, overlaps and collisions, trims overlapping block pairs, moves colliding
 * seams between courses, rebinds whole blocks to catalog items and rebuilds the layout to score
 * it. Spans and seams are snapshots, so the layout is rebuilt after every batch of changes. All
 * edits go through BlockShiftService against the shared allBlocks list and the optional warehouse,
 * and chain bindings are mapped back to the original lines at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DaltaZo.Constants;
using DaltaZo.Models;
using DaltaZo.Services.MasonryGeneration;
using DaltaZo.Services.Optimization;

namespace DaltaZo.Services.Rendering3D
{
    /// <summary>
    /// Глобальный оптимайзер вертикальных швов прямых стен.
    /// Разносит швы соседних рядов через подрезку и сдвиг блоков.
    /// </summary>
    public class GlobalSeamOptimizer
    {
        /// <summary>
        /// Анализирует все стены проекта, находит коллизии швов,
        /// разрешает их подрезкой и сдвигом блоков.
        /// </summary>
        /// <returns>Оценка оставшихся конфликтов: число перекрытий ×10 плюс сумма штрафов швов</returns>
        public static int MarkGlobalSeamConflicts(List<BlockModel> allBlocks, ProjectDocument project, int maxCourses, ProjectWarehouse warehouse = null)
        {
            // The topology map and course controller are used here only as inputs to chain
            // building.
            var topologyMap = new BuildingTopologyMap(project);
            var controller = new CourseLayoutController(project);
            
            // Строим транзит-цепочки и привязываем блоки к виртуальным сегментам стен,
            // чтобы разнесение швов применялось к каждому сегменту отдельно.
            var chains = TransitWallChainService.BuildChains(project, topologyMap, controller);
            // Blocks are bound to virtual chain segments only when at least one chain exists;
            // otherwise they keep their original line ids.
            if (chains.Count > 0)
            {
                TransitWallChainService.BindBlocksToVirtualChains(chains, allBlocks);
            }
            
            // Эффективный список линий (включая виртуальные сегменты) для оптимизации
            var effectiveLines = TransitWallChainService.BuildEffectiveLineList(SeamLayoutAnalyzer.GetProjectLines(project), chains);

            // Ids of arc lines; TrySelectMovableSpan refuses any overlapping pair where either
            // block's parent line is one of these.
            var standAloneIds = effectiveLines.Where(l => l.IsArc).Select(l => l.Id).ToHashSet();

            // Only the overlaps left after the final rebuild and the summed seam penalties feed
            // the returned score; the fixed and compensation counters are passed by ref into the
            // helpers.
            int totalConflicts = 0;
            int totalFixed = 0;
            int totalPenalties = 0;
            int totalCompensations = 0;

            foreach (var line in effectiveLines)
            {
                // A line with a missing end node cannot give a direction, so it is skipped and its
                // blocks are left unchanged.
                if (line.StartNode == null || line.EndNode == null)
                    continue;

                // Дуговые линии не оптимизируются — только привязка блоков к каталогу
                if (line.IsArc)
                {
                    // Arc lines get no seam work at all, only the catalog rebind, which uses a
                    // rounded probe length for arcs.
                    RebindWholeBlocksToRealCatalogItems(line, allBlocks);
                    continue;
                }

                // Unit direction along the line, used to project block positions onto it; for
                // example a start of (0,0) and an end of (3000,4000) give a length of 5000 and a
                // direction of (0.6, 0.8).
                double dx = line.EndNode.X - line.StartNode.X;
                double dy = line.EndNode.Y - line.StartNode.Y;
                double lineLen = Math.Sqrt(dx * dx + dy * dy);
                // A zero-length line would make the division below divide by zero, so it is
                // skipped.
                if (lineLen <= 0)
                    continue;

                dx /= lineLen;
                dy /= lineLen;

                // Spans and seams are measured as integer positions from the line start, so the
                // length is rounded to that grid.
                int intLength = (int)Math.Round(lineLen);
                // A line's own course count takes precedence; maxCourses is the fallback when the
                // line reports zero or less.
                int courses = line.CourseCount > 0 ? line.CourseCount : maxCourses;

                // The gap is the minimum distance that seams of adjacent courses must keep; it is
                // used by every seam check further down.
                double gap = SeamLayoutAnalyzer.GetRequiredSeamGap(line);
                double effectiveLength = SeamLayoutAnalyzer.GetEffectiveBlockLength(line, allBlocks, dx, dy);

                var openings = SeamLayoutAnalyzer.GetOpeningGoldenSeams(line);
                // Produces four out values: seams per course index, block spans per course index,
                // overlapping span pairs and seam collisions.
                SeamLayoutAnalyzer.BuildCourseLayoutWithSeams(line, allBlocks, courses, dx, dy, lineLen, intLength,
                    effectiveLength, openings, gap, out var seamsByCourse,
                    out var spansByCourse, out var overlaps, out var collisions);

                // A line with no overlaps and no collisions needs no moves, but its whole blocks
                // are still rebound to catalog items.
                if (overlaps.Count == 0 && collisions.Count == 0)
                {
                    // Все швы чистые — убеждаемся, что цельные блоки
                    // привязаны к каталогизированному эталону по длине.
                    RebindWholeBlocksToRealCatalogItems(line, allBlocks);
                    continue;
                }

                // Overlaps are resolved before collisions because trimming changes seam positions;
                // the rebuild then gives collision handling fresh positions.
                if (overlaps.Count > 0)
                {
                    // Counters are passed by ref so work done on every line adds to the same
                    // totals.
                    TryResolveConflictWithCompensation(line, allBlocks, overlaps, seamsByCourse, spansByCourse,
                        courses, intLength, dx, dy, gap, warehouse, standAloneIds, ref totalFixed, ref totalCompensations);

                    // Перестроим раскладку и швы после изменений
                    SeamLayoutAnalyzer.BuildCourseLayoutWithSeams(line, allBlocks, courses, dx, dy, lineLen, intLength,
                        effectiveLength, openings, gap, out seamsByCourse, out spansByCourse, out overlaps, out collisions);
                }

                // Runs even when the rebuilt layout shows no collisions, because this method
                // rebuilds its own layout on each pass and simply finds nothing to do.
                ResolveGoldenSeamCollisions(line, allBlocks, courses, dx, dy, lineLen, intLength,
                    effectiveLength, openings, gap, warehouse, ref totalCompensations);

                // Rebinding comes after all moves because trimming and shifting change block
                // lengths, and the catalog match depends on length.
                RebindWholeBlocksToRealCatalogItems(line, allBlocks);

                // Final rebuild used only for scoring this line after all changes.
                SeamLayoutAnalyzer.BuildCourseLayoutWithSeams(line, allBlocks, courses, dx, dy, lineLen, intLength,
                    effectiveLength, openings, gap, out seamsByCourse, out spansByCourse, out overlaps, out collisions);

                // Sums the collision score of every seam in every course of this line.
                int seamPenalty = seamsByCourse.Values.SelectMany(seams => seams).Sum(seam => seam.CollisionScore);
                totalConflicts += overlaps.Count;
                totalPenalties += seamPenalty;
            }

            // Трансляция сегментов транзит-стен обратно в оригинальные линии
            if (chains.Count > 0)
            {
                // Maps blocks and warehouse entries from virtual segments back to the original
                // lines, undoing the binding made before the loop.
                TransitWallChainService.RemapBlocksAndWarehouseToSegments(chains, allBlocks, warehouse);
            }

            // Each remaining overlap weighs ten penalty points; for example 2 overlaps and a
            // penalty sum of 7 give 27.
            return totalConflicts * 10 + totalPenalties;
        }

        /// <summary>
        /// Привязывает цельные блоки без складской позиции к наименьшему подходящему элементу каталога.
        /// </summary>
        private static void RebindWholeBlocksToRealCatalogItems(LineModel line, List<BlockModel> allBlocks)
        {
            // Uses the shared catalog service instance.
            var catalog = BlockCatalogService.Instance;
            // With no active catalog items there is nothing to bind to, so blocks keep their
            // current catalog data.
            if (!catalog.GetActiveItems().Any()) return;

            // Only unlocked, regular-shaped, non-reinforced blocks of this line are candidates;
            // the list is materialised before the loop changes block fields.
            var unbound = allBlocks
                .Where(b => b.ParentLineId == line.Id && !b.IsLocked && b.Shape == BlockShapeType.Regular && !b.IsReinforced)
                .ToList();

            foreach (var b in unbound)
            {
                // A block already tied to a warehouse item keeps that binding and is not matched
                // against the catalog.
                if (b.WarehouseItemId.HasValue) continue; // складские блоки не трогаем

                // On arcs the length is shaved by 0.15 and rounded up, so tiny float excess does
                // not push a block to the next size: 600.1 gives ceil(599.95) = 600, while 600.2
                // gives ceil(600.05) = 601. Straight lines use the exact length.
                double roleProbeLength = line.IsArc ? Math.Ceiling(b.Length - 0.15) : b.Length;
                // Falls back to the line's unit course height when the block has no positive
                // height of its own.
                double probeHeight = b.Height > 0 ? b.Height : line.UnitCourseHeight;
                // Returns a pair: the smallest regular catalog item that fits the system,
                // thickness, role, length and height, and its factory length.
                var rebind = catalog.ResolveSmallestRegularCatalogItem(b.BlockSystem, line.Thickness, b.Role, roleProbeLength, probeHeight);
                var item = rebind.Item1;
                double factoryLength = rebind.Item2;
                // When no catalog item matches, the block's catalog id, mark prefix and factory
                // length are left as they were.
                if (item != null)
                {
                    b.CatalogItemId = item.Id;
                    b.CustomMarkPrefix = item.MarkPrefix;
                    b.FactoryLength = factoryLength;
                }
            }
        }

        /// <summary>
        /// Разрешает перекрытия швов подрезкой подвижного блока и, при необходимости, сдвигом опорного.
        /// </summary>
        private static void TryResolveConflictWithCompensation(
            LineModel line,
            List<BlockModel> allBlocks,
            List<BlockOverlapInfo> overlaps,
            Dictionary<int, List<PhysicalSeam>> seamsByCourse,
            Dictionary<int, List<CourseBlockSpan>> spansByCourse,
            int courses, int intLength, double dx, double dy,
            double gap, ProjectWarehouse warehouse,
            HashSet<Guid> standAloneIds,
            ref int totalFixed, ref int totalCompensations)
        {
            // Overlaps with the highest penalty are handled first, since fixing them can change or
            // remove blocks that later overlaps refer to.
            foreach (var op in overlaps.OrderByDescending(o => o.PenaltyScore))
            {
                // Span positions are updated in place below, so later overlaps that share a span
                // see its new bounds.
                var spanA = op.SpanA;
                var spanB = op.SpanB;

                // A block removed to the warehouse by an earlier overlap in this loop is no longer
                // in allBlocks, and that overlap is skipped.
                if (!allBlocks.Contains(spanA.Block) || !allBlocks.Contains(spanB.Block))
                    continue;
                // Skips pairs where no block may be trimmed, such as both locked, an exempt pair,
                // angled cuts or arc lines.
                if (!TrySelectMovableSpan(line, spanA, spanB, standAloneIds, out var movable, out var anchor))
                    continue;

                // The overlap is the intersection of the two spans.
                int overlapStart = Math.Max(movable.StartPos, anchor.StartPos);
                int overlapEnd = Math.Min(movable.EndPos, anchor.EndPos);

                // Overlaps of 2 or less count as tolerance and are left alone.
                if (overlapEnd - overlapStart <= 2)
                    continue;

                // The movable span is cut at whichever end the overlap sits closer to. Example:
                // movable 0..600 and anchor 500..1100 give an overlap of 500..600; 500 is more
                // than 0, so the overlap is near the end and the kept part is 0..500.
                bool overlapIsNearStart = Math.Abs(overlapStart - movable.StartPos) <= Math.Abs(movable.EndPos - overlapEnd);
                int keepStart = overlapIsNearStart ? overlapEnd : movable.StartPos;
                int keepEnd = overlapIsNearStart ? movable.EndPos : overlapStart;
                int anchorStart = anchor.StartPos;
                int anchorEnd = anchor.EndPos;

                // May widen the kept range and move the anchor's bound through the ref arguments;
                // it returns the anchor's seam shift, negative when the anchor is shortened toward
                // the wall edge and positive when it grows over the movable span.
                int anchorShift = TryShiftAnchorSeam(
                    line, op.CourseIndex, courses, intLength, dx, dy, gap,
                    movable, anchor, overlapIsNearStart, seamsByCourse,
                    ref keepStart, ref keepEnd, ref anchorStart, ref anchorEnd);

                // Lengths are recomputed after the anchor shift, which may have changed keepStart
                // or keepEnd.
                int keptLength = keepEnd - keepStart;
                int removedLength = movable.EndPos - movable.StartPos - keptLength;

                // When the anchor shift alone clears the overlap and almost nothing is cut from
                // the movable block, only the anchor is resized.
                if (removedLength <= 2 && anchorShift < -2 && !anchor.Block.IsLocked)
                {
                    BlockShiftService.ApplyBlockShift(anchor.Block, line, dx, dy, anchor.StartPos, anchor.EndPos,
                        anchorStart, anchorEnd,
                        "Компенсация: растяжка",
                        warehouse, allBlocks, null, 0);
                    // Span bounds are written back so later overlaps in this loop see the anchor's
                    // new extent.
                    anchor.StartPos = anchorStart;
                    anchor.EndPos = anchorEnd;
                    totalFixed++;
                }
                else if (removedLength > 2)
                {
                    // If almost nothing of the movable block would be left, the whole block goes
                    // back to the warehouse and is removed from the layout; reinforced and locked
                    // blocks are never released this way.
                    if (keptLength <= 2 && !movable.Block.IsReinforced && !movable.Block.IsLocked)
                    {
                        // The warehouse is updated before the block leaves allBlocks.
                        BlockShiftService.ReleaseBlockToWarehouse(movable.Block, warehouse);
                        allBlocks.Remove(movable.Block);
                        totalFixed++;
                    }
                    else if (keptLength >= ProjectConstants.MinCutLength - 0.1
                        || !BlockShiftService.TryFillRemainderFromWarehouse(movable, keepStart, keepEnd, spansByCourse, line, dx, dy, allBlocks, warehouse))
                    {
                        int oldStart = movable.StartPos;
                        int oldEnd = movable.EndPos;
                        // Length before the cut, used to find a reinforced twin of the same
                        // original length.
                        double originalLength = movable.Block.Length;

                        BlockShiftService.ApplyBlockShift(movable.Block, line, dx, dy, oldStart, oldEnd,
                            keepStart, keepEnd,
                            $"Компенсация пересечения: смещение границ + частичная резка {removedLength}мм",
                            warehouse, allBlocks, null, 0);

                        // A reinforced block is cut together with its matching twin in the same
                        // course.
                        if (movable.Block.IsReinforced)
                            ProcessReinforcedBlockCompensation(movable.Block, line, allBlocks, dx, dy, oldStart, oldEnd,
                                keepStart, keepEnd, originalLength,
                                $"Компенсация пересечения: смещение границ + частичная резка {removedLength}мм",
                                warehouse);

                        // Span bounds are updated so later iterations of this loop compare against
                        // the trimmed block.
                        movable.StartPos = keepStart;
                        movable.EndPos = keepEnd;
                        // The anchor is moved only when its shift is larger than 2 in magnitude
                        // and it is not locked; the label depends on whether the anchor was
                        // trimmed (positive shift) or stretched (negative shift).
                        if (Math.Abs(anchorShift) > 2 && !anchor.Block.IsLocked)
                        {
                            BlockShiftService.ApplyBlockShift(anchor.Block, line, dx, dy, anchor.StartPos, anchor.EndPos,
                                anchorStart, anchorEnd,
                                anchorShift > 0 ? "Компенсация: подрезка" : "Компенсация: растяжка",
                                warehouse, allBlocks, null, 0);

                            anchor.StartPos = anchorStart;
                            anchor.EndPos = anchorEnd;
                            totalCompensations++;
                        }
                        totalFixed++;
                    }
                    else
                    {
                        // A successful warehouse fill of the short remainder also counts as a fix.
                        totalFixed++;
                    }
                }
            }
        }

        /// <summary>
        /// Повторяет подрезку на парном армированном блоке того же ряда с теми же границами.
        /// </summary>
        private static void ProcessReinforcedBlockCompensation(
            BlockModel block, LineModel line, List<BlockModel> allBlocks,
            double dx, double dy,
            int oldStart, int oldEnd, int newStart, int newEnd,
            double originalLength, string reason, ProjectWarehouse warehouse)
        {
            // Without a start node, block positions cannot be projected onto the line.
            if (line.StartNode == null)
                return;

            // Scans every block, so several matching twins would all receive the same cut.
            foreach (var other in allBlocks)
            {
                // A twin must be a different, unlocked, reinforced block on the same line and
                // course, with a length within 2.5 of the trimmed block's length before the cut.
                if (ReferenceEquals(other, block) || other.IsLocked || !other.IsReinforced
                    || other.ParentLineId != block.ParentLineId || other.CourseIndex != block.CourseIndex
                    || Math.Abs(other.Length - originalLength) > 2.5)
                    continue;

                // RotationZ is in degrees; both ends of the twin are projected onto the line axis.
                // Example: start node (0,0), direction (1,0), twin at (1000,0), rotation 0 and
                // length 600 give 1000..1600.
                double rad = other.RotationZ * Math.PI / 180.0;
                double cos = Math.Cos(rad);
                double sin = Math.Sin(rad);
                double startProjection = (other.Position.X - line.StartNode.X) * dx + (other.Position.Y - line.StartNode.Y) * dy;
                double endProjection = (other.Position.X + other.Length * cos - line.StartNode.X) * dx
                    + (other.Position.Y + other.Length * sin - line.StartNode.Y) * dy;
                // The projected start is clamped at 0, and min and max make the result independent
                // of which way the block faces.
                int otherStart = Math.Max(0, (int)Math.Round(Math.Min(startProjection, endProjection)));
                int otherEnd = (int)Math.Round(Math.Max(startProjection, endProjection));

                // The twin must sit within 3 of the original span at both ends; it then receives
                // the same old-to-new range as the trimmed block.
                if (Math.Abs(otherStart - oldStart) <= 3 && Math.Abs(otherEnd - oldEnd) <= 3)
                {
                    BlockShiftService.ApplyBlockShift(other, line, dx, dy, oldStart, oldEnd, newStart, newEnd,
                        reason, warehouse, allBlocks, null, 0);
                }
            }
        }

        /// <summary>
        /// Выбирает из пары перекрывающихся блоков подвижный (подрезаемый) и опорный.
        /// </summary>
        private static bool TrySelectMovableSpan(
            LineModel line, CourseBlockSpan spanA, CourseBlockSpan spanB,
            HashSet<Guid> standAloneIds,
            out CourseBlockSpan movable, out CourseBlockSpan anchor)
        {
            movable = null;
            anchor = null;

            // When both blocks are locked, neither can be cut.
            if (spanA.Block.IsLocked && spanB.Block.IsLocked)
                return false;
            // Exempt pairs, checked at the height of the first span's course, never count as seam
            // conflicts.
            if (SeamLayoutAnalyzer.IsPairExemptFromSeamCheck(spanA.Block, spanB.Block, line.GetCourseHeight(spanA.CourseIndex)))
                return false;
            // Blocks with angled cuts and blocks on arc lines are never trimmed here.
            if (spanA.Block.HasAngledCut || spanB.Block.HasAngledCut
                || standAloneIds.Contains(spanA.Block.ParentLineId) || standAloneIds.Contains(spanB.Block.ParentLineId))
                return false;

            // With exactly one block locked, the free one may move only if it is an own-block span
            // of regular shape.
            if (spanA.Block.IsLocked != spanB.Block.IsLocked)
            {
                var free = spanA.Block.IsLocked ? spanB : spanA;
                var locked = spanA.Block.IsLocked ? spanA : spanB;
                if (free.IsOwnBlock && free.Block.Shape == BlockShapeType.Regular)
                {
                    movable = free;
                    anchor = locked;
                    return true;
                }
                return false;
            }

            // Shaped means any shape other than regular.
            bool aShaped = spanA.Block.Shape != BlockShapeType.Regular;
            bool bShaped = spanB.Block.Shape != BlockShapeType.Regular;
            // With one shaped and one regular block, the regular one moves and the shaped one
            // stays as the anchor.
            if (aShaped != bShaped)
            {
                var regular = aShaped ? spanB : spanA;
                var shaped = aShaped ? spanA : spanB;
                if (regular.IsOwnBlock && !regular.Block.IsLocked)
                {
                    movable = regular;
                    anchor = shaped;
                    return true;
                }
                return false;
            }

            // Both blocks are unlocked by this point, because mixed and fully locked pairs
            // returned above; the choice rests on IsOwnBlock alone.
            if (!aShaped && !bShaped)
            {
                if (spanA.IsOwnBlock && !spanB.IsOwnBlock && !spanA.Block.IsLocked)
                {
                    movable = spanA;
                    anchor = spanB;
                    return true;
                }
                if (spanB.IsOwnBlock && !spanA.IsOwnBlock && !spanA.Block.IsLocked)
                {
                    movable = spanB;
                    anchor = spanA;
                    return true;
                }
                if (spanA.IsOwnBlock && spanB.IsOwnBlock)
                {
                    // When both spans are own blocks, spanA is the one trimmed.
                    movable = !spanA.Block.IsLocked ? spanA : spanB;
                    anchor = ReferenceEquals(movable, spanA) ? spanB : spanA;
                    return !movable.Block.IsLocked;
                }
            }

            // Pairs of two shaped blocks, or of two regular blocks where neither is an own block,
            // are left alone.
            return false;
        }

        /// <summary>
        /// Пытается увести шов опорного фигурного блока у края стены от швов соседних рядов.
        /// Возвращает величину смещения шва (0 — смещение не найдено).
        /// </summary>
        private static int TryShiftAnchorSeam(
            LineModel line, int courseIndex, int courses, int intLength,
            double dx, double dy, double gap,
            CourseBlockSpan movable, CourseBlockSpan anchor,
            bool overlapIsNearStart,
            Dictionary<int, List<PhysicalSeam>> seamsByCourse,
            ref int keepStart, ref int keepEnd, ref int anchorStart, ref int anchorEnd)
        {
            // Only an unlocked, non-regular anchor that can be physically split has its seam
            // moved.
            if (anchor.Block.IsLocked || anchor.Block.Shape == BlockShapeType.Regular
                || !BlockShiftService.CanPhysicallySplitBlock(anchor.Block, dx, dy))
                return 0;

            // A reinforced movable block that cannot sit at the planned kept range is handled
            // through its reinforced span limits instead of a seam search.
            if (movable.Block.IsReinforced && !BlockShiftService.CanPlaceSpan(line, movable, keepStart, keepEnd))
            {
                // Used as the smallest length the anchor may shrink to at the wall edge.
                int anchorWidth = (int)Math.Round(anchor.Block.Width);
                var limits = BlockShiftService.GetReinforcedSpanLimits(line, movable);
                int limitStart = limits.Item1;
                int limitEnd = limits.Item2;

                // At the wall start: newSeam = max(anchorWidth, min(keepStart, limitStart)).
                // Example: width 300, keepStart 600, limit 450 give a seam of 450, so the anchor
                // ending at 600 shrinks by 150 (shift -150) and the movable block grows to start
                // at 450.
                if (overlapIsNearStart && anchor.StartPos <= 5)
                {
                    int newSeam = Math.Max(anchorWidth, Math.Min(keepStart, limitStart));
                    if (newSeam < keepStart)
                    {
                        int shift = newSeam - anchor.EndPos;
                        keepStart = newSeam;
                        anchorEnd = newSeam;
                        return shift;
                    }
                }
                else if (!overlapIsNearStart && anchor.EndPos >= intLength - 5)
                {
                    int newSeam = Math.Min(intLength - anchorWidth, Math.Max(keepEnd, limitEnd));
                    if (newSeam > keepEnd)
                    {
                        int shift = anchor.StartPos - newSeam;
                        keepEnd = newSeam;
                        anchorStart = newSeam;
                        return shift;
                    }
                }
                // An anchor that is not at the matching wall edge, or a seam that cannot move
                // inward, gives no shift.
                return 0;
            }

            // The seam the trim would create, at the kept edge nearest the overlap.
            int seamPosition = overlapIsNearStart ? keepStart : keepEnd;
            var adjacentSeams = new List<PhysicalSeam>();
            // Seams of the course below and the course above are collected, where those courses
            // exist.
            if (courseIndex > 0 && seamsByCourse.TryGetValue(courseIndex - 1, out var lowerSeams))
                adjacentSeams.AddRange(lowerSeams);
            if (courseIndex + 1 < courses && seamsByCourse.TryGetValue(courseIndex + 1, out var upperSeams))
                adjacentSeams.AddRange(upperSeams);

            // When the planned seam already keeps the gap from both neighbouring courses, the
            // anchor does not need to move.
            if (!adjacentSeams.Any(seam => Math.Abs(seamPosition - seam.Position) < gap - 0.1))
                return 0;

            // The anchor may grow by at most its maximum available length minus its current span
            // length.
            double maxLength = BlockShiftService.GetMaxAvailableLength(anchor.Block);
            int anchorLength = anchor.EndPos - anchor.StartPos;
            int extensionLimit = (int)Math.Round(maxLength) - anchorLength;
            // The search step is the grid step rounded, but at least 5.
            int step = (int)Math.Max(5.0, Math.Round(ProjectConstants.GridStep));

            // Extension starts at the gap rounded up to a step multiple; for example gap 95 with
            // step 10 starts at 100. It then grows by one step up to the limit.
            for (int extension = (int)Math.Ceiling(gap / step) * step; extension <= extensionLimit; extension += step)
            {
                // The anchor grows into the movable span by the extension, moving the seam away
                // from the overlap and shortening the kept range.
                int candidateSeam = overlapIsNearStart ? keepStart + extension : keepEnd - extension;
                int candidateStart = overlapIsNearStart ? candidateSeam : keepStart;
                int candidateEnd = overlapIsNearStart ? keepEnd : candidateSeam;

                // Stops as soon as the shortened movable block would fall below the minimum cut
                // length or could not be placed, because larger extensions only shorten it
                // further.
                if (candidateEnd - candidateStart < ProjectConstants.MinCutLength - 0.1
                    || !BlockShiftService.CanPlaceSpan(line, movable, candidateStart, candidateEnd))
                    break;

                // The first clear position is used only when the anchor touches the matching wall
                // edge (within 5); otherwise the search goes on and ends with 0.
                if (!adjacentSeams.Any(seam => Math.Abs(candidateSeam - seam.Position) < gap - 0.1))
                {
                    if (overlapIsNearStart && anchor.StartPos <= 5)
                    {
                        keepStart = candidateSeam;
                        anchorEnd = candidateSeam;
                        // A positive return tells the caller the anchor was extended, which it
                        // labels as a trim compensation.
                        return extension;
                    }
                    if (!overlapIsNearStart && anchor.EndPos >= intLength - 5)
                    {
                        keepEnd = candidateSeam;
                        anchorStart = candidateSeam;
                        return extension;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Разносит конфликтующие швы соседних рядов, переводя шов одного из рядов в физический обрез.
        /// </summary>
        private static void ResolveGoldenSeamCollisions(
            LineModel line, List<BlockModel> allBlocks, int courses,
            double dx, double dy, double lineLen, int intLength,
            double effectiveLength, List<OpeningGoldenSeam> openings,
            double gap, ProjectWarehouse warehouse, ref int totalAdjusted)
        {
            // Pairs that failed are keyed by course and both seam positions and kept for the whole
            // line, so the same pair is never tried again after a rebuild.
            var rejectedPairs = new HashSet<(int, int, int)>();

            // Course boundaries are handled bottom to top; each boundary pairs a course with the
            // one above.
            for (int course = 0; course < courses - 1; course++)
            {
                bool changed = true;
                int iterations = 0;
                // Each successful move ends the pass and triggers a fresh layout; at most 25
                // passes per boundary stop endless back-and-forth moves.
                while (changed && iterations < 25)
                {
                    changed = false;
                    iterations++;

                    // The layout is rebuilt each pass because the previous pass moved blocks.
                    SeamLayoutAnalyzer.BuildCourseLayoutWithSeams(line, allBlocks, courses, dx, dy, lineLen, intLength,
                        effectiveLength, openings, gap, out var seamsByCourse, out var spansByCourse, out _, out _);

                    // When either course has no seams, this boundary is finished.
                    if (!seamsByCourse.TryGetValue(course, out var lowerSeams)
                        || !seamsByCourse.TryGetValue(course + 1, out var upperSeams))
                        break;

                    // Lower seams are handled left to right; for each one the leftmost conflicting
                    // upper seam not yet rejected is picked.
                    foreach (var lowerSeam in lowerSeams.OrderBy(seam => seam.Position))
                    {
                        var upperSeam = upperSeams
                            .OrderBy(seam => seam.Position)
                            .FirstOrDefault(seam => SeamLayoutAnalyzer.AreSeamsInConflict(lowerSeam, seam, gap)
                                && !rejectedPairs.Contains((course, lowerSeam.Position, seam.Position)));
                        if (upperSeam == null)
                            continue;

                        // Conflicts of the upper seam with the course above help decide which seam
                        // to move; the top boundary has no such course and gets an empty list.
                        var nextCourseConflicts = course + 2 < courses && seamsByCourse.TryGetValue(course + 2, out var nextSeams)
                            ? nextSeams.Where(seam => SeamLayoutAnalyzer.AreSeamsInConflict(upperSeam, seam, gap)).ToList()
                            : new List<PhysicalSeam>();

                        // The reason text from the decision is not used here.
                        var (promoteUpper, _) = DecidePromotedCourse(course, lowerSeam, upperSeam, nextCourseConflicts);
                        int promotedCourse = promoteUpper ? course + 1 : course;
                        var promotedSeam = promoteUpper ? upperSeam : lowerSeam;
                        int otherCourse = promoteUpper ? course : course + 1;
                        var otherSeam = promoteUpper ? lowerSeam : upperSeam;

                        if (TryPromoteGoldenSeamCutBetweenGoldenSeams(line, allBlocks, intLength, dx, dy,
                            promotedCourse, promotedSeam, seamsByCourse, spansByCourse, courses, gap, warehouse, out _))
                        {
                            totalAdjusted++;
                            changed = true;
                            break;
                        }

                        // The other course's seam is tried only when both seams share the same
                        // golden status, so a golden seam is never moved to save a non-golden one.
                        if (otherSeam.IsGolden == promotedSeam.IsGolden
                            && TryPromoteGoldenSeamCutBetweenGoldenSeams(line, allBlocks, intLength, dx, dy,
                                otherCourse, otherSeam, seamsByCourse, spansByCourse, courses, gap, warehouse, out _))
                        {
                            totalAdjusted++;
                            changed = true;
                            break;
                        }

                        // A pair where neither seam could move is recorded so later passes skip
                        // it.
                        rejectedPairs.Add((course, lowerSeam.Position, upperSeam.Position));
                    }
                }
            }
        }

        /// <summary>
        /// Решает, шов какого из двух рядов переносить: true — верхнего, false — нижнего.
        /// </summary>
        private static (bool, string) DecidePromotedCourse(
            int courseIndex, PhysicalSeam lowerSeam, PhysicalSeam upperSeam,
            List<PhysicalSeam> nextCourseConflicts)
        {
            // Returns true to move the upper seam and false to move the lower one; course numbers
            // in the reason text are 1-based, so courseIndex + 1 is the lower course.
            bool hasNextConflicts = nextCourseConflicts.Count > 0;

            // When exactly one seam is golden, the other one moves.
            if (lowerSeam.IsGolden != upperSeam.IsGolden)
            {
                bool promoteUpper = lowerSeam.IsGolden && !upperSeam.IsGolden;
                string reason = !promoteUpper
                    ? $"Сохраняем золотой шов ряда {courseIndex + 2}, переносим шов ряда {courseIndex + 1}"
                    : $"Сохраняем золотой шов ряда {courseIndex + 1}, переносим шов ряда {courseIndex + 2}";
                return (promoteUpper, reason);
            }

            if (!lowerSeam.IsGolden && !upperSeam.IsGolden)
            {
                // With no golden seam, the upper one moves only if its score is at least 2 and it
                // also clashes with the course above; otherwise the lower one moves.
                if (upperSeam.CollisionScore >= 2 && hasNextConflicts)
                    return (true, $"Шов ряда {courseIndex + 2} конфликтует и со следующим рядом — переносим ряд {courseIndex + 2}");

                return (false, $"Штрафы швов {lowerSeam.CollisionScore} / {upperSeam.CollisionScore} — переносим ряд {courseIndex + 1}");
            }

            // With both seams golden, a seam whose description contains one of the opening
            // keywords counts as set by an opening and is kept.
            bool lowerIsOpening = lowerSeam.Description.Contains("проём")
                || lowerSeam.Description.Contains("окно")
                || lowerSeam.Description.Contains("дверь");
            bool upperIsOpening = upperSeam.Description.Contains("проём")
                || upperSeam.Description.Contains("окно")
                || upperSeam.Description.Contains("дверь");

            if (lowerIsOpening && !upperIsOpening)
                return (true, $"Шов ряда {courseIndex + 1} задан проёмом ({lowerSeam.Description}) — переносим ряд {courseIndex + 2}");

            if (upperIsOpening && !lowerIsOpening)
                return (false, $"Шов ряда {courseIndex + 2} задан проёмом ({upperSeam.Description}) — переносим ряд {courseIndex + 1}");

            // Both golden and neither or both set by openings: the upper seam moves only if its
            // score is at least 2 and every clash it has with the next course is with golden
            // seams.
            bool nextAllGolden = hasNextConflicts && nextCourseConflicts.All(seam => seam.IsGolden);
            if (upperSeam.CollisionScore >= 2 && nextAllGolden)
                return (true, $"Шов зажат золотыми швами — переносим ряд {courseIndex + 2}");

            return (false, $"По умолчанию переносим ряд {courseIndex + 1}");
        }

        /// <summary>
        /// Делает золотой стык физическим обрезом между золотыми швами.
        /// </summary>
        private static bool TryPromoteGoldenSeamCutBetweenGoldenSeams(
            LineModel line,
            List<BlockModel> allBlocks,
            int intLength,
            double dx, double dy,
            int currentCourse,
            PhysicalSeam promotedSeam,
            Dictionary<int, List<PhysicalSeam>> seamsByCourse,
            Dictionary<int, List<CourseBlockSpan>> spansByCourse,
            int courses,
            double gap,
            ProjectWarehouse warehouse,
            out int newPosition)
        {
            // The output keeps the original position unless a move succeeds.
            newPosition = promotedSeam.Position;
            if (!spansByCourse.TryGetValue(currentCourse, out var currentSpans)) return false;

            // Only spans that are own blocks, or that can be physically split, may take part,
            // ordered along the line.
            var orderedSpans = currentSpans
                .Where(span => span.IsOwnBlock || BlockShiftService.CanPhysicallySplitBlock(span.Block, dx, dy))
                .OrderBy(span => span.StartPos)
                .ToList();

            // The seam must be bounded by a span ending within 5 of it on the left and another
            // starting within 5 of it on the right.
            int leftSpanIndex = orderedSpans.FindIndex(span => Math.Abs(span.EndPos - promotedSeam.Position) <= 5);
            int rightSpanIndex = orderedSpans.FindIndex(span => Math.Abs(span.StartPos - promotedSeam.Position) <= 5);
            if (leftSpanIndex < 0 || rightSpanIndex < 0 || leftSpanIndex == rightSpanIndex)
                return false;

            CourseBlockSpan leftSpan = orderedSpans[leftSpanIndex];
            CourseBlockSpan rightSpan = orderedSpans[rightSpanIndex];
            // Locked blocks and blocks with angled cuts on either side block the move.
            if (leftSpan.Block.IsLocked || rightSpan.Block.IsLocked
                || leftSpan.Block.HasAngledCut || rightSpan.Block.HasAngledCut)
                return false;

            // Швы соседних рядов, от которых новый шов должен отстоять не меньше чем на gap.
            var adjacentSeams = new List<PhysicalSeam>();
            if (currentCourse > 0 && seamsByCourse.TryGetValue(currentCourse - 1, out var lowerSeams))
                adjacentSeams.AddRange(lowerSeams);
            if (currentCourse + 1 < courses && seamsByCourse.TryGetValue(currentCourse + 1, out var upperSeams))
                adjacentSeams.AddRange(upperSeams);

            var shifts = BuildGoldenSeamPromotionShifts(
                line, currentCourse, courses, leftSpan, rightSpan, gap, warehouse);

            foreach (int shift in shifts)
            {
                int candidateSeam = promotedSeam.Position + shift;

                // Candidates closer than the gap (minus 0.1 tolerance) to any seam in the
                // neighbouring courses are skipped.
                if (adjacentSeams.Any(seam => Math.Abs(candidateSeam - seam.Position) < gap - 0.1))
                    continue;

                // Both neighbours must stay valid with their new lengths: the left span ends at
                // the candidate and the right span starts there.
                if (BlockShiftService.ValidateBlock(line, intLength, dx, dy, leftSpan, leftSpan.StartPos, candidateSeam, candidateSeam - leftSpan.StartPos)
                    && BlockShiftService.ValidateBlock(line, intLength, dx, dy, rightSpan, candidateSeam, rightSpan.EndPos, rightSpan.EndPos - candidateSeam))
                {
                    // The block that shrinks is updated before the one that grows: for a negative
                    // shift that is the left span, otherwise the right one.
                    if (shift < 0)
                    {
                        BlockShiftService.ApplyBlockShift(leftSpan.Block, line, dx, dy, leftSpan.StartPos, leftSpan.EndPos, leftSpan.StartPos, candidateSeam,
                            "🪙 Золотой стык как обрез между золотыми", warehouse, allBlocks, adjacentSeams, gap);
                        BlockShiftService.ApplyBlockShift(rightSpan.Block, line, dx, dy, rightSpan.StartPos, rightSpan.EndPos, candidateSeam, rightSpan.EndPos,
                            "🪙 Золотой стык как обрез между золотыми", warehouse, allBlocks, adjacentSeams, gap);
                    }
                    else
                    {
                        BlockShiftService.ApplyBlockShift(rightSpan.Block, line, dx, dy, rightSpan.StartPos, rightSpan.EndPos, candidateSeam, rightSpan.EndPos,
                            "🪙 Золотой стык как обрез между золотыми", warehouse, allBlocks, adjacentSeams, gap);
                        BlockShiftService.ApplyBlockShift(leftSpan.Block, line, dx, dy, leftSpan.StartPos, leftSpan.EndPos, leftSpan.StartPos, candidateSeam,
                            "🪙 Золотой стык как обрез между золотыми", warehouse, allBlocks, adjacentSeams, gap);
                    }

                    // Span bounds are written back so the caller's layout matches the moved
                    // blocks.
                    leftSpan.EndPos = candidateSeam;
                    rightSpan.StartPos = candidateSeam;
                    newPosition = candidateSeam;
                    return true;
                }

                // When the two neighbours alone cannot take the shift, the chain of touching spans
                // is slid toward a block that can absorb it.
                if (TryShiftSpanChain(line, allBlocks, intLength, dx, dy, orderedSpans,
                    leftSpanIndex, rightSpanIndex, shift, adjacentSeams, gap, warehouse))
                {
                    newPosition = candidateSeam;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Строит упорядоченный список смещений шва: сначала достаточные по gap,
        /// затем совпадающие с каталогом/складом, затем наименьшие.
        /// </summary>
        private static List<int> BuildGoldenSeamPromotionShifts(
            LineModel line, int courseIndex, int courseCount,
            CourseBlockSpan leftSpan, CourseBlockSpan rightSpan,
            double gap, ProjectWarehouse warehouse)
        {
            var catalog = BlockCatalogService.Instance;
            // The role depends on the course: the top course (or a single course) uses Corner, the
            // bottom course uses Default and middle courses use Filling.
            var courseRole = courseIndex >= courseCount - 1 ? BlockRole.Corner
                : courseIndex == 0 ? BlockRole.Default
                : BlockRole.Filling;
            // Resolves which role the catalog offers for this wall, so the factory lengths below
            // come from that role.
            var availableRole = catalog.ResolveAvailableRole(
                line.BlockSystem, line.Thickness, courseRole, BlockShapeType.Regular);
            var availableLengths = catalog.GetAvailableFactoryLengthsForWall(
                line.BlockSystem, line.Thickness, availableRole);

            int leftLength = leftSpan.EndPos - leftSpan.StartPos;
            int rightLength = rightSpan.EndPos - rightSpan.StartPos;
            // Null for blocks not tied to a warehouse item.
            double? leftWarehouseLength = GetWarehouseItemLength(leftSpan.Block, warehouse);
            double? rightWarehouseLength = GetWarehouseItemLength(rightSpan.Block, warehouse);

            int step = (int)Math.Max(5.0, Math.Round(ProjectConstants.GridStep));
            // No shift may exceed the line's nominal block length.
            int maxShift = (int)Math.Round(SeamLayoutAnalyzer.GetBlockLength(line));
            int minimumShift = (int)Math.Ceiling(gap / step) * step;

            var candidates = new HashSet<int>();

            // This shift swaps the two lengths: left + (right - left) = right and right - (right -
            // left) = left.
            int lengthDifference = rightLength - leftLength;
            if (Math.Abs(lengthDifference) >= step)
                candidates.Add(lengthDifference);

            foreach (double availableLength in availableLengths)
            {
                int catalogLength = (int)Math.Round(availableLength);

                // Shifts that bring the left span, or the right span, to an exact catalog length;
                // shifts smaller than one step or larger than maxShift are dropped.
                int leftMatch = catalogLength - leftLength;
                if (Math.Abs(leftMatch) >= step && Math.Abs(leftMatch) <= maxShift)
                    candidates.Add(leftMatch);

                int rightMatch = rightLength - catalogLength;
                if (Math.Abs(rightMatch) >= step && Math.Abs(rightMatch) <= maxShift)
                    candidates.Add(rightMatch);
            }

            // Смещения не меньше требуемого зазора.
            for (int delta = minimumShift; delta <= maxShift; delta += step)
            {
                candidates.Add(-delta);
                candidates.Add(delta);
            }

            // Меньшие смещения — в конце списка.
            for (int delta = step; delta < minimumShift && delta <= maxShift; delta += step)
            {
                candidates.Add(-delta);
                candidates.Add(delta);
            }

            // A length counts as catalog length within 1.0.
            bool IsCatalogLength(int length) => availableLengths.Any(l => Math.Abs(l - length) <= 1.0);

            // Lower rank is better: 0 when both new lengths fit, 2 when one fits and 4 when
            // neither does. A length fits if it stays within a warehouse item's length or matches
            // a catalog length on a regular block that is not an offcut.
            int RankCatalogFit(int shift)
            {
                int leftNew = leftLength + shift;
                int rightNew = rightLength - shift;
                bool leftFromWarehouse = leftWarehouseLength.HasValue && leftNew <= leftWarehouseLength.Value + 0.5;
                bool rightFromWarehouse = rightWarehouseLength.HasValue && rightNew <= rightWarehouseLength.Value + 0.5;
                bool leftFits = leftFromWarehouse
                    || (leftSpan.Block.Shape == BlockShapeType.Regular && !leftSpan.Block.IsOffcut && IsCatalogLength(leftNew));
                bool rightFits = rightFromWarehouse
                    || (rightSpan.Block.Shape == BlockShapeType.Regular && !rightSpan.Block.IsOffcut && IsCatalogLength(rightNew));
                int rank = leftFits && rightFits ? 0 : leftFits || rightFits ? 2 : 4;
                // Adds 1 when a warehouse-backed block would grow past its item length. Example:
                // left warehouse item 600, left span 400, shift 250 gives 650 > 600.5, so the rank
                // goes up by one.
                if ((leftWarehouseLength.HasValue && !leftFromWarehouse) || (rightWarehouseLength.HasValue && !rightFromWarehouse))
                    return rank + 1;
                return rank;
            }

            // Zero is dropped; shifts meeting the gap come first, then better catalog rank, then
            // smaller magnitude.
            return candidates
                .Where(shift => shift != 0)
                .OrderBy(shift => Math.Abs(shift) < minimumShift ? 1 : 0)
                .ThenBy(shift => RankCatalogFit(shift))
                .ThenBy(shift => Math.Abs(shift))
                .ToList();
        }

        /// <summary>
        /// Длина складской позиции блока или null, если блок не со склада.
        /// </summary>
        private static double? GetWarehouseItemLength(BlockModel block, ProjectWarehouse warehouse)
        {
            // Returns null without a warehouse or a warehouse id, and also when no item with that
            // id exists.
            if (warehouse == null || !block.WarehouseItemId.HasValue)
                return null;

            return warehouse.GetAllItems().FirstOrDefault(existing => existing.Id == block.WarehouseItemId.Value)?.Length;
        }

        /// <summary>
        /// Переносит шов, сдвигая цепочку примыкающих блоков до первого блока,
        /// который может поглотить смещение изменением длины.
        /// </summary>
        private static bool TryShiftSpanChain(
            LineModel line, List<BlockModel> allBlocks, int intLength,
            double dx, double dy,
            List<CourseBlockSpan> orderedSpans,
            int leftSpanIndex, int rightSpanIndex,
            int shift,
            List<PhysicalSeam> adjacentSeams,
            double gap,
            ProjectWarehouse warehouse)
        {
            // A zero shift moves nothing.
            if (shift == 0)
                return false;

            // For a negative shift the left span (pivot) shrinks at its end, and the right span
            // with its touching successors slides left. For a positive shift the right span
            // shrinks at its start and spans to the left slide right.
            bool shiftLeft = shift < 0;
            var pivot = orderedSpans[shiftLeft ? leftSpanIndex : rightSpanIndex];
            if (pivot.Block.IsLocked || pivot.Block.HasAngledCut)
                return false;

            int pivotStart = shiftLeft ? pivot.StartPos : pivot.StartPos + shift;
            int pivotEnd = shiftLeft ? pivot.EndPos + shift : pivot.EndPos;
            // The pivot must stay valid at its shortened length before anything else is tried.
            if (!BlockShiftService.ValidateBlock(line, intLength, dx, dy, pivot, pivotStart, pivotEnd, pivotEnd - pivotStart))
                return false;

            int firstIndex = shiftLeft ? rightSpanIndex : leftSpanIndex;
            int direction = shiftLeft ? 1 : -1;
            int absorberIndex = -1;

            // Walks away from the seam until a span can absorb the shift by changing its length.
            for (int index = firstIndex; index >= 0 && index < orderedSpans.Count; index += direction)
            {
                // Spans more than 5 apart are not touching, so the chain ends there.
                if (index != firstIndex)
                {
                    var previous = orderedSpans[index - direction];
                    var current = orderedSpans[index];
                    int distance = shiftLeft
                        ? Math.Abs(current.StartPos - previous.EndPos)
                        : Math.Abs(previous.StartPos - current.EndPos);
                    if (distance > 5)
                        break;
                }

                var span = orderedSpans[index];
                // A locked or angled-cut span cannot move, so the chain ends without an absorber.
                if (span.Block.IsLocked || span.Block.HasAngledCut)
                    break;

                // The absorber keeps its far end and stretches its near end by the shift.
                int absorbStart = shiftLeft ? span.StartPos + shift : span.StartPos;
                int absorbEnd = shiftLeft ? span.EndPos : span.EndPos + shift;
                if (BlockShiftService.ValidateBlock(line, intLength, dx, dy, span, absorbStart, absorbEnd, absorbEnd - absorbStart))
                {
                    absorberIndex = index;
                    break;
                }

                // A non-regular span that cannot absorb the shift also cannot slide, so the walk
                // stops.
                if (span.Block.Shape != BlockShapeType.Regular)
                    break;

                int movedStart = span.StartPos + shift;
                int movedEnd = span.EndPos + shift;
                // A span that would have to slide but cannot be placed at its moved position
                // aborts the whole move.
                if (!BlockShiftService.CanPlaceSpan(line, span, movedStart, movedEnd))
                    return false;

                // The seam at the far edge of each slid span must also keep the gap from the
                // neighbouring courses.
                int exposedSeam = shiftLeft ? movedEnd : movedStart;
                if (adjacentSeams.Any(seam => Math.Abs(exposedSeam - seam.Position) < gap - 0.1))
                    return false;
            }

            // All checks finish before any block is changed, so a failed search leaves the layout
            // untouched.
            if (absorberIndex < 0)
                return false;

            // Changes are applied in order: pivot first, then each slid span, then the absorber,
            // with span bounds updated after each one.
            BlockShiftService.ApplyBlockShift(pivot.Block, line, dx, dy, pivot.StartPos, pivot.EndPos, pivotStart, pivotEnd,
                "🪙 Золотой стык как обрез между золотыми", warehouse, allBlocks, adjacentSeams, gap);
            pivot.StartPos = pivotStart;
            pivot.EndPos = pivotEnd;

            // Spans from the first in the chain up to, but not including, the absorber keep their
            // length and move by the full shift.
            for (int index = firstIndex; index != absorberIndex; index += direction)
            {
                var span = orderedSpans[index];
                BlockShiftService.ApplyBlockShift(span.Block, line, dx, dy, span.StartPos, span.EndPos,
                    span.StartPos + shift, span.EndPos + shift,
                    "🪙 Обрез золота перенесён", warehouse, allBlocks, adjacentSeams, gap);
                span.StartPos += shift;
                span.EndPos += shift;
            }

            var absorber = orderedSpans[absorberIndex];
            // The absorber changes length so that the chain's shift stops at its far end.
            int absorberStart = shiftLeft ? absorber.StartPos + shift : absorber.StartPos;
            int absorberEnd = shiftLeft ? absorber.EndPos : absorber.EndPos + shift;
            BlockShiftService.ApplyBlockShift(absorber.Block, line, dx, dy, absorber.StartPos, absorber.EndPos, absorberStart, absorberEnd,
                "🪙 Золотой стык как обрез между золотыми", warehouse, allBlocks, adjacentSeams, gap);
            absorber.StartPos = absorberStart;
            absorber.EndPos = absorberEnd;
            return true;
        }
    }
}
