using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DaltaZo.Constants;
using DaltaZo.Core.Models;
using DaltaZo.Helpers;
using DaltaZo.Models;
using DaltaZo.Services.Cad2D;
using DaltaZo.ViewModels;

namespace DaltaZo.Views
{
    /// <summary>
    /// The 2D plan canvas: helpers shared by its parts (nodes, walls, snapping, dimensions,
    /// mouse tools, constraints and deleting).
    /// </summary>
    public partial class CadCanvas : Canvas
    {
        // ---- Numbers and points ----
        /// <summary>Node coordinates are kept to 0.1 mm.</summary>
        private static double Normalize(double value) => Math.Round(value, 1);
        private static double Distance(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        /// <summary>Reach of node magnets: 12 screen pixels in world millimetres.</summary>
        private double MagneticRadiusMm => 12.0 / _pixelsPerMm;
        /// <summary>A free point snaps to the project grid.</summary>
        private static double Sn(double value) => SnapDistanceToGrid(value);
        /// <summary>Dimension values and offsets are kept to whole millimetres.</summary>
        private static double SnapToGrid(double value) => Math.Round(value);
        /// <summary>Typed and dragged lengths are kept to 0.1 mm and whole millimetres.</summary>
        private static double GetSnappedInput(double value) => Math.Round(value, 1);
        private static double SnapDimension(double value) => Math.Round(value);
        private Point ScreenPoint(Point world) => ToScreen(world);

        private static double DistanceFromLineStart(LineModel line, Point point)
        {
            if (line.StartNode == null) return 0;
            if (line.TryGetArcMetrics(out var arc) && ArcGeometryHelper.TryProjectOntoArc(in arc, point, double.MaxValue, out double t, out _, out _))
                return t;
            return Distance(new Point(line.StartNode.X, line.StartNode.Y), point);
        }

        // ---- Project lists ----
        /// <summary>A snapshot of the project's lines, safe to iterate while lines change.</summary>
        private static List<LineModel> GetLockedLines(ProjectDocument project) => project?.Lines?.ToList() ?? new List<LineModel>();
        private static List<LineModel> GetProjectLines(ProjectDocument project) => GetLockedLines(project);
        private static List<LineModel> GetVisibleLines(ProjectDocument project) => GetLockedLines(project).Where(l => l.IsVisible).ToList();
        private static IEnumerable<LineModel> FindConnectedWalls(ProjectDocument project) =>
            GetLockedLines(project).Where(l => l.StartNode != null && l.EndNode != null && !l.IsAuxiliary);
        private static List<LineModel> GetLinesForSagittaCheck(ProjectDocument project) =>
            GetLockedLines(project).Where(l => l.IsArc && l.Openings?.Count > 0).ToList();

        private static bool IsItemOnActivePlane(object item, ProjectDocument project) => item == null || IsOnActivePlane(item, project);

        private static bool IsSelectableInActivePlane(object item, ProjectDocument project) =>
            item is NodeModel or LineModel or OpeningModel or DimensionModel && IsItemOnActivePlane(item, project);

        /// <summary>A visible straight or arc wall (not a railing or helper line) lends its settings to new walls.</summary>
        private static bool IsWallTemplateCandidate(LineModel line) => line != null && line.IsVisible && !line.IsAuxiliary && line.IsMasonryWall;

        // ---- Nodes ----
        private NodeModel CreateNode(double x, double y, PlaneModel plane)
        {
            var vm = DataContext as MainViewModel;
            if (vm?.CurrentProject == null || plane == null) return null;
            var node = new NodeModel { X = Normalize(x), Y = Normalize(y), PlaneId = plane.Id, Plane = plane };
            vm.CurrentProject.Nodes.Add(node);
            vm.MarkAsModified();
            return node;
        }

        /// <summary>Reuses a node within the magnet reach on the active plane, else creates one.</summary>
        private NodeModel GetOrCreateNode(double x, double y, PlaneModel plane) => GetOrCreateNodeOnPlane(FindOrCreateNode(x, y, plane), plane, out _);
        private NodeModel GetOrCreateCandidateNode(double x, double y, PlaneModel plane) => GetOrCreateNode(x, y, plane);

        /// <summary>
        /// A node of another plane cannot be shared: a node at its place on the given plane is
        /// reused or created (isNew tells which).
        /// </summary>
        private NodeModel GetOrCreateNodeOnPlane(NodeModel node, PlaneModel plane, out bool isNew)
        {
            isNew = false;
            if (node == null || plane == null) return node;
            var vm = DataContext as MainViewModel;
            if (vm?.CurrentProject == null || IsPlaneMatch(node.PlaneId, plane.Id, vm.CurrentProject)) return node;
            var onPlane = vm.CurrentProject.Nodes.FirstOrDefault(n => n.PlaneId == plane.Id && Math.Abs(n.X - node.X) < 0.1 && Math.Abs(n.Y - node.Y) < 0.1);
            if (onPlane != null) return onPlane;
            isNew = true;
            return CreateNode(node.X, node.Y, plane);
        }

        private NodeModel GetOrCreateCandidateNode(NodeModel node, PlaneModel plane, out bool isNew) => GetOrCreateNodeOnPlane(node, plane, out isNew);

        private static void EnsureNodeInProject(NodeModel node, ProjectDocument project)
        {
            if (node != null && project != null && !project.Nodes.Contains(node)) project.Nodes.Add(node);
        }

        /// <summary>Removes the node when no line starts or ends on it.</summary>
        private static bool RemoveNodeIfUnused(NodeModel node, ProjectDocument project)
        {
            if (node == null || project == null) return false;
            if (project.Lines.Any(l => l.StartNodeId == node.Id || l.EndNodeId == node.Id)) return false;
            return project.Nodes.Remove(node);
        }

        private static bool RemoveNodeIfOrphan(NodeModel node, ProjectDocument project) => RemoveNodeIfUnused(node, project);

        /// <summary>Node of the line nearest the point (split the line there), on the given plane.</summary>
        private NodeModel SplitLineAtPoint(LineModel line, Point point, PlaneModel plane) => SplitLineAt(line, point, plane);
        private NodeModel AddNodeToTargetLine(LineModel line, Point point, PlaneModel plane) => SplitLineAt(line, point, plane);
        private NodeModel FindOrCreateNodeOnLine(LineModel line, Point point, PlaneModel plane) => SplitLineAt(line, point, plane);
        private void SplitWall(LineModel line, NodeModel node, ProjectDocument project)
        {
            SplitLine(line, node, project);
            ResolveProjectLinks(project);
        }

        /// <summary>Links lines to their nodes and planes again after lines were added or split.</summary>
        private void ResolveProjectLinks(ProjectDocument project)
        {
            if (project == null) return;
            project.ResolveLinks();
            foreach (var line in project.Lines)
                line.IsPerimeter = project.Contours.Any(c => c.ContourType == 1 && c.ContainsLine(line));
            InvalidateVisual();
        }
        private void UpdateProjectGeometry(ProjectDocument project) => ResolveProjectLinks(project);
        private void RefreshProjectGeometry(ProjectDocument project) => ResolveProjectLinks(project);
        private void UpdateFloorAwareRendering(ProjectDocument project) => ResolveProjectLinks(project);

        private static void RefreshContourAreas(ProjectDocument project)
        {
            if (project != null) ClosedContourAreaService.AnalyzeAndCache(project);
        }
        private static void RecalculateAutoRooms(ProjectDocument project) => RefreshContourAreas(project);

        /// <summary>Refreshes the lines that touch the given nodes (their lengths and arcs).</summary>
        private static void UpdateLinesByNodeIds(ProjectDocument project, HashSet<Guid> nodeIds)
        {
            if (project == null || nodeIds == null) return;
            foreach (var line in project.Lines.Where(l => nodeIds.Contains(l.StartNodeId) || nodeIds.Contains(l.EndNodeId)))
                line.RefreshArcCalculatedProperties();
        }

        // ---- Render passes (OnRender) ----
        private void DrawArcPreviewAtCursor(DrawingContext dc, double width, double height) => RenderArcPreview(dc, _fleetingCursor.X, _fleetingCursor.Y);

        /// <summary>The grid step in use, written in the lower left corner.</summary>
        private void DrawGridScaleLabel(DrawingContext dc, double width, double height, double gridStep)
        {
            string text = (gridStep >= 1000 ? (gridStep / 1000).ToString("0.##") + " м" : gridStep.ToString("0") + " мм");
            var ft = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(DaltaZo.Core.Constants.AppConstants.FontFamilyLight), 11, Brushes.DimGray, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            double barLength = gridStep * _pixelsPerMm;
            var origin = new Point(12, height - 14);
            var pen = new Pen(Brushes.DimGray, 1.2);
            dc.DrawLine(pen, origin, new Point(origin.X + barLength, origin.Y));
            dc.DrawLine(pen, new Point(origin.X, origin.Y - 4), new Point(origin.X, origin.Y + 4));
            dc.DrawLine(pen, new Point(origin.X + barLength, origin.Y - 4), new Point(origin.X + barLength, origin.Y + 4));
            dc.DrawText(ft, new Point(origin.X + barLength + 6, origin.Y - ft.Height / 2));
        }

        private void DrawPolyline(DrawingContext dc, Pen pen, IReadOnlyList<Point> screenPoints) => DrawArcPolyline(dc, pen, screenPoints);

        // ---- Wall polygons on screen ----
        private List<(double StartDist, double EndDist)> GetPolygonSegments(Wall2DPolygonInfo wp) => GetFreeIntervals(wp);
        private StreamGeometry GetPolygonSegmentGeometry(Wall2DPolygonInfo wp, double startDist, double endDist) => BuildIntervalGeometry(wp, startDist, endDist);
        private StreamGeometry BuildIntervalArcGeometry(Wall2DPolygonInfo wp, double startDist, double endDist) => BuildArcSegmentGeometry(wp, startDist, endDist);
        private (Point SPlus, Point EPlus, Point EMinus, Point SMinus) GetStraightSegmentCorners(Wall2DPolygonInfo wp, double startDist, double endDist) => GetWorldRect(wp, startDist, endDist);
        private void DrawPolygonSegmentStroke(DrawingContext dc, Pen pen, Wall2DPolygonInfo wp, double startDist, double endDist) => DrawWallSegmentFaces(dc, pen, wp, startDist, endDist);
        private void DrawPolygonCenterline(DrawingContext dc, Pen pen, Wall2DPolygonInfo wp) => DrawWallAxis(dc, pen, wp);
        private void DrawBalconyRailingPattern(DrawingContext dc, Wall2DPolygonInfo wp, Brush fill) => DrawSingleWallMesh(dc, wp, fill);
        private void DrawConstraintBadge(DrawingContext dc, LineModel line, List<LineModel> lines, Point screenStart, Point screenEnd) => DrawAngularLabels(dc, line, lines, screenStart, screenEnd);
        private static void DrawDoorSymbol(DrawingContext dc, OpeningModel door, Point screenStart, Point screenEnd) => DrawNormalHinge(dc, door, screenStart, screenEnd);

        /// <summary>
        /// Screen points of the arc of the given radius around the world centre, from the world
        /// point start to the world point end, turning counter-clockwise when ccw is set.
        /// </summary>
        private List<Point> SampleArcFace(Point center, double radius, Point start, Point end, bool ccw, double sweep)
        {
            double a0 = Math.Atan2(start.Y - center.Y, start.X - center.X);
            double a1 = Math.Atan2(end.Y - center.Y, end.X - center.X);
            double span = a1 - a0;
            if (ccw) { while (span < 0) span += TwoPi; } else { while (span > 0) span -= TwoPi; }
            // The sweep given by the caller settles a full-turn ambiguity at coinciding ends.
            if (Math.Abs(span) < 1e-9 && sweep > Math.PI) span = ccw ? TwoPi : -TwoPi;
            int steps = Math.Clamp((int)Math.Ceiling(Math.Abs(span) / (Math.PI / 90)), 1, 360);
            var points = new List<Point>(steps + 1) { ToScreen(start) };
            for (int i = 1; i < steps; i++)
            {
                double a = a0 + span * i / steps;
                points.Add(ToScreen(new Point(center.X + radius * Math.Cos(a), center.Y + radius * Math.Sin(a))));
            }
            points.Add(ToScreen(end));
            return points;
        }

        private List<Point> BuildArcScreenPoints(Point center, double radius, Point start, Point end, bool ccw, double sweep) =>
            SampleArcFace(center, radius, start, end, ccw, sweep);

        /// <summary>An opening in an arc wall: the wall band over its span cleared, with jamb lines.</summary>
        private void DrawPolygonIntegratedOpeningForArc(DrawingContext dc, MainViewModel viewModel, Wall2DPolygonInfo wp, OpeningModel op, Brush selectedBrush, Brush hoverBrush)
        {
            double start = Math.Clamp(op.DistanceFromStart, 0, wp.Length);
            double end = Math.Clamp(op.DistanceFromStart + op.Width, 0, wp.Length);
            if (end - start <= 0.5) return;
            bool isHover = ReferenceEquals(_hoveredItem, op);
            bool isSelected = ReferenceEquals(viewModel.SelectedItem, op) || _selectableItems.Contains(op);
            Brush fill = isSelected ? ProjectConstants.GetBrush(ProjectConstants.Color2DWallSelected, 95)
                : (isHover ? ProjectConstants.GetBrush(ProjectConstants.Color2DWallHovered, 95) : Brushes.White);
            dc.DrawGeometry(fill, null, BuildArcSegmentGeometry(wp, start, end));
            var border = new Pen(isSelected ? selectedBrush : (isHover ? hoverBrush : Brushes.Black), (isSelected || isHover) ? 2.2 : 1.0);
            dc.DrawLine(border, ToScreen(wp.GetPointAt(start, wp.OffsetPlus)), ToScreen(wp.GetPointAt(start, wp.OffsetMinus)));
            dc.DrawLine(border, ToScreen(wp.GetPointAt(end, wp.OffsetPlus)), ToScreen(wp.GetPointAt(end, wp.OffsetMinus)));
            double mid = (wp.OffsetPlus + wp.OffsetMinus) * 0.5;
            if (op.Type == OpeningType.Door)
                DrawDoorSymbol(dc, op, ToScreen(wp.GetPointAt(start, mid)), ToScreen(wp.GetPointAt(end, mid)));
            else if (op.Type == OpeningType.Window)
                DrawWallSegmentFaces(dc, new Pen(Brushes.DodgerBlue, 1.0), wp, start, end);
        }

        // ---- Snapping ----
        private SnapResult CalculateSnap(Point worldPoint, double scale, ProjectDocument project) => TryResolveSnapTarget(worldPoint, scale, project);
        private SnapResult FindSnapCandidates(Point worldPoint, double scale, ProjectDocument project) => TryResolveSnapTarget(worldPoint, scale, project);
        private SnapResult GetSnappedPoint(Point worldPoint, double scale, ProjectDocument project) => TryResolveSnapTarget(worldPoint, scale, project);
        private SnapResult FindNearestSnap(Point worldPoint, double scale, ProjectDocument project) => TryResolveSnapTarget(worldPoint, scale, project);
        private SnapResult GetSnapResult(Point worldPoint, Point previewPoint, ProjectDocument project) => TryResolveSnapTarget(worldPoint, _pixelsPerMm, project);
        private double _currentView => _pixelsPerMm;
        /// <summary>Offset of a dimension line through the point, square to start-end, on the grid.</summary>
        private double GetSnappedPoint(Point start, Point end, Point point) => SnapToGrid(ComputePerpSignedOffset(start, end, point));

        public DimensionAnchorInfo FindDimensionSnapAnchor(Point rawWorldPt, ProjectDocument project, DimensionAnchorInfo? firstAnchor) =>
            FindDimensionSnapAnchor(rawWorldPt, _pixelsPerMm, project, firstAnchor);

        private Point? GetElementPoint(Guid elementId, ProjectDocument project, bool isStart, DimensionModel dimension, Dictionary<Guid, Wall2DPolygonInfo> wallPolygons) =>
            GetDimensionAnchorPoint(elementId, project, isStart, dimension, wallPolygons);

        public static bool IsPlaneMatch(Guid itemPlaneId, Guid? activePlaneId, ProjectDocument project) =>
            IsPlaneMatch(itemPlaneId, activePlaneId ?? Guid.Empty, project);

        // ---- Dimension chains and line removal ----
        private void ResizeDimensionChain(DimensionModel dimension, ProjectDocument project, List<LineModel> lines, double dirX, double dirY, double delta)
        {
            _chainDimension = dimension;
            try { ResizeChainBasedOnEditedElement(dimension, project, lines, dirX, dirY, delta); }
            finally { _chainDimension = null; }
        }
        private void OnDragDeleteWall(ProjectDocument project, LineModel line, bool updateClosedContours, LineModel replacement) =>
            RemoveLineFromContent(project, line, updateClosedContours, replacement);
        private void RemoveLineFromProject(ProjectDocument project, LineModel line, bool updateClosedContours, LineModel replacement) =>
            RemoveLineFromContent(project, line, updateClosedContours, replacement);

        // ---- Walls ----
        /// <summary>
        /// A new wall between two nodes: ProjectWallPenetrationsOnLine cuts its ends into the walls
        /// they land on, splits it where it crosses walls, and fixes a typed length. The line and
        /// rectangle tools go on from the end node, so when the simplification merged it away (it
        /// joined a wall running on in the same line) it is cut back into the merged wall.
        /// </summary>
        private void CreateWall(NodeModel start, NodeModel end, LineModel templateLine)
        {
            ProjectWallPenetrationsOnLine(start, end, templateLine);
            var project = (DataContext as MainViewModel)?.CurrentProject;
            if (end == null || project == null || project.Nodes.Contains(end)) return;
            project.Nodes.Add(end);
            TryApplyDoorInsertionOnWall(end, project);
        }
        private void CreateLine(NodeModel start, NodeModel end, LineModel templateLine) => CreateWall(start, end, templateLine);
        private void AddLine(NodeModel start, NodeModel end, LineModel templateLine) => CreateWall(start, end, templateLine);

        /// <summary>The wall settings: block system, thickness, alignment, courses, railing and side.</summary>
        private static void CopyBasePropertiesFromTemplate(LineModel template, LineModel target)
        {
            if (template == null || target == null) return;
            target.BlockSystem = template.BlockSystem;
            target.Thickness = template.Thickness;
            target.Alignment = template.Alignment;
            target.CourseCount = template.CourseCount;
            target.LevelingCourseHeight = template.LevelingCourseHeight;
            target.IsAuxiliary = template.IsAuxiliary;
            target.RailingStyle = template.RailingStyle;
            target.RailingHeight = template.RailingHeight;
            target.RailingRoofMode = template.RailingRoofMode;
            target.CachedInwardSign = template.CachedInwardSign;
        }

        /// <summary>The wall settings and the horizontal/vertical constraint.</summary>
        private static void CopyWallProperties(LineModel template, LineModel target)
        {
            CopyBasePropertiesFromTemplate(template, target);
            if (template != null && target != null) target.AngularType = template.AngularType;
        }

        private static void TryCopyLineProperties(LineModel source, LineModel target) => CopyWallProperties(source, target);

        // ---- Dimension editing ----
        private void ResetTwoClickDimState() => ResetDimensionState();
        private void ResetArcInput()
        {
            _activeArcValue = string.Empty;
            _isInputModeSagitta = false;
        }

        private void OpenDimensionEditBoxInline(DimensionModel dimension)
        {
            if (_dimEditor == null) CreateDimInlineEditor();
            ShowDimInlineEditor(dimension);
        }
        private void UpdateDimensionEditBoxPosition() => PositionDimInlineEditor();
        private void ConfirmDimensionEditInline() => CommitDimInlineEditor();
        private void CommitDimensionEdit() => CommitDimInlineEditor();
        private void CancelDimensionEdit()
        {
            if (_dimEditor != null) CancelDimInlineEditor();
        }
        private void FocusDimEditor() => FocusDimensionEditor();
        private void DimEditor_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => OnDimensionEditorLostFocus(sender, e);

        /// <summary>The inline editor of a dimension no longer selected is closed with its value.</summary>
        private void ClearServiceLineSelection()
        {
            if (_editingDimension != null) CommitDimInlineEditor();
        }

        /// <summary>Applies the dimension value that waited on the timer.</summary>
        private void CommitPendingImperativeConstraint()
        {
            _pendingDimensionTimer?.Stop();
            var pending = _pendingDimension;
            _pendingDimension = null;
            if (pending != null && DataContext is MainViewModel vm && vm.CurrentProject != null)
                ApplyImperativeDimension(pending, vm);
        }

        private void ApplyImperativeDimension(DimensionModel dimension, MainViewModel viewModel)
        {
            ApplyDimensionValue(dimension, viewModel);
            viewModel.MarkAsModified();
            InvalidateVisual();
        }

        /// <summary>Dimensions tied to the opening move along its wall with it.</summary>
        private void ApplyOpeningShift(Guid openingId, LineModel line, double shift, ProjectDocument project) => ShiftDimensionsAlongLine(openingId, line, shift, project);
        private void ShiftOpeningDimensions(Guid openingId, LineModel line, double shift, ProjectDocument project) => ShiftDimensionsAlongLine(openingId, line, shift, project);
        private void ProcessFollowerDrag(Guid elementId, LineModel line, double shift, ProjectDocument project) => ShiftDimensionsAlongLine(elementId, line, shift, project);

        /// <summary>Dimension ends are read again from the nodes, openings and wall faces they are tied to.</summary>
        private void UpdateConnectedDimensions(ProjectDocument project) => RefreshDimensionPositions(project);
        private void SyncAutoDimensionsForElement(object element, ProjectDocument project) => RefreshDimensionPositions(project);

        // ---- Mouse: tools ----
        /// <summary>The constraint, contour and remove-constraint modes take the click first.</summary>
        private bool HandleRailsAndLinesCaptureClick(MainViewModel viewModel, Point worldPoint) => TryApplyConstraintOrTool(viewModel, worldPoint);
        private void IsRemoveConstraintActiveAction(MainViewModel viewModel, Point worldPoint) => HandlePlaceNodeTool(viewModel, worldPoint);
        private void CreateArc(MainViewModel viewModel, Point worldPoint) => HandleArcToolClick(viewModel, worldPoint);
        private void CreateDimension(MainViewModel viewModel, Point worldPoint) => HandleDimensionClick(viewModel, worldPoint);
        private void HandleSelectToolClick(MainViewModel viewModel, Point screenPoint, Point worldPoint) => HandleSelectToolMouseDown(viewModel, screenPoint, worldPoint);
        private bool HandleDimArcKeyboard(MainViewModel viewModel, KeyEventArgs e) => HandleArcToolKey(viewModel, e);

        /// <summary>The sagitta handle of a selected arc starts a bend drag.</summary>
        private bool TryBeginHandleDrag(MainViewModel viewModel, Point screenPoint)
        {
            if (!TryBeginArcSagittaDrag(viewModel, screenPoint)) return false;
            _jointPivot = _activeArcLine;
            return true;
        }

        private void FinishJointPivotDrag()
        {
            EndArcSagittaDrag();
            _jointPivot = null;
        }

        /// <summary>After an arc was bent: links, dimensions and room areas follow, and the layout when it rebuilds itself.</summary>
        private void FinalizeArcEdit(MainViewModel viewModel, LineModel line)
        {
            var project = viewModel.CurrentProject;
            if (project == null) return;
            line?.RefreshArcCalculatedProperties();
            UpdateProjectGeometry(project);
            RefreshDimensionPositions(project);
            RefreshContourAreas(project);
            viewModel.MarkAsModified();
            if (viewModel.IsAutoRebuild) viewModel.RebuildLayout();
        }

        /// <summary>
        /// Mouse move without a button action: a bend drag, a move of the select tool, or the
        /// previews of the drawing tools. The hovered element follows the snap.
        /// </summary>
        private bool HandleHoverActions(MainViewModel viewModel, Point worldPoint, MouseEventArgs e)
        {
            if (_jointPivot != null) return UpdateArcSagittaDrag(viewModel, worldPoint, e);
            bool handled = HandleMovingLogic(viewModel, worldPoint, e);
            if (!handled) _hoveredItem = _snappedItem;
            return handled;
        }

        private void HandleDragDimension(MainViewModel viewModel, Point worldPoint)
        {
            _fleetingCursor = worldPoint;
            UpdateDimensionPreview(viewModel, worldPoint);
        }

        /// <summary>Bending the dragged arc through the cursor (the openings must still fit).</summary>
        private bool HandleMovingLogic_DraggingLine(MainViewModel viewModel, Point worldPoint, MouseEventArgs e)
        {
            if (!StartMovingIfNeeded(viewModel, e)) return true;
            var line = _draggingLine;
            if (line.StartNode == null || line.EndNode == null) return true;
            double sagitta = ArcGeometryHelper.ComputeSagittaFromThroughPoint(
                new Point(line.StartNode.X, line.StartNode.Y), new Point(line.EndNode.X, line.EndNode.Y), worldPoint, 300.0);
            if (line.ValidateAllOpeningsForSagitta(sagitta, line.CachedInwardSign, out _))
            {
                line.ArcSagitta = Math.Round(sagitta, 1);
                UpdateProjectGeometry(viewModel.CurrentProject);
            }
            InvalidateVisual();
            return true;
        }

        // ---- Mouse: moves of the select tool ----
        /// <summary>
        /// The grabbed node is the dragged node; SyncToDatabase keeps its start position and those
        /// of the far nodes of the walls meeting it, which move with it.
        /// </summary>
        private void CaptureNodeAndConnectedWalls(NodeModel node, ProjectDocument project)
        {
            _draggedNode = node;
            SyncToDatabase(node, project);
        }

        /// <summary>Start positions of the node and of the nodes tied to it by dimensions locked to it.</summary>
        private void CaptureDragNodeOriginalPositions(NodeModel node, ProjectDocument project)
        {
            _dragNodeOriginalPositions.Clear();
            if (node == null || project == null) return;
            _dragNodeOriginalPositions[node.Id] = new Point(node.X, node.Y);
            foreach (var dim in project.Dimensions.Where(d => d.IsLocked && d.StartElementId.HasValue && d.EndElementId.HasValue))
            {
                Guid? other = dim.StartElementId == node.Id ? dim.EndElementId : (dim.EndElementId == node.Id ? dim.StartElementId : null);
                var otherNode = other.HasValue ? project.Nodes.FirstOrDefault(n => n.Id == other.Value) : null;
                if (otherNode != null) _dragNodeOriginalPositions[otherNode.Id] = new Point(otherNode.X, otherNode.Y);
            }
        }

        private void StartMoveLine(LineModel line, Point worldPoint, bool captureMouse)
        {
            if (line?.StartNode == null || line.EndNode == null) return;
            _movingLine = line;
            _moveLineStartMouse = worldPoint;
            _moveLineStartNodePos = new Point(line.StartNode.X, line.StartNode.Y);
            _moveLineEndNodePos = new Point(line.EndNode.X, line.EndNode.Y);
            _moveLineActualShiftX = 0;
            _moveLineActualShiftY = 0;
            if (captureMouse) CaptureMouse();
        }

        private void FinishNodeDrag()
        {
            FinishMovingNode();
            _draggedNode = null;
        }
        private void FinishLineMove() => FinishMovingLine();
        private void FinishOpeningMove() => FinishMovingOpening();
        private void FinishDimensionMove() => FinishMovingDimension();
        private void FinishBandSelection(Point screenEnd) => CompleteSelectionRectangle(screenEnd);
        private void SelectElementsInRect(MainViewModel viewModel, double minX, double maxX, double minY, double maxY) =>
            SelectLinesAndOpeningsInRect(viewModel, minX, maxX, minY, maxY);
        private void SyncSelectionFromVisualElements(MainViewModel viewModel) => ApplyMultiSelection(viewModel);

        /// <summary>Escape during a move: everything moved goes back to where the drag began.</summary>
        private bool CancelActiveMove(MainViewModel viewModel)
        {
            if (_movingNode == null && _movingLine == null && _movingOpening == null && _movingDimension == null) return false;
            if (_isMoving && viewModel.CurrentProject != null)
            {
                RestoreToNodesSnapshot(viewModel.CurrentProject);
                if (_movingOpening != null) _movingOpening.DistanceFromStart = _moveOpeningStartDist;
                UpdateLinesByNodeIds(viewModel.CurrentProject, _nodesSnapshot.Keys.ToHashSet());
                RefreshDimensionPositions(viewModel.CurrentProject);
            }
            _movingNode = null;
            _movingLine = null;
            _movingOpening = null;
            _movingOpeningLine = null;
            _movingDimension = null;
            _draggedNode = null;
            _isMoving = false;
            _canUndoMove = false;
            _wallNodesCaptured.Clear();
            ReleaseMouseCapture();
            InvalidateVisual();
            return true;
        }

        /// <summary>A locked dimension tied to the opening being moved holds it in place.</summary>
        private bool IsLockedDimensionOnMovingOpening(DimensionModel dimension) => _movingOpening != null && IsLockedToOpening(dimension);

        // ---- Dimension chains ----
        /// <summary>
        /// The nodes one end of the dimension being applied is tied to: its node, or the two
        /// nodes of the wall it measures from.
        /// </summary>
        private HashSet<Guid> FindChainNodes(ProjectDocument project, List<LineModel> lines, bool isStart)
        {
            var result = new HashSet<Guid>();
            var dim = _chainDimension;
            Guid? id = dim == null ? null : (isStart ? dim.StartElementId : dim.EndElementId);
            if (!id.HasValue || project == null) return result;
            if (project.Nodes.Any(n => n.Id == id.Value))
            {
                result.Add(id.Value);
                return result;
            }
            var host = lines.FirstOrDefault(l => l.Id == id.Value || l.Openings?.Any(o => o.Id == id.Value) == true);
            if (host != null)
            {
                result.Add(host.StartNodeId);
                result.Add(host.EndNodeId);
            }
            return result;
        }

        /// <summary>How firmly a group of nodes is held: locked dimensions first, then chained ones, then its size.</summary>
        private static long GetConnectedNodesCount(HashSet<Guid> nodes, Dictionary<Guid, int> lockCounts, Dictionary<Guid, int> chainCounts) =>
            nodes.Sum(id => lockCounts.GetValueOrDefault(id) * 1_000_000L + chainCounts.GetValueOrDefault(id) * 1_000L + 1);

        private static double ComputeMergeLineScore(LineModel line, NodeModel node, Guid referenceId, List<LineModel> lines) =>
            GetWallPriority(line, node, referenceId, lines);

        private bool TryFindChainWallLine(ProjectDocument project, out Wall2DPolygonInfo wall, out Point start, out Point end, out DimensionAnchorKind kind, out int sideSign) =>
            TryGetWallDimensionCorners(project, out wall, out start, out end, out kind, out sideSign);
        private bool ResolveFirstPhaseWall(ProjectDocument project, out Wall2DPolygonInfo wall, out Point start, out Point end, out DimensionAnchorKind kind, out int sideSign) =>
            TryGetWallDimensionCorners(project, out wall, out start, out end, out kind, out sideSign);
        private double CalculateWallPerpendicularOffset(Point start, Point end, Point cursor) => SnapToGrid(ComputePerpSignedOffset(start, end, cursor));
        private void AutoWallHost(DimensionModel dimension, ProjectDocument project, Dictionary<Guid, Wall2DPolygonInfo> wallPolygons) =>
            EnsureDimensionElementIds(dimension, project, wallPolygons);
        private static bool IsAnchorOnWallLine(DimensionAnchorInfo anchor, Guid wallLineId, ProjectDocument project) => !IsAnchorOffWall(anchor, wallLineId, project);

        /// <summary>The node of the active plane at the point (within 1 mm), other than the one excluded.</summary>
        private static Guid? FindSnapElement(Point point, ProjectDocument project, Guid? excludedId, Guid? planeId)
        {
            if (project == null) return null;
            Guid plane = planeId ?? GetActivePlaneId(project);
            return project.Nodes
                .Where(n => n.Id != excludedId && IsPlaneMatch(n.PlaneId, plane, project) && Math.Abs(n.X - point.X) <= 1.0 && Math.Abs(n.Y - point.Y) <= 1.0)
                .Select(n => (Guid?)n.Id)
                .FirstOrDefault();
        }

        /// <summary>
        /// A dimension from p1 to p2 drawn offset along the left normal of p1→p2: extension lines,
        /// the dimension line with ticks and its length in millimetres.
        /// </summary>
        private void DrawDimension(DrawingContext dc, Point p1, Point p2, double offset, bool isPreview, bool isSelected, bool isHovered, bool isInputVisible)
        {
            double dx = p2.X - p1.X, dy = p2.Y - p1.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 0.1) return;
            double nx = -dy / len, ny = dx / len;
            Point a1 = new Point(p1.X + nx * offset, p1.Y + ny * offset);
            Point a2 = new Point(p2.X + nx * offset, p2.Y + ny * offset);
            Point s1 = ToScreen(p1), s2 = ToScreen(p2), sa1 = ToScreen(a1), sa2 = ToScreen(a2);

            Brush brush = isSelected ? ProjectConstants.GetBrush(ProjectConstants.Color2DDimensionSelected, 255)
                : isHovered ? Brushes.DarkOrange
                : ProjectConstants.GetBrush(ProjectConstants.Color2DDimensionNormal, (byte)(isPreview ? 150 : 255));
            var pen = new Pen(brush, isSelected || isHovered ? 1.6 : 1.0);
            if (isPreview) pen.DashStyle = DashStyles.Dash;

            dc.DrawLine(pen, s1, sa1);
            dc.DrawLine(pen, s2, sa2);
            dc.DrawLine(pen, sa1, sa2);
            // Ticks at 45° across both ends.
            var along = sa2 - sa1;
            along.Normalize();
            var tick = new Vector(along.X - along.Y, along.Y + along.X) * 4.0;
            dc.DrawLine(pen, sa1 - tick, sa1 + tick);
            dc.DrawLine(pen, sa2 - tick, sa2 + tick);

            if (isInputVisible) return;
            var ft = new FormattedText(Math.Round(len).ToString(System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(DaltaZo.Core.Constants.AppConstants.FontFamilyLight), 11, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            var mid = new Point((sa1.X + sa2.X) / 2, (sa1.Y + sa2.Y) / 2);
            double angle = Math.Atan2(sa2.Y - sa1.Y, sa2.X - sa1.X) * 180 / Math.PI;
            // Text is kept upright.
            if (angle > 90) angle -= 180; else if (angle < -90) angle += 180;
            dc.PushTransform(new RotateTransform(angle, mid.X, mid.Y));
            dc.DrawText(ft, new Point(mid.X - ft.Width / 2, mid.Y - ft.Height - 1));
            dc.Pop();
        }

        // ---- Drawing with angle and length locks ----
        private Point ApplyPolarSnap(Point worldPoint, MainViewModel viewModel) => SnapPointWithAngles(worldPoint, viewModel);
        private Point GetClosedContourSnapPoint(Point worldPoint, MainViewModel viewModel) => SnapPointWithAngles(worldPoint, viewModel);
        private double GetArcSagittaForPreview(Point worldPoint, MainViewModel viewModel) => ComputeArcSagitta(worldPoint, viewModel);

        /// <summary>Before the arc's end node exists the cursor follows the chord point; then it bends the arc.</summary>
        private Point CalculateArcMidPointFromRadius(Point worldPoint, MainViewModel viewModel) =>
            _lastWallNode == null ? GetArcChordPoint(worldPoint, viewModel) : worldPoint;

        /// <summary>
        /// The end of a wall from _wallStart toward the point: Shift locks the direction to
        /// steps of 45°, and a typed length (_lengthInputValue) sets the distance.
        /// </summary>
        private Point GetConstrainedWallPoint(Point worldPoint, MainViewModel viewModel)
        {
            if (_wallStart == null) return worldPoint;
            var start = new Point(_wallStart.X, _wallStart.Y);
            double dx = worldPoint.X - start.X, dy = worldPoint.Y - start.Y;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            if (dist < 1e-6) return worldPoint;
            double angle = Math.Atan2(dy, dx);
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                angle = Math.Round(angle / (Math.PI / 4)) * (Math.PI / 4);
            if (double.TryParse(_lengthInputValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double typed) && typed > 0)
                dist = typed;
            return new Point(Normalize(start.X + Math.Cos(angle) * dist), Normalize(start.Y + Math.Sin(angle) * dist));
        }

        // ---- Constraints ----
        private void PropagateConstraintsForDirtyWalls(ProjectDocument project, HashSet<Guid> nodeIds)
        {
            if (project == null) return;
            ApplyConstraintChain(project, nodeIds);
            UpdateLinesByNodeIds(project, nodeIds ?? project.Nodes.Select(n => n.Id).ToHashSet());
        }

        /// <summary>The openings of the walls at the node keep inside their walls after it moved onto a line.</summary>
        private void SyncProjectedOpeningsForManipulationSet(LineModel targetLine, NodeModel node, MainViewModel viewModel)
        {
            var project = viewModel.CurrentProject;
            if (project == null || node == null) return;
            foreach (var line in project.Lines.Where(l => l == targetLine || l.StartNodeId == node.Id || l.EndNodeId == node.Id))
            {
                if (line.Openings == null) continue;
                double span = line.WallSpanLength;
                foreach (var opening in line.Openings)
                    opening.DistanceFromStart = Math.Max(0, Math.Min(Math.Max(0, span - opening.Width), opening.DistanceFromStart));
            }
            RefreshDimensionPositions(project);
        }

        /// <summary>A new opening: its copies on other planes follow, and the dimensions tied to its wall.</summary>
        private void EnsureOpeningCapability(OpeningModel opening, ProjectDocument project)
        {
            if (project == null || opening == null) return;
            SyncOpeningCopies(opening, project);
            RefreshDimensionPositions(project);
        }

        // ---- Deleting ----
        private void DeleteItem(MainViewModel viewModel, object item, bool isSingleAction) => OnDragDeleteWall(viewModel, item, isSingleAction);
        private void DeleteSelectedItems(MainViewModel viewModel) => ExecuteLassoDelete(viewModel);
        private void DeleteSelectedVisualElements(MainViewModel viewModel) => ExecuteLassoDelete(viewModel);
        private void OnContextMenuItemClick(object sender, RoutedEventArgs e) => OnDeleteMenuClick(sender, e);

        private void TrySimplifyNode(NodeModel node, ProjectDocument project) => CleanupOrMergeNode(node, project);
        private static bool CheckCollinearSegments(LineModel a, LineModel b, NodeModel node, ProjectDocument project) => CanMergeLine(a, b, node, project);

        /// <summary>
        /// Nodes that only join two walls running on in one line (or one circle) are dropped and
        /// the walls merged; nodes that are locked or that dimensions are tied to stay.
        /// </summary>
        private void SimplifyInternalStructure(ProjectDocument project)
        {
            if (project == null) return;
            var anchored = project.Dimensions
                .SelectMany(d => new[] { d.StartElementId, d.EndElementId })
                .Where(id => id.HasValue).Select(id => id.Value).ToHashSet();
            foreach (var node in project.Nodes.ToList())
            {
                if (node.IsLockedX || node.IsLockedY || anchored.Contains(node.Id)) continue;
                var incident = project.Lines.Where(l => l.StartNodeId == node.Id || l.EndNodeId == node.Id).ToList();
                if (incident.Count == 2 && CanMergeLine(incident[0], incident[1], node, project))
                    TryMergeCollinearWallsAtNode(node, project, false);
            }
        }

        // ---- Hover and keys ----
        /// <summary>The wall of the active plane whose window or door lies under the screen point.</summary>
        private LineModel GetWindowDoorLineAt(MainViewModel viewModel, Point screenPoint)
        {
            var project = viewModel.CurrentProject;
            if (project == null) return null;
            var world = ToWorld(screenPoint);
            var polygons = BuildProjectWallPolygons(project);
            foreach (var line in GetActivePlaneLines(project))
            {
                if (line.Openings == null || line.Openings.Count == 0 || !polygons.TryGetValue(line.Id, out var wp)) continue;
                double along, across;
                if (wp.IsArc)
                {
                    var arc = wp.Arc;
                    if (!ArcGeometryHelper.TryProjectOntoArc(in arc, world, double.MaxValue, out along, out across, out _)) continue;
                }
                else
                {
                    along = (world.X - wp.StartAxis.X) * wp.Ux + (world.Y - wp.StartAxis.Y) * wp.Uy;
                    across = (world.X - wp.StartAxis.X) * wp.Px + (world.Y - wp.StartAxis.Y) * wp.Py;
                }
                if (across < wp.OffsetMinus - 1 || across > wp.OffsetPlus + 1) continue;
                if (line.Openings.Any(o => (o.Type == OpeningType.Window || o.Type == OpeningType.Door) && along >= o.DistanceFromStart && along <= o.DistanceFromStart + o.Width))
                    return line;
            }
            return null;
        }

        /// <summary>Ctrl+A selects everything on the active plane.</summary>
        private void InitializeInputBindings()
        {
            InputBindings.Add(new KeyBinding(new CommunityToolkit.Mvvm.Input.RelayCommand(SelectAllOnActivePlane), Key.A, ModifierKeys.Control));
        }
    }
}
