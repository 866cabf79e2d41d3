/*
 * Runs the canvas's dimension tool and the inline editor for a dimension's value. A click is first
 * resolved by FindDimensionSnapAnchor, which picks a node or wall corner, else an opening edge,
 * else a wall face near the cursor. HandleDimensionClick stores that anchor in the shared
 * _twoClickDim* fields across up to three clicks: start, end, then the offset of the dimension
 * line. Some start and end combinations finish early, either as a face-to-face dimension or as one
 * along the wall line through TryCreateOutsideDimensionLine. Every path that creates a dimension
 * saves undo state first, adds the model to the project, recalculates auto rooms, marks the
 * project modified and resets the click state. CreateDimInlineEditor must run once before
 * ShowDimInlineEditor, which opens the editor; CommitDimInlineEditor or CancelDimInlineEditor then
 * closes it.
 */
using DaltaZo.ViewModels;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DaltaZo.Constants;
using System.Windows.Shapes;
using DaltaZo.Models;
using DaltaZo.Core.Models;
using DaltaZo.Helpers;

namespace DaltaZo.Views
{
    public partial class CadCanvas : Canvas
    {
        /// <summary>
        /// Создаёт внешний размер по линии стены, на грани которой был сделан первый клик.
        /// </summary>
        private bool TryCreateOutsideDimensionLine(MainViewModel vm, Point snappedPoint)
        {
            // Returning false here, or when no chain wall line is found, lets the second-click
            // handler go on with a normal end point.
            if (vm.ActivePlane == null || vm.CurrentProject == null) return false;

            // Найти линию стены для этой цепочки
            if (!TryFindChainWallLine(vm.CurrentProject, out var lockedPoly,
                    out var nodeStart, out var nodeEnd, out var anchorKind, out var sideSign))
                return false;

            // The undo snapshot is taken only after a wall line was found, so a failed lookup
            // leaves no empty undo step, and before any change, so undo removes the new dimension.
            vm.SaveStateForUndo();

            // The offset is the signed perpendicular distance of the click from nodeStart→nodeEnd,
            // snapped to the grid; for a line (0,0)→(1000,0) and a click at (500,312),
            // ComputePerpSignedOffset gives 312 before snapping.
            double offset = SnapToGrid(ComputePerpSignedOffset(nodeStart, nodeEnd, snappedPoint));
            double dx = nodeEnd.X - nodeStart.X;
            double dy = nodeEnd.Y - nodeStart.Y;
            // The value is the straight node-to-node length rounded to a whole unit; nodes (0,0)
            // and (300,400) give 500.
            double rawDist = Math.Round(Math.Sqrt(dx * dx + dy * dy), 0);

            // Both ends share the found wall line, its anchor kind and side sign, and take that
            // line's start and end node ids as their elements.
            var dim = new DimensionModel
            {
                StartX = nodeStart.X,
                StartY = nodeStart.Y,
                EndX = nodeEnd.X,
                EndY = nodeEnd.Y,
                Offset = offset,
                PlaneId = vm.ActivePlane.Id,
                StartElementId = lockedPoly.Line.StartNodeId,
                EndElementId = lockedPoly.Line.EndNodeId,
                StartAnchorKind = anchorKind,
                EndAnchorKind = anchorKind,
                StartWallLineId = lockedPoly.Line.Id,
                EndWallLineId = lockedPoly.Line.Id,
                StartWallSideSign = sideSign,
                EndWallSideSign = sideSign,
                Value = rawDist,
                IsLocked = false,
            };

            // The host wall is assigned before the dimension joins the project list, so
            // RecalculateAutoRooms below sees the finished model.
            AutoWallHost(dim, vm.CurrentProject, null);

            vm.CurrentProject.Dimensions.Add(dim);
            RecalculateAutoRooms(vm.CurrentProject);
            vm.MarkAsModified();

            // Clearing the click state makes the next click start a new dimension rather than set
            // an offset.
            ResetTwoClickDimState();
            return true;
        }

