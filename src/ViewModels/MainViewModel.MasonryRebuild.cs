/*
 * Rebuilds the project's masonry block layout. Unlocked custom blocks lying 600 units or more from
 * every wall on their plane are removed first. An orchestrator then proposes new blocks, and only
 * those clear of the locked manual blocks are kept. The block list is replaced by the manual
 * blocks followed by the accepted proposals, and messages and layouts are refreshed. Small helpers
 * follow: a contour key, a node proximity test and a handler for returning to the plan view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using DaltaZo.Models;
using DaltaZo.Services.Rendering3D;
using DaltaZo.Services.MasonryGeneration;
using Point = System.Windows.Point;

namespace DaltaZo.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        private void RebuildMasonryLayout()
        {
            // A true result means the prompt changed the project, so it is marked modified before
            // the rebuild.
            if (PlaneLayoutCoordinator.PromptAndApplyRalmebexHeightLevelingCoursesIfNeeded(CurrentProject))
                MarkAsModified();

            var allWalls = GetAllMasonryWalls();

            var orphanBlocks = new List<BlockModel>();
            foreach (var block in CurrentProject.CustomBlocks)
            {
                if (block.IsLocked) continue;

                bool hasSupport = false;
                foreach (var wall in allWalls)
                {
                    if (wall.StartNode == null || wall.EndNode == null) continue;
                    // Guid.Empty on either side acts as a wildcard, so a block or wall without a
                    // plane is checked against everything.
                    if (block.PlaneId != Guid.Empty && wall.PlaneId != Guid.Empty && block.PlaneId != wall.PlaneId)
                        continue;

                    double dist = DistancePointToSegment(new Point(block.Position.X, block.Position.Y), wall);
                    // A block 500 units from some wall segment is kept. A block 600 or more from
                    // every segment becomes an orphan.
                    if (dist < 600)
                    {
                        hasSupport = true;
                        break;
                    }
                }

                if (!hasSupport) orphanBlocks.Add(block);
            }

            // Orphans are removed after the scan so the collection is not changed while it is
            // enumerated.
            foreach (var orphan in orphanBlocks)
                CurrentProject.CustomBlocks.Remove(orphan);

            var orchestrator = new MasonryOrchestrator();
            // Auto rebuilds pass null and leave parity to the orchestrator. Afterwards a parity
            // locked in the project overrides the user's selection.
            bool? reverseParity = IsAutoRebuild ? null : IsReverseLayoutSelected;
            var proposedBlocks = orchestrator.BuildBuilding(CurrentProject, WarehouseVM, reverseParity);
            if (CurrentProject.LockedLayoutParity.HasValue)
                IsReverseLayoutSelected = CurrentProject.LockedLayoutParity.Value;

            var lockedBlocks = new List<BlockModel>();
            var manualBlocks = CurrentProject.CustomBlocks.Where(b => b.IsLocked).ToList();
            var manualBlockHash = manualBlocks.ToHashSet();
            bool hasCollision = false;

            // Proposals that are locked or already among the manual blocks are skipped. The rest
            // must pass an exact overlap test and then a bounding-box test, and failing either
            // drops the block and flags a collision.
            foreach (var nb in proposedBlocks)
            {
                if (nb.IsLocked || manualBlockHash.Contains(nb)) continue;

                bool intersectsManual = manualBlocks.Any(mb => IsOverlapping(nb, mb));
                if (intersectsManual)
                {
                    hasCollision = true;
                    continue;
                }

                bool overlapFound = false;
                var nbBound = GetBlockBoundingBox(nb);
                foreach (var manual in manualBlocks)
                {
                    if (nbBound.IntersectsWith(GetBlockBoundingBox(manual)))
                    {
                        overlapFound = true;
                        break;
                    }
                }

                if (!overlapFound)
                    lockedBlocks.Add(nb);
                else
                    hasCollision = true;
            }

            // Manual blocks go in first, then accepted proposals, so the reported count includes
            // both.
            CurrentProject.Blocks.Clear();
            foreach (var mb in manualBlocks) CurrentProject.Blocks.Add(mb);
            foreach (var lb in lockedBlocks) CurrentProject.Blocks.Add(lb);

            OptimizerMessage = orchestrator.LastOptimizationReport;
            StatusMessage = $"Просчет завершен. Блоков: {CurrentProject.Blocks.Count}";

            if (!IsAutoRebuild) MarkAsModified();
            OnPropertyChanged(nameof(WarehouseVM));
            RefreshLayoutsAndSpecifications(hasCollision);
        }

        private (Guid PlaneId, int Type) MakeContourSignatureKey(ContourModel c) =>
            (GetContourPlaneId(c), c.ContourType);

        private ProjectDocument GetCurrentDoc() => CurrentProject;

        /// <summary>
        /// True when the selected wall's Id appears among the group's segments.
        /// </summary>
        private bool IsAtElevation(WallElevationGroupItem group) =>
            group.Segments.Any(s => s.Id == SelectedWallForLayout.Id);

        /// <summary>
        /// Same Id, or within 5 units on both X and Y, counts as close. For example, (0,0) and
        /// (5,5) are close, while (0,0) and (6,0) are not. A null node is never close.
        /// </summary>
        internal static bool nodesAreClose(NodeModel a, NodeModel b) =>
            a != null && b != null && (a.Id == b.Id || (Math.Abs(a.X - b.X) <= 5 && Math.Abs(a.Y - b.Y) <= 5));

        private void OnSwitchViewToPlan()
        {
            // Only acts from the 3D view. It warns the user, then falls back to the 2D plan.
            if (CurrentView != view3DView) return;

            MessageBox.Show("Достройте план до замкнутого состояния, прежде чем переключиться в 3D.",
                            "Замкнутый контур", MessageBoxButton.OK, MessageBoxImage.Warning);

            Is3DMode = false;
            CurrentView = plan2DView;
            StatusMessage = "Вернулись к редактору фундамента и плана.";
        }

        // The saved parameters that "apply to selection" pastes into other openings and lines.
        private sealed record OpeningInsertTemplate(OpeningType Type, double Width, double Height, double Elevation);

        private sealed record LineInsertTemplate(int BlockSystemIndex, double Thickness, int CourseCount, BlockAlignment Alignment);
    }
}
