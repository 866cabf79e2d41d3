/*
 * Carries the result of solving an angled joint between two walls as immutable data: the chosen
 * strategy, the angles, the two face intersection points, and optional cuts for the master and
 * slave walls, each with two cut points, millimetre offsets, an angle and a through-wall flag.
 */
using System.Windows;

namespace DaltaZo.Models
{
    public sealed class AngledWallCut
    {
        public Point CutPointA { get; init; }
        public Point CutPointB { get; init; }
        public double TipAxisOffsetMm { get; init; }
        public double RecessedAxisOffsetMm { get; init; }
        public double BevelInsetMm { get; init; }
        public double CutAngleDeg { get; init; }
        public double LateralOffsetMm { get; init; }
        public bool IsThroughWall { get; init; }
    }
    public sealed class AngledCornerSolution
    {
        public AngledJointStrategy Strategy { get; init; }
        public double AngleBetweenWallsDeg { get; init; }
        public double TurnAngleDeg { get; init; }
        public Point LeftFacesIntersection { get; init; }
        public Point RightFacesIntersection { get; init; }
        /// <summary>
        /// Either cut may be null when no cut is set for that wall; init-only setters fix all
        /// values once the object is initialized.
        /// </summary>
        public AngledWallCut? MasterCut { get; init; }
        public AngledWallCut? SlaveCut { get; init; }
        public bool IsFallbackToMiter { get; init; }
        public bool RequiresCornerReinforcement { get; init; }
    }
}
