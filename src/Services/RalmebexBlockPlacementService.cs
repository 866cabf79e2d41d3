/*
 * Decides whether a block span in one course of a wall line may be resized, merged into a
 * neighbour or must stay, and then applies a resize to the block model. CanResizeBlock is the gate
 * and combines IsFixedRalmebexBlock, GetRegularBlockOverhang, IsCornerAlignedWithLine and
 * CanCutAroundLintel. ResizeBlock turns an old and a new span into shifts and sends the block to
 * the RALMEBEX, regular or corner path, and TryMergeIntoNeighbor extends a neighbour through
 * ResizeBlock. Spans are integer positions from the line start, and the (wxPerp, wyPerp) pair
 * serves as the along-line direction for moving Position and for projecting onto the line. The
 * resize paths set catalog ids, factory length, edges and Note, and may hand the block to the
 * warehouse offcut service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Media.Media3D;
using DaltaZo.Constants;
using DaltaZo.Helpers;
using DaltaZo.Models;
using DaltaZo.Services.Optimization;
using DaltaZo.Services.Rendering3D;

namespace DaltaZo.Services;

/// <summary>
/// Every member is static and stateless; shared state lives only in the passed models, the
/// warehouse and BlockCatalogService.Instance.
/// </summary>
internal static class RalmebexBlockPlacementService
{
    /// <summary>
    /// Projects the block's local Y axis (-sin, cos) onto the line direction; an absolute value
    /// above 0.7 means that axis lies within about 45.6 degrees of the line, either way. Example:
    /// rotation 90 and direction (1, 0) give |-1| = 1, so true; rotation 0 gives 0, so false.
    /// Regular blocks always return false.
    /// </summary>
    public static bool IsCornerAlignedWithLine(BlockModel block, double wxPerp, double wyPerp)
    {
        if (block.Shape == BlockShapeType.Regular) return false;
        double rotRad = block.RotationZ * Math.PI / 180.0;
        return Math.Abs(-Math.Sin(rotRad) * wxPerp + Math.Cos(rotRad) * wyPerp) > 0.7;
    }

    /// <summary>
    /// A positive FactoryLength on the block wins; otherwise a width of 400 or more picks the 400
    /// corner length and anything narrower the 300 one.
    /// </summary>
    public static double GetCornerFactoryLength(BlockModel block)
    {
        if (block.FactoryLength > 0) return block.FactoryLength;
        return block.Width >= 400 ? ProjectConstants.CornerBlockLength400 : ProjectConstants.CornerBlockLength300;
    }

    /// <summary>
    /// Returns the linked warehouse item to Available and clears every usage field. The block's
    /// link, offcut flag and source info are cleared in all cases, even when the warehouse is null
    /// or no item has that id.
    /// </summary>
    public static void ReleaseWarehouseItem(BlockModel block, ProjectWarehouse warehouse)
    {
        if (warehouse != null && block.WarehouseItemId.HasValue)
        {
            // Linear search over all warehouse items by id; the first match is released.
            var item = warehouse.GetAllItems().FirstOrDefault(w => w.Id == block.WarehouseItemId.Value);
            if (item != null)
            {
                item.Status = WarehouseItemStatus.Available;
                item.UsedInBlockId = null;
                item.UsedInCourseIndex = null;
                item.UsedInLineId = null;
                item.UsedInWallMark = ProjectConstants.WarehouseUnusedMark;
                item.UsedInPlaneName = ProjectConstants.WarehouseUnusedMark;
            }
        }

        block.WarehouseItemId = null;
        block.IsOffcut = false;
        block.SourceInfo = null;
    }

    /// <summary>
    /// True means the span must keep its size. The check stops at false when neither the line nor
    /// the block is RALMEBEX, and reinforced blocks are never fixed. Angled blocks, by flag or by
    /// the angled marker in Note, are always fixed. Any other block is fixed only when its span
    /// matches the full or half length from GetLocalWallLength within 2 and it starts or ends near
    /// either line end.
    /// </summary>
    public static bool IsFixedRalmebexBlock(LineModel line, int lineLength, CourseBlockSpan block)
    {
        if (line.BlockSystem != WallBlockSystem.Ralmebex && block.Block.BlockSystem != WallBlockSystem.Ralmebex) return false;
        if (block.Block.IsReinforced) return false;
        if (block.Block.HasAngledCut || (block.Block.Note != null && block.Block.Note.Contains(ProjectConstants.BlockPlanAlgorithmAngled, StringComparison.OrdinalIgnoreCase))) return true;

        // This length comes from the line geometry, while lineLength is the caller's coordinate
        // range, and the two are used for different tests.
        int wallLength = (int)Math.Round(WallGeometryHelpers.GetLocalWallLength(line));
        // Math.Round here rounds halves to even, so 625 gives 312.5 and then 312.
        int halfLine = (int)Math.Round(wallLength / 2.0);
        var bspan = block.EndPos - block.StartPos;
        if (Math.Abs(bspan - wallLength) > 2 && Math.Abs(bspan - halfLine) > 2) return false;

        // The end zone is at least 410 wide; a 500-thick line gives 510, so a span starting at 300
        // or ending within 510 of lineLength counts as fixed.
        int threshold = (int)Math.Max(line.Thickness, 400) + 10;
        if (block.StartPos <= threshold || block.EndPos >= lineLength - threshold)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Checks whether a reinforced block can move its ends to predA and predB and still carry the
    /// openings it spans. Non-reinforced blocks and lines without openings always pass. For each
    /// opening whose top falls in this course and whose width overlaps the block by more than 1, a
    /// moved end must keep the support overlap past the opening edge. The new span must also still
    /// cover the opening.
    /// </summary>
    public static bool CanCutAroundLintel(LineModel line, CourseBlockSpan block, int predA, int predB)
    {
        if (!block.Block.IsReinforced || line.Openings == null || line.Openings.Count == 0) return true;

        // A zero or negative course height falls back to the line's unit height and then to the
        // project default, so bottomZ and topZ always bound a real band.
        double absCourseHeight = line.GetCourseHeight(block.CourseIndex);
        if (absCourseHeight <= 0) absCourseHeight = line.UnitCourseHeight > 0 ? line.UnitCourseHeight : ProjectConstants.CourseHeight;
        
        double bottomZ = line.GetCourseLocalBottomZ(block.CourseIndex);
        double topZ = bottomZ + absCourseHeight;

        double edge = ProjectConstants.LintelSupportOverlap;

        foreach (var opening in line.Openings)
        {
            double openingTop = opening.Elevation + opening.Height;
            // An opening belongs to this course when its top sits on the course bottom within 1,
            // or lies strictly inside the course with a margin of 1.
            bool isOpeningCourse = Math.Abs(openingTop - bottomZ) < 1.0 || (openingTop > bottomZ + 1.0 && openingTop < topZ - 1.0);

            if (isOpeningCourse)
            {
                double oStart = opening.DistanceFromStart;
                double oEnd = oStart + opening.Width;

                // Пересечение текущего блока с проемом большее нуля?
                if (Math.Max(block.StartPos, oStart) < Math.Min(block.EndPos, oEnd) - 1.0)
                {
                    // Only an inward move of the start is limited: predA may not pass oStart minus
                    // the overlap by more than 1. With an opening at 1000, an overlap of 200 and
                    // block start 700, predA 800 passes, but predA 802 fails.
                    if (predA > block.StartPos && predA > oStart - edge + 1.0) return false;
                    // Mirror rule for the end: an inward move of predB must stay at or beyond oEnd
                    // plus the overlap, less 1.
                    if (predB < block.EndPos && predB < oEnd + edge - 1.0) return false;

                    // Even without a move, the new span must reach at least to the opening edges,
                    // within 1.
                    if (predA > (oStart + 1.0) || predB < (oEnd - 1.0)) return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the widest lintel extent over every opening in this course that overlaps the block:
    /// the smallest start minus the overlap and the largest end plus the overlap, both rounded. A
    /// null Openings list gives (0, 0). When no opening matches, the pair stays (int.MaxValue,
    /// int.MinValue), so callers must handle that case.
    /// </summary>
    public static ValueTuple<int, int> GetLintelSpan(LineModel line, CourseBlockSpan block)
    {
        int firstLintelStart = int.MaxValue;
        int lastLintelEnd = int.MinValue;

        if (line.Openings == null) return (0, 0);

        double absCourseHeight = line.GetCourseHeight(block.CourseIndex);
        if (absCourseHeight <= 0) absCourseHeight = line.UnitCourseHeight > 0 ? line.UnitCourseHeight : ProjectConstants.CourseHeight;

        double bottomZ = line.GetCourseLocalBottomZ(block.CourseIndex);
        double topZ = bottomZ + absCourseHeight;

        double edge = ProjectConstants.LintelSupportOverlap;

        foreach (var opening in line.Openings)
        {
            double openingTop = opening.Elevation + opening.Height;
            if (Math.Abs(openingTop - bottomZ) < 1.0 || (openingTop > bottomZ + 1.0 && openingTop < topZ - 1.0))
            {
                double oStart = opening.DistanceFromStart;
                double oEnd = oStart + opening.Width;
                if (Math.Max(block.StartPos, oStart) < Math.Min(block.EndPos, oEnd) - 1.0)
                {
                    firstLintelStart = Math.Min(firstLintelStart, (int)Math.Round(oStart - edge));
                    lastLintelEnd = Math.Max(lastLintelEnd, (int)Math.Round(oEnd + edge));
                }
            }
        }

        return (firstLintelStart, lastLintelEnd);
    }

    /// <summary>
    /// Measures how far a regular block reaches past the line ends. The start point (Position) and
    /// the end point (Position plus Length along the rotation) are projected onto the direction
    /// from StartNode. Example: projections -30 and 570 with lineLength 500 give (30, 70). Corner
    /// blocks and a missing StartNode give (0, 0).
    /// </summary>
    private static ValueTuple<double, double> GetRegularBlockOverhang(LineModel line, int lineLength, double wxPerp, double wyPerp, BlockModel block)
    {
        if (line.StartNode == null || block.Shape != BlockShapeType.Regular) return (0.0, 0.0);

        double rotRad = block.RotationZ * Math.PI / 180.0;
        double cosRot = Math.Cos(rotRad);
        double sinRot = Math.Sin(rotRad);

        double startA = (block.Position.X - line.StartNode.X) * wxPerp + (block.Position.Y - line.StartNode.Y) * wyPerp;
        double endA = (block.Position.X + block.Length * cosRot - line.StartNode.X) * wxPerp + (block.Position.Y + block.Length * sinRot - line.StartNode.Y) * wyPerp;

        // Min and max make the result independent of whether the block is rotated with or against
        // the line.
        double blockAStart = Math.Min(startA, endA);
        double blockAEnd = Math.Max(startA, endA);

        return (Math.Max(0.0, -blockAStart), Math.Max(0.0, blockAEnd - lineLength));
    }

    /// <summary>
    /// cutLength is the proposed new span length, and newStart and newEnd are its ends. Locked or
    /// fixed blocks and lengths under the minimum cut are refused first. Regular blocks are then
    /// checked for overhang, factory length, reinforced fit and lintel support. Corner blocks only
    /// need to be aligned with the line, actually change length, stay between width and corner
    /// factory length, and keep any end that sits within 5 of a line end.
    /// </summary>
    public static bool CanResizeBlock(LineModel line, int lineLength, double wxPerp, double wyPerp, CourseBlockSpan block, int newStart, int newEnd, int cutLength)
    {
        if (block.Block.IsLocked || IsFixedRalmebexBlock(line, lineLength, block)) return false;

        double minCutLength = ProjectConstants.MinCutLength;
        double fullBlockLength = WallGeometryHelpers.GetLocalWallLength(line);

        if (cutLength < minCutLength - 0.1) return false;

        if (block.Block.Shape == BlockShapeType.Regular)
        {
            var (startOverhang, endOverhang) = GetRegularBlockOverhang(line, lineLength, wxPerp, wyPerp, block.Block);

            // An end that overhangs the line end by more than 5 is anchored and may not move.
            if ((startOverhang > 5 && newStart != block.StartPos) ||
                (endOverhang > 5 && newEnd != block.EndPos)) return false;

            // When the block overhangs, its physical Length is longer than the span, so the span
            // change is applied to Length. Example: Length 600, span 570 and cutLength 520 give
            // 600 + (520 - 570) = 550.
            double extendedLength = startOverhang > 5 || endOverhang > 5
                ? block.Block.Length + (cutLength - (block.EndPos - block.StartPos))
                : cutLength;

            if (extendedLength < minCutLength - 0.1) return false;

            double courseHeight = line.GetCourseHeight(block.CourseIndex);
            if (block.Block.IsReinforced)
            {
                // A reinforced block must fill the line thickness and, when the course height is
                // known, the course height, each within 1.
                if (block.Block.Width < line.Thickness - 1.0 || (courseHeight > 1.0 && block.Block.Height < courseHeight - 1.0))
                    return false;
            }
            
            // Only a reinforced block with its own factory length is capped by that length; every
            // other block is capped by the full line length from GetLocalWallLength.
            double maximumRalmebexFactoryLength = block.Block.IsReinforced && block.Block.FactoryLength > 0 ? block.Block.FactoryLength : fullBlockLength;
            if (extendedLength > maximumRalmebexFactoryLength + 0.1) return false;

            return CanCutAroundLintel(line, block, newStart, newEnd);
        }
        else
        {
            // A corner resize needs the block's Y axis along the line and a real change; a
            // cutLength equal to the current span is refused.
            if (!IsCornerAlignedWithLine(block.Block, wxPerp, wyPerp) || Math.Abs(cutLength - (block.EndPos - block.StartPos)) < 0.1) return false;
            double cornerFactoryLength = GetCornerFactoryLength(block.Block);
            if (cutLength < block.Block.Width - 0.1 || cutLength > cornerFactoryLength + 0.1) return false;

            if (block.StartPos <= 5 && newStart != block.StartPos) return false;
            if (block.EndPos >= lineLength - 5 && newEnd != block.EndPos) return false;

            return true;
        }
    }

    /// <summary>
    /// Gives the span [a, b] of a block to an adjacent regular block in the same course and deletes
    /// the block. The previous neighbour, whose end is within 5 of a, is tried before the next one,
    /// whose start is within 5 of b. Candidates must be own, unlocked, regular and still in
    /// allBlocks. A merge happens only when the extended length stays within the full line length
    /// plus 0.1.
    /// </summary>
    public static bool TryMergeIntoNeighbor(CourseBlockSpan block, int a, int b, Dictionary<int, List<CourseBlockSpan>> lineBlocksByA, LineModel line, double wxPerp, double wyPerp, List<BlockModel> allBlocks, ProjectWarehouse warehouse)
    {
        // Locked blocks and empty or inverted spans are never merged.
        if (block.Block.IsLocked || (b - a) <= 0) return false;

        if (!lineBlocksByA.TryGetValue(block.CourseIndex, out var courseBlocks)) return false;

        double fullBlockLength = WallGeometryHelpers.GetLocalWallLength(line);

        var prev = courseBlocks.FirstOrDefault(s => s != block && s.IsOwnBlock && !s.Block.IsLocked && s.Block.Shape == BlockShapeType.Regular &&
                                                     allBlocks.Contains(s.Block) &&
                                                     Math.Abs(s.EndPos - a) <= 5);

        // The previous neighbour's length after its end moves to b. Example: span 0..600 with
        // Length 600 and b = 800 gives 600 + 800 - 600 = 800. A missing neighbour gives
        // double.MaxValue, so the test below fails.
        double prevAvailable = prev != null ? (prev.Block.Length + ((b - prev.StartPos) - (prev.EndPos - prev.StartPos))) : double.MaxValue;
        if (prev != null && prevAvailable <= fullBlockLength + 0.1)
        {
            // The warehouse item is released before the block leaves allBlocks. The span stays in
            // lineBlocksByA, and the allBlocks.Contains filter keeps it out of later merges.
            ReleaseWarehouseItem(block.Block, warehouse);
            allBlocks.Remove(block.Block);
            ResizeBlock(prev.Block, line, wxPerp, wyPerp, prev.StartPos, prev.EndPos, prev.StartPos, b, ProjectConstants.BlockPlanAlgorithmName, warehouse, allBlocks, null, 0.0);
            // The span bookkeeping is updated after ResizeBlock so the resize sees the old end.
            prev.EndPos = b;
            return true;
        }

        var next = courseBlocks.FirstOrDefault(s => s != block && s.IsOwnBlock && !s.Block.IsLocked && s.Block.Shape == BlockShapeType.Regular &&
                                                     allBlocks.Contains(s.Block) &&
                                                     Math.Abs(s.StartPos - b) <= 5);

        // Same measure for the next neighbour with its start pulled back to a.
        double nextAvailable = next != null ? (next.Block.Length + ((next.EndPos - a) - (next.EndPos - next.StartPos))) : double.MaxValue;
        if (next != null && nextAvailable <= fullBlockLength + 0.1)
        {
            ReleaseWarehouseItem(block.Block, warehouse);
            allBlocks.Remove(block.Block);
            ResizeBlock(next.Block, line, wxPerp, wyPerp, next.StartPos, next.EndPos, a, next.EndPos, ProjectConstants.BlockPlanAlgorithmName, warehouse, allBlocks, null, 0.0);
            // Only the neighbour's start moves, so its end and the tail of the course are
            // unchanged.
            next.StartPos = a;
            return true;
        }

        return false;
    }

    /// <summary>
    /// start and end are the old span, and newTrueStart and newTrueEnd the new one. correctStart
    /// and correctEnd are how far each end moved, and correctCut is the change in length. Example:
    /// 100..700 to 150..700 gives correctStart 50, correctEnd 0 and correctCut -50. Locked blocks
    /// are left untouched.
    /// </summary>
    public static void ResizeBlock(BlockModel ralmebexCur, LineModel line, double wxPerp, double wyPerp, int start, int end, int newTrueStart, int newTrueEnd, string prefix, ProjectWarehouse warehouse, List<BlockModel> allBlocks = null, IReadOnlyList<PhysicalSeam> forbiddenNeighborSeams = null, double angleTolerance = 0.0)
    {
        if (ralmebexCur.IsLocked) return;

        int correctStart = newTrueStart - start;
        int correctEnd = newTrueEnd - end;
        int correctCut = newTrueEnd - newTrueStart - (end - start);

        double rotRad = ralmebexCur.RotationZ * Math.PI / 180.0;

        // The RALMEBEX path is taken when either the block or the line uses that system.
        if (ralmebexCur.BlockSystem == WallBlockSystem.Ralmebex || line.BlockSystem == WallBlockSystem.Ralmebex)
        {
            ResizeRalmebexBlock(ralmebexCur, line, wxPerp, wyPerp, rotRad, newTrueStart, newTrueEnd, correctStart, correctEnd, correctCut, warehouse);
            return;
        }

        // Non-RALMEBEX blocks split by shape; corner blocks only receive the length change.
        if (ralmebexCur.Shape == BlockShapeType.Regular)
        {
            ResizeRegularBlock(ralmebexCur, line, wxPerp, wyPerp, rotRad, newTrueStart, newTrueEnd, correctStart, correctEnd, correctCut, prefix, warehouse, allBlocks, forbiddenNeighborSeams, angleTolerance);
        }
        else
        {
            ResizeCornerBlock(ralmebexCur, rotRad, correctCut);
        }
    }

    /// <summary>
    /// Handles RALMEBEX blocks. Position is moved along the line by the shift of the end where the
    /// block's origin sits, then a factory length is chosen and the length clamped. Role and edges
    /// are reset. Non-reinforced, non-angled blocks are first offered to the offcut service; if
    /// that fails, FactoryLength, tenon state and Note are rebuilt here.
    /// </summary>
    private static void ResizeRalmebexBlock(BlockModel ralmebexCur, LineModel line, double wxPerp, double wyPerp, double rotRad, int newTrueStart, int newTrueEnd, int correctStart, int correctEnd, int correctCut, ProjectWarehouse warehouse)
    {
        // A non-negative projection of the block's X axis onto the line direction means Position
        // sits at the span start, so the start shift applies; otherwise Position sits at the far
        // end.
        bool isStart = (Math.Cos(rotRad) * wxPerp + Math.Sin(rotRad) * wyPerp) >= 0;
        int stationedCorrection = isStart ? correctStart : correctEnd;
        if (stationedCorrection != 0) ralmebexCur.Position = new Point3D(ralmebexCur.Position.X + wxPerp * stationedCorrection, ralmebexCur.Position.Y + wyPerp * stationedCorrection, ralmebexCur.Position.Z);

        // The requested length never drops below 50.
        double requestedLength = Math.Max(50.0, ralmebexCur.Length + correctCut);
        double factoryLength;

        if (ralmebexCur.IsReinforced)
        {
            // Factory length comes from the catalog match, then the block's own value, then the
            // RALMEBEX default.
            var lintelItem = BlockCatalogService.Instance.MatchBlockModel(ralmebexCur);
            factoryLength = lintelItem != null && lintelItem.Length > 0
                ? lintelItem.Length
                : ralmebexCur.FactoryLength > 0 ? ralmebexCur.FactoryLength : ProjectConstants.RalmebexBlockLength;
        }
        else
        {
            // A block without its own height takes the course height, and the smallest RALMEBEX
            // catalog item for that thickness, role, length and height supplies the factory
            // length.
            double blockHeight = ralmebexCur.Height > 0 ? ralmebexCur.Height : line.GetCourseHeight(ralmebexCur.CourseIndex);
            var (regularItem, regularLength) = BlockCatalogService.Instance.ResolveSmallestRegularCatalogItem(WallBlockSystem.Ralmebex, line.Thickness, ralmebexCur.Role, requestedLength, blockHeight);
            factoryLength = regularLength;
            if (regularItem != null)
            {
                ralmebexCur.CatalogItemId = regularItem.Id;
                ralmebexCur.CustomMarkPrefix = regularItem.MarkPrefix;
            }
        }

        // The final length lies in [50, factoryLength]. A request of 700 against a 600 factory
        // length becomes 600.
        double newLength = Math.Clamp(requestedLength, 50.0, factoryLength);
        ralmebexCur.Length = newLength;

        if (!ralmebexCur.IsReinforced)
        {
            // The last course of a line with at least two courses and a thickness of 250 or more
            // becomes a U-shaped belt, unless it is a height-levelling course. A block that is
            // already a belt stays one.
            bool isTopBeltCourse = !line.IsRalmebexHeightLevelingCourse(ralmebexCur.CourseIndex) && line.CourseCount >= 2 && ralmebexCur.CourseIndex >= line.CourseCount - 1 && line.Thickness >= 250;
            ralmebexCur.Role = isTopBeltCourse || ralmebexCur.Role == BlockRole.UShapeBelt ? BlockRole.UShapeBelt : BlockRole.Regular;
        }

        ralmebexCur.LeftEdge = EdgeTopology.FlatCut;
        ralmebexCur.RightEdge = EdgeTopology.FlatCut;

        // A successful offcut placement returns here, before FactoryLength and Note are written.
        if (!ralmebexCur.IsReinforced && !ralmebexCur.HasAngledCut && WarehouseOffcutService.TryPlaceRalmebexOffcut(ralmebexCur, line, (int)Math.Round(newLength), factoryLength, newTrueStart, newTrueEnd, warehouse)) return;

        ralmebexCur.FactoryLength = factoryLength;
        // Only reinforced blocks are marked with a cut tenon, and only when at least 1 was
        // trimmed.
        ralmebexCur.IsTenonCutOff = ralmebexCur.IsReinforced && factoryLength - ralmebexCur.Length >= 1;

        bool isThickness300 = Math.Abs(line.Thickness - 300) < 0.1;
        string note = ralmebexCur.Note ?? string.Empty;
        bool hasOpeningNote = note.Contains(ProjectConstants.BlockPlanAlgorithmOpeningNote, StringComparison.OrdinalIgnoreCase);
        bool hasOpeningCutout = ralmebexCur.HasOpeningCutout || note.Contains(ProjectConstants.OpeningCutoutNote, StringComparison.OrdinalIgnoreCase);

        List<string> editedPrefixes = new List<string>();
        if (isThickness300)
        {
            // The 300-thickness marker goes on every non-reinforced block and on reinforced blocks
            // about 300 wide.
            if (!ralmebexCur.IsReinforced || Math.Abs(ralmebexCur.Width - 300) < 1) editedPrefixes.Add(ProjectConstants.Thickness300Note);
        }

        // Of the old Note, only parts starting with a tee-joint, corner or convex tee-joint marker
        // survive; all other parts are rebuilt below.
        foreach (string part in note.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            string trimmed = part.Trim();
            if (trimmed.StartsWith(ProjectConstants.TeeJointNote, StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith(ProjectConstants.CornerNote, StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith(ProjectConstants.ConvexTeeJointNote, StringComparison.OrdinalIgnoreCase))
            {
                editedPrefixes.Add(trimmed);
            }
        }

        // Trim is factory length minus final length, rounded, so a 600 factory length and a 450
        // length give 150.
        int trimValue = (int)Math.Round(factoryLength - ralmebexCur.Length);
        if (trimValue >= 1)
        {
            editedPrefixes.Add(ralmebexCur.IsReinforced
                ? $"{ProjectConstants.LintelTrimNotePrefix}{trimValue}{ProjectConstants.RalmebexTrimSuffix}"
                : $"{ProjectConstants.RalmebexTrimPrefix}{trimValue}{ProjectConstants.RalmebexTrimSuffix}");
        }

        if (hasOpeningCutout) editedPrefixes.Add(ProjectConstants.BlockPlanAlgorithmOpenCutout);
        if (hasOpeningNote) editedPrefixes.Add(ProjectConstants.OpeningEndFaceNote);
        // An empty part list clears Note to null rather than leaving an empty string.
        ralmebexCur.Note = editedPrefixes.Count > 0 ? string.Join(ProjectConstants.RalmebexNoteSeparator, editedPrefixes) : null;
    }

    /// <summary>
    /// Handles non-RALMEBEX regular blocks. It moves Position like the RALMEBEX path and works out
    /// which local end was cut. It may hand the block to the offcut service, then picks a MegaBlock
    /// catalog item, sets edges and tenon state from where the trim happened, and rebuilds Note
    /// from flags read out of the old Note.
    /// </summary>
    private static void ResizeRegularBlock(BlockModel ralmebexCur, LineModel line, double wxPerp, double wyPerp, double rotRad, int newTrueStart, int newTrueEnd, int correctStart, int correctEnd, int correctCut, string prefix, ProjectWarehouse warehouse, List<BlockModel> allBlocks, IReadOnlyList<PhysicalSeam> forbiddenNeighborSeams, double angleTolerance)
    {
        double wx = Math.Cos(rotRad) * wxPerp + Math.Sin(rotRad) * wyPerp;
        bool isStart = wx >= 0;
        int stationedCorrection = isStart ? correctStart : correctEnd;
        if (stationedCorrection != 0) ralmebexCur.Position = new Point3D(ralmebexCur.Position.X + wxPerp * stationedCorrection, ralmebexCur.Position.Y + wyPerp * stationedCorrection, ralmebexCur.Position.Z);

        // Local start and end follow the block's own orientation. When the block runs against the
        // line, a cut at its local start shows as the span end moving back, with correctEnd below
        // 0.
        bool isCutAtLocalStart = isStart ? correctStart > 0 && correctCut < 0 : correctEnd < 0 && correctCut < 0;
        bool isCutAtLocalEnd = isStart ? correctEnd < 0 && correctCut < 0 : correctStart > 0 && correctCut < 0;
        int trimLocal = isStart ? correctStart : correctEnd;
        int correctLocalTrimStart = isStart ? correctEnd : correctStart;

        // Whether the new span touches an opening edge in this course decides the side-trim branch
        // below.
        bool isStationed = IsAtOpeningEdge(line, ralmebexCur.CourseIndex, newTrueStart, newTrueEnd);
        int resizedLength = Math.Max(50, (int)Math.Round(ralmebexCur.Length) + correctCut);
        // Only non-reinforced blocks shorter than the full line length by more than 0.5, or blocks
        // that are already offcuts or warehouse-linked, are offered to the offcut service.
        if ((!ralmebexCur.IsReinforced && resizedLength < WallGeometryHelpers.GetLocalWallLength(line) - 0.5) || ralmebexCur.IsOffcut || ralmebexCur.WarehouseItemId.HasValue)
        {
            // A successful offcut placement returns before Length, catalog, edges and Note are set
            // here. The new length reaches the offcut service only through resizedLength.
            if (WarehouseOffcutService.TryPlaceOffcut(ralmebexCur, line, wxPerp, wyPerp, newTrueStart, newTrueEnd, isStationed, isCutAtLocalStart, prefix, warehouse, allBlocks, forbiddenNeighborSeams, angleTolerance, resizedLength)) return;
        }

        // All flags are read from the old Note before it is replaced at the end of this method.
        string edit = ralmebexCur.Note ?? string.Empty;
        bool isAngled = edit.Contains(ProjectConstants.BlockPlanAlgorithmAngled, StringComparison.OrdinalIgnoreCase);
        bool forceTenonCut = edit.Contains("концовка", StringComparison.OrdinalIgnoreCase) || (ralmebexCur.LeftEdge == EdgeTopology.FlatCut && ralmebexCur.RightEdge != EdgeTopology.FlatCut);
        // A recorded start trim is kept only while the local start did not move; the end trim is
        // kept only while the local end did not move.
        bool isStartCutRequested = edit.Contains(ProjectConstants.TrimStart, StringComparison.OrdinalIgnoreCase) && trimLocal == 0;
        bool isEndCutRequested = edit.Contains(ProjectConstants.TrimEnd, StringComparison.OrdinalIgnoreCase) && correctLocalTrimStart == 0;
        bool hasOpeningNote = edit.Contains(ProjectConstants.BlockPlanAlgorithmOpeningNote, StringComparison.OrdinalIgnoreCase);
        string prefix2Part = null;

        // For reinforced blocks, the first tee-joint part of the old Note, split on commas and
        // plus signs, is carried into the new Note.
        if (ralmebexCur.IsReinforced && edit.Contains(ProjectConstants.TeeJointNote, StringComparison.OrdinalIgnoreCase))
        {
            prefix2Part = edit.Split(new[] { ',', '+' }, StringSplitOptions.RemoveEmptyEntries)
                              .Select(p => p.Trim())
                              .FirstOrDefault(p => p.StartsWith(ProjectConstants.TeeJointNote, StringComparison.OrdinalIgnoreCase));
        }

        ralmebexCur.Length = resizedLength;

        BlockCatalogItem ralmebexMatchItem;
        if (ralmebexCur.IsReinforced)
        {
            // Reinforced blocks take the best MegaBlock lintel for this length, including its
            // factory length. Otherwise they fall back to a direct catalog match, with the regular
            // block length as a default factory length.
            var preferredCatalogForOpening = BlockCatalogService.Instance.SelectBestLintelForOpening(WallBlockSystem.MegaBlock, line.Thickness, ralmebexCur.Role, ralmebexCur.Length, 0);

            if (preferredCatalogForOpening.HasValue)
            {
                var selection = preferredCatalogForOpening.Value;
                ralmebexMatchItem = selection.Item;
                ralmebexCur.FactoryLength = selection.SelectedFactoryLength;
                ralmebexCur.CatalogItemId = ralmebexMatchItem.Id;
                ralmebexCur.CustomMarkPrefix = ralmebexMatchItem.MarkPrefix;
            }
            else
            {
                ralmebexMatchItem = BlockCatalogService.Instance.MatchBlockModel(ralmebexCur);
                if (ralmebexCur.FactoryLength <= 0) ralmebexCur.FactoryLength = ProjectConstants.RegularBlockLength;
            }
        }
        else
        {
            var (regularItem, regularLength) = BlockCatalogService.Instance.ResolveSmallestRegularCatalogItem(WallBlockSystem.MegaBlock, line.Thickness, ralmebexCur.Role, ralmebexCur.Length, 0);
            ralmebexMatchItem = regularItem ?? BlockCatalogService.Instance.MatchBlockModel(ralmebexCur);
            ralmebexCur.FactoryLength = regularLength;
            if (regularItem != null)
            {
                ralmebexCur.CatalogItemId = regularItem.Id;
                ralmebexCur.CustomMarkPrefix = regularItem.MarkPrefix;
            }
        }

        // Without a catalog match, edges default to a tenon on the left and a groove on the right.
        EdgeTopology leftEdge = ralmebexMatchItem?.LeftEdge ?? EdgeTopology.Tenon;
        EdgeTopology rightEdge = ralmebexMatchItem?.RightEdge ?? EdgeTopology.Groove;

        bool hasOpeningCutout = WarehouseOffcutService.HasOpeningCutout(line, ralmebexCur.CourseIndex, (double)newTrueStart, (double)newTrueEnd);
        ralmebexCur.HasOpeningCutout = hasOpeningCutout;

        // Trim is factory length minus new length, rounded and never negative.
        int trimmedOffLength = Math.Max(0, (int)Math.Round(ralmebexCur.FactoryLength - ralmebexCur.Length));

        List<string> editedPrefixes = new List<string>();
        if (!string.IsNullOrEmpty(prefix2Part)) editedPrefixes.Add(prefix2Part);
        if (isAngled) editedPrefixes.Add(ProjectConstants.AngledCornerCutNote);

        // Branch order decides the edges. Reinforced blocks get flat cuts on both ends. Non-angled
        // blocks at an opening edge get a side-trim note with a flat left edge. A cut at the local
        // start, or a forced tenon cut unless the cut was at the local end, flattens the left
        // edge. Any other case flattens the right edge.
        if (trimmedOffLength >= 1)
        {
            if (ralmebexCur.IsReinforced)
            {
                ralmebexCur.IsTenonCutOff = true;
                ralmebexCur.LeftEdge = EdgeTopology.FlatCut;
                ralmebexCur.RightEdge = EdgeTopology.FlatCut;
                editedPrefixes.Add($"{ProjectConstants.LintelTrimNotePrefix}{trimmedOffLength}{ProjectConstants.RalmebexTrimSuffix}");
            }
            else if (isStationed && !isAngled)
            {
                ralmebexCur.IsTenonCutOff = true;
                ralmebexCur.LeftEdge = EdgeTopology.FlatCut;
                ralmebexCur.RightEdge = rightEdge;
                editedPrefixes.Add($"{ProjectConstants.LintelSideTrimPrefix}{ralmebexCur.FactoryLength:F0}{ProjectConstants.LintelSideTrimSeparator}{trimmedOffLength}{ProjectConstants.LintelSideTrimSuffix}");
            }
            else if (isCutAtLocalStart || (!isCutAtLocalEnd && forceTenonCut))
            {
                ralmebexCur.IsTenonCutOff = true;
                ralmebexCur.LeftEdge = EdgeTopology.FlatCut;
                ralmebexCur.RightEdge = rightEdge;
                editedPrefixes.Add($"{ProjectConstants.CutTrimPrefix}{ralmebexCur.FactoryLength:F0}{ProjectConstants.CutTrimSeparator}{trimmedOffLength}{ProjectConstants.StartCutTrimSuffix}");
            }
            else
            {
                ralmebexCur.IsTenonCutOff = isStartCutRequested;
                ralmebexCur.LeftEdge = isStartCutRequested ? EdgeTopology.FlatCut : leftEdge;
                ralmebexCur.RightEdge = EdgeTopology.FlatCut;
                editedPrefixes.Add($"{ProjectConstants.CutTrimPrefix}{ralmebexCur.FactoryLength:F0}{ProjectConstants.CutTrimSeparator}{trimmedOffLength}{ProjectConstants.EndCutTrimSuffix}");
            }
        }
        else
        {
            // Without trim, the catalog edges return, except that a recorded start cut keeps the
            // left edge flat.
            ralmebexCur.IsTenonCutOff = isStartCutRequested;
            ralmebexCur.LeftEdge = isStartCutRequested ? EdgeTopology.FlatCut : leftEdge;
            ralmebexCur.RightEdge = rightEdge;
        }

        if (isStartCutRequested)
        {
            // TrimStart is skipped when a kept part already contains AtStartKeyword, so the
            // start cut is not noted twice.
            if (!editedPrefixes.Any(p => p.Contains(ProjectConstants.AtStartKeyword, StringComparison.OrdinalIgnoreCase))) editedPrefixes.Add(ProjectConstants.TrimStart);
        }

        // Append order sets the order of parts in Note, and the caller's prefix always comes last.
        if (isEndCutRequested) editedPrefixes.Add(ProjectConstants.TrimEnd);
        if (hasOpeningCutout) editedPrefixes.Add(ProjectConstants.BlockPlanAlgorithmOpenCutout);
        if (hasOpeningNote) editedPrefixes.Add(ProjectConstants.OpeningEndFaceNote);
        if (!string.IsNullOrWhiteSpace(prefix)) editedPrefixes.Add(prefix);
        ralmebexCur.Note = editedPrefixes.Count > 0 ? string.Join(ProjectConstants.SimpleStringSep, editedPrefixes) : null;
    }

    /// <summary>
    /// Проверяет, примыкает ли торец блока к грани проема в данном ряду.
    /// </summary>
    private static bool IsAtOpeningEdge(LineModel line, int blockIndex, int newTrueStart, int newTrueEnd)
    {
        if (line.Openings == null || line.Openings.Count == 0) return false;
        double absCourseHeight = line.GetCourseHeight(blockIndex);
        if (absCourseHeight <= 0) absCourseHeight = line.UnitCourseHeight > 0 ? line.UnitCourseHeight : ProjectConstants.CourseHeight;
        
        double bottomZ = line.GetCourseLocalBottomZ(blockIndex);
        double topZ = bottomZ + absCourseHeight;

        foreach (var opening in line.Openings)
        {
            if (bottomZ < opening.Elevation + opening.Height - 0.1 && topZ > opening.Elevation + 0.1)
            {
                if (Math.Abs(newTrueStart - (opening.DistanceFromStart + opening.Width)) < 10.0 || Math.Abs(newTrueEnd - opening.DistanceFromStart) < 10.0)
                    return true; // Блок состыковывается с гранью проема
            }
        }
        return false;
    }

    /// <summary>
    /// cutLength here is the length change. A change of 0.1 or less is ignored. Otherwise Position
    /// moves along the block's local Y axis by the negated change and the length is clamped between
    /// the width and the corner factory length. A trim of more than 1 flattens one edge and sets a
    /// correction note; otherwise catalog edges return and the correction note is removed.
    /// </summary>
    private static void ResizeCornerBlock(BlockModel ralmebexCur, double rotRad, int cutLength)
    {
        if (Math.Abs(cutLength) <= 0.1) return;
        double wyPerp = -cutLength;
        // Example: rotation 0 and a change of -100 give wyPerp 100, so X is unchanged and Y grows
        // by 100.
        ralmebexCur.Position = new Point3D(ralmebexCur.Position.X - Math.Sin(rotRad) * wyPerp, ralmebexCur.Position.Y + Math.Cos(rotRad) * wyPerp, ralmebexCur.Position.Z);

        double leftLimit = GetCornerFactoryLength(ralmebexCur);
        ralmebexCur.FactoryLength = leftLimit;

        ralmebexCur.Length = Math.Clamp(ralmebexCur.Length + cutLength, ralmebexCur.Width, leftLimit);

        var catItem = BlockCatalogService.Instance.MatchBlockModel(ralmebexCur);

        // A trim of exactly 1 or less counts as none, because the test below is strict.
        double outBlock = Math.Round(leftLimit - ralmebexCur.Length);
        
        if (outBlock > 1)
        {
            ralmebexCur.IsTenonCutOff = true;
            // The flat edge is the right one for CornerLeft blocks and the left one for any other
            // corner shape.
            if (ralmebexCur.Shape == BlockShapeType.CornerLeft) {
                ralmebexCur.RightEdge = EdgeTopology.FlatCut;
            } else {
                ralmebexCur.LeftEdge = EdgeTopology.FlatCut;
            }
            SetCorrectionNote(ralmebexCur, $"{ProjectConstants.CornerCorrectionTrimPrefix}{outBlock:F0} ({ProjectConstants.BlockPlanAlgorithmCornerMaster})");
            return;
        }

        ralmebexCur.IsTenonCutOff = false;
        if (ralmebexCur.Shape == BlockShapeType.CornerLeft) {
            ralmebexCur.RightEdge = catItem?.RightEdge ?? EdgeTopology.Groove;
        } else {
            ralmebexCur.LeftEdge = catItem?.LeftEdge ?? EdgeTopology.Groove;
        }
        RemoveCorrectionNote(ralmebexCur);
    }

    /// <summary>
    /// An empty Note becomes the suffix. A Note matching the correction pattern has each match
    /// replaced by the suffix, and any other Note gets the suffix prepended with the standard
    /// separator.
    /// </summary>
    private static void SetCorrectionNote(BlockModel ralmebexCur, string suffix)
    {
        if (string.IsNullOrWhiteSpace(ralmebexCur.Note)) ralmebexCur.Note = suffix;
        else if (Regex.IsMatch(ralmebexCur.Note, ProjectConstants.AlgorithmCorrectionProduct, RegexOptions.IgnoreCase))
            ralmebexCur.Note = Regex.Replace(ralmebexCur.Note, ProjectConstants.AlgorithmCorrectionProduct, suffix, RegexOptions.IgnoreCase);
        else ralmebexCur.Note = suffix + ProjectConstants.SimpleStringSep + ralmebexCur.Note;
    }

    /// <summary>
    /// Splits Note on plus signs, drops parts matching the correction calculation pattern and
    /// rejoins the rest; nothing left means null.
    /// </summary>
    private static void RemoveCorrectionNote(BlockModel ralmebexCur)
    {
        if (string.IsNullOrWhiteSpace(ralmebexCur.Note)) return;
        var parts = ralmebexCur.Note.Split('+', StringSplitOptions.RemoveEmptyEntries)
                             .Select(p => p.Trim())
                             .Where(p => !Regex.IsMatch(p, ProjectConstants.AlgorithmCorrectionCalc, RegexOptions.IgnoreCase))
                             .ToList();
        ralmebexCur.Note = parts.Count > 0 ? string.Join(ProjectConstants.SimpleStringSep, parts) : null;
    }
}
