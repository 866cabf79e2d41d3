namespace DaltaZo.Constants
{
    /// <summary>
    /// Тексты склада, обрезков и примечаний к блокам (названия, метки цепочек резки, пометки
    /// примечаний, которые генераторы раскладки пишут и затем ищут в примечаниях).
    /// </summary>
    public static class Strings
    {
        public const string NumberFormat = "0.#";
        public const string DashValue = "-";
        public const string DimPatternX = "×";
        public const string LengthUnitSuffix = " мм";
        public const string ClosingBracket = ")";
        public const string ListSeparatorComma = ", ";
        public const string ListSeparatorSemicolon = "; ";
        public const string NoteCommentSuffix = " | ";

        // Названия блоков
        public const string RegularNameFull = "Блок стеновой ";
        public const string UserInventoryNamePrefix = "Блок со склада ";
        public const string UserWarehouse = "Склад пользователя";
        public const string RalmebexPrefixLintelShort = "ПР";
        public const string RalmebexPrefixUChannelShort = "U";
        public const string RalmebexPrefixRegularShort = "Б";
        public const string FormWallWallRegularPrefix = "Блок стеновой ";
        public const string FormWallWallLintelPrefix = "Перемычка стеновая ";
        public const string FormWallWallLeftCorner = "Блок стеновой угловой левый ";
        public const string FormWallWallRightCorner = "Блок стеновой угловой правый ";
        public const string FormWallUChannelRegularPrefix = "U-блок ";
        public const string FormWallUChannelLintelPrefix = "U-перемычка ";
        public const string FormWallUChannelLeftCorner = "U-блок угловой левый ";
        public const string FormWallUChannelRightCorner = "U-блок угловой правый ";
        public const string FormWallMasterCornerLeft = "Блок угловой левый ";
        public const string FormWallMasterCornerRight = "Блок угловой правый ";
        public const string CornerLeftName = "левый";
        public const string CornerRightName = "правый";
        public const string RoleNameStarter = "стартовый блок";
        public const string RoleNameWall = "стеновой блок";
        public const string RoleNameUChannel = "U-блок";

        // Марки стен и планы
        public const string WallMarkPrefix = "С";
        public const string WallMarkSeparator = ".";
        public const string FallbackWallMarkPrefix = "Ст";
        public const string DefaultPlaneName = "Этаж 1";

        // Обрезки
        public const string OffcutDescriptionPrefix = "Обрезок: ";
        public const string CornerOffcutPrefix = "Обрезок углового блока (";
        public const string LintelOffcutPrefix = "Обрезок перемычки (";
        public const string TenonRemainderSuffix = ", со шипом";
        public const string GrooveRemainderSuffix = ", с пазом";
        public const string AngledBothSuffix = ", косые резы с двух сторон";
        public const string AngledStartSuffix = ", косой рез в начале";
        public const string AngledEndSuffix = ", косой рез в конце";
        public const string AngledPlainSuffix = ", косой рез";
        public const string AngledCutSuffix = " (косой рез)";
        public const string StartSpanKeyword = "начало пролёта";
        public const string StartSpanOffcut = "Обрезок от начала пролёта";
        public const string ReverseSpanEnd = "конец обратного пролёта";
        public const string ReverseSpanEndOffcut = "Обрезок от конца обратного пролёта";
        public const string ScrappedFlatCut = "в отход";
        public const string ScrappedOffcutTag = " — в отход (ровные торцы)";
        public const string OffcutResidualMegaBlock = "Остаток блока после резки";
        public const string OffcutResidualRalmebex = "Остаток RALMEBEX после резки";
        public const string UserInventoryResidualMegaBlock = "Остаток блока со склада пользователя";
        public const string UserInventoryResidualRalmebex = "Остаток RALMEBEX со склада пользователя";
        public const string NoteChainedOffcut = "Обрезок из цепочки резки";
        public const string NoteMegaBlockOffcut = "Обрезок блока";
        public const string RalmebexStructOffcutStrict = "Обрезок RALMEBEX";
        public const string ExtraRalmebexRegular = "Добор RALMEBEX";
        public const string ExtraRalmebexRegularAngled = "Добор RALMEBEX с косым резом";
        public const string ExtraRalmebexUChannel = "Добор U-блока RALMEBEX";
        public const string ExtraRalmebexUChannelAngled = "Добор U-блока RALMEBEX с косым резом";
        public const string ExtraRalmebexLintel = "Добор перемычки RALMEBEX";
        public const string ExtraRalmebexLintelAngled = "Добор перемычки RALMEBEX с косым резом";

        // Примечания блоков
        public const string NotePrefixProcessed = "Склад:";
        public const string NoteRemainderPrefix = ", остаток ";
        public const string NoteNoRemainder = ", без остатка";
        public const string TenonCutOffKeyword = "шип срез";
        public const string TenonCutOffMarker = "шип срезан";
        public const string TenonCutOffNote = "Торец: шип срезан";
        public const string TenonCutOffNoteSuffix = "; шип срезан";
        public const string AngledCutStart = "косой рез";
        public const string RalmebexKeywordCrossHighlight = "стена 300";
        public const string RalmebexKeywordExtra = "Добор";
        public const string RalmebexKeywordOpening = "проём";
        public const string RalmebexNoteOpening = "вырез под проём";
        public const string RalmebexKeywordTorn = "рван";
        public const string RalmebexNoteTorn = "рваный торец";
        public const string RalmebexTrimPrefix = "подрезка ";
        public const string RalmebexTrimSuffix = " мм";
        public const string TrimSummaryPrefix = "Из блока ";
        public const string TrimSummaryMiddle = " мм, обрез ";
        public const string TrimSummaryClosing = " мм (замок ";
        public const string DynamicClosingLeft = "слева";
        public const string DynamicClosingRight = "справа";

        // Цепочки резки
        public const string DynamicChainStepPrefix = "Шаг цепочки ";
        public const string DynamicChainPipeSeparator = " | ";
        public const string ChainCutLabel = ": отрезано ";
        public const string ChainFromLabel = " мм из обрезка ";
        public const string ChainFromEnd = " мм";
        public const string ChainRemainderLabel = ", остаток ";
        public const string ChainParentLabel = " мм (родитель: стена ";
        public const string ChainCourseLabel = ", ряд ";
        public const string ChainParentEnd = ")";
        public const string ChainSourceLabel = "; источник: ";
        public const string ChainRootLabel = " (стена ";
        public const string ChainRootEnd = ")";
        public const string RootDescriptionPrefix = "";
        public const string RootBlockLabel = " | блок ";
        public const string RootWallLabel = ", стена ";
        public const string RootInstalledLabel = ": уложено ";
        public const string RootInstalledEnd = " мм, обрезок ";
        public const string RootCutLabel = ": обрезок ";
        public const string RootEnd = " мм";
    }
}
