namespace DaltaZo.Services;

/// <summary>
/// Строки и цвета заводского каталога блоков: марки, описания серий и цвета по умолчанию.
/// </summary>
internal static class PctText
{
    // Марки крупноформатных блоков.
    public const string SpecialMarkP = "П";
    public const string SpecialMarkLeftCornerP = "ПЛ";
    public const string SpecialMarkRightCornerP = "ПП";
    public const string SpecialMarkReinforcedLintel = "ПК";
    public const string SpecialMarkU = "У";
    public const string SpecialMarkUReinforced = "УК";
    public const string MegaBlockRegularMark = "С";
    public const string MegaBlockLeftCornerMark = "СЛ";
    public const string MegaBlockRightCornerMark = "СП";
    public const string MegaBlockLeftCornerUMark = "УЛ";
    public const string MegaBlockRightCornerUMark = "УП";

    // Серия тонких блоков: все её марки начинаются с названия серии.
    public const string RalmebexSeries = "ТБ";
    public const string RalmebexBlockMarkP = "ТБ-П";
    public const string RalmebexBlockMarkU = "ТБ-У";
    public const string RalmebexSpecialReinforced = "ТБ-ПК";

    // Описания.
    public const string MegaBlockStarterSeriesPrefix = "Стартовый блок первого ряда, поставка с шагом 100 мм";
    public const string MegaBlockWallSeriesPrefix = "Стеновой блок, поставка с шагом 100 мм";
    public const string MegaBlockUSeriesPrefix = "U-блок под армопояс, поставка с шагом 100 мм";
    public const string MegaBlockLintelUDesc = "U-перемычка с продольным армированием";
    public const string MegaBlockLeftCornerStandardDesc = "Стартовый угловой блок, левый";
    public const string MegaBlockRightCornerStandardDesc = "Стартовый угловой блок, правый";
    public const string MegaBlockLeftCornerUDesc = "Угловой U-блок, левый";
    public const string MegaBlockRightCornerUDesc = "Угловой U-блок, правый";
    public const string SpecialLintelLeftCornerDescWall = "Угловой стеновой блок, левый";
    public const string SpecialLintelRightCornerDescWall = "Угловой стеновой блок, правый";
    public const string MegaBlockLeftCornerSeriesPrefix = "Блок ";
    public const string MegaBlockLeftCornerSeriesBetween = " толщиной ";
    public const string MegaBlockLeftCornerSeriesSuffix = " мм (восстановлен из проекта)";
    public const string RalmebexSpecial100PadFloorDescription = "Тонкий блок 100 мм, укладка плашмя";
    public const string RalmebexSpecialPadFloorDescription = "Тонкий блок, укладка плашмя";
    public const string RalmebexStretcherSideLaidDescription = "Тонкий блок, укладка плашмя или на ребро";
    public const string RalmebexSpecialReinforcedDescription = "Армированная перемычка из тонких блоков";
    public const string RalmebexReinforcedLintelDescription = "Армированная перемычка 2000 мм из тонких блоков";
    public const string RalmebexSpecialInsulatedDescription = "Тонкий U-блок с утеплением";
    public const string RalmebexUChannelDescription = "Тонкий U-блок под армопояс";

    // Цвета по умолчанию (#RRGGBB).
    public const string BlockColorMegaBlockDefault = "#D9D4C7";
    public const string BlockColorMegaBlockStarterCornerLeftStandard = "#1FA97A";
    public const string BlockColorMegaBlockStarterCornerRightStandard = "#178A63";
    public const string BlockColorSpecialLintelLeftCorner = "#C9B58A";
    public const string BlockColorSpecialLintelRightCorner = "#B39D6E";
    public const string BlockColorReinforcedLintel = "#C0392B";
    public const string BlockColorInsulated = "#F2C94C";
    public const string BlockColorInsulatedLeft = "#E0B53A";
    public const string BlockColorInsulatedRight = "#CFA12B";
    public const string BlockColorRalmebexStretcher = "#9DB7D5";
}
