namespace DaltaZo.Services;

/// <summary>
/// Подписи панели слоёв 3D-вида.
/// </summary>
public static class LanguageManager
{
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["Log_Structure_Section"] = "Конструкции",
        ["View3D_LayersCombo_Plinth"] = "Цоколь",
        ["Assembly_Label_CourseCode"] = "Ряд ",
    };

    /// <summary>Текст по ключу; для неизвестного ключа возвращается сам ключ.</summary>
    public static string GetString(string key) => Texts.TryGetValue(key, out var text) ? text : key;
}
