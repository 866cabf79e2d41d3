/*
 * Turns a dragged selection band into a multi-selection of nodes, lines, dimensions and openings,
 * and draws the 2D plan on each render pass. CompleteSelectionRectangle converts the band to world
 * coordinates and fills the shared _selectableItems list. SelectLinesAndOpeningsInRect then widens
 * that list, and ApplyMultiSelection hands it to the view model. OnRender draws the grid, walls,
 * previews and overlays in a fixed back-to-front order. DrawWalls reads the same _selectableItems
 * and _hoveredItem to highlight what is picked or under the cursor, and every drawing step maps
 * world points through WorldToScreen using _pixelsPerMm and _offset.
 */
using DaltaZo.Constants;
using DaltaZo.Core.Models;
using DaltaZo.Core.Services;
using DaltaZo.Helpers;
using DaltaZo.Models;
using DaltaZo.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DaltaZo.Views
{
    public partial class CadCanvas : Canvas
    {
        /// <summary>
        /// Takes the band's release point in screen pixels; the other corner comes from
        /// _bandSelectionStart. With no band in progress nothing happens at all, including no
        /// release of mouse capture.
        /// </summary>
        void CompleteSelectionRectangle(Point endPoint)
        {
            if (!_bandSelectionStart.HasValue) return;
            // Without a view model or an open project the selection is left untouched, but the
            // band is still cleared and capture released below.
            if (DataContext is MainViewModel m and not null && m.CurrentProject is not null)
            {
                Guid planeId = GetActivePlaneId(m.CurrentProject);

                // Screen to world: subtract the origin offset _offset and divide by the scale _pixelsPerMm. Y
                // is negated because world Y points up, so this inverts WorldToScreen.
                double x1 = (_bandSelectionStart.Value.X - _offset.X) / _pixelsPerMm;
                double x2 = (endPoint.X - _offset.X) / _pixelsPerMm;
                double y1 = (_offset.Y - _bandSelectionStart.Value.Y) / _pixelsPerMm;
                double y2 = (_offset.Y - endPoint.Y) / _pixelsPerMm;

                // Normalising the corners lets the band be dragged in any direction and still give
                // a minimum below each maximum.
                double minX = Math.Min(x1, x2);
                double maxX = Math.Max(x1, x2);
                double minY = Math.Min(y1, y2);
                double maxY = Math.Max(y1, y2);

                // Each band replaces the previous multi-selection instead of adding to it.
                _selectableItems.Clear();

                foreach (var n in m.CurrentProject.Nodes)
                {
                    if (IsPlaneMatch(n.PlaneId, planeId, m.CurrentProject))
                    {
                        // Bounds are inclusive, so a node lying exactly on the band's edge is
                        // selected.
                        if (n.X >= minX && n.X <= maxX && n.Y >= minY && n.Y <= maxY)
                        {
                            _selectableItems.Add(n);
                        }
                    }
                }

                // A line counts as enclosed when both its end nodes were picked above. An arc is
                // judged here by its end nodes alone; its curve is tested later in
                // SelectLinesAndOpeningsInRect. No Contains check is needed because the list holds
                // only nodes at this point and each line is seen once.
                var lines = GetActivePlaneLines(m.CurrentProject);
                foreach (var l in lines)
                {
                    if (l.StartNode != null && l.EndNode != null)
                    {
                        if (_selectableItems.Contains(l.StartNode) && _selectableItems.Contains(l.EndNode))
                        {
                            _selectableItems.Add(l);
                        }
                    }
                }

                // A dimension needs both its start and end points inside the band, with inclusive
                // bounds, and must be on the active plane.
                var dims = m.CurrentProject.Dimensions;
                foreach (var d in dims)
                {
                    if (IsPlaneMatch(d.PlaneId, planeId, m.CurrentProject))
                    {
                        if (d.StartX >= minX && d.StartX <= maxX && d.StartY >= minY && d.StartY <= maxY &&
                            d.EndX >= minX && d.EndX <= maxX && d.EndY >= minY && d.EndY <= maxY)
                        {
                            _selectableItems.Add(d);
                        }
                    }
                }

                // This second pass widens the selection to lines and openings that merely cross
                // the band. It also publishes the result to the view model.
                SelectLinesAndOpeningsInRect(m, minX, maxX, minY, maxY);
            }

            // Reached whenever a band existed, so the band is cleared and its rectangle disappears
            // on the redraw.
            _bandSelectionStart = null;
            ReleaseMouseCapture();
            InvalidateVisual();
        }

        /// <summary>
        /// Adds to _selectableItems each active-plane line with both end nodes that touches or
        /// crosses the world rectangle, plus each of its openings that does, then calls
        /// ApplyMultiSelection. Arcs are recognised by TryGetArcMetrics and tested through sampled
        /// points. Other lines are tested as one straight segment between their nodes.
        /// </summary>
        void SelectLinesAndOpeningsInRect(MainViewModel viewModel, double minX, double maxX, double minY, double maxY)
        {
            if (viewModel.CurrentProject == null) return;

            var projectLines = GetActivePlaneLines(viewModel.CurrentProject);
            // Rect(Point, Point) orders its corners itself. Because the bounds are already in
            // world units, its Top is the smaller world Y.
            var selectionRect = new Rect(new Point(minX, minY), new Point(maxX, maxY));

            foreach (var line in projectLines)
            {
                if (line.StartNode != null && line.EndNode != null)
                {
                    if (line.TryGetArcMetrics(out var m))
                    {
                        // ArcGeometryHelper.SampleArcPoints flattens the arc into a polyline, and
                        // the band hits the arc if any chord of that polyline touches the
                        // rectangle.
                        var pts = ArcGeometryHelper.SampleArcPoints(in m, 0, 6, true, true);
                        if (IsPolylineIntersectingRect(pts, selectionRect))
                        {
                            // The Contains check keeps a line already added as enclosed from
                            // appearing twice.
                            if (!_selectableItems.Contains(line))
                            {
                                _selectableItems.Add(line);
                            }
                        }

                        if (line.Openings != null && line.Openings.Count > 0)
                        {
                            foreach (var opening in line.Openings)
                            {
                                // The opening's span is clamped to the arc length. An opening at
                                // 900 with width 1200 on an arc 1500 long therefore covers 900 to
                                // 1500, with its midpoint at 1200.
                                double start = Math.Clamp(opening.DistanceFromStart, 0, m.ArcLength);
                                double end = Math.Clamp(opening.DistanceFromStart + opening.Width, 0, m.ArcLength);

                                // The span along the arc is approximated by two chords through its
                                // start, middle and end, so the test follows the curve without
                                // sampling it finely.
                                Point ptA = m.GetPointAtDistance(start, 0);
                                Point ptB = m.GetPointAtDistance((start + end) * 0.5, 0);
                                Point ptC = m.GetPointAtDistance(end, 0);

                                if (IsSegmentIntersectingRect(ptA, ptB, selectionRect) || 
                                    IsSegmentIntersectingRect(ptB, ptC, selectionRect))
                                {
                                    if (!_selectableItems.Contains(opening))
                                    {
                                        _selectableItems.Add(opening);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Straight lines use their node positions directly as world coordinates.
                        var p1 = new Point(line.StartNode.X, line.StartNode.Y);
                        var p2 = new Point(line.EndNode.X, line.EndNode.Y);

                        if (IsSegmentIntersectingRect(p1, p2, selectionRect))
                        {
                            if (!_selectableItems.Contains(line))
                            {
                                _selectableItems.Add(line);
                            }
                        }

                        if (line.Openings != null && line.Openings.Count > 0)
                        {
                            // Openings are placed by walking DistanceFromStart along the unit
                            // direction from the start node. With nodes at (0, 0) and (3000, 0),
                            // an opening at 1000 with width 900 spans (1000, 0) to (1900, 0).
                            double totalDx = p2.X - p1.X;
                            double totalDy = p2.Y - p1.Y;
                            double totalLength = Math.Sqrt(totalDx * totalDx + totalDy * totalDy);

                            // Lines of length 0.1 or less skip the opening test, which keeps the
                            // division by the length away from zero.
                            if (totalLength > 0.1)
                            {
                                double uxTotal = totalDx / totalLength;
                                double uyTotal = totalDy / totalLength;

                                foreach (var op in line.Openings)
                                {
                                    Point hp1 = new Point(p1.X + uxTotal * op.DistanceFromStart, p1.Y + uyTotal * op.DistanceFromStart);
                                    Point hp2 = new Point(p1.X + uxTotal * (op.DistanceFromStart + op.Width), p1.Y + uyTotal * (op.DistanceFromStart + op.Width));

                                    if (IsSegmentIntersectingRect(hp1, hp2, selectionRect))
                                    {
                                        if (!_selectableItems.Contains(op))
                                        {
                                            _selectableItems.Add(op);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Runs once after both passes, so the view model receives the finished set.
            ApplyMultiSelection(viewModel);
        }

        /// <summary>
        /// Returns true as soon as one consecutive pair of points forms a segment touching the
        /// rectangle. A list with fewer than two points has no segments and gives false.
        /// </summary>
        static bool IsPolylineIntersectingRect(IReadOnlyList<Point> polyline, Rect rect)
        {
            for (int i = 0; i < polyline.Count - 1; i++)
            {
                if (IsSegmentIntersectingRect(polyline[i], polyline[i + 1], rect)) return true;
            }
            return false;
        }

        static bool IsSegmentIntersectingRect(Point p1, Point p2, Rect rect)
        {
            // Rect.Contains includes the edges, so an endpoint on the border counts. A segment
            // lying wholly inside crosses no edge and is caught only here.
            if (rect.Contains(p1) || rect.Contains(p2)) return true;

            // A segment whose bounding box misses the rectangle cannot meet it, so the exact edge
            // tests run only for near cases.
            Rect boundingBox = new Rect(p1, p2);
            if (!rect.IntersectsWith(boundingBox)) return false;

            Point topLeft = new Point(rect.Left, rect.Top);
            Point topRight = new Point(rect.Right, rect.Top);
            Point bottomRight = new Point(rect.Right, rect.Bottom);
            Point bottomLeft = new Point(rect.Left, rect.Bottom);

            // Both endpoints are outside at this point, so the segment touches the rectangle only
            // if it meets one of the four edges, taken as a closed loop of corners.
            return AreSegmentsIntersecting(p1, p2, topLeft, topRight) ||
                   AreSegmentsIntersecting(p1, p2, topRight, bottomRight) ||
                   AreSegmentsIntersecting(p1, p2, bottomRight, bottomLeft) ||
                   AreSegmentsIntersecting(p1, p2, bottomLeft, topLeft);
        }

        /// <summary>
        /// Decides whether segments p1-p2 and q1-q2 meet, with touching counted as meeting. Each
        /// orientation tells on which side of one segment's line an endpoint of the other segment
        /// lies.
        /// </summary>
        static bool AreSegmentsIntersecting(Point p1, Point p2, Point q1, Point q2)
        {
            double o1 = GetOrientation(q1, q2, p1);
            double o2 = GetOrientation(q1, q2, p2);
            double o3 = GetOrientation(p1, p2, q1);
            double o4 = GetOrientation(p1, p2, q2);

            // A proper crossing needs each segment's endpoints to lie on strictly opposite sides
            // of the other segment's line.
            if (o1 > 0 && o2 < 0 || o1 < 0 && o2 > 0)
            {
                if (o3 > 0 && o4 < 0 || o3 < 0 && o4 > 0) return true;
            }

            // An orientation near zero means the point is collinear, and it then touches only if
            // it also lies within the other segment's extent. The tolerance applies to the cross
            // product, which is in squared world units, not to a distance.
            if (Math.Abs(o1) < 1e-6 && IsPointOnSegment(q1, q2, p1)) return true;
            if (Math.Abs(o2) < 1e-6 && IsPointOnSegment(q1, q2, p2)) return true;
            if (Math.Abs(o3) < 1e-6 && IsPointOnSegment(p1, p2, q1)) return true;
            if (Math.Abs(o4) < 1e-6 && IsPointOnSegment(p1, p2, q2)) return true;

            return false;
        }

        /// <summary>
        /// Returns twice the signed area of triangle a, b, c: positive when c lies counterclockwise
        /// from a to b with Y up, negative when clockwise, and zero when collinear. For a (0, 0), b
        /// (1, 0) and c (0, 1) it is 1 * 1 - 0 * 0 = 1.
        /// </summary>
        static double GetOrientation(Point a, Point b, Point c)
        {
            return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        }

        /// <summary>
        /// Only checks that c falls inside the bounding box of a and b, widened by 1e-6. It answers
        /// the on-segment question only because callers have already found c to be collinear.
        /// </summary>
        static bool IsPointOnSegment(Point a, Point b, Point c)
        {
            return c.X >= Math.Min(a.X, b.X) - 1e-6 && c.X <= Math.Max(a.X, b.X) + 1e-6 &&
                   c.Y >= Math.Min(a.Y, b.Y) - 1e-6 && c.Y <= Math.Max(a.Y, b.Y) + 1e-6;
        }

        void ApplyMultiSelection(MainViewModel viewModel)
        {
            // The flag _isRewiringSelection is held true while the inspector updates, then restored to its earlier
            // value rather than to false. This way a nested call leaves the outer setting intact,
            // and finally restores it even if the update throws.
            bool wasRewiringSelection = _isRewiringSelection;
            _isRewiringSelection = true;
            try
            {
                // The view model receives the shared list and a callback that clears it; what it
                // keeps or clears is decided on its side.
                viewModel.UpdateMultiSelectionInspector(_selectableItems, () => _selectableItems.Clear());
            }
            finally
            {
                _isRewiringSelection = wasRewiringSelection;
            }
            // Redraws so DrawWalls can highlight the new selection.
            InvalidateVisual();
        }
        /// <summary>
        /// World to screen: scale by _pixelsPerMm, shift by _offset and flip Y. With _pixelsPerMm 0.5 and _offset (400, 300),
        /// world (200, 100) maps to (500, 250).
        /// </summary>
        Point WorldToScreen(Point world) => new Point(world.X * _pixelsPerMm + _offset.X, _offset.Y - world.Y * _pixelsPerMm);
        /// <summary>
        /// Draws back to front, so later calls paint over earlier ones. The grid is at the bottom,
        /// then the plan, previews, guides, the snap marker and the selection band, with the grid
        /// scale label on top.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // _angularIcons is emptied at the start of every render pass.
            _angularIcons.Clear();

            double width = base.ActualWidth;
            double height = base.ActualHeight;
            // A canvas with no size yet draws nothing beyond the base background.
            if (!(width <= 0.0) && !(height <= 0.0))
            {
                // DrawGrid also supplies the world spacing of grid cells, which the scale label at
                // the end reports.
                this.DrawGrid(dc, width, height, out double gridStep);
                // Walls, contour area labels and the arc tool preview need an open project. The
                // overlays after this block are drawn either way.
                if (base.DataContext is MainViewModel m and not null && m.CurrentProject is not null)
                {
                    this.DrawWalls(dc, m, width, height);
                    this.DrawContourAreaLabels(dc);
                    this.RenderArcToolPreview(dc, m);
                }

                this.DrawVerticalGuides(dc, width, height);
                this.DrawArcPreviewAtCursor(dc, width, height);
                this.HandleDimensionToolInteraction(dc);
                this.DrawSnapMarker(dc);
                DrawAreaSelection(dc);
                this.DrawGridScaleLabel(dc, width, height, gridStep);
            }
        }

        void DrawGrid(DrawingContext dc, double width, double height, out double step)
        {
            step = 100.0;
            double pixelStep = step * _pixelsPerMm;
            // Scale the world step so a grid cell lands between 20 and 100 pixels: multiply by 5
            // while it is too fine, otherwise halve while it is too coarse. With _pixelsPerMm 0.05, 100
            // units is 5 px and becomes 500 units at 25 px. With _pixelsPerMm 2, 200 px halves once to 50
            // units at 100 px. _pixelsPerMm must be positive or this loop never ends.
            while (pixelStep < 20.0)
            {
                step *= 5.0;
                pixelStep = step * _pixelsPerMm;
            }

            while (pixelStep > 100.0)
            {
                step /= 2.0;
                pixelStep = step * _pixelsPerMm;
            }
            // The step is worked out before this check, so the out value is valid for the scale
            // label even when the grid is hidden.
            if (DataContext is MainViewModel vm && !vm.IsGridVisible) return;

            Pen minorPen = new Pen(new SolidColorBrush(Color.FromRgb(240, 245, 250)), 1.0);
            Pen mediumPen = new Pen(new SolidColorBrush(Color.FromRgb(215, 230, 245)), 1.0);
            Pen majorPen = new Pen(new SolidColorBrush(Color.FromRgb(185, 210, 235)), 1.5);
            // Every tenth grid line is major and every fifth is medium. With a step of 100, lines
            // at world multiples of 1000 get the major pen, and the remaining multiples of 500 get
            // the medium one.
            long majorInterval = (long)Math.Round(step * 10.0);
            long mediumInterval = (long)Math.Round(step * 5.0);
            // The remainder puts the first line at or left of the screen edge, on a line that
            // passes through the world origin. With _offset.X 430 and a 50 px cell, lines fall at 30,
            // 80, ... 430. A negative _offset.X gives a negative remainder, which only starts the run
            // off-screen.
            double startX = _offset.X % (step * _pixelsPerMm);
            double startY = _offset.Y % (step * _pixelsPerMm);
            for (double x = startX; x < width; x += step * _pixelsPerMm)
            {
                // The screen X is mapped back to a world coordinate and its absolute value taken,
                // so lines left of the origin are classed like their mirror images. With _offset.X
                // 430, _pixelsPerMm 0.5 and step 100, x 30 gives 800 and a minor line, while x 180
                // gives 500 and a medium line.
                long worldX = (long)Math.Round(Math.Abs((x - _offset.X) / _pixelsPerMm));
                Pen linePen = ((worldX % majorInterval == 0L) ? majorPen : ((worldX % mediumInterval == 0L) ? mediumPen : minorPen));
                dc.DrawLine(linePen, new Point(x, 0.0), new Point(x, height));
            }

            double y = startY;
            while (y < height)
            {
                // Rows use _offset.Y minus y because world Y grows upward while screen Y grows
                // downward.
                long worldY = (long)Math.Round(Math.Abs((_offset.Y - y) / _pixelsPerMm));
                Pen linePen = ((worldY % majorInterval == 0L) ? majorPen : ((worldY % mediumInterval == 0L) ? mediumPen : minorPen));
                dc.DrawLine(linePen, new Point(0.0, y), new Point(width, y));
                y += step * _pixelsPerMm;
            }

            // The world axes are drawn after the grid so they stay visible: the vertical line
            // marks world X 0 and the horizontal one marks world Y 0.
            dc.DrawLine(new Pen(Brushes.IndianRed, 1.0), new Point(_offset.X, 0.0), new Point(_offset.X, height));
            dc.DrawLine(new Pen(Brushes.SeaGreen, 1.0), new Point(0.0, _offset.Y), new Point(width, _offset.Y));
        }

        /// <summary>
        /// Draws the given lines as a faint translucent layer with dashed outlines, dotted
        /// centerlines and small node dots. Lines with no entry in polygons are skipped in both
        /// passes.
        /// </summary>
        void DrawUnderlayLines(DrawingContext dc, List<LineModel> lines, Dictionary<Guid, Wall2DPolygonInfo> polygons, double width, double height)
        {
            if (lines.Count == 0)
            {
                return;
            }

            // All underlay polygons go into one group filled in a single call with the Nonzero
            // rule. Where polygons overlap, the translucent fill is therefore applied once instead
            // of darkening.
            var projectStrokesGeom = new GeometryGroup { FillRule = FillRule.Nonzero };
            Brush projectStrokesFill = new SolidColorBrush(Color.FromArgb(32, 130, 150, 175));

            Pen projectStrokesStroke = new Pen(new SolidColorBrush(Color.FromArgb(120, 120, 140, 165)), 1.0)
            {
                DashStyle = DashStyles.Dash
            };

            Pen projectStrokesCenterline = new Pen(new SolidColorBrush(Color.FromArgb(90, 140, 155, 175)), 0.8)
            {
                DashStyle = DashStyles.Dot
            };

            Brush projectNodeFill = new SolidColorBrush(Color.FromArgb(140, 255, 255, 255));
            Pen projectNodeStroke = new Pen(new SolidColorBrush(Color.FromArgb(150, 110, 130, 155)), 1.2);

            // A node shared by several lines is drawn once, keyed by its Id.
            var processedNodes = new HashSet<Guid>();

            foreach (var line in lines)
            {
                if (!polygons.TryGetValue(line.Id, out Wall2DPolygonInfo polyInfo))
                {
                    continue;
                }

                foreach (var segment in GetPolygonSegments(polyInfo))
                {
                    double a2 = segment.Item1;
                    double b2 = segment.Item2;
                    
                    StreamGeometry subPolyGeom = GetPolygonSegmentGeometry(polyInfo, a2, b2);
                    projectStrokesGeom.Children.Add(subPolyGeom);
                }
            }

            if (projectStrokesGeom.Children.Count > 0)
            {
                dc.DrawGeometry(projectStrokesFill, null, projectStrokesGeom);
            }

            // Outlines, centerlines and nodes are drawn in a second pass so they sit on top of the
            // merged fill.
            foreach (var line in lines)
            {
                if (polygons.TryGetValue(line.Id, out Wall2DPolygonInfo polyInfo))
                {
                    foreach (var segment in GetPolygonSegments(polyInfo))
                    {
                        double a2 = segment.Item1;
                        double b2 = segment.Item2;
                        DrawPolygonSegmentStroke(dc, projectStrokesStroke, polyInfo, a2, b2);
                    }

                    DrawPolygonCenterline(dc, projectStrokesCenterline, polyInfo);

                    foreach (var node in new NodeModel[] { line.StartNode, line.EndNode })
                    {
                        if (node != null && processedNodes.Add(node.Id))
                        {
                            Point pt = WorldToScreen(new Point(node.X, node.Y));
                            // Nodes outside the visible area are not drawn; width and height are
                            // used only for this culling.
                            if (pt.X >= 0 && pt.X <= width && pt.Y >= 0 && pt.Y <= height)
                            {
                                dc.DrawEllipse(projectNodeFill, projectNodeStroke, pt, 3.5, 3.5);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws the plan: the underlay first, then active-plane wall fills, outlines, openings and
        /// constraint badges, and finally nodes on top. Selection and hover come from
        /// viewModel.SelectedItem, the band list _selectableItems and _hoveredItem.
        /// </summary>
        void DrawWalls(DrawingContext dc, MainViewModel viewModel, double width, double height)
        {
            var project = viewModel.CurrentProject;
            if (project == null) return;

            // Polygons are built once per render for the whole project and looked up by line Id.
            // Both the underlay and the active plane use them.
            var polygons = BuildProjectWallPolygons(project);
            var projectLines = GetUnderlayLines(project);

            DrawUnderlayLines(dc, projectLines, polygons, width, height);

            Guid planeId = GetActivePlaneId(project);
            var activePlaneLines = GetActivePlaneLines(project);

            var wallGeom = new GeometryGroup { FillRule = FillRule.Nonzero };
            var balconyGeom = new GeometryGroup { FillRule = FillRule.Nonzero };
            var glassGeom = new GeometryGroup { FillRule = FillRule.Nonzero };
            var contourGeom = new GeometryGroup { FillRule = FillRule.Nonzero };

            var wallFill = (SolidColorBrush)ProjectConstants.GetBrush(ProjectConstants.Color2DWallNormal, 100);
            var balconyFill = (SolidColorBrush)ProjectConstants.GetBrush(ProjectConstants.Color2DBalconyRailing, 65);
            var glassFill = new SolidColorBrush(Color.FromArgb(95, 100, 195, 245));

            var contourFillColor = (SolidColorBrush)ProjectConstants.GetBrush(ProjectConstants.Color2DActiveContour, 145);
            var selectedWallFill = (SolidColorBrush)ProjectConstants.GetBrush(ProjectConstants.Color2DWallSelected, 115);
            var hoverWallFill = (SolidColorBrush)ProjectConstants.GetBrush(ProjectConstants.Color2DWallHovered, 115);

            Brush selectedBrush = ProjectConstants.GetBrush(ProjectConstants.Color2DWallSelected, 255);
            Brush hoverBrush = ProjectConstants.GetBrush(ProjectConstants.Color2DWallHovered, 255);

            var activeContourBrush = (SolidColorBrush)ProjectConstants.GetBrush(ProjectConstants.Color2DActiveContour, 255);
            Brush normalBalconyFill = ProjectConstants.GetBrush(ProjectConstants.Color2DBalconyRailing, 255);
            Brush normalNodeFill = ProjectConstants.GetBrush(ProjectConstants.Color2DNodeNormal, 255);

            var wallPen = new Pen(ProjectConstants.GetBrush(ProjectConstants.Color2DWallNormal, 200), 1.0);
            var balconyPen = new Pen(ProjectConstants.GetBrush(ProjectConstants.Color2DBalconyRailing, 235), 1.3);
            var contourPen = new Pen(activeContourBrush, 1.5);

            var selectedPen = new Pen(selectedBrush, 1.5);
            var hoverPen = new Pen(hoverBrush, 1.5);

            // First pass, fills. Selected and hovered segments are drawn at once with their own
            // fill and pen. Every other segment joins one of four groups, so each style is filled
            // in a single call after the loop.
            foreach (var line in activePlaneLines)
            {
                if (!polygons.TryGetValue(line.Id, out Wall2DPolygonInfo polyInfo))
                {
                    continue;
                }

                bool isContourMember = viewModel.SelectedItem is ContourModel c0 && c0.Lines.Contains(line);
                bool isSelectedContour = (viewModel.IsContourBuildModeActive && viewModel.SelectedItem is ContourModel c1 && c1.Lines.Contains(line)) || isContourMember;

                bool isHoverLine = ReferenceEquals(_hoveredItem, line);
                // A line picked by the band counts as selected just like the view model's single
                // selection.
                bool isSelectedLine = ReferenceEquals(viewModel.SelectedItem, line) || _selectableItems.Contains(line);

                foreach (var segment in GetPolygonSegments(polyInfo))
                {
                    double a2 = segment.Item1;
                    double b2 = segment.Item2;

                    StreamGeometry subPolyGeom = GetPolygonSegmentGeometry(polyInfo, a2, b2);

                    // Priority is selected, then hovered, then member of the selected contour,
                    // then balcony railing (split into tempered glass and other styles), then
                    // plain wall.
                    if (isSelectedLine)
                    {
                        dc.DrawGeometry(selectedWallFill, selectedPen, subPolyGeom);
                    }
                    else if (isHoverLine)
                    {
                        dc.DrawGeometry(hoverWallFill, hoverPen, subPolyGeom);
                    }
                    else if (isSelectedContour)
                    {
                        contourGeom.Children.Add(subPolyGeom);
                    }
                    else if (line.IsBalconyRailing)
                    {
                        if (line.RailingStyle == BalconyRailingStyle.TemperedGlass)
                        {
                            glassGeom.Children.Add(subPolyGeom);
                        }
                        else
                        {
                            balconyGeom.Children.Add(subPolyGeom);
                        }
                    }
                    else
                    {
                        wallGeom.Children.Add(subPolyGeom);
                    }
                }
            }

            if (wallGeom.Children.Count > 0)
            {
                dc.DrawGeometry(wallFill, null, wallGeom);
            }
            if (balconyGeom.Children.Count > 0)
            {
                dc.DrawGeometry(balconyFill, null, balconyGeom);
            }
            if (glassGeom.Children.Count > 0)
            {
                dc.DrawGeometry(glassFill, null, glassGeom);
            }
            if (contourGeom.Children.Count > 0)
            {
                dc.DrawGeometry(contourFillColor, null, contourGeom);
            }

            // Second pass, outlines and decorations. These are drawn over all the fills, using the
            // same priority to choose the pen.
            foreach (var line in activePlaneLines)
            {
                if (!polygons.TryGetValue(line.Id, out Wall2DPolygonInfo polyInfo))
                {
                    continue;
                }

                bool isContourMember = viewModel.SelectedItem is ContourModel c0 && c0.Lines.Contains(line);
                bool isSelectedContour = (viewModel.IsContourBuildModeActive && viewModel.SelectedItem is ContourModel c1 && c1.Lines.Contains(line)) || isContourMember;

                bool isHoverLine = ReferenceEquals(_hoveredItem, line);
                bool isSelectedLine = ReferenceEquals(viewModel.SelectedItem, line) || _selectableItems.Contains(line);

                var outlinePen = line.IsBalconyRailing ? balconyPen : wallPen;
                var actualPen = isSelectedLine ? selectedPen : isHoverLine ? hoverPen : isSelectedContour ? contourPen : outlinePen;

                foreach (var segment in GetPolygonSegments(polyInfo))
                {
                    double a2 = segment.Item1;
                    double b2 = segment.Item2;
                    DrawPolygonSegmentStroke(dc, actualPen, polyInfo, a2, b2);
                }

                // Railings get a pattern instead of openings; openings are drawn only for
                // non-railing lines below.
                if (line.IsBalconyRailing)
                {
                    Brush brushFill = isSelectedLine ? selectedBrush : (isHoverLine ? hoverBrush : normalBalconyFill);
                    DrawBalconyRailingPattern(dc, polyInfo, brushFill);
                }

                // The axis endpoints on screen are used only by the constraint badge.
                Point p1 = WorldToScreen(polyInfo.StartAxis);
                Point p2 = WorldToScreen(polyInfo.EndAxis);

                // Selected and hovered centerlines are 2 px wide in the highlight colour; others
                // are a thin translucent grey.
                Pen stroke = isSelectedLine ? new Pen(selectedBrush, 2.0) : (isHoverLine ? new Pen(hoverBrush, 2.0) : new Pen(new SolidColorBrush(Color.FromArgb(160, 120, 120, 120)), 1.0));
                DrawPolygonCenterline(dc, stroke, polyInfo);

                if (!line.IsBalconyRailing)
                {
                    DrawPolygonIntegratedOpeningsFast(dc, viewModel, line, polyInfo, selectedBrush, hoverBrush);
                }

                if (viewModel.AreConstraintsVisible)
                {
                    DrawConstraintBadge(dc, line, activePlaneLines, p1, p2);
                }
            }

            // Active-plane nodes are drawn last so they sit above walls and openings. A selected
            // node is 10 px with a black 2 px ring, a hovered one is 9 px, and others are 8 px
            // with a white ring.
            if (project.Nodes != null)
            {
                foreach (var n in project.Nodes)
                {
                    if (IsPlaneMatch(n.PlaneId, planeId, project))
                    {
                        Point pt = WorldToScreen(new Point(n.X, n.Y));
                        if (pt.X >= 0 && pt.X <= width && pt.Y >= 0 && pt.Y <= height)
                        {
                            bool isHoverNode = ReferenceEquals(_hoveredItem, n);
                            bool isSelectedNode = ReferenceEquals(viewModel.SelectedItem, n) || _selectableItems.Contains(n);
                            Brush nodeBrush = isSelectedNode ? selectedBrush : isHoverNode ? hoverBrush : normalNodeFill;
                            var nodePen = new Pen(isSelectedNode ? Brushes.Black : Brushes.White, isSelectedNode ? 2.0 : 1.5);
                            double size = isSelectedNode ? 10.0 : (isHoverNode ? 9.0 : 8.0);
                            dc.DrawEllipse(nodeBrush, nodePen, pt, size / 2.0, size / 2.0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws each opening of a straight wall as a quad across the wall thickness that hides the
        /// wall fill, with jambs, faces and a symbol for its type. Arc walls are passed to
        /// DrawPolygonIntegratedOpeningForArc. Nothing is drawn for walls of length 0.1 or less.
        /// </summary>
        void DrawPolygonIntegratedOpeningsFast(DrawingContext dc, MainViewModel viewModel, LineModel line, Wall2DPolygonInfo polyInfo, Brush selectedBrush, Brush hoverBrush)
        {
            if (polyInfo.Length <= 0.1 || line.Openings == null) return;

            foreach (var op in line.Openings)
            {
                if (polyInfo.IsArc)
                {
                    DrawPolygonIntegratedOpeningForArc(dc, viewModel, polyInfo, op, selectedBrush, hoverBrush);
                }
                else
                {
                    // Clamping to the wall length trims openings that run past either end. An
                    // opening lying wholly beyond the end clamps to a zero span and is skipped by
                    // the check below, as is any span of 0.5 or less.
                    double start = Math.Clamp(op.DistanceFromStart, 0, polyInfo.Length);
                    double end = Math.Clamp(op.DistanceFromStart + op.Width, 0, polyInfo.Length);

                    if (end - start <= 0.5) continue;

                    // The four corners run start-plus, start-minus, end-minus, end-plus. So p1-p2
                    // and p3-p4 cross the wall at the two ends, while p1-p4 and p2-p3 follow its
                    // faces.
                    Point p1 = WorldToScreen(GetPointAt(polyInfo, start, polyInfo.OffsetPlus));
                    Point p2 = WorldToScreen(GetPointAt(polyInfo, start, polyInfo.OffsetMinus));
                    Point p3 = WorldToScreen(GetPointAt(polyInfo, end, polyInfo.OffsetMinus));
                    Point p4 = WorldToScreen(GetPointAt(polyInfo, end, polyInfo.OffsetPlus));

                    var openingGeom = new StreamGeometry();
                    using (StreamGeometryContext ctx = openingGeom.Open())
                    {
                        ctx.BeginFigure(p1, isFilled: true, isClosed: true);
                        ctx.LineTo(p2, isStroked: true, isSmoothJoin: false);
                        ctx.LineTo(p3, isStroked: true, isSmoothJoin: false);
                        ctx.LineTo(p4, isStroked: true, isSmoothJoin: false);
                    }
                    // Freezing makes the geometry read-only, so WPF need not track changes to it;
                    // it is not altered after this.
                    openingGeom.Freeze();

                    bool isHoverOp = ReferenceEquals(_hoveredItem, op);
                    bool isSelectedOp = ReferenceEquals(viewModel.SelectedItem, op) || _selectableItems.Contains(op);

                    Brush bgBrush = isSelectedOp
                        ? ProjectConstants.GetBrush(ProjectConstants.Color2DWallSelected, 95)
                        : (isHoverOp ? ProjectConstants.GetBrush(ProjectConstants.Color2DWallHovered, 95) : Brushes.White);

                    // The background is painted over the wall fill drawn earlier. It is white
                    // unless the opening is selected or hovered.
                    dc.DrawGeometry(bgBrush, null, openingGeom);

                    Pen borderPen = new Pen(isSelectedOp ? selectedBrush : (isHoverOp ? hoverBrush : Brushes.Black), (isSelectedOp || isHoverOp) ? 2.2 : 1.0);
                    dc.DrawLine(borderPen, p1, p2);
                    dc.DrawLine(borderPen, p3, p4);

                    var centerPen = new Pen(new SolidColorBrush(Color.FromArgb(140, 160, 175, 190)), 0.8);
                    dc.DrawLine(centerPen, p1, p4);
                    dc.DrawLine(centerPen, p2, p3);

                    // offCenter is the midline between the two faces and thickness is the distance
                    // between them, both as offsets across the wall.
                    double offCenter = (polyInfo.OffsetPlus + polyInfo.OffsetMinus) * 0.5;
                    double thickness = polyInfo.OffsetPlus - polyInfo.OffsetMinus;

                    Point centerP1 = WorldToScreen(GetPointAt(polyInfo, start, offCenter));
                    Point centerP2 = WorldToScreen(GetPointAt(polyInfo, end, offCenter));

                    switch (op.Type)
                    {
                        case OpeningType.Window:
                            // A window shows two parallel panes, each a sixth of the thickness
                            // from the midline. With offsets +120 and -120, the thickness is 240
                            // and the panes sit at offCenter ±40.
                            double offset = thickness / 6.0;
                            Point wp1 = WorldToScreen(GetPointAt(polyInfo, start, offCenter + offset));
                            Point wp2 = WorldToScreen(GetPointAt(polyInfo, end, offCenter + offset));
                            Point wp3 = WorldToScreen(GetPointAt(polyInfo, start, offCenter - offset));
                            Point wp4 = WorldToScreen(GetPointAt(polyInfo, end, offCenter - offset));
                            Pen windowPen = new Pen(Brushes.DodgerBlue, 1.0);
                            dc.DrawLine(windowPen, wp1, wp2);
                            dc.DrawLine(windowPen, wp3, wp4);
                            break;

                        // The door symbol is placed from the midline points at the opening's start
                        // and end.
                        case OpeningType.Door:
                            DrawDoorSymbol(dc, op, centerP1, centerP2);
                            break;

                        // A gate is drawn as a dashed cross between opposite corners. Other
                        // opening types get only the background and borders.
                        case OpeningType.Gate:
                            Pen gatePen = new Pen(Brushes.Gray, 1.0) { DashStyle = DashStyles.Dash };
                            dc.DrawLine(gatePen, p1, p3);
                            dc.DrawLine(gatePen, p2, p4);
                            break;
                    }
                }
            }
        }
    }
}
