namespace DaltaZo.Localization;

/// <summary>
/// The application string table (Russian). The governing-factor names must stay equal to the
/// keys in <c>IntegratedStressStrings</c>, which the structural report compares them with.
/// </summary>
public sealed class AppLanguageManager
{
    public static AppLanguageManager Instance { get; } = new();

    private readonly Dictionary<string, string> _strings = new()
    {
        [AppStringKeys.MU63] = " мм",
        [AppStringKeys.MU64] = "%, прогиб ",
        [AppStringKeys.MU65] = ", φ = ",
        [AppStringKeys.UN_BeamDuct] = "Местное смятие кладки",
        [AppStringKeys.UN_BeamShear_1] = "Срез по постели кладки",
        [AppStringKeys.UN_BeamSupportBearingN] = "Изгиб армоблока над проёмом",
        [AppStringKeys.UN_DeflCheckN] = " мм при допустимом ",
        [AppStringKeys.UN_FoundationPileGroupCheckN] = "Прогиб перемычки, длительный",
        [AppStringKeys.UN_MU15] = "Смятие: ",
        [AppStringKeys.UN_MU16] = "Прогиб: ",
        [AppStringKeys.UN_MU17] = "Изгиб: ",
        [AppStringKeys.UN_MU18] = "Срез: ",
        [AppStringKeys.UN_MU19] = "Сжатие: ",
        [AppStringKeys.UN_MzzBendingN] = "Изгиб перемычки узкого простенка",
        [AppStringKeys.UN_PieceShearN] = "Срез по несвязанному шву ряда",
        [AppStringKeys.UN_PieceTension] = "Главное растяжение по сцеплению",
        [AppStringKeys.UN_SupportBeamShearN] = "Срез по гидроизоляции цоколя",
        [AppStringKeys.UN_SupportBearingCheckN] = "Изгиб перемычки над проёмом",
        [AppStringKeys.UN_TL22] = "Растяжение: ",
    };

    private AppLanguageManager()
    {
    }

    /// <summary>Returns the text of a key; an unknown key is returned as it is.</summary>
    public string GetString(string key) => _strings.TryGetValue(key, out var text) ? text : key;
}
