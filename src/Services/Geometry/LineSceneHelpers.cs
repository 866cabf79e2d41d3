/*
 * Measures the masonry bond of walls drawn as lines by finding the vertical joints between blocks
 * in each course. CalculatePhysicalSeams takes an anchor offset from GetEffectiveAnchorCoordinate
 * and opening positions from GetOpeningSeams, and projects each block's footprint onto a reference
 * line parallel to the wall. It merges block edges into per-course seams through AddSeam and
 * records the block spans each course covers. Overlapping spans become overlap records, and seams
 * in adjacent courses closer than the minimum overlap become collision records. Seam objects are
 * shared and mutated along the way: AddSeam rewrites their labels and golden flag, and the
 * collision pass raises their scores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DaltaZo.Constants;
using DaltaZo.Models;
using DaltaZo.Services.Optimization;

namespace DaltaZo.Services.Geometry;

/// <summary>
/// Stateless helpers; every result is built from the line and block models passed in, plus catalog
/// and UI text lookups.
/// </summary>
internal static class LineSceneHelpers
{
    /// <summary>
    /// Block length along the wall, used as the default unit when a block has no length of its own.
    /// </summary>
    public static double GetPreferredUnitLength(LineModel line)
    {
        // Asks the catalog for a regular wall block matching the line's system and thickness; a
        // missing item or a non-positive length falls through to the constants.
        var catalogItem = Services.BlockCatalogService.Instance.ResolveCatalogItemForGenerator(
            line.BlockSystem,
            line.Thickness,
            BlockRole.Wall,
            BlockShapeType.Regular,
            false);

        if (catalogItem != null && catalogItem.Length > 0)
        {
            return catalogItem.Length;
        }

        // RALMEBEX lines get their own constant; every other system shares the regular block
        // length.
        return line.BlockSystem == WallBlockSystem.Ralmebex
            ? ProjectConstants.RalmebexBlockLength
            : ProjectConstants.RegularBlockLength;
    }

    /// <summary>
    /// Smallest horizontal distance allowed between seams in adjacent courses before SeamsCollide
    /// reports them.
    /// </summary>
    public static double GetPreferredMinimumOverlap(LineModel line)
    {
        // Only RALMEBEX lines use the system-specific value and the half-unit cap below.
        if (line.BlockSystem != WallBlockSystem.Ralmebex)
        {
            return ProjectConstants.MinimumSeamOverlap;
        }

        var unitLength = GetPreferredUnitLength(line);
        // The minimum is capped at half the unit length, so with a 400 unit it can never exceed
        // 200, whatever the RALMEBEX constant holds.
        return Math.Min(ProjectConstants.RalmebexMinimumSeamOverlap, unitLength / 2.0);
    }

    /// <summary>
    /// Collects every line once, taking contour lines first and then free lines, so the first
    /// occurrence of an Id decides the position in the result.
    /// </summary>
    public static List<LineModel> GetTargetLines(ProjectDocument document)
    {
        var targets = new List<LineModel>();
        // Add returns false for an Id already seen, which drops a line that appears both in a
        // contour and in the document's own list.
        var addedIds = new HashSet<Guid>();

        if (document.Contours is not null)
        {
            foreach (var contour in document.Contours)
            {
                if (contour.Lines is not null)
                {
                    foreach (var line in contour.Lines)
                    {
                        if (addedIds.Add(line.Id))
                        {
                            targets.Add(line);
                        }
                    }
                }
            }
        }

        // Either collection may be null; a null one just contributes nothing.
        if (document.Lines is not null)
        {
            foreach (var line in document.Lines)
            {
                if (addedIds.Add(line.Id))
                {
                    targets.Add(line);
                }
            }
        }

        return targets;
    }

    /// <summary>
    /// Fills four outputs for one line, course by course. All outputs start empty, and they stay
    /// empty when the line lacks a start or end node. Positions are measured along the line from
    /// its start node. Golden seams from openings and block edges share one map per course, keyed
    /// by rounded position. Collisions are computed only after every course has been processed,
    /// because each comparison needs two neighbouring courses.
    /// </summary>
    public static void CalculatePhysicalSeams(
        LineModel line,
        List<BlockModel> lineBlocks,
        int courseCount,
        double cosTheta,
        double sinTheta,
        double lineLength,
        int wallLength,
        double anchorCoordinate,
        List<OpeningGoldenSeam> openingSeams,
        double minimumOverlap,
        out Dictionary<int, List<PhysicalSeam>> physicalSeams,
        out Dictionary<int, List<CourseBlockSpan>> courseSpans,
        out List<BlockOverlapInfo> blockOverlaps,
        out List<SeamCollisionInfo> seamCollisions)
    {
        physicalSeams = new Dictionary<int, List<PhysicalSeam>>();
        courseSpans = new Dictionary<int, List<CourseBlockSpan>>();
        blockOverlaps = new List<BlockOverlapInfo>();
        seamCollisions = new List<SeamCollisionInfo>();

        // Outputs are already assigned, so this early exit still leaves the caller with valid
        // empty collections.
        if (line.StartNode == null || line.EndNode == null) return;

        // Used only as the default length for blocks whose Length is not set.
        var unitLength = LineSceneHelpers.GetPreferredUnitLength(line);
        // True unless the line's plane is in SteppedLevel mode; a missing plane also counts as
        // true.
        var isStepping = !(line.Plane != null && line.Plane.RelationMode == Models.PlaneRelationMode.SteppedLevel);

        // A course's map lets later steps find a seam by position; its values are sorted only
        // after all blocks have been added.
        for (var courseIndex = 0; courseIndex < courseCount; courseIndex++)
        {
            var courseSeams = new Dictionary<int, PhysicalSeam>();
            var allCourseBlocks = new List<CourseBlockSpan>();
            
            var height = line.GetCourseHeight(courseIndex);
            var absoluteCourseBottomZ = line.GetCourseAbsoluteBottomZ(courseIndex);
            var absoluteCourseTopZ = absoluteCourseBottomZ + height;

            // 1. Добавляем Золотые швы проёмов
            foreach (var goldSeam in openingSeams.Where(seam => courseIndex >= seam.StartCourse && courseIndex <= seam.EndCourse))
            {
                // The opening position is rounded to whole units so it can share the integer key
                // space with block edges.
                var pos = (int)Math.Round(goldSeam.Position);
                // Opening seams within 5 of either end of the line are dropped, since those
                // positions are wall ends rather than joints.
                if (pos > 5 && pos < lineLength - 5)
                {
                    var normalizedName = $"[{goldSeam.OpeningName}]";

                    // A second opening edge at the same rounded position reuses the seam and takes
                    // the later opening's label.
                    if (!courseSeams.TryGetValue(pos, out var existingGoldSeam))
                    {
                        courseSeams[pos] = new PhysicalSeam
                        {
                            Position = pos,
                            CourseIndex = courseIndex,
                            IsGolden = true,
                            Description = normalizedName
                        };
                    }
                    else
                    {
                        // Golden opening seams start with no connected blocks; block edges that
                        // fall within AddSeam's tolerance attach to them later.
                        existingGoldSeam.IsGolden = true;
                        existingGoldSeam.Description = normalizedName;
                    }
                }
            }

            // 2. Собираем спаны всех блоков этого ряда
            foreach (var b in lineBlocks)
            {
                var isOwnBlock = b.ParentLineId == line.Id;
                if (!isOwnBlock)
                {
                    // Foreign blocks on a different plane are ignored here, but only when both
                    // plane ids are set and the condition above is true.
                    if (isStepping && b.PlaneId != Guid.Empty && line.PlaneId != Guid.Empty && b.PlaneId != line.PlaneId)
                    {
                        continue;
                    }

                    // Foreign blocks are selected by height, not course index. With a course from
                    // 0 to 250, a block with its bottom at 245 is skipped because 245 >= 250 - 5;
                    // the 5-unit margin ignores blocks that merely touch the course.
                    var blockHeight = b.Height > 0 ? b.Height : height;
                    var blockBottom = b.Position.Z;
                    var blockTop = blockBottom + blockHeight;
                    // A block without its own height is assumed to be as tall as the current
                    // course.
                    if (blockBottom >= absoluteCourseTopZ - 5.0 ||
                        blockTop <= absoluteCourseBottomZ + 5.0)
                        continue;
                }
                else
                {
                    if (b.CourseIndex != courseIndex) continue;
                }

                // Empty bounds mean the reference line at the anchor offset does not cross this
                // block's footprint, so the block adds nothing to this course.
                var bounds = LineSceneHelpers.GetBlockBodyBoundsOnLine(
                    line,
                    b,
                    cosTheta,
                    sinTheta,
                    anchorCoordinate,
                    unitLength);

                if (bounds.Count == 0) continue;

                var bMin = bounds.Min();
                var bMax = bounds.Max();
                // Edges of foreign, non-regular or locked blocks are golden from the start,
                // because the generator does not move them.
                var isGoldenEdge = !isOwnBlock ||
                                   b.Shape != BlockShapeType.Regular ||
                                   b.IsLocked;
                
                // Spans are clamped to the wall, so a corner block reaching past the start yields
                // a span from 0.
                var bStart = Math.Max(0, bMin);
                var bEnd = Math.Min(wallLength, bMax);
                
                if (bEnd - bStart > 2)
                {
                    // An own reinforced block that repeats an existing own reinforced span within
                    // 2 units at both ends is not added again when the two fit side by side within
                    // the thickness (for example two 150-wide blocks in a 300 wall) or do not
                    // share height. Its edges still feed the seams below.
                    bool exists = isOwnBlock && b.IsReinforced && allCourseBlocks.Any(span => 
                        span.IsOwnBlock && 
                        span.Block.IsReinforced && 
                        Math.Abs(span.StartPos - bStart) <= 2 && 
                        Math.Abs(span.EndPos - bEnd) <= 2 && 
                        (span.Block.Width + b.Width <= line.Thickness + 2.0 || LineSceneHelpers.AreVerticallySeparated(span.Block, b, height)));
                        
                    if (!exists)
                    {
                        allCourseBlocks.Add(new CourseBlockSpan
                        {
                            Block = b,
                            CourseIndex = courseIndex,
                            StartPos = bStart,
                            EndPos = bEnd,
                            IsOwnBlock = isOwnBlock
                        });
                    }
                }

                // A footprint that touches the reference line at a single point yields one edge
                // instead of two.
                var edges = bMin == bMax ? new[] { bMin } : new[] { bMin, bMax };
                foreach (var edge in edges)
                {
                    // Edges within 1 unit of either end of the line are wall ends, not joints.
                    if (edge <= 1 || edge >= lineLength - 1) continue;

                    // For RALMEBEX, edges inside the corner zone at either end are not seams. With a
                    // thickness of 300 the zone is max(300, 400) + 10 = 410 from each end.
                    var safeCornerLimit = Math.Max(line.Thickness, 400.0) + 10.0;
                    if (line.BlockSystem == WallBlockSystem.Ralmebex && (edge <= safeCornerLimit || edge >= wallLength - safeCornerLimit)) continue;

                    // ШВЫ НЕ ВКЛЮЧАЮТ ПРОЁМЫ И УГЛОВЫЕ СОПРЯЖЕНИЯ! Только реальные стыки тел блоков.
                    AddSeam(courseSeams, b, courseIndex, edge, isOwnBlock, isGoldenEdge);
                }
            }

            // Sort course spans by start pos
            allCourseBlocks = allCourseBlocks.OrderBy(span => span.StartPos).ToList();
            // Sorting by start position gives CalculateBlockOverlaps a left-to-right order.
            courseSpans[courseIndex] = allCourseBlocks;

            // 3. Расчет нахлестов блоков внутри ряда
            LineSceneHelpers.CalculateBlockOverlaps(line.Id, courseIndex, height, allCourseBlocks, blockOverlaps);

            // Сохраняем отсортированный список швов
            var sortedCourseSeams = courseSeams.Values.OrderBy(s => s.Position).ToList();
            
            // Швы с одним блоком, не относящиеся к проёму или углу, помечаем как золотые
            foreach (var s in sortedCourseSeams)
            {
                // A seam touched by only one block, and not labelled as an opening or generator
                // corner, is relabelled as a corner-system contact and marked golden.
                if (s.ConnectedBlockIds.Count == 1 && 
                    !s.Description.Contains(Services.UiText.Get("OpeningFallback")) &&
                    !s.Description.Contains(Services.UiText.Get("GeneratorCornerFallback")))
                {
                    s.IsGolden = true;
                    s.Description = Services.UiText.Get("CornerSystemContact");
                }
            }
            
            // Only seams joining two or more blocks, or labelled with the opening text, are kept
            // as the course's physical seams; all others stay out of the collision pass.
            physicalSeams[courseIndex] = sortedCourseSeams
                .Where(s => s.ConnectedBlockIds.Count >= 2 || s.Description.Contains(Services.UiText.Get("OpeningFallback")))
                .ToList();
        }

        // Calculate seam collisions between adjacent courses
        CalculateSeamCollisions(
            line.Id,
            courseCount,
            minimumOverlap,
            physicalSeams,
            seamCollisions);
    }

    /// <summary>
    /// Returns the rounded along-line positions where the block footprint meets the line offset by
    /// anchorCoordinate from the wall axis. Corner shapes swap length and width, so their footprint
    /// is rotated a quarter turn against a regular block's.
    /// </summary>
    private static List<int> GetBlockBodyBoundsOnLine(
        LineModel line,
        BlockModel b,
        double cosTheta,
        double sinTheta,
        double anchorCoordinate,
        double unitLength)
    {
        // A missing length defaults to half the unit, and a missing width to the wall thickness.
        var length = b.Length > 0 ? b.Length : unitLength / 2.0;
        var width = b.Width > 0 ? b.Width : line.Thickness;
        var isCorner = b.Shape == BlockShapeType.CornerLeft || b.Shape == BlockShapeType.CornerRight;

        // qlen is the footprint's local X extent and qwid its local Y extent.
        var qlen = isCorner ? width : length;
        var qwid = isCorner ? length : width;

        // Rotation about Z (in degrees, as WPF uses) runs before translation, so the block pivots
        // about its own origin, which then lands at Position.
        var group = new System.Windows.Media.Media3D.Transform3DGroup();
        group.Children.Add(new System.Windows.Media.Media3D.RotateTransform3D(
            new System.Windows.Media.Media3D.AxisAngleRotation3D(new System.Windows.Media.Media3D.Vector3D(0, 0, 1), b.RotationZ)));
        group.Children.Add(new System.Windows.Media.Media3D.TranslateTransform3D(b.Position.X, b.Position.Y, 0));

        var pts = new[]
        {
            group.Transform(new System.Windows.Media.Media3D.Point3D(0, 0, 0)),
            group.Transform(new System.Windows.Media.Media3D.Point3D(qlen, 0, 0)),
            group.Transform(new System.Windows.Media.Media3D.Point3D(qlen, qwid, 0)),
            group.Transform(new System.Windows.Media.Media3D.Point3D(0, qwid, 0))
        };

        var intersections = new List<int>();
        var startX = line.StartNode.X;
        var startY = line.StartNode.Y;

        // Own blocks thinner than the wall get a wider 5-unit tolerance, so a reference line
        // passing at or just beside one of their faces still counts as crossing them.
        var epsilon = b.ParentLineId == line.Id && b.Width < line.Thickness - 1.0 ? 5.0 : 0.0001;

        // Walks the four footprint edges, closing the loop from the last corner back to the first.
        for (var i = 0; i < 4; i++)
        {
            var p1 = pts[i];
            var p2 = pts[(i + 1) % 4];
            var dist1 = (p1.X - startX) * -sinTheta + (p1.Y - startY) * cosTheta - anchorCoordinate;
            var dist2 = (p2.X - startX) * -sinTheta + (p2.Y - startY) * cosTheta - anchorCoordinate;

            // dist is the signed offset across the wall from the reference line. The edge
            // qualifies when its ends lie on opposite sides (non-positive product within epsilon)
            // or when either end lies on the line.
            if (dist1 * dist2 <= epsilon || Math.Abs(dist1) <= epsilon || Math.Abs(dist2) <= epsilon)
            {
                var p1Along = (p1.X - startX) * cosTheta + (p1.Y - startY) * sinTheta;
                var p2Along = (p2.X - startX) * cosTheta + (p2.Y - startY) * sinTheta;

                // An edge parallel to the reference line contributes both of its endpoints.
                if (Math.Abs(dist1 - dist2) < 0.0001)
                {
                    intersections.Add((int)Math.Round(p1Along));
                    intersections.Add((int)Math.Round(p2Along));
                }
                else
                {
                    // Linear interpolation by distance: with ends at along 0 and 400 and offsets
                    // -100 and 300, the crossing is at 0 + 400 * 100 / 400 = 100.
                    var absDist1 = Math.Abs(dist1);
                    var absDist2 = Math.Abs(dist2);
                    var intersectAlong = p1Along + (p2Along - p1Along) * absDist1 / (absDist1 + absDist2);
                    intersections.Add((int)Math.Round(intersectAlong));
                }
            }
        }

        // A corner lying on the line is reported by both edges that meet there, so duplicates are
        // removed.
        return intersections.Distinct().ToList();
    }

    /// <summary>
    /// Merges one block edge into the course's seam map. A seam within 2 units is reused, so an
    /// edge at 1202 joins an existing seam at 1200, while one at 1203 starts a new seam.
    /// </summary>
    private static void AddSeam(
        Dictionary<int, PhysicalSeam> courseSeams,
        BlockModel b,
        int courseIndex,
        int pos,
        bool isOwnBlock,
        bool isGoldenEdge)
    {
        var tolerance = 2;
        // int.MinValue serves as the "no seam nearby" marker; the range check of the caller keeps
        // real positions positive.
        var existingPosition = courseSeams.Keys.FirstOrDefault(p => Math.Abs(p - pos) <= tolerance, int.MinValue);

        // The label for a new seam takes the first of these that applies: locked fragment, foreign
        // reserve block, golden gap, or ordinary range seam.
        var newDescription = b.IsLocked ? UiText.Get("LockedFragmentFallback") :
                             !isOwnBlock ? UiText.Get("ReserveBlockFallback") :
                             isGoldenEdge ? UiText.Get("GapSeamFallback") :
                             UiText.Get("RangeSeamFallback");

        if (existingPosition == int.MinValue)
        {
            var seam = new PhysicalSeam
            {
                Position = pos,
                CourseIndex = courseIndex,
                IsGolden = isGoldenEdge,
                Description = newDescription
            };
            seam.ConnectedBlockIds.Add(b.Id);
            courseSeams[pos] = seam;
            return;
        }

        var existing = courseSeams[existingPosition];
        
        // A golden edge makes the seam golden. Locked blocks always set their label; other golden
        // edges set one unless the seam already names an opening, corner or locked fragment.
        if (isGoldenEdge)
        {
            existing.IsGolden = true;
            if (b.IsLocked)
            {
                existing.Description = UiText.Get("LockedFragmentFallback");
            }
            else if (!existing.Description.Contains(UiText.Get("OpeningFallback")) &&
                     !existing.Description.Contains(UiText.Get("GeneratorCornerFallback")) &&
                     !existing.Description.Contains(UiText.Get("LockedFragmentFallback")))
            {
                existing.Description = isOwnBlock ? UiText.Get("GapSeamFallback") : UiText.Get("ReserveBlockFallback");
            }
        }
        else if (!existing.IsGolden)
        {
            // Two movable own edges meeting at a non-golden seam mark it as a wall connection.
            existing.Description = UiText.Get("WallConnectionFallback");
        }

        // The same block can reach a seam twice through merged edges; it is recorded only once.
        if (!existing.ConnectedBlockIds.Contains(b.Id))
        {
            existing.ConnectedBlockIds.Add(b.Id);
        }
    }

    /// <summary>
    /// True when the two blocks share no more than 2 units of height. A block without a height is
    /// taken to be defaultHeight tall.
    /// </summary>
    public static bool AreVerticallySeparated(BlockModel a, BlockModel b, double defaultHeight)
    {
        var aBottom = a.Position.Z;
        var bBottom = b.Position.Z;

        var aHeight = a.Height > 0 ? a.Height : defaultHeight;
        var bHeight = b.Height > 0 ? b.Height : defaultHeight;

        var aTop = aBottom + aHeight;
        var bTop = bBottom + bHeight;

        // Blocks at 0–250 and 248–498 overlap by 2 and count as separated; at 0–250 and 240–490
        // they overlap by 10 and do not.
        var overlap = Math.Min(aTop, bTop) - Math.Max(aBottom, bBottom);
        return overlap <= 2.0;
    }

    /// <summary>
    /// Compares every pair of spans in one course and records stretches where two block bodies
    /// occupy the same length of wall.
    /// </summary>
    private static void CalculateBlockOverlaps(
        Guid lineId,
        int courseIndex,
        double courseHeight,
        List<CourseBlockSpan> spans,
        List<BlockOverlapInfo> overlaps)
    {
        for (var i = 0; i < spans.Count; i++)
        {
            for (var j = i + 1; j < spans.Count; j++)
            {
                var span1 = spans[i];
                var span2 = spans[j];

                // Pairs of two foreign blocks, two locked blocks, vertically separated blocks or
                // two non-regular blocks are never recorded.
                if (!span1.IsOwnBlock && !span2.IsOwnBlock) continue;
                if (span1.Block.IsLocked && span2.Block.IsLocked) continue; // Игнорируем нахлест внутри сварыша
                
                // Ignore overlaps if the blocks do not share the same height range
                if (LineSceneHelpers.AreVerticallySeparated(span1.Block, span2.Block, courseHeight)) continue;
                
                // Every non-regular shape is treated as a corner here.
                var isSpan1Corner = span1.Block.Shape != BlockShapeType.Regular;
                var isSpan2Corner = span2.Block.Shape != BlockShapeType.Regular;
                
                if (isSpan1Corner && isSpan2Corner) continue; // Два угла не образуют перекрытие полей камня
                
                // Угол с обычным блоком учитываем, только если обычный блок свой и не зафиксирован
                if (isSpan1Corner ^ isSpan2Corner)
                {
                    // With one corner in the pair, the overlap counts only if the regular block is
                    // own and not locked.
                    var regularSpan = isSpan1Corner ? span2 : span1;
                    if (!regularSpan.IsOwnBlock || regularSpan.Block.IsLocked)
                    {
                        continue;
                    }
                }

                // Overlap is the shared interval: spans 0–400 and 380–780 share 380–400, a length
                // of 20, which is recorded.
                var overlapStart = Math.Max(span1.StartPos, span2.StartPos);
                var overlapEnd = Math.Min(span1.EndPos, span2.EndPos);
                var overlapLength = overlapEnd - overlapStart;

                // A shared length of 2 or less is treated as a joint, not an overlap.
                if (overlapLength > 2)
                {
                    overlaps.Add(new BlockOverlapInfo
                    {
                        LineId = lineId,
                        CourseIndex = courseIndex,
                        SpanA = span1,
                        SpanB = span2,
                        OverlapStart = overlapStart,
                        OverlapEnd = overlapEnd,
                        PenaltyScore = 10
                    });
                }
            }
        }
    }

    /// <summary>
    /// Compares each course's seams with those of the course above; courses without an entry are
    /// skipped.
    /// </summary>
    private static void CalculateSeamCollisions(
        Guid lineId,
        int courseCount,
        double minimumOverlap,
        Dictionary<int, List<PhysicalSeam>> physicalSeams,
        List<SeamCollisionInfo> collisions)
    {
        // Stops one short of courseCount, because the top course has no course above it.
        for (var i = 0; i < courseCount - 1; i++)
        {
            if (!physicalSeams.TryGetValue(i, out var lowerSeams)) continue;
            if (!physicalSeams.TryGetValue(i + 1, out var upperSeams)) continue;

            foreach (var lowerSeam in lowerSeams)
            {
                foreach (var upperSeam in upperSeams)
                {
                    // Every colliding pair raises both seams' scores, so a seam near two seams in
                    // the next course gains 2.
                    if (LineSceneHelpers.SeamsCollide(lowerSeam, upperSeam, minimumOverlap))
                    {
                        // These increments change the seam objects held in physicalSeams, so the
                        // caller sees the scores there.
                        lowerSeam.CollisionScore += 1;
                        upperSeam.CollisionScore += 1;

                        collisions.Add(new SeamCollisionInfo
                        {
                            LineId = lineId,
                            LowerCourseIndex = i,
                            UpperCourseIndex = i + 1,
                            LowerSeam = lowerSeam,
                            UpperSeam = upperSeam
                        });
                    }
                }
            }
        }
    }

    /// <summary>
    /// Seams collide when they are less than minimumOverlap apart. With a minimum of 100, seams at
    /// 1200 and 1290 collide; seams at 1200 and 1300 do not.
    /// </summary>
    public static bool SeamsCollide(PhysicalSeam left, PhysicalSeam right, double minimumOverlap)
    {
        // Only the position is compared; course indices are not checked here.
        var distance = Math.Abs(right.Position - left.Position);
        if (distance >= minimumOverlap) return false;

        // Seams within 2 units that both name an opening, or both name a generator corner, are
        // aligned on purpose and do not collide.
        if (distance <= 2)
        {
            var bothOpenings = left.Description.Contains(UiText.Get("OpeningFallback")) && right.Description.Contains(UiText.Get("OpeningFallback"));
            if (bothOpenings) return false;

            var bothCorners = left.Description.Contains(UiText.Get("GeneratorCornerFallback")) && right.Description.Contains(UiText.Get("GeneratorCornerFallback"));
            if (bothCorners) return false;
        }

        return true;
    }

    /// <summary>
    /// Returns the offset across the wall of the reference line used to project blocks, measured
    /// along the normal (-sin, cos) from the start node.
    /// </summary>
    public static double GetEffectiveAnchorCoordinate(LineModel line, List<BlockModel> lineBlocks, double cosTheta, double sinTheta)
    {
        if (line.StartNode == null) return 0;

        // Находим основные блоки этой стены (обычные, шириной равной толщине стены)
        var primaryItems = lineBlocks.Where(b =>
            b.ParentLineId == line.Id &&
            b.Shape == Models.BlockShapeType.Regular &&
            Math.Abs(b.Width - line.Thickness) < 1.0
        ).ToList();

        // Without own regular blocks as wide as the wall, the offset comes from the alignment. A
        // 300 wall aligned Exterior gives 150, Interior gives -150, and any other alignment gives
        // 0.
        if (primaryItems.Count == 0)
        {
            // Если блоков нет, используем сетку выравнивания для старта
            var wallWidth = line.Thickness > 0 ? line.Thickness : Constants.ProjectConstants.DefaultWallThickness;
            // A zero or negative thickness falls back to the default wall thickness.
            return line.Alignment switch
            {
                BlockAlignment.Exterior => wallWidth / 2.0,
                BlockAlignment.Interior => -wallWidth / 2.0,
                _ => 0.0
            };
        }
        else
        {
            // The offset is the mean of all footprint corners, which for full-width blocks lands
            // mid-thickness. A block spanning offsets 0 to 300 has corners at 0, 0, 300 and 300,
            // averaging 150.
            double sumCoord = 0;
            var count = 0;
            var unitLength = LineSceneHelpers.GetPreferredUnitLength(line);

            foreach (var b in primaryItems)
            {
                var length = b.Length > 0 ? b.Length : unitLength / 2.0;
                var width = b.Width > 0 ? b.Width : line.Thickness;

                // Same footprint transform as GetBlockBodyBoundsOnLine, but without swapping sides
                // for corners, since only regular blocks reach this point.
                var group = new System.Windows.Media.Media3D.Transform3DGroup();
                group.Children.Add(new System.Windows.Media.Media3D.RotateTransform3D(
                    new System.Windows.Media.Media3D.AxisAngleRotation3D(new System.Windows.Media.Media3D.Vector3D(0, 0, 1), b.RotationZ)));
                group.Children.Add(new System.Windows.Media.Media3D.TranslateTransform3D(b.Position.X, b.Position.Y, 0));

                var pts = new[]
                {
                    group.Transform(new System.Windows.Media.Media3D.Point3D(0, 0, 0)),
                    group.Transform(new System.Windows.Media.Media3D.Point3D(length, 0, 0)),
                    group.Transform(new System.Windows.Media.Media3D.Point3D(length, width, 0)),
                    group.Transform(new System.Windows.Media.Media3D.Point3D(0, width, 0))
                };

                foreach (var pt in pts)
                {
                    var relX = pt.X - line.StartNode.X;
                    var relY = pt.Y - line.StartNode.Y;
                    // t is the perpendicular component only; the along-wall position does not
                    // affect the mean.
                    var t = relX * -sinTheta + relY * cosTheta;
                    sumCoord += t;
                    count++;
                }
            }

            // count is always at least 4 here, because primaryItems is not empty.
            return count > 0 ? sumCoord / count : 0;
        }
    }

    /// <summary>
    /// Turns each opening into two golden seams, at its left and right edges, spanning the courses
    /// the opening occupies.
    /// </summary>
    public static List<OpeningGoldenSeam> GetOpeningSeams(LineModel line)
    {
        var seams = new List<OpeningGoldenSeam>();
        if (line.Openings == null) return seams;

        // A non-positive course height falls back to the project's course height, which avoids
        // dividing by zero.
        var unitHeight = line.UnitCourseHeight;
        if (unitHeight <= 0) unitHeight = Constants.ProjectConstants.CourseHeight;

        foreach (var op in line.Openings)
        {
            // Ceiling assigns a course to the opening only from its first full course upward. With
            // 250 courses, an opening at elevation 900 and 1200 high starts at ceil(3.6) = 4 and
            // ends at ceil(8.4) - 1 = 8.
            var startCourse = (int)Math.Ceiling(op.Elevation / unitHeight);
            // The end course is never below the start course, so even a zero-height opening covers
            // one course.
            var endCourse = Math.Max(startCourse, (int)Math.Ceiling((op.Elevation + op.Height) / unitHeight) - 1);

            var name = op.Type switch
            {
                OpeningType.Door => UiText.Get("DoorOpeningFallback"),
                OpeningType.Gate => UiText.Get("GateOpeningFallback"),
                OpeningType.Empty => UiText.Get("EmptyOpeningFallback"),
                _ => Services.UiText.Get("Opening")
            };

            // Левый и правый швы проёма — фиксированные золотые точки на пространственных рядах
            seams.Add(new OpeningGoldenSeam
            {
                Position = op.DistanceFromStart,
                StartCourse = startCourse,
                EndCourse = endCourse,
                OpeningName = name
            });

            // The right edge lies at the start distance plus the opening width, measured along the
            // line in the same units.
            seams.Add(new OpeningGoldenSeam
            {
                Position = op.DistanceFromStart + op.Width,
                StartCourse = startCourse,
                EndCourse = endCourse,
                OpeningName = name
            });
        }

        return seams;
    }
}