        /// <summary>
        /// Which step a click performs depends on which of _twoClickDimStart and _twoClickDimEnd
        /// already hold a value: neither means first click, start only means second click, both
        /// means third click.
        /// </summary>
        private void HandleDimensionClick(MainViewModel vm, Point rawWorldPt)
        {
            if (vm.ActivePlane == null || vm.CurrentProject == null) return;

            // The first anchor is passed in so that, on the second click, a wall-face anchor
            // returns a point projected from the start rather than the cursor position.
            var anchor = FindDimensionSnapAnchor(rawWorldPt, vm.CurrentProject, _twoClickDimStartInfo);

            // Первый клик: фиксируем начальную точку
            if (!_twoClickDimStart.HasValue)
            {
                // The fallback anchor carries no element or wall line id, so a first click in
                // empty space is ignored and the tool stays waiting for a start.
                if (anchor.ElementId == null && anchor.WallLineId == null) return; // Must snap to node, wall corner or opening

                _twoClickDimStartInfo = anchor;
                _twoClickDimStart = anchor.WorldPoint;
                // When the anchor has no element id, the nearest snap element at the start point
                // is looked up instead.
                _twoClickDimStartElementId = anchor.ElementId ?? FindSnapElement(anchor.WorldPoint, vm.CurrentProject, null, null);

                // Set the locked wall line for the second click if it was on a wall face
                if (anchor.Kind == DimensionAnchorKind.PhantomWallFace && anchor.WallLineId.HasValue)
                {
                    // Only a start on a wall face locks a wall line; the second click checks this
                    // lock to decide whether to build a dimension along the wall line.
                    _twoClickDimLockedWallLineId = anchor.WallLineId;
                    _twoClickDimLockedSideSign = anchor.WallSideSign;
                }
                else
                {
                    _twoClickDimLockedWallLineId = null;
                    _twoClickDimLockedSideSign = 0;
                }

                _dimSnapEnabled = false;
                InvalidateVisual();
                return;
            }

            // Второй клик: конечная точка
            if (!_twoClickDimEnd.HasValue)
            {
                // If the start locked a wall line and the second anchor lies off that line, a
                // dimension along the wall line is tried; if that fails, the click falls through
                // and is handled as a normal end point.
                if (_twoClickDimLockedWallLineId.HasValue &&
                    !IsAnchorOnWallLine(anchor, _twoClickDimLockedWallLineId.Value, vm.CurrentProject) &&
                    TryCreateOutsideDimensionLine(vm, rawWorldPt))
                {
                    InvalidateVisual();
                    return;
                }

                // The lock is cleared here so it cannot affect the third click or a later
                // dimension.
                _twoClickDimLockedWallLineId = null;
                _dimSnapEnabled = false;

                // Start on a wall face: slide the start point along that face opposite the end anchor
                if (_twoClickDimStartInfo.HasValue &&
                    _twoClickDimStartInfo.Value.Kind == DimensionAnchorKind.PhantomWallFace &&
                    _twoClickDimStartInfo.Value.WallLineId.HasValue)
                {
                    var wallPolygons = BuildProjectWallPolygons(vm.CurrentProject);
                    if (wallPolygons.TryGetValue(_twoClickDimStartInfo.Value.WallLineId.Value, out var startWallPoly))
                    {
                        // This overwrites the stored start with the face point returned for the
                        // end anchor, so the measured segment runs from that face point to the
                        // end.
                        _twoClickDimStart = startWallPoly.ProjectPointOntoFace(anchor.WorldPoint, _twoClickDimStartInfo.Value.WallSideSign);
                    }
                }

                // An end within 0.1 of the start on both axes is ignored; _twoClickDimEnd stays
                // empty, so the next click is treated as the second click again.
                if (Math.Abs(anchor.WorldPoint.X - _twoClickDimStart.Value.X) > 0.1 ||
                    Math.Abs(anchor.WorldPoint.Y - _twoClickDimStart.Value.Y) > 0.1)
                {
                    _twoClickDimEndInfo = anchor;
                    _twoClickDimEnd = anchor.WorldPoint;
                    // As for the start, the element id falls back to FindSnapElement, which here
                    // also receives the start element id.
                    _twoClickDimEndElementId = anchor.ElementId ?? FindSnapElement(anchor.WorldPoint, vm.CurrentProject, _twoClickDimStartElementId, null);

                    bool startIsPhantomWall = _twoClickDimStartInfo?.Kind == DimensionAnchorKind.PhantomWallFace;

                    // Wall face → wall face: dimension is created immediately on the faces
                    if (startIsPhantomWall && anchor.Kind == DimensionAnchorKind.PhantomWallFace && anchor.WallLineId.HasValue)
                    {
                        // A face-to-face dimension is finished on the second click with offset 0,
                        // so the third-click step is skipped after the reset below.
                        vm.SaveStateForUndo();

                        double fdx = _twoClickDimEnd.Value.X - _twoClickDimStart.Value.X;
                        double fdy = _twoClickDimEnd.Value.Y - _twoClickDimStart.Value.Y;
                        // For example, two faces 240 apart along the measured segment give a value
                        // of 240.
                        double faceDist = Math.Round(Math.Sqrt(fdx * fdx + fdy * fdy), 0);

                        var faceDim = new DimensionModel
                        {
                            StartX = _twoClickDimStart.Value.X,
                            StartY = _twoClickDimStart.Value.Y,
                            EndX = _twoClickDimEnd.Value.X,
                            EndY = _twoClickDimEnd.Value.Y,
                            Offset = 0.0,
                            PlaneId = vm.ActivePlane.Id,
                            StartElementId = _twoClickDimStartElementId,
                            EndElementId = _twoClickDimEndElementId,
                            StartAnchorKind = _twoClickDimStartInfo?.Kind ?? DimensionAnchorKind.PhantomWallFace,
                            EndAnchorKind = _twoClickDimEndInfo?.Kind ?? DimensionAnchorKind.PhantomWallFace,
                            StartWallLineId = _twoClickDimStartInfo?.WallLineId,
                            EndWallLineId = _twoClickDimEndInfo?.WallLineId,
                            StartWallSideSign = _twoClickDimStartInfo?.WallSideSign ?? 0,
                            EndWallSideSign = _twoClickDimEndInfo?.WallSideSign ?? 0,
                            Value = faceDist,
                            IsLocked = false,
                        };

                        AutoWallHost(faceDim, vm.CurrentProject, null);

                        vm.CurrentProject.Dimensions.Add(faceDim);
                        RecalculateAutoRooms(vm.CurrentProject);
                        vm.MarkAsModified();

                        ResetTwoClickDimState();
                    }
                }

                // Redrawing after the second click shows the pending dimension while the third
                // click is awaited.
                InvalidateVisual();
                return;
            }

            // Третий клик: положение размерной линии
            vm.SaveStateForUndo();

            // On the third click, the click's signed distance from start→end becomes the line
            // offset, snapped to the grid; the length is rounded as in the other two creation
            // paths.
            double offset = SnapToGrid(ComputePerpSignedOffset(_twoClickDimStart.Value, _twoClickDimEnd.Value, rawWorldPt));
            double mdx = _twoClickDimEnd.Value.X - _twoClickDimStart.Value.X;
            double mdy = _twoClickDimEnd.Value.Y - _twoClickDimStart.Value.Y;
            double rawDist = Math.Round(Math.Sqrt(mdx * mdx + mdy * mdy), 0);

            // Anchor kinds default to NodeOrOpening and side signs to 0 when the stored anchor
            // info is missing.
            var dim = new DimensionModel
            {
                StartX = _twoClickDimStart.Value.X,
                StartY = _twoClickDimStart.Value.Y,
                EndX = _twoClickDimEnd.Value.X,
                EndY = _twoClickDimEnd.Value.Y,
                Offset = offset,
                PlaneId = vm.ActivePlane.Id,
                StartElementId = _twoClickDimStartElementId,
                EndElementId = _twoClickDimEndElementId,
                StartAnchorKind = _twoClickDimStartInfo?.Kind ?? DimensionAnchorKind.NodeOrOpening,
                EndAnchorKind = _twoClickDimEndInfo?.Kind ?? DimensionAnchorKind.NodeOrOpening,
                StartWallLineId = _twoClickDimStartInfo?.WallLineId,
                EndWallLineId = _twoClickDimEndInfo?.WallLineId,
                StartWallSideSign = _twoClickDimStartInfo?.WallSideSign ?? 0,
                EndWallSideSign = _twoClickDimEndInfo?.WallSideSign ?? 0,
                Value = rawDist,
                IsLocked = false,
            };

            AutoWallHost(dim, vm.CurrentProject, null);

            vm.CurrentProject.Dimensions.Add(dim);
            RecalculateAutoRooms(vm.CurrentProject);
            vm.MarkAsModified();

            // After the reset, the next click again starts at the first-click step.
            ResetTwoClickDimState();
            InvalidateVisual();
        }

