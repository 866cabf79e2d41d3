namespace DaltaZo.Services;

/// <summary>
/// Подписи швов и проёмов в раскладке рядов. Подписи проёмов содержат «проём», а подпись
/// примыкания к углу — «Угол», поэтому проверки по вхождению узнают их.
/// </summary>
internal static class UiText
{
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
    public const string DefaultBlockCategoryMark = "ПСБ";
    public const string FilterPdf = "Документ PDF (*.pdf)|*.pdf";
    public const string CaptionExport = "Экспорт";
    public const string CaptionError = "Ошибка";
    public const string ErrorPfx = "Ошибка: ";
    public const string Export2DPlanFilePrefix = "План_";
    public const string ArchPlanFilePrefix = "Архитектурный_план_";
    public const string MsgWallExported = "Развёртка стены сохранена в PDF.";
    public const string MsgPlanExported = "План сохранён в PDF.";
    public const string MsgArchPlanExported = "Архитектурный план сохранён в PDF.";
    public static string MsgElevationGroupsExported(int count) => $"В PDF сохранено развёрток: {count}.";
    public static string MsgPlanLevelsExported(int count) => $"План сохранён в PDF, уровней: {count}.";
    public static string StatusBlocksSaved(int count) => $"Каталог блоков сохранён. Активных блоков: {count}.";
}
