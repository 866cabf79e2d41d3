using DaltaZo.Models;
using DaltaZo.Services.Export;
using DaltaZo.ViewModels;
using DaltaZo.Views;

namespace DaltaZo.Tests;

public class ExportTests
{
    [Fact]
    public void Probe()
    {
        WarehouseColumnManager.CurrentStore.SpecificationTable.Add(new SavedColumnConfig { Key = WarehouseColumnManager.ColBlockName, Header = "Наименование", DisplayIndex = 0 });
        WarehouseColumnManager.CurrentStore.SpecificationTable.Add(new SavedColumnConfig { Key = WarehouseColumnManager.ColQuantity, Header = "Кол-во", DisplayIndex = 1 });
        var items = new[] { new ProjectSpecificationItem { BlockName = "Блок Б1", Quantity = 12, Volume = 0.5 }, new ProjectSpecificationItem { BlockName = "Block B2", Quantity = 3 } };
        PdfExportService.ExportSpecificationToPdf("/tmp/exp6probe.pdf", items, "Дом");
    }
}
