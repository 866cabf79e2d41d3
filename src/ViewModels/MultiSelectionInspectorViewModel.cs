using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DaltaZo.Models;
using System;
using System.Linq;

namespace DaltaZo.ViewModels
{
    /// <summary>
    /// A container ViewModel that handles multi-selection inspection.
    /// Dynamically reveals specialized bulk editors (Lines, Openings, or Blocks)
    /// depending on the types present in the current multi-select set.
    /// </summary>
    public partial class MultiSelectionInspectorViewModel : ObservableObject
    {
        private readonly MainViewModel _mainVm;
        /// <summary>
        /// This may be null. Every delete path invokes it last.
        /// </summary>
        private readonly Action _onDeleteOrRefreshCallback;

        private readonly LineGroupSelectionViewModel _lineGroup;
        private readonly OpeningGroupSelectionViewModel _openingGroup;
        private readonly BlockGroupSelectionViewModel _blockGroup;

        public LineGroupSelectionViewModel LineGroup => _lineGroup;
        public OpeningGroupSelectionViewModel OpeningGroup => _openingGroup;
        public BlockGroupSelectionViewModel BlockGroup => _blockGroup;

        public bool HasLineGroup => LineGroup != null && LineGroup.Count > 0;
        public bool HasOpeningGroup => OpeningGroup != null && OpeningGroup.TotalCount > 0;
        public bool HasBlockGroup => BlockGroup != null && BlockGroup.Count > 0;

        /// <summary>
        /// Constructor defining the aggregated multi-select state.
        /// </summary>
        public MultiSelectionInspectorViewModel(
            MainViewModel mainVm,
            LineGroupSelectionViewModel lineGroup,
            OpeningGroupSelectionViewModel openingGroup,
            BlockGroupSelectionViewModel blockGroup,
            Action? onDeleteOrRefreshCallback = null)
        {
            _mainVm = mainVm;
            _lineGroup = lineGroup;
            _openingGroup = openingGroup;
            _blockGroup = blockGroup;
            _onDeleteOrRefreshCallback = onDeleteOrRefreshCallback;
        }

        /// <summary>
        /// Command to delete all elements in the selected multi-select set.
        /// For blocks, it applies a targeted removal directly from collections without full rebuild.
        /// </summary>
        [RelayCommand]
        private void DeleteSelectedGroup()
        {
            // With no project nothing is deleted, and the callback is not invoked.
            if (_mainVm.CurrentProject == null) return;

            // 1. If it is primarily a group of Blocks
            if (HasBlockGroup && BlockGroup != null)
            {
                // Blocks take precedence, so any selected lines or openings in the same selection
                // are left untouched. The undo snapshot is taken before anything is removed.
                _mainVm.SaveStateForUndo();
                _mainVm.IsAutoRebuild = false; // Prevent MainViewModel.Blocks from being regenerated

                // Remove blocks from both the custom list and the block list
                foreach (var block in BlockGroup.Blocks.ToList())
                {
                    // Each block is removed from both lists, so a block that appears in only one
                    // of them is still deleted.
                    _mainVm.CurrentProject.CustomBlocks.Remove(block);
                    _mainVm.CurrentProject.Blocks.Remove(block);
                }

                // The selection and inspector are cleared because they still point at removed
                // items.
                _mainVm.SelectedItem = null;
                _mainVm.CurrentInspectorView = null;
                _mainVm.MarkAsModified();
                _mainVm.Refresh3DScene();
                _mainVm.RefreshLayoutsAndSpecifications(true);
                _onDeleteOrRefreshCallback?.Invoke();
                return;
            }

            // 2. If it is primarily a group of Openings
            if (HasOpeningGroup && !HasLineGroup && OpeningGroup != null)
            {
                // This branch runs only when no lines are selected. Openings mixed with lines fall
                // through to the general delete.
                _mainVm.SaveStateForUndo();

                // Safely gather collection of all lines (from project lines and contours)
                var allLines = new System.Collections.Generic.List<LineModel>();
                if (_mainVm.CurrentProject.Lines != null)
                {
                    allLines.AddRange(_mainVm.CurrentProject.Lines);
                }
                if (_mainVm.CurrentProject.Contours != null)
                {
                    foreach (var contour in _mainVm.CurrentProject.Contours)
                    {
                        if (contour.Lines != null)
                        {
                            // Null entries in contour lines are skipped here.
                            allLines.AddRange(contour.Lines.Where(l => l != null));
                        }
                    }
                }

                // Remove all selected openings from their parent line's Openings collection
                var selectedOpeningIds = OpeningGroup.ActiveOpenings.Select(o => o.Id).ToHashSet();

                // Openings are matched by Id rather than by reference, so every copy with a
                // selected Id is removed from every line that holds it.
                foreach (var line in allLines)
                {
                    if (line.Openings == null) continue;

                    // The matches are copied first so that the Openings collection is not changed
                    // while it is being enumerated.
                    var openingsToRemove = line.Openings
                        .Where(o => selectedOpeningIds.Contains(o.Id))
                        .ToList();

                    foreach (var opening in openingsToRemove)
                    {
                        line.Openings.Remove(opening);
                    }
                }

                _mainVm.SelectedItem = null;
                _mainVm.CurrentInspectorView = null;
                _mainVm.MarkAsModified();

                // With auto-rebuild on, the whole layout is regenerated. Otherwise only layouts
                // and specifications are refreshed.
                if (_mainVm.IsAutoRebuild)
                {
                    _mainVm.RebuildLayout();
                }
                else
                {
                    _mainVm.RefreshLayoutsAndSpecifications(true);
                }

                _onDeleteOrRefreshCallback?.Invoke();
                return;
            }

            // 3. Line grouping or mixed selection: Fallback to MainViewModel.DeleteCommand
            _mainVm.DeleteCommand(null);
            _mainVm.CurrentInspectorView = null;
            _onDeleteOrRefreshCallback?.Invoke();
        }
    }
}
