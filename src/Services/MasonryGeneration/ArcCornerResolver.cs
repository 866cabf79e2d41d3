/*
 * Computes the trim geometry where walls meet at a node, either as a two-wall miter corner or as a
 * stem butting into a through wall, for walls that may be straight or circular arcs. Each wall's
 * two shoulder faces are modelled as lines or circles built from the ray leaving the node, the
 * wall thickness and the alignment offset. Matching faces are intersected near the node, and a hit
 * is accepted only within a distance limit. An arc face is replaced by its straight tangent line
 * when the hit lies behind the node or when no hit is found. The two resulting points are
 * projected along each wall to give axial offsets and a bevel angle in an AngledWallCut; the class
 * keeps no state beyond one constant.
 */
using System;
using System.Windows;
using DaltaZo.Helpers;
using DaltaZo.Models;

namespace DaltaZo.Services.MasonryGeneration;

public static class ArcCornerResolver
{
    private const double TwoPi = 2.0 * Math.PI;

    /// <summary>
    /// Returns a direction pointing from the node into the wall, normalized unless its squared
    /// length is 1e-9 or less. When either node reference is missing, it returns the unit X axis
    /// instead. A node whose id does not match StartNodeId is treated as the end node.
    /// </summary>
    public static Vector GetRayFromNodeIntoWall(LineModel line, NodeModel node)
    {
        if (line.StartNode == null || line.EndNode == null)
            return new Vector(1, 0);

        // For arcs the direction is the arc's own start or end ray from the metrics, not the chord
        // toward the far node.
        if (line.TryGetArcMetrics(out var metrics))
        {
            double rayX, rayY;
            if (line.StartNodeId == node.Id)
                (rayX, rayY) = metrics.GetStartRayDirection();
            else
                (rayX, rayY) = metrics.GetEndRayDirection();

            var vector = new Vector(rayX, rayY);
            if (vector.LengthSquared > 1e-9) vector.Normalize();
            return vector;
        }

        // For straight walls the ray is the unit vector toward the opposite node; for example, a
        // node at (0,0) with the other node at (3,4) gives (0.6,0.8).
        var other = line.StartNodeId == node.Id ? line.EndNode : line.StartNode;
        var rayInto = new Vector(other.X - node.X, other.Y - node.Y);
        if (rayInto.LengthSquared > 1e-9) rayInto.Normalize();
        return rayInto;
    }

