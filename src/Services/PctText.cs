/*
 * Holds text constants for the block catalog's factory presets: marks of the large-format series,
 * series and role descriptions, marks and descriptions of the second system, and then display
 * colours. The class has no logic or state, and each value is a compile-time const.
 */
namespace DaltaZo.Services;

/// <summary>
/// Marks, descriptions and colours of the block catalog's factory presets.
/// </summary>
internal static class PctText
{
    // Marks of the large-format block series.
    public const string SpecialMarkP = "ПСБ";
    /// <summary>
    /// The U-series marks insert a second Б after the base mark, and the reinforced marks end in А,
    /// so ПСБ, ПСББ, ПСБА and ПСББА are four distinct strings.
    /// </summary>
    public const string SpecialMarkU = "ПСББ";
    public const string SpecialMarkReinforcedLintel = "ПСБА";
    public const string SpecialMarkUReinforced = "ПСББА";
    /// <summary>
    /// Across the corner marks, left ones end in У and right ones end in П: ПСБУ/ПСБП, ПСБКУ/ПСБКП
    /// and ПСББУ/ПСББП. A test on the last letter therefore tells the hand of every corner mark
    /// here.
    /// </summary>
    public const string SpecialMarkLeftCornerP = "ПСБУ";
    public const string SpecialMarkRightCornerP = "ПСБП";
    public const string MegaBlockRegularMark = "ПСБК";
    public const string MegaBlockLeftCornerMark = "ПСБКУ";
    public const string MegaBlockRightCornerMark = "ПСБКП";
    public const string MegaBlockLeftCornerUMark = "ПСББУ";
    public const string MegaBlockRightCornerUMark = "ПСББП";

    /// <summary>
    /// Joined in the order Prefix, value, Between, value, Suffix, these read as "Блок X, толщина
    /// 300 мм". The spaces sit inside the constants, so callers add none.
    /// </summary>
    public const string MegaBlockLeftCornerSeriesPrefix = "Блок ";
    public const string MegaBlockLeftCornerSeriesBetween = ", толщина ";
    public const string MegaBlockLeftCornerSeriesSuffix = " мм";
    public const string MegaBlockStarterSeriesPrefix = "Стартовый блок (первый ряд)";
    public const string MegaBlockWallSeriesPrefix = "Стеновой рядовой блок";
    public const string MegaBlockUSeriesPrefix = "U-блок для армопояса";
    public const string MegaBlockLintelUDesc = "U-блок армированный (перемычка)";
    public const string MegaBlockLeftCornerStandardDesc = "Стартовый угловой блок, левый";
    public const string MegaBlockRightCornerStandardDesc = "Стартовый угловой блок, правый";
    public const string MegaBlockLeftCornerUDesc = "Угловой U-блок, левый";
    public const string MegaBlockRightCornerUDesc = "Угловой U-блок, правый";
    public const string SpecialLintelLeftCornerDescWall = "Угловой стеновой блок, левый";
    public const string SpecialLintelRightCornerDescWall = "Угловой стеновой блок, правый";

    // The second block system: every mark starts with the series name.
    public const string RalmebexSeries = "РМБ";
    public const string RalmebexBlockMarkP = "РМБ-П";
    public const string RalmebexBlockMarkU = "РМБ-У";
    public const string RalmebexSpecialReinforced = "РМБ-А";
    public const string RalmebexSpecialPadFloorDescription = "Рядовой блок";
    public const string RalmebexSpecial100PadFloorDescription = "Рядовой блок 100 мм (перегородки)";
    public const string RalmebexStretcherSideLaidDescription = "Рядовой блок, укладка на бок";
    public const string RalmebexSpecialInsulatedDescription = "U-блок";
    public const string RalmebexUChannelDescription = "U-блок для армопояса и перемычек";
    public const string RalmebexSpecialReinforcedDescription = "Армированная перемычка";
    public const string RalmebexReinforcedLintelDescription = "Армированная перемычка заводского изготовления";

    /// <summary>
    /// Colours are #RRGGBB hex strings. The three insulated colours and each left/right corner pair
    /// are distinct values, so the variants render apart.
    /// </summary>
    public const string BlockColorMegaBlockDefault = "#B0BEC5";
    public const string BlockColorMegaBlockStarterCornerLeftStandard = "#26A69A";
    public const string BlockColorMegaBlockStarterCornerRightStandard = "#00897B";
    public const string BlockColorSpecialLintelLeftCorner = "#7986CB";
    public const string BlockColorSpecialLintelRightCorner = "#5C6BC0";
    public const string BlockColorInsulated = "#FFB74D";
    public const string BlockColorInsulatedLeft = "#FFA726";
    public const string BlockColorInsulatedRight = "#FB8C00";
    public const string BlockColorReinforcedLintel = "#E57373";
    public const string BlockColorRalmebexStretcher = "#D7CCC8";
}
