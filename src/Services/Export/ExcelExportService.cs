/*
 * Writes project data with ClosedXML into a new workbook that has one worksheet: one method
 * exports specification items, the other exports warehouse offcuts. Both ask
 * WarehouseColumnManager for the active export columns, in order, and read each pair's Item1 as
 * the key that picks the value and Item2 as the header caption. Each sheet gets a merged title in
 * row 1, an empty row 2, a grey bordered header in row 3 and one bordered data row per item from
 * row 4. Columns are then sized to fit and the workbook is saved to filePath.
 */
using System;
using System.Collections.Generic;
using ClosedXML.Excel;
using DaltaZo.ViewModels;
using DaltaZo.Views;
using DaltaZo.Models;

namespace DaltaZo.Services.Export
{
    /// <summary>
    /// Has only static methods and no shared state, so each call builds, saves and disposes its own
    /// workbook independently of the others.
    /// </summary>
    public class ExcelExportService
    {
        /// <summary>
        /// Writes the items in enumeration order, one row each, walking the sequence once, so a
        /// lazily built sequence runs during this call; the title is a fixed label followed by
        /// projectName.
        /// </summary>
        public static void ExportSpecificationToExcel(string filePath, IEnumerable<ProjectSpecificationItem> specificationItems, string projectName = "Новая раскладка")
        {
            // The column count sets the width of the title merge, of the header and of every data
            // row's borders, so all three always match the exported columns.
            var activeColumns = WarehouseColumnManager.GetActiveSpecificationColumnsForExport();
            int colCount = activeColumns.Count;

            // The using block disposes the workbook after saving, and also when filling a cell or
            // SaveAs throws partway through.
            using (var workbook = new XLWorkbook())
            {
                var worksheet = workbook.Worksheets.Add("Проект на заказ");

                // Заголовок
                worksheet.Cell(1, 1).Value = "Проект: " + projectName;
                // The title merges over exactly as many columns as are exported; with 3 active
                // columns it spans A1:C1 and is centred across them.
                var titleRange = worksheet.Range(1, 1, 1, colCount);
                titleRange.Merge();
                titleRange.Style.Font.FontSize = 14;
                titleRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                // Шапка таблицы
                for (int c = 0; c < colCount; c++)
                {
                    // Item2 is the caption shown to the reader, while Item1 is the key that the
                    // data loop below switches on.
                    worksheet.Cell(3, c + 1).Value = activeColumns[c].Item2;
                }
                var headerRange = worksheet.Range(3, 1, 3, colCount);
                headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;
                headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                headerRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                headerRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;

                // Данные
                int currentRow = 4;
                // Data begins at row 4, right under the header; with two items, rows 4 and 5 are
                // filled and currentRow ends at 6.
                foreach (var item in specificationItems)
                {
                    for (int c = 0; c < colCount; c++)
                    {
                        var cell = worksheet.Cell(currentRow, c + 1);
                        string colName = activeColumns[c].Item1;

                        // A key that matches none of these cases leaves its cell empty, but that
                        // cell still gets the row borders drawn after this loop.
                        switch (colName)
                        {
                            case WarehouseColumnManager.ColBlockName:
                                cell.Value = item.BlockName;
                                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                                break;
                            case WarehouseColumnManager.ColQuantity:
                                cell.Value = item.Quantity;
                                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                                break;
                            case WarehouseColumnManager.ColVolume:
                                cell.Value = item.Volume;
                                cell.Style.NumberFormat.Format = "0.000";
                                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                                break;
                            case WarehouseColumnManager.ColPricePerM3:
                                // The price goes in as display text rather than a number, so Excel
                                // treats it as text and it is only aligned right, with no number
                                // format.
                                cell.Value = item.PriceDisplayText;
                                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                                break;
                            case WarehouseColumnManager.ColTotalCost:
                                // Only a positive cost is written as a number with thousands
                                // separators and two decimals; zero or negative cost shows a dash
                                // on a normal row and nothing on a section header, so a header
                                // with cost 0 stays blank.
                                if (item.TotalCost > 0)
                                {
                                    cell.Value = item.TotalCost;
                                    cell.Style.NumberFormat.Format = "#,##0.00";
                                }
                                else
                                {
                                    cell.Value = item.IsSectionHeader ? string.Empty : "—";
                                }
                                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                                break;
                            case WarehouseColumnManager.ColVatAmount:
                                // Follows the same rule as total cost: a positive VAT amount is
                                // written as a formatted number, otherwise a dash, or blank on a
                                // section header.
                                if (item.VatAmount > 0)
                                {
                                    cell.Value = item.VatAmount;
                                    cell.Style.NumberFormat.Format = "#,##0.00";
                                }
                                else
                                {
                                    cell.Value = item.IsSectionHeader ? string.Empty : "—";
                                }
                                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                                break;
                            case WarehouseColumnManager.ColSpItemNote:
                                // A null note is written as empty text.
                                cell.Value = item.Note ?? string.Empty;
                                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                                break;
                        }
                    }
                    // Borders are set on the whole row after its cells are written, so cells of
                    // unmatched columns are outlined too.
                    var rowRange = worksheet.Range(currentRow, 1, currentRow, colCount);
                    rowRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    rowRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;

                    // Section header rows are restyled last with a dark fill and a bold gold font
                    // across the full row width, which overrides any font colour set on their
                    // cells.
                    if (item.IsSectionHeader)
                    {
                        rowRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#1A1A1A");
                        rowRange.Style.Font.FontColor = XLColor.FromHtml("#F1B431");
                        rowRange.Style.Font.Bold = true;
                    }

                    currentRow++;
                }

                // Widths are fitted only after every row is written, so the longest value or
                // caption in each column sets its width.
                worksheet.Columns().AdjustToContents();
                // The workbook is saved while still open inside the using block; if SaveAs fails,
                // the exception leaves this method and the workbook is still disposed.
                workbook.SaveAs(filePath);
            }
        }

