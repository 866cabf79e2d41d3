using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using DaltaZo.Models;
using DaltaZo.Services;

namespace DaltaZo.ViewModels;

/// <summary>
/// Объединённая модель свойств для одной или нескольких линий (выделенный диапазон линий).
/// Параметры отражают общие значения выбранных линий. При установке значения — оно проецируется на все линии в наборе.
/// Значения null указывают, что линии в наборе имеют разные настройки для этого свойства.
/// </summary>
public class LineGroupSelectionViewModel : ObservableObject
{
    private readonly MainViewModel _mainViewModel;
    private readonly List<LineModel> _lines; // Уникальные выбранные линии (Unique selected lines collection)

    private readonly Action? _onChanged; // Опциональный callback при изменении (Optional change callback)

    private bool _isRefreshing = false; // Флаг подавления рекурсивных событий (Suppression flag for internal recursive updates)

    // Перепривязанные поля-значения (Backing field declarations)
    private int? _blockSystemIndex;
    private double? _thickness;
    private int? _courseCount;
    private int? _railingStyleIndex;
    private double? _railingHeight;
    private int? _railingRoofModeIndex;
    private BlockAlignment? _alignment;

    /// <summary>
    /// Выделенные линии (Selected lines)
    /// </summary>
    public IReadOnlyList<LineModel> Lines => _lines;

    /// <summary>
    /// Количество выделенных линий (Count of selected lines)
    /// </summary>
    public int Count => _lines.Count;

    /// <summary>
    /// Заголовок панели параметров (Panel header title)
    /// </summary>
    public string HeaderTitle => $"Параметры выделенных линий ({Count})";

    /// <summary>
    /// When lines have mixed systems the index is null, so this is false and IsMasonryMode is true.
    /// </summary>
    public bool IsBalconyRailingMode => _blockSystemIndex == (int)WallBlockSystem.RailingColumn; // Признак системы ограждений (Is railing block system flag)

    public bool IsMasonryMode => _blockSystemIndex != (int)WallBlockSystem.RailingColumn; // Признак системы стен (Is masonry block system flag)

    /// <summary>
    /// Список доступных толщин в зависимости от выделенной системы
    /// </summary>
    public List<double> AvailableThicknesses
    {
        get
        {
            if (_blockSystemIndex == (int)WallBlockSystem.RailingColumn)
            {
                return LineModel.AvailableRailingThicknesses.ToList();
            }

            // Every system other than railing and ArmoBlock, including a mixed (null) selection,
            // gets building-block thicknesses.
            return BlockCatalogService.Instance.GetAvailableWallThicknesses(_blockSystemIndex == (int)WallBlockSystem.ArmoBlock ? WallBlockSystem.ArmoBlock : WallBlockSystem.BuildingBlock);
        }
    }

    /// <summary>
    /// Система блоков
    /// </summary>
    public int? BlockSystemIndex
    {
        get => _blockSystemIndex;
        set
        {
            // Null (mixed values) and negative indices are ignored, so clearing the box never
            // writes to the lines.
            if (_isRefreshing || value == null || value < 0) return;
            // When every line already holds this value, only the shown value is updated: no undo
            // step and no rebuild.
            if (_lines.Count > 0 && _lines.All(l => l.BlockSystemIndex == value.Value)) // Все линии уже имеют это значение (All lines already have this value)
            {
                SetProperty(ref _blockSystemIndex, value);
                return;
            }
            if (SetProperty(ref _blockSystemIndex, value))
            {
                ApplyToLines(l => l.BlockSystemIndex = value ?? 0); // Проект значения на все выбранные линии (Project value across lines)
                OnPropertyChanged(nameof(IsBalconyRailingMode));
                OnPropertyChanged(nameof(IsMasonryMode));
                OnPropertyChanged(nameof(AvailableThicknesses));
                // The summary is re-read from the lines so the panel shows what the lines hold
                // after the change.
                RefreshSummaryFromLines();
            }
        }
    }

