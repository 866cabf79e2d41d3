/*
 * Builds and drives the 3D view of a project. The constructor hangs fixed model groups and two
 * line visuals on the viewport. When the view model reports a new CurrentProject while the control
 * is visible, OnProjectLoaded builds a fresh scene and regenerates the plane/course layer tree,
 * carrying checkbox states over by plane id and course index. RebuildScene then refills the model
 * groups and line points from the scene's dictionaries according to those flags. The camera
 * helpers orbit, roll, snap to a face and switch projection around a shared orbit center, and the
 * export handler renders the viewport to an image file.
 */
using DaltaZo.Services.Rendering3D;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.ComponentModel;
using HelixToolkit.Wpf;
using Microsoft.Win32;
using DaltaZo.ViewModels;
using DaltaZo.Services;
using DaltaZo.Models;
using DaltaZo.Services.StructuralAnalysis;

namespace DaltaZo.Views
{
    public partial class View3DView : UserControl
    {
        /// <summary>
        /// Flat list of every CourseLayer that is also held inside PlaneLayerGroups;
        /// OnProjectLoaded clears and refills both together, so the two stay in step.
        /// </summary>
        public ObservableCollection<CourseLayer> CourseLayers { get; set; } = new();
        /// <summary>
        /// Bound as the layer panel's ItemsSource in the constructor; RebuildScene reads the
        /// IsVisible flags of its groups and their courses.
        /// </summary>
        public ObservableCollection<PlaneLayerGroup> PlaneLayerGroups { get; set; } = new();

        public View3DView()
        {
            // Must run before the lines below, which use named elements such as SceneModelsRoot,
            // MainViewport and LayersItemsControl.
            InitializeComponent();

            // İskeleti hiyerarşiye ekle
            SceneModelsRoot.Children.Add(new ModelVisual3D { Content = _railingModelsGroup });
            // Each group is wrapped exactly once here. Later code only clears and refills the
            // groups' Children, so these wrappers stay attached for the life of the control.
            SceneModelsRoot.Children.Add(new ModelVisual3D { Content = _steelModifierModelsGroup });
            SceneModelsRoot.Children.Add(new ModelVisual3D { Content = _baseModelsGroup });
            SceneModelsRoot.Children.Add(new ModelVisual3D { Content = _bim3dModels });
            SceneModelsRoot.Children.Add(new ModelVisual3D { Content = _concreteModelsGroup });

            // Çizgiler (Dış katman - Sadece bilgi/rehber amaçlı)
            MainViewport.Children.Add(_wireframeLines);
            // The line visuals sit on the viewport itself, outside SceneModelsRoot; RebuildScene
            // swaps in new Points collections rather than new visuals.
            MainViewport.Children.Add(_blueprintLines);

            MainViewport.MouseMove += View3DView_MouseMove;
            InitializeViewport();
            UpdateCameraIndicators();
            LayersItemsControl.ItemsSource = PlaneLayerGroups;

            this.IsVisibleChanged += View3DView_IsVisibleChanged;
            this.DataContextChanged += View3DView_DataContextChanged;
        }

