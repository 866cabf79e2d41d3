/*
 * Reworks the cut lengths of RALMEBEX wall blocks so that vertical joints in one course stay at
 * least a required distance from joints in the courses below and above. For each straight RALMEBEX
 * wall line, each course is analysed again on every pass of a bounded loop. CourseGeometryAnalyzer
 * projects every relevant block and opening onto the wall axis. It yields ordered seam
 * requirements and the line's own block placements per course. The optimisers pick a conflicting
 * seam, search for a better split of the affected run of blocks, and apply it in two steps. First
 * the number of blocks is changed, and then every block is repositioned and re-specified, with
 * offcuts registered in the optional warehouse. Everything runs inside binding and remapping of
 * transit wall chains, and the whole pass returns how many seams it rearranged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Media.Media3D;
using DaltaZo.Constants;
using DaltaZo.Models;
using DaltaZo.Services.MasonryGeneration;

namespace DaltaZo.Services.Rendering3D;

/// <summary>
/// Stateless entry point; all working data lives in locals and in the block list passed by the
/// caller, which is changed in place.
/// </summary>
public static class RalmebexSeamOptimizer
{
    /// <summary>
    /// A seam position along the wall, in whole units from the wall start, paired with the minimum
    /// distance a joint in a neighbouring course must keep from it. Instances are built per course
    /// by CourseGeometryAnalyzer and compared by CountCoveredSeams and the target-seam search.
    /// </summary>
    private readonly struct SeamRequirement : IEquatable<SeamRequirement>
    {
        private readonly int positionValue;
        private readonly double overlapValue;

        public SeamRequirement(int position, double overlap)
        {
            positionValue = position;
            overlapValue = overlap;
        }
        
        /// <summary>
        /// The init accessors write the readonly backing fields, so object initializers and
        /// with-expressions can set a value while the struct stays immutable afterwards.
        /// </summary>
        public int Position { get => positionValue; init => positionValue = value; }
        public double RequiredOverlap { get => overlapValue; init => overlapValue = value; }

        /// <summary>
        /// Produces a brace-enclosed text holding both values, built from fixed text pieces with
        /// the members written in between.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append(d.uc.kol());
            builder.Append(d.uc.jcc());
            // AppendMembers always returns true, so a space is always written before the closing
            // brace.
            if (AppendMembers(builder)) builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        private bool AppendMembers(StringBuilder builder)
        {
            builder.Append(d.uc.koj());
            builder.Append(Position.ToString());
            builder.Append(d.uc.kok());
            builder.Append(RequiredOverlap.ToString());
            return true;
        }

        public static bool operator !=(SeamRequirement left, SeamRequirement right) => !(left == right);

        public static bool operator ==(SeamRequirement left, SeamRequirement right) => left.Equals(right);

        public override int GetHashCode()
        {
            // Mixes both fields, so two values that are equal under Equals always hash alike.
            return EqualityComparer<int>.Default.GetHashCode(positionValue) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(overlapValue);
        }

        public override bool Equals(object? obj) => obj is SeamRequirement requirement && Equals(requirement);

        /// <summary>
        /// Uses the default comparers, so the overlap is compared exactly, with no tolerance; 149.5
        /// and 149.50001 are different requirements.
        /// </summary>
        public bool Equals(SeamRequirement other)
        {
            return EqualityComparer<int>.Default.Equals(positionValue, other.positionValue)
                   && EqualityComparer<double>.Default.Equals(overlapValue, other.overlapValue);
        }

        public void Deconstruct(out int Position, out double RequiredOverlap)
        {
            Position = this.Position;
            RequiredOverlap = this.RequiredOverlap;
        }
    }

    /// <summary>
    /// A block of the current line and the span it covers along the wall axis, in rounded units
    /// measured from the start node. The spans are read from geometry by CourseGeometryAnalyzer and
    /// rewritten by the positional RebuildSegments, so they stay in step with the block they
    /// describe.
    /// </summary>
    private class SegmentPlacement
    {
        public required BlockModel Block { get; set; }
        public int StartPos { get; set; }
        public int EndPos { get; set; }
        public int Length => EndPos - StartPos;
    }

    /// <summary>
    /// Runs the seam optimisation over every straight RALMEBEX masonry wall and returns the number
    /// of accepted seam rearrangements; merges of short adjacent blocks change blocks but are not
    /// counted. Blocks in allBlocks are moved, resized, added or removed in place, and warehouse
    /// items are released or added when a warehouse is given. Returns 0 with nothing changed when
    /// the project has no qualifying lines.
    /// </summary>
    public static int OptimizeRalmebexWalls(List<BlockModel> allBlocks, ProjectDocument project,
        ProjectWarehouse? warehouse = null)
    {
        var physicalLines = EnumerateOptimizationLines(project);
        if (physicalLines.Count == 0) return 0;

        // Transit chains join physical segments into virtual lines. Blocks are bound to those
        // chains before any analysis and remapped back at the end, so both calls must stay paired
        // around the loop.
        var topology = new BuildingTopologyMap(project);
        var courseLayout = new CourseLayoutController(project);
        var transitChains = TransitWallChainService.BuildChains(project, topology, courseLayout);
        if (transitChains.Count > 0)
            TransitWallChainService.BindBlocksToVirtualChains(transitChains, allBlocks);
        // The effective list can contain chain lines, so the masonry, system and arc filter is
        // applied again on the result.
        var lines = TransitWallChainService.BuildEffectiveLineList(physicalLines, transitChains)
            .Where(static line => line.IsMasonryWall && line.BlockSystem == WallBlockSystem.Ralmebex && !line.IsArc)
            .ToList();

        int mergedSeamCount = 0;

        foreach (var line in lines)
        {
            if (line.StartNode == null || line.EndNode == null || line.IsArc) continue;

            var catalogItem = BlockCatalogService.Instance.ResolveCatalogItemForGenerator(
                WallBlockSystem.Ralmebex, line.Thickness, BlockRole.Wall, BlockShapeType.Regular);
            // The standard block length comes from the wall geometry, not from the catalog item.
            // It sets the full-piece length that every optimiser works towards.
            double standardLength = Helpers.WallGeometryHelpers.GetLocalWallLength(line);
            // A positive catalog minimum cut wins; a missing item or a zero value falls back to
            // the project constant.
            double minCutLength = catalogItem?.MinCutLength > 0
                ? catalogItem.MinCutLength
                : ProjectConstants.MinCutLength;
            double gridStep = Math.Max(1.0, ProjectConstants.GridStep);
            // Keeps the seam overlap between one grid step and half a standard block; for example,
            // with a grid of 50 and a standard length of 200, any larger constant is cut to 100.
            // Math.Clamp throws when standardLength / 2 is below the grid step.
            double standardOverlap = Math.Clamp(
                ProjectConstants.RalmebexMinimumSeamOverlap, gridStep, standardLength / 2.0);
            // Set equal to standardOverlap, so both overlap choices made in CourseGeometryAnalyzer
            // produce the same value for this call.
            double shiftedOverlap = standardOverlap;

            double dx = line.EndNode.X - line.StartNode.X;
            double dy = line.EndNode.Y - line.StartNode.Y;
            // Lines shorter than 0.1 are skipped; this also prevents dividing by zero when the
            // direction is normalised.
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len <= 0.1)
                continue;

            dx /= len;
            dy /= len;

            // The rounded wall length is the axis range inside which seams are positioned and
            // counted.
            int length = (int)Math.Round(len);
            double alignmentOffset = courseLayout.GetWallAlignmentOffset(line);
            bool layOnSide = UsesLayOnSideCourse(line, catalogItem);

            for (int c = 0; c < line.CourseCount; c++)
            {
                int iter = 0;
                bool improved = true;

                // Each pass re-reads the geometry, because a successful step moves, adds or
                // removes blocks. The cap of 20 passes bounds a course that keeps finding small
                // improvements.
                while (improved && iter < 20)
                {
                    improved = false;
                    iter++;

                    CourseGeometryAnalyzer(
                        line, allBlocks, dx, dy, alignmentOffset, length,
                        standardLength, standardOverlap, shiftedOverlap,
                        out var baseSeamPositions,
                        out var courseBlocks);

                    // A course with no own placements has nothing to optimise, so work on it stops
                    // here.
                    if (!courseBlocks.TryGetValue(c, out var blocks) || blocks.Count == 0) break;

                    // Merging comes first, so short neighbouring pieces are joined before any seam
                    // is moved. A merge restarts the pass without raising the result count.
                    if (TryMergeAdjacentSegments(
                            line, dx, dy, layOnSide, blocks, standardLength, minCutLength,
                            allBlocks, warehouse))
                    {
                        improved = true;
                        continue;
                    }

                    if (!baseSeamPositions.TryGetValue(c, out var seams) || seams.Count == 0) break;

                    // Missing neighbour courses become empty lists, so every later check treats
                    // them as having no seams.
                    var prevCourseSeams = (c > 0 && baseSeamPositions.TryGetValue(c - 1, out var ps))
                        ? ps
                        : new List<SeamRequirement>();
                    var nextCourseSeams = (c + 1 < line.CourseCount
                                           && baseSeamPositions.TryGetValue(c + 1, out var ns))
                        ? ns
                        : new List<SeamRequirement>();

                    int targetInternalSeam = -1;
                    // Takes the first seam, in position order, that lies inside the trimmed block
                    // run and sits closer to a lower-course seam than the smaller of the two
                    // required overlaps minus 0.5. For example, seam 1200 with overlap 150 against
                    // a lower seam at 1250 with overlap 150 gives 50 < 149.5, so 1200 becomes the
                    // target.
                    foreach (var b in seams)
                    {
                        if (!IsSeamInsideCourseFace(line, length, standardLength, blocks, b.Position)) continue;
                        if (prevCourseSeams.Any(p
                                => Math.Abs(b.Position - p.Position)
                                   < Math.Min(b.RequiredOverlap, p.RequiredOverlap) - 0.5))
                        {
                            targetInternalSeam = b.Position;
                            break;
                        }
                    }

                    // Conflicts with the course above are looked at only when no lower conflict
                    // was found. Course 0 has no lower seams and skips this check, so course 0
                    // never gets a target seam and can only be merged.
                    if (targetInternalSeam < 0 && c > 0)
                    {
                        foreach (var b in seams)
                        {
                            if (!IsSeamInsideCourseFace(line, length, standardLength, blocks, b.Position)) continue;
                            if (nextCourseSeams.Any(n
                                    => Math.Abs(b.Position - n.Position)
                                       < Math.Min(b.RequiredOverlap, n.RequiredOverlap) - 0.5))
                            {
                                targetInternalSeam = b.Position;
                                break;
                            }
                        }
                    }

                    if (targetInternalSeam < 0)
                        break;

                    // The combined list scores candidates against both neighbours, while the lower
                    // course alone takes part in the first ranking criterion.
                    var combinedExternal = prevCourseSeams.ToList();
                    combinedExternal.AddRange(nextCourseSeams);

                    // The three strategies are tried in a fixed order: regrouping the run into
                    // full and short pieces, shifting the target seam by whole grid steps, then
                    // rebuilding the run from a compensating first piece. The first success ends
                    // this pass.
                    if (TryOptimizeSegments(
                        line, length, dx, dy, layOnSide, blocks,
                        targetInternalSeam, prevCourseSeams, combinedExternal,
                        standardLength, minCutLength, standardOverlap,
                        allBlocks, warehouse))
                    {
                        ++mergedSeamCount;
                        improved = true;
                        continue;
                    }

                    // The out overload moves the single target seam and reports where it ended up.
                    var bestSeam = TryOptimizeSegments(
                        line, length, dx, dy, layOnSide, blocks,
                        targetInternalSeam, prevCourseSeams, combinedExternal,
                        standardLength, minCutLength, standardOverlap,
                        allBlocks, warehouse,
                        out int acceptedSeamPosition);
                    if (bestSeam)
                    {
                        ++mergedSeamCount;
                        improved = true;
                        continue;
                    }

                    if (TryOptimizeCompensatedTargetSeam(
                        line,
                        length,
                        dx,
                        dy,
                        layOnSide,
                        c,
                        blocks,
                        targetInternalSeam,
                        prevCourseSeams,
                        combinedExternal,
                        standardLength,
                        minCutLength,
                        standardOverlap,
                        allBlocks,
                        warehouse))
                    {
                        ++mergedSeamCount;
                        improved = true;
                        continue;
                    }

                    // None of the strategies improved the course, so it is left as it is.
                    break;
                }
            }
        }

        // Maps blocks and warehouse entries from chain lines back to the physical segments they
        // were bound from.
        if (transitChains.Count > 0)
            TransitWallChainService.RemapBlocksAndWarehouseToSegments(transitChains, allBlocks, warehouse);

        return mergedSeamCount;
    }

    /// <summary>
    /// Decides whether the course is laid with blocks on their side. With a catalog item, laying on
    /// the side must be allowed, the block height must match the wall thickness within 1, and its
    /// width must differ from it by more than 1. Without an item, the thickness must equal the
    /// RALMEBEX course height and the unit course height must equal the flat course height, both
    /// within 0.1.
    /// </summary>
    private static bool UsesLayOnSideCourse(LineModel line, BlockCatalogItem? catalogItem)
    {
        if (catalogItem != null)
        {
            return catalogItem.AllowLayOnSide
                   && Math.Abs(catalogItem.Height - line.Thickness) < 1.0
                   && Math.Abs(catalogItem.Width - line.Thickness) > 1.0;
        }

        return Math.Abs(line.Thickness - ProjectConstants.RalmebexCourseHeight) < 0.1
               && Math.Abs(line.UnitCourseHeight - ProjectConstants.RalmebexFlatCourseHeight) < 0.1;
    }

    /// <summary>
    /// Rounds the larger of the line thickness and the thickest available RALMEBEX thickness, or the
    /// default thickness when that list is empty.
    /// </summary>
    private static int GetStandardSeamOverlap(LineModel line)
    {
        var availableThicknesses = ProjectConstants.AvailableRalmebexThicknesses is
        { Count: > 0 }
            ? ProjectConstants.AvailableRalmebexThicknesses.Max()
            : ProjectConstants.DefaultWallThickness;
        var thickness = Math.Max(line.Thickness, availableThicknesses);
        return (int)Math.Round(thickness);
    }

    /// <summary>
    /// Returns true when a placement is to be treated as fixed at a run edge rather than moved.
    /// That is the case for locked, reinforced or angle-cut blocks, and for blocks whose note holds
    /// a particular marker. It is also true for a block whose length is within 2 of the rounded
    /// gridStep value and that lies near either wall end. Callers here pass the standard block
    /// length as gridStep.
    /// </summary>
    private static bool IsSafeToSwapOrMergeBlocks(
        LineModel line,
        int targetParentLength,
        double gridStep,
        SegmentPlacement p,
        List<SegmentPlacement> courseBlocks)
    {
        // An empty list returns false before the block itself is looked at.
        if (courseBlocks.Count == 0) return false;
        if (p.Block.IsReinforced || p.Block.IsLocked || p.Block.HasAngledCut)
            return true;
        if (p.Block.Note != null && p.Block.Note.Contains(d.uc.jpn(), StringComparison.OrdinalIgnoreCase))
            return true;

        int parentL = (int)Math.Round(gridStep);
        if (Math.Abs(p.Length - parentL) > 2) return false;

        // The end zone is the rounded thickness plus 10. With a 300-thick wall it is 310, so a
        // block spanning 0..600 counts as near the start.
        int ends = (int)Math.Round(line.Thickness) + 10;
        bool nearStart = p.StartPos <= ends;
        bool nearEnd = p.EndPos >= targetParentLength - ends;

        return nearStart || nearEnd;
    }

    /// <summary>
    /// Trims the first and the last placement of courseBlocks when IsSafeToSwapOrMergeBlocks flags
    /// them, and returns the remaining middle range. The unsafeBlocks list only feeds that check's
    /// empty-list test.
    /// </summary>
    private static List<SegmentPlacement> GetInternalSeams(
        LineModel line,
        int targetParentLength,
        double gridStep,
        List<SegmentPlacement> courseBlocks,
        List<SegmentPlacement> unsafeBlocks)
    {
        int s = 0;
        int e = courseBlocks.Count - 1;

        if (s <= e && IsSafeToSwapOrMergeBlocks(line, targetParentLength, gridStep, courseBlocks[s], unsafeBlocks))
            s++;
        // The e >= s guard stops a one-element list from being checked twice after its single item
        // was already trimmed.
        if (e >= s && IsSafeToSwapOrMergeBlocks(line, targetParentLength, gridStep, courseBlocks[e], unsafeBlocks))
            e--;

        // A list that was trimmed away completely yields an empty result rather than an invalid
        // range.
        if (s > e) return [];

        return courseBlocks.GetRange(s, e - s + 1);
    }

    /// <summary>
    /// A seam counts as inside the face only if its contiguous run keeps at least two placements
    /// after edge trimming. The seam must also sit more than 3 units inside the trimmed run's first
    /// start and last end.
    /// </summary>
    private static bool IsSeamInsideCourseFace(LineModel line, int targetParentLength, double gridStep,
        List<SegmentPlacement> courseBlocks, int seam)
    {
        var internalSeams = GetContiguousGroup(courseBlocks, seam);
        if (internalSeams == null)
            return false;
        var safetyList = GetInternalSeams(line, targetParentLength, gridStep, internalSeams, courseBlocks);
        if (safetyList.Count < 2)
            return false;
        int firstSeam = safetyList[0].StartPos;
        int lastSeam = safetyList[safetyList.Count - 1].EndPos;
        return seam > firstSeam + 3 && seam < lastSeam - 3;
    }

    /// <summary>
    /// For every course of the line, collects the seam requirements and the line's own movable
    /// placements. Openings that cross the course height add seams at their jambs. Regular RALMEBEX
    /// blocks of other lines that overlap this wall's footprint and the course height add seams at
    /// their ends. Reinforced blocks of this line add seams but are not placements. The remaining
    /// blocks of this line become placements, and their ends become seams as well. Every footprint
    /// is reduced to a range along the wall axis (t) and across it (n).
    /// </summary>
    private static void CourseGeometryAnalyzer(
        LineModel line,
        List<BlockModel> allBlocks,
        double dx,
        double dy,
        double alignmentOffset,
        int parentLength,
        double standardLength,
        double standardOverlap,
        double shiftedOverlap,
        out Dictionary<int, List<SeamRequirement>> baseSeamPositions,
        out Dictionary<int, List<SegmentPlacement>> courseBlocks)
    {
        baseSeamPositions = new Dictionary<int, List<SeamRequirement>>();
        courseBlocks = new Dictionary<int, List<SegmentPlacement>>();

        if (line.StartNode == null) return;

        double courseH = line.UnitCourseHeight;
        // (nx, ny) is the wall direction turned by -90 degrees, so n measures the distance across
        // the wall from the start node.
        double nx = dy;
        double ny = -dx;
        // The wall band across its thickness is centred on the course-layout alignment offset
        // instead of on the axis itself.
        double tMin = alignmentOffset - line.Thickness * 0.5;
        double tMax = alignmentOffset + line.Thickness * 0.5;

        for (int c = 0; c < line.CourseCount; c++)
        {
            var requiredOverlaps = new Dictionary<int, double>();
            var internalBlocks = new List<SegmentPlacement>();

            double bottomZ = line.GetCourseLocalBottomZ(c);
            double courseH_local = line.GetCourseHeight(c);
            // A course with no height of its own uses the line's unit course height.
            double topZ = bottomZ + (courseH_local > 0 ? courseH_local : courseH);

            if (line.Openings != null)
            {
                foreach (var opening in line.Openings)
                {
                    double op_bottom = opening.Elevation;
                    double op_top = opening.Elevation + opening.Height;

                    // An opening affects the course only if it overlaps the course height by more
                    // than 1 unit at both bottom and top.
                    if (op_bottom < topZ - 1.0 && op_top > bottomZ + 1.0)
                    {
                        int startPos = (int)Math.Round(opening.DistanceFromStart);
                        int endPos = (int)Math.Round(opening.DistanceFromStart + opening.Width);

                        // Jambs within 5 units of either wall end are ignored, since a seam there
                        // coincides with the wall end.
                        if (startPos > 5 && startPos < parentLength - 5)
                            AddRequiredSeamOverlap(requiredOverlaps, startPos, standardOverlap);
                        if (endPos > 5 && endPos < parentLength - 5)
                            AddRequiredSeamOverlap(requiredOverlaps, endPos, standardOverlap);
                    }
                }
            }

            // Block positions are in world Z, so the course bounds are lifted by the line's base
            // elevation before comparing.
            double worldBottomZ = line.BaseElevationZ + bottomZ;
            double worldTopZ = line.BaseElevationZ + topZ;

            foreach (var block in allBlocks)
            {
                bool isParentBlock = block.ParentLineId == line.Id;

                if (!isParentBlock)
                {
                    if (!block.IsRalmebex || block.Shape != BlockShapeType.Regular)
                        continue;

                    // A plane mismatch excludes a block only when both the line and the block
                    // carry a plane id.
                    if (line.PlaneId != Guid.Empty
                        && block.PlaneId != Guid.Empty
                        && block.PlaneId != line.PlaneId)
                        continue;

                    double bHeight = block.Height > 0 ? block.Height : courseH;
                    // A block overlaps the course if it reaches more than 5 units into it from
                    // below or above. A block that does not overlap must still have its Z within 5
                    // of the local course bottom and carry this course index.
                    bool overlapsCourse = block.Position.Z < worldTopZ - 5
                                          && block.Position.Z + bHeight > worldBottomZ + 5;
                    if (!overlapsCourse && Math.Abs(block.Position.Z - bottomZ) >= 5) continue;
                    if (!overlapsCourse && block.CourseIndex != c) continue;
                }
                else if (block.CourseIndex != c)
                {
                    continue;
                }

                double bLen = block.Length > 0 ? block.Length : standardLength;
                double bWid = block.Width > 0 ? block.Width : line.Thickness;

                // The footprint is rotated about Z by RotationZ in degrees, then moved to the
                // block position. Z is not offset, since only the plan outline is projected.
                var transform = new Transform3DGroup();
                transform.Children.Add(new RotateTransform3D
                    { Rotation = new AxisAngleRotation3D(new Vector3D(0, 0, 1), block.RotationZ) });
                transform.Children.Add(new TranslateTransform3D { OffsetX = block.Position.X, OffsetY = block.Position.Y, OffsetZ = 0 });

                var points3D = new Point3D[]
                {
                    transform.Transform(new Point3D(0, 0, 0)),
                    transform.Transform(new Point3D(bLen, 0, 0)),
                    transform.Transform(new Point3D(bLen, bWid, 0)),
                    transform.Transform(new Point3D(0, bWid, 0))
                };

                // The axis-aligned extent of the four projected corners gives the block's span
                // along the wall (t) and across it (n).
                double minT = double.MaxValue, maxT = double.MinValue, minN = double.MaxValue, maxN = double.MinValue;

                foreach (var p in points3D)
                {
                    double t = (p.X - line.StartNode.X) * dx + (p.Y - line.StartNode.Y) * dy;
                    double n = (p.X - line.StartNode.X) * nx + (p.Y - line.StartNode.Y) * ny;

                    if (t < minT) minT = t;
                    if (t > maxT) maxT = t;
                    if (n < minN) minN = n;
                    if (n > maxN) maxN = n;
                }

                if (!isParentBlock)
                {
                    // A foreign block counts only if more than half of the wall thickness and more
                    // than 5 units of the wall length overlap it. This keeps blocks of walls that
                    // just touch or cross this one from adding seams.
                    double nOverlap = Math.Min(maxN, tMax) - Math.Max(minN, tMin);
                    double tOverlap = Math.Min(maxT, parentLength) - Math.Max(minT, 0);

                    if (nOverlap > line.Thickness * 0.5 && tOverlap > 5)
                    {
                        int seamPos1 = (int)Math.Round(minT);
                        int seamPos2 = (int)Math.Round(maxT);

                        if (seamPos1 > 3 && seamPos1 < parentLength - 3)
                            AddRequiredSeamOverlap(requiredOverlaps, seamPos1, standardOverlap);
                        if (seamPos2 > 3 && seamPos2 < parentLength - 3)
                            AddRequiredSeamOverlap(requiredOverlaps, seamPos2, standardOverlap);
                    }
                }
                else
                {
                    int parentStart = (int)Math.Round(minT);
                    int parentEnd = (int)Math.Round(maxT);

                    // Reinforced blocks of this line cannot be moved, so they only pin seams at
                    // their ends, using the stricter 5-unit end margin.
                    if (block.IsReinforced)
                    {
                        if (parentStart > 5 && parentStart < parentLength - 5)
                            AddRequiredSeamOverlap(requiredOverlaps, parentStart, standardOverlap);
                        if (parentEnd > 5 && parentEnd < parentLength - 5)
                            AddRequiredSeamOverlap(requiredOverlaps, parentEnd, standardOverlap);
                    }
                    else
                    {
                        internalBlocks.Add(new SegmentPlacement
                        {
                            Block = block,
                            StartPos = parentStart,
                            EndPos = parentEnd
                        });
                    }
                }
            }

            // Sorting by start is required by GetContiguousGroup and by the neighbour logic in the
            // optimisers, which assume placements run along the wall in order.
            internalBlocks = internalBlocks.OrderBy(static b => b.StartPos).ToList();
            courseBlocks[c] = internalBlocks;

            if (internalBlocks.Count > 0)
            {
                // lastEnd and parentEnd stay fixed, so a block edge becomes a seam only when it
                // lies more than 3 units from either wall end.
                int lastEnd = 0;
                int parentEnd = parentLength;

                for (int i = 0; i < internalBlocks.Count; i++)
                {
                    var seg = internalBlocks[i];
                    double overlappingStandard = IsSafeToSwapOrMergeBlocks(
                        line, parentLength, standardLength, seg, internalBlocks)
                        ? shiftedOverlap
                        : standardOverlap;

                    if (seg.StartPos > lastEnd + 3 && seg.StartPos < parentEnd - 3)
                        AddRequiredSeamOverlap(requiredOverlaps, seg.StartPos, overlappingStandard);
                    if (seg.EndPos > lastEnd + 3 && seg.EndPos < parentEnd - 3)
                        AddRequiredSeamOverlap(requiredOverlaps, seg.EndPos, overlappingStandard);
                }
            }

            // Positions are sorted, so the target search in the caller meets seams from the wall
            // start onwards.
            baseSeamPositions[c] = requiredOverlaps
                .OrderBy(static seam => seam.Key)
                .Select(static seam => new SeamRequirement(seam.Key, seam.Value))
                .ToList();
        }
    }

    /// <summary>
    /// Records a seam at a position unless another seam already lies within 2 units. In that case
    /// the existing entry is kept and given the smaller of the two required overlaps. For example,
    /// 1198 with 150 followed by 1200 with 100 leaves one seam at 1198 requiring 100.
    /// </summary>
    private static void AddRequiredSeamOverlap(
        Dictionary<int, double> requiredSeamPositionsByCourse,
        int seamPosition,
        double requiredOverlap)
    {
        // int.MinValue marks that no key lies within 2 units of the new position.
        var matchingPosition = requiredSeamPositionsByCourse.Keys.FirstOrDefault(
            existingPosition => Math.Abs(existingPosition - seamPosition) <= 2,
            int.MinValue);

        if (matchingPosition == int.MinValue)
        {
            requiredSeamPositionsByCourse[seamPosition] = requiredOverlap;
            return;
        }

        requiredSeamPositionsByCourse[matchingPosition] = Math.Min(
            requiredSeamPositionsByCourse[matchingPosition],
            requiredOverlap);
    }

    /// <summary>
    /// Splits the sorted placements into runs whose neighbours are at most 5 units apart. It
    /// returns the first run that has a block start or end within 5 of the seam, or null when the
    /// list is empty or no run matches. With spans 0..600, 600..1200 and 1400..2000, a seam at 1200
    /// selects the first two blocks.
    /// </summary>
    private static List<SegmentPlacement>? GetContiguousGroup(List<SegmentPlacement> allBlocks, int seam)
    {
        if (allBlocks.Count == 0) return null;

        var groups = new List<List<SegmentPlacement>>();
        var currentGroup = new List<SegmentPlacement> { allBlocks[0] };

        for (int i = 1; i < allBlocks.Count; i++)
        {
            if (Math.Abs(allBlocks[i].StartPos - allBlocks[i - 1].EndPos) <= 5)
            {
                currentGroup.Add(allBlocks[i]);
            }
            else
            {
                groups.Add(currentGroup);
                currentGroup = [allBlocks[i]];
            }
        }

        groups.Add(currentGroup);

        return groups.FirstOrDefault(g => g.Any(b => Math.Abs(b.StartPos - seam) <= 5 || Math.Abs(b.EndPos - seam) <= 5));
    }

    /// <summary>
    /// Walks the joints formed by laying the given lengths end to end from start and counts how
    /// many fall too close to any target seam. The final end is not a joint. The allowed distance
    /// is the smaller of standardOverlap and the seam's own requirement, minus 0.5. For example,
    /// start 0, lengths [600, 600, 300] and a seam at 580 requiring 150 give joints at 600 and
    /// 1200; 20 &lt; 149.5, so the result is 1.
    /// </summary>
    private static int CountCoveredSeams(int start, List<int> segments, List<SeamRequirement> targetSeams, double standardOverlap)
    {
        if (targetSeams.Count == 0 || segments.Count <= 1) return 0;

        int count = 0;
        int current = start;
        for (int i = 0; i < segments.Count - 1; i++)
        {
            current += segments[i];
            if (targetSeams.Any(b => Math.Abs(current - b.Position) < Math.Min(standardOverlap, b.RequiredOverlap) - 0.5))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Gathers the straight RALMEBEX masonry wall lines that are visible and not auxiliary, first
    /// from contours and then from loose project lines.
    /// </summary>
    private static List<LineModel> EnumerateOptimizationLines(ProjectDocument project)
    {
        var lines = new List<LineModel>();
        // A line that is reachable both from a contour and from the project list is kept only
        // once, in the order it was first met.
        var seen = new HashSet<Guid>();

        if (project.Contours != null)
        {
            foreach (var contour in project.Contours)
            {
                if (contour.Lines == null) continue;
                foreach (var line in contour.Lines)
                {
                    if (line != null
                        && line.IsVisible
                        && !line.IsAuxiliary
                        && line.IsMasonryWall
                        && line.BlockSystem == WallBlockSystem.Ralmebex
                        && !line.IsArc
                        && seen.Add(line.Id))
                        lines.Add(line);
                }
            }
        }

        if (project.Lines != null)
        {
            foreach (var line in project.Lines)
            {
                if (line != null
                    && line.IsVisible
                    && !line.IsAuxiliary
                    && line.IsMasonryWall
                    && line.BlockSystem == WallBlockSystem.Ralmebex
                    && !line.IsArc
                    && seen.Add(line.Id))
                    lines.Add(line);
            }
        }

        return lines;
    }

    /// <summary>
    /// A block may be merged only when it is a regular shape that is not locked, reinforced or
    /// angle-cut, and its note lacks a particular marker.
    /// </summary>
    private static bool IsMergeableRegularBlock(BlockModel block)
    {
        return !block.IsLocked && !block.IsReinforced && !block.HasAngledCut && block.Shape == BlockShapeType.Regular &&
               (block.Note == null || !block.Note.Contains(d.uc.jpn(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Finds the first adjacent pair of mergeable blocks that touch within 3 units, where at least
    /// one is shorter than a full piece and the pair's total span fits in one full piece. The first
    /// block is grown to that span and the second is removed. Only one pair is merged per call. For
    /// example, with a 600 standard, neighbours of 250 and 300 become a single 550 block.
    /// </summary>
    private static bool TryMergeAdjacentSegments(
        LineModel line,
        double dx,
        double dy,
        bool layOnSide,
        List<SegmentPlacement> blocks,
        double standardLength,
        double minCutLength,
        List<BlockModel> allBlocks,
        ProjectWarehouse? warehouse)
    {
        if (blocks.Count < 2) return false;

        int parentLength = (int)Math.Round(standardLength);
        for (int index = 0; index < blocks.Count - 1; index++)
        {
            var p1 = blocks[index];
            var p2 = blocks[index + 1];

            if (!IsMergeableRegularBlock(p1.Block) || !IsMergeableRegularBlock(p2.Block))
                continue;

            if (Math.Abs(p2.StartPos - p1.EndPos) > 3)
                continue;

            // Within 1 of the rounded standard length counts as full, which absorbs rounding in
            // the projected spans.
            bool p1Normal = p1.Length >= parentLength - 1;
            bool p2Normal = p2.Length >= parentLength - 1;
            if (p1Normal && p2Normal) continue;

            // The merged length runs from the first start to the second end, so a small gap
            // between the two is absorbed into the merged block.
            int mergeLength = p2.EndPos - p1.StartPos;
            if (mergeLength <= 0 || mergeLength > parentLength) continue;

            // The removed block's warehouse reservation is released before the block leaves the
            // model.
            RalmebexBlockPlacementService.ReleaseWarehouseItem(p2.Block, warehouse);
            allBlocks.Remove(p2.Block);

            // Only p1 is passed, so the positional rebuild repositions and re-specifies that one
            // block to the merged length.
            RebuildSegments(
                line,
                [p1],
                dx,
                dy,
                layOnSide,
                p1.StartPos,
                [mergeLength],
                minCutLength,
                warehouse);
            // The course list is kept consistent with allBlocks for the rest of this pass.
            blocks.RemoveAt(index + 1);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Regroups the trimmed run around the target seam into full-length and short pieces. It tries
    /// the short piece at each slot among the full ones and also the reversed order. The best
    /// candidate is accepted if it scores strictly better than the current layout. A run with fewer
    /// than two placements, or with any locked or reinforced block, is left alone.
    /// </summary>
    private static bool TryOptimizeSegments(
        LineModel line,
        int parentLength,
        double dx,
        double dy,
        bool layOnSide,
        List<SegmentPlacement> blocks,
        int targetSeam,
        List<SeamRequirement> previousSeams,
        List<SeamRequirement> otherSeams,
        double standardLength,
        double minCutLength,
        double standardOverlap,
        List<BlockModel> allBlocks,
        ProjectWarehouse? warehouse)
    {
        var group = GetContiguousGroup(blocks, targetSeam);
        if (group == null)
            return false;

        var representativeBlocks = GetInternalSeams(line, parentLength, standardLength, group, blocks);
        if (representativeBlocks.Count < 2
            || representativeBlocks.Any(static segment => segment.Block.IsLocked || segment.Block.IsReinforced))
            return false;

        int courseStart = representativeBlocks[0].StartPos;
        var representativeLengths = representativeBlocks.Select(static segment => segment.Length).ToList();
        // The current layout's conflict counts against the lower course and against both
        // neighbours are the baseline a candidate must beat.
        int fixedMismatch = CountCoveredSeams(courseStart, representativeLengths, previousSeams, standardOverlap);
        int fixedShiftedMismatch = CountCoveredSeams(courseStart, representativeLengths, otherSeams, standardOverlap);

        int blindTarget = (int)Math.Round(standardLength);
        // Short pieces are first combined where they fit into one full piece. For example, with a
        // 600 standard, [300, 600, 200] has short pieces [300, 200], which become [500], giving
        // one full piece plus 500. The candidates are then [500, 600] and [600, 500], and the
        // reversed [200, 600, 300] is also tried.
        var shortPieces = NormalizeCandidateWithFixedLengths(
            representativeLengths.Where(length => length < blindTarget - 1).ToList(),
            blindTarget);
        int fullCount = representativeLengths.Count(length => length >= blindTarget - 1)
                        + shortPieces.Count(length => length >= blindTarget - 1);
        shortPieces = shortPieces.Where(length => length < blindTarget - 1).ToList();

        List<List<int>> candidates = [];
        if (shortPieces.Count > 0 && fullCount > 0)
        {
            for (int insert = 0; insert <= fullCount; insert++)
            {
                var candidate = Enumerable.Repeat(blindTarget, fullCount).ToList();
                candidate.InsertRange(insert, shortPieces);
                candidates.Add(candidate);
            }
        }
        else if (shortPieces.Count == 0 && fullCount > 0 && fullCount != representativeBlocks.Count)
        {
            candidates.Add(Enumerable.Repeat(blindTarget, fullCount).ToList());
        }

        candidates.Add(NormalizeCandidateWithFixedLengths(
            representativeLengths.AsEnumerable().Reverse().ToList(),
            blindTarget));

        List<int>? acceptedCandidate = null;
        int acceptedBlindMismatch = fixedMismatch;
        int acceptedShiftedMismatch = fixedShiftedMismatch;
        int acceptedCount = representativeBlocks.Count;
        foreach (var candidate in candidates)
        {
            // A candidate must keep the exact total length and must differ from the current order;
            // otherwise it is skipped.
            if (candidate.Sum() != representativeLengths.Sum()
                || candidate.SequenceEqual(representativeLengths))
            {
                continue;
            }

            int blindMismatch = CountCoveredSeams(courseStart, candidate, previousSeams, standardOverlap);
            int shiftedMismatch = CountCoveredSeams(courseStart, candidate, otherSeams, standardOverlap);
            // Candidates are ranked by fewer lower-course conflicts first, then fewer conflicts
            // with both neighbours, then fewer pieces. A candidate replaces the current best only
            // when it is strictly better on this ordering.
            if (blindMismatch < acceptedBlindMismatch
                || (blindMismatch == acceptedBlindMismatch && shiftedMismatch < acceptedShiftedMismatch)
                || blindMismatch == acceptedBlindMismatch
                    && shiftedMismatch == acceptedShiftedMismatch
                    && candidate.Count < acceptedCount)
            {
                acceptedBlindMismatch = blindMismatch;
                acceptedShiftedMismatch = shiftedMismatch;
                acceptedCount = candidate.Count;
                acceptedCandidate = candidate;
                // A conflict-free layout that does not add pieces ends the search early.
                if (blindMismatch == 0 && shiftedMismatch == 0 && candidate.Count <= representativeBlocks.Count)
                    break;
            }
        }

        if (acceptedCandidate == null)
            return false;

        // The block count is adjusted before positions are rebuilt, because the positional pass
        // indexes the new lengths by placement.
        int firstCourse = representativeBlocks[0].Block.CourseIndex;
        RebuildSegments(line, firstCourse, representativeBlocks, acceptedCandidate, standardLength, allBlocks, warehouse);
        RebuildSegments(
            line,
            representativeBlocks,
            dx,
            dy,
            layOnSide,
            courseStart,
            acceptedCandidate,
            minCutLength,
            warehouse);
        return true;
    }

    /// <summary>
    /// Merges each pair of neighbouring lengths that are both shorter than blindTarget - 1 and
    /// together fit in blindTarget. A merged result can absorb further short pieces, so [200, 200,
    /// 150] with 600 becomes [550], while [200, 250, 600] becomes [450, 600]. Lists with fewer than
    /// two items are returned unchanged.
    /// </summary>
    private static List<int> NormalizeCandidateWithFixedLengths(List<int> candidate, int blindTarget)
    {
        if (candidate.Count < 2)
            return candidate;

        var normalized = new List<int>(candidate.Count)
        {
            candidate[0],
        };
        for (int index = 1; index < candidate.Count; ++index)
        {
            int previous = normalized[normalized.Count - 1];
            int current = candidate[index];
            if (previous < blindTarget - 1
                && current < blindTarget - 1
                && previous + current <= blindTarget)
                normalized[^1] = previous + current;
            else
                normalized.Add(current);
        }

        return normalized;
    }

    /// <summary>
    /// Rebuilds the trimmed run around the target seam from scratch. A first piece that is shorter
    /// than full, in grid steps, is followed by full pieces and a remainder. Each layout is tried
    /// both as given and reversed, and the best one is applied when it beats the current layout.
    /// The run needs the same preconditions as the regrouping strategy.
    /// </summary>
    private static bool TryOptimizeCompensatedTargetSeam(
        LineModel line,
        int parentLength,
        double dx,
        double dy,
        bool layOnSide,
        int courseIndex,
        List<SegmentPlacement> blocks,
        int targetSeam,
        List<SeamRequirement> previousSeams,
        List<SeamRequirement> otherSeams,
        double standardLength,
        double minCutLength,
        double standardOverlap,
        List<BlockModel> allBlocks,
        ProjectWarehouse? warehouse)
    {
        var group = GetContiguousGroup(blocks, targetSeam);
        if (group == null)
            return false;

        var representativeBlocks = GetInternalSeams(line, parentLength, standardLength, group, blocks);
        if (representativeBlocks.Count < 2
            || representativeBlocks.Any(static segment => segment.Block.IsLocked || segment.Block.IsReinforced))
            return false;

        int courseStart = representativeBlocks[0].StartPos;
        // The span runs from the first start to the last end, so any gaps inside the run become
        // part of the new pieces.
        int span = representativeBlocks[representativeBlocks.Count - 1].EndPos - courseStart;
        int fullLength = (int)Math.Round(standardLength);
        int minCut = (int)Math.Round(minCutLength);
        int gridStep = (int)Math.Max(1.0, Math.Round(ProjectConstants.GridStep));
        var representativeLengths = representativeBlocks.Select(static segment => segment.Length).ToList();
        int fixedMismatch = CountCoveredSeams(courseStart, representativeLengths, previousSeams, standardOverlap);
        int fixedShiftedMismatch = CountCoveredSeams(courseStart, representativeLengths, otherSeams, standardOverlap);

        List<List<int>> candidates = [];
        // Every first piece from one grid step below full down to the minimum cut is tried. A
        // first piece that leaves less than a minimum cut behind is skipped.
        for (int starter = fullLength - gridStep; starter >= minCut; starter -= gridStep)
        {
            int remainder = span - starter;
            if (remainder < minCut)
                continue;

            int fullCount = remainder / fullLength;
            int rest = remainder - fullCount * fullLength;
            var tail = new List<int>();
            if (rest > 0)
            {
                // A remainder that is too short is merged with one full piece, and the sum is
                // split near its middle on the grid. For example, with a span of 1250, full 600,
                // grid 50 and minimum cut 150, first piece 550 leaves 700 = 600 + 100. The 100 is
                // too short, so 700 splits into 350 + 350, giving [550, 350, 350].
                if (rest < minCut && fullCount >= 1)
                {
                    int combined = fullLength + rest;
                    int first = (int)(Math.Round(combined / 2.0 / gridStep) * gridStep);
                    tail = [first, combined - first];
                    fullCount--;
                }
                else if (rest < minCut)
                {
                    continue;
                }
                else
                {
                    tail = [rest];
                }
            }

            // The forward layout starts with the first piece; the backward one mirrors it so that
            // the remainder comes first.
            var forward = new List<int> { starter };
            forward.AddRange(Enumerable.Repeat(fullLength, fullCount));
            forward.AddRange(tail);
            candidates.Add(NormalizeCandidateWithFixedLengths(forward, fullLength));

            var backward = new List<int>(tail);
            backward.AddRange(Enumerable.Repeat(fullLength, fullCount));
            backward.Add(starter);
            candidates.Add(NormalizeCandidateWithFixedLengths(backward, fullLength));
        }

        List<int>? acceptedCandidate = null;
        int acceptedBlindMismatch = fixedMismatch;
        int acceptedShiftedMismatch = fixedShiftedMismatch;
        // Starting at int.MaxValue lets the fewest-short-pieces rule pick among conflict-free
        // candidates only when the baseline is already conflict-free.
        int acceptedShortCount = int.MaxValue;
        foreach (var candidate in candidates)
        {
            int blindMismatch = CountCoveredSeams(courseStart, candidate, previousSeams, standardOverlap);
            int shiftedMismatch = CountCoveredSeams(courseStart, candidate, otherSeams, standardOverlap);
            int shortCount = candidate.Count(length => length < fullLength - 1);
            // Ranking: fewer lower-course conflicts, then fewer conflicts with both neighbours;
            // among fully conflict-free results, fewer pieces below full length.
            if (blindMismatch < acceptedBlindMismatch
                || (blindMismatch == acceptedBlindMismatch && shiftedMismatch < acceptedShiftedMismatch)
                || blindMismatch == 0
                    && shiftedMismatch == 0
                    && acceptedBlindMismatch == 0
                    && acceptedShiftedMismatch == 0
                    && shortCount < acceptedShortCount)
            {
                acceptedBlindMismatch = blindMismatch;
                acceptedShiftedMismatch = shiftedMismatch;
                acceptedShortCount = shortCount;
                acceptedCandidate = candidate;
            }
        }

        if (acceptedCandidate == null)
            return false;

        // The course index comes from the caller here, not from the first block.
        RebuildSegments(line, courseIndex, representativeBlocks, acceptedCandidate, standardLength, allBlocks, warehouse);
        RebuildSegments(
            line,
            representativeBlocks,
            dx,
            dy,
            layOnSide,
            courseStart,
            acceptedCandidate,
            minCutLength,
            warehouse);
        return true;
    }

    /// <summary>
    /// Moves the target seam by whole grid steps. Length is taken from one block next to the seam
    /// and given to the nearest block further along that can grow without going past full length.
    /// The first shift that clears the lower course without worsening the other score is applied,
    /// and the new seam position is returned through acceptedTargetSeam. On failure
    /// acceptedTargetSeam keeps the original target.
    /// </summary>
    private static bool TryOptimizeSegments(
        LineModel line,
        int parentLength,
        double dx,
        double dy,
        bool layOnSide,
        List<SegmentPlacement> blocks,
        int targetSeam,
        List<SeamRequirement> previousSeams,
        List<SeamRequirement> otherSeams,
        double standardLength,
        double minCutLength,
        double standardOverlap,
        List<BlockModel> allBlocks,
        ProjectWarehouse? warehouse,
        out int acceptedTargetSeam)
    {
        acceptedTargetSeam = targetSeam;
        var group = GetContiguousGroup(blocks, targetSeam);
        if (group == null)
            return false;

        var representativeBlocks = GetInternalSeams(line, parentLength, standardLength, group, blocks);
        if (representativeBlocks.Count < 2
            || representativeBlocks.Any(static segment => segment.Block.IsLocked || segment.Block.IsReinforced))
            return false;

        // The seam must be the end of one placement and the start of another, each matched within
        // 3 units; otherwise no shift is tried.
        int leftIndex = representativeBlocks.FindIndex(segment => Math.Abs(segment.EndPos - targetSeam) <= 3);
        int rightIndex = representativeBlocks.FindIndex(segment => Math.Abs(segment.StartPos - targetSeam) <= 3);
        if (leftIndex < 0 || rightIndex < 0 || leftIndex == rightIndex)
            return false;

        int courseStart = representativeBlocks[0].StartPos;
        var representativeLengths = representativeBlocks.Select(static segment => segment.Length).ToList();
        int fixedMismatch = CountCoveredSeams(courseStart, representativeLengths, previousSeams, standardOverlap);
        int fixedShiftedMismatch = CountCoveredSeams(courseStart, representativeLengths, otherSeams, standardOverlap);

        int gridStep = (int)Math.Max(1.0, Math.Round(ProjectConstants.GridStep));
        // Shifts are tried from the overlap rounded up to the grid, out to full length minus the
        // minimum cut, in both directions. Smaller shifts are tried only after these. For example,
        // with overlap 150, grid 50, full 600 and minimum cut 100, the order is ±150, ±200 … ±500,
        // then ±50, ±100.
        int minimumShift = (int)Math.Ceiling(standardOverlap / gridStep) * gridStep;
        int minCut = (int)Math.Round(minCutLength);
        int fullLength = (int)Math.Round(standardLength);
        int maxShift = fullLength - minCut;

        var shifts = new List<int>();
        for (int shift = minimumShift; shift <= maxShift; shift += gridStep)
        {
            if (!shifts.Contains(shift)) shifts.Add(shift);
            if (!shifts.Contains(-shift)) shifts.Add(-shift);
        }

        for (int shift = gridStep; shift < minimumShift && shift <= maxShift; shift += gridStep)
        {
            if (!shifts.Contains(shift)) shifts.Add(shift);
            if (!shifts.Contains(-shift)) shifts.Add(-shift);
        }

        foreach (int shift in shifts)
        {
            int candidateSeam = targetSeam + shift;
            // A shifted seam that would still sit inside any lower seam's required overlap is
            // rejected before any lengths are changed.
            if (previousSeams.Any(seam => Math.Abs(candidateSeam - seam.Position) < seam.RequiredOverlap - 0.5))
                continue;

            var candidate = representativeLengths.ToList();
            // A negative shift moves the seam towards the start. The left block loses |shift| and
            // must stay at least a minimum cut, and the first block from the right neighbour
            // onwards that can take |shift| without passing full length gains it.
            if (shift < 0)
            {
                int shortened = candidate[leftIndex] + shift;
                if (shortened < minCut)
                    continue;

                int receiver = -1;
                for (int index = rightIndex; index < representativeBlocks.Count; index++)
                {
                    if (candidate[index] - shift <= fullLength)
                    {
                        receiver = index;
                        break;
                    }
                }

                if (receiver < 0)
                    continue;

                candidate[leftIndex] = shortened;
                candidate[receiver] -= shift;
            }
            else
            {
                // A positive shift shortens the right block instead. The first block from the left
                // neighbour backwards that can still grow by shift takes it.
                int shortened = candidate[rightIndex] - shift;
                if (shortened < minCut)
                    continue;

                int receiver = -1;
                for (int index = leftIndex; index >= 0; index--)
                {
                    if (candidate[index] + shift <= fullLength)
                    {
                        receiver = index;
                        break;
                    }
                }

                if (receiver < 0)
                    continue;

                candidate[rightIndex] = shortened;
                candidate[receiver] += shift;
            }

            candidate = NormalizeCandidateWithFixedLengths(candidate, fullLength);
            int blindMismatch = CountCoveredSeams(courseStart, candidate, previousSeams, standardOverlap);
            int shiftedMismatch = CountCoveredSeams(courseStart, candidate, otherSeams, standardOverlap);
            // Accepted only when no lower-course conflict remains, the combined score is no worse,
            // and at least one score improves.
            if (blindMismatch == 0
                && shiftedMismatch <= fixedShiftedMismatch
                && (blindMismatch < fixedMismatch || shiftedMismatch < fixedShiftedMismatch))
            {
                RebuildSegments(line, representativeBlocks[0].Block.CourseIndex, representativeBlocks, candidate, standardLength, allBlocks, warehouse);
                RebuildSegments(
                    line,
                    representativeBlocks,
                    dx,
                    dy,
                    layOnSide,
                    courseStart,
                    candidate,
                    minCutLength,
                    warehouse);
                acceptedTargetSeam = candidateSeam;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Matches the number of placements to the number of new lengths. New blocks are copied from
    /// the last block's properties, added to allBlocks and appended as zero-length placements at
    /// the last end. Surplus blocks are removed from the end, and their warehouse items are
    /// released. Positions and lengths are set afterwards by the positional overload. The list must
    /// hold at least one placement when blocks are to be added.
    /// </summary>
    private static void RebuildSegments(
        LineModel line,
        int c,
        List<SegmentPlacement> blocks,
        List<int> segments,
        double factoryLength,
        List<BlockModel> allBlocks,
        ProjectWarehouse? warehouse)
    {
        while (blocks.Count < segments.Count)
        {
            var existing = blocks[blocks.Count - 1].Block;
            var newB = new BlockModel
            {
                CatalogItemId = existing.CatalogItemId,
                CustomMarkPrefix = existing.CustomMarkPrefix,
                ParentLineId = existing.ParentLineId,
                PlaneId = existing.PlaneId,
                CourseIndex = c,
                BlockSystem = WallBlockSystem.Ralmebex,
                Length = segments[blocks.Count],
                Width = line.Thickness,
                Height = existing.Height,
                FactoryLength = factoryLength,
                Role = existing.Role,
                Shape = BlockShapeType.Regular,
                Position = existing.Position,
                RotationZ = existing.RotationZ,
                LeftEdge = EdgeTopology.FlatCut,
                RightEdge = EdgeTopology.FlatCut
            };
            allBlocks.Add(newB);
            // The new placement starts and ends at the previous end, so the positional pass
            // measures its move from there.
            blocks.Add(new SegmentPlacement
            {
                Block = newB,
                StartPos = blocks[blocks.Count - 1].EndPos,
                EndPos = blocks[blocks.Count - 1].EndPos
            });
        }

        while (blocks.Count > segments.Count)
        {
            var last = blocks[blocks.Count - 1];
            RalmebexBlockPlacementService.ReleaseWarehouseItem(last.Block, warehouse);
            allBlocks.Remove(last.Block);
            blocks.RemoveAt(blocks.Count - 1);
        }
    }

    /// <summary>
    /// Lays the new lengths end to end from firstStart. Each block is moved along the wall by the
    /// change in its start or end and resized. Its catalog item, role, edges and notes are then
    /// reset, and its offcut is placed in or registered with the warehouse. newSegments needs at
    /// least as many entries as blocks.
    /// </summary>
    private static void RebuildSegments(
        LineModel line,
        List<SegmentPlacement> blocks,
        double dx,
        double dy,
        bool layOnSide,
        int firstStart,
        List<int> newSegments,
        double minCutLength,
        ProjectWarehouse? warehouse)
    {
        int currentPos = firstStart;
        for (int i = 0; i < blocks.Count; i++)
        {
            var placement = blocks[i];
            var b = placement.Block;

            // Locked or reinforced blocks keep their size and place; the cursor only steps over
            // their current length.
            if (b.IsLocked || b.IsReinforced)
            {
                currentPos += placement.Length;
                continue;
            }

            int nextStart = currentPos;
            int nextLength = newSegments[i];
            int nextEnd = nextStart + nextLength;

            double angleRad = b.RotationZ * Math.PI / 180.0;
            double vx = Math.Cos(angleRad);
            double vy = Math.Sin(angleRad);

            // A block whose local x axis points along the wall has its origin at its start, so it
            // moves by the change in start. A block facing the other way has its origin at its
            // end, so it moves by the change in end.
            if (vx * dx + vy * dy >= 0)
            {
                double delta = nextStart - placement.StartPos;
                b.Position = new Point3D(b.Position.X + dx * delta, b.Position.Y + dy * delta, b.Position.Z);
            }
            else
            {
                double delta = nextEnd - placement.EndPos;
                b.Position = new Point3D(b.Position.X + dx * delta, b.Position.Y + dy * delta, b.Position.Z);
            }

            double courseHeight = b.Height > 0 ? b.Height : line.GetCourseHeight(b.CourseIndex);
            // The smallest regular catalog item that can supply the new length for this thickness
            // and height provides the factory length used for the offcut below.
            var (catalogItem, factoryLength) = BlockCatalogService.Instance.ResolveSmallestRegularCatalogItem(
                WallBlockSystem.Ralmebex, line.Thickness, b.Role, nextLength, courseHeight);

            b.Length = nextLength;
            if (catalogItem != null)
            {
                b.CatalogItemId = catalogItem.Id;
                b.CustomMarkPrefix = catalogItem.MarkPrefix;
            }
            // Every resized block becomes a plain wall block unless it belongs to a U-shaped belt.
            if (b.Role != BlockRole.UShapeBelt)
                b.Role = BlockRole.Wall;
            b.LeftEdge = EdgeTopology.FlatCut;
            b.RightEdge = EdgeTopology.FlatCut;
            b.IsTenonCutOff = false;
            placement.StartPos = nextStart;
            placement.EndPos = nextEnd;

            currentPos = nextEnd;

            // An angle-cut block never tries the warehouse offcut; a block whose offcut is
            // supplied by the warehouse keeps its note and factory length as they were.
            if (b.HasAngledCut
                || !Optimization.WarehouseOffcutService.TryPlaceRalmebexOffcut(b, line, nextLength, factoryLength, nextStart, nextEnd, warehouse))
            {
                b.FactoryLength = factoryLength;
                // The manual-cut and opening markers are read from the old note before it is
                // overwritten, so they survive the rewrite.
                bool manualCut = b.Note != null
                    && b.Note.Contains(d.uc.jpp(), StringComparison.OrdinalIgnoreCase);
                bool openingCut = b.HasOpeningCutout
                    || (b.Note != null && b.Note.Contains(d.uc.iuw(), StringComparison.OrdinalIgnoreCase));
                var notes = new List<string>();
                if (layOnSide) notes.Add(d.uc.igm());
                if (line.IsRalmebexHeightLevelingCourse(b.CourseIndex))
                    notes.Add($"{d.uc.jqh()}{courseHeight.ToString(d.uc.hga())}");
                // The offcut is the factory length minus the new length, rounded. For example, a
                // 600 factory block cut to 450 leaves 150, which is recorded in the note.
                int offcut = (int)Math.Round(factoryLength - nextLength);
                if (offcut >= 1)
                {
                    notes.Add($"{d.uc.iuq()}{offcut}{d.uc.jpt()}");
                    // An offcut at least the minimum cut long is added to the warehouse only once
                    // per block. No available, non-user item may already name this block as its
                    // source.
                    if (offcut >= minCutLength - 0.5 &&
                        warehouse != null &&
                        !warehouse.GetAllItems().Any(item => !item.IsUserInventory
                            && item.SourceInfo?.SourceBlockId == b.Id
                            && item.Status == WarehouseItemStatus.Available))
                    {
                        string specName = ProjectWarehouse.GetSpecificationBlockName(b);
                        string remark = b.Role == BlockRole.UShapeBelt ? d.uc.jhc() : d.uc.jha();
                        warehouse.AddDynamicOffcut(
                            offcut, line.Thickness, b.CourseIndex,
                            EdgeTopology.FlatCut, EdgeTopology.FlatCut,
                            line.Id, remark, WallBlockSystem.Ralmebex, courseHeight,
                            specName, line.Mark ?? d.uc.ihe(), b.Role, d.uc.ihe(),
                            b.Id);
                    }
                }
                if (openingCut) notes.Add(d.uc.jpv());
                if (manualCut) notes.Add(d.uc.jpw());
                // The note is rebuilt from scratch and becomes null when nothing applies.
                b.Note = notes.Count > 0 ? string.Join(d.uc.hrr(), notes) : null;
            }
        }
    }
}
