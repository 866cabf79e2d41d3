/*
 * Writes either a specification or an offcut list as a UTF-8 XML file. The specification export
 * emits a fixed set of namespaced elements per item and reads price and sum through reflection,
 * with a fallback calculation. The offcut export emits unqualified elements chosen by the active
 * export columns, plus an IsScrapped flag on every item. Both stamp the local generation time and
 * save with XDocument, which replaces any existing file at the path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using DaltaZo.Views;
using DaltaZo.Models;

namespace DaltaZo.Services.Export;

public class XmlExportService
{
    /// <summary>
    /// Every element of the specification export is qualified with this namespace; the offcut
    /// export does not use it.
    /// </summary>
    private static readonly XNamespace ns = "http://factory.example/ralmebex/2026/export";

    public static void ExportSpecificationToXml(string filePath, IEnumerable<ProjectSpecificationItem> specificationItems, string projectName = "Новый проект")
    {
        // A null, empty or whitespace project name is written as a fixed placeholder, so
        // ProjectName is never empty.
        var xmlSpec = new XElement(ns + "Specification",
            new XElement(ns + "ProjectName", string.IsNullOrWhiteSpace(projectName) ? "Без названия" : projectName),
            new XElement(ns + "GeneratedAt", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture)));

        foreach (var item in specificationItems)
        {
            // Цена и сумма читаются через рефлексию по списку возможных имён свойств
            var priceInVat = GetDecimalPropValue(item, "UnitPriceWithVat", "UnitPrice", "PricePerUnitInclVat", "PricePerUnitWithVat");
            var sumInVat = GetDecimalPropValue(item, "TotalCost", "TotalCostInclVat", "TotalSumInclVat", "SumTotal", "TotalCostExVat", "TotalSumExVat");

            // Если сумма не найдена, она рассчитывается из цены за единицу и количества
            if (sumInVat == 0 && priceInVat > 0 && item.Quantity > 0)
            {
                // Runs only when no sum was found or the sum was zero. For a price of 12.50 and a
                // quantity of 4, the written sum becomes 50.00.
                sumInVat = priceInVat * item.Quantity;
            }

            // Element names are fixed rather than taken from the active columns, so the file has
            // the same shape whatever columns are shown. Math.Round rounds midpoints to even by
            // default, so a price of 2.345 is written as 2.34.
            var xmlItem = new XElement(ns + "SpecificationItem",
                new XElement(ns + nameof(ProjectSpecificationItem.BlockName), item.BlockName ?? string.Empty),
                new XElement(ns + nameof(ProjectSpecificationItem.Quantity), item.Quantity),
                new XElement(ns + nameof(ProjectSpecificationItem.Volume), Math.Round(item.Volume, 3).ToString("F3", CultureInfo.InvariantCulture)),
                new XElement(ns + "UnitPriceWithVat", Math.Round(priceInVat, 2).ToString("F2", CultureInfo.InvariantCulture)),
                new XElement(ns + "TotalSumInclVat", Math.Round(sumInVat, 2).ToString("F2", CultureInfo.InvariantCulture)),
                new XElement(ns + nameof(ProjectSpecificationItem.Note), item.Note ?? string.Empty)
            );

            xmlSpec.Add(xmlItem);
        }

        var doc = new XDocument(
            new XDeclaration("1.0", "utf-8", "yes"),
            xmlSpec
        );

        doc.Save(filePath);
    }

    // Рефлексивный помощник безопасного чтения плоских свойств из ProjectSpecificationItem
    private static decimal GetDecimalPropValue(object item, params string[] candidatePropertyNames)
    {
        var type = item.GetType();
        foreach (var name in candidatePropertyNames)
        {
            // IgnoreCase lets a candidate match a property spelled with different casing; only
            // public instance properties are considered.
            var prop = type.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
            if (prop != null)
            {
                object? val = prop.GetValue(item);
                // A property of any other type, or one holding null, is skipped and the next
                // candidate name is tried. A double that is NaN, infinite or outside the decimal
                // range makes the cast throw OverflowException.
                if (val is decimal d) return d;
                if (val is double db) return (decimal)db;
                if (val is float f) return (decimal)f;
                if (val is int i) return (decimal)i;
                if (val is long l) return (decimal)l;
            }
        }
        return 0m;
    }

    /// <summary>
    /// Here the elements follow the active offcut columns, so changing the column selection changes
    /// the shape of the file.
    /// </summary>
    public static void ExportOffcutsToXml(string filePath, IEnumerable<ViewModels.DynamicOffcutViewModel> offcuts, string projectName = "Новый проект")
    {
        var activeCols = WarehouseColumnManager.GetActiveOffcutColumnsForExport();
        // XAttribute rejects a null value, so projectName must not be null here. The time string
        // uses the current culture, unlike the specification export.
        var xmlOffcuts = new XElement("OffcutList",
            new XAttribute("ProjectName", projectName),
            new XAttribute("GeneratedAt", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"))
        );

        foreach (var o in offcuts)
        {
            var xmlItem = new XElement("OffcutItem");
            // Column ids without a case, such as PlaneText, add no element, and null texts become
            // a dash sign rather than an empty element.
            foreach (var col in activeCols)
            {
                string id = col.Item1;
                switch (id)
                {
                    case nameof(ViewModels.DynamicOffcutViewModel.SourceBlockName):
                        xmlItem.Add(new XElement("SourceBlockName", o.SourceBlockName ?? "⏤"));
                        break;
                    case nameof(ViewModels.DynamicOffcutViewModel.SourceWallMark):
                        xmlItem.Add(new XElement("SourceWallMark", o.SourceWallMark ?? "⏤"));
                        break;
                    case nameof(ViewModels.DynamicOffcutViewModel.Length):
                        // Numbers and the flag are written through XML conversion, so they do not
                        // depend on the culture, and IsScrapped appears as true or false.
                        xmlItem.Add(new XElement(nameof(ViewModels.DynamicOffcutViewModel.Length), o.Length));
                        break;
                    case nameof(ViewModels.DynamicOffcutViewModel.Width):
                        xmlItem.Add(new XElement(nameof(ViewModels.DynamicOffcutViewModel.Width), o.Width));
                        break;
                    case nameof(ViewModels.DynamicOffcutViewModel.LeftEdgeText):
                        xmlItem.Add(new XElement("LeftEdgeText", o.LeftEdgeText ?? "⏤"));
                        break;
                    case nameof(ViewModels.DynamicOffcutViewModel.RightEdgeText):
                        xmlItem.Add(new XElement("RightEdgeText", o.RightEdgeText ?? "⏤"));
                        break;
                    case nameof(ViewModels.DynamicOffcutViewModel.SourceRow):
                        xmlItem.Add(new XElement("SourceRow", o.SourceRow ?? "⏤"));
                        break;
                    case nameof(ViewModels.DynamicOffcutViewModel.DestinationRow):
                        xmlItem.Add(new XElement("DestinationRow", o.DestinationRow ?? "⏤"));
                        break;
                    case nameof(ViewModels.DynamicOffcutViewModel.DestinationWallMark):
                        xmlItem.Add(new XElement("DestinationWallMark", o.DestinationWallMark ?? "⏤"));
                        break;
                    case nameof(ViewModels.DynamicOffcutViewModel.SourceText):
                        xmlItem.Add(new XElement("SourceText", o.SourceText ?? "⏤"));
                        break;
                    case nameof(ViewModels.DynamicOffcutViewModel.StatusText):
                        xmlItem.Add(new XElement("StatusText", o.StatusText ?? "⏤"));
                        break;
                }
            }
            // IsScrapped is added after the column elements for every item, even when no column is
            // active.
            xmlItem.Add(new XElement("IsScrapped", o.IsScrapped));
            xmlOffcuts.Add(xmlItem);
        }

        var doc = new XDocument(
            new XDeclaration("1.0", "utf-8", "yes"),
            xmlOffcuts
        );

        doc.Save(filePath);
    }
}
