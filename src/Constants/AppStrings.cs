/*
 * Supplies the fixed Russian fragments that the megablock course layout uses to build block notes
 * and offcut sources. Each fragment is a method returning a string. Each one carries its own
 * spaces, brackets and units, so the pieces join directly around the numbers they frame.
 */
namespace DaltaZo.Constants
{
    /// <summary>
    /// Тексты примечаний и источников обрезков, которые пишет раскладка рядов мегаблока.
    /// </summary>
    public static class AppStrings
    {
        /// <summary>
        /// A custom numeric format with no decimal places, so a length prints in whole millimetres;
        /// for example 1234.6 becomes 1235.
        /// </summary>
        public static string LengthFormat() => "0";
        public static string NoteSeparator() => "; ";
        public static string ClosingBracket() => ")";
        public static string NoDetail() => "-";
        public static string FactoryBlockName() => "Заводской блок";
        public static string DefaultStockDescription() => "Блок со склада";

        /// <summary>
        /// An open bracket in these prefixes is closed either by ClosingBracket or by a middle
        /// piece that itself starts with ")", such as OpeningTrimMiddle. ForwardCutSide or
        /// ReverseCutSide names the cut side after SideMiddle.
        /// </summary>
        public static string WarehouseBlockPrefix() => "Со склада (";
        public static string WholeWarehouseBlockPrefix() => "Целый блок со склада (";
        public static string OpeningTrimMiddle() => "), подрезка у проёма, остаток ";
        public static string RemainderMiddle() => ", остаток ";
        public static string RemainderSuffix() => " мм";
        public static string SideMiddle() => " мм (рез ";
        public static string ForwardCutSide() => "в начале";
        public static string ReverseCutSide() => "в конце";
        public static string WholePieceSuffix() => ", целиком";

        public static string OpeningCutPrefix() => "Рез у проёма: из ";
        public static string OpeningCutMiddle() => " мм, остаток ";
        public static string CutBlockPrefix() => "Рез: из ";
        public static string CutBlockMiddle() => " мм, обрезок ";
        public static string CutRightSuffix() => " мм справа";
        public static string CutLeftSuffix() => " мм слева";

        /// <summary>
        /// The origins an offcut can be recorded with, one for each place in a course where a cut
        /// leaves a piece over.
        /// </summary>
        public static string RowOffcutSource() => "Обрезок ряда";
        public static string RowEndOffcutSource() => "Обрезок в конце ряда";
        public static string OpeningOffcutSource() => "Обрезок у проёма";
        public static string OpeningTrimOffcutSource() => "Обрезок подрезки у проёма";
        public static string UBeltOffcutSource() => "Обрезок U-блока";

        /// <summary>
        /// Each note comes in two forms. The plain form starts a note. The Append form begins with
        /// "; " and a lower-case word, so it can follow a note that is already written.
        /// </summary>
        public static string StartCornerNote() => "Угол в начале стены";
        public static string StartCornerNoteAppend() => "; угол в начале стены";
        public static string EndCornerNote() => "Угол в конце стены";
        public static string EndCornerNoteAppend() => "; угол в конце стены";
        public static string OpeningCutoutNote() => "вырез под проём";
        public static string OpeningCutoutNoteAppend() => "; вырез под проём";
        public static string WideOpeningNote() => "Проём шире перемычки";
        public static string WideOpeningNoteAppend() => "; проём шире перемычки";

        /// <summary>
        /// Pieces of a strand count and of lintel sources. StrandOf stands between the strand's
        /// number and the total.
        /// </summary>
        public static string StrandPrefix() => "Нитка ";
        public static string StrandOf() => " из ";
        public static string StrandSuffix() => "";
        public static string LintelWarehousePrefix() => "Перемычка со склада (";
        public static string LintelWarehouseMiddle() => "), остаток ";
        public static string LintelTrimPrefix() => "Подрезка перемычки, остаток ";
        public static string LintelTrimSuffix() => " мм";
    }
}
