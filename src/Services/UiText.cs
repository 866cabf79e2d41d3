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
}
