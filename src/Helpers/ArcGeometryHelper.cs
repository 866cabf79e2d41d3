using System.Windows;
using DaltaZo.Models;

namespace DaltaZo.Helpers;

/// <summary>
/// Centralized arc circle geometry. All arc math uses the center-offset model:
/// SagittaMm = perpendicular offset from chord midpoint to arc midpoint.
/// Positive sagitta = arc center is anti-clockwise (left) of chord direction.
/// Negative sagitta = arc center is clockwise (right) of chord direction.
/// </summary>
public static class ArcGeometryHelper
{
    /// <summary>
    /// Sagittas below this, or chords under 10 mm, count as straight: TryCreateMetrics fails and
    /// ClampSagittaToMaxSweep returns 0.
    /// </summary>
    public const double MinArcSagittaMm = 1.0;

    // -------------------------------------------------------------------------
    // Arc validity helpers
    // -------------------------------------------------------------------------

    /// <summary>Returns true when the sagitta is large enough to form a meaningful arc (abs &gt;= MinArcSagittaMm).</summary>
    public static bool IsSignificantArc(double sagittaMm, double chordLengthMm)
        => chordLengthMm >= 10.0 && Math.Abs(sagittaMm) >= MinArcSagittaMm;

    // -------------------------------------------------------------------------
    // Metric computation
    // -------------------------------------------------------------------------

    /// <summary>
    /// Computes all arc circle metrics from chord endpoints and signed sagitta.
    /// Returns false when chord is too short for a meaningful arc.
    /// </summary>
    public static bool TryCreateMetrics(Point start, Point end, double sagittaMm, out ArcCircleMetrics metrics)
    {
        metrics = default;

        double dx = end.X - start.X;
        double dy = end.Y - start.Y;
        double chord = Math.Sqrt(dx * dx + dy * dy);
        // This rejects chords under 10 mm and sagittas under 1 mm in magnitude, so the divisions
        // by chord and by sagitta below never see zero.
        if (!IsSignificantArc(sagittaMm, chord))
            return false;

        // Unit vector along chord
        double tx = dx / chord, ty = dy / chord;
        // Perpendicular (left of travel direction, CCW positive)
        double nx = ty, ny = -tx;

        var mid = new Point((start.X + end.X) * 0.5, (start.Y + end.Y) * 0.5);
        double halfChord = chord * 0.5;
        double absDelta = Math.Abs(sagittaMm);

        // Radius: R = (h^2 + (C/2)^2) / (2h)
        double radius = (halfChord * halfChord + absDelta * absDelta) / (2.0 * absDelta);

        // Center is offset from chord midpoint along the perpendicular
        double offset = (sagittaMm * sagittaMm - halfChord * halfChord) / (2.0 * sagittaMm);

        // Example: chord 1000, sagitta 100 gives radius (500² + 100²) / 200 = 1300 and offset
        // (100² − 500²) / 200 = −1200. The center sits 1200 from the midpoint on the side opposite
        // the arc midpoint, and 100 + 1200 equals the radius.
        var center = new Point(
            mid.X + offset * nx,
            mid.Y + offset * ny);

        // The arc midpoint is the chord midpoint moved by the signed sagitta along the normal.
        var through = new Point(
            mid.X + sagittaMm * nx,
            mid.Y + sagittaMm * ny);

        double startAngle = Math.Atan2(start.Y - center.Y, start.X - center.X);
        // Signed sweep: positive = CCW (center left of chord / positive sagitta),
        // negative = CW (center right of chord / negative sagitta).
        // atan2(absDelta, halfChord) is the half-sweep of the circular segment.
        double halfSweepMag = Math.Atan2(absDelta, halfChord);
        // The angle between the chord and the line to the arc midpoint is a quarter of the sweep.
        // Example: sagitta 100 on chord 1000 gives 4·atan(0.2) ≈ 0.790 rad (45.2°) and arc length
        // ≈ 1027. A sagitta equal to the half-chord gives exactly π, and larger ones give sweeps
        // over π.
        double sweepAngle = (sagittaMm >= 0 ? 1.0 : -1.0) * 4.0 * halfSweepMag;
        double arcLength = radius * Math.Abs(sweepAngle);

        metrics = new ArcCircleMetrics(
            Start: start,
            End: end,
            ChordMidpoint: mid,
            Apex: through,
            Center: center,
            ChordLength: chord,
            Sagitta: sagittaMm,
            Radius: radius,
            StartAngleRad: startAngle,
            SweepAngleRad: sweepAngle,
            ArcLength: arcLength,
            Ux: tx,
            Uy: ty,
            Px: nx,
            Py: ny);
        return true;
    }

