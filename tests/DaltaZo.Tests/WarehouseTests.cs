/*
 * Tests WarehouseViewModel together with ProjectWarehouse and BlockReuseHelper without any WPF
 * type. CatalogBlock puts a test item into the shared BlockCatalogService list first, because a
 * new WarehouseViewModel builds its stock rows from that catalog. The round trip under test has
 * four steps: the stock rows are exported to a ProjectWarehouse as one piece per unit, the status
 * of some pieces is changed, and the warehouse is imported back. The import then updates the
 * counts on the rows and builds the offcut list.
 */
using DaltaZo.Constants;
using DaltaZo.Models;
using DaltaZo.Services;
using DaltaZo.Services.Optimization;
using DaltaZo.Services.Rendering3D;
using DaltaZo.ViewModels;

namespace DaltaZo.Tests;

/// <summary>
/// The warehouse screen's rules that touch no WPF type: the user's own stock (kept in step with
/// the block catalog, sent to the layout's warehouse and counted back) and the offcut list read
/// from the warehouse. (The specification rows are built from BlockModel, whose Point3D position
/// needs PresentationCore, so they are not run here.)
/// </summary>
public class WarehouseTests
{
    /// <summary>A block of its own in the shared catalog (added once, not saved to the catalog file).</summary>
    private static BlockCatalogItem CatalogBlock()
    {
        // This serializes the find-or-add on the singleton's list, so callers running at the same
        // time still add the item only once.
        lock (typeof(WarehouseTests))
        {
            var items = BlockCatalogService.Instance.Items;
            // The mark prefix is the lookup key, so a later call reuses the item that an earlier
            // test added.
            var item = items.FirstOrDefault(x => x.MarkPrefix == "ТСТ-");
            if (item == null)
            {
                item = new BlockCatalogItem { MarkPrefix = "ТСТ-", BlockSystem = WallBlockSystem.MegaBlock, Width = 377, Height = 250, Length = 600 };
                items.Add(item);
            }
            return item;
        }
    }

    /// <summary>
    /// Every offcut comes from the same source block and wall and is 300 wide. Only the plane,
    /// length, status and description vary.
    /// </summary>
    private static WarehouseItem Offcut(string plane, double length, WarehouseItemStatus status, string description = "обрезок") => new()
    {
        SourcePlaneName = plane,
        SourceBlockName = "Блок 300×250×600",
        SourceWallMark = "С1",
        Length = length,
        Width = 300,
        Status = status,
        SourceInfo = new OffcutSourceInfo { Description = description, SourceCourseIndex = 0 },
    };

    [Fact]
    public void PooledOffcut_IsNotTakenBelowTheCourseItWasCutIn()
    {
        var warehouse = new ProjectWarehouse();
        warehouse.AddItemDirect(new WarehouseItem
        {
            BlockSystem = WallBlockSystem.Ralmebex, Role = BlockRole.Wall, Width = 300, Height = 200,
            Length = 400, Status = WarehouseItemStatus.Available, AvailableFromCourse = 3,
        });

        // The two calls differ only in the course argument. At course 1 the piece is not yet
        // available (AvailableFromCourse is 3), and at course 3 it is taken.
        Assert.Null(BlockReuseHelper.TryTakeGenericBulkBlock(warehouse, WallBlockSystem.Ralmebex, 350, 600, 300, 200, 1, BlockRole.Wall, false, Guid.NewGuid()));
        Assert.NotNull(BlockReuseHelper.TryTakeGenericBulkBlock(warehouse, WallBlockSystem.Ralmebex, 350, 600, 300, 200, 3, BlockRole.Wall, false, Guid.NewGuid()));
    }

    [Fact]
    public void ScrappedOffcutWithoutDescription_ShowsTheGeneralScrapText()
    {
        var warehouse = new ProjectWarehouse();
        // A null description on a scrapped piece falls back to the general scrap text instead of a
        // specific reason.
        warehouse.AddItemDirect(Offcut("Этаж 1", 400, WarehouseItemStatus.Scrapped, null!));

        var vm = new WarehouseViewModel();
        vm.ImportFromCoreWarehouse(warehouse);

        Assert.Equal(Strings.WarehouseStatusScrapGeneral, vm.ProjectOffcuts.Single().StatusText);
    }

