/*
 * Maps plane-bar keys to fixed Russian texts held in one static dictionary.
 */
namespace DaltaZo.Services.Localization;

/// <summary>
/// Подписи панели плоскостей по ключу; для неизвестного ключа возвращается сам ключ.
/// </summary>
public static class Loc
{
    /// <summary>
    /// Values with {0} or {1} are composite format templates filled by position, so keep the
    /// placeholder numbers when changing the wording.
    /// </summary>
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["PlaneBar.CopyPlaneTooltip"] = "Добавить новую плоскость (этаж) над активной; стены на неё переносит кнопка «Стены с нижней плоскости»",
        ["PlaneBar.CopyOnlyPlaneTooltip"] = "Над активной плоскостью уже есть плоскость: новый этаж добавляется над верхней",
        ["PlaneBar.CopyDownTooltip"] = "Удалить активную плоскость вместе с её стенами и контурами",
        ["PlaneBar.CopyDownUnavailableTooltip"] = "Нижнюю (нулевую) плоскость удалить нельзя",
        ["PlaneBar.CopyNamePrefix"] = "-й этаж",
        ["PlaneBar.ContourCopyName"] = "{0} ({1})",
        ["PlaneBar.NoSourcePlane"] = "Не найдена плоскость, из которой можно скопировать стены.",
        ["PlaneBar.SourcePlaneEmpty"] = "На плоскости «{0}» нет стен для копирования.",
        ["PlaneBar.CopyFromParentCaption"] = "Копирование стен",
        ["PlaneBar.GroundCopyNone"] = "Нижняя (нулевая) плоскость не удаляется.",
        ["PlaneBar.GroundCopyNoneCaption"] = "Удаление плоскости",
        ["PlaneBar.CopyInactiveConfirm"] = "Удалить плоскость «{0}» вместе со всеми её стенами и контурами?",
    };

    /// <summary>
    /// Lookup is case-sensitive under the default string comparer. An unknown key comes back
    /// unchanged, so a misspelt key shows as raw text instead of throwing, while a null key throws.
    /// </summary>
    public static string t(string key) => Texts.TryGetValue(key, out var text) ? text : key;
}
