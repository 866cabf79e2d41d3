/*
 * Keeps one observable list of block catalog items in memory, mirrors it to a JSON file in the
 * user's application-data folder, and answers layout questions about which items fit a given wall.
 * The constructor loads the file. Cleanup, import, restore, preset and clear all end by writing
 * the whole list back through ExportCatalogToFile. AreCatalogItemsEquivalent decides what counts
 * as a duplicate, and import, restore and the preset add only items that have no equivalent
 * already present. The selection methods filter enabled items through MatchesWallCrossSection and
 * IsRoleMatch, then rank them by course height, role, restored flag, length mode and length; most
 * of them first turn Ralmebex U-belt requests on walls under 250 into Wall requests. The project
 * methods copy enabled items into a project snapshot and later restore the missing ones from that
 * snapshot and from the placed blocks, binding each block to a catalog item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using DaltaZo.Constants;
using DaltaZo.Models;

namespace DaltaZo.Services;

/// <summary>
/// Manages the central block catalog. Loads, saves, and provides catalog items to project ops.
/// </summary>
public class BlockCatalogService
{
    /// <summary>
    /// The Lazy factory runs on the first read of Instance, so the directory check and the file
    /// read happen then rather than when the type is loaded. The constructor is public as well, and
    /// every instance built through it loads the same default file.
    /// </summary>
    private static readonly Lazy<BlockCatalogService> _instance = new(() => new BlockCatalogService());
    public static BlockCatalogService Instance => _instance.Value;

    /// <summary>
    /// Set once in the constructor. Every load, save, clear, cleanup save and preset save goes to
    /// this one path.
    /// </summary>
    private readonly string _defaultCatalogFilePath;
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.BasicLatin, UnicodeRanges.Cyrillic)
    };
    
    // Underlying observable collection of catalog items
    private readonly ObservableCollection<BlockCatalogItem> _items = new();

    /// <summary>
    /// After construction Items holds whatever the default file contained, or is empty when the
    /// file is missing, unreadable or malformed.
    /// </summary>
    public BlockCatalogService()
    {
        // The folder name comes from ProjectConstants and sits under the roaming application-data
        // folder of the current user.
        var appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ProjectConstants.AppDataFolderName);
        if (!Directory.Exists(appDataFolder))
        {
            Directory.CreateDirectory(appDataFolder);
        }

        // Only the path is built here. The file may still not exist, and LoadFromDefaultFile copes
        // with that.
        _defaultCatalogFilePath = Path.Combine(appDataFolder, ProjectConstants.AppDataCatalogFileName);
        
        // Loading here means Items is filled before any caller can reach the instance. The load
        // can also rewrite the file when cleanup changes something.
        LoadFromDefaultFile();
    }

    /// <summary>
    /// Callers use this path, for example, to show where the catalog is stored. ExportCatalogToFile
    /// can write to any other path.
    /// </summary>
    public string DefaultCatalogFilePath => _defaultCatalogFilePath;

    /// <summary>
    /// This exposes the live collection itself, so views bound to it see every Add, Remove and
    /// Clear. Edits made through it skip the equivalence checks and reach disk only when one of the
    /// saving methods runs.
    /// </summary>
    public ObservableCollection<BlockCatalogItem> Items => _items;

    /// <summary>
    /// Replaces the list only when the file exists and parses to a non-null list. A file holding
    /// the JSON literal null, or one that throws while being read or parsed, leaves the current
    /// items untouched because parsing finishes before Clear runs.
    /// </summary>
    public void LoadFromDefaultFile()
    {
        // On a first run there is no file, so the catalog starts empty until a preset or an import
        // fills it.
        if (!File.Exists(DefaultCatalogFilePath)) return;
        
        try
        {
            var json = File.ReadAllText(DefaultCatalogFilePath);
            // An empty JSON array parses to an empty list, which is not null, so it clears the
            // catalog.
            var loaded = JsonSerializer.Deserialize<List<BlockCatalogItem>>(json, _jsonOptions);
            if (loaded != null)
            {
                // Clear followed by one Add per item raises a Reset notification and then one Add
                // notification per item for bound views.
                _items.Clear();
                foreach (var item in loaded) _items.Add(item);
                // Loaded data goes through the same normalization as every other path. The file is
                // rewritten only when cleanup actually changed something, so a clean file is never
                // touched on load.
                if (CleanupDuplicateRangeItems())
                {
                    SaveToDefaultFile();
                }
            }
        }
        catch (Exception)
        {
            // Ignore malformed catalogue
        }
    }

    /// <summary>
    /// Names unnamed MegaBlock series, normalizes RALMEBEX entries and removes restored items that are already covered.
    /// </summary>
    public bool CleanupDuplicateRangeItems()
    {
        // Collects whether any of the three steps renamed, flagged or removed an item, so callers
        // can decide whether to save.
        bool changed = false;
        // Removal is deferred to the end because removing from Items inside a foreach over Items
        // would throw. Both the Ralmebex rule and the restored-item rule add to this list.
        var redundantFixedLengthItems = new List<BlockCatalogItem>();

        // 1. Auto-name any unnamed MegaBlock blocks
        foreach (var item in Items)
        {
            // The unnamed tag is compared case-insensitively. Only MegaBlock items are renamed.
            if (item.BlockSystem == WallBlockSystem.MegaBlock && 
                string.Equals(item.SeriesName, ProjectConstants.UnnamedSeriesTag, StringComparison.OrdinalIgnoreCase))
            {
                // The series name is the prefix followed by the width formatted with no decimals.
                // A width of 299.7, for example, gives the prefix followed by "300".
                item.SeriesName = $"{ProjectConstants.DefaultSeriesPrefix}{item.Width:0}";
                changed = true;
            }
        }

        // 2. Drop narrow RALMEBEX U-channel entries and let wide RALMEBEX blocks be laid on their side.
        foreach (var item in Items)
        {
            // Reinforced lintels are left out of both RALMEBEX rules below.
            if (item.BlockSystem == WallBlockSystem.Ralmebex && !item.IsReinforcedLintel)
            {
                // Either the U-belt role or the U-channel flag on its own is enough to treat the
                // item as a U-channel entry.
                if (item.Role == BlockRole.UShapeBelt || item.HasUChannel)
                {
                    // U-channel RALMEBEX items 100 or 200 wide at the RALMEBEX course height are queued for
                    // removal. The continue keeps them from being flagged for laying on side.
                    if (Math.Abs(item.Width - 100.0) < 1.0 || Math.Abs(item.Width - 200.0) < 1.0)
                    {
                        // Width and height both use a tolerance under 1. For example, an item
                        // 200.4 wide at the course height is queued, while an item 200 wide but 2
                        // off the course height is kept and goes on to the side-laying rule.
                        if (Math.Abs(item.Height - ProjectConstants.RalmebexCourseHeight) < 1.0)
                        {
                            redundantFixedLengthItems.Add(item);
                            // This leaves the loop body for this item only; the loop goes on with
                            // the next item.
                            continue;
                        }
                    }
                }

                // Course-height RALMEBEX items 200 or 400 wide may lie on their side, which lets them
                // also serve walls as thick as the RALMEBEX course height.
                if (!item.AllowLayOnSide && Math.Abs(item.Height - ProjectConstants.RalmebexCourseHeight) < 1.0)
                {
                    // A width of 399.5 passes, because it is within 1 of 400. A width of 300 does
                    // not pass.
                    if (Math.Abs(item.Width - 200.0) < 1.0 || Math.Abs(item.Width - 400.0) < 1.0)
                    {
                        // Only items that were not yet flagged reach this line, so a second run
                        // over the same catalog reports no change.
                        item.AllowLayOnSide = true;
                        changed = true;
                    }
                }
            }
        }

        // 3. Drop restored items already covered by an equivalent item that is at least as long.
        foreach (var item in Items.Where(i => i.IsRestoredFromProject).ToList())
        {
            // The Where above runs on a ToList copy, and removal is deferred anyway, so queuing
            // items here does not disturb the iteration.
            if (redundantFixedLengthItems.Contains(item)) continue;

            // The current item is passed as the second argument. Because it is a restored item, a
            // length-mode mismatch is allowed and a stepped-range item covers it up to its own
            // length plus 1. Of two identical restored items, the first one checked is queued
            // because the second still counts as a cover; the second then finds its only cover
            // already queued and is kept. So exactly one of the pair survives.
            if (Items.Any(other => !ReferenceEquals(other, item) &&
                                  !redundantFixedLengthItems.Contains(other) &&
                                  AreCatalogItemsEquivalent(other, item) &&
                                  other.Length >= item.Length))
            {
                redundantFixedLengthItems.Add(item);
            }
        }

        // No item can be queued twice: the Ralmebex step visits each item once, and the restored
        // step skips items already queued.
        foreach (var item in redundantFixedLengthItems)
        {
            Items.Remove(item);
            changed = true;
        }

        // True when anything was renamed, flagged or removed. LoadFromDefaultFile and
        // RestoreMissingBlocksFromProject save on true. The other callers save regardless.
        return changed;
    }
    
    /// <summary>
    /// Any I/O exception from writing propagates to the caller, because there is no catch on the
    /// save path.
    /// </summary>
    public void SaveToDefaultFile()
    {
        ExportCatalogToFile(DefaultCatalogFilePath);
    }

    /// <summary>
    /// Writes the empty list, so the next start loads an empty JSON array and begins with no items.
    /// </summary>
    public void ClearCatalog()
    {
        _items.Clear();
        SaveToDefaultFile();
    }

    /// <summary>
    /// Writes every item, including disabled and restored ones, and overwrites any existing file.
    /// </summary>
    public void ExportCatalogToFile(string filePath)
    {
        // A bare file name has an empty directory part. No folder is created then, and the file
        // lands relative to the current directory.
        var dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
        
        // The ToList copy is serialized as a JSON array, which is the shape both the loader and
        // the importer expect.
        var json = JsonSerializer.Serialize(_items.ToList(), _jsonOptions);
        File.WriteAllText(filePath, json);
    }

    /// <summary>
    /// Returns how many items the catalog now holds (replace mode) or how many were added (merge
    /// mode). Unlike LoadFromDefaultFile, this method has no catch, so a malformed file throws to
    /// the caller.
    /// </summary>
    public int ImportCatalogFromFile(string filePath, bool replaceExisting = false)
    {
        // A missing file returns 0 and leaves the catalog and the default file untouched.
        if (!File.Exists(filePath)) return 0;
        
        var json = File.ReadAllText(filePath);
        var loaded = JsonSerializer.Deserialize<List<BlockCatalogItem>>(json, _jsonOptions);
        // A JSON null or an empty array is treated as nothing to import. Replace mode therefore
        // never clears the catalog for an empty file.
        if (loaded == null || loaded.Count == 0) return 0;

        // Replace mode drops everything, including disabled items, before taking the file's
        // contents.
        if (replaceExisting)
        {
            _items.Clear();
            foreach (var item in loaded)
            {
                // Clearing the flag makes imported items count as real catalog entries. The
                // cleanup's third step drops only restored items, and the selection methods rank
                // restored items last.
                item.IsRestoredFromProject = false;
                _items.Add(item);
            }
            // The result is ignored because the save below runs anyway. The count returned
            // afterwards can be lower than the file's count when cleanup removed entries.
            CleanupDuplicateRangeItems();
            SaveToDefaultFile();
            return _items.Count;
        }
        else
        {
            // Merge mode runs no cleanup, so items added here are normalized only at the next
            // load, restore or preset.
            int addedCount = 0;
            foreach (var item in loaded)
            {
                // The check runs against the growing list, so a later duplicate inside the same
                // file is skipped too. The restored flag is cleared only after the check, so an
                // item stored in the file as restored is compared under the looser restored rules
                // of AreCatalogItemsEquivalent.
                if (!ContainsEquivalentItem(item))
                {
                    item.IsRestoredFromProject = false;
                    _items.Add(item);
                    addedCount++;
                }
            }
            // Nothing is written when every item was already present.
            if (addedCount > 0)
            {
                SaveToDefaultFile();
            }
            return addedCount;
        }
    }

    // ---------------- Project Integration ----------------

    public void SaveCatalogSnapshotToProject(ProjectDocument project)
    {
        // A null project is ignored, and no snapshot is touched.
        if (project == null) return;
        // The snapshot list is created when missing, then emptied, so afterwards it holds exactly
        // the items that are enabled right now. Disabled items are not captured.
        project.CatalogSnapshot ??= new List<BlockCatalogItem>();
        project.CatalogSnapshot.Clear();
        foreach (var item in _items.Where(i => i.IsEnabled))
        {
            project.CatalogSnapshot.Add(item.Clone());
        }
    }

    /// <summary>
    /// Returns the display names of all items added, in the order they were added. It first cleans
    /// the current catalog, then restores from the project snapshot, then from the placed blocks,
    /// and saves once at the end if anything changed. A null project returns an empty list without
    /// running cleanup.
    /// </summary>
    public List<string> RestoreMissingBlocksFromProject(ProjectDocument project)
    {
        var restored = new List<string>();
        if (project == null) return restored;

        // Cleaning first means the equivalence checks below compare against a normalized catalog.
        // Items restored by this call are not themselves cleaned until a later cleanup runs.
        bool changedAny = CleanupDuplicateRangeItems();

        if (project.CatalogSnapshot != null && project.CatalogSnapshot.Count > 0)
        {
            // The normalization below assigns to the snapshot entries themselves, so renamed
            // series and side-laying flags also change inside the project's snapshot list.
            foreach (var snapshotItem in project.CatalogSnapshot)
            {
                // Auto-name unnamed MegaBlock items from snapshot
                if (snapshotItem.BlockSystem == WallBlockSystem.MegaBlock && 
                    string.Equals(snapshotItem.SeriesName, ProjectConstants.UnnamedSeriesTag, StringComparison.OrdinalIgnoreCase))
                {
                    // This is the same naming rule as the first cleanup step: the prefix followed
                    // by the width with no decimals.
                    snapshotItem.SeriesName = $"{ProjectConstants.DefaultSeriesPrefix}{snapshotItem.Width:0}";
                }

                if (snapshotItem.BlockSystem == WallBlockSystem.Ralmebex && !snapshotItem.IsReinforcedLintel)
                {
                    bool isDefaultRalmebexUOrSide = false;
                    // Narrow U-channel RALMEBEX entries in the snapshot are skipped at any height,
                    // whereas the cleanup removes them only at the RALMEBEX course height.
                    if (snapshotItem.Role == BlockRole.UShapeBelt || snapshotItem.HasUChannel)
                    {
                        if (Math.Abs(snapshotItem.Width - 100.0) < 1.0 || Math.Abs(snapshotItem.Width - 200.0) < 1.0)
                        {
                            isDefaultRalmebexUOrSide = true;
                        }
                    }

                    // Skipped entries are never restored and never reach the equivalence check.
                    if (isDefaultRalmebexUOrSide) continue;

                    // For example, a snapshot item 400 wide at the Ralmebex course height gets
                    // AllowLayOnSide, just as the cleanup would flag it. This rule applies
                    // whatever the item's current flag, and it only ever sets the flag to true.
                    if (Math.Abs(snapshotItem.Height - ProjectConstants.RalmebexCourseHeight) < 1.0)
                    {
                        if (Math.Abs(snapshotItem.Width - 200.0) < 1.0 || Math.Abs(snapshotItem.Width - 400.0) < 1.0)
                        {
                            snapshotItem.AllowLayOnSide = true;
                        }
                    }
                }

                // The snapshot entry is passed as the second argument with whatever restored flag
                // it carries. When a matching catalog item exists, nothing is added for it.
                if (!ContainsEquivalentItem(snapshotItem))
                {
                    // The clone is what enters the catalog, so the snapshot entry itself stays in
                    // the project.
                    var clone = snapshotItem.Clone();
                    // Marking it as restored lets the third cleanup step drop it later once an
                    // item that covers it appears. It also makes the selection methods rank it
                    // after regular items.
                    clone.IsRestoredFromProject = true;
                    // Forced enabled, so it takes part in GetActiveItems and in the
                    // MatchBlockModel calls for the placed blocks that follow.
                    clone.IsEnabled = true;
                    _items.Add(clone);
                    restored.Add(clone.CatalogDisplayName);
                }
            }
        }

        // Fallback: Also check blocks actually placed in the current project grid, in case catalog got wiped entirely.
        // Scan all project blocks to make sure their exact factory physical sizes are present as pickable items.
        if (project.Blocks != null && project.Blocks.Count > 0)
        {
            // Each placed block is bound to an item that fits it. When no active item fits, the
            // block gets a new restored item built from its own dimensions.
            foreach (var block in project.Blocks)
            {
                // Skip if an existing catalog item already fits this block
                var alreadyMatched = MatchBlockModel(block);
                // Binding copies the item's Id and its mark prefix onto the block, replacing any
                // custom prefix the block had.
                if (alreadyMatched != null)
                {
                    block.CatalogItemId = alreadyMatched.Id;
                    block.CustomMarkPrefix = alreadyMatched.MarkPrefix;
                    continue;
                }

                // Create restored catalog item to represent this block
                var restoredItem = CreateRestoredFromBlockModel(block);
                // A new item is added only when no item, enabled or disabled, is equivalent to it.
                // A later block with the same size then matches either this item or its
                // equivalent.
                if (!ContainsEquivalentItem(restoredItem))
                {
                    // The flag is set only after the equivalence check. Inside that check the new
                    // item is therefore treated as not restored, and its length mode must match
                    // exactly.
                    restoredItem.IsRestoredFromProject = true;
                    _items.Add(restoredItem);
                    restored.Add(restoredItem.CatalogDisplayName);
                    
                    // Bind the block model to this restored catalog item
                    block.CatalogItemId = restoredItem.Id;
                    block.CustomMarkPrefix = restoredItem.MarkPrefix;
                }
                else
                {
                    // An equivalent item exists already
                    var match = MatchBlockModel(block);
                    // When no enabled item fits, the block keeps whatever binding it already had.
                    if (match != null)
                    {
                        block.CatalogItemId = match.Id;
                        block.CustomMarkPrefix = match.MarkPrefix;
                    }
                }
            }
        }

        // Both the cleanup run at the start and any restored item count as changes worth saving.
        if (changedAny || restored.Count > 0)
        {
            SaveToDefaultFile();
        }

        return restored;
    }

    /// <summary>
    /// The first argument is the existing item and the second is the candidate, and the test is not
    /// symmetric. Ids are checked first, then the system, the mark prefix (ignoring case), the
    /// role, the shape and the reinforced-lintel flag. After that come the cross-section, the
    /// length mode and the length.
    /// </summary>
    private static bool AreCatalogItemsEquivalent(BlockCatalogItem a, BlockCatalogItem b)
    {
        // Equal Ids alone are enough, whatever the other fields hold.
        if (a.Id == b.Id) return true;
        if (a.BlockSystem != b.BlockSystem) return false;
        if (!string.Equals(a.MarkPrefix, b.MarkPrefix, StringComparison.OrdinalIgnoreCase)) return false;
        if (a.Role != b.Role || a.Shape != b.Shape || a.IsReinforcedLintel != b.IsReinforcedLintel) return false;

        // The cross-section matches either directly, or swapped when the existing item may lie on
        // its side. For example, an existing item 400 wide and 300 high with AllowLayOnSide
        // matches a candidate 300 wide and 400 high; with the flags the other way round, it would
        // not match. Both dimensions use a tolerance under 1.
        bool dimMatch = (Math.Abs(a.Width - b.Width) < 1.0 && Math.Abs(a.Height - b.Height) < 1.0) ||
                        (a.AllowLayOnSide && Math.Abs(a.Height - b.Width) < 1.0 && Math.Abs(a.Width - b.Height) < 1.0);
        if (!dimMatch) return false;

        // Only a candidate that is not restored needs the same length mode, so a restored
        // fixed-length item can still be covered by a stepped-range one.
        if (!b.IsRestoredFromProject && a.LengthMode != b.LengthMode)
            return false;

        // A stepped-range item covers any restored candidate up to its own length plus 1. For
        // example, a 2000 stepped item covers a restored 1500 item but not a restored 2001.5 one.
        if (a.LengthMode == BlockLengthSupplyMode.SteppedRange && b.IsRestoredFromProject)
            return b.Length <= a.Length + 1.0;

        // Otherwise the lengths must be within 1 of each other. A 1200 item and a 1200.8 item
        // match, while a 1200 item and a 1202 item do not.
        return Math.Abs(a.Length - b.Length) <= 1.0;
    }

    public bool ContainsEquivalentItem(BlockCatalogItem candidate)
    {
        // Disabled items count as well, so a disabled entry blocks adding its equivalent.
        return Items.Any(item => AreCatalogItemsEquivalent(item, candidate));
    }

    /// <summary>
    /// Builds an item from a placed block. Non-positive sizes are replaced by defaults before
    /// rounding. Blocks whose IsRalmebex is true become Ralmebex fixed-length items, and every
    /// other block becomes a MegaBlock item whatever its BlockSystem is.
    /// </summary>
    private static BlockCatalogItem CreateRestoredFromBlockModel(BlockModel block)
    {
        // Math.Round rounds half to even, so a width of 250.5 becomes 250 and 299.6 becomes 300.
        var width = Math.Round(block.Width > 0 ? block.Width : ProjectConstants.DefaultWallThickness);
        // The value can still round to 0 when block.Height is below 0.5, because the positive
        // check runs before rounding. The Ralmebex height choice below handles that case.
        var height = Math.Round(block.Height > 0 ? block.Height : ProjectConstants.CourseHeight);
        if (block.IsRalmebex)
        {
            // RALMEBEX U-blocks are always recorded 400 wide at the RALMEBEX course height, whatever the
            // block's own size.
            bool isUChannelBlock = block.Role == BlockRole.UShapeBelt;
            // A block as wide as the RALMEBEX course height but of a different height is lying on its
            // side. It is stored flat, with its height as the width and the course height as the
            // height.
            bool isSideLaidRalmebexBlock = Math.Abs(width - ProjectConstants.RalmebexCourseHeight) < 1.0 && Math.Abs(height - ProjectConstants.RalmebexCourseHeight) > 1.0;
            // A U block is always recorded 400 wide. A side-laid block takes its height as the
            // width. For example, a block whose width equals the Ralmebex course height and whose
            // height is 200 is recorded 200 wide at the course height.
            double catalogWidth = isUChannelBlock ? 400 : isSideLaidRalmebexBlock ? height : width;
            // The height>0 fallback applies only to flat, non-U blocks whose height rounded to 0.
            double catalogHeight = isUChannelBlock || isSideLaidRalmebexBlock
                ? ProjectConstants.RalmebexCourseHeight
                : height > 0 ? height : ProjectConstants.RalmebexCourseHeight;
            // A custom prefix on the block wins. Otherwise a reinforced block gets the reinforced
            // mark, a U block the U mark, and any other block the plain mark.
            var prefix = !string.IsNullOrWhiteSpace(block.CustomMarkPrefix)
                ? block.CustomMarkPrefix
                : block.IsReinforced
                    ? PctText.RalmebexSpecialReinforced
                    : isUChannelBlock ? PctText.RalmebexBlockMarkU : PctText.RalmebexBlockMarkP;
            // This is the same rule the cleanup enforces: course height and width 200 or 400.
            // Restored items therefore carry the side-laying flag the cleanup would give them
            // anyway.
            bool isSideLaidCorrect = Math.Abs(catalogHeight - ProjectConstants.RalmebexCourseHeight) < 1.0 && (Math.Abs(catalogWidth - 200.0) < 1.0 || Math.Abs(catalogWidth - 400.0) < 1.0);
            // The description follows reinforcement first, then the U role, then whether the
            // recorded width is 100.
            string desc = block.IsReinforced
                ? PctText.RalmebexSpecialReinforcedDescription
                : isUChannelBlock ? PctText.RalmebexSpecialInsulatedDescription : (Math.Abs(catalogWidth - 100.0) < 1.0 ? PctText.RalmebexSpecial100PadFloorDescription : PctText.RalmebexSpecialPadFloorDescription);

            // Flat-cut edges on both ends. Double flat offcuts are allowed only for items that are
            // not reinforced. The length is the block's factory length when positive, or the
            // Ralmebex default length.
            return new BlockCatalogItem
            {
                BlockSystem = WallBlockSystem.Ralmebex,
                SeriesName = PctText.RalmebexSeries,
                MarkPrefix = prefix,
                Description = desc,
                Role = isUChannelBlock ? BlockRole.UShapeBelt : BlockRole.Wall,
                Shape = BlockShapeType.Regular,
                LengthMode = BlockLengthSupplyMode.FixedLength,
                Length = block.FactoryLength > 0 ? block.FactoryLength : ProjectConstants.RalmebexBlockLength,
                Width = catalogWidth,
                Height = catalogHeight,
                AllowLayOnSide = isSideLaidCorrect,
                LeftEdge = EdgeTopology.FlatCut,
                RightEdge = EdgeTopology.FlatCut,
                HasUChannel = isUChannelBlock,
                IsReinforcedLintel = block.IsReinforced,
                AllowDoubleFlatOffcuts = !block.IsReinforced,
                ColorHex = block.IsReinforced ? PctText.BlockColorReinforcedLintel : (isUChannelBlock ? PctText.BlockColorInsulated : PctText.BlockColorRalmebexStretcher)
            };
        }

        // Any shape other than Regular counts as a corner here.
        var isCorner = block.Shape != BlockShapeType.Regular;
        
        // Generate prefix matching our specific width/type
        string markPrefix;
        // Priority: a custom prefix first, then a mark picked by role (U-belt, starter, other),
        // and within the role by reinforcement, then left or right corner, then regular.
        if (!string.IsNullOrWhiteSpace(block.CustomMarkPrefix))
        {
            markPrefix = block.CustomMarkPrefix;
        }
        else if (block.Role == BlockRole.UShapeBelt)
        {
            if (block.IsReinforced)
                markPrefix = PctText.SpecialMarkUReinforced;
            else if (block.Shape == BlockShapeType.CornerLeft)
                markPrefix = PctText.MegaBlockLeftCornerUMark;
            else if (block.Shape == BlockShapeType.CornerRight)
                markPrefix = PctText.MegaBlockRightCornerUMark;
            else
                markPrefix = PctText.SpecialMarkU;
        }
        else if (block.Role == BlockRole.Starter)
        {
            if (block.IsReinforced)
                markPrefix = PctText.SpecialMarkReinforcedLintel;
            else if (block.Shape == BlockShapeType.CornerLeft)
                markPrefix = PctText.MegaBlockLeftCornerMark;
            else if (block.Shape == BlockShapeType.CornerRight)
                markPrefix = PctText.MegaBlockRightCornerMark;
            else
                markPrefix = PctText.MegaBlockRegularMark;
        }
        else
        {
            if (block.IsReinforced)
                markPrefix = PctText.SpecialMarkReinforcedLintel;
            else if (block.Shape == BlockShapeType.CornerLeft)
                markPrefix = PctText.SpecialMarkLeftCornerP;
            else if (block.Shape == BlockShapeType.CornerRight)
                markPrefix = PctText.SpecialMarkRightCornerP;
            else
                markPrefix = PctText.SpecialMarkP;
        }

        // A positive factory length is rounded and used. Otherwise a corner gets the 400 corner
        // length when at least 400 wide and the 300 corner length below that, and a regular block
        // gets its own rounded length or the regular default. For example, a 300 left corner with
        // no factory length gets CornerBlockLength300.
        var len = block.FactoryLength > 0
            ? Math.Round(block.FactoryLength)
            : isCorner
                ? (width >= 400 ? ProjectConstants.CornerBlockLength400 : ProjectConstants.CornerBlockLength300)
                : Math.Round(block.Length > 0 ? block.Length : ProjectConstants.RegularBlockLength);

        // The result is fixed-length and also carries a minimum length and a 100 step. Regular
        // blocks get a tenon on the left and a groove on the right. A left corner is flat-cut on
        // the left and grooved on the right, and a right corner is grooved on the left and
        // flat-cut on the right.
        return new BlockCatalogItem
        {
            BlockSystem = WallBlockSystem.MegaBlock,
            SeriesName = $"{ProjectConstants.DefaultSeriesPrefix}{width:0}",
            MarkPrefix = markPrefix,
            Description = $"{PctText.MegaBlockLeftCornerSeriesPrefix}{markPrefix}{PctText.MegaBlockLeftCornerSeriesBetween}{width:0}{PctText.MegaBlockLeftCornerSeriesSuffix}",
            Role = block.Role,
            Shape = block.Shape,
            LengthMode = BlockLengthSupplyMode.FixedLength,
            Length = len,
            MinFactoryLength = ProjectConstants.MinCutLength,
            LengthStep = 100.0,
            Width = width,
            Height = height,
            LeftEdge = isCorner ? (block.Shape == BlockShapeType.CornerLeft ? EdgeTopology.FlatCut : EdgeTopology.Groove) : EdgeTopology.Tenon,
            RightEdge = isCorner ? (block.Shape == BlockShapeType.CornerRight ? EdgeTopology.FlatCut : EdgeTopology.Groove) : EdgeTopology.Groove,
            HasUChannel = block.Role == BlockRole.UShapeBelt,
            IsReinforcedLintel = block.IsReinforced,
            ColorHex = block.IsReinforced ? PctText.BlockColorReinforcedLintel : PctText.BlockColorMegaBlockDefault
        };
    }

    /// <summary>
    /// Retrieves block items compatible with a given wall thickness, filtered by role preference. 
    /// If no item has the desired role, falls back to wall/starter items and then to all matching items.
    /// </summary>
    public List<BlockCatalogItem> GetRegularCatalogItemsForWall(WallBlockSystem system, double wallThickness, BlockRole desiredRole, double preferredCourseHeight = 0.0)
    {
        // RALMEBEX walls thinner than 250 never get U-belt items, so such a request is treated as Wall.
        // The same rule opens the other selection methods.
        if (system == WallBlockSystem.Ralmebex && desiredRole == BlockRole.UShapeBelt && wallThickness < 250.0)
            desiredRole = BlockRole.Wall;

        // The pool holds enabled regular items of the requested system that are not reinforced
        // lintels and fit the wall either flat or on their side. Everything below only narrows or
        // reorders this pool.
        var pool = GetActiveItems().Where(i => i.BlockSystem == system &&
                                               i.Shape == BlockShapeType.Regular &&
                                               !i.IsReinforcedLintel &&
                                               MatchesWallCrossSection(i, wallThickness)).ToList();
        // An empty result is possible only here; every later step falls back to a non-empty list.
        if (pool.Count == 0) return new List<BlockCatalogItem>();

        // Narrow by role first
        var roleMatched = pool.Where(i => IsRoleMatch(i, desiredRole)).ToList();
        // The role filter uses IsRoleMatch, so any U-channel item satisfies a U-belt request, and
        // a wall item carrying the regular mark satisfies a starter request.
        if (roleMatched.Count == 0)
        {
            // Wall, Starter and redirected RALMEBEX U requests fall back to wall or starter items.
            // Other roles fall straight to the whole pool.
            if (desiredRole == BlockRole.Wall || desiredRole == BlockRole.Starter || (system == WallBlockSystem.Ralmebex && desiredRole == BlockRole.UShapeBelt))
            {
                roleMatched = pool.Where(i => i.Role == BlockRole.Wall || i.Role == BlockRole.Starter).ToList();
            }
        }

        // Fall back to whole pool if no matching role was found
        if (roleMatched.Count == 0) roleMatched = pool;

        // The course-height filter narrows the list only when at least one item matches it.
        // Otherwise the role-matched items are kept whatever their course height.
        if (preferredCourseHeight > 0.1)
        {
            var heightMatched = roleMatched.Where(i => MatchesWallCrossSection(i, wallThickness, preferredCourseHeight)).ToList();
            if (heightMatched.Count > 0) roleMatched = heightMatched;
        }

        // Non-restored fixed-length items, longest first, are returned whenever any exist. Callers
        // that take the first entry therefore get the longest fixed item. For example, fixed items
        // of 600 and 1200 plus a stepped 2000 item return 1200 then 600, without the stepped item.
        var results = roleMatched.Where(x => !x.IsRestoredFromProject && x.LengthMode == BlockLengthSupplyMode.FixedLength).OrderByDescending(x => x.Length).ToList();
        if (results.Count > 0)
            return results;

        // Only when no such item exists are restored and stepped items returned, longest first.
        return roleMatched.OrderByDescending(x => x.Length).ToList();
    }

    /// <summary>
    /// Lists distinct rounded lengths, longest first, that the selected items can supply. Fixed
    /// items give their own length, and stepped items give every step down to their minimum. When
    /// no length is produced, the default length of the system is the only entry.
    /// </summary>
    public List<double> GetAvailableFactoryLengthsForWall(WallBlockSystem system, double wallThickness, BlockRole desiredRole, double preferredCourseHeight = 0.0)
    {
        // Because of the ranking in GetRegularCatalogItemsForWall, stepped items contribute here
        // only when no non-restored fixed item fits the wall.
        var candidates = GetRegularCatalogItemsForWall(system, wallThickness, desiredRole, preferredCourseHeight);
        var lengths = new HashSet<double>();
        foreach (var item in candidates)
        {
            // A step of 0.1 or less makes a stepped item count as fixed. Fixed lengths under 50
            // are dropped.
            if (item.LengthMode == BlockLengthSupplyMode.FixedLength || item.LengthStep <= 0.1)
            {
                if (item.Length >= 50.0)
                    lengths.Add(Math.Round(item.Length));
            }
            else
            {
                // A step below 10 is raised to 10. The loop stops at the larger of the two minimum
                // lengths, allowing 0.1 of slack. For example, length 600, step 100 and minimum
                // 100 give 600, 500, 400, 300, 200 and 100.
                var step = Math.Max(10.0, item.LengthStep);
                var pMin = Math.Max(item.MinCutLength, item.MinFactoryLength);
                for (double len = item.Length; len >= pMin - 0.1; len -= step)
                {
                    // The HashSet drops repeats, so two items that both offer 600 list it once.
                    lengths.Add(Math.Round(len));
                }
            }
        }
        if (lengths.Count == 0)
            return new List<double> { system == WallBlockSystem.Ralmebex ? ProjectConstants.RalmebexBlockLength : ProjectConstants.RegularBlockLength };
        return lengths.OrderByDescending(x => x).ToList();
    }

    /// <summary>
    /// Returns one item for the generator, or null when nothing of the requested system, shape and
    /// lintel flag fits the wall. Regular non-lintel requests use the ranking of
    /// GetRegularCatalogItemsForWall. All other requests, including the fall-through, use the
    /// ranked pool below.
    /// </summary>
    public BlockCatalogItem ResolveCatalogItemForGenerator(WallBlockSystem system, double wallThickness, BlockRole desiredRole, BlockShapeType shape = BlockShapeType.Regular, bool isReinforcedLintel = false, double preferredCourseHeight = 0.0)
    {
        if (system == WallBlockSystem.Ralmebex && desiredRole == BlockRole.UShapeBelt && wallThickness < 250.0)
            desiredRole = BlockRole.Wall;

        // When the regular list is empty, the pool below is empty too for this request, because it
        // uses the same filters.
        if (shape == BlockShapeType.Regular && !isReinforcedLintel)
        {
            var candidates = GetRegularCatalogItemsForWall(system, wallThickness, desiredRole, preferredCourseHeight);
            if (candidates.Count > 0)
                return candidates[0];
        }

        // Ranking order: course-height match first, then items that are not restored, then
        // fixed-length items, then longer items.
        var pool = GetActiveItems().Where(i => i.BlockSystem == system &&
                                               i.Shape == shape &&
                                               i.IsReinforcedLintel == isReinforcedLintel &&
                                               MatchesWallCrossSection(i, wallThickness))
                                   .OrderBy(i => (preferredCourseHeight > 0.1 && MatchesWallCrossSection(i, wallThickness, preferredCourseHeight)) ? 0 : 1)
                                   .ThenBy(i => i.IsRestoredFromProject ? 1 : 0)
                                   .ThenBy(i => i.LengthMode == BlockLengthSupplyMode.FixedLength ? 0 : 1)
                                   .ThenByDescending(i => i.Length)
                                   .ToList();
        // A reinforced lintel that fits no full-thickness item is looked up at half the thickness.
        // For example, a 400 wall looks for lintel items fitting 200. This fallback ranking has no
        // length-mode key.
        if (pool.Count == 0 && isReinforcedLintel)
        {
            var halfThick = wallThickness / 2.0;
            pool = GetActiveItems().Where(i => i.BlockSystem == system &&
                                               i.Shape == shape &&
                                               i.IsReinforcedLintel &&
                                               MatchesWallCrossSection(i, halfThick))
                                   .OrderBy(i => (preferredCourseHeight > 0.1 && MatchesWallCrossSection(i, halfThick, preferredCourseHeight)) ? 0 : 1)
                                   .ThenBy(i => i.IsRestoredFromProject ? 1 : 0)
                                   .ThenByDescending(i => i.Length)
                                   .ToList();
        }
        if (pool.Count == 0) return null;

        // Within the ranked pool, the first item with a matching role wins. Failing that comes the
        // first wall or starter item, and then the first item of any role, so a non-empty pool
        // never returns null.
        var match = pool.FirstOrDefault(i => IsRoleMatch(i, desiredRole));
        if (match == null)
        {
            // Fall back to a wall or starter item, then to any item
            match = pool.FirstOrDefault(i => i.Role == BlockRole.Wall || i.Role == BlockRole.Starter) ??
                    pool.FirstOrDefault();
        }
        return match;
    }

    /// <summary>
    /// Lists reinforced regular lintel items with a strand count: 1 for items that fit the full
    /// thickness, 2 for items that fit half of it and would be laid side by side. Within each group
    /// the order is course-height match, exact role, then shorter length first, with all one-strand
    /// entries listed before the two-strand ones.
    /// </summary>
    public List<(BlockCatalogItem Item, int StrandCount)> GetLintelCandidatesForWall(WallBlockSystem system, double wallThickness, BlockRole desiredRole, double preferredCourseHeight = 0.0)
    {
        if (system == WallBlockSystem.Ralmebex && desiredRole == BlockRole.UShapeBelt && wallThickness < 250.0)
            desiredRole = BlockRole.Wall;

        // Lintels are not filtered by role here; role only affects the order.
        var pool = GetActiveItems().Where(i => i.BlockSystem == system &&
                                               i.Shape == BlockShapeType.Regular &&
                                               i.IsReinforcedLintel)
                                   .ToList();
        if (pool.Count == 0) return new List<(BlockCatalogItem, int)>();

        var results = new List<(BlockCatalogItem, int)>();

        // Strand 1 candidates (full wall thickness)
        var strand1 = pool.Where(i => MatchesWallCrossSection(i, wallThickness))
                          .OrderBy(i => (preferredCourseHeight > 0.1 && MatchesWallCrossSection(i, wallThickness, preferredCourseHeight)) ? 0 : 1)
                          .ThenBy(i => i.Role == desiredRole ? 0 : 1)
                          .ThenBy(i => i.Length).ToList();
        foreach (var item in strand1)
            results.Add((item, 1));

        // Strand 2 candidates (two strands side by side)
        var halfThick = wallThickness / 2.0;
        // For example, a 300 wall gives 150 halves and is checked, while a 180 wall gives 90
        // halves and gets no two-strand candidates.
        if (halfThick >= 100.0) // Only halves of at least 100 mm are split into two strands
        {
            // An item that fits both the full and the half thickness is listed only once, as a
            // one-strand candidate.
            var strand2 = pool.Where(i => !strand1.Contains(i) && MatchesWallCrossSection(i, halfThick))
                              .OrderBy(i => (preferredCourseHeight > 0.1 && MatchesWallCrossSection(i, halfThick, preferredCourseHeight)) ? 0 : 1)
                              .ThenBy(i => i.Role == desiredRole ? 0 : 1)
                              .ThenBy(i => i.Length).ToList();
            foreach (var item in strand2)
                results.Add((item, 2));
        }

        return results;
    }

    /// <summary>
    /// Picks one lintel whose length covers the opening, or null when no candidate is long enough.
    /// It prefers one strand over two, then a course-height match (checked against the thickness
    /// each strand fills), then the exact role, then the shortest orderable length and the shortest
    /// item.
    /// </summary>
    public LintelCatalogSelection? SelectBestLintelForOpening(WallBlockSystem system, double wallThickness, BlockRole desiredRole, double minRequiredLength, double preferredCourseHeight = 0.0)
    {
        var candidates = GetLintelCandidatesForWall(system, wallThickness, desiredRole, preferredCourseHeight);
        if (candidates.Count == 0) return null;

        // The required length is rounded first, and items down to 0.5 below it still qualify. A
        // requirement of 1449.6 becomes 1450, so an item 1449.5 long still passes.
        var reqLen = Math.Round(minRequiredLength);

        // GetOrderableFactoryLength on the item turns the required length into the length that
        // would be ordered. This method relies on its result only for ranking and for the returned
        // selection.
        var selection = candidates
            .Where(c => c.Item.Length >= reqLen - 0.5)
            .Select(c => new
            {
                c.Item,
                c.StrandCount,
                OrderLen = c.Item.GetOrderableFactoryLength(reqLen),
                HeightMatch = (preferredCourseHeight > 0.1 && MatchesWallCrossSection(c.Item, wallThickness / c.StrandCount, preferredCourseHeight)) ? 0 : 1,
                RoleMatch = c.Item.Role == desiredRole ? 0 : 1
            })
            .OrderBy(x => x.StrandCount)
            .ThenBy(x => x.HeightMatch)
            .ThenBy(x => x.RoleMatch)
            .ThenBy(x => x.OrderLen)
            .ThenBy(x => x.Item.Length)
            .FirstOrDefault();

        if (selection != null)
            return new LintelCatalogSelection(selection.Item, selection.StrandCount, selection.OrderLen);

        return null;
    }

    /// <summary>
    /// Gives the longest lintel of either strand count, or 0 when there are none, so callers can
    /// tell how wide an opening any lintel can span.
    /// </summary>
    public double GetMaxLintelLengthForWall(WallBlockSystem system, double wallThickness, BlockRole desiredRole, double preferredCourseHeight = 0.0)
    {
        var candidates = GetLintelCandidatesForWall(system, wallThickness, desiredRole, preferredCourseHeight);
        if (candidates.Count == 0) return 0.0;
        return candidates.Max(c => c.Item.Length);
    }

    /// <summary>
    /// Returns an item and the length to order for a piece of the given length. When nothing fits
    /// the wall, it returns a null item with the default length of the system. Stages: an exact
    /// fixed length, then the smallest orderable length that covers the piece, then the longest
    /// candidate.
    /// </summary>
    public (BlockCatalogItem Item, double OrderLen) ResolveSmallestRegularCatalogItem(
        WallBlockSystem system,
        double wallThickness,
        BlockRole role,
        double requiredPhysicalLength,
        double preferredCourseHeight = 0.0)
    {
        // Rounding to the nearest whole number happens once, so every comparison below uses the
        // same value; 1234.4 becomes 1234.
        var requiredLen = Math.Round(requiredPhysicalLength);

        // Non-restored fixed items come back alone whenever any exist, so stepped items reach the
        // later stages only when no such fixed item fits the wall.
        var candidates = GetRegularCatalogItemsForWall(system, wallThickness, role, preferredCourseHeight);
        if (candidates.Count == 0)
        {
            var fallbackLen = system == WallBlockSystem.Ralmebex ? ProjectConstants.RalmebexBlockLength : ProjectConstants.RegularBlockLength;
            return (null, fallbackLen);
        }

        // A fixed item within 1 of the piece is taken directly, preferring the exact role. For
        // example, a 1234 piece matches a fixed item 1234.8 long and orders 1235.
        var fixedMatch = candidates
            .Where(c => c.LengthMode == BlockLengthSupplyMode.FixedLength && Math.Abs(c.Length - requiredLen) <= 1.0)
            .OrderBy(c => (c.Role == role) ? 0 : 1)
            .FirstOrDefault();
        if (fixedMatch != null)
            return (fixedMatch, Math.Round(fixedMatch.Length));

        // Items at most 0.5 shorter than the piece qualify. They are ranked by rounded orderable
        // length, then by exact role, then by item length.
        var fallbackOption = candidates
            .Where(c => c.Length >= requiredLen - 0.5)
            .Select(c => new { Item = c, OrderLen = Math.Round(c.GetOrderableFactoryLength(requiredLen)), ExactRole = (c.Role == role) ? 0 : 1 })
            .OrderBy(x => x.OrderLen)
            .ThenBy(x => x.ExactRole)
            .ThenBy(x => x.Item.Length)
            .FirstOrDefault();

        if (fallbackOption != null)
            return (fallbackOption.Item, fallbackOption.OrderLen);

        // Reached only when every candidate is shorter than the piece. The longest one is returned
        // with its own rounded length.
        var smallestMasterBlock = candidates.OrderByDescending(x => x.Length).First();
        return (smallestMasterBlock, Math.Round(smallestMasterBlock.Length));
    }

    /// <summary>
    /// Adds the standard MegaBlock items for 300 and 400 walls (up to eleven per thickness) and
    /// five Ralmebex items, each only when no equivalent item exists yet, then saves once. Existing
    /// items are never changed, so a second run adds nothing.
    /// </summary>
    public void AddStandardFactoryPreset()
    {
        // The cleanup runs first so that the equivalence checks see a normalized catalog. Its
        // result is not needed because the method always saves at the end.
        CleanupDuplicateRangeItems();

        // Standard MegaBlock wall thicknesses: 300 and 400
        foreach (var thick in new[] { 300.0, 400.0 })
        {
            // The 400 corner length applies from 400 up, and the 300 corner length below that.
            var cornerLen = thick >= 400.0 ? ProjectConstants.CornerBlockLength400 : ProjectConstants.CornerBlockLength300;

            // 1. Starter block - supplied in 100 mm steps
            var starter = new BlockCatalogItem
            {
                BlockSystem = WallBlockSystem.MegaBlock,
                SeriesName = $"{ProjectConstants.DefaultSeriesPrefix}{thick:0}",
                MarkPrefix = PctText.MegaBlockRegularMark,
                Description = PctText.MegaBlockStarterSeriesPrefix,
                Role = BlockRole.Starter,
                Shape = BlockShapeType.Regular,
                LengthMode = BlockLengthSupplyMode.SteppedRange,
                Length = ProjectConstants.RegularBlockLength,
                MinFactoryLength = 100.0,
                LengthStep = 100.0,
                Width = thick,
                Height = ProjectConstants.CourseHeight,
                LeftEdge = EdgeTopology.Tenon,
                RightEdge = EdgeTopology.Groove,
                ColorHex = "#20C887"
            };
            // The starter is a stepped-range item whose maximum is the regular length and whose
            // minimum and step are both 100.
            AddDefault(starter);

            // 2. Starter corner blocks
            AddDefault(CreateMegaBlockCornerPiece(PctText.MegaBlockLeftCornerMark, PctText.MegaBlockLeftCornerStandardDesc, BlockRole.Starter, BlockShapeType.CornerLeft, thick, cornerLen, false, PctText.BlockColorMegaBlockStarterCornerLeftStandard));
            // The corner starters are fixed-length, use the corner length chosen above, and have
            // no U-channel.
            AddDefault(CreateMegaBlockCornerPiece(PctText.MegaBlockRightCornerMark, PctText.MegaBlockRightCornerStandardDesc, BlockRole.Starter, BlockShapeType.CornerRight, thick, cornerLen, false, PctText.BlockColorMegaBlockStarterCornerRightStandard));

            // 3. Standard wall/infill block - supplied in 100 mm steps
            var standard = new BlockCatalogItem
            {
                BlockSystem = WallBlockSystem.MegaBlock,
                SeriesName = $"{ProjectConstants.DefaultSeriesPrefix}{thick:0}",
                MarkPrefix = PctText.SpecialMarkP,
                Description = PctText.MegaBlockWallSeriesPrefix,
                Role = BlockRole.Wall,
                Shape = BlockShapeType.Regular,
                LengthMode = BlockLengthSupplyMode.SteppedRange,
                Length = ProjectConstants.RegularBlockLength,
                MinFactoryLength = 100.0,
                LengthStep = 100.0,
                Width = thick,
                Height = ProjectConstants.CourseHeight,
                LeftEdge = EdgeTopology.Tenon,
                RightEdge = EdgeTopology.Groove,
                ColorHex = PctText.BlockColorMegaBlockDefault
            };
            // The wall item is identical to the starter except for role, mark, description and
            // colour, so both satisfy IsRoleMatch for their own role.
            AddDefault(standard);

            // 4. Reinforced lintel - fixed length
            var lintel = new BlockCatalogItem
            {
                BlockSystem = WallBlockSystem.MegaBlock,
                SeriesName = $"{ProjectConstants.DefaultSeriesPrefix}{thick:0}",
                MarkPrefix = PctText.SpecialMarkReinforcedLintel,
                Description = "Перемычка ПК с продольным армированием",
                Role = BlockRole.Wall,
                Shape = BlockShapeType.Regular,
                LengthMode = BlockLengthSupplyMode.FixedLength,
                Length = ProjectConstants.RegularBlockLength,
                Width = thick,
                Height = ProjectConstants.CourseHeight,
                LeftEdge = EdgeTopology.Tenon,
                RightEdge = EdgeTopology.Groove,
                HasUChannel = false,
                IsReinforcedLintel = true,
                ColorHex = PctText.BlockColorReinforcedLintel
            };
            // The lintel is marked reinforced but keeps the Wall role.
            // GetRegularCatalogItemsForWall therefore never returns it; it is reached through the
            // lintel and generator lookups.
            AddDefault(lintel);
            // The wall corner pieces pass false for the U-channel and are not reinforced lintels.
            AddDefault(CreateMegaBlockCornerPiece(PctText.SpecialMarkLeftCornerP, PctText.SpecialLintelLeftCornerDescWall, BlockRole.Wall, BlockShapeType.CornerLeft, thick, cornerLen, false, PctText.BlockColorSpecialLintelLeftCorner));
            AddDefault(CreateMegaBlockCornerPiece(PctText.SpecialMarkRightCornerP, PctText.SpecialLintelRightCornerDescWall, BlockRole.Wall, BlockShapeType.CornerRight, thick, cornerLen, false, PctText.BlockColorSpecialLintelRightCorner));

            // 5. U-block - supplied in 100 mm steps
            AddDefault(new BlockCatalogItem
            {
                BlockSystem = WallBlockSystem.MegaBlock,
                SeriesName = $"{ProjectConstants.DefaultSeriesPrefix}{thick:0}",
                MarkPrefix = PctText.SpecialMarkU,
                Description = PctText.MegaBlockUSeriesPrefix,
                Role = BlockRole.UShapeBelt,
                Shape = BlockShapeType.Regular,
                LengthMode = BlockLengthSupplyMode.SteppedRange,
                Length = ProjectConstants.RegularBlockLength,
                MinFactoryLength = 100.0,
                LengthStep = 100.0,
                Width = thick,
                Height = ProjectConstants.CourseHeight,
                LeftEdge = EdgeTopology.Tenon,
                RightEdge = EdgeTopology.Groove,
                HasUChannel = true,
                ColorHex = PctText.BlockColorInsulated
            });
            // The U corner pieces pass true for the U-channel, which makes HasCornerUBlockForWall
            // find them.
            AddDefault(CreateMegaBlockCornerPiece(PctText.MegaBlockLeftCornerUMark, PctText.MegaBlockLeftCornerUDesc, BlockRole.UShapeBelt, BlockShapeType.CornerLeft, thick, cornerLen, true, PctText.BlockColorInsulatedLeft));
            AddDefault(CreateMegaBlockCornerPiece(PctText.MegaBlockRightCornerUMark, PctText.MegaBlockRightCornerUDesc, BlockRole.UShapeBelt, BlockShapeType.CornerRight, thick, cornerLen, true, PctText.BlockColorInsulatedRight));

            // 6. Reinforced U-block lintel - fixed length
            AddDefault(new BlockCatalogItem
            {
                BlockSystem = WallBlockSystem.MegaBlock,
                SeriesName = $"{ProjectConstants.DefaultSeriesPrefix}{thick:0}",
                MarkPrefix = PctText.SpecialMarkUReinforced,
                Description = PctText.MegaBlockLintelUDesc,
                Role = BlockRole.UShapeBelt,
                Shape = BlockShapeType.Regular,
                LengthMode = BlockLengthSupplyMode.FixedLength,
                Length = ProjectConstants.RegularBlockLength,
                Width = thick,
                Height = ProjectConstants.CourseHeight,
                LeftEdge = EdgeTopology.Tenon,
                RightEdge = EdgeTopology.Groove,
                HasUChannel = true,
                IsReinforcedLintel = true,
                ColorHex = "#E60076"
            });
        }

        // ---- Standard RALMEBEX blocks ----
        AddDefault(new BlockCatalogItem
        {
            BlockSystem = WallBlockSystem.Ralmebex,
            SeriesName = PctText.RalmebexSeries,
            MarkPrefix = PctText.RalmebexBlockMarkP,
            Description = PctText.RalmebexSpecial100PadFloorDescription,
            Role = BlockRole.Wall,
            Shape = BlockShapeType.Regular,
            LengthMode = BlockLengthSupplyMode.FixedLength,
            Length = ProjectConstants.RalmebexBlockLength,
            Width = 100.0,
            Height = ProjectConstants.RalmebexCourseHeight,
            AllowLayOnSide = false, // Only flat course
            LeftEdge = EdgeTopology.FlatCut,
            RightEdge = EdgeTopology.FlatCut,
            AllowDoubleFlatOffcuts = true,
            ColorHex = PctText.BlockColorRalmebexStretcher
        });
        // Side-laid alternatives
        foreach (var sideWidth in new[] { 200.0, 400.0 })
        {
            // Both side-laid stretchers are flagged for side laying, which lets them also fit a
            // wall as thick as the Ralmebex course height, as MatchesWallCrossSection allows.
            AddDefault(new BlockCatalogItem
            {
                BlockSystem = WallBlockSystem.Ralmebex,
                SeriesName = PctText.RalmebexSeries,
                MarkPrefix = PctText.RalmebexBlockMarkP,
                Description = PctText.RalmebexStretcherSideLaidDescription,
                Role = BlockRole.Wall,
                Shape = BlockShapeType.Regular,
                LengthMode = BlockLengthSupplyMode.FixedLength,
                Length = ProjectConstants.RalmebexBlockLength,
                Width = sideWidth,
                Height = ProjectConstants.RalmebexCourseHeight,
                AllowLayOnSide = true,
                LeftEdge = EdgeTopology.FlatCut,
                RightEdge = EdgeTopology.FlatCut,
                AllowDoubleFlatOffcuts = true,
                ColorHex = PctText.BlockColorRalmebexStretcher
            });
        }

        // The Ralmebex lintel is a 2000 fixed item, 200 wide, that may lie on its side. It
        // therefore fits walls of 200 as well as walls as thick as the course height.
        AddDefault(new BlockCatalogItem
        {
            BlockSystem = WallBlockSystem.Ralmebex,
            SeriesName = PctText.RalmebexSeries,
            MarkPrefix = PctText.RalmebexSpecialReinforced,
            Description = PctText.RalmebexReinforcedLintelDescription,
            Role = BlockRole.Wall,
            Shape = BlockShapeType.Regular,
            LengthMode = BlockLengthSupplyMode.FixedLength,
            Length = 2000.0,
            Width = 200.0,
            Height = ProjectConstants.RalmebexCourseHeight,
            AllowLayOnSide = true,
            LeftEdge = EdgeTopology.FlatCut,
            RightEdge = EdgeTopology.FlatCut,
            HasUChannel = false,
            IsReinforcedLintel = true,
            ColorHex = PctText.BlockColorReinforcedLintel
        });

        // The Ralmebex U item is 400 wide and side-layable. The cleanup's narrow-U rule only
        // covers 100 and 200 widths, so it leaves this item in place.
        AddDefault(new BlockCatalogItem
        {
            BlockSystem = WallBlockSystem.Ralmebex,
            SeriesName = PctText.RalmebexSeries,
            MarkPrefix = PctText.RalmebexBlockMarkU,
            Description = PctText.RalmebexUChannelDescription,
            Role = BlockRole.UShapeBelt,
            Shape = BlockShapeType.Regular,
            LengthMode = BlockLengthSupplyMode.FixedLength,
            Length = ProjectConstants.RalmebexBlockLength,
            Width = 400.0,
            Height = ProjectConstants.RalmebexCourseHeight,
            AllowLayOnSide = true,
            LeftEdge = EdgeTopology.FlatCut,
            RightEdge = EdgeTopology.FlatCut,
            HasUChannel = true,
            AllowDoubleFlatOffcuts = true,
            ColorHex = PctText.BlockColorInsulated
        });
        
        // One save covers the cleanup above and every item added.
        SaveToDefaultFile();
    }

    /// <summary>
    /// Builds a fixed-length MegaBlock corner at the regular course height. The corner's own side
    /// is flat-cut and the other side is grooved, so a left corner has a flat left edge and a
    /// grooved right edge.
    /// </summary>
    private static BlockCatalogItem CreateMegaBlockCornerPiece(string markPrefix, string description, BlockRole role, BlockShapeType shape, double width, double length, bool hasUChannel, string colorHex)
    {
        var cat = new BlockCatalogItem
        {
            BlockSystem = WallBlockSystem.MegaBlock,
            SeriesName = $"{ProjectConstants.DefaultSeriesPrefix}{width:0}",
            MarkPrefix = markPrefix,
            Description = description,
            Role = role,
            Shape = shape,
            LengthMode = BlockLengthSupplyMode.FixedLength,
            Length = length,
            Width = width,
            Height = ProjectConstants.CourseHeight,
            LeftEdge = shape == BlockShapeType.CornerLeft ? EdgeTopology.FlatCut : EdgeTopology.Groove,
            RightEdge = shape == BlockShapeType.CornerRight ? EdgeTopology.FlatCut : EdgeTopology.Groove,
            HasUChannel = hasUChannel,
            ColorHex = colorHex
        };
        return cat;
    }

    /// <summary>
    /// Skips the item when any existing item, enabled or disabled, is equivalent. It never saves;
    /// AddStandardFactoryPreset saves once at the end.
    /// </summary>
    private void AddDefault(BlockCatalogItem item)
    {
        if (!ContainsEquivalentItem(item))
        {
            Items.Add(item);
        }
    }

    /// <summary>
    /// Filtering is deferred, so the result reflects Items at the moment it is enumerated. Callers
    /// that add to Items while working take a ToList copy first.
    /// </summary>
    public IEnumerable<BlockCatalogItem> GetActiveItems()
    {
        return Items.Where(i => i.IsEnabled);
    }

    /// <summary>
    /// Accepts the exact role, a wall item whose mark starts with the regular mark for a starter
    /// request (ignoring case), and any U-channel item for a U-belt request. A wall item without
    /// that mark is not a starter match.
    /// </summary>
    private static bool IsRoleMatch(BlockCatalogItem item, BlockRole desiredRole)
    {
        if (item.Role == desiredRole) return true;

        // Accept wall items carrying the regular mark as starter blocks
        if (desiredRole == BlockRole.Starter && item.Role == BlockRole.Wall && item.MarkPrefix.StartsWith(PctText.MegaBlockRegularMark, StringComparison.OrdinalIgnoreCase))
            return true;
            
        // Accept any item with a U-channel as a U-block
        if (desiredRole == BlockRole.UShapeBelt && item.HasUChannel)
            return true;
            
        return false;
    }

    /// <summary>
    /// An item fits a wall flat when its width equals the thickness, or on its side when it may lie
    /// on its side and its height equals the thickness, each within 1. When a course height is
    /// given, the orientation that fits must also give that installed height. For example, an item
    /// 400 wide and 300 high that may lie on its side fits a 300 wall only on its side, installed
    /// 400 high; it matches a course height of 400 but not one of 300.
    /// </summary>
    public static bool MatchesWallCrossSection(BlockCatalogItem item, double wallThickness, double preferredCourseHeight = 0.0)
    {
        var matchHorizontal = Math.Abs(item.Width - wallThickness) < 1.0;
        var matchVertical = item.AllowLayOnSide && Math.Abs(item.Height - wallThickness) < 1.0;
        if (!matchHorizontal && !matchVertical) return false;

        // Without a course height, either orientation is enough.
        if (preferredCourseHeight <= 0.1) return true;

        // Prefer a cross-section whose installed course height equals the course height of the wall.
        if (matchHorizontal && Math.Abs(item.Height - preferredCourseHeight) < 1.0) return true;
        if (matchVertical && Math.Abs(item.Width - preferredCourseHeight) < 1.0) return true;

        return false;
    }

    /// <summary>
    /// Gives the height the item shows when laid in this wall: its height when flat, its width when
    /// on its side. The orientation matching the given course height is preferred, then flat, then
    /// on its side. An item that fits neither way returns its height.
    /// </summary>
    public static double GetInstalledHeightForWall(BlockCatalogItem item, double wallThickness, double preferredCourseHeight = 0.0)
    {
        var matchHorizontal = Math.Abs(item.Width - wallThickness) < 1.0;
        var matchVertical = item.AllowLayOnSide && Math.Abs(item.Height - wallThickness) < 1.0;

        if (preferredCourseHeight > 0.1)
        {
            if (matchHorizontal && Math.Abs(item.Height - preferredCourseHeight) < 1.0)
                return item.Height;
            if (matchVertical && Math.Abs(item.Width - preferredCourseHeight) < 1.0)
                return item.Width;
        }

        if (matchHorizontal && item.Height > 0) return item.Height;
        if (matchVertical && item.Width > 0) return item.Width;

        // Reached when the item fits in neither orientation or has non-positive sizes. The raw
        // height is returned as it is.
        return item.Height;
    }

    /// <summary>
    /// RALMEBEX walls under 250 never have U-blocks. An empty active catalog counts as having them, so
    /// layouts still work from the defaults.
    /// </summary>
    public bool HasRegularUBlockForWall(WallBlockSystem system, double wallThickness, double preferredCourseHeight = 0.0)
    {
        // This rule runs before the catalog is read, so even an explicit Ralmebex U item does not
        // count on walls under 250.
        if (system == WallBlockSystem.Ralmebex && wallThickness < 250.0) return false;

        var items = GetActiveItems().ToList();
        // Ralmebex reaches this line only at 250 or more, so with no active items the answer is
        // true for both MegaBlock and Ralmebex.
        if (items.Count == 0)
            return system == WallBlockSystem.MegaBlock || wallThickness >= 250;

        // Any U-channel item counts through IsRoleMatch. When a course height is given it must
        // match here, with no fallback to other heights.
        return items.Any(i => i.BlockSystem == system &&
                              i.Shape == BlockShapeType.Regular &&
                              !i.IsReinforcedLintel &&
                              IsRoleMatch(i, BlockRole.UShapeBelt) &&
                              MatchesWallCrossSection(i, wallThickness, preferredCourseHeight));
    }

    /// <summary>
    /// RALMEBEX never has corner U-blocks, and an empty active catalog counts as having them. Without a
    /// left or right shape, both corners must exist. Course height is not checked here.
    /// </summary>
    public bool HasCornerUBlockForWall(WallBlockSystem system, double wallThickness, BlockShapeType? specificShape = null)
    {
        // This holds even when the catalog holds Ralmebex corner items.
        if (system == WallBlockSystem.Ralmebex) return false;

        var items = GetActiveItems().ToList();
        // With no active items at all the answer is true for MegaBlock, so corner layouts still
        // run.
        if (items.Count == 0) return true;

        // A left or right shape checks only that side. Any other value, including Regular or null,
        // requires both sides.
        if (specificShape.HasValue && (specificShape.Value == BlockShapeType.CornerLeft || specificShape.Value == BlockShapeType.CornerRight))
        {
            return items.Any(i => i.BlockSystem == system &&
                                  i.Shape == specificShape.Value &&
                                  !i.IsReinforcedLintel &&
                                  IsRoleMatch(i, BlockRole.UShapeBelt) &&
                                  MatchesWallCrossSection(i, wallThickness));
        }

        // The side checks use the same filters as the single-shape check, applied once per corner.
        var hasLeft = items.Any(i => i.BlockSystem == system &&
                                    i.Shape == BlockShapeType.CornerLeft &&
                                    !i.IsReinforcedLintel &&
                                    IsRoleMatch(i, BlockRole.UShapeBelt) &&
                                    MatchesWallCrossSection(i, wallThickness));

        var hasRight = items.Any(i => i.BlockSystem == system &&
                                     i.Shape == BlockShapeType.CornerRight &&
                                     !i.IsReinforcedLintel &&
                                     IsRoleMatch(i, BlockRole.UShapeBelt) &&
                                     MatchesWallCrossSection(i, wallThickness));

        return hasLeft && hasRight;
    }

    /// <summary>
    /// Collects every thickness the enabled items can fill: each width, plus each height of
    /// side-layable items, rounded and sorted ascending. With a null system all items count, and an
    /// empty result then falls back to the MegaBlock defaults, since null is not Ralmebex.
    /// </summary>
    public List<double> GetAvailableWallThicknesses(WallBlockSystem? system = null)
    {
        var matches = GetActiveItems();
        if (system.HasValue) matches = matches.Where(i => i.BlockSystem == system.Value);
        
        var widths = new HashSet<double>();
        foreach (var item in matches)
        {
            // Rounding merges near values, so items 299.8 and 300.2 wide both give 300.
            if (item.Width > 0) widths.Add(Math.Round(item.Width));
            // For example, a side-layable item 200 wide and 300 high offers both 200 and 300.
            if (item.AllowLayOnSide && item.Height > 0) widths.Add(Math.Round(item.Height));
        }
        
        // The defaults apply only when no enabled item has a positive width or a side-laid height.
        if (widths.Count == 0)
            return system == WallBlockSystem.Ralmebex ? new List<double>{100, 200, 300, 400} : new List<double>{300, 400};
            
        return widths.OrderBy(w => w).ToList();
    }

    /// <summary>
    /// Collects the course heights RALMEBEX wall and starter items give this thickness: the height when
    /// flat, the width when on side. A 300 wall with no items gets both the flat and edge heights.
    /// </summary>
    public List<double> GetAvailableRalmebexSideCourseHeights(double wallThickness = 300.0)
    {
        // Only regular, non-lintel wall and starter items count, so U items never add a course
        // height here.
        var ralmebexItems = GetActiveItems().Where(i => i.BlockSystem == WallBlockSystem.Ralmebex &&
                                                   i.Shape == BlockShapeType.Regular &&
                                                   !i.IsReinforcedLintel &&
                                                   (i.Role == BlockRole.Wall || i.Role == BlockRole.Starter)).ToList();
        var heights = new HashSet<double>();

        foreach (var item in ralmebexItems)
        {
            if (Math.Abs(item.Width - wallThickness) < 1.0 && item.Height > 0)
                heights.Add(Math.Round(item.Height));

            // For example, a 300 wall with a side-layable item 400 wide and 300 high gets a course
            // height of 400.
            if (item.AllowLayOnSide && Math.Abs(item.Height - wallThickness) < 1.0 && item.Width > 0)
                heights.Add(Math.Round(item.Width));
        }

        if (heights.Count == 0)
        {
            // The 300 check uses a tolerance under 1, so 300.5 also gets both defaults.
            return Math.Abs(wallThickness - 300.0) < 1.0
                ? new List<double> { ProjectConstants.RalmebexFlatCourseHeight, ProjectConstants.RalmebexEdgeCourseHeight }
                : new List<double> { ProjectConstants.RalmebexCourseHeight };
        }

        return heights.OrderBy(h => h).ToList();
    }

    /// <summary>
    /// Corner means only the left and right corner shapes; regular means only the Regular shape.
    /// Shapes of any other kind appear in neither list.
    /// </summary>
    public List<string> GetAvailableMarkPrefixes(bool forCorner)
    {
        // Distinct ignores case and keeps the first spelling met in catalog order.
        var prefixes = GetActiveItems()
            .Where(i => forCorner
                ? (i.Shape == BlockShapeType.CornerLeft || i.Shape == BlockShapeType.CornerRight)
                : i.Shape == BlockShapeType.Regular)
            .Select(i => i.MarkPrefix)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
            
        if (prefixes.Count == 0)
        {
            // The defaults apply only when no enabled item of that kind has a non-blank prefix.
            return forCorner 
                ? new List<string> { PctText.SpecialMarkLeftCornerP, PctText.SpecialMarkRightCornerP, PctText.MegaBlockLeftCornerMark, PctText.MegaBlockRightCornerMark, PctText.MegaBlockLeftCornerUMark, PctText.MegaBlockRightCornerUMark }
                : new List<string> { PctText.SpecialMarkP, PctText.MegaBlockRegularMark, PctText.SpecialMarkReinforcedLintel, PctText.SpecialMarkU, PctText.SpecialMarkUReinforced, PctText.RalmebexBlockMarkP, PctText.RalmebexSpecialReinforced, PctText.RalmebexBlockMarkU };
        }
        return prefixes;
    }

    /// <summary>
    /// Side-layable items offer both width and height. The defaults depend on whether the mark
    /// equals or only starts with the RALMEBEX series name.
    /// </summary>
    public List<int> GetAvailableWidthsForMark(string markPrefix, bool isCorner)
    {
        // Unlike GetAvailableMarkPrefixes, corner here means any shape other than Regular. The
        // mark comparison ignores case. Widths are rounded to whole numbers; non-positive values
        // are dropped, and the rest are sorted ascending.
        var widths = GetActiveItems()
            .Where(i => string.Equals(i.MarkPrefix, markPrefix, StringComparison.OrdinalIgnoreCase) &&
                        (isCorner
                            ? i.Shape != BlockShapeType.Regular
                            : i.Shape == BlockShapeType.Regular))
            .SelectMany(i => i.AllowLayOnSide
                ? new[] { (int)Math.Round(i.Width), (int)Math.Round(i.Height) }
                : new[] { (int)Math.Round(i.Width) })
            .Where(len => len > 0)
            .Distinct()
            .OrderBy(len => len)
            .ToList();
            
        if (widths.Count == 0)
        {
            // Equality is checked before StartsWith because a mark equal to the series name also
            // starts with it and would otherwise get the narrower default list.
            if (string.Equals(markPrefix, PctText.RalmebexSeries, StringComparison.OrdinalIgnoreCase))
                return new List<int> { 100, 200, 300, 400 };
            if (markPrefix.StartsWith(PctText.RalmebexSeries, StringComparison.OrdinalIgnoreCase))
                return new List<int> { 200, 300, 400 };
            return new List<int> { 300, 400 };
        }
        return widths;
    }

    /// <summary>
    /// Finds an enabled item by mark, preferring items that are not restored, then fixed-length
    /// items, then longer items. It returns null only when no enabled item has the mark at all.
    /// </summary>
    public BlockCatalogItem FindCatalogItem(string markPrefix, double width, bool isCorner = false, bool isLeftCorner = true, double preferredHeight = 0.0)
    {
        var matches = GetActiveItems()
            .Where(i => string.Equals(i.MarkPrefix, markPrefix, StringComparison.OrdinalIgnoreCase))
            .OrderBy(i => i.IsRestoredFromProject ? 1 : 0)
            .ThenBy(i => i.LengthMode == BlockLengthSupplyMode.FixedLength ? 0 : 1)
            .ThenByDescending(i => i.Length)
            .ToList();
        if (isCorner)
        {
            var shape = isLeftCorner ? BlockShapeType.CornerLeft : BlockShapeType.CornerRight;
            // Corner lookups try the exact corner side at the given width, then any item of that
            // width, then the first item with the mark.
            return matches.FirstOrDefault(i => i.Shape == shape && Math.Abs(i.Width - width) < 1.0) ??
                   matches.FirstOrDefault(i => Math.Abs(i.Width - width) < 1.0) ??
                   matches.FirstOrDefault();
        }

        // For regular lookups a course-height match is tried first. Only Regular items qualify at
        // that step.
        if (preferredHeight > 0.1)
        {
            var exactCross = matches.FirstOrDefault(i => i.Shape == BlockShapeType.Regular &&
                                                         MatchesWallCrossSection(i, width, preferredHeight));
            if (exactCross != null) return exactCross;
        }

        // The last fallback ignores shape and width, so a caller can get an item of another size
        // when the mark exists only in other sizes.
        return matches.FirstOrDefault(i => i.Shape == BlockShapeType.Regular && MatchesWallCrossSection(i, width)) ??
               matches.FirstOrDefault();
    }

    /// <summary>
    /// Finds the enabled catalog item that best represents a placed block, or null when none fits.
    /// Stages run in order: the regular-item resolver, the stored Id, the custom prefix, and
    /// finally system, shape and reinforcement.
    /// </summary>
    public BlockCatalogItem MatchBlockModel(BlockModel block)
    {
        // A null block is answered with null. An empty active catalog also returns null, so the Id
        // lookup below never runs then.
        if (block == null) return null;
        var items = GetActiveItems().ToList();
        if (items.Count == 0) return null;

        var bWidth = Math.Round(block.Width);
        var bHeight = Math.Round(block.Height);
        // The length used is the placed length, or the factory length when none is placed. The
        // factory length used is the larger of the two. For example, a placed 1180 with a factory
        // 1200 gives 1180 and 1200.
        var bLen = Math.Round(block.Length > 0 ? block.Length : block.FactoryLength);
        var bFactory = Math.Round(block.FactoryLength > 0 ? Math.Max(block.FactoryLength, bLen) : bLen);

        // 1. Regular, non-reinforced block: ignore ID and custom marking.
        //    Resolve the most suitable Regular block for this cross-section and length.
        if (block.Shape == BlockShapeType.Regular && !block.IsReinforced)
        {
            // Regular, non-reinforced blocks ignore their Id and custom prefix. The block's own
            // height serves as the preferred course height. A non-null item comes back whenever
            // any regular item fits the block's width, so the later stages run for such blocks
            // only when none does.
            var smallestMatch = ResolveSmallestRegularCatalogItem(block.BlockSystem, bWidth, block.Role, bLen, bHeight).Item;
            if (smallestMatch != null) return smallestMatch;
        }

        // 2. Direct pointer (for specials, corners, and user-customized/ChangeType blocks)
        if (block.CatalogItemId.HasValue)
        {
            // The Id is searched among enabled items first and then among all items, so a disabled
            // item can still be bound through its Id.
            var match = items.FirstOrDefault(i => i.Id == block.CatalogItemId.Value) ??
                        Items.FirstOrDefault(i => i.Id == block.CatalogItemId.Value);
            // The stored Id is honoured only when the item is at most 0.5 shorter than the block
            // and fits its width flat or on its side.
            if (match != null && match.Length >= bLen - 0.5 && MatchesWallCrossSection(match, bWidth))
                return match;
        }

        // 3. Match by custom prefix AND cross-section AND length
        if (!string.IsNullOrWhiteSpace(block.CustomMarkPrefix))
        {
            // Prefix matches rank by course-height match, then whether long enough, then orderable
            // length, then closeness to the factory length.
            var prefMatch = items.Where(i => string.Equals(i.MarkPrefix, block.CustomMarkPrefix, StringComparison.OrdinalIgnoreCase) &&
                                             MatchesWallCrossSection(i, bWidth))
                                 .OrderBy(i => (bHeight > 0 && MatchesWallCrossSection(i, bWidth, bHeight)) ? 0 : 1)
                                 .ThenBy(i => i.Length >= bLen - 0.5 ? 0 : 1)
                                 .ThenBy(i => i.GetOrderableFactoryLength(bLen))
                                 .ThenBy(i => Math.Abs(i.Length - bFactory))
                                 .ToList();
            // The first prefix match is returned whatever its system, shape or role, as long as it
            // fits the width.
            if (prefMatch.Count > 0) return prefMatch[0];
        }

        // 4. Match by matching cross-section/role/length parameters
        var lenMatch = items.Where(i => i.BlockSystem == block.BlockSystem &&
                                        i.Shape == block.Shape &&
                                        i.IsReinforcedLintel == block.IsReinforced &&
                                        MatchesWallCrossSection(i, bWidth))
                            .OrderBy(i => IsRoleMatch(i, block.Role) ? 0 : 1)
                            .ThenBy(i => (bHeight > 0 && MatchesWallCrossSection(i, bWidth, bHeight)) ? 0 : 1)
                            .ThenBy(i => i.Length >= bLen - 0.5 ? 0 : 1)
                            .ThenBy(i => i.GetOrderableFactoryLength(bLen))
                            .ThenBy(i => Math.Abs(i.Length - bFactory))
                            .ToList();
        // Role match ranks first here, ahead of course height and length; the result is null when
        // nothing of this system, shape and reinforcement fits the width.
        return lenMatch.FirstOrDefault();
    }

    /// <summary>
    /// Returns the installed course height for a wall, trying in order: a wall or starter item
    /// matching the preferred height, a flat wall or starter item, the narrowest side-laid wall or
    /// starter item, then any flat regular item. After that come the system defaults. The first
    /// three stages pick the first match in catalog order, so reordering the catalog can change the
    /// result.
    /// </summary>
    public double GetCourseHeightForWall(WallBlockSystem system, double wallThickness, double preferredCourseHeight = 0.0)
    {
        var candidates = GetActiveItems().Where(i => i.BlockSystem == system && i.Shape == BlockShapeType.Regular && !i.IsReinforcedLintel).ToList();

        if (preferredCourseHeight > 0.1)
        {
            var roleMatch = candidates.FirstOrDefault(i => (i.Role == BlockRole.Wall || i.Role == BlockRole.Starter) &&
                                                            MatchesWallCrossSection(i, wallThickness, preferredCourseHeight));
            // The installed height comes from GetInstalledHeightForWall, so a side-laid match
            // returns its width.
            if (roleMatch != null) return GetInstalledHeightForWall(roleMatch, wallThickness, preferredCourseHeight);
        }

        // This stage ignores the preferred height, so with a preference that nothing matched, the
        // first flat item's height is returned.
        var flexibleWall = candidates.FirstOrDefault(i => (i.Role == BlockRole.Wall || i.Role == BlockRole.Starter) && Math.Abs(i.Width - wallThickness) < 1.0);
        if (flexibleWall != null && flexibleWall.Height > 0) return flexibleWall.Height;

        // Among side-laid items the narrowest wins. Its width becomes the installed height.
        var fallback = candidates.Where(i => (i.Role == BlockRole.Wall || i.Role == BlockRole.Starter) && 
                                             (i.AllowLayOnSide && Math.Abs(i.Height - wallThickness) < 1.0))
                                 .OrderBy(i => i.Width)
                                 .FirstOrDefault();
        if (fallback != null && fallback.Width > 0) return fallback.Width;
        
        // This stage accepts any role, including U items.
        var any = candidates.FirstOrDefault(i => Math.Abs(i.Width - wallThickness) < 1.0);
        if (any != null && any.Height > 0) return any.Height;

        if (system == WallBlockSystem.Ralmebex)
        {
            // A 300 RALMEBEX wall with no items uses the edge height when 350 or more is asked for,
            // else the flat height. The tolerance here is 0.1.
            if (Math.Abs(wallThickness - 300.0) < 0.1)
                return preferredCourseHeight >= 350.0 ? ProjectConstants.RalmebexEdgeCourseHeight : ProjectConstants.RalmebexFlatCourseHeight;
            // Ralmebex walls of any other thickness, with no fitting items, use the single
            // Ralmebex course height.
            return ProjectConstants.RalmebexCourseHeight;
        }
        // Any system other than Ralmebex falls back to the regular course height.
        return ProjectConstants.CourseHeight;
    }

    /// <summary>
    /// Only RALMEBEX walls of 250 or more with an available U role get their own top course height: the
    /// U item's height as installed.
    /// </summary>
    public double GetTopCourseHeightForWall(WallBlockSystem system, double wallThickness, double baseCourseHeight)
    {
        // Every system other than Ralmebex keeps the base height of its course.
        if (system != WallBlockSystem.Ralmebex) return baseCourseHeight;

        // If thinner than 250mm, Ralmebex does not use special course heights at all
        if (wallThickness < 250.0) return baseCourseHeight;

        // If a catalog U-block is missing, Ralmebex does not replace the upper-most course
        if (ResolveAvailableRole(WallBlockSystem.Ralmebex, wallThickness, BlockRole.UShapeBelt) != BlockRole.UShapeBelt) return baseCourseHeight;

        // Resolve the catalog item for this wall to derive its height
        var uItem = ResolveCatalogItemForGenerator(WallBlockSystem.Ralmebex, wallThickness, BlockRole.UShapeBelt, BlockShapeType.Regular);
        // The item comes from the generator lookup for a U request on a regular shape. Because the
        // role check above passed, the pool has an item matching that role.
        if (uItem != null)
        {
            // No preferred height is passed, so the flat orientation wins when the item fits both
            // ways. For example, a 400-wide U item at the course height gives the course height on
            // a 400 wall.
            var h = GetInstalledHeightForWall(uItem, wallThickness);
            if (h > 0) return h;
        }

        // A 300 wall whose U item gives no height uses the RALMEBEX edge course height.
        if (Math.Abs(wallThickness - 300.0) < 1.0) return ProjectConstants.RalmebexEdgeCourseHeight;
        // Walls other than 300 whose U item gives no height keep the base height.
        return baseCourseHeight;
    }

    /// <summary>
    /// Returns the role the generator should use for this wall: the desired role when some fitting
    /// item offers it, otherwise a fallback role, or the desired role unchanged when no item fits
    /// at all.
    /// </summary>
    public BlockRole ResolveAvailableRole(WallBlockSystem system, double wallThickness, BlockRole desiredRole, BlockShapeType shape = BlockShapeType.Regular, double preferredCourseHeight = 0.0)
    {
        if (system == WallBlockSystem.Ralmebex && desiredRole == BlockRole.UShapeBelt && wallThickness < 250.0)
            desiredRole = BlockRole.Wall;

        var pool = GetActiveItems().Where(i => i.BlockSystem == system && i.Shape == shape && !i.IsReinforcedLintel && MatchesWallCrossSection(i, wallThickness)).ToList();
        // With no fitting items the role is returned as asked, leaving callers to their defaults.
        if (pool.Count == 0) return desiredRole;

        // U requests skip the course-height narrowing, so a U item of another height still counts
        // as available.
        if (preferredCourseHeight > 0.1 && desiredRole != BlockRole.UShapeBelt)
        {
            var exactPool = pool.Where(i => MatchesWallCrossSection(i, wallThickness, preferredCourseHeight)).ToList();
            // Narrowing happens only when something matches the height; otherwise the whole pool
            // is used.
            if (exactPool.Count > 0) pool = exactPool;
        }

        // IsRoleMatch lets any U-channel item satisfy a U request, and a wall item with the
        // regular mark satisfy a starter request.
        if (pool.Any(i => IsRoleMatch(i, desiredRole))) return desiredRole;
        
        // Fallback for U-Belt when regular U-stretcher is unavailable: fallback to Wall if available
        if (desiredRole == BlockRole.UShapeBelt)
        {
             // A U request falls back to Wall only when a plain Wall item exists; a Starter item
             // is not accepted here.
             if (pool.Any(i => i.Role == BlockRole.Wall)) return BlockRole.Wall;
        }

        if (desiredRole == BlockRole.Starter)
        {
            // Starter falls back to Wall, and below, Wall falls back to Starter.
            if (pool.Any(i => i.Role == BlockRole.Wall)) return BlockRole.Wall;
        }

        if (desiredRole == BlockRole.Wall)
        {
            if (pool.Any(i => i.Role == BlockRole.Starter))
                return BlockRole.Starter;
        }

        // Any other case takes the role of the first pool item in catalog order. The pool is
        // non-empty here because of the check above.
        return pool[0].Role;
    }
}
