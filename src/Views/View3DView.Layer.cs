using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DaltaZo.Views;

/// <summary>
/// Слой отображения стен: курс плоскости.
/// </summary>
public class CourseLayer : ObservableObject
{
    /// <summary>Идентификатор плоскости, которой принадлежит курс.</summary>
    public Guid PlaneId { get; set; }

    /// <summary>Индекс курса в плоскости.</summary>
    public int CourseIndex { get; set; }

    /// <summary>Заголовок слоя.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Видимость слоя.</summary>
    public bool IsVisible
    {
        get;
        // SetProperty stores the value and raises PropertyChanged only when it differs from the
        // current one, so bindings refresh.
        set => SetProperty(ref field, value);
    } = true;
}

/// <summary>
/// Группа слоёв одной плоскости.
/// </summary>
public class PlaneLayerGroup : ObservableObject
{
    /// <summary>Идентификатор плоскости.</summary>
    public Guid PlaneId { get; set; }

    /// <summary>Имя плоскости в шапке группы.</summary>
    public string PlaneTitle { get; set; } = string.Empty;

    /// <summary>Видимость всей плоскости.</summary>
    public bool IsPlaneVisible
    {
        get;
        // Setting this does not change the courses' own IsVisible; each course keeps its value
        // while the plane is hidden.
        set => SetProperty(ref field, value);
    } = true;

    /// <summary>Слои курсов плоскости.</summary>
    public ObservableCollection<CourseLayer> Courses { get; } = new();
}

/// <summary>Сохранённая конфигурация колонки.</summary>
public class SavedColumnConfig
{
    public string Key { get; set; } = string.Empty;
    public string Header { get; set; } = string.Empty;
    public int DisplayIndex { get; set; }
    /// <summary>
    /// A new entry defaults to a visible column.
    /// </summary>
    public bool IsVisible { get; set; } = true;
}

/// <summary>Корневой объект хранилища раскладки трёх DataGrid складских вкладок.</summary>
public class WarehouseTablesLayoutStore
{
    /// <summary>
    /// Lists start empty, not null, so a table with nothing saved needs no null check.
    /// </summary>
    public List<SavedColumnConfig> UserTable { get; set; } = new();
    public List<SavedColumnConfig> OffcutsTable { get; set; } = new();
    public List<SavedColumnConfig> SpecificationTable { get; set; } = new();
}
