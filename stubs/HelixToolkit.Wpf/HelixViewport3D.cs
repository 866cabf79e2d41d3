// Stand-in for the HelixToolkit.Wpf 3D viewport library, which is not served to this build.
// A plain host for WPF's own Viewport3D with only the members the program calls: the camera,
// the scene children, CameraChanged, ZoomExtents, and simple mouse camera control (right
// button orbits, middle button pans, the wheel zooms). It is not the library and renders
// nothing of its own beyond what WPF's Viewport3D draws.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf;

[ContentProperty(nameof(Children))]
public class HelixViewport3D : Border
{
    public static readonly RoutedEvent CameraChangedEvent = EventManager.RegisterRoutedEvent(
        nameof(CameraChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(HelixViewport3D));

    private ProjectionCamera _observedCamera;
    private Point _lastMouse;
    private Point _downMouse;
    private MouseButton? _dragButton;

    public HelixViewport3D()
    {
        Background = Brushes.Transparent;
        Viewport = new Viewport3D { ClipToBounds = true };
        Child = Viewport;
        Camera = new PerspectiveCamera(new Point3D(8000, -8000, 6000), new Vector3D(-8000, 8000, -6000), new Vector3D(0, 0, 1), 45)
        {
            NearPlaneDistance = 10,
            FarPlaneDistance = 1e7
        };
    }

    /// <summary>The WPF viewport that draws the scene.</summary>
    public Viewport3D Viewport { get; }

    /// <summary>The visuals of the scene.</summary>
    public Visual3DCollection Children => Viewport.Children;

    public ProjectionCamera Camera
    {
        get => Viewport.Camera as ProjectionCamera;
        set
        {
            if (_observedCamera != null) _observedCamera.Changed -= OnCameraPropertyChanged;
            Viewport.Camera = value;
            _observedCamera = value;
            if (value != null && !value.IsFrozen) value.Changed += OnCameraPropertyChanged;
            RaiseCameraChanged();
        }
    }

    /// <summary>Raised whenever the camera or one of its properties changes.</summary>
    public event RoutedEventHandler CameraChanged
    {
        add => AddHandler(CameraChangedEvent, value);
        remove => RemoveHandler(CameraChangedEvent, value);
    }

    private void OnCameraPropertyChanged(object sender, EventArgs e) => RaiseCameraChanged();

    private void RaiseCameraChanged() => RaiseEvent(new RoutedEventArgs(CameraChangedEvent, this));

    /// <summary>Moves the camera back along its look direction until the whole scene is in view.</summary>
    public void ZoomExtents(double animationTime = 0)
    {
        var camera = Camera;
        if (camera == null) return;
        Rect3D bounds = Rect3D.Empty;
        foreach (Visual3D visual in Children) bounds.Union(Viewport3DHelper.GetBounds(visual, Transform3D.Identity));
        if (bounds.IsEmpty) return;

        var center = new Point3D(bounds.X + bounds.SizeX / 2, bounds.Y + bounds.SizeY / 2, bounds.Z + bounds.SizeZ / 2);
        double radius = Math.Max(1.0, new Vector3D(bounds.SizeX, bounds.SizeY, bounds.SizeZ).Length / 2);
        var look = camera.LookDirection;
        if (look.LengthSquared < 1e-12) look = new Vector3D(-1, 1, -1);
        look.Normalize();

        // FieldOfView and Width are horizontal; the vertical extent follows from the aspect ratio,
        // and the sphere is fitted to the narrower side.
        double aspect = ActualHeight > 0 ? ActualWidth / ActualHeight : 1.0;
        double distance = radius * 2;
        if (camera is PerspectiveCamera perspective)
        {
            double halfAngle = perspective.FieldOfView * Math.PI / 360.0;
            distance = radius / Math.Sin(Math.Min(halfAngle, Math.Atan(Math.Tan(halfAngle) / aspect)));
        }
        else if (camera is OrthographicCamera orthographic)
        {
            orthographic.Width = radius * 2 * Math.Max(1.0, aspect);
        }

        CameraHelper.AnimateTo(camera, center - look * distance, look * distance, camera.UpDirection, animationTime);
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.ChangedButton is MouseButton.Right or MouseButton.Middle && CaptureMouse())
        {
            _dragButton = e.ChangedButton;
            _lastMouse = e.GetPosition(this);
            _downMouse = _lastMouse;
        }
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (_dragButton == e.ChangedButton)
        {
            _dragButton = null;
            ReleaseMouseCapture();
        }
    }

    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
    {
        base.OnMouseRightButtonUp(e);
        // After an orbit drag the release opens no context menu.
        if ((e.GetPosition(this) - _downMouse).Length > 3) e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var camera = Camera;
        if (_dragButton == null || camera == null) return;

        var position = e.GetPosition(this);
        var delta = position - _lastMouse;
        _lastMouse = position;

        var look = camera.LookDirection;
        var target = camera.Position + look;
        var right = Vector3D.CrossProduct(look, camera.UpDirection);
        if (right.LengthSquared < 1e-12) return;
        right.Normalize();

        if (_dragButton == MouseButton.Right)
        {
            // Orbit about the point the camera looks at: yaw about world Z, pitch about the right axis.
            var rotation = new Transform3DGroup();
            rotation.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), -delta.X * 0.4)));
            rotation.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(right, -delta.Y * 0.4)));
            var offset = rotation.Transform(camera.Position - target);
            camera.Position = target + offset;
            camera.LookDirection = -offset;
            camera.UpDirection = rotation.Transform(camera.UpDirection);
        }
        else
        {
            var up = Vector3D.CrossProduct(right, look);
            up.Normalize();
            double scale = look.Length / Math.Max(1.0, ActualHeight);
            camera.Position += (-right * delta.X + up * delta.Y) * scale;
        }
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        var camera = Camera;
        if (camera == null) return;
        double factor = e.Delta > 0 ? 0.85 : 1 / 0.85;
        if (camera is OrthographicCamera orthographic) orthographic.Width *= factor;
        var look = camera.LookDirection;
        var target = camera.Position + look;
        camera.LookDirection = look * factor;
        camera.Position = target - camera.LookDirection;
    }
}
