/*
 * Turns per-block stress ratios into summary fields, 3D hazard markers and engineering
 * recommendations. EnrichWithSummaryFields picks the largest utilization ratio of one block and
 * writes the check that produced it and a zone label onto the BlockStressResult.
 * AccumulateBlockReport adds markers for each check at 0.85 or more, locating points on the wall
 * axis through ExtractCrackAxisOnSection and offsetting them to both wall faces.
 * CheckDeviceLoadCompliance then applies project-wide and per-wall rules and adds one entry per
 * storey and wall group. Those groups read GoverningFactorName, ZoneTypeDescription and
 * MaxUtilizationRatio, so blocks must be enriched before this runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using DaltaZo.Helpers;
using DaltaZo.Models;

namespace DaltaZo.Services.StructuralAnalysis
{
    public static partial class StructuralAnalysisEngine
    {
        /// <summary>
        /// Определяет для блока максимальный коэффициент использования, определяющий фактор и расчётную зону.
        /// </summary>
        internal static void EnrichWithSummaryFields(BlockStressResult result, bool isForcedLintelZone, double forcedLintelSpanHeightMm, bool isLintelZone, bool useSpanDeflectionCalc, bool isTransferBeamKind, bool isPanelBeamKind, bool isSideColumnKind, string lintelZeroDivRecommendation)
        {
            // Compression is the first candidate, and each later check takes over only when its
            // ratio is strictly larger. On a tie the earlier check wins: compression 0.90 and
            // shear 0.90 leave compression as the governing factor. The order is compression,
            // bearing, shear, tension, then lintel bending.
            double maxUtil = result.CompressionRatio;
            string gov = IntegratedStressStrings.Common_StressComprKey;
            string zone;
            // This base zone label is kept only if compression stays governing. A forced lintel
            // zone shows its span height, and otherwise useSpanDeflectionCalc chooses between the
            // RC and pier labels.
            if (!isForcedLintelZone)
                zone = useSpanDeflectionCalc ? IntegratedStressStrings.Common_RcZone : IntegratedStressStrings.Common_PierZone;
            else
                zone = $"П-раскрытие ({forcedLintelSpanHeightMm:F0} мм)";

            // When bearing governs, the zone is replaced by the actual bearing length in
            // millimetres taken from the result.
            if (result.BearingRatio > maxUtil)
            {
                maxUtil = result.BearingRatio;
                gov = IntegratedStressStrings.Common_LocalCrushKey;
                zone = $"ШК-Опирание ({result.ActualBearingLengthMm:F0} мм)";
            }

            if (result.ShearRatio > maxUtil)
            {
                maxUtil = result.ShearRatio;
                // On the foundation course, shear is labelled with the cutting key and zone.
                // Elsewhere HasUnbondedSeamRisk chooses between the step and seam variants of both
                // the key and the zone.
                if (result.IsOnFoundationDpc)
                {
                    gov = IntegratedStressStrings.Common_CuttingKey;
                    zone = IntegratedStressStrings.Common_CutZone;
                }
                else
                {
                    gov = result.HasUnbondedSeamRisk ? IntegratedStressStrings.Common_ShearStepKey : IntegratedStressStrings.Common_ShearSeamKey;
                    zone = result.HasUnbondedSeamRisk ? IntegratedStressStrings.Common_ShearSectionZone : IntegratedStressStrings.Common_ShearZone;
                }
            }

            if (result.TensionRatio > maxUtil)
            {
                maxUtil = result.TensionRatio;
                gov = IntegratedStressStrings.Common_AdhesionKey;
                // The panel-beam flag is tested before the transfer-beam flag, so the panel zone
                // wins if both are set. When neither is set, the general tension zone is used.
                zone = isPanelBeamKind ? IntegratedStressStrings.Common_TensionBarZone : (isTransferBeamKind ? IntegratedStressStrings.Common_TensionMainlyZone : IntegratedStressStrings.Common_TensionZone);
            }

            // Lintel bending competes only inside a lintel zone. Elsewhere LintelBendingRatio is
            // ignored, however large it is.
            if (isLintelZone && result.LintelBendingRatio > maxUtil)
            {
                maxUtil = result.LintelBendingRatio;
                // Long-term deflection is named when the deflection ratio is within 5% of the
                // bending ratio and the deflection exceeds 0.5 mm. Example: bending 1.10,
                // deflection ratio 1.05 (at least 1.045) and 3 mm give the deflection key.
                // Otherwise the forced, panel and span-deflection flags pick a bending key, and
                // every non-forced, non-panel path gives the plain lintel key.
                gov = (result.DeflectionRatio >= result.LintelBendingRatio * 0.95 && result.LintelDeflectionMm > 0.5)
                    ? IntegratedStressStrings.Common_LongTermDeflKey 
                    : (isForcedLintelZone ? (isPanelBeamKind ? IntegratedStressStrings.Common_BendingPanelKey : IntegratedStressStrings.Common_BendingJumperKey) : (useSpanDeflectionCalc ? (isPanelBeamKind ? IntegratedStressStrings.Common_BendingLintelRcKey : IntegratedStressStrings.Common_BendingLintelKey) : IntegratedStressStrings.Common_BendingLintelKey));
                // When lintel bending governs, the zone text is whatever
                // lintelZeroDivRecommendation the caller passed in, not one of the fixed zone
                // labels.
                zone = lintelZeroDivRecommendation;
            }

            // The stored ratio is rounded to two decimals, for example 0.846 to 0.85. Later
            // sorting and the above-1.0 severity test use this rounded value.
            result.MaxUtilizationRatio = Math.Round(maxUtil, 2);
            result.GoverningFactorName = gov;
            result.ZoneTypeDescription = zone;
        }

        /// <summary>
        /// Проверяет рассчитанный блок на критические зоны перегрузки и размещает 
        /// 3D-маркеры (плавающие мишени в 3D-сцене) непосредственно на обнаруженных опасных точках.
        /// </summary>
        private static void AccumulateBlockReport(BuildingStructuralReport report, LineModel line, BlockModel block, BlockStressResult result, string wallMark,
            double weldZoneSleeve, double weldZoneTie, double axisStartX, double axisStartY, double axisEndX, double axisEndY,
            double xLeftSleeve, double xRightSleeve, double singleBlockHeight, bool isPierZone, double pierWidthMm,
            bool isTensionZone, double crackStartX, double crackStartZ, int crackDirectionSign,
            bool isLintelZone, bool isForcedLintelZone, double forcedLintelBearingPierMm)
        {
            // Offset from the wall axis to just outside each face: half the thickness plus 20 mm.
            // A 300 mm wall gives 170 mm.
            double w = line.Thickness * 0.5 + 20.0;
            // The midpoint between the two sleeve positions anchors the pier and lintel markers.
            double xMidSecP = (xLeftSleeve + xRightSleeve) * 0.5;
            // Blocks without a positive height fall back to the single-block height passed in by
            // the caller.
            double blockH = block.Height > 0 ? block.Height : singleBlockHeight;

            // Only the axis point and the normal components are used. The normal, scaled by w and
            // a sign, moves a point onto one face or the other.
            ExtractCrackAxisOnSection(line, xMidSecP, axisStartX, axisStartY, axisEndX, axisEndY, weldZoneSleeve, weldZoneTie,
                out Point pBasePierMarkerP, out _, out _, out double nxRP, out double nyRP);

            // Every check uses the same 0.85 trigger. Severity is CriticalFailure above 1.0 and
            // HighWarning from 0.85 to 1.0, so a ratio of 0.92 gives a warning marker.
            if (isPierZone && result.CompressionRatio >= 0.85)
            {
                // Two passes with sign -1 and +1 place one marker on each face of the wall.
                for (int a = 0; a < 2; a++)
                {
                    double currSignMark = (a == 0) ? -1.0 : 1.0;
                    double markerX = pBasePierMarkerP.X + nxRP * (w * currSignMark);
                    double markerY = pBasePierMarkerP.Y + nyRP * (w * currSignMark);
                    // A vertical marker spans the block height, inset 15 mm at the bottom and at
                    // the top.
                    report.HazardMarkers3D.Add(new CriticalHazardMarker3D
                    {
                        Kind = HazardMarkerKind.PierOverload,
                        Severity = (result.CompressionRatio > 1.0) ? StressSeverity.CriticalFailure : StressSeverity.HighWarning,
                        StartPoint = new Point3D(markerX, markerY, block.Position.Z + 15),
                        EndPoint = new Point3D(markerX, markerY, block.Position.Z + blockH - 15),
                        RadiusOrThicknessMm = 26.0,
                        Description = string.Format(IntegratedStressStrings.WrhAnalysis_MarkerPierOverloadFormat,
                            wallMark,
                            pierWidthMm,
                            result.CompressionRatio * 100.0)
                    });
                }
            }

            if (isTensionZone && result.TensionRatio >= 0.85)
            {
                // Two axis points are taken: the crack start and a point 380 mm further along in
                // crackDirectionSign's direction. Each has its own normal, which matters on curved
                // walls where the normal turns along the axis.
                ExtractCrackAxisOnSection(line, crackStartX, axisStartX, axisStartY, axisEndX, axisEndY, weldZoneSleeve, weldZoneTie,
                    out Point pSndMarkerTensileP, out _, out _, out double nxTensileP, out double nyTensileP);
                ExtractCrackAxisOnSection(line, crackStartX + crackDirectionSign * 380.0, axisStartX, axisStartY, axisEndX, axisEndY, weldZoneSleeve, weldZoneTie,
                    out Point pRcvMarkerTensileP, out _, out _, out double nxRcvP, out double nyRcvP);
                // The lower crack end is 320 mm below the crack start but never lower than 20 mm
                // above the wall base. With base 0 and crackStartZ 200, this gives 20 instead of
                // -120.
                double yTStart = Math.Max(line.BaseElevationZ + 20.0, crackStartZ - 320.0);
                for (int a = 0; a < 2; a++)
                {
                    double currSignMark = (a == 0) ? -1.0 : 1.0;
                    // Each diagonal marker runs from the crack start at crackStartZ down to the
                    // shifted point at yTStart, on its own face.
                    report.HazardMarkers3D.Add(new CriticalHazardMarker3D
                    {
                        Kind = HazardMarkerKind.DiagonalCrack,
                        Severity = (result.TensionRatio > 1.0) ? StressSeverity.CriticalFailure : StressSeverity.HighWarning,
                        StartPoint = new Point3D(
                            pSndMarkerTensileP.X + nxTensileP * (w * currSignMark),
                            pSndMarkerTensileP.Y + nyTensileP * (w * currSignMark),
                            crackStartZ),
                        EndPoint = new Point3D(
                            pRcvMarkerTensileP.X + nxRcvP * (w * currSignMark),
                            pRcvMarkerTensileP.Y + nyRcvP * (w * currSignMark),
                            yTStart),
                        RadiusOrThicknessMm = 24.0,
                        Description = string.Format(IntegratedStressStrings.WrhAnalysis_MarkerDiagCrackFormat,
                            wallMark,
                            result.TensionRatio * 100.0)
                    });
                }
            }

            // The lintel marker shares the mid-section point and normal with the pier marker, but
            // is inset only 10 mm and drawn thicker.
            if (isLintelZone && result.LintelBendingRatio >= 0.85)
            {
                for (int a = 0; a < 2; a++)
                {
                    double currSignMark = (a == 0) ? -1.0 : 1.0;
                    double markerX = pBasePierMarkerP.X + nxRP * (w * currSignMark);
                    double markerY = pBasePierMarkerP.Y + nyRP * (w * currSignMark);
                    report.HazardMarkers3D.Add(new CriticalHazardMarker3D
                    {
                        Kind = HazardMarkerKind.LintelBendingBreak,
                        Severity = (result.LintelBendingRatio > 1.0) ? StressSeverity.CriticalFailure : StressSeverity.HighWarning,
                        StartPoint = new Point3D(markerX, markerY, block.Position.Z + 10),
                        EndPoint = new Point3D(markerX, markerY, block.Position.Z + blockH - 10),
                        RadiusOrThicknessMm = 30.0,
                        Description = string.Format(IntegratedStressStrings.WrhAnalysis_MarkerLintelBendingFormat,
                            wallMark,
                            result.LintelBendingRatio * 100.0,
                            result.LintelDeflectionMm)
                    });
                }
            }

            // Shear is checked in every zone, unlike the other checks. Its marker is horizontal,
            // at the block's bottom elevation, running from the left sleeve to the right sleeve.
            if (result.ShearRatio >= 0.85)
            {
                ExtractCrackAxisOnSection(line, xLeftSleeve, axisStartX, axisStartY, axisEndX, axisEndY, weldZoneSleeve, weldZoneTie,
                    out Point pShLeftP, out _, out _, out double nxSl, out double nySl);
                ExtractCrackAxisOnSection(line, xRightSleeve, axisStartX, axisStartY, axisEndX, axisEndY, weldZoneSleeve, weldZoneTie,
                    out Point pShRightP, out _, out _, out double nxSr, out double nySr);
                // As above, e=0 and e=1 give the -1 and +1 faces.
                for (int e = 0; e < 2; e++)
                {
                    double currSignMark = (e == 0) ? -1.0 : 1.0;
                    report.HazardMarkers3D.Add(new CriticalHazardMarker3D
                    {
                        Kind = result.IsOnFoundationDpc ? HazardMarkerKind.FoundationCutShear : HazardMarkerKind.PointShearBreak,
                        Severity = (result.ShearRatio > 1.0) ? StressSeverity.CriticalFailure : StressSeverity.HighWarning,
                        StartPoint = new Point3D(pShLeftP.X + nxSl * (w * currSignMark), pShLeftP.Y + nySl * (w * currSignMark), block.Position.Z),
                        EndPoint = new Point3D(pShRightP.X + nxSr * (w * currSignMark), pShRightP.Y + nySr * (w * currSignMark), block.Position.Z),
                        RadiusOrThicknessMm = 22.0,
                        Description = result.IsOnFoundationDpc
                            ? string.Format(IntegratedStressStrings.WrhAnalysis_MarkerCutShearFormat, wallMark, result.ShearRatio * 100.0)
                            : string.Format(IntegratedStressStrings.WrhAnalysis_MarkerPointShearFormat, wallMark, block.CourseIndex + 1, result.ShearRatio * 100.0)
                    });
                }
            }

            // Bearing crush is reported only in forced lintel zones. One marker, not two, crosses
            // the wall from face to face at the top of the block, at the bearing position along
            // the axis.
            if (isForcedLintelZone && result.BearingRatio >= 0.85)
            {
                ExtractCrackAxisOnSection(line, forcedLintelBearingPierMm, axisStartX, axisStartY, axisEndX, axisEndY, weldZoneSleeve, weldZoneTie,
                    out Point pBearingMarkerP, out _, out _, out double nxBrP, out double nyBrP);
                double zTop = block.Position.Z + blockH;
                report.HazardMarkers3D.Add(new CriticalHazardMarker3D
                {
                    Kind = HazardMarkerKind.BearingCrushZone,
                    Severity = (result.BearingRatio > 1.0) ? StressSeverity.CriticalFailure : StressSeverity.HighWarning,
                    StartPoint = new Point3D(pBearingMarkerP.X - nxBrP * w, pBearingMarkerP.Y - nyBrP * w, zTop),
                    EndPoint = new Point3D(pBearingMarkerP.X + nxBrP * w, pBearingMarkerP.Y + nyBrP * w, zTop),
                    RadiusOrThicknessMm = 32.0,
                    Description = string.Format(IntegratedStressStrings.WrhAnalysis_MarkerBearingCrushFormat,
                        wallMark,
                        result.BearingRatio * 100.0,
                        result.ActualBearingLengthMm)
                });
            }
        }

        /// <summary>
        /// Валидирует соблюдение проектных норм RALMEBEX и формирует инженерные рекомендации.
        /// </summary>
        internal static void CheckDeviceLoadCompliance(ProjectDocument project, ProjectStructuralSettings settings, BuildingStructuralReport report)
        {
            // Only the walls returned here are checked, and each is matched to report data by Id
            // below.
            List<LineModel> analyzedWalls = CompileStructuralWallCollection(project);
            // The unbraced length limit tightens with seismic intensity: 14 m below 7, 12 m at 7,
            // 9 m at 8 and above.
            double maxUnbracedLimitMeters = (settings.SeismicIntensityBalls >= 8) ? 9.0 :
                                            (settings.SeismicIntensityBalls == 7 ? 12.0 : 14.0);

            // The block size is 900 mm from intensity 7 upward and 600 mm below that. Here it
            // serves only as the minimum corner pier width and the shift in the advice text.
            double singleBlockHeightMm = settings.SeismicIntensityBalls >= 7 ? 900.0 : 600.0;

            // Torsion is flagged only from intensity 7 upward, when the stiffness eccentricity
            // exceeds 1.2 m.
            if (settings.SeismicIntensityBalls >= 7 && report.PlanTorsionEccentricityMeters > 1.2)
            {
                report.Recommendations.Add(new EngineeringRecommendation
                {
                    Severity = StressSeverity.HighWarning,
                    LocationTitle = $"Эксцентриситет жесткостей: {report.PlanTorsionEccentricityMeters:F2} м",
                    ProblemDescription = IntegratedStressStrings.WrhAnalysis_TorsionHighWarn,
                    ActionAdvice = IntegratedStressStrings.WrhAnalysis_TorsionAdvice
                });
            }

            // Rules below can add several recommendations for the same wall, one per triggered
            // condition.
            foreach (LineModel analyzedWall in analyzedWalls)
            {
                // A wall without spatial metrics is skipped entirely, so none of the per-wall
                // rules run for it.
                if (!report.WallSpatialData.TryGetValue(analyzedWall.Id, out WallSpatialMetrics worstSpatialMetric)) continue;

                // The mark is used when it has visible text; blank or whitespace marks use the
                // fallback string instead.
                string wAlias = !string.IsNullOrWhiteSpace(analyzedWall.Mark) ? analyzedWall.Mark : IntegratedStressStrings.ProjectCompliance_WallFallbackFormat;
                // The arc tag is appended only when the alias does not already contain the arc
                // word, compared case-insensitively, so it is not repeated.
                if (analyzedWall.IsArc && !wAlias.Contains(IntegratedStressStrings.ProjectCompliance_ArcWord, StringComparison.OrdinalIgnoreCase)) wAlias += IntegratedStressStrings.ProjectCompliance_ArcTag;

                // An arc is tight when its radius is under three wall thicknesses; a 300 mm wall
                // triggers below 900 mm. It is reported only with foam joints or with fiberglass
                // bed-joint rebar in use.
                if (analyzedWall.TryGetArcMetrics(out ArcCircleMetrics arcMetrics) && arcMetrics.Radius < analyzedWall.Thickness * 3.0)
                {
                    if (settings.JointType == MortarJointType.PolyurethaneFoam || (settings.HorizontalRebarRule != BedJointRebarRule.None && settings.HorizontalRebarKind == RebarMaterialKind.FiberglassComposite))
                    {
                        report.Recommendations.Add(new EngineeringRecommendation
                        {
                            Severity = StressSeverity.HighWarning,
                            LocationTitle = string.Format(IntegratedStressStrings.ProjectCompliance_ArcTooTightFormat, wAlias, arcMetrics.Radius),
                            ProblemDescription = IntegratedStressStrings.ProjectCompliance_ArcTooTightProblem,
                            ActionAdvice = IntegratedStressStrings.ProjectCompliance_ArcTooTightAdvice
                        });
                    }
                }

                // Free ends take precedence: when any exist, the unbraced-length rule is not
                // checked for that wall. That rule is also never applied to arc walls.
                if (worstSpatialMetric.FreeEndsCount > 0)
                {
                    report.Recommendations.Add(new EngineeringRecommendation
                    {
                        Severity = StressSeverity.HighWarning,
                        LocationTitle = string.Format(IntegratedStressStrings.ProjectCompliance_FreeEndsFormat, wAlias, worstSpatialMetric.FreeEndsCount),
                        ProblemDescription = IntegratedStressStrings.ProjectCompliance_FreeEndsProblem,
                        ActionAdvice = IntegratedStressStrings.ProjectCompliance_FreeEndsAdvice
                    });
                }
                else if (worstSpatialMetric.MaxUnbracedLengthMeters > maxUnbracedLimitMeters && !analyzedWall.IsArc)
                {
                    report.Recommendations.Add(new EngineeringRecommendation
                    {
                        Severity = StressSeverity.HighWarning,
                        LocationTitle = string.Format(IntegratedStressStrings.ProjectCompliance_UnbracedFormat, wAlias, worstSpatialMetric.MaxUnbracedLengthMeters),
                        ProblemDescription = string.Format(IntegratedStressStrings.ProjectCompliance_UnbracedProblemFormat, maxUnbracedLimitMeters),
                        ActionAdvice = IntegratedStressStrings.ProjectCompliance_UnbracedAdvice
                    });
                }

                // A warning needs two or more unbonded corner courses, so a single one is not
                // reported.
                if (worstSpatialMetric.UnbondedCornerCoursesCount >= 2)
                {
                    report.Recommendations.Add(new EngineeringRecommendation
                    {
                        Severity = StressSeverity.HighWarning,
                        LocationTitle = wAlias + IntegratedStressStrings.ProjectCompliance_UnbondedPierSuffix,
                        ProblemDescription = IntegratedStressStrings.ProjectCompliance_UnbondedProblem,
                        ActionAdvice = IntegratedStressStrings.ProjectCompliance_UnbondedAdvice
                    });
                }

                // Perforation must be strictly above 55%; exactly 55% passes.
                if (worstSpatialMetric.PerforationPercent > 55.0)
                {
                    report.Recommendations.Add(new EngineeringRecommendation
                    {
                        Severity = StressSeverity.HighWarning,
                        LocationTitle = string.Format(IntegratedStressStrings.ProjectCompliance_PerforationFormat, wAlias, worstSpatialMetric.PerforationPercent),
                        ProblemDescription = IntegratedStressStrings.ProjectCompliance_PerforationProblem,
                        ActionAdvice = IntegratedStressStrings.ProjectCompliance_PerforationAdvice
                    });
                }

                // A corner pier narrower than the intensity-dependent block size is flagged, with
                // that size written into the problem and advice texts.
                if (worstSpatialMetric.MinCornerPierWidthMm < singleBlockHeightMm)
                {
                    report.Recommendations.Add(new EngineeringRecommendation
                    {
                        Severity = StressSeverity.HighWarning,
                        LocationTitle = string.Format(IntegratedStressStrings.ProjectCompliance_NarrowPierFormat, wAlias, worstSpatialMetric.MinCornerPierWidthMm),
                        ProblemDescription = $"Ширина простенка меньше минимального размера стенового полублока {singleBlockHeightMm:F0} мм. Блочная перевязка невозможна.",
                        ActionAdvice = $"Сдвиньте дверной проём минимум на {singleBlockHeightMm:F0} мм, используйте проём шириной 1200/1400/1500 мм или поставьте усиленную скрытую перемычку с опиранием 210 мм."
                    });
                }

                double lintelHeadroomMmValue = worstSpatialMetric.MinLintelHeadroomMm;
                // Zero or negative headroom is skipped, so only a positive value under 180 mm
                // raises the warning.
                if (lintelHeadroomMmValue > 0.0 && lintelHeadroomMmValue < 180.0)
                {
                    report.Recommendations.Add(new EngineeringRecommendation
                    {
                        Severity = StressSeverity.HighWarning,
                        LocationTitle = string.Format(IntegratedStressStrings.ProjectCompliance_NarrowLintelHeadroomFormat, wAlias, worstSpatialMetric.MinLintelHeadroomMm),
                        ProblemDescription = IntegratedStressStrings.ProjectCompliance_NarrowLintelHeadroomProblem,
                        ActionAdvice = IntegratedStressStrings.ProjectCompliance_NarrowLintelHeadroomAdvice
                    });
                }
            }

            // Foam joints at intensity 8 or more are raised as CriticalFailure, not as a warning.
            if (settings.JointType == MortarJointType.PolyurethaneFoam && settings.SeismicIntensityBalls >= 8)
            {
                report.Recommendations.Add(new EngineeringRecommendation
                {
                    Severity = StressSeverity.CriticalFailure,
                    LocationTitle = string.Format(IntegratedStressStrings.ProjectCompliance_FoamHighBallsFormat, settings.SeismicIntensityBalls),
                    ProblemDescription = IntegratedStressStrings.ProjectCompliance_FoamHighBallsProblem,
                    ActionAdvice = IntegratedStressStrings.ProjectCompliance_FoamHighBallsAdvice
                });
            }

            if (settings.EnableSeismicBeltInUBlocks)
            {
                // Belt rebar counts as composite either by its kind or by a modulus below 100000
                // MPa. A bar given 50000 MPa is flagged even if its kind is something else.
                bool isComp = settings.BeltRebarKind == RebarMaterialKind.FiberglassComposite || settings.BeltRebarElasticModulusMPa < 100000.0;
                if (isComp)
                {
                    report.Recommendations.Add(new EngineeringRecommendation
                    {
                        Severity = StressSeverity.HighWarning,
                        LocationTitle = IntegratedStressStrings.ProjectCompliance_CompositeBeltTitle,
                        ProblemDescription = string.Format(IntegratedStressStrings.ProjectCompliance_CompositeBeltProblemFormat, settings.BeltRebarName, settings.BeltRebarElasticModulusMPa),
                        ActionAdvice = IntegratedStressStrings.ProjectCompliance_CompositeBeltAdvice
                    });
                }
            }

            // A missing belt is critical when intensity is 7 or more, or when the slab is
            // monolithic concrete or hollow-core, whatever the intensity.
            if (!settings.EnableSeismicBeltInUBlocks && (settings.SeismicIntensityBalls >= 7 || settings.SlabType == FloorSlabType.MonolithicConcrete ||
                settings.SlabType == FloorSlabType.HollowCoreSlabs))
            {
                report.Recommendations.Add(new EngineeringRecommendation
                {
                    Severity = StressSeverity.CriticalFailure,
                    LocationTitle = IntegratedStressStrings.ProjectCompliance_MissingBeltTitle,
                    ProblemDescription = IntegratedStressStrings.ProjectCompliance_MissingBeltProblem,
                    ActionAdvice = IntegratedStressStrings.ProjectCompliance_MissingBeltAdvice
                });
            }

            // A row is left out only when its governing key is the simplified one and its zone is
            // the non-seismic one, both compared case-insensitively. The remaining rows are
            // grouped by the pair of storey name and wall mark.
            IEnumerable<IGrouping<(string S, string W), BlockStressResult>> groupedComplianceResults = report.BlockResults.Values
                .Where(static r => !(string.Equals(r.GoverningFactorName, IntegratedStressStrings.Common_SimplifiedKey, StringComparison.OrdinalIgnoreCase) &&
                                     string.Equals(r.ZoneTypeDescription, IntegratedStressStrings.Common_NonSeismicZone, StringComparison.OrdinalIgnoreCase)))
                .GroupBy(static r => (r.StoreyName, r.WallMark));

            // This gives one recommendation per storey and wall, worst group first. Only groups
            // whose worst block is HighWarning or worse (ratio 0.70 and up, as WarningBlocksCount)
            // are listed.
            foreach (IGrouping<(string S, string W), BlockStressResult> worstGroupRows in groupedComplianceResults.Where(static g => g.Max(static r => r.Severity) >= StressSeverity.HighWarning).OrderByDescending(static g => g.Max(static r => r.MaxUtilizationRatio)))
            {
                // Descending order and First pick the block with the highest rounded ratio in the
                // group. On equal ratios the earlier block is kept, because LINQ ordering is
                // stable.
                BlockStressResult topFailureRowZ = worstGroupRows.OrderByDescending(static r => r.MaxUtilizationRatio).First();
                // Guarded patterns are used because the keys are compared as values, not matched
                // as constants. Keys with no arm, such as the bending keys chosen in
                // EnrichWithSummaryFields, get the default advice.
                string perfAdvice = topFailureRowZ.GoverningFactorName switch
                {
                    var g when g == IntegratedStressStrings.Common_LocalCrushKey => string.Format(IntegratedStressStrings.ProjectCompliance_LocalCrushAdviceFormat, topFailureRowZ.ActualBearingLengthMm),
                    var g when g == IntegratedStressStrings.Common_StressComprKey => string.Format(IntegratedStressStrings.ProjectCompliance_BucklingAdviceFormat, topFailureRowZ.BucklingPhi, topFailureRowZ.EccentricityFactor),
                    var g when g == IntegratedStressStrings.Common_CuttingKey => IntegratedStressStrings.ProjectCompliance_CuttingAdvice,
                    var g when g == IntegratedStressStrings.Common_ShearStepKey || g == IntegratedStressStrings.Common_ShearSeamKey => IntegratedStressStrings.ProjectCompliance_ShearAdvice,
                    var g when g == IntegratedStressStrings.Common_AdhesionKey => IntegratedStressStrings.ProjectCompliance_AdhesionAdvice,
                    var g when g == IntegratedStressStrings.Common_LongTermDeflKey => string.Format(IntegratedStressStrings.ProjectCompliance_LongTermDeflAdviceFormat, topFailureRowZ.LintelDeflectionMm, topFailureRowZ.AllowableDeflectionMm),
                    _ => IntegratedStressStrings.ProjectCompliance_ReroutAdvice
                };

                // Severity comes from the rounded ratio, so 1.004, stored as 1.0, gives
                // HighWarning rather than CriticalFailure. The block number is shown one-based,
                // CourseIndex + 1.
                report.Recommendations.Add(new EngineeringRecommendation
                {
                    Severity = topFailureRowZ.MaxUtilizationRatio > 1.0 ? StressSeverity.CriticalFailure : StressSeverity.HighWarning,
                    LocationTitle = $"{topFailureRowZ.WallMark} — блок №{topFailureRowZ.Block.CourseIndex + 1}, {topFailureRowZ.ZoneTypeDescription}",
                    ProblemDescription = string.Format(IntegratedStressStrings.ProjectCompliance_GovProblemFormat,
                        topFailureRowZ.MaxUtilizationRatio * 100.0, topFailureRowZ.GoverningFactorName, GetStressLevelDescriptor(topFailureRowZ)),
                    ActionAdvice = perfAdvice
                });
            }

            // Every group that reaches the threshold above adds an entry, so this normal-margin
            // entry appears only when no rule fired and no group reaches HighWarning.
            if (report.Recommendations.Count == 0)
            {
                // The text reports the building-wide maximum ratio as a percentage with one
                // decimal, plus the maximum foundation pressure in kPa, both read from the report.
                report.Recommendations.Add(new EngineeringRecommendation
                {
                    Severity = StressSeverity.NormalWorking,
                    LocationTitle = IntegratedStressStrings.WrhAnalysis_NormMarginLocation,
                    ProblemDescription = $"Все элементы соблюдают регламент СП 15.13330 по типам «Кладка», «Узел», «Бетон», «Грунт». " +
                                         $"Максимальный коэффициент использования: {report.MaxBuildingUtilizationRatio * 100.0:F1}% (Опасность сдвига на полублоке = {report.MaxFoundationPressureKPa:F1} кПа).",
                    ActionAdvice = IntegratedStressStrings.WrhAnalysis_NormMarginAdvice
                });
            }
        }
    }
}
