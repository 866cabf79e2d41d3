/*
 * Holds the program's fixed text constants and its adjustable settings in one static class, and
 * stores the adjustable values in a JSON file beside the executable. Each setting is a static
 * property with an inline default. On first use the static constructor calls Load, which
 * overwrites those defaults with acceptable values from the file. Save copies the current values
 * into the private SettingsData shape and writes it out, while ResetToDefaults and
 * ResetColorsToDefaults put the values back to what the initializers use. GetColor and GetBrush
 * turn the stored color strings into WPF colors and frozen brushes.
 */
namespace DaltaZo.Constants
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.Json;

    /// <summary>
    /// All members are static and shared by the whole process, so code that sets a property changes
    /// it for every later reader. Nothing here raises change notifications, so readers must fetch a
    /// value again to see an update.
    /// </summary>
    public static class ProjectConstants
    {
        /// <summary>
        /// The path is built from the application's base directory, not the working directory, so
        /// the file is found the same way wherever the program is started from; Save and Load both
        /// use this one path. Because it has an initializer, it is set before the static
        /// constructor body runs Load.
        /// </summary>
        private static readonly string SettingsFilePath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "system_settings.json");

        /// <summary>
        /// The explicit static constructor runs once, on first access to any static property or
        /// method. Reading a const does not trigger it, since consts are compiled into the caller.
        /// Property initializers run before it, so Load starts from the inline defaults and
        /// overrides only what the file supplies.
        /// </summary>
        static ProjectConstants()
        {
            ProjectConstants.Load();
        }

        /// <summary>
        /// Consts are copied into each calling assembly at compile time, so changing one requires
        /// rebuilding the callers; none of them take part in Save, Load or the reset methods.
        /// </summary>
        public const string CurrentVersion = "1.0";
        public const string DefaultProjectName = "Новый проект";
        public const string DefaultBaseFloorName = "Этаж 1";
        public const string AppDataFolderName = "DaltaZo";
        public const string AppDataCatalogFileName = "block_catalog.json";
        public const string DefaultSeriesPrefix = "Серия ";
        public const string UnnamedSeriesTag = "Без серии";
        // Block marks of the insert panel: a corner mark is its wall mark plus the side letter
        // (ПСБ + У = ПСБУ left, ПСБ + П = ПСБП right). Type2 is the second block system, which has
        // no corner blocks; marks of it, or of reinforced (А) blocks, fall back to the ПСБ corners.
        public const string LeftCorner = "У";
        public const string RightCorner = "П";
        public const string Ralmebex = "ПСБ";
        public const string Type2 = "РМБ";
        public const string Kes = "А";
        // Block notes written and read back when a RALMEBEX or wall block is resized along its
        // wall: parts are joined with SimpleStringSep (" + ") or RalmebexNoteSeparator (", ").
        public const string SimpleStringSep = " + ";
        public const string RalmebexNoteSeparator = ", ";
        public const string WarehouseUnusedMark = "-";
        /// <summary>
        /// Notes are read back by their text, so editing any of these strings changes what new
        /// notes contain and can stop notes already stored from being recognised.
        /// </summary>
        public const string BlockPlanAlgorithmName = "Слияние с соседним блоком";
        public const string BlockPlanAlgorithmAngled = "косой рез";
        /// <summary>
        /// This text begins with the whole of BlockPlanAlgorithmAngled, so a Contains search for
        /// that name also matches this note.
        /// </summary>
        public const string AngledCornerCutNote = "косой рез по углу";
        public const string BlockPlanAlgorithmOpeningNote = "у проёма";
        public const string OpeningEndFaceNote = "торец у проёма";
        public const string OpeningCutoutNote = "вырез под проём";
        /// <summary>
        /// Its text is identical to OpeningCutoutNote, so code that matches on the string cannot
        /// tell which of the two constants produced it.
        /// </summary>
        public const string BlockPlanAlgorithmOpenCutout = "вырез под проём";
        public const string Thickness300Note = "стена 300";
        public const string TeeJointNote = "Т-узел";
        public const string ConvexTeeJointNote = "Выпуклый Т-узел";
        public const string CornerNote = "Угол";
        public const string LintelTrimNotePrefix = "Перемычка: подрезка ";
        /// <summary>
        /// The text "подрезка " also occurs inside LintelTrimNotePrefix and
        /// CornerCorrectionTrimPrefix, so a plain Contains search for it matches lintel and
        /// corner-correction notes as well. StartsWith does not match them, because those two begin
        /// with other words.
        /// </summary>
        public const string RalmebexTrimPrefix = "подрезка ";
        public const string RalmebexTrimSuffix = " мм";
        public const string CutTrimPrefix = "Рез из ";
        public const string CutTrimSeparator = " мм, обрезок ";
        /// <summary>
        /// This suffix ends with the same words as AtStartKeyword, and TrimStart contains them too,
        /// so a search for AtStartKeyword finds notes built with either.
        /// </summary>
        public const string StartCutTrimSuffix = " мм в начале";
        public const string EndCutTrimSuffix = " мм в конце";
        public const string AtStartKeyword = "в начале";
        public const string TrimStart = "рез в начале";
        public const string TrimEnd = "рез в конце";
        public const string LintelSideTrimPrefix = "Подрезка у проёма: из ";
        /// <summary>
        /// Same text as CutTrimSeparator; only the prefix tells a lintel side trim from a plain
        /// cut.
        /// </summary>
        public const string LintelSideTrimSeparator = " мм, обрезок ";
        public const string LintelSideTrimSuffix = " мм";
        public const string CornerCorrectionTrimPrefix = "Коррекция угла: подрезка ";
        public const string BlockPlanAlgorithmCornerMaster = "угловой блок";
        // The correction part written with the two texts above, and any part that starts it.
        public const string AlgorithmCorrectionProduct = @"Коррекция угла: подрезка \d+ \([^)]*\)";
        /// <summary>
        /// Anchored with ^, so it matches only text that begins with the correction prefix, whereas
        /// the product pattern above is unanchored and finds the part anywhere inside a longer
        /// note.
        /// </summary>
        public const string AlgorithmCorrectionCalc = @"^Коррекция угла";

        /// <summary>
        /// Load takes a file value only when it is above zero; the setter itself accepts any value.
        /// </summary>
        public static double GridStep { get; set; } = 100;
        /// <summary>
        /// The four Available lists are not saved, loaded or reset. Each getter hands out the same
        /// mutable list, so an Add or Remove on it is seen by all readers for the rest of the
        /// process.
        /// </summary>
        public static List<double> AvailableWallThicknesses { get; set; } = [100.0, 200.0, 300.0, 400.0];
        public static List<double> AvailableMegaBlockThicknesses { get; set; } = [300.0, 400.0];
        public static List<double> AvailableRalmebexThicknesses { get; set; } = [100.0, 200.0, 300.0, 400.0];
        /// <summary>
        /// Enumerable.Range(1, 60) yields the 60 integers 1 through 60, materialised once into a
        /// list.
        /// </summary>
        public static List<int> AvailableCourseCounts { get; set; } = Enumerable.Range(1, 60).ToList();
        public static double DefaultWallThickness { get; set; } = 300.0;
        public static int DefaultCourseCount { get; set; } = 5;
        public static double CourseHeight { get; set; } = 600.0;
        /// <summary>
        /// Computed on each read rather than stored, so it follows later changes to either factor
        /// and is never saved. With the defaults it is 5 × 600 = 3000; after Load sets
        /// DefaultCourseCount to 8, it reads 8 × 600 = 4800.
        /// </summary>
        public static double DefaultWallHeight => ProjectConstants.DefaultCourseCount * ProjectConstants.CourseHeight;

        /// <summary>
        /// RegularBlockLength and the two corner lengths are reset by ResetToDefaults but have no
        /// counterpart in SettingsData. A value assigned to them at run time is therefore not
        /// written by Save and reverts to its initializer on the next start.
        /// </summary>
        public static double RegularBlockLength { get; set; } = 2400.0;
        public static double CornerBlockLength300 { get; set; } = 1500.0;
        public static double CornerBlockLength400 { get; set; } = 1600.0;

        /// <summary>
        /// The four Ralmebex sizes are saved, and Load keeps a file value for them only when it is
        /// above zero.
        /// </summary>
        public static double RalmebexBlockLength { get; set; } = 600.0;
        public static double RalmebexCourseHeight { get; set; } = 300.0;
        public static double RalmebexFlatCourseHeight { get; set; } = 200.0;
        public static double RalmebexEdgeCourseHeight { get; set; } = 400.0;

        /// <summary>
        /// Lock, cut and overlap sizes are saved and filtered by Load the same way: a zero or
        /// negative value in the file, or a missing key, leaves the current value in place.
        /// </summary>
        public static double LockWidth { get; set; } = 100.0;
        public static double LockDepth { get; set; } = 50.0;
        public static double MinCutLength { get; set; } = 100.0;
        public static double MinimumSeamOverlap { get; set; } = 200.0;
        public static double RalmebexMinimumSeamOverlap { get; set; } = 150.0;
        public static double LintelSupportOverlap { get; set; } = 200.0;

        /// <summary>
        /// Load assigns these six flags without any check, so a file that lacks one of them sets it
        /// to false, the default for bool. Since all six start as false, a missing key matches the
        /// initial state.
        /// </summary>
        public static bool MiterTopRowUBlocksWhenNoCornerU { get; set; } = false;
        public static bool AllowDoubleFlatOffcuts { get; set; } = false;
        public static bool AllowLocklessOffcutPairing { get; set; } = false;
        public static bool EliminateOffcutRemnants { get; set; } = false;
        public static bool AllowLayoutOverWideOpenings { get; set; } = false;
        public static bool OfferRalmebexHeightLevelingCourse { get; set; } = false;

        /// <summary>
        /// Widths and heights come from the file only when above zero, but elevations are tested
        /// with &gt;= 0 and so accept zero. A missing elevation key deserializes as 0 and is
        /// applied: a file without DefaultWindowElevation sets it to 0 rather than keeping 900.
        /// </summary>
        public static double DefaultWindowWidth { get; set; } = 1500.0;
        public static double DefaultWindowHeight { get; set; } = 1500.0;
        public static double DefaultWindowElevation { get; set; } = 900.0;
        public static double DefaultDoorWidth { get; set; } = 900.0;
        public static double DefaultDoorHeight { get; set; } = 2100.0;
        public static double DefaultDoorElevation { get; set; } = 0.0;
        public static double DefaultGateWidth { get; set; } = 3000.0;
        public static double DefaultGateHeight { get; set; } = 2500.0;
        public static double DefaultGateElevation { get; set; } = 0.0;
        public static double DefaultEmptyOpeningWidth { get; set; } = 1000.0;
        public static double DefaultEmptyOpeningHeight { get; set; } = 2100.0;
        public static double DefaultEmptyOpeningElevation { get; set; } = 0.0;

        /// <summary>
        /// Loaded only when above zero, so the file cannot set it to 0 or below.
        /// </summary>
        public static int MaxUndoSteps { get; set; } = 50;

        /// <summary>
        /// Each color default comes from a call on Lc, and ResetColorsToDefaults repeats the same
        /// call for the same property, so the two lists must stay paired. Some calls are shared:
        /// kkd feeds both selected colors, and kke feeds WallHovered and SnapMarker.
        /// </summary>
        public static string Color2DWallNormal { get; set; } = Lc.kkc();
        public static string Color2DBalconyRailing { get; set; } = Lc.hjt();
        public static string Color2DWallSelected { get; set; } = Lc.kkd();
        public static string Color2DWallHovered { get; set; } = Lc.kke();
        public static string Color2DActiveContour { get; set; } = Lc.kkf();
        public static string Color2DNodeNormal { get; set; } = Lc.kkg();
        public static string Color2DDimensionNormal { get; set; } = Lc.kkh();
        public static string Color2DDimensionSelected { get; set; } = Lc.kkd();
        public static string Color2DSnapMarker { get; set; } = Lc.kke();

        /// <summary>
        /// kkj supplies both Color3DCutMegaBlockStarter and Color3DStartFaceOrEdge. The two start
        /// out equal but are stored, saved and loaded separately, so changing one leaves the other
        /// as it was.
        /// </summary>
        public static string Color3DCutMegaBlockWall { get; set; } = Lc.kki();
        public static string Color3DCutMegaBlockStarter { get; set; } = Lc.kkj();
        public static string Color3DCutMegaBlockCorner { get; set; } = Lc.kkk();
        public static string Color3DCutMegaBlockU { get; set; } = Lc.kkl();
        public static string Color3DCutCornerAndRalmebexU { get; set; } = Lc.kkm();
        public static string Color3DCutRalmebexBlock { get; set; } = Lc.kkn();
        public static string Color3DCutLintelBlock { get; set; } = Lc.hjk();
        public static string Color3DLockedBlock { get; set; } = Lc.kko();
        public static string Color3DSelectedBlock { get; set; } = Lc.kkp();
        public static string Color3DOffcutLinkedBlock { get; set; } = Lc.kkq();
        public static string Color3DOffcutLinkLine { get; set; } = Lc.kkr();
        public static string Color3DOffcutWarehouseBadge { get; set; } = Lc.hkr();
        public static string Color3DOffcutScrapBadge { get; set; } = Lc.kks();
        public static string Color3DPhantomBlock { get; set; } = Lc.kkt();
        public static string Color3DHoverFaceOrEdge { get; set; } = Lc.kku();
        public static string Color3DStartFaceOrEdge { get; set; } = Lc.kkj();
        public static string Color3DRulerLine { get; set; } = Lc.kkv();

        /// <summary>
        /// kkf is shared with Color2DActiveContour in the same way. Colors are held as text and
        /// nothing checks them when set, so a string that does not parse only shows up later, when
        /// GetColor returns its fallback.
        /// </summary>
        public static string ColorPlanCutBlockOutline { get; set; } = Lc.kkw();
        public static string ColorPlanCutBlockFill { get; set; } = Lc.kkx();
        public static string ColorPlanScheduleHighlight { get; set; } = Lc.kkf();

        /// <summary>
        /// Converts a hex color string to a System.Windows.Media color, returning the fallback when it cannot be parsed.
        /// </summary>
        public static System.Windows.Media.Color GetColor(string hex, System.Windows.Media.Color fallback)
        {
            // Null, empty or whitespace text returns the fallback without attempting a conversion.
            if (string.IsNullOrWhiteSpace(hex)) return fallback;
            try
            {
                // ColorConverter accepts forms such as "#RRGGBB", "#AARRGGBB" and named colors
                // like "Red", and Trim lets " #FF0000 " parse. An unknown name or bad hex throws,
                // and the catch below turns that into the fallback.
                var converted = System.Windows.Media.ColorConverter.ConvertFromString(hex.Trim());
                // ConvertFromString returns object, so the pattern test guards the unboxing and
                // sends any non-Color result to the fallback.
                if (converted is System.Windows.Media.Color col)
                    return col;
            }
            catch { /* ignore conversion failures */ }
            return fallback;
        }

        /// <summary>
        /// Returns a new brush on each call. The parsed color's own alpha is discarded and replaced
        /// by the alpha argument: "#80FF0000" with the default 255 gives opaque red, and with alpha
        /// 128 it gives half-transparent red. Text that cannot be parsed gives gray.
        /// </summary>
        public static System.Windows.Media.SolidColorBrush GetBrush(string hex, byte alpha = 255)
        {
            var col = ProjectConstants.GetColor(hex, System.Windows.Media.Colors.Gray);
            var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(alpha, col.R, col.G, col.B));
            // Freezing makes the brush immutable, which lets WPF share it across threads and skip
            // change tracking; a caller that needs to modify it must Clone it first.
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Resets all color properties back to their factory default values.
        /// </summary>
        public static void ResetColorsToDefaults()
        {
            // Only the values in memory change; nothing reaches the settings file until Save is
            // called.
            ProjectConstants.Color2DWallNormal = Lc.kkc();
            ProjectConstants.Color2DBalconyRailing = Lc.hjt();
            ProjectConstants.Color2DWallSelected = Lc.kkd();
            ProjectConstants.Color2DWallHovered = Lc.kke();
            ProjectConstants.Color2DActiveContour = Lc.kkf();
            ProjectConstants.Color2DNodeNormal = Lc.kkg();
            ProjectConstants.Color2DDimensionNormal = Lc.kkh();
            ProjectConstants.Color2DDimensionSelected = Lc.kkd();
            ProjectConstants.Color2DSnapMarker = Lc.kke();

            ProjectConstants.Color3DCutMegaBlockWall = Lc.kki();
            ProjectConstants.Color3DCutMegaBlockStarter = Lc.kkj();
            ProjectConstants.Color3DCutMegaBlockCorner = Lc.kkk();
            ProjectConstants.Color3DCutMegaBlockU = Lc.kkl();
            ProjectConstants.Color3DCutCornerAndRalmebexU = Lc.kkm();
            ProjectConstants.Color3DCutRalmebexBlock = Lc.kkn();
            ProjectConstants.Color3DCutLintelBlock = Lc.hjk();
            ProjectConstants.Color3DLockedBlock = Lc.kko();
            ProjectConstants.Color3DSelectedBlock = Lc.kkp();
            ProjectConstants.Color3DOffcutLinkedBlock = Lc.kkq();
            ProjectConstants.Color3DOffcutLinkLine = Lc.kkr();
            ProjectConstants.Color3DOffcutWarehouseBadge = Lc.hkr();
            ProjectConstants.Color3DOffcutScrapBadge = Lc.kks();
            ProjectConstants.Color3DPhantomBlock = Lc.kkt();
            ProjectConstants.Color3DHoverFaceOrEdge = Lc.kku();
            ProjectConstants.Color3DStartFaceOrEdge = Lc.kkj();
            ProjectConstants.Color3DRulerLine = Lc.kkv();

            ProjectConstants.ColorPlanCutBlockOutline = Lc.kkw();
            ProjectConstants.ColorPlanCutBlockFill = Lc.kkx();
            ProjectConstants.ColorPlanScheduleHighlight = Lc.kkf();
        }

        /// <summary>
        /// Resets the configurable settings, including user modifications, back to factory defaults.
        /// </summary>
        public static void ResetToDefaults()
        {
            // Every literal here repeats a property initializer above. A default changed in one
            // place must be changed in the other, or a reset gives a different value than a fresh
            // start without a settings file. The Available lists are left as they are, and no Save
            // is made.
            ProjectConstants.GridStep = 100;
            ProjectConstants.DefaultWallThickness = 300.0;
            ProjectConstants.DefaultCourseCount = 5;
            ProjectConstants.CourseHeight = 600.0;

            ProjectConstants.RegularBlockLength = 2400.0;
            ProjectConstants.CornerBlockLength300 = 1500.0;
            ProjectConstants.CornerBlockLength400 = 1600.0;

            ProjectConstants.RalmebexBlockLength = 600.0;
            ProjectConstants.RalmebexCourseHeight = 300.0;
            ProjectConstants.RalmebexFlatCourseHeight = 200.0;
            ProjectConstants.RalmebexEdgeCourseHeight = 400.0;

            ProjectConstants.LockWidth = 100.0;
            ProjectConstants.LockDepth = 50.0;
            ProjectConstants.MinCutLength = 100.0;
            ProjectConstants.MinimumSeamOverlap = 200.0;
            ProjectConstants.RalmebexMinimumSeamOverlap = 150.0;
            ProjectConstants.LintelSupportOverlap = 200.0;

            ProjectConstants.MiterTopRowUBlocksWhenNoCornerU = false;
            ProjectConstants.AllowDoubleFlatOffcuts = false;
            ProjectConstants.AllowLocklessOffcutPairing = false;
            ProjectConstants.EliminateOffcutRemnants = false;
            ProjectConstants.AllowLayoutOverWideOpenings = false;
            ProjectConstants.OfferRalmebexHeightLevelingCourse = false;

            ProjectConstants.DefaultWindowWidth = 1500.0;
            ProjectConstants.DefaultWindowHeight = 1500.0;
            ProjectConstants.DefaultWindowElevation = 900.0;
            ProjectConstants.DefaultDoorWidth = 900.0;
            ProjectConstants.DefaultDoorHeight = 2100.0;
            ProjectConstants.DefaultDoorElevation = 0.0;
            ProjectConstants.DefaultGateWidth = 3000.0;
            ProjectConstants.DefaultGateHeight = 2500.0;
            ProjectConstants.DefaultGateElevation = 0.0;
            ProjectConstants.DefaultEmptyOpeningWidth = 1000.0;
            ProjectConstants.DefaultEmptyOpeningHeight = 2100.0;
            ProjectConstants.DefaultEmptyOpeningElevation = 0.0;

            ProjectConstants.MaxUndoSteps = 50;

            // Colors are reset last through the shared method, so both reset paths use one set of
            // Lc calls.
            ProjectConstants.ResetColorsToDefaults();
        }

        /// <summary>
        /// Saves all current values to a configuration JSON file.
        /// </summary>
        public static void Save()
        {
            // The whole body is inside the try, and the catch swallows every exception, so a
            // locked file, a read-only directory or a missing write permission goes unreported to
            // the caller.
            try
            {
                // Takes a snapshot of the current values. RegularBlockLength, the corner lengths
                // and the Available lists have no field here and are not written. A new setting
                // needs a property in SettingsData, a line here and a line in Load.
                var settings = new SettingsData
                {
                    GridStep = ProjectConstants.GridStep,
                    DefaultWallThickness = ProjectConstants.DefaultWallThickness,
                    DefaultCourseCount = ProjectConstants.DefaultCourseCount,
                    CourseHeight = ProjectConstants.CourseHeight,
                    RalmebexBlockLength = ProjectConstants.RalmebexBlockLength,
                    RalmebexCourseHeight = ProjectConstants.RalmebexCourseHeight,
                    RalmebexFlatCourseHeight = ProjectConstants.RalmebexFlatCourseHeight,
                    RalmebexEdgeCourseHeight = ProjectConstants.RalmebexEdgeCourseHeight,
                    LockWidth = ProjectConstants.LockWidth,
                    LockDepth = ProjectConstants.LockDepth,
                    MinCutLength = ProjectConstants.MinCutLength,
                    MinimumSeamOverlap = ProjectConstants.MinimumSeamOverlap,
                    RalmebexMinimumSeamOverlap = ProjectConstants.RalmebexMinimumSeamOverlap,
                    LintelSupportOverlap = ProjectConstants.LintelSupportOverlap,
                    MiterTopRowUBlocksWhenNoCornerU = ProjectConstants.MiterTopRowUBlocksWhenNoCornerU,
                    AllowDoubleFlatOffcuts = ProjectConstants.AllowDoubleFlatOffcuts,
                    AllowLocklessOffcutPairing = ProjectConstants.AllowLocklessOffcutPairing,
                    EliminateOffcutRemnants = ProjectConstants.EliminateOffcutRemnants,
                    AllowLayoutOverWideOpenings = ProjectConstants.AllowLayoutOverWideOpenings,
                    OfferRalmebexHeightLevelingCourse = ProjectConstants.OfferRalmebexHeightLevelingCourse,
                    DefaultWindowWidth = ProjectConstants.DefaultWindowWidth,
                    DefaultWindowHeight = ProjectConstants.DefaultWindowHeight,
                    DefaultWindowElevation = ProjectConstants.DefaultWindowElevation,
                    DefaultDoorWidth = ProjectConstants.DefaultDoorWidth,
                    DefaultDoorHeight = ProjectConstants.DefaultDoorHeight,
                    DefaultDoorElevation = ProjectConstants.DefaultDoorElevation,
                    DefaultGateWidth = ProjectConstants.DefaultGateWidth,
                    DefaultGateHeight = ProjectConstants.DefaultGateHeight,
                    DefaultGateElevation = ProjectConstants.DefaultGateElevation,
                    DefaultEmptyOpeningWidth = ProjectConstants.DefaultEmptyOpeningWidth,
                    DefaultEmptyOpeningHeight = ProjectConstants.DefaultEmptyOpeningHeight,
                    DefaultEmptyOpeningElevation = ProjectConstants.DefaultEmptyOpeningElevation,
                    MaxUndoSteps = ProjectConstants.MaxUndoSteps,
                    Color2DWallNormal = ProjectConstants.Color2DWallNormal,
                    Color2DBalconyRailing = ProjectConstants.Color2DBalconyRailing,
                    Color2DWallSelected = ProjectConstants.Color2DWallSelected,
                    Color2DWallHovered = ProjectConstants.Color2DWallHovered,
                    Color2DActiveContour = ProjectConstants.Color2DActiveContour,
                    Color2DNodeNormal = ProjectConstants.Color2DNodeNormal,
                    Color2DDimensionNormal = ProjectConstants.Color2DDimensionNormal,
                    Color2DDimensionSelected = ProjectConstants.Color2DDimensionSelected,
                    Color2DSnapMarker = ProjectConstants.Color2DSnapMarker,
                    Color3DCutMegaBlockWall = ProjectConstants.Color3DCutMegaBlockWall,
                    Color3DCutMegaBlockStarter = ProjectConstants.Color3DCutMegaBlockStarter,
                    Color3DCutMegaBlockCorner = ProjectConstants.Color3DCutMegaBlockCorner,
                    Color3DCutMegaBlockU = ProjectConstants.Color3DCutMegaBlockU,
                    Color3DCutCornerAndRalmebexU = ProjectConstants.Color3DCutCornerAndRalmebexU,
                    Color3DCutRalmebexBlock = ProjectConstants.Color3DCutRalmebexBlock,
                    Color3DCutLintelBlock = ProjectConstants.Color3DCutLintelBlock,
                    Color3DLockedBlock = ProjectConstants.Color3DLockedBlock,
                    Color3DSelectedBlock = ProjectConstants.Color3DSelectedBlock,
                    Color3DOffcutLinkedBlock = ProjectConstants.Color3DOffcutLinkedBlock,
                    Color3DOffcutLinkLine = ProjectConstants.Color3DOffcutLinkLine,
                    Color3DOffcutWarehouseBadge = ProjectConstants.Color3DOffcutWarehouseBadge,
                    Color3DOffcutScrapBadge = ProjectConstants.Color3DOffcutScrapBadge,
                    Color3DPhantomBlock = ProjectConstants.Color3DPhantomBlock,
                    Color3DHoverFaceOrEdge = ProjectConstants.Color3DHoverFaceOrEdge,
                    Color3DStartFaceOrEdge = ProjectConstants.Color3DStartFaceOrEdge,
                    Color3DRulerLine = ProjectConstants.Color3DRulerLine,
                    ColorPlanCutBlockOutline = ProjectConstants.ColorPlanCutBlockOutline,
                    ColorPlanCutBlockFill = ProjectConstants.ColorPlanCutBlockFill,
                    ColorPlanScheduleHighlight = ProjectConstants.ColorPlanScheduleHighlight
                };

                // Serialization writes property names as they are declared, and the default read
                // in Load matches them case-sensitively, so renaming a SettingsData property
                // leaves the old key in existing files unread.
                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(settings, options);
                // WriteAllText creates the file or replaces its whole content; nothing is merged
                // with what was there.
                File.WriteAllText(ProjectConstants.SettingsFilePath, json);
            }
            catch { /* Ignore save failures to avoid application crashes */ }
        }

        /// <summary>
        /// Loads all standard variables from the local configuration JSON file.
        /// </summary>
        public static void Load()
        {
            try
            {
                // A missing file returns at once and leaves the current values, which on the first
                // call are the initializers.
                if (!File.Exists(ProjectConstants.SettingsFilePath)) return;

                var json = File.ReadAllText(ProjectConstants.SettingsFilePath);
                // Keys absent from the file take the type defaults 0, false or null, which is why
                // the checks below treat non-positive numbers and blank strings as unset. Unknown
                // keys are ignored. A JSON type mismatch throws here, before any assignment, so a
                // malformed file changes nothing.
                var settings = JsonSerializer.Deserialize<SettingsData>(json);
                // Deserialize returns null when the file holds the JSON literal null.
                if (settings == null) return;

                // Nothing is reset first. When Load is called again later, values the file rejects
                // or lacks keep what was set in memory, not the initializer.
                if (settings.GridStep > 0) ProjectConstants.GridStep = settings.GridStep;
                if (settings.DefaultWallThickness > 0) ProjectConstants.DefaultWallThickness = settings.DefaultWallThickness;
                if (settings.DefaultCourseCount > 0) ProjectConstants.DefaultCourseCount = settings.DefaultCourseCount;
                // CourseHeight is also a factor of DefaultWallHeight, so loading it changes that
                // derived value too.
                if (settings.CourseHeight > 0) ProjectConstants.CourseHeight = settings.CourseHeight;
                if (settings.RalmebexBlockLength > 0) ProjectConstants.RalmebexBlockLength = settings.RalmebexBlockLength;
                if (settings.RalmebexCourseHeight > 0) ProjectConstants.RalmebexCourseHeight = settings.RalmebexCourseHeight;
                if (settings.RalmebexFlatCourseHeight > 0) ProjectConstants.RalmebexFlatCourseHeight = settings.RalmebexFlatCourseHeight;
                if (settings.RalmebexEdgeCourseHeight > 0) ProjectConstants.RalmebexEdgeCourseHeight = settings.RalmebexEdgeCourseHeight;
                if (settings.LockWidth > 0) ProjectConstants.LockWidth = settings.LockWidth;
                if (settings.LockDepth > 0) ProjectConstants.LockDepth = settings.LockDepth;
                if (settings.MinCutLength > 0) ProjectConstants.MinCutLength = settings.MinCutLength;
                if (settings.MinimumSeamOverlap > 0) ProjectConstants.MinimumSeamOverlap = settings.MinimumSeamOverlap;
                if (settings.RalmebexMinimumSeamOverlap > 0) ProjectConstants.RalmebexMinimumSeamOverlap = settings.RalmebexMinimumSeamOverlap;
                if (settings.LintelSupportOverlap > 0) ProjectConstants.LintelSupportOverlap = settings.LintelSupportOverlap;
                ProjectConstants.MiterTopRowUBlocksWhenNoCornerU = settings.MiterTopRowUBlocksWhenNoCornerU;
                ProjectConstants.AllowDoubleFlatOffcuts = settings.AllowDoubleFlatOffcuts;
                ProjectConstants.AllowLocklessOffcutPairing = settings.AllowLocklessOffcutPairing;
                ProjectConstants.EliminateOffcutRemnants = settings.EliminateOffcutRemnants;
                ProjectConstants.AllowLayoutOverWideOpenings = settings.AllowLayoutOverWideOpenings;
                ProjectConstants.OfferRalmebexHeightLevelingCourse = settings.OfferRalmebexHeightLevelingCourse;

                if (settings.DefaultWindowWidth > 0) ProjectConstants.DefaultWindowWidth = settings.DefaultWindowWidth;
                if (settings.DefaultWindowHeight > 0) ProjectConstants.DefaultWindowHeight = settings.DefaultWindowHeight;
                if (settings.DefaultWindowElevation >= 0) ProjectConstants.DefaultWindowElevation = settings.DefaultWindowElevation;
                if (settings.DefaultDoorWidth > 0) ProjectConstants.DefaultDoorWidth = settings.DefaultDoorWidth;
                if (settings.DefaultDoorHeight > 0) ProjectConstants.DefaultDoorHeight = settings.DefaultDoorHeight;
                if (settings.DefaultDoorElevation >= 0) ProjectConstants.DefaultDoorElevation = settings.DefaultDoorElevation;
                if (settings.DefaultGateWidth > 0) ProjectConstants.DefaultGateWidth = settings.DefaultGateWidth;
                if (settings.DefaultGateHeight > 0) ProjectConstants.DefaultGateHeight = settings.DefaultGateHeight;
                if (settings.DefaultGateElevation >= 0) ProjectConstants.DefaultGateElevation = settings.DefaultGateElevation;
                if (settings.DefaultEmptyOpeningWidth > 0) ProjectConstants.DefaultEmptyOpeningWidth = settings.DefaultEmptyOpeningWidth;
                if (settings.DefaultEmptyOpeningHeight > 0) ProjectConstants.DefaultEmptyOpeningHeight = settings.DefaultEmptyOpeningHeight;
                if (settings.DefaultEmptyOpeningElevation >= 0) ProjectConstants.DefaultEmptyOpeningElevation = settings.DefaultEmptyOpeningElevation;
                if (settings.MaxUndoSteps > 0) ProjectConstants.MaxUndoSteps = settings.MaxUndoSteps;

                // Load colors if present
                if (!string.IsNullOrWhiteSpace(settings.Color2DWallNormal)) ProjectConstants.Color2DWallNormal = settings.Color2DWallNormal;
                if (!string.IsNullOrWhiteSpace(settings.Color2DBalconyRailing)) ProjectConstants.Color2DBalconyRailing = settings.Color2DBalconyRailing;
                if (!string.IsNullOrWhiteSpace(settings.Color2DWallSelected)) ProjectConstants.Color2DWallSelected = settings.Color2DWallSelected;
                if (!string.IsNullOrWhiteSpace(settings.Color2DWallHovered)) ProjectConstants.Color2DWallHovered = settings.Color2DWallHovered;
                if (!string.IsNullOrWhiteSpace(settings.Color2DActiveContour)) ProjectConstants.Color2DActiveContour = settings.Color2DActiveContour;
                if (!string.IsNullOrWhiteSpace(settings.Color2DNodeNormal)) ProjectConstants.Color2DNodeNormal = settings.Color2DNodeNormal;
                if (!string.IsNullOrWhiteSpace(settings.Color2DDimensionNormal)) ProjectConstants.Color2DDimensionNormal = settings.Color2DDimensionNormal;
                if (!string.IsNullOrWhiteSpace(settings.Color2DDimensionSelected)) ProjectConstants.Color2DDimensionSelected = settings.Color2DDimensionSelected;
                if (!string.IsNullOrWhiteSpace(settings.Color2DSnapMarker)) ProjectConstants.Color2DSnapMarker = settings.Color2DSnapMarker;

                if (!string.IsNullOrWhiteSpace(settings.Color3DCutMegaBlockWall)) ProjectConstants.Color3DCutMegaBlockWall = settings.Color3DCutMegaBlockWall;
                if (!string.IsNullOrWhiteSpace(settings.Color3DCutMegaBlockStarter)) ProjectConstants.Color3DCutMegaBlockStarter = settings.Color3DCutMegaBlockStarter;
                if (!string.IsNullOrWhiteSpace(settings.Color3DCutMegaBlockCorner)) ProjectConstants.Color3DCutMegaBlockCorner = settings.Color3DCutMegaBlockCorner;
                if (!string.IsNullOrWhiteSpace(settings.Color3DCutMegaBlockU)) ProjectConstants.Color3DCutMegaBlockU = settings.Color3DCutMegaBlockU;
                if (!string.IsNullOrWhiteSpace(settings.Color3DCutCornerAndRalmebexU)) ProjectConstants.Color3DCutCornerAndRalmebexU = settings.Color3DCutCornerAndRalmebexU;
                if (!string.IsNullOrWhiteSpace(settings.Color3DCutRalmebexBlock)) ProjectConstants.Color3DCutRalmebexBlock = settings.Color3DCutRalmebexBlock;
                if (!string.IsNullOrWhiteSpace(settings.Color3DCutLintelBlock)) ProjectConstants.Color3DCutLintelBlock = settings.Color3DCutLintelBlock;
                if (!string.IsNullOrWhiteSpace(settings.Color3DLockedBlock)) ProjectConstants.Color3DLockedBlock = settings.Color3DLockedBlock;
                if (!string.IsNullOrWhiteSpace(settings.Color3DSelectedBlock)) ProjectConstants.Color3DSelectedBlock = settings.Color3DSelectedBlock;
                if (!string.IsNullOrWhiteSpace(settings.Color3DOffcutLinkedBlock)) ProjectConstants.Color3DOffcutLinkedBlock = settings.Color3DOffcutLinkedBlock;
                if (!string.IsNullOrWhiteSpace(settings.Color3DOffcutLinkLine)) ProjectConstants.Color3DOffcutLinkLine = settings.Color3DOffcutLinkLine;
                if (!string.IsNullOrWhiteSpace(settings.Color3DOffcutWarehouseBadge)) ProjectConstants.Color3DOffcutWarehouseBadge = settings.Color3DOffcutWarehouseBadge;
                if (!string.IsNullOrWhiteSpace(settings.Color3DOffcutScrapBadge)) ProjectConstants.Color3DOffcutScrapBadge = settings.Color3DOffcutScrapBadge;
                if (!string.IsNullOrWhiteSpace(settings.Color3DPhantomBlock)) ProjectConstants.Color3DPhantomBlock = settings.Color3DPhantomBlock;
                if (!string.IsNullOrWhiteSpace(settings.Color3DHoverFaceOrEdge)) ProjectConstants.Color3DHoverFaceOrEdge = settings.Color3DHoverFaceOrEdge;
                if (!string.IsNullOrWhiteSpace(settings.Color3DStartFaceOrEdge)) ProjectConstants.Color3DStartFaceOrEdge = settings.Color3DStartFaceOrEdge;
                if (!string.IsNullOrWhiteSpace(settings.Color3DRulerLine)) ProjectConstants.Color3DRulerLine = settings.Color3DRulerLine;

                if (!string.IsNullOrWhiteSpace(settings.ColorPlanCutBlockOutline)) ProjectConstants.ColorPlanCutBlockOutline = settings.ColorPlanCutBlockOutline;
                if (!string.IsNullOrWhiteSpace(settings.ColorPlanCutBlockFill)) ProjectConstants.ColorPlanCutBlockFill = settings.ColorPlanCutBlockFill;
                if (!string.IsNullOrWhiteSpace(settings.ColorPlanScheduleHighlight)) ProjectConstants.ColorPlanScheduleHighlight = settings.ColorPlanScheduleHighlight;
            }
            catch { /* Fall back gracefully on parse errors */ }
        }

        /// <summary>
        /// Mirrors the saved properties one for one with plain auto-properties and no defaults, so
        /// a missing JSON key yields 0, false or null, and Load decides which of those to ignore.
        /// Being private, it serves only as the file format.
        /// </summary>
        private class SettingsData
        {
            public double GridStep { get; set; }
            public double DefaultWallThickness { get; set; }
            public int DefaultCourseCount { get; set; }
            public double CourseHeight { get; set; }
            public double RalmebexBlockLength { get; set; }
            public double RalmebexCourseHeight { get; set; }
            public double RalmebexFlatCourseHeight { get; set; }
            public double RalmebexEdgeCourseHeight { get; set; }
            public double LockWidth { get; set; }
            public double LockDepth { get; set; }
            public double MinCutLength { get; set; }
            public double MinimumSeamOverlap { get; set; }
            public double RalmebexMinimumSeamOverlap { get; set; }
            public double LintelSupportOverlap { get; set; }
            public bool MiterTopRowUBlocksWhenNoCornerU { get; set; }
            public bool AllowDoubleFlatOffcuts { get; set; }
            public bool AllowLocklessOffcutPairing { get; set; }
            public bool EliminateOffcutRemnants { get; set; }
            public bool AllowLayoutOverWideOpenings { get; set; }
            public bool OfferRalmebexHeightLevelingCourse { get; set; }
            public double DefaultWindowWidth { get; set; }
            public double DefaultWindowHeight { get; set; }
            public double DefaultWindowElevation { get; set; }
            public double DefaultDoorWidth { get; set; }
            public double DefaultDoorHeight { get; set; }
            public double DefaultDoorElevation { get; set; }
            public double DefaultGateWidth { get; set; }
            public double DefaultGateHeight { get; set; }
            public double DefaultGateElevation { get; set; }
            public double DefaultEmptyOpeningWidth { get; set; }
            public double DefaultEmptyOpeningHeight { get; set; }
            public double DefaultEmptyOpeningElevation { get; set; }
            public int MaxUndoSteps { get; set; }
            public string Color2DWallNormal { get; set; }
            public string Color2DBalconyRailing { get; set; }
            public string Color2DWallSelected { get; set; }
            public string Color2DWallHovered { get; set; }
            public string Color2DActiveContour { get; set; }
            public string Color2DNodeNormal { get; set; }
            public string Color2DDimensionNormal { get; set; }
            public string Color2DDimensionSelected { get; set; }
            public string Color2DSnapMarker { get; set; }
            public string Color3DCutMegaBlockWall { get; set; }
            public string Color3DCutMegaBlockStarter { get; set; }
            public string Color3DCutMegaBlockCorner { get; set; }
            public string Color3DCutMegaBlockU { get; set; }
            public string Color3DCutCornerAndRalmebexU { get; set; }
            public string Color3DCutRalmebexBlock { get; set; }
            public string Color3DCutLintelBlock { get; set; }
            public string Color3DLockedBlock { get; set; }
            public string Color3DSelectedBlock { get; set; }
            public string Color3DOffcutLinkedBlock { get; set; }
            public string Color3DOffcutLinkLine { get; set; }
            public string Color3DOffcutWarehouseBadge { get; set; }
            public string Color3DOffcutScrapBadge { get; set; }
            public string Color3DPhantomBlock { get; set; }
            public string Color3DHoverFaceOrEdge { get; set; }
            public string Color3DStartFaceOrEdge { get; set; }
            public string Color3DRulerLine { get; set; }
            public string ColorPlanCutBlockOutline { get; set; }
            public string ColorPlanCutBlockFill { get; set; }
            public string ColorPlanScheduleHighlight { get; set; }
        }
    }
}
