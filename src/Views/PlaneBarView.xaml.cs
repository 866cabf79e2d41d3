/*
 * Keeps a plane toolbar in step with the project held by a MainViewModel. It fills the plane list,
 * the relation mode, the elevation box and the option checkboxes from the active plane, and writes
 * user edits back to that plane before asking the project to recalculate elevations and leveling.
 * It listens to the view model's PropertyChanged and to the active plane's own PropertyChanged.
 * The _isUpdatingFromProject flag mutes the control handlers while code is writing to controls or
 * models. Three buttons add a plane above the active one, copy structural geometry from a lower or
 * parent plane into the active plane, and remove the active non-ground plane with everything on
 * it; each edit ends by marking the project modified and redrawing.
 */
using System;
using System.Linq;
using DaltaZo.Models;
using DaltaZo.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DaltaZo.Constants;
using DaltaZo.Services;
using DaltaZo.Services.Localization;

namespace DaltaZo.Views
{
    public partial class PlaneBarView : UserControl
    {
        /// <summary>
        /// Set while this view writes to controls or runs a recalculation. Every user-edit handler
        /// returns early while it is set, so a change to the selection, text or check state made
        /// from code is not mistaken for input, and Relation_Changed cannot start a nested
        /// recalculation.
        /// </summary>
        private bool _isUpdatingFromProject;
        /// <summary>
        /// The plane that Relation_Changed is currently subscribed to. It is kept so the handler
        /// can be removed when the active plane changes or the view model goes away.
        /// </summary>
        private PlaneModel planeModel;

        public PlaneBarView()
        {
            InitializeComponent();
            // Moves the PropertyChanged subscription from the old view model to the new one. When
            // the new context does not raise change notifications, including when it is null, the
            // active-plane subscription is dropped as well.
            DataContextChanged += (a, b) => {
                if (b.OldValue is System.ComponentModel.INotifyPropertyChanged o) o.PropertyChanged -= Vm_PropertyChanged;
                if (b.NewValue is System.ComponentModel.INotifyPropertyChanged n) n.PropertyChanged += Vm_PropertyChanged;
                else DetachActivePlane();
                RefreshFromProject();
            };
            // Loaded also refreshes, so the bar matches the project each time the control enters
            // the tree.
            Loaded += (a, b) => RefreshFromProject();
        }

