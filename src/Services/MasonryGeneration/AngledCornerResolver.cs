/*
 * Works out how two walls meet at a shared node when the corner is not a plain right angle. Solve
 * measures the angle between the directions from the node to its two neighbours and returns
 * Standard90 for straight or near-right corners. Otherwise it builds both walls' face lines from
 * their thickness and lateral alignment offset, and intersects them to find the corner points. It
 * then picks a joint strategy from block system, role and turn angle, falls back from overlap to
 * miter when the overlap is too long for the longest available block, and describes the cut on
 * each wall.
 */
using System;
using System.Windows;
using DaltaZo.Models;

namespace DaltaZo.Services.MasonryGeneration
{
    /// <summary>
    /// Геометрическое разрешение непрямых угловых стыков стен: перевязка (Overlap) или запил (Miter).
    /// </summary>
    public static class AngledCornerResolver
    {
        /// <summary>
        /// Tolerance in degrees on either side of 90° within which a corner counts as a right
        /// angle, so 88°–92° qualify.
        /// </summary>
        public const double RightAngleToleranceDeg = 2.0;
        public const double MinOverlapTurnAngleDeg = 30.0;
        public const double MinStraightEdgeAfterBevelMm = 100.0;

        /// <summary>
        /// Both arguments are taken as pointing away from the shared node, as Solve builds them.
        /// </summary>
        public static bool IsRightAngle(Vector dirFromNodeA, Vector dirFromNodeB)
            => Math.Abs(ComputeAngleBetweenDeg(dirFromNodeA, dirFromNodeB) - 90.0) <= RightAngleToleranceDeg;

        public static double ComputeAngleBetweenDeg(Vector a, Vector b)
        {
            // A zero-length direction reports 180°, which Solve reads as a straight run (turn
            // angle 0) and answers with Standard90.
            if (a.LengthSquared < 1e-9 || b.LengthSquared < 1e-9) return 180.0;
            a.Normalize(); b.Normalize();
            // Rounding can push the dot product of two unit vectors slightly past ±1, where Acos
            // would return NaN.
            double cos = Math.Clamp((a.X * b.X) + (a.Y * b.Y), -1.0, 1.0);
            return Math.Acos(cos) * 180.0 / Math.PI;
        }