    public static AngledCornerSolution SolveArcCorner(
        NodeModel node,
        LineModel masterLine,
        LineModel slaveLine,
        double alignOffsetMaster,
        double alignOffsetSlave,
        WallBlockSystem blockSystem,
        BlockRole role,
        MegaBlockAngledJointMode megaBlockMode,
        double maxMasterBlockLengthMm,
        double maxSlaveBlockLengthMm,
        bool forceMiter = false)
    {
        var nodePt = new Point(node.X, node.Y);
        // Both rays point away from the node, so two collinear walls give angleBetween near 180
        // and turnAbs near 0.
        var rayMaster = GetRayFromNodeIntoWall(masterLine, node);
        var raySlave = GetRayFromNodeIntoWall(slaveLine, node);
        double angleBetween = AngledCornerResolver.ComputeAngleBetweenDeg(rayMaster, raySlave);
        double turnAbs = Math.Abs(180.0 - angleBetween);

        // The master direction is reversed so it runs along the master wall toward the node, while
        // the slave direction keeps running away from it.
        var dirMaster = -rayMaster;
        var dirSlave = raySlave;

        bool isEndAtNode = masterLine.EndNodeId == node.Id;
        bool isStartAtNode = slaveLine.StartNodeId == node.Id;

        // The first face returned for each wall is the +perp (or outer-radius) side and the second
        // is the -perp (or inner-radius) side; the left and right intersections below pair them in
        // that order.
        var (masterFaceTip, masterFaceRecessed, midFacePoint) =
            BuildOutwardShoulderFace(masterLine, node, dirMaster, isEndAtNode, alignOffsetMaster);

        var (slaveFaceStart, slaveFaceEnd, _) =
            BuildOutwardShoulderFace(slaveLine, node, dirSlave, isStartAtNode, alignOffsetSlave);

        // The left-hand normal of the master direction at the master's aligned axis point gives
        // fallback corners half a master thickness to each side, used when no face intersection is
        // found.
        var averageDir = new Vector(-dirMaster.Y, dirMaster.X);
        var leftFallback = midFacePoint + averageDir * (masterLine.Thickness * 0.5);
        var rightFallback = midFacePoint - averageDir * (masterLine.Thickness * 0.5);
        // Face hits farther than this from the node are rejected; for thicknesses 200 and 300 the
        // limit is 300*4.5 = 1350.
        var maxGap = Math.Max(masterLine.Thickness, slaveLine.Thickness) * 4.5;

        // Below a 2 degree turn the faces are nearly parallel and their intersection would be
        // unstable or far away, so both walls are cut square at the fallback points instead.
        if (turnAbs < 2.0)
        {
            var straightMasterCut = BuildWallCutFromFaceIntersection(masterLine, node, rayMaster, alignOffsetMaster, leftFallback, rightFallback, false);
            var straightSlaveCut = BuildWallCutFromFaceIntersection(slaveLine, node, raySlave, alignOffsetSlave, leftFallback, rightFallback, false);

            return new AngledCornerSolution
            {
                Strategy = AngledJointStrategy.Miter,
                AngleBetweenWallsDeg = Math.Round(angleBetween, 2),
                TurnAngleDeg = Math.Round(turnAbs, 2),
                LeftFacesIntersection = leftFallback,
                RightFacesIntersection = rightFallback,
                MasterCut = straightMasterCut,
                SlaveCut = straightSlaveCut,
                IsFallbackToMiter = false,
                RequiresCornerReinforcement = role != BlockRole.UShapeBelt
            };
        }

        // Each side pairs the matching faces of the two walls; a failed intersection on one side
        // falls back independently of the other side.
        var leftFacesIntersection = TryResolveExtrudedShouldersTrimFence(
                masterFaceTip,
                slaveFaceStart,
                nodePt,
                maxGap,
                out var leftFacesIntersectionRaw)
            ? leftFacesIntersectionRaw
            : leftFallback;

        var rightFacesIntersection = TryResolveExtrudedShouldersTrimFence(
                masterFaceRecessed,
                slaveFaceEnd,
                nodePt,
                maxGap,
                out var rightFacesIntersectionRaw)
            ? rightFacesIntersectionRaw
            : rightFallback;

        var masterCut = BuildWallCutFromFaceIntersection(masterLine, node, rayMaster, alignOffsetMaster, leftFacesIntersection, rightFacesIntersection, false);
        var slaveCut = BuildWallCutFromFaceIntersection(slaveLine, node, raySlave, alignOffsetSlave, leftFacesIntersection, rightFacesIntersection, false);

        return new AngledCornerSolution
        {
            Strategy = AngledJointStrategy.Miter,
            AngleBetweenWallsDeg = Math.Round(angleBetween, 2),
            TurnAngleDeg = Math.Round(turnAbs, 2),
            LeftFacesIntersection = leftFacesIntersection,
            RightFacesIntersection = rightFacesIntersection,
            MasterCut = masterCut,
            SlaveCut = slaveCut,
            IsFallbackToMiter = false,
            RequiresCornerReinforcement = role != BlockRole.UShapeBelt
        };
    }

    /// <summary>
    /// Stem attaches into a <b>through</b> wall passage (butt joint): both shoulder faces of the stem
    /// are trimmed against the facing side of the through wall.
    /// </summary>
    public static bool TrySolveButtAgainstTransitWall(
        NodeModel node,
        LineModel stemLine,
        LineModel transitLine,
        double alignOffsetStem,
        double alignOffsetTransit,
        out AngledWallCut? stemCut)
    {
        // stemCut stays null on every false return.
        stemCut = null;
        var nodePt = new Point(node.X, node.Y);
        var stemRay = GetRayFromNodeIntoWall(stemLine, node);
        bool isStemStart = stemLine.StartNodeId == node.Id;

        // Unlike the corner case, the stem's own ray is used as the face direction, since only the
        // stem is trimmed here.
        var (stemInner, stemOuter, _) =
            BuildOutwardShoulderFace(stemLine, node, stemRay, isStemStart, alignOffsetStem);

        // Builds the through wall's face on the side the stem comes from; it fails for a stem
        // running nearly along the through wall.
        if (!TryBuildBeamFaceOutsideGeometry(transitLine, nodePt, stemRay,
                alignOffsetTransit, out var transitBeam))
            return false;

        // The gap limit is looser than in the corner case; for thicknesses 200 and 300 it is
        // 500*3.5 = 1750.
        double maxGap = (stemLine.Thickness + transitLine.Thickness) * 3.5;
        // Both stem shoulders must land on the through wall's face; if either fails, no cut is
        // produced.
        if (!TryResolveStemAgainstTransitFace(stemInner, transitBeam, nodePt, maxGap, out var pInner)
            || !TryResolveStemAgainstTransitFace(stemOuter, transitBeam, nodePt, maxGap, out var pOuter))
            return false;

        stemCut = BuildWallCutFromFaceIntersection(stemLine, node, stemRay, alignOffsetStem, pInner, pOuter, false);
        return true;
    }

