using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Threading;
using DaltaZo.Core.Models;
using DaltaZo.Helpers;
using DaltaZo.Models;
using DaltaZo.Services.Cad2D;

namespace DaltaZo.Views
{
    /// <summary>
    /// The 2D plan canvas: shared fields, state and helpers of the partial pieces.
    /// </summary>
    public partial class CadCanvas : Canvas
    {

        // ---- View transform: world millimetres to screen pixels ----
        // _pixelsPerMm is the scale (pixels per millimetre), _offset the screen position of the world origin
        // (centred on the first layout); world Y points up, screen Y down. The pieces
        // name them in several ways.
        private double _pixelsPerMm = 0.1;
        private double _scale { get => _pixelsPerMm; set => _pixelsPerMm = value; }
        private double _currentZoom { get => _pixelsPerMm; set => _pixelsPerMm = value; }
        private double _viewScale => _pixelsPerMm;
        private Point _origin { get => _offset; set => _offset = value; }
        private Point _panOffset { get => _offset; set => _offset = value; }
        private Point _viewOrigin => _offset;
        private Point _translateTransform => _offset;
        /// <summary>Set once the first non-empty size has centred the view.</summary>
        private bool _isViewCentred;
        private Point _panStart;

        private Point ToScreen(Point world) => new Point(world.X * _pixelsPerMm + _offset.X, _offset.Y - world.Y * _pixelsPerMm);
        private Point ToWorld(Point screen) => new Point((screen.X - _offset.X) / _pixelsPerMm, (_offset.Y - screen.Y) / _pixelsPerMm);

        // ---- Cursor ----
        /// <summary>Last cursor position in world coordinates (after snapping).</summary>
        private Point _fleetingCursor;
        private Point _currentMouse { get => _fleetingCursor; set => _fleetingCursor = value; }
        private Point _lastRenderedMousePos { get => _fleetingCursor; set => _fleetingCursor = value; }
        private Point _previewPoint { get => _fleetingCursor; set => _fleetingCursor = value; }
        /// <summary>Last world point under the cursor used by the dimension preview.</summary>
        private Point _dimPreviewPoint;
        /// <summary>The snapped item shown by the snap marker (its kind is _snapType).</summary>
        private object _snappedItem { get => _snapItem; set => _snapItem = value; }
        /// <summary>Hovered element (node, line, opening or dimension).</summary>
        private object _hoveredItem;
        private OpeningModel _hoveredOpening => _hoveredItem as OpeningModel;
        private object _lastHover => _hoveredItem;
        private LineModel _hoveredSpecialLine;

        // ---- Selection ----
        /// <summary>The multi-selection: nodes, lines, openings and dimensions.</summary>
        private List<object> _selectedVisualElements => _selectableItems;
        private List<object> _selectedItems => _selectableItems;
        private List<object> _lassoNodes => _selectableItems;
        private List<object> _multiSelectedDimensions => _selectableItems;
        private List<object> _selectedOpenings => _selectableItems;
        /// <summary>Screen start and rectangle of a band selection.</summary>
        private Point? _bandSelectionStart;
        private Rect _bandSelectionRect;
        private Point? _selectionBoxStart { get => _bandSelectionStart; set => _bandSelectionStart = value; }
        private Point? _bandSelectStart { get => _bandSelectionStart; set => _bandSelectionStart = value; }
        private Rect _selectionBox { get => _bandSelectionRect; set => _bandSelectionRect = value; }
        private Rect _bandSelectRect { get => _bandSelectionRect; set => _bandSelectionRect = value; }
        /// <summary>The selected item whose property changes are observed.</summary>
        private INotifyPropertyChanged _observedSelectedItem;
        /// <summary>Distance of the selected opening, to shift its dimensions when it moves.</summary>
        private double _selectedOpeningDistance;
        /// <summary>Held while the selection is rewired, so the raised changes are ignored.</summary>
        private bool _isRewiringSelection;
        /// <summary>Held while the constraint solver moves nodes.</summary>
        private bool _isSolvingConstraints;

