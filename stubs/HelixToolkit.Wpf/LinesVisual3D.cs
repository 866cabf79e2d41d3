// Stand-in for HelixToolkit.Wpf's LinesVisual3D (not served to this build): each pair of
// points is drawn as a thin square bar in world units (Thickness x 4), not as a screen-space line.
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf;

public class LinesVisual3D : ModelVisual3D
{
    public static readonly DependencyProperty PointsProperty = DependencyProperty.Register(
        nameof(Points), typeof(Point3DCollection), typeof(LinesVisual3D), new PropertyMetadata(null, (d, _) => ((LinesVisual3D)d).Rebuild()));
    public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
        nameof(Color), typeof(Color), typeof(LinesVisual3D), new PropertyMetadata(Colors.Black, (d, _) => ((LinesVisual3D)d).Rebuild()));
    public static readonly DependencyProperty ThicknessProperty = DependencyProperty.Register(
        nameof(Thickness), typeof(double), typeof(LinesVisual3D), new PropertyMetadata(1.0, (d, _) => ((LinesVisual3D)d).Rebuild()));

    public LinesVisual3D()
    {
        Points = new Point3DCollection();
    }

    /// <summary>Segment end points, two per segment. Changes to the collection redraw the lines.</summary>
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

    public double Thickness
    {
        get => (double)GetValue(ThicknessProperty);
        set => SetValue(ThicknessProperty, value);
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
        var points = Points;
        double half = Math.Max(0.5, Thickness * 2);
        if (points != null)
        {
            for (int i = 0; i + 1 < points.Count; i += 2)
            {
                AddBar(mesh, points[i], points[i + 1], half);
            }
        }
        var material = new DiffuseMaterial(new SolidColorBrush(Color));
        var emissive = new MaterialGroup();
        emissive.Children.Add(material);
        emissive.Children.Add(new EmissiveMaterial(new SolidColorBrush(Color)));
        Content = mesh.Positions.Count == 0 ? null : new GeometryModel3D(mesh, emissive) { BackMaterial = emissive };
    }

    private void OnPointsChanged(object sender, EventArgs e) => Rebuild();

    internal static void AddBar(MeshGeometry3D mesh, Point3D a, Point3D b, double half)
    {
        var direction = b - a;
        if (direction.LengthSquared < 1e-12) return;
        direction.Normalize();
        var side = Vector3D.CrossProduct(direction, Math.Abs(direction.Z) < 0.9 ? new Vector3D(0, 0, 1) : new Vector3D(1, 0, 0));
        side.Normalize();
        var up = Vector3D.CrossProduct(side, direction);
        side *= half;
        up *= half;

        var corners = new[] { side + up, -side + up, -side - up, side - up };
        int start = mesh.Positions.Count;
        foreach (var c in corners) mesh.Positions.Add(a + c);
        foreach (var c in corners) mesh.Positions.Add(b + c);
        for (int k = 0; k < 4; k++)
        {
            int n = (k + 1) % 4;
            mesh.TriangleIndices.Add(start + k); mesh.TriangleIndices.Add(start + n); mesh.TriangleIndices.Add(start + 4 + n);
            mesh.TriangleIndices.Add(start + k); mesh.TriangleIndices.Add(start + 4 + n); mesh.TriangleIndices.Add(start + 4 + k);
        }
    }
}
