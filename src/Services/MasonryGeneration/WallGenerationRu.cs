/*
 * Report texts for masonry generation as constants, with two formatters that name the chosen
 * parity variant and both flaw counts.
 */
namespace DaltaZo.Services.MasonryGeneration
{
    /// <summary>Тексты отчёта о генерации кладки.</summary>
    internal static class WallGenerationRu
    {
        public const string SourceIsoNotChecked = "Раскладка ещё не строилась.";
        public const string RalmebexBlockSizeUnsupported = "Размеры блока RALMEBEX в настройках не подходят для раскладки: нужны три высоты ряда больше нуля и длина блока больше высоты ряда и не меньше двух шагов сетки.";
        /// <summary>
        /// Fragments here carry their own leading spaces and commas, so they join by plain
        /// concatenation.
        /// </summary>
        public const string DecisionManualReversePrefix = "Чётность задана вручную: ";
        public const string DecisionManualReverseModified = "обратная (вариант B)";
        public const string DecisionManualReverseOriginal = "исходная (вариант A)";
        public const string DecisionManualReverseFlawsLabel = ", дефектов: ";
        public const string IssuesSuffix = ".";
        public const string DecisionLockedStrictBoundary = "Есть закреплённые блоки: сохранена чётность ";
        public const string ParityRunAOriginal = "исходная (вариант A)";
        public const string ParityRunBModified = "обратная (вариант B)";
        /// <summary>
        /// The leading space lets it follow a finished sentence directly.
        /// </summary>
        public const string OffcutRemnantSearchAppend = " Поиск остатков обрезков: ";
        public const string FallbackPlaneName = "Этаж 1";
        public const string SlabMarkerL = "доборный ряд";
        public const string SlabMarkerP = "проём шире перемычки";

        /// <summary>
        /// Names variant B as chosen; altFlaws 2 and originalFlaws 5 give «дефектов 2 против 5».
        /// </summary>
        public static string MiterRunAAlternativeSelected(int altFlaws, int originalFlaws)
            => $"Выбран вариант B (обратная чётность): дефектов {altFlaws} против {originalFlaws} у варианта A.";

        /// <summary>
        /// Names variant A as chosen; here the original count comes first, the reverse of the
        /// formatter above.
        /// </summary>
        public static string MiterRunBSelected(int originalFlaws, int altFlaws)
            => $"Выбран вариант A (исходная чётность): дефектов {originalFlaws}, у варианта B {altFlaws}.";
    }
}
