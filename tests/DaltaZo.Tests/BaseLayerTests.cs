/*
 * Checks small model and settings rules one at a time: how a catalog item's cost and price text
 * follow its pricing mode, the placeholders a specification row shows, the angled-corner setting's
 * round trip through its JSON file, and the rebar area derived from the diameter. Only the
 * angled-corner test touches disk, through the settings file in the application-data folder.
 */
using DaltaZo.Constants;
using DaltaZo.Models;

namespace DaltaZo.Tests;

public class BaseLayerTests
{
    [Fact]
    public void CatalogItemCostFollowsItsPricingMode()
    {
        var perPiece = new BlockCatalogItem { Price = 150.0, PricingMode = BlockPricingMode.PerPiece };
        var perVolume = new BlockCatalogItem { Price = 5000.0, PricingMode = BlockPricingMode.PerCubicMeter };

        // Per piece: 150 × 10 pieces = 1500. Per cubic metre: 5000 × 2.0 = 10000. So the first
        // argument is the piece count and the second is the volume.
        Assert.Equal(1500.0, perPiece.CalculateCost(10, 2.0));
        Assert.Equal(10000.0, perVolume.CalculateCost(10, 2.0));
        // A zero price or a zero count gives 0, whatever the pricing mode.
        Assert.Equal(0.0, new BlockCatalogItem { Price = 0 }.CalculateCost(10, 2.0));
        Assert.Equal(0.0, perPiece.CalculateCost(0, 2.0));
    }

    [Fact]
    public void CatalogItemPriceTextNamesTheUnit()
    {
        Assert.Equal("Цена не задана", new BlockCatalogItem { Price = 0 }.PriceDisplayText);
        var perPiece = new BlockCatalogItem { Price = 150.0, PricingMode = BlockPricingMode.PerPiece };
        Assert.EndsWith(" за шт.", perPiece.PriceDisplayText);
        Assert.StartsWith(PricingSettings.FormatMoney(150.0), perPiece.PriceDisplayText);
    }

    [Fact]
    public void SpecificationRowShowsPlaceholdersWithoutPrice()
    {
        var row = new ProjectSpecificationItem { UnitPrice = 0, TotalCost = 0 };
        Assert.Equal("--", row.PriceDisplayText);
        Assert.Equal("--", row.TotalCostDisplayText);

        var header = new ProjectSpecificationItem { IsSectionHeader = true, UnitPrice = 10 };
        Assert.Equal(string.Empty, header.PriceDisplayText);
        Assert.Equal(string.Empty, header.TotalCostDisplayText);
    }

    [Fact]
    public void AngledCornerModeSurvivesSaveAndLoadAndABrokenFileResetsIt()
    {
        AngledCornerSettings.MegaBlockJointMode = MegaBlockAngledJointMode.Overlap;
        AngledCornerSettings.Save();
        // Resetting between Save and Load makes sure Overlap comes back from the file and not from
        // memory.
        AngledCornerSettings.ResetToDefaults();
        AngledCornerSettings.Load();
        Assert.Equal(MegaBlockAngledJointMode.Overlap, AngledCornerSettings.MegaBlockJointMode);

        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DaltaZo", "angled_corner_settings.json");
        // The saved file is overwritten with invalid JSON, and Load then ends with Miter instead
        // of the Overlap that was saved.
        File.WriteAllText(file, "{ not json");
        AngledCornerSettings.Load();
        Assert.Equal(MegaBlockAngledJointMode.Miter, AngledCornerSettings.MegaBlockJointMode);
    }

    [Fact]
    public void RebarAreaFollowsTheDiameter()
    {
        var rebar = new RebarCatalogItem { DiameterMm = 12.0 };
        rebar.RecalculateAreaFromDiameter();
        // A 12 mm diameter gives π × 6² ≈ 113.097, which is kept as 113.1.
        Assert.Equal(113.1, rebar.CrossSectionAreaMm2);

        rebar.DiameterMm = 0;
        // A zero diameter leaves the previous area in place instead of setting it to 0.
        rebar.RecalculateAreaFromDiameter();
        Assert.Equal(113.1, rebar.CrossSectionAreaMm2);
    }
}
