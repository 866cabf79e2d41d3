using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DaltaZo.Views;

/// <summary>
/// The warehouse screen: specification, offcuts and the user's own stock, bound to the
/// WarehouseViewModel that the main view model sets as its DataContext. The column order of its
/// three tables is kept in WarehouseColumnManager, whose layout the exports follow.
/// </summary>
public partial class WarehouseView : UserControl
{
    public WarehouseView()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            var store = WarehouseColumnManager.CurrentStore;
            ApplyLayout(SpecificationGrid, store.SpecificationTable);
            ApplyLayout(OffcutsGrid, store.OffcutsTable);
            ApplyLayout(UserItemsGrid, store.UserTable);
        };
    }

    /// <summary>A column's key is the property it shows (its sort path, else its binding path).</summary>
    private static string ColumnKey(DataGridColumn column) =>
        !string.IsNullOrEmpty(column.SortMemberPath)
            ? column.SortMemberPath
            : ((column as DataGridBoundColumn)?.Binding as Binding)?.Path?.Path ?? string.Empty;

    /// <summary>
    /// The saved order and visibility go onto the grid's columns, matched by key. The table is
    /// then written back from the grid, so it holds the screen's columns (all of them when nothing
    /// was saved) and the exports follow them.
    /// </summary>
    private static void ApplyLayout(DataGrid grid, List<SavedColumnConfig> table)
    {
        var index = 0;
        foreach (var saved in table.OrderBy(c => c.DisplayIndex))
        {
            var column = grid.Columns.FirstOrDefault(c => string.Equals(ColumnKey(c), saved.Key, StringComparison.OrdinalIgnoreCase));
            if (column == null) continue;
            column.Visibility = saved.IsVisible ? Visibility.Visible : Visibility.Collapsed;
            column.DisplayIndex = index++;
        }
        SaveLayout(grid, table);
    }

    private static void SaveLayout(DataGrid grid, List<SavedColumnConfig> table)
    {
        table.Clear();
        foreach (var column in grid.Columns)
        {
            table.Add(new SavedColumnConfig
            {
                Key = ColumnKey(column),
                Header = column.Header?.ToString() ?? string.Empty,
                DisplayIndex = column.DisplayIndex,
                IsVisible = column.Visibility == Visibility.Visible,
            });
        }
        WarehouseColumnManager.SaveToDisk();
    }

    private void OnColumnReordered(object sender, DataGridColumnEventArgs e)
    {
        var store = WarehouseColumnManager.CurrentStore;
        var grid = (DataGrid)sender;
        SaveLayout(grid, grid == SpecificationGrid ? store.SpecificationTable : grid == OffcutsGrid ? store.OffcutsTable : store.UserTable);
    }
}
