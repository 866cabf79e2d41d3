/*
 * Decides whether the top course of MegaBlock walls should join U-blocks by a mutual miter, and
 * stores the resulting cuts and offsets in a shared CourseLayoutController. Contour rank,
 * partition and role helpers feed the eligibility test in ShouldMiterTopRowUBlocksForLine. The
 * node passes use that test, one for contour steps and one for every node in a
 * BuildingTopologyMap. Regular joints get a mitered pair, and tee nodes get a mitered or straight
 * pair plus a butt cut for the third wall. AdjustTopRowULintelNearMiterCorners and
 * TryPlanTopRowMiteredUSpan only react to cuts already stored with NeedsRowBlockBevel and
 * IsUShapeBelt, so the node passes have to run first for a course. The processedNodes set passed
 * in is shared state: resolved nodes are added to it, and listed nodes are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DaltaZo.Constants;
using DaltaZo.Models;
using DaltaZo.Services.Rendering3D;

namespace DaltaZo.Services.MasonryGeneration
{
    /// <summary>
    /// Верхний ряд Mega-стен с U-блоками: если в каталоге нет углового U-блока под угол узла,
    /// но есть обычные U-блоки под толщину стены, U-блоки в узле стыкуются взаимным срезом (на ус),
    /// а примыкающая стена Т-узла упирается в пару торцом.
    /// </summary>
    public static class TopRowUBlockMiterResolver
    {
        /// <summary>
        /// Shortest shelf, in mm, kept past a mitered end's bevel inset. End blocks are planned at
        /// least BevelInsetMm plus this long, and a lintel that cannot reach the line end is
        /// started at least this far past the inset.
        /// </summary>
        public const double MinInnerShelfAfterMiterMm = 200.0;
        private const double MinTurnMiterDropFromSlaveMm = 2.0;

        /// <summary>
        /// Ранг контура стены: наименьший тип среди контуров, в которые входит линия
        /// (не меньше 1); 4 — линия не входит ни в один контур.
        /// </summary>
        public static int GetWallContourRank(LineModel? line, ProjectDocument? project)
        {
            // A null line, a null project or no contours give 4, the same rank as a line found in
            // no contour.
            if (line == null || project?.Contours == null || project.Contours.Count == 0)
                return 4;

            // int.MaxValue means no containing contour found yet. ContourType values below 1 count
            // as 1, so a line in contours of types 0 and 3 gets rank 1, and one in types 3 and 2
            // gets rank 2.
            int minRank = int.MaxValue;
            foreach (var c in project.Contours)
            {
                if (c?.Lines == null || c.Lines.Count == 0) continue;
                if (!ContourContainsLine(c, line)) continue;
                minRank = Math.Min(minRank, Math.Max(1, c.ContourType));
            }
            return minRank == int.MaxValue ? 4 : minRank;
        }

        /// <summary>
        /// Picks, at a three-line node, two straight walls that continue through each other as
        /// mainA and mainB and the third line as branch. Returns false with all outs null when
        /// there is no such pair, the branch runs close to the main axis, a main ranks worse than
        /// both other lines, or mismatched mains have a partner matching the branch.
        /// </summary>
        public static bool TrySelectStraightMainPairAtTee(
            NodeModel node,
            IReadOnlyList<LineModel> connectedLines,
            ProjectDocument project,
            out LineModel? mainA,
            out LineModel? mainB,
            out LineModel? branch)
        {
            // With unit-length rays, -0.995 accepts pairs within about 5.7° of a straight line,
            // and 0.92 rejects a branch within about 23° of the main axis. Thicknesses within 1 mm
            // count as equal.
            const double OppositeWallDotThreshold = -0.995;
            const double MainCollinearCosThreshold = 0.92;
            const double ThicknessEpsilonMm = 1.0;

            mainA = null;
            mainB = null;
            branch = null;

            if (node == null || connectedLines == null || connectedLines.Count != 3)
                return false;

            LineModel? mA = null, mB = null, b = null;
            // Tries the pairs (0,1), (0,2) and (1,2) in that order and keeps the first nearly
            // opposite one. 3 - i - j is the index of the remaining line, so pair (0,2) leaves
            // index 1. The break and the mA test in the outer condition end both loops on the
            // first hit.
            for (int i = 0; i < 3 && mA == null; i++)
            {
                for (int j = i + 1; j < 3; j++)
                {
                    var a = connectedLines[i];
                    var c = connectedLines[j];
                    // Arcs never form the main pair, but the branch itself is not checked for
                    // being an arc.
                    if (a.IsArc || c.IsArc) continue;
                    var ra = ArcCornerResolver.GetRayFromNodeIntoWall(a, node);
                    var rb = ArcCornerResolver.GetRayFromNodeIntoWall(c, node);
                    // A ray of near-zero length has no direction, so any pair containing one is
                    // skipped.
                    if (ra.LengthSquared <= 1e-6 || rb.LengthSquared <= 1e-6) continue;
                    if (ra.X * rb.X + ra.Y * rb.Y > OppositeWallDotThreshold) continue;
                    mA = a;
                    mB = c;
                    b = connectedLines[3 - i - j];
                    break;
                }
            }
            if (mA == null || mB == null || b == null)
                return false;

            var rayA = ArcCornerResolver.GetRayFromNodeIntoWall(mA, node);
            var rayB = ArcCornerResolver.GetRayFromNodeIntoWall(b, node);
            // Only mA is tested against the branch; mB is within about 6° of the opposite
            // direction, so the same bound holds for it.
            if (Math.Abs(rayA.X * rayB.X + rayA.Y * rayB.Y) > MainCollinearCosThreshold)
                return false;

            int rankA = GetWallContourRank(mA, project);
            int rankB = GetWallContourRank(mB, project);
            int rankBr = GetWallContourRank(b, project);
            // Rejects a main whose rank is strictly higher than both other lines. Ranks A=1, B=3,
            // branch=2 fail because max(1,2)=2 < 3; ranks A=1, B=2, branch=3 pass both checks.
            if (Math.Max(rankA, rankBr) < rankB)
                return false;
            if (Math.Max(rankB, rankBr) < rankA)
                return false;

            // When the mains differ in block system or by more than 1 mm in thickness, the pair is
            // rejected if the branch matches either main in both block system and thickness. Mains
            // that match each other skip this test.
            if (mA.BlockSystem != mB.BlockSystem || Math.Abs(mA.Thickness - mB.Thickness) > ThicknessEpsilonMm)
            {
                bool aBranch = mA.BlockSystem == b.BlockSystem
                    && Math.Abs(mA.Thickness - b.Thickness) <= ThicknessEpsilonMm;
                bool bBranch = mB.BlockSystem == b.BlockSystem
                    && Math.Abs(mB.Thickness - b.Thickness) <= ThicknessEpsilonMm;
                if (aBranch || bBranch)
                    return false;
            }

            // The outs are filled only here, on success.
            mainA = mA;
            mainB = mB;
            branch = b;
            return true;
        }

        /// <summary>
        /// Пара для поворотного среза в Т-узле: две линии с наименьшим рангом контура
        /// (при равенстве — более толстые), если они не лежат на одной прямой;
        /// иначе — линии входящего и исходящего шагов контура.
        /// </summary>
        public static void SelectTurningPairAtTee(
            NodeModel node,
            IReadOnlyList<LineModel> connectedLines,
            ContourStep fallbackIncoming,
            ContourStep fallbackOutgoing,
            ProjectDocument? project,
            out LineModel cornerA,
            out LineModel cornerB,
            out LineModel buttBranch)
        {
            // Sorts by rank ascending, then thicker first, so byRank[0] and byRank[1] are the
            // candidate corner pair. Ranks 1,1,3 with thicknesses 300,400,300 give the order 400
            // (rank 1), 300 (rank 1), 300 (rank 3).
            List<(LineModel Line, int Rank)> byRank = connectedLines
                .Select(l => (l, GetWallContourRank(l, project)))
                .OrderBy(x => x.Item2)
                .ThenByDescending(x => x.l.Thickness)
                .ToList();

            // The rank pair is used only for exactly three lines, and only when the third line
            // ranks strictly worse or the first two are within 1 mm in thickness. Otherwise, or
            // when the two candidates are nearly opposite (dot ≤ -0.98, about 11° from straight
            // for unit rays), the contour steps decide.
            if (byRank.Count == 3)
            {
                bool pairIsOutsideCore = byRank[1].Item2 < byRank[2].Item2;
                bool pairHasSameThickness = Math.Abs(byRank[0].Item1.Thickness - byRank[1].Item1.Thickness) <= 1.0;

                if (pairIsOutsideCore || pairHasSameThickness)
                {
                    var rayA = ArcCornerResolver.GetRayFromNodeIntoWall(byRank[0].Item1, node);
                    var rayB = ArcCornerResolver.GetRayFromNodeIntoWall(byRank[1].Item1, node);
                    if (rayA.X * rayB.X + rayA.Y * rayB.Y > -0.98)
                    {
                        // If the chosen pair is the same two lines as the contour steps, the step
                        // order is kept, so the incoming line becomes cornerA. Otherwise rank
                        // order decides which line is cornerA.
                        bool matchesSteps =
                            (fallbackIncoming.Line.Id == byRank[0].Item1.Id && fallbackOutgoing.Line.Id == byRank[1].Item1.Id)
                            || (fallbackIncoming.Line.Id == byRank[1].Item1.Id && fallbackOutgoing.Line.Id == byRank[0].Item1.Id);
                        if (matchesSteps)
                        {
                            cornerA = fallbackIncoming.Line;
                            cornerB = fallbackOutgoing.Line;
                        }
                        else
                        {
                            cornerA = byRank[0].Item1;
                            cornerB = byRank[1].Item1;
                        }
                        buttBranch = byRank[2].Item1;
                        return;
                    }
                }
            }

            // The incoming line is cornerA. If the outgoing step repeats it, the first other
            // connected line is used. First throws when nothing matches, so this path needs a
            // third line whose id differs from both corner lines.
            var fallbackIn = fallbackIncoming.Line;
            var fallbackOut = fallbackOutgoing.Line.Id != fallbackIn.Id
                ? fallbackOutgoing.Line
                : connectedLines.First(l => l.Id != fallbackIn.Id);
            cornerA = fallbackIn;
            cornerB = fallbackOut;
            buttBranch = connectedLines.First(l => l.Id != fallbackIn.Id && l.Id != fallbackOut.Id);
        }

        /// <summary>
        /// A contour contains the line in three cases: the ids match, the two share the same node
        /// pair in either direction, or a straight contour segment on the same plane lies along the
        /// line within its extent.
        /// </summary>
        private static bool ContourContainsLine(ContourModel contour, LineModel line)
        {
            const double segmentMatchToleranceMm = 2.0;
            const double minOverlapLengthMm = 10.0;

            foreach (var contourLine in contour.Lines)
            {
                if (contourLine == null) continue;

                // An id match counts before any plane or arc test, so it holds across planes and
                // for arcs.
                if (contourLine.Id == line.Id)
                    return true;

                // Project lines dictionaries can hold separate objects for the same building segment
                // (one per contour reference). Match by geometric overlap on the same plane.
                if (contourLine.PlaneId != line.PlaneId) continue;
                if (contourLine.IsArc || line.IsArc) continue;

                // The same two node ids in either orientation count as the same segment without
                // any geometry.
                if ((contourLine.StartNodeId == line.StartNodeId && contourLine.EndNodeId == line.EndNodeId)
                    || (contourLine.StartNodeId == line.EndNodeId && contourLine.EndNodeId == line.StartNodeId))
                    return true;

                if (line.StartNode == null || line.EndNode == null || contourLine.StartNode == null
                    || contourLine.EndNode == null)
                    continue;

                // The line's axis serves as a frame. ux and uy are its unit direction, d1 and d2
                // the perpendicular distances of the contour segment's ends from that infinite
                // axis, and t1 and t2 their positions along it from line.StartNode.
                double dx = line.EndNode.X - line.StartNode.X;
                double dy = line.EndNode.Y - line.StartNode.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                // A line of 1 mm or less gives no usable direction, so geometric matching is
                // skipped for it.
                if (len <= 1.0) continue;

                double ux = dx / len;
                double uy = dy / len;
                double d1 = Math.Abs(
                    (contourLine.StartNode.X - line.StartNode.X) * uy - (contourLine.StartNode.Y - line.StartNode.Y) * ux);
                double d2 = Math.Abs(
                    (contourLine.EndNode.X - line.StartNode.X) * uy - (contourLine.EndNode.Y - line.StartNode.Y) * ux);
                if (d1 > segmentMatchToleranceMm || d2 > segmentMatchToleranceMm) continue;

                double t1 = (contourLine.StartNode.X - line.StartNode.X) * ux
                          + (contourLine.StartNode.Y - line.StartNode.Y) * uy;
                double t2 = (contourLine.EndNode.X - line.StartNode.X) * ux
                          + (contourLine.EndNode.Y - line.StartNode.Y) * uy;

                double minT = Math.Min(t1, t2);
                double maxT = Math.Max(t1, t2);
                // The contour segment must lie within the line's extent, give or take 2 mm, and
                // cover more than 10 mm of it. Line (0,0)-(1000,0) with segment (100,1)-(600,1.5)
                // gives d 1 and 1.5 and t 100..600, an overlap of 500, so it matches. Segment
                // (0,0)-(2000,0) fails because maxT 2000 > 1002.
                if (minT < -segmentMatchToleranceMm || maxT > len + segmentMatchToleranceMm) continue;
                if (maxT - minT <= minOverlapLengthMm) continue;

                return true;
            }

            return false;
        }

        /// <summary>
        /// True only when the line belongs to at least one contour of type above 2 and to none of
        /// type 2 or less. A line in no contour, or a missing project, gives false.
        /// </summary>
        public static bool IsNonBearingPartitionWall(LineModel? line, ProjectDocument? project)
        {
            if (line == null || project?.Contours == null || project.Contours.Count == 0)
                return false;

            bool hasBearing = false;
            bool hasNonBearing = false;
            foreach (var c in project.Contours)
            {
                if (c?.Lines == null || c.Lines.Count == 0) continue;
                if (!ContourContainsLine(c, line)) continue;
                if (c.ContourType <= 2)
                    hasBearing = true;
                else
                    hasNonBearing = true;
            }
            return hasNonBearing && !hasBearing;
        }

        /// <summary>
        /// Every course below the top is Wall, except course 0 of a MegaBlock wall, which is
        /// Starter. The top course, and any index past it, is UShapeBelt unless the RALMEBEX
        /// exceptions or the partition test make it Wall. With CourseCount 4, courses 0 to 2 take
        /// the first branch and course 3 the rest.
        /// </summary>
        public static BlockRole ResolveDesiredCourseRole(LineModel line, int courseIndex, ProjectDocument? project)
        {
            if (courseIndex < line.CourseCount - 1)
                return courseIndex == 0 && line.BlockSystem == WallBlockSystem.MegaBlock
                    ? BlockRole.Starter
                    : BlockRole.Wall;

            if (line.BlockSystem == WallBlockSystem.Ralmebex)
            {
                // A RALMEBEX top course stays plain when it is a leveling course, when the wall has
                // fewer than two courses, or when the wall is thinner than 250 mm.
                if (line.IsRalmebexHeightLevelingCourse(courseIndex) || line.CourseCount < 2 || line.Thickness < 250.0)
                    return BlockRole.Wall;
            }

            // The partition test applies to every block system and runs after the RALMEBEX checks.
            if (IsNonBearingPartitionWall(line, project))
                return BlockRole.Wall;
            return BlockRole.UShapeBelt;
        }

        /// <summary>
        /// True only for the exact top course of a MegaBlock wall whose role there is UShapeBelt.
        /// The global switch must also be on, and the catalog must offer a regular U-block for the
        /// wall thickness but no corner U-block for it with requiredCornerShape.
        /// </summary>
        public static bool ShouldMiterTopRowUBlocksForLine(
            LineModel line,
            int courseIndex,
            ProjectDocument? project,
            BlockShapeType? requiredCornerShape = null)
        {
            if (!ProjectConstants.MiterTopRowUBlocksWhenNoCornerU) return false;
            if (line == null || line.BlockSystem != WallBlockSystem.MegaBlock) return false;
            // Stricter than ResolveDesiredCourseRole: with CourseCount 5, only index 4 passes, and
            // indexes past the top are refused.
            if (courseIndex < 0 || courseIndex != line.CourseCount - 1 || line.CourseCount < 1) return false;

            if (ResolveDesiredCourseRole(line, courseIndex, project) != BlockRole.UShapeBelt) return false;

            var catalog = BlockCatalogService.Instance;
            if (!catalog.HasRegularUBlockForWall(WallBlockSystem.MegaBlock, line.Thickness, 0))
                return false;

            return !catalog.HasCornerUBlockForWall(WallBlockSystem.MegaBlock, line.Thickness, requiredCornerShape);
        }

        /// <summary>
        /// Dispatches a contour node by topology type: regular joints go to the two-line handler,
        /// and tees with exactly three lines to the tee handler. A null topology, the switch being
        /// off, any other junction type, or a failed handler all give false. Only the tee handler
        /// fills the transit outs, when it keeps a straight main pair.
        /// </summary>
        public static bool TryPreResolveTopRowNodeBeforeLintels(
            NodeModel node,
            ContourStep incoming,
            ContourStep outgoing,
            NodeTopologyInfo? topologyInfo,
            HashSet<System.Guid>? extensionLineIds,
            int courseIndex,
            ProjectDocument? project,
            CourseLayoutController layoutController,
            out bool needsStraightTransitAfterLintels,
            out LineModel? transitMain1,
            out LineModel? transitMain2)
        {
            needsStraightTransitAfterLintels = false;
            transitMain1 = null;
            transitMain2 = null;

            if (topologyInfo == null || !ProjectConstants.MiterTopRowUBlocksWhenNoCornerU)
                return false;

            if (topologyInfo.Type == JunctionType.RegularJoint)
            {
                // The contour steps' lines are passed in order, so the incoming line becomes lineA
                // of the mitered pair.
                return TryPreResolveRegularTopRowUMiter(
                    node, incoming.Line, outgoing.Line, courseIndex, project, layoutController);
            }

            // The && short-circuit skips the tee handler unless there are exactly three lines, and
            // the outs then stay false and null.
            if (topologyInfo.Type == JunctionType.TeeJunction
                && topologyInfo.ConnectedLines.Count == 3
                && TryPreResolveTeeTopRowUMiter(
                    node,
                    incoming,
                    outgoing,
                    topologyInfo.ConnectedLines,
                    extensionLineIds,
                    courseIndex,
                    project,
                    layoutController,
                    out needsStraightTransitAfterLintels,
                    out transitMain1,
                    out transitMain2))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Miters a two-line node when at least one of its lines qualifies. Both lines then get
        /// cuts, even if only one of them qualifies.
        /// </summary>
        private static bool TryPreResolveRegularTopRowUMiter(
            NodeModel node,
            LineModel incoming,
            LineModel outgoing,
            int courseIndex,
            ProjectDocument? project,
            CourseLayoutController layoutController)
        {
            // The course must exist on both lines.
            if (courseIndex >= incoming.CourseCount || courseIndex >= outgoing.CourseCount) return false;

            var rayIn = ArcCornerResolver.GetRayFromNodeIntoWall(incoming, node);
            var rayOut = ArcCornerResolver.GetRayFromNodeIntoWall(outgoing, node);
            // The sign of the 2D cross product of the two rays picks the corner U-block shape
            // asked of the catalog. Rays (1,0) and (0,1) give cross 1, so UShapeLeft; swapping
            // them gives -1, so UShapeRight. A cross of exactly 0 also gives UShapeRight.
            double cross = rayIn.X * rayOut.Y - rayIn.Y * rayOut.X;
            var required = cross > 0 ? BlockShapeType.UShapeLeft : BlockShapeType.UShapeRight;

            bool inSlave = ShouldMiterTopRowUBlocksForLine(incoming, courseIndex, project, required);
            bool outMaster = ShouldMiterTopRowUBlocksForLine(outgoing, courseIndex, project, required);
            if (!inSlave && !outMaster) return false;

            // incoming is passed as lineA, so it receives the master cut and outgoing the slave
            // cut.
            ApplyStabilizedTurningMiterPair(node, incoming, outgoing, courseIndex, project, layoutController);
            return true;
        }

        /// <summary>
        /// Picks a corner pair and a branch, and returns false when neither corner line qualifies.
        /// Otherwise it either keeps a straight pair with zero offsets and butts the branch against
        /// cornerA, or miters the pair and butts the branch against the corner line nearer to
        /// perpendicular to it.
        /// </summary>
        private static bool TryPreResolveTeeTopRowUMiter(
            NodeModel node,
            ContourStep incoming,
            ContourStep outgoing,
            List<LineModel> connectedLines,
            HashSet<System.Guid>? extensionLineIds,
            int courseIndex,
            ProjectDocument? project,
            CourseLayoutController layoutController,
            out bool needsStraightTransitAfterLintels,
            out LineModel? transitMain1,
            out LineModel? transitMain2)
        {
            needsStraightTransitAfterLintels = false;
            transitMain1 = null;
            transitMain2 = null;

            SelectTurningPairAtTopRowTee(
                node, incoming, outgoing, connectedLines, extensionLineIds, project,
                out var cornerA, out var cornerB, out var branch);

            // No corner shape is passed here, unlike the regular joint, so eligibility is checked
            // with requiredCornerShape left null.
            bool turnAEligible = ShouldMiterTopRowUBlocksForLine(cornerA, courseIndex, project);
            bool turnBEligible = ShouldMiterTopRowUBlocksForLine(cornerB, courseIndex, project);
            if (!turnAEligible && !turnBEligible) return false;

            var rayA = ArcCornerResolver.GetRayFromNodeIntoWall(cornerA, node);
            var rayB = ArcCornerResolver.GetRayFromNodeIntoWall(cornerB, node);
            // A dot below -0.92 (within about 23° of straight for unit rays) counts as a straight
            // pair. hasExtensionPair only checks that neither corner line is an arc.
            bool isStraightPair = rayA.X * rayB.X + rayA.Y * rayB.Y < -0.92;
            bool hasExtensionPair = (!cornerA.IsArc && !cornerB.IsArc);

            if (isStraightPair && hasExtensionPair)
            {
                // Both main lines get a zero offset at this node. The third argument tells the
                // controller which end of each line touches the node.
                layoutController.SetNodeOffset(cornerA.Id, courseIndex, cornerA.StartNodeId == node.Id, 0, false);
                layoutController.SetNodeOffset(cornerB.Id, courseIndex, cornerB.StartNodeId == node.Id, 0, false);

                // branch takes the lineA slot (the end being cut) and cornerA the lineB slot. With
                // includeButt false, cornerA is the wall it butts against, and cornerB's slot is
                // not read.
                ApplyButtCutAgainstPair(node, branch, cornerA, cornerB,
                    includeButt: false, courseIndex, project, layoutController);
                // The caller gets the straight pair back through the outs; no miter cut is stored
                // for it here.
                needsStraightTransitAfterLintels = true;
                transitMain1 = cornerA;
                transitMain2 = cornerB;
                return true;
            }

            // Mitered path: cornerA takes the master cut and cornerB the slave cut. The branch is
            // then butted with includeButt true.
            ApplyStabilizedTurningMiterPair(node, cornerA, cornerB, courseIndex, project, layoutController);
            ApplyButtCutAgainstPair(node, branch, cornerA, cornerB,
                includeButt: true, courseIndex, project, layoutController);
            return true;
        }

        /// <summary>
        /// Scans every node of the building topology for one course. It applies the same top-course
        /// miters to nodes not yet in processedNodes and adds each node it resolves. Nodes with
        /// fewer than two lines, nodes past every connected line's top course, and nodes under a
        /// locked block of that course are left alone.
        /// </summary>
        public static void PreResolveCrossContourTopRowNodes(
            ProjectDocument project,
            BuildingTopologyMap topologyMap,
            int courseIndex,
            HashSet<System.Guid> processedNodes,
            List<BlockModel> lockedBlocks,
            CourseLayoutController layoutController)
        {
            if (!ProjectConstants.MiterTopRowUBlocksWhenNoCornerU || topologyMap?.NodeTopologies == null)
                return;

            foreach (var kvp in topologyMap.NodeTopologies)
            {
                System.Guid nodeId = kvp.Key;
                if (processedNodes.Contains(nodeId)) continue;

                var info = kvp.Value;
                if (info.ConnectedLines.Count < 2) continue;

                // A node is skipped only when the course is past every connected line. Lines with
                // 3 and 5 courses still take course 4.
                bool rowAboveAllLines = info.ConnectedLines.All(l => courseIndex >= l.CourseCount);
                if (rowAboveAllLines) continue;

                // Only the first connected line is used for the plane test against locked blocks.
                bool coveredByLockedBlock = IsNodeInsideLockedBlock(
                    info.Node, info.ConnectedLines[0], courseIndex, lockedBlocks);
                if (coveredByLockedBlock) continue;

                // Connection order stands in for incoming and outgoing. A node is marked only on
                // success, so a node that fails stays open to later passes.
                if (info.Type == JunctionType.RegularJoint && info.ConnectedLines.Count == 2)
                {
                    var a = info.ConnectedLines[0];
                    var b = info.ConnectedLines[1];
                    if (TryPreResolveRegularTopRowUMiter(info.Node, a, b, courseIndex, project, layoutController))
                        processedNodes.Add(nodeId);
                    continue;
                }

                if (info.Type == JunctionType.TeeJunction && info.ConnectedLines.Count == 3)
                {
                    var l1 = info.ConnectedLines[0];
                    var l2 = info.ConnectedLines[1];
                    if (l1.StartNode == null || l1.EndNode == null || l2.StartNode == null || l2.EndNode == null)
                        continue;

                    // Builds contour steps from the first two connected lines: l1 arrives at the
                    // node from its far end, and l2 leaves toward its far end. The tee selection
                    // decides which lines really pair.
                    var farNodeA = l1.StartNodeId == nodeId ? l1.EndNode : l1.StartNode;
                    var farNodeB = l2.StartNodeId == nodeId ? l2.EndNode : l2.StartNode;
                    var stepIn = new ContourStep { Line = l1, From = farNodeA, To = info.Node };
                    var stepOut = new ContourStep { Line = l2, From = info.Node, To = farNodeB };

                    // With a null extension set, no line counts as an extension, so the tee pair
                    // comes from rank alone or from geometry.
                    if (TryPreResolveTeeTopRowUMiter(
                            info.Node,
                            stepIn,
                            stepOut,
                            info.ConnectedLines,
                            null,
                            courseIndex,
                            project,
                            layoutController,
                            out var needsTransit,
                            out _,
                            out _))
                    {
                        // A straight-pair tee reports needsTransit and is not added to
                        // processedNodes, so a later pass with the same set still sees it. The
                        // returned main lines are discarded here.
                        if (!needsTransit)
                            processedNodes.Add(nodeId);
                    }
                }
            }
        }

        /// <summary>
        /// Moves a top-course lintel span [absStart, absEnd], given as positions along the line,
        /// when an end of the line carries a mitered U-belt cut. The lintel then either sits on the
        /// line end or leaves a shelf of about 200 mm past the bevel. Only cuts stored with both
        /// NeedsRowBlockBevel and IsUShapeBelt count; butt cuts from ApplyButtCutAgainstPair are
        /// stored without the bevel flag and are ignored.
        /// </summary>
        public static void AdjustTopRowULintelNearMiterCorners(
            ref double absStart,
            ref double absEnd,
            OpeningModel opening,
            double supportOverlap,
            double actualLineStart,
            double actualLineEnd,
            double selectedFactoryLength,
            double maxCatalogLintelLength,
            System.Guid lineId,
            int courseIndex,
            CourseLayoutController layoutController)
        {
            const double minSpanMm = 50.0;

            AngledNodeCutInfo? startCut = null;
            if (layoutController.TryGetAngledNodeCut(lineId, courseIndex, isStartNode: true, out var startBest)
                && startBest.NeedsRowBlockBevel && startBest.IsUShapeBelt)
            {
                startCut = startBest;
            }

            AngledNodeCutInfo? endCut = null;
            if (layoutController.TryGetAngledNodeCut(lineId, courseIndex, isStartNode: false, out var endBest)
                && endBest.NeedsRowBlockBevel && endBest.IsUShapeBelt)
            {
                endCut = endBest;
            }

            // Without a qualifying cut at either end, the span is left unchanged.
            if (startCut == null && endCut == null)
                return;

            double openingStart = opening.DistanceFromStart;
            double openingEnd = opening.DistanceFromStart + opening.Width;
            double supportStart = Math.Max(actualLineStart, openingStart - supportOverlap);
            double supportEnd = Math.Min(actualLineEnd, openingEnd + supportOverlap);

            // Минимальная опорная полка под перемычку.
            double supportMargin = Math.Max(MinInnerShelfAfterMiterMm, supportOverlap);

            if (startCut != null)
            {
                // A lintel already within 2 mm of the line start is snapped onto it. Otherwise, if
                // the shelf between the bevel inset and the lintel start is under 199.5 mm, three
                // placements are tried in order.
                double leftEdgeExtent = absStart - actualLineStart;
                double shelfAfterStart = leftEdgeExtent - startCut.Cut.BevelInsetMm;
                if (leftEdgeExtent <= 2.0)
                {
                    absStart = actualLineStart;
                }
                else if (shelfAfterStart < MinInnerShelfAfterMiterMm - 0.5)
                {
                    // resolvedLength is at least the selected factory length, even when the
                    // current span is shorter.
                    double resolvedLength = Math.Max(
                        absEnd - absStart,
                        selectedFactoryLength);
                    double prefixShelfAfterOpening = absEnd - openingEnd;
                    double prefixEndCandidate = Math.Min(
                        actualLineEnd,
                        actualLineStart + resolvedLength);

                    // First choice applies when the lintel already passes the opening end by more
                    // than supportMargin, and a piece of resolvedLength laid from the line start
                    // still reaches supportEnd. The lintel then starts at the line start.
                    if (prefixShelfAfterOpening > supportMargin + 0.5 && prefixEndCandidate >= supportEnd - 0.5)
                    {
                        absStart = actualLineStart;
                        absEnd = prefixEndCandidate;
                    }
                    else if (actualLineStart + maxCatalogLintelLength >= supportEnd - 0.5 &&
                             supportEnd <= absEnd + 0.5)
                    {
                        // Second choice: the longest catalog lintel from the line start reaches
                        // supportEnd, which the lintel already covered. Example: start 0, inset
                        // 120, span 150..1550, opening 400..1300, overlap 250, factory 1500, max
                        // 3000. The shelf is 30, the first test fails (250 is not above 250.5),
                        // and the span becomes 0..1550.
                        absStart = actualLineStart;
                        double alternateEnd = actualLineStart +
                            Math.Max(resolvedLength, supportEnd - actualLineStart);
                        absEnd = Math.Max(
                            supportEnd,
                            Math.Min(actualLineEnd, alternateEnd));
                    }
                    else
                    {
                        // Узкая полка: начало перемычки на BevelInsetMm + 200 мм от торца.
                        double narrowStart = actualLineStart + startCut.Cut.BevelInsetMm + MinInnerShelfAfterMiterMm;
                        // Last choice starts the lintel at inset + 200 from the line start. It is
                        // used only if that still lies at or before supportStart and leaves more
                        // than 50 mm of lintel; otherwise absStart stays.
                        if (narrowStart <= supportStart + 0.5 &&
                            narrowStart < absEnd - minSpanMm)
                        {
                            absStart = narrowStart;
                        }
                    }
                }
            }

            if (endCut != null)
            {
                // Mirrors the start side on the values the start side left. It returns right after
                // either of its first two placements, so the narrow fallback runs only when both
                // fail.
                double rightEdgeExtent = actualLineEnd - absEnd;
                double shelfBeforeEnd = rightEdgeExtent - endCut.Cut.BevelInsetMm;
                if (rightEdgeExtent <= 2.0)
                {
                    absEnd = actualLineEnd;
                }
                else if (shelfBeforeEnd < MinInnerShelfAfterMiterMm - 0.5)
                {
                    double resolvedLength = Math.Max(
                        absEnd - absStart,
                        selectedFactoryLength);
                    double prefixShelfBeforeOpening = openingStart - absStart;
                    double prefixStart = Math.Max(actualLineStart, actualLineEnd - resolvedLength);
                    // Перенос к правому торцу допустим, если левый срез отсутствует
                    // или начало перемычки уже сдвинуто от левого торца.
                    bool prefixAllowed = startCut == null ||
                        Math.Abs(absStart - actualLineStart) > 2.0;
                    // If the start had a cut and was snapped onto the line start, prefixAllowed is
                    // false. The second placement then keeps absStart and only succeeds when the
                    // whole line fits within the largest catalog lintel.
                    if (prefixAllowed &&
                        prefixShelfBeforeOpening > supportMargin + 0.5 &&
                        prefixStart <= supportStart + 0.5)
                    {
                        absEnd = actualLineEnd;
                        absStart = prefixStart;
                        return;
                    }

                    // Second end placement: the longest catalog lintel ending at the line end
                    // reaches supportStart. With prefixAllowed, supportStart must not lie before
                    // the current start.
                    if (actualLineEnd - maxCatalogLintelLength <= supportStart + 0.5 &&
                        (prefixAllowed
                            ? supportStart >= absStart - 0.5
                            : actualLineEnd - actualLineStart <= maxCatalogLintelLength + 0.5))
                    {
                        absEnd = actualLineEnd;
                        if (prefixAllowed)
                        {
                            // The start goes back far enough for resolvedLength and for
                            // supportStart, but never past supportStart or before the line start.
                            // Line end 5000, supportStart 3600 and resolvedLength 1500 give
                            // absStart 3500.
                            absStart = Math.Min(
                                supportStart,
                                Math.Max(actualLineStart, actualLineEnd - Math.Max(resolvedLength, actualLineEnd - supportStart)));
                        }
                        return;
                    }

                    // Узкая полка у правого торца.
                    double narrowEnd = actualLineEnd - endCut.Cut.BevelInsetMm - MinInnerShelfAfterMiterMm;
                    // Narrow fallback ends the lintel at inset + 200 before the line end. It is
                    // used only if that still covers supportEnd and keeps more than 50 mm of
                    // lintel.
                    if (narrowEnd >= supportEnd - 0.5 && narrowEnd > absStart + minSpanMm)
                    {
                        absEnd = narrowEnd;
                    }
                }
            }
        }

        /// <summary>
        /// Планирует длины блоков верхнего ряда между торцами, на которых U-блоки срезаны на ус.
        /// Возвращает false, если ни на одном торце участка нет такого среза.
        /// </summary>
        public static bool TryPlanTopRowMiteredUSpan(
            System.Guid lineId,
            int courseIndex,
            double effectiveStart,
            double effectiveEnd,
            double actualLineStart,
            double actualLineEnd,
            bool isForward,
            List<double> lowerSeams,
            List<double> availableFactoryLengths,
            double maxRegularLength,
            double minCutLen,
            CourseLayoutController layoutController,
            System.Func<double, double, bool, bool, List<double>, List<double>, double, (bool, List<double>)> spanPlanner,
            out bool layFromLocalStart,
            out List<double> plannedLengths)
        {
            // The 2 mm end tolerances decide whether the span reaches a line end, where a stored
            // cut applies.
            const double leftEndToleranceMm = 2.0;
            const double rightEndToleranceMm = 2.0;
            const double seamLift = 1.0;
            const double seamStepFloorMm = 50.0;
            const double lengthTolerance = 0.5;

            // layFromLocalStart always equals isForward; only plannedLengths depends on the cuts.
            layFromLocalStart = isForward;
            plannedLengths = new List<double>();

            AngledNodeCutInfo? leftBevelCut = null;
            // A bevel counts only when the span reaches that line end within 2 mm and the stored
            // cut carries both the row-bevel and U-belt flags.
            if (Math.Abs(effectiveStart - actualLineStart) <= leftEndToleranceMm &&
                layoutController.TryGetAngledNodeCut(lineId, courseIndex, isStartNode: true, out var leftInfo) &&
                leftInfo.NeedsRowBlockBevel && leftInfo.IsUShapeBelt)
            {
                leftBevelCut = leftInfo;
            }

            AngledNodeCutInfo? rightBevelCut = null;
            if (Math.Abs(effectiveEnd - actualLineEnd) <= rightEndToleranceMm &&
                layoutController.TryGetAngledNodeCut(lineId, courseIndex, isStartNode: false, out var rightInfo) &&
                rightInfo.NeedsRowBlockBevel && rightInfo.IsUShapeBelt)
            {
                rightBevelCut = rightInfo;
            }

            bool hasLeftBevelCut = leftBevelCut != null;
            bool hasRightBevelCut = rightBevelCut != null;
            if (!hasLeftBevelCut && !hasRightBevelCut)
                return false;

            // The span is rounded to 0.01 mm. Up to maxRegularLength + 0.5 it becomes one block of
            // exactly that length.
            double totalSpan = Math.Round(effectiveEnd - effectiveStart, 2);

            // Участок помещается в один блок.
            if (totalSpan <= maxRegularLength + lengthTolerance)
            {
                plannedLengths = new List<double> { totalSpan };
                return true;
            }

            // Shortened end blocks are floored to multiples of seamStep, which is at least 50 mm.
            double seamStep = Math.Max(seamStepFloorMm, ProjectConstants.GridStep);

            // The shortest allowed end block is inset + 200, clamped to [minCutLen,
            // maxRegularLength]. Inset 120, minCutLen 150 and max 600 give 320. An end without a
            // cut just uses minCutLen.
            double lengthY = hasLeftBevelCut
                ? Math.Min(maxRegularLength, Math.Max(minCutLen, leftBevelCut!.Cut.BevelInsetMm + MinInnerShelfAfterMiterMm))
                : minCutLen;

            double lengthZ = hasRightBevelCut
                ? Math.Min(maxRegularLength, Math.Max(minCutLen, rightBevelCut!.Cut.BevelInsetMm + MinInnerShelfAfterMiterMm))
                : minCutLen;

            // Срез только на левом торце.
            if (hasLeftBevelCut && !hasRightBevelCut)
            {
                // The mitered left block is full length unless the rest would be shorter than
                // minCutLen. Example with max 600, minCut 150, step 50, span 700: the rest is 100,
                // so the block becomes max(lengthY, floor(550/50)*50) = 550.
                double lLength = maxRegularLength;
                double remain = totalSpan - lLength;
                if (remain < minCutLen - lengthTolerance)
                {
                    lLength = Math.Max(lengthY,
                        Math.Floor((totalSpan - minCutLen) / seamStep) * seamStep);
                }

                double innerStart = effectiveStart + lLength;
                double innerEnd = effectiveEnd;

                // Lower-course seams lying more than 1 mm inside the inner part go to spanPlanner.
                // Its lengths are reversed when its flag comes back false, then follow the lLength
                // end block.
                var lifted = lowerSeams.Where(s => s > innerStart + seamLift && s < innerEnd - seamLift).ToList();
                var (innerForward, innerLens) = spanPlanner(innerStart, innerEnd, true, true, lifted, availableFactoryLengths, minCutLen);
                if (!innerForward) innerLens.Reverse();

                // Any shortfall between the inner part and the planner's lengths is folded into
                // one block when it is at most 2.5 mm.
                var leftover = innerEnd - innerStart - innerLens.Sum();
                PropagateLeftoverToLastRegularBlock(innerLens, leftover, maxRegularLength);

                plannedLengths = new List<double>(1 + innerLens.Count) { lLength };
                plannedLengths.AddRange(innerLens);
                return true;
            }

            // Срез только на правом торце.
            if (!hasLeftBevelCut && hasRightBevelCut)
            {
                // Mirrors the left-only case with the mitered block last. The planner's fourth
                // argument is false here instead of true.
                double rLength = maxRegularLength;
                if (totalSpan - rLength < minCutLen - lengthTolerance)
                {
                    rLength = Math.Max(lengthZ,
                        Math.Floor((totalSpan - minCutLen) / seamStep) * seamStep);
                }

                double innerStart = effectiveStart;
                double innerEnd = effectiveEnd - rLength;

                var lifted = lowerSeams.Where(s => s > innerStart + seamLift && s < innerEnd - seamLift).ToList();
                var (innerForward, innerLens) = spanPlanner(innerStart, innerEnd, true, false, lifted, availableFactoryLengths, minCutLen);
                if (!innerForward) innerLens.Reverse();

                var leftover = innerEnd - innerStart - innerLens.Sum();
                PropagateLeftoverToLastRegularBlock(innerLens, leftover, maxRegularLength);

                plannedLengths = new List<double>(1 + innerLens.Count);
                plannedLengths.AddRange(innerLens);
                plannedLengths.Add(rLength);
                return true;
            }

            // Срезы на обоих торцах, участок не длиннее двух блоков: два торцевых блока.
            if (totalSpan <= 2.0 * maxRegularLength + lengthTolerance)
            {
                // Two end blocks only. The left one takes what the right minimum leaves, floored
                // to seamStep and at least lengthY. Span 1000, max 600, lengthY and lengthZ 300
                // give 600 and 400. If the right one would exceed max + 0.5, it is set to max and
                // the left gets the rest.
                double newLeftTrim = Math.Min(maxRegularLength, totalSpan - lengthZ);
                newLeftTrim = Math.Max(lengthY, Math.Floor(newLeftTrim / seamStep) * seamStep);

                double newRightTrim = Math.Round(totalSpan - newLeftTrim, 2);
                if (newRightTrim > maxRegularLength + lengthTolerance)
                {
                    newRightTrim = maxRegularLength;
                    newLeftTrim = Math.Round(totalSpan - newRightTrim, 2);
                }

                plannedLengths = new List<double>(2) { newLeftTrim, newRightTrim };
                return true;
            }

            // Срезы на обоих торцах, длинный участок: два торцевых блока и раскладка между ними.
            double topLeft = maxRegularLength;
            // This case only runs for spans over 2 * max + 0.5, so the inner part is always above
            // 0.5 mm before the correction.
            double topRight = maxRegularLength;
            double innerOuterTotal = totalSpan - topLeft - topRight;
            // An inner part shorter than minCutLen is lengthened by shortening the right block in
            // seamStep units, only while it stays at least lengthZ. Span 1300, max 600, minCut 150
            // give inner 100, deficit 50, lift 50, so the right block is 550 and inner 150.
            if (innerOuterTotal < minCutLen - lengthTolerance)
            {
                var deficit = minCutLen - innerOuterTotal;
                var lift = Math.Ceiling(deficit / seamStep) * seamStep;
                if (topRight - lift >= lengthZ)
                {
                    topRight -= lift;
                }
            }

            var innerStartLeft = effectiveStart + topLeft;
            var innerEndRight = effectiveEnd - topRight;

            var liftedList = lowerSeams.Where(s => s > innerStartLeft + seamLift && s < innerEndRight - seamLift).ToList();
            var (intForward, intLens) = spanPlanner(innerStartLeft, innerEndRight, true, true, liftedList, availableFactoryLengths, minCutLen);
            if (!intForward) intLens.Reverse();

            var leftoverFull = innerEndRight - innerStartLeft - intLens.Sum();
            PropagateLeftoverToLastRegularBlock(intLens, leftoverFull, maxRegularLength);

            plannedLengths = new List<double>(2 + intLens.Count) { topLeft };
            plannedLengths.AddRange(intLens);
            plannedLengths.Add(topRight);
            return true;
        }

        /// <summary>
        /// Добавляет небольшой остаток (до 2.5 мм) к первому неполному блоку, который его вмещает,
        /// иначе к последнему блоку.
        /// </summary>
        private static void PropagateLeftoverToLastRegularBlock(
            List<double> lengths,
            double leftover,
            double maxRegularBlockLength)
        {
            // Leftovers of 0.01 mm or less, or over 2.5 mm, are ignored. The list is changed in
            // place.
            if (lengths.Count == 0 || Math.Abs(leftover) <= 0.01 || Math.Abs(leftover) > 2.5)
                return;

            const double StitchEps = 0.45;
            const double UBlockMinLengthMm = 25.0;
            for (int i = 0; i < lengths.Count; i++)
            {
                // Blocks within 1 mm of full length are skipped. The first shorter block that
                // stays at least 25 mm and at most max + 0.45 takes the leftover. With [600, 430,
                // 600], max 600 and 1.2, the list becomes [600, 431.2, 600].
                if (lengths[i] >= maxRegularBlockLength - 1.0)
                    continue;
                if (lengths[i] + leftover < UBlockMinLengthMm)
                    continue;
                if (lengths[i] + leftover <= maxRegularBlockLength + StitchEps)
                {
                    lengths[i] = Math.Round(lengths[i] + leftover, 2);
                    return;
                }
            }

            // If no block qualifies, the last one takes it, even past full length: [600, 600] with
            // 1.2 ends as [600, 601.2].
            lengths[^1] = Math.Round(lengths[^1] + leftover, 2);
        }

        private static void ApplyStabilizedTurningMiterPair(
            NodeModel node,
            LineModel lineA,
            LineModel lineB,
            int courseIndex,
            ProjectDocument? project,
            CourseLayoutController layoutController)
        {
            if (lineA.StartNode == null || lineA.EndNode == null || lineB.StartNode == null || lineB.EndNode == null)
                return;

            // Each wall's alignment offset and first catalog U-belt length feed the corner solver.
            double offsetA = layoutController.GetWallAlignmentOffset(lineA);
            double offsetB = layoutController.GetWallAlignmentOffset(lineB);
            double factoryLengthA = ResolveUBeltFactoryLength(lineA);
            double factoryLengthB = ResolveUBeltFactoryLength(lineB);

            var farNodeA = lineA.StartNodeId == node.Id ? lineA.EndNode : lineA.StartNode;
            var farNodeB = lineB.StartNodeId == node.Id ? lineB.EndNode : lineB.StartNode;

            // The arc solver gets both factory lengths when either line is an arc. The straight
            // solver gets the smaller of the two and the far nodes that fix each wall's direction.
            var solution = lineA.IsArc || lineB.IsArc
                ? ArcCornerResolver.SolveArcCorner(
                    node,
                    lineA,
                    lineB,
                    offsetA,
                    offsetB,
                    WallBlockSystem.MegaBlock,
                    BlockRole.UShapeBelt,
                    AngledCornerSettings.MegaBlockJointMode,
                    factoryLengthA,
                    factoryLengthB,
                    true)
                : AngledCornerResolver.Solve(
                    node, farNodeA, farNodeB,
                    lineA, lineB,
                    offsetA, offsetB,
                    WallBlockSystem.MegaBlock,
                    BlockRole.UShapeBelt,
                    AngledCornerSettings.MegaBlockJointMode,
                    Math.Min(factoryLengthA, factoryLengthB),
                    true);

            // Each end's U-belt flag comes from its own line's course role; the row-bevel flag is
            // set regardless.
            bool lineAIsUShape = ResolveDesiredCourseRole(lineA, courseIndex, project) == BlockRole.UShapeBelt;
            bool lineBIsUShape = ResolveDesiredCourseRole(lineB, courseIndex, project) == BlockRole.UShapeBelt;

            // lineA always takes the master cut and lineB the slave cut, both with the same turn
            // angle. Both mitered ends are marked as needing a row-block bevel.
            layoutController.SetAngledNodeCut(
                lineA.Id, courseIndex, lineA.StartNodeId == node.Id,
                solution.MasterCut,
                AngledJointStrategy.Miter,
                solution.TurnAngleDeg,
                needsRowBlockBevel: true,
                isUShapeBelt: lineAIsUShape);
            layoutController.SetAngledNodeCut(
                lineB.Id, courseIndex, lineB.StartNodeId == node.Id,
                solution.SlaveCut,
                AngledJointStrategy.Miter,
                solution.TurnAngleDeg,
                needsRowBlockBevel: true,
                isUShapeBelt: lineBIsUShape);
        }

        /// <summary>
        /// Торцевое примыкание стены к паре линий узла. С <paramref name="includeButt"/> опорной
        /// берётся та из двух линий, что ближе к перпендикуляру к примыкающей стене.
        /// </summary>
        private static void ApplyButtCutAgainstPair(
            NodeModel node,
            LineModel lineA,
            LineModel lineB,
            LineModel buttBranch,
            bool includeButt,
            int courseIndex,
            ProjectDocument? project,
            CourseLayoutController layoutController)
        {
            // Stops when lineA has no such course. In the tee calls lineA is the branch wall whose
            // end is cut.
            if (courseIndex >= lineA.CourseCount)
                return;

            var rayA = ArcCornerResolver.GetRayFromNodeIntoWall(lineA, node);
            var rayB = ArcCornerResolver.GetRayFromNodeIntoWall(lineB, node);
            LineModel masterForCut = lineB;
            if (includeButt)
            {
                var rayBranch = ArcCornerResolver.GetRayFromNodeIntoWall(buttBranch, node);
                // These values are absolute dot products, not cross products; the smaller one
                // means nearer to perpendicular. Ray A (0,1), B (1,0), buttBranch (-0.6,0.8) give
                // 0 and 0.8, so lineB is kept; a tie also keeps lineB.
                double crossAB = Math.Abs(rayA.X * rayB.X + rayA.Y * rayB.Y);
                double crossAButt = Math.Abs(rayA.X * rayBranch.X + rayA.Y * rayBranch.Y);
                masterForCut = crossAB > crossAButt ? buttBranch : lineB;
            }

            // slaveIsStart selects which end of lineA gets the cut.
            bool slaveIsStart = lineA.StartNodeId == node.Id;
            double offsetSlave = layoutController.GetWallAlignmentOffset(lineA);
            double offsetMaster = layoutController.GetWallAlignmentOffset(masterForCut);

            // When no butt solution exists, nothing is stored for this node.
            if (!ArcCornerResolver.TrySolveButtAgainstTransitWall(
                    node, lineA, masterForCut, offsetSlave, offsetMaster, out var cut))
            {
                return;
            }

            // An inset of 1 mm or more is stored as an Overlap cut without a row-block bevel. A
            // smaller one becomes only a node offset equal to the tip distance, floored at 0.
            if (cut.BevelInsetMm >= 1.0)
            {
                bool isUShape = ResolveDesiredCourseRole(lineA, courseIndex, project) == BlockRole.UShapeBelt;
                layoutController.SetAngledNodeCut(
                    lineA.Id, courseIndex, slaveIsStart, cut,
                    AngledJointStrategy.Overlap,
                    cut.CutAngleDeg,
                    needsRowBlockBevel: false,
                    isUShapeBelt: isUShape);
            }
            else
            {
                layoutController.SetNodeOffset(
                    lineA.Id, courseIndex, slaveIsStart, Math.Max(0, cut.TipAxisOffsetMm), true);
            }
        }

        /// <summary>
        /// Пара линий Т-узла верхнего ряда: по рангу контура (линии-продолжения в конце),
        /// иначе первая пара линий на одной прямой, иначе входящий и исходящий шаги контура.
        /// </summary>
        private static void SelectTurningPairAtTopRowTee(
            NodeModel node,
            ContourStep incoming,
            ContourStep outgoing,
            List<LineModel> connectedLines,
            HashSet<System.Guid>? extensionLineIds,
            ProjectDocument? project,
            out LineModel cornerA,
            out LineModel cornerB,
            out LineModel buttBranch)
        {
            // Sorts by rank, then non-extension lines first. OrderBy is stable, so full ties keep
            // connection order. Callers pass exactly three lines, which the indexes below need.
            var byRank = connectedLines
                .Select(l => (Line: l,
                    Rank: GetWallContourRank(l, project),
                    IsExtension: extensionLineIds != null && extensionLineIds.Contains(l.Id)))
                .OrderBy(x => x.Rank)
                .ThenBy(x => x.IsExtension ? 1 : 0)
                .ToList();

            // The first two sorted lines form the pair when the third ranks strictly worse, or
            // when the second is not an extension but the third is. Ranks 1,2,2 with only the last
            // an extension take this path.
            if (byRank[1].Rank < byRank[2].Rank || (!byRank[1].IsExtension && byRank[2].IsExtension))
            {
                cornerA = byRank[0].Line;
                cornerB = byRank[1].Line;
                buttBranch = byRank[2].Line;
                return;
            }

            // Otherwise the first nearly opposite pair in connection order is used (dot below
            // -0.92, about 23° from straight for unit rays). Pairs are tried as (0,1), (0,2),
            // (1,2).
            for (int i = 0; i < connectedLines.Count; i++)
            {
                for (int j = i + 1; j < connectedLines.Count; j++)
                {
                    var first = connectedLines[i];
                    var second = connectedLines[j];
                    var rayFirst = ArcCornerResolver.GetRayFromNodeIntoWall(first, node);
                    var raySecond = ArcCornerResolver.GetRayFromNodeIntoWall(second, node);
                    if (rayFirst.X * raySecond.X + rayFirst.Y * raySecond.Y < -0.92)
                    {
                        cornerA = first;
                        cornerB = second;
                        buttBranch = FirstLineExcept(connectedLines, first.Id, second.Id);
                        return;
                    }
                }
            }

            // If nothing else applies, the contour steps decide, with an outgoing step that
            // repeats the incoming line replaced by another connected line.
            var fallbackIn = incoming.Line;
            var fallbackOut = outgoing.Line.Id != fallbackIn.Id
                ? outgoing.Line
                : FirstLineExcept(connectedLines, fallbackIn.Id);
            cornerA = fallbackIn;
            cornerB = fallbackOut;
            buttBranch = FirstLineExcept(connectedLines, fallbackIn.Id, fallbackOut.Id);
        }

        /// <summary>
        /// First line whose id differs from excludedId. When every line matches, lines[0] is
        /// returned.
        /// </summary>
        private static LineModel FirstLineExcept(List<LineModel> lines, System.Guid excludedId)
        {
            foreach (var line in lines)
            {
                if (line.Id != excludedId)
                    return line;
            }
            return lines[0];
        }

        /// <summary>
        /// First line matching neither id. When none qualifies, the last line is returned.
        /// </summary>
        private static LineModel FirstLineExcept(List<LineModel> lines, System.Guid excludedId1, System.Guid excludedId2)
        {
            foreach (var line in lines)
            {
                if (line.Id != excludedId1 && line.Id != excludedId2)
                    return line;
            }
            return lines[lines.Count - 1];
        }

        /// <summary>
        /// The first entry the catalog lists for a MegaBlock U-belt of this thickness.
        /// ProjectConstants.RegularBlockLength is used when the list is empty.
        /// </summary>
        private static double ResolveUBeltFactoryLength(LineModel line)
        {
            var lengths = BlockCatalogService.Instance.GetAvailableFactoryLengthsForWall(
                WallBlockSystem.MegaBlock, line.Thickness, BlockRole.UShapeBelt, 0);
            return lengths.Count > 0 ? lengths[0] : ProjectConstants.RegularBlockLength;
        }

        /// <summary>
        /// True when a locked block of the same course and plane covers the node within a 50 mm
        /// margin. The node is rotated into the block's frame with Position as origin. A block at
        /// (1000,0) turned 90° and a node at (1000,300) give local (300,0), which is inside when
        /// sizeX is at least 250.
        /// </summary>
        private static bool IsNodeInsideLockedBlock(
            NodeModel node,
            LineModel line,
            int courseIndex,
            List<BlockModel> lockedBlocks)
        {
            const double marginMm = 50.0;

            foreach (var block in lockedBlocks)
            {
                // Blocks that are unlocked or on another course never cover the node.
                if (!block.IsLocked || block.CourseIndex != courseIndex) continue;
                if (!PlaneLayoutCoordinator.IsLockedBlockOnSamePlane(block, line)) continue;

                var (sizeX, sizeY) = CornerCutService.GetBlockLocalSizeXY(block);
                double angleRad = block.RotationZ * Math.PI / 180.0;
                double cos = Math.Cos(angleRad);
                double sin = Math.Sin(angleRad);
                double dx = node.X - block.Position.X;
                double dy = node.Y - block.Position.Y;
                // Rotating the offset by -RotationZ turns world coordinates into block-local ones,
                // where the block spans 0..sizeX and 0..sizeY.
                double localX = dx * cos + dy * sin;
                double localY = -dx * sin + dy * cos;
                if (localX >= -marginMm && localX <= sizeX + marginMm &&
                    localY >= -marginMm && localY <= sizeY + marginMm)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
