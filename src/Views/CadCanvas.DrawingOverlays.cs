/*
 * Draws the canvas overlays that sit on top of the model: constraint badges beside lines, wall
 * fill dots, the rubber-band line and alignment guides while drawing, snap and dimension-anchor
 * markers, band and rectangle selection previews, and dimensions with their creation preview.
 * World points are turned into screen points with the shared _scale and _translateTransform,
 * either through ToScreen or inline as X*_scale + tx and ty - Y*_scale, so world Y grows upward
 * while screen Y grows downward. Badge methods also fill _angularIcons with hit boxes, so hit
 * testing can only find badges drawn during the current render. Wall helpers split each wall into
 * stretches between its openings and turn them into frozen screen geometry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DaltaZo.Constants;
using DaltaZo.Helpers;
using DaltaZo.Models;
using DaltaZo.Services;
using DaltaZo.Services.Cad2D;
using DaltaZo.ViewModels;
using DaltaZo.Core.Models;
using DaltaZo.Views;
using DaltaZo.Converters;

namespace DaltaZo.Views
{
    public partial class CadCanvas : Canvas
    {
/// <summary>
/// Draws a row of 16x16 clickable badges beside a line, one for each constraint it carries, in the
/// order horizontal/vertical, parallel, perpendicular, equal length, with each badge 20 px to the
/// right of the one before. For example, with mid at (100,100) the first badge is centred at
/// (112,88), covering (104,80) to (120,96), and the next is centred at (132,88).
/// </summary>
private void DrawAngularLabels(DrawingContext dc, LineModel l, List<LineModel> allLines, Point worldStart, Point worldEnd)

{

    // The horizontal/vertical badge depends only on AngularType; the other three depend on the
    // partner ids resolved below.
    bool hasAngularConstraint = l.AngularType != AngularConstraint.None;



    // Match drawable references back by their own model Guid

    Guid? pId = l.ParallelToLineId ?? allLines.FirstOrDefault(x => x.Id == l.ParallelToLineId)?.Id;

    // isParallel, isPerp and isEq only say whether a partner id was resolved; they do not check
    // that the partner line is in allLines.
    bool isParallel = pId.HasValue;



    Guid? perpId = l.PerpendicularToLineId ?? allLines.FirstOrDefault(x => x.Id == l.PerpendicularToLineId)?.Id;

    bool isPerp = perpId.HasValue;



    Guid? eqId = l.EqualLengthToLineId ?? allLines.FirstOrDefault(x => x.Id == l.EqualLengthToLineId)?.Id;

    bool isEq = eqId.HasValue;



    // A line with no constraints returns before anything is added to _angularIcons, so it has no
    // hit boxes.
    if (!hasAngularConstraint && !isParallel && !isPerp && !isEq) return;



    // Label placements inside ARC if it is an arc, else at midpoint

    Point mid = l.TryGetArcMetrics(out var arcMetrics)

        ? ToScreen(arcMetrics.Apex)

        : new Point((worldStart.X + worldEnd.X) / 2, (worldStart.Y + worldEnd.Y) / 2);



    // Offset slightly to the side for labels

    double labelX = mid.X + 12;

    // All badges share this baseline, 12 px up and 12 px right of the anchor point, so the row
    // does not cover the line itself.
    double labelY = mid.Y - 12;



    // 1. Draw Horizontal/Vertical Symbols at (labelX, labelY)

    if (hasAngularConstraint)

    {

        // The same Rect is drawn and registered as the hit box, so the clickable area always
        // matches the visible badge.
        var box = new Rect(labelX - 8, labelY - 8, 16, 16);

        // Any AngularType other than Horizontal is tagged Toggle:Vertical here, but a glyph is
        // drawn only for Horizontal and Vertical.
        string actionType = l.AngularType == AngularConstraint.Horizontal ? "Toggle:Horizontal" : "Toggle:Vertical";

        // TargetLineId is left unset because this constraint involves only one line.
        _angularIcons.Add(new AngularIconHit { Bounds = box, LineId = l.Id, Type = actionType });



        // The hover match needs both this line and the same action type, so hovering one badge
        // does not highlight the other badges on the line.
        bool isHovered = _hoveredConstraintHandle != null && _hoveredConstraintHandle.LineId == l.Id && _hoveredConstraintHandle.Type == actionType;

        // Hovered badges get a thicker orange pen and a pale yellow fill. The same pen is used for
        // the frame and the glyph.
        var pen = new Pen(isHovered ? Brushes.DarkOrange : Brushes.Crimson, isHovered ? 2.5 : 1.5);

        // White is the normal fill so the badge stays readable over whatever wall or line it
        // overlaps.
        var fill = isHovered ? Brushes.LightYellow : Brushes.White;

        // The frame is drawn before the glyph so the glyph strokes stay on top.
        dc.DrawRectangle(fill, pen, box);

        if (l.AngularType == AngularConstraint.Horizontal)

        {

            // A 10 px horizontal stroke through the badge centre.
            dc.DrawLine(pen, new Point(labelX - 5, labelY), new Point(labelX + 5, labelY));

        }

        else if (l.AngularType == AngularConstraint.Vertical)

        {

            // A 10 px vertical stroke through the badge centre.
            dc.DrawLine(pen, new Point(labelX, labelY - 5), new Point(labelX, labelY + 5));

        }

        // Advancing only when this badge is drawn keeps the next badge at the first free slot.
        labelX += 20; // Shift right for next badge

    }



    // 2. Draw Parallel Symbol '//' at (labelX, labelY)

    if (isParallel)

    {

        // Same 16x16 box rule as the first badge, centred on the current labelX.
        var box = new Rect(labelX - 8, labelY - 8, 16, 16);

        // The hit box records the partner line so a click can act on the pair.
        _angularIcons.Add(new AngularIconHit { Bounds = box, LineId = l.Id, TargetLineId = pId, Type = "Toggle:Parallel" });



        // Highlighting matches either line of the pair in either role, so hovering the parallel
        // badge on one line also highlights the parallel badge on its partner.
        bool isHovered = _hoveredConstraintHandle != null && _hoveredConstraintHandle.Type == "Toggle:Parallel" && 

                         (_hoveredConstraintHandle.LineId == l.Id || _hoveredConstraintHandle.TargetLineId == l.Id || _hoveredConstraintHandle.LineId == pId || _hoveredConstraintHandle.TargetLineId == pId);

        // Same hover styling as the first badge.
        var pen = new Pen(isHovered ? Brushes.DarkOrange : Brushes.Crimson, isHovered ? 2.5 : 1.5);

        // Pale yellow when hovered, white otherwise.
        var fill = isHovered ? Brushes.LightYellow : Brushes.White;

        // Frame first, glyph strokes on top.
        dc.DrawRectangle(fill, pen, box);

        // Two slanted strokes 4 px apart form the parallel mark.
        dc.DrawLine(pen, new Point(labelX - 2, labelY + 4), new Point(labelX + 2, labelY - 4));

        // The second stroke is the first shifted 4 px to the right.
        dc.DrawLine(pen, new Point(labelX + 2, labelY + 4), new Point(labelX + 6, labelY - 4));

        // Moves labelX on for the perpendicular and equal badges.
        labelX += 20;

    }



    // 3. Draw Perpendicular Symbol '\_' at (labelX, labelY)

    if (isPerp)

    {

        // Same box rule, centred on the current labelX.
        var box = new Rect(labelX - 8, labelY - 8, 16, 16);

        // Stores the perpendicular partner so a click can act on the pair.
        _angularIcons.Add(new AngularIconHit { Bounds = box, LineId = l.Id, TargetLineId = perpId, Type = "Toggle:Perpendicular" });



        // Same pair-wide hover rule as the parallel badge, keyed on Toggle:Perpendicular.
        bool isHovered = _hoveredConstraintHandle != null && _hoveredConstraintHandle.Type == "Toggle:Perpendicular" && 

                         (_hoveredConstraintHandle.LineId == l.Id || _hoveredConstraintHandle.TargetLineId == l.Id || _hoveredConstraintHandle.LineId == perpId || _hoveredConstraintHandle.TargetLineId == perpId);

        // Same hover styling as the other badges.
        var pen = new Pen(isHovered ? Brushes.DarkOrange : Brushes.Crimson, isHovered ? 2.5 : 1.5);

        // Pale yellow when hovered, white otherwise.
        var fill = isHovered ? Brushes.LightYellow : Brushes.White;

        // Frame first, glyph on top.
        dc.DrawRectangle(fill, pen, box);

        // The vertical leg of the right-angle glyph, on the left side.
        dc.DrawLine(pen, new Point(labelX - 4, labelY - 4), new Point(labelX - 4, labelY + 4));

        // The foot of the glyph along the bottom, meeting the leg at (labelX-4, labelY+4).
        dc.DrawLine(pen, new Point(labelX - 4, labelY + 4), new Point(labelX + 4, labelY + 4));

        // Moves labelX on for the equal-length badge.
        labelX += 20;

    }



    // 4. Draw Equal Length Symbol '=' at (labelX, labelY)

    if (isEq)

    {

        // Same box rule, centred on the current labelX.
        var box = new Rect(labelX - 8, labelY - 8, 16, 16);

        // Stores the equal-length partner so a click can act on the pair.
        _angularIcons.Add(new AngularIconHit { Bounds = box, LineId = l.Id, TargetLineId = eqId, Type = "Toggle:EqualLen" });



        // Same pair-wide hover rule, keyed on Toggle:EqualLen.
        bool isHovered = _hoveredConstraintHandle != null && _hoveredConstraintHandle.Type == "Toggle:EqualLen" && 

                         (_hoveredConstraintHandle.LineId == l.Id || _hoveredConstraintHandle.TargetLineId == l.Id || _hoveredConstraintHandle.LineId == eqId || _hoveredConstraintHandle.TargetLineId == eqId);

        // Same hover styling as the other badges.
        var pen = new Pen(isHovered ? Brushes.DarkOrange : Brushes.Crimson, isHovered ? 2.5 : 1.5);

        // Pale yellow when hovered, white otherwise.
        var fill = isHovered ? Brushes.LightYellow : Brushes.White;

        // Frame first, glyph on top.
        dc.DrawRectangle(fill, pen, box);

        // Upper bar of the equals sign, 2 px above the baseline.
        dc.DrawLine(pen, new Point(labelX - 4, labelY - 2), new Point(labelX + 4, labelY - 2));

        // Lower bar, 2 px below. labelX does not move after this, because this is the last badge.
        dc.DrawLine(pen, new Point(labelX - 4, labelY + 2), new Point(labelX + 4, labelY + 2));

    }

}


        // ── Wall Polygon Helpers ─────────────────────────────────

private static Point GetPointAt(Wall2DPolygonInfo wp, double dist, double off)
{
    // Forwards to the polygon: dist is measured along the wall and off is the perpendicular
    // offset, such as OffsetPlus or OffsetMinus.
    return wp.GetPointAt(dist, off);
}

/// <summary>
/// Returns the stretches of the wall not covered by openings, in order along the wall. Opening
/// spans are clipped to [0, Length], spans of zero length are dropped, overlaps merge as the cursor
/// advances, and gaps of 0.5 or less are skipped. For example, with Length 3000 and openings
/// spanning 600 to 1400 and 2850 to 3000, the result is (0,600) and (1400,2850).
/// </summary>
private static List<(double StartDist, double EndDist)> GetFreeIntervals(Wall2DPolygonInfo wp)
{
    // An empty list means the openings cover the whole wall.
    var intervals = new List<(double StartDist, double EndDist)>();
    // A wall with no openings is one free interval spanning its full length.
    if (wp.Line.Openings == null || wp.Line.Openings.Count == 0)
    {
        intervals.Add((0.0, wp.Length));
        return intervals;
    }

    // Dolgu bölgelerini sırala
    var fills = wp.Line.Openings
        .Select(o => (
            StartDist: Math.Max(0, o.Position - o.Width / 2.0),
            EndDist: Math.Min(wp.Length, o.Position + o.Width / 2.0)
        ))
        .Where(f => f.EndDist > f.StartDist)
        .OrderBy(f => f.StartDist)
        .ToList();

    // cursor is the end of the covered region seen so far. Math.Max keeps an opening nested inside
    // an earlier one from moving it backwards.
    double cursor = 0.0;
    foreach (var f in fills)
    {
        // The 0.5 tolerance stops slivers from being emitted between openings that nearly touch.
        if (f.StartDist > cursor + 0.5)
        {
            intervals.Add((cursor, f.StartDist));
        }
        // Taking the maximum lets overlapping openings merge into one covered span.
        cursor = Math.Max(cursor, f.EndDist);
    }

    // A tail of 0.5 or less after the last opening is dropped, using the same tolerance.
    if (cursor < wp.Length - 0.5)
    {
        intervals.Add((cursor, wp.Length));
    }

    // Intervals are in wall-distance units, not screen units.
    return intervals;
}

/// <summary>
/// Builds the four screen corners of one interval. An end within 0.5 of a wall end uses the
/// polygon's own corner points, so joints with neighbouring walls keep their shape. Interior ends
/// are worked out at the given distance on the plus and minus faces.
/// </summary>
private (Point pTL, Point pTR, Point pBR, Point pBL) GetWorldRect(Wall2DPolygonInfo wp, double startDist, double endDist)
{
    // startIsEnd and endIsEnd use the same 0.5 tolerance as GetFreeIntervals, so interval ends at
    // 0 and Length land on the stored corners.
    bool startIsEnd = startDist <= 0.5;
    bool endIsEnd = endDist >= wp.Length - 0.5;

    var p1 = startIsEnd ? wp.StartPlus : GetPointAt(wp, startDist, wp.OffsetPlus);
    var p2 = startIsEnd ? wp.StartMinus : GetPointAt(wp, startDist, wp.OffsetMinus);
    var p3 = endIsEnd ? wp.EndPlus : GetPointAt(wp, endDist, wp.OffsetPlus);
    var p4 = endIsEnd ? wp.EndMinus : GetPointAt(wp, endDist, wp.OffsetMinus);

    // The order is start-plus, end-plus, end-minus, start-minus, so the four points go around the
    // quad without crossing.
    return (ToScreen(p1), ToScreen(p3), ToScreen(p4), ToScreen(p2));
}


/// <summary>
/// Returns filled, frozen geometry for one free interval. Arc walls go to BuildIntervalArcGeometry.
/// Straight walls become a closed quad from GetWorldRect.
/// </summary>
private StreamGeometry BuildIntervalGeometry(Wall2DPolygonInfo wp, double startDist, double endDist)
{
    if (wp.IsArc)
    {
        return BuildIntervalArcGeometry(wp, startDist, endDist);
    }

    // The corners are already in screen space, so the geometry can be drawn without any transform.
    var (p1, p2, p3, p4) = GetWorldRect(wp, startDist, endDist);
    var geo = new StreamGeometry();
    using (var ctx = geo.Open())
    {
        // isClosed draws the fourth edge from p4 back to p1.
        ctx.BeginFigure(p1, isFilled: true, isClosed: true);
        ctx.LineTo(p2, isStroked: true, isSmoothJoin: false);
        ctx.LineTo(p3, isStroked: true, isSmoothJoin: false);
        ctx.LineTo(p4, isStroked: true, isSmoothJoin: false);
    }
    // Freezing makes the geometry read-only, as WPF requires before a Freezable can be shared
    // across threads, and it lets WPF skip change tracking.
    geo.Freeze();
    return geo;
}


/// <summary>
/// Marks a wall with a row of dots along its centreline. Each centreline end is the midpoint of the
/// plus and minus corners. Walls shorter than 40 world units get no dots.
/// </summary>
private void DrawSingleWallMesh(DrawingContext dc, Wall2DPolygonInfo wp, Brush fillBrush)
{
    var p1 = new Point((wp.StartPlus.X + wp.StartMinus.X) * 0.5, (wp.StartPlus.Y + wp.StartMinus.Y) * 0.5); 
    var p2 = new Point((wp.EndPlus.X + wp.EndMinus.X) * 0.5, (wp.EndPlus.Y + wp.EndMinus.Y) * 0.5);
    
    // The dot radius is 22 world units scaled to the screen and clamped to 2 to 4.2 px. For
    // example, a scale of 0.1 gives 2.2 px and a scale of 1 gives 4.2 px.
    double hatchStepWorld = 22.0;
double hatchStepScreen = Math.Clamp(hatchStepWorld * _scale, 2.0, 4.2);

    // A thin white outline separates each dot from the wall fill under it.
    var dotPen = new Pen(Brushes.White, 0.8);

    if (!wp.IsArc)
    {
        // dx and dy are in world units, so the 40 and 1050 thresholds below are world lengths.
        double dx = p2.X - p1.X;
        double dy = p2.Y - p1.Y;
        double lenWorld = Math.Sqrt(dx * dx + dy * dy);
        if (lenWorld < 40.0) 
        {
            return;
        }

        // Roughly one gap every 1050 units, and at least one gap. The loop draws stepsCount+1
        // dots, including both ends. For example, length 3000 gives round(2.86)=3 gaps and dots at
        // t=0, 1/3, 2/3 and 1; length 400 gives round(0.38)=0, which is raised to 1, so there are
        // 2 end dots.
        int stepsCount = Math.Max(1, (int)Math.Round(lenWorld / 1050.0)); 
        for (int i = 0; i <= stepsCount; i++)
        {
            double t = (double)i / stepsCount;
            var pt = ToScreen(new Point(p1.X + dx * t, p1.Y + dy * t));
            dc.DrawEllipse(fillBrush, dotPen, pt, hatchStepScreen, hatchStepScreen);
        }
    }
    else
    {
        // Arc walls place the dots on the arc at the offset halfway between the two faces, with a
        // radius of at least 20.
        double offsetMid = (wp.OffsetPlus + wp.OffsetMinus) * 0.5;
        double radiusWorld = Math.Max(20.0, wp.Arc.GetOffsetRadius(offsetMid));

        // Both angles are measured from the arc centre to the centreline ends, in world
        // coordinates.
        double startAng = Math.Atan2(p1.Y - wp.Arc.Center.Y, p1.X - wp.Arc.Center.X);
        double endAng = Math.Atan2(p2.Y - wp.Arc.Center.Y, p2.X - wp.Arc.Center.X);

        double diff;
        if (wp.Arc.IsCounterClockwise)
        {
            // Adding 2π before % keeps the difference in [0, 2π), measured in the arc's own
            // direction.
            diff = (endAng - startAng + 2 * Math.PI) % (2 * Math.PI);
        }
        else
        {
            diff = (startAng - endAng + 2 * Math.PI) % (2 * Math.PI);
        }

        // If the measured sweep differs from the arc's stored sweep by more than π, the stored
        // magnitude is used instead. For example, when the ends coincide, diff is about 0 while
        // the sweep is about 2π.
        if (Math.Abs(diff - Math.Abs(wp.Arc.SweepAngleRad)) > Math.PI)
        {
            diff = Math.Abs(wp.Arc.SweepAngleRad);
        }

        // The sign follows the arc direction, so stepping from startAng follows the arc.
        double sweepAngle = wp.Arc.IsCounterClockwise ? diff : -diff;
        double polyLength = radiusWorld * Math.Abs(sweepAngle);

        if (polyLength < 40.0)
        {
            return;
        }

        // At least 2 gaps, so an arc always shows at least 3 dots. There is roughly one gap every
        // 1000 units of arc length.
        int stepsCount = Math.Max(2, (int)Math.Round(polyLength / 1000.0));
        for (int i = 0; i <= stepsCount; i++)
        {
            double ang = startAng + sweepAngle * ((double)i / stepsCount);
            var pt = ToScreen(new Point(wp.Arc.Center.X + radiusWorld * Math.Cos(ang), wp.Arc.Center.Y + radiusWorld * Math.Sin(ang)));
            dc.DrawEllipse(fillBrush, dotPen, pt, hatchStepScreen, hatchStepScreen);
        }
    }
}
/// <summary>
/// Draws the rubber-band preview while a line is being drawn: a dashed segment from the start node
/// to the cursor, a length label above its midpoint, then the alignment guides.
/// </summary>
private void DrawVerticalGuides(DrawingContext dc, double screenWidth, double screenHeight)
{
    // With no start point, only the alignment guides are drawn, and only when _draggedFirstNode is set and _draggedSecondNode
    // is not.
    if (_drawLineStartNode == null)
    {
        if (_draggedFirstNode != null && _draggedSecondNode == null) DrawMeasurementLine(dc, screenWidth, screenHeight);
        return;
    }

    // Inline world-to-screen conversion: X is scaled and shifted, and Y is flipped by subtracting
    // from the Y translation.
    var startX = _drawLineStartNode.X * _scale + _translateTransform.X;
    var startY = _translateTransform.Y - _drawLineStartNode.Y * _scale;
    var endX = _fleetingCursor.X * _scale + _translateTransform.X;
    var endY = _translateTransform.Y - _fleetingCursor.Y * _scale;

    dc.DrawLine(new Pen(Brushes.Gray, 1.5) { DashStyle = DashStyles.Dash }, new Point(startX, startY), new Point(endX, endY));

    // The distance is measured in world units between the start node and the cursor.
    double dist = Math.Sqrt(Math.Pow(_fleetingCursor.X - _drawLineStartNode.X, 2) + Math.Pow(_fleetingCursor.Y - _drawLineStartNode.Y, 2));
    
    // A value being typed takes priority over the measured length. The measured length is rounded
    // to a whole number.
    string lengthText = !string.IsNullOrEmpty(_measurementVal) ? _measurementVal : Math.Round(dist).ToString();
    var typeface = new Typeface(new FontFamily(DaltaZo.Core.Constants.AppConstants.FontFamilyLight), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
    // The unit suffix is appended after the number. Invariant culture is used for the layout.
    var ft = new FormattedText(lengthText + DaltaZo.Core.Constants.AppConstants.AxisMmSuffix, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 12, Brushes.Black, dpi);
    
    // The label sits 22 px above the segment midpoint so it does not cover the line.
    var textPos = new Point((startX + endX) / 2, (startY + endY) / 2 - 22);
    // The label box pads the text by 4 px on each side and 2 px above and below.
    var textRect = new Rect(textPos.X - 4, textPos.Y - 2, ft.Width + 8, ft.Height + 4);
    // A thicker blue border signals that the label shows the typed value, not the measured length.
    var borderPen = !string.IsNullOrEmpty(_measurementVal) ? new Pen(Brushes.DodgerBlue, 2) : new Pen(Brushes.DarkGray, 1);
    dc.DrawRectangle(Brushes.White, borderPen, textRect);
    dc.DrawText(ft, textPos);
    
    // Guides are drawn last so they appear above the label.
    DrawMeasurementLine(dc, screenWidth, screenHeight);
}

/// <summary>
/// Draws dotted guides through every node the cursor lines up with: vertical when X matches,
/// horizontal when Y matches, and a 45° diagonal when |dx| equals |dy|. Matches use a tolerance of
/// 0.1 world units.
/// </summary>
private void DrawMeasurementLine(DrawingContext dc, double screenWidth, double screenHeight)
{
    // Without a MainViewModel DataContext, nothing is drawn.
    if (!(DataContext is MainViewModel vm)) return;
    
    if (vm.CurrentProject?.Nodes != null)
    {
        Guid activePlaneId = GetActivePlaneId(vm.CurrentProject);
        // A set of node ids along underlay line paths, so their nodes count as guide targets even
        // when they are on another plane.
        var underlayLineIds = GetUnderlayLines(vm.CurrentProject)
            .SelectMany(l => l.GetPathNodeIds())
            .ToHashSet();

        var pen = new Pen(Brushes.DodgerBlue, 1) { DashStyle = DashStyles.Dot };
        
        foreach (var node in vm.CurrentProject.Nodes)
        {
            // Nodes on another plane are skipped unless they lie on an underlay path.
            if (!IsPlaneMatch(node.PlaneId, activePlaneId, vm.CurrentProject) && !underlayLineIds.Contains(node.Id)) continue;
            
            double diffX = _fleetingCursor.X - node.X;
            double diffY = _fleetingCursor.Y - node.Y;
            double absDiffX = Math.Abs(diffX);
            double absDiffY = Math.Abs(diffY);

            // The cursor sitting on the node itself gives no guide.
            if (absDiffX < 0.1 && absDiffY < 0.1) continue;

            if (absDiffX <= 0.1 && absDiffY > 0.1)
            {
                double sx = node.X * _scale + _translateTransform.X;
                // The vertical guide runs the full screen height.
                dc.DrawLine(pen, new Point(sx, 0), new Point(sx, screenHeight));
            }
            else if (absDiffY <= 0.1 && absDiffX > 0.1)
            {
                double sy = _translateTransform.Y - node.Y * _scale;
                // The horizontal guide runs the full screen width.
                dc.DrawLine(pen, new Point(0, sy), new Point(screenWidth, sy));
            }
            else if (Math.Abs(absDiffX - absDiffY) <= 0.1 && absDiffX > 0.1)
            {
                double sx = node.X * _scale + _translateTransform.X;
                double sy = _translateTransform.Y - node.Y * _scale;
                // When dx and dy have the same sign, the cursor is up-right or down-left of the
                // node in world space. Screen Y is flipped, so tiltSign -1 draws a line rising to
                // the right on screen.
                double tiltSign = Math.Sign(diffX) == Math.Sign(diffY) ? -1 : 1;
                // The diagonal spans ±4000 px from the node instead of being clipped to the screen
                // size.
                dc.DrawLine(pen, new Point(sx - 4000, sy - 4000 * tiltSign), new Point(sx + 4000, sy + 4000 * tiltSign));
            }
        }
    }
}


/// <summary>
/// Draws the marker under the cursor. While the dimension tool is active with a hovered anchor, the
/// shape follows the anchor kind. Otherwise, the shape follows _snapType at the snapped cursor.
/// </summary>
private void DrawSnapMarker(DrawingContext dc)
{
    // The solid brush is used for outlines and the alpha-90 brush for fills.
    var markerBrush = ProjectConstants.GetBrush(ProjectConstants.Color2DSnapMarker, 255);
    var semiMarkerBrush = ProjectConstants.GetBrush(ProjectConstants.Color2DSnapMarker, 90);
    var pen = new Pen(markerBrush, 2);

    if (DataContext is MainViewModel vm && vm.IsDimensionToolActive && _hoveredDimAnchor.HasValue)
    {
        // Smart Dimension Overlay Anchoring ticks (hovered target anchor)
        var overlay = _hoveredDimAnchor.Value;
        var screenPoint = ToScreen(overlay.WorldPoint);

        // Corner anchors are drawn as a 6 px diamond. A model corner only counts when it is tied
        // to a wall side, that is, WallSideSign is not 0.
        if (overlay.Kind == DimensionAnchorKind.PhantomCorner || (overlay.Kind == DimensionAnchorKind.ModelCorner && overlay.WallSideSign != 0))
        {
            var geom = new StreamGeometry();
            using (var ctx = geom.Open())
            {
                ctx.BeginFigure(new Point(screenPoint.X, screenPoint.Y - 6), true, true);
                ctx.LineTo(new Point(screenPoint.X + 6, screenPoint.Y), true, false);
                ctx.LineTo(new Point(screenPoint.X, screenPoint.Y + 6), true, false);
                ctx.LineTo(new Point(screenPoint.X - 6, screenPoint.Y), true, false);
            }
            geom.Freeze();
            dc.DrawGeometry(semiMarkerBrush, pen, geom);
        }
        else if (overlay.Kind == DimensionAnchorKind.PhantomWallFace)
        {
            // ── Dolgu Yan Yüz Bağlama (PhantomWallFace) ──
            // Sanal yan yüz kenarını kırmızı noktalı çizgi ile işaretle
            if (overlay.WallLineId.HasValue && vm.CurrentProject != null)
            {
                // Wall polygons are rebuilt from the project on each call, and the one for the
                // anchored wall is looked up by id.
                var wallPolygons = BuildProjectWallPolygons(vm.CurrentProject);
                
                if (wallPolygons.TryGetValue(overlay.WallLineId.Value, out var wp))
                {
                    // WallSideSign picks which face of the wall is highlighted.
                    var (fa, fb) = wp.GetFaceSegment(overlay.WallSideSign);
                    
                    var dashPen = new Pen(markerBrush, 2) { DashStyle = DashStyles.Dash };
                    if (wp.IsArc)
                    {
                        // Arc faces are drawn as a polyline along the face radius between the face
                        // ends, in the arc's direction.
                        var points = BuildArcScreenPoints(wp.Arc!.Center, wp.GetFaceRadius(overlay.WallSideSign), fa, fb, wp.Arc.IsCounterClockwise, Math.Abs(wp.Arc.SweepAngleRad));
                        DrawPolyline(dc, dashPen, points);
                    }
                    else
                    {
                        dc.DrawLine(dashPen, ToScreen(fa), ToScreen(fb));
                    }
                }
            }
            // Anchor Marker (+ işareti)
            dc.DrawEllipse(semiMarkerBrush, pen, screenPoint, 5.5, 5.5);
            // A plus mark inside the circle marks the face anchor point.
            dc.DrawLine(pen, new Point(screenPoint.X - 4, screenPoint.Y), new Point(screenPoint.X + 4, screenPoint.Y));
            dc.DrawLine(pen, new Point(screenPoint.X, screenPoint.Y - 4), new Point(screenPoint.X, screenPoint.Y + 4));
        }
        else if (overlay.ElementId.HasValue)
        {
            // Other anchors tied to an element get a plain 10 px square.
            dc.DrawRectangle(null, pen, new Rect(screenPoint.X - 5, screenPoint.Y - 5, 10, 10));
        }
    }
    else
    {
        // Legacy core fleeting cursor snap markers
        if (_snapType != SnapType.None)
        {

            // The marker is drawn at the snapped cursor, converted to screen space inline.
            var pSnap = new Point(_fleetingCursor.X * _scale + _translateTransform.X, _translateTransform.Y - _fleetingCursor.Y * _scale);
            if (_snapType == SnapType.Midpoint)
            {
                // Draw triangle
                dc.DrawLine(pen, new Point(pSnap.X - 6, pSnap.Y + 5), new Point(pSnap.X + 6, pSnap.Y + 5));
                // The triangle points upward, with its apex 7 px above the snap point.
                dc.DrawLine(pen, new Point(pSnap.X + 6, pSnap.Y + 5), new Point(pSnap.X, pSnap.Y - 7));
                dc.DrawLine(pen, new Point(pSnap.X, pSnap.Y - 7), new Point(pSnap.X - 6, pSnap.Y + 5));
            }
            else if (_snapType == SnapType.Line)
            {
                // Draw hourglass
                dc.DrawLine(pen, new Point(pSnap.X - 5, pSnap.Y - 5), new Point(pSnap.X + 5, pSnap.Y - 5));
                // The diagonals cross at the snap point to form the hourglass.
                dc.DrawLine(pen, new Point(pSnap.X + 5, pSnap.Y - 5), new Point(pSnap.X - 5, pSnap.Y + 5));
                dc.DrawLine(pen, new Point(pSnap.X - 5, pSnap.Y + 5), new Point(pSnap.X + 5, pSnap.Y + 5));
                dc.DrawLine(pen, new Point(pSnap.X + 5, pSnap.Y + 5), new Point(pSnap.X - 5, pSnap.Y - 5));
            }
            else if (_snapType == SnapType.Node)
            {
                // Draw square
                dc.DrawRectangle(null, pen, new Rect(pSnap.X - 5, pSnap.Y - 5, 10, 10));
            }
        }
    }
}

/// <summary>
/// Draws the dashed band-selection rectangle and, while the rectangle tool is placing its second
/// corner, a preview box with a width × height label.
/// </summary>
private void DrawAreaSelection(DrawingContext dc)
{
    // _bandSelectionStart only gates the draw; the rectangle itself is _bandSelectionRect.
    if (_bandSelectionStart.HasValue)
    {
        // The fill is translucent blue with alpha 30, so items under the band stay visible.
        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(30, 30, 144, 255)), new Pen(Brushes.DodgerBlue, 1) { DashStyle = DashStyles.Dash }, _bandSelectionRect);
    }

            // ── Yeni dikdörtgen modu dinamik ölçü girdisi ───────────────────
            if (DataContext is MainViewModel vmDyn && vmDyn.IsNewRectToolActive && _rectFirstCorner.HasValue)
            {
                // The first corner and the cursor are converted to screen space.
                var p1s = new Point(_rectFirstCorner.Value.X * _scale + _translateTransform.X, _translateTransform.Y - _rectFirstCorner.Value.Y * _scale);
                var p2s_mouse = new Point(_fleetingCursor.X * _scale + _translateTransform.X, _translateTransform.Y - _fleetingCursor.Y * _scale);

                // A typed width is parsed with the current culture and passed through
                // GetSnappedInput. It then overrides the cursor X, extending toward whichever side
                // of the first corner the cursor is on.
                if (double.TryParse(_dynamicInputWidth, out var dw)) { dw = GetSnappedInput(dw); p2s_mouse.X = p1s.X + dw * _scale * (_fleetingCursor.X >= _rectFirstCorner.Value.X ? 1 : -1); }
                // A typed height is handled the same way. The minus sign accounts for screen Y
                // pointing down.
                if (double.TryParse(_dynamicInputHeight, out var dh)) { dh = GetSnappedInput(dh); p2s_mouse.Y = p1s.Y - dh * _scale * (_fleetingCursor.Y >= _rectFirstCorner.Value.Y ? 1 : -1); }

                // Dinamik önizleme kutusu
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(30, 0, 120, 215)),
                    new Pen(Brushes.DodgerBlue, 1.5) { DashStyle = DashStyles.Dash },
                    new Rect(p1s, p2s_mouse));

                // Each label shows the typed text if there is any. Otherwise it shows the
                // previewed size in world units, rounded to 0.1.
                string wLabel = Strings.Canvas_LabelWidth + (_dynamicInputWidth.Length > 0 ? _dynamicInputWidth : Math.Abs(Math.Round((p2s_mouse.X - p1s.X) / _scale, 1)).ToString());
                string hLabel = Strings.Canvas_LabelHeight + (_dynamicInputHeight.Length > 0 ? _dynamicInputHeight : Math.Abs(Math.Round((p2s_mouse.Y - p1s.Y) / _scale, 1)).ToString());
                // The brackets mark the width when _isTypingRectHeight is false and the height otherwise.
                if (!_isTypingRectHeight) wLabel = Strings.Canvas_LabelBrkt + wLabel + Strings.Canvas_LabelBrktRight; else hLabel = Strings.Canvas_LabelBrkt + hLabel + Strings.Canvas_LabelBrktRight;
                // The label is laid out with the current culture, unlike the invariant culture
                // used for the line-length label.
                var ft = new FormattedText(wLabel + Strings.Canvas_LabelX + hLabel, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(Core.Constants.AppConstants.FontFamilyLight), 12, Brushes.DarkBlue, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                // The label sits 10 px beyond the lower-right corner of the box on screen,
                // whichever way the box was dragged.
                dc.DrawText(ft, new Point(Math.Max(p1s.X, p2s_mouse.X) + 10, Math.Max(p1s.Y, p2s_mouse.Y) + 10));
            }
}

    /// <summary>
    /// Draws all stored dimensions on the active plane, then, while the dimension tool is active,
    /// the preview for the one being created. The fifth DrawDimension argument is true for previews
    /// and false for stored dimensions.
    /// </summary>
    private void HandleDimensionToolInteraction(DrawingContext dc)
    {
        // Without a MainViewModel DataContext, no dimensions are drawn.
        if (DataContext is not MainViewModel vm)
        {
            return;
        }

        // 1. Draw existing dimensions
        if (vm.CurrentProject?.Dimensions != null)
        {
            // Only dimensions whose plane matches the active one are drawn.
            var activePlaneId = GetActivePlaneId(vm.CurrentProject);
            foreach (var dim in vm.CurrentProject.Dimensions)
            {
                if (!IsPlaneMatch(dim.PlaneId, activePlaneId, vm.CurrentProject)) continue;

                // Selection counts either as the single SelectedItem or membership in the
                // multi-selection.
                var isSelected = vm.SelectedItem == dim || _multiSelectedDimensions.Contains(dim);
                var isHovered = _hoveredItem == dim;
                // isInputVisible is true only while the inline editor is shown for this dimension.
                var isInputVisible = _editingDimension == dim && _inlineDimEditor.Visibility == Visibility.Visible;
                DrawDimension(dc, new Point(dim.StartX, dim.StartY), new Point(dim.EndX, dim.EndY), dim.Offset, false, isSelected, isHovered, isInputVisible);
            }
        }

        // 2. Draw active dimension creation preview
        if (vm.IsDimensionToolActive)
        {
            // Phase one: the start is picked and the end is not yet picked.
            if (_twoClickStartPoint.HasValue && !_twoClickEndPoint.HasValue)
            {
                // The dashed line and the start dot show the pending first click.
                var p1Screen = ToScreen(_twoClickStartPoint.Value);
                var mouseScreen = ToScreen(_fleetingCursor);
                dc.DrawLine(new Pen(Brushes.DodgerBlue, 1.2) { DashStyle = DashStyles.Dash }, p1Screen, mouseScreen);
                dc.DrawEllipse(ProjectConstants.GetBrush(ProjectConstants.Color2DDimensionSelected, 255), new Pen(Brushes.White, 1), p1Screen, 4, 4);
                
                // Align offset based on mouse position
                if (ResolveFirstPhaseWall(vm.CurrentProject, out var hoveredWall, out var p2Preview, out var p3Preview, out _, out var arrPref))
                {
                    // When a wall is resolved, the preview measures the wall's points, not the
                    // clicked start. The offset follows the cursor's perpendicular distance from
                    // that segment.
                    double previewOffset = CalculateWallPerpendicularOffset(p2Preview, p3Preview, _fleetingCursor);
                    DrawDimension(dc, p2Preview, p3Preview, previewOffset, true, false, false, false);
                }
                else if (_twoClickLeftLockedWall)
                {
                    // Phantom Face aktifken de silik (hayalet) ölçü aracı stilinde anlık önizleme yap
                    DrawDimension(dc, _twoClickStartPoint.Value, _fleetingCursor, 0, true, false, false, false);
                }
            }
            else if (_twoClickStartPoint.HasValue && _twoClickEndPoint.HasValue)
            {
                // Phase two: both ends are fixed, and only the offset follows the cursor.
                var offset = CalculateWallPerpendicularOffset(_twoClickStartPoint.Value, _twoClickEndPoint.Value, _fleetingCursor);
                DrawDimension(dc, _twoClickStartPoint.Value, _twoClickEndPoint.Value, offset, true, false, false, false);
            }
        }
    }
}
}
