using System.Windows;
using DaltaZo.Constants;
using DaltaZo.Helpers;
using DaltaZo.Models;
using DaltaZo.Services;
using DaltaZo.Services.Rendering3D;
using DaltaZo.ViewModels;

namespace DaltaZo.Services.MasonryGeneration
{
    // BuildBuilding takes the warehouse view model, so it joins the build with WarehouseViewModel.
    public partial class MasonryOrchestrator
    {
        /// <summary>
        /// Builds the whole building in one of three modes: a parity forced by the caller, the
        /// parity saved with locked blocks, or the better of two generated candidates. The parity
        /// used is written to project.LockedLayoutParity. The chosen candidate's warehouse is
        /// imported into warehouseVM only at the very end.
        /// </summary>
        public List<BlockModel> BuildBuilding(ProjectDocument project, WarehouseViewModel? warehouseVM = null, bool? manualReverseParity = null)
        {
            // Returns an empty list when either collection is null or both are empty, without
            // touching LastOptimizationReport.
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

            // The saved parity is reused only while locked blocks exist. Without locked blocks, a
            // saved parity is ignored and both candidates are generated again.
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

            if (manualReverseParity is not null)
            {
                // Ручное переключение чётности: одна генерация с заданной чётностью.
                bool effectiveParity = manualReverseParity.Value;
                // The manual choice is saved so that a later run with locked blocks reproduces the
                // same wall.
                project.LockedLayoutParity = effectiveParity;
                if (warehouseVM is not null)
                {
                    warehouseVM.ExportToCoreWarehouse(parityCoreWarehouse);
                }
                buildingBlocks = GenerateCandidateBlocks(project, effectiveParity, parityCoreWarehouse);
                // In manual mode the flaw count is only reported and is never compared against
                // anything.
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
                ProjectWarehouse parityCoreWarehouse2 = new ProjectWarehouse();
                // Each candidate gets its own warehouse exported from the view model, so items and
                // offcuts consumed by candidate A never reduce candidate B's stock.
                ProjectWarehouse parityCoreWarehouseAlt2 = new ProjectWarehouse();
                if (warehouseVM is not null)
                {
                    warehouseVM.ExportToCoreWarehouse(parityCoreWarehouse2);
                    warehouseVM.ExportToCoreWarehouse(parityCoreWarehouseAlt2);
                }

                List<BlockModel> originalBlocks = GenerateCandidateBlocks(project, false, parityCoreWarehouse2);
                // Captured right after candidate A and before the reset below, so A's picks can be
                // put back if A wins.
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

                List<BlockModel> alternativeBlocks = GenerateCandidateBlocks(project, true, parityCoreWarehouseAlt2);

                int origCount = CountGeometryFlaws(originalBlocks);
                int altCount = CountGeometryFlaws(alternativeBlocks);
                // The score is block count plus flaw count. For example, 400 blocks with 3 flaws
                // scores 403, so B needs 402 or less to win; a tie keeps A.
                int maxPossibleA = originalBlocks.Count + origCount;

                // Candidate B wins only when its block count plus flaws is strictly lower.
                if (alternativeBlocks.Count + altCount < maxPossibleA)
                {
                    LastOptimizationReport = WallGenerationRu.MiterRunAAlternativeSelected(altCount, origCount);
                    project.LockedLayoutParity = true;
                    buildingBlocks = alternativeBlocks;
                    parityCoreWarehouse = parityCoreWarehouseAlt2;
                }
                else
                {
                    LastOptimizationReport = WallGenerationRu.MiterRunBSelected(origCount, altCount);
                    project.LockedLayoutParity = false;
                    buildingBlocks = originalBlocks;
                    parityCoreWarehouse = parityCoreWarehouse2;

                    // Restore candidate A's item picks on locked blocks.
                    if (project.CustomBlocks is not null)
                    {
                        // Candidate B ran last, so the locked blocks still carry B's picks at this
                        // point.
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
            // Uses the same course-count rule as GenerateCandidateBlocks, so post-processing
            // covers the same course range. A maximum of zero or less falls back to the default.
            List<LineModel> effectiveLines = CollectUniqueProjectLines(project);
            List<LineModel> activeLines = effectiveLines.Where(l => l.IsMasonryWall).ToList();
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
            // Runs after the offcut rebuild so it works on final geometry. Warehouse labels are
            // refreshed only when the pass reports something.
            if (ProjectConstants.EliminateOffcutRemnants)
            {
                string remnantReport = OffcutRemnantEliminator.TryEliminateOffcutRemnants(buildingBlocks, project, maxCourses, parityCoreWarehouse);
                if (!string.IsNullOrEmpty(remnantReport))
                {
                    LastOptimizationReport = LastOptimizationReport + WallGenerationRu.OffcutRemnantSearchAppend + remnantReport;
                    // Only refreshes labels on items already marked Used; nothing is reallocated
                    // here.
                    RebuildWarehouse(buildingBlocks, project, parityCoreWarehouse);
                }
            }

            // Runs last so the final list carries plane and course elevations after the seam and
            // remnant passes.
            PlaneLayoutCoordinator.ApplyPlaneAndCourseElevations(buildingBlocks, effectiveLines);

            // Только генерация: блоки в 3D; листы склада открывает пользователь вручную.
            if (warehouseVM is not null)
            {
                // Importing only here means the view model sees one warehouse: the chosen
                // candidate's, after all post-processing, with nothing from the discarded
                // candidate.
                warehouseVM.ImportFromCoreWarehouse(parityCoreWarehouse);
            }

            return buildingBlocks;
        }
    }
}
