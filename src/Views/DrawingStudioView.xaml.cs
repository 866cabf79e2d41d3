/*
 * Keeps this view in step with a MainViewModel. A new data context gets its wall grouping set up
 * and gets this view's PropertyChanged handler, and the old one loses it. Becoming visible, or a
 * WallElevationGroups change, rebuilds the groups, rebinds the floor plan and reloads the current
 * wall layout.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using DaltaZo.ViewModels;

namespace DaltaZo.Views;

public partial class DrawingStudioView : UserControl
{
    public DrawingStudioView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        IsVisibleChanged += OnIsVisibleChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribing stops a replaced view model from still driving refreshes of this view.
        if (e.OldValue is MainViewModel old)
        {
            old.PropertyChanged -= OnViewModelPropertyChanged;
        }

        if (e.NewValue is MainViewModel vm)
        {
            vm.EnsureWallGroupingInitialized();
            vm.RebuildWallElevationGroups();
            vm.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is bool visible && visible && DataContext is MainViewModel vm)
        {
            RefreshLayoutStudio(vm);
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not MainViewModel vm)
        {
            return;
        }

        if (e.PropertyName == nameof(MainViewModel.WallElevationGroups))
        {
            RefreshLayoutStudio(vm);
        }
    }

    private void RefreshLayoutStudio(MainViewModel vm)
    {
        vm.EnsureWallGroupingInitialized();
        vm.RebuildWallElevationGroups();

        if (FloorPlanView is not null)
        {
            // Clearing first makes the child see a change even when vm is the same instance, so
            // its bindings re-evaluate.
            FloorPlanView.DataContext = null;
            FloorPlanView.DataContext = vm;
        }

        if (vm.CurrentProject is not null)
        {
            // A selected elevation group wins over a selected wall line, and with neither selected
            // the layout is left unchanged.
            if (vm.SelectedWallElevationGroup is not null)
            {
                vm.CurrentWallLayout.LoadWallSegments(
                    vm.SelectedWallElevationGroup.Segments,
                    vm.CurrentProject.Blocks,
                    vm.CurrentProject);
            }
            else if (vm.SelectedWallForLayout is not null)
            {
                var group = vm.ResolveWallSegmentsForLine(vm.SelectedWallForLayout);
                vm.CurrentWallLayout.LoadWallSegments(group, vm.CurrentProject.Blocks, vm.CurrentProject);
            }
        }
    }
}
