/*
 * Holds the state of the 3D view and the helpers its other parts call: the scene built for the
 * current project and its model groups, the overlay line visuals, and the state of each gesture
 * for inserting, moving, dragging and measuring. Showing the view or changing its data context
 * reloads the project through OnProjectLoaded, and a click or mouse move hit-tests the viewport
 * against the scene's model-to-block map to find the block under the cursor. Before a block takes
 * a new position, IsPlacementBlocked checks its rotated footprint and height against every other
 * project block. A kept edit then marks the project modified, sets the keep flag, asks the view
 * model for a scene rebuild and reselects the block. The gizmo, the offcut captions and the block
 * outlines are built from block bounds and from projecting points with the camera.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using DaltaZo.Constants;
using DaltaZo.Controls;
using DaltaZo.Models;
using DaltaZo.Services;
using DaltaZo.Services.Cad2D;
using DaltaZo.Services.Rendering3D;
using DaltaZo.Services.StructuralAnalysis;
using DaltaZo.ViewModels;

namespace DaltaZo.Views
{
    /// <summary>
    /// The 3D view's state fields, the other names under which its parts reach the same element
    /// or field, and its helpers: view life cycle, selection, placement checks, moves, overlays.
    /// </summary>
    public partial class View3DView
    {
        #region Other names of the viewport, the scene and the side panel controls

        /// <summary>
        /// These names all return MainViewport or SceneModelsRoot itself, so a call through any of
        /// them acts on the same control.
        /// </summary>
        private HelixViewport3D HelixViewport => MainViewport;
        private HelixViewport3D _viewport => MainViewport;
        private ModelVisual3D _rootModel => SceneModelsRoot;

        /// <summary>
        /// Each toggle name returns the check box itself, so its IsChecked read through either name
        /// is one value.
        /// </summary>
        private ToggleButton BtnToggleRebarVisualization => ShowRebarCheckBox;
        private ToggleButton BtnToggleStructuralHeatmap => StressMapCheckBox;
        private ToggleButton BtnToggleHazardMarkers => HazardMarkersCheckBox;

        // The scene built by Scene3DBuilder for the current project; every part reads the same one.
        private Scene3DResult _scene;
        /// <summary>
        /// Read-only views of _scene: a new scene assigned to _scene is seen through each of them
        /// at once, and none of them can be written.
        /// </summary>
        private Scene3DResult _currentScene => _scene;
        private Scene3DResult _sceneResult => _scene;
        private Scene3DResult _sceneBuildResult => _scene;
        private Scene3DResult _current3DResult => _scene;

        // The last structural analysis of the project; cleared when the project is loaded again.
        private BuildingStructuralReport _cachedAnalysisReport;
        /// <summary>
        /// Reading or writing _latestReport goes straight to _cachedAnalysisReport; there is one
        /// report, not two.
        /// </summary>
        private BuildingStructuralReport _latestReport { get => _cachedAnalysisReport; set => _cachedAnalysisReport = value; }

        // The move and rotate helpers are the interaction gizmo.
        private ModelVisual3D _helperModels => _gizmoVisual;
        /// <summary>
        /// These return the gizmo collections themselves, not copies: clearing _constraintAxes
        /// clears _dragAxisColors, which is how RemoveSelectionGizmo empties them through these
        /// names. Setting _hoveredVisual sets _hoveredAxisVisual.
        /// </summary>
        private Dictionary<Visual3D, Vector3D> _constraintAxes => _dragAxisColors;
        private Dictionary<Visual3D, (GeometryModel3D Model, Color BaseColor, Color HighlightColor, string Axis)> _helperHitDetails => _axisVisualInfo;
        private Visual3D _hoveredVisual { get => _hoveredAxisVisual; set => _hoveredAxisVisual = value; }

        #endregion

        #region Scene groups and overlays

        /// <summary>
        /// The groups are readonly, so the same instances last as long as the view, and anything
        /// holding one keeps seeing its current children.
        /// </summary>
        private readonly Model3DGroup _baseModelsGroup = new();
        private readonly Model3DGroup _concreteModelsGroup = new();
        private readonly Model3DGroup _railingModelsGroup = new();
        private readonly Model3DGroup _floorSlabsGroup = new();
        private readonly Model3DGroup _rebarModelGroup = new();
        private readonly Model3DGroup _hazardModelGroup = new();

        // Reinforcement and hazard markers are the steel layer; slabs and roofs the building layer.
        private Model3DGroup _steelModifierModelsGroup => field ??= new Model3DGroup { Children = { _rebarModelGroup, _hazardModelGroup } };
        private Model3DGroup _bim3dModels => _floorSlabsGroup;

        private readonly LinesVisual3D _wireframeLines = new() { Color = Color.FromRgb(120, 130, 140), Thickness = 0.5 };
        private readonly LinesVisual3D _blueprintLines = new() { Color = Color.FromRgb(30, 136, 229), Thickness = 1 };

        private readonly Dictionary<GeometryModel3D, Material> _originalMaterials = new();
        private bool _isUpdatingFromVM;
        private bool _hasExplicitFocusRequest;
        // An edit made in this view (a block placed or moved) asks the next load to keep the
        // camera where it is; OnProjectLoaded reads and clears the request.
        private bool _keepSelectionOnRebuild { get => _hasExplicitFocusRequest; set => _hasExplicitFocusRequest = value; }

        #endregion

        #region Navigation cube state

        /// <summary>
        /// Maps each navigation cube model to its SurfaceInfo, so a mesh hit on the cube gives the
        /// surface directly.
        /// </summary>
        private readonly Dictionary<GeometryModel3D, SurfaceInfo> _cubeParts = new();
        private SurfaceInfo _hoveredCubePart;
        private Point _cubeDragAnchor;
        private Point _cubePressPoint;
        private bool _isCubeDragging;

        #endregion

        #region Block insert and grid drag state

        // Snapped position and rotation of the block under the insert preview or the grid drag.
        private Point3D _snappedBlockPosition;
        private double _snappedBlockRotation;
        /// <summary>
        /// Red at alpha 160 of 255, so a blocked block stays partly see-through while
        /// _UpdateDragPreview shows it in this material.
        /// </summary>
        private readonly Material _collisionMaterial = new DiffuseMaterial(new SolidColorBrush(Color.FromArgb(160, 255, 60, 60)));

        private BlockModel _gridDragBlock;
        private GeometryModel3D _gridDragModel;
        private Point3D _gridDragStartPosition;
        private Vector3D _gridDragAxis;
        /// <summary>
        /// EndGizmoDrag resets all five of these flags in one statement.
        /// </summary>
        private bool _isGridDragMoved, blm, bln, _isGridAxisDrag, blp;
        private Material _gridDragOriginalMaterial;
        private readonly LinesVisual3D _gridLines = new() { Color = Color.FromRgb(176, 190, 197), Thickness = 0.5 };
        private readonly LinesVisual3D _gridHighlightLines = new() { Color = Color.FromRgb(0, 229, 255), Thickness = 1 };
        /// <summary>
        /// InitializeViewport makes this the transform of _gridLines, so changing its offsets
        /// shifts the whole grid; EndGizmoDrag sets them back to zero.
        /// </summary>
        private readonly TranslateTransform3D _gridLinesTranslation = new();
        /// <summary>
        /// EndGizmoDrag writes these back into _gridLines when asked to restore the grid, and then
        /// drops them in every case.
        /// </summary>
        private Point3DCollection _fullGridPoints;

        #endregion

        #region Move, selection and offcut overlay state

        private BlockModel _movingBlock;
        private BlockModel _clickedBlockModel;
        private GeometryModel3D _movingGeometry;
        private Material _movingOriginalMaterial;
        private Point3D _editorBlockPosition;
        private Point3D _movingBlockStartPosition;
        private Point3D _lastMovePosition;
        private Vector3D _moveDelta;
        private bool _isMoving;
        private bool _isDraggingBlock;
        private bool _isLockedPanning;
        private bool _inLockedView;
        private Point _mouseDownPos;
        private Point3DCollection _preMovePoints;
        /// <summary>
        /// InitializeViewport sets this as the transform of _blockBoundsVisual;
        /// ShowBlockBoundsPreview zeroes it each time it draws a new start outline.
        /// </summary>
        private readonly TranslateTransform3D _blockBoundsTranslation = new();
        private readonly LinesVisual3D _blockBoundsVisual = new() { Color = Color.FromRgb(255, 193, 7), Thickness = 1 };
        private readonly LinesVisual3D _selectedBlockBoundsVisual = new() { Color = Color.FromRgb(255, 235, 59), Thickness = 1 };
        /// <summary>
        /// _UpdateDragPreview uses _okMaterial for a free place when the dragged model has no saved
        /// material.
        /// </summary>
        private readonly Material _okMaterial = new DiffuseMaterial(new SolidColorBrush(Color.FromArgb(190, 76, 175, 80)));
        private readonly Material _selectionHighlightMaterial = new DiffuseMaterial(new SolidColorBrush(Color.FromArgb(220, 255, 193, 7)));

        private readonly List<BlockModel> _selectedBlocks = new();
        private readonly Dictionary<GeometryModel3D, Material> _highlightOriginalMaterials = new();

        private readonly LinesVisual3D _offcutLinksVisual = new() { Thickness = 1.5 };
        private readonly Canvas _toolbarCanvas = new() { IsHitTestVisible = false, ClipToBounds = true };
        private readonly List<OffcutBounds3DOverlayItem> _offcutOverlayBounds = new();
        private readonly List<OffcutVector3DOverlayItem> _offcutOverlayVectors = new();
        private readonly List<(GeometryModel3D Geometry, Material OriginalMaterial)> _offcutModifiedGeometries = new();
        private BlockModel _offcutOverlayBlock;
        private bool _isStandardView;
        private ProjectDocument _lastOffcutWarehouseProject;
        private int _lastOffcutWarehouseCount;

        private GeometryModel3D _selectedModel;
        private Material _savedSelectedMaterial;
        private readonly ModelVisual3D _phantomBlockVisual = new();
        private GeometryModel3D _phantomBlockModel;
        private string _phantomBlockKey;
        private bool _isPlacingWallHover;
        private bool _isPlacingCornerHover;
        private bool _isRalmebexVisible;

        #endregion

        #region Ruler state

        /// <summary>
        /// InitializeViewport wraps each of these models in its own ModelVisual3D, because a
        /// GeometryModel3D cannot be a child of the viewport directly. Their geometry can then be
        /// replaced without touching the viewport's children.
        /// </summary>
        private readonly GeometryModel3D _hoverFaceOrEdgeModel = new();
        private readonly GeometryModel3D _startFaceOrEdgeModel = new();
        private Point3D? _rulerPointStart;
        private Point3D? _rulerGuideStart;
        private Point3D? _rulerGuideEnd;
        private Point3D? _rulerEdgeStart;
        private Point3D? _rulerEdgeEnd;
        // The hover point snapped onto the nearest axis-aligned edge.
        private Point3D? _rulerFaceNormal;
        private readonly LinesVisual3D _rulerGuideLine = new() { Thickness = 1.5 };
        private readonly PointsVisual3D _rulerSnapPoint = new() { Size = 4 };

        #endregion

        #region Gizmo and drag state

        /// <summary>
        /// _UpdateInteractionGizmo adds this visual to the viewport only once; its children are
        /// cleared and built again on each gizmo update.
        /// </summary>
        private readonly ModelVisual3D _gizmoVisual = new();
        /// <summary>
        /// Keyed by the model of each gizmo part, which is what a mesh hit test returns, so a hit
        /// on a part gives its axis.
        /// </summary>
        private readonly Dictionary<GeometryModel3D, Vector3D> _gizmoAxisMap = new();
        private readonly Dictionary<GeometryModel3D, (GeometryModel3D, Color, Color, string)> _interactionHoverModels = new();
        private GeometryModel3D _interactionHoverCurrentModel;

        private BlockModel _draggedBlock;
        private GeometryModel3D _draggedModel;
        private Material _draggedOriginalMaterial;
        private Point3D _dragOriginalPosition;
        private Point3D _dragCurrentPosition;
        private Point3D _dragPlanePoint;
        private Vector3D _dragGrabOffset;
        private bool _isBlockDragging;
        private bool _isBlockDragStarted;
        private bool _isPlacingBlock;
        private bool _isAxisDragging;
        private bool _isAxisDragMoved;
        private Vector3D _axisDragDirection;
        private Point3D _axisDragAnchor;
        private Point3D _axisDragStartPosition;
        private double _axisDragStartT;
        private bool _is3DSceneDirty;

        private readonly ModelVisual3D _dragFilmModel = new();
        private readonly ModelVisual3D _stretchDragVisual = new();
        private readonly ModelVisual3D _dimMainLineVisual = new();
        private readonly ModelVisual3D _dimMainArrowsVisual = new();
        private readonly GeometryModel3D _dimMainLineModel = new();
        private readonly GeometryModel3D _dimMainArrowsModel = new();
        private readonly Transform3D _sceneTransform = Transform3D.Identity;

        #endregion

        #region View life cycle

        /// <summary>
        /// Builds the navigation cube and adds the overlays that are not part of the scene groups.
        /// </summary>
        private void InitializeViewport()
        {
            BuildCube();
            SyncCubeCamera();

            _previewFaceVisual.Content = _previewFaceRect;
            _lastSelectedFaceVisual.Content = _lastSelectedFaceHighlight;
            // The transforms are attached before the overlays join the viewport, so offsets set
            // later move the outline and the grid.
            _blockBoundsVisual.Transform = _blockBoundsTranslation;
            _gridLines.Transform = _gridLinesTranslation;

            // These overlays are children of MainViewport itself, not of the scene model groups.
            MainViewport.Children.Add(_previewFaceVisual);
            MainViewport.Children.Add(_lastSelectedFaceVisual);
            MainViewport.Children.Add(new ModelVisual3D { Content = _hoverFaceOrEdgeModel });
            MainViewport.Children.Add(new ModelVisual3D { Content = _startFaceOrEdgeModel });
            MainViewport.Children.Add(_rulerGuideLine);
            MainViewport.Children.Add(_rulerSnapPoint);
            MainViewport.Children.Add(_blockBoundsVisual);
            MainViewport.Children.Add(_selectedBlockBoundsVisual);
            MainViewport.Children.Add(_gridLines);
            MainViewport.Children.Add(_gridHighlightLines);
        }

        /// <summary>
        /// Reads the project again after its structural settings changed (the structural setup
        /// window calls this by name), keeping the camera where it is.
        /// </summary>
        private void RefreshViewport()
        {
            // The flag is set before the load so OnProjectLoaded sees it, and set false afterwards
            // so it is cleared even if the load did not read it.
            _hasExplicitFocusRequest = true;
            OnProjectLoaded();
            _hasExplicitFocusRequest = false;
        }

        // The navigation cube is the camera indicator.
        private void UpdateCameraIndicators() => SyncCubeCamera();

        private void UpdateCameraInfo() => SyncCubeCamera();

        private void View3DView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The project may have changed while the view was hidden, so it is read again.
            if ((bool)e.NewValue)
            {
                OnProjectLoaded();
            }
        }

        private void View3DView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The old view model is unsubscribed before the new one is subscribed, so only the
            // current view model's changes reach ViewModel_PropertyChanged.
            if (e.OldValue is MainViewModel oldViewModel)
            {
                oldViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            }

            if (e.NewValue is MainViewModel newViewModel)
            {
                newViewModel.PropertyChanged += ViewModel_PropertyChanged;
            }

            OnDataContextChanged(sender, e);
            // A hidden view does not reload here; View3DView_IsVisibleChanged reloads it when it
            // is shown.
            if (IsVisible)
            {
                OnProjectLoaded();
            }
        }

        /// <summary>
        /// After the visible courses changed, the highlights and overlays that point at scene
        /// models are put back on the new models.
        /// </summary>
        private void RefreshDependentVisuals()
        {
            var vm = DataContext as MainViewModel;
            // Group highlights and the analysis overlays are put back first; the single selection
            // comes last.
            ReapplyMultiSelectionHighlight();
            UpdateStructuralAnalysisVisualization();
            UpdateCriticalPointsVisualization();

            // The highlight is applied only when the selected item is a block that still has a
            // model in the current scene. Otherwise the gizmo is removed, so it is not left around
            // a model that is gone.
            if (vm?.SelectedItem is BlockModel selected && FindModelForBlock(selected) is GeometryModel3D model)
            {
                HighlightSelection(model);
            }
            else
            {
                RemoveSelectionGizmo();
            }
        }

        /// <summary>
        /// The stress heatmap compares each block's load with what it may carry; it and the hazard
        /// markers follow the newly built scene.
        /// </summary>
        private void UpdateComparisonVisuals()
        {
            UpdateStructuralAnalysisVisualization();
            UpdateCriticalPointsVisualization();
        }

        private void RefreshStressMap3D() => UpdateStructuralAnalysisVisualization();

        private void RefreshHazardMarkers3D() => UpdateCriticalPointsVisualization();

        private void RefreshRebar3D() => UpdateRebarVisualizationLayer();

        /// <summary>
        /// Moves the insert preview with the cursor, and the block picked for "move" from the
        /// context menu along the ground plane of its course.
        /// </summary>
        private void View3DView_MouseMove(object sender, MouseEventArgs e)
        {
            // Without a MainViewModel no tool state is known, so the move does nothing.
            if (DataContext is not MainViewModel vm)
            {
                return;
            }

            Point position = e.GetPosition(MainViewport);
            if (vm.IsNewBlockWallActive || vm.IsNewBlockCornerActive)
            {
                _isPlacingWallHover = vm.IsNewBlockWallActive;
                _isPlacingCornerHover = vm.IsNewBlockCornerActive;
                // The preview mesh is built again only when the insert settings changed.
                string phantomKey = $"{vm.InsertBlockCategory}|{vm.InsertBlockWidth}|{vm.InsertBlockLength}|{vm.InsertIsCorner}|{vm.InsertIsLeftCorner}|{vm.InsertIsCornerCut}|{vm.InsertCornerCutLength}";
                // The first hover in an insert tool has no preview model yet, so it builds one
                // even when the key matches. Example: changing only InsertBlockWidth from 300 to
                // 400 changes the key and rebuilds the mesh once; later moves with the same
                // settings only move the preview.
                if (_phantomBlockModel == null || phantomKey != _phantomBlockKey)
                {
                    _phantomBlockKey = phantomKey;
                    UpdatePhantomBlockVisualization();
                }

                UpdateNewBlockPreview(vm, position);
            }
            else if (_phantomBlockModel != null || _isPlacingWallHover || _isPlacingCornerHover)
            {
                // Leaving the insert tools clears both flags and the key before the update, so the
                // next entry into a tool builds its preview from scratch.
                _isPlacingWallHover = false;
                _isPlacingCornerHover = false;
                _phantomBlockKey = null;
                UpdatePhantomBlockVisualization();
            }

            if (_isMoving && _movingBlock != null)
            {
                // The cursor ray is intersected with the horizontal plane through the block's
                // start position, so the block stays in its course and Z never changes. When no
                // hit is found, the block keeps its last snapped place.
                Point3D? hit = Viewport3DHelper.UnProject(MainViewport.Viewport, position, _movingBlockStartPosition, new Vector3D(0, 0, 1));
                if (hit.HasValue)
                {
                    // Each coordinate snaps to the nearest multiple of GridStep. With a step of
                    // 50, a hit at X = 1237 gives 1237 / 50 = 24.74, which rounds to 25, so X =
                    // 1250; Math.Round takes an exact half to the even neighbour.
                    double x = Math.Round(hit.Value.X / ProjectConstants.GridStep) * ProjectConstants.GridStep;
                    double y = Math.Round(hit.Value.Y / ProjectConstants.GridStep) * ProjectConstants.GridStep;
                    var next = new Point3D(x, y, _movingBlockStartPosition.Z);
                    // _moveDelta is the step since the last snapped position, not since the move
                    // began, so a move that stays on the same grid point gives a zero delta.
                    _moveDelta = next - _lastMovePosition;
                    _lastMovePosition = next;
                    _editorBlockPosition = next;
                    UpdateMovingBlockPreview();
                }
            }
        }

        #endregion

        #region Selection and gizmo

        /// <summary>
        /// Scans the whole map and returns the first model whose block is this instance or has the
        /// same Id, so another object with that Id still finds its model. Returns null when no
        /// scene is loaded or no model matches.
        /// </summary>
        private GeometryModel3D FindModelForBlock(BlockModel block)
        {
            if (_scene == null || block == null)
            {
                return null;
            }

            foreach (var pair in _scene.ModelToBlockMap)
            {
                if ((ReferenceEquals(pair.Value, block) || pair.Value.Id == block.Id) && pair.Key is GeometryModel3D model)
                {
                    return model;
                }
            }

            return null;
        }

        private BlockModel FindBlockByFace(Model3D model)
        {
            // A null model, or any model not in the scene's map, gives null.
            return model != null && _scene != null && _scene.ModelToBlockMap.TryGetValue(model, out BlockModel block) ? block : null;
        }

        private void ShowSelectionGizmo(GeometryModel3D model) => _UpdateInteractionGizmo();

        private void RemoveSelectionGizmo()
        {
            _ClearInteractionHover();
            _gizmoVisual.Children.Clear();
            _gizmoAxisMap.Clear();
            _interactionHoverModels.Clear();
            // Both lookup tables are cleared through their other names, so the next build starts
            // with no parts left from the last one.
            _constraintAxes.Clear();
            _helperHitDetails.Clear();
            _hoveredVisual = null;
        }

        /// <summary>
        /// Rebuilds the move arrows or rotate rings around the selected block while the move or
        /// rotate tool is on, and registers each part for hit testing and hover.
        /// </summary>
        private void _UpdateInteractionGizmo()
        {
            // Every update starts from an empty gizmo, so when the tools are off or no block is
            // selected, nothing stays on screen.
            RemoveSelectionGizmo();

            if (DataContext is not MainViewModel vm || (!vm.IsMove3DActive && !vm.IsRotate3DActive)
                || vm.IsAlignBlockActive || vm.IsDockBlockActive)
            {
                return;
            }

            // A block whose model is highlighted in the view comes before the view model's
            // selection; when the highlighted model maps to no block, the selection is used.
            BlockModel block = _selectedModel != null && FindBlockByFace(_selectedModel) is BlockModel highlighted
                ? highlighted
                : vm.SelectedItem as BlockModel;
            if (block == null)
            {
                return;
            }

            Rect3D bounds = GetBlockLocalBounds(block);
            if (vm.IsMove3DActive)
            {
                CreateMoveHelpers(block, bounds);
            }
            else
            {
                CreateRotateHelpers(block, bounds);
            }

            UpdateHelperTransform(block);

            // Each part the helper builders put in _constraintAxes must also have an entry in
            // _helperHitDetails, because that lookup uses the indexer and throws on a missing key.
            // The two maps are then keyed again by the part's model.
            foreach (var (visual, axis) in _constraintAxes)
            {
                var details = _helperHitDetails[visual];
                _gizmoAxisMap[details.Model] = axis;
                _interactionHoverModels[details.Model] = (details.Model, details.BaseColor, details.HighlightColor, details.Axis);
            }

            // Contains guards against a second add, which WPF rejects because a visual can have
            // only one parent.
            if (!MainViewport.Children.Contains(_gizmoVisual))
            {
                MainViewport.Children.Add(_gizmoVisual);
            }
        }

        private void _ClearHoverState()
        {
            _ClearInteractionHover();
            _hoveredBlock = null;
            _previewFaceRect.Geometry = null;
        }

        private void ReselectBlock(BlockModel block, MainViewModel vm)
        {
            if (block == null || vm == null)
            {
                return;
            }

            // Setting null first makes the next assignment a change even when the block was
            // already the selected item.
            vm.SelectedItem = null;
            vm.SelectedItem = block;
            // The highlight is applied only when the scene has a model for the block at this
            // point.
            if (FindModelForBlock(block) is GeometryModel3D model)
            {
                HighlightSelection(model);
            }
        }

        /// <summary>
        /// A click in the viewport: while a block is being inserted, it is placed at the preview;
        /// otherwise, on a block, Ctrl or Shift adds it to or removes it from the group selection,
        /// and a plain click makes it the target of the context menu and shows its offcut links.
        /// </summary>
        private void HandleViewportClick(Point position)
        {
            // A click needs both a view model and a built scene; without a scene there is nothing
            // to hit.
            if (DataContext is not MainViewModel vm || _scene == null)
            {
                return;
            }

            // A click during insert ends here only when the placement succeeds; a failed placement
            // falls through to selection below.
            if ((vm.IsNewBlockWallActive || vm.IsNewBlockCornerActive) && TryPlaceNewBlock(vm))
            {
                return;
            }

            GeometryModel3D geometry = null;
            BlockModel block = null;
            // The callback stops at the first hit whose mesh maps to a project block and passes
            // over meshes that are not in the map. A click on empty space leaves both geometry and
            // block null.
            VisualTreeHelper.HitTest(MainViewport, null, result =>
            {
                if (result is RayMeshGeometry3DHitTestResult meshHit && meshHit.ModelHit is GeometryModel3D model
                    && _scene.ModelToBlockMap.TryGetValue(model, out BlockModel hitBlock))
                {
                    geometry = model;
                    block = hitBlock;
                    return HitTestResultBehavior.Stop;
                }

                return HitTestResultBehavior.Continue;
            }, new PointHitTestParameters(position));

            // Overwritten on every click, with null when nothing was hit.
            _clickedBlockModel = block;
            // When the toggle reports that it took the click, nothing else runs, so the group
            // selection and the offcut links stay as they are.
            if (TryToggleMultiSelection(vm, block, geometry))
            {
                return;
            }

            // A plain click drops any group selection before the offcut links are updated.
            if (_selectedBlocks.Count > 0)
            {
                ClearMultiSelection();
            }

            if (geometry != null)
            {
                ShowOffcutLinksForGeometry(geometry);
            }
            else
            {
                ClearOffcutLinks();
            }
        }

        #endregion

        #region Placement checks

        /// <summary>
        /// True when a box of the given size, turned by rotationZ degrees about its origin corner
        /// at position, overlaps a project block other than the excluded ones. Faces that only
        /// touch (within 1 mm) do not count.
        /// </summary>
        private bool IsPlacementBlocked(Point3D position, double rotationZ, double length, double width, double height, BlockModel excluded, BlockModel alsoExcluded)
        {
            // With no project or no block list, nothing can block a place.
            var project = (DataContext as MainViewModel)?.CurrentProject;
            if (project?.Blocks == null)
            {
                return false;
            }

            // A corner block lies with its width along local X and its length along Y, as
            // CornerCutService.GetBlockLocalSizeXY lays out the other blocks below.
            var corners = excluded != null && excluded.Shape != BlockShapeType.Regular
                ? GetFootprintCorners(position, rotationZ, width, length)
                : GetFootprintCorners(position, rotationZ, length, width);
            // Example without rotation: a 400 by 200 box at (0, 0) has the corners (0, 0), (400,
            // 0), (400, 200) and (0, 200). Each other block is laid out the same way from its own
            // position, rotation and local size.
            foreach (BlockModel other in project.Blocks)
            {
                // Both excluded blocks are skipped by reference, and the first also by Id, so
                // another object with the moving block's Id is skipped as well.
                if (other == null || ReferenceEquals(other, excluded) || ReferenceEquals(other, alsoExcluded)
                    || (excluded != null && other.Id == excluded.Id))
                {
                    continue;
                }

                // A block with no height is taken as one course high.
                double otherHeight = other.Height > 0 ? other.Height : ProjectConstants.CourseHeight;
                // Vertical test with 1 mm of allowed contact: a box from Z = 0 with height 200 and
                // a block starting at Z = 200 give 0 + 200 <= 201, so stacked courses do not
                // collide. Only blocks that share more than 1 mm of height go on to the footprint
                // test.
                if (position.Z + height <= other.Position.Z + 1.0 || other.Position.Z + otherHeight <= position.Z + 1.0)
                {
                    continue;
                }

                // Other blocks take their local X and Y sizes from CornerCutService, and the first
                // overlap found ends the scan.
                var (sizeX, sizeY) = CornerCutService.GetBlockLocalSizeXY(other);
                var otherCorners = GetFootprintCorners(other.Position, other.RotationZ, sizeX, sizeY);
                if (FootprintsOverlap(corners, otherCorners))
                {
                    return true;
                }
            }

            return false;
        }

        private bool IsPlacementAllowed(Point3D position, double rotationZ, double length, double width, double height, BlockModel excluded, BlockModel alsoExcluded)
            => !IsPlacementBlocked(position, rotationZ, length, width, height, excluded, alsoExcluded);

        private bool HasBlockCollision(Point3D position, double rotationZ, double length, double width, double height, BlockModel excluded, bool isCorner)
        {
            // A corner block to insert covers its width along X and its length along Y, like the
            // corner blocks already laid.
            double sizeY = width > 0 ? width : ProjectConstants.DefaultWallThickness;
            // Example, when nothing non-regular is excluded: a corner insert with length 600 and
            // width 300 is tested as 300 along local X and 600 along Y, and a straight insert as
            // 600 by 300. A width of zero or less falls back to the default wall thickness.
            return isCorner
                ? IsPlacementBlocked(position, rotationZ, sizeY, length, height, excluded, null)
                : IsPlacementBlocked(position, rotationZ, length, sizeY, height, excluded, null);
        }

        /// <summary>
        /// The docking block is excluded so it does not collide with itself.
        /// </summary>
        private bool CheckDockCollision(Point3D position, double rotationZ, double length, double width, double height, BlockModel movingBlock)
            => IsPlacementBlocked(position, rotationZ, length, width, height, movingBlock, null);

        private static Point[] GetFootprintCorners(Point3D position, double rotationZ, double sizeX, double sizeY)
        {
            // Each local corner is turned by rotationZ degrees about the origin corner and then
            // moved to position. Example: at 90 degrees cos is 0 and sin is 1, so local (400, 0)
            // goes to (X, Y + 400) and (400, 200) to (X − 200, Y + 400).
            double angle = rotationZ * Math.PI / 180.0;
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            Point Corner(double x, double y) => new(position.X + x * cos - y * sin, position.Y + x * sin + y * cos);
            // The corners go in order around the box, which FootprintsOverlap needs because it
            // takes each neighbour pair as an edge.
            return new[] { Corner(0, 0), Corner(sizeX, 0), Corner(sizeX, sizeY), Corner(0, sizeY) };
        }

        /// <summary>Separating-axis test of two convex quadrilaterals, with 1 mm of allowed contact.</summary>
        private static bool FootprintsOverlap(Point[] a, Point[] b)
        {
            // The edge normals of both quadrilaterals are the candidate separating axes; any one
            // axis on which the two projections are apart proves there is no overlap.
            foreach (var polygon in new[] { a, b })
            {
                for (int i = 0; i < polygon.Length; i++)
                {
                    Vector edge = polygon[(i + 1) % polygon.Length] - polygon[i];
                    // A zero-length edge has no normal, so it is skipped instead of normalising a
                    // zero vector.
                    if (edge.Length < 1e-9)
                    {
                        continue;
                    }

                    var axis = new Vector(-edge.Y, edge.X);
                    axis.Normalize();
                    double minA = a.Min(p => axis.X * p.X + axis.Y * p.Y), maxA = a.Max(p => axis.X * p.X + axis.Y * p.Y);
                    double minB = b.Min(p => axis.X * p.X + axis.Y * p.Y), maxB = b.Max(p => axis.X * p.X + axis.Y * p.Y);
                    // Projections that overlap by 1 mm or less still count as apart. Example along
                    // X: 0 to 100 against 99.5 to 199.5 gives maxA = 100 <= 99.5 + 1, so no
                    // overlap. With minB = 98, 100 > 99 and 198 > 1, so the test goes on.
                    if (maxA <= minB + 1.0 || maxB <= minA + 1.0)
                    {
                        return false;
                    }
                }
            }

            // No axis separated them, so the footprints overlap by more than 1 mm on every axis
            // tested.
            return true;
        }

        #endregion

        #region Moving and dragging blocks

        /// <summary>
        /// Ends a block move or drag on mouse release: the block takes its new place when that
        /// place is free and goes back otherwise. Returns false when nothing was being moved.
        /// </summary>
        private bool TryFinishBlockMove(MainViewModel vm)
        {
            // A move started from the context menu is checked before any drag.
            if (_isMoving && _movingBlock != null)
            {
                // Sizes of zero fall back to half a regular block, the default wall thickness and
                // one course, the same defaults that FinishDrag and _UpdateDragPreview use.
                double length = _movingBlock.Length > 0 ? _movingBlock.Length : ProjectConstants.RegularBlockLength / 2;
                double width = _movingBlock.Width > 0 ? _movingBlock.Width : ProjectConstants.DefaultWallThickness;
                double height = _movingBlock.Height > 0 ? _movingBlock.Height : ProjectConstants.CourseHeight;
                // The block itself is excluded, so its old place does not block the new one.
                if (IsPlacementAllowed(_editorBlockPosition, _movingBlock.RotationZ, length, width, height, _movingBlock, null))
                {
                    // The position is written before CommitMovingBlock runs, so the commit sees
                    // the new place.
                    _movingBlock.Position = _editorBlockPosition;
                    if (_movingGeometry != null && _movingOriginalMaterial != null)
                    {
                        _movingGeometry.Material = _movingOriginalMaterial;
                    }

                    CommitMovingBlock(vm);
                }
                else
                {
                    // On a blocked place the block and its mesh go back to the start position, and
                    // the move state is cleared here because CommitMovingBlock is not called.
                    _movingBlock.Position = _movingBlockStartPosition;
                    if (_movingGeometry != null)
                    {
                        ApplyBlockGeometry(_movingBlock, _movingGeometry);
                        if (_movingOriginalMaterial != null)
                        {
                            _movingGeometry.Material = _movingOriginalMaterial;
                        }
                    }

                    _isMoving = false;
                    _movingBlock = null;
                    _movingGeometry = null;
                    ResetBlockBoundsPreview(true);
                }

                // True whether the move was kept or undone, because the release was used by the
                // move.
                return true;
            }

            if (_isAxisDragging || _isBlockDragging || _isPlacingBlock)
            {
                // An axis drag counts as moved only once it has actually moved, a free drag once
                // it has started, and an insert always counts. This one value is both the commit
                // flag and the result.
                bool moved = _isAxisDragging ? _isAxisDragMoved : (_isBlockDragStarted || _isPlacingBlock);
                FinishDrag(vm, moved);
                return moved;
            }

            return TryFinishBlockDrag(vm);
        }

        private void _CompleteBlockPlacement(MainViewModel vm) => FinishDrag(vm, true);

        /// <summary>
        /// Puts the dragged block at the dragged position when that place is free, and restores it
        /// otherwise. The undo snapshot was taken when the drag began.
        /// </summary>
        private void FinishDrag(MainViewModel vm, bool commit)
        {
            // The drag state is copied to locals and cleared before any check, so the view leaves
            // drag mode even when the block is null or the place is blocked.
            BlockModel block = _draggedBlock;
            GeometryModel3D model = _draggedModel;
            Point3D target = _dragCurrentPosition;

            _isAxisDragging = false;
            _isAxisDragMoved = false;
            _isBlockDragging = false;
            _isBlockDragStarted = false;
            _isPlacingBlock = false;
            _draggedBlock = null;
            _draggedModel = null;
            _dragFilmModel.Content = null;

            if (block == null)
            {
                return;
            }

            double length = block.Length > 0 ? block.Length : ProjectConstants.RegularBlockLength / 2;
            double width = block.Width > 0 ? block.Width : ProjectConstants.DefaultWallThickness;
            double height = block.Height > 0 ? block.Height : ProjectConstants.CourseHeight;
            // With commit false, free is false without any collision test, so the block is simply
            // put back.
            bool free = commit && IsPlacementAllowed(target, block.RotationZ, length, width, height, block, null);

            if (!free)
            {
                // The mesh is built again from the block's unchanged position and its material
                // restored; when no material was saved, the current one stays.
                if (model != null)
                {
                    ApplyBlockGeometry(block, model);
                    model.Material = _draggedOriginalMaterial ?? model.Material;
                }

                // The gizmo goes back with the block.
                UpdateHelperTransform(block);
                // The collision message is shown only for a drag that was meant to be kept.
                if (commit && vm != null)
                {
                    vm.StatusMessage = $"{UiText.Generic.CollisionDetected}: {UiText.Generic.Cancelled}";
                }

                return;
            }

            block.Position = target;
            // The course follows from the new height: Z = 600 with a block height of 200 gives
            // course 3, and a Z below zero gives a negative index that is clamped to 0.
            block.CourseIndex = Math.Max(0, (int)Math.Round(target.Z / height));
            block.IsLocked = true;
            if (vm?.CurrentProject != null)
            {
                // Contains keeps a block from being added to CustomBlocks a second time.
                if (vm.CurrentProject.CustomBlocks != null && !vm.CurrentProject.CustomBlocks.Contains(block))
                {
                    vm.CurrentProject.CustomBlocks.Add(block);
                }

                CornerCutService.AttachBlockToNearestWallAndPlane(block, vm.CurrentProject);
                // The keep flag is set before Refresh3DScene, so the rebuild that follows keeps
                // the camera. The block is reselected last, so it looks for its model in the scene
                // as it stands after the refresh.
                _keepSelectionOnRebuild = true;
                vm.MarkAsModified();
                vm.Refresh3DScene();
                ReselectBlock(block, vm);
            }
        }

        /// <summary>Shows a see-through copy of the block where the drag started.</summary>
        private void _BeginDragPreview(BlockModel block, Point3D startPosition)
        {
            if (block == null)
            {
                return;
            }

            // Translucent blue at alpha 70, used on both sides so the copy also shows when the
            // camera is inside the box.
            var material = new DiffuseMaterial(new SolidColorBrush(Color.FromArgb(70, 33, 150, 243)));
            var film = new GeometryModel3D
            {
                Geometry = BuildBoxMesh(GetBlockLocalBounds(block)),
                Material = material,
                BackMaterial = material
            };
            // Transform3DGroup applies its children in order: the box is first turned about its
            // local origin and then moved to the start position, the same order that
            // AppendBlockOutline and _UpdateDragPreview use.
            var transform = new Transform3DGroup();
            transform.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), block.RotationZ)));
            transform.Children.Add(new TranslateTransform3D(startPosition.X, startPosition.Y, startPosition.Z));
            film.Transform = transform;
            // Replacing Content swaps out any earlier film; FinishDrag empties it.
            _dragFilmModel.Content = film;
        }

        /// <summary>Moves the dragged model to the current drag position and colours it by whether the place is free.</summary>
        private void _UpdateDragPreview()
        {
            if (_draggedBlock == null || _draggedModel == null)
            {
                return;
            }

            // A new transform is built on each update rather than changing the old one.
            var transform = new Transform3DGroup();
            transform.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), _draggedBlock.RotationZ)));
            transform.Children.Add(new TranslateTransform3D(_dragCurrentPosition.X, _dragCurrentPosition.Y, _dragCurrentPosition.Z));
            _draggedModel.Transform = transform;

            double length = _draggedBlock.Length > 0 ? _draggedBlock.Length : ProjectConstants.RegularBlockLength / 2;
            double width = _draggedBlock.Width > 0 ? _draggedBlock.Width : ProjectConstants.DefaultWallThickness;
            double height = _draggedBlock.Height > 0 ? _draggedBlock.Height : ProjectConstants.CourseHeight;
            // The test uses the same size defaults as the release, so the colour shown during the
            // drag matches what FinishDrag decides for the same position.
            bool free = IsPlacementAllowed(_dragCurrentPosition, _draggedBlock.RotationZ, length, width, height, _draggedBlock, null);
            _draggedModel.Material = free ? (_draggedOriginalMaterial ?? _okMaterial) : _collisionMaterial;
            // The gizmo gets the same transform object, so it moves with the block.
            _gizmoVisual.Transform = transform;
        }

        /// <summary>
        /// The parameter along the axis line anchor + t·direction of the point nearest to the pick
        /// ray through the screen point.
        /// </summary>
        private double GetProjectionT(Point screenPoint, Point3D anchor, Vector3D direction)
        {
            // Zero is returned when there is no camera, a zero axis or no usable ray; to the
            // caller that means the point at the anchor.
            var camera = MainViewport.Camera;
            if (camera == null || direction.Length < 1e-9)
            {
                return 0;
            }

            Vector3D viewDir = camera.LookDirection;
            viewDir.Normalize();
            // The pick ray comes from two hits of the screen point: one on the plane through the
            // anchor facing the camera, and one on a parallel plane 1000 units further along the
            // view. Their difference is the ray direction.
            Point3D? rayStart = Viewport3DHelper.UnProject(MainViewport.Viewport, screenPoint, anchor, -viewDir);
            Point3D? rayEnd = Viewport3DHelper.UnProject(MainViewport.Viewport, screenPoint, anchor + viewDir * 1000.0, -viewDir);
            if (!rayStart.HasValue || !rayEnd.HasValue)
            {
                return 0;
            }

            Vector3D rayDir = rayEnd.Value - rayStart.Value;
            if (rayDir.Length < 1e-9)
            {
                return 0;
            }

            rayDir.Normalize();
            Vector3D axis = direction;
            axis.Normalize();
            // Closest points of the lines rayStart + s·rayDir and anchor + t·axis, both with unit
            // directions: t = (b·e − d) / (1 − b²). Example: anchor at the origin, axis X, a ray
            // straight down from (100, 0, 500) gives b = 0, d = −100, e = 500, so t = 100.
            Vector3D w = anchor - rayStart.Value;
            double b = Vector3D.DotProduct(axis, rayDir);
            double d = Vector3D.DotProduct(axis, w);
            double e = Vector3D.DotProduct(rayDir, w);
            double denominator = 1.0 - b * b;
            // An axis nearly along the ray has no single nearest point; the anchor is kept.
            if (Math.Abs(denominator) < 1e-6)
            {
                return 0;
            }

            // Because the axis was normalised, t is a distance along the axis, whatever the length
            // of direction.
            return (b * e - d) / denominator;
        }

        /// <summary>Ends the grid drag: the hidden grid lines come back and the highlight is cleared.</summary>
        private void EndGizmoDrag(bool restoreGrid)
        {
            _isGridDragMoved = blm = bln = _isGridAxisDrag = blp = false;
            _gridDragOriginalMaterial = null;
            _gridLinesTranslation.OffsetX = _gridLinesTranslation.OffsetY = _gridLinesTranslation.OffsetZ = 0;
            _gridHighlightLines.Points = new Point3DCollection();
            // The full grid comes back only when a copy was saved and a restore is asked for; the
            // copy is dropped either way, so the next drag saves a fresh one.
            if (restoreGrid && _fullGridPoints != null)
            {
                _gridLines.Points = _fullGridPoints;
            }

            _fullGridPoints = null;
        }

        private void UpdateGizmoForBlock(BlockModel block) => _UpdateInteractionGizmo();

        private void NotifyBlockMoved(MainViewModel vm)
        {
            // The grid is restored and the drag references dropped before the view model is used,
            // so a null view model still ends the drag.
            EndGizmoDrag(true);
            _gridDragBlock = null;
            _gridDragModel = null;
            if (vm == null)
            {
                return;
            }

            _keepSelectionOnRebuild = true;
            vm.MarkAsModified();
            vm.Refresh3DScene();
        }

        /// <summary>Outlines the block at its current place while it is moved.</summary>
        private void UpdateMoveGuides(BlockModel block)
        {
            // A new collection is assigned each time, so the visual always gets one whole outline
            // of 24 points.
            var points = new Point3DCollection();
            AppendBlockOutline(block, points);
            _selectedBlockBoundsVisual.Points = points;
        }

        /// <summary>Keeps the outline of the block at its start position while it is moved.</summary>
        private void ShowBlockBoundsPreview(BlockModel block, Point3D startPosition)
        {
            // The selected outline is saved to _preMovePoints and hidden, and the start outline is
            // drawn in the other visual with no offset.
            _preMovePoints = _selectedBlockBoundsVisual.Points;
            _selectedBlockBoundsVisual.Points = new Point3DCollection();
            var points = new Point3DCollection();
            AppendBlockOutline(block, points, startPosition);
            _blockBoundsVisual.Points = points;
            _blockBoundsTranslation.OffsetX = _blockBoundsTranslation.OffsetY = _blockBoundsTranslation.OffsetZ = 0;
        }

        #endregion

        #region Wall stretch and drag

        // MainViewModel has no wall stretch or wall drag tool, so these never claim a click or a
        // move, and the click goes on to the ruler, align and block tools.
        private bool ProcessCoTWallStretchMouseDown(MainViewModel vm) => false;

        private bool ProcessCoTWallStretchMouseMove(MainViewModel vm, Point position) => false;

        private bool ProcessWallDrag(MainViewModel vm, BlockModel hitBlock, GeometryModel3D hitModel) => false;

        private void _ClearWallHoverHighlight()
        {
            // Each highlighted model gets back the material saved for it, and the list is then
            // emptied, so a second call changes nothing.
            foreach (var (model, material) in _wallBorderHighlightedModels)
            {
                model.Material = material;
            }

            _wallBorderHighlightedModels.Clear();
        }

        // With no wall being dragged, the wall dimension lines are empty.
        private void _UpdateWallDragDimensions()
        {
            _dimMainLineModel.Geometry = null;
            _dimMainArrowsModel.Geometry = null;
        }

        /// <summary>
        /// While depth numbers are shown, the status line tells how many block axes and levels
        /// the project has.
        /// </summary>
        private void _UpdateDynamicVisualizationStatus()
        {
            // When depth numbers are off or the project has no depth content, the status line is
            // left as it is.
            if (DataContext is not MainViewModel vm || !vm.Is3DDepthNumberVisible || !vm.ProjectHas3DDepthContent)
            {
                return;
            }

            vm.StatusMessage = $"Оси X: {vm.BlocksByAxisX.Count}, оси Y: {vm.BlocksByAxisY.Count}, уровни: {vm.BlocksByLevelZ.Count}";
        }

        #endregion

        #region Offcut overlay

        /// <summary>The twelve edges of the block's box, in world space, as line pairs.</summary>
        private void AppendBlockOutline(BlockModel block, Point3DCollection points) => AppendBlockOutline(block, points, block.Position);

        private void AppendBlockOutline(BlockModel block, Point3DCollection points, Point3D position)
        {
            if (block == null || points == null)
            {
                return;
            }

            // The corners come from the block's local bounds, turned by RotationZ and moved to
            // position; a position other than block.Position draws the box where the block would
            // stand there.
            Rect3D b = GetBlockLocalBounds(block);
            var transform = new Transform3DGroup();
            transform.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), block.RotationZ)));
            transform.Children.Add(new TranslateTransform3D(position.X, position.Y, position.Z));

            // Bit 0 of the index picks the X side, bit 1 the Y side and bit 2 the Z side; corner
            // 5, binary 101, is the high X, low Y, top corner.
            var c = new Point3D[8];
            for (int i = 0; i < 8; i++)
            {
                c[i] = transform.Transform(new Point3D(
                    (i & 1) == 0 ? b.X : b.X + b.SizeX,
                    (i & 2) == 0 ? b.Y : b.Y + b.SizeY,
                    (i & 4) == 0 ? b.Z : b.Z + b.SizeZ));
            }

            // Twelve edges as 24 indices in pairs: the bottom ring 0-1-3-2, the top ring 4-5-7-6
            // and the four uprights. LinesVisual3D draws each consecutive pair as one segment.
            int[] edges = { 0, 1, 1, 3, 3, 2, 2, 0, 4, 5, 5, 7, 7, 6, 6, 4, 0, 4, 1, 5, 2, 6, 3, 7 };
            foreach (int index in edges)
            {
                points.Add(c[index]);
            }
        }

        /// <summary>
        /// The centre of the local bounds is turned with the block and added to its position.
        /// Example: bounds at (0, 0, 0) of size 400 × 200 × 200, turned 90 degrees, have local
        /// centre (200, 100, 100), which turns to (−100, 200, 100).
        /// </summary>
        private Point3D GetBlockWorldCenter(BlockModel block)
        {
            Rect3D b = GetBlockLocalBounds(block);
            var local = new Point3D(b.X + b.SizeX / 2, b.Y + b.SizeY / 2, b.Z + b.SizeZ / 2);
            var rotation = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), block.RotationZ));
            return block.Position + (Vector3D)rotation.Transform(local);
        }

        /// <summary>From the centre of one block to the centre of the other.</summary>
        private (Point3D Start, Point3D End, Vector3D Normal, double Distance) GetOffcutLinkGeometry(BlockModel from, BlockModel to, ProjectDocument project)
        {
            Point3D start = GetBlockWorldCenter(from);
            Point3D end = GetBlockWorldCenter(to);
            // Two blocks with the same centre give a zero distance and a zero direction, since the
            // division is skipped.
            Vector3D direction = end - start;
            double distance = direction.Length;
            if (distance > 1e-9)
            {
                direction /= distance;
            }

            return (start, end, direction, distance);
        }

        /// <summary>The mark of the wall the block was laid in, or an empty text.</summary>
        private static string GetWallMark(BlockModel block, ProjectDocument project)
        {
            if (block == null || project == null)
            {
                return string.Empty;
            }

            // Project lines are searched first, then the lines of every contour; the first line
            // with the block's ParentLineId is used.
            LineModel line = project.Lines?.FirstOrDefault(l => l.Id == block.ParentLineId)
                ?? project.Contours?.SelectMany(c => c.Lines ?? Enumerable.Empty<LineModel>()).FirstOrDefault(l => l.Id == block.ParentLineId);
            return line?.Mark ?? string.Empty;
        }

        /// <summary>Whether the block's course is shown in the layer panel; a course with no layer is shown.</summary>
        private bool IsBlockDisplayed(BlockModel block)
        {
            // Course visibility comes first. With no matching course the plane's visibility
            // decides, and with no plane group the block counts as shown.
            var group = PlaneLayerGroups.FirstOrDefault(g => g.PlaneId == block.PlaneId);
            var course = group?.Courses.FirstOrDefault(c => c.CourseIndex == block.CourseIndex);
            return course?.IsVisible ?? group?.IsPlaneVisible ?? true;
        }

        /// <summary>The length the block was cut from: its factory length when known.</summary>
        private static double GetNominalBlockLength(BlockModel block)
            => block.FactoryLength > 0 ? block.FactoryLength : block.Length;

        /// <summary>
        /// Draws the offcut captions over the view: the distance at the middle of each link and
        /// the list of captions in the top left corner.
        /// </summary>
        private void RenderOffcutOverlay()
        {
            // The canvas is emptied first, so each call draws every caption again from the current
            // overlay lists.
            _toolbarCanvas.Children.Clear();
            foreach (var link in _offcutOverlayBounds)
            {
                // A link whose middle cannot be projected, for example behind a perspective camera
                // or in an unsized viewport, gets no caption.
                Point3D middle = link.Start + (link.End - link.Start) * 0.5;
                if (!TryProjectToScreen(middle, out Point screen))
                {
                    continue;
                }

                var label = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(210, 255, 255, 255)),
                    Padding = new Thickness(3, 1, 3, 1),
                    Child = new TextBlock { Text = $"{Math.Round(link.Distance)} мм", FontSize = 11 }
                };
                // The caption's top left corner sits on the projected middle. Math.Round gives
                // whole millimetres, so 1234.6 shows as 1235 мм.
                Canvas.SetLeft(label, screen.X);
                Canvas.SetTop(label, screen.Y);
                _toolbarCanvas.AddChild(label);
            }

            var list = new StackPanel { Margin = new Thickness(8) };
            foreach (var item in _offcutOverlayVectors)
            {
                var entry = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(225, 255, 255, 255)),
                    BorderBrush = new SolidColorBrush(item.AccentColor),
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    Padding = new Thickness(6, 2, 6, 2),
                    Margin = new Thickness(0, 0, 0, 4)
                };
                var text = new StackPanel();
                text.Children.Add(new TextBlock { Text = item.Header, FontWeight = FontWeights.SemiBold });
                text.Children.Add(new TextBlock { Text = item.Details, FontSize = 11, TextWrapping = TextWrapping.Wrap, MaxWidth = 320 });
                entry.Child = text;
                list.Children.Add(entry);
            }

            // The list is added after the link captions, so it is drawn above them where they
            // overlap.
            _toolbarCanvas.AddChild(list);
        }

        /// <summary>The screen point of a world point, from the camera of the viewport.</summary>
        private bool TryProjectToScreen(Point3D point, out Point screen)
        {
            screen = default;
            var viewport = MainViewport.Viewport;
            // An unsized viewport, or a camera that is not a projection camera, cannot give a
            // screen point.
            if (viewport?.Camera is not ProjectionCamera camera || viewport.ActualWidth <= 0 || viewport.ActualHeight <= 0)
            {
                return false;
            }

            Vector3D look = camera.LookDirection;
            // right = look × up and then up' = right × look give an orthonormal camera frame even
            // when UpDirection is not quite perpendicular to the look direction. A look parallel
            // to up makes right zero and is rejected.
            Vector3D right = Vector3D.CrossProduct(look, camera.UpDirection);
            if (look.LengthSquared < 1e-12 || right.LengthSquared < 1e-12)
            {
                return false;
            }

            look.Normalize();
            right.Normalize();
            Vector3D up = Vector3D.CrossProduct(right, look);
            Vector3D v = point - camera.Position;
            double aspect = viewport.ActualWidth / viewport.ActualHeight;
            double nx, ny;
            if (camera is PerspectiveCamera perspective)
            {
                // A point on or behind the camera plane has no place on screen.
                double depth = Vector3D.DotProduct(v, look);
                if (depth <= 1e-6)
                {
                    return false;
                }

                // WPF's FieldOfView is the horizontal angle in degrees, so FieldOfView·π/360 is
                // half of it in radians and halfWidth is the half width of the view at this depth.
                // The vertical half size is halfWidth / aspect, hence the multiplication by
                // aspect.
                double halfWidth = depth * Math.Tan(perspective.FieldOfView * Math.PI / 360.0);
                nx = Vector3D.DotProduct(v, right) / halfWidth;
                ny = Vector3D.DotProduct(v, up) * aspect / halfWidth;
            }
            else if (camera is OrthographicCamera orthographic)
            {
                // An orthographic camera's Width is the full horizontal extent, the same at every
                // depth.
                double halfWidth = orthographic.Width / 2;
                nx = Vector3D.DotProduct(v, right) / halfWidth;
                ny = Vector3D.DotProduct(v, up) * aspect / halfWidth;
            }
            else
            {
                return false;
            }

            // nx and ny run from −1 to 1 across the view, with ny pointing up. Example: in an 800
            // × 400 viewport, nx = 0.5 and ny = 0.5 give (600, 100).
            screen = new Point((nx + 1) / 2 * viewport.ActualWidth, (1 - ny) / 2 * viewport.ActualHeight);
            return true;
        }

        #endregion

        #region Mesh helpers

        private static void AddTriangle(MeshGeometry3D mesh, Point3D p0, Point3D p1, Point3D p2)
            => AppendJackPrismTriangle(mesh, p0, p1, p2);

        /// <summary>A quad as the triangles p0-p1-p2 and p0-p2-p3.</summary>
        private static void AddQuad(MeshGeometry3D mesh, Point3D p0, Point3D p1, Point3D p2, Point3D p3)
            => OpeningMeshGenerator.AddQuad(mesh, p0, p1, p2, p3);

        /// <summary>
        /// A roof rib: a bar of the given width and height lying on the roof surface from one
        /// point to the other.
        /// </summary>
        private static void AddRib(MeshGeometry3D mesh, Point3D from, Point3D to, double width, double height)
        {
            Vector3D along = to - from;
            // A rib shorter than 1e-6 is skipped, so no degenerate box is added.
            if (along.Length < 1e-6)
            {
                return;
            }

            along.Normalize();
            // The side direction is horizontal and across the rib; a vertical rib has no such
            // cross product, so X is used instead.
            Vector3D side = Vector3D.CrossProduct(along, new Vector3D(0, 0, 1));
            if (side.Length < 1e-6)
            {
                side = new Vector3D(1, 0, 0);
            }

            side.Normalize();
            // Half the width on each side gives a bar of the full width centred on the line. The
            // top is lifted straight up along Z by height, not along the roof normal.
            side *= width * 0.5;
            var up = new Vector3D(0, 0, height);

            // b is the index of the first of the eight new corners, bottom four then top four in
            // the same order. Each index from QuadIndicesFwd is offset by b, so the triangles use
            // these corners and not earlier ones.
            int b = mesh.Positions.Count;
            mesh.Positions.Add(from - side);
            mesh.Positions.Add(from + side);
            mesh.Positions.Add(to + side);
            mesh.Positions.Add(to - side);
            mesh.Positions.Add(from - side + up);
            mesh.Positions.Add(from + side + up);
            mesh.Positions.Add(to + side + up);
            mesh.Positions.Add(to - side + up);
            foreach (int index in QuadIndicesFwd)
            {
                mesh.TriangleIndices.Add(b + index);
            }
        }

        private static MeshGeometry3D BuildBoxMesh(Rect3D box)
        {
            var mesh = new MeshGeometry3D();
            AppendTowerRectangularSlabBoard(mesh, box.X, box.X + box.SizeX, box.Y, box.Y + box.SizeY, box.Z, box.Z + box.SizeZ);
            return mesh;
        }

        /// <summary>The outer polygon of a closed chain of walls found by the enclosure search.</summary>
        private static List<Point> BuildEnclosurePolygon(
            List<(int Id, int Twin, LineModel Line, int From, int To, bool Forward, Vector OutRay, Vector InRay, double Area)> cycleEdges,
            List<Point> points,
            ProjectContourAnalysisResult contourAnalysis)
        {
            // Each edge is repacked with InRay and Area nested as one pair, the shape
            // BuildPolygonForClosedLoop takes; no value changes.
            var steps = cycleEdges
                .Select(edge => (edge.Id, edge.Twin, edge.Line, edge.From, edge.To, edge.Forward, edge.OutRay, (edge.InRay, edge.Area)))
                .ToList();
            return BuildPolygonForClosedLoop(steps, points, contourAnalysis);
        }

        /// <summary>The turn from angle a to angle b, counter-clockwise, in [0, 2π).</summary>
        private static double PositiveAngleDiff(double a, double b) => Dmod(b - a);

        #endregion

        #region Contour areas

        /// <summary>
        /// A contour of the project drawn on the target planes: the ids of its lines on those
        /// planes, and when it closes a room without arc walls, the room polygon as a mask.
        /// </summary>
        private sealed class ContourArea
        {
            public HashSet<Guid> LineIds { get; init; } = new();
            public List<Point> MaskPolygon { get; init; } = new();
            public bool IsClosedRoom { get; init; }
            public ClosedContourAreaInfo SourceContour { get; init; }
        }

        private static List<ContourArea> BuildContourAreas(ProjectDocument document, List<LineModel> planeLines, ProjectContourAnalysisResult contourAnalysis)
        {
            var areas = new List<ContourArea>();
            // No contours, or no lines on the target planes, give an empty list.
            if (document?.Contours == null || planeLines.Count == 0)
            {
                return areas;
            }

            // A set of the plane line ids makes each contour's filter a hash lookup.
            var planeLineIds = planeLines.Select(l => l.Id).ToHashSet();
            foreach (ContourModel contour in document.Contours)
            {
                var lineIds = (contour?.Lines ?? Enumerable.Empty<LineModel>())
                    .Where(l => l != null && planeLineIds.Contains(l.Id))
                    .Select(l => l.Id)
                    .ToHashSet();
                // A contour with no line on the target planes is left out.
                if (lineIds.Count == 0)
                {
                    continue;
                }

                // A contour is a closed room when the analysis lists it as closed. Its polygon
                // becomes the mask only when none of its lines is an arc, so a closed room with
                // arc walls has IsClosedRoom true and an empty mask.
                ClosedContourAreaInfo closed = contourAnalysis?.ClosedContours.FirstOrDefault(c => c.ContourId == contour.Id);
                bool hasArc = contour.Lines.Any(l => l != null && l.TryGetArcMetrics(out _));
                areas.Add(new ContourArea
                {
                    LineIds = lineIds,
                    MaskPolygon = closed != null && !hasArc ? closed.PolygonPoints.ToList() : new List<Point>(),
                    IsClosedRoom = closed != null,
                    SourceContour = closed
                });
            }

            return areas;
        }

        #endregion
    }
}