    /// <summary>
    /// Толщина
    /// </summary>
    public double? Thickness
    {
        get => _thickness;
        set
        {
            if (_isRefreshing || value == null || value <= 0) return;
            // This uses the same 0.5 tolerance as the summary. If all lines are 200.0, setting
            // 200.3 leaves them unchanged.
            if (_lines.Count > 0 && _lines.All(l => Math.Abs(l.Thickness - value.Value) < 0.5)) // Допуск сравнения дробных значений (Float comparison tolerance)
            {
                SetProperty(ref _thickness, value);
                return;
            }
            if (SetProperty(ref _thickness, value))
            {
                ApplyToLines(l => l.Thickness = value.Value);
                RefreshSummaryFromLines();
            }
        }
    }

    /// <summary>
    /// Количество рядов (Count of masonry courses)
    /// </summary>
    public int? CourseCount
    {
        get => _courseCount;
        set
        {
            if (_isRefreshing || value == null || value <= 0) return;
            if (_lines.Count > 0 && _lines.All(l => l.CourseCount == value.Value))
            {
                SetProperty(ref _courseCount, value);
                return;
            }
            if (SetProperty(ref _courseCount, value))
            {
                ApplyToLines(l => l.CourseCount = value ?? l.CourseCount);
                RefreshSummaryFromLines();
            }
        }
    }

    /// <summary>
    /// Стиль ограждения
    /// </summary>
    public int? RailingStyleIndex
    {
        get => _railingStyleIndex;
        set
        {
            if (_isRefreshing || value == null || value < 0) return;
            if (_lines.Count > 0 && _lines.All(l => l.RailingStyleIndex == value.Value))
            {
                SetProperty(ref _railingStyleIndex, value);
                return;
            }
            if (SetProperty(ref _railingStyleIndex, value))
            {
                ApplyToLines(l => l.RailingStyleIndex = value ?? l.RailingStyleIndex);
                RefreshSummaryFromLines();
            }
        }
    }

    /// <summary>
    /// Всего высота (Total railing height)
    /// </summary>
    public double? RailingHeight
    {
        get => _railingHeight;
        set
        {
            // Heights below 300 are ignored.
            if (_isRefreshing || value == null || value < 300) return;
            if (_lines.Count > 0 && _lines.All(l => Math.Abs(l.RailingHeight - value.Value) < 0.5))
            {
                SetProperty(ref _railingHeight, value);
                return;
            }
            if (SetProperty(ref _railingHeight, value))
            {
                ApplyToLines(l => l.RailingHeight = value ?? l.RailingHeight);
                RefreshSummaryFromLines();
            }
        }
    }

    /// <summary>
    /// Режим крыши (Roof treatment mode)
    /// </summary>
    public int? RailingRoofModeIndex
    {
        get => _railingRoofModeIndex;
        set
        {
            if (_isRefreshing || value == null || value < 0) return;
            if (_lines.Count > 0 && _lines.All(l => l.RailingRoofModeIndex == value.Value))
            {
                SetProperty(ref _railingRoofModeIndex, value);
                return;
            }
            if (SetProperty(ref _railingRoofModeIndex, value))
            {
                ApplyToLines(l => l.RailingRoofModeIndex = value ?? l.RailingRoofModeIndex);
                RefreshSummaryFromLines();
            }
        }
    }

    /// <summary>
    /// Выравнивание (Alignment)
    /// </summary>
    public BlockAlignment? Alignment
    {
        get => _alignment;
        set
        {
            if (_isRefreshing || value == null) return;
            if (_lines.Count > 0 && _lines.All(l => l.Alignment == value.Value))
            {
                SetProperty(ref _alignment, value);
                return;
            }
            if (SetProperty(ref _alignment, value))
            {
                ApplyToLines(l => l.Alignment = value ?? l.Alignment);
                RefreshSummaryFromLines();
            }
        }
    }

    /// <summary>
    /// Конструктор (Constructor)
    /// </summary>
    public LineGroupSelectionViewModel(MainViewModel mainVm, IEnumerable<LineModel> lines, Action? onChangedCallback = null)
    {
        _mainViewModel = mainVm;
        // Duplicates are removed so each selected line appears once in the list and is counted
        // once.
        _lines = lines.Distinct().ToList();
        _onChanged = onChangedCallback;
        RefreshSummaryFromLines();
    }