    /// <summary>
    /// Computes the signed arc sagitta from three screen-space points:
    /// drag start (from), existing endpoint (to), and current mouse (throughScreen).
    /// Returns 0 when chord is too short or points are nearly collinear.
    /// Positive = arc bows to the left of the travel direction (CCW).
    /// Negative = arc bows to the right (CW).
    /// </summary>
    public static double ComputeSagittaFromThroughPoint(
        Point start,
        Point end,
        Point throughPt,
        double maxSweepDeg = 300.0)
    {
        double dx = end.X - start.X, dy = end.Y - start.Y;
        double chord = Math.Sqrt(dx * dx + dy * dy);
        // Same 10 mm chord floor as IsSignificantArc; 0 means straight.
        if (chord < 10.0) return 0;

        double tx = dx / chord, ty = dy / chord;
        double nx = ty, ny = -tx;          // left-of-travel normal
        double midX = (start.X + end.X) * 0.5;
        double midY = (start.Y + end.Y) * 0.5;
        double halfChord = chord * 0.5;

        // Project the through-point onto the tangent and normal axes relative to chord midpoint.
        double a = (throughPt.X - midX) * tx + (throughPt.Y - midY) * ty;   // along-tangent offset
        // (a, b) are the through-point's coordinates with the chord midpoint at the origin and the
        // endpoints at (±halfChord, 0).
        double b = (throughPt.X - midX) * nx + (throughPt.Y - midY) * ny;   // along-normal offset

        double distToStart = Distance(throughPt, start);
        double distToEnd = Distance(throughPt, end);
        // This is the sagitta of the circle through both endpoints and the through-point. The
        // denominator is never negative, since distToStart·distToEnd ≥ |a² + b² − halfChord²|. It
        // reaches zero only for points on the chord line outside the endpoints.
        double denom = halfChord * halfChord - a * a - b * b + distToStart * distToEnd;
        if (denom < 1e-6) return 0;
        // Example: halfChord 500, a = 0, b = 100 gives denom 250000 − 10000 + 260000 = 500000 and
        // sagitta 100, the through-point itself. Points on the chord (b = 0) give 0.
        double sagitta = 2.0 * halfChord * halfChord * b / denom;

        // The sign of b carries through, so the arc bows toward the through-point's side.
        return ClampSagittaToMaxSweep(chord, sagitta, maxSweepDeg);
    }

    /// <summary>
    /// Converts signed radius to sagitta offset: h = (C/2)^2 / (2R).
    /// sagittaSign controls direction (+1 = CCW, -1 = CW).
    /// Set isLargeArc to choose the large/major circular segment.
    /// </summary>
    public static double ComputeSagittaFromRadius(double chordLengthMm, double radiusMm, int sagittaSign, bool isLargeArc = false)
    {
        if (chordLengthMm < 10.0 || radiusMm <= 0) return 0;
        double halfChord = chordLengthMm * 0.5;
        // A radius below the half-chord is raised to it, which yields a semicircle (sagitta =
        // half-chord).
        double R = Math.Max(radiusMm, halfChord); // R must be >= half-chord
        double magnitude = Math.Sqrt(Math.Max(0, R * R - halfChord * halfChord));
        // Example: chord 1000, radius 1300 gives magnitude 1200, a minor sagitta of 100 and a
        // major sagitta of 2500.
        double absSagitta = isLargeArc ? (R + magnitude) : (R - magnitude);
        return (sagittaSign >= 0 ? 1.0 : -1.0) * absSagitta;
    }

