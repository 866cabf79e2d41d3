/*
 * Draws a 2D plan of the chosen masonry courses on a canvas whose Y axis points up, and lets the
 * user pick visible courses, highlight schedule rows, zoom, pan and export to PDF. When the view
 * becomes visible or the view model's CurrentProject changes, InitializeLayers takes the project's
 * blocks (or builds them), rebuilds the plane/course layer tree while keeping earlier visibility
 * choices, and then calls DrawChart. DrawChart clears the canvas, draws dashed wall and railing
 * lines with their marks, then draws each visible course's blocks with inline labels or external
 * numbered callouts. Numbering, block geometry and plane assignment come from DrawingPdfService,
 * so the screen matches the PDF export. Checkbox handlers keep plane and course flags consistent
 * under the _isSynchronizingLayers guard and then redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using DaltaZo.Constants;
using DaltaZo.Helpers;
using DaltaZo.Models;
using DaltaZo.Services.Export;
using DaltaZo.Services.MasonryGeneration;
using DaltaZo.ViewModels;

namespace DaltaZo.Views;

/// <summary>
/// Чертёж кладки: 2D-план выбранных рядов с той же нумерацией блоков, что и экспорт
/// <see cref="DrawingPdfService"/>. Ось Y направлена вверх; стены и ограждения рисуются
/// пунктиром с марками, поверх — блоки рядов с номерами или выносками.
/// </summary>
public partial class Layout2DView : UserControl
{
    /// <summary>
    /// Static brushes are frozen once, so the same read-only instances can be shared by the
    /// elements built on every redraw.
    /// </summary>
    private static readonly Brush CalloutHaloBrush = CreateFrozenBrush(225, 255, 255, 255);
    private static readonly Brush CalloutBorderBrush = CreateFrozenBrush(255, 144, 164, 174);
    private static readonly Brush DefaultBlockFill = CreateFrozenBrush(235, 244, 247, 249);
    private static readonly Brush ReinforcedBlockFill = CreateFrozenBrush(235, 255, 253, 224);
    private static readonly Brush OpeningBlockFill = CreateFrozenBrush(235, 255, 228, 225);

    /// <summary>
    /// The project being drawn, re-read from the view model whenever the view becomes visible or
    /// the project changes; while it is null nothing is built.
    /// </summary>
    private ProjectDocument _currentProject;
    /// <summary>
    /// Blocks used only to count courses per plane: either a copy of the project's blocks or a
    /// freshly built set.
    /// </summary>
    private List<BlockModel> _manufacturedBlocks = [];
    /// <summary>
    /// Maps a callout number to its drawn polygon and default outline, so a schedule row selection
    /// can highlight blocks and later restore them.
    /// </summary>
    private readonly Dictionary<int, BlockCanvasVisual> _blockVisuals = [];
    /// <summary>
    /// Set only while a right- or middle-button pan is in progress; null otherwise.
    /// </summary>
    private Point? _panStartPoint;
    private Point _panStartOffset;
    /// <summary>
    /// Remembers the parameters column width while that column is collapsed, so reopening can
    /// restore it.
    /// </summary>
    private GridLength _lastRightColumnWidth = new(480);
    /// <summary>
    /// Flat list of every course layer across all planes. It holds the same instances as the
    /// groups' Courses, so a flag set through one is seen through the other.
    /// </summary>
    public ObservableCollection<LayoutCourseLayer> CourseLayers { get; } = [];

    /// <summary>Сгруппированное по планам представление фильтра рядов (для иерархического дерева слоёв).</summary>
    public ObservableCollection<LayoutPlaneLayerGroup> PlaneLayerGroups { get; } = [];

    public Layout2DView()
    {
        // The layer tree is bound to the grouped collection, and layers are rebuilt on visibility
        // and data context changes rather than here.
        InitializeComponent();
        Parameters2DList.ItemsSource = PlaneLayerGroups;
        IsVisibleChanged += OnLayerViewVisibilityChanged;
        DataContextChanged += OnLayerViewDataContextChanged;
    }

    private static SolidColorBrush CreateFrozenBrush(byte alpha, byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromArgb(alpha, red, green, blue));
        // Freezing makes the brush immutable, which is what lets the static fields share it.
        brush.Freeze();
        return brush;
    }

    private void LayerDataToggleButton_Click(object sender, RoutedEventArgs e)
    {
        // Column index 2 is the parameters panel, so the handler does nothing until the grid has
        // at least three columns and the named parts exist.
        if (RootChartGrid?.ColumnDefinitions == null || RootChartGrid.ColumnDefinitions.Count < 3 || Parameters2DEditorPanel == null || MainGridSplitter == null) return;

        var rightColumn = RootChartGrid.ColumnDefinitions[2];

        if (LayerDataToggleButton.IsChecked == true)
        {
            // Показываем слои: возвращаем ширину панели параметров
            rightColumn.MinWidth = 340;
            // A remembered width of 100 or less is treated as unusable; for example, a panel
            // hidden while 50 wide reopens at 480.
            rightColumn.Width = _lastRightColumnWidth.Value > 100 ? _lastRightColumnWidth : new GridLength(480);
            Parameters2DEditorPanel.Visibility = Visibility.Visible;
            MainGridSplitter.Visibility = Visibility.Visible;
        }
        else
        {
            // Скрываем слои: запоминаем текущую ширину и сворачиваем панель параметров (разворачивая график на весь экран)
            _lastRightColumnWidth = rightColumn.Width;
            // MinWidth is cleared first; with MinWidth still 340, the zero Width would be held at
            // 340 and the panel would not collapse.
            rightColumn.MinWidth = 0;
            rightColumn.Width = new GridLength(0);
            Parameters2DEditorPanel.Visibility = Visibility.Collapsed;
            MainGridSplitter.Visibility = Visibility.Collapsed;
        }
    }

    private void OnLayerViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching from the old view model stops its project changes from rebuilding this view.
        if (e.OldValue is MainViewModel oldVm)
        {
            oldVm.PropertyChanged -= HandleLayerViewModelPropertyChanged;
        }

        if (e.NewValue is MainViewModel newVm)
        {
            newVm.PropertyChanged += HandleLayerViewModelPropertyChanged;
            // A hidden view only subscribes; the visibility handler rebuilds layers once the view
            // is shown.
            if (IsVisible)
            {
                _currentProject = newVm.CurrentProject;
                InitializeLayers();
            }
        }
    }

    private void HandleLayerViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a change of CurrentProject triggers a rebuild, and only while visible; changes made
        // while hidden are picked up by the visibility handler.
        if (e.PropertyName == nameof(MainViewModel.CurrentProject) && IsVisible && DataContext is MainViewModel vm)
        {
            _currentProject = vm.CurrentProject;
            InitializeLayers();
        }
    }

    private void OnLayerViewVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // NewValue is true when the view becomes visible, which is when the project is re-read and
        // the layers rebuilt.
        if ((bool)e.NewValue && DataContext is MainViewModel vm)
        {
            _currentProject = vm.CurrentProject;
            InitializeLayers();
        }
    }

    /// <summary>
    /// Rebuilds the plane/course layer tree for the current project and then redraws. A course
    /// count per plane comes from its wall lines and blocks, earlier visibility choices are kept by
    /// (plane, course) key, and at least one course ends up visible.
    /// </summary>
    private void InitializeLayers()
    {
        if (_currentProject == null) return;

        // ResolveLinks runs before any block, line or plane of the project is read below.
        _currentProject.ResolveLinks();
        // Если в проекте уже есть построенные блоки, чертёж использует их,
        // иначе кладка строится заново.
        if (_currentProject.Blocks != null && _currentProject.Blocks.Count > 0)
        {
            // A copy is taken, so the list stays fixed even if the project collection changes
            // later.
            _manufacturedBlocks = _currentProject.Blocks.ToList();
        }
        else
        {
            var masonryOrchestrator = new MasonryOrchestrator();
            // Blocks are built only when the project has none. They go back into the project only
            // if its collection exists and is empty; if Blocks is null they stay local to this
            // view.
            _manufacturedBlocks = masonryOrchestrator.BuildBuilding(_currentProject);
            // Пустую коллекцию блоков проекта заполняем построенным результатом.
            if (_currentProject.Blocks != null && _currentProject.Blocks.Count == 0)
            {
                foreach (var block in _manufacturedBlocks)
                {
                    _currentProject.Blocks.Add(block);
                }
            }
        }

        // Snapshot of the current visibility flags, taken before the collections are cleared, so a
        // rebuild keeps the user's choices for courses that still exist.
        var visibilityByCourse = new Dictionary<(Guid PlaneId, int CourseIndex), bool>();
        foreach (var planeGroup in PlaneLayerGroups)
        {
            foreach (var layer in planeGroup.Courses)
            {
                visibilityByCourse[(layer.PlaneId, layer.CourseIndex)] = layer.IsVisible;
            }
        }

        // While the flag is set, the course checkbox handler returns early, so recreating layers
        // and setting their flags does not redraw once per checkbox.
        _isSynchronizingLayers = true;
        try
        {
            PlaneLayerGroups.Clear();
            CourseLayers.Clear();
            var project = _currentProject;
            var activePlane = project.GetActivePlane();
            // Lines and blocks with no plane are assigned to the first plane, or to the active
            // plane when the plane list is empty.
            var defaultPlaneId = project.Planes.FirstOrDefault()?.Id ?? activePlane.Id;
            var validPlaneIds = project.Planes.Select(plane => plane.Id).ToHashSet();
            // Lines are indexed by Id from both the project and the contours; a later entry with
            // the same Id replaces an earlier one.
            var lineById = new Dictionary<Guid, LineModel>();
            if (_currentProject.Lines != null)
            {
                foreach (var line in _currentProject.Lines)
                {
                    lineById[line.Id] = line;
                }
            }

            if (_currentProject.Contours != null)
            {
                // Линии контуров (вставки) не входят в Project.Lines, поэтому добавляем их отдельно.
                foreach (var contour in _currentProject.Contours)
                {
                    if (contour.Lines is null)
                    {
                        continue;
                    }

                    foreach (var line in contour.Lines)
                    {
                        if (line is not null)
                        {
                            lineById[line.Id] = line;
                        }
                    }
                }
            }

            // Слои 2D группируются по планам и показываются в иерархическом дереве.
            var orderedPlanes = project.Planes.OrderBy(plane => plane.ElevationZ).ToList();
            // The lowest plane by ElevationZ is the one whose course 0 is visible by default.
            var firstVisiblePlaneWithCourses = orderedPlanes.FirstOrDefault()?.Id ?? defaultPlaneId;

            foreach (var plane in orderedPlanes)
            {
                // Only visible, non-auxiliary masonry wall lines decide a plane's course count; an
                // empty PlaneId counts as the default plane.
                var planeLines = lineById.Values
                    .Where(line => line.IsVisible && !line.IsAuxiliary && line.IsMasonryWall && (line.PlaneId != Guid.Empty ? line.PlaneId : defaultPlaneId) == plane.Id)
                    .ToList();
                // Blocks are matched to planes by the same resolver the PDF export uses, so both
                // show the same courses per plane.
                var planeBlocks = _manufacturedBlocks
                    .Where(block => DrawingPdfService.ResolveBlockPlaneId(
                        block,
                        project,
                        lineById,
                        validPlaneIds,
                        defaultPlaneId) == plane.Id)
                    .ToList();
                // The course count is the larger of the lines' highest CourseCount and the highest
                // block CourseIndex plus one; for example, lines with 8 courses and a block in
                // course 9 give 10 layers.
                var totalCourses = planeLines.Count > 0 ? planeLines.Max(line => line.CourseCount) : 0;
                if (planeBlocks.Count > 0)
                {
                    totalCourses = Math.Max(totalCourses, planeBlocks.Max(block => block.CourseIndex) + 1);
                }
                // A plane with no courses is left out of the tree, unless it is the only plane;
                // then it gets the default course count so the tree is not empty.
                if (totalCourses <= 0)
                {
                    if (orderedPlanes.Count != 1) continue;
                    totalCourses = ProjectConstants.DefaultCourseCount;
                }

                var group = new LayoutPlaneLayerGroup
                {
                    PlaneId = plane.Id,
                    PlaneTitle = plane.DisplayTitle
                };

                for (var courseIndex = 0; courseIndex < totalCourses; courseIndex++)
                {
                    // Without an earlier choice, only course 0 of the lowest plane starts visible;
                    // an entry in the snapshot wins over this default.
                    var defaultVisible = plane.Id == firstVisiblePlaneWithCourses && courseIndex == 0;
                    var isVisible = visibilityByCourse.TryGetValue((plane.Id, courseIndex), out var previousVisibility)
                        ? previousVisibility
                        : defaultVisible;
                    var layer = new LayoutCourseLayer
                    {
                        PlaneId = plane.Id,
                        PlaneTitle = plane.DisplayTitle,
                        CourseIndex = courseIndex,
                        Name = courseIndex == 0 ? "Фундамент (ряд 0)" : $"Ряд {courseIndex + 1}",
                        IsVisible = isVisible
                    };
                    group.Courses.Add(layer);
                    CourseLayers.Add(layer);
                }

                // The plane checkbox starts checked exactly when at least one of its courses is
                // visible.
                group.IsPlaneVisible = group.Courses.Any(layer => layer.IsVisible);
                PlaneLayerGroups.Add(group);
            }

            // If no course is visible, the first layer is switched on. CourseLayers is filled
            // group by group, so that layer belongs to the first group, which is checked as well.
            if (CourseLayers.Count > 0 && !CourseLayers.Any(l => l.IsVisible))
            {
                CourseLayers[0].IsVisible = true;
                if (PlaneLayerGroups.Count > 0) PlaneLayerGroups[0].IsPlaneVisible = true;
            }
        }
        finally
        {
            // The guard is cleared in finally, so a failure during the rebuild cannot leave
            // checkbox events suppressed for good.
            _isSynchronizingLayers = false;
        }

        // The redraw happens once, after all layers exist and the guard is off.
        DrawChart();
    }

    /// <summary>
    /// Applies a plane checkbox to its courses: unchecking hides every course, and checking with
    /// none visible shows the plane's first course. The guard suppresses the per-course handler
    /// while flags change, and a single redraw follows.
    /// </summary>
    private void PlaneVisibilityCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox checkBox || checkBox.DataContext is not LayoutPlaneLayerGroup group) return;

        var isVisible = checkBox.IsChecked == true;
        _isSynchronizingLayers = true;
        try
        {
            group.IsPlaneVisible = isVisible;

            if (!isVisible)
            {
                foreach (var course in group.Courses) course.IsVisible = false;
            }
            else
            {
                if (!group.Courses.Any(c => c.IsVisible) && group.Courses.Count > 0)
                    group.Courses[0].IsVisible = true;
            }
        }
        finally
        {
            _isSynchronizingLayers = false;
        }

        DrawChart();
    }

    /// <summary>
    /// True while code changes layer flags in bulk; the course checkbox handler returns early
    /// during that time.
    /// </summary>
    private bool _isSynchronizingLayers;

    /// <summary>
    /// Handles a single course checkbox change made by the user: it sets the parent plane checkbox
    /// to whether any of its courses is still visible, then redraws.
    /// </summary>
    private void LayerVisibilityCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_isSynchronizingLayers) return;
        if (sender is not CheckBox checkBox) return;

        if (checkBox.DataContext is LayoutCourseLayer courseLayer)
        {
            var parent = PlaneLayerGroups.FirstOrDefault(g => g.PlaneId == courseLayer.PlaneId);
            if (parent != null)
            {
                // Родительский план прячем только если спрятаны все его ряды.
                parent.IsPlaneVisible = parent.Courses.Any(c => c.IsVisible);
            }
        }

        DrawChart();
    }

    /// <summary>
    /// Rebuilds the whole canvas: it works out bounds, sets the Y-up transform, draws lines and
    /// marks, and then draws blocks for each visible course. It also fills the summary text and the
    /// schedule grid, and records polygons for highlighting.
    /// </summary>
    private void DrawChart()
    {
        ChartCanvas.Children.Clear();
        _blockVisuals.Clear();

        // A project without nodes has no bounds to draw; the canvas stays empty and the schedule
        // grid is cleared.
        if (_currentProject is null || _currentProject.Nodes is null || !_currentProject.Nodes.Any())
        {
            Callouts2DDataGrid.ItemsSource = null;
            return;
        }

        var activePlane = _currentProject.GetActivePlane();
        var defaultPlaneId = _currentProject.Planes.FirstOrDefault()?.Id ?? activePlane.Id;
        var visibleLayers = CourseLayers.Where(l => l.IsVisible).ToList();
        var visiblePlaneIds = visibleLayers.Select(l => l.PlaneId).Distinct().ToHashSet();

        // With no visible course, the active plane's lines are still drawn; no blocks are, because
        // the block loop runs over visible layers only.
        if (visiblePlaneIds.Count == 0)
        {
            visiblePlaneIds.Add(activePlane.Id);
        }

        // Словарь визуальных линий
        var lineMap = new Dictionary<Guid, LineModel>();
        // Unlike the layer tree, this map keeps every visible, non-auxiliary line, including
        // railings and non-masonry lines, but only on planes that have a visible course.
        if (_currentProject.Lines != null)
        {
            foreach (var line in _currentProject.Lines)
            {
                if (line is null || !line.IsVisible || line.IsAuxiliary) continue;
                var lp = line.PlaneId != Guid.Empty ? line.PlaneId : defaultPlaneId;
                if (!visiblePlaneIds.Contains(lp)) continue;
                lineMap[line.Id] = line;
            }
        }

        if (_currentProject.Contours is { Count: > 0 })
        {
            // Вставки хранятся в ContourModel.Lines и не дублируются в Project.Lines.
            foreach (var contour in _currentProject.Contours)
            {
                if (contour.Lines is null)
                {
                    continue;
                }

                foreach (var line in contour.Lines)
                {
                    if (line is null || !line.IsVisible || line.IsAuxiliary)
                    {
                        continue;
                    }

                    var lp = line.PlaneId != Guid.Empty ? line.PlaneId : defaultPlaneId;
                    if (!visiblePlaneIds.Contains(lp))
                    {
                        continue;
                    }

                    lineMap[line.Id] = line;
                }
            }
        }

        // Bounds start from all project nodes, on every plane. Arcs then widen them by their
        // bounding box plus line thickness, because an arc can bulge past its end nodes.
        var minX = _currentProject.Nodes.Min(n => n.X);
        var minY = _currentProject.Nodes.Min(n => n.Y);
        var maxX = _currentProject.Nodes.Max(n => n.X);
        var maxY = _currentProject.Nodes.Max(n => n.Y);

        foreach (var line in lineMap.Values)
        {
            if (line.TryGetArcMetrics(out var lineMetrics))
            {
                var arcBounds = ArcGeometryHelper.GetArcBoundingBox(in lineMetrics);
                minX = Math.Min(minX, arcBounds.Left - line.Thickness);
                maxX = Math.Max(maxX, arcBounds.Right + line.Thickness);
                minY = Math.Min(minY, arcBounds.Top - line.Thickness);
                maxY = Math.Max(maxY, arcBounds.Bottom + line.Thickness);
            }
        }

        // Увеличенный запас для удобного просмотра графика (1500 мм = 1.5 м)
        minX -= 1500;
        // For example, nodes spanning X 0 to 10000 give a canvas 13000 wide.
        minY -= 1500;
        maxX += 1500;
        maxY += 1500;

        var canvasWidth = maxX - minX;
        var canvasHeight = maxY - minY;

        ChartCanvas.Width = canvasWidth;
        ChartCanvas.Height = canvasHeight;

        // Инвертируем ось Y и компенсируем смещение, чтобы "север" (положительный Y) смотрел ВВЕРХ
        var tg = new TransformGroup();
        // Together the three steps map a plan point (x, y) to (x − minX, canvasHeight − (y −
        // minY)); maxY lands at the top (0) and minY at the bottom (canvasHeight).
        tg.Children.Add(new TranslateTransform(-minX, -minY)); // Смещаем начало координат в 0,0
        tg.Children.Add(new ScaleTransform(1, -1));            // Зеркально переворачиваем ось Y
        tg.Children.Add(new TranslateTransform(0, canvasHeight)); // Возвращаем графику позицию в пределах Canvas

        ChartCanvas.RenderTransform = tg;

        // The plan centre is used below to decide which side of a line counts as outward for its
        // mark.
        var planCenterX = (minX + maxX) * 0.5;
        var planCenterY = (minY + maxY) * 0.5;

        // Линии стен пунктиром; балконные ограждения выделяются своим цветом, толщиной и шагом пунктира.
        var railingBrush = ProjectConstants.GetBrush(ProjectConstants.Color2DBalconyRailing, alpha: 255);
        // Railings use a 20 mm stroke and a 6/3 dash; other lines use 14 mm light blue with a 4/4
        // dash. Z index −1 keeps all lines under blocks and marks.
        const double railingThickness = 20.0; // 20 мм
        foreach (var line in lineMap.Values)
        {
            if (line.StartNode is null || line.EndNode is null) continue;

            var isRailing = line.IsBalconyRailing;
            var strokeBrush = isRailing ? railingBrush : Brushes.LightBlue;
            var dashes = isRailing ? new DoubleCollection { 6, 3 } : new DoubleCollection { 4, 4 };
            var thickness = isRailing ? railingThickness : 14.0;

            if (line.TryGetArcMetrics(out var metrics))
            {
                var arcPolyline = new Polyline
                {
                    Points = new PointCollection(ArcGeometryHelper.SampleArcPoints(in metrics, 0.0, 3.0, true, true)),
                    Stroke = strokeBrush,
                    StrokeThickness = thickness,
                    StrokeDashArray = dashes
                };
                Panel.SetZIndex(arcPolyline, -1);
                ChartCanvas.Children.Add(arcPolyline);
            }
            else
            {
                var railingLine = new System.Windows.Shapes.Line
                {
                    X1 = line.StartNode.X,
                    Y1 = line.StartNode.Y,
                    X2 = line.EndNode.X,
                    Y2 = line.EndNode.Y,
                    Stroke = strokeBrush,
                    StrokeThickness = thickness,
                    StrokeDashArray = dashes
                };
                Panel.SetZIndex(railingLine, -1);
                ChartCanvas.Children.Add(railingLine);
            }

            // Lines with a mark get a bordered label placed outside the line.
            if (!string.IsNullOrEmpty(line.Mark))
            {
                var markBorder = new Border
                {
                    Background = CalloutHaloBrush,
                    BorderBrush = CalloutBorderBrush,
                    BorderThickness = new Thickness(1.5),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(14, 4, 14, 4),
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    Child = new TextBlock
                    {
                        Text = line.Mark,
                        FontSize = 90,
                        FontWeight = FontWeights.Normal,
                        Foreground = isRailing ? railingBrush : Brushes.DarkSlateBlue,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };

                double midX, midY;
                // The outward direction stays zero unless computed below, so the label then sits
                // on the line's midpoint.
                double outX = 0;
                double outY = 0;
                if (line.TryGetArcMetrics(out var markMetrics))
                {
                    // Середина дуги = средняя точка сегмента, ближайшего к её вершине; нормаль в этой
                    // точке указывает наружу. Перпендикуляр «середина хорды ± длина» ненадёжен:
                    // для длинной дуги он уходит в сторону, противоположную выгибу.
                    midX = markMetrics.Apex.X;
                    midY = markMetrics.Apex.Y;

                    // The normal is taken at the arc's middle angle (start plus half the sweep);
                    // CachedInwardSign chooses which side of the right normal counts as outward.
                    var markMidAngle = markMetrics.StartAngleRad + 0.5 * markMetrics.SweepAngleRad;
                    var (nX, nY) = markMetrics.GetRightNormalAtAngle(markMidAngle);
                    var outSign = line.CachedInwardSign >= 0 ? -1 : 1;
                    outX = nX * outSign;
                    outY = nY * outSign;

                    // Страховка от неверной развёртки: наружу считаем положительным направлением
                    // от центра плана (центр внутри дуги заведомо попадает под это условие).
                    if (outX * (midX - planCenterX) + outY * (midY - planCenterY) < -200)
                    {
                        outX = -outX;
                        outY = -outY;
                    }
                }
                else
                {
                    midX = (line.StartNode.X + line.EndNode.X) / 2.0;
                    midY = (line.StartNode.Y + line.EndNode.Y) / 2.0;
                    var dx = line.EndNode.X - line.StartNode.X;
                    var dy = line.EndNode.Y - line.StartNode.Y;
                    var length = Math.Sqrt(dx * dx + dy * dy);
                    // A zero-length line has no normal, so its label stays at the midpoint.
                    if (length > 0)
                    {
                        // (−dy, dx) / length is the unit left normal. For a line from (0,0) to
                        // (1000,0) with the plan centre at (500, −2000), it is (0,1) and its dot
                        // product with (0, 2000) is positive, so it is kept, pointing away from
                        // the centre.
                        outX = -dy / length;
                        outY = dx / length;
                        if (outX * (midX - planCenterX) + outY * (midY - planCenterY) < 0)
                        {
                            outX = -outX;
                            outY = -outY;
                        }
                    }
                }

                // Холст зеркален по Y, поэтому текст компенсирует вертикальный флип.
                var markTransform = new TransformGroup();
                markTransform.Children.Add(new ScaleTransform(1, -1));
                markBorder.RenderTransform = markTransform;

                // Смещаем подпись на 480 мм наружу по нормали к центральной линии полосы.
                const double markOffsetMm = 480.0;
                var finalMidX = midX + outX * markOffsetMm;
                var finalMidY = midY + outY * markOffsetMm;

                // The border is not laid out yet, so it is measured to get DesiredSize and centre
                // it on the offset point.
                markBorder.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

                Canvas.SetLeft(markBorder, finalMidX - markBorder.DesiredSize.Width / 2.0);
                Canvas.SetTop(markBorder, finalMidY - markBorder.DesiredSize.Height / 2.0);
                // Z index 50 keeps marks above the blocks, whose Z index is the course index, plus
                // 20 for external callouts.
                Panel.SetZIndex(markBorder, 50);
                ChartCanvas.Children.Add(markBorder);
            }
        }

        // Each visible layer replaces scheduleRows and zoneWarning, so after the loop the grid and
        // summary text show the last visible layer's results.
        var scheduleRows = new List<CourseScheduleRow>();
        var zoneWarning = string.Empty;
        var markBrush = ProjectConstants.GetBrush(ProjectConstants.ColorPlanCutBlockOutline, alpha: 255);
        var cutBlockFill = ProjectConstants.GetBrush(ProjectConstants.ColorPlanCutBlockFill, alpha: 235);
        var callIndex = 0;

        // Layer names are prefixed with the plane title only when the tree has more than one plane
        // group.
        var hasMultiplePlanGroups = PlaneLayerGroups.Count > 1;
        foreach (var layer in visibleLayers)
        {
            (var calloutItems, scheduleRows) = DrawingPdfService.BuildCourseSchedule(
                _currentProject,
                layer.CourseIndex,
                layer.PlaneId);
            var layerDisplayName = hasMultiplePlanGroups ? layer.PlaneTitle + " · " + layer.Name : layer.Name;
            zoneWarning = $"Слои 2D · {layerDisplayName}: блоков на листе {calloutItems.Count}.";
            // The map is cleared per layer, so after the loop it holds only the last layer's
            // blocks, and schedule highlighting works on those.
            _blockVisuals.Clear();
            foreach (var callout in calloutItems)
            {
                var block = callout.Block;
                var blockVisual = new Canvas
                {
                    ToolTip = $"{layer.PlaneTitle}, табл. {callout.Number}: {callout.WallMark} {callout.CatalogMark}, " +
                              $"{callout.ActualLengthMm:F0}/{callout.FactoryLengthMm:F0} мм. {callout.OperationNote}"
                };

                // Fill priority: a non-straight shape comes first, then reinforced, then cut;
                // everything else uses the default fill.
                var fillBrush = DefaultBlockFill;
                if (block.Shape != BlockShapeType.Straight)
                {
                    fillBrush = ReinforcedBlockFill;
                }
                else if (block.IsReinforced)
                {
                    fillBrush = OpeningBlockFill;
                }
                else if (callout.IsCut)
                {
                    fillBrush = cutBlockFill;
                }

                // Cut blocks get the plan-cut outline colour at 4 px; others get dark slate gray
                // at 3 px. These values are also what highlighting restores.
                var outlineBrush = callout.IsCut ? markBrush : Brushes.DarkSlateGray;
                var outlineThickness = callout.IsCut ? 4.0 : 3.0;

                var blockPolygon = new Polygon
                {
                    Points = new PointCollection(DrawingPdfService.GetBlockLocalOutlinePoints(block)),
                    Stroke = outlineBrush,
                    StrokeThickness = outlineThickness,
                    Fill = fillBrush
                };
                blockVisual.Children.Add(blockPolygon);
                // Keyed by callout number; a repeated number replaces the earlier entry.
                _blockVisuals[callout.Number] = new BlockCanvasVisual(
                    blockPolygon,
                    outlineBrush,
                    outlineThickness);

                // Blocks with an external callout get Z index course + 20, so their leader and
                // bubble sit above inline-labelled blocks, whose Z index is the course index
                // alone.
                if (DrawingPdfService.ShouldUseExternalCallout(block))
                {
                    DrawCallout(blockVisual, callout, callIndex++, markBrush);
                    Panel.SetZIndex(blockVisual, layer.CourseIndex + 20);
                }
                else
                {
                    var calloutVisual = BuildCalloutVisual(callout, markBrush);
                    blockVisual.Children.Add(calloutVisual);
                    Panel.SetZIndex(blockVisual, layer.CourseIndex);
                }

                // Children are drawn in block-local coordinates: they are rotated by RotationZ
                // about the local origin and then moved to Position, in that order.
                var blockTransform = new TransformGroup();
                blockTransform.Children.Add(new RotateTransform(block.RotationZ));
                blockTransform.Children.Add(new TranslateTransform(block.Position.X, block.Position.Y));
                blockVisual.RenderTransform = blockTransform;

                ChartCanvas.Children.Add(blockVisual);
            }
        }

        ZoneWarningText.Text = zoneWarning;
        Callouts2DDataGrid.ItemsSource = scheduleRows;
    }

    /// <summary>
    /// Adds a numbered bubble to a block's local canvas, joined by a leader line from the block's
    /// visual centre. The running index alternates the side: for example, index 0 puts the bubble
    /// at Y = Width + 240, and index 1 puts it at Y = −240. The index keeps counting across layers.
    /// </summary>
    private static void DrawCallout(Canvas blockVisual, CourseBlockNumberedItem callout, int index, Brush markBrush)
    {
        var block = callout.Block;
        var center = DrawingPdfService.GetBlockVisualCenterLocal(block);

        // Выноски соседних блоков чередуются по разные стороны блока.
        var placeOutside = index % 2 == 0;
        var calloutX = center.X;
        var calloutY = placeOutside ? block.Width + 240.0 : -240.0;

        var leader = new System.Windows.Shapes.Line
        {
            X1 = center.X,
            Y1 = center.Y,
            X2 = calloutX,
            Y2 = calloutY,
            Stroke = markBrush,
            StrokeThickness = 4
        };
        blockVisual.Children.Add(leader);

        var anchor = new Ellipse
        {
            Width = 22,
            Height = 22,
            Fill = markBrush
        };
        // The 22-unit anchor dot is offset by its radius so it is centred on the block's visual
        // centre.
        Canvas.SetLeft(anchor, center.X - 11);
        Canvas.SetTop(anchor, center.Y - 11);
        blockVisual.Children.Add(anchor);

        // A fixed height of 140 with corner radius 70 makes a circle for short numbers and a
        // rounded pill for longer ones.
        var border = new Border
        {
            MinWidth = 140,
            Height = 140,
            Padding = new Thickness(16, 4, 16, 4),
            CornerRadius = new CornerRadius(70),
            Background = Brushes.White,
            BorderBrush = markBrush,
            BorderThickness = new Thickness(4.5),
            RenderTransformOrigin = new Point(0.5, 0.5),
            IsHitTestVisible = false,
            Child = new TextBlock
            {
                Text = callout.Number.ToString(),
                FontFamily = new FontFamily("Arial"),
                FontSize = 72,
                FontWeight = FontWeights.Normal,
                Foreground = markBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center
            }
        };

        var tg = new TransformGroup();
        // The flip undoes the canvas's Y mirror, and −RotationZ undoes the block's rotation, so
        // the number reads upright. Both turn about the border's centre.
        tg.Children.Add(new ScaleTransform(1, -1));
        tg.Children.Add(new RotateTransform(-block.RotationZ));

        border.RenderTransform = tg;
        border.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        Canvas.SetLeft(border, calloutX - border.DesiredSize.Width / 2.0);
        Canvas.SetTop(border, calloutY - border.DesiredSize.Height / 2.0);

        blockVisual.Children.Add(border);
    }

    /// <summary>
    /// Builds the inline label for a block, centred in DrawingPdfService's safe text zone. Unless
    /// IsRalmebex is set, it tries the number with the plan mark, then the number with the length,
    /// each at a size fitted to the zone's depth. Otherwise it falls back to the bare number, then
    /// picks a rotation that keeps the text from reading upside down.
    /// </summary>
    private FrameworkElement BuildCalloutVisual(CourseBlockNumberedItem callout, Brush brush)
    {
        var block = callout.Block;
        var number = callout.Number;
        var line1 = $"№{number} {callout.ShortPlanMark}";
        var line2 = $"№{number}: {callout.ActualLengthMm:F0} мм";

        var (refPoint, halfWidth, halfDepth) = DrawingPdfService.GetBlockSafeTextZone(block);
        // Non-straight shapes start with the text turned 90 degrees.
        double rotation = (block.Shape != BlockShapeType.Straight) ? 90.0 : 0.0;
        var fitWidth = halfWidth;
        var fitDepth = halfDepth;

        const double maxFontSize = 68.0;
        const double minFontSize = 48.0;
        // The fitted size is a quarter of the half depth, clamped to 48–68; for example, a half
        // depth of 200 gives 50, and 400 gives 68.
        double fittingFontSize = Math.Clamp(fitDepth * 0.25, minFontSize, maxFontSize);

        var dpi = VisualTreeHelper.GetDpi(this);
        var typeface = new Typeface(
            new FontFamily("Arial"),
            FontStyles.Normal,
            FontWeights.Normal,
            FontStretches.Normal
        );

        string selectedText = number.ToString();
        double selectedFontSize = 74.0;

        // Blocks with IsRalmebex always keep the bare number. Others try the number with plan mark
        // first, then the number with length, each needing horizontal and vertical clearance.
        if (!block.IsRalmebex)
        {
            // When the depth is more than 15% larger than the width, the text turns another 90
            // degrees and the extents swap, so text runs along the longer side; for example, a
            // width of 100 and depth of 120 turns it, since 120 > 115.
            if (fitDepth > fitWidth * 1.15)
            {
                rotation += 90.0;
                (fitWidth, fitDepth) = (fitDepth, fitWidth);
            }

            // Each candidate must fit with side and top margins: 28 and 12 for the plan-mark text,
            // 24 and 12 for the length text.
            var testNumberSize = MeasureText(line1, fittingFontSize, typeface, dpi);

            if (testNumberSize.Width <= fitWidth - 28 && testNumberSize.Height <= fitDepth - 12)
            {
                selectedText = line1;
                selectedFontSize = fittingFontSize;
            }
            else
            {
                var testLengthSize = MeasureText(line2, fittingFontSize, typeface, dpi);
                if (testLengthSize.Width <= fitWidth - 24 && testLengthSize.Height <= fitDepth - 12)
                {
                    selectedText = line2;
                    selectedFontSize = fittingFontSize;
                }
            }
        }

        if (selectedText == number.ToString())
        {
            // The bare number uses 0.34 of the smaller half extent, clamped to 58–78; for example,
            // a smaller half extent of 150 gives 51, which becomes 58.
            selectedFontSize = Math.Clamp(Math.Min(halfWidth, halfDepth) * 0.34, 58.0, 78.0);

            var compactSize = MeasureText(number.ToString(), selectedFontSize, typeface, dpi);
            // A straight block whose number fits within the half width less 16 shows it unrotated.
            if (block.Shape == BlockShapeType.Straight && compactSize.Width <= halfWidth - 16)
            {
                rotation = 0.0;
            }
        }

        // The on-screen angle is RotationZ minus the text rotation. If it falls outside (−89.5,
        // 90.5], 180 is added; for example, RotationZ 180 with rotation 0 gives 180, so the text
        // is turned back to read upright.
        var finalRotation = NormalizeAngle(block.RotationZ - rotation);
        if (finalRotation <= -89.5 || finalRotation > 90.5)
        {
            rotation += 180.0;
        }

        var tb = new TextBlock
        {
            Text = selectedText,
            FontFamily = new FontFamily("Arial"),
            FontSize = selectedFontSize,
            FontWeight = FontWeights.Normal,
            Foreground = callout.IsCut ? brush : new SolidColorBrush(Color.FromRgb(25, 35, 45)),
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var border = new Border
        {
            Child = tb,
            Background = Brushes.Transparent,
            Padding = new Thickness(4, 2, 4, 2),
            RenderTransformOrigin = new Point(0.5, 0.5),
            IsHitTestVisible = false
        };

        var tg = new TransformGroup();
        // As with external callouts, the flip undoes the canvas mirror and −rotation sets the
        // chosen reading angle about the label's centre.
        tg.Children.Add(new ScaleTransform(1, -1));
        tg.Children.Add(new RotateTransform(-rotation));

        border.RenderTransform = tg;
        border.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        Canvas.SetLeft(border, refPoint.X - border.DesiredSize.Width / 2.0);
        Canvas.SetTop(border, refPoint.Y - border.DesiredSize.Height / 2.0);

        return border;
    }

    /// <summary>
    /// Measures the unrotated size of one line of text at the view's DPI, so fit checks match what
    /// will be rendered.
    /// </summary>
    private static Size MeasureText(string text, double fontSize, Typeface typeface, DpiScale dpi)
    {
        var formattedText = new FormattedText(
            text,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            typeface,
            fontSize,
            Brushes.Black,
            dpi.PixelsPerDip
        );

        return new Size(formattedText.Width, formattedText.Height);
    }

    /// <summary>
    /// Brings an angle into (−180, 180]; for example, 270 becomes −90 and −180 becomes 180.
    /// </summary>
    private static double NormalizeAngle(double angle)
    {
        while (angle <= -180) angle += 360;
        while (angle > 180) angle -= 360;
        return angle;
    }

    /// <summary>
    /// Restores every recorded polygon to its default outline first, so only the newly selected
    /// row's blocks stay highlighted.
    /// </summary>
    private void DataGridRow_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Снимаем выделение блоков
        foreach (var visual in _blockVisuals.Values)
        {
            visual.Polygon.Stroke = visual.DefaultStroke;
            visual.Polygon.StrokeThickness = visual.DefaultThickness;
        }

        if (Callouts2DDataGrid.SelectedItem is CourseScheduleRow scheduleRow)
        {
            // Подсвечиваем блоки, номера которых входят в диапазон выбранной строки графика
            var brush = ProjectConstants.GetBrush(ProjectConstants.ColorPlanScheduleHighlight, alpha: 255);
            // The row's range text is expanded into block numbers, and each one drawn in the last
            // layer is outlined with the highlight colour at thickness 9.
            var highlightedNumbers = ParseNumbersRange(scheduleRow.NumbersRangeText);
            foreach (var num in highlightedNumbers)
            {
                if (_blockVisuals.TryGetValue(num, out var blockVisual))
                {
                    blockVisual.Polygon.Stroke = brush;
                    blockVisual.Polygon.StrokeThickness = 9;
                }
            }
        }
    }

    /// <summary>
    /// Turns comma-separated numbers and ranges into a set; for example, "3–5, 8" gives {3, 4, 5,
    /// 8}, and "5-3" gives {3, 4, 5}. An en dash is looked for first, then a hyphen. A dash at
    /// position 0 is not a range, so "-2" is parsed as the single number −2, and unparsable parts
    /// are skipped.
    /// </summary>
    private static HashSet<int> ParseNumbersRange(string rangeText)
    {
        var results = new HashSet<int>();
        if (string.IsNullOrWhiteSpace(rangeText)) return results;

        var parts = rangeText.Split([','], StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            var trimmed = part.Trim();
            var dashIdx = trimmed.IndexOf('–');
            if (dashIdx < 0) dashIdx = trimmed.IndexOf('-'); // Альтернативный тире

            if (dashIdx > 0 && int.TryParse(trimmed[..dashIdx].Trim(), out var rangeStart) && int.TryParse(trimmed[(dashIdx + 1)..].Trim(), out var rangeEnd))
            {
                for (var n = Math.Min(rangeStart, rangeEnd); n <= Math.Max(rangeStart, rangeEnd); n++)
                {
                    results.Add(n);
                }
            }
            else if (int.TryParse(trimmed, out var singleNum))
            {
                results.Add(singleNum);
            }
        }
        return results;
    }

    /// <summary>
    /// Keeps a drawn polygon with its original stroke and thickness so highlighting can be undone.
    /// </summary>
    private readonly record struct BlockCanvasVisual(
        Polygon Polygon,
        Brush DefaultStroke,
        double DefaultThickness);

    private void ExportToPdfButton_Click(object sender, RoutedEventArgs e)
    {
        // Exports the visible layers as (plane, course) pairs and falls back to the first layer
        // when none is visible. The file name names the single course or gives the layer count,
        // and a failed export is reported in a message box.
        if (_currentProject == null || _currentProject.Blocks.Count == 0) return;

        var selectedCourses = CourseLayers
            .Where(l => l.IsVisible)
            .Select(l => (l.PlaneId, l.CourseIndex))
            .ToList();
        if (selectedCourses.Count == 0 && CourseLayers.Count > 0)
        {
            selectedCourses.Add((CourseLayers[0].PlaneId, CourseLayers[0].CourseIndex));
        }

        var layerName = selectedCourses.Count == 1
            ? $"ряд {selectedCourses[0].CourseIndex + 1}"
            : $"слои рядов: {selectedCourses.Count}";
        var saveFileDialog = new SaveFileDialog
        {
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = $"Маркировка кладки — {layerName} — {_currentProject.ProjectName}.pdf"
        };

        if (saveFileDialog.ShowDialog() == true)
        {
            try
            {
                var projectName = _currentProject.ProjectName ?? "Проект";
                DrawingPdfService.Export2DPlanToPdf(saveFileDialog.FileName, _currentProject, selectedCourses, projectName);
                MessageBox.Show("PDF-файл сохранён.", "Экспорт PDF", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось сохранить PDF: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    private void ChartScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Each wheel notch scales by 1.12 or its inverse, clamped to 0.1–15; for example, 1.00
        // goes to 1.12 and then about 1.25.
        const double zoomFactor = 1.12;
        var zoom = e.Delta > 0 ? zoomFactor : 1.0 / zoomFactor;

        ChartScaleTransform.ScaleX = Math.Max(0.1, Math.Min(15.0, ChartScaleTransform.ScaleX * zoom));
        ChartScaleTransform.ScaleY = Math.Max(0.1, Math.Min(15.0, ChartScaleTransform.ScaleY * zoom));

        ZoomFactorText.Text = $"{ChartScaleTransform.ScaleX:0.00x}";
        // Marking the event handled stops the ScrollViewer from also scrolling on the wheel.
        e.Handled = true;
    }

    private void ChartScrollViewer_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A left double-click resets the zoom to 1.
        if (e.ChangedButton == MouseButton.Left)
        {
            ChartScaleTransform.ScaleX = 1;
            ChartScaleTransform.ScaleY = 1;
            ZoomFactorText.Text = "1.00x";
        }
    }

    private void ChartScrollViewer_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Right || e.ChangedButton == MouseButton.Middle)
        {
            // The start point is relative to this view, and mouse capture keeps move events coming
            // when the pointer leaves the scroll viewer.
            _panStartPoint = e.GetPosition(this);
            _panStartOffset = new Point(ChartScrollViewer.HorizontalOffset, ChartScrollViewer.VerticalOffset);
            ChartScrollViewer.CaptureMouse();
            ChartScrollViewer.Cursor = Cursors.ScrollAll;
            e.Handled = true;
        }
    }

    private void ChartScrollViewer_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (ChartScrollViewer.IsMouseCaptured && _panStartPoint.HasValue)
        {
            var currentPoint = e.GetPosition(this);
            // Offsets are subtracted, so the content follows the cursor; dragging right by 50
            // scrolls the horizontal offset back by 50.
            var offsetX = currentPoint.X - _panStartPoint.Value.X;
            var offsetY = currentPoint.Y - _panStartPoint.Value.Y;

            ChartScrollViewer.ScrollToHorizontalOffset(_panStartOffset.X - offsetX);
            ChartScrollViewer.ScrollToVerticalOffset(_panStartOffset.Y - offsetY);
        }
    }

    private void ChartScrollViewer_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Releasing the pan button ends the drag; clearing the start point stops the move handler
        // from scrolling.
        if (e.ChangedButton == MouseButton.Right || e.ChangedButton == MouseButton.Middle)
        {
            ChartScrollViewer.ReleaseMouseCapture();
            ChartScrollViewer.Cursor = Cursors.Arrow;
            _panStartPoint = null;
            e.Handled = true;
        }
    }

    private void ShowFilterPopup_Click(object sender, RoutedEventArgs e)
    {
        // Opens the button's context menu below it; closing the menu unchecks the toggle again.
        var btn = sender as ToggleButton;
        if (btn != null && btn.ContextMenu != null)
        {
            btn.ContextMenu.PlacementTarget = btn;
            btn.ContextMenu.Placement = PlacementMode.Bottom;
            btn.ContextMenu.IsOpen = true;
            btn.ContextMenu.Closed += (s, args) => btn.IsChecked = false;
        }
    }
}