        /// <summary>
        /// Builds the same layout as the specification export, but from offcut view models and the
        /// offcut column set, on a sheet with its own name.
        /// </summary>
        public static void ExportOffcutsToExcel(string filePath, IEnumerable<DynamicOffcutViewModel> offcuts, string projectName = "Новая раскладка")
        {
            var activeColumns = WarehouseColumnManager.GetActiveOffcutColumnsForExport();
            int colCount = activeColumns.Count;

            using (var workbook = new XLWorkbook())
            {
                var worksheet = workbook.Worksheets.Add("Остатки для склада");

                // Заголовок
                worksheet.Cell(1, 1).Value = "Проект: " + projectName;
                var titleRange = worksheet.Range(1, 1, 1, colCount);
                titleRange.Merge();
                titleRange.Style.Font.FontSize = 14;
                titleRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                // Шапка таблицы
                for (int c = 0; c < colCount; c++)
                {
                    worksheet.Cell(3, c + 1).Value = activeColumns[c].Item2;
                }
                var headerRange = worksheet.Range(3, 1, 3, colCount);
                headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;
                headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                headerRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                headerRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;

                // Данные
                int currentRow = 4;
                foreach (var offcut in offcuts)
                {
                    for (int c = 0; c < colCount; c++)
                    {
                        var cell = worksheet.Cell(currentRow, c + 1);
                        string colName = activeColumns[c].Item1;

                        switch (colName)
                        {
                            case WarehouseColumnManager.ColPlane:
                                // The plane and both wall-mark columns fall back to the same fixed
                                // marker text when null, while source block, source text and
                                // status fall back to empty text.
                                cell.Value = offcut.PlaneText ?? "*** W001 ***";
                                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                                break;
                            case WarehouseColumnManager.ColSourceBlock:
                                cell.Value = offcut.SourceBlockName ?? string.Empty;
                                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                                break;
                            case WarehouseColumnManager.ColSourceWallMark:
                                cell.Value = offcut.SourceWallMark ?? "*** W001 ***";
                                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                                break;
                            case WarehouseColumnManager.ColLengthMm:
                                // Length and width are written as raw numbers with no number
                                // format; the edge texts and the source and destination rows are
                                // written as given.
                                cell.Value = offcut.Length;
                                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                                break;
                            case WarehouseColumnManager.ColWidthMm:
                                cell.Value = offcut.Width;
                                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                                break;
                            case WarehouseColumnManager.ColLeftEdge:
                                cell.Value = offcut.LeftEdgeText;
                                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                                break;
                            case WarehouseColumnManager.ColRightEdge:
                                cell.Value = offcut.RightEdgeText;
                                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                                break;
                            case WarehouseColumnManager.ColSourceRow:
                                cell.Value = offcut.SourceRow;
                                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                                break;
                            case WarehouseColumnManager.ColDestRow:
                                cell.Value = offcut.DestinationRow;
                                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                                break;
                            case WarehouseColumnManager.ColDestWallMark:
                                cell.Value = offcut.DestinationWallMark ?? "*** W001 ***";
                                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                                break;
                            case WarehouseColumnManager.ColSource:
                                cell.Value = offcut.SourceText ?? string.Empty;
                                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                                break;
                            case WarehouseColumnManager.ColStatus:
                                cell.Value = offcut.StatusText ?? string.Empty;
                                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                                // A scrapped offcut gets dark red status text on this cell only;
                                // its row fill is added after the column loop.
                                if (offcut.IsScrapped)
                                    cell.Style.Font.FontColor = XLColor.DarkRed;
                                break;
                        }
                    }
                    var rowRange = worksheet.Range(currentRow, 1, currentRow, colCount);
                    rowRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    rowRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;

                    // Only scrapped rows get a light red fill, and because only the fill changes
                    // here, the dark red status font set above stays.
                    if (offcut.IsScrapped)
                    {
                        rowRange.Style.Fill.BackgroundColor = XLColor.MistyRose;
                    }

                    currentRow++;
                }

                worksheet.Columns().AdjustToContents();
                workbook.SaveAs(filePath);
            }
        }
    }
}
