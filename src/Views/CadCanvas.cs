/*
 * Implements the arc-wall tool and arc editing on the drawing canvas, plus the snapping and
 * wall-drawing helpers they rely on. The arc tool is a three-step state machine held in
 * _firstWallNode and _lastWallNode. The first click fixes the chord start and the second fixes the
 * chord end. A third click, or Enter, turns the cursor position or a typed number into a sagitta
 * and commits the wall through CommitArc. TryResolveSnapTarget supplies each step with a
 * prioritised snap result, and ResolveWallNode turns that result into a node. A selected arc can
 * also be reshaped by dragging its apex handle, which runs TryBeginArcSagittaDrag,
 * UpdateArcSagittaDrag and EndArcSagittaDrag in that order while the mouse is captured.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DaltaZo.Constants;
using DaltaZo.Core.Models;
using DaltaZo.Helpers;
using DaltaZo.Models;
using DaltaZo.Services.Cad2D;
using DaltaZo.ViewModels;

namespace DaltaZo.Views
{
    public partial class CadCanvas : Canvas
    {
        /// <summary>
        /// Chord start of the arc being drawn; while it is null the arc tool is idle and
        /// HandleArcToolKey ignores keys.
        /// </summary>
        private NodeModel? _firstWallNode;
        private NodeModel? _lastWallNode;
        /// <summary>
        /// True when the tool created or split in the first node rather than reusing one, so
        /// CancelArcTool knows it may remove it again.
        /// </summary>
        private bool _isFirstWallNodeNew;
        private bool _isLastWallNodeNew;
        /// <summary>
        /// Toggled with Tab or R once both chord nodes exist; when set, ComputeArcSagitta reads a
        /// typed number as a radius instead of as a sagitta.
        /// </summary>
        private bool _isArcRightClickFlipped;
        /// <summary>
        /// Arc whose apex handle is being dragged; non-null from TryBeginArcSagittaDrag until
        /// EndArcSagittaDrag.
        /// </summary>
        private LineModel? _activeArcLine;
        /// <summary>
        /// Sagitta before the drag, compared in EndArcSagittaDrag to decide whether anything
        /// changed.
        /// </summary>
        private double _originalArcSagitta;
        /// <summary>
        /// Ensures only one undo snapshot is taken per apex drag, however many mouse moves follow.
        /// </summary>
        private bool _isArcHistorySaved;
        private LineModel? _hoveredLine;
        private const double TwoPi = Math.PI * 2;
        private bool _isPanning;
        private Point _lastPanPoint;
        private bool _isSnapActive;
        private object? _snapItem;
        private SnapType _snapType;
        private Point? _snapPoint;
        private Rect _selectionRect;
        private INotifyPropertyChanged? _observedViewModel;
        private NodeModel? _draggedNode;
        private Point _dragStartWorld;
        private Point _dragStartNodePosition;
        private LineModel? _draggedLine;
        private double _draggedLineOffset;
        private OpeningModel? _draggedOpening;
        private LineModel? _draggedOpeningLine;
        private Point _openingDragStart;
        private double _openingDragStartDistance;
        private Point _lineDragStartWorld;
        private Point _lineDragStartA;
        private Point _lineDragStartB;
        private NodeModel? _wallStart;
        private bool _isDrawingWall;
        private Point? _wallGhostEndpoint;
        private LineModel? _lastCreatedLine;
        private NodeModel? _hoveredNode;
        private bool _isRectDrawing;
        private bool _isNodeToolDragging;
        private DragMode _dragMode;
        private bool _isDimensionDragging;
        private DimensionModel? _draggedDimension;
        private bool _isDimensionHistorySaved;
        private TextBox? _dimensionEditor;
        private DimensionModel? _editedDimension;
        private DispatcherTimer? _dimensionEditTimer;
        private DimensionModel? _hoveredDimension;
        private Point? _dimensionStartPoint;
        private Point? _dimensionEndPoint;
        private Guid? _dimensionStartNodeId;
        private Guid? _dimensionEndNodeId;
        private DimensionAnchorInfo? _dimensionStartAnchor;
        private DimensionAnchorInfo? _dimensionEndAnchor;
        private DimensionAnchorInfo? _hoveredDimensionAnchor;
        private Guid? _highlightedItemId;
        private int _clickCount;
        private bool _isRenderPending;
        private bool _isLayoutDirty;
        /// <summary>
        /// Screen position of the press on the apex handle, used for the 3-pixel dead zone before a
        /// drag really starts.
        /// </summary>
        private Point _activeArcDragScreenStart;
        private bool _isActiveArcDragging;
        private double _lastViewportWidth;
        private double _lastViewportHeight;

        /// <summary>
        /// Clears both chord nodes and their created flags, the typed value and the flip flag. This
        /// returns the tool to its first step.
        /// </summary>
        private void ResetArcToolState()
        {
            _firstWallNode = null;
            _lastWallNode = null;
            _isFirstWallNodeNew = false;
            _isLastWallNodeNew = false;
            // The typed buffer is reset to the value from d.uc.hus(); digits are later appended to
            // it in HandleArcToolKey.
            _activeArcValue = d.uc.hus();
            _isArcRightClickFlipped = false;
        }

        private bool CancelArcTool(MainViewModel viewModel)
        {
            // With no chord node placed there is nothing to undo, so nothing is changed and false
            // is returned.
            if (_firstWallNode == null && _lastWallNode == null) return false;

            if (viewModel.CurrentProject != null)
            {
                // Only nodes the tool itself created are candidates for removal;
                // RemoveNodeIfUnused keeps any node another line still uses. The last node is
                // handled before the first.
                if (_isLastWallNodeNew && _lastWallNode != null)
                    RemoveNodeIfUnused(_lastWallNode, viewModel.CurrentProject);

                if (_isFirstWallNodeNew && _firstWallNode != null)
                    RemoveNodeIfUnused(_firstWallNode, viewModel.CurrentProject);

                UpdateProjectGeometry(viewModel.CurrentProject);
                viewModel.MarkAsModified();
            }

            ResetArcToolState();
            ReleaseMouseCapture();
            // The status text is reset only if the arc tool is still the active tool.
            if (viewModel.IsNewArcToolActive)
                viewModel.StatusMessage = d.uc.ibu();
            return true;
        }

        /// <summary>
        /// Resolves what the cursor should stick to, in strict priority order, and returns the
        /// first match. The order is: plan nodes on the active plane, node or dimension hits from
        /// the snap engine, opening edges, the engine's opening, midpoint or line hits, midpoints
        /// or apexes of visible lines, the nearest point on a wall body, and finally underlay
        /// endpoints. Dimensions are skipped while any geometry-creating tool is active. If nothing
        /// matches, the result is SnapType.None with the raw point.
        /// </summary>
        private SnapResult TryResolveSnapTarget(Point worldPoint, double scale, ProjectDocument project)
        {
            if (project == null)
            {
                return new SnapResult { Type = SnapType.None, WorldPoint = worldPoint };
            }

            var activePlaneId = GetActivePlaneId(project);
            var vmForWall = DataContext as MainViewModel;
            var isCreatingGeometry = vmForWall != null &&
                (vmForWall.IsNewLineToolActive || vmForWall.IsNewArcToolActive ||
                 vmForWall.IsNewRectToolActive || vmForWall.IsNewNodeToolActive);

            // 1. Первый приоритет — реальные узлы плана
            double snapRadiusWorld = Math.Max(14.0 / Math.Max(scale, 0.01), 80.0);
            if (project.Nodes != null)
            {
                NodeModel closestNode = null;
                double minNodeDist = double.MaxValue;
                foreach (var node in project.Nodes)
                {
                    if (!IsPlaneMatch(node.PlaneId, activePlaneId, project)) continue;
                    // Every node within the radius is compared, so the closest one wins, not the
                    // first one found.
                    double dist = Math.Sqrt(Math.Pow(worldPoint.X - node.X, 2) + Math.Pow(worldPoint.Y - node.Y, 2));
                    if (dist <= snapRadiusWorld && dist < minNodeDist)
                    {
                        minNodeDist = dist;
                        closestNode = node;
                    }
                }

                if (closestNode != null)
                {
                    return new SnapResult { Type = SnapType.Node, SnappedItem = closestNode, WorldPoint = new Point(closestNode.X, closestNode.Y) };
                }
            }

            // 2. Основни снапинг
            var standardResult = _snapEngine.ProcessSnap(worldPoint, scale, project, null, null);
            if (standardResult.Type != SnapType.None && IsItemOnActivePlane(standardResult.SnappedItem, project))
            {
                if (standardResult.Type == SnapType.Node || (!isCreatingGeometry && standardResult.Type == SnapType.Dimension))
                    return standardResult;
            }

            var visibleLines = GetActivePlaneLines(project);

            // 3. Отвори (пре Line снапинга)
            foreach (var line in visibleLines)
            {
                // The wall must lie within reach of the cursor before its openings are tested;
                // tProj is the distance along the wall from its start node.
                if (!TryProjectOntoWall(line, worldPoint, snapRadiusWorld, out _, out var dirX, out var dirY, out var tProj, out _))
                    continue;
                if (line.Openings == null || line.Openings.Count == 0)
                    continue;

                foreach (var opening in line.Openings)
                {
                    double start = opening.DistanceFromStart;
                    double end = opening.DistanceFromStart + opening.Width;
                    // The opening span is widened by the snap radius on both sides, and the snap
                    // goes to the nearer edge. For an opening at 100 with width 90 and tProj 170,
                    // the span is 100 to 190, and 170 is closer to 190, so the snap lands on edge
                    // 190. The first opening that matches is returned.
                    if (tProj >= start - snapRadiusWorld && tProj <= end + snapRadiusWorld)
                    {
                        double nearestEdge = Math.Abs(tProj - start) <= Math.Abs(tProj - end) ? start : end;
                        // On an arc wall the edge is placed along the curve; on a straight wall it
                        // is placed along the unit direction from the start node.
                        Point snapPos = line.TryGetArcMetrics(out var snapArc)
                            ? snapArc.GetPointAtDistance(nearestEdge, 0)
                            : new Point(line.StartNode.X + dirX * nearestEdge, line.StartNode.Y + dirY * nearestEdge);
                        return new SnapResult { Type = SnapType.Opening, SnappedItem = opening, WorldPoint = snapPos };
                    }
                }
            }

            // 4. Линије / средишта лукова
            if (standardResult.Type == SnapType.Opening || standardResult.Type == SnapType.Midpoint || standardResult.Type == SnapType.Line)
            {
                if (IsItemOnActivePlane(standardResult.SnappedItem, project))
                    return standardResult;
            }

            LineModel closestArc = null;
            var snapPoint = worldPoint;
            double minArcDist = double.MaxValue;

            foreach (var line in visibleLines)
            {
                if (line.StartNode == null || line.EndNode == null)
                    continue;

                // For an arc the snap midpoint is its apex rather than the chord midpoint. The
                // first line whose midpoint lies within the radius is returned immediately.
                Point mid = line.TryGetArcMetrics(out var arcMid)
                    ? arcMid.Apex
                    : new Point((line.StartNode.X + line.EndNode.X) / 2.0, (line.StartNode.Y + line.EndNode.Y) / 2.0);
                double dMid = Math.Sqrt(Math.Pow(worldPoint.X - mid.X, 2) + Math.Pow(worldPoint.Y - mid.Y, 2));
                if (dMid <= snapRadiusWorld)
                    return new SnapResult { Type = SnapType.Midpoint, SnappedItem = line, WorldPoint = mid };

                if (!TryProjectOntoWall(line, worldPoint, snapRadiusWorld, out double lineLength, out double dirX, out double dirY, out var tProj, out var dNorm))
                    continue;

                // Only projections that fall between the wall ends count, and among those the
                // smallest distance from the axis wins.
                if (tProj >= 0 && tProj <= lineLength && dNorm < minArcDist)
                {
                    minArcDist = dNorm;
                    closestArc = line;
                    snapPoint = line.TryGetArcMetrics(out var arcLine)
                        ? arcLine.GetPointAtDistance(tProj, 0)
                        : new Point(line.StartNode.X + (dirX * tProj), line.StartNode.Y + (dirY * tProj));
                }
            }

            if (closestArc != null)
                return new SnapResult { Type = SnapType.Line, SnappedItem = closestArc, WorldPoint = snapPoint };

            // 5. Underlay фалбек (само при креирању геометрије)
            if (isCreatingGeometry)
            {
                var underlayLines = GetUnderlayLines(project);
                foreach (var line in underlayLines)
                {
                    if (line.StartNode != null && Math.Sqrt(Math.Pow(worldPoint.X - line.StartNode.X, 2) + Math.Pow(worldPoint.Y - line.StartNode.Y, 2)) <= snapRadiusWorld)
                        return new SnapResult { Type = SnapType.Node, SnappedItem = line.StartNode, WorldPoint = new Point(line.StartNode.X, line.StartNode.Y) };
                    if (line.EndNode != null && Math.Sqrt(Math.Pow(worldPoint.X - line.EndNode.X, 2) + Math.Pow(worldPoint.Y - line.EndNode.Y, 2)) <= snapRadiusWorld)
                        return new SnapResult { Type = SnapType.Node, SnappedItem = line.EndNode, WorldPoint = new Point(line.EndNode.X, line.EndNode.Y) };
                }
            }

            return new SnapResult { Type = SnapType.None, WorldPoint = worldPoint };
        }

        /// <summary>
        /// Projects a point onto a wall's reference line and reports whether it lies within half
        /// the thickness plus the snap radius. The reference line is shifted from the axis by half
        /// the thickness according to Alignment and the cached inward sign. For a straight wall
        /// tProj is not clamped, so it can be negative or exceed wallLength; callers check that
        /// range themselves.
        /// </summary>
        private static bool TryProjectOntoWall(LineModel line, Point worldPoint, double snapRadiusWorld,
            out double wallLength, out double dirX, out double dirY, out double tProj, out double normalDist)
        {
            tProj = normalDist = dirX = dirY = wallLength = 0;
            if (line.StartNode == null || line.EndNode == null) { dirY = dirX = wallLength = 0; return false; }

            int inward = line.CachedInwardSign >= 0 ? 1 : -1;
            double offset = line.Alignment switch
            {
                BlockAlignment.Exterior => inward * (line.Thickness / 2.0),
                BlockAlignment.Interior => -inward * (line.Thickness / 2.0),
                _ => 0,
            };

            if (line.TryGetArcMetrics(out var arc))
            {
                // For arcs, wallLength is the arc length and tProj is measured along the curve;
                // the direction returned is the tangent at that distance.
                wallLength = arc.ArcLength;
                if (!ArcGeometryHelper.TryProjectOntoArc(in arc, worldPoint, snapRadiusWorld, out tProj, out var signedDist, out _))
                    return false;

                var (tx, ty) = arc.GetTangentAtDistance(tProj);
                dirX = tx;
                dirY = ty;
                normalDist = Math.Abs(signedDist - offset);
                // For a thickness of 200 and a radius of 80, any point up to 180 from the
                // reference line is accepted.
                return normalDist <= Math.Max(line.Thickness / 2.0 + snapRadiusWorld, snapRadiusWorld);
            }

            double dx = line.EndNode.X - line.StartNode.X;
            double dy = line.EndNode.Y - line.StartNode.Y;
            wallLength = Math.Sqrt(dx * dx + dy * dy);
            // Walls shorter than 0.1 have no usable direction and are rejected before dividing by
            // the length.
            if (wallLength < 0.1) { dirY = dirX = 0; return false; }

            dirX = dx / wallLength;
            dirY = dy / wallLength;
            // (dirY, -dirX) is the direction rotated a quarter turn clockwise, so normalDist is
            // measured on that side before the alignment offset is subtracted.
            double normalX = dirY;
            double normalY = -dirX;
            tProj = (worldPoint.X - line.StartNode.X) * dirX + (worldPoint.Y - line.StartNode.Y) * dirY;
            normalDist = Math.Abs(((worldPoint.X - line.StartNode.X) * normalX + (worldPoint.Y - line.StartNode.Y) * normalY) - offset);
            return normalDist <= Math.Max(line.Thickness / 2.0 + snapRadiusWorld, snapRadiusWorld);
        }

        /// <summary>
        /// Copies an opening's placement, size, elevation and kinds onto every other instance in
        /// the visible lines that shares its Id. The instance passed in is skipped by reference
        /// comparison.
        /// </summary>
        private static void SyncOpeningCopies(OpeningModel opening, ProjectDocument? project)
        {
            if (project == null) return;

            foreach (var line in GetVisibleLines(project))
            {
                if (line.Openings != null)
                {
                    foreach (var op in line.Openings)
                    {
                        if (op.Id == opening.Id && (object)op != opening)
                        {
                            op.DistanceFromStart = opening.DistanceFromStart;
                            op.Width = opening.Width;
                            op.Height = opening.Height;
                            op.Elevation = opening.Elevation;
                            op.Type = opening.Type;
                            op.DoorKind = opening.DoorKind;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the shared GetConstrainedWallPoint as if the line tool were drawing from the first
        /// arc node. _wallStart and the length input are swapped in temporarily. While the second
        /// node is missing, the typed arc value acts as the length. The finally block restores both
        /// fields even if the call throws.
        /// </summary>
        private Point GetArcChordPoint(Point worldPoint, MainViewModel viewModel)
        {
            var previousWallStart = _wallStart;
            var previousLengthInput = _lengthInputValue;
            try
            {
                _wallStart = _firstWallNode;
                _lengthInputValue = _lastWallNode == null ? _activeArcValue : d.uc.hus();
                return GetConstrainedWallPoint(worldPoint, viewModel);
            }
            finally
            {
                _wallStart = previousWallStart;
                _lengthInputValue = previousLengthInput;
            }
        }

        /// <summary>
        /// Turns a cursor position into a signed sagitta for the chord between the two placed
        /// nodes. It returns 0 when either node is missing or the chord is shorter than 10. A typed
        /// positive number takes precedence over the cursor. Next comes a node snap other than the
        /// chord ends. Otherwise, unless Alt is held, the cursor-derived value is snapped.
        /// </summary>
        private double ComputeArcSagitta(Point worldPoint, MainViewModel viewModel)
        {
            if (_firstWallNode == null || _lastWallNode == null) return 0;
            var p1 = new Point(_firstWallNode.X, _firstWallNode.Y);
            var p2 = new Point(_lastWallNode.X, _lastWallNode.Y);
            double d = Math.Sqrt(Math.Pow(p2.X - p1.X, 2) + Math.Pow(p2.Y - p1.Y, 2));
            if (d < 10) return 0;

            double s = ArcGeometryHelper.ComputeSagittaFromThroughPoint(p1, p2, worldPoint, 300.0);
            // Only the side of the cursor is taken from the through-point sagitta here; values
            // within 0.01 of zero count as positive.
            int sign = s < -0.01 ? -1 : 1;

            if (!string.IsNullOrEmpty(_activeArcValue)
                && double.TryParse(_activeArcValue, out double inputR)
                && inputR > 0)
            {
                if (_isArcRightClickFlipped)
                {
                    // A sagitta greater than half the chord means the arc bulges past a
                    // semicircle, so the radius is converted on the major-arc branch.
                    bool isMajorArc = Math.Abs(s) > d * 0.5;
                    double signedS = ArcGeometryHelper.ComputeSagittaFromRadius(d, inputR, sign, isMajorArc);
                    return ArcGeometryHelper.ClampSagittaToMaxSweep(d, signedS, 300.0);
                }
                // Without the flip, the typed number is used directly as the sagitta magnitude on
                // the cursor's side.
                return ArcGeometryHelper.ClampSagittaToMaxSweep(d, sign * inputR, 300.0);
            }

            var sameAsNodes = TryResolveSnapTarget(worldPoint, _scale, viewModel.CurrentProject);
            if (sameAsNodes.Type == SnapType.Node && sameAsNodes.SnappedItem is NodeModel node &&
                node.Id != _firstWallNode.Id && node.Id != _lastWallNode.Id)
            {
                // Snapping to a third node gives an arc that passes exactly through that node.
                return ArcGeometryHelper.ComputeSagittaFromThroughPoint(p1, p2, sameAsNodes.WorldPoint, 300.0);
            }

            bool isAltPressed = System.Windows.Input.Keyboard.IsKeyDown(Key.LeftAlt) || System.Windows.Input.Keyboard.IsKeyDown(Key.RightAlt);
            if (!isAltPressed)
            {
                double stsArc = d * 0.5;
                // Semicircle snap: if the sagitta is within max(14/scale, 35) of half the chord,
                // it becomes exactly half. With a chord of 1000, scale 1 and s = 480, the gap is
                // 20, which is at most 35, so 500 is returned.
                if (Math.Abs(Math.Abs(s) - stsArc) <= Math.Max(14.0 / Math.Max(_scale, 0.01), 35.0))
                {
                    return sign * stsArc;
                }

                // The rounding step is half the grid step, or 25 when the grid step is not
                // positive, but never below 10. With a step of 25, s = 137 gives 137/25 = 5.48,
                // which rounds to 5, so s becomes 125.
                double magStep = Math.Max(10, (ProjectConstants.GridStep > 0 ? ProjectConstants.GridStep : 50.0) * 0.5);
                s = Math.Round(s / magStep) * magStep;
            }

            return ArcGeometryHelper.ClampSagittaToMaxSweep(d, s, 300.0);
        }

        /// <summary>
        /// Each click advances the tool one step: first node, then last node, then commit.
        /// </summary>
        private void HandleArcToolClick(MainViewModel viewModel, Point worldPoint)
        {
            if (viewModel.ActivePlane == null || viewModel.CurrentProject == null) return;

            if (_firstWallNode == null)
            {
                var snapped = GetArcChordPoint(worldPoint, viewModel);
                var snapResult = TryResolveSnapTarget(snapped, _scale, viewModel.CurrentProject);
                Point snappedWorld = snapResult.Type != SnapType.None ? snapResult.WorldPoint : snapped;

                // The undo snapshot is taken before the first node is created or a line is split,
                // so one undo step covers the whole arc.
                viewModel.SaveStateForUndo();
                _firstWallNode = ResolveWallNode(viewModel, snapResult, snappedWorld, out _isFirstWallNodeNew);
                EnsureNodeInProject(_firstWallNode, viewModel.CurrentProject);

                _activeArcValue = d.uc.hus();
                _isArcRightClickFlipped = false;

                if (_firstWallNode != null)
                {
                    // The mouse is captured only once a start node exists, so later moves keep
                    // reaching the canvas.
                    CaptureMouse();
                    viewModel.StatusMessage = d.uc.ibv();
                }
                InvalidateVisual();
            }
            else if (_lastWallNode == null)
            {
                var snapped = GetArcChordPoint(worldPoint, viewModel);
                var snapResult = TryResolveSnapTarget(snapped, _scale, viewModel.CurrentProject);
                Point snappedWorld = snapResult.Type != SnapType.None ? snapResult.WorldPoint : snapped;

                NodeModel? newNode;
                // With a typed value pending, a plain new node is created at the constrained point
                // and the snap target is ignored.
                if (!string.IsNullOrEmpty(_activeArcValue))
                {
                    newNode = CreateNode(

                        snapped.X,
                        snapped.Y,
                        viewModel.ActivePlane
                    );
                    _isLastWallNodeNew = newNode != null;
                }
                else
                    newNode = ResolveWallNode(viewModel, snapResult, snappedWorld, out _isLastWallNodeNew);

                // A second node that resolves to the first one is rejected, and the tool stays
                // waiting for the chord end.
                if (newNode != null && newNode.Id != _firstWallNode.Id)
                {
                    EnsureNodeInProject(newNode, viewModel.CurrentProject);
                    _lastWallNode = newNode;

                    _activeArcValue = d.uc.hus();
                    _isArcRightClickFlipped = false;

                    viewModel.StatusMessage = d.uc.ibw();
                }
                InvalidateVisual();
            }
            else
            {
                var modifiedArcPoint = ComputeArcSagitta(worldPoint, viewModel);
                CommitArc(viewModel, modifiedArcPoint);
            }
        }

        /// <summary>
        /// Chooses the node for a click: a node snap reuses or maps that node onto the active
        /// plane. A midpoint or line snap on the active plane splits that line at the point.
        /// Anything else creates a fresh node. isNew is true for splits and fresh nodes.
        /// </summary>
        private NodeModel? ResolveWallNode(MainViewModel viewModel, SnapResult snapResult, Point worldPoint, out bool isNew)
        {
            isNew = false;
            if (viewModel.ActivePlane == null) return null;

            if (snapResult.Type == SnapType.Node && snapResult.SnappedItem is NodeModel existingNode)
                return GetOrCreateNodeOnPlane(existingNode, viewModel.ActivePlane, out isNew);
            if (snapResult.Type == SnapType.Midpoint && snapResult.SnappedItem is LineModel jLine && IsPlaneMatch(jLine.PlaneId, viewModel.ActivePlane.Id, viewModel.CurrentProject))
            {
                isNew = true;
                return SplitLineAtPoint(jLine, worldPoint, viewModel.ActivePlane);
            }
            if (snapResult.Type == SnapType.Line && snapResult.SnappedItem is LineModel sLine && IsPlaneMatch(sLine.PlaneId, viewModel.ActivePlane.Id, viewModel.CurrentProject))
            {
                isNew = true;
                return SplitLineAtPoint(sLine, worldPoint, viewModel.ActivePlane);
            }
            isNew = true;
            return CreateNode(worldPoint.X, worldPoint.Y, viewModel.ActivePlane);
        }

        private void CommitArc(MainViewModel viewModel, double sagittaHeight)
        {
            if (_firstWallNode == null || _lastWallNode == null || viewModel.ActivePlane == null|| viewModel.CurrentProject == null) return;

            EnsureNodeInProject(_firstWallNode, viewModel.CurrentProject!);
            EnsureNodeInProject(_lastWallNode, viewModel.CurrentProject!);

            // Sagittas below 1 are treated as straight, so a plain wall is created instead of an
            // arc.
            if (Math.Abs(sagittaHeight) < 1.0)
            {
                CreateWall(_firstWallNode, _lastWallNode, null);
            }
            else
            {
                var wallPlane = _firstWallNode.Plane ?? viewModel.ActivePlane;
                // Wall properties are copied from the first suitable wall on the active plane;
                // with none available, only the block system is set.
                var templateLine = GetActivePlaneLines(viewModel.CurrentProject).FirstOrDefault(IsWallTemplateCandidate);

                var newLine = new LineModel
                {
                    StartNodeId = _firstWallNode.Id,
                    EndNodeId = _lastWallNode.Id,
                    StartNode = _firstWallNode,
                    EndNode = _lastWallNode,
                    PlaneId = wallPlane.Id,
                    Plane = wallPlane
                };

                newLine.AttachedNodes.Add(_firstWallNode);
                newLine.AttachedNodes.Add(_lastWallNode);

                if (templateLine != null)
                {
                    CopyWallProperties(templateLine, newLine);
                    // The angular constraint copied from the template is cleared.
                    newLine.AngularType = AngularConstraint.None;
                }
                else
                {
                    newLine.BlockSystem = WallBlockSystem.Ralmebex;
                }

                // The stored sagitta is rounded to one decimal place.
                newLine.ArcSagitta = Math.Round(sagittaHeight, 1);

                viewModel.CurrentProject!.Lines.Add(newLine);
                // Elevations are recalculated and geometry rebuilt after adding the line, before
                // the project is marked modified.
                viewModel.CurrentProject.RecalculatePlaneElevationsAndLeveling();
                UpdateProjectGeometry(viewModel.CurrentProject);
                viewModel.MarkAsModified();
            }

            ResetArcToolState();
            ReleaseMouseCapture();
            viewModel.StatusMessage = d.uc.ibx();
            InvalidateVisual();
        }

        /// <summary>
        /// Handles keys only while an arc is in progress and returns true when the key was
        /// consumed. Digits from either row append to the typed value and Backspace removes its
        /// last character.
        /// </summary>
        private bool HandleArcToolKey(MainViewModel viewModel, KeyEventArgs key)
        {
            if (_firstWallNode == null) return false;

            if (_lastWallNode != null)
            {
                // Tab and R are taken only in the third step, where they switch how the typed
                // number is read.
                if (key.Key == Key.Tab || key.Key == Key.R)
                {
                    _isArcRightClickFlipped = !_isArcRightClickFlipped;
                    InvalidateVisual();
                    key.Handled = true;
                    return true;
                }
            }

            bool handled = false;
            if (key.Key >= Key.D0 && key.Key <= Key.D9)
            {
                _activeArcValue += (key.Key - Key.D0).ToString();
                handled = true;
            }
            else if (key.Key >= Key.NumPad0 && key.Key <= Key.NumPad9)
            {
                _activeArcValue += (key.Key - Key.NumPad0).ToString();
                handled = true;
            }
            else if (key.Key == Key.Back && _activeArcValue.Length > 0)
            {
                _activeArcValue = _activeArcValue.Substring(0, _activeArcValue.Length - 1);
                handled = true;
            }


            if (handled)
            {
                var mousePos = Mouse.GetPosition(this);
                // Screen to world: the Y axis is flipped around the origin. With origin (400,
                // 300), scale 0.5 and the mouse at (500, 200), the world point is (200, 200).
                var worldPoint = new Point((mousePos.X - _origin.X) / _scale, (_origin.Y - mousePos.Y) / _scale);
                // The ghost preview follows the constrained chord point in the second step and the
                // raw cursor in the third.
                _arcGhostEndpoint = _lastWallNode == null ? GetArcChordPoint(worldPoint, viewModel) : worldPoint;
                InvalidateVisual();
                key.Handled = true;
                return true;
            }

            // Enter with a typed value acts as the click for the current step: it places the chord
            // end or commits the arc.
            if (key.Key == Key.Enter && _activeArcValue.Length > 0)
            {
                var mousePos = Mouse.GetPosition(this);
                var worldPoint = new Point((mousePos.X - _origin.X) / _scale, (_origin.Y - mousePos.Y) / _scale);

                if (_lastWallNode == null)
                {
                    HandleArcToolClick(viewModel, worldPoint);
                }
                else
                {
                    var modifiedArcPoint = ComputeArcSagitta(worldPoint, viewModel);
                    CommitArc(viewModel, modifiedArcPoint);
                }
                key.Handled = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the selected arc only when it lies on the active plane and the point is within
        /// 11 screen pixels of its apex handle.
        /// </summary>
        private LineModel? HitTestArcSagittaHandle(MainViewModel viewModel, Point screenPoint)
        {
            if (!(viewModel.SelectedItem is LineModel selectedLine) || !selectedLine.IsArc)
                return null;
            if (!IsItemOnActivePlane(selectedLine, viewModel.CurrentProject))
                return null;
            if (!selectedLine.TryGetArcMetrics(out var arc))
                return null;

            // Ручка сагите је на врху лука.
            var apex = WorldToScreen(arc.Apex);
            if (Math.Sqrt(Math.Pow(screenPoint.X - apex.X, 2) + Math.Pow(screenPoint.Y - apex.Y, 2)) > 11.0)
                return null;

            return selectedLine;
        }

        /// <summary>
        /// Starts a potential apex drag but takes no undo snapshot yet, so a plain click on the
        /// handle leaves history untouched.
        /// </summary>
        private bool TryBeginArcSagittaDrag(MainViewModel viewModel, Point screenPoint)
        {
            var targetLine = HitTestArcSagittaHandle(viewModel, screenPoint);
            if (targetLine == null) return false;

            _activeArcLine = targetLine;
            _originalArcSagitta = targetLine.ArcSagitta;
            _isArcHistorySaved = false;
            _activeArcDragScreenStart = screenPoint;
            _isActiveArcDragging = false;
            CaptureMouse();
            InvalidateVisual();
            return true;
        }

        /// <summary>
        /// Returns true for every move while an apex drag is active, so the caller treats the move
        /// as consumed even inside the dead zone.
        /// </summary>
        private bool UpdateArcSagittaDrag(MainViewModel viewModel, Point worldPoint, MouseEventArgs e)
        {
            if (_activeArcLine == null) return false;

            if (!_isActiveArcDragging)
            {
                var currScreenPos = e.GetPosition(this);
                // Movement under 3 pixels on both axes is ignored; the first larger move starts
                // the drag and saves undo once.
                if (Math.Abs(currScreenPos.X - _activeArcDragScreenStart.X) < 3.0 &&
                    Math.Abs(currScreenPos.Y - _activeArcDragScreenStart.Y) < 3.0)
                {
                    return true;
                }
                _isActiveArcDragging = true;
                if (!_isArcHistorySaved)
                {
                    viewModel.SaveStateForUndo();
                    _isArcHistorySaved = true;
                }
            }

            if (_activeArcLine.StartNode == null || _activeArcLine.EndNode == null) return true;

            _arcGhostEndpoint = worldPoint;
            var p1 = new Point(_activeArcLine.StartNode.X, _activeArcLine.StartNode.Y);
            var p2 = new Point(_activeArcLine.EndNode.X, _activeArcLine.EndNode.Y);
            double chordLen = _activeArcLine.ChordLength;
            double sagitta = ArcGeometryHelper.ComputeSagittaFromThroughPoint(p1, p2, worldPoint, 300.0);

            bool isAlt = Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt);

            // Snapping mirrors ComputeArcSagitta with a slightly tighter semicircle tolerance,
            // max(12/scale, 30). It is skipped under Alt or for sagittas below 1.
            if (!isAlt && Math.Abs(sagitta) >= 1.0)
            {
                int sign = sagitta >= 0 ? 1 : -1;
                double stsAbs = chordLen * 0.5;
                if (Math.Abs(Math.Abs(sagitta) - stsAbs) <= Math.Max(12.0 / Math.Max(_scale, 0.01), 30.0))
                {
                    sagitta = sign * stsAbs;
                }
                else
                {
                    double magStep = Math.Max(10, (ProjectConstants.GridStep > 0 ? ProjectConstants.GridStep : 50.0) * 0.5);
                    sagitta = Math.Round(sagitta / magStep) * magStep;
                }
            }

            // The new sagitta is applied only when every opening still fits the reshaped arc;
            // otherwise the arc keeps its last valid shape.
            if (_activeArcLine.ValidateAllOpeningsForSagitta(sagitta, _activeArcLine.CachedInwardSign, out var reason))
            {
                _activeArcLine.ArcSagitta = sagitta;
                UpdateProjectGeometry(viewModel.CurrentProject);
                InvalidateVisual();
            }

            return true;
        }

        private void EndArcSagittaDrag()
        {
            if (_activeArcLine == null) return;
            var finishedLine = _activeArcLine;
            // An edit counts only if the drag actually started and the sagitta moved by more than
            // 0.1.
            bool isModified = _isActiveArcDragging && Math.Abs(finishedLine.ArcSagitta - _originalArcSagitta) > 0.1;

            // Drag state is cleared before the final edit runs, so nothing that FinalizeArcEdit
            // triggers sees a drag as still active.
            _activeArcLine = null;
            _isArcHistorySaved = false;
            _isActiveArcDragging = false;

            ReleaseMouseCapture();

            if (isModified && DataContext is MainViewModel vm && vm.CurrentProject != null)
            {
                vm.RunPreservingSelection(() => FinalizeArcEdit(vm, finishedLine));
            }
            InvalidateVisual();
        }

        /// <summary>
        /// Builds a filled, closed outline for the part of a curved wall between distances astart
        /// and aend along it. Distances within 0.5 of either end use the precomputed corner points
        /// instead of points sampled on the faces.
        /// </summary>
        private StreamGeometry BuildArcSegmentGeometry(Wall2DPolygonInfo poly, double astart, double aend)
        {
            bool isAStart = astart <= 0.5;
            bool isAEnd = aend >= poly.Length - 0.5;
            var sPlus = isAStart ? poly.StartPlus : poly.GetPointAt(astart, poly.OffsetPlus);
            var ePlus = isAEnd ? poly.EndPlus : poly.GetPointAt(aend, poly.OffsetPlus);
            var eMinus = isAEnd ? poly.EndMinus : poly.GetPointAt(aend, poly.OffsetMinus);
            var sMinus = isAStart ? poly.StartMinus : poly.GetPointAt(astart, poly.OffsetMinus);

            // The sweep of the sub-range is its length divided by the radius. For example, 1000 on
            // radius 2000 gives 0.5 rad. With a radius of 1 or less, the whole arc's sweep is
            // used.
            double swep = poly.Arc.Radius > 1.0 ? Math.Abs(aend - astart) / poly.Arc.Radius : Math.Abs(poly.Arc.SweepAngleRad);

            var arcPlus = SampleArcFace(poly.Arc.Center, poly.GetFaceRadius(+1), sPlus, ePlus, poly.Arc.IsCounterClockwise, swep);
            var arcMinus = SampleArcFace(poly.Arc.Center, poly.GetFaceRadius(-1), sMinus, eMinus, poly.Arc.IsCounterClockwise, swep);

            var geo = new StreamGeometry();
            using (var gCtx = geo.Open())
            {
                // The outline runs forward along the plus face and back along the minus face,
                // closing the ring.
                gCtx.BeginFigure(arcPlus[0], isFilled: true, isClosed: true);
                for (int j = 1; j < arcPlus.Count; j++)
                    gCtx.LineTo(arcPlus[j], true, true);
                for (int j = arcMinus.Count - 1; j >= 0; j--)
                    gCtx.LineTo(arcMinus[j], true, true);
            }
            // Freezing makes the geometry read-only and lets WPF share it across threads.
            geo.Freeze();
            return geo;
        }

        /// <summary>
        /// Draws only the two long faces of a wall segment, with no end caps. Straight segments
        /// take their corners from GetStraightSegmentCorners, and curved ones are sampled as in
        /// BuildArcSegmentGeometry.
        /// </summary>
        private void DrawWallSegmentFaces(DrawingContext dc, Pen pen, Wall2DPolygonInfo poly, double astart, double aend)
        {
            if (!poly.IsArc)
            {
                var (sPlus, ePlus, eMinus, sMinus) = GetStraightSegmentCorners(poly, astart, aend);
                dc.DrawLine(pen, sPlus, ePlus);
                dc.DrawLine(pen, sMinus, eMinus);
            }
            else
            {
                bool isAStart = astart <= 0.5;
                bool isAEnd = aend >= poly.Length - 0.5;
                var sPlus = isAStart ? poly.StartPlus : poly.GetPointAt(astart, poly.OffsetPlus);
                var ePlus = isAEnd ? poly.EndPlus : poly.GetPointAt(aend, poly.OffsetPlus);
                var sMinus = isAStart ? poly.StartMinus : poly.GetPointAt(astart, poly.OffsetMinus);
                var eMinus = isAEnd ? poly.EndMinus : poly.GetPointAt(aend, poly.OffsetMinus);

                double swep = poly.Arc.Radius > 1.0 ? Math.Abs(aend - astart) / poly.Arc.Radius : Math.Abs(poly.Arc.SweepAngleRad);
                var arcPlus = SampleArcFace(poly.Arc.Center, poly.GetFaceRadius(+1), sPlus, ePlus, poly.Arc.IsCounterClockwise, swep);
                var arcMinus = SampleArcFace(poly.Arc.Center, poly.GetFaceRadius(-1), sMinus, eMinus, poly.Arc.IsCounterClockwise, swep);

                DrawPolyline(dc, pen, arcPlus);
                DrawPolyline(dc, pen, arcMinus);
            }
        }

        /// <summary>
        /// Draws the wall axis in screen space: a straight wall is one line between its axis ends,
        /// and an arc is its sampled points converted point by point.
        /// </summary>
        private void DrawWallAxis(DrawingContext dc, Pen pen, Wall2DPolygonInfo poly)
        {
            if (!poly.IsArc)
            {
                dc.DrawLine(pen, WorldToScreen(poly.StartAxis), WorldToScreen(poly.EndAxis));
            }
            else
            {
                // арц — само axis-линија
                var geom = poly.Arc;
                var axis = ArcGeometryHelper.SampleArcPoints(in geom, 0, 2.5, true, true);
                var worldPts = new List<Point>(axis.Count);
                foreach (var p in axis) worldPts.Add(WorldToScreen(p));
                DrawPolyline(dc, pen, worldPts);
            }
        }
    }
}
