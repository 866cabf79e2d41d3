/*
 * Draws the curved-wall and arc overlays of the CAD canvas through a WPF DrawingContext: the band
 * and symbol of an opening cut into a curved wall, the chord, sagitta and handle of a selected
 * arc, and the live preview while a new arc is placed. Geometry is worked out in world units and
 * mapped with ToScreen; GetArcPoints already returns screen points, so its lists are drawn as they
 * are. Shared helpers sample arc polylines, draw boxed labels and door leaves. SnapPointWithAngles
 * turns a cursor point into a drawing point, and SyncToDatabase records node positions in
 * _adjacencyNodes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DaltaZo.Models;
using DaltaZo.ViewModels;
using DaltaZo.Services.Cad2D;
using DaltaZo.Helpers;
using DaltaZo.Constants;

namespace DaltaZo.Views;

public partial class CadCanvas
{
    /// <summary>
    /// Draws one opening on a curved wall in a fixed order: a filled band between the two wall
    /// faces, the two end caps, thin side arcs, and last the symbol for the opening type. Openings
    /// that are 0.5 units or shorter after clamping to the wall are skipped entirely.
    /// </summary>
    private void DrawDimensionMarksInLineFrame(DrawingContext dc, MainViewModel vm, Wall2DPolygonInfo info, OpeningModel o, Brush smallLineBrush, Brush bigLineBrush)
    {
        // Clamping keeps the band on the wall. For example, Length 300, DistanceFromStart 250 and
        // Width 100 give startDist 250 and endDist 300, so only 50 units are drawn.
        double startDist = Math.Clamp(o.DistanceFromStart, 0, info.Length);
        double endDist = Math.Clamp(o.DistanceFromStart + o.Width, 0, info.Length);
        if (endDist - startDist <= 0.5) return;

        // p1/p4 lie on the OffsetPlus face and p2/p3 on the OffsetMinus face; each pair is passed
        // to GetArcPoints as start and end on its own face.
        Point p1 = info.GetPointAt(startDist, info.OffsetPlus);
        Point p2 = info.GetPointAt(startDist, info.OffsetMinus);
        Point p3 = info.GetPointAt(endDist, info.OffsetMinus);
        Point p4 = info.GetPointAt(endDist, info.OffsetPlus);

        // step is the opening's angular span (arc length over radius), which GetArcPoints uses to
        // choose between the two ways round the circle. For example, a span of 90 at radius 900
        // gives 0.1 rad. The 0.1 fallback covers radii of 1 or less.
        double step = info.Arc.Radius > 1.0 ? Math.Abs(endDist - startDist) / info.Arc.Radius : 0.1;

        var listPlus = GetArcPoints(info.Arc.Center, info.GetFaceRadius(1), p1, p4, info.Arc.IsCounterClockwise, step);
        var listMinus = GetArcPoints(info.Arc.Center, info.GetFaceRadius(-1), p2, p3, info.Arc.IsCounterClockwise, step);

        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // Walking the plus face forward and then the minus face backward closes the polygon
            // without it crossing itself. Segments are unstroked because the outline is drawn
            // separately below.
            ctx.BeginFigure(listPlus[0], true, true);
            for (int i = 1; i < listPlus.Count; i++) ctx.LineTo(listPlus[i], false, true);
            for (int i = listMinus.Count - 1; i >= 0; i--) ctx.LineTo(listMinus[i], false, true);
        }
        geometry.Freeze();
        // Selection wins over hover. An opening counts as selected either as the view model's item
        // or as a member of the multi-selection set.
        bool isHovered = _hoveredOpening == o;
        bool isSelected = vm.SelectedItem == o || _selectedOpenings.Contains(o);
        Brush fillBrush = isSelected
            ? ProjectConstants.GetBrush(ProjectConstants.Color2DWallSelected, 95)
            : isHovered
                ? ProjectConstants.GetBrush(ProjectConstants.Color2DWallHovered, 95)
                : Brushes.White;
        dc.DrawGeometry(fillBrush, null, geometry);

        var framePen = new Pen(isSelected ? smallLineBrush : (isHovered ? bigLineBrush : Brushes.Black), isSelected || isHovered ? 2.2 : 1.0);
        // Both lists run from the start end to the far end, so their first points form the start
        // cap and their last points form the end cap.
        dc.DrawLine(framePen, listPlus[0], listMinus[0]);
        dc.DrawLine(framePen, listMinus[^1], listPlus[^1]);

        var sidePen = new Pen(new SolidColorBrush(Color.FromArgb(140, 160, 175, 190)), 0.8);
        DrawArcPolyline(dc, sidePen, listPlus);
        DrawArcPolyline(dc, sidePen, listMinus);

        // The symbol is centred at the opening's midpoint along the arc. The radial unit vector
        // comes from that point's angle about the arc centre.
        double centerDist = (startDist + endDist) * 0.5;
        double angle = info.Arc.GetAngleAtDistance(centerDist);
        var (tx, ty) = info.Arc.GetTangentAtAngle(angle);
        double radialX = Math.Cos(angle), radialY = Math.Sin(angle);
        double faceOuter = info.GetFaceRadius(1), faceInner = info.GetFaceRadius(-1);
        // Taking min and max makes innerBase and outerBase correct whichever offset sign is the
        // outer face.
        double innerBase = Math.Min(faceOuter, faceInner);
        double outerBase = Math.Max(faceOuter, faceInner);
        double span = Math.Min(o.Width, endDist - startDist);
        // normalOffset is the radial depth of the symbol. It is 40 for an empty opening and 70
        // otherwise; the window uses it as the distance between its two glass lines.
        double normalOffset = o.Type == OpeningType.Empty ? 40.0 : 70.0;

        // The baseline slides along the arc until the local wall bands contain the full opening width.
        double baselineRadius = GetArcBaselineRadius(innerBase, outerBase, span, normalOffset);
        // cutCenter sits on the baseline radius. baseL and baseR extend half the span each way
        // along the tangent, so they are span apart.
        Point cutCenter = new Point(info.Arc.Center.X + radialX * baselineRadius, info.Arc.Center.Y + radialY * baselineRadius);
        double half = span * 0.5;
        Point baseL = new Point(cutCenter.X - tx * half, cutCenter.Y - ty * half);
        Point baseR = new Point(cutCenter.X + tx * half, cutCenter.Y + ty * half);

        if (o.Type == OpeningType.Window)
        {
            // The window becomes a rectangle span wide, running from layerOffset inside the
            // baseline to layerOffset outside it, converted to screen points before drawing.
            double layerOffset = normalOffset * 0.5;
            Point l1 = ToScreen(new Point(baseL.X + radialX * layerOffset, baseL.Y + radialY * layerOffset));
            Point r1 = ToScreen(new Point(baseR.X + radialX * layerOffset, baseR.Y + radialY * layerOffset));
            Point l2 = ToScreen(new Point(baseL.X - radialX * layerOffset, baseL.Y - radialY * layerOffset));
            Point r2 = ToScreen(new Point(baseR.X - radialX * layerOffset, baseR.Y - radialY * layerOffset));
            var glassPen = new Pen(Brushes.DodgerBlue, 1.2);
            dc.DrawLine(glassPen, l1, r1);
            dc.DrawLine(glassPen, l2, r2);
            dc.DrawLine(glassPen, l1, l2);
            dc.DrawLine(glassPen, r1, r2);
        }
        else if (o.Type == OpeningType.Door)
        {
            // The ends are converted to screen first, so DrawNormalHinge works in screen
            // coordinates.
            DrawNormalHinge(dc, o, ToScreen(baseL), ToScreen(baseR));
        }
        else if (o.Type == OpeningType.Gate)
        {
            // A gate is marked with two dashed diagonals across the band corners. It uses the
            // screen lists directly, so no conversion is needed.
            var dashedPen = new Pen(Brushes.Gray, 1.0) { DashStyle = DashStyles.Dash };
            dc.DrawLine(dashedPen, listPlus[0], listMinus[^1]);
            dc.DrawLine(dashedPen, listMinus[0], listPlus[^1]);
        }
    }

    /// <summary>
    /// Finds the radius for a symbol of chord half-width span/2 and radial depth normalOffset. The
    /// bisection balances two gaps: the baseline's gap to the inner face, and the outer corner's
    /// gap to the outer face. The first gap grows with the radius and the second shrinks, so the
    /// search converges. The returned value is the middle of the symbol, so the caller adds and
    /// subtracts normalOffset/2 from it.
    /// </summary>
    private static double GetArcBaselineRadius(double innerBase, double outerBase, double span, double normalOffset)
    {
        double halfSpan = span * 0.5;
        // The span is about as wide as the outer circle or wider, so no chord fits; fall back to
        // the middle of the band.
        if (outerBase <= halfSpan + 1.0) return (innerBase + outerBase) * 0.5;
        // maxRadius is the baseline radius at which the outer corner, at distance
        // sqrt((r+offset)²+halfSpan²), exactly touches the outer face.
        double maxRadius = Math.Sqrt(outerBase * outerBase - halfSpan * halfSpan) - normalOffset;
        // The symbol does not fit between the faces, so it is placed at least half its depth off
        // the inner face.
        if (maxRadius <= innerBase) return Math.Max(innerBase + normalOffset * 0.5, (innerBase + outerBase) * 0.5);

        double low = innerBase;
        double high = maxRadius;
        // Fourteen halvings narrow the interval by a factor of 16384. For example, inner 1000,
        // outer 1200, span 400 and offset 70 give maxRadius about 1113; both gaps are near 56 at
        // mid about 1056, so the function returns about 1091.
        for (int i = 0; i < 14; i++)
        {
            double mid = (low + high) * 0.5;
            double innerRequired = mid - innerBase;
            double outerRequired = outerBase - Math.Sqrt((mid + normalOffset) * (mid + normalOffset) + halfSpan * halfSpan);
            if (innerRequired < outerRequired) low = mid;
            else high = mid;
        }
        return (low + high) * 0.5 + normalOffset * 0.5;
    }

    /// <summary>
    /// Shows the chord, the sagitta and a diamond handle at the apex for the selected arc. Nothing
    /// is drawn unless that arc is on the active plane and its metrics can be computed.
    /// </summary>
    private void RenderArcToolPreview(DrawingContext dc, MainViewModel vm)
    {
        if (vm.SelectedItem is not LineModel selectedArc || !selectedArc.IsArc)
        {
            return;
        }

        if (!IsOnActivePlane(selectedArc, vm.CurrentProject) || !selectedArc.TryGetArcMetrics(out ArcCircleMetrics selectedMetrics))
        {
            return;
        }

        var start = ToScreen(selectedMetrics.Start);
        var end = ToScreen(selectedMetrics.End);
        var chordMid = ToScreen(selectedMetrics.ChordMidpoint);
        var apex = ToScreen(selectedMetrics.Apex);

        var chordPen = new Pen(new SolidColorBrush(Color.FromArgb(150, 100, 130, 165)), 1.0) { DashStyle = DashStyles.Dash };
        var sagittaPen = new Pen(new SolidColorBrush(Color.FromArgb(190, 25, 118, 210)), 1.2) { DashStyle = DashStyles.Dot };
        dc.DrawLine(chordPen, start, end);
        dc.DrawLine(sagittaPen, chordMid, apex);

        // The handle is drawn larger and gold when the selected arc is the start or end line held
        // by the arc tool.
        bool selectedHandle = ReferenceEquals(_arcToolStartLine, selectedArc) || ReferenceEquals(_arcToolEndLine, selectedArc);
        double handleSize = selectedHandle ? 6.5 : 5.5;
        var handle = new StreamGeometry();
        using (var ctx = handle.Open())
        {
            // The four vertices form a diamond centred on the apex, with a half-diagonal of
            // handleSize pixels.
            ctx.BeginFigure(new Point(apex.X, apex.Y - handleSize), true, true);
            ctx.LineTo(new Point(apex.X + handleSize, apex.Y), true, false);
            ctx.LineTo(new Point(apex.X, apex.Y + handleSize), true, false);
            ctx.LineTo(new Point(apex.X - handleSize, apex.Y), true, false);
        }
        handle.Freeze();
        var handleFill = selectedHandle ? Brushes.Gold : Brushes.DodgerBlue;
        dc.DrawGeometry(handleFill, new Pen(Brushes.White, 1.5), handle);

        // The sagitta is shown as an absolute value, so a negative sagitta appears as positive.
        // The label floats 24 pixels above the apex.
        string metricText = d.uc.iby() + selectedMetrics.Radius.ToString(d.uc.hga()) + d.uc.ibz() + Math.Abs(selectedMetrics.Sagitta).ToString(d.uc.hga()) + d.uc.ica() + selectedMetrics.ChordLength.ToString(d.uc.hga()) + d.uc.hnq();
        DrawFloatingLabel(dc, metricText, new Point(apex.X, apex.Y - 24), false);
    }

    /// <summary>
    /// Has two phases, chosen by whether an end node exists. Before the end is picked, it shows a
    /// dashed chord to the cursor with its length. Afterwards, it shows a wall-thick band bent by
    /// the sagitta that the cursor gives.
    /// </summary>
    private void RenderArcPreview(DrawingContext dc, double mouseX, double mouseY)
    {
        if (DataContext is not MainViewModel vm || !vm.IsNewArcToolActive || _arcStartNode == null) return;

        if (_arcEndNode == null)
        {
            var s1 = ToScreen(new Point(_arcStartNode.X, _arcStartNode.Y));
            var cur = ToScreen(_lastRenderedMousePos);
            dc.DrawLine(new Pen(Brushes.DodgerBlue, 1.5) { DashStyle = DashStyles.Dash }, s1, cur);

            // The chord length is measured in world units to the last rendered mouse position. A
            // non-empty typed buffer is shown instead of the measured length, which is otherwise
            // rounded and formatted with invariant culture.
            double chordLen = Math.Sqrt(Math.Pow(_lastRenderedMousePos.X - _arcStartNode.X, 2) + Math.Pow(_lastRenderedMousePos.Y - _arcStartNode.Y, 2));
            string displayLen = !string.IsNullOrEmpty(_arcInputBuffer) ? _arcInputBuffer : Math.Round(chordLen).ToString(CultureInfo.InvariantCulture);

            DrawFloatingLabel(dc, d.uc.icb() + displayLen + d.uc.hnq(), new Point((s1.X + cur.X) / 2, (s1.Y + cur.Y) / 2 - 22), !string.IsNullOrEmpty(_arcInputBuffer));
        }
        else
        {
            var start = new Point(_arcStartNode.X, _arcStartNode.Y);
            var end = new Point(_arcEndNode.X, _arcEndNode.Y);
            var screenStart = ToScreen(start);
            var screenEnd = ToScreen(end);
            var chordPen = new Pen(Brushes.Gray, 1.1) { DashStyle = DashStyles.Dot };
            dc.DrawLine(chordPen, screenStart, screenEnd);

            // If no circle can be built from the chord and this sagitta, a straight dashed chord
            // and a message label are drawn instead, and the method returns.
            double safeSagitta = GetArcSagittaForPreview(_lastRenderedMousePos, vm);
            if (!ArcGeometryHelper.TryCreateMetrics(start, end, safeSagitta, out ArcCircleMetrics metrics))
            {
                dc.DrawLine(new Pen(Brushes.DodgerBlue, 1.6) { DashStyle = DashStyles.Dash }, screenStart, screenEnd);
                DrawFloatingLabel(dc, d.uc.icj(), new Point((screenStart.X + screenEnd.X) / 2, (screenStart.Y + screenEnd.Y) / 2 - 22), false);
                return;
            }

            // The outer, inner and centre samples share the same settings, so the band spans one
            // default wall thickness centred on the arc.
            double previewHalfThickness = ProjectConstants.DefaultWallThickness * 0.5;
            var outerMm = ArcGeometryHelper.SampleArcPoints(in metrics, previewHalfThickness, 3.0, true, true);
            var innerMm = ArcGeometryHelper.SampleArcPoints(in metrics, -previewHalfThickness, 3.0, true, true);
            var centerMm = ArcGeometryHelper.SampleArcPoints(in metrics, 0.0, 3.0, true, true);

            var bandGeometry = new StreamGeometry();
            using (var ctx = bandGeometry.Open())
            {
                // The band is built the same way as the opening band: outer samples forward, then
                // inner samples backward, as one closed filled figure.
                ctx.BeginFigure(ToScreen(outerMm[0]), true, true);
                for (int i = 1; i < outerMm.Count; i++) ctx.LineTo(ToScreen(outerMm[i]), false, true);
                for (int i = innerMm.Count - 1; i >= 0; i--) ctx.LineTo(ToScreen(innerMm[i]), false, true);
            }
            bandGeometry.Freeze();
            dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(45, 30, 144, 255)), null, bandGeometry);

            var screenPreviewCenter = new List<Point>(centerMm.Count);
            foreach (var pointMm in centerMm) screenPreviewCenter.Add(ToScreen(pointMm));
            DrawArcPolyline(dc, new Pen(Brushes.DodgerBlue, 1.8) { DashStyle = DashStyles.Dash }, screenPreviewCenter);

            var chordMid = ToScreen(metrics.ChordMidpoint);
            var apex = ToScreen(metrics.Apex);
            dc.DrawLine(new Pen(Brushes.DarkOrange, 1.2) { DashStyle = DashStyles.Dash }, chordMid, apex);
            dc.DrawEllipse(Brushes.DarkOrange, new Pen(Brushes.White, 1.2), apex, 4.5, 4.5);

            // When the buffer is non-empty, it replaces the radius slot if _isInputModeSagitta is
            // set and the sagitta slot otherwise. The other slot shows the measured value.
            string displaySagittaText = (_isInputModeSagitta || string.IsNullOrEmpty(_arcInputBuffer))
                ? d.uc.icc() + Math.Abs(metrics.Sagitta).ToString(d.uc.hga())
                : d.uc.icd() + _arcInputBuffer + d.uc.ice();
            string displayRadiusText = (_isInputModeSagitta && !string.IsNullOrEmpty(_arcInputBuffer))
                ? d.uc.icg() + _arcInputBuffer + d.uc.ice()
                : d.uc.icf() + metrics.Radius.ToString(d.uc.hga());
            // The sweep angle is converted from radians to degrees and shown unsigned.
            string dimensions = displaySagittaText + d.uc.hqd() + displayRadiusText + d.uc.ich() + metrics.ArcLength.ToString(d.uc.hga()) + d.uc.hpw() + (Math.Abs(metrics.SweepAngleRad) * 180.0 / Math.PI).ToString(d.uc.hga()) + d.uc.ici();
            DrawFloatingLabel(dc, dimensions, new Point(apex.X, apex.Y - 24), !string.IsNullOrEmpty(_arcInputBuffer));
        }
    }

    /// <summary>
    /// Draws text centred on position inside a rounded box. The box adds 6 pixels of padding on
    /// each side and 3 pixels above and below. isInput switches to a thicker blue border to mark
    /// typed input. The text is measured with this visual's DPI so the box fits it.
    /// </summary>
    private void DrawFloatingLabel(DrawingContext dc, string text, Point position, bool isInput)
    {
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var typeface = new Typeface(new FontFamily(d.uc.hej()), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        var formatted = new FormattedText(
            text,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            typeface,
            11.5,
            Brushes.Black,
            pixelsPerDip);

        var rect = new Rect(
            position.X - formatted.Width / 2 - 6,
            position.Y - formatted.Height / 2 - 3,
            formatted.Width + 12,
            formatted.Height + 6);

        var border = isInput
            ? new Pen(Brushes.DodgerBlue, 2)
            : new Pen(new SolidColorBrush(Color.FromRgb(160, 175, 190)), 1);

        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(238, 255, 255, 255)), border, rect, 4, 4);
        dc.DrawText(formatted, new Point(position.X - formatted.Width / 2, position.Y - formatted.Height / 2));
    }

    /// <summary>
    /// Returns screen points from p1 to p2 going round center in the arc's direction. The end
    /// points are p1 and p2 as given; the points between lie at radius r. The sweep is first
    /// reduced to the range 0 to 2π.
    /// </summary>
    private List<Point> GetArcPoints(Point center, double r, Point p1, Point p2, bool isCCW, double step)
    {
        double a1 = Math.Atan2(p1.Y - center.Y, p1.X - center.X);
        double a2 = Math.Atan2(p2.Y - center.Y, p2.X - center.X);
        double sweep = isCCW ? (a2 - a1) : (a1 - a2);
        sweep = sweep % (2 * Math.PI);
        if (sweep < 0) sweep += 2 * Math.PI;

        // If the sweep differs from the expected step by more than π, the wrong way round was
        // taken. For example, an expected 0.1 against a computed 6.27 collapses the sweep to 0; in
        // the opposite case a full turn is added, capped just below 2π.
        if (sweep - step > Math.PI) sweep = 0.0;
        else if (step - sweep > Math.PI) sweep = Math.Min(2 * Math.PI - 0.001, sweep + 2 * Math.PI);

        double signedSweep = isCCW ? sweep : -sweep;
        // Uses 72 segments per half turn, with at least 4. For example, a sweep of π/2 gives 36
        // segments and 37 points.
        int segments = Math.Max(4, (int)Math.Ceiling(Math.Abs(signedSweep) / Math.PI * 72.0));
        var pts = new List<Point>(segments + 1) { ToScreen(p1) };
        for (int i = 1; i < segments; i++)
        {
            double angle = a1 + signedSweep * ((double)i / segments);
            var worldPoint = new Point(center.X + r * Math.Cos(angle), center.Y + r * Math.Sin(angle));
            pts.Add(ToScreen(worldPoint));
        }
        pts.Add(ToScreen(p2));
        return pts;
    }

    /// <summary>
    /// Strokes the points as one open, unfilled figure. Lists with fewer than two points draw
    /// nothing.
    /// </summary>
    private static void DrawArcPolyline(DrawingContext dc, Pen pen, IReadOnlyList<Point> points)
    {
        if (points.Count < 2) return;
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(points[0], false, false);
            for (int i = 1; i < points.Count; i++) ctx.LineTo(points[i], true, true);
        }
        geo.Freeze();
        dc.DrawGeometry(null, pen, geo);
    }

    /// <summary>
    /// Draws door leaves between two opening ends. t is the unit vector from openL to openR, and n
    /// is t turned a quarter turn. DoorKind sets the leaf colour; entrance and balcony doors also
    /// get a thin line across the opening. Ends 0.5 or closer are skipped.
    /// </summary>
    private static void DrawNormalHinge(DrawingContext dc, OpeningModel o, Point openL, Point openR)
    {
        double dx = openR.X - openL.X, dy = openR.Y - openL.Y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        if (len <= 0.5) return;
        double tx = dx / len, ty = dy / len;
        double nx = -ty, ny = tx;
        var leafPen = new Pen(new SolidColorBrush(Color.FromRgb(165, 175, 185)), 1.0) { DashStyle = DashStyles.Dash };

        var leafPen2 = o.DoorKind switch
        {
            DoorKind.Interior => new Pen(new SolidColorBrush(Color.FromRgb(176, 118, 68)), 2.0),
            DoorKind.Balcony => new Pen(new SolidColorBrush(Color.FromRgb(55, 110, 145)), 2.2),
            _ => new Pen(new SolidColorBrush(Color.FromRgb(82, 54, 40)), 2.5),
        };
        if (o.DoorKind == DoorKind.Entrance)
            dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(145, 110, 120, 130)), 1.0), openL, openR);
        else if (o.DoorKind == DoorKind.Balcony)
            dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(170, 30, 136, 229)), 1.1), openL, openR);

        // side +1 builds the leaf from the left hinge toward the right, and -1 from the right
        // hinge back. The leaf line goes from the hinge to a point leafW along the opening and
        // DoorSwingMm along the normal. Leaves wider than 60 also get an inner panel at 85% width.
        // A 34-segment quarter-circle of radius leafW traces the swing, turning in the direction
        // given by the sign of DoorSwingMm and by side.
        void DrawLeaf(Point hinge, double side, double leafW)
        {
            var leafL = new Pen(leafPen2.Brush, leafPen2.Thickness) { DashStyle = DashStyles.Dash };
            var p2 = new Point(hinge.X + tx * leafW * side, hinge.Y + ty * leafW * side);
            var p3 = new Point(p2.X + nx * o.DoorSwingMm, p2.Y + ny * o.DoorSwingMm);
            dc.DrawLine(leafL, hinge, p3);

            if (leafW > 60)
            {
                double panelW = leafW * 0.85;
                var p2Panel = new Point(hinge.X + tx * panelW * side, hinge.Y + ty * panelW * side);
                var p3Panel = new Point(p2Panel.X + nx * o.DoorSwingMm, p2Panel.Y + ny * o.DoorSwingMm);
                dc.DrawLine(leafL, hinge, p3Panel);
                dc.DrawLine(leafL, p2Panel, p3Panel);
            }

            int segments = 34;
            double startAngle = Math.Atan2(o.DoorSwingMm, leafW * side);
            var prevPt = new Point(hinge.X + (tx * Math.Cos(startAngle) + nx * Math.Sin(startAngle)) * leafW, hinge.Y + (ty * Math.Cos(startAngle) + ny * Math.Sin(startAngle)) * leafW);
            for (int i = 1; i <= segments; i++)
            {
                double angle = startAngle + (Math.PI / 2) * (i / (double)segments) * (o.DoorSwingMm >= 0 ? 1 : -1) * side;
                var pt = new Point(hinge.X + (tx * Math.Cos(angle) + nx * Math.Sin(angle)) * leafW, hinge.Y + (ty * Math.Cos(angle) + ny * Math.Sin(angle)) * leafW);
                dc.DrawLine(leafL, prevPt, pt);
                prevPt = pt;
            }
        }

        if (o.IsDoubleLeafDoor)
        {
            // In an asymmetric pair, the left leaf takes 36% of the width. For example, a width of
            // 100 splits into leaves of 36 and 64.
            double ratio = o.IsAsymmetricDoubleDoor ? 0.36 : 0.50;
            double leafW = len * ratio;
            DrawLeaf(openL, 1, leafW);
            DrawLeaf(openR, -1, len * (1 - ratio));
        }
        else
        {
            DrawLeaf(openL, 1, len);
        }
    }

    /// <summary>
    /// Turns the cursor into a drawing point, in order: the snap result or the grid-rounded point;
    /// an early return on node, line or midpoint snaps unless Shift is held or a length is typed;
    /// axis or 45° locks relative to _startNode; alignment with other visible nodes; and finally
    /// rescaling to the typed length.
    /// </summary>
    private Point SnapPointWithAngles(Point pt, MainViewModel vm)
    {
        SnapResult snap = CalculateSnap(pt, _scale, vm.CurrentProject);
        // double.TryParse without a culture uses the current culture. Any parseable buffer
        // switches on length mode.
        bool isNumBuf = double.TryParse(_inputBuffer, out double nb);
        bool isShiftDown = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);

        Point res = snap.Type != SnapType.None ? snap.WorldPoint : new Point(Sn(pt.X), Sn(pt.Y));

        if (!isShiftDown && !isNumBuf)
        {
            if (snap.Type == SnapType.Node || snap.Type == SnapType.Line || snap.Type == SnapType.Midpoint)
            {
                return res;
            }
        }

        if (_startNode != null)
        {
            // The tolerance is 15 divided by _scale. The axis, diagonal and node-alignment tests
            // all use it.
            double angleTolerance = 15.0 / _scale;
            bool isXLocked = false;
            bool isYLocked = false;

            double finalX = res.X;
            double finalY = res.Y;

            double deltaX = pt.X - _startNode.X;
            double deltaY = pt.Y - _startNode.Y;
            double absDX = Math.Abs(deltaX);
            double absDY = Math.Abs(deltaY);

            // Diagonal mode needs the two offsets to be within tolerance of each other. For
            // example, with start (0,0), cursor (100,110) and tolerance 15, the offsets differ by
            // 10, so the later branch places the point at Sn(105) on both axes.
            bool isDiagonalMode = !isShiftDown && Math.Abs(absDX - absDY) <= angleTolerance && absDX > angleTolerance;

            if (isShiftDown)
            {
                if (absDX > absDY)
                {
                    finalY = _startNode.Y; isYLocked = true;
                }
                else
                {
                    finalX = _startNode.X; isXLocked = true;
                }
            }
            else if (absDX > angleTolerance || absDY > angleTolerance)
            {
                if (!isDiagonalMode)
                {
                    if (absDX <= angleTolerance)
                    {
                        finalX = _startNode.X;
                        isXLocked = true;
                    }
                    if (absDY <= angleTolerance)
                    {
                        finalY = _startNode.Y;
                        isYLocked = true;
                    }
                }
            }

            if (vm.CurrentProject?.Nodes != null)
            {
                var activePlaneId = GetActivePlaneId(vm.CurrentProject);
                var visibleLineEndpointIds = GetUnderlayLines(vm.CurrentProject)
                    .SelectMany(l => new[] { l.StartNodeId, l.EndNodeId })
                    .ToHashSet();

                foreach (var n in vm.CurrentProject.Nodes)
                {
                    if (ReferenceEquals(n, _startNode)) continue;
                    // Nodes on other planes count only when they are endpoints of underlay lines.
                    // The first node within tolerance on a free axis locks that axis.
                    if (!IsPlaneMatch(n.PlaneId, activePlaneId, vm.CurrentProject) && !visibleLineEndpointIds.Contains(n.Id)) continue;

                    double dx = finalX - n.X;
                    double dy = finalY - n.Y;

                    if (!isXLocked && Math.Abs(dx) <= angleTolerance)
                    {
                        finalX = n.X;
                        isXLocked = true;
                    }
                    if (!isYLocked && Math.Abs(dy) <= angleTolerance)
                    {
                        finalY = n.Y;
                        isYLocked = true;
                    }
                }
            }

            if (isDiagonalMode)
            {
                double signX = deltaX < 0 ? -1.0 : 1.0;
                double signY = deltaY < 0 ? -1.0 : 1.0;
                // Only the axis left free by the locks above is recomputed, so the segment stays
                // at 45°; afterwards both axes count as locked.
                if (isXLocked && !isYLocked)
                {
                    finalY = _startNode.Y + signY * Math.Abs(finalX - _startNode.X);
                }
                else if (isYLocked && !isXLocked)
                {
                    finalX = _startNode.X + signX * Math.Abs(finalY - _startNode.Y);
                }
                else if (!isXLocked && !isYLocked)
                {
                    double dist = Sn((absDX + absDY) / 2.0);
                    finalX = _startNode.X + signX * dist;
                    finalY = _startNode.Y + signY * dist;
                }
                isXLocked = isYLocked = true;
            }

            if (isXLocked || isYLocked || isNumBuf)
            {
                if (isNumBuf)
                {
                    nb = Sn(nb);
                    double diffX = finalX - _startNode.X;
                    double diffY = finalY - _startNode.Y;
                    double currentLen = Math.Sqrt(diffX * diffX + diffY * diffY);
                    // The length check avoids dividing by a near-zero direction; in that case the
                    // point keeps its unscaled position.
                    if (currentLen > 0.01)
                    {
                        finalX = Sn(_startNode.X + diffX / currentLen * nb);
                        finalY = Sn(_startNode.Y + diffY / currentLen * nb);
                    }
                }
                return new Point(finalX, finalY);
            }
        }

        return res;
    }

    /// <summary>
    /// Clears _adjacencyNodes and, when p is non-null, stores the current positions of node and of
    /// the nodes reached through lines. attachedLines holds only lines that touch node, so the
    /// traversal reaches node and its direct neighbours.
    /// </summary>
    private void SyncToDatabase(NodeModel node, ProjectDocument p)
    {
        _adjacencyNodes.Clear();
        if (p == null) return;

        var attachedLines = GetActivePlaneLines(p).Where(l => l.StartNodeId == node.Id || l.EndNodeId == node.Id).ToList();
        var queue = new Queue<NodeModel>();

        queue.Enqueue(node);
        _adjacencyNodes[node.Id] = new Point(node.X, node.Y);

        while (queue.Count > 0)
        {
            var curr = queue.Dequeue();
            var touching = attachedLines.Where(l => l.StartNodeId == curr.Id || l.EndNodeId == curr.Id).ToList();

            foreach (var tl in touching)
            {
                var otherNode = (tl.StartNodeId == curr.Id) ? tl.EndNode : tl.StartNode;
                if (otherNode != null && !_adjacencyNodes.ContainsKey(otherNode.Id))
                {
                    _adjacencyNodes[otherNode.Id] = new Point(otherNode.X, otherNode.Y);
                    queue.Enqueue(otherNode);
                }
            }
        }
    }
}
