/*
 * Generates one parity candidate. GenerateCandidateBlocks builds fresh topology, course-layout and
 * traversal controllers plus transit wall chains, registers locked blocks, then lays courses in
 * order. Each course first resolves junctions across all wall lines and optionally pre-resolves
 * top-row miters. It then walks every contour path in four passes: early corners, lintels,
 * remaining corners, row blocks. A per-course set of handled nodes is shared by all phases, and
 * per-pass sets generate each line or chain once per course. Results are remapped to chain
 * segments, raised to plane elevations and merged with locked blocks.
 */
using System.Windows;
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
        /// Appends blocks to a new list and returns it. The given warehouse is the one this
        /// candidate consumes, and the controllers below are created per call.
        /// </summary>
        private List<BlockModel> GenerateCandidateBlocks(ProjectDocument project, bool reverse, ProjectWarehouse warehouse)
        {
            List<BlockModel> newBlocks = new List<BlockModel>();

            var effectiveLines = CollectUniqueProjectLines(project);
            List<LineModel> activeLines = effectiveLines
                .Where(l => l.IsMasonryWall)
                .ToList();
            List<BlockModel> lockedBlocks = project.CustomBlocks?
                    .Where(b => b.IsLocked)
                    .ToList()
                ?? new List<BlockModel>();

            // With no masonry lines and no locked blocks, an empty list comes back before any
            // controller is built.
            if (activeLines.Count == 0 && lockedBlocks.Count == 0)
            {
                return newBlocks;
            }

            int maxCourses = activeLines.Count > 0 ? activeLines.Max(l => l.CourseCount) : ProjectConstants.DefaultCourseCount;
            if (maxCourses <= 0) maxCourses = ProjectConstants.DefaultCourseCount;

            BuildingTopologyMap topologyMap = new BuildingTopologyMap(project);
            CourseLayoutController layoutController = new CourseLayoutController(project);
            ContourTraversalController traversalController = new ContourTraversalController();
            List<TransitWallChain> transitChains = TransitWallChainService.BuildChains(
                project,
                topologyMap,
                layoutController);
            // Junction resolution and locked-block matching use this chain-aware line list, while
            // the contour passes see chains through RewriteContourPath.
            List<LineModel> transitEffective = TransitWallChainService.BuildEffectiveLineList(
                activeLines,
                transitChains);

            // Locked blocks are added to newBlocks and their spans registered before any course is
            // laid. Later steps find their occupied spans in layoutController, and
            // BlockAtNodeIsLocked finds the blocks in newBlocks.
            if (lockedBlocks.Count > 0)
            {
                SplitLockedBlocksAtSeam(
                    lockedBlocks,
                    transitEffective,
                    project,
                    layoutController,
                    warehouse,
                    newBlocks);
            }

            List<ContourModel> sortedContours = PlaneLayoutCoordinator.SortContoursByPlaneElevation(
                topologyMap.GetSortedContours());
            // Computed once from course-0 paths and reused for every course.
            // ProcessLockedBlocksPhase skips these nodes at RALMEBEX tees, and the miter step
            // never marks them handled.
            HashSet<Guid> crossContourTopRowCornerNodes = ComputeCrossContourTopRowNodes(
                sortedContours,
                traversalController,
                transitChains);
            for (int courseIndex = 0; courseIndex < maxCourses; courseIndex++)
            {
                // Reset each course. topCornerNodes collects nodes whose junction is already
                // resolved and is checked by every later phase. phase1Processed and
                // phase3Processed stop a line shared by several contours, or a transit chain, from
                // being generated twice in the lintel and row passes.
                HashSet<Guid> topCornerNodes = new HashSet<Guid>();
                HashSet<Guid> phase3Processed = new HashSet<Guid>();
                HashSet<Guid> phase1Processed = new HashSet<Guid>();
                TransitWallChainService.ApplyInteriorNodesForCourse(
                    transitChains,
                    courseIndex,
                    topCornerNodes,
                    layoutController);

                // Junctions are resolved across all lines before any contour walk, so the corner
                // passes below skip the nodes this step adds.
                ProcessLockedBlocksPhase(
                    transitEffective,
                    project,
                    courseIndex,
                    topCornerNodes,
                    layoutController,
                    transitChains,
                    topologyMap,
                    crossContourTopRowCornerNodes,
                    reverse,
                    warehouse,
                    newBlocks);

                if (ProjectConstants.MiterTopRowUBlocksWhenNoCornerU)
                {
                    // The union of handled and cross-contour nodes goes to the miter resolver.
                    // Afterwards every node in the set except the cross-contour ones is marked
                    // handled, including any node the resolver added.
                    HashSet<Guid> miterProtectedNodes = new HashSet<Guid>();
                    foreach (Guid id in topCornerNodes)
                    {
                        miterProtectedNodes.Add(id);
                    }

                    foreach (Guid id in crossContourTopRowCornerNodes)
                    {
                        miterProtectedNodes.Add(id);
                    }

                    TopRowUBlockMiterResolver.PreResolveCrossContourTopRowNodes(
                        project,
                        topologyMap,
                        courseIndex,
                        miterProtectedNodes,
                        lockedBlocks,
                        layoutController);

                    foreach (Guid nodeId in miterProtectedNodes)
                    {
                        if (!crossContourTopRowCornerNodes.Contains(nodeId))
                        {
                            topCornerNodes.Add(nodeId);
                        }
                    }
                }

                List<ContourCourseCandidatePath> courseCandidatePaths = new List<ContourCourseCandidatePath>(
                    sortedContours.Count);
                foreach (ContourModel contour in sortedContours)
                {
                    // A contour whose path has no masonry step yields null and is left out of this
                    // course.
                    ContourCourseCandidatePath? item = TryBuildCourseCandidatePath(
                        contour,
                        courseIndex,
                        reverse,
                        transitChains,
                        traversalController);
                    if (item is not null)
                    {
                        courseCandidatePaths.Add(item);
                    }
                }

                // Corner nodes that must be resolved before the lintels are laid.
                foreach (ContourCourseCandidatePath item in courseCandidatePaths)
                {
                    if (item.Path.Count < 2)
                    {
                        continue;
                    }

                    // In this first corner pass, only nodes accepted by ShouldProcessLintelAtNode
                    // are resolved.
                    ProcessPhase2CornerNodes(
                        item.Path,
                        courseIndex,
                        reverse,
                        beforeLintels: true,
                        isTypeAOuter: item.IsTypeAOuter,
                        extensionLineIds: item.ExtensionLineIds,
                        topCornerNodes,
                        topologyMap,
                        layoutController,
                        warehouse,
                        newBlocks,
                        project);
                }

                // Lintels along each wall.
                foreach (ContourCourseCandidatePath item in courseCandidatePaths)
                {
                    foreach (ContourStep step in item.Path)
                    {
                        // Railings, non-masonry lines, lines already done in this pass and lines
                        // whose courses end below this index get no lintels.
                        if (step.Line.IsBalconyRailing ||
                            !step.Line.IsMasonryWall ||
                            phase1Processed.Contains(step.Line.Id) ||
                            courseIndex >= step.Line.CourseCount)
                        {
                            continue;
                        }

                        // Marking before generation makes later contours that share the line, or
                        // another segment of the same chain, skip it.
                        TransitWallChainService.MarkLineAndChainMembersProcessed(
                            step.Line.Id, transitChains, phase1Processed);

                        ProcessContourStepLintels(
                            step,
                            courseIndex,
                            project,
                            layoutController,
                            warehouse,
                            newBlocks);
                    }
                }

                // Remaining corner nodes after the lintels.
                foreach (ContourCourseCandidatePath item in courseCandidatePaths)
                {
                    if (item.Path.Count < 2)
                    {
                        continue;
                    }

                    // The second corner pass takes any junction not yet in topCornerNodes,
                    // including nodes deferred by the top-row pre-resolution.
                    ProcessPhase2CornerNodes(
                        item.Path,
                        courseIndex,
                        reverse,
                        beforeLintels: false,
                        isTypeAOuter: item.IsTypeAOuter,
                        extensionLineIds: item.ExtensionLineIds,
                        topCornerNodes,
                        topologyMap,
                        layoutController,
                        warehouse,
                        newBlocks,
                        project);
                }

                // Row blocks filling each wall.
                foreach (ContourCourseCandidatePath item in courseCandidatePaths)
                {
                    foreach (ContourStep step in item.Path)
                    {
                        LineModel line = step.Line;
                        if (line.IsBalconyRailing || !line.IsMasonryWall)
                        {
                            continue;
                        }

                        if (phase3Processed.Contains(line.Id))
                        {
                            continue;
                        }

                        if (courseIndex >= line.CourseCount)
                        {
                            continue;
                        }

                        TransitWallChainService.MarkLineAndChainMembersProcessed(
                            line.Id, transitChains, phase3Processed);
                        ProcessContourStep(
                            step,
                            courseIndex,
                            reverse,
                            project,
                            layoutController,
                            warehouse,
                            newBlocks);
                    }
                }
            }

            // Blocks generated along a chain are remapped to its segment lines, and the warehouse
            // is passed along with them.
            if (transitChains.Count > 0)
            {
                TransitWallChainService.RemapBlocksAndWarehouseToSegments(
                    transitChains,
                    newBlocks,
                    warehouse);
            }

            // Apply correct altitude elevation coordinates to all blocks on their explicit Plane
            PlaneLayoutCoordinator.ApplyPlaneAndCourseElevations(newBlocks, effectiveLines);

            if (lockedBlocks.Count > 0)
            {
                // Unlocked blocks that clash with a locked block are dropped here, and their
                // warehouse items are released.
                newBlocks = MergeLockedAndUnlockedBlocks(newBlocks, lockedBlocks, warehouse);
            }

            return newBlocks;
        }

        /// <summary>
        /// Collects every node where two consecutive masonry steps of a contour's course-0 path
        /// meet, with the last step wrapping to the first. Example: a closed rectangle of four
        /// masonry walls contributes its four corners. A node between a masonry step and a railing
        /// is left out, and so is a pair of consecutive steps that do not share a node.
        /// </summary>
        private static HashSet<Guid> ComputeCrossContourTopRowNodes(
            List<ContourModel> sortedContours,
            ContourTraversalController traversalController,
            IReadOnlyList<TransitWallChain> transitChains)
        {
            HashSet<Guid> crossNodes = new HashSet<Guid>();
            foreach (ContourModel contour in sortedContours)
            {
                List<ContourStep> path = TransitWallChainService.RewriteContourPath(
                    traversalController.GetPath(contour, 0),
                    transitChains);
                if (path.Count < 2)
                {
                    continue;
                }

                for (int i = 0; i < path.Count; i++)
                {
                    ContourStep prev = path[i];
                    ContourStep curr = path[(i + 1) % path.Count];
                    if (prev.To.Id != curr.From.Id || !prev.Line.IsMasonryWall || !curr.Line.IsMasonryWall)
                    {
                        continue;
                    }

                    crossNodes.Add(prev.To.Id);
                }
            }

            return crossNodes;
        }

        /// <summary>
        /// Decides which corners are resolved before lintels. A railing on either side means no. An
        /// arc, a RALMEBEX course, a top-row miter, or mixed block systems at a two-wall corner means
        /// yes. Otherwise, only skewed straight corners qualify.
        /// </summary>
        private static bool ShouldProcessLintelAtNode(
            ContourStep prevStep, ContourStep nextStep,
            NodeModel node, int courseIndex,
            ProjectDocument project, CourseLayoutController layoutController)
        {
            if (prevStep.Line.IsBalconyRailing || nextStep.Line.IsBalconyRailing)
                return false;
            if (prevStep.Line.IsArc || nextStep.Line.IsArc)
                return true;
            if (PlaneLayoutCoordinator.IsRalmebexCourse(prevStep.Line, courseIndex) ||
                PlaneLayoutCoordinator.IsRalmebexCourse(nextStep.Line, courseIndex))
                return true;
            if ((TopRowUBlockMiterResolver.ShouldMiterTopRowUBlocksForLine(prevStep.Line, courseIndex, project) ||
                 TopRowUBlockMiterResolver.ShouldMiterTopRowUBlocksForLine(nextStep.Line, courseIndex, project)))
                return true;

            if (prevStep.Line.BlockSystem != nextStep.Line.BlockSystem &&
                layoutController.IsTwoWallCornerNode(node, prevStep.Line, nextStep.Line))
            {
                return true;
            }

            Vector a = ArcCornerResolver.GetRayFromNodeIntoWall(prevStep.Line, node);
            Vector b = ArcCornerResolver.GetRayFromNodeIntoWall(nextStep.Line, node);
            // A ray with squared length at most 1e-6 cannot give an angle, so the node is not
            // resolved early.
            if (a.LengthSquared <= 1e-6 || b.LengthSquared <= 1e-6) return false;

            // The clamped dot product is taken as the cosine of the corner angle. Angles between
            // 2° and 178° qualify unless they are within 2° of 90°: 60° qualifies, while 89°, 91°
            // and 179° do not.
            double angle = Math.Acos(Math.Clamp(a.X * b.X + a.Y * b.Y, -1, 1)) * 180 / Math.PI;
            return angle > 2.0 && angle < 178.0 && Math.Abs(angle - 90.0) > 2.0;
        }

        /// <summary>
        /// Resolves junctions among all wall lines for this course before contour traversal,
        /// whether or not any block is locked. It covers classic tee setbacks, RALMEBEX junctions of
        /// three or more lines, and RALMEBEX two-line corners that do not share a closed contour.
        /// </summary>
        private static void ProcessLockedBlocksPhase(
            List<LineModel> activeLines, ProjectDocument project, int courseIndex,
            HashSet<Guid> topCornerNodes, CourseLayoutController layoutController, IReadOnlyList<TransitWallChain>? transitChains, BuildingTopologyMap? topologyMap, HashSet<Guid>? multiLineStepNodes,
            bool reverse,
            ProjectWarehouse resultWarehouse, List<BlockModel> newBlocks)
        {
            // Lines need both node references; invisible, auxiliary and non-masonry lines are
            // ignored. Fewer than two such lines cannot form a junction.
            List<LineModel> wallLines = activeLines
                .Where(l => l != null && l.IsVisible && !l.IsAuxiliary && l.IsMasonryWall && l.StartNode != null && l.EndNode != null)
                .ToList();
            if (wallLines.Count < 2) return;

            // Each line is listed under both of its end node ids, so every node maps to all wall
            // lines ending there.
            Dictionary<Guid, List<LineModel>> nodeToLines = new Dictionary<Guid, List<LineModel>>();
            foreach (LineModel line in wallLines)
            {
                if (!nodeToLines.TryGetValue(line.StartNodeId, out List<LineModel>? startList))
                {
                    nodeToLines[line.StartNodeId] = startList = new List<LineModel>();
                }
                startList.Add(line);

                if (!nodeToLines.TryGetValue(line.EndNodeId, out List<LineModel>? endList))
                {
                    nodeToLines[line.EndNodeId] = endList = new List<LineModel>();
                }
                endList.Add(line);
            }

            foreach (var kvp in nodeToLines)
            {
                Guid nodeId = kvp.Key;
                List<LineModel> connected = kvp.Value;
                // Skips nodes already handled this course, ends of a single line, and nodes where
                // every line has ended below this course.
                if (topCornerNodes.Contains(nodeId) || connected.Count < 2) continue;
                if (connected.All(l => courseIndex >= l.CourseCount)) continue;

                // The node object comes from the first line's matching end; a missing reference
                // skips the node.
                NodeModel? node = connected[0].StartNodeId == nodeId ? connected[0].StartNode : connected[0].EndNode;
                if (node is null) continue;

                bool hasLockedAtNode = BlockAtNodeIsLocked(node, connected[0], courseIndex, newBlocks);
                // A node counts as RALMEBEX when any of its lines uses that system or has a
                // RALMEBEX course at this index.
                bool isMultiAtNode = connected.Any(l => l.BlockSystem == WallBlockSystem.Ralmebex || PlaneLayoutCoordinator.IsRalmebexCourse(l, courseIndex));

                // For non-RALMEBEX nodes, only three-line tees without a locked block get setbacks.
                // Other non-RALMEBEX nodes are not added to topCornerNodes and are left to the contour
                // phases.
                if (!isMultiAtNode)
                {
                    if (!hasLockedAtNode && connected.Count == 3)
                    {
                        ApplyTeeSetbacks(node, connected, courseIndex, project, layoutController);
                    }
                    continue;
                }

                // Any RALMEBEX node joining three or more lines is treated as a tee here.
                bool isReverseTee = connected.Count >= 3;
                if (isReverseTee)
                {
                    // Nodes already handled as cross-contour top-row corners are skipped.
                    if (multiLineStepNodes != null && multiLineStepNodes.Contains(nodeId)) continue;

                    NodeTopologyInfo? teeInfo = null;
                    if (!hasLockedAtNode)
                    {
                        topologyMap?.NodeTopologies.TryGetValue(nodeId, out teeInfo);
                        // With a locked block at the node teeInfo stays null, so the resolver gets
                        // no topology. An entry built here is typed ReverseTee for exactly three
                        // lines and Tee for four or more.
                        if (teeInfo is null)
                        {
                            // Junction nodes missing from the topology map get a synthesised entry.
                            teeInfo = new NodeTopologyInfo
                            {
                                Node = node,
                                Type = connected.Count == 3 ? JunctionType.ReverseTee : JunctionType.Tee,
                                ConnectedLines = connected
                            };
                        }
                    }

                    // The first two lines in grouping order become the incoming and outgoing
                    // steps, each oriented through the node. Any further lines reach the resolver
                    // only through teeInfo, when it is present.
                    LineModel e1 = connected[0];
                    LineModel e2 = connected[1];
                    NodeModel tee1Start = e1.StartNodeId == nodeId ? e1.EndNode : e1.StartNode;
                    NodeModel tee1End = e2.StartNodeId == nodeId ? e2.EndNode : e2.StartNode;
                    ContourStep tee1Incoming = new ContourStep { Line = e1, From = tee1Start, To = node };
                    ContourStep tee1Outgoing = new ContourStep { Line = e2, From = node, To = tee1End };

                    RalmebexCornerResolver.ResolveNodeWithTopology(
                        node, tee1Incoming, tee1Outgoing, teeInfo, courseIndex,
                        reverse, project, layoutController, resultWarehouse, newBlocks);

                    // Marked handled even when a locked block is present, so the contour passes do
                    // not resolve the node again.
                    topCornerNodes.Add(nodeId);
                    continue;
                }

                LineModel line1 = connected[0];
                LineModel line2 = connected[1];
                // A two-line RALMEBEX corner is skipped when its lines sit on different explicit
                // planes, or when some contour closes through both, which leaves it to the contour
                // passes.
                if (line1.PlaneId != Guid.Empty && line2.PlaneId != Guid.Empty && line1.PlaneId != line2.PlaneId) continue;
                if (project.Contours is not null && project.Contours.Any(contour =>
                        contour?.Lines is not null &&
                        contour.Lines.Count >= 2 &&
                        IsClosedTraversalContour(contour, line1.Id, transitChains) &&
                        IsClosedTraversalContour(contour, line2.Id, transitChains)))
                    continue;

                // Course and parity decide which line leads. Without reverse, course 0 keeps line1
                // first and course 1 swaps; reverse flips this. Example: course 2 with reverse
                // gives (2+1)%2 = 1, so line2 leads.
                bool swap = (courseIndex + (reverse ? 1 : 0)) % 2 != 0;
                LineModel firstLine = swap ? line2 : line1;
                LineModel secondLine = swap ? line1 : line2;

                NodeModel firstTarget = firstLine.StartNodeId == nodeId ? firstLine.EndNode : firstLine.StartNode;
                NodeModel secondTarget = secondLine.StartNodeId == nodeId ? secondLine.EndNode : secondLine.StartNode;

                // The leading line becomes the step into the node, and the other becomes the step
                // out of it.
                ContourStep typeAForward = new ContourStep { Line = firstLine, From = firstTarget, To = node };
                ContourStep typeAOutgoing = new ContourStep { Line = secondLine, From = node, To = secondTarget };

                RalmebexCornerResolver.ResolveCornerNode(
                    node, typeAForward, typeAOutgoing, courseIndex, layoutController);
                topCornerNodes.Add(nodeId);
            }
        }
    }
}
