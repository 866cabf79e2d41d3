/*
 * Provides the wall geometry used by the structural analysis: frames and distances along straight
 * or arc walls, the stretch of wall each block covers, material defaults for blocks, course
 * elevations, an estimate of the enclosed floor area, and per-wall tributary load widths.
 * BuildBracingSegments is the shared flat representation. Arcs are cut into short chords, so the
 * area scan and the ray casts only ever intersect straight segments. Lengths are in millimetres
 * unless a name says metres; ray distances and tributary widths come back in metres.
 * AssignBlocksAlongWall is the one method that writes into a caller's report: it adds seam hazard
 * markers there and returns seam zones through an out list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using DaltaZo.Constants;
using DaltaZo.Helpers;
using DaltaZo.Models;

namespace DaltaZo.Services.StructuralAnalysis;

public static partial class StructuralAnalysisEngine
{
    /// <summary>
    /// Returns the signed offset from the drawn line to the wall centreline. Exterior alignment
    /// gives half the thickness toward the inward side, Interior gives half the thickness away from
    /// it, and anything else gives zero. A CachedInwardSign of zero counts as positive. Example:
    /// thickness 300, Exterior, inward sign -1 gives -150.
    /// </summary>
    internal static double GetWallCenterlineOffset(LineModel line)
    {
        var inwardSign = line.CachedInwardSign >= 0 ? 1 : -1;
        return line.Alignment switch
        {
            BlockAlignment.Exterior => inwardSign * (line.Thickness * 0.5),
            BlockAlignment.Interior => -inwardSign * (line.Thickness * 0.5),
            _ => 0.0
        };
    }

    /// <summary>
    /// For a regular block with an angled cut, the length is measured along both long edges (local
    /// y = 0 and y = Width) and averaged. Example: spans 0–600 and 0–400 give 500. An average of 10
    /// mm or less is treated as degenerate and falls back to the nominal Length.
    /// </summary>
    internal static double GetBlockLengthMm(BlockModel block)
    {
        if (block.Shape == BlockShapeType.Regular && block.HasAngledCut)
        {
            var lengthAtStart = Math.Max(0.0, block.GetEndXAt(0) - block.GetStartXAt(0));
            var lengthAtEnd = Math.Max(0.0, block.GetEndXAt(block.Width) - block.GetStartXAt(block.Width));
            var averageLength = 0.5 * (lengthAtStart + lengthAtEnd);
            if (averageLength > 10.0)
            {
                return averageLength;
            }
        }

        return block.Length;
    }

    /// <summary>
    /// Yields the point, unit tangent and right normal at a distance along the wall. For arcs the
    /// distance is clamped to [0, ArcLength] and the point is shifted by the centreline offset.
    /// Straight walls are neither clamped nor offset; they reuse the caller's precomputed direction
    /// and normal. Example: start (0,0), direction (1,0), distance 2000 gives point (2000,0).
    /// </summary>
    internal static void GetFrameAtDistance(LineModel line, double distance, double dirX, double dirY, double normalX, double normalY, double startX, double startY,
        out Point point, out double tangentX, out double tangentY, out double rightNormalX, out double rightNormalY)
    {
        if (line.TryGetArcMetrics(out var arcMetrics))
        {
            var offset = GetWallCenterlineOffset(line);
            var clampedDistance = Math.Clamp(distance, 0.0, arcMetrics.ArcLength);
            point = arcMetrics.GetPointAtDistance(clampedDistance, offset);
            (tangentX, tangentY) = arcMetrics.GetTangentAtDistance(clampedDistance);
            (rightNormalX, rightNormalY) = arcMetrics.GetRightNormalAtDistance(clampedDistance);
        }
        else
        {
            point = new Point(startX + dirX * distance, startY + dirY * distance);
            tangentX = dirX;
            tangentY = dirY;
            rightNormalX = normalX;
            rightNormalY = normalY;
        }
    }

    /// <summary>
    /// Forwards every argument unchanged to GetFrameAtDistance.
    /// </summary>
    private static void ExtractCrackAxisOnSection(LineModel line, double distance, double dirX, double dirY, double normalX, double normalY, double startX, double startY,
        out Point point, out double tangentX, out double tangentY, out double rightNormalX, out double rightNormalY)
        => GetFrameAtDistance(line, distance, dirX, dirY, normalX, normalY, startX, startY, out point, out tangentX, out tangentY, out rightNormalX, out rightNormalY);

    /// <summary>
    /// Returns the squared distance from (x, y) to the wall. A wall missing either node returns
    /// double.MaxValue, so it loses every nearest-wall comparison.
    /// </summary>
    internal static double GetDistanceSquaredToLine(LineModel line, double x, double y)
    {
        var startNode = line.StartNode;
        var endNode = line.EndNode;
        if (startNode == null || endNode == null)
        {
            return double.MaxValue;
        }

        // When the arc projection does not succeed, the code falls through to the straight chord
        // between the two nodes.
        if (line.TryGetArcMetrics(out var arcMetrics) &&
            ArcGeometryHelper.TryProjectOntoArc(in arcMetrics, new Point(x, y), 500.0, out _, out _, out var nearestPoint))
        {
            var deltaX = x - nearestPoint.X;
            var deltaY = y - nearestPoint.Y;
            return deltaX * deltaX + deltaY * deltaY;
        }

        return GetPointToSegmentDistanceSquared(x, y, startNode.X, startNode.Y, endNode.X, endNode.Y);
    }

    internal static double ComputeBucklingPhi(double slenderness, double elasticCharacteristic)
    {
        // Masonry with a lower elastic characteristic α is penalised by scaling the slenderness with
        // sqrt(1000/α), with α floored at 200. Example: slenderness 10, α 250 gives 20 and a factor
        // of 1/(1+0.0018·256) ≈ 0.685.
        var effectiveSlenderness = slenderness * Math.Sqrt(1000.0 / Math.Max(200.0, elasticCharacteristic));
        // An effective slenderness of 4 or less means no reduction, and the result never drops
        // below 0.42. Example: effective 40 gives 1/(1+0.0018·1296) ≈ 0.30, which is then clamped
        // up to 0.42.
        return effectiveSlenderness <= 4.0 ? 1.0 : Math.Clamp(1.0 / (1.0 + 0.0018 * Math.Pow(effectiveSlenderness - 4.0, 2.0)), 0.42, 1.0);
    }

    /// <summary>
    /// Every line gets an entry, even if it stays empty; a duplicate line Id makes ToDictionary
    /// throw. A block whose ParentLineId names a listed line goes straight to that line. All other
    /// blocks, including those with an empty or unknown parent, go to the line whose chord is
    /// nearest their Position, so arc curvature is ignored. A block is dropped only when no line
    /// has both nodes.
    /// </summary>
    private static Dictionary<Guid, List<BlockModel>> GroupBlocksByLine(List<LineModel> lines, IEnumerable<BlockModel> blocks)
    {
        var blocksByLine = lines.ToDictionary(line => line.Id, line => new List<BlockModel>());
        foreach (var block in blocks)
        {
            if (block.ParentLineId != Guid.Empty && blocksByLine.TryGetValue(block.ParentLineId, out var lineBlocks))
            {
                lineBlocks.Add(block);
                continue;
            }

            var nearestLine = lines
                .Where(line => line.StartNode != null && line.EndNode != null)
                .OrderBy(line => GetPointToSegmentDistanceSquared(block.Position.X, block.Position.Y, line.StartNode!.X, line.StartNode!.Y, line.EndNode!.X, line.EndNode!.Y))
                .FirstOrDefault();
            if (nearestLine != null)
            {
                blocksByLine[nearestLine.Id].Add(block);
            }
        }

        return blocksByLine;
    }

    /// <summary>
    /// The projection parameter t is clamped to [0, 1], so points beyond either end measure to that
    /// endpoint. A segment with squared length below 1e-6 is treated as a single point. Example:
    /// point (5,5) and segment (0,0)–(10,0) give t 0.5 and a squared distance of 25.
    /// </summary>
    private static double GetPointToSegmentDistanceSquared(double px, double py, double x1, double y1, double x2, double y2)
    {
        var segmentX = x2 - x1;
        var segmentY = y2 - y1;
        var segmentLengthSquared = segmentX * segmentX + segmentY * segmentY;
        if (segmentLengthSquared < 1E-06)
        {
            return (px - x1) * (px - x1) + (py - y1) * (py - y1);
        }

        var t = Math.Clamp(((px - x1) * segmentX + (py - y1) * segmentY) / segmentLengthSquared, 0.0, 1.0);
        return Math.Pow(px - (x1 + t * segmentX), 2.0) + Math.Pow(py - (y1 + t * segmentY), 2.0);
    }

    /// <summary>
    /// Scans the other walls for contacts near either end of this wall. From each contact tuple
    /// returned by EnumerateWallContacts, only the along-wall distance and the contact flag are
    /// used.
    /// </summary>
    private static void DetectEndSupports(LineModel line, bool isArc, ArcCircleMetrics arcMetrics, NodeModel startNode, double dirX, double dirY, double length,
        List<LineModel> lines, Dictionary<Guid, WallStructuralRole> wallRoles, bool includePartitions,
        out bool hasStartSupport, out bool hasEndSupport)
    {
        hasStartSupport = false;
        hasEndSupport = false;
        // The tolerance is at least 350 mm and grows with thickness; for example, thickness 400
        // gives 500. On a wall shorter than twice the tolerance, a single contact can mark both
        // ends.
        var supportTolerance = Math.Max(350.0, line.Thickness * 1.25);
        foreach (var other in lines)
        {
            if (other.Id == line.Id)
            {
                continue;
            }

            var otherStart = other.StartNode;
            var otherEnd = other.EndNode;
            if (otherStart == null || otherEnd == null)
            {
                continue;
            }

            // A wall missing from wallRoles counts as ExteriorLoadBearing, so it can brace even
            // when partitions are excluded.
            var role = wallRoles.GetValueOrDefault(other.Id, WallStructuralRole.ExteriorLoadBearing);
            if (!includePartitions && role == WallStructuralRole.NonBearingPartition)
            {
                continue;
            }

            // Walls with a span under 400 mm are too short to count as support.
            if (other.WallSpanLength < 400.0)
            {
                continue;
            }

            foreach (var (alongDistance, _, _, isContact, _) in EnumerateWallContacts(line, isArc, arcMetrics, startNode, dirX, dirY, length, other, otherStart, otherEnd))
            {
                if (isContact)
                {
                    if (alongDistance <= supportTolerance)
                    {
                        hasStartSupport = true;
                    }

                    if (alongDistance >= length - supportTolerance)
                    {
                        hasEndSupport = true;
                    }
                }
            }

            // Once both ends are supported, the remaining walls cannot change the outcome, so the
            // scan stops.
            if (hasStartSupport && hasEndSupport)
            {
                break;
            }
        }
    }

    private static void DetectFreeWallEnds(LineModel line, bool isArc, ArcCircleMetrics arcMetrics, NodeModel startNode, double dirX, double dirY, double length,
        List<LineModel> lines, Dictionary<Guid, WallStructuralRole> wallRoles, bool isPartition, out bool startIsFree, out bool endIsFree)
    {
        // An end is free when no transverse wall supports it. A partition may be braced by any
        // wall, a bearing wall only by other bearing walls.
        DetectEndSupports(line, isArc, arcMetrics, startNode, dirX, dirY, length, lines, wallRoles, isPartition, out var hasStartSupport, out var hasEndSupport);
        startIsFree = !hasStartSupport;
        endIsFree = !hasEndSupport;
    }

    /// <summary>
    /// Each straight line becomes one node-to-node segment. An arc becomes a chain of chords, one
    /// between each pair of neighbouring sample points. Every segment carries its line Id, so ray
    /// casts can skip the wall they start from. Lines missing a node contribute nothing.
    /// </summary>
    internal static List<BracingSegment> BuildBracingSegments(IEnumerable<LineModel> lines)
    {
        var segments = new List<BracingSegment>();
        foreach (var line in lines)
        {
            if (line.StartNode == null || line.EndNode == null)
            {
                continue;
            }

            if (line.TryGetArcMetrics(out var arcMetrics))
            {
                var arcPoints = ArcGeometryHelper.SampleArcPoints(in arcMetrics, 0.0, 7.5, true, true);
                for (var i = 0; i < arcPoints.Count - 1; i++)
                {
                    segments.Add(new BracingSegment(line.Id, arcPoints[i].X, arcPoints[i].Y, arcPoints[i + 1].X, arcPoints[i + 1].Y));
                }

                continue;
            }

            segments.Add(new BracingSegment(line.Id, line.StartNode.X, line.StartNode.Y, line.EndNode.X, line.EndNode.Y));
        }

        return segments;
    }

    /// <summary>
    /// Forwards to BuildBracingSegments.
    /// </summary>
    private static List<BracingSegment> BuildStructuralBoundarySlots(IEnumerable<LineModel> lines) => BuildBracingSegments(lines);

    private static double GetBlockDensityKgPerM3(BlockModel block, BlockCatalogItem? cat)
    {
        if (cat != null && cat.DensityKgPerM3 > 100.0)
        {
            // RALMEBEX blocks with a catalog density of 1500 or more use 600 instead. Densities of 100
            // or less fall back to the defaults below.
            if (block.IsRalmebex && cat.DensityKgPerM3 >= 1500.0)
            {
                return 600.0;
            }

            return cat.DensityKgPerM3;
        }

        // This default is reached when there is no catalog entry or its density is 100 or less.
        return block.IsRalmebex ? 600.0 : 1400.0;
    }

    private static double GetBlockCompressiveStrengthMPa(BlockModel block, BlockCatalogItem? cat)
    {
        // && binds tighter than ||. Legacy non-RALMEBEX blocks get 3.6 either with no catalog entry, or
        // with an entry near 1.5 MPa (±0.05) and density ≥ 1100.
        if (!block.IsRalmebex && block.BlockSystem == WallBlockSystem.MegaBlock && (cat == null || Math.Abs(cat.CompressiveStrengthMPa - 1.5) < 0.05 && cat.DensityKgPerM3 >= 1100.0))
        {
            return 3.6;
        }

        // Outside the legacy case, a catalog strength above 0.2 MPa is used as-is. Lower or
        // missing values fall back to 1.5 for RALMEBEX and 3.6 otherwise.
        if (cat != null && cat.CompressiveStrengthMPa > 0.2)
        {
            return cat.CompressiveStrengthMPa;
        }

        return block.IsRalmebex ? 1.5 : 3.6;
    }

    /// <summary>
    /// Follows the same precedence as the compressive strength. Legacy non-RALMEBEX MegaBlock units
    /// get 0.42 when there is no catalog entry, or when the entry is within 0.02 of 0.22 MPa with
    /// density ≥ 1100. Otherwise a catalog value above 0.05 is used, and the defaults are 0.22 for
    /// RALMEBEX and 0.42 for everything else.
    /// </summary>
    private static double GetBlockTensileStrengthMPa(BlockModel block, BlockCatalogItem? cat)
    {
        if (!block.IsRalmebex && block.BlockSystem == WallBlockSystem.MegaBlock && (cat == null || Math.Abs(cat.TensileStrengthMPa - 0.22) < 0.02 && cat.DensityKgPerM3 >= 1100.0))
        {
            return 0.42;
        }

        if (cat != null && cat.TensileStrengthMPa > 0.05)
        {
            return cat.TensileStrengthMPa;
        }

        return block.IsRalmebex ? 0.22 : 0.42;
    }

    /// <summary>
    /// Returns bottom, top and height of a course in the wall's local Z; callers add BaseElevationZ
    /// themselves. A height of 0.1 or less is replaced by fallbackHeight. With no courses, the
    /// bottom is course × fallbackHeight; for example, course 3 with fallback 200 spans 600–800.
    /// </summary>
    internal static (double Z0, double Z1, double H) GetCourseBounds(LineModel line, int course, double fallbackHeight)
    {
        var height = line.GetCourseHeight(course);
        if (height <= 0.1)
        {
            height = fallbackHeight;
        }

        var bottom = line.CourseCount > 0 ? line.GetCourseLocalBottomZ(course) : course * fallbackHeight;
        return (bottom, bottom + height, height);
    }

    /// <summary>
    /// Both of these forward unchanged to GetCourseBounds.
    /// </summary>
    private static (double Z0, double Z1, double H) GetCourseStructureBounds(LineModel line, int course, double fallbackHeight) => GetCourseBounds(line, course, fallbackHeight);

    private static (double Z0, double Z1, double H) GetCourseElevationMm(LineModel line, int course, double fallbackHeight) => GetCourseBounds(line, course, fallbackHeight);

    /// <summary>
    /// Projects each block onto the wall's along-axis to get a [start, end] span clamped to [0,
    /// wallLength], and pairs it with its catalog match. Every block is returned in input order,
    /// even when its span is zero. It then finds the vertical joints in each course. Wherever
    /// joints in neighbouring courses sit closer than the minimum overlap, it records two seam
    /// zones and adds one hazard marker per wall face.
    /// </summary>
    private static List<(BlockModel, double Along, double Extent, BlockCatalogItem? Cat)> AssignBlocksAlongWall(LineModel line, List<BlockModel> blocks,
        BlockCatalogService catalog, string wallLabel, double dirX, double dirY, double normalX, double normalY, double startX, double startY, double wallLength,
        double fallbackCourseHeight, int totalCourses, BuildingStructuralReport report, out List<(int Course, double Along)> unbondedSeamZones)
    {
        var spans = new List<(BlockModel, double, double, BlockCatalogItem?)>(blocks.Count);
        var courseSpans = new Dictionary<int, List<(double Start, double End)>>();
        unbondedSeamZones = new List<(int, double)>();
        // With no start node, the method returns empty spans and no zones, and adds no markers.
        if (line.StartNode == null)
        {
            return spans;
        }

        var startNode = line.StartNode;
        var isArc = line.TryGetArcMetrics(out var arcMetrics);
        // Angles are measured from the middle of the arc, so the wrap at ±π cannot split the
        // wall's range.
        var midAngle = isArc ? arcMetrics.StartAngleRad + 0.5 * arcMetrics.SweepAngleRad : 0.0;
        foreach (var block in blocks)
        {
            double spanStart;
            double spanEnd;
            if (isArc)
            {
                var minAlong = double.MaxValue;
                var maxAlong = double.MinValue;
                Point[] worldOutlinePoints = block.GetWorldOutlinePoints();
                for (var i = 0; i < worldOutlinePoints.Length; i++)
                {
                    var pt = worldOutlinePoints[i];
                    // Adding π and wrapping maps the arc middle to π. C#'s % keeps the sign of the
                    // dividend, which is why negative results are corrected below.
                    var relativeAngle = (Math.Atan2(pt.Y - arcMetrics.Center.Y, pt.X - arcMetrics.Center.X) - midAngle + Math.PI) % (Math.PI * 2.0);
                    if (relativeAngle < 0.0)
                    {
                        relativeAngle += Math.PI * 2.0;
                    }

                    // Converts the angular offset from the middle into arc length through the
                    // radius, with SagittaSign setting which angular direction increases distance.
                    // Example: a corner exactly at the mid angle gives relativeAngle π and along =
                    // ArcLength/2.
                    var along = 0.5 * arcMetrics.ArcLength + arcMetrics.Radius * ((relativeAngle - Math.PI) * arcMetrics.SagittaSign);
                    if (along < minAlong)
                    {
                        minAlong = along;
                    }

                    if (along > maxAlong)
                    {
                        maxAlong = along;
                    }
                }

                spanStart = Math.Clamp(minAlong, 0.0, wallLength);
                spanEnd = Math.Clamp(maxAlong, 0.0, wallLength);
            }
            else if (block.Shape == BlockShapeType.Regular && block.HasAngledCut)
            {
                // An angled cut makes the footprint irregular, so every world outline corner is
                // projected onto the wall direction and the minimum and maximum are kept.
                var minAlong = double.MaxValue;
                var maxAlong = double.MinValue;
                var worldOutlinePoints = block.GetWorldOutlinePoints();
                for (var i = 0; i < worldOutlinePoints.Length; i++)
                {
                    var pt = worldOutlinePoints[i];
                    var along = ((pt.X - startNode.X) * dirX) + ((pt.Y - startNode.Y) * dirY);
                    if (along < minAlong)
                    {
                        minAlong = along;
                    }

                    if (along > maxAlong)
                    {
                        maxAlong = along;
                    }
                }

                spanStart = Math.Clamp(minAlong, 0.0, wallLength);
                spanEnd = Math.Clamp(maxAlong, 0.0, wallLength);
            }
            else
            {
                // The footprint is treated as a rotated box anchored at Position. Its negative and
                // positive along-wall components extend the span from the origin's projection.
                // Corner blocks swap axes, placing width along local X and length along local Y.
                // Missing sizes default to 600 for length and the wall thickness for width.
                var isCorner = block.Shape is BlockShapeType.CornerLeft or BlockShapeType.CornerRight;
                var blockLength = block.Length > 0.0 ? block.Length : 600.0;
                var blockWidth = block.Width > 0.0 ? block.Width : line.Thickness;
                var localX = isCorner ? blockWidth : blockLength;
                var localY = isCorner ? blockLength : blockWidth;
                var rotation = block.RotationZ * Math.PI / 180.0;
                var cos = Math.Cos(rotation);
                var sin = Math.Sin(rotation);
                var originAlong = ((block.Position.X - startNode.X) * dirX) + ((block.Position.Y - startNode.Y) * dirY);
                // Example: rotation 0, direction (1,0), length 600, origin along 1200 gives a span
                // of 1200–1800. At 90°, alongFromX is 0 and alongFromY is -300 (width 300), giving
                // 900–1200.
                var alongFromX = ((cos * dirX) + (sin * dirY)) * localX;
                var alongFromY = ((-sin * dirX) + (cos * dirY)) * localY;
                spanStart = Math.Clamp(originAlong + Math.Min(0.0, alongFromX) + Math.Min(0.0, alongFromY), 0.0, wallLength);
                spanEnd = Math.Clamp(originAlong + Math.Max(0.0, alongFromX) + Math.Max(0.0, alongFromY), 0.0, wallLength);
            }

            spans.Add((block, spanStart, spanEnd, catalog.MatchBlockModel(block)));
            // Only spans longer than 5 mm take part in joint detection.
            if (spanEnd - spanStart > 5.0)
            {
                if (!courseSpans.TryGetValue(block.CourseIndex, out var value))
                {
                    courseSpans[block.CourseIndex] = value = new List<(double Start, double End)>();
                }

                value.Add((spanStart, spanEnd));
            }
        }

        // A joint is a block end with another block in the same course starting within 12 mm of
        // it. Ends within edgeMargin of either wall end are skipped; for example, thickness 300
        // gives a margin of 315. Ends for which IsWithinWindowOpening returns true are also
        // skipped, and a joint within 16 mm of one already kept is dropped as a duplicate.
        var seamsByCourse = new Dictionary<int, List<double>>();
        var edgeMargin = line.Thickness + 15.0;
        foreach (var entry in courseSpans)
        {
            var courseIndex = entry.Key;
            var value = entry.Value;
            var seams = new List<double>();
            for (var i = 0; i < value.Count; i++)
            {
                var seamPosition = value[i].End;
                if (seamPosition <= edgeMargin || seamPosition >= wallLength - edgeMargin || IsWithinWindowOpening(line, seamPosition, courseIndex, fallbackCourseHeight))
                {
                    continue;
                }

                var hasNeighbour = false;
                for (var j = 0; j < value.Count; j++)
                {
                    if (i != j && Math.Abs(value[j].Start - seamPosition) <= 12.0)
                    {
                        hasNeighbour = true;
                        break;
                    }
                }

                if (hasNeighbour && !seams.Any(existing => Math.Abs(existing - seamPosition) < 16.0))
                {
                    seams.Add(seamPosition);
                }
            }

            seamsByCourse[courseIndex] = seams;
        }

        // The minimum stagger between joints comes from the project constants, with RALMEBEX walls
        // using their own value. Arcs cap it at 150 mm.
        var minimumOverlap = line.BlockSystem == WallBlockSystem.Ralmebex ? ProjectConstants.RalmebexMinimumSeamOverlap : ProjectConstants.MinimumSeamOverlap;
        if (isArc)
        {
            minimumOverlap = Math.Min(minimumOverlap, 150.0);
        }

        var baseElevationZ = line.BaseElevationZ;
        // Each course is compared only with the one directly above. The pair is skipped when
        // either course has no entry, which happens when none of its spans exceeded 5 mm.
        for (var course = 0; course < totalCourses - 1; course++)
        {
            if (!seamsByCourse.TryGetValue(course, out var lowerSeams) || !seamsByCourse.TryGetValue(course + 1, out var upperSeams))
            {
                continue;
            }

            var (lowerCourseBottom, _, _) = GetCourseBounds(line, course, fallbackCourseHeight);
            var (_, upperCourseTop, _) = GetCourseBounds(line, course + 1, fallbackCourseHeight);
            var hazardStartZ = baseElevationZ + lowerCourseBottom;
            var hazardEndZ = baseElevationZ + upperCourseTop;
            // Markers sit 18 mm outside each face, one per side. They are raised 20 mm above the
            // lower course's bottom and lowered 20 mm below the upper course's top.
            var faceOffset = (line.Thickness * 0.5) + 18.0;
            foreach (var lowerSeam in lowerSeams)
            {
                foreach (var upperSeam in upperSeams)
                {
                    // Joints count as too close when their gap falls short of the minimum by more
                    // than 2 mm. Example: minimum 100, joints at 1200 and 1290 give 90 < 98, so a
                    // zone at 1245 is recorded for both courses. The same zone can appear more
                    // than once when several joint pairs match.
                    var overlap = Math.Abs(lowerSeam - upperSeam);
                    if (overlap >= minimumOverlap - 2.0)
                    {
                        continue;
                    }

                    var zoneAlong = (lowerSeam + upperSeam) * 0.5;
                    unbondedSeamZones.Add((course, zoneAlong));
                    unbondedSeamZones.Add((course + 1, zoneAlong));
                    GetFrameAtDistance(line, lowerSeam, dirX, dirY, normalX, normalY, startX, startY, out var leftPoint, out _, out _, out var leftNormalX, out var leftNormalY);
                    GetFrameAtDistance(line, upperSeam, dirX, dirY, normalX, normalY, startX, startY, out var rightPoint, out _, out _, out var rightNormalX, out var rightNormalY);
                    var sides = new double[2] { -1.0, 1.0 };
                    for (var i = 0; i < sides.Length; i++)
                    {
                        var side = sides[i];
                        report.HazardMarkers3D.Add(new CriticalHazardMarker3D
                        {
                            Kind = HazardMarkerKind.SeamSeparation,
                            Severity = StressSeverity.CriticalFailure,
                            StartPoint = new Point3D(leftPoint.X + leftNormalX * (faceOffset * side), leftPoint.Y + leftNormalY * (faceOffset * side), hazardStartZ + 20.0),
                            EndPoint = new Point3D(rightPoint.X + rightNormalX * (faceOffset * side), rightPoint.Y + rightNormalY * (faceOffset * side), hazardEndZ - 20.0),
                            RadiusOrThicknessMm = 26.0,
                            Description = $"{wallLabel}: Вертикальный шов разрывается между рядами {course + 1} и {course + 2} (сдвиг плотности {overlap:F0} мм < {minimumOverlap:F0} мм)."
                        });
                    }
                }
            }
        }

        return spans;
    }

    /// <summary>
    /// Both of these forward to EstimateEnclosedArea.
    /// </summary>
    private static double CalculateFootprintAreaM2(List<LineModel> lines) => EstimateEnclosedArea(lines);

    private static double CalculateSequenceAreaM2(List<LineModel> lines) => EstimateEnclosedArea(lines);

    /// <summary>
    /// Estimates plan area in m² by scanning the wall segments with 120 horizontal strips. The
    /// result is rounded to one decimal.
    /// </summary>
    private static double EstimateEnclosedArea(List<LineModel> lines)
    {
        var segments = BuildBracingSegments(lines);
        if (segments.Count == 0)
        {
            return 0.0;
        }

        var minX = double.MaxValue;
        var maxX = double.MinValue;
        var minY = double.MaxValue;
        var maxY = double.MinValue;
        foreach (var segment in segments)
        {
            minX = Math.Min(minX, Math.Min(segment.X1, segment.X2));
            maxX = Math.Max(maxX, Math.Max(segment.X1, segment.X2));
            minY = Math.Min(minY, Math.Min(segment.Y1, segment.Y2));
            maxY = Math.Max(maxY, Math.Max(segment.Y1, segment.Y2));
        }

        // Each side of the bounding box is floored at 3 m. Example: an 8 m × 2 m extent gives 8 ×
        // 3 = 24 m². If the box is under 1200 mm tall, the strips would be thinner than 10 mm, so
        // this box area is returned instead.
        var boundingArea = Math.Max(3.0, (maxX - minX) / 1000.0) * Math.Max(3.0, (maxY - minY) / 1000.0);
        var stripHeight = (maxY - minY) / 120.0;
        if (stripHeight < 10.0)
        {
            return Math.Round(boundingArea, 1);
        }

        var enclosedArea = 0.0;
        for (var i = 0; i < 120; i++)
        {
            var y = minY + ((i + 0.5) * stripHeight);
            var crossings = new List<double>();
            foreach (var segment in segments)
            {
                // The half-open test counts a vertex shared by two segments only once. Horizontal
                // segments never match.
                if (segment.Y1 <= y && segment.Y2 > y ||
                    segment.Y2 <= y && segment.Y1 > y)
                {
                    crossings.Add(segment.X1 + (((y - segment.Y1) / (segment.Y2 - segment.Y1)) * (segment.X2 - segment.X1)));
                }
            }

            if (crossings.Count < 2)
            {
                continue;
            }

            crossings.Sort();
            var walls = new List<double> { crossings[0] };
            for (var j = 1; j < crossings.Count; j++)
            {
                // Crossings within 350 mm of the last kept crossing are merged, so the two faces
                // of one wall or closely parallel lines collapse into one wall.
                if (crossings[j] - walls[^1] > 350.0)
                {
                    walls.Add(crossings[j]);
                }
            }

            // With exactly two walls, the whole gap counts if it exceeds 200 mm. With more walls,
            // a gap over 150 mm counts only if its midpoint has walls both above and below it.
            if (walls.Count == 2 && walls[1] - walls[0] > 200.0)
            {
                enclosedArea += (walls[1] - walls[0]) * stripHeight;
            }
            else if (walls.Count > 2)
            {
                for (var k = 0; k < walls.Count - 1; k++)
                {
                    var gap = walls[k + 1] - walls[k];
                    if (gap > 150.0 && IsEnclosedVertically((walls[k] + walls[k + 1]) * 0.5, y, segments))
                    {
                        enclosedArea += gap * stripHeight;
                    }
                }
            }
        }

        var enclosedAreaM2 = enclosedArea / 1000000.0;
        // Falls back to the bounding area when the scanned area is 3 m² or less, or more than 5 %
        // above the bounding area.
        if (!(enclosedAreaM2 > 3.0) || !(enclosedAreaM2 <= boundingArea * 1.05))
        {
            return Math.Round(boundingArea, 1);
        }

        return Math.Round(enclosedAreaM2, 1);
    }

    /// <summary>
    /// Returns true once segments have been found both at or above y - 100 and at or below y + 100
    /// at column x. A single segment within 100 mm of y satisfies both checks at once.
    /// </summary>
    private static bool IsEnclosedVertically(double x, double y, List<BracingSegment> segments)
    {
        var hasAbove = false;
        var hasBelow = false;
        foreach (var segment in segments)
        {
            var rangeStart = Math.Min(segment.X1, segment.X2) - 250.0;
            var rangeEnd = Math.Max(segment.X1, segment.X2) + 250.0;
            // Only segments whose X range, widened by 250 mm on each side, contains x are
            // considered. Segments with 40 mm or less of horizontal extent are skipped, which also
            // keeps the division below away from zero.
            if (x < rangeStart || x > rangeEnd || !(Math.Abs(segment.X2 - segment.X1) > 40.0))
            {
                continue;
            }

            // The segment's Y is interpolated at x, with the parameter clamped so points past the
            // ends take the endpoint's Y.
            var segmentY = segment.Y1 + (Math.Clamp((x - segment.X1) / (segment.X2 - segment.X1), 0.0, 1.0) * (segment.Y2 - segment.Y1));
            if (segmentY >= y - 100.0)
            {
                hasAbove = true;
            }

            if (segmentY <= y + 100.0)
            {
                hasBelow = true;
            }

            if (hasAbove && hasBelow)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Assigns each bearing wall a tributary slab width in metres. Widths are sampled at five
    /// points along the wall by casting rays to both sides. The result maps line Id to width. Lines
    /// with a missing node or shorter than 200 mm get no entry; partitions get 0 when roles are
    /// supplied.
    /// </summary>
    private static Dictionary<Guid, double> ComputeWallSpatialLoadShares(List<LineModel> lines, double targetTotal, ProjectStructuralSettings settings,
        Dictionary<Guid, WallStructuralRole>? wallRoles = null)
    {
        var result = new Dictionary<Guid, double>();
        var tributaryWidths = new Dictionary<Guid, double>();
        var lineLengths = new Dictionary<Guid, double>();
        ReadOnlySpan<double> sampleFractions = new[] { 0.2, 0.35, 0.5, 0.65, 0.8 };
        // When roles are supplied, only non-partition walls are ray targets. If that leaves none,
        // every line is used.
        var bearingLines = wallRoles != null ? lines.Where(line => wallRoles.GetValueOrDefault(line.Id, WallStructuralRole.ExteriorLoadBearing) != WallStructuralRole.NonBearingPartition).ToList() : lines;
        if (bearingLines.Count == 0)
        {
            bearingLines = lines;
        }

        var segments = BuildBracingSegments(bearingLines);
        foreach (var lineModel in lines)
        {
            if (lineModel.StartNode == null || lineModel.EndNode == null)
            {
                continue;
            }

            if (wallRoles != null && wallRoles.GetValueOrDefault(lineModel.Id, WallStructuralRole.ExteriorLoadBearing) == WallStructuralRole.NonBearingPartition)
            {
                result[lineModel.Id] = 0.0;
                continue;
            }

            var isArc = lineModel.TryGetArcMetrics(out var arcMetrics);
            var length = isArc ? arcMetrics.ArcLength : lineModel.ChordLength;
            if (length < 200.0)
            {
                continue;
            }

            var lengthM = length / 1000.0;
            lineLengths[lineModel.Id] = lengthM;
            var startNode = lineModel.StartNode;
            var endNode = lineModel.EndNode;
            var dirX = endNode.X - startNode.X;
            var dirY = endNode.Y - startNode.Y;
            // The chord is floored at 1 mm so that normalising a zero-length wall cannot divide by
            // zero.
            var chord = Math.Max(1.0, Math.Sqrt((dirX * dirX) + (dirY * dirY)));
            dirX /= chord;
            dirY /= chord;
            var widthSum = 0.0;
            var widthSamples = 0;
            foreach (var fraction in sampleFractions)
            {
                double sampleX;
                double sampleY;
                double normalX;
                double normalY;
                if (isArc)
                {
                    var angleAtFraction = arcMetrics.GetAngleAtFraction(fraction);
                    var pointAtAngle = arcMetrics.GetPointAtAngle(angleAtFraction, 0.0);
                    sampleX = pointAtAngle.X;
                    sampleY = pointAtAngle.Y;
                    (normalX, normalY) = arcMetrics.GetRightNormalAtAngle(angleAtFraction);
                }
                else
                {
                    sampleX = startNode.X + (dirX * (length * fraction));
                    sampleY = startNode.Y + (dirY * (length * fraction));
                    // Rays go both ways along this normal, so its orientation does not affect the
                    // width.
                    normalX = -dirY;
                    normalY = dirX;
                }

                var spanRight = CastRayToNearestSegment(sampleX, sampleY, normalX, normalY, lineModel.Id, segments);
                var spanLeft = CastRayToNearestSegment(sampleX, sampleY, -normalX, -normalY, lineModel.Id, segments);
                // Each side contributes only when its nearest wall is farther than 0.4 m. Samples
                // with a combined width of 0.1 m or less are left out of the average.
                var width = (spanRight > 0.4 ? GetTributaryWidth(lengthM, spanRight, settings.SlabType) : 0.0) + (spanLeft > 0.4 ? GetTributaryWidth(lengthM, spanLeft, settings.SlabType) : 0.0);
                if (width > 0.1)
                {
                    widthSum += width;
                    widthSamples++;
                }
            }

            // Without any valid sample, the width defaults to 1.8 m; the average is then clamped
            // to 0.7–6.5 m.
            tributaryWidths[lineModel.Id] = Math.Clamp(widthSamples > 0 ? widthSum / widthSamples : 1.8, 0.7, 6.5);
        }

        var total = tributaryWidths.Sum(pair => pair.Value * lineLengths[pair.Key]);
        // Scales all widths so that the sum of width × length moves toward targetTotal, with the
        // scale clamped to 0.75–1.45 and skipped when the sum is 1 or less. Example: two 5 m walls
        // with widths 2 and 3 sum to 25; a target of 30 gives scale 1.2, hence 2.4 and 3.6.
        var scale = total > 1.0 ? Math.Clamp(targetTotal / total, 0.75, 1.45) : 1.0;
        foreach (var item in tributaryWidths)
        {
            result[item.Key] = Math.Round(item.Value * scale, 2);
        }

        return result;
    }

    /// <summary>
    /// Takes wall length and span in metres and returns a width in metres.
    /// </summary>
    internal static double GetTributaryWidth(double wallLength, double span, FloorSlabType slabType)
    {
        if (slabType == FloorSlabType.MonolithicConcrete)
        {
            // Example: a 6 m wall with a 4 m span gives 1 - 4/12 ≈ 0.667 and a width of 2 × 0.667
            // ≈ 1.33. A wall shorter than its span gets a quarter of its own length, at least 0.5.
            return wallLength < span
                ? Math.Max(0.5, wallLength * 0.25)
                : span * 0.5 * Math.Clamp(1.0 - span / (2.0 * Math.Max(0.5, wallLength)), 0.5, 0.9);
        }

        // For other slab types, a wall shorter than 0.85 × span carries 0.22 × span, otherwise
        // half the span. Example: span 5 with wall 4 (< 4.25) gives 1.1.
        return wallLength < span * 0.85 ? span * 0.22 : span * 0.5;
    }

    /// <summary>
    /// Intersects the ray with each segment using 2D cross products and returns the nearest hit in
    /// metres, or 0 when there is none. Segments of the excluded line and segments parallel to the
    /// ray are skipped.
    /// </summary>
    internal static double CastRayToNearestSegment(double originX, double originY, double dirX, double dirY, Guid excludedLineId, List<BracingSegment> segments)
    {
        var nearest = double.MaxValue;
        foreach (var item in segments)
        {
            if (item.LineId == excludedLineId)
            {
                continue;
            }

            var segmentX = item.X2 - item.X1;
            var segmentY = item.Y2 - item.Y1;
            var denominator = (dirX * segmentY) - (dirY * segmentX);
            if (Math.Abs(denominator) < 1E-06)
            {
                continue;
            }

            var offsetX = item.X1 - originX;
            var offsetY = item.Y1 - originY;
            var rayDistance = ((offsetX * segmentY) - (offsetY * segmentX)) / denominator;
            var segmentParameter = ((offsetX * dirY) - (offsetY * dirX)) / denominator;
            // Hits nearer than 450 mm or at 25 m and beyond are ignored. The segment parameter may
            // stray 3 % past either end, so rays passing through joints between chords still
            // register.
            if (rayDistance > 450.0 && rayDistance < 25000.0 && segmentParameter >= -0.03 && segmentParameter <= 1.03 && rayDistance < nearest)
            {
                nearest = rayDistance;
            }
        }

        if (!(nearest < 25000.0))
        {
            return 0.0;
        }

        return nearest / 1000.0;
    }

    /// <summary>
    /// Forwards to CastRayToNearestSegment.
    /// </summary>
    private static double GetStructuralBoundaryCoverage(double originX, double originY, double dirX, double dirY, Guid excludedLineId, List<BracingSegment> segments)
        => CastRayToNearestSegment(originX, originY, dirX, dirY, excludedLineId, segments);

    /// <summary>
    /// Returns 0.6 when the wall has no openings list. When along lies within an opening's
    /// horizontal range, the first such opening decides: the result is the larger of the course
    /// height and the opening elevation above the course bottom. Example: bottom 1200, height 200,
    /// elevation 2100 gives 0.9. Otherwise the result is the course height, converted to metres.
    /// </summary>
    private static double GetMasonryHeightAboveMeters(LineModel line, double along, int course, double fallbackCourseHeight)
    {
        var (bottom, _, height) = GetCourseBounds(line, course, fallbackCourseHeight);
        if (line.Openings == null)
        {
            return 0.6;
        }

        foreach (var opening in line.Openings)
        {
            if (along >= opening.DistanceFromStart && along <= opening.DistanceFromStart + opening.Width)
            {
                return Math.Max(height, opening.Elevation - bottom) / 1000.0;
            }
        }

        return height / 1000.0;
    }

    /// <summary>
    /// Returns false when the wall has no openings list. Otherwise it returns true only if some
    /// window's horizontal range contains along and along also lies inside the bounds derived from
    /// this course's bottom and top.
    /// </summary>
    private static bool IsWithinWindowOpening(LineModel line, double along, int course, double fallbackCourseHeight)
    {
        if (line.Openings == null)
        {
            return false;
        }

        var (bottom, top, _) = GetCourseBounds(line, course, fallbackCourseHeight);
        return line.Openings.Any(opening => opening.Type == OpeningType.Window && along > bottom + 150.0 && along < top - 800.0 && along >= opening.DistanceFromStart && along <= opening.DistanceFromStart + opening.Width);
    }
}