        // ---- Drawing tools ----
        /// <summary>Start node of the line being drawn, and whether it was created for it.</summary>
        private NodeModel _drawLineStartNode;
        private bool _isExistingTempLineStart;
        private NodeModel _lineStartNode { get => _drawLineStartNode; set => _drawLineStartNode = value; }
        private NodeModel _tempLineStart { get => _drawLineStartNode; set => _drawLineStartNode = value; }
        private NodeModel _startNode { get => _drawLineStartNode; set => _drawLineStartNode = value; }
        private bool _lineStartNodeIsNew { get => _isExistingTempLineStart; set => _isExistingTempLineStart = value; }
        /// <summary>First corner of the rectangle being drawn (world).</summary>
        private Point? _rectFirstCorner;
        private Point? _rectStartPoint { get => _rectFirstCorner; set => _rectFirstCorner = value; }
        private Point? _dimRectStart { get => _rectFirstCorner; set => _rectFirstCorner = value; }
        /// <summary>Typed rectangle sizes; _isTypingRectHeight true while the height is typed.</summary>
        private bool _isTypingRectHeight;
        private bool _isDimRectDimsActive { get => _isTypingRectHeight; set => _isTypingRectHeight = value; }
        private string _dynamicInputWidth = string.Empty;
        private string _dynamicInputHeight = string.Empty;
        private string _dimInputRectX { get => _dynamicInputWidth; set => _dynamicInputWidth = value; }
        private string _dimInputRectY { get => _dynamicInputHeight; set => _dynamicInputHeight = value; }
        /// <summary>Typed length of the line being drawn.</summary>
        private string _measurementVal = string.Empty;
        private string _dimInputLength { get => _measurementVal; set => _measurementVal = value; }
        private string _inputBuffer { get => _measurementVal; set => _measurementVal = value; }
        private string _manualLengthBuffer => _measurementVal;
        private string _lengthInputValue = string.Empty;
        /// <summary>Typed value of the arc tool (chord length, then sagitta or radius).</summary>
        private string _activeArcValue = string.Empty;
        private string _arcInputBuffer { get => _activeArcValue; set => _activeArcValue = value; }
        private bool _isInputModeSagitta;
        private Point? _arcGhostEndpoint;
        private NodeModel _arcStartNode { get => _firstWallNode; set => _firstWallNode = value; }
        private NodeModel _arcEndNode { get => _lastWallNode; set => _lastWallNode = value; }
        private NodeModel _arcMidNode;
        private LineModel _arcToolStartLine;
        private LineModel _arcToolEndLine;
        private bool _isDraggingArc { get => _isActiveArcDragging; set => _isActiveArcDragging = value; }
        /// <summary>The bend of the arc when its sagitta drag began (Escape puts it back).</summary>
        private double _dragStartSagitta { get => _originalArcSagitta; set => _originalArcSagitta = value; }
        /// <summary>Start positions of the dragged node and of the nodes moved with it.</summary>
        private Dictionary<Guid, Point> _adjacencyNodes => _wallNodesCaptured;

        // ---- Constraint tools ----
        /// <summary>First line and first node picked by a two-pick constraint.</summary>
        private LineModel _constraintFirstLine;
        private NodeModel _constraintFirstNode;
        private LineModel _dimLines { get => _constraintFirstLine; set => _constraintFirstLine = value; }
        private NodeModel _snapNodeA { get => _constraintFirstNode; set => _constraintFirstNode = value; }
        private bool _isProcessingQuickConstraint;
        /// <summary>A typed length holds the end of the next line segment off snap targets.</summary>
        private string _hoverConstraintFixId { get => _measurementVal; set => _measurementVal = value; }
        /// <summary>Constraint icons drawn in the last render pass (the hover targets), and the hovered one.</summary>
        private readonly List<AngularIconHit> _angularIcons = new();
        private IEnumerable<ConstraintHandleInfo> _hoverTargets => _angularIcons;
        private ConstraintHandleInfo _hoveredConstraintHandle;
        private ConstraintHandleInfo _hoveredConstraint { get => _hoveredConstraintHandle; set => _hoveredConstraintHandle = value; }

