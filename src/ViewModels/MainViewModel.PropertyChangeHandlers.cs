/*
 * These are the change handlers that the MVVM toolkit's generated property setters call after a
 * value changes. They keep the view model's dependent state in step with that change. Loading a
 * project resets the modified flag, applies any locked layout parity, and then either rebuilds the
 * layout or refreshes the status text and specifications. Switching views shows or hides the side
 * panels, and tool flags switch each other off. Corner side and category for block insertion
 * update each other, with _isSyncingInsertCorner guarding against recursion.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using DaltaZo.Constants;
using DaltaZo.Models;
using DaltaZo.Services;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using HelixToolkit.Wpf;

namespace DaltaZo.ViewModels;

public partial class MainViewModel : ObservableObject
{
    partial void OnCurrentProjectChanged(ProjectDocument? value)
    {
        // Loading a project is not an edit, so the flag is cleared first.
        IsModified = false;
        OnPropertyChanged("");

        if (value != null)
        {
            value.ResolveLinks();
            ActivePlane = value.GetActivePlane();
        }

        if (value != null && value.LockedLayoutParity.HasValue)
        {
            IsReverseLayoutSelected = value.LockedLayoutParity.Value;
        }

        // An automatic rebuild runs only when the project has at least one line or contour.
        // IsModified is cleared again after the rebuild so a freshly loaded project does not look
        // edited, and the return skips the status and refresh steps below.
        if (value != null && IsAutoRebuild &&
            ((value.Lines != null && value.Lines.Count > 0) || (value.Contours != null && value.Contours.Count > 0)))
        {
            RebuildLayout();
            IsModified = false;
            OnPropertyChanged("");
            return;
        }

        if (value != null && value.Blocks != null && value.Blocks.Count > 0)
        {
            StatusMessage = $"{value.Blocks.Count}";
            OptimizerMessage = value.LockedLayoutParity.HasValue
                ? "" + (value.LockedLayoutParity.Value ? "" : "") + ""
                : "";
        }
        else
        {
            StatusMessage = "";
            OptimizerMessage = "";
        }

        // This runs on every path except the auto-rebuild one, including when the project is null.
        RefreshLayoutsAndSpecifications(true);
        OnPropertyChanged("");
    }

    partial void OnIsAutoRebuildChanged(bool value)
    {
        if (value)
        {
            RebuildLayout();
            return;
        }

        // Turning auto rebuild off restores the reverse-layout choice from the project's locked
        // parity. Without a locked parity the current choice is kept.
        if (CurrentProject?.LockedLayoutParity.HasValue == true)
        {
            IsReverseLayoutSelected = CurrentProject.LockedLayoutParity.Value;
        }
    }

    // 3D-вид и склад скрывают дерево проекта и инспектор, 2D и студия чертежа показывают их.
    partial void OnCurrentViewChanged(object? value)
    {
        if (value == _view3D || value == _warehouseView)
        {
            IsProjectTreeVisible = false;
            IsInspectorVisible = false;
            return;
        }

        if (value == _view2D || value == _drawingStudioView)
        {
            IsProjectTreeVisible = true;
            IsInspectorVisible = true;
        }

        // Only the drawing studio goes on to the hint check.
        if (value != _drawingStudioView)
        {
            return;
        }

        // The hint is shown when there is no project, no contour list, or no contour with lines.
        // ContextIdle posts it behind the work already queued for the view switch.
        if (!(CurrentProject?.Contours?.Any(contour => contour.Lines.Count > 0) ?? false))
        {
            Application.Current?.Dispatcher.BeginInvoke(new Action(ShowDrawingStudioHint), DispatcherPriority.ContextIdle);
        }
    }

    partial void OnIsAlignBlockActiveChanged(bool value)
    {
        // Align and dock exclude each other and every other tool. Clearing IsDockBlockActive here
        // calls its handler with false, which does nothing.
        if (value)
        {
            IsSelectToolActive = false;
            IsMove3DActive = false;
            IsRotate3DActive = false;
            IsRuler3DActive = false;
            IsNewBlockWallActive = false;
            IsNewBlockCornerActive = false;
            IsNewBlockWallPanelOpen = false;
            IsNewBlockCornerPanelOpen = false;
            IsDockBlockActive = false;
            StatusMessage = "";
        }
    }

    partial void OnIsDockBlockActiveChanged(bool value)
    {
        if (value)
        {
            IsSelectToolActive = false;
            IsMove3DActive = false;
            IsRotate3DActive = false;
            IsRuler3DActive = false;
            IsNewBlockWallActive = false;
            IsNewBlockCornerActive = false;
            IsNewBlockWallPanelOpen = false;
            IsNewBlockCornerPanelOpen = false;
            IsAlignBlockActive = false;
            StatusMessage = "";
        }
    }

    partial void OnIsNewBlockWallActiveChanged(bool value)
    {
        // Entering wall insertion turns auto rebuild off. If it was on, this runs
        // OnIsAutoRebuildChanged(false), which may reapply the locked parity.
        if (value)
        {
            IsAutoRebuild = false;
            InsertIsCorner = false;
            RefreshInsertCatalogOptions(false);
        }
    }

    partial void OnIsNewBlockCornerActiveChanged(bool value)
    {
        if (value)
        {
            IsAutoRebuild = false;
            InsertIsCorner = true;
            RefreshInsertCatalogOptions(true);
        }
    }

    partial void OnIsNewBlockWallPanelOpenChanged(bool value)
    {
        if (value)
        {
            InsertIsCorner = false;
            InsertBlockComment = string.Empty;
            RefreshInsertCatalogOptions(false);
        }
    }

    partial void OnIsNewBlockCornerPanelOpenChanged(bool value)
    {
        if (value)
        {
            InsertIsCorner = true;
            // Opening the corner panel also clears the cut option, which the wall panel leaves as
            // is.
            InsertIsCornerCut = false;
            InsertBlockComment = string.Empty;
            RefreshInsertCatalogOptions(true);
        }
    }

    partial void OnInsertPanelCountChanged(int value)
    {
        // Zero or negative counts are ignored and the current panel layout is kept.
        if (value <= 0)
        {
            return;
        }

        RefreshInsertPanelLayout();
    }

    // Сторона углового блока и категория синхронизируются друг с другом;
    // флаг не даёт обработчикам вызывать друг друга по кругу.
    partial void OnInsertIsLeftCornerChanged(bool value)
    {
        if (InsertIsCorner && !_isSyncingInsertCorner)
        {
            _isSyncingInsertCorner = true;
            try
            {
                string category = ApplyCornerSideToCategory(InsertBlockCategory, value);
                // The ordinal check avoids assigning an identical string. When the category does
                // change, OnInsertBlockCategoryChanged runs, sees the flag set, skips syncing the
                // side back, and still refreshes the preview. The preview is therefore refreshed
                // twice.
                if (!string.Equals(InsertBlockCategory, category, StringComparison.Ordinal))
                {
                    InsertBlockCategory = category;
                }
            }
            finally
            {
                _isSyncingInsertCorner = false;
            }

            UpdateInsertPreview();
        }
    }

    partial void OnInsertBlockCategoryChanged(string value)
    {
        // A blank category returns before the preview is updated.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        if (InsertIsCorner && !_isSyncingInsertCorner)
        {
            _isSyncingInsertCorner = true;
            try
            {
                // The category's suffix picks the side, and a category with neither suffix leaves
                // the side unchanged. Setting InsertIsLeftCorner enters its handler, which finds
                // the flag set and does nothing.
                if (value.EndsWith(ProjectConstants.LeftCorner, StringComparison.OrdinalIgnoreCase))
                {
                    InsertIsLeftCorner = true;
                }
                else if (value.EndsWith(ProjectConstants.RightCorner, StringComparison.OrdinalIgnoreCase))
                {
                    InsertIsLeftCorner = false;
                }
            }
            finally
            {
                _isSyncingInsertCorner = false;
            }
        }

        // The preview is refreshed for every non-blank category, whether or not a corner is being
        // inserted.
        UpdateInsertPreview();
    }
}
