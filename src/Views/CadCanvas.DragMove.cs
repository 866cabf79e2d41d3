/*
 * Drives select-tool dragging and keyboard input on the CAD canvas. On mouse down,
 * HandleSelectToolMouseDown chooses what to drag: a node, an opening, a dimension or a line, or
 * else it starts a selection box. HandleMovingLogic then applies each mouse move, and the matching
 * FinishMoving method commits the result on release. The methods share the _moving fields, the
 * _isMoving flag and two snapshots, one of node positions and one of dimension lengths. Node and
 * line drags try the full move, then X only, then Y only, and roll back to the snapshot when a
 * locked dimension or an arc opening would be broken. Key handling covers the dimension edit box,
 * undo and redo, Esc cancellation, typed lengths and rectangle sizes, and Delete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DaltaZo.Core.Models;
using DaltaZo.Models;
using DaltaZo.Services.Cad2D;
using DaltaZo.ViewModels;
using DaltaZo.Helpers;
using Point = System.Windows.Point;


namespace DaltaZo.Views
{
    public partial class CadCanvas : Canvas
    {
        /// <summary>
        /// The checks run in a fixed order. A modifier click toggles selection, then a handle drag
        /// is tried, then the hit is tested in priority node, opening, dimension, line, and empty
        /// space starts a box. Each branch captures the mouse, so moves outside the control still
        /// arrive here.
        /// </summary>
        private void HandleSelectToolMouseDown(MainViewModel vm, Point screenPosition, Point logicalPoint)
        {
            if (TryToggleSelectionWithModifiers(vm, logicalPoint))
                return;

            if (TryBeginHandleDrag(vm, screenPosition))
                return;

            // The screen start point and the false _isMoving flag feed the 4-pixel dead zone in
            // StartMovingIfNeeded. Until the pointer leaves that zone, the drag stays pending and
            // no undo entry is written.
            _moveStartScreenPos = screenPosition;
            _isMoving = false;
            // These hold the last accepted line shift and are the fallback values for the per-axis
            // retries in the line-drag branch, so they must start at zero for every new drag.
            _moveLineActualShiftX = 0;
            _moveLineActualShiftY = 0;

            // Opening and dimension drags never rebuild these snapshots. Clearing them here makes
            // EnforceLockedDimensionsSnapback return false at once for those drags instead of
            // testing stale data.
            _dimensionsSnapshot.Clear();
            _nodesSnapshot.Clear();

            SnapResult snap = FindSnapCandidates(logicalPoint, _scale, vm.CurrentProject);
            Guid actPlane = GetActivePlaneId(vm.CurrentProject);
            // A node is grabbed only when it belongs to the active plane. Otherwise the click
            // falls through to the opening, dimension and line checks.
            if (snap.Type == SnapType.Node && snap.SnappedItem is NodeModel grabbedNode &&
                IsPlaneMatch(grabbedNode.PlaneId, actPlane, vm.CurrentProject))
            {
                vm.SelectedItem = grabbedNode;
                _movingNode = grabbedNode;
                // Each move computes the node target as start position plus mouse delta rather
                // than adding up increments, so the 0.1 rounding in the move branch never drifts.
                _moveStartMouse = logicalPoint;
                _moveStartNodePos = new Point(grabbedNode.X, grabbedNode.Y);
                // ApplyMovingNodeExact later moves every node recorded in _wallNodesCaptured by
                // the same delta as the grabbed node.
                CaptureNodeAndConnectedWalls(grabbedNode, vm.CurrentProject);
                // The snapshot is taken before anything moves. It holds the baseline lengths of
                // locked dimensions and the positions that a rejected step rolls back to.
                UpdateNodesSnapshot(vm.CurrentProject);
                // An existing multi-selection survives only when the grabbed item is part of it.
                // Grabbing anything else drops the multi-selection.
                if (!_selectedVisualElements.Contains(grabbedNode))
                    _selectedVisualElements.Clear();
                CaptureMouse();
                InvalidateVisual();
                return;
            }

            if (snap.Type == SnapType.Opening && snap.SnappedItem is OpeningModel openingModel)
            {
                vm.SelectedItem = openingModel;
                _movingOpening = openingModel;
                // The hosting line is looked up among active-plane lines and may be null. In that
                // case the opening branch of HandleMovingLogic never runs, but FinishMovingOpening
                // still clears the state on release.
                _movingOpeningLine = GetActivePlaneLines(vm.CurrentProject).FirstOrDefault(l => l.Openings?.Contains(openingModel) == true);
                _moveOpeningStartMouse = logicalPoint;
                // Both the start mouse point and the start distance are kept, so every move sets
                // the distance as start plus total travel along the line.
                _moveOpeningStartDist = openingModel.DistanceFromStart;
                if (!_selectedVisualElements.Contains(openingModel))
                    _selectedVisualElements.Clear();
                CaptureMouse();
                InvalidateVisual();
                return;
            }

            if (snap.Type == SnapType.Dimension && snap.SnappedItem is DimensionModel draggedDim &&
                IsPlaneMatch(draggedDim.PlaneId, actPlane, vm.CurrentProject))
            {
                vm.SelectedItem = draggedDim;
                _movingDimension = draggedDim;
                // This stays false until StartMovingIfNeeded sees real movement.
                // FinishMovingDimension commits only when it is true, so a plain click on a
                // dimension changes nothing.
                _canUndoMove = false;
                if (!_selectedVisualElements.Contains(draggedDim))
                    _selectedVisualElements.Clear();
                CaptureMouse();
                InvalidateVisual();
                return;
            }

            if ((snap.Type == SnapType.Line || snap.Type == SnapType.Midpoint) &&
                snap.SnappedItem is LineModel lineModel &&
                IsPlaneMatch(lineModel.PlaneId, actPlane, vm.CurrentProject))
            {
                vm.SelectedItem = lineModel;
                StartMoveLine(lineModel, logicalPoint, true);
                // This rebuilds the node and dimension snapshots for the line drag, after
                // StartMoveLine has run.
                UpdateNodesSnapshot(vm.CurrentProject);
                if (!_selectedVisualElements.Contains(lineModel))
                    _selectedVisualElements.Clear();
                CaptureMouse();
                InvalidateVisual();
                return;
            }

            // A click on empty space clears both kinds of selection and opens a zero-size
            // selection box in screen coordinates.
            vm.SelectedItem = null;
            _selectedVisualElements.Clear();
            _selectionBoxStart = screenPosition;
            _selectionBox = new Rect(screenPosition, screenPosition);
            CaptureMouse();
            InvalidateVisual();
        }

        /// <summary>
        /// Records each node's position by Id and the measured length of each dimension anchored at
        /// both ends. Both maps are cleared first, so items that no longer exist leave no entries.
        /// </summary>
        private void UpdateNodesSnapshot(ProjectDocument project)
        {
            _dimensionsSnapshot.Clear();
            _nodesSnapshot.Clear();

            if (project?.Nodes == null) return;

            foreach (var n in project.Nodes)
            {
                _nodesSnapshot[n.Id] = new Point(n.X, n.Y);
            }

            if (project.Dimensions == null) return;

            // The wall polygons are built once and reused for every dimension's anchor lookup.
            var polygons = BuildProjectWallPolygons(project);
            // Dimensions missing either element id are skipped. So is any dimension whose anchor
            // point cannot be resolved, and such a dimension is never checked by
            // EnforceLockedDimensionsSnapback.
            foreach (var dim in project.Dimensions.Where(d => d.StartElementId.HasValue && d.EndElementId.HasValue))
            {
                Point? s = GetElementPoint(dim.StartElementId.Value, project, true, dim, polygons);
                Point? e = GetElementPoint(dim.EndElementId.Value, project, false, dim, polygons);
                if (s.HasValue && e.HasValue)
                {
                    // This is the straight-line distance between the anchors; for example (0,0) to
                    // (300,400) gives 500.
                    double dist = Math.Sqrt(Math.Pow(e.Value.X - s.Value.X, 2) + Math.Pow(e.Value.Y - s.Value.Y, 2));
                    _dimensionsSnapshot[dim.Id] = dist;
                }
            }
        }

        /// <summary>
        /// Moves nothing and only reports. It returns true at the first locked dimension whose
        /// current length differs from its snapshot length by more than 1.5. It returns false when
        /// the snapshot map is empty or no dimensions exist.
        /// </summary>
        private bool EnforceLockedDimensionsSnapback(ProjectDocument project)
        {
            if (project?.Dimensions == null || _dimensionsSnapshot.Count == 0) return false;

            var polygons = BuildProjectWallPolygons(project);
            foreach (var dim in project.Dimensions)
            {
                if (!dim.IsLocked || !_dimensionsSnapshot.TryGetValue(dim.Id, out var lockedDist)) continue;
                if (!dim.StartElementId.HasValue || !dim.EndElementId.HasValue) continue;

                var s = GetElementPoint(dim.StartElementId.Value, project, true, dim, polygons);
                var e = GetElementPoint(dim.EndElementId.Value, project, false, dim, polygons);
                if (!s.HasValue || !e.HasValue) continue;

                double d = Math.Sqrt(Math.Pow(e.Value.X - s.Value.X, 2) + Math.Pow(e.Value.Y - s.Value.Y, 2));

                // With a locked length of 500, a measured 501.2 passes (difference 1.2) while 502
                // fails (difference 2).
                if (Math.Abs(d - lockedDist) > 1.5)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Copies the current node positions into the snapshot, not back into the nodes. An
        /// accepted drag step becomes the new baseline that later rollbacks return to. The
        /// dimension lengths are left at their drag-start values.
        /// </summary>
        private void RestoreNodesSnapshot(ProjectDocument project)
        {
            if (project?.Nodes == null) return;
            foreach (var n in project.Nodes)
            {
                _nodesSnapshot[n.Id] = new Point(n.X, n.Y);
            }
        }

        /// <summary>
        /// Writes the snapshot positions back into the nodes, undoing a rejected step. Nodes
        /// without an entry are left alone, and an empty snapshot does nothing.
        /// </summary>
        private void RestoreToNodesSnapshot(ProjectDocument project)
        {
            if (project?.Nodes == null || _nodesSnapshot.Count == 0) return;
            foreach (var n in project.Nodes)
            {
                if (_nodesSnapshot.TryGetValue(n.Id, out var p))
                {
                    n.X = p.X;
                    n.Y = p.Y;
                }
            }
        }

        /// <summary>
        /// Returns false while the pointer is under 4 pixels from the start point on both axes. For
        /// example, a start of (100,100) and a pointer at (103,102) stays pending, while (105,100)
        /// starts the drag. Once _isMoving is set, later calls return true at once.
        /// </summary>
        private bool StartMovingIfNeeded(MainViewModel vm, MouseEventArgs e)
        {
            if (_isMoving) return true;
            
            Point p = e.GetPosition(this);
            if (Math.Abs(p.X - _moveStartScreenPos.X) < 4 && Math.Abs(p.Y - _moveStartScreenPos.Y) < 4)
                return false;

            _isMoving = true;
            // Undo state is saved only when some drag target is set. This happens exactly once per
            // drag, at the moment the dead zone is crossed.
            if (_movingNode != null || _movingLine != null || _movingOpening != null || _movingDimension != null)
            {
                vm.SaveStateForUndo(); // Записываем историю только если реально начался сдвиг
                _canUndoMove = true;
            }

            return true;
        }

        /// <summary>
        /// Returns true when a drag mode handled the move, and false when it fell through to the
        /// hover and snap preview at the end. The branch order sets the priority: arc sagitta,
        /// dimension, opening, node, line, then the dimension tool.
        /// </summary>
        private bool HandleMovingLogic(MainViewModel vm, Point logicalPoint, MouseEventArgs e)
        {
            // Dragging an arc's sagitta
            if (_draggingLine != null && vm.IsSelectToolActive && e.LeftButton == MouseButtonState.Pressed)
            {
                // Arc sagitta dragging is handled entirely by HandleMovingLogic_DraggingLine.
                return HandleMovingLogic_DraggingLine(vm, logicalPoint, e);
            }

            if (_movingDimension != null && vm.IsSelectToolActive && e.LeftButton == MouseButtonState.Pressed)
            {
                // While the drag is still pending inside the dead zone, the move counts as
                // handled, so no hover preview runs.
                if (!StartMovingIfNeeded(vm, e)) return true;
                _currentMouse = logicalPoint;
                // The offset is recomputed from the absolute mouse position against the
                // dimension's stored endpoints on every move, not from a delta.
                _movingDimension.Offset = GetSnappedPoint(new Point(_movingDimension.StartX, _movingDimension.StartY), new Point(_movingDimension.EndX, _movingDimension.EndY), logicalPoint);
                InvalidateVisual();
                return true;
            }

            // Dragging an opening
            if (_movingOpening != null && _movingOpeningLine != null && vm.IsSelectToolActive)
            {
                if (!StartMovingIfNeeded(vm, e)) return true;

                if (_movingOpeningLine.StartNode != null && _movingOpeningLine.EndNode != null && vm.CurrentProject != null)
                {
                    double lineLength;
                    double newDist;
                    // On an arc, both the current and the start mouse points are projected onto
                    // the arc, and the difference in arc position is added to the start distance.
                    // A very short arc or a failed projection leaves the opening where it is.
                    if (_movingOpeningLine.TryGetArcMetrics(out ArcCircleMetrics arcMetrics))
                    {
                        lineLength = arcMetrics.ArcLength;
                        if (lineLength <= 0.1 ||
                            !ArcGeometryHelper.TryProjectOntoArc(in arcMetrics, logicalPoint, 500, out double currentArcPos, out _, out _) ||
                            !ArcGeometryHelper.TryProjectOntoArc(in arcMetrics, _moveOpeningStartMouse, 500, out double startArcPos, out _, out _))
                        {
                            return true;
                        }
                        _currentMouse = logicalPoint;
                        newDist = _moveOpeningStartDist + (currentArcPos - startArcPos);
                    }
                    else
                    {
                        // On a straight line, the mouse travel is projected onto the unit
                        // direction of the line. For example, on a line from (0,0) to (400,0), a
                        // mouse moving from (100,50) to (160,80) gives 60*1 + 30*0 = 60, so a
                        // start distance of 100 becomes 160.
                        double lineDx = _movingOpeningLine.EndNode.X - _movingOpeningLine.StartNode.X;
                        double lineDy = _movingOpeningLine.EndNode.Y - _movingOpeningLine.StartNode.Y;
                        lineLength = Math.Sqrt(lineDx * lineDx + lineDy * lineDy);
                        if (lineLength <= 0.1)
                        {
                            return true;
                        }
                        _currentMouse = logicalPoint;
                        double projected = (logicalPoint.X - _moveOpeningStartMouse.X) * (lineDx / lineLength) +
                                           (logicalPoint.Y - _moveOpeningStartMouse.Y) * (lineDy / lineLength);
                        newDist = _moveOpeningStartDist + projected;
                    }

                    // When a locked dimension is attached to the moving opening, the opening is
                    // pinned to its start distance whatever the mouse does.
                    if (vm.CurrentProject.Dimensions.Any(IsLockedDimensionOnMovingOpening))
                    {
                        newDist = _moveOpeningStartDist;
                    }
                    else
                    {
                        // The distance is rounded to 0.1 and clamped to [0, length − width]. For
                        // example, length 400 and width 90 give a maximum of 310, so 325.37
                        // becomes 310. When the width exceeds the length, the upper bound becomes
                        // 0.
                        newDist = Math.Max(0, Math.Min(Math.Max(0, lineLength - _movingOpening.Width), Math.Round(newDist, 1)));
                    }

                    double oldDist = _movingOpening.DistanceFromStart;
                    // Changes of 0.05 or less are ignored, which skips the dimension updates and
                    // redraws for moves that round to the same position.
                    if (Math.Abs(newDist - oldDist) > 0.05)
                    {
                        _movingOpening.DistanceFromStart = newDist;
                        _movingOpeningDistance = newDist;
                        // Dimensions tied to the opening are shifted by the same delta first, then
                        // all connected dimensions are recalculated from the new geometry.
                        ShiftOpeningDimensions(_movingOpening.Id, _movingOpeningLine, newDist - oldDist, vm.CurrentProject);
                        UpdateConnectedDimensions(vm.CurrentProject);
                        InvalidateVisual();
                    }
                }
                return true;
            }

            // Dragging a node (Select Tool)
            if (_movingNode != null && vm.IsSelectToolActive)
            {
                if (!StartMovingIfNeeded(vm, e)) return true;
                _currentMouse = logicalPoint;
                // The target is the node's start position plus the total mouse travel, rounded to
                // 0.1.
                var targetX = Math.Round(_moveStartNodePos.X + (logicalPoint.X - _moveStartMouse.X), 1);
                var targetY = Math.Round(_moveStartNodePos.Y + (logicalPoint.Y - _moveStartMouse.Y), 1);

                ApplyMovingNodeExact(vm.CurrentProject, targetX, targetY);

                // Any violation triggers a retry along X only, then Y only. This lets the node
                // slide along a blocked direction instead of freezing.
                if (HasMoveViolations(vm.CurrentProject))
                {
                    // After the rollback, _movingNode.Y holds the last accepted Y, so this attempt
                    // moves only along X.
                    RestoreToNodesSnapshot(vm.CurrentProject);
                    ApplyMovingNodeExact(vm.CurrentProject, targetX, _movingNode.Y);

                    if (HasMoveViolations(vm.CurrentProject))
                    {
                        RestoreToNodesSnapshot(vm.CurrentProject);
                        // After the rollback, _movingNode.X holds the last accepted X, so this
                        // attempt moves only along Y.
                        ApplyMovingNodeExact(vm.CurrentProject, _movingNode.X, targetY);

                        if (HasMoveViolations(vm.CurrentProject))
                        {
                            // All three attempts failed, so every node returns to its last
                            // accepted position.
                            RestoreToNodesSnapshot(vm.CurrentProject);
                        }
                        else
                        {
                            // Each successful attempt updates the snapshot so the next mouse move
                            // rolls back to this position, not to the drag start.
                            RestoreNodesSnapshot(vm.CurrentProject);
                        }
                    }
                    else
                    {
                        RestoreNodesSnapshot(vm.CurrentProject);
                    }
                }
                else
                {
                    RestoreNodesSnapshot(vm.CurrentProject);
                }

                UpdateConnectedDimensions(vm.CurrentProject);
                InvalidateVisual();
                return true;
            }

            // Dragging a whole straight line (Select Tool)
            if (_movingLine != null && vm.IsSelectToolActive)
            {
                if (!StartMovingIfNeeded(vm, e)) return true;
                _currentMouse = logicalPoint;
                // The deltas are measured from the mouse start and rounded to 0.1.
                // ApplyMovingLineExact uses them as absolute offsets from the endpoints' start
                // positions.
                var dx = Math.Round(logicalPoint.X - _moveLineStartMouse.X, 1);
                var dy = Math.Round(logicalPoint.Y - _moveLineStartMouse.Y, 1);

                // Only locked dimensions are checked for line moves; the arc-opening check used
                // for nodes is not applied here.
                ApplyMovingLineExact(vm.CurrentProject, dx, dy);

                if (!EnforceLockedDimensionsSnapback(vm.CurrentProject))
                {
                    // The accepted shift is stored so that later single-axis retries can keep the
                    // other axis at its last accepted value.
                    _moveLineActualShiftX = dx;
                    _moveLineActualShiftY = dy;
                    RestoreNodesSnapshot(vm.CurrentProject);
                }
                else
                {
                    RestoreToNodesSnapshot(vm.CurrentProject);
                    // This retries X only, keeping Y at the last accepted shift.
                    ApplyMovingLineExact(vm.CurrentProject, dx, _moveLineActualShiftY);

                    if (!EnforceLockedDimensionsSnapback(vm.CurrentProject))
                    {
                        _moveLineActualShiftX = dx;
                        RestoreNodesSnapshot(vm.CurrentProject);
                    }
                    else
                    {
                        RestoreToNodesSnapshot(vm.CurrentProject);
                        // This retries Y only, keeping X at the last accepted shift.
                        ApplyMovingLineExact(vm.CurrentProject, _moveLineActualShiftX, dy);

                        if (!EnforceLockedDimensionsSnapback(vm.CurrentProject))
                        {
                            _moveLineActualShiftY = dy;
                            RestoreNodesSnapshot(vm.CurrentProject);
                        }
                        else
                        {
                            RestoreToNodesSnapshot(vm.CurrentProject);
                        }
                    }
                }

                UpdateConnectedDimensions(vm.CurrentProject);
                InvalidateVisual();
                return true;
            }

            if (vm.IsDimensionToolActive)
            {
                // With the dimension tool active, moves always go to the dimension preview and
                // skip hover snapping.
                HandleDragDimension(vm, logicalPoint);
                InvalidateVisual();
                return true;
            }

            // Hover mode: while a line or rectangle is in progress the preview point gets polar
            // snapping. After an arc start without a midpoint, it comes from the radius
            // calculation.
            _hoverDimensionAnchor = null;
            if (_lineStartNode != null || _dimRectStart.HasValue)
            {
                _currentMouse = ApplyPolarSnap(logicalPoint, vm);
            }
            else if (vm.IsNewArcToolActive && _arcStartNode != null && _arcMidNode == null)
            {
                _currentMouse = CalculateArcMidPointFromRadius(logicalPoint, vm);
            }
            else
            {
                _currentMouse = logicalPoint;
            }

            // Snapping uses the raw mouse point. A redraw is requested only when the snapped item
            // or snap type changes, which avoids repainting on every move.
            SnapResult result = FindSnapCandidates(logicalPoint, _scale, vm.CurrentProject);
            if (_snappedItem != result.SnappedItem || _snapType != result.Type)
            {
                _snappedItem = result.SnappedItem;
                _snapType = result.Type;
                InvalidateVisual();
            }

            return false;
        }

        /// <summary>
        /// A move is invalid when a locked dimension drifts, or when an arc line from
        /// GetLinesForSagittaCheck has openings that fail sagitta validation. Straight lines and
        /// arcs without openings are skipped, and a null project counts as valid.
        /// </summary>
        private bool HasMoveViolations(ProjectDocument project)
        {
            if (project == null) return false;

            if (EnforceLockedDimensionsSnapback(project)) return true;

            foreach (var line in GetLinesForSagittaCheck(project))
            {
                if (line.IsArc)
                {
                    var openings = line.Openings;
                    if (openings != null && openings.Count > 0 &&
                        !line.ValidateAllOpeningsForSagitta(line.ArcSagitta, line.CachedInwardSign, out string _))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Places the moving node at (x, y). Every other captured node is shifted by the same delta
        /// from its captured position and rounded to 0.1. For example, a start of (100,100) and a
        /// target of (110,95) give a delta of (10,−5), so a captured node at (300,100) goes to
        /// (310,95).
        /// </summary>
        private void ApplyMovingNodeExact(ProjectDocument project, double x, double y)
        {
            if (_movingNode == null || project?.Nodes == null) return;
            
            double dx = x - _moveStartNodePos.X;
            double dy = y - _moveStartNodePos.Y;

            _movingNode.X = x;
            _movingNode.Y = y;

            // Positions come from the captured values rather than the current ones, so calling
            // this again with the same target gives the same result. This is what makes the
            // rollback and retry sequence safe.
            var affectedNodeIds = new HashSet<Guid> { _movingNode.Id };
            foreach (var kvp in _wallNodesCaptured)
            {
                if (kvp.Key == _movingNode.Id) continue;
                var otherNode = project.Nodes.FirstOrDefault(n => n.Id == kvp.Key);
                // Captured ids with no matching node in the project are skipped.
                if (otherNode != null)
                {
                    otherNode.X = Math.Round(kvp.Value.X + dx, 1);
                    otherNode.Y = Math.Round(kvp.Value.Y + dy, 1);
                    affectedNodeIds.Add(otherNode.Id);
                }
            }

            // Only lines touching the moved nodes are refreshed.
            UpdateLinesByNodeIds(project, affectedNodeIds);
        }

        /// <summary>
        /// Sets both endpoints to their drag-start positions plus (dx, dy), rounded to 0.1. The
        /// move is absolute, so retries with a mixed accepted and new delta stay consistent. It
        /// does nothing unless both endpoint nodes exist.
        /// </summary>
        private void ApplyMovingLineExact(ProjectDocument project, double dx, double dy)
        {
            if (_movingLine?.StartNode == null || _movingLine.EndNode == null || project?.Nodes == null) return;

            _movingLine.StartNode.X = Math.Round(_moveLineStartNodePos.X + dx, 1);
            _movingLine.StartNode.Y = Math.Round(_moveLineStartNodePos.Y + dy, 1);
            _movingLine.EndNode.X = Math.Round(_moveLineEndNodePos.X + dx, 1);
            _movingLine.EndNode.Y = Math.Round(_moveLineEndNodePos.Y + dy, 1);

            UpdateLinesByNodeIds(project, new HashSet<Guid> { _movingLine.StartNodeId, _movingLine.EndNodeId });
        }

        /// <summary>
        /// Commits only when the drag actually started. A click without movement just releases
        /// capture and clears state, without refreshing or marking the project modified.
        /// </summary>
        private void FinishMovingNode()
        {
            if (_movingNode == null) return;
            if (_isMoving)
            {
                var vm = DataContext as MainViewModel;
                if (vm != null && vm.CurrentProject != null)
                {
                    // The lambda and the reselection use this local copy, because the field is set
                    // to null further down.
                    var nodeToReselect = _movingNode;
                    vm.RunPreservingSelection(() =>
                    {
                        UpdateLinesByNodeIds(vm.CurrentProject, new HashSet<Guid> { nodeToReselect.Id });
                        ProjectCleaner.RefreshProject(vm.CurrentProject);
                        vm.MarkAsModified();
                    });
                    // The moved node is selected again if the refresh changed the selection.
                    if (vm.SelectedItem != nodeToReselect)
                    {
                        vm.SelectedItem = nodeToReselect;
                    }
                }
            }
            _movingNode = null;
            _isMoving = false;
            _wallNodesCaptured.Clear();
            ReleaseMouseCapture();
            InvalidateVisual();
        }

        /// <summary>
        /// Mirrors FinishMovingNode for whole-line drags. Lines are refreshed only when both
        /// endpoint nodes still exist.
        /// </summary>
        private void FinishMovingLine()
        {
            if (_movingLine == null) return;

            if (_isMoving)
            {
                var vm = DataContext as MainViewModel;
                if (vm != null && vm.CurrentProject != null)
                {
                    var lineToReselect = _movingLine;
                    vm.RunPreservingSelection(() => 
                    {
                        if (lineToReselect.StartNode != null && lineToReselect.EndNode != null)
                        {
                            UpdateLinesByNodeIds(vm.CurrentProject, new HashSet<Guid> { lineToReselect.StartNodeId, lineToReselect.EndNodeId });
                        }
                        ProjectCleaner.RefreshProject(vm.CurrentProject);
                        vm.MarkAsModified();
                    });

                    if (vm.SelectedItem != lineToReselect)
                    {
                        vm.SelectedItem = lineToReselect;
                    }
                }
            }
            _movingLine = null;
            _isMoving = false;
            ReleaseMouseCapture();
            InvalidateVisual();
        }

        /// <summary>
        /// On release, the opening's distance is snapped with SnapDimension and clamped to [0,
        /// WallSpanLength − width] of its line, then the project is refreshed. When the hosting
        /// line or either endpoint is missing, the snapped value is kept without clamping.
        /// </summary>
        private void FinishMovingOpening()
        {
            if (_movingOpening == null) return;

            if (_isMoving)
            {
                double oldDist = _movingOpening.DistanceFromStart;
                double newDist = SnapDimension(oldDist);

                // Clamp within line wall span length constraints
                if (_movingOpeningLine?.StartNode != null && _movingOpeningLine.EndNode != null)
                {
                    double wallSpanLength = _movingOpeningLine.WallSpanLength;
                    // For example, a wall span of 500 and a width of 120 cap the distance at 380,
                    // and any negative distance becomes 0.
                    newDist = Math.Max(0, Math.Min(Math.Max(0, wallSpanLength - _movingOpening.Width), newDist));
                }

                _movingOpening.DistanceFromStart = newDist;
                _movingOpeningDistance = newDist;

                var vm = DataContext as MainViewModel;
                if (vm != null && vm.CurrentProject != null)
                {
                    var op = _movingOpening;
                    vm.RunPreservingSelection(() =>
                    {
                        ProjectCleaner.RefreshProject(vm.CurrentProject);
                        vm.MarkAsModified();
                    });
                }
            }
            _movingOpening = null;
            _movingOpeningLine = null;
            _isMoving = false;
            ReleaseMouseCapture();
            InvalidateVisual();
        }

        /// <summary>
        /// Commits only when the dimension really moved, so both flags must be true. The final
        /// offset is snapped before the project refresh, and the dimension is selected again
        /// afterwards.
        /// </summary>
        private void FinishMovingDimension()
        {
            if (_movingDimension == null) return;
            if (_isMoving && _canUndoMove)
            {
                _movingDimension.Offset = SnapDimension(_movingDimension.Offset);
                var vm = DataContext as MainViewModel;
                if (vm != null && vm.CurrentProject != null)
                {
                    var dim = _movingDimension;
                    vm.RunPreservingSelection(() =>
                    {
                        ProjectCleaner.RefreshProject(vm.CurrentProject);
                        vm.MarkAsModified();
                    });
                    if (vm.SelectedItem != dim)
                    {
                        vm.SelectedItem = dim;
                    }
                }
            }
            _movingDimension = null;
            _canUndoMove = false;
            _isMoving = false;
            ReleaseMouseCapture();
            InvalidateVisual();
        }

        /// <summary>
        /// While the dimension edit box is visible it takes every key: Enter commits, Escape
        /// cancels, and other keys return unhandled without reaching the canvas shortcuts or the
        /// base handler.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // ── Ввод значения размера ────────────────────────
            if (_editingDimension != null && _dimensionEditBox.Visibility == Visibility.Visible)
            {
                if (e.Key == Key.Enter)
                {
                    CommitDimensionEdit();
                    e.Handled = true;
                    return;
                }
                else if (e.Key == Key.Escape)
                {
                    CancelDimensionEdit();
                    e.Handled = true;
                }
                return;
            }

            base.OnPreviewKeyDown(e);
            var vm = DataContext as MainViewModel;
            if (vm == null) return;

            // ── Отмена / повтор ────────────────────────
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                if (e.Key == Key.Z && !Keyboard.IsKeyDown(Key.LeftShift))
                {
                    vm.Undo();
                    InvalidateVisual();
                    e.Handled = true;
                    return;
                }
                else if (e.Key == Key.Y || (e.Key == Key.Z && Keyboard.IsKeyDown(Key.LeftShift)))
                {
                    vm.Redo();
                    InvalidateVisual();
                    e.Handled = true;
                    return;
                }
            }

            // ── Terminate dragging (Esc) ──────────────────────────
            if (e.Key == Key.Escape && (TerminateDrag(vm) || CancelArcTool(vm)))
            {
                InvalidateVisual();
                e.Handled = true;
                return;
            }

            // ── Active drawing tools keyboard intercept ──────────
            if (vm.IsNewLineToolActive && _lineStartNode != null && HandleDimLineKeyboard(vm, e))
            {
                // The line-tool handler has already set Handled whenever it returns true, so
                // returning here just stops further processing.
                return;
            }

            if (vm.IsNewArcToolActive && _arcStartNode != null && HandleDimArcKeyboard(vm, e))
            {
                return;
            }

            if (vm.IsNewRectToolActive && _dimRectStart.HasValue && HandleDimRectKeyboard(vm, e))
            {
                return;
            }

            // ── Delete selected element (Del key)
            if (e.Key == Key.Delete)
            {
                // A multi-selection takes precedence over the single SelectedItem when deleting.
                if (vm.SelectedItem != null || _selectedVisualElements.Count > 0)
                {
                    if (_selectedVisualElements.Count > 0)
                        DeleteSelectedVisualElements(vm);
                    else
                        vm.DeleteCommand(null);
                    e.Handled = true;
                    InvalidateVisual();
                }
            }
        }

        /// <summary>
        /// Cancels every pending interaction, not just the first one found, and returns true if any
        /// was cancelled. The states cleared are: dimension picks, dimension points, the line in
        /// progress, the rectangle, an active move, and an arc sagitta drag.
        /// </summary>
        private bool TerminateDrag(MainViewModel vm)
        {
            bool terminated = false;

            if (_dimensionPickLine != null || _dimensionPickNode != null)
            {
                _dimensionPickLine = null;
                _dimensionPickNode = null;
                vm.SelectedItem = null;
                terminated = true;
            }

            if (_dimFirstPoint.HasValue || _dimSecondPoint.HasValue)
            {
                _dimFirstPoint = null;
                _dimSecondPoint = null;
                _dimStartElementId = null;
                _dimEndElementId = null;
                _dimStartAnchor = null;
                _dimEndAnchor = null;
                terminated = true;
            }

            if (_lineStartNode != null)
            {
                _dimInputLength = string.Empty;
                // A start node created by this line session is removed if no line ended up using
                // it. Nodes that already existed are kept.
                if (_lineStartNodeIsNew && vm.CurrentProject != null)
                {
                    RemoveNodeIfOrphan(_lineStartNode, vm.CurrentProject);
                    UpdateConnectedDimensions(vm.CurrentProject);
                    vm.MarkAsModified();
                }
                _lineStartNode = null;
                _lineStartNodeIsNew = false;
                ReleaseMouseCapture();
                terminated = true;
            }

            if (_dimRectStart.HasValue)
            {
                _dimRectStart = null;
                _dimInputRectX = string.Empty;
                _dimInputRectY = string.Empty;
                _isDimRectDimsActive = false;
                ReleaseMouseCapture();
                terminated = true;
            }

            if (CancelActiveMove(vm))
            {
                terminated = true;
            }

            if (_draggingLine != null)
            {
                // The arc's sagitta is reset to its value when the drag began, and connected
                // dimensions are recalculated to match.
                _draggingLine.ArcSagitta = _dragStartSagitta;
                _draggingLine = null;
                _isDraggingArc = false;
                _isMoving = false;
                ReleaseMouseCapture();

                if (vm.CurrentProject != null)
                {
                    UpdateConnectedDimensions(vm.CurrentProject);
                }
                terminated = true;
            }

            return terminated;
        }

        /// <summary>
        /// Top-row and numpad digits are appended to the typed length, and Backspace removes the
        /// last character. Only digits are accepted, so the text never holds a sign or a decimal
        /// separator.
        /// </summary>
        private bool HandleDimLineKeyboard(MainViewModel vm, KeyEventArgs e)
        {
            bool digitEntered = false;

            if (e.Key >= Key.D0 && e.Key <= Key.D9)
            {
                _dimInputLength += (e.Key - Key.D0).ToString();
                digitEntered = true;
            }
            else if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
            {
                _dimInputLength += (e.Key - Key.NumPad0).ToString();
                digitEntered = true;
            }
            else if (e.Key == Key.Back && _dimInputLength.Length > 0)
            {
                _dimInputLength = _dimInputLength.Substring(0, _dimInputLength.Length - 1);
                digitEntered = true;
            }

            if (digitEntered)
            {
                Point rawScreenPos = Mouse.GetPosition(this);
                // This converts screen to logical coordinates with the Y axis flipped. For
                // example, origin (400,300), scale 2 and screen (500,200) give logical (50,50).
                Point rawLogicalPos = new Point((rawScreenPos.X - _origin.X) / _scale, (_origin.Y - rawScreenPos.Y) / _scale);
                _currentMouse = ApplyPolarSnap(rawLogicalPos, vm);
                InvalidateVisual();
                e.Handled = true;
                return true;
            }

            // Enter with an empty input returns false, so the key continues to the other handlers.
            if (e.Key == Key.Enter && _dimInputLength.Length > 0)
            {
                // The end point comes from ApplyPolarSnap on the current preview point. The typed
                // text is not parsed in this method.
                Point target = ApplyPolarSnap(_currentMouse, vm);
                if (vm.ActivePlane != null && _lineStartNode != null)
                {
                    // Undo state is saved before any geometry changes, even when the line ends up
                    // not being created.
                    vm.SaveStateForUndo();
                    SnapResult snap = FindSnapCandidates(target, _scale, vm.CurrentProject);
                    NodeModel endNode;
                    // Ending on a line splits it, so the new segment joins at a real node on that
                    // line.
                    if (snap.Type == SnapType.Line && snap.SnappedItem is LineModel snappedLine)
                    {
                        endNode = SplitLineAtPoint(snappedLine, target, vm.ActivePlane);
                    }
                    else
                    {
                        endNode = GetOrCreateNode(target.X, target.Y, vm.ActivePlane);
                    }

                    // A segment that would start and end at the same node is skipped.
                    if (endNode != null && !ReferenceEquals(endNode, _lineStartNode))
                    {
                        CreateLine(_lineStartNode, endNode, null);
                        // Lines are chained: the end node becomes the next start. It is marked as
                        // not new so that Esc will not remove it as an orphan.
                        _lineStartNode = endNode;
                        _lineStartNodeIsNew = false;
                    }

                    _dimInputLength = string.Empty;
                    Point rawScreenPos = Mouse.GetPosition(this);
                    _currentMouse = ApplyPolarSnap(new Point((rawScreenPos.X - _origin.X) / _scale, (_origin.Y - rawScreenPos.Y) / _scale), vm);
                    InvalidateVisual();
                }
                e.Handled = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Tab switches which field receives digits: false means the X size and true means the Y
        /// size.
        /// </summary>
        private bool HandleDimRectKeyboard(MainViewModel vm, KeyEventArgs e)
        {
            if (e.Key == Key.Tab)
            {
                _isDimRectDimsActive = !_isDimRectDimsActive;
                e.Handled = true;
                InvalidateVisual();
                return true;
            }

            bool digitEntered = false;
            string chr = string.Empty;
            if (e.Key >= Key.D0 && e.Key <= Key.D9)
            {
                chr = (e.Key - Key.D0).ToString();
                digitEntered = true;
            }
            else if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
            {
                chr = (e.Key - Key.NumPad0).ToString();
                digitEntered = true;
            }

            if (digitEntered)
            {
                if (_isDimRectDimsActive)
                    _dimInputRectY += chr;
                else
                    _dimInputRectX += chr;

                InvalidateVisual();
                e.Handled = true;
                return true;
            }

            if (e.Key == Key.Back)
            {
                if (_isDimRectDimsActive && _dimInputRectY.Length > 0)
                {
                    _dimInputRectY = _dimInputRectY.Substring(0, _dimInputRectY.Length - 1);
                    InvalidateVisual();
                    e.Handled = true;
                    return true;
                }
                else if (!_isDimRectDimsActive && _dimInputRectX.Length > 0)
                {
                    _dimInputRectX = _dimInputRectX.Substring(0, _dimInputRectX.Length - 1);
                    InvalidateVisual();
                    e.Handled = true;
                    return true;
                }
            }

            // Enter needs both sizes. When parsing fails, the key is still consumed and the typed
            // state is kept.
            if (e.Key == Key.Enter && _dimInputRectX.Length > 0 && _dimInputRectY.Length > 0)
            {
                if (double.TryParse(_dimInputRectX, out double dx) && double.TryParse(_dimInputRectY, out double dy))
                {
                    dx = SnapDimension(dx);
                    dy = SnapDimension(dy);

                    if (vm.ActivePlane != null && _dimRectStart.HasValue)
                    {
                        vm.SaveStateForUndo();
                        var st = _dimRectStart.Value;
                        // The direction comes from the mouse position relative to the start. For
                        // example, start (0,0), mouse (−20,30) and sizes 400 by 300 give the far
                        // corner (−400,300).
                        double stepX = _currentMouse.X >= st.X ? 1 : -1;
                        double stepY = _currentMouse.Y >= st.Y ? 1 : -1;
                        var targetEnd = new Point(st.X + dx * stepX, st.Y + dy * stepY);

                        // The four corners go round the rectangle, and the lines are added in the
                        // order p1→p2→p3→p4→p1. GetOrCreateNode can reuse existing nodes.
                        var p1 = GetOrCreateNode(st.X, st.Y, vm.ActivePlane);
                        var p2 = GetOrCreateNode(targetEnd.X, st.Y, vm.ActivePlane);
                        var p3 = GetOrCreateNode(targetEnd.X, targetEnd.Y, vm.ActivePlane);
                        var p4 = GetOrCreateNode(st.X, targetEnd.Y, vm.ActivePlane);

                        if (p1 != null && p2 != null && p3 != null && p4 != null)
                        {
                            CreateLine(p1, p2, null);
                            CreateLine(p2, p3, null);
                            CreateLine(p3, p4, null);
                            CreateLine(p4, p1, null);
                        }

                        // Rectangle state is reset only when an active plane and start point
                        // exist. Otherwise the typed values stay.
                        _dimRectStart = null;
                        _dimInputRectX = string.Empty;
                        _dimInputRectY = string.Empty;
                        _isDimRectDimsActive = false;
                        ReleaseMouseCapture();
                        InvalidateVisual();
                    }
                }
                e.Handled = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// With Ctrl or Shift held and a project loaded, the click only toggles the hit item in the
        /// multi-selection. It returns true even on a miss, so the mouse-down starts no drag and no
        /// selection box.
        /// </summary>
        private bool TryToggleSelectionWithModifiers(MainViewModel vm, Point logicalPoint)
        {
            if (!(Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) || vm.CurrentProject == null)
                return false;

            SnapResult snap = FindSnapCandidates(logicalPoint, _scale, vm.CurrentProject);
            Guid actPlane = GetActivePlaneId(vm.CurrentProject);
            object hitItem = null;

            if (snap.Type == SnapType.Opening && snap.SnappedItem is OpeningModel openingModel)
            {
                hitItem = openingModel;
            }
            else if ((snap.Type == SnapType.Line || snap.Type == SnapType.Midpoint) &&
                     snap.SnappedItem is LineModel lineModel &&
                     IsPlaneMatch(lineModel.PlaneId, actPlane, vm.CurrentProject))
            {
                hitItem = lineModel;
            }
            else if (snap.Type == SnapType.Node && snap.SnappedItem is NodeModel nodeModel &&
                     IsPlaneMatch(nodeModel.PlaneId, actPlane, vm.CurrentProject))
            {
                hitItem = nodeModel;
            }
            else if (snap.Type == SnapType.Dimension && snap.SnappedItem is DimensionModel dimensionModel &&
                     IsPlaneMatch(dimensionModel.PlaneId, actPlane, vm.CurrentProject))
            {
                hitItem = dimensionModel;
            }

            if (hitItem == null)
                return true;

            // When the multi-selection is empty, the current single selection is added to it
            // first, so the first modifier-click extends the selection instead of replacing it.
            if (_selectedVisualElements.Count == 0 && vm.SelectedItem != null && IsSelectableInActivePlane(vm.SelectedItem, vm.CurrentProject))
                _selectedVisualElements.Add(vm.SelectedItem);

            // Remove returns false when the item was absent, in which case the item is added; this
            // makes the click a toggle.
            if (!_selectedVisualElements.Remove(hitItem))
                _selectedVisualElements.Add(hitItem);

            SyncSelectionFromVisualElements(vm);
            return true;
        }
    }
}
