/*
 * Holds fixed pieces that join into a wall summary line, plus two bottleneck texts; the class has
 * no logic.
 */
namespace DaltaZo.Services.StructuralAnalysis;

/// <summary>Texts of the wall summaries of the structural report.</summary>
public static class StructuralAnalysisUiText
{
    public const string FallbackWallMarkPrefix = "С";
    public const string FloorWallMarkInfix = "/";
    public const string FloorIndexLabelSuffix = ".";
    public const string BlockSystemRalmebex = "Газобетонные блоки";
    public const string BlockSystemDefault = "Крупноформатные блоки";
    /// <summary>
    /// Joined as system, SystemThicknessSeparator, thickness, ThicknessRoleSeparator and role,
    /// these read "Газобетонные блоки, 300 мм, наружная несущая".
    /// </summary>
    public const string SystemThicknessSeparator = ", ";
    /// <summary>
    /// ThicknessFormat and RadiusFormat are numeric format specifiers: F0 turns 300.4 into 300, and
    /// F1 turns 2.46 into 2.5.
    /// </summary>
    public const string ThicknessFormat = "F0";
    public const string ThicknessRoleSeparator = " мм, ";
    public const string RoleSummaryExterior = "наружная несущая";
    public const string RoleSummaryLoadBearingPartition = "внутренняя несущая";
    public const string RoleSummaryNonBearingPartition = "ненесущая перегородка";
    public const string ArcRadiusLabel = ", дуга R = ";
    public const string RadiusFormat = "F1";
    public const string ArcRadiusSuffix = " м.";
    public const string BottleneckDefault = "Стабильная зона кладки";
    public const string BottleneckNonBearingPartition = "Перегородка: только собственный вес";
}