    /// <summary>
    /// Builds the two side faces of a wall at the node plus the aligned axis point between them.
    /// For arcs the faces are concentric circles; for straight walls they are lines parallel to
    /// rayInto.
    /// </summary>
    private static (PolyTrimQuery arcFaceTip, PolyTrimQuery arcFaceRecessed, Point midPoint) BuildOutwardShoulderFace(
        LineModel line, NodeModel node, Vector rayInto, bool isStartAtNode, double alignOffset)
    {
        double halfThickness = line.Thickness * 0.5;
        var nodePt = new Point(node.X, node.Y);

        if (line.TryGetArcMetrics(out var metrics))
        {
            double offsetRadius = metrics.GetOffsetRadius(alignOffset);
            // The flag passed in only chooses which radius gets +halfThickness; for example,
            // offsetRadius 1000, halfThickness 150 and outwardSign 1 give radiusOuter 850 and
            // radiusInner 1150.
            int outwardSign = isStartAtNode ? metrics.SagittaSign : -metrics.SagittaSign;
            // Radii are clamped to at least 10 so a thick wall on a tight arc never yields a zero
            // or negative circle.
            double radiusOuter = Math.Max(10.0, offsetRadius - outwardSign * halfThickness);
            double radiusInner = Math.Max(10.0, offsetRadius + outwardSign * halfThickness);

            // The node angle and into-wall sign come from the line's real endpoint ids,
            // independent of the isStartAtNode argument.
            bool isStart = line.StartNodeId == node.Id;
            double nodeAngle = isStart ? metrics.StartAngleRad : metrics.EndAngleRad;
            int intoWallSign = isStart ? metrics.SagittaSign : -metrics.SagittaSign;

            var midPoint = metrics.GetPointAtAngle(nodeAngle, alignOffset);
            // Both shoulder points lie on the radial line through the node angle, one on each face
            // circle.
            var shoulderStart = new Point(
                metrics.Center.X + radiusOuter * Math.Cos(nodeAngle),
                metrics.Center.Y + radiusOuter * Math.Sin(nodeAngle));
            var shoulderEnd = new Point(
                metrics.Center.X + radiusInner * Math.Cos(nodeAngle),
                metrics.Center.Y + radiusInner * Math.Sin(nodeAngle));

            // Each arc query also stores the shoulder point and rayInto as a line, so
            // NormalizePolyArc0 can later flatten it to a tangent line at the shoulder.
            return (
                new PolyTrimQuery(true, shoulderStart, rayInto, metrics.Center, radiusOuter, nodeAngle, intoWallSign),
                new PolyTrimQuery(true, shoulderEnd, rayInto, metrics.Center, radiusInner, nodeAngle, intoWallSign),
                midPoint
            );
        }

        // Straight wall: faces run parallel to the ray, offset to both sides of the aligned axis
        var normalRight = ResolveRightNormal(line, rayInto);
        // The lateral offset follows the line's start-to-end right normal, so the same alignOffset
        // shifts to the same physical side whichever end the node is.
        var midPointStraight = nodePt + normalRight * alignOffset;
        var perp = new Vector(-rayInto.Y, rayInto.X);

        return (
            new PolyTrimQuery(false, midPointStraight + perp * halfThickness, rayInto, default, 0, 0, 1),
            new PolyTrimQuery(false, midPointStraight - perp * halfThickness, rayInto, default, 0, 0, 1),
            midPointStraight
        );
    }