    [Fact]
    public void UserStock_IsSentToTheWarehouse_AndUsedPiecesAreCountedBackOntoTheirRow()
    {
        // The catalog item must exist before the view model is created, or no row would be built
        // for it.
        var block = CatalogBlock();
        var vm = new WarehouseViewModel();
        var row = vm.UserItems.Single(x => x.CatalogItemId == block.Id); // one row per active catalog item
        row.Count = 3;
        // This manual row has no catalog id and a count of 0. It must add no pieces and stay
        // pending.
        var empty = new UserInventoryItemViewModel { Count = 0 };
        vm.UserItems.Add(empty);

        var warehouse = new ProjectWarehouse();
        vm.ExportToCoreWarehouse(warehouse);

        var pieces = warehouse.GetAllItems();
        // The row's count of 3 becomes three separate pieces, and the empty row contributes none.
        Assert.Equal(3, pieces.Count);
        // Each piece keeps a reference to the row it came from, and the import uses that link to
        // count used pieces back onto the right row.
        Assert.All(pieces, p => Assert.True(p.IsUserInventory && ReferenceEquals(p.OriginUiItem, row)));
        Assert.Equal(Strings.WarehouseStatusInStock, row.Status);
        Assert.Equal(Strings.WarehouseStatusPending, empty.Status);

        pieces[0].Status = WarehouseItemStatus.Used;
        vm.ImportFromCoreWarehouse(warehouse);
        vm.ImportFromCoreWarehouse(warehouse); // a repeated import does not add up

        // The count is 1 after two imports, so an import recomputes UsedCount rather than adding
        // to it.
        Assert.Equal(1, row.UsedCount);
        Assert.Equal("Использовано 1 из 3 шт (осталось 2 шт)", row.Status);
        Assert.Equal("1 шт", vm.StatUserUsed);
        Assert.Empty(vm.ProjectOffcuts); // stock pieces are not offcuts
    }

    [Fact]
    public void OffcutList_IsOrderedByPlane_ScrapsShortPieces_AndShowsWhereUsedPiecesWent()
    {
        var warehouse = new ProjectWarehouse();
        // These two lengths sit on either side of the 100 mm minimum once they are rounded.
        warehouse.AddItemDirect(Offcut("Этаж 2", 99.4, WarehouseItemStatus.Pending));
        warehouse.AddItemDirect(Offcut("Этаж 1", 99.6, WarehouseItemStatus.Pending));
        // The used piece records where it went. The stored course index 2 is shown as row 3 and
        // chain step 0 as step 1, so both are displayed 1-based.
        var used = Offcut("Этаж 1", 450, WarehouseItemStatus.Used);
        used.UsedInPlaneName = "Этаж 2";
        used.UsedInWallMark = "С4";
        used.UsedInCourseIndex = 2;
        used.ConsumedLengthInWall = 300;
        used.RemainderOffcutLength = 150;
        used.ChainStep = 0;
        warehouse.AddItemDirect(used);
        // This one is explicitly scrapped with a description, which selects the recycle text
        // checked on rows[3].
        warehouse.AddItemDirect(Offcut("Этаж 3", 400, WarehouseItemStatus.Scrapped, "на переработку"));

        var vm = new WarehouseViewModel();
        vm.ImportFromCoreWarehouse(warehouse);

        var rows = vm.ProjectOffcuts;
        Assert.Equal(4, rows.Count);
        // Plane order puts both "Этаж 1" pieces first, the earlier chain step first.
        Assert.Equal("Этаж 1 → Этаж 2", rows[0].PlaneText);
        Assert.Equal("Уложено 300 мм, остаток 150 мм (шаг 1)", rows[0].StatusText);
        Assert.Equal("ряд 3", rows[0].DestinationRow);
        Assert.Equal("С4", rows[0].DestinationWallMark);
        // rows[1] is the 99.6 piece from the first plane and rows[2] the 99.4 piece from the
        // second.
        Assert.False(rows[1].IsScrapped);                 // 99.6 rounds to 100: kept
        Assert.Equal(Strings.WarehouseStatusPendingOffcut, rows[1].StatusText);
        Assert.True(rows[2].IsScrapped);                  // 99.4 rounds to 99: below the minimum cut
        Assert.Equal("В отход: короче 100 мм", rows[2].StatusText);
        Assert.Equal(Strings.WarehouseNoValue, rows[2].DestinationWallMark);
        Assert.Equal(Strings.WarehouseStatusScrapRecycleTooSmall, rows[3].StatusText);
        // The reused count holds only the used offcut. The scrapped count is 2: the 99.4 piece,
        // dropped for being too short, plus the explicitly scrapped one.
        Assert.Equal("1 шт", vm.StatDynamicReused);
        Assert.Equal("2 шт", vm.StatScrapped);
    }

