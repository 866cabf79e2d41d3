/*
 * Shows one editable summary for a group of selected openings and pushes any edit back into the
 * project as a single undoable step. A type filter picks the active subset.
 * RefreshSummaryFromOpenings sets each summary field to the value the whole subset shares, or null
 * when they differ. Setters that receive a real change call ApplyUndoableModification, which saves
 * undo state, edits the selected openings and their counterparts on project lines matched by Id,
 * and rebuilds or redraws the scene. A shared flag stops those setters from acting while a refresh
 * is raising notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DaltaZo.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DaltaZo.ViewModels;

public class OpeningGroupSelectionViewModel : ObservableObject
{
    private readonly MainViewModel _mainVm;
    private readonly List<OpeningModel> _openings;
    private readonly Action? _onChangedCallback;
    /// <summary>
    /// True only inside RefreshSummaryFromOpenings, so values that bound controls write back during
    /// its notifications are ignored by every setter.
    /// </summary>
    private bool _isUpdatingFromSelection;

    private OpeningGroupFilter _currentFilter;
    public int FilterIndex
    {
        get => (int)_currentFilter;
        set
        {
            // A negative index, such as the one a ComboBox sends when cleared, is dropped instead
            // of being clamped to 0.
            if (value < 0) return; // неожиданний сброс ComboBox при изоляции

            // Out-of-range values are pinned to the ends, so 7 becomes 3 and is then cast to the
            // filter enum.
            var newFilter = (OpeningGroupFilter)Math.Clamp(value, 0, 3);
            if (_currentFilter != newFilter)
            {
                _currentFilter = newFilter;
                OnPropertyChanged(nameof(FilterIndex));
                OnPropertyChanged(nameof(FilteredCountText));
                // The summaries are recomputed for the new subset, because a value shared by doors
                // alone may differ across all openings.
                RefreshSummaryFromOpenings();
            }
        }
    }

    /// <summary>
    /// The filtered cases build a new list on each read, while the default case returns the backing
    /// list itself.
    /// </summary>
    public List<OpeningModel> ActiveOpenings => _currentFilter switch
    {
        OpeningGroupFilter.WindowsOnly => _openings.Where(o => o.Type == OpeningType.Window).ToList(),
        OpeningGroupFilter.DoorsOnly => _openings.Where(o => o.Type == OpeningType.Door).ToList(),
        OpeningGroupFilter.GatesOnly => _openings.Where(o => o.Type == OpeningType.Gate).ToList(),
        _ => _openings
    };

    public int TotalCount => _openings.Count;
    public string HeaderTitle => $"Выбрано проёмов: {TotalCount}";
    public string FilteredCountText => $"Показано: {ActiveOpenings.Count} из {TotalCount}";

    /// <summary>
    /// Reads only the filtered subset, so with a windows-only filter this is false even when doors
    /// were selected.
    /// </summary>
    public bool HasDoorsInSelection => ActiveOpenings.Any(o => o.Type == OpeningType.Door); // активирует/скрывает блок распашки

    // === Редактируемые свойства-сводки с умным состоянием "туман войны" ===

    private int? _doorKindIndex;
    public int? DoorKindIndex
    {
        get => _doorKindIndex;
        set
        {
            // Null or negative values come from a cleared ComboBox and are dropped without
            // touching any opening.
            if (_isUpdatingFromSelection || !value.HasValue || value.Value < 0) return;
            var modifiedDoors = ActiveOpenings.Where(o => o.Type == OpeningType.Door).ToList();
            if (modifiedDoors.Count == 0) return;

            // If every door already has this kind, only the shown value changes, so no undo entry
            // is saved and no rebuild runs.
            if (modifiedDoors.All(o => o.DoorKindIndex == value.Value))
            {
                SetProperty(ref _doorKindIndex, value, nameof(DoorKindIndex));
                return;
            }

            if (SetProperty(ref _doorKindIndex, value, nameof(DoorKindIndex)))
            {
                ApplyUndoableModification(o =>
                {
                    // Non-door openings in the subset are left alone, because the kind only
                    // applies to doors.
                    if (o.Type == OpeningType.Door) o.DoorKindIndex = value.Value;
                });
                RefreshSummaryFromOpenings();
            }
        }
    }

    private OpeningType? _type;
    public OpeningType? Type
    {
        get => _type;
        set
        {
            if (_isUpdatingFromSelection || !value.HasValue) return;
            var selected = ActiveOpenings;

            // An empty subset falls through, but ApplyUndoableModification then returns at once.
            if (selected.Count > 0 && selected.All(o => o.Type == value.Value))
            {
                SetProperty(ref _type, value, nameof(Type));
                return;
            }

            if (SetProperty(ref _type, value, nameof(Type)))
            {
                ApplyUndoableModification(o => o.Type = value.Value);
                RefreshSummaryFromOpenings();
            }
        }
    }

    private double? _width;
    public double? Width
    {
        get => _width;
        set
        {
            // Widths under 100 are rejected. A match within 0.5 counts as unchanged, so typing
            // 1200.3 over a shared 1200 saves no undo entry.
            if (_isUpdatingFromSelection || !value.HasValue || value.Value < 100) return;
            var selected = ActiveOpenings;

            if (selected.Count > 0 && selected.All(o => Math.Abs(o.Width - value.Value) < 0.5))
            {
                SetProperty(ref _width, value, nameof(Width));
                return;
            }

            if (SetProperty(ref _width, value, nameof(Width)))
            {
                // Stored values are whole numbers. Math.Round rounds midpoints to even by default,
                // so 1200.5 becomes 1200 and 1201.5 becomes 1202.
                ApplyUndoableModification(o => o.Width = Math.Round(value.Value));
                RefreshSummaryFromOpenings();
            }
        }
    }

    private double? _height;
    public double? Height
    {
        get => _height;
        set
        {
            if (_isUpdatingFromSelection || !value.HasValue || value.Value < 100) return;
            var selected = ActiveOpenings;

            if (selected.Count > 0 && selected.All(o => Math.Abs(o.Height - value.Value) < 0.5))
            {
                SetProperty(ref _height, value, nameof(Height));
                return;
            }

            if (SetProperty(ref _height, value, nameof(Height)))
            {
                ApplyUndoableModification(o => o.Height = Math.Round(value.Value));
                RefreshSummaryFromOpenings();
            }
        }
    }

    private double? _elevation;
    public double? Elevation
    {
        get => _elevation;
        set
        {
            // Unlike width and height, elevation accepts 0, so only negative input is rejected.
            if (_isUpdatingFromSelection || !value.HasValue || value.Value < 0) return;
            var selected = ActiveOpenings;

            if (selected.Count > 0 && selected.All(o => Math.Abs(o.Elevation - value.Value) < 0.5))
            {
                SetProperty(ref _elevation, value, nameof(Elevation));
                return;
            }

            if (SetProperty(ref _elevation, value, nameof(Elevation)))
            {
                ApplyUndoableModification(o => o.Elevation = Math.Round(value.Value));
                RefreshSummaryFromOpenings();
            }
        }
    }

    public OpeningGroupSelectionViewModel(MainViewModel mainVm, IEnumerable<OpeningModel> openings, Action? onChangedCallback = null)
    {
        _mainVm = mainVm;
        // Duplicate Ids are collapsed, keeping the first instance, so one opening is never edited
        // twice.
        _openings = openings.DistinctBy(o => o.Id).ToList();
        _onChangedCallback = onChangedCallback;
        RefreshSummaryFromOpenings();
    }

    // Утилита кросс-проверки: если все в выборке имеют одно и то же — устанавливаем.
    // Иначе оставляем null (State Fog, отображается как пустой ComboBox / пустой TextBox).
    public void RefreshSummaryFromOpenings()
    {
        var selected = ActiveOpenings;
        _isUpdatingFromSelection = true;
        try
        {
            if (selected.Count == 0)
            {
                _type = null; _doorKindIndex = null;
                _width = null; _height = null; _elevation = null;
            }
            else
            {
                // Widths of 1000, 1000.3 and 999.8 all count as the same, but the tolerance is
                // measured against the first item only, not between each pair.
                _type = selected.All(o => o.Type == selected[0].Type) ? selected[0].Type : null;

                var doors = selected.Where(o => o.Type == OpeningType.Door).ToList();
                // Only doors take part here. A subset with no doors leaves this null, just as
                // mixed kinds do.
                _doorKindIndex = doors.Count > 0 && doors.All(o => o.DoorKindIndex == doors[0].DoorKindIndex)
                    ? doors[0].DoorKindIndex : null;

                _width = selected.All(o => Math.Abs(o.Width - selected[0].Width) < 0.5) ? selected[0].Width : null;
                _height = selected.All(o => Math.Abs(o.Height - selected[0].Height) < 0.5) ? selected[0].Height : null;
                _elevation = selected.All(o => Math.Abs(o.Elevation - selected[0].Elevation) < 0.5) ? selected[0].Elevation : null;
            }

            // The notifications go out while the guard flag is still set, so the UI re-reads the
            // new fields without starting any edits.
            OnPropertyChanged(nameof(Type));
            OnPropertyChanged(nameof(DoorKindIndex));
            OnPropertyChanged(nameof(HasDoorsInSelection));
            OnPropertyChanged(nameof(Width));
            OnPropertyChanged(nameof(Height));
            OnPropertyChanged(nameof(Elevation));
            OnPropertyChanged(nameof(FilteredCountText));
        }
        finally
        {
            _isUpdatingFromSelection = false;
        }
    }

    private void ApplyUndoableModification(Action<OpeningModel> modificationAction)
    {
        // The targets are taken before the change. After a Type edit, the refresh that follows
        // re-applies the filter, so the edited openings may drop out of the shown subset.
        var targets = ActiveOpenings;
        if (targets.Count == 0 || _mainVm.CurrentProject == null) return;

        _mainVm.RunPreservingSelection(() =>
        {
            // The snapshot is taken before any change, so undo restores the values as they were
            // before this edit.
            _mainVm.SaveStateForUndo();
            var project = _mainVm.CurrentProject;
            var targetGuidSet = targets.Select(o => o.Id).ToHashSet();

            // The group's own instances are edited first. The loop below then edits the openings
            // stored on project lines that have the same Ids.
            foreach (var target in targets) modificationAction(target);

            var allLines = new List<LineModel>();
            if (project.Lines != null) allLines.AddRange(project.Lines);
            if (project.Contours != null)
                foreach (var ct in project.Contours)
                    if (ct.Lines != null) allLines.AddRange(ct.Lines.Where(l => l != null));

            foreach (var line in allLines)
            {
                if (line.Openings == null) continue;
                double currentLength = line.Length;
                foreach (var opToUpdate in line.Openings.Where(o => targetGuidSet.Contains(o.Id)))
                {
                    // Each action sets a fixed value, so running it again on an object that was
                    // already edited changes nothing.
                    modificationAction(opToUpdate);
                    // On a line longer than 100, an opening that runs past the end is moved back.
                    // For length 3000, width 1200 and distance 2500, the end at 3700 is too far,
                    // so the distance becomes 1800. A width larger than the line gives a distance
                    // of 0.
                    if (currentLength > 100 && (opToUpdate.DistanceFromStart + opToUpdate.Width) > currentLength)
                        opToUpdate.DistanceFromStart = Math.Max(0, currentLength - opToUpdate.Width);
                }
            }

            _mainVm.MarkAsModified();

            // A full layout rebuild runs only when auto-rebuild is on. Otherwise only the 3D view
            // is redrawn.
            if (_mainVm.IsAutoRebuild) _mainVm.RebuildLayout();
            else _mainVm.Refresh3DScene();

            // The callback runs last, after the model and the scene have been updated.
            _onChangedCallback?.Invoke();
        });
    }
}
