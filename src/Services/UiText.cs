/*
 * Holds two kinds of text: keyed labels for seams and openings, resolved through Get, and constant
 * or method texts for the main-window export and the 3D view's align and dock actions. The nested
 * classes only group constants; nothing here keeps state.
 */
namespace DaltaZo.Services;

/// <summary>
/// Подписи швов и проёмов в раскладке рядов. Подписи проёмов содержат «проём», а подпись
/// примыкания к углу — «Угол», поэтому проверки по вхождению узнают их.
/// </summary>
internal static class UiText
{
    /// <summary>
    /// Each of the four opening labels contains lowercase "проём", even where the label starts with
    /// a capital, so a case-sensitive substring test for "проём" matches all four. Both corner
    /// labels begin with "Угол".
    /// </summary>
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["Opening"] = "Оконный проём",
        ["DoorOpeningFallback"] = "Дверной проём",
        ["GateOpeningFallback"] = "Воротный проём",
        ["EmptyOpeningFallback"] = "Пустой проём",
        ["OpeningFallback"] = "проём",
        ["GeneratorCornerFallback"] = "Угол",
        ["CornerSystemContact"] = "Угол: примыкание к угловой системе",
        ["LockedFragmentFallback"] = "Закреплённый фрагмент",
        ["ReserveBlockFallback"] = "Блок со склада",
        ["GapSeamFallback"] = "Шов на границе",
        ["RangeSeamFallback"] = "Шов в ряду",
        ["WallConnectionFallback"] = "Стык блоков стены"
    };

    /// <summary>
    /// Текст по ключу; для неизвестного ключа возвращается сам ключ.
    /// </summary>
    public static string Get(string key) => Texts.TryGetValue(key, out var text) ? text : key;

    // Главное окно: экспорт чертежей и вставка блоков.
    public const string DefaultProjectName = "Проект";
    /// <summary>
    /// Has the same text as PctText.SpecialMarkP but is a separate constant, so changing one leaves
    /// the other as it is.
    /// </summary>
    public const string DefaultBlockCategoryMark = "ПСБ";
    /// <summary>
    /// A file dialog filter in the description|pattern form, here with one pair.
    /// </summary>
    public const string FilterPdf = "Документ PDF (*.pdf)|*.pdf";
    public const string CaptionExport = "Экспорт";
    public const string CaptionError = "Ошибка";
    public const string ErrorPfx = "Ошибка: ";
    public const string Export2DPlanFilePrefix = "План_";
    public const string ArchPlanFilePrefix = "Архитектурный_план_";
    public const string MsgWallExported = "Развёртка стены сохранена в PDF.";
    public const string MsgPlanExported = "План сохранён в PDF.";
    public const string MsgArchPlanExported = "Архитектурный план сохранён в PDF.";
    /// <summary>
    /// Counts are inserted with default formatting, so 3 gives "В PDF сохранено развёрток: 3.".
    /// </summary>
    public static string MsgElevationGroupsExported(int count) => $"В PDF сохранено развёрток: {count}.";
    public static string MsgPlanLevelsExported(int count) => $"План сохранён в PDF, уровней: {count}.";
    public static string StatusBlocksSaved(int count) => $"Каталог блоков сохранён. Активных блоков: {count}.";

    /// <summary>Выравнивание и стыковка блоков в 3D-виде.</summary>
    public static class AlignMode
    {
        public const string AlignBlockFace = "Выравнивание грани блока";
        public const string DockBlockWallPanel = "Стыковка блока";
        public const string BlockAlignedSuccess = "Блок выровнен.";
        public const string BlockDockedSuccess = "Блок пристыкован.";
        public const string MixedFaceOrientation = "Нельзя совместить горизонтальную грань с вертикальной.";
        public const string DockOppositeHorizontalFaces = "Для стыковки выберите противоположные горизонтальные грани: верх к низу.";
        public const string AlignSameHorizontalFaces = "Для выравнивания выберите одинаковые горизонтальные грани: верх к верху или низ к низу.";
        public const string BlockCannotGoBelowGround = "Блок нельзя опустить ниже нулевой отметки.";
        public const string ZeroHorizontalNormal = "У выбранной грани нет горизонтального направления.";
        /// <summary>
        /// With AlignBlockFace as mode and Generic.Aborted as aborted, this gives "Выравнивание
        /// грани блока: блок пересёкся бы с другим блоком. Действие прервано."
        /// </summary>
        public static string DockCollisionFormat(string mode, string aborted) => $"{mode}: блок пересёкся бы с другим блоком. {aborted}";
        public static string DockCollisionDetectedTitle(string mode) => $"{mode}: пересечение блоков";
    }

    /// <summary>Общие слова сообщений 3D-вида.</summary>
    public static class Generic
    {
        /// <summary>
        /// Unlike Aborted, these three start in lowercase and carry no full stop.
        /// </summary>
        public const string FirstSelect = "первая грань выбрана, выберите вторую";
        public const string Cancelled = "отменено";
        public const string Aborted = "Действие прервано.";
        public const string CollisionDetected = "обнаружено пересечение";
    }
}
