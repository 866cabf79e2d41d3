/*
 * Derives per-wall spatial and seismic metrics from a wall layout and its placed blocks.
 * ComputeSpatialMetrics walks every wall and asks EnumerateWallContacts where each other wall's
 * endpoints meet it. At near-right-angle bearing junctions it calls CountUnbondedCornerCourses,
 * which finds a corner with GetInnerCornerPoint and tests block coverage per course with
 * IsCourseOccupiedAt. A second pass uses the collected per-wall figures to find plan mass and
 * stiffness centres, spread a base shear and apply torsion amplification. Results go into the
 * returned dictionary and into the shared BuildingStructuralReport, which also receives
 * eccentricity and corner hazard markers; ComputePierRockingStressMPa and WallRestraintInfo stand
 * apart from that flow.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Collections.Generic;
using DaltaZo.Constants;
using DaltaZo.Helpers;
using DaltaZo.Models;
using System;

namespace DaltaZo.Services.StructuralAnalysis;

    public static partial class StructuralAnalysisEngine
    {

        /// <summary>
        /// Returns one WallSpatialMetrics per wall that has both nodes and is longer than 50 mm;
        /// other walls get no entry. Walls absent from wallRoles are treated as exterior
        /// load-bearing. The method mutates report: it may raise PlanTorsionEccentricityMeters,
        /// overwrites WallSpatialData entries and may append hazard markers. Plan lengths and
        /// coordinates are millimetres, heights and lever arms are converted to metres, and loads
        /// are kN.
        /// </summary>
        internal static Dictionary<Guid, WallSpatialMetrics> ComputeSpatialMetrics(List<LineModel> lines, Dictionary<Guid, List<BlockModel>> blocksByLine, Dictionary<Guid, double> tributaryWidthByLine, ProjectStructuralSettings settings, double floorLoadKnPerM2
            , double seismicCoefficient, BuildingStructuralReport report, Dictionary<Guid, WallStructuralRole> wallRoles)
        {
            Dictionary<Guid, WallSpatialMetrics> result = new Dictionary<Guid, WallSpatialMetrics>();
            BlockCatalogService catalog = BlockCatalogService.Instance;
            // First-pass buffer holding one tuple per accepted wall with everything the
            // building-wide second pass needs, so each wall's geometry and junction scan run only
            // once.
            List<(LineModel Model, WallStructuralRole Role, double WallLen_mm, double NormalizedX, double NormalizedY, double MidpointXMm, double MidpointYMm, double WallHeightMeters, double WallVerticalLoadKN, double RelativeStiffness_KN_per_m, double RelativeShearStiffnessX_KN_per_m, double RelativeShearStiffnessY_KN_per_m, double MaxUnbracedLengthMeters, int FreeEndsCount, int TransverseBracingWallsCount, double SpatialRestraintMultiplier, double PerforationPercent, double MinCornerPierWidthMm, double MinLintelHeadroomMm, int UnbondedCornerCoursesCount)> walls = new();
            foreach (LineModel wall in lines)
            {
                NodeModel start = wall.StartNode;
                if (start == null)
                {
                    continue;
                }

                NodeModel end = wall.EndNode;
                if (end == null)
                {
                    continue;
                }

                WallStructuralRole role = wallRoles.GetValueOrDefault(wall.Id, WallStructuralRole.ExteriorLoadBearing);
                bool isPartition = role == WallStructuralRole.NonBearingPartition;
                bool isArc = wall.TryGetArcMetrics(out var arcMetrics);
                double dx = end.X - start.X;
                double dy = end.Y - start.Y;
                double chordLength = Math.Sqrt(dx * dx + dy * dy);
                // Arcs use their arc length and straight walls the chord; the 50 mm cut skips
                // degenerate segments.
                double wallLen_mm = (isArc ? arcMetrics.ArcLength : chordLength);
                if (wallLen_mm <= 50.0)
                {
                    continue;
                }

                // Unit chord direction; when the chord is 1 mm or less (for instance an arc whose
                // ends meet) it falls back to the X axis, so later projections never divide by
                // zero.
                double dirX = ((chordLength > 1.0) ? (dx / chordLength) : 1.0);
                double dirY = ((chordLength > 1.0) ? (dy / chordLength) : 0.0);
                // Height is wall.Height when positive, else course count times course height, each
                // of those falling back to project constants when unset.
                double courseHeight = ((!(wall.UnitCourseHeight > 0.0)) ? ProjectConstants.CourseHeight : wall.UnitCourseHeight);
                int courseCount = ((wall.CourseCount > 0) ? wall.CourseCount : ProjectConstants.DefaultCourseCount);
                double wallHeightMm = ((wall.Height > 0.0) ? wall.Height : ((double)courseCount * courseHeight));
                double wallHeightM = wallHeightMm / 1000.0;
                // Thickness is floored at 0.1 m for the stiffness formula.
                double thicknessM = Math.Max(0.1, wall.Thickness / 1000.0);
                List<double> transverseOffsets = new List<double>();
                List<double> collinearOffsets = new List<double>();
                int unbondedCourses = 0;
                // Scans every other wall for contacts. A load-bearing host ignores partitions, so
                // partitions never brace it, while a partition host sees all walls. Walls with a
                // span under 400 mm are ignored.
                foreach (LineModel other in lines)
                {
                    if (other.Id == wall.Id)
                    {
                        continue;
                    }

                    NodeModel otherStart = other.StartNode;
                    if (otherStart == null)
                    {
                        continue;
                    }

                    NodeModel otherEnd = other.EndNode;
                    if (otherEnd == null)
                    {
                        continue;
                    }

                    WallStructuralRole otherRole = wallRoles.GetValueOrDefault(other.Id, WallStructuralRole.ExteriorLoadBearing);
                    if (!isPartition && otherRole == WallStructuralRole.NonBearingPartition)
                    {
                        continue;
                    }

                    if (other.WallSpanLength < 400.0)
                    {
                        continue;
                    }

                    List<(double OffsetMm, double PointX, double PointY, bool IsTransverse, bool IsSkewOrCurved)> junctions = EnumerateWallContacts(wall, isArc, arcMetrics, start, dirX, dirY, wallLen_mm, other, otherStart, otherEnd);
                    int i = 0;
                    for (int count = junctions.Count; i < count; i++)
                    {
                        var (offset, pointX, pointY, isTransverse, isSkewOrCurved) = junctions[i];
                        // Offsets are clamped to the wall's length so breakpoints stay inside [0,
                        // wallLen_mm].
                        double clampedOffset = Math.Clamp(offset, 0.0, wallLen_mm);
                        // Near-parallel contacts, such as collinear continuations, only count
                        // toward end bracing below, not as intermediate supports.
                        if (!isTransverse)
                        {
                            collinearOffsets.Add(clampedOffset);
                            continue;
                        }

                        transverseOffsets.Add(clampedOffset);
                        // Unbonded courses are checked only where both walls are load-bearing,
                        // both straight and within the near-perpendicular tolerance set in
                        // EnumerateWallContacts.
                        if (!isPartition && otherRole != WallStructuralRole.NonBearingPartition && !isSkewOrCurved)
                        {
                            unbondedCourses += CountUnbondedCornerCourses(wall, other, pointX, pointY, courseCount, courseHeight, blocksByLine, report);
                        }
                    }
                }

                // Sorted so that consecutive breakpoints give the spans between transverse
                // supports.
                transverseOffsets.Sort();
                // An end counts as braced when any contact lies within this zone of it: at least
                // 350 mm, or 1.2 times the thickness when larger, e.g. 480 mm for a 400 mm wall.
                double endZone_mm = Math.Max(350.0, wall.Thickness * 1.2);
                bool startBraced = transverseOffsets.Any((double startOffset_mm) => startOffset_mm <= endZone_mm) || collinearOffsets.Any((double endOffset_mm) => endOffset_mm <= endZone_mm);
                bool endBraced = transverseOffsets.Any((double startOffset_mm) => startOffset_mm >= wallLen_mm - endZone_mm) || collinearOffsets.Any((double endOffset_mm) => endOffset_mm >= wallLen_mm - endZone_mm);
                int freeEnds = (startBraced ? 0 : 1) + (endBraced ? 0 : 1);
                // Breakpoints are the wall start, each transverse contact and the wall end; a 6000
                // mm wall with contacts at 0 and 2500 gives gaps 0, 2500 and 3500, so maxUnbracedM
                // becomes 3.5.
                List<double> breakpoints = new List<double> { 0.0 };
                breakpoints.AddRange(transverseOffsets);
                breakpoints.Add(wallLen_mm);
                double maxGap = 0.0;
                for (int j = 0; j < breakpoints.Count - 1; j++)
                {
                    maxGap = Math.Max(maxGap, breakpoints[j + 1] - breakpoints[j]);
                }

                // The longest unsupported span is floored at 0.5 m.
                double maxUnbracedM = Math.Max(0.5, maxGap / 1000.0);
                // Free ends dominate: two give 1.35 and one gives 1.18. With both ends braced the
                // longest span is compared with wall height; for a 2.8 m wall, spans up to 7.0 m
                // give 0.88, spans from 11.2 m give 1.08, and spans between give 1.0.
                double restraintMultiplier = ((freeEnds == 2) ? 1.35 : ((freeEnds == 1) ? 1.18 : ((maxUnbracedM <= wallHeightM * 2.5) ? 0.88 : ((!(maxUnbracedM >= wallHeightM * 4.0)) ? 1.0 : 1.08)))); // 墙体支撑系数
                double perforationPercent = 0.0;
                double minCornerPier = 9999.0;
                double minLintelHeadroom = 9999.0;
                // With no openings the percentage stays 0 and both minima keep the 9999 sentinel.
                if (wall.Openings != null && wall.Openings.Count > 0)
                {
                    // Total opening width as a share of length, capped at 95; e.g. 900 and 1200 mm
                    // openings in a 6000 mm wall give 35.
                    perforationPercent = Math.Clamp(wall.Openings.Sum(opening => opening.Width) / wallLen_mm * 100.0, 0.0, 95.0);
                    foreach (OpeningModel opening in wall.Openings)
                    {
                        // For each opening takes the shorter solid length to the wall start or to
                        // the wall end, keeping the smallest over all openings; negative distances
                        // clip to zero.
                        minCornerPier = Math.Min(minCornerPier, Math.Min(Math.Max(0.0, opening.DistanceFromStart), Math.Max(0.0, wallLen_mm - (opening.DistanceFromStart + opening.Width))));
                        // Clear height from each opening's top up to the wall height, smallest
                        // over all openings.
                        minLintelHeadroom = Math.Min(minLintelHeadroom, Math.Max(0.0, wallHeightMm - (opening.Elevation + opening.Height)));
                    }
                }

                double selfWeightKn = 0.0;
                // Self weight sums block volume in m³ times density in kg/m³ times 9.81, divided
                // by 1000 for kN; a 600×200×200 mm block at 600 kg/m³ adds about 0.141 kN. Walls
                // with no blocks weigh nothing here.
                if (blocksByLine.TryGetValue(wall.Id, out var wallBlocks))
                {
                    foreach (BlockModel block in wallBlocks)
                    {
                        double density = GetBlockDensityKgPerM3(block, catalog.MatchBlockModel(block));
                        double volume = GetBlockLengthMm(block) / 1000.0 * (block.Width / 1000.0) * (block.Height / 1000.0);
                        selfWeightKn += volume * density * 9.81 / 1000.0;
                    }
                }

                // Partitions take no floor load; other walls missing from tributaryWidthByLine
                // assume 2.0 m.
                double tributaryWidth = (isPartition ? 0.0 : ((tributaryWidthByLine.TryGetValue(wall.Id, out var width)) ? width : 2.0)); // 楼板/屋面覆盖荷载
                // Eighty-five percent of self weight plus floor load over the tributary width
                // times length in metres; this same figure serves as the wall's seismic weight in
                // the second pass.
                double verticalLoadKn = selfWeightKn * 0.85 + floorLoadKnPerM2 * tributaryWidth * (wallLen_mm / 1000.0);
                // Openings shrink the length by 1.15 times their share, clamped between 20 % and
                // 100 %, with a 0.6 m floor; e.g. 6 m at 35 % gives 6 × 0.5975 = 3.585 m.
                double effectiveLengthM = Math.Max(0.6, wallLen_mm / 1000.0 * Math.Clamp(1.0 - perforationPercent / 100.0 * 1.15, 0.2, 1.0)); // 墙段有效自由长度
                double slenderness = wallHeightM / effectiveLengthM;
                // Partitions get a token 0.001 so they barely move the stiffness centre. Otherwise
                // thickness times effective length over height, softened by 1 + 0.3·s² with s the
                // slenderness; 0.2 m thick, 2.8 m high and 3.585 m effective gives s ≈ 0.78 and
                // stiffness ≈ 0.217.
                double relativeStiffness = (isPartition ? 0.001 : (thicknessM * effectiveLengthM / (wallHeightM * (1.0 + 0.3 * slenderness * slenderness))));
                double midX;
                double midY;
                double kxx;
                double kyy;
                // For arcs the midpoint is the arc's centroid, at radius R·sin(a)/a along the mid
                // angle with a the half sweep (floored to avoid dividing by zero). The direction
                // weights kxx and kyy average the squared tangent components over eight samples at
                // fractions (k + 0.5)/8 along the arc.
                if (isArc)
                {
                    double halfSweep = Math.Max(0.0001, Math.Abs(arcMetrics.SweepAngleRad) * 0.5);
                    double centroidRadius = arcMetrics.Radius * (Math.Sin(halfSweep) / halfSweep);
                    double midAngle = arcMetrics.StartAngleRad + 0.5 * arcMetrics.SweepAngleRad;
                    midX = arcMetrics.Center.X + centroidRadius * Math.Cos(midAngle);
                    midY = arcMetrics.Center.Y + centroidRadius * Math.Sin(midAngle);
                    double sumX = 0.0;
                    double sumY = 0.0;
                    int samples = 8;
                    for (int k = 0; k < samples; k++)
                    {
                        var (tangentX, tangentY) = arcMetrics.GetTangentAtAngle(arcMetrics.GetAngleAtFraction(((double)k + 0.5) / (double)samples));
                        sumX += tangentX * tangentX;
                        sumY += tangentY * tangentY;
                    }

                    kxx = sumX / (double)samples;
                    kyy = sumY / (double)samples;
                }
                else
                {
                    // Straight walls use the chord midpoint and squared direction components, so
                    // kxx + kyy = 1; a wall along X has kxx 1 and kyy 0.
                    midX = (start.X + end.X) * 0.5;
                    midY = (start.Y + end.Y) * 0.5;
                    kxx = dirX * dirX;
                    kyy = dirY * dirY;
                }

                // NormalizedX and NormalizedY store square roots of the direction weights, while
                // the two shear stiffnesses split relative stiffness by the weights themselves.
                walls.Add((wall, role, wallLen_mm, Math.Sqrt(kxx), Math.Sqrt(kyy), midX, midY, wallHeightM, verticalLoadKn, relativeStiffness, relativeStiffness * kxx, relativeStiffness * kyy, maxUnbracedM, freeEnds, transverseOffsets.Count, restraintMultiplier, perforationPercent, minCornerPier, minLintelHeadroom, unbondedCourses));
            }

            // Nothing to distribute when no wall qualified, so the empty dictionary is returned.
            if (walls.Count == 0)
            {
                return result;
            }

            // The mass centre is the length-weighted average of wall midpoints; the sums are
            // floored so an all-zero set cannot divide by zero.
            double totalLength = Math.Max(1.0, walls.Sum(x => x.WallLen_mm));
            double massCenterX = walls.Sum(x => x.WallLen_mm * x.MidpointXMm) / totalLength;
            double massCenterY = walls.Sum(x => x.WallLen_mm * x.MidpointYMm) / totalLength;
            double shearStiffnessSumX = Math.Max(0.01, walls.Sum(x => x.RelativeShearStiffnessX_KN_per_m));
            double shearStiffnessSumY = Math.Max(0.01, walls.Sum(x => x.RelativeShearStiffnessY_KN_per_m));
            // The X of the stiffness centre is weighted by Y-direction stiffness and its Y by
            // X-direction stiffness, since walls resisting Y forces set the centre's X position
            // and vice versa.
            double stiffnessCenterX = walls.Sum(x => x.RelativeShearStiffnessY_KN_per_m * x.MidpointXMm) / shearStiffnessSumY;
            double stiffnessCenterY = walls.Sum(x => x.RelativeShearStiffnessX_KN_per_m * x.MidpointYMm) / shearStiffnessSumX;
            // Plan distance between the two centres in metres, rounded to two decimals; the
            // report's stored value is only ever raised.
            double eccentricity = Math.Round(Math.Sqrt(Math.Pow((massCenterX - stiffnessCenterX) / 1000.0, 2.0) + Math.Pow((massCenterY - stiffnessCenterY) / 1000.0, 2.0)), 2);
            if (eccentricity > report.PlanTorsionEccentricityMeters)
            {
                report.PlanTorsionEccentricityMeters = eccentricity;
            }

            // The base shear is the walls' seismic weight (each wall's vertical load) times the
            // coefficient, in kN.
            double baseShearKn = walls.Sum(x => x.WallVerticalLoadKN) * seismicCoefficient;
            foreach (var wallData in walls)
            {
                bool isPartitionWall = wallData.Role == WallStructuralRole.NonBearingPartition;
                double selfShearKn = wallData.WallVerticalLoadKN * seismicCoefficient;
                // Partitions carry only their own inertia shear. Other walls take the base shear
                // times the larger of their X and Y stiffness shares, each scaled by the matching
                // normalized direction; an X-aligned straight wall gets baseShear × Kx/ΣKx.
                double distributedShearKn = (isPartitionWall ? selfShearKn : (baseShearKn * Math.Max(wallData.RelativeShearStiffnessX_KN_per_m / shearStiffnessSumX * wallData.NormalizedX, wallData.RelativeShearStiffnessY_KN_per_m / shearStiffnessSumY * wallData.NormalizedY)));
                double distanceFromStiffnessCenter = Math.Sqrt(Math.Pow((wallData.MidpointXMm - stiffnessCenterX) / 1000.0, 2.0) + Math.Pow((wallData.MidpointYMm - stiffnessCenterY) / 1000.0, 2.0));
                // Amplification applies only to bearing walls at seismic intensity 7 or above: 1 +
                // 0.04 × eccentricity × distance capped at 6 m, clamped to [1, 1.32]; e.g. e = 1.5
                // m and d = 4 m give 1.24.
                double torsionFactor = ((!isPartitionWall && settings.SeismicIntensityBalls >= 7) ? Math.Clamp(1.0 + 0.04 * eccentricity * Math.Min(6.0, distanceFromStiffnessCenter), 1.0, 1.32) : 1.0);
                // The reported shear is never below the wall's own inertia shear before torsion is
                // applied; all values are rounded for display.
                WallSpatialMetrics wallSpatialMetrics = new WallSpatialMetrics
                {
                    LineId = wallData.Model.Id,
                    WallRole = wallData.Role,
                    MaxUnbracedLengthMeters = Math.Round(wallData.MaxUnbracedLengthMeters, 2),
                    FreeEndsCount = wallData.FreeEndsCount,
                    TransverseBracingWallsCount = wallData.TransverseBracingWallsCount,
                    SpatialRestraintMultiplier = Math.Round(wallData.SpatialRestraintMultiplier, 2),
                    DirectionalSeismicShearKn = Math.Round(Math.Max(selfShearKn, distributedShearKn) * torsionFactor, 1),
                    TorsionAmplificationFactor = Math.Round(torsionFactor, 2),
                    PerforationPercent = Math.Round(wallData.PerforationPercent, 0),
                    MinCornerPierWidthMm = Math.Round(wallData.MinCornerPierWidthMm, 0),
                    MinLintelHeadroomMm = Math.Round(wallData.MinLintelHeadroomMm, 0),
                    UnbondedCornerCoursesCount = wallData.UnbondedCornerCoursesCount
                };
                // The same instance is stored in result and in the report, keyed by line id,
                // replacing any earlier entry.
                result[wallData.Model.Id] = wallSpatialMetrics;
                report.WallSpatialData[wallData.Model.Id] = wallSpatialMetrics;
            }

            return result;
        }

        /// <summary>
        /// Tests both endpoints of other against the host wall and returns up to two contacts, each
        /// with its clamped offset along the host, the foot point on the host and an angle
        /// classification. Only endpoints are tested, so a wall crossing the host mid-span with
        /// both ends far away yields nothing.
        /// </summary>
        private static List<(double OffsetMm, double PointX, double PointY, bool IsTransverse, bool IsSkewOrCurved)> EnumerateWallContacts(LineModel wall, bool isArc, ArcCircleMetrics arcMetrics, NodeModel wallStart
            , double dirX, double dirY, double wallLen_mm, LineModel other, NodeModel otherStart, NodeModel otherEnd)
        {
            List<(double OffsetMm, double PointX, double PointY, bool IsTransverse, bool IsSkewOrCurved)> list = new List<(double OffsetMm, double PointX, double PointY, bool IsTransverse, bool IsSkewOrCurved)>();
            // An endpoint may lie up to the larger thickness plus 160 mm from the host and still
            // count, bridging the gap between centrelines of walls that meet only at their faces.
            double bridgeSearch_mm = Math.Max(wall.Thickness, other.Thickness) + 160.0;
            bool otherIsArc = other.TryGetArcMetrics(out var otherArc);
            for (int i = 0; i < 2; i++)
            {
                var (nodeX, nodeY) = ((i == 0) ? (otherStart.X, otherStart.Y) : (otherEnd.X, otherEnd.Y));
                double position_mm;
                double pointX;
                double pointY;
                double hostDirX;
                double hostDirY;
                if (isArc)
                {
                    // Arc host: the helper projects the endpoint onto the arc, and a failed
                    // projection or a perpendicular distance beyond the search radius drops it.
                    // The host direction is then the arc tangent at the contact.
                    if (!ArcGeometryHelper.TryProjectOntoArc(in arcMetrics, new Point(nodeX, nodeY), bridgeSearch_mm, out var distanceAlong_mm, out var arcPerpendicularDistance_mm, out var projectedPoint) || Math.Abs(arcPerpendicularDistance_mm) > bridgeSearch_mm)
                    {
                        continue;
                    }

                    position_mm = Math.Clamp(distanceAlong_mm, 0.0, wallLen_mm);
                    pointX = projectedPoint.X;
                    pointY = projectedPoint.Y;
                    (hostDirX, hostDirY) = arcMetrics.GetTangentAtDistance(position_mm);
                }
                else
                {
                    // Straight host: scalar projection along the host direction; points beyond
                    // either end by more than the search radius are dropped before clamping.
                    double projection = (nodeX - wallStart.X) * dirX + (nodeY - wallStart.Y) * dirY;
                    if (projection < 0.0 - bridgeSearch_mm || projection > wallLen_mm + bridgeSearch_mm)
                    {
                        continue;
                    }

                    position_mm = Math.Clamp(projection, 0.0, wallLen_mm);
                    pointX = wallStart.X + position_mm * dirX;
                    pointY = wallStart.Y + position_mm * dirY;
                    // Distance is measured to the clamped foot point, so for an endpoint past the
                    // host's end both its overshoot and its side offset count against the radius.
                    if (Math.Sqrt(Math.Pow(nodeX - pointX, 2.0) + Math.Pow(nodeY - pointY, 2.0)) > bridgeSearch_mm)
                    {
                        continue;
                    }

                    hostDirX = dirX;
                    hostDirY = dirY;
                }

                double otherDirX;
                double otherDirY;
                // The other wall's direction at this endpoint is its arc tangent at the matching
                // end angle, or its overall chord direction when straight.
                if (otherIsArc)
                {
                    (otherDirX, otherDirY) = otherArc.GetTangentAtAngle((i == 0) ? otherArc.StartAngleRad : otherArc.EndAngleRad);
                }
                else
                {
                    double otherDx = otherEnd.X - otherStart.X;
                    double otherDy = otherEnd.Y - otherStart.Y;
                    double otherLength = Math.Max(1.0, Math.Sqrt(otherDx * otherDx + otherDy * otherDy));
                    otherDirX = otherDx / otherLength;
                    otherDirY = otherDy / otherLength;
                }

                // Absolute cosine of the angle between the walls. At most 0.85 (about 32° or more)
                // is transverse, and two arcs always count as transverse. Above 0.08 (more than
                // about 4.6° off a right angle), or any arc, marks the contact skew or curved.
                double dotProduct_abs = Math.Abs(hostDirX * otherDirX + hostDirY * otherDirY);
                bool isTransverse = dotProduct_abs <= 0.85 || (isArc && otherIsArc);
                bool isSkewOrCurved = isArc || otherIsArc || dotProduct_abs > 0.08;
                // A contact within 450 mm of one already listed for this pair is dropped, so a
                // short wall touching near one spot yields one contact; the first endpoint wins.
                if (!list.Any((x) => Math.Abs(x.OffsetMm - position_mm) <= 450.0))
                {
                    list.Add((position_mm, pointX, pointY, isTransverse, isSkewOrCurved));
                }
            }

            return list;
        }

        /// <summary>
        /// Counts courses at the junction's corner where neither wall has a block, and for a count
        /// of two or more appends one CornerUnbondedJoint marker to the report. Returns 0 when
        /// either wall has no blocks in blocksByLine.
        /// </summary>
        private static int CountUnbondedCornerCourses(LineModel wall, LineModel other, double junctionX, double junctionY, int courseCount, double course_height_mm
            , Dictionary<Guid, List<BlockModel>> blocksByLine, BuildingStructuralReport report)
        {
            if (!blocksByLine.TryGetValue(wall.Id, out var wallBlocks) || !blocksByLine.TryGetValue(other.Id, out var otherBlocks) || wallBlocks.Count == 0 || otherBlocks.Count == 0)
            {
                return 0;
            }

            (double, double) corner = GetInnerCornerPoint(wall, other, junctionX, junctionY);
            double cornerX = corner.Item1;
            double cornerY = corner.Item2;
            // Blocks must come within 35 % of the thinner wall's thickness of the corner point to
            // count as present.
            double searchRadius = Math.Min(wall.Thickness, other.Thickness) * 0.35;
            // Lowest block elevation of the host wall, used as the marker's base.
            double baseZ = wallBlocks.Min((BlockModel b) => b.Position.Z);
            double wallHeight = ((wall.Height > 0.0) ? wall.Height : ((double)courseCount * course_height_mm));
            int unbondedCount = 0;
            // Indexes 0 to courseCount − 2 are tested, each alongside the course above, so the top
            // course is never a counted index.
            for (int i = 0; i < courseCount - 1; i++)
            {
                bool wallHere = IsCourseOccupiedAt(wallBlocks, i, cornerX, cornerY, searchRadius);
                bool otherHere = IsCourseOccupiedAt(otherBlocks, i, cornerX, cornerY, searchRadius);
                bool wallAbove = IsCourseOccupiedAt(wallBlocks, i + 1, cornerX, cornerY, searchRadius);
                bool otherAbove = IsCourseOccupiedAt(otherBlocks, i + 1, cornerX, cornerY, searchRadius);
                // In effect a course counts only when neither wall occupies the corner in it; the
                // paired bonding checks are implied by those two.
                if (!(wallHere && otherAbove) && !(otherHere && wallAbove) && !wallHere && !otherHere)
                {
                    unbondedCount++;
                }
            }

            // The id ordering lets only one wall of a pair emit the marker, so when both walls are
            // scanned as hosts the corner is not marked twice; the count is still returned to
            // both.
            if (unbondedCount >= 2 && wall.Id.CompareTo(other.Id) < 0)
            {
                List<CriticalHazardMarker3D> hazardMarkers3D = report.HazardMarkers3D;
                CriticalHazardMarker3D criticalHazardMarker3D = new CriticalHazardMarker3D();
                criticalHazardMarker3D.Kind = HazardMarkerKind.CornerUnbondedJoint;
                criticalHazardMarker3D.Severity = StressSeverity.HighWarning;
                // The marker runs vertically through the corner from half a course above the base
                // to half a course below the wall top.
                criticalHazardMarker3D.StartPoint = new Point3D(cornerX, cornerY, baseZ + course_height_mm * 0.5);
                criticalHazardMarker3D.EndPoint = new Point3D(cornerX, cornerY, baseZ + wallHeight - course_height_mm * 0.5);
                criticalHazardMarker3D.RadiusOrThicknessMm = 32.0;
                CriticalHazardMarker3D item = criticalHazardMarker3D;
                // Description text naming both wall marks and the unbonded course count.
                item.Description = $"【交接墙角脱开警示】{wall.Mark} 与 {other.Mark} 交接处检测到 {unbondedCount} 个连续孤立墙块脱离，墙角形成竖向胶砂结合面并贯通，孤墙与交接墙无圈梁时，时程大震下将发生整体侧向弯曲失稳倾倒。";
                hazardMarkers3D.Add(item);
            }

            return unbondedCount;
        }

        /// <summary>
        /// Returns the intersection of both centrelines after each is shifted by
        /// GetWallCenterlineOffset along its normal (uy, −ux). Arcs, missing nodes, walls shorter
        /// than 1 mm and near-parallel pairs (|sin| ≤ 0.15, under about 8.6°) fall back to the
        /// given junction point.
        /// </summary>
        private static (double X, double Y) GetInnerCornerPoint(LineModel line_i, LineModel line_j, double inter_x, double inter_y)
        {
            if (line_i.IsArc || line_j.IsArc || line_i.StartNode == null || line_i.EndNode == null || line_j.StartNode == null || line_j.EndNode == null)
            {
                return (inter_x, inter_y);
            }

            double dxI = line_i.EndNode.X - line_i.StartNode.X;
            double dyI = line_i.EndNode.Y - line_i.StartNode.Y;
            double lengthI = Math.Sqrt(dxI * dxI + dyI * dyI);
            double dxJ = line_j.EndNode.X - line_j.StartNode.X;
            double dyJ = line_j.EndNode.Y - line_j.StartNode.Y;
            double lengthJ = Math.Sqrt(dxJ * dxJ + dyJ * dyJ);
            if (lengthI < 1.0 || lengthJ < 1.0)
            {
                return (inter_x, inter_y);
            }

            double uxI = dxI / lengthI;
            double uyI = dyI / lengthI;
            double uxJ = dxJ / lengthJ;
            double uyJ = dyJ / lengthJ;
            double cross = uxI * uyJ - uyI * uxJ;
            if (Math.Abs(cross) <= 0.15)
            {
                return (inter_x, inter_y);
            }

            double offsetI = GetWallCenterlineOffset(line_i);
            double offsetJ = GetWallCenterlineOffset(line_j);
            double pointIX = inter_x + uyI * offsetI;
            double pointIY = inter_y - uxI * offsetI;
            double pointJX = inter_x + uyJ * offsetJ;
            double pointJY = inter_y - uxJ * offsetJ;
            // Solves pointI + t·uI = pointJ + s·uJ for t by crossing both sides with uJ; cross is
            // the sine of the angle between the walls and is non-zero here thanks to the check
            // above.
            double t = ((pointJX - pointIX) * uyJ - (pointJY - pointIY) * uxJ) / cross;
            return (pointIX + t * uxI, pointIY + t * uyI);
        }

        /// <summary>
        /// True when any block in the given course lies within tolerance of (x, y). Each block is a
        /// rectangle from its Position corner along its local axes, length by width, swapped for
        /// corner shapes, defaulting to 600 mm and the project wall thickness when unset.
        /// </summary>
        private static bool IsCourseOccupiedAt(List<BlockModel> blocks, int courseIndex, double x, double y, double tolerance)
        {
            foreach (BlockModel item in blocks)
            {
                if (item.CourseIndex != courseIndex)
                {
                    continue;
                }

                bool isCorner = item.Shape == BlockShapeType.CornerLeft || item.Shape == BlockShapeType.CornerRight;
                double length = ((item.Length > 0.0) ? item.Length : 600.0);
                double width = ((item.Width > 0.0) ? item.Width : ProjectConstants.DefaultWallThickness);
                double extentX = (isCorner ? width : length);
                double extentY = (isCorner ? length : width);
                double angle = item.RotationZ * Math.PI / 180.0;
                double cos = Math.Cos(angle);
                double sin = Math.Sin(angle);
                // Rotates the point by −RotationZ into the block's frame; for an unrotated 600×200
                // block at the origin, point (610, 100) clamps to (600, 100), 10 mm away, which
                // passes a 70 mm tolerance.
                double relX = x - item.Position.X;
                double relY = y - item.Position.Y;
                double localX = relX * cos + relY * sin;
                double localY = (0.0 - relX) * sin + relY * cos;
                double nearestX = Math.Clamp(localX, 0.0, extentX);
                double nearestY = Math.Clamp(localY, 0.0, extentY);
                if ((localX - nearestX) * (localX - nearestX) + (localY - nearestY) * (localY - nearestY) <= tolerance * tolerance)
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Returns a demand value in the units of capacity and sets overloadExcess to how far it
        /// exceeds 85 % of capacity. Lintel depths of 80 mm or less, or over 1400 mm, yield 0 with
        /// no excess. storey_count does not enter the result.
        /// </summary>
        internal static double ComputePierRockingStressMPa(LineModel line, double lintelDepthMm, double fallbackUnitMm, double storey_count, double loadFactor, out double overloadExcess, double capacity)
        {
            overloadExcess = 0.0;
            if (lintelDepthMm <= 80.0 || lintelDepthMm > 1400.0)
            {
                return 0.0;
            }

            double averageSpan;
            if (line.Openings == null || line.Openings.Count <= 0)
            {
                // Without openings the span is taken as five fallback units.
                averageSpan = fallbackUnitMm * 5.0;
            }
            else
            {
                averageSpan = line.Openings.Average(opening => opening.Width);
            }

            // Demand is loadFactor × 2.4 × span/depth with the ratio clamped to [0.5, 3.5]; factor
            // 1, a 900 mm span and 300 mm depth give 7.2, and with capacity 6 the excess is 7.2 −
            // 5.1 = 2.1. Only the returned demand is rounded.
            double demand = loadFactor * 2.4 * Math.Clamp(averageSpan / lintelDepthMm, 0.5, 3.5);
            if (demand > capacity * 0.85)
            {
                overloadExcess = demand - capacity * 0.85;
            }

            return Math.Round(demand, 3);
        }

        internal readonly partial struct WallRestraintInfo : IEquatable<WallRestraintInfo>
        {
            /// <summary>
            /// Five fields set together by the constructor; LineId is readable and, through its
            /// init accessor, can also be replaced in object initializers.
            /// </summary>
            private readonly Guid _lineId;
            private readonly double _lengthMm;
            private readonly double _startValue;
            private readonly double _endValue;
            private readonly double _factor;

            public WallRestraintInfo(Guid lineId, double lengthMm, double startValue, double endValue, double factor)
            {
                _lineId = lineId;
                _lengthMm = lengthMm;
                _startValue = startValue;
                _endValue = endValue;
                _factor = factor;
            }

            public Guid LineId
            {
                get => _lineId;
                init => _lineId = value;
            }

            /// <summary>
            /// Equality compares all five fields; double.Equals treats NaN as equal to NaN, unlike
            /// ==.
            /// </summary>
            public bool Equals(WallRestraintInfo other) =>
                _lineId == other._lineId && _lengthMm.Equals(other._lengthMm) && _startValue.Equals(other._startValue)
                && _endValue.Equals(other._endValue) && _factor.Equals(other._factor);
        }
    }