        /// <summary>
        /// The replacement template holds only a ScrollViewer named PART_ContentHost, the part a
        /// TextBox draws its text into, so the editor shows text without a border or background.
        /// </summary>
        private void CreateDimInlineEditor()
        {
            var template = new ControlTemplate(typeof(TextBox));
            var contentHost = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
            template.VisualTree = contentHost;

            // The rotation origin is the bottom centre, the point PositionDimInlineEditor sets
            // just above the line's midpoint, so the box turns around the line rather than its own
            // corner.
            _dimEditor = new TextBox
            {
                Width = 70,
                Height = 18,
                FontFamily = new FontFamily("Editor Font"),
                FontSize = 11,
                FontWeight = FontWeights.Normal,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Background = Brushes.Transparent,
                Foreground = Brushes.Black,
                CaretBrush = Brushes.Black,
                SelectionBrush = Brushes.DodgerBlue,
                SelectionOpacity = 0.25,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                FocusVisualStyle = null,
                Template = template,
                Padding = new Thickness(0),
                RenderTransformOrigin = new Point(0.5, 1.0),
                Visibility = Visibility.Collapsed
            };
            // The editor is created collapsed and added once as a canvas child; ZIndex 1000 draws
            // it above the other children.
            _dimEditor.LostKeyboardFocus += DimEditor_LostKeyboardFocus;
            Children.Add(_dimEditor);
            Panel.SetZIndex(_dimEditor, 1000);
        }

