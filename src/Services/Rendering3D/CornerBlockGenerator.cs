/*
 * Builds MegaBlock wall blocks at one junction node for one course and records how far each joint
 * reaches along every line that meets there. ProcessNode sorts the node by junction type. L
 * corners first try angled or arc cuts, which only write cut data to the CourseLayoutController,
 * and otherwise get a left or right corner block. Tees try the arc path before the general tee
 * logic, and straight nodes get a joint-spanning block on odd courses. The placement methods read
 * free spans and node offsets from the controller and take stock from the ProjectWarehouse when it
 * has a match. They then register each block, write node offsets that later placement reads
 * through GetFreeSpans, and return usable offcuts to the warehouse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using DaltaZo.Constants;
using DaltaZo.Models;
using DaltaZo.Services.MasonryGeneration;

namespace DaltaZo.Services.Rendering3D;

/// <summary>
/// Stateless: every member is static and all course state lives in the CourseLayoutController and
/// ProjectWarehouse passed in.
/// </summary>
public class CornerBlockGenerator
{
    /// <summary>
    /// Text fragments concatenated into BlockModel.Note and into warehouse offcut labels;
    /// LengthFormat is the format string passed to double.ToString for lengths written into notes.
    /// </summary>
    private const string WarehouseNotePrefix = "";
    private const string NoteSuffix = "";
    private const string LengthFormat = "";
    private const string TenonCutNotePrefix = "";
    private const string TenonCutNoteSuffix = "";
    private const string NoteSeparator = "";
    private const string InnerCornerLabel = "";
    private const string OuterCornerLabel = "";
    private const string LeftCornerLabel = "";
    private const string RightCornerLabel = "";
    private const string CornerOffcutLabelPrefix = "";
    private const string LabelSeparator = "";
    private const string OffcutSourceTag = "";
    private const string OpeningShiftNote = "";
    private const string OpeningShiftNoteAppend = "";
    private const string OpeningCutoutNote = "";
    private const string OpeningCutoutNoteAppend = "";
    private const string FullBlockNote = "";
    private const string FactoryBlockNotePrefix = "";
    private const string FactoryBlockCutInfix = "";
    private const string CutNoteSuffix = "";
    private const string WarehouseBlockNotePrefix = "";
    private const string WarehouseBlockCutInfix = "";
    private const string StraightOffcutLabel = "";

    /// <summary>
    /// Returns true when the node needs no ordinary corner block: either angled cuts were written
    /// for both lines, or one line has no course at this index. Returns false for missing inputs,
    /// for a right angle between two straight lines, and for a straight corner the resolver leaves
    /// with strategy None. The caller then falls back to PlaceCornerBlock.
    /// </summary>
    private static bool TryResolveAngledCorner(NodeModel node, ContourStep incoming, ContourStep outgoing, int courseIndex, CourseLayoutController layoutController)
    {
        // Without a controller, both lines and both far nodes there is nothing to measure, so the
        // caller falls back to a corner block.
        if (layoutController == null || incoming?.From == null || outgoing?.To == null || incoming.Line == null || outgoing.Line == null)
        {
            return false;
        }

        LineModel lineIncoming = incoming.Line;
        LineModel lineOutgoing = outgoing.Line;
        // Arcs skip the right-angle test because their chord vectors do not give the tangent
        // direction at the node.
        bool hasArc = lineIncoming.IsArc || lineOutgoing.IsArc;
        if (!hasArc)
        {
            // Both vectors point away from the node: back to where the incoming step came from,
            // and on to where the outgoing step goes.
            Vector inVector = new(incoming.From.X - node.X, incoming.From.Y - node.Y);
            Vector outVector = new(outgoing.To.X - node.X, outgoing.To.Y - node.Y);
            if (AngledCornerResolver.IsRightAngle(inVector, outVector))
            {
                return false;
            }
        }

        // When one wall has fewer courses than this index, no corner is built in this course, and
        // returning true stops the caller from placing a corner block anyway.
        bool incomingAtCourse = courseIndex < lineIncoming.CourseCount;
        bool outgoingAtCourse = courseIndex < lineOutgoing.CourseCount;
        if (!incomingAtCourse || !outgoingAtCourse)
        {
            return true;
        }

        // Role choice: a U-belt course on either line wins, then course 0 is the base course, and
        // any other course is solid body.
        bool incomingTopU = IsTopUBeltCourse(lineIncoming, courseIndex);
        bool outgoingTopU = IsTopUBeltCourse(lineOutgoing, courseIndex);
        BlockRole role = incomingTopU || outgoingTopU
            ? BlockRole.UShapeBelt
            : courseIndex == 0 ? BlockRole.BaseCourse : BlockRole.SolidBody;
        // The arc solver receives both regular lengths, while the straight solver receives only
        // the shorter one. For example, 600 and 500 give a minLength of 500.
        double lengthIncoming = ResolveRegularBlockLength(lineIncoming, role);
        double lengthOutgoing = ResolveRegularBlockLength(lineOutgoing, role);
        double minLength = Math.Min(lengthIncoming, lengthOutgoing);
        double offsetIncoming = layoutController.GetWallAlignmentOffset(lineIncoming);
        double offsetOutgoing = layoutController.GetWallAlignmentOffset(lineOutgoing);
        // Both solvers get the same alignment offsets, role and joint mode; only the arc one takes
        // the lines' curvature into account.
        AngledCornerSolution solution = hasArc
            ? ArcCornerResolver.SolveArcCorner(node, lineIncoming, lineOutgoing, offsetIncoming, offsetOutgoing, WallBlockSystem.MegaBlock, role, AngledCornerSettings.MegaBlockJointMode, lengthIncoming, lengthOutgoing, false)
            : AngledCornerResolver.Solve(node, incoming.From, outgoing.To, lineIncoming, lineOutgoing, offsetIncoming, offsetOutgoing, WallBlockSystem.MegaBlock, role, AngledCornerSettings.MegaBlockJointMode, minLength, false);
        // An arc corner is accepted whatever strategy comes back, so arcs never fall back to a
        // rectangular corner block.
        if (!hasArc && solution.Strategy == AngledJointStrategy.None)
        {
            return false;
        }

        // The flag tells the controller which end of each line the cut belongs to: true means the
        // node is the line's start.
        bool incomingIsStart = lineIncoming.StartNodeId == node.Id;
        bool outgoingIsStart = lineOutgoing.StartNodeId == node.Id;
        // The master cut goes to the incoming line and the slave cut to the outgoing one. Both
        // share the strategy, turn angle and reinforcement flag, so the two halves of the joint
        // stay consistent.
        layoutController.SetAngledNodeCut(lineIncoming.Id, courseIndex, incomingIsStart, solution.MasterCut, solution.Strategy, solution.TurnAngleDeg, solution.RequiresCornerReinforcement, incomingTopU, true, true, false, false);
        layoutController.SetAngledNodeCut(lineOutgoing.Id, courseIndex, outgoingIsStart, solution.SlaveCut, solution.Strategy, solution.TurnAngleDeg, solution.RequiresCornerReinforcement, outgoingTopU, true, true, false, false);
        return true;
    }

    /// <summary>
    /// Handles a three-line tee where at least one line is an arc. It returns false when the node
    /// is not such a tee, no branch can be found, or the angled resolver leaves the mains unsolved.
    /// </summary>
    internal static bool TryResolveArcTee(NodeModel node, ContourStep incoming, ContourStep outgoing, List<LineModel> connectedLines, int courseIndex, CourseLayoutController layoutController, ProjectWarehouse? warehouse, List<BlockModel> blocks, HashSet<Guid>? extensionLineIds)
    {
        if (connectedLines.Count != 3 || !connectedLines.Any(l => l.IsArc))
        {
            return false;
        }

        LineModel? mainA = null;
        LineModel? mainB = null;
        LineModel? branch = null;
        // Lines listed as extensions mark the branch explicitly; this is used only when exactly
        // two mains and one extension result.
        if (extensionLineIds != null && extensionLineIds.Count > 0)
        {
            List<LineModel> mainLines = connectedLines.Where(l => !extensionLineIds.Contains(l.Id)).ToList();
            List<LineModel> extensionLines = connectedLines.Where(l => extensionLineIds.Contains(l.Id)).ToList();
            if (mainLines.Count == 2 && extensionLines.Count == 1)
            {
                mainA = mainLines[0];
                mainB = mainLines[1];
                branch = extensionLines[0];
            }
        }

        // Otherwise the first pair of lines whose rays point in nearly opposite directions becomes
        // the mains.
        if (mainA == null || mainB == null || branch == null)
        {
            for (int i = 0; i < connectedLines.Count && mainA == null; i++)
            {
                for (int j = i + 1; j < connectedLines.Count; j++)
                {
                    Vector directionI = ArcCornerResolver.GetRayFromNodeIntoWall(connectedLines[i], node);
                    Vector directionJ = ArcCornerResolver.GetRayFromNodeIntoWall(connectedLines[j], node);
                    // A dot product below -0.94 means the two unit rays are more than about 160
                    // degrees apart. For example, (1,0) and (-0.95,0.31) give -0.95, which
                    // qualifies.
                    if ((directionI.X * directionJ.X) + (directionI.Y * directionJ.Y) < -0.94)
                    {
                        mainA = connectedLines[i];
                        mainB = connectedLines[j];
                        branch = connectedLines.First(l => l.Id != mainA!.Id && l.Id != mainB!.Id);
                        break;
                    }
                }
            }
        }

        // With no opposite pair found, the lines of the current contour steps serve as the mains.
        if (mainA == null)
        {
            mainA = incoming.Line;
        }

        if (mainB == null)
        {
            mainB = outgoing.Line;
        }

        // The branch is whatever connected line is neither main. It stays null only if every
        // remaining line shares an id with a main.
        if (branch == null)
        {
            branch = connectedLines.FirstOrDefault(l => l.Id != mainA!.Id && l.Id != mainB!.Id);
        }

        if (branch == null)
        {
            return false;
        }

        Vector rayA = ArcCornerResolver.GetRayFromNodeIntoWall(mainA, node);
        Vector rayB = ArcCornerResolver.GetRayFromNodeIntoWall(mainB, node);
        // The straight-joint path is used only for two straight, nearly collinear mains; any arc
        // among the mains goes through the angled resolver instead.
        if ((rayA.X * rayB.X) + (rayA.Y * rayB.Y) < -0.94 && !mainA.IsArc && !mainB.IsArc)
        {
            // Odd courses always get a joint-spanning block. Even courses get one only when the
            // short free reaches on both sides can be bridged; otherwise both mains are left open
            // at the node with zero offsets.
            if (courseIndex % 2 != 0 || CanBridgeStraightJoint(node, mainA, mainB, courseIndex, layoutController))
            {
                PlaceStraightJointBlock(node, mainA, mainB, courseIndex, layoutController, warehouse, blocks, 0.0, 0.0);
            }
            else
            {
                layoutController.SetNodeOffset(mainA.Id, courseIndex, mainA.StartNodeId == node.Id, 0.0, false, false);
                layoutController.SetNodeOffset(mainB.Id, courseIndex, mainB.StartNodeId == node.Id, 0.0, false, false);
            }
        }
        else
        {
            // Synthetic steps run mainA into the node and mainB out of it, so
            // TryResolveAngledCorner treats mainA as master and mainB as slave.
            NodeModel? farA = mainA.StartNodeId == node.Id ? mainA.EndNode : mainA.StartNode;
            NodeModel? farB = mainB.StartNodeId == node.Id ? mainB.EndNode : mainB.StartNode;
            ContourStep stepA = new() { Line = mainA, From = farA!, To = node };
            ContourStep stepB = new() { Line = mainB, From = node, To = farB! };
            if (!TryResolveAngledCorner(node, stepA, stepB, courseIndex, layoutController))
            {
                return false;
            }
        }

        // A branch that has no course here is left alone, and the tee still counts as handled.
        if (courseIndex < branch.CourseCount)
        {
            double branchOffset = layoutController.GetWallAlignmentOffset(branch);
            double mainOffset = layoutController.GetWallAlignmentOffset(mainA);
            bool branchIsStart = branch.StartNodeId == node.Id;
            // The branch is cut to butt against mainA's face. If no butt cut is found, nothing is
            // recorded for the branch and the method still returns true.
            if (ArcCornerResolver.TrySolveButtAgainstTransitWall(node, branch, mainA, branchOffset, mainOffset, out AngledWallCut buttCut))
            {
                layoutController.SetAngledNodeCut(branch.Id, courseIndex, branchIsStart, buttCut, AngledJointStrategy.Overlap, buttCut.CutAngleDeg, false, IsTopUBeltCourse(branch, courseIndex), true, true, true, false);
            }
        }

        return true;
    }

    /// <summary>
    /// True only on the line's last course, and only if the catalog keeps UShapeBelt when asked for
    /// it at this thickness. For example, with CourseCount 10 only course 9 qualifies.
    /// </summary>
    private static bool IsTopUBeltCourse(LineModel line, int courseIndex)
    {
        // Any course below the last one is never a belt course.
        if (courseIndex < line.CourseCount - 1)
        {
            return false;
        }

        // ResolveAvailableRole can substitute another role when the catalog has no U-belt for this
        // thickness, and in that case the course is treated as ordinary.
        return BlockCatalogService.Instance.ResolveAvailableRole(WallBlockSystem.MegaBlock, line.Thickness, BlockRole.UShapeBelt, BlockShapeType.Regular, 0.0) == BlockRole.UShapeBelt;
    }

    /// <summary>
    /// Length of a regular block for the line's thickness and role, used as the reference length
    /// for angled corners.
    /// </summary>
    private static double ResolveRegularBlockLength(LineModel line, BlockRole role)
    {
        BlockCatalogService catalog = BlockCatalogService.Instance;
        BlockRole availableRole = catalog.ResolveAvailableRole(WallBlockSystem.MegaBlock, line.Thickness, role, BlockShapeType.Regular, 0.0);
        List<double> lengths = catalog.GetAvailableFactoryLengthsForWall(WallBlockSystem.MegaBlock, line.Thickness, availableRole, 0.0);
        // The first orderable factory length is used, in whatever order the catalog returns the
        // list.
        if (lengths.Count > 0)
        {
            return lengths[0];
        }

        // With no factory lengths listed, the catalog item's length is used, then the project's
        // regular block length.
        return catalog.ResolveCatalogItemForGenerator(WallBlockSystem.MegaBlock, line.Thickness, availableRole, BlockShapeType.Regular, false, 0.0)?.Length ?? ProjectConstants.RegularBlockLength;
    }

    /// <summary>
    /// Returns the blocks placed at this node for this course; the list is empty when only cuts or
    /// offsets were recorded or the junction type has no case here. The layout controller and
    /// warehouse are changed as a side effect.
    /// </summary>
    public static List<BlockModel> ProcessNode(NodeModel node, ContourStep incoming, ContourStep outgoing, NodeTopologyInfo topologyInfo, int courseIndex, CourseLayoutController layoutController, ProjectWarehouse warehouse, bool isInnerCorner = false, HashSet<Guid>? extensionLineIds = null, List<BlockModel>? existingBlocks = null)
    {
        List<BlockModel> blocks = new();
        // Course height comes from the incoming line, with the project default when the line has
        // none set; courseZ is the bottom of the course. For example, 250 × course 3 gives 750.
        double courseHeight = incoming.Line.UnitCourseHeight > 0.0 ? incoming.Line.UnitCourseHeight : ProjectConstants.CourseHeight;
        double courseZ = courseIndex * courseHeight;
        BlockRole desiredRole = TopRowUBlockMiterResolver.ResolveDesiredCourseRole(incoming.Line, courseIndex, layoutController.Project);
        // Unit rays from the node into each wall; the z component of their cross product says
        // which way the contour turns.
        Vector rayIn = ArcCornerResolver.GetRayFromNodeIntoWall(incoming.Line, node);
        Vector rayOut = ArcCornerResolver.GetRayFromNodeIntoWall(outgoing.Line, node);
        double dirInX = rayIn.X;
        double dirInY = rayIn.Y;
        double dirOutX = rayOut.X;
        double dirOutY = rayOut.Y;
        double cross = (dirInX * dirOutY) - (dirInY * dirOutX);
        // Cross sign, first ray and course position are worked out once here and passed to the
        // corner and tee handlers.
        switch (topologyInfo.Type)
        {
            case JunctionType.CornerL:
                // A plain corner block is placed only when angled resolution declines.
                if (!TryResolveAngledCorner(node, incoming, outgoing, courseIndex, layoutController))
                {
                    PlaceCornerBlock(node, incoming, outgoing, dirInX, dirInY, cross, courseIndex, courseZ, desiredRole, layoutController, warehouse, blocks, isInnerCorner);
                }

                break;
            case JunctionType.TeeJunction:
                // The general tee logic runs only when the arc tee path returns false.
                if (!TryResolveArcTee(node, incoming, outgoing, topologyInfo.ConnectedLines, courseIndex, layoutController, warehouse, blocks, extensionLineIds))
                {
                    ProcessTeeJunction(node, incoming, outgoing, topologyInfo.ConnectedLines, dirInX, dirInY, cross, courseIndex, courseZ, desiredRole, layoutController, warehouse, blocks, isInnerCorner, extensionLineIds);
                }

                break;
            case JunctionType.Straight:
                // On even courses a straight node gets nothing here, so the running blocks of the
                // line pass over it.
                if (courseIndex % 2 != 0)
                {
                    PlaceStraightJointBlock(node, incoming.Line, outgoing.Line, courseIndex, layoutController, warehouse, blocks, 0.0, 0.0);
                }

                break;
        }

        return blocks;
    }

    /// <summary>
    /// Places one corner block at the node, aligned with the incoming (master) line. It records how
    /// far the block reaches into both lines and returns any cut-off tenon piece to the warehouse.
    /// The role parameter is replaced by the catalog's available role before use.
    /// </summary>
    private static void PlaceCornerBlock(NodeModel node, ContourStep incoming, ContourStep outgoing, double dirX, double dirY, double cross, int courseIndex, double courseZ, BlockRole role, CourseLayoutController layoutController, ProjectWarehouse? warehouse, List<BlockModel> blocks, bool isInnerCorner)
    {
        LineModel masterLine = incoming.Line;
        LineModel slaveLine = outgoing.Line;
        // The normal is the incoming ray turned 90 degrees counter-clockwise. Corner offsets are
        // measured along it, and it also sets the block's rotation.
        double normalX = -dirY;
        double normalY = dirX;
        // A positive cross product picks the right-handed corner shape, and zero or negative picks
        // the left one.
        bool isRightCorner = cross > 0.0;
        BlockShapeType shape = isRightCorner ? BlockShapeType.CornerRight : BlockShapeType.CornerLeft;
        BlockRole desiredRole = TopRowUBlockMiterResolver.ResolveDesiredCourseRole(masterLine, courseIndex, layoutController.Project);
        BlockCatalogService catalog = BlockCatalogService.Instance;
        role = catalog.ResolveAvailableRole(WallBlockSystem.MegaBlock, masterLine.Thickness, desiredRole, shape, 0.0);
        BlockCatalogItem? catalogItem = catalog.ResolveCatalogItemForGenerator(WallBlockSystem.MegaBlock, masterLine.Thickness, role, shape, false, 0.0);
        // Without a catalog item, walls 400 or thicker use the 400 corner length and thinner walls
        // use the 300 one.
        double cornerLength = catalogItem?.Length ?? (masterLine.Thickness >= 400.0 ? ProjectConstants.CornerBlockLength400 : ProjectConstants.CornerBlockLength300);
        double blockHeight = catalogItem?.Height ?? (masterLine.UnitCourseHeight > 0.0 ? masterLine.UnitCourseHeight : ProjectConstants.CourseHeight);
        double minCutLength = catalogItem?.MinCutLength ?? ProjectConstants.MinCutLength;
        // ResolveCornerOffsets splits the corner length into a back part behind the node and a
        // reach along the master line, and also gives the offset across the wall.
        double thickness = masterLine.Thickness;
        (double crossOffset, double reach, double backOffset) = ResolveCornerOffsets(cornerLength, thickness, masterLine.Alignment, isInnerCorner, isRightCorner);
        double availableReach = reach;
        string? note = null;
        bool isTenonCutOff = false;
        bool hasOpeningCutout = false;
        Guid? warehouseItemId = null;
        // Default edges: the corner side of the block is a flat cut and the opposite end is a
        // groove.
        EdgeTopology leftEdge = catalogItem?.LeftEdge ?? (shape == BlockShapeType.CornerLeft ? EdgeTopology.FlatCut : EdgeTopology.Groove);
        EdgeTopology rightEdge = catalogItem?.RightEdge ?? (shape == BlockShapeType.CornerRight ? EdgeTopology.FlatCut : EdgeTopology.Groove);
        // Wall length is the straight distance from the incoming step's far node to this node, not
        // an arc length.
        double dx = node.X - incoming.From!.X;
        double dy = node.Y - incoming.From.Y;
        double wallLength = Math.Sqrt((dx * dx) + (dy * dy));
        // If the incoming step starts at the line's start node, this node is the line's end.
        bool nodeAtLineEnd = incoming.From.Id == masterLine.StartNodeId;
        bool nodeAtLineStart = !nodeAtLineEnd;
        if (layoutController == null)
        {
            return;
        }

        (double startOffset, double endOffset) = layoutController.GetNodeOffsets(masterLine.Id, courseIndex);
        // Only the far end's offset is passed as reserved, so the span at this node stays free for
        // the corner block.
        double reservedStart = nodeAtLineStart ? 0.0 : startOffset;
        double reservedEnd = nodeAtLineStart ? endOffset : 0.0;
        // Free spans leave out registered blocks and openings in this course's height band, so the
        // corner cannot overrun earlier blocks.
        List<(double, double)> freeSpans = layoutController.GetFreeSpans(masterLine.Id, courseIndex, wallLength, courseZ, blockHeight, reservedStart, reservedEnd);
        double freeReach;
        if (nodeAtLineStart)
        {
            (double, double) startSpan = freeSpans.FirstOrDefault(span => Math.Abs(span.Item1) < 0.1);
            // The span must begin within 0.1 of the line start. FirstOrDefault gives (0,0) when no
            // such span exists, which reads as zero reach.
            freeReach = startSpan.Item1 != 0.0 || startSpan.Item2 != 0.0 ? startSpan.Item2 : 0.0;
        }
        else
        {
            (double, double) endSpan = freeSpans.FirstOrDefault(span => Math.Abs(span.Item2 - wallLength) < 0.1);
            // At the line end the span must finish within 0.1 of wallLength. For example,
            // wallLength 3000 with a span (2400, 3000) gives a freeReach of 600.
            freeReach = endSpan.Item1 != 0.0 || endSpan.Item2 != 0.0 ? wallLength - endSpan.Item1 : 0.0;
        }

        // The corner never reaches past free space, but it can still be widened later by the
        // thickness floor.
        if (freeReach < availableReach)
        {
            availableReach = freeReach;
        }

        bool shortenedForOpening = false;
        // The joint is the point along the line where the corner block ends, measured from the
        // line start.
        double jointPosition = nodeAtLineEnd ? wallLength - availableReach : availableReach;
        if (masterLine.Openings != null)
        {
            // The grid step is at least 5, and the minimum seam overlap is rounded up to whole
            // steps. For example, an overlap of 120 on a 50 grid becomes 150.
            double gridStep = Math.Max(5.0, ProjectConstants.GridStep);
            double minOverlap = Math.Ceiling(ProjectConstants.MinimumSeamOverlap / gridStep) * gridStep;
            foreach (OpeningModel opening in masterLine.Openings)
            {
                double courseBottom = courseZ;
                double courseTop = courseBottom + blockHeight;
                double openingTop = opening.Elevation + opening.Height;
                // Openings that span this whole course's height have no head or sill inside it and
                // are skipped.
                bool openingCoversCourse = opening.Elevation <= courseBottom && openingTop >= courseTop;
                if (openingCoversCourse)
                {
                    continue;
                }

                // Only openings above floor level whose bottom falls inside this course matter;
                // here a joint too close to the opening's side edge would stack over that edge.
                if (opening.Elevation > 0.1 && courseBottom < opening.Elevation - 0.1 && courseTop >= opening.Elevation - 0.1)
                {
                    foreach (double edge in new[] { opening.DistanceFromStart, opening.DistanceFromStart + opening.Width })
                    {
                        // If the joint lies closer than the overlap to either side edge of the
                        // opening, it is moved the full overlap past that edge toward the node and
                        // snapped down to the grid.
                        if (Math.Abs(jointPosition - edge) < minOverlap - 0.1)
                        {
                            double shiftedJoint = nodeAtLineEnd ? edge + minOverlap : edge - minOverlap;
                            // For example, wallLength 3000, reach 900 and joint 2100 against an
                            // edge at 2150 with overlap 150 give a shifted joint of 2300. The
                            // snapped reach is then floor(700/50)*50 = 700.
                            double snappedReach = Math.Floor((nodeAtLineEnd ? wallLength - shiftedJoint : shiftedJoint) / gridStep) * gridStep;
                            if (snappedReach >= Math.Max(thickness, minCutLength) && snappedReach < availableReach)
                            {
                                availableReach = snappedReach;
                                jointPosition = nodeAtLineEnd ? wallLength - availableReach : availableReach;
                                shortenedForOpening = true;
                            }
                        }
                    }
                }
            }
        }

        // The shift is kept only if the block stays at least as long as the thickness and the
        // minimum cut, and only if it shortens the reach.
        double blockLength = Math.Max(thickness, availableReach + backOffset);
        reach = blockLength - backOffset;
        // The block is at least as long as the wall is thick, and reach is recomputed from the
        // final length. For example, availableReach 0 with thickness 300 and backOffset 150 gives
        // a 300 block and a 150 reach.
        WarehouseItem? warehouseItem = warehouse?.TryTakeUserCatalogBlock(blockLength, thickness, blockHeight, WallBlockSystem.MegaBlock, role, shape, false, courseIndex, masterLine.Id, catalogItem?.AllowOnSiteCutting ?? true);
        // A matching user-catalog block from the warehouse is preferred. The factory length then
        // comes from that stock item instead of the catalog corner length.
        double factoryLength = warehouseItem != null ? warehouseItem.Length : cornerLength;
        if (warehouseItem != null)
        {
            warehouseItemId = warehouseItem.Id;
            note = WarehouseNotePrefix + warehouseItem.SourceBlockName + NoteSuffix;
        }

        Guid blockId = Guid.NewGuid();
        // The part of the factory length beyond the needed block is cut off; under 1 unit it
        // counts as no cut.
        double offcutLength = factoryLength - blockLength;
        if (offcutLength >= 1.0)
        {
            string cutNote = TenonCutNotePrefix + offcutLength.ToString(LengthFormat) + TenonCutNoteSuffix;
            note = string.IsNullOrEmpty(note) ? cutNote : note + NoteSeparator + cutNote;
            isTenonCutOff = true;
            // The cut removes the end away from the corner, so that end becomes a flat cut: the
            // right edge on a left corner and the left edge on a right corner.
            if (shape == BlockShapeType.CornerLeft)
            {
                rightEdge = EdgeTopology.FlatCut;
            }
            else
            {
                leftEdge = EdgeTopology.FlatCut;
            }

            // Pieces at least as long as the minimum cut go back to the warehouse as
            // Tenon-to-FlatCut offcuts linked to this block's id. Shorter pieces are only noted.
            if (offcutLength >= minCutLength)
            {
                string cornerKind = isInnerCorner ? InnerCornerLabel : OuterCornerLabel;
                string cornerSide = shape == BlockShapeType.CornerLeft ? LeftCornerLabel : RightCornerLabel;
                if (warehouse != null)
                {
                    string offcutLabel = CornerOffcutLabelPrefix + cornerKind + LabelSeparator + cornerSide + NoteSuffix;
                    warehouse.AddDynamicOffcut(offcutLength, thickness, courseIndex, EdgeTopology.Tenon, EdgeTopology.FlatCut, masterLine.Id, offcutLabel, WallBlockSystem.MegaBlock, blockHeight, warehouseItem?.SourceBlockName ?? string.Empty, OffcutSourceTag, role, OffcutSourceTag, blockId);
                }
            }
        }

        if (shortenedForOpening)
        {
            note = string.IsNullOrEmpty(note) ? OpeningShiftNote : note + OpeningShiftNoteAppend;
        }

        // The span the block covers along the master line, from the line start, is checked against
        // openings that cut into it only partly.
        double spanStart = nodeAtLineEnd ? wallLength - reach : 0.0;
        double spanEnd = nodeAtLineEnd ? wallLength : reach;
        if (layoutController.HasPartialOpeningOverlap(masterLine.Id, spanStart, spanEnd, courseZ, blockHeight))
        {
            hasOpeningCutout = true;
            note = string.IsNullOrEmpty(note) ? OpeningCutoutNote : note + OpeningCutoutNoteAppend;
        }

        // The master line's offset at this node becomes the reach, which later placement on this
        // line reads as taken.
        layoutController.SetNodeOffset(masterLine.Id, courseIndex, masterLine.StartNodeId == node.Id, reach, false, false);
        // For right corners the slave line is covered by the thickness minus the cross offset, and
        // for left corners by the cross offset itself.
        layoutController.SetNodeOffset(slaveLine.Id, courseIndex, slaveLine.StartNodeId == node.Id, isRightCorner ? thickness - crossOffset : crossOffset, false, false);
        // The block is rotated to face along the normal. Its position is the node moved back by
        // crossOffset across the wall and out by reach along it.
        double rotationDeg = Math.Atan2(normalY, normalX) * 180.0 / Math.PI;
        Point3D position = new(node.X - (crossOffset * normalX) + (reach * dirX), node.Y - (crossOffset * normalY) + (reach * dirY), courseZ);
        BlockModel block = new()
        {
            Id = blockId,
            CatalogItemId = warehouseItem?.OriginUiItem?.CatalogItemId ?? catalogItem?.Id,
            CustomMarkPrefix = warehouseItem?.OriginUiItem?.MarkPrefix ?? catalogItem?.MarkPrefix,
            ParentLineId = masterLine.Id,
            CourseIndex = courseIndex,
            Length = blockLength,
            Width = thickness,
            Height = blockHeight,
            FactoryLength = factoryLength,
            Role = role,
            Shape = shape,
            Position = position,
            RotationZ = rotationDeg,
            Note = note,
            IsTenonCutOff = isTenonCutOff,
            HasOpeningCutout = hasOpeningCutout,
            LeftEdge = leftEdge,
            RightEdge = rightEdge,
            WarehouseItemId = warehouseItemId,
            IsOffcut = warehouseItemId.HasValue
        };
        blocks.Add(block);
        layoutController.RegisterBlock(block);
    }

    /// <summary>
    /// Returns the offset across the wall, the reach along the master line, and the back offset
    /// behind the node. The reach is always cornerLength minus backOffset. For example,
    /// cornerLength 600 and thickness 300 give an outer corner reach of 450 for Center, 600 for
    /// Exterior and 300 for any other alignment.
    /// </summary>
    private static (double CrossOffset, double Reach, double BackOffset) ResolveCornerOffsets(double cornerLength, double thickness, BlockAlignment alignment, bool isInnerCorner, bool isRightCorner)
    {
        double backOffset;
        double crossOffset;
        if (isInnerCorner)
        {
            // On inner corners Exterior and the default alignment swap back offsets compared with
            // outer corners, because the wall's faces swap sides.
            backOffset = alignment switch
            {
                BlockAlignment.Center => thickness / 2.0,
                BlockAlignment.Exterior => thickness,
                _ => 0.0
            };
            crossOffset = alignment switch
            {
                BlockAlignment.Center => thickness / 2.0,
                BlockAlignment.Exterior => isRightCorner ? thickness : 0.0,
                _ => isRightCorner ? 0.0 : thickness
            };
        }
        else
        {
            backOffset = alignment switch
            {
                BlockAlignment.Center => thickness / 2.0,
                BlockAlignment.Exterior => 0.0,
                _ => thickness
            };
            crossOffset = alignment switch
            {
                BlockAlignment.Center => thickness / 2.0,
                BlockAlignment.Exterior => isRightCorner ? 0.0 : thickness,
                _ => isRightCorner ? thickness : 0.0
            };
        }

        // Any alignment other than Center or Exterior takes the last branch of each switch.
        return (crossOffset, cornerLength - backOffset, backOffset);
    }

    /// <summary>
    /// Handles a tee without the arc path. It picks two mains and a branch, then treats collinear
    /// mains as a through wall and non-collinear ones as a corner with the branch butting into it.
    /// Counts other than three lines fall back to a corner block.
    /// </summary>
    private static void ProcessTeeJunction(NodeModel node, ContourStep incoming, ContourStep outgoing, List<LineModel> connectedLines, double dirX, double dirY, double cross, int courseIndex, double courseZ, BlockRole role, CourseLayoutController layoutController, ProjectWarehouse? warehouse, List<BlockModel> blocks, bool isInnerCorner, HashSet<Guid>? extensionLineIds)
    {
        // With other than three lines, a corner block is placed only when the turn is not nearly
        // straight (|cross| ≥ 0.1); otherwise nothing is placed.
        if (connectedLines.Count != 3)
        {
            if (Math.Abs(cross) >= 0.1)
            {
                PlaceCornerBlock(node, incoming, outgoing, dirX, dirY, cross, courseIndex, courseZ, role, layoutController, warehouse, blocks, isInnerCorner);
            }

            return;
        }

        NodeTopologyInfo topology = new() { Node = node, Type = JunctionType.TeeJunction, ConnectedLines = connectedLines };
        // When the top-row pre-resolution handles the node, at most a straight joint block is
        // placed and the rest of the tee logic is skipped.
        if (TopRowUBlockMiterResolver.TryPreResolveTopRowNodeBeforeLintels(node, incoming, outgoing, topology, extensionLineIds, courseIndex, layoutController.Project, layoutController, out bool needsStraightJoint, out LineModel? straightA, out LineModel? straightB))
        {
            if (needsStraightJoint && straightA != null && straightB != null)
            {
                // Interlocked tees put the through-block on even courses and other tees on odd
                // ones; a bridgeable short gap also allows it.
                if ((node.IsTeeInterlocked ? courseIndex % 2 == 0 : courseIndex % 2 != 0) || CanBridgeStraightJoint(node, straightA, straightB, courseIndex, layoutController))
                {
                    PlaceStraightJointBlock(node, straightA, straightB, courseIndex, layoutController, warehouse, blocks, 0.0, 0.0);
                    return;
                }

                layoutController.SetNodeOffset(straightA.Id, courseIndex, straightA.StartNodeId == node.Id, 0.0, false, false);
                layoutController.SetNodeOffset(straightB.Id, courseIndex, straightB.StartNodeId == node.Id, 0.0, false, false);
            }

            return;
        }

        // Main selection order: explicit extension ids, then a straight main pair chosen by the
        // top-row resolver, then a turning pair.
        LineModel? mainA = null;
        LineModel? mainB = null;
        LineModel? branch = null;
        if (extensionLineIds != null && extensionLineIds.Count > 0)
        {
            List<LineModel> mainLines = connectedLines.Where(l => !extensionLineIds.Contains(l.Id)).ToList();
            List<LineModel> extensionLines = connectedLines.Where(l => extensionLineIds.Contains(l.Id)).ToList();
            if (mainLines.Count == 2 && extensionLines.Count == 1)
            {
                mainA = mainLines[0];
                mainB = mainLines[1];
                branch = extensionLines[0];
            }
        }

        if (mainA == null || mainB == null || branch == null)
        {
            if (TopRowUBlockMiterResolver.TrySelectStraightMainPairAtTee(node, connectedLines, layoutController.Project, out LineModel? straightMainA, out LineModel? straightMainB, out LineModel? straightBranch))
            {
                mainA = straightMainA;
                mainB = straightMainB;
                branch = straightBranch;
            }
            else
            {
                TopRowUBlockMiterResolver.SelectTurningPairAtTee(node, connectedLines, incoming, outgoing, layoutController.Project, out LineModel? turnA, out LineModel? turnB, out LineModel? turnBranch);
                mainA = turnA;
                mainB = turnB;
                branch = turnBranch;
            }
        }

        // Every chosen line needs both end nodes, since directions are measured from the node to
        // the far end.
        if (mainA?.StartNode == null || mainA.EndNode == null || mainB?.StartNode == null || mainB.EndNode == null || branch?.StartNode == null || branch.EndNode == null)
        {
            return;
        }

        // Unit direction from the node toward mainA's far node, taken along the chord even for
        // arcs; mainB's direction is built the same way below.
        double dirAX = mainA.StartNodeId == node.Id ? mainA.EndNode.X - node.X : mainA.StartNode.X - node.X;
        double dirAY = mainA.StartNodeId == node.Id ? mainA.EndNode.Y - node.Y : mainA.StartNode.Y - node.Y;
        double lengthA = Math.Sqrt((dirAX * dirAX) + (dirAY * dirAY));
        if (lengthA > 0.0)
        {
            dirAX /= lengthA;
            dirAY /= lengthA;
        }

        double dirBX = mainB.StartNodeId == node.Id ? mainB.EndNode.X - node.X : mainB.StartNode.X - node.X;
        double dirBY = mainB.StartNodeId == node.Id ? mainB.EndNode.Y - node.Y : mainB.StartNode.Y - node.Y;
        double lengthB = Math.Sqrt((dirBX * dirBX) + (dirBY * dirBY));
        if (lengthB > 0.0)
        {
            dirBX /= lengthB;
            dirBY /= lengthB;
        }

        // Mains more than about 154 degrees apart (dot below -0.9) form a through wall with the
        // branch butting into it.
        if ((dirAX * dirBX) + (dirAY * dirBY) < -0.9)
        {
            double branchRayX = branch.StartNodeId == node.Id ? branch.EndNode.X - node.X : branch.StartNode.X - node.X;
            double branchRayY = branch.StartNodeId == node.Id ? branch.EndNode.Y - node.Y : branch.StartNode.Y - node.Y;
            double branchRayLength = Math.Sqrt((branchRayX * branchRayX) + (branchRayY * branchRayY));
            if (branchRayLength > 0.0)
            {
                branchRayX /= branchRayLength;
                branchRayY /= branchRayLength;
            }

            // The far and near offsets are where mainA's two faces lie along the branch direction:
            // the branch stops at the far face or runs to the near one.
            double branchFarOffset = ResolveFaceExtentAlongDirection(mainA, branchRayX, branchRayY, true, layoutController);
            double branchNearOffset = ResolveFaceExtentAlongDirection(mainA, branchRayX, branchRayY, false, layoutController);
            // How far the branch's faces extend along each main, floored at zero. It is passed as
            // the minimum clearance each straight-joint leg must keep past the branch.
            double mainAOffset = Math.Max(0.0, ResolveFaceExtentAlongDirection(branch, dirAX, dirAY, true, layoutController));
            double mainBOffset = Math.Max(0.0, ResolveFaceExtentAlongDirection(branch, dirBX, dirBY, true, layoutController));
            // Interlocked tees alternate. Even courses put a through-block on the mains and stop
            // the branch at the main's far face, while odd courses run the branch to the near face
            // and pull the mains back.
            if (node.IsTeeInterlocked)
            {
                if (courseIndex % 2 == 0)
                {
                    PlaceStraightJointBlock(node, mainA, mainB, courseIndex, layoutController, warehouse, blocks, mainAOffset, mainBOffset);
                    layoutController.SetNodeOffset(branch.Id, courseIndex, branch.StartNodeId == node.Id, branchFarOffset, true, false);
                    return;
                }

                layoutController.SetNodeOffset(branch.Id, courseIndex, branch.StartNodeId == node.Id, branchNearOffset, false, false);
                layoutController.SetNodeOffset(mainA.Id, courseIndex, mainA.StartNodeId == node.Id, mainAOffset, true, false);
                layoutController.SetNodeOffset(mainB.Id, courseIndex, mainB.StartNodeId == node.Id, mainBOffset, true, false);
                return;
            }

            // On a non-interlocked tee the mains take a through-block on odd courses or when the
            // gap is bridgeable; otherwise they meet at the node with zero offsets.
            if (courseIndex % 2 != 0 || CanBridgeStraightJoint(node, mainA, mainB, courseIndex, layoutController))
            {
                PlaceStraightJointBlock(node, mainA, mainB, courseIndex, layoutController, warehouse, blocks, mainAOffset, mainBOffset);
            }
            else
            {
                layoutController.SetNodeOffset(mainA.Id, courseIndex, mainA.StartNodeId == node.Id, 0.0, false, false);
                layoutController.SetNodeOffset(mainB.Id, courseIndex, mainB.StartNodeId == node.Id, 0.0, false, false);
            }

            // The branch stops at mainA's far face on every course of a non-interlocked tee.
            layoutController.SetNodeOffset(branch.Id, courseIndex, branch.StartNodeId == node.Id, branchFarOffset, true, false);
            return;
        }

        // The remaining case is a tee whose mains turn, so a corner block joins the mains and the
        // branch butts against it.
        ContourStep cornerIncoming = incoming;
        ContourStep cornerOutgoing = outgoing;
        double cornerDirX = dirX;
        double cornerDirY = dirY;
        double cornerCross = cross;
        // When the contour steps are not the mains, synthetic steps are built whose master
        // alternates with course parity: mainA on even courses and mainB on odd ones. This
        // staggers the corner joint.
        if (incoming.Line.Id != mainA.Id || outgoing.Line.Id != mainB.Id)
        {
            bool oddCourse = courseIndex % 2 != 0;
            LineModel cornerMaster = oddCourse ? mainB : mainA;
            LineModel cornerSlave = oddCourse ? mainA : mainB;
            NodeModel? masterFar = cornerMaster.StartNodeId == node.Id ? cornerMaster.EndNode : cornerMaster.StartNode;
            NodeModel? slaveFar = cornerSlave.StartNodeId == node.Id ? cornerSlave.EndNode : cornerSlave.StartNode;
            cornerIncoming = new() { Line = cornerMaster, From = masterFar!, To = node };
            cornerOutgoing = new() { Line = cornerSlave, From = node, To = slaveFar! };
            Vector masterRay = ArcCornerResolver.GetRayFromNodeIntoWall(cornerMaster, node);
            Vector slaveRay = ArcCornerResolver.GetRayFromNodeIntoWall(cornerSlave, node);
            cornerDirX = masterRay.X;
            cornerDirY = masterRay.Y;
            cornerCross = (masterRay.X * slaveRay.Y) - (masterRay.Y * slaveRay.X);
        }

        PlaceCornerBlock(node, cornerIncoming, cornerOutgoing, cornerDirX, cornerDirY, cornerCross, courseIndex, courseZ, role, layoutController, warehouse, blocks, isInnerCorner);
        double branchDirX = branch.StartNodeId == node.Id ? branch.EndNode.X - node.X : branch.StartNode.X - node.X;
        double branchDirY = branch.StartNodeId == node.Id ? branch.EndNode.Y - node.Y : branch.StartNode.Y - node.Y;
        double branchLength = Math.Sqrt((branchDirX * branchDirX) + (branchDirY * branchDirY));
        if (branchLength > 0.0)
        {
            branchDirX /= branchLength;
            branchDirY /= branchLength;
        }

        // A branch nearly parallel to mainA (|dot| > 0.9) is measured against mainB's faces, and
        // otherwise against mainA's.
        double branchOffset = Math.Abs((dirAX * branchDirX) + (dirAY * branchDirY)) > 0.9
            ? ResolveFaceExtentAlongDirection(mainB, branchDirX, branchDirY, true, layoutController)
            : ResolveFaceExtentAlongDirection(mainA, branchDirX, branchDirY, true, layoutController);
        layoutController.SetNodeOffset(branch.Id, courseIndex, branch.StartNodeId == node.Id, branchOffset, true, false);
    }

    /// <summary>
    /// True when both sides have more than 0.5 of free reach and at least one is cut short by
    /// something other than the far end's reservation. Their sum must also fit in one regular
    /// block. For example, reaches 250 (constrained) and 300 with a 600 block give 550 ≤ 600.5, so
    /// the short gap is bridged.
    /// </summary>
    private static bool CanBridgeStraightJoint(NodeModel node, LineModel lineA, LineModel lineB, int courseIndex, CourseLayoutController layoutController)
    {
        BlockCatalogService catalog = BlockCatalogService.Instance;
        double courseHeight = lineA.UnitCourseHeight > 0.0 ? lineA.UnitCourseHeight : ProjectConstants.CourseHeight;
        double courseZ = courseIndex * courseHeight;
        BlockRole desiredRole = TopRowUBlockMiterResolver.ResolveDesiredCourseRole(lineA, courseIndex, layoutController.Project);
        BlockRole role = catalog.ResolveAvailableRole(WallBlockSystem.MegaBlock, lineA.Thickness, desiredRole, BlockShapeType.Regular, 0.0);
        double regularLength = catalog.ResolveCatalogItemForGenerator(WallBlockSystem.MegaBlock, lineA.Thickness, role, BlockShapeType.Regular, false, 0.0)?.Length ?? ProjectConstants.RegularBlockLength;
        (double reachA, bool constrainedA) = ResolveFreeReachAtNode(node, lineA, courseIndex, courseZ, courseHeight, layoutController);
        (double reachB, bool constrainedB) = ResolveFreeReachAtNode(node, lineB, courseIndex, courseZ, courseHeight, layoutController);
        if (reachA <= 0.5 || reachB <= 0.5)
        {
            return false;
        }

        // If neither side is constrained, the ends are open and a bridge is not needed.
        return (constrainedA || constrainedB) && reachA + reachB <= regularLength + 0.5;
    }

    /// <summary>
    /// Snaps values within 0.45 of a whole number to it. For example, 299.6 becomes 300 and 299.5
    /// stays as it is; NaN also passes through unchanged.
    /// </summary>
    private static double RoundIfNearInteger(double value)
    {
        if (!(Math.Abs(value - Math.Round(value)) <= 0.45))
        {
            return value;
        }

        return Math.Round(value);
    }

    /// <summary>
    /// Free length along the line from this node, and whether it is cut short before the far end's
    /// reservation. A missing span returns zero reach with Constrained true, and a line with no
    /// nodes or near-zero length returns zero and false.
    /// </summary>
    private static (double Reach, bool Constrained) ResolveFreeReachAtNode(NodeModel node, LineModel line, int courseIndex, double courseZ, double courseHeight, CourseLayoutController layoutController)
    {
        if (line.StartNode == null || line.EndNode == null)
        {
            return (0.0, false);
        }

        double dx = line.EndNode.X - line.StartNode.X;
        double dy = line.EndNode.Y - line.StartNode.Y;
        // Line length is the straight distance between end nodes, not WallSpanLength.
        double lineLength = RoundIfNearInteger(Math.Sqrt((dx * dx) + (dy * dy)));
        if (lineLength <= 0.5)
        {
            return (0.0, false);
        }

        bool nodeIsStart = line.StartNodeId == node.Id;
        (double startOffset, double endOffset) = layoutController.GetNodeOffsets(line.Id, courseIndex);
        // Only the far end's offset is reserved, leaving this node's end open for measuring.
        double reservedStart = nodeIsStart ? 0.0 : startOffset;
        double reservedEnd = nodeIsStart ? endOffset : 0.0;
        List<(double, double)> freeSpans = layoutController.GetFreeSpans(line.Id, courseIndex, lineLength, courseZ, courseHeight, reservedStart, reservedEnd);
        if (nodeIsStart)
        {
            (double, double) startSpan = freeSpans.FirstOrDefault(span => Math.Abs(span.Item1) < 0.5);
            if (startSpan.Item1 == 0.0 && startSpan.Item2 == 0.0)
            {
                return (0.0, true);
            }

            double startReach = RoundIfNearInteger(startSpan.Item2);
            double startLimit = RoundIfNearInteger(lineLength - reservedEnd);
            // Constrained means the span stops more than 1 unit before the far reservation. For
            // example, length 3000, endOffset 300 and span (0, 2000) give a limit of 2700 and a
            // constrained reach of 2000.
            bool startConstrained = startReach < startLimit - 1.0;
            return (startReach, startConstrained);
        }

        (double, double) endSpan = freeSpans.FirstOrDefault(span => Math.Abs(span.Item2 - lineLength) < 0.5);
        // No span touching the line end means the end at this node is fully taken.
        if (endSpan.Item1 == 0.0 && endSpan.Item2 == 0.0)
        {
            return (0.0, true);
        }

        // At the line end, reach is measured back from the end to where the touching span starts.
        double endReach = RoundIfNearInteger(lineLength - endSpan.Item1);
        double endLimit = RoundIfNearInteger(lineLength - reservedStart);
        bool endConstrained = endReach < endLimit - 1.0;
        return (endReach, endConstrained);
    }

    /// <summary>
    /// Signed distance of the line's far or near face along a given unit direction, measured from
    /// the line's node-level axis. For example, thickness 300, offset 0 and a direction equal to
    /// the normal give faces at 150 and -150, so far is 150 and near is -150.
    /// </summary>
    private static double ResolveFaceExtentAlongDirection(LineModel line, double dirX, double dirY, bool farSide, CourseLayoutController layoutController)
    {
        if (line.StartNode == null || line.EndNode == null)
        {
            return 0.0;
        }

        double lineDirX = line.EndNode.X - line.StartNode.X;
        double lineDirY = line.EndNode.Y - line.StartNode.Y;
        double lineLength = Math.Sqrt((lineDirX * lineDirX) + (lineDirY * lineDirY));
        if (lineLength > 0.0)
        {
            lineDirX /= lineLength;
            lineDirY /= lineLength;
        }

        // The normal is the right-hand perpendicular of start-to-end, which is the same frame the
        // alignment offset is measured in.
        double normalX = lineDirY;
        double normalY = -lineDirX;
        double alignmentOffset = layoutController.GetWallAlignmentOffset(line);
        double projection = (dirX * normalX) + (dirY * normalY);
        // The faces lie at the alignment offset plus and minus half the thickness. A direction
        // along the line projects to zero, so both results become 0.
        double firstFace = (alignmentOffset + (line.Thickness / 2.0)) * projection;
        double secondFace = (alignmentOffset - (line.Thickness / 2.0)) * projection;
        if (!farSide)
        {
            return Math.Min(firstFace, secondFace);
        }

        return Math.Max(firstFace, secondFace);
    }

    /// <summary>
    /// Places one regular block that crosses the node, with legA on lineA and legB on lineB. It
    /// takes the thickness, course height and catalog item from lineA and records both legs as node
    /// offsets. minClearA and minClearB only affect split scoring, not hard limits.
    /// </summary>
    private static void PlaceStraightJointBlock(NodeModel node, LineModel lineA, LineModel lineB, int courseIndex, CourseLayoutController layoutController, ProjectWarehouse? warehouse, List<BlockModel> blocks, double minClearA = 0.0, double minClearB = 0.0)
    {
        if (lineA.StartNode == null || lineA.EndNode == null || lineB.StartNode == null || lineB.EndNode == null)
        {
            return;
        }

        BlockCatalogService catalog = BlockCatalogService.Instance;
        double courseHeight = lineA.UnitCourseHeight > 0.0 ? lineA.UnitCourseHeight : ProjectConstants.CourseHeight;
        double courseZ = courseIndex * courseHeight;
        BlockRole desiredRole = TopRowUBlockMiterResolver.ResolveDesiredCourseRole(lineA, courseIndex, layoutController.Project);
        BlockRole role = catalog.ResolveAvailableRole(WallBlockSystem.MegaBlock, lineA.Thickness, desiredRole, BlockShapeType.Regular, 0.0);
        BlockCatalogItem? catalogItem = catalog.ResolveCatalogItemForGenerator(WallBlockSystem.MegaBlock, lineA.Thickness, role, BlockShapeType.Regular, false, 0.0);
        double regularLength = catalogItem?.Length ?? ProjectConstants.RegularBlockLength;
        double minCutLength = catalogItem?.MinCutLength ?? ProjectConstants.MinCutLength;
        // The half length is the split used when both sides have room.
        double halfLength = regularLength / 2.0;
        double lineDirX = lineA.EndNode.X - lineA.StartNode.X;
        double lineDirY = lineA.EndNode.Y - lineA.StartNode.Y;
        double lineLength = Math.Sqrt((lineDirX * lineDirX) + (lineDirY * lineDirY));
        if (lineLength > 0.0)
        {
            lineDirX /= lineLength;
            lineDirY /= lineLength;
        }

        // Reaches are free lengths from the node measured with only the far ends reserved.
        double reachA = ResolveFreeReachAtNode(node, lineA, courseIndex, courseZ, courseHeight, layoutController).Reach;
        double reachB = ResolveFreeReachAtNode(node, lineB, courseIndex, courseZ, courseHeight, layoutController).Reach;
        double legA;
        double legB;
        // If both reaches fit in one regular block, the block fills both gaps exactly.
        if (reachA + reachB <= regularLength + 0.5)
        {
            legA = reachA;
            legB = reachB;
        }
        else
        {
            // Otherwise the split starts at half each, and a short side hands its remainder to the
            // other. For example, length 600, reachA 200 and reachB 1000 give legA 200 and legB
            // 400.
            legA = Math.Min(halfLength, reachA);
            legB = Math.Min(halfLength, reachB);
            if (legA < halfLength)
            {
                legB = Math.Min(reachB, regularLength - legA);
            }
            else if (legB < halfLength)
            {
                legA = Math.Min(reachA, regularLength - legB);
            }

            // The length step comes from the catalog, falling back to the grid step but never
            // below 50; the split chooser snaps leftovers to it.
            double lengthStep = catalogItem != null && catalogItem.LengthStep > 0.0 ? catalogItem.LengthStep : Math.Max(50.0, ProjectConstants.GridStep);
            (legA, legB) = ChooseStraightJointSplit(legA, legB, reachA, reachB, regularLength, halfLength, minCutLength, lengthStep, ProjectConstants.MinimumSeamOverlap, minClearA, minClearB);
            // The shortfall is the part of a line's reach the block leaves uncovered after the
            // chosen split.
            double shortfallA = reachA - legA;
            double shortfallB = reachB - legB;
            // A leftover between 0.5 and the minimum cut could not be filled by any block. It is
            // absorbed by extending that leg to its full reach and taking the same amount from the
            // other leg, as long as the other leg stays at least the minimum cut.
            if (shortfallA > 0.5 && shortfallA < minCutLength - 0.5 && legB - shortfallA >= minCutLength - 0.5)
            {
                legA = reachA;
                legB -= shortfallA;
            }
            else if (shortfallB > 0.5 && shortfallB < minCutLength - 0.5 && legA - shortfallB >= minCutLength - 0.5)
            {
                legB = reachB;
                legA -= shortfallB;
            }
        }

        // Legs are snapped to whole numbers before the block length is rounded, so a tiny float
        // error does not add a unit.
        legA = RoundIfNearInteger(legA);
        legB = RoundIfNearInteger(legB);
        double blockLength = Math.Round(legA + legB);
        // A leg that is not positive, or a block shorter than the minimum cut, leaves both lines
        // open at the node with zero offsets and places no block.
        if (legA <= 0.5 || legB <= 0.5 || blockLength < minCutLength)
        {
            layoutController.SetNodeOffset(lineA.Id, courseIndex, lineA.StartNodeId == node.Id, 0.0, false, false);
            layoutController.SetNodeOffset(lineB.Id, courseIndex, lineB.StartNodeId == node.Id, 0.0, false, false);
            return;
        }

        // Unit direction from the node into lineA; the block's far end lies legA along it.
        double towardAX = lineA.StartNodeId == node.Id ? lineA.EndNode.X - node.X : lineA.StartNode.X - node.X;
        double towardAY = lineA.StartNodeId == node.Id ? lineA.EndNode.Y - node.Y : lineA.StartNode.Y - node.Y;
        double towardALength = Math.Sqrt((towardAX * towardAX) + (towardAY * towardAY));
        if (towardALength > 0.0)
        {
            towardAX /= towardALength;
            towardAY /= towardALength;
        }

        // The joint point is the block's end on lineA, and its axis point is moved off the node
        // line by lineA's alignment offset.
        double jointX = node.X + (towardAX * legA);
        double jointY = node.Y + (towardAY * legA);
        double normalX = lineDirY;
        double normalY = -lineDirX;
        double alignmentOffset = layoutController.GetWallAlignmentOffset(lineA);
        Point axisPoint = new(jointX + (normalX * alignmentOffset), jointY + (normalY * alignmentOffset));
        double blockDirX = -towardAX;
        double blockDirY = -towardAY;
        double blockNormalX = blockDirY;
        double blockNormalY = -blockDirX;
        // The block runs from the lineA end back through the node into lineB. Its position is
        // moved half the thickness along the block's right-hand normal, and its rotation follows
        // the block direction.
        Point center = new(axisPoint.X + (blockNormalX * (lineA.Thickness / 2.0)), axisPoint.Y + (blockNormalY * (lineA.Thickness / 2.0)));
        double rotationDeg = Math.Atan2(blockDirY, blockDirX) * 180.0 / Math.PI;
        // Warehouse stock is tried first with the exact block length, using lineA's id and the
        // regular shape.
        WarehouseItem? warehouseItem = warehouse?.TryTakeUserCatalogBlock(blockLength, lineA.Thickness, courseHeight, WallBlockSystem.MegaBlock, role, BlockShapeType.Regular, false, courseIndex, lineA.Id, catalogItem?.AllowOnSiteCutting ?? true);
        Guid blockId = Guid.NewGuid();
        Guid? warehouseItemId = warehouseItem?.Id;
        // Factory length comes from the warehouse item, then the catalog's orderable length, then
        // the block length rounded up to 100 and clamped between the minimum cut and the regular
        // length. For example, 430 gives 500.
        double factoryLength = warehouseItem != null
            ? warehouseItem.Length
            : catalogItem != null
                ? catalogItem.GetOrderableFactoryLength(blockLength)
                : Math.Clamp(Math.Ceiling(blockLength / 100.0) * 100.0, minCutLength, regularLength);
        // Any factory length beyond the block is cut away; 1 unit or more counts as a tenon cut.
        double offcutLength = factoryLength - blockLength;
        bool isTenonCutOff = offcutLength >= 1.0;
        // The note depends on whether the block came from the warehouse and whether it was cut:
        // factory full, factory cut, warehouse uncut or warehouse cut.
        string note;
        if (warehouseItem == null)
        {
            if (!isTenonCutOff)
            {
                note = FullBlockNote;
            }
            else
            {
                note = FactoryBlockNotePrefix + factoryLength.ToString(LengthFormat) + FactoryBlockCutInfix + offcutLength.ToString(LengthFormat) + CutNoteSuffix;
            }
        }
        else if (!isTenonCutOff)
        {
            note = WarehouseBlockNotePrefix + warehouseItem.SourceBlockName + NoteSuffix;
        }
        else
        {
            note = WarehouseBlockNotePrefix + warehouseItem.SourceBlockName + WarehouseBlockCutInfix + offcutLength.ToString(LengthFormat) + CutNoteSuffix;
        }

        // Only cut pieces at least as long as the minimum cut go back to the warehouse.
        if (isTenonCutOff && offcutLength >= minCutLength)
        {
            warehouse?.AddDynamicOffcut(offcutLength, lineA.Thickness, courseIndex, EdgeTopology.Tenon, EdgeTopology.FlatCut, lineA.Id, StraightOffcutLabel, WallBlockSystem.MegaBlock, courseHeight, warehouseItem?.SourceBlockName ?? string.Empty, OffcutSourceTag, role, OffcutSourceTag, blockId);
        }

        // Edges come from the warehouse item, then the catalog item, then Tenon and Groove; a cut
        // block gets flat cuts on both edges.
        EdgeTopology leftEdge = warehouseItem?.LeftEdge ?? catalogItem?.LeftEdge ?? EdgeTopology.Tenon;
        EdgeTopology rightEdge = warehouseItem?.RightEdge ?? catalogItem?.RightEdge ?? EdgeTopology.Groove;
        BlockModel block = new()
        {
            Id = blockId,
            CatalogItemId = warehouseItem?.OriginUiItem?.CatalogItemId ?? catalogItem?.Id,
            CustomMarkPrefix = warehouseItem?.OriginUiItem?.MarkPrefix ?? catalogItem?.MarkPrefix,
            ParentLineId = lineA.Id,
            CourseIndex = courseIndex,
            Length = blockLength,
            Width = lineA.Thickness,
            Height = courseHeight,
            FactoryLength = factoryLength,
            Role = role,
            Shape = BlockShapeType.Regular,
            Position = new Point3D(center.X, center.Y, courseZ),
            RotationZ = rotationDeg,
            Note = note,
            IsTenonCutOff = isTenonCutOff,
            LeftEdge = isTenonCutOff ? EdgeTopology.FlatCut : leftEdge,
            RightEdge = isTenonCutOff ? EdgeTopology.FlatCut : rightEdge,
            WarehouseItemId = warehouseItemId,
            IsOffcut = warehouseItemId.HasValue
        };
        blocks.Add(block);
        layoutController.RegisterBlock(block);

        // LineB's length here is WallSpanLength, unlike the endpoint distance used for lineA's
        // reach.
        bool lineBIsStart = lineB.StartNodeId == node.Id;
        double lineBLength = RoundIfNearInteger(lineB.WallSpanLength);
        layoutController.SetNodeOffset(lineA.Id, courseIndex, lineA.StartNodeId == node.Id, legA, false, false);
        layoutController.SetNodeOffset(lineB.Id, courseIndex, lineBIsStart, legB, false, false);
        // LineB's leg is also registered as an occupied span at its node end, from 0 to legB or
        // from length minus legB to the end, so free-span queries on lineB see it.
        layoutController.RegisterOccupiedSpan(lineB.Id, courseIndex, lineBIsStart ? 0.0 : Math.Max(0.0, lineBLength - legB), lineBIsStart ? legB : lineBLength);
    }

    /// <summary>
    /// Chooses how to split a straight joint block between the two lines. It builds candidates for
    /// several block totals and scores each one, and the lowest score wins. Candidates are rejected
    /// if they leave an unfillable leftover, and penalised for legs under the clearance, short or
    /// off-grid leftovers, a total below the regular length, or legA far from half.
    /// </summary>
    private static (double LegA, double LegB) ChooseStraightJointSplit(double legA, double legB, double reachA, double reachB, double regularLength, double halfLength, double minCutLength, double lengthStep, double seamOverlap, double minClearA, double minClearB)
    {
        // A step of 1 or less gives no grid to snap to, so the incoming split is kept.
        if (lengthStep <= 1.0)
        {
            return (legA, legB);
        }

        // Totals are the current total and reductions by whole steps up to the seam overlap, kept
        // while at least two minimum cuts long. For example, 600 with step 50, overlap 150 and
        // minimum cut 200 gives 600, 550, 500 and 450.
        double total = RoundIfNearInteger(legA + legB);
        List<double> totals = new() { total };
        for (double shift = lengthStep; shift <= seamOverlap + 0.5; shift += lengthStep)
        {
            if (total - shift >= 2.0 * minCutLength)
            {
                totals.Add(total - shift);
            }
        }

        // The unchanged split is the first candidate, so it wins ties because the comparison below
        // is strictly less-than.
        List<(double, double)> candidates = new() { (legA, legB) };
        foreach (double candidateTotal in totals)
        {
            // The seam is how much of each reach remains beyond half the candidate total. It is
            // used to put the joint's leftover at a step boundary.
            double seamA = Math.Max(0.0, reachA - Math.Min(reachA, candidateTotal * 0.5));
            double seamB = Math.Max(0.0, reachB - Math.Min(reachB, candidateTotal * 0.5));
            // Each total gives legs on A that leave no remainder, exactly the seam overlap, or the
            // seam rounded, floored or ceiled to the step; B takes the rest. The same set is then
            // built with B leading.
            double[] remaindersA = { 0.0, seamOverlap, Math.Round(seamA / lengthStep) * lengthStep, Math.Floor(seamA / lengthStep) * lengthStep, Math.Ceiling(seamA / lengthStep) * lengthStep };
            foreach (double remainderA in remaindersA)
            {
                double candidateA = reachA - remainderA;
                candidates.Add((candidateA, candidateTotal - candidateA));
            }

            double[] remaindersB = { 0.0, seamOverlap, Math.Round(seamB / lengthStep) * lengthStep, Math.Floor(seamB / lengthStep) * lengthStep, Math.Ceiling(seamB / lengthStep) * lengthStep };
            foreach (double remainderB in remaindersB)
            {
                double candidateB = reachB - remainderB;
                candidates.Add((candidateTotal - candidateB, candidateB));
            }
        }

        // Each leg should reach past the branch clearance by the seam overlap, and never be under
        // the minimum cut.
        double minLegA = Math.Max(minCutLength, minClearA + seamOverlap);
        double minLegB = Math.Max(minCutLength, minClearB + seamOverlap);
        double bestScore = double.MaxValue;
        (double, double) best = (legA, legB);
        // If every candidate is rejected, the original legs come back unrounded.
        foreach ((double rawA, double rawB) in candidates)
        {
            // Legs must be positive and fit their reach, with 0.1 tolerance.
            if (rawA < 0.5 || rawB < 0.5 || rawA > reachA + 0.1 || rawB > reachB + 0.1)
            {
                continue;
            }

            double candidateLegA = RoundIfNearInteger(Math.Min(rawA, reachA));
            double candidateLegB = RoundIfNearInteger(Math.Min(rawB, reachB));
            double leftoverA = RoundIfNearInteger(reachA - candidateLegA);
            double leftoverB = RoundIfNearInteger(reachB - candidateLegB);
            // Leftovers between 0.5 and the minimum cut cannot be filled by any later block, so
            // such candidates are discarded outright.
            if (leftoverA > 0.5 && leftoverA < minCutLength - 0.5)
            {
                continue;
            }

            if (leftoverB > 0.5 && leftoverB < minCutLength - 0.5)
            {
                continue;
            }

            // Weights put short legs first (50000 plus 100 per unit), then off-grid leftovers
            // (5000), then leftovers shorter than the seam overlap (2500 plus 5 per unit), then
            // totals under the regular length (200 plus 0.5 per unit), and last the distance of
            // legA from half (0.1 per unit).
            double score = 0.0;
            if (candidateLegA < minLegA - 0.5)
            {
                score += 50000.0 + ((minLegA - candidateLegA) * 100.0);
            }

            if (candidateLegB < minLegB - 0.5)
            {
                score += 50000.0 + ((minLegB - candidateLegB) * 100.0);
            }

            if (leftoverA > 0.5 && leftoverA < seamOverlap - 0.5)
            {
                score += 2500.0 + ((seamOverlap - leftoverA) * 5.0);
            }

            if (leftoverB > 0.5 && leftoverB < seamOverlap - 0.5)
            {
                score += 2500.0 + ((seamOverlap - leftoverB) * 5.0);
            }

            if (leftoverA > 0.5 && Math.Abs(leftoverA - (Math.Round(leftoverA / lengthStep) * lengthStep)) > 0.5)
            {
                score += 5000.0;
            }

            if (leftoverB > 0.5 && Math.Abs(leftoverB - (Math.Round(leftoverB / lengthStep) * lengthStep)) > 0.5)
            {
                score += 5000.0;
            }

            // Shortfall is how much the block falls short of a full regular length, which favours
            // uncut blocks.
            double shortfall = Math.Max(0.0, regularLength - (candidateLegA + candidateLegB));
            if (shortfall > 0.5)
            {
                score += 200.0 + (shortfall * 0.5);
            }

            // For example, reaches of 1000 each with a 600 block, step 50 and overlap 150 give a
            // split of 300/300 with leftovers of 700 and a score of 0.
            score += Math.Abs(candidateLegA - halfLength) * 0.1;
            if (score < bestScore)
            {
                bestScore = score;
                best = (candidateLegA, candidateLegB);
            }
        }

        return best;
    }
}
