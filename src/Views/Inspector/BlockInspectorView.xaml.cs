/*
 * Code-behind for an inspector panel bound to a BlockModel, where the lock checkbox and delete
 * button hand the block to listeners through events. Note edits are committed to the window's
 * MainViewModel when the note box loses focus, using the note captured when it gained focus.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DaltaZo.Models;
using DaltaZo.ViewModels;

namespace DaltaZo.Views.Inspector;

public partial class BlockInspectorView : UserControl
{
    /// <summary>
    /// Note captured on focus; LostFocus compares against it, then overwrites it with the committed
    /// text.
    /// </summary>
    private string? _previousNote;

    public event Action<BlockModel>? LockStatusChanged;
    public event Action<BlockModel>? DeleteRequested;

    public BlockInspectorView()
    {
        InitializeComponent();
    }

    private void LockCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not BlockModel block) return;
        // A null IsChecked leaves the block unchanged and raises no event.
        if (sender is CheckBox cb && cb.IsChecked.HasValue)
        {
            block.IsLocked = cb.IsChecked.Value;
            LockStatusChanged?.Invoke(block);
        }
    }

    private void NoteTextBox_GotFocus(object sender, RoutedEventArgs e)
    {
        if (DataContext is BlockModel block)
        {
            _previousNote = block.Note;
        }
    }

    private void NoteTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (DataContext is not BlockModel block) return;

        string? currentNote = block.Note;
        // Ordinal comparison, so two nulls count as equal and no undo entry is made.
        if (string.Equals(_previousNote, currentNote, StringComparison.Ordinal)) return;

        // Undo the change to allow saving to undo stack
        var vm = Window.GetWindow(this)?.DataContext as MainViewModel;
        if (vm != null && vm.CurrentProject != null)
        {
            // Read before the block is forced locked, so the refresh choice below reflects its
            // earlier state.
            bool wasLocked = block.IsLocked;

            // Undo change
            block.Note = _previousNote;

            // The previous note is put back first so the snapshot records the state before the
            // edit.
            vm.SaveStateForUndo();

            // Redo change
            block.Note = currentNote;
            block.IsLocked = true;

            if (!vm.CurrentProject.CustomBlocks.Contains(block))
                vm.CurrentProject.CustomBlocks.Add(block);

            vm.MarkAsModified();

            // A block that was just locked gets a full 3D refresh; an already locked one only
            // refreshes layouts and specifications.
            if (!wasLocked)
                vm.Refresh3DScene();
            else
                vm.RefreshLayoutsAndSpecifications(true);
        }
        _previousNote = currentNote;
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is BlockModel block)
        {
            DeleteRequested?.Invoke(block);
        }
    }
}
