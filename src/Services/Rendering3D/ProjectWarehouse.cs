/*
 * Keeps one list of warehouse items, holding both user stock and the offcuts left when project
 * blocks are cut, and lets wall generation take pieces from it by system, role, size, course and
 * lock edges. The main entry, RebuildDynamicOffcutsFromFinalBlocks, rebuilds the list against a
 * finished set of blocks: it re-links user stock, drops offcuts no block refers to, registers each
 * block's leftover, and hands leftovers back to blocks already recorded as using them. It then
 * plans which offcuts or shared extra factory pieces can supply short blocks, fills
 * still-uncovered blocks from free offcuts, and rewrites every offcut description. Offcuts form
 * chains through ParentOffcutId, ChainStep and the root fields, and tenon, groove and flat ends
 * are tracked on both items and blocks so that cuts keep locks matching their neighbours. Lengths
 * are rounded to whole units and mostly compared with a 0.5 tolerance, and the snapshot methods
 * pass items through Clone for later restore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DaltaZo.Constants;
using DaltaZo.Models;
using DaltaZo.ViewModels;
using DaltaZo.Views;

namespace DaltaZo.Services.Rendering3D
{
    /// <summary>
    /// Склад отрезков от нарезки блоков в рамках проекта,
    /// а также пользовательский склад (добавленные блоки).
    /// </summary>
    public class ProjectWarehouse
    {
        /// <summary>
        /// The single store for user stock (IsUserInventory true) and project offcuts. Every search
        /// below scans it linearly, and the take and rebuild methods change items in place, so
        /// references handed out stay tied to this list.
        /// </summary>
        private readonly List<WarehouseItem> _items = new();

        /// <summary>
        /// Returns a read-only wrapper over the live list rather than a copy: later adds and
        /// removals show through it, and the item objects themselves can still be changed through
        /// it.
        /// </summary>
        public IReadOnlyList<WarehouseItem> GetAllItems() => _items.AsReadOnly();

        /// <summary>
        /// Each item passes through Clone, so the snapshot holds the clones and not the live
        /// objects that the take and rebuild methods go on changing.
        /// </summary>
        public List<WarehouseItem> CreateSnapshot() => _items.Select(i => i.Clone()).ToList();

        /// <summary>
        /// Clones again on restore, so the warehouse holds fresh clones rather than the snapshot's
        /// own objects, and the same snapshot list can be restored more than once.
        /// </summary>
        public void RestoreSnapshot(IEnumerable<WarehouseItem> snapshot)
        {
            _items.Clear();
            _items.AddRange(snapshot.Select(i => i.Clone()));
        }

        /// <summary>
        /// Stores the object exactly as given, with none of the defaults, naming or scrap check
        /// that AddUserInventory and AddDynamicOffcut apply.
        /// </summary>
        public void AddItemDirect(WarehouseItem item)
        {
            _items.Add(item);
        }

        /// <summary>
        /// Every generated block name, note and description formats its numbers through
        /// Strings.NumberFormat, so changing that format changes all of them at once.
        /// </summary>
        private static string FormatNumber(double value) => value.ToString(Strings.NumberFormat);

        /// <summary>
        /// A Ralmebex block lying on its side (width equal to RalmebexCourseHeight, height different by more
        /// than 1) is named with its height as the width. A width of 0 displays as 200. A length
        /// not above RalmebexBlockLength + 1, including the default 0, displays as RalmebexBlockLength. A
        /// reinforced block takes the lintel prefix whatever its role.
        /// </summary>
        private static string BuildInventoryBlockName(double width, double height, BlockRole role, bool isReinforced, double length = 0)
        {
            // Example: with width equal to RalmebexCourseHeight and height 300, the block counts
            // as lying flat, so displayWidth becomes 300 and displayHeight becomes
            // RalmebexCourseHeight. A block whose height also equals RalmebexCourseHeight within 1
            // is not swapped.
            bool isFlatCourse = Math.Abs(width - ProjectConstants.RalmebexCourseHeight) < 1.0 && Math.Abs(height - ProjectConstants.RalmebexCourseHeight) > 1.0;
            double displayWidth = isFlatCourse ? Math.Round(height) : Math.Round(width > 0 ? width : 200);
            // A height of 0 or below falls back to RalmebexCourseHeight, in the same way as a zero
            // width falls back to 200.
            double displayHeight = isFlatCourse ? Math.Round(ProjectConstants.RalmebexCourseHeight) : Math.Round(height > 0 ? height : ProjectConstants.RalmebexCourseHeight);
            // Every length up to RalmebexBlockLength + 1 shows the standard length, so short
            // pieces share the full block's name and only longer ones show their own rounded
            // length.
            double displayLength = length > ProjectConstants.RalmebexBlockLength + 1 ? Math.Round(length) : Math.Round(ProjectConstants.RalmebexBlockLength);
            // Among roles only UShapeBelt changes the prefix; Wall and Starter both get the
            // regular prefix, and the reinforced flag is checked first.
            string prefix = isReinforced ? Strings.RalmebexPrefixLintelShort : (role == BlockRole.UShapeBelt ? Strings.RalmebexPrefixUChannelShort : Strings.RalmebexPrefixRegularShort);
            return $"{prefix}-{FormatNumber(displayLength)}-{FormatNumber(displayHeight)}-{FormatNumber(displayWidth)}";
        }

        /// <summary>
        /// Добавляет стопку блоков на пользовательский склад (исходный запас).
        /// </summary>
        public void AddUserInventory(double length, double width, int count, EdgeTopology leftEdge, EdgeTopology rightEdge, string note, WallBlockSystem blockSystem = WallBlockSystem.MegaBlock, double height = 0, BlockRole role = BlockRole.Wall, BlockShapeType shape = BlockShapeType.Regular, bool isReinforced = false, string sourceBlockName = "", DaltaZo.ViewModels.UserInventoryItemViewModel? originUiItem = null)
        {
            // With no explicit height, Ralmebex uses RalmebexFlatCourseHeight for width 300 and
            // RalmebexCourseHeight otherwise. MegaBlock uses CourseHeight.
            double actualH = height > 0 ? height : (blockSystem == WallBlockSystem.Ralmebex ? (Math.Abs(width - 300.0) < 0.1 ? ProjectConstants.RalmebexFlatCourseHeight : ProjectConstants.RalmebexCourseHeight) : ProjectConstants.CourseHeight);
            // A non-blank sourceBlockName always wins. Otherwise MegaBlock stock is named from the
            // user prefix, the width and the unit suffix, while Ralmebex stock gets the full
            // prefix-length-height-width name with the reinforced flag and the stock length.
            string blockName = string.IsNullOrWhiteSpace(sourceBlockName)
                ? (blockSystem != WallBlockSystem.Ralmebex ? $"{Strings.UserInventoryNamePrefix}{FormatNumber(width)}{Strings.LengthUnitSuffix}" : BuildInventoryBlockName(width, actualH, role, isReinforced, length))
                : sourceBlockName;

            // One item per physical block, so each can be taken and marked Used on its own; a
            // count of 0 or below adds nothing.
            for (int i = 0; i < count; i++)
            {
                // AvailableFromCourse 0 makes user stock usable from the first course. Length is
                // rounded while Width and Height are stored as given, and Status is left at the
                // WarehouseItem default.
                _items.Add(new WarehouseItem
                {
                    BlockSystem = blockSystem,
                    SourcePlaneName = Strings.UserWarehouse,
                    SourceBlockName = blockName,
                    SourceWallMark = Strings.UserWarehouse,
                    Length = Math.Round(length),
                    Width = width,
                    Height = actualH,
                    Role = role,
                    Shape = shape,
                    IsReinforced = isReinforced,
                    LeftEdge = leftEdge,
                    RightEdge = rightEdge,
                    IsUserInventory = true,
                    AvailableFromCourse = 0,
                    OriginUiItem = originUiItem,
                    SourceInfo = new OffcutSourceInfo
                    {
                        Description = note,
                    },
                });
            }
        }

        /// <summary>
        /// Добавляет динамическую заготовку (отрезок) на склад.
        /// </summary>
        public WarehouseItem AddDynamicOffcut(double length, double width, int sourceCourse,
            EdgeTopology leftEdge, EdgeTopology rightEdge, Guid sourceLineId, string description,
            WallBlockSystem blockSystem = WallBlockSystem.MegaBlock, double height = 0, string sourceBlockName = "",
            string sourceWallMark = "-", Models.BlockRole role = Models.BlockRole.Wall, string sourcePlaneName = "-", Guid? sourceBlockId = null)
        {
            // Offcuts start Available unless the scrap rule below applies.
            var status = WarehouseItemStatus.Available;
            // Scrapping applies only to MegaBlock and only when both relaxation flags are off, so
            // Ralmebex offcuts are never scrapped here.
            bool scrapDoubleFlatOffcuts = blockSystem == WallBlockSystem.MegaBlock
                && !ProjectConstants.AllowDoubleFlatOffcuts
                && !ProjectConstants.AllowLocklessOffcutPairing;
            // A piece flat at both ends carries no lock. With the flags off it is stored as
            // Scrapped: it stays in the list, but the take methods and planners skip it because
            // they filter on Available or exclude Scrapped.
            if (scrapDoubleFlatOffcuts && leftEdge == EdgeTopology.FlatCut && rightEdge == EdgeTopology.FlatCut)
            {
                status = WarehouseItemStatus.Scrapped;
                // The check uses ScrappedFlatCut, the same marker RefreshOffcutDescriptions looks
                // for when it decides whether to keep the scrap tag while rewriting descriptions.
                if (!description.Contains(Strings.ScrappedFlatCut, StringComparison.OrdinalIgnoreCase))
                {
                    description += Strings.ScrappedOffcutTag;
                }
            }

            // This is the same default height rule the take methods apply to requests, so an item
            // and a request that both leave height at 0 agree within the 0.5 height tolerance they
            // are matched on.
            double actualH = height > 0 ? height : (blockSystem == WallBlockSystem.Ralmebex ? (Math.Abs(width - 300.0) < 0.1 ? ProjectConstants.RalmebexFlatCourseHeight : ProjectConstants.RalmebexCourseHeight) : ProjectConstants.CourseHeight);
            // The default MegaBlock name uses width x height x RegularBlockLength, naming the
            // piece after a full regular block rather than after its own length. The default
            // Ralmebex name passes no length and no reinforced flag, so it always shows
            // RalmebexBlockLength with a regular or U-channel prefix.
            string blockName = string.IsNullOrWhiteSpace(sourceBlockName)
                ? (blockSystem != WallBlockSystem.Ralmebex ? $"{Strings.RegularNameFull}{FormatNumber(width)}{Strings.DimPatternX}{FormatNumber(actualH)}{Strings.DimPatternX}{FormatNumber(ProjectConstants.RegularBlockLength)}" : BuildInventoryBlockName(width, actualH, role, false))
                : sourceBlockName;
            // The parameters default to "-", but callers may pass blanks, so blank marks and plane
            // names are normalised to DashValue here.
            if (string.IsNullOrWhiteSpace(sourceWallMark)) sourceWallMark = Strings.DashValue;
            if (string.IsNullOrWhiteSpace(sourcePlaneName)) sourcePlaneName = Strings.DashValue;

            // AvailableFromCourse = sourceCourse means the piece can be taken only in its own
            // course or a later one, which every take method checks. ChainStep 1 and root fields
            // pointing at the source describe a direct leftover; callers that chain pieces
            // overwrite them through SetDynamicChainInfo.
            var item = new WarehouseItem
            {
                BlockSystem = blockSystem,
                SourcePlaneName = sourcePlaneName,
                SourceBlockName = blockName,
                SourceWallMark = sourceWallMark,
                Length = Math.Round(length),
                Width = width,
                Height = actualH,
                Role = role,
                LeftEdge = leftEdge,
                RightEdge = rightEdge,
                IsUserInventory = false,
                AvailableFromCourse = sourceCourse,
                SourceInfo = new OffcutSourceInfo
                {
                    SourceBlockId = sourceBlockId,
                    SourceCourseIndex = sourceCourse,
                    SourceLineId = sourceLineId,
                    Description = description,
                },
                Status = status,
                ChainStep = 1,
                RootSourceBlockId = sourceBlockId,
                RootSourceWallMark = sourceWallMark,
                RootSourceCourseIndex = sourceCourse
            };

            // The stored object is returned so callers can set chain information on it directly.
            _items.Add(item);
            return item;
        }

        /// <summary>
        /// Role to look for when a take request gives none. Ralmebex, and any course above 0, ask
        /// for Wall. MegaBlock at course 0 or below asks the catalog which role is available for a
        /// Starter regular block of this width and height, and uses whatever role it returns.
        /// </summary>
        private static BlockRole EffectiveInventoryRole(WallBlockSystem blockSystem, double width, int currentCourse, double height)
        {
            if (blockSystem == WallBlockSystem.Ralmebex || currentCourse > 0) return BlockRole.Wall;
            return BlockCatalogService.Instance.ResolveAvailableRole(
                WallBlockSystem.MegaBlock, width, BlockRole.Starter, BlockShapeType.Regular, height);
        }

        /// <summary>
        /// Roles must be equal, and Starter items are also barred above course 0. The default
        /// course of -1 applies no course rule. Example: Starter against Starter gives true at
        /// course 0 or -1 and false at course 2; Wall against Starter is always false.
        /// </summary>
        internal static bool EffectiveInventoryRoleMatches(BlockRole left, BlockRole right, int currentCourse = -1)
        {
            if (left != right) return false;
            if (left == BlockRole.Starter && currentCourse > 0) return false;
            return true;
        }

        /// <summary>Может ли позиция склада с ролью a занять место блока с ролью b в этом ряду.</summary>
        internal static bool IsCompatibleWithPlaceholder(BlockRole a, BlockRole b, int courseIndex = -1) => EffectiveInventoryRoleMatches(a, b, courseIndex);

        /// <summary>
        /// Same check as EffectiveInventoryRoleMatches under another name; the default course of -1
        /// skips the Starter rule.
        /// </summary>
        internal static bool IsRoleMatch(BlockRole itemRole, BlockRole blockRole, int courseIndex = -1) => EffectiveInventoryRoleMatches(itemRole, blockRole, courseIndex);

        /// <summary>
        /// Counts available MegaBlock offcuts of this role and size that are already usable in this
        /// course and not shorter than MinCutLength by more than 0.5. FlatCut-left/Groove-right
        /// pieces count as tenonAvailable, Tenon-left/FlatCut-right pieces as grooveAvailable, and
        /// other edge pairs are ignored. Returns true only when the first count is strictly larger,
        /// so a tie, including zero of each, returns false, and a warehouse holding only Ralmebex
        /// items always returns false.
        /// </summary>
        public bool ShouldPreferReverseSpanForLockBalance(double targetWidth, double targetHeight, int currentCourse, BlockRole targetRole)
        {
            int tenonAvailable = 0;
            int grooveAvailable = 0;

            foreach (var item in _items)
            {
                if (item.Status != WarehouseItemStatus.Available) continue;
                if (item.BlockSystem != WallBlockSystem.MegaBlock) continue;
                if (!EffectiveInventoryRoleMatches(item.Role, targetRole, currentCourse)) continue;
                if (Math.Abs(item.Width - targetWidth) >= 0.5 || Math.Abs(item.Height - targetHeight) >= 0.5)
                    continue;
                if (item.AvailableFromCourse > currentCourse) continue;
                // Example: a piece of MinCutLength - 0.4 still counts, while one of MinCutLength -
                // 0.6 is ignored.
                if (item.Length < ProjectConstants.MinCutLength - 0.5) continue;

                if (item.LeftEdge == EdgeTopology.FlatCut && item.RightEdge == EdgeTopology.Groove)
                    tenonAvailable++;
                else if (item.LeftEdge == EdgeTopology.Tenon && item.RightEdge == EdgeTopology.FlatCut)
                    grooveAvailable++;
            }

            return tenonAvailable > grooveAvailable;
        }

        /// <summary>
        /// Получает блок для закрытия отверстия, идеально поддерживая замки.
        /// </summary>
        public WarehouseItem? TryTakeForOpening(double minLength, double maxLength, double targetWidth, int currentCourse, bool requiresFlatEdge, Guid targetLineId, WallBlockSystem blockSystem = WallBlockSystem.MegaBlock, double targetHeight = 0, BlockRole? targetRole = null, bool? preferLeftTenon = null)
        {
            // Uses the same default height rule as AddDynamicOffcut, so an item stored with a
            // defaulted height matches a request made with a defaulted height.
            double actualH = targetHeight > 0 ? targetHeight : (blockSystem == WallBlockSystem.Ralmebex ? (Math.Abs(targetWidth - 300.0) < 0.1 ? ProjectConstants.RalmebexFlatCourseHeight : ProjectConstants.RalmebexCourseHeight) : ProjectConstants.CourseHeight);
            // An explicit targetRole skips EffectiveInventoryRole and its catalog lookup entirely.
            BlockRole effRole = targetRole ?? EffectiveInventoryRole(blockSystem, targetWidth, currentCourse, actualH);
            // Either flag lets a piece flat at both ends be taken; the same flags stop
            // AddDynamicOffcut from scrapping such pieces.
            bool allowDouble = ProjectConstants.AllowDoubleFlatOffcuts || ProjectConstants.AllowLocklessOffcutPairing;

            // Filters on status, system, role with the Starter rule, width and height within 0.5,
            // availability by course, and length within [minLength - 0.5, maxLength + 0.5]. For
            // MegaBlock, requiresFlatEdge needs at least one flat end, and without the relaxation
            // flags double-flat pieces are refused. Ordering puts user stock first, then pieces
            // with the preferred lock (Tenon left if preferLeftTenon, otherwise Groove right),
            // then a piece within 1 of minLength, then the shortest. Example: min 400, max 600,
            // pieces 401, 450 and 599 give 401; without 401 the choice is 450.
            var freeItem = _items.Where(item => item.Status == WarehouseItemStatus.Available)
                .Where(item => item.BlockSystem == blockSystem)
                .Where(item => EffectiveInventoryRoleMatches(item.Role, effRole, currentCourse))
                .Where(item => Math.Abs(item.Width - targetWidth) < 0.5 && Math.Abs(item.Height - actualH) < 0.5)
                .Where(item => item.AvailableFromCourse <= currentCourse)
                .Where(item => item.Length >= minLength - 0.5 && item.Length <= maxLength + 0.5)
                .Where(item => blockSystem == WallBlockSystem.Ralmebex || !requiresFlatEdge || item.LeftEdge == EdgeTopology.FlatCut || item.RightEdge == EdgeTopology.FlatCut)
                .Where(item => blockSystem == WallBlockSystem.Ralmebex || allowDouble || item.LeftEdge != EdgeTopology.FlatCut || item.RightEdge != EdgeTopology.FlatCut)
                .OrderByDescending(item => item.IsUserInventory)
                .ThenBy(item =>
                    blockSystem == WallBlockSystem.Ralmebex || !preferLeftTenon.HasValue
                        ? 0
                        : (preferLeftTenon.Value
                            ? (item.LeftEdge != EdgeTopology.Tenon ? 1 : 0)
                            : (item.RightEdge != EdgeTopology.Groove ? 1 : 0)))
                .ThenBy(item => Math.Abs(item.Length - minLength) <= 1.0 ? 0 : 1)
                .ThenBy(item => item.Length)
                .FirstOrDefault();

            // Taking marks the item Used with the course and line only. UsedInBlockId and the
            // consumed and remainder lengths are left untouched and no leftover is created, so any
            // cut is the caller's job.
            if (freeItem != null)
            {
                freeItem.Status = WarehouseItemStatus.Used;
                freeItem.UsedInCourseIndex = currentCourse;
                freeItem.UsedInLineId = targetLineId;
                return freeItem;
            }
            return null;
        }

        /// <summary>
        /// Получает отрезок со склада точной длины для наращивания основной стены (Master Wall).
        /// </summary>
        public WarehouseItem? TryTakeForWall(double requiredLength, double targetWidth, int currentCourse, Guid targetLineId, WallBlockSystem blockSystem = WallBlockSystem.MegaBlock, double targetHeight = 0, BlockRole? targetRole = null)
        {
            // Same default height and role resolution as TryTakeForOpening.
            double actualH = targetHeight > 0 ? targetHeight : (blockSystem == WallBlockSystem.Ralmebex ? (Math.Abs(targetWidth - 300.0) < 0.1 ? ProjectConstants.RalmebexFlatCourseHeight : ProjectConstants.RalmebexCourseHeight) : ProjectConstants.CourseHeight);
            BlockRole effRole = targetRole ?? EffectiveInventoryRole(blockSystem, targetWidth, currentCourse, actualH);
            // Needs a length within 0.5 of requiredLength, so nothing is cut. For MegaBlock both
            // ends must be non-flat, so only pieces with a lock at each end qualify. User stock
            // comes first; among equals the list order decides, since LINQ ordering is stable.
            var pickedItem = _items.Where(item => item.Status == WarehouseItemStatus.Available)
                .Where(item => item.BlockSystem == blockSystem)
                .Where(item => EffectiveInventoryRoleMatches(item.Role, effRole, currentCourse))
                .Where(item => Math.Abs(item.Width - targetWidth) < 0.5 && Math.Abs(item.Height - actualH) < 0.5)
                .Where(item => item.AvailableFromCourse <= currentCourse)
                .Where(item => Math.Abs(item.Length - requiredLength) <= 0.5)
                .Where(item => blockSystem == WallBlockSystem.Ralmebex || (item.LeftEdge != EdgeTopology.FlatCut && item.RightEdge != EdgeTopology.FlatCut))
                .OrderByDescending(item => item.IsUserInventory)
                .FirstOrDefault();

            if (pickedItem != null)
            {
                // Marked Used the same way as in TryTakeForOpening, with no leftover recorded.
                pickedItem.Status = WarehouseItemStatus.Used;
                pickedItem.UsedInCourseIndex = currentCourse;
                pickedItem.UsedInLineId = targetLineId;
                return pickedItem;
            }

            return null;
        }

        /// <summary>
        /// Only user pieces are considered, and the role must match exactly. Ralmebex pieces at least
        /// 150 in both cross dimensions may be turned, with width and height swapped. Example: a
        /// request of 612.4 rounds to 612. A piece of 613 counts as exact, and one of 614 is the
        /// shortest piece to cut. No leftover is created here; the caller handles the cut.
        /// </summary>
        public WarehouseItem? TryTakeUserCatalogBlock(double requiredLength, double targetWidth, double targetHeight,
            WallBlockSystem blockSystem, BlockRole targetRole, BlockShapeType targetShape, bool isReinforced, int currentCourse, Guid targetLineId,
            bool allowOnSiteCutting = true)
        {
            double roundedLength = Math.Round(requiredLength);
            // Every attribute must match exactly, and the size tolerance here is 1.0 rather than
            // the 0.5 used by the other take methods. AvailableFromCourse is not checked for user
            // stock. Turned example: a Ralmebex item 300 wide and 200 high serves a request of
            // width 200 and height 300, because its smaller side is 200, which is at least 150.
            var candidates = _items.Where(item =>
                item.Status == WarehouseItemStatus.Available &&
                item.IsUserInventory &&
                item.BlockSystem == blockSystem &&
                item.Role == targetRole &&
                item.Shape == targetShape &&
                item.IsReinforced == isReinforced &&
                (
                    (Math.Abs(item.Width - targetWidth) < 1.0 && Math.Abs(item.Height - targetHeight) < 1.0) ||
                    (blockSystem == WallBlockSystem.Ralmebex && Math.Min(item.Width, item.Height) >= 150 &&
                     Math.Abs(item.Height - targetWidth) < 1.0 && Math.Abs(item.Width - targetHeight) < 1.0)
                )
            ).ToList();
            // No candidate of the right kind means nothing is taken, whatever cutting allows.
            if (candidates.Count == 0)
                return null;

            // The first exact match in list order wins, with no preference among several.
            var exact = candidates.FirstOrDefault(item => Math.Abs(item.Length - roundedLength) <= 1.0);
            if (exact != null)
            {
                exact.Status = WarehouseItemStatus.Used;
                exact.UsedInCourseIndex = currentCourse;
                exact.UsedInLineId = targetLineId;
                return exact;
            }

            // Within 1 counts as exact and more than 1 longer counts as cuttable, so together the
            // two tests cover every longer piece; shorter pieces are never taken. With cutting
            // off, only exact pieces are returned.
            if (allowOnSiteCutting)
            {
                // Shortest cuttable piece first, which leaves the least waste.
                var cuttable = candidates.Where(item => item.Length > roundedLength + 1.0)
                    .OrderBy(item => item.Length)
                    .FirstOrDefault();
                if (cuttable != null)
                {
                    // Marked Used like an exact piece; the caller cuts it and records any
                    // leftover.
                    cuttable.Status = WarehouseItemStatus.Used;
                    cuttable.UsedInCourseIndex = currentCourse;
                    cuttable.UsedInLineId = targetLineId;
                    return cuttable;
                }
            }

            return null;
        }

        /// <summary>
        /// Rechecks every block cut from a fresh factory piece to see whether existing project
        /// offcuts, or extra factory pieces shared between several blocks, can supply it instead.
        /// Blocks are grouped by plane, system, role, rounded width and height, and clean factory
        /// length. Each group is planned by PlanInventoryConsumption against the offcuts that fit
        /// it and applied by CommitInventoryPlan. It reads and rewrites the offcuts that the
        /// earlier steps of RebuildDynamicOffcutsFromFinalBlocks registered, so it runs after them.
        /// </summary>
        private void CommitProjectedConsumptions(
            List<BlockModel> blocks,
            Dictionary<Guid, string> wallMarks,
            Dictionary<Guid, LineModel> lines,
            Dictionary<Guid, PlaneModel> planes,
            PlaneModel? defaultPlane)
        {
            if (blocks.Count == 0)
                return;

            // Blocks already served by user stock are left out of planning.
            var userInventoryIds = _items
                .Where(i => i.IsUserInventory)
                .Select(i => i.Id)
                .ToHashSet();

            var projected = new List<ProjectedConsumption>();
            var projectedBlockIds = new HashSet<Guid>();
            foreach (var block in blocks)
            {
                // Locked, reinforced, angled and non-regular blocks are never re-planned and keep
                // their present supply.
                if (block.IsLocked || block.IsReinforced || block.HasAngledCut || block.Shape != BlockShapeType.Regular)
                    continue;

                if (block.WarehouseItemId.HasValue && userInventoryIds.Contains(block.WarehouseItemId.Value))
                    continue;
                // Offcut blocks whose note starts with NotePrefixProcessed, compared
                // case-insensitively, are skipped.
                if (block.IsOffcut && block.Note != null && block.Note.StartsWith(Strings.NotePrefixProcessed, StringComparison.OrdinalIgnoreCase))
                    continue;

                // A rounded length of 0.5 or less counts as no block.
                double actualLen = Math.Round(block.Length);
                if (actualLen <= 0.5)
                    continue;

                // The clean length is the factory length that would be ordered if FactoryLength
                // were ignored. A block within 0.5 of it is uncut and needs no plan. Example:
                // clean 600 with installed 600 is skipped, while installed 450 is projected.
                double cleanFactoryLen = ResolveCleanFactoryLength(block, actualLen);
                if (actualLen >= cleanFactoryLen - 0.5)
                    continue;

                string planeName = ResolvePlaneName(block.PlaneId, block.ParentLineId, lines, planes, defaultPlane);
                string wallMark = wallMarks.TryGetValue(block.ParentLineId, out var mark) && !string.IsNullOrWhiteSpace(mark)
                    ? mark
                    : Strings.DashValue;
                string parentNote = block.Note ?? string.Empty;
                // Either marker in the note forces the left end flat, which rules out a Tenon need
                // from the left edge and later stops chain cutting from giving this block a tenon.
                bool forceLeftFlat = parentNote.Contains(Strings.TenonCutOffMarker, StringComparison.OrdinalIgnoreCase)
                    || parentNote.Contains(Strings.ReverseSpanEnd, StringComparison.OrdinalIgnoreCase);
                // Neighbour lookups run only for MegaBlock, so Ralmebex blocks keep LockNeed None
                // and no neighbour flags.
                bool hasRightNeighborTenon = !block.IsRalmebex && FindRightNeighborTenon(block, blocks) != null;
                bool leftMeetsNeighborGroove = !block.IsRalmebex && !forceLeftFlat && HasLeftMatingGroove(block, blocks);
                LockNeedSide lockNeed = LockNeedSide.None;
                if (!block.IsRalmebex)
                {
                    // Groove is needed when the right end receives a neighbour tenon, or when the
                    // right edge is Groove and the left does not meet a neighbour groove. Failing
                    // that, Tenon is needed when the left meets a neighbour groove, or the left
                    // edge is a live tenon not forced flat. Groove is checked first, so a block
                    // with a live left tenon, a right groove and no neighbours needs Groove.
                    if (hasRightNeighborTenon || (block.RightEdge == EdgeTopology.Groove && !leftMeetsNeighborGroove))
                        lockNeed = LockNeedSide.Groove;
                    else if (leftMeetsNeighborGroove || (block.LeftEdge == EdgeTopology.Tenon && !block.IsTenonCutOff && !forceLeftFlat))
                        lockNeed = LockNeedSide.Tenon;
                }

                // FactoryLength is set to the clean length only while the name is built, so the
                // name shows the full factory piece. It is then restored, leaving the block
                // unchanged until CommitInventoryPlan decides its supply.
                double oldFactory = block.FactoryLength;
                block.FactoryLength = cleanFactoryLen;
                string segmentSummary = GetSpecificationBlockName(block);
                block.FactoryLength = oldFactory;

                projected.Add(new ProjectedConsumption
                {
                    Block = block,
                    ActualLen = actualLen,
                    CleanFactoryLen = cleanFactoryLen,
                    PlaneName = planeName,
                    WallMark = wallMark,
                    SpecBlockName = segmentSummary,
                    LockNeed = lockNeed,
                    RightReceivesNeighborTenon = hasRightNeighborTenon,
                    LeftMeetsNeighborGroove = leftMeetsNeighborGroove,
                    ForceFlatLeft = forceLeftFlat
                });
                // These ids feed both the protected-item set and the offcut filter below.
                projectedBlockIds.Add(block.Id);
            }

            if (projected.Count == 0)
                return;

            // Offcuts still held by blocks outside the plan are protected, so planning never moves
            // them.
            var protectedItemIds = blocks
                .Where(b => !projectedBlockIds.Contains(b.Id) && b.WarehouseItemId.HasValue)
                .Select(b => b.WarehouseItemId!.Value)
                .ToHashSet();

            // The pool holds project offcuts at chain step 1, not scrapped and not protected,
            // whose source block is not itself being planned (CommitInventoryPlan removes those
            // leftovers as stale), and with no descendant held by a protected block. Status is not
            // filtered, so Used step-1 offcuts re-enter the pool and are reset or re-chained on
            // commit.
            var availableOffcuts = _items
                .Where(i => !i.IsUserInventory
                    && i.ChainStep == 1
                    && i.Status != WarehouseItemStatus.Scrapped
                    && !protectedItemIds.Contains(i.Id)
                    && (i.SourceInfo?.SourceBlockId is not Guid sourceId || !projectedBlockIds.Contains(sourceId)))
                .Where(i => !FixedRunReservesItemRecursive(i.Id, protectedItemIds))
                .ToList();

            // Either flag counts as allowing double-flat pieces; only the pairing flag also allows
            // lockless pairing, which relaxes the rules further.
            bool bothDoubleFlat = ProjectConstants.AllowDoubleFlatOffcuts || ProjectConstants.AllowLocklessOffcutPairing;
            bool allowLockless = ProjectConstants.AllowLocklessOffcutPairing;

            // Zero widths and heights default to DefaultWallThickness and CourseHeight before
            // rounding, and plane names are grouped case-insensitively. In the key, Item4 is the
            // width, Item5 the height and Item6 the clean factory length.
            foreach (var group in projected.GroupBy(p => (
                         p.PlaneName.ToUpperInvariant(),
                         p.Block.BlockSystem,
                         p.Block.Role,
                         Math.Round(p.Block.Width > 0 ? p.Block.Width : ProjectConstants.DefaultWallThickness),
                         Math.Round(p.Block.Height > 0 ? p.Block.Height : ProjectConstants.CourseHeight),
                         p.CleanFactoryLen)))
            {
                var projectedProjections = group.ToList();
                // Blocks that are not already offcuts would each need their own factory piece;
                // this count caps how many extra pieces a plan may use.
                int ownBlockCount = projectedProjections.Count(p => !p.Block.IsOffcut);
                bool isRalmebex = group.Key.BlockSystem == WallBlockSystem.Ralmebex;
                // Only offcuts from the same system and plane with width and height within 0.5 are
                // allowed. The course argument is 0 for a Starter group so Starter offcuts stay
                // eligible; for other roles it makes no difference. Longest first sets the order
                // in which PlanInventoryConsumption fills them.
                var allowed = availableOffcuts.Where(i =>
                    i.BlockSystem == group.Key.BlockSystem &&
                    string.Equals(i.SourcePlaneName, projectedProjections[0].PlaneName, StringComparison.OrdinalIgnoreCase) &&
                    EffectiveInventoryRoleMatches(i.Role, group.Key.Role, group.Key.Role != BlockRole.Starter ? 1 : 0) &&
                    Math.Abs(i.Width - group.Key.Item4) < 0.5 &&
                    Math.Abs(i.Height - group.Key.Item5) < 0.5
                ).OrderByDescending(i => i.Length).ToList();

                // A lone block with no offcut to draw from has nothing to share, so its group is
                // left as it is.
                if (projectedProjections.Count <= 1 && allowed.Count == 0)
                    continue;

                var (plan, extra) = PlanInventoryConsumption(projectedProjections, allowed, group.Key.Item6, isRalmebex, bothDoubleFlat, allowLockless);
                // A plan needing more extra factory pieces than the group has non-offcut blocks is
                // dropped and the group stays unchanged. Example: three own blocks and a plan with
                // four extra spans gives no change.
                if (extra.Count > ownBlockCount)
                    continue;
                CommitInventoryPlan(projectedProjections, plan, extra, group.Key.Item4, group.Key.Item5, isRalmebex, allowLockless, blocks);
                // Offcuts that received blocks leave the pool. Groups differ by clean length while
                // the pool filter ignores it, so without this step a later group could plan on the
                // same offcut again; offcuts left unassigned stay available.
                availableOffcuts.RemoveAll(i => plan.Any(p => p.RootOffcut == i && p.Assigned.Count > 0));
            }
        }

        /// <summary>
        /// Walks down through children (items whose ParentOffcutId is the current id), following
        /// only the first child found at each level for at most 12 levels, and returns true as soon
        /// as one is protected. A chain with no child, or one deeper than 12, gives false.
        /// </summary>
        private bool FixedRunReservesItemRecursive(Guid itemId, HashSet<Guid> protectedItemIds)
        {
            Guid currentId = itemId;
            for (int step = 0; step < 12; step++)
            {
                var child = _items.FirstOrDefault(i => i.ParentOffcutId == currentId);
                if (child == null) return false;
                if (protectedItemIds.Contains(child.Id)) return true;
                currentId = child.Id;
            }
            return false;
        }

        /// <summary>
        /// Greedy two-phase plan. Blocks are sorted longest first, then by course. Phase one goes
        /// through the offcuts in the given order (longest first) and keeps giving each one the
        /// best-scoring block that still fits its remaining length. Phase two packs every block
        /// still unplaced into extra factory pieces of materialLength, without regard to locks for
        /// Ralmebex or lockless mode and by lock side otherwise. Offcut plans are returned even
        /// when they received nothing, so the commit can reset them.
        /// </summary>
        private static (List<DynamicConsumerPlan> Primary, List<ExtraStripSpan> Extra) PlanInventoryConsumption(
            List<ProjectedConsumption> blocks,
            List<WarehouseItem> inventory,
            double materialLength,
            bool isRalmebex,
            bool bothDoubleFlat,
            bool allowLockless)
        {
            var blocksToSatisfy = blocks
                .OrderByDescending(item => item.ActualLen)
                .ThenBy(item => item.Block.CourseIndex)
                .ToList();
            // Each plan starts from the rounded length. HasTenon and HasGroove record which locks
            // are still unused: a left Tenon and a right Groove for MegaBlock, and always both for
            // Ralmebex, where locks are not tracked.
            var inventoryPool = inventory
                .Select(item => new DynamicConsumerPlan
                {
                    RootOffcut = item,
                    InitialLength = Math.Round(item.Length),
                    InitialLeftEdge = item.LeftEdge,
                    InitialRightEdge = item.RightEdge,
                    Remaining = Math.Round(item.Length),
                    HasTenon = isRalmebex || item.LeftEdge == EdgeTopology.Tenon,
                    HasGroove = isRalmebex || item.RightEdge == EdgeTopology.Groove
                })
                .ToList();

            foreach (var plan in inventoryPool)
            {
                do
                {
                    ProjectedConsumption? best = null;
                    int bestScore = int.MaxValue;
                    foreach (var candidate in blocksToSatisfy)
                    {
                        // A block may overshoot by up to 0.5, so remaining 400 still takes a 400.4
                        // block.
                        if (candidate.ActualLen > plan.Remaining + 0.5)
                            continue;
                        // Lowest score wins and ties keep the earlier candidate, which is the
                        // longer block. A score of int.MaxValue never beats the starting
                        // bestScore, so such a block is never picked.
                        int score = ScoreCandidate(plan, candidate, isRalmebex, bothDoubleFlat, allowLockless);
                        if (score < bestScore)
                        {
                            bestScore = score;
                            best = candidate;
                        }
                    }

                    if (best == null)
                        break;

                    blocksToSatisfy.Remove(best);
                    // Remaining is rounded and clamped at 0, so a 0.5 overshoot leaves 0 rather
                    // than a negative length.
                    plan.Remaining = Math.Max(0, Math.Round(plan.Remaining - best.ActualLen));
                    // A block that uses a lock consumes it. A block that matches no lock but is
                    // first on the piece consumes the tenon flag instead. Example: a Tenon/Groove
                    // offcut first gets a None block (HasTenon false), then a Groove-need block
                    // (HasGroove false), and in strict mode the loop stops there.
                    if (best.LockNeed == LockNeedSide.Tenon && plan.HasTenon)
                        plan.HasTenon = false;
                    else if (best.LockNeed == LockNeedSide.Groove && plan.HasGroove)
                        plan.HasGroove = false;
                    else if (plan.Assigned.Count == 0)
                        plan.HasTenon = false;
                    plan.Assigned.Add(best);
                }
                while (isRalmebex || bothDoubleFlat || allowLockless || plan.HasTenon || plan.HasGroove);
            }

            var extraSpans = new List<ExtraStripSpan>();
            // For Ralmebex or lockless mode, extra pieces are packed purely by length.
            if (isRalmebex || allowLockless)
            {
                PackFreely(blocksToSatisfy, inventoryPool, extraSpans, materialLength);
                return (inventoryPool, extraSpans);
            }

            PackWithLocks(blocksToSatisfy, inventoryPool, extraSpans, materialLength, bothDoubleFlat);
            return (inventoryPool, extraSpans);
        }

        /// <summary>
        /// Best-fit decreasing: each block, longest first, goes to whichever offcut plan or open
        /// span leaves the least slack, and a new span of materialLength opens when nothing fits.
        /// Spans are checked after plans and win only with strictly less slack. Example: material
        /// 600 with blocks 350, 250 and 200 gives one span with 350 and 250 (slack 0) and a second
        /// span holding 200. The lock flags set on new spans here are never read.
        /// </summary>
        private static void PackFreely(List<ProjectedConsumption> pending, List<DynamicConsumerPlan> inventoryPool, List<ExtraStripSpan> extraSpans, double materialLength)
        {
            foreach (var block in pending.OrderByDescending(item => item.ActualLen))
            {
                DynamicConsumerPlan? hostPlan = null;
                ExtraStripSpan? hostSpan = null;
                double bestSlack = double.MaxValue;
                foreach (var plan in inventoryPool)
                {
                    if (plan.Remaining >= block.ActualLen - 0.5 && plan.Remaining - block.ActualLen < bestSlack)
                    {
                        bestSlack = plan.Remaining - block.ActualLen;
                        hostPlan = plan;
                    }
                }
                foreach (var span in extraSpans)
                {
                    if (span.Remaining >= block.ActualLen - 0.5 && span.Remaining - block.ActualLen < bestSlack)
                    {
                        bestSlack = span.Remaining - block.ActualLen;
                        hostPlan = null;
                        hostSpan = span;
                    }
                }

                if (hostPlan != null)
                {
                    hostPlan.Remaining = Math.Max(0, Math.Round(hostPlan.Remaining - block.ActualLen));
                    hostPlan.Assigned.Add(block);
                }
                else if (hostSpan != null)
                {
                    hostSpan.Remaining = Math.Max(0, Math.Round(hostSpan.Remaining - block.ActualLen));
                    hostSpan.Assigned.Add(block);
                }
                else
                {
                    extraSpans.Add(new ExtraStripSpan
                    {
                        Capacity = materialLength,
                        Remaining = Math.Max(0, Math.Round(materialLength - block.ActualLen)),
                        HasTenon = true,
                        HasGroove = true,
                        Assigned = { block }
                    });
                }
            }
        }

        /// <summary>
        /// Tenon-need blocks each open their own span, which still offers a groove. Groove-need
        /// blocks join the tightest span still offering a groove, or else open one offering a
        /// tenon. Lock-free blocks join the tightest span with any lock left (any span at all when
        /// double-flat is allowed) and use up its tenon before its groove, or else open one
        /// offering a groove. Example: material 600, a Tenon block of 300 opens a span with 300
        /// left, and a Groove block of 250 joins it, leaving 50 and no groove.
        /// </summary>
        private static void PackWithLocks(List<ProjectedConsumption> pending, List<DynamicConsumerPlan> inventoryPool, List<ExtraStripSpan> extraSpans, double materialLength, bool bothDoubleFlat)
        {
            var tenonBlocks = pending.Where(item => item.LockNeed == LockNeedSide.Tenon).OrderByDescending(item => item.ActualLen);
            var grooveBlocks = pending.Where(item => item.LockNeed == LockNeedSide.Groove).OrderByDescending(item => item.ActualLen);
            var softBlocks = pending.Where(item => item.LockNeed == LockNeedSide.None).OrderByDescending(item => item.ActualLen);

            // Tenon-need blocks never share: every one of them starts a fresh span, whatever room
            // earlier spans have.
            foreach (var block in tenonBlocks)
            {
                extraSpans.Add(new ExtraStripSpan
                {
                    Capacity = materialLength,
                    Remaining = Math.Max(0, Math.Round(materialLength - block.ActualLen)),
                    HasTenon = false,
                    HasGroove = true,
                    Assigned = { block }
                });
            }

            foreach (var block in grooveBlocks)
            {
                ExtraStripSpan? extraSpan = null;
                double bestSlack = double.MaxValue;
                foreach (var span in extraSpans)
                {
                    if (span.HasGroove && span.Remaining >= block.ActualLen - 0.5 && span.Remaining - block.ActualLen < bestSlack)
                    {
                        bestSlack = span.Remaining - block.ActualLen;
                        extraSpan = span;
                    }
                }

                if (extraSpan != null)
                {
                    extraSpan.Remaining = Math.Max(0, Math.Round(extraSpan.Remaining - block.ActualLen));
                    extraSpan.HasGroove = false;
                    extraSpan.Assigned.Add(block);
                }
                else
                {
                    extraSpans.Add(new ExtraStripSpan
                    {
                        Capacity = materialLength,
                        Remaining = Math.Max(0, Math.Round(materialLength - block.ActualLen)),
                        HasTenon = true,
                        HasGroove = false,
                        Assigned = { block }
                    });
                }
            }

            foreach (var block in softBlocks)
            {
                ExtraStripSpan? extraSpan = null;
                double bestSlack = double.MaxValue;
                foreach (var span in extraSpans)
                {
                    if ((bothDoubleFlat || span.HasTenon || span.HasGroove) && span.Remaining >= block.ActualLen - 0.5 && span.Remaining - block.ActualLen < bestSlack)
                    {
                        bestSlack = span.Remaining - block.ActualLen;
                        extraSpan = span;
                    }
                }

                if (extraSpan != null)
                {
                    extraSpan.Remaining = Math.Max(0, Math.Round(extraSpan.Remaining - block.ActualLen));
                    // With double-flat allowed, joining a span uses no lock, so the flags stay as
                    // they are.
                    if (!bothDoubleFlat)
                    {
                        if (extraSpan.HasTenon) extraSpan.HasTenon = false;
                        else if (extraSpan.HasGroove) extraSpan.HasGroove = false;
                    }
                    extraSpan.Assigned.Add(block);
                }
                else
                {
                    extraSpans.Add(new ExtraStripSpan
                    {
                        Capacity = materialLength,
                        Remaining = Math.Max(0, Math.Round(materialLength - block.ActualLen)),
                        HasTenon = false,
                        HasGroove = true,
                        Assigned = { block }
                    });
                }
            }

            // The folding pass below runs only when double-flat pieces are allowed.
            if (!bothDoubleFlat)
                return;

            // Single-block spans whose block does not receive a neighbour tenon are tried shortest
            // first. Each is moved into the tightest offcut plan or other span, ignoring lock
            // flags, and the emptied span is removed. The loop works on a copied list so spans can
            // be removed while it runs, and the Contains check skips any span no longer listed.
            foreach (var span in extraSpans.Where(s => s.Assigned.Count == 1 && !s.Assigned[0].RightReceivesNeighborTenon).OrderBy(s => s.Assigned[0].ActualLen).ToList())
            {
                if (!extraSpans.Contains(span)) continue;
                var block = span.Assigned[0];
                DynamicConsumerPlan? hostPlan = null;
                ExtraStripSpan? hostSpan = null;
                double bestSlack = double.MaxValue;
                foreach (var plan in inventoryPool)
                {
                    if (plan.Remaining >= block.ActualLen - 0.5 && plan.Remaining - block.ActualLen < bestSlack)
                    {
                        bestSlack = plan.Remaining - block.ActualLen;
                        hostPlan = plan;
                    }
                }
                foreach (var other in extraSpans)
                {
                    if (other != span && other.Remaining >= block.ActualLen - 0.5 && other.Remaining - block.ActualLen < bestSlack)
                    {
                        bestSlack = other.Remaining - block.ActualLen;
                        hostPlan = null;
                        hostSpan = other;
                    }
                }

                if (hostPlan != null)
                {
                    hostPlan.Remaining = Math.Max(0, Math.Round(hostPlan.Remaining - block.ActualLen));
                    hostPlan.Assigned.Add(block);
                    extraSpans.Remove(span);
                }
                else if (hostSpan != null)
                {
                    hostSpan.Remaining = Math.Max(0, Math.Round(hostSpan.Remaining - block.ActualLen));
                    hostSpan.Assigned.Add(block);
                    extraSpans.Remove(span);
                }
            }
        }

        /// <summary>
        /// 0 means the block uses a lock the offcut still has, 1 a block with no lock need, and 2 a
        /// fallback allowed only by the relaxed flags. int.MaxValue means never. Ralmebex ignores locks
        /// entirely. A block with no lock need scores 1 only as the first block on an offcut unless
        /// a flag allows more.
        /// </summary>
        private static int ScoreCandidate(DynamicConsumerPlan plan, ProjectedConsumption candidate, bool isRalmebex, bool bothDoubleFlat, bool allowLockless)
        {
            if (isRalmebex)
                return 0;
            if (candidate.LockNeed == LockNeedSide.Tenon && plan.HasTenon)
                return 0;
            if (candidate.LockNeed == LockNeedSide.Groove && plan.HasGroove)
                return 0;
            if (candidate.LockNeed == LockNeedSide.None && (plan.Assigned.Count == 0 || bothDoubleFlat || allowLockless))
                return 1;
            if (allowLockless)
                return 2;
            // Under double-flat alone, the fallback is refused for a block whose right end
            // receives a neighbour tenon; lockless mode makes no such exception.
            if (bothDoubleFlat && !candidate.RightReceivesNeighborTenon)
                return 2;
            return int.MaxValue;
        }

        /// <summary>
        /// Applies a plan. First it removes project offcuts tied to the planned blocks: made from
        /// them, rooted at them, used by them, or descended within 12 steps from a plan root or an
        /// item already marked stale. User stock and plan roots are kept. Each root is then reset
        /// to its initial length and edges and either freed or cut into its assigned chain. Each
        /// extra span makes its longest block a fresh factory piece, stores its trim as a new
        /// offcut and chains the other blocks from that trim. Finally MegaBlock neighbour locks are
        /// reconciled.
        /// </summary>
        private void CommitInventoryPlan(List<ProjectedConsumption> projections, List<DynamicConsumerPlan> pooled, List<ExtraStripSpan> extra,
            double expectedWidth, double expectedHeight, bool isRalmebex, bool allowLockless, List<BlockModel> allBlocks)
        {
            var projectedBlockIds = projections.Select(p => p.Block.Id).ToHashSet();
            var planRootIds = pooled.Select(p => p.RootOffcut.Id).ToHashSet();
            var staleItemIds = new HashSet<Guid>();

            foreach (var item in _items)
            {
                if (item.IsUserInventory || planRootIds.Contains(item.Id))
                    continue;

                bool linked =
                    (item.SourceInfo?.SourceBlockId is Guid sourceId && projectedBlockIds.Contains(sourceId)) ||
                    (item.RootSourceBlockId is Guid rootId && projectedBlockIds.Contains(rootId)) ||
                    (item.UsedInBlockId is Guid usedId && projectedBlockIds.Contains(usedId));

                if (!linked && item.ParentOffcutId.HasValue)
                {
                    Guid? parentId = item.ParentOffcutId;
                    int guard = 0;
                    // The guard stops the upward walk after 12 parents. An ancestor counts as
                    // stale only if it was reached earlier in this loop.
                    while (parentId.HasValue && guard++ < 12)
                    {
                        if (planRootIds.Contains(parentId.Value) || staleItemIds.Contains(parentId.Value))
                        {
                            linked = true;
                            break;
                        }
                        Guid currentParentId = parentId.Value;
                        parentId = _items.FirstOrDefault(i => i.Id == currentParentId)?.ParentOffcutId;
                    }
                }

                if (linked)
                    staleItemIds.Add(item.Id);
            }

            if (staleItemIds.Count > 0)
                _items.RemoveAll(i => staleItemIds.Contains(i.Id));

            foreach (var offcutPlan in pooled)
            {
                var root = offcutPlan.RootOffcut;
                // Roots go back to their rounded starting length and edges, since earlier commits
                // may have changed them.
                root.Length = offcutPlan.InitialLength;
                root.LeftEdge = offcutPlan.InitialLeftEdge;
                root.RightEdge = offcutPlan.InitialRightEdge;
                // A root that received nothing is freed, with every usage field cleared.
                if (offcutPlan.Assigned.Count == 0)
                {
                    root.Status = WarehouseItemStatus.Available;
                    root.UsedInBlockId = null;
                    root.UsedInCourseIndex = null;
                    root.UsedInLineId = null;
                    root.UsedInWallMark = Strings.DashValue;
                    root.UsedInPlaneName = Strings.DashValue;
                    root.ConsumedLengthInWall = 0;
                    root.RemainderOffcutLength = 0;
                }
                else
                {
                    // For MegaBlock chains of several blocks, the block that needs the root's
                    // remaining lock is cut first.
                    var chainOrdered = !isRalmebex && offcutPlan.Assigned.Count > 1
                        ? OrderChainForLocks(offcutPlan.Assigned, root.LeftEdge, root.RightEdge)
                        : offcutPlan.Assigned;
                    CommitDynamicOffcutChain(root, chainOrdered, expectedWidth, expectedHeight, isRalmebex, allowLockless, allBlocks);
                }
            }

            foreach (var span in extra)
            {
                if (span.Assigned.Count == 0)
                    continue;

                // Within a span the longest block, then the lowest course, takes the fresh factory
                // piece.
                var chain = span.Assigned
                    .OrderByDescending(item => item.ActualLen)
                    .ThenBy(item => item.Block.CourseIndex)
                    .ToList();
                ProjectedConsumption rootBlock = chain[0];
                var rest = chain.Skip(1).ToList();
                // Clears the block's offcut links and rebuilds its factory length and note;
                // FactoryLength is then overwritten with the span capacity.
                PrepareFreeInventoryParentForBlock(rootBlock.Block);
                rootBlock.Block.FactoryLength = span.Capacity;
                // Example: capacity 600 with installed 350 leaves a trim of 250.
                double rootTrim = Math.Max(0, Math.Round(span.Capacity - rootBlock.ActualLen));

                EdgeTopology leftEdge = EdgeTopology.FlatCut;
                EdgeTopology rightEdge = EdgeTopology.FlatCut;
                if (!isRalmebex)
                {
                    // A block receiving a neighbour tenon ranks above one needing a groove; blocks
                    // with neither are never chosen as the lock holder.
                    var lockHolder = chain
                        .OrderByDescending(item => item.RightReceivesNeighborTenon ? 2 : (item.LockNeed == LockNeedSide.Groove ? 1 : 0))
                        .FirstOrDefault(item => item.RightReceivesNeighborTenon || item.LockNeed == LockNeedSide.Groove);
                    // If the root holds the lock, or nobody does and the root needs a groove, the
                    // root keeps the groove on its right and loses its tenon, and the leftover is
                    // Tenon/Flat. Otherwise the root keeps a left tenon unless forced flat or its
                    // left neighbour lacks a groove, and the leftover becomes Flat/Groove,
                    // carrying the groove on to the later blocks.
                    if (lockHolder == rootBlock || (lockHolder == null && rootBlock.LockNeed == LockNeedSide.Groove))
                    {
                        rootBlock.Block.LeftEdge = EdgeTopology.FlatCut;
                        rootBlock.Block.RightEdge = EdgeTopology.Groove;
                        rootBlock.Block.IsTenonCutOff = true;
                        leftEdge = EdgeTopology.Tenon;
                        rightEdge = EdgeTopology.FlatCut;
                    }
                    else
                    {
                        bool keepLeftTenon = !rootBlock.ForceFlatLeft && !HasLeftNeighborWithoutGroove(rootBlock.Block, allBlocks);
                        rootBlock.Block.LeftEdge = keepLeftTenon ? EdgeTopology.Tenon : EdgeTopology.FlatCut;
                        rootBlock.Block.RightEdge = EdgeTopology.FlatCut;
                        rootBlock.Block.IsTenonCutOff = !keepLeftTenon;
                        leftEdge = EdgeTopology.FlatCut;
                        rightEdge = EdgeTopology.Groove;
                    }
                    AnnotateDynamicBlock(rootBlock.Block, span.Capacity, rootTrim);
                }

                // A trim under 1 leaves nothing to register or chain from.
                if (rootTrim < 1.0)
                    continue;

                string leftover = isRalmebex
                    ? (rootBlock.Block.Role == BlockRole.UShapeBelt
                        ? Strings.ExtraRalmebexUChannel
                        : Strings.ExtraRalmebexRegular)
                    : ResolveDynamicClosing(rootBlock.Block).SourceDescription;
                // The leftover is sourced from the root block and its course, so it becomes
                // available from that course. SetDynamicChainInfo then marks it as step 1, rooted
                // at the root block with its installed length.
                WarehouseItem rootResidual = AddDynamicOffcut(rootTrim, expectedWidth, rootBlock.Block.CourseIndex, leftEdge, rightEdge, rootBlock.Block.ParentLineId, leftover, rootBlock.Block.BlockSystem, expectedHeight, rootBlock.SpecBlockName, rootBlock.WallMark, rootBlock.Block.Role, rootBlock.PlaneName, rootBlock.Block.Id);
                SetDynamicChainInfo(rootResidual, 1, null, 0, rootBlock.Block.Id, rootBlock.WallMark, rootBlock.Block.CourseIndex, rootBlock.ActualLen);

                if (rest.Count > 0)
                {
                    // The rest of the span is cut from that leftover, ordered by the leftover's
                    // edges so the first cut takes its lock.
                    if (!isRalmebex && rest.Count > 1)
                        rest = OrderChainForLocks(rest, leftEdge, rightEdge);
                    CommitDynamicOffcutChain(rootResidual, rest, expectedWidth, expectedHeight, isRalmebex, allowLockless, allBlocks);
                }
            }

            // Neighbours are fixed only after every chain has been cut, so they see the final
            // edges.
            if (!isRalmebex)
                ReconcileNeighborLocks(projections, allBlocks);
        }

        /// <summary>
        /// For each planned regular MegaBlock block: if its right end no longer carries a groove,
        /// the tenon of the neighbour reaching that end is cut off, unless that neighbour is
        /// locked. If the block still has a live left tenon while its left neighbour has no groove,
        /// the block's own tenon is cut off and noted.
        /// </summary>
        private static void ReconcileNeighborLocks(List<ProjectedConsumption> projections, List<BlockModel> allBlocks)
        {
            foreach (var projection in projections)
            {
                var block = projection.Block;
                if (block.IsRalmebex || block.Shape != BlockShapeType.Regular)
                    continue;

                if (block.RightEdge != EdgeTopology.Groove)
                    CutOffRightNeighborTenon(block, allBlocks);

                if (block.LeftEdge == EdgeTopology.Tenon && !block.IsTenonCutOff && HasLeftNeighborWithoutGroove(block, allBlocks))
                {
                    block.LeftEdge = EdgeTopology.FlatCut;
                    block.IsTenonCutOff = true;
                    MarkTenonCutOff(block);
                }
            }
        }

        /// <summary>
        /// The first block cut from a piece keeps the piece's own ends, so this picks who goes
        /// first. With a right groove, blocks receiving a neighbour tenon rank first and
        /// groove-need blocks second. With a left tenon, tenon-need blocks not forced flat rank
        /// first. Longer blocks go first within a rank, and with neither lock the order is
        /// unchanged.
        /// </summary>
        private static List<ProjectedConsumption> OrderChainForLocks(List<ProjectedConsumption> chain,
            EdgeTopology rootLeftEdge, EdgeTopology rootRightEdge)
        {
            if (rootRightEdge == EdgeTopology.Groove)
            {
                return chain
                    .OrderByDescending(item => item.RightReceivesNeighborTenon ? 2 : (item.LockNeed == LockNeedSide.Groove ? 1 : 0))
                    .ThenByDescending(item => item.ActualLen)
                    .ToList();
            }
            if (rootLeftEdge == EdgeTopology.Tenon)
            {
                return chain
                    .OrderByDescending(item => item.LockNeed == LockNeedSide.Tenon && !item.ForceFlatLeft ? 1 : 0)
                    .ThenByDescending(item => item.ActualLen)
                    .ToList();
            }
            return chain;
        }

        /// <summary>
        /// Cuts the blocks one after another from root. Each step marks the current item Used by
        /// the block, turns the block into an offcut linked to that item, decides which end stays
        /// on the block and which on the remainder, and stores the remainder as the next item, one
        /// chain step deeper with parent and root data carried along. The return on a remainder
        /// under 1 ends the whole chain, so later blocks in the list get nothing from it.
        /// </summary>
        private void CommitDynamicOffcutChain(WarehouseItem root, List<ProjectedConsumption> chain, double expectedWidth, double expectedHeight,
            bool isRalmebex, bool allowLockless, List<BlockModel> allBlocks)
        {
            WarehouseItem current = root;
            foreach (var consumption in chain)
            {
                BlockModel block = consumption.Block;
                // Example: a current item of 600 and a block of 350 leave a remainder of 250.
                double remainder = Math.Max(0, Math.Round(current.Length - consumption.ActualLen));
                current.Status = WarehouseItemStatus.Used;
                current.UsedInBlockId = block.Id;
                current.UsedInCourseIndex = block.CourseIndex;
                current.UsedInLineId = block.ParentLineId;
                current.UsedInWallMark = consumption.WallMark;
                current.UsedInPlaneName = consumption.PlaneName;
                current.ConsumedLengthInWall = consumption.ActualLen;
                current.RemainderOffcutLength = remainder;

                // Pieces from step 2 onward get the chained label; first-step pieces get a label
                // for their system.
                string label = current.ChainStep >= 2
                    ? Strings.NoteChainedOffcut
                    : (isRalmebex ? Strings.ExtraRalmebexRegular : Strings.NoteMegaBlockOffcut);
                block.IsOffcut = true;
                block.WarehouseItemId = current.Id;
                block.FactoryLength = consumption.ActualLen;
                // The block gets its own copy of the source info through
                // OffcutSourceInfo.DeepClone, or null when the item has none.
                block.SourceInfo = current.SourceInfo == null ? null : OffcutSourceInfo.DeepClone(current.SourceInfo);
                block.Note = BuildOffcutNote(block, label, remainder);

                EdgeTopology residualLeft = EdgeTopology.FlatCut;
                EdgeTopology residualRight = EdgeTopology.FlatCut;
                if (isRalmebex)
                {
                    block.LeftEdge = EdgeTopology.FlatCut;
                    block.RightEdge = EdgeTopology.FlatCut;
                    block.IsTenonCutOff = false;
                }
                else
                {
                    // If the item's right end is a groove and the block needs one, the block takes
                    // the right part (flat left, groove right) and the remainder keeps the item's
                    // left edge. Otherwise the block takes the left part with the item's left
                    // edge, unless forced flat, and the remainder keeps the item's right edge.
                    // With no remainder the block takes both of the item's edges.
                    bool needsGroove = consumption.RightReceivesNeighborTenon || consumption.LockNeed == LockNeedSide.Groove;
                    bool keepGrooveOnBlock = current.RightEdge == EdgeTopology.Groove && needsGroove;
                    if (remainder >= 1)
                    {
                        if (keepGrooveOnBlock)
                        {
                            block.LeftEdge = EdgeTopology.FlatCut;
                            block.RightEdge = current.RightEdge;
                            residualLeft = current.LeftEdge;
                            residualRight = EdgeTopology.FlatCut;
                        }
                        else
                        {
                            block.LeftEdge = consumption.ForceFlatLeft ? EdgeTopology.FlatCut : current.LeftEdge;
                            block.RightEdge = EdgeTopology.FlatCut;
                            residualLeft = EdgeTopology.FlatCut;
                            residualRight = current.RightEdge;
                        }
                    }
                    else
                    {
                        block.LeftEdge = consumption.ForceFlatLeft ? EdgeTopology.FlatCut : current.LeftEdge;
                        block.RightEdge = current.RightEdge;
                    }
                    // IsTenonCutOff simply mirrors whether the block's left end ended up flat.
                    block.IsTenonCutOff = block.LeftEdge == EdgeTopology.FlatCut;
                    // Only in lockless mode: a block that received a neighbour tenon but ended
                    // with no groove makes that neighbour lose its tenon.
                    if (consumption.RightReceivesNeighborTenon && block.RightEdge != EdgeTopology.Groove && allowLockless)
                        CutOffRightNeighborTenon(block, allBlocks);
                }

                if (remainder < 1)
                    return;

                WarehouseItem next = AddDynamicOffcut(remainder, expectedWidth, block.CourseIndex, residualLeft, residualRight, block.ParentLineId,
                    isRalmebex ? Strings.OffcutResidualRalmebex : Strings.OffcutResidualMegaBlock, block.BlockSystem, expectedHeight,
                    current.SourceBlockName, consumption.WallMark, block.Role, consumption.PlaneName, block.Id);
                // The parent length is the current item's full length, and the root block falls
                // back to the current item's source block when no root is recorded.
                SetDynamicChainInfo(next, current.ChainStep + 1, current.Id, current.Length,
                    current.RootSourceBlockId ?? current.SourceInfo?.SourceBlockId,
                    current.RootSourceWallMark, current.RootSourceCourseIndex, current.RootInstalledBlockLength);
                current = next;
            }
        }

        /// <summary>
        /// FactoryLength is cleared during the lookup because ResolveOrderableCatalogLength reuses
        /// a current value (a MegaBlock length that is on offer, or the larger length for a
        /// non-fixed mode). It is restored afterwards so the block is unchanged.
        /// </summary>
        private static double ResolveCleanFactoryLength(BlockModel block, double actualLen)
        {
            double oldFactory = block.FactoryLength;
            block.FactoryLength = 0;
            double cleanLength = ResolveOrderableCatalogLength(block, actualLen);
            block.FactoryLength = oldFactory;
            return cleanLength;
        }

        /// <summary>
        /// Rebuilds a note for a block cut from a fresh factory piece. A trim of 1 or more adds a
        /// summary of capacity and trim, naming the closing side by whether the right edge is a
        /// groove. Tenon cut-off, angled-start, opening and torn markers found in the old text are
        /// carried over, and everything else before the first '|' is dropped. User text after '|'
        /// follows NoteCommentSuffix, and the note becomes null when nothing is left.
        /// </summary>
        private static void AnnotateDynamicBlock(BlockModel block, double capacity, double trim)
        {
            string baseNote = block.Note ?? string.Empty;
            string userNote = string.Empty;
            int idx = baseNote.IndexOf('|');
            if (idx >= 0)
            {
                userNote = baseNote.Substring(idx + 1).Trim();
                baseNote = baseNote.Substring(0, idx).Trim();
            }

            var noteParts = new List<string>();
            if (trim >= 1)
            {
                string closingName = block.RightEdge == EdgeTopology.Groove
                    ? Strings.DynamicClosingRight
                    : Strings.DynamicClosingLeft;
                noteParts.Add($"{Strings.TrimSummaryPrefix}{FormatNumber(capacity)}{Strings.TrimSummaryMiddle}{FormatNumber(trim)}{Strings.TrimSummaryClosing}{closingName}{Strings.ClosingBracket}");
            }

            // The full tenon cut-off note wins over the bare keyword; the keyword alone maps to
            // the short marker.
            if (baseNote.Contains(Strings.TenonCutOffNote, StringComparison.OrdinalIgnoreCase))
                noteParts.Add(Strings.TenonCutOffNote);
            else if (baseNote.Contains(Strings.TenonCutOffKeyword, StringComparison.OrdinalIgnoreCase))
                noteParts.Add(Strings.TenonCutOffMarker);
            if (baseNote.Contains(Strings.AngledCutStart, StringComparison.OrdinalIgnoreCase))
                noteParts.Add(Strings.AngledCutStart);
            if (block.HasOpeningCutout || baseNote.Contains(Strings.RalmebexKeywordOpening, StringComparison.OrdinalIgnoreCase))
                noteParts.Add(Strings.RalmebexNoteOpening);
            if (baseNote.Contains(Strings.RalmebexKeywordTorn, StringComparison.OrdinalIgnoreCase))
                noteParts.Add(Strings.RalmebexNoteTorn);

            string combined = string.Join(Strings.ListSeparatorSemicolon, noteParts);
            block.Note = string.IsNullOrEmpty(userNote)
                ? (combined.Length > 0 ? combined : null)
                : (combined.Length > 0 ? combined + Strings.NoteCommentSuffix + userNote : userNote);
        }

        /// <summary>
        /// Finds a same-course, non-Ralmebex block whose live tenon reaches this block's right end,
        /// measured at mid-width within 25. Blocks on different planes are skipped unless either
        /// has an empty PlaneId. For non-regular neighbours, the point checked is half their width
        /// along and 0 across. The first match in list order wins.
        /// </summary>
        internal static BlockModel? FindRightNeighborTenon(BlockModel block, IList<BlockModel> allBlocks)
        {
            // The anchor is the middle of this block's right end in plan coordinates.
            System.Windows.Point anchor = LocalToPlan(block, block.Length, block.Width * 0.5);
            foreach (var other in allBlocks)
            {
                if (other.Id == block.Id || other.IsRalmebex || other.CourseIndex != block.CourseIndex)
                    continue;
                if (block.PlaneId != Guid.Empty && other.PlaneId != Guid.Empty && block.PlaneId != other.PlaneId)
                    continue;

                if (other.Shape == BlockShapeType.Regular)
                {
                    if (other.LeftEdge != EdgeTopology.Tenon || other.IsTenonCutOff)
                        continue;
                    // A regular neighbour matches when the middle of its left end lies within 25
                    // of the anchor.
                    if ((LocalToPlan(other, 0, other.Width * 0.5) - anchor).Length > 25)
                        continue;
                    return other;
                }

                // Non-regular neighbours are matched without checking their LeftEdge; only
                // IsTenonCutOff and distance count.
                if (!other.IsTenonCutOff && (LocalToPlan(other, other.Width * 0.5, 0) - anchor).Length <= 25)
                    return other;
            }
            return null;
        }

        /// <summary>
        /// Returns true when a same-course non-Ralmebex neighbour meets this block's left end, with
        /// planes compared as in FindRightNeighborTenon. A regular neighbour needs a right Groove
        /// and the middle of its right end within 25 of the anchor. A non-regular neighbour counts
        /// without any edge check, within 35, measured at an along offset of its Width for
        /// CornerLeft (0 otherwise) and an across offset of Length - Width/2.
        /// </summary>
        private static bool HasLeftMatingGroove(BlockModel block, IList<BlockModel> allBlocks)
        {
            System.Windows.Point anchor = LocalToPlan(block, 0, block.Width * 0.5);
            foreach (var other in allBlocks)
            {
                if (other.Id == block.Id || other.IsRalmebex || other.CourseIndex != block.CourseIndex)
                    continue;
                if (block.PlaneId != Guid.Empty && other.PlaneId != Guid.Empty && block.PlaneId != other.PlaneId)
                    continue;

                if (other.Shape == BlockShapeType.Regular)
                {
                    if (other.RightEdge != EdgeTopology.Groove)
                        continue;
                    if ((LocalToPlan(other, other.Length, other.Width * 0.5) - anchor).Length > 25)
                        continue;
                    return true;
                }

                double alongOffset = other.Shape == BlockShapeType.CornerLeft ? other.Width : 0;
                if ((LocalToPlan(other, alongOffset, other.Length - other.Width * 0.5) - anchor).Length <= 35)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True when a regular same-course neighbour ends at this block's left end, middle within
        /// 25, with a right edge other than Groove. Non-regular neighbours never count here.
        /// </summary>
        private static bool HasLeftNeighborWithoutGroove(BlockModel block, IList<BlockModel> allBlocks)
        {
            System.Windows.Point anchor = LocalToPlan(block, 0, block.Width * 0.5);
            foreach (var other in allBlocks)
            {
                if (other.Id == block.Id || other.IsRalmebex || other.CourseIndex != block.CourseIndex)
                    continue;
                if (block.PlaneId != Guid.Empty && other.PlaneId != Guid.Empty && block.PlaneId != other.PlaneId)
                    continue;

                if (other.Shape == BlockShapeType.Regular && other.RightEdge != EdgeTopology.Groove &&
                    (LocalToPlan(other, other.Length, other.Width * 0.5) - anchor).Length <= 25)
                    return true;
            }
            return false;
        }

        internal static void CutOffRightNeighborTenon(BlockModel block, IList<BlockModel> allBlocks)
        {
            var neighbor = FindRightNeighborTenon(block, allBlocks);
            // Locked neighbours are never changed, and a missing neighbour is a no-op.
            if (neighbor == null || neighbor.IsLocked)
                return;

            neighbor.IsTenonCutOff = true;
            // A non-regular neighbour is only flagged as cut off; its edges stay as they are.
            if (neighbor.Shape == BlockShapeType.Regular)
                neighbor.LeftEdge = EdgeTopology.FlatCut;
            MarkTenonCutOff(neighbor);
        }

        /// <summary>
        /// An empty note becomes the full cut-off note. Otherwise the suffix is appended only if
        /// the keyword is not already present, so repeated calls add it once.
        /// </summary>
        private static void MarkTenonCutOff(BlockModel block)
        {
            if (string.IsNullOrWhiteSpace(block.Note))
            {
                block.Note = Strings.TenonCutOffNote;
                return;
            }

            if (!block.Note.Contains(Strings.TenonCutOffKeyword, StringComparison.OrdinalIgnoreCase))
                block.Note = block.Note + Strings.TenonCutOffNoteSuffix;
        }

        /// <summary>
        /// Rotates the local point (along the block, across it) by RotationZ degrees and offsets it
        /// by Position. Example: rotation 90 with along 100 and across 0 gives about (X, Y + 100).
        /// </summary>
        private static System.Windows.Point LocalToPlan(BlockModel block, double along, double across)
        {
            double angle = block.RotationZ * Math.PI / 180.0;
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            return new System.Windows.Point(
                block.Position.X + along * cos - across * sin,
                block.Position.Y + along * sin + across * cos);
        }

        /// <summary>
        /// Returns the factory length to order for a block. For Ralmebex, it uses the smallest regular
        /// catalog item covering the installed length, then the matched catalog item, then at least
        /// RalmebexBlockLength. For MegaBlock, it uses the smallest regular catalog item, then the
        /// matched item, then a lintel, then ResolveFallbackFactoryLength. A length mode other than
        /// Fixed orders from the larger of FactoryLength and the installed length.
        /// </summary>
        public static double ResolveOrderableCatalogLength(BlockModel b, double actualLen)
        {
            // Zero sizes default to DefaultWallThickness and CourseHeight before rounding, as in
            // the other lookups.
            double width = Math.Round(b.Width > 0 ? b.Width : ProjectConstants.DefaultWallThickness);
            double height = Math.Round(b.Height > 0 ? b.Height : ProjectConstants.CourseHeight);
            var catalog = BlockCatalogService.Instance;
            var matched = catalog.MatchBlockModel(b);

            if (b.IsRalmebex)
            {
                if (!b.IsReinforced && b.Shape == BlockShapeType.Regular)
                {
                    // The smallest Ralmebex regular item is used only if its length covers the
                    // installed length within 0.5; otherwise the matched catalog item decides.
                    double ralmebexLength = catalog.ResolveSmallestRegularCatalogItem(WallBlockSystem.Ralmebex, width, b.Role, actualLen, height).Item2;
                    if (ralmebexLength >= actualLen - 0.5)
                        return Math.Round(ralmebexLength);
                }

                if (matched != null)
                {
                    if (matched.LengthMode != BlockLengthSupplyMode.FixedLength)
                        return Math.Round(matched.GetOrderableFactoryLength(b.FactoryLength >= actualLen ? b.FactoryLength : actualLen));
                    return Math.Round(matched.Length);
                }

                return Math.Max(Math.Round(actualLen), Math.Round(ProjectConstants.RalmebexBlockLength));
            }

            if (!b.IsReinforced && b.Shape == BlockShapeType.Regular)
            {
                var (catalogItem, catalogLength) = catalog.ResolveSmallestRegularCatalogItem(WallBlockSystem.MegaBlock, width, b.Role, actualLen, height);
                if (catalogItem != null && catalogLength >= actualLen - 0.5)
                {
                    // A current FactoryLength that covers the installed length and equals, within
                    // 1, one of the lengths on offer for this MegaBlock width and role is kept in
                    // preference to the smallest item. Example: installed 350, smallest item 400,
                    // current 600 on offer gives 600.
                    if (b.FactoryLength > 0 && Math.Round(b.FactoryLength) >= actualLen - 0.5)
                    {
                        double currentFactory = Math.Round(b.FactoryLength);
                        if (catalog.GetAvailableFactoryLengthsForWall(WallBlockSystem.MegaBlock, width, b.Role, 0)
                            .Any(length => Math.Abs(length - currentFactory) <= 1.0))
                            return currentFactory;
                    }
                    return Math.Round(catalogLength);
                }
            }

            if (matched != null)
            {
                if (matched.LengthMode != BlockLengthSupplyMode.FixedLength)
                    return Math.Round(matched.GetOrderableFactoryLength(b.FactoryLength >= actualLen ? b.FactoryLength : actualLen));
                return Math.Round(matched.Length);
            }

            if (b.IsReinforced)
            {
                var lintel = catalog.SelectBestLintelForOpening(WallBlockSystem.MegaBlock, width, b.Role, actualLen, 0);
                if (lintel.HasValue)
                    return Math.Round(lintel.Value.SelectedFactoryLength);
            }

            return ResolveFallbackFactoryLength(b, actualLen, width);
        }

        /// <summary>
        /// Turns a block back into a fresh factory piece. Offcut links are cleared. The factory
        /// length comes from the smallest regular catalog item for the block's own system, or else
        /// the orderable length computed with FactoryLength cleared. The note is rebuilt from the
        /// trim and the known markers, keeping user text after '|'. The trim is computed from this
        /// factory length even if a caller overwrites FactoryLength afterwards, as
        /// CommitInventoryPlan does with a span capacity.
        /// </summary>
        private static void PrepareFreeInventoryParentForBlock(BlockModel block)
        {
            block.IsOffcut = false;
            block.WarehouseItemId = null;
            block.SourceInfo = null;

            double actualLen = Math.Round(block.Length > 0 ? block.Length : 0);
            double width = Math.Round(block.Width > 0 ? block.Width : ProjectConstants.DefaultWallThickness);
            double height = Math.Round(block.Height > 0 ? block.Height : ProjectConstants.CourseHeight);

            var catalog = BlockCatalogService.Instance;
            if (!block.IsReinforced && block.Shape == BlockShapeType.Regular)
            {
                var (catalogItem, catalogLength) = catalog.ResolveSmallestRegularCatalogItem(
                    block.BlockSystem, width, block.Role, actualLen, height);
                if (catalogItem != null)
                {
                    // A catalog hit also sets the block's catalog id and mark prefix, which later
                    // changes its specification name.
                    block.CatalogItemId = catalogItem.Id;
                    block.CustomMarkPrefix = catalogItem.MarkPrefix;
                    block.FactoryLength = Math.Round(catalogLength);
                }
                else
                {
                    // Cleared first so ResolveOrderableCatalogLength does not reuse the old
                    // factory length.
                    block.FactoryLength = 0;
                    block.FactoryLength = ResolveOrderableCatalogLength(block, actualLen);
                }
            }
            else
            {
                block.FactoryLength = 0;
                block.FactoryLength = ResolveOrderableCatalogLength(block, actualLen);
            }
            // Example: a factory length of 600 for a block of 420 gives a trim of 180; a block
            // longer than its factory length gives 0.
            double trimActual = Math.Max(0, Math.Round(block.FactoryLength - actualLen));

            string baseNote = block.Note ?? string.Empty;
            string userNote = string.Empty;
            int idx = baseNote.IndexOf('|');
            if (idx >= 0)
            {
                userNote = baseNote.Substring(idx + 1).Trim();
                baseNote = baseNote.Substring(0, idx).Trim();
            }

            var noteParts = new List<string>();
            if (block.IsRalmebex)
            {
                // Width 300 within 0.5 adds the cross-highlight marker even if the note did not
                // have it.
                if (baseNote.Contains(Strings.RalmebexKeywordCrossHighlight, StringComparison.OrdinalIgnoreCase) ||
                    Math.Abs(width - 300.0) < 0.5)
                {
                    noteParts.Add(Strings.RalmebexKeywordCrossHighlight);
                }

                if (trimActual >= 1)
                    noteParts.Add($"{Strings.RalmebexTrimPrefix}{FormatNumber(trimActual)}{Strings.RalmebexTrimSuffix}");

                if (block.HasOpeningCutout || baseNote.Contains(Strings.RalmebexKeywordOpening, StringComparison.OrdinalIgnoreCase))
                    noteParts.Add(Strings.RalmebexNoteOpening);

                if (baseNote.Contains(Strings.RalmebexKeywordTorn, StringComparison.OrdinalIgnoreCase))
                    noteParts.Add(Strings.RalmebexNoteTorn);

                // Ralmebex parts are joined with commas, while the MegaBlock branch below uses
                // semicolons.
                string combinedRalmebex = string.Join(Strings.ListSeparatorComma, noteParts);
                block.Note = string.IsNullOrEmpty(userNote)
                    ? (combinedRalmebex.Length > 0 ? combinedRalmebex : null)
                    : (combinedRalmebex.Length > 0 ? combinedRalmebex + Strings.NoteCommentSuffix + userNote : userNote);
            }
            else
            {
                bool hasTenonCutOff = baseNote.Contains(Strings.TenonCutOffMarker, StringComparison.OrdinalIgnoreCase);
                bool hasStart = baseNote.Contains(Strings.AngledCutStart, StringComparison.OrdinalIgnoreCase);
                bool hasTorn = baseNote.Contains(Strings.RalmebexKeywordTorn, StringComparison.OrdinalIgnoreCase);

                if (trimActual >= 1)
                {
                    // With a trim, a MegaBlock flat at both ends regains its left tenon unless the
                    // note carries the cut-off marker.
                    if (block.LeftEdge == EdgeTopology.FlatCut && block.RightEdge == EdgeTopology.FlatCut && !hasTenonCutOff)
                    {
                        block.LeftEdge = EdgeTopology.Tenon;
                        block.IsTenonCutOff = false;
                    }
                    // The closing name follows the right edge as set just above.
                    string closingName = block.RightEdge == EdgeTopology.Groove
                        ? Strings.DynamicClosingRight
                        : Strings.DynamicClosingLeft;
                    noteParts.Add($"{Strings.TrimSummaryPrefix}{FormatNumber(block.FactoryLength)}{Strings.TrimSummaryMiddle}{FormatNumber(trimActual)}{Strings.TrimSummaryClosing}{closingName}{Strings.ClosingBracket}");
                }

                if (hasTenonCutOff)
                    noteParts.Add(Strings.TenonCutOffMarker);
                if (hasStart)
                    noteParts.Add(Strings.AngledCutStart);
                if (block.HasOpeningCutout || baseNote.Contains(Strings.RalmebexKeywordOpening, StringComparison.OrdinalIgnoreCase))
                    noteParts.Add(Strings.RalmebexNoteOpening);
                if (hasTorn)
                    noteParts.Add(Strings.RalmebexNoteTorn);

                string combined = string.Join(Strings.ListSeparatorSemicolon, noteParts);
                block.Note = string.IsNullOrEmpty(userNote)
                    ? (combined.Length > 0 ? combined : null)
                    : (combined.Length > 0 ? combined + Strings.NoteCommentSuffix + userNote : userNote);
            }
        }

        /// <summary>
        /// Writes the chain bookkeeping onto an item: ChainStep is at least 1 and a blank root wall
        /// mark becomes DashValue. The root fields let every later piece in a chain report the
        /// block the first piece came from.
        /// </summary>
        private static void SetDynamicChainInfo(
            WarehouseItem item,
            int chainStep,
            Guid? parentOffcutId,
            double parentOffcutLength,
            Guid? rootSourceBlockId,
            string rootSourceWallMark,
            int rootSourceCourse,
            double rootInstalledBlockLength)
        {
            item.ChainStep = Math.Max(1, chainStep);
            item.ParentOffcutId = parentOffcutId;
            item.ParentOffcutLength = parentOffcutLength;
            item.RootSourceBlockId = rootSourceBlockId;
            item.RootSourceWallMark = string.IsNullOrWhiteSpace(rootSourceWallMark) ? Strings.DashValue : rootSourceWallMark;
            item.RootSourceCourseIndex = rootSourceCourse;
            item.RootInstalledBlockLength = rootInstalledBlockLength;
        }

        /// <summary>
        /// Rewrites each project offcut's description from its current data once planning has
        /// finished. Items at step 2 or more get a chain description with step, own length, parent
        /// length, remainder, parent wall and course, source name, and root wall and course. Step-1
        /// items get a root description with context text, block name, wall, course and, when
        /// known, the installed length. Course numbers are shown from 1, and an existing scrap
        /// marker is kept as a tag.
        /// </summary>
        private void RefreshOffcutDescriptions(Dictionary<Guid, BlockModel> blocksById)
        {
            foreach (var item in _items)
            {
                if (item.IsUserInventory || item.SourceInfo == null) continue;

                string scrapTag = item.SourceInfo.Description.Contains(Strings.ScrappedFlatCut, StringComparison.OrdinalIgnoreCase)
                    ? Strings.ScrappedOffcutTag
                    : string.Empty;
                if (item.ChainStep >= 2)
                {
                    // Example: a parent of 600 and an item of 250 show a remainder of 350.
                    double remainder = Math.Max(0, Math.Round(item.ParentOffcutLength - item.Length));
                    string parentWallMark = !string.IsNullOrWhiteSpace(item.SourceWallMark) ? item.SourceWallMark : Strings.DashValue;
                    int parentCourse = item.SourceInfo.SourceCourseIndex + 1;
                    string rootWallMark = !string.IsNullOrWhiteSpace(item.RootSourceWallMark) ? item.RootSourceWallMark : parentWallMark;
                    int rootCourse = item.RootSourceCourseIndex + 1;
                    item.SourceInfo.Description =
                        $"{Strings.DynamicChainStepPrefix}{item.ChainStep}{Strings.ChainCutLabel}{FormatNumber(item.Length)}{Strings.ChainFromLabel}{FormatNumber(item.ParentOffcutLength)}{Strings.ChainFromEnd}" +
                        $"{Strings.ChainRemainderLabel}{FormatNumber(remainder)}{Strings.ChainParentLabel}{parentWallMark}{Strings.ChainCourseLabel}{parentCourse}{Strings.ChainParentEnd}" +
                        $"{Strings.ChainSourceLabel}{item.SourceBlockName}{Strings.ChainRootLabel}{rootWallMark}{Strings.ChainCourseLabel}{rootCourse}{Strings.ChainRootEnd}{scrapTag}";
                    continue;
                }

                BlockModel? originalBlock = item.SourceInfo.SourceBlockId.HasValue
                    ? blocksById.GetValueOrDefault(item.SourceInfo.SourceBlockId.Value)
                    : null;

                // Uses the live block's rounded length when the block is found, else the stored
                // RootInstalledBlockLength; a result of 0.5 or less takes the shorter wording
                // below.
                double originalLen = originalBlock != null ? Math.Round(originalBlock.Length) : item.RootInstalledBlockLength;
                string wallMark = !string.IsNullOrWhiteSpace(item.SourceWallMark) ? item.SourceWallMark : Strings.DashValue;
                int sourceCourse = item.SourceInfo.SourceCourseIndex + 1;

                string contextRoot = item.SourceInfo.Description;
                // Text that is already a chain description gives no context and is replaced by the
                // fallback.
                if (contextRoot.Contains(Strings.DynamicChainStepPrefix, StringComparison.OrdinalIgnoreCase))
                    contextRoot = string.Empty;
                int pipeIndex = contextRoot.IndexOf(Strings.DynamicChainPipeSeparator, StringComparison.OrdinalIgnoreCase);
                // The check is pipeIndex > 0, so a separator at position 0 leaves the text whole.
                if (pipeIndex > 0)
                    contextRoot = contextRoot.Substring(0, pipeIndex);

                string rootDescription = string.IsNullOrWhiteSpace(contextRoot) ? Strings.RalmebexStructOffcutStrict : contextRoot;
                if (originalLen > 0.5)
                {
                    item.SourceInfo.Description =
                        $"{Strings.RootDescriptionPrefix}{rootDescription}{Strings.RootBlockLabel}{item.SourceBlockName}{Strings.RootWallLabel}{wallMark}{Strings.ChainCourseLabel}{sourceCourse}" +
                        $"{Strings.RootInstalledLabel}{FormatNumber(originalLen)}{Strings.RootInstalledEnd}{FormatNumber(item.Length)}{Strings.RootEnd}{scrapTag}";
                }
                else
                {
                    item.SourceInfo.Description =
                        $"{Strings.RootDescriptionPrefix}{rootDescription}{Strings.RootBlockLabel}{item.SourceBlockName}{Strings.RootWallLabel}{wallMark}{Strings.ChainCourseLabel}{sourceCourse}" +
                        $"{Strings.RootCutLabel}{FormatNumber(item.Length)}{Strings.RootEnd}{scrapTag}";
                }
            }
        }

        /// <summary>
        /// Names the block for the specification. Ralmebex names read prefix-length-height-width;
        /// MegaBlock names read prefix, then width x height x length. The length comes from
        /// ResolveOrderableCatalogLength, so the name follows the block's current FactoryLength.
        /// </summary>
        public static string GetSpecificationBlockName(BlockModel b)
        {
            double width = Math.Round(b.Width > 0 ? b.Width : ProjectConstants.DefaultWallThickness);
            double height = Math.Round(b.Height > 0 ? b.Height : ProjectConstants.CourseHeight);
            double len = Math.Round(b.Length > 0 ? b.Length : 0);

            var matchedCatalogItem = BlockCatalogService.Instance.MatchBlockModel(b);

            if (b.IsRalmebex)
            {
                double ralmebexLen = ResolveOrderableCatalogLength(b, len);
                // A Ralmebex block lying on its side (width equal to RalmebexCourseHeight and a different
                // height) has width and height swapped for display, as in BuildInventoryBlockName.
                bool isFlatCourse = Math.Abs(width - ProjectConstants.RalmebexCourseHeight) < 1.0 && height > 0 && Math.Abs(height - ProjectConstants.RalmebexCourseHeight) > 1.0;
                // A matched catalog item's own height and width override the values computed from
                // the block.
                double ralmebexH = matchedCatalogItem != null ? Math.Round(matchedCatalogItem.Height) : (isFlatCourse ? Math.Round(ProjectConstants.RalmebexCourseHeight) : Math.Round(height > 0 ? height : ProjectConstants.RalmebexCourseHeight));
                double ralmebexW = matchedCatalogItem != null ? Math.Round(matchedCatalogItem.Width) : (isFlatCourse ? Math.Round(height) : Math.Round(width > 0 ? width : 200));
                bool hasUChannel = b.Role == BlockRole.UShapeBelt || (matchedCatalogItem?.HasUChannel ?? false);

                // Prefix order: the block's custom prefix, then the catalog mark prefix, then
                // lintel for reinforced, then U-channel, then regular.
                string ralmebexPrefix = !string.IsNullOrWhiteSpace(b.CustomMarkPrefix)
                    ? b.CustomMarkPrefix
                    : (matchedCatalogItem != null && !string.IsNullOrWhiteSpace(matchedCatalogItem.MarkPrefix)
                        ? matchedCatalogItem.MarkPrefix
                        : (b.IsReinforced ? Strings.RalmebexPrefixLintelShort
                            : (hasUChannel ? Strings.RalmebexPrefixUChannelShort : Strings.RalmebexPrefixRegularShort)));

                return $"{ralmebexPrefix}-{FormatNumber(ralmebexLen)}-{FormatNumber(ralmebexH)}-{FormatNumber(ralmebexW)}";
            }

            double prodLen = ResolveOrderableCatalogLength(b, len);

            // A MegaBlock with a matched catalog item uses the block's or the item's prefix if
            // either is set. Otherwise the table below picks the prefix: UShapeBelt and Starter
            // choose by reinforced or corner shape, other roles choose reinforced, then corner,
            // then RegularNameFull.
            if (matchedCatalogItem != null)
            {
                if (!string.IsNullOrWhiteSpace(b.CustomMarkPrefix) || !string.IsNullOrWhiteSpace(matchedCatalogItem.MarkPrefix))
                {
                    string custPrefix = !string.IsNullOrWhiteSpace(b.CustomMarkPrefix) ? b.CustomMarkPrefix : matchedCatalogItem.MarkPrefix;
                    return $"{custPrefix}{FormatNumber(width)}{Strings.DimPatternX}{FormatNumber(height)}{Strings.DimPatternX}{FormatNumber(prodLen)}";
                }
            }

            string prefix = Strings.RegularNameFull;
            if (!string.IsNullOrWhiteSpace(b.CustomMarkPrefix))
            {
                prefix = b.CustomMarkPrefix;
            }
            else
            {
                if (b.Role == BlockRole.UShapeBelt)
                {
                    if (b.IsReinforced) prefix = Strings.FormWallUChannelLintelPrefix;
                    else if (b.Shape == BlockShapeType.CornerLeft) prefix = Strings.FormWallUChannelLeftCorner;
                    else if (b.Shape == BlockShapeType.CornerRight) prefix = Strings.FormWallUChannelRightCorner;
                    else prefix = Strings.FormWallUChannelRegularPrefix;
                }
                else if (b.Role == BlockRole.Starter)
                {
                    if (b.IsReinforced) prefix = Strings.FormWallWallLintelPrefix;
                    else if (b.Shape == BlockShapeType.CornerLeft) prefix = Strings.FormWallWallLeftCorner;
                    else if (b.Shape == BlockShapeType.CornerRight) prefix = Strings.FormWallWallRightCorner;
                    else prefix = Strings.FormWallWallRegularPrefix;
                }
                else if (b.IsReinforced)
                {
                    prefix = Strings.FormWallWallLintelPrefix;
                }
                else if (b.Shape == BlockShapeType.CornerLeft)
                {
                    prefix = Strings.FormWallMasterCornerLeft;
                }
                else if (b.Shape == BlockShapeType.CornerRight)
                {
                    prefix = Strings.FormWallMasterCornerRight;
                }
            }

            return $"{prefix}{FormatNumber(width)}{Strings.DimPatternX}{FormatNumber(height)}{Strings.DimPatternX}{FormatNumber(prodLen)}";
        }

        /// <summary>
        /// Assigns a mark to each line and also writes it into LineModel.Mark. Contours are ordered
        /// by plane elevation, then ContourType, then OrderInType, and typeIdx goes up once per
        /// contour. Lines in a contour are numbered from 1, and a line already marked by an earlier
        /// contour is skipped without using a number. Example: contours of 3 and 2 lines give marks
        /// 1-1 to 1-3 and 2-1 to 2-2 around the prefix and separator. Lines outside every contour
        /// keep a non-blank Mark or get the fallback prefix with a running number.
        /// </summary>
        public static Dictionary<Guid, string> BuildWallMarksMap(ProjectDocument? project)
        {
            var map = new Dictionary<Guid, string>();
            if (project == null)
                return map;

            var planeZMap = project.Planes != null
                ? project.Planes.ToDictionary(p => p.Id, p => p.ElevationZ)
                : new Dictionary<Guid, double>();
            // A contour's plane is its own, else that of its first line with a plane, else the
            // project's first plane; an unknown plane sorts at elevation 0.
            var defaultPlaneId = project.Planes?.FirstOrDefault()?.Id ?? Guid.Empty;
            double GetPlaneZ(Guid planeId)
            {
                return planeZMap.TryGetValue(planeId, out var z) ? z : 0;
            }

            if (project.Contours != null)
            {
                var sortedContours = project.Contours.OrderBy(c => GetPlaneZ(c.PlaneId != Guid.Empty ? c.PlaneId : (c.Lines?.FirstOrDefault(l => l != null && l.PlaneId != Guid.Empty)?.PlaneId ?? defaultPlaneId))).ThenBy(c => c.ContourType).ThenBy(c => c.OrderInType).ToList();
                int typeIdx = 1;
                foreach (var c in sortedContours)
                {
                    if (c.Lines != null)
                    {
                        int lineIdx = 1;
                        foreach (var ln in c.Lines)
                        {
                            if (ln != null && !map.ContainsKey(ln.Id))
                            {
                                string mark = $"{Strings.WallMarkPrefix}{typeIdx}{Strings.WallMarkSeparator}{lineIdx}";
                                ln.Mark = mark;
                                map[ln.Id] = mark;
                                lineIdx++;
                            }
                        }
                    }
                    typeIdx++;
                }
            }

            if (project.Lines != null)
            {
                int fallbackIdx = 1;
                foreach (var ln in project.Lines)
                {
                    if (map.TryGetValue(ln.Id, out var existingMark))
                    {
                        ln.Mark = existingMark;
                    }
                    else
                    {
                        string assigned = string.IsNullOrWhiteSpace(ln.Mark) ? $"{Strings.FallbackWallMarkPrefix}{fallbackIdx++}" : ln.Mark;
                        ln.Mark = assigned;
                        map[ln.Id] = assigned;
                    }
                }
            }

            return map;
        }

        /// <summary>
        /// Lines from project.Lines go in first, and contour lines with the same id replace them.
        /// </summary>
        private static Dictionary<Guid, LineModel> BuildLinesMap(ProjectDocument? project)
        {
            var map = new Dictionary<Guid, LineModel>();
            if (project == null)
                return map;

            if (project.Lines != null)
            {
                foreach (var line in project.Lines)
                {
                    if (line != null)
                        map[line.Id] = line;
                }
            }

            if (project.Contours != null)
            {
                foreach (var contour in project.Contours)
                {
                    if (contour.Lines != null)
                    {
                        foreach (var line in contour.Lines)
                        {
                            if (line != null)
                                map[line.Id] = line;
                        }
                    }
                }
            }

            return map;
        }

        /// <summary>
        /// Plane name by priority: the block's plane, then the line's plane id, then the line's
        /// Plane object, then the default plane, then Strings.DefaultPlaneName. Offcuts are matched
        /// to blocks on this name, so a changed name splits them apart.
        /// </summary>
        private static string ResolvePlaneName(Guid planeId, Guid lineId, Dictionary<Guid, LineModel> lines, Dictionary<Guid, PlaneModel> planes, PlaneModel? defaultPlane)
        {
            if (planeId != Guid.Empty && planes.TryGetValue(planeId, out var plane))
                return plane.Name;

            if (lineId != Guid.Empty && lines.TryGetValue(lineId, out var line))
            {
                if (line.PlaneId != Guid.Empty && planes.TryGetValue(line.PlaneId, out var linePlane))
                    return linePlane.Name;
                if (line.Plane != null && !string.IsNullOrWhiteSpace(line.Plane.Name))
                    return line.Plane.Name;
            }

            return defaultPlane?.Name ?? Strings.DefaultPlaneName;
        }

        internal static double GetFallbackFactoryLength(BlockModel block, double actualLen, double width) => ResolveFallbackFactoryLength(block, actualLen, width);

        /// <summary>Кромки и описание обрезка, остающегося от заводского блока при резке этого блока.</summary>
        internal static (EdgeTopology LeftEdge, EdgeTopology RightEdge, string SourceDescription) GetOffcutEdges(BlockModel block) => ResolveDynamicClosing(block);

        /// <summary>
        /// The generator catalog item comes first: regular blocks ask it for an orderable length
        /// covering the installed length, and other shapes use its fixed length. Without an item,
        /// corners get the 400 or 300 constant by width, reinforced blocks keep a FactoryLength
        /// that covers the installed length, and all others round up to the next 100, clamped to
        /// [MinCutLength, RegularBlockLength]. Example: 351 becomes 400.
        /// </summary>
        internal static double ResolveFallbackFactoryLength(BlockModel block, double actualLen, double width)
        {
            var catalogItem = BlockCatalogService.Instance.ResolveCatalogItemForGenerator(WallBlockSystem.MegaBlock, width, block.Role, block.Shape, block.IsReinforced, 0);
            if (catalogItem != null && catalogItem.Length > 0)
            {
                if (block.Shape != BlockShapeType.Regular)
                    return Math.Round(catalogItem.Length);
                return Math.Round(catalogItem.GetOrderableFactoryLength(actualLen));
            }

            if (block.Shape == BlockShapeType.CornerLeft || block.Shape == BlockShapeType.CornerRight)
                return width >= 400 ? ProjectConstants.CornerBlockLength400 : ProjectConstants.CornerBlockLength300;

            if (block.IsReinforced)
                return block.FactoryLength >= actualLen ? Math.Round(block.FactoryLength) : ProjectConstants.RegularBlockLength;

            return Math.Clamp(Math.Ceiling(actualLen / 100.0) * 100.0, ProjectConstants.MinCutLength, ProjectConstants.RegularBlockLength);
        }

        /// <summary>
        /// Gives the edges and description of the leftover when this block is cut from a factory
        /// piece. Corners leave Tenon/Flat and reinforced blocks leave Flat/Flat, while angled
        /// blocks choose by bevel. Otherwise a block cut only on the left leaves a Tenon/Flat piece
        /// and one cut only on the right leaves Flat/Groove. A block cut on both sides, or on
        /// neither, leaves Flat/Flat unless its note marks a reverse-span end.
        /// </summary>
        internal static (EdgeTopology LeftEdge, EdgeTopology RightEdge, string SourceDescription) ResolveDynamicClosing(BlockModel block)
        {
            if (block.Shape == BlockShapeType.CornerLeft || block.Shape == BlockShapeType.CornerRight)
            {
                string side = block.Shape == BlockShapeType.CornerLeft ? Strings.CornerLeftName : Strings.CornerRightName;
                return (EdgeTopology.Tenon, EdgeTopology.FlatCut, Strings.CornerOffcutPrefix + side + Strings.ClosingBracket);
            }

            if (block.IsReinforced)
            {
                string kind = block.Role == BlockRole.UShapeBelt ? Strings.FormWallUChannelLintelPrefix : Strings.FormWallWallLintelPrefix;
                return (EdgeTopology.FlatCut, EdgeTopology.FlatCut, Strings.LintelOffcutPrefix + kind + Strings.ClosingBracket);
            }

            if (block.HasAngledCut)
            {
                string name = block.Role == BlockRole.UShapeBelt ? Strings.FormWallUChannelRegularPrefix : Strings.RegularNameFull;
                if (block.HasStartBevel && block.HasEndBevel)
                    return (EdgeTopology.FlatCut, EdgeTopology.Groove, Strings.OffcutDescriptionPrefix + name + Strings.AngledBothSuffix);
                if (block.HasStartBevel && block.RightEdge != EdgeTopology.FlatCut)
                    return (EdgeTopology.Tenon, EdgeTopology.FlatCut, Strings.OffcutDescriptionPrefix + name + Strings.AngledStartSuffix);
                if (block.HasEndBevel && block.LeftEdge != EdgeTopology.FlatCut && !block.IsTenonCutOff)
                    return (EdgeTopology.FlatCut, EdgeTopology.Groove, Strings.OffcutDescriptionPrefix + name + Strings.AngledEndSuffix);
                return (EdgeTopology.FlatCut, EdgeTopology.FlatCut, Strings.OffcutDescriptionPrefix + name + Strings.AngledPlainSuffix);
            }

            if (block.Note != null && block.Note.Contains(Strings.StartSpanKeyword, StringComparison.OrdinalIgnoreCase))
                return (EdgeTopology.Tenon, EdgeTopology.FlatCut, Strings.StartSpanOffcut);

            string roleName = block.Role == BlockRole.UShapeBelt
                ? Strings.RoleNameUChannel
                : (block.Role == BlockRole.Starter ? Strings.RoleNameStarter : Strings.RoleNameWall);
            // A cut-off tenon counts as a cut left end even if LeftEdge still reads Tenon.
            bool leftCut = block.LeftEdge == EdgeTopology.FlatCut || block.IsTenonCutOff;
            bool rightCut = block.RightEdge == EdgeTopology.FlatCut;
            if (leftCut && !rightCut)
                return (EdgeTopology.Tenon, EdgeTopology.FlatCut, Strings.OffcutDescriptionPrefix + roleName + Strings.TenonRemainderSuffix);
            if (!leftCut && rightCut)
                return (EdgeTopology.FlatCut, EdgeTopology.Groove, Strings.OffcutDescriptionPrefix + roleName + Strings.GrooveRemainderSuffix);
            if (block.Note != null && block.Note.Contains(Strings.ReverseSpanEnd, StringComparison.OrdinalIgnoreCase))
                return (EdgeTopology.FlatCut, EdgeTopology.Groove, Strings.ReverseSpanEndOffcut);
            return (EdgeTopology.FlatCut, EdgeTopology.FlatCut, Strings.OffcutDescriptionPrefix + roleName);
        }

        /// <summary>
        /// Lock rules for placing an existing piece under a block. Ralmebex and lockless mode accept
        /// anything. A piece flat at both ends needs double-flat pieces allowed and must not meet a
        /// neighbour's tenon on a grooved right end. A piece longer than the block cannot serve a
        /// block that needs both ends, because cutting it loses one end. Otherwise each lock end
        /// the block needs must be on the piece.
        /// </summary>
        internal static bool CanUseOffcutForBlock(WarehouseItem item, BlockModel block, double installedLen, bool rightNeighborTenon = false)
        {
            if (block.IsRalmebex || ProjectConstants.AllowLocklessOffcutPairing)
                return true;

            if (item.LeftEdge == EdgeTopology.FlatCut && item.RightEdge == EdgeTopology.FlatCut)
            {
                if (!ProjectConstants.AllowDoubleFlatOffcuts)
                    return false;
                return block.RightEdge != EdgeTopology.Groove || !rightNeighborTenon;
            }

            // Example: a 600 piece cannot serve a 400 block that needs both a tenon and a groove,
            // because cutting it to 400 leaves one of its locks on the remainder.
            if (item.Length > installedLen + 0.5 && block.LeftEdge == EdgeTopology.Tenon && block.RightEdge == EdgeTopology.Groove)
                return false;
            if (block.LeftEdge == EdgeTopology.Tenon && item.LeftEdge != EdgeTopology.Tenon)
                return false;
            if (block.RightEdge == EdgeTopology.Groove && item.RightEdge != EdgeTopology.Groove)
                return false;
            return true;
        }

        /// <summary>
        /// The user's part after '|' is kept. The head states the remainder, or says there is none.
        /// For Ralmebex, tokens starting with RalmebexKeywordExtra are kept from the note, splitting on ','
        /// and '+'.
        /// </summary>
        private static string BuildOffcutNote(BlockModel block, string label, double remainder)
        {
            string baseNote = block.Note ?? string.Empty;
            string userNote = string.Empty;
            // Only the first '|' splits the note; everything after it is user text.
            int idx = baseNote.IndexOf('|');
            if (idx >= 0)
            {
                userNote = baseNote.Substring(idx + 1).Trim();
                baseNote = baseNote.Substring(0, idx).Trim();
            }

            string head = remainder >= 1
                ? $"{label}{Strings.NoteRemainderPrefix}{FormatNumber(remainder)}{Strings.LengthUnitSuffix}"
                : label + Strings.NoteNoRemainder;
            var noteParts = new List<string>();

            if (block.IsRalmebex)
            {
                if (baseNote.Contains(Strings.RalmebexKeywordCrossHighlight, StringComparison.OrdinalIgnoreCase))
                    noteParts.Add(Strings.RalmebexKeywordCrossHighlight);

                // Extra tokens are pulled from the system part of the note only, split on ',' and
                // '+', and added before the head.
                foreach (var item in baseNote.Split(new[] { ',', '+' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var trimmed = item.Trim();
                    if (trimmed.StartsWith(Strings.RalmebexKeywordExtra, StringComparison.OrdinalIgnoreCase))
                        noteParts.Add(trimmed);
                }

                noteParts.Add(head);
                if (block.HasOpeningCutout || baseNote.Contains(Strings.RalmebexKeywordOpening, StringComparison.OrdinalIgnoreCase))
                    noteParts.Add(Strings.RalmebexNoteOpening);
                if (baseNote.Contains(Strings.RalmebexKeywordTorn, StringComparison.OrdinalIgnoreCase))
                    noteParts.Add(Strings.RalmebexNoteTorn);

                string combinedRalmebex = string.Join(Strings.ListSeparatorComma, noteParts);
                return string.IsNullOrEmpty(userNote) ? combinedRalmebex : combinedRalmebex + Strings.NoteCommentSuffix + userNote;
            }

            noteParts.Add(head);
            if (baseNote.Contains(Strings.TenonCutOffNote, StringComparison.OrdinalIgnoreCase))
                noteParts.Add(Strings.TenonCutOffNote);
            else if (baseNote.Contains(Strings.TenonCutOffKeyword, StringComparison.OrdinalIgnoreCase))
                noteParts.Add(Strings.TenonCutOffMarker);
            if (baseNote.Contains(Strings.AngledCutStart, StringComparison.OrdinalIgnoreCase))
                noteParts.Add(Strings.AngledCutStart);
            if (block.HasOpeningCutout || baseNote.Contains(Strings.RalmebexKeywordOpening, StringComparison.OrdinalIgnoreCase))
                noteParts.Add(Strings.RalmebexNoteOpening);
            if (baseNote.Contains(Strings.RalmebexKeywordTorn, StringComparison.OrdinalIgnoreCase))
                noteParts.Add(Strings.RalmebexNoteTorn);

            string combined = string.Join(Strings.ListSeparatorSemicolon, noteParts);
            return string.IsNullOrEmpty(userNote) ? combined : combined + Strings.NoteCommentSuffix + userNote;
        }

        /// <summary>
        /// Rebuilds the warehouse from the final blocks. User stock is re-linked or freed, project
        /// offcuts no block refers to are dropped, and each referenced item is kept or released.
        /// Residuals are then registered: fresh blocks first, then offcut blocks in rounds, then
        /// blocks left without supply after they are turned into fresh pieces. Finally it plans
        /// shared supply, serves uncovered blocks from free offcuts and refreshes descriptions.
        /// Each step reads what the earlier ones left, so the order matters.
        /// </summary>
        public void RebuildDynamicOffcutsFromFinalBlocks(IEnumerable<BlockModel> finalBlocks, ProjectDocument? project = null)
        {
            var blocks = finalBlocks.ToList();
            // Links are resolved before the maps are built, and the active plane serves as the
            // default plane.
            project?.ResolveLinks();
            var wallMarks = BuildWallMarksMap(project);
            var lines = BuildLinesMap(project);
            var planes = project?.Planes != null
                ? project.Planes.ToDictionary(p => p.Id)
                : new Dictionary<Guid, PlaneModel>();
            var defaultPlane = project?.GetActivePlane();

            // Block ids must be unique, since ToDictionary throws on a duplicate key.
            var blocksById = blocks.ToDictionary(b => b.Id);
            var knownItemIds = _items.Select(i => i.Id).ToHashSet();

            // A fresh block pointing at an item missing from the list tries to take matching user
            // stock again, with cutting allowed; on failure its link is cleared.
            foreach (var block in blocks.Where(b => !b.IsOffcut && b.WarehouseItemId.HasValue))
            {
                if (knownItemIds.Contains(block.WarehouseItemId!.Value))
                    continue;

                double width = Math.Round(block.Width > 0 ? block.Width : ProjectConstants.DefaultWallThickness);
                double height = Math.Round(block.Height > 0 ? block.Height : ProjectConstants.CourseHeight);

                var pickedUser = TryTakeUserCatalogBlock(
                    block.Length, width, height, block.BlockSystem, block.Role, block.Shape, block.IsReinforced,
                    block.CourseIndex, block.ParentLineId);
                block.WarehouseItemId = pickedUser?.Id;
            }

            // Every item some block still references is reserved. Reserved project offcuts survive
            // the next removal, but one not claimed later by RegisterBlockResidual or
            // TryReattachResidual is removed near the end.
            knownItemIds = _items.Select(i => i.Id).ToHashSet();
            var reservedItemIds = blocks
                .Where(b => b.WarehouseItemId.HasValue && knownItemIds.Contains(b.WarehouseItemId.Value))
                .Select(b => b.WarehouseItemId!.Value)
                .ToHashSet();

            // User stock marked Used that no block references goes back to Available; its consumed
            // and remainder lengths are not reset here.
            foreach (var item in _items.Where(i => i.IsUserInventory))
            {
                if (item.Status != WarehouseItemStatus.Used || reservedItemIds.Contains(item.Id))
                    continue;
                item.Status = WarehouseItemStatus.Available;
                item.UsedInCourseIndex = null;
                item.UsedInLineId = null;
                item.UsedInBlockId = null;
                item.UsedInWallMark = Strings.DashValue;
                item.UsedInPlaneName = Strings.DashValue;
            }

            // Project offcuts that no block references are dropped; the residual steps below
            // create them again from the blocks.
            _items.RemoveAll(item => !item.IsUserInventory && !reservedItemIds.Contains(item.Id));

            var pendingOffcuts = new List<BlockModel>();
            foreach (var block in blocks.Where(b => b.WarehouseItemId.HasValue || b.IsOffcut))
            {
                var item = block.WarehouseItemId.HasValue
                    ? _items.FirstOrDefault(i => i.Id == block.WarehouseItemId.Value)
                    : null;
                double installedLen = Math.Round(block.Length);
                // A referenced item is kept when the role fits (user stock fits any role) and it
                // is long enough. A kept item takes the block's usage data, and the block's
                // FactoryLength becomes the whole stock length for user stock or the installed
                // length for an offcut. Example: installed 350 on a 600 item records a remainder
                // of 250.
                bool roleMatches = item != null && (item.IsUserInventory || EffectiveInventoryRoleMatches(item.Role, block.Role, block.CourseIndex));
                if (item != null && roleMatches && item.Length >= installedLen - 0.5)
                {
                    item.Status = WarehouseItemStatus.Used;
                    item.UsedInBlockId = block.Id;
                    item.UsedInCourseIndex = block.CourseIndex;
                    item.UsedInLineId = block.ParentLineId;
                    item.UsedInWallMark = wallMarks.TryGetValue(block.ParentLineId, out var mark) && !string.IsNullOrWhiteSpace(mark)
                        ? mark
                        : Strings.DashValue;
                    item.UsedInPlaneName = ResolvePlaneName(block.PlaneId, block.ParentLineId, lines, planes, defaultPlane);
                    item.ConsumedLengthInWall = installedLen;
                    item.RemainderOffcutLength = Math.Max(0, Math.Round(item.Length - installedLen));
                    if (!item.IsUserInventory && item.SourceInfo != null)
                        item.SourcePlaneName = ResolvePlaneName(Guid.Empty, item.SourceInfo.SourceLineId, lines, planes, defaultPlane);
                    block.IsOffcut = !item.IsUserInventory;
                    block.FactoryLength = item.IsUserInventory ? item.Length : installedLen;
                }
                else
                {
                    if (item != null && !item.IsUserInventory)
                    {
                        // Dropped from the reserved set as well, so reattachment never looks for
                        // it.
                        reservedItemIds.Remove(item.Id);
                        _items.Remove(item);
                    }
                    block.WarehouseItemId = null;
                    if (block.IsOffcut)
                        pendingOffcuts.Add(block);
                }
            }

            // Fresh blocks register their trims first, lowest course first; each trim may reclaim
            // a reserved item or supply a pending block.
            foreach (var block in blocks.Where(b => !b.IsOffcut).OrderBy(b => b.CourseIndex))
            {
                RegisterBlockResidual(block, reservedItemIds, pendingOffcuts, blocksById, wallMarks, lines, planes, defaultPlane);
            }

            var processedBlockIds = new HashSet<Guid>();
            bool changed = true;
            // Repeats until a pass does nothing. An offcut block whose item is no longer reserved
            // (its producer has claimed it) registers its own remainder, which can free further
            // items for the next pass. Blocks whose item is still reserved wait, and
            // processedBlockIds stops any block running twice.
            while (changed)
            {
                changed = false;
                foreach (var block in blocks
                             .Where(b => b.IsOffcut && b.WarehouseItemId.HasValue && !pendingOffcuts.Contains(b) && !processedBlockIds.Contains(b.Id))
                             .OrderBy(b => b.CourseIndex)
                             .ToList())
                {
                    if (reservedItemIds.Contains(block.WarehouseItemId!.Value))
                        continue;

                    RegisterBlockResidual(block, reservedItemIds, pendingOffcuts, blocksById, wallMarks, lines, planes, defaultPlane);
                    processedBlockIds.Add(block.Id);
                    changed = true;
                }
            }

            // Reserved items still unclaimed have no producing block and are removed; the blocks
            // pointing at them are handled next.
            if (reservedItemIds.Count > 0)
            {
                _items.RemoveAll(item => !item.IsUserInventory && reservedItemIds.Contains(item.Id));
                reservedItemIds.Clear();
            }

            var existingItemIds = _items.Select(i => i.Id).ToHashSet();
            // Offcut blocks whose item no longer exists lose the link and join the pending list.
            foreach (var block in blocks)
            {
                if (!block.IsOffcut) continue;
                if (block.WarehouseItemId.HasValue && existingItemIds.Contains(block.WarehouseItemId.Value))
                    continue;
                block.WarehouseItemId = null;
                if (!pendingOffcuts.Contains(block))
                    pendingOffcuts.Add(block);
            }

            if (pendingOffcuts.Count > 0)
            {
                // Each pending block, lowest course first, becomes a fresh factory piece and
                // registers its trim, which may supply other pending blocks. The loop runs over a
                // copy, and the Contains check skips blocks already supplied during it.
                foreach (var block in pendingOffcuts.OrderBy(b => b.CourseIndex).ToList())
                {
                    if (!pendingOffcuts.Contains(block))
                        continue;
                    pendingOffcuts.Remove(block);
                    PrepareFreeInventoryParentForBlock(block);
                    RegisterBlockResidual(block, reservedItemIds, pendingOffcuts, blocksById, wallMarks, lines, planes, defaultPlane);
                }
            }

            // Planning runs after all residuals exist, then free offcuts are assigned, and
            // descriptions are rewritten last so they reflect the final chains.
            CommitProjectedConsumptions(blocks, wallMarks, lines, planes, defaultPlane);
            AssignFreeOffcutsToUncoveredBlocks(blocks, wallMarks, lines, planes, defaultPlane);
            RefreshOffcutDescriptions(blocksById);
        }

        /// <summary>
        /// Serves fresh regular blocks that are unlocked, not reinforced, not angled and still cut
        /// from a full piece with a free project offcut instead. Every such block gets its clean
        /// length written to FactoryLength, even one that ends up unserved. Candidates go by
        /// course, longer first within a course, and each chosen offcut is cut as in a chain, with
        /// its remainder stored one step deeper.
        /// </summary>
        private void AssignFreeOffcutsToUncoveredBlocks(
            List<BlockModel> blocks,
            Dictionary<Guid, string> wallMarks,
            Dictionary<Guid, LineModel> lines,
            Dictionary<Guid, PlaneModel> planes,
            PlaneModel? defaultPlane)
        {
            var candidates = blocks
                .Where(b => !b.IsOffcut && !b.WarehouseItemId.HasValue && !b.IsLocked && !b.IsReinforced && !b.HasAngledCut && b.Shape == BlockShapeType.Regular)
                .Select(b =>
                {
                    double installed = Math.Round(b.Length);
                    double clean = ResolveOrderableCatalogLength(b, installed);
                    b.FactoryLength = clean;
                    return (Block: b, InstalledLen: installed, CleanLen: clean);
                })
                .Where(x => x.InstalledLen > 0.5 && x.InstalledLen < x.CleanLen - 0.5)
                .OrderBy(x => x.Block.CourseIndex)
                .ThenByDescending(x => x.InstalledLen)
                .ToList();
            if (candidates.Count == 0)
                return;

            // Offcuts produced by blocks still waiting here are ranked after other equal choices;
            // a block leaves this set once it is served.
            var waitingBlockIds = candidates.Select(x => x.Block.Id).ToHashSet();
            foreach (var (block, installedLen, _) in candidates)
            {
                // A block whose own leftover is already used by another block is skipped, so that
                // leftover keeps its source.
                if (_items.Any(i => !i.IsUserInventory && i.Status == WarehouseItemStatus.Used && i.SourceInfo?.SourceBlockId == block.Id))
                    continue;

                double width = Math.Round(block.Width > 0 ? block.Width : ProjectConstants.DefaultWallThickness);
                double height = Math.Round(block.Height > 0 ? block.Height : ProjectConstants.CourseHeight);
                string planeName = ResolvePlaneName(block.PlaneId, block.ParentLineId, lines, planes, defaultPlane);
                bool rightNeighborTenon = !block.IsRalmebex && FindRightNeighborTenon(block, blocks) != null;

                // Candidate offcuts must be Available, of the same system, plane, role, width and
                // height, not produced by this block, long enough, and pass CanUseOffcutForBlock.
                // Ranking is: within 1 of the installed length, then not from a waiting block,
                // then shortest.
                var picked = _items
                    .Where(i => !i.IsUserInventory
                        && i.Status == WarehouseItemStatus.Available
                        && i.BlockSystem == block.BlockSystem
                        && string.Equals(i.SourcePlaneName, planeName, StringComparison.OrdinalIgnoreCase)
                        && EffectiveInventoryRoleMatches(i.Role, block.Role, block.CourseIndex)
                        && Math.Abs(i.Width - width) < 0.5
                        && Math.Abs(i.Height - height) < 0.5
                        && i.SourceInfo?.SourceBlockId != block.Id
                        && i.Length >= installedLen - 0.5
                        && CanUseOffcutForBlock(i, block, installedLen, rightNeighborTenon))
                    .OrderBy(i => Math.Abs(i.Length - installedLen) <= 1.0 ? 0 : 1)
                    .ThenBy(i => i.SourceInfo?.SourceBlockId is Guid sourceId && waitingBlockIds.Contains(sourceId) ? 1 : 0)
                    .ThenBy(i => i.Length)
                    .FirstOrDefault();
                if (picked == null)
                    continue;

                waitingBlockIds.Remove(block.Id);
                // Once served from an offcut, the block no longer yields its own trim, so its
                // unused leftovers are removed; leftovers already used stay.
                _items.RemoveAll(i => !i.IsUserInventory && i.Status != WarehouseItemStatus.Used && i.SourceInfo?.SourceBlockId == block.Id);

                string wallMark = wallMarks.TryGetValue(block.ParentLineId, out var mark) && !string.IsNullOrWhiteSpace(mark)
                    ? mark
                    : Strings.DashValue;
                double remainder = Math.Max(0, Math.Round(picked.Length - installedLen));
                picked.Status = WarehouseItemStatus.Used;
                picked.UsedInBlockId = block.Id;
                picked.UsedInCourseIndex = block.CourseIndex;
                picked.UsedInLineId = block.ParentLineId;
                picked.UsedInWallMark = wallMark;
                picked.UsedInPlaneName = planeName;
                picked.ConsumedLengthInWall = installedLen;
                picked.RemainderOffcutLength = remainder;

                string label = picked.ChainStep >= 2
                    ? Strings.NoteChainedOffcut
                    : (block.IsRalmebex ? Strings.ExtraRalmebexRegular : Strings.NoteMegaBlockOffcut);
                block.IsOffcut = true;
                block.WarehouseItemId = picked.Id;
                block.FactoryLength = installedLen;
                block.SourceInfo = picked.SourceInfo == null ? null : OffcutSourceInfo.DeepClone(picked.SourceInfo);
                block.Note = BuildOffcutNote(block, label, remainder);

                EdgeTopology residualLeft = EdgeTopology.FlatCut;
                EdgeTopology residualRight = EdgeTopology.FlatCut;
                if (!block.IsRalmebex)
                {
                    // The block takes the right part when it needs a groove or the piece's left
                    // end is flat; otherwise it takes the left part. The remainder keeps the other
                    // end.
                    bool takeRightPart = block.RightEdge == EdgeTopology.Groove || picked.LeftEdge == EdgeTopology.FlatCut;
                    if (remainder >= 1)
                    {
                        block.LeftEdge = takeRightPart ? EdgeTopology.FlatCut : picked.LeftEdge;
                        block.RightEdge = takeRightPart ? picked.RightEdge : EdgeTopology.FlatCut;
                        block.IsTenonCutOff = block.LeftEdge == EdgeTopology.FlatCut;
                        residualLeft = takeRightPart ? picked.LeftEdge : EdgeTopology.FlatCut;
                        residualRight = takeRightPart ? EdgeTopology.FlatCut : picked.RightEdge;
                    }
                    else
                    {
                        block.LeftEdge = picked.LeftEdge;
                        block.RightEdge = picked.RightEdge;
                        block.IsTenonCutOff = picked.LeftEdge == EdgeTopology.FlatCut;
                    }

                    // Only in lockless mode does a block that ends without a groove cut off the
                    // right neighbour's tenon.
                    if (rightNeighborTenon && block.RightEdge != EdgeTopology.Groove && ProjectConstants.AllowLocklessOffcutPairing)
                        CutOffRightNeighborTenon(block, blocks);
                }

                // The remainder becomes the next chain step, parented to the picked offcut and
                // carrying its root data.
                if (remainder >= 1)
                {
                    WarehouseItem residual = AddDynamicOffcut(remainder, width, block.CourseIndex, residualLeft, residualRight, block.ParentLineId,
                        block.IsRalmebex ? Strings.OffcutResidualRalmebex : Strings.OffcutResidualMegaBlock, block.BlockSystem, height,
                        picked.SourceBlockName, wallMark, block.Role, planeName, block.Id);
                    SetDynamicChainInfo(residual, picked.ChainStep + 1, picked.Id, picked.Length,
                        picked.RootSourceBlockId ?? picked.SourceInfo?.SourceBlockId,
                        picked.RootSourceWallMark, picked.RootSourceCourseIndex, picked.RootInstalledBlockLength);
                }
            }
        }

        /// <summary>
        /// Records the leftover a block produces. A block using an item leaves that item's excess,
        /// flat on the left and keeping the item's right edge (both ends flat for Ralmebex),
        /// chained after the item; user stock instead starts a fresh chain rooted at this block. A
        /// block with no item is a fresh factory piece whose trim carries the edges from
        /// ResolveDynamicClosing. Either way TryReattachResidual is tried first, and only if it
        /// fails is a new Available offcut added.
        /// </summary>
        private void RegisterBlockResidual(
            BlockModel block,
            HashSet<Guid> reservedItemIds,
            List<BlockModel> pendingOffcuts,
            Dictionary<Guid, BlockModel> blocksById,
            Dictionary<Guid, string> wallMarks,
            Dictionary<Guid, LineModel> lines,
            Dictionary<Guid, PlaneModel> planes,
            PlaneModel? defaultPlane)
        {
            double installedLen = Math.Round(block.Length);
            if (installedLen <= 0.5)
                return;

            double width = Math.Round(block.Width > 0 ? block.Width : ProjectConstants.DefaultWallThickness);
            double height = Math.Round(block.Height > 0 ? block.Height : ProjectConstants.CourseHeight);
            bool isRalmebex = block.IsRalmebex;
            WallBlockSystem residualSystem = isRalmebex ? WallBlockSystem.Ralmebex : WallBlockSystem.MegaBlock;
            string wallMark = wallMarks.TryGetValue(block.ParentLineId, out var mark) && !string.IsNullOrWhiteSpace(mark)
                ? mark
                : Strings.DashValue;
            string planeName = ResolvePlaneName(block.PlaneId, block.ParentLineId, lines, planes, defaultPlane);

            if (block.WarehouseItemId.HasValue)
            {
                var item = _items.FirstOrDefault(i => i.Id == block.WarehouseItemId.Value);
                if (item != null)
                {
                    // Its consumer has claimed the item, so it leaves the reserved set and is not
                    // removed as unclaimed.
                    reservedItemIds.Remove(item.Id);
                    // Example: a 600 item under a 420 block leaves 180; a remainder under 1
                    // records no leftover.
                    double remainder = Math.Max(0, Math.Round(item.Length - installedLen));
                    item.ConsumedLengthInWall = installedLen;
                    item.RemainderOffcutLength = remainder;
                    if (remainder >= 1)
                    {
                        EdgeTopology residualLeft = EdgeTopology.FlatCut;
                        // The leftover keeps the item's right edge with a flat left end. For Ralmebex
                        // both ends are flat.
                        EdgeTopology residualRight = isRalmebex ? EdgeTopology.FlatCut : item.RightEdge;
                        int chainStep = item.IsUserInventory ? 1 : item.ChainStep + 1;
                        string description = item.IsUserInventory
                            ? (isRalmebex ? Strings.UserInventoryResidualRalmebex : Strings.UserInventoryResidualMegaBlock)
                            : (isRalmebex ? Strings.OffcutResidualRalmebex : Strings.OffcutResidualMegaBlock);
                        if (block.HasAngledCut)
                            description += Strings.AngledCutSuffix;

                        Guid? rootBlockId = item.IsUserInventory
                            ? block.Id
                            : (item.RootSourceBlockId ?? item.SourceInfo?.SourceBlockId);
                        string rootWallMark = item.IsUserInventory ? Strings.UserWarehouse : item.RootSourceWallMark;
                        int rootCourse = item.IsUserInventory ? block.CourseIndex : item.RootSourceCourseIndex;
                        double rootInstalledLen = item.IsUserInventory ? installedLen : item.RootInstalledBlockLength;
                        Guid? parentOffcutId = item.IsUserInventory ? null : item.Id;
                        double parentOffcutLength = item.IsUserInventory ? 0 : item.Length;

                        if (TryReattachResidual(reservedItemIds, pendingOffcuts, blocksById, block.Id, block.ParentLineId, block.CourseIndex,
                                remainder, width, height, residualSystem, item.SourceBlockName, wallMark, block.Role, planeName,
                                residualLeft, residualRight, description, chainStep, parentOffcutId, parentOffcutLength,
                                rootBlockId, rootWallMark, rootCourse, rootInstalledLen, wallMarks, lines, planes, defaultPlane))
                            return;

                        SetDynamicChainInfo(
                            AddDynamicOffcut(remainder, width, block.CourseIndex, residualLeft, residualRight, block.ParentLineId, description,
                                residualSystem, height, item.SourceBlockName, wallMark, block.Role, planeName, block.Id),
                            chainStep, parentOffcutId, parentOffcutLength, rootBlockId, rootWallMark, rootCourse, rootInstalledLen);
                    }
                    return;
                }

                // A link to a missing item is cleared and the block is treated as a fresh piece.
                block.WarehouseItemId = null;
            }

            double cleanFactoryLen = ResolveOrderableCatalogLength(block, installedLen);
            // FactoryLength is set even when no trim follows.
            block.FactoryLength = cleanFactoryLen;
            string specBlockName = GetSpecificationBlockName(block);
            // Example: a clean length of 600 and an installed length of 600 give trim 0 and no
            // leftover.
            double trim = Math.Round(cleanFactoryLen - installedLen);
            if (trim < 1)
                return;

            EdgeTopology leftEdge = EdgeTopology.FlatCut;
            EdgeTopology rightEdge = EdgeTopology.FlatCut;
            string sourceDescription;
            if (isRalmebex)
            {
                var matched = BlockCatalogService.Instance.MatchBlockModel(block);
                if (block.IsReinforced)
                    sourceDescription = block.HasAngledCut ? Strings.ExtraRalmebexLintelAngled : Strings.ExtraRalmebexLintel;
                else if (block.Role == BlockRole.UShapeBelt || matched?.HasUChannel == true)
                    sourceDescription = block.HasAngledCut ? Strings.ExtraRalmebexUChannelAngled : Strings.ExtraRalmebexUChannel;
                else
                    sourceDescription = block.HasAngledCut ? Strings.ExtraRalmebexRegularAngled : Strings.ExtraRalmebexRegular;
            }
            else
            {
                (leftEdge, rightEdge, sourceDescription) = ResolveDynamicClosing(block);
            }

            if (TryReattachResidual(reservedItemIds, pendingOffcuts, blocksById, block.Id, block.ParentLineId, block.CourseIndex,
                    trim, width, height, residualSystem, specBlockName, wallMark, block.Role, planeName,
                    leftEdge, rightEdge, sourceDescription, 1, null, 0,
                    block.Id, wallMark, block.CourseIndex, installedLen, wallMarks, lines, planes, defaultPlane))
                return;

            WarehouseItem residual = AddDynamicOffcut(trim, width, block.CourseIndex, leftEdge, rightEdge, block.ParentLineId, sourceDescription,
                residualSystem, height, specBlockName, wallMark, block.Role, planeName, block.Id);
            SetDynamicChainInfo(residual, 1, null, 0, block.Id, wallMark, block.CourseIndex, installedLen);
        }

        /// <summary>
        /// Gives a newly computed leftover to whatever already expects it, instead of adding a
        /// fresh Available item. First it looks for reserved items whose SourceBlockId is this
        /// block, same system and width within 1, or else one item without a source id that matches
        /// course, line and length within 2. A single match that suits its consumer's role and
        /// length is updated in place. Otherwise the first pending offcut block that fits gets a
        /// new Used item. Returns false when neither applies.
        /// </summary>
        private bool TryReattachResidual(
            HashSet<Guid> reservedItemIds,
            List<BlockModel> pendingOffcuts,
            Dictionary<Guid, BlockModel> blocksById,
            Guid sourceBlockId,
            Guid sourceLineId,
            int sourceCourse,
            double length,
            double width,
            double height,
            WallBlockSystem blockSystem,
            string sourceBlockName,
            string sourceWallMark,
            BlockRole role,
            string sourcePlaneName,
            EdgeTopology leftEdge,
            EdgeTopology rightEdge,
            string description,
            int chainStep,
            Guid? parentOffcutId,
            double parentOffcutLength,
            Guid? rootSourceBlockId,
            string rootSourceWallMark,
            int rootSourceCourse,
            double rootInstalledBlockLength,
            Dictionary<Guid, string> wallMarks,
            Dictionary<Guid, LineModel> lines,
            Dictionary<Guid, PlaneModel> planes,
            PlaneModel? defaultPlane)
        {
            if (reservedItemIds.Count > 0)
            {
                var matches = _items.Where(i =>
                    !i.IsUserInventory &&
                    reservedItemIds.Contains(i.Id) &&
                    i.BlockSystem == blockSystem &&
                    Math.Abs(i.Width - width) < 1.0 &&
                    i.SourceInfo?.SourceBlockId == sourceBlockId).ToList();

                if (matches.Count == 0)
                {
                    var legacy = _items.FirstOrDefault(i =>
                        !i.IsUserInventory &&
                        reservedItemIds.Contains(i.Id) &&
                        i.BlockSystem == blockSystem &&
                        Math.Abs(i.Width - width) < 1.0 &&
                        Math.Abs(i.Length - length) <= 2.0 &&
                        i.SourceInfo != null &&
                        !i.SourceInfo.SourceBlockId.HasValue &&
                        i.SourceInfo.SourceCourseIndex == sourceCourse &&
                        i.SourceInfo.SourceLineId == sourceLineId);
                    if (legacy != null)
                        matches.Add(legacy);
                }

                // Several matches are ambiguous, so none is reattached and the pending blocks are
                // tried instead.
                if (matches.Count == 1)
                {
                    var item = matches[0];
                    BlockModel? consumer = item.UsedInBlockId.HasValue ? blocksById.GetValueOrDefault(item.UsedInBlockId.Value) : null;
                    // The consumed length is the consumer's rounded installed length, or the
                    // item's own length when no consumer is found.
                    double consumedLen = consumer != null ? Math.Round(consumer.Length) : item.Length;
                    // The new leftover must be at least as long as what the consumer installed,
                    // within 0.5, or the reserved item is left alone.
                    if ((consumer == null || EffectiveInventoryRoleMatches(role, consumer.Role, consumer.CourseIndex)) && length >= consumedLen - 0.5)
                    {
                        item.Length = length;
                        item.ConsumedLengthInWall = consumedLen;
                        item.RemainderOffcutLength = Math.Max(0, Math.Round(length - consumedLen));
                        item.SourcePlaneName = sourcePlaneName;
                        item.SourceBlockName = sourceBlockName;
                        item.SourceWallMark = sourceWallMark;
                        item.Role = role;
                        SetDynamicChainInfo(item, chainStep, parentOffcutId, parentOffcutLength, rootSourceBlockId, rootSourceWallMark, rootSourceCourse, rootInstalledBlockLength);
                        if (item.SourceInfo != null)
                            item.SourceInfo.SourceBlockId = sourceBlockId;
                        if (consumer != null)
                        {
                            consumer.SourceInfo = new OffcutSourceInfo
                            {
                                SourceBlockId = sourceBlockId,
                                SourceLineId = sourceLineId,
                                SourceCourseIndex = sourceCourse,
                                Description = item.SourceInfo?.Description ?? description
                            };
                        }
                        // Removed from the reserved set so the final removal in
                        // RebuildDynamicOffcutsFromFinalBlocks keeps it.
                        reservedItemIds.Remove(item.Id);
                        return true;
                    }
                }
            }

            if (pendingOffcuts.Count > 0)
            {
                // The first fitting pending block in list order is chosen. It must not be in an
                // earlier course than the source, and its source info must point at this block or
                // match course, line and length within 2.5.
                var consumer = pendingOffcuts.FirstOrDefault(b =>
                    b.BlockSystem == blockSystem &&
                    Math.Abs(b.Width - width) < 1.0 &&
                    EffectiveInventoryRoleMatches(role, b.Role, b.CourseIndex) &&
                    b.CourseIndex >= sourceCourse &&
                    length >= Math.Round(b.Length) - 0.5 &&
                    b.SourceInfo != null &&
                    (b.SourceInfo.SourceBlockId == sourceBlockId ||
                     (!b.SourceInfo.SourceBlockId.HasValue &&
                      b.SourceInfo.SourceCourseIndex == sourceCourse &&
                      b.SourceInfo.SourceLineId == sourceLineId &&
                      Math.Abs(b.Length - length) <= 2.5)));

                if (consumer != null)
                {
                    double consumedLen = Math.Round(consumer.Length);
                    string usedWallMark = wallMarks.TryGetValue(consumer.ParentLineId, out var mark) && !string.IsNullOrWhiteSpace(mark)
                        ? mark
                        : Strings.DashValue;
                    string usedPlaneName = ResolvePlaneName(consumer.PlaneId, consumer.ParentLineId, lines, planes, defaultPlane);
                    string sourceContext = !string.IsNullOrWhiteSpace(consumer.SourceInfo?.Description) ? consumer.SourceInfo!.Description : description;
                    // The new item is created as Used by the consumer with its consumed and
                    // remainder lengths, so it never appears as free stock.
                    var captureItem = new WarehouseItem
                    {
                        BlockSystem = blockSystem,
                        SourcePlaneName = sourcePlaneName,
                        SourceBlockName = sourceBlockName,
                        SourceWallMark = sourceWallMark,
                        Length = length,
                        Width = width,
                        Height = height,
                        Role = role,
                        LeftEdge = leftEdge,
                        RightEdge = rightEdge,
                        IsUserInventory = false,
                        AvailableFromCourse = sourceCourse,
                        SourceInfo = new OffcutSourceInfo
                        {
                            SourceBlockId = sourceBlockId,
                            SourceCourseIndex = sourceCourse,
                            SourceLineId = sourceLineId,
                            Description = sourceContext
                        },
                        Status = WarehouseItemStatus.Used,
                        UsedInBlockId = consumer.Id,
                        UsedInCourseIndex = consumer.CourseIndex,
                        UsedInLineId = consumer.ParentLineId,
                        UsedInWallMark = usedWallMark,
                        UsedInPlaneName = usedPlaneName,
                        ConsumedLengthInWall = consumedLen,
                        RemainderOffcutLength = Math.Max(0, Math.Round(length - consumedLen))
                    };
                    SetDynamicChainInfo(captureItem, chainStep, parentOffcutId, parentOffcutLength, rootSourceBlockId, rootSourceWallMark, rootSourceCourse, rootInstalledBlockLength);

                    _items.Add(captureItem);

                    consumer.WarehouseItemId = captureItem.Id;
                    consumer.FactoryLength = consumedLen;
                    consumer.SourceInfo = OffcutSourceInfo.DeepClone(captureItem.SourceInfo);

                    // The consumer is supplied, so later residuals and the pending loop skip it.
                    pendingOffcuts.Remove(consumer);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Which lock end a planned block needs from its supply piece: Tenon at the left end,
        /// Groove at the right; None accepts any piece.
        /// </summary>
        private enum LockNeedSide
        {
            None,
            Tenon,
            Groove,
        }

        /// <summary>
        /// Planning data worked out once per block in CommitProjectedConsumptions. Block is the
        /// live model that the commit step changes.
        /// </summary>
        private sealed class ProjectedConsumption
        {
            public required BlockModel Block { get; init; }
            /// <summary>
            /// Rounded installed length, the amount a supply piece loses to this block.
            /// </summary>
            public required double ActualLen { get; init; }
            public required double CleanFactoryLen { get; init; }
            public required string PlaneName { get; init; }
            public required string WallMark { get; init; }
            public required string SpecBlockName { get; init; }
            public required LockNeedSide LockNeed { get; init; }
            /// <summary>
            /// True when a neighbour's live tenon reaches this block's right end, so that end must
            /// end up grooved.
            /// </summary>
            public required bool RightReceivesNeighborTenon { get; init; }
            public required bool LeftMeetsNeighborGroove { get; init; }
            public required bool ForceFlatLeft { get; init; }
        }

        /// <summary>
        /// Planning state for one existing offcut. The Initial values restore the root before it is
        /// re-cut, Remaining shrinks as blocks are assigned, and HasTenon and HasGroove mark locks
        /// still unused.
        /// </summary>
        private sealed class DynamicConsumerPlan
        {
            public required WarehouseItem RootOffcut { get; init; }
            public required double InitialLength { get; init; }
            public required EdgeTopology InitialLeftEdge { get; init; }
            public required EdgeTopology InitialRightEdge { get; init; }
            public double Remaining { get; set; }
            public bool HasTenon { get; set; }
            public bool HasGroove { get; set; }
            public List<ProjectedConsumption> Assigned { get; } = new();
        }

        /// <summary>
        /// A new factory piece of Capacity shared by several blocks. The flags mark which lock ends
        /// it can still offer, and in the commit its longest block becomes the fresh piece whose
        /// trim feeds the rest.
        /// </summary>
        private sealed class ExtraStripSpan
        {
            public required double Capacity { get; init; }
            public double Remaining { get; set; }
            public bool HasTenon { get; set; }
            public bool HasGroove { get; set; }
            public List<ProjectedConsumption> Assigned { get; } = new();
        }
    }
}
