/*
 * Decides, course by course, how RALMEBEX wall ends meet other walls at plan nodes: straight
 * continuations, two-wall corners (right, oblique and arc), mixed RALMEBEX/MegaBlock corners,
 * tees, four-wall crosses, and free ends butting into a wall. Results are not returned; they are
 * written into the shared CourseLayoutController as node offsets or angled cuts for each wall,
 * course and end. One tee path also creates a bridge block, adds it to the caller's block list,
 * and may take stock from the warehouse or return an offcut to it. ResolveNodeWithTopology tries
 * the junction rules first and falls back to ResolveCornerNode, which tries arc, pass-through,
 * angled and then plain offset rules in that order. ResolveTeeAndButtJointsForLine skips any end
 * that already has an offset, cut, L-corner or butt mark, and where walls interlock the parity of
 * courseIndex, shifted by reverseParity, alternates which wall runs through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using DaltaZo.Helpers;
using DaltaZo.Models;
using DaltaZo.Constants;
using DaltaZo.Services.Rendering3D;

namespace DaltaZo.Services.MasonryGeneration
{
    /// <summary>
    /// All members are static and keep no state of their own; outcomes go into the
    /// CourseLayoutController passed in, and block sizes come from BlockCatalogService.Instance.
    /// </summary>
    public static class RalmebexCornerResolver
    {
        /// <summary>
        /// Непрямой (или поясной) угол двух стен: косой рез по решению AngledCornerResolver.
        /// Смешанный RALMEBEX/Mega угол — нахлёст RALMEBEX-стены на Mega-стену.
        /// </summary>
        private static bool TryResolveAngledCorner(
            NodeModel node, ContourStep incoming, ContourStep outgoing, int courseIndex,
            CourseLayoutController layoutController, bool ralmebexCourseA, bool ralmebexCourseB)
        {
            // Without the far endpoints of both steps the corner rays cannot be built, so the
            // corner is left to the fallbacks in ResolveCornerNode.
            if (incoming.From == null || outgoing.To == null) return false;
            var wallA = incoming.Line;
            var wallB = outgoing.Line;

            // Both rays start at the node: one toward the far end of the incoming wall, the other
            // toward the far end of the outgoing wall.
            var rayAIn = new Vector(incoming.From.X - node.X, incoming.From.Y - node.Y);
            var rayBOut = new Vector(outgoing.To.X - node.X, outgoing.To.Y - node.Y);
            bool rightAngle = AngledCornerResolver.IsRightAngle(rayAIn, rayBOut);

            // These flags tell the controller which end of each wall the node is; every Set call
            // below passes them.
            bool nodeAtStartA = wallA.StartNodeId == node.Id;
            bool nodeAtStartB = wallB.StartNodeId == node.Id;

            double bottomA = wallA.GetCourseLocalBottomZ(courseIndex);
            double bottomB = wallB.GetCourseLocalBottomZ(courseIndex);
            double heightA = wallA.GetCourseHeight(courseIndex);
            double heightB = wallB.GetCourseHeight(courseIndex);
            // Bottoms and heights within 1 mm count as the same course level; only then are the
            // two RALMEBEX courses cut against each other as one joint.
            bool sameBottomAndHeight =
                ralmebexCourseA && ralmebexCourseB &&
                Math.Abs(bottomA - bottomB) < 1.0 &&
                Math.Abs(heightA - heightB) < 1.0;

            double alignA = layoutController.GetWallAlignmentOffset(wallA);
            double alignB = layoutController.GetWallAlignmentOffset(wallB);

            if (sameBottomAndHeight)
            {
                bool beltA = IsRalmebexBeltCourse(wallA, courseIndex);
                bool beltB = IsRalmebexBeltCourse(wallB, courseIndex);
                bool belt = beltA || beltB;
                // A plain right-angle RALMEBEX corner returns false here and is handled by the
                // face-offset rules at the end of ResolveCornerNode; at 90° only belt courses go
                // through the angled solver.
                if (rightAngle && !belt) return false;

                var role = belt ? BlockRole.UShapeBelt : BlockRole.Wall;
                // The shorter of the two catalog lengths is used for both walls. Example: if wall
                // A resolves to 600 and wall B to 500, the solver works with 500.
                double blockLength = Math.Min(
                    GetRalmebexBlockLength(wallA, courseIndex, role),
                    GetRalmebexBlockLength(wallB, courseIndex, role));
                // Wall A is passed as master and B as slave, so MasterCut goes to A and SlaveCut
                // to B below.
                var solution = AngledCornerResolver.Solve(node, incoming.From, outgoing.To, wallA, wallB, alignA, alignB,
                    WallBlockSystem.Ralmebex, role, AngledCornerSettings.MegaBlockJointMode, blockLength, belt);
                // None means the solver found no joint; returning false lets ResolveCornerNode try
                // its offset rules.
                if (solution.Strategy == AngledJointStrategy.None) return false;

                // Both walls get the same strategy, turn angle and reinforcement value; only the
                // cut and the belt flag differ between them.
                layoutController.SetAngledNodeCut(wallA.Id, courseIndex, nodeAtStartA, solution.MasterCut, solution.Strategy,
                    solution.TurnAngleDeg, solution.RequiresCornerReinforcement, beltA, true, true, false, true);
                layoutController.SetAngledNodeCut(wallB.Id, courseIndex, nodeAtStartB, solution.SlaveCut, solution.Strategy,
                    solution.TurnAngleDeg, solution.RequiresCornerReinforcement, beltB, true, true, false, true);
                return true;
            }

            // These checks look at course 0, so a MegaBlock wall that starts with a RALMEBEX course is
            // not treated as Mega here.
            bool megaA = wallA.BlockSystem == WallBlockSystem.MegaBlock && !PlaneLayoutCoordinator.IsRalmebexCourse(wallA, 0);
            bool megaB = wallB.BlockSystem == WallBlockSystem.MegaBlock && !PlaneLayoutCoordinator.IsRalmebexCourse(wallB, 0);
            if (megaA && wallB.BlockSystem == WallBlockSystem.Ralmebex || megaB && wallA.BlockSystem == WallBlockSystem.Ralmebex)
            {
                // A node shared only by these two walls gets a mitred mixed corner instead of an
                // overlap.
                if (layoutController.IsTwoWallCornerNode(node, wallA, wallB))
                    return TryResolveMixedTwoWallCorner(node, incoming, outgoing, courseIndex, alignA, alignB, layoutController);
                // Mixed right angles are not cut here; ResolveCornerNode then places the RALMEBEX
                // end by face distance against the Mega wall.
                if (rightAngle) return false;

                // Besides the course-0 test, these also require the course to exist on the Mega
                // wall and not be a RALMEBEX course there.
                bool megaCourseA = megaA && courseIndex < wallA.CourseCount && !PlaneLayoutCoordinator.IsRalmebexCourse(wallA, courseIndex);
                bool megaCourseB = megaB && courseIndex < wallB.CourseCount && !PlaneLayoutCoordinator.IsRalmebexCourse(wallB, courseIndex);
                // The RALMEBEX wall only overlaps while its course bottom is more than 1 mm below the
                // Mega wall's top.
                if ((megaA || megaCourseA) && ralmebexCourseB && bottomB < wallA.Height - 1.0)
                {
                    // Only wall B, the RALMEBEX wall, is cut, so only its block length is looked
                    // up; the Mega wall A gets no setting in this branch.
                    double blockLength = GetRalmebexBlockLength(wallB, courseIndex, BlockRole.Wall);
                    var solution = AngledCornerResolver.Solve(node, incoming.From, outgoing.To, wallA, wallB, alignA, alignB,
                        WallBlockSystem.Ralmebex, BlockRole.Wall, AngledCornerSettings.MegaBlockJointMode, blockLength, false);
                    // Only an Overlap result is applied; any other strategy drops through to
                    // return false and the offset rules.
                    if (solution.Strategy == AngledJointStrategy.Overlap)
                    {
                        layoutController.SetAngledNodeCut(wallB.Id, courseIndex, nodeAtStartB, solution.SlaveCut, solution.Strategy,
                            solution.TurnAngleDeg, false, IsRalmebexBeltCourse(wallB, courseIndex), true, true, true, false);
                        return true;
                    }
                }
                else if ((megaB || megaCourseB) && ralmebexCourseA && bottomA < wallB.Height - 1.0)
                {
                    double blockLength = GetRalmebexBlockLength(wallA, courseIndex, BlockRole.Wall);
                    // Arguments are swapped so that the Mega wall B is master and the RALMEBEX
                    // wall A receives SlaveCut, mirroring the branch above.
                    var solution = AngledCornerResolver.Solve(node, outgoing.To, incoming.From, wallB, wallA, alignB, alignA,
                        WallBlockSystem.Ralmebex, BlockRole.Wall, AngledCornerSettings.MegaBlockJointMode, blockLength, false);
                    if (solution.Strategy == AngledJointStrategy.Overlap)
                    {
                        layoutController.SetAngledNodeCut(wallA.Id, courseIndex, nodeAtStartA, solution.SlaveCut, solution.Strategy,
                            solution.TurnAngleDeg, false, IsRalmebexBeltCourse(wallA, courseIndex), true, true, true, false);
                        return true;
                    }
                }
            }
            // Reached for same-system walls at different levels, pairs that are not mixed, or
            // mixed pairs where no Overlap was found.
            return false;
        }

        /// <summary>Смешанный двухстенный угол RALMEBEX/Mega: обе стены режутся «на ус».</summary>
        internal static bool TryResolveMixedTwoWallCorner(
            NodeModel node, ContourStep incoming, ContourStep outgoing, int courseIndex,
            double alignA, double alignB, CourseLayoutController layoutController)
        {
            var wallA = incoming.Line;
            var wallB = outgoing.Line;
            bool isArc = wallA.IsArc || wallB.IsArc;
            // A wall may have fewer courses than the index; such a wall gets no setting and cannot
            // make the corner a belt.
            bool hasCourseA = courseIndex < wallA.CourseCount;
            bool hasCourseB = courseIndex < wallB.CourseCount;
            bool beltA = hasCourseA && UsesBeltRole(wallA, courseIndex);
            bool beltB = hasCourseB && UsesBeltRole(wallB, courseIndex);
            // One belt side is enough for the whole corner to be solved with the U-belt role.
            var role = beltA || beltB ? BlockRole.UShapeBelt : BlockRole.Wall;

            // The mixed corner is always solved as a MegaBlock joint. Arc corners get both the
            // regular and RALMEBEX block lengths.
            var solution = isArc
                ? ArcCornerResolver.SolveArcCorner(node, wallA, wallB, alignA, alignB, WallBlockSystem.MegaBlock, role,
                    AngledCornerSettings.MegaBlockJointMode, ProjectConstants.RegularBlockLength, ProjectConstants.RalmebexBlockLength, true)
                : AngledCornerResolver.Solve(node, incoming.From, outgoing.To, wallA, wallB, alignA, alignB,
                    WallBlockSystem.MegaBlock, role, AngledCornerSettings.MegaBlockJointMode, ProjectConstants.RalmebexBlockLength, true);
            // Whatever strategy the solver picks, any result other than None is applied below as a
            // Miter.
            if (solution.Strategy == AngledJointStrategy.None) return false;

            bool nodeAtStartA = wallA.StartNodeId == node.Id;
            bool nodeAtStartB = wallB.StartNodeId == node.Id;
            // When hasCourseA is false, wall A gets no setting for this course.
            if (hasCourseA)
            {
                // A course starting at or above the other wall's top gets no miter. A RALMEBEX wall
                // there takes a zero offset, and a Mega wall takes nothing.
                if (wallA.GetCourseLocalBottomZ(courseIndex) < wallB.Height - 1.0)
                    layoutController.SetAngledNodeCut(wallA.Id, courseIndex, nodeAtStartA, solution.MasterCut, AngledJointStrategy.Miter,
                        solution.TurnAngleDeg, !beltA, beltA, true, true, false, wallA.BlockSystem == WallBlockSystem.Ralmebex);
                else if (wallA.BlockSystem == WallBlockSystem.Ralmebex)
                    layoutController.SetNodeOffset(wallA.Id, courseIndex, nodeAtStartA, 0, false, true);
            }
            if (hasCourseB)
            {
                // The same rule for wall B, measured against wall A's top and using SlaveCut.
                if (wallB.GetCourseLocalBottomZ(courseIndex) < wallA.Height - 1.0)
                    layoutController.SetAngledNodeCut(wallB.Id, courseIndex, nodeAtStartB, solution.SlaveCut, AngledJointStrategy.Miter,
                        solution.TurnAngleDeg, !beltB, beltB, true, true, false, wallB.BlockSystem == WallBlockSystem.Ralmebex);
                else if (wallB.BlockSystem == WallBlockSystem.Ralmebex)
                    layoutController.SetNodeOffset(wallB.Id, courseIndex, nodeAtStartB, 0, false, true);
            }
            // Returns true whenever a solution exists, even if neither wall had this course and
            // nothing was set.
            return true;
        }

        /// <summary>
        /// Belt test for either block system: RALMEBEX courses use the RALMEBEX catalog rule, other
        /// courses the MegaBlock catalog with a height of 0.0.
        /// </summary>
        private static bool UsesBeltRole(LineModel line, int courseIndex)
        {
            if (PlaneLayoutCoordinator.IsRalmebexCourse(line, courseIndex))
                return IsRalmebexBeltCourse(line, courseIndex);
            // Outside RALMEBEX courses, only the top course can be a belt, and only if the catalog has
            // a MegaBlock U-belt for this thickness.
            if (courseIndex < line.CourseCount - 1) return false;
            return BlockCatalogService.Instance.ResolveAvailableRole(
                WallBlockSystem.MegaBlock, line.Thickness, BlockRole.UShapeBelt, BlockShapeType.Regular, 0.0) == BlockRole.UShapeBelt;
        }

        /// <summary>Верхний ряд толстой RALMEBEX-стены, для которого в каталоге есть U-блок пояса.</summary>
        private static bool IsRalmebexBeltCourse(LineModel line, int courseIndex)
        {
            // Example: a wall with 8 courses can qualify only at index 7, only if it is at least
            // 250 thick and that course is not a height-leveling course; single-course walls never
            // qualify.
            if (line.IsRalmebexHeightLevelingCourse(courseIndex) || line.CourseCount < 2 ||
                courseIndex < line.CourseCount - 1 || line.Thickness < 250.0)
                return false;
            double height = line.GetCourseHeight(courseIndex);
            // If the course height is not positive, the unit course height is used, then the RALMEBEX
            // default.
            if (height <= 0) height = line.UnitCourseHeight > 0 ? line.UnitCourseHeight : ProjectConstants.RalmebexCourseHeight;
            // The belt counts only if the catalog resolves the U-belt role to itself; a catalog
            // that substitutes another role makes this false.
            return BlockCatalogService.Instance.ResolveAvailableRole(
                WallBlockSystem.Ralmebex, line.Thickness, BlockRole.UShapeBelt, BlockShapeType.Regular, height) == BlockRole.UShapeBelt;
        }

        /// <summary>
        /// Returns the catalog length of a regular RALMEBEX block for the wall's thickness, the
        /// given role and the course height.
        /// </summary>
        private static double GetRalmebexBlockLength(LineModel line, int courseIndex, BlockRole role)
        {
            double height = line.GetCourseHeight(courseIndex);
            // Same height fallback as IsRalmebexBeltCourse: course height, then UnitCourseHeight,
            // then the project default.
            if (height <= 0) height = line.UnitCourseHeight > 0 ? line.UnitCourseHeight : ProjectConstants.RalmebexCourseHeight;
            // The default RALMEBEX length is used when the catalog has no item.
            return BlockCatalogService.Instance.ResolveCatalogItemForGenerator(
                WallBlockSystem.Ralmebex, line.Thickness, role, BlockShapeType.Regular, false, height)?.Length
                ?? ProjectConstants.RalmebexBlockLength;
        }

        /// <summary>
        /// Public entry for one node and one course: tee and cross nodes with at least three
        /// connected lines try the junction rules, and everything else, including a junction that
        /// returns false, is resolved as a two-wall corner from the incoming and outgoing contour
        /// steps.
        /// </summary>
        public static void ResolveNodeWithTopology(
            NodeModel node, ContourStep incoming, ContourStep outgoing, NodeTopologyInfo topologyInfo,
            int courseIndex, bool reverseParity, ProjectDocument project, CourseLayoutController layoutController,
            ProjectWarehouse warehouse, List<BlockModel> allBlocks)
        {
            // A null topology goes straight to the corner path.
            if (topologyInfo != null &&
                (topologyInfo.Type == JunctionType.TeeJunction || topologyInfo.Type == JunctionType.CrossX) &&
                topologyInfo.ConnectedLines.Count >= 3 &&
                TryResolveJunction(node, incoming, outgoing, topologyInfo, courseIndex, reverseParity, project,
                    layoutController, warehouse, allBlocks))
            {
                return;
            }
            ResolveCornerNode(node, incoming, outgoing, courseIndex, layoutController);
        }

        private static bool TryResolveJunction(
            NodeModel node, ContourStep incoming, ContourStep outgoing, NodeTopologyInfo topologyInfo,
            int courseIndex, bool reverseParity, ProjectDocument project, CourseLayoutController layoutController,
            ProjectWarehouse? warehouse, List<BlockModel>? allBlocks)
        {
            var connected = topologyInfo.ConnectedLines;
            // If no connected wall has a RALMEBEX course here, this returns false so the caller falls
            // back to a corner.
            if (!connected.Any(l => PlaneLayoutCoordinator.IsRalmebexCourse(l, courseIndex) && courseIndex < l.CourseCount))
                return false;

            // A cross needs exactly four lines; a CrossX with any other count fails the next check
            // and falls back to a corner.
            if (topologyInfo.Type == JunctionType.CrossX && connected.Count == 4)
                return TryResolveCrossJunction(node, connected, courseIndex, reverseParity, project, layoutController, warehouse, allBlocks);

            if (topologyInfo.Type != JunctionType.TeeJunction || connected.Count != 3)
                return false;

            // When two of the three walls form a straight line, they are the main pair and the
            // third wall is the branch.
            if (TopRowUBlockMiterResolver.TrySelectStraightMainPairAtTee(node, connected, project,
                    out var mainA, out var mainB, out var straightBranch))
            {
                // ResolveStraightTee handles both the interlocked and the plain pass-through
                // layout, so this path always reports success.
                ResolveStraightTee(node, mainA, mainB, straightBranch, courseIndex, reverseParity, layoutController, warehouse, allBlocks);
                return true;
            }

            // Otherwise two of the walls turn a corner at the node and the third wall is a branch
            // into that corner.
            TopRowUBlockMiterResolver.SelectTurningPairAtTee(node, connected, incoming, outgoing, project,
                out var turnA, out var turnB, out var branch);
            // Each far end is whichever end of the turning wall is not the node.
            var farA = turnA.StartNodeId == node.Id ? turnA.EndNode : turnA.StartNode;
            var farB = turnB.StartNodeId == node.Id ? turnB.EndNode : turnB.StartNode;
            // The order is swapped only when the contour arrives along the branch, and then only
            // on alternate courses. Example: courseIndex 3 with reverseParity false gives 3 % 2 =
            // 1, so turnB becomes incoming and turnA outgoing; course 4 keeps turnA then turnB.
            // When the contour arrives along a turning wall, the order is always turnA to turnB.
            bool reversed = incoming.Line.Id != turnA.Id && incoming.Line.Id != turnB.Id &&
                            (courseIndex + (reverseParity ? 1 : 0)) % 2 != 0;

            var inStep = reversed
                ? new ContourStep { Line = turnB, From = farB, To = node }
                : new ContourStep { Line = turnA, From = farA, To = node };
            var outStep = reversed
                ? new ContourStep { Line = turnA, From = node, To = farA }
                : new ContourStep { Line = turnB, From = node, To = farB };

            // The corner of the turning pair is resolved first; the branch is then butted against
            // one of the two turning walls.
            ResolveCornerNode(node, inStep, outStep, courseIndex, layoutController);
            ResolveTurningTeeBranch(node, branch, turnA, turnB, courseIndex, layoutController);
            return true;
        }

        /// <summary>Крестовый узел: главная прямая пара проходит насквозь, поперечные стены упираются в неё.</summary>
        private static bool TryResolveCrossJunction(
            NodeModel node, List<LineModel> lines, int courseIndex, bool reverseParity, ProjectDocument project,
            CourseLayoutController layoutController, ProjectWarehouse? warehouse, List<BlockModel>? allBlocks)
        {
            // Candidate through pairs are two non-arc walls whose rays from the node point in
            // nearly opposite directions.
            var straightPairs = new List<(LineModel First, LineModel Second, int Rank, double Thickness)>();
            // The loops index exactly four lines, which TryResolveJunction checks before calling;
            // i < j visits each of the six pairs once.
            for (int i = 0; i < 4; i++)
            {
                for (int j = i + 1; j < 4; j++)
                {
                    var first = lines[i];
                    var second = lines[j];
                    if (first.IsArc || second.IsArc) continue;
                    var rayFirst = ArcCornerResolver.GetRayFromNodeIntoWall(first, node);
                    var raySecond = ArcCornerResolver.GetRayFromNodeIntoWall(second, node);
                    // Both rays must be non-zero, and a dot product of -0.995 or less allows, for
                    // unit rays, roughly 6° of deviation from straight.
                    if (rayFirst.LengthSquared > 1e-6 && raySecond.LengthSquared > 1e-6 &&
                        rayFirst.X * raySecond.X + rayFirst.Y * raySecond.Y <= -0.995)
                    {
                        // Each pair carries the larger of its two contour ranks and the thinner of
                        // its two thicknesses.
                        int rank = Math.Max(
                            TopRowUBlockMiterResolver.GetWallContourRank(first, project),
                            TopRowUBlockMiterResolver.GetWallContourRank(second, project));
                        straightPairs.Add((first, second, rank, Math.Min(first.Thickness, second.Thickness)));
                    }
                }
            }
            if (straightPairs.Count == 0) return false;

            // The lowest rank wins; among equal ranks, the pair whose thinner wall is thickest
            // wins. Example: two rank-0 pairs with thicknesses 300 and 250 make the 300 pair
            // primary.
            var ordered = straightPairs.OrderBy(p => p.Rank).ThenByDescending(p => p.Thickness).ToList();
            var primary = ordered[0];
            var others = lines.Where(l => l.Id != primary.First.Id && l.Id != primary.Second.Id).ToList();
            // The remaining lines must be exactly two distinct walls, or the cross is left to the
            // corner fallback.
            if (others.Count != 2) return false;

            // The through pair swaps only on an interlocked node when the two best straight pairs
            // tie on rank and all four walls have a non-belt RALMEBEX course here. It also needs the
            // shifted course index to be odd, so the two pairs alternate course by course. With
            // four lines, a second straight pair can only be the two remaining walls.
            bool swapMain = node.IsTeeInterlocked && ordered.Count >= 2 && ordered[0].Rank == ordered[1].Rank &&
                            lines.All(l => PlaneLayoutCoordinator.IsRalmebexCourse(l, courseIndex) &&
                                           courseIndex < l.CourseCount && !IsRalmebexBeltCourse(l, courseIndex)) &&
                            (courseIndex + (reverseParity ? 1 : 0)) % 2 != 0;
            // With swapMain the remaining two walls become the main pair and the straight pair
            // becomes the crossing walls.
            var mainA = swapMain ? others[0] : primary.First;
            var mainB = swapMain ? others[1] : primary.Second;
            var crossA = swapMain ? primary.First : others[0];
            var crossB = swapMain ? primary.Second : others[1];

            // Both crossing walls butt against mainA; the gaps passed to ApplyMainPairOffsets are
            // the far-face distances of crossA, measured along each main wall and clamped at zero.
            ButtBranchAgainstWall(node, crossA, mainA, courseIndex, layoutController);
            ButtBranchAgainstWall(node, crossB, mainA, courseIndex, layoutController);
            double gapA = GetFaceDistances(node, mainA, crossA, layoutController).Far;
            double gapB = GetFaceDistances(node, mainB, crossA, layoutController).Far;
            ApplyMainPairOffsets(node, mainA, mainB, Math.Max(0.0, gapA), Math.Max(0.0, gapB), courseIndex,
                layoutController, warehouse, allBlocks);
            return true;
        }

        /// <summary>Т-узел с прямой главной парой: перевязка примыкающей стены через ряд.</summary>
        private static void ResolveStraightTee(
            NodeModel node, LineModel mainA, LineModel mainB, LineModel branch, int courseIndex, bool reverseParity,
            CourseLayoutController layoutController, ProjectWarehouse? warehouse, List<BlockModel>? allBlocks)
        {
            // Each flag requires the course to exist on that wall as well as to be a RALMEBEX
            // course.
            bool ralmebexA = PlaneLayoutCoordinator.IsRalmebexCourse(mainA, courseIndex) && courseIndex < mainA.CourseCount;
            bool ralmebexB = PlaneLayoutCoordinator.IsRalmebexCourse(mainB, courseIndex) && courseIndex < mainB.CourseCount;
            bool ralmebexBranch = PlaneLayoutCoordinator.IsRalmebexCourse(branch, courseIndex) && courseIndex < branch.CourseCount;
            // The interlock needs all three walls on RALMEBEX courses and main walls within 1 mm in
            // thickness. The branch must also match mainA's course bottom and height within 1 mm.
            bool uniform = ralmebexA && ralmebexB && ralmebexBranch &&
                           Math.Abs(mainA.Thickness - mainB.Thickness) <= 1.0 &&
                           Math.Abs(mainA.GetCourseLocalBottomZ(courseIndex) - branch.GetCourseLocalBottomZ(courseIndex)) < 1.0 &&
                           Math.Abs(mainA.GetCourseHeight(courseIndex) - branch.GetCourseHeight(courseIndex)) < 1.0;

            var rayMain = ArcCornerResolver.GetRayFromNodeIntoWall(mainA, node);
            var rayBranch = ArcCornerResolver.GetRayFromNodeIntoWall(branch, node);
            // Perpendicular means an absolute dot product of at most 0.08, about 4.6° either side
            // of 90° for unit rays; an arc branch never counts.
            bool perpendicular = !branch.IsArc && Math.Abs(rayMain.X * rayBranch.X + rayMain.Y * rayBranch.Y) <= 0.08;
            // A belt course on either main wall disables the interlock.
            bool beltCourse = ralmebexA && IsRalmebexBeltCourse(mainA, courseIndex) || ralmebexB && IsRalmebexBeltCourse(mainB, courseIndex);

            // Any failed condition gives the plain layout: the main walls continue through the
            // node and the branch butts against mainA.
            if (!node.IsTeeInterlocked || !uniform || !perpendicular || beltCourse)
            {
                ResolveStraightPassThrough(node, mainA, mainB, courseIndex, ralmebexA, ralmebexB, layoutController);
                ButtBranchAgainstWall(node, branch, mainA, courseIndex, layoutController);
                return;
            }

            // The branch gets distances to both faces of mainA, and each main wall gets the
            // far-face distance of the branch with zero as the floor; the near value may be
            // negative.
            var (branchNear, branchFar) = GetFaceDistances(node, branch, mainA, layoutController);
            double gapA = Math.Max(0.0, GetFaceDistances(node, mainA, branch, layoutController).Far);
            double gapB = Math.Max(0.0, GetFaceDistances(node, mainB, branch, layoutController).Far);
            // Parity picks the layout for this course. Example: with reverseParity false, even
            // courses give the branch its far-face offset and send the main pair to
            // ApplyMainPairOffsets, while odd courses give the branch its near-face offset and
            // each main wall its gap; reverseParity true swaps the two.
            bool branchPassesThrough = (courseIndex + (reverseParity ? 1 : 0)) % 2 == 0;
            bool branchAtStart = branch.StartNodeId == node.Id;
            bool mainAAtStart = mainA.StartNodeId == node.Id;
            bool mainBAtStart = mainB.StartNodeId == node.Id;

            if (branchPassesThrough)
            {
                layoutController.SetNodeOffset(branch.Id, courseIndex, branchAtStart, Math.Max(0.0, branchFar), true, false);
                ApplyMainPairOffsets(node, mainA, mainB, gapA, gapB, courseIndex, layoutController, warehouse, allBlocks);
                return;
            }

            // The near-face distance is not clamped here, unlike the far-face values.
            layoutController.SetNodeOffset(branch.Id, courseIndex, branchAtStart, branchNear, true, false);
            layoutController.SetNodeOffset(mainA.Id, courseIndex, mainAAtStart, gapA, true, false);
            layoutController.SetNodeOffset(mainB.Id, courseIndex, mainBAtStart, gapB, true, false);
        }

        private static void ApplyMainPairOffsets(
            NodeModel node, LineModel mainA, LineModel mainB, double gapA, double gapB, int courseIndex,
            CourseLayoutController layoutController, ProjectWarehouse? warehouse, List<BlockModel>? allBlocks)
        {
            bool atStartA = mainA.StartNodeId == node.Id;
            bool atStartB = mainB.StartNodeId == node.Id;
            // The role and block length are taken from mainA alone.
            var role = IsRalmebexBeltCourse(mainA, courseIndex) ? BlockRole.UShapeBelt : BlockRole.Wall;
            double blockLength = GetRalmebexBlockLength(mainA, courseIndex, role);
            // minOverlap is the project minimum seam overlap, kept between 50 and half a block.
            // Example: with a 600 block the upper bound is 300.
            double minOverlap = Math.Clamp(ProjectConstants.RalmebexMinimumSeamOverlap, 50.0, blockLength * 0.5);

            // If both gaps exceed the overlap by more than 10, the main walls simply run to the
            // node with a zero offset. Example: with minOverlap 100, both gaps must exceed 110.
            if (gapA > minOverlap + 10.0 && gapB > minOverlap + 10.0)
            {
                layoutController.SetNodeOffset(mainA.Id, courseIndex, atStartA, 0, true, false);
                layoutController.SetNodeOffset(mainB.Id, courseIndex, atStartB, 0, true, false);
                return;
            }

            // A null block list skips the bridge, and a failed placement writes the same zero
            // offsets.
            if (allBlocks == null || !TryPlaceTeeBridgeBlock(node, mainA, mainB, gapA, gapB, blockLength, minOverlap,
                    role, courseIndex, layoutController, warehouse, allBlocks))
            {
                layoutController.SetNodeOffset(mainA.Id, courseIndex, atStartA, 0, true, false);
                layoutController.SetNodeOffset(mainB.Id, courseIndex, atStartB, 0, true, false);
            }
        }

        /// <summary>
        /// Перемычечный блок через узел главной пары: блок перекрывает примыкание, остаток уходит на склад.
        /// </summary>
        private static bool TryPlaceTeeBridgeBlock(
            NodeModel node, LineModel lineA, LineModel lineB, double gapA, double gapB, double blockLength,
            double minOverlap, BlockRole role, int courseIndex, CourseLayoutController layoutController,
            ProjectWarehouse? warehouse, List<BlockModel> allBlocks)
        {
            // The block direction uses lineA's end points, so a missing node on either line stops
            // placement.
            if (lineA.StartNode == null || lineA.EndNode == null || lineB.StartNode == null || lineB.EndNode == null)
                return false;

            double height = lineA.GetCourseHeight(courseIndex);
            if (height <= 0) height = lineA.UnitCourseHeight > 0 ? lineA.UnitCourseHeight : ProjectConstants.RalmebexCourseHeight;
            // The bridge sits at lineA's course bottom and takes lineA's height, thickness and
            // alignment.
            double bottom = lineA.GetCourseLocalBottomZ(courseIndex);

            var catalog = BlockCatalogService.Instance;
            // The role is first resolved against the catalog, so a U-belt request may come back as
            // another role; that resolved role is used for the item, the stock lookup, the offcut
            // and the block.
            var resolvedRole = catalog.ResolveAvailableRole(WallBlockSystem.Ralmebex, lineA.Thickness, role, BlockShapeType.Regular, height);
            var catalogItem = catalog.ResolveCatalogItemForGenerator(
                WallBlockSystem.Ralmebex, lineA.Thickness, resolvedRole, BlockShapeType.Regular, false, height);
            // Without a catalog item, the project minimum cut length is used.
            double minCut = catalogItem?.MinCutLength ?? ProjectConstants.MinCutLength;

            double freeA = GetFreeLengthFromNode(node, lineA, courseIndex, bottom, height, layoutController);
            double freeB = GetFreeLengthFromNode(node, lineB, courseIndex, bottom, height, layoutController);
            // Each side must have more than 20 of free length beyond its gap, or placement is
            // abandoned.
            if (freeA <= gapA + 20.0 || freeB <= gapB + 20.0) return false;

            double lengthA, lengthB;
            // When both free lengths together fit in one block, the bridge fills both completely.
            // Example: freeA 250 and freeB 300 with a 600 block give a 550 bridge.
            if (freeA + freeB <= blockLength + 0.5)
            {
                lengthA = freeA;
                lengthB = freeB;
            }
            else
            {
                // Example: blockLength 600 with gapA and gapB both 150 and ample free length gives
                // spare 300 and initialA = round(300/50)*50 = 300. Clamping to [200, 550] keeps it
                // at 300, and initialB is 300; this pair is the starting guess for
                // ChooseBridgeSplit.
                double spare = Math.Max(0.0, blockLength - (gapA + gapB));
                double initialA = Math.Round((gapA + spare * 0.5) / 50.0) * 50.0;
                initialA = Math.Clamp(initialA, Math.Min(freeA, gapA + 50.0), Math.Min(freeA, blockLength - 50.0));
                double initialB = Math.Min(freeB, blockLength - initialA);
                // If lineB's free length cut initialB short, lineA takes the rest as far as its
                // own free length allows. Example: freeB 200 with initialA 300 gives initialB 200,
                // then initialA grows to min(freeA, 400).
                if (initialA + initialB < blockLength - 0.5 && initialA < freeA)
                    initialA = Math.Min(freeA, blockLength - initialB);

                var split = ChooseBridgeSplit(node, lineA, lineB, initialA, initialB, freeA, freeB,
                    gapA, gapB, blockLength, minCut, minOverlap, courseIndex, layoutController);
                lengthA = split.LengthA;
                lengthB = split.LengthB;
            }

            double bridgeLength = Math.Round(lengthA + lengthB);
            // A bridge with either side of 0.5 or less, or shorter than the minimum cut, is
            // rejected.
            if (lengthA <= 0.5 || lengthB <= 0.5 || bridgeLength < minCut - 0.5) return false;

            // Unit direction of lineA from start to end; its right-hand normal (dirY, -dirX)
            // carries the alignment offset.
            double dirX = lineA.EndNode.X - lineA.StartNode.X;
            double dirY = lineA.EndNode.Y - lineA.StartNode.Y;
            double lineLength = Math.Sqrt(dirX * dirX + dirY * dirY);
            if (lineLength <= 0.5) return false;
            dirX /= lineLength;
            dirY /= lineLength;

            // The bridge's end on lineA lies lengthA from the node along the wall's axis and is
            // then shifted by the wall's alignment.
            var ray = ArcCornerResolver.GetRayFromNodeIntoWall(lineA, node);
            var axisPoint = new Point(node.X + ray.X * lengthA, node.Y + ray.Y * lengthA);
            double align = layoutController.GetWallAlignmentOffset(lineA);
            var alignedPoint = new Point(axisPoint.X + dirY * align, axisPoint.Y - dirX * align);
            // The block runs back toward the node and on into lineB, and its origin is moved half
            // the thickness to the right of that direction; rotation is the heading in degrees.
            // Example: a ray of (1, 0) gives direction (-1, 0), an origin shift of (0,
            // +thickness/2) and rotation 180.
            double blockDirX = -ray.X;
            double blockDirY = -ray.Y;
            var origin = new Point(
                alignedPoint.X + blockDirY * (lineA.Thickness * 0.5),
                alignedPoint.Y - blockDirX * (lineA.Thickness * 0.5));
            double rotation = Math.Atan2(blockDirY, blockDirX) * 180.0 / Math.PI;

            // The smallest regular catalog item covering bridgeLength supplies the factory length
            // when no warehouse stock is taken.
            var (smallestItem, smallestLength) = catalog.ResolveSmallestRegularCatalogItem(
                WallBlockSystem.Ralmebex, lineA.Thickness, resolvedRole, bridgeLength, height);
            var sourceItem = smallestItem ?? catalogItem;
            // Warehouse stock is tried first; the on-site cutting permission comes from the source
            // item and defaults to true.
            var stockBlock = warehouse?.TryTakeUserCatalogBlock(bridgeLength, lineA.Thickness, height, WallBlockSystem.Ralmebex,
                resolvedRole, BlockShapeType.Regular, false, courseIndex, lineA.Id, sourceItem?.AllowOnSiteCutting ?? true);
            Guid? warehouseItemId = stockBlock?.Id;
            double factoryLength = stockBlock != null ? stockBlock.Length : smallestLength;
            // The offcut is the factory length minus the bridge, rounded. Example: a 600 factory
            // block for a 550 bridge leaves 50.
            double offcut = Math.Round(factoryLength - bridgeLength);

            var notes = new List<string>();
            // One note is added only for walls 300 thick (within 0.1); the second note depends on
            // whether an offcut of at least 1 remains.
            if (Math.Abs(lineA.Thickness - 300.0) < 0.1)
                notes.Add(d.uc.igm());
            notes.Add(offcut >= 1.0
                ? string.Concat(d.uc.jxa(), offcut.ToString(d.uc.hga()), d.uc.jqd())
                : d.uc.jwz());

            // Only an offcut of at least minCut goes back to the warehouse, as a flat-cut piece on
            // lineA's course.
            if (offcut >= minCut && warehouse != null)
            {
                // The source name is the stock block's own name, otherwise one composed from the
                // source item's mark prefix, length, height and width; it is empty when there is
                // no item.
                string sourceName = stockBlock?.SourceBlockName
                    ?? (sourceItem == null
                        ? string.Empty
                        : string.Concat(
                            sourceItem.MarkPrefix, d.uc.han(),
                            smallestLength.ToString(d.uc.hga()), d.uc.iwf(),
                            sourceItem.Height.ToString(d.uc.hga()), d.uc.iwf(),
                            sourceItem.Width.ToString(d.uc.hga())));
                warehouse.AddDynamicOffcut(offcut, lineA.Thickness, courseIndex, EdgeTopology.FlatCut, EdgeTopology.FlatCut,
                    lineA.Id, d.uc.jxb(), WallBlockSystem.Ralmebex, height, sourceName, d.uc.ihe(), resolvedRole, d.uc.ihe(), null);
            }

            // The block belongs to lineA, and IsOffcut marks a block taken from the warehouse.
            var block = new BlockModel
            {
                CatalogItemId = stockBlock?.OriginUiItem?.CatalogItemId ?? sourceItem?.Id,
                CustomMarkPrefix = stockBlock?.OriginUiItem?.MarkPrefix ?? sourceItem?.MarkPrefix,
                ParentLineId = lineA.Id,
                CourseIndex = courseIndex,
                BlockSystem = WallBlockSystem.Ralmebex,
                Length = bridgeLength,
                Width = lineA.Thickness,
                Height = height,
                FactoryLength = factoryLength,
                Role = resolvedRole,
                Shape = BlockShapeType.Regular,
                Position = new Point3D(origin.X, origin.Y, bottom),
                RotationZ = rotation,
                Note = string.Join(d.uc.hrr(), notes),
                LeftEdge = EdgeTopology.FlatCut,
                RightEdge = EdgeTopology.FlatCut,
                WarehouseItemId = warehouseItemId,
                IsOffcut = warehouseItemId.HasValue
            };
            // Both the caller's list and the controller receive the block.
            allBlocks.Add(block);
            layoutController.RegisterBlock(block);

            // Each main wall gets its share of the bridge as its offset, with the first flag set.
            // The part of lineB that the bridge covers is also marked occupied. Example: spanB
            // 3000 and lengthB 250 at the end give the span [2750, 3000].
            bool atStartA = lineA.StartNodeId == node.Id;
            bool atStartB = lineB.StartNodeId == node.Id;
            double spanB = lineB.WallSpanLength;
            layoutController.SetNodeOffset(lineA.Id, courseIndex, atStartA, lengthA, true, false);
            layoutController.SetNodeOffset(lineB.Id, courseIndex, atStartB, lengthB, true, false);
            layoutController.RegisterOccupiedSpan(lineB.Id, courseIndex,
                atStartB ? 0.0 : Math.Max(0.0, spanB - lengthB),
                atStartB ? lengthB : spanB);
            return true;
        }

        /// <summary>
        /// Подбор деления перемычечного блока по сторонам узла: штрафы за недостаточную перевязку,
        /// совпадение со швами нижнего ряда и остатки вне сетки.
        /// </summary>
        private static (double LengthA, double LengthB) ChooseBridgeSplit(
            NodeModel node, LineModel lineA, LineModel lineB, double initialA, double initialB,
            double freeA, double freeB, double gapA, double gapB, double blockLength, double minCut,
            double minOverlap, int courseIndex, CourseLayoutController layoutController)
        {
            double spanA = lineA.WallSpanLength;
            double spanB = lineB.WallSpanLength;
            bool atStartA = lineA.StartNodeId == node.Id;
            bool atStartB = lineB.StartNodeId == node.Id;
            // Seams of the course below, used to check the bridge's ends against them; course 0
            // has none.
            var seamsA = courseIndex > 0 ? layoutController.GetCourseSeams(lineA.Id, courseIndex - 1) : new List<double>();
            var seamsB = courseIndex > 0 ? layoutController.GetCourseSeams(lineB.Id, courseIndex - 1) : new List<double>();
            // The grid is the project grid step, but never less than 50.
            double grid = Math.Max(50.0, ProjectConstants.GridStep);
            // The minimum share on each side is its gap plus the seam overlap.
            double minA = gapA + minOverlap;
            double minB = gapB + minOverlap;

            // The initial guess comes first, then every 50 step on side A, with side B taking the
            // rest of the block up to its free length. Example: blockLength 600 and freeA 1000
            // give A = 50, 100, ... 550.
            var candidates = new List<(double A, double B)> { (initialA, initialB) };
            for (double candidateA = 50.0; candidateA <= Math.Min(freeA, blockLength - 50.0); candidateA += 50.0)
                candidates.Add((candidateA, Math.Min(freeB, blockLength - candidateA)));

            double bestScore = double.MaxValue;
            var best = (initialA, initialB);
            foreach (var (candidateA, candidateB) in candidates)
            {
                // Shares under 25, shares over the free length, and pairs summing past the block
                // are discarded.
                if (candidateA < 25.0 || candidateB < 25.0 || candidateA > freeA + 0.1 || candidateB > freeB + 0.1 ||
                    candidateA + candidateB > blockLength + 0.1)
                    continue;

                double restA = freeA - candidateA;
                double restB = freeB - candidateB;
                // A leftover run shorter than the minimum cut is discarded; a leftover of 0.5 or
                // less means the bridge reaches the wall's end and is accepted.
                if (restA > 0.5 && restA < minCut - 0.5) continue;
                if (restB > 0.5 && restB < minCut - 0.5) continue;

                // Seam positions are measured from each line's start. Only lower-course seams more
                // than 5 from the wall ends count, and one closer than minOverlap to the bridge
                // end is a hit; with no leftover, no bridge-end seam is checked.
                double seamA = atStartA ? candidateA : spanA - candidateA;
                double seamB = atStartB ? candidateB : spanB - candidateB;
                bool seamHitA = restA > 0.5 && seamsA.Any(s => s > 5.0 && s < spanA - 5.0 && Math.Abs(s - seamA) < minOverlap - 0.5);
                bool seamHitB = restB > 0.5 && seamsB.Any(s => s > 5.0 && s < spanB - 5.0 && Math.Abs(s - seamB) < minOverlap - 0.5);

                // Penalties, largest first: a side below its minimum share costs 40000 plus 100
                // per missing unit, a seam hit 20000, an off-grid leftover 2000, then 10 per unit
                // short of a full block and 0.2 per unit away from the initial guess. Example: A =
                // 150 with minA 200 adds 40000 + 50*100 = 45000.
                double score = 0.0;
                if (candidateA < minA - 0.5) score += 40000.0 + (minA - candidateA) * 100.0;
                if (candidateB < minB - 0.5) score += 40000.0 + (minB - candidateB) * 100.0;
                if (seamHitA) score += 20000.0;
                if (seamHitB) score += 20000.0;
                if (restA > 0.5 && Math.Abs(restA - Math.Round(restA / grid) * grid) > 0.5) score += 2000.0;
                if (restB > 0.5 && Math.Abs(restB - Math.Round(restB / grid) * grid) > 0.5) score += 2000.0;
                score += Math.Abs(blockLength - (candidateA + candidateB)) * 10.0 + Math.Abs(candidateA - initialA) * 0.2;

                // Strict less-than keeps the earlier candidate on ties, so the initial guess wins
                // any tie; if every candidate is filtered out, the initial guess is returned
                // unscored.
                if (score < bestScore)
                {
                    bestScore = score;
                    best = (candidateA, candidateB);
                }
            }
            return best;
        }

        /// <summary>Свободная длина ряда от узла с учётом опирания перемычек над проёмами.</summary>
        private static double GetFreeLengthFromNode(
            NodeModel node, LineModel line, int courseIndex, double bottom, double height,
            CourseLayoutController layoutController)
        {
            double span = line.WallSpanLength;
            // Lines of 1 or less have no free length.
            if (span <= 1.0) return 0.0;
            bool atStart = line.StartNodeId == node.Id;

            // Only the offset at the opposite end is passed and this end gets 0.0, so the free run
            // is measured from the node itself regardless of any offset already set there.
            var (startOffset, endOffset) = layoutController.GetNodeOffsets(line.Id, courseIndex);
            var freeSpans = layoutController.GetFreeSpans(line.Id, courseIndex, span, bottom, height,
                atStart ? 0.0 : startOffset, atStart ? endOffset : 0.0);
            // The free span must touch the node's end within 0.5, and the result is its length
            // measured from the node. Example: at the end of a 4000 span, a free span (1500, 4000)
            // gives 2500; with no touching span the result is 0.
            int index = freeSpans.FindIndex(s => atStart ? Math.Abs(s.Item1) < 0.5 : Math.Abs(s.Item2 - span) < 0.5);
            double free = index >= 0 ? (atStart ? freeSpans[index].Item2 : span - freeSpans[index].Item1) : 0.0;
            if (free <= 0.5 || line.Openings == null || line.Openings.Count == 0) return free;

            double support = ProjectConstants.LintelSupportOverlap;
            double top = bottom + height;
            foreach (var opening in line.Openings)
            {
                double openingTop = opening.Elevation + opening.Height;
                // An opening whose top meets the course bottom, or ends inside the course height,
                // caps the free run at the distance to that opening minus LintelSupportOverlap.
                // Example at the start end: an opening at 1200 with a support of 250 caps free at
                // 950.
                if (Math.Abs(openingTop - bottom) < 1.0 || (openingTop > bottom + 1.0 && openingTop < top - 1.0))
                {
                    free = atStart
                        ? Math.Min(free, Math.Max(0.0, opening.DistanceFromStart - support))
                        : Math.Min(free, Math.Max(0.0, span - (opening.DistanceFromStart + opening.Width + support)));
                }
            }
            return Math.Max(0.0, free);
        }

        /// <summary>Примыкающая RALMEBEX-стена упирается в транзитную: косой нахлёст или отступ до дальней грани.</summary>
        private static void ButtBranchAgainstWall(
            NodeModel node, LineModel branch, LineModel wall, int courseIndex, CourseLayoutController layoutController)
        {
            // A branch whose course here is not RALMEBEX, or does not exist, is left alone.
            if (!PlaneLayoutCoordinator.IsRalmebexCourse(branch, courseIndex) || courseIndex >= branch.CourseCount) return;
            bool atStart = branch.StartNodeId == node.Id;

            // The overlap cut is used only when the solver succeeds with a bevel inset of at least
            // 1 mm; otherwise the branch end is set at the wall's far face, never below zero.
            if (ArcCornerResolver.TrySolveButtAgainstTransitWall(node, branch, wall,
                    layoutController.GetWallAlignmentOffset(branch), layoutController.GetWallAlignmentOffset(wall),
                    out AngledWallCut cut) && cut.BevelInsetMm >= 1.0)
            {
                layoutController.SetAngledNodeCut(branch.Id, courseIndex, atStart, cut, AngledJointStrategy.Overlap,
                    cut.CutAngleDeg, false, IsRalmebexBeltCourse(branch, courseIndex), true, true, true, false);
                return;
            }

            double far = GetFaceDistances(node, branch, wall, layoutController).Far;
            layoutController.SetNodeOffset(branch.Id, courseIndex, atStart, Math.Max(0.0, far), true, false);
        }

        private static void ResolveTurningTeeBranch(
            NodeModel node, LineModel branch, LineModel turnA, LineModel turnB, int courseIndex,
            CourseLayoutController layoutController)
        {
            if (courseIndex >= branch.CourseCount) return;

            // The branch butts against whichever turning wall is closer to perpendicular, meaning
            // the smaller absolute dot product; a tie picks turnA.
            var rayBranch = ArcCornerResolver.GetRayFromNodeIntoWall(branch, node);
            var rayA = ArcCornerResolver.GetRayFromNodeIntoWall(turnA, node);
            var rayB = ArcCornerResolver.GetRayFromNodeIntoWall(turnB, node);
            var target = Math.Abs(rayBranch.X * rayA.X + rayBranch.Y * rayA.Y) <=
                         Math.Abs(rayBranch.X * rayB.X + rayBranch.Y * rayB.Y)
                ? turnA
                : turnB;

            if (PlaneLayoutCoordinator.IsRalmebexCourse(branch, courseIndex))
            {
                ButtBranchAgainstWall(node, branch, target, courseIndex, layoutController);
                return;
            }

            // A branch on a non-RALMEBEX course still gets the far-face offset here, which
            // ButtBranchAgainstWall would not set.
            double far = GetFaceDistances(node, branch, target, layoutController).Far;
            layoutController.SetNodeOffset(branch.Id, courseIndex, branch.StartNodeId == node.Id, Math.Max(0.0, far), true, false);
        }

        /// <summary>
        /// Public corner resolver for two walls that meet along the contour. The attempts run in
        /// order: arc corner, straight pass-through, angled corner, then the face-offset rules
        /// below, and the first one that applies returns.
        /// </summary>
        public static void ResolveCornerNode(
            NodeModel node, ContourStep incoming, ContourStep outgoing, int courseIndex,
            CourseLayoutController layoutController)
        {
            var wallA = incoming.Line;
            var wallB = outgoing.Line;
            // Balcony railings get no node settings here.
            if (wallA.IsBalconyRailing || wallB.IsBalconyRailing) return;

            // A RALMEBEX-system wall counts here even on a course that is not RALMEBEX.
            bool hasRalmebexA = wallA.BlockSystem == WallBlockSystem.Ralmebex || PlaneLayoutCoordinator.IsRalmebexCourse(wallA, courseIndex);
            bool hasRalmebexB = wallB.BlockSystem == WallBlockSystem.Ralmebex || PlaneLayoutCoordinator.IsRalmebexCourse(wallB, courseIndex);
            if (!hasRalmebexA && !hasRalmebexB) return;

            bool ralmebexCourseA = PlaneLayoutCoordinator.IsRalmebexCourse(wallA, courseIndex) && courseIndex < wallA.CourseCount;
            bool ralmebexCourseB = PlaneLayoutCoordinator.IsRalmebexCourse(wallB, courseIndex) && courseIndex < wallB.CourseCount;
            // With no RALMEBEX course on either side and the index past both walls' course counts,
            // there is nothing to set.
            if (!ralmebexCourseA && !ralmebexCourseB && courseIndex >= wallA.CourseCount && courseIndex >= wallB.CourseCount) return;

            if (wallA.IsArc || wallB.IsArc)
            {
                // TryResolveArcCorner returns false only when its mixed two-wall miter fails; the
                // arc pair then skips the pass-through check and goes on to
                // TryResolveAngledCorner.
                if (TryResolveArcCorner(node, incoming, outgoing, courseIndex, layoutController, ralmebexCourseA, ralmebexCourseB))
                    return;
            }

            if (!wallA.IsArc && !wallB.IsArc)
            {
                var rayA = ArcCornerResolver.GetRayFromNodeIntoWall(wallA, node);
                var rayB = ArcCornerResolver.GetRayFromNodeIntoWall(wallB, node);
                // A dot product below -0.98 means the straight walls are nearly collinear, within
                // about 11° for unit rays.
                if (rayA.LengthSquared > 1e-6 && rayB.LengthSquared > 1e-6 && rayA.X * rayB.X + rayA.Y * rayB.Y < -0.98)
                {
                    ResolveStraightPassThrough(node, wallA, wallB, courseIndex, ralmebexCourseA, ralmebexCourseB, layoutController);
                    return;
                }
            }

            if (TryResolveAngledCorner(node, incoming, outgoing, courseIndex, layoutController, ralmebexCourseA, ralmebexCourseB))
                return;
            // Once the angled path declines, only RALMEBEX courses get offsets.
            if (!ralmebexCourseA && !ralmebexCourseB) return;

            bool nodeAtStartA = wallA.StartNodeId == node.Id;
            bool nodeAtStartB = wallB.StartNodeId == node.Id;
            // Near and far are the signed distances along each wall to the two faces of the other
            // wall, and near may be negative. Example: for a 300 thick wall at right angles with
            // zero alignment, the values are -150 and 150.
            var (nearA, farA) = GetFaceDistances(node, wallA, wallB, layoutController);
            var (nearB, farB) = GetFaceDistances(node, wallB, wallA, layoutController);
            double bottomA = wallA.GetCourseLocalBottomZ(courseIndex);
            double bottomB = wallB.GetCourseLocalBottomZ(courseIndex);
            double heightA = wallA.GetCourseHeight(courseIndex);
            double heightB = wallB.GetCourseHeight(courseIndex);

            // With matching RALMEBEX courses, A takes the near-face offset of B and B takes the
            // far-face offset of A.
            if (ralmebexCourseA && ralmebexCourseB && Math.Abs(bottomA - bottomB) < 1.0 && Math.Abs(heightA - heightB) < 1.0)
            {
                layoutController.SetNodeOffset(wallA.Id, courseIndex, nodeAtStartA, nearA, false, true);
                layoutController.SetNodeOffset(wallB.Id, courseIndex, nodeAtStartB, farB, false, true);
                return;
            }

            // Unlike TryResolveAngledCorner, these Mega checks use the current course and not
            // course 0.
            bool megaA = wallA.BlockSystem == WallBlockSystem.MegaBlock && !PlaneLayoutCoordinator.IsRalmebexCourse(wallA, courseIndex);
            bool megaB = wallB.BlockSystem == WallBlockSystem.MegaBlock && !PlaneLayoutCoordinator.IsRalmebexCourse(wallB, courseIndex);
            if (megaA && ralmebexCourseB)
            {
                // Below the Mega wall's top, the RALMEBEX end goes to the far face with the first flag
                // set. Above it, the end goes to the near face with the second flag set.
                bool belowA = bottomB < wallA.Height - 1.0;
                layoutController.SetNodeOffset(wallB.Id, courseIndex, nodeAtStartB, belowA ? farB : nearB, belowA, !belowA);
                return;
            }
            if (megaB && ralmebexCourseA)
            {
                bool belowB = bottomA < wallB.Height - 1.0;
                layoutController.SetNodeOffset(wallA.Id, courseIndex, nodeAtStartA, belowB ? farA : nearA, belowB, !belowB);
                return;
            }

            // The dominant wall is the one with the larger unit course height; if the heights
            // differ by 0.1 or less, it is the thicker wall, and A wins a thickness tie. Example:
            // A at 250 and B at 200 make A dominant whatever the thicknesses.
            bool wallADominant = Math.Abs(wallA.UnitCourseHeight - wallB.UnitCourseHeight) > 0.1
                ? wallA.UnitCourseHeight > wallB.UnitCourseHeight
                : wallA.Thickness >= wallB.Thickness;
            if (wallADominant)
            {
                // The dominant wall goes to the near face of the other wall. The other wall goes
                // to the dominant wall's far face with the first flag while its course is below
                // the dominant wall's top, and to the near face with the second flag above it.
                if (ralmebexCourseA)
                    layoutController.SetNodeOffset(wallA.Id, courseIndex, nodeAtStartA, nearA, false, true);
                if (ralmebexCourseB)
                {
                    bool belowA = bottomB < wallA.Height - 1.0;
                    layoutController.SetNodeOffset(wallB.Id, courseIndex, nodeAtStartB, belowA ? farB : nearB, belowA, !belowA);
                }
            }
            else
            {
                if (ralmebexCourseB)
                    layoutController.SetNodeOffset(wallB.Id, courseIndex, nodeAtStartB, nearB, false, true);
                if (ralmebexCourseA)
                {
                    bool belowB = bottomA < wallB.Height - 1.0;
                    layoutController.SetNodeOffset(wallA.Id, courseIndex, nodeAtStartA, belowB ? farA : nearA, belowB, !belowB);
                }
            }
        }

        /// <summary>Две соосные стены: ряд проходит через узел без отступа.</summary>
        private static void ResolveStraightPassThrough(
            NodeModel node, LineModel wallA, LineModel wallB, int courseIndex, bool ralmebexCourseA, bool ralmebexCourseB,
            CourseLayoutController layoutController)
        {
            bool nodeAtStartA = wallA.StartNodeId == node.Id;
            bool nodeAtStartB = wallB.StartNodeId == node.Id;
            // The first flag is set when either wall is a Mega wall on a course that is not RALMEBEX.
            bool interlock = !ralmebexCourseA && wallA.BlockSystem == WallBlockSystem.MegaBlock ||
                             !ralmebexCourseB && wallB.BlockSystem == WallBlockSystem.MegaBlock;

            // Only RALMEBEX courses get a zero offset here, and the first flag takes the interlock
            // value.
            if (ralmebexCourseA)
                layoutController.SetNodeOffset(wallA.Id, courseIndex, nodeAtStartA, 0, interlock, false);
            if (ralmebexCourseB)
                layoutController.SetNodeOffset(wallB.Id, courseIndex, nodeAtStartB, 0, interlock, false);

            // A Mega wall on a non-RALMEBEX course gets a zero offset with the first flag only
            // while its course starts below the other wall's top.
            if (!ralmebexCourseA && courseIndex < wallA.CourseCount && wallA.BlockSystem == WallBlockSystem.MegaBlock &&
                wallA.GetCourseLocalBottomZ(courseIndex) < wallB.Height - 1.0)
                layoutController.SetNodeOffset(wallA.Id, courseIndex, nodeAtStartA, 0, true, false);
            if (!ralmebexCourseB && courseIndex < wallB.CourseCount && wallB.BlockSystem == WallBlockSystem.MegaBlock &&
                wallB.GetCourseLocalBottomZ(courseIndex) < wallA.Height - 1.0)
                layoutController.SetNodeOffset(wallB.Id, courseIndex, nodeAtStartB, 0, true, false);
        }

        /// <summary>Угол с дуговой стеной: косой рез по дуге или нахлёст на транзитную стену.</summary>
        private static bool TryResolveArcCorner(
            NodeModel node, ContourStep incoming, ContourStep outgoing, int courseIndex,
            CourseLayoutController layoutController, bool ralmebexCourseA, bool ralmebexCourseB)
        {
            var wallA = incoming.Line;
            var wallB = outgoing.Line;
            bool nodeAtStartA = wallA.StartNodeId == node.Id;
            bool nodeAtStartB = wallB.StartNodeId == node.Id;
            double bottomA = wallA.GetCourseLocalBottomZ(courseIndex);
            double bottomB = wallB.GetCourseLocalBottomZ(courseIndex);
            double heightA = wallA.GetCourseHeight(courseIndex);
            double heightB = wallB.GetCourseHeight(courseIndex);
            bool sameBottomAndHeight = ralmebexCourseA && ralmebexCourseB &&
                                       Math.Abs(bottomA - bottomB) < 1.0 && Math.Abs(heightA - heightB) < 1.0;
            double alignA = layoutController.GetWallAlignmentOffset(wallA);
            double alignB = layoutController.GetWallAlignmentOffset(wallB);

            // The arc solution is applied directly, whatever strategy it carries, and each wall
            // keeps its own block length.
            if (sameBottomAndHeight)
            {
                bool beltA = IsRalmebexBeltCourse(wallA, courseIndex);
                bool beltB = IsRalmebexBeltCourse(wallB, courseIndex);
                var role = beltA || beltB ? BlockRole.UShapeBelt : BlockRole.Wall;
                double lengthA = GetRalmebexBlockLength(wallA, courseIndex, role);
                double lengthB = GetRalmebexBlockLength(wallB, courseIndex, role);
                var solution = ArcCornerResolver.SolveArcCorner(node, wallA, wallB, alignA, alignB, WallBlockSystem.Ralmebex, role,
                    AngledCornerSettings.MegaBlockJointMode, lengthA, lengthB, false);
                layoutController.SetAngledNodeCut(wallA.Id, courseIndex, nodeAtStartA, solution.MasterCut, solution.Strategy,
                    solution.TurnAngleDeg, solution.RequiresCornerReinforcement, beltA, true, true, false, true);
                layoutController.SetAngledNodeCut(wallB.Id, courseIndex, nodeAtStartB, solution.SlaveCut, solution.Strategy,
                    solution.TurnAngleDeg, solution.RequiresCornerReinforcement, beltB, true, true, false, true);
                return true;
            }

            // The same course-0 Mega test as in TryResolveAngledCorner.
            bool megaA = wallA.BlockSystem == WallBlockSystem.MegaBlock && !PlaneLayoutCoordinator.IsRalmebexCourse(wallA, 0);
            bool megaB = wallB.BlockSystem == WallBlockSystem.MegaBlock && !PlaneLayoutCoordinator.IsRalmebexCourse(wallB, 0);
            if (megaA && wallB.BlockSystem == WallBlockSystem.Ralmebex || megaB && wallA.BlockSystem == WallBlockSystem.Ralmebex)
            {
                if (layoutController.IsTwoWallCornerNode(node, wallA, wallB))
                    return TryResolveMixedTwoWallCorner(node, incoming, outgoing, courseIndex, alignA, alignB, layoutController);

                // The RALMEBEX wall gets an overlap cut when its course is below the Mega wall's
                // top and a butt cut can be solved; otherwise it gets a zero offset with the
                // second flag.
                if (megaA && ralmebexCourseB)
                {
                    if (bottomB < wallA.Height - 1.0 &&
                        ArcCornerResolver.TrySolveButtAgainstTransitWall(node, wallB, wallA, alignB, alignA, out AngledWallCut cutB))
                        layoutController.SetAngledNodeCut(wallB.Id, courseIndex, nodeAtStartB, cutB, AngledJointStrategy.Overlap,
                            cutB.CutAngleDeg, false, IsRalmebexBeltCourse(wallB, courseIndex), true, true, true, false);
                    else
                        layoutController.SetNodeOffset(wallB.Id, courseIndex, nodeAtStartB, 0, false, true);
                    return true;
                }
                if (megaB && ralmebexCourseA)
                {
                    if (bottomA < wallB.Height - 1.0 &&
                        ArcCornerResolver.TrySolveButtAgainstTransitWall(node, wallA, wallB, alignA, alignB, out AngledWallCut cutA))
                        layoutController.SetAngledNodeCut(wallA.Id, courseIndex, nodeAtStartA, cutA, AngledJointStrategy.Overlap,
                            cutA.CutAngleDeg, false, IsRalmebexBeltCourse(wallA, courseIndex), true, true, true, false);
                    else
                        layoutController.SetNodeOffset(wallA.Id, courseIndex, nodeAtStartA, 0, false, true);
                    return true;
                }
                // A mixed pair that matches neither branch still returns true with nothing set,
                // which stops ResolveCornerNode from trying other rules.
                return true;
            }

            // When only one course is RALMEBEX, that wall alone gets a zero offset.
            if (ralmebexCourseA && !ralmebexCourseB)
            {
                layoutController.SetNodeOffset(wallA.Id, courseIndex, nodeAtStartA, 0, false, true);
                return true;
            }
            if (!ralmebexCourseA && ralmebexCourseB)
            {
                layoutController.SetNodeOffset(wallB.Id, courseIndex, nodeAtStartB, 0, false, true);
                return true;
            }

            // Reached when both courses are RALMEBEX at different levels, or when neither is.
            // Dominance follows the same rule as in ResolveCornerNode: the dominant wall gets a
            // zero offset, and the other wall overlaps it while below its top.
            bool wallADominant = Math.Abs(wallA.UnitCourseHeight - wallB.UnitCourseHeight) > 0.1
                ? wallA.UnitCourseHeight > wallB.UnitCourseHeight
                : wallA.Thickness >= wallB.Thickness;
            var dominant = wallADominant ? wallA : wallB;
            var other = wallADominant ? wallB : wallA;
            bool dominantAtStart = wallADominant ? nodeAtStartA : nodeAtStartB;
            bool otherAtStart = wallADominant ? nodeAtStartB : nodeAtStartA;
            double dominantAlign = wallADominant ? alignA : alignB;
            double otherAlign = wallADominant ? alignB : alignA;
            double otherBottom = wallADominant ? bottomB : bottomA;

            layoutController.SetNodeOffset(dominant.Id, courseIndex, dominantAtStart, 0, false, true);
            if (otherBottom < dominant.Height - 1.0 &&
                ArcCornerResolver.TrySolveButtAgainstTransitWall(node, other, dominant, otherAlign, dominantAlign, out AngledWallCut cut))
                layoutController.SetAngledNodeCut(other.Id, courseIndex, otherAtStart, cut, AngledJointStrategy.Overlap,
                    cut.CutAngleDeg, false, IsRalmebexBeltCourse(other, courseIndex), true, true, true, false);
            else
                layoutController.SetNodeOffset(other.Id, courseIndex, otherAtStart, 0, false, true);
            return true;
        }

        /// <summary>
        /// Public pass for one wall and one course that handles both of its ends against the other
        /// masonry walls in the same plane.
        /// </summary>
        public static void ResolveTeeAndButtJointsForLine(
            LineModel line, int courseIndex, ProjectDocument project, CourseLayoutController layoutController)
        {
            // Only RALMEBEX courses that exist on the line are handled, and both end nodes must be
            // present.
            if (!PlaneLayoutCoordinator.IsRalmebexCourse(line, courseIndex) || courseIndex >= line.CourseCount) return;
            if (line.StartNode == null || line.EndNode == null) return;

            // Candidates are the visible, non-auxiliary masonry walls of this plane, gathered once
            // each from the project's lines and all its contours.
            var walls = CollectAllLines(project)
                .Where(l => l.PlaneId == line.PlaneId && l.IsVisible && !l.IsAuxiliary && l.IsMasonryWall)
                .ToList();
            ResolveLineEndAgainstWalls(line, line.StartNode, true, courseIndex, walls, layoutController);
            ResolveLineEndAgainstWalls(line, line.EndNode, false, courseIndex, walls, layoutController);
        }

        /// <summary>Свободный конец RALMEBEX-стены, упирающийся в другую стену плоскости.</summary>
        private static void ResolveLineEndAgainstWalls(
            LineModel line, NodeModel node, bool atStart, int courseIndex, List<LineModel> walls,
            CourseLayoutController layoutController)
        {
            // An end that already has any of these settings is left alone.
            if (layoutController.HasNodeOffset(line.Id, courseIndex, atStart) ||
                layoutController.IsRalmebexLCornerNode(line.Id, courseIndex, atStart) ||
                layoutController.IsButtJointNode(line.Id, courseIndex, atStart) ||
                layoutController.HasAngledNodeCut(line.Id, courseIndex, atStart))
                return;

            var ray = ArcCornerResolver.GetRayFromNodeIntoWall(line, node);
            // A zero ray gives no direction to compare with, so the end is skipped.
            if (ray.LengthSquared < 1e-6) return;
            double bottom = line.GetCourseLocalBottomZ(courseIndex);

            foreach (var other in walls)
            {
                // A wall counts only if this course starts more than 1 mm below its top.
                if (other.Id == line.Id || other.StartNode == null || other.EndNode == null ||
                    other.PlaneId != line.PlaneId || bottom >= other.Height - 1.0)
                    continue;

                bool sharesNode = other.StartNodeId == node.Id || other.EndNodeId == node.Id;
                // A shared node already marked as a butt joint on the other wall is skipped for
                // that wall.
                if (sharesNode && layoutController.IsButtJointNode(other.Id, courseIndex, other.StartNodeId == node.Id))
                    continue;

                // For a shared-node MegaBlock corner of only these two walls, nearly collinear
                // straight walls continue with a zero offset and the first flag. Otherwise a mixed
                // miter is tried with the Mega wall as incoming, and a failed miter falls through
                // to the butt checks for the same wall.
                if (sharesNode && other.BlockSystem == WallBlockSystem.MegaBlock &&
                    layoutController.IsTwoWallCornerNode(node, line, other))
                {
                    if (!line.IsArc && !other.IsArc)
                    {
                        var otherRay = ArcCornerResolver.GetRayFromNodeIntoWall(other, node);
                        if (otherRay.LengthSquared > 1e-6 && ray.X * otherRay.X + ray.Y * otherRay.Y < -0.98)
                        {
                            layoutController.SetNodeOffset(line.Id, courseIndex, atStart, 0, true, false);
                            return;
                        }
                    }

                    var otherFar = other.StartNodeId == node.Id ? other.EndNode : other.StartNode;
                    var lineFar = atStart ? line.EndNode : line.StartNode;
                    var incoming = new ContourStep { Line = other, From = otherFar, To = node };
                    var outgoing = new ContourStep { Line = line, From = node, To = lineFar };
                    if (TryResolveMixedTwoWallCorner(node, incoming, outgoing, courseIndex,
                            layoutController.GetWallAlignmentOffset(other), layoutController.GetWallAlignmentOffset(line),
                            layoutController))
                        return;
                }

                // Arc pairs use TryResolveArcButt; if that fails, the loop moves on to the next
                // wall.
                if (line.IsArc || other.IsArc)
                {
                    if (TryResolveArcButt(line, node, atStart, ray, other, sharesNode, courseIndex, layoutController))
                        return;
                    continue;
                }

                double dirX = other.EndNode.X - other.StartNode.X;
                double dirY = other.EndNode.Y - other.StartNode.Y;
                double length = Math.Sqrt(dirX * dirX + dirY * dirY);
                if (length <= 0.1) continue;
                dirX /= length;
                dirY /= length;
                // Only a line meeting the other wall nearly square goes on: the absolute dot
                // product must be under 0.3, roughly 72.5° to 107.5° for unit vectors.
                if (Math.Abs(ray.X * dirX + ray.Y * dirY) >= 0.3) continue;

                bool liesOnWall = false;
                if (!sharesNode)
                {
                    // For an unshared node, along is the node's position along the other wall's
                    // axis and across is its distance from that axis. Within 10 of the wall's ends
                    // and within the full thickness plus 10 across, the node counts as lying on
                    // the wall.
                    double along = (node.X - other.StartNode.X) * dirX + (node.Y - other.StartNode.Y) * dirY;
                    double across = Math.Abs((node.X - other.StartNode.X) * dirY - (node.Y - other.StartNode.Y) * dirX);
                    if (along >= -10.0 && along <= length + 10.0 && across <= other.Thickness + 10.0)
                        liesOnWall = true;
                }

                // The first wall that qualifies wins: the end is set at that wall's far face,
                // never below zero, with the first flag.
                if (sharesNode || liesOnWall)
                {
                    double far = GetFaceDistances(node, line, other, layoutController).Far;
                    layoutController.SetNodeOffset(line.Id, courseIndex, atStart, Math.Max(0.0, far), true, false);
                    return;
                }
            }
        }

        private static bool TryResolveArcButt(
            LineModel line, NodeModel node, bool atStart, Vector ray, LineModel other, bool sharesNode,
            int courseIndex, CourseLayoutController layoutController)
        {
            // Crossing means the line is not nearly parallel to the other wall at the contact
            // point: the absolute dot product must be under 0.92, about 23° or more for unit
            // vectors.
            var nodePoint = new Point(node.X, node.Y);
            bool crossing = false;
            if (sharesNode)
            {
                var otherRay = ArcCornerResolver.GetRayFromNodeIntoWall(other, node);
                crossing = Math.Abs(ray.X * otherRay.X + ray.Y * otherRay.Y) < 0.92;
            }
            else if (other.TryGetArcMetrics(out ArcCircleMetrics metrics))
            {
                // For an arc wall, the node is projected onto the arc with a tolerance of 15 and
                // must lie within the thickness plus 15 radially; the line is then compared with
                // the tangent at that point.
                if (ArcGeometryHelper.TryProjectOntoArc(in metrics, nodePoint, 15.0, out double distance, out double radialOffset, out _) &&
                    Math.Abs(radialOffset) <= other.Thickness + 15.0)
                {
                    var (tangentX, tangentY) = metrics.GetTangentAtDistance(distance);
                    crossing = Math.Abs(ray.X * tangentX + ray.Y * tangentY) < 0.92;
                }
            }
            else
            {
                // A straight wall uses the same footprint test as ResolveLineEndAgainstWalls, but
                // allows 15 across instead of 10.
                double dirX = other.EndNode.X - other.StartNode.X;
                double dirY = other.EndNode.Y - other.StartNode.Y;
                double length = Math.Sqrt(dirX * dirX + dirY * dirY);
                if (length > 1.0)
                {
                    dirX /= length;
                    dirY /= length;
                    double along = (nodePoint.X - other.StartNode.X) * dirX + (nodePoint.Y - other.StartNode.Y) * dirY;
                    double across = Math.Abs((nodePoint.X - other.StartNode.X) * dirY - (nodePoint.Y - other.StartNode.Y) * dirX);
                    if (along >= -10.0 && along <= length + 10.0 && across <= other.Thickness + 15.0)
                        crossing = Math.Abs(ray.X * dirX + ray.Y * dirY) < 0.92;
                }
            }
            if (!crossing) return false;

            double lineAlign = layoutController.GetWallAlignmentOffset(line);
            double otherAlign = layoutController.GetWallAlignmentOffset(other);
            // The butt cut must also be solvable; otherwise this wall is skipped.
            if (!ArcCornerResolver.TrySolveButtAgainstTransitWall(node, line, other, lineAlign, otherAlign, out AngledWallCut cut))
                return false;

            layoutController.SetAngledNodeCut(line.Id, courseIndex, atStart, cut, AngledJointStrategy.Overlap,
                cut.CutAngleDeg, false, IsRalmebexBeltCourse(line, courseIndex), true, true, true, false);
            return true;
        }

        /// <summary>Расстояния вдоль стены от узла до ближней и дальней граней другой стены.</summary>
        private static (double Near, double Far) GetFaceDistances(
            NodeModel node, LineModel line, LineModel other, CourseLayoutController layoutController)
        {
            // Without all end nodes, a fallback of 0 and the full thickness is returned.
            if (line.StartNode == null || line.EndNode == null || other.StartNode == null || other.EndNode == null)
                return (0.0, other.Thickness);

            var ray = ArcCornerResolver.GetRayFromNodeIntoWall(line, node);
            var otherRay = ArcCornerResolver.GetRayFromNodeIntoWall(other, node);
            bool otherAtStart = other.StartNodeId == node.Id;
            // The ray into the other wall is flipped when the node is at its end, so both cases
            // give that wall's start-to-end direction. The projection below is the ray's component
            // along the right-hand normal (dirY, -dirX), the same normal the alignment offset is
            // measured along.
            double otherDirX = otherAtStart ? otherRay.X : -otherRay.X;
            double otherDirY = otherAtStart ? otherRay.Y : -otherRay.Y;
            double normalY = -otherDirX;
            double align = layoutController.GetWallAlignmentOffset(other);
            double halfThickness = other.Thickness / 2.0;

            // The faces lie at align ± half thickness along that normal, and dividing by the
            // projection turns them into distances along the ray. Example: thickness 300, align 50
            // and projection 1 give (-100, 200).
            double projection = otherDirY * ray.X + normalY * ray.Y;
            // Nearly parallel walls, with a projection under 0.1, are treated as perpendicular
            // instead of dividing by a tiny value.
            if (Math.Abs(projection) < 0.1) projection = 1.0;
            double first = (align - halfThickness) / projection;
            double second = (align + halfThickness) / projection;
            // Values are rounded to 0.1; Near is the smaller one and is negative when that face
            // lies behind the node.
            return (Math.Round(Math.Min(first, second), 1), Math.Round(Math.Max(first, second), 1));
        }

        private static List<LineModel> CollectAllLines(ProjectDocument project)
        {
            // Project lines come first, then contour lines; a line id seen twice is kept once, as
            // its first instance.
            var result = new List<LineModel>();
            var seen = new HashSet<Guid>();
            if (project.Lines != null)
            {
                foreach (var line in project.Lines)
                {
                    if (seen.Add(line.Id)) result.Add(line);
                }
            }
            if (project.Contours != null)
            {
                foreach (var contour in project.Contours)
                {
                    if (contour.Lines == null) continue;
                    foreach (var line in contour.Lines)
                    {
                        if (seen.Add(line.Id)) result.Add(line);
                    }
                }
            }
            return result;
        }
    }
}
