/*
 * Inspector for a line whose flip and reset-tangent buttons pass the bound LineModel to the
 * window's MainViewModel. Nothing happens unless both data contexts have the expected types.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DaltaZo.Models;
using DaltaZo.ViewModels;

namespace DaltaZo.Views.Inspector;

public partial class LineInspectorView : UserControl
{
    public LineInspectorView()
    {
        InitializeComponent();
    }

    private void FlipButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is LineModel line)
        {
            var parentWindow = Window.GetWindow(this);
            if (parentWindow?.DataContext is MainViewModel vm)
            {
                vm.FlipArcWall(line);
            }
        }
    }

    private void ResetTangentsButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is LineModel line)
        {
            var parentWindow = Window.GetWindow(this);
            if (parentWindow?.DataContext is MainViewModel vm)
            {
                vm.ResetArcWallToStraight(line);
            }
        }
    }

    private void Coordinate_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (sender is TextBox textBox)
            {
                // Commits on Enter while the box keeps focus; marking it handled keeps ancestors'
                // KeyDown handlers from acting on it.
                textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                e.Handled = true;
            }
        }
    }
}
