/*
 * Tells the junction and corner phases whether a locked block already covers a node in the current
 * course. When it does, they skip setbacks and classic corners and pass no topology to the
 * RALMEBEX resolvers.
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
        /// <summary>Check if a corner node overlaps with a locked block on the same course</summary>
        private static bool BlockAtNodeIsLocked(NodeModel node, LineModel incomingLine, int courseIndex, List<BlockModel>? blocks)
        {
            if (blocks == null || blocks.Count == 0)
            {
                return false;
            }

            foreach (var block in blocks)
            {
                // Only locked blocks of this course on the incoming line's plane are considered,
                // and the first one near the node returns true.
                if (block.IsLocked && block.CourseIndex == courseIndex &&
                    PlaneLayoutCoordinator.IsLockedBlockOnSamePlane(block, incomingLine))
                {
                    (double width, double height) = CornerCutService.GetBlockLocalSizeXY(block);
                    double angle = block.RotationZ * Math.PI / 180.0;
                    double cos = Math.Cos(angle);
                    double sin = Math.Sin(angle);

                    // The node is moved into the block's frame by the inverse rotation and tested
                    // against the block rectangle widened by 50 units on each side. Example: for
                    // an unrotated 600×300 block at (1000, 0), node (1630, 100) gives localX 630 ≤
                    // 650, so it counts.
                    double dx = node.X - block.Position.X;
                    double dy = node.Y - block.Position.Y;
                    double localX = dx * cos + dy * sin;
                    double localY = -dx * sin + dy * cos;

                    if (localX >= -50 && localX <= width + 50 &&
                        localY >= -50 && localY <= height + 50)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
