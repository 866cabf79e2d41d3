/*
 * Writes each warehouse export to a temporary folder and reads it back with a reader for that
 * format: XDocument for XML, ClosedXML for Excel, and PdfSharp plus a small content-stream text
 * reader for PDF. Before every test the constructor sets the static column layouts to 7
 * specification columns and 12 offcut columns in a fixed order; the Excel assertions rely on these
 * positions. One test narrows the offcut layout further. The last test checks that the wall
 * drawing export writes no file while the licence is not activated.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ClosedXML.Excel;
using DaltaZo.Models;
using DaltaZo.Services;
using DaltaZo.Services.Export;
using DaltaZo.ViewModels;
using DaltaZo.Views;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace DaltaZo.Tests;

/// <summary>
/// DisableParallelization keeps this collection from running alongside any other, since every test
/// rewrites the shared static column-layout store.
/// </summary>
[CollectionDefinition(nameof(ExportTests), DisableParallelization = true)]
public class ExportCollection { }

/// <summary>
/// The warehouse exports (specification and offcuts to XML, Excel and PDF), each written to a
/// temporary file and read back. The exported columns come from the user's saved column layout in
/// WarehouseColumnManager, which each test sets as the warehouse tables save it.
/// </summary>
[Collection(nameof(ExportTests))]
public class ExportTests : IDisposable
{
    private static readonly XNamespace SpecNs = "http://factory.example/ralmebex/2026/export";
    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own temporary folder, and Dispose
    /// deletes it with its contents.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("daltazo-export-").FullName;

    public ExportTests()
    {
        // Specification layout: 7 columns, from name to note. Offcut layout: 12 columns, from
        // plane to status, so in Excel the plane is column 1 and the status column 12.
        SetLayout(WarehouseColumnManager.CurrentStore.SpecificationTable,
            (WarehouseColumnManager.ColBlockName, "Наименование"),
            (WarehouseColumnManager.ColQuantity, "Кол-во"),
            (WarehouseColumnManager.ColVolume, "Объём"),
            (WarehouseColumnManager.ColPricePerM3, "Цена"),
            (WarehouseColumnManager.ColTotalCost, "Сумма"),
            (WarehouseColumnManager.ColVatAmount, "НДС"),
            (WarehouseColumnManager.ColSpItemNote, "Примечание"));
        SetLayout(WarehouseColumnManager.CurrentStore.OffcutsTable,
            (WarehouseColumnManager.ColPlane, "Плоскость"),
            (WarehouseColumnManager.ColSourceBlock, "Исходный блок"),
            (WarehouseColumnManager.ColSourceWallMark, "Стена"),
            (WarehouseColumnManager.ColLengthMm, "Длина"),
            (WarehouseColumnManager.ColWidthMm, "Ширина"),
            (WarehouseColumnManager.ColLeftEdge, "Левый торец"),
            (WarehouseColumnManager.ColRightEdge, "Правый торец"),
            (WarehouseColumnManager.ColSourceRow, "Ряд"),
            (WarehouseColumnManager.ColDestRow, "Ряд укладки"),
            (WarehouseColumnManager.ColDestWallMark, "Стена укладки"),
            (WarehouseColumnManager.ColSource, "Источник"),
            (WarehouseColumnManager.ColStatus, "Статус"));
    }

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Replaces the table's saved layout with the given columns, all visible, with DisplayIndex
    /// taken from the order of the arguments.
    /// </summary>
    private static void SetLayout(List<SavedColumnConfig> table, params (string Key, string Header)[] columns)
    {
        table.Clear();
        for (int i = 0; i < columns.Length; i++)
            table.Add(new SavedColumnConfig { Key = columns[i].Key, Header = columns[i].Header, DisplayIndex = i, IsVisible = true });
    }

    /// <summary>
    /// Two rows: the first has its own total, and the second has TotalCost 0, so each export has to
    /// derive a value or mark it missing.
    /// </summary>
    private static List<ProjectSpecificationItem> SpecItems() => new()
    {
        new ProjectSpecificationItem { BlockName = "Стеновой блок 600", Quantity = 40, Volume = 1.23456, UnitPrice = 5000, PricingUnitText = "м3", TotalCost = 6172.8, Note = "Первый этаж" },
        new ProjectSpecificationItem { BlockName = "Угловой блок", Quantity = 4, Volume = 0.08, UnitPrice = 120.5, PricingUnitText = "шт", TotalCost = 0, Note = "Без цены" },
    };

    /// <summary>
    /// The second offcut has a null plane, null wall marks and null source text, an empty
    /// destination row, and IsScrapped set, so the tests can check how exports handle missing
    /// values and scrap.
    /// </summary>
    private static List<DynamicOffcutViewModel> Offcuts() => new()
    {
        new DynamicOffcutViewModel { PlaneText = "Этаж 1", SourceBlockName = "Блок 600", SourceWallMark = "W1", Length = 600.4, Width = 300, LeftEdge = EdgeTopology.Tenon, RightEdge = EdgeTopology.FlatCut, SourceRow = "3", DestinationRow = "5", DestinationWallMark = "W2", SourceText = "Подрезка", StatusText = "Использован" },
        new DynamicOffcutViewModel { PlaneText = null, SourceBlockName = "Блок 300", SourceWallMark = null, Length = 150, Width = 300, LeftEdge = EdgeTopology.Groove, RightEdge = EdgeTopology.Tenon, SourceRow = "7", DestinationRow = "", DestinationWallMark = null, SourceText = null, StatusText = "В отход", IsScrapped = true },
    };

    // ---------- XML ----------

    [Fact]
    public void SpecificationXmlHoldsOneElementPerItem()
    {
        string path = Path.Combine(dir, "spec.xml");
        XmlExportService.ExportSpecificationToXml(path, SpecItems(), "Дом");

        var root = XDocument.Load(path).Root!;
        Assert.Equal(SpecNs + "Specification", root.Name);
        Assert.Equal("Дом", root.Element(SpecNs + "ProjectName")!.Value);
        var items = root.Elements(SpecNs + "SpecificationItem").ToList();
        Assert.Equal(2, items.Count);
        Assert.Equal("Стеновой блок 600", items[0].Element(SpecNs + "BlockName")!.Value);
        Assert.Equal("40", items[0].Element(SpecNs + "Quantity")!.Value);
        // The volume 1.23456 is written with three decimals and money with two, using a dot as the
        // separator.
        Assert.Equal("1.235", items[0].Element(SpecNs + "Volume")!.Value);
        Assert.Equal("5000.00", items[0].Element(SpecNs + "UnitPriceWithVat")!.Value);
        Assert.Equal("6172.80", items[0].Element(SpecNs + "TotalSumInclVat")!.Value);
        Assert.Equal("Первый этаж", items[0].Element(SpecNs + "Note")!.Value);
        Assert.Equal("Угловой блок", items[1].Element(SpecNs + "BlockName")!.Value);
    }

    [Fact]
    public void SpecificationXmlTotalFallsBackToPriceTimesQuantity()
    {
        string path = Path.Combine(dir, "spec.xml");
        XmlExportService.ExportSpecificationToXml(path, SpecItems(), "Дом");

        var second = XDocument.Load(path).Root!.Elements(SpecNs + "SpecificationItem").Last();
        // 120.5 per piece × 4 pieces, since the item's own total is 0.
        Assert.Equal("482.00", second.Element(SpecNs + "TotalSumInclVat")!.Value);
    }

    [Fact]
    public void SpecificationXmlOfEmptyListNamesAnUntitledProject()
    {
        string path = Path.Combine(dir, "spec.xml");
        // A project name made only of a space is treated as missing.
        XmlExportService.ExportSpecificationToXml(path, new List<ProjectSpecificationItem>(), " ");

        var root = XDocument.Load(path).Root!;
        Assert.Equal("Без названия", root.Element(SpecNs + "ProjectName")!.Value);
        Assert.NotEmpty(root.Element(SpecNs + "GeneratedAt")!.Value);
        Assert.Empty(root.Elements(SpecNs + "SpecificationItem"));
    }

    [Fact]
    public void OffcutXmlHoldsOneElementPerOffcut()
    {
        string path = Path.Combine(dir, "offcuts.xml");
        XmlExportService.ExportOffcutsToXml(path, Offcuts(), "Дом");

        var root = XDocument.Load(path).Root!;
        Assert.Equal("OffcutList", root.Name.LocalName);
        // Offcut XML has no namespace and carries the project name as an attribute, while the
        // specification XML uses a namespaced element.
        Assert.Equal("Дом", root.Attribute("ProjectName")!.Value);
        var items = root.Elements("OffcutItem").ToList();
        Assert.Equal(2, items.Count);
        Assert.Equal("Блок 600", items[0].Element("SourceBlockName")!.Value);
        // XML keeps the raw length 600.4; the PDF rounds it.
        Assert.Equal("600.4", items[0].Element("Length")!.Value);
        // Edges are written as the text FormatEdge returns, so the test follows that formatting
        // instead of fixing a string.
        Assert.Equal(UserInventoryItemViewModel.FormatEdge(EdgeTopology.Tenon), items[0].Element("LeftEdgeText")!.Value);
        Assert.Equal("false", items[0].Element("IsScrapped")!.Value);
        Assert.Equal("true", items[1].Element("IsScrapped")!.Value);
        // Missing texts are written as "⏤".
        Assert.Equal("⏤", items[1].Element("SourceWallMark")!.Value);
        Assert.Equal("⏤", items[1].Element("SourceText")!.Value);
    }

    [Fact]
    public void OffcutXmlFollowsTheSavedColumnOrderAndSkipsHiddenColumns()
    {
        SetLayout(WarehouseColumnManager.CurrentStore.OffcutsTable,
            (WarehouseColumnManager.ColStatus, "Статус"),
            (WarehouseColumnManager.ColLengthMm, "Длина"),
            (WarehouseColumnManager.ColWidthMm, "Ширина"),
            (WarehouseColumnManager.ColSourceBlock, "Исходный блок"));
        // Hiding the third layout entry, the width column, drops that element from the output.
        WarehouseColumnManager.CurrentStore.OffcutsTable[2].IsVisible = false;
        string path = Path.Combine(dir, "offcuts.xml");
        XmlExportService.ExportOffcutsToXml(path, Offcuts(), "Дом");

        var first = XDocument.Load(path).Root!.Elements("OffcutItem").First();
        // Elements follow the DisplayIndex order and skip the hidden column; IsScrapped is written
        // last even though it is not in the layout.
        Assert.Equal(new[] { "StatusText", "Length", "SourceBlockName", "IsScrapped" },
            first.Elements().Select(e => e.Name.LocalName).ToArray());
    }

    [Fact]
    public void OffcutXmlOfEmptyListHasNoItems()
    {
        string path = Path.Combine(dir, "offcuts.xml");
        XmlExportService.ExportOffcutsToXml(path, new List<DynamicOffcutViewModel>(), "Дом");

        var root = XDocument.Load(path).Root!;
        Assert.Equal("Дом", root.Attribute("ProjectName")!.Value);
        Assert.Empty(root.Elements("OffcutItem"));
    }

    // ---------- Excel ----------

    [Fact]
    public void SpecificationExcelWritesTitleHeadersAndOneRowPerItem()
    {
        string path = Path.Combine(dir, "spec.xlsx");
        ExcelExportService.ExportSpecificationToExcel(path, SpecItems(), "Дом");

        // Row 1 holds the title, merged across all 7 columns; row 3 holds the headers in layout
        // order; items start at row 4.
        using var book = new XLWorkbook(path);
        var sheet = book.Worksheet(1);
        Assert.Equal("Проект: Дом", sheet.Cell(1, 1).GetString());
        Assert.True(sheet.Range(1, 1, 1, 7).IsMerged());
        Assert.Equal(new[] { "Наименование", "Кол-во", "Объём", "Цена", "Сумма", "НДС", "Примечание" },
            Enumerable.Range(1, 7).Select(c => sheet.Cell(3, c).GetString()).ToArray());
        Assert.Equal("Стеновой блок 600", sheet.Cell(4, 1).GetString());
        Assert.Equal(40, sheet.Cell(4, 2).GetDouble());
        // The cell stores the full 1.23456; only its number format shows three decimals.
        Assert.Equal(1.23456, sheet.Cell(4, 3).GetDouble());
        Assert.Equal("0.000", sheet.Cell(4, 3).Style.NumberFormat.Format);
        // The price cell is text equal to the item's PriceDisplayText, not a number.
        Assert.Equal(new ProjectSpecificationItem { UnitPrice = 5000, PricingUnitText = "м3" }.PriceDisplayText, sheet.Cell(4, 4).GetString());
        Assert.Equal(6172.8, sheet.Cell(4, 5).GetDouble());
        Assert.Equal("Первый этаж", sheet.Cell(4, 7).GetString());
        Assert.Equal("Угловой блок", sheet.Cell(5, 1).GetString());
        // An empty row 6 shows that exactly one row was written per item.
        Assert.True(sheet.Cell(6, 1).IsEmpty());
    }

    [Fact]
    public void SpecificationExcelMarksMissingTotalsAndSectionHeaders()
    {
        var items = SpecItems();
        // Inserting the header first shifts the two items down to rows 5 and 6, so row 6 is the
        // item without a total.
        items.Insert(0, new ProjectSpecificationItem { BlockName = "Раздел: стены", IsSectionHeader = true });
        string path = Path.Combine(dir, "spec.xlsx");
        ExcelExportService.ExportSpecificationToExcel(path, items, "Дом");

        using var book = new XLWorkbook(path);
        var sheet = book.Worksheet(1);
        // A section header without a total gets a blank cell, dark fill and bold text over the
        // whole row.
        Assert.Equal(string.Empty, sheet.Cell(4, 5).GetString());
        Assert.True(sheet.Cell(4, 7).Style.Font.Bold);
        Assert.Equal(XLColor.FromHtml("#1A1A1A"), sheet.Cell(4, 7).Style.Fill.BackgroundColor);
        // An ordinary row without a total or VAT gets a dash.
        Assert.Equal("—", sheet.Cell(6, 5).GetString());
        Assert.Equal("—", sheet.Cell(6, 6).GetString());
        Assert.False(sheet.Cell(6, 1).Style.Font.Bold);
    }

    [Fact]
    public void SpecificationExcelOfEmptyListKeepsTitleAndHeaders()
    {
        string path = Path.Combine(dir, "spec.xlsx");
        ExcelExportService.ExportSpecificationToExcel(path, new List<ProjectSpecificationItem>(), "Дом");

        using var book = new XLWorkbook(path);
        var sheet = book.Worksheet(1);
        Assert.Equal("Проект: Дом", sheet.Cell(1, 1).GetString());
        Assert.Equal("Наименование", sheet.Cell(3, 1).GetString());
        Assert.True(sheet.Cell(4, 1).IsEmpty());
    }

    [Fact]
    public void OffcutExcelWritesOneRowPerOffcut()
    {
        string path = Path.Combine(dir, "offcuts.xlsx");
        ExcelExportService.ExportOffcutsToExcel(path, Offcuts(), "Дом");

        using var book = new XLWorkbook(path);
        var sheet = book.Worksheet(1);
        Assert.Equal("Проект: Дом", sheet.Cell(1, 1).GetString());
        Assert.Equal("Плоскость", sheet.Cell(3, 1).GetString());
        // Column 12 is the last layout column, the status.
        Assert.Equal("Статус", sheet.Cell(3, 12).GetString());
        Assert.Equal("Этаж 1", sheet.Cell(4, 1).GetString());
        Assert.Equal("Блок 600", sheet.Cell(4, 2).GetString());
        // Excel keeps the raw length 600.4 as a number; only the PDF rounds it.
        Assert.Equal(600.4, sheet.Cell(4, 4).GetDouble());
        Assert.Equal(UserInventoryItemViewModel.FormatEdge(EdgeTopology.FlatCut), sheet.Cell(4, 7).GetString());
        Assert.Equal("Использован", sheet.Cell(4, 12).GetString());
        Assert.Equal("Блок 300", sheet.Cell(5, 2).GetString());
        Assert.True(sheet.Cell(6, 1).IsEmpty());
    }

    [Fact]
    public void OffcutExcelMarksMissingWallMarksAndScrappedOffcuts()
    {
        string path = Path.Combine(dir, "offcuts.xlsx");
        ExcelExportService.ExportOffcutsToExcel(path, Offcuts(), "Дом");

        using var book = new XLWorkbook(path);
        var sheet = book.Worksheet(1);
        // The second offcut has no plane, no source wall mark and no destination wall mark, and
        // each of those cells shows the W001 placeholder. In that scrapped row, the length cell
        // gets a MistyRose fill and the status text is dark red, while the first row's length cell
        // has a different fill.
        Assert.Equal("*** W001 ***", sheet.Cell(5, 1).GetString());
        Assert.Equal("*** W001 ***", sheet.Cell(5, 3).GetString());
        Assert.Equal("*** W001 ***", sheet.Cell(5, 10).GetString());
        Assert.Equal(XLColor.MistyRose, sheet.Cell(5, 4).Style.Fill.BackgroundColor);
        Assert.Equal(XLColor.DarkRed, sheet.Cell(5, 12).Style.Font.FontColor);
        Assert.NotEqual(XLColor.MistyRose, sheet.Cell(4, 4).Style.Fill.BackgroundColor);
    }

    [Fact]
    public void OffcutExcelOfEmptyListKeepsTitleAndHeaders()
    {
        string path = Path.Combine(dir, "offcuts.xlsx");
        ExcelExportService.ExportOffcutsToExcel(path, new List<DynamicOffcutViewModel>(), "Дом");

        using var book = new XLWorkbook(path);
        var sheet = book.Worksheet(1);
        Assert.Equal("Проект: Дом", sheet.Cell(1, 1).GetString());
        Assert.Equal("Плоскость", sheet.Cell(3, 1).GetString());
        Assert.True(sheet.Cell(4, 1).IsEmpty());
    }

    // ---------- PDF ----------

    [Fact]
    public void SpecificationPdfPrintsTheTableOnAPortraitPage()
    {
        string path = Path.Combine(dir, "spec.pdf");
        // One portrait page holds the title, all 7 headers and both rows.
        PdfExportService.ExportSpecificationToPdf(path, SpecItems(), "Дом");

        var pdf = ReadPdf(path);
        Assert.Equal(1, pdf.Pages);
        Assert.False(pdf.Landscape);
        Assert.Contains("Выписка доборных плит из базы склада: Дом", pdf.Text);
        Assert.Contains("Наименование", pdf.Text);
        Assert.Contains("Примечание", pdf.Text);
        Assert.Contains("Стеновой блок 600", pdf.Text);
        Assert.Contains("Угловой блок", pdf.Text);
        Assert.Contains("Первый этаж", pdf.Text);
        // The total is searched for in the form TotalCostDisplayText prints it, so the test
        // follows that format.
        Assert.Contains(new ProjectSpecificationItem { TotalCost = 6172.8 }.TotalCostDisplayText, pdf.Text);
    }

    [Fact]
    public void SpecificationPdfOfEmptyListPrintsOnlyTitleAndHeaders()
    {
        string path = Path.Combine(dir, "spec.pdf");
        PdfExportService.ExportSpecificationToPdf(path, new List<ProjectSpecificationItem>(), "Дом");

        var pdf = ReadPdf(path);
        Assert.Equal(1, pdf.Pages);
        Assert.Contains("Наименование", pdf.Text);
        Assert.DoesNotContain("Стеновой", pdf.Text);
    }

    [Fact]
    public void OffcutPdfPrintsTheTableOnALandscapePage()
    {
        string path = Path.Combine(dir, "offcuts.pdf");
        PdfExportService.ExportOffcutsToPdf(path, Offcuts(), "Дом");

        var pdf = ReadPdf(path);
        Assert.Equal(1, pdf.Pages);
        // The offcut table is printed on a landscape page, while the specification uses a portrait
        // page.
        Assert.True(pdf.Landscape);
        Assert.Contains("Выписка отходов и доборных плит: Дом", pdf.Text);
        Assert.Contains("Исходный блок", pdf.Text);
        Assert.Contains("Блок 600", pdf.Text);
        Assert.Contains("Блок 300", pdf.Text);
        Assert.Contains("В отход", pdf.Text);
        // Lengths are rounded to whole millimetres for print.
        Assert.Contains(" 600 ", pdf.Text);
        // ReadPdf puts spaces around every text run, so the check above matches a run that is
        // exactly "600", and the raw 600.4 must appear nowhere.
        Assert.DoesNotContain("600.4", pdf.Text);
    }

    [Fact]
    public void OffcutPdfOfEmptyListPrintsOnlyTitleAndHeaders()
    {
        string path = Path.Combine(dir, "offcuts.pdf");
        PdfExportService.ExportOffcutsToPdf(path, new List<DynamicOffcutViewModel>(), "Дом");

        var pdf = ReadPdf(path);
        Assert.Equal(1, pdf.Pages);
        Assert.Contains("Статус", pdf.Text);
        // The check is case-sensitive, so the header "Исходный блок" does not match; only a
        // printed row would.
        Assert.DoesNotContain("Блок", pdf.Text);
    }

    // ---------- Drawing sheets ----------

    [Fact]
    public void WallSheetsAreNotWrittenWithoutALicence()
    {
        string path = Path.Combine(dir, "walls.pdf");

        // With a licence an empty wall list still gives a blank page.
        DrawingPdfService.ExportWallsToPdf(path, new List<WallLayoutViewModel>(), "Дом");

        // The licence is not activated here, and the call above left no file at the path.
        Assert.False(LicenseGuard.IsActivated());
        Assert.False(File.Exists(path));
    }

    /// <summary>
    /// Reads the page count, the orientation of the first page and the text shown on the pages. The
    /// text is drawn as glyph ids, which each font's ToUnicode map turns back into characters; the
    /// runs are joined with single spaces.
    /// </summary>
    private static (int Pages, bool Landscape, string Text) ReadPdf(string path)
    {
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.ReadOnly);
        // Starting with a space and appending one after each run puts every run between spaces,
        // which the " 600 " check relies on.
        var text = new StringBuilder(" ");
        foreach (PdfPage page in doc.Pages)
        {
            // Font resource names are looked up in each page's own /Font dictionary, so the maps
            // are rebuilt for every page.
            var maps = new Dictionary<string, Dictionary<int, int>>();
            var fonts = page.Resources.Elements.GetDictionary("/Font");
            foreach (string name in fonts.Elements.Keys)
                maps[name] = ReadToUnicode(fonts.Elements.GetDictionary(name));

            // The decoded content stream is read as Latin-1, which maps each byte to exactly one
            // char, so the operators and hex strings come through unchanged.
            string content = Encoding.Latin1.GetString(page.Contents.CreateSingleContent().Stream.UnfilteredValue);
            Dictionary<int, int> map = null;
            // Matches either a font selection ("name size Tf"), which switches the active map, or
            // a hex string shown with Tj. Other text operators, such as TJ arrays or literal
            // strings, are not read.
            foreach (Match m in Regex.Matches(content, @"(/\w+) [\d.]+ Tf|<([0-9A-Fa-f]*)> ?Tj"))
            {
                if (m.Groups[1].Success) { map = maps[m.Groups[1].Value]; continue; }
                string hex = m.Groups[2].Value;
                // Each glyph id is four hex digits (two bytes); a trailing group of fewer than
                // four digits is skipped.
                for (int i = 0; i + 4 <= hex.Length; i += 4)
                {
                    int glyph = Convert.ToInt32(hex.Substring(i, 4), 16);
                    // A glyph with no map entry, or text shown before any Tf, becomes U+FFFD, so
                    // missing mappings stay visible in the text.
                    text.Append(map != null && map.TryGetValue(glyph, out int code) ? char.ConvertFromUtf32(code) : "\uFFFD");
                }
                text.Append(' ');
            }
        }
        var first = doc.Pages[0];
        // The page counts as landscape when the first page is wider than it is tall, measured in
        // points.
        return (doc.PageCount, first.Width.Point > first.Height.Point, text.ToString());
    }

    /// <summary>
    /// Reads only triples of the form &lt;from&gt; &lt;to&gt; &lt;dst&gt; from the font's ToUnicode
    /// CMap, and maps each glyph g in the range to dst + (g − from). Example: &lt;0003&gt;
    /// &lt;0005&gt; &lt;0410&gt; maps glyphs 3, 4 and 5 to U+0410, U+0411 and U+0412.
    /// </summary>
    private static Dictionary<int, int> ReadToUnicode(PdfDictionary font)
    {
        var map = new Dictionary<int, int>();
        var cmap = font?.Elements.GetDictionary("/ToUnicode");
        // A null font, or a font without a ToUnicode map, gives an empty map, so its glyphs come
        // out as U+FFFD.
        if (cmap == null) return map;
        string s = Encoding.Latin1.GetString(cmap.Stream.UnfilteredValue);
        foreach (Match m in Regex.Matches(s, @"<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>"))
        {
            int from = Convert.ToInt32(m.Groups[1].Value, 16), to = Convert.ToInt32(m.Groups[2].Value, 16), dst = Convert.ToInt32(m.Groups[3].Value, 16);
            for (int g = from; g <= to; g++) map[g] = dst + g - from;
        }
        return map;
    }
}