        private void ShowDimInlineEditor(DimensionModel dim)
        {
            _editingDimension = dim;
            // The shown text is the value rounded to a whole number in invariant culture; 1234.6
            // appears as "1235".
            _dimEditor.Text = Math.Round(dim.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Position is set before the editor becomes visible, so it never appears at a stale
            // place.
            PositionDimInlineEditor();
            _dimEditor.Visibility = Visibility.Visible;
            InvalidateVisual();
            // Focus is posted to the dispatcher at Input priority so it runs after this handler
            // returns, once the editor is visible and can take keyboard focus.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(FocusDimEditor));
        }

        /// <summary>
        /// Ставит редактор над серединой размерной линии и поворачивает его вдоль неё.
        /// </summary>
        private void PositionDimInlineEditor()
        {
            if (_editingDimension == null) return;

            // World to screen: X is scaled and shifted by the view origin, while Y is flipped
            // because world Y grows up and screen Y grows down.
            double x1 = _editingDimension.StartX * _viewScale + _viewOrigin.X;
            double y1 = _viewOrigin.Y - _editingDimension.StartY * _viewScale;
            double x2 = _editingDimension.EndX * _viewScale + _viewOrigin.X;
            double y2 = _viewOrigin.Y - _editingDimension.EndY * _viewScale;
            // Because of the Y flip, the screen perpendicular computed below points the opposite
            // way from the world one, so the offset is negated to keep the editor on the same side
            // as the drawn line.
            double offsetPx = -_editingDimension.Offset * _viewScale;

            double dx = x2 - x1;
            double dy = y2 - y1;
            double len = Math.Sqrt(dx * dx + dy * dy);
            double centerX, centerY;
            double angle = 0.0;
            // Lines shorter than 0.1 pixel skip the division by length and the rotation; the
            // editor sits unrotated at the midpoint.
            if (len >= 0.1)
            {
                double perpX = -(dy / len);
                double perpY = dx / len;
                var lineStart = new Point(x1 + perpX * offsetPx, y1 + perpY * offsetPx);
                var lineEnd = new Point(x2 + perpX * offsetPx, y2 + perpY * offsetPx);
                centerX = (lineStart.X + lineEnd.X) / 2.0;
                centerY = (lineStart.Y + lineEnd.Y) / 2.0;

                // Keep the number from rendering upside-down
                angle = Math.Atan2(dy, dx) * 180.0 / Math.PI;
                // Atan2 returns (-180, 180]; anything past about ±90 is turned by 180. A
                // right-to-left horizontal line gives 180 and becomes 360, the same as 0, and a
                // line pointing straight down gives -90 and becomes 90, the same as straight up.
                if (angle > 90.01 || angle < -89.99)
                    angle += 180.0;
            }
            else
            {
                centerX = (x1 + x2) / 2.0;
                centerY = (y1 + y2) / 2.0;
            }

            _dimEditor.RenderTransform = new RotateTransform(angle);
            // The box is centred horizontally, and its bottom edge sits 1 pixel above the midpoint
            // of the offset line.
            Canvas.SetLeft(_dimEditor, centerX - _dimEditor.Width / 2);
            Canvas.SetTop(_dimEditor, centerY - _dimEditor.Height - 1);
        }

        /// <summary>
        /// The edited dimension is cleared and the editor hidden before anything else, so any
        /// repeated call returns at the guard.
        /// </summary>
        private void CommitDimInlineEditor()
        {
            if (_editingDimension == null) return;
            var dim = _editingDimension;
            _editingDimension = null;
            _dimEditor.Visibility = Visibility.Collapsed;

            // A running caret blink is stopped and its dimension released when the editor closes.
            if (_caretBlinkTimer != null && _caretBlinkTimer.IsEnabled)
            {
                _caretBlinkTimer.Stop();
                _caretBlinkDimension = null;
            }

            // A comma is accepted as the decimal separator: "1250,5" parses as 1250.5 and is then
            // snapped. Text that does not parse, or a value below ProjectConstants.GridStep, is
            // dropped silently, and the editor still closes with the dimension unchanged.
            if (double.TryParse(_dimEditor.Text.Trim().Replace(',', '.'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out double value) && value >= ProjectConstants.GridStep)
            {
                if (DataContext is MainViewModel vm && vm.CurrentProject != null)
                {
                    // The flag is raised only around the assignment and then restored to its
                    // earlier value rather than false, so a caller that already set it keeps it;
                    // ApplyDimensionValue runs after it is restored.
                    bool wasApplying = _isApplyingDimensionValue;
                    _isApplyingDimensionValue = true;
                    dim.Value = SnapToGrid(value);
                    _isApplyingDimensionValue = wasApplying;
                    ApplyDimensionValue(dim, vm);
                    vm.MarkAsModified();
                    InvalidateVisual();
                }
            }

            // Focus returns to the canvas whether or not a value was applied.
            Keyboard.Focus(this);
        }

        /// <summary>
        /// Cancelling drops the edit without touching the dimension's value.
        /// </summary>
        private void CancelDimInlineEditor()
        {
            _editingDimension = null;
            _dimEditor.Visibility = Visibility.Collapsed;
            Keyboard.Focus(this);
            InvalidateVisual();
        }

        /// <summary>
        /// The selection is cleared first, then nodes on the active plane and the active plane's
        /// lines are added, and finally SelectElementsInRect is called with a ±1e9 rectangle to add
        /// whatever that method selects over the whole drawing.
        /// </summary>
        public void SelectAllOnActivePlane()
        {
            if (DataContext is not MainViewModel vm || vm.CurrentProject == null) return;

            Guid activePlaneId = GetActivePlaneId(vm.CurrentProject);
            _selectedItems.Clear();

            if (vm.CurrentProject.Nodes != null)
            {
                foreach (var node in vm.CurrentProject.Nodes)
                {
                    if (IsPlaneMatch(node.PlaneId, activePlaneId, vm.CurrentProject))
                        _selectedItems.Add(node);
                }
            }

            foreach (var line in GetActivePlaneLines(vm.CurrentProject))
                _selectedItems.Add(line);

            SelectElementsInRect(vm, -1e9, 1e9, -1e9, 1e9);
            InvalidateVisual();
        }

        /// <summary>
        /// Ищет точку привязки размера: узел или угол стены, затем край проёма, затем грань стены.
        /// </summary>
        public DimensionAnchorInfo FindDimensionSnapAnchor(Point rawWorldPt, double zoom, ProjectDocument project,
            DimensionAnchorInfo? firstAnchor = null, Dictionary<Guid, Wall2DPolygonInfo>? wallPolygons = null)
        {
            // The fallback is the raw point rounded to 0.1 with no ids; callers treat it as
            // "nothing to snap to".
            var fallback = new DimensionAnchorInfo
            {
                WorldPoint = new Point(Math.Round(rawWorldPt.X, 1), Math.Round(rawWorldPt.Y, 1)),
                Kind = DimensionAnchorKind.NodeOrOpening
            };
            if (project == null) return fallback;

            Guid activePlaneId = GetActivePlaneId(project);
            // The tolerance is 14 screen pixels in world units with a floor of 75, and zoom is
            // clamped to at least 0.01; zoom 0.1 gives 140, while zoom 1 gives 14, which is raised
            // to 75.
            double tolerance = Math.Max(14.0 / Math.Max(zoom, 0.01), 75.0);
            // Callers may pass prebuilt wall polygons; otherwise they are built here for this one
            // search.
            wallPolygons ??= BuildProjectWallPolygons(project);

            // 1) Узлы и углы стен
            DimensionAnchorInfo? bestPoint = null;
            // Starting the best distance at the tolerance means only candidates strictly closer
            // than the tolerance are kept.
            double bestPointDist = tolerance;
            if (project.Nodes != null)
            {
                foreach (var node in project.Nodes)
                {
                    if (!IsPlaneMatch(node.PlaneId, activePlaneId, project)) continue;
                    double dist = Math.Sqrt(Math.Pow(rawWorldPt.X - node.X, 2) + Math.Pow(rawWorldPt.Y - node.Y, 2));
                    if (dist < bestPointDist)
                    {
                        bestPointDist = dist;
                        bestPoint = new DimensionAnchorInfo
                        {
                            WorldPoint = new Point(node.X, node.Y),
                            Kind = DimensionAnchorKind.NodeOrOpening,
                            ElementId = node.Id,
                            WallSideSign = 0
                        };
                    }
                }
            }

            // Each wall has four corners, its start and end on each of the two sides, and each is
            // compared with the nearest point found so far.
            foreach (var poly in wallPolygons.Values)
            {
                if (!IsPlaneMatch(poly.Line.PlaneId, activePlaneId, project)) continue;
                foreach (bool atStart in new[] { true, false })
                {
                    Guid cornerNodeId = atStart ? poly.Line.StartNodeId : poly.Line.EndNodeId;
                    foreach (int side in new[] { 1, -1 })
                    {
                        Point corner = poly.GetCorner(atStart, side);
                        double dist = Math.Sqrt(Math.Pow(rawWorldPt.X - corner.X, 2) + Math.Pow(rawWorldPt.Y - corner.Y, 2));
                        // A corner must be at least 0.5 closer to replace the current best, so a
                        // node and a corner at almost the same place resolve to the node: with the
                        // node at 10 and a corner at 9.7, the node stays.
                        if (dist < bestPointDist - 0.5)
                        {
                            bestPointDist = dist;
                            bestPoint = new DimensionAnchorInfo
                            {
                                WorldPoint = new Point(Math.Round(corner.X, 1), Math.Round(corner.Y, 1)),
                                Kind = DimensionAnchorKind.PhantomCorner,
                                ElementId = cornerNodeId,
                                WallLineId = poly.Line.Id,
                                WallSideSign = side
                            };
                        }
                    }
                }
            }

            // Any node or corner within the tolerance wins over opening edges and faces, however
            // close those are.
            if (bestPoint.HasValue) return bestPoint.Value;

            // 2) Края проёмов
            foreach (var poly in wallPolygons.Values)
            {
                var line = poly.Line;
                if (!IsPlaneMatch(line.PlaneId, activePlaneId, project) || line.Openings == null || line.Openings.Count == 0) continue;

                double along, across;
                if (poly.IsArc)
                {
                    var arc = poly.Arc;
                    // An arc wall yields its along and across coordinates from ArcGeometryHelper;
                    // a failed projection skips that wall.
                    if (!ArcGeometryHelper.TryProjectOntoArc(in arc, rawWorldPt, tolerance, out along, out across, out _))
                        continue;
                }
                else
                {
                    // For a straight wall, along and across are the cursor's offset from the axis
                    // start, taken along the unit direction (Ux, Uy) and the perpendicular (Px,
                    // Py).
                    double rx = rawWorldPt.X - poly.StartAxis.X;
                    double ry = rawWorldPt.Y - poly.StartAxis.Y;
                    along = rx * poly.Ux + ry * poly.Uy;
                    across = rx * poly.Px + ry * poly.Py;
                }

                // The cursor must fall within the wall's thickness band widened by the tolerance
                // on both sides.
                if (across < poly.OffsetMinus - tolerance || across > poly.OffsetPlus + tolerance) continue;

                foreach (var opening in line.Openings)
                {
                    double openStart = opening.DistanceFromStart;
                    double openEnd = opening.DistanceFromStart + opening.Width;
                    // The first opening whose range, widened by the tolerance, contains the cursor
                    // is returned at once, so earlier walls and openings take precedence over
                    // closer later ones.
                    if (along >= openStart - tolerance && along <= openEnd + tolerance)
                    {
                        // The nearer edge is chosen, with ties going to the start; for an opening
                        // 1000 wide at 2000, along 2400 gives 2000 and along 2600 gives 3000.
                        double edge = Math.Abs(along - openStart) <= Math.Abs(along - openEnd) ? openStart : openEnd;

                        int side = 0;
                        // When the first anchor is on this same wall with a face side, that side
                        // is reused so both ends sit on one face.
                        if (firstAnchor.HasValue && firstAnchor.Value.WallLineId == line.Id && firstAnchor.Value.WallSideSign != 0)
                        {
                            side = firstAnchor.Value.WallSideSign;
                        }
                        else
                        {
                            double distPlus = Math.Abs(across - poly.OffsetPlus);
                            double distMinus = Math.Abs(across - poly.OffsetMinus);
                            double distAxis = Math.Abs(across);
                            // The side goes to the nearest of the plus face, the minus face and
                            // the axis, and a face counts only within the tolerance; with faces at
                            // +100 and -100, across 80 gives side 1, and across 10 gives side 0.
                            if (distPlus <= distAxis && distPlus <= distMinus && distPlus <= tolerance)
                                side = 1;
                            else if (distMinus <= distAxis && distMinus <= distPlus && distMinus <= tolerance)
                                side = -1;
                        }

                        Point edgePoint = poly.GetPointAt(edge, poly.GetSideOffset(side));
                        return new DimensionAnchorInfo
                        {
                            WorldPoint = new Point(Math.Round(edgePoint.X, 1), Math.Round(edgePoint.Y, 1)),
                            Kind = DimensionAnchorKind.NodeOrOpening,
                            ElementId = opening.Id,
                            WallLineId = line.Id,
                            WallSideSign = side
                        };
                    }
                }
            }

            // 3) Грани стен
            DimensionAnchorInfo? bestFace = null;
            double bestFaceDist = tolerance;
            foreach (var poly in wallPolygons.Values)
            {
                if (!IsPlaneMatch(poly.Line.PlaneId, activePlaneId, project)) continue;
                // Both faces of every wall on the active plane are tested, and the closest face
                // within the tolerance is kept.
                foreach (int side in new[] { 1, -1 })
                {
                    if (poly.IsArc)
                    {
                        double sideOffset = poly.GetSideOffset(side);
                        var arc = poly.Arc;
                        if (!ArcGeometryHelper.TryProjectOntoArc(in arc, rawWorldPt, tolerance, out double arcAlong, out _, out _))
                            continue;

                        Point facePoint = arc.GetPointAtDistance(arcAlong, sideOffset);
                        double dist = Math.Sqrt(Math.Pow(rawWorldPt.X - facePoint.X, 2) + Math.Pow(rawWorldPt.Y - facePoint.Y, 2));
                        if (dist < bestFaceDist)
                        {
                            bestFaceDist = dist;
                            // Once a first anchor exists, the returned point is that anchor
                            // projected onto this face; the cursor only selects the face.
                            Point anchorPoint = firstAnchor.HasValue
                                ? poly.ProjectPointOntoFace(firstAnchor.Value.WorldPoint, side)
                                : new Point(Math.Round(facePoint.X, 1), Math.Round(facePoint.Y, 1));
                            bestFace = new DimensionAnchorInfo
                            {
                                WorldPoint = anchorPoint,
                                Kind = DimensionAnchorKind.PhantomWallFace,
                                ElementId = poly.Line.StartNodeId,
                                WallLineId = poly.Line.Id,
                                WallSideSign = side
                            };
                        }
                    }
                    else
                    {
                        var (faceStart, faceEnd) = poly.GetFaceSegment(side);
                        double fdx = faceEnd.X - faceStart.X;
                        double fdy = faceEnd.Y - faceStart.Y;
                        double faceLen = Math.Sqrt(fdx * fdx + fdy * fdy);
                        // Faces shorter than 1 unit are skipped, which also avoids dividing by a
                        // near-zero length.
                        if (faceLen < 1.0) continue;

                        double ux = fdx / faceLen;
                        double uy = fdy / faceLen;
                        double t = (rawWorldPt.X - faceStart.X) * ux + (rawWorldPt.Y - faceStart.Y) * uy;
                        // The cursor's projection must lie on the face or within the tolerance
                        // past either end; the nearest point is then clamped onto the face itself.
                        if (t < -tolerance || t > faceLen + tolerance) continue;

                        double tClamped = Math.Clamp(t, 0.0, faceLen);
                        var nearest = new Point(faceStart.X + ux * tClamped, faceStart.Y + uy * tClamped);
                        double dist = Math.Sqrt(Math.Pow(rawWorldPt.X - nearest.X, 2) + Math.Pow(rawWorldPt.Y - nearest.Y, 2));
                        if (dist < bestFaceDist)
                        {
                            bestFaceDist = dist;
                            Point anchorPoint;
                            if (firstAnchor.HasValue)
                            {
                                Point first = firstAnchor.Value.WorldPoint;
                                // The first anchor is projected and clamped onto this face; for a
                                // face from (0,0) to (1000,0) and a first point at (1200,300), t =
                                // 1200 is clamped to 1000, giving (1000,0).
                                double tFirst = (first.X - faceStart.X) * ux + (first.Y - faceStart.Y) * uy;
                                tFirst = Math.Clamp(tFirst, 0.0, faceLen);
                                anchorPoint = new Point(Math.Round(faceStart.X + ux * tFirst, 1), Math.Round(faceStart.Y + uy * tFirst, 1));
                            }
                            else
                            {
                                anchorPoint = new Point(Math.Round(faceStart.X + ux * tClamped, 1), Math.Round(faceStart.Y + uy * tClamped, 1));
                            }
                            bestFace = new DimensionAnchorInfo
                            {
                                WorldPoint = anchorPoint,
                                Kind = DimensionAnchorKind.PhantomWallFace,
                                ElementId = poly.Line.StartNodeId,
                                WallLineId = poly.Line.Id,
                                WallSideSign = side
                            };
                        }
                    }
                }
            }

            // With no corner, opening or face within the tolerance, the rounded raw point is
            // returned.
            if (bestFace.HasValue) return bestFace.Value;
            return fallback;
        }

        /// <summary>
        /// Знаковое расстояние точки от линии start→end по её перпендикуляру.
        /// </summary>
        private double ComputePerpSignedOffset(Point start, Point end, Point point)
        {
            // Positive results lie to the left of start→end, since the perpendicular is (-dy, dx)
            // normalised; for start (0,0), end (100,0), the point (50,20) gives 20 and (50,-20)
            // gives -20, and a zero-length segment gives 0.
            double dx = end.X - start.X;
            double dy = end.Y - start.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len == 0.0) return 0.0;

            double perpX = -dy / len;
            double perpY = dx / len;
            double px = point.X - start.X;
            double py = point.Y - start.Y;
            return px * perpX + py * perpY;
        }

        internal bool UpdateDependentDimensions(ProjectDocument project, HashSet<Guid> changedIds)
        {
            return false;
        }
    }
}
