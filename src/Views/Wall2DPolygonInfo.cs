/*
 * Describes one wall as a band around its axis line, straight or arc-shaped, with a plus face and
 * a minus face at separate normal offsets. Straight walls are handled here with the stored
 * direction (Ux, Uy) and normal (Px, Py). Arc walls hand positions, tangents, normals and radii to
 * the Arc metrics. The four face corners are settable and filled in after construction, so
 * GetCorner, GetFaceSegment and ProjectPointOntoFace need them assigned before use.
 */
using DaltaZo.Helpers;
using DaltaZo.Models;
using System;
using System.Windows;
using System.Windows.Controls;

namespace DaltaZo.Views
{
    public class Wall2DPolygonInfo
    {
        public required LineModel Line { get; init; }
        public Point StartAxis { get; init; }
        public Point EndAxis { get; init; }
        public double Length { get; init; }
        public double ChordLength { get; init; }
        public bool IsArc { get; init; }
        public ArcCircleMetrics Arc { get; init; }
        public int InwardSign { get; init; } = 1; 

        public double Ux { get; init; }
        public double Uy { get; init; }
        public double Px { get; init; }
        public double Py { get; init; }
        public double OffsetPlus { get; init; }
        public double OffsetMinus { get; init; }

        // Computed polygon corners — populated after construction
        public Point StartPlus { get; set; }
        public Point EndPlus { get; set; }
        public Point EndMinus { get; set; }
        public Point StartMinus { get; set; }

        /// <summary>Returns the corner point for the given axis node and side sign.</summary>
        public Point GetCorner(bool isStartNodeSide, int sideSign)
        {
            // Any sideSign that is not negative, including zero, selects the plus corner.
            if (isStartNodeSide) return sideSign < 0 ? StartMinus : StartPlus;
            return sideSign < 0 ? EndMinus : EndPlus;
        }

        /// <summary>Returns the two endpoints of a face (plus or minus side).</summary>
        public (Point A, Point B) GetFaceSegment(int sideSign)
        {
            return sideSign < 0 ? (StartMinus, EndMinus) : (StartPlus, EndPlus);
        }

        /// <summary>
        /// A sideSign of zero gives offset 0, which is the axis itself rather than either face.
        /// </summary>
        public double GetSideOffset(int sideSign) => sideSign > 0 ? OffsetPlus : (sideSign < 0 ? OffsetMinus : 0);

        public double GetFaceRadius(int sideSign)
        {
            double offset = GetSideOffset(sideSign);
            // The face radius comes from the Arc metrics, which apply the side's offset to the
            // arc, so this reads Arc whether or not IsArc is set.
            return Arc!.GetOffsetRadius(offset);
        }

        public Point GetPointAt(double distAlongAxis, double normalOffset)
        {
            // For a straight wall the point is the start of the axis, moved along the direction
            // and then along the normal. For example, with U=(1,0), P=(0,1), dist 5 and offset 2,
            // the result is StartAxis+(5,2).
            if (!IsArc)
                return new Point(StartAxis.X + Ux * distAlongAxis + Px * normalOffset, StartAxis.Y + Uy * distAlongAxis + Py * normalOffset);
            return Arc!.GetPointAtDistance(distAlongAxis, normalOffset);
        }

        public (double tx, double ty) GetTangentAt(double distAlongAxis)
        {
            // For a straight wall the tangent is the same at every distance, so the argument is
            // ignored.
            if (!IsArc) return (Ux, Uy);
            return Arc!.GetTangentAtDistance(distAlongAxis);
        }

        public (double nx, double ny) GetRightNormalAt(double distAlongAxis)
        {
            if (!IsArc) return (Px, Py);
            return Arc!.GetRightNormalAtDistance(distAlongAxis);
        }

        /// <summary>Closest point on a given polygon face — no axis required.</summary>
        public Point ProjectPointOntoFace(Point pt, int sideSign)
        {
            var (pA, pB) = GetFaceSegment(sideSign);

            if (!IsArc)
            {
                double faceDx = pB.X - pA.X;
                double faceDy = pB.Y - pA.Y;
                double mag = System.Math.Sqrt(faceDx * faceDx + faceDy * faceDy);
                // A face shorter than one unit has no usable direction, so its start corner is
                // returned.
                if (mag < 1.0) return pA;
                double fux = faceDx / mag, fuy = faceDy / mag;
                // The dot product gives the distance along the face, held between 0 and the face
                // length so the result stays on the segment. For example, with face (0,0)-(10,0)
                // and pt (12,3), ft is 12, clamped to 10, which gives (10,0).
                double ft = System.Math.Clamp((pt.X - pA.X) * fux + (pt.Y - pA.Y) * fuy, 0, mag);
                return new Point(System.Math.Round(pA.X + fux * ft, 1), System.Math.Round(pA.Y + fuy * ft, 1));
            }
            else
            {
                double faceOffset = GetSideOffset(sideSign);
                // The point is projected onto the axis at offset 0. The distance found there is
                // then reused at the face offset, so the result sits on the face level with the
                // point's axis projection.
                if (ArcGeometryHelper.TryProjectOntoArc(Arc, pt, 0, out double bestT, out _, out _))
                {
                    var pFace = Arc.GetPointAtDistance(bestT, faceOffset);
                    return new Point(System.Math.Round(pFace.X, 1), System.Math.Round(pFace.Y, 1));
                }
                // If the arc projection fails, the nearer face endpoint is returned by squared
                // distance, and a tie goes to A.
                double da = System.Math.Pow(pt.X - pA.X, 2) + System.Math.Pow(pt.Y - pA.Y, 2);
                double db = System.Math.Pow(pt.X - pB.X, 2) + System.Math.Pow(pt.Y - pB.Y, 2);
                return da <= db ? pA : pB;
            }
        }
    }
}
