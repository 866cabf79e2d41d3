using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DaltaZo.Constants;
using DaltaZo.Models;
using DaltaZo.Services.Persistence;
using DaltaZo.Views;
using DaltaZo.Views.Inspector;

namespace DaltaZo.ViewModels;

/// <summary>
/// The shared state of the main view model that the other parts name: the selection and file
/// fields, the views under the names each part uses, and the members the views call.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    // ---- Fields the parts share -------------------------------------------------------------

    private object selectedItem;
    private object _selectedItem { get => selectedItem; set => selectedItem = value; }
    private bool editingSyncFromSelectedItem;
    private PlaneModel activePlane;
    private PlaneModel _subscribedActivePlane;
    private string currentProjectFile;
    private string _currentFilePath { get => currentProjectFile; set { currentProjectFile = value; OnPropertyChanged(nameof(WindowTitle)); } }
    private int selectedDrawingMode;
    private LineModel selectedWallForLayout;
    private bool isReverseLayoutSelected;
    private OpeningType _selectedOpeningType;

    private INotifyPropertyChanged _activeWallLengthBinding;
    private LineModel _activeLineBinding;
    private ContourModel _activeContourBinding;
    private OpeningModel _activeOpeningBinding;
    private DateTime _wallRebuildTimer;

    private OpeningInsertTemplate _insertOpening;
    private LineInsertTemplate _insertLineTemplate;
    private readonly List<BlockModel> _insertedBlockDims = new();
    private bool _isSyncingInsertCorner;

    // Corner insert: factory length, cut range, cut length and the comment of the block to insert.
    private double _insertCornerFactoryLength;
    private double _insertCornerMinCutLength;
    private double _insertCornerMaxCutLength;
    private double _insertCornerCutLength;
    private string _insertBlockComment = string.Empty;

    private IProjectFileService _persistence => _projectFileService;

    /// <summary>
    /// How many panels the insert panel shows; a change lays the panel out again.
    /// </summary>
    [ObservableProperty] private int insertPanelCount;

    // ---- The views, under the names the parts use --------------------------------------------

    private Plan2DView Plan2DView => plan2DView;
    private Plan2DView _view2D => plan2DView;
    private DrawingStudioView _drawingStudioView => drawingStudioView;
    private View3DView _view3D => view3DView;
    private WarehouseView _warehouseView => warehouseView;

    private NodeInspectorView NodeInspectorView => nodeInspectorView;
    private LineInspectorView LineInspectorView => lineInspectorView;
    private PlaneInspectorView PlaneInspectorView => planeInspectorView;
    private ContourInspectorView ContourInspectorView => contourInspectorView;
    private OpeningInspectorView OpeningInspectorView => openingInspectorView;
    private DimensionInspectorView DimensionInspectorView => dimensionInspectorView;
    private BlockInspectorView BlockInspectorView => blockInspectorView;

    public IRelayCommand SetView2DCommand => SetPlan2DViewCommand;

    // ---- Names the window and the views read -------------------------------------------------

    /// <summary>
    /// The project's name with a "*" while it has unsaved changes.
    /// </summary>
    public string ProjectName => (CurrentProject?.ProjectName ?? ProjectConstants.DefaultProjectName) + (IsModified ? " *" : string.Empty);

    /// <summary>
    /// The plan, the 3D view and the drawing studio pan and zoom by themselves, so the window does
    /// not scroll them; the warehouse scrolls.
    /// </summary>
    public bool IsLayoutScrollSuppressed => CurrentView == plan2DView || CurrentView == view3DView || CurrentView == drawingStudioView;

    public ProjectDocument Project => CurrentProject;
    /// <summary>The file the project was opened from or saved to; null for a new project.</summary>
    public string CurrentFilePath => currentProjectFile;
    public ObservableCollection<PlaneModel> Planes => CurrentProject?.Planes;

    /// <summary>
    /// Raised (as a counter) after the planes or their contours changed, so the plane bar reads
    /// the project again.
    /// </summary>
    public int ProjectViewState { get; private set; }

    public LineModel SelectedLine => SelectedItem as LineModel;
    public NodeModel SelectedNode => SelectedItem as NodeModel;
    public OpeningModel SelectedOpening => SelectedItem as OpeningModel;
    public LineModel SelectedAxisLine => SelectedItem is LineModel line && line.IsAuxiliary ? line : null;
    public ContourModel SelectedRebroCm => SelectedItem as ContourModel;

    public ObservableCollection<WallElevationGroupItem> WallElevationGroups => wallElevationGroups;

    /// <summary>
    /// Choosing an elevation chooses its first wall (the export commands read it) and loads the
    /// whole elevation into the wall layout.
    /// </summary>
    public WallElevationGroupItem SelectedWallElevationGroup
    {
        get => _selectedWallElevationGroup;
        set
        {
            if (SetProperty(ref _selectedWallElevationGroup, value) && value != null && CurrentProject != null)
            {
                SelectedWallForLayout = value.PrimaryLine;
                CurrentWallLayout.LoadWallSegments(value.Segments, CurrentProject.Blocks, CurrentProject);
            }
        }
    }

    // ---- 3D depth numbers --------------------------------------------------------------------

    [ObservableProperty] private bool is3DDepthNumberVisible;

    /// <summary>The deepest step of the 3D gizmo: one course of the block system.</summary>
    public double RalmebexMaxStepDepth => ProjectConstants.RalmebexCourseHeight;
    public double FloorMaxStepDepth => ProjectConstants.CourseHeight;

    public ILookup<double, BlockModel> BlocksByAxisX => (CurrentProject?.Blocks ?? new()).ToLookup(b => Math.Round(b.Position.X));
    public ILookup<double, BlockModel> BlocksByAxisY => (CurrentProject?.Blocks ?? new()).ToLookup(b => Math.Round(b.Position.Y));
    public ILookup<double, BlockModel> BlocksByLevelZ => (CurrentProject?.Blocks ?? new()).ToLookup(b => Math.Round(b.Position.Z));
    public bool ProjectHas3DDepthContent => CurrentProject != null && CurrentProject.Blocks.Count > 0;
    /// <summary>Depth numbers scale only when the blocks stand on more than one level.</summary>
    public bool Rebuild3DDepthScaleEligibilityProperty => BlocksByLevelZ.Count > 1;

    // ---- Tools -------------------------------------------------------------------------------

    /// <summary>
    /// Every tool flag off (the arc tool and the block insert too), before a tool command sets its
    /// own flag. The plan canvas drops the previous tool's drawing state when it hears
    /// IsNewNodeToolActive, so that change is told on every tool switch.
    /// </summary>
    private void ResetOtherTools()
    {
        IsSelectToolActive = false;
        IsNewNodeToolActive = false;
        IsNewLineToolActive = false;
        IsNewRectToolActive = false;
        IsContourBuildModeActive = false;
        IsNewWindowToolActive = false;
        IsNewDoorToolActive = false;
        IsNewGateToolActive = false;
        IsNewEmptyOpeningToolActive = false;
        IsConstraintVerticalActive = false;
        IsConstraintHorizontalActive = false;
        IsConstraintPerpendActive = false;
        IsConstraintParallelActive = false;
        IsConstraintEqualActive = false;
        IsConstraintOnLineActive = false;
        IsRemoveConstraintActive = false;
        IsDimensionToolActive = false;
        IsMove3DActive = false;
        IsRotate3DActive = false;
        IsRuler3DActive = false;
        IsAlignBlockActive = false;
        IsDockBlockActive = false;
        DeactivateArcTool();
        ClearNewBlockFlags();
        OnPropertyChanged(nameof(IsNewNodeToolActive));
    }

    private void ClearNewBlockFlags()
    {
        IsNewBlockWallActive = false;
        IsNewBlockCornerActive = false;
        IsNewBlockWallPanelOpen = false;
        IsNewBlockCornerPanelOpen = false;
    }

    private void HideInspector() => IsInspectorVisible = false;

    // ---- Views and canvas ----------------------------------------------------------------------

    /// <summary>The first drawing canvas inside the element, or null.</summary>
    private static CadCanvas FindCadCanvas(DependencyObject element) => FindVisualChild<CadCanvas>(element);

    /// <summary>
    /// A wall's arc changed: every plan canvas draws it again.
    /// </summary>
    private void RedrawArcWallOnPlan(LineModel line)
    {
        if (line != null)
        {
            InvalidateCadCanvases(plan2DView);
        }
    }

    /// <summary>
    /// Distance from a point to the segment a–b; a zero-length segment gives the distance to a.
    /// </summary>
    internal static double DistanceToSegment(Point p, Point a, Point b)
    {
        var ab = b - a;
        double lengthSquared = ab.LengthSquared;
        if (lengthSquared < 1e-12)
        {
            return (p - a).Length;
        }
        double t = Math.Clamp(((p - a) * ab) / lengthSquared, 0.0, 1.0);
        return (p - (a + t * ab)).Length;
    }

    private static double DistancePointToSegment(Point point, LineModel wall) => DistanceToWall(point, wall);

    private static System.Windows.Media.Media3D.Rect3D GetBlockBoundingBox(BlockModel block) => GetBlockBounds(block);

    private static bool IsOverlapping(BlockModel a, BlockModel b) =>
        a != b && GetBlockBounds(a).IntersectsWith(GetBlockBounds(b));

    private void ShowDrawingStudioHint()
    {
        MessageBox.Show(
            "На плане ещё нет стен. Нарисуйте стены на 2D-плане и соберите контур, тогда здесь появятся развёртки и чертежи.",
            "Студия чертежей", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // ---- Walls ---------------------------------------------------------------------------------

    /// <summary>The walls the layout generator lays blocks on: visible, not construction lines, not railings.</summary>
    private List<LineModel> GetAllMasonryWalls() =>
        GetAllLines().Where(line => line.IsVisible && !line.IsAuxiliary && line.IsMasonryWall && line.StartNode != null && line.EndNode != null).ToList();

    /// <summary>
    /// Refills the wall list from the project; the chosen wall is kept while it still exists.
    /// </summary>
    private void UpdateProjectWallsList()
    {
        var selected = SelectedWallForLayout;
        ProjectWalls.Clear();
        foreach (var wall in GetAllMasonryWalls())
        {
            ProjectWalls.Add(wall);
        }
        if (selected != null && !ProjectWalls.Contains(selected))
        {
            SelectedWallForLayout = null;
        }
    }

    /// <summary>
    /// The wall layout resolves a wall to its elevation group, and reads the project, through this
    /// view model; the wall list is filled on first use.
    /// </summary>
    public void EnsureWallGroupingInitialized()
    {
        if (currentWallLayout.SegmentGroupResolver == null)
        {
            currentWallLayout.SegmentGroupResolver = ResolveWallSegmentsForLine;
            currentWallLayout.ProjectProvider = () => CurrentProject;
        }
        if (ProjectWalls.Count == 0)
        {
            UpdateProjectWallsList();
        }
    }

    /// <summary>
    /// Groups the walls into elevations: walls that continue one another end to end on the same
    /// plane (IsLineConnectedCollinear) form one group. The list is refilled in place, and the
    /// chosen group is kept by its first wall.
    /// </summary>
    public void RebuildWallElevationGroups()
    {
        UpdateProjectWallsList();
        var selectedPrimary = SelectedWallElevationGroup?.PrimaryLine;
        var walls = ProjectWalls.ToList();
        var groupOf = new int[walls.Count];
        for (int i = 0; i < walls.Count; i++) groupOf[i] = i;
        int Find(int i) { while (groupOf[i] != i) i = groupOf[i] = groupOf[groupOf[i]]; return i; }
        for (int i = 0; i < walls.Count; i++)
        {
            for (int j = i + 1; j < walls.Count; j++)
            {
                if (IsLineConnectedCollinear(walls[i], walls[j]))
                {
                    groupOf[Find(j)] = Find(i);
                }
            }
        }

        wallElevationGroups.Clear();
        WallElevationGroupItem reselected = null;
        foreach (var group in walls.Select((wall, index) => (wall, index)).GroupBy(x => Find(x.index)))
        {
            var segments = group.Select(x => x.wall).ToList();
            // In chain order from one end: the arc layout joins each next segment to the end of
            // the chain so far.
            var chain = new List<LineModel> { segments.FirstOrDefault(s => segments.Count(o => o != s && IsLineConnectedCollinear(s, o)) <= 1) ?? segments[0] };
            while (chain.Count < segments.Count)
            {
                chain.Add(segments.FirstOrDefault(s => !chain.Contains(s) && IsLineConnectedCollinear(chain[^1], s)) ?? segments.First(s => !chain.Contains(s)));
            }
            segments = chain;
            var primary = segments[0];
            var item = new WallElevationGroupItem
            {
                Plane = primary.Plane,
                PrimaryLine = primary,
                Segments = segments,
                DisplayMark = string.Join("+", segments.Select(s => s.Mark).Where(m => !string.IsNullOrWhiteSpace(m)).Distinct()) is { Length: > 0 } mark ? mark : "Стена"
            };
            wallElevationGroups.Add(item);
            if (selectedPrimary != null && segments.Contains(selectedPrimary))
            {
                reselected = item;
            }
        }
        SelectedWallElevationGroup = reselected;
    }

    /// <summary>
    /// The walls of the elevation the line belongs to, or the line alone.
    /// </summary>
    public IReadOnlyList<LineModel> ResolveWallSegmentsForLine(LineModel line)
    {
        if (line == null)
        {
            return Array.Empty<LineModel>();
        }
        if (wallElevationGroups.Count == 0)
        {
            RebuildWallElevationGroups();
        }
        var group = wallElevationGroups.FirstOrDefault(g => g.Segments.Contains(line));
        return group != null ? group.Segments : new List<LineModel> { line };
    }

    private List<WallElevationGroupItem> GetWallElevationGroupsForExport()
    {
        RebuildWallElevationGroups();
        return wallElevationGroups.ToList();
    }

    // ---- Selection and inspectors -----------------------------------------------------------

    private void OnSelectedLinePropertyChanged(object sender, PropertyChangedEventArgs e) => RecalculateAfterLineChange(sender, e);
    private void OnSelectedOpeningPropertyChanged(object sender, PropertyChangedEventArgs e) => RecalculateAfterOpeningChange(sender, e);

    private void OnSelectedContourPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (_ignoreSelectionPropertyChanges || sender is not ContourModel || CurrentProject == null)
        {
            return;
        }
        MarkAsModified();
        ProjectViewState++;
        OnPropertyChanged(nameof(ProjectViewState));
    }

    private void SyncOpeningSelection(OpeningModel opening) => SyncLastOpeningSettings(opening);

    /// <summary>
    /// Several elements picked at once: lines, openings and blocks each get a group editor in the
    /// group inspector. One element is simply selected; none clears the selection.
    /// </summary>
    public void UpdateMultiSelectionInspector(IEnumerable<object> items, Action onDeleteOrRefresh)
    {
        var list = items?.ToList() ?? new List<object>();
        if (list.Count <= 1)
        {
            SelectedItem = list.FirstOrDefault();
            return;
        }

        var lines = list.OfType<LineModel>().ToList();
        var openings = list.OfType<OpeningModel>().ToList();
        var blocks = list.OfType<BlockModel>().ToList();
        var multi = new MultiSelectionInspectorViewModel(
            this,
            new LineGroupSelectionViewModel(this, lines, onDeleteOrRefresh),
            new OpeningGroupSelectionViewModel(this, openings, onDeleteOrRefresh),
            new BlockGroupSelectionViewModel(this, blocks, onDeleteOrRefresh),
            onDeleteOrRefresh);
        groupInspectorView.DataContext = multi;
        CurrentInspectorView = groupInspectorView;
        IsInspectorVisible = true;
    }

    private void MoveContourUp(ContourModel contour) => MoveContour(contour, -1);
    private void MoveContourDown(ContourModel contour) => MoveContour(contour, +1);

    private void MoveContour(ContourModel contour, int step)
    {
        var contours = CurrentProject?.Contours;
        int index = contours?.IndexOf(contour) ?? -1;
        if (index < 0 || index + step < 0 || index + step >= contours.Count)
        {
            return;
        }
        SaveStateForUndo();
        contours.Move(index, index + step);
        MarkAsModified();
        ProjectViewState++;
        OnPropertyChanged(nameof(ProjectViewState));
    }

    private void ClearContour(ContourModel contour)
    {
        if (contour == null || CurrentProject == null)
        {
            return;
        }
        SaveStateForUndo();
        contour.Lines.Clear();
        contour.ValidateClosure();
        MarkAsModified();
        RefreshLayoutsAndSpecifications();
    }

    /// <summary>
    /// A locked block is kept through rebuilds as a custom block; unlocking gives it back to the
    /// generator.
    /// </summary>
    private void OnBlockLockStatusChanged(BlockModel block)
    {
        if (block == null || CurrentProject == null)
        {
            return;
        }
        if (block.IsLocked)
        {
            if (!CurrentProject.CustomBlocks.Contains(block)) CurrentProject.CustomBlocks.Add(block);
        }
        else
        {
            CurrentProject.CustomBlocks.Remove(block);
        }
        MarkAsModified();
    }

    private void DeleteBlock(BlockModel block) => DeleteCommand(block);

    // ---- Block insert panel --------------------------------------------------------------------

    /// <summary>
    /// The widths and format tiles follow the chosen category; while RefreshInsertCatalogOptions
    /// assigns the category (_isRefreshingInsertCatalog), it refreshes them itself.
    /// </summary>
    private void UpdateInsertPreview()
    {
        if (_isRefreshingInsertCatalog)
        {
            return;
        }
        UpdateAvailableWidthsForSelectedMark();
    }

    private void RefreshInsertPanelLayout() => UpdateInsertPreview();

    private string ApplyCornerSideToCategory(string category, bool isLeftCorner) =>
        ResolveCornerCategoryMark(category, isLeftCorner);

    /// <summary>
    /// With force set, a line outside every contour refreshes the scene as well, since its wall
    /// parameters changed.
    /// </summary>
    public void SyncLineWithContours(LineModel updatedLine, bool force)
    {
        SyncLineWithContours(updatedLine);
        if (force && updatedLine != null && !updatedLine.IsBalconyRailing
            && !(CurrentProject?.Contours?.Any(c => c.Lines != null && c.Lines.Any(l => l.Id == updatedLine.Id)) ?? false))
        {
            Refresh3DScene();
        }
    }
}
