/*
 * Provides shared geometry helpers and data shapes for a WPF 3D view built with HelixToolkit.
 * Small static functions map local (u,v) coordinates to screen points, interpolate a value across
 * the footprint bounds, optionally swap X and Y when producing world points, and add quads or
 * triangles to a mesh with the winding adjusted to match. Event handlers rebuild the scene when
 * the view becomes visible, and move the view-model PropertyChanged subscription when the
 * DataContext changes. FootprintGrid holds a rectilinear grid of cell edges with an inside flag
 * per cell, and can scan one row or column for runs of inside cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using DaltaZo.Helpers;
using DaltaZo.ViewModels;
using HelixToolkit.Wpf;

namespace DaltaZo.Views
{
    public partial class View3DView : UserControl
    {
        // 一刀切の露出面用マテリアル（暖色フラット）
        private static readonly Material BoozeMat = new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(0xFF, 0xC1, 0x07)));
        /// <summary>
        /// 36 indices, three per triangle, that refer to corner positions 0 to 7.
        /// </summary>
        private static readonly int[] QuadIndicesFwd = { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 2, 3, 7, 2, 7, 6, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5 };

        /// <summary>
        /// C# % keeps the sign of the dividend, so a negative remainder is shifted up into [0, 2π);
        /// for example, -π/2 gives -π/2 and then 3π/2.
        /// </summary>
        internal static double Dmod(double a) { var d = a % (2 * Math.PI); return d < 0 ? d + 2 * Math.PI : d; }

        /// <summary>
        /// Uses the same wrap into [0, 2π) as Dmod.
        /// </summary>
        internal static double NormalizeAngle(double angle) { var d = angle % (2 * Math.PI); return d < 0 ? d + 2 * Math.PI : d; }

        /// <summary>局面ローカルの(u,v)をスクリーン座標へ写像する（回転は組み込む）。</summary>
        private static Point ToScreenUv(double u, double v, Point origin, double cosA, double sinA)
            => new Point(origin.X + (u * cosA) - (v * sinA),
                         origin.Y + (u * sinA) + (v * cosA));

        /// <summary>外形範囲に対する相対位置（-0.15〜1.15 に制限）で start から span 分を補間する。</summary>
        private static double InterpolateAcrossFootprint(double x, double y, bool alongX, FootprintGrid footprint, double start, double span)
        {
            // t is measured from the Right or Bottom edge, so the far edge gives 0 and the Left or
            // Top edge gives 1. Math.Max(1.0, …) keeps a zero-size bounds from dividing by zero.
            // Example: Left 0, width 1000, x 250 gives t 0.75 and the result start + 0.75·span.
            double t = alongX
                ? (footprint.TotalBounds2D.Right - x) / Math.Max(1.0, footprint.TotalBounds2D.Width)
                : (footprint.TotalBounds2D.Bottom - y) / Math.Max(1.0, footprint.TotalBounds2D.Height);
            // The clamp lets points up to 15% of the extent beyond either edge keep extrapolating,
            // then holds the value there.
            return start + (Math.Clamp(t, -0.15, 1.15) * span);
        }

        /// <summary>点が範囲を 120mm 以上はみ出しているかどうか。</summary>
        private static bool IsFarOutside(Point point, Rect bounds)
        {
            // The 120 margin applies on all four sides, and a point on the margin itself does not
            // count as outside.
            return point.X < bounds.Left - 120.0 || point.X > bounds.Right + 120.0 ||
                   point.Y < bounds.Top - 120.0 || point.Y > bounds.Bottom + 120.0;
        }

        private static Point3D ToWorldPoint(double a, double b, double z, bool swapXY)
        {
            // With swapXY, a becomes world Y and b becomes world X.
            return swapXY ? new Point3D(b, a, z) : new Point3D(a, b, z);
        }

        // XY を入れ替えると向きが反転するため、入れ替えない場合は頂点順を逆にする
        private static void AddOrientedQuad(MeshGeometry3D mesh, bool swapXY, Point3D p0, Point3D p1, Point3D p2, Point3D p3)
        {
            if (swapXY)
            {
                AddQuad(mesh, p0, p1, p2, p3);
                return;
            }

            // p0,p3,p2,p1 is the same quad traversed backwards, which flips the face normal.
            AddQuad(mesh, p0, p3, p2, p1);
        }

        private static void AddOrientedTriangle(MeshGeometry3D mesh, bool swapXY, Point3D p0, Point3D p1, Point3D p2)
        {
            if (swapXY)
            {
                AddTriangle(mesh, p0, p1, p2);
                return;
            }

            // Swapping the last two points reverses the winding.
            AddTriangle(mesh, p0, p2, p1);
        }

        internal static double Cross(Point origin, Point a, Point b)
        {
            // This is the Z component of (a−origin)×(b−origin). Example: origin (0,0), a (1,0), b
            // (0,1) gives 1; swapping a and b gives -1, and collinear points give 0.
            return ((a.X - origin.X) * (b.Y - origin.Y)) - ((a.Y - origin.Y) * (b.X - origin.X));
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only the transition to visible rebuilds; becoming hidden does nothing.
            if ((bool)e.NewValue)
            {
                RebuildScene();
            }
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaching from the old view model first stops a replaced model from still calling
            // the handler. A context that is not a MainViewModel gets no subscription.
            if (e.OldValue is MainViewModel oldViewModel)
            {
                oldViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }

            if (e.NewValue is MainViewModel newViewModel)
            {
                newViewModel.PropertyChanged += OnViewModelPropertyChanged;
            }
        }

        private void ZoomToFit()
        {
            // HelixToolkit animates the zoom over 500 ms; the camera info is refreshed right after
            // the call.
            MainViewport.ZoomExtents(500.0);
            UpdateCameraInfo();
        }

        private sealed class RailingEnclosure
        {
            public required HashSet<Guid> RailingLineIds { get; init; }
            public required List<Point> OuterPolygon { get; init; }
            public required Point InnerSamplePoint { get; init; }
            public required double BaseElevationZ { get; init; }
            public required bool IsCoveredByRoofAndUpperSlab { get; init; }
        }

        /// <summary>
        /// Xs and Ys are cell boundaries, so there are Length−1 cells per axis. Inside[i, j] covers
        /// Xs[i]..Xs[i+1] by Ys[j]..Ys[j+1].
        /// </summary>
        private sealed class FootprintGrid
        {
            public required double[] Xs { get; init; }
            public required double[] Ys { get; init; }
            public required bool[,] Inside { get; init; }
            public required List<Rect> MergedRects { get; init; }
            public required List<(Point Start, Point End, Vector OutwardNormal)> OuterEdges { get; init; }
            public required Rect MainCoreRect { get; init; }
            public required List<Rect> WingRects { get; init; }
            public required Rect TotalBounds2D { get; init; }
            public List<List<Point>> SmoothOuterPolygons { get; init; } = new List<List<Point>>();
            public bool HasArcWalls { get; init; }

            /// <summary>yMin〜yMax の中央を通る行で、内側セルが連続する X 区間を返す。</summary>
            public List<(double, double)> GetSpansAlongX(double yMin, double yMax, double inset = 0.0)
            {
                int cellCountX = Xs.Length - 1;
                int cellCountY = Ys.Length - 1;
                var spans = new List<(double, double)>();
                double mid = (yMin + yMax) * 0.5;

                int row = -1;
                for (int j = 0; j < cellCountY; j++)
                {
                    // Each band is widened by 1.0 on both sides, so a midpoint on a shared
                    // boundary picks the lower index.
                    if (mid >= Ys[j] - 1.0 && mid <= Ys[j + 1] + 1.0)
                    {
                        row = j;
                        break;
                    }
                }

                // A midpoint outside every band yields an empty list.
                if (row < 0)
                {
                    return spans;
                }

                int i = 0;
                while (i < cellCountX)
                {
                    if (!Inside[i, row])
                    {
                        i++;
                        continue;
                    }

                    int start = i;
                    // Extends the run while the next cell in the row is also inside.
                    while (i + 1 < cellCountX && Inside[i + 1, row])
                    {
                        i++;
                    }

                    double from = Xs[start] + inset;
                    // The run ends at the far edge of cell i, so the end uses Xs[i+1]. Example: Xs
                    // 0,100,300 with both cells inside and inset 50 gives (50, 250).
                    double to = Xs[i + 1] - inset;
                    // Runs whose length after the inset is 20 or less are dropped.
                    if (to > from + 20.0)
                    {
                        spans.Add((from, to));
                    }

                    // i is on the last inside cell of the run, so this step moves past it.
                    i++;
                }

                return spans;
            }

            /// <summary>xMin〜xMax の中央を通る列で、内側セルが連続する Y 区間を返す。</summary>
            public List<(double, double)> GetSpansAlongY(double xMin, double xMax, double inset = 0.0)
            {
                int cellCountX = Xs.Length - 1;
                int cellCountY = Ys.Length - 1;
                var spans = new List<(double, double)>();
                double mid = (xMin + xMax) * 0.5;

                // Chooses the column the same way the row is chosen along X, with a 1.0 tolerance
                // and the lower index winning on a boundary.
                int column = -1;
                for (int i = 0; i < cellCountX; i++)
                {
                    if (mid >= Xs[i] - 1.0 && mid <= Xs[i + 1] + 1.0)
                    {
                        column = i;
                        break;
                    }
                }

                if (column < 0)
                {
                    return spans;
                }

                int j = 0;
                while (j < cellCountY)
                {
                    // Mirrors the X scan: it skips outside cells, extends the run upward, and
                    // keeps runs longer than 20 after the inset.
                    if (!Inside[column, j])
                    {
                        j++;
                        continue;
                    }

                    int start = j;
                    while (j + 1 < cellCountY && Inside[column, j + 1])
                    {
                        j++;
                    }

                    double from = Ys[start] + inset;
                    double to = Ys[j + 1] - inset;
                    if (to > from + 20.0)
                    {
                        spans.Add((from, to));
                    }

                    j++;
                }

                return spans;
            }
        }

        private readonly record struct ArcWallProfile(ArcCircleMetrics Arc, double AlignOffset, double HalfThickness);

        private sealed record WallSpanSegment3D(Point3D FromPoint3D, Point3D ToPoint3D, Vector3D? SameWallPlaneNormal, double WallThicknessMm);

        private sealed partial record InfoEntry(string Header, string Details, Color AccentColor);
    }
}