        private void DetachActivePlane() { if (planeModel != null) { planeModel.PropertyChanged -= Relation_Changed; planeModel = null; } }
        private void Vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only ProjectViewState and Planes rebuild the bar. A SelectedItem change makes the
            // selected item's plane the active plane.
            if (!(DataContext is MainViewModel vm) || vm.CurrentProject == null) return;
            if (e.PropertyName == nameof(MainViewModel.ProjectViewState) || e.PropertyName == nameof(MainViewModel.Planes)) RefreshFromProject();
            else if (e.PropertyName == nameof(MainViewModel.SelectedItem))
            {
                // A plane gives its own Id, and a line, node or contour gives its PlaneId. Any
                // other selection, including null, gives Guid.Empty, and then the active plane is
                // left alone.
                var target = (vm.SelectedItem as PlaneModel)?.Id
                    ?? (vm.SelectedItem as LineModel)?.PlaneId
                    ?? (vm.SelectedItem as NodeModel)?.PlaneId
                    ?? (vm.SelectedItem as ContourModel)?.PlaneId
                    ?? Guid.Empty;
                if (target != Guid.Empty) { vm.CurrentProject.ActivePlaneId = target; RefreshFromProject(); }
            }
        }
        private void Relation_Changed(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Property changes raised on the plane during this recalculation come back here while
            // the flag is set and return at once. The bar is refreshed only after the flag is
            // cleared.
            if (_isUpdatingFromProject || !(DataContext is MainViewModel vm) || vm.CurrentProject == null) return;
            _isUpdatingFromProject = true;
            try { vm.CurrentProject.RecalculatePlaneElevationsAndLeveling(); } finally { _isUpdatingFromProject = false; }
            RefreshFromProject();
        }
        public void RefreshFromProject()
        {
            // Runs with the flag set, so the ComboBox, TextBox and CheckBox handlers ignore the
            // values written here. When the active plane object has changed, the plane
            // subscription is moved to it.
            if (!(DataContext is MainViewModel vm) || vm.CurrentProject == null) return;
            _isUpdatingFromProject = true;
            try
            {
                var p = vm.CurrentProject; var active = p.GetActivePlane();
                if (planeModel != active) { DetachActivePlane(); planeModel = active; planeModel.PropertyChanged += Relation_Changed; }
                cbPlaneList.ItemsSource = p.Planes; cbPlaneList.SelectedItem = active;
                // Copying to a new plane is blocked when any other plane is a child of the active
                // one or sits more than 10 above it. For example, with the active plane at 0, a
                // plane at 10 does not block but one at 10.5 does. CopyToNewPlane_Click repeats
                // the same test.
                bool hasPaperSpacePlanes = System.Linq.Enumerable.Any(p.Planes, x => x.Id != active.Id && ((x.ParentPlaneId.HasValue && x.ParentPlaneId.Value == active.Id) || x.ElevationZ > active.ElevationZ + 10));
                if (btnCopyToNewPlane != null) { btnCopyToNewPlane.IsEnabled = !hasPaperSpacePlanes; btnCopyToNewPlane.ToolTip = hasPaperSpacePlanes ? Loc.t("PlaneBar.CopyOnlyPlaneTooltip") : Loc.t("PlaneBar.CopyPlaneTooltip"); }
                // The first plane in Planes counts as ground. A project with one plane, or one
                // whose first plane is active, disables copying down; CopyToUnderlyingPlane_Click
                // uses the same test.
                if (btnCopyToUnderlyingPlane != null) { bool isGround = p.Planes.Count <= 1 || active.Id == p.Planes[0].Id; btnCopyToUnderlyingPlane.IsEnabled = !isGround; btnCopyToUnderlyingPlane.ToolTip = isGround ? Loc.t("PlaneBar.CopyDownUnavailableTooltip") : Loc.t("PlaneBar.CopyDownTooltip"); }

                // Relation items are matched by the enum name stored in their Tag.
                SelectRelationItem(active.RelationMode.ToString());
                // Uses the invariant culture with up to three decimals, so 2750.5 shows as
                // "2750.5" and 3.14159 shows as "3.142".
                tbPlaneElevationZ.Text = active.ElevationZ.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                // Ground planes have a fixed elevation. The leveling-course option can be changed
                // only in SteppedLevel mode.
                tbPlaneElevationZ.IsEnabled = active.RelationMode != PlaneRelationMode.Ground;
                chkUseRalmebexLevelingCourse.IsChecked = active.UseRalmebexLevelingCourse;
                chkUseRalmebexLevelingCourse.IsEnabled = active.RelationMode == PlaneRelationMode.SteppedLevel;
                chkShowUnderlayIn2D.IsChecked = active.ShowUnderlayIn2D;
            }
            finally { _isUpdatingFromProject = false; }
        }

