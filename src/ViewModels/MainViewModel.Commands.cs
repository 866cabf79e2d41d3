/*
 * Commands and view state for the main window, as one part of MainViewModel. View commands swap
 * CurrentView between view instances built once in the fields, tool commands clear the other tool
 * flags through ResetOtherTools and raise their own, and DeleteCommand, AddContour and DeleteLine
 * edit the document after SaveStateForUndo. Undo and redo replace CurrentProject wholesale.
 * RunPreservingSelection shares state with the SelectedItem setter: while its flag is set, and for
 * 400 ms after it ends, the setter refuses selection changes, so refreshes that rebuild bound
 * collections do not clear the selection or close the inspector.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using DaltaZo.Constants;
using DaltaZo.Core.Models;
using DaltaZo.Models;
using DaltaZo.Services;
using DaltaZo.Services.Persistence;
using DaltaZo.Views;
using DaltaZo.Views.Inspector;

namespace DaltaZo.ViewModels {
    public partial class MainViewModel : ObservableObject {

        /// <summary>
        /// Last used door width. SyncLastOpeningSettings overwrites it from an opening, with 1000
        /// as the fallback when that opening's width is not positive.
        /// </summary>
        private double _doorWidth = 1000;

        /// <summary>
        /// Replacing the document also raises change notices for Project, Planes and ProjectName,
        /// which read through it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Project), nameof(Planes), nameof(ProjectName))]
        private ProjectDocument currentProject = new();

        /// <summary>
        /// RebuildLayoutCommand can run only while this is false (see CanRebuildLayout), so each
        /// change re-queries its CanExecute.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(RebuildLayoutCommand))]
        private bool isAutoRebuild = true;

        [ObservableProperty]
        private WarehouseViewModel warehouseVM = new();

        [ObservableProperty]
        private string drawingModeTitle = Translation.Get("mode_corner_plane");

        [ObservableProperty]
        private string plane2DHint = Translation.Get("program_controls");

        [ObservableProperty]
        private bool isInspectorVisible = true;

        [ObservableProperty]
        private bool isProjectTreeVisible = true;

        [ObservableProperty]
        private bool isSelectToolActive = true;

        [ObservableProperty]
        private bool isGridVisible = true;

        private readonly IProjectFileService _projectFileService = new JsonProjectFileService();
        // Replaced for each new or opened project, so undo never brings back another project.
        private UndoRedoManager _undoRedoManager = new();

        /// <summary>
        /// UTC deadline before which the SelectedItem setter ignores a switch to a plane or to
        /// null. MinValue means there is no protection until RunPreservingSelection first sets it.
        /// </summary>
        private DateTime inspectorProtectedUntil = DateTime.MinValue;

        /// <summary>
        /// Each view is created once and reused. Switching CurrentView back and forth keeps each
        /// view's own state.
        /// </summary>
        private readonly Plan2DView plan2DView = new();
        private readonly DrawingStudioView drawingStudioView = new();
        private readonly View3DView view3DView = new();
        private readonly WarehouseView warehouseView = new();

        /// <summary>
        /// One inspector per kind of selectable item. SelectedItem compares CurrentInspectorView
        /// against planeInspectorView by reference.
        /// </summary>
        private readonly NodeInspectorView nodeInspectorView = new();
        private readonly LineInspectorView lineInspectorView = new();
        private readonly PlaneInspectorView planeInspectorView = new();
        private readonly ContourInspectorView contourInspectorView = new();
        private readonly OpeningInspectorView openingInspectorView = new();
        private readonly DimensionInspectorView dimensionInspectorView = new();
        private readonly BlockInspectorView blockInspectorView = new();
        private readonly GroupInspectorView groupInspectorView = new();

        private readonly List<BlockModel> _clipboardBlocks = new();
        private readonly ObservableCollection<string> insertCatalogNames = new();
        private readonly ObservableCollection<int> insertCatalogLengths = new();

        [ObservableProperty]
        private double lintelLength = 1200;

        [ObservableProperty]
        private double lintelHeight = 100;

        [ObservableProperty]
        private double slabLength = 2400;

        [ObservableProperty]
        private double slabThickness = 100;

        [ObservableProperty]
        private bool insertSnapEnabled = true;

        [ObservableProperty]
        private string insertBlockName = string.Empty;

        private double _windowWidth = 1600;
        private double _windowSillHeight = 400;
        private double _windowHeight = 1550;
        private double _gateWidth = 1400;
        private string _lastInsertCatalogKey = string.Empty;

        private readonly ObservableCollection<WallElevationGroupItem> wallElevationGroups = new();
        private bool _isFirstLoad = true;

        /// <summary>
        /// ResolveLinks runs before the active plane is read, so the plane lookup sees the linked
        /// document. The field is written directly, so the ActivePlane setter does not run and
        /// ActivePlaneId is left as loaded. OnActivePlaneChanged is called only to subscribe to the
        /// plane.
        /// </summary>
        public MainViewModel() {
            currentProject.ResolveLinks();
            activePlane = currentProject.GetActivePlane();
            OnActivePlaneChanged(activePlane);
            CurrentView = plan2DView;
            // The drawing studio binds to this view model itself. The contour inspector gets it
            // through Tag and raises its buttons as events, handled below.
            drawingStudioView.DataContext = this;
            contourInspectorView.Tag = this;
            contourInspectorView.MoveUpRequested += MoveContourUp;
            contourInspectorView.MoveDownRequested += MoveContourDown;
            contourInspectorView.CreateNewContourRequested += AddContour;
            contourInspectorView.ClearContourRequested += ClearContour;
            blockInspectorView.LockStatusChanged += OnBlockLockStatusChanged;
            blockInspectorView.DeleteRequested += DeleteBlock;
            RefreshInsertCatalogOptions(false);
        }

        /// <summary>
        /// The mode arrives as a command-parameter string, and text that does not parse is ignored.
        /// 0 (top view) drops the wall chosen for layout. 1 (wall view) picks the first project
        /// wall when none is chosen. Setting that wall goes back through SelectedWallForLayout,
        /// which loads its layout.
        /// </summary>
        [RelayCommand]
        private void SetViewMode(string mode) {
            if (int.TryParse(mode, out int parsedMode)) {
                SelectedDrawingMode = parsedMode;
                if (parsedMode == 0) {
                    SelectedWallForLayout = null;
                }
                else if (parsedMode == 1 && SelectedWallForLayout == null && ProjectWalls.Count > 0) {
                    SelectedWallForLayout = ProjectWalls[0];
                }
            }
        }

        /// <summary>
        /// The manager is handed the current document and returns the state to restore, or null
        /// when there is nothing to undo. Nothing changes in that case.
        /// </summary>
        [RelayCommand]
        public void Undo() {
            if (CurrentProject == null) return;
            var newState = _undoRedoManager.Undo(CurrentProject);
            if (newState != null)
                ApplyHistoryState(newState);
        }

        [RelayCommand]
        public void Redo() {
            if (CurrentProject == null) return;
            var newState = _undoRedoManager.Redo(CurrentProject);
            if (newState != null)
                ApplyHistoryState(newState);
        }

        /// <summary>
        /// Selection is cleared before the document is swapped, because the selected object may
        /// belong to the document being replaced. The restored state counts as an unsaved change.
        /// </summary>
        private void ApplyHistoryState(ProjectDocument state) {
            SelectedItem = null;
            CurrentProject = state;
            IsModified = true;
        }

        [RelayCommand]
        private static void SetLogicalPlan() {
        }

        [RelayCommand]
        private static void SetScreenPlan() {
        }

        [RelayCommand]
        private static void SetWallsOnly() {
        }

        /// <summary>
        /// The explicit parameter wins over the current selection. The undo snapshot is taken
        /// before the type is known, so a target handled only through RequestDelete also gets one.
        /// </summary>
        [RelayCommand]
        public void DeleteCommand(object parameter = null) {
            var target = parameter ?? SelectedItem;
            if (CurrentProject == null || target == null) return;

            SaveStateForUndo();

            bool deleted = false;

            // An opening has no owner link here, so every project and contour line is searched,
            // and the first line holding it loses it.
            if (target is OpeningModel op) {
                foreach (var l in GetAllLines()) {
                    if (l.Openings != null && l.Openings.Contains(op)) {
                        l.Openings.Remove(op);
                        deleted = true;
                        break;
                    }
                }
            }
            else if (target is DimensionModel dim) {
                CurrentProject.Dimensions.Remove(dim);
                deleted = true;
            }
            else if (target is ContourModel contour) {
                CurrentProject.Contours.Remove(contour);
                // Deleting the contour being built ends contour build mode, so the tool does not
                // go on adding to a contour that is gone.
                if (IsContourBuildModeActive && SelectedItem == contour) {
                    IsContourBuildModeActive = false;
                }
                deleted = true;
                RefreshLayoutsAndSpecifications();
            }
            else if (target is BlockModel block) {
                // Turns auto rebuild off, which also makes RebuildLayoutCommand executable. The
                // block is removed from both lists, since it may sit in CustomBlocks, in Blocks,
                // or in both.
                IsAutoRebuild = false;
                CurrentProject.CustomBlocks.Remove(block);
                CurrentProject.Blocks.Remove(block);
                deleted = true;
                SelectedItem = null;
                Refresh3DScene();
            }

            if (deleted) {
                // Only the selection that pointed at the deleted object is dropped. A different
                // selected item stays.
                if (SelectedItem == target) SelectedItem = null;
                MarkAsModified();
            }
            else {
                RequestDelete?.Invoke(target);
                RefreshLayoutsAndSpecifications();
            }
        }

        [RelayCommand]
        private void SetPlan2DView() {
            Is3DMode = false;
            CurrentView = plan2DView;
        }

        [RelayCommand]
        private void Set3DView() {
            Is3DMode = true;
            CurrentView = view3DView;
        }

        [RelayCommand]
        private void SetDrawingStudioView() {
            Is3DMode = false;
            // The layouts and wall groups are refreshed before the studio is shown, so it opens on
            // the current walls.
            RefreshLayoutsAndSpecifications();
            CurrentView = drawingStudioView;
        }

        [RelayCommand]
        private void SetWarehouseView() {
            Is3DMode = false;
            CurrentView = warehouseView;
            // DataContext is assigned only when it differs, so the warehouse view is not rebound
            // on every visit.
            if (warehouseView.DataContext != WarehouseVM) {
                warehouseView.DataContext = WarehouseVM;
            }

            if (CurrentProject != null) {
                // Offcuts from the scene are synced into the warehouse each time this view opens.
                CornerCutService.SyncWarehouseOffcutsNow(CurrentProject, WarehouseVM);
            }
        }

        [RelayCommand]
        private void ToggleOpenings() {
            if (CurrentProject != null) {
                CurrentProject.ShowOpenings3D = !CurrentProject.ShowOpenings3D;
                Refresh3DScene();
            }
        }

        [RelayCommand]
        private void ToggleInspector() {
            IsInspectorVisible = !IsInspectorVisible;
        }

        [RelayCommand]
        private void ToggleProjectTree() {
            IsProjectTreeVisible = !IsProjectTreeVisible;
        }

        /// <summary>
        /// Like every tool command below, it calls ResetOtherTools before raising its own flag.
        /// </summary>
        [RelayCommand]
        private void SelectTool() {
            ResetOtherTools();
            IsSelectToolActive = true;
        }

        [RelayCommand]
        private void NewNode() {
            ResetOtherTools();
            IsNewNodeToolActive = true;
        }

        [RelayCommand]
        private void NewLine() {
            ResetOtherTools();
            IsNewLineToolActive = true;
        }

        [RelayCommand]
        private void NewRect() {
            ResetOtherTools();
            IsNewRectToolActive = true;
        }

        [RelayCommand]
        private void NewDimension() {
            ResetOtherTools();
            IsDimensionToolActive = true;
        }

        [RelayCommand]
        private void NewWindow() {
            ResetOtherTools();
            IsNewWindowToolActive = true;
        }

        [RelayCommand]
        private void NewEmptyOpening() {
            ResetOtherTools();
            IsNewEmptyOpeningToolActive = true;
        }

        [RelayCommand]
        private void NewDoor() {
            ResetOtherTools();
            IsNewDoorToolActive = true;
        }

        [RelayCommand]
        private void NewGate() {
            ResetOtherTools();
            IsNewGateToolActive = true;
        }

        [RelayCommand]
        private void ConstraintVertical() {
            ResetOtherTools();
            IsConstraintVerticalActive = true;
        }

        [RelayCommand]
        private void ConstraintHorizontal() {
            ResetOtherTools();
            IsConstraintHorizontalActive = true;
        }

        [RelayCommand]
        private void ConstraintPerpend() {
            ResetOtherTools();
            IsConstraintPerpendActive = true;
        }

        [RelayCommand]
        private void ConstraintParallel() {
            ResetOtherTools();
            IsConstraintParallelActive = true;
        }

        [RelayCommand]
        private void ConstraintEqual() {
            ResetOtherTools();
            IsConstraintEqualActive = true;
        }

        [RelayCommand]
        private void ConstraintOnLine() {
            ResetOtherTools();
            IsConstraintOnLineActive = true;
        }

        [RelayCommand]
        private void RemoveConstraint() {
            ResetOtherTools();
            IsRemoveConstraintActive = true;
        }

        [RelayCommand]
        private void Move3D() {
            ResetOtherTools();
            IsMove3DActive = true;
        }

        [RelayCommand]
        private void Rotate3D() {
            ResetOtherTools();
            IsRotate3DActive = true;
        }

        [RelayCommand]
        private void Ruler3D() {
            ResetOtherTools();
            IsRuler3DActive = true;
        }

        [RelayCommand]
        private void AlignBlock() {
            ResetOtherTools();
            IsAlignBlockActive = true;
        }

        [RelayCommand]
        private void DockBlock() {
            ResetOtherTools();
            IsDockBlockActive = true;
        }

        /// <summary>
        /// Build mode is switched on before the closure check. When the selected contour is still
        /// open, the warning leaves build mode on and that contour selected, and no new contour is
        /// added.
        /// </summary>
        [RelayCommand]
        private void AddContour() {
            if (CurrentProject == null) return;

            ResetOtherTools();
            IsContourBuildModeActive = true;

            if (SelectedItem is ContourModel sc && !sc.IsClosed) {
                MessageBox.Show(Translation.Get("msg_contour_not_closed"), Translation.Get("msg_title_warning"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // With no active plane, the contour is filed under Guid.Empty, and so is the count and
            // outer check that follow.
            var plane = ActivePlane ?? CurrentProject.GetActivePlane();
            Guid planeId = plane?.Id ?? Guid.Empty;

            // A plane's first closed outer contour makes every later one inner. Example: a plane
            // with two contours, one a closed type 1, gets a type 2 contour named with the prefix
            // and "3".
            bool hasOuter = CurrentProject.Contours.Any(c => c.PlaneId == planeId && c.IsClosed && c.ContourType == 1);
            int contourCount = CurrentProject.Contours.Count(c => c.PlaneId == planeId);

            var newContour = new ContourModel {
                Name = Translation.Get("new_contour_prefix") + (contourCount + 1),
                ContourType = hasOuter ? 2 : 1, // Внешний (1) или Внутренний (2)
                PlaneId = planeId,
                Plane = plane
            };

            CurrentProject.Contours.Add(newContour);
            SelectedItem = newContour;

            HideInspector();
        }

        /// <summary>
        /// Only a line of the currently selected contour is removed. Undo is saved only when the
        /// line is found, and ValidateClosure re-checks the contour after the removal.
        /// </summary>
        [RelayCommand]
        private void DeleteLine(LineModel line) {
            if (line == null || CurrentProject == null) return;
            if (SelectedItem is ContourModel c) {
                if (c.Lines.Contains(line)) {
                    SaveStateForUndo();
                    c.Lines.Remove(line);
                    c.ValidateClosure();
                    MarkAsModified();
                    RefreshLayoutsAndSpecifications();
                }
            }
        }

        [RelayCommand(CanExecute = nameof(CanRebuildLayout))]
        public void RebuildLayout() {
            if (CurrentProject == null) return;
            // The rebuild runs inside RunPreservingSelection, so the blocks replaced by the
            // re-layout do not clear the selection or the inspector. The open wall layout is
            // rebuilt without being awaited.
            RunPreservingSelection(() => {
                // The block courses are laid out again (MasonryOrchestrator); that ends by
                // refreshing the layouts, the specification and the scene.
                RebuildMasonryLayout();
                if (IsWallViewSelected) {
                    _ = CurrentWallLayout.BuildAsync();
                }
            });
            // The rebuild took in the pending edits and the changes it made itself: no deadline
            // is left pending.
            _wallRebuildTimer = default;
        }

        private bool CanRebuildLayout() {
            return !IsAutoRebuild;
        }

        /// <summary>
        /// Pass false when the caller has already synced offcuts. The specification is then
        /// reloaded unconditionally.
        /// </summary>
        public void RefreshLayoutsAndSpecifications(bool syncOffcutsFromScene = true) {
            if (CurrentProject == null) return;
            RunPreservingSelection(() => {
                bool sceneMutated = false;
                if (syncOffcutsFromScene) {
                    sceneMutated = CornerCutService.SyncWarehouseOffcutsNow(CurrentProject, WarehouseVM);
                }

                // The scene is told the project changed. (Refresh3DScene itself calls this method,
                // so calling it here would never end.)
                OnPropertyChanged(nameof(CurrentProject));
                // The drawing studio groups the walls into elevations again (and with them the
                // wall list the exports read) and reloads the open wall layout.
                OnPropertyChanged(nameof(WallElevationGroups));
                // Without the offcut sync (which loads it) the specification is loaded here, so it
                // follows a rebuild's new blocks.
                if (!syncOffcutsFromScene || sceneMutated || (WarehouseVM.ProjectSpecification?.Count ?? 0) == 0) {
                    WarehouseVM.LoadProjectSpecification(CurrentProject);
                }
            });
        }

        /// <summary>
        /// Project lines come first, then contour lines, de-duplicated by Id. A line with the same
        /// Id in both appears once, as the project's instance.
        /// </summary>
        private List<LineModel> GetAllLines() {
            var result = new List<LineModel>();
            if (CurrentProject == null) return result;

            var seen = new HashSet<Guid>();

            if (CurrentProject.Lines != null) {
                foreach (var line in CurrentProject.Lines) {
                    if (seen.Add(line.Id))
                        result.Add(line);
                }
            }

            if (CurrentProject.Contours != null) {
                foreach (var contour in CurrentProject.Contours) {
                    if (contour.Lines == null) continue;
                    foreach (var line in contour.Lines) {
                        if (seen.Add(line.Id))
                            result.Add(line);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds an axis-aligned box from the block's base corners: each corner is rotated about Z
        /// by RotationZ degrees around the local origin, then moved to Position. Height falls back
        /// to CourseHeight when not positive.
        /// </summary>
        private static Rect3D GetBlockBounds(BlockModel b) {
            var size = CornerCutService.GetBlockLocalSizeXY(b);
            double LL = size.SizeX, WW = size.SizeY;
            double hh = b.Height > 0 ? b.Height : ProjectConstants.CourseHeight;

            var group = new Transform3DGroup();
            group.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), b.RotationZ)));
            group.Children.Add(new TranslateTransform3D(b.Position.X, b.Position.Y, b.Position.Z));

            // Only X and Y of these points are used. Rotation about Z leaves Z unchanged, so the
            // box's Z comes straight from Position.Z.
            var pLocal1 = group.Transform(new Point3D(0, 0, 0));
            var pLocal2 = group.Transform(new Point3D(LL, WW, hh));
            var pLocal3 = group.Transform(new Point3D(LL, 0, 0));
            var pLocal4 = group.Transform(new Point3D(0, WW, 0));

            double minX = Math.Min(Math.Min(pLocal1.X, pLocal2.X), Math.Min(pLocal3.X, pLocal4.X));
            double maxX = Math.Max(Math.Max(pLocal1.X, pLocal2.X), Math.Max(pLocal3.X, pLocal4.X));
            double minY = Math.Min(Math.Min(pLocal1.Y, pLocal2.Y), Math.Min(pLocal3.Y, pLocal4.Y));
            double maxY = Math.Max(Math.Max(pLocal1.Y, pLocal2.Y), Math.Max(pLocal3.Y, pLocal4.Y));

            // Every side is pulled in by 5, clamped at zero size. Example: a 400×200 block at
            // (1000,0,0) turned 90° covers X 800–1000 and Y 0–400, giving a box at (805,5) sized
            // 190×390.
            const double margin = 5.0;
            return new Rect3D(
                minX + margin,
                minY + margin,
                b.Position.Z + margin,
                Math.Max(0, (maxX - minX) - (margin * 2)),
                Math.Max(0, (maxY - minY) - (margin * 2)),
                Math.Max(0, hh - (margin * 2))
            );
        }

        private void DeactivateArcTool() {
            IsNewArcToolActive = false;
        }

        private void SyncLastOpeningSettings(OpeningModel op) {
            _doorWidth = op.Width > 0 ? op.Width : 1000;
            _selectedOpeningType = op.Type;
        }

        /// <summary>
        /// Both view flags are re-announced on every set, even when SetProperty finds the value
        /// unchanged.
        /// </summary>
        public int SelectedDrawingMode {
            get => selectedDrawingMode;
            set {
                SetProperty(ref selectedDrawingMode, value);
                OnPropertyChanged(nameof(IsTopViewSelected));
                OnPropertyChanged(nameof(IsWallViewSelected));
            }
        }

        public bool IsTopViewSelected => SelectedDrawingMode == 0;
        public bool IsWallViewSelected => SelectedDrawingMode == 1;

        public ObservableCollection<LineModel> ProjectWalls { get; } = new ObservableCollection<LineModel>();

        /// <summary>
        /// Only a new non-null wall does work. It forces wall view (mode 1) and loads that wall
        /// with the project's blocks. Null just clears the field.
        /// </summary>
        public LineModel SelectedWallForLayout {
            get => selectedWallForLayout;
            set {
                if (SetProperty(ref selectedWallForLayout, value) && value != null) {
                    if (CurrentProject != null) {
                        SelectedDrawingMode = 1;
                        CurrentWallLayout.LoadWall(value, CurrentProject.Blocks);
                    }
                }
            }
        }

        private readonly WallLayoutViewModel currentWallLayout = new();

        public WallLayoutViewModel CurrentWallLayout => currentWallLayout;

        /// <summary>
        /// Reverse and direct are one flag seen two ways, so a pair of radio buttons can bind to
        /// them. Changing reverse also announces direct.
        /// </summary>
        public bool IsReverseLayoutSelected {
            get => isReverseLayoutSelected;
            set {
                if (SetProperty(ref isReverseLayoutSelected, value)) {
                    OnPropertyChanged(nameof(IsDirectLayoutSelected));
                }
            }
        }

        /// <summary>
        /// Acts only when the requested value differs from the current direct state. Setting false
        /// from direct switches to reverse, while setting false when already reverse does nothing.
        /// </summary>
        public bool IsDirectLayoutSelected {
            get => !isReverseLayoutSelected;
            set {
                if (value == isReverseLayoutSelected) {
                    IsReverseLayoutSelected = !value;
                }
            }
        }

        /// <summary>
        /// Reference comparison with the one plan view instance. The plane bar shows only while the
        /// 2D plan is current.
        /// </summary>
        public bool IsPlaneBarVisible => CurrentView == plan2DView;

        /// <summary>
        /// Every write is dropped while RunPreservingSelection runs. With a non-plane selected, or
        /// an inspector other than the plane one open, a switch to a plane or to null is refused
        /// while the protection window lasts or the mouse or keyboard focus is in the inspector.
        /// </summary>
        public object SelectedItem {
            get => selectedItem;
            set {
                if (editingSyncFromSelectedItem) return;
                if ((selectedItem != null && selectedItem is not PlaneModel) || (CurrentInspectorView != null && CurrentInspectorView != planeInspectorView)) {
                    if (value is PlaneModel || value is null) {
                        if (DateTime.UtcNow < inspectorProtectedUntil || IsInspectorInteracting()) return;
                    }
                }
                // Re-selecting the same item is a no-op, except that re-setting null outside
                // protection closes a still-open inspector.
                if (selectedItem == value) {
                    if (value == null && CurrentInspectorView != null && DateTime.UtcNow >= inspectorProtectedUntil && !IsInspectorInteracting()) {
                        CurrentInspectorView = null;
                    }
                    return;
                }
                OnSelectedItemChanged(value);
            }
        }

        /// <summary>
        /// The getter re-reads the document's active plane every time. When it differs, it updates
        /// the field and the subscription without raising a change notice.
        /// </summary>
        public PlaneModel ActivePlane {
            get {
                if (CurrentProject == null) return null;
                var current = CurrentProject.GetActivePlane();
                if (activePlane != current) {
                    activePlane = current;
                    OnActivePlaneChanged(current);
                }
                return activePlane;
            }
            set {
                if (SetProperty(ref activePlane, value)) {
                    // A null plane is stored but not written back, so the document keeps its last
                    // ActivePlaneId.
                    if (CurrentProject != null && value != null) {
                        CurrentProject.ActivePlaneId = value.Id;
                    }

                    OnActivePlaneChanged(value);
                }
            }
        }

        /// <summary>
        /// Keeps exactly one PropertyChanged subscription, on the current plane. The same-instance
        /// check prevents a second handler on the same plane, and the old plane is unsubscribed
        /// before the switch.
        /// </summary>
        private void OnActivePlaneChanged(PlaneModel value) {
            if (_subscribedActivePlane == value)
                return;

            if (_subscribedActivePlane != null) {
                _subscribedActivePlane.PropertyChanged -= OnSubscribedActivePlanePropertyChanged;
            }

            _subscribedActivePlane = value;

            if (_subscribedActivePlane != null) {
                _subscribedActivePlane.PropertyChanged += OnSubscribedActivePlanePropertyChanged;
            }
        }

        private void OnSubscribedActivePlanePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
        }

        /// <summary>
        /// The selection field and inspector are captured before the action and restored afterwards
        /// through the field, so no notice fires and OnSelectedItemChanged does not run. Restoring
        /// the previous flag value lets calls nest.
        /// </summary>
        public void RunPreservingSelection(Action action) {
            var currentItem = selectedItem;
            var savedInspectorView = CurrentInspectorView;
            var wasSyncing = editingSyncFromSelectedItem;
            editingSyncFromSelectedItem = true;
            inspectorProtectedUntil = DateTime.UtcNow.AddMilliseconds(400);
            try {
                action();
            }
            finally {
                selectedItem = currentItem;
                if (CurrentInspectorView != savedInspectorView)
                    CurrentInspectorView = savedInspectorView;
                // The 400 ms window is renewed after the action, so selection changes still queued
                // from the refresh are refused as well.
                inspectorProtectedUntil = DateTime.UtcNow.AddMilliseconds(400);
                editingSyncFromSelectedItem = wasSyncing;
            }
        }

        /// <summary>
        /// The inspector counts as in use while the mouse is over it or keyboard focus is inside
        /// it.
        /// </summary>
        private bool IsInspectorInteracting() {
            var target = CurrentInspectorView as UIElement;
            return target != null && (target.IsMouseOver || target.IsKeyboardFocusWithin);
        }

        /// <summary>
        /// Built as "name [file] - " plus "*" when modified, so the dash appears even when there
        /// are no changes. Example: "House [house.json] - *".
        /// </summary>
        public string WindowTitle {
            get {
                var name = CurrentProject?.ProjectName ?? Translation.Get("new_project_name");
                var file = string.IsNullOrEmpty(currentProjectFile) ? Translation.Get("empty_project_file") : Path.GetFileName(currentProjectFile);
                var modification = IsModified ? "*" : "";
                return $"{name} [{file}] - {modification}";
            }
        }

        /// <summary>
        /// Raised by DeleteCommand for targets it does not remove itself. The subscriber does the
        /// deletion.
        /// </summary>
        public event Action<object> RequestDelete;
    }
}
