using System;
using System.Linq;
using DaltaZo.Models;
using DaltaZo.Services.Rendering3D;
using DaltaZo.ViewModels;

namespace DaltaZo.Services
{
    // SyncWarehouseOffcutsNow takes the warehouse view model, so it joins the build with WarehouseViewModel.
    public static partial class CornerCutService
    {
        /// <summary>Returns true when a block was re-attached to another wall or plane.</summary>
        public static bool SyncWarehouseOffcutsNow(ProjectDocument project, WarehouseViewModel warehouseVm)
        {
            if (project?.Blocks == null || warehouseVm == null) return false;
            bool moved = false;

            if (project.CustomBlocks != null)
            {
                foreach (var block in project.CustomBlocks)
                {
                    // Every custom block is re-attached, so moved blocks rebind. Regular blocks
                    // are re-attached only when they have no wall.
                    var (lineId, planeId) = (block.ParentLineId, block.PlaneId);
                    AttachBlockToNearestWallAndPlane(block, project);
                    moved |= block.ParentLineId != lineId || block.PlaneId != planeId;
                }
            }
            foreach (var block in project.Blocks.Where(b => b.ParentLineId == Guid.Empty))
            {
                AttachBlockToNearestWallAndPlane(block, project);
                moved |= block.ParentLineId != Guid.Empty;
            }

            // The view model state is copied into a fresh warehouse, offcuts are rebuilt from
            // final blocks, then the result is pushed back.
            var warehouse = new ProjectWarehouse();
            warehouseVm.ExportToCoreWarehouse(warehouse);

            warehouse.RebuildDynamicOffcutsFromFinalBlocks(project.Blocks, project);
            warehouseVm.ImportFromCoreWarehouse(warehouse);
            warehouseVm.LoadProjectSpecification(project);
            return moved;
        }
    }
}