    /// <summary>
    /// Clamps a signed sagitta so the resulting arc does not exceed the allowed sweep angle.
    /// </summary>
    public static double ClampSagittaToMaxSweep(
        double chordLengthMm,
        double sagittaMm,
        double maxSweepDeg = 300.0)
    {
        // Tiny sagittas and short chords collapse to 0 (straight) rather than being clamped.
        if (Math.Abs(sagittaMm) < MinArcSagittaMm || chordLengthMm < 10.0)
            return 0;

        // The caller's limit is forced into [30°, 340°] whatever is passed.
        double maxRad = Math.Clamp(maxSweepDeg, 30.0, 340.0) * Math.PI / 180.0;
        // sweep = 4*atan(h/(C/2)) → h_max = (C/2) * tan(maxSweep/4)
        double maxAbsSag = chordLengthMm * 0.5 * Math.Tan(maxRad * 0.25);
        // Example: chord 1000 at the 300° default allows |sagitta| up to 500·tan(75°) ≈ 1866. Only
        // the magnitude is clamped; the sign is kept.
        double clampedAbs = Math.Min(Math.Abs(sagittaMm), maxAbsSag);
        return sagittaMm >= 0 ? clampedAbs : -clampedAbs;
    }

    // -------------------------------------------------------------------------
    // Angle and projection helpers
    // -------------------------------------------------------------------------

    /// <summary>
    /// Returns true when <paramref name="angleRad"/> (normalized to [0, 2π)) lies within
    /// the sweep of the arc. <paramref name="angularToleranceRad"/> extends both endpoints.
    /// </summary>
    public static bool IsAngleOnArc(in ArcCircleMetrics arc, double angleRad, double angularToleranceRad = 0)
    {
        double absSweep = Math.Abs(arc.SweepAngleRad);
        // span is how far the angle lies past Start in the arc's travel direction, in [0, 2π).
        double span = arc.IsCounterClockwise
            ? NormalizeAngle(angleRad - arc.StartAngleRad)
            : NormalizeAngle(arc.StartAngleRad - angleRad);

        // The second clause accepts angles just before Start, which normalize to a span near 2π.
        return span <= absSweep + angularToleranceRad
            || (2 * Math.PI - span) <= angularToleranceRad;
    }

    /// <summary>
    /// Projects a world point onto the arc circle.
    /// <paramref name="distAlongAxis"/> is arc length from Start, clamped to [0, ArcLength].
    /// <paramref name="signedNormalOffset"/> = SagittaSign * (dist(worldPt, Center) − Radius).
    /// Returns false when worldPt coincides exactly with the center.
    /// </summary>
    public static bool TryProjectOntoArc(
        in ArcCircleMetrics arc,
        Point worldPt,
        double endExtensionToleranceMm,
        out double distAlongAxis,
        out double signedNormalOffset,
        out Point closestAxisPoint)
    {
        distAlongAxis = 0;
        signedNormalOffset = 0;
        closestAxisPoint = arc.Start;

        double rx = worldPt.X - arc.Center.X;
        double ry = worldPt.Y - arc.Center.Y;
        double rDist = Math.Sqrt(rx * rx + ry * ry);
        // The angle from the center is undefined there.
        if (rDist < 0.001) return false;

        double pointAngle = Math.Atan2(ry, rx);
        double absSweep = Math.Abs(arc.SweepAngleRad);
        double directedSpan = arc.IsCounterClockwise
            ? NormalizeAngle(pointAngle - arc.StartAngleRad)
            : NormalizeAngle(arc.StartAngleRad - pointAngle);

        // The millimetre tolerance becomes an angle capped at 0.35 rad. Example: 50 mm on radius
        // 1300 is about 0.038 rad. Radii of 1 mm or less get no extension.
        double extensionTolRad = arc.Radius > 1.0 ? Math.Min(endExtensionToleranceMm / arc.Radius, 0.35) : 0.0;

        if (directedSpan <= absSweep)
        {
            distAlongAxis = arc.Radius * directedSpan;
        }
        else
        {
            // Outside the sweep the point lies in the gap past End or before Start. It snaps to
            // the angularly nearer end if that gap is within tolerance, and fails otherwise.
            double extAtEnd = directedSpan - absSweep;
            double extBeforeStart = (2 * Math.PI) - directedSpan;

            if (extAtEnd <= extBeforeStart && extAtEnd <= extensionTolRad)
                distAlongAxis = arc.ArcLength;
            else if (extBeforeStart < extAtEnd && extBeforeStart <= extensionTolRad)
                distAlongAxis = 0;
            else
                return false;
        }

        // For a positive sagitta this is positive when the point is farther from the center than
        // the radius; the sign flips for negative sagittas.
        signedNormalOffset = arc.SagittaSign * (rDist - arc.Radius);
        closestAxisPoint = arc.GetPointAtDistance(distAlongAxis, 0);
        return true;
    }

