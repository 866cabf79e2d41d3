/*
 * Adds a UIElement to a Canvas by calling Add on its Panel Children collection.
 */
namespace DaltaZo.Views;

internal static class CanvasExtensions
{
    public static void AddChild(this System.Windows.Controls.Canvas canvas, System.Windows.UIElement element)
        => ((System.Windows.Controls.Panel)canvas).Children.Add(element);
}
