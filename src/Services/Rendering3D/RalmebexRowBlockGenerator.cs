/*
 * Turns one course of a RALMEBEX wall line into positioned BlockModel objects: reinforced lintels
 * over openings, and regular blocks that fill the remaining free lengths of the line. Both public
 * passes work through the shared CourseLayoutController. The lintel pass records lintel blocks and
 * occupied spans on it, and the block pass then asks it for free spans, node offsets and the
 * previous course's seams. For each free span, GetOptimalCut builds candidate part-length
 * sequences with BuildCutPatterns and scores them against those seams. ApplyRowBlockSplitBevels
 * then reshapes the end parts at angled nodes. Each part is matched to a warehouse piece or
 * catalog item, leftover offcuts go back to the warehouse, and the block is registered on the
 * controller. Lengths are in millimetres, measured along the line from its start node.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Media3D;
using DaltaZo.Constants;
using DaltaZo.Models;
using DaltaZo.Services.MasonryGeneration;

namespace DaltaZo.Services.Rendering3D;

/// <summary>
/// Stateless: every method works only on its arguments, the catalog singleton and the layout
/// controller passed in.
/// </summary>
public static class RalmebexRowBlockGenerator
{
    /// <summary>
    /// Added to a node's bevel inset to give the preferred length of the part at a beveled end.
    /// With a 60 mm inset, for example, that part should be at least 140 mm, capped at one plain
    /// block.
    /// </summary>
    private const double MinimumPartAfterBevelMm = 80.0;
    /// <summary>
    /// Smaller margin used when the preferred beveled-end length cannot be reached. It is also the
    /// lowest length a part may reach when a forced split or a rounding remainder changes it.
    /// </summary>
    private const double MinimumSmallerRowBlockPartMm = 20.0;
    /// <summary>
    /// Largest gap between span length and part total that ApplyRowBlockSplitBevels folds into one
    /// part. Larger gaps are left untouched.
    /// </summary>
    private const double RowMergeTolerance = 2.0;

    /// <summary>
    /// Edits expandedParts in place for one free span. A span end is treated as beveled only if the
    /// caller says the span touches that node and the controller reports an angled cut that needs a
    /// row-block bevel. A too-short part at each beveled end is merged with or rebalanced against
    /// its neighbour. Any small leftover from rounding is then pushed into one part, so the parts
    /// add up to the span again.
    /// </summary>
    private static void ApplyRowBlockSplitBevels(
        List<double> expandedParts,
        Guid lineId,
        int courseIndex,
        double totalStart,
        double totalEnd,
        bool canBevelAtStart,
        bool canBevelAtEnd,
        double plainBlockLength,
        double minCutLength,
        CourseLayoutController layoutController)
    {
        if (expandedParts == null || expandedParts.Count == 0)
        {
            return;
        }

        AngledNodeCutInfo? startInfo = null;
        if (canBevelAtStart &&
            layoutController.TryGetAngledNodeCut(lineId, courseIndex, true, out var sInfo) &&
            sInfo!.NeedsRowBlockBevel)
        {
            startInfo = sInfo;
        }

        AngledNodeCutInfo? endInfo = null;
        if (canBevelAtEnd &&
            layoutController.TryGetAngledNodeCut(lineId, courseIndex, false, out var eInfo) &&
            eInfo!.NeedsRowBlockBevel)
        {
            endInfo = eInfo;
        }

        bool hasStart = startInfo != null;
        bool hasEnd = endInfo != null;
        // With no beveled end, the list is returned as GetOptimalCut produced it, and no remainder
        // correction is made either.
        if (!hasStart && !hasEnd)
        {
            return;
        }

        // A single-part list has no neighbour to merge with, so it is left as is. Example: a 500
        // mm plain block with a 60 mm inset gives minFirst 140 and forcedMinFirst 80.
        if (startInfo != null && expandedParts.Count >= 2)
        {
            double bevel = startInfo.Cut.BevelInsetMm;
            double minFirst = Math.Min(plainBlockLength, bevel + MinimumPartAfterBevelMm);
            double forcedMinFirst = Math.Min(plainBlockLength, bevel + MinimumSmallerRowBlockPartMm);
            MergeTrapezoidPartsInSlots(
                expandedParts,
                atStart: true,
                minSlotMm: minFirst,
                forcedMinSlotMm: forcedMinFirst,
                plainNominalMm: plainBlockLength,
                minCutMm: minCutLength);
        }

        // Runs after the start side, on a list the start merge may already have shortened by one.
        // With two parts left, both merges act on the same pair.
        if (endInfo != null && expandedParts.Count >= 2)
        {
            double bevel = endInfo.Cut.BevelInsetMm;
            double minLast = Math.Min(plainBlockLength, bevel + MinimumPartAfterBevelMm);
            double forcedMinLast = Math.Min(plainBlockLength, bevel + MinimumSmallerRowBlockPartMm);
            MergeTrapezoidPartsInSlots(
                expandedParts,
                atStart: false,
                minSlotMm: minLast,
                forcedMinSlotMm: forcedMinLast,
                plainNominalMm: plainBlockLength,
                minCutMm: minCutLength);
        }

        // Positive when the parts fall short of the span. Example: span 1003 mm and parts summing
        // to 1001.5 mm give 1.5. Differences up to 0.01 mm count as exact, and those above 2 mm
        // are ignored.
        double sum = totalEnd - totalStart - expandedParts.Sum();
        if (Math.Abs(sum) > 0.01 && Math.Abs(sum) <= RowMergeTolerance)
        {
            int fix = FindRowBlockPartIndexForRemainder(
                expandedParts,
                sum,
                plainBlockLength,
                hasStart,
                hasEnd);
            // Rounded to two decimals so the corrected part stays tidy for the catalog lookup that
            // follows.
            expandedParts[fix] = Math.Round(expandedParts[fix] + sum, 2);
        }
    }

    /// <summary>
    /// Бывшая тонкая трапеция сливается с соседней короткой частью в одну доску;
    /// если пара не помещается в один блок, её длина перераспределяется.
    /// </summary>
    private static void MergeTrapezoidPartsInSlots(
        List<double> parts,
        bool atStart,
        double minSlotMm,
        double forcedMinSlotMm,
        double plainNominalMm,
        double minCutMm)
    {
        int trapIdx = atStart ? 0 : parts.Count - 1;
        int plainIdx = atStart ? 1 : parts.Count - 2;
        // The 0.5 mm slack here and below absorbs rounding from earlier grid snapping.
        if (parts[trapIdx] >= minSlotMm - 0.5)
        {
            return;
        }

        double merged = parts[trapIdx] + parts[plainIdx];
        // The edge value is written before RemoveAt, so in the end-side case the merged value
        // simply shifts down into the removed neighbour's index.
        if (merged <= plainNominalMm + 0.5)
        {
            parts[trapIdx] = merged;
            parts.RemoveAt(plainIdx);
            return;
        }

        // Example: nominal 600, minCut 100, minSlot 140 and parts [90, 600, 600]. The merged 690
        // is too long for one block, so splitRest is 550 and the list becomes [140, 550, 600] with
        // the same total.
        double splitRest = merged - minSlotMm;
        if (splitRest >= minCutMm - 0.5
            && splitRest <= plainNominalMm + 0.5)
        {
            parts[trapIdx] = minSlotMm;
            parts[plainIdx] = splitRest;
            return;
        }

        if (parts.Count >= 3)
        {
            int nextIdx = atStart ? 2 : parts.Count - 3;
            // The edge keeps minSlotMm, and the merged pair plus the next part are shared by two
            // inner parts. That pool must hold two parts of at least minCut and at most nominal
            // each.
            double stealSlot = merged + parts[nextIdx] - minSlotMm;
            if (stealSlot >= 2.0 * minCutMm - 0.5
                && stealSlot <= 2.0 * plainNominalMm + 0.5)
            {
                // Both halves are rounded to whole millimetres, so a non-integer pool can shift
                // the total by a fraction. The remainder step in ApplyRowBlockSplitBevels can take
                // that back.
                double half = Math.Round(stealSlot / 2.0);
                double rest = Math.Round(stealSlot - half);
                if (half >= minCutMm - 0.5 && rest >= minCutMm - 0.5
                    && half <= plainNominalMm + 0.5 && rest <= plainNominalMm + 0.5)
                {
                    parts[trapIdx] = minSlotMm;
                    parts[plainIdx] = half;
                    parts[nextIdx] = rest;
                    return;
                }
            }
        }

        // The edge takes as much as possible while still leaving the neighbour at least minCut,
        // bounded below by forcedMinSlotMm and above by one plain block. Example: merged 650,
        // nominal 600, minCut 100 and forced minimum 80 give 550 and 100.
        double forcedFirst = Math.Min(
            plainNominalMm,
            Math.Max(forcedMinSlotMm, merged - minCutMm));
        double forcedSecond = merged - forcedFirst;
        // The neighbour must still be at least 20 mm and no longer than a plain block, otherwise
        // nothing is changed.
        if (forcedSecond >= MinimumSmallerRowBlockPartMm
            && forcedSecond <= plainNominalMm + 0.5)
        {
            parts[trapIdx] = forcedFirst;
            parts[plainIdx] = forcedSecond;
        }
    }

    /// <summary>
    /// Выбирает часть, к которой добавляется остаток, чтобы сумма частей совпала с пролётом.
    /// </summary>
    private static int FindRowBlockPartIndexForRemainder(
        List<double> parts,
        double sum,
        double plainBlockLength,
        bool hasAngledStart,
        bool hasAngledEnd)
    {
        for (int i = 0; i < parts.Count; i++)
        {
            bool isShorterPart = parts[i] < plainBlockLength - 1.0;
            if (!isShorterPart)
            {
                continue;
            }

            double candidate = parts[i] + sum;
            if (candidate >= MinimumSmallerRowBlockPartMm
                && candidate <= plainBlockLength + 0.45)
            {
                return i;
            }
        }

        // The second choice is the first part at a beveled start, with slightly wider slack.
        if (hasAngledStart && parts[0] + sum >= MinimumSmallerRowBlockPartMm && parts[0] + sum <= plainBlockLength + 0.49)
        {
            return 0;
        }

        // The last part is the fallback and gets the remainder without any range check.
        return parts.Count - 1;
    }

    /// <summary>
    /// Cuts the angled node face into a block whose slot begins or ends within 2 mm of the
    /// node-side bound of the usable range. The cut points come from the controller in world
    /// coordinates. Walking from the start node, the start-node face is the block's start (left)
    /// end; walking the other way, it is the right end. The same holds mirrored for the end node. A
    /// block touching both bounds receives both cuts and both notes.
    /// </summary>
    private static void AssignAngledNodeCutShortFaceOnBlock(
        BlockModel block,
        Guid lineId,
        int courseIndex,
        double totalStart,
        double totalEnd,
        double startNominalEnd,
        double endNominalStart,
        bool wallDirectionStartsAtLeftNode,
        CourseLayoutController layoutController)
    {
        if (Math.Abs(totalStart - startNominalEnd) <= 2.0 &&
            layoutController.TryGetAngledNodeCut(lineId, courseIndex, true, out var sInfo) &&
            sInfo!.NeedsRowBlockBevel)
        {
            bool tStart = wallDirectionStartsAtLeftNode;
            block.ApplyWorldBevelCut(sInfo.Cut.CutPointA, sInfo.Cut.CutPointB, isStartEnd: tStart);
            if (tStart)
            {
                block.LeftEdge = EdgeTopology.FlatCut;
            }
            else
            {
                block.RightEdge = EdgeTopology.FlatCut;
            }

            AppendBlockNote(block, CourseLayoutController.FormatAngledCutNote(sInfo));
        }

        if (Math.Abs(totalEnd - endNominalStart) <= 2.0 &&
            layoutController.TryGetAngledNodeCut(lineId, courseIndex, false, out var eInfo) &&
            eInfo!.NeedsRowBlockBevel)
        {
            bool tEnd = !wallDirectionStartsAtLeftNode;
            block.ApplyWorldBevelCut(eInfo.Cut.CutPointA, eInfo.Cut.CutPointB, isStartEnd: tEnd);
            if (tEnd)
            {
                block.LeftEdge = EdgeTopology.FlatCut;
            }
            else
            {
                block.RightEdge = EdgeTopology.FlatCut;
            }

            AppendBlockNote(block, CourseLayoutController.FormatAngledCutNote(eInfo));
        }
    }

    /// <summary>
    /// Adds a fragment to the note with a "; " separator. A fragment already contained in the note
    /// (compared case-insensitively) is skipped, so repeated bevel calls do not duplicate text.
    /// </summary>
    private static void AppendBlockNote(BlockModel block, string? noteFragment)
    {
        if (string.IsNullOrWhiteSpace(noteFragment))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(block.Note))
        {
            block.Note = noteFragment;
            return;
        }

        if (!block.Note.Contains(noteFragment, StringComparison.OrdinalIgnoreCase))
        {
            block.Note = block.Note + "; " + noteFragment;
        }
    }

    /// <summary>
    /// Handles every opening on the line for one course. Openings wider than the longest lintel can
    /// bridge get their span reserved instead of a lintel. For the others, a lintel is placed only
    /// in the course where the opening top sits at the course bottom or inside the course. A lintel
    /// can be split across the wall thickness into strands and stacked into tiers up the course
    /// height. It returns the created blocks, and also registers the first block of each lintel and
    /// the lintel's whole span on the controller. The warehouse is optional, and without it every
    /// lintel comes from the catalog.
    /// </summary>
    public static List<BlockModel> GenerateLintelsForLineStep(ContourStep step, int courseIndex, CourseLayoutController layoutController, ProjectWarehouse? warehouse = null)
    {
        var results = new List<BlockModel>();
        var line = step.Line;
        
        // Обслуживаем только линии RALMEBEX
        if (line.BlockSystem != WallBlockSystem.Ralmebex) return results;

        // Shapes (Extensions) do not have real nodes
        var startNode = line.StartNode;
        var endNode = line.EndNode;
        if (startNode == null || endNode == null) return results;

        if (line.Openings == null || line.Openings.Count == 0) return results;

        bool isHeightLevelingCourse = line.IsRalmebexHeightLevelingCourse(courseIndex);
        // The top course of a line with at least two courses and a thickness of at least 250 mm
        // uses the U-shape belt role, unless it is a height-leveling course.
        BlockRole wallRole = !isHeightLevelingCourse &&
                              line.CourseCount >= 2 &&
                              courseIndex >= line.CourseCount - 1 &&
                              line.Thickness >= 250.0
                             ? BlockRole.UShapeBelt
                             : BlockRole.Wall;
        
        double currentHeight = line.GetCourseHeight(courseIndex);
        // A zero or negative course height falls back to the line's unit height, then to the
        // project constant.
        if (currentHeight <= 0) currentHeight = line.UnitCourseHeight > 0 ? line.UnitCourseHeight : ProjectConstants.RalmebexCourseHeight;
        double cBottomZ = line.GetCourseLocalBottomZ(courseIndex);

        var catalogService = BlockCatalogService.Instance;
        // Used here only for its length, as a fallback when the catalog reports no maximum lintel
        // length.
        var plainCatalogItem = catalogService.ResolveCatalogItemForGenerator(
            WallBlockSystem.Ralmebex,
            line.Thickness,
            BlockRole.Wall,
            BlockShapeType.Regular,
            false,
            currentHeight);

        double courseBottomZ = cBottomZ;
        double courseTopZ = courseBottomZ + currentHeight;
        
        bool is300 = Math.Abs(line.Thickness - 300.0) < 0.1;
        // True when this step walks the line from its start node; otherwise placement is mirrored
        // along the line.
        bool isDirectionStart = step.From.Id == line.StartNodeId;

        double dX = endNode.X - startNode.X;
        double dY = endNode.Y - startNode.Y;
        double len = Math.Sqrt(dX * dX + dY * dY);
        if (len <= 0.1) return results;
        
        // (dX, dY) becomes the unit direction of the line, and (nX, nY) its clockwise normal, used
        // to shift by the wall alignment offset.
        dX /= len; dY /= len;
        double nX = dY;
        double nY = -dX;
        
        double wallDir = layoutController.GetWallAlignmentOffset(line);
        // The align vector is the walking direction of the step. Its clockwise normal, faceDir, is
        // the direction across the wall thickness in which blocks are offset.
        double dirMultiplier = isDirectionStart ? 1.0 : -1.0;
        double alignX = dX * dirMultiplier;
        double alignY = dY * dirMultiplier;

        double faceDirX = alignY;
        double faceDirY = -alignX;

        // Block rotation in degrees, from the walking direction, so reversed steps rotate blocks
        // by 180°.
        double mainAngle = Math.Atan2(alignY, alignX) * 180 / Math.PI;
        
        // Local Step Bounds: offsets from startNode
        var offsets = layoutController.GetNodeOffsets(line.Id, courseIndex);
        double startOffset = offsets.startOffset;
        double endOffset = offsets.endOffset;
        
        double stepOffsetAdjust = startOffset;
        // The usable range along the line is [startOffset, len − endOffset]. Lintels and
        // reservations are clipped to it.
        double adjustedTotalLength = len - endOffset;

        double overlap = ProjectConstants.LintelSupportOverlap;

        double maxCatLength = catalogService.GetMaxLintelLengthForWall(WallBlockSystem.Ralmebex, line.Thickness, wallRole, currentHeight);
        double effectiveMaxLength = maxCatLength > 0 ? maxCatLength : plainCatalogItem?.Length ?? ProjectConstants.RalmebexBlockLength;
        // The widest opening a lintel can bridge while resting on the support overlap at both
        // sides. Example: a 3000 mm maximum with a 250 mm overlap allows openings up to 2500 mm.
        double catLength = Math.Max(0.0, effectiveMaxLength - 2.0 * overlap);

        foreach (var cut in line.Openings)
        {
            double oTop = cut.Elevation + cut.Height;
            // atBottom means the opening top is within 1 mm of the course bottom, and insideCourse
            // means it falls strictly inside the course. crossesWholeCourse is true whenever the
            // course bottom is no more than 1 mm below the opening top, which includes every
            // course above the opening.
            bool atBottom = Math.Abs(oTop - courseBottomZ) < 1.0;
            bool insideCourse = oTop > courseBottomZ + 1.0 && oTop < courseTopZ - 1.0;
            bool crossesWholeCourse = courseBottomZ >= oTop - 1.0;
            
            if (cut.Width > catLength + 0.1)
            {
                // A wide opening gets no lintel here. Unless layout over wide openings is allowed,
                // its span is reserved so that regular blocks are not placed in these slots.
                if (!ProjectConstants.AllowLayoutOverWideOpenings &&
                    (atBottom || insideCourse || crossesWholeCourse))
                {
                    // The reservation covers the opening itself, without support overlaps, clipped
                    // to the usable range. An empty result is skipped.
                    double rStart = Math.Max(stepOffsetAdjust, cut.DistanceFromStart);
                    double rEnd = Math.Min(adjustedTotalLength, cut.DistanceFromStart + cut.Width);
                    if (rEnd > rStart)
                    {
                        layoutController.RegisterOccupiedSpan(line.Id, courseIndex, rStart, rEnd);
                    }
                }
                continue;
            }
            
            double catOpeningStart = cut.DistanceFromStart - overlap;
            double catOpeningEnd = cut.DistanceFromStart + cut.Width + overlap;

            // The lintel range reaches one overlap past each side of the opening, clipped to the
            // usable range. Its length is never below width + 2·overlap, even after clipping.
            // Example: opening at 1000 with width 900 and overlap 250 gives 750–2150, 1400 mm
            // long.
            double lStart = Math.Max(stepOffsetAdjust, catOpeningStart);
            double lEnd = Math.Min(adjustedTotalLength, catOpeningEnd);
            double lLength = Math.Max(cut.Width + 2 * overlap, lEnd - lStart);

            var lintelSelection = catalogService.SelectBestLintelForOpening(WallBlockSystem.Ralmebex, line.Thickness, wallRole, lLength, currentHeight);

            if (!lintelSelection.HasValue)
            {
                // The dictionary has no suitable ready-made lintel for this opening.
                double sLength = Math.Max(0.0, (plainCatalogItem?.Length ?? ProjectConstants.RalmebexBlockLength) - 2.0 * overlap);
                // Without a catalog lintel, only openings too wide for a plain block plus overlaps
                // are reserved; narrower ones are left to the regular block pass.
                if (cut.Width > sLength + 0.1 &&
                    !ProjectConstants.AllowLayoutOverWideOpenings &&
                    (atBottom || insideCourse || crossesWholeCourse))
                {
                    double rStart = Math.Max(stepOffsetAdjust, cut.DistanceFromStart);
                    double rEnd = Math.Min(adjustedTotalLength, cut.DistanceFromStart + cut.Width);
                    if (rEnd > rStart)
                    {
                        layoutController.RegisterOccupiedSpan(line.Id, courseIndex, rStart, rEnd);
                    }
                }
                continue;
            }
            else
            {
                // Courses where the opening top lies elsewhere, including courses above it, get no
                // lintel and no reservation from a lintel-sized opening.
                if (!atBottom && !insideCourse)
                {
                    continue;
                }

                var selected = lintelSelection.Value.Item;
                int strandCount = lintelSelection.Value.StrandCount;
                double catalogFactoryLength = lintelSelection.Value.SelectedFactoryLength;

                // The lintel is at least as long as the selected catalog factory length, even
                // where that exceeds the clipped range.
                double wLength = Math.Max(lEnd - lStart, catalogFactoryLength);
                
                double gridStep = Math.Max(5.0, ProjectConstants.GridStep);
                double wCenter = cut.DistanceFromStart + cut.Width / 2.0;
                double wCenteredStart = wCenter - (wLength / 2.0);
                // Centred over the opening, then the start is snapped to the grid. Example: centre
                // 1450, length 1500 and grid 10 give start 700.
                wCenteredStart = Math.Round(wCenteredStart / gridStep) * gridStep;
                double wCenteredEnd = wCenteredStart + wLength;
                
                // The lintel is shifted back inside the usable range. If it is longer than the
                // whole range, the end-side shift is applied last, so the start may still fall
                // before the range.
                if (wCenteredStart < stepOffsetAdjust)
                {
                    wCenteredStart = stepOffsetAdjust;
                    wCenteredEnd = wCenteredStart + wLength;
                }
                if (wCenteredEnd > adjustedTotalLength)
                {
                    wCenteredEnd = adjustedTotalLength;
                    wCenteredStart = wCenteredEnd - wLength;
                }

                double excessStart = Math.Max(stepOffsetAdjust, wCenteredStart);
                double excessEnd = Math.Min(adjustedTotalLength, wCenteredEnd);
                
                // The final span covers both the clipped centred range and the clipped lintel
                // range, and its rounded length is the length given to each lintel block.
                if (excessStart > lStart) excessStart = lStart;
                if (excessEnd < lEnd) excessEnd = lEnd;
                double factoryLength = Math.Round(excessEnd - excessStart);

                if (factoryLength <= 0.1) continue;

                BlockRole resolvedLintelRole = selected.Role;
                
                // stackHeight is the width of each strand across the thickness. Example: 300 mm
                // with two strands gives 150 mm.
                double stackHeight = line.Thickness / strandCount;

                double lintelBlockHeight =
                    BlockCatalogService.GetInstalledHeightForWall(selected, stackHeight, currentHeight);
                double partHeight = lintelBlockHeight > 0 ? lintelBlockHeight : currentHeight;

                // Lintel tiers are stacked only when the course is more than 1 mm taller than one
                // lintel. Example: a 600 mm course with 200 mm lintels gives floor(601/200) = 3
                // tiers.
                int courseStackCount = partHeight > 1 &&
                                       currentHeight > partHeight + 1.0
                    ? Math.Max(1, (int)Math.Floor((currentHeight + 1.0) / partHeight))
                    : 1;

                // baseX is the lintel end at the step's starting side, and baseY the opposite end.
                // These are passed to the partial-opening check.
                double baseX = isDirectionStart ? excessStart : excessEnd;
                double baseY = isDirectionStart ? baseX + factoryLength : baseX - factoryLength;

                Point basePoint = new Point(startNode.X + dX * baseX, startNode.Y + dY * baseX);
                Point plinthCenter = new Point(basePoint.X + nX * wallDir, basePoint.Y + nY * wallDir);

                for (int level = 0; level < courseStackCount; level++)
                {
                    double partBottomZ = cBottomZ + level * partHeight;
                    // Checked per tier, because each tier has its own bottom elevation.
                    bool hasHalfLintelOverlap =
                        layoutController.HasPartialOpeningOverlap(line.Id, baseX, baseY, partBottomZ, partHeight);

                    for (int strandIndex = 0; strandIndex < strandCount; strandIndex++)
                    {
                        // Prefer an exact warehouse offcut; otherwise cut from the catalog lintel.
                        Guid? warehouseItemId = null;
                        // A warehouse piece of matching size, role and line is taken first. With
                        // no warehouse, urWarehouseItem is null and the catalog lintel is used.
                        WarehouseItem? urWarehouseItem = warehouse?.TryTakeUserCatalogBlock(
                            factoryLength,
                            stackHeight,
                            partHeight,
                            WallBlockSystem.Ralmebex,
                            resolvedLintelRole,
                            BlockShapeType.Regular,
                            isReinforced: true,
                            courseIndex,
                            line.Id,
                            selected.AllowOnSiteCutting);
                        double urFact = urWarehouseItem != null ? urWarehouseItem.Length : catalogFactoryLength;
                        // This is the length to cut off on site, in whole millimetres. Anything of
                        // 1 mm or more marks the block as needing a cut and sets IsTenonCutOff.
                        double urDev = Math.Round(urFact - factoryLength);
                        bool urOnSiteCutNeeded = urDev >= 1.0;

                        var noteParts = new List<string>();
                        if (is300 && strandCount == 1)
                        {
                            noteParts.Add("толщина 300 мм");
                        }

                        if (strandCount > 1)
                        {
                            noteParts.Add($"перемычка {strandIndex + 1} из {strandCount} по толщине стены");
                        }

                        if (courseStackCount > 1)
                        {
                            noteParts.Add($"ярусов по высоте: {courseStackCount}, ярус {level + 1} из {courseStackCount}");
                        }

                        if (isHeightLevelingCourse)
                        {
                            noteParts.Add($"Доборный ряд, h = {currentHeight:F1}");
                        }

                        if (urWarehouseItem != null)
                        {
                            warehouseItemId = urWarehouseItem.Id;
                            noteParts.Add(!urOnSiteCutNeeded
                                ? $"Со склада (отпиленный): {urWarehouseItem.SourceBlockName}"
                                : $"Со склада: перемычка {urWarehouseItem.SourceBlockName}, обрезать {urDev:F1} мм");
                        }
                        else if (urOnSiteCutNeeded)
                        {
                            noteParts.Add($"прорезь дверного проёма, остаток {urDev:F1} мм");
                        }

                        if (hasHalfLintelOverlap)
                        {
                            noteParts.Add("половина проёма");
                        }

                        // Strand 0 sits thickness/2 along the face direction, and each further
                        // strand is stepped back by one strand width. Example: 300 mm with two
                        // strands gives offsets 150 and 0.
                        double offset = line.Thickness / 2.0 - strandIndex * stackHeight;
                        Point blockCenter = new Point(
                            plinthCenter.X + faceDirX * offset,
                            plinthCenter.Y + faceDirY * offset);

                        var entity = new BlockModel
                        {
                            CatalogItemId = urWarehouseItem?.OriginUiItem?.CatalogItemId
                                         ?? selected.Id,
                            CustomMarkPrefix = urWarehouseItem?.OriginUiItem?.MarkPrefix
                                               ?? selected.MarkPrefix,
                            ParentLineId = line.Id,
                            CourseIndex = courseIndex,
                            BlockSystem = WallBlockSystem.Ralmebex,
                            Length = factoryLength,
                            Width = stackHeight,
                            Height = partHeight,
                            FactoryLength = urFact,
                            Role = resolvedLintelRole,
                            Shape = BlockShapeType.Regular,
                            Position = new Point3D(blockCenter.X, blockCenter.Y, partBottomZ),
                            RotationZ = mainAngle,
                            Note = noteParts.Count > 0 ? string.Join("; ", noteParts) : null,
                            IsReinforced = true,
                            IsTenonCutOff = urOnSiteCutNeeded,
                            HasOpeningCutout = hasHalfLintelOverlap,
                            LeftEdge = EdgeTopology.FlatCut,
                            RightEdge = EdgeTopology.FlatCut,
                            WarehouseItemId = warehouseItemId,
                            IsOffcut = warehouseItemId.HasValue
                        };

                        results.Add(entity);
                        // Only the first strand of the bottom tier is registered as a block on the
                        // controller. All strands and tiers are still returned.
                        if (level == 0 && strandIndex == 0)
                        {
                            layoutController.RegisterBlock(entity);
                        }
                    }
                }
                
                // The whole lintel span is reserved after its blocks are built, so the block pass
                // treats it as occupied.
                layoutController.RegisterOccupiedSpan(line.Id, courseIndex, excessStart, excessEnd);
            }
        }
        return results;
    }

    /// <summary>
    /// Runs the lintel pass without a warehouse and discards the returned blocks. Only its
    /// registrations on the controller remain.
    /// </summary>
    public static void PrepareOpeningsForCourse(ContourStep step, int courseIndex, CourseLayoutController layoutController)
    {
        GenerateLintelsForLineStep(step, courseIndex, layoutController);
    }

    /// <summary>
    /// Fills the free lengths of this line and course with regular blocks, in travel order. The
    /// lintel pass should already have registered its spans on the same controller. reverseParity
    /// flips which courses count as shifted when the layout chooses end slot lengths. The returned
    /// blocks are also registered on the controller one by one.
    /// </summary>
    public static List<BlockModel> GenerateBlocksForLineStep(ContourStep step, int courseIndex, CourseLayoutController layoutController, ProjectWarehouse warehouse, bool reverseParity = false)
    {
        var results = new List<BlockModel>();
        var line = step.Line;
        
        if (line.BlockSystem != WallBlockSystem.Ralmebex)
        {
            return results;
        }

        // Shapes (Extensions) do not have real nodes
        var startNode = line.StartNode;
        var endNode = line.EndNode;
        if (startNode == null || endNode == null) return results;

        bool isHeightLevelingCourse = line.IsRalmebexHeightLevelingCourse(courseIndex);
        BlockRole wallRole = !isHeightLevelingCourse &&
                              line.CourseCount >= 2 &&
                              courseIndex >= line.CourseCount - 1 &&
                              line.Thickness >= 250.0
                             ? BlockRole.UShapeBelt
                             : BlockRole.Wall;
        
        double currentHeight = line.GetCourseHeight(courseIndex);
        if (currentHeight <= 0) currentHeight = line.UnitCourseHeight > 0 ? line.UnitCourseHeight : ProjectConstants.RalmebexCourseHeight;
        double cBottomZ = line.GetCourseLocalBottomZ(courseIndex);

        var catalogService = BlockCatalogService.Instance;
        // The wall role is checked against what the catalog actually offers for this thickness and
        // height. The result drives catalog, warehouse and offcut lookups below.
        BlockRole resolvedRole = catalogService.ResolveAvailableRole(
            WallBlockSystem.Ralmebex,
            line.Thickness,
            wallRole,
            BlockShapeType.Regular,
            currentHeight);
        var plainCatalogItem = catalogService.ResolveCatalogItemForGenerator(
            WallBlockSystem.Ralmebex,
            line.Thickness,
            resolvedRole,
            BlockShapeType.Regular,
            false,
            currentHeight);

        double plainBlockLength = plainCatalogItem?.Length ?? ProjectConstants.RalmebexBlockLength;
        double minCutLength = plainCatalogItem?.MinCutLength ?? ProjectConstants.MinCutLength;

        double courseBottomZ = cBottomZ;

        bool is300 = Math.Abs(line.Thickness - 300.0) < 0.1;
        bool isDirectionStart = step.From.Id == line.StartNodeId;

        double dX = endNode.X - startNode.X;
        double dY = endNode.Y - startNode.Y;
        double len = Math.Sqrt(dX * dX + dY * dY);
        if (len <= 0.1) return results;
        
        dX /= len; dY /= len;
        double nX = dY;
        double nY = -dX;
        
        double wallDir = layoutController.GetWallAlignmentOffset(line);
        double dirMultiplier = isDirectionStart ? 1.0 : -1.0;
        double alignX = dX * dirMultiplier;
        double alignY = dY * dirMultiplier;

        double faceDirX = alignY;
        double faceDirY = -alignX;

        double mainAngle = Math.Atan2(alignY, alignX) * 180 / Math.PI;

        double maxLintelLength = catalogService.GetMaxLintelLengthForWall(WallBlockSystem.Ralmebex, line.Thickness, wallRole, currentHeight);
        if (maxLintelLength <= 0)
        {
            maxLintelLength = plainBlockLength;
        }

        // Openings wider than this are treated as over-wide: no lintel of the catalog's maximum
        // length can span them with support overlaps.
        double clampedPlainLength = Math.Max(0.0, maxLintelLength - 2.0 * ProjectConstants.LintelSupportOverlap);
        List<(double StartX, double EndX)>? nodeSafeSpans = null;
        List<(double StartX, double EndX)> fullWallSpans;
        {
            Dictionary<OpeningModel, double>? originalHeights = null;

            // If opening policy is "AllowLayoutOverWideOpenings", temporarily shrink over-wide opening heights
            // so they do not register an occupied span, allowing regular blocks to be laid in the main wall area.
            if (ProjectConstants.AllowLayoutOverWideOpenings && line.Openings != null)
            {
                var courseMin = courseBottomZ;
                var courseMax = courseBottomZ + currentHeight;
                foreach (var op in line.Openings)
                {
                    if (op.Width > clampedPlainLength + 0.1) // Over-wide for native block
                    {
                        double opTop = op.Elevation + op.Height;
                        // Only openings whose top falls strictly inside this course are shrunk.
                        // Their top is moved down to the course bottom, or the height becomes 0 if
                        // the opening starts above it.
                        if (opTop > courseMin + 1.0 && opTop < courseMax - 1.0)
                        {
                            originalHeights ??= new Dictionary<OpeningModel, double>();
                            originalHeights[op] = op.Height;
                            // Temporarily shrink opening height to start only at courseBottomZ
                            op.Height = Math.Max(0.0, courseBottomZ - op.Elevation);
                        }
                    }
                }
            }

            // Node state is captured before the offsets are reset, because the reset below
            // overwrites it.
            var offsets = layoutController.GetNodeOffsets(line.Id, courseIndex);
            double sOffset = offsets.startOffset;
            double eOffset = offsets.endOffset;
            bool startButtJoint = layoutController.HasNodeOffset(line.Id, courseIndex, true);
            bool endButtJoint = layoutController.HasNodeOffset(line.Id, courseIndex, false);
            bool startNodeIsButtJoint = layoutController.IsButtJointNode(line.Id, courseIndex, true);
            bool endNodeIsButtJoint = layoutController.IsButtJointNode(line.Id, courseIndex, false);
            bool startNodeIsRalmebexL = layoutController.IsRalmebexLCornerNode(line.Id, courseIndex, true);
            bool endNodeIsRalmebexL = layoutController.IsRalmebexLCornerNode(line.Id, courseIndex, false);
            bool startNodeHasAngledCut = layoutController.TryGetAngledNodeCut(line.Id, courseIndex, true, out var sNCut)
                && sNCut!.NeedsRowBlockBevel;
            bool endNodeHasAngledCut = layoutController.TryGetAngledNodeCut(line.Id, courseIndex, false, out var eNCut)
                && eNCut!.NeedsRowBlockBevel;
            double sBevelInset = startNodeHasAngledCut ? sNCut!.Cut.BevelInsetMm : 0.0;
            double eBevelInset = endNodeHasAngledCut ? eNCut!.Cut.BevelInsetMm : 0.0;

            // With both offsets zeroed, GetFreeSpans measures over the full line length 0..len.
            // Offsets are then put back only at ends that had one, and an end that had none is
            // left with the zero offset and both flags false.
            layoutController.SetNodeOffset(line.Id, courseIndex, true, 0.0, false, false);
            layoutController.SetNodeOffset(line.Id, courseIndex, false, 0.0, false, false);
            fullWallSpans = layoutController.GetFreeSpans(line.Id, courseIndex, len, courseBottomZ, currentHeight, 0.0, 0.0);

            if (startButtJoint)
            {
                layoutController.SetNodeOffset(line.Id, courseIndex, true, sOffset, startNodeIsButtJoint, startNodeIsRalmebexL);
            }

            if (endButtJoint)
            {
                layoutController.SetNodeOffset(line.Id, courseIndex, false, eOffset, endNodeIsButtJoint, endNodeIsRalmebexL);
            }

            // Restore modified heights immediately
            if (originalHeights != null)
            {
                foreach (var saved in originalHeights)
                {
                    saved.Key.Height = saved.Value;
                }
            }

            double spanNodeStart = sOffset;
            double spanNodeEnd = len - eOffset;
            var safeFreeSpans = new List<(double StartX, double EndX)>();
            foreach (var span in fullWallSpans)
            {
                // A span that reached the line start or end is snapped onto the node-safe bound,
                // and other spans are clipped to it. Slivers of 0.1 mm or less are dropped.
                double sX = Math.Abs(span.StartX) < 0.1
                    ? spanNodeStart
                    : Math.Max(span.StartX, spanNodeStart);
                double eX = Math.Abs(span.EndX - len) < 0.1
                    ? spanNodeEnd
                    : Math.Min(span.EndX, spanNodeEnd);
                if (eX - sX <= 0.1)
                {
                    continue;
                }

                safeFreeSpans.Add((sX, eX));
            }

            // Spans are processed in walking order. Within each span, parts are still laid out
            // from the lower coordinate upward.
            nodeSafeSpans = isDirectionStart
                ? safeFreeSpans.OrderBy(s => s.StartX).ToList()
                : safeFreeSpans.OrderByDescending(s => s.StartX).ToList();

            // The required seam offset from the course below, kept between 50 mm and half a plain
            // block. Math.Clamp throws when its minimum exceeds its maximum, so this needs a plain
            // block of at least 100 mm.
            double trapezoidRowMaxSlotMm = Math.Clamp(
                ProjectConstants.RalmebexMinimumSeamOverlap,
                50.0,
                plainBlockLength / 2.0);
            // A smaller radius used for protected seams: 150 mm when either node has an angled
            // cut, 200 mm otherwise, and never above trapezoidRowMaxSlotMm.
            double trapezoidRowForbiddenRadiusMm = Math.Min(
                trapezoidRowMaxSlotMm,
                startNodeHasAngledCut || endNodeHasAngledCut ? 150.0 : 200.0);
            var rowBlockSeamAnchors = new List<RowBlockSeamAnchor>();
            // Seams of the previous course become anchors that new seams should keep clear of.
            // Seams within 2 mm of that course's usable ends are ignored.
            if (courseIndex > 0)
            {
                var previousSeams = layoutController.GetCourseSeams(line.Id, courseIndex - 1);
                var prevOffsets = layoutController.GetNodeOffsets(line.Id, courseIndex - 1);
                double prevSOffset = prevOffsets.startOffset;
                double prevEOffset = prevOffsets.endOffset;
                double prevStart = prevSOffset;
                double prevEnd = len - prevEOffset;

                foreach (double seamX in previousSeams)
                {
                    if (seamX <= prevStart + 2.0 ||
                        seamX >= prevEnd - 2.0)
                    {
                        continue;
                    }

                    // Protected seams lie within 5 mm of one or half a plain block from either
                    // usable end of the previous course, or within a plain block of an angled
                    // node. They get the forbidden radius as their required distance; all others
                    // get the full slot value.
                    bool isProtected =
                        Math.Abs(seamX - (prevStart + plainBlockLength)) <= 5.0 ||
                        Math.Abs(seamX - (prevEnd - plainBlockLength)) <= 5.0 ||
                        Math.Abs(seamX - (prevStart + plainBlockLength / 2.0)) <= 5.0 ||
                        Math.Abs(seamX - (prevEnd - plainBlockLength / 2.0)) <= 5.0 ||
                        (startNodeHasAngledCut && seamX - prevStart <= plainBlockLength + 5.0) ||
                        (endNodeHasAngledCut && prevEnd - seamX <= plainBlockLength + 5.0);

                    double minOverlap = isProtected
                        ? trapezoidRowForbiddenRadiusMm
                        : trapezoidRowMaxSlotMm;

                    rowBlockSeamAnchors.Add(new RowBlockSeamAnchor(seamX, minOverlap));
                }
            }
            else
            {
                // If no previous seams, create synthetic boundaries from the node offset to enforce constraints
                if (!startNodeIsButtJoint && !endNodeIsButtJoint &&
                    !startNodeHasAngledCut && !endNodeHasAngledCut)
                {
                    if (sOffset > 10.0)
                    {
                        double nodeMod = sOffset % plainBlockLength;
                        // Anchors are added only when the offset sits close to a block multiple.
                        // Example: plain 600, offset 250 and slot 300 give min(250, 350) = 250 <
                        // 299.5, so anchors go at 1200, 1800 and so on.
                        if (Math.Min(nodeMod, plainBlockLength - nodeMod) < trapezoidRowMaxSlotMm - 0.5)
                        {
                            for (double x = plainBlockLength * 2.0;
                                 x < len - plainBlockLength * 2.0;
                                 x += plainBlockLength)
                            {
                                rowBlockSeamAnchors.Add(new RowBlockSeamAnchor(x, trapezoidRowMaxSlotMm));
                            }
                        }
                    }
                    else if (eOffset > 10.0)
                    {
                        double nodeMod = eOffset % plainBlockLength;
                        if (Math.Min(nodeMod, plainBlockLength - nodeMod) < trapezoidRowMaxSlotMm - 0.5)
                        {
                            for (double x = len - plainBlockLength * 2.0;
                                 x > plainBlockLength * 2.0;
                                 x -= plainBlockLength)
                            {
                                rowBlockSeamAnchors.Add(new RowBlockSeamAnchor(x, trapezoidRowMaxSlotMm));
                            }
                        }
                    }
                }
            }

            // Process each continuous span separately. The layout engine works with exact
            // continuous widths and snaps slot boundaries to usable block-part sizes.
            foreach (var (spanStart, spanEnd) in nodeSafeSpans)
            {
                if (spanEnd - spanStart <= 0.1)
                {
                    continue;
                }

                // A span counts as reaching a node if it ends within 2 mm of the node-safe bound.
                // Only such spans may use node slots or bevels.
                bool spanTouchesStart = Math.Abs(spanStart - spanNodeStart) <= 2.0;
                bool spanTouchesEnd = Math.Abs(spanEnd - spanNodeEnd) <= 2.0;

                List<double> expandedParts = GetOptimalCut(
                    spanStart,
                    spanEnd,
                    courseIndex,
                    reverseParity,
                    spanTouchesStart,
                    spanTouchesEnd,
                    startNodeIsButtJoint,
                    endNodeIsButtJoint,
                    spanTouchesStart && startNodeHasAngledCut,
                    spanTouchesEnd && endNodeHasAngledCut,
                    sBevelInset,
                    eBevelInset,
                    plainBlockLength,
                    minCutLength,
                    trapezoidRowMaxSlotMm,
                    rowBlockSeamAnchors);

                ApplyRowBlockSplitBevels(
                    expandedParts,
                    line.Id,
                    courseIndex,
                    spanStart,
                    spanEnd,
                    spanTouchesStart,
                    spanTouchesEnd,
                    plainBlockLength,
                    minCutLength,
                    layoutController);

                // Parts are laid from spanStart upward. For a reversed step, the block's reference
                // end is the slot's upper coordinate, so blocks are placed from the far end.
                double currentVirtualPos = spanStart;
                foreach (double part in expandedParts)
                {
                    double slotStart = currentVirtualPos;
                    double slotEnd = currentVirtualPos + part;
                    currentVirtualPos = slotEnd;

                    double physicalStart = isDirectionStart ? slotStart : slotEnd;
                    double physicalEnd = isDirectionStart ? slotEnd : slotStart;

                    // Parts are rounded to whole millimetres before the catalog and warehouse
                    // lookups, while the block keeps the unrounded part as its Length.
                    double finalLen = Math.Round(part);
                    (BlockCatalogItem? BestItem, double FactoryLength) fitResult =
                        catalogService.ResolveSmallestRegularCatalogItem(
                            WallBlockSystem.Ralmebex,
                            line.Thickness,
                            resolvedRole,
                            finalLen,
                            currentHeight);

                    BlockCatalogItem? finalCatalogItem = fitResult.BestItem;

                    double catalogLength = fitResult.FactoryLength;

                    var generatedCatalogItem = finalCatalogItem ?? plainCatalogItem;

                    string plainAllocationDetails =
                        generatedCatalogItem == null
                            ? string.Empty
                            : $"{generatedCatalogItem.MarkPrefix} {catalogLength:F1}x{generatedCatalogItem.Height:F1}x{generatedCatalogItem.Width:F1}";
                    // True when the part is more than 0.5 mm shorter than the catalog piece it
                    // would be cut from.
                    bool usedPlainCatalogRemainder = finalLen < catalogLength - 0.5;

                    string? warehouseNoteStr = is300 ? "толщина 300 мм" : null;
                    if (isHeightLevelingCourse)
                    {
                        string levelingNote = $"Доборный ряд, h = {currentHeight:F1}";
                        warehouseNoteStr = string.IsNullOrEmpty(warehouseNoteStr)
                            ? levelingNote
                            : $"{warehouseNoteStr}; {levelingNote}";
                    }

                    // Техничка: длина блока из склада/ГОСТ + капитал, где нет прямого склада.
                    Guid? warehouseItemId = null;
                    // Sources are tried in order: a user warehouse piece, then a loaned piece for
                    // short parts, then a cut from a catalog block. Only the first that applies is
                    // used.
                    WarehouseItem? takenItem = warehouse.TryTakeUserCatalogBlock(
                        finalLen,
                        line.Thickness,
                        currentHeight,
                        WallBlockSystem.Ralmebex,
                        resolvedRole,
                        BlockShapeType.Regular,
                        isReinforced: false,
                        courseIndex,
                        line.Id,
                        generatedCatalogItem?.AllowOnSiteCutting ?? true);
                    if (takenItem != null)
                    {
                        warehouseItemId = takenItem.Id;
                        // The leftover after cutting the warehouse piece. Example: a 600 mm piece
                        // for a 420 mm part leaves 180, which returns to the warehouse if it
                        // reaches minCutLength.
                        double dev = Math.Round(takenItem.Length - finalLen);
                        string matText = takenItem.SourceBlockName;

                        string warehouseDetails = dev < 1.0
                            ? $"Со склада (отпиленный): {matText}"
                            : $"Со склада (с обрезкой): с доски {matText}, остаток {dev:F1} мм";
                        warehouseNoteStr = string.IsNullOrEmpty(warehouseNoteStr)
                            ? warehouseDetails
                            : $"{warehouseNoteStr}; {warehouseDetails}";

                        if (dev >= minCutLength)
                        {
                            warehouse.AddDynamicOffcut(
                                dev,
                                line.Thickness,
                                courseIndex,
                                EdgeTopology.FlatCut,
                                EdgeTopology.FlatCut,
                                line.Id,
                                "С-02",
                                WallBlockSystem.Ralmebex,
                                currentHeight,
                                takenItem.SourceBlockName,
                                "С-01",
                                resolvedRole,
                                "С-01");
                        }
                    }
                    else if (finalLen < plainBlockLength - 0.5)
                    {
                        // Эвакуируем родной обрез прямиком на склад для последующего повторного вторичного использования.
                        var smallestLoan = resolvedRole != BlockRole.UShapeBelt
                            ? warehouse.TryTakeForOpening(
                                finalLen,
                                plainBlockLength,
                                line.Thickness,
                                courseIndex,
                                true,
                                line.Id,
                                WallBlockSystem.Ralmebex,
                                currentHeight)
                            : null;
                        if (smallestLoan != null)
                        {
                            warehouseItemId = smallestLoan.Id;
                            double loanActual = smallestLoan.Length;
                            double loanDev = loanActual - finalLen;
                            string loanDesc = smallestLoan.SourceInfo?.Description ?? "прорезь дверного проёма";
                            string loanDetails = loanDev >= 1.0
                                ? $"{loanDesc}, остаток {loanDev:F1} мм"
                                : $"{loanDesc}, на объекте";
                            warehouseNoteStr = string.IsNullOrEmpty(warehouseNoteStr)
                                ? loanDetails
                                : $"{warehouseNoteStr}; {loanDetails}";

                            if (loanDev >= minCutLength)
                            {
                                warehouse.AddDynamicOffcut(
                                    loanDev,
                                    line.Thickness,
                                    courseIndex,
                                    EdgeTopology.FlatCut,
                                    EdgeTopology.FlatCut,
                                    line.Id,
                                    "С-03",
                                    WallBlockSystem.Ralmebex,
                                    currentHeight,
                                    smallestLoan.SourceBlockName,
                                    "С-01",
                                    resolvedRole,
                                    "С-01");
                            }
                        }
                        else if (usedPlainCatalogRemainder)
                        {
                            // Example: a 600 mm catalog block cut to 420 mm leaves a 180 mm
                            // offcut. It is noted when at least 1 mm, and stored when at least
                            // minCutLength.
                            double smallestLibDev = catalogLength - finalLen;
                            if (smallestLibDev >= 1.0)
                            {
                                string libDetails = $"с капитального блока 1-% {smallestLibDev:F1} мм";
                                warehouseNoteStr = string.IsNullOrEmpty(warehouseNoteStr)
                                    ? libDetails
                                    : $"{warehouseNoteStr}; {libDetails}";

                                if (smallestLibDev >= minCutLength)
                                {
                                    string libMark = resolvedRole == BlockRole.UShapeBelt ? "НС-02" : "НС-02";
                                    warehouse.AddDynamicOffcut(
                                        smallestLibDev,
                                        line.Thickness,
                                        courseIndex,
                                        EdgeTopology.FlatCut,
                                        EdgeTopology.FlatCut,
                                        line.Id,
                                        libMark,
                                        WallBlockSystem.Ralmebex,
                                        currentHeight,
                                        plainAllocationDetails,
                                        "С-01",
                                        resolvedRole,
                                        "С-01");
                                }
                            }
                        }
                    }

                    // Uses the block's physical along-line ends at this course's bottom and
                    // height.
                    bool hasHalfOpeningOverlap =
                        layoutController.HasPartialOpeningOverlap(
                            line.Id,
                            physicalStart,
                            physicalEnd,
                            courseBottomZ,
                            currentHeight);

                    if (hasHalfOpeningOverlap)
                    {
                        warehouseNoteStr = string.IsNullOrEmpty(warehouseNoteStr)
                            ? "половина проёма"
                            : $"{warehouseNoteStr} + половина проёма";
                    }

                    // With layout over wide openings allowed, a block overlapping an over-wide
                    // opening by more than 1 mm at both ends is noted once. The opening's top must
                    // sit at the course bottom or inside the course. cutBottom and cutTop are
                    // along-line positions.
                    if (ProjectConstants.AllowLayoutOverWideOpenings && line.Openings != null)
                    {
                        var cutBottom = Math.Min(physicalStart, physicalEnd);
                        var cutTop = Math.Max(physicalStart, physicalEnd);
                        var nodeBottom = courseBottomZ;
                        var nodeTop = courseBottomZ + currentHeight;

                        foreach (var op in line.Openings)
                        {
                            if (op.Width > clampedPlainLength + 0.1)
                            {
                                double opTop = op.Elevation + op.Height;
                                
                                // Check if opening vertical span is aligned with this course
                                bool opAtBottom = Math.Abs(opTop - nodeBottom) < 1.0;
                                bool opInside = opTop > nodeBottom + 1.0 && opTop < nodeTop - 1.0;
                                
                                if (opAtBottom || opInside)
                                {
                                    double qStart = op.DistanceFromStart;
                                    double qEnd = op.DistanceFromStart + op.Width;
                                    
                                    // Check horizontal overlap
                                    if (cutTop > qStart + 1.0 && cutBottom < qEnd - 1.0)
                                    {
                                        if (string.IsNullOrEmpty(warehouseNoteStr))
                                        {
                                            warehouseNoteStr = "Перекрывающая суперблок перемычка";
                                        }
                                        else if (!warehouseNoteStr.Contains(
                                                     "Перекрывающая суперблок перемычка",
                                                     StringComparison.OrdinalIgnoreCase))
                                        {
                                            warehouseNoteStr = warehouseNoteStr + "; Перекрывающая суперблок перемычка";
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // Block reference point: on the line axis, shifted by the wall alignment
                    // offset along the normal, then half the thickness across the face.
                    Point basePointS = new Point(startNode.X + dX * physicalStart, startNode.Y + dY * physicalStart);
                    Point plinthCenterS = new Point(basePointS.X + nX * wallDir, basePointS.Y + nY * wallDir);
                    Point blockCenterS = new Point(
                        plinthCenterS.X + faceDirX * (line.Thickness / 2.0),
                        plinthCenterS.Y + faceDirY * (line.Thickness / 2.0));

                    // The factory length is the warehouse piece length, the slot length for a
                    // loaned piece, or the catalog length otherwise.
                    double actualFinalLen = takenItem != null
                        ? takenItem.Length
                        : warehouseItemId.HasValue ? part : catalogLength;

                    var entity = new BlockModel
                    {
                        CatalogItemId = takenItem?.OriginUiItem?.CatalogItemId
                                     ?? generatedCatalogItem?.Id,
                        CustomMarkPrefix = takenItem?.OriginUiItem?.MarkPrefix
                                           ?? generatedCatalogItem?.MarkPrefix,
                        ParentLineId = line.Id,
                        CourseIndex = courseIndex,
                        BlockSystem = WallBlockSystem.Ralmebex,
                        Length = part,
                        Width = line.Thickness,
                        Height = currentHeight,
                        FactoryLength = actualFinalLen,
                        Role = resolvedRole,
                        Shape = BlockShapeType.Regular,
                        Position = new Point3D(blockCenterS.X, blockCenterS.Y, cBottomZ),
                        RotationZ = mainAngle,
                        Note = warehouseNoteStr,
                        HasOpeningCutout = hasHalfOpeningOverlap,
                        IsTenonCutOff = false,
                        // Takes the edge topology from the physical catalog item if found, otherwise default plain
                        LeftEdge = generatedCatalogItem?.LeftEdge ?? EdgeTopology.FlatCut,
                        RightEdge = generatedCatalogItem?.RightEdge ?? EdgeTopology.FlatCut,
                        WarehouseItemId = warehouseItemId,
                        IsOffcut = warehouseItemId.HasValue
                    };

                    // Uses the virtual slot bounds, which are compared to the node-safe bounds
                    // regardless of walking direction.
                    AssignAngledNodeCutShortFaceOnBlock(
                        entity,
                        line.Id,
                        courseIndex,
                        slotStart,
                        slotEnd,
                        spanNodeStart,
                        spanNodeEnd,
                        isDirectionStart,
                        layoutController);

                    results.Add(entity);
                    layoutController.RegisterBlock(entity);
                }
            }
        }

        return results;
    }

    /// <summary>
    /// A seam from the course below, with the minimum distance a new seam must keep from it.
    /// </summary>
    private readonly record struct RowBlockSeamAnchor(double Position, double RequiredOverlap);

    /// <summary>
    /// Returns part lengths for one span that add up to its rounded length. Node-side slots and
    /// bevel minimums shape the candidates, and the choice is made by comparing new seams with the
    /// anchors.
    /// </summary>
    private static List<double> GetOptimalCut(
        double spanStart,
        double spanEnd,
        int courseIndex,
        bool parity,
        bool startTouchesNode,
        bool endTouchesNode,
        bool isStartButt,
        bool isEndButt,
        bool hasStartBevel,
        bool hasEndBevel,
        double startBevelInsetMm,
        double endBevelInsetMm,
        double plainBlockLength,
        double minCutLength,
        double trapezoidRowMaxSlotMm,
        List<RowBlockSeamAnchor> rowSeamAnchors)
    {
        double totalRequired = Math.Round(spanEnd - spanStart);
        double nominal = plainBlockLength;
        // A span no longer than one plain block (plus 0.1 mm) becomes a single part.
        if (totalRequired <= nominal + 0.1)
        {
            return new List<double> { totalRequired };
        }

        double gridStep = Math.Max(5.0, Math.Round(ProjectConstants.GridStep));
        double halfNominal = Math.Round(nominal / 2.0);
        // Odd courses are shifted, unless parity flips the assignment so that even courses are.
        bool isShiftedCourse = (courseIndex + (parity ? 1 : 0)) % 2 != 0;
        bool startIsAnchored = isStartButt || hasStartBevel;
        bool endIsAnchored = isEndButt || hasEndBevel;

        // The minimum first part at a beveled start: inset + 80 rounded up to the grid, at least
        // minCut and at most one block. Example: a 65 mm inset with grid 10 and minCut 100 gives
        // 150.
        double minFirst = startTouchesNode && hasStartBevel
            ? Math.Min(nominal, Math.Max(minCutLength, Math.Ceiling((startBevelInsetMm + MinimumPartAfterBevelMm) / gridStep) * gridStep))
            : minCutLength;
        double minLast = endTouchesNode && hasEndBevel
            ? Math.Min(nominal, Math.Max(minCutLength, Math.Ceiling((endBevelInsetMm + MinimumPartAfterBevelMm) / gridStep) * gridStep))
            : minCutLength;

        double firstSlot = nominal;
        // Only on shifted courses does an anchored end get a shorter slot: half a block, or more
        // if the bevel minimum needs it. Example: nominal 600 gives 300.
        if (startIsAnchored && isShiftedCourse)
        {
            firstSlot = Math.Clamp(Math.Max(halfNominal, minFirst), minFirst, nominal);
        }

        double lastSlot = nominal;
        if (endIsAnchored && isShiftedCourse)
        {
            lastSlot = Math.Clamp(Math.Max(halfNominal, minLast), minLast, nominal);
        }

        // The first slot is used if it fills the span exactly or leaves room for another part. The
        // last slot is then judged against what remains after the first.
        bool useFirstSlot = startTouchesNode &&
                            (Math.Abs(totalRequired - firstSlot) <= 0.5 ||
                             totalRequired >= firstSlot + Math.Max(minCutLength, minLast) - 0.1);
        double rest = useFirstSlot ? Math.Round(totalRequired - firstSlot) : totalRequired;
        bool useLastSlot = endTouchesNode &&
                           (Math.Abs(rest - lastSlot) <= 0.5 ||
                            rest >= lastSlot + minCutLength - 0.1);

        // When exactly one end is anchored, this orders mirrored variants first for a start-only
        // anchor and penalises a short part right inside the anchored end.
        bool onlyStartAnchored = startIsAnchored && !endIsAnchored;
        bool onlyEndAnchored = endIsAnchored && !startIsAnchored;
        var patterns = new List<List<double>>();

        // Fills the length between the fixed edge slots with each BuildCutPatterns candidate. It
        // keeps only combinations whose outer parts meet minFirst and minLast. When the slots
        // already fill the span, the slots alone form a pattern.
        void AddPatterns(bool withFirst, double first, bool withLast, double last)
        {
            double from = withFirst ? spanStart + first : spanStart;
            double length = Math.Round((withLast ? spanEnd - last : spanEnd) - from);
            if (length <= 0.5)
            {
                if (Math.Abs(length) <= 0.5)
                {
                    var edgeOnly = new List<double>();
                    if (withFirst)
                    {
                        edgeOnly.Add(first);
                    }

                    if (withLast)
                    {
                        edgeOnly.Add(last);
                    }

                    if (edgeOnly.Count > 0)
                    {
                        patterns.Add(edgeOnly);
                    }
                }

                return;
            }

            foreach (var middle in BuildCutPatterns(length, nominal, minCutLength, onlyStartAnchored))
            {
                var pattern = new List<double>();
                if (withFirst)
                {
                    pattern.Add(first);
                }

                pattern.AddRange(middle);
                if (withLast)
                {
                    pattern.Add(last);
                }

                if (pattern[0] >= minFirst - 0.5 && pattern[pattern.Count - 1] >= minLast - 0.5)
                {
                    patterns.Add(pattern);
                }
            }
        }

        AddPatterns(useFirstSlot, firstSlot, useLastSlot, lastSlot);
        // Unconstrained layouts are added as well, so a slot layout that crosses many seams can
        // lose to a free one.
        if (useFirstSlot || useLastSlot)
        {
            AddPatterns(false, 0.0, false, 0.0);
        }

        if (patterns.Count == 0)
        {
            // The fallback ignores the minFirst and minLast filters.
            return BuildCutPatterns(totalRequired, nominal, minCutLength, false).FirstOrDefault()
                   ?? new List<double> { totalRequired };
        }

        // Candidates are compared in order: fewer seam crossings, then fewer missed slots, then a
        // lower end-layout penalty, then fewer short parts, then a nearest seam more than 2 mm
        // farther from the anchors. Ties keep the earlier candidate, so pattern order decides
        // equal cases.
        int bestScore = int.MaxValue;
        int bestSlotMismatches = int.MaxValue;
        int bestTrapezoidLayoutScore = int.MaxValue;
        int bestRowBlockCount = int.MaxValue;
        double bestCenterDistanceMm = -1.0;
        List<double> selected = patterns[0];

        foreach (var pat in patterns)
        {
            int mismatches = GetRowBlockCrossingCount(spanStart, pat, rowSeamAnchors);

            int slotMismatches = 0;
            if (useFirstSlot && Math.Abs(pat[0] - firstSlot) > 1.0)
            {
                slotMismatches++;
            }

            if (useLastSlot && Math.Abs(pat[pat.Count - 1] - lastSlot) > 1.0)
            {
                slotMismatches++;
            }

            int trapezoidLayoutScore = 0;
            if (pat.Count >= 3)
            {
                if (onlyEndAnchored && pat[pat.Count - 2] < nominal - 0.5)
                {
                    trapezoidLayoutScore += 10;
                }

                if (onlyStartAnchored && pat[1] < nominal - 0.5)
                {
                    trapezoidLayoutScore += 10;
                }
            }

            int rowBlockCount = pat.Count(p => p < nominal - 0.5);
            double anchorFitMm = GetNearestRowBlockSeamDistanceMm(spanStart, pat, rowSeamAnchors);
            // No anchors or a single part yields MaxValue. This is mapped to 0 so such patterns
            // never win the last tie-break.
            if (anchorFitMm > 1_000_000_000.0)
            {
                anchorFitMm = 0.0;
            }

            bool takeThis = false;
            if (mismatches < bestScore)
            {
                takeThis = true;
            }
            else if (mismatches == bestScore)
            {
                if (slotMismatches < bestSlotMismatches)
                {
                    takeThis = true;
                }
                else if (slotMismatches == bestSlotMismatches)
                {
                    if (trapezoidLayoutScore < bestTrapezoidLayoutScore)
                    {
                        takeThis = true;
                    }
                    else if (trapezoidLayoutScore == bestTrapezoidLayoutScore)
                    {
                        if (rowBlockCount < bestRowBlockCount)
                        {
                            takeThis = true;
                        }
                        else if (rowBlockCount == bestRowBlockCount &&
                                 anchorFitMm > bestCenterDistanceMm + 2.0)
                        {
                            takeThis = true;
                        }
                    }
                }
            }

            if (takeThis)
            {
                bestScore = mismatches;
                bestSlotMismatches = slotMismatches;
                bestTrapezoidLayoutScore = trapezoidLayoutScore;
                bestRowBlockCount = rowBlockCount;
                bestCenterDistanceMm = anchorFitMm;
                selected = pat;
            }
        }

        return selected;
    }

    /// <summary>
    /// Lists candidate part sequences that sum to totalRequired. Example (nominal 600, minCut 100):
    /// 1750 gives a 550 remainder, so [550, 600, 600] and [600, 600, 550] come first, then [600,
    /// 550, 600] twice. The grid loop then adds pairs such as [590, 600, 560] and [560, 600, 590].
    /// Duplicates are not removed.
    /// </summary>
    private static List<List<double>> BuildCutPatterns(
        double totalRequired,
        double nominal,
        double minCutLength,
        bool parity)
    {
        var patterns = new List<List<double>>();

        if (totalRequired <= nominal + 0.1)
        {
            patterns.Add(new List<double> { totalRequired });
            return patterns;
        }

        int fullCount = (int)(totalRequired / nominal);
        double remainder = Math.Round(totalRequired - fullCount * nominal);

        if (remainder < 0.5)
        {
            patterns.Add(Enumerable.Repeat(nominal, fullCount).ToList());
        }
        else
        {
            // Base variant: trapezoid at node side(s). Optional: mirror variant: same total, halves swapped.
            var splitFirst = GetMinimumTrapezoids(remainder, nominal, minCutLength, fullCount, out int trapCountFirst);
            var baseVariant = new List<double>(splitFirst);
            baseVariant.AddRange(Enumerable.Repeat(nominal, trapCountFirst));

            var mirrorVariant = Enumerable.Repeat(nominal, trapCountFirst).ToList();
            mirrorVariant.AddRange(splitFirst);

            // The parity flag only decides which of the two orders comes first, which matters
            // because the scorer keeps the earlier pattern on ties.
            if (parity)
            {
                patterns.Add(mirrorVariant);
                patterns.Add(baseVariant);
            }
            else
            {
                patterns.Add(baseVariant);
                patterns.Add(mirrorVariant);
            }

            if (trapCountFirst >= 2)
            {
                var one = new List<double> { nominal };
                one.AddRange(splitFirst);
                one.AddRange(Enumerable.Repeat(nominal, trapCountFirst - 1));
                patterns.Add(one);
                var otherMirror = Enumerable.Repeat(nominal, trapCountFirst - 1).ToList();
                otherMirror.AddRange(splitFirst);
                otherMirror.Add(nominal);
                patterns.Add(otherMirror);
            }
        }

        double gridStep = Math.Max(5.0, Math.Round(ProjectConstants.GridStep));

        // Tries every grid-step length for one end part, from just under a block down to minCut.
        // Each leftover is split into full blocks plus a remainder, and both end orders are added.
        // That gives about 2·(nominal − minCut)/grid extra candidates.
        for (double minTrap = nominal - gridStep; minTrap >= minCutLength - 0.1; minTrap -= gridStep)
        {
            double trapTotal = Math.Round(totalRequired - minTrap);
            if (trapTotal < minCutLength - 0.1) continue;

            int normalCount = (int)(trapTotal / nominal);
            double normalRemainder = Math.Round(trapTotal - normalCount * nominal);

            List<double> splitParts;
            int trapCount;
            if (normalRemainder < 0.5)
            {
                splitParts = new List<double>();
                trapCount = normalCount;
            }
            else
            {
                splitParts = GetMinimumTrapezoids(normalRemainder, nominal, minCutLength, normalCount, out trapCount);
            }

            var baseVariant = new List<double> { minTrap };
            baseVariant.AddRange(Enumerable.Repeat(nominal, trapCount));
            baseVariant.AddRange(splitParts);
            patterns.Add(baseVariant);

            var option2Mirror = new List<double>(splitParts);
            option2Mirror.AddRange(Enumerable.Repeat(nominal, trapCount));
            option2Mirror.Add(minTrap);
            patterns.Add(option2Mirror);
        }

        return patterns;
    }
    
    /// <summary>
    /// A remainder shorter than minCut cannot stand alone, so one full block is merged with it and
    /// split roughly in half on the grid. Example: 1850 over 600 leaves 50; 650 splits into 320 and
    /// 330, since Math.Round takes 32.5 to the even 32. trapCount is the number of full blocks
    /// still needed.
    /// </summary>
    private static List<double> GetMinimumTrapezoids(
        double remainder,
        double nominal,
        double minCutLength,
        int fullCount,
        out int trapCount)
    {
        if (remainder < minCutLength - 0.1 && fullCount >= 1)
        {
            // Если остаток меньше минимального реза, последний полный блок вместе с остатком
            // распиливается на две примерно равные части.
            double combined = nominal + remainder;
            double gridStep = Math.Max(5.0, Math.Round(ProjectConstants.GridStep));

            // Делим пополам и округляем по шагу сетки.
            double first = Math.Round(combined / 2.0 / gridStep) * gridStep;
            double second = Math.Round(combined - first);

            trapCount = fullCount - 1;
            return new List<double> { first, second };
        }

        trapCount = fullCount;
        return new List<double> { remainder };
    }

    /// <summary>
    /// Counts internal seams (between consecutive parts, not the span ends) that lie closer than
    /// RequiredOverlap − 0.5 to any anchor. Example: an anchor at 1200 needing 300 and a seam at
    /// 1000 count as one crossing.
    /// </summary>
    private static int GetRowBlockCrossingCount(
        double start,
        List<double> parts,
        List<RowBlockSeamAnchor> rowSeamAnchors)
    {
        if (rowSeamAnchors.Count == 0 || parts.Count <= 1)
        {
            return 0;
        }

        int crossings = 0;
        double pos = start;
        for (int i = 0; i < parts.Count - 1; i++)
        {
            pos += parts[i];
            if (rowSeamAnchors.Any(seam =>
                    Math.Abs(pos - seam.Position) < seam.RequiredOverlap - 0.5))
            {
                crossings++;
            }
        }

        return crossings;
    }

    /// <summary>
    /// Smallest distance from any internal seam to any anchor, or MaxValue when there are no
    /// anchors or no internal seams.
    /// </summary>
    private static double GetNearestRowBlockSeamDistanceMm(
        double start,
        List<double> parts,
        List<RowBlockSeamAnchor> rowSeamAnchors)
    {
        if (rowSeamAnchors.Count == 0 || parts.Count <= 1)
        {
            return double.MaxValue;
        }

        double best = double.MaxValue;
        double pos = start;
        for (int i = 0; i < parts.Count - 1; i++)
        {
            pos += parts[i];
            foreach (var seam in rowSeamAnchors)
            {
                double d = Math.Abs(pos - seam.Position);
                if (d < best)
                {
                    best = d;
                }
            }
        }

        return best;
    }
}
