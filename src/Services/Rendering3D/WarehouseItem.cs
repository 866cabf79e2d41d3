/*
 * Holds one block piece in a warehouse: its size, edge shapes, role, whether it is in use and
 * where, and its lineage back to an installed root block through parent offcuts. All properties
 * are settable and start at defaults. Clone copies an item so the copy can be changed on its own.
 * The copy still shares some referenced objects with the source.
 */
using System;
using DaltaZo.Constants;
using DaltaZo.Models;
namespace DaltaZo.Services.Rendering3D
{
    public class WarehouseItem
    {
        /// <summary>
        /// Each new instance gets a fresh Guid, but Clone overwrites it with the source's Id, so a
        /// clone and its original share one identity.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public WallBlockSystem? BlockSystem { get; set; }
        public string SourcePlaneName { get; set; } = "";
        public string SourceBlockName { get; set; } = "";
        public string SourceWallMark { get; set; } = "";
        public double Length { get; set; }
        public double Width { get; set; }
        /// <summary>
        /// Defaults to the project's course height, so an item built without an explicit Height is
        /// one course tall.
        /// </summary>
        public double Height { get; set; } = ProjectConstants.CourseHeight;
        public EdgeTopology LeftEdge { get; set; }
        public EdgeTopology RightEdge { get; set; }
        public bool IsUserInventory { get; set; }
        public int AvailableFromCourse { get; set; }
        public OffcutSourceInfo? SourceInfo { get; set; }
        public WarehouseItemStatus Status { get; set; }
        public Guid? UsedInBlockId { get; set; }
        public int? UsedInCourseIndex { get; set; }
        public Guid? UsedInLineId { get; set; }
        public string UsedInWallMark { get; set; } = "";
        public string UsedInPlaneName { get; set; } = "";
        public BlockRole Role { get; set; } = BlockRole.Wall;
        public BlockShapeType Shape { get; set; }
        public bool IsReinforced { get; set; }
        public DaltaZo.ViewModels.UserInventoryItemViewModel? OriginUiItem { get; set; }
        public Guid? ParentOffcutId { get; set; }
        /// <summary>
        /// Starts at 1 unless set, and Clone carries the source's value over.
        /// </summary>
        public int ChainStep { get; set; } = 1;
        public Guid? RootSourceBlockId { get; set; }
        public string RootSourceWallMark { get; set; } = "";
        public int RootSourceCourseIndex { get; set; }
        public double RootInstalledBlockLength { get; set; }
        public double ParentOffcutLength { get; set; }
        public double ConsumedLengthInWall { get; set; }
        public double RemainderOffcutLength { get; set; }
/// <summary>
/// Copies every property listed here. SourceInfo becomes a new OffcutSourceInfo filled from its
/// four copied values, so editing the clone's SourceInfo leaves the original's untouched.
/// BlockSystem and OriginUiItem are copied as references, so changes made inside those objects show
/// through both items. A property added to the class but not here gets its default in the clone:
/// for example, Height becomes the course height and ChainStep becomes 1.
/// </summary>
public WarehouseItem Clone() => new WarehouseItem
        {
            Id = this.Id,
            BlockSystem = this.BlockSystem,
            SourcePlaneName = this.SourcePlaneName,
            SourceBlockName = this.SourceBlockName,
            SourceWallMark = this.SourceWallMark,
            Length = this.Length,
            Width = this.Width,
            Height = this.Height,
            LeftEdge = this.LeftEdge,
            RightEdge = this.RightEdge,
            IsUserInventory = this.IsUserInventory,
            AvailableFromCourse = this.AvailableFromCourse,
            SourceInfo = this.SourceInfo == null ? null : new OffcutSourceInfo
            {
                SourceBlockId = this.SourceInfo.SourceBlockId,
                SourceCourseIndex = this.SourceInfo.SourceCourseIndex,
                SourceLineId = this.SourceInfo.SourceLineId,
                Description = this.SourceInfo.Description
            },
            Status = this.Status,
            UsedInBlockId = this.UsedInBlockId,
            UsedInCourseIndex = this.UsedInCourseIndex,
            UsedInLineId = this.UsedInLineId,
            UsedInWallMark = this.UsedInWallMark,
            UsedInPlaneName = this.UsedInPlaneName,
            Role = this.Role,
            Shape = this.Shape,
            IsReinforced = this.IsReinforced,
            OriginUiItem = this.OriginUiItem,
            ParentOffcutId = this.ParentOffcutId,
            ChainStep = this.ChainStep,
            RootSourceBlockId = this.RootSourceBlockId,
            RootSourceWallMark = this.RootSourceWallMark,
            RootSourceCourseIndex = this.RootSourceCourseIndex,
            RootInstalledBlockLength = this.RootInstalledBlockLength,
            ParentOffcutLength = this.ParentOffcutLength,
            ConsumedLengthInWall = this.ConsumedLengthInWall,
            RemainderOffcutLength = this.RemainderOffcutLength
        };
    }
}
