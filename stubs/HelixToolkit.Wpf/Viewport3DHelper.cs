// Stand-in for HelixToolkit.Wpf's Viewport3DHelper (not served to this build): picking rays,
// plane un-projection and mesh hits on WPF's own Viewport3D, only the calls the program makes.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf;

/// <summary>One mesh hit under a screen point.</summary>
public class HitResult
{
    public double Distance { get; set; }
    public Model3D Model { get; set; }
}

public static class Viewport3DHelper
{
    /// <summary>
    /// The point where the pick ray through screen point p meets the plane through position with
    /// the given normal; null when the ray runs parallel to the plane or the camera gives no ray.
    /// </summary>
    public static Point3D? UnProject(Viewport3D viewport, Point p, Point3D position, Vector3D normal)
    {
        if (!TryGetRay(viewport, p, out var origin, out var direction)) return null;
        double denominator = Vector3D.DotProduct(direction, normal);
        if (Math.Abs(denominator) < 1e-12) return null;
        double t = Vector3D.DotProduct(position - origin, normal) / denominator;
        return origin + direction * t;
    }

    /// <summary>All mesh hits under the screen point, nearest first; filter may skip visuals.</summary>
    public static IList<HitResult> FindHits(Viewport3D viewport, Point position, Predicate<Visual3D> filter)
    {
        var hits = new List<HitResult>();
        if (viewport == null) return hits;
        VisualTreeHelper.HitTest(viewport, null, result =>
        {
            if (result is RayMeshGeometry3DHitTestResult meshHit && (filter == null || filter(meshHit.VisualHit)))
            {
                hits.Add(new HitResult
                {
                    Distance = meshHit.DistanceToRayOrigin,
                    Model = meshHit.ModelHit
                });
            }
            return HitTestResultBehavior.Continue;
        }, new PointHitTestParameters(position));
        hits.Sort((a, b) => a.Distance.CompareTo(b.Distance));
        return hits;
    }

    internal static bool TryGetRay(Viewport3D viewport, Point p, out Point3D origin, out Vector3D direction)
    {
        origin = default;
        direction = default;
        if (viewport?.Camera is not ProjectionCamera camera || viewport.ActualWidth <= 0 || viewport.ActualHeight <= 0) return false;

        var look = camera.LookDirection;
        var right = Vector3D.CrossProduct(look, camera.UpDirection);
        if (look.LengthSquared < 1e-12 || right.LengthSquared < 1e-12) return false;
        look.Normalize();
        right.Normalize();
        var up = Vector3D.CrossProduct(right, look);

        double aspect = viewport.ActualWidth / viewport.ActualHeight;
        double nx = 2 * p.X / viewport.ActualWidth - 1;
        double ny = 1 - 2 * p.Y / viewport.ActualHeight;

        switch (camera)
        {
            case PerspectiveCamera perspective:
                double halfWidth = Math.Tan(perspective.FieldOfView * Math.PI / 360.0);
                origin = camera.Position;
                direction = look + right * (nx * halfWidth) + up * (ny * halfWidth / aspect);
                break;
            case OrthographicCamera orthographic:
                double half = orthographic.Width / 2;
                origin = camera.Position + right * (nx * half) + up * (ny * half / aspect);
                direction = look;
                break;
            default:
                return false;
        }
        direction.Normalize();
        return true;
    }

    internal static Rect3D GetBounds(Visual3D visual, Transform3D parentTransform)
    {
        var bounds = Rect3D.Empty;
        if (visual is not ModelVisual3D modelVisual) return bounds;
        var transform = new Transform3DGroup();
        if (modelVisual.Transform != null) transform.Children.Add(modelVisual.Transform);
        transform.Children.Add(parentTransform);
        if (modelVisual.Content != null && !modelVisual.Content.Bounds.IsEmpty)
            bounds.Union(transform.TransformBounds(modelVisual.Content.Bounds));
        foreach (Visual3D child in modelVisual.Children) bounds.Union(GetBounds(child, transform));
        return bounds;
    }
}
