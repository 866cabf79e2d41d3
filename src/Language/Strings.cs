/*
 * Maps keys to the status-bar texts and the notes shown when blocks are rotated in the 3D view.
 * Several texts are composite formats: {0} and {1} take the width and the height in millimetres,
 * and {2} sits between two sentences.
 */
namespace DaltaZo.Language;

/// <summary>
/// Тексты строки состояния и примечаний при повороте блоков в 3D-виде.
/// </summary>
public static class Strings
{
    /// <summary>
    /// The map is built once and exposed as IReadOnlyDictionary. An absent key throws on the
    /// indexer and fails TryGetValue.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Keys { get; } = new Dictionary<string, string>
    {
        ["Status_BlockRotated"] = "Блок повёрнут на 90°, угол: {0}°",
        ["Status_RalmebexRotationOnlyForRalmebexWall"] = "Поворот сечения доступен только для блоков второй стеновой системы",
        ["Status_RalmebexRotateHorizontal"] = "Блок поставлен вертикально: ширина {0} мм, высота {1} мм.{2}Повторный поворот кладёт его на бок.",
        ["Status_RalmebexRotateVertical"] = "Блок положен на бок: ширина {0} мм, высота {1} мм.{2}Повторный поворот ставит его вертикально.",
        ["RalmebexBlockRotated"] = "Блок положен на бок",
        [".f6f8d070"] = ", ",
        ["Status_RalmebexBlockSelectedForRotation"] = "Блок выбран: щелчок по нему поворачивает его на 90°, стрелка X кладёт его на бок",
        ["Status_BlockSelectedForRotation"] = "Блок выбран: щелчок по нему поворачивает его на 90°",
    };
}
