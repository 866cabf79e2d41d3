/*
 * Computes the reinforcement and joint-material takeoff for a project and fills one
 * RebarAndMortarSummary with both 3D rebar segments and totals. The entry method gathers the wall
 * lines once, de-duplicated by Id. For each wall it derives a shifted start point, a unit chord
 * direction and a perpendicular, and passes them to helpers for lintels, bed-joint rebar and the
 * top seismic belt. Those helpers place points through GetRebarOffsetPolylinePath and add raw
 * lengths and counts to the shared summary. Only after every line is processed are meters
 * converted to weights, rounded, and turned into an angle profile name and mortar or foam
 * quantities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DaltaZo.Models;
using DaltaZo.Helpers;
using DaltaZo.Services.Cad2D;
using DaltaZo.Constants;

namespace DaltaZo.Services.Rendering3D
{
    /// <summary>
    /// Генератор системы армирования здания: кладочная арматура в горизонтальных швах,
    /// стальные перемычки над проемами, сейсмический пояс из продольных стержней с замкнутыми хомутами, расход раствора или пены.
    /// </summary>
    public static class RebarLayoutGenerator
    {
        /// <summary>
        /// Returns an empty summary for a null project or a project without lines. Otherwise every
        /// total is accumulated unrounded across all walls and rounded once at the end, so partial
        /// sums never lose precision.
        /// </summary>
        public static RebarAndMortarSummary GenerateProjectRebar(ProjectDocument project)
        {
            var result = new RebarAndMortarSummary();
            if (project == null) return result;

            // Missing settings or blocks are replaced by defaults, so the rest of the method never
            // null-checks them.
            var settings = project.StructuralSettings ?? new ProjectStructuralSettings();
            var lines = GetProjectLines(project);
            if (lines.Count == 0) return result;

            var blocks = project.Blocks ?? new System.Collections.ObjectModel.ObservableCollection<BlockModel>();
            var contourAnalysis = ClosedContourAreaService.GetCachedOrAnalyze(project);
            var catalog = StructuralCatalogService.Instance;
            // A catalog rebar is chosen by explicit Id first, then by the first entry whose
            // diameter is within 0.5 mm of the configured one. If neither matches, the weight
            // below is computed from the diameter instead.
            var horRebarMat = catalog.Rebars.FirstOrDefault(x => settings.HorizontalRebarId.HasValue && x.Id == settings.HorizontalRebarId.Value) ?? catalog.Rebars.FirstOrDefault(x => Math.Abs(x.DiameterMm - settings.HorizontalRebarDiameterMm) < 0.5);
            var beltRebarMat = catalog.Rebars.FirstOrDefault(x => settings.BeltLongitudinalRebarId.HasValue && x.Id == settings.BeltLongitudinalRebarId.Value) ?? catalog.Rebars.FirstOrDefault(x => Math.Abs(x.DiameterMm - settings.BeltRebarDiameterMm) < 0.5);
            var mortarMat = catalog.Mortars.FirstOrDefault(x => settings.SelectedMortarId.HasValue && x.Id == settings.SelectedMortarId.Value);

            double horKgPerMeter = horRebarMat?.WeightKgPerMeter ?? GetRebarWeightKgPerMeter(settings.HorizontalRebarDiameterMm, settings.HorizontalRebarKind);
            double beltLongKgPerMeter = beltRebarMat?.WeightKgPerMeter ?? GetRebarWeightKgPerMeter(settings.BeltRebarDiameterMm, settings.BeltRebarKind);
            // Stirrup weight is always computed as ribbed steel from its diameter, without a
            // catalog lookup.
            double beltStirKgPerMeter = GetRebarWeightKgPerMeter(settings.BeltStirrupDiameterMm, RebarMaterialKind.SteelRibbed);

            // Наибольшая ширина проема со стальной перемычкой для выбора профиля уголка
            double maxOpeningWidthWireframe = 0.0;

            foreach (var line in lines)
            {
                // Railings and lines without both nodes carry no masonry reinforcement.
                if (line.IsBalconyRailing || line.StartNode == null || line.EndNode == null) continue;
                bool isArc = line.TryGetArcMetrics(out var metrics);
                double dx = line.EndNode.X - line.StartNode.X;
                double dy = line.EndNode.Y - line.StartNode.Y;
                double chordLength = Math.Sqrt(dx * dx + dy * dy);
                double totalLength = isArc ? metrics.ArcLength : chordLength;
                // Walls of 50 mm or less, or with a near-zero chord, are skipped. This also keeps
                // the division by chordLength below away from zero.
                if (totalLength <= 50.0 || chordLength <= 1.0) continue;

                // After normalising, (dx, dy) is the unit chord direction and (tx, ty) is
                // perpendicular to it. Every helper measures distance u along the first and
                // offsets along the second.
                dx /= chordLength;
                dy /= chordLength;
                double tx = dy;
                double ty = -dx;

                int wallInward = contourAnalysis.GetWallInwardSign(line.Id);

                // Shifts the reference line from the drawn edge to the wall centre. For example,
                // an Exterior wall 300 mm thick with inward sign +1 gives cut = 150, moving the
                // start point 150 mm along (tx, ty). Centre alignment needs no shift.
                double cut = line.Alignment switch
                {
                    BlockAlignment.Exterior => wallInward * (line.Thickness / 2.0),
                    BlockAlignment.Interior => -wallInward * (line.Thickness / 2.0),
                    _ => 0.0
                };

                double nodeX = line.StartNode.X + tx * cut;
                double nodeY = line.StartNode.Y + ty * cut;
                double zBase = line.BaseElevationZ;
                // Falls back to project constants when the line has no positive course height or
                // count.
                double unitH = line.UnitCourseHeight > 0 ? line.UnitCourseHeight : ProjectConstants.CourseHeight;
                int courses = line.CourseCount > 0 ? line.CourseCount : ProjectConstants.DefaultCourseCount;

                double wallTh = line.Thickness / 1000.0;
                // For arcs, the length is measured on the arc offset by cut, not on the drawn arc.
                double totalLength_m = (isArc ? metrics.GetOffsetArcLength(cut) : totalLength) / 1000.0;
                
                // Площадь швов с коэффициентом запаса 1.25
                result.TotalJointAreaM2 += totalLength_m * wallTh * courses * 1.25;

                // --- ПЕРЕМЫЧКИ НАД ПРОЕМАМИ ---
                if (line.Openings != null && line.Openings.Count > 0)
                {
                    // maxOpeningWidthWireframe is passed by ref so the widest lintelled opening
                    // across all walls drives the single profile name chosen after the loop.
                    AccumulateRebarSteelAngleLintels(result, line, isArc, metrics, cut, nodeX, nodeY, dx, dy, tx, ty, totalLength, zBase, unitH, courses, settings, blocks, ref maxOpeningWidthWireframe);
                }

                // --- КЛАДОЧНАЯ АРМАТУРА В ГОРИЗОНТАЛЬНЫХ ШВАХ ---
                int rowsPerCourse = Math.Clamp(settings.HorizontalRebarCountPerRow, 1, 4);
                // Bars stay at most 70 mm from each face, and closer on thin walls. For example, a
                // 300 mm wall gives min(70, 66) = 66 mm.
                double barInset = Math.Min(70.0, line.Thickness * 0.22);

                // Only joints on top of courses 0 to courses-2 are visited, so the top of the last
                // course gets no bed-joint rebar here.
                for (int c = 0; c < courses - 1; c++)
                {
                    double cMinZ = line.GetCourseAbsoluteBottomZ(c);
                    double cH = line.GetCourseHeight(c);
                    double cMaxZ = cMinZ + cH;
                    double cLocalMin = cMinZ - zBase;
                    double cLocalMax = cMaxZ - zBase;
                    // Settings decide per course whether the whole joint is reinforced. Otherwise
                    // only the sill-joint rule below can add bars.
                    bool isBedConstant = settings.IsCourseBedJointReinforced(c, courses);

                    if (isBedConstant)
                    {
                        // Арматура по армируемому горизонтальному шву в обход проемов
                        var spans = GetClearHorizontalSpans(line, totalLength, cLocalMax);
                        foreach (var span in spans)
                        {
                            double u0 = span.Start;
                            double u1 = span.End;

                            // Calls the private overload of the same name, which lays
                            // rowsPerCourse parallel bars at the top of the course between u0 and
                            // u1.
                            GenerateProjectRebar(result, isArc, metrics, cut, nodeX, nodeY, dx, dy, tx, ty, line.Thickness, barInset, rowsPerCourse, u0, u1, cMaxZ, settings.HorizontalRebarDiameterMm, settings.HorizontalRebarKind, $"Перечный шов Ряда {c + 1}");
                        }
                    }
                    else
                    {
                        // Арматура только в подоконном шве с выпуском за грани проема
                        if (settings.HorizontalRebarRule == BedJointRebarRule.SillsAndFirstOnly && line.Openings != null)
                        {
                            foreach (var op in line.Openings)
                            {
                                // Picks the course whose top reaches the sill level. For example,
                                // a sill at 900 with a course spanning local 750 to 1000 matches
                                // because 750 < 899.9 and 1000 >= 899.9.
                                if (op.Elevation > 0.1 && cLocalMin < op.Elevation - 0.1 && cLocalMax >= op.Elevation - 0.1)
                                {
                                    // Выпуск за грани проема на SillRebarExtensionMm в каждую сторону; проемы от пола (двери) не учитываются
                                    double u0 = Math.Max(0, op.DistanceFromStart - settings.SillRebarExtensionMm);
                                    // The extended run is clamped to the wall, so an opening near
                                    // an end yields a shorter bar.
                                    double u1 = Math.Min(totalLength, op.DistanceFromStart + op.Width + settings.SillRebarExtensionMm);

                                    if (u1 - u0 > 100.0)
                                    {
                                        // Sill bars are laid 15 mm below the course top instead of
                                        // at it.
                                        GenerateProjectRebar(result, isArc, metrics, cut, nodeX, nodeY, dx, dy, tx, ty, line.Thickness, barInset, rowsPerCourse, u0, u1, cMaxZ - 15.0, settings.HorizontalRebarDiameterMm, settings.HorizontalRebarKind, $"Подоконный шов под проемом Ряда {c + 1}");
                                    }
                                }
                            }
                        }
                    }
                }

                // --- СЕЙСМИЧЕСКИЙ ПОЯС ИЗ РАБОЧИХ ПРОДОЛЬНЫХ СТЕРЖНЕЙ И ЗАМКНУТЫХ ХОМУТОВ В П-ОБРАЗНЫХ БЛОКАХ ---
                if (settings.EnableSeismicBeltInUBlocks && courses >= 1)
                {
                    // The belt runs the full wall length inside the top course.
                    int lastC = courses - 1;
                    double bH = line.GetCourseHeight(lastC);
                    double bMinZ = line.GetCourseAbsoluteBottomZ(lastC);
                    string pathName = isArc ? "Сейсмический пояс (дуга)" : "Сейсмический армопояс";
                    GenerateSeismicBelt(result, isArc, metrics, cut, nodeX, nodeY, dx, dy, tx, ty, line.Thickness, 0.0, totalLength, bMinZ, bH, settings, pathName);
                }
            }

            // Bed-rebar meters already include the 12% lap added per segment. Weight is taken from
            // the rounded meters.
            result.BedRebarTotalMeters = Math.Round(result.BedRebarTotalMeters, 1);
            result.BedRebarTotalWeightKg = Math.Round(result.BedRebarTotalMeters * horKgPerMeter, 1);

            if (settings.CutGroovesForBedRebar)
            {
                // Dividing by 1.12 removes the lap allowance, so groove length follows the net bar
                // run.
                result.GrooveCuttingTotalMeters = Math.Round(result.BedRebarTotalMeters / 1.12, 1);
            }

            result.BeltMainRebarTotalMeters = Math.Round(result.BeltMainRebarTotalMeters, 1);
            // Belt longitudinal meters also carry the 12% lap added in GenerateSeismicBelt.
            result.BeltMainRebarWeightKg = Math.Round(result.BeltMainRebarTotalMeters * beltLongKgPerMeter, 1);

            result.BeltStirrupTotalMeters = Math.Round(result.BeltStirrupTotalMeters, 1);
            result.BeltStirrupWeightKg = Math.Round(result.BeltStirrupTotalMeters * beltStirKgPerMeter, 1);

            result.SteelAngleTotalMeters = Math.Round(result.SteelAngleTotalMeters, 1);
            // Angle weight is accumulated per segment with a width-dependent kg/m, so it is only
            // rounded here.
            result.SteelAngleTotalWeightKg = Math.Round(result.SteelAngleTotalWeightKg, 1);

            // Uses the same 2400 and 1500 mm width thresholds as the per-opening kg/m choice in
            // AccumulateRebarSteelAngleLintels.
            result.SteelAngleProfileName = maxOpeningWidthWireframe >= 2400.0 ? "Уголок 125x10 мм" :
                                           (maxOpeningWidthWireframe >= 1500.0 ? "Уголок 100x8 мм" : "Уголок 75x6 мм");

            result.SeismicBeltConcreteVolumeM3 = Math.Round(result.SeismicBeltConcreteVolumeM3, 2);
            result.TotalJointAreaM2 = Math.Round(result.TotalJointAreaM2, 1);

            if (settings.JointType == MortarJointType.PolyurethaneFoam)
            {
                // Uses 40 m per can unless the selected mortar gives a positive yield.
                double footageMPerCan = mortarMat?.FoamMetersPerCan > 0 ? mortarMat.FoamMetersPerCan : 40.0;
                double actualMeters = result.TotalJointAreaM2 * 7.5;
                // Any measurable foam length rounds up to at least one can. For example, 10 m² ×
                // 7.5 = 75 m at 40 m per can gives 2 cans.
                result.PolyurethaneFoamCans = actualMeters > 0.01 ? Math.Max(1, (int)Math.Ceiling(actualMeters / footageMPerCan)) : 0;
            }
            else
            {
                // Catalog consumption wins when positive. Otherwise it is 18 kg/m² for cement-sand
                // and 3.5 kg/m² for other joint types. For example, 10 m² of cement-sand gives 180
                // kg and ceil(7.2) = 8 bags.
                double consumptionKg = mortarMat != null && mortarMat.ConsumptionPerM2Kg > 0 ? mortarMat.ConsumptionPerM2Kg : (settings.JointType == MortarJointType.CementSand ? 18.0 : 3.5);
                result.MortarTotalKg = Math.Round(result.TotalJointAreaM2 * consumptionKg, 0);
                result.MortarBags25Kg = (int)Math.Ceiling(result.MortarTotalKg / 25.0);
            }

            return result;
        }

        // --- ПЕРЕМЫЧКИ НАД ПРОЕМАМИ СТЕНЫ ---
        private static void AccumulateRebarSteelAngleLintels(RebarAndMortarSummary result, LineModel line, bool isArc, ArcCircleMetrics metrics, double cut, double nodeX, double nodeY, double dx, double dy, double tx, double ty, double totalLength, double zBase, double unitH, int courses, ProjectStructuralSettings settings, IList<BlockModel> blocksCollection, ref double maxOpeningWidthWireframe)
        {
            // Support blocks are searched only among blocks whose parent is this wall. A wall with
            // no blocks gets no lintels at all.
            var lineBlocks = blocksCollection.Where(b => b.ParentLineId == line.Id).ToList();
            if (lineBlocks.Count == 0) return;

            // This is the bottom of the top course, used to tell whether an opening head coincides
            // with the seismic belt.
            double topC = line.GetCourseAbsoluteBottomZ(courses - 1);

            foreach (var op in line.Openings)
            {
                double absZ0 = zBase + op.Elevation + op.Height;
                double u0_default = op.DistanceFromStart;
                double u1_default = op.DistanceFromStart + op.Width;

                // A support block sits within 0.45 course height of the opening head and overlaps
                // the opening span. Arc walls test by angular extent and straight walls by
                // projected length.
                var supportBlocks = lineBlocks.Where(b => Math.Abs(b.Position.Z - absZ0) <= unitH * 0.45
                    && (isArc
                        ? IsBlockCenterWithinArcRange(metrics, b, u0_default, u1_default)
                        : IsBlockBoundsWithinLineRange(line, dx, dy, b, u0_default, u1_default))).ToList();
                if (supportBlocks.Count == 0) continue;

                if (isArc)
                {
                    bool anyUBlock = supportBlocks.Any(b => b.IsReinforced && b.Role == BlockRole.UShapeBelt);
                    // On arcs, reinforced U-belt blocks over the opening get their own belt
                    // segment. When the head is within 15 mm of the top course and the seismic
                    // belt is enabled, the top belt already covers it.
                    if (anyUBlock && !(settings.EnableSeismicBeltInUBlocks && Math.Abs(absZ0 - topC) <= 15.0))
                    {
                        // Над проемом в дуге армированный пояс в П-образных блоках, если он не совпадает с верхним сейсмическим поясом
                        double overlap = ProjectConstants.LintelSupportOverlap;
                        double u0 = Math.Max(0, u0_default - overlap);
                        double u1 = Math.Min(totalLength, u1_default + overlap);
                        // The belt height comes from the first support block, or the course height
                        // if that block has none.
                        double h = supportBlocks[0].Height > 0.0 ? supportBlocks[0].Height : unitH;
                        GenerateSeismicBelt(result, true, metrics, cut, nodeX, nodeY, dx, dy, tx, ty, line.Thickness, u0, u1, absZ0, h, settings, "Сталеуголок на кромке откоса");
                        continue;
                    }
                }

                // A reinforced block counts as its own support. On straight walls, so does one at
                // least 150 mm longer than the opening.
                bool hasOwnSupport = supportBlocks.Any(b => b.IsReinforced || (!isArc && b.Length >= op.Width + 150.0));

                // Steel angles are added only for Ralmebex walls without their own support.
                if (line.BlockSystem == WallBlockSystem.Ralmebex && !hasOwnSupport)
                {
                    // The overlap onto each jamb grows from 200 to 250 mm for openings 2000 mm or
                    // wider. For example, a 1200 mm opening at 1000 gives a run from 800 to 2400.
                    double overlap = op.Width >= 2000.0 ? 250.0 : 200.0;
                    double u0 = Math.Max(0, u0_default - overlap);
                    double u1 = Math.Min(totalLength, u1_default + overlap);
                    double span_m = (u1 - u0) / 1000.0;

                    // Runs of 0.4 m or less after clamping to the wall get no angle.
                    if (span_m <= 0.4) continue;

                    maxOpeningWidthWireframe = Math.Max(maxOpeningWidthWireframe, op.Width);

                    // Each angle lies 25 mm inside its face of the wall.
                    double inset = line.Thickness / 2.0 - 25.0;
                    double kgPerMeter = op.Width >= 2400.0 ? 19.1 : (op.Width >= 1500.0 ? 12.2 : 6.9);

                    // One angle per face, so each lintelled opening adds two to
                    // SteelAngleLintelsCount.
                    foreach (double sideSign in new[] { -1.0, 1.0 })
                    {
                        // Arc angles are split into pieces of at most 320 mm and at most 6° of
                        // arc.
                        List<Point> offsetCenterPath = GetRebarOffsetPolylinePath(isArc, metrics, cut, nodeX, nodeY, dx, dy, tx, ty, u0, u1, sideSign * inset, 320.0);
                        for (int s = 0; s < offsetCenterPath.Count - 1; s++)
                        {
                            var seg = new RebarSegment3D
                            {
                                Start = new System.Windows.Media.Media3D.Point3D(offsetCenterPath[s].X, offsetCenterPath[s].Y, absZ0 + 12.0),
                                End = new System.Windows.Media.Media3D.Point3D(offsetCenterPath[s + 1].X, offsetCenterPath[s + 1].Y, absZ0 + 12.0),
                                DiameterMm = 18.0,
                                IsSteelAngleLintel = true,
                                ZoneDescription = isArc ? $"Острая стальная перемычка арки/радиуса (~{span_m:F1} м)" : $"Острая стальная перемычка проема (~{span_m:F1} м)"
                            };
                            result.Segments3D.Add(seg);
                            result.SteelAngleTotalMeters += seg.LengthMeters;
                            result.SteelAngleTotalWeightKg += seg.LengthMeters * kgPerMeter;
                        }
                        result.SteelAngleLintelsCount++;
                    }
                }
            }
        }

        private static void GenerateSeismicBelt(RebarAndMortarSummary result, bool isArc, ArcCircleMetrics metrics, double cut, double nodeX, double nodeY, double dx, double dy, double tx, double ty, double lineThickness, double u0, double u1, double zMin, double beltH, ProjectStructuralSettings settings, string zoneName)
        {
            // Spans of 80 mm or less produce no belt, stirrups or concrete.
            double length = u1 - u0;
            if (length <= 80.0) return;

            // Сечение пояса: половина толщины стены (не менее 120 мм) на 0.65 высоты ряда (не менее 140 мм), по верху ряда
            double beltWidthX = Math.Max(120.0, lineThickness * 0.5);
            double beltThicknessY = Math.Max(140.0, beltH * 0.65);
            // The belt's top is aligned with the course top. For example, a 250 mm course on a 300
            // mm wall gives a 150 × 162.5 section centred at zMin + 168.75.
            double centerZ = zMin + (beltH - beltThicknessY) + beltThicknessY / 2.0;

            double protectiveOffset = 25.0;
            // Bars keep 25 mm cover from the belt faces but never come closer than 20 mm to the
            // belt axis. In the example above, inset is 50 and insetY is 56.25.
            double inset = Math.Max(20.0, beltWidthX / 2.0 - protectiveOffset);
            double insetY = Math.Max(20.0, beltThicknessY / 2.0 - protectiveOffset);

            // 1. Рабочие продольные стержни внутри пояса
            var rebarConfigs = settings.BeltLongitudinalBarCount >= 4
                ? new[] { (-inset, -insetY), (inset, -insetY), (-inset, insetY), (inset, insetY) } // 4 угла
                : new[] { (-inset, 0.0), (inset, 0.0) }; // два стержня по оси пояса

            // Each bar is offset horizontally by offsetX from the wall reference and vertically by
            // offsetY from the belt centre.
            foreach (var (offsetX, offsetY) in rebarConfigs)
            {
                List<Point> rebarOffsetCenterPath = GetRebarOffsetPolylinePath(isArc, metrics, cut, nodeX, nodeY, dx, dy, tx, ty, u0, u1, offsetX, 340.0);
                double z = centerZ + offsetY;
                for (int s = 0; s < rebarOffsetCenterPath.Count - 1; s++)
                {
                    var seg = new RebarSegment3D
                    {
                        Start = new System.Windows.Media.Media3D.Point3D(rebarOffsetCenterPath[s].X, rebarOffsetCenterPath[s].Y, z),
                        End = new System.Windows.Media.Media3D.Point3D(rebarOffsetCenterPath[s + 1].X, rebarOffsetCenterPath[s + 1].Y, z),
                        DiameterMm = settings.BeltRebarDiameterMm,
                        MaterialKind = settings.BeltRebarKind,
                        IsBeltRebar = true,
                        ZoneDescription = zoneName
                    };
                    result.Segments3D.Add(seg);
                    // Belt bar meters include a 12% lap allowance, matching the bed rebar.
                    result.BeltMainRebarTotalMeters += seg.LengthMeters * 1.12;
                }
            }

            // 2. Замкнутые хомуты в поясе с заданным шагом
            double stepMm = Math.Max(100.0, settings.BeltStirrupStepMm);
            // Stirrups start half a step in and stop 50 mm before the end. For example, u0 = 0, u1
            // = 2000 and a 200 mm step give stations 100, 300 … 1900, which is 10 stirrups.
            for (double u = u0 + stepMm / 2.0; u < u1 - 50.0; u += stepMm)
            {
                Point stationPoint;
                double normalX, normalY;
                if (isArc)
                {
                    // On arcs, each stirrup is oriented by the local normal at its station, so the
                    // loop stays perpendicular to the curved wall.
                    stationPoint = metrics.GetPointAtDistance(u, cut);
                    (normalX, normalY) = metrics.GetRightNormalAtDistance(u);
                }
                else
                {
                    stationPoint = new Point(nodeX + dx * u, nodeY + dy * u);
                    normalX = tx;
                    normalY = ty;
                }
                // The four corners match the bar positions at ±inset and ±insetY. The four
                // segments below close the loop in the plane across the wall.
                var p00 = new System.Windows.Media.Media3D.Point3D(stationPoint.X - normalX * inset, stationPoint.Y - normalY * inset, centerZ - insetY);
                var p10 = new System.Windows.Media.Media3D.Point3D(stationPoint.X + normalX * inset, stationPoint.Y + normalY * inset, centerZ - insetY);
                var p11 = new System.Windows.Media.Media3D.Point3D(stationPoint.X + normalX * inset, stationPoint.Y + normalY * inset, centerZ + insetY);
                var p01 = new System.Windows.Media.Media3D.Point3D(stationPoint.X - normalX * inset, stationPoint.Y - normalY * inset, centerZ + insetY);

                result.Segments3D.Add(new RebarSegment3D { Start = p00, End = p10, DiameterMm = settings.BeltStirrupDiameterMm, IsBeltRebar = true, IsStirrup = true });
                result.Segments3D.Add(new RebarSegment3D { Start = p10, End = p11, DiameterMm = settings.BeltStirrupDiameterMm, IsBeltRebar = true, IsStirrup = true });
                result.Segments3D.Add(new RebarSegment3D { Start = p11, End = p01, DiameterMm = settings.BeltStirrupDiameterMm, IsBeltRebar = true, IsStirrup = true });
                result.Segments3D.Add(new RebarSegment3D { Start = p01, End = p00, DiameterMm = settings.BeltStirrupDiameterMm, IsBeltRebar = true, IsStirrup = true });

                result.BeltStirrupCount++;
                // Stirrup length is the belt's full perimeter, not the smaller bar rectangle. For
                // example, 150 × 162.5 gives 0.625 m per stirrup.
                result.BeltStirrupTotalMeters += 2.0 * (beltWidthX + beltThicknessY) / 1000.0;
            }

            // For arcs, the offset arc length is scaled by the span's share of the full arc, so
            // partial belts over openings are measured along the shifted line.
            double len_m = isArc ? (metrics.GetOffsetArcLength(cut) * (length / Math.Max(1.0, metrics.ArcLength))) / 1000.0 : length / 1000.0;
            result.SeismicBeltConcreteVolumeM3 += len_m * (beltWidthX / 1000.0) * (beltThicknessY / 1000.0);
        }

        private static void GenerateProjectRebar(RebarAndMortarSummary result, bool isArc, ArcCircleMetrics metrics, double cut, double nodeX, double nodeY, double dx, double dy, double tx, double ty, double lineThickness, double inset, int rowsPerCourse, double u0, double u1, double zLevel, double diameterMm, RebarMaterialKind kind, string zoneName)
        {
            // Runs under 100 mm are dropped.
            if (u1 - u0 < 100.0) return;

            // Стержни равномерно распределяются по толщине стены между отступами от граней
            for (int idx = 0; idx < rowsPerCourse; idx++)
            {
                // One bar sits on the reference line. Several bars spread evenly between the two
                // insets. For example, a 300 mm wall with inset 66 and 3 rows gives offsets −84, 0
                // and +84.
                double offset = rowsPerCourse == 1 ? 0.0 : -((lineThickness / 2.0) - inset) + idx * (((lineThickness) - 2.0 * inset) / (rowsPerCourse - 1));
                
                // Нарезка стержня на участки, для дуги — по касательной к радиусу
                List<Point> offsetCenterPath = GetRebarOffsetPolylinePath(isArc, metrics, cut, nodeX, nodeY, dx, dy, tx, ty, u0, u1, offset, 350.0);

                for (int s = 0; s < offsetCenterPath.Count - 1; s++)
                {
                    var seg = new RebarSegment3D
                    {
                        Start = new System.Windows.Media.Media3D.Point3D(offsetCenterPath[s].X, offsetCenterPath[s].Y, zLevel),
                        End = new System.Windows.Media.Media3D.Point3D(offsetCenterPath[s + 1].X, offsetCenterPath[s + 1].Y, zLevel),
                        DiameterMm = diameterMm,
                        MaterialKind = kind,
                        IsBeltRebar = false,
                        ZoneDescription = zoneName
                    };
                    result.Segments3D.Add(seg);
                    result.BedRebarTotalMeters += seg.LengthMeters * 1.12; // учет нахлестов стыковки 12%
                }
            }
        }

        // --- ГЕОМЕТРИЯ СТЕРЖНЕЙ: ЛОМАНАЯ СО СМЕЩЕНИЕМ ОТ ОСИ СТЕНЫ ---
        
        private static List<Point> GetRebarOffsetPolylinePath(bool isArc, ArcCircleMetrics metrics, double cut, double nodeX, double nodeY, double dx, double dy, double tx, double ty, double u0, double u1, double offset, double step)
        {
            // A straight run needs only its two end points, both shifted by offset along the
            // perpendicular.
            if (!isArc)
            {
                return new List<Point>
                {
                    new Point(nodeX + dx * u0 + tx * offset, nodeY + dy * u0 + ty * offset),
                    new Point(nodeX + dx * u1 + tx * offset, nodeY + dy * u1 + ty * offset)
                };
            }

            double spanLength = Math.Max(1.0, u1 - u0);
            // The arc is split into enough pieces to keep each under `step` (at least 80 mm) and
            // under 6° of arc. For example, 3000 mm at radius 2000 with step 350 gives max(9, 15)
            // = 15 pieces.
            int arcCount = (int)Math.Ceiling(spanLength / Math.Max(80.0, step));
            double maxChordAngle = 6.0 * (Math.PI / 180.0); // не более 6 градусов дуги на участок
            int angularCount = (int)Math.Ceiling(spanLength / Math.Max(50.0, metrics.Radius) / maxChordAngle);
            int n = Math.Max(2, Math.Max(arcCount, angularCount));
            List<Point> points = new List<Point>(n + 1);

            // The alignment shift and the bar's own offset are added together and applied as a
            // single offset from the arc.
            double total = cut + offset;
            for (int s = 0; s <= n; s++)
            {
                double u = u0 + spanLength * s / n;
                points.Add(metrics.GetPointAtDistance(u, total));
            }
            return points;
        }

        /// <summary>
        /// Returns the parts of the wall length not interrupted by openings at height zLocal, in
        /// ascending order.
        /// </summary>
        private static List<(double Start, double End)> GetClearHorizontalSpans(LineModel line, double totalLength, double zLocal)
        {
            List<(double MinU, double MaxU)> gaps = new List<(double, double)>();

            if (line.Openings != null)
            {
                foreach (var op in line.Openings)
                {
                    double minZ = op.Elevation;
                    double maxZ = op.Elevation + op.Height;
                    // A joint counts as cutting an opening only if it lies more than 10 mm inside
                    // its bottom and top.
                    if (zLocal > minZ + 10.0 && zLocal < maxZ - 10.0)
                    {
                        gaps.Add((Math.Max(0, op.DistanceFromStart), Math.Min(totalLength, op.DistanceFromStart + op.Width)));
                    }
                }
            }

            if (gaps.Count == 0)
            {
                return new List<(double, double)> { (0.0, totalLength) };
            }

            // Gaps are sorted by start, so the single sweep below can merge overlapping gaps by
            // keeping the furthest end reached.
            gaps = gaps.OrderBy(g => g.MinU).ToList();

            List<(double, double)> spans = new List<(double, double)>();
            double currentMinU = 0.0;

            foreach (var gap in gaps)
            {
                // Clear pieces of 50 mm or less are dropped. For example, a 5000 mm wall with gaps
                // 1000–2000 and 1800–3000 yields spans 0–1000 and 3000–5000.
                if (gap.MinU > currentMinU + 50.0)
                {
                    spans.Add((currentMinU, gap.MinU));
                }
                currentMinU = Math.Max(currentMinU, gap.MaxU);
            }

            if (totalLength > currentMinU + 50.0)
            {
                spans.Add((currentMinU, totalLength));
            }

            return spans;
        }

        private static double GetRebarWeightKgPerMeter(double diameterMm, RebarMaterialKind kind)
        {
            // Weight is cross-section area times density. For example, an 8 mm steel bar gives
            // about 5.03e-5 m² × 7850 = 0.395 kg/m.
            double radiusM = (diameterMm / 1000.0) / 2.0;
            double areaM2 = Math.PI * radiusM * radiusM;
            // Fiberglass and basalt composites use 1900 kg/m³. Every other kind uses 7850.
            double densityKgM3 = kind == RebarMaterialKind.FiberglassComposite || kind == RebarMaterialKind.BasaltComposite ? 1900.0 : 7850.0;
            return Math.Round(areaM2 * densityKgM3, 3);
        }

        /// <summary>
        /// Contour lines come first, then free project lines. A line whose Id was already seen is
        /// skipped, so it is counted only once.
        /// </summary>
        private static List<LineModel> GetProjectLines(ProjectDocument project)
        {
            var list = new List<LineModel>();
            var ids = new HashSet<Guid>();
            if (project.Contours != null)
            {
                foreach (var c in project.Contours)
                {
                    if (c.Lines != null)
                    {
                        foreach (var l in c.Lines)
                        {
                            if (ids.Add(l.Id)) list.Add(l);
                        }
                    }
                }
            }
            if (project.Lines != null)
            {
                foreach (var l in project.Lines)
                {
                    if (ids.Add(l.Id)) list.Add(l);
                }
            }
            return list;
        }

        /// <summary>
        /// Проверка пересечения блока с участком прямой стены (с зазором 20 мм с каждой стороны).
        /// </summary>
        private static bool IsBlockBoundsWithinLineRange(LineModel line, double nodeDx, double nodeDy, BlockModel block, double u0, double u1)
        {
            if (line.StartNode == null) return false;
            // Projects the block position and a point len along its rotation onto the wall
            // direction. A block without a length counts as 600 mm long.
            double localCenter = (block.Position.X - line.StartNode.X) * nodeDx + (block.Position.Y - line.StartNode.Y) * nodeDy;
            double angleRad = block.RotationZ * Math.PI / 180.0;
            double len = block.Length > 0 ? block.Length : 600.0;
            
            double ex = block.Position.X + Math.Cos(angleRad) * len;
            double ey = block.Position.Y + Math.Sin(angleRad) * len;
            double localEnd = (ex - line.StartNode.X) * nodeDx + (ey - line.StartNode.Y) * nodeDy;
            
            double blockMin = Math.Min(localCenter, localEnd);
            double blockMax = Math.Max(localCenter, localEnd);
            // Both ends of the opening range are pulled in by 20 mm, so a block that only touches
            // a jamb does not count. For example, a range of 1000–2000 and a block at 1900–2500
            // overlap on 1900–1980.
            if (Math.Max(blockMin, u0 + 20.0) >= Math.Min(blockMax, u1 - 20.0)) return false;
            return true;
        }

        /// <summary>
        /// Converts every outline point of the block into a distance along the arc and tests
        /// whether that extent overlaps the opening range.
        /// </summary>
        private static bool IsBlockCenterWithinArcRange(ArcCircleMetrics metrics, BlockModel block, double u0, double u1)
        {
            Point[] outline = block.GetWorldOutlinePoints();
            double midRad = metrics.StartAngleRad + 0.5 * metrics.SweepAngleRad;
            double minU = double.MaxValue;
            double maxU = double.MinValue;

            foreach (var pt in outline)
            {
                double a = Math.Atan2(pt.Y - metrics.Center.Y, pt.X - metrics.Center.X);
                // The angle is measured from the arc's middle and wrapped into −π to π, so points
                // on either side of the angle seam map consistently.
                double da = (a - midRad + Math.PI) % (2.0 * Math.PI);
                if (da < 0.0) da += 2.0 * Math.PI;
                double daCentered = da - Math.PI;
                // SagittaSign orients the angle to match the arc's direction. The arc distance is
                // then half the arc length plus radius times the angular offset.
                double offsetFromMid = daCentered * metrics.SagittaSign;
                double val = 0.5 * metrics.ArcLength + metrics.Radius * offsetFromMid;

                if (val < minU) minU = val;
                if (val > maxU) maxU = val;
            }

            // Uses the same 20 mm shrink of the range as the straight-wall test.
            if (Math.Max(minU, u0 + 20.0) >= Math.Min(maxU, u1 - 20.0)) return false;
            return true;
        }
    }
}
