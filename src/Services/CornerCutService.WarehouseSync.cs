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
        public static void SyncWarehouseOffcutsNow(ProjectDocument project, WarehouseViewModel warehouseVm)
        {
            if (project?.Blocks == null || warehouseVm == null) return;

            if (project.CustomBlocks != null)
            {
                foreach (var block in project.CustomBlocks)
                {
                    // Every custom block is re-attached, so moved blocks rebind. Regular blocks
                    // are re-attached only when they have no wall.
                    AttachBlockToNearestWallAndPlane(block, project);
                }
            }
            foreach (var block in project.Blocks.Where(b => b.ParentLineId == Guid.Empty))
            {
                AttachBlockToNearestWallAndPlane(block, project);
            }

            // The view model state is copied into a fresh warehouse, offcuts are rebuilt from
            // final blocks, then the result is pushed back.
            var warehouse = new ProjectWarehouse();
            warehouseVm.ExportToCoreWarehouse(warehouse);

            warehouse.RebuildDynamicOffcutsFromFinalBlocks(project.Blocks, project);
            warehouseVm.ImportFromCoreWarehouse(warehouse);
            warehouseVm.LoadProjectSpecification(project);
        }
    }
}