    // -------------------------------------------------------------------------
    // Split helpers
    // -------------------------------------------------------------------------

    /// <summary>
    /// Snaps <paramref name="splitWorldPt"/> onto the arc and computes the two child sagittas.
    /// </summary>
    public static bool ComputeSplitArcs(
        in ArcCircleMetrics arc,
        Point splitWorldPt,
        out double seg1Sagitta,
        out double seg2Sagitta,
        out double seg1ArcLength,
        out Point snappedSplitPoint)
    {
        seg1Sagitta = seg2Sagitta = seg1ArcLength = 0;
        snappedSplitPoint = splitWorldPt;

        // Points projected just past an end land at 0 or ArcLength and are rejected by the check
        // below.
        if (!TryProjectOntoArc(in arc, splitWorldPt, endExtensionToleranceMm: 50.0,
            out double distAlong, out _, out Point snapped))
            return false;

        // Splits within 2 mm of either end would leave a near-zero child.
        if (distAlong <= 2.0 || distAlong >= arc.ArcLength - 2.0)
            return false;

        snappedSplitPoint = snapped;
        seg1ArcLength = distAlong;

        double fraction = distAlong / arc.ArcLength;
        double seg1Sweep = fraction * arc.SweepAngleRad;
        double seg2Sweep = (1.0 - fraction) * arc.SweepAngleRad;

        // Both children stay on the parent circle, so each sagitta is R·(1 − cos(sweep/2)) with
        // the parent's sign. Example: radius 1300 and sweep 0.790 split in half give about 25.2
        // each.
        seg1Sagitta = arc.SagittaSign * arc.Radius * (1.0 - Math.Cos(seg1Sweep * 0.5));
        seg2Sagitta = arc.SagittaSign * arc.Radius * (1.0 - Math.Cos(seg2Sweep * 0.5));
        return true;
    }

    /// <summary>
    /// Computes the sagitta for a merged arc spanning mergedStart → mergedEnd through sharedPt.
    /// Returns false when the two source arcs have incompatible signs or diverge too far.
    /// </summary>
    public static bool TryComputeMergedArcSagitta(
        Point mergedStart, Point sharedPt, double firstSegSagitta,
        Point mergedEnd, double secondSegSagitta,
        out double mergedSagitta)
    {
        mergedSagitta = 0;

        // Both parts must be real arcs; a straight part makes the merge fail.
        if (!TryCreateMetrics(mergedStart, sharedPt, firstSegSagitta, out var m1) ||
            !TryCreateMetrics(sharedPt, mergedEnd, secondSegSagitta, out var m2))
            return false;

        if (m1.SagittaSign != m2.SagittaSign)
            return false;

        double centerDist = Distance(m1.Center, m2.Center);
        double radiusDiff = Math.Abs(m1.Radius - m2.Radius);
        // Centers and radii may differ by the larger of 8 mm or 1% of the smaller radius. Example:
        // radii near 1300 allow 13 mm.
        double maxDivergence = Math.Max(8.0, Math.Min(m1.Radius, m2.Radius) * 0.01);

        if (centerDist > maxDivergence || radiusDiff > maxDivergence)
            return false;

        double totalSweep = m1.SweepAngleRad + m2.SweepAngleRad;
        // A merged sweep within 0.15 rad of a full circle is refused.
        if (Math.Abs(totalSweep) >= 2 * Math.PI - 0.15)
            return false;

        // Averaging absorbs the small divergence allowed above; the merged sagitta comes from the
        // summed sweep on that radius.
        double mergedRadius = (m1.Radius + m2.Radius) * 0.5;
        mergedSagitta = m1.SagittaSign * mergedRadius * (1.0 - Math.Cos(totalSweep * 0.5));
        return true;
    }

