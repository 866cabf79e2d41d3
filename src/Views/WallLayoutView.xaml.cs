/*
 * Code-behind for a zoomable, pannable wall layout canvas beside a collapsible tab-list column. It
 * listens to the current view model's callout-selection event and either opens the list and
 * scrolls its grid to the callout, or scrolls the canvas so one of the callout's target block
 * badges shows. Badge clicks forward selection to the view model, and clicks elsewhere clear it.
 * Wheel, double-click and right or middle drag change the shared ZoomTransform scale and the
 * MainScroller offsets. The two layer classes are bindable visibility flags for courses, grouped
 * by plane.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DaltaZo.ViewModels;

namespace DaltaZo.Views;

/// <summary>
/// Only IsVisible raises change notifications; the other properties are plain setters, so changing
/// them after binding does not refresh the UI.
/// </summary>
public class LayoutCourseLayer : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public Guid PlaneId { get; set; }
    public string PlaneTitle { get; set; } = string.Empty;
    public int CourseIndex { get; set; }
    public string Name { get; set; } = string.Empty;

    private bool _isVisible = true;
    public bool IsVisible { get => _isVisible; set => SetProperty(ref _isVisible, value); }
}

public class LayoutPlaneLayerGroup : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public Guid PlaneId { get; set; }
    public string PlaneTitle { get; set; } = string.Empty;

    private bool _isPlaneVisible = true;
    public bool IsPlaneVisible { get => _isPlaneVisible; set => SetProperty(ref _isPlaneVisible, value); }

    /// <summary>
    /// The collection instance is fixed; callers add and remove courses on it rather than replacing
    /// it.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<LayoutCourseLayer> _courses = new();
    public System.Collections.ObjectModel.ObservableCollection<LayoutCourseLayer> Courses => _courses;
}

public partial class WallLayoutView : UserControl
{
    /// <summary>
    /// Null when no pan is in progress; set on right or middle button down and cleared on its
    /// release.
    /// </summary>
    private Point? _dragStartPoint;
    /// <summary>
    /// Scroll offsets at drag start; each move is computed from these, not added up step by step.
    /// </summary>
    private Point _scrollStartOffset;
    /// <summary>
    /// Last width of the tab-list column before it was collapsed, so reopening restores the
    /// splitter position.
    /// </summary>
    private GridLength _savedTabListWidth = new(460);
    public WallLayoutView()
    {
        InitializeComponent();

        // Follow callout selection of the current view model
        DataContextChanged += (s, e) =>
        {
            // Detaching from the old view model stops a replaced model from still driving this
            // view.
            if (e.OldValue is WallLayoutViewModel oldVm)
            {
                oldVm.CalloutSelectionChanged -= OnWallCalloutSelectionChanged;
            }

            if (e.NewValue is WallLayoutViewModel newVm)
            {
                newVm.CalloutSelectionChanged += OnWallCalloutSelectionChanged;
            }
        };
    }

    /// <summary>
    /// A null item is ignored. With revealList the list is shown and scrolled; otherwise the canvas
    /// is panned to the callout's blocks.
    /// </summary>
    private void OnWallCalloutSelectionChanged(WallCalloutItem? item, bool revealList)
    {
        if (item == null)
        {
            return;
        }

        if (revealList)
        {
            if (TabListToggleButton.IsChecked != true)
            {
                TabListToggleButton.IsChecked = true;
            }

            // Forces layout first so a grid that the toggle has just expanded has measured rows
            // before ScrollIntoView.
            WallTabDataGrid.UpdateLayout();
            WallTabDataGrid.ScrollIntoView(item);
        }
        else if (item.TargetBlocks != null && item.TargetBlocks.Count > 0)
        {
            FocusBlockOnScreen(item.TargetBlocks);
        }
    }

    /// <summary>
    /// Leaves the view alone if any badge centre already sits at least 40 px inside the viewport;
    /// otherwise it centres the first block's badge.
    /// </summary>
    private void FocusBlockOnScreen(IReadOnlyList<DaltaZo.ViewModels.BlockDisplayItem> blocks)
    {
        if (blocks == null || blocks.Count == 0) return;

        var scroller = MainScroller;
        var container = WallLayoutContainer;
        var transform = ZoomTransform;
        if (scroller == null || container == null || transform == null) return;

        var scale = transform.ScaleX;
        if (scale <= 0.001) return;

        var viewportWidth = scroller.ViewportWidth;
        var viewportHeight = scroller.ViewportHeight;
        // Skips when the viewport is under 10 px in either direction, as it is before layout.
        if (viewportWidth <= 10 || viewportHeight <= 10) return;

        // Canvas coordinates become scroll coordinates by scaling margin plus position: margin
        // 100, BadgeLeft 2000, BadgeSize 200 at scale 0.15 gives 15 + 2100 × 0.15 = 330.
        var containerLeft = container.Margin.Left * scale;
        var containerTop = container.Margin.Top * scale;
        var visibleLeft = scroller.HorizontalOffset;
        var visibleTop = scroller.VerticalOffset;

        var onscreenExists = blocks.Any(block =>
        {
            var badgeScreenLeft = containerLeft + (block.BadgeLeft + (block.BadgeSize * 0.5)) * scale;
            var badgeScreenTop = containerTop + (block.BadgeTop + (block.BadgeSize * 0.5)) * scale;
            return badgeScreenLeft >= visibleLeft + 40 && badgeScreenLeft <= visibleLeft + viewportWidth - 40 &&
                   badgeScreenTop >= visibleTop + 40 && badgeScreenTop <= visibleTop + viewportHeight - 40;
        });

        if (onscreenExists) return;

        var firstBlock = blocks[0];
        var badgeCenterX = containerLeft + (firstBlock.BadgeLeft + (firstBlock.BadgeSize * 0.5)) * scale;
        var badgeCenterY = containerTop + (firstBlock.BadgeTop + (firstBlock.BadgeSize * 0.5)) * scale;

        // Centring subtracts half the viewport; with the 330 above and an 800 px viewport the
        // target is -70, which the next line clamps to 0.
        var targetX = badgeCenterX - (viewportWidth * 0.5);
        var targetY = badgeCenterY - (viewportHeight * 0.5);

        scroller.ScrollToHorizontalOffset(Math.Max(0, targetX));
        scroller.ScrollToVerticalOffset(Math.Max(0, targetY));
    }

    private void TabListToggleButton_Changed(object sender, RoutedEventArgs e)
    {
        // Needs at least three columns, because index 2 is the tab-list column.
        if (WallLayoutRootGrid?.ColumnDefinitions == null || WallLayoutRootGrid.ColumnDefinitions.Count < 3 || TabListColumnDef == null || TabListColumnSplitter == null)
            return;

        var tabColumn = WallLayoutRootGrid.ColumnDefinitions[2];

        if (TabListToggleButton.IsChecked == true)
        {
            tabColumn.MinWidth = 320;
            // Widths of 100 or less, such as a saved zero, fall back to 460.
            tabColumn.Width = _savedTabListWidth.Value > 100 ? _savedTabListWidth : new GridLength(460);
            TabListColumnDef.Visibility = Visibility.Visible;
            TabListColumnSplitter.Visibility = Visibility.Visible;
        }
        else
        {
            // The width is saved before it is zeroed, otherwise reopening would restore zero.
            _savedTabListWidth = tabColumn.Width;
            // MinWidth must drop to 0 as well, or the 320 minimum would keep the column open.
            tabColumn.MinWidth = 0;
            tabColumn.Width = new GridLength(0);
            TabListColumnDef.Visibility = Visibility.Collapsed;
            TabListColumnSplitter.Visibility = Visibility.Collapsed;
        }
    }

    private void OnWallBadgeHeaderPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is BlockDisplayItem item)
        {
            if (DataContext is WallLayoutViewModel vm)
            {
                var openList = TabListToggleButton.IsChecked != true;
                // The second argument is true only when the tab list is already showing.
                vm.SelectCalloutByBlock(item, !openList);
                // Handling the preview event also marks the bubbling left-button event handled, so
                // ordinary handlers further along, such as the scroller's clearing one, do not
                // run.
                e.Handled = true;
            }
        }
    }

    private void OnWallBadgePreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is BlockDisplayItem item)
        {
            if (DataContext is WallLayoutViewModel vm)
            {
                if (item.HasCalloutBadge)
                {
                    var openList = TabListToggleButton.IsChecked != true;
                    vm.SelectCalloutByBlock(item, !openList);
                }
                else
                {
                    // Clicking a block without a callout badge clears the selection instead of
                    // selecting.
                    vm.ClearCalloutSelection();
                }
                e.Handled = true;
            }
        }
    }

    private void OnMainScrollerMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is WallLayoutViewModel vm)
        {
            // A left click that reaches the scroller unhandled clears any callout selection.
            vm.ClearCalloutSelection();
        }
    }

    private void UpdateZoomLabel()
    {
        if (ZoomLabel != null && ZoomTransform != null)
        {
            // P0 shows the scale as a whole percentage, so 0.15 reads as 15 % in a
            // culture-dependent format.
            ZoomLabel.Text = $"{ZoomTransform.ScaleX:P0}";
        }
    }

    /// <summary>
    /// Each notch multiplies or divides the scale by 1.1 within 0.02 to 3.0; from 0.15 one notch up
    /// gives 0.165.
    /// </summary>
    private void OnMouseWheelZoom(object sender, MouseWheelEventArgs e)
    {
        // Mouse scroll zooms the layout
        var factor = e.Delta > 0 ? 1.1 : 1.0 / 1.1;
        
        // Calculate new scale within bounds
        ZoomTransform.ScaleX = Math.Max(0.02, Math.Min(3.0, ZoomTransform.ScaleX * factor));
        ZoomTransform.ScaleY = Math.Max(0.02, Math.Min(3.0, ZoomTransform.ScaleY * factor));
        
        UpdateZoomLabel();
        // Handling the wheel stops the ScrollViewer from also scrolling.
        e.Handled = true;
    }

    private void OnMouseDoubleClickFit(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            // Ignore double-clicks on callout badges
            if (e.OriginalSource is FrameworkElement element && element.DataContext is BlockDisplayItem { HasCalloutBadge: true })
            {
                return;
            }

            // Reset zoom to default (fit)
            ZoomTransform.ScaleX = 0.15;
            ZoomTransform.ScaleY = 0.15;
            UpdateZoomLabel();
        }
    }

    private void OnMouseDownDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Right || e.ChangedButton == MouseButton.Middle)
        {
            // The point is taken relative to this view, which does not move while content scrolls,
            // so deltas stay steady.
            _dragStartPoint = e.GetPosition(this);
            _scrollStartOffset = new Point(MainScroller.HorizontalOffset, MainScroller.VerticalOffset);

            // Capture keeps move and release events arriving even when the pointer leaves the
            // scroller.
            MainScroller.CaptureMouse();
            MainScroller.Cursor = Cursors.ScrollAll;
            e.Handled = true;
        }
    }

    private void OnMouseMoveDrag(object sender, MouseEventArgs e)
    {
        if (MainScroller.IsMouseCaptured && _dragStartPoint.HasValue)
        {
            var currentPoint = e.GetPosition(this);
            var deltaX = currentPoint.X - _dragStartPoint.Value.X;
            var deltaY = currentPoint.Y - _dragStartPoint.Value.Y;

            // Content follows the pointer: dragging 50 px right moves the offset 50 px left of
            // where it started.
            MainScroller.ScrollToHorizontalOffset(_scrollStartOffset.X - deltaX);
            MainScroller.ScrollToVerticalOffset(_scrollStartOffset.Y - deltaY);
        }
    }

    private void OnMouseUpDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Right || e.ChangedButton == MouseButton.Middle)
        {
            MainScroller.ReleaseMouseCapture();
            MainScroller.Cursor = Cursors.Arrow;
            _dragStartPoint = null;
            e.Handled = true;
        }
    }

    private void OnSpaceButtonSetupChanged(object sender, RoutedEventArgs e)
    {
        var toggleBtn = sender as System.Windows.Controls.Primitives.ToggleButton;
        if (toggleBtn == null || toggleBtn.ContextMenu == null) return;

        // The menu binds to the hosting window's DataContext
        toggleBtn.ContextMenu.DataContext = Window.GetWindow(this)?.DataContext;
        toggleBtn.ContextMenu.PlacementTarget = toggleBtn;
        toggleBtn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        toggleBtn.ContextMenu.IsOpen = true;

        // Uncheck the button when the menu closes
        toggleBtn.ContextMenu.Closed += (s, args) =>
        {
            // Closing the menu resets the toggle so the button no longer appears pressed.
            toggleBtn.IsChecked = false;
        };
    }
}