    /// <summary>
    /// Describes the through wall's face that faces the stem, as a circle for arcs or an infinite
    /// line for straight walls. It fails when the node cannot be projected onto the arc or the stem
    /// is too close to parallel with the wall.
    /// </summary>
    private static bool TryBuildBeamFaceOutsideGeometry(
        LineModel line, Point nodePt, Vector stemRay, double alignOffset, out PolyTrimQuery beamFace)
    {
        beamFace = default;
        double halfThickness = line.Thickness * 0.5;

        if (line.TryGetArcMetrics(out var metrics))
        {
            // The node is projected onto the arc with a tolerance of the wall thickness plus 50.
            if (!ArcGeometryHelper.TryProjectOntoArc(in metrics, nodePt, line.Thickness + 50.0, out var distance, out _, out _))
                return false;

            var (normalX, normalY) = metrics.GetRightNormalAtDistance(distance);
            // side is the cosine between the stem ray and the wall's right normal; below 0.12 the
            // stem runs within about 7 degrees of the wall direction, and the face hit would be
            // ill-defined.
            double side = stemRay.X * normalX + stemRay.Y * normalY;
            if (Math.Abs(side) < 0.12)
                return false;

            // The face taken is the one on the side the stem ray points to; for example,
            // alignOffset 0, thickness 200 and a positive side give a face offset of +100.
            double faceOffset = alignOffset + (side >= 0 ? halfThickness : -halfThickness);
            double faceRadius = metrics.GetOffsetRadius(faceOffset);
            var (tangentX, tangentY) = metrics.GetTangentAtDistance(distance);
            var facePoint = metrics.GetPointAtDistance(distance, faceOffset);

            // NodeAngleRad and IntoWallSign are zero, so IsPolyArcCapNearFaceRoot never treats the
            // through wall's face as behind its root.
            beamFace = new PolyTrimQuery(true, facePoint, new Vector(tangentX, tangentY), metrics.Center, faceRadius, 0, 0);
            return true;
        }

        if (line.StartNode == null || line.EndNode == null)
            return false;

        double dx = line.EndNode.X - line.StartNode.X;
        double dy = line.EndNode.Y - line.StartNode.Y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // A straight wall shorter than 1 has no usable direction.
        if (len < 1.0)
            return false;

        var tangent = new Vector(dx / len, dy / len);
        // The right normal is the tangent rotated clockwise, which is the same convention as
        // ResolveRightNormal.
        var rightNormal = new Vector(tangent.Y, -tangent.X);
        double sideStraight = stemRay.X * rightNormal.X + stemRay.Y * rightNormal.Y;
        if (Math.Abs(sideStraight) < 0.12)
            return false;

        double faceOffsetStraight = alignOffset + (sideStraight >= 0 ? halfThickness : -halfThickness);
        var origin = new Point(line.StartNode.X, line.StartNode.Y) + rightNormal * faceOffsetStraight;

        beamFace = new PolyTrimQuery(false, origin, tangent, default, 0, 0, 1);
        return true;
    }

    /// <summary>
    /// Intersects two shoulder faces; when the hit lies behind an arc face's node angle, that face is
    /// retried as its straight tangent line.
    /// </summary>
    private static bool TryResolveExtrudedShouldersTrimFence(
        in PolyTrimQuery a,
        in PolyTrimQuery b,
        Point nodePos,
        double maxAcceptableGap,
        out Point trimmed)
    {
        // The first attempt uses the faces as they are; a hit is kept as it stands only when it
        // lies on the into-wall side of every arc face.
        if (TryIntersectFacesAtAnchor(in a, in b, nodePos, maxAcceptableGap, out trimmed))
        {
            bool aBeyondCap = IsPolyArcCapNearFaceRoot(in a, trimmed);
            bool bBeyondCap = IsPolyArcCapNearFaceRoot(in b, trimmed);
            if (!aBeyondCap && !bBeyondCap)
                return true;

            // Only the arc faces whose hit fell behind the node are flattened; if the retry fails,
            // the first hit is still returned and the method reports success.
            var flatA = aBeyondCap ? NormalizePolyArc0(in a) : a;
            var flatB = bBeyondCap ? NormalizePolyArc0(in b) : b;
            if (TryIntersectFacesAtAnchor(in flatA, in flatB, nodePos, maxAcceptableGap, out var retried))
                trimmed = retried;

            return true;
        }

        // When no hit is found and at least one face is an arc, all arc faces are flattened and
        // one more attempt decides the result; two straight faces have no further fallback.
        if (a.IsArc || b.IsArc)
        {
            var commonA = a.IsArc ? NormalizePolyArc0(in a) : a;
            var commonB = b.IsArc ? NormalizePolyArc0(in b) : b;
            return TryIntersectFacesAtAnchor(in commonA, in commonB, nodePos, maxAcceptableGap, out trimmed);
        }

        return false;
    }

