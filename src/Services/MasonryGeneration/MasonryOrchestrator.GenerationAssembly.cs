/*
 * Builds the block list for a whole building and keeps the project and the warehouse view model in
 * step with it. BuildBuilding checks the input, prepares planes and snaps contour lines to project
 * nodes. It then runs GenerateCandidateBlocks once for a fixed parity, or twice to compare both
 * parities by block count plus CountGeometryFlaws. The chosen list and its warehouse go through
 * seam marking, RALMEBEX seam optimization, an offcut rebuild, optional remnant elimination with
 * RebuildWarehouse, and elevation, and then return to the view model. A call writes
 * project.LockedLayoutParity, LastOptimizationReport and the WarehouseItemId of locked blocks.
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
        /// Returns the blocks of the chosen layout. With warehouseVM null, every candidate draws
        /// from an empty ProjectWarehouse and nothing is imported back. A non-null
        /// manualReverseParity forces a single run with that parity. Otherwise the stored
        /// LockedLayoutParity is replayed when locked blocks exist, or both parities are generated
        /// and compared.
        /// </summary>
        public List<BlockModel> BuildBuilding(ProjectDocument project, WarehouseViewModel? warehouseVM = null, bool? manualReverseParity = null)
        {
            // Both collections must be non-null and at least one must be non-empty. Otherwise an
            // empty list comes back before any project state or LastOptimizationReport changes.
            if (project?.Lines == null || project.Contours == null ||
                (!project.Lines.Any() && !project.Contours.Any()))
            {
                return new List<BlockModel>();
            }

            // An unsupported RALMEBEX block size stops generation before any project state changes, and
            // the reason is left in LastOptimizationReport.
            if (!Rendering3D.Ralmebex3RowConstraints.IsSupported())
            {
                LastOptimizationReport = WallGenerationRu.RalmebexBlockSizeUnsupported;
                return new List<BlockModel>();
            }

            // На входе пересчитываем planeCourseOffsetRows / planeMaxCourses в каждом
            // плане здания по его стенам. Это статическая топология — не зависит от parity.
            PlaneLayoutCoordinator.PrepareProjectPlanes(project);

            // Normalize contour lines to form a closed loop
            NormalizeProjectContours(project);

            // Locked blocks alone do not skip the comparison: the stored parity is replayed only
            // when LockedLayoutParity also has a value.
            bool hasLockedBlocks = project.CustomBlocks != null && project.CustomBlocks.Any(b => b.IsLocked);

            List<BlockModel> buildingBlocks = new List<BlockModel>();

            // Warehouse of the chosen candidate; it is imported back into warehouseVM at the end.
            ProjectWarehouse parityCoreWarehouse = new ProjectWarehouse();

            // Snapshot the user's pre-existing locked-block → warehouse-item assignments so EACH
            // candidate starts from identical input. Candidate A may rewrite WarehouseItemId while
            // matching locked blocks; without this snapshot candidate B would inherit A's exact
            // item assignments.
            Dictionary<Guid, Guid?> preExistingLockedAssignments = project.CustomBlocks?
                        .Where(b => b.IsLocked)
                        .ToDictionary(b => b.Id, b => b.WarehouseItemId)
                    ?? new Dictionary<Guid, Guid?>();

            // Only the two-candidate branch reads preExistingLockedAssignments; the single-run
            // branches generate once on the current locked-block state.
            if (manualReverseParity is not null)
            {
                // Ручное переключение чётности: одна генерация с заданной чётностью.
                bool effectiveParity = manualReverseParity.Value;
                // The parity is stored before generation, so a later call with locked blocks and
                // no manual choice replays it.
                project.LockedLayoutParity = effectiveParity;
                if (warehouseVM is not null)
                {
                    warehouseVM.ExportToCoreWarehouse(parityCoreWarehouse);
                }
                buildingBlocks = GenerateCandidateBlocks(project, effectiveParity, parityCoreWarehouse);
                // Here the flaw count only feeds the report; nothing is compared.
                int flaws = CountGeometryFlaws(buildingBlocks);
                LastOptimizationReport = $"{WallGenerationRu.DecisionManualReversePrefix}{(effectiveParity ? WallGenerationRu.DecisionManualReverseModified : WallGenerationRu.DecisionManualReverseOriginal)}{WallGenerationRu.DecisionManualReverseFlawsLabel}{flaws}{WallGenerationRu.IssuesSuffix}";
            }
            else if (hasLockedBlocks && project.LockedLayoutParity is not null)
            {
                LastOptimizationReport = WallGenerationRu.DecisionLockedStrictBoundary + (project.LockedLayoutParity.Value ? WallGenerationRu.ParityRunBModified : WallGenerationRu.ParityRunAOriginal) + WallGenerationRu.IssuesSuffix;
                if (warehouseVM is not null) warehouseVM.ExportToCoreWarehouse(parityCoreWarehouse);
                // Паритет должен воспроизвести уже зафиксированную стену с сохранённой чётностью.
                buildingBlocks = GenerateCandidateBlocks(project, project.LockedLayoutParity.Value, parityCoreWarehouse);
            }
            else
            {
                // Create independent warehouse instances for each parity candidate
                ProjectWarehouse originalCandidateWarehouse = new ProjectWarehouse();
                ProjectWarehouse alternativeCandidateWarehouse = new ProjectWarehouse();
                // Both warehouses are filled from the same view model, so each parity is generated
                // against its own ProjectWarehouse, and only the winner's is used afterwards.
                if (warehouseVM is not null)
                {
                    warehouseVM.ExportToCoreWarehouse(originalCandidateWarehouse);
                    warehouseVM.ExportToCoreWarehouse(alternativeCandidateWarehouse);
                }

                // Parity false runs first, and the WarehouseItemId values it leaves on locked
                // blocks are captured right after.
                List<BlockModel> originalBlocks = GenerateCandidateBlocks(project, false, originalCandidateWarehouse);
                // Kept so the false-parity picks can be put back if that candidate wins, because
                // the true-parity run rewrites them.
                Dictionary<Guid, Guid?> candidateAAssignments = project.CustomBlocks?
                        .Where(b => b.IsLocked)
                        .ToDictionary(b => b.Id, b => b.WarehouseItemId)
                    ?? new Dictionary<Guid, Guid?>();

                // Reset locked-block assignments to their pre-existing state so candidate B
                // doesn't inherit any item picks that candidate A just rewrote on those blocks.
                if (project.CustomBlocks is not null)
                {
                    foreach (var lb in project.CustomBlocks.Where(b => b.IsLocked))
                    {
                        if (preExistingLockedAssignments.TryGetValue(lb.Id, out Guid? prev))
                        {
                            lb.WarehouseItemId = prev;
                        }
                    }
                }

                List<BlockModel> alternativeBlocks = GenerateCandidateBlocks(project, true, alternativeCandidateWarehouse);

                int origCount = CountGeometryFlaws(originalBlocks);
                int altCount = CountGeometryFlaws(alternativeBlocks);
                // The score is block count plus flaw points. Example: 100 blocks with 3 flaws
                // scores 103, and 98 blocks with 6 flaws scores 104, so the false-parity layout is
                // kept. A tie also keeps it.
                int maxPossibleA = originalBlocks.Count + origCount;

                // Candidate B wins only when its block count plus flaws is strictly lower.
                if (alternativeBlocks.Count + altCount < maxPossibleA)
                {
                    LastOptimizationReport = WallGenerationRu.MiterRunAAlternativeSelected(altCount, origCount);
                    // The true-parity run was the last one, so its picks are already on the locked
                    // blocks and nothing needs restoring.
                    project.LockedLayoutParity = true;
                    buildingBlocks = alternativeBlocks;
                    parityCoreWarehouse = alternativeCandidateWarehouse;
                }
                else
                {
                    LastOptimizationReport = WallGenerationRu.MiterRunBSelected(origCount, altCount);
                    project.LockedLayoutParity = false;
                    buildingBlocks = originalBlocks;
                    parityCoreWarehouse = originalCandidateWarehouse;

                    // Restore candidate A's item picks on locked blocks.
                    if (project.CustomBlocks is not null)
                    {
                        foreach (var lb in project.CustomBlocks.Where(b => b.IsLocked))
                        {
                            if (candidateAAssignments.TryGetValue(lb.Id, out Guid? assignment))
                            {
                                lb.WarehouseItemId = assignment;
                            }
                        }
                    }
                }
            }
            List<LineModel> effectiveLines = CollectUniqueProjectLines(project);
            List<LineModel> activeLines = effectiveLines.Where(l => l.IsMasonryWall).ToList();
            // Takes the highest CourseCount among masonry lines; walls of 12 and 9 courses give
            // 12. Falls back to DefaultCourseCount when there is no masonry line or the maximum is
            // zero or negative.
            int maxCourses = activeLines.Count > 0 ? activeLines.Max(l => l.CourseCount) : ProjectConstants.DefaultCourseCount;
            if (maxCourses <= 0) maxCourses = ProjectConstants.DefaultCourseCount;

            // Classify seams across the whole block list before the RALMEBEX seam optimization.
            GlobalSeamOptimizer.MarkGlobalSeamConflicts(buildingBlocks, project, maxCourses, parityCoreWarehouse);

            // RALMEBEX seam optimization for walls with RALMEBEX courses.
            if (PlaneLayoutCoordinator.HasAnyRalmebexCourses(activeLines))
                RalmebexSeamOptimizer.OptimizeRalmebexWalls(buildingBlocks, project, parityCoreWarehouse);

            // Recompute dynamic offcuts from the FINAL block list so the warehouse
            // reflects the actual geometry after seam optimization.
            parityCoreWarehouse.RebuildDynamicOffcutsFromFinalBlocks(buildingBlocks, project);
            // Controlled by ProjectConstants.EliminateOffcutRemnants. When elimination reports
            // something, the warehouse items' wall, plane and source details are refreshed against
            // the changed block list.
            if (ProjectConstants.EliminateOffcutRemnants)
            {
                string remnantReport = OffcutRemnantEliminator.TryEliminateOffcutRemnants(buildingBlocks, project, maxCourses, parityCoreWarehouse);
                if (!string.IsNullOrEmpty(remnantReport))
                {
                    // An empty report leaves LastOptimizationReport unchanged and skips
                    // RebuildWarehouse.
                    LastOptimizationReport = LastOptimizationReport + WallGenerationRu.OffcutRemnantSearchAppend + remnantReport;
                    RebuildWarehouse(buildingBlocks, project, parityCoreWarehouse);
                }
            }

            // Elevations are applied again to the final list, because seam optimization and
            // remnant elimination may have changed it after GenerateCandidateBlocks applied them.
            PlaneLayoutCoordinator.ApplyPlaneAndCourseElevations(buildingBlocks, effectiveLines);

            // Только генерация: блоки в 3D; листы склада открывает пользователь вручную.
            if (warehouseVM is not null)
            {
                // The view model receives the winning candidate's warehouse with its offcuts
                // rebuilt from the final blocks.
                warehouseVM.ImportFromCoreWarehouse(parityCoreWarehouse);
            }

            return buildingBlocks;
        }

        /// <summary>Обновляет у использованных позиций склада отметку стены, имя плана и сведения об источнике обрезка.</summary>
        private static void RebuildWarehouse(
            List<BlockModel> resultBlocks,
            ProjectDocument project,
            ProjectWarehouse warehouse)
        {
            Dictionary<Guid, string> wallMarks = ProjectWarehouse.BuildWallMarksMap(project);
            // Lines come from CollectUniqueProjectLines, so their ids are unique. Planes and
            // blocks are keyed with ToDictionary, which throws if either list repeats an id.
            Dictionary<Guid, LineModel> lineById = CollectUniqueProjectLines(project)
                .ToDictionary(line => line.Id);
            Dictionary<Guid, PlaneModel> planeById = project.Planes is null
                ? new Dictionary<Guid, PlaneModel>()
                : project.Planes.ToDictionary(plane => plane.Id);
            string activePlane = project.GetActivePlane()?.Name ?? WallGenerationRu.FallbackPlaneName;
            Dictionary<Guid, BlockModel> blockById = resultBlocks.ToDictionary(block => block.Id);

            // Only items marked Used with a block id are updated; every other item keeps its wall
            // and plane fields.
            foreach (WarehouseItem item in warehouse.GetAllItems()
                         .Where(item => item.Status == WarehouseItemStatus.Used
                                        && item.UsedInBlockId.HasValue))
            {
                if (!blockById.TryGetValue(
                        item.UsedInBlockId!.Value,
                        out BlockModel? block))
                {
                    // An item whose block is not in the final list is left as it is.
                    continue;
                }

                // A block without a plane takes its parent line's plane, so the plane lookup below
                // can use it; this writes to the block itself.
                if (block.PlaneId == Guid.Empty &&
                    lineById.TryGetValue(block.ParentLineId, out LineModel? owner))
                {
                    block.PlaneId = owner.PlaneId;
                }

                // A missing or blank mark leaves the item's previous UsedInWallMark in place.
                if (wallMarks.TryGetValue(
                        block.ParentLineId,
                        out string? wallMark) &&
                    !string.IsNullOrWhiteSpace(wallMark))
                {
                    item.UsedInWallMark = wallMark;
                }

                // The plane name falls back in order: the block's plane, then the parent line's
                // plane, then the active plane's name, then FallbackPlaneName.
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

                // Source details are copied into a new OffcutSourceInfo only when the block has
                // none, so details already on a block are not overwritten.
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
            // Contours are handled one at a time in list order; a null entry reaches
            // SortContourLines, which returns at once.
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

            // Without project nodes no rebinding happens, but closure is still validated.
            if (project?.Nodes != null)
            {
                // Hydrate nodes for all lines
                foreach (var line in contour.Lines)
                {
                    if (line != null)
                    {
                        if (line.StartNode == null)
                        {
                            // Looks up the node by id. If no node matches, the reference stays
                            // null and the snap step below is skipped for that end.
                            line.StartNode = project.Nodes.FirstOrDefault(n => n.Id == line.StartNodeId);
                        }
                        if (line.EndNode == null)
                        {
                            line.EndNode = project.Nodes.FirstOrDefault(n => n.Id == line.EndNodeId);
                        }
                        if (line.StartNode != null)
                        {
                            // Each end is rebound to the first node in project.Nodes on the line's
                            // plane that lies within 1.5 units on both X and Y, a square window
                            // rather than a radius. Example: a start at (1001.2, 1999.0) snaps to
                            // a node at (1000, 2000), but one at (1001.6, 2000) does not. The
                            // first match may be the node already referenced.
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

            contour.ValidateClosure();
        }

        /// <summary>
        /// Project lines come first, then contour lines. Each Id is kept at its first occurrence,
        /// so a wall listed both in project.Lines and in a contour appears once, as the
        /// project.Lines instance, and list order is preserved.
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
        /// Scores a block list for the candidate comparison. Each block whose Note contains either
        /// slab marker, ignoring case, adds one point, and each block shorter than its system's
        /// threshold adds five. A short block that also carries a marker adds six.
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
