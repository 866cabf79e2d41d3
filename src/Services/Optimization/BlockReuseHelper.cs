/*
 * Assigns warehouse stock to single wall blocks and links the two both ways: the block stores the
 * item id, and the item stores the block, course and line that use it. Each entry point first
 * tries to keep the block's current item. Before that, it scraps offcuts that the block's earlier
 * assignment left in the pool, and it releases the item if it cannot be kept. It then claims a
 * user catalog block and, failing that, takes the best pooled bulk item. Offcuts created here
 * carry the block id, which is how the next call for the same block finds and scraps them. The
 * MegaBlock path can, as a last resort, split one span into two or three pooled offcuts whose
 * joints must avoid forbidden neighbour seams.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using DaltaZo.Constants;
using DaltaZo.Models;
using DaltaZo.Services;
using DaltaZo.Services.Rendering3D;

namespace DaltaZo.Services.Optimization
{
    /// <summary>
    /// Assigns warehouse stock to single wall blocks. The Ralmebex path always cuts flat at both ends.
    /// The MegaBlock path keeps tenon and groove edges where it can, and can fill one span with two
    /// or three pooled offcuts. Each assignment marks the item Used and records any usable leftover
    /// as a new offcut tied to the block id.
    /// </summary>
    internal static class BlockReuseHelper
    {
        /// <summary>
        /// Tries the current item first, then the user catalog, then pooled bulk stock. A target
        /// within 0.5 of maxLength can only come from user inventory or the catalog, because the
        /// bulk fallback is skipped for such targets.
        /// </summary>
        public static bool TryReuseExisting(BlockModel block, LineModel line, int targetLen, double maxLength, 
            int innerRegionStart, int innerRegionEnd, ProjectWarehouse? warehouse)
        {
            // This early exit leaves the block's existing assignment exactly as it was; nothing is
            // released or scrapped.
            if (warehouse == null || block.IsReinforced || block.HasAngledCut) return false;

            // The height falls back from the block, to the course, to the Ralmebex course constant.
            // Stock and catalog matching both need a nonzero height.
            var catalogHeight = block.Height > 0 ? block.Height : (line.GetCourseHeight(block.CourseIndex) > 0 ? line.GetCourseHeight(block.CourseIndex) : ProjectConstants.RalmebexCourseHeight);
            // The lookup is for a Regular, non-reinforced shape. If nothing resolves, the minimum
            // cut length falls back to the constant and on-site cutting is treated as allowed.
            var catalogItemForResolution = BlockCatalogService.Instance.ResolveCatalogItemForGenerator(WallBlockSystem.Ralmebex, line.Thickness, block.Role, BlockShapeType.Regular, false, catalogHeight);
            var minCutLength = catalogItemForResolution?.MinCutLength ?? ProjectConstants.MinCutLength;

            // 1. Resolve currently assigned item if any
            WarehouseItem? currentItem = block.WarehouseItemId.HasValue ? warehouse.GetAllItems().FirstOrDefault(i => i.Id == block.WarehouseItemId.Value) : null;
            // The target is an int. With maxLength 2000, a target of 2000 counts as at maximum,
            // but 1999 does not, since 1999 >= 1999.5 is false.
            bool targetAtMaximum = targetLen >= maxLength - 0.5;

            // 2. TRY TO USE CURRENT ITEM (If it's long enough)
            if (currentItem != null)
            {
                // User inventory items skip the role compatibility check entirely.
                bool canUseCurrent = currentItem.IsUserInventory || IsCompatibleWithPlaceholder(currentItem.Role, block.Role, block.CourseIndex);
                
                // The scrap runs before the keep decision, so a kept item also loses its old
                // leftover. ApplyTheoryCutToBlock then records a fresh leftover for the new
                // targetLen; without this step, repeated calls would pile up offcuts for one
                // block.
                ScrapOffcutsFromBlock(warehouse, block.Id); // Discard offcuts left by the previous assignment

                // The 0.5 tolerance lets an item of 1999.6 serve a target of 2000.
                if (canUseCurrent && currentItem.Length >= targetLen - 0.5)
                {
                    // A pooled item is not kept when the target is at maximum. It is released and
                    // only the catalog is searched afterwards.
                    if (!targetAtMaximum || currentItem.IsUserInventory)
                    {
                        ApplyTheoryCutToBlock(block, line, currentItem, targetLen, innerRegionStart, innerRegionEnd, minCutLength, warehouse);
                        return true;
                    }
                }

                // Item cannot be kept, release it back to pool so it can be consumed correctly
                ReleaseItem(currentItem);
            }

            // CLEAR CURRENT ASSIGNMENT (Since we are looking for a new item)
            block.WarehouseItemId = null;
            // These resets also run when there was no current item, so a block whose id pointed
            // nowhere ends up unassigned.
            block.IsOffcut = false;
            block.SourceInfo = null;

            // The user catalog is searched before pooled stock. The on-site cutting flag comes
            // from the resolved catalog item, or defaults to true.
            var claimedItem = warehouse.TryTakeUserCatalogBlock(
                targetLen,
                line.Thickness,
                catalogHeight,
                WallBlockSystem.Ralmebex,
                block.Role,
                BlockShapeType.Regular,
                false,
                block.CourseIndex,
                targetLineId: line.Id,
                allowOnSiteCutting: catalogItemForResolution?.AllowOnSiteCutting ?? true);

            if (claimedItem != null)
            {
                ApplyTheoryCutToBlock(block, line, claimedItem, targetLen, innerRegionStart, innerRegionEnd, minCutLength, warehouse);
                return true;
            }

            // At maximum length there is no bulk fallback, and the block stays cleared.
            if (targetAtMaximum) return false;

            // GENERIC FALLBACK PHASE: Search the pooled bulk blocks and offcuts
            var bulkItem = TryTakeGenericBulkBlock(warehouse, WallBlockSystem.Ralmebex, targetLen, maxLength, line.Thickness,
                catalogHeight, block.CourseIndex, block.Role, false, line.Id);

            if (bulkItem != null)
            {
                // The bulk item arrives already marked Used for this course and line;
                // ApplyTheoryCutToBlock adds the block link.
                ApplyTheoryCutToBlock(block, line, bulkItem, targetLen, innerRegionStart, innerRegionEnd, minCutLength, warehouse);
                return true;
            }

            // On failure the block holds no item, IsOffcut is false and SourceInfo is null.
            return false;
        }

        /// <summary>
        /// The target length is largestStoreLength when that is positive, else the inner region
        /// width; both are floored at 50. For a region of 1200..1800 the ceiling is 600, so
        /// largestStoreLength 0 gives 600 and largestStoreLength 700 gives 700.
        /// </summary>
        public static bool TryCutToExactFit(BlockModel block, LineModel line, double directionX, double directionY,
            int innerRegionStart, int innerRegionEnd, bool trimStartTenon, bool trimEndTenon, string? extraNote,
            ProjectWarehouse? warehouse, List<BlockModel> allBlocks,
            IReadOnlyList<PhysicalSeam> forbiddenNeighborSeams, double integrityOverlap, int largestStoreLength = 0)
        {
            var upperCeiling = Math.Max(50, innerRegionEnd - innerRegionStart);
            var targetLen = largestStoreLength > 0 ? Math.Max(50, largestStoreLength) : upperCeiling;
            // A target more than 5 above the region width counts as widened. For example, 700
            // against a ceiling of 600 is widened, and a widened target never reaches the
            // multi-piece fallback.
            bool widenedBeyondCeiling = targetLen > upperCeiling + 5;
            // Unlike the Ralmebex path, the height falls back to ProjectConstants.CourseHeight.
            var catalogHeight = block.Height > 0 ? block.Height : (line.GetCourseHeight(block.CourseIndex) > 0 ? line.GetCourseHeight(block.CourseIndex) : ProjectConstants.CourseHeight);
            // Unlike the Ralmebex path, the catalog is resolved with height 0 here.
            var noCutItem = BlockCatalogService.Instance.ResolveCatalogItemForGenerator(WallBlockSystem.MegaBlock, line.Thickness, block.Role, BlockShapeType.Regular, false, 0d);
            var noCutLength = noCutItem?.MinCutLength ?? ProjectConstants.MinCutLength;

            // Stock-length limits on this path use this value and not a passed-in maximum.
            var maxStockLength = BlockTolerances.GetMaxStockLength(line);

            // 1. Resolve item
            WarehouseItem? currentItem = (warehouse != null && block.WarehouseItemId.HasValue) ? warehouse.GetAllItems().FirstOrDefault(i => i.Id == block.WarehouseItemId.Value) : null;
            // This is captured before the assignment is cleared. It is also true for an offcut
            // flag without an id. It decides whether a stock-length target may still try the
            // catalog, and whether span assembly may run.
            var hadAssignedItem = block.IsOffcut || block.WarehouseItemId.HasValue;

            // 2. TRY TO USE CURRENT ITEM
            if (currentItem != null)
            {
                if (warehouse != null)
                {
                    // As in the Ralmebex path, the scrap happens before the keep decision, and
                    // ApplyPerfectMatch records a new leftover if the item is kept.
                    ScrapOffcutsFromBlock(warehouse, block.Id); // Discard offcuts left by the previous assignment
                }

                // Role compatibility and the 0.5 length tolerance are the same as in
                // TryReuseExisting.
                if ((currentItem.IsUserInventory || IsCompatibleWithPlaceholder(currentItem.Role, block.Role, block.CourseIndex)) &&
                    currentItem.Length >= targetLen - 0.5)
                {
                    // As in the Ralmebex path, a target at stock length may only be kept from user
                    // inventory.
                    if (currentItem.IsUserInventory || targetLen < maxStockLength - 0.5)
                    {
                        ApplyPerfectMatch(block, line, currentItem, targetLen, innerRegionStart, innerRegionEnd,
                            trimStartTenon, trimEndTenon, extraNote, noCutLength, warehouse);
                        return true;
                    }
                }

                // Release makes the item Available again, so the claims below can pick it up
                // again, including for this same block.
                ReleaseItem(currentItem);
            }

            // CLEAR CURRENT ASSIGNMENT
            block.WarehouseItemId = null;
            // With a null warehouse these fields are still reset before the false return below.
            block.IsOffcut = false;
            block.SourceInfo = null;

            // Reinforcement is checked only after the keep attempt, so a reinforced block can
            // still keep a fitting current item. A stock-length target with no earlier assignment
            // stops here; one with an earlier assignment still tries the catalog.
            if (warehouse == null || block.IsReinforced || (!hadAssignedItem && targetLen >= maxStockLength - 0.5)) return false;

            var claimedItem = warehouse.TryTakeUserCatalogBlock(
                targetLen,
                line.Thickness,
                catalogHeight,
                WallBlockSystem.MegaBlock,
                block.Role,
                BlockShapeType.Regular,
                false,
                block.CourseIndex,
                targetLineId: line.Id,
                allowOnSiteCutting: noCutItem?.AllowOnSiteCutting ?? true);

            if (claimedItem != null)
            {
                ApplyPerfectMatch(block, line, claimedItem, targetLen, innerRegionStart, innerRegionEnd,
                    trimStartTenon, trimEndTenon, extraNote, noCutLength, warehouse);
                return true;
            }

            // Stock-length targets never search pooled bulk stock.
            if (targetLen >= maxStockLength - 0.5) return false;

            // A flat edge is required when the start tenon is trimmed. keepsTenon is true only
            // when neither end is trimmed, so the edge ordering in TryTakeGenericBulkBlock is
            // always active on this path.
            var bulkItem = TryTakeGenericBulkBlock(warehouse, WallBlockSystem.MegaBlock, targetLen, maxStockLength, line.Thickness,
                catalogHeight, block.CourseIndex, block.Role, trimStartTenon, line.Id, !trimStartTenon && !trimEndTenon);

            // If no single item fits, the span assembly below runs only for a target that is not
            // widened, a block that had an assignment, and non-null block and seam lists.
            if (bulkItem != null)
            {
                ApplyPerfectMatch(block, line, bulkItem, targetLen, innerRegionStart, innerRegionEnd,
                    trimStartTenon, trimEndTenon, extraNote, noCutLength, warehouse);
                return true;
            }

            // Last resort: assemble the span from several pooled pieces
            return !widenedBeyondCeiling && hadAssignedItem && allBlocks != null && forbiddenNeighborSeams != null &&
                   TryResolveSingleBlockSpan(block, line, directionX, directionY, innerRegionStart, innerRegionEnd, targetLen,
                       catalogHeight, extraNote, noCutLength, warehouse, allBlocks, forbiddenNeighborSeams, integrityOverlap);
        }

        /// <summary>
        /// Only Available, non-user items whose source block is this block are scrapped. An item
        /// already Used elsewhere keeps its status. An empty id returns at once, so offcuts with an
        /// empty source id are never touched here.
        /// </summary>
        private static void ScrapOffcutsFromBlock(ProjectWarehouse warehouse, Guid blockId)
        {
            if (blockId == Guid.Empty) return;
            foreach (var item in warehouse.GetAllItems())
            {
                if (!item.IsUserInventory && item.Status == WarehouseItemStatus.Available && 
                    item.SourceInfo?.SourceBlockId == blockId)
                {
                    item.Status = WarehouseItemStatus.Scrapped;
                }
            }
        }

        /// <summary>
        /// Returns the item to the pool and clears every usage link that the Apply methods set.
        /// </summary>
        private static void ReleaseItem(WarehouseItem item)
        {
            item.Status = WarehouseItemStatus.Available;
            item.UsedInBlockId = null;
            item.UsedInCourseIndex = null;
            item.UsedInLineId = null;
            item.UsedInWallMark = LocalizationManager.ihe();
            item.UsedInPlaneName = LocalizationManager.ihe();
        }

        /// <summary>
        /// A direct pass-through to ProjectWarehouse. The default course index is -1.
        /// </summary>
        internal static bool IsCompatibleWithPlaceholder(BlockRole a, BlockRole b, int courseIndex = -1)
        {
            return ProjectWarehouse.IsCompatibleWithPlaceholder(a, b, courseIndex);
        }

        /// <summary>
        /// Filters the pool and claims the first item after ordering. It sets Used, course and line
        /// but not UsedInBlockId; the Apply method that receives the item sets that.
        /// </summary>
        internal static WarehouseItem? TryTakeGenericBulkBlock(ProjectWarehouse warehouse, WallBlockSystem system, int targetLen, 
            double maxLength, double lineThickness, double height, int courseIndex, BlockRole itemRole, bool requireFlatEdge,
            Guid targetLineId, bool? keepsTenon = null)
        {
            // Double-flat items are allowed when either of the two constants is set.
            bool allowDoubleFlat = ProjectConstants.AllowDoubleFlatOffcuts || ProjectConstants.AllowLocklessOffcutPairing;

            // Candidates must be Available, not user inventory, of the same system, and available
            // by this course. They must also match role, width and height within 0.5 and have a
            // length in [target-0.5, max+0.5]. After the edge rank, an item within 1 of the target
            // wins, then the shortest. For a target of 600 and equal ranks, 601 comes before 650,
            // which comes before 900.
            var item = warehouse.GetAllItems()
                .Where(i => i.Status == WarehouseItemStatus.Available && 
                            !i.IsUserInventory &&
                            i.BlockSystem == system &&
                            i.AvailableFromCourse <= courseIndex &&
                            IsCompatibleWithPlaceholder(i.Role, itemRole, courseIndex) &&
                            Math.Abs(i.Width - lineThickness) < 0.5 &&
                            Math.Abs(i.Height - height) < 0.5 &&
                            i.Length >= targetLen - 0.5 &&
                            i.Length <= maxLength + 0.5)
                .Where(i => system == WallBlockSystem.Ralmebex || !requireFlatEdge || i.LeftEdge == EdgeTopology.FlatCut || i.RightEdge == EdgeTopology.FlatCut)
                .Where(i => system == WallBlockSystem.Ralmebex || allowDoubleFlat || i.LeftEdge != EdgeTopology.FlatCut || i.RightEdge != EdgeTopology.FlatCut)
                .OrderBy(i =>
                {
                    // Ralmebex ignores edges. If the tenon is not kept, items with a right groove come
                    // first. Otherwise, items with a left tenon come first.
                    if (system == WallBlockSystem.Ralmebex || !keepsTenon.HasValue) return 0;
                    if (!keepsTenon.Value) return i.RightEdge != EdgeTopology.Groove ? 1 : 0;
                    return i.LeftEdge != EdgeTopology.Tenon ? 1 : 0;
                })
                .ThenBy(i => Math.Abs(i.Length - targetLen) <= 1 ? 0 : 1) // Exact-size priority
                .ThenBy(i => i.Length)
                .FirstOrDefault();

            if (item == null) return null;

            // Claiming here keeps a later search in the same pass from returning the same item.
            item.Status = WarehouseItemStatus.Used;
            item.UsedInCourseIndex = courseIndex;
            item.UsedInLineId = targetLineId;
            return item;
        }

        /// <summary>
        /// Ralmebex assignment: the block gets exactly targetLen with flat cuts at both ends. The note
        /// is rebuilt from scratch on every call.
        /// </summary>
        internal static void ApplyTheoryCutToBlock(BlockModel block, LineModel line, WarehouseItem item, int targetLen,
            int innerRegionStart, int innerRegionEnd, double minCutLength, ProjectWarehouse? warehouse)
        {
            // The block is set first, then the item is linked to it. Both ends are always FlatCut
            // and the tenon flag is cleared.
            block.Length = targetLen;
            block.WarehouseItemId = item.Id;
            block.LeftEdge = EdgeTopology.FlatCut;
            block.RightEdge = EdgeTopology.FlatCut;
            block.IsTenonCutOff = false;
            
            item.Status = WarehouseItemStatus.Used;
            item.UsedInBlockId = block.Id;
            item.UsedInCourseIndex = block.CourseIndex;
            item.UsedInLineId = line.Id;

            // The opening check covers the inner region, not the block's own length.
            bool conflict = IsRalmebexOpeningZone(line, block.CourseIndex, innerRegionStart, innerRegionEnd);
            block.HasOpeningCutout = conflict;

            var sharedNote = block.Note;
            // The custom marker is read from the old note before the note is rebuilt, and it is
            // carried over as the last part.
            bool isNoteCustom = sharedNote != null && sharedNote.Contains(LocalizationManager.jpp(), StringComparison.OrdinalIgnoreCase);
            // The leftover is rounded and floored at zero. An item of 2000 for a target of 1450
            // leaves 550; an item of 1449.7 for 1450 rounds to 0.
            var totalOff = Math.Max(0, (int)Math.Round(item.Length - targetLen));
            var theoryHeight = block.Height > 0 ? block.Height : line.GetCourseHeight(block.CourseIndex);

            var localNoteParts = new List<string>();
            // A line thickness within 0.1 of 300 adds a leading note part.
            if (Math.Abs(line.Thickness - 300.0) < 0.1)
                localNoteParts.Add(LocalizationManager.igm());
            if (line.IsRalmebexHeightLevelingCourse(block.CourseIndex))
                localNoteParts.Add(LocalizationManager.jqh() + theoryHeight.ToString(LocalizationManager.hga()));

            if (item.IsUserInventory)
            {
                block.IsOffcut = false;
                // A user item keeps its full length as the factory length, and it takes the
                // catalog id and mark prefix from its origin item when present.
                block.FactoryLength = item.Length;
                block.SourceInfo = null;
                block.CatalogItemId = item.OriginUiItem?.CatalogItemId ?? block.CatalogItemId;
                block.CustomMarkPrefix = item.OriginUiItem?.MarkPrefix ?? block.CustomMarkPrefix;

                localNoteParts.Add(totalOff < 1
                    ? LocalizationManager.jqi() + item.SourceBlockName + LocalizationManager.hie()
                    : LocalizationManager.jqj() + item.SourceBlockName + LocalizationManager.jqk() + totalOff + LocalizationManager.jqd());

                // The leftover is an int, so with a minimum cut of 200 a leftover of 200 is
                // recorded and one of 199 is not. Both ends of the recorded leftover are flat, and
                // it is tied to block.Id for later scrapping.
                if (totalOff >= minCutLength - 0.5 && warehouse != null)
                {
                    warehouse.AddDynamicOffcut(totalOff, line.Thickness, block.CourseIndex,
                        EdgeTopology.FlatCut, EdgeTopology.FlatCut,
                        line.Id, LocalizationManager.jql(), WallBlockSystem.Ralmebex, theoryHeight,
                        item.SourceBlockName, line.Mark ?? LocalizationManager.ihe(), block.Role,
                        LocalizationManager.ihe(), block.Id);
                }
            }
            else
            {
                block.IsOffcut = true;
                // For a pooled item the factory length is the cut length itself.
                block.FactoryLength = targetLen;
                // Carry over pooled source (backtrack lineage) instead of overwriting it.
                block.SourceInfo = item.SourceInfo?.Clone();
                // Items at chain step 2 or above get a different note prefix.
                var theorySource = item.ChainStep >= 2
                    ? LocalizationManager.jad()
                    : LocalizationManager.jha();
                localNoteParts.Add(totalOff < 1
                    ? theorySource + LocalizationManager.jqm()
                    : theorySource + LocalizationManager.jqk() + totalOff + LocalizationManager.jqd());

                if (totalOff >= minCutLength - 0.5 && warehouse != null)
                {
                    warehouse.AddDynamicOffcut(totalOff, line.Thickness, block.CourseIndex,
                        EdgeTopology.FlatCut, EdgeTopology.FlatCut,
                        line.Id, LocalizationManager.jqn(), WallBlockSystem.Ralmebex, theoryHeight,
                        item.SourceBlockName, line.Mark ?? LocalizationManager.ihe(), block.Role,
                        LocalizationManager.ihe(), block.Id);
                }
            }

            if (conflict) localNoteParts.Add(LocalizationManager.jpv());
            if (isNoteCustom) localNoteParts.Add(LocalizationManager.jpw());

            // Both branches always add a part, so the note is always set here and never null.
            block.Note = localNoteParts.Count > 0 ? string.Join(LocalizationManager.hrr(), localNoteParts) : null;
        }

        /// <summary>
        /// MegaBlock assignment. The edges follow the item when nothing is cut. This height falls
        /// back to the course height, then to the constant.
        /// </summary>
        private static void ApplyPerfectMatch(BlockModel block, LineModel line, WarehouseItem item, int targetLen,
            int innerRegionStart, int innerRegionEnd, bool trimStartTenon, bool trimEndTenon, string? extraNote,
            double minCutLength, ProjectWarehouse? warehouse)
        {
            // Unlike ApplyTheoryCutToBlock, the edges here depend on the item, the trim flags and
            // whether anything is cut off.
            block.Length = targetLen;
            block.WarehouseItemId = item.Id;

            item.Status = WarehouseItemStatus.Used;
            item.UsedInBlockId = block.Id;
            item.UsedInCourseIndex = block.CourseIndex;
            item.UsedInLineId = line.Id;

            var conflict = IsRalmebexOpeningZone(line, block.CourseIndex, innerRegionStart, innerRegionEnd);
            block.HasOpeningCutout = conflict;

            // Rounded the same way as in ApplyTheoryCutToBlock and floored at zero.
            var offcutLen = Math.Max(0, (int)Math.Round(item.Length - targetLen));
            // Used only as the height of the recorded leftover.
            var theoryHeight = block.Height > 0 ? block.Height : (line.GetCourseHeight(block.CourseIndex) > 0 ? line.GetCourseHeight(block.CourseIndex) : ProjectConstants.CourseHeight);

            if (item.IsUserInventory)
            {
                block.IsOffcut = false;
                block.FactoryLength = item.Length;
                block.SourceInfo = null;
                block.CatalogItemId = item.OriginUiItem?.CatalogItemId ?? block.CatalogItemId;
                block.CustomMarkPrefix = item.OriginUiItem?.MarkPrefix ?? block.CustomMarkPrefix;

                // An exact fit keeps both of the item's own edges and no tenon cut.
                if (offcutLen < 1)
                {
                    block.IsTenonCutOff = false;
                    block.LeftEdge = item.LeftEdge;
                    block.RightEdge = item.RightEdge;
                    block.Note = LocalizationManager.jqi() + item.SourceBlockName + LocalizationManager.hie();
                }
                else
                {
                    // If either end trims a tenon, the block gets a flat left edge and the item's
                    // right edge, and the leftover gets the item's left edge with a flat right.
                    // Otherwise the block keeps the item's left edge and gets a flat right, while
                    // the leftover gets a flat left and the item's right edge.
                    bool isTenonAdded = trimStartTenon || trimEndTenon;
                    block.IsTenonCutOff = isTenonAdded;
                    block.LeftEdge = isTenonAdded ? EdgeTopology.FlatCut : item.LeftEdge;
                    block.RightEdge = isTenonAdded ? item.RightEdge : EdgeTopology.FlatCut;

                    var tenonSuffix = isTenonAdded ? LocalizationManager.jpx() : LocalizationManager.jqo();
                    block.Note = LocalizationManager.jqj() + item.SourceBlockName + LocalizationManager.jqk() + offcutLen +
                                 LocalizationManager.jqp() + tenonSuffix + LocalizationManager.hie();

                    if (offcutLen >= minCutLength - 0.5 && warehouse != null)
                    {
                        warehouse.AddDynamicOffcut(offcutLen, line.Thickness, block.CourseIndex,
                            isTenonAdded ? item.LeftEdge : EdgeTopology.FlatCut,
                            isTenonAdded ? EdgeTopology.FlatCut : item.RightEdge,
                            line.Id, LocalizationManager.jqq(), WallBlockSystem.MegaBlock, theoryHeight, item.SourceBlockName,
                            line.Mark ?? LocalizationManager.ihe(), block.Role, LocalizationManager.ihe(), block.Id);
                    }
                }
            }
            else
            {
                block.IsOffcut = true;
                block.FactoryLength = targetLen;
                block.SourceInfo = item.SourceInfo?.Clone();
                // Below chain step 2, the item's own source description is used when present.
                var theorySource = item.ChainStep < 2
                    ? item.SourceInfo?.Description ?? LocalizationManager.jae()
                    : LocalizationManager.jad();

                block.Note = offcutLen < 1
                    ? theorySource + LocalizationManager.jqm()
                    : theorySource + LocalizationManager.jqk() + offcutLen + LocalizationManager.jqd();

                // An item with a flat left edge is treated like a trimmed tenon. For example, with
                // a Tenon/Groove item, no trims and 300 cut off, the block becomes Tenon/FlatCut
                // and the leftover FlatCut/Groove. With nothing cut off, the right edge stays the
                // item's.
                bool isTenonAdded = trimStartTenon || trimEndTenon || item.LeftEdge == EdgeTopology.FlatCut;
                block.IsTenonCutOff = isTenonAdded;
                block.LeftEdge = isTenonAdded ? EdgeTopology.FlatCut : item.LeftEdge;
                block.RightEdge = !isTenonAdded && offcutLen >= 1 ? EdgeTopology.FlatCut : item.RightEdge;

                if (offcutLen >= minCutLength - 0.5 && warehouse != null)
                {
                    warehouse.AddDynamicOffcut(offcutLen, line.Thickness, block.CourseIndex,
                        isTenonAdded ? item.LeftEdge : EdgeTopology.FlatCut,
                        isTenonAdded ? EdgeTopology.FlatCut : item.RightEdge,
                        line.Id, LocalizationManager.jqr(), WallBlockSystem.MegaBlock, theoryHeight, item.SourceBlockName,
                        line.Mark ?? LocalizationManager.ihe(), block.Role, LocalizationManager.ihe(), block.Id);
                }
            }

            // Every branch above assigns a non-null note, which the null-forgiving operator below
            // relies on. The extra note is appended only if it is not already contained, ignoring
            // case.
            if (conflict) block.Note += LocalizationManager.jqs();
            if (!string.IsNullOrWhiteSpace(extraNote) && !block.Note!.Contains(extraNote, StringComparison.OrdinalIgnoreCase))
                block.Note = block.Note + LocalizationManager.ist() + extraNote;
        }

        private static bool TryResolveSingleBlockSpan(BlockModel block, LineModel line, double directionX, double directionY,
            int innerRegionStart, int innerRegionEnd, int targetLen, double height, string? extraNote, double minCutLength,
            ProjectWarehouse warehouse, List<BlockModel> allBlocks, IReadOnlyList<PhysicalSeam> forbiddenNeighborSeams,
            double integrityOverlap)
        {
            // The segment floor is at least 100. The target must fit two floors, so with a floor
            // of 150 a target must be at least 299.5. Spans that hit the lintel zone are rejected
            // outright.
            var minSegmentLength = Math.Max(100, ProjectConstants.MinCutLength);
            if (targetLen < minSegmentLength * 2 - 0.5 || InterfereWithBlockForCut(line, block.CourseIndex, innerRegionStart, innerRegionEnd)) return false;

            // 1. Collect pooled offcuts long enough to host a valid minimum-cut segment.
            var compatibleStock = warehouse.GetAllItems()
                .Where(i =>
                {
                    // Uses the same pool filters as TryTakeGenericBulkBlock, except that the only
                    // length limit is the segment floor.
                    if (i.Status == WarehouseItemStatus.Available &&
                        !i.IsUserInventory &&
                        i.BlockSystem == WallBlockSystem.MegaBlock &&
                        IsCompatibleWithPlaceholder(i.Role, block.Role, block.CourseIndex) &&
                        Math.Abs(i.Width - line.Thickness) < 0.5 &&
                        Math.Abs(i.Height - height) < 0.5 &&
                        i.AvailableFromCourse <= block.CourseIndex &&
                        i.Length >= minSegmentLength - 0.5)
                    {
                        // Only items whose source description contains the
                        // LocalizationManager.koh() text qualify, and items without SourceInfo are
                        // excluded.
                        return i.SourceInfo?.Description.Contains(LocalizationManager.koh(), StringComparison.OrdinalIgnoreCase) ?? false;
                    }
                    return false;
                })
                .Where(i => ProjectConstants.AllowDoubleFlatOffcuts || ProjectConstants.AllowLocklessOffcutPairing ||
                            i.LeftEdge != EdgeTopology.FlatCut || i.RightEdge != EdgeTopology.FlatCut)
                .OrderByDescending(i => i.Length)
                .Take(10)
                .ToList();
            // Only the ten longest qualifying items are kept, so PackSegments tries at most 45
            // pairs and 120 triples.
            if (compatibleStock.Count < 2) return false;

            // An integrityOverlap of 1 or less falls back to the minimum seam overlap constant.
            var overlapRequired = integrityOverlap > 1 ? integrityOverlap : ProjectConstants.MinimumSeamOverlap;
            var theta = block.RotationZ * Math.PI / 180;
            var cosT = Math.Cos(theta);
            var sinT = Math.Sin(theta);
            // The block's rotation vector is compared with the line direction. With RotationZ 180
            // and direction (1,0), the dot product is -1, so segments are laid out backward from
            // innerRegionEnd.
            bool runsForward = cosT * directionX + sinT * directionY >= 0;

            var segments = PackSegments(compatibleStock, targetLen, (int)Math.Round(minSegmentLength), innerRegionStart, innerRegionEnd,
                runsForward, forbiddenNeighborSeams, overlapRequired);
            if (segments == null || segments.Count < 2) return false;

            // The first segment reuses the original block at its position. Each later slice is
            // placed cursorOffset further along the rotation vector, while segStart walks the
            // region from the matching end. For region 1000..1900 with segments 500 and 400,
            // forward gives 1000..1500 and 1500..1900, and backward gives 1400..1900 and
            // 1000..1400.
            var cursorStart = block.Position;
            double cursorOffset = 0;

            for (int k = 0; k < segments.Count; k++)
            {
                var (item, segLen) = segments[k];
                var segStart = runsForward ? innerRegionStart + (int)Math.Round(cursorOffset) : innerRegionEnd - (int)Math.Round(cursorOffset) - segLen;
                
                // New slices copy the placement and catalog fields of the original. Their length
                // and edges come from ApplyPerfectMatch below.
                var sliceBlock = k == 0 ? block : new BlockModel
                {
                    BlockSystem = block.BlockSystem,
                    CatalogItemId = block.CatalogItemId,
                    CustomMarkPrefix = block.CustomMarkPrefix,
                    PlaneId = block.PlaneId,
                    ParentLineId = block.ParentLineId,
                    CourseIndex = block.CourseIndex,
                    Width = block.Width,
                    Height = block.Height,
                    Role = block.Role,
                    Shape = BlockShapeType.Regular,
                    RotationZ = block.RotationZ
                };
                
                sliceBlock.Position = new Point3D(cursorStart.X + cursorOffset * cosT, cursorStart.Y + cursorOffset * sinT, cursorStart.Z);

                // No tenon trim is passed, so each slice's edges follow its item. Any leftover is
                // tied to that slice's Id.
                ApplyPerfectMatch(sliceBlock, line, item, segLen, segStart, segStart + segLen, false, false, extraNote, minCutLength, warehouse);
                
                // Only the new slices are added to the caller's list; the original block is
                // already in it.
                if (k > 0) allBlocks.Add(sliceBlock);
                
                cursorOffset += segLen;
            }
            return true;
        }

        /// <summary>
        /// Tries pairs before triples and returns the first count with a valid result, even if a
        /// triple would waste less. Exactly one piece is shortened by the whole waste. For a target
        /// of 900 with pieces 600 and 450, the waste is 150, the first piece is cut to 450, and the
        /// segments are 450 and 450.
        /// </summary>
        private static List<(WarehouseItem item, int segLen)>? PackSegments(
            List<WarehouseItem> candidates, int targetLen, int cutFloor, int innerRegionStart, int innerRegionEnd,
            bool runsForward, IReadOnlyList<PhysicalSeam> forbiddenNeighborSeams, double integrityOverlap)
        {
            for (int need = 2; need <= Math.Min(3, candidates.Count); need++)
            {
                int bestWaste = int.MaxValue;
                List<(WarehouseItem item, int segLen)>? best = null;

                // A recursive search over index combinations in increasing order, so no item is
                // chosen twice and each set is visited once.
                void Search(int from, List<WarehouseItem> chosen)
                {
                    if (chosen.Count == need)
                    {
                        int totalWaste = chosen.Sum(it => (int)Math.Round(it.Length)) - targetLen;
                        // A negative waste means the pieces are too short. A waste over 300, or
                        // one not below the best so far, is dropped.
                        if (totalWaste < 0 || totalWaste > 300 || totalWaste >= bestWaste) return;
                        for (int k = 0; k < chosen.Count; k++)
                        {
                            // With zero waste nothing is cut, so one check of the pieces as they
                            // are is enough.
                            if (totalWaste == 0 && k > 0) break;
                            int cut = (int)Math.Round(chosen[k].Length) - totalWaste;
                            // The shortened piece must stay at or above the floor. Otherwise the
                            // next piece is tried as the one to cut.
                            if (cut < cutFloor) continue;
                            var segs = new List<(WarehouseItem item, int segLen)>(need);
                            for (int j = 0; j < chosen.Count; j++)
                                segs.Add((chosen[j], j == k ? cut : (int)Math.Round(chosen[j].Length)));
                            // The first arrangement that clears the seams becomes the best for
                            // this combination, and the other cut choices for it are skipped.
                            if (AssemblyClearsSeams(segs, innerRegionStart, innerRegionEnd, runsForward, forbiddenNeighborSeams, integrityOverlap)) { best = segs; bestWaste = totalWaste; return; }
                            // With two segments the exchanged order may clear the seams instead.
                            if (need == 2)
                            {
                                segs.Reverse();
                                if (AssemblyClearsSeams(segs, innerRegionStart, innerRegionEnd, runsForward, forbiddenNeighborSeams, integrityOverlap)) { best = segs; bestWaste = totalWaste; return; }
                            }
                        }
                        return;
                    }
                    for (int idx = from; idx < candidates.Count; idx++)
                    {
                        chosen.Add(candidates[idx]);
                        Search(idx + 1, chosen);
                        chosen.RemoveAt(chosen.Count - 1);
                        // A zero-waste result ends the search for this count.
                        if (bestWaste == 0) return;          // cannot be beaten
                    }
                }

                Search(0, new List<WarehouseItem>());
                if (best != null) return best;
            }
            return null;
        }

        /// <summary>
        /// Only the internal joints are checked, not the region ends. A joint fails if it lies
        /// closer than integrityOverlap - 0.5 to any forbidden seam. For a start of 1000 and
        /// segments 450 and 450, the joint is at 1450; a seam at 1600 with overlap 200 gives 150
        /// &lt; 199.5, so the layout is rejected.
        /// </summary>
        private static bool AssemblyClearsSeams(List<(WarehouseItem item, int segLen)> segments, int innerRegionStart, int innerRegionEnd,
                                                bool runsForward, IReadOnlyList<PhysicalSeam> forbiddenNeighborSeams, double integrityOverlap)
        {
            int offset = 0;
            for (int k = 0; k < segments.Count - 1; k++)
            {
                offset += segments[k].segLen;
                
                var boundaryX = runsForward
                    ? innerRegionStart + offset
                    : innerRegionEnd - offset;

                if (forbiddenNeighborSeams.Any(s => Math.Abs(boundaryX - s.Position) < integrityOverlap - 0.5)) return false;
            }
            return true;
        }

        public static bool IsRalmebexOpeningZone(LineModel line, int courseIndex, double startX, double endX)
        {
            if (line.Openings == null || line.Openings.Count == 0) return false;
            double courseHeight = line.GetCourseHeight(courseIndex);
            // The course height falls back to the line's unit course height, then to the constant.
            if (courseHeight <= 0) courseHeight = line.UnitCourseHeight > 0 ? line.UnitCourseHeight : ProjectConstants.CourseHeight;

            var localBottomZ = line.GetCourseLocalBottomZ(courseIndex);
            var localTopZ = localBottomZ + courseHeight;
            var cutStart = Math.Min(startX, endX);
            var cutEnd = Math.Max(startX, endX);
            
            foreach (var op in line.Openings)
            {
                // 1. Horizontal Overlap Check
                double opX = op.DistanceFromStart;
                double opEndX = opX + op.Width;
                // Ranges that overlap by 1 or less are ignored. A cut of 0..1000 and an opening of
                // 1000..1900 do not conflict.
                if (Math.Max(cutStart, opX) >= Math.Min(cutEnd, opEndX) - 1) continue;

                // 2. Vertical Overlap Check
                double opZ = op.Elevation;
                double opTopZ = op.Elevation + op.Height;

                // Opening intersects this course but does not cover it entirely -> CUT/TRIM
                if (opZ < localTopZ - 1 && opTopZ > localBottomZ + 1) 
                {
                    // An opening that spans the whole course height within 0.1 does not count. For
                    // a course of 0..250, an opening from 100 to 1100 conflicts, but one from 0 to
                    // 2100 does not.
                    bool certainlyContainsOpening = opZ <= localBottomZ + .1 && opTopZ >= localTopZ - .1;
                    if (certainlyContainsOpening) continue;

                    return true; 
                }
            }
            return false;
        }

        /// <summary>
        /// Only openings whose top lies within 0.6 course heights of this course's top are checked.
        /// A cut conflicts when it crosses into the lintel support band beside either jamb, with a
        /// 10 margin.
        /// </summary>
        private static bool InterfereWithBlockForCut(LineModel line, int courseIndex, int cutStart, int cutEnd)
        {
            if (line.Openings == null || line.Openings.Count == 0) return false;
            double courseHeight = line.GetCourseHeight(courseIndex);
            if (courseHeight <= 0) courseHeight = line.UnitCourseHeight > 0 ? line.UnitCourseHeight : ProjectConstants.CourseHeight;
            
            var localBottomZ = line.GetCourseLocalBottomZ(courseIndex);
            var localTopZ = localBottomZ + courseHeight;
            double requiredLintelOverlap = ProjectConstants.LintelSupportOverlap;
            
            foreach (var op in line.Openings)
            {
                if (Math.Abs((op.Elevation + op.Height) - localTopZ) > courseHeight * 0.6) continue;
                
                // This cut conflicts with the lintel tolerance region
                bool leftOverlap = cutEnd > op.DistanceFromStart - requiredLintelOverlap + 10 && cutStart < op.DistanceFromStart - 10;
                // With an opening at 2000, width 900 and an overlap of 250, the left test is
                // cutEnd > 1760 and cutStart < 1990. A region of 1000..1800 therefore conflicts.
                bool rightOverlap = cutEnd > (op.DistanceFromStart + op.Width) + 10 && cutStart < (op.DistanceFromStart + op.Width + requiredLintelOverlap) - 10;
                if (leftOverlap || rightOverlap) return true;
            }
            return false;
        }
    }
}
