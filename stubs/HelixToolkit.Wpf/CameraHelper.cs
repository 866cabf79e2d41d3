// Stand-in for HelixToolkit.Wpf's CameraHelper (not served to this build): only AnimateTo,
// done with WPF's own property animations on the camera.
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf;

public static class CameraHelper
{
    /// <summary>Sets the camera to the new pose, animating from the current one over animationTime milliseconds.</summary>
    public static void AnimateTo(ProjectionCamera camera, Point3D newPosition, Vector3D newDirection, Vector3D newUpDirection, double animationTime)
    {
        if (camera == null) return;
        var fromPosition = camera.Position;
        var fromDirection = camera.LookDirection;
        var fromUp = camera.UpDirection;

        camera.Position = newPosition;
        camera.LookDirection = newDirection;
        camera.UpDirection = newUpDirection;

        if (animationTime <= 0 || camera.IsFrozen) return;
        var duration = new Duration(TimeSpan.FromMilliseconds(animationTime));
        camera.BeginAnimation(ProjectionCamera.PositionProperty,
            new Point3DAnimation(fromPosition, newPosition, duration) { AccelerationRatio = 0.3, DecelerationRatio = 0.5, FillBehavior = FillBehavior.Stop });
        camera.BeginAnimation(ProjectionCamera.LookDirectionProperty,
            new Vector3DAnimation(fromDirection, newDirection, duration) { AccelerationRatio = 0.3, DecelerationRatio = 0.5, FillBehavior = FillBehavior.Stop });
        camera.BeginAnimation(ProjectionCamera.UpDirectionProperty,
            new Vector3DAnimation(fromUp, newUpDirection, duration) { AccelerationRatio = 0.3, DecelerationRatio = 0.5, FillBehavior = FillBehavior.Stop });
    }
}
