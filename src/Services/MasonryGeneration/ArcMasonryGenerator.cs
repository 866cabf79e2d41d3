/*
 * Lays out the blocks of one masonry course along a curved wall. Each block is a straight piece
 * set along a chord of the arc, with its ends cut along radial lines or along a corner node's
 * angled cut, so its two long faces differ in length. GenerateLintelsForArcStep places U-shaped
 * belt pieces over openings, or marks too-wide openings, and records these as occupied spans on
 * the CourseLayoutController; GenerateBlocksForArcStep asks the same controller for free spans and
 * fills each one through PartitionArcSpan. Both paths pick a unit length with
 * SelectOptimalArcBlockLength and turn outer-face lengths into axis-arc lengths with
 * ComputeAxisSpanForOuterChord. Both build pieces with CreateArcBlock, which measures chord
 * geometry via TryGetArcChordOuterMargins, draws material from the warehouse and registers nothing
 * itself; the callers register each block with the controller, whose seams GetUpperSeamConstraints
 * reads for the next course.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using DaltaZo.Constants;
using DaltaZo.Helpers;
using DaltaZo.Models;

namespace DaltaZo.Services.MasonryGeneration;

/// <summary>
/// Holds no state of its own: course-to-course data lives in the passed controller and warehouse
/// and in the shared BlockCatalogService instance.
/// </summary>
public static class ArcMasonryGenerator
{
    /// <summary>
    /// Shortest length, in mm, that the shorter long face of a bevelled end piece must reach; it is
    /// also the floor for the smallest piece PartitionArcSpan may produce.
    /// </summary>
    private const double MinimumOuterSideChordMm = 65.0;
    /// <summary>
    /// How close, in mm, a span or piece end must be to the node-trimmed line edge for the corner
    /// node's angled cut to shape that end.
    /// </summary>
    private const double NodeMatchToleranceMm = 2.5;
    /// <summary>
    /// Largest sagitta, in mm, between a straight block of a candidate length and the axis arc that
    /// SelectOptimalArcBlockLength accepts for non-RALMEBEX systems.
    /// </summary>
    private const double TargetOuterGapMm = 22.0;
    private const double MinimumAcceptableGapMm = 25.0;


    /// <summary>
    /// Local-RALMEBEX arc production rule: the catalog length is used on ordinary arcs; short radii are limited to 450 mm.
    /// Other systems pick the longest standard length that keeps the arc angle and outer gap within limits.
    /// </summary>
    public static double SelectOptimalArcBlockLength(
        WallBlockSystem system,
        double axisRadiusMm,
        double wallThicknessMm,
        double catalogMaxLengthMm)
    {
        if (system == WallBlockSystem.Ralmebex)
        {
            // Local RALMEBEX ignores the angle and gap checks. Only axis radii under 750 mm are limited
            // to 450 mm.
            return axisRadiusMm < 750.0 ? Math.Min(catalogMaxLengthMm, 450.0) : catalogMaxLengthMm;
        }

        // The shortest useful block is 400 mm or the wall thickness, whichever is larger; a
        // catalog length at most 1 mm above that leaves nothing to choose, so it is returned
        // unchanged.
        var minLength = Math.Max(400.0, wallThicknessMm);
        if (catalogMaxLengthMm <= minLength + 1.0)
        {
            return catalogMaxLengthMm;
        }

        // Must stay ascending: each passing candidate overwrites selectedLength, so the last pass
        // is the longest. Angle and gap both grow with length, so the passing candidates form a
        // prefix of this list.
        double[] standardLengths = [400.0, 600.0, 800.0, 1000.0, 1200.0, 1600.0, 2000.0, 2400.0];
        // Radii below 300 mm are treated as 300 mm, which bounds the angle a candidate can
        // subtend.
        var minAllowedRadius = Math.Max(300.0, axisRadiusMm);
        const double maxAngleRad = Math.PI * 25.0 / 180.0;

        // Returned when no standard length passes both checks.
        var selectedLength = Math.Min(catalogMaxLengthMm, minLength);
        foreach (var candidate in standardLengths)
        {
            // Candidates shorter than the minimum or longer than the catalog length, each with 1
            // mm slack, are never chosen.
            if (candidate < minLength - 1.0 || candidate > catalogMaxLengthMm + 1.0)
            {
                continue;
            }

            // Subtended angle in radians and the chord's sagitta. At radius 3000, 600 mm gives 0.2
            // rad and a gap of about 15 mm and passes; 800 mm gives about 0.267 rad and a gap of
            // about 26.6 mm and fails the 22 mm limit, so 600 is returned when the catalog allows
            // it.
            var angle = candidate / minAllowedRadius;
            var sideGap = minAllowedRadius * (1.0 - Math.Cos(angle / 2.0));
            if (angle <= maxAngleRad && sideGap <= TargetOuterGapMm)
            {
                selectedLength = candidate;
            }
        }

        return selectedLength;
    }

    /// <summary>
    /// Works only when the catalog resolves the U-shaped belt role to itself and the wall is at
    /// least 250 mm thick. For each opening whose top is level with or inside this course, it
    /// splits a bridge over the opening into lintel pieces and registers them. Without support, it
    /// only reserves wide openings. Returns an empty list when the line has no arc metrics or no
    /// openings.
    /// </summary>
    public static List<BlockModel> GenerateLintelsForArcStep(
        ContourStep step,
        int courseIndex,
        CourseLayoutController layoutController,
        Rendering3D.ProjectWarehouse? warehouse = null)
    {
        var lintelBlocks = new List<BlockModel>();
        var line = step.Line;
        if (!line.TryGetArcMetrics(out var arc) || line.Openings == null || line.Openings.Count == 0)
        {
            return lintelBlocks;
        }

        var wallSystem = line.GetCourseBlockSystem(courseIndex);
        var cHeight = GetActualCourseHeight(line, courseIndex, wallSystem);
        var bottomZ = line.GetCourseLocalBottomZ(courseIndex);
        // The lintel fills exactly this course: bottom at the course bottom, top one course height
        // above.
        var lintelBottom = bottomZ;
        var lintelTop = lintelBottom + cHeight;

        var arcTotalLength = arc.ArcLength;
        // Radius the chord geometry is measured on: the axis radius shifted by the wall's
        // alignment offset.
        var offsetRadius = arc.GetOffsetRadius(layoutController.GetWallAlignmentOffset(line));
        // Node offsets trim both ends so pieces stay clear of corner nodes; spanStart and spanEnd
        // are axis positions in mm from the arc start.
        var (startCut, endCut) = layoutController.GetNodeOffsets(line.Id, courseIndex);
        var spanStart = startCut;
        var spanEnd = arcTotalLength - endCut;
        // Each bridge reaches this far past both sides of the opening so the lintel bears on
        // masonry.
        var lintelBevelChord = ProjectConstants.LintelSupportOverlap;

        var catalogService = BlockCatalogService.Instance;
        // Support needs the catalog to keep the belt role for this system, thickness and course
        // height, and a wall at least 250 mm thick.
        var allows600x300Support = catalogService.ResolveAvailableRole(
                wallSystem,
                line.Thickness,
                BlockRole.UShapeBelt,
                BlockShapeType.Regular,
                cHeight) == BlockRole.UShapeBelt
            && line.Thickness >= 250.0;
        // With support: at least 2400 mm or the whole arc less both bearings. Without: the
        // RALMEBEX block length less both bearings, floored at zero. Only the second is ever
        // compared, since the wide-opening test below requires no support.
        var bridgeCatalogLength = allows600x300Support
            ? Math.Max(2400.0, arcTotalLength - 2.0 * lintelBevelChord)
            : Math.Max(0.0, ProjectConstants.RalmebexBlockLength - 2.0 * lintelBevelChord);

        foreach (var op in line.Openings)
        {
            var opTop = op.Elevation + op.Height;
            // Three relations, each with 1 mm tolerance: the opening top is level with the course
            // bottom, the top lies strictly inside the course, or the course bottom is at or above
            // the top, which also holds for every higher course.
            var openingIsAtCourseBottom = Math.Abs(opTop - lintelBottom) < 1.0;
            var openingCutsCourse = opTop > lintelBottom + 1.0 && opTop < lintelTop - 1.0;
            var openingTouchesCourse = lintelBottom >= opTop - 1.0;

            // Without support, an opening wider than the bridge limit is not bridged unless the
            // project allows layout over wide openings. In any course at or above its top, its
            // footprint, clipped to the trimmed span, is marked occupied and no lintel is made.
            if (!allows600x300Support && op.Width > bridgeCatalogLength + 0.1 && !ProjectConstants.AllowLayoutOverWideOpenings
                && (openingIsAtCourseBottom || openingCutsCourse || openingTouchesCourse))
            {
                var excludeStart = Math.Max(spanStart, op.DistanceFromStart);
                var excludeEnd = Math.Min(spanEnd, op.DistanceFromStart + op.Width);
                // Ranges of 1 mm or less are not registered.
                if (excludeEnd > excludeStart + 1.0)
                {
                    layoutController.RegisterOccupiedSpan(line.Id, courseIndex, excludeStart, excludeEnd);
                }
                continue;
            }

            // With support, a bridge goes only into the course level with the opening top or cut
            // by it; higher courses do nothing here.
            if (allows600x300Support && (openingIsAtCourseBottom || openingCutsCourse))
            {
                // Bridge is the opening plus one bearing b on each side, clipped to the trimmed
                // span: an opening from 1000 to 1900 mm gives 1000 − b to 1900 + b.
                var bridgeStart = Math.Max(spanStart, op.DistanceFromStart - lintelBevelChord);
                var bridgeEnd = Math.Min(spanEnd, op.DistanceFromStart + op.Width + lintelBevelChord);
                var bridgeSpanLength = bridgeEnd - bridgeStart;

                // A bridge of 20 mm or less after clipping gets no pieces and no occupied-span
                // registration.
                if (bridgeSpanLength > 20.0)
                {
                    var lintelCatalogItem = catalogService.ResolveCatalogItemForGenerator(
                        wallSystem, line.Thickness, BlockRole.UShapeBelt, BlockShapeType.Regular, false, cHeight);
                    // Without a catalog item, the system's default block length serves as stock.
                    var stockLength = lintelCatalogItem?.Length
                        ?? (wallSystem == WallBlockSystem.Ralmebex ? ProjectConstants.RalmebexBlockLength : ProjectConstants.RegularBlockLength);
                    var unitLength = SelectOptimalArcBlockLength(
                        wallSystem,
                        arc.Radius,
                        line.Thickness,
                        stockLength);
                    var minCutLength = lintelCatalogItem?.MinCutLength ?? ProjectConstants.MinCutLength;

                    // Boundaries are spaced over the bridge clipped to the arc; if that leaves 5
                    // mm or less, the raw bridge is used. The first and last pieces still take the
                    // raw bridge ends.
                    var effectiveStart = Math.Max(0.0, bridgeStart);
                    var effectiveEnd = Math.Min(arcTotalLength, bridgeEnd);
                    if (effectiveEnd - effectiveStart <= 5.0)
                    {
                        effectiveStart = bridgeStart;
                        effectiveEnd = bridgeEnd;
                    }

                    // A bridge end within 2.5 mm of the trimmed edge sits at a corner node. If the
                    // controller has an angled cut there that needs a row-block bevel, that cut
                    // shapes the end; otherwise the end is radial.
                    var startAngledCut = Math.Abs(bridgeStart - spanStart) <= NodeMatchToleranceMm
                        && layoutController.TryGetAngledNodeCut(line.Id, courseIndex, true, out var startInfo)
                        && startInfo.NeedsRowBlockBevel
                            ? startInfo
                            : null;
                    var endAngledCut = Math.Abs(bridgeEnd - spanEnd) <= NodeMatchToleranceMm
                        && layoutController.TryGetAngledNodeCut(line.Id, courseIndex, false, out var endInfo)
                        && endInfo.NeedsRowBlockBevel
                            ? endInfo
                            : null;

                    // Axis length whose outer face equals the unit length, less 1.5 % margin. The
                    // starting count divides the bridge by it, using at least 80 mm: a 1900 mm
                    // bridge with a 560 mm span starts at ceil(3.39) = 4 pieces.
                    var fixedOuterSpan = ComputeAxisSpanForOuterChord(
                        arc.Radius, offsetRadius, line.Thickness, unitLength) * 0.985;
                    var lintelCount = Math.Max(1, (int)Math.Ceiling((effectiveEnd - effectiveStart)
                        / Math.Max(80.0, fixedOuterSpan)));

                    // Adds pieces until every equal piece's outer extent across both faces fits
                    // the stock length less 0.5 mm. The count stops growing at 16, and a piece
                    // whose margins cannot be measured is not counted as too long.
                    while (lintelCount < 16)
                    {
                        var trialStep = (effectiveEnd - effectiveStart) / lintelCount;
                        var anyTooLong = false;
                        for (var q = 0; q < lintelCount; q++)
                        {
                            var qs = q == 0 ? bridgeStart : effectiveStart + q * trialStep;
                            var qe = q == lintelCount - 1 ? bridgeEnd : effectiveStart + (q + 1) * trialStep;
                            // Node cuts apply only to the first and last trial pieces, matching
                            // how the real pieces are built.
                            var qCat = q == 0 ? startAngledCut : null;
                            var qEnd = q == lintelCount - 1 ? endAngledCut : null;
                            if (TryGetArcChordOuterMargins(arc, offsetRadius, line.Thickness, qs, qe, qCat, qEnd,
                                    out var trialStartA, out var trialStartB, out var trialEndA, out var trialEndB,
                                    out _, out _, out _, out _, out _, out _)
                                && Math.Max(trialEndA, trialEndB) - Math.Min(trialStartA, trialStartB) > stockLength - 0.5)
                            {
                                anyTooLong = true;
                                break;
                            }
                        }
                        if (!anyTooLong)
                        {
                            break;
                        }
                        lintelCount++;
                    }

                    // Equal axis steps; only the outer pieces take the raw bridge ends, so
                    // neighbouring pieces share boundaries with no gap or overlap.
                    var lintelStep = (effectiveEnd - effectiveStart) / lintelCount;

                    for (var q = 0; q < lintelCount; q++)
                    {
                        var qStart = q == 0 ? bridgeStart : effectiveStart + q * lintelStep;
                        var qEnd = q == lintelCount - 1 ? bridgeEnd : effectiveStart + (q + 1) * lintelStep;

                        // Lintel pieces are passed as reinforced, which makes the warehouse step
                        // return at once without taking stock or adding notes.
                        var lintelBlock = CreateArcBlock(
                            line, arc, offsetRadius, wallSystem, BlockRole.UShapeBelt,
                            lintelCatalogItem, stockLength, minCutLength,
                            courseIndex, bottomZ, cHeight, qStart, qEnd,
                            spanStart, spanEnd, true, Properties.Resources.Format_Lintel, layoutController, warehouse);
                        if (lintelBlock is not null)
                        {
                            lintelBlocks.Add(lintelBlock);
                            layoutController.RegisterBlock(lintelBlock);
                        }
                    }

                    // Registered even when some pieces came back null, so the whole bridge range
                    // stays reserved for this course.
                    layoutController.RegisterOccupiedSpan(line.Id, courseIndex, bridgeStart, bridgeEnd);
                }
            }
        }

        return lintelBlocks;
    }

    /// <summary>
    /// Fills each free span of one course on an arc line with regular blocks, registers each with
    /// the controller and returns them. Returns an empty list when the line has no arc metrics.
    /// reverseParity swaps which courses count as odd, which swaps their preferred starting piece.
    /// </summary>
    public static List<BlockModel> GenerateBlocksForArcStep(
        ContourStep step,
        int courseIndex,
        CourseLayoutController layoutController,
        Rendering3D.ProjectWarehouse warehouse,
        bool reverseParity = false)
    {
        var blocks = new List<BlockModel>();
        var line = step.Line;
        if (!line.TryGetArcMetrics(out var arc))
        {
            return blocks;
        }

        var wallSystem = line.GetCourseBlockSystem(courseIndex);
        var isLocalRalmebexLevelingCourse = wallSystem == WallBlockSystem.Ralmebex
            && line.IsRalmebexHeightLevelingCourse(courseIndex);
        // Top course, with at least two courses, gets U-shaped belt blocks on MegaBlock or walls
        // 250 mm and thicker. RALMEBEX leveling courses never do. MegaBlock course 0 is socle. The
        // catalog may replace the role.
        var role = !isLocalRalmebexLevelingCourse
            && line.CourseCount >= 2
            && courseIndex >= line.CourseCount - 1
            && (wallSystem == WallBlockSystem.MegaBlock || line.Thickness >= 250.0)
                ? BlockRole.UShapeBelt
                : (courseIndex == 0 && wallSystem == WallBlockSystem.MegaBlock
                    ? BlockRole.Socle
                    : BlockRole.StructuralSee);

        var cHeight = GetActualCourseHeight(line, courseIndex, wallSystem);
        var bottomZ = line.GetCourseLocalBottomZ(courseIndex);

        var catalogService = BlockCatalogService.Instance;
        // The catalog may substitute another role; the item it resolves for that role then
        // supplies stock length and minimum cut, with system defaults when none is found.
        var actualRole = catalogService.ResolveAvailableRole(
            wallSystem, line.Thickness, role, BlockShapeType.Regular, cHeight);
        var selectedCatalogItem = catalogService.ResolveCatalogItemForGenerator(
            wallSystem, line.Thickness, actualRole, BlockShapeType.Regular, false, cHeight);
        var stockLength = selectedCatalogItem?.Length
            ?? (wallSystem == WallBlockSystem.Ralmebex ? ProjectConstants.RalmebexBlockLength : ProjectConstants.RegularBlockLength);
        var unitLength = SelectOptimalArcBlockLength(
            wallSystem,
            arc.Radius,
            line.Thickness,
            stockLength);
        var minCutLength = selectedCatalogItem?.MinCutLength ?? ProjectConstants.MinCutLength;

        var arcLength = arc.ArcLength;
        // Same shifted radius the lintel path uses for chord geometry.
        var offsetRadius = arc.GetOffsetRadius(layoutController.GetWallAlignmentOffset(line));

        // Subtract corner nodes
        var (nodeStartOffset, nodeEndOffset) = layoutController.GetNodeOffsets(line.Id, courseIndex);

        // Free spans are (start, end) axis positions in mm, read from the controller that also
        // holds the occupied spans and node offsets for this line and course.
        var freeSpans = layoutController.GetFreeSpansWithAngledEnds(
            line.Id,
            courseIndex,
            arcLength,
            bottomZ,
            cHeight,
            nodeStartOffset,
            nodeEndOffset);

        // Node-trimmed edges of the whole line, used to tell whether a span end meets a corner
        // node.
        var spanStart = nodeStartOffset;
        var spanEnd = arcLength - nodeEndOffset;

        // When the step enters the line from its far node, spans are visited from the far end
        // first. This changes only the order blocks are created and registered, not their
        // positions.
        var orderedSpans = step.From.Id == line.StartNodeId
            ? freeSpans.OrderBy(s => s.Item1).ToList()
            : freeSpans.OrderByDescending(s => s.Item1).ToList();

        // Axis lengths whose outer faces equal the unit length and the stock length, each less 1
        // %, and the shortest allowed cut, at least 140 mm.
        var fixedOuterSpan = ComputeAxisSpanForOuterChord(
            arc.Radius, offsetRadius, line.Thickness, unitLength) * 0.99;
        var stockOuterSpan = ComputeAxisSpanForOuterChord(
            arc.Radius, offsetRadius, line.Thickness, stockLength) * 0.99;
        var cutOuterSpan = ComputeAxisSpanForOuterChord(
            arc.Radius, offsetRadius, line.Thickness, Math.Max(140.0, minCutLength));
        // Overlap required against seams in the course below: the system's minimum, held between
        // 60 mm and 42 % of a unit span.
        var requiredOverlap = Math.Clamp(
            wallSystem == WallBlockSystem.Ralmebex
                ? ProjectConstants.RalmebexMinimumSeamOverlap
                : ProjectConstants.MinimumSeamOverlap,
            60.0,
            fixedOuterSpan * 0.42);
        // Seams of course courseIndex − 1 that this course's joints should keep away from.
        var upperSeamConstraints = GetUpperSeamConstraints(line.Id, courseIndex, arcLength, requiredOverlap, layoutController);

        foreach (var (spanStartRaw, spanEndRaw) in orderedSpans)
        {
            // Spans of 5 mm or less get no blocks.
            if (spanEndRaw - spanStartRaw <= 5)
            {
                continue;
            }

            // Partitioning works on positions clamped to the arc, while the outer block ends keep
            // the raw span ends.
            var spanAxisStart = Math.Max(0.0, spanStartRaw);
            var spanAxisEnd = Math.Min(arcLength, spanEndRaw);
            if (spanAxisEnd - spanAxisStart <= 5)
            {
                // Keep the original span instead of creating a zero-length arc block.
                spanAxisStart = spanStartRaw;
                spanAxisEnd = spanEndRaw;
            }

            // Does this span's start/end meet a corner node with an angled cut?
            var catAtStart = Math.Abs(spanStartRaw - spanStart) <= NodeMatchToleranceMm
                && layoutController.TryGetAngledNodeCut(line.Id, courseIndex, true, out var catInfo)
                && catInfo.NeedsRowBlockBevel
                    ? catInfo
                    : null;
            var catAtEnd = Math.Abs(spanEndRaw - spanEnd) <= NodeMatchToleranceMm
                && layoutController.TryGetAngledNodeCut(line.Id, courseIndex, false, out var endCatInfo)
                && endCatInfo.NeedsRowBlockBevel
                    ? endCatInfo
                    : null;

            // One block suffices when the outer extent over both faces stays within the stock
            // length and within 15 mm over the unit length, less 0.5 mm, and the shorter face is
            // at least 40 mm. If margins cannot be measured, it does not fit.
            var fitsInSingleBlock = false;
            if (TryGetArcChordOuterMargins(arc, offsetRadius, line.Thickness, spanStartRaw, spanEndRaw,
                    catAtStart, catAtEnd,
                    out var outerStartA, out var outerStartB, out var outerEndA, out var outerEndB,
                    out _, out _, out _, out _, out _, out _))
            {
                var previewOuterSpan = Math.Max(outerEndA, outerEndB) - Math.Min(outerStartA, outerStartB);
                var minFaceLength = Math.Min(outerEndA - outerStartA, outerEndB - outerStartB);
                fitsInSingleBlock = previewOuterSpan <= Math.Min(stockLength, unitLength + 15.0) - 0.5 && minFaceLength >= 40.0;
            }

            // Without an angled cut, an end piece may be up to one unit span. With one,
            // ComputeAngledEndSpanRange narrows the range so the bevelled piece keeps a usable
            // short face and still fits stock.
            var startMinSpan = 0.0;
            var startMaxSpan = fixedOuterSpan;
            if (catAtStart is not null)
            {
                ComputeAngledEndSpanRange(arc, offsetRadius, line.Thickness,
                    true, spanStartRaw, spanAxisStart, spanAxisEnd - spanAxisStart,
                    catAtStart, fixedOuterSpan, stockOuterSpan, stockLength,
                    out startMinSpan, out startMaxSpan);
            }
            var endMinSpan = 0.0;
            var endMaxSpan = fixedOuterSpan;
            if (catAtEnd is not null)
            {
                ComputeAngledEndSpanRange(arc, offsetRadius, line.Thickness,
                    false, spanEndRaw, spanAxisEnd, spanAxisEnd - spanAxisStart,
                    catAtEnd, fixedOuterSpan, stockOuterSpan, stockLength,
                    out endMinSpan, out endMaxSpan);
            }

            // Returns axis lengths in mm that sum to the clamped span length.
            var blockLengths = PartitionArcSpan(
                spanAxisStart,
                spanAxisEnd,
                courseIndex,
                reverseParity,
                fitsInSingleBlock,
                fixedOuterSpan,
                cutOuterSpan,
                startMinSpan,
                startMaxSpan,
                endMinSpan,
                endMaxSpan,
                upperSeamConstraints);

            // Interior boundaries follow the running sum of piece lengths; the first block starts
            // at the raw span start and the last ends at the raw span end.
            var pos = spanAxisStart;
            for (var i = 0; i < blockLengths.Count; i++)
            {
                var spanBlockEnd = i == blockLengths.Count - 1 ? spanAxisEnd : pos + blockLengths[i];
                var blockStart = i == 0 ? spanStartRaw : pos;
                var blockEnd = i == blockLengths.Count - 1 ? spanEndRaw : spanBlockEnd;
                pos = spanBlockEnd;

                // Skip degenerate zero-length slivers caused by corner node overlapping span boundaries
                if (blockEnd - blockStart <= 2)
                {
                    continue;
                }

                // Leveling-course blocks carry a fixed label with the course height rounded to
                // whole mm.
                var courseNote = isLocalRalmebexLevelingCourse ? $"Кладка (депресс){cHeight:0}" : null;
                var blk = CreateArcBlock(
                    line, arc, offsetRadius, wallSystem, actualRole, selectedCatalogItem, stockLength, minCutLength,
                    courseIndex, bottomZ, cHeight, blockStart, blockEnd,
                    spanStart, spanEnd, false, courseNote, layoutController, warehouse);
                if (blk is not null)
                {
                    blocks.Add(blk);
                    layoutController.RegisterBlock(blk);
                }
            }
        }

        return blocks;
    }

    /// <summary>
    /// Two bisections give the axis-length range for an end piece at a corner node with an angled
    /// cut. The first finds the shortest piece, measured from the clamped edge, whose shorter face
    /// reaches 65 mm; the second finds the longest piece whose outer extent fits the stock length
    /// less 1 mm. Each search treats the tested quantity as growing with length.
    /// </summary>
    private static void ComputeAngledEndSpanRange(
        in ArcCircleMetrics arc,
        double wallCenterRadius,
        double wallThickness,
        bool isStartNode,
        double nodeEdgeMm,
        double innerEdgeMm,
        double spanLengthMm,
        AngledNodeCutInfo? cutInfo,
        double fixedOuterSpan,
        double stockOuterSpan,
        double stockLength,
        out double minAxisSpan,
        out double maxAxisSpan)
    {
        // Short-face search range: 15 mm up to the span length, capped at 120 % of the stock span
        // but at least 80 mm.
        var angularProtectionSpan = Math.Max(80.0, Math.Min(spanLengthMm, stockOuterSpan * 1.2));
        var lowerAxisSpan = 15.0;
        var upperAxisSpan = angularProtectionSpan;

        for (var i = 0; i < 16; i++)
        {
            var mid = 0.5 * (lowerAxisSpan + upperAxisSpan);
            // The test piece runs from the raw node edge to mid past innerEdgeMm, the clamped span
            // end on the same side.
            var testSpanStart = isStartNode ? nodeEdgeMm : innerEdgeMm - mid;
            var testSpanEnd = isStartNode ? innerEdgeMm + mid : nodeEdgeMm;
            if (TryGetArcChordOuterMargins(arc, wallCenterRadius, wallThickness, testSpanStart, testSpanEnd,
                    isStartNode ? cutInfo : null, isStartNode ? null : cutInfo,
                    out var testStartA, out var testStartB, out var testEndA, out var testEndB,
                    out _, out _, out _, out _, out _, out _)
                && Math.Min(testEndA - testStartA, testEndB - testStartB) >= MinimumOuterSideChordMm)
            {
                // Shorter face long enough: search shorter. A failed measurement counts as too
                // short.
                upperAxisSpan = mid;
            }
            else
            {
                lowerAxisSpan = mid;
            }
        }

        // The minimum is also capped at 90 % of the stock span. The second search runs from it up
        // to 125 % of the stock span, and at least 5 mm above it.
        minAxisSpan = Math.Min(upperAxisSpan, stockOuterSpan * 0.9);
        var lowerOuterSpan = minAxisSpan;
        var limitedUpperSpan = Math.Max(minAxisSpan + 5.0, stockOuterSpan * 1.25);

        for (var i = 0; i < 18; i++)
        {
            var mid = 0.5 * (lowerOuterSpan + limitedUpperSpan);
            var testSpanStart = isStartNode ? nodeEdgeMm : innerEdgeMm - mid;
            var testSpanEnd = isStartNode ? innerEdgeMm + mid : nodeEdgeMm;
            if (TryGetArcChordOuterMargins(arc, wallCenterRadius, wallThickness, testSpanStart, testSpanEnd,
                    isStartNode ? cutInfo : null, isStartNode ? null : cutInfo,
                    out var testStartA, out var testStartB, out var testEndA, out var testEndB,
                    out _, out _, out _, out _, out _, out _)
                && Math.Max(testEndA, testEndB) - Math.Min(testStartA, testStartB) <= stockLength - 1.0)
            {
                lowerOuterSpan = mid;
            }
            else
            {
                limitedUpperSpan = mid;
            }
        }

        // The maximum never exceeds the unit span and never falls below the minimum.
        maxAxisSpan = Math.Max(minAxisSpan, Math.Min(fixedOuterSpan, lowerOuterSpan));
    }

    /// <summary>
    /// Treats a piece between axis positions startMm and endMm as a straight block on the chord of
    /// the wall-centre circle, centred at the arc midpoint. It reports where each long face meets
    /// the start and end cut lines, as signed distances along the tangent from the chord centre.
    /// Returns false when the piece subtends under 1e-5 rad, or when neither face ends more than 5
    /// mm after it starts. The frame outputs let CreateArcBlock place the block.
    /// </summary>
    private static bool TryGetArcChordOuterMargins(
        in ArcCircleMetrics arc,
        double wallCenterRadius,
        double wallThickness,
        double startMm,
        double endMm,
        AngledNodeCutInfo? startCut,
        AngledNodeCutInfo? endCut,
        out double startFaceA,
        out double startFaceB,
        out double endFaceA,
        out double endFaceB,
        out Point chordCenter,
        out double tangentX,
        out double tangentY,
        out double normalX,
        out double normalY,
        out double halfAngle)
    {
        startFaceA = startFaceB = endFaceA = endFaceB = 0.0;
        tangentX = tangentY = normalX = normalY = halfAngle = 0.0;
        chordCenter = default;

        // Clamping keeps the chord on the arc; pieces under 5 mm after clamping use the raw
        // positions instead.
        var clampedStart = Math.Clamp(startMm, 0.0, arc.ArcLength);
        var clampedEnd = Math.Clamp(endMm, 0.0, arc.ArcLength);
        if (clampedEnd - clampedStart < 5)
        {
            clampedStart = startMm;
            clampedEnd = endMm;
        }

        // Axis length over radius gives the angle; SagittaSign sets the direction the arc turns
        // from its start angle.
        var startAngle = arc.StartAngleRad + arc.SagittaSign * (clampedStart / arc.Radius);
        var endAngle = arc.StartAngleRad + arc.SagittaSign * (clampedEnd / arc.Radius);
        var totalAngle = Math.Abs(endAngle - startAngle);
        if (totalAngle < 1E-5)
        {
            return false;
        }

        // Half angle capped at 0.35π rad, 63°, for very long pieces.
        halfAngle = Math.Min(totalAngle * 0.5, Math.PI * 0.35);
        var midAngle = 0.5 * (startAngle + endAngle);
        var signValue = arc.SagittaSign;
        var cosMid = Math.Cos(midAngle);
        var sinMid = Math.Sin(midAngle);
        // Tangent is perpendicular to the radius at the mid angle; normal is the radial direction
        // times SagittaSign, so face A, on the plus-normal side, is the face farther from the
        // centre when SagittaSign is positive.
        tangentX = -signValue * Math.Sin(midAngle);
        tangentY = signValue * Math.Cos(midAngle);
        normalX = tangentY;
        normalY = -tangentX;
        // Distance from the circle centre to the midpoint of a chord subtending twice the half
        // angle.
        var chordDistance = wallCenterRadius * Math.Cos(halfAngle);

        chordCenter = new Point(arc.Center.X + chordDistance * cosMid, arc.Center.Y + chordDistance * sinMid);
        // Cut lines use the unclamped positions, so a piece reaching past the arc end is still cut
        // on the radial at its own position.
        var angleStart = arc.StartAngleRad + arc.SagittaSign * (startMm / arc.Radius);
        var angleEnd = arc.StartAngleRad + arc.SagittaSign * (endMm / arc.Radius);

        // Without a node cut, the end is cut along the radial through that position. The 4000 mm
        // segment from the centre only supplies a point and a direction.
        var (startCutA, startCutB) = startCut != null ? (startCut.Cut.CutPointA, startCut.Cut.CutPointB) :
            (arc.Center, new Point(arc.Center.X + 4000.0 * Math.Cos(angleStart), arc.Center.Y + 4000.0 * Math.Sin(angleStart)));
        var (endCutA, endCutB) = endCut != null ? (endCut.Cut.CutPointA, endCut.Cut.CutPointB) :
            (arc.Center, new Point(arc.Center.X + 4000.0 * Math.Cos(angleEnd), arc.Center.Y + 4000.0 * Math.Sin(angleEnd)));

        (startFaceA, startFaceB) = CalculateChordWorldMeasurement(chordCenter, tangentX, tangentY, normalX, normalY,
            wallThickness, startCutA, startCutB, -(clampedEnd - clampedStart) * 0.5);

        (endFaceA, endFaceB) = CalculateChordWorldMeasurement(chordCenter, tangentX, tangentY, normalX, normalY,
            wallThickness, endCutA, endCutB, (clampedEnd - clampedStart) * 0.5);

        // One face ending more than 5 mm past its start is enough. A cut parallel to the chord
        // puts that face at minus or plus half the clamped length.
        return endFaceA > startFaceA + 5.0 || endFaceB > startFaceB + 5.0;
    }

    /// <summary>
    /// Turns a wanted outer-face length into the axis-arc length of a chord block with radial end
    /// cuts. A block subtending 2h has an outer face of 2·Rc·sin h + t·tan h, with Rc the
    /// wall-centre radius and t the thickness; bisection finds h, and the result is axisRadius·2h.
    /// Example: both radii 3000, t = 300, target 600 gives h ≈ 0.0953 and about 572 mm.
    /// </summary>
    public static double ComputeAxisSpanForOuterChord(
        double axisRadius,
        double wallCenterRadius,
        double wallThickness,
        double targetOuterChordMm)
    {
        // A non-positive-like target or radius returns the target, at least 50 mm, without
        // conversion.
        if (targetOuterChordMm <= 1.0 || axisRadius <= 1.0)
        {
            return Math.Max(50.0, targetOuterChordMm);
        }

        var lower = 0.0;
        // Half-angle range 0 to 5π/16, 56.25°; a target beyond it converges to the upper bound,
        // giving 5π/8 times the axis radius.
        var upper = Math.PI * 5.0 / 16.0;

        for (var i = 0; i < 28; i++)
        {
            var mid = 0.5 * (lower + upper);
            var outerChord = 2.0 * wallCenterRadius * Math.Sin(mid)
                + wallThickness * Math.Tan(mid);
            if (outerChord < targetOuterChordMm)
            {
                lower = mid;
            }
            else
            {
                upper = mid;
            }
        }

        // lower + upper is twice the half angle; the result is at least 30 mm.
        return Math.Max(30.0, axisRadius * (lower + upper));
    }

    // Positions along the chord where both wall faces meet the cut line
    private static (double, double) CalculateChordWorldMeasurement(
        Point origin,
        double tangentX,
        double tangentY,
        double normalX,
        double normalY,
        double wallThickness,
        Point cutStart,
        Point cutEnd,
        double defaultValue)
    {
        // Solves origin ± normal·t/2 + s·tangent lying on the cut line for s: s = cross(cutStart −
        // facePoint, dir) / cross(tangent, dir). The length of dir cancels, so only its
        // orientation matters.
        var dirX = cutEnd.X - cutStart.X;
        var dirY = cutEnd.Y - cutStart.Y;

        var denominator = tangentX * dirY - tangentY * dirX;
        // A cut parallel to the chord never meets the faces, so both faces take defaultValue.
        if (Math.Abs(denominator) < 0.0001)
        {
            return (defaultValue, defaultValue);
        }

        // Face points lie half the thickness each way along the normal; the first returned value
        // belongs to the plus-normal face, the second to the minus-normal face.
        var insideX = origin.X + normalX * (wallThickness * 0.5);
        var insideY = origin.Y + normalY * (wallThickness * 0.5);
        var outsideX = origin.X - normalX * (wallThickness * 0.5);
        var outsideY = origin.Y - normalY * (wallThickness * 0.5);

        var insidePoint = (x: (cutStart.X - insideX) * dirY - (cutStart.Y - insideY) * dirX,
                             y: (cutStart.X - outsideX) * dirY - (cutStart.Y - outsideY) * dirX);

        return (insidePoint.x / denominator, insidePoint.y / denominator);
    }

    /// <summary>
    /// A seam position in the course below and the least distance a seam of this course must keep
    /// from it.
    /// </summary>
    private readonly record struct UpperSeamConstraint(double AxisPosMm, double RequiredOverlapMm);

    /// <summary>
    /// Collects the seams of course courseIndex − 1, all with the same required overlap. Seams
    /// within 3 mm of that course's node-trimmed edges, or beyond them, are dropped.
    /// </summary>
    private static List<UpperSeamConstraint> GetUpperSeamConstraints(
        Guid lineId,
        int courseIndex,
        double arcLength,
        double requiredOverlapMm,
        CourseLayoutController layoutController)
    {
        var constraints = new List<UpperSeamConstraint>();
        // Course 0, or a negative index, has no course below.
        if (courseIndex <= 0)
        {
            return constraints;
        }

        var seams = layoutController.GetCourseSeams(lineId, courseIndex - 1);
        var (nodeStartOffset, nodeEndOffset) = layoutController.GetNodeOffsets(lineId, courseIndex - 1);
        // Example: arc 5000 with node offsets 200 and 300 keeps seams strictly between 203 and
        // 4697.
        var protectedStart = Math.Max(0.0, nodeStartOffset) + 3.0;
        var protectedEnd = Math.Min(arcLength, arcLength - nodeEndOffset) - 3.0;

        foreach (var seam in seams)
        {
            if (seam <= protectedStart || seam >= protectedEnd)
            {
                continue;
            }

            constraints.Add(new UpperSeamConstraint(seam, requiredOverlapMm));
        }

        return constraints;
    }

    /// <summary>
    /// Splits an axis span into piece lengths summing to it by generating candidate layouts. It
    /// returns the one with the fewest seam conflicts with the course below, then the fewest pieces
    /// off the unit span by over 5 mm, then the largest distance to the nearest seam below. Ties
    /// keep the earlier candidate, so the parity-based order of the first candidates decides the
    /// bond when scores match.
    /// </summary>
    private static List<double> PartitionArcSpan(
        double spanStart,
        double spanEnd,
        int courseIndex,
        bool reverseParity,
        bool fitsInSingleBlock,
        double unitSpan,
        double cutSpan,
        double startMinSpan,
        double startMaxSpan,
        double endMinSpan,
        double endMaxSpan,
        List<UpperSeamConstraint> seamConstraints)
    {
        var totalLength = spanEnd - spanStart;
        // Smallest piece: the cut span or 46 % of a unit, whichever is less, but never under 65
        // mm.
        var minPiece = Math.Max(MinimumOuterSideChordMm, Math.Min(cutSpan, unitSpan * 0.46));
        // A span shorter than two smallest pieces cannot be split, so it stays one block when it
        // fits.
        if (fitsInSingleBlock && totalLength < 2.0 * minPiece - 1.0)
        {
            return [totalLength];
        }

        // End-piece limits: angled-end ranges raise the minima and set the maxima, and each
        // maximum is kept at or above its minimum.
        var firstMin = Math.Max(minPiece, startMinSpan);
        var firstMax = Math.Max(firstMin, startMaxSpan);
        var lastMin = Math.Max(minPiece, endMinSpan);
        var lastMax = Math.Max(lastMin, endMaxSpan);
        if (fitsInSingleBlock && totalLength <= Math.Min(firstMax, lastMax) + 0.5)
        {
            return [totalLength];
        }

        var halfUnit = unitSpan * 0.5;
        // Odd courses, after the parity swap, prefer a half-unit first piece, so their joints sit
        // half a unit from those of even courses starting with a full unit.
        var isOddCourse = (courseIndex + (reverseParity ? 1 : 0)) % 2 != 0;
        var candidates = new List<List<double>>();

        // Builds one layout from a first length: full unit spans follow, and the tail is adjusted
        // so the last piece stays within its range. A first length out of range, a tail too short
        // for the last piece, or a tail that cannot be split into pieces of at least minPiece adds
        // nothing.
        void AddCandidate(double firstLength)
        {
            if (firstLength < firstMin - 0.5 || firstLength > firstMax + 0.5)
            {
                return;
            }

            var rest = totalLength - firstLength;
            // The first piece already covers the span, which is acceptable only as a single block.
            if (rest <= 0.5)
            {
                if (fitsInSingleBlock)
                {
                    candidates.Add([totalLength]);
                }
                return;
            }

            if (rest < lastMin - 0.5)
            {
                return;
            }

            var fullCount = (int)Math.Floor(rest / unitSpan);
            var remainder = rest - fullCount * unitSpan;
            var pieces = new List<double> { firstLength };

            // Rest is a whole number of units. If a full unit may end the span, units alone are
            // used; otherwise the last piece drops to its maximum and the rest is split equally.
            if (remainder < 1.0)
            {
                if (fullCount == 0)
                {
                    return;
                }

                if (unitSpan <= lastMax + 0.5)
                {
                    pieces.AddRange(Enumerable.Repeat(unitSpan, fullCount));
                }
                else
                {
                    var lastPiece = Math.Clamp(lastMax, lastMin, unitSpan);
                    var middle = rest - lastPiece;
                    var middleCount = Math.Max(1, (int)Math.Ceiling(middle / unitSpan));
                    pieces.AddRange(Enumerable.Repeat(middle / middleCount, middleCount));
                    pieces.Add(lastPiece);
                }
            }
            else if (remainder >= lastMin - 0.5 && remainder <= lastMax + 0.5)
            {
                // Remainder usable as the last piece: units, then the remainder. Unit 600 and rest
                // 1400 give two units and 200 mm, when 200 lies in the last-piece range.
                pieces.AddRange(Enumerable.Repeat(unitSpan, fullCount));
                pieces.Add(remainder);
            }
            else if (fullCount >= 1)
            {
                // Remainder unusable alone: it merges with one unit and splits into a before-last
                // and last piece, or else into equal parts no longer than a unit or lastMax. Unit
                // 600, rest 1250, lastMin 100: remainder 50 merges to 650, split 325/325.
                var combined = unitSpan + remainder;
                var lastPiece = Math.Clamp(combined * 0.5, lastMin, lastMax);
                var beforeLast = combined - lastPiece;
                if (beforeLast >= minPiece - 0.5 && beforeLast <= unitSpan + 0.5)
                {
                    pieces.AddRange(Enumerable.Repeat(unitSpan, fullCount - 1));
                    pieces.Add(beforeLast);
                    pieces.Add(lastPiece);
                }
                else
                {
                    var splitCount = Math.Max(2, (int)Math.Ceiling(combined / Math.Min(unitSpan, lastMax)));
                    var splitLength = combined / splitCount;
                    if (splitLength < minPiece - 0.5)
                    {
                        return;
                    }

                    pieces.AddRange(Enumerable.Repeat(unitSpan, fullCount - 1));
                    pieces.AddRange(Enumerable.Repeat(splitLength, splitCount));
                }
            }
            else
            {
                // Remainder unusable and no unit to merge it with.
                return;
            }

            candidates.Add(pieces);
        }

        // Order decides ties: odd courses try the half-unit start first, even courses the longest
        // allowed start.
        if (isOddCourse)
        {
            AddCandidate(Math.Clamp(halfUnit, firstMin, firstMax));
            AddCandidate(firstMax);
        }
        else
        {
            AddCandidate(firstMax);
            AddCandidate(Math.Clamp(halfUnit, firstMin, firstMax));
        }

        // More first lengths, from 25 % to about 95 % of a unit in 5 % steps and clamped into
        // range. After them come starts that leave exactly lastMax or a half unit for the last
        // piece.
        for (var fraction = 0.25; fraction <= 0.95; fraction += 0.05)
        {
            AddCandidate(Math.Clamp(unitSpan * fraction, firstMin, firstMax));
        }

        AddCandidate(totalLength - lastMax);
        AddCandidate(totalLength - Math.Clamp(halfUnit, lastMin, lastMax));

        // Equal-split layouts: even courses use equal pieces; odd courses put half pieces at both
        // ends, one more piece with the same sum. Total 2000, unit 600 gives four of 500, or 250,
        // 500, 500, 500, 250.
        var evenCount = Math.Max(2, (int)Math.Ceiling(totalLength / unitSpan));
        var evenLength = totalLength / evenCount;
        if (!isOddCourse && evenLength >= firstMin - 0.5 && evenLength <= Math.Min(firstMax, lastMax) + 0.5)
        {
            candidates.Add(Enumerable.Repeat(evenLength, evenCount).ToList());
        }
        else if (isOddCourse && evenLength * 0.5 >= firstMin - 0.5 && evenLength * 0.5 >= lastMin - 0.5)
        {
            var staggered = new List<double> { evenLength * 0.5 };
            staggered.AddRange(Enumerable.Repeat(evenLength, evenCount - 1));
            staggered.Add(evenLength * 0.5);
            candidates.Add(staggered);
        }

        // No candidate: equal pieces near the smaller of the unit and the end maxima, at least 80
        // mm each, and at least two unless the span fits one block.
        if (candidates.Count == 0)
        {
            var fallbackPiece = Math.Max(80.0, Math.Min(unitSpan, Math.Min(firstMax, lastMax)));
            var fallbackCount = Math.Max(fitsInSingleBlock ? 1 : 2, (int)Math.Ceiling(totalLength / fallbackPiece));
            return Enumerable.Repeat(totalLength / fallbackCount, fallbackCount).ToList();
        }

        var best = candidates[0];
        var bestConflicts = int.MaxValue;
        var bestCutCount = int.MaxValue;
        var bestDistance = -1.0;
        foreach (var candidate in candidates)
        {
            var conflicts = 0;
            var nearestSeam = double.MaxValue;
            var seamPos = spanStart;
            // Seams are the interior boundaries measured from spanStart; each is checked against
            // every constraint, so one seam near two constraints counts twice.
            for (var i = 0; i < candidate.Count - 1; i++)
            {
                seamPos += candidate[i];
                foreach (var constraint in seamConstraints)
                {
                    var distance = Math.Abs(seamPos - constraint.AxisPosMm);
                    if (distance < nearestSeam)
                    {
                        nearestSeam = distance;
                    }
                    if (distance < constraint.RequiredOverlapMm - 0.5)
                    {
                        conflicts++;
                    }
                }
            }

            // No seams or no constraints leave the distance at MaxValue, which is scored as 0.
            if (nearestSeam > 1E9)
            {
                nearestSeam = 0.0;
            }

            // Pieces off the unit length by more than 5 mm count as cuts.
            var cutCount = candidate.Count(length => Math.Abs(length - unitSpan) > 5.0);
            // A nearest-seam distance wins a tie only when more than 5 mm larger.
            if (conflicts < bestConflicts
                || (conflicts == bestConflicts && cutCount < bestCutCount)
                || (conflicts == bestConflicts && cutCount == bestCutCount && nearestSeam > bestDistance + 5.0))
            {
                bestConflicts = conflicts;
                bestCutCount = cutCount;
                bestDistance = nearestSeam;
                best = candidate;
            }
        }

        return best;
    }

    /// <summary>
    /// Builds one chord block between axis positions startMm and endMm, or returns null when the
    /// geometry cannot be measured or is under 15 mm long. Length is the extent of both faces along
    /// the chord; the insets record how far each face's ends sit inside it, giving the trapezoid or
    /// bevel. Node cuts are detected again from the piece ends, so callers pass only positions.
    /// </summary>
    private static BlockModel? CreateArcBlock(
        LineModel line,
        ArcCircleMetrics arc,
        double wallCenterRadius,
        WallBlockSystem wallSystem,
        BlockRole role,
        BlockCatalogItem? selectedCatalogItem,
        double nominalStockLength,
        double minCutLength,
        int courseIndex,
        double courseBottomZ,
        double cHeight,
        double startMm,
        double endMm,
        double spanStart,
        double spanEnd,
        bool isReinforced,
        String? courseNote,
        CourseLayoutController layoutController,
        Rendering3D.ProjectWarehouse? warehouse)
    {
        var wallThickness = line.Thickness;

        var cat = Math.Abs(startMm - spanStart) <= NodeMatchToleranceMm
            && layoutController.TryGetAngledNodeCut(line.Id, courseIndex, true, out var startCutInfo)
            && startCutInfo.NeedsRowBlockBevel
                ? startCutInfo
                : null;
        var end = Math.Abs(endMm - spanEnd) <= NodeMatchToleranceMm
            && layoutController.TryGetAngledNodeCut(line.Id, courseIndex, false, out var endCutInfo)
            && endCutInfo.NeedsRowBlockBevel
                ? endCutInfo
                : null;

        if (!TryGetArcChordOuterMargins(arc, wallCenterRadius, wallThickness, startMm, endMm, cat, end,
                out var startFaceA, out var startFaceB, out var endFaceA, out var endFaceB,
                out var chordCenter, out var tangentX, out var tangentY, out var normalX, out var normalY,
                out var halfAngle))
        {
            return null;
        }

        // Extent runs from the earliest face start to the latest face end, rounded to 0.01 mm.
        var startMargin = Math.Min(startFaceA, startFaceB);
        var endMargin = Math.Max(endFaceA, endFaceB);
        var availableLength = Math.Round(endMargin - startMargin, 2);
        if (availableLength < 15.0)
        {
            return null;
        }

        // Insets are clamped so each face keeps at least 5 mm; a face's end inset is limited by
        // that face's start inset.
        var maxClip = Math.Max(0.0, availableLength - 5.0);
        var startInsetY0 = Math.Clamp(Math.Round(startFaceA - startMargin, 2), 0.0, maxClip);
        var startInsetYWidth = Math.Clamp(Math.Round(startFaceB - startMargin, 2), 0.0, maxClip);
        var endInsetY0 = Math.Clamp(Math.Round(endMargin - endFaceA, 2), 0.0,
            Math.Max(0.0, availableLength - startInsetY0 - 5.0));
        var endInsetYWidth = Math.Clamp(Math.Round(endMargin - endFaceB, 2), 0.0,
            Math.Max(0.0, availableLength - startInsetYWidth - 5.0));

        // Origin is the block's start corner on the plus-normal face; rotation is the tangent
        // direction in degrees.
        var origin = new Point(
            chordCenter.X + tangentX * startMargin + normalX * (wallThickness * 0.5),
            chordCenter.Y + tangentY * startMargin + normalY * (wallThickness * 0.5));
        var rotationZ = Math.Atan2(tangentY, tangentX) * 180.0 / Math.PI;

        // Rounds the needed length up to whole mm with 0.15 mm tolerance, capped at stock length:
        // 600.10 gives 600, 600.20 gives 601.
        var catalogLength = Math.Min(nominalStockLength, Math.Ceiling(availableLength - 0.15));
        var (catalogItem, catalogItemLength) = BlockCatalogService.Instance.ResolveSmallestRegularCatalogItem(
            wallSystem, wallThickness, role, catalogLength, cHeight);
        var fittingCatalogItem = catalogItem ?? selectedCatalogItem;

        // Length charged for the piece: the resolved item's length, or stock length when none
        // resolves, never below catalogLength.
        var assignedLength = Math.Max(catalogLength, catalogItemLength > 0.0 ? catalogItemLength : nominalStockLength);

        var notes = new List<String>();
        // On 300 mm local-RALMEBEX walls the lintel cut note goes on every arc block, not just lintels.
        if (wallSystem == WallBlockSystem.Ralmebex
            && Math.Abs(wallThickness - 300.0) < 0.1)
        {
            notes.Add(PhysicalBlock600x300x300Compatible.LintelCutNote);
        }

        if (!String.IsNullOrWhiteSpace(courseNote))
        {
            notes.Add(courseNote);
        }

        // May add notes; returns the source warehouse item, whether it is an offcut, and the
        // length to show as factory length.
        var (warehouseId, isOffcut, displayLength) = TryTakeLocalRalmebexBlockFromWarehouse(
            warehouse, wallSystem, role, fittingCatalogItem, line.Id, courseIndex,
            wallThickness, cHeight, availableLength, catalogLength, nominalStockLength,
            assignedLength, minCutLength, isReinforced, notes);

        var clampedStart = Math.Clamp(startMm, 0.0, arc.ArcLength);
        var clampedEnd = Math.Clamp(endMm, 0.0, arc.ArcLength);
        // Overlap is checked on the clamped range and becomes both a note and the cutout flag.
        if (layoutController.HasPartialOpeningOverlap(line.Id, clampedStart, clampedEnd, courseBottomZ, cHeight))
        {
            notes.Add(Properties.Resources.Note_PartialOpeningOverlap);
        }

        var block = new BlockModel
        {
            CatalogItemId = fittingCatalogItem?.Id,
            CustomMarkPrefix = fittingCatalogItem?.MarkPrefix,
            ParentLineId = line.Id,
            CourseIndex = courseIndex,
            BlockSystem = wallSystem,
            Length = availableLength,
            Width = wallThickness,
            Height = cHeight,
            FactoryLength = Math.Max(displayLength, Math.Ceiling(availableLength - 0.15)),
            Role = role,
            Shape = BlockShapeType.Regular,
            Position = new Point3D(origin.X, origin.Y, courseBottomZ),
            RotationZ = rotationZ,
            StartInsetY0 = startInsetY0,
            StartInsetYWidth = startInsetYWidth,
            EndInsetY0 = endInsetY0,
            EndInsetYWidth = endInsetYWidth,
            IsReinforced = isReinforced,
            HasOpeningCutout = notes.Contains(Properties.Resources.Note_PartialOpeningOverlap),
            IsTenonCutOff = wallSystem == WallBlockSystem.MegaBlock,
            LeftEdge = EdgeTopology.FlatCut,
            RightEdge = EdgeTopology.FlatCut,
            WarehouseItemId = warehouseId,
            IsOffcut = isOffcut
        };

        // At most one angle note: a start node cut wins over an end node cut; otherwise the half
        // angle in degrees is written when the built block reports an angled cut.
        if (cat != null)
        {
            notes.Add(CourseLayoutController.FormatAngledCutNote(cat));
        }
        else if (end != null)
        {
            notes.Add(CourseLayoutController.FormatAngledCutNote(end));
        }
        else if (block.HasAngledCut)
        {
            notes.Add(
                FormattableString.Invariant($"{Properties.Resources.Format_Angle_Prefix}{halfAngle * 180.0 / Math.PI:0.##}{Properties.Resources.Format_Degree_Suffix}"));
        }

        // Notes joined in the order added; an empty list gives a null note.
        block.Note = notes.Count > 0 ? String.Join(Properties.Resources.SeparatorComma, notes) : null;

        return block;
    }

    /// <summary>
    /// Picks the material source for one piece and records notes and offcuts, for any wall system.
    /// Reinforced pieces and calls without a warehouse get no item id, no notes and the assigned
    /// length. Otherwise it tries, in order: a user catalog block from the warehouse; for non-belt
    /// pieces shorter than stock, a spare via TryTakeForOpening; else a new block cut to length.
    /// </summary>
    private static (Guid? warehouseId, bool isOffcut, double displayLength) TryTakeLocalRalmebexBlockFromWarehouse(
        Rendering3D.ProjectWarehouse? warehouse,
        WallBlockSystem wallSystem,
        BlockRole role,
        BlockCatalogItem? fittingCatalogItem,
        Guid arcLineId,
        int courseIndex,
        double wallThickness,
        double cHeight,
        double availableLength,
        double requiredLength,
        double nominalStockLength,
        double assignedLength,
        double minCutLength,
        bool isReinforced,
        List<string> notes)
    {
        if (warehouse == null || isReinforced)
        {
            return (default, false, assignedLength);
        }

        // On-site cutting permission comes from the fitting item and counts as allowed when there
        // is none.
        var userCatalogItem = warehouse.TryTakeUserCatalogBlock(
            requiredLength, wallThickness, cHeight, wallSystem, role,
            BlockShapeType.Regular, false, courseIndex, arcLineId,
            fittingCatalogItem?.AllowOnSiteCutting ?? true);

        if (userCatalogItem is not null)
        {
            // Leftover after cutting the user block to the required length, rounded to whole mm: 1
            // mm or more gives a from-stock note, less gives a used-in-full note.
            var reserveMargin = Math.Round(userCatalogItem.Length - requiredLength);
            notes.Add(reserveMargin >= 1.0
                ? String.Concat(Properties.Resources.Format_WarehouseItemNamePrefix, userCatalogItem.SourceBlockName, Properties.Resources.Format_FromStock, reserveMargin.ToString("0"), Properties.Resources.Format_WarehouseItemNameSuffix)
                : String.Concat(Properties.Resources.Format_WarehouseItemNamePrefix, userCatalogItem.SourceBlockName, Properties.Resources.Format_UsedInFull));

            // Leftovers at least the minimum cut length return to the warehouse as offcuts.
            if (reserveMargin >= minCutLength)
            {
                warehouse.AddDynamicOffcut(
                    reserveMargin, wallThickness, courseIndex,
                    EdgeTopology.FlatCut,
                    wallSystem == WallBlockSystem.Ralmebex ? EdgeTopology.FlatCut : userCatalogItem.RightEdge,
                    arcLineId,
                    wallSystem == WallBlockSystem.Ralmebex ? Properties.Resources.Format_BlockType_4_8 : Properties.Resources.Format_BlockType_4_10,
                    wallSystem, cHeight, userCatalogItem.SourceBlockName,
                    Properties.Resources.Format_Warehouse_Offcut, role,
                    Properties.Resources.Format_Warehouse_Offcut, null);
            }

            // User catalog blocks are not flagged as offcuts and show their full length.
            return (userCatalogItem.Id, false, userCatalogItem.Length);
        }

        // Belt pieces and pieces needing full stock skip the spare search.
        if (requiredLength < nominalStockLength - 0.5 && role != BlockRole.UShapeBelt)
        {
            var localSpare = warehouse.TryTakeForOpening(
                requiredLength, assignedLength, wallThickness, courseIndex,
                true, arcLineId, wallSystem, cHeight, null, null);

            if (localSpare != null)
            {
                var machining = Math.Round(localSpare.Length - requiredLength);
                var spareDesc = localSpare.SourceInfo?.Description ?? Properties.Resources.Format_Block_Type;
                notes.Add(machining >= 1.0
                    ? spareDesc + Properties.Resources.Format_FromStock + machining.ToString("0") + Properties.Resources.Format_WarehouseItemNameSuffix
                    : spareDesc + Properties.Resources.Format_UsedInFull);

                if (machining >= minCutLength)
                {
                    warehouse.AddDynamicOffcut(
                        machining, wallThickness, courseIndex,
                        EdgeTopology.FlatCut, EdgeTopology.FlatCut,
                        arcLineId,
                        wallSystem == WallBlockSystem.Ralmebex ? Properties.Resources.Format_BlockSize_2800x500 : Properties.Resources.Format_Offcut,
                        wallSystem, cHeight,
                        localSpare.SourceBlockName, Properties.Resources.Format_Warehouse_Offcut, role,
                        Properties.Resources.Format_Warehouse_Offcut, null);
                }

                // A spare is flagged as offcut and shown at the measured length.
                return (localSpare.Id, true, availableLength);
            }
        }

        // New block: a leftover of 1 mm or more is noted and, if at least the minimum cut, stored.
        // Assigned 600 and required 452 leave 148 mm, stored when the minimum cut is 148 or less.
        var localOffcut = Math.Round(assignedLength - requiredLength);
        if (localOffcut >= 1.0)
        {
            notes.Add(String.Concat(Properties.Resources.Format_CutPrefix, localOffcut.ToString("0"), Properties.Resources.Format_MmOffcut));

            if (localOffcut >= minCutLength)
            {
                var actualBlockType = wallSystem == WallBlockSystem.Ralmebex
                    ? (role == BlockRole.UShapeBelt ? Properties.Resources.Format_BlockType_3_12_RALMEBEX : Properties.Resources.Format_BlockType_4_12)
                    : Properties.Resources.Format_BlockType_4_10;

                warehouse.AddDynamicOffcut(
                    localOffcut, wallThickness, courseIndex,
                    EdgeTopology.FlatCut, EdgeTopology.FlatCut,
                    arcLineId, actualBlockType,
                    wallSystem, cHeight,
                    Properties.Resources.Format_NewWhole,
                    Properties.Resources.Format_Warehouse_Offcut, role,
                    Properties.Resources.Format_Warehouse_Offcut, null);
            }
        }

        return (default, false, assignedLength);
    }

    /// <summary>
    /// Height is the course's own value, else the line's unit height, else the system default;
    /// non-positive values fall through.
    /// </summary>
    private static double GetActualCourseHeight(LineModel line, int courseIndex, WallBlockSystem wallSystem)
    {
        var specificHeight = line.GetCourseHeight(courseIndex);
        if (specificHeight > 0)
        {
            return specificHeight;
        }

        if (line.UnitCourseHeight > 0)
        {
            return line.UnitCourseHeight;
        }

        return wallSystem == WallBlockSystem.Ralmebex ? ProjectConstants.RalmebexCourseHeight : ProjectConstants.CourseHeight;
    }
}