        /// <summary>
        /// Animates the camera to look straight along the face's inward direction at the current
        /// orbit center, from at least 2000 units away, over 320 ms.
        /// </summary>
        private void AnimateCameraToFace(SurfaceInfo binding)
        {
            var camera = MainViewport?.Camera;
            if (camera == null)
            {
                return;
            }

            var target = GetOrbitCenter(camera);
            double distance = Math.Max(2000, camera.LookDirection.Length);
            var normal = binding.OutwardNormal;
            // Vector3D is a value type, so this normalizes a local copy and leaves
            // binding.OutwardNormal unchanged.
            normal.Normalize();

            var position = target + normal * distance;
            var lookDirection = -normal * distance;
            var upDirection = binding.PreferredUp;

            // For a near-vertical normal (|Z| > 0.98), world Z cannot serve as the up axis. The
            // current up is flattened into XY and snapped to its dominant axis, e.g. (0.3, -0.8,
            // 0.5) becomes (0, -1, 0). If the flattened vector is almost zero, PreferredUp is used
            // instead.
            if (Math.Abs(normal.Z) > 0.98)
            {
                var up = camera.UpDirection;
                up.Z = 0;
                if (up.LengthSquared < 0.05)
                {
                    up = binding.PreferredUp;
                }
                else if (Math.Abs(up.X) > Math.Abs(up.Y))
                {
                    up = new Vector3D(Math.Sign(up.X), 0, 0);
                }
                else
                {
                    up = new Vector3D(0, Math.Sign(up.Y), 0);
                }
                upDirection = up;
            }
            else
            {
                // Otherwise up is built perpendicular to the look direction in the vertical plane.
                // For a look of (0, -d, 0), right = (-d, 0, 0), which normalizes to (-1, 0, 0),
                // and right × look gives (0, 0, 1). If right is degenerate, PreferredUp stays.
                var right = Vector3D.CrossProduct(lookDirection, new Vector3D(0, 0, 1));
                if (right.LengthSquared > 1e-6)
                {
                    right.Normalize();
                    upDirection = Vector3D.CrossProduct(right, lookDirection);
                    upDirection.Normalize();
                }
            }

            CameraHelper.AnimateTo(MainViewport.Camera, position, lookDirection, upDirection, 320);
        }