        public static AngledCornerSolution Solve(
            NodeModel node, NodeModel masterFrom, NodeModel slaveTo,
            LineModel masterLine, LineModel slaveLine,
            double alignOffsetMaster, double alignOffsetSlave,
            WallBlockSystem blockSystem, BlockRole role,
            MegaBlockAngledJointMode megaBlockMode, double maxAvailableBlockLengthMm, bool forceMiter = false)
        {
            Point cornerPos = new(node.X, node.Y);
            // Both vectors point away from the node, so their angle is the inside angle of the
            // corner: 180° for a straight wall, 90° for a square corner.
            Vector visDirA = new(masterFrom.X - node.X, masterFrom.Y - node.Y);
            Vector visDirB = new(slaveTo.X - node.X, slaveTo.Y - node.Y);

            if (visDirA.LengthSquared > 1e-9) visDirA.Normalize();
            if (visDirB.LengthSquared > 1e-9) visDirB.Normalize();

            double cornerAngle = ComputeAngleBetweenDeg(visDirA, visDirB);
            // Turn angle is how far the run bends: a 135° corner gives 45°, a 180° corner gives
            // 0°.
            double turnAngle = Math.Abs(180.0 - cornerAngle);

            // This flag only disables the right-angle shortcut below; the strategy choice itself
            // sees forceMiter alone, and GetCourseStrategy already returns Miter for a belt.
            bool forceMiterCorner = forceMiter || (blockSystem == WallBlockSystem.Ralmebex && role == BlockRole.UShapeBelt);

            if (turnAngle < 1.0 || (!forceMiterCorner && Math.Abs(cornerAngle - 90.0) <= RightAngleToleranceDeg))
            {
                return new AngledCornerSolution
                {
                    Strategy = AngledJointStrategy.Standard90,
                    AngleBetweenWallsDeg = Math.Round(cornerAngle, 2),
                    TurnAngleDeg = Math.Round(turnAngle, 2)
                };
            }

            // The master wall runs from masterFrom into the node, so its direction is reversed;
            // both directions then follow the path masterFrom → node → slaveTo.
            Vector wallDirA = -visDirA;
            Vector wallDirB = visDirB;

            // Left-hand normals, the travel direction rotated 90° counter-clockwise; the left and
            // right faces are offset along them.
            Vector nA = new(-wallDirA.Y, wallDirA.X);
            Vector nB = new(-wallDirB.Y, wallDirB.X);

            Vector axisA = GetLineUnitAxis(masterLine, wallDirA);
            Vector axisB = GetLineUnitAxis(slaveLine, wallDirB);

            // The lateral offset follows each line's own start-to-end perpendicular, not the
            // travel direction, so its sign depends on how the line was drawn.
            Point axisPointA = cornerPos + axisA * alignOffsetMaster;
            Point axisPointB = cornerPos + axisB * alignOffsetSlave;

            double halfT1 = masterLine.Thickness / 2.0;
            double halfT2 = slaveLine.Thickness / 2.0;

            Point leftA_Start = axisPointA + nA * halfT1;
            Point rightA_Start = axisPointA - nA * halfT1;

            Point leftB_Start = axisPointB + nB * halfT2;
            Point rightB_Start = axisPointB - nB * halfT2;

            // Face lines of the same side are intersected; parallel faces fall back to the node
            // position.
            Point interLeft = IntersectRays(leftA_Start, wallDirA, leftB_Start, wallDirB, cornerPos);
            Point interRight = IntersectRays(rightA_Start, wallDirA, rightB_Start, wallDirB, cornerPos);

            // Sign of the 2D cross product of the two travel directions; positive means wall B
            // turns counter-clockwise from wall A.
            bool isLeftTurn = (wallDirA.X * wallDirB.Y - wallDirA.Y * wallDirB.X) > 0;

            AngledJointStrategy resolvedStrategy = forceMiter
                ? AngledJointStrategy.Miter
                : GetCourseStrategy(blockSystem, role, turnAngle, megaBlockMode);
            bool fellBack = false;
            Point inner_outer_I = default;

            if (resolvedStrategy == AngledJointStrategy.Overlap)
            {
                // Pairs one face of A with the opposite face of B, chosen by turn side, to get the
                // point where the crossing face lines meet.
                Point outerHiddenOuter = isLeftTurn ? leftA_Start : rightA_Start;
                Point outerHiddenInner = isLeftTurn ? rightB_Start : leftB_Start;
                inner_outer_I = IntersectRays(outerHiddenOuter, wallDirA, outerHiddenInner, wallDirB, cornerPos);

                Point outerProjA = isLeftTurn ? interRight : interLeft;
                Point outerProjB = isLeftTurn ? interLeft : interRight;

                // Distance along each wall, measured from the node, between the same-side face
                // intersection and the crossed-face point; this is the length the overlap occupies
                // on that wall.
                double drillArcLenA = Math.Abs(PointProjectAlongAxis(outerProjA, cornerPos, visDirA) -
                                               PointProjectAlongAxis(inner_outer_I, cornerPos, visDirA));
                double drillArcLenB = Math.Abs(PointProjectAlongAxis(outerProjB, cornerPos, visDirB) -
                                               PointProjectAlongAxis(inner_outer_I, cornerPos, visDirB));

                // Если перевязка не помещается в самый длинный доступный блок — переключаемся в Miter.
                double offsetA = Math.Abs(PointProjectAlongAxis(interLeft, cornerPos, visDirA) -
                                          PointProjectAlongAxis(interRight, cornerPos, visDirA));
                double offsetB = Math.Abs(PointProjectAlongAxis(interLeft, cornerPos, visDirB) -
                                          PointProjectAlongAxis(interRight, cornerPos, visDirB));

                // The overlapping body must leave at least 100 mm of straight edge: with a 600 mm
                // block the overlap may be at most 500 mm.
                double maxOverlapBodyLength = Math.Max(0, maxAvailableBlockLengthMm - MinStraightEdgeAfterBevelMm);
                double maxInset = Math.Max(drillArcLenA, drillArcLenB);
                double maxHalfOffset = Math.Max(offsetA, offsetB);

                // The miter fallback needs both an overlap longer than the block allows and face
                // intersections spread less far apart than that overlap.
                if (maxInset > maxOverlapBodyLength && maxHalfOffset < maxInset)
                {
                    resolvedStrategy = AngledJointStrategy.Miter;
                    fellBack = true;
                }
            }

            AngledWallCut cutA, cutB;
            if (resolvedStrategy == AngledJointStrategy.Overlap)
            {
                Point outerConcaveFace = isLeftTurn ? interRight : interLeft;
                Point innerConvexFace = isLeftTurn ? interLeft : interRight;

                // Under overlap only the master wall's cut is flagged as through-wall; both cuts
                // end at the crossed-face point.
                cutA = BuildCutDescriptor(cornerPos, visDirA, masterLine.Thickness, alignOffsetMaster, outerConcaveFace, inner_outer_I, true);
                cutB = BuildCutDescriptor(cornerPos, visDirB, slaveLine.Thickness, alignOffsetSlave, innerConvexFace, inner_outer_I, false);
            }
            else
            {
                // A miter cuts both walls along the same line, from the left-face to the
                // right-face intersection.
                cutA = BuildCutDescriptor(cornerPos, visDirA, masterLine.Thickness, alignOffsetMaster, interLeft, interRight, false);
                cutB = BuildCutDescriptor(cornerPos, visDirB, slaveLine.Thickness, alignOffsetSlave, interLeft, interRight, false);
            }

            // Mitred corners ask for reinforcement except on belt courses.
            bool needsCornerReinforcement = resolvedStrategy == AngledJointStrategy.Miter &&
                                            role != BlockRole.UShapeBelt;

            return new AngledCornerSolution
            {
                Strategy = resolvedStrategy,
                AngleBetweenWallsDeg = Math.Round(cornerAngle, 2),
                TurnAngleDeg = Math.Round(turnAngle, 2),
                LeftFacesIntersection = interLeft,
                RightFacesIntersection = interRight,
                MasterCut = cutA,
                SlaveCut = cutB,
                IsFallbackToMiter = fellBack,
                RequiresCornerReinforcement = needsCornerReinforcement
            };
        }

