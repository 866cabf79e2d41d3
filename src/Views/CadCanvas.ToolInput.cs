/*
 * Turns mouse and wheel input on the CAD canvas into view changes and drawing actions. Screen
 * points become world points through _panOffset and _currentZoom, with the Y axis flipped so world
 * Y grows upward. A left click goes first to the inline dimension editor on double-click, then to
 * rail/line capture, then to the drawing tools, and last to selection. Multi-click tools keep
 * their progress in fields between clicks: _tempLineStart for line chains and _rectStartPoint for
 * rectangles, with the mouse captured meanwhile. Mouse-up finishes whatever drag is pending,
 * releases capture and refreshes contour areas.
 */
using System.Linq;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DaltaZo.Core.Enums;
using DaltaZo.Constants;
using DaltaZo.Core.Models;
using DaltaZo.Core.Services;
using DaltaZo.Helpers;
using DaltaZo.Models;
using DaltaZo.Services.Cad2D;
using DaltaZo.ViewModels;

namespace DaltaZo.Views
{
    public partial class CadCanvas : System.Windows.Controls.Canvas
    {
        #region Tool Handlers

        /// <summary>
        /// Clears constraints rather than placing a node. With a hovered handle, it clears only the
        /// constraint kind of that handle. Without one, it clears every constraint of the line
        /// under the cursor and the links other lines hold to it. The undo snapshot is requested
        /// before either branch, so it is taken even when the click changes nothing.
        /// </summary>
        private void HandlePlaceNodeTool(MainViewModel mainVM, Point worldPos)
        {
            mainVM.SaveStateForUndo();
            // The flag stays raised for the whole reset and is lowered before the modified check
            // at the end.
            _isProcessingQuickConstraint = true;

            bool wasModified = false;
            var lines = GetActivePlaneLines(mainVM.CurrentProject);

            if (_hoveredConstraint != null)
            {
                // 1. Активный якорь: сбрасываем его ограничения
                var targetLine = lines.FirstOrDefault(IsHitLine);
                // The partner line is looked up only when the handle names one; otherwise only the
                // handle's own line is reset.
                var blockerLine = _hoveredConstraint.TargetLineId.HasValue
                    ? lines.FirstOrDefault(l => l.Id == _hoveredConstraint.TargetLineId)
                    : null;

                // Axis handles clear only the angle of the handle's own line; the partner line
                // found above is not touched in this branch.
                if (_hoveredConstraint.Type is ConstraintHandleTypes.Y or ConstraintHandleTypes.X)
                {
                    // Axis handles clear only the angular constraint of the handle's line and
                    // never touch the partner.
                    if (targetLine != null) targetLine.AngularType = AngularConstraint.None;
                }
                else if (_hoveredConstraint.Type == ConstraintHandleTypes.ParallelIcon)
                {
                    if (targetLine != null) { targetLine.ParallelToLineId = null; targetLine.HasParallelConstraint = false; }
                    if (blockerLine != null) { blockerLine.ParallelToLineId = null; blockerLine.HasParallelConstraint = false; }
                }
                else if (_hoveredConstraint.Type == ConstraintHandleTypes.PerpendicularIcon)
                {
                    if (targetLine != null) { targetLine.PerpendicularToLineId = null; targetLine.HasPerpendicularConstraint = false; }
                    if (blockerLine != null) { blockerLine.PerpendicularToLineId = null; blockerLine.HasPerpendicularConstraint = false; }
                }
                else if (_hoveredConstraint.Type == ConstraintHandleTypes.LockIcon)
                {
                    // The lock handle releases both fixed length and equal-length on the handle's
                    // line and on its partner.
                    if (targetLine != null) { targetLine.IsFixedLength = false; targetLine.EqualLengthToLineId = null; targetLine.HasEqualLengthConstraint = false; }
                    if (blockerLine != null) { blockerLine.IsFixedLength = false; blockerLine.EqualLengthToLineId = null; blockerLine.HasEqualLengthConstraint = false; }
                }

                // Set whenever a handle was hovered, even when neither line was found, so the
                // project is still marked modified and redrawn.
                wasModified = true;
                
            }
            else
            {
                // 2. Без якоря: сбрасываем все ограничения отрезка под курсором
                var snap = GetSnappedPoint(worldPos, _currentZoom, mainVM.CurrentProject);
                // Only line or midpoint snaps qualify; clicks on nodes, dimensions or empty space
                // leave everything unchanged.
                if (snap.Type is SnapType.Line or SnapType.Midpoint)
                {
                    var startLine = snap.SnappedItem as LineModel;
                    if (startLine != null)
                    {
                        // Angle and fixed length are per-line flags, so they are cleared only on
                        // this line. Parallel, perpendicular and equal-length are links between
                        // two lines, so they are also cleared on every line that points back here.
                        startLine.AngularType = AngularConstraint.None;
                        startLine.IsFixedLength = false;
                        startLine.ParallelToLineId = null;
                        // If line B has ParallelToLineId equal to this line's Id, B loses its link
                        // and flag too, so no line is left pointing at a relation that no longer
                        // exists.
                        foreach (var line in lines.Where(l => l.ParallelToLineId == startLine.Id))
                        {
                            line.ParallelToLineId = null;
                            line.HasParallelConstraint = false;
                        }
                        startLine.HasParallelConstraint = false;
                        startLine.PerpendicularToLineId = null;
                        foreach (var line in lines.Where(l => l.PerpendicularToLineId == startLine.Id))
                        {
                            line.PerpendicularToLineId = null;
                            line.HasPerpendicularConstraint = false;
                        }
                        startLine.HasPerpendicularConstraint = false;
                        startLine.EqualLengthToLineId = null;
                        foreach (var line in lines.Where(l => l.EqualLengthToLineId == startLine.Id))
                        {
                            line.EqualLengthToLineId = null;
                            line.HasEqualLengthConstraint = false;
                        }
                        startLine.HasEqualLengthConstraint = false;
                        wasModified = true;
                    }
                }
            }

            _isProcessingQuickConstraint = false;
            if (wasModified)
            {
                mainVM.MarkAsModified();
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Обработка создания нового ребра
        /// </summary>
        private bool HandleMeshTools(MainViewModel mainVM, Point pos)
        {
            // Returns true when an active drawing tool took the click, which stops OnMouseDown
            // before selection runs; false lets the click fall through. Tools are tested in a
            // fixed order and the first active one wins.
            if (mainVM.IsNewNodeToolActive)
            {
                // Snap on a line of the active plane inserts a node into that line, snap on a node
                // reuses or adopts it, and empty space creates a node. Other snap kinds only cost
                // an undo snapshot.
                var snap = GetSnappedPoint(pos, _currentZoom, mainVM.CurrentProject);
                if (mainVM.ActivePlane != null)
                {
                    mainVM.SaveStateForUndo();
                    if (snap.Type == SnapType.Line || snap.Type == SnapType.Midpoint)
                    {
                        if (snap.SnappedItem is LineModel line)
                            if (IsPlaneMatch(line.PlaneId, mainVM.ActivePlane.Id, mainVM.CurrentProject))
                                AddNodeToTargetLine(line, snap.WorldPoint, mainVM.ActivePlane);
                    }
                    else if (snap.Type == SnapType.Node)
                    {
                        if (snap.SnappedItem is NodeModel existingNode)
                            GetOrCreateCandidateNode(existingNode, mainVM.ActivePlane, out _);
                    }
                    else if (snap.Type == SnapType.None)
                    {
                        // No snap was found, so the raw click position is used.
                        GetOrCreateCandidateNode(pos.X, pos.Y, mainVM.ActivePlane);
                    }
                }
                // The click counts as handled even when there is no active plane and nothing was
                // created.
                InvalidateVisual();
                return true;
            }
            else if (mainVM.IsNewLineToolActive)
            {
                HandleNewLineTool(mainVM, pos);
                return true;
            }
            else if (mainVM.IsNewArcToolActive)
            {
                CreateArc(mainVM, pos);
                return true;
            }
            else if (mainVM.IsNewRectToolActive)
            {
                // Two-click rectangle. The first click stores a corner and captures the mouse so
                // the second click reaches the canvas; the second click builds an axis-aligned box
                // from the two corners.
                if (mainVM.ActivePlane != null)
                {
                    if (_rectStartPoint == null)
                    {
                        var startPoint = GetClosedContourSnapPoint(pos, mainVM);
                        _rectStartPoint = new Point(startPoint.X, startPoint.Y);
                        CaptureMouse();
                    }
                    else
                    {
                        mainVM.SaveStateForUndo();
                        var p1 = _rectStartPoint.Value;
                        var p2 = GetClosedContourSnapPoint(pos, mainVM);

                        // Corners go in order around the box. Example: p1=(0,0), p2=(3000,2000)
                        // gives n2=(3000,0), n3=(3000,2000), n4=(0,2000), and the four lines close
                        // the loop back to n1.
                        var n1 = GetOrCreateCandidateNode(p1.X, p1.Y, mainVM.ActivePlane);
                        var n2 = GetOrCreateCandidateNode(p2.X, p1.Y, mainVM.ActivePlane);
                        var n3 = GetOrCreateCandidateNode(p2.X, p2.Y, mainVM.ActivePlane);
                        var n4 = GetOrCreateCandidateNode(p1.X, p2.Y, mainVM.ActivePlane);

                        // If any corner could not be made, no line is added, but the start point
                        // is still cleared below and the rectangle is abandoned.
                        if (n1 != null && n2 != null && n3 != null && n4 != null)
                        {
                            AddLine(n1, n2, null);
                            AddLine(n2, n3, null);
                            AddLine(n3, n4, null);
                            AddLine(n4, n1, null);
                            mainVM.CurrentProject?.RecalculatePlaneElevationsAndLeveling();
                        }
                        // Cleared so the next click begins a new rectangle.
                        _rectStartPoint = null;
                        ReleaseMouseCapture();
                    }
                }
                InvalidateVisual();
                return true;
            }
            else if (mainVM.IsDimensionToolActive && mainVM.ActivePlane != null)
            {
                // Needs an active plane; without one the click falls to the opening check and then
                // returns false.
                CreateDimension(mainVM, pos);
                return true;
            }
            else if (mainVM.IsNewWindowToolActive || mainVM.IsNewDoorToolActive || mainVM.IsNewGateToolActive || mainVM.IsNewEmptyOpeningToolActive)
            {
                CreateOpening(mainVM, pos);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Draws a chain of connected lines. The first click fixes a start node; each later click
        /// adds a line to a new end node and makes that end the next start. The mouse stays
        /// captured between clicks, and neither the chain nor the capture is ended here.
        /// </summary>
        private void HandleNewLineTool(MainViewModel mainVM, Point worldPos)
        {
            if (mainVM.ActivePlane == null) return;

            // The closed-contour snap runs first and the ordinary snap is tried at its result.
            // hardPoint is the ordinary snap point when one exists, otherwise the contour-snapped
            // click.
            var clickWorld = GetClosedContourSnapPoint(worldPos, mainVM);
            var snapAtClick = GetSnappedPoint(clickWorld, _currentZoom, mainVM.CurrentProject);
            var hardPoint = (snapAtClick.Type != SnapType.None) ? snapAtClick.WorldPoint : clickWorld;

            if (_tempLineStart == null)
            {
                mainVM.SaveStateForUndo();
                if (snapAtClick.Type == SnapType.Node && snapAtClick.SnappedItem is NodeModel existingNode)
                {
                    // The out parameter tells whether the start node was made for the chain.
                    _tempLineStart = GetOrCreateCandidateNode(existingNode, mainVM.ActivePlane, out _isExistingTempLineStart);
                }
                else if (snapAtClick.Type == SnapType.Midpoint && snapAtClick.SnappedItem is LineModel midLine && midLine.StartNode != null && midLine.EndNode != null && IsPlaneMatch(midLine.PlaneId, mainVM.ActivePlane.Id, mainVM.CurrentProject))
                {
                    // A midpoint snap counts only when the line has both end nodes and lies on the
                    // active plane; a node is then placed on that line at hardPoint.
                    _tempLineStart = AddNodeToTargetLine(midLine, hardPoint, mainVM.ActivePlane); _isExistingTempLineStart = true;
                }
                else if (snapAtClick.Type == SnapType.Line && snapAtClick.SnappedItem is LineModel targetLine && IsPlaneMatch(targetLine.PlaneId, mainVM.ActivePlane.Id, mainVM.CurrentProject))
                {
                    _tempLineStart = AddNodeToTargetLine(targetLine, hardPoint, mainVM.ActivePlane); _isExistingTempLineStart = true;
                }
                else
                {
                    _tempLineStart = GetOrCreateCandidateNode(hardPoint.X, hardPoint.Y, mainVM.ActivePlane);
                    _isExistingTempLineStart = true;
                }
                CaptureMouse();
            }
            else
            {
                mainVM.SaveStateForUndo();

                // A non-empty fix id means the next point must not attach to a snapped node or
                // line. The end then always takes the coordinate path, although hardPoint may
                // still be a snapped position.
                bool forbidConstraints = !string.IsNullOrEmpty(_hoverConstraintFixId);

                NodeModel? endNode;
                if (!forbidConstraints && snapAtClick.Type == SnapType.Node && snapAtClick.SnappedItem is NodeModel endExistingNode)
                {
                    endNode = GetOrCreateCandidateNode(endExistingNode, mainVM.ActivePlane, out _);
                }
                else if (!forbidConstraints && snapAtClick.Type == SnapType.Midpoint && snapAtClick.SnappedItem is LineModel endMidLine && endMidLine.StartNode != null && endMidLine.EndNode != null && IsPlaneMatch(endMidLine.PlaneId, mainVM.ActivePlane.Id, mainVM.CurrentProject))
                {
                    endNode = AddNodeToTargetLine(endMidLine, hardPoint, mainVM.ActivePlane);
                }
                else if (!forbidConstraints && snapAtClick.Type == SnapType.Line && snapAtClick.SnappedItem is LineModel endTargetLine && IsPlaneMatch(endTargetLine.PlaneId, mainVM.ActivePlane.Id, mainVM.CurrentProject))
                {
                    endNode = AddNodeToTargetLine(endTargetLine, hardPoint, mainVM.ActivePlane);
                }
                else
                {
                    endNode = GetOrCreateCandidateNode(hardPoint.X, hardPoint.Y, mainVM.ActivePlane);
                }

                // Clicking the start node again adds nothing, and the chain keeps the same start.
                if (endNode != null && endNode != _tempLineStart)
                {
                    AddLine(_tempLineStart, endNode, null);
                    mainVM.CurrentProject?.RecalculatePlaneElevationsAndLeveling();

                    // After the first segment the start flag is false, because the new start is
                    // the end node this method just produced.
                    _tempLineStart = endNode;
                    _isExistingTempLineStart = false;
                    // The typed length is used up, so the next segment snaps again.
                    _hoverConstraintFixId = AppText.S_HOVER_CONSTRAINT_FIX;
                }
            }

            InvalidateVisual();
        }

        /// <summary>
        /// Places a window, door, gate or empty opening on the wall under the cursor. It needs a
        /// line or midpoint snap on a wall with both end nodes and never places one on a balcony
        /// railing.
        /// </summary>
        private void CreateOpening(MainViewModel mainVM, Point pos)
        {
            var snap = GetSnappedPoint(pos, _currentZoom, mainVM.CurrentProject);

            if (snap.Type == SnapType.Line || snap.Type == SnapType.Midpoint)
            {
                if (snap.SnappedItem is LineModel targetWall && targetWall.StartNode != null && targetWall.EndNode != null)
                {
                    if (targetWall.IsBalconyRailing)
                    {
                        MessageBox.Show(AppText.S_CANVAS_OPENING_BLOCK_RAILING_MSG, AppText.S_CANVAS_TITLE_ERROR, MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    // Contour analysis runs before the door kind is detected below, which reads
                    // project.Contours.
                    if (mainVM.CurrentProject != null)
                        ClosedContourAreaService.AnalyzeAndCache(mainVM.CurrentProject);

                    // Empty-opening defaults apply unless the window, door or gate tool is active.
                    OpeningType openingType = OpeningType.Empty;
                    double defaultWidth = ProjectConstants.DefaultEmptyOpeningWidth;
                    double defaultHeight = ProjectConstants.DefaultEmptyOpeningHeight;
                    double defaultElevation = ProjectConstants.DefaultEmptyOpeningElevation;

                    if (mainVM.IsNewWindowToolActive)
                    {
                        openingType = OpeningType.Window;
                        defaultWidth = ProjectConstants.DefaultWindowWidth;
                        defaultHeight = ProjectConstants.DefaultWindowHeight;
                        defaultElevation = ProjectConstants.DefaultWindowElevation;
                    }
                    else if (mainVM.IsNewDoorToolActive)
                    {
                        openingType = OpeningType.Door;
                        defaultWidth = ProjectConstants.DefaultDoorWidth;
                        defaultHeight = ProjectConstants.DefaultDoorHeight;
                        defaultElevation = ProjectConstants.DefaultDoorElevation;
                    }
                    else if (mainVM.IsNewGateToolActive)
                    {
                        openingType = OpeningType.Gate;
                        defaultWidth = ProjectConstants.DefaultGateWidth;
                        defaultHeight = ProjectConstants.DefaultGateHeight;
                        defaultElevation = ProjectConstants.DefaultGateElevation;
                    }

                    // Определение координаты клика и проекции на стену
                    double clickDist;
                    double wallLength;

                    // Arc walls use the arc length and project the click onto the arc to get its
                    // distance along the wall. Only arc walls go through the width validation
                    // here.
                    if (targetWall.TryGetArcMetrics(out var arcMetrics))
                    {
                        wallLength = arcMetrics.ArcLength;
                        ArcGeometryHelper.TryProjectOntoArc(in arcMetrics, snap.WorldPoint, 200, out clickDist, out _, out _);

                        // ЕДИНАЯ СТРОГАЯ ВАЛИДАЦИЯ (ВОЙДЕТ, НЕ ВОЙДЕТ?)
                        var validation = targetWall.ValidateOpeningOnThisWall(
                            openingType,
                            defaultWidth,
                            null, null, null, null);

                        if (!validation.IsValid)
                        {
                            // Попытка авто-подбора ширины по шагу сетки, если есть достаточно места, но не хватает для дефолтной
                            double gridStep = ProjectConstants.GridStep > 0 ? ProjectConstants.GridStep : 50;
                            // Rounds the largest allowed width down to the grid. Example:
                            // MaxAllowedWidthMm 1730 with step 50 gives floor(34.6)=34, so 1700.
                            double adjustedWidth = Math.Floor(validation.MaxAllowedWidthMm / gridStep) * gridStep;

                            // Offers the narrower width only when it is at least 600 and still
                            // below the default. Otherwise the warning is shown and nothing is
                            // placed, including when the rounded width is not smaller than the
                            // default.
                            if (adjustedWidth >= 600 && adjustedWidth < defaultWidth)
                            {
                                var dialogRes = MessageBox.Show(
                                    validation.WarningMessage + "\n\n" + string.Format(AppText.S_CANVAS_OPENING_ADJUST_WIDTH_MSG, adjustedWidth),
                                    AppText.S_CANVAS_OPENING_WIDTH_ISSUE_TITLE, MessageBoxButton.YesNo, MessageBoxImage.Warning);
                                if (dialogRes != MessageBoxResult.Yes) return;

                                defaultWidth = adjustedWidth;
                            }
                            else
                            {
                                MessageBox.Show(validation.WarningMessage, AppText.S_CANVAS_OPENING_WIDTH_ISSUE_TITLE, MessageBoxButton.OK, MessageBoxImage.Warning);
                                return;
                            }
                        }
                    }
                    else
                    {
                        // For a straight wall the click distance is measured from the start node.
                        // The wall length is the sum of the distances to both ends, which equals
                        // the segment length when the snapped point lies on it: start (0,0), end
                        // (4000,0), point (1000,0) gives 1000+3000=4000.
                        double dx = snap.WorldPoint.X - targetWall.StartNode.X;
                        double dy = snap.WorldPoint.Y - targetWall.StartNode.Y;
                        clickDist = Math.Sqrt(dx * dx + dy * dy);
                        wallLength = clickDist + Math.Sqrt(Math.Pow(targetWall.EndNode.X - snap.WorldPoint.X, 2) + Math.Pow(targetWall.EndNode.Y - snap.WorldPoint.Y, 2));
                    }

                    // The wall must be more than 1 unit longer than the opening: a 900 opening on
                    // a 900.5 wall is refused.
                    if (wallLength < defaultWidth + 1)
                    {
                        MessageBox.Show(string.Format(AppText.S_CANVAS_OPENING_WALL_TOO_SHORT_MSG, wallLength, defaultWidth), AppText.S_CANVAS_OPENING_NOT_ENOUGH_SPACE_TITLE, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // The undo snapshot is requested only after every check has passed, so refused
                    // attempts add none.
                    mainVM.SaveStateForUndo();

                    // Door kind is worked out only for doors; every other type gets Entrance.
                    var opening = new OpeningModel
                    {
                        Type = openingType,
                        DoorKind = openingType == OpeningType.Door ? DetectDoorKind(targetWall, mainVM.CurrentProject) : DoorKind.Entrance,
                        Width = defaultWidth,
                        Height = defaultHeight,
                        Elevation = defaultElevation
                    };

                    // Положение проёма от начала стены
                    double rawStartDist = snap.Type == SnapType.Midpoint
                        ? Math.Round((wallLength - defaultWidth) / 2.0)
                        : SnapDistanceToGrid(clickDist - defaultWidth / 2.0);

                    // A midpoint snap centres the opening; other snaps centre it on the click and
                    // round to the grid. Wall 4000, width 900 at midpoint gives 1550; click at 200
                    // gives raw -250, clamped to 0. The clamp keeps the opening inside [0,
                    // wallLength-width].
                    opening.DistanceFromStart = Math.Max(0, Math.Min(wallLength - defaultWidth, rawStartDist));

                    targetWall.Openings.Add(opening);

                    // Runs after the opening has been added to the wall.
                    EnsureOpeningCapability(opening, mainVM.CurrentProject);

                    mainVM.MarkAsModified();
                    InvalidateVisual();
                }
            }
        }

        /// <summary>
        /// Balcony when any railing on the active plane shares an end node with the wall, compared
        /// by reference. Interior when every closed contour holding the line is inner. Otherwise
        /// Entrance, which includes lines in no closed contour.
        /// </summary>
        private DoorKind DetectDoorKind(LineModel line, ProjectDocument? project)
        {
            if (project == null)
                return DoorKind.Entrance; // Вход по умолчанию

            // 1. СНАЧАЛА проверяем балкон - самый простой и быстрый
            if (GetActivePlaneLines(project).Any(l => l.IsBalconyRailing && (l.StartNode == line.EndNode || l.EndNode == line.StartNode || l.StartNode == line.StartNode || l.EndNode == line.EndNode)))
                return DoorKind.Balcony;

            // 2. Затем проверяем контура
            var hostContours = project.Contours?.Where(c => c.IsClosed && c.ContainsLine(line)).ToList();

            // Если все контуры внутренние - это межкомнатная дверь
            if (hostContours != null && hostContours.Count > 0 && hostContours.All(c => c.IsInnerContour))
                return DoorKind.Interior;

            // По умолчанию - вход
            return DoorKind.Entrance;
        }

        /// <summary>
        /// Rounds to the nearest grid multiple with Math.Round's default to-even rule. With step
        /// 50, 575 gives 11.5, which rounds to 12, so 600; 525 gives 10.5, which rounds to 10, so
        /// 500.
        /// </summary>
        private static double SnapDistanceToGrid(double d)
        {
            double step = ProjectConstants.GridStep > 0 ? ProjectConstants.GridStep : ProjectConstants.GridStep;
            return Math.Round(d / step) * step;
        }
        #endregion

        #region Event Handlers
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            // Each wheel notch scales by 1.15 in or out. A step that would leave the range [0.02,
            // 100] is dropped, and zoom and pan stay unchanged.
            double scaleFactor = e.Delta > 0 ? 1.15 : (1.0 / 1.15);
            double newZoom = _currentZoom * scaleFactor;
            if (newZoom < 0.02 || newZoom > 100.0) return;

            var mousePos = e.GetPosition(this);
            // Keeps the world point under the cursor fixed: new pan = mouse - (mouse - pan) *
            // factor. Mouse 100, pan 0, factor 1.15 gives pan -15. The same formula holds for the
            // flipped Y axis.
            _panOffset = new Point(
                mousePos.X - (mousePos.X - _panOffset.X) * scaleFactor,
                mousePos.Y - (mousePos.Y - _panOffset.Y) * scaleFactor
            );
            _currentZoom = newZoom;

            // The inline edit box sits in screen space, so it must be moved whenever zoom or pan
            // changes.
            if (_dimensionEditBoxHost != null && _dimensionEditBox.Visibility == Visibility.Visible)
            {
                UpdateDimensionEditBoxPosition();
            }

            InvalidateVisual();
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);

            // Focus is not taken while the dimension edit box is showing, so typing into it is not
            // cut off by moving over the canvas.
            if (_dimensionEditBoxHost == null || _dimensionEditBox.Visibility != Visibility.Visible)
            {
                Keyboard.Focus(this);
            }
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);

            if (_dimensionEditBoxHost != null && _dimensionEditBox.Visibility == Visibility.Visible)
            {
                // A click on the edit box itself, or a single click while it holds keyboard focus,
                // commits the edit before the click is handled; the canvas then takes focus either
                // way.
                if (e.OriginalSource == _dimensionEditBox ||
                    (_dimensionEditBox.IsKeyboardFocusWithin && e.ClickCount == 1))
                {
                    ConfirmDimensionEditInline();
                }
            }

            Keyboard.Focus(this);

            if (e.RightButton == MouseButtonState.Pressed)
            {
                if (DataContext is MainViewModel rightVm)
                {
                    var mousePos1 = e.GetPosition(this);
                    // World x = (sx - panX)/zoom and y = (panY - sy)/zoom. Pan (400,300), zoom 2
                    // and mouse (500,100) give world (50,100).
                    var worldPos1 = new Point(
                        (mousePos1.X - _panOffset.X) / _currentZoom,
                        (_panOffset.Y - mousePos1.Y) / _currentZoom);

                    var snapRight = GetSnappedPoint(worldPos1, _currentZoom, rightVm.CurrentProject);
                    // Right-click selects whatever is snapped and also starts panning, so dragging
                    // with the right button pans after selecting.
                    if (snapRight.SnappedItem != null)
                    {
                        rightVm.SelectedItem = snapRight.SnappedItem;
                        InvalidateVisual();
                    }

                    _isPanning = true;
                    _panStart = mousePos1;
                    CaptureMouse();
                }
            }
            else if (e.MiddleButton == MouseButtonState.Pressed)
            {
                _isPanning = true;
                _panStart = e.GetPosition(this);
                CaptureMouse();
            }
            else if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (!(DataContext is MainViewModel mainVM)) return;

                var mousePos = e.GetPosition(this);
                var worldPos = new Point(
                   (mousePos.X - _panOffset.X) / _currentZoom,
                   (_panOffset.Y - mousePos.Y) / _currentZoom);

                // A double-click on a dimension opens the inline editor when the select tool is
                // on, or when the dimension tool has no first pivot yet. Any pending dimension
                // move is cancelled first.
                if (e.ClickCount == 2 && (mainVM.IsSelectToolActive || (mainVM.IsDimensionToolActive && _dimPivot1 == null)))
                {
                    var snapDim = GetSnappedPoint(worldPos, _currentZoom, mainVM.CurrentProject);
                    if (snapDim.Type == SnapType.Dimension && snapDim.SnappedItem is DimensionModel dim)
                    {
                        _movingDimension = null;
                        _isReadyToMoveDimension = false;
                        if (IsMouseCaptured) ReleaseMouseCapture();

                        mainVM.SelectedItem = dim;
                        OpenDimensionEditBoxInline(dim);

                        e.Handled = true;
                        InvalidateVisual();
                        return;
                    }
                }

                // Шаг 1. АБСОЛЮТНЫЙ ПРИОРИТЕТ: Левый Rail и Наборы в Линию
                if (HandleRailsAndLinesCaptureClick(mainVM, worldPos))
                {
                    return;
                }

                // Шаг 2. ИНСТРУМЕНТЫ СТАНДАРТНОГО РИСОВАНИЯ
                if (HandleMeshTools(mainVM, worldPos))
                {
                    return;
                }

                // Шаг 3. СТАНДАРТНОЕ ВЫДЕЛЕНИЕ ОБЪЕКТОВ (SelectTool)
                if (mainVM.IsSelectToolActive)
                {
                    HandleSelectToolClick(mainVM, mousePos, worldPos);
                }
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var mousePos = e.GetPosition(this);

            // Hover and cursor are refreshed on every move, before panning or band selection is
            // handled.
            UpdateHoverState(mousePos);
            UpdateSpecialCursor(mousePos);

            if (_isPanning)
            {
                var delta = mousePos - _panStart;
                // Pan moves by the screen delta since the last move, and _panStart advances so the
                // deltas do not add up twice.
                _panOffset = new Point(_panOffset.X + delta.X, _panOffset.Y + delta.Y);
                _panStart = mousePos;

                if (_dimensionEditBoxHost != null && _dimensionEditBox.Visibility == Visibility.Visible)
                {
                    UpdateDimensionEditBoxPosition();
                }

                InvalidateVisual();
            }
            else if (_bandSelectStart.HasValue)
            {
                // The band rectangle spans from the press point to the current point in screen
                // coordinates.
                _bandSelectRect = new Rect(_bandSelectStart.Value, mousePos);
                InvalidateVisual();
            }
            else
            {
                var worldPos = new Point((mousePos.X - _panOffset.X) / _currentZoom, (_panOffset.Y - mousePos.Y) / _currentZoom);
                if (DataContext is MainViewModel vm)
                {
                    // When a hover action reports it handled the move, the redraw below is
                    // skipped.
                    if (HandleHoverActions(vm, worldPos, e)) return;
                }
                InvalidateVisual();
            }
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);

            // Each pending drag is finished separately, so more than one finish can run on the
            // same release.
            if (_isPanning)
            {
                _isPanning = false;
                ReleaseMouseCapture();
            }

            if (_bandSelectStart.HasValue)
            {
                FinishBandSelection(e.GetPosition(this));
            }

            if (_draggedNode != null)
            {
                FinishNodeDrag();
            }

            if (_movingLine != null)
            {
                FinishLineMove();
            }

            if (_movingOpening != null)
            {
                FinishOpeningMove();
            }

            if (_movingDimension != null)
            {
                FinishDimensionMove();
            }

            if (_jointPivot != null)
            {
                FinishJointPivotDrag();
            }

            // Any capture still held is released, which also ends the rectangle or line-chain
            // capture on release.
            if (IsMouseCaptured)
            {
                ReleaseMouseCapture();
            }

            if (DataContext is MainViewModel mainVM && mainVM.CurrentProject != null)
            {
                // Contour areas are refreshed after every button release whenever a project is
                // loaded.
                RefreshContourAreas(mainVM.CurrentProject);
            }
        }
        #endregion

        #region Cursor Helpers

        /// <summary>
        /// Проверяет точку скрине на пересечение с активными якорями (ручками) в слое Constraints.
        /// </summary>
        private void UpdateHoverState(Point screenPoint)
        {
            // Tests screen coordinates against the handle bounds. The first target in
            // _hoverTargets order wins, and hidden constraints always give no hover.
            ConstraintHandleInfo? newHover = null;

            if (DataContext is MainViewModel mainVM && mainVM.AreConstraintsVisible)
            {
                foreach (var target in _hoverTargets)
                {
                    if (target.Bounds.Contains(screenPoint))
                    {
                        newHover = target;
                        break;
                    }
                }
            }

            // Redraws only when the hovered handle changes, not on every move.
            if (_hoveredConstraint != newHover)
            {
                _hoveredConstraint = newHover;
                InvalidateVisual();
            }
        }

        private void UpdateSpecialCursor(Point screenPoint)
        {
            LineModel? specialLine = null;

            // A window/door line is looked for only with the select tool on and no joint pivot
            // drag in progress.
            if (DataContext is MainViewModel mainVM && mainVM.IsSelectToolActive && _jointPivot == null)
            {
                specialLine = GetWindowDoorLineAt(mainVM, screenPoint);
            }

            if (_hoveredSpecialLine != specialLine)
            {
                _hoveredSpecialLine = specialLine;
                // Setting Cursor to null drops the local cursor so the inherited one applies
                // again.
                Cursor = _hoveredSpecialLine != null ? Cursors.Hand : null;
                InvalidateVisual();
            }
        }
        #endregion
    }
}
