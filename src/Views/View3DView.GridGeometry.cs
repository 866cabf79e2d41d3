/*
 * Holds the 3D view's grid helpers. They measure a drag along a gizmo axis, split the grid lines
 * into plain and highlighted segments around a block, and end a block drag by snapping it to the
 * grid with a collision check. The largest method builds a horizontal footprint grid from a
 * plane's wall lines. It turns walls into rectangles and arc bands, lays an uneven grid over them
 * and marks wall cells. It then flood-fills from outside to find enclosed cells, adds cells inside
 * smooth arc outlines and closed rooms, closes narrow gaps and returns the merged shape. The drag
 * and highlight methods share the view's _gridDrag* and _gridLines fields.
 */
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using DaltaZo.Constants;
using DaltaZo.Helpers;
using DaltaZo.Models;
using DaltaZo.Services;
using DaltaZo.Services.Cad2D;
using DaltaZo.Services.Rendering3D;
using DaltaZo.ViewModels;
using WpfColor = System.Windows.Media.Color;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfPoint = System.Windows.Point;
using WpfSize = System.Windows.Size;

namespace DaltaZo.Views
{
    public partial class View3DView
    {
        // The footprint grid is built as FootprintGrid (View3DView.FootprintGrid.cs), the fuller copy of
        // this class.
        // /// <summary>
        // /// Xs and Ys are the sorted grid lines. Inside[c, r] covers cell c between Xs[c] and Xs[c +
        // /// 1], and row r between Ys[r] and Ys[r + 1].
        // /// </summary>
        // private sealed class HorizontalGridGeometry
        // {
        //     public double[] Xs { get; set; } = System.Array.Empty<double>();
        //     public double[] Ys { get; set; } = System.Array.Empty<double>();
        //     public bool[,] Inside { get; set; } = new bool[0, 0];
        //     public List<Rect> MergedRects { get; set; } = new();
        //     public List<(Point P1, Point P2, Vector EdgeNormal)> OuterEdges { get; set; } = new();
        //     public Rect MainCoreRect { get; set; }
        //     public List<Rect> WingRects { get; set; } = new();
        //     public Rect TotalBounds2D { get; set; }
        //     public List<List<Point>> SmoothOuterPolygons { get; set; } = new();
        //     public bool HasArcWalls { get; set; }
        // }

        private double GetGizmoPixelsPerWorldUnit(Point screenPoint, Point3D worldPoint, Vector3D axisDirection)
        {
            // Without a viewport or camera nothing can be unprojected, so the result is 0, the
            // same value used for every other failed case below.
            if (MainViewport?.Viewport == null || MainViewport.Camera == null)
            {
                return 0;
            }

            // A near-zero look direction cannot be normalized, so it falls back to looking
            // straight down the negative Z axis.
            Vector3D viewDir = MainViewport.Camera.LookDirection;
            if (viewDir.Length < 0.0001)
            {
                viewDir = new Vector3D(0, 0, -1);
            }

            viewDir.Normalize();
            Vector3D rayDirection = -viewDir;

            // Both points lie on the ray through the screen point. The first is where the ray
            // crosses the plane through worldPoint facing the camera. The second is where it
            // crosses a parallel plane 1000 units further along the view, so their difference
            // gives the ray's direction in world space.
            Point3D? worldStart = Viewport3DHelper.UnProject(MainViewport.Viewport, screenPoint, worldPoint, rayDirection);
            Point3D? worldEnd = Viewport3DHelper.UnProject(MainViewport.Viewport, screenPoint, worldPoint + viewDir * 1000.0, rayDirection);
            if (!worldStart.HasValue || !worldEnd.HasValue)
            {
                return 0;
            }

            Vector3D worldUnitDirection = worldEnd.Value - worldStart.Value;
            if (worldUnitDirection.Length < 0.0001)
            {
                return 0;
            }

            worldUnitDirection.Normalize();

            Vector3D axis = axisDirection;
            if (axis.Length < 0.0001)
            {
                return 0;
            }

            axis.Normalize();

            // This is the closest-approach parameter between the axis line through worldPoint and
            // the screen ray through worldStart. With a·d = axisDot, it solves t = (axisDot·(d·w)
            // − a·w) / (1 − axisDot²). The result is the signed distance from worldPoint along the
            // axis to the point nearest the cursor ray.
            Vector3D worldVector = worldPoint - worldStart.Value;
            double axisDot = Vector3D.DotProduct(axis, worldUnitDirection);
            double axisDotWorld = Vector3D.DotProduct(axis, worldVector);
            double worldDotUnitDirection = Vector3D.DotProduct(worldUnitDirection, worldVector);
            // When the axis nearly lines up with the view ray, 1 − axisDot² tends to zero. The
            // 0.02 floor keeps the quotient finite, though it grows large there.
            double denominator = Math.Max(0.02, 1.0 - axisDot * axisDot);
            return (axisDot * worldDotUnitDirection - axisDotWorld) / denominator;
        }

