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

        // Склад: спецификация, обрезки, запас пользователя (WarehouseViewModel)
        public const string WarehouseNoData = "Нет данных";
        public const string WarehouseNoValue = "-";
        public const string WarehouseManualAdd = "Добавлено вручную";
        public const string WarehouseUserSourceMark = " (склад пользователя)";
        public const string WarehouseSourceUnknown = "Источник не указан";
        public const string WarehouseCourseFormat = "ряд {0}";
        public const string WarehousePiecesUnit = "шт";
        public const string WarehousePiecesUnitSuffix = " шт";
        public const string WarehouseFieldTotal = "Итого";
        public const string WarehouseStatusPending = "Ожидает";
        public const string WarehouseStatusInStock = "На складе";
        public const string WarehouseStatusUsedCutFormat = "Использован: {0:F0} мм в стене, обрезок {1:F0} мм (шаг {2})";
        public const string WarehouseStatusUsedWhole = "Использован: {0:F0} мм в стене";
        public const string WarehouseStatusUsedMono = "Использован целиком";
        public const string WarehouseRecycleKeyword = "в отход";
        public const string WarehouseStatusScrapRecycleTooSmall = "В отход: ровные торцы, не стыкуется";
        public const string WarehouseStatusScrapGeneral = "В отход";
        public const string WarehouseStatusScrapBelowMinCutFormat = "В отход: короче {0:F0} мм";
        public const string WarehouseStatusPendingOffcut = "Обрезок ждёт применения";
        public const string WarehouseStatusPendingCutFormat = "Обрезок ждёт применения (шаг {0})";
        public const string WarehouseStatusUsedPartFormat = "Использовано {0} из {1}.";
        public const string WarehouseStatusLeftoversFormat = "Осталось {0}.";
        public const string WarehouseStatusStockPieceFormat = "На складе: {0} шт";
        public const string WarehouseHeuristicOffcutRu = "обрез";
        public const string WarehouseHeuristicKeylockRu = "замок";
        public const string WarehouseHeuristicScrapRu = "отход";
        public const string WarehouseHeuristicDynamicRu = "остаток";
        public const string WarehouseHeuristicOffcutEn = "offcut";
        public const string WarehouseHeuristicScrapEn = "scrap";
        public const string WarehouseNoteRepeatFormat = "{0} ×{1}";
        public const string WarehouseMaterialQuantityPrefix = "Примечания: ";
        public const string WarehouseRebarCompositePrefix = "Композитная арматура: ";
        public const string WarehouseRebarSteelPrefix = "Стальная арматура: ";
        public const string WarehouseRebarLengthSuffix = " м";
        public const string WarehouseNoteRebarPrefix = "Арматура горизонтальных швов: ";
        public const string SpecRowLintelAnglePrefix = "Перемычки из уголка: ";
        public const string WarehouseNoteLintelCountPrefix = "Перемычек: ";
        public const string WarehouseNoteBeltRebarPrefix = "Арматура монолитного пояса: ";
        public const string WarehouseNoteMortarPrefix = "Кладочный состав: ";
        public const string WarehouseMortarCountSuffixBags = " мешк. по 25 кг";
        public const string WarehouseMortarKgSuffix = " кг";
        public const string WarehouseMortarCountSuffixCans = " балл.";
        public const string WarehouseMortarLabel = "Кладочный состав";
        public const string UnitKg = " кг";
        public const string UnitM3 = " м³";
        public const string UnitMeter = " м";
        public const string UnitPerPiece = "за шт";
        public const string UnitPerM3 = "за м³";
        public const string WarehousePricePrefix = "Стоимость: ";
        public const string WarehouseVatIncludedPrefix = " (в т.ч. НДС ";
        public const string WarehouseVatIncludedSuffix = ")";
        public const string WarehouseBannerSuffix = " ₽";
        public const string WarehouseBannerBlocksPrefix = "Блоки: ";
        public const string WarehouseBannerVolumeSuffix = " м³";
        public const string WarehouseBannerSectionSeparator = " | ";
        public const string WarehouseStructuralBannerPrefix = "Конструктив: ";
        public const string WarehouseBannerBedRebarPrefix = " / арматура швов ";
        public const string WarehouseBannerBeltRebarPrefix = " м, арматура пояса ";
        public const string WarehouseBannerRebarSuffix = " м";
        public const string WarehouseBannerConcretePrefix = " / бетон пояса ";
        public const string WarehouseBannerConcreteSeparator = ": ";
        public const string WarehouseStructuralBannerEmpty = "Конструктив не рассчитан";
        public const string WarehouseStructuralSummaryDefault = "Конструктив: нет данных";
        public const string WarehouseStructuralSectionTitle = "Конструктивные материалы";
        public const string WarehouseStructuralSectionNote = "Арматура, перемычки и кладочный состав по настройкам конструктива";
        public const string WarehouseGrandTotalRow = "ИТОГО";
        public const string WarehouseItogoSumNote = "Итого: ";
        public const string WarehouseGrandTotalNoPrice = "Итого (цены не заданы)";
        public const string WarehousePlanePrefix = "План: ";
        public const string WarehousePlaneTotalBlocks = "Блоков на плане";
        public const string WarehousePlanePricePrefix = ", стоимость ";
        public const string SaveUnit = "Блок";
        public const string WarehouseRalmebexUnitReinforced = "Перемычка RALMEBEX";
        public const string WarehouseRalmebexUnitUBelt = "U-блок RALMEBEX";
        public const string WarehouseDefaultUnitPrefix = "Блок";
        public const string WarehouseUnitWall = "Блок стеновой";
        public const string WarehouseUnitReinforced = "Перемычка";
        public const string WarehouseUnitCornerLeft = "Блок угловой левый";
        public const string WarehouseUnitCornerRight = "Блок угловой правый";
        public const string WarehouseUnitUBelt = "U-блок";
        public const string WarehouseUnitUReinforced = "U-перемычка";
        public const string WarehouseUnitUCornerLeft = "U-блок угловой левый";
        public const string WarehouseUnitUCornerRight = "U-блок угловой правый";
        public const string WarehouseUnitJamb = "Блок доборный левый";
        public const string WarehouseUnitJambRight = "Блок доборный правый";
        public const string WarehouseCutCountSeparator = " × ";
        public const string WarehouseCutLengthSuffix = " мм";
        public const string WarehouseStockDetailFromStockPrefix = "Со склада: ";
        public const string WarehouseCutLengthsPrefix = "Резы: ";
        public const string WarehouseCutLengthsSeparator = ", ";

        // Экспорт склада
        public const string ExportFileNameReplace = "_";
        public const string FileExtensionPdfDot = ".pdf";
        public const string WarehouseExportXlsxDefaultExt = ".xlsx";
        public const string WarehouseExportXmlDefaultExt = ".xml";
        public const string WarehouseExportPdfFilter = "PDF (*.pdf)|*.pdf";
        public const string WarehouseExportExcelFilter = "Excel (*.xlsx)|*.xlsx";
        public const string WarehouseExportXmlFilter = "XML (*.xml)|*.xml";
        public const string WarehouseExportFilePrefix = "Спецификация_";
        public const string WarehouseOffcutsFileExportPrefix = "Обрезки_";
        public const string WarehouseDialogTitlePdf = "PDF";
        public const string WarehouseDialogTitleExcel = "Excel";
        public const string WarehouseDialogTitleXml = "XML";
        public const string WarehouseDialogTitleError = "Экспорт";
        public const string WarehouseNoSpecification = "Спецификация пуста: сначала постройте раскладку.";
        public const string WarehouseNoOffcuts = "Обрезков нет.";
        public const string WarehouseExportErrorFormat = "Не удалось сохранить файл {0}:\n{1}";
        public const string MsgTitleExport = "Ошибка экспорта";
    }
}
