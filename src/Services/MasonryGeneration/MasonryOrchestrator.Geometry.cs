/*
 * Carries out the geometric work of one candidate: corner resolution along a contour path, lintel
 * and row generation dispatched by arc, RALMEBEX course or classic system, and the handling of
 * locked blocks. Locked blocks are first matched to the wall lines they overlap, which registers
 * occupied spans and picks a parent line. At the end, generated blocks that coincide with or
 * overlap a locked block are dropped, and their warehouse items are released. The overlap tests
 * use outlines from GetBlockWorldCorners, projected onto a straight wall or mapped to arc radius
 * and arc length, and 3D boxes inset by 5 units.
 */
using System.Windows;
using System.Windows.Media.Media3D;
using DaltaZo.Constants;
using DaltaZo.Helpers;
using DaltaZo.Models;
using DaltaZo.Services;
using DaltaZo.Services.Rendering3D;
using DaltaZo.ViewModels;

namespace DaltaZo.Services.MasonryGeneration
{
    public partial class MasonryOrchestrator
    {
        /// <summary>
        /// Called for each candidate path twice per course, first with beforeLintels true and then
        /// false. Each consecutive step pair, the last wrapping to the first, meets at the first
        /// step's To node. Each node resolved here, apart from a deferred top-row node, is added to
        /// topCornerNodes so later passes and contours skip it.
        /// </summary>
        private static void ProcessPhase2CornerNodes(
            List<ContourStep> traversalPath,
            int courseIndex,
            bool reverse,
            bool beforeLintels,
            bool isTypeAOuter,
            HashSet<Guid> extensionLineIds,
            HashSet<Guid> topCornerNodes,
            BuildingTopologyMap topologyMap,
            CourseLayoutController layoutController,
            ProjectWarehouse resultWarehouse,
            List<BlockModel> newBlocks,
            ProjectDocument project)
        {
            for (int i = 0; i < traversalPath.Count; i++)
            {
                ContourStep prevStep = traversalPath[i];
                ContourStep nextStep = traversalPath[(i + 1) % traversalPath.Count];
                NodeModel junctionNode = prevStep.To;

                // Steps that do not meet at a shared node, and nodes already handled this course,
                // are skipped.
                if (nextStep.From.Id != junctionNode.Id || topCornerNodes.Contains(junctionNode.Id))
                {
                    continue;
                }

                if (prevStep.Line.IsBalconyRailing && nextStep.Line.IsBalconyRailing)
                {
                    continue;
                }

                // With a railing on one side, the railing step is swapped for another masonry line
                // at the node; if no replacement is found, the node is skipped.
                if (prevStep.Line.IsBalconyRailing || nextStep.Line.IsBalconyRailing)
                {
                    if (!TryResolveTopologyTurningPair(junctionNode, prevStep, nextStep, topologyMap, project, out prevStep, out nextStep))
                    {
                        continue;
                    }
                }

                // A node is skipped only when both lines have ended below this course; one
                // continuing line still gets a corner.
                if (courseIndex >= prevStep.Line.CourseCount && courseIndex >= nextStep.Line.CourseCount)
                {
                    continue;
                }

                if (beforeLintels && !ShouldProcessLintelAtNode(prevStep, nextStep, junctionNode, courseIndex, project, layoutController))
                {
                    continue;
                }

                // Locked blocks are looked for among those already in newBlocks, on the incoming
                // line's plane.
                bool hasLockedAtNode = BlockAtNodeIsLocked(junctionNode, prevStep.Line, courseIndex, newBlocks);
                topologyMap.NodeTopologies.TryGetValue(junctionNode.Id, out NodeTopologyInfo? info);
                bool isRalmebexNode = PlaneLayoutCoordinator.IsRalmebexCourse(prevStep.Line, courseIndex) ||
                                 PlaneLayoutCoordinator.IsRalmebexCourse(nextStep.Line, courseIndex) ||
                                 (info != null &&
                                  info.ConnectedLines.Any(l => PlaneLayoutCoordinator.IsRalmebexCourse(l, courseIndex)));

                // Top-row pre-resolution applies only before lintels, at non-RALMEBEX nodes with
                // topology and no locked block. When it handles the node, deferCorner keeps the
                // node open for the second pass.
                if (beforeLintels && !hasLockedAtNode && !isRalmebexNode && info != null &&
                    TopRowUBlockMiterResolver.TryPreResolveTopRowNodeBeforeLintels(
                        junctionNode, prevStep, nextStep, info, extensionLineIds, courseIndex, project, layoutController,
                        out bool deferCorner, out _, out _))
                {
                    if (!deferCorner)
                    {
                        topCornerNodes.Add(junctionNode.Id);
                    }
                    continue;
                }

                // The node is marked before it is resolved, so the second pass skips it even when
                // the branches below produce no blocks.
                topCornerNodes.Add(junctionNode.Id);
                if (isRalmebexNode &&
                    (PlaneLayoutCoordinator.IsRalmebexCourse(prevStep.Line, courseIndex) ||
                     PlaneLayoutCoordinator.IsRalmebexCourse(nextStep.Line, courseIndex)))
                {
                    RalmebexCornerResolver.ResolveNodeWithTopology(
                        junctionNode, prevStep, nextStep,
                        hasLockedAtNode ? null : info,
                        courseIndex,
                        reverse, project, layoutController, resultWarehouse, newBlocks);
                    continue;
                }

                // Classic corner blocks need topology and no locked block. A RALMEBEX node reached only
                // through another connected line also ends up here.
                if (!hasLockedAtNode && info != null)
                {
                    Vector prevRay = ArcCornerResolver.GetRayFromNodeIntoWall(prevStep.Line, junctionNode);
                    Vector nextRay = ArcCornerResolver.GetRayFromNodeIntoWall(nextStep.Line, junctionNode);
                    double cross = prevRay.X * nextRay.Y - prevRay.Y * nextRay.X;

                    // Uses the same rule as TryBuildCourseCandidatePath: a corner is type A when
                    // its turn sign differs from the loop's majority sign. Example: with
                    // isTypeAOuter true, cross −0.5 gives type A and cross 0.5 does not. A nearly
                    // straight node with |cross| ≤ 0.1 is never type A.
                    bool typeAAtNode = false;
                    if (cross > 0.1)
                    {
                        typeAAtNode = !isTypeAOuter;
                    }
                    else if (cross < -0.1)
                    {
                        typeAAtNode = isTypeAOuter;
                    }

                    List<BlockModel> resolvedCorners = DaltaZo.Services.Rendering3D.CornerBlockGenerator.ProcessNode(
                        junctionNode, prevStep, nextStep, info, courseIndex, layoutController, resultWarehouse,
                        typeAAtNode, extensionLineIds, newBlocks);
                    newBlocks.AddRange(resolvedCorners);
                }
            }
        }