    /// <summary>
    /// Same strategy as the corner resolver, but only the stem face is ever flattened, because the
    /// through wall's face continues past the node.
    /// </summary>
    private static bool TryResolveStemAgainstTransitFace(
        in PolyTrimQuery stemFace,
        in PolyTrimQuery transitFace,
        Point nodePos,
        double maxAcceptableGap,
        out Point trimmed)
    {
        if (TryIntersectFacesAtAnchor(in stemFace, in transitFace, nodePos, maxAcceptableGap, out trimmed))
        {
            if (!IsPolyArcCapNearFaceRoot(in stemFace, trimmed))
                return true;

            var flatStem = NormalizePolyArc0(in stemFace);
            if (TryIntersectFacesAtAnchor(in flatStem, in transitFace, nodePos, maxAcceptableGap, out var retried))
                trimmed = retried;

            return true;
        }

        if (stemFace.IsArc)
        {
            var flatStem = NormalizePolyArc0(in stemFace);
            return TryIntersectFacesAtAnchor(in flatStem, in transitFace, nodePos, maxAcceptableGap, out trimmed);
        }

        return false;
    }

    /// <summary>
    /// Tells whether a point on an arc face sits behind the node, on the side away from the wall.
    /// The point's polar angle minus the node angle is wrapped and signed by IntoWallSign; a result
    /// below -0.015 rad counts as behind. For example, node angle 0, sign +1 and a point at angle
    /// -0.1 give -0.1, so the result is true.
    /// </summary>
    private static bool IsPolyArcCapNearFaceRoot(in PolyTrimQuery arc, Point point)
    {
        if (!arc.IsArc || arc.IntoWallSign == 0)
            return false;

        double pointAngle = Math.Atan2(point.Y - arc.CircleCenter.Y, point.X - arc.CircleCenter.X);
        return NormalizeRad(pointAngle - arc.NodeAngleRad) * arc.IntoWallSign < -0.015;
    }

    /// <summary>
    /// Turns a query into the straight line stored in it, through the shoulder point along the wall
    /// ray.
    /// </summary>
    private static PolyTrimQuery NormalizePolyArc0(in PolyTrimQuery q)
    {
        return new PolyTrimQuery(false, q.LineOrigin, q.LineDir, default, 0, 0, 1);
    }

    private static bool TryIntersectFacesAtAnchor(
        in PolyTrimQuery a,
        in PolyTrimQuery b,
        Point anchorNearMidpoint,
        double maxAcceptableGap,
        out Point cut)
    {
        cut = default;

        if (!a.IsArc && !b.IsArc)
        {
            // The 2D cross product of the directions is zero for parallel lines, which have no
            // single crossing.
            double cross = a.LineDir.X * b.LineDir.Y - a.LineDir.Y * b.LineDir.X;
            if (Math.Abs(cross) < 1e-5)
                return false;

            double dx = b.LineOrigin.X - a.LineOrigin.X;
            double dy = b.LineOrigin.Y - a.LineOrigin.Y;
            // This solves origin A + t*dirA = origin B + s*dirB for t. For example, A at (0,0)
            // along (1,0) and B at (5,-3) along (0,1) give cross 1 and t = 5, so the cut is (5,0).
            double t = (dx * b.LineDir.Y - dy * b.LineDir.X) / cross;
            var rawCut = new Point(
                a.LineOrigin.X + t * a.LineDir.X,
                a.LineOrigin.Y + t * a.LineDir.Y);

            if ((rawCut - anchorNearMidpoint).Length > maxAcceptableGap)
                return false;

            cut = rawCut;
            return true;
        }

        // Any case with an arc face is passed to the helper together with the anchor and gap
        // limit, which it uses to accept or reject a crossing.
        if (!a.IsArc && b.IsArc)
            return ArcGeometryHelper.TryIntersectLineAndCircle(
                a.LineOrigin, a.LineDir.X, a.LineDir.Y,
                b.CircleCenter, b.CircleRadius,
                anchorNearMidpoint, maxAcceptableGap, out cut);

        if (a.IsArc && !b.IsArc)
            return ArcGeometryHelper.TryIntersectLineAndCircle(
                b.LineOrigin, b.LineDir.X, b.LineDir.Y,
                a.CircleCenter, a.CircleRadius,
                anchorNearMidpoint, maxAcceptableGap, out cut);

        return ArcGeometryHelper.TryIntersectCircles(
            a.CircleCenter, a.CircleRadius,
            b.CircleCenter, b.CircleRadius,
            anchorNearMidpoint, maxAcceptableGap, out cut);
    }