        private void RefreshGridHighlight(BlockModel block, Point3D integerPosition)
        {
            // Any offset left over from an earlier move is cleared, so the segments below are
            // tested in their true world positions.
            _gridLinesTranslation.OffsetX = 0;
            _gridLinesTranslation.OffsetY = 0;
            _gridLinesTranslation.OffsetZ = 0;

            // The points are read as pairs, each pair being one segment, so fewer than two points
            // means there are no segments to split.
            if (_gridLines.Points == null || _gridLines.Points.Count < 2)
            {
                return;
            }

            // _fullGridPoints keeps the full point list as it was read before filtering. _gridLines
            // is then left with only the segments that are not highlighted.
            _fullGridPoints = _gridLines.Points;
            // The block's local bounds are tested against segments taken into block space. The
            // block's Z rotation and integer position are undone through the inverse transform, so
            // rotated blocks are still handled.
            Rect3D projHull = GetBlockLocalBounds(block);

            Transform3DGroup transform = new();
            transform.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), block.RotationZ)));
            transform.Children.Add(new TranslateTransform3D(integerPosition.X, integerPosition.Y, integerPosition.Z));

            GeneralTransform3D? inverse = transform.Inverse;
            if (inverse == null)
            {
                return;
            }

            // The bounds are padded by 2 units on each side, so grid lines lying on the block's
            // faces still count as inside.
            double x1 = projHull.X - 2.0;
            double x2 = projHull.X + projHull.SizeX + 2.0;
            double y1 = projHull.Y - 2.0;
            double y2 = projHull.Y + projHull.SizeY + 2.0;
            double z1 = projHull.Z - 2.0;
            double z2 = projHull.Z + projHull.SizeZ + 2.0;
            int count = _fullGridPoints.Count;

            Point3DCollection remaining = new(count);
            Point3DCollection highlighted = new(64);

            // With an odd point count, the last point has no partner and is dropped from both
            // lists.
            for (int i = 0; i + 1 < count; i += 2)
            {
                Point3D p1 = _fullGridPoints[i];
                Point3D p2 = _fullGridPoints[i + 1];

                Point3D local1 = inverse.Transform(p1);
                Point3D local2 = inverse.Transform(p2);

                // A segment is highlighted only if both of its endpoints fall inside the padded
                // box. A segment that merely crosses the box stays in the plain list.
                bool isInside =
                    local1.X >= x1 && local1.X <= x2 && local1.Y >= y1 && local1.Y <= y2 && local1.Z >= z1 && local1.Z <= z2 &&
                    local2.X >= x1 && local2.X <= x2 && local2.Y >= y1 && local2.Y <= y2 && local2.Z >= z1 && local2.Z <= z2;

                if (isInside)
                {
                    highlighted.Add(p1);
                    highlighted.Add(p2);
                }
                else
                {
                    remaining.Add(p1);
                    remaining.Add(p2);
                }
            }

            _gridLines.Points = remaining;
            _gridHighlightLines.Points = highlighted;
        }

        private bool TryFinishBlockDrag(MainViewModel? viewModel)
        {
            // A return of false means no grid drag is active, so the caller can handle the
            // mouse-up some other way.
            if (_gridDragBlock == null || _gridDragModel == null || (!_isGridAxisDrag && !blm && !blp))
            {
                return false;
            }

            // In this combination of blm, bln and blp, the drag state is cleared and the gizmo
            // drag ends without any snapping or collision check.
            if (blm && !bln && !blp)
            {
                blm = false;
                _gridDragBlock = null;
                _gridDragModel = null;
                EndGizmoDrag(true);
                return true;
            }

            // Zero or negative block sizes fall back to project defaults, so the collision check
            // and the Z snap (which divides by height) always get positive sizes.
            double length = _gridDragBlock.Length > 0 ? _gridDragBlock.Length : ProjectConstants.RegularBlockLength / 2.0;
            double width = _gridDragBlock.Width > 0 ? _gridDragBlock.Width : ProjectConstants.DefaultWallThickness;
            double height = _gridDragBlock.Height > 0 ? _gridDragBlock.Height : ProjectConstants.CourseHeight;

            // A single step moves exactly one GridStep from the drag start along _gridDragAxis. Z is
            // clamped at zero. If the target is blocked, the block stays at _gridDragStartPosition.
            if (_isGridAxisDrag && !_isGridDragMoved)
            {
                Point3D stepped = _gridDragStartPosition + _gridDragAxis * ProjectConstants.GridStep;
                if (stepped.Z < 0)
                {
                    stepped.Z = 0;
                }

                // If the stepped position collides with other blocks, the block returns to where
                // the drag started instead of moving part way.
                _gridDragBlock.Position = !IsPlacementBlocked(stepped, _gridDragBlock.RotationZ, length, width, height, _gridDragBlock, null) ? stepped : _gridDragStartPosition;
            }
            else
            {
                Point3D snapped;
                if (_isGridAxisDrag)
                {
                    // The drag along _gridDragAxis is rounded to whole grid steps; for example, 2.6
                    // steps becomes 3. X and Y snap relative to the drag start. Z snaps to absolute
                    // multiples of the course height, so 1.4 heights becomes 1.
                    double distance = Math.Round(Vector3D.DotProduct(_snappedBlockPosition - _gridDragStartPosition, _gridDragAxis) / ProjectConstants.GridStep) * ProjectConstants.GridStep;
                    snapped = _gridDragStartPosition + _gridDragAxis * distance;
                    snapped.Z = Math.Round(_snappedBlockPosition.Z / height) * height;
                }
                else
                {
                    // In a free drag, X and Y each round to whole grid steps from the start. For
                    // example, with a GridStep of 100, a dx of 260 gives 2.6 steps, which becomes
                    // 3, so X = start + 300. Z snaps to course height on its own.
                    double dx = _snappedBlockPosition.X - _gridDragStartPosition.X;
                    double dy = _snappedBlockPosition.Y - _gridDragStartPosition.Y;
                    double x = _gridDragStartPosition.X + Math.Round(dx / ProjectConstants.GridStep) * ProjectConstants.GridStep;
                    double y = _gridDragStartPosition.Y + Math.Round(dy / ProjectConstants.GridStep) * ProjectConstants.GridStep;
                    double z = Math.Round(_snappedBlockPosition.Z / height) * height;
                    snapped = new Point3D(x, y, z);
                }

                // As in the single-step case, a blocked target sends the block back to the drag
                // start.
                _gridDragBlock.Position = !IsPlacementBlocked(snapped, _gridDragBlock.RotationZ, length, width, height, _gridDragBlock, null) ? snapped : _gridDragStartPosition;
            }

            // The material that was swapped in during the drag is restored before the geometry is
            // rebuilt.
            if (_gridDragOriginalMaterial != null)
            {
                _gridDragModel.Material = _gridDragOriginalMaterial;
            }

            // The order matters. The geometry is rebuilt at the new position first, and the gizmo
            // follows it. The block is then attached to its nearest wall and plane, and only after
            // that are listeners told of the move.
            ApplyBlockGeometry(_gridDragBlock, _gridDragModel);
            UpdateGizmoForBlock(_gridDragBlock);
            CornerCutService.AttachBlockToNearestWallAndPlane(_gridDragBlock, viewModel?.CurrentProject);
            NotifyBlockMoved(viewModel);
            return true;
        }

        /// <summary>
        /// Returns the box around all lines, with each line padded by max(Thickness, 400) + 80. For
        /// example, a 240-thick line is padded by 480 and a 500-thick line by 580. With an empty
        /// list, the minimums stay at double.MaxValue and the maximums at double.MinValue.
        /// </summary>
        private static void GetPaddedLineBounds(List<LineModel> lines, out double minX, out double maxX, out double minY, out double maxY)
        {
            minX = double.MaxValue;
            maxX = double.MinValue;
            minY = double.MaxValue;
            maxY = double.MinValue;

            foreach (LineModel line in lines)
            {
                double padding = Math.Max(line.Thickness, 400.0) + 80.0;
                // An arc's box comes from its curve, so a bulge that reaches past both endpoints
                // is still covered.
                if (line.TryGetArcMetrics(out ArcCircleMetrics arc))
                {
                    Rect arcBounds = ArcGeometryHelper.GetArcBoundingBox(in arc, 0);
                    minX = Math.Min(minX, arcBounds.Left - padding);
                    maxX = Math.Max(maxX, arcBounds.Right + padding);
                    minY = Math.Min(minY, arcBounds.Top - padding);
                    maxY = Math.Max(maxY, arcBounds.Bottom + padding);
                }
                else
                {
                    minX = Math.Min(minX, Math.Min(line.StartNode.X, line.EndNode.X) - padding);
                    maxX = Math.Max(maxX, Math.Max(line.StartNode.X, line.EndNode.X) + padding);
                    minY = Math.Min(minY, Math.Min(line.StartNode.Y, line.EndNode.Y) - padding);
                    maxY = Math.Max(maxY, Math.Max(line.StartNode.Y, line.EndNode.Y) + padding);
                }
            }
        }

        private FootprintGrid BuildHorizontalGridGeometry(
            ProjectDocument document,
            HashSet<Guid> targetPlaneIds,
            Rect3D fallbackBounds,
            bool allowPaledFootprintFallback = false)
        {
            // === 1. 数据收集与初步判定 ===
            var planeLines = CollectPlaneLineModels(document, targetPlaneIds);
            // The analysis gives both the contour areas and each wall's inward side, which is used
            // below for arc alignment.
            var contourAnalysis = ClosedContourAreaService.GetCachedOrAnalyze(document);

            // 构建多轮廓区域列表
            var contourAreas = BuildContourAreas(document, planeLines, contourAnalysis);

            // Setting allowPaledFootprintFallback skips the contour masks, so every plane line is
            // used. Otherwise only contour areas that have a mask polygon are kept.
            var strictNonArcMask = allowPaledFootprintFallback
                ? new List<ContourArea>()
                : contourAreas.Where(c => c.MaskPolygon.Count > 0).ToList();
            var strictInteriorPadTiles = strictNonArcMask.SelectMany(c => c.LineIds).ToHashSet();

            // If any masked contour lists its lines, the footprint is limited to those lines. If
            // none do, all plane lines are used.
            var footprintLines = strictInteriorPadTiles.Count > 0
                ? planeLines.Where(l => strictInteriorPadTiles.Contains(l.Id)).ToList()
                : planeLines;
            bool hasArcWalls = footprintLines.Any(l => l.IsArc && l.TryGetArcMetrics(out _));

            var wallRects = new List<Rect>();
            var arcBands = new List<ArcWallProfile>();
            var xCoords = new List<double>();
            var yCoords = new List<double>();

            // Block extents are gathered per wall line, so straight walls can use their real built
            // width instead of a synthesized one.
            if (footprintLines.Count > 0 && _scene != null)
            {
                GetPaddedLineBounds(footprintLines, out double minX, out double maxX, out double minY, out double maxY);
                var blockBoundsByLine = new Dictionary<Guid, Rect>();
                var footprintLineIds = footprintLines.Select(l => l.Id).ToHashSet();

                foreach (var pair in _scene.ModelToBlockMap)
                {
                    BlockModel block = pair.Value;
                    if (!footprintLineIds.Contains(block.ParentLineId)) continue;

                    Rect3D bounds = pair.Key.Bounds;
                    // Empty bounds and blocks no taller than 10 units are skipped.
                    if (bounds.IsEmpty || bounds.SizeZ <= 10) continue;

                    double centerX = bounds.X + bounds.SizeX * 0.5;
                    double centerY = bounds.Y + bounds.SizeY * 0.5;
                    // Blocks whose centre falls outside the padded line bounds are left out.
                    if (centerX < minX || centerX > maxX || centerY < minY || centerY > maxY) continue;

                    var blockRect = new Rect(bounds.X, bounds.Y, bounds.SizeX, bounds.SizeY);
                    if (blockBoundsByLine.TryGetValue(block.ParentLineId, out Rect lineBounds))
                    {
                        lineBounds.Union(blockRect);
                    }
                    else
                    {
                        lineBounds = blockRect;
                    }

                    blockBoundsByLine[block.ParentLineId] = lineBounds;
                }

                foreach (LineModel line in footprintLines)
                {
                    if (line.TryGetArcMetrics(out ArcCircleMetrics arc))
                    {
                        // The band's centre is shifted to match the wall's alignment. For example,
                        // a 300-thick Exterior wall with inward sign +1 gets an offset of 150 and
                        // a half thickness of 150, so it covers radial offsets 0 to 300 from the
                        // drawn arc.
                        int inwardSign = contourAnalysis.GetWallInwardSign(line.Id);
                        double alignOffset = line.Alignment switch
                        {
                            BlockAlignment.Exterior => inwardSign * (line.Thickness * 0.5),
                            BlockAlignment.Interior => -inwardSign * (line.Thickness * 0.5),
                            _ => 0
                        };
                        double halfThickness = Math.Max(50.0, line.Thickness * 0.5);
                        arcBands.Add(new ArcWallProfile(arc, alignOffset, halfThickness));

                        // The boxes of the inner and outer offset arcs are joined so the grid
                        // spans the full band width.
                        Rect arcBounds = ArcGeometryHelper.GetArcBoundingBox(in arc, alignOffset - halfThickness);
                        Rect outerArcBounds = ArcGeometryHelper.GetArcBoundingBox(in arc, alignOffset + halfThickness);
                        arcBounds.Union(outerArcBounds);

                        // Arcs get extra grid lines every 95 units across their box, plus the far
                        // edge. This lets the cells follow the curve instead of forming one coarse
                        // block.
                        for (double x = arcBounds.Left; x <= arcBounds.Right; x += 95.0)
                        {
                            xCoords.Add(x);
                        }

                        xCoords.Add(arcBounds.Right);

                        for (double y = arcBounds.Top; y <= arcBounds.Bottom; y += 95.0)
                        {
                            yCoords.Add(y);
                        }

                        yCoords.Add(arcBounds.Bottom);
                    }
                    else
                    {
                        double x1 = line.StartNode.X;
                        double y1 = line.StartNode.Y;
                        double x2 = line.EndNode.X;
                        double y2 = line.EndNode.Y;
                        // A line counts as horizontal when its X span is at least its Y span, so a
                        // diagonal line is treated as its dominant axis.
                        bool isHorizontal = Math.Abs(x2 - x1) >= Math.Abs(y2 - y1);

                        // When blocks exist, their box is stretched along the wall's main axis out
                        // to the line's endpoints, while across the wall it keeps the blocks'
                        // actual extent. Rectangles 5 units or thinner in either direction are
                        // dropped.
                        if (blockBoundsByLine.TryGetValue(line.Id, out Rect blockBounds))
                        {
                            double left = isHorizontal ? Math.Min(blockBounds.Left, Math.Min(x1, x2)) : blockBounds.Left;
                            double right = isHorizontal ? Math.Max(blockBounds.Right, Math.Max(x1, x2)) : blockBounds.Right;
                            double top = isHorizontal ? blockBounds.Top : Math.Min(blockBounds.Top, Math.Min(y1, y2));
                            double bottom = isHorizontal ? blockBounds.Bottom : Math.Max(blockBounds.Bottom, Math.Max(y1, y2));
                            if (right > left + 5 && bottom > top + 5)
                            {
                                wallRects.Add(new Rect(new Point(left, top), new Point(right, bottom)));
                            }
                        }
                        else
                        {
                            // Without blocks, a band is built around the line. Railings get a half
                            // width of at least 40 and walls at least 100. For example, a
                            // horizontal line from (0,0) to (3000,0) that is 240 thick gives x
                            // 0..3000 and y −120..120.
                            double halfWidth = line.IsBalconyRailing
                                ? Math.Max(40.0, line.Thickness * 0.5)
                                : Math.Max(100.0, line.Thickness * 0.5);
                            double left = Math.Min(x1, x2) - (isHorizontal ? 0 : halfWidth);
                            double right = Math.Max(x1, x2) + (isHorizontal ? 0 : halfWidth);
                            double top = Math.Min(y1, y2) - (isHorizontal ? halfWidth : 0);
                            double bottom = Math.Max(y1, y2) + (isHorizontal ? halfWidth : 0);
                            wallRects.Add(new Rect(new Point(left, top), new Point(right, bottom)));
                        }
                    }
                }
            }

            // With neither rectangles nor arc bands, the fallback box is used as the whole
            // footprint.
            if (wallRects.Count == 0 && arcBands.Count == 0)
            {
                return CreateSingleRectFootprint(
                    new Rect(fallbackBounds.X, fallbackBounds.Y, fallbackBounds.SizeX, fallbackBounds.SizeY));
            }

            foreach (Rect wallRect in wallRects)
            {
                xCoords.Add(wallRect.Left);
                xCoords.Add(wallRect.Right);
                yCoords.Add(wallRect.Top);
                yCoords.Add(wallRect.Bottom);
            }

            // 生成精细瓦片格点坐标
            double[] xs = GetSortedUniqueCoords(xCoords, 25.0);
            // The 25.0 tolerance is passed along with the coordinates. A grid with fewer than two
            // distinct lines on either axis has no cells, so the fallback box is used.
            double[] ys = GetSortedUniqueCoords(yCoords, 25.0);
            int cols = xs.Length - 1;
            int rows = ys.Length - 1;
            if (cols < 1 || rows < 1)
            {
                return CreateSingleRectFootprint(
                    new Rect(fallbackBounds.X, fallbackBounds.Y, fallbackBounds.SizeX, fallbackBounds.SizeY));
            }

            var wallCells = new bool[cols, rows];
            for (int c = 0; c < cols; c++)
            {
                double centerX = (xs[c] + xs[c + 1]) * 0.5;
                for (int r = 0; r < rows; r++)
                {
                    double centerY = (ys[r] + ys[r + 1]) * 0.5;
                    bool isWall = false;

                    foreach (Rect wallRect in wallRects)
                    {
                        // Each wall test is widened by 22 units. Cells whose centres sit just
                        // outside a wall's edge, as happens in thin cells cut by nearby
                        // coordinates, are still marked as wall.
                        if (centerX >= wallRect.Left - 22 && centerX <= wallRect.Right + 22 &&
                            centerY >= wallRect.Top - 22 && centerY <= wallRect.Bottom + 22)
                        {
                            isWall = true;
                            break;
                        }
                    }

                    if (!isWall && arcBands.Count > 0)
                    {
                        var cellCenter = new Point(centerX, centerY);
                        foreach (ArcWallProfile band in arcBands)
                        {
                            ArcCircleMetrics bandArc = band.Arc;
                            // A cell falls in an arc band when it projects onto the arc within a
                            // tolerance of 47 and its radial offset is within the band's half
                            // thickness plus 22 of the band's centre.
                            if (ArcGeometryHelper.TryProjectOntoArc(in bandArc, cellCenter, 47.0, out _, out double radialOffset, out _) &&
                                Math.Abs(radialOffset - band.AlignOffset) <= band.HalfThickness + 22)
                            {
                                isWall = true;
                                break;
                            }
                        }
                    }

                    wallCells[c, r] = isWall;
                }
            }

            // The flood fill runs on a grid padded by one cell on every side. Cell (c, r) maps to
            // (c + 1, r + 1), so the open border ring lets the fill reach around the whole drawing
            // from (0, 0). Any non-wall cell it cannot reach is enclosed.
            var outside = new bool[cols + 2, rows + 2];
            var queue = new Queue<(int X, int Y)>();
            outside[0, 0] = true;
            queue.Enqueue((0, 0));
            int[] stepX = { 1, -1, 0, 0 };
            int[] stepY = { 0, 0, 1, -1 };

            while (queue.Count > 0)
            {
                var (cellX, cellY) = queue.Dequeue();
                for (int i = 0; i < 4; i++)
                {
                    int nextX = cellX + stepX[i];
                    int nextY = cellY + stepY[i];
                    if (nextX < 0 || nextX > cols + 1 || nextY < 0 || nextY > rows + 1 || outside[nextX, nextY]) continue;

                    bool blocked = nextX >= 1 && nextX <= cols && nextY >= 1 && nextY <= rows && wallCells[nextX - 1, nextY - 1];
                    if (!blocked)
                    {
                        outside[nextX, nextY] = true;
                        queue.Enqueue((nextX, nextY));
                    }
                }
            }

            // Closed contours on the target planes are collected unless a kept mask already
            // represents them as a closed room. Their polygons then mark cells as inside even when
            // the walls leave a gap.
            var closedRoomContours = new List<ClosedContourAreaInfo>();
            foreach (Guid planeId in targetPlaneIds)
            {
                foreach (ClosedContourAreaInfo contour in contourAnalysis.GetContoursForPlane(planeId, document))
                {
                    if (!strictNonArcMask.Any(o => o.IsClosedRoom && ReferenceEquals(o.SourceContour, contour)))
                    {
                        closedRoomContours.Add(contour);
                    }
                }
            }

            // The wall-union outlines are built only when there are arc walls. They add cells that
            // lie within the curved outline but that the grid walls miss.
            var smoothOuterPolygons = hasArcWalls
                ? BuildWallUnionContours(footprintLines, contourAnalysis)
                : new List<List<Point>>();

            var inside = new bool[cols, rows];
            int insideCount = 0;
            for (int c = 0; c < cols; c++)
            {
                double centerX = (xs[c] + xs[c + 1]) * 0.5;
                for (int r = 0; r < rows; r++)
                {
                    double centerY = (ys[r] + ys[r + 1]) * 0.5;
                    var cellCenter = new Point(centerX, centerY);
                    // A cell is inside if it is a wall or the flood fill never reached it. The
                    // polygon tests below can add more cells to that.
                    bool isInside = wallCells[c, r] || !outside[c + 1, r + 1];

                    if (!isInside && smoothOuterPolygons.Count > 0)
                    {
                        foreach (List<Point> polygon in smoothOuterPolygons)
                        {
                            if (IsPointInsidePolygon(cellCenter, polygon))
                            {
                                isInside = true;
                                break;
                            }
                        }
                    }

                    if (!isInside && closedRoomContours.Count > 0)
                    {
                        foreach (ClosedContourAreaInfo contour in closedRoomContours)
                        {
                            if (IsPointInsidePolygon(cellCenter, contour.PolygonPoints))
                            {
                                isInside = true;
                                break;
                            }
                        }
                    }

                    if (isInside)
                    {
                        inside[c, r] = true;
                        insideCount++;
                    }
                }
            }

            // If no cell ends up inside, the fallback box is used, which means the later code
            // never sees an empty grid.
            if (insideCount == 0)
            {
                return CreateSingleRectFootprint(
                    new Rect(fallbackBounds.X, fallbackBounds.Y, fallbackBounds.SizeX, fallbackBounds.SizeY));
            }

            // Border cells are skipped. An empty cell is filled when it lies between two inside
            // cells and is narrower than 150 in that direction. Filling happens in place, so a
            // cell filled here can help fill a cell later in the loop.
            for (int c = 1; c < cols - 1; c++)
            {
                for (int r = 1; r < rows - 1; r++)
                {
                    if (inside[c, r]) continue;

                    if ((inside[c - 1, r] && inside[c + 1, r] && xs[c + 1] - xs[c] < 150) ||
                        (inside[c, r - 1] && inside[c, r + 1] && ys[r + 1] - ys[r] < 150))
                    {
                        inside[c, r] = true;
                    }
                }
            }

            // The three results are all read from the same inside mask after gap filling, so they
            // always agree with each other.
            List<Rect> mergedRects = DecomposeInsideFootprintIntoRects(xs, ys, inside);
            List<(Point P1, Point P2, Vector EdgeNormal)> outerEdges = ExtractGridEdges(xs, ys, inside);
            ExtractMainRectAndWings(xs, ys, inside, out Rect mainCoreRect, out List<Rect> wingRects);

            // === 5. 收集并最终返回结果 ===
            Rect totalBounds2D = mergedRects[0];
            // The union of all merged rectangles gives the footprint's overall 2D bounds.
            for (int i = 1; i < mergedRects.Count; i++)
            {
                totalBounds2D.Union(mergedRects[i]);
            }

            return new FootprintGrid
            {
                Xs = xs,
                Ys = ys,
                Inside = inside,
                MergedRects = mergedRects,
                OuterEdges = outerEdges,
                MainCoreRect = mainCoreRect,
                WingRects = wingRects,
                TotalBounds2D = totalBounds2D,
                SmoothOuterPolygons = smoothOuterPolygons,
                HasArcWalls = hasArcWalls
            };
        }
    }
}