    // -------------------------------------------------------------------------
    // Rendering helpers
    // -------------------------------------------------------------------------

    /// <summary>
    /// Samples the arc into a list of world points. <paramref name="normalOffset"/> shifts
    /// all points radially (positive = away from center) for inner/outer offset rendering.
    /// </summary>
    public static List<Point> SampleArcPoints(
        in ArcCircleMetrics arc,
        double normalOffset = 0.0,
        double maxAngleStepDeg = 5.0,
        bool includeStart = true,
        bool includeEnd = true)
    {
        // The step is at least 1° and there are at least 4 segments. Example: a 45.2° sweep at 5°
        // gives ceil(9.05) = 10 segments and 11 points.
        double stepRad = Math.Max(1.0, maxAngleStepDeg) * Math.PI / 180.0;
        int steps = Math.Max(4, (int)Math.Ceiling(Math.Abs(arc.SweepAngleRad) / stepRad));
        var points = new List<Point>(steps + 1);

        // Excluding an end drops only that sample; the spacing stays sweep/steps.
        int from = includeStart ? 0 : 1;
        int to = includeEnd ? steps : steps - 1;
        for (int i = from; i <= to; i++)
        {
            double angle = arc.StartAngleRad + (i / (double)steps) * arc.SweepAngleRad;
            points.Add(arc.GetPointAtAngle(angle, normalOffset));
        }

        return points;
    }

    /// <summary>
    /// Returns a tight AABB around the arc, including the four cardinal extremes
    /// (0, 90, 180, 270 degrees) if they fall within the arc's sweep.
    /// </summary>
    public static Rect GetArcBoundingBox(in ArcCircleMetrics arc, double normalOffset = 0.0)
    {
        var startPt = arc.GetPointAtAngle(arc.StartAngleRad, normalOffset);
        var endPt = arc.GetPointAtAngle(arc.EndAngleRad, normalOffset);

        double minX = Math.Min(startPt.X, endPt.X);
        double maxX = Math.Max(startPt.X, endPt.X);
        double minY = Math.Min(startPt.Y, endPt.Y);
        double maxY = Math.Max(startPt.Y, endPt.Y);

        // Start and End alone miss the bulge. The circle's extreme X and Y lie at 0°, 90°, 180°
        // and 270°, so each of those inside the sweep widens the box.
        double effectiveRadius = arc.GetOffsetRadius(normalOffset);
        ReadOnlySpan<double> cardinalAngles = [0.0, Math.PI * 0.5, Math.PI, Math.PI * 1.5];

        foreach (double angle in cardinalAngles)
        {
            if (!IsAngleOnArc(in arc, angle))
                continue;

            double px = arc.Center.X + effectiveRadius * Math.Cos(angle);
            double py = arc.Center.Y + effectiveRadius * Math.Sin(angle);

            if (px < minX) minX = px;
            if (px > maxX) maxX = px;
            if (py < minY) minY = py;
            if (py > maxY) maxY = py;
        }

        return new Rect(new Point(minX, minY), new Point(maxX, maxY));
    }

    // -------------------------------------------------------------------------
    // Arc-aware dimension intersection helpers
    // -------------------------------------------------------------------------