        /// <summary>
        /// Turns the camera around the orbit center: first yaw about world Z, then pitch about the
        /// horizontal right axis, with both angles negated. The distance to the center is kept.
        /// </summary>
        private void OrbitCamera(double yawDegrees, double pitchDegrees)
        {
            var camera = MainViewport?.Camera;
            if (camera == null)
            {
                return;
            }

            var center = GetOrbitCenter(camera);
            var offset = camera.Position - center;
            // Below 10 units from the center the rotation is skipped, since offset direction would
            // be unstable.
            if (offset.Length < 10)
            {
                return;
            }

            offset = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), -yawDegrees)).Transform(offset);

            var forward = -offset;
            forward.Normalize();
            var right = Vector3D.CrossProduct(forward, new Vector3D(0, 0, 1));
            // Right is near zero when the offset is almost vertical; pitch is then skipped and
            // only yaw applies.
            if (right.LengthSquared > 0.0001)
            {
                right.Normalize();
                var pitched = new RotateTransform3D(new AxisAngleRotation3D(right, -pitchDegrees)).Transform(offset);
                var pitchedDirection = pitched;
                pitchedDirection.Normalize();
                // A pitch that would bring the view within about 11.5° of straight up or down (|Z|
                // ≥ 0.98) is rejected, so the orbit never reaches the pole.
                if (Math.Abs(pitchedDirection.Z) < 0.98)
                {
                    offset = pitched;
                }
            }

            camera.Position = center + offset;
            // LookDirection is set to the full offset, so Position + LookDirection lands on the
            // center again, matching the fallback in GetOrbitCenter. Up is reset to world Z on
            // every call.
            camera.LookDirection = -offset;
            camera.UpDirection = new Vector3D(0, 0, 1);
            UpdateCameraIndicators();
        }

        /// <summary>
        /// Returns the middle of the base models' bounding box. For example, X = 0 with SizeX =
        /// 10000 gives x = 5000. The base group holds only visible courses, so hiding courses moves
        /// this center. With no bounds, it falls back to the camera's current target point.
        /// </summary>
        private Point3D GetOrbitCenter(ProjectionCamera camera)
        {
            if (_baseModelsGroup != null && !_baseModelsGroup.Bounds.IsEmpty)
            {
                var bounds = _baseModelsGroup.Bounds;
                return new Point3D(
                    bounds.X + bounds.SizeX * 0.5,
                    bounds.Y + bounds.SizeY * 0.5,
                    bounds.Z + bounds.SizeZ * 0.5);
            }

            return camera.Position + camera.LookDirection;
        }

        private void OnIsometricViewClick(object sender, RoutedEventArgs e)
        {
            var camera = MainViewport?.Camera;
            if (camera == null)
            {
                return;
            }

            var target = GetOrbitCenter(camera);
            // Keeps at least 6000 units of distance. The normalized (1, -1, 0.72) direction views
            // from the +X/−Y side at about 27° elevation (atan(0.72 / √2)).
            double distance = Math.Max(6000, camera.LookDirection.Length);
            var direction = new Vector3D(1, -1, 0.72);
            direction.Normalize();

            var position = target + direction * distance;
            var lookDirection = -direction * distance;
            CameraHelper.AnimateTo(MainViewport.Camera, position, lookDirection, new Vector3D(0, 0, 1), 350);
        }

        private void OnRollLeftClick(object sender, RoutedEventArgs e)
        {
            // The roll buttons turn the view by a quarter turn in either direction; RollCamera
            // accepts any angle.
            RollCamera(-90);
        }

        private void OnRollRightClick(object sender, RoutedEventArgs e)
        {
            RollCamera(90);
        }

        /// <summary>
        /// Rotates only the up vector about the look axis; position and look direction are passed
        /// back unchanged, so the animation is a pure roll.
        /// </summary>
        private void RollCamera(double angleDegrees)
        {
            var camera = MainViewport?.Camera;
            if (camera == null)
            {
                return;
            }

            var axis = camera.LookDirection;
            // A zero-length look direction has no axis to roll about, and normalizing it would
            // yield NaN components.
            if (axis.LengthSquared < 1e-6)
            {
                return;
            }

            axis.Normalize();
            var up = new RotateTransform3D(new AxisAngleRotation3D(axis, angleDegrees)).Transform(camera.UpDirection);
            up.Normalize();
            CameraHelper.AnimateTo(MainViewport.Camera, camera.Position, camera.LookDirection, up, 250);
        }

        private void OnProjectionModeChanged(object sender, RoutedEventArgs e)
        {
            // Skips the call before the control is loaded or when there is no camera.
            if (!IsLoaded || MainViewport?.Camera == null)
            {
                return;
            }

            bool orthographic = OrthographicRadioButton?.IsChecked == true;
            ApplyProjectionMode(orthographic);
        }

        /// <summary>
        /// Replaces the camera with the other projection type while keeping the visible extent
        /// roughly equal. If the camera already matches the requested mode, nothing is replaced.
        /// </summary>
        private void ApplyProjectionMode(bool orthographic)
        {
            var camera = MainViewport.Camera;
            if (camera == null)
            {
                return;
            }

            var position = camera.Position;
            var lookDirection = camera.LookDirection;
            var upDirection = camera.UpDirection;
            double distance = Math.Max(500, lookDirection.Length);

            if (orthographic && camera is PerspectiveCamera perspective)
            {
                double fieldOfView = perspective.FieldOfView * Math.PI / 180;
                // Orthographic width equals the perspective view's width at the target distance:
                // with a 45° FOV and d = 10000, the width is 2 · 10000 · tan 22.5° ≈ 8284. The
                // distance is floored at 500 and the width at 500.
                double width = 2 * distance * Math.Tan(fieldOfView * 0.5);
                MainViewport.Camera = new OrthographicCamera
                {
                    Position = position,
                    LookDirection = lookDirection,
                    UpDirection = upDirection,
                    Width = Math.Max(500, width),
                    NearPlaneDistance = -50000,
                    FarPlaneDistance = 250000
                };
            }
            else if (!orthographic && camera is OrthographicCamera ortho)
            {
                double fieldOfView = Math.PI / 4;
                // This inverts the width formula for a fixed 45° FOV: a width of 8284 gives a
                // distance of about 10000, floored at 1000. The camera is then moved back along
                // the look direction so it keeps the same target point.
                double perspectiveDistance = Math.Max(1000, ortho.Width / (2 * Math.Tan(fieldOfView * 0.5)));
                var target = position + lookDirection;
                var direction = lookDirection;
                direction.Normalize();
                MainViewport.Camera = new PerspectiveCamera
                {
                    Position = target - direction * perspectiveDistance,
                    LookDirection = direction * perspectiveDistance,
                    UpDirection = upDirection,
                    FieldOfView = 45,
                    NearPlaneDistance = 50,
                    FarPlaneDistance = 250000
                };
            }

            UpdateCameraIndicators();
        }

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs args)
        {
            // Reacts only to CurrentProject changes, and only while the view is visible; other
            // property changes are ignored.
            if (string.Equals(args.PropertyName, nameof(MainViewModel.CurrentProject), StringComparison.Ordinal) && IsVisible)
            {
                OnProjectLoaded();
            }
        }

        /// <summary>
        /// Rebuilds all scene data for the current project and regenerates the layer tree. It then
        /// refreshes the dependent layers and, unless a focus request is pending, zooms to fit.
        /// </summary>
        private void OnProjectLoaded()
        {
            if (DataContext is not MainViewModel vm || vm.CurrentProject == null)
            {
                return;
            }

            var project = vm.CurrentProject;
            ShowRebarCheckBox.IsChecked = project.ShowRebar3D;
            var builder = new Scene3DBuilder();
            _scene = builder.BuildScene(project);
            // Stored materials and the last report are dropped together with the previous scene,
            // so nothing from it survives.
            _originalMaterials.Clear();
            _latestReport = null;

            // Checkbox states are snapshotted before the collections are cleared, keyed by plane
            // id and by (plane id, course index). Planes and courses that reappear in the new
            // scene keep the user's toggles.
            var planeCourseLayerStates = new Dictionary<(Guid PlaneId, int CourseIndex), bool>();
            var planeVisibilityStates = new Dictionary<Guid, bool>();

            foreach (var pl in PlaneLayerGroups)
            {
                planeVisibilityStates[pl.PlaneId] = pl.IsPlaneVisible;
                foreach (var c in pl.Courses)
                {
                    planeCourseLayerStates[(c.PlaneId, c.CourseIndex)] = c.IsVisible;
                }
            }

            PlaneLayerGroups.Clear();
            CourseLayers.Clear();

            var planeLookup = project.Planes.ToDictionary(p => p.Id);

            // Plane ids come from both course visuals and railings, so a plane that has only
            // railings still gets a group. Planes are sorted by ElevationZ, and ids missing from
            // the project sort last through double.MaxValue.
            var planeIds = _scene.PlaneCourseVisuals.Keys
                .Select(k => k.PlaneId)
                .Concat(_scene.PlaneRailings.Keys)
                .Distinct()
                .OrderBy(id => planeLookup.TryGetValue(id, out var sortPlane) ? sortPlane.ElevationZ : double.MaxValue)
                .ToList();

            foreach (var planeId in planeIds)
            {
                var plane = planeLookup.TryGetValue(planeId, out var p) ? p : null;
                // A plane not seen before defaults to visible.
                bool wasPlaneEnabled = !planeVisibilityStates.TryGetValue(planeId, out bool state) || state;

                // A plane id absent from the project gets a localized generic section title.
                string planeTitle = plane != null ? plane.DisplayTitle : LanguageManager.GetString("Log_Structure_Section");

                var pl = new PlaneLayerGroup
                {
                    PlaneId = planeId,
                    PlaneTitle = planeTitle,
                    IsPlaneVisible = wasPlaneEnabled
                };

                var courseIdxs = _scene.PlaneCourseVisuals.Keys
                    .Where(k => k.PlaneId == planeId)
                    .Select(k => k.CourseIndex)
                    .OrderBy(x => x)
                    .ToList();

                foreach (int idx in courseIdxs)
                {
                    // A course without a saved state inherits its plane's previous visibility.
                    bool isVisible = planeCourseLayerStates.TryGetValue((planeId, idx), out bool courseVisibility)
                        ? courseVisibility
                        : wasPlaneEnabled;

                    var cl = new CourseLayer
                    {
                        PlaneId = planeId,
                        CourseIndex = idx,
                        Name = idx == 0 ? LanguageManager.GetString("View3D_LayersCombo_Plinth") : $"{LanguageManager.GetString("Assembly_Label_CourseCode")}{idx + 1}",
                        IsVisible = isVisible
                    };
                    pl.Courses.Add(cl);
                    CourseLayers.Add(cl);
                }

                // The plane flag follows its courses: it is on when any course is visible. Planes
                // with no courses keep their previous state.
                pl.IsPlaneVisible = pl.Courses.Count > 0 ? pl.Courses.Any(c => c.IsVisible) : wasPlaneEnabled;
                PlaneLayerGroups.Add(pl);
            }

            RebuildScene();
            UpdateRebarVisualizationLayer();
            UpdateFloorSlabs3DVisuals();
            UpdateComparisonVisuals();

            if (!_hasExplicitFocusRequest)
            {
                // Fitting is deferred to ApplicationIdle so it runs after the new content is laid
                // out. The focus flag is consumed on every load either way.
                Dispatcher.BeginInvoke(new Action(ZoomToFit), DispatcherPriority.ApplicationIdle);
            }

            _hasExplicitFocusRequest = false;
        }

        private void OnPlaneVisibilityChanged(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox chk && chk.DataContext is PlaneLayerGroup group)
            {
                bool isChecked = chk.IsChecked == true;

                // While this flag is set, OnCourseVisibilityChanged returns early. Setting each
                // course in the loop therefore does not trigger a rebuild per course, and a single
                // RebuildScene follows. The finally block resets the flag even on failure.
                _isUpdatingFromVM = true;
                try
                {
                    group.IsPlaneVisible = isChecked;
                    foreach (var bukme in group.Courses)
                        bukme.IsVisible = isChecked;
                }
                finally
                {
                    _isUpdatingFromVM = false;
                }

                RebuildScene();
            }
        }

        private void OnCourseVisibilityChanged(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingFromVM)
            {
                return;
            }

            if (sender is CheckBox chk && chk.DataContext is CourseLayer layer)
            {
                // The parent plane's checkbox is recomputed from its courses. The scene is rebuilt
                // even when the sender is not a CourseLayer.
                var parent = PlaneLayerGroups.FirstOrDefault(p => p.PlaneId == layer.PlaneId);
                if (parent != null)
                    parent.IsPlaneVisible = parent.Courses.Any(c => c.IsVisible);
            }

            RebuildScene();
        }

        /// <summary>
        /// Refills the base and concrete model groups and both line point sets from the scene
        /// dictionaries, using only visible courses and planes. Does nothing until a scene exists.
        /// </summary>
        private void RebuildScene()
        {
            if (_scene == null)
            {
                return;
            }

            ClearSelectionHighlight();
            _baseModelsGroup.Children.Clear();
            _concreteModelsGroup.Children.Clear();

            var wireframePoints = new Point3DCollection();
            var blueprintPoints = new Point3DCollection();

            foreach (var pl in PlaneLayerGroups)
            {
                bool anyCourseVisible = false;

                foreach (var course in pl.Courses)
                {
                    if (!course.IsVisible)
                    {
                        continue;
                    }

                    anyCourseVisible = true;
                    if (_scene.PlaneCourseVisuals.TryGetValue((course.PlaneId, course.CourseIndex), out CourseVisualData courseData))
                    {
                        _baseModelsGroup.Children.Add(courseData.Blocks);
                        foreach (var point in courseData.Wireframes)
                        {
                            wireframePoints.Add(point);
                        }
                    }
                }

                // A plane with courses counts as visible only if at least one course is visible; a
                // plane without courses uses its own flag.
                bool planeVisible = pl.Courses.Count > 0 ? anyCourseVisible : pl.IsPlaneVisible;

                if (planeVisible && _scene.PlaneRailings.TryGetValue(pl.PlaneId, out Model3DGroup railings))
                {
                    _concreteModelsGroup.Children.Add(railings);
                }

                if (planeVisible && _scene.PlaneBlueprintPoints.TryGetValue(pl.PlaneId, out Point3DCollection planePoints))
                {
                    foreach (var point in planePoints)
                    {
                        blueprintPoints.Add(point);
                    }
                }
            }

            // Fresh collections are assigned instead of mutating the existing ones.
            _wireframeLines.Points = wireframePoints;
            _blueprintLines.Points = blueprintPoints;
            RefreshDependentVisuals();
        }

        private void OnExportImageClick(object sender, RoutedEventArgs e)
        {
            // A zero-sized viewport cannot be rendered, because RenderTargetBitmap needs positive
            // pixel dimensions.
            if (MainViewport == null || MainViewport.ActualWidth == 0 || MainViewport.ActualHeight == 0)
            {
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Export 3D View",
                FileName = "View3D",
                Filter = "PNG Image (*.png)|*.png|JPEG Image (*.jpg;*.jpeg)|*.jpg;*.jpeg|Bitmap Image (*.bmp)|*.bmp",
                DefaultExt = ".png"
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            var originalBackground = MainViewport.Background;
            bool isPng = dialog.FileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase);

            try
            {
                if (isPng)
                {
                    // PNG keeps alpha, so the background is made transparent and layout is forced
                    // before rendering. The finally block restores the original brush even if the
                    // export fails.
                    MainViewport.Background = Brushes.Transparent;
                    MainViewport.UpdateLayout();
                }

                // Renders at twice the screen resolution, 192 DPI: an 800×600 viewport becomes a
                // 1600×1200 image.
                double scale = 2;
                int pixelWidth = (int)Math.Ceiling(MainViewport.ActualWidth * scale);
                int pixelHeight = (int)Math.Ceiling(MainViewport.ActualHeight * scale);

                var renderBitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, 96 * scale, 96 * scale, PixelFormats.Pbgra32);
                renderBitmap.Render(MainViewport);

                BitmapEncoder encoder;
                if (isPng)
                {
                    encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(renderBitmap));
                }
                else if (dialog.FileName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                         dialog.FileName.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
                {
                    // JPEG has no alpha channel, so the render is composited onto white. The
                    // rectangle is in device-independent units, and at 192 DPI it fills the whole
                    // doubled bitmap.
                    var whiteBitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, 96 * scale, 96 * scale, PixelFormats.Pbgra32);
                    var drawingVisual = new DrawingVisual();
                    using (var context = drawingVisual.RenderOpen())
                    {
                        var area = new Rect(0, 0, MainViewport.ActualWidth, MainViewport.ActualHeight);
                        context.DrawRectangle(Brushes.White, null, area);
                        context.DrawImage(renderBitmap, area);
                    }
                    whiteBitmap.Render(drawingVisual);

                    encoder = new JpegBitmapEncoder { QualityLevel = 95 };
                    encoder.Frames.Add(BitmapFrame.Create(whiteBitmap));
                }
                else
                {
                    // Any other extension, including .bmp, is written as BMP from the raw render.
                    encoder = new BmpBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(renderBitmap));
                }

                // FileMode.Create overwrites an existing file at the chosen path.
                using (var stream = new FileStream(dialog.FileName, FileMode.Create))
                {
                    encoder.Save(stream);
                }

                MessageBox.Show("The image was saved.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("The image could not be saved: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                if (isPng)
                {
                    MainViewport.Background = originalBackground;
                }
            }
        }
    }
}