        /// <summary>
        /// Replaces the railing side of a railing–masonry pair with another masonry line found at
        /// the node in topologyMap. It fails and leaves both steps as given in three cases: the
        /// node has fewer than two topology lines, a contour already holds two visible
        /// non-auxiliary masonry lines ending at the node, or no other masonry line with both nodes
        /// exists. The replacement is oriented into the node on the incoming side and out of it on
        /// the outgoing side.
        /// </summary>
        private static bool TryResolveTopologyTurningPair(
            NodeModel node,
            ContourStep prevStep,
            ContourStep nextStep,
            BuildingTopologyMap topologyMap,
            ProjectDocument project,
            out ContourStep resolvedPrev,
            out ContourStep resolvedNext)
        {
            resolvedPrev = prevStep;
            resolvedNext = nextStep;

            if (!topologyMap.NodeTopologies.TryGetValue(node.Id, out NodeTopologyInfo? info) ||
                info.ConnectedLines.Count < 2)
            {
                return false;
            }

            if (project.Contours is not null && project.Contours.Any(contour =>
                    contour?.Lines is not null &&
                    contour.Lines.Count >= 2 &&
                    contour.Lines.Count(line =>
                        line is not null &&
                        line.IsVisible &&
                        !line.IsAuxiliary &&
                        line.IsMasonryWall &&
                        (line.StartNodeId == node.Id || line.EndNodeId == node.Id)) >= 2))
            {
                return false;
            }

            // The anchor is the masonry step's line, and the counterpart is the first other
            // masonry line in topology order.
            LineModel anchor = prevStep.Line.IsMasonryWall ? prevStep.Line : nextStep.Line;
            LineModel? counterpart = info.ConnectedLines.FirstOrDefault(line =>
                line.Id != anchor.Id &&
                line.IsMasonryWall &&
                line.StartNode is not null &&
                line.EndNode is not null);
            if (counterpart is null)
            {
                return false;
            }

            NodeModel counterpartOther = counterpart.StartNodeId == node.Id
                ? counterpart.EndNode!
                : counterpart.StartNode!;

            if (prevStep.Line.IsBalconyRailing)
            {
                resolvedPrev = new ContourStep
                {
                    Line = counterpart,
                    From = counterpartOther,
                    To = node
                };
            }
            else
            {
                resolvedNext = new ContourStep
                {
                    Line = counterpart,
                    From = node,
                    To = counterpartOther
                };
            }

            return true;
        }

