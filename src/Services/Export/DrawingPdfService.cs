/*
 * Renders a masonry project into printable PDF sheets with PDFsharp. It produces three kinds of
 * output: a single-page architectural plan of walls, openings, room areas and dimensions;
 * per-plane, per-course block plans, each followed by schedule pages that merge numbered blocks by
 * specification; and wall elevation sheets whose unlabeled blocks are explained in a two-column
 * list. Plan exports map model coordinates to page points through a padded bounding box, one
 * uniform scale and a flipped Y axis. BuildCourseSchedule produces both the numbers drawn on a
 * course plan and the rows of its schedule, so the two agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DaltaZo.Constants;
using DaltaZo.Core.Models;
using DaltaZo.Helpers;
using DaltaZo.Models;
using DaltaZo.Services.Cad2D;
using DaltaZo.Services.Rendering3D;
using DaltaZo.ViewModels;
using DaltaZo.Views;
using PdfSharp;
using PdfSharp.Pdf;
using PdfSharp.Drawing;

namespace DaltaZo.Services.Export
{
    /// <summary>
    /// Every member is static and no field holds data between calls: each export creates its own
    /// PdfDocument, fonts, pens and brushes. BuildCourseSchedule does write default wall marks into
    /// the project's lines.
    /// </summary>
    public static class DrawingPdfService
    {
        /// <summary>
        /// Full turn, used to fold angle differences into the range 0 to 2π before they are
        /// compared with an expected sweep.
        /// </summary>
        private const double TwoPi = 2.0 * Math.PI;
        /// <summary>
        /// Opening angle of a drawn door leaf, 38° from the wall line. DrawDoorSwing draws the leaf
        /// at this angle and its swing arc from 0° up to it.
        /// </summary>
        private const double DoorSwingAngleRad = 38.0 * Math.PI / 180.0;

        /// <summary>
        /// PDFsharp's Core build finds no fonts by itself: the sheets' fonts come from the fonts
        /// installed on the machine.
        /// </summary>
        static DrawingPdfService() => SystemFontResolver.Install();

        /// <summary>
        /// 导出建筑平面图：墙体、门窗开口、房间面积与尺寸标注
        /// </summary>
        private static void ExportArchitecturalPlanCore(string filePath, ProjectDocument project, string projectName)
        {
            // Min and Max below throw on an empty node sequence. A project with no nodes therefore
            // returns before any document is created, as does a failed license check, and no file
            // is written.
            if (project.Nodes == null || !project.Nodes.Any() || !LicenseGuard.IsActivated())
            {
                return;
            }

            PdfDocument document = new PdfDocument();
            document.Info.Title = "CAD纸质施工图";
            document.Info.Author = "PSB智能拼砌系统";

            XFont titleFont = new XFont("Microsoft YaHei", 15, XFontStyleEx.Regular);
            XFont headerFont = new XFont("Microsoft YaHei", 11, XFontStyleEx.Regular);
            XFont areaFont = new XFont("Microsoft YaHei", 11, XFontStyleEx.Regular);
            XFont dimensionFont = new XFont("Microsoft YaHei", 9, XFontStyleEx.Regular);

            // The whole plan goes on one landscape A4 page; a large project is only scaled down,
            // never split across pages.
            PdfPage page = document.AddPage();
            page.Size = PageSize.A4;
            page.Orientation = PageOrientation.Landscape;

            using (XGraphics canvas = XGraphics.FromPdfPage(page))
            {
                // Page layout in points: 35 of padding on every side and a 50-point band above the
                // drawing for the two header lines. On landscape A4 (about 842 × 595 points) this
                // leaves roughly 772 × 475 for the drawing.
                double padding = 35.0;
                double headerHeight = 50.0;
                double drawableWidth = Math.Max(100, page.Width.Point - padding * 2);
                double drawableHeight = Math.Max(100, page.Height.Point - padding * 2 - headerHeight);
                // Wall outlines come from the canvas helper as one polygon description per wall.
                // The same dictionary feeds both the extent calculation and the drawing loop
                // below.
                Dictionary<Guid, Wall2DPolygonInfo> wallPolygons = CadCanvas.BuildProjectWallPolygons(project);

                // The extent starts from the node positions only. Straight walls end on nodes, but
                // an arc wall can bulge past its end nodes, so the loop below widens the box by
                // each arc's bounding box plus the wall thickness.
                double minX = project.Nodes.Min(n => n.X);
                double minY = project.Nodes.Min(n => n.Y);
                double maxX = project.Nodes.Max(n => n.X);
                double maxY = project.Nodes.Max(n => n.Y);
                foreach (Wall2DPolygonInfo wall in wallPolygons.Values)
                {
                    if (wall.IsArc)
                    {
                        ArcCircleMetrics arc = wall.Arc;
                        Rect arcBBox = ArcGeometryHelper.GetArcBoundingBox(in arc, 0.0);
                        minX = Math.Min(minX, arcBBox.Left - wall.Line.Thickness);
                        maxX = Math.Max(maxX, arcBBox.Right + wall.Line.Thickness);
                        minY = Math.Min(minY, arcBBox.Top - wall.Line.Thickness);
                        maxY = Math.Max(maxY, arcBBox.Bottom + wall.Line.Thickness);
                    }
                }
                // A margin of 1800 model units is added on every side, keeping outer walls, their
                // dimension lines and area labels away from the page edge. The 2D plan export uses
                // 1200 instead.
                minX -= 1800;
                minY -= 1800;
                maxX += 1800;
                maxY += 1800;

                // Both extents are floored at 100, so a project whose nodes all coincide still
                // yields a finite scale instead of a division by zero.
                double bboxWidth = Math.Max(100, maxX - minX);
                double bboxHeight = Math.Max(100, maxY - minY);
                // One scale serves both axes so the plan is not distorted: the tighter axis
                // decides it and the other axis is centred. Example: an extent of 20000 × 12000 on
                // 772 × 475 gives min(0.0386, 0.0396) = 0.0386. The drawing is then 772 wide and
                // about 463 tall, and offsetY leaves about 6 points above and below.
                double scale = Math.Min(drawableWidth / bboxWidth, drawableHeight / bboxHeight);
                double drawingWidth = bboxWidth * scale;
                double drawingHeight = bboxHeight * scale;
                double offsetX = (drawableWidth - drawingWidth) * 0.5;
                double offsetY = (drawableHeight - drawingHeight) * 0.5;

                // Model Y points up while PDF Y points down, so the Y term is measured from the
                // bottom of the drawing area: y = minY lands on its lower edge and y = maxY on its
                // upper edge. X is only shifted by minX. Every wall, opening, area label and
                // dimension in this method goes through this mapping.
                XPoint Transform(double x, double y) =>
                    new XPoint(padding + offsetX + (x - minX) * scale, padding + headerHeight + offsetY + (drawingHeight - (y - minY) * scale));

                canvas.DrawString("项目：" + projectName, headerFont, XBrushes.Gray, new XRect(padding, padding, drawableWidth, 20), XStringFormats.TopLeft);
                canvas.DrawString("建筑平面施工图", titleFont, XBrushes.Black, new XRect(padding, padding + 16, drawableWidth, 26), XStringFormats.TopCenter);

                // Wall and railing fills have partial alpha, so overlapping polygons at junctions
                // still show their outlines. Glass railings get a separate lighter blue fill.
                XSolidBrush wallBrush = new XSolidBrush(XColor.FromArgb(140, 140, 180, 220));
                XSolidBrush railingBrush = new XSolidBrush(XColor.FromArgb(75, 95, 115, 135));
                XSolidBrush glassRailingBrush = new XSolidBrush(XColor.FromArgb(95, 100, 195, 245));
                XPen wallPen = new XPen(XColor.FromArgb(255, 80, 120, 170), 0.9);
                XPen railingPen = new XPen(XColor.FromArgb(255, 65, 85, 105), 1.0);
                XPen windowPen = new XPen(XColor.FromArgb(255, 30, 136, 229), 1.0);
                XPen doorArcPen = new XPen(XColor.FromArgb(255, 150, 160, 170), 0.7) { DashStyle = XDashStyle.Dash };

                // Each wall is drawn as the solid pieces left between its openings. Then either a
                // railing dot pattern or one symbol per opening is laid on top.
                foreach (Wall2DPolygonInfo wall in wallPolygons.Values)
                {
                    LineModel line = wall.Line;
                    List<(double Start, double End)> segments = GetSolidSegments(wall);
                    // Railings and walls differ here only in pen and fill; the railing fill also
                    // depends on whether the railing style is tempered glass.
                    XPen outlinePen = line.IsBalconyRailing ? railingPen : wallPen;
                    XBrush fill = line.IsBalconyRailing
                        ? (line.RailingStyle == BalconyRailingStyle.TemperedGlass ? glassRailingBrush : railingBrush)
                        : wallBrush;

                    foreach ((double segmentStart, double segmentEnd) in segments)
                    {
                        XPoint[] polygon = BuildWallSegmentPolygon(wall, segmentStart, segmentEnd, Transform);
                        // A straight segment always yields four corners and an arc segment at
                        // least five sampled points per face, so this test only catches an empty
                        // or degenerate result.
                        if (polygon.Length >= 3)
                        {
                            canvas.DrawPolygon(outlinePen, fill, polygon, XFillMode.Winding);
                        }
                    }

                    // Railings get the dot preview and never opening symbols, even though
                    // GetSolidSegments still leaves gaps where a railing has openings.
                    if (line.IsBalconyRailing)
                    {
                        DrawTemperedGlassPreview(canvas, wall, scale, Transform);
                    }
                    else if (line.Openings != null)
                    {
                        foreach (OpeningModel opening in line.Openings)
                        {
                            // Openings are clamped to the wall's length, and those not longer than
                            // 0.5 after clamping are skipped. GetSolidSegments uses the same
                            // threshold, so each symbol sits in a gap that was actually left in
                            // the wall fill.
                            double openingStart = Math.Clamp(opening.DistanceFromStart, 0, wall.Length);
                            double openingEnd = Math.Clamp(opening.DistanceFromStart + opening.Width, 0, wall.Length);
                            if (!(openingEnd - openingStart <= 0.5))
                            {
                                DrawOpeningSymbol(canvas, wall, opening, openingStart, openingEnd, wallPen, windowPen, doorArcPen, Transform);
                            }
                        }
                    }
                }

                // Area labels come from the cached closed-contour analysis. Each is centred in a
                // 160 × 20 point box on the contour's centre point, whatever the room's drawn
                // size.
                foreach (ClosedContourAreaInfo area in ClosedContourAreaService.GetCachedOrAnalyze(project).ClosedContours)
                {
                    XPoint areaCenter = Transform(area.CenterPoint.X, area.CenterPoint.Y);
                    canvas.DrawString(area.FormattedAreaText, areaFont, XBrushes.DarkSlateGray, new XRect(areaCenter.X - 80, areaCenter.Y - 10, 160, 20), XStringFormats.Center);
                }

                if (project.Dimensions != null)
                {
                    // Dimensions use the same Transform closure as the walls, so their points line
                    // up with the walls on the page.
                    DrawDimensions(canvas, project.Dimensions, dimensionFont, Transform);
                }

                document.Save(filePath);
            }
        }

        /// <summary>
        /// 扣除门窗开口后的实体墙段（沿墙长度的起止距离）
        /// </summary>
        private static List<(double Start, double End)> GetSolidSegments(Wall2DPolygonInfo wall)
        {
            // Walks the openings in order of start distance, with a cursor marking the end of the
            // last opening seen. Every stretch from the cursor to the next opening start that is
            // longer than 0.5 becomes a solid piece. Example: a wall of length 5000 with openings
            // 1000+900 and 1500+1000 gives (0, 1000); the two overlapping openings merge into one
            // gap ending at 2500; then the tail (2500, 5000) is added.
            List<(double Start, double End)> segments = new List<(double Start, double End)>();
            // With no openings the whole wall is one piece, from 0 to its length.
            if (wall.Line.Openings == null || wall.Line.Openings.Count == 0)
            {
                segments.Add((0, wall.Length));
                return segments;
            }

            // Opening ranges are clamped to the wall and ranges not longer than 0.5 are dropped.
            // The rest are sorted by start, so the cursor walk below works even when the model
            // stores openings out of order.
            List<(double Start, double End)> openings = wall.Line.Openings
                .Select(o => (Math.Clamp(o.DistanceFromStart, 0, wall.Length), Math.Clamp(o.DistanceFromStart + o.Width, 0, wall.Length)))
                .Where(o => o.Item2 > o.Item1 + 0.5)
                .OrderBy(o => o.Item1)
                .ToList();

            double cursor = 0;
            foreach ((double openingStart, double openingEnd) in openings)
            {
                if (openingStart > cursor + 0.5)
                {
                    segments.Add((cursor, openingStart));
                }
                // Max stops the cursor from moving backwards when an opening lies inside an
                // earlier, longer one.
                cursor = Math.Max(cursor, openingEnd);
            }
            // The tail after the last opening is kept only when it is longer than 0.5, so an
            // opening that ends at the wall end leaves no sliver.
            if (cursor < wall.Length - 0.5)
            {
                segments.Add((cursor, wall.Length));
            }
            return segments;
        }

        /// <summary>
        /// Builds the page-space outline of the solid piece between two distances along a wall.
        /// Straight walls give a quadrilateral. Arc walls give the outer face sampled forward and
        /// then the inner face sampled backward, which closes the ring without crossing.
        /// </summary>
        private static XPoint[] BuildWallSegmentPolygon(Wall2DPolygonInfo wall, double start, double end, Func<double, double, XPoint> transform)
        {
            // Within 0.5 of either end, the wall's stored end corners are used instead of points
            // computed from the offsets. This keeps whatever corner shape the wall polygon has at
            // its ends.
            bool atStart = start <= 0.5;
            bool atEnd = end >= wall.Length - 0.5;
            Point startPlus = atStart ? wall.StartPlus : wall.GetPointAt(start, wall.OffsetPlus);
            Point endPlus = atEnd ? wall.EndPlus : wall.GetPointAt(end, wall.OffsetPlus);
            Point endMinus = atEnd ? wall.EndMinus : wall.GetPointAt(end, wall.OffsetMinus);
            Point startMinus = atStart ? wall.StartMinus : wall.GetPointAt(start, wall.OffsetMinus);
            if (!wall.IsArc)
            {
                return new[]
                {
                    transform(startPlus.X, startPlus.Y),
                    transform(endPlus.X, endPlus.Y),
                    transform(endMinus.X, endMinus.Y),
                    transform(startMinus.X, startMinus.Y)
                };
            }

            // SampleArc expects the piece's sweep in radians, which is the arc distance divided by
            // the radius. Example: a piece 1570 long on a radius of 1000 gives 1.57 rad, about a
            // quarter turn. For a radius of 1 or less, the whole wall sweep is passed instead.
            double arcSpan = wall.Arc.Radius > 1 ? Math.Abs(end - start) / wall.Arc.Radius : Math.Abs(wall.Arc.SweepAngleRad);
            List<XPoint> outerPts = SampleArc(wall.Arc.Center, wall.GetFaceRadius(1), startPlus, endPlus, wall.Arc.IsCounterClockwise, arcSpan, transform);
            List<XPoint> innerPts = SampleArc(wall.Arc.Center, wall.GetFaceRadius(-1), startMinus, endMinus, wall.Arc.IsCounterClockwise, arcSpan, transform);

            List<XPoint> resultPts = new List<XPoint>(outerPts.Count + innerPts.Count);
            resultPts.AddRange(outerPts);
            // The inner face is appended in reverse, so the polygon runs outer start → outer end →
            // inner end → inner start.
            for (int k = innerPts.Count - 1; k >= 0; k--)
            {
                resultPts.Add(innerPts[k]);
            }
            return resultPts.ToArray();
        }

        /// <summary>
        /// 绘制门窗开口符号：窗为双线、门为开启扇、门洞为交叉虚线
        /// </summary>
        private static void DrawOpeningSymbol(XGraphics canvas, Wall2DPolygonInfo wall, OpeningModel opening, double start, double end, XPen outlinePen, XPen windowPen, XPen doorArcPen, Func<double, double, XPoint> transform)
        {
            // Straight wall: the opening is first covered by a white quadrilateral across the full
            // thickness, outlined with the wall pen. The type-specific mark is then drawn on top.
            if (!wall.IsArc)
            {
                Point startPlus = wall.GetPointAt(start, wall.OffsetPlus);
                Point endPlus = wall.GetPointAt(end, wall.OffsetPlus);
                Point endMinus = wall.GetPointAt(end, wall.OffsetMinus);
                Point startMinus = wall.GetPointAt(start, wall.OffsetMinus);
                XPoint p0 = transform(startPlus.X, startPlus.Y);
                XPoint p1 = transform(endPlus.X, endPlus.Y);
                XPoint p2 = transform(endMinus.X, endMinus.Y);
                XPoint p3 = transform(startMinus.X, startMinus.Y);
                canvas.DrawPolygon(outlinePen, XBrushes.White, new[] { p0, p1, p2, p3 }, XFillMode.Alternate);

                // midOffset is the wall centreline and thickness is the distance between the
                // faces. A window is two lines parallel to the wall at thickness/6 on either side
                // of the centre; for a 240-thick wall centred on 0 they sit at −40 and +40.
                double midOffset = (wall.OffsetPlus + wall.OffsetMinus) * 0.5;
                double thickness = wall.OffsetPlus - wall.OffsetMinus;
                if (opening.Type == OpeningType.Window)
                {
                    for (int side = -1; side <= 1; side += 2)
                    {
                        double offset = midOffset + side * (thickness / 6.0);
                        Point a = wall.GetPointAt(start, offset);
                        Point b = wall.GetPointAt(end, offset);
                        canvas.DrawLine(windowPen, transform(a.X, a.Y), transform(b.X, b.Y));
                    }
                    return;
                }
                // A door is drawn from the centreline points at the opening's two ends; from there
                // DrawDoorSwing works in page coordinates.
                if (opening.Type == OpeningType.Door)
                {
                    Point doorStart = wall.GetPointAt(start, midOffset);
                    Point doorEnd = wall.GetPointAt(end, midOffset);
                    DrawDoorSwing(canvas, opening, transform(doorStart.X, doorStart.Y), transform(doorEnd.X, doorEnd.Y), doorArcPen);
                    return;
                }
                // A gate is marked by two dashed diagonals across the white quadrilateral, p0–p2
                // and p3–p1. Any other opening type keeps only the white gap.
                if (opening.Type == OpeningType.Gate)
                {
                    XPen gatePen = new XPen(XColor.FromArgb(255, 130, 130, 130), 0.7) { DashStyle = XDashStyle.Dash };
                    canvas.DrawLine(gatePen, p0, p2);
                    canvas.DrawLine(gatePen, p3, p1);
                }
                return;
            }

            // Arc wall: the white cover follows the curve by sampling both faces over the opening,
            // with the inner face reversed as in BuildWallSegmentPolygon. For a tiny radius the
            // fallback sweep here is 0.1 rad, not the wall's full sweep.
            Point arcStartPlus = wall.GetPointAt(start, wall.OffsetPlus);
            Point arcEndPlus = wall.GetPointAt(end, wall.OffsetPlus);
            Point arcEndMinus = wall.GetPointAt(end, wall.OffsetMinus);
            Point arcStartMinus = wall.GetPointAt(start, wall.OffsetMinus);
            double arcSpan = wall.Arc.Radius > 1 ? Math.Abs(end - start) / wall.Arc.Radius : 0.1;
            List<XPoint> outerPts = SampleArc(wall.Arc.Center, wall.GetFaceRadius(1), arcStartPlus, arcEndPlus, wall.Arc.IsCounterClockwise, arcSpan, transform);
            List<XPoint> innerPts = SampleArc(wall.Arc.Center, wall.GetFaceRadius(-1), arcStartMinus, arcEndMinus, wall.Arc.IsCounterClockwise, arcSpan, transform);
            List<XPoint> polygonPts = new List<XPoint>(outerPts.Count + innerPts.Count);
            polygonPts.AddRange(outerPts);
            for (int k = innerPts.Count - 1; k >= 0; k--)
            {
                polygonPts.Add(innerPts[k]);
            }
            canvas.DrawPolygon(outlinePen, XBrushes.White, polygonPts.ToArray(), XFillMode.Winding);

            // The symbol is drawn on a straight chord. The angle at the middle of the opening
            // gives the tangent and radial directions. The point on the mean face radius is the
            // chord's centre, and the chord extends half the opening width along the tangent on
            // each side, capped by the clamped end − start.
            double midAngle = wall.Arc.GetAngleAtDistance((start + end) * 0.5);
            (double tangentX, double tangentY) = wall.Arc.GetTangentAtAngle(midAngle);
            double radialX = Math.Cos(midAngle);
            double radialY = Math.Sin(midAngle);
            double midRadius = (wall.GetFaceRadius(1) + wall.GetFaceRadius(-1)) * 0.5;
            double halfWidth = Math.Min(opening.Width, end - start) * 0.5;
            Point midPoint = new Point(wall.Arc.Center.X + radialX * midRadius, wall.Arc.Center.Y + radialY * midRadius);
            Point chordStart = new Point(midPoint.X - tangentX * halfWidth, midPoint.Y - tangentY * halfWidth);
            Point chordEnd = new Point(midPoint.X + tangentX * halfWidth, midPoint.Y + tangentY * halfWidth);

            if (opening.Type == OpeningType.Window)
            {
                // An arc window is a rectangle around the chord, extending 30 model units outward
                // and 30 inward along the radial direction. Unlike the straight case, its depth
                // does not follow the wall thickness.
                XPoint outerStart = transform(chordStart.X + radialX * 30, chordStart.Y + radialY * 30);
                XPoint outerEnd = transform(chordEnd.X + radialX * 30, chordEnd.Y + radialY * 30);
                XPoint innerEnd = transform(chordEnd.X - radialX * 30, chordEnd.Y - radialY * 30);
                XPoint innerStart = transform(chordStart.X - radialX * 30, chordStart.Y - radialY * 30);
                canvas.DrawLine(windowPen, outerStart, outerEnd);
                canvas.DrawLine(windowPen, innerStart, innerEnd);
                canvas.DrawLine(windowPen, outerStart, innerStart);
                canvas.DrawLine(windowPen, outerEnd, innerEnd);
                return;
            }
            if (opening.Type == OpeningType.Door)
            {
                DrawDoorSwing(canvas, opening, transform(chordStart.X, chordStart.Y), transform(chordEnd.X, chordEnd.Y), doorArcPen);
                return;
            }
            if (opening.Type == OpeningType.Gate)
            {
                XPen gatePen = new XPen(XColor.FromArgb(255, 130, 130, 130), 0.7) { DashStyle = XDashStyle.Dash };
                // Gate diagonals join the outer face start to the inner face end, and the inner
                // face start to the outer face end, using the first and last sampled points of
                // each face.
                canvas.DrawLine(gatePen, outerPts[0], innerPts[innerPts.Count - 1]);
                canvas.DrawLine(gatePen, innerPts[0], outerPts[outerPts.Count - 1]);
            }
        }

        /// <summary>
        /// 绘制门扇及开启弧线（单扇 / 对开 / 子母门）
        /// </summary>
        private static void DrawDoorSwing(XGraphics canvas, OpeningModel opening, XPoint start, XPoint end, XPen arcPen)
        {
            // Works entirely in page points, and an opening under 0.2 points long draws nothing.
            // The leaf swings toward the normal (−dirY, dirX), a fixed quarter turn from the
            // start-to-end direction. Which side a door opens to therefore follows the order of
            // the two points it receives.
            double dx = end.X - start.X;
            double dy = end.Y - start.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            if (length <= 0.2)
            {
                return;
            }

            double dirX = dx / length;
            double dirY = dy / length;
            double normalX = -dirY;
            double normalY = dirX;

            XPen leafPen;
            // Interior and balcony doors get their own leaf colours. Entrance doors and any other
            // kind use the darkest, thickest pen.
            switch (opening.DoorKind)
            {
                case DoorKind.Interior:
                    leafPen = new XPen(XColor.FromArgb(255, 176, 118, 68), 1.4);
                    break;
                case DoorKind.Balcony:
                    leafPen = new XPen(XColor.FromArgb(255, 55, 110, 145), 1.5);
                    break;
                default:
                    leafPen = new XPen(XColor.FromArgb(255, 82, 54, 40), 1.8);
                    break;
            }

            // Entrance and balcony doors also get a thin line across the opening, grey for
            // entrances and blue for balconies.
            if (opening.DoorKind == DoorKind.Entrance)
            {
                canvas.DrawLine(new XPen(XColor.FromArgb(160, 110, 120, 130), 0.7), start, end);
            }
            else if (opening.DoorKind == DoorKind.Balcony)
            {
                canvas.DrawLine(new XPen(XColor.FromArgb(190, 30, 136, 229), 0.8), start, end);
            }

            // A single leaf is hinged at the start point and spans the whole opening.
            if (!opening.IsDoubleLeafDoor)
            {
                DrawLeaf(start, 1.0, length);
                return;
            }

            // Double doors split the opening into equal halves, or 36 % and 64 % when asymmetric.
            // Example: a 100-point opening gives a 36-point leaf hinged at the start and a
            // 64-point leaf hinged at the end. Direction −1 makes the second leaf point back along
            // the opening, so each leaf swings from its own jamb toward the same side.
            double ratio = opening.IsAsymmetricDoubleDoor ? 0.36 : 0.5;
            DrawLeaf(start, 1.0, length * ratio);
            DrawLeaf(end, -1.0, length * (1.0 - ratio));

            // Draws one leaf and its swing arc, reading the direction, normal, pen and canvas of
            // the enclosing method. A point at angle a from the hinge is hinge + (dir·cos a +
            // normal·sin a)·leafLength. Angle 0 therefore lies along the closed position, and
            // DoorSwingAngleRad gives the open leaf.
            void DrawLeaf(XPoint hinge, double direction, double leafLength)
            {
                double leafDx = dirX * direction;
                double leafDy = dirY * direction;
                XPoint leafEnd = new XPoint(
                    hinge.X + (leafDx * Math.Cos(DoorSwingAngleRad) + normalX * Math.Sin(DoorSwingAngleRad)) * leafLength,
                    hinge.Y + (leafDy * Math.Cos(DoorSwingAngleRad) + normalY * Math.Sin(DoorSwingAngleRad)) * leafLength);

                canvas.DrawLine(leafPen, hinge, leafEnd);
                // Balcony leaves longer than 4 points get a blue glazing line from 16 % to 86 % of
                // the way along the leaf.
                if (opening.DoorKind == DoorKind.Balcony && leafLength > 4.0)
                {
                    XPoint glass0 = new XPoint(
                        hinge.X + (leafEnd.X - hinge.X) * 0.16,
                        hinge.Y + (leafEnd.Y - hinge.Y) * 0.16);
                    XPoint glass1 = new XPoint(
                        hinge.X + (leafEnd.X - hinge.X) * 0.86,
                        hinge.Y + (leafEnd.Y - hinge.Y) * 0.86);
                    canvas.DrawLine(new XPen(XColor.FromArgb(255, 45, 180, 245), 0.8), glass0, glass1);
                }

                // Eight segments (nine points) trace the swing with the dashed arc pen, from the
                // closed position at angle 0 to the tip of the open leaf.
                const int segments = 8;
                XPoint[] arcPoints = new XPoint[segments + 1];
                for (int si = 0; si <= segments; si++)
                {
                    double angle = DoorSwingAngleRad * (si / (double)segments);
                    arcPoints[si] = new XPoint(
                        hinge.X + (leafDx * Math.Cos(angle) + normalX * Math.Sin(angle)) * leafLength,
                        hinge.Y + (leafDy * Math.Cos(angle) + normalY * Math.Sin(angle)) * leafLength);
                }
                canvas.DrawLines(arcPen, arcPoints);
            }
        }

        /// <summary>
        /// 沿阳台栏杆中线绘制圆点示意，避免将栏杆绘制成普通墙体矩形。
        /// </summary>
        private static void DrawTemperedGlassPreview(XGraphics canvas, Wall2DPolygonInfo wall, double scale, Func<double, double, XPoint> transform)
        {
            // The railing centreline runs between the midpoints of the plus and minus corners at
            // each end.
            Point startCenter = new Point((wall.StartPlus.X + wall.StartMinus.X) * 0.5, (wall.StartPlus.Y + wall.StartMinus.Y) * 0.5);
            Point endCenter = new Point((wall.EndPlus.X + wall.EndMinus.X) * 0.5, (wall.EndPlus.Y + wall.EndMinus.Y) * 0.5);
            // Dot radius is 22 model units scaled to the page, then clamped to 1.3–2.8 points so
            // dots stay visible on small-scale plans. At scale 0.0386 the raw 0.85 becomes 1.3.
            double dotSize = Math.Clamp(22.0 * scale, 1.3, 2.8);
            XBrush dotBrush = new XSolidBrush(XColor.FromArgb(255, 55, 71, 79));
            XPen dotPen = new XPen(XColors.White, 0.45);

            if (!wall.IsArc)
            {
                double dx = endCenter.X - startCenter.X;
                double dy = endCenter.Y - startCenter.Y;
                double length = Math.Sqrt(dx * dx + dy * dy);
                // Straight railing: one shorter than 40 draws nothing. Otherwise
                // round(length/1050) intervals, at least 1, give intervals + 1 dots including both
                // ends. A 4200 railing gets 4 intervals, so 5 dots 1050 apart.
                if (length < 40)
                {
                    return;
                }

                int dots = Math.Max(1, (int)Math.Round(length / 1050.0));
                for (int i = 0; i <= dots; i++)
                {
                    double t = i / (double)dots;
                    XPoint pt = transform(startCenter.X + dx * t, startCenter.Y + dy * t);
                    canvas.DrawEllipse(dotPen, dotBrush, pt.X - dotSize, pt.Y - dotSize, dotSize * 2.0, dotSize * 2.0);
                }
                return;
            }

            // Arc railing: dots lie on the centreline radius, floored at 20, starting at the angle
            // of the start centre.
            double midOffset = (wall.OffsetPlus + wall.OffsetMinus) * 0.5;
            double centerlineRadius = Math.Max(20.0, wall.Arc.GetOffsetRadius(midOffset));
            double startAngle = Math.Atan2(startCenter.Y - wall.Arc.Center.Y, startCenter.X - wall.Arc.Center.X);
            double endAngle = Math.Atan2(endCenter.Y - wall.Arc.Center.Y, endCenter.X - wall.Arc.Center.X);
            // The angle from start to end is measured in the arc's direction and folded into
            // 0..2π. It can collapse to about 0 when the two ends nearly coincide on a full
            // circle. When it differs from the arc's own sweep by more than π, the arc's sweep is
            // used instead.
            double angularDistance = wall.Arc.IsCounterClockwise
                ? ((endAngle - startAngle) % TwoPi + TwoPi) % TwoPi
                : ((startAngle - endAngle) % TwoPi + TwoPi) % TwoPi;
            if (Math.Abs(angularDistance - Math.Abs(wall.Arc.SweepAngleRad)) > Math.PI)
            {
                angularDistance = Math.Abs(wall.Arc.SweepAngleRad);
            }
            double signedSweep = wall.Arc.IsCounterClockwise ? angularDistance : -angularDistance;
            // Arc length along the centreline decides skipping and spacing. Under 40 draws
            // nothing; otherwise there are round(length/1000) intervals with a minimum of 2, so an
            // arc railing always shows at least 3 dots.
            double arcLength = centerlineRadius * Math.Abs(signedSweep);
            if (arcLength < 40)
            {
                return;
            }

            int dotCount = Math.Max(2, (int)Math.Round(arcLength / 1000.0));
            for (int i = 0; i <= dotCount; i++)
            {
                double angle = startAngle + signedSweep * (i / (double)dotCount);
                XPoint pt = transform(
                    wall.Arc.Center.X + centerlineRadius * Math.Cos(angle),
                    wall.Arc.Center.Y + centerlineRadius * Math.Sin(angle));
                canvas.DrawEllipse(dotPen, dotBrush, pt.X - dotSize, pt.Y - dotSize, dotSize * 2.0, dotSize * 2.0);
            }
        }

        /// <summary>
        /// Samples one face of an arc from pStart to pEnd at the given radius and maps each point
        /// through converter. The endpoints are passed through exactly, so the outline meets the
        /// wall's stored corners. Intermediate points are at most 3° (π/60) apart, with at least 4
        /// segments. Both callers pass arcLen as an expected sweep in radians, not a length.
        /// </summary>
        private static List<XPoint> SampleArc(Point center, double radius, Point pStart, Point pEnd, bool ccw, double arcLen, Func<double, double, XPoint> converter)
        {
            double a0 = Math.Atan2(pStart.Y - center.Y, pStart.X - center.X);
            double a1 = Math.Atan2(pEnd.Y - center.Y, pEnd.X - center.X);
            // The sweep from a0 to a1 in the arc's direction is folded into 0..2π, and the
            // expected sweep resolves ambiguity near 0 and 2π. A measured 6.27 against an expected
            // 0.01 is taken as 0. A measured 0.0 against an expected 6.28 becomes 2π − 0.001, just
            // under a full turn.
            double sweepTouching = (ccw ? a1 - a0 : a0 - a1) % TwoPi;
            if (sweepTouching < 0)
            {
                sweepTouching += TwoPi;
            }
            if (sweepTouching - arcLen > Math.PI)
            {
                sweepTouching = 0;
            }
            else if (arcLen - sweepTouching > Math.PI)
            {
                sweepTouching = Math.Min(TwoPi - 0.001, sweepTouching + TwoPi);
            }
            double sweep = ccw ? sweepTouching : -sweepTouching;
            // Example: a 90° sweep gives ceil((π/2)/(π/60)) = 30 segments, so 31 points including
            // the exact ends.
            int segments = Math.Max(4, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 60.0)));

            List<XPoint> pts = new List<XPoint>(segments + 1) { converter(pStart.X, pStart.Y) };
            for (int i = 1; i < segments; i++)
            {
                double a = a0 + sweep * (i / (double)segments);
                pts.Add(converter(center.X + radius * Math.Cos(a), center.Y + radius * Math.Sin(a)));
            }
            pts.Add(converter(pEnd.X, pEnd.Y));
            return pts;
        }

        /// <summary>
        /// 绘制尺寸标注：界线、尺寸线、箭头与沿线文字
        /// </summary>
        private static void DrawDimensions(XGraphics canvas, IEnumerable<DimensionModel> dimensions, XFont font, Func<double, double, XPoint> transform)
        {
            XPen linePen = new XPen(XColor.FromArgb(255, 80, 80, 80), 0.7);
            XPen arrowPen = new XPen(XColor.FromArgb(255, 80, 80, 80), 0.7);
            XSolidBrush textBrush = new XSolidBrush(XColor.FromArgb(255, 40, 40, 40));
            XSolidBrush arrowBrush = new XSolidBrush(XColor.FromArgb(255, 80, 80, 80));

            foreach (DimensionModel dim in dimensions)
            {
                // Dimensions shorter than 0.1 model units are skipped, which also avoids dividing
                // by a zero length below.
                double dx = dim.EndX - dim.StartX;
                double dy = dim.EndY - dim.StartY;
                double length = Math.Sqrt(dx * dx + dy * dy);
                if (length <= 0.1)
                {
                    continue;
                }

                // The model-space unit normal (−dy, dx) shifts both end points by the dimension's
                // Offset. The dimension line is drawn between the shifted points, and each
                // extension line runs from a measured point to 3 points beyond the dimension line.
                double normalX = -dy / length;
                double normalY = dx / length;
                XPoint start = transform(dim.StartX, dim.StartY);
                XPoint end = transform(dim.EndX, dim.EndY);
                XPoint dimStart = transform(dim.StartX + normalX * dim.Offset, dim.StartY + normalY * dim.Offset);
                XPoint dimEnd = transform(dim.EndX + normalX * dim.Offset, dim.EndY + normalY * dim.Offset);

                double extX = dimStart.X - start.X;
                double extY = dimStart.Y - start.Y;
                double extLength = Math.Sqrt(extX * extX + extY * extY);
                // extX/extY become the page-space direction from the measured point to the
                // dimension line. With Offset 0 there is no extension line and a fallback
                // direction is set instead. Either way, the vector is used only to move the text 9
                // points from the line's midpoint.
                if (extLength > 0)
                {
                    extX /= extLength;
                    extY /= extLength;
                    canvas.DrawLine(linePen, start.X, start.Y, dimStart.X + extX * 3, dimStart.Y + extY * 3);
                    canvas.DrawLine(linePen, end.X, end.Y, dimEnd.X + extX * 3, dimEnd.Y + extY * 3);
                }
                else
                {
                    extX = -normalY;
                    extY = normalX;
                }
                canvas.DrawLine(linePen, dimStart, dimEnd);

                double alongX = dimEnd.X - dimStart.X;
                double alongY = dimEnd.Y - dimStart.Y;
                double alongLength = Math.Sqrt(alongX * alongX + alongY * alongY);
                // Arrows are filled triangles 7 points long and 4 wide, each with its tip on one
                // end of the dimension line and pointing outward. They are skipped when the line
                // collapses to a point on the page.
                if (alongLength > 0)
                {
                    alongX /= alongLength;
                    alongY /= alongLength;
                    XPoint[] startArrow =
                    {
                        dimStart,
                        new XPoint(dimStart.X + alongX * 7 + alongY * 2, dimStart.Y + alongY * 7 - alongX * 2),
                        new XPoint(dimStart.X + alongX * 7 - alongY * 2, dimStart.Y + alongY * 7 + alongX * 2)
                    };
                    canvas.DrawPolygon(arrowPen, arrowBrush, startArrow, XFillMode.Alternate);
                    XPoint[] endArrow =
                    {
                        dimEnd,
                        new XPoint(dimEnd.X - alongX * 7 + alongY * 2, dimEnd.Y - alongY * 7 - alongX * 2),
                        new XPoint(dimEnd.X - alongX * 7 - alongY * 2, dimEnd.Y - alongY * 7 + alongX * 2)
                    };
                    canvas.DrawPolygon(arrowPen, arrowBrush, endArrow, XFillMode.Alternate);
                }

                double midX = (dimStart.X + dimEnd.X) * 0.5;
                double midY = (dimStart.Y + dimEnd.Y) * 0.5;
                // The text angle comes from the page-space direction of the line. Angles above 90°
                // or at −90° and below are turned by 180°, so the value never reads upside down.
                // For example, 135° becomes 315°, the same as −45°, and −120° becomes 60°.
                double angle = Math.Atan2(dimEnd.Y - dimStart.Y, dimEnd.X - dimStart.X) * 180.0 / Math.PI;
                if (angle > 90 || angle <= -90)
                {
                    angle += 180;
                }

                // Save/Restore scopes the translation and rotation, so each dimension starts from
                // an untransformed canvas. The value is printed with no decimals, for example
                // 3600.4 as "3600", centred on the rotated origin.
                XGraphicsState state = canvas.Save();
                canvas.TranslateTransform(midX + extX * 9, midY + extY * 9);
                canvas.RotateTransform(angle);
                string text = dim.Value.ToString("F0");
                XSize textSize = canvas.MeasureString(text, font);
                canvas.DrawString(text, font, textBrush, new XRect(-textSize.Width * 0.5, -textSize.Height * 0.5, Math.Max(4.0, textSize.Width), Math.Max(4.0, textSize.Height)), XStringFormats.Center);
                canvas.Restore(state);
            }
        }

        /// <summary>
        /// Local outline of a straight block with angled ends, with x along the length and y across
        /// the width. GetStartXAt and GetEndXAt give the end position at a given y, so the bottom
        /// edge runs from startBottom to endBottom and the top edge from startTop to endTop. A
        /// beveled end counts as a flat cut whatever edge type is passed in.
        /// </summary>
        private static List<Point> GetAngledBlockOutlinePoints(BlockModel block, double lockWidth, double lockDepth, EdgeTopology leftEdge, EdgeTopology rightEdge)
        {
            double width = block.Width;
            double length = block.Length;
            EdgeTopology startEdge = block.HasStartBevel ? EdgeTopology.FlatCut : leftEdge;
            EdgeTopology endEdge = block.HasEndBevel ? EdgeTopology.FlatCut : rightEdge;
            double startBottom = block.GetStartXAt(0);
            double startTop = block.GetStartXAt(width);
            double endBottom = block.GetEndXAt(0);
            double endTop = block.GetEndXAt(width);

            // With both ends flat, the outline is the plain quadrilateral bottom-start,
            // bottom-end, top-end, top-start.
            if (startEdge == EdgeTopology.FlatCut && endEdge == EdgeTopology.FlatCut)
            {
                return new List<Point>
                {
                    new Point(startBottom, 0),
                    new Point(endBottom, 0),
                    new Point(endTop, width),
                    new Point(startTop, width)
                };
            }

            // The lock is narrowed to a third of the width when it would leave less than 20 of
            // material. It is made shallower when it is at least half the shorter edge: the depth
            // then becomes a quarter of that edge, clamped to 10–30. Example: a shortest edge of
            // 80 and lockDepth 50 give 80/4 = 20.
            double tenonWidth = lockWidth >= width - 20 ? width / 3.0 : lockWidth;
            double shortestLength = Math.Max(1, Math.Min(endBottom - startBottom, endTop - startTop));
            double depth = lockDepth >= shortestLength / 2.0 ? Math.Max(10, Math.Min(30, shortestLength / 4.0)) : lockDepth;
            // margin centres the lock across the width; with width 300 and tenonWidth 100, the
            // lock spans y 100 to 200.
            double margin = (width - tenonWidth) / 2.0;

            List<Point> points = new List<Point> { new Point(startBottom, 0), new Point(endBottom, 0) };
            // The end-side lock is inserted between the bottom and top edges at x = length: a
            // groove cuts inward, a tenon sticks out by depth. The start-side lock follows the top
            // edge at x = 0, running downward, so all points keep one winding order.
            if (endEdge == EdgeTopology.Groove)
            {
                points.Add(new Point(length, margin));
                points.Add(new Point(length - depth, margin));
                points.Add(new Point(length - depth, width - margin));
                points.Add(new Point(length, width - margin));
            }
            else if (endEdge == EdgeTopology.Tenon)
            {
                points.Add(new Point(length, margin));
                points.Add(new Point(length + depth, margin));
                points.Add(new Point(length + depth, width - margin));
                points.Add(new Point(length, width - margin));
            }
            points.Add(new Point(endTop, width));
            points.Add(new Point(startTop, width));
            if (startEdge == EdgeTopology.Tenon)
            {
                points.Add(new Point(0, width - margin));
                points.Add(new Point(-depth, width - margin));
                points.Add(new Point(-depth, margin));
                points.Add(new Point(0, margin));
            }
            else if (startEdge == EdgeTopology.Groove)
            {
                points.Add(new Point(0, width - margin));
                points.Add(new Point(depth, width - margin));
                points.Add(new Point(depth, margin));
                points.Add(new Point(0, margin));
            }
            return points;
        }

        /// <summary>
        /// Finds a text rectangle inside a beveled block, returned as centre, length and width in
        /// local units. The ends are measured at a quarter and at three quarters of the width and
        /// the tighter pair is taken, which avoids the slanted corners. 15 is kept clear at each
        /// end, plus lockDepth where the end is a groove.
        /// </summary>
        private static (XPoint Center, double Length, double Width) GetAngledBlockSafeTextZone(BlockModel block, double lockDepth)
        {
            double width = block.Width;
            // RALMEBEX blocks and beveled ends count as flat, so they add no groove inset.
            EdgeTopology leftEdge = block.IsRalmebex || block.HasStartBevel ? EdgeTopology.FlatCut : block.LeftEdge;
            EdgeTopology rightEdge = block.IsRalmebex || block.HasEndBevel ? EdgeTopology.FlatCut : block.RightEdge;
            double startInset = leftEdge == EdgeTopology.Groove ? lockDepth + 15 : 15;
            double endInset = rightEdge == EdgeTopology.Groove ? lockDepth + 15 : 15;
            double lowerY = width * 0.25;
            double upperY = width * 0.75;
            double innerStart = Math.Max(block.GetStartXAt(lowerY), block.GetStartXAt(upperY)) + startInset;
            double innerEnd = Math.Min(block.GetEndXAt(lowerY), block.GetEndXAt(upperY)) - endInset;
            double available = innerEnd - innerStart;
            // When fewer than 30 units remain, the zone falls back to the ends measured on the
            // mid-line with an inset of 8. Its height is 55 % of the width, and each size is
            // floored at 20, so a label always has some room.
            if (available < 30)
            {
                double midStart = block.GetStartXAt(width * 0.5) + (leftEdge == EdgeTopology.Groove ? lockDepth + 8 : 8);
                double midEnd = block.GetEndXAt(width * 0.5) - (rightEdge == EdgeTopology.Groove ? lockDepth + 8 : 8);
                double midCenter = (midStart + midEnd) * 0.5;
                double midLength = Math.Max(20, midEnd - midStart);
                return (new XPoint(midCenter, width * 0.5), midLength, Math.Max(20, width * 0.55));
            }

            double center = (innerStart + innerEnd) * 0.5;
            return (new XPoint(center, width * 0.5), available, Math.Max(20, width - 28));
        }

        /// <summary>
        /// Local point used as the label anchor and for ordering blocks along their line. Angled
        /// straight blocks take the midpoint between their two ends on the mid-line. Plain straight
        /// blocks take the centre of the length × width rectangle. Corner blocks run their length
        /// along local y and take a point 45 % up that length.
        /// </summary>
        public static Point GetBlockVisualCenterLocal(BlockModel block)
        {
            if (block.Shape == BlockShapeType.StraightUnit && block.HasAngledCut)
            {
                double halfWidth = block.Width * 0.5;
                return new Point((block.GetStartXAt(halfWidth) + block.GetEndXAt(halfWidth)) * 0.5, halfWidth);
            }
            if (block.Shape == BlockShapeType.StraightUnit)
            {
                return new Point(block.Length * 0.5, block.Width * 0.5);
            }
            return new Point(block.Width * 0.5, block.Length * 0.45);
        }

        /// <summary>
        /// Decides whether a straight block's number is drawn outside the block with a leader.
        /// Corner shapes never are. Straight blocks shorter than 300 always are, and beveled blocks
        /// are when their text zone, measured with lock depth 0, is shorter than 170.
        /// </summary>
        public static bool ShouldUseExternalCallout(BlockModel block)
        {
            if (block.Shape != BlockShapeType.StraightUnit)
            {
                return false;
            }
            if (block.Length < 300)
            {
                return true;
            }
            return block.HasAngledCut && GetAngledBlockSafeTextZone(block, 0).Length < 170;
        }

        /// <summary>
        /// Returns the longer and the shorter of the bottom (y = 0) and top (y = width) edge
        /// lengths, each clamped at 0 and rounded. Example: edges of 600 and 426.8 give (600, 427).
        /// </summary>
        public static (double, double) GetBeveledEdgeLengths(BlockModel block)
        {
            double bottomEdge = Math.Max(0, block.GetEndXAt(0) - block.GetStartXAt(0));
            double topEdge = Math.Max(0, block.GetEndXAt(block.Width) - block.GetStartXAt(block.Width));
            return (Math.Round(Math.Max(bottomEdge, topEdge)), Math.Round(Math.Min(bottomEdge, topEdge)));
        }

        /// <summary>
        /// Short label for a block on the course plan, built from the prefix, the rounded actual
        /// length and the cut amount.
        /// </summary>
        private static string BuildShortPlanMark(BlockModel block, string prefix, double actualLength, double cutAmount, bool isCut)
        {
            if (block.HasAngledCut)
            {
                // When just one end is beveled, only one angle is shown: the start angle if the
                // start has a bevel, otherwise the end angle. With both ends beveled, the text is
                // start/end, for example 45°/30°. The 0.# format keeps a decimal only when needed,
                // so 22.5 stays 22.5 and 45.0 becomes 45.
                double angle = block.HasStartBevel ? block.StartBevelAngleDeg : block.EndBevelAngleDeg;
                string angleText = !block.HasStartBevel || !block.HasEndBevel
                    ? $"{angle:0.#}°"
                    : $"{block.StartBevelAngleDeg:0.#}°/{block.EndBevelAngleDeg:0.#}°";
                if (block.IsRalmebex)
                {
                    return $"RALMEBEX-{actualLength:F0}(斜{angleText})";
                }
                return $"{prefix} {actualLength:F0}({angleText})";
            }

            if (block.IsRalmebex)
            {
                if (!isCut)
                {
                    return $"RALMEBEX-{actualLength:F0}";
                }
                // A cut RALMEBEX block is marked with a trailing asterisk instead of a cut amount.
                return $"RALMEBEX-{actualLength:F0}*";
            }

            // A non-RALMEBEX block cut by at least 1 shows its length and the amount removed, for
            // example "B 550(-50)". Otherwise it shows width × length with no space after the
            // prefix, for example "B300×600". This includes blocks counted as cut for other
            // reasons.
            if (cutAmount >= 1)
            {
                return $"{prefix} {actualLength:F0}(-{cutAmount:F0})";
            }
            return $"{prefix}{block.Width:F0}×{actualLength:F0}";
        }

        /// <summary>
        /// Length text for a schedule row. Beveled blocks show both edge lengths when these differ
        /// by at least 1 (otherwise the actual length), and add the factory length whenever it
        /// differs by at least 1. Other blocks show the factory length only when they are cut and
        /// it differs.
        /// </summary>
        private static string FormatActualLengthText(CourseBlockNumberedItem item)
        {
            if (item.Block.HasAngledCut)
            {
                (double longEdge, double shortEdge) = GetBeveledEdgeLengths(item.Block);
                string lengthText = !(Math.Abs(longEdge - shortEdge) >= 1)
                    ? $"{item.ActualLengthMm:F0}"
                    : $"{longEdge:F0} / {shortEdge:F0}";
                if (!(Math.Abs(item.FactoryLengthMm - item.ActualLengthMm) >= 1))
                {
                    return lengthText;
                }
                return $"{lengthText} (出厂 {item.FactoryLengthMm:F0})";
            }

            if (!item.IsCut || !(Math.Abs(item.FactoryLengthMm - item.ActualLengthMm) >= 1))
            {
                return $"{item.ActualLengthMm:F0}";
            }
            return $"{item.ActualLengthMm:F0} (出厂 {item.FactoryLengthMm:F0})";
        }

        /// <summary>
        /// Operation note for a beveled block. The base is the user's note (trimmed), else the
        /// block's own bevel description, else a generic bevel text. Extra parts follow, joined
        /// with ", ", and each is skipped when the base already contains its keyword, so details
        /// the user wrote are not repeated.
        /// </summary>
        private static string BuildBevelOperationNote(BlockModel block, double cutAmount)
        {
            (double longEdge, double shortEdge) = GetBeveledEdgeLengths(block);
            // Edge lengths are mentioned only when the two edges differ by at least 1, as on a
            // block with one slanted end.
            string edgeText = !(Math.Abs(longEdge - shortEdge) >= 1)
                ? string.Empty
                : $"斜边长 {longEdge:F0}/{shortEdge:F0}mm";
            string baseNote = string.IsNullOrWhiteSpace(block.Note)
                ? block.FormatBevelNote() ?? "斜切加工"
                : block.Note.Trim();

            List<string> parts = new List<string> { baseNote };
            if (!string.IsNullOrEmpty(edgeText) && !baseNote.Contains("斜边", StringComparison.OrdinalIgnoreCase))
            {
                parts.Add(edgeText);
            }

            // RALMEBEX blocks get a width remark instead of a cut remark. Other blocks get the cut
            // amount when at least 1 must be removed from the factory length.
            if (block.IsRalmebex)
            {
                // RALMEBEX widths within 1 of 300 count as standard.
                bool isStandardWidth = Math.Abs(block.Width - 300) < 1;
                if (isStandardWidth && !baseNote.Contains("300", StringComparison.OrdinalIgnoreCase))
                {
                    parts.Add("标准宽度 300mm");
                }
                else if (!isStandardWidth && !baseNote.Contains("宽度", StringComparison.OrdinalIgnoreCase))
                {
                    parts.Add($"非标宽度 {block.Width:F0}mm");
                }
            }
            else if (cutAmount >= 1 && !baseNote.Contains("切割", StringComparison.OrdinalIgnoreCase))
            {
                parts.Add($"出厂长度需切割 {cutAmount:F0}mm");
            }

            return string.Join(", ", parts);
        }

        /// <summary>
        /// 导出 2D 平面图为可打印的 PDF
        /// </summary>
        public static void Export2DPlanToPdf(string filePath, ProjectDocument project, List<int> courses, string projectName)
        {
            // Expands the course list into plane–course pairs, with planes ordered by elevation
            // and each plane taking every requested course in turn. Example: planes at 0 and 3000
            // with courses [0, 1] give (0, 0), (0, 1), (3000, 0), (3000, 1), which is also the
            // page order of the output.
            if (project == null)
            {
                return;
            }

            project.ResolveLinks();
            List<PlaneModel> orderedPlanes = project.Planes.OrderBy(plane => plane.ElevationZ).ToList();
            List<(Guid planeId, int courseIndex)> planeCourses = new();
            foreach (PlaneModel plane in orderedPlanes)
            {
                foreach (int courseIndex in courses)
                {
                    planeCourses.Add((plane.Id, courseIndex));
                }
            }

            Export2DPlanToPdf(filePath, project, planeCourses, projectName);
        }

        /// <summary>
        /// 按指定平面导出 2D 平面图；单平面工程只是该方法的平凡特例。
        /// </summary>
        public static void Export2DPlanToPdf(string filePath, ProjectDocument project, List<(Guid planeId, int courseIndex)> planeCourses, string projectName)
        {
            // Without nodes there is no extent to scale, so nothing is written. The license check
            // happens inside BuildCourseSchedule: when it fails, every pair comes back empty and
            // the file holds only the blank page added at the end.
            if (project.Nodes == null || !project.Nodes.Any()) return;

            project.ResolveLinks();
            PdfDocument document = new PdfDocument();
            document.Info.Title = "2D平面图导出";
            document.Info.Author = "PSB智能拼砌系统";

            XFont titleFont = new XFont("Microsoft YaHei", 14, XFontStyleEx.Regular);
            XFont legendFont = new XFont("Microsoft YaHei", 9.5, XFontStyleEx.Regular);
            XFont unitFont = new XFont("Microsoft YaHei", 6.5, XFontStyleEx.Regular);
            XFont blockFont = new XFont("Microsoft YaHei", 7.2, XFontStyleEx.Regular);
            XFont blockSmallFont = new XFont("Microsoft YaHei", 6.0, XFontStyleEx.Regular);
            XFont bevelDimFont = new XFont("Microsoft YaHei", 9.5, XFontStyleEx.Regular);

            PlaneModel activePlane = project.GetActivePlane();
            // Lines and blocks with an empty plane id are assigned to the first plane, or to the
            // active plane when the project has none.
            Guid defaultPlaneId = project.Planes.FirstOrDefault()?.Id ?? activePlane.Id;
            Dictionary<Guid, PlaneModel> planeById = project.Planes.ToDictionary(p => p.Id);

            // Only visible, non-auxiliary lines are drawn. Project-list lines are collected first
            // and contour lines second, so a contour's instance replaces a project-list line with
            // the same id.
            Dictionary<Guid, LineModel> linesById = new Dictionary<Guid, LineModel>();
            if (project.Lines != null)
            {
                foreach (LineModel line in project.Lines)
                {
                    if (line != null && line.IsVisible && !line.IsAuxiliary)
                        linesById[line.Id] = line;
                }
            }
            if (project.Contours != null)
            {
                foreach (ContourModel contour in project.Contours)
                {
                    if (contour?.Lines == null) continue;
                    foreach (LineModel line in contour.Lines)
                    {
                        if (line != null && line.IsVisible && !line.IsAuxiliary)
                            linesById[line.Id] = line;
                    }
                }
            }

            // The extent is computed once for the whole document from all nodes and drawn arc
            // lines. Every plan page therefore uses the same scale and placement, and pages for
            // different planes or courses overlay exactly.
            double minX = project.Nodes.Min(n => n.X);
            double minY = project.Nodes.Min(n => n.Y);
            double maxX = project.Nodes.Max(n => n.X);
            double maxY = project.Nodes.Max(n => n.Y);
            foreach (LineModel line in linesById.Values)
            {
                if (line.TryGetArcMetrics(out ArcCircleMetrics arcMetrics))
                {
                    Rect arcBBox = ArcGeometryHelper.GetArcBoundingBox(in arcMetrics, 0.0);
                    minX = Math.Min(minX, arcBBox.Left - line.Thickness);
                    maxX = Math.Max(maxX, arcBBox.Right + line.Thickness);
                    minY = Math.Min(minY, arcBBox.Top - line.Thickness);
                    maxY = Math.Max(maxY, arcBBox.Bottom + line.Thickness);
                }
            }
            // A margin of 1200 units on each side leaves room for wall marks and external callouts
            // beyond the outer lines.
            minX -= 1200;
            minY -= 1200;
            maxX += 1200;
            maxY += 1200;

            double bboxWidth = Math.Max(100, maxX - minX);
            double bboxHeight = Math.Max(100, maxY - minY);
            double centerX = (minX + maxX) / 2.0;
            double centerY = (minY + maxY) / 2.0;
            // Cut-block and railing colours come from project settings with built-in fallbacks and
            // are converted to opaque PDF colours.
            Color exportWallColor = ProjectConstants.GetColor(ProjectConstants.ColorPlanCutBlockOutline, Color.FromRgb(198, 40, 40));
            Color exportBalconyColor = ProjectConstants.GetColor(ProjectConstants.Color2DBalconyRailing, Color.FromRgb(55, 71, 79));
            XColor exportWallXColor = XColor.FromArgb(255, exportWallColor.R, exportWallColor.G, exportWallColor.B);
            XColor exportBalconyXColor = XColor.FromArgb(255, exportBalconyColor.R, exportBalconyColor.G, exportBalconyColor.B);

            XPen guidePen = new XPen(XColor.FromArgb(255, 173, 216, 230), 2.0) { DashStyle = XDashStyle.Dash };
            XPen balconyPen = new XPen(exportBalconyXColor, 1.6) { DashStyle = XDashStyle.Dash };
            XSolidBrush balconyWireBrush = new XSolidBrush(exportBalconyXColor);
            XPen calloutPen = new XPen(XColor.FromArgb(255, 47, 79, 79), 0.9);
            XPen cutBlockPen = new XPen(exportWallXColor, 1.1);
            XSolidBrush blockWhiteBrush = new XSolidBrush(XColor.FromArgb(235, 244, 247, 249));
            XSolidBrush blockReinforceBrush = new XSolidBrush(XColor.FromArgb(235, 255, 228, 225));
            XSolidBrush blockInnerCornerBrush = new XSolidBrush(XColor.FromArgb(235, 255, 253, 224));
            XSolidBrush blockCutBrush = new XSolidBrush(XColor.FromArgb(235, 255, 243, 224));

            // One plan page per plane–course pair that has blocks, each followed immediately by
            // its schedule pages from DrawPageLegend.
            foreach ((Guid targetPlaneId, int courseIndex) in planeCourses)
            {
                (List<CourseBlockNumberedItem> planeNumberedBlocks, List<CourseScheduleRow> scheduleRows) =
                    BuildCourseSchedule(project, courseIndex, targetPlaneId);

                // A pair with no blocks produces neither a plan page nor a schedule.
                if (planeNumberedBlocks.Count == 0) continue;

                // Course 0 gets its own first-course title and course n is numbered n + 1. The
                // plane name is prefixed only when the project has more than one plane.
                string planeName = planeById.TryGetValue(targetPlaneId, out PlaneModel? plane) ? plane.DisplayTitle : activePlane.DisplayTitle;
                string courseTitle = courseIndex != 0 ? $"砌块层 {courseIndex + 1}" : "首层砌块";
                string fullCourseTitle = project.Planes.Count > 1 ? planeName + " - " + courseTitle : courseTitle;

                // An empty target plane id shows every collected line. Otherwise a line belongs to
                // its own plane, or to the default plane when its id is empty.
                List<LineModel> planeVisualLines = linesById.Values
                    .Where(line => targetPlaneId == Guid.Empty || (line.PlaneId != Guid.Empty ? line.PlaneId : defaultPlaneId) == targetPlaneId)
                    .ToList();

                PdfPage page = document.AddPage();
                page.Orientation = PageOrientation.Landscape;
                page.Size = PageSize.A4;

                using (XGraphics canvas = XGraphics.FromPdfPage(page))
                {
                    double pdfPaddingX = 28.0;
                    double pdfPaddingY = 44.0;
                    // The drawing area is the page less 28 points on each side, with 14 more taken
                    // on the right for the reference axis and 44 at the top for the header. On
                    // landscape A4 that is about 772 × 495 points.
                    double tableWidth = Math.Max(50, page.Width.Point - pdfPaddingX * 2 - 14.0);
                    double tableHeight = Math.Max(50, page.Height.Point - pdfPaddingX * 2 - pdfPaddingY);
                    double pdfScale = Math.Min(tableWidth / bboxWidth, tableHeight / bboxHeight);

                    double drawingWidth = bboxWidth * pdfScale;
                    double drawingHeight = bboxHeight * pdfScale;
                    double offsetX = (tableWidth - drawingWidth) / 2.0;
                    double offsetY = (tableHeight - drawingHeight) / 2.0;

                    // 绘制页眉
                    canvas.DrawString("工程名称：" + projectName + "  |  2D平面图", legendFont, XBrushes.DimGray, new XRect(pdfPaddingX, pdfPaddingX - 4, tableWidth, 16), XStringFormats.TopLeft);
                    canvas.DrawString(
                        $"平面图：{fullCourseTitle}  |  砌块共计 {planeNumberedBlocks.Count} 块",
                        titleFont,
                        XBrushes.Black,
                        new XRect(pdfPaddingX, pdfPaddingX + 12, tableWidth, 24),
                        XStringFormats.TopCenter);

                    // 右侧竖向参照轴
                    double axisX = page.Width.Point - 18;
                    // A dash-dot axis near the right edge carries a caption rotated −90°, so it
                    // reads from bottom to top along the axis.
                    XPen axisPen = new XPen(XColor.FromArgb(180, 150, 150, 150), 0.7) { DashStyle = XDashStyle.DashDot };
                    canvas.DrawLine(axisPen, axisX, pdfPaddingX, axisX, page.Height.Point - pdfPaddingX);
                    XGraphicsState axisState = canvas.Save();
                    canvas.TranslateTransform(axisX + 6, page.Height.Point / 2.0);
                    canvas.RotateTransform(-90);
                    canvas.DrawString("平面图互通链接轴辐，长度为工程公称长度", blockSmallFont, XBrushes.Gray, new XRect(-160, -6, 320, 12), XStringFormats.Center);
                    canvas.Restore(axisState);

                    // 世界坐标 → 画布坐标
                    XPoint Transform(double x, double y) =>
                        new XPoint(pdfPaddingX + offsetX + (x - minX) * pdfScale, pdfPaddingX + pdfPaddingY + offsetY + (drawingHeight - (y - minY) * pdfScale));

                    // Page-space centre of the drawing, used below to turn straight-line marks
                    // away from the middle of the plan.
                    double drawingCenterX = pdfPaddingX + offsetX + drawingWidth * 0.5;
                    double drawingCenterY = pdfPaddingX + pdfPaddingY + offsetY + drawingHeight * 0.5;
                    foreach (LineModel line in planeVisualLines)
                    {
                        // Lines missing a node are skipped. Arcs are sampled through the shared
                        // arc helper and straight lines are drawn node to node.
                        if (line.StartNode == null || line.EndNode == null) continue;
                        XPen linePen = line.IsBalconyRailing ? balconyPen : guidePen;
                        XBrush lineBrush = line.IsBalconyRailing ? balconyWireBrush : XBrushes.DarkSlateBlue;

                        if (line.TryGetArcMetrics(out ArcCircleMetrics arcMetrics))
                        {
                            // 圆弧墙：沿应用内部完全一致的弧心几何采样，PDF/接口/应用内容一致。
                            List<Point> sampledPoints = ArcGeometryHelper.SampleArcPoints(in arcMetrics, 0.0, 3.0, true, true);
                            if (sampledPoints.Count >= 2)
                            {
                                XPoint[] points = sampledPoints.Select(point => Transform(point.X, point.Y)).ToArray();
                                canvas.DrawLines(linePen, points);
                            }

                            // mark 紧贴圆弧中线法矢方向指向弧外侧
                            if (!string.IsNullOrEmpty(line.Mark))
                            {
                                // Arc marks sit 24 points from the apex along the outward normal,
                                // whose side comes from the line's cached inward sign. The normal
                                // is flipped when its dot product with the apex's offset from the
                                // centre of the model extent is below −200 model units, that is,
                                // when it points back toward the middle.
                                double markAngle = arcMetrics.StartAngleRad + 0.5 * arcMetrics.SweepAngleRad;
                                (double normalX, double normalY) = arcMetrics.GetRightNormalAtAngle(markAngle);
                                double chordSign = line.CachedInwardSign >= 0 ? 1.0 : -1.0;
                                double outwardX = normalX * -chordSign;
                                double outwardY = normalY * -chordSign;
                                if (outwardX * (arcMetrics.Apex.X - centerX) + outwardY * (arcMetrics.Apex.Y - centerY) < -200)
                                {
                                    outwardX = -outwardX;
                                    outwardY = -outwardY;
                                }

                                XPoint apex = Transform(arcMetrics.Apex.X, arcMetrics.Apex.Y);
                                double outwardOffset = 24;
                                double markX = apex.X + outwardX * outwardOffset;
                                // The Y offset is subtracted because the normal is in model
                                // coordinates, while the page Y axis points down.
                                double markY = apex.Y - outwardY * outwardOffset;
                                canvas.DrawString(line.Mark, bevelDimFont, lineBrush, new XRect(markX - 45, markY - 10, 90, 20), XStringFormats.Center);
                            }
                        }
                        else
                        {
                            XPoint ptS = Transform(line.StartNode.X, line.StartNode.Y);
                            XPoint ptE = Transform(line.EndNode.X, line.EndNode.Y);
                            canvas.DrawLine(linePen, ptS, ptE);

                            // mark 紧贴线段外法线方向
                            if (!string.IsNullOrEmpty(line.Mark))
                            {
                                // Straight-line marks: the page-space unit normal of the line is
                                // flipped, if needed, to point away from the drawing centre. The
                                // mark is then centred 24 points out, in a 90 × 20 box.
                                double midX = (ptS.X + ptE.X) / 2.0;
                                double midY = (ptS.Y + ptE.Y) / 2.0;
                                double chordDx = ptE.X - ptS.X;
                                double chordDy = ptE.Y - ptS.Y;
                                double normX = -chordDy;
                                double normY = chordDx;
                                double chordLen = Math.Sqrt(normX * normX + normY * normY);
                                if (chordLen > 0) { normX /= chordLen; normY /= chordLen; }
                                if (normX * (midX - drawingCenterX) + normY * (midY - drawingCenterY) < 0) { normX = -normX; normY = -normY; }
                                double markX = midX + normX * 24;
                                double markY = midY + normY * 24;
                                canvas.DrawString(line.Mark, bevelDimFont, lineBrush, new XRect(markX - 45, markY - 10, 90, 20), XStringFormats.Center);
                            }
                        }
                    }

                    // 绘制砌块（形状化）+ 编号，短块改用外引编号
                    var numbersToDraw = new List<(CourseBlockNumberedItem Item, int Number)>();
                    // Callout indices count only blocks drawn with an external callout, so their
                    // leaders alternate above and below in the order those blocks appear.
                    int visibleLabelIndex = 0;
                    foreach (CourseBlockNumberedItem labelItem in planeNumberedBlocks)
                    {
                        BlockModel block = labelItem.Block;

                        // 取砌块轮廓（局部坐标 → 世界坐标 → 画布坐标）
                        XPoint[] corners = GetBlockLocalOutlineXPoints(block)
                            .Select(localPt => TransformLocal(localPt, block, minX, minY, pdfScale, pdfPaddingX,
                                                               drawingHeight, pdfPaddingY, offsetX, offsetY))
                            .ToArray();

                        // Fill priority is corner shapes, then reinforced, then cut, then plain.
                        // Cut blocks also get the cut-colour outline whatever their fill.
                        XBrush cornerFill = blockWhiteBrush;
                        if (block.Shape != BlockShapeType.StraightUnit) cornerFill = blockInnerCornerBrush;
                        else if (block.IsReinforced) cornerFill = blockReinforceBrush;
                        else if (labelItem.IsCut) cornerFill = blockCutBrush;
                        XPen blockPen = labelItem.IsCut ? cutBlockPen : calloutPen;
                        canvas.DrawPolygon(blockPen, cornerFill, corners, XFillMode.Alternate);

                        // External callouts are queued and drawn after every block outline, so
                        // their leaders and circles lie on top of neighbouring blocks.
                        if (ShouldUseExternalCallout(block))
                        {
                            numbersToDraw.Add((labelItem, visibleLabelIndex++));
                        }
                        else
                        {
                            DrawBlockCenterLabel(canvas, labelItem, pdfScale, minX, minY, pdfPaddingX, drawingHeight,
                                                 pdfPaddingY, offsetX, offsetY, unitFont, blockFont, blockSmallFont);
                        }
                    }

                    foreach ((CourseBlockNumberedItem labelItem, int callOutIndex) in numbersToDraw)
                    {
                        DrawExternalBlockCallout(
                            canvas,
                            labelItem,
                            callOutIndex,
                            pdfScale,
                            minX,
                            minY,
                            pdfPaddingX,
                            drawingHeight,
                            pdfPaddingY,
                            offsetX,
                            offsetY,
                            blockFont);
                    }
                }

                // 追加本层砌块加工明细表
                DrawPageLegend(document, projectName, fullCourseTitle, planeNumberedBlocks.Count, scheduleRows);
            }

            // If no pair produced a page, one empty landscape page is added so the saved file
            // still has a page.
            if (document.PageCount == 0)
            {
                PdfPage emptyPage = document.AddPage();
                emptyPage.Orientation = PageOrientation.Landscape;
                emptyPage.Size = PageSize.A4;
            }

            document.Save(filePath);
        }

        /// <summary>
        /// 短砌块在块外引出编号圆圈
        /// </summary>
        private static void DrawExternalBlockCallout(XGraphics canvas, CourseBlockNumberedItem labelItem, int calloutIndex, double scale, double minX, double minY, double padding, double drawingHeight, double headerOffset, double offsetX, double offsetY, XFont font)
        {
            // The leader starts at the block's visual centre and ends 260 local units outside the
            // block, across its width. For even callout indices it ends beyond the top face (y =
            // width + 260), for odd ones below the bottom face (y = −260), so neighbouring short
            // blocks stagger their labels. Both points go through TransformLocal, so the leader
            // turns with the block.
            BlockModel block = labelItem.Block;
            Point center = GetBlockVisualCenterLocal(block);
            XPoint anchorLocal = new XPoint(center.X, center.Y);
            double labelLocalY = calloutIndex % 2 == 0 ? block.Width + 260 : -260;
            XPoint labelLocal = new XPoint(center.X, labelLocalY);
            XPoint anchor = TransformLocal(anchorLocal, block, minX, minY, scale, padding, drawingHeight, headerOffset, offsetX, offsetY);
            XPoint labelPoint = TransformLocal(labelLocal, block, minX, minY, scale, padding, drawingHeight, headerOffset, offsetX, offsetY);

            Color exportWallColor = ProjectConstants.GetColor(ProjectConstants.ColorPlanCutBlockOutline, Color.FromRgb(183, 28, 28));
            XColor calloutColor = XColor.FromArgb(255, exportWallColor.R, exportWallColor.G, exportWallColor.B);
            XPen leaderPen = new XPen(calloutColor, 0.9);
            XSolidBrush calloutBrush = new XSolidBrush(calloutColor);
            canvas.DrawLine(leaderPen, anchor, labelPoint);
            canvas.DrawEllipse(calloutBrush, anchor.X - 1.5, anchor.Y - 1.5, 3, 3);

            string numberText = labelItem.Number.ToString();
            XSize numberSize = canvas.MeasureString(numberText, font);
            // The circle radius is 55 % of the number's larger dimension plus 2, with a minimum of
            // 6.5 points, so short numbers share one circle size.
            double radius = Math.Max(6.5, Math.Max(numberSize.Width, numberSize.Height) * 0.55 + 2);
            XRect circleRect = new XRect(labelPoint.X - radius, labelPoint.Y - radius, radius * 2, radius * 2);
            canvas.DrawEllipse(new XPen(calloutColor, 1.0), XBrushes.White, circleRect);
            canvas.DrawString(numberText, font, calloutBrush, circleRect, XStringFormats.Center);
        }

        /// <summary>
        /// 在砌块内部居中标注编号与块型
        /// </summary>
        private static void DrawBlockCenterLabel(XGraphics canvas, CourseBlockNumberedItem labelItem, double scale, double minX, double minY, double padding, double drawingHeight, double headerOffset, double offsetX, double offsetY, XFont fullFont, XFont numberFont, XFont smallFont)
        {
            BlockModel block = labelItem.Block;
            (XPoint center, double availableLength, double availableWidth) = GetBlockSafeTextZone(block);
            // The text zone is in local units; multiplying by the page scale gives the room
            // available on paper.
            XPoint cPt = TransformLocal(center, block, minX, minY, scale, padding, drawingHeight, headerOffset, offsetX, offsetY);
            double maxTextWidth = availableLength * scale;
            double maxTextHeight = availableWidth * scale;
            // Text is rotated by the negative block rotation because the model's Y axis is flipped
            // on the page. Corner blocks turn a further −90°, since their long side runs along
            // local Y.
            double currentRotation = -block.RotationZ;
            if (block.Shape != BlockShapeType.StraightUnit) currentRotation -= 90;

            string fullText = $"#{labelItem.Number}-{labelItem.ShortPlanMark}";
            string fallbackBlockText = $"#{labelItem.Number}({labelItem.ActualLengthMm:F0})";
            string numberText = labelItem.Number.ToString();
            string text = numberText;
            XFont displayFont = numberFont;

            // RALMEBEX blocks always show only their number. Other blocks try the full label, then a
            // number-and-length label, then the number alone.
            if (!block.IsRalmebex) // 普通砌块尝试交叉放置
            {
                // When the zone is more than 1.15 times taller than it is wide, the text turns
                // another −90° and the limits swap, so the label runs along the longer side.
                if (maxTextHeight > maxTextWidth * 1.15)
                {
                    currentRotation -= 90;
                    double tempSwap = maxTextHeight;
                    maxTextHeight = maxTextWidth;
                    maxTextWidth = tempSwap;
                }

                // The full label is tried first, then number plus length, both in the full font
                // and with 2 points of width and 1 of height to spare. If neither fits, the plain
                // number is kept.
                XSize fullSize = canvas.MeasureString(fullText, fullFont);
                if (fullSize.Width <= maxTextWidth - 2 && fullSize.Height <= maxTextHeight - 1)
                {
                    text = fullText;
                    displayFont = fullFont;
                }
                else
                {
                    XSize fallbackBlockSize = canvas.MeasureString(fallbackBlockText, fullFont);
                    if (fallbackBlockSize.Width <= maxTextWidth - 2 && fallbackBlockSize.Height <= maxTextHeight - 1)
                    {
                        text = fallbackBlockText;
                        displayFont = fullFont;
                    }
                }
            }

            // The plain number drops to the small font when even it overflows the zone; it is
            // drawn anyway, as there is no further fallback.
            if (text == numberText)
            {
                XSize numberSize = canvas.MeasureString(numberText, numberFont);
                if (numberSize.Width > maxTextWidth || numberSize.Height > maxTextHeight)
                {
                    displayFont = smallFont;
                }
            }

            // 旋转到可读方向后绘制
            currentRotation = NormalizeReadablePdfAngle(currentRotation);
            // Normalisation is applied after all rotations are summed, so the final text never
            // reads upside down.
            XGraphicsState state = canvas.Save();
            canvas.TranslateTransform(cPt.X, cPt.Y);
            canvas.RotateTransform(currentRotation);

            XSize textSize = canvas.MeasureString(text, displayFont);
            // The text box is the measured text plus 2 points on each side, at least 4 × 4,
            // centred on the translated origin.
            XRect textRect = new XRect(-textSize.Width / 2.0 - 2, -textSize.Height / 2.0, Math.Max(4.0, textSize.Width + 4), Math.Max(4.0, textSize.Height));

            Color exportWallColor = ProjectConstants.GetColor(ProjectConstants.ColorPlanCutBlockOutline, Color.FromRgb(165, 25, 25));
            // Cut blocks draw their label in the cut colour, matching their outline.
            XBrush textBrush = labelItem.IsCut
                ? new XSolidBrush(XColor.FromArgb(255, exportWallColor.R, exportWallColor.G, exportWallColor.B))
                : XBrushes.Black;
            canvas.DrawString(text, displayFont, textBrush, textRect, XStringFormats.Center);

            canvas.Restore(state);
        }

        /// <summary>
        /// Folds an angle into (−180, 180], then turns it by 180° when it points left, giving a
        /// result in (−90.5, 89.5]. Examples: 135 → −45, −135 → 45, 90 → −90, 270 → −90. The
        /// half-degree margins decide which way exactly vertical text faces: 90 becomes −90, and
        /// −90 stays as it is.
        /// </summary>
        public static double NormalizeReadablePdfAngle(double angleDeg)
        {
            while (angleDeg <= -180)
            {
                angleDeg += 360;
            }
            while (angleDeg > 180)
            {
                angleDeg -= 360;
            }
            if (angleDeg > 89.5 || angleDeg <= -90.5)
            {
                angleDeg -= 180;
                while (angleDeg <= -180)
                {
                    angleDeg += 360;
                }
                while (angleDeg > 180)
                {
                    angleDeg -= 360;
                }
            }
            return angleDeg;
        }

        /// <summary>
        /// 追加砌块加工明细表页（行数超出时自动续页）
        /// </summary>
        private static void DrawPageLegend(PdfDocument doc, string projectName, string pageTitle, int totalCount, List<CourseScheduleRow> scheduleRows)
        {
            XFont titleFont = new XFont("Microsoft YaHei", 13.5, XFontStyleEx.Regular);
            XFont headerFont = new XFont("Microsoft YaHei", 9.0, XFontStyleEx.Regular);
            XFont rowFont = new XFont("Microsoft YaHei", 8.5, XFontStyleEx.Regular);
            XFont rowBoldFont = new XFont("Microsoft YaHei", 8.5, XFontStyleEx.Regular);
            XFont axisFont = new XFont("Microsoft YaHei", 5.5, XFontStyleEx.Regular);
            Color exportWallColor = ProjectConstants.GetColor(ProjectConstants.ColorPlanCutBlockOutline, Color.FromRgb(183, 28, 28));
            XBrush cutNumberBrush = new XSolidBrush(XColor.FromArgb(255, exportWallColor.R, exportWallColor.G, exportWallColor.B));

            // rowIt carries over between pages: each pass of the outer loop adds one page and
            // continues from the row where the previous page stopped.
            int rowIt = 0;
            int scheduleRowPageIdx = 1;

            // The rowIt == 0 clause makes the loop run once even with no rows, so every plan page
            // gets a schedule page; the break at the end then stops it.
            while (rowIt < scheduleRows.Count || rowIt == 0)
            {
                PdfPage legendPage = doc.AddPage();
                legendPage.Orientation = PageOrientation.Landscape;
                legendPage.Size = PageSize.A4; // 与主平面图保持同一图幅
                double legendX = 28.0;
                // Rows may run down to 28 points above the bottom edge.
                double legendWidth = Math.Max(100.0, legendPage.Width.Point - legendX * 2);
                double legendY = 28.0;
                double legendMaxH = legendPage.Height.Point - legendY;

                using XGraphics g = XGraphics.FromPdfPage(legendPage);

                double codeLabelSafeX = 16.0;
                XPen divLinePen = new XPen(XColor.FromArgb(180, 150, 150, 150), 0.7) { DashStyle = XDashStyle.DashDot };
                // A dash-dot divider 16 points from the left edge carries a rotated caption, like
                // the axis on the plan page.
                g.DrawLine(divLinePen, codeLabelSafeX, legendY, codeLabelSafeX, legendPage.Height.Point - legendY);

                XGraphicsState axisTextState = g.Save();
                g.TranslateTransform(codeLabelSafeX - 5, legendPage.Height.Point / 2.0);
                g.RotateTransform(-90);
                g.DrawString("【派刀顺序线范例区：长度与下表物料清单指标完全严格等价对应】", axisFont, XBrushes.Gray, new XRect(-160, -6, 320, 12), XStringFormats.Center);
                g.Restore(axisTextState);

                // 标识当前台账页码
                string pageNoSuffix = scheduleRowPageIdx <= 1 ? "" : $" (附录明细表续 {scheduleRowPageIdx})";
                // Pages after the first carry a continuation suffix with their page index,
                // starting at 2.
                g.DrawString("工程名称：" + projectName + "  |  砌块加工明细表" + pageNoSuffix, headerFont, XBrushes.DimGray, new XRect(legendX, 24, legendWidth, 16), XStringFormats.TopLeft);
                g.DrawString($"墙体施工图纸：{pageTitle}  |  砌块共计 {totalCount} 块", titleFont, XBrushes.Black, new XRect(legendX, 40, legendWidth, 24), XStringFormats.TopLeft);

                // 列表表头背景
                double colWidth1 = legendWidth * 0.21;
                // Column widths are fixed shares of the table width: 21 %, 22 %, 14 % and 8 %,
                // with the last column taking the remaining 35 %.
                double colWidth2 = legendWidth * 0.22;
                double colWidth3 = legendWidth * 0.14;
                double colWidth4 = legendWidth * 0.08;
                double colWidth5 = legendWidth - colWidth1 - colWidth2 - colWidth3 - colWidth4;

                double tblHeaderY = 76;
                double rowHeight = 24;
                XPen borderPen = new XPen(XColor.FromArgb(255, 180, 190, 200), 0.8);
                XBrush tblBackBrush = new XSolidBrush(XColor.FromArgb(255, 227, 242, 253));
                g.DrawRectangle(borderPen, tblBackBrush, legendX, tblHeaderY, legendWidth, rowHeight);

                double nextX = legendX;
                double textOffsetX = nextX + colWidth1;
                g.DrawLine(borderPen, textOffsetX, tblHeaderY, textOffsetX, tblHeaderY + rowHeight);
                g.DrawLine(borderPen, textOffsetX + colWidth2, tblHeaderY, textOffsetX + colWidth2, tblHeaderY + rowHeight);
                g.DrawLine(borderPen, textOffsetX + colWidth2 + colWidth3, tblHeaderY, textOffsetX + colWidth2 + colWidth3, tblHeaderY + rowHeight);
                g.DrawLine(borderPen, textOffsetX + colWidth2 + colWidth3 + colWidth4, tblHeaderY, textOffsetX + colWidth2 + colWidth3 + colWidth4, tblHeaderY + rowHeight);

                g.DrawString("砌块物料编号段落", rowBoldFont, XBrushes.Black, new XRect(nextX + 5, tblHeaderY, colWidth1 - 10, rowHeight), XStringFormats.CenterLeft);
                g.DrawString("通用石材物料牌型", rowBoldFont, XBrushes.Black, new XRect(textOffsetX + 5, tblHeaderY, colWidth2 - 10, rowHeight), XStringFormats.CenterLeft);
                g.DrawString("单体实长", rowBoldFont, XBrushes.Black, new XRect(textOffsetX + colWidth2 + 4, tblHeaderY, colWidth3 - 8, rowHeight), XStringFormats.Center);
                g.DrawString("累计件数", rowBoldFont, XBrushes.Black, new XRect(textOffsetX + colWidth2 + colWidth3 + 4, tblHeaderY, colWidth4 - 8, rowHeight), XStringFormats.Center);
                g.DrawString("加工操作提示", rowBoldFont, XBrushes.Black, new XRect(textOffsetX + colWidth2 + colWidth3 + colWidth4 + 5, tblHeaderY, colWidth5 - 10, rowHeight), XStringFormats.CenterLeft);

                double currY = tblHeaderY + rowHeight;
                int drawnInPage = 0;
                const double rowTextYPadding = 11.0;
                while (rowIt < scheduleRows.Count)
                {
                    CourseScheduleRow sRow = scheduleRows[rowIt];
                    // A fixed phrase is removed from the operation note before the note appears in
                    // the remarks column.
                    string cleanupTips = sRow.OperationNote.Replace("异形端面打磨", string.Empty).Trim();

                    // Each cell wraps to its own column width and line limit (8, 4, 3, 2 and 6
                    // lines); text beyond a limit is dropped.
                    List<string> labelLines = WrapTextByMaxWidth(g, sRow.NumbersRangeText, rowFont, Math.Max(20, colWidth1 - 10), 8);
                    List<string> catalogLines = WrapTextByMaxWidth(g, sRow.CatalogMark, rowFont, Math.Max(20, colWidth2 - 10), 4);
                    List<string> lenLines = WrapTextByMaxWidth(g, sRow.ActualLengthText, rowFont, Math.Max(20, colWidth3 - 8), 3);
                    List<string> countLines = WrapTextByMaxWidth(g, $"{sRow.Count}件", rowFont, Math.Max(15, colWidth4 - 6), 2);
                    List<string> remarkLines = WrapTextByMaxWidth(g, cleanupTips, rowFont, Math.Max(20, colWidth5 - 10), 6);

                    // The row is as tall as its longest cell: 11 points per line plus 7, at least
                    // 19. Three lines give 40.
                    int rowMaxLines = Math.Max(1, Math.Max(labelLines.Count, Math.Max(catalogLines.Count, Math.Max(lenLines.Count, Math.Max(countLines.Count, remarkLines.Count)))));
                    double currentRowHeight = Math.Max(19, rowMaxLines * rowTextYPadding + 7);

                    // A row that would cross the bottom moves to a new page, but only once this
                    // page already holds a row. The first row on a page is always drawn, so a row
                    // taller than a page cannot stall the loop.
                    if (currY + currentRowHeight > legendMaxH && drawnInPage > 0)
                    {
                        break; // 页面剩余高度不足，续到新的明细表页
                    }

                    // 切割件浅黄底色，其余隔行浅灰
                    XBrush rowBkgBrush = sRow.IsCut ? new XSolidBrush(XColor.FromArgb(255, 255, 248, 225)) : (drawnInPage % 2 == 1 ? new XSolidBrush(XColor.FromArgb(255, 248, 250, 252)) : XBrushes.White);
                    // Cut rows get a pale yellow background. Other rows alternate white and pale
                    // grey by their position on this page, restarting on each page.
                    g.DrawRectangle(borderPen, rowBkgBrush, legendX, currY, legendWidth, currentRowHeight);
                    g.DrawLine(borderPen, textOffsetX, currY, textOffsetX, currY + currentRowHeight);
                    g.DrawLine(borderPen, textOffsetX + colWidth2, currY, textOffsetX + colWidth2, currY + currentRowHeight);
                    g.DrawLine(borderPen, textOffsetX + colWidth2 + colWidth3, currY, textOffsetX + colWidth2 + colWidth3, currY + currentRowHeight);
                    g.DrawLine(borderPen, textOffsetX + colWidth2 + colWidth3 + colWidth4, currY, textOffsetX + colWidth2 + colWidth3 + colWidth4, currY + currentRowHeight);

                    XBrush rowTextBrushed = sRow.IsCut ? cutNumberBrush : XBrushes.Black;

                    DrawWrappedCellText(g, labelLines, rowFont, rowTextBrushed, nextX + 5, currY, colWidth1 - 10, currentRowHeight, rowTextYPadding, false);
                    DrawWrappedCellText(g, catalogLines, rowFont, XBrushes.Black, textOffsetX + 5, currY, colWidth2 - 10, currentRowHeight, rowTextYPadding, false);
                    DrawWrappedCellText(g, lenLines, rowFont, rowTextBrushed, textOffsetX + colWidth2 + 4, currY, colWidth3 - 8, currentRowHeight, rowTextYPadding, true);
                    DrawWrappedCellText(g, countLines, rowFont, XBrushes.DarkSlateBlue, textOffsetX + colWidth2 + colWidth3 + 4, currY, colWidth4 - 8, currentRowHeight, rowTextYPadding, true);
                    DrawWrappedCellText(g, remarkLines, rowFont, rowTextBrushed, textOffsetX + colWidth2 + colWidth3 + colWidth4 + 5, currY, colWidth5 - 10, currentRowHeight, rowTextYPadding, false);

                    currY += currentRowHeight;
                    rowIt++;
                    drawnInPage++;
                }

                scheduleRowPageIdx++;
                // With no rows, the loop ends after the single header-only page.
                if (scheduleRows.Count == 0) break; // 无明细时只输出一页
            }
        }

        private static void DrawWrappedCellText(XGraphics g, List<string> lines, XFont f, XBrush brush, double x, double y, double w, double h, double lineH, bool alignCenter)
        {
            // Lines are stacked lineH apart and the block is centred vertically in the cell. A
            // 40-point cell with 3 lines of 11 starts 3.5 points down.
            if (lines == null || lines.Count == 0) return;
            double totalTextH = lines.Count * lineH;
            double startY = y + (h - totalTextH) / 2.0;
            XStringFormat strFormat = alignCenter ? XStringFormats.Center : XStringFormats.CenterLeft;
            double safeWidth = Math.Max(4, w);

            for (int li = 0; li < lines.Count; li++)
            {
                XRect rect = new XRect(x, startY + li * lineH, safeWidth, lineH);
                g.DrawString(lines[li], f, brush, rect, strFormat);
            }
        }

        /// <summary>
        /// 生成本层砌块流水编号与按规格合并的加工明细行
        /// </summary>
        public static (List<CourseBlockNumberedItem>, List<CourseScheduleRow>) BuildCourseSchedule(ProjectDocument project, int courseIndex, Guid? planeId = null)
        {
            // Returns the course's blocks numbered in construction order, plus the schedule rows
            // that merge them. Both lists are empty when there are no blocks or the license check
            // fails.
            List<CourseBlockNumberedItem> items = new List<CourseBlockNumberedItem>();
            List<CourseScheduleRow> rows = new List<CourseScheduleRow>();
            if (project?.Blocks == null || !LicenseGuard.IsActivated())
            {
                return (items, rows);
            }

            project.ResolveLinks();
            PlaneModel activePlane = project.GetActivePlane();
            Guid defaultPlaneId = project.Planes.FirstOrDefault()?.Id ?? activePlane.Id;
            Dictionary<Guid, PlaneModel> planeById = project.Planes.ToDictionary(p => p.Id);
            HashSet<Guid> validPlaneIds = planeById.Keys.ToHashSet();
            Dictionary<Guid, LineModel> linesById = new Dictionary<Guid, LineModel>();
            Dictionary<Guid, int> lineOrder = new Dictionary<Guid, int>();
            int nextLineOrder = 1;

            // A contour's elevation is that of its own plane, else that of the plane of its first
            // line with a plane, else that of the default plane. An id with no matching plane
            // counts as elevation 0.
            double ContourElevation(ContourModel contour)
            {
                Guid contourPlaneId = contour.PlaneId != Guid.Empty
                    ? contour.PlaneId
                    : contour.Lines?.FirstOrDefault(l => l != null && l.PlaneId != Guid.Empty)?.PlaneId ?? defaultPlaneId;
                if (!planeById.TryGetValue(contourPlaneId, out PlaneModel? contourPlane))
                {
                    return 0;
                }
                return contourPlane.ElevationZ;
            }

            if (project.Contours != null)
            {
                // Contours are ordered by elevation, then type, then order within type; this order
                // decides how walls, and so their blocks, are numbered.
                List<ContourModel> orderedContours = project.Contours
                    .OrderBy(ContourElevation)
                    .ThenBy(c => c.ContourType)
                    .ThenBy(c => c.OrderInType)
                    .ToList();
                int contourNumber = 1;
                foreach (ContourModel contour in orderedContours)
                {
                    if (contour.Lines == null) continue;

                    int lineNumber = 1;
                    foreach (LineModel line in contour.Lines)
                    {
                        if (line == null) continue;

                        // A line without a mark gets one built from the contour's and the line's
                        // positions in this order. The mark is written into the line itself, so it
                        // stays on the project after the export.
                        if (string.IsNullOrWhiteSpace(line.Mark))
                        {
                            line.Mark = $"墙{contourNumber}-{lineNumber}";
                        }
                        linesById[line.Id] = line;
                        // lineOrder gives each line id the position of its first appearance:
                        // contour lines first, then project lines not yet seen. Blocks are sorted
                        // by it below.
                        if (!lineOrder.ContainsKey(line.Id))
                        {
                            lineOrder[line.Id] = nextLineOrder++;
                        }
                        lineNumber++;
                    }
                    contourNumber++;
                }
            }

            if (project.Lines != null)
            {
                foreach (LineModel line in project.Lines)
                {
                    // TryAdd keeps the contour instance when a project line has the same id.
                    linesById.TryAdd(line.Id, line);
                    if (!lineOrder.ContainsKey(line.Id))
                    {
                        lineOrder[line.Id] = nextLineOrder++;
                    }
                }
            }

            // A block belongs to the course by index. When a non-empty plane id is given, it must
            // also resolve to that plane through ResolveBlockPlaneId.
            List<BlockModel> courseBlocks = project.Blocks
                .Where(b => b.CourseIndex == courseIndex
                            && (!planeId.HasValue || planeId.Value == Guid.Empty
                                || ResolveBlockPlaneId(b, project, linesById, validPlaneIds, defaultPlaneId) == planeId.Value))
                .ToList();
            if (courseBlocks.Count == 0)
            {
                return (items, rows);
            }

            // Blocks are ordered wall by wall in lineOrder, with blocks on unknown lines last
            // (order 9999), then by distance along the wall, then by height.
            List<BlockModel> orderedBlocks = courseBlocks
                .OrderBy(b => lineOrder.TryGetValue(b.ParentLineId, out int order) ? order : 9999)
                .ThenBy(b => GetBlockOrderAlongLine(b, linesById))
                .ThenBy(b => b.Position.Z)
                .ToList();

            int number = 1;
            foreach (BlockModel block in orderedBlocks)
            {
                string wallMark = linesById.TryGetValue(block.ParentLineId, out LineModel? parentLine) && !string.IsNullOrWhiteSpace(parentLine.Mark)
                    ? parentLine.Mark
                    : "-";
                string catalogMark = ProjectWarehouse.GetSpecificationBlockName(block);
                BlockCatalogItem catalogItem = BlockCatalogService.Instance.MatchBlockModel(block);
                // Actual length is rounded to whole units. Factory length is the block's own value
                // when positive, else what the catalog orders for this length, else the actual
                // length. It is never less than the actual length, so cutAmount is never negative.
                // Example: actual 550 with a catalog length of 600 gives a cut of 50.
                double actualLength = Math.Round(block.Length);
                double factoryLength = block.FactoryLength > 0
                    ? Math.Round(block.FactoryLength)
                    : catalogItem != null ? Math.Round(catalogItem.GetOrderableFactoryLength(actualLength)) : actualLength;
                if (factoryLength < actualLength)
                {
                    factoryLength = actualLength;
                }
                double cutAmount = Math.Round(factoryLength - actualLength);
                // A block also counts as cut when its note contains one of several cutting or
                // slotting keywords, even if no length is removed.
                bool noteMentionsCut = !string.IsNullOrWhiteSpace(block.Note)
                    && (block.Note.Contains("切割", StringComparison.OrdinalIgnoreCase)
                        || block.Note.Contains("裁切", StringComparison.OrdinalIgnoreCase)
                        || block.Note.Contains("锯切", StringComparison.OrdinalIgnoreCase)
                        || block.Note.Contains("截短", StringComparison.OrdinalIgnoreCase)
                        || block.Note.Contains("切除", StringComparison.OrdinalIgnoreCase)
                        || block.Note.Contains("开槽", StringComparison.OrdinalIgnoreCase));
                bool isCut = (block.HasAngledCut || cutAmount >= 1 || block.IsTenonCutOff) | noteMentionsCut;
                // Prefix priority: the block's custom prefix, then the catalog prefix, then "RALMEBEX"
                // or "B".
                string prefix = !string.IsNullOrWhiteSpace(block.CustomMarkPrefix)
                    ? block.CustomMarkPrefix
                    : catalogItem != null && !string.IsNullOrWhiteSpace(catalogItem.MarkPrefix)
                        ? catalogItem.MarkPrefix
                        : block.IsRalmebex ? "RALMEBEX" : "B";

                // Numbers run 1, 2, 3 … in the sorted order; the same numbers are drawn on the
                // plan and listed in the schedule ranges.
                items.Add(new CourseBlockNumberedItem
                {
                    Block = block,
                    Number = number++,
                    WallMark = wallMark,
                    CatalogMark = catalogMark,
                    ShortPlanMark = BuildShortPlanMark(block, prefix, actualLength, cutAmount, isCut),
                    ActualLengthMm = actualLength,
                    FactoryLengthMm = factoryLength,
                    IsCut = isCut,
                    OperationNote = BuildOperationNote(block, cutAmount, isCut)
                });
            }

            // Blocks share a schedule row when these all match: catalog mark, rounded length,
            // rounded short bevel edge (the length again for unbeveled blocks), cut state and
            // operation note. Rows are ordered by their lowest block number.
            var groups = items
                .GroupBy(item => (
                    item.CatalogMark,
                    (int)Math.Round(item.ActualLengthMm),
                    item.Block.HasAngledCut ? (int)Math.Round(GetBeveledEdgeLengths(item.Block).Item2) : (int)Math.Round(item.ActualLengthMm),
                    item.IsCut,
                    item.OperationNote))
                .OrderBy(group => group.Min(item => item.Number))
                .ToList();
            foreach (var group in groups)
            {
                // Length text, cut state and note are taken from the first block of the group; the
                // numbers are sorted before being compressed into ranges.
                List<int> numbers = group.Select(item => item.Number).OrderBy(n => n).ToList();
                CourseBlockNumberedItem first = group.First();
                rows.Add(new CourseScheduleRow
                {
                    NumbersRangeText = FormatNumberRanges(numbers),
                    CatalogMark = first.CatalogMark,
                    ActualLengthText = FormatActualLengthText(first),
                    Count = numbers.Count,
                    IsCut = first.IsCut,
                    OperationNote = first.OperationNote,
                    FirstBlockNumber = numbers[0]
                });
            }

            return (items, rows);
        }

        /// <summary>
        /// 砌块沿所属墙线的排序距离
        /// </summary>
        private static double GetBlockOrderAlongLine(BlockModel block, Dictionary<Guid, LineModel> linesById)
        {
            // The block's visual centre is rotated by RotationZ and moved to the block's position,
            // giving the world point that is measured along the parent line.
            Point localCenter = GetBlockVisualCenterLocal(block);
            double rotationRad = block.RotationZ * Math.PI / 180.0;
            double cos = Math.Cos(rotationRad);
            double sin = Math.Sin(rotationRad);
            Point worldCenter = new Point(
                block.Position.X + localCenter.X * cos - localCenter.Y * sin,
                block.Position.Y + localCenter.X * sin + localCenter.Y * cos);

            // Without a usable parent line, the key is X × 1000 + Y, which sorts mainly by X and
            // breaks ties by Y.
            if (!linesById.TryGetValue(block.ParentLineId, out LineModel? line) || line.StartNode == null || line.EndNode == null)
            {
                return worldCenter.X * 1000 + worldCenter.Y;
            }

            if (line.TryGetArcMetrics(out ArcCircleMetrics arc))
            {
                // On an arc, the centre is projected onto the arc within 800 units, and the
                // distance along the arc is used. If that fails, the angle from the arc's
                // mid-angle, folded into −π..π, becomes a signed distance from the arc's middle
                // shifted by half the arc length. SagittaSign sets which way along the arc counts
                // as increasing.
                if (ArcGeometryHelper.TryProjectOntoArc(in arc, worldCenter, 800.0, out double distanceAlongArc, out _, out _))
                {
                    return distanceAlongArc;
                }

                double midAngle = arc.StartAngleRad + 0.5 * arc.SweepAngleRad;
                double relativeAngle = (Math.Atan2(worldCenter.Y - arc.Center.Y, worldCenter.X - arc.Center.X) - midAngle + Math.PI) % TwoPi;
                if (relativeAngle < 0)
                {
                    relativeAngle += TwoPi;
                }
                return 0.5 * arc.ArcLength + arc.Radius * ((relativeAngle - Math.PI) * arc.SagittaSign);
            }

            double dx = line.EndNode.X - line.StartNode.X;
            double dy = line.EndNode.Y - line.StartNode.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            // On a straight line, the key is the scalar projection onto the start-to-end
            // direction. For a line shorter than 1, it is the sum of the X and Y offsets from the
            // start.
            if (!(length < 1))
            {
                return (worldCenter.X - line.StartNode.X) * (dx / length) + (worldCenter.Y - line.StartNode.Y) * (dy / length);
            }
            return worldCenter.X - line.StartNode.X + (worldCenter.Y - line.StartNode.Y);
        }

        /// <summary>
        /// Plane of a block, in priority order: its own plane id if it names an existing plane;
        /// then its parent line's plane, under the same condition; then, when there are several
        /// planes, the highest plane at or below the block's Z plus a tolerance of 5; finally the
        /// default plane. Example: with planes at 0 and 3000, a block at Z = 2998 resolves to the
        /// 3000 plane.
        /// </summary>
        public static Guid ResolveBlockPlaneId(BlockModel block, ProjectDocument project, Dictionary<Guid, LineModel> linesById, HashSet<Guid> validPlaneIds, Guid defaultPlaneId)
        {
            if (block.PlaneId != Guid.Empty && validPlaneIds.Contains(block.PlaneId))
            {
                return block.PlaneId;
            }

            if (block.ParentLineId != Guid.Empty
                && linesById.TryGetValue(block.ParentLineId, out LineModel? parentLine)
                && parentLine.PlaneId != Guid.Empty
                && validPlaneIds.Contains(parentLine.PlaneId))
            {
                return parentLine.PlaneId;
            }

            if (project.Planes != null && project.Planes.Count > 1)
            {
                PlaneModel? plane = project.Planes
                    .Where(p => p.ElevationZ <= block.Position.Z + 5)
                    .OrderByDescending(p => p.ElevationZ)
                    .FirstOrDefault();
                if (plane != null)
                {
                    return plane.Id;
                }
            }

            return defaultPlaneId;
        }

        private static string BuildOperationNote(BlockModel block, double cutAmount, bool isCut)
        {
            // Beveled blocks take the bevel note; for the others, the text below depends on
            // RALMEBEX, cut state and the block's note.
            if (block.HasAngledCut)
            {
                return BuildBevelOperationNote(block, cutAmount);
            }

            // For RALMEBEX blocks, only the custom part extracted from the note is appended, after
            // a full-width semicolon, and only when the generated text does not already contain
            // it.
            string customComment = CornerCutService.ExtractCustomCommentOnly(block.Note);
            if (block.IsRalmebex)
            {
                string widthText = !(Math.Abs(block.Width - 300) < 1)
                    ? $"非标宽度 {block.Width:F0}mm"
                    : "标准宽度 300mm";
                string note;
                // A cut RALMEBEX block with nothing removed from its length uses the user's note
                // as its main text, or a generic shaping text with the width. One with a length
                // cut states the amount and the width.
                if (isCut)
                {
                    if (!(cutAmount >= 1))
                    {
                        note = !string.IsNullOrWhiteSpace(block.Note) ? block.Note : "RALMEBEX 异形加工(" + widthText + ")";
                    }
                    else
                    {
                        note = $"RALMEBEX 截短 {cutAmount:F0}mm，{widthText})";
                    }
                }
                else
                {
                    note = "RALMEBEX 标准块(" + widthText + ")";
                }

                if (string.IsNullOrWhiteSpace(customComment) || note.Contains(customComment, StringComparison.OrdinalIgnoreCase))
                {
                    return note;
                }
                return note + "；" + customComment;
            }

            // Uncut blocks name their shape (reinforced or standard for straight blocks) and
            // append the whole user note.
            if (!isCut)
            {
                string shapeNote;
                switch (block.Shape)
                {
                    case BlockShapeType.CornerLeft:
                        shapeNote = "左转角块";
                        break;
                    case BlockShapeType.CornerRight:
                        shapeNote = "右转角块";
                        break;
                    default:
                        shapeNote = block.IsReinforced ? "加强块" : "标准块";
                        break;
                }
                if (string.IsNullOrWhiteSpace(block.Note))
                {
                    return shapeNote;
                }
                return shapeNote + "；" + block.Note;
            }

            // For cut non-RALMEBEX blocks, a user note replaces the generated text.
            if (!string.IsNullOrWhiteSpace(block.Note))
            {
                return block.Note;
            }
            // Here the block is cut, not beveled and has no note. Less than 1 removed therefore
            // means the tenon is cut off, which gets a generic shaping text; otherwise the cut
            // amount is stated.
            if (!(cutAmount >= 1))
            {
                return "异形加工";
            }
            return $"按出厂长度切割 {cutAmount:F0}mm";
        }

        /// <summary>
        /// Compresses sorted block numbers into text. Runs of three or more become a-b, pairs are
        /// listed, and single numbers stand alone. Example: [1, 2, 3, 5, 6, 9] gives "1-3, 5, 6,
        /// 9", and null or empty input gives "-". The input must be ascending, and a repeated
        /// number ends a run.
        /// </summary>
        public static string FormatNumberRanges(IReadOnlyList<int> sortedNumbers)
        {
            if (sortedNumbers == null || sortedNumbers.Count == 0)
            {
                return "-";
            }

            List<string> ranges = new List<string>();
            for (int i = 0; i < sortedNumbers.Count; i++)
            {
                int rangeStart = sortedNumbers[i];
                int rangeEnd = rangeStart;
                while (i + 1 < sortedNumbers.Count && sortedNumbers[i + 1] == rangeEnd + 1)
                {
                    rangeEnd = sortedNumbers[++i];
                }

                if (rangeEnd - rangeStart >= 2)
                {
                    ranges.Add($"{rangeStart}-{rangeEnd}");
                }
                else if (rangeEnd == rangeStart + 1)
                {
                    ranges.Add($"{rangeStart}, {rangeEnd}");
                }
                else
                {
                    ranges.Add(rangeStart.ToString());
                }
            }
            return string.Join(", ", ranges);
        }

        /// <summary>
        /// Text zone of a block in its local frame, returned as centre, length and width. lockDepth
        /// is capped at 45 % of the width, so the lock never takes a narrow block's whole zone.
        /// </summary>
        public static (XPoint, double, double) GetBlockSafeTextZone(BlockModel block)
        {
            double width = block.Width;
            double length = block.Length;
            double lockDepth = Math.Min(ProjectConstants.LockDepth, width * 0.45);
            if (block.Shape == BlockShapeType.StraightUnit)
            {
                if (block.HasAngledCut)
                {
                    return GetAngledBlockSafeTextZone(block, lockDepth);
                }

                // RALMEBEX blocks have flat ends. A groove cuts into the text area, so it adds to the
                // inset. A tenon protrudes outside the block, so it does not.
                EdgeTopology leftEdge = block.IsRalmebex ? EdgeTopology.FlatCut : block.LeftEdge;
                EdgeTopology rightEdge = block.IsRalmebex ? EdgeTopology.FlatCut : block.RightEdge;
                double startInset = leftEdge == EdgeTopology.Groove ? lockDepth + 15 : 15;
                double endInset = rightEdge == EdgeTopology.Groove ? lockDepth + 15 : 15;
                // Straight blocks keep 15 clear at each end and 12 on each long side, each size
                // floored at 20; the centre shifts away from the end with the larger inset.
                // Example: length 600 with a right groove and lockDepth 50 gives insets of 15 and
                // 65, so a zone 520 long centred at x = 275.
                double availableLength = Math.Max(20, length - startInset - endInset);
                double availableWidth = Math.Max(20, width - 24);
                return (new XPoint(startInset + availableLength * 0.5, width * 0.5), availableLength, availableWidth);
            }

            // Corner blocks use a zone centred at 45 % of their length, with both sizes reduced by
            // the lock depth and a margin and floored at 40 and 20.
            return (new XPoint(width * 0.5, length * 0.45), Math.Max(40, length - lockDepth - 30), Math.Max(20, width - lockDepth - 20));
        }

        /// <summary>
        /// Outline of a block in local coordinates, before TransformLocal rotates and places it.
        /// Straight blocks have x along the length and y across the width, with the origin at a
        /// corner, and end locks drawn as rectangular notches (grooves) or tabs (tenons) centred
        /// across the width. Corner blocks run their length along y. An unknown shape yields an
        /// empty list.
        /// </summary>
        public static List<Point> GetBlockLocalOutlinePoints(BlockModel block)
        {
            List<Point> points = new List<Point>();
            double width = block.Width;
            double length = block.Length;
            // The lock depth is capped at 45 % of the width, and a lock at least as wide as the
            // block is narrowed to a third of it. margin then centres the lock: width 300 and lock
            // width 100 give a lock from y 100 to 200.
            double lockDepth = Math.Min(ProjectConstants.LockDepth, width * 0.45);
            double lockWidth = ProjectConstants.LockWidth;
            if (lockWidth >= width)
            {
                lockWidth = width / 3.0;
            }
            double margin = (width - lockWidth) / 2.0;
            EdgeTopology leftEdge = block.IsRalmebex ? EdgeTopology.FlatCut : block.LeftEdge;
            EdgeTopology rightEdge = block.IsRalmebex ? EdgeTopology.FlatCut : block.RightEdge;

            // A cut-off tenon, set by flag or by a note keyword, flattens only the start-side
            // tenon. A note keyword for a sealed groove flattens only the end-side groove.
            if (block.IsTenonCutOff || (block.Note?.Contains("去榫", StringComparison.OrdinalIgnoreCase) ?? false))
            {
                if (leftEdge == EdgeTopology.Tenon)
                {
                    leftEdge = EdgeTopology.FlatCut;
                }
            }
            if ((block.Note?.Contains("封槽", StringComparison.OrdinalIgnoreCase) ?? false) && rightEdge == EdgeTopology.Groove)
            {
                rightEdge = EdgeTopology.FlatCut;
            }

            if (block.Shape == BlockShapeType.StraightUnit)
            {
                if (block.HasAngledCut)
                {
                    return GetAngledBlockOutlinePoints(block, lockWidth, lockDepth, leftEdge, rightEdge);
                }

                // Points run counter-clockwise in local coordinates: bottom edge, end side with
                // its lock, top edge, start side with its lock. A groove notch goes inward by
                // lockDepth and a tenon outward.
                points.Add(new Point(0, 0));
                points.Add(new Point(length, 0));
                if (rightEdge == EdgeTopology.Groove)
                {
                    points.Add(new Point(length, margin));
                    points.Add(new Point(length - lockDepth, margin));
                    points.Add(new Point(length - lockDepth, width - margin));
                    points.Add(new Point(length, width - margin));
                }
                else if (rightEdge == EdgeTopology.Tenon)
                {
                    points.Add(new Point(length, margin));
                    points.Add(new Point(length + lockDepth, margin));
                    points.Add(new Point(length + lockDepth, width - margin));
                    points.Add(new Point(length, width - margin));
                }
                points.Add(new Point(length, width));
                points.Add(new Point(0, width));
                if (leftEdge == EdgeTopology.Tenon)
                {
                    points.Add(new Point(0, width - margin));
                    points.Add(new Point(-lockDepth, width - margin));
                    points.Add(new Point(-lockDepth, margin));
                    points.Add(new Point(0, margin));
                }
                else if (leftEdge == EdgeTopology.Groove)
                {
                    points.Add(new Point(0, width - margin));
                    points.Add(new Point(lockDepth, width - margin));
                    points.Add(new Point(lockDepth, margin));
                    points.Add(new Point(0, margin));
                }
                return points;
            }

            if (block.Shape == BlockShapeType.CornerLeft)
            {
                // Corner shapes test the block's own edge values, not the RALMEBEX-adjusted ones above.
                // The tenon projects below the bottom face.
                bool hasTenon = !block.IsTenonCutOff && !(block.RightEdge == EdgeTopology.FlatCut);
                // A left corner's tenon sticks out below the bottom face (negative y) unless it is
                // cut off or the right edge is flat. A groove on either edge is cut into the left
                // side, over the last width of the length.
                bool hasGroove = block.RightEdge == EdgeTopology.Groove || block.LeftEdge == EdgeTopology.Groove;
                points.Add(new Point(0, 0));
                if (hasTenon)
                {
                    points.Add(new Point(margin, 0));
                    points.Add(new Point(margin, -lockDepth));
                    points.Add(new Point(width - margin, -lockDepth));
                    points.Add(new Point(width - margin, 0));
                }
                points.Add(new Point(width, 0));
                points.Add(new Point(width, length));
                points.Add(new Point(0, length));
                if (hasGroove)
                {
                    double grooveBase = length - width;
                    points.Add(new Point(0, grooveBase + width - margin));
                    points.Add(new Point(lockDepth, grooveBase + width - margin));
                    points.Add(new Point(lockDepth, grooveBase + margin));
                    points.Add(new Point(0, grooveBase + margin));
                }
                return points;
            }

            if (block.Shape == BlockShapeType.CornerRight)
            {
                // The right corner mirrors the left one. The tenon depends on the left edge, and
                // the groove is cut into the right side, so its points go between the bottom and
                // top corners on that side.
                bool hasTenon = !block.IsTenonCutOff && !(block.LeftEdge == EdgeTopology.FlatCut);
                bool hasGroove = block.LeftEdge == EdgeTopology.Groove || block.RightEdge == EdgeTopology.Groove;
                points.Add(new Point(0, 0));
                if (hasTenon)
                {
                    points.Add(new Point(margin, 0));
                    points.Add(new Point(margin, -lockDepth));
                    points.Add(new Point(width - margin, -lockDepth));
                    points.Add(new Point(width - margin, 0));
                }
                points.Add(new Point(width, 0));
                if (hasGroove)
                {
                    double grooveBase = length - width;
                    points.Add(new Point(width, grooveBase + margin));
                    points.Add(new Point(width - lockDepth, grooveBase + margin));
                    points.Add(new Point(width - lockDepth, grooveBase + width - margin));
                    points.Add(new Point(width, grooveBase + width - margin));
                }
                points.Add(new Point(width, length));
                points.Add(new Point(0, length));
                return points;
            }

            return points;
        }

        /// <summary>
        /// Same outline as GetBlockLocalOutlinePoints, converted to PDF points for TransformLocal.
        /// </summary>
        private static List<XPoint> GetBlockLocalOutlineXPoints(BlockModel block)
        {
            return GetBlockLocalOutlinePoints(block).Select(p => new XPoint(p.X, p.Y)).ToList();
        }

        /// <summary>
        /// Greedy word wrap by measured width. Text is split into paragraphs at line feeds and into
        /// words at spaces. Each word joins the current line while it fits, and a word wider than
        /// the limit is broken by characters through WrapHardText. Text without spaces, such as
        /// most Chinese notes, is a single word and is wrapped by characters. Output stops at
        /// maxLines and the rest is dropped.
        /// </summary>
        private static List<string> WrapTextByMaxWidth(XGraphics g, string text, XFont f, double maxWidth, int maxLines)
        {
            List<string> lines = new List<string>();
            // Blank text still yields one empty line, so callers that size rows by line count
            // reserve one line for it.
            if (string.IsNullOrWhiteSpace(text))
            {
                lines.Add(string.Empty);
                return lines;
            }

            foreach (string paragraph in text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] tokens = paragraph.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                string current = "";

                foreach (string token in tokens)
                {
                    string candidate = string.IsNullOrEmpty(current) ? token : current + " " + token;
                    if (g.MeasureString(candidate, f).Width > maxWidth)
                    {
                        if (!string.IsNullOrEmpty(current))
                        {
                            lines.Add(current);
                            if (lines.Count >= maxLines) return lines;
                            current = "";
                        }

                        // 单个词超宽时按字符硬折行
                        if (g.MeasureString(token, f).Width > maxWidth)
                        {
                            List<string> hardChunked = WrapHardText(g, token, f, maxWidth);
                            foreach (string hardLine in hardChunked)
                            {
                                // Every hard chunk except the last becomes a line. The last stays
                                // current, so following words can join it.
                                if (string.IsNullOrEmpty(current))
                                {
                                    current = hardLine;
                                }
                                else
                                {
                                    lines.Add(current);
                                    if (lines.Count >= maxLines) return lines;
                                    current = hardLine;
                                }
                            }
                        }
                        else
                        {
                            current = token;
                        }
                    }
                    else
                    {
                        current = candidate;
                    }
                }

                if (!string.IsNullOrEmpty(current))
                {
                    lines.Add(current);
                    if (lines.Count >= maxLines) return lines;
                }
            }
            return lines;
        }

        /// <summary>
        /// Adds characters while the line fits. The first character of a line is always accepted,
        /// so a character wider than the limit still gets a line of its own instead of an empty
        /// one.
        /// </summary>
        private static List<string> WrapHardText(XGraphics g, string text, XFont f, double maxWidth)
        {
            List<string> hardLines = new List<string>();
            string currentHardLine = "";
            foreach (char c in text)
            {
                string candHit = currentHardLine + c;
                if (g.MeasureString(candHit, f).Width > maxWidth && !string.IsNullOrEmpty(currentHardLine))
                {
                    hardLines.Add(currentHardLine);
                    currentHardLine = c.ToString();
                }
                else
                {
                    currentHardLine = candHit;
                }
            }
            if (!string.IsNullOrEmpty(currentHardLine))
            {
                hardLines.Add(currentHardLine);
            }
            return hardLines;
        }

        /// <summary>
        /// 砌块局部坐标 → 世界坐标 → 画布坐标
        /// </summary>
        private static XPoint TransformLocal(XPoint localPoint, BlockModel block, double minX, double minY, double scale, double padding, double drawingHeight, double headerOffset, double offsetX, double offsetY)
        {
            // Rotates the local point counter-clockwise by RotationZ degrees and adds the block
            // position, then applies the same mapping as the page Transform in Export2DPlanToPdf.
            // Callers pass pdfPaddingX as padding and pdfPaddingY as headerOffset. The two
            // formulas must stay identical for blocks to sit on their walls.
            double rotationRad = block.RotationZ * Math.PI / 180.0;
            double cos = Math.Cos(rotationRad);
            double sin = Math.Sin(rotationRad);
            double worldX = localPoint.X * cos - localPoint.Y * sin + block.Position.X;
            double worldY = localPoint.X * sin + localPoint.Y * cos + block.Position.Y;
            return new XPoint(padding + offsetX + (worldX - minX) * scale, padding + headerOffset + offsetY + (drawingHeight - (worldY - minY) * scale));
        }

        /// <summary>
        /// 导出墙体立面排块图（每面墙一页，物料清单超出时续页）
        /// </summary>
        public static void ExportWallsToPdf(string filePath, List<WallLayoutViewModel> walls, string projectName)
        {
            // Returns without writing a file when the license check fails.
            if (!LicenseGuard.IsActivated())
            {
                return;
            }

            PdfDocument document = new PdfDocument();
            document.Info.Title = "墙体排块图";
            document.Info.Author = "PSB智能拼砌系统";

            XFont titleFont = new XFont("Microsoft YaHei", 14.5, XFontStyleEx.Regular);
            XFont headerFont = new XFont("Microsoft YaHei", 10.5, XFontStyleEx.Regular);
            XFont labelFont = new XFont("Microsoft YaHei", 7, XFontStyleEx.Regular);
            XFont smallLabelFont = new XFont("Microsoft YaHei", 5.2, XFontStyleEx.Regular);
            XFont calloutFont = new XFont("Microsoft YaHei", 7.6, XFontStyleEx.Regular);
            XFont sectionFont = new XFont("Microsoft YaHei", 9.8, XFontStyleEx.Regular);
            XFont stripFont = new XFont("Microsoft YaHei", 8, XFontStyleEx.Regular);

            if (walls != null)
            {
                foreach (WallLayoutViewModel wall in walls)
                {
                    // Walls that are null, or have a width or height of 0.5 or less, are skipped;
                    // each remaining wall starts its own page.
                    if (wall != null && !(wall.WallWidth <= 0.5) && !(wall.WallHeight <= 0.5))
                    {
                        DrawWallPage(document, wall, projectName, titleFont, headerFont, labelFont, smallLabelFont, calloutFont, sectionFont, stripFont);
                    }
                }
            }

            // A blank portrait page is added when no wall qualified, so the saved file still has a
            // page.
            if (document.PageCount == 0)
            {
                PdfPage emptyPage = document.AddPage();
                emptyPage.Size = PageSize.A4;
                emptyPage.Orientation = PageOrientation.Portrait;
            }

            document.Save(filePath);
        }

        private static void DrawWallPage(PdfDocument document, WallLayoutViewModel wall, string projectName, XFont titleFont, XFont headerFont, XFont labelFont, XFont smallLabelFont, XFont calloutFont, XFont sectionFont, XFont stripFont)
        {
            // 横向优先；纵向墙体使用竖向单页。
            bool landscape = wall.WallWidth > wall.WallHeight * 1.35 || wall.WallWidth >= 6500;
            // Wide walls get landscape pages, including any continuation pages: those more than
            // 1.35 times as wide as tall, or at least 6500 long.
            PdfPage page = CreatePage(document, landscape);
            XGraphics canvas = XGraphics.FromPdfPage(page);
            try
            {
                // The content area is the page less 68 points across and 124 down, about 774 × 471
                // on landscape A4. It is split into two equal list columns.
                double contentWidth = Math.Max(100, page.Width.Point - 68);
                double contentHeight = Math.Max(140, page.Height.Point - 68 - 56);
                double columnWidth = contentWidth / 2.0;

                // 先按预估比例确定底部物料条所需高度，再确定最终比例
                double previewScale = Math.Min(contentWidth / wall.WallWidth, contentHeight * 0.72 / wall.WallHeight);
                // Which blocks need callouts depends on the scale, and the scale depends on how
                // much height the callout list takes. A first pass uses a preview scale limited to
                // 72 % of the height, measures the list for that callout set and reserves its
                // height, capped at 45 % of the content. The final scale follows from the rest.
                // Callouts are then rebuilt at the final scale, so the final list can differ from
                // the measured one.
                List<CalloutGroup> previewGroups = BuildWallCallouts(canvas, wall, previewScale, labelFont, smallLabelFont).Item1;
                double stripHeight = MeasureCourseStripHeight(canvas, previewGroups, stripFont, columnWidth, 10.5);
                double reservedHeight = previewGroups.Count > 0 ? Math.Min(stripHeight + 12, contentHeight * 0.45) : 0;
                double availableHeight = Math.Max(140, contentHeight - reservedHeight);
                double scale = Math.Min(contentWidth / wall.WallWidth, availableHeight / wall.WallHeight);
                // A scale this close to zero, as a very large wall produces, is replaced by 0.01.
                if (scale <= 0.0001)
                {
                    scale = 0.01;
                }

                (List<CalloutGroup> groups, Dictionary<BlockDisplayItem, int> calloutNumbers) = BuildWallCallouts(canvas, wall, scale, labelFont, smallLabelFont);
                double drawWidth = Math.Max(1, wall.WallWidth * scale);
                double drawHeight = Math.Max(1, wall.WallHeight * scale);
                // The wall is centred horizontally. With callouts it is pinned 94 points from the
                // top, leaving room for the list below; without them it is centred vertically
                // below the header.
                double left = 34 + (contentWidth - drawWidth) * 0.5;
                double top = groups.Count > 0 ? 94 : 90 + Math.Max(0, (contentHeight - drawHeight) * 0.5);

                canvas.DrawString("项目：" + projectName, headerFont, XBrushes.Gray, new XRect(34, 30, contentWidth, 18), XStringFormats.TopLeft);
                canvas.DrawString(wall.WallTitle ?? "墙体图纸", titleFont, XBrushes.Black, new XRect(34, 48, contentWidth, 24), XStringFormats.TopCenter);
                // The interior-view label is used when the wall title contains the interior-wall
                // keyword; otherwise the exterior-view label is used.
                string pdfViewLabel = wall.WallTitle != null && wall.WallTitle.Contains("内墙", StringComparison.OrdinalIgnoreCase) ? "室内侧面图" : "室外侧面图";
                canvas.DrawString($"{pdfViewLabel}  |  长度: {wall.WallWidth:F0}mm, 高度: {wall.WallHeight:F0}mm", headerFont, XBrushes.DarkGray, new XRect(34, 70, contentWidth, 18), XStringFormats.TopCenter);

                XPen wallPen = new XPen(XColor.FromArgb(255, 120, 120, 120), 1.3) { DashStyle = XDashStyle.Dash };
                canvas.DrawRectangle(wallPen, left, top, drawWidth, drawHeight);

                // 绘制门窗开口矩形 (浅灰 + 虚线)
                XPen openPen = new XPen(XColor.FromArgb(255, 170, 170, 170), 1.0) { DashStyle = XDashStyle.Dash };
                XSolidBrush openWhiteBrush = new XSolidBrush(XColor.FromArgb(255, 238, 238, 238));
                foreach (OpeningDisplayItem op in wall.Openings)
                {
                    // Wall layouts use top-down coordinates: X and Top are distances from the
                    // wall's left and top edges, so no Y flip is needed here, unlike in the plan
                    // exports. Sizes are floored at 0.5 points, so tiny openings still show.
                    double opL = left + op.X * scale;
                    double opT = top + op.Top * scale;
                    double opW = Math.Max(0.5, op.Width * scale);
                    double opH = Math.Max(0.5, op.Height * scale);
                    canvas.DrawRectangle(openPen, openWhiteBrush, opL, opT, opW, opH);
                }

                XPen blockPen = new XPen(XColor.FromArgb(255, 93, 64, 55), 1.0);
                XSolidBrush whiteBrush = new XSolidBrush(XColor.FromArgb(255, 255, 204, 128));
                XSolidBrush innerBrush = new XSolidBrush(XColor.FromArgb(255, 255, 171, 145));
                XSolidBrush reinforceBrush = new XSolidBrush(XColor.FromArgb(255, 255, 245, 157));
                XSolidBrush belt210Brush = new XSolidBrush(XColor.FromArgb(255, 144, 202, 249));
                XPen cutPen = new XPen(XColor.FromArgb(255, 183, 28, 28), 1.0);
                XSolidBrush cutBrush = new XSolidBrush(XColor.FromArgb(255, 183, 28, 28));

                // 块型文字能放下时标在块内，否则标注外引编号，并在底部物料清单中说明。
                foreach (BlockDisplayItem b in wall.Blocks)
                {
                    // Block sizes are floored at 0.8 points. Fill priority is T-shape main, then
                    // U-shape belt, then cut, then default.
                    if (b.Width <= 0.1 || b.Height <= 0.1) continue;
                    double dL = left + b.X * scale;
                    double dT = top + b.Top * scale;
                    double dW = Math.Max(0.8, b.Width * scale);
                    double dH = Math.Max(0.8, b.Height * scale);

                    XSolidBrush fill = whiteBrush;
                    if (b.Role == BlockRole.TShapeMain) fill = reinforceBrush;
                    else if (b.Role == BlockRole.UShapeBelt) fill = belt210Brush;
                    else if (b.IsCut) fill = innerBrush;

                    canvas.DrawRectangle(blockPen, fill, dL, dT, dW, dH);

                    // A block without a callout number passed PickFittingFont in BuildWallCallouts
                    // at this scale, so the same check here normally returns that font. The label
                    // is wrapped to at most 5 lines and centred vertically in the block.
                    if (!calloutNumbers.TryGetValue(b, out int calloutNumber))
                    {
                        XFont usedFont = PickFittingFont(canvas, b.Label ?? string.Empty, dW, dH, labelFont, smallLabelFont) ?? smallLabelFont;
                        List<string> lines = WrapTextByMaxWidth(canvas, b.Label ?? string.Empty, usedFont, Math.Max(8, dW - 3), 5);
                        double textLn = usedFont.Height;
                        double textHeight = lines.Count * textLn;
                        double startY = dT + (dH - textHeight) * 0.5;
                        for (int ln = 0; ln < lines.Count; ln++)
                        {
                            XRect lineRect = new XRect(dL, startY + ln * textLn, dW, Math.Max(1, textLn));
                            canvas.DrawString(lines[ln].Trim(), usedFont, XBrushes.Black, lineRect, XStringFormats.Center);
                        }
                    }
                    else
                    {
                        // Callout blocks show their group number in a circle centred on the block,
                        // with a radius of 45 % of the shorter side clamped to 3.4–7.5 points.
                        double circleX = dL + dW * 0.5;
                        double circleY = dT + dH * 0.5;
                        double radius = Math.Max(3.4, Math.Min(7.5, Math.Min(dW, dH) * 0.45));
                        XRect circleRect = new XRect(circleX - radius, circleY - radius, radius * 2, radius * 2);
                        canvas.DrawEllipse(cutPen, XBrushes.White, circleRect);
                        canvas.DrawString(calloutNumber.ToString(), calloutFont, cutBrush, circleRect, XStringFormats.Center);
                    }
                }

                if (groups.Count == 0)
                {
                    return;
                }

                // 底部物料清单（两列）
                double pageBottom = page.Height.Point - 34;
                // The list starts 10 points below the wall drawing, with two groups per row in
                // left and right columns.
                double currentY = top + drawHeight + 10;
                int pageNumber = 1;
                bool sectionStarted = false;
                for (int k = 0; k < groups.Count; k += 2)
                {
                    CalloutGroup first = groups[k];
                    string firstText = $"{first.Number} - {first.FormattedText}";
                    List<string> firstLines = WrapTextByMaxWidth(canvas, firstText, stripFont, Math.Max(40, columnWidth - 12), 6);
                    List<string>? secondLines = null;
                    if (k + 1 < groups.Count)
                    {
                        CalloutGroup second = groups[k + 1];
                        string secondText = $"{second.Number} - {second.FormattedText}";
                        secondLines = WrapTextByMaxWidth(canvas, secondText, stripFont, Math.Max(40, columnWidth - 12), 6);
                    }

                    // A row is as tall as its taller entry: 10.5 points per line plus 3.5, at
                    // least 13.5, the same formula MeasureCourseStripHeight uses when reserving
                    // space. The first row also needs 18 points for the section title.
                    int maxLines = Math.Max(firstLines.Count, secondLines?.Count ?? 1);
                    double rowHeight = Math.Max(13.5, maxLines * 10.5 + 3.5);
                    double neededHeight = (sectionStarted ? 0 : 18) + rowHeight;
                    // When a row does not fit, the current graphics are disposed and a
                    // continuation page is started, headed with the wall title and its page
                    // number; the section title is not repeated there. The reassigned canvas is
                    // the one the finally block disposes.
                    if (currentY + neededHeight > pageBottom)
                    {
                        canvas.Dispose();
                        pageNumber++;
                        page = CreatePage(document, landscape);
                        canvas = XGraphics.FromPdfPage(page);
                        pageBottom = page.Height.Point - 34;
                        canvas.DrawString("项目：" + projectName, headerFont, XBrushes.Gray, new XRect(34, 30, contentWidth, 18), XStringFormats.TopLeft);
                        canvas.DrawString($"{wall.WallTitle} (物料清单续页 {pageNumber})", titleFont, XBrushes.Black, new XRect(34, 48, contentWidth, 24), XStringFormats.TopLeft);
                        currentY = 78;
                        sectionStarted = true;
                    }
                    else if (!sectionStarted)
                    {
                        canvas.DrawString("物料编号清单", sectionFont, XBrushes.Black, new XRect(34, currentY, contentWidth, 16), XStringFormats.TopLeft);
                        currentY += 18;
                        sectionStarted = true;
                    }

                    DrawStripLines(canvas, firstLines, stripFont, 34, currentY, columnWidth - 10, 10.5);
                    if (secondLines != null)
                    {
                        DrawStripLines(canvas, secondLines, stripFont, 34 + columnWidth, currentY, columnWidth - 10, 10.5);
                    }
                    currentY += rowHeight;
                }
            }
            finally
            {
                canvas.Dispose();
            }
        }

        /// <summary>
        /// Appends an A4 page in the chosen orientation; used for both the first wall page and its
        /// continuation pages.
        /// </summary>
        private static PdfPage CreatePage(PdfDocument document, bool landscape)
        {
            PdfPage page = document.AddPage();
            page.Size = PageSize.A4;
            page.Orientation = landscape ? PageOrientation.Landscape : PageOrientation.Portrait;
            return page;
        }

        /// <summary>
        /// 选取能在块内完整放下标签的字体；都放不下时返回 null
        /// </summary>
        private static XFont? PickFittingFont(XGraphics canvas, string text, double width, double height, XFont preferredFont, XFont fallbackFont)
        {
            // Blocks smaller than 9 × 6.5 points get no font. Otherwise the preferred font is
            // tried before the fallback. The label is wrapped to the width less 3, at most 5
            // lines, and fits when the widest line leaves 1.6 points and the stacked line heights
            // leave 1.2. Lines beyond the fifth are dropped by the wrap and never checked.
            if (width <= 9 || height <= 6.5)
            {
                return null;
            }

            foreach (XFont font in new[] { preferredFont, fallbackFont })
            {
                List<string> lines = WrapTextByMaxWidth(canvas, text, font, Math.Max(6, width - 3), 5);
                double totalHeight = lines.Count * font.Height;
                double maxLineWidth = lines.Count > 0 ? lines.Max(l => canvas.MeasureString(l, font).Width) : 0;
                if (maxLineWidth <= width - 1.6 && totalHeight <= height - 1.2)
                {
                    return font;
                }
            }
            return null;
        }

        /// <summary>
        /// 放不下文字的砌块按标注分组编号
        /// </summary>
        private static (List<CalloutGroup>, Dictionary<BlockDisplayItem, int>) BuildWallCallouts(XGraphics canvas, WallLayoutViewModel wall, double scale, XFont labelFont, XFont smallLabelFont)
        {
            // Blocks flagged small, or whose label fits no font at this scale, get callouts.
            // Blocks with the same CalloutGroupKey share one number. Numbers follow the order in
            // which each key's first block appears, and keyOrder keeps that order for the list.
            Dictionary<string, (int Number, List<BlockDisplayItem> Blocks)> groupsByKey = new Dictionary<string, (int Number, List<BlockDisplayItem> Blocks)>(StringComparer.Ordinal);
            List<string> keyOrder = new List<string>();
            Dictionary<BlockDisplayItem, int> calloutNumbers = new Dictionary<BlockDisplayItem, int>();
            int nextNumber = 1;

            foreach (BlockDisplayItem block in wall.Blocks)
            {
                if (block.Width <= 0.1 || block.Height <= 0.1) continue;

                double drawWidth = block.Width * scale;
                double drawHeight = block.Height * scale;
                string label = block.Label ?? string.Empty;
                if (block.IsSmall || PickFittingFont(canvas, label, drawWidth, drawHeight, labelFont, smallLabelFont) == null)
                {
                    string key = block.CalloutGroupKey;
                    // group is a copy of the stored tuple, but its list is the same object, so
                    // adding to group.Blocks also fills the entry kept in groupsByKey.
                    if (!groupsByKey.TryGetValue(key, out (int Number, List<BlockDisplayItem> Blocks) group))
                    {
                        group = (nextNumber++, new List<BlockDisplayItem>());
                        groupsByKey[key] = group;
                        keyOrder.Add(key);
                    }
                    group.Blocks.Add(block);
                    calloutNumbers[block] = group.Number;
                }
            }

            List<CalloutGroup> groups = new List<CalloutGroup>(keyOrder.Count);
            foreach (string key in keyOrder)
            {
                (int number, List<BlockDisplayItem> blocks) = groupsByKey[key];
                // The list text is the first block's label with its separators normalised, plus a
                // count suffix when the group has more than one block; three blocks give " - 3件".
                string typeText = FormattedType(blocks[0].Label);
                string countSuffix = blocks.Count <= 1 ? string.Empty : $" - {blocks.Count}件";
                groups.Add(new CalloutGroup(number, typeText + countSuffix, blocks));
            }
            return (groups, calloutNumbers);
        }

        /// <summary>
        /// 计算底部两列物料清单所需高度
        /// </summary>
        private static double MeasureCourseStripHeight(XGraphics canvas, List<CalloutGroup> groups, XFont stripFont, double columnWidth, double lineHeight)
        {
            // Must mirror the row layout in DrawWallPage. The height is 18 for the title plus, for
            // each pair of groups, the taller entry's line count × lineHeight + 3.5, at least
            // 13.5. A group with no partner counts the missing one as one line.
            if (groups.Count == 0) return 0;
            double stripH = 18.0;

            for (int k = 0; k < groups.Count; k += 2)
            {
                string itemA = $"{groups[k].Number} - {groups[k].FormattedText}";
                int linesA = WrapTextByMaxWidth(canvas, itemA, stripFont, Math.Max(40, columnWidth - 12), 6).Count;
                int linesB = 1;
                if (k + 1 < groups.Count)
                {
                    string itemB = $"{groups[k + 1].Number} - {groups[k + 1].FormattedText}";
                    linesB = WrapTextByMaxWidth(canvas, itemB, stripFont, Math.Max(40, columnWidth - 12), 6).Count;
                }
                stripH += Math.Max(13.5, Math.Max(linesA, linesB) * lineHeight + 3.5);
            }
            return stripH;
        }

        private static void DrawStripLines(XGraphics canvas, List<string> lines, XFont f, double x, double y, double w, double lineH)
        {
            // Lines are placed lineH apart from y, aligned top-left, each in a box lineH + 2 tall
            // and at least 20 wide.
            double safeWidth = Math.Max(20, w);
            for (int li = 0; li < lines.Count; li++)
            {
                XRect rect = new XRect(x, y + li * lineH, safeWidth, lineH + 2);
                canvas.DrawString(lines[li], f, XBrushes.DarkSlateGray, rect, XStringFormats.TopLeft);
            }
        }

        /// <summary>
        /// 规整块型文字中的分隔符
        /// </summary>
        private static string FormattedType(string itemRaw)
        {
            // Replaces the spaced middle dot, then any bare middle dot, with a single space, so "A
            // · B" becomes "A B". A blank label becomes "-".
            if (!string.IsNullOrWhiteSpace(itemRaw))
            {
                return itemRaw.Replace(" · ", " ").Replace("·", " ").Trim();
            }
            return "-";
        }

        /// <summary>
        /// 导出全屋墙体 CAD 平面纸质施工图
        /// </summary>
        public static void ExportArchitecturalPlanToPdf(string filePath, ProjectDocument project, string projectName)
        {
            // Public entry for the architectural plan; all the work, including the node and
            // license checks, happens in the core method.
            ExportArchitecturalPlanCore(filePath, project, projectName);
        }

        /// <summary>
        /// One entry of a wall's callout list: the shared number, the text shown after it, and the
        /// blocks that carry that number.
        /// </summary>
        private sealed record CalloutGroup(int Number, string FormattedText, IReadOnlyList<BlockDisplayItem> Blocks);
    }
}