        // ---- Moving with the select tool ----
        private NodeModel _movingNode;
        private LineModel _movingLine;
        private OpeningModel _movingOpening;
        private DimensionModel _movingDimension;
        private LineModel _movingOpeningLine;
        private double _movingOpeningDistance;
        private bool _isMoving;
        private bool _canUndoMove;
        private Point _moveStartScreenPos;
        private Point _moveStartMouse;
        private Point _moveStartNodePos;
        private Point _moveLineStartMouse;
        private Point _moveLineStartNodePos;
        private Point _moveLineEndNodePos;
        private double _moveLineActualShiftX;
        private double _moveLineActualShiftY;
        private Point _moveOpeningStartMouse;
        private double _moveOpeningStartDist;
        private bool _isReadyToMoveDimension;
        /// <summary>Positions at drag start: nodes, dimension lengths, and nodes moved with a node.</summary>
        private readonly Dictionary<Guid, Point> _nodesSnapshot = new();
        private readonly Dictionary<Guid, double> _dimensionsSnapshot = new();
        private readonly Dictionary<Guid, Point> _wallNodesCaptured = new();
        private readonly Dictionary<Guid, Point> _dragNodeOriginalPositions = new();
        /// <summary>The arc whose sagitta handle is dragged (the uncalled line drag OnDragDeleteWall also writes it).</summary>
        private LineModel _draggingLine { get => _activeArcLine; set => _activeArcLine = value; }
        private Point _dragStartNode1;
        private Point _dragStartNode2;
        /// <summary>The nodes dragged by the select tool: a node, or the two ends of a line.</summary>
        private NodeModel _draggedFirstNode => _movingNode ?? _movingLine?.StartNode;
        private NodeModel _draggedSecondNode => _movingLine?.EndNode;
        private Point _dragStartMouse;
        private object _jointPivot;
        private readonly Dictionary<Guid, double> _chainResizeCache = new();
        /// <summary>The dimension whose typed value resizes the plan (its two ends seed the chains).</summary>
        private DimensionModel _chainDimension;
        /// <summary>Held while lines are removed, so contour updates wait.</summary>
        private bool _isLoading;

        // ---- Dimensions ----
        /// <summary>Two-click dimension: the picked points, anchors, elements and wall lock.</summary>
        private Point? _twoClickStartPoint;
        private Point? _twoClickEndPoint;
        private Guid? _twoClickStartElementId;
        private Guid? _twoClickEndElementId;
        private DimensionAnchorInfo? _twoClickStartAnchor;
        private DimensionAnchorInfo? _twoClickEndAnchor;
        /// <summary>Anchor under the cursor shown by the snap marker.</summary>
        private DimensionAnchorInfo? _hoveredDimAnchor;
        private Guid? _twoClickLockedWallId;
        private int _twoClickLockedSideSign;
        /// <summary>The second point left the wall the first one locked to.</summary>
        private bool _twoClickLeftLockedWall;
        private Point? _twoClickDimStart { get => _twoClickStartPoint; set => _twoClickStartPoint = value; }
        private Point? _twoClickDimEnd { get => _twoClickEndPoint; set => _twoClickEndPoint = value; }
        private Point? _dimFirstPoint { get => _twoClickStartPoint; set => _twoClickStartPoint = value; }
        private Point? _dimSecondPoint { get => _twoClickEndPoint; set => _twoClickEndPoint = value; }
        private Guid? _twoClickDimStartElementId { get => _twoClickStartElementId; set => _twoClickStartElementId = value; }
        private Guid? _twoClickDimEndElementId { get => _twoClickEndElementId; set => _twoClickEndElementId = value; }
        private Guid? _dimStartElementId { get => _twoClickStartElementId; set => _twoClickStartElementId = value; }
        private Guid? _dimEndElementId { get => _twoClickEndElementId; set => _twoClickEndElementId = value; }
        private DimensionAnchorInfo? _twoClickDimStartInfo { get => _twoClickStartAnchor; set => _twoClickStartAnchor = value; }
        private DimensionAnchorInfo? _twoClickDimEndInfo { get => _twoClickEndAnchor; set => _twoClickEndAnchor = value; }
        private DimensionAnchorInfo? _dimStartAnchor { get => _twoClickStartAnchor; set => _twoClickStartAnchor = value; }
        private DimensionAnchorInfo? _dimEndAnchor { get => _twoClickEndAnchor; set => _twoClickEndAnchor = value; }
        private DimensionAnchorInfo? _hoverDimensionAnchor { get => _hoveredDimAnchor; set => _hoveredDimAnchor = value; }
        private Guid? _twoClickDimLockedWallLineId { get => _twoClickLockedWallId; set => _twoClickLockedWallId = value; }
        private int _twoClickDimLockedSideSign { get => _twoClickLockedSideSign; set => _twoClickLockedSideSign = value; }
        private bool _dimSnapEnabled = true;
        private LineModel _dimensionPickLine;
        private NodeModel _dimensionPickNode;
        /// <summary>The first picked point of the dimension tool.</summary>
        private Point? _dimPivot1 => _twoClickStartPoint;
        /// <summary>Held while a typed dimension value is applied.</summary>
        private bool _isApplyingDimValue;
        private bool _isApplyingDimensionValue { get => _isApplyingDimValue; set => _isApplyingDimValue = value; }
        /// <summary>Inline editor of a dimension value and the dimension it edits.</summary>
        private TextBox _dimEditor;
        private TextBox _inlineDimEditor
        {
            get
            {
                if (_dimEditor == null) CreateDimInlineEditor();
                return _dimEditor;
            }
        }
        private TextBox _dimensionEditBox => _inlineDimEditor;
        private TextBox _dimensionEditBoxHost => _dimEditor;
        private DimensionModel _editingDimension;
        private DispatcherTimer _caretBlinkTimer;
        private DimensionModel _caretBlinkDimension;
        /// <summary>A dimension whose typed value waits on the timer.</summary>
        private DispatcherTimer _pendingDimensionTimer;
        private DimensionModel _pendingDimension;