        /// <summary>
        /// Arcs are checked before RALMEBEX, so arcs with RALMEBEX courses get their tee and butt joints
        /// resolved and then use the arc generator. Straight RALMEBEX courses use the RALMEBEX generator;
        /// everything else uses the classic generator.
        /// </summary>
        private static void ProcessContourStep(
            ContourStep step,
            int courseIndex,
            bool reverse,
            ProjectDocument project,
            CourseLayoutController layoutController,
            ProjectWarehouse resultWarehouse,
            List<BlockModel> newBlocks)
        {
            LineModel line = step.Line;
            if (line.IsBalconyRailing)
            {
                return;
            }

            List<BlockModel> generatedBlocks;
            if (line.IsArc)
            {
                // Only RALMEBEX courses get joint resolution before the arc generator runs;
                // classic arc courses go straight to it.
                if (PlaneLayoutCoordinator.IsRalmebexCourse(line, courseIndex))
                {
                    RalmebexCornerResolver.ResolveTeeAndButtJointsForLine(line, courseIndex, project, layoutController);
                }
                generatedBlocks = ArcMasonryGenerator.GenerateBlocksForArcStep(step, courseIndex, layoutController, resultWarehouse, reverse);
                newBlocks.AddRange(generatedBlocks);
                return;
            }

            if (PlaneLayoutCoordinator.IsRalmebexCourse(line, courseIndex))
            {
                RalmebexCornerResolver.ResolveTeeAndButtJointsForLine(line, courseIndex, project, layoutController);
                generatedBlocks = RalmebexRowBlockGenerator.GenerateBlocksForLineStep(step, courseIndex, layoutController, resultWarehouse, reverse);
                newBlocks.AddRange(generatedBlocks);
                return;
            }

            List<BlockModel> gen = RowBlockGenerator.GenerateBlocksForLineStep(step, courseIndex, layoutController, resultWarehouse, project);
            newBlocks.AddRange(gen);
        }

        /// <summary>
        /// Mirrors ProcessContourStep for lintels, with the same dispatch order. Straight RALMEBEX
        /// lines get no joint resolution here, because ProcessContourStep does it in the row pass.
        /// The classic generator also receives newBlocks, the blocks laid so far.
        /// </summary>
        private static void ProcessContourStepLintels(
            ContourStep step,
            int courseIndex,
            ProjectDocument project,
            CourseLayoutController layoutController,
            ProjectWarehouse warehouse,
            List<BlockModel> newBlocks)
        {
            LineModel line = step.Line;
            if (line.IsBalconyRailing)
            {
                return;
            }

            if (line.IsArc)
            {
                if (PlaneLayoutCoordinator.IsRalmebexCourse(line, courseIndex))
                {
                    RalmebexCornerResolver.ResolveTeeAndButtJointsForLine(line, courseIndex, project, layoutController);
                }
                List<BlockModel> arcLintels = ArcMasonryGenerator.GenerateLintelsForArcStep(step, courseIndex, layoutController, warehouse);
                newBlocks.AddRange(arcLintels);
                return;
            }

            if (PlaneLayoutCoordinator.IsRalmebexCourse(line, courseIndex))
            {
                List<BlockModel> lintels = RalmebexRowBlockGenerator.GenerateLintelsForLineStep(step, courseIndex, layoutController, warehouse);
                newBlocks.AddRange(lintels);
                return;
            }

            List<BlockModel> gen = RowBlockGenerator.GenerateLintelsForLineStep(step, courseIndex, layoutController, newBlocks, warehouse);
            foreach (var b in gen) newBlocks.Add(b);
        }


