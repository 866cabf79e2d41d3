/*
 * Builds a window that shows the building's strength check results and exports a detailed copy of
 * them. The constructor stores the project and the finished `BuildingStructuralReport`, then fills
 * the on-screen summary once; nothing here recalculates the report. Each export button passes a
 * filter index to one shared save routine, which picks the writer by the chosen file's extension.
 * The Excel and Word writers assemble SpreadsheetML or WordprocessingML as strings, then pack them
 * into a ZIP package by hand with `ZipArchive`. All three writers reuse text already placed in the
 * summary blocks, so they depend on the summary having been filled first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Windows;
using DaltaZo.Models;
using DaltaZo.Services;
using DaltaZo.Services.StructuralAnalysis;

namespace DaltaZo.Views
{
    /// <summary>
    /// Окно структурного отчёта расчёта.
    /// Отображает ключевые итоги и позволяет выгрузить детальную ведомость в Excel XLSX, WordprocessingML или текст.
    /// </summary>
    public partial class StructuralReportWindow : Window
    {
        /// <summary>
        /// Calculation result supplied by the caller; it is only read here, never changed or
        /// recalculated.
        /// </summary>
        private readonly BuildingStructuralReport _report;
        /// <summary>
        /// Source of the structural settings, the planes and their IDs for the slab lookup.
        /// </summary>
        private readonly ProjectDocument _project;

        /// <summary>
        /// Both arguments are stored as given and dereferenced without a null check, so a null
        /// project or report fails while the summary is being filled.
        /// </summary>
        public StructuralReportWindow(ProjectDocument project, BuildingStructuralReport report)
        {
            InitializeComponent();
            _project = project;
            _report = report;

            // Runs after `InitializeComponent`, because it writes into named XAML elements; the
            // exports later read back those same text blocks.
            InitializeSummaryView();
        }

        /// <summary>
        /// Fills the header percentage, the colour-coded verdict, the load and material lines and
        /// the two lists, all from `_report` and the project settings.
        /// </summary>
        private void InitializeSummaryView()
        {
            // A project without structural settings falls back to a default settings object, so
            // the region, mortar and rebar names below always have a source.
            var settings = _project.StructuralSettings ?? new ProjectStructuralSettings();
            // The ratio is shown as a whole percent; `Math.Round` uses banker's rounding by
            // default, so 0.846 shows as 85% and 0.125 as 12%.
            var utilPercent = Math.Round(_report.MaxBuildingUtilizationRatio * 100.0, 0);
            TxtReportHeaderUtilization.Text = $"{utilPercent}%";

            // Цветовая маркировка общей пригодности здания
            if (_report.OverloadedBlocksCount > 0 || _report.MaxBuildingUtilizationRatio > 1.0)
            {
                // Red state: any overloaded block, or a ratio strictly above 1.0; a ratio of
                // exactly 1.0 with no overloaded blocks falls through to the amber check.
                BuildingOverallStatusBorder.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 235, 238)); // red bg
                BuildingOverallStatusBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 154, 154));
                TxtBuildingConclusion.Text = $"🔴 КАТЕГОРИЧЕСКОЕ ЗАПРЕЩЕНИЕ ЭКСПЛУАТАЦИИ: В здании обнаружено {_report.OverloadedBlocksCount} участков с критическим перенапряжением стен.";
                TxtBuildingConclusion.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(198, 40, 40));
                TxtReportHeaderUtilization.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(198, 40, 40));
            }
            else if (_report.WarningBlocksCount > 0 || _report.MaxBuildingUtilizationRatio >= 0.7)
            {
                // Amber state: reached only when nothing is overloaded, and taken if any warning
                // block exists or the ratio is at least 0.7; for example a ratio of 0.85 with zero
                // counts lands here.
                BuildingOverallStatusBorder.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 248, 225)); // amber bg
                BuildingOverallStatusBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 224, 130));
                TxtBuildingConclusion.Text = $"🟡 РЕКОМЕНДУЕТСЯ ВМЕШАТЕЛЬСТВО: Критический запас по устойчивости превышен на {_report.WarningBlocksCount} простенках.";
                TxtBuildingConclusion.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 81, 0));
                TxtReportHeaderUtilization.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 81, 0));
            }
            else
            {
                // Green state: no overloaded or warning blocks and a ratio below 0.7.
                BuildingOverallStatusBorder.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 245, 233)); // emerald bg
                BuildingOverallStatusBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(129, 199, 132));
                TxtBuildingConclusion.Text = "🟢 ПРОЕКТ ЗДАНИЯ ВИЗУАЛЬНО БЕЗОПАСЕН: Все стены соответствуют нормам СП 15.13330.2020 по прочности и устойчивости.";
                TxtBuildingConclusion.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(27, 94, 32));
                TxtReportHeaderUtilization.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(46, 125, 50));
            }

            // Multi-line text joined with "\n"; numbers use the current culture, so the decimal
            // separator follows the user's locale.
            TxtBuildingInfo.Text = $"Регион СНиП: {settings.RegionName} (Класс {settings.SeismicIntensityBalls} баллов)\n" +
                                   $"Площадь фундамента: {_report.FootprintAreaM2:F2} м², общий вес кладки здания: {_report.TotalWallsWeightTons:F2} т\n" +
                                   $"Кровельная и перекрытий нагрузка: {_report.TotalRoofAndSlabLoadTons:F2} т, снег {_report.TotalSnowLoadTons:F2} т\n" +
                                   $"Базовая сейсмическая сдвигающая сила V: {_report.TotalSeismicBaseShearKn:F1} кН, крутящий эксцентриситет плана здания ey: {_report.PlanTorsionEccentricityMeters:F2} м\n" +
                                   $"Максимальное давление на подошву фундамента под простенками: {_report.MaxFoundationPressureKPa:F1} кПа";

            // Строчка типов плит и крыши
            TxtSlabsAndRoofProps.Text = GenerateSlabsAndRoofSummaryText(settings);

            // Ведомость армирования и кладочных материалов
            var matSum = _report.MaterialSummary;
            string mortarText;
            // Foam joints report foam cans instead of mortar mass and bags; every other joint type
            // reports mortar.
            if (settings.JointType != MortarJointType.PolyurethaneFoam)
            {
                mortarText = $"🏗 Кладочная смесь {settings.MortarName}: {matSum.MortarTotalKg:F1} кг (~{matSum.MortarBags25Kg} мешков по 25 кг)";
            }
            else
            {
                mortarText = $"💨 Пена монтажная полиуретановая: {matSum.PolyurethaneFoamCans} баллонов";
            }
            // The belt lines are printed whether or not the seismic belt is enabled in the
            // settings; the Word and Excel exports repeat this material block.
            TxtMaterials.Text = $"🔩 Горизонтальная арматура {settings.HorizontalRebarName}: {matSum.BedRebarTotalMeters:F1} м ({matSum.BedRebarTotalWeightKg:F1} кг)\n" +
                                $"🛡️ Сейсмопояс {settings.BeltConcreteClass} объемом {matSum.SeismicBeltConcreteVolumeM3:F3} м³, продольная арматура {matSum.BeltMainRebarTotalMeters:F1} м ({matSum.BeltMainRebarWeightKg:F1} кг)\n" + mortarText;

            // The grid and list bind straight to the report's collections; the export writers walk
            // the same collections in the same order.
            WallSummaryGrid.ItemsSource = _report.WallSummaries;
            RecommendationList.ItemsSource = _report.Recommendations;
        }

        /// <summary>
        /// Describes each floor level's slab and then the roof, one entry per line, so it can be
        /// shown on screen and embedded in the Word and Excel exports.
        /// </summary>
        private string GenerateSlabsAndRoofSummaryText(ProjectStructuralSettings settings)
        {
            // Slab properties come from the shared catalog singleton per plane ID, not from the
            // plane objects.
            var catalog = DaltaZo.Services.StructuralCatalogService.Instance;
            // Planes are sorted by elevation, so level numbers run from the lowest plane up,
            // whatever order the project stores them in.
            var planesList = (_project.Planes != null && _project.Planes.Count > 0) 
                ? _project.Planes.OrderBy(p => p.ElevationZ).ToList() 
                : new List<PlaneModel>();

            var lines = new List<string>();
            // With no planes, one generic slab line is built by asking the catalog with
            // `Guid.Empty` instead of a plane ID.
            if (planesList.Count == 0)
            {
                var genSlab = catalog.GetSlabForPlane(Guid.Empty, settings);
                lines.Add($"Перекрытия: {GetSlabTypeName(genSlab.SlabType)}, толщина {genSlab.SlabThicknessMm:F0} мм (gds = {genSlab.CalculateDeadLoadKPa():F2}, fsk = {genSlab.LiveLoadKPa:F2} кПа)");
            }
            else
            {
                // Level numbers are 1-based positions in the sorted list; planes at 0 m and 3 m
                // give "Уровень 1" and "Уровень 2".
                for (int i = 0; i < planesList.Count; i++)
                {
                    var plane = planesList[i];
                    var slab = catalog.GetSlabForPlane(plane.Id, settings);
                    lines.Add($"Уровень {i + 1}: {GetSlabTypeName(slab.SlabType)}, толщина {slab.SlabThicknessMm:F0} мм (gds = {slab.CalculateDeadLoadKPa():F2}, fsk = {slab.LiveLoadKPa:F2} кПа)");
                }
            }

            string roofName = GetRoofTypeName(settings.RoofType);
            // A flat roof gets an empty slope string, so its line reads "уклон " followed directly
            // by the bracketed dead load.
            string slopeStr = settings.RoofType != RoofStructureType.FlatRoof ? $"{settings.RoofSlopeDegrees:F0}°" : "";
            lines.Add($"Кровля: {roofName}, уклон {slopeStr} (собственный вес gk = {settings.RoofDeadLoadKPa:F2} кПа)");

            // The seven spaces after each line break indent the next lines under the first one
            // when the text sits after a label.
            return string.Join("\n       ", lines);
        }

        /// <summary>
        /// Any slab type not listed falls to the default monolithic wording.
        /// </summary>
        private static string GetSlabTypeName(FloorSlabType type) => type switch
        {
            FloorSlabType.MonolithicConcrete => "Сборно-монолитное (или СМЖ материковое)",
            FloorSlabType.HollowCoreSlabs => "Пустотные панели (ПТД)",
            FloorSlabType.WoodenBeams => "Деревянные накатные балки (15 см шаг)",
            FloorSlabType.LightSteelOrTruss => "Устройство плоских легких конструкций",
            _ => "Монолит/СМЖ матерниковое"
        };

        /// <summary>
        /// Unlisted roof types fall back to the same wording as a gable roof.
        /// </summary>
        private static string GetRoofTypeName(RoofStructureType type) => type switch
        {
            RoofStructureType.GableRoof => "двухскатная фронтонная",
            RoofStructureType.HipRoof => "треугольная вальмовая",
            RoofStructureType.PitchedSingleRoof => "односкатная",
            RoofStructureType.FlatRoof => "плоская (10°)",
            _ => "двухскатная фронтонная"
        };

        /// <summary>
        /// The numbers passed here are 1-based positions in the save dialog's filter list: 1 for
        /// xlsx, 2 for docx, 3 for txt.
        /// </summary>
        private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            ExportReportToZip(1);
        }

        private void BtnExportWord_Click(object sender, RoutedEventArgs e)
        {
            ExportReportToZip(2);
        }

        private void BtnExportText_Click(object sender, RoutedEventArgs e)
        {
            ExportReportToZip(3);
        }

        /// <summary>
        /// Shows a save dialog preset to the chosen format, writes the file, then offers to open
        /// it; failures are reported in a message box instead of propagating.
        /// </summary>
        private void ExportReportToZip(int state)
        {
            // `FilterIndex` and `DefaultExt` only preset the dialog; the writer actually used
            // depends on the extension of the name the user confirms.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Сохранить детальный отчёт расчёта стен",
                Filter = "Microsoft Excel Workbook (*.xlsx)|*.xlsx|Microsoft Word Document (*.docx)|*.docx|Текстовый отчет (*.txt)|*.txt",
                FilterIndex = state,
                DefaultExt = state == 2 ? ".docx" : state == 1 ? ".xlsx" : ".txt",
                FileName = "Детальный_отчет_расчета_каркаса_стен"
            };

            // `ShowDialog` returns a nullable bool, so a cancelled or closed dialog (false or
            // null) exports nothing.
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // An xlsx or docx name in any letter case picks the package writers; any other
                    // extension, including one typed by hand, gets the plain text report.
                    string ext = Path.GetExtension(dialog.FileName).ToLowerInvariant();
                    if (ext == ".xlsx")
                    {
                        CreateExcelReportZip(dialog.FileName);
                    }
                    else if (ext == ".docx")
                    {
                        CreateWordReportZip(dialog.FileName);
                    }
                    else
                    {
                        CreateTextReportFile(dialog.FileName);
                    }

                    // Reached only after the writer returned without an exception.
                    var result = MessageBox.Show($"Детальный отчет сохранен успешно:\n{dialog.FileName}\n\nХотите открыть его сейчас?", 
                        "Отчет сохранен", MessageBoxButton.YesNo, MessageBoxImage.Information);
                        
                    if (result == MessageBoxResult.Yes)
                    {
                        // Shell execute lets the operating system open the file with whatever
                        // program is registered for its extension.
                        Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
                    }
                }
                catch (Exception ex)
                {
                    // Catches errors from writing and from opening the saved file; the window
                    // stays open and the user can try again.
                    MessageBox.Show($"Ошибка при экспорте детального отчета:\n{ex.Message}", 
                        "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Writes a flat UTF-8 text version: the date and verdict, the three summary blocks as
        /// already shown on screen, one line per wall, then one line per recommendation.
        /// </summary>
        private void CreateTextReportFile(string fileName)
        {
            var builder = new StringBuilder();

            // Reads the verdict from the on-screen text block instead of recomputing it, so the
            // text file matches what the window shows.
            builder.AppendLine($"Дата расчета: {_report.CalculatedAt:dd.MM.yyyy HH:mm:ss}. {TxtBuildingConclusion.Text}");
            builder.AppendLine(TxtBuildingInfo.Text);
            builder.AppendLine(TxtSlabsAndRoofProps.Text);
            builder.AppendLine(TxtMaterials.Text);
            builder.AppendLine();

            // Blank lines separate the wall section from the header and from the recommendations.
            foreach (var w in _report.WallSummaries)
            {
                builder.AppendLine($"Стена {w.WallMark} ({w.SystemAndThickness}): вертикальная нагрузка {w.LinearVerticalLoadKnPerM:F2} кН/м, давление на фундамент {w.FoundationPressureKPa:F1} кПа, утилизация {w.MaxUtilizationPercent:F1}% — {w.StatusText}. {w.BottleneckDescription}");
            }
            builder.AppendLine();

            foreach (var r in _report.Recommendations)
            {
                builder.AppendLine($"{r.Icon} {r.LocationTitle}: {r.ProblemDescription} → {r.ActionAdvice}");
            }

            // Overwrites any existing file; `Encoding.UTF8` writes a byte order mark, which helps
            // text editors detect the Cyrillic text.
            File.WriteAllText(fileName, builder.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Builds a minimal DOCX: the body XML is gathered in a string builder first, then written
        /// with a content types part, a root relationship and `document.xml` into a new ZIP.
        /// </summary>
        private void CreateWordReportZip(string fileName)
        {
            // Removes any earlier file first; a locked file makes this throw, which the export
            // handler reports.
            if (File.Exists(fileName)) File.Delete(fileName);

            var settings = _project.StructuralSettings ?? new ProjectStructuralSettings();
            var matSum = _report.MaterialSummary;

            System.Text.StringBuilder body = new System.Text.StringBuilder();

            // Same thresholds as the on-screen verdict, giving the banner fill and text colours as
            // hex RGB strings for WordprocessingML.
            string bldColorHex = _report.OverloadedBlocksCount > 0 || _report.MaxBuildingUtilizationRatio > 1.0 ? "FFEBEE" : 
                                 _report.WarningBlocksCount > 0 || _report.MaxBuildingUtilizationRatio >= 0.7 ? "FFF8E1" : "E8F5E9";
            string bldTextHex = _report.OverloadedBlocksCount > 0 || _report.MaxBuildingUtilizationRatio > 1.0 ? "C62828" : 
                                _report.WarningBlocksCount > 0 || _report.MaxBuildingUtilizationRatio >= 0.7 ? "E65100" : "2E7D32";

            // === ТИТУЛЬНЫЙ ЛИСТ ОТЧЕТА ===
            // Заголовок
            body.Append(CreateWordParagraphXml("ДЕТАЛЬНЫЙ ОТЧЕТ ПРОВЕРКИ НЕСУЩЕЙ КОНСТРУКЦИИ СТЕН И ОБОРУДОВАНИЯ", "1F3864", 28, true, null));
            // Font sizes in WordprocessingML are in half-points, so 22 here is 11 pt and 28 in the
            // title is 14 pt.
            body.Append(CreateWordParagraphXml($"{TxtBuildingConclusion.Text}\nМаксимальная утилизация всей постройки: {_report.MaxBuildingUtilizationRatio * 100:F1}%\nДата расчета: {_report.CalculatedAt:dd.MM.yyyy HH:mm:ss}", bldTextHex, 22, true, bldColorHex));

            // === ИСХОДНЫЕ ДАННЫЕ ===
            body.Append(CreateWordParagraphXml("ОСНОВНЫЕ ИСХОДНЫЕ ДАННЫЕ И СВОЙСТВА МАТЕРИАЛОВ", "2E5F9E", 24, true, null));
            // Each table opened with `GetWordTableStartXml` must be closed with a literal
            // `</w:tbl>` after its rows, or the document XML is malformed.
            body.Append(GetWordTableStartXml());
            body.Append(CreateWordKeyValueRowXml("Регион строительства по СНиП:", $"{settings.RegionName}; снеговая sg={settings.SnowLoadSgKPa:F2} кПа, ветровая w0={settings.WindLoadW0KPa:F2} кПа, сейсмика {settings.SeismicIntensityBalls} баллов (грунт {settings.SoilCategory} кат.)"));
            body.Append(CreateWordKeyValueRowXml("Перекрытия и кровля:", GenerateSlabsAndRoofSummaryText(settings)));
            body.Append(CreateWordKeyValueRowXml("Растворная кладочная смесь:", $"{settings.MortarName} (толщина шва {settings.JointThicknessMm:F1} мм, нормальное {settings.NormalBondStrengthMPa:F3} МПа, смятие/срез {settings.ShearBondStrengthMPa:F3} МПа)"));
            body.Append(CreateWordKeyValueRowXml("Армирование в кладке:", $"Горизонтальное армирование: {settings.HorizontalRebarName} ({settings.HorizontalRebarCountPerRow} стержней/ряд). Сейсмопояс: {(settings.EnableSeismicBeltInUBlocks ? $"бетон {settings.BeltConcreteClass}, {settings.BeltLongitudinalBarCount} шт, {settings.BeltRebarName}" : "Не активен")}"));
            body.Append(CreateWordKeyValueRowXml("Геометрия и нагрузки:", $"Площадь фундамента: {_report.FootprintAreaM2:F2} м², вес всех стен {_report.TotalWallsWeightTons:F2} т, перекрытия/кровля {_report.TotalRoofAndSlabLoadTons:F2} т, снег {_report.TotalSnowLoadTons:F2} т, сейсмический сдвиг V={_report.TotalSeismicBaseShearKn:F1} кН, давление на фундамент max p={_report.MaxFoundationPressureKPa:F1} кПа"));
            // Closes the input data table.
            body.Append("</w:tbl>");

            // === ВЕДОМОСТЬ РАСЧЕТА СТЕН ===
            body.Append(CreateWordParagraphXml("РАСЧЕТНАЯ ВЕДОМОСТЬ ПРОЧНОСТИ И УСТОЙЧИВОСТИ ПО ЭЛЕМЕНТАМ (ПРОСТЕНКАМ, ПЕРЕМЫЧКАМИ, ОСЯМ)", "2E5F9E", 24, true, null));
            body.Append(GetWordTableStartXml());
            // Eleven headers; each wall row below must also have eleven cells, matching this
            // order.
            string[] headerNames = { "Марка", "Система и тол. (мм)", "Длина (своб.) высота (м)", "Гибкость (L0/t, phi)", "Вертик. нагр. (кН/м)", "Нагр. на фунд. (кПа)", "Сейсм. ср. (кН)", "Напряжение У, прогиб", "Прогиб перемычки (мм)", "Утилизац (%)", "Статус обработки и узкое место" };
            body.Append(CreateWordReportRowXml(headerNames, "1F3864", "FFFFFF", true));

            // Окраска строк по утилизации
            foreach (var w in _report.WallSummaries)
            {
                // Row fill by wall utilisation: above 100 % gives the red tint, 70 % to 100 %
                // amber, and otherwise white; for example 70.0 % counts as amber.
                string fillSeverity = w.MaxUtilizationPercent > 100.0 ? "FFEBEE" : w.MaxUtilizationPercent >= 70.0 ? "FFF8E1" : "FFFFFF";
                string[] cellVal = 
                {
                    w.WallMark,
                    w.SystemAndThickness,
                    $"{w.LengthMeters:F2} ({w.MaxUnbracedLengthMeters:F2}) {w.HeightMeters:F1}",
                    $"{w.SlendernessRatio:F2} ({w.BucklingPhi:F3})",
                    $"{w.LinearVerticalLoadKnPerM:F2}",
                    $"{w.FoundationPressureKPa:F1}",
                    $"{w.SeismicShearForceKn:F2}",
                    $"{w.MaxStressMPa:F3}",
                    $"{w.MaxLintelDeflectionMm:F2}",
                    $"{w.MaxUtilizationPercent:F1}%",
                    w.StatusText + " | " + w.BottleneckDescription
                };

                body.Append(CreateWordReportRowXml(cellVal, fillSeverity, "000000", false));
            }
            body.Append("</w:tbl>");

            // === ВЕДОМОСТЬ МАТЕРИАЛОВ И АРМИРОВАНИЯ ===
            body.Append(CreateWordParagraphXml("ИТОГИ РАСЧЕТА ВЕДОМОСТИ МАТЕРИАЛОВ И АРМИРОВАНИЯ (ПРЕДВАРИТЕЛЬНЫЙ СМЕТНЫЙ ПЕРЕЧЕНЬ)", "2E5F9E", 24, true, null));
            body.Append(GetWordTableStartXml());
            body.Append(CreateWordKeyValueRowXml("Горизонтальное армирование (сетка):", $"{matSum.BedRebarTotalMeters:F1} м ({matSum.BedRebarTotalWeightKg:F1} кг), штробление: {matSum.GrooveCuttingTotalMeters:F1} м"));
            body.Append(CreateWordKeyValueRowXml("Сейсмопояс железобетонный:", $"Бетон {settings.BeltConcreteClass}: {matSum.SeismicBeltConcreteVolumeM3:F3} м³, продольная арматура {matSum.BeltMainRebarTotalMeters:F1} м ({matSum.BeltMainRebarWeightKg:F1} кг), хомуты: {matSum.BeltStirrupCount} шт по {matSum.BeltStirrupWeightKg:F1} кг"));
            body.Append(CreateWordKeyValueRowXml("Растворная кладочная смесь:", settings.JointType != MortarJointType.PolyurethaneFoam
                ? $"Смесь {settings.MortarName} — расход {matSum.MortarTotalKg:F1} кг (~{matSum.MortarBags25Kg} мешков по 25 кг)"
                : $"Пена монтажная полиуретановая: {matSum.PolyurethaneFoamCans} баллонов"));
            body.Append("</w:tbl>");

            // === РЕКОМЕНДАЦИИ ===
            body.Append(CreateWordParagraphXml("ЦЕЛЕНАПРАВЛЕННЫЕ УКАЗАНИЯ И РЕСПЕРТЫ КОНСТРУИРОВАНИЯ", "B71C1C", 24, true, null));
            body.Append(GetWordTableStartXml());
            string[] forecastHeaders = { "Локализованный дефективный объект", "Выведенная физическая проблема", "Превентивный обоснованный алгоритм действий проекта" };
            body.Append(CreateWordReportRowXml(forecastHeaders, "B71C1C", "FFFFFF", true));
            foreach (var r in _report.Recommendations)
            {
                // Recommendation rows are tinted by severity; every severity other than critical
                // and high warning gets the green tint.
                string colorMark = r.Severity == StressSeverity.CriticalFailure ? "FFEBEE" : r.Severity == StressSeverity.HighWarning ? "FFF8E1" : "E8F5E9";
                body.Append(CreateWordReportRowXml(new[] { r.Icon + " " + r.LocationTitle, r.ProblemDescription, r.ActionAdvice }, colorMark, "000000", false));
            }
            body.Append("</w:tbl>");
            // The section properties must be the last child of the body, so they come after every
            // paragraph and table.
            body.Append(@"<w:sectPr><w:pgSz w:w=""11906"" w:h=""16838"" /><w:pgMar w:top=""1134"" w:right=""850"" w:bottom=""1134"" w:left=""1701"" w:header=""708"" w:footer=""708"" w:gutter=""0"" /></w:sectPr>");

            // === СБОРКА АРХИВА DOCX ===
            using var fs = new FileStream(fileName, System.IO.FileMode.Create, FileAccess.Write);
            // The archive is declared after the stream, so it is disposed first and writes its
            // central directory before the file stream closes.
            using var archive = new ZipArchive(fs, ZipArchiveMode.Create);

            // Declares content types: defaults for .rels and .xml parts and an override marking
            // `/word/document.xml` as the main document.
            WriteZipTextEntry(archive, "[Content_Types].xml", @"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?><Types xmlns=""http://schemas.openxmlformats.org/package/2006/content-types""><Default Extension=""rels"" ContentType=""application/vnd.openxmlformats-package.relationships+xml""/><Default Extension=""xml"" ContentType=""application/xml""/><Override PartName=""/word/document.xml"" ContentType=""application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml""/></Types>");
            // The root relationship points Word at `word/document.xml`; without it the package has
            // no main part.
            WriteZipTextEntry(archive, "_rels/.rels", @"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?><Relationships xmlns=""http://schemas.openxmlformats.org/package/2006/relationships""><Relationship Id=""rId1"" Type=""http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument"" Target=""word/document.xml""/></Relationships>");
            // The body XML is wrapped in the document and body elements; only one `w` namespace is
            // declared, so all fragments must use that prefix alone.
            WriteZipTextEntry(archive, "word/document.xml", @"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?><w:document xmlns:w=""http://schemas.openxmlformats.org/wordprocessingml/2006/main""><w:body>" + body.ToString() + "</w:body></w:document>");
        }

        /// <summary>
        /// Отрисовывает параграф документа формата WordprocessingML с заданием цвета, кегля, жирности и заливки.
        /// </summary>
        private static string CreateWordParagraphXml(string text, string colorHex, int size, bool isBold, string fillHex = null)
        {
            // Shading is added only when `fillHex` is not null; every run is set to Times New
            // Roman because the package carries no styles part.
            return $"<w:p><w:pPr>{(fillHex != null ? "<w:shd w:val=\"clear\" w:color=\"auto\" w:fill=\"" + fillHex + "\"/>" : "")}<w:spacing w:before=\"120\" w:after=\"120\"/></w:pPr>" +
                   $"<w:r><w:rPr><w:rFonts w:ascii=\"Times New Roman\" w:hAnsi=\"Times New Roman\" w:cs=\"Times New Roman\"/><w:color w:val=\"{colorHex}\"/><w:sz w:val=\"{size}\"/>{(isBold ? "<w:b/>" : "")}</w:rPr>" +
                   $"<w:t xml:space=\"preserve\">{EscapeXml(text)}</w:t></w:r></w:p>";
        }

        /// <summary>
        /// Opens a full-width bordered table; the caller appends rows and the closing tag.
        /// </summary>
        private static string GetWordTableStartXml()
        {
            // `pct` width is in fiftieths of a percent, so 5000 means the full text width; border
            // `w:sz` is in eighths of a point.
            return @"<w:tbl><w:tblPr><w:tblW w:w=""5000"" w:type=""pct""/><w:tblBorders><w:top w:val=""single"" w:sz=""4"" w:space=""0"" w:color=""808080""/><w:left w:val=""single"" w:sz=""4"" w:space=""0"" w:color=""808080""/><w:bottom w:val=""single"" w:sz=""4"" w:space=""0"" w:color=""808080""/><w:right w:val=""single"" w:sz=""4"" w:space=""0"" w:color=""808080""/><w:insideH w:val=""single"" w:sz=""4"" w:space=""0"" w:color=""808080""/><w:insideV w:val=""single"" w:sz=""4"" w:space=""0"" w:color=""808080""/></w:tblBorders></w:tblPr><w:tblGrid/>";
        }

        /// <summary>
        /// Two-column label and value row with the light grey fill used in the data and material
        /// tables.
        /// </summary>
        private static string CreateWordKeyValueRowXml(string label, string value)
        {
            return CreateWordReportRowXml(new[] { label, value }, "F5F7FA", "000000", false);
        }

        /// <summary>
        /// Emits one table row with one cell per string, all with the same fill, text colour and
        /// boldness; the row has as many cells as the array has items.
        /// </summary>
        private static string CreateWordReportRowXml(string[] cells, string fillHex, string textColorHex, bool isBold)
        {
            StringBuilder sbRow = new StringBuilder("<w:tr>");
            foreach (string cell in cells)
            {
                // Cell text goes through `EscapeXml` so characters such as `<` or `&` in wall
                // marks or advice cannot break the XML; cell font size 18 is 9 pt.
                sbRow.Append("<w:tc><w:tcPr><w:shd w:val=\"clear\" w:color=\"auto\" w:fill=\"" + fillHex + "\"/></w:tcPr>" +
                    $"<w:p><w:r><w:rPr><w:rFonts w:ascii=\"Times New Roman\" w:hAnsi=\"Times New Roman\" w:cs=\"Times New Roman\"/><w:color w:val=\"{textColorHex}\"/><w:sz w:val=\"18\"/>{(isBold ? "<w:b/>" : "")}</w:rPr><w:t xml:space=\"preserve\">{EscapeXml(cell)}</w:t></w:r></w:p></w:tc>");
            }
            sbRow.Append("</w:tr>");
            return sbRow.ToString();
        }

        /// <summary>
        /// Builds a one-sheet XLSX: rows are appended to `sheetData` while `row` counts up and
        /// merged ranges are collected, then the workbook, styles and sheet parts are zipped.
        /// </summary>
        private void CreateExcelReportZip(string fileName)
        {
            if (File.Exists(fileName)) File.Delete(fileName);

            var settings = _project.StructuralSettings ?? new ProjectStructuralSettings();
            var matSum = _report.MaterialSummary;
            var mergedRanges = new List<string>();
            var sheetData = new StringBuilder();
            // 1-based sheet row number; every helper that writes a row takes it by ref and
            // advances it, so the sections stack without gaps or overlaps.
            int row = 1;

            // === ЗАГОЛОВОК ОТЧЕТА EXCEL XLSX ===
            AppendExcelTitleRow(sheetData, mergedRanges, ref row, 1, 28, "ДЕТАЛЬНЫЙ ОТЧЕТ РАСЧЕТА ФУНДАМЕНТА И СТЕН И ПРОВЕРКИ ОБОРУДОВАН.ЗДАНИЙ         ");
            // Style indexes refer to `cellXfs` in `GetExcelStylesXml`: 9 is the red tint, 8 amber
            // and 7 green, chosen by the same thresholds as the window.
            int bldStyle = _report.OverloadedBlocksCount > 0 || _report.MaxBuildingUtilizationRatio > 1.0 ? 9 :
                           _report.WarningBlocksCount > 0 || _report.MaxBuildingUtilizationRatio >= 0.7 ? 8 : 7;
            AppendExcelTitleRow(sheetData, mergedRanges, ref row, bldStyle, 24, $"{TxtBuildingConclusion.Text} | Утилизация: {_report.MaxBuildingUtilizationRatio * 100:F1}% | Дата: {_report.CalculatedAt:dd.MM.yyyy HH:mm:ss}");
            // Skipping a number leaves an empty spacer row, since no row element is written for
            // it.
            row++;

            // === СВОДКА ИСХОДНЫХ ДАННЫХ И СВОЙСТВ МАТЕРИАЛОВ ===
            AppendExcelTitleRow(sheetData, mergedRanges, ref row, 2, 22, "I. ИСХОДНЫЕ ДАННЫЕ И ПАРАМЕТРЫ РАСЧЕТА КОНСТРУКЦИЙ");
            AppendExcelParameterRow(sheetData, mergedRanges, ref row, "Регион строительства:", settings.RegionName, "Снег sg / ветер w0 / сейсмичность:",
                $"{settings.SnowLoadSgKPa:F2} кПа / {settings.WindLoadW0KPa:F2} кПа / {settings.SeismicIntensityBalls} баллов (грунт {settings.SoilCategory} кат.)");
            AppendExcelParameterRow(sheetData, mergedRanges, ref row, "Растворная смесь:",
                $"{settings.MortarName} (шов {settings.JointThicknessMm:F1} мм, нормальное {settings.NormalBondStrengthMPa:F3} МПа, срез {settings.ShearBondStrengthMPa:F3} МПа)",
                "Горизонтальное армирование:",
                $"{settings.HorizontalRebarName} ({settings.HorizontalRebarCountPerRow} стержней/ряд), сейсмопояс: {(settings.EnableSeismicBeltInUBlocks ? $"{settings.BeltConcreteClass}, {settings.BeltLongitudinalBarCount} шт, {settings.BeltRebarName}" : "Не активен")}");
            AppendExcelParameterRow(sheetData, mergedRanges, ref row, "Перекрытия и кровля:", GenerateSlabsAndRoofSummaryText(settings), "Площадь фундаментной подошвы:", $"{_report.FootprintAreaM2:F2} м²");
            AppendExcelParameterRow(sheetData, mergedRanges, ref row, "Весовые нагрузки:",
                $"Стены {_report.TotalWallsWeightTons:F2} т, перекрытия и кровля {_report.TotalRoofAndSlabLoadTons:F2} т, снег {_report.TotalSnowLoadTons:F2} т",
                "Сейсмические силы:",
                $"V = {_report.TotalSeismicBaseShearKn:F1} кН, ey = {_report.PlanTorsionEccentricityMeters:F2} м, давление фунд. max p = {_report.MaxFoundationPressureKPa:F1} кПа");
            row++;

            // === ВЕДОМОСТЬ ПРОВЕРКИ СТЕН ===
            AppendExcelTitleRow(sheetData, mergedRanges, ref row, 2, 22, "II. ВЕДОМОСТЬ РАСЧЕТНЫХ ПРОВЕРОК ПРОЧНОСТИ И УСТОЙЧИВОСТИ ПОНАВ СТЕН, ПЕРЕМЫЧЕК И ОСЕЙ ЗДАНИЯ");

            // Twelve headers fill columns A to L, the same span that title and parameter rows
            // merge across.
            string[] headers = { "Марка", "Система и тол. (мм)", "Длина (м)", "Длина свободн. из плос.", "Высота (м)", "Гибкость (L0/t, phi)", "Вертик. нагр. (кН/м)", "Нагр. на фунд. (кПа)", "Сейсм. ср. (кН)", "Напряжение У, прогиб", "Утилизация (%)", "Статус обработки и узкое место" };
            // Header row 36 points high in header style 3, white bold text on a blue fill.
            sheetData.Append($"<row r=\"{row}\" ht=\"36\" customHeight=\"1\">");
            for (int i = 0; i < headers.Length; i++)
            {
                sheetData.Append(CreateExcelTextCellXml(i + 1, row, 3, headers[i]));
            }
            sheetData.Append("</row>");
            row++;

            foreach (var w in _report.WallSummaries)
            {
                // Utilisation above 100 gives style 9, 70 to 100 style 8, below that style 7; 85.3
                // % yields 8.
                int statusStyle = w.MaxUtilizationPercent > 100.0 ? 9 : w.MaxUtilizationPercent >= 70.0 ? 8 : 7;
                sheetData.Append($"<row r=\"{row}\" ht=\"30\" customHeight=\"1\">");
                sheetData.Append(CreateExcelTextCellXml(1, row, 6, w.WallMark));
                sheetData.Append(CreateExcelTextCellXml(2, row, 4, w.SystemAndThickness));
                // Lengths, loads and stresses are written as real numbers in style 5 (built-in
                // format 0.00), so they stay numeric for formulas.
                sheetData.Append(CreateExcelNumberCellXml(3, row, 5, w.LengthMeters));
                sheetData.Append(CreateExcelNumberCellXml(4, row, 5, w.MaxUnbracedLengthMeters));
                sheetData.Append(CreateExcelNumberCellXml(5, row, 5, w.HeightMeters));
                // Slenderness and phi share one cell, so they are written as formatted text.
                sheetData.Append(CreateExcelTextCellXml(6, row, 5, $"{w.SlendernessRatio:F2} ({w.BucklingPhi:F3})"));
                sheetData.Append(CreateExcelNumberCellXml(7, row, 5, w.LinearVerticalLoadKnPerM));
                sheetData.Append(CreateExcelNumberCellXml(8, row, 5, w.FoundationPressureKPa));
                sheetData.Append(CreateExcelNumberCellXml(9, row, 5, w.SeismicShearForceKn));
                sheetData.Append(CreateExcelNumberCellXml(10, row, 5, w.MaxStressMPa));
                // The coloured utilisation cell also carries the lintel deflection, since the
                // sheet has no separate deflection column.
                sheetData.Append(CreateExcelTextCellXml(11, row, statusStyle, $"{w.MaxUtilizationPercent:F1}% (f={w.MaxLintelDeflectionMm:F2} мм)"));
                sheetData.Append(CreateExcelTextCellXml(12, row, 4, w.StatusText + " | " + w.BottleneckDescription));
                sheetData.Append("</row>");
                row++;
            }
            // Spacer row after the wall table.
            row++;

            // === ПРЕДВАРИТЕЛЬНАЯ ВЕДОМОСТЬ МАТЕРИАЛОВ И АРМИРОВАНИЯ ===
            AppendExcelTitleRow(sheetData, mergedRanges, ref row, 2, 22, "III. ВЕДОМОСТЬ РАСЧЕТА НОРМИРОВАННЫХ ТРУДОЗАТРАТ И ПОТРЕБНОСТИ АРМИРОВАНИЯ КОНСТРУКТИВНОГО УЗЛА ПОНАВ");
            AppendExcelParameterRow(sheetData, mergedRanges, ref row, "Горизонтальное армирование:",
                $"{matSum.BedRebarTotalMeters:F1} м ({matSum.BedRebarTotalWeightKg:F1} кг), штробление: {matSum.GrooveCuttingTotalMeters:F1} м",
                "Сейсмопояс:",
                $"{matSum.SeismicBeltConcreteVolumeM3:F3} м³ ({settings.BeltConcreteClass})");
            AppendExcelParameterRow(sheetData, mergedRanges, ref row, "Арматура сейсмопояса:",
                $"Продольная: {matSum.BeltMainRebarTotalMeters:F1} м ({matSum.BeltMainRebarWeightKg:F1} кг), хомуты: {matSum.BeltStirrupCount} шт по {matSum.BeltStirrupWeightKg:F1} кг",
                "Кладочная смесь / пена:",
                settings.JointType != MortarJointType.PolyurethaneFoam
                    ? $"Расход: {matSum.MortarTotalKg:F1} кг (~{matSum.MortarBags25Kg} мешков по 25 кг)"
                    : $"Расход: {matSum.PolyurethaneFoamCans} баллонов пены");
            row++;

            // === ВЕРДИКТНЫЕ РЕКОМЕНДАЦИИ ===
            AppendExcelTitleRow(sheetData, mergedRanges, ref row, 2, 22, "IV. ПРЕДУПРЕЖДЕНИЯ И ДИАГНОЗЫ ПЕРВОКЛАССНЫХ ВЕРДИКТОВ КОНСТРУИРОВАНИИ");
            // The recommendations header uses merged spans B–D, E–H and I–L, and each
            // recommendation row below repeats those spans.
            sheetData.Append($"<row r=\"{row}\" ht=\"48\" customHeight=\"1\">");
            sheetData.Append(CreateExcelTextCellXml(1, row, 3, "Статус"));
            AppendExcelMergedCell(sheetData, mergedRanges, row, 2, 4, 3, "Конструктивный объект");
            AppendExcelMergedCell(sheetData, mergedRanges, row, 5, 8, 3, "Выведенное физическое нарушение");
            AppendExcelMergedCell(sheetData, mergedRanges, row, 9, 12, 3, "Превентивный бетонированияный протокол мастерка");
            sheetData.Append("</row>");
            row++;

            foreach (var rec in _report.Recommendations)
            {
                // Severity maps to the same three tint styles as wall utilisation; any severity
                // besides critical and high warning is green.
                int severityStyle = rec.Severity == StressSeverity.CriticalFailure ? 9 : rec.Severity == StressSeverity.HighWarning ? 8 : 7;
                sheetData.Append($"<row r=\"{row}\" ht=\"60\" customHeight=\"1\">");
                sheetData.Append(CreateExcelTextCellXml(1, row, severityStyle, rec.Icon));
                AppendExcelMergedCell(sheetData, mergedRanges, row, 2, 4, 6, rec.LocationTitle);
                AppendExcelMergedCell(sheetData, mergedRanges, row, 5, 8, 4, rec.ProblemDescription);
                AppendExcelMergedCell(sheetData, mergedRanges, row, 9, 12, 4, rec.ActionAdvice);
                sheetData.Append("</row>");
                row++;
            }

            // === СБОРКА АРХИВА XLSX ===
            using var fs = new FileStream(fileName, System.IO.FileMode.Create, FileAccess.Write);
            // Disposing the archive before the file stream finalises the ZIP; every entry must be
            // written before the method returns.
            using var archive = new ZipArchive(fs, ZipArchiveMode.Create);

            // Registers the workbook, sheet and styles parts; an unregistered part would make the
            // package invalid.
            WriteZipTextEntry(archive, "[Content_Types].xml", @"<Types xmlns=""http://schemas.openxmlformats.org/package/2006/content-types""><Default Extension=""rels"" ContentType=""application/vnd.openxmlformats-package.relationships+xml""/><Default Extension=""xml"" ContentType=""application/xml""/><Override PartName=""/xl/workbook.xml"" ContentType=""application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml""/><Override PartName=""/xl/worksheets/sheet1.xml"" ContentType=""application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml""/><Override PartName=""/xl/styles.xml"" ContentType=""application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml""/></Types>");
            WriteZipTextEntry(archive, "_rels/.rels", @"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?><Relationships xmlns=""http://schemas.openxmlformats.org/package/2006/relationships""><Relationship Id=""rId1"" Type=""http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument"" Target=""xl/workbook.xml""/></Relationships>");
            WriteZipTextEntry(archive, "xl/workbook.xml", @"<workbook xmlns=""http://schemas.openxmlformats.org/spreadsheetml/2006/main"" xmlns:r=""http://schemas.openxmlformats.org/officeDocument/2006/relationships""><sheets><sheet name=""Отчет расчета и ведомости"" sheetId=""1"" r:id=""rId1"" /></sheets></workbook>");
            // Workbook relationships: rId1 to the sheet, matching `r:id` in `workbook.xml`, and
            // rId2 to the styles.
            WriteZipTextEntry(archive, "xl/_rels/workbook.xml.rels", @"<Relationships xmlns=""http://schemas.openxmlformats.org/package/2006/relationships""><Relationship Id=""rId1"" Type=""http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet"" Target=""worksheets/sheet1.xml"" /><Relationship Id=""rId2"" Type=""http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles"" Target=""styles.xml"" /></Relationships>");
            // Cell `s` attributes index into the styles written here, so changing the order of
            // `cellXfs` changes every cell's look.
            WriteZipTextEntry(archive, "xl/styles.xml", GetExcelStylesXml());

            // The sheet part is built last because it needs the finished rows and the full list of
            // merged ranges.
            var sheetXml = new StringBuilder();
            sheetXml.Append(@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?>");
            sheetXml.Append(@"<worksheet xmlns=""http://schemas.openxmlformats.org/spreadsheetml/2006/main"" xmlns:r=""http://schemas.openxmlformats.org/officeDocument/2006/relationships"">");
            // Column widths match the twelve-column layout, with column L widest for status and
            // advice text.
            sheetXml.Append(@"<sheetViews><sheetView tabSelected=""1"" workbookViewId=""0"" /></sheetViews><sheetFormatPr defaultRowHeight=""15"" /><cols><col min=""1"" max=""1"" width=""9"" customWidth=""1"" /><col min=""2"" max=""2"" width=""22"" customWidth=""1"" /><col min=""3"" max=""5"" width=""10"" customWidth=""1"" /><col min=""6"" max=""6"" width=""14"" customWidth=""1"" /><col min=""7"" max=""10"" width=""12"" customWidth=""1"" /><col min=""11"" max=""11"" width=""18"" customWidth=""1"" /><col min=""12"" max=""12"" width=""42"" customWidth=""1"" /></cols>");
            sheetXml.Append("<sheetData>").Append(sheetData).Append("</sheetData>");
            // `mergeCells` must come after `sheetData` and is left out when empty, because the
            // schema does not allow an empty element.
            if (mergedRanges.Count > 0)
            {
                sheetXml.Append($"<mergeCells count=\"{mergedRanges.Count}\">");
                foreach (string range in mergedRanges)
                {
                    sheetXml.Append($"<mergeCell ref=\"{range}\"/>");
                }
                sheetXml.Append("</mergeCells>");
            }
            // Print settings follow the merge list, as the worksheet schema's element order
            // requires.
            sheetXml.Append(@"<printOptions horizontalCentered=""1"" /><pageMargins left=""0.45"" right=""0.4"" top=""0.45"" bottom=""0.4"" header=""0.3"" footer=""0.3"" /><pageSetup paperSize=""9"" orientation=""landscape"" /></worksheet>");
            WriteZipTextEntry(archive, "xl/worksheets/sheet1.xml", sheetXml.ToString());
        }

        /// <summary>
        /// Ten cell formats, indexes 0 to 9: 1 is the main title, 2 section titles, 3 blue headers,
        /// 4 bordered wrapped text, 5 bordered two-decimal numbers, 6 bold labels on light grey,
        /// and 7 to 9 the green, amber and red status tints.
        /// </summary>
        private static string GetExcelStylesXml() => @"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?><styleSheet xmlns=""http://schemas.openxmlformats.org/spreadsheetml/2006/main""><fonts count=""5""><font><sz val=""10""/><name val=""Times New Roman""/></font><font><b/><sz val=""14""/><color rgb=""FF1F3864""/><name val=""Times New Roman""/></font><font><b/><sz val=""12""/><color rgb=""FF2E5F9E""/><name val=""Times New Roman""/></font><font><b/><sz val=""10""/><color rgb=""FFFFFFFF""/><name val=""Times New Roman""/></font><font><b/><sz val=""10""/><name val=""Times New Roman""/></font></fonts><fills count=""7""><fill><patternFill patternType=""none""/></fill><fill><patternFill patternType=""gray125""/></fill><fill><patternFill patternType=""solid""><fgColor rgb=""FF2E5F9E""/><bgColor indexed=""64""/></patternFill></fill><fill><patternFill patternType=""solid""><fgColor rgb=""FFE8F5E9""/><bgColor indexed=""64""/></patternFill></fill><fill><patternFill patternType=""solid""><fgColor rgb=""FFFFF8E1""/><bgColor indexed=""64""/></patternFill></fill><fill><patternFill patternType=""solid""><fgColor rgb=""FFFFEBEE""/><bgColor indexed=""64""/></patternFill></fill><fill><patternFill patternType=""solid""><fgColor rgb=""FFF5F7FA""/><bgColor indexed=""64""/></patternFill></fill></fills><borders count=""2""><border><left/><right/><top/><bottom/><diagonal/></border><border><left style=""thin""><color rgb=""FF808080""/></left><right style=""thin""><color rgb=""FF808080""/></right><top style=""thin""><color rgb=""FF808080""/></top><bottom style=""thin""><color rgb=""FF808080""/></bottom><diagonal/></border></borders><cellStyleXfs count=""1""><xf numFmtId=""0"" fontId=""0"" fillId=""0"" borderId=""0""/></cellStyleXfs><cellXfs count=""10""><xf numFmtId=""0"" fontId=""0"" fillId=""0"" borderId=""0"" xfId=""0""/><xf numFmtId=""0"" fontId=""1"" fillId=""0"" borderId=""0"" xfId=""0"" applyFont=""1"" applyAlignment=""1""><alignment horizontal=""center"" vertical=""center"" wrapText=""1""/></xf><xf numFmtId=""0"" fontId=""2"" fillId=""0"" borderId=""0"" xfId=""0"" applyFont=""1"" applyAlignment=""1""><alignment horizontal=""left"" vertical=""center"" wrapText=""1""/></xf><xf numFmtId=""0"" fontId=""3"" fillId=""2"" borderId=""1"" xfId=""0"" applyFont=""1"" applyFill=""1"" applyBorder=""1"" applyAlignment=""1""><alignment horizontal=""center"" vertical=""center"" wrapText=""1""/></xf><xf numFmtId=""0"" fontId=""0"" fillId=""0"" borderId=""1"" xfId=""0"" applyBorder=""1"" applyAlignment=""1""><alignment horizontal=""left"" vertical=""top"" wrapText=""1""/></xf><xf numFmtId=""2"" fontId=""0"" fillId=""0"" borderId=""1"" xfId=""0"" applyNumberFormat=""1"" applyBorder=""1"" applyAlignment=""1""><alignment horizontal=""center"" vertical=""center"" wrapText=""1""/></xf><xf numFmtId=""0"" fontId=""4"" fillId=""6"" borderId=""1"" xfId=""0"" applyFont=""1"" applyFill=""1"" applyBorder=""1"" applyAlignment=""1""><alignment horizontal=""left"" vertical=""top"" wrapText=""1""/></xf><xf numFmtId=""0"" fontId=""4"" fillId=""3"" borderId=""1"" xfId=""0"" applyFont=""1"" applyFill=""1"" applyBorder=""1"" applyAlignment=""1""><alignment horizontal=""center"" vertical=""center"" wrapText=""1""/></xf><xf numFmtId=""0"" fontId=""4"" fillId=""4"" borderId=""1"" xfId=""0"" applyFont=""1"" applyFill=""1"" applyBorder=""1"" applyAlignment=""1""><alignment horizontal=""center"" vertical=""center"" wrapText=""1""/></xf><xf numFmtId=""0"" fontId=""4"" fillId=""5"" borderId=""1"" xfId=""0"" applyFont=""1"" applyFill=""1"" applyBorder=""1"" applyAlignment=""1""><alignment horizontal=""center"" vertical=""center"" wrapText=""1""/></xf></cellXfs><cellStyles count=""1""><cellStyle name=""Normal"" xfId=""0"" builtinId=""0""/></cellStyles></styleSheet>";

        /// <summary>
        /// Writes one row whose single text spans all twelve columns, then advances the row
        /// counter.
        /// </summary>
        private static void AppendExcelTitleRow(StringBuilder sheetData, List<string> mergedRanges, ref int row, int styleIndex, int height, string text)
        {
            sheetData.Append($"<row r=\"{row}\" ht=\"{height}\" customHeight=\"1\">");
            AppendExcelMergedCell(sheetData, mergedRanges, row, 1, 12, styleIndex, text);
            sheetData.Append("</row>");
            row++;
        }

        /// <summary>
        /// A 48-point row holding two label and value pairs: labels in A–B and G–H (style 6),
        /// values in C–F and I–L (style 4).
        /// </summary>
        private static void AppendExcelParameterRow(StringBuilder sheetData, List<string> mergedRanges, ref int row, string label1, string value1, string label2, string value2)
        {
            sheetData.Append($"<row r=\"{row}\" ht=\"48\" customHeight=\"1\">");
            AppendExcelMergedCell(sheetData, mergedRanges, row, 1, 2, 6, label1);
            AppendExcelMergedCell(sheetData, mergedRanges, row, 3, 6, 4, value1);
            AppendExcelMergedCell(sheetData, mergedRanges, row, 7, 8, 6, label2);
            AppendExcelMergedCell(sheetData, mergedRanges, row, 9, 12, 4, value2);
            sheetData.Append("</row>");
            row++;
        }

        /// <summary>
        /// Writes the text into the first cell and empty styled cells for the rest, so the fill and
        /// borders cover the whole merged area.
        /// </summary>
        private static void AppendExcelMergedCell(StringBuilder sheetData, List<string> mergedRanges, int row, int firstCol, int lastCol, int styleIndex, string text)
        {
            sheetData.Append(CreateExcelTextCellXml(firstCol, row, styleIndex, text));
            for (int col = firstCol + 1; col <= lastCol; col++)
            {
                sheetData.Append(CreateExcelTextCellXml(col, row, styleIndex, ""));
            }

            // A one-column span adds no range; a span of row 5, columns 1 to 12, adds "A5:L5".
            if (lastCol > firstCol)
            {
                mergedRanges.Add($"{ColLetterName(firstCol)}{row}:{ColLetterName(lastCol)}{row}");
            }
        }

        /// <summary>
        /// Maps a 1-based column to a single letter starting at 'A' (1 → A, 12 → L); every call
        /// here uses columns 1 to 12.
        /// </summary>
        private static string ColLetterName(int col) => ((char)(65 + col - 1)).ToString();

        private static string CreateExcelTextCellXml(int col, int row, int styleIndex, string text)
        {
            // Inline strings keep the text inside the sheet, so the package needs no
            // shared-strings part.
            return $"<c r=\"{ColLetterName(col)}{row}\" s=\"{styleIndex}\" t=\"inlineStr\"><is><t>{EscapeXml(text)}</t></is></c>";
        }

        private static string CreateExcelNumberCellXml(int col, int row, int styleIndex, double value)
        {
            // The invariant culture keeps '.' as the decimal separator in the XML whatever the
            // user's locale, so 2.5 is never written as "2,5".
            return $"<c r=\"{ColLetterName(col)}{row}\" s=\"{styleIndex}\"><v>{value.ToString(CultureInfo.InvariantCulture)}</v></c>";
        }

        /// <summary>
        /// Writes one UTF-8 text part into the archive.
        /// </summary>
        private static void WriteZipTextEntry(ZipArchive archive, string entryName, string content)
        {
            // No byte order mark is written; disposing the writer closes the entry stream, which a
            // create-mode archive needs before the next entry can be opened.
            using (var writer = new StreamWriter(archive.CreateEntry(entryName, CompressionLevel.Fastest).Open(), new UTF8Encoding(false)))
            {
                writer.Write(content);
            }
        }

        private static string EscapeXml(string text)
        {
            // Replaces XML special characters with entities; null input and a null result both
            // become an empty string.
            return SecurityElement.Escape(text ?? string.Empty) ?? string.Empty;
        }

        /// <summary>
        /// Closes the window without saving; nothing is written until an export button is used.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