    /// <summary>
    /// Обновляет отображение общих свойств на основе выделенных линий
    /// </summary>
    public void RefreshSummaryFromLines()
    {
        // With no lines, every summary value stays null.
        if (_lines.Count == 0) return;

        // Bindings may write back while the notifications below are raised; the flag makes those
        // setters return early. The finally block ensures an exception cannot leave the setters
        // blocked.
        _isRefreshing = true;
        try
        {
            // The first line is the reference. A value shows only if every line matches it,
            // otherwise it is null.
            int blockSys = _lines[0].BlockSystemIndex;
            _blockSystemIndex = _lines.All(l => l.BlockSystemIndex == blockSys) ? blockSys : (int?)null;
            OnPropertyChanged(nameof(BlockSystemIndex));
            OnPropertyChanged(nameof(IsBalconyRailingMode));
            OnPropertyChanged(nameof(IsMasonryMode));
            OnPropertyChanged(nameof(AvailableThicknesses));

            double thick = _lines[0].Thickness;
            // The tolerance is measured against the first line, not between pairs. For 100, 100.4
            // and 100.8, the last line differs by 0.8, so the result is null. For 100 and 100.4,
            // the panel shows 100.
            _thickness = _lines.All(l => Math.Abs(l.Thickness - thick) < 0.5) ? thick : (double?)null;
            OnPropertyChanged(nameof(Thickness));

            int courses = _lines[0].CourseCount;
            _courseCount = _lines.All(l => l.CourseCount == courses) ? courses : (int?)null;
            OnPropertyChanged(nameof(CourseCount));

            int style = _lines[0].RailingStyleIndex;
            _railingStyleIndex = _lines.All(l => l.RailingStyleIndex == style) ? style : (int?)null;
            OnPropertyChanged(nameof(RailingStyleIndex));

            double height = _lines[0].RailingHeight;
            _railingHeight = _lines.All(l => Math.Abs(l.RailingHeight - height) < 0.5) ? height : (double?)null;
            OnPropertyChanged(nameof(RailingHeight));

            int roof = _lines[0].RailingRoofModeIndex;
            _railingRoofModeIndex = _lines.All(l => l.RailingRoofModeIndex == roof) ? roof : (int?)null;
            OnPropertyChanged(nameof(RailingRoofModeIndex));

            var align = _lines[0].Alignment;
            _alignment = _lines.All(l => l.Alignment == align) ? align : (BlockAlignment?)null;
            OnPropertyChanged(nameof(Alignment));
        }
        finally
        {
            _isRefreshing = false;
        }
    }

    private void ApplyToLines(Action<LineModel> apply)
    {
        // Nothing is applied to the lines when the selection is empty or no project is open.
        if (_lines.Count == 0 || _mainViewModel.CurrentProject == null) return;

        // Оборачиваем в RunPreservingSelection для сохранения выделения и UI-состояния, и добавляем callback для обновления панели
        _mainViewModel.RunPreservingSelection(() =>
        {
            // The undo snapshot is taken before any line changes, so undo restores the values from
            // before the edit.
            _mainViewModel.SaveStateForUndo();
            var proj = _mainViewModel.CurrentProject!;
            // Lines are matched by Id because the project list and the contour lists may hold
            // other objects with the same Id.
            var hashSet = _lines.Select(l => l.Id).ToHashSet();

            foreach (var line in _lines)
            {
                // Each apply action only assigns a fixed value, so a line reached here and again
                // through the project lists ends with the same value.
                apply(line);
            }

            // Применяем значение к линиям проекта и контуров с теми же Id (Apply to project and contour lines with matching Ids)
            if (proj.Lines != null)
            {
                foreach (var links in proj.Lines.Where(l => hashSet.Contains(l.Id)))
                {
                    apply(links);
                }
            }

            if (proj.Contours != null)
            {
                foreach (var contour in proj.Contours.Where(c => c?.Lines != null))
                {
                    foreach (var links in contour.Lines.Where(l => l != null && hashSet.Contains(l.Id)))
                    {
                        apply(links);
                    }
                }
            }

            // Elevations are recalculated after all lines are changed and before the rebuild or
            // refresh, so the layout sees the new values.
            proj.RecalculatePlaneElevationsAndLeveling();
            _mainViewModel.MarkAsModified();
            if (_mainViewModel.IsAutoRebuild)
                _mainViewModel.RebuildLayout();
            else
                _mainViewModel.Refresh3DScene();

            // The callback runs last, after the scene has been rebuilt or refreshed.
            _onChanged?.Invoke();
        });
    }
}