        /// <summary>
        /// Adds each locked block to newBlocks and registers an occupied span in its own course on
        /// every same-plane wall line it overlaps. The line with the longest overlap becomes the
        /// block's parent. A block that overlaps no line is attached by CornerCutService instead.
        /// Locked-block offcuts are registered in the warehouse once, after all blocks.
        /// </summary>
        private static void SplitLockedBlocksAtSeam(
            List<BlockModel> lockedBlocks, 
            List<LineModel> effectiveLines, 
            ProjectDocument project, 
            CourseLayoutController layoutController, 
            DaltaZo.Services.Rendering3D.ProjectWarehouse warehouse, 
            List<BlockModel> newBlocks)
        {
            foreach (var locked in lockedBlocks)
            {
                newBlocks.Add(locked);

                Point[] lockedCorners = GetBlockWorldCorners(locked);
                LineModel? assignedLine = null;
                // Overlap length along the wall, not area, decides the parent line. Ties keep the
                // earlier line because the comparison is strict.
                double bestArea = 0;

                foreach (var line in effectiveLines)
                {
                    if (line.IsBalconyRailing || !PlaneLayoutCoordinator.IsLockedBlockOnSamePlane(locked, line) || line.StartNode is null || line.EndNode is null)
                    {
                        continue;
                    }

                    double alignmentOffset = layoutController.GetWallAlignmentOffset(line);

                    if (line.TryGetArcMetrics(out DaltaZo.Helpers.ArcCircleMetrics arc))
                    {
                        // Arc lines measure overlap in arc length, and the span is registered even
                        // when the line does not become the parent.
                        if (TryGetArcOverlap(in arc, line.Thickness, alignmentOffset, lockedCorners, out double overlapR0, out double overlapR1, out double overlapArea))
                        {
                            layoutController.RegisterOccupiedSpan(line.Id, locked.CourseIndex, overlapR0, overlapR1);
                            if (overlapArea > bestArea)
                            {
                                bestArea = overlapArea;
                                assignedLine = line;
                            }
                        }
                        continue;
                    }

                    double dx = line.EndNode.X - line.StartNode.X;
                    double dy = line.EndNode.Y - line.StartNode.Y;
                    double len = Math.Sqrt(dx * dx + dy * dy);
                    // A line of length 0.1 or less has no usable direction.
                    if (len <= 0.1) continue;

                    dx /= len;
                    dy /= len;
                    double nx = dy;
                    // (nx, ny) is the right-hand normal; s runs along the wall from the start node
                    // and n runs across it.
                    double ny = -dx;

                    double minS = double.MaxValue;
                    double maxS = double.MinValue;
                    double minN = double.MaxValue;
                    double maxN = double.MinValue;

                    foreach (var pt in lockedCorners)
                    {
                        double s = (pt.X - line.StartNode.X) * dx + (pt.Y - line.StartNode.Y) * dy;
                        double n = (pt.X - line.StartNode.X) * nx + (pt.Y - line.StartNode.Y) * ny;
                        if (s < minS) minS = s;
                        if (s > maxS) maxS = s;
                        if (n < minN) minN = n;
                        if (n > maxN) maxN = n;
                    }

                    // Across its axis, the wall occupies a band of the alignment offset plus or
                    // minus half the thickness.
                    double wallNorm0 = alignmentOffset - line.Thickness / 2.0;
                    double wallNorm1 = alignmentOffset + line.Thickness / 2.0;

                    double crossOverlap = Math.Min(maxN, wallNorm1) - Math.Max(minN, wallNorm0);
                    double alongOverlap = Math.Min(maxS, len) - Math.Max(minS, 0.0);

                    // Both overlaps must exceed 5 units. Example: a wall 3000 long and 300 thick
                    // with offset 0, and a block spanning s 990.4–1590.6 and n −150–150, overlap
                    // 300 across and 600.2 along. The registered span is 990–1591, rounded and
                    // clamped to 0–3000.
                    if (crossOverlap > 5.0 && alongOverlap > 5.0)
                    {
                        double overlapS0 = Math.Max(0.0, Math.Round(minS));
                        double overlapS1 = Math.Min(Math.Round(len), Math.Round(maxS));
                        layoutController.RegisterOccupiedSpan(line.Id, locked.CourseIndex, overlapS0, overlapS1);

                        if (alongOverlap > bestArea)
                        {
                            bestArea = alongOverlap;
                            assignedLine = line;
                        }
                    }
                }

                if (assignedLine is not null)
                {
                    locked.ParentLineId = assignedLine.Id;
                    locked.PlaneId = assignedLine.PlaneId;
                    layoutController.RegisterBlock(locked);
                }
                else
                {
                    CornerCutService.AttachBlockToNearestWallAndPlane(locked, project);
                }
            }
            CornerCutService.RegisterLockedBlockOffcutsInWarehouse(project, warehouse);
        }