    /// <summary>
    /// Attempts to find the intersection of a parametric line <paramref name="lineOrigin"/> +
    /// t*(<paramref name="lineDx"/>, <paramref name="lineDy"/>) with a circle of
    /// <paramref name="circleRadius"/> centered at <paramref name="circleCenter"/>.
    /// <para>
    /// Returns the solution that is closest to <paramref name="refNode"/>.
    /// Rejects intersections that are farther than <paramref name="maxDistanceFromNode"/> px from the node,
    /// preventing spurious long extensions when the arc curve is geometrically far from the extension path.
    /// </para>
    /// </summary>
    public static bool TryIntersectLineAndCircle(
        Point lineOrigin, double lineDx, double lineDy,
        Point circleCenter, double circleRadius,
        Point refNode, double maxDistanceFromNode,
        out Point intersection)
    {
        intersection = default;

        double lineLen = Math.Sqrt(lineDx * lineDx + lineDy * lineDy);
        if (lineLen < 1e-6 || circleRadius <= 0) return false;

        // With a unit direction, t is a distance and the quadratic reduces to t² + 2bt + c = 0.
        double udx = lineDx / lineLen, udy = lineDy / lineLen;

        double fx = lineOrigin.X - circleCenter.X;
        double fy = lineOrigin.Y - circleCenter.Y;
        double b = fx * udx + fy * udy;
        double c = fx * fx + fy * fy - circleRadius * circleRadius;
        double discriminant = b * b - c;

        // A slightly negative discriminant counts as a tangent touch and is clamped to 0 below.
        if (discriminant < -0.001) return false; // Line misses circle

        double sqrtD = Math.Sqrt(Math.Max(0, discriminant));
        // t may take either sign, so hits behind lineOrigin are candidates too.
        double tA = -b - sqrtD; // near intersection
        double tB = -b + sqrtD; // far intersection

        Point pA = new(lineOrigin.X + tA * udx, lineOrigin.Y + tA * udy);
        Point pB = new(lineOrigin.X + tB * udx, lineOrigin.Y + tB * udy);

        double dA = Distance(pA, refNode), dB = Distance(pB, refNode);
        Point candidate = dA <= dB ? pA : pB;

        // Reject if the closest candidate is still too far from the open end node.
        // This prevents the "line flies off into the distance" artifact for wide/highly-sagitta arcs.
        if (Math.Min(dA, dB) > maxDistanceFromNode) return false;

        intersection = candidate;
        return true;
    }

    /// <summary>
    /// Finds the intersection point of two circles that is closest to <paramref name="refNode"/>.
    /// Returns false when the circles do not intersect or the point is farther than
    /// <paramref name="maxDistanceFromNode"/> from the node.
    /// </summary>
    public static bool TryIntersectCircles(
        Point center1, double radius1,
        Point center2, double radius2,
        Point refNode, double maxDistanceFromNode,
        out Point intersection)
    {
        intersection = default;

        double dx = center2.X - center1.X, dy = center2.Y - center1.Y;
        double d = Math.Sqrt(dx * dx + dy * dy);
        // Concentric circles, circles too far apart, and one circle inside the other have no
        // intersection. The 0.001 slack admits tangent pairs.
        if (d < 1e-4 || d > radius1 + radius2 + 0.001 || d < Math.Abs(radius1 - radius2) - 0.001)
            return false;

        // Power line from circle 1 along center axis
        double a = (radius1 * radius1 - radius2 * radius2 + d * d) / (2 * d);
        // a is the distance from center1 to the common chord and h is half its length. Example:
        // radii 5 and 5 with centers 6 apart give a = 3, h = 4.
        double h = Math.Sqrt(Math.Max(0, radius1 * radius1 - a * a));

        double ux = dx / d, uy = dy / d;
        double qx = center1.X + a * ux, qy = center1.Y + a * uy;

        Point pA = new(qx - h * uy, qy + h * ux);
        Point pB = new(qx + h * uy, qy - h * ux);

        double dA = Distance(pA, refNode), dB = Distance(pB, refNode);
        Point candidate = dA <= dB ? pA : pB;

        if (Math.Min(dA, dB) > maxDistanceFromNode) return false;

        intersection = candidate;
        return true;
    }

