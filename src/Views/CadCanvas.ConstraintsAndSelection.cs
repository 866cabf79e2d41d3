/*
 * Keeps the lines returned by GetLockedLines in line with their geometric constraints, and makes
 * the canvas react to view-model and selection changes. ApplyConstraintChain makes repeated passes
 * over those lines and enforces horizontal, vertical, parallel, perpendicular, equal-length and
 * fixed-length rules. A shared set of fixed node ids grows as nodes are placed, so each correction
 * pushes outward from nodes already settled instead of pulling them back. The static helpers
 * either keep one end and move the other, or keep the midpoint and move both ends, rounding
 * coordinates to one decimal. Selection and property handlers watch the selected item, re-run the
 * solver under the _isSolvingConstraints guard, shift openings, and delay dimension edits through
 * a 700 ms timer. Area labels for closed contours and active-plane filtering complete the drawing
 * side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using DaltaZo.ViewModels;
using DaltaZo.Models;
using DaltaZo.Core.Models;
using CommunityToolkit.Mvvm.Input;
using DaltaZo.Constants;
using DaltaZo.Services.Cad2D;
using System.Threading.Tasks;

namespace DaltaZo.Views
{
    public partial class CadCanvas : Canvas
    {
        /// <summary>
        /// Повторно применяет наложенные ограничения от набора исходных узлов. 
        /// Служит мощным компенсатором для вытеснений при перетаскивании узлов.
        /// </summary>
        private void ApplyConstraintChain(ProjectDocument project, HashSet<Guid> primaryNodeIds = null)
        {
            if (project == null) return;
            var lines = GetLockedLines(project);
            // With no lines there is nothing to solve, so the project is left untouched.
            if (lines.Count == 0) return;

            // changed starts true so at least one pass always runs. The loop ends after a pass
            // that moves nothing or after 10 passes, which bounds the work when constraints fight
            // each other and never settle.
            bool changed = true;
            int maxIterations = 10;
            int iteration = 0;

            // The caller's set is copied, so adding nodes here never changes it. Primary nodes,
            // such as nodes being dragged, count as pinned from the start. A null argument starts
            // with no pinned nodes and also turns on the full-solve branches below.
            var fixedNodes = primaryNodeIds != null ? new HashSet<Guid>(primaryNodeIds) : new HashSet<Guid>();

            while (changed && iteration < maxIterations)
            {
                changed = false;
                foreach (var childLine in lines)
                {
                    // A line with a missing node cannot be measured, so every constraint on it is
                    // skipped for this pass.
                    if (childLine.StartNode == null || childLine.EndNode == null) continue;

                    // These two flags decide which end of the line may move. A node placed earlier
                    // in this run stays fixed for every later line, so a correction propagates
                    // along a chain of linked lines.
                    bool sFixed = fixedNodes.Contains(childLine.StartNodeId);
                    bool eFixed = fixedNodes.Contains(childLine.EndNodeId);

                    bool localChanged = false;

                    // 1. Угловые: Горизонталь / Вертикаль (Row/Column)
                    if (childLine.AngularType == AngularConstraint.Horizontal && Math.Abs(childLine.StartNode.Y - childLine.EndNode.Y) > 0.001)
                    {
                        // Only the start is fixed, so the end takes its Y and becomes fixed too.
                        // Example: start Y=100 and end Y=103 give end Y=100.
                        if (sFixed && !eFixed)
                        {
                            childLine.EndNode.Y = childLine.StartNode.Y;
                            fixedNodes.Add(childLine.EndNodeId);
                            localChanged = true;
                        }
                        else if (eFixed && !sFixed)
                        {
                            childLine.StartNode.Y = childLine.EndNode.Y;
                            fixedNodes.Add(childLine.StartNodeId);
                            localChanged = true;
                        }
                        else if (primaryNodeIds == null && !sFixed && !eFixed)
                        {
                            // Жесткий боковой неподвижный сдвиг к горизонтали что бы не разуметь "рулеткой". Сохраняем длину строго!
                            double len = GetEffectiveLength(childLine);
                            // Full solve with both ends free: the line is rebuilt as a horizontal
                            // segment of its effective length around its current midpoint.
                            // Example: (0,0)-(3,4) has length 5 and midpoint (1.5,2), so it
                            // becomes (-1,2)-(4,2). Lines of length 0.1 or less are left alone.
                            if (len > 0.1)
                            {
                                double dir = childLine.EndNode.X >= childLine.StartNode.X ? 1 : -1;
                                // When both X values are equal the line is vertical, and the sign
                                // of its Y run sets which way it turns. For example, (0,0)-(0,5)
                                // turns toward +X.
                                if (Math.Abs(childLine.EndNode.X - childLine.StartNode.X) < 0.001)
                                    dir = childLine.EndNode.Y >= childLine.StartNode.Y ? 1 : -1;
                                MoveLineSymmetric(childLine, dir, 0, len, fixedNodes);
                                localChanged = true;
                            }
                        }
                        else
                        {
                            // Both ends fixed, or both free during a drag: both take their average
                            // Y, rounded to 0.1, and both are marked fixed. Example: Y 10 and 11
                            // become 10.5.
                            double avgY = Math.Round((childLine.StartNode.Y + childLine.EndNode.Y) / 2.0, 1);
                            childLine.StartNode.Y = avgY; childLine.EndNode.Y = avgY;
                            fixedNodes.Add(childLine.StartNodeId); fixedNodes.Add(childLine.EndNodeId);
                            localChanged = true;
                        }
                    }
                    else if (childLine.AngularType == AngularConstraint.Vertical && Math.Abs(childLine.StartNode.X - childLine.EndNode.X) > 0.001)
                    {
                        // Mirror of the horizontal case on X: the free end takes the fixed end's
                        // X.
                        if (sFixed && !eFixed)
                        {
                            childLine.EndNode.X = childLine.StartNode.X;
                            fixedNodes.Add(childLine.EndNodeId);
                            localChanged = true;
                        }
                        else if (eFixed && !sFixed)
                        {
                            childLine.StartNode.X = childLine.EndNode.X;
                            fixedNodes.Add(childLine.StartNodeId);
                            localChanged = true;
                        }
                        else if (primaryNodeIds == null && !sFixed && !eFixed)
                        {
                            // Жесткий боковой неподвижный сдвиг к вертикали с безопасной длиной
                            double len = GetEffectiveLength(childLine);
                            if (len > 0.1)
                            {
                                // The sign of the Y run sets the direction. A horizontal line
                                // falls back to the sign of its X run, so (0,0)-(5,0) turns to
                                // point toward +Y.
                                double dir = childLine.EndNode.Y >= childLine.StartNode.Y ? 1 : -1;
                                if (Math.Abs(childLine.EndNode.Y - childLine.StartNode.Y) < 0.001)
                                    dir = childLine.EndNode.X >= childLine.StartNode.X ? 1 : -1;
                                MoveLineSymmetric(childLine, 0, dir, len, fixedNodes);
                                localChanged = true;
                            }
                        }
                        else
                        {
                            // Both ends take the average X, rounded to 0.1. Example: X 20 and 21
                            // become 20.5.
                            double avgX = Math.Round((childLine.StartNode.X + childLine.EndNode.X) / 2.0, 1);
                            childLine.StartNode.X = avgX; childLine.EndNode.X = avgX;
                            fixedNodes.Add(childLine.StartNodeId); fixedNodes.Add(childLine.EndNodeId);
                            localChanged = true;
                        }
                    }

                    // 2. Синхронизация по Parallel (параллельно) так же, как у Перпендикуляра
                    if (childLine.ParallelToLineId != null)
                    {
                        // The parent is looked up only among the lines being solved. When it is
                        // missing, the link is removed, and continue skips this line's remaining
                        // constraints and its change flag.
                        var parentLine = lines.FirstOrDefault(l => l.Id == childLine.ParallelToLineId);
                        if (parentLine == null)
                        {
                            childLine.ParallelToLineId = null;
                            continue;
                        }
                        // False means parallel: the child's direction is matched to the parent's.
                        if (ApplyParallelConstraint(childLine, parentLine, false, fixedNodes)) localChanged = true;
                    }

                    // 3. Синхронизация по Перпендикуляру (Perpendicular)
                    if (childLine.PerpendicularToLineId != null)
                    {
                        var parentLine = lines.FirstOrDefault(l => l.Id == childLine.PerpendicularToLineId);
                        if (parentLine == null)
                        {
                            childLine.PerpendicularToLineId = null;
                            continue;
                        }
                        // True means perpendicular: the same routine turns the direction by 90
                        // degrees.
                        if (ApplyParallelConstraint(childLine, parentLine, true, fixedNodes)) localChanged = true;
                    }

                    // 4. Синхронизация длины для Равной длины (Equal)
                    if (childLine.EqualLengthToLineId != null)
                    {
                        var parentLine = lines.FirstOrDefault(l => l.Id == childLine.EqualLengthToLineId);
                        if (parentLine == null)
                        {
                            childLine.EqualLengthToLineId = null;
                            continue;
                        }
                        if (parentLine.StartNode != null && parentLine.EndNode != null)
                        {
                            // A line counts as fixed when either of its ends is fixed. That
                            // decides which of the two lines gives way.
                            bool childFixed = fixedNodes.Contains(childLine.StartNodeId) || fixedNodes.Contains(childLine.EndNodeId);
                            bool parentFixed = fixedNodes.Contains(parentLine.StartNodeId) || fixedNodes.Contains(parentLine.EndNodeId);

                            double cDx = childLine.EndNode.X - childLine.StartNode.X;
                            double cDy = childLine.EndNode.Y - childLine.StartNode.Y;
                            // Actual lengths are used here, not effective lengths, so a
                            // fixed-length target on the parent is not read at this step.
                            double childLen = Math.Sqrt(cDx * cDx + cDy * cDy);

                            double pDx = parentLine.EndNode.X - parentLine.StartNode.X;
                            double pDy = parentLine.EndNode.Y - parentLine.StartNode.Y;
                            double parentLen = Math.Sqrt(pDx * pDx + pDy * pDy);

                            // A difference of 0.1 or less counts as equal. Zero-length lines are
                            // skipped because they have no direction to scale along.
                            if (childLen > 0.001 && parentLen > 0.001 && Math.Abs(childLen - parentLen) > 0.1)
                            {
                                // Example: the child is 200 long and pinned, and the parent is
                                // (-75,0)-(75,0). The parent keeps its midpoint and direction and
                                // becomes (-100,0)-(100,0).
                                if (childFixed && !parentFixed)
                                {
                                    // Родитель подстраивается под длину дочерней линии
                                    MoveLineSymmetric(parentLine, pDx / parentLen, pDy / parentLen, childLen, fixedNodes);
                                    localChanged = true;
                                }
                                else
                                {
                                    // Дочка подстраивается под длину родительской линии
                                    MoveLineByDirection(childLine, cDx / childLen, cDy / childLen, parentLen, fixedNodes);
                                    localChanged = true;
                                }
                            }
                        }
                    }

                    // 5. Фиксированная амбарная длина
                    if (childLine.IsFixedLength)
                    {
                        // The target is FixedLengthValue when it is above 0.1; otherwise it is
                        // Length.
                        double target = GetEffectiveLength(childLine);
                        double dx = childLine.EndNode.X - childLine.StartNode.X;
                        double dy = childLine.EndNode.Y - childLine.StartNode.Y;
                        double cur = Math.Sqrt(dx * dx + dy * dy);
                        if (cur > 0.001 && Math.Abs(cur - target) > 0.1)
                        {
                            // The direction is kept and only the length is restored. Example: a
                            // target of 100 with a current length of 98 along +X puts the free end
                            // 100 from the fixed one.
                            MoveLineByDirection(childLine, dx / cur, dy / cur, target, fixedNodes);
                            localChanged = true;
                        }
                    }

                    // A change to any line forces one more pass over all lines, since moved nodes
                    // may break constraints that were already checked.
                    if (localChanged) changed = true;
                }
                iteration++;
            }
        }

        /// <summary>
        /// Применяет ограничение Parallel (или Perpendicular) для линии, отталкиваясь от target линии.
        /// </summary>
        private static bool ApplyParallelConstraint(LineModel childLine, LineModel parentLine, bool isPerpendicular, HashSet<Guid> fixedNodes)
        {
            // Any missing node means no direction can be measured, so nothing changes.
            if (childLine.StartNode == null || childLine.EndNode == null || parentLine.StartNode == null || parentLine.EndNode == null) return false;

            bool childFixed = fixedNodes.Contains(childLine.StartNodeId) || fixedNodes.Contains(childLine.EndNodeId);
            bool parentFixed = fixedNodes.Contains(parentLine.StartNodeId) || fixedNodes.Contains(parentLine.EndNodeId);

            // The reference keeps its direction and the target is turned. The child leads only
            // when it touches a fixed node and the parent does not; in every other case the parent
            // leads.
            var reference = childFixed && !parentFixed ? childLine : parentLine;
            var target = childFixed && !parentFixed ? parentLine : childLine;

            double rDx = reference.EndNode.X - reference.StartNode.X;
            double rDy = reference.EndNode.Y - reference.StartNode.Y;
            double rLen = Math.Sqrt(rDx * rDx + rDy * rDy);
            // A zero-length reference has no direction, so the constraint is skipped.
            if (rLen <= 0.001) return false;
            double dirX = rDx / rLen;
            double dirY = rDy / rLen;

            double tDx = target.EndNode.X - target.StartNode.X;
            double tDy = target.EndNode.Y - target.StartNode.Y;
            // For a perpendicular link this is the dot product, meaning the target's run along the
            // reference. For a parallel link it is the cross product, meaning its run across. The
            // target is not normalized, so the 0.001 tolerance grows with its length. Example:
            // reference (1,0) and target run (10,0.05) give 0.05 for parallel, so the target is
            // turned.
            double cross = isPerpendicular ? Math.Abs(dirX * tDx + dirY * tDy) : Math.Abs(dirX * tDy - dirY * tDx);
            if (cross <= 0.001) return false;

            // The new direction is the reference direction for parallel. For perpendicular it is
            // that direction turned 90 degrees, (-dirY, dirX).
            double nX = isPerpendicular ? -dirY : dirX;
            double nY = isPerpendicular ? dirX : dirY;
            // The direction is flipped to the side the target already points to, so its ends do
            // not swap. Example: n=(1,0) and target run (-10,0.5) give a dot of -10, so n becomes
            // (-1,0).
            if ((nX * tDx + nY * tDy) < 0) { nX = -nX; nY = -nY; }

            // Effective length is used, so a line with a fixed length keeps it while it turns.
            double tLen = GetEffectiveLength(target);
            if (tLen <= 0.1) return false;

            // ВАЖНО: При подтягивании параллельной/перпендикулярной линии мы обязаны вытеснить ребенка вместе с родителем (передавать fixedNodes)!
            if (target == parentLine)
                MoveLineSymmetric(target, nX, nY, tLen, fixedNodes);
            else
                MoveLineByDirection(target, nX, nY, tLen, fixedNodes);

            // True whenever a turn was applied, which makes ApplyConstraintChain run another pass.
            return true;
        }

        /// <summary>
        /// FixedLengthValue is used only when IsFixedLength is set and the value is above 0.1;
        /// otherwise the line's Length is returned.
        /// </summary>
        private static double GetEffectiveLength(LineModel line)
        {
            return (line.IsFixedLength && line.FixedLengthValue > 0.1) ? (double)line.FixedLengthValue : line.Length;
        }

        /// <summary>
        /// Places the free end dist away from the fixed end along (nX,nY), rounded to 0.1, and pins
        /// it. Example: start fixed at (0,0), n=(0.6,0.8) and dist 5 put the end at (3,4).
        /// </summary>
        private static void MoveLineByDirection(LineModel line, double nX, double nY, double dist, HashSet<Guid> fixedNodes)
        {
            if (line.StartNode == null || line.EndNode == null) return;
            bool sFixed = fixedNodes.Contains(line.StartNodeId);
            bool eFixed = fixedNodes.Contains(line.EndNodeId);

            if (sFixed && !eFixed)
            {
                line.EndNode.X = Math.Round(line.StartNode.X + nX * dist, 1);
                line.EndNode.Y = Math.Round(line.StartNode.Y + nY * dist, 1);
                fixedNodes.Add(line.EndNodeId);
            }
            else if (eFixed && !sFixed)
            {
                // The end is fixed, so the start is placed dist back along the direction. Example:
                // end (3,4), n=(0.6,0.8) and dist 5 put the start at (0,0).
                line.StartNode.X = Math.Round(line.EndNode.X - nX * dist, 1);
                line.StartNode.Y = Math.Round(line.EndNode.Y - nY * dist, 1);
                fixedNodes.Add(line.StartNodeId);
            }
            else
            {
                // Обе закреплены или обе свободны — сдвигаем строго симметрично вокруг исходного центра
                MoveLineSymmetric(line, nX, nY, dist, fixedNodes);
            }
        }

        /// <summary>
        /// Keeps the midpoint and sets both ends dist/2 either side of it, rounded to 0.1. Both
        /// ends are then marked fixed, and an end that was already fixed still moves. Example:
        /// midpoint (10,10), n=(1,0) and dist 4 give (8,10)-(12,10).
        /// </summary>
        private static void MoveLineSymmetric(LineModel line, double nX, double nY, double dist, HashSet<Guid> fixedNodes)
        {
            if (line.StartNode == null || line.EndNode == null) return;
            double cx = (line.StartNode.X + line.EndNode.X) / 2.0;
            double cy = (line.StartNode.Y + line.EndNode.Y) / 2.0;
            line.StartNode.X = Math.Round(cx - nX * (dist / 2.0), 1);
            line.StartNode.Y = Math.Round(cy - nY * (dist / 2.0), 1);
            line.EndNode.X = Math.Round(cx + nX * (dist / 2.0), 1);
            line.EndNode.Y = Math.Round(cy + nY * (dist / 2.0), 1);
            fixedNodes.Add(line.StartNodeId);
            fixedNodes.Add(line.EndNodeId);
        }

        /// <summary>
        /// Draws each closed contour's area text of the active plane as a rounded label centred on
        /// the contour's CenterPoint.
        /// </summary>
        private void DrawContourAreaLabels(DrawingContext dc)
        {
            if (DataContext is not MainViewModel vm || vm.CurrentProject is null)
            {
                return;
            }

            // Contours are fetched through ClosedContourAreaService and then narrowed to the
            // active plane.
            var cache = ClosedContourAreaService.GetCachedOrAnalyze(vm.CurrentProject);
            var activePlaneId = GetActivePlaneId(vm.CurrentProject);
            var contours = cache.GetContoursForPlane(activePlaneId, vm.CurrentProject);

            if (contours.Count == 0)
            {
                return;
            }

            // PixelsPerDip lets FormattedText scale correctly on monitors with a high DPI.
            double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;

            var textTypeface = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            var labelBackground = new SolidColorBrush(Color.FromArgb(225, 255, 255, 255));
            var labelBorder = new Pen(new SolidColorBrush(Color.FromArgb(190, 200, 210, 220)), 1.0);
            var textBrush = new SolidColorBrush(Color.FromRgb(65, 80, 95));

            foreach (var contour in contours)
            {
                var screenPoint = ScreenPoint(contour.CenterPoint);

                // Labels centred more than 100 px outside the control horizontally or 50 px
                // vertically are skipped. The margins keep labels that are partly on screen near
                // an edge.
                if (screenPoint.X < -100 ||
                    screenPoint.X > ActualWidth + 100 ||
                    screenPoint.Y < -50 ||
                    screenPoint.Y > ActualHeight + 50)
                {
                    continue;
                }

                // Invariant culture is used, and the text is 12.5 units high in the fixed text
                // colour.
                var formattedText = new FormattedText(
                    contour.FormattedAreaText,
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    textTypeface,
                    12.5,
                    textBrush,
                    pixelsPerDip);

                double padX = 7.0;
                double padY = 3.0;

                // The box is centred on the contour with 7 px of horizontal and 3 px of vertical
                // padding. Example: text 60x16 at (200,100) gives a box at (163,89) sized 74x22.
                var labelRect = new Rect(
                    screenPoint.X - formattedText.Width * 0.5 - padX,
                    screenPoint.Y - formattedText.Height * 0.5 - padY,
                    formattedText.Width + padX * 2.0,
                    formattedText.Height + padY * 2.0);

                // The background is drawn first so the text that follows sits on top of it.
                dc.DrawRoundedRectangle(labelBackground, labelBorder, labelRect, 4.0, 4.0);

                dc.DrawText(
                    formattedText,
                    new Point(
                        screenPoint.X - formattedText.Width * 0.5,
                        screenPoint.Y - formattedText.Height * 0.5));
            }
        }

        /// <summary>
        /// ClipToBounds keeps drawing inside the control, Focusable lets it receive keyboard input,
        /// and a one-item context menu is routed to OnContextMenuItemClick.
        /// </summary>
        public CadCanvas()
        {
            ClipToBounds = true;
            Background = Brushes.White;
            Focusable = true;
            InitializeInputBindings();

            var menu = new ContextMenu();
            var menuItem = new MenuItem { Header = "" };
            menuItem.Click += OnContextMenuItemClick;
            menu.Items.Add(menuItem);
            ContextMenu = menu;

            // View-model events are wired here, not in the constructor, because the DataContext
            // can be replaced later.
            DataContextChanged += OnDataContextChanged;
        }

        private string _inputText = "";

        // Mouse/Touch panning & zooming
        private Point _offset = new Point(0, 0);
        /// <summary>
        /// _offset is moved to the control's centre on the first layout pass with a non-zero size.
        /// _zoom starts at 1.0.
        /// </summary>
        private double _zoom = 1.0;
        private Point _startDragPoint;

        /// <summary>
        /// Multi-selection set. A delete request removes all of it when it holds any item. It is
        /// cleared when a newly selected item is not part of it, and when the node tool flag
        /// changes.
        /// </summary>
        private List<object> _selectableItems = new();
        private Dictionary<Guid, Point> _dragStartPositions = new();
        private string _lengthInputText = "";
        private readonly CadSnapEngine _snapEngine = new CadSnapEngine();
        private List<CadCanvasSnapResult> _snapHistory = new();
        private string _angleInputText = "";
        private string _offsetInputText = "";
        /// <summary>
        /// Both dictionaries are readonly and keyed by Guid, so they are emptied or refilled, never
        /// replaced.
        /// </summary>
        private readonly Dictionary<Guid, double> _openingStartDistances = new();
        private readonly Dictionary<Guid, Point> _nodeStartPositions = new();

        /// <summary>
        /// Unhooks the old view model and hooks the new one, so events from a view model no longer
        /// shown stop reaching this canvas.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is MainViewModel oldVm)
            {
                oldVm.PropertyChanged -= UpdateSelection;
                oldVm.RequestDelete -= OnRequestDelete;
            }

            // The subscription to the old selected item is dropped too, since that item belongs to
            // the old view model.
            if (_observedSelectedItem != null)
            {
                _observedSelectedItem.PropertyChanged -= OnSelectedItemPropertyChanged;
                _observedSelectedItem = null;
            }

            _pendingDimensionTimer?.Stop();
            // A dimension edit still waiting on the timer is thrown away here, not applied.
            _pendingDimension = null;

            if (e.NewValue is MainViewModel newVm)
            {
                newVm.PropertyChanged += UpdateSelection;
                newVm.RequestDelete += OnRequestDelete;
            }
        }

        /// <summary>
        /// An item that is not the current selection is deleted alone. Otherwise a non-empty
        /// multi-selection is deleted as a whole. Otherwise the given item is deleted. With a null
        /// item and an empty set nothing is deleted, but the canvas still repaints.
        /// </summary>
        private void OnRequestDelete(object item)
        {
            if (DataContext is MainViewModel vm)
            {
                if (item != null && item != vm.SelectedItem)
                {
                    DeleteItem(vm, item, true);
                }
                else if (_selectableItems.Count > 0)
                {
                    DeleteSelectedItems(vm);
                }
                else if (item != null)
                {
                    DeleteItem(vm, item, true);
                }
                InvalidateVisual();
            }
        }

        private void UpdateSelection(object sender, PropertyChangedEventArgs e)
        {
            // _isRewiringSelection is set while this handler rewires the selection, so changes raised meanwhile are
            // ignored.
            if (_isRewiringSelection) return;

            // Only changes to one of the selection properties reset the tool state below.
            if (e.PropertyName == nameof(MainViewModel.SelectedItem) ||
                e.PropertyName == nameof(MainViewModel.SelectedOpening) ||
                e.PropertyName == nameof(MainViewModel.SelectedLine) ||
                e.PropertyName == nameof(MainViewModel.SelectedNode) ||
                e.PropertyName == nameof(MainViewModel.SelectedAxisLine) ||
                e.PropertyName == nameof(MainViewModel.SelectedRebroCm))
            {
                if (DataContext is MainViewModel vm)
                {
                    // _constraintFirstLine and _constraintFirstNode survive a selection change only while a parallel, perpendicular,
                    // equal or on-line pick is in progress.
                    if (!vm.IsConstraintParallelActive && !vm.IsConstraintPerpendActive && !vm.IsConstraintEqualActive && !vm.IsConstraintOnLineActive)
                    {
                        _constraintFirstLine = null;
                        _constraintFirstNode = null;
                    }

                    // When the dimension tool is off, any selection change commits a pending
                    // dimension at once instead of waiting for the timer.
                    if (!vm.IsDimensionToolActive)
                    {
                        CommitPendingImperativeConstraint();
                    }
                    if (!vm.IsNewArcToolActive)
                    {
                        // Partial arc input is kept only while the arc tool is active.
                        ResetArcInput();
                    }
                }
            }

            if (e.PropertyName == nameof(MainViewModel.IsGridVisible)) InvalidateVisual();

            if (e.PropertyName == nameof(MainViewModel.IsNewNodeToolActive))
            {
                // Сбрасываем временные режимы рисования прошлого инструмента
                if (_drawLineStartNode != null || _rectFirstCorner.HasValue) ReleaseMouseCapture();
                _drawLineStartNode = null;
                _isExistingTempLineStart = false;
                _rectFirstCorner = null;
                ResetArcInput();
                _hoveredItem = null;
                _selectableItems.Clear();
                InvalidateVisual();
                // The early return skips the selection rewiring below, because this notification
                // is not a selection change.
                return;
            }

            if (e.PropertyName == nameof(MainViewModel.SelectedItem) ||
                e.PropertyName == nameof(MainViewModel.SelectedOpening) ||
                e.PropertyName == nameof(MainViewModel.SelectedLine))
            {
                // Подписка на узлы и пересечения
                if (e.PropertyName == nameof(MainViewModel.SelectedItem))
                {
                    var vm = DataContext as MainViewModel;
                    if (vm != null)
                    {
                        _isRewiringSelection = true;
                        try
                        {
                            // Leaving a dimension that was being edited clears its service-line
                            // selection.
                            if (_editingDimension != null && vm.SelectedItem != _editingDimension)
                            {
                                ClearServiceLineSelection();
                            }

                            // A dimension edit waiting on the timer is applied now, before the
                            // selection moves on, so the typed value is not lost. The field is
                            // cleared before the call so it no longer refers to that dimension.
                            if (_pendingDimensionTimer != null && _pendingDimensionTimer.IsEnabled)
                            {
                                _pendingDimensionTimer.Stop();
                                var pendingDimension = _pendingDimension;
                                _pendingDimension = null;
                                if (pendingDimension != null && vm.CurrentProject != null)
                                {
                                    ApplyImperativeDimension(pendingDimension, vm);
                                }
                            }

                            // Отписка от предыдущего выделенного чтобы избежать маппинга фантомов
                            if (_observedSelectedItem != null)
                            {
                                _observedSelectedItem.PropertyChanged -= OnSelectedItemPropertyChanged;
                            }

                            // Only selected items that raise PropertyChanged are watched. Other
                            // items leave _observedSelectedItem null.
                            _observedSelectedItem = vm.SelectedItem as INotifyPropertyChanged;
                            if (_observedSelectedItem != null)
                            {
                                _observedSelectedItem.PropertyChanged += OnSelectedItemPropertyChanged;
                                // Moving the selection within the multi-selection keeps the group;
                                // selecting anything outside it clears the group.
                                if (!_selectableItems.Contains(vm.SelectedItem)) _selectableItems.Clear();

                                // Запоминаем стартовое исходное расстояние первого выделения проема чтобы не бросало узелки (Jump)
                                if (vm.SelectedItem is OpeningModel selOpn)
                                {
                                    // This distance is the baseline from which later opening moves
                                    // are measured, so the first edit does not jump the opening by
                                    // its whole distance.
                                    _selectedOpeningDistance = selOpn.DistanceFromStart;
                                }
                            }
                            else
                            {
                                _observedSelectedItem = null;
                            }
                        }
                        finally
                        {
                            _isRewiringSelection = false;
                        }
                    }
                }
                InvalidateVisual();
            }
        }

        private void OnSelectedItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Ignored while this canvas itself moves geometry (_isSolvingConstraints) or rewires the selection
            // (_isRewiringSelection); otherwise each node change made by the solver would re-enter here.
            if (_isApplyingDimValue || _isSolvingConstraints || _isRewiringSelection) return;

            if (sender is OpeningModel opening)
            {
                if (DataContext is MainViewModel vm && vm.CurrentProject != null)
                {
                    // When no opening, node, line or dimension drag is in progress, the change on
                    // the notification checked below is turned into a delta from the stored
                    // baseline. Example: baseline 120 and new value 150 shift the opening by 30.
                    if (_movingOpening == null && _movingNode == null && _movingLine == null && _movingDimension == null)
                    {
                        if (e?.PropertyName == "")
                        {
                            double delta = opening.DistanceFromStart - _selectedOpeningDistance;
                            _selectedOpeningDistance = opening.DistanceFromStart;
                            // The host is the line whose Openings holds this opening. Deltas of
                            // 0.001 or less are ignored.
                            var hostLine = GetLockedLines(vm.CurrentProject).FirstOrDefault(l => l.Openings.Contains(opening));
                            if (hostLine != null && Math.Abs(delta) > 0.001)
                            {
                                ApplyOpeningShift(opening.Id, hostLine, delta, vm.CurrentProject);
                            }
                        }
                        // Geometry is refreshed for every opening notification received while no
                        // drag is in progress.
                        RefreshProjectGeometry(vm.CurrentProject);
                    }
                    else
                    {
                        // While any of _movingOpening, _movingNode, _movingLine or _movingDimension is set the opening is not shifted
                        // here; only the baseline follows.
                        _selectedOpeningDistance = opening.DistanceFromStart;
                    }
                    // Any opening notification that reaches this point marks the project modified.
                    vm.MarkAsModified();
                    InvalidateVisual();
                }
                return;
            }

            if (sender is DimensionModel dimension)
            {
                if (DataContext is MainViewModel vm && vm.CurrentProject != null)
                {
                    if (e?.PropertyName == "")
                    {
                        // Values below ProjectConstants.GridStep are ignored, and the method
                        // returns before the project is marked modified.
                        if (dimension.Value < ProjectConstants.GridStep) return;

                        // Debounce: every edit restarts the 700 ms timer, and only the last
                        // dimension is committed once typing pauses. Example: edits at 0, 300 and
                        // 600 ms lead to one commit at about 1300 ms.
                        _pendingDimension = dimension;
                        if (_pendingDimensionTimer == null)
                        {
                            // The timer is created once, on first use, and then reused. Its Tick
                            // handler commits the pending dimension.
                            _pendingDimensionTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
                            _pendingDimensionTimer.Tick += (s, args) => CommitPendingImperativeConstraint();
                        }
                        _pendingDimensionTimer.Stop();
                        _pendingDimensionTimer.Start();
                        return;
                    }
                    vm.MarkAsModified();
                    InvalidateVisual();
                }
                return;
            }

            if (sender is LineModel)
            {
                // These line notifications only refresh geometry and repaint, then return before
                // the constraint handling below.
                if (e?.PropertyName == "" || e?.PropertyName == "" || e?.PropertyName == "" || e?.PropertyName == "")
                {
                    if (DataContext is MainViewModel vm && vm.CurrentProject != null)
                    {
                        RefreshProjectGeometry(vm.CurrentProject);
                        InvalidateVisual();
                    }
                    return;
                }
            }

            if (e?.PropertyName == "" && sender is LineModel angularLine)
            {
                if (DataContext is MainViewModel vm && vm.CurrentProject != null)
                {
                    // _isSolvingConstraints blocks re-entry while the solver moves nodes. An angular constraint
                    // replaces any parallel or perpendicular link on this line.
                    _isSolvingConstraints = true;
                    try
                    {
                        if (angularLine.AngularType != AngularConstraint.None)
                        {
                            angularLine.ParallelToLineId = null;
                            angularLine.PerpendicularToLineId = null;
                        }
                        // A null primary set runs the full solve, so a horizontal or vertical line
                        // with no fixed end is rebuilt around its midpoint at its effective
                        // length.
                        ApplyConstraintChain(vm.CurrentProject, null);
                        RefreshProjectGeometry(vm.CurrentProject);
                    }
                    finally
                    {
                        _isSolvingConstraints = false;
                    }
                }
            }

            // When the line loses its parallel flag, its own link and the link of every line
            // pointing to it are cleared. One undo state is saved before the change, and the rest
            // is then solved again.
            if (e?.PropertyName == "" && sender is LineModel parallelLine && !parallelLine.HasParallelConstraint)
            {
                if (DataContext is MainViewModel vm && vm.CurrentProject != null)
                {
                    var dependents = vm.CurrentProject.Lines.Where(l => l.ParallelToLineId == parallelLine.Id).ToList();
                    if (parallelLine.ParallelToLineId.HasValue || dependents.Count > 0)
                    {
                        _isSolvingConstraints = true;
                        try
                        {
                            vm.SaveStateForUndo();
                            parallelLine.ParallelToLineId = null;
                            foreach (var dependent in dependents)
                            {
                                dependent.ParallelToLineId = null;
                            }
                            vm.MarkAsModified();
                            ApplyConstraintChain(vm.CurrentProject, null);
                        }
                        finally
                        {
                            _isSolvingConstraints = false;
                        }
                    }
                }
            }

            // Same handling as for parallel links, applied to perpendicular links in both
            // directions.
            if (e?.PropertyName == "" && sender is LineModel perpendicularLine && !perpendicularLine.HasPerpendicularConstraint)
            {
                if (DataContext is MainViewModel vm && vm.CurrentProject != null)
                {
                    var dependents = vm.CurrentProject.Lines.Where(l => l.PerpendicularToLineId == perpendicularLine.Id).ToList();
                    if (perpendicularLine.PerpendicularToLineId.HasValue || dependents.Count > 0)
                    {
                        _isSolvingConstraints = true;
                        try
                        {
                            vm.SaveStateForUndo();
                            perpendicularLine.PerpendicularToLineId = null;
                            foreach (var dependent in dependents)
                            {
                                dependent.PerpendicularToLineId = null;
                            }
                            vm.MarkAsModified();
                            ApplyConstraintChain(vm.CurrentProject, null);
                        }
                        finally
                        {
                            _isSolvingConstraints = false;
                        }
                    }
                }
            }

            // Same handling for equal-length links. Lines that pointed to this one lose their link
            // too.
            if (e?.PropertyName == "" && sender is LineModel equalLine && !equalLine.HasEqualLengthConstraint)
            {
                if (DataContext is MainViewModel vm && vm.CurrentProject != null)
                {
                    var dependents = vm.CurrentProject.Lines.Where(l => l.EqualLengthToLineId == equalLine.Id).ToList();
                    if (equalLine.EqualLengthToLineId.HasValue || dependents.Count > 0)
                    {
                        _isSolvingConstraints = true;
                        try
                        {
                            vm.SaveStateForUndo();
                            equalLine.EqualLengthToLineId = null;
                            foreach (var dependent in dependents)
                            {
                                dependent.EqualLengthToLineId = null;
                            }
                            vm.MarkAsModified();
                            ApplyConstraintChain(vm.CurrentProject, null);
                        }
                        finally
                        {
                            _isSolvingConstraints = false;
                        }
                    }
                }
            }

            // For these notifications the whole chain is solved again and the geometry is
            // refreshed, inside the same re-entry guard.
            if (e?.PropertyName == "" || e?.PropertyName == "")
            {
                if (DataContext is MainViewModel vm && vm.CurrentProject != null)
                {
                    _isSolvingConstraints = true;
                    try
                    {
                        vm.MarkAsModified();
                        ApplyConstraintChain(vm.CurrentProject, null);
                        RefreshProjectGeometry(vm.CurrentProject);
                    }
                    finally
                    {
                        _isSolvingConstraints = false;
                    }
                }
            }

            // Line notifications that did not return early still end with a repaint.
            InvalidateVisual();
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // Центрируем только при самом первом корректном layout pass — не сбрасываем zoom/offset при любом ресайзе.
            if (!_isViewCentred && sizeInfo.NewSize.Width > 0 && sizeInfo.NewSize.Height > 0)
            {
                // Example: a first size of 800x600 sets the offset to (400,300).
                _offset = new Point(sizeInfo.NewSize.Width / 2, sizeInfo.NewSize.Height / 2);
                _isViewCentred = true;
                InvalidateVisual();
            }
        }

        public static Guid GetActivePlaneId(ProjectDocument project)
        {
            // A null project gives Guid.Empty, which IsPlaneMatch treats as matching every plane.
            return project != null ? project.GetActivePlane().Id : Guid.Empty;
        }

        public static bool IsPlaneMatch(Guid itemPlaneId, Guid activePlaneId, ProjectDocument project)
        {
            // An empty active id matches everything, and equal ids match.
            if (activePlaneId == Guid.Empty || itemPlaneId == activePlaneId) return true;
            // An item with no plane id belongs to the first plane. Example: with planes [A,B],
            // such an item matches when A is active but not when B is. With no planes it matches
            // nothing.
            if (itemPlaneId == Guid.Empty)
            {
                if (project?.Planes != null && project.Planes.Count > 0)
                    return project.Planes[0].Id == activePlaneId;
            }
            return false;
        }

        public static List<LineModel> GetActivePlaneLines(ProjectDocument project)
        {
            var allLines = GetLockedLines(project);
            // A null project gets GetLockedLines' result unfiltered, since there is no active
            // plane to compare against.
            if (project == null) return allLines;

            Guid activePlaneId = GetActivePlaneId(project);
            return allLines.Where(l => IsPlaneMatch(l.PlaneId, activePlaneId, project)).ToList();
        }
    }
}