        /// <summary>
        /// Applies the straight-wall test to an arc. Each corner is mapped to a radius and to a
        /// position along the arc, measured from its start. The overlap must exceed 5 units both
        /// radially against the wall band and along the arc, and the rounded span must be longer
        /// than 1 unit. overlapArea returns the overlap length along the arc.
        /// </summary>
        private static bool TryGetArcOverlap(
            in DaltaZo.Helpers.ArcCircleMetrics arc,
            double thickness,
            double alignmentOffset,
            Point[] lockedCorners,
            out double overlapR0,
            out double overlapR1,
            out double overlapArea)
        {
            overlapR0 = overlapR1 = overlapArea = 0;
            double R_line = arc.GetOffsetRadius(alignmentOffset);
            double r0 = R_line - thickness * 0.5;
            double r1 = R_line + thickness * 0.5;

            double minR = double.MaxValue;
            double maxR = double.MinValue;
            double minOmega = double.MaxValue;
            double maxOmega = double.MinValue;

            double omega_mid = arc.StartAngleRad + 0.5 * arc.SweepAngleRad;

            foreach (var pt in lockedCorners)
            {
                double dx = pt.X - arc.Center.X;
                double dy = pt.Y - arc.Center.Y;
                double r = Math.Sqrt(dx * dx + dy * dy);
                if (r < minR) minR = r;
                if (r > maxR) maxR = r;

                double angle = Math.Atan2(dy, dx);
                // delta is the corner's angle from the arc midpoint, wrapped into 0–2π. The %
                // operator can return a negative value, hence the correction below.
                double delta = (angle - omega_mid + Math.PI) % (2.0 * Math.PI);
                if (delta < 0) delta += 2.0 * Math.PI;

                double sTheta = (delta - Math.PI) * arc.SagittaSign;
                // Example: with ArcLength 2000, Radius 1000 and SagittaSign 1, a corner 0.2 rad
                // past the midpoint gives sTheta 0.2 and omega = 1000 + 200 = 1200.
                double omega = 0.5 * arc.ArcLength + arc.Radius * sTheta;

                if (omega < minOmega) minOmega = omega;
                if (omega > maxOmega) maxOmega = omega;
            }

            double radialOverlap = Math.Min(maxR, r1) - Math.Max(minR, r0);
            overlapArea = Math.Min(maxOmega, arc.ArcLength) - Math.Max(minOmega, 0.0);

            if (radialOverlap <= 5.0 || overlapArea <= 5.0)
            {
                return false;
            }

            overlapR0 = Math.Max(0.0, Math.Round(minOmega));
            overlapR1 = Math.Min(Math.Round(arc.ArcLength), Math.Round(maxOmega));
            return overlapR1 - overlapR0 > 1.0;
        }

        /// <summary>
        /// Angled closers use their true outline. Other blocks are rectangles with Position as one
        /// corner, the length running along RotationZ degrees and the width to its left. Example:
        /// rotation 90°, length 600 and width 300 at the origin give (0,0), (0,600), (−300,600),
        /// (−300,0).
        /// </summary>
        private static Point[] GetBlockWorldCorners(BlockModel block)
        {
            if (block.Shape == BlockShapeType.Closer && block.HasAngledCut)
            {
                return block.GetWorldOutlinePoints();
            }

            (double lenX, double widY) = CornerCutService.GetBlockLocalSizeXY(block);
            double rad = block.RotationZ * Math.PI / 180.0;
            double dx = Math.Cos(rad);
            double dy = Math.Sin(rad);

            return new[]
            {
                new Point(block.Position.X, block.Position.Y),
                new Point(block.Position.X + lenX * dx, block.Position.Y + lenX * dy),
                new Point(block.Position.X + lenX * dx - widY * dy, block.Position.Y + lenX * dy + widY * dx),
                new Point(block.Position.X - widY * dy, block.Position.Y + widY * dx)
            };
        }

