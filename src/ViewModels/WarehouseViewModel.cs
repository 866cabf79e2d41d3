/*
 * Keeps three bound lists for a warehouse screen: the user's stock of blocks, matched against the
 * block catalog; the dynamic offcuts read back from a ProjectWarehouse; and a project
 * specification that groups blocks into rows and adds structural materials.
 * LoadProjectSpecification is the main entry point. It syncs user stock and may rebuild offcuts by
 * passing user stock through a temporary ProjectWarehouse (ExportToCoreWarehouse,
 * RebuildDynamicOffcutsFromFinalBlocks, ImportFromCoreWarehouse). It then builds specification
 * rows with BuildProjectSpec and BuildStructuralNoteItems, either as one flat list or split by
 * planes. The last project is kept so that toggling the plane split can rebuild the list. The
 * export commands write these lists to PDF, Excel or XML and open the saved file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using DaltaZo.Constants;
using DaltaZo.Models;
using DaltaZo.Services;
using DaltaZo.Services.Export;
using DaltaZo.Services.Rendering3D;
using DaltaZo.Localization;

namespace DaltaZo.ViewModels;

public partial class WarehouseViewModel : ObservableObject
{
    /// <summary>
    /// Matches a brace-enclosed marker that starts with HK_USER:, ignoring case, up to the first
    /// closing brace. CleanDisplayNote uses it to drop such markers from block notes.
    /// </summary>
    private static readonly Regex UserNoteMarker = new(@"\{HK_USER:.*?\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The collections are readonly and exposed through get-only properties, so bindings keep one
    /// instance; their contents are cleared and refilled in place.
    /// </summary>
    private readonly ObservableCollection<UserInventoryItemViewModel> _userItems = [];
    private readonly ObservableCollection<DynamicOffcutViewModel> _projectOffcuts = [];
    private readonly ObservableCollection<ProjectSpecificationItem> _projectSpecification = [];

    /// <summary>
    /// Holds the no-data text until a project with a non-blank name loads. It is also the base of
    /// every export file name, after GetSafeExportBaseName strips invalid characters.
    /// </summary>
    private string _currentProjectName = Strings.WarehouseNoData;
    
    public ObservableCollection<UserInventoryItemViewModel> UserItems => _userItems;
    public ObservableCollection<DynamicOffcutViewModel> ProjectOffcuts => _projectOffcuts;
    public ObservableCollection<ProjectSpecificationItem> ProjectSpecification => _projectSpecification;

    public string CurrentProjectName
    {
        get => _currentProjectName;
        set => SetProperty(ref _currentProjectName, value);
    }
    
    /// <summary>
    /// Replaced by BuildStructuralNoteItems on each successful load, or by the empty-banner text
    /// when the project has no blocks.
    /// </summary>
    private string _structuralMaterialsSummaryBanner = Strings.WarehouseStructuralSummaryDefault;
    public string StructuralMaterialsSummaryBanner
    {
        get => _structuralMaterialsSummaryBanner;
        set => SetProperty(ref _structuralMaterialsSummaryBanner, value);
    }

    /// <summary>
    /// The statistics are stored as display strings. They read "0" until ImportFromCoreWarehouse
    /// writes counts followed by the pieces unit.
    /// </summary>
    private string _statUserUsed = "0";
    public string StatUserUsed
    {
        get => _statUserUsed;
        set => SetProperty(ref _statUserUsed, value);
    }

    private string _statDynamicReused = "0";
    public string StatDynamicReused
    {
        get => _statDynamicReused;
        set => SetProperty(ref _statDynamicReused, value);
    }

    private string _statScrapped = "0";
    public string StatScrapped
    {
        get => _statScrapped;
        set => SetProperty(ref _statScrapped, value);
    }

    /// <summary>
    /// A flat copy of the material rows plus the structural rows, with no plane headers and no
    /// grand-total row. LoadProjectSpecification rebuilds it, and the XML specification export
    /// prefers it over the displayed list.
    /// </summary>
    private readonly List<ProjectSpecificationItem> _fullProjectSpec = [];

    /// <summary>
    /// Fills UserItems from the active catalog at construction, so the stock grid lists every
    /// catalog item with a zero count before any project loads.
    /// </summary>
    public WarehouseViewModel()
    {
        SyncUserItemsWithCatalog();
    }

    /// <summary>
    /// Merges the active catalog into UserItems. A catalog item adopts an existing row that has the
    /// same catalog id, or that has the same system, mark prefix (ignoring case), role, shape and
    /// reinforced flag with width, height and length each within 0.5. Otherwise it adds a new row
    /// with count 0. For example, a manual row 199.7 wide still matches a catalog item 200 wide.
    /// Finally, rows with no stock whose catalog id is no longer active are removed.
    /// </summary>
    [RelayCommand]
    public void SyncUserItemsWithCatalog()
    {
        // Materialized once, because the list is walked in the loop and again to build the id set.
        // On an empty catalog the method returns before the removal pass, so no rows are dropped.
        var catalogItems = BlockCatalogService.Instance.GetActiveItems().ToList();
        if (catalogItems.Count == 0)
        {
            return;
        }

        foreach (var catalogItem in catalogItems)
        {
            // The dimension match lets a manually added row without a catalog id be adopted by a
            // catalog item; it then receives that item's id in the update branch.
            var existing = UserItems.FirstOrDefault(x =>
                (x.CatalogItemId.HasValue && x.CatalogItemId.Value == catalogItem.Id) ||
                (x.BlockSystem == catalogItem.BlockSystem &&
                 string.Equals(x.MarkPrefix, catalogItem.MarkPrefix, StringComparison.OrdinalIgnoreCase) &&
                 x.Role == catalogItem.Role &&
                 x.Shape == catalogItem.Shape &&
                 x.IsReinforced == catalogItem.IsReinforcedLintel &&
                 Math.Abs(x.Width - catalogItem.Width) < 0.5 &&
                 Math.Abs(x.Height - catalogItem.Height) < 0.5 &&
                 Math.Abs(x.Length - catalogItem.Length) < 0.5));

            // For a new row the note is the catalog description, or the catalog display name when
            // the description is blank; its status starts as pending.
            if (existing == null)
            {
                UserItems.Add(new UserInventoryItemViewModel
                {
                    CatalogItemId = catalogItem.Id,
                    BlockSystem = catalogItem.BlockSystem,
                    MarkPrefix = catalogItem.MarkPrefix,
                    Role = catalogItem.Role,
                    Shape = catalogItem.Shape,
                    IsReinforced = catalogItem.IsReinforcedLintel,
                    Width = catalogItem.Width,
                    Height = catalogItem.Height,
                    Length = catalogItem.Length,
                    LeftEdge = catalogItem.LeftEdge,
                    RightEdge = catalogItem.RightEdge,
                    Count = 0,
                    Note = string.IsNullOrWhiteSpace(catalogItem.Description) ? catalogItem.CatalogDisplayName : catalogItem.Description,
                    Status = Strings.WarehouseStatusPending
                });
            }
            else
            {
                // Only identity, system, prefix, role, shape, reinforced flag, width and height
                // are refreshed. Length, edges, count, note and status stay as the user left them,
                // so entered quantities survive a sync.
                existing.CatalogItemId = catalogItem.Id;
                existing.BlockSystem = catalogItem.BlockSystem;
                existing.MarkPrefix = catalogItem.MarkPrefix;
                existing.Role = catalogItem.Role;
                existing.Shape = catalogItem.Shape;
                existing.IsReinforced = catalogItem.IsReinforcedLintel;
                existing.Width = catalogItem.Width;
                existing.Height = catalogItem.Height;
            }
        }

        // Rows with a positive count, and rows without a catalog id, are kept even if their
        // catalog item is gone. This keeps stock the user has entered.
        var catalogIds = catalogItems.Select(x => x.Id).ToHashSet();
        var obsolete = UserItems.Where(x => x.Count <= 0 && x.CatalogItemId.HasValue && !catalogIds.Contains(x.CatalogItemId.Value)).ToList();
        foreach (var item in obsolete)
        {
            UserItems.Remove(item);
        }
    }

    /// <summary>
    /// Adds a manual stock row modelled on the first active catalog item. It uses half that item's
    /// length, a flat-cut left edge and count 1; for example, a 600 catalog length gives a 300
    /// piece. The row has no catalog id, so ClearUserItems removes it.
    /// </summary>
    [RelayCommand]
    private void AddUserItem()
    {
        var firstCatalog = BlockCatalogService.Instance.GetActiveItems().FirstOrDefault();
        if (firstCatalog != null)
        {
            UserItems.Add(new UserInventoryItemViewModel
            {
                BlockSystem = firstCatalog.BlockSystem,
                MarkPrefix = firstCatalog.MarkPrefix,
                Role = firstCatalog.Role,
                Shape = firstCatalog.Shape,
                IsReinforced = firstCatalog.IsReinforcedLintel,
                Width = firstCatalog.Width,
                Height = firstCatalog.Height,
                Length = firstCatalog.Length / 2.0,
                LeftEdge = EdgeTopology.FlatCut,
                RightEdge = firstCatalog.RightEdge,
                Count = 1,
                Note = Strings.WarehouseManualAdd
            });
            return;
        }

        // With an empty catalog the row is blank apart from count 1.
        UserItems.Add(new UserInventoryItemViewModel { Count = 1 });
    }

    /// <summary>
    /// Ignores null and rows not in the list. A removed catalog-bound row comes back with count 0
    /// on the next SyncUserItemsWithCatalog, which LoadProjectSpecification calls.
    /// </summary>
    [RelayCommand]
    private void RemoveUserItem(UserInventoryItemViewModel? item)
    {
        if (item != null && UserItems.Contains(item))
        {
            UserItems.Remove(item);
        }
    }

    /// <summary>
    /// Removes manual rows (those without a catalog id) and resets catalog-bound rows to zero
    /// stock, zero used and pending status.
    /// </summary>
    [RelayCommand]
    private void ClearUserItems()
    {
        // ToList takes a snapshot first, because removing from an ObservableCollection while
        // enumerating it throws.
        foreach (var item in UserItems.Where(x => x.CatalogItemId == null).ToList())
        {
            UserItems.Remove(item);
        }

        foreach (var item in UserItems)
        {
            item.Count = 0;
            item.UsedCount = 0;
            item.Status = Strings.WarehouseStatusPending;
        }
    }
    
    /// <summary>
    /// Сериализует пользовательский инвентарь в чистую модель-склад,
    /// предварительно сбрасывая счетчики к нулю.
    /// </summary>
    public void ExportToCoreWarehouse(ProjectWarehouse coreWarehouse)
    {
        // UsedCount is reset here so that the later ImportFromCoreWarehouse recount starts from
        // zero.
        foreach (var item in UserItems)
        {
            item.UsedCount = 0;
            // Rows with no stock go into the warehouse as nothing and are marked pending. Only
            // positive counts become user inventory.
            if (item.Count <= 0)
            {
                item.Status = Strings.WarehouseStatusPending;
                continue;
            }

            item.Status = Strings.WarehouseStatusInStock;
            // The description joins the display name, the note and the user-source mark. The view
            // model itself is the last argument; ImportFromCoreWarehouse later reads OriginUiItem
            // back as a UserInventoryItemViewModel to credit used pieces to their row.
            coreWarehouse.AddUserInventory(
                item.Length,
                item.Width,
                item.Count,
                item.LeftEdge,
                item.RightEdge,
                $"{item.CatalogDisplayName} | {item.Note}{Strings.WarehouseUserSourceMark}",
                item.BlockSystem,
                item.Height,
                item.Role,
                item.Shape,
                item.IsReinforced,
                item.CatalogDisplayName,
                item);
        }
    }

    /// <summary>
    /// Читает состояние чистой модели-склада (например, после раскладочного расчета),
    /// обновляет счетчики пользовательского инвентаря и отображает список динамических остатков.
    /// </summary>
    public void ImportFromCoreWarehouse(ProjectWarehouse coreWarehouse)
    {
        // Offcuts are rebuilt from scratch on each import, so repeated imports do not duplicate
        // rows.
        ProjectOffcuts.Clear();

        var usedCount = 0;
        var reusedCount = 0;
        var scrappedCount = 0;

        // Used counts are cleared before counting, so importing the same warehouse twice gives the
        // same numbers.
        foreach (var item in UserItems)
        {
            item.UsedCount = 0;
        }

        var items = coreWarehouse.GetAllItems();

        // Each user-inventory item with Used status adds one to the overall used count and one to
        // the UsedCount of the row it came from, when that origin is a stock row.
        foreach (var coreItem in items.Where(x => x.IsUserInventory))
        {
            if (coreItem.Status == WarehouseItemStatus.Used)
            {
                usedCount++;
                if (coreItem.OriginUiItem is UserInventoryItemViewModel userVm)
                {
                    userVm.UsedCount++;
                }
            }
        }

        // Non-user items are ordered by source plane, then by root wall mark. The source wall mark
        // stands in when the root mark is blank or equals the no-value text. Next come course
        // index, root block id (falling back to the source block id, then Guid.Empty), chain step
        // and the course the piece is available from. This keeps pieces cut from one block
        // together, in chain order.
        var displayItems = items.Where(x => !x.IsUserInventory)
            .OrderBy(x => x.SourcePlaneName ?? string.Empty)
            .ThenBy(x => string.IsNullOrWhiteSpace(x.RootSourceWallMark) || x.RootSourceWallMark == Strings.WarehouseNoValue
                ? x.SourceWallMark ?? string.Empty
                : x.RootSourceWallMark)
            .ThenBy(x => x.RootSourceCourseIndex)
            .ThenBy(x => x.RootSourceBlockId ?? x.SourceInfo?.SourceBlockId ?? Guid.Empty)
            .ThenBy(x => x.ChainStep)
            .ThenBy(x => x.AvailableFromCourse);

        // ToList fixes the ordered sequence before the loop adds view models.
        foreach (var item in displayItems.ToList())
        {
            // A piece counts as scrapped when its status is Scrapped, or when it is pending and
            // its rounded length is below MinCutLength minus 0.5. If MinCutLength were 100, a
            // pending 99.4 piece rounds to 99, which is below 99.5, so it is scrapped; a 99.6
            // piece rounds to 100 and stays pending. A Used piece is never counted as scrapped.
            var isScrapped = item.Status == WarehouseItemStatus.Scrapped ||
                (item.Status == WarehouseItemStatus.Pending && Math.Round(item.Length) < (ProjectConstants.MinCutLength - 0.5));

            // Reused counts only dynamic offcuts placed back into a wall; user stock was counted
            // separately above.
            if (item.Status == WarehouseItemStatus.Used)
            {
                reusedCount++;
            }

            if (isScrapped)
            {
                scrappedCount++;
            }

            // For Used pieces: with a remainder of at least 1 it shows the consumed length, the
            // remainder and the chain step as 1-based; otherwise "used whole" when more than 0.5
            // was consumed, else the mono text. For Scrapped pieces, the recycle keyword in the
            // description selects the too-small text. Any other status shows the below-minimum
            // text if scrapped by length. If not scrapped, it shows the plain pending text for
            // chain steps 0 and 1, and the cut format with the raw chain step from 2 upward.
            var statusText = item.Status switch
            {
                WarehouseItemStatus.Used =>
                    item.RemainderOffcutLength >= 1.0
                        ? string.Format(Strings.WarehouseStatusUsedCutFormat, item.ConsumedLengthInWall, item.RemainderOffcutLength, item.ChainStep + 1)
                        : item.ConsumedLengthInWall > 0.5 ? string.Format(Strings.WarehouseStatusUsedWhole, item.ConsumedLengthInWall) : Strings.WarehouseStatusUsedMono,
                WarehouseItemStatus.Scrapped => item.SourceInfo?.Description?.Contains(Strings.WarehouseRecycleKeyword, StringComparison.OrdinalIgnoreCase) == true
                    ? Strings.WarehouseStatusScrapRecycleTooSmall
                    : Strings.WarehouseStatusScrapGeneral,
                _ => isScrapped
                    ? string.Format(Strings.WarehouseStatusScrapBelowMinCutFormat, ProjectConstants.MinCutLength)
                    : item.ChainStep < 2
                        ? Strings.WarehouseStatusPendingOffcut
                        : string.Format(Strings.WarehouseStatusPendingCutFormat, item.ChainStep)
            };

            // Course indexes are zero-based and shown one-based, so index 0 reads as course 1; a
            // missing source or destination shows the no-value text.
            var initialCourseText = item.SourceInfo != null
                ? string.Format(Strings.WarehouseCourseFormat, item.SourceInfo.SourceCourseIndex + 1)
                : Strings.WarehouseNoValue;

            var finalCourseText = item.UsedInCourseIndex.HasValue
                ? string.Format(Strings.WarehouseCourseFormat, item.UsedInCourseIndex.Value + 1)
                : Strings.WarehouseNoValue;

            // The destination wall and plane are shown only for pieces actually used, even if a
            // name is stored on a pending or scrapped piece.
            var finalWallMarkText = item.Status == WarehouseItemStatus.Used && !string.IsNullOrWhiteSpace(item.UsedInWallMark)
                ? item.UsedInWallMark
                : Strings.WarehouseNoValue;

            var sourcePlaneText = !string.IsNullOrWhiteSpace(item.SourcePlaneName) ? item.SourcePlaneName : Strings.WarehouseNoValue;

            var finalPlaneText = item.Status == WarehouseItemStatus.Used && !string.IsNullOrWhiteSpace(item.UsedInPlaneName)
                ? item.UsedInPlaneName
                : Strings.WarehouseNoValue;

            // Shows "source → destination" only when the piece went into a different plane,
            // compared ignoring case. Otherwise it shows just the source plane.
            var displayPlaneText = finalPlaneText != Strings.WarehouseNoValue &&
                                   !string.Equals(sourcePlaneText, finalPlaneText, StringComparison.OrdinalIgnoreCase)
                ? $"{sourcePlaneText} → {finalPlaneText}"
                : sourcePlaneText;

            ProjectOffcuts.Add(new DynamicOffcutViewModel
            {
                PlaneText = displayPlaneText,
                SourceBlockName = item.SourceBlockName,
                SourceWallMark = item.SourceWallMark,
                Length = item.Length,
                Width = item.Width,
                LeftEdge = item.LeftEdge,
                RightEdge = item.RightEdge,
                SourceRow = initialCourseText,
                DestinationRow = finalCourseText,
                DestinationWallMark = finalWallMarkText,
                SourceText = item.SourceInfo?.Description ?? Strings.WarehouseSourceUnknown,
                StatusText = statusText,
                IsScrapped = isScrapped,
                SourceBlockId = item.SourceInfo?.SourceBlockId,
                UsedInBlockId = item.UsedInBlockId,
                IsUsedInWall = item.Status == WarehouseItemStatus.Used
            });
        }

        // Stock row status after the import: pending with no stock, "used X of Y" plus leftovers
        // when some were used, otherwise the plain stock count. Leftovers are clamped at zero, so
        // count 5 with 7 used shows 0 left.
        foreach (var uiItem in UserItems)
        {
            if (uiItem.Count <= 0)
            {
                uiItem.Status = Strings.WarehouseStatusPending;
                continue;
            }

            if (uiItem.UsedCount > 0)
            {
                var leftovers = Math.Max(0, uiItem.Count - uiItem.UsedCount);
                uiItem.Status = $"{string.Format(Strings.WarehouseStatusUsedPartFormat, uiItem.UsedCount, uiItem.Count)} {string.Format(Strings.WarehouseStatusLeftoversFormat, leftovers)}";
            }
            else
            {
                uiItem.Status = string.Format(Strings.WarehouseStatusStockPieceFormat, uiItem.Count);
            }
        }

        // Each statistic is a count followed by the pieces unit; these properties are only written
        // here.
        StatUserUsed = $"{usedCount} {Strings.WarehousePiecesUnit}";
        StatDynamicReused = $"{reusedCount} {Strings.WarehousePiecesUnit}";
        StatScrapped = $"{scrappedCount} {Strings.WarehousePiecesUnit}";
    }

    /// <summary>
    /// Reduces a block note to user-facing text. If the note has a bar, the text after the first
    /// bar is returned when it is non-blank and free of markers. Otherwise only the text before the
    /// bar is kept and processed further. For example, "A | B" gives "B", and "X; Y, Z / W" gives
    /// "X; Y; Z; W".
    /// </summary>
    private static string CleanDisplayNote(string rawNote)
    {
        if (string.IsNullOrWhiteSpace(rawNote))
        {
            return string.Empty;
        }

        // Only the first bar splits the note; any later bars stay inside the user part.
        if (rawNote.Contains('|'))
        {
            var sep = rawNote.IndexOf('|');
            var userPart = rawNote[(sep + 1)..].Trim();
            if (!string.IsNullOrWhiteSpace(userPart) && !UserNoteMarker.IsMatch(userPart))
            {
                return userPart;
            }

            rawNote = rawNote[..sep].Trim();
        }

        // Splits on semicolons and slashes alike. A part that holds a marker anywhere is dropped
        // whole, and blank parts are skipped.
        var parts = Regex.Split(rawNote, @"[;/]");
        var cleanedParts = new List<string>();

        foreach (var part in parts)
        {
            var trimmedPart = part.Trim();
            if (string.IsNullOrEmpty(trimmedPart))
            {
                continue;
            }

            if (UserNoteMarker.IsMatch(trimmedPart))
            {
                continue;
            }

            // A comma-separated part contributes each non-empty trimmed piece as its own entry. A
            // part without commas is kept as a single entry.
            var subParts = trimmedPart.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (subParts.Length > 1)
            {
                var uniqueSubParts = subParts
                    .Where(subPart => !UserNoteMarker.IsMatch(subPart))
                    .ToList();
                if (uniqueSubParts.Count > 0)
                {
                    cleanedParts.AddRange(uniqueSubParts);
                }
            }
            else
            {
                cleanedParts.Add(trimmedPart);
            }
        }

        // Returns an empty string rather than null when nothing survives. This lets
        // BuildProjectSpec treat a missing note and a stripped note the same way.
        return cleanedParts.Count > 0 ? string.Join("; ", cleanedParts) : string.Empty;
    }

    /// <summary>
    /// Merges the cleaned notes of one specification group. Blank notes are dropped, and notes that
    /// match after trimming (ignoring case) are merged; a repeated note is shown once with its
    /// count through the repeat format. The first spelling is kept and groups follow first
    /// appearance, so ["cut", "Cut ", "x"] gives cut×2 and x. The result carries the
    /// material-quantity prefix, or is null when nothing is left.
    /// </summary>
    private static string? CleanNoteParts(IEnumerable<string> parts)
    {
        var cleaned = parts
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .GroupBy(part => part.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Count() <= 1
                ? group.First().Trim()
                : string.Format(Strings.WarehouseNoteRepeatFormat, group.First().Trim(), group.Count()))
            .ToList();

        return cleaned.Count > 0 ? $"{Strings.WarehouseMaterialQuantityPrefix}{string.Join("; ", cleaned)}" : null;
    }

    /// <summary>
    /// Builds rows for bed rebar, angle lintels, seismic belt rebar, stirrups, belt concrete and
    /// the mortar or foam, all from the RebarLayoutGenerator summary. As a side effect it rewrites
    /// StructuralMaterialsSummaryBanner, which also shows the block volume and prices passed in by
    /// the caller. Missing structural settings are replaced with defaults, so the method does not
    /// depend on them being set.
    /// </summary>
    private List<ProjectSpecificationItem> BuildStructuralNoteItems(ProjectDocument project, double materialsTotalVolume, double materialsTotalCost, double materialsTotalVat)
    {
        var notes = new List<ProjectSpecificationItem>();
        var structural = project.StructuralSettings ?? new ProjectStructuralSettings();
        var summary = RebarLayoutGenerator.GenerateProjectRebar(project);

        // Rows for linear materials appear only above 0.1 metres, so rounding residue does not
        // create a row.
        if (summary.BedRebarTotalMeters > 0.1)
        {
            var isComposite = structural.HorizontalRebarKind == RebarMaterialKind.FiberglassComposite ||
                              structural.HorizontalRebarKind == RebarMaterialKind.BasaltComposite;
            // Piece count is the total metres divided by 50 for composite bars and by 6 for steel,
            // rounded up and at least 1. For example, 130 m gives 22 for steel and 3 for
            // composite.
            var quantity = isComposite
                ? Math.Max(1, (int)Math.Ceiling(summary.BedRebarTotalMeters / 50.0))
                : Math.Max(1, (int)Math.Ceiling(summary.BedRebarTotalMeters / 6.0));
            var barText = isComposite
                ? $"{Strings.WarehouseRebarCompositePrefix}{summary.BedRebarTotalMeters:F1}{Strings.WarehouseRebarLengthSuffix}"
                : $"{Strings.WarehouseRebarSteelPrefix}{summary.BedRebarTotalMeters:F1}{Strings.WarehouseRebarLengthSuffix}";

            // The groove text is appended to the rebar note only when some groove cutting was
            // computed.
            var groovesText = summary.GrooveCuttingTotalMeters > 0
                ? $"   |   Rresopy{summary.GrooveCuttingTotalMeters:F1} п.м (Д=80, Гл=30)"
                : "";

            notes.Add(new ProjectSpecificationItem
            {
                BlockName = $"🔧 {Strings.WarehouseNoteRebarPrefix}{structural.HorizontalRebarName}",
                Quantity = quantity,
                Volume = 0,
                Note = $"Piece: {barText}   |   {Strings.WarehouseFieldTotal}: {summary.BedRebarTotalWeightKg:F2}{Strings.UnitKg}{groovesText}"
            });
        }

        // The angle lintel row needs both a positive lintel count and more than 0.1 metres of
        // angle.
        if (summary.SteelAngleLintelsCount > 0 && summary.SteelAngleTotalMeters > 0.1)
        {
            notes.Add(new ProjectSpecificationItem
            {
                BlockName = $"🔧 {Strings.SpecRowLintelAnglePrefix}{summary.SteelAngleProfileName}",
                Quantity = summary.SteelAngleLintelsCount,
                Volume = 0,
                Note = $"{Strings.WarehouseNoteLintelCountPrefix}{summary.SteelAngleLintelsCount}{Strings.WarehousePiecesUnitSuffix}   |   {Strings.WarehouseFieldTotal}: {summary.SteelAngleTotalMeters:F1}{Strings.UnitMeter} ({summary.SteelAngleTotalWeightKg:F2}{Strings.UnitKg})"
            });
        }

        // Belt rows exist only while the seismic belt is enabled. Stirrups and concrete are nested
        // here, so they never appear without the belt rebar row.
        if (structural.EnableSeismicBeltInUBlocks && summary.BeltMainRebarTotalMeters > 0.1)
        {
            // Belt bars are counted as total metres divided by 6, rounded up and at least 1, so 13
            // m gives 3.
            var beltQuantity = Math.Max(1, (int)Math.Ceiling(summary.BeltMainRebarTotalMeters / 6.0));
            notes.Add(new ProjectSpecificationItem
            {
                BlockName = $"🛡️ {Strings.WarehouseNoteBeltRebarPrefix}{structural.BeltRebarName}",
                Quantity = beltQuantity,
                Volume = 0,
                Note = $"Общая длина: {summary.BeltMainRebarTotalMeters:F1} п.м   |   Расчетный вес: {summary.BeltMainRebarWeightKg:F2} кг"
            });

            if (summary.BeltStirrupCount > 0)
            {
                notes.Add(new ProjectSpecificationItem
                {
                    BlockName = $"🛡️ Хомуты (Ø{structural.BeltStirrupDiameterMm:F0} А-I)",
                    Quantity = summary.BeltStirrupCount,
                    Volume = 0,
                    Note = $"Шаг: {structural.BeltStirrupStepMm:F0} мм   |   Общая длина: {summary.BeltStirrupTotalMeters:F1} п.м   |   Расчетный вес: {summary.BeltStirrupWeightKg:F2} кг"
                });
            }

            // The concrete row carries its volume, so it adds to the structural section's volume
            // total. The note's weight is volume × 2.4 × 1000; for example, 0.5 m³ shows 1200.0
            // kg.
            if (summary.SeismicBeltConcreteVolumeM3 > 0.01)
            {
                notes.Add(new ProjectSpecificationItem
                {
                    BlockName = $"🔘 Бетон {structural.BeltConcreteClass}",
                    Quantity = 1,
                    Volume = summary.SeismicBeltConcreteVolumeM3,
                    Note = $"Объем бетона: {summary.SeismicBeltConcreteVolumeM3:F5} м³   |   Расчетный вес: {summary.SeismicBeltConcreteVolumeM3 * 2.4 * 1000.0:F1} кг"
                });
            }
        }

        // The foam row is used only for the foam joint type with a positive can count. In every
        // other case, including foam with zero cans, the mortar row is added when there are bags.
        if (structural.JointType == MortarJointType.PolyurethaneFoam && summary.PolyurethaneFoamCans > 0)
        {
            notes.Add(new ProjectSpecificationItem
            {
                BlockName = $"🔨 {Strings.WarehouseNoteMortarPrefix}{structural.MortarName}",
                Quantity = summary.PolyurethaneFoamCans,
                Volume = 0,
                Note = $"Норматив баллонов: {summary.TotalJointAreaM2:F1} м² (ровно 2 м² на баллон)"
            });
        }
        else if (summary.MortarBags25Kg > 0)
        {
            notes.Add(new ProjectSpecificationItem
            {
                BlockName = $"🔨 {Strings.WarehouseNoteMortarPrefix}{structural.MortarName}",
                Quantity = summary.MortarBags25Kg,
                Volume = 0,
                Note = $"Расчетный вес раствора: {summary.MortarTotalKg:F1} кг   |   Общая площадь швов: {summary.TotalJointAreaM2:F1} м²"
            });
        }

        // The banner weight adds bed rebar, belt rebar and stirrups only; angle lintels and
        // concrete are not included.
        var totalStructuralWeightKg = summary.BedRebarTotalWeightKg + summary.BeltMainRebarWeightKg + summary.BeltStirrupWeightKg;
        var mortarBanner = structural.JointType != MortarJointType.PolyurethaneFoam
            ? $"{summary.MortarBags25Kg}{Strings.WarehouseMortarCountSuffixBags} ({summary.MortarTotalKg:F0}{Strings.WarehouseMortarKgSuffix})"
            : $"{summary.PolyurethaneFoamCans}{Strings.WarehouseMortarCountSuffixCans}";
        // The price part is empty when the material cost is zero or negative. When VAT is
        // included, the VAT amount is shown next to the cost.
        var priceBanner = materialsTotalCost <= 0
            ? string.Empty
            : PricingSettings.IsVatIncluded
                ? $"{Strings.WarehousePricePrefix}{PricingSettings.FormatMoney(materialsTotalCost)}{Strings.WarehouseVatIncludedPrefix}{PricingSettings.FormatMoney(materialsTotalVat)}{Strings.WarehouseVatIncludedSuffix}"
                : $"{Strings.WarehousePricePrefix}{PricingSettings.FormatMoney(materialsTotalCost)}{Strings.WarehouseBannerSuffix}";
        // Joins the block volume, the optional price, the structural weight, the bed and belt
        // rebar lengths, the belt concrete class and volume, and the mortar or foam amount into
        // one line.
        StructuralMaterialsSummaryBanner =
            $"{Strings.WarehouseBannerBlocksPrefix}{materialsTotalVolume:F5}{Strings.WarehouseBannerVolumeSuffix}{priceBanner}" +
            $"{Strings.WarehouseBannerSectionSeparator}{Strings.WarehouseStructuralBannerPrefix}{totalStructuralWeightKg:F1} {Strings.UnitKg}" +
            $"{Strings.WarehouseBannerBedRebarPrefix}{summary.BedRebarTotalMeters:F0}{Strings.WarehouseBannerBeltRebarPrefix}{summary.BeltMainRebarTotalMeters:F0}{Strings.WarehouseBannerRebarSuffix}" +
            $"{Strings.WarehouseBannerConcretePrefix}{structural.BeltConcreteClass}{Strings.WarehouseBannerConcreteSeparator}{summary.SeismicBeltConcreteVolumeM3:F5}{Strings.UnitM3}" +
            $" / {Strings.WarehouseMortarLabel}: {mortarBanner}";

        return notes;
    }

    /// <summary>
    /// Changing the value rebuilds the specification from the last loaded project. SetProperty
    /// returns false for an unchanged value, so setting the same value does not reload. Before any
    /// load, _currentProject is null, and the load takes its empty-project path.
    /// </summary>
    public bool SplitSpecificationByPlanes
    {
        get => _splitSpecificationByPlanes;
        set
        {
            if (SetProperty(ref _splitSpecificationByPlanes, value))
            {
                LoadProjectSpecification(_currentProject);
            }
        }
    }

    private bool _splitSpecificationByPlanes;
    private ProjectDocument? _currentProject;

    /// <summary>
    /// Reloads everything for a project in a fixed order: it remembers the project, syncs user
    /// stock with the catalog, clears both specification lists, and shows the no-data state for a
    /// null project or one without blocks. Otherwise it resolves links, may rebuild offcuts, then
    /// builds material and structural rows and fills ProjectSpecification.
    /// </summary>
    public void LoadProjectSpecification(ProjectDocument currentProject)
    {
        _currentProject = currentProject;
        SyncUserItemsWithCatalog();
        ProjectSpecification.Clear();
        _fullProjectSpec.Clear();
        if (currentProject == null || currentProject.Blocks == null || currentProject.Blocks.Count == 0)
        {
            CurrentProjectName = Strings.WarehouseNoData;
            StructuralMaterialsSummaryBanner = Strings.WarehouseStructuralBannerEmpty;
            return;
        }
        
        // Links are resolved before any block is read, because the plane resolution and the offcut
        // rebuild below read the project's blocks, lines and planes.
        currentProject.ResolveLinks();
        
        CurrentProjectName = string.IsNullOrWhiteSpace(currentProject.ProjectName) ? Strings.WarehouseNoData : currentProject.ProjectName;

        // Before rebuilding, blocks whose note looks like an offcut are marked IsOffcut when they
        // are not flagged and not tied to a warehouse item. This changes the project's own blocks.
        var needsSync = EnsureOffcutEntriesForProject(currentProject.Blocks);
        if (needsSync)
        {
            foreach (var block in currentProject.Blocks)
            {
                if (!block.IsOffcut && !block.WarehouseItemId.HasValue && LooksLikeOffcut(block.Note))
                {
                    block.IsOffcut = true;
                }
            }

            // A temporary warehouse receives the user stock first, then rebuilds dynamic offcuts
            // from the placed blocks, and its state is read back. Reversing the export and the
            // rebuild would leave user stock out of the rebuild. Skipping the import would leave
            // ProjectOffcuts and the statistics stale.
            var tempWarehouse = new ProjectWarehouse();
            ExportToCoreWarehouse(tempWarehouse);
            tempWarehouse.RebuildDynamicOffcutsFromFinalBlocks(currentProject.Blocks, currentProject);
            ImportFromCoreWarehouse(tempWarehouse);
        }

        var catalogService = BlockCatalogService.Instance;

        var materialsSpec = BuildProjectSpec(currentProject.Blocks, catalogService);

        // Totals are summed from the rows: volume is rounded to 3 decimals, and cost and VAT to 2.
        var totalQuantity = materialsSpec.Sum(x => x.Quantity);
        var totalVolume = Math.Round(materialsSpec.Sum(x => x.Volume), 3);
        var materialsTotalCost = Math.Round(materialsSpec.Sum(x => x.TotalCost), 2);
        var materialsTotalVat = Math.Round(materialsSpec.Sum(x => x.VatAmount), 2);

        // Structural rows are built after the material totals because their banner prints those
        // totals.
        var structuralNoteItems = BuildStructuralNoteItems(currentProject, totalVolume, materialsTotalCost, materialsTotalVat);

        _fullProjectSpec.AddRange(materialsSpec);
        _fullProjectSpec.AddRange(structuralNoteItems);

        // The VAT clause appears in the grand-total note only when there is a price and VAT is
        // included.
        var vatBanner = materialsTotalCost > 0 && PricingSettings.IsVatIncluded
            ? $" (в т.ч. НДС {PricingSettings.VatRatePercent:F0}% = {PricingSettings.FormatMoney(materialsTotalVat)}{Strings.WarehouseBannerSuffix})"
            : string.Empty;

        // The grand-total row is flagged as a section header, so the XML fallback and other
        // readers can tell it apart from material rows.
        var summaryRow = new ProjectSpecificationItem
        {
            BlockName = Strings.WarehouseGrandTotalRow,
            Quantity = totalQuantity,
            Volume = totalVolume,
            TotalCost = materialsTotalCost,
            VatAmount = materialsTotalVat,
            Note = materialsTotalCost > 0
                ? $"{Strings.WarehouseItogoSumNote}{PricingSettings.FormatMoney(materialsTotalCost)}{Strings.WarehouseBannerSuffix}{vatBanner}, {totalQuantity}{Strings.WarehousePiecesUnitSuffix} / {totalVolume:F3}{Strings.UnitM3}"
                : Strings.WarehouseGrandTotalNoPrice,
            IsSectionHeader = true
        };

        // Flat layout: all material rows, then the grand total only if there are materials, then a
        // structural header with summed quantity and volume followed by the structural rows.
        if (!SplitSpecificationByPlanes)
        {
            foreach (var item in materialsSpec)
            {
                ProjectSpecification.Add(item);
            }

            if (materialsSpec.Count > 0)
            {
                ProjectSpecification.Add(summaryRow);
            }

            if (structuralNoteItems.Count > 0)
            {
                ProjectSpecification.Add(new ProjectSpecificationItem
                {
                    BlockName = Strings.WarehouseStructuralSectionTitle,
                    Quantity = structuralNoteItems.Sum(x => x.Quantity),
                    Volume = Math.Round(structuralNoteItems.Sum(x => x.Volume), 3),
                    Note = Strings.WarehouseStructuralSectionNote,
                    IsSectionHeader = true
                });

                foreach (var noteItem in structuralNoteItems)
                {
                    ProjectSpecification.Add(noteItem);
                }
            }

            return;
        }

        // Группируем материалы по плоскостям
        var activePlane = currentProject.GetActivePlane();
        // Blocks that cannot be placed fall back to the first plane, or to the active plane when
        // the project has no planes.
        var fallbackPlaneId = currentProject.Planes.FirstOrDefault()?.Id ?? activePlane.Id;
        var planesDict = currentProject.Planes.ToDictionary(p => p.Id);
        var validPlaneIds = planesDict.Keys.ToHashSet();

        // Project lines are indexed first and contour lines after. A contour line with the same id
        // replaces the project entry, and null lines are skipped.
        var linesMap = new Dictionary<Guid, LineModel>();
        if (currentProject.Lines != null)
        {
            foreach (var l in currentProject.Lines)
            {
                if (l != null) linesMap[l.Id] = l;
            }
        }
        if (currentProject.Contours != null)
        {
            foreach (var contour in currentProject.Contours)
            {
                if (contour.Lines != null)
                {
                    foreach (var l in contour.Lines)
                    {
                        if (l != null) linesMap[l.Id] = l;
                    }
                }
            }
        }

        // Sections follow plane elevation from lowest to highest.
        var orderedPlanes = currentProject.Planes.OrderBy(p => p.ElevationZ).ToList();

        foreach (var plane in orderedPlanes)
        {
            // Отбираем блоки, принадлежащие текущей плоскости
            var planeBlocks = currentProject.Blocks.Where(b => 
                DaltaZo.Services.Export.DrawingPdfService.ResolveBlockPlaneId(b, currentProject, linesMap, validPlaneIds, fallbackPlaneId) == plane.Id).ToList();

            // Planes with no blocks, or whose blocks are all offcuts, get no header.
            if (planeBlocks.Count == 0) continue;

            var planeGroups = BuildProjectSpec(planeBlocks, catalogService);
            if (planeGroups.Count == 0) continue;

            // Подсчитываем суммарные итоги плоскости для заголовка
            var planeTotalQuantity = planeGroups.Sum(x => x.Quantity);
            var planeTotalVolume = Math.Round(planeGroups.Sum(x => x.Volume), 3);
            var planeTotalCost = Math.Round(planeGroups.Sum(x => x.TotalCost), 2);
            var planeTotalVat = Math.Round(planeGroups.Sum(x => x.VatAmount), 2);
            var planePriceText = planeTotalCost <= 0
                ? string.Empty
                : PricingSettings.IsVatIncluded
                    ? $"{Strings.WarehousePlanePricePrefix}{PricingSettings.FormatMoney(planeTotalCost)}{Strings.WarehouseVatIncludedPrefix}{PricingSettings.FormatMoney(planeTotalVat)}{Strings.WarehouseVatIncludedSuffix}"
                    : $"{Strings.WarehousePlanePricePrefix}{PricingSettings.FormatMoney(planeTotalCost)}{Strings.WarehouseBannerSuffix}";

            ProjectSpecification.Add(new ProjectSpecificationItem
            {
                BlockName = Strings.WarehousePlanePrefix + plane.DisplayTitle,
                Quantity = planeTotalQuantity,
                Volume = planeTotalVolume,
                TotalCost = planeTotalCost,
                VatAmount = planeTotalVat,
                Note = $"{Strings.WarehousePlaneTotalBlocks}: {planeTotalQuantity}шт / {planeTotalVolume:F3}{Strings.UnitM3}{planePriceText}",
                IsSectionHeader = true
            });

            foreach (var groupItem in planeGroups)
            {
                ProjectSpecification.Add(groupItem);
            }
        }

        // After the plane sections, the grand total and structural section are added as in the
        // flat layout. The grand total comes from materialsSpec, which is built from all blocks
        // rather than from the plane sections.
        if (materialsSpec.Count > 0)
        {
            ProjectSpecification.Add(summaryRow);
        }

        if (structuralNoteItems.Count > 0)
        {
            ProjectSpecification.Add(new ProjectSpecificationItem
            {
                BlockName = Strings.WarehouseStructuralSectionTitle,
                Quantity = structuralNoteItems.Sum(x => x.Quantity),
                Volume = Math.Round(structuralNoteItems.Sum(x => x.Volume), 3),
                Note = Strings.WarehouseStructuralSectionNote,
                IsSectionHeader = true
            });

            foreach (var noteItem in structuralNoteItems)
            {
                ProjectSpecification.Add(noteItem);
            }
        }
    }

    /// <summary>
    /// Asks for an offcut rebuild when any unflagged block has a note that looks like an offcut, or
    /// when offcuts exist in the project but the offcut list is still empty.
    /// </summary>
    private bool EnsureOffcutEntriesForProject(IList<BlockModel> blocks)
    {
        if (blocks.Any(b => !b.IsOffcut && LooksLikeOffcut(b.Note)))
        {
            return true;
        }

        if (ProjectOffcuts.Count == 0 && blocks.Any(b => b.IsOffcut))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Finds offcut-like notes by case-insensitive substring search for six localized keywords
    /// (Russian and English). Null or blank notes never match.
    /// </summary>
    private static bool LooksLikeOffcut(string? note)
    {
        if (string.IsNullOrWhiteSpace(note))
        {
            return false;
        }

        return note.Contains(Strings.WarehouseHeuristicOffcutRu, StringComparison.OrdinalIgnoreCase)
               || note.Contains(Strings.WarehouseHeuristicKeylockRu, StringComparison.OrdinalIgnoreCase)
               || note.Contains(Strings.WarehouseHeuristicScrapRu, StringComparison.OrdinalIgnoreCase)
               || note.Contains(Strings.WarehouseHeuristicDynamicRu, StringComparison.OrdinalIgnoreCase)
               || note.Contains(Strings.WarehouseHeuristicOffcutEn, StringComparison.OrdinalIgnoreCase)
               || note.Contains(Strings.WarehouseHeuristicScrapEn, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Turns blocks into grouped specification rows. Offcuts are left out, whether flagged or
    /// detected from the note. Each block gets rounded sizes, with wall thickness and course height
    /// as defaults, and length 0 when not positive. It is then matched to the catalog, with a
    /// fallback to the smallest regular item for plain regular blocks. Without a match the unit
    /// price is 0 and pricing is per cubic metre.
    /// </summary>
    private static List<ProjectSpecificationItem> BuildProjectSpec(IEnumerable<BlockModel> blocks, BlockCatalogService catalogService)
    {
        var grouped = blocks
            .Where(b => !b.IsOffcut && !LooksLikeOffcut(b.Note))
            .Select(b =>
            {
                var width = Math.Round(b.Width > 0 ? b.Width : ProjectConstants.DefaultWallThickness);
                var height = Math.Round(b.Height > 0 ? b.Height : ProjectConstants.CourseHeight);
                var length = Math.Round(b.Length > 0 ? b.Length : 0);
                var isFromStock = b.WarehouseItemId.HasValue;
                // The cleaned note goes into the tuple so that CleanNoteParts can merge the
                // comments of each group later.
                var cleanNote = CleanDisplayNote(b.Note);

                var match = catalogService.MatchBlockModel(b);
                if (match == null && !b.IsReinforced && b.Shape == BlockShapeType.Regular)
                {
                    match = catalogService.ResolveSmallestRegularCatalogItem(b.BlockSystem, width, b.Role, length, height).Item1;
                }

                double unitPrice = match?.Price ?? 0;
                var pricingMode = match?.PricingMode ?? BlockPricingMode.PerCubicMeter;

                if (b.IsRalmebex)
                {
                    // The orderable catalog length is used as the row's standard length; the
                    // block's own length is kept as the actual length for the cut list.
                    double catLength = ProjectWarehouse.ResolveOrderableCatalogLength(b, length);
                    // A RALMEBEX block counts as rotated when its width is within 1 of RalmebexCourseHeight
                    // and its height differs from it by more than 1. In that case the listed
                    // height is the course height and the listed width is the block's height. A
                    // catalog match overrides both with the catalog sizes.
                    bool enforceRotatedBlock = Math.Abs(width - ProjectConstants.RalmebexCourseHeight) < 1.0
                                               && height > 0
                                               && Math.Abs(height - ProjectConstants.RalmebexCourseHeight) > 1.0;
                    double catHeight = match != null
                        ? Math.Round(match.Height)
                        : enforceRotatedBlock
                            ? Math.Round(ProjectConstants.RalmebexCourseHeight)
                            : Math.Round(height > 0 ? height : ProjectConstants.RalmebexCourseHeight);
                    double catWidth = match != null
                        ? Math.Round(match.Width)
                        : enforceRotatedBlock
                            ? Math.Round(height)
                            : Math.Round(width > 0 ? width : 200);
                    // A block is a U-belt either by role or because its catalog match has a U
                    // channel.
                    bool isUBelt = b.Role == BlockRole.UShapeBelt || (match?.HasUChannel ?? false);
                    // Prefix precedence: the block's custom prefix, then the catalog prefix, then
                    // reinforced, U-belt or the default unit text.
                    var prefix = !string.IsNullOrWhiteSpace(b.CustomMarkPrefix)
                        ? b.CustomMarkPrefix
                        : match != null && !string.IsNullOrWhiteSpace(match.MarkPrefix)
                            ? match.MarkPrefix
                            : b.IsReinforced
                                ? Strings.WarehouseRalmebexUnitReinforced
                                : isUBelt
                                    ? Strings.WarehouseRalmebexUnitUBelt
                                    : Strings.SaveUnit;

                    // Rows in this branch are named length×height×width and sorted in categories
                    // 10 to 12, after every other block. Role is reduced to U-belt or wall and
                    // shape to regular, so such blocks group by name and size only.
                    return (
                        BlockName: $"{prefix} {catLength:F0}×{catHeight:F0}×{catWidth:F0}",
                        Width: catWidth,
                        Height: catHeight,
                        StandardLength: catLength,
                        ActualLength: length,
                        IsFromUserStock: isFromStock,
                        SortCategory: isUBelt ? 11 : (b.IsReinforced ? 12 : 10),
                        Role: isUBelt ? BlockRole.UShapeBelt : BlockRole.Wall,
                        Shape: BlockShapeType.Regular,
                        UnitPrice: unitPrice,
                        PricingMode: pricingMode,
                        UserComment: cleanNote
                    );
                }
                else
                {
                    // Without a catalog match, the prefix is picked from role, reinforcement and
                    // corner shape. For roles other than Standard and U-belt, a plain regular
                    // shape keeps the default prefix.
                    double standardLength = ProjectWarehouse.ResolveOrderableCatalogLength(b, length);
                    var prefix = Strings.WarehouseDefaultUnitPrefix;
                    if (match != null)
                    {
                        prefix = !string.IsNullOrWhiteSpace(b.CustomMarkPrefix)
                            ? b.CustomMarkPrefix
                            : !string.IsNullOrWhiteSpace(match.MarkPrefix) ? match.MarkPrefix : Strings.WarehouseDefaultUnitPrefix;
                    }
                    else
                    {
                        prefix = Strings.WarehouseDefaultUnitPrefix;
                        if (!string.IsNullOrWhiteSpace(b.CustomMarkPrefix))
                        {
                            prefix = b.CustomMarkPrefix;
                        }
                        else if (b.Role == BlockRole.UShapeBelt)
                        {
                            if (b.IsReinforced)
                                prefix = Strings.WarehouseUnitUReinforced;
                            else if (b.Shape == BlockShapeType.CornerLeft)
                                prefix = Strings.WarehouseUnitUCornerLeft;
                            else if (b.Shape == BlockShapeType.CornerRight)
                                prefix = Strings.WarehouseUnitUCornerRight;
                            else
                                prefix = Strings.WarehouseUnitUBelt;
                        }
                        else if (b.Role == BlockRole.Standard)
                        {
                            if (b.IsReinforced)
                                prefix = Strings.WarehouseUnitReinforced;
                            else if (b.Shape == BlockShapeType.CornerLeft)
                                prefix = Strings.WarehouseUnitCornerLeft;
                            else if (b.Shape == BlockShapeType.CornerRight)
                                prefix = Strings.WarehouseUnitCornerRight;
                            else
                                prefix = Strings.WarehouseUnitWall;
                        }
                        else
                        {
                            if (b.IsReinforced)
                                prefix = Strings.WarehouseUnitReinforced;
                            else if (b.Shape == BlockShapeType.CornerLeft)
                                prefix = Strings.WarehouseUnitJamb;
                            else if (b.Shape == BlockShapeType.CornerRight)
                                prefix = Strings.WarehouseUnitJambRight;
                        }
                    }

                    // A corner shape gives category 4 whatever the role; otherwise Standard is 1,
                    // Wall 2, U-belt 3 and anything else 5.
                    int sortCategory = b.Shape == BlockShapeType.CornerLeft || b.Shape == BlockShapeType.CornerRight ? 4 :
                                       b.Role == BlockRole.Standard ? 1 :
                                       b.Role == BlockRole.Wall ? 2 :
                                       b.Role == BlockRole.UShapeBelt ? 3 : 5;

                    // Rows in this branch are named width×height×length, using the standard length
                    // rather than the cut length.
                    return (
                        BlockName: $"{prefix}{width:F0}×{height:F0}×{standardLength:F0}",
                        Width: width,
                        Height: height,
                        StandardLength: standardLength,
                        ActualLength: length,
                        IsFromUserStock: isFromStock,
                        SortCategory: sortCategory,
                        Role: b.Role,
                        Shape: b.Shape,
                        UnitPrice: unitPrice,
                        PricingMode: pricingMode,
                        UserComment: cleanNote
                    );
                }
            })
            .GroupBy(x => (x.BlockName, x.Width, x.Height, x.StandardLength, x.SortCategory, x.Role, x.Shape, x.UnitPrice, x.PricingMode))
            .OrderBy(g => g.Key.SortCategory)
            .ThenBy(g => g.Key.StandardLength)
            .ThenBy(g => g.Key.Width)
            .Select(g =>
            {
                // Groups share name, sizes, sort category, role, shape, unit price and pricing
                // mode. The same block at two prices gives two rows. Actual lengths and comments
                // are not part of the key. Rows are ordered by category, then standard length,
                // then width.
                var quantity = g.Count();
                var fromStockCount = g.Count(x => x.IsFromUserStock);
                // Volume uses the standard length, so cut blocks count as whole ones. For example,
                // ten 600×300×200 blocks give 0.6 × 0.3 × 0.2 × 10 = 0.36, rounded to 3 decimals.
                var volume = Math.Round(g.Key.StandardLength / 1000.0 * (g.Key.Width / 1000.0) * (g.Key.Height / 1000.0) * quantity, 3);
                var unitPrice = Math.Round(g.Key.UnitPrice, 2);
                var pricingMode = g.Key.PricingMode;
                // The pricing unit label is shown only for a positive price.
                var pricingUnitText = unitPrice > 0
                    ? pricingMode == BlockPricingMode.PerPiece ? Strings.UnitPerPiece : Strings.UnitPerM3
                    : string.Empty;
                // Per-piece pricing multiplies quantity by unit price; otherwise the rounded
                // volume is multiplied by it. For example, 0.36 at 5000 gives 1800.00. A zero or
                // negative price gives zero cost.
                var totalCost = unitPrice <= 0
                    ? 0
                    : pricingMode == BlockPricingMode.PerPiece
                        ? Math.Round(quantity * unitPrice, 2)
                        : Math.Round(volume * unitPrice, 2);
                var vatAmount = PricingSettings.CalculateIncludedVat(totalCost);

                // Lists the blocks more than 0.5 shorter than the standard length, grouped by
                // actual length in ascending order. For example, with standard 600, two pieces of
                // 300 and one of 450 give two entries: 300 first, then 450.
                var cutLengths = g
                    .Where(x => x.ActualLength < g.Key.StandardLength - 0.5)
                    .GroupBy(x => x.ActualLength)
                    .OrderBy(x => x.Key)
                    .Select(x => $"{x.Count()}{Strings.WarehouseCutCountSeparator}{x.Key}{Strings.WarehouseCutLengthSuffix}")
                    .ToList();

                // Note order is the from-stock count, then the cut lengths, then merged user
                // comments, joined with "; ".
                var noteParts = new List<string>();
                if (fromStockCount > 0)
                {
                    noteParts.Add($"{Strings.WarehouseStockDetailFromStockPrefix}{fromStockCount} {Strings.WarehousePiecesUnit}");
                }

                if (cutLengths.Count != 0)
                {
                    noteParts.Add(Strings.WarehouseCutLengthsPrefix + string.Join(Strings.WarehouseCutLengthsSeparator, cutLengths));
                }

                var userComments = CleanNoteParts(g.Select(x => x.UserComment));
                if (!string.IsNullOrEmpty(userComments))
                {
                    noteParts.Add(userComments);
                }

                return new ProjectSpecificationItem
                {
                    BlockName = g.Key.BlockName,
                    Quantity = quantity,
                    Volume = volume,
                    UnitPrice = unitPrice,
                    PricingUnitText = pricingUnitText,
                    TotalCost = totalCost,
                    VatAmount = vatAmount,
                    Note = string.Join("; ", noteParts)
                };
            })
            .ToList();

        return grouped;
    }
    
    /// <summary>
    /// Exports the displayed specification, including plane and total headers. An empty list shows
    /// a message instead of a dialog.
    /// </summary>
    [RelayCommand]
    private void ExportSpecificationToPdf()
    {
        if (ProjectSpecification.Count == 0)
        {
            ShowNoSpecificationMessage();
            return;
        }

        var fileName = GetSafeExportBaseName();
        
        var dialog = new SaveFileDialog
        {
            Filter = Strings.WarehouseExportPdfFilter,
            DefaultExt = Strings.FileExtensionPdfDot,
            FileName = Strings.WarehouseExportFilePrefix + fileName + Strings.FileExtensionPdfDot
        };

        // ShowDialog returns a nullable bool, and only true continues. Errors from writing or
        // opening the file are reported in one message.
        if (dialog.ShowDialog() == true)
        {
            try
            {
                PdfExportService.ExportSpecificationToPdf(dialog.FileName, ProjectSpecification, CurrentProjectName);
                OpenExportedFile(dialog.FileName);
            }
            catch (Exception ex)
            {
                ShowExportError(Strings.WarehouseDialogTitlePdf, ex.Message);
            }
        }
    }

    /// <summary>
    /// Same flow as the PDF export, writing the displayed specification to an .xlsx file.
    /// </summary>
    [RelayCommand]
    private void ExportSpecificationToExcel()
    {
        if (ProjectSpecification.Count == 0)
        {
            ShowNoSpecificationMessage();
            return;
        }

        var fileName = GetSafeExportBaseName();
        
        var dialog = new SaveFileDialog
        {
            Filter = Strings.WarehouseExportExcelFilter,
            DefaultExt = Strings.WarehouseExportXlsxDefaultExt,
            FileName = Strings.WarehouseExportFilePrefix + fileName + Strings.WarehouseExportXlsxDefaultExt
        };

        if (dialog.ShowDialog() == true)
        {
            try
            {
                ExcelExportService.ExportSpecificationToExcel(dialog.FileName, ProjectSpecification, CurrentProjectName);
                OpenExportedFile(dialog.FileName);
            }
            catch (Exception ex)
            {
                ShowExportError(Strings.WarehouseDialogTitleExcel, ex.Message);
            }
        }
    }

    [RelayCommand]
    private void ExportSpecificationToXml()
    {
        // The XML export prefers the flat material and structural rows from the last load, which
        // have no plane headers or grand total. Otherwise it uses the displayed rows minus all
        // section headers.
        var materialsSpec = _fullProjectSpec.Count > 0
            ? _fullProjectSpec
            : ProjectSpecification.Where(item => !item.IsSectionHeader).ToList();

        if (materialsSpec.Count == 0)
        {
            ShowNoSpecificationMessage();
            return;
        }

        var fileName = GetSafeExportBaseName();

        var dialog = new SaveFileDialog
        {
            Filter = Strings.WarehouseExportXmlFilter,
            DefaultExt = Strings.WarehouseExportXmlDefaultExt,
            FileName = Strings.WarehouseExportFilePrefix + fileName + Strings.WarehouseExportXmlDefaultExt
        };

        if (dialog.ShowDialog() == true)
        {
            try
            {
                XmlExportService.ExportSpecificationToXml(dialog.FileName, materialsSpec, CurrentProjectName);
                OpenExportedFile(dialog.FileName);
            }
            catch (Exception ex)
            {
                ShowExportError(Strings.WarehouseDialogTitleXml, ex.Message);
            }
        }
    }

    /// <summary>
    /// Offcut exports pass the current ProjectOffcuts list, so they reflect the last
    /// ImportFromCoreWarehouse.
    /// </summary>
    [RelayCommand]
    private void ExportOffcutsToPdf()
    {
        if (ProjectOffcuts.Count == 0)
        {
            ShowNoOffcutsMessage();
            return;
        }

        var fileName = GetSafeExportBaseName();
        
        var dialog = new SaveFileDialog
        {
            Filter = Strings.WarehouseExportPdfFilter,
            DefaultExt = Strings.FileExtensionPdfDot,
            FileName = Strings.WarehouseOffcutsFileExportPrefix + fileName + Strings.FileExtensionPdfDot
        };

        if (dialog.ShowDialog() == true)
        {
            try
            {
                PdfExportService.ExportOffcutsToPdf(dialog.FileName, ProjectOffcuts, CurrentProjectName);
                OpenExportedFile(dialog.FileName);
            }
            catch (Exception ex)
            {
                ShowExportError(Strings.WarehouseDialogTitlePdf, ex.Message);
            }
        }
    }

    /// <summary>
    /// Same flow as the offcut PDF export, writing an .xlsx file.
    /// </summary>
    [RelayCommand]
    private void ExportOffcutsToExcel()
    {
        if (ProjectOffcuts.Count == 0)
        {
            ShowNoOffcutsMessage();
            return;
        }

        var fileName = GetSafeExportBaseName();
        
        var dialog = new SaveFileDialog
        {
            Filter = Strings.WarehouseExportExcelFilter,
            DefaultExt = Strings.WarehouseExportXlsxDefaultExt,
            FileName = Strings.WarehouseOffcutsFileExportPrefix + fileName + Strings.WarehouseExportXlsxDefaultExt
        };

        if (dialog.ShowDialog() == true)
        {
            try
            {
                ExcelExportService.ExportOffcutsToExcel(dialog.FileName, ProjectOffcuts, CurrentProjectName);
                OpenExportedFile(dialog.FileName);
            }
            catch (Exception ex)
            {
                ShowExportError(Strings.WarehouseDialogTitleExcel, ex.Message);
            }
        }
    }

    /// <summary>
    /// Same flow as the other offcut exports, writing XML.
    /// </summary>
    [RelayCommand]
    private void ExportOffcutsToXml()
    {
        if (ProjectOffcuts.Count == 0)
        {
            ShowNoOffcutsMessage();
            return;
        }

        var fileName = GetSafeExportBaseName();
        
        var dialog = new SaveFileDialog
        {
            Filter = Strings.WarehouseExportXmlFilter,
            DefaultExt = Strings.WarehouseExportXmlDefaultExt,
            FileName = Strings.WarehouseOffcutsFileExportPrefix + fileName + Strings.WarehouseExportXmlDefaultExt
        };

        if (dialog.ShowDialog() == true)
        {
            try
            {
                XmlExportService.ExportOffcutsToXml(dialog.FileName, ProjectOffcuts, CurrentProjectName);
                OpenExportedFile(dialog.FileName);
            }
            catch (Exception ex)
            {
                ShowExportError(Strings.WarehouseDialogTitleXml, ex.Message);
            }
        }
    }

    /// <summary>
    /// Splits the project name on every character the file system rejects and joins the pieces with
    /// the replacement text. Each invalid character becomes one replacement, so two in a row give
    /// two replacements.
    /// </summary>
    private string GetSafeExportBaseName()
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        return string.Join(Strings.ExportFileNameReplace, 
            CurrentProjectName.Split(invalidChars));
    }

    /// <summary>
    /// UseShellExecute lets the operating system open the file with its associated application. Any
    /// failure propagates to the calling command's catch.
    /// </summary>
    private static void OpenExportedFile(string path)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>
    /// Informational icon with the error title, shown when there is no specification to export.
    /// </summary>
    private static void ShowNoSpecificationMessage()
    {
        MessageBox.Show(Strings.WarehouseNoSpecification, Strings.WarehouseDialogTitleError,
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Same message style as for an empty specification, used when there are no offcuts.
    /// </summary>
    private static void ShowNoOffcutsMessage()
    {
        MessageBox.Show(Strings.WarehouseNoOffcuts, Strings.WarehouseDialogTitleError,
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// The format receives the file type name first and the exception message second.
    /// </summary>
    private static void ShowExportError(string fileTypeName, string details)
    {
        MessageBox.Show(string.Format(Strings.WarehouseExportErrorFormat, fileTypeName, details),
            Strings.MsgTitleExport, MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