    [Fact]
    public void CatalogSync_KeepsStockAndManualRows_PrunesEmptyStaleRows_AndRelinksByAttributes()
    {
        var catalogItem = CatalogBlock();
        var vm = new WarehouseViewModel();
        // This is the baseline of one row per active catalog item, before any rows are added.
        var catalogRowCount = vm.UserItems.Count;

        // Catalog ids that match no item make these two rows stale. Sync prunes only the one with
        // a zero count. The manual row has no catalog id and is always kept.
        var staleEmpty = new UserInventoryItemViewModel { CatalogItemId = Guid.NewGuid(), Count = 0 };
        var staleWithStock = new UserInventoryItemViewModel { CatalogItemId = Guid.NewGuid(), Count = 2, MarkPrefix = "X-" };
        var manual = new UserInventoryItemViewModel { Count = 0, MarkPrefix = "M-" };
        vm.UserItems.Add(staleEmpty);
        vm.UserItems.Add(staleWithStock);
        vm.UserItems.Add(manual);

        // The catalog row is replaced by one that matches only by attributes (sizes within 0.5).
        var own = vm.UserItems.First(x => x.CatalogItemId == catalogItem.Id);
        vm.UserItems.Remove(own);
        // The prefix differs only in case and each size is off by 0.4, inside the 0.5 tolerance,
        // so sync can link this row back by its attributes.
        var lookalike = new UserInventoryItemViewModel
        {
            BlockSystem = catalogItem.BlockSystem,
            MarkPrefix = catalogItem.MarkPrefix.ToUpperInvariant(),
            Role = catalogItem.Role,
            Shape = catalogItem.Shape,
            IsReinforced = catalogItem.IsReinforcedLintel,
            Width = catalogItem.Width + 0.4,
            Height = catalogItem.Height - 0.4,
            Length = catalogItem.Length + 0.4,
            Count = 5,
            Note = "свой",
        };
        vm.UserItems.Add(lookalike);

        // Sync sets the catalog id on the matched row and leaves its count and note untouched.
        vm.SyncUserItemsWithCatalog();

        Assert.DoesNotContain(staleEmpty, vm.UserItems);
        Assert.Contains(staleWithStock, vm.UserItems);
        Assert.Contains(manual, vm.UserItems);
        Assert.Equal(catalogItem.Id, lookalike.CatalogItemId);
        Assert.Equal(5, lookalike.Count);
        Assert.Equal("свой", lookalike.Note);
        // The extra two rows are staleWithStock and manual. The lookalike takes the removed row's
        // place, so sync does not create a new row for the catalog item.
        Assert.Equal(catalogRowCount + 2, vm.UserItems.Count); // no second row for that catalog item
    }

    [Fact]
    public void InventoryCommands_AddHalfBlock_RemoveRow_AndClearDropsManualRowsAndZeroesTheRest()
    {
        CatalogBlock();
        var vm = new WarehouseViewModel();
        // The first active catalog item is the template for rows added by the add command.
        var first = BlockCatalogService.Instance.GetActiveItems().First();
        var catalogRows = vm.UserItems.ToList();
        catalogRows[0].Count = 4;

        // The add command makes a manual half block. A 600 mm catalog block, for example, gives a
        // 300 mm row with a flat-cut left edge and a count of 1.
        vm.AddUserItemCommand.Execute(null);
        var added = vm.UserItems.Last();
        Assert.Null(added.CatalogItemId);
        Assert.Equal(first.Length / 2.0, added.Length);
        Assert.Equal(EdgeTopology.FlatCut, added.LeftEdge);
        Assert.Equal(1, added.Count);

        vm.AddUserItemCommand.Execute(null);
        var second = vm.UserItems.Last();
        // The remove command receives the row to drop as its parameter.
        vm.RemoveUserItemCommand.Execute(second);
        Assert.DoesNotContain(second, vm.UserItems);

        // Clear removes the manual row added above and sets every catalog row's count to 0,
        // including the 4 set earlier. The same rows remain, in the same order, all back to
        // pending.
        vm.ClearUserItemsCommand.Execute(null);
        Assert.Equal(catalogRows, vm.UserItems);
        Assert.All(vm.UserItems, x => Assert.Equal(0, x.Count));
        Assert.All(vm.UserItems, x => Assert.Equal(Strings.WarehouseStatusPending, x.Status));
    }
}