    /// <summary>
    /// Converts two face hit points into an axial cut description along one wall. The nearer
    /// projection becomes the tip and the farther one the recessed edge. Every call here passes
    /// isThrough as false.
    /// </summary>
    private static AngledWallCut BuildWallCutFromFaceIntersection(
        LineModel line, NodeModel node, Vector rayInto,
        double alignOffset, Point cutPointA, Point cutPointB, bool isThrough)
    {
        double projA = ProjectPointAlongWallFromNode(line, node, rayInto, cutPointA);
        double projB = ProjectPointAlongWallFromNode(line, node, rayInto, cutPointB);

        double tipAxial = Math.Min(projA, projB);
        double recessedAxial = Math.Max(projA, projB);

        // The bevel angle is measured across the wall thickness; for example, projections 0 and
        // 200 on a wall 200 thick give an inset of 200 and a 45 degree cut.
        double bevelInset = Math.Max(0.0, recessedAxial - tipAxial);
        double cutAngleDeg = line.Thickness > 1e-3
            ? Math.Atan2(bevelInset, line.Thickness) * 180.0 / Math.PI
            : 0.0;

        return new AngledWallCut
        {
            CutPointA = cutPointA,
            CutPointB = cutPointB,
            TipAxisOffsetMm = Math.Round(tipAxial, 2),
            RecessedAxisOffsetMm = Math.Round(recessedAxial, 2),
            BevelInsetMm = Math.Round(bevelInset, 2),
            CutAngleDeg = Math.Round(cutAngleDeg, 2),
            LateralOffsetMm = alignOffset,
            IsThroughWall = isThrough
        };
    }

    /// <summary>
    /// Returns a signed distance from the node into the wall for pt. On arcs this is the arc length
    /// along the stored radius; for example, radius 5000 and an angle 0.02 rad into the wall give
    /// 100.
    /// </summary>
    public static double ProjectPointAlongWallFromNode(LineModel line, NodeModel node, Vector fallbackStraightRay, Point pt)
    {
        if (line.TryGetArcMetrics(out var metrics))
        {
            bool isStart = line.StartNodeId == node.Id;
            double nodeAngle = isStart ? metrics.StartAngleRad : metrics.EndAngleRad;
            int intoWallSign = isStart ? metrics.SagittaSign : -metrics.SagittaSign;

            var angPt = Math.Atan2(pt.Y - metrics.Center.Y, pt.X - metrics.Center.X);
            var deltaAng = NormalizeRad(angPt - nodeAngle) * intoWallSign;

            // A tiny negative tolerance keeps points exactly at the node on the arc branch despite
            // rounding.
            if (deltaAng >= -0.0001)
                return metrics.Radius * deltaAng;

            // Fallback onto raw node ray
            var rayStraight = GetRayFromNodeIntoWall(line, node);
            return (pt.X - node.X) * rayStraight.X + (pt.Y - node.Y) * rayStraight.Y;
        }

        // For straight walls the result is the dot product with the given ray, which equals
        // distance only when that ray is a unit vector, as it is for every caller here.
        return (pt.X - node.X) * fallbackStraightRay.X + (pt.Y - node.Y) * fallbackStraightRay.Y;
    }

    /// <summary>
    /// Returns the unit right normal, i.e. the start-to-end direction rotated clockwise. If the
    /// nodes are missing or coincide, it rotates the supplied direction clockwise instead.
    /// </summary>
    private static Vector ResolveRightNormal(LineModel line, Vector fallbackAverageDir)
    {
        if (line.StartNode != null && line.EndNode != null)
        {
            double dx = line.EndNode.X - line.StartNode.X;
            double dy = line.EndNode.Y - line.StartNode.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len > 1e-6)
                return new Vector(dy / len, -dx / len);
        }
        return new Vector(fallbackAverageDir.Y, -fallbackAverageDir.X);
    }

    /// <summary>
    /// Wraps an angle into [-π, π); for example, 3π/2 maps to -π/2 and -3π/2 maps to π/2.
    /// </summary>
    private static double NormalizeRad(double angle)
    {
        double a = (angle + Math.PI) % TwoPi;
        if (a < 0) a += TwoPi;
        return a - Math.PI;
    }

    /// <summary>
    /// Describes one face as either a line (origin and direction) or a circle (center and radius)
    /// with the node angle and into-wall sign. Arc queries also keep their line fields so they can
    /// be flattened later.
    /// </summary>
    private readonly record struct PolyTrimQuery(
        bool IsArc,
        Point LineOrigin,
        Vector LineDir,
        Point CircleCenter,
        double CircleRadius,
        double NodeAngleRad,
        int IntoWallSign);
}