        /// <summary>
        /// Selects the first ComboBoxItem whose Tag text equals tag, ignoring case. When nothing
        /// matches, the current selection stays.
        /// </summary>
        private void SelectRelationItem(string tag)
        {
            foreach (var item in System.Linq.Enumerable.OfType<ComboBoxItem>(cbRelationList.Items))
            {
                if (string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
                {
                    cbRelationList.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Always repaints the 2D canvases first. With auto-rebuild on, a full layout rebuild takes
        /// the place of the 3D refresh. Otherwise the 3D scene is refreshed unless invalidateOnly
        /// is true and the view is not in 3D mode; for example, invalidateOnly true with Is3DMode
        /// false skips it.
        /// </summary>
        private void RefreshCadCanvases(MainViewModel vm, bool invalidateOnly)
        {
            Refresh2DScene();
            if (vm.IsAutoRebuild)
            {
                vm.RebuildLayout();
                return;
            }

            if (!invalidateOnly || vm.Is3DMode)
            {
                vm.Refresh3DScene();
            }
        }

        /// <summary>
        /// Walks the hosting window's visual tree breadth-first and invalidates each CadCanvas it
        /// reaches. It does not descend into a canvas, so a canvas nested inside another is not
        /// reached. Nothing happens while the control has no window.
        /// </summary>
        private void Refresh2DScene()
        {
            var window = Window.GetWindow(this);
            if (window == null) return;
            var queue = new System.Collections.Generic.Queue<DependencyObject>();
            queue.Enqueue(window);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                if (current is CadCanvas canvas) canvas.InvalidateVisual();
                else
                {
                    int count = VisualTreeHelper.GetChildrenCount(current);
                    for (int index = 0; index < count; index++)
                        queue.Enqueue(VisualTreeHelper.GetChild(current, index));
                }
            }
        }

        /// <summary>
        /// Gathers the non-auxiliary lines that CadCanvas.IsPlaneMatch places on planeId, first
        /// from project.Lines and then from each contour's Lines. The seen set keeps each Id once,
        /// so a line listed both loose and in one or more contours appears only once, at its first
        /// position. Null collections and null entries are skipped.
        /// </summary>
        private static System.Collections.Generic.List<Models.LineModel> GetPlaneStructuralLines(
            ProjectDocument project, Guid planeId)
        {
            var result = new System.Collections.Generic.List<Models.LineModel>();
            var seen = new System.Collections.Generic.HashSet<Guid>();
            if (project.Lines != null)
                foreach (var line in System.Linq.Enumerable.OfType<Models.LineModel>(project.Lines))
                {
                    if (line != null && !line.IsAuxiliary && CadCanvas.IsPlaneMatch(line.PlaneId, planeId, project)
                        && seen.Add(line.Id))
                        result.Add(line);
                }
            if (project.Contours != null)
                foreach (var contour in System.Linq.Enumerable.OfType<Models.ContourModel>(project.Contours))
                {
                    if (contour?.Lines == null) continue;
                    foreach (var line in System.Linq.Enumerable.OfType<Models.LineModel>(contour.Lines))
                    {
                        if (line != null && !line.IsAuxiliary && CadCanvas.IsPlaneMatch(line.PlaneId, planeId, project)
                            && seen.Add(line.Id))
                            result.Add(line);
                    }
                }
            return result;
        }

        private void ActivePlane_ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored during a refresh, because assigning ItemsSource and SelectedItem in
            // RefreshFromProject raises this event.
            if (_isUpdatingFromProject || !(DataContext is MainViewModel vm) || vm.CurrentProject == null) return;
            if (!(cbPlaneList.SelectedItem is PlaneModel selected)) return;
            // The picked plane becomes both the active plane and the selection.
            vm.ActivePlane = selected;
            vm.SelectedItem = selected;
            RefreshFromProject();
        }

        private void CopyToNewPlane_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!(DataContext is MainViewModel vm) || vm.CurrentProject == null) return;

            var p = vm.CurrentProject; var sourcePlane = p.GetActivePlane();
            // The same guard as the button state, rechecked here because the project may have
            // changed since the last refresh.
            if (p.Planes.Any(x => x.Id != sourcePlane.Id &&
                ((x.ParentPlaneId.HasValue && x.ParentPlaneId.Value == sourcePlane.Id) || x.ElevationZ > sourcePlane.ElevationZ + 10))) return;
            // Undo state is saved before any change, so one undo removes the whole new plane.
            vm.SaveStateForUndo();
            var sourceTopLines = GetPlaneStructuralLines(p, sourcePlane.Id);
            // The upper boundary is the highest line top above the source elevation, taken from
            // masonry walls when there are any and otherwise from all structural lines. With an
            // empty plane it is the default course count times the course height. Example:
            // elevation 0 with walls 2500 and 2750 high gives 2750, and a slab 200 thick puts the
            // new origin at Z 2950, rounded to a whole number.
            var wallTopLines = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(sourceTopLines, x => x.IsMasonryWall));
            var topLinesSource = wallTopLines.Count > 0 ? wallTopLines : sourceTopLines;
            double sourceUpperBoundary = topLinesSource.Count > 0 ? topLinesSource.Max(x => sourcePlane.ElevationZ + x.Height) : sourcePlane.ElevationZ + ProjectConstants.DefaultCourseCount * ProjectConstants.CourseHeight;
            var structural = p.StructuralSettings ?? new ProjectStructuralSettings();
            double slabThickness = DaltaZo.Services.StructuralCatalogService.Instance.GetSlabForPlane(sourcePlane.Id, structural).SlabThicknessMm;

            // The name starts with Planes.Count + 1, so with three planes it starts with "4". Only
            // the plane is created here; no geometry is copied.
            int newIndex = p.Planes.Count + 1;
            var newPlane = new PlaneModel
            {
                Name = $"{newIndex}{Loc.t("PlaneBar.CopyNamePrefix")}",
                Origin = new Point3D(0, 0, Math.Round(sourceUpperBoundary + slabThickness, 0)),
                RelationMode = PlaneRelationMode.NextFloorOverSlab,
                ParentPlaneId = sourcePlane.Id,
                IsAutoElevation = false,
                UseRalmebexLevelingCourse = true,
                ShowUnderlayIn2D = true,
                IsVisibleIn3D = true
            };