    // -------------------------------------------------------------------------
    // Segment–Arc Intersection
    // -------------------------------------------------------------------------

    /// <summary>
    /// Returns all points where the straight <paramref name="segA"/>–<paramref name="segB"/>
    /// segment physically crosses or touches the arc geometry.
    /// At most two results (one per circle intersection passing the arc sweep filter).
    /// </summary>
    public static List<Point> FindSegmentArcIntersections(
        Point segA, Point segB,
        in ArcCircleMetrics arc)
    {
        var results = new List<Point>(2);

        // Direction of segment
        double dx = segB.X - segA.X, dy = segB.Y - segA.Y;
        double segLen = Math.Sqrt(dx * dx + dy * dy);
        if (segLen < 1e-4) return results;

        double ux = dx / segLen, uy = dy / segLen;

        // Std quadratic: P = A + t·u  where |P − C| = R
        // A − C
        double fx = segA.X - arc.Center.X, fy = segA.Y - arc.Center.Y;
        double b = fx * ux + fy * uy;
        double c = fx * fx + fy * fy - arc.Radius * arc.Radius;
        double disc = b * b - c;
        if (disc < 0) return results;

        double sqrtD = Math.Sqrt(disc);
        // A near-zero discriminant is a tangent and yields a single point.
        double[] tValues = disc < 1e-6
            ? [-b]
            : [-b - sqrtD, -b + sqrtD];

        foreach (double t in tValues)
        {
            // Must be within segment extents (0 ≤ t ≤ segLen) with small tolerance
            if (t < -0.5 || t > segLen + 0.5) continue;

            var pt = new Point(segA.X + t * ux, segA.Y + t * uy);

            // Check arc angular sweep
            double ptAngle = Math.Atan2(pt.Y - arc.Center.Y, pt.X - arc.Center.X);
            if (!IsAngleOnArc(in arc, ptAngle, 0.0001)) continue;

            // Skip endpoint touches (hit begins/ends — don't split)
            if (Distance(pt, arc.Start) <= 0.5 || Distance(pt, arc.End) <= 0.5)
                continue;

            results.Add(pt);
        }

        return results;
    }

    // -------------------------------------------------------------------------
    // Opening validation
    // -------------------------------------------------------------------------

