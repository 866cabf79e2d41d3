// Part of the stand-in for HelixToolkit.Wpf (not served to this build): what LinesVisual3D and
// PointsVisual3D share, a point collection and a colour drawn as small bars in world units.
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf;

/// <summary>
/// In this stub the mesh is rebuilt only when Points, Color or the size property change, or when
/// the point collection raises Changed. It is not rebuilt when the camera moves, and every bar's
/// half width is at least 0.5. HelixToolkit's screen-space lines and points, by contrast, update
/// their geometry as the camera changes.
/// </summary>
public abstract class PointSetVisual3D : ModelVisual3D
{
    public static readonly DependencyProperty PointsProperty = DependencyProperty.Register(
        nameof(Points), typeof(Point3DCollection), typeof(PointSetVisual3D), new PropertyMetadata(null, OnVisualChanged));
    public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
        nameof(Color), typeof(Color), typeof(PointSetVisual3D), new PropertyMetadata(Colors.Black, OnVisualChanged));

    protected PointSetVisual3D()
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

    /// <summary>Half the bar width, from the visual's own size property.</summary>
    protected abstract double HalfWidth { get; }

    /// <summary>Adds the bars for the points to the mesh.</summary>
    protected abstract void AddBars(MeshGeometry3D mesh, Point3DCollection points, double half);

    protected static void OnVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((PointSetVisual3D)d).Rebuild();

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
        if (Points != null)
        {
            AddBars(mesh, Points, Math.Max(0.5, HalfWidth));
        }
        var material = new MaterialGroup();
        material.Children.Add(new DiffuseMaterial(new SolidColorBrush(Color)));
        material.Children.Add(new EmissiveMaterial(new SolidColorBrush(Color)));
        Content = mesh.Positions.Count == 0 ? null : new GeometryModel3D(mesh, material) { BackMaterial = material };
    }

    private void OnPointsChanged(object sender, EventArgs e) => Rebuild();

    protected static void AddBar(MeshGeometry3D mesh, Point3D a, Point3D b, double half)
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
