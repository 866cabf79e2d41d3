/*
 * Describes a wall block in the factory catalog. It holds the block's geometry, edge and lock
 * settings, pricing, and strength and density properties. ApplyDensityMarkFromCatalog and
 * ApplyStrengthClassFromCatalog normalize a code and pass it to ApplyGostStrengthPreset. That
 * method looks up density and strength in the shared StructuralCatalogService instance and writes
 * the derived values back into the item. The length methods treat a block as either one fixed
 * length or a stepped range from MinFactoryLength up to Length, and they round requested lengths
 * to ones the factory can supply. Volume, weight and cost convert millimetre dimensions to metres.
 */
using DaltaZo.Constants;
using DaltaZo.Converters;
using DaltaZo.Infrastructure;
using DaltaZo.Services;
using System;
using System.Globalization;

namespace DaltaZo.Models;

/// <summary>
/// Единица заводского каталога. Прочностные параметры задаются по ГОСТ 31357/32107:
/// марка плотности соответствует классу бетона по средней плотности в сухом состоянии,
/// прочность на сжатие — классу по прочности, деформационные свойства — нормам бетонов
/// в возрасте 28 суток. Пользователь может скорректировать отдельные свойства, например,
/// выбрать более высокую прочность.
/// </summary>
public class BlockCatalogItem
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public bool IsEnabled { get; set; } = true;

    public WallBlockSystem BlockSystem { get; set; }

    public string SeriesName { get; set; } = "Обычные";

    public string MarkPrefix { get; set; } = "ФПБ";

    public string Description { get; set; } = "";

    public BlockRole Role { get; set; } = BlockRole.Wall;

    public BlockShapeType Shape { get; set; }

    public BlockLengthSupplyMode LengthMode { get; set; } = BlockLengthSupplyMode.FixedLength;

    public double Length { get; set; } = 2400.0;

    public double MinFactoryLength { get; set; } = 100.0;

    public double LengthStep { get; set; } = 100.0;

    /// <summary>
    /// A block counts as fixed-length when its mode says so, when the step is 0.1 mm or less, or
    /// when the minimum is within 0.5 mm of Length (minimum 2400, Length 2400 gives fixed). The
    /// stepped branches below rely on this to avoid dividing by a zero step.
    /// </summary>
    public bool IsEffectivelyFixedLength =>
        LengthMode == BlockLengthSupplyMode.FixedLength ||
        LengthStep <= 0.1 || MinFactoryLength >= Length - 0.5;

    public double Width { get; set; } = 400.0;

    public double Height { get; set; } = 600.0;

    public bool AllowLayOnSide { get; set; } = false;

    public EdgeTopology LeftEdge { get; set; }

    public EdgeTopology RightEdge { get; set; } = EdgeTopology.Groove;

    public double LockWidth { get; set; } = ProjectConstants.LockWidth;

    public double LockDepth { get; set; } = ProjectConstants.LockDepth;

    public double SideGrooveOffset { get; set; } = 0.0;

    public bool AllowOnSiteCutting { get; set; } = true;

    public double MinCutLength { get; set; } = ProjectConstants.MinCutLength;

    public bool AllowDoubleFlatOffcuts { get; set; } = false;

    public bool HasUChannel { get; set; } = false;

    public bool IsReinforcedLintel { get; set; } = false;

    public BlockPricingMode PricingMode { get; set; }

    /// <summary>Цена за блок целиком (штучно) или за м³ (объёмно) — задаётся вручную.</summary>
    public double Price { get; set; } = 0.0;

    /// <summary>
    /// Millimetres are converted to metres and the result rounded to four decimals, so 2400x400x600
    /// gives 0.576 m³.
    /// </summary>
    public double SingleBlockVolumeM3 => Math.Round((Length / 1000.0) * (Width / 1000.0) * (Height / 1000.0), 4);

    public double CalculateCost(int quantity, double totalVolumeM3)
    {
        // A zero or negative price or quantity costs nothing. In volume mode the quantity is only
        // checked to be positive, and the cost comes from totalVolumeM3.
        if (Price <= 0 || quantity <= 0) return 0;
        return PricingMode == BlockPricingMode.PerPiece
            ? Math.Round(quantity * Price, 2)
            : Math.Round(totalVolumeM3 * Price, 2);
    }

    public string PriceDisplayText => Price <= 0
        ? Loc.Tr("NoPrice")
        : PricingMode == BlockPricingMode.PerPiece
            ? $"{PricingSettings.FormatMoney(Price)}{Loc.Tr("PriceUnitPiece")}"
            : $"{PricingSettings.FormatMoney(Price)}{Loc.Tr("PriceUnitVolume")}";

    public string DensityMark { get; set; } = "D600";

    public double DensityKgPerM3 { get; set; } = 600.0;

    public string StrengthClass { get; set; } = "B1.5";

    public double CompressiveStrengthMPa { get; set; } = 1.5;

    public double TensileStrengthMPa { get; set; } = 0.22;

    public double ElasticModulusMPa { get; set; } = 2100.0;

    public double PoissonRatio { get; set; } = 0.20;

    public double ThermalConductivity { get; set; } = 0.145;

    public double MaxLintelLoadKnPerM { get; set; } = 18.0;

    public double UChannelInnerWidth { get; set; }

    public double UChannelInnerDepth { get; set; }

    public string ColorHex { get; set; } = "#E5F1FB";

    /// <summary>
    /// Строка каталога восстановлена из сохранённого проекта, а не добавлена через
    /// «Добавить из каталога».
    /// </summary>
    public bool IsRestoredFromProject { get; set; } = false;

    /// <summary>
    /// Выбирает марку плотности по ГОСТ 31357 и означающий ей класс бетона по средней плотности
    /// в сухом состоянии. При <paramref name="autoSelectStrengthClass"/> класс прочности
    /// устанавливается по умолчанию; после ручного выбора прочности её нужно сохранить.
    /// </summary>
    public void ApplyDensityMarkFromCatalog(string densityMark, bool autoSelectStrengthClass = true)
    {
        string normalized = StructuralCatalogService.NormalizeDensityMarkCode(densityMark);
        // Passing null lets the preset take the density's default class, while passing the current
        // StrengthClass keeps a class the user chose by hand.
        string? previousStrengthClass = autoSelectStrengthClass ? null : StrengthClass;
        ApplyGostStrengthPreset(normalized, previousStrengthClass);
    }

    public void ApplyStrengthClassFromCatalog(string strengthClass)
    {
        string normalized = StructuralCatalogService.NormalizeStrengthClassCode(strengthClass);
        // The current density mark is passed as well, so the density-derived values are looked up
        // again along with the new class.
        ApplyGostStrengthPreset(DensityMark, normalized);
    }

    public void ApplyGostStrengthPreset(string densityMark, string? strengthClass = null)
    {
        var catalog = StructuralCatalogService.Instance;
        string resolvedDensity = StructuralCatalogService.NormalizeDensityMarkCode(densityMark);
        // This is set before the lookup so the normalized mark is kept even when the catalog has
        // no such grade.
        DensityMark = resolvedDensity;
        ConcreteDensityGradeItem? density = catalog.FindDensityGrade(resolvedDensity);
        if (density != null)
        {
            DensityMark = density.DensityMark;
            DensityKgPerM3 = density.DensityKgPerM3;
            ThermalConductivity = density.ThermalConductivityDry;
            PoissonRatio = density.PoissonRatio;
        }
        else if (resolvedDensity.StartsWith('D') &&
                 double.TryParse(resolvedDensity[1..], NumberStyles.Any, CultureInfo.InvariantCulture, out double markValue) &&
                 markValue > 50)
        {
            // This branch handles a mark missing from the catalog whose number after 'D' exceeds
            // 50. For example, D500 gives 500 kg/m³ and a conductivity of 0.035 + 500 × 0.00022 =
            // 0.145. PoissonRatio is left unchanged here.
            DensityKgPerM3 = Math.Round(markValue, 0);
            ThermalConductivity = Math.Round(0.035 + (markValue * 0.00022), 3);
        }

        // A blank class falls back to the density's default class, or to B1.5 when the density is
        // unknown.
        string resolvedStrengthClass = string.IsNullOrWhiteSpace(strengthClass)
            ? density?.DefaultStrengthClass ?? "B1.5"
            : StructuralCatalogService.NormalizeStrengthClassCode(strengthClass);

        StrengthClass = resolvedStrengthClass;
        ConcreteStrengthClassItem? strength = catalog.FindStrengthClass(resolvedStrengthClass);
        if (strength != null)
        {
            StrengthClass = strength.StrengthClass;
            CompressiveStrengthMPa = strength.CompressiveStrengthMPa;
            TensileStrengthMPa = strength.TensileStrengthMPa;
            if (density != null)
            {
                // The modulus is scaled relative to the density's default class: the density base
                // modulus is multiplied by the ratio of the chosen class's reference modulus to
                // the default class's reference modulus, then rounded to 10 MPa. If the default
                // class is missing, or its reference modulus is 1 or less, the factor is 1.
                double defaultReferenceModulus = catalog.FindStrengthClass(density.DefaultStrengthClass)?.ReferenceElasticModulusMPa
                                                 ?? strength.ReferenceElasticModulusMPa;
                double modulusFactor = defaultReferenceModulus > 1 ? strength.ReferenceElasticModulusMPa / defaultReferenceModulus : 1.0;
                ElasticModulusMPa = Math.Round((density.BaseElasticModulusMPa * modulusFactor) / 10.0) * 10.0;
            }
            else
            {
                ElasticModulusMPa = strength.ReferenceElasticModulusMPa;
            }
        }
        else if (density != null)
        {
            // When the strength class is unknown but the density is known, the density base
            // modulus is used.
            ElasticModulusMPa = density.BaseElasticModulusMPa;
        }

        // A reinforced lintel with a modulus below 3500 MPa gets it multiplied by 1.6 and rounded
        // to 10, with 3500 as the minimum. For example, 2100 becomes 3360, which is raised to
        // 3500.
        if (IsReinforcedLintel && ElasticModulusMPa < 3500)
            ElasticModulusMPa = Math.Max(Math.Round((ElasticModulusMPa * 1.6) / 10.0) * 10.0, 3500);
    }

    public double CalculateBlockWeightKg(double blockLengthMm)
    {
        // The weight uses the given length rather than Length, so a cut piece is weighed by its
        // own size. At 600 mm, 400x600 and 600 kg/m³: 0.144 m³ × 600 = 86.4 kg.
        double volumeM3 = (blockLengthMm / 1000.0) * (Width / 1000.0) * (Height / 1000.0);
        return Math.Round(volumeM3 * DensityKgPerM3, 1);
    }

    public double GetOrderableFactoryLength(double requiredLength)
    {
        // The request is rounded to a whole millimetre, raised to the next multiple of the step,
        // and clamped to the factory range. With step 100, minimum 100 and Length 2400, a request
        // of 1234 gives 1300, 50 gives 100, and 3000 gives 2400. A fixed-length block always
        // returns Length.
        double rounded = Math.Round(requiredLength);
        if (IsEffectivelyFixedLength)
            return Length;

        return Math.Clamp(Math.Ceiling(rounded / LengthStep) * LengthStep, MinFactoryLength, Length);
    }

    public bool CanSupplyExactFactoryLength(double targetLength)
    {
        // A fixed length matches when it is within 1 mm. A stepped length must lie within the
        // range, with 0.5 mm of tolerance at each end.
        double rounded = Math.Round(targetLength);
        if (IsEffectivelyFixedLength)
            return Math.Abs(Length - rounded) <= 1.0;

        if (rounded < MinFactoryLength - 0.5 ||
            rounded > Length + 0.5)
            return false;

        // The remainder is counted from MinFactoryLength and may fall within 1 mm of either side
        // of a step. With minimum 100 and step 100, 1300 leaves 0 and matches, while 1250 leaves
        // 50 and does not.
        double remainder = (rounded - MinFactoryLength) % LengthStep;
        return remainder < 1.0 || Math.Abs(remainder - LengthStep) < 1.0;
    }

    /// <summary>
    /// The name shows one length for fixed blocks and a minimum-to-Length range otherwise, such as
    /// ФПБ-400x600x100-2400, with dimensions shown without decimals.
    /// </summary>
    public string CatalogDisplayName => IsEffectivelyFixedLength
        ? $"{MarkPrefix}-{Width:F0}x{Height:F0}x{Length:F0}"
        : $"{MarkPrefix}-{Width:F0}x{Height:F0}x{MinFactoryLength:F0}-{Length:F0}";

    public BlockCatalogItem Clone()
    {
        // This is a shallow copy of every field, so the clone has the same Id as the original.
        return (BlockCatalogItem)this.MemberwiseClone();
    }
}
