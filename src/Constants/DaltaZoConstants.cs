/*
 * Holds plain string constants: seven sentences naming what carries the load, two of which contain
 * the {type} token, and six lintel type names. Three of those names are reinforced lintel blocks
 * graded by span and fit that token.
 */
namespace DaltaZo.Constants;

/// <summary>
/// Notes of the lintel check: what carries the load over an opening. "{type}" stands for the
/// reinforced lintel block chosen for the span.
/// </summary>
public static class DaltaZoConstants
{
    /// <summary>
    /// {type} is not a numbered format placeholder, so it has to be replaced as text rather than
    /// filled by string.Format.
    /// </summary>
    public const string ReabsorbedLoadsBase = "Нагрузку над проёмом воспринимает кладка";
    public const string ReabsorbedLoadsSupportedBlockBase = "Нагрузку воспринимает {type}";
    public const string ReabsorbedLoadsSupportedBlockWithConfinedBelt = "Нагрузку воспринимают {type} и монолитный пояс в U-блоках";
    public const string ReabsorbedLoadsBelt = "Нагрузку воспринимает монолитный пояс в U-блоках";
    public const string ReabsorbedLoadsBeltAboveOpening = "Нагрузку воспринимает монолитный пояс над проёмом";
    public const string ReabsorbedLoadsArcBeltLowerCourse = "Нагрузку воспринимает криволинейный пояс ряда над проёмом";
    public const string ReabsorbedLoadsArcBeltTopCourse = "Нагрузку воспринимает криволинейный пояс верхнего ряда";
    /// <summary>
    /// The three span-graded names differ only in the span bound: up to 1.5 m, from 1.5 m and from
    /// 2.4 m.
    /// </summary>
    public const string BlockTypeSupportedB1_2 = "армоблок-перемычка на пролёт до 1,5 м";
    public const string BlockTypeSupportedB1_5 = "армоблок-перемычка на пролёт от 1,5 м";
    public const string BlockTypeSupportedB2_4 = "армоблок-перемычка на пролёт от 2,4 м";
    public const string BlockTypeIIBlocks = "Перемычка из пониженных армоблоков";
    public const string BlockTypeNarrowIBeams = "Узкая армированная перемычка";
    public const string BlockTypeUBlocks = "Перемычка из армированных U-блоков";
}
