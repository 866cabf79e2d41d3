/*
 * Prepares each contour's traversal for one course and tests whether a contour contains a line.
 * TryBuildCourseCandidatePath takes the parity-dependent path, rewritten for transit chains, and
 * sorts its corners by turn sign. The majority sign sets IsTypeAOuter, and minority-sign corners
 * are type A. With exactly two type-A corners, the lines on the shorter stretch between them
 * become extension lines. IsClosedTraversalContour lets ProcessLockedBlocksPhase tell whether a
 * contour already passes through a line or a transit chain's virtual line.
 */
using System.Windows;
using DaltaZo.Constants;
using DaltaZo.Helpers;
using DaltaZo.Models;
using DaltaZo.Services;
using DaltaZo.Services.Rendering3D;
using DaltaZo.ViewModels;

namespace DaltaZo.Services.MasonryGeneration
{
    public partial class MasonryOrchestrator
    {
        /// <summary>
        /// Holds one contour's result for one course: the rewritten path, the loop orientation
        /// flag, and the extension line ids fed to the corner passes.
        /// </summary>
        private sealed record ContourCourseCandidatePath(
            List<ContourStep> Path,
            bool IsTypeAOuter,
            HashSet<Guid> ExtensionLineIds);

        private static ContourCourseCandidatePath? TryBuildCourseCandidatePath(
            ContourModel contour,
            int courseIndex,
            bool reverse,
            IReadOnlyList<TransitWallChain> transitChains,
            ContourTraversalController traversalController)
        {
            int traversalCourseIndex = PlaneLayoutCoordinator.GetTraversalCourseIndex(contour, courseIndex, reverse);
            List<ContourStep> path = TransitWallChainService.RewriteContourPath(
                traversalController.GetPath(contour, traversalCourseIndex),
                transitChains);
            if (path.Count == 0 || !path.Any(step => step.Line.IsMasonryWall))
            {
                return null;
            }

            // A single step has no corners, so it is treated as counter-clockwise with no
            // extension lines.
            if (path.Count == 1)
            {
                return new ContourCourseCandidatePath(path, true, new HashSet<Guid>());
            }

            int cwCornerCount = 0;
            int ccwCornerCount = 0;
            for (int i = 0; i < path.Count; i++)
            {
                ContourStep prev = path[i];
                ContourStep next = path[(i + 1) % path.Count];
                NodeModel midNode = prev.To;
                if (next.From.Id != midNode.Id)
                {
                    continue;
                }

                Vector r1 = ArcCornerResolver.GetRayFromNodeIntoWall(prev.Line, midNode);
                Vector r2 = ArcCornerResolver.GetRayFromNodeIntoWall(next.Line, midNode);
                double cross = r1.X * r2.Y - r1.Y * r2.X;
                if (cross > 0.1)
                {
                    ccwCornerCount++;
                }
                else if (cross < -0.1)
                {
                    cwCornerCount++;
                }
            }

            // A tie counts as counter-clockwise.
            bool isCcwLoop = ccwCornerCount >= cwCornerCount;

            List<int> typeACornerIndices = new List<int>();
            for (int i = 0; i < path.Count; i++)
            {
                ContourStep prev = path[i];
                ContourStep next = path[(i + 1) % path.Count];
                NodeModel midNode = prev.To;
                if (next.From.Id != midNode.Id)
                {
                    continue;
                }

                Vector r1Vec = ArcCornerResolver.GetRayFromNodeIntoWall(prev.Line, midNode);
                Vector r2Vec = ArcCornerResolver.GetRayFromNodeIntoWall(next.Line, midNode);
                double cross = r1Vec.X * r2Vec.Y - r1Vec.Y * r2Vec.X;
                bool isTypeACorner = false;
                if (cross > 0.1)
                {
                    isTypeACorner = !isCcwLoop;
                }
                else if (cross < -0.1)
                {
                    isTypeACorner = isCcwLoop;
                }

                if (isTypeACorner)
                {
                    typeACornerIndices.Add(i);
                }
            }

            HashSet<Guid> extensionLineIds = new HashSet<Guid>();
            // Example: six steps with type-A corners at indices 1 and 3 give distances 2 and 4, so
            // steps 2 and 3, the lines between the two corners, become extension lines. When the
            // distances are equal, the stretch after the second corner is taken.
            if (typeACornerIndices.Count == 2)
            {
                int parityIdx = typeACornerIndices[0];
                int typeBIdx = typeACornerIndices[1];
                int distToA = (typeBIdx - parityIdx + path.Count) % path.Count;
                int distToB = (parityIdx - typeBIdx + path.Count) % path.Count;
                if (distToA < distToB)
                {
                    for (int k = 0; k < distToA; k++)
                    {
                        ContourStep step = path[(parityIdx + 1 + k) % path.Count];
                        extensionLineIds.Add(step.Line.Id);
                    }
                }
                else
                {
                    for (int k = 0; k < distToB; k++)
                    {
                        ContourStep step = path[(typeBIdx + 1 + k) % path.Count];
                        extensionLineIds.Add(step.Line.Id);
                    }
                }
            }

            return new ContourCourseCandidatePath(path, isCcwLoop, extensionLineIds);
        }

        /// <summary>
        /// Returns true when the contour lists the line itself, or when the line is a transit
        /// chain's virtual line and any segment of that chain is in the contour.
        /// </summary>
        private static bool IsClosedTraversalContour(
            ContourModel contour,
            Guid lineId,
            IReadOnlyList<TransitWallChain>? transitChains)
        {
            if (contour.Lines is null)
            {
                return false;
            }

            if (contour.Lines.Any(line => line != null && line.Id == lineId))
            {
                return true;
            }

            if (transitChains is null || transitChains.Count == 0)
            {
                return false;
            }

            TransitWallChain? chain = transitChains.FirstOrDefault(c => c.VirtualLine.Id == lineId);
            return chain is not null &&
                   chain.Segments.Any(segment =>
                       contour.Lines.Any(line => line?.Id == segment.SegmentLine.Id));
        }
    }
}
