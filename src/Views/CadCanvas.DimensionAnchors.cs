/*
 * Keeps linear dimensions tied to model elements on the 2D canvas. Each dimension end refers to a
 * node, an opening on a wall line, or a phantom corner or face taken from a wall polygon, and its
 * coordinates are recomputed from that reference. EnsureDimensionElementIds repairs missing or
 * unresolvable references by choosing the nearest opening end or node, and GetDimensionAnchorPoint
 * turns a reference into a point. RefreshDimensionPositions runs both over every dimension, while
 * ApplyDimensionValue saves undo state, re-anchors and hands a typed length change to a
 * chain-resize routine before refreshing. The two-click tool keeps its state in the _twoClick
 * fields, which UpdateDimensionPreview, ResetDimensionState and TryGetWallDimensionCorners share,
 * and _isApplyingDimValue is shared by the apply and refresh paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DaltaZo.Constants;
using DaltaZo.Core.Models;
using DaltaZo.Helpers;
using DaltaZo.Models;
using DaltaZo.Services.Cad2D;
using DaltaZo.ViewModels;

namespace DaltaZo.Views {
    public partial class CadCanvas : Canvas {
        /// <summary>
        /// Returns the lines of the plane drawn beneath the active plane. That plane is the one
        /// named by ParentPlaneId when the id matches a plane; otherwise it is the plane with the
        /// highest BottomLevelMm strictly below the active one. The result is an empty list when
        /// the project is null, has one plane or none, has the underlay switched off, or has no
        /// such plane.
        /// </summary>
        public static List<LineModel> GetUnderlayLines(ProjectDocument project) {
            List<LineModel> list = new List<LineModel>();
            // A project with a single plane has nothing to draw underneath, so the check is <= 1
            // rather than == 0.
            if (project == null || project.Planes.Count <= 1) {
                return list;
            }
            PlaneModel activePlane = project.GetActivePlane();
            if (!activePlane.ShowUnderlayIn2D) {
                return list;
            }
            // If the stored parent id matches no plane, this yields null and the level-based
            // search below runs instead.
            PlaneModel planeModel = activePlane.ParentPlaneId.HasValue ? project.Planes.FirstOrDefault((PlaneModel p) => p.Id == activePlane.ParentPlaneId.Value) : null;
            if (planeModel == null) {
                // Example: the active plane's bottom is at 3000 and other planes sit at 0 and
                // 2800; planes below 3000 are ordered descending, so the plane at 2800 is chosen.
                planeModel = project.Planes.Where((PlaneModel p) => p.BottomLevelMm < activePlane.BottomLevelMm).OrderByDescending((PlaneModel p) => p.BottomLevelMm).FirstOrDefault() ?? project.Planes.FirstOrDefault((PlaneModel p) => p.BottomLevelMm < activePlane.BottomLevelMm);
            }
            if (planeModel == null) {
                return list;
            }
            // The list includes contour lines as well, because it is built from
            // GetAllProjectLines.
            return GetAllProjectLines(project).Where((LineModel l) => IsPlaneMatch(l.PlaneId, planeModel.Id, project)).ToList();
        }
        /// <summary>
        /// Nodes, lines and dimensions are compared by PlaneId. An opening is treated as on the
        /// active plane when some active-plane line holds it in Openings. A null element or project
        /// gives false, and any other object type gives true.
        /// </summary>
        private static bool IsOnActivePlane(object element, ProjectDocument project) {
            if (element == null || project == null) {
                return false;
            }
            Guid activePlaneId = GetActivePlaneId(project);
            if (element is NodeModel nodeModel) {
                return IsPlaneMatch(nodeModel.PlaneId, activePlaneId, project);
            }
            if (element is LineModel lineModel) {
                return IsPlaneMatch(lineModel.PlaneId, activePlaneId, project);
            }
            if (element is DimensionModel dimensionModel) {
                return IsPlaneMatch(dimensionModel.PlaneId, activePlaneId, project);
            }
            if (element is OpeningModel openingModel) {
                return GetActivePlaneLines(project).Any((LineModel l) => l.Openings != null && l.Openings.Contains(openingModel));
            }
            return true;
        }
        /// <summary>
        /// Gathers project.Lines first and then every contour's lines. The HashSet keeps the first
        /// line seen for each id, so a line listed in both places appears once, as the instance
        /// from project.Lines. A null project or null collections give an empty or shorter list
        /// rather than an error.
        /// </summary>
        private static List<LineModel> GetAllProjectLines(ProjectDocument project) {
            List<LineModel> list = new List<LineModel>();
            if (project == null) {
                return list;
            }
            HashSet<Guid> seenIds = new HashSet<Guid>();
            if (project.Lines != null) {
                foreach (LineModel line in project.Lines) {
                    if (seenIds.Add(line.Id)) {
                        list.Add(line);
                    }
                }
            }
            if (project.Contours != null) {
                foreach (ContourModel contour in project.Contours) {
                    if (contour.Lines != null) {
                        foreach (LineModel line2 in contour.Lines) {
                            if (seenIds.Add(line2.Id)) {
                                list.Add(line2);
                            }
                        }
                    }
                }
            }
            return list;
        }
        /// <summary>
        /// An end is re-picked only when its id is missing or no longer resolves to a point, for
        /// example after its node was deleted. The search starts from the dimension's stored
        /// coordinates, on the dimension's own plane, or on the active plane when PlaneId is
        /// Guid.Empty. Callers pass wallPolygons so that one map serves every lookup.
        /// </summary>
        private void EnsureDimensionElementIds(DimensionModel dimension, ProjectDocument project, Dictionary<Guid, Wall2DPolygonInfo> wallPolygons = null) {
            if (project == null) {
                return;
            }
            if (wallPolygons == null) {
                wallPolygons = BuildProjectWallPolygons(project);
            }
            Guid planeId = ((dimension.PlaneId != Guid.Empty) ? dimension.PlaneId : GetActivePlaneId(project));
            if (!dimension.StartElementId.HasValue || !GetDimensionAnchorPoint(dimension.StartElementId.Value, project, isStart: true, dimension, wallPolygons).HasValue) {
                dimension.StartElementId = FindNearestAnchorElementId(new Point(dimension.StartX, dimension.StartY), project, null, planeId);
            }
            if (!dimension.EndElementId.HasValue || !GetDimensionAnchorPoint(dimension.EndElementId.Value, project, isStart: false, dimension, wallPolygons).HasValue) {
                // The start is resolved first, and its possibly new id is excluded here so that
                // both ends cannot attach to the same node or opening.
                dimension.EndElementId = FindNearestAnchorElementId(new Point(dimension.EndX, dimension.EndY), project, dimension.StartElementId, planeId);
            }
        }
        /// <summary>
        /// Candidates are both ends of every opening on target-plane lines, followed by every node
        /// on that plane. A candidate replaces the best one only when it is strictly closer, so at
        /// equal distance an opening end wins over a node. The result is null when nothing lies
        /// within 500. Example: for point (0,0), a node at (300,0) and an opening end at (450,0),
        /// the node id is returned.
        /// </summary>
        private Guid? FindNearestAnchorElementId(Point point, ProjectDocument project, Guid? excludedId = null, Guid? planeId = null) {
            double maxDistance = 500.0;
            Guid? result = null;
            double bestDistance = maxDistance;
            Guid targetPlaneId = ((planeId.HasValue && planeId.Value != Guid.Empty) ? planeId.Value : GetActivePlaneId(project));
            foreach (LineModel item in GetAllProjectLines(project)) {
                // Lines without both node references, or with a null Openings list, cannot place
                // any opening and are skipped.
                if (!IsPlaneMatch(item.PlaneId, targetPlaneId, project) || item.StartNode == null || item.EndNode == null || item.Openings == null) {
                    continue;
                }
                // On an arc, openings are placed by arc length through the metrics. On a straight
                // line they are placed along the unit direction computed below.
                bool isArc = item.TryGetArcMetrics(out var metrics);
                double directionX = 0.0;
                double directionY = 0.0;
                if (!isArc) {
                    double dx = item.EndNode.X - item.StartNode.X;
                    double dy = item.EndNode.Y - item.StartNode.Y;
                    double length = Math.Sqrt(dx * dx + dy * dy);
                    // Straight lines shorter than 0.1 are skipped so the division below never uses
                    // a near-zero length.
                    if (length < 0.1) {
                        continue;
                    }
                    directionX = dx / length;
                    directionY = dy / length;
                }
                foreach (OpeningModel opening in item.Openings) {
                    if (excludedId.HasValue && opening.Id == excludedId.Value) {
                        continue;
                    }
                    // An opening spans DistanceFromStart to DistanceFromStart + Width along the
                    // line. Example: for a line from (0,0) to (1000,0) and an opening at 200 with
                    // width 600, the ends are (200,0) and (800,0).
                    Point openingStart = (isArc ? metrics.GetPointAtDistance(opening.DistanceFromStart, 0.0) : new Point(item.StartNode.X + directionX * opening.DistanceFromStart, item.StartNode.Y + directionY * opening.DistanceFromStart));
                    Point openingEnd = (isArc ? metrics.GetPointAtDistance(opening.DistanceFromStart + opening.Width, 0.0) : new Point(item.StartNode.X + directionX * (opening.DistanceFromStart + opening.Width), item.StartNode.Y + directionY * (opening.DistanceFromStart + opening.Width)));
                    double distanceToStart = Math.Sqrt(Math.Pow(point.X - openingStart.X, 2.0) + Math.Pow(point.Y - openingStart.Y, 2.0));
                    double distanceToEnd = Math.Sqrt(Math.Pow(point.X - openingEnd.X, 2.0) + Math.Pow(point.Y - openingEnd.Y, 2.0));
                    double distance = Math.Min(distanceToStart, distanceToEnd);
                    if (distance < bestDistance) {
                        bestDistance = distance;
                        result = opening.Id;
                    }
                }
            }
            // Nodes are checked against excludedId too, so the end search can skip the node
            // already used by the start.
            if (project.Nodes != null) {
                foreach (NodeModel node in project.Nodes) {
                    if (!IsPlaneMatch(node.PlaneId, targetPlaneId, project) || (excludedId.HasValue && node.Id == excludedId.Value)) {
                        continue;
                    }
                    double nodeDistance = Math.Sqrt(Math.Pow(point.X - node.X, 2.0) + Math.Pow(point.Y - node.Y, 2.0));
                    if (nodeDistance < bestDistance) {
                        bestDistance = nodeDistance;
                        result = node.Id;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Moves every dimension end anchored to elementId by shift along the line. Nothing happens
        /// when there are no dimensions, when |shift| is below 0.001, or when the line lacks a
        /// node. On an arc, each end is projected onto the arc within 600 and moved by arc length,
        /// clamped to [0, ArcLength], keeping its perpendicular offset. An end that does not
        /// project within 600 stays where it is.
        /// </summary>
        private void ShiftDimensionsAlongLine(Guid elementId, LineModel line, double shift, ProjectDocument project) {
            if (project?.Dimensions == null || Math.Abs(shift) < 0.001 || line.StartNode == null || line.EndNode == null) {
                return;
            }
            if (line.TryGetArcMetrics(out var metrics)) {
                foreach (DimensionModel dimension in project.Dimensions) {
                    if (dimension.StartElementId == elementId && ArcGeometryHelper.TryProjectOntoArc(in metrics, new Point(dimension.StartX, dimension.StartY), 600.0, out var distanceAlong, out var offset, out var _)) {
                        Point pointAtDistance = metrics.GetPointAtDistance(Math.Clamp(distanceAlong + shift, 0.0, metrics.ArcLength), offset);
                        dimension.StartX = pointAtDistance.X;
                        dimension.StartY = pointAtDistance.Y;
                    }
                    if (dimension.EndElementId == elementId && ArcGeometryHelper.TryProjectOntoArc(in metrics, new Point(dimension.EndX, dimension.EndY), 600.0, out var distanceAlong2, out var offset2, out var _)) {
                        Point pointAtDistance2 = metrics.GetPointAtDistance(Math.Clamp(distanceAlong2 + shift, 0.0, metrics.ArcLength), offset2);
                        dimension.EndX = pointAtDistance2.X;
                        dimension.EndY = pointAtDistance2.Y;
                    }
                }
                return;
            }
            // On a straight line the shift is added as a vector with no clamping. Example: for a
            // line from (0,0) to (0,2000) and shift 150, each matching end moves by (0,150). A
            // line shorter than 0.1 leaves every dimension untouched.
            double dx = line.EndNode.X - line.StartNode.X;
            double dy = line.EndNode.Y - line.StartNode.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            if (!(length < 0.1)) {
                double shiftX = dx / length * shift;
                double shiftY = dy / length * shift;
                foreach (DimensionModel dimension2 in project.Dimensions) {
                    if (dimension2.StartElementId == elementId) {
                        dimension2.StartX += shiftX;
                        dimension2.StartY += shiftY;
                    }
                    if (dimension2.EndElementId == elementId) {
                        dimension2.EndX += shiftX;
                        dimension2.EndY += shiftY;
                    }
                }
            }
        }
        /// <summary>
        /// Applies a typed length to a dimension. Values below ProjectConstants.GridStep are
        /// ignored. Both ends must resolve to element ids before anything changes. The anchor
        /// points are re-read before measuring, so the delta is taken from the current geometry.
        /// Example: current length 2400 and target 2500 give delta 100, applied along the unit
        /// vector from start to end.
        /// </summary>
        private void ApplyDimensionValue(DimensionModel dimension, MainViewModel viewModel) {
            // While _isApplyingDimValue is set, a typed value is not applied. The flag is raised below, so changes
            // made during this update, including the refresh, do not apply another value.
            if (_isApplyingDimValue) {
                return;
            }
            if (viewModel.CurrentProject == null || dimension.Value < ProjectConstants.GridStep) {
                return;
            }
            ProjectDocument currentProject = viewModel.CurrentProject;
            Dictionary<Guid, Wall2DPolygonInfo> wallPolygons = BuildProjectWallPolygons(currentProject);
            EnsureDimensionElementIds(dimension, currentProject, wallPolygons);
            // This return comes before SaveStateForUndo, so no undo entry is recorded when an end
            // has no element.
            if (!dimension.StartElementId.HasValue || !dimension.EndElementId.HasValue) {
                return;
            }
            _isApplyingDimValue = true;
            try {
                // The snapshot is taken before Value is overwritten, so undo also restores the
                // typed value.
                viewModel.SaveStateForUndo();
                // The stored value is replaced by GetSnappedInput's result, so the target and the shown value
                // agree.
                double targetValue = GetSnappedInput(dimension.Value);
                dimension.Value = targetValue;
                Point? startPoint = GetDimensionAnchorPoint(dimension.StartElementId.Value, currentProject, isStart: true, dimension, wallPolygons);
                Point? endPoint = GetDimensionAnchorPoint(dimension.EndElementId.Value, currentProject, isStart: false, dimension, wallPolygons);
                if (startPoint.HasValue) {
                    dimension.StartX = startPoint.Value.X;
                    dimension.StartY = startPoint.Value.Y;
                }
                if (endPoint.HasValue) {
                    dimension.EndX = endPoint.Value.X;
                    dimension.EndY = endPoint.Value.Y;
                }
                double dx = dimension.EndX - dimension.StartX;
                double dy = dimension.EndY - dimension.StartY;
                double currentLength = Math.Sqrt(dx * dx + dy * dy);
                // A zero-length dimension has no direction. This return skips the resize, refresh
                // and rebuild, while the finally block still clears the flag.
                if (currentLength <= 0.1) {
                    return;
                }
                double delta = targetValue - currentLength;
                // A difference within 0.1 counts as already met.
                if (Math.Abs(delta) <= 0.1) {
                    return;
                }
                double directionX = dx / currentLength;
                double directionY = dy / currentLength;
                List<LineModel> list = GetAllProjectLines(currentProject);
                // Finds the line whose Openings contain the start id. The First call on the next
                // line cannot miss, because sLine was chosen for containing that opening.
                LineModel sLine = list.FirstOrDefault((LineModel l) => l.Openings != null && l.Openings.Any((OpeningModel o) => o.Id == dimension.StartElementId));
                OpeningModel openingModel = sLine?.Openings.First((OpeningModel o) => o.Id == dimension.StartElementId);
                LineModel eLine = list.FirstOrDefault((LineModel l) => l.Openings != null && l.Openings.Any((OpeningModel o) => o.Id == dimension.EndElementId));
                OpeningModel openingModel2 = eLine?.Openings.First((OpeningModel o) => o.Id == dimension.EndElementId);
                // If either end is an opening, ResizeChainBasedOnEditedDim is used. Otherwise
                // ResizeDimensionChain, which takes the line list, is used.
                if (openingModel != null || openingModel2 != null) {
                    ResizeChainBasedOnEditedDim(dimension, currentProject, openingModel, sLine, openingModel2, eLine, directionX, directionY, delta);
                } else {
                    ResizeDimensionChain(dimension, currentProject, list, directionX, directionY, delta);
                }
                // The refresh runs after the resize so that every dimension end and unlocked value
                // follows the moved geometry.
                RefreshDimensionPositions(currentProject);
                // The layout is rebuilt only when IsAutoRebuild is on.
                if (viewModel.IsAutoRebuild) {
                    viewModel.RebuildLayout();
                }
            } finally {
                _isApplyingDimValue = false;
            }
        }
        /// <summary>
        /// For each dimension, the element ids are repaired, the ends are moved to their anchor
        /// points, the phantom wall-face ends are re-projected, and unlocked values are recomputed.
        /// One wall-polygon map is built and reused for every dimension.
        /// </summary>
        private void RefreshDimensionPositions(ProjectDocument project) {
            if (project?.Dimensions == null || project.Dimensions.Count == 0) {
                return;
            }
            // The earlier value of _isApplyingDimValue is restored rather than cleared, so a refresh run inside
            // ApplyDimensionValue leaves that method's flag set.
            bool wasUpdating = _isApplyingDimValue;
            _isApplyingDimValue = true;
            try {
                Dictionary<Guid, Wall2DPolygonInfo> wallPolygons = BuildProjectWallPolygons(project);
                foreach (DimensionModel item in project.Dimensions) {
                    EnsureDimensionElementIds(item, project, wallPolygons);
                    if (item.StartElementId.HasValue) {
                        Point? point = GetDimensionAnchorPoint(item.StartElementId.Value, project, isStart: true, item, wallPolygons);
                        if (point.HasValue) {
                            item.StartX = point.Value.X;
                            item.StartY = point.Value.Y;
                        }
                    }
                    if (item.EndElementId.HasValue) {
                        Point? point2 = GetDimensionAnchorPoint(item.EndElementId.Value, project, isStart: false, item, wallPolygons);
                        if (point2.HasValue) {
                            item.EndX = point2.Value.X;
                            item.EndY = point2.Value.Y;
                        }
                    }
                    // GetDimensionAnchorPoint projected this end from the other end's old
                    // coordinates. Projecting again here uses the freshly updated end. The
                    // end-side projection below then uses this new start.
                    if (item.StartAnchorKind == DimensionAnchorKind.PhantomWallFace && item.StartWallLineId.HasValue && wallPolygons.TryGetValue(item.StartWallLineId.Value, out var value)) {
                        Point point3 = value.ProjectPointOntoFace(new Point(item.EndX, item.EndY), item.StartWallSideSign);
                        item.StartX = point3.X;
                        item.StartY = point3.Y;
                    }
                    if (item.EndAnchorKind == DimensionAnchorKind.PhantomWallFace && item.EndWallLineId.HasValue && wallPolygons.TryGetValue(item.EndWallLineId.Value, out var value2)) {
                        Point point4 = value2.ProjectPointOntoFace(new Point(item.StartX, item.StartY), item.EndWallSideSign);
                        item.EndX = point4.X;
                        item.EndY = point4.Y;
                    }
                    // Locked dimensions keep their Value while their ends still move. Example:
                    // ends at (0,0) and (3000,4000) give 5000. Math.Round rounds midpoints to even
                    // by default, so 2500.5 becomes 2500.
                    if (!item.IsLocked) {
                        double dx = item.EndX - item.StartX;
                        double dy = item.EndY - item.StartY;
                        item.Value = Math.Round(Math.Sqrt(dx * dx + dy * dy));
                    }
                }
            } finally {
                _isApplyingDimValue = wasUpdating;
            }
        }
        /// <summary>
        /// Resolves a dimension end in this order: phantom corner, phantom wall face, node by id,
        /// then opening by id on any project line. A phantom kind without a wall id, or without a
        /// polygon, falls through to the node and opening lookups. The result is null when nothing
        /// resolves or when a straight host line is shorter than 0.1.
        /// </summary>
        private Point? GetDimensionAnchorPoint(Guid elementId, ProjectDocument project, bool isStart, DimensionModel dimension, Dictionary<Guid, Wall2DPolygonInfo> wallPolygons = null) {
            if (wallPolygons == null) {
                wallPolygons = BuildProjectWallPolygons(project);
            }
            DimensionAnchorKind dimensionAnchorKind = (isStart ? dimension.StartAnchorKind : dimension.EndAnchorKind);
            Guid? wallLineId = (isStart ? dimension.StartWallLineId : dimension.EndWallLineId);
            int sideSign = (isStart ? dimension.StartWallSideSign : dimension.EndWallSideSign);
            Point ownPoint = (isStart ? new Point(dimension.StartX, dimension.StartY) : new Point(dimension.EndX, dimension.EndY));
            Point otherPoint = (isStart ? new Point(dimension.EndX, dimension.EndY) : new Point(dimension.StartX, dimension.StartY));
            if (dimensionAnchorKind == DimensionAnchorKind.PhantomCorner && wallLineId.HasValue && wallPolygons.TryGetValue(wallLineId.Value, out var value)) {
                // Only an elementId equal to the line's StartNodeId selects the start-side corner.
                // Any other id selects the end side.
                bool isStartNodeSide = value.Line.StartNodeId == elementId;
                return value.GetCorner(isStartNodeSide, sideSign);
            }
            if (dimensionAnchorKind == DimensionAnchorKind.PhantomWallFace && wallLineId.HasValue && wallPolygons.TryGetValue(wallLineId.Value, out var value2)) {
                // A face end is the projection of the other end's stored point, so the dimension
                // stays perpendicular to the face.
                return value2.ProjectPointOntoFace(otherPoint, sideSign);
            }
            NodeModel nodeModel = project.Nodes.FirstOrDefault((NodeModel n) => n.Id == elementId);
            if (nodeModel != null) {
                return new Point(nodeModel.X, nodeModel.Y);
            }
            List<LineModel> source = GetAllProjectLines(project);
            LineModel lineModel = source.FirstOrDefault((LineModel l) => l.Openings != null && l.Openings.Any((OpeningModel o) => o.Id == elementId));
            if (lineModel != null) {
                // Missing StartNode and EndNode references are filled from project.Nodes by id.
                // This assignment changes the line model itself, so it lasts beyond the call.
                lineModel.StartNode ??= project.Nodes?.FirstOrDefault((NodeModel x) => x.Id == lineModel.StartNodeId);
                lineModel.EndNode ??= project.Nodes?.FirstOrDefault((NodeModel y) => y.Id == lineModel.EndNodeId);
                if (lineModel.StartNode != null && lineModel.EndNode != null) {
                    OpeningModel openingModel = lineModel.Openings.First((OpeningModel o) => o.Id == elementId);
                    Point openingStart;
                    Point openingEnd;
                    // A wall polygon takes priority over arc metrics. A nonzero sideSign offsets
                    // the opening ends onto that face through GetSideOffset, and zero keeps them
                    // on the axis.
                    if (wallPolygons.TryGetValue(lineModel.Id, out var value3)) {
                        double offset = ((sideSign != 0) ? value3.GetSideOffset(sideSign) : 0.0);
                        openingStart = value3.GetPointAt(openingModel.DistanceFromStart, offset);
                        openingEnd = value3.GetPointAt(openingModel.DistanceFromStart + openingModel.Width, offset);
                    } else if (lineModel.TryGetArcMetrics(out var metrics)) {
                        openingStart = metrics.GetPointAtDistance(openingModel.DistanceFromStart, 0.0);
                        openingEnd = metrics.GetPointAtDistance(openingModel.DistanceFromStart + openingModel.Width, 0.0);
                    } else {
                        double dx = lineModel.EndNode.X - lineModel.StartNode.X;
                        double dy = lineModel.EndNode.Y - lineModel.StartNode.Y;
                        double length = Math.Sqrt(dx * dx + dy * dy);
                        if (length < 0.1) {
                            return null;
                        }
                        double directionX = dx / length;
                        double directionY = dy / length;
                        openingStart = new Point(lineModel.StartNode.X + openingModel.DistanceFromStart * directionX, lineModel.StartNode.Y + openingModel.DistanceFromStart * directionY);
                        openingEnd = new Point(lineModel.StartNode.X + (openingModel.DistanceFromStart + openingModel.Width) * directionX, lineModel.StartNode.Y + (openingModel.DistanceFromStart + openingModel.Width) * directionY);
                    }
                    // Returns whichever opening end is nearer the dimension's own stored point, so
                    // the dimension stays on the same edge of the opening. Squared distances are
                    // enough for the comparison, and a tie goes to the opening start.
                    double distanceToStartSquared = Math.Pow(ownPoint.X - openingStart.X, 2.0) + Math.Pow(ownPoint.Y - openingStart.Y, 2.0);
                    double distanceToEndSquared = Math.Pow(ownPoint.X - openingEnd.X, 2.0) + Math.Pow(ownPoint.Y - openingEnd.Y, 2.0);
                    return (distanceToStartSquared <= distanceToEndSquared) ? openingStart : openingEnd;
                }
            }
            return null;
        }
        /// <summary>
        /// Clears every piece of two-click tool state, including the wall lock and the hovered
        /// anchor. _dimPreviewPoint is left as it is.
        /// </summary>
        private void ResetDimensionState() {
            _twoClickStartPoint = null;
            _twoClickEndPoint = null;
            _twoClickStartElementId = null;
            _twoClickEndElementId = null;
            _twoClickStartAnchor = null;
            _twoClickEndAnchor = null;
            _hoveredDimAnchor = null;
            _twoClickLockedWallId = null;
            _twoClickLockedSideSign = 0;
            _twoClickLeftLockedWall = false;
        }

        /// <summary>
        /// FindDimensionSnapAnchor is tried first, given the previous anchor. Only when it returns
        /// neither an ElementId nor a WallLineId is the general snap consulted. A Line or Midpoint
        /// snap on an active-plane line then becomes a PhantomWallFace anchor at the snapped point.
        /// Any other snap result leaves the first anchor unchanged.
        /// </summary>
        private DimensionAnchorInfo ResolveDimensionAnchor(Point worldPoint, ProjectDocument project, DimensionAnchorInfo? previousAnchor) {
            DimensionAnchorInfo dimensionAnchorInfo = FindDimensionSnapAnchor(worldPoint, _pixelsPerMm, project, previousAnchor);
            if (!dimensionAnchorInfo.ElementId.HasValue && !dimensionAnchorInfo.WallLineId.HasValue) {
                SnapResult snapResult = TryResolveSnapTarget(worldPoint, _pixelsPerMm, project);
                if ((snapResult.Type == SnapType.Line || snapResult.Type == SnapType.Midpoint) && snapResult.SnappedItem is LineModel lineModel && IsPlaneMatch(lineModel.PlaneId, GetActivePlaneId(project), project)) {
                    int sideSign = 0;
                    // sideSign records which face of the wall the pointer is on. It stays 0 when
                    // the line has no wall polygon.
                    if (BuildProjectWallPolygons(project).TryGetValue(lineModel.Id, out var value)) {
                        double signedOffset = 0.0;
                        bool projected = false;
                        if (value.IsArc) {
                            ArcCircleMetrics arc = value.Arc;
                            // On an arc wall the pointer is projected within 200. If that fails,
                            // the straight-wall formula below is used.
                            projected = ArcGeometryHelper.TryProjectOntoArc(in arc, worldPoint, 200.0, out var _, out signedOffset, out var _);
                        }
                        if (!projected) {
                            Point startAxis = value.StartAxis;
                            // The offset is the dot product of the pointer's position relative to
                            // StartAxis with the (Px, Py) vector. Example: with StartAxis (0,0),
                            // (Px,Py) = (0,1) and the pointer at (500,-120), the offset is -120,
                            // so the side is -1. An offset of exactly 0 counts as +1.
                            signedOffset = (worldPoint.X - startAxis.X) * value.Px + (worldPoint.Y - startAxis.Y) * value.Py;
                        }
                        sideSign = ((signedOffset >= 0.0) ? 1 : (-1));
                    }
                    dimensionAnchorInfo = new DimensionAnchorInfo {
                        Kind = DimensionAnchorKind.PhantomWallFace,
                        WallLineId = lineModel.Id,
                        WallSideSign = sideSign,
                        WorldPoint = snapResult.WorldPoint
                    };
                }
            }
            return dimensionAnchorInfo;
        }
        
        /// <summary>
        /// An anchor with a wall id is off the wall when that id differs. An element anchor is on
        /// the wall only when it is one of that active-plane line's end nodes, so an opening on the
        /// same wall counts as off. An anchor with no ids is never off.
        /// </summary>
        private static bool IsAnchorOffWall(DimensionAnchorInfo anchor, Guid wallLineId, ProjectDocument project) {
            if (anchor.WallLineId.HasValue) {
                return anchor.WallLineId.Value != wallLineId;
            }
            if (anchor.ElementId.HasValue) {
                LineModel lineModel = GetActivePlaneLines(project).FirstOrDefault((LineModel l) => l.Id == wallLineId);
                if (lineModel != null) {
                    Guid guid = anchor.ElementId.Value;
                    if (guid == lineModel.StartNodeId || guid == lineModel.EndNodeId) {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Runs on each pointer move of the two-click tool and sets _hoveredDimAnchor and
        /// _dimPreviewPoint.
        /// </summary>
        private void UpdateDimensionPreview(MainViewModel viewModel, Point worldPoint) {
            if (viewModel.CurrentProject == null) {
                return;
            }
            // With no _twoClickStartPoint, the _twoClickLockedWallId, _twoClickLockedSideSign and _twoClickLeftLockedWall state is reset before resolving.
            if (!_twoClickStartPoint.HasValue) {
                _twoClickLockedWallId = null;
                _twoClickLockedSideSign = 0;
                _twoClickLeftLockedWall = false;
            }
            DimensionAnchorInfo dimensionAnchorInfo = ResolveDimensionAnchor(worldPoint, viewModel.CurrentProject, _twoClickStartAnchor);
            // When _twoClickStartPoint is set, _twoClickEndPoint is not and _twoClickLockedWallId holds a wall id, the snapped anchor is used only
            // if it lies off that wall. Otherwise the raw pointer is kept.
            if (_twoClickStartPoint.HasValue && !_twoClickEndPoint.HasValue && _twoClickLockedWallId.HasValue) {
                // The result is stored so that TryGetWallDimensionCorners stops offering the
                // wall's corners once the pointer has left the wall.
                _twoClickLeftLockedWall = IsAnchorOffWall(dimensionAnchorInfo, _twoClickLockedWallId.Value, viewModel.CurrentProject);
                if (_twoClickLeftLockedWall) {
                    _hoveredDimAnchor = dimensionAnchorInfo;
                    _dimPreviewPoint = dimensionAnchorInfo.WorldPoint;
                    // If _twoClickStartAnchor is a wall-face anchor, _twoClickStartPoint is projected onto that face again from the
                    // current point.
                    if (_twoClickStartAnchor.HasValue && _twoClickStartAnchor.Value.Kind == DimensionAnchorKind.PhantomWallFace && _twoClickStartAnchor.Value.WallLineId.HasValue && BuildProjectWallPolygons(viewModel.CurrentProject).TryGetValue(_twoClickStartAnchor.Value.WallLineId.Value, out var value)) {
                        _twoClickStartPoint = value.ProjectPointOntoFace(_dimPreviewPoint, _twoClickStartAnchor.Value.WallSideSign);
                    }
                } else {
                    // While the pointer is still on the locked wall, no anchor is highlighted and
                    // the preview follows the raw pointer.
                    _hoveredDimAnchor = null;
                    _dimPreviewPoint = worldPoint;
                }
            }
            else {
                // This branch covers the cases with no first click, with both clicks placed, or
                // with no locked wall. The preview follows the resolved anchor.
                _twoClickLeftLockedWall = false;
                _hoveredDimAnchor = dimensionAnchorInfo;
                _dimPreviewPoint = dimensionAnchorInfo.WorldPoint;
                // Same re-projection as in the locked branch. It applies only while the first
                // click is placed and the second is not.
                if (_twoClickStartPoint.HasValue && !_twoClickEndPoint.HasValue && _twoClickStartAnchor.HasValue && _twoClickStartAnchor.Value.Kind == DimensionAnchorKind.PhantomWallFace && _twoClickStartAnchor.Value.WallLineId.HasValue && BuildProjectWallPolygons(viewModel.CurrentProject).TryGetValue(_twoClickStartAnchor.Value.WallLineId.Value, out var value2)) {
                    _twoClickStartPoint = value2.ProjectPointOntoFace(_dimPreviewPoint, _twoClickStartAnchor.Value.WallSideSign);
                }
            }
        }
        /// <summary>
        /// Fails when there is no project, _twoClickLockedWallId has no value, _twoClickLeftLockedWall is set, or the wall has no polygon
        /// or is shorter than 0.1. A nonzero _twoClickLockedSideSign gives the face corners on that side as
        /// PhantomCorner. Zero gives the axis ends as NodeOrOpening.
        /// </summary>
        private bool TryGetWallDimensionCorners(ProjectDocument project, out Wall2DPolygonInfo wall, out Point cornerStart, out Point cornerEnd, out DimensionAnchorKind dimAnchorKind, out int cornerSideSign) {
            // Every out value is assigned before any check, so each false return leaves defined
            // defaults.
            wall = null;
            cornerStart = default(Point);
            cornerEnd = default(Point);
            dimAnchorKind = DimensionAnchorKind.NodeOrOpening;
            cornerSideSign = 0;
            if (project == null || !_twoClickLockedWallId.HasValue || _twoClickLeftLockedWall) {
                return false;
            }
            // BuildProjectWallPolygons is called again on each call. The length test uses the
            // polygon's Length, not the line's node coordinates.
            if (!BuildProjectWallPolygons(project).TryGetValue(_twoClickLockedWallId.Value, out var value) || value.Length < 0.1) {
                return false;
            }
            wall = value;
            cornerSideSign = _twoClickLockedSideSign;
            if (cornerSideSign != 0) {
                cornerStart = value.GetCorner(isStartNodeSide: true, cornerSideSign);
                cornerEnd = value.GetCorner(isStartNodeSide: false, cornerSideSign);
                dimAnchorKind = DimensionAnchorKind.PhantomCorner;
            } else {
                cornerStart = value.StartAxis;
                cornerEnd = value.EndAxis;
                dimAnchorKind = DimensionAnchorKind.NodeOrOpening;
            }
            return true;
        }
    }
}
