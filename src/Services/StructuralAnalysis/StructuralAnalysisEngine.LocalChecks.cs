/*
 * Runs local masonry checks around wall openings for the structural analysis engine. Each method
 * reads a wall's openings, gets the current course's vertical band from GetCourseStructureBounds,
 * and compares opening sills, heads and edges with that band. TryGetSeismicOpeningCoverage feeds
 * CheckLintel, and TryGetOpeningSeismicFactorAtPoint feeds ComputePierLoadConcentration; these and
 * CheckLocalBearing report factors, utilization, stress and deflection through out parameters.
 * GetLinesWithRoles gathers masonry walls from free lines and contours, drops repeated ids, and
 * assigns each wall a structural role. The methods keep no shared state and work only on their
 * arguments.
 */
using DaltaZo.Constants;
using DaltaZo.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DaltaZo.Helpers;

namespace DaltaZo.Services.StructuralAnalysis
{
    /// <summary>
    /// Предоставляет статические вспомогательные методы для структурного анализа.
    /// </summary>
    public static partial class StructuralAnalysisEngine
    {
        /// <summary>
        /// Finds the first opening whose head lies at the current course, so that a block spanning
        /// that opening acts as its cover. With a match, the method returns true and gives the
        /// opening width as the cover width.
        /// </summary>
        private static bool TryGetSeismicOpeningCoverage(
            LineModel structure,
            double blockStart,
            double blockEnd,
            int currentIndex,
            int totalCourses,
            double courseHeight,
            out double topCoverWidth,
            out bool isDirectCover)
        {
            // Outputs are reset first, so every false return leaves a zero width and indirect
            // cover.
            topCoverWidth = 0;
            isDirectCover = false;
            if (structure.Openings == null || structure.Openings.Count == 0)
            {
                return false;
            }

            var (courseBottom, _, courseSpan) = GetCourseStructureBounds(structure, currentIndex, courseHeight);
            double blockMid = (blockStart + blockEnd) * 0.5;

            foreach (var o in structure.Openings)
            {
                double coverTop = o.Elevation + o.Height;
                double openingLeft = o.DistanceFromStart;
                double openingRight = openingLeft + o.Width;

                // A block matches horizontally if it reaches within 80 of both opening edges, or
                // if its midpoint lies more than 50 inside them. For an opening from 1000 to 1900,
                // a block from 950 to 1950 passes the first test, and a block from 1200 to 1600
                // (midpoint 1400) passes the second.
                if ((blockStart <= openingLeft + 80 && blockEnd >= openingRight - 80) || (blockMid > openingLeft + 50 && blockMid < openingRight - 50))
                {
                    // Direct cover means the course bottom is within 48% of a course span of the
                    // opening head.
                    if (Math.Abs(courseBottom - coverTop) <= courseSpan * 0.48)
                    {
                        topCoverWidth = o.Width;
                        isDirectCover = true;
                        return true;
                    }
                    // On the top course only, a head lying up to 1.65 spans below the course
                    // bottom still counts, as indirect cover.
                    if (currentIndex == totalCourses - 1 && courseBottom > coverTop && courseBottom - coverTop <= courseSpan * 1.65)
                    {
                        topCoverWidth = o.Width;
                        isDirectCover = false;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Estimates how strongly nearby openings concentrate a segment's load, as a factor from
        /// 1.0 to 3.6. Walls with no openings, or no longer than 200, return 1.0 at once.
        /// </summary>
        internal static double ComputePierLoadConcentration(
            LineModel structure,
            double wallLength,
            double segmentStart,
            double segmentEnd,
            int currentIndex,
            double courseHeight,
            out bool bearsOnLintel,
            out bool isBarrier,
            out double lintelLoadWidth,
            bool includeStartBlock = true,
            bool includeEndBlock = true)
        {
            bearsOnLintel = false;
            isBarrier = false;
            lintelLoadWidth = 0;
            if (structure.Openings == null || structure.Openings.Count == 0 || wallLength <= 200)
            {
                return 1.0;
            }

            var (courseBottom, courseTop, _) = GetCourseStructureBounds(structure, currentIndex, courseHeight);
            // Only openings whose head lies above the course bottom are kept. They are sorted left
            // to right because TryGetOpeningSeismicFactorAtPoint walks them as consecutive gaps.
            var openings = structure.Openings
                .Where(o => o.Elevation + o.Height > courseBottom)
                .OrderBy(o => o.DistanceFromStart)
                .ToList();
            if (openings.Count == 0)
            {
                return 1.0;
            }

            // Segments shorter than 20 are widened to 20 for sampling, so sample points can fall
            // past segmentEnd.
            double segmentLength = Math.Max(20, segmentEnd - segmentStart);
            double totalFactor = 0, maxFactor = 0;
            double minLintelBearingWidth = double.MaxValue;
            int samples = 0;
            // Samples seven points at the centres of seven equal slices; a segment from 0 to 700
            // is sampled at 50, 150, up to 650.
            for (int i = 0; i < 7; i++)
            {
                double point = segmentStart + segmentLength * ((i + 0.5) / 7.0);
                TryGetOpeningSeismicFactorAtPoint(openings, wallLength, point, courseBottom, courseTop,
                    includeStartBlock, includeEndBlock, out double factor, out bool pointBarrier, out bool pointBearsOnLintel, out double pointBearingWidth);
                // Points blocked by an opening add nothing. Among the remaining points, the
                // narrowest lintel bearing width is kept.
                if (pointBarrier || factor <= 0.01) { continue; }
                samples++;
                totalFactor += factor;
                if (factor > maxFactor) { maxFactor = factor; }
                if (pointBearsOnLintel && pointBearingWidth < minLintelBearingWidth) { minLintelBearingWidth = pointBearingWidth; }
            }
            // If every sample was blocked by an opening, the segment is flagged as a barrier and
            // gets a reduced factor of 0.25.
            if (samples == 0)
            {
                isBarrier = true;
                return 0.25;
            }

            if (minLintelBearingWidth < double.MaxValue)
            {
                bearsOnLintel = true;
                lintelLoadWidth = minLintelBearingWidth;
            }
            // Blends the mean and the peak, weighting the peak more: a mean of 1.2 and a peak of
            // 2.0 give 0.35*1.2 + 0.65*2.0 = 1.72. The clamp stops the result from falling below
            // 1.0.
            return Math.Clamp(0.35 * (totalFactor / samples) + 0.65 * maxFactor, 1.0, 3.6);
        }

        /// <summary>
        /// Computes the concentration factor at one point along the wall. The first pass decides
        /// whether an opening blocks the point. The second pass finds the pier between consecutive
        /// openings whose active band contains the point, and sizes the factor from that pier. The
        /// openings must be sorted by DistanceFromStart, and a point matched by neither pass keeps
        /// a factor of 1.0.
        /// </summary>
        private static void TryGetOpeningSeismicFactorAtPoint(
            List<OpeningModel> openings,
            double wallLength,
            double point,
            double courseBottom,
            double courseTop,
            bool includeStartBlock,
            bool includeEndBlock,
            out double factor,
            out bool isBarrier,
            out bool bearsOnLintel,
            out double lintelLoadWidth)
        {
            factor = 1.0;
            isBarrier = false;
            bearsOnLintel = false;
            lintelLoadWidth = 0;

            // The check level is 35% of the way up the course. An opening blocks the point only if
            // it spans this height, within a tolerance of 5.
            double sampleTop = courseBottom + (courseTop - courseBottom) * 0.35;
            foreach (var o in openings)
            {
                double leftEdge = o.DistanceFromStart;
                double rightEdge = o.DistanceFromStart + o.Width;
                // Only points more than 5 inside an opening's edges are tested.
                if (point > leftEdge + 5 && point < rightEdge - 5)
                {
                    if (sampleTop >= o.Elevation - 5 && sampleTop <= o.Elevation + o.Height + 5)
                    {
                        factor = 0.0;
                        isBarrier = true;
                        return;
                    }
                    // When an opening starts above the check level, the masonry under it is
                    // carried in from each edge by an ear of 0.75 times that height gap, capped at
                    // half the opening width. For width 900, elevation 900 and check level 500,
                    // the ear is min(450, 300) = 300, so points more than 335 inside either edge
                    // become barriers with factor 0.25.
                    double ear = Math.Min(o.Width * 0.5, Math.Max(0, o.Elevation - sampleTop) * 0.75);
                    if (point > leftEdge + ear + 35 && point < rightEdge - ear - 35)
                    {
                        factor = 0.25;
                        isBarrier = true;
                        return;
                    }
                }
            }

            // Walks the gaps between openings. Index 0 is the gap from the wall start to the first
            // opening, and index Count is the gap from the last opening to wallLength. previousEnd
            // is read before it is advanced, so each gap starts at the previous opening's right
            // edge.
            double previousEnd = 0;
            for (int openingIndex = 0; openingIndex <= openings.Count; openingIndex++)
            {
                double previousGap    = previousEnd;
                double nextGap        = openingIndex < openings.Count ? openings[openingIndex].DistanceFromStart : wallLength;
                if (openingIndex < openings.Count) { previousEnd = openings[openingIndex].DistanceFromStart + openings[openingIndex].Width; }

                double localGap = nextGap - previousGap;
                // Gaps of 30 or less are not treated as piers.
                if (localGap <= 30) { continue; }

                // Each neighbouring opening adds half its width as a loaded band. The pier's
                // active range is widened into that opening by the same lift rule used for the ear
                // above.
                double leftOpeningBand = openingIndex > 0 ? 0.5 * openings[openingIndex - 1].Width : 0.0;
                double leftOpeningLift = openingIndex > 0
                    ? Math.Min(leftOpeningBand, Math.Max(0, openings[openingIndex - 1].Elevation - sampleTop) * 0.75)
                    : 0.0;
                double rightOpeningBand = openingIndex < openings.Count ? 0.5 * openings[openingIndex].Width : 0.0;
                double rightOpeningLift = openingIndex < openings.Count
                    ? Math.Min(rightOpeningBand, Math.Max(0, openings[openingIndex].Elevation - sampleTop) * 0.75)
                    : 0.0;
                double activeStart = previousGap - leftOpeningLift;
                double activeEnd = nextGap + rightOpeningLift;
                if (point >= activeStart - 15 && point <= activeEnd + 15)
                {
                    // A gap at a wall end that the caller marks as included gets a fixed bonus of
                    // 650. Only 65% of the bonus is added to both the loaded width and the active
                    // length.
                    double ownerEndBonus = (openingIndex == 0 && includeStartBlock) ||
                                           (openingIndex == openings.Count && includeEndBlock)
                        ? 650.0
                        : 0.0;
                    double activeLength = activeEnd - activeStart + ownerEndBonus * 0.65;
                    // Example: openings at 1000 (width 900, elevation 900) and at 3000, check
                    // level 500, start gap included. This gives localGap 1000, right band 450,
                    // right lift 300, and an active range of 0 to 1300. The factor is (1000 +
                    // 422.5 + 450) / (1300 + 422.5), about 1.09. The 220 floor limits the result
                    // for very short active lengths.
                    factor = Math.Clamp((localGap + ownerEndBonus * 0.65 + leftOpeningBand + rightOpeningBand) / Math.Max(220.0, activeLength), 1.0, 3.6);
                    // The load width keeps the full 650 bonus. The pier counts as bearing on a
                    // lintel only if the load width and the active range are both at most 1350, so
                    // the example above, with 1650, does not.
                    lintelLoadWidth = localGap + ownerEndBonus;
                    bearsOnLintel   = lintelLoadWidth <= 1350.0 &&
                                      activeEnd - activeStart <= 1350.0;
                    // The first gap whose range, widened by 15, contains the point decides the
                    // result; later gaps are not checked.
                    return;
                }
            }
        }

        /// <summary>
        /// Finds an opening whose head is within 55% of a course span of the course top and whose
        /// lintel bearing zone overlaps the segment. It reports the bearing stress, a deflection
        /// scaled from globalRigidity, and the zone's width and position. It returns on the first
        /// opening that qualifies; if none does, stress is 0 and deflection stays at 1.35 times
        /// globalRigidity.
        /// </summary>
        internal static bool CheckLocalBearing(
            LineModel structure,
            List<(BlockModel Block, double Start, double End, BlockCatalogItem Catalog)> blockProjections,
            double segmentStart, double segmentEnd, int currentIndex, int totalCourses, double courseHeight,
            double wallThickness, double masonryDensity, double additionalLoad, double slabLoad, double globalRigidity,
            out double cantileverStress, out double cantileverDefl, out double cantileverWidth, out double cantileverPosition)
        {
            cantileverStress = 0; cantileverDefl = globalRigidity * 1.35; cantileverWidth = 0; cantileverPosition = 0;
            if (structure.Openings == null || structure.Openings.Count == 0)
            {
                return false;
            }

            var (_, courseTop, courseSpan) = GetCourseStructureBounds(structure, currentIndex, courseHeight);
            // The lintel bearing length is at least 180, whatever the project constant. Wall
            // height falls back to courses times course height, and the span falls back to 6000
            // when it is 10 or less.
            double lintelBearingOverlap = Math.Max(180, ProjectConstants.LintelSupportOverlap);
            double wallHeight = structure.Height > 0 ? structure.Height : totalCourses * courseHeight;
            double wallSpan = structure.WallSpanLength > 10 ? structure.WallSpanLength : 6000;
            var openings = structure.Openings.OrderBy(x => x.DistanceFromStart).ToList();

            for (int oIdx = 0; oIdx < openings.Count; oIdx++)
            {
                var opening = openings[oIdx];
                double orAbove = opening.Elevation + opening.Height;

                if (Math.Abs(courseTop - orAbove) > courseSpan * 0.55)
                {
                    continue;
                }

                double openingLeft = opening.DistanceFromStart, openingRight = openingLeft + opening.Width;
                // Clear masonry to the neighbouring opening, or to the wall start or span end,
                // floored at 80. It caps how far the bearing zone can reach on that side.
                double prevSpacing = oIdx > 0 ? Math.Max(80, openingLeft - (openings[oIdx - 1].DistanceFromStart + openings[oIdx - 1].Width)) : Math.Max(80, openingLeft);
                double nextSpacing = oIdx + 1 < openings.Count ? Math.Max(80, openings[oIdx + 1].DistanceFromStart - openingRight) : Math.Max(80, wallSpan - openingRight);

                // Blocks of this course that lie over the opening are treated as the lintel. If no
                // block lies over the opening but the course has other blocks, the bearing zone is
                // capped at 260 instead of the lintel overlap.
                var barrierBlocks = blockProjections.Where(item =>
                    item.Block.CourseIndex == currentIndex &&
                    item.Start < openingRight &&
                    item.End > openingLeft).ToList();
                bool addedNotchBeltAdjacentToOpening = barrierBlocks.Count == 0 &&
                                                       blockProjections.Any(item => item.Block.CourseIndex == currentIndex);

                double extLeft = Math.Min(prevSpacing, addedNotchBeltAdjacentToOpening ? 260 : lintelBearingOverlap);
                double extRight = Math.Min(nextSpacing, addedNotchBeltAdjacentToOpening ? 260 : lintelBearingOverlap);
                if (barrierBlocks.Count > 0)
                {
                    double barrierStart = barrierBlocks.Min(x => x.Start);
                    double barrierEnd = barrierBlocks.Max(x => x.End);
                    // When the lintel blocks run more than 10 past an opening edge, that overrun
                    // becomes the bearing length, held between 60 and the smaller of 350 and the
                    // clear spacing. A block starting 200 left of the opening gives 200.
                    if (barrierStart < openingLeft - 10)
                    {
                        extLeft = Math.Clamp(openingLeft - barrierStart, 60, Math.Min(350, prevSpacing));
                    }
                    if (barrierEnd > openingRight + 10)
                    {
                        extRight = Math.Clamp(barrierEnd - openingRight, 60, Math.Min(350, nextSpacing));
                    }
                }

                // A side needs checking when its bearing zone overlaps the segment by more than 8.
                // If both sides qualify, the left side is used.
                bool needFinalLeft = Math.Max(segmentStart, openingLeft - extLeft) < Math.Min(segmentEnd, openingLeft) - 8;
                bool needFinalRight = Math.Max(segmentStart, openingRight) < Math.Min(segmentEnd, openingRight + extRight) - 8;
                if (needFinalLeft || needFinalRight)
                {
                    cantileverWidth = needFinalLeft ? extLeft : extRight;
                    double supportEdge = needFinalLeft ? prevSpacing : nextSpacing;
                    // The reported position lies inside the bearing zone, at most 60 from the
                    // opening edge.
                    cantileverPosition = needFinalLeft ? openingLeft - Math.Min(60, cantileverWidth * 0.5) : openingRight + Math.Min(60, cantileverWidth * 0.5);
                    double heightMeters = Math.Max(0.2, (wallHeight - orAbove) / 1000.0);
                    // The line load is the slab load, plus the weight of masonry above the opening
                    // head, plus the additional load. That weight is height in metres times
                    // thickness, density and 9.81, divided by 1000 and raised by 10%, with the
                    // height floored at 0.2.
                    double lineLoad = slabLoad + heightMeters * wallThickness * masonryDensity * 9.81 / 1000.0 * 1.1 + additionalLoad;
                    double lintelShareFactor = addedNotchBeltAdjacentToOpening ? 1.05 : 1.15;
                    // The load on half the opening width comes down as the lintel reaction, raised
                    // by 5% or 15%. The bearing zone's own load is added to it, and the total is
                    // spread over the zone's area, floored at 1000.
                    double lintelReaction = lineLoad * (opening.Width * 0.5 / 1000.0) * 1000.0 * lintelShareFactor;
                    double bearingLoad = lineLoad * (cantileverWidth / 1000.0) * 1000.0;
                    double bearingWidth = Math.Max(70, cantileverWidth);
                    double bearingArea = bearingWidth * structure.Thickness;
                    double effectiveJumpWidth = Math.Max(bearingWidth, Math.Min(supportEdge, bearingWidth + 2.0 * courseSpan));
                    // Deflection grows with the cube root of how far load can spread compared with
                    // the bearing width, up to 1.5 times. For bearing 200, course span 250 and
                    // support edge 1000, the ratio is min(1000, 700) / 200 = 3.5; its cube root,
                    // about 1.52, is clamped to 1.5.
                    cantileverDefl = globalRigidity * Math.Clamp(Math.Cbrt(effectiveJumpWidth / bearingWidth), 1.0, 1.5);
                    cantileverStress = (lintelReaction + bearingLoad) / Math.Max(1000, bearingArea);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Поиск проема, у которого подоконник или верх совпадает с текущим рядом кладки вблизи границ участка.
        /// </summary>
        private static bool IsAtOpeningCorner(LineModel structure, double segmentStart, double segmentEnd, int currentIndex, double courseHeight, out double openingEdge, out double edgeElevation, out int sideDirection)
        {
            // The left edge of an opening is tested before its right edge, so a segment near both
            // reports the left edge with sideDirection -1; the right edge gives +1. edgeElevation
            // is absolute, because the structure's base elevation is added to the sill or head
            // height.
            openingEdge = 0; edgeElevation = 0; sideDirection = -1;
            if (structure.Openings == null) {
                return false;
            }

            var (courseBottom, courseTop, courseSpan) = GetCourseStructureBounds(structure, currentIndex, courseHeight);
            double effectiveBase = structure.BaseElevationZ;

            foreach (var o in structure.Openings)
            {
                double openingBottom = o.Elevation, openingTop = openingBottom + o.Height;
                // A sill matches only when the opening starts above 50 and its bottom is within
                // 60% of a course span of the course top. A head matches when the opening top is
                // within that distance of the course bottom.
                bool isSill = openingBottom > 50 && Math.Abs(courseTop - openingBottom) <= courseSpan * 0.6;
                bool isLintel = Math.Abs(courseBottom - openingTop) <= courseSpan * 0.6;

                if (isSill || isLintel)
                {
                    // An edge counts when it lies inside the segment, or within 350 of the
                    // segment's nearer end.
                    if (Math.Abs(segmentEnd - o.DistanceFromStart) <= 350 || (segmentStart <= o.DistanceFromStart && segmentEnd >= o.DistanceFromStart))
                    {
                        openingEdge = o.DistanceFromStart; edgeElevation = effectiveBase + (isSill ? openingBottom : openingTop); sideDirection = -1;
                        return true;
                    }
                    if (Math.Abs(segmentStart - (o.DistanceFromStart + o.Width)) <= 350 || (segmentStart <= o.DistanceFromStart + o.Width && segmentEnd >= o.DistanceFromStart + o.Width))
                    {
                        openingEdge = o.DistanceFromStart + o.Width; edgeElevation = effectiveBase + (isSill ? openingBottom : openingTop); sideDirection = 1;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True when any opening overlaps the range horizontally and also overlaps the band one
        /// course span below the course top. All comparisons are strict, so edges that only touch
        /// the range or band do not count.
        /// </summary>
        internal static bool HasLocalBedJointReinforcement(LineModel structure, double rangeStart, double rangeEnd, int currentIndex, double courseHeight)
        {
            if (structure.Openings == null) {
                return false;
            }

            var (_, courseTop, courseSpan) = GetCourseStructureBounds(structure, currentIndex, courseHeight);
            return structure.Openings.Any(o => o.Elevation < courseTop && o.Elevation + o.Height > courseTop - courseSpan && o.DistanceFromStart < rangeEnd && o.DistanceFromStart + o.Width > rangeStart);
        }

        /// <summary>
        /// Subtracts from baseReach the widths of all openings crossing the course's mid-height,
        /// keeping at least 400. A reach of 3000 with openings of 900 and 1200 gives 900, and 2000
        /// with 1800 of openings gives 400. Openings are subtracted whether or not they lie within
        /// the reach.
        /// </summary>
        internal static double GetShearResistingLengthMm(LineModel structure, double baseReach, int currentIndex, double courseHeight)
        {
            if (structure.Openings == null || structure.Openings.Count == 0) {
                return baseReach;
            }

            var (courseBottom, courseTop, _) = GetCourseStructureBounds(structure, currentIndex, courseHeight);
            double midElevation = (courseBottom + courseTop) * 0.5;
            double openingWidths = structure.Openings.Where(o => o.Elevation < midElevation && o.Elevation + o.Height > midElevation).Sum(o => o.Width);

            return Math.Max(400, baseReach - openingWidths);
        }

        /// <summary>
        /// Returns the same wall list as GetLinesWithRoles and discards the roles.
        /// </summary>
        private static List<LineModel> CompileStructuralWallCollection(ProjectDocument doc)
        {
            return GetLinesWithRoles(doc, out _);
        }

        /// <summary>
        /// Collects masonry walls, first from the document's free lines and then from each contour.
        /// Only the first wall with each Id is kept, and every collected wall is given a role.
        /// </summary>
        internal static List<LineModel> GetLinesWithRoles(ProjectDocument doc, out Dictionary<Guid, WallStructuralRole> structuralRoles)
        {
            var lines = new List<LineModel>();
            var paths = new HashSet<Guid>();
            structuralRoles = new Dictionary<Guid, WallStructuralRole>();

            if (doc.Lines != null)
            {
                foreach (var l in doc.Lines)
                {
                    if (l != null && l.IsMasonryWall && paths.Add(l.Id))
                    {
                        lines.Add(l);
                    }
                }
            }
            if (doc.Contours != null)
            {
                foreach (var cn in doc.Contours.Where(c => c != null))
                {
                    foreach (var l in cn.Lines)
                    {
                        if (l != null && l.IsMasonryWall && paths.Add(l.Id))
                        {
                            lines.Add(l);
                        }
                    }
                }
            }

            // Roles are chosen per wall. A wall without walls bounding it on both sides is
            // exterior load-bearing. Otherwise, a directly containing support-grid contour makes
            // it a non-bearing partition, and an internal load-bearing contour makes it a
            // load-bearing partition. Failing both, a partition contour containing its midpoint
            // makes it non-bearing, and otherwise it is exterior load-bearing.
            var activeContours = doc.Contours?.Where(c => c != null).ToList() ?? new List<ContourModel>();
            foreach (var wall in lines)
            {
                // The wall itself is left out by reference so it cannot count as its own boundary.
                // Because this list is rebuilt for every wall, the loop's cost grows with the
                // square of the wall count.
                var otherLines = lines.Where(l => l != wall).ToList();
                if (!HasBoundedSegmentEvidence(wall, otherLines))
                {
                    structuralRoles[wall.Id] = WallStructuralRole.ExteriorLoadBearing;
                    continue;
                }
                var direct = activeContours.Where(c => c.Lines.Contains(wall)).ToList();
                if (direct.Any(c => c.IsSupportGridFrame))
                {
                    structuralRoles[wall.Id] = WallStructuralRole.NonBearingPartition;
                }
                else if (direct.Any(c => c.IsInternalLoadBearingPartition))
                {
                    structuralRoles[wall.Id] = WallStructuralRole.LoadBearingPartition;
                }
                else
                {
                    bool partition = activeContours.Any(c => c.IsPartition && c.ContainsPoint(wall.MidPoint));
                    structuralRoles[wall.Id] = partition
                        ? WallStructuralRole.NonBearingPartition
                        : WallStructuralRole.ExteriorLoadBearing;
                }
            }

            return lines;
        }

        /// <summary>
        /// Decides whether other walls bound a wall on both sides. Walls missing a node, or shorter
        /// than 150, fail. At 30%, 50% and 70% of the length it probes along the normal in each
        /// direction, and coverage above 0.35 confirms that side. The two sides can be confirmed at
        /// different probes, and the method returns as soon as both are.
        /// </summary>
        private static bool HasBoundedSegmentEvidence(LineModel wall, List<LineModel> activeLines)
        {
            NodeModel? startNode = wall.StartNode;
            NodeModel? endNode = wall.EndNode;
            if (startNode == null || endNode == null)
            {
                return false;
            }
            bool isArc = wall.TryGetArcMetrics(out ArcCircleMetrics metrics);
            double length = isArc ? metrics.ArcLength : wall.ChordLength;
            if (length < 150)
            {
                return false;
            }

            // Boundary slots are built once per wall from the other walls and reused for all six
            // probes.
            var boundaries = BuildStructuralBoundarySlots(activeLines);
            double tx = endNode.X - startNode.X;
            double ty = endNode.Y - startNode.Y;
            // The chord length is floored at 1, so coincident nodes do not cause a division by
            // zero.
            double chord = Math.Max(1, Math.Sqrt(tx * tx + ty * ty));
            tx /= chord; ty /= chord;
            double[] probes = [0.3, 0.5, 0.7];
            bool hasPositive = false;
            bool hasNegative = false;
            foreach (double fraction in probes)
            {
                double px, py, nx, ny;
                // Arcs use the arc's own point and right-hand normal at the probe's fraction of
                // the arc.
                if (isArc)
                {
                    double angle = metrics.GetAngleAtFraction(fraction);
                    Point p = metrics.GetPointAtAngle(angle);
                    px = p.X; py = p.Y;
                    (nx, ny) = metrics.GetRightNormalAtAngle(angle);
                }
                else
                {
                    // Straight walls are sampled along the unit chord direction, and (-ty, tx) is
                    // that direction turned a quarter turn.
                    px = startNode.X + tx * (length * fraction);
                    py = startNode.Y + ty * (length * fraction);
                    nx = -ty; ny = tx;
                }
                if (GetStructuralBoundaryCoverage(px, py, nx, ny, wall.Id, boundaries) > 0.35)
                {
                    hasPositive = true;
                }
                if (GetStructuralBoundaryCoverage(px, py, -nx, -ny, wall.Id, boundaries) > 0.35)
                {
                    hasNegative = true;
                }
                if (hasPositive && hasNegative)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Rates the lintel role of one block over an opening head and returns true when a rating
        /// was made. Utilization is the largest of the moment, shear and deflection ratios that
        /// apply. needsDefaultBelt and needsReinforcement are set before any early exit. Three
        /// cases are tried in order: a block that needs reinforcement, a belt, and a reinforced
        /// block directly over the opening.
        /// </summary>
        internal static bool CheckLintel(
            LineModel structure,
            BlockModel block,
            BlockCatalogItem? cat,
            ProjectStructuralSettings structuralSettings,
            double farStart,
            double farDist,
            int totalCourses,
            double courseHeight,
            double wallThickness,
            double floorLoad,
            out double utilizationRatio,
            out double deflectionMm,
            out double allowableDeflectionMm,
            out string reabsorbedLoadsList,
            out bool needsReinforcement,
            out bool needsDefaultBelt)
        {
            utilizationRatio = 0;
            deflectionMm = 0;
            allowableDeflectionMm = 0;
            // The load list starts from the base text and is replaced only inside the branches
            // that return true.
            reabsorbedLoadsList = DaltaZoConstants.ReabsorbedLoadsBase;

            bool structureHasSeismicArc = TryGetSeismicOpeningCoverage(structure, farStart, farDist, block.CourseIndex, totalCourses, courseHeight, out double coverWidth, out bool isDirectCover);
            bool isArc = structure.TryGetArcMetrics(out ArcCircleMetrics arcMetrics);
            double courseSpan = GetCourseStructureBounds(structure, block.CourseIndex, courseHeight).Item3;

            needsDefaultBelt = block.Role == BlockRole.UShapeBelt || (block.CourseIndex == totalCourses - 1 && structuralSettings.EnableSeismicBeltInUBlocks);
            // Reinforcement is needed when cover is found and the block is IsRalmebex, not yet
            // reinforced, not a U-shaped belt block, and shorter than the covered width.
            needsReinforcement = structureHasSeismicArc && block.IsRalmebex && !block.IsReinforced && block.Role != BlockRole.UShapeBelt && block.Length < coverWidth;

            // Nothing is rated when no cover is found or when the covered width is 300 or less.
            if (!structureHasSeismicArc || coverWidth <= 300.0)
            {
                return false;
            }

            // The span in metres is at least 0.6.
            double approximateMeters = Math.Max(0.6, coverWidth / 1000.0);
            // The allowable deflection is the covered width divided by 200, rounded to 0.1, so
            // 1500 gives 7.5.
            allowableDeflectionMm = Math.Round(coverWidth / 200.0, 1);
            // On curved walls, effects rise by 0.32 times width over radius, with the radius
            // floored at 600 and the rise kept between 4% and 35%. A width of 1500 on a radius of
            // 3000 adds 0.16, giving 1.16.
            double arcFactor = isArc ? 1.0 + Math.Clamp(0.32 * (coverWidth / Math.Max(600.0, arcMetrics.Radius)), 0.04, 0.35) : 1.0;

            if (needsReinforcement)
            {
                // Width bands at 2400 and 1500 choose the supported block type; the same bands
                // choose its capacity and inertia below.
                string supportedTypeName = coverWidth >= 2400
                    ? DaltaZoConstants.BlockTypeSupportedB2_4
                    : (coverWidth >= 1500
                        ? DaltaZoConstants.BlockTypeSupportedB1_5
                        : DaltaZoConstants.BlockTypeSupportedB1_2);
                reabsorbedLoadsList = needsDefaultBelt && structuralSettings.EnableSeismicBeltInUBlocks
                    ? DaltaZoConstants.ReabsorbedLoadsSupportedBlockWithConfinedBelt.Replace("{type}", supportedTypeName)
                    : DaltaZoConstants.ReabsorbedLoadsSupportedBlockBase.Replace("{type}", supportedTypeName);

                // The wall takes 55% of the floor load on a monolithic slab and 80% otherwise. It
                // adds a course self-weight of course height in metres times thickness times 16.
                double slabLoadShare = structuralSettings.SlabType == FloorSlabType.MonolithicConcrete ? 0.55 : 0.8;
                double lineLoad = floorLoad * slabLoadShare + courseSpan / 1000.0 * wallThickness * 16.0;
                // The moment is wL²/8 for a simple span, or wL²/10 when an enabled belt acts,
                // scaled by the arc factor.
                double moment = lineLoad * approximateMeters * approximateMeters / (needsDefaultBelt && structuralSettings.EnableSeismicBeltInUBlocks ? 10.0 : 8.0) * arcFactor;
                double blockCapacity = coverWidth >= 2400 ? 25.9 : (coverWidth >= 1500 ? 13.2 : 5.5);
                double blockInertia = coverWidth >= 2400 ? 7.2e-06 : (coverWidth >= 1500 ? 2.84e-06 : 8.92e-07);
                double bendingStiffness = 2.06e+08 * blockInertia;
                double beltCapacity = 0.0;
                // An enabled belt adds its steel moment capacity and stiffness. Half the
                // longitudinal bar count, but at least 1, is used. Steel with a modulus below
                // 200000 is scaled down, but not below 25%.
                if (structuralSettings.EnableSeismicBeltInUBlocks)
                {
                    double beltBarArea = Math.Max(1, structuralSettings.BeltLongitudinalBarCount / 2) * Math.PI * Math.Pow(structuralSettings.BeltRebarDiameterMm / 1000.0, 2) / 4.0;
                    double beltDepth = Math.Max(0.15, courseSpan / 1000.0 * 0.65);
                    double beltArm = Math.Max(0.1, (beltDepth - 0.035) * 0.85);
                    double beltSteelFactor = Math.Clamp(structuralSettings.BeltRebarElasticModulusMPa / 200000.0, 0.25, 1.0);
                    beltCapacity = beltBarArea * (structuralSettings.BeltRebarStrengthMPa * 1000.0 * beltSteelFactor) * beltArm;
                    bendingStiffness += 9.45e+06 * beltSteelFactor * (wallThickness * 0.55 * Math.Pow(beltDepth, 3) / 12.0);
                }

                double momentRatio = moment / Math.Max(3.0, blockCapacity + beltCapacity);
                // Deflection uses 5wL⁴/384EI with 82% of the load and stiffness floored at 150.
                // Utilization is the worse of the moment and deflection ratios, with capacity
                // floored at 3 and allowable deflection at 1.
                deflectionMm = Math.Round(5.0 * (lineLoad * 0.82 * arcFactor) * Math.Pow(approximateMeters, 4) / (384.0 * Math.Max(150.0, bendingStiffness)) * 1000.0, 2);
                utilizationRatio = Math.Max(momentRatio, deflectionMm / Math.Max(1.0, allowableDeflectionMm));
                return true;
            }

            // && binds before ||, so this branch runs when a belt is needed and enabled, or on a
            // curved wall for a U-shaped belt block directly over the opening.
            if (needsDefaultBelt && structuralSettings.EnableSeismicBeltInUBlocks || isArc && block.Role == BlockRole.UShapeBelt && isDirectCover)
            {
                if (isArc)
                {
                    reabsorbedLoadsList = block.CourseIndex < totalCourses - 1
                        ? DaltaZoConstants.ReabsorbedLoadsArcBeltLowerCourse
                        : DaltaZoConstants.ReabsorbedLoadsArcBeltTopCourse;
                }
                else
                {
                    reabsorbedLoadsList = isDirectCover
                        ? DaltaZoConstants.ReabsorbedLoadsBeltAboveOpening
                        : DaltaZoConstants.ReabsorbedLoadsBelt;
                }

                // Direct cover sends the full floor load to the belt and indirect cover 55%; a
                // monolithic slab cuts it further, to 65% of that. A block height above 50 is used
                // as the belt depth, otherwise the course span.
                double upperBearing = isDirectCover ? 1.0 : 0.55;
                double monolithicBeltSupport = structuralSettings.SlabType == FloorSlabType.MonolithicConcrete ? 0.65 : 1.0;
                double beltRows = block.Height > 50 ? block.Height : courseSpan;
                double beltLoad = floorLoad * upperBearing * monolithicBeltSupport + beltRows / 1000.0 * wallThickness * 20.0;
                double beltMoment = beltLoad * approximateMeters * approximateMeters / 10.0 * arcFactor;
                double beltBarArea = Math.Max(1, structuralSettings.BeltLongitudinalBarCount / 2) * Math.PI * Math.Pow(structuralSettings.BeltRebarDiameterMm / 1000.0, 2) / 4.0;
                double beltVerticalSpan = Math.Max(0.15, beltRows / 1000.0 * 0.65);
                double beltWidthMeters = Math.Max(0.12, wallThickness * 0.55);
                double beltDepth = Math.Max(0.1, (beltVerticalSpan - 0.035) * 0.85);
                double steelScale = Math.Clamp(structuralSettings.BeltRebarElasticModulusMPa / 200000.0, 0.25, 1.0);
                double beltMomentCapacity = Math.Max(3.5, beltBarArea * (structuralSettings.BeltRebarStrengthMPa * 1000.0 * steelScale) * beltDepth);
                // The shear ratio compares the end reaction (half the span load) with a term of
                // 1350 times the belt section plus 8, floored at 12.
                double beltShearRatio = beltLoad * approximateMeters * 0.5 * arcFactor / Math.Max(12.0, 1350.0 * beltWidthMeters * beltDepth + 8.0);
                double beltInertia = beltWidthMeters * Math.Pow(beltVerticalSpan, 3) / 12.0;
                double beltRigidity = Math.Max(120.0, 2.75e+07 * (0.22 + 0.25 * steelScale) * beltInertia);

                // Belt deflection uses a coefficient of 3 instead of 5, with rigidity floored at
                // 120. Utilization is the worst of the moment, shear and deflection ratios.
                deflectionMm = Math.Round(3.0 * (beltLoad * 0.82 * arcFactor) * Math.Pow(approximateMeters, 4) / (384.0 * beltRigidity) * 1000.0, 2);
                utilizationRatio = Math.Max(beltMoment / beltMomentCapacity, Math.Max(beltShearRatio, deflectionMm / Math.Max(1.0, allowableDeflectionMm)));
                return true;
            }

            if (block.IsReinforced && isDirectCover)
            {
                // Blocks at most 65% of a course span tall (course over 250, block over 50) use
                // the average rule. Blocks narrower than 75% of the wall use the narrow rule. Each
                // rule cuts the floor load to 52%, and both together to about 27%.
                bool useAverageRule = courseSpan > 250 && block.Height > 50 && block.Height < courseSpan * 0.65;
                bool hasWeakWidth  = block.Width < structure.Thickness * 0.75;

                reabsorbedLoadsList = useAverageRule ? DaltaZoConstants.BlockTypeIIBlocks : (hasWeakWidth ? DaltaZoConstants.BlockTypeNarrowIBeams : DaltaZoConstants.BlockTypeUBlocks);

                // An enabled seismic belt takes part of the floor load, leaving 42% on a
                // monolithic slab and 52% otherwise.
                double lintelSeismicReduction = structuralSettings.EnableSeismicBeltInUBlocks
                    ? (structuralSettings.SlabType == FloorSlabType.MonolithicConcrete ? 0.42 : 0.52)
                    : 1.0;
                double lintelShearWidthReduction = hasWeakWidth ? 0.52 : 1.0;
                double lintelBendingWidthReduction = useAverageRule ? 0.52 : 1.0;
                double lintelLoadReduction = lintelShearWidthReduction * lintelBendingWidthReduction;
                double lintelLoad = floorLoad * lintelSeismicReduction * lintelLoadReduction + block.Height / 1000.0 * (block.Width / 1000.0) * 18.0;
                double lintelMoment = lintelLoad * approximateMeters * approximateMeters / 8.0 * arcFactor;

                // The catalog's rated load is used when it is above 20. Otherwise the rated load
                // is 38 for blocks at least 500 tall, or 24, times the narrow-width reduction. The
                // capacity moment applies that load over a fixed span of 1.6, so 24 gives 24 ×
                // 2.56 / 8 = 7.68.
                double rsLintelVal = (cat != null && cat.MaxLintelLoadKnPerM > 20) ? cat.MaxLintelLoadKnPerM : (block.Height >= 500 ? 38.0 : 24.0) * lintelShearWidthReduction;
                double rsLintelMoment = rsLintelVal * (1.6 * 1.6) / 8.0;
                // The section is floored at 0.12 by 0.18 in metres before its inertia and rigidity
                // are computed.
                double rsLintelInertia = Math.Max(0.12, block.Width / 1000.0) * Math.Pow(Math.Max(0.18, block.Height / 1000.0), 3) / 12.0;
                double openingLintelRigidity = Math.Max(90.0, 2.025e+06 * rsLintelInertia);

                deflectionMm = Math.Round(5.0 * (lintelLoad * 0.82 * arcFactor) * Math.Pow(approximateMeters, 4) / (384.0 * openingLintelRigidity) * 1000.0, 2);
                utilizationRatio = Math.Max(lintelMoment / Math.Max(1.0, rsLintelMoment), deflectionMm / Math.Max(1.0, allowableDeflectionMm));
                return true;
            }

            // A block meeting none of the three cases returns false with zero utilization and
            // deflection, although the allowable deflection has already been set.
            return false;
        }
    }
}
