/*
 * Code-behind for an inspector panel bound to a ContourModel, where category, thickness and
 * course-count combos edit every line of the contour at once. Choosing a category swaps the
 * thickness list and resets an invalid thickness. A new DataContext seeds the combos from the
 * contour's first line. Move, create and clear buttons only raise events for a listener to handle.
 * Applying writes the values to the contour's lines and to project lines with matching Ids, after
 * an undo snapshot.
 */
using DaltaZo.Models;
using DaltaZo.ViewModels;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DaltaZo.Views.Inspector;

public partial class ContourInspectorView : UserControl
{
    public event Action<ContourModel>? MoveUpRequested;
    public event Action<ContourModel>? MoveDownRequested;
    public event Action? CreateNewContourRequested;
    public event Action<ContourModel>? ClearContourRequested;

    public ContourInspectorView()
    {
        InitializeComponent();
        // Fills the thickness list before any DataContext arrives.
        InspectorCategoryCombo_SelectionChanged();

        DataContextChanged += (s, e) =>
        {
            // Contours that are null-lined or empty keep whatever the combos already show.
            if (e.NewValue is ContourModel ct && ct.Lines != null && ct.Lines.Count > 0)
            {
                var firstLine = ct.Lines[0];
                CategoryCombo.SelectedIndex = firstLine.BlockSystem == WallBlockSystem.Ralmebex ? 1 : 0;
                // Called before setting the thickness so the list already matches the category.
                InspectorCategoryCombo_SelectionChanged();

                ThicknessCombo.SelectedItem = firstLine.Thickness;
                CourseCombo.SelectedItem = firstLine.CourseCount;
            }
        };
    }

    private void InspectorCategoryCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        InspectorCategoryCombo_SelectionChanged();
    }

    private void InspectorCategoryCombo_SelectionChanged()
    {
        // The XAML-wired handler can run before these named controls are assigned.
        if (ThicknessCombo == null || CategoryCombo == null) return;

        // Index 1 means RALMEBEX; every other index means Series400.
        bool isRalmebexCategory = CategoryCombo.SelectedIndex == 1;
        var availableThicknesses = isRalmebexCategory ? Constants.ProjectConstants.AvailableRalmebexThicknesses : Constants.ProjectConstants.AvailableMegaBlockThicknesses;

        ThicknessCombo.ItemsSource = availableThicknesses;

        // Ensure current selections are valid for this category
        if (ThicknessCombo.SelectedItem is not double currentT || !availableThicknesses.Contains(currentT))
        {
            // A thickness missing from the new category's list is replaced by that category's
            // default.
            ThicknessCombo.SelectedItem = isRalmebexCategory ? 200.0 : Constants.ProjectConstants.DefaultWallThickness;
        }
    }

    private void ApplyPropertiesButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ContourModel ct || ct.Lines == null || ct.Lines.Count == 0) return;

        WallBlockSystem blockSystem = CategoryCombo.SelectedIndex == 1 ? WallBlockSystem.Ralmebex : WallBlockSystem.Series400;
        // Uses the same fallback thicknesses as the category handler when no double is selected.
        double thickness = ThicknessCombo.SelectedItem is double t ? t : (blockSystem == WallBlockSystem.Ralmebex ? 200 : Constants.ProjectConstants.DefaultWallThickness);
        int courses = CourseCombo.SelectedItem is int c ? c : Constants.ProjectConstants.DefaultCourseCount;

        // The view model comes from Tag; when it is absent, the lines still change but no undo
        // entry or modified flag is recorded.
        var vm = Tag as MainViewModel;
        vm?.SaveStateForUndo();

        // Project lines are matched by Id, so those with the same Ids get the same values whether
        // or not they are the same objects as the contour's lines.
        var activeLineIds = ct.Lines.Select(l => l.Id).ToHashSet();

        foreach (var line in ct.Lines)
        {
            line.BlockSystem = blockSystem;
            line.Thickness = thickness;
            line.CourseCount = courses;
        }

        if (vm?.CurrentProject?.Lines != null)
        {
            foreach (var line in vm.CurrentProject.Lines.Where(l => activeLineIds.Contains(l.Id)))
            {
                line.BlockSystem = blockSystem;
                line.Thickness = thickness;
                line.CourseCount = courses;
            }
        }

        vm?.MarkAsModified();
    }

    private void MoveUpButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ContourModel ct) MoveUpRequested?.Invoke(ct);
    }

    private void MoveDownButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ContourModel ct) MoveDownRequested?.Invoke(ct);
    }

    private void CreateNewContourButton_Click(object sender, RoutedEventArgs e)
    {
        CreateNewContourRequested?.Invoke();
    }

    private void ClearContourButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ContourModel ct) ClearContourRequested?.Invoke(ct);
    }
}
