// Stand-in for HelixToolkit.Wpf's PointsVisual3D (not served to this build): each point is drawn
// as a small cube in world units (Size x 4), not as a screen-space dot.
using System.Windows;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf;

public class PointsVisual3D : PointSetVisual3D
{
    public static readonly DependencyProperty SizeProperty = DependencyProperty.Register(
        nameof(Size), typeof(double), typeof(PointsVisual3D), new PropertyMetadata(2.0, OnVisualChanged));

    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    protected override double HalfWidth => Size * 2;

    protected override void AddBars(MeshGeometry3D mesh, Point3DCollection points, double half)
    {
        foreach (var p in points)
        {
            AddBar(mesh, p - new Vector3D(half, 0, 0), p + new Vector3D(half, 0, 0), half);
        }
    }
}
