/*
 * Holds one row of a project specification: block size, quantity, volume, pricing and note, plus
 * display strings built from them through PricingSettings. Only the stored values are
 * XML-serialized; the XmlIgnore members are a header flag and computed text, so the flag is not
 * kept on a round trip.
 */
using System.Xml.Serialization;

namespace DaltaZo.Models;

public class ProjectSpecificationItem
{
    /// <summary>
    /// Backing fields start empty, so these strings are never null unless null is assigned.
    /// </summary>
    private string _blockName = string.Empty;
    private string _shape = string.Empty;
    private string _pricingUnitText = string.Empty;
    private string _note = string.Empty;

    public string BlockName
    {
        get => _blockName;
        set => _blockName = value;
    }

    public string Shape
    {
        get => _shape;
        set => _shape = value;
    }

    public double Length { get; set; }

    public double Width { get; set; }

    public double Height { get; set; }

    public int Quantity { get; set; }

    public double Volume { get; set; }

    public double UnitPrice { get; set; }
    public string PricingUnitText
    {
        get => _pricingUnitText;
        set => _pricingUnitText = value;
    }

    public double TotalCost { get; set; }
    public double VatAmount { get; set; }

    public string Note
    {
        get => _note;
        set => _note = value;
    }

    [XmlIgnore]
    public bool IsSectionHeader { get; set; }

    /// <summary>
    /// Header rows show nothing; a positive price shows as money/unit, and zero or negative shows
    /// "--".
    /// </summary>
    [XmlIgnore]
    public string PriceDisplayText =>
        IsSectionHeader
            ? string.Empty
            : UnitPrice > 0
                ? $"{PricingSettings.FormatMoney(UnitPrice)}/{PricingUnitText}".Trim()
                : "--";

    [XmlIgnore]
    public string TotalCostDisplayText
    {
        get
        {
            // The negated test also sends NaN to the placeholder branch.
            if (!(TotalCost > 0))
            {
                return IsSectionHeader ? string.Empty : "--";
            }

            return $"{PricingSettings.FormatMoney(TotalCost)} 后";
        }
    }

    [XmlIgnore]
    public string VatAmountDisplayText
    {
        get
        {
            // Blank whenever VAT is not included, even on ordinary rows.
            if (!PricingSettings.IsVatIncluded)
            {
                return string.Empty;
            }

            if (!(VatAmount > 0))
            {
                return IsSectionHeader ? string.Empty : "--";
            }

            return $"{PricingSettings.FormatMoney(VatAmount)} 后";
        }
    }
}
