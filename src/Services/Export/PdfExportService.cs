/*
 * Builds two PDF reports with MigraDoc and saves each to the given path: a project specification
 * on portrait A4 and an offcut list on landscape A4. Each export asks WarehouseColumnManager for
 * the active columns as id and header pairs. It sizes every column by its share of a fixed total
 * width, using the weight tables at the end, and writes a shaded header row. It then adds one row
 * per item and fills each cell by switching on the column id. Both methods run in the same order:
 * set up the document and page, build the table, render, then save.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using DaltaZo.Views;
using DaltaZo.Models;

namespace DaltaZo.Services.Export;

public class PdfExportService
{
    /// <summary>
    /// Rows follow the order of specificationItems and columns follow the order of the list
    /// returned for export, so cell i in each row always sits under header i.
    /// </summary>
    public static void ExportSpecificationToPdf(string filePath, IEnumerable<ProjectSpecificationItem> specificationItems, string projectName = "Новая раскладка")
    {
        // Item1 of each tuple is the column id that the switch below and GetSpecColumnWeight match
        // on; Item2 is the header text.
        var activeCols = WarehouseColumnManager.GetActiveSpecificationColumnsForExport();
        var document = new Document { Info = { Title = "Выписка доборных плит из базы склада", Author = "Фабрика ПСБ" } };
        var style = document.Styles[StyleNames.Normal];
        // Only the Normal style is changed, so every paragraph that sets no font of its own
        // inherits this font and size.
        if (style != null)
        {
            style.Font.Name = "Arial";
            style.Font.Size = 9.0;
        }

        var section = document.AddSection();
        // Plain numbers convert to MigraDoc units in points, so the margins are 30 pt at top and
        // bottom and 20 pt at the sides.
        section.PageSetup.PageFormat = PageFormat.A4;
        section.PageSetup.TopMargin = 30;
        section.PageSetup.BottomMargin = 30;
        section.PageSetup.LeftMargin = 20;
        section.PageSetup.RightMargin = 20;

        var titlePara = section.AddParagraph($"Выписка доборных плит из базы склада: {projectName}");
        titlePara.Format.Font.Size = 15;
        titlePara.Format.SpaceAfter = 8.0;
        titlePara.Format.Alignment = ParagraphAlignment.Center;

        var table = section.AddTable();
        table.Borders.Width = 0.5;
        table.Borders.Color = Colors.Black;

        // Сумма весовых коэффициентов всех колонок для автоматической пропорциональной верстки
        double totalWeight = activeCols.Sum(c => GetSpecColumnWeight(c.Item1));
        foreach (var col in activeCols)
        {
            // Each column gets 18 cm times its weight divided by the sum. For BlockName, Quantity
            // and Note the weights are 4.8, 1.8 and 4.0, which sum to 10.6. That gives 8.15, 3.06
            // and 6.79 cm, written as 8.2cm, 3.1cm and 6.8cm, so F1 rounding can make the total
            // drift a little from 18 cm.
            double w = 18.0 * (GetSpecColumnWeight(col.Item1) / totalWeight);
            // The invariant culture makes the width string use a dot, such as 8.2cm, whatever the
            // current culture's decimal separator is.
            table.AddColumn($"{w.ToString("F1", CultureInfo.InvariantCulture)}cm");
        }

        Row headerRow = table.AddRow();
        headerRow.Shading.Color = Colors.LightGray;
        headerRow.Format.Alignment = ParagraphAlignment.Center;
        headerRow.VerticalAlignment = VerticalAlignment.Center;

        for (int i = 0; i < activeCols.Count; i++)
        {
            headerRow.Cells[i].AddParagraph(activeCols[i].Item2);
        }

        // Each item becomes one row; an empty sequence leaves a table with only the header row.
        foreach (var item in specificationItems)
        {
            Row dataRow = table.AddRow();
            dataRow.Format.Alignment = ParagraphAlignment.Center;
            dataRow.VerticalAlignment = VerticalAlignment.Center;

            // Section header rows get a background shading and, in the cases below, a font colour
            // that sets them apart from ordinary rows.
            if (item.IsSectionHeader)
            {
                dataRow.Shading.Color = Color.FromRgb(227, 242, 253);
            }

            // A column id with no matching case leaves its cell empty, and the row still stays
            // aligned with the header.
            for (int i = 0; i < activeCols.Count; i++)
            {
                string id = activeCols[i].Item1;
                switch (id)
                {
                    case nameof(ProjectSpecificationItem.BlockName):
                        var p1 = dataRow.Cells[i].AddParagraph(item.BlockName);
                        p1.Format.Alignment = ParagraphAlignment.Left;
                        if (item.IsSectionHeader) p1.Format.Font.Color = Color.FromRgb(13, 71, 161);
                        break;
                    case nameof(ProjectSpecificationItem.Quantity):
                        var p2 = dataRow.Cells[i].AddParagraph(item.Quantity.ToString());
                        if (item.IsSectionHeader) p2.Format.Font.Color = Color.FromRgb(13, 71, 161);
                        break;
                    case nameof(ProjectSpecificationItem.Volume):
                        // Volume is printed with three decimals in the current culture, unlike the
                        // column widths; ordinary rows use dark green and section headers the
                        // header colour.
                        dataRow.Cells[i].AddParagraph(item.Volume.ToString("F3")).Format.Font.Color = item.IsSectionHeader ? Color.FromRgb(13, 71, 161) : Colors.DarkGreen;
                        break;
                    // This id is the literal "UnitPrice" while the cell shows PriceDisplayText,
                    // and GetSpecColumnWeight uses the same literal, so both must change together.
                    case "UnitPrice":
                        var pPrice = dataRow.Cells[i].AddParagraph(item.PriceDisplayText);
                        pPrice.Format.Alignment = ParagraphAlignment.Right;
                        if (item.IsSectionHeader) pPrice.Format.Font.Color = Color.FromRgb(13, 71, 161);
                        break;
                    case nameof(ProjectSpecificationItem.TotalCost):
                        var pTotal = dataRow.Cells[i].AddParagraph(item.TotalCostDisplayText);
                        pTotal.Format.Alignment = ParagraphAlignment.Right;
                        pTotal.Format.Font.Color = item.IsSectionHeader ? Color.FromRgb(13, 71, 161) : Colors.DarkGreen;
                        break;
                    // Unlike the other cells, the VAT text gets the header colour on every row,
                    // not only on section headers.
                    case nameof(ProjectSpecificationItem.VatAmount):
                        var pVat = dataRow.Cells[i].AddParagraph(item.VatAmountDisplayText);
                        pVat.Format.Alignment = ParagraphAlignment.Right;
                        pVat.Format.Font.Color = Color.FromRgb(13, 71, 161);
                        break;
                    case nameof(ProjectSpecificationItem.Note):
                        // A null note becomes an empty paragraph; notes use a smaller font than
                        // the 9 pt Normal style and dark grey on ordinary rows.
                        var pNote = dataRow.Cells[i].AddParagraph(item.Note ?? string.Empty);
                        pNote.Format.Alignment = ParagraphAlignment.Left;
                        pNote.Format.Font.Color = item.IsSectionHeader ? Color.FromRgb(13, 71, 161) : Colors.DarkGray;
                        pNote.Format.Font.Size = 8.5;
                        break;
                }
            }
        }

        // RenderDocument must run before Save, because the render step lays out the MigraDoc model
        // into the PDF document that Save writes.
        var renderer = new PdfDocumentRenderer { Document = document };
        renderer.RenderDocument();
        renderer.PdfDocument.Save(filePath);
    }

    /// <summary>
    /// Follows the same flow as the specification export, but for offcut rows, in landscape, with a
    /// smaller font and narrower margins.
    /// </summary>
    public static void ExportOffcutsToPdf(string filePath, IEnumerable<ViewModels.DynamicOffcutViewModel> offcuts, string projectName = "Новая раскладка")
    {
        var activeCols = WarehouseColumnManager.GetActiveOffcutColumnsForExport();
        var document = new Document { Info = { Title = "Выписка отходов и доборов", Author = "Фабрика ПСБ" } };
        var style = document.Styles[StyleNames.Normal];
        if (style != null)
        {
            style.Font.Name = "Arial";
            style.Font.Size = 8.5;
        }

        var section = document.AddSection();
        section.PageSetup.PageFormat = PageFormat.A4;
        // Landscape A4 leaves room for the 26.5 cm of columns set below, compared with 18 cm in
        // the portrait specification.
        section.PageSetup.Orientation = Orientation.Landscape;
        section.PageSetup.TopMargin = 20;
        section.PageSetup.BottomMargin = 20;
        section.PageSetup.LeftMargin = 20;
        section.PageSetup.RightMargin = 20;

        var titlePara = section.AddParagraph($"Выписка отходов и доборных плит: {projectName}");
        titlePara.Format.Font.Size = 14;
        titlePara.Format.SpaceAfter = 6.0;
        titlePara.Format.Alignment = ParagraphAlignment.Center;

        var table = section.AddTable();
        table.Borders.Width = 0.5;
        table.Borders.Color = Colors.Black;

        double totalWeight = activeCols.Sum(c => GetOffcutColumnWeight(c.Item1));
        foreach (var col in activeCols)
        {
            // If only Length, Width and StatusText are active, the weights 1.7, 1.7 and 4.1 sum to
            // 7.5. Each size column then gets 26.5 × 1.7 / 7.5 = 6.0 cm and the status column 14.5
            // cm.
            double w = 26.5 * (GetOffcutColumnWeight(col.Item1) / totalWeight);
            table.AddColumn($"{w.ToString("F1", CultureInfo.InvariantCulture)}cm");
        }

        Row headerRow = table.AddRow();
        headerRow.Shading.Color = Colors.LightGray;
        headerRow.Format.Alignment = ParagraphAlignment.Center;
        headerRow.VerticalAlignment = VerticalAlignment.Center;

        for (int i = 0; i < activeCols.Count; i++)
        {
            headerRow.Cells[i].AddParagraph(activeCols[i].Item2);
        }

        foreach (var item in offcuts)
        {
            Row dataRow = table.AddRow();
            dataRow.Format.Alignment = ParagraphAlignment.Center;
            dataRow.VerticalAlignment = VerticalAlignment.Center;

            // Scrapped offcuts get a shaded row and, in the status cell below, dark red text.
            if (item.IsScrapped)
            {
                dataRow.Shading.Color = Color.FromRgb(255, 240, 240);
            }

            for (int i = 0; i < activeCols.Count; i++)
            {
                string id = activeCols[i].Item1;
                switch (id)
                {
                    case nameof(ViewModels.DynamicOffcutViewModel.PlaneText):
                        // Null plane and wall-mark texts print as a dash sign, while the other
                        // null texts print as empty cells.
                        dataRow.Cells[i].AddParagraph(item.PlaneText ?? "⏤");
                        break;
                    case nameof(ViewModels.DynamicOffcutViewModel.SourceBlockName):
                        dataRow.Cells[i].AddParagraph(item.SourceBlockName ?? string.Empty);
                        break;
                    case nameof(ViewModels.DynamicOffcutViewModel.SourceWallMark):
                        dataRow.Cells[i].AddParagraph(item.SourceWallMark ?? "⏤");
                        break;
                    case nameof(ViewModels.DynamicOffcutViewModel.Length):
                        // Length and width are printed with no decimals, rounded by the F0 format
                        // in the current culture.
                        dataRow.Cells[i].AddParagraph(item.Length.ToString("F0"));
                        break;
                    case nameof(ViewModels.DynamicOffcutViewModel.Width):
                        dataRow.Cells[i].AddParagraph(item.Width.ToString("F0"));
                        break;
                    case nameof(ViewModels.DynamicOffcutViewModel.LeftEdgeText):
                        dataRow.Cells[i].AddParagraph(item.LeftEdgeText ?? string.Empty);
                        break;
                    case nameof(ViewModels.DynamicOffcutViewModel.RightEdgeText):
                        dataRow.Cells[i].AddParagraph(item.RightEdgeText ?? string.Empty);
                        break;
                    case nameof(ViewModels.DynamicOffcutViewModel.SourceRow):
                        dataRow.Cells[i].AddParagraph(item.SourceRow ?? string.Empty);
                        break;
                    case nameof(ViewModels.DynamicOffcutViewModel.DestinationRow):
                        dataRow.Cells[i].AddParagraph(item.DestinationRow ?? string.Empty);
                        break;
                    case nameof(ViewModels.DynamicOffcutViewModel.DestinationWallMark):
                        dataRow.Cells[i].AddParagraph(item.DestinationWallMark ?? "⏤");
                        break;
                    case nameof(ViewModels.DynamicOffcutViewModel.SourceText):
                        var pSrc = dataRow.Cells[i].AddParagraph(item.SourceText ?? string.Empty);
                        pSrc.Format.Alignment = ParagraphAlignment.Left;
                        break;
                    case nameof(ViewModels.DynamicOffcutViewModel.StatusText):
                        var pStat = dataRow.Cells[i].AddParagraph(item.StatusText ?? string.Empty);
                        pStat.Format.Alignment = ParagraphAlignment.Left;
                        if (item.IsScrapped) pStat.Format.Font.Color = Colors.DarkRed;
                        break;
                }
            }
        }

        var renderer = new PdfDocumentRenderer { Document = document };
        renderer.RenderDocument();
        renderer.PdfDocument.Save(filePath);
    }

    /// <summary>
    /// Relative width weights for specification columns; only the ratios matter, because each width
    /// is divided by the sum over the active columns, and any unknown id gets 2.2.
    /// </summary>
    internal static double GetSpecColumnWeight(string columnId)
    {
        return columnId switch
        {
            nameof(ProjectSpecificationItem.BlockName) => 4.8,
            nameof(ProjectSpecificationItem.Quantity) => 1.8,
            nameof(ProjectSpecificationItem.Volume) => 1.7,
            "UnitPrice" => 2.2,
            nameof(ProjectSpecificationItem.TotalCost) => 2.5,
            nameof(ProjectSpecificationItem.VatAmount) => 2.3,
            nameof(ProjectSpecificationItem.Note) => 4.0,
            _ => 2.2
        };
    }

    /// <summary>
    /// Relative width weights for offcut columns, used the same way against 26.5 cm; an unknown id
    /// gets 2.0.
    /// </summary>
    internal static double GetOffcutColumnWeight(string columnId)
    {
        return columnId switch
        {
            nameof(ViewModels.DynamicOffcutViewModel.PlaneText) => 2.5,
            nameof(ViewModels.DynamicOffcutViewModel.SourceBlockName) => 3.5,
            nameof(ViewModels.DynamicOffcutViewModel.SourceWallMark) => 1.6,
            nameof(ViewModels.DynamicOffcutViewModel.Length) => 1.7,
            nameof(ViewModels.DynamicOffcutViewModel.Width) => 1.7,
            nameof(ViewModels.DynamicOffcutViewModel.LeftEdgeText) => 2.1,
            nameof(ViewModels.DynamicOffcutViewModel.RightEdgeText) => 2.1,
            nameof(ViewModels.DynamicOffcutViewModel.SourceRow) => 1.9,
            nameof(ViewModels.DynamicOffcutViewModel.DestinationRow) => 1.9,
            nameof(ViewModels.DynamicOffcutViewModel.DestinationWallMark) => 1.8,
            nameof(ViewModels.DynamicOffcutViewModel.SourceText) => 3.8,
            nameof(ViewModels.DynamicOffcutViewModel.StatusText) => 4.1,
            _ => 2.0
        };
    }
}