        /// <summary>
        /// The result starts with every locked block. Each other block follows unless it lies
        /// within 1 unit of a locked block's position on all three axes or intersects its inset
        /// bounds. Dropped blocks' warehouse items become Available, with their usage fields
        /// cleared.
        /// </summary>
        private static List<BlockModel> MergeLockedAndUnlockedBlocks(
            List<BlockModel> unlockedBlocks,
            List<BlockModel> lockedBlocks,
            ProjectWarehouse warehouse)
        {
            var lockedSet = lockedBlocks.ToHashSet();
            List<(BlockModel Block, Rect3D Bounds)> lockedBlockBounds = lockedBlocks
                .Select(block => (Block: block, Bounds: GetBlockBounds(block)))
                .ToList();
            var filteredUnlocked = new List<BlockModel>(unlockedBlocks.Count);

            foreach (var block in lockedBlocks)
            {
                filteredUnlocked.Add(block);
            }

            var conflictingLockedItemIds = new HashSet<Guid>();

            foreach (var unlocked in unlockedBlocks)
            {
                // Locked blocks reach this list through SplitLockedBlocksAtSeam, so skipping them
                // here keeps them from being added twice.
                if (unlocked.IsLocked || lockedSet.Contains(unlocked))
                {
                    continue; // already added
                }

                bool conflictsWithLocked = false;
                Rect3D unlockedBounds = GetBlockBounds(unlocked);

                foreach (var (locked, bounds) in lockedBlockBounds)
                {
                    bool sameSlot = Math.Abs(locked.Position.X - unlocked.Position.X) < 1.0
                        && Math.Abs(locked.Position.Y - unlocked.Position.Y) < 1.0
                        && Math.Abs(locked.Position.Z - unlocked.Position.Z) < 1.0;
                    if (!sameSlot && !unlockedBounds.IntersectsWith(bounds))
                    {
                        continue;
                    }

                    conflictsWithLocked = true;
                    break;
                }

                if (conflictsWithLocked)
                {
                    // Put this new conflicting block back to warehouse
                    if (unlocked.WarehouseItemId.HasValue)
                    {
                        conflictingLockedItemIds.Add(unlocked.WarehouseItemId.Value);
                    }
                    continue;
                }

                filteredUnlocked.Add(unlocked);
            }

            if (conflictingLockedItemIds.Count > 0)
            {
                foreach (var item in warehouse.GetAllItems().Where(item => conflictingLockedItemIds.Contains(item.Id)))
                {
                    item.Status = WarehouseItemStatus.Available;
                    item.UsedInBlockId = null;
                    item.UsedInCourseIndex = null;
                    item.UsedInLineId = null;
                }
            }

            return filteredUnlocked;
        }

        /// <summary>
        /// Builds the axis-aligned box of the outline, inset by 5 units on every side and clamped
        /// to a non-negative size, so blocks that only touch face to face do not intersect.
        /// Example: an unrotated 600×300 block at the origin spans X 5–595 and Y 5–295. A rotated
        /// block gets its axis-aligned envelope, and a non-positive Height falls back to
        /// CourseHeight.
        /// </summary>
        private static Rect3D GetBlockBounds(BlockModel block)
        {
            double h = block.Height > 0 ? block.Height : ProjectConstants.CourseHeight;
            Point[] corners = GetBlockWorldCorners(block);
            double minX = corners.Min(p => p.X);
            double maxX = corners.Max(p => p.X);
            double minY = corners.Min(p => p.Y);
            double maxY = corners.Max(p => p.Y);

            return new Rect3D(
                minX + 5.0, minY + 5.0, block.Position.Z + 5.0,
                Math.Max(0, maxX - minX - 10.0), Math.Max(0, maxY - minY - 10.0), Math.Max(0, h - 10.0));
        }
    }
}