        /// <summary>
        /// Builds the face polygon of every line of the project that has both nodes, keyed by
        /// line id. The faces lie OffsetPlus and OffsetMinus along the right normal of the axis
        /// (Exterior/Interior alignment moves the body half a thickness to one side); where walls
        /// meet at a node, the neighbouring faces are cut at their crossing.
        /// </summary>
        public static Dictionary<Guid, Wall2DPolygonInfo> BuildProjectWallPolygons(ProjectDocument project)
        {
            var result = new Dictionary<Guid, Wall2DPolygonInfo>();
            if (project?.Lines == null) return result;

            var nodes = new Dictionary<Guid, NodeModel>();
            if (project.Nodes != null)
                foreach (var n in project.Nodes) nodes[n.Id] = n;

            foreach (var line in project.Lines)
            {
                var sn = line.StartNode ?? nodes.GetValueOrDefault(line.StartNodeId);
                var en = line.EndNode ?? nodes.GetValueOrDefault(line.EndNodeId);
                if (sn == null || en == null) continue;
                var info = CreateWallPolygon(line, new Point(sn.X, sn.Y), new Point(en.X, en.Y));
                if (info != null) result[line.Id] = info;
            }

            ResolveWallJunctions(result);
            return result;
        }

        private static Wall2DPolygonInfo CreateWallPolygon(LineModel line, Point start, Point end)
        {
            double dx = end.X - start.X, dy = end.Y - start.Y;
            double chord = Math.Sqrt(dx * dx + dy * dy);
            if (chord < 0.1) return null;

            double t = Math.Max(0.0, line.Thickness);
            int inward = line.CachedInwardSign >= 0 ? 1 : -1;
            // Same shift of the body as LineModel.GetWallRadialOffsets and TryProjectOntoWall.
            double shift = line.Alignment switch
            {
                BlockAlignment.Exterior => inward * (t / 2.0),
                BlockAlignment.Interior => -inward * (t / 2.0),
                _ => 0,
            };
            double offPlus = shift + t / 2.0, offMinus = shift - t / 2.0;
            double ux = dx / chord, uy = dy / chord;

            if (ArcGeometryHelper.TryCreateMetrics(start, end, line.ArcSagitta, out var arc))
            {
                return new Wall2DPolygonInfo
                {
                    Line = line, StartAxis = start, EndAxis = end, Length = arc.ArcLength, ChordLength = chord,
                    IsArc = true, Arc = arc, InwardSign = inward, Ux = ux, Uy = uy, Px = uy, Py = -ux,
                    OffsetPlus = offPlus, OffsetMinus = offMinus,
                    StartPlus = arc.GetPointAtAngle(arc.StartAngleRad, offPlus),
                    StartMinus = arc.GetPointAtAngle(arc.StartAngleRad, offMinus),
                    EndPlus = arc.GetPointAtAngle(arc.EndAngleRad, offPlus),
                    EndMinus = arc.GetPointAtAngle(arc.EndAngleRad, offMinus),
                };
            }

            double px = uy, py = -ux;
            return new Wall2DPolygonInfo
            {
                Line = line, StartAxis = start, EndAxis = end, Length = chord, ChordLength = chord,
                IsArc = false, InwardSign = inward, Ux = ux, Uy = uy, Px = px, Py = py,
                OffsetPlus = offPlus, OffsetMinus = offMinus,
                StartPlus = new Point(start.X + px * offPlus, start.Y + py * offPlus),
                StartMinus = new Point(start.X + px * offMinus, start.Y + py * offMinus),
                EndPlus = new Point(end.X + px * offPlus, end.Y + py * offPlus),
                EndMinus = new Point(end.X + px * offMinus, end.Y + py * offMinus),
            };
        }

