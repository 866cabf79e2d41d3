// Stand-in for HelixToolkit.Wpf's LinesVisual3D (not served to this build): each pair of
// points is drawn as a thin square bar in world units (Thickness x 4), not as a screen-space line.
using System.Windows;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf;

public class LinesVisual3D : PointSetVisual3D
{
    public static readonly DependencyProperty ThicknessProperty = DependencyProperty.Register(
        nameof(Thickness), typeof(double), typeof(LinesVisual3D), new PropertyMetadata(1.0, OnVisualChanged));

    public double Thickness
    {
        get => (double)GetValue(ThicknessProperty);
        set => SetValue(ThicknessProperty, value);
    }

    protected override double HalfWidth => Thickness * 2;

    /// <summary>Segment end points, two per segment.</summary>
    protected override void AddBars(MeshGeometry3D mesh, Point3DCollection points, double half)
    {
        for (int i = 0; i + 1 < points.Count; i += 2)
        {
            AddBar(mesh, points[i], points[i + 1], half);
        }
    }
}
