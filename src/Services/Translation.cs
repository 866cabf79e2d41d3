/*
 * Looks up main-window captions by key in a fixed table that is built once and only read by Get.
 */
namespace DaltaZo.Services;

/// <summary>
/// Подписи главного окна по ключу; для неизвестного ключа возвращается сам ключ.
/// </summary>
internal static class Translation
{
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["mode_corner_plane"] = "Режим: угловой план",
        ["program_controls"] = "ЛКМ — выбор и рисование, колесо — масштаб, средняя кнопка — сдвиг, Esc — отмена",
        ["msg_contour_not_closed"] = "Выбранный контур не замкнут. Замкните его, прежде чем создавать новый.",
        ["msg_title_warning"] = "Внимание",
        ["new_contour_prefix"] = "Контур ",
        ["new_project_name"] = "Новый проект",
        ["empty_project_file"] = "не сохранён",
    };

    /// <summary>
    /// The lookup is ordinal and case-sensitive, so "Mode_corner_plane" returns itself; a null key
    /// makes TryGetValue throw.
    /// </summary>
    public static string Get(string key) => Texts.TryGetValue(key, out var text) ? text : key;
}