        /// <summary>
        /// At each node shared by two or more walls of one plane, the wall ends are ordered by the
        /// angle of their direction away from the node; each end's counter-clockwise face is cut
        /// with the clockwise face of the next end at the crossing of the two face lines.
        /// Parallel faces (a wall running straight through) keep their square corners.
        /// </summary>
        private static void ResolveWallJunctions(Dictionary<Guid, Wall2DPolygonInfo> polygons)
        {
            var ends = new Dictionary<(Guid PlaneId, Guid NodeId), List<WallEnd>>();
            foreach (var wp in polygons.Values)
            {
                AddWallEnd(ends, wp, true);
                AddWallEnd(ends, wp, false);
            }

            foreach (var group in ends.Values)
            {
                if (group.Count < 2) continue;
                group.Sort((a, b) => a.AngleRad.CompareTo(b.AngleRad));
                for (int i = 0; i < group.Count; i++)
                {
                    var a = group[i];
                    var b = group[(i + 1) % group.Count];
                    // a's counter-clockwise face and b's clockwise face bound the sector between them.
                    CutFaces(a, a.CcwSideSign, b, b.CwSideSign);
                }
            }
        }

        private static void AddWallEnd(Dictionary<(Guid, Guid), List<WallEnd>> ends, Wall2DPolygonInfo wp, bool isStart)
        {
            var line = wp.Line;
            Guid nodeId = isStart ? line.StartNodeId : line.EndNodeId;
            double dirX, dirY;
            if (wp.IsArc)
            {
                var (rx, ry) = isStart ? wp.Arc.GetStartRayDirection() : wp.Arc.GetEndRayDirection();
                dirX = rx; dirY = ry;
            }
            else
            {
                dirX = isStart ? wp.Ux : -wp.Ux;
                dirY = isStart ? wp.Uy : -wp.Uy;
            }
            var end = new WallEnd(wp, isStart, dirX, dirY, Math.Atan2(dirY, dirX));
            var key = (line.PlaneId, nodeId);
            if (!ends.TryGetValue(key, out var list)) ends[key] = list = new List<WallEnd>();
            list.Add(end);
        }

        /// <summary>
        /// Crosses the face line of a on sideA with the face line of b on sideB (each taken as the
        /// tangent line at the node) and moves both corners there. Faces that are parallel, or
        /// that cross farther than four thicknesses from the node, keep their corners.
        /// </summary>
        private static void CutFaces(WallEnd a, int sideA, WallEnd b, int sideB)
        {
            Point pa = a.GetSidePoint(sideA), pb = b.GetSidePoint(sideB);
            double cross = a.DirX * b.DirY - a.DirY * b.DirX;
            if (Math.Abs(cross) < 1e-6) return;
            double s = ((pb.X - pa.X) * b.DirY - (pb.Y - pa.Y) * b.DirX) / cross;
            var p = new Point(pa.X + a.DirX * s, pa.Y + a.DirY * s);
            Point node = a.NodePoint;
            double reach = 4.0 * Math.Max(a.Wall.OffsetPlus - a.Wall.OffsetMinus, b.Wall.OffsetPlus - b.Wall.OffsetMinus);
            if (Math.Sqrt((p.X - node.X) * (p.X - node.X) + (p.Y - node.Y) * (p.Y - node.Y)) > Math.Max(reach, 1.0)) return;
            a.SetCorner(sideA, p);
            b.SetCorner(sideB, p);
        }

        /// <summary>A constraint icon drawn beside a line: where it is, its line(s) and action.</summary>
        private sealed class AngularIconHit : ConstraintHandleInfo
        {
        }
    }

    /// <summary>What a drag on the canvas moves.</summary>
    public enum DragMode
    {
        None,
    }

    /// <summary>A snap found by the canvas (kept in its snap history).</summary>
    public sealed class CadCanvasSnapResult : SnapResult
    {
    }
}
