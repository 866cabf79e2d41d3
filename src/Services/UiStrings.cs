/*
 * Holds constant hint texts for the move arrows and rotation rings of the 3D view, with no logic
 * or state.
 */
namespace DaltaZo.Services;

/// <summary>
/// Подсказки стрелок перемещения и колец поворота блока в 3D-виде.
/// </summary>
internal static class UiStrings
{
    public const string HelperMoveXPos = "Сдвиг по оси X вперёд";
    public const string HelperMoveXNeg = "Сдвиг по оси X назад";
    public const string HelperMoveYPos = "Сдвиг по оси Y вперёд";
    public const string HelperMoveYNeg = "Сдвиг по оси Y назад";
    /// <summary>
    /// The Z hints speak of moving one course up or down, unlike the X and Y hints, which name only
    /// a direction.
    /// </summary>
    public const string HelperMoveZPos = "Сдвиг на ряд вверх";
    public const string HelperMoveZNeg = "Сдвиг на ряд вниз";
    public const string HelperRotateZ = "Поворот на 90° вокруг вертикали";
    public const string HelperRotateX = "Положить блок на бок или поставить вертикально";
}
