/*
 * Builds the blocks of one course along one wall line, walked in the direction of a contour step.
 * GenerateLintelsForLineStep places reinforced lintels over openings whose top falls in the
 * course. GenerateBlocksForLineStep fills the free spans reported by the CourseLayoutController
 * with regular blocks. Span lengths are split by a memoized cost search that keeps joints off the
 * seams of the course below, and end pieces are lengthened where an angled node needs a bevel.
 * Pieces come from the ProjectWarehouse when possible, otherwise from cut factory blocks with
 * usable offcuts returned. Both methods share the controller's node offsets, occupied spans and
 * registered blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using DaltaZo.Models;
using DaltaZo.Constants;
using DaltaZo.Services.MasonryGeneration;

namespace DaltaZo.Services.Rendering3D
{
    /// <summary>
    /// Every member is static; all layout state lives in the CourseLayoutController,
    /// ProjectWarehouse and project passed into the two public methods.
    /// </summary>
    public class RowBlockGenerator
    {
        /// <summary>
        /// Added to a bevel inset to give the shortest solid piece wanted between an angled node
        /// and the next joint. With an inset of 60 and a minimum cut of 100 the minimum becomes
        /// max(100, 160) = 160.
        /// </summary>
        private const double MinimumBeveledSolidExtraMm = 100d;
        /// <summary>
        /// Fallback margin beyond a bevel inset when the solid minimum cannot be met, and the
        /// shortest piece a rounding or bevel correction may leave.
        /// </summary>
        private const double MinimumBeveledPieceMm = 25d;
        /// <summary>
        /// Distance in mm within which a span, piece or lintel end counts as sitting on a row limit
        /// at a node; such ends are snapped to the limit and receive that node's bevel.
        /// </summary>
        private const double NodeSnapToleranceMm = 2d;

        /// <summary>
        /// Clips a free span, in line coordinates, to the row limits set by node offsets. A limit
        /// lying outside the line (negative start, or an end past lineLength) is used only when the
        /// free span already touches that line end within 0.1 mm, so the row can reach past the
        /// node. Example: a free span from 0 with rowStart -150 starts at -150; with rowStart 200
        /// it starts at 200.
        /// </summary>
        private static (double start, double end) ClampSpanToRowLimits(double freeStart, double freeEnd, double rowStart, double rowEnd, double lineLength)
        {
            double start = Math.Abs(freeStart) < 0.1 && rowStart < 0d ? rowStart : Math.Max(freeStart, rowStart);
            double end = Math.Abs(freeEnd - lineLength) < 0.1 && rowEnd > lineLength ? rowEnd : Math.Min(freeEnd, rowEnd);
            return (start, end);
        }

        /// <summary>
        /// Moves a lintel's ends so that, at each row end with an angled node cut, the gap between
        /// node and lintel is either closed within NodeSnapToleranceMm or long enough for a beveled
        /// row block. With no such cut it returns at once. If the span already fits, only
        /// near-closed gaps are snapped; otherwise candidate spans are searched against the solid
        /// minimums, then against the smaller inset-plus-MinimumBeveledPieceMm minimums, and if
        /// both fail only the snap is applied.
        /// </summary>
        private static void AdjustLintelForBevelCuts(
            ref double lintelStart,
            ref double lintelEnd,
            double requiredStart,
            double requiredEnd,
            double rowStart,
            double rowEnd,
            double factoryLength,
            double maxLintelLength,
            double minCutLength,
            Guid lineId,
            int courseIndex,
            CourseLayoutController layoutController)
        {
            // The struct carries row limits, required support span, factory length and cuts into
            // the helper methods, which take it by ref.
            LintelBevelState state = default;
            state.RowStart = rowStart;
            state.RowEnd = rowEnd;
            state.RequiredStart = requiredStart;
            state.RequiredEnd = requiredEnd;
            state.FactoryLength = factoryLength;

            state.LeftCut = null;
            // Only cuts that report NeedsRowBlockBevel count; the side stays null otherwise and is
            // not constrained.
            if (layoutController.TryGetAngledNodeCut(lineId, courseIndex, true, out AngledNodeCutInfo leftCut) && leftCut.NeedsRowBlockBevel)
                state.LeftCut = leftCut;

            state.RightCut = null;
            if (layoutController.TryGetAngledNodeCut(lineId, courseIndex, false, out AngledNodeCutInfo rightCut) && rightCut.NeedsRowBlockBevel)
                state.RightCut = rightCut;

            if (state.LeftCut == null && state.RightCut == null) return;

            // The permitted length is the larger of the selected factory length and the catalog
            // maximum, so a search result may run past the selected piece.
            state.MaxLength = Math.Max(state.FactoryLength, maxLintelLength);
            // Solid minimum for the node gap: inset plus MinimumBeveledSolidExtraMm, never below
            // minCutLength. It is zero on a side without a bevel, which AreBevelEndsSatisfied
            // ignores.
            double leftMinSolid = state.LeftCut != null
                ? Math.Max(minCutLength, state.LeftCut.Cut.BevelInsetMm + MinimumBeveledSolidExtraMm)
                : 0.0;
            double rightMinSolid = state.RightCut != null
                ? Math.Max(minCutLength, state.RightCut.Cut.BevelInsetMm + MinimumBeveledSolidExtraMm)
                : 0.0;
            // Second-try minimums: the inset plus MinimumBeveledPieceMm, so an inset of 60 gives
            // 85 mm.
            double leftArtificial = state.LeftCut != null ? state.LeftCut.Cut.BevelInsetMm + MinimumBeveledPieceMm : 0.0;
            double rightArtificial = state.RightCut != null ? state.RightCut.Cut.BevelInsetMm + MinimumBeveledPieceMm : 0.0;

            // Already acceptable. Gaps of at most NodeSnapToleranceMm are closed so the lintel end
            // lands exactly on the node, where ApplyNodeBevelCuts later bevels it.
            if (AreBevelEndsSatisfied(lintelStart, lintelEnd, leftMinSolid, rightMinSolid, ref state))
            {
                if (state.LeftCut != null && lintelStart - state.RowStart <= NodeSnapToleranceMm)
                    lintelStart = state.RowStart;
                if (state.RightCut != null && state.RowEnd - lintelEnd <= NodeSnapToleranceMm)
                    lintelEnd = state.RowEnd;
                return;
            }

            // The current span and its length seed several candidates: the same length slid to a
            // row end, or one end kept while the other moves.
            state.CurrentStart = lintelStart;
            state.CurrentEnd = lintelEnd;
            state.SpanLength = state.CurrentEnd - state.CurrentStart;

            // The short-circuit runs the inset-plus-MinimumBeveledPieceMm search only when no
            // candidate meets the solid minimums.
            if (TryFindBevelCompatibleLintelSpan(leftMinSolid, rightMinSolid, out double foundStart, out double foundEnd, ref state)
                || TryFindBevelCompatibleLintelSpan(leftArtificial, rightArtificial, out foundStart, out foundEnd, ref state))
            {
                lintelStart = foundStart;
                lintelEnd = foundEnd;
                return;
            }

            // No candidate fits: the lintel keeps its position apart from snapping near-closed
            // gaps, so the row block beside it may be shorter than the minimums.
            if (state.LeftCut != null && lintelStart - state.RowStart <= NodeSnapToleranceMm)
                lintelStart = state.RowStart;
            if (state.RightCut != null && state.RowEnd - lintelEnd <= NodeSnapToleranceMm)
                lintelEnd = state.RowEnd;
        }

        /// <summary>
        /// Reports whether either lintel end lies within NodeSnapToleranceMm of a row limit whose
        /// node needs a row-block bevel, the same test ApplyNodeBevelCuts uses before cutting. The
        /// lintel generator uses it to keep two decimals in the placed length instead of rounding
        /// to whole millimetres.
        /// </summary>
        private static bool HasBevelAtLintelEnds(
            Guid lineId,
            int courseIndex,
            double lintelStart,
            double lintelEnd,
            double rowStart,
            double rowEnd,
            CourseLayoutController layoutController)
        {
            if (Math.Abs(lintelStart - rowStart) <= NodeSnapToleranceMm
                && layoutController.TryGetAngledNodeCut(lineId, courseIndex, true, out AngledNodeCutInfo leftCut)
                && leftCut.NeedsRowBlockBevel)
            {
                return true;
            }

            if (Math.Abs(lintelEnd - rowEnd) <= NodeSnapToleranceMm
                && layoutController.TryGetAngledNodeCut(lineId, courseIndex, false, out AngledNodeCutInfo rightCut)
                && rightCut.NeedsRowBlockBevel)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Post-processes the pieces of a span that touches a beveled node at a row limit. The end
        /// piece at that node goes through EnsureBeveledEndPieceLength, then a small mismatch
        /// between span length and piece sum is folded into one piece. The list runs from the fill
        /// origin, so which list end sits at the row start depends on both step direction and fill
        /// direction.
        /// </summary>
        private static void AdjustPiecesForBevelCuts(
            List<double> pieces,
            Guid lineId,
            int courseIndex,
            double spanStart,
            double spanEnd,
            double rowStart,
            double rowEnd,
            bool isForward,
            bool fromStart,
            double maxPieceLength,
            double minCutLength,
            CourseLayoutController layoutController)
        {
            if (pieces == null || pieces.Count == 0)
            {
                return;
            }

            // The span must reach the row limit within tolerance; spans ending inside the row
            // never receive a bevel here.
            bool atRowStart = Math.Abs(spanStart - rowStart) <= NodeSnapToleranceMm;
            bool atRowEnd = Math.Abs(spanEnd - rowEnd) <= NodeSnapToleranceMm;

            AngledNodeCutInfo leftCut = null;
            if (atRowStart && layoutController.TryGetAngledNodeCut(lineId, courseIndex, true, out AngledNodeCutInfo leftCandidate) && leftCandidate.NeedsRowBlockBevel)
            {
                leftCut = leftCandidate;
            }

            AngledNodeCutInfo rightCut = null;
            if (atRowEnd && layoutController.TryGetAngledNodeCut(lineId, courseIndex, false, out AngledNodeCutInfo rightCandidate) && rightCandidate.NeedsRowBlockBevel)
            {
                rightCut = rightCandidate;
            }

            if (leftCut == null && rightCut == null)
            {
                return;
            }

            // True when pieces[0] lies at the span's line-coordinate start: a forward step filled
            // from its start, or a reverse step filled from its end. Example: isForward false and
            // fromStart false give true.
            bool firstPieceAtLeft = isForward == fromStart;
            // A single piece has no neighbour to borrow from, so one-piece spans are left as they
            // are.
            if (leftCut != null && pieces.Count >= 2)
            {
                double inset = leftCut.Cut.BevelInsetMm;
                // Both minimums are capped at maxPieceLength, so a large inset can never demand
                // more than one block.
                double minSolid = Math.Min(maxPieceLength, Math.Max(minCutLength, inset + MinimumBeveledSolidExtraMm));
                double minArtificial = Math.Min(maxPieceLength, inset + MinimumBeveledPieceMm);
                EnsureBeveledEndPieceLength(pieces, firstPieceAtLeft, minSolid, minArtificial, maxPieceLength, minCutLength);
            }

            if (rightCut != null && pieces.Count >= 2)
            {
                double inset = rightCut.Cut.BevelInsetMm;
                double minSolid = Math.Min(maxPieceLength, Math.Max(minCutLength, inset + MinimumBeveledSolidExtraMm));
                double minArtificial = Math.Min(maxPieceLength, inset + MinimumBeveledPieceMm);
                EnsureBeveledEndPieceLength(pieces, !firstPieceAtLeft, minSolid, minArtificial, maxPieceLength, minCutLength);
            }

            // SplitSpanIntoPieces works on the span length rounded to whole millimetres, so the
            // sum can miss the exact span by up to 0.5 mm, and the 0.5 mm slack in
            // EnsureBeveledEndPieceLength can add to that. Differences above 0.01 and up to
            // NodeSnapToleranceMm go into one piece, rounded to two decimals; larger ones are
            // left. Example: span 4000.4 with pieces summing 4000 gives 0.4.
            double difference = spanEnd - spanStart - pieces.Sum();
            if (Math.Abs(difference) > 0.01 && Math.Abs(difference) <= NodeSnapToleranceMm)
            {
                // Tells PickRoundingCorrectionIndex whether pieces[0] is the beveled piece, so it
                // may fall back to it.
                bool firstPieceBeveled = firstPieceAtLeft && leftCut != null || !firstPieceAtLeft && rightCut != null;
                int index = PickRoundingCorrectionIndex(pieces, difference, maxPieceLength, firstPieceBeveled);
                pieces[index] = Math.Round(pieces[index] + difference, 2);
            }
        }

        /// <summary>
        /// Makes the end piece at a beveled node at least minSolid long, trying in order: keep it
        /// if long enough; merge it with its neighbour when the sum fits one block; give it exactly
        /// minSolid and the rest to the neighbour; give it minSolid and split the rest of three
        /// pieces into halves; finally give it the most that still leaves the neighbour
        /// minCutLength. Each branch keeps the total of the touched pieces, apart from whole-mm
        /// rounding of halves. Callers need at least two pieces; if no branch fits the list is
        /// unchanged.
        /// </summary>
        private static void EnsureBeveledEndPieceLength(
            List<double> pieces,
            bool atFront,
            double minSolid,
            double minArtificial,
            double maxPieceLength,
            double minCutLength)
        {
            int endIndex = atFront ? 0 : pieces.Count - 1;
            int neighbourIndex = atFront ? 1 : pieces.Count - 2;
            // The 0.5 mm slack on each comparison absorbs sub-millimetre rounding in the lengths.
            if (pieces[endIndex] >= minSolid - 0.5)
            {
                return;
            }

            double combined = pieces[endIndex] + pieces[neighbourIndex];
            // Merging removes the neighbour, so the list shrinks by one; the right-end call in
            // AdjustPiecesForBevelCuts recomputes its indices from the new Count.
            if (combined <= maxPieceLength + 0.5)
            {
                pieces[endIndex] = combined;
                pieces.RemoveAt(neighbourIndex);
                return;
            }

            // Example: end 80, neighbour 1500, maxPieceLength 1500, minSolid 160, minCutLength
            // 100. The sum 1580 is too long to merge, the rest 1420 lies within 99.5..1500.5, so
            // the pair becomes 160 and 1420.
            double rest = combined - minSolid;
            if (rest >= minCutLength - 0.5 && rest <= maxPieceLength + 0.5)
            {
                pieces[endIndex] = minSolid;
                pieces[neighbourIndex] = rest;
                return;
            }

            // Example: end 100, neighbour 1420, third 1500, maxPieceLength 1500, minSolid 1450,
            // minCutLength 100. The pair would leave only 70, so the three become 1450, 785 and
            // 785.
            if (pieces.Count >= 3)
            {
                int thirdIndex = atFront ? 2 : pieces.Count - 3;
                double restOfThree = combined + pieces[thirdIndex] - minSolid;
                if (restOfThree >= 2d * minCutLength - 0.5 && restOfThree <= 2d * maxPieceLength + 0.5)
                {
                    // firstHalf is rounded to whole mm and secondHalf takes the rounded remainder,
                    // so the halves differ by at most 1 mm.
                    double firstHalf = Math.Round(restOfThree / 2d);
                    double secondHalf = Math.Round(restOfThree - firstHalf);
                    if (firstHalf >= minCutLength - 0.5 && secondHalf >= minCutLength - 0.5
                        && firstHalf <= maxPieceLength + 0.5 && secondHalf <= maxPieceLength + 0.5)
                    {
                        pieces[endIndex] = minSolid;
                        pieces[neighbourIndex] = firstHalf;
                        pieces[thirdIndex] = secondHalf;
                        return;
                    }
                }
            }

            // Last resort: the end piece takes everything that still leaves the neighbour
            // minCutLength, raised to minArtificial and capped at maxPieceLength. The neighbour
            // takes the rest only if that is at least MinimumBeveledPieceMm and fits a block.
            // Example: combined 1520, minCutLength 100, minArtificial 85, maxPieceLength 1500
            // gives 1420 and 100.
            double endLength = Math.Min(maxPieceLength, Math.Max(minArtificial, combined - minCutLength));
            double neighbourLength = combined - endLength;
            if (neighbourLength >= MinimumBeveledPieceMm && neighbourLength <= maxPieceLength + 0.5)
            {
                pieces[endIndex] = endLength;
                pieces[neighbourIndex] = neighbourLength;
            }
        }

        /// <summary>
        /// Chooses the piece that absorbs a rounding difference: the first one clearly below a full
        /// block (under maxPieceLength - 1) that stays between MinimumBeveledPieceMm and
        /// maxPieceLength + 0.45 after the change. Otherwise pieces[0] when it is the beveled end,
        /// with a 0.49 upper bound, and failing that the last piece with no range check. Example:
        /// pieces 1500, 1500, 620, maxPieceLength 1500, difference 0.4 picks index 2.
        /// </summary>
        private static int PickRoundingCorrectionIndex(List<double> pieces, double difference, double maxPieceLength, bool firstPieceBeveled)
        {
            for (int i = 0; i < pieces.Count; i++)
            {
                if (pieces[i] < maxPieceLength - 1d
                    && pieces[i] + difference >= MinimumBeveledPieceMm
                    && pieces[i] + difference <= maxPieceLength + 0.45)
                {
                    return i;
                }
            }

            if (firstPieceBeveled && pieces[0] + difference >= MinimumBeveledPieceMm && pieces[0] + difference <= maxPieceLength + 0.49)
            {
                return 0;
            }

            return pieces.Count - 1;
        }

        /// <summary>
        /// Bevels a placed block or lintel whose low end sits on the row start, or high end on the
        /// row end, when that node needs a row-block bevel; a piece reaching both limits gets both
        /// cuts. pieceStart and pieceEnd arrive in step order, hence the min and max. The line
        /// start is the block's left side in a forward step and its right side in a reverse step,
        /// which decides whether LeftEdge or RightEdge becomes FlatCut.
        /// </summary>
        private static void ApplyNodeBevelCuts(
            BlockModel block,
            Guid lineId,
            int courseIndex,
            double pieceStart,
            double pieceEnd,
            double rowStart,
            double rowEnd,
            bool isForward,
            CourseLayoutController layoutController)
        {
            double low = Math.Min(pieceStart, pieceEnd);
            double high = Math.Max(pieceStart, pieceEnd);

            if (Math.Abs(low - rowStart) <= NodeSnapToleranceMm
                && layoutController.TryGetAngledNodeCut(lineId, courseIndex, true, out AngledNodeCutInfo startCut)
                && startCut.NeedsRowBlockBevel)
            {
                bool cutAtLeft = isForward;
                block.ApplyWorldBevelCut(startCut.Cut.CutPointA, startCut.Cut.CutPointB, cutAtLeft);
                if (cutAtLeft)
                {
                    // The left end carries a tenon by default (EdgeTopology.Tenon when no catalog
                    // item says otherwise), so a left cut also sets IsTenonCutOff.
                    block.LeftEdge = EdgeTopology.FlatCut;
                    block.IsTenonCutOff = true;
                }
                else
                {
                    block.RightEdge = EdgeTopology.FlatCut;
                }

                AppendNote(block, CourseLayoutController.FormatAngledCutNote(startCut));
            }

            if (Math.Abs(high - rowEnd) <= NodeSnapToleranceMm
                && layoutController.TryGetAngledNodeCut(lineId, courseIndex, false, out AngledNodeCutInfo endCut)
                && endCut.NeedsRowBlockBevel)
            {
                bool cutAtLeft = !isForward;
                block.ApplyWorldBevelCut(endCut.Cut.CutPointA, endCut.Cut.CutPointB, cutAtLeft);
                if (cutAtLeft)
                {
                    block.LeftEdge = EdgeTopology.FlatCut;
                    block.IsTenonCutOff = true;
                }
                else
                {
                    block.RightEdge = EdgeTopology.FlatCut;
                }

                AppendNote(block, CourseLayoutController.FormatAngledCutNote(endCut));
            }
        }

        /// <summary>
        /// Adds a note to a block, skipping blank notes and notes already contained in the existing
        /// text (case-insensitive), so the same node cut described twice appears once. Further
        /// notes are joined with AppStrings.NoteSeparator.
        /// </summary>
        private static void AppendNote(BlockModel block, string note)
        {
            if (string.IsNullOrWhiteSpace(note))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(block.Note))
            {
                block.Note = note;
                return;
            }

            if (!block.Note.Contains(note, StringComparison.OrdinalIgnoreCase))
            {
                block.Note = block.Note + AppStrings.NoteSeparator() + note;
            }
        }

        /// <summary>
        /// Generates the regular blocks of one course along one line, in the step's walking
        /// direction, and registers each with the layout controller. Per free span it picks a fill
        /// direction, plans piece lengths, takes stock from the warehouse or cuts factory blocks,
        /// sets edges and notes, places the block and applies node bevels. Returns an empty list
        /// when a node is missing or the line is no longer than 0.1 mm.
        /// </summary>
        public static List<BlockModel> GenerateBlocksForLineStep(
            ContourStep step,
            int courseIndex,
            CourseLayoutController layoutController,
            ProjectWarehouse warehouse,
            ProjectDocument project)
        {
            var blocks = new List<BlockModel>();
            LineModel line = step.Line;
            NodeModel startNode = line.StartNode;
            NodeModel endNode = line.EndNode;
            if (startNode == null || endNode == null)
            {
                return blocks;
            }

            // A step walks the line forward when it leaves from the line's start node; otherwise
            // step-relative positions are mirrored along the line.
            bool isForward = step.From.Id == line.StartNodeId;
            BlockCatalogService catalog = BlockCatalogService.Instance;
            // The course role is resolved first, then swapped for a role the catalog offers at
            // this thickness; factory lengths and the reference catalog item come from that
            // available role.
            BlockRole desiredRole = TopRowUBlockMiterResolver.ResolveDesiredCourseRole(line, courseIndex, project);
            BlockRole role = catalog.ResolveAvailableRole(WallBlockSystem.MegaBlock, line.Thickness, desiredRole, BlockShapeType.Regular, 0d);
            List<double> factoryLengths = catalog.GetAvailableFactoryLengthsForWall(WallBlockSystem.MegaBlock, line.Thickness, role, 0d);
            BlockCatalogItem catalogItem = catalog.ResolveCatalogItemForGenerator(WallBlockSystem.MegaBlock, line.Thickness, role, BlockShapeType.Regular, false, 0d);
            // regularLength, the first listed factory length with catalog and constant fallbacks,
            // is the maximum piece length for bevel fixes and the standard length handed to
            // warehouse cuts.
            double regularLength = factoryLengths.Count > 0 ? factoryLengths[0] : catalogItem?.Length ?? ProjectConstants.RegularBlockLength;
            double minCutLength = catalogItem?.MinCutLength ?? ProjectConstants.MinCutLength;
            // Catalog height wins over the line's course height; courses are stacked at that
            // height, so course 3 at 250 mm starts at 750 mm.
            double courseHeight = catalogItem?.Height ?? (line.UnitCourseHeight > 0d ? line.UnitCourseHeight : ProjectConstants.CourseHeight);
            double elevation = courseIndex * courseHeight;

            double dx = endNode.X - startNode.X;
            double dy = endNode.Y - startNode.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            if (length <= 0.1)
            {
                return blocks;
            }

            // Unit vector along the line. The normal (dy, -dx) is it turned a quarter turn
            // clockwise and carries the wall alignment offset regardless of step direction.
            dx /= length;
            dy /= length;
            double normalX = dy;
            double normalY = -dx;
            double alignmentOffset = layoutController.GetWallAlignmentOffset(line);
            double stepDirX = isForward ? dx : -dx;
            double stepDirY = isForward ? dy : -dy;
            // The thickness direction is the step direction turned the same way, so it flips with
            // a reverse step and blocks are always built out to the same side of the walk.
            double thicknessDirX = stepDirY;
            double thicknessDirY = -stepDirX;
            // Rotation in degrees of the step direction; a reverse step along +X gives 180.
            double rotation = Math.Atan2(stepDirY, stepDirX) * 180d / Math.PI;

            // Falls back to one regular block length when the catalog reports no lintel length.
            double maxLintelLength = catalog.GetMaxLintelLengthForWall(WallBlockSystem.MegaBlock, line.Thickness, desiredRole, 0d);
            if (maxLintelLength <= 0d)
            {
                maxLintelLength = regularLength;
            }

            // Widest opening one lintel can bridge while resting LintelSupportOverlap on each
            // side; here wider openings only earn a note on overlapping blocks.
            double maxLintelOpening = Math.Max(0d, maxLintelLength - 2d * ProjectConstants.LintelSupportOverlap);

            (double startOffset, double endOffset) = layoutController.GetNodeOffsets(line.Id, courseIndex);
            bool hasStartOffset = layoutController.HasNodeOffset(line.Id, courseIndex, true);
            bool hasEndOffset = layoutController.HasNodeOffset(line.Id, courseIndex, false);
            bool startButtJoint = layoutController.IsButtJointNode(line.Id, courseIndex, true);
            bool endButtJoint = layoutController.IsButtJointNode(line.Id, courseIndex, false);
            bool startLCorner = layoutController.IsRalmebexLCornerNode(line.Id, courseIndex, true);
            bool endLCorner = layoutController.IsRalmebexLCornerNode(line.Id, courseIndex, false);

            // Free spans are queried with both node offsets zeroed, so they cover the whole line
            // and ClampSpanToRowLimits applies the row limits itself. Only offsets that existed
            // are written back with their butt-joint and corner flags; the others stay at the zero
            // set here.
            layoutController.SetNodeOffset(line.Id, courseIndex, true, 0d, false, false);
            layoutController.SetNodeOffset(line.Id, courseIndex, false, 0d, false, false);
            List<(double, double)> freeSpans = layoutController.GetFreeSpans(line.Id, courseIndex, length, elevation, courseHeight, 0d, 0d);
            if (hasStartOffset)
            {
                layoutController.SetNodeOffset(line.Id, courseIndex, true, startOffset, startButtJoint, startLCorner);
            }

            if (hasEndOffset)
            {
                layoutController.SetNodeOffset(line.Id, courseIndex, false, endOffset, endButtJoint, endLCorner);
            }

            // Spans are visited in step order: lowest start first for a forward step, highest
            // first for a reverse one.
            List<(double, double)> orderedSpans = isForward
                ? freeSpans.OrderBy(span => span.Item1).ToList()
                : freeSpans.OrderByDescending(span => span.Item1).ToList();

            // Row limits in line coordinates; a negative offset extends the row past the node.
            double rowStart = startOffset;
            double rowEnd = length - endOffset;
            // Joint positions of the course below, used to stagger joints; the first course has
            // none.
            List<double> lowerSeams = courseIndex > 0 ? layoutController.GetCourseSeams(line.Id, courseIndex - 1) : new List<double>();

            foreach ((double freeStart, double freeEnd) in orderedSpans)
            {
                (double spanStart, double spanEnd) = ClampSpanToRowLimits(freeStart, freeEnd, rowStart, rowEnd, length);
                double spanLength = spanEnd - spanStart;
                if (spanLength <= 0.1)
                {
                    continue;
                }

                // Flags spans beginning within 10 mm of an opening's far edge or ending within 10
                // mm of its near edge, counting only openings that overlap this course's height
                // band.
                bool startsAfterOpening = false;
                bool endsBeforeOpening = false;
                if (line.Openings != null)
                {
                    foreach (OpeningModel opening in line.Openings)
                    {
                        if (elevation < opening.Elevation + opening.Height && elevation + courseHeight > opening.Elevation)
                        {
                            if (Math.Abs(spanStart - (opening.DistanceFromStart + opening.Width)) < 10d)
                            {
                                startsAfterOpening = true;
                            }

                            if (Math.Abs(spanEnd - opening.DistanceFromStart) < 10d)
                            {
                                endsBeforeOpening = true;
                            }
                        }
                    }
                }

                // Whether the span touches, within NodeSnapToleranceMm, the node where the step
                // begins or ends, expressed in step terms.
                bool reachesStepStart = isForward ? Math.Abs(spanStart - rowStart) <= NodeSnapToleranceMm : Math.Abs(spanEnd - rowEnd) <= NodeSnapToleranceMm;
                bool reachesStepEnd = isForward ? Math.Abs(spanEnd - rowEnd) <= NodeSnapToleranceMm : Math.Abs(spanStart - rowStart) <= NodeSnapToleranceMm;
                bool preferFromStart;
                // Filling starts from the end that touches a node; when both or neither end does,
                // the warehouse's lock-balance answer decides.
                if (reachesStepStart && !reachesStepEnd)
                {
                    preferFromStart = true;
                }
                else if (!reachesStepStart && reachesStepEnd)
                {
                    preferFromStart = false;
                }
                else
                {
                    preferFromStart = !warehouse.ShouldPreferReverseSpanForLockBalance(line.Thickness, courseHeight, courseIndex, role);
                }

                // Only seams lying inside the span by more than 1 mm are passed to the planner.
                List<double> spanSeams = courseIndex > 0
                    ? lowerSeams.Where(seam => seam > spanStart + 1d && seam < spanEnd - 1d).ToList()
                    : new List<double>();

                bool fromStart;
                List<double> pieces;
                // U-belt rows first try the mitered planner, which also supplies fromStart and
                // pieces. Other rows, or a failed attempt, use the seam-aware split followed by
                // the bevel length fix, which runs only on this path.
                if (!(role == BlockRole.UShapeBelt
                      && TopRowUBlockMiterResolver.TryPlanTopRowMiteredUSpan(
                          line.Id,
                          courseIndex,
                          spanStart,
                          spanEnd,
                          rowStart,
                          rowEnd,
                          isForward,
                          spanSeams,
                          factoryLengths,
                          regularLength,
                          minCutLength,
                          layoutController,
                          SplitSpanIntoPieces,
                          out fromStart,
                          out pieces)))
                {
                    (fromStart, pieces) = SplitSpanIntoPieces(spanStart, spanEnd, isForward, preferFromStart, spanSeams, factoryLengths, minCutLength);
                    AdjustPiecesForBevelCuts(pieces, line.Id, courseIndex, spanStart, spanEnd, rowStart, rowEnd, isForward, fromStart, regularLength, minCutLength, layoutController);
                }

                // Running length of pieces already placed, measured from the span's fill origin.
                double filled = 0d;
                for (int pieceIndex = 0; pieceIndex < pieces.Count; pieceIndex++)
                {
                    double pieceLength = pieces[pieceIndex];
                    // Pieces of 0.1 mm or less are skipped and add nothing to filled.
                    if (pieceLength <= 0.1)
                    {
                        continue;
                    }

                    bool isFirst = pieceIndex == 0;
                    bool isLast = pieceIndex == pieces.Count - 1;
                    // Stock and catalog lookups use whole millimetres, while the block keeps the
                    // exact pieceLength.
                    double roundedLength = Math.Round(pieceLength);
                    (BlockCatalogItem smallestItem, double pieceFactoryLength) = catalog.ResolveSmallestRegularCatalogItem(WallBlockSystem.MegaBlock, line.Thickness, role, roundedLength, 0d);
                    BlockCatalogItem item = smallestItem ?? catalogItem;
                    bool needsCut = roundedLength < pieceFactoryLength - 0.5;
                    string note = null;
                    bool tenonCut = false;
                    Guid? warehouseItemId = null;
                    EdgeTopology leftEdge = item?.LeftEdge ?? EdgeTopology.Tenon;
                    EdgeTopology rightEdge = item?.RightEdge ?? EdgeTopology.Groove;
                    Guid blockId = Guid.NewGuid();
                    // The piece on the opening side: the last piece of a fill from the start when
                    // the span ends at an opening, or the first piece of a fill from the end when
                    // the span starts after one.
                    bool adjoinsOpening = fromStart && isLast && endsBeforeOpening || !fromStart && isFirst && startsAfterOpening;

                    // A user-supplied warehouse block is tried for every piece, before any cut or
                    // stock decision.
                    WarehouseItem userBlock = warehouse.TryTakeUserCatalogBlock(
                        roundedLength,
                        line.Thickness,
                        courseHeight,
                        WallBlockSystem.MegaBlock,
                        role,
                        BlockShapeType.Regular,
                        false,
                        courseIndex,
                        line.Id,
                        item?.AllowOnSiteCutting ?? true);

                    if (userBlock != null)
                    {
                        warehouseItemId = userBlock.Id;
                        // Remainders under 1 mm count as a whole block; remainders of at least
                        // minCutLength return to the warehouse as offcuts tied to this block's id.
                        double remainder = Math.Round(userBlock.Length - roundedLength);
                        string sourceName = userBlock.SourceBlockName;
                        if (remainder >= 1d)
                        {
                            if (adjoinsOpening)
                            {
                                // Beside an opening the left end is cut, so the tenon is lost and
                                // the block's right edge stays.
                                note = $"{AppStrings.WarehouseBlockPrefix()}{sourceName}{AppStrings.OpeningTrimMiddle()}{remainder.ToString(AppStrings.LengthFormat())}{AppStrings.RemainderSuffix()}";
                                tenonCut = true;
                                leftEdge = EdgeTopology.FlatCut;
                                rightEdge = userBlock.RightEdge;
                                if (remainder >= minCutLength)
                                {
                                    warehouse.AddDynamicOffcut(remainder, line.Thickness, courseIndex, EdgeTopology.FlatCut, userBlock.RightEdge, line.Id, AppStrings.RowOffcutSource(), WallBlockSystem.MegaBlock, courseHeight, sourceName, AppStrings.NoDetail(), role, AppStrings.NoDetail(), blockId);
                                }
                            }
                            else
                            {
                                // A fill from the start keeps the left edge and cuts the right; a
                                // fill from the end cuts the left end and its tenon. The offcut
                                // gets the opposite pair: the cut face plus the edge the placed
                                // block lost.
                                string side = fromStart ? AppStrings.ForwardCutSide() : AppStrings.ReverseCutSide();
                                note = $"{AppStrings.WarehouseBlockPrefix()}{sourceName}{AppStrings.RemainderMiddle()}{remainder.ToString(AppStrings.LengthFormat())}{AppStrings.SideMiddle()}{side}{AppStrings.ClosingBracket()}";
                                if (!fromStart)
                                {
                                    tenonCut = true;
                                }

                                leftEdge = fromStart ? userBlock.LeftEdge : EdgeTopology.FlatCut;
                                rightEdge = fromStart ? EdgeTopology.FlatCut : userBlock.RightEdge;
                                if (remainder >= minCutLength)
                                {
                                    EdgeTopology offcutLeft = fromStart ? EdgeTopology.FlatCut : userBlock.LeftEdge;
                                    EdgeTopology offcutRight = fromStart ? userBlock.RightEdge : EdgeTopology.FlatCut;
                                    warehouse.AddDynamicOffcut(remainder, line.Thickness, courseIndex, offcutLeft, offcutRight, line.Id, AppStrings.RowOffcutSource(), WallBlockSystem.MegaBlock, courseHeight, sourceName, AppStrings.NoDetail(), role, AppStrings.NoDetail(), blockId);
                                }
                            }
                        }
                        else
                        {
                            note = AppStrings.WholeWarehouseBlockPrefix() + sourceName + AppStrings.ClosingBracket();
                            leftEdge = userBlock.LeftEdge;
                            rightEdge = userBlock.RightEdge;
                        }
                    }
                    else if (needsCut)
                    {
                        // For a fill from the end in a multi-piece span not beside an opening,
                        // reused stock must have a grooved right end. Other stock is put back as
                        // available with its usage cleared, and the piece is cut from a factory
                        // block instead.
                        bool requireGrooveEnd = !fromStart && !adjoinsOpening && pieces.Count > 1;
                        WarehouseItem stock = warehouse.TryTakeForOpening(
                            roundedLength,
                            regularLength,
                            line.Thickness,
                            courseIndex,
                            adjoinsOpening,
                            line.Id,
                            WallBlockSystem.MegaBlock,
                            courseHeight,
                            role,
                            fromStart && !adjoinsOpening);

                        if (stock != null && requireGrooveEnd && stock.RightEdge != EdgeTopology.Groove)
                        {
                            stock.Status = WarehouseItemStatus.Available;
                            stock.UsedInCourseIndex = null;
                            stock.UsedInLineId = null;
                            stock = null;
                        }

                        if (stock != null)
                        {
                            warehouseItemId = stock.Id;
                            double stockRemainder = Math.Round(stock.Length - roundedLength);
                            string description = stock.SourceInfo?.Description ?? AppStrings.DefaultStockDescription();
                            note = stockRemainder >= 1d
                                ? $"{description}{AppStrings.RemainderMiddle()}{stockRemainder.ToString(AppStrings.LengthFormat())}{AppStrings.RemainderSuffix()}"
                                : description + AppStrings.WholePieceSuffix();
                            // The left end is cut, keeping the stock's right edge, beside
                            // openings, in fills from the end, or when the stock already has a
                            // flat left end and a grooved right; otherwise the right end is cut.
                            // tenonCut follows whether the left end ends up flat.
                            bool keepRightEdge = adjoinsOpening || !fromStart || stock.LeftEdge == EdgeTopology.FlatCut && stock.RightEdge == EdgeTopology.Groove;
                            if (stockRemainder >= 1d)
                            {
                                leftEdge = keepRightEdge ? EdgeTopology.FlatCut : stock.LeftEdge;
                                rightEdge = keepRightEdge ? stock.RightEdge : EdgeTopology.FlatCut;
                                tenonCut = leftEdge == EdgeTopology.FlatCut;
                                if (stockRemainder >= minCutLength)
                                {
                                    EdgeTopology offcutLeft = keepRightEdge ? stock.LeftEdge : EdgeTopology.FlatCut;
                                    EdgeTopology offcutRight = keepRightEdge ? EdgeTopology.FlatCut : stock.RightEdge;
                                    warehouse.AddDynamicOffcut(stockRemainder, line.Thickness, courseIndex, offcutLeft, offcutRight, line.Id, AppStrings.OpeningOffcutSource(), WallBlockSystem.MegaBlock, courseHeight, stock.SourceBlockName, AppStrings.NoDetail(), role, AppStrings.NoDetail(), blockId);
                                }
                            }
                            else
                            {
                                // Stock used whole keeps its right edge; its left edge becomes
                                // flat beside openings or in fills from the end.
                                leftEdge = adjoinsOpening || !fromStart ? EdgeTopology.FlatCut : stock.LeftEdge;
                                rightEdge = stock.RightEdge;
                                tenonCut = leftEdge == EdgeTopology.FlatCut;
                            }
                        }
                        else if (adjoinsOpening)
                        {
                            // No stock: a factory block of pieceFactoryLength is cut at its left
                            // end beside the opening. An offcut of at least minCutLength goes to
                            // the warehouse with a flat left and grooved right end. Example:
                            // factory 1500 and piece 1170 leave a 330 offcut.
                            double offcutLength = Math.Round(pieceFactoryLength - roundedLength);
                            note = $"{AppStrings.OpeningCutPrefix()}{pieceFactoryLength.ToString(AppStrings.LengthFormat())}{AppStrings.OpeningCutMiddle()}{offcutLength.ToString(AppStrings.LengthFormat())}{AppStrings.RemainderSuffix()}";
                            tenonCut = true;
                            leftEdge = EdgeTopology.FlatCut;
                            if (offcutLength >= minCutLength)
                            {
                                string source = role == BlockRole.UShapeBelt ? AppStrings.UBeltOffcutSource() : AppStrings.OpeningTrimOffcutSource();
                                warehouse.AddDynamicOffcut(offcutLength, line.Thickness, courseIndex, EdgeTopology.FlatCut, EdgeTopology.Groove, line.Id, source, WallBlockSystem.MegaBlock, courseHeight, AppStrings.FactoryBlockName(), AppStrings.NoDetail(), role, AppStrings.NoDetail(), blockId);
                            }
                        }
                        else
                        {
                            // Ordinary factory cut: the cut side follows the fill direction as for
                            // warehouse blocks, and an offcut under 1 mm leaves the block
                            // unmarked.
                            double offcutLength = Math.Round(pieceFactoryLength - roundedLength);
                            if (offcutLength >= 1d)
                            {
                                string sideSuffix = fromStart ? AppStrings.CutRightSuffix() : AppStrings.CutLeftSuffix();
                                note = $"{AppStrings.CutBlockPrefix()}{pieceFactoryLength.ToString(AppStrings.LengthFormat())}{AppStrings.CutBlockMiddle()}{offcutLength.ToString(AppStrings.LengthFormat())}{sideSuffix}";
                                if (!fromStart)
                                {
                                    tenonCut = true;
                                }

                                leftEdge = fromStart ? item?.LeftEdge ?? EdgeTopology.Tenon : EdgeTopology.FlatCut;
                                rightEdge = fromStart ? EdgeTopology.FlatCut : item?.RightEdge ?? EdgeTopology.Groove;
                                if (offcutLength >= minCutLength)
                                {
                                    EdgeTopology offcutLeft = fromStart ? EdgeTopology.FlatCut : EdgeTopology.Tenon;
                                    EdgeTopology offcutRight = fromStart ? EdgeTopology.Groove : EdgeTopology.FlatCut;
                                    string source = role == BlockRole.UShapeBelt ? AppStrings.UBeltOffcutSource() : AppStrings.RowEndOffcutSource();
                                    warehouse.AddDynamicOffcut(offcutLength, line.Thickness, courseIndex, offcutLeft, offcutRight, line.Id, source, WallBlockSystem.MegaBlock, courseHeight, AppStrings.FactoryBlockName(), AppStrings.NoDetail(), role, AppStrings.NoDetail(), blockId);
                                }
                            }
                        }
                    }

                    // Offset of the piece from the span's step-start end: a fill from the start
                    // stacks pieces from there, a fill from the end stacks them back from the far
                    // end. Example: span 3000 filled from the end, first piece 1500, offset 1500.
                    double offsetInSpan = fromStart ? filled : spanLength - filled - pieceLength;
                    // pieceStart and pieceEnd are line coordinates in step order, so in a reverse
                    // step pieceEnd is the smaller.
                    double pieceStart = isForward ? spanStart + offsetInSpan : spanEnd - offsetInSpan;
                    double pieceEnd = isForward ? pieceStart + pieceLength : pieceStart - pieceLength;
                    bool hasOpeningOverlap = layoutController.HasPartialOpeningOverlap(line.Id, pieceStart, pieceEnd, elevation, courseHeight);
                    // The block origin is the piece's step-start end on the line axis, moved by
                    // the alignment offset along the normal and then half the wall thickness
                    // across the wall.
                    var axisPoint = new Point(startNode.X + dx * pieceStart, startNode.Y + dy * pieceStart);
                    var alignedPoint = new Point(axisPoint.X + normalX * alignmentOffset, axisPoint.Y + normalY * alignmentOffset);
                    var centerPoint = new Point(
                        alignedPoint.X + thicknessDirX * (line.Thickness / 2d),
                        alignedPoint.Y + thicknessDirY * (line.Thickness / 2d));

                    double stepStartOffset = isForward ? startOffset : endOffset;
                    double stepEndOffset = isForward ? endOffset : startOffset;
                    bool stepStartButt = isForward ? startButtJoint : endButtJoint;
                    bool stepEndButt = isForward ? endButtJoint : startButtJoint;
                    // Ends with a pending row bevel are never treated as corners here.
                    bool stepStartPendingBevel = layoutController.HasPendingRowBevel(line.Id, courseIndex, isForward);
                    bool stepEndPendingBevel = layoutController.HasPendingRowBevel(line.Id, courseIndex, !isForward);
                    bool pieceAtStepStart = fromStart ? isFirst : isLast;
                    bool pieceAtStepEnd = fromStart ? isLast : isFirst;
                    // A step end counts as a corner when it is a butt joint, or when its node
                    // offset is at most thickness + 10 mm and the node is a tee with this line as
                    // the stem.
                    bool stepStartCorner = !stepStartPendingBevel
                        && (stepStartButt || stepStartOffset <= line.Thickness + 10d && IsTeeJunctionNode(step.From.Id, line, project, dx, dy));
                    bool stepEndCorner = !stepEndPendingBevel
                        && (stepEndButt || stepEndOffset <= line.Thickness + 10d && IsTeeJunctionNode(step.To.Id, line, project, dx, dy));

                    // The piece at a corner step start loses its tenon and gets a flat left edge;
                    // a corner step end only adds a note.
                    if (pieceAtStepStart && reachesStepStart && stepStartCorner)
                    {
                        tenonCut = true;
                        leftEdge = EdgeTopology.FlatCut;
                        note = string.IsNullOrEmpty(note) ? AppStrings.StartCornerNote() : note + AppStrings.StartCornerNoteAppend();
                    }

                    if (pieceAtStepEnd && reachesStepEnd && stepEndCorner)
                    {
                        note = string.IsNullOrEmpty(note) ? AppStrings.EndCornerNote() : note + AppStrings.EndCornerNoteAppend();
                    }

                    if (hasOpeningOverlap)
                    {
                        note = string.IsNullOrEmpty(note) ? AppStrings.OpeningCutoutNote() : note + AppStrings.OpeningCutoutNoteAppend();
                    }

                    // When layout over wide openings is allowed, a piece overlapping by more than
                    // 1 mm an opening wider than maxLintelOpening, whose top lies at or inside
                    // this course, gets the wide-opening note once; the loop stops at the first
                    // such opening.
                    if (ProjectConstants.AllowLayoutOverWideOpenings && line.Openings != null)
                    {
                        double low = Math.Min(pieceStart, pieceEnd);
                        double high = Math.Max(pieceStart, pieceEnd);
                        double courseBottom = elevation;
                        double courseTop = courseBottom + courseHeight;
                        foreach (OpeningModel opening in line.Openings)
                        {
                            if (opening.Width <= maxLintelOpening + 0.1)
                            {
                                continue;
                            }

                            double openingTop = opening.Elevation + opening.Height;
                            bool topAtCourseBottom = Math.Abs(openingTop - courseBottom) < 1d;
                            bool topInsideCourse = openingTop > courseBottom + 1d && openingTop < courseTop - 1d;
                            if (!topAtCourseBottom && !topInsideCourse)
                            {
                                continue;
                            }

                            double openingStart = opening.DistanceFromStart;
                            double openingEnd = opening.DistanceFromStart + opening.Width;
                            if (high > openingStart + 1d && low < openingEnd - 1d)
                            {
                                if (string.IsNullOrEmpty(note))
                                {
                                    note = AppStrings.WideOpeningNote();
                                    break;
                                }

                                if (note.Contains(AppStrings.WideOpeningNote(), StringComparison.OrdinalIgnoreCase))
                                {
                                    break;
                                }

                                note += AppStrings.WideOpeningNoteAppend();
                                break;
                            }
                        }
                    }

                    // Recorded factory length: the user block's own length, the piece length when
                    // warehouse stock was reused, otherwise the catalog factory length.
                    double blockFactoryLength = userBlock != null ? userBlock.Length : warehouseItemId.HasValue ? pieceLength : pieceFactoryLength;
                    var block = new BlockModel
                    {
                        Id = blockId,
                        CatalogItemId = userBlock?.OriginUiItem?.CatalogItemId ?? item?.Id,
                        CustomMarkPrefix = userBlock?.OriginUiItem?.MarkPrefix ?? item?.MarkPrefix,
                        ParentLineId = line.Id,
                        CourseIndex = courseIndex,
                        Length = pieceLength,
                        Width = line.Thickness,
                        Height = courseHeight,
                        FactoryLength = blockFactoryLength,
                        Role = role,
                        Shape = BlockShapeType.Regular,
                        Position = new Point3D(centerPoint.X, centerPoint.Y, elevation),
                        RotationZ = rotation,
                        Note = note,
                        HasOpeningCutout = hasOpeningOverlap,
                        IsTenonCutOff = tenonCut,
                        LeftEdge = leftEdge,
                        RightEdge = rightEdge,
                        WarehouseItemId = warehouseItemId,
                        IsOffcut = warehouseItemId.HasValue
                    };

                    // Node bevels run after the block is built so they can replace edges and
                    // append to the note; each block is then registered with the controller.
                    ApplyNodeBevelCuts(block, line.Id, courseIndex, pieceStart, pieceEnd, rowStart, rowEnd, isForward, layoutController);
                    blocks.Add(block);
                    layoutController.RegisterBlock(block);
                    filled += pieceLength;
                }
            }

            return blocks;
        }

        /// <summary>
        /// Places lintels for each opening whose top is at the bottom of this course or inside it,
        /// and registers each lintel's extent, or a too-wide opening's extent, as occupied with the
        /// controller. A lintel is sized from the catalog, centred on the opening, kept inside the
        /// row, adjusted for node bevels and split into strands across the wall. Returns an empty
        /// list when nodes or openings are missing or the line has no length.
        /// </summary>
        public static List<BlockModel> GenerateLintelsForLineStep(
            ContourStep step,
            int courseIndex,
            CourseLayoutController layoutController,
            List<BlockModel> existingBlocks = null,
            ProjectWarehouse warehouse = null)
        {
            var lintels = new List<BlockModel>();
            LineModel line = step.Line;
            NodeModel startNode = line.StartNode;
            NodeModel endNode = line.EndNode;
            if (startNode == null || endNode == null)
            {
                return lintels;
            }

            if (line.Openings == null || line.Openings.Count == 0)
            {
                return lintels;
            }

            // The top course (index CourseCount - 1 or above) uses the resolved course role; lower
            // courses use BlockRole.Lintel.
            bool isTopCourse = courseIndex >= line.CourseCount - 1;
            BlockRole role = isTopCourse
                ? TopRowUBlockMiterResolver.ResolveDesiredCourseRole(line, courseIndex, layoutController.Project)
                : BlockRole.Lintel;
            BlockCatalogService catalog = BlockCatalogService.Instance;
            // Without active catalog items, constants replace catalog values and qualifying
            // openings still get a lintel.
            bool hasCatalog = catalog.GetActiveItems().Any();
            double courseHeight = line.UnitCourseHeight > 0d ? line.UnitCourseHeight : ProjectConstants.CourseHeight;
            double elevation = courseIndex * courseHeight;
            bool isForward = step.From.Id == line.StartNodeId;

            double dx = endNode.X - startNode.X;
            double dy = endNode.Y - startNode.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            if (length <= 0.1)
            {
                return lintels;
            }

            dx /= length;
            dy /= length;
            double normalX = dy;
            double normalY = -dx;
            double alignmentOffset = layoutController.GetWallAlignmentOffset(line);
            double stepDirX = isForward ? dx : -dx;
            double stepDirY = isForward ? dy : -dy;
            double thicknessDirX = stepDirY;
            double thicknessDirY = -stepDirX;
            double rotation = Math.Atan2(stepDirY, stepDirX) * 180d / Math.PI;

            (double startOffset, double endOffset) = layoutController.GetNodeOffsets(line.Id, courseIndex);
            double rowStart = startOffset;
            double rowEnd = length - endOffset;
            double support = ProjectConstants.LintelSupportOverlap;
            double maxLintelLength = hasCatalog
                ? catalog.GetMaxLintelLengthForWall(WallBlockSystem.MegaBlock, line.Thickness, role, 0d)
                : ProjectConstants.RegularBlockLength;
            double maxLintelOpening = Math.Max(0d, maxLintelLength - 2d * support);

            foreach (OpeningModel opening in line.Openings)
            {
                double courseBottom = elevation;
                double courseTop = courseBottom + courseHeight;
                double openingTop = opening.Elevation + opening.Height;
                bool topAtCourseBottom = Math.Abs(openingTop - courseBottom) < 1d;
                bool topInsideCourse = openingTop > courseBottom + 1d && openingTop < courseTop - 1d;
                // courseAboveOpening holds for each course starting at or above the opening top,
                // so a too-wide opening reserves its width in all of them, not only the course at
                // its top.
                bool courseAboveOpening = courseBottom >= openingTop - 1d;

                // Openings wider than maxLintelOpening get no lintel; unless layout over them is
                // allowed, their width, clipped to the row, is registered as occupied.
                if (opening.Width > maxLintelOpening + 0.1)
                {
                    if (!ProjectConstants.AllowLayoutOverWideOpenings && (topAtCourseBottom || topInsideCourse || courseAboveOpening))
                    {
                        double occupiedStart = Math.Max(rowStart, opening.DistanceFromStart);
                        double occupiedEnd = Math.Min(rowEnd, opening.DistanceFromStart + opening.Width);
                        if (occupiedEnd > occupiedStart)
                        {
                            layoutController.RegisterOccupiedSpan(line.Id, courseIndex, occupiedStart, occupiedEnd);
                        }
                    }

                    continue;
                }

                if (!topAtCourseBottom && !topInsideCourse)
                {
                    continue;
                }

                // Required span: the opening plus LintelSupportOverlap on each side, clipped to
                // the row. Example: opening at 900, width 1200, support 150 gives 750..2250.
                double supportStart = opening.DistanceFromStart - support;
                double supportEnd = opening.DistanceFromStart + opening.Width + support;
                double requiredStart = Math.Max(rowStart, supportStart);
                double requiredEnd = Math.Min(rowEnd, supportEnd);
                // The catalog request is never shortened by row clipping: it is at least the width
                // plus both supports.
                double requiredLength = Math.Max(opening.Width + 2d * support, requiredEnd - requiredStart);
                LintelCatalogSelection? selection = catalog.SelectBestLintelForOpening(WallBlockSystem.MegaBlock, line.Thickness, role, requiredLength, 0d);
                if (hasCatalog && !selection.HasValue)
                {
                    continue;
                }

                BlockCatalogItem item = selection?.Item;
                int strandCount = selection?.StrandCount ?? 1;
                double factoryLength = selection?.SelectedFactoryLength ?? ProjectConstants.RegularBlockLength;
                double minCutLength = item?.MinCutLength ?? ProjectConstants.MinCutLength;
                // The lintel is at least the clipped required span and at least the selected
                // factory length, so longer stock is placed uncut where it fits.
                double lintelLength = Math.Max(requiredEnd - requiredStart, factoryLength);
                double grid = Math.Max(5d, ProjectConstants.GridStep);
                // Centred on the opening, snapped to a grid of at least 5 mm, then pushed inside
                // the row, the end side last. Example: opening centre 1500, lintel 1800, grid 10
                // gives 600..2400.
                double centeredStart = opening.DistanceFromStart + opening.Width / 2d - lintelLength / 2d;
                centeredStart = Math.Round(centeredStart / grid) * grid;
                double centeredEnd = centeredStart + lintelLength;
                if (centeredStart < rowStart)
                {
                    centeredStart = rowStart;
                    centeredEnd = centeredStart + lintelLength;
                }

                if (centeredEnd > rowEnd)
                {
                    centeredEnd = rowEnd;
                    centeredStart = centeredEnd - lintelLength;
                }

                double lintelStart;
                double lintelEnd;
                // The centred span is used if it covers the required span inside the row;
                // otherwise it is clamped to the row and each end is stretched to the required
                // span.
                if (centeredStart <= requiredStart && centeredEnd >= requiredEnd && centeredStart >= rowStart && centeredEnd <= rowEnd)
                {
                    lintelStart = centeredStart;
                    lintelEnd = centeredEnd;
                }
                else
                {
                    lintelStart = Math.Max(rowStart, centeredStart);
                    lintelEnd = Math.Min(rowEnd, centeredEnd);
                    if (lintelStart > requiredStart)
                    {
                        lintelStart = requiredStart;
                    }

                    if (lintelEnd < requiredEnd)
                    {
                        lintelEnd = requiredEnd;
                    }
                }

                // Top-row U belts get the miter-corner adjustment; all other lintels get the
                // bevel-gap adjustment.
                if (isTopCourse && role == BlockRole.UShapeBelt)
                {
                    TopRowUBlockMiterResolver.AdjustTopRowULintelNearMiterCorners(ref lintelStart, ref lintelEnd, opening, support, rowStart, rowEnd, factoryLength, maxLintelLength, line.Id, courseIndex, layoutController);
                }
                else
                {
                    AdjustLintelForBevelCuts(ref lintelStart, ref lintelEnd, requiredStart, requiredEnd, rowStart, rowEnd, factoryLength, maxLintelLength, minCutLength, line.Id, courseIndex, layoutController);
                }

                // Beveled ends keep two decimals so the lintel ends exactly on the node limit;
                // other lintels are rounded to whole millimetres.
                double placedLength = HasBevelAtLintelEnds(line.Id, courseIndex, lintelStart, lintelEnd, rowStart, rowEnd, layoutController)
                    ? Math.Round(lintelEnd - lintelStart, 2)
                    : Math.Round(lintelEnd - lintelStart);
                if (placedLength <= 0.1)
                {
                    continue;
                }

                // A lintel stretched past its factory length by more than 0.5 mm is reselected for
                // the placed length; without a match the earlier selection stays.
                if (hasCatalog && placedLength > factoryLength + 0.5)
                {
                    LintelCatalogSelection? longerSelection = catalog.SelectBestLintelForOpening(WallBlockSystem.MegaBlock, line.Thickness, role, placedLength, 0d);
                    if (longerSelection.HasValue)
                    {
                        LintelCatalogSelection chosen = longerSelection.GetValueOrDefault();
                        item = chosen.Item;
                        strandCount = chosen.StrandCount;
                        factoryLength = chosen.SelectedFactoryLength;
                    }
                }

                BlockRole lintelRole = item?.Role ?? role;
                // Each strand runs the full length and takes an equal share of the thickness.
                double strandWidth = line.Thickness / strandCount;
                double lintelHeight = item != null && item.Height > 0d ? item.Height : courseHeight;
                // fromPosition is the lintel end at the step start, so placement and overlap
                // checks run in step order like the row blocks.
                double fromPosition = isForward ? lintelStart : lintelEnd;
                double toPosition = isForward ? fromPosition + placedLength : fromPosition - placedLength;
                bool hasOpeningOverlap = layoutController.HasPartialOpeningOverlap(line.Id, fromPosition, toPosition, elevation, courseHeight);
                var axisPoint = new Point(startNode.X + dx * fromPosition, startNode.Y + dy * fromPosition);
                var alignedPoint = new Point(axisPoint.X + normalX * alignmentOffset, axisPoint.Y + normalY * alignmentOffset);

                // Each strand is a separate block and draws its own warehouse item.
                for (int strand = 0; strand < strandCount; strand++)
                {
                    Guid? warehouseItemId = null;
                    WarehouseItem userBlock = warehouse?.TryTakeUserCatalogBlock(
                        placedLength,
                        strandWidth,
                        lintelHeight,
                        WallBlockSystem.MegaBlock,
                        lintelRole,
                        BlockShapeType.Regular,
                        true,
                        courseIndex,
                        line.Id,
                        item?.AllowOnSiteCutting ?? true);
                    // Without a user block the source is the selected factory length; a remainder
                    // of 1 mm or more marks the strand as cut.
                    double sourceLength = userBlock != null ? userBlock.Length : factoryLength;
                    double remainder = Math.Round(sourceLength - placedLength);
                    bool isCut = remainder >= 1d;
                    var notes = new List<string>();

                    if (strandCount > 1)
                    {
                        notes.Add($"{AppStrings.StrandPrefix()}{strand + 1}{AppStrings.StrandOf()}{strandCount}{AppStrings.StrandSuffix()}");
                    }

                    if (userBlock != null)
                    {
                        warehouseItemId = userBlock.Id;
                        notes.Add(!isCut
                            ? AppStrings.WholeWarehouseBlockPrefix() + userBlock.SourceBlockName + AppStrings.ClosingBracket()
                            : $"{AppStrings.LintelWarehousePrefix()}{userBlock.SourceBlockName}{AppStrings.LintelWarehouseMiddle()}{remainder.ToString(AppStrings.LengthFormat())}{AppStrings.RemainderSuffix()}");
                    }
                    else if (isCut)
                    {
                        notes.Add($"{AppStrings.LintelTrimPrefix()}{remainder.ToString(AppStrings.LengthFormat())}{AppStrings.LintelTrimSuffix()}");
                    }

                    if (hasOpeningOverlap)
                    {
                        notes.Add(AppStrings.OpeningCutoutNote());
                    }

                    // Strand 0 sits half the thickness out, like a row block; each further strand
                    // moves one strand width back toward the aligned line. Example: thickness 300,
                    // two strands: widths 150, offsets 150 and 0.
                    double strandOffset = line.Thickness / 2d - strand * strandWidth;
                    var strandPoint = new Point(alignedPoint.X + thicknessDirX * strandOffset, alignedPoint.Y + thicknessDirY * strandOffset);
                    EdgeTopology leftEdge = userBlock?.LeftEdge ?? item?.LeftEdge ?? EdgeTopology.Tenon;
                    EdgeTopology rightEdge = userBlock?.RightEdge ?? item?.RightEdge ?? EdgeTopology.Groove;

                    // A cut lintel is flat at both ends and tenon-less; its remainder is recorded
                    // only in the note.
                    var lintel = new BlockModel
                    {
                        CatalogItemId = userBlock?.OriginUiItem?.CatalogItemId ?? item?.Id,
                        CustomMarkPrefix = userBlock?.OriginUiItem?.MarkPrefix ?? item?.MarkPrefix,
                        ParentLineId = line.Id,
                        CourseIndex = courseIndex,
                        Length = placedLength,
                        Width = strandWidth,
                        Height = lintelHeight,
                        FactoryLength = sourceLength,
                        Role = lintelRole,
                        Shape = BlockShapeType.Regular,
                        Position = new Point3D(strandPoint.X, strandPoint.Y, elevation),
                        RotationZ = rotation,
                        Note = notes.Count > 0 ? string.Join(AppStrings.NoteSeparator(), notes) : null,
                        IsReinforced = true,
                        IsTenonCutOff = isCut,
                        HasOpeningCutout = hasOpeningOverlap,
                        LeftEdge = isCut ? EdgeTopology.FlatCut : leftEdge,
                        RightEdge = isCut ? EdgeTopology.FlatCut : rightEdge,
                        WarehouseItemId = warehouseItemId,
                        IsOffcut = warehouseItemId.HasValue
                    };

                    ApplyNodeBevelCuts(lintel, line.Id, courseIndex, fromPosition, toPosition, rowStart, rowEnd, isForward, layoutController);
                    lintels.Add(lintel);
                    // Only the first strand is registered with the controller; all strands are
                    // returned.
                    if (strand == 0)
                    {
                        layoutController.RegisterBlock(lintel);
                    }
                }

                // The occupied span uses the unrounded lintelStart and lintelEnd.
                layoutController.RegisterOccupiedSpan(line.Id, courseIndex, lintelStart, lintelEnd);
            }

            return lintels;
        }

        /// <summary>
        /// Splits a span into whole-millimetre pieces by planning a fill from each end and keeping
        /// the preferred direction unless the other costs more than 1 less. Spans no longer than
        /// minCutLength + 0.5, or with no factory lengths, become one piece. Returns the chosen
        /// fill direction and the pieces listed from that origin.
        /// </summary>
        private static (bool, List<double>) SplitSpanIntoPieces(
            double spanStart,
            double spanEnd,
            bool isForward,
            bool preferFromStart,
            List<double> lowerSeams,
            List<double> factoryLengths,
            double minCutLength)
        {
            double spanLength = Math.Round(spanEnd - spanStart);
            if (spanLength <= minCutLength + 0.5 || factoryLengths.Count == 0)
            {
                return (preferFromStart, new List<double> { spanLength });
            }

            double seamOverlap = ProjectConstants.MinimumSeamOverlap;
            (double preferredCost, List<double> preferredPieces) = PlanSpanFill(spanStart, spanEnd, spanLength, isForward, preferFromStart, lowerSeams, factoryLengths, minCutLength, seamOverlap);
            (double reverseCost, List<double> reversePieces) = PlanSpanFill(spanStart, spanEnd, spanLength, isForward, !preferFromStart, lowerSeams, factoryLengths, minCutLength, seamOverlap);
            if (reverseCost + 1d < preferredCost)
            {
                return (!preferFromStart, reversePieces);
            }

            return (preferFromStart, preferredPieces);
        }

        /// <summary>
        /// Sets up a fresh planner for one fill direction. MeasureFromSpanStart is true when pieces
        /// are laid from the span's line-coordinate start, which maps offsets to seam positions.
        /// </summary>
        private static (double, List<double>) PlanSpanFill(
            double spanStart,
            double spanEnd,
            double spanLength,
            bool isForward,
            bool fromStart,
            List<double> lowerSeams,
            List<double> factoryLengths,
            double minCutLength,
            double seamOverlap)
        {
            var planner = new SpanFillPlanner
            {
                MinCutLength = minCutLength,
                SpanStart = spanStart,
                SpanEnd = spanEnd,
                LowerSeams = lowerSeams,
                SeamOverlap = seamOverlap,
                FactoryLengths = factoryLengths,
                MeasureFromSpanStart = isForward == fromStart,
                TotalLength = (int)Math.Round(spanLength)
            };
            // PrimaryLength is the first listed factory length; with more than ten lengths only it
            // is tried as a full piece, which bounds the branching.
            planner.PrimaryLength = planner.FactoryLengths[0];
            planner.CandidateLengths = planner.FactoryLengths.Count <= 10
                ? planner.FactoryLengths
                : new List<double> { planner.PrimaryLength };
            // A new memo per plan, since costs depend on direction and seams.
            planner.Memo = new Dictionary<int, (double, List<double>)>();
            return planner.Solve(0);
        }

        /// <summary>
        /// Decides whether a node is a tee with this line as the stem: at least three distinct
        /// MegaBlock lines meet there, none of the others runs within about 25.8 degrees (|cos|
        /// &gt; 0.9) of this line, and two of the others are nearly parallel to each other. A node
        /// flagged IsTeeInterlocked is then accepted; otherwise it is rejected when a contour holds
        /// this line and another line at the node whose BlockSystem is the enum default.
        /// </summary>
        private static bool IsTeeJunctionNode(Guid nodeId, LineModel line, ProjectDocument project, double dirX, double dirY)
        {
            NodeModel node = line.StartNodeId == nodeId ? line.StartNode : line.EndNode;
            if (node == null)
            {
                return false;
            }

            var connected = new List<LineModel>();
            if (project.Lines != null)
            {
                // A line may appear both in the project list and in contours; the grouping by Id
                // below keeps one of each.
                connected.AddRange(project.Lines.Where(l => l.StartNodeId == nodeId || l.EndNodeId == nodeId));
            }

            if (project.Contours != null)
            {
                foreach (ContourModel contour in project.Contours)
                {
                    if (contour.Lines != null)
                    {
                        connected.AddRange(contour.Lines.Where(l => l.StartNodeId == nodeId || l.EndNodeId == nodeId));
                    }
                }
            }

            connected = connected
                .Where(l => l.BlockSystem == WallBlockSystem.MegaBlock)
                .GroupBy(l => l.Id)
                .Select(g => g.First())
                .ToList();
            if (connected.Count < 3)
            {
                return false;
            }

            foreach (LineModel other in connected.Where(l => l.Id != line.Id))
            {
                if (other.StartNode == null || other.EndNode == null)
                {
                    continue;
                }

                double ox = other.EndNode.X - other.StartNode.X;
                double oy = other.EndNode.Y - other.StartNode.Y;
                double otherLength = Math.Sqrt(ox * ox + oy * oy);
                // A zero-length line keeps a zero vector, whose dot product is 0, so it never
                // counts as parallel.
                if (otherLength > 0d)
                {
                    ox /= otherLength;
                    oy /= otherLength;
                }

                // The absolute dot product treats opposite directions as parallel; the sign of
                // dirX, dirY does not matter.
                if (Math.Abs(dirX * ox + dirY * oy) > 0.9)
                {
                    return false;
                }
            }

            List<LineModel> others = connected.Where(l => l.Id != line.Id).ToList();
            bool hasThroughPair = false;
            for (int i = 0; i < others.Count && !hasThroughPair; i++)
            {
                for (int j = i + 1; j < others.Count; j++)
                {
                    LineModel first = others[i];
                    LineModel second = others[j];
                    if (first.StartNode == null || first.EndNode == null || second.StartNode == null || second.EndNode == null)
                    {
                        continue;
                    }

                    double fx = first.EndNode.X - first.StartNode.X;
                    double fy = first.EndNode.Y - first.StartNode.Y;
                    double firstLength = Math.Sqrt(fx * fx + fy * fy);
                    if (firstLength > 0d)
                    {
                        fx /= firstLength;
                        fy /= firstLength;
                    }

                    double sx = second.EndNode.X - second.StartNode.X;
                    double sy = second.EndNode.Y - second.StartNode.Y;
                    double secondLength = Math.Sqrt(sx * sx + sy * sy);
                    if (secondLength > 0d)
                    {
                        sx /= secondLength;
                        sy /= secondLength;
                    }

                    if (Math.Abs(fx * sx + fy * sy) > 0.9)
                    {
                        hasThroughPair = true;
                        break;
                    }
                }
            }

            if (!hasThroughPair)
            {
                return false;
            }

            if (node.IsTeeInterlocked)
            {
                return true;
            }

            bool sharedWithOtherSystem = false;
            if (project.Contours != null)
            {
                foreach (ContourModel contour in project.Contours)
                {
                    if (contour.Lines == null)
                    {
                        continue;
                    }

                    List<LineModel> touching = contour.Lines
                        .Where(l => l.BlockSystem == default && (l.StartNodeId == nodeId || l.EndNodeId == nodeId))
                        .ToList();
                    if (touching.Any(l => l.Id == line.Id) && touching.Count >= 2)
                    {
                        sharedWithOtherSystem = true;
                        break;
                    }
                }
            }

            return !sharedWithOtherSystem;
        }

        /// <summary>
        /// An end passes when its side has no bevel cut, lies at most NodeSnapToleranceMm from the
        /// row limit, or leaves a gap of at least the minimum less 0.5. Example: with minimum 160,
        /// a 100 mm gap fails while 2 mm or 160 mm passes.
        /// </summary>
        private static bool AreBevelEndsSatisfied(double start, double end, double leftMinSolid, double rightMinSolid, ref LintelBevelState state)
        {
            bool leftOk = state.LeftCut == null || start - state.RowStart <= NodeSnapToleranceMm || start - state.RowStart >= leftMinSolid - 0.5;
            bool rightOk = state.RightCut == null || state.RowEnd - end <= NodeSnapToleranceMm || state.RowEnd - end >= rightMinSolid - 0.5;
            return leftOk && rightOk;
        }

        /// <summary>
        /// A candidate must stay inside the row, still cover the required support span (0.05 mm
        /// slack each), be longer than 10 mm and not exceed MaxLength + 0.5.
        /// </summary>
        private static bool IsLintelSpanValid(double start, double end, ref LintelBevelState state)
        {
            double spanLength = end - start;
            return start >= state.RowStart - 0.05
                && end <= state.RowEnd + 0.05
                && start <= state.RequiredStart + 0.05
                && end >= state.RequiredEnd - 0.05
                && spanLength > 10d
                && spanLength <= state.MaxLength + 0.5;
        }

        /// <summary>
        /// Scores a fixed set of candidate spans and returns the best valid one: the full row, the
        /// current length slid to either row end, the current span stretched to one row end, and,
        /// per beveled side, spans ending exactly the given inset from that node. Each is clamped
        /// to the row, snapped to a beveled limit within tolerance, and must pass IsLintelSpanValid
        /// and AreBevelEndsSatisfied with the given minimums.
        /// </summary>
        private static bool TryFindBevelCompatibleLintelSpan(double leftInset, double rightInset, out double start, out double end, ref LintelBevelState state)
        {
            var candidates = new List<(double, double)>
            {
                (state.RowStart, state.RowEnd),
                (state.RowStart, Math.Min(state.RowEnd, state.RowStart + state.SpanLength)),
                (Math.Max(state.RowStart, state.RowEnd - state.SpanLength), state.RowEnd),
                (state.RowStart, state.CurrentEnd),
                (state.CurrentStart, state.RowEnd)
            };

            if (state.RightCut != null)
            {
                double insetEnd = state.RowEnd - rightInset;
                candidates.Add((state.RowStart, insetEnd));
                candidates.Add((state.CurrentStart, insetEnd));
                candidates.Add((Math.Max(state.RowStart, insetEnd - state.SpanLength), insetEnd));
            }

            if (state.LeftCut != null)
            {
                double insetStart = state.RowStart + leftInset;
                candidates.Add((insetStart, state.RowEnd));
                candidates.Add((insetStart, state.CurrentEnd));
                candidates.Add((insetStart, Math.Min(state.RowEnd, insetStart + state.SpanLength)));
            }

            if (state.LeftCut != null && state.RightCut != null)
            {
                candidates.Add((state.RowStart + leftInset, state.RowEnd - rightInset));
            }

            // On failure the outputs hold the current span and the method returns false.
            start = state.CurrentStart;
            end = state.CurrentEnd;
            bool found = false;
            double bestScore = double.MaxValue;
            foreach ((double candidateStart, double candidateEnd) in candidates)
            {
                double clampedStart = Math.Clamp(candidateStart, state.RowStart, state.RowEnd);
                double clampedEnd = Math.Clamp(candidateEnd, state.RowStart, state.RowEnd);
                if (state.LeftCut != null && clampedStart - state.RowStart <= NodeSnapToleranceMm)
                {
                    clampedStart = state.RowStart;
                }

                if (state.RightCut != null && state.RowEnd - clampedEnd <= NodeSnapToleranceMm)
                {
                    clampedEnd = state.RowEnd;
                }

                if (!IsLintelSpanValid(clampedStart, clampedEnd, ref state)
                    || !AreBevelEndsSatisfied(clampedStart, clampedEnd, leftInset, rightInset, ref state))
                {
                    continue;
                }

                double candidateLength = clampedEnd - clampedStart;
                // Score is the distance from the factory length, plus 10000 and the excess when
                // longer than factory + 0.5, so a span that fits beats an over-long one. Example:
                // factory 1500: 1450 scores 50, 1600 scores 10200. Ties keep the earlier
                // candidate.
                double overLimit = candidateLength > state.FactoryLength + 0.5 ? 10000d + (candidateLength - state.FactoryLength) : 0d;
                double gap = Math.Abs(state.FactoryLength - candidateLength);
                double score = overLimit + gap;
                if (score < bestScore)
                {
                    bestScore = score;
                    start = clampedStart;
                    end = clampedEnd;
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Memoized search over whole-millimetre offsets from the fill origin: Solve(offset)
        /// returns the lowest cost and piece list for the rest of the span. All fields are set
        /// before Solve(0), and Memo starts empty for each plan.
        /// </summary>
        private sealed class SpanFillPlanner
        {
            public int TotalLength;
            public Dictionary<int, (double, List<double>)> Memo;
            public List<double> CandidateLengths;
            public double PrimaryLength;
            public double MinCutLength;
            public bool MeasureFromSpanStart;
            public double SpanStart;
            public double SpanEnd;
            public List<double> LowerSeams;
            public double SeamOverlap;
            public List<double> FactoryLengths;

            public (double, List<double>) Solve(int offset)
            {
                int remaining = TotalLength - offset;
                if (remaining <= 0)
                {
                    return (0d, new List<double>());
                }

                if (Memo.TryGetValue(offset, out (double, List<double>) cached))
                {
                    return cached;
                }

                double bestCost = double.MaxValue;
                List<double> bestPieces = null;

                // Each piece costs 300 plus 0.04 per mm below PrimaryLength, so fewer, longer
                // pieces win; a joint within SeamOverlap - 0.5 of a lower-course seam adds 100000.
                foreach (double candidate in CandidateLengths)
                {
                    int rounded = (int)Math.Round(candidate);
                    // A candidate within 1 mm of the remainder closes the span; the stored piece
                    // is the exact remainder, absorbing that millimetre.
                    if (Math.Abs(remaining - rounded) <= 1)
                    {
                        double cost = 300d + (PrimaryLength - candidate) * 0.04;
                        if (cost < bestCost)
                        {
                            bestCost = cost;
                            bestPieces = new List<double> { remaining };
                        }
                    }
                    else if (remaining - rounded >= MinCutLength - 0.5)
                    {
                        // A whole candidate is laid only when at least minCutLength less 0.5
                        // remains for later pieces.
                        int next = offset + rounded;
                        // The joint after this piece, in line coordinates, compared with
                        // lower-course seams.
                        double seamPosition = MeasureFromSpanStart ? SpanStart + next : SpanEnd - next;
                        bool hitsSeam = false;
                        foreach (double seam in LowerSeams)
                        {
                            if (Math.Abs(seamPosition - seam) < SeamOverlap - 0.5)
                            {
                                hitsSeam = true;
                                break;
                            }
                        }

                        double cost = 300d + (PrimaryLength - candidate) * 0.04 + (hitsSeam ? 100000d : 0d);
                        (double restCost, List<double> restPieces) = Solve(next);
                        // The sum is accepted only when the rest cost is below half of
                        // double.MaxValue, keeping the sentinel out of the comparison.
                        if (restCost < double.MaxValue / 2d && cost + restCost < bestCost)
                        {
                            bestCost = cost + restCost;
                            var pieces = new List<double> { candidate };
                            pieces.AddRange(restPieces);
                            bestPieces = pieces;
                        }
                    }
                }

                // A cut closing piece between minCutLength and PrimaryLength costs 320 plus 0.05
                // per mm short when it matches a factory length; otherwise 5300 plus twice the
                // waste against the next longer factory length, or PrimaryLength if none. Example:
                // remainder 800, next longer 1500: 5000 + 1400 + 300 = 6700.
                if (remaining >= MinCutLength - 0.5 && remaining < PrimaryLength - 0.5)
                {
                    if (FactoryLengths.Any(length => Math.Abs(length - remaining) <= 1d))
                    {
                        double cost = 320d + (PrimaryLength - remaining) * 0.05;
                        if (cost < bestCost)
                        {
                            bestCost = cost;
                            bestPieces = new List<double> { remaining };
                        }
                    }
                    else
                    {
                        double nearestLonger = FactoryLengths
                            .Where(length => length >= remaining - 0.5)
                            .OrderBy(length => length)
                            .FirstOrDefault(PrimaryLength);
                        double waste = Math.Max(0d, nearestLonger - remaining);
                        double cost = 5000d + waste * 2d + 300d;
                        if (cost < bestCost)
                        {
                            bestCost = cost;
                            bestPieces = new List<double> { remaining };
                        }
                    }
                }

                // At the origin, when every plan so far crosses a lower seam (cost at least
                // 90000), cut first pieces are also tried: half of PrimaryLength, then lengths
                // from PrimaryLength - SeamOverlap down in 100 mm steps to minCutLength, snapped
                // to a grid of at least 50 mm.
                if (offset == 0 && LowerSeams.Count > 0 && bestCost >= 90000d)
                {
                    double cutGrid = Math.Max(50d, ProjectConstants.GridStep);
                    var firstCuts = new List<double> { Math.Round(PrimaryLength / 2d / cutGrid) * cutGrid };
                    // Example: PrimaryLength 1500, SeamOverlap 200, grid 50, minCutLength 100
                    // gives 750, then 1300, 1200 and so on down to 100.
                    for (double position = PrimaryLength - SeamOverlap; position >= MinCutLength; position -= 100d)
                    {
                        double snapped = Math.Round(position / cutGrid) * cutGrid;
                        if (snapped >= MinCutLength && !firstCuts.Contains(snapped))
                        {
                            firstCuts.Add(snapped);
                        }
                    }

                    foreach (double firstCut in firstCuts)
                    {
                        int firstLength = (int)Math.Round(firstCut);
                        // A first cut is skipped when the rest would be too short or its joint
                        // would land on a seam.
                        if (remaining - firstLength < MinCutLength - 0.5)
                        {
                            continue;
                        }

                        double seamPosition = MeasureFromSpanStart ? SpanStart + firstLength : SpanEnd - firstLength;
                        if (LowerSeams.Any(seam => Math.Abs(seamPosition - seam) < SeamOverlap - 0.5))
                        {
                            continue;
                        }

                        bool matchesFactoryLength = FactoryLengths.Any(length => Math.Abs(length - firstLength) <= 1d);
                        double nearestLonger = FactoryLengths
                            .Where(length => length >= firstLength - 0.5)
                            .OrderBy(length => length)
                            .FirstOrDefault(PrimaryLength);
                        double waste = Math.Max(0d, nearestLonger - firstLength);
                        double cost = matchesFactoryLength
                            ? 320d + (PrimaryLength - firstLength) * 0.05
                            : 5000d + waste * 2d + 300d;
                        (double restCost, List<double> restPieces) = Solve(firstLength);
                        if (restCost < double.MaxValue / 2d && cost + restCost < bestCost)
                        {
                            bestCost = cost + restCost;
                            var pieces = new List<double> { firstLength };
                            pieces.AddRange(restPieces);
                            bestPieces = pieces;
                        }
                    }
                }

                // Nothing fitted: lay a full PrimaryLength piece, or half the remainder (at least
                // minCutLength) when a full piece would leave a sliver, at a flat cost of 10000
                // per fallback step. Example: remaining 1550, PrimaryLength 1500, minCutLength
                // 100: 1500 would leave 50, so the piece is 775.
                if (bestPieces == null)
                {
                    int firstPiece = (int)Math.Round(Math.Min((double)remaining, PrimaryLength));
                    if (remaining - firstPiece > 0 && remaining - firstPiece < MinCutLength)
                    {
                        firstPiece = (int)Math.Round(Math.Max(MinCutLength, remaining / 2d));
                    }

                    // When that piece covers all that is left, the remainder becomes the last
                    // piece.
                    if (firstPiece >= remaining)
                    {
                        bestCost = 10000d;
                        bestPieces = new List<double> { remaining };
                    }
                    else
                    {
                        (double restCost, List<double> restPieces) = Solve(offset + firstPiece);
                        bestCost = 10000d + restCost;
                        var pieces = new List<double> { firstPiece };
                        pieces.AddRange(restPieces);
                        bestPieces = pieces;
                    }
                }

                (double, List<double>) result = (bestCost, bestPieces);
                // Stored per offset so each offset is solved once per plan.
                Memo[offset] = result;
                return result;
            }
        }

        /// <summary>
        /// Inputs and current span for the lintel bevel search, passed by ref to the helpers;
        /// AdjustLintelForBevelCuts starts from default and fills it field by field.
        /// </summary>
        private struct LintelBevelState
        {
            public AngledNodeCutInfo LeftCut;
            public double RowStart;
            public AngledNodeCutInfo RightCut;
            public double RowEnd;
            public double RequiredStart;
            public double RequiredEnd;
            /// <summary>
            /// Upper bound on candidate length: the larger of factory length and catalog maximum
            /// lintel length.
            /// </summary>
            public double MaxLength;
            /// <summary>
            /// Lintel length before the search, used to slide the same length to a row end.
            /// </summary>
            public double SpanLength;
            public double CurrentEnd;
            public double CurrentStart;
            public double FactoryLength;
        }
    }
}
