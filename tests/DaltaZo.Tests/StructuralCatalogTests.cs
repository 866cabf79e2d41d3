/*
 * Tests StructuralCatalogService against StructuralCatalogs.json in the redirected
 * application-data folder. On a first start, presets are written to the file. A broken or partial
 * file is completed from the presets in memory. Grade and class codes are normalized, and
 * per-plane slab overrides are clamped. StartWith prepares the file before creating a new service,
 * because each new service reads the file as it is built.
 */
using DaltaZo.Models;
using DaltaZo.Services;

namespace DaltaZo.Tests;

/// <summary>
/// The structural catalog file sits in the app-data folder that TestEnvironment redirects.
/// </summary>
[Collection("StructuralCatalogFile")]
public class StructuralCatalogTests
{
    private static StructuralCatalogService StartWith(string fileContent)
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DaltaZo", "StructuralCatalogs.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A null argument deletes the file, so the service sees a first start.
        if (fileContent == null) File.Delete(path);
        else File.WriteAllText(path, fileContent);
        return new StructuralCatalogService();
    }

    [Fact]
    public void FirstStartWritesTheGostPresetsAndEditsSurviveASave()
    {
        var first = StartWith(null);
        // The file path lies under the test root, which shows the folder redirection took effect.
        Assert.StartsWith(TestEnvironment.Root, first.DefaultFilePath);
        Assert.True(File.Exists(first.DefaultFilePath));
        Assert.True(first.ConcreteDensityGrades.Count >= 15 && first.ConcreteStrengthClasses.Count >= 10);
        Assert.NotEmpty(first.Mortars);

        first.FindDensityGrade("D500").DensityKgPerM3 = 510;
        var plane = Guid.NewGuid();
        first.SetSlabForPlane(plane, FloorSlabType.HollowCoreSlabs, 220, 2.0);
        first.SaveToDefaultFile();

        var second = new StructuralCatalogService();
        // A new instance reads the saved edit back, and "д 500" finds the same D500 grade.
        Assert.Equal(510, second.FindDensityGrade("д 500").DensityKgPerM3);
        Assert.Equal(first.Rebars.Count, second.Rebars.Count);
        var slab = second.GetSlabForPlane(plane, new ProjectStructuralSettings());
        Assert.Equal((FloorSlabType.HollowCoreSlabs, 220.0), (slab.SlabType, slab.SlabThicknessMm));
    }

    [Fact]
    public void BrokenOrThinFileIsCompletedFromPresetsKeepingItsOwnEntries()
    {
        var broken = StartWith("{ broken");
        Assert.True(broken.ConcreteDensityGrades.Count >= 15);
        // The broken file is left on disk unchanged, while the presets fill the catalog in memory.
        Assert.Equal("{ broken", File.ReadAllText(broken.DefaultFilePath));

        var thin = StartWith("{\"ConcreteDensityGrades\":[{\"DensityMark\":\"Д600\",\"DensityKgPerM3\":640}]}");
        // The file's own Д600 entry at 640 kg/m³ is kept and not duplicated by the preset D600.
        Assert.Single(thin.ConcreteDensityGrades, g => StructuralCatalogService.NormalizeDensityMarkCode(g.DensityMark) == "D600");
        Assert.Equal(640, thin.FindDensityGrade("600").DensityKgPerM3);
        Assert.NotEmpty(thin.Regions);
    }

    [Fact]
    public void GradeAndClassCodesAreNormalized()
    {
        // A blank mark becomes D600, and "450.6" rounds to D451.
        Assert.Equal("D600", StructuralCatalogService.NormalizeDensityMarkCode(" "));
        Assert.Equal("D500", StructuralCatalogService.NormalizeDensityMarkCode("д 500"));
        Assert.Equal("D451", StructuralCatalogService.NormalizeDensityMarkCode("450.6"));
        // A comma decimal and a lower-case "в" both normalize: "в 2,5" becomes B2.5, and "0.3504"
        // becomes B0.35.
        Assert.Equal("B2.5", StructuralCatalogService.NormalizeStrengthClassCode("в 2,5"));
        Assert.Equal("B0.35", StructuralCatalogService.NormalizeStrengthClassCode("0.3504"));

        var catalog = StartWith(null);
        Assert.Equal("B0.35", catalog.FindStrengthClass("B0.350").StrengthClass);
        Assert.Null(catalog.FindStrengthClass("B99"));
    }

    [Fact]
    public void SlabOverridesAreClampedAndAFallbackIsNeverStored()
    {
        var catalog = StartWith(null);
        var plane = Guid.NewGuid();
        // The identical second call replaces the entry rather than adding one, and Guid.Empty is
        // never stored.
        catalog.SetSlabForPlane(plane, FloorSlabType.WoodenBeams, 15, -1.5);
        catalog.SetSlabForPlane(plane, FloorSlabType.WoodenBeams, 15, -1.5);
        catalog.SetSlabForPlane(Guid.Empty, FloorSlabType.WoodenBeams, 300, 3);

        var stored = Assert.Single(catalog.PlaneSlabOverrides);
        // Thickness 15 is raised to 20, and a live load of -1.5 is raised to 0.
        Assert.Equal((20.0, 0.0), (stored.SlabThicknessMm, stored.LiveLoadKPa));

        var settings = new ProjectStructuralSettings { MonolithicSlabThicknessMm = 0 };
        var fallback = catalog.GetSlabForPlane(Guid.NewGuid(), settings);
        // A fallback built from a zero thickness setting is also raised to 20, and it is not
        // stored as an override.
        Assert.Equal(20.0, fallback.SlabThicknessMm);
        Assert.Single(catalog.PlaneSlabOverrides);
    }
}
