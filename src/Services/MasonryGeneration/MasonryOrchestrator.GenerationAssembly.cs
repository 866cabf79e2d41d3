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
        /// <summary>Обновляет у использованных позиций склада отметку стены, имя плана и сведения об источнике обрезка.</summary>
        private static void RebuildWarehouse(
            List<BlockModel> resultBlocks,
            ProjectDocument project,
            ProjectWarehouse warehouse)
        {
            // ToDictionary throws on duplicate keys, so block ids and plane ids must be unique.
            // CollectUniqueProjectLines already removes duplicate line ids.
            Dictionary<Guid, string> wallMarks = ProjectWarehouse.BuildWallMarksMap(project);
            Dictionary<Guid, LineModel> lineById = CollectUniqueProjectLines(project)
                .ToDictionary(line => line.Id);
            Dictionary<Guid, PlaneModel> planeById = project.Planes is null
                ? new Dictionary<Guid, PlaneModel>()
                : project.Planes.ToDictionary(plane => plane.Id);
            string activePlane = project.GetActivePlane()?.Name ?? WallGenerationRu.FallbackPlaneName;
            Dictionary<Guid, BlockModel> blockById = resultBlocks.ToDictionary(block => block.Id);

            foreach (WarehouseItem item in warehouse.GetAllItems()
                         .Where(item => item.Status == WarehouseItemStatus.Used
                                        && item.UsedInBlockId.HasValue))
            {
                if (!blockById.TryGetValue(
                        item.UsedInBlockId!.Value,
                        out BlockModel? block))
                {
                    // Items that point at a block missing from the final list keep their old
                    // labels.
                    continue;
                }

                // This writes the plane onto the block itself, not just onto the item.
                if (block.PlaneId == Guid.Empty &&
                    lineById.TryGetValue(block.ParentLineId, out LineModel? owner))
                {
                    block.PlaneId = owner.PlaneId;
                }

                // An empty or whitespace mark leaves the item's previous mark in place.
                if (wallMarks.TryGetValue(
                        block.ParentLineId,
                        out string? wallMark) &&
                    !string.IsNullOrWhiteSpace(wallMark))
                {
                    item.UsedInWallMark = wallMark;
                }

                // The plane name falls back in order: the block's plane, then its parent line's
                // plane, then the active plane, then FallbackPlaneName when no plane is active.
                if (block.PlaneId != Guid.Empty &&
                    planeById.TryGetValue(block.PlaneId, out PlaneModel? plane))
                {
                    item.UsedInPlaneName = plane.Name;
                }
                else if (lineById.TryGetValue(block.ParentLineId, out LineModel? line) &&
                         line.PlaneId != Guid.Empty &&
                         planeById.TryGetValue(line.PlaneId, out PlaneModel? owningPlane))
                {
                    item.UsedInPlaneName = owningPlane.Name;
                }
                else
                {
                    item.UsedInPlaneName = activePlane;
                }

                // A SourceInfo already on the block is never overwritten. A new instance is built
                // so the block and the item do not share one object.
                if (item.SourceInfo is not null &&
                    block.SourceInfo is null)
                {
                    block.SourceInfo = new OffcutSourceInfo
                    {
                        SourceBlockId = item.SourceInfo.SourceBlockId,
                        SourceLineId = item.SourceInfo.SourceLineId,
                        SourceCourseIndex = item.SourceInfo.SourceCourseIndex,
                        Description = item.SourceInfo.Description
                    };
                }
            }
        }

        /// <summary>Normalize contour lines to ensure proper closed loops with clean adjacency.</summary>
        public static void NormalizeProjectContours(ProjectDocument project)
        {
            if (project?.Contours is null) return;
            foreach (var contour in project.Contours)
            {
                SortContourLines(contour, project);
            }
        }

        /// <summary>Привязывает концы линий контура к узлам проекта и проверяет замкнутость контура.</summary>
        public static void SortContourLines(ContourModel contour, ProjectDocument? project = null)
        {
            if (contour?.Lines is null || contour.Lines.Count == 0)
                return;

            if (project?.Nodes != null)
            {
                // Hydrate nodes for all lines
                foreach (var line in contour.Lines)
                {
                    if (line != null)
                    {
                        if (line.StartNode == null)
                        {
                            // Node references are filled from their ids first. A line whose id
                            // matches no node keeps a null node and is skipped by the snapping
                            // below.
                            line.StartNode = project.Nodes.FirstOrDefault(n => n.Id == line.StartNodeId);
                        }
                        if (line.EndNode == null)
                        {
                            line.EndNode = project.Nodes.FirstOrDefault(n => n.Id == line.EndNodeId);
                        }
                        if (line.StartNode != null)
                        {
                            // Snaps the end to the first node on the same plane within 1.5 units
                            // on each axis (a square window), so ends drawn slightly apart share
                            // one node id. When several nodes fall inside the window, the order of
                            // project.Nodes decides which one is used.
                            var node = project.Nodes.FirstOrDefault(n => n.PlaneId == line.PlaneId && Math.Abs(n.X - line.StartNode.X) <= 1.5 && Math.Abs(n.Y - line.StartNode.Y) <= 1.5);
                            if (node != null)
                            {
                                line.StartNode = node;
                                line.StartNodeId = node.Id;
                            }
                        }
                        if (line.EndNode != null)
                        {
                            var node = project.Nodes.FirstOrDefault(n => n.PlaneId == line.PlaneId && Math.Abs(n.X - line.EndNode.X) <= 1.5 && Math.Abs(n.Y - line.EndNode.Y) <= 1.5);
                            if (node != null)
                            {
                                line.EndNode = node;
                                line.EndNodeId = node.Id;
                            }
                        }
                    }
                }
            }

            // Closure is validated even when no project is given, in which case nothing was
            // snapped.
            contour.ValidateClosure();
        }

        /// <summary>
        /// Lines from project.Lines come first, then contour lines. A line listed in both is kept
        /// once, taking the first instance with that Id.
        /// </summary>
        private static List<LineModel> CollectUniqueProjectLines(ProjectDocument project)
        {
            List<LineModel> result = new List<LineModel>();
            HashSet<Guid> seen = new HashSet<Guid>();

            if (project.Lines is not null)
            {
                foreach (LineModel line in project.Lines)
                {
                    if (!seen.Add(line.Id))
                    {
                        continue;
                    }
                    result.Add(line);
                }
            }

            if (project.Contours is not null)
            {
                foreach (ContourModel contour in project.Contours)
                {
                    if (contour.Lines is null)
                    {
                        continue;
                    }
                    foreach (LineModel line in contour.Lines)
                    {
                        if (!seen.Add(line.Id))
                        {
                            continue;
                        }
                        result.Add(line);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Adds 1 for each block whose note contains either slab marker (case-insensitive) and 5
        /// for each piece below the length threshold. A short, marked block therefore adds 6.
        /// </summary>
        private static int CountGeometryFlaws(List<BlockModel> blocks)
        {
            int flaws = 0;
            foreach (var b in blocks)
            {
                if (b.Note != null)
                {
                    if (b.Note.Contains(WallGenerationRu.SlabMarkerL, StringComparison.OrdinalIgnoreCase) ||
                        b.Note.Contains(WallGenerationRu.SlabMarkerP, StringComparison.OrdinalIgnoreCase))
                    {
                        flaws++;
                    }
                }

                // RALMEBEX pieces are measured against MinCutLength; all other systems are measured
                // against DefaultWallThickness.
                double pieceThreshold = b.BlockSystem == WallBlockSystem.Ralmebex ? ProjectConstants.MinCutLength : ProjectConstants.DefaultWallThickness;
                if (b.Length < pieceThreshold)
                {
                    flaws += 5; // Tiny pieces penalty
                }
            }
            return flaws;
        }

    }
}
