/*
 * Handles selection changes and the project-file commands of the main view model. A new selection
 * first loses the previous item's handlers, then gets the inspector matching its type, has its
 * plane made active, and is subscribed, so that later edits reach the type-specific handlers and a
 * debounced layout rebuild. Other commands capture an opening, line or block from the selection as
 * an insertion template kept in fields, and the insert command later applies whichever template is
 * set to the current selection. The file commands share one rule: with unsaved changes they ask
 * first, and they give up when a requested save leaves the project still modified.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HelixToolkit.Wpf;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DaltaZo.Models;
using DaltaZo.Services;
using DaltaZo.Services.Persistence;
using DaltaZo.Constants;
using DaltaZo.Helpers;
using DaltaZo.Core.Models;
using DaltaZo.Views;
using DaltaZo.Views.Inspector;

namespace DaltaZo.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Runs whenever the selection is replaced. The four subscriptions left by the previous item
    /// are removed before the field changes, so no handler for the old item is still attached when
    /// the new item is being set up.
    /// </summary>
    private void OnSelectedItemChanged(object? value)
    {
        if (_activeWallLengthBinding != null)
        {
            _activeWallLengthBinding.PropertyChanged -= OnWallLengthPropertyChanged;
            _activeWallLengthBinding = null;
        }
        
        if (_activeLineBinding != null)
        {
            _activeLineBinding.PropertyChanged -= OnSelectedLinePropertyChanged;
            _activeLineBinding = null;
        }
        if (_activeContourBinding != null)
        {
            _activeContourBinding.PropertyChanged -= OnSelectedContourPropertyChanged;
            _activeContourBinding = null;
        }
        if (_activeOpeningBinding != null)
        {
            _activeOpeningBinding.PropertyChanged -= OnSelectedOpeningPropertyChanged;
            _activeOpeningBinding = null;
        }

        _selectedItem = value;
        OnPropertyChanged(nameof(SelectedItem));

        // Each branch points one inspector view at the item and makes it current, in the order
        // node, line, opening, dimension, plane, contour, block.
        if (SelectedItem is NodeModel node)
        {
            // Синхронизируем активную плоскость с родительской плоскостью узла
            if (CurrentProject != null && node.PlaneId != Guid.Empty)
            {
                // A node whose PlaneId matches a project plane makes that plane active. The
                // inequality check avoids setting a plane that is already active, and an unknown
                // PlaneId leaves the active plane alone.
                var parentPlane = CurrentProject.Planes.FirstOrDefault(p => p.Id == node.PlaneId);
                if (parentPlane != null && ActivePlane != parentPlane)
                {
                    ActivePlane = parentPlane;
                }
            }

            NodeInspectorView.DataContext = node;
            CurrentInspectorView = NodeInspectorView;
        }
        else if (SelectedItem is LineModel line)
        {
            // Синхронизируем активную плоскость с родительской плоскостью линии
            if (CurrentProject != null)
            {
                if (line.PlaneId != Guid.Empty)
                {
                    var parentPlane = CurrentProject.Planes.FirstOrDefault(p => p.Id == line.PlaneId);
                    if (parentPlane != null && ActivePlane != parentPlane)
                    {
                        ActivePlane = parentPlane;
                    }
                }

                // Each flag is true when this line points at another line or any project line
                // points at it. Example: if line B has ParallelToLineId equal to A's Id, selecting
                // A sets A.HasParallelConstraint even though A.ParallelToLineId is null. Only
                // CurrentProject.Lines is searched for references.
                line.HasParallelConstraint = line.ParallelToLineId.HasValue || CurrentProject.Lines.Any(l => l.ParallelToLineId == line.Id);
                line.HasPerpendicularConstraint = line.PerpendicularToLineId.HasValue || CurrentProject.Lines.Any(l => l.PerpendicularToLineId == line.Id);
                line.HasEqualLengthConstraint = line.EqualLengthToLineId.HasValue || CurrentProject.Lines.Any(l => l.EqualLengthToLineId == line.Id);
            }

            // The line is kept so that the next selection change can detach
            // OnSelectedLinePropertyChanged from it.
            _activeLineBinding = line;
            LineInspectorView.DataContext = line;
            CurrentInspectorView = LineInspectorView;
            line.PropertyChanged += OnSelectedLinePropertyChanged;
        }
        else if (SelectedItem is OpeningModel opening)
        {
            // Any property changes raised during SyncOpeningSelection happen before
            // OnSelectedOpeningPropertyChanged is attached, so they do not reach it.
            SyncOpeningSelection(opening);
            _activeOpeningBinding = opening;
            OpeningInspectorView.DataContext = opening;
            CurrentInspectorView = OpeningInspectorView;
            opening.PropertyChanged += OnSelectedOpeningPropertyChanged;
        }
        else if (SelectedItem is DimensionModel dim)
        {
            DimensionInspectorView.DataContext = dim;
            CurrentInspectorView = DimensionInspectorView;
        }
        else if (SelectedItem is PlaneModel plane)
        {
            PlaneInspectorView.DataContext = plane;
            CurrentInspectorView = PlaneInspectorView;

            // Selecting a plane also makes it the active plane.
            if (ActivePlane != plane)
            {
                ActivePlane = plane;
            }
        }
        else if (SelectedItem is ContourModel contour)
        {
            // Синхронизируем плоскость контура из наследуемой модели или дочерней линии
            if (CurrentProject != null)
            {
                var pId = contour.PlaneId;
                // A contour without its own plane takes the plane of its first line and keeps it,
                // so the next selection already finds PlaneId set. A contour with no lines and an
                // empty PlaneId is not synchronised.
                if (pId == Guid.Empty && contour.Lines != null && contour.Lines.Count > 0)
                {
                    pId = contour.Lines[0].PlaneId;
                    contour.PlaneId = pId;
                }

                if (pId != Guid.Empty)
                {
                    var parentPlane = CurrentProject.Planes.FirstOrDefault(p => p.Id == pId);
                    if (parentPlane != null)
                    {
                        // The resolved plane object is written onto the contour every time it is
                        // selected, even when that plane is already active.
                        contour.Plane = parentPlane;
                        if (ActivePlane != parentPlane)
                        {
                            ActivePlane = parentPlane;
                        }
                    }
                }
            }

            _activeContourBinding = contour;
            ContourInspectorView.DataContext = contour;
            CurrentInspectorView = ContourInspectorView;
            contour.PropertyChanged += OnSelectedContourPropertyChanged;
        }
        else if (SelectedItem is BlockModel block)
        {
            BlockInspectorView.DataContext = block;
            CurrentInspectorView = BlockInspectorView;
        }
        else
        {
            // Any other value, including null, clears the inspector.
            CurrentInspectorView = null;
        }

        // Every selected item that raises PropertyChanged also feeds the rebuild debounce, except
        // planes. Lines, openings and contours therefore carry two handlers, one type-specific and
        // this one.
        if (SelectedItem is INotifyPropertyChanged notifySelected && !(SelectedItem is PlaneModel))
        {
            _activeWallLengthBinding = notifySelected;
            _activeWallLengthBinding.PropertyChanged += OnWallLengthPropertyChanged;
        }
    }

    /// <summary>
    /// Debounces rebuilds for a change to any property, whatever the sender or property name. Each
    /// change stores a deadline 400 ms ahead and waits that long. Edits at 0, 100 and 250 ms start
    /// three waits, but the first two find the deadline replaced and return, so only the last one
    /// rebuilds, at about 650 ms.
    /// </summary>
    private async void OnWallLengthPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        var deadline = _wallRebuildTimer = DateTime.UtcNow.AddMilliseconds(400);
        await Task.Delay(400);
        // Once it has passed unmoved, the layout is rebuilt once (on the UI thread), while
        // auto-rebuild is on.
        if (_wallRebuildTimer != deadline || !IsAutoRebuild) return;
        RebuildLayout();
    }

    // === УМНОЕ ПРИМЕНЕНИЕ К ВЫБОРКЕ ===
    [RelayCommand]
    private void ApplySpecializedToSelected()
    {
        // A multi-selection takes priority. Block groups are checked first, then openings, then
        // lines, and the first non-empty group is captured before the method returns. If no group
        // matches, the single-selection checks below still run.
        if (CurrentInspectorView is FrameworkElement fe && 
            fe.DataContext is MultiSelectionInspectorViewModel mvm)
        {
            if (mvm.HasBlockGroup && mvm.BlockGroup != null && mvm.BlockGroup.Blocks.Count > 0)
            {
                // Сохраняем выделенные блоки как новые стартовые значения для кнопки "Вставить доборный элемент" (с блокировкой позиции)
                _insertedBlockDims.Clear();
                // Every selected block is cloned, so later edits to the originals leave the stored
                // templates unchanged. Each clone already has a new Id and is locked.
                foreach (var sb in mvm.BlockGroup.Blocks)
                {
                    _insertedBlockDims.Add(CloneBlockForInsertion(sb));
                }
                StatusMessage = UiTextHelper.Format(
                    "Габариты {0} выбранных блоков сохранены для вставки.",
                    "Dimensions of {0} selected blocks were saved for insertion.",
                    _insertedBlockDims.Count);
                return;
            }
            else if (mvm.HasOpeningGroup && mvm.OpeningGroup != null && mvm.OpeningGroup.ActiveOpenings.Count > 0)
            {
                // Only the first active opening of the group becomes the template; the others are
                // ignored.
                var firstOpening = mvm.OpeningGroup.ActiveOpenings[0];
                _insertOpening = new OpeningInsertTemplate(firstOpening.Type, firstOpening.Width, firstOpening.Height, firstOpening.Elevation);
                StatusMessage = UiTextHelper.Format(
                    "Параметры {0} сохранены для вставки в другие линии ({1}×{2} мм).",
                    "Parameters of {0} were saved for insertion into other lines ({1}×{2} mm).",
                    firstOpening.TypeName,
                    firstOpening.Width.ToString("F0"),
                    firstOpening.Height.ToString("F0"));
                return;
            }
            else if (mvm.HasLineGroup && mvm.LineGroup != null && mvm.LineGroup.Lines.Count > 0)
            {
                // Only the first line of the group supplies the block system, thickness, course
                // count and alignment.
                var firstLine = mvm.LineGroup.Lines[0];
                _insertLineTemplate = new LineInsertTemplate(firstLine.BlockSystemIndex, firstLine.Thickness, firstLine.CourseCount, firstLine.Alignment);
                // A BlockSystemIndex of 1 is reported as frame and any other value as shingle,
                // here and in the later status messages.
                StatusMessage = UiTextHelper.Format(
                    "Параметры линии ({0}, {1} мм) сохранены для вставки в другие линии.",
                    "Line parameters ({0}, {1} mm) were saved for insertion into other lines.",
                    firstLine.BlockSystemIndex == 1 ? UiTextHelper.Text("Рама", "Frame") : UiTextHelper.Text("Черепица", "Shingle"),
                    firstLine.Thickness.ToString("F0"));
                return;
            }
        }

        // With a single selection, an opening, a line or a block replaces only its own template
        // field. The other stored templates stay as they were.
        if (SelectedItem is OpeningModel op)
        {
            _insertOpening = new OpeningInsertTemplate(op.Type, op.Width, op.Height, op.Elevation);
            StatusMessage = UiTextHelper.Format(
                "Параметры {0} сохранены для вставки в другие линии ({1}×{2} мм).",
                "Parameters of {0} were saved for insertion into other lines ({1}×{2} mm).",
                op.TypeName,
                op.Width.ToString("F0"),
                op.Height.ToString("F0"));
        }
        else if (SelectedItem is LineModel ln)
        {
            _insertLineTemplate = new LineInsertTemplate(ln.BlockSystemIndex, ln.Thickness, ln.CourseCount, ln.Alignment);
            StatusMessage = UiTextHelper.Format(
                "Параметры линии ({0}, {1}, {2} рядов) сохранены для вставки в другие линии.",
                "Line parameters ({0}, {1}, {2} courses) were saved for insertion into other lines.",
                ln.BlockSystemIndex == 1 ? UiTextHelper.Text("Рама", "Frame") : UiTextHelper.Text("Черепица", "Shingle"),
                ln.Thickness.ToString("F0"),
                ln.CourseCount);
        }
        else if (SelectedItem is BlockModel blockItem)
        {
            // A single block replaces the whole stored list with one clone.
            _insertedBlockDims.Clear();
            _insertedBlockDims.Add(CloneBlockForInsertion(blockItem));
            StatusMessage = UiTextHelper.Format(
                "Габариты выбранного блока ({0}×{1}×{2} мм) сохранены для вставки.",
                "Dimensions of the selected block ({0}×{1}×{2} mm) were saved for insertion.",
                blockItem.Length.ToString("F0"),
                blockItem.Width.ToString("F0"),
                blockItem.Height.ToString("F0"));
        }
        else
        {
            StatusMessage = UiTextHelper.Text(
                "Выберите проём, линию или блок, чтобы сохранить их параметры для вставки.",
                "Select an opening, line or block to save its parameters for insertion.");
        }
    }

    // === МАССОВОЕ ПРИМЕНЕНИЕ ПАРАМЕТРОВ ПРОЕМА ===
    private void ApplyOpeningParametersToLines(List<LineModel> targetLines, OpeningInsertTemplate parameters)
    {
        // Adds one new opening, centred, to each target line that is long enough. The undo
        // snapshot is taken before the loop, even if no line ends up changed.
        if (CurrentProject == null) return;
        SaveStateForUndo();

        OpeningModel? lastAdded = null;
        int addedCount = 0;

        foreach (var line in targetLines)
        {
            double len = line.Length;
            // A line must be at least 100 longer than the opening width (millimetres, per the
            // messages). A 950 line with a 900 opening is skipped because 950 < 1000.
            if (len < parameters.Width + 100.0) continue;

            // DistanceFromStart centres the opening and rounds to a whole number, with halves
            // going to the even neighbour. A 3001 line with a 900 opening gives 2101 / 2 = 1050.5,
            // which rounds to 1050. Math.Max keeps the result from going below zero.
            var newOp = new OpeningModel
            {
                Type = parameters.Type,
                Width = parameters.Width,
                Height = parameters.Height,
                Elevation = parameters.Elevation,
                DistanceFromStart = Math.Max(0.0, Math.Round((len - parameters.Width) / 2.0))
            };

            line.Openings.Add(newOp);
            // Each line is synced with its contours straight after its opening is added.
            SyncLineWithContours(line);
            lastAdded = newOp;
            addedCount++;
        }

        if (addedCount > 0)
        {
            MarkAsModified();
            // With auto-rebuild on, the layout is regenerated; otherwise only layouts and
            // specifications are refreshed, passing true.
            if (IsAutoRebuild)
            {
                RebuildLayout();
            }
            else
            {
                RefreshLayoutsAndSpecifications(true);
            }

            // The new opening is selected only when exactly one line took it. That selection
            // routes the inspector to it through OnSelectedItemChanged.
            if (addedCount == 1 && lastAdded != null)
            {
                SelectedItem = lastAdded;
            }
            // The plan canvas is found in the visual tree and repainted if present; the same step
            // follows the edits elsewhere in this file.
            FindVisualChild<CadCanvas>(Plan2DView)?.InvalidateVisual();
            StatusMessage = UiTextHelper.Format(
                "Параметры проема ({0} mm) успешно назначены на {1} выбранных линиях.",
                "Opening parameters ({0} mm) were assigned to {1} selected lines.",
                $"{parameters.Width.ToString("F0")}×{parameters.Height.ToString("F0")}",
                addedCount);
        }
        else
        {
            StatusMessage = UiTextHelper.Text(
                "Не удалось применить параметры: на выбранных линиях недостаточно места.",
                "Failed to apply parameters: not enough space on the selected lines.");
        }
    }

    // === ПРИМЕНЕНИЕ ПАРАМЕТРОВ К ВЫБОРКЕ ЛИНИЙ ===
    private void ApplyLineParametersToLines(List<LineModel> targetLines, LineInsertTemplate parameters)
    {
        // Copies all four wall parameters onto every target line, whatever its length. The edits
        // and the contour sync, called with true, run inside the delegate handed to
        // RunPreservingSelection. This method takes no undo snapshot itself.
        if (CurrentProject == null) return;

        RunPreservingSelection(() =>
        {
            foreach (var line in targetLines)
            {
                line.BlockSystemIndex = parameters.BlockSystemIndex;
                line.Thickness = parameters.Thickness;
                line.CourseCount = parameters.CourseCount;
                line.Alignment = parameters.Alignment;

                SyncLineWithContours(line, true);
            }
        });

        FindVisualChild<CadCanvas>(Plan2DView)?.InvalidateVisual();

        StatusMessage = UiTextHelper.Format(
            "Параметры стены ({0}, {1} мм) успешно применены к выбранным линиям.",
            "Wall parameters ({0}, {1} mm) were applied to the selected lines.",
            parameters.BlockSystemIndex == 1 ? UiTextHelper.Text("Рама", "Frame") : UiTextHelper.Text("Черепица", "Shingle"),
            parameters.Thickness.ToString("F0"));
    }

    // === ЯВНОЕ ПРИМЕНЕНИЕ ПАРАМЕТРОВ ТОЛЬКО К ВЫДЕЛЕННОМУ ПРОЕМУ ===
    private void ApplyOpeningParametersToThisOpening(OpeningModel activeOpening, OpeningInsertTemplate parameters)
    {
        // The selected opening is updated first, so it changes even when there is no project.
        activeOpening.Type = parameters.Type;
        activeOpening.Width = parameters.Width;
        activeOpening.Height = parameters.Height;
        activeOpening.Elevation = parameters.Elevation;

        if (CurrentProject == null) return;

        // Collects the project's own lines plus every non-null line of every contour. A line found
        // in both places is visited twice, which only writes the same values again.
        var allLines = new List<LineModel>();
        if (CurrentProject.Lines != null)
        {
            allLines.AddRange(CurrentProject.Lines);
        }
        if (CurrentProject.Contours != null)
        {
            foreach (var c in CurrentProject.Contours)
            {
                if (c.Lines != null)
                {
                    allLines.AddRange(c.Lines.Where(l => l != null));
                }
            }
        }

        foreach (var ln in allLines)
        {
            if (ln.Openings != null)
            {
                // Every opening with the selected opening's Id, on any collected line, receives
                // the same four values.
                foreach (var owned in ln.Openings.Where(o => o.Id == activeOpening.Id))
                {
                    owned.Type = parameters.Type;
                    owned.Width = parameters.Width;
                    owned.Height = parameters.Height;
                    owned.Elevation = parameters.Elevation;
                }
            }
        }
    }

    // ==================== МЕТОДЫ ВСТАВКИ И КОПИРОВАНИЯ ДОБОРНЫХ БЛОКОВ ====================
    [RelayCommand]
    private void InsertBlocksIntoSelectedLines()
    {
        // Applies the stored templates in a fixed priority. In 3D mode, stored blocks are
        // inserted. Otherwise a stored opening template edits a selected opening. Otherwise the
        // target lines receive the opening template if one is set, else the line template.
        if (CurrentProject == null) return;

        if (Is3DMode && _insertedBlockDims.Count > 0)
        {
            SaveStateForUndo();
            // Auto-rebuild is switched off before the blocks are added and stays off afterwards.
            IsAutoRebuild = false;
            BlockModel? lastInserted = null;

            foreach (var bDim in _insertedBlockDims)
            {
                // The stored template is cloned again on each insert, so repeated presses add
                // independent blocks.
                var newBlock = CloneBlockForInsertion(bDim);
                newBlock.Id = Guid.NewGuid();
                newBlock.IsLocked = true;

                // Сдвиг на 400 мм по X для отображения вне других строений
                ShiftBlockCoordinates(newBlock, 400.0);

                // The same instance is added to both CustomBlocks and Blocks.
                CurrentProject.CustomBlocks.Add(newBlock);
                CurrentProject.Blocks.Add(newBlock);
                lastInserted = newBlock;
            }

            if (lastInserted != null)
            {
                // Only the last inserted block becomes the selection.
                SelectedItem = lastInserted;
            }

            MarkAsModified();
            RefreshLayoutsAndSpecifications(true);
            StatusMessage = UiTextHelper.Format(
                "Вставлено в 3D-сцену {0} отдельных доборных блоков.",
                "Inserted {0} separate filler blocks into the 3D scene.",
                _insertedBlockDims.Count);
            return;
        }

        // A selected opening takes priority over lines. When an opening template is stored, the
        // selected opening is edited in place rather than a new opening being added.
        if (_insertOpening != null && SelectedItem is OpeningModel selectedOpening)
        {
            RunPreservingSelection(() => ApplyOpeningParametersToThisOpening(selectedOpening, _insertOpening));
            FindVisualChild<CadCanvas>(Plan2DView)?.InvalidateVisual();
            StatusMessage = UiTextHelper.Format(
                "Параметры проёма ({0}×{1} мм) применены к выделенному проёму.",
                "Opening parameters ({0}×{1} mm) were applied to the selected opening.",
                _insertOpening.Width.ToString("F0"),
                _insertOpening.Height.ToString("F0"));
            return;
        }

        var targetLines = new List<LineModel>();

        // A single selected line is the target; otherwise the lines of a multi-selection line
        // group are used.
        if (SelectedItem is LineModel currentLine)
        {
            targetLines.Add(currentLine);
        }
        else if (CurrentInspectorView is FrameworkElement fe && 
            fe.DataContext is MultiSelectionInspectorViewModel mvm &&
            mvm.HasLineGroup && mvm.LineGroup != null)
        {
            targetLines.AddRange(mvm.LineGroup.Lines);
        }

        if (targetLines.Count > 0)
        {
            // The opening template outranks the line template when both are stored.
            if (_insertOpening != null)
            {
                ApplyOpeningParametersToLines(targetLines, _insertOpening);
                return;
            }
            if (_insertLineTemplate != null)
            {
                ApplyLineParametersToLines(targetLines, _insertLineTemplate);
                return;
            }
        }
        
        // Reached when there are no target lines, or when neither an opening nor a line template
        // is stored.
        StatusMessage = UiTextHelper.Text(
            "Выберите хотя бы одну линию для очистки или заполнения.",
            "Select at least one line to clear or fill.");
    }

    [RelayCommand]
    private void SelectAllOnActivePlane()
    {
        if (CurrentProject == null) return;

        // Switches to the plan view first, because the 2D canvas performs the selection.
        if (CurrentView != Plan2DView) SetView2DCommand.Execute(null);

        var canvas = FindVisualChild<DaltaZo.Views.CadCanvas>(Plan2DView);
        if (canvas != null)
        {
            // The status message is set only when a canvas was found.
            canvas.SelectAllOnActivePlane();
            StatusMessage = UiTextHelper.Text(
                "Все элементы выделены (Ctrl+A). Теперь можно перетаскивать группу одной рамкой захвата.",
                "All elements selected (Ctrl+A). You can now drag the whole group with a single marquee.");
        }
    }

    [RelayCommand]
    private void DeleteFromSpecificationRow()
    {
        // A multi-selection is deleted through the group's own command; otherwise DeleteCommand
        // handles the single selection. Both paths then repaint the canvas.
        if (CurrentInspectorView is FrameworkElement fe && 
            fe.DataContext is MultiSelectionInspectorViewModel mvm)
        {
            mvm.DeleteSelectedGroupCommand.Execute(null);
            FindVisualChild<CadCanvas>(Plan2DView)?.InvalidateVisual();
        }
        else
        {
            DeleteCommand(null);
            FindVisualChild<CadCanvas>(Plan2DView)?.InvalidateVisual();
        }
    }

    /// <summary>
    /// Makes a deep copy through a System.Text.Json round trip, so only what the serializer writes
    /// and reads back with default options survives. A null result falls back to a blank
    /// BlockModel, which still gets the new Id and the lock.
    /// </summary>
    private static BlockModel CloneBlockForInsertion(BlockModel source)
    {
        // Глубокий клон блока через JSON с гарантированным заданием уникального нового ID
        var jsonStr = System.Text.Json.JsonSerializer.Serialize(source);
        var copy = System.Text.Json.JsonSerializer.Deserialize<BlockModel>(jsonStr) ?? new BlockModel();
        copy.Id = Guid.NewGuid();
        copy.IsLocked = true; // Блокировка смещения для вставляемых элементов
        return copy;
    }

    /// <summary>
    /// Only the first public, readable and writable double property found from this list, in order,
    /// is shifted. If none exists, the block's Position is shifted along X.
    /// </summary>
    private static void ShiftBlockCoordinates(BlockModel block, double deltaX)
    {
        // Динамическое смещение координаты Start по оси X через Reflection
        var xProps = new[] { "X1", "StartX", "X", "Start_X", "PositionX", "OffsetX" };
        var type = block.GetType();
        foreach (var px in xProps)
        {
            var prop = type.GetProperty(px, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (prop != null && prop.CanRead && prop.CanWrite && prop.PropertyType == typeof(double))
            {
                double val = (double)(prop.GetValue(block) ?? 0.0);
                // Example: a StartX of 1200 becomes 1600 with the 400 passed by the insert
                // command. The method then returns, so Position and any later names stay
                // untouched.
                prop.SetValue(block, val + deltaX);
                return;
            }
        }
        // Point3D is a struct, so a new value with X moved is built and assigned back.
        block.Position = new Point3D(block.Position.X + deltaX, block.Position.Y, block.Position.Z);
    }

    /// <summary>
    /// Depth-first search in visual-tree order. Each element is tested before its children, the
    /// start element included, and the first match is returned. Null input or no match gives null.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject? obj) where T : DependencyObject
    {
        if (obj == null) return null;
        if (obj is T t) return t;
        int cnt = System.Windows.Media.VisualTreeHelper.GetChildrenCount(obj);
        for (int i = 0; i < cnt; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(obj, i);
            var res = FindVisualChild<T>(child);
            if (res != null) return res;
        }
        return null;
    }

// === КОМАНДЫ ГЛАВНОГО МЕНЮ ФАЙЛОВ ПРОЕКТА ===
    [RelayCommand]
    private void NewProject()
    {
        // Unsaved changes bring up Yes/No/Cancel. Cancel aborts and No discards. Yes saves, then
        // aborts if the project is still modified, as happens when the Save As dialog is cancelled
        // or saving throws.
        if (IsModified)
        {
            var result = System.Windows.MessageBox.Show(
                UiTextHelper.Text(
                    "В текущем проекте есть несохраненные изменения. Сохранить их перед созданием нового проекта?",
                    "The current project has unsaved changes. Save them before creating a new project?"),
                UiTextHelper.Text("Новый проект", "New project"),
                System.Windows.MessageBoxButton.YesNoCancel,
                System.Windows.MessageBoxImage.Warning);

            if (result == System.Windows.MessageBoxResult.Cancel) return;
            if (result == System.Windows.MessageBoxResult.Yes)
            {
                SaveProject();
                if (IsModified) return;
            }
        }

        // Clearing the path makes the next save ask for a file name. The selection is cleared and
        // the undo history replaced before the new document is installed.
        _currentFilePath = null;
        SelectedItem = null;
        _undoRedoManager = new();
        CurrentProject = new ProjectDocument();
        IsModified = false;
        OnPropertyChanged(nameof(WindowTitle));
    }

    [RelayCommand]
    private void OpenProject()
    {
        if (IsModified)
        {
            var result = System.Windows.MessageBox.Show(
                UiTextHelper.Text(
                    "В текущем проекте есть несохраненные изменения. Сохранить их перед открытием другого проекта?",
                    "The current project has unsaved changes. Save them before opening another project?"),
                UiTextHelper.Text("Открыть проект", "Open project"),
                System.Windows.MessageBoxButton.YesNoCancel,
                System.Windows.MessageBoxImage.Warning);

            if (result == System.Windows.MessageBoxResult.Cancel) return;
            if (result == System.Windows.MessageBoxResult.Yes)
            {
                SaveProject();
                if (IsModified) return;
            }
        }

        // The file dialog opens only after the unsaved-changes question is settled with the same
        // rules as NewProject.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = UiTextHelper.Text(
                "Проекты конструктора ПСБ (*.json)|*.json|Все файлы (*.*)|*.*",
                "DaltaZo projects (*.json)|*.json|All files (*.*)|*.*"),
            DefaultExt = ".json"
        };

        if (dlg.ShowDialog() == true)
        {
            // Cancelling the dialog leaves the current project open.
            LoadProjectFromFile(dlg.FileName);
        }
    }

    public void LoadProjectFromFile(string filePath)
    {
        // A blank or missing path returns without any message.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return;

        try
        {
            var doc = _persistence.Load(filePath);
            if (doc != null)
            {
                // Blocks the document uses but the catalog lacks are restored into the catalog
                // before the document is shown. The message lists at most 10 of their names.
                var restored = DaltaZo.Services.BlockCatalogService.Instance.RestoreMissingBlocksFromProject(doc);
                if (restored.Count > 0)
                {
                    System.Windows.MessageBox.Show(
                        UiTextHelper.Format(
                            "При загрузке жестко восстановлено {0} типовых блоков, которых не было в каталоге:\n\n{1}{2}\n\nШаблоны успешно восстановлены и безопасно интегрированы в текущую базу!",
                            "During loading, {0} standard blocks that were missing from the catalog were restored:\n\n{1}{2}\n\nThe templates were restored and safely integrated into the current database!",
                            restored.Count,
                            string.Join("\n", restored.Take(10)),
                            restored.Count > 10 ? UiTextHelper.Text("\n... и другие.", "\n... and others.") : UiTextHelper.Text("", "")),
                        UiTextHelper.Text("Восстановление каталога блоков", "Block catalog restoration"),
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                }

                // The project name follows the file name, so a file renamed on disk opens under
                // its new name. A null document leaves everything unchanged.
                _currentFilePath = filePath;
                doc.ProjectName = Path.GetFileNameWithoutExtension(filePath);

                SelectedItem = null;
                _undoRedoManager = new();
                CurrentProject = doc;
                IsModified = false;
                OnPropertyChanged(nameof(WindowTitle));
            }
        }
        catch (Exception ex)
        {
            // Any exception from loading or restoring is reported here. The previous project stays
            // current, because CurrentProject is assigned only after those steps.
            System.Windows.MessageBox.Show(
                UiTextHelper.Format("Ошибка при открытии проекта:\n{0}", "Error while opening the project:\n{0}", ex.Message),
                UiCatalog.ErrorTitle, 
                System.Windows.MessageBoxButton.OK, 
                System.Windows.MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void SaveProject()
    {
        // Without a known path, the save becomes Save As.
        if (string.IsNullOrEmpty(_currentFilePath))
        {
            SaveProjectAs();
            return;
        }

        try
        {
            // The catalog snapshot is written into the project before it is persisted, so the
            // snapshot is part of the saved file.
            DaltaZo.Services.BlockCatalogService.Instance.SaveCatalogSnapshotToProject(CurrentProject);
            _persistence.Save(_currentFilePath, CurrentProject);
            // IsModified is cleared only after Save returns without throwing. The callers in this
            // file check it to tell whether the save worked.
            IsModified = false;
            OnPropertyChanged(nameof(WindowTitle));
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                UiTextHelper.Format("Ошибка при сохранении проекта:\n{0}", "Error while saving the project:\n{0}", ex.Message),
                UiCatalog.ErrorTitle, 
                System.Windows.MessageBoxButton.OK, 
                System.Windows.MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void SaveProjectAs()
    {
        // The suggested file name is the project name, or a default when there is no project.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = UiTextHelper.Text(
                "Проекты конструктора ПСБ (*.json)|*.json",
                "DaltaZo projects (*.json)|*.json"),
            DefaultExt = ".json",
            FileName = CurrentProject?.ProjectName ?? UiTextHelper.Text("Новый_проект", "New_project")
        };

        if (dlg.ShowDialog() == true)
        {
            try
            {
                // The path and project name change before the save is attempted, so they keep the
                // new file even if saving throws, and a later plain save writes there. Cancelling
                // the dialog changes nothing and leaves IsModified set.
                _currentFilePath = dlg.FileName;
                if (CurrentProject != null)
                {
                    CurrentProject.ProjectName = Path.GetFileNameWithoutExtension(dlg.FileName);
                }
                DaltaZo.Services.BlockCatalogService.Instance.SaveCatalogSnapshotToProject(CurrentProject);
                _persistence.Save(_currentFilePath, CurrentProject);
                IsModified = false;
                OnPropertyChanged(nameof(WindowTitle));
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    UiTextHelper.Format("Ошибка при сохранении проекта:\n{0}", "Error while saving the project:\n{0}", ex.Message),
                    UiCatalog.ErrorTitle, 
                    System.Windows.MessageBoxButton.OK, 
                    System.Windows.MessageBoxImage.Error);
            }
        }
    }

    [RelayCommand]
    private void Exit()
    {
        // Without unsaved changes, the application shuts down straight away.
        if (IsModified)
        {
            var result = System.Windows.MessageBox.Show(
                UiTextHelper.Text(
                    "В проекте есть несохраненные изменения. Сохранить их перед выходом?",
                    "The project has unsaved changes. Save them before exiting?"),
                UiTextHelper.Text("Выход", "Exit"),
                System.Windows.MessageBoxButton.YesNoCancel,
                System.Windows.MessageBoxImage.Question);

            if (result == System.Windows.MessageBoxResult.Cancel) return;
            if (result == System.Windows.MessageBoxResult.Yes)
            {
                SaveProject();
                // A save that was cancelled or failed keeps the application open, as the window's
                // own closing question does: the window cannot cancel a shutdown.
                if (IsModified) return;
            }
            else
            {
                // "No" discards the changes, so the closing window does not ask a second time.
                IsModified = false;
            }
        }
        // Shutdown follows a completed save or the No answer.
        System.Windows.Application.Current.Shutdown();
    }

// === РАСШИРЕННЫЕ НАСТРОЙКИ ПРОГРАММЫ ===
    [RelayCommand]
    private void ShowSettings()
    {
        var win = new DaltaZo.Views.SettingsWindow
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        // Settings are applied only when the dialog returns true.
        if (win.ShowDialog() == true)
        {
            // The insert width is reset to the default wall thickness, truncated to an int. The
            // insert catalog options are then refreshed for the current corner flag.
            InsertBlockWidth = (int)DaltaZo.Constants.ProjectConstants.DefaultWallThickness;
            RefreshInsertCatalogOptions(InsertIsCorner);
            
            if (IsAutoRebuild)
                RebuildLayout();
            else
                Refresh3DScene();

            // Both the plan view's content and the view itself are invalidated, so the canvas
            // redraws with the new settings.
            var uiEl = Plan2DView.Content as UIElement;
            if (uiEl != null)
            {
                uiEl.InvalidateVisual();
            }
            Plan2DView.InvalidateVisual();

            StatusMessage = UiTextHelper.Text(
                "Настройки программы и отображение проекта успешно обновлены.",
                "Program settings and project display were updated successfully.");
        }
    }
}