            // The plane is added and made active before RecalculatePlaneElevationsAndLeveling, so
            // it takes part in that pass.
            p.Planes.Add(newPlane); p.ActivePlaneId = newPlane.Id;
            p.RecalculatePlaneElevationsAndLeveling();

            vm.ActivePlane = newPlane;
            vm.SelectedItem = newPlane;
            vm.MarkAsModified();
            RefreshFromProject();
        }

        private void CopyFromParentPlane_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!(DataContext is MainViewModel vm) || vm.CurrentProject == null) return;

            var project = vm.CurrentProject;
            // Links are resolved and contour areas cached both before the source data is read and
            // again after the copies are written.
            project.ResolveLinks();
            DaltaZo.Services.Cad2D.ClosedContourAreaService.AnalyzeAndCache(project);
            var targetPlane = project.GetActivePlane();

            // The source is the parent plane when it exists. Otherwise it is the highest other
            // plane at or below the target's elevation, and failing that any other plane. For
            // example, a target at 3000 with no parent and planes at 0 and 2800 copies from 2800.
            PlaneModel sourcePlane = targetPlane.ParentPlaneId.HasValue
                ? project.Planes.FirstOrDefault(x => x.Id == targetPlane.ParentPlaneId.Value)
                : null;
            if (sourcePlane == null)
            {
                sourcePlane = project.Planes
                    .Where(x => x.Id != targetPlane.Id && x.ElevationZ <= targetPlane.ElevationZ)
                    .OrderByDescending(x => x.ElevationZ)
                    .FirstOrDefault()
                    ?? project.Planes.FirstOrDefault(x => x.Id != targetPlane.Id);
            }
            // Reached only when the project has no plane besides the target.
            if (sourcePlane == null)
            {
                MessageBox.Show(Loc.t("PlaneBar.NoSourcePlane"), Loc.t("PlaneBar.CopyFromParentCaption"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var sourceLines = GetPlaneStructuralLines(project, sourcePlane.Id);
            if (sourceLines.Count == 0)
            {
                MessageBox.Show(String.Format(Loc.t("PlaneBar.SourcePlaneEmpty"), sourcePlane.Name), Loc.t("PlaneBar.CopyFromParentCaption"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Undo is saved only after both checks pass, so a cancelled copy leaves no undo entry.
            vm.SaveStateForUndo();

            // These lists grow as copies are made, so later source items can match copies made
            // earlier in the same run.
            var targetNodes = project.Nodes.Where(x => CadCanvas.IsPlaneMatch(x.PlaneId, targetPlane.Id, project)).ToList();
            var targetLines = GetPlaneStructuralLines(project, targetPlane.Id);
            var nodeMap = new System.Collections.Generic.Dictionary<Guid, NodeModel>();

            foreach (var line in sourceLines)
            {
                // Each end is looked up by Id in project.Nodes, with the line's own node reference
                // as a fallback. An end with neither is skipped, and any line with an unmapped end
                // is dropped in the next pass.
                var ends = new (Guid Id, NodeModel Node)[] { (line.StartNodeId, line.StartNode), (line.EndNodeId, line.EndNode) };
                foreach (var (nodeId, fallbackNode) in ends)
                {
                    if (nodeMap.ContainsKey(nodeId)) continue;
                    var sourceNode = project.Nodes.FirstOrDefault(x => x.Id == nodeId) ?? fallbackNode;
                    if (sourceNode == null) continue;

                    // A target node within 0.5 on both X and Y is reused rather than duplicated;
                    // the first match wins. This makes a repeated copy idempotent for nodes.
                    var existingNode = targetNodes.FirstOrDefault(x => Math.Abs(x.X - sourceNode.X) <= 0.5 && Math.Abs(x.Y - sourceNode.Y) <= 0.5);
                    if (existingNode != null)
                    {
                        nodeMap[nodeId] = existingNode;
                        continue;
                    }

                    // Only position, type, tee interlock and axis locks are carried over; other
                    // node properties keep their defaults.
                    var newNode = new NodeModel
                    {
                        Id = Guid.NewGuid(),
                        PlaneId = targetPlane.Id,
                        Plane = targetPlane,
                        X = sourceNode.X,
                        Y = sourceNode.Y,
                        Type = sourceNode.Type,
                        IsTeeInterlocked = sourceNode.IsTeeInterlocked,
                        IsLockedX = sourceNode.IsLockedX,
                        IsLockedY = sourceNode.IsLockedY
                    };
                    project.Nodes.Add(newNode);
                    targetNodes.Add(newNode);
                    nodeMap[nodeId] = newNode;
                }
            }

            var lineMap = new System.Collections.Generic.Dictionary<Guid, LineModel>();
            foreach (var sourceLine in sourceLines)
            {
                if (!nodeMap.TryGetValue(sourceLine.StartNodeId, out var startNode) || !nodeMap.TryGetValue(sourceLine.EndNodeId, out var endNode)) continue;

                // An existing target line is reused when it joins the same nodes in the same
                // direction with a sagitta within 0.5. It is also reused when it runs the other
                // way and its sagitta has the opposite sign, so a source arc A to B with sagitta
                // 100 matches a target line B to A with -100.
                var existingLine = targetLines.FirstOrDefault(x =>
                    (x.StartNodeId == startNode.Id && x.EndNodeId == endNode.Id && Math.Abs(x.ArcSagitta - sourceLine.ArcSagitta) <= 0.5)
                    || (x.StartNodeId == endNode.Id && x.EndNodeId == startNode.Id && Math.Abs(x.ArcSagitta + sourceLine.ArcSagitta) <= 0.5));
                if (existingLine != null)
                {
                    lineMap[sourceLine.Id] = existingLine;
                    continue;
                }

                // Arcs get AngularConstraint.None, because angular constraints are kept only on
                // straight lines.
                var newLine = new LineModel
                {
                    Id = Guid.NewGuid(),
                    PlaneId = targetPlane.Id,
                    Plane = targetPlane,
                    StartNodeId = startNode.Id,
                    EndNodeId = endNode.Id,
                    StartNode = startNode,
                    EndNode = endNode,
                    BlockSystem = sourceLine.BlockSystem,
                    RailingStyle = sourceLine.RailingStyle,
                    RailingHeight = sourceLine.RailingHeight,
                    RailingRoofMode = sourceLine.RailingRoofMode,
                    Thickness = sourceLine.Thickness,
                    Ralmebex300CourseHeight = sourceLine.Ralmebex300CourseHeight,
                    CourseCount = sourceLine.CourseCount,
                    Alignment = sourceLine.Alignment,
                    CachedInwardSign = sourceLine.CachedInwardSign,
                    IsVisible = sourceLine.IsVisible,
                    AngularType = sourceLine.IsArc ? AngularConstraint.None : sourceLine.AngularType
                };
                newLine.AttachedNodes.Add(startNode);
                newLine.AttachedNodes.Add(endNode);
                newLine.RalmebexHeightLevelingCourseHeight = sourceLine.RalmebexHeightLevelingCourseHeight;
                // A sagitta above 0.001 in magnitude marks an arc. The fixed length is copied only
                // for straight lines, so a copy never carries both.
                if (Math.Abs(sourceLine.ArcSagitta) > 0.001)
                {
                    newLine.ArcSagitta = sourceLine.ArcSagitta;
                }
                else if (sourceLine.IsFixedLength)
                {
                    newLine.IsFixedLength = true;
                    newLine.FixedLengthValue = sourceLine.FixedLengthValue;
                }
                project.Lines.Add(newLine);
                targetLines.Add(newLine);
                lineMap[sourceLine.Id] = newLine;
            }

            // Parallel, perpendicular and equal-length links are remapped only when the line they
            // point to was also copied or matched; other links are not set. This also overwrites
            // links on reused existing lines, and arcs are skipped.
            foreach (var sourceLine in sourceLines)
            {
                if (!lineMap.TryGetValue(sourceLine.Id, out var copy) || copy.IsArc) continue;
                if (sourceLine.ParallelToLineId.HasValue && lineMap.TryGetValue(sourceLine.ParallelToLineId.Value, out var parallel))
                    copy.ParallelToLineId = parallel.Id;
                if (sourceLine.PerpendicularToLineId.HasValue && lineMap.TryGetValue(sourceLine.PerpendicularToLineId.Value, out var perpendicular))
                    copy.PerpendicularToLineId = perpendicular.Id;
                if (sourceLine.EqualLengthToLineId.HasValue && lineMap.TryGetValue(sourceLine.EqualLengthToLineId.Value, out var equalLength))
                    copy.EqualLengthToLineId = equalLength.Id;
            }

            // ToList takes a snapshot, because new contours are appended to project.Contours
            // inside the loop.
            foreach (var contour in project.Contours.ToList())
            {
                if (contour?.Lines == null || contour.Lines.Count == 0) continue;
                var contourLines = contour.Lines.Where(x => x != null && !x.IsAuxiliary).ToList();
                // A contour is copied only when every one of its non-auxiliary lines has a mapped
                // copy. The copy holds only those lines.
                if (contourLines.Count == 0 || !contourLines.All(x => lineMap.ContainsKey(x.Id))) continue;

                var copiedIds = contourLines.Select(x => lineMap[x.Id].Id).ToHashSet();
                // The copy is skipped when the target plane already has a contour made of exactly
                // the same set of line Ids.
                if (project.Contours.Any(x => x.PlaneId == targetPlane.Id && x.Lines.Count == copiedIds.Count
                    && x.Lines.All(line => line != null && copiedIds.Contains(line.Id)))) continue;

                var newContour = new ContourModel
                {
                    Id = Guid.NewGuid(),
                    Name = String.Format(Loc.t("PlaneBar.ContourCopyName"), contour.Name, targetPlane.Name),
                    PlaneId = targetPlane.Id,
                    Plane = targetPlane,
                    ContourType = contour.ContourType,
                    OrderInType = contour.OrderInType
                };
                foreach (var line in contourLines) newContour.Lines.Add(lineMap[line.Id]);
                newContour.ValidateClosure();
                project.Contours.Add(newContour);
            }

            project.ResolveLinks();
            DaltaZo.Services.Cad2D.ClosedContourAreaService.AnalyzeAndCache(project);
            vm.MarkAsModified();
            RefreshFromProject();
            // A full redraw is done, since geometry was added.
            RefreshCadCanvases(vm, invalidateOnly: false);
        }

        private void CopyToUnderlyingPlane_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!(DataContext is MainViewModel vm) || vm.CurrentProject == null) return;

            var project = vm.CurrentProject;
            var sourcePlane = project.GetActivePlane();
            // Uses the same ground test as the button state in RefreshFromProject, and asks for
            // confirmation before deleting anything.
            if (project.Planes.Count <= 1 || sourcePlane.Id == project.Planes[0].Id)
            {
                MessageBox.Show(Loc.t("PlaneBar.GroundCopyNone"), Loc.t("PlaneBar.GroundCopyNoneCaption"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (MessageBox.Show(String.Format(Loc.t("PlaneBar.CopyInactiveConfirm"), sourcePlane.DisplayTitle), Loc.t("PlaneBar.GroundCopyNoneCaption"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            vm.SaveStateForUndo();

            // Lines here are selected by exact PlaneId, not by IsPlaneMatch as in the copy code. A
            // contour is removed when it is on the plane or uses any of these lines.
            var sourceLines = project.Lines.Where(x => x.PlaneId == sourcePlane.Id).ToList();
            var sourceLineIds = sourceLines.Select(x => x.Id).ToHashSet();
            foreach (var contour in project.Contours.Where(x => x.PlaneId == sourcePlane.Id || x.Lines.Any(line => sourceLineIds.Contains(line.Id))).ToList())
                project.Contours.Remove(contour);
            foreach (var x in sourceLines) project.Lines.Remove(x);
            foreach (var x in project.Nodes.Where(x => x.PlaneId == sourcePlane.Id).ToList()) project.Nodes.Remove(x);
            foreach (var x in project.Dimensions.Where(x => x.PlaneId == sourcePlane.Id).ToList()) project.Dimensions.Remove(x);
            foreach (var x in project.Blocks.Where(x => x.PlaneId == sourcePlane.Id).ToList()) project.Blocks.Remove(x);
            foreach (var x in project.CustomBlocks.Where(x => x.PlaneId == sourcePlane.Id).ToList()) project.CustomBlocks.Remove(x);
            // The guard above ensures at least one plane remains. The last plane in the list
            // becomes active, which need not be the plane directly below.
            project.Planes.Remove(sourcePlane);
            project.ActivePlaneId = project.Planes[project.Planes.Count - 1].Id;
            project.ResolveLinks();

            var newActive = project.GetActivePlane();
            vm.ActivePlane = newActive;
            vm.SelectedItem = newActive;
            vm.MarkAsModified();
            RefreshFromProject();
            RefreshCadCanvases(vm, invalidateOnly: false);
        }

        private void PlaneRelation_ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored during a refresh, since SelectRelationItem raises this event.
            if (_isUpdatingFromProject || !(DataContext is MainViewModel vm) || vm.CurrentProject == null) return;
            if (!(cbRelationList.SelectedItem is ComboBoxItem selected)) return;

            var plane = vm.CurrentProject.GetActivePlane();
            // The item's Tag must parse as a PlaneRelationMode. Picking the current mode again
            // does nothing.
            if (!Enum.TryParse<PlaneRelationMode>(selected.Tag?.ToString(), out var mode)) return;
            if (plane.RelationMode == mode) return;

            _isUpdatingFromProject = true;
            try
            {
                plane.RelationMode = mode;
                // Switching to Ground resets the elevation to 0 before recalculation.
                if (mode == PlaneRelationMode.Ground) plane.ElevationZ = 0;
                vm.CurrentProject.RecalculatePlaneElevationsAndLeveling();
            }
            finally { _isUpdatingFromProject = false; }

            vm.MarkAsModified();
            RefreshFromProject();
            // invalidateOnly is true, so outside 3D mode, and without auto-rebuild, only the 2D
            // canvases repaint.
            RefreshCadCanvases(vm, invalidateOnly: true);
        }

        private void PlaneElevationZ_LostFocus(object sender, System.Windows.RoutedEventArgs e) => ApplyElevation();
        private void PlaneElevationZ_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only Enter applies the value; after applying, keyboard focus is cleared.
            if (e.Key != System.Windows.Input.Key.Enter) return;
            ApplyElevation();
            System.Windows.Input.Keyboard.ClearFocus();
        }
        private void ApplyElevation()
        {
            if (_isUpdatingFromProject || !(DataContext is MainViewModel vm) || vm.CurrentProject == null) return;
            var plane = vm.CurrentProject.GetActivePlane();
            // A comma is turned into a dot, so "2750,5" parses as 2750.5. Text that cannot be
            // parsed is ignored and stays in the box until the next refresh.
            if (!double.TryParse(tbPlaneElevationZ.Text?.Replace(',', '.'), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double z)) return;
            // Changes under 0.05 are ignored, so going from 2750 to 2750.04 does nothing.
            if (Math.Abs(plane.ElevationZ - z) < 0.05) return;
            _isUpdatingFromProject = true;
            // A typed elevation turns off automatic elevation for the plane before recalculation.
            try { plane.IsAutoElevation = false; plane.ElevationZ = z; vm.CurrentProject.RecalculatePlaneElevationsAndLeveling(); }
            finally { _isUpdatingFromProject = false; }
            vm.MarkAsModified(); RefreshFromProject(); RefreshCadCanvases(vm, invalidateOnly: true);
        }

        private void PlaneUnderlay_CheckChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_isUpdatingFromProject || !(DataContext is MainViewModel vm) || vm.CurrentProject == null) return;
            var plane = vm.CurrentProject.GetActivePlane();
            // Both checkboxes share this handler, so both states are compared with the plane and
            // only real differences act, whichever box fired.
            bool useRalmebex = chkUseRalmebexLevelingCourse.IsChecked == true, showPdf = chkShowUnderlayIn2D.IsChecked == true;
            bool changedRalmebex = plane.UseRalmebexLevelingCourse != useRalmebex, changedPdf = plane.ShowUnderlayIn2D != showPdf;
            if (!changedRalmebex && !changedPdf) return;
            _isUpdatingFromProject = true;
            try
            {
                plane.UseRalmebexLevelingCourse = useRalmebex;
                plane.ShowUnderlayIn2D = showPdf;
                // Only a leveling change needs a recalculation and a canvas refresh. An underlay
                // change just repaints the 2D scene, and the bar itself is not refreshed here.
                if (changedRalmebex) vm.CurrentProject.RecalculatePlaneElevationsAndLeveling();
            }
            finally { _isUpdatingFromProject = false; }
            vm.MarkAsModified();
            if (changedPdf) Refresh2DScene();
            if (changedRalmebex) RefreshCadCanvases(vm, invalidateOnly: true);
        }
    }
}
