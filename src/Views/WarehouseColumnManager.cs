/*
 * Holds one shared layout of warehouse table columns, set from LoadFromDisk when the type is
 * initialized and written back only when SaveToDisk is called. The file path is built from the
 * local application data folder and two uc values. Loading reads the JSON and fills in default
 * columns that a non-empty saved offcut or specification table lacks; any failure yields a new
 * empty store. The export getters read CurrentStore and return ordered (Key, DisplayName) lists of
 * visible columns, falling back to copies of the default lists. The specification getter also
 * drops or relabels the VAT column according to PricingSettings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq;
using d;
using DaltaZo.Models;

namespace DaltaZo.Views
{
    public static class WarehouseColumnManager
    {
        /// <summary>
        /// Only SaveToDisk uses these options. LoadFromDisk deserializes with default options, so
        /// saved property names must match the model's names case-sensitively.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>
        /// Получаем абсолютный путь для сохранения конфигурации столбцов.
        /// </summary>
        private static readonly string ConfigFilePath = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            uc.ijq(),
            uc.ijr()
        );

        /// <summary>
        /// Единый неизменяемый словарь столбцов выгрузки скидок с привязкой к конкретному ключу свойства и отображаемому имени.
        /// </summary>
        public static readonly IReadOnlyList<(string Key, string DisplayName)> DefaultOffcutColumns = new List<(string Key, string DisplayName)>
        {
            (uc.ijs(), uc.ijt()),
            (uc.iju(), uc.ijv()),
            (uc.ijw(), uc.hnn()),
            (uc.ijx(), uc.ijy()),
            (uc.ijz(), uc.ika()),
            (uc.ikb(), uc.ikc()),
            (uc.ikd(), uc.ike()),
            (uc.ikf(), uc.ikg()),
            (uc.ikh(), uc.iki()),
            (uc.ikj(), uc.ikk()),
            (uc.ikl(), uc.ikm()),
            (uc.ikn(), uc.htp())
        };

        /// <summary>
        /// Единый неизменяемый словарь столбцов выгрузки спецификации с привязкой к конкретному ключу свойства и отображаемому имени.
        /// </summary>
        public static readonly IReadOnlyList<(string Key, string DisplayName)> DefaultSpecificationColumns = new List<(string Key, string DisplayName)>
        {
            (uc.iko(), uc.ikp()),
            (uc.ikq(), uc.ikr()),
            (uc.iks(), uc.ikt()),
            (uc.iku(), uc.ikv()),
            (uc.ikw(), uc.ikx()),
            (uc.ijp(), uc.iky()),
            (uc.ikz(), uc.ila())
        };

        /// <summary>
        /// Текущая оперативная конфигурация горизонтальных, вертикальных, размерных и секционных складских таблиц.
        /// </summary>
        public static WarehouseTablesLayoutStore CurrentStore { get; private set; } = LoadFromDisk();

        /// <summary>
        /// Синхронно загружает кэш горизонтальных, вертикальных, размерных и секционных складских таблиц.
        /// </summary>
        /// <returns>Оргаиназованный и актуализированный полный слепок WarehouseTablesLayoutStore.</returns>
        public static WarehouseTablesLayoutStore LoadFromDisk()
        {
            // Any exception here is swallowed, including a missing permission or malformed JSON,
            // and control falls through to an empty store.
            try
            {
                if (File.Exists(ConfigFilePath))
                {
                    var json = File.ReadAllText(ConfigFilePath);
                    // Deserialize returns null when the file holds the JSON literal null; that
                    // case also reaches the empty-store return.
                    var store = JsonSerializer.Deserialize<WarehouseTablesLayoutStore>(json);
                    if (store != null)
                    {
                        // Default columns are merged in before the store is returned, so a
                        // non-empty saved table loaded here always contains every default key.
                        EnsureSequentialCustomColumnsAndMissingDefaults(store);
                        return store;
                    }
                }
            }
            catch
            {
                // Безопасный перезапуск с дефолтами
            }
            return new WarehouseTablesLayoutStore();
        }

        /// <summary>
        /// Гарантирует полноту структуры каркаса колонок, обогащая устаревшие конфигурации предопределёнными дефолтами
        /// и пересчитывая порядок отображения (DisplayIndex).
        /// </summary>
        private static void EnsureSequentialCustomColumnsAndMissingDefaults(WarehouseTablesLayoutStore store)
        {
            // 1. Обработка для Offcuts
            if (store.OffcutsTable != null && store.OffcutsTable.Count > 0)
            {
                // Each missing offcut default goes to position 0, and every existing DisplayIndex
                // moves up by one. Missing defaults therefore end up in reverse list order. For
                // example, a saved [X(0)] missing defaults A then B becomes A(0), X(1), then B(0),
                // A(1), X(2).
                foreach (var def in DefaultOffcutColumns)
                {
                    // Keys match case-insensitively, so a saved key that differs only in case
                    // counts as present and keeps its saved header and visibility.
                    var existing = store.OffcutsTable.FirstOrDefault(c => string.Equals(c.Key, def.Key, StringComparison.OrdinalIgnoreCase));
                    if (existing == null)
                    {
                        foreach (var col in store.OffcutsTable) col.DisplayIndex++;
                        store.OffcutsTable.Insert(0, new SavedColumnConfig
                        {
                            Key = def.Key,
                            Header = def.DisplayName,
                            DisplayIndex = 0,
                            IsVisible = true
                        });
                    }
                }
            }

            // 2. Обработка для Specification
            if (store.SpecificationTable != null && store.SpecificationTable.Count > 0)
            {
                // Unlike offcuts, a missing specification default goes to its own position in the
                // default list, clamped to the current length. For example, a default at index 5
                // added to a 3-column table goes to index 3, the end.
                for (int i = 0; i < DefaultSpecificationColumns.Count; i++)
                {
                    var def = DefaultSpecificationColumns[i];
                    var existing = store.SpecificationTable.FirstOrDefault(c => string.Equals(c.Key, def.Key, StringComparison.OrdinalIgnoreCase));
                    if (existing == null)
                    {
                        int insertIndex = Math.Min(i, store.SpecificationTable.Count);
                        store.SpecificationTable.Insert(insertIndex, new SavedColumnConfig
                        {
                            Key = def.Key,
                            Header = def.DisplayName,
                            DisplayIndex = insertIndex,
                            IsVisible = true
                        });
                        // After each insert, DisplayIndex is rewritten to match list position,
                        // which overwrites any saved ordering that differed from list order. When
                        // nothing is missing, saved DisplayIndex values stay as they were.
                        for (int j = 0; j < store.SpecificationTable.Count; j++)
                        {
                            store.SpecificationTable[j].DisplayIndex = j;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Синхронно записывает структуру CurrentStore на диск формата JSON.
        /// </summary>
        public static void SaveToDisk()
        {
            try
            {
                string directory = Path.GetDirectoryName(ConfigFilePath)!;
                // The folder is created on first save; without it, WriteAllText would throw and
                // the save would be silently dropped by the catch.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // Only the current in-memory CurrentStore is written, so changes callers make to
                // its tables persist only once this method runs.
                var json = JsonSerializer.Serialize(CurrentStore, _jsonOptions);
                File.WriteAllText(ConfigFilePath, json);
            }
            catch
            {
                // Игнорируем сбои записи
            }
        }

        /// <summary>
        /// Возвращает список активных столбцов выгрузки скидок в верном порядке.
        /// </summary>
        public static List<(string Key, string DisplayName)> GetActiveOffcutColumnsForExport()
        {
            var store = CurrentStore;
            if (store.OffcutsTable != null && store.OffcutsTable.Count > 0)
            {
                // Hidden columns are dropped, and the rest are sorted by DisplayIndex. OrderBy is
                // stable, so equal indexes keep list order. A blank header falls back to the key.
                var activeCols = store.OffcutsTable
                    .Where(c => c.IsVisible)
                    .OrderBy(c => c.DisplayIndex)
                    .Select(c => (c.Key, DisplayName: string.IsNullOrWhiteSpace(c.Header) ? c.Key : c.Header))
                    .ToList();

                // If every saved column is hidden, the defaults are returned instead, so an export
                // never gets zero columns.
                if (activeCols.Count > 0)
                    return activeCols;
            }

            // ToList returns a new list, so callers can change the result without touching the
            // shared defaults.
            return DefaultOffcutColumns.ToList();
        }

        /// <summary>
        /// Возвращает список активных столбцов выгрузки спецификации в верном порядке с учётом настройки НДС.
        /// </summary>
        public static List<(string Key, string DisplayName)> GetActiveSpecificationColumnsForExport()
        {
            var store = CurrentStore;
            List<(string Key, string DisplayName)> activeCols;

            if (store.SpecificationTable != null && store.SpecificationTable.Count > 0)
            {
                // The column keyed by uc.ijp() is kept even when hidden while VAT is included;
                // that key is also used by one of the default specification columns.
                activeCols = store.SpecificationTable
                    .Where(c => c.IsVisible || (string.Equals(c.Key, uc.ijp(), StringComparison.OrdinalIgnoreCase) && PricingSettings.IsVatIncluded))
                    .OrderBy(c => c.DisplayIndex)
                    .Select(c => (c.Key, DisplayName: string.IsNullOrWhiteSpace(c.Header) ? c.Key : c.Header))
                    .ToList();

                // If nothing is visible, the result falls back to every default column, which is
                // then filtered by the VAT step below.
                if (activeCols.Count == 0)
                {
                    activeCols = DefaultSpecificationColumns.ToList();
                }
            }
            else
            {
                activeCols = DefaultSpecificationColumns.ToList();
            }

            // Удаляем столбец с НДС, если НДС выключен
            if (!PricingSettings.IsVatIncluded)
            {
                // With VAT off, the VAT column is removed from whichever list was chosen,
                // including the defaults.
                activeCols.RemoveAll(c => string.Equals(c.Key, uc.ijp(), StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                for (int i = 0; i < activeCols.Count; i++)
                {
                    if (string.Equals(activeCols[i].Key, uc.ijp(), StringComparison.OrdinalIgnoreCase))
                    {
                        // The key is reset to the canonical uc.ijp() casing. The header is rebuilt
                        // around the current VAT rate formatted with uc.hgi(), so it follows rate
                        // changes made after the layout was saved.
                        activeCols[i] = (uc.ijp(), $"{uc.hgh()}{PricingSettings.VatRatePercent.ToString(uc.hgi())}{uc.hgj()}");
                    }
                }
            }

            return activeCols;
        }

        // Column ids: the keys of the saved column layout, each named after the property its column shows.
        public const string ColBlockName = nameof(ProjectSpecificationItem.BlockName);
        public const string ColQuantity = nameof(ProjectSpecificationItem.Quantity);
        public const string ColVolume = nameof(ProjectSpecificationItem.Volume);
        /// <summary>
        /// The key for this price column is the UnitPrice property name, so saved entries and
        /// lookups use that string.
        /// </summary>
        public const string ColPricePerM3 = nameof(ProjectSpecificationItem.UnitPrice);
        public const string ColTotalCost = nameof(ProjectSpecificationItem.TotalCost);
        public const string ColVatAmount = nameof(ProjectSpecificationItem.VatAmount);
        public const string ColSpItemNote = nameof(ProjectSpecificationItem.Note);
        /// <summary>
        /// Offcut ids come from view model property names, so renaming a property changes its id,
        /// and saved entries stored under the old id no longer match it.
        /// </summary>
        public const string ColPlane = nameof(ViewModels.DynamicOffcutViewModel.PlaneText);
        public const string ColSourceBlock = nameof(ViewModels.DynamicOffcutViewModel.SourceBlockName);
        public const string ColSourceWallMark = nameof(ViewModels.DynamicOffcutViewModel.SourceWallMark);
        public const string ColLengthMm = nameof(ViewModels.DynamicOffcutViewModel.Length);
        public const string ColWidthMm = nameof(ViewModels.DynamicOffcutViewModel.Width);
        public const string ColLeftEdge = nameof(ViewModels.DynamicOffcutViewModel.LeftEdgeText);
        public const string ColRightEdge = nameof(ViewModels.DynamicOffcutViewModel.RightEdgeText);
        public const string ColSourceRow = nameof(ViewModels.DynamicOffcutViewModel.SourceRow);
        public const string ColDestRow = nameof(ViewModels.DynamicOffcutViewModel.DestinationRow);
        public const string ColDestWallMark = nameof(ViewModels.DynamicOffcutViewModel.DestinationWallMark);
        public const string ColSource = nameof(ViewModels.DynamicOffcutViewModel.SourceText);
        public const string ColStatus = nameof(ViewModels.DynamicOffcutViewModel.StatusText);
    }
}
