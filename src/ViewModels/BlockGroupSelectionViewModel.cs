/*
 * Lets a group of selected blocks be edited as one: each summary property shows the value all
 * blocks share, or null when they differ, and setting one writes that value to every block. The
 * constructor drops duplicate entries and builds the summary; RefreshSummaryFromBlocks writes the
 * backing fields directly and raises change notices while isRefreshing is set, so the setters
 * ignore those echoes. A setter that gets a real change calls an Apply method, which runs inside
 * the main view model's RunPreservingSelection and saves an undo state before changing any block.
 * The system, width and catalog edits lock each block into the project's CustomBlocks and attach
 * it to a wall through LockAndAttach, then re-read the summary and refresh the scene in
 * FinishGroupEdit. ApplyLocked does its own project bookkeeping instead.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace DaltaZo.ViewModels;

public class BlockGroupSelectionViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    private readonly MainViewModel mainViewModel;
    private readonly List<Models.BlockModel> blocks;
    private readonly Action? onChanged;
    /// <summary>
    /// The option lists are cleared and refilled in place by UpdateAvailableOptions, so anything
    /// bound to them keeps the same collection instance.
    /// </summary>
    private readonly ObservableCollection<double> availableWidths = [];
    private readonly ObservableCollection<Models.BlockCatalogItem> availableCatalogItems = [];
    /// <summary>
    /// True only while RefreshSummaryFromBlocks runs; every setter returns at once while it is set,
    /// so a refresh never starts an Apply.
    /// </summary>
    private bool isRefreshing;
    /// <summary>
    /// These four nullable fields hold the shared value of the group, or null when the blocks
    /// disagree.
    /// </summary>
    private int? blockSystemIndex;
    private double? width;
    private Models.BlockCatalogItem? selectedCatalogItem;
    private bool? isLocked;
    public IReadOnlyList<Models.BlockModel> Blocks => this.blocks;
    public int Count => this.blocks.Count;
    public string HeaderTitle => $"РЕДАКТИРОВАНИЕ ВЫДЕЛЕННОГО ПЕРЕКРЫТИЯ КЛАДКИ (БЛОКОВ: {this.Count} шт)";
    public ObservableCollection<double> AvailableWidths => this.availableWidths;
    public ObservableCollection<Models.BlockCatalogItem> AvailableCatalogItems => this.availableCatalogItems;

    public int? BlockSystemIndex
    {
        get => this.blockSystemIndex;
        set
        {
            // Null, which a mixed group shows, and negative indices are ignored and never clear
            // the value.
            if (this.isRefreshing || !value.HasValue || value.Value < 0) return;
            // Index 1 selects Ralmebex and any other non-negative index selects Regular. This matches
            // the enum cast used when the summary is built.
            Models.WallBlockSystem system = value.Value == 1 ? Models.WallBlockSystem.Ralmebex : Models.WallBlockSystem.Regular;
            // When every block already has this system, only the field is stored, so no undo step
            // or scene refresh happens. An empty group falls through to ApplyBlockSystem, which
            // returns at once.
            if (this.blocks.Count > 0 && this.blocks.All(b => b.BlockSystem == system))
            {
                this.SetProperty(ref this.blockSystemIndex, value, nameof(this.BlockSystemIndex));
                return;
            }
            if (this.SetProperty(ref this.blockSystemIndex, value, nameof(this.BlockSystemIndex)))
                this.ApplyBlockSystem(system);
        }
    }

    public double? Width
    {
        get => this.width;
        set
        {
            if (this.isRefreshing || !value.HasValue || value.Value <= 0) return;
            // Widths within 0.5 count as equal, so blocks at 399.8 and 400.2 already match a new
            // value of 400.
            if (this.blocks.Count > 0 && this.blocks.All(b => Math.Abs(b.Width - value.Value) < 0.5))
            {
                // nameof(Models.BlockModel.Width) gives the string "Width", the same name as this
                // property.
                this.SetProperty(ref this.width, value, nameof(Models.BlockModel.Width));
                return;
            }
            if (this.SetProperty(ref this.width, value, nameof(Models.BlockModel.Width)))
                this.ApplyWidth(value.Value);
        }
    }

    public Models.BlockCatalogItem? SelectedCatalogItem
    {
        get => this.selectedCatalogItem;
        set
        {
            if (this.isRefreshing || value == null) return;
            // Blocks match the item by Id alone; other fields may still differ.
            if (this.blocks.Count > 0 && this.blocks.All(b => b.CatalogItemId == value.Id))
            {
                this.SetProperty(ref this.selectedCatalogItem, value, nameof(this.SelectedCatalogItem));
                return;
            }
            if (this.SetProperty(ref this.selectedCatalogItem, value, nameof(this.SelectedCatalogItem)))
                this.ApplyCatalogItem(value);
        }
    }

    public bool? IsLocked
    {
        get => this.isLocked;
        set
        {
            if (this.isRefreshing || !value.HasValue) return;
            if (this.blocks.Count > 0 && this.blocks.All(b => b.IsLocked == value.Value))
            {
                this.SetProperty(ref this.isLocked, value, nameof(Models.BlockModel.IsLocked));
                return;
            }
            if (this.SetProperty(ref this.isLocked, value, nameof(Models.BlockModel.IsLocked)))
                this.ApplyLocked(value.Value);
        }
    }

    public BlockGroupSelectionViewModel(MainViewModel mainVm, IEnumerable<Models.BlockModel> blocks, Action? onChangedCallback = null)
    {
        this.mainViewModel = mainVm;
        // Distinct follows BlockModel's equality, so a block listed twice is edited once.
        this.blocks = blocks.Distinct().ToList();
        this.onChanged = onChangedCallback;
        this.RefreshSummaryFromBlocks();
    }

    public void RefreshSummaryFromBlocks()
    {
        // For an empty group every summary field stays null.
        if (this.blocks.Count == 0) return;
        this.isRefreshing = true;
        try
        {
            Models.WallBlockSystem firstSystem = this.blocks[0].BlockSystem;
            this.blockSystemIndex = this.blocks.All(b => b.BlockSystem == firstSystem) ? (int)firstSystem : null;
            // The field was set without its setter, so the change notice is raised by hand.
            this.OnPropertyChanged(nameof(this.BlockSystemIndex));
            // Options are rebuilt after the system index is known and before the catalog lookup
            // below, which searches only these items.
            this.UpdateAvailableOptions();

            double firstWidth = this.blocks[0].Width;
            // Widths 300 and 300.3 show 300; widths 300 and 400 show null.
            this.width = this.blocks.All(b => Math.Abs(b.Width - firstWidth) < 0.5) ? firstWidth : null;
            this.OnPropertyChanged(nameof(Models.BlockModel.Width));

            Guid? firstCatalogItemId = this.blocks[0].CatalogItemId;
            // Null when any block has no catalog id, when the ids differ, or when the id is not
            // among the active items of the current system.
            this.selectedCatalogItem = firstCatalogItemId.HasValue && this.blocks.All(b => b.CatalogItemId == firstCatalogItemId) ? this.AvailableCatalogItems.FirstOrDefault(item => item.Id == firstCatalogItemId.Value) : null;
            this.OnPropertyChanged(nameof(this.SelectedCatalogItem));

            bool firstLocked = this.blocks[0].IsLocked;
            this.isLocked = this.blocks.All(b => b.IsLocked == firstLocked) ? firstLocked : null;
            this.OnPropertyChanged(nameof(Models.BlockModel.IsLocked));
        }
        finally
        {
            this.isRefreshing = false;
        }
    }

    private void UpdateAvailableOptions()
    {
        this.AvailableWidths.Clear();
        this.AvailableCatalogItems.Clear();
        // For a mixed group, the first block's system chooses the options. Anything other than Ralmebex
        // is offered Regular options.
        Models.WallBlockSystem system = (this.blockSystemIndex.HasValue ? (Models.WallBlockSystem)this.blockSystemIndex.Value : this.blocks[0].BlockSystem) == Models.WallBlockSystem.Ralmebex ? Models.WallBlockSystem.Ralmebex : Models.WallBlockSystem.Regular;
        foreach (double thickness in Services.BlockCatalogService.Instance.GetAvailableWallThicknesses(system))
            this.AvailableWidths.Add(thickness);
        // Only active catalog items of the chosen system are offered.
        foreach (Models.BlockCatalogItem item in Services.BlockCatalogService.Instance.GetActiveItems().Where(i => i.BlockSystem == system).ToList())
            this.AvailableCatalogItems.Add(item);
    }

    #region Методы обновления свойств (Инфо-панель)
    private void ApplyBlockSystem(Models.WallBlockSystem val)
    {
        // Without a current project nothing changes and no undo state is saved.
        if (this.blocks.Count == 0 || this.mainViewModel.CurrentProject == null) return;

        this.mainViewModel.RunPreservingSelection(() =>
        {
            // The undo state is taken before the first block changes, so one undo reverts the
            // whole group.
            this.mainViewModel.SaveStateForUndo();
            // Auto rebuild is switched off here, and FinishGroupEdit only refreshes the 3D scene,
            // so the layout is not regenerated over these edits.
            this.mainViewModel.IsAutoRebuild = false;

            List<double> widths = Services.BlockCatalogService.Instance.GetAvailableWallThicknesses(val);

            foreach (Models.BlockModel block in this.blocks)
            {
                // Offcut, warehouse and source data are cleared on every block the edit touches.
                block.IsOffcut = false;
                block.WarehouseItemId = null;
                block.SourceInfo = null;
                block.BlockSystem = val;
                // A width within 0.5 of an available thickness is kept; otherwise the first
                // thickness is used. If the list is empty, the width stays.
                if (widths.Count > 0 && !widths.Any(w => Math.Abs(w - block.Width) < 0.5))
                    block.Width = widths[0];

                if (val == Models.WallBlockSystem.Ralmebex)
                {
                    block.Shape = Models.BlockShapeType.Regular;
                    // Ralmebex height follows width: 300 wide gives the flat course height, any
                    // other width the normal Ralmebex course height.
                    block.Height = Math.Abs(block.Width - 300.0) < 0.5 ? Constants.ProjectConstants.RalmebexFlatCourseHeight : Constants.ProjectConstants.RalmebexCourseHeight;
                    block.LeftEdge = Models.EdgeTopology.FlatCut;
                    block.RightEdge = Models.EdgeTopology.FlatCut;
                    block.IsTenonCutOff = false;
                    // Reinforced blocks keep their length even when it is longer than a standard
                    // Ralmebex block.
                    if (block.Length > Constants.ProjectConstants.RalmebexBlockLength && !block.IsReinforced)
                        block.Length = Constants.ProjectConstants.RalmebexBlockLength;
                }
                else
                {
                    block.Height = Constants.ProjectConstants.CourseHeight;
                }

                // On a match, the catalog id, mark prefix and orderable factory length follow the
                // item. Without one, the old CatalogItemId stays and only FactoryLength falls back
                // to the system's standard length.
                Models.BlockCatalogItem? matched = Services.BlockCatalogService.Instance.MatchBlockModel(block);
                if (matched != null)
                {
                    block.CatalogItemId = matched.Id;
                    block.CustomMarkPrefix = matched.MarkPrefix;
                    block.FactoryLength = matched.GetOrderableFactoryLength(block.Length);
                }
                else
                {
                    block.FactoryLength = val == Models.WallBlockSystem.Ralmebex ? Constants.ProjectConstants.RalmebexBlockLength : Constants.ProjectConstants.RegularBlockLength;
                }

                this.LockAndAttach(block);
            }

            this.FinishGroupEdit();
        });
    }

    private void ApplyWidth(double val)
    {
        if (this.blocks.Count == 0 || this.mainViewModel.CurrentProject == null) return;

        this.mainViewModel.RunPreservingSelection(() =>
        {
            this.mainViewModel.SaveStateForUndo();
            this.mainViewModel.IsAutoRebuild = false;

            foreach (Models.BlockModel block in this.blocks)
            {
                block.IsOffcut = false;
                block.WarehouseItemId = null;
                block.SourceInfo = null;
                // Regular blocks keep their height; only Ralmebex height depends on the new width.
                block.Width = val;
                
                if (block.BlockSystem == Models.WallBlockSystem.Ralmebex)
                    block.Height = Math.Abs(val - 300.0) < 0.5 ? Constants.ProjectConstants.RalmebexFlatCourseHeight : Constants.ProjectConstants.RalmebexCourseHeight;

                Models.BlockCatalogItem? matched = Services.BlockCatalogService.Instance.MatchBlockModel(block);
                // Without a match, CatalogItemId, prefix and FactoryLength stay as they were.
                if (matched != null)
                {
                    block.CatalogItemId = matched.Id;
                    block.CustomMarkPrefix = matched.MarkPrefix;
                    block.FactoryLength = matched.GetOrderableFactoryLength(block.Length);
                }

                this.LockAndAttach(block);
            }

            this.FinishGroupEdit();
        });
    }

    private void ApplyCatalogItem(Models.BlockCatalogItem val)
    {
        if (this.blocks.Count == 0 || this.mainViewModel.CurrentProject == null) return;

        this.mainViewModel.RunPreservingSelection(() =>
        {
            this.mainViewModel.SaveStateForUndo();
            this.mainViewModel.IsAutoRebuild = false;

            foreach (Models.BlockModel block in this.blocks)
            {
                block.IsOffcut = false;
                block.WarehouseItemId = null;
                block.SourceInfo = null;
                block.CatalogItemId = val.Id;
                block.CustomMarkPrefix = val.MarkPrefix;
                block.BlockSystem = val.BlockSystem;
                block.Role = val.Role;
                block.Shape = val.Shape;
                block.IsReinforced = val.IsReinforcedLintel;
                block.LeftEdge = val.LeftEdge;
                block.RightEdge = val.RightEdge;

                // A Ralmebex item that may be laid on its side keeps a block that is already 300 wide
                // at 300, and the item's width becomes the height. For example, an item 200 wide
                // gives a block 300 wide and 200 high.
                if (val.BlockSystem == Models.WallBlockSystem.Ralmebex && val.AllowLayOnSide && Math.Abs(block.Width - 300.0) < 0.5)
                {
                    block.Width = 300.0;
                    block.Height = val.Width;
                }
                else
                {
                    block.Width = val.Width;
                    block.Height = val.Height;
                }

                // A fixed-length item forces both length and factory length to the item length.
                if (val.IsEffectivelyFixedLength)
                {
                    block.Length = val.Length;
                    block.FactoryLength = val.Length;
                }
                else
                {
                    // Other items clamp the current length to the item's range. With MinCutLength
                    // 100 and Length 600, a block 700 long becomes 600 and one 50 long becomes
                    // 100.
                    block.Length = Math.Clamp(block.Length, val.MinCutLength, val.Length);
                    block.FactoryLength = val.GetOrderableFactoryLength(block.Length);
                }

                // Only non-Ralmebex blocks at least 1 shorter than their factory length count as cut.
                // They lose the tenon, and an unknown left edge becomes a flat cut.
                bool cut = val.BlockSystem != Models.WallBlockSystem.Ralmebex && block.FactoryLength - block.Length >= 1.0;
                block.IsTenonCutOff = cut;
                if (cut && block.LeftEdge == Models.EdgeTopology.Unknown)
                    block.LeftEdge = Models.EdgeTopology.FlatCut;

                this.LockAndAttach(block);
            }

            this.FinishGroupEdit();
        });
    }

    private void ApplyLocked(bool val)
    {
        if (this.blocks.Count == 0 || this.mainViewModel.CurrentProject == null) return;

        this.mainViewModel.RunPreservingSelection(() =>
        {
            this.mainViewModel.SaveStateForUndo();

            foreach (Models.BlockModel block in this.blocks)
            {
                block.IsLocked = val;
                if (val)
                {
                    // Locking adds the block to CustomBlocks once and attaches it to the nearest
                    // wall and plane.
                    if (!this.mainViewModel.CurrentProject.CustomBlocks.Contains(block))
                        this.mainViewModel.CurrentProject.CustomBlocks.Add(block);

                    Services.CornerCutService.AttachBlockToNearestWallAndPlane(block, this.mainViewModel.CurrentProject);
                }
                else
                {
                    // Unlocking only takes the block out of CustomBlocks.
                    this.mainViewModel.CurrentProject.CustomBlocks.Remove(block);
                }
            }

            this.mainViewModel.MarkAsModified();
            if (this.mainViewModel.IsAutoRebuild) this.mainViewModel.RebuildLayout();
            else this.mainViewModel.Refresh3DScene();

            // The callback runs last, after the project is marked modified and the scene or layout
            // is updated.
            this.onChanged?.Invoke();
        });
    }
    #endregion

    /// <summary>
    /// Locks a block, adds it to CustomBlocks only if it is not already there, and attaches it to
    /// the nearest wall and plane. With no current project only the lock flag is set.
    /// </summary>
    private void LockAndAttach(Models.BlockModel blockModel)
    {
        blockModel.IsLocked = true;
        if (this.mainViewModel.CurrentProject != null)
        {
            if (!this.mainViewModel.CurrentProject.CustomBlocks.Contains(blockModel))
                this.mainViewModel.CurrentProject.CustomBlocks.Add(blockModel);
            Services.CornerCutService.AttachBlockToNearestWallAndPlane(blockModel, this.mainViewModel.CurrentProject);
        }
    }

    private void FinishGroupEdit()
    {
        // The summary is read back from the edited blocks first, so the properties show values the
        // Apply step derived, such as a snapped width or a changed height.
        this.RefreshSummaryFromBlocks();
        this.mainViewModel.MarkAsModified();
        this.mainViewModel.Refresh3DScene();
        this.onChanged?.Invoke();
    }
}