        private static AngledJointStrategy GetCourseStrategy(WallBlockSystem system, BlockRole role, double turnAngleDeg, MegaBlockAngledJointMode megaBlockMode)
        {
            // Checks run in order: belt, then shallow turn, then block system. RALMEBEX overlaps
            // whatever the mega-block mode.
            if (role == BlockRole.UShapeBelt) return AngledJointStrategy.Miter;
            if (turnAngleDeg < MinOverlapTurnAngleDeg) return AngledJointStrategy.Miter;

            if (system == WallBlockSystem.Ralmebex)
                return AngledJointStrategy.Overlap;

            if (megaBlockMode != MegaBlockAngledJointMode.Overlap)
            {
                return AngledJointStrategy.Miter;
            }
            return AngledJointStrategy.Overlap;
        }

        private static Vector GetLineUnitAxis(LineModel line, Vector fallbackWallDir)
        {
            // A line missing either node, or one shorter than 1e-6, uses the fallback instead.
            if (line.StartNode != null && line.EndNode != null)
            {
                double dx = line.EndNode.X - line.StartNode.X;
                double dy = line.EndNode.Y - line.StartNode.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                // Rotates the line's direction 90° clockwise, (dx, dy) → (dy, −dx), the same
                // rotation applied to the fallback.
                if (len > 1e-6) return new Vector(dy / len, -dx / len);
            }
            return new Vector(fallbackWallDir.Y, -fallbackWallDir.X);
        }

        private static AngledWallCut BuildCutDescriptor(
            Point center, Vector wallDir, double wallLengthMm, double lateralOffsetMm,
            Point cutPtA, Point cutPtB, bool isThroughWall)
        {
            // Signed distances of both cut points along the wall direction from the node; the
            // smaller is the tip, the larger the recessed end.
            double projA = PointProjectAlongAxis(cutPtA, center, wallDir);
            double projB = PointProjectAlongAxis(cutPtB, center, wallDir);

            double tipOff = Math.Min(projA, projB);
            double recOff = Math.Max(projA, projB);
            double insetMm = Math.Max(0, recOff - tipOff);

            // Solve passes the line thickness as wallLengthMm, so an inset of 200 across a 200 mm
            // wall gives a 45° cut; a thickness of 0.001 or less gives 0°.
            double cutAngleDeg = wallLengthMm > 0.001 ? Math.Atan2(insetMm, wallLengthMm) * 180.0 / Math.PI : 0.0;

            return new AngledWallCut
            {
                CutPointA = cutPtA,
                CutPointB = cutPtB,
                TipAxisOffsetMm = Math.Round(tipOff, 2),
                RecessedAxisOffsetMm = Math.Round(recOff, 2),
                BevelInsetMm = Math.Round(insetMm, 2),
                CutAngleDeg = Math.Round(cutAngleDeg, 2),
                LateralOffsetMm = lateralOffsetMm,
                IsThroughWall = isThroughWall
            };
        }

        /// <summary>
        /// Dot product with a unit axis: signed distance of the point from center along that axis.
        /// </summary>
        private static double PointProjectAlongAxis(Point pt, Point center, Vector axisUnit)
            => (pt.X - center.X) * axisUnit.X + (pt.Y - center.Y) * axisUnit.Y;

        /// <summary>
        /// Solves o1 + t·d1 = o2 + s·d2 with 2D cross products; t may be negative, so these act as
        /// full lines rather than rays. Example: o1=(0,0), d1=(1,0), o2=(5,−3), d2=(0,1) gives
        /// det=1, t=5 and the point (5,0).
        /// </summary>
        private static Point IntersectRays(Point o1, Vector d1, Point o2, Vector d2, Point fb)
        {
            double det = d1.X * d2.Y - d1.Y * d2.X;
            // Parallel or degenerate directions return the given fallback point.
            if (Math.Abs(det) < 1e-9) return fb;
            double dx = o2.X - o1.X, dy = o2.Y - o1.Y;
            double t = (dx * d2.Y - dy * d2.X) / det;
            return new Point(o1.X + t * d1.X, o1.Y + t * d1.Y);
        }
    }
}
