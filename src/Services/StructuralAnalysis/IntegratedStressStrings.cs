/*
 * Holds constant Russian texts of the structural analysis, grouped as governing-factor keys, zone
 * names, 3D marker formats, building-wide results, per-wall and project-wide check texts, and
 * block recommendations. Entries named *Format hold composite-format placeholders for
 * string.Format; the rest are fixed text. The class has no logic or state.
 */
namespace DaltaZo.Services.StructuralAnalysis;

/// <summary>
/// Texts of the structural analysis: governing-factor names (the *Key entries, equal to the
/// matching texts of <c>AppLanguageManager</c>), zone names, 3D hazard marker descriptions and
/// the engineering recommendations.
/// </summary>
public static class IntegratedStressStrings
{
    // Governing factors.
    public const string Common_StressComprKey = "RL (Работа на сжатие)";
    public const string Common_LocalCrushKey = "Местное смятие кладки";
    public const string Common_ShearSeamKey = "Срез по постели кладки";
    public const string Common_ShearStepKey = "Срез по несвязанному шву ряда";
    public const string Common_CuttingKey = "Срез по гидроизоляции цоколя";
    public const string Common_AdhesionKey = "Главное растяжение по сцеплению";
    public const string Common_LongTermDeflKey = "Прогиб перемычки, длительный";
    public const string Common_BendingLintelKey = "Изгиб перемычки над проёмом";
    public const string Common_BendingLintelRcKey = "Изгиб армоблока над проёмом";
    public const string Common_BendingPanelKey = "Изгиб армоблока над проёмом";
    public const string Common_BendingJumperKey = "Изгиб перемычки узкого простенка";
    public const string Common_SimplifiedKey = "Упрощённая проверка";

    // Zones.
    public const string Common_PierZone = "Нормальная кладка / простенок";
    public const string Common_RcZone = "Угол проёма";
    public const string Common_CutZone = "Гидроизоляционный шов цоколя";
    public const string Common_ShearZone = "Горизонтальный растворный шов";
    public const string Common_ShearSectionZone = "Несвязанный вертикальный шов";
    public const string Common_TensionZone = "Кладка простенка";
    public const string Common_TensionMainlyZone = "Кладка над проёмом";
    public const string Common_TensionBarZone = "Опора армированной перемычки";
    public const string Common_NonSeismicZone = "Несейсмическая зона";

    // 3D hazard markers.
    public const string WrhAnalysis_MarkerPierOverloadFormat = "{0}: перегрузка простенка шириной {1:F0} мм, использование {2:F0}%.";
    public const string WrhAnalysis_MarkerDiagCrackFormat = "{0}: диагональная трещина от главного растяжения, использование {1:F0}%.";
    /// <summary>
    /// {1:F0} is the bending percentage and {2:F1} is the deflection in millimetres to one decimal,
    /// so 12.34 prints as 12.3.
    /// </summary>
    public const string WrhAnalysis_MarkerLintelBendingFormat = "{0}: излом перемычки, изгиб {1:F0}%, прогиб {2:F1} мм.";
    public const string WrhAnalysis_MarkerCutShearFormat = "{0}: срез кладки по гидроизоляции цоколя, использование {1:F0}%.";
    /// <summary>
    /// {1} has no format specifier, so the course value is printed with its default ToString text.
    /// </summary>
    public const string WrhAnalysis_MarkerPointShearFormat = "{0}: срез по шву ряда {1}, использование {2:F0}%.";
    public const string WrhAnalysis_MarkerBearingCrushFormat = "{0}: смятие кладки под опорой перемычки, использование {1:F0}%, опирание {2:F0} мм.";

    // Building-wide results.
    public const string WrhAnalysis_TorsionHighWarn = "Центр масс и центр жёсткости плана сильно разнесены: при землетрясении здание будет закручиваться, крайние стены получат дополнительный сдвиг.";
    public const string WrhAnalysis_TorsionAdvice = "Расположите несущие стены симметричнее или добавьте поперечные стены со стороны, удалённой от центра жёсткости.";
    public const string WrhAnalysis_NormMarginLocation = "Здание в целом";
    public const string WrhAnalysis_NormMarginAdvice = "Дополнительных мероприятий не требуется.";

