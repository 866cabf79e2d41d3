// Stand-in for HelixToolkit.Wpf's PointsVisual3D (not served to this build): each point is drawn
// as a small cube in world units (Size x 4), not as a screen-space dot.
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf;

public class PointsVisual3D : ModelVisual3D
{
    public static readonly DependencyProperty PointsProperty = DependencyProperty.Register(
        nameof(Points), typeof(Point3DCollection), typeof(PointsVisual3D), new PropertyMetadata(null, (d, _) => ((PointsVisual3D)d).Rebuild()));
    public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
        nameof(Color), typeof(Color), typeof(PointsVisual3D), new PropertyMetadata(Colors.Black, (d, _) => ((PointsVisual3D)d).Rebuild()));
    public static readonly DependencyProperty SizeProperty = DependencyProperty.Register(
        nameof(Size), typeof(double), typeof(PointsVisual3D), new PropertyMetadata(2.0, (d, _) => ((PointsVisual3D)d).Rebuild()));

    public PointsVisual3D()
    {
        Points = new Point3DCollection();
    }

    /// <summary>The points drawn. Changes to the collection redraw them.</summary>
    public Point3DCollection Points
    {
        get => (Point3DCollection)GetValue(PointsProperty);
        set => SetValue(PointsProperty, value);
    }

    public Color Color
    {
        get => (Color)GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }

    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    private Point3DCollection _watched;

    private void Rebuild()
    {
        if (!ReferenceEquals(_watched, Points))
        {
            if (_watched != null && !_watched.IsFrozen) _watched.Changed -= OnPointsChanged;
            _watched = Points;
            if (_watched != null && !_watched.IsFrozen) _watched.Changed += OnPointsChanged;
        }

        var mesh = new MeshGeometry3D();
        double half = Math.Max(0.5, Size * 2);
        if (Points != null)
        {
            foreach (var p in Points)
            {
                LinesVisual3D.AddBar(mesh, p - new Vector3D(half, 0, 0), p + new Vector3D(half, 0, 0), half);
            }
        }
        var material = new MaterialGroup();
        material.Children.Add(new DiffuseMaterial(new SolidColorBrush(Color)));
        material.Children.Add(new EmissiveMaterial(new SolidColorBrush(Color)));
        Content = mesh.Positions.Count == 0 ? null : new GeometryModel3D(mesh, material) { BackMaterial = material };
    }

    private void OnPointsChanged(object sender, EventArgs e) => Rebuild();
}
