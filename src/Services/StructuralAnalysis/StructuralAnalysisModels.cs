/*
 * Holds masonry analysis results at three levels: per-block stress results, per-wall summaries,
 * and a building report that collects both with recommendations and 3D hazard markers.
 * BlockStressResult turns stored stresses and their allowables into utilization ratios. It picks a
 * ratio for each display mode and maps a ratio to a severity and a heatmap colour. Wall summaries
 * and recommendations derive their status text and icon from their own values.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using DaltaZo.Models;

namespace DaltaZo.Services.StructuralAnalysis;

public class BlockStressResult
{
    public required BlockModel Block { get; init; }
    public string WallMark { get; set; } = string.Empty;
    public WallStructuralRole WallRole { get; set; }
    public string StoreyName { get; set; } = string.Empty;

    // Расчетные напряжения
    public double CompressiveStressMPa { get; set; }
    public double AllowableCompressionMPa { get; set; }

    public double PierRockingStressMPa { get; set; }

    public double LocalBearingStressMPa { get; set; }
    public double AllowableBearingMPa { get; set; }
    public double ActualBearingLengthMm { get; set; }

    public double ShearStressMPa { get; set; }
    public double AllowableShearMPa { get; set; }

    public double PrincipalTensileStressMPa { get; set; }
    public double AllowableTensileMPa { get; set; }

    public double BucklingPhi { get; set; } = 1.0;
    public double EccentricityFactor { get; set; } = 1.0;

    public double LintelBendingRatio { get; set; }
    public double LintelDeflectionMm { get; set; }
    public double AllowableDeflectionMm { get; set; }

    public bool HasUnbondedSeamRisk { get; set; }
    public bool HasCornerUnbondedRisk { get; set; }
    public bool IsOnFoundationDpc { get; set; }

    /// <summary>
    /// Each ratio is demand over allowable. An allowable at or below 0.001 MPa counts as unset
    /// (0.01 mm for deflection) and gives 0 rather than a huge or infinite ratio. For example, 1.2
    /// MPa against 2.0 MPa gives 0.6.
    /// </summary>
    public double CompressionRatio =>
        AllowableCompressionMPa > 0.001
            ? CompressiveStressMPa / AllowableCompressionMPa
            : 0.0;

    public double BearingRatio =>
        AllowableBearingMPa > 0.001
            ? LocalBearingStressMPa / AllowableBearingMPa
            : 0.0;

    public double ShearRatio =>
        AllowableShearMPa > 0.001
            ? ShearStressMPa / AllowableShearMPa
            : 0.0;

    public double TensionRatio =>
        AllowableTensileMPa > 0.001
            ? PrincipalTensileStressMPa / AllowableTensileMPa
            : 0.0;

    public double DeflectionRatio =>
        AllowableDeflectionMm > 0.01
            ? LintelDeflectionMm / AllowableDeflectionMm
            : 0.0;

    /// <summary>
    /// This value is assigned, not derived from the ratio properties above. Severity, HeatmapColor
    /// and the fallback display mode all read whatever was stored here.
    /// </summary>
    public double MaxUtilizationRatio { get; set; }
    public string GoverningFactorName { get; set; } = "RL (Работа на сжатие)";
    public string ZoneTypeDescription { get; set; } = "Нормальная кладка / простенок";

    public StressSeverity Severity
    {
        get
        {
            // Above 1.0 is a failure, 0.70 up to and including 1.0 a high warning, 0.35 up to 0.70
            // normal work, and below 0.35 low reserve. A ratio of exactly 1.0 is still
            // HighWarning.
            double r = MaxUtilizationRatio;
            return r > 1.0
                ? StressSeverity.CriticalFailure
                : r >= 0.70
                    ? StressSeverity.HighWarning
                    : r >= 0.35
                        ? StressSeverity.NormalWorking
                        : StressSeverity.LowReserve;
        }
    }

    /// <summary>
    /// Возвращает отношение коэффициента использования (Demand-to-Capacity Ratio) 
    /// для моделирования 3D-тепловой карты конкретного режима (Mode) на соответствующем блоке.
    /// </summary>
    public double GetRatioForMode(StressMapDisplayMode mode)
    {
        // Bearing mode shows at least half the compression ratio even with no bearing stress.
        // Shear mode lifts the ratio to at least 0.95 when either unbonded flag is set, so
        // ShearRatio 0.2 displays as 0.95, deep in the yellow-to-orange band. Any other mode falls
        // back to MaxUtilizationRatio.
        return mode switch
        {
            StressMapDisplayMode.CompressionOnly => CompressionRatio,
            StressMapDisplayMode.BearingCrushOnly => Math.Max(BearingRatio, CompressionRatio * 0.5),
            StressMapDisplayMode.ShearJointsOnly => HasUnbondedSeamRisk || HasCornerUnbondedRisk 
                ? Math.Max(ShearRatio, 0.95) 
                : ShearRatio,
            StressMapDisplayMode.TensionAndBending => Math.Max(TensionRatio, LintelBendingRatio),
            _ => MaxUtilizationRatio
        };
    }

    /// <summary>
    /// Возвращает интерполированный цвет для 3D-визуализации напряжений (Stress Map / Heatmap)
    /// согласно выбранному инженерному режиму (Mode).
    /// </summary>
    public Color GetHeatmapColorForMode(StressMapDisplayMode mode)
    {
        return GetHeatmapColor(GetRatioForMode(mode));
    }

    public Color HeatmapColor => GetHeatmapColor(MaxUtilizationRatio);

    /// <summary>
    /// Интерполирует цвет напряжений: 0% (Синий), 35% (Зеленый), 70% (Желтый), до 98% (Оранжевый), от 98% (Красный)
    /// </summary>
    public static Color GetHeatmapColor(double ratio)
    {
        // Ratios are clamped to 0–1.25 first, so negatives colour like 0 and everything from 0.98
        // up is solid red. Within a band the colour is a linear blend: 0.525 is halfway from green
        // to yellow-green, giving (87, 217, 42). The band from 0.70 starts at pure yellow rather
        // than at yellow-green.
        double r = Math.Clamp(ratio, 0.0, 1.25);
        return r switch
        {
            < 0.35 => LerpColor(
                Color.FromRgb(30, 136, 229),  // Синий (Low Load)
                Color.FromRgb(0, 200, 83),   // Зеленый (Nominal)
                r / 0.35),
            < 0.70 => LerpColor(
                Color.FromRgb(0, 200, 83),   // Зеленый (Nominal)
                Color.FromRgb(174, 234, 0),  // Желто-зеленый (Approaching Limit)
                (r - 0.35) / 0.35),
            < 0.98 => LerpColor(
                Color.FromRgb(255, 214, 0),  // Желтый (Warning)
                Color.FromRgb(255, 109, 0),  // Оранжевый (Critical)
                (r - 0.70) / 0.28),
            _ => Color.FromRgb(213, 0, 0)    // Ярко-Красный (Overload)
        };
    }

    private static Color LerpColor(Color c1, Color c2, double t)
    {
        // Clamping keeps every channel between the two endpoint values, so the byte cast cannot
        // wrap. Each channel is rounded separately with Math.Round's default midpoint rule, so
        // 41.5 becomes 42.
        t = Math.Clamp(t, 0.0, 1.0);
        return Color.FromRgb(
            (byte)Math.Round(c1.R + (c2.R - c1.R) * t),
            (byte)Math.Round(c1.G + (c2.G - c1.G) * t),
            (byte)Math.Round(c1.B + (c2.B - c1.B) * t)
        );
    }
}

public class WallAnalysisSummary
{
    public Guid LineId { get; set; }
    public string WallMark { get; set; } = string.Empty;
    public WallStructuralRole WallRole { get; set; }
    public string SystemAndThickness { get; set; } = string.Empty;

    public double LengthMeters { get; set; }
    public double MaxUnbracedLengthMeters { get; set; }
    public double HeightMeters { get; set; }

    public double SlendernessRatio { get; set; }
    public double BucklingPhi { get; set; } = 1.0;

    public double LinearVerticalLoadKnPerM { get; set; }
    public double FoundationPressureKPa { get; set; }
    public double SeismicShearForceKn { get; set; }

    public double MaxStressMPa { get; set; }
    public double MaxLintelDeflectionMm { get; set; }
    public double MaxUtilizationPercent { get; set; }
    public string BottleneckDescription { get; set; } = "Стабильная зона кладки";

    /// <summary>
    /// These thresholds are in percent: above 100 is an emergency, 75 through 100 is elevated wear,
    /// and anything lower is normal. The cut-offs differ from the 0.70 and 0.35 used for block
    /// severity.
    /// </summary>
    public string StatusText =>
        MaxUtilizationPercent > 100.0
            ? "АВАРИЙНЫЙ УЧАСТОК"
            : MaxUtilizationPercent >= 75.0
                ? "Повышенный износ"
                : "В пределах нормы";
}

public class EngineeringRecommendation
{
    public StressSeverity Severity { get; set; }
    public string LocationTitle { get; set; } = string.Empty;
    public string ProblemDescription { get; set; } = string.Empty;
    public string ActionAdvice { get; set; } = string.Empty;

    /// <summary>
    /// LowReserve and NormalWorking both show the check mark; only HighWarning and CriticalFailure
    /// get warning icons.
    /// </summary>
    public string Icon => Severity switch
    {
        StressSeverity.HighWarning => "⚠️",
        StressSeverity.CriticalFailure => "🚨",
        _ => "✅"
    };
}

public class BuildingStructuralReport
{
    /// <summary>
    /// Defaults to local time at construction; it can be overwritten.
    /// </summary>
    public DateTime CalculatedAt { get; set; } = DateTime.Now;

    public double FootprintAreaM2 { get; set; }
    public double TotalWallsWeightTons { get; set; }
    public double TotalRoofAndSlabLoadTons { get; set; }
    public double TotalSnowLoadTons { get; set; }
    public double TotalSeismicBaseShearKn { get; set; }
    public double PlanTorsionEccentricityMeters { get; set; }

    public double MaxFoundationPressureKPa { get; set; }

    public double MaxBuildingUtilizationRatio { get; set; }
    public int OverloadedBlocksCount { get; set; }
    public int WarningBlocksCount { get; set; }

    /// <summary>
    /// These collections are get-only and start empty, so results are added in place rather than
    /// replaced.
    /// </summary>
    public Dictionary<Guid, WallSpatialMetrics> WallSpatialData { get; } = [];
    public Dictionary<Guid, BlockStressResult> BlockResults { get; } = [];
    public List<WallAnalysisSummary> WallSummaries { get; } = [];
    public List<EngineeringRecommendation> Recommendations { get; } = [];
    public List<CriticalHazardMarker3D> HazardMarkers3D { get; } = [];

    public DaltaZo.Services.Rendering3D.RebarAndMortarSummary MaterialSummary { get; set; } = new();
}
