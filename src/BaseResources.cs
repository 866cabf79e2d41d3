/*
 * Holds the base layer's Russian texts as constants: the two corner joint kinds, a settings file
 * name, three end-profile names a converter shows, the kinds of opening, and the messages raised
 * when an opening does not fit an arc wall. The messages are composite format strings, so the
 * index inside each placeholder, not its place in the sentence, picks the argument.
 */
namespace DaltaZo;

/// <summary>
/// Text resources of the base layer (settings, converters, arc geometry checks).
/// </summary>
internal static class BaseResources
{
    public const string Constants_AngledCornerSettings_kjz = "Под углом (на ус)";
    public const string Constants_AngledCornerSettings_kka = "Внахлёст";
    public const string Constants_AngledCornerSettings_kjy = "angled_corner_settings.json";
    public const string Utils_PathHelper_ijq = "DaltaZo";

    public const string Converters_EnumToStringConverter_iwk = "Гребень";
    public const string Converters_EnumToStringConverter_iwl = "Паз";
    public const string Converters_EnumToStringConverter_iwm = "Ровный срез";
    public const string Converters_PlaneElementsConverter_kjx = "Contours";

    public const string Arc_oprn_z3za = "Дверь";
    public const string Arc_oprn_z3zb = "Окно";
    public const string Arc_oprn_z3zc = "Ворота";
    public const string Arc_oprn_z3zd = "Проём";
    public const string Arc_oprn_z3ze = "В дуговой стене толщиной {0} мм проём «{1}» не помещается: нужно не меньше {2} мм под ним.";
    public const string Arc_oprn_z3zf = "Ширина проёма {0} мм больше допустимой длины дуги стены ({1:F0} мм).";
    public const string Arc_oprn_z3zg = "Дуга радиусом {0:F0} мм и толщиной {1} мм: проём «{2}» шириной {3} мм слишком широк для такой кривизны.";
    public const string Arc_oprn_z3zh = "\n";
    /// <summary>
    /// The placeholders stand out of reading order: {1} is the needed radius and {2} the width, so
    /// the arguments go in index order, not in the order the sentence reads; F0 writes whole
    /// millimetres.
    /// </summary>
    public const string Arc_oprn_z3zi = "Наибольшая ширина проёма {0:F0} мм; для ширины {2} мм нужен радиус не меньше {1:F0} мм (до кромки {3:F0} мм).";
}