    // Per-wall checks.
    public const string ProjectCompliance_WallFallbackFormat = "Стена без марки";
    /// <summary>
    /// ArcTag is ArcWord wrapped in a leading space and parentheses, so it can be appended directly
    /// after a wall name.
    /// </summary>
    public const string ProjectCompliance_ArcWord = "дуга";
    public const string ProjectCompliance_ArcTag = " (дуга)";
    /// <summary>
    /// {1:F0} prints the arc radius in millimetres with no decimals.
    /// </summary>
    public const string ProjectCompliance_ArcTooTightFormat = "{0}: радиус дуги {1:F0} мм";
    public const string ProjectCompliance_ArcTooTightProblem = "Радиус дуги меньше трёх толщин стены: клиновидные швы на пене или сетке из стеклопластика плохо передают сжатие.";
    public const string ProjectCompliance_ArcTooTightAdvice = "Увеличьте радиус дуги или кладите её на цементно-песчаный раствор со стальной арматурой швов.";
    /// <summary>
    /// {1} is the number of free ends, printed with default formatting.
    /// </summary>
    public const string ProjectCompliance_FreeEndsFormat = "{0}: свободных торцов {1}";
    public const string ProjectCompliance_FreeEndsProblem = "Торец стены не раскреплён поперечной стеной и работает как консоль.";
    public const string ProjectCompliance_FreeEndsAdvice = "Примкните к торцу поперечную стену или пилястру, либо заведите в него монолитный пояс.";
    /// <summary>
    /// {1:F1} is the unbraced length in metres to one decimal, while {0:F0} in the problem text
    /// below prints the limit in whole metres.
    /// </summary>
    public const string ProjectCompliance_UnbracedFormat = "{0}: длина без поперечных стен {1:F1} м";
    public const string ProjectCompliance_UnbracedProblemFormat = "Расстояние между поперечными стенами больше допустимых {0:F0} м для этой сейсмичности.";
    public const string ProjectCompliance_UnbracedAdvice = "Добавьте поперечную стену или пилястру в середине пролёта.";
    /// <summary>
    /// Starts with ": " so that, when appended after a wall label, it reads like the "{0}: " head
    /// of the format strings.
    /// </summary>
    public const string ProjectCompliance_UnbondedPierSuffix = ": несвязанный угол";
    public const string ProjectCompliance_UnbondedProblem = "В углу стен два и более ряда без перевязки: вертикальный шов проходит насквозь.";
    public const string ProjectCompliance_UnbondedAdvice = "Перевяжите угол через ряд или поставьте гибкие связи и арматуру в швы угла.";
    /// <summary>
    /// {1:F0}% expects a percentage, so 55.8 prints as 56%.
    /// </summary>
    public const string ProjectCompliance_PerforationFormat = "{0}: проёмы занимают {1:F0}% длины";
    public const string ProjectCompliance_PerforationProblem = "Стена ослаблена проёмами больше чем наполовину, простенки перегружены.";
    public const string ProjectCompliance_PerforationAdvice = "Уменьшите ширину проёмов или усилите простенки армированием и монолитным поясом.";
    public const string ProjectCompliance_NarrowPierFormat = "{0}: угловой простенок {1:F0} мм";
    public const string ProjectCompliance_NarrowLintelHeadroomFormat = "{0}: над перемычкой {1:F0} мм кладки";
    public const string ProjectCompliance_NarrowLintelHeadroomProblem = "Над проёмом слишком мало кладки, чтобы сработал разгружающий свод.";
    public const string ProjectCompliance_NarrowLintelHeadroomAdvice = "Опустите верх проёма или примените перемычку, рассчитанную на полную нагрузку.";

    // Project-wide checks.
    public const string ProjectCompliance_FoamHighBallsFormat = "Клеевая пена при сейсмичности {0} баллов";
    public const string ProjectCompliance_FoamHighBallsProblem = "Швы на клеевой пене не обеспечивают сцепления, нужного при сейсмичности 8 баллов и выше.";
    public const string ProjectCompliance_FoamHighBallsAdvice = "Кладите стены на цементно-песчаный раствор или тонкошовный клей.";
    public const string ProjectCompliance_CompositeBeltTitle = "Композитная арматура пояса";
    /// <summary>
    /// {0} is placed inside guillemets, and {1:F0} prints the modulus in MPa with no decimals, for
    /// example 50000.
    /// </summary>
    public const string ProjectCompliance_CompositeBeltProblemFormat = "Арматура пояса «{0}» имеет модуль упругости {1:F0} МПа: пояс будет сильно прогибаться.";
    public const string ProjectCompliance_CompositeBeltAdvice = "Армируйте монолитный пояс стальной арматурой.";
    public const string ProjectCompliance_MissingBeltTitle = "Нет монолитного пояса";
    public const string ProjectCompliance_MissingBeltProblem = "Без пояса перекрытие не объединяет стены, а кладка не получает равномерной нагрузки.";
    public const string ProjectCompliance_MissingBeltAdvice = "Включите монолитный пояс в U-блоках под перекрытием.";

    // Block recommendations.
    public const string ProjectCompliance_GovProblemFormat = "Использование {0:F0}% по критерию «{1}». {2}";
    public const string ProjectCompliance_LocalCrushAdviceFormat = "Увеличьте опирание (сейчас {0:F0} мм) или уложите под опору распределительную подушку.";
    /// <summary>
    /// {0:F2} and {1:F2} print φ and the eccentricity to two decimals, so 0.876 shows as 0.88.
    /// </summary>
    public const string ProjectCompliance_BucklingAdviceFormat = "Устойчивость φ = {0:F2}, эксцентриситет {1:F2}: увеличьте толщину стены или марку блоков.";
    public const string ProjectCompliance_CuttingAdvice = "Замените гидроизоляцию цоколя на раствор с гидрофобной добавкой или закрепите первый ряд анкерами.";
    public const string ProjectCompliance_ShearAdvice = "Соблюдайте перевязку швов и армируйте горизонтальные швы.";
    public const string ProjectCompliance_AdhesionAdvice = "Армируйте швы у углов проёмов и примените раствор с большим сцеплением.";
    /// <summary>
    /// Both values print in millimetres to one decimal: first the computed deflection, then the
    /// allowed one.
    /// </summary>
    public const string ProjectCompliance_LongTermDeflAdviceFormat = "Прогиб {0:F1} мм больше допустимого {1:F1} мм: примените перемычку большей высоты или армоблоки.";
    public const string ProjectCompliance_ReroutAdvice = "Перераспределите нагрузку: уменьшите пролёт или усильте перемычку.";
}
