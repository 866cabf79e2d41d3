/*
 * Runs a storey-by-storey structural check of the project's block masonry walls and returns a
 * report of per-block stresses and per-wall summaries, with totals for weight, base shear,
 * foundation pressure and snow load. Roof snow and seismic coefficients are computed once from the
 * project settings. Storey groups are then processed from the top down, so each group's wall loads
 * and shears can be carried into the group beneath it through shared dictionaries. For each wall,
 * blocks are placed along it and checked one by one for compression, shear, tension, local bearing
 * and lintel behaviour, and the results are added to the report. Per-storey slab values are
 * written into the shared settings while this runs and are restored in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DaltaZo.Constants;
using DaltaZo.Helpers;
using DaltaZo.Models;
using DaltaZo.Services.Rendering3D;

namespace DaltaZo.Services.StructuralAnalysis
{
    public static partial class StructuralAnalysisEngine
    {
        /// <summary>
        /// Entry point for the full analysis. It always returns a report object, never null. The
        /// report stays mostly empty when there is no project, no walls, no blocks or no storey
        /// groups.
        /// </summary>
        public static BuildingStructuralReport RunFullAnalysis(ProjectDocument project)
        {
            // Created before any checks, so every early return still hands back a usable, empty
            // report.
            var report = new BuildingStructuralReport();
            
            // A null project gets the empty report, with no material summary and no wall results.
            if (project == null)
                return report;

            // When the project has no structural settings, a new default instance is used. The
            // per-storey slab overrides below then write to that temporary object and not to the
            // project.
            var settings = project.StructuralSettings ?? new ProjectStructuralSettings();
            var catalogService = StructuralCatalogService.Instance;

            // The rebar material summary is built before the wall and block checks, so it is
            // filled in even when the method returns early for lack of walls or blocks.
            report.MaterialSummary = RebarLayoutGenerator.GenerateProjectRebar(project);

            // GetLinesWithRoles also fills the role map used for every role lookup below. Only
            // lines of type Wall are kept for the analysis.
            var walls = GetLinesWithRoles(project, out var wallRolesByLineId).Where(l => l.LineType == LineType.Wall).ToList();
            var blocks = project.Blocks ?? new System.Collections.ObjectModel.ObservableCollection<BlockModel>();

            // Without both walls and blocks there is nothing to check, so the report goes back
            // with only its material summary.
            if (walls.Count == 0 || blocks.Count == 0)
                return report;

            // Blocks are bucketed by the wall line they belong to. A wall with no bucket is later
            // skipped and gets no summary.
            var blocksByLineId = GroupBlocksByLine(walls, blocks);
            // Index 0 of the resulting list is treated as the ground group and the last index as
            // the topmost group.
            var wallStoreyGroups = GroupWallsByStorey(walls, blocksByLineId);
            if (wallStoreyGroups.Count == 0)
                return report;

            // The footprint area is taken from the ground group's lines only. The total snow
            // tonnage at the end is based on this area.
            report.FootprintAreaM2 = CalculateFootprintAreaM2(wallStoreyGroups[0].Lines);

            // Despite its name, this variable holds the roof slope in degrees from the settings,
            // or 0 for a flat roof. It is compared against 30 and 60 below.
            double roofSlopeRad = settings.RoofType == RoofStructureType.FlatRoof ? 0.0 : settings.RoofSlopeDegrees;
            // Full snow up to 30 degrees, none from 60 degrees up, and a linear fall-off in
            // between. For example, a 45-degree slope gives (60 - 45) / 30 = 0.5.
            double snowFactorCoeff = roofSlopeRad <= 30.0 ? 1.0 : (roofSlopeRad >= 60.0 ? 0.0 : (60.0 - roofSlopeRad) / (60.0 - 30.0));
            // With a ground snow load of 1.5 kPa and a factor of 0.5, the gravity case gives 1.5 ×
            // 0.5 × 1.4 = 1.05 kPa and the seismic case gives 1.5 × 0.5 × 0.5 = 0.375 kPa. Both
            // apply only to the topmost group.
            double roofSnowGravityKPa = settings.SnowLoadSgKPa * snowFactorCoeff * 1.4;
            double roofSnowSeismicKPa = settings.SnowLoadSgKPa * snowFactorCoeff * 0.5;

            // Any intensity below 6 gives a coefficient of 0, which makes every seismic base shear
            // below equal to zero.
            int balls = settings.SeismicIntensityBalls;
            double coefA = balls switch
            {
                >= 9 => 0.4,
                8 => 0.2,
                7 => 0.1,
                6 => 0.05,
                _ => 0.0
            };

            // Only soil categories 1 and 3 change the factor. Every other value, including 2, uses
            // 1.0.
            double coefSite = settings.SoilCategory switch
            {
                1 => 0.8,
                3 => 1.3,
                _ => 1.0
            };

            // Worked example: intensity 8 and soil category 3 give 0.2 × 1.3 × 0.625 = 0.1625.
            // This coefficient scales base shear, vertical seismic amplification and the
            // directional metrics.
            double baseSeismicForceCoefficientC = coefA * coefSite * 0.625;

            var blockCatalog = BlockCatalogService.Instance;
            // The loop below overwrites these three settings for each storey group. The saved
            // values are written back in the finally block, so the settings end up unchanged even
            // if an exception is thrown.
            var originalSlabType = settings.SlabType;
            var originalSlabThicknessMm = settings.MonolithicSlabThicknessMm;
            var originalLiveFloorLoadKPa = settings.LiveFloorLoadKPa;

            double totalAccumulatedRoofLoadTons = 0;
            // These maps are keyed by line id in the group below. PropagateWallDemandsDownward
            // fills them after each upper group, and the next, lower iteration reads them as the
            // load and shear arriving from above.
            var upperWallLoadKnPerMByLineId = new Dictionary<Guid, double>();
            var upperSeismicShearKnByLineId = new Dictionary<Guid, double>();
            // Each summary is stored with its group index because groups are processed top-down.
            // The list is re-sorted by that index before it goes into the report.
            var children = new List<(int Index, WallAnalysisSummary Summary)>();
            var blockSystemMarkBySequence = new Dictionary<Guid, string>();
            int nextAutoMarkNumber = 1;
            // Marks are assigned bottom-up before any analysis runs, so automatic numbers rise
            // from the ground group upward and keep counting across groups. For example, with two
            // groups, the third unnamed wall overall gets the prefix "2", the floor infix, then
            // the fallback prefix and 3.
            for (int gi = 0; gi < wallStoreyGroups.Count; gi++)
            {
                // The storey prefix is only added when there is more than one group. A
                // single-storey project keeps plain marks.
                string storeyPrefix = wallStoreyGroups.Count > 1
                    ? $"{gi + 1}{StructuralAnalysisUiText.FloorWallMarkInfix}"
                    : string.Empty;
                foreach (var seqLine in wallStoreyGroups[gi].Lines)
                {
                    string suffix = string.IsNullOrWhiteSpace(seqLine.Mark)
                        ? $"{StructuralAnalysisUiText.FallbackWallMarkPrefix}{nextAutoMarkNumber++}"
                        : seqLine.Mark;
                    blockSystemMarkBySequence[seqLine.Id] = storeyPrefix + suffix;
                }
            }
            try
            {
                // Iterating from the topmost group down is required: each group's demands must be
                // propagated into the upper-load maps before the group beneath it is analysed.
                for (int gi = wallStoreyGroups.Count - 1; gi >= 0; gi--)
                {
                    bool isTopmostGroup = gi == wallStoreyGroups.Count - 1;
                    bool isGroundGroup = gi == 0;

                    var sequence = wallStoreyGroups[gi].Lines;
                    // The slab override is chosen by the first line in the group that has a
                    // non-empty plane id. If no line has one, Guid.Empty is passed.
                    Guid planeId = sequence.FirstOrDefault(l => l.PlaneId != Guid.Empty)?.PlaneId ?? Guid.Empty;
                    var slabOverride = catalogService.GetSlabForPlane(planeId, settings);
                    // These assignments make the group's slab values visible through the shared
                    // settings object. They stay in force until the next group or the finally
                    // block.
                    settings.SlabType = slabOverride.SlabType;
                    settings.MonolithicSlabThicknessMm = slabOverride.SlabThicknessMm;
                    settings.LiveFloorLoadKPa = slabOverride.LiveLoadKPa;

                    double slabDL = slabOverride.CalculateDeadLoadKPa();

                    double segmentArea = CalculateSequenceAreaM2(sequence);

                    // Worked example: slab dead load 4 kPa and live load 2 kPa give 4 × 1.15 + 2 ×
                    // 1.2 = 7.0 kPa. For the topmost group, a 1 kPa roof dead load adds 1.15, and
                    // 1.05 kPa of snow brings the gravity combination to 9.2 kPa.
                    double qVertFactored = slabDL * 1.15 + slabOverride.LiveLoadKPa * 1.2;
                    double roofDeadLoadFactored = isTopmostGroup ? (settings.RoofDeadLoadKPa * 1.15) : 0.0;
                    double qVertGravityCombination = qVertFactored + roofDeadLoadFactored + (isTopmostGroup ? roofSnowGravityKPa : 0.0);
                    // The seismic combination uses unfactored dead load and half the live load.
                    // With the same numbers, the topmost group gets 4 + 1 + (1 + 0.375) = 6.375
                    // kPa.
                    double qVertSeismicCombination = slabDL + slabOverride.LiveLoadKPa * 0.5
                        + (isTopmostGroup ? (settings.RoofDeadLoadKPa + roofSnowSeismicKPa) : 0.0);

                    // The ratio of the seismic-mass loads to the gravity combination is kept
                    // within 0.5 to 0.92, with the divisor floored at 0.5. With the numbers above,
                    // (4 + 0.7 + 1.375) / 9.2 ≈ 0.66. It is used only in the long-term compression
                    // factor.
                    double horizontalMassRatio = Math.Clamp(
                        (slabDL + slabOverride.LiveLoadKPa * 0.35
                         + (isTopmostGroup ? (settings.RoofDeadLoadKPa + roofSnowSeismicKPa) : 0.0))
                        / Math.Max(0.5, qVertGravityCombination),
                        0.5,
                        0.92);

                    // Dividing kN by 9.81 gives tonnes. Snow is left out here and reported
                    // separately from the footprint area.
                    totalAccumulatedRoofLoadTons += (segmentArea * (qVertFactored + roofDeadLoadFactored)) / 9.81;

                    // Shares act as tributary widths in metres. They are later multiplied by a kPa
                    // load to give kN per metre of wall.
                    var wallLoadShareByLineId = ComputeWallSpatialLoadShares(sequence, segmentArea, settings, wallRolesByLineId);
                    var spatialMetricsByLineId = ComputeSpatialMetrics(
                        sequence,
                        blocksByLineId,
                        wallLoadShareByLineId,
                        settings,
                        qVertSeismicCombination,
                        baseSeismicForceCoefficientC,
                        report,
                        wallRolesByLineId);

                    // These two maps collect this group's wall totals. They are the inputs for
                    // propagating demands to the group below.
                    var sequenceWallLoadKn = new Dictionary<Guid, double>();
                    var sequenceSeismicShearKn = new Dictionary<Guid, double>();

                    foreach (var line in sequence)
                    {
                        // Lines missing either node are skipped entirely. They get no summary and
                        // pass no load downward.
                        if (line.StartNode == null || line.EndNode == null) continue;
                        // A wall with no recorded role is treated as exterior load-bearing, which
                        // turns on the wind checks.
                        var role = wallRolesByLineId.GetValueOrDefault(line.Id, WallStructuralRole.ExteriorLoadBearing);
                        bool isNonBearingPartition = role == WallStructuralRole.NonBearingPartition;
                        bool isExteriorWall = role == WallStructuralRole.ExteriorLoadBearing;
                        // If no mark was assigned, the fallback prefix plus the first four
                        // characters of the line id is used.
                        string wallMark = blockSystemMarkBySequence.GetValueOrDefault(line.Id, StructuralAnalysisUiText.FallbackWallMarkPrefix + line.Id.ToString().Substring(0, 4));
                        bool isArc = line.TryGetArcMetrics(out var arcForSummary);
                        double chordLength = Math.Sqrt(
                            Math.Pow(line.EndNode.X - line.StartNode.X, 2) +
                            Math.Pow(line.EndNode.Y - line.StartNode.Y, 2));
                        // Arc walls use their arc length. Straight walls use the chord. All
                        // lengths here are in millimetres, as the divisions by 1000 below show.
                        double wallLength = isArc ? arcForSummary.ArcLength : chordLength;

                        // Walls of 50 mm or less are skipped and produce no results.
                        if (wallLength > 50.0)
                        {
                            // Unit direction along the chord. When the chord is 1 mm or shorter,
                            // it falls back to the +X direction so the division stays safe. (tx,
                            // ty) is that direction turned a quarter turn clockwise, the wall's
                            // normal.
                            double dx = chordLength > 1.0 ? (line.EndNode.X - line.StartNode.X) / chordLength : 1.0;
                            double dy = chordLength > 1.0 ? (line.EndNode.Y - line.StartNode.Y) / chordLength : 0.0;
                            double tx = dy;
                            double ty = -dx;

                            // The wall start is moved along the normal by the centreline offset.
                            // Block positions and report geometry are then measured from that
                            // shifted start.
                            double centerlineX = GetWallCenterlineOffset(line);
                            double wallStartX = line.StartNode.X + tx * centerlineX;
                            double wallStartY = line.StartNode.Y + ty * centerlineX;

                            double wallLenMeters = wallLength / 1000.0;
                            double wallThicknessMeters = line.Thickness / 1000.0;
                            // Zero or negative values on the line fall back to project defaults.
                            // An unset height is derived as course count times course height.
                            double courseHeightMm = line.UnitCourseHeight > 0 ? line.UnitCourseHeight : ProjectConstants.CourseHeight;
                            int courseCount = line.CourseCount > 0 ? line.CourseCount : ProjectConstants.DefaultCourseCount;
                            double wallHeightMm = line.Height > 0 ? line.Height : (courseCount * courseHeightMm);
                            double wallHeightMeters = wallHeightMm / 1000.0;

                            // Walls without blocks are not analysed and add nothing to the
                            // downward load maps.
                            bool hasBlocks = blocksByLineId.TryGetValue(line.Id, out var lineBlocks) && lineBlocks.Count > 0;
                            if (hasBlocks)
                            {
                                double wallSelfWeightKn = 0;
                                double densitySum = 0;
                                foreach (var blk in lineBlocks!)
                                {
                                    var matchedCatalog = blockCatalog.MatchBlockModel(blk);
                                    double blockDensity = GetBlockDensityKgPerM3(blk, matchedCatalog);
                                    densitySum += blockDensity;

                                    double blkLengthMeters = GetBlockLengthMm(blk) / 1000.0;
                                    // Worked example: a 0.6 × 0.3 × 0.25 m block at 600 kg/m³ is
                                    // 27 kg. That gives 27 × 9.81 / 1000 ≈ 0.265 kN, times 1.1 ≈
                                    // 0.29 kN.
                                    wallSelfWeightKn += blkLengthMeters * (blk.Width / 1000.0) * (blk.Height / 1000.0) * blockDensity * 9.81 / 1000.0 * 1.1;
                                }
                                // The average density is used below for the weight of masonry
                                // above each course and above openings.
                                double averageBlockDensity = densitySum / lineBlocks.Count;
                                double wallSeismicBeltWeightKn = 0;
                                // A belt is counted when the setting is on and the wall is not a
                                // non-bearing partition. A non-bearing partition qualifies only if
                                // it contains at least one U-block, matched by type name without
                                // regard to case.
                                bool hasSeismicBelt = settings.EnableSeismicBeltInUBlocks
                                    && (!isNonBearingPartition || lineBlocks!.Any(b => string.Equals(
                                        b.BlockType,
                                        CatalogConstants.UBlockTypeName,
                                        StringComparison.OrdinalIgnoreCase)));
                                if (hasSeismicBelt)
                                {
                                    double topCourseUBlockHeightMm = line.TopCourseHeight > 0
                                        ? line.TopCourseHeight
                                        : courseHeightMm;
                                    // The belt weight per metre of wall is computed from the top
                                    // course height. With a 0.3 m wall and a 250 mm course: 0.3 ×
                                    // 0.5 × 0.1625 × 24 × 1.1 ≈ 0.64 kN/m. It is then multiplied
                                    // by the wall length and added to the self weight.
                                    wallSeismicBeltWeightKn = wallThicknessMeters * 0.5
                                        * ((topCourseUBlockHeightMm / 1000.0) * 0.65)
                                        * 24.0
                                        * 1.1;
                                    wallSelfWeightKn += wallSeismicBeltWeightKn * wallLenMeters;
                                }
                                // Wall weight is summed in tonnes here and rounded only once at
                                // the end of the method.
                                report.TotalWallsWeightTons += wallSelfWeightKn / 9.81;

                                spatialMetricsByLineId.TryGetValue(line.Id, out var spatialMetrics);
                                // Without spatial metrics the restraint multiplier is 1 and the
                                // unbraced length is the whole wall length.
                                double torsionalMultiplier = spatialMetrics?.SpatialRestraintMultiplier ?? 1.0;
                                double maxUnbracedLengthMeters = spatialMetrics?.MaxUnbracedLengthMeters ?? wallLenMeters;
                                // Corner bonding risk needs at least two unbonded corner courses
                                // and never applies to non-bearing partitions.
                                bool hasUnbondedCornerCourses = !isNonBearingPartition
                                    && (spatialMetrics?.UnbondedCornerCoursesCount ?? 0) >= 2;
                                // Non-bearing partitions carry no slab load. A bearing wall
                                // missing from the share map is given a default share of 2.0.
                                double wallLoadShare = isNonBearingPartition
                                    ? 0.0
                                    : (wallLoadShareByLineId.TryGetValue(line.Id, out var geomShare) ? geomShare : 2.0);

                                double topBallastKNPerM = qVertGravityCombination * wallLoadShare;
                                double upperLevelBallastKNPerM = isNonBearingPartition
                                    ? 0.0
                                    : upperWallLoadKnPerMByLineId.GetValueOrDefault(line.Id, 0.0);
                                // Non-bearing partitions get a fixed 0.35 kN/m instead of slab and
                                // upper-storey load.
                                double totalVerticalLoadKNPerM = isNonBearingPartition ? 0.35 : topBallastKNPerM + upperLevelBallastKNPerM;

                                // Only bearing walls without a belt get the 1.25 mass factor on
                                // the vertical load.
                                double massParticipationFactor = hasSeismicBelt ? 1.0 : (isNonBearingPartition ? 1.0 : 1.25);
                                // Self weight is spread per metre, with the length floored at 0.5
                                // m to limit the effect of very short walls.
                                double effectiveTopBallastKNPerM = totalVerticalLoadKNPerM + wallSelfWeightKn / Math.Max(0.5, wallLenMeters);
                                // The stored total in kN is what PropagateWallDemandsDownward
                                // receives for this line.
                                sequenceWallLoadKn[line.Id] = effectiveTopBallastKNPerM * wallLenMeters;
                                // kN/m divided by thickness in m gives kPa, with the thickness
                                // floored at 0.12 m. For example, 30 kN/m on a 0.3 m wall is 100
                                // kPa. Only bearing walls in the ground group can raise the report
                                // maximum.
                                double foundationLinearPressureKPa = Math.Round(effectiveTopBallastKNPerM / Math.Max(0.12, wallThicknessMeters), 1);
                                if (isGroundGroup && !isNonBearingPartition && foundationLinearPressureKPa > report.MaxFoundationPressureKPa)
                                    report.MaxFoundationPressureKPa = foundationLinearPressureKPa;

                                // The storey's own base shear is 85% of wall self weight plus the
                                // seismic slab load on the wall's share, times the seismic
                                // coefficient.
                                double sequentialBaseShearKn = (wallSelfWeightKn * 0.85 + qVertSeismicCombination * wallLoadShare * wallLenMeters) * baseSeismicForceCoefficientC;
                                // Directional shear from the spatial metrics takes over when it is
                                // larger.
                                double lineBaseShearKn = spatialMetrics != null ? Math.Max(sequentialBaseShearKn, spatialMetrics.DirectionalSeismicShearKn) : sequentialBaseShearKn;
                                // The wind pressure is W0 × 1.47 for exterior walls only. For
                                // example, W0 = 0.3 kPa gives about 0.44 kPa. Arc walls take 82%
                                // of it below.
                                double windPressureKPa = isExteriorWall ? settings.WindLoadW0KPa * 0.75 * 1.4 * 1.4 : 0.0;
                                double windArcFactor = isArc ? 0.82 : 1.0;
                                // The loaded width is the smaller of the wall length and 1.25
                                // times its load share, never less than 1.5 m.
                                double windShearKn = isExteriorWall
                                    ? windPressureKPa * windArcFactor * wallHeightMeters * Math.Min(wallLenMeters, Math.Max(1.5, wallLoadShare * 1.25))
                                    : 0.0;
                                double upperSeismicShearKn = isNonBearingPartition
                                    ? 0.0
                                    : upperSeismicShearKnByLineId.GetValueOrDefault(line.Id, 0.0);

                                // The demand is the larger of seismic and wind shear plus the
                                // shear passed down from above. The report total adds only this
                                // storey's own base shear.
                                double demandKn = Math.Max(lineBaseShearKn, windShearKn) + upperSeismicShearKn;
                                sequenceSeismicShearKn[line.Id] = demandKn;
                                report.TotalSeismicBaseShearKn += sequentialBaseShearKn;

                                // The joint factor scales effective height. Stiffer slab systems
                                // and a seismic belt give lower values.
                                double jointSystemFactor;
                                if (isNonBearingPartition)
                                {
                                    jointSystemFactor = 0.9;
                                }
                                else
                                {
                                    jointSystemFactor = slabOverride.SlabType switch
                                    {
                                        FloorSlabType.MonolithicConcrete => 0.85,
                                        FloorSlabType.HollowCoreSlabs => hasSeismicBelt ? 0.9 : 0.95,
                                        _ => hasSeismicBelt ? 0.95 : 1.05
                                    };
                                }

                                // Curvature shortens effective height. Worked example: sagitta 500
                                // mm on a 300 mm wall caps at 1.2, and a 90-degree sweep gives
                                // 1.0. So 1 / (1 + 0.42 × 1.2) ≈ 0.665, which is then clamped up
                                // to 0.7.
                                double arcStiffeningFactor = isArc
                                    ? Math.Clamp(
                                        1.0 / (1.0 + 0.42
                                            * Math.Min(1.2, Math.Abs(arcForSummary.Sagitta) / Math.Max(200.0, line.Thickness))
                                            * Math.Min(1.2, Math.Abs(arcForSummary.SweepAngleRad) / (Math.PI / 2.0))),
                                        0.7,
                                        0.96)
                                    : 1.0;
                                // Partitions use a fixed 0.95 instead of the spatial restraint
                                // multiplier.
                                double effectiveWallHeightMeters = wallHeightMeters * jointSystemFactor * (isNonBearingPartition ? 0.95 : torsionalMultiplier) * arcStiffeningFactor;
                                // Thickness is floored at 0.12 m so thin walls do not give extreme
                                // ratios.
                                double slendernessRatio = effectiveWallHeightMeters / Math.Max(0.12, wallThicknessMeters);
                                // 750 for Ralmebex, otherwise 1000, then 0.8 of that with polyurethane
                                // foam joints.
                                double masonryElasticCharacteristic = (line.BlockSystem == WallBlockSystem.Ralmebex ? 750.0 : 1000.0)
                                    * (settings.JointType == MortarJointType.PolyurethaneFoam ? 0.8 : 1.0);
                                // This wall-level phi goes into the summary only. Each block
                                // recomputes its own phi from its pier slenderness.
                                double bucklingPhi = ComputeBucklingPhi(slendernessRatio, masonryElasticCharacteristic);

                                // The free-end flags feed the pier load concentration and the
                                // free-end reductions for each block below.
                                DetectFreeWallEnds(
                                    line,
                                    isArc,
                                    arcForSummary,
                                    line.StartNode,
                                    dx,
                                    dy,
                                    wallLength,
                                    sequence,
                                    wallRolesByLineId,
                                    isNonBearingPartition,
                                    out bool startIsFree,
                                    out bool endIsFree);

                                // Returns each placed block with its start and end along the wall
                                // and its matched catalog entry. It also outputs unbonded seams as
                                // (course index, position) pairs that are checked per block.
                                var assignedBlocks = AssignBlocksAlongWall(
                                    line,
                                    lineBlocks!,
                                    blockCatalog,
                                    wallMark,
                                    dx,
                                    dy,
                                    tx,
                                    ty,
                                    wallStartX,
                                    wallStartY,
                                    wallLength,
                                    courseHeightMm,
                                    courseCount,
                                    report,
                                    out var unbondedSeams);

                                // These track the worst values over all blocks of this wall for
                                // its summary.
                                double lastBlockMaxStress = 0;
                                double maxUtilizationPercent = 0;
                                double maxLintelDeflectionMm = 0;
                                string bottleneckDescription = isNonBearingPartition ? StructuralAnalysisUiText.BottleneckNonBearingPartition : StructuralAnalysisUiText.BottleneckDefault;
                                foreach (var (block, blStart, blEnd, matchedCatalog) in assignedBlocks)
                                {
                                    double blockStrengthMPa = GetBlockCompressiveStrengthMPa(block, matchedCatalog);
                                    double blockTensileStrengthMPa = GetBlockTensileStrengthMPa(block, matchedCatalog);
                                    // Masonry strength is 62% of block strength, kept between 0.55
                                    // and 6.5 MPa. For example, a 2.5 MPa block gives 1.55 MPa,
                                    // and a 0.5 MPa block is raised to 0.55.
                                    double masonryDesignStrengthMPa = Math.Clamp(blockStrengthMPa * 0.62, 0.55, 6.5);

                                    var (courseBaseMm, courseTopMm, _) = GetCourseElevationMm(line, block.CourseIndex, courseHeightMm);
                                    // The height of masonry above the course base is floored at
                                    // 0.2 m so top courses still carry some weight.
                                    double masonryAboveMeters = Math.Max(0.2, (wallHeightMm - courseBaseMm) / 1000.0);
                                    double masonryAboveWeightKnPerM = masonryAboveMeters
                                        * wallThicknessMeters * averageBlockDensity * 9.81 / 1000.0 * 1.1 + wallSeismicBeltWeightKn;

                                    // Returns a factor for how load concentrates on this block,
                                    // and reports whether it sits in a pier or over an opening,
                                    // along with the pier width.
                                    double loadConcentration = ComputePierLoadConcentration(
                                        line,
                                        wallLength,
                                        blStart,
                                        blEnd,
                                        block.CourseIndex,
                                        courseHeightMm,
                                        out bool isPier,
                                        out bool isOverOpening,
                                        out double pierWidthMm,
                                        startIsFree,
                                        endIsFree);
                                    // A block counts as at a free end when it lies within the wall
                                    // thickness plus 40 mm of a free start or end.
                                    bool isAtFreeEnd = (startIsFree && blStart <= line.Thickness + 40.0)
                                        || (endIsFree && blEnd >= wallLength - line.Thickness - 40.0);
                                    // True when any opening overlaps this course's height range.
                                    bool isOpeningCourse = line.Openings != null
                                        && line.Openings.Any(op => op.Elevation < courseTopMm && op.Elevation + op.Height > courseBaseMm);

                                    // Lower courses have more masonry above them and approach 1.
                                    // For example, a 2.5 m wall with a course base at 1.0 m gives
                                    // 1.5 / 2.5 = 0.6.
                                    double heightRatio = Math.Clamp(masonryAboveMeters / Math.Max(0.3, wallHeightMeters), 0.05, 1.0);
                                    // With C = 0.1625 on a bearing wall at ratio 0.6: 1 + 0.1625 ×
                                    // 0.55 × 0.6 ≈ 1.054.
                                    double verticalSeismicAmplification = 1.0 + baseSeismicForceCoefficientC * (isNonBearingPartition ? 0.25 : 0.55) * heightRatio;
                                    // Concentration applies in full to the superimposed load but
                                    // only as its square root to self weight.
                                    double axialLoadKnPerM = (totalVerticalLoadKNPerM * massParticipationFactor * loadConcentration
                                        + masonryAboveWeightKnPerM * Math.Sqrt(loadConcentration)) * verticalSeismicAmplification;
                                    // Over an opening, the block carries only the masonry above it
                                    // at its midpoint, never less than 1.5 kN/m. This replaces the
                                    // computed axial load.
                                    if (isOverOpening)
                                    {
                                        double heightAboveMeters = GetMasonryHeightAboveMeters(line, (blStart + blEnd) * 0.5, block.CourseIndex, courseHeightMm);
                                        axialLoadKnPerM = Math.Max(1.5, heightAboveMeters * wallThicknessMeters * averageBlockDensity * 9.81 / 1000.0 * 1.1);
                                    }

                                    // Interior piers wider than 100 mm use the narrower of wall
                                    // thickness and pier width, whichever slenderness is larger.
                                    // Blocks at a free end keep the wall slenderness.
                                    double pierSlenderness = isPier && !isAtFreeEnd && pierWidthMm > 100.0
                                        ? Math.Max(slendernessRatio, effectiveWallHeightMeters * 0.85 / Math.Min(wallThicknessMeters, pierWidthMm / 1000.0))
                                        : slendernessRatio;
                                    double blockBucklingPhi = ComputeBucklingPhi(pierSlenderness, masonryElasticCharacteristic);

                                    // The base eccentricity is a fraction of thickness: 3% for
                                    // partitions, 6% with a belt, 8% under a monolithic slab, and
                                    // 14% otherwise.
                                    double baseEccentricityMeters = isNonBearingPartition
                                        ? wallThicknessMeters * 0.03
                                        : (hasSeismicBelt
                                            ? wallThicknessMeters * 0.06
                                            : (slabOverride.SlabType == FloorSlabType.MonolithicConcrete ? wallThicknessMeters * 0.08 : wallThicknessMeters * 0.14));
                                    // This factor is 1 at mid-height (ratio 0.5) and 0 at either
                                    // end. The wind moment floors it at 0.25.
                                    double outOfPlaneSlendernessFactor = 4.0 * heightRatio * (1.0 - heightRatio);
                                    // Unbraced length over 6 m is clamped to 0.85–1.45, and arc
                                    // walls take 72% of that.
                                    double unbracedLengthMultiplier = Math.Clamp(maxUnbracedLengthMeters / 6.0, 0.85, 1.45) * (isArc ? 0.72 : 1.0);
                                    double windMomentKnmPerM = isExteriorWall
                                        ? windPressureKPa * unbracedLengthMultiplier * wallHeightMeters * wallHeightMeters / 10.0 * Math.Max(0.25, outOfPlaneSlendernessFactor)
                                        : 0.0;
                                    // Eccentricity adds a fixed 0.012 m and the wind moment
                                    // divided by the axial load (axial floored at 8 kN/m). It is
                                    // capped at a third of the thickness.
                                    double eccentricityMeters = Math.Min(wallThicknessMeters * 0.33, baseEccentricityMeters + 0.012 + windMomentKnmPerM / Math.Max(8.0, axialLoadKnPerM));
                                    // For example, e = 0.05 m on a 0.3 m wall gives 1 − 0.333 ≈
                                    // 0.67, inside the 0.48–0.92 clamp.
                                    double eccentricityFactor = Math.Clamp(1.0 - 2.0 * eccentricityMeters / Math.Max(0.12, wallThicknessMeters), 0.48, 0.92);
                                    // The long-term reduction applies only to bearing walls
                                    // thinner than 0.3 m or to interior piers. It grows with mass
                                    // ratio and slenderness and stops at 0.78.
                                    double longTermFactor = !isNonBearingPartition && (wallThicknessMeters < 0.3 || (isPier && !isAtFreeEnd))
                                        ? Math.Clamp(1.0 - horizontalMassRatio * 0.12 * (pierSlenderness / 12.0), 0.78, 1.0)
                                        : 1.0;
                                    double allowableCompressionMPa = masonryDesignStrengthMPa * settings.JointStiffnessFactor * blockBucklingPhi * eccentricityFactor * longTermFactor;
                                    // kN/m divided by thickness in m gives kPa, and dividing by
                                    // 1000 gives MPa. For example, 40 kN/m on 0.3 m ≈ 0.133 MPa.
                                    double compressiveStressMPa = axialLoadKnPerM / Math.Max(0.1, wallThicknessMeters) / 1000.0;

                                    double shearLengthMeters = GetShearResistingLengthMm(line, wallLength, block.CourseIndex, courseHeightMm) / 1000.0;
                                    // Course shear runs from about 38% of the demand near the top
                                    // to the full demand at the base.
                                    double courseShearKn = demandKn * (0.35 + 0.65 * heightRatio);
                                    bool isPierAtOpening = isPier & isOpeningCourse;
                                    double pierShearFactor = isPierAtOpening ? 1.25 : 1.0;
                                    // The shear area uses a resisting length of at least 0.5 m.
                                    // Piers at opening courses take 25% more shear.
                                    double shearStressMPa = courseShearKn * pierShearFactor / (Math.Max(0.5, shearLengthMeters) * wallThicknessMeters) / 1000.0;
                                    // Rocking stress is only computed for bearing-wall piers in
                                    // opening courses.
                                    double pierRockingRawMPa = isPierAtOpening && !isNonBearingPartition
                                        ? ComputePierRockingStressMPa(line, pierWidthMm, courseHeightMm, wallThicknessMeters, shearStressMPa, out _, compressiveStressMPa)
                                        : 0.0;
                                    // At free ends only 35% of the rocking stress is kept.
                                    double pierRockingMPa = isAtFreeEnd ? pierRockingRawMPa * 0.35 : pierRockingRawMPa;
                                    // Tension is the part of the rocking stress that exceeds 85%
                                    // of the axial compression.
                                    double rockingTensionMPa = isPierAtOpening && !isNonBearingPartition
                                        ? Math.Max(0.0, pierRockingMPa - compressiveStressMPa * 0.85)
                                        : 0.0;
                                    double totalCompressiveStressMPa = compressiveStressMPa + pierRockingMPa;

                                    // Returns whether a slab bears on this block. Its stress,
                                    // allowable value, bearing length and reaction go into the
                                    // block result and report.
                                    bool hasSlabBearing = CheckLocalBearing(
                                        line,
                                        assignedBlocks,
                                        blStart,
                                        blEnd,
                                        block.CourseIndex,
                                        courseCount,
                                        courseHeightMm,
                                        wallThicknessMeters,
                                        averageBlockDensity,
                                        wallSeismicBeltWeightKn,
                                        totalVerticalLoadKNPerM,
                                        masonryDesignStrengthMPa,
                                        out double localBearingStressMPa,
                                        out double allowableBearingMPa,
                                        out double bearingLengthMm,
                                        out double bearingReactionKn);

                                    // A seam in this course that lies strictly inside the block's
                                    // span raises shear stress by 45%.
                                    bool hasUnbondedSeamRisk = unbondedSeams.Any(seam => seam.Item1 == block.CourseIndex && seam.Item2 > blStart && seam.Item2 < blEnd);
                                    if (hasUnbondedSeamRisk)
                                        shearStressMPa *= 1.45;

                                    // Within 250 mm of either wall end, corner bonding risk raises
                                    // shear stress by another 25%. Both increases can apply
                                    // together.
                                    bool hasCornerUnbondedRisk = hasUnbondedCornerCourses && (blStart <= 250.0 || blEnd >= wallLength - 250.0);
                                    if (hasCornerUnbondedRisk)
                                        shearStressMPa *= 1.25;

                                    // A course counts as reinforced through either the settings'
                                    // course rule or reinforcement placed locally on the wall.
                                    bool isBedJointReinforced = settings.IsCourseBedJointReinforced(block.CourseIndex, courseCount)
                                        || HasLocalBedJointReinforcement(line, blStart, blEnd, block.CourseIndex, courseHeightMm);
                                    double jointReinforcementShearMPa = 0;
                                    double jointReinforcementTensileMPa = 0;
                                    // Worked example: two 8 mm bars give about 100.5 mm². On a 300
                                    // × 250 mm course the ratio is about 0.00134. At 500 MPa and
                                    // full modulus that adds about 0.30 MPa to shear and 0.44 MPa
                                    // to tension.
                                    if (isBedJointReinforced && settings.HorizontalRebarRule != BedJointRebarRule.None)
                                    {
                                        double reinforcedCourseHeightMm = line.GetCourseHeight(block.CourseIndex) > 0 ? line.GetCourseHeight(block.CourseIndex) : courseHeightMm;
                                        double rebarAreaMm2 = Math.PI * settings.HorizontalRebarDiameterMm * settings.HorizontalRebarDiameterMm / 4.0 * settings.HorizontalRebarCountPerRow;
                                        double modulusFactor = Math.Clamp(settings.HorizontalRebarElasticModulusMPa / 200000.0, 0.28, 1.0);
                                        double reinforcementRatio = rebarAreaMm2 / (line.Thickness * reinforcedCourseHeightMm);
                                        jointReinforcementShearMPa = reinforcementRatio * settings.HorizontalRebarStrengthMPa * modulusFactor * 0.45;
                                        jointReinforcementTensileMPa = reinforcementRatio * settings.HorizontalRebarStrengthMPa * modulusFactor * 0.65;
                                    }

                                    // Only the bottom course of bearing walls in the ground group
                                    // sits on the foundation joint.
                                    bool isFoundationDpcJoint = isGroundGroup && !isNonBearingPartition && block.CourseIndex == 0;
                                    double jointAdhesionReductionFactor = isFoundationDpcJoint ? 0.45 : (settings.JointType == MortarJointType.PolyurethaneFoam ? 0.55 : 0.7);
                                    // On the foundation joint, bond strength drops to 28% at
                                    // intensity 7 or more (45% otherwise), and joint reinforcement
                                    // is ignored. Elsewhere the compression term is 0.6 × 0.4 ×
                                    // the adhesion factor × compressive stress.
                                    double allowableShearMPa = (isFoundationDpcJoint ? settings.ShearBondStrengthMPa * (settings.SeismicIntensityBalls >= 7 ? 0.28 : 0.45) : settings.ShearBondStrengthMPa)
                                        + 0.6 * jointAdhesionReductionFactor * compressiveStressMPa * 0.4
                                        + (isFoundationDpcJoint ? 0.0 : jointReinforcementShearMPa);

                                    bool isAtOpeningCorner = IsAtOpeningCorner(
                                        line,
                                        blStart,
                                        blEnd,
                                        block.CourseIndex,
                                        courseHeightMm,
                                        out double cornerOffsetMm,
                                        out double cornerHeightMm,
                                        out int cornerOpeningIndex);
                                    // At opening corners the shear term is raised by 60% before it
                                    // is combined with 12% of the total compression. Rocking
                                    // tension is added on top.
                                    double principalTensileStressMPa = Math.Sqrt(
                                        Math.Pow(totalCompressiveStressMPa * 0.12, 2.0)
                                        + Math.Pow(shearStressMPa * (isAtOpeningCorner ? 1.6 : 1.0), 2.0)) + rockingTensionMPa;
                                    // Tensile capacity is the smaller of block tensile strength
                                    // and 1.25 × normal bond strength, plus any reinforcement
                                    // contribution.
                                    double allowableTensileMPa = Math.Min(blockTensileStrengthMPa, settings.NormalBondStrengthMPa * 1.25) + jointReinforcementTensileMPa;

                                    // Partition lintels carry only masonry weight. Bearing-wall
                                    // lintels carry the full vertical line load.
                                    double lintelLoadKnPerM = isNonBearingPartition ? masonryAboveWeightKnPerM : totalVerticalLoadKNPerM;
                                    bool isLintel = CheckLintel(
                                        line,
                                        block,
                                        matchedCatalog,
                                        settings,
                                        blStart,
                                        blEnd,
                                        courseCount,
                                        courseHeightMm,
                                        wallThicknessMeters,
                                        lintelLoadKnPerM,
                                        out double lintelBendingRatio,
                                        out double lintelDeflectionMm,
                                        out double allowableDeflectionMm,
                                        out string lintelNote,
                                        out bool lintelBearingFlag,
                                        out bool lintelSpanFlag);

                                    // Stresses are rounded to 0.01 MPa and bearing length to whole
                                    // millimetres. Lintel deflections are stored unrounded.
                                    var blockResult = new BlockStressResult
                                    {
                                        Block = block,
                                        WallMark = wallMark,
                                        WallRole = role,
                                        StoreyName = (gi + 1).ToString(),
                                        CompressiveStressMPa = Math.Round(totalCompressiveStressMPa, 2),
                                        AllowableCompressionMPa = Math.Round(allowableCompressionMPa, 2),
                                        PierRockingStressMPa = Math.Round(pierRockingMPa, 2),
                                        LocalBearingStressMPa = Math.Round(localBearingStressMPa, 2),
                                        AllowableBearingMPa = Math.Round(allowableBearingMPa, 2),
                                        ActualBearingLengthMm = Math.Round(bearingLengthMm, 0),
                                        ShearStressMPa = Math.Round(shearStressMPa, 2),
                                        AllowableShearMPa = Math.Round(allowableShearMPa, 2),
                                        PrincipalTensileStressMPa = Math.Round(principalTensileStressMPa, 2),
                                        AllowableTensileMPa = Math.Round(allowableTensileMPa, 2),
                                        BucklingPhi = Math.Round(blockBucklingPhi, 2),
                                        EccentricityFactor = Math.Round(eccentricityFactor, 2),
                                        LintelBendingRatio = Math.Round(lintelBendingRatio, 2),
                                        LintelDeflectionMm = lintelDeflectionMm,
                                        AllowableDeflectionMm = allowableDeflectionMm,
                                        HasUnbondedSeamRisk = hasUnbondedSeamRisk,
                                        HasCornerUnbondedRisk = hasCornerUnbondedRisk,
                                        IsOnFoundationDpc = isFoundationDpcJoint
                                    };

                                    // MaxUtilizationRatio and GoverningFactorName are read after
                                    // this call for the counters and the bottleneck text.
                                    EnrichWithSummaryFields(
                                        blockResult,
                                        isPierAtOpening,
                                        pierWidthMm,
                                        isOverOpening,
                                        isAtOpeningCorner,
                                        isLintel,
                                        lintelBearingFlag,
                                        lintelSpanFlag,
                                        lintelNote);

                                    // Results are keyed by block id, so a repeated id keeps the
                                    // last storey's result.
                                    report.BlockResults[block.Id] = blockResult;
                                    AccumulateBlockReport(
                                        report,
                                        line,
                                        block,
                                        blockResult,
                                        wallMark,
                                        wallStartX,
                                        wallStartY,
                                        dx,
                                        dy,
                                        tx,
                                        ty,
                                        blStart,
                                        blEnd,
                                        courseHeightMm,
                                        isPierAtOpening,
                                        pierWidthMm,
                                        isAtOpeningCorner,
                                        cornerOffsetMm,
                                        cornerHeightMm,
                                        cornerOpeningIndex,
                                        isLintel,
                                        hasSlabBearing,
                                        bearingReactionKn);
                                    // Utilization above 1.0 counts as overloaded, and 0.7 to 1.0
                                    // counts as a warning. Each block is counted at most once.
                                    if (blockResult.MaxUtilizationRatio > 1.0)
                                        report.OverloadedBlocksCount++;
                                    else if (blockResult.MaxUtilizationRatio >= 0.7)
                                        report.WarningBlocksCount++;

                                    if (blockResult.MaxUtilizationRatio > report.MaxBuildingUtilizationRatio)
                                        report.MaxBuildingUtilizationRatio = blockResult.MaxUtilizationRatio;
                                    
                                    // Despite its name, this holds the largest compressive stress
                                    // over all blocks of the wall.
                                    if (blockResult.CompressiveStressMPa > lastBlockMaxStress)
                                        lastBlockMaxStress = blockResult.CompressiveStressMPa;

                                    if (blockResult.LintelDeflectionMm > maxLintelDeflectionMm)
                                        maxLintelDeflectionMm = blockResult.LintelDeflectionMm;

                                    // The comparison uses the unrounded percentage against the
                                    // stored rounded one. The bottleneck text names the governing
                                    // factor and the course as a 1-based number.
                                    if (blockResult.MaxUtilizationRatio * 100 > maxUtilizationPercent)
                                    {
                                        maxUtilizationPercent = Math.Round(blockResult.MaxUtilizationRatio * 100, 0);
                                        bottleneckDescription = $"{blockResult.GoverningFactorName}, ряд {block.CourseIndex + 1}{StructuralAnalysisUiText.FloorIndexLabelSuffix}";
                                    }
                                }

                                string roleLabel = role switch
                                {
                                    WallStructuralRole.LoadBearingPartition => StructuralAnalysisUiText.RoleSummaryLoadBearingPartition,
                                    WallStructuralRole.NonBearingPartition => StructuralAnalysisUiText.RoleSummaryNonBearingPartition,
                                    _ => StructuralAnalysisUiText.RoleSummaryExterior
                                };
                                // Arc walls also show their radius, converted from millimetres to
                                // metres.
                                string systemSummary = !isArc
                                    ? $"{(line.BlockSystem == WallBlockSystem.Ralmebex ? StructuralAnalysisUiText.BlockSystemRalmebex : StructuralAnalysisUiText.BlockSystemDefault)}{StructuralAnalysisUiText.SystemThicknessSeparator}{line.Thickness.ToString(StructuralAnalysisUiText.ThicknessFormat)}{StructuralAnalysisUiText.ThicknessRoleSeparator}{roleLabel}{StructuralAnalysisUiText.FloorIndexLabelSuffix}"
                                    : $"{(line.BlockSystem == WallBlockSystem.Ralmebex ? StructuralAnalysisUiText.BlockSystemRalmebex : StructuralAnalysisUiText.BlockSystemDefault)}{StructuralAnalysisUiText.SystemThicknessSeparator}{line.Thickness.ToString(StructuralAnalysisUiText.ThicknessFormat)}{StructuralAnalysisUiText.ThicknessRoleSeparator}{roleLabel}{StructuralAnalysisUiText.ArcRadiusLabel}{(arcForSummary.Radius / 1000.0).ToString(StructuralAnalysisUiText.RadiusFormat)}{StructuralAnalysisUiText.ArcRadiusSuffix}";

                                // The group index travels with the summary so the final ordering
                                // can put ground-storey walls first.
                                children.Add((gi, new WallAnalysisSummary
                                {
                                    LineId = line.Id,
                                    WallMark = wallMark,
                                    WallRole = role,
                                    SystemAndThickness = systemSummary,
                                    LengthMeters = Math.Round(wallLenMeters, 2),
                                    MaxUnbracedLengthMeters = Math.Round(maxUnbracedLengthMeters, 2),
                                    HeightMeters = Math.Round(wallHeightMeters, 2),
                                    SlendernessRatio = Math.Round(slendernessRatio, 1),
                                    BucklingPhi = Math.Round(bucklingPhi, 2),
                                    LinearVerticalLoadKnPerM = Math.Round(isNonBearingPartition ? 0.0 : totalVerticalLoadKNPerM, 1),
                                    FoundationPressureKPa = foundationLinearPressureKPa,
                                    SeismicShearForceKn = Math.Round(demandKn, 1),
                                    MaxStressMPa = Math.Round(lastBlockMaxStress, 2),
                                    MaxLintelDeflectionMm = Math.Round(maxLintelDeflectionMm, 1),
                                    MaxUtilizationPercent = maxUtilizationPercent,
                                    BottleneckDescription = bottleneckDescription
                                }));
                            }
                        }
                    }
                    // After a group is done, its wall loads and shears are passed onto the group
                    // below. The ground group has nothing beneath it.
                    if (gi > 0)
                        PropagateWallDemandsDownward(sequence, wallStoreyGroups[gi - 1].Lines, wallRolesByLineId,
                            sequenceWallLoadKn, sequenceSeismicShearKn, upperWallLoadKnPerMByLineId, upperSeismicShearKnByLineId);
                }
            }
            finally
            {
                // Restores the saved slab settings whether the loop finished or threw.
                settings.SlabType = originalSlabType;
                settings.MonolithicSlabThicknessMm = originalSlabThicknessMm;
                settings.LiveFloorLoadKPa = originalLiveFloorLoadKPa;
            }

            // OrderBy is stable, so within each group walls keep the order in which they were
            // processed.
            foreach (var entry in children.OrderBy(c => c.Index))
                report.WallSummaries.Add(entry.Summary);

            report.TotalRoofAndSlabLoadTons = Math.Round(totalAccumulatedRoofLoadTons, 1);
            // Snow tonnage covers the ground footprint at the gravity snow load. For example, 100
            // m² at 1.05 kPa is about 10.7 t.
            report.TotalSnowLoadTons = Math.Round(report.FootprintAreaM2 * roofSnowGravityKPa / 9.81, 1);
            report.TotalWallsWeightTons = Math.Round(report.TotalWallsWeightTons, 1);
            report.TotalSeismicBaseShearKn = Math.Round(report.TotalSeismicBaseShearKn, 1);

            // The device load check runs after the slab settings are restored, so it sees the
            // original values.
            CheckDeviceLoadCompliance(project, settings, report);

            return report;
        }
    }

}
