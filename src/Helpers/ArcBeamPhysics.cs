/*
 * Describes one circular arc as an immutable record of its endpoints, chord, sagitta, center,
 * radius, start and sweep angles and arc length, and derives the rest from center, radius, angles
 * and the sign of Sagitta. A position along the arc, given as a distance or a 0..1 fraction, is
 * clamped and turned into an angle, and that angle yields a point, tangent or normal. A normal
 * offset moves the point onto a concentric arc. A second record carries the result of checking an
 * opening in such an arc.
 */
using System;
using System.Text;
using System.Windows;

namespace DaltaZo.Helpers
{
    /// <summary>
    /// Метрики дуги окружности: центр, радиус, углы, длина дуги и направления.
    /// </summary>
    public readonly record struct ArcCircleMetrics(
        Point Start,
        Point End,
        Point ChordMidpoint,
        Point Apex,
        Point Center,
        double ChordLength,
        double Sagitta,
        double Radius,
        double StartAngleRad,
        double SweepAngleRad,
        double ArcLength,
        double Ux,
        double Uy,
        double Px,
        double Py)
    {
        // Конечный угол дуги.
        public double EndAngleRad => StartAngleRad + SweepAngleRad;

        // Знак стрелы подъема: +1 при Sagitta >= 0, иначе -1.
        public int SagittaSign => Sagitta >= 0.0 ? 1 : -1;

        // Угол развертки положителен.
        public bool IsCounterClockwise => SweepAngleRad > 0.0;

        // Длинная дуга (больше полуокружности).
        public bool IsLargeArc => Math.Abs(SweepAngleRad) > Math.PI;

        // Знаковая площадь сегмента = 0.5·R²·(θ − sin θ).
        public double SignedSegmentAreaMm2 => 0.5 * Radius * Radius * (SweepAngleRad - Math.Sin(SweepAngleRad));

        // Радиус офсетной кривой.
        public double GetOffsetRadius(double normalOffset) => Math.Max(1.0, Radius + (SagittaSign * normalOffset));

        // Длина офсетной кривой.
        public double GetOffsetArcLength(double normalOffset) => GetOffsetRadius(normalOffset) * Math.Abs(SweepAngleRad);

        // Угол по доле 0..1 от L.
        public double GetAngleAtFraction(double fraction) => StartAngleRad + (Math.Clamp(fraction, 0.0, 1.0) * SweepAngleRad);

        // Угол по расстоянию вдоль оси.
        public double GetAngleAtDistance(double distAlongAxis)
        {
            // A near-zero ArcLength would break the division, so such an arc reports its start
            // angle for any distance. Otherwise the distance becomes a clamped fraction: with
            // ArcLength 1000 and sweep π/2, distance 250 gives start + π/8, and distance −50 or
            // 1500 gives the start or end angle.
            return ArcLength <= 1e-6
                ? StartAngleRad
                : StartAngleRad + (Math.Clamp(distAlongAxis / ArcLength, 0.0, 1.0) * SweepAngleRad);
        }

        public Point GetPointAtAngle(double angleRad, double normalOffset = 0.0)
        {
            // The offset radius is Radius + SagittaSign·offset with a floor of 1. For example,
            // Radius 2000, Sagitta < 0 and offset 300 give 1700, while an offset of 3000 yields
            // radius 1 rather than a point on the far side of the center.
            double radius = GetOffsetRadius(normalOffset);
            return new Point(Center.X + (radius * Math.Cos(angleRad)), Center.Y + (radius * Math.Sin(angleRad)));
        }

        /// <summary>
        /// Because the angle is clamped, distances before the start or past the end return the
        /// endpoints of the offset arc instead of extrapolating.
        /// </summary>
        public Point GetPointAtDistance(double distAlongAxis, double normalOffset = 0.0)
            => GetPointAtAngle(GetAngleAtDistance(distAlongAxis), normalOffset);

        public (double X, double Y) GetTangentAtAngle(double angleRad)
        {
            // The unit tangent is the counter-clockwise perpendicular of the radius, (−sin, cos),
            // flipped when Sagitta is negative; at angle 0 with Sagitta ≥ 0 it is (0, 1).
            return (-SagittaSign * Math.Sin(angleRad), SagittaSign * Math.Cos(angleRad));
        }

        public (double X, double Y) GetTangentAtDistance(double distAlongAxis)
            => GetTangentAtAngle(GetAngleAtDistance(distAlongAxis));

        public (double X, double Y) GetRightNormalAtAngle(double angleRad)
        {
            // The normal is the radial unit vector scaled by SagittaSign, so moving the axis point
            // by offset along it lands where GetPointAtAngle puts it for that offset, unless the
            // radius floor of 1 is hit.
            return (SagittaSign * Math.Cos(angleRad), SagittaSign * Math.Sin(angleRad));
        }

        public (double X, double Y) GetRightNormalAtDistance(double distAlongAxis)
            => GetRightNormalAtAngle(GetAngleAtDistance(distAlongAxis));

        public (double X, double Y) GetStartRayDirection() => GetTangentAtAngle(StartAngleRad);

        public (double X, double Y) GetEndRayDirection()
        {
            var end = GetTangentAtAngle(EndAngleRad);
            // The end tangent is negated, so this ray runs opposite to the tangent at the end: a
            // tangent of (0, 1) gives (0, −1).
            return (-end.X, -end.Y);
        }

        public override string ToString()
        {
            // Builds text of the form ArcCircleMetrics { Start = …, …, SignedSegmentAreaMm2 = … };
            // doubles use their default ToString, so the current culture's decimal separator
            // applies.
            var sb = new StringBuilder();
            sb.Append(nameof(ArcCircleMetrics));
            sb.Append(" { ");
            PrintMembers(sb);
            sb.Append(" }");
            return sb.ToString();
        }

        /// <summary>
        /// Вспомогательный метод для вывода всех полей в строковом представлении структуры.
        /// </summary>
        private bool PrintMembers(StringBuilder sb)
        {
            // Writes the positional fields in declaration order, then the derived properties,
            // which are recomputed on each call.
            sb.Append(nameof(Start));
            sb.Append(" = ");
            sb.Append(Start.ToString());
            sb.Append(", ");
            sb.Append(nameof(End));
            sb.Append(" = ");
            sb.Append(End.ToString());
            sb.Append(", ");
            sb.Append(nameof(ChordMidpoint));
            sb.Append(" = ");
            sb.Append(ChordMidpoint.ToString());
            sb.Append(", ");
            sb.Append(nameof(Apex));
            sb.Append(" = ");
            sb.Append(Apex.ToString());
            sb.Append(", ");
            sb.Append(nameof(Center));
            sb.Append(" = ");
            sb.Append(Center.ToString());
            sb.Append(", ");
            sb.Append(nameof(ChordLength));
            sb.Append(" = ");
            sb.Append(ChordLength.ToString());
            sb.Append(", ");
            sb.Append(nameof(Sagitta));
            sb.Append(" = ");
            sb.Append(Sagitta.ToString());
            sb.Append(", ");
            sb.Append(nameof(Radius));
            sb.Append(" = ");
            sb.Append(Radius.ToString());
            sb.Append(", ");
            sb.Append(nameof(StartAngleRad));
            sb.Append(" = ");
            sb.Append(StartAngleRad.ToString());
            sb.Append(", ");
            sb.Append(nameof(SweepAngleRad));
            sb.Append(" = ");
            sb.Append(SweepAngleRad.ToString());
            sb.Append(", ");
            sb.Append(nameof(ArcLength));
            sb.Append(" = ");
            sb.Append(ArcLength.ToString());
            sb.Append(", ");
            sb.Append(nameof(Ux));
            sb.Append(" = ");
            sb.Append(Ux.ToString());
            sb.Append(", ");
            sb.Append(nameof(Uy));
            sb.Append(" = ");
            sb.Append(Uy.ToString());
            sb.Append(", ");
            sb.Append(nameof(Px));
            sb.Append(" = ");
            sb.Append(Px.ToString());
            sb.Append(", ");
            sb.Append(nameof(Py));
            sb.Append(" = ");
            sb.Append(Py.ToString());
            sb.Append(", ");
            sb.Append(nameof(EndAngleRad));
            sb.Append(" = ");
            sb.Append(EndAngleRad.ToString());
            sb.Append(", ");
            sb.Append(nameof(SagittaSign));
            sb.Append(" = ");
            sb.Append(SagittaSign.ToString());
            sb.Append(", ");
            sb.Append(nameof(IsCounterClockwise));
            sb.Append(" = ");
            sb.Append(IsCounterClockwise.ToString());
            sb.Append(", ");
            sb.Append(nameof(IsLargeArc));
            sb.Append(" = ");
            sb.Append(IsLargeArc.ToString());
            sb.Append(", ");
            // The last entry has no trailing separator so that ToString can close the text with "
            // }".
            sb.Append(nameof(SignedSegmentAreaMm2));
            sb.Append(" = ");
            sb.Append(SignedSegmentAreaMm2.ToString());
            return true;
        }
    }

    /// <summary>
    /// Результат проверки возможности сделать проем в дуге.
    /// </summary>
    public readonly record struct ArcOpeningValidationResult(
        bool IsValid,
        double MaxAllowedWidthMm,
        double MinRequiredAxisRadiusMm,
        double ConcaveFaceRadiusMm,
        double ConvexFaceRadiusMm,
        string WarningMessage);
}