    public static ArcOpeningValidationResult ValidateStraightOpeningOnArc(
        in ArcCircleMetrics arc,
        double wallThicknessMm,
        BlockAlignment alignment,
        int inwardSign,
        OpeningType openingType,
        double openingWidthMm)
    {
        // The opening's straight chord must stay edgeMargin inside the faces while its lowest
        // point keeps minSpaceBelow above the inner search radius. Empty openings need 40 mm
        // below; all other types need 70 mm.
        const double MinSpaceBelowEmptyMm  = 40.0;
        const double MinSpaceBelowGroundMm = 70.0;

        // Thickness is floored at 50 mm.
        double thickness = Math.Max(50.0, wallThicknessMm);
        int sign = inwardSign >= 0 ? 1 : -1;

        // Exterior and Interior shift the band half a thickness to opposite sides, with inwardSign
        // choosing the side. Any other alignment keeps the band centered on the arc.
        double alignOffset = alignment switch
        {
            BlockAlignment.Exterior => sign * (thickness * 0.5),
            BlockAlignment.Interior => -sign * (thickness * 0.5),
            _ => 0
        };
        double alignedOffset = alignOffset;

        double outerRadius = arc.GetOffsetRadius(alignedOffset + thickness * 0.5);
        double innerRadius = arc.GetOffsetRadius(alignedOffset - thickness * 0.5);
        double radiusMin = Math.Min(outerRadius, innerRadius);
        double radiusMax = Math.Max(outerRadius, innerRadius);
        // This is how far the inner face sits inside the drawn radius; it is added to the minimum
        // radius below.
        double belowGroundHeight = arc.Radius - radiusMin;

        double minSpaceBelow = openingType == OpeningType.Empty
            ? MinSpaceBelowEmptyMm
            : MinSpaceBelowGroundMm;

        // Walls under 150 mm keep 10 mm from each face; thicker walls keep 15 mm.
        double edgeMarginMm = thickness < 150.0 ? 10.0 : 15.0;
        double radiusToSearchMin = radiusMin + edgeMarginMm;
        double radiusToSearchMax = radiusMax - edgeMarginMm;
        double availableHeightMm = radiusToSearchMax - radiusToSearchMin;

        string openingLabel = openingType switch
        {
            OpeningType.Window => BaseResources.Arc_oprn_z3zb,
            OpeningType.Door => BaseResources.Arc_oprn_z3za,
            OpeningType.Gate => BaseResources.Arc_oprn_z3zc,
            _ => BaseResources.Arc_oprn_z3zd
        };

        // When the band cannot hold the required space below plus 1 mm, no opening fits and both
        // limits are reported as 0.
        if (availableHeightMm <= minSpaceBelow + 1.0)
        {
            return new ArcOpeningValidationResult(
                false, 0, 0, radiusMin, radiusMax,
                string.Format(BaseResources.Arc_oprn_z3ze, thickness, openingLabel, minSpaceBelow));
        }

        // This is the chord of the outer search circle at distance radiusToSearchMin +
        // minSpaceBelow from the center. Example: search radii 980 and 1270 with 70 below give
        // 2·√(1270² − 1050²) ≈ 1429.
        double calculatedArcLength = 2.0 * Math.Sqrt(Math.Max(0, Math.Pow(radiusToSearchMax, 2.0) - Math.Pow(radiusToSearchMin + minSpaceBelow, 2.0)));
        // 200 mm of arc length is held back in total.
        double arcLengthSpace = Math.Max(0.0, arc.ArcLength - 200.0);
        double maximumArcLength = Math.Floor(Math.Min(calculatedArcLength, arcLengthSpace));

        double maximumChordY = thickness - 2.0 * edgeMarginMm;
        double minimumChordY = (Math.Pow(openingWidthMm, 2.0) / 4.0 + Math.Pow(minSpaceBelow, 2.0) - Math.Pow(maximumChordY, 2.0)) / (2.0 * (maximumChordY - minSpaceBelow));
        // At least 200 mm, plus belowGroundHeight, rounded up.
        double minimumRadiusToEdge = Math.Ceiling(Math.Max(200.0, minimumChordY - edgeMarginMm) + belowGroundHeight);

        // The length check runs first, so an opening longer than the wall reports only that, even
        // if it would also fail the curvature check.
        if (openingWidthMm > arcLengthSpace + 0.5)
        {
            return new ArcOpeningValidationResult(
                false, maximumArcLength, minimumRadiusToEdge, radiusMin, radiusMax,
                string.Format(BaseResources.Arc_oprn_z3zf, openingWidthMm, arc.ArcLength));
        }

        if (openingWidthMm > calculatedArcLength + 0.5)
        {
            return new ArcOpeningValidationResult(
                false, maximumArcLength, minimumRadiusToEdge, radiusMin, radiusMax,
                string.Format(BaseResources.Arc_oprn_z3zg, arc.Radius, thickness,
                    openingLabel, openingWidthMm) +
                BaseResources.Arc_oprn_z3zh +
                string.Format(BaseResources.Arc_oprn_z3zi, maximumArcLength, minimumRadiusToEdge,
                    openingWidthMm, minimumRadiusToEdge));
        }

        return new ArcOpeningValidationResult(true, maximumArcLength, minimumRadiusToEdge, radiusMin, radiusMax, string.Empty);
    }

    // --- Private angle helpers ---

    private static double NormalizeAngle(double angle)
    {
        // C#'s % keeps the dividend's sign, so negative remainders are shifted up into [0, 2π).
        double normalized = angle % (2.0 * Math.PI);
        return normalized < 0 ? normalized + (2.0 * Math.PI) : normalized;
    }

    private static double Distance(Point a, Point b)
    {
        double dx = a.X - b.X, dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
