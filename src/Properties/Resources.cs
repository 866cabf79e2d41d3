/*
 * Supplies, as read-only properties, the Russian fragments that arc-wall layout notes and offcut
 * names are built from: a separator, notes for lintels, cut-outs and end bevels, pieces that say
 * where a block came from, and the names of arc leftovers.
 */
namespace DaltaZo.Properties
{
    /// <summary>Тексты примечаний и обрезков раскладки дуговых стен.</summary>
    internal static class Resources
    {
        internal static string SeparatorComma => ", ";
        internal static string Format_Lintel => "Перемычка";
        internal static string Note_PartialOpeningOverlap => "вырез под проём";
        /// <summary>
        /// Format_Angle_Prefix and Format_Degree_Suffix frame an angle value, as in "Скос торца
        /// 12°".
        /// </summary>
        internal static string Format_Angle_Prefix => "Скос торца ";
        internal static string Format_Degree_Suffix => "°";

        /// <summary>
        /// Format_FromStock and Format_UsedInFull begin with a comma and a space, so they read as
        /// continuations of a name already written. Format_WarehouseItemNamePrefix ends in a colon
        /// and a space, ready for the name that follows.
        /// </summary>
        internal static string Format_WarehouseItemNamePrefix => "Со склада: ";
        internal static string Format_FromStock => ", подрезка ";
        internal static string Format_WarehouseItemNameSuffix => " мм";
        internal static string Format_UsedInFull => ", целиком";
        internal static string Format_Block_Type => "Блок со склада";
        internal static string Format_CutPrefix => "Рез из целого блока, обрезок ";
        internal static string Format_MmOffcut => " мм";
        internal static string Format_NewWhole => "Новый целый блок";
        internal static string Format_Warehouse_Offcut => "Склад";

        /// <summary>
        /// Names of arc remainders and offcuts; most of them are marked RALMEBEX, and a plain form
        /// exists for the stock remainder and for the offcut remainder.
        /// </summary>
        internal static string Format_BlockType_4_8 => "Остаток блока RALMEBEX со склада (дуга)";
        internal static string Format_BlockType_4_10 => "Остаток блока со склада (дуга)";
        internal static string Format_BlockType_4_12 => "Обрезок блока RALMEBEX (дуга)";
        internal static string Format_BlockType_3_12_RALMEBEX => "Обрезок U-блока RALMEBEX (дуга)";
        internal static string Format_BlockSize_2800x500 => "Остаток обрезка RALMEBEX (дуга)";
        internal static string Format_Offcut => "Остаток обрезка (дуга)";
    }
}
