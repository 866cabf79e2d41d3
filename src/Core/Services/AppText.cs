namespace DaltaZo.Core.Services;

/// <summary>Texts of the 2D plan editor (messages about openings, constraint marks).</summary>
public static class AppText
{
    /// <summary>The typed length once a line segment is placed: none, so the next point snaps again.</summary>
    public const string S_HOVER_CONSTRAINT_FIX = "";
    public const string S_CANVAS_TITLE_ERROR = "Ошибка";
    public const string S_CANVAS_OPENING_BLOCK_RAILING_MSG = "В балконное ограждение нельзя вставить проём.";
    public const string S_CANVAS_OPENING_WIDTH_ISSUE_TITLE = "Ширина проёма";
    public const string S_CANVAS_OPENING_ADJUST_WIDTH_MSG = "Уменьшить ширину проёма до {0:0} мм?";
    public const string S_CANVAS_OPENING_NOT_ENOUGH_SPACE_TITLE = "Недостаточно места";
    public const string S_CANVAS_OPENING_WALL_TOO_SHORT_MSG = "Стена длиной {0:0} мм слишком коротка для проёма шириной {1:0} мм.";
}
