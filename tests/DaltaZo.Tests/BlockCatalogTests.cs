/*
 * Exercises BlockCatalogService against its JSON catalog file. Each test writes or deletes that
 * file through StartWith and then builds a new service, which has already loaded the file when the
 * constructor returns. The tests cover the factory preset and its persistence, how loading treats
 * missing, broken and unnormalized files, importing from another file, lintel choice by opening
 * length, and matching side-laid blocks to wall sizes. The BlockCatalogFile collection keeps these
 * tests from running in parallel, because each one rewrites the same file.
 */
using System.Text.Json;
using DaltaZo.Constants;
using DaltaZo.Models;
using DaltaZo.Services;

namespace DaltaZo.Tests;

/// <summary>
/// The block catalog lives in the app-data folder, which TestEnvironment points at a temporary
/// folder; each test starts from its own catalog file state.
/// </summary>
[Collection("BlockCatalogFile")]
public class BlockCatalogTests
{
    /// <summary>
    /// Path of the catalog file that the service loads and saves; StartWith prepares it before each
    /// new service is created.
    /// </summary>
    private static string CatalogFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        ProjectConstants.AppDataFolderName, ProjectConstants.AppDataCatalogFileName);

    private static BlockCatalogService StartWith(string fileContent)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CatalogFile)!);
        // The folder is created first because File.Delete throws when the directory is missing.
        // null removes the file to test the missing-file case; any other text, even invalid JSON,
        // is written as it is.
        if (fileContent == null) File.Delete(CatalogFile);
        else File.WriteAllText(CatalogFile, fileContent);
        return new BlockCatalogService();
    }

    /// <summary>
    /// A MegaBlock reinforced lintel, 600 high, with the given width and length, used by the
    /// lintel-selection test.
    /// </summary>
    private static BlockCatalogItem Lintel(double width, double length) => new()
    {
        BlockSystem = WallBlockSystem.MegaBlock, IsReinforcedLintel = true, Width = width, Height = 600, Length = length
    };

    [Fact]
    public void FactoryPresetIsSavedAndLoadedAtTheNextStart()
    {
        // The first service starts empty. Adding the preset saves it, and the second service reads
        // it back with the same Ids in the same order.
        var first = StartWith(null);
        Assert.StartsWith(TestEnvironment.Root, first.DefaultCatalogFilePath);
        Assert.Empty(first.Items);

        first.AddStandardFactoryPreset();
        Assert.NotEmpty(first.Items);

        var second = new BlockCatalogService();
        Assert.Equal(first.Items.Select(i => i.Id), second.Items.Select(i => i.Id));
        // Adding the preset a second time leaves the count unchanged, so no duplicates are made.
        second.AddStandardFactoryPreset();
        Assert.Equal(first.Items.Count, second.Items.Count);

        // The loaded preset contains a MegaBlock wall block 300 wide, which the generator lookup
        // finds.
        var wallBlock = second.ResolveCatalogItemForGenerator(WallBlockSystem.MegaBlock, 300, BlockRole.Wall);
        Assert.Equal(BlockRole.Wall, wallBlock.Role);
        Assert.Equal(300, wallBlock.Width);
    }

    [Fact]
    public void MissingOrBrokenCatalogFileGivesAnEmptyCatalogAndIsNotOverwritten()
    {
        Assert.Empty(StartWith(null).Items);
        Assert.False(File.Exists(CatalogFile));

        // Broken JSON also gives an empty catalog, and the file keeps its broken content instead
        // of being replaced by an empty list.
        Assert.Empty(StartWith("{ not json").Items);
        Assert.Equal("{ not json", File.ReadAllText(CatalogFile));
    }

    [Fact]
    public void LoadingNormalizesTheCatalogAndWritesItBack()
    {
        var items = new List<BlockCatalogItem>
        {
            new() { BlockSystem = WallBlockSystem.MegaBlock, SeriesName = ProjectConstants.UnnamedSeriesTag, Width = 400 },
            new() { BlockSystem = WallBlockSystem.Ralmebex, Role = BlockRole.UShapeBelt, HasUChannel = true, Width = 200, Height = ProjectConstants.RalmebexCourseHeight },
            new() { BlockSystem = WallBlockSystem.Ralmebex, Width = 400, Height = ProjectConstants.RalmebexCourseHeight }
        };

        // Three items go in: a MegaBlock with the unnamed-series tag, a Ralmebex U-shaped belt
        // item, and a plain Ralmebex block of course height.
        var service = StartWith(JsonSerializer.Serialize(items));

        // Loading drops the belt item and keeps the other two in order. It renames the unnamed
        // series to the default prefix plus the width, giving prefix + "400", and turns on
        // AllowLayOnSide for the Ralmebex block. The normalized list is then saved, so the file
        // holds 2 items.
        Assert.Equal(new[] { items[0].Id, items[2].Id }, service.Items.Select(i => i.Id));
        Assert.Equal(ProjectConstants.DefaultSeriesPrefix + "400", service.Items[0].SeriesName);
        Assert.True(service.Items[1].AllowLayOnSide);
        var saved = JsonSerializer.Deserialize<List<BlockCatalogItem>>(File.ReadAllText(CatalogFile));
        Assert.Equal(2, saved.Count);
        Assert.Equal(ProjectConstants.DefaultSeriesPrefix + "400", saved[0].SeriesName);
    }

    [Fact]
    public void ImportAddsOnlyNewItemsAndReplacingKeepsJustTheFile()
    {
        var service = StartWith(null);
        service.AddStandardFactoryPreset();
        int presetCount = service.Items.Count;

        var extra = new BlockCatalogItem { BlockSystem = WallBlockSystem.MegaBlock, MarkPrefix = "X", Width = 250, Length = 1200, IsRestoredFromProject = true };
        // A copy of a preset item that differs only in its Id. Import must still treat it as
        // already present, so matching is by content and not by Id.
        var equivalent = service.Items[0].Clone();
        equivalent.Id = Guid.NewGuid();
        var file = Path.Combine(TestEnvironment.Root, "import-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(file, JsonSerializer.Serialize(new List<BlockCatalogItem> { extra, equivalent }));

        // Only the extra item is added, and IsRestoredFromProject is cleared on it. Importing the
        // same file again adds nothing.
        Assert.Equal(1, service.ImportCatalogFromFile(file));
        Assert.Equal(presetCount + 1, service.Items.Count);
        Assert.False(service.Items[^1].IsRestoredFromProject);
        Assert.Equal(0, service.ImportCatalogFromFile(file));

        // Replacing from a missing file returns 0 and leaves the catalog as it was. Replacing from
        // the real file leaves just its 2 items, and a new service loading the file sees those
        // same 2, so the replacement was saved.
        Assert.Equal(0, service.ImportCatalogFromFile(file + ".missing", replaceExisting: true));
        Assert.Equal(presetCount + 1, service.Items.Count);
        Assert.Equal(2, service.ImportCatalogFromFile(file, replaceExisting: true));
        Assert.Equal(2, new BlockCatalogService().Items.Count);
    }

    [Fact]
    public void LintelSelectionTakesASingleStrandFirstThenAPairOfHalfWidth()
    {
        var service = StartWith(null);
        service.Items.Add(Lintel(400, 1500));
        service.Items.Add(Lintel(400, 2400));
        service.Items.Add(Lintel(200, 3000));

        // For a 1400 mm opening, the 1500 mm lintel is long enough as a single strand, and it is
        // chosen over the 2400 mm one.
        var shortOpening = service.SelectBestLintelForOpening(WallBlockSystem.MegaBlock, 400, BlockRole.Wall, 1400);
        Assert.Equal((1500.0, 1), (shortOpening.Value.Item.Length, shortOpening.Value.StrandCount));

        // For 2600 mm, neither 400-wide lintel is long enough. Two 200-wide lintels of 3000 mm are
        // used instead, each half of the 400 mm wall.
        var longOpening = service.SelectBestLintelForOpening(WallBlockSystem.MegaBlock, 400, BlockRole.Wall, 2600);
        Assert.Equal((3000.0, 2), (longOpening.Value.Item.Length, longOpening.Value.StrandCount));

        // 3100 mm is longer than every lintel, so nothing is returned. For a 300 mm wall no lintel
        // width fits, so its maximum lintel length is 0.
        Assert.Null(service.SelectBestLintelForOpening(WallBlockSystem.MegaBlock, 400, BlockRole.Wall, 3100));
        Assert.Equal(0.0, service.GetMaxLintelLengthForWall(WallBlockSystem.MegaBlock, 300, BlockRole.Wall));
    }

    [Fact]
    public void SideLaidItemsServeWallsAsThickAsTheirHeight()
    {
        var item = new BlockCatalogItem { Width = 400, Height = 200, AllowLayOnSide = true };

        // Upright, the 400×200 block fits a 400-thick wall with 200 courses. Laid on its side, it
        // fits a 200-thick wall with 400 courses. A 200×200 wall matches neither way.
        Assert.True(BlockCatalogService.MatchesWallCrossSection(item, 400, 200));
        Assert.True(BlockCatalogService.MatchesWallCrossSection(item, 200, 400));
        Assert.False(BlockCatalogService.MatchesWallCrossSection(item, 200, 200));
        Assert.Equal(400, BlockCatalogService.GetInstalledHeightForWall(item, 200));

        item.AllowLayOnSide = false;
        // With side-laying turned off, only the upright width counts, so a 200 mm wall no longer
        // matches.
        Assert.False(BlockCatalogService.MatchesWallCrossSection(item, 200));
    }
}
