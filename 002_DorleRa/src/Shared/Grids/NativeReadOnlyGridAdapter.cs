/*
 * Adapts a plain DataGrid to IReadOnlyGridAdapter by passing its properties straight through.
 * SelectionChanged is always forwarded. When wireRowGestures is set, a double-click on a row
 * raises RowActivated, and a right-button press on a row selects and focuses that row.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DorleRa.Shared.Grids;

internal sealed class NativeReadOnlyGridAdapter : IReadOnlyGridAdapter
{
    private readonly DataGrid _grid;
    public NativeReadOnlyGridAdapter(DataGrid grid, bool wireRowGestures = true)
    {
        _grid = grid;
        grid.SelectionChanged += (_, _) => SelectionChanged?.Invoke(this, EventArgs.Empty);
        if (!wireRowGestures) return;
        grid.MouseDoubleClick += (_, e) =>
        {
            // Clicks on headers or empty space resolve to no row container and raise nothing.
            if (ItemsControl.ContainerFromElement(grid, e.OriginalSource as DependencyObject) is System.Windows.Controls.DataGridRow) RowActivated?.Invoke(this, EventArgs.Empty);
        };
        grid.PreviewMouseRightButtonDown += (_, e) =>
        {
            if (ItemsControl.ContainerFromElement(grid, e.OriginalSource as DependencyObject) is System.Windows.Controls.DataGridRow row) { row.IsSelected = true; row.Focus(); }
        };
    }
    public FrameworkElement Element => _grid;
    public System.Collections.IEnumerable? ItemsSource { get => _grid.ItemsSource; set => _grid.ItemsSource = value; }
    public object? SelectedItem { get => _grid.SelectedItem; set => _grid.SelectedItem = value; }
    public void SelectFirst() => _grid.SelectedIndex = _grid.Items.Count > 0 ? 0 : -1;
    /// <summary>
    /// Items is the grid's view, so items hidden by its filter count as not visible.
    /// </summary>
    public bool IsVisible(object item) => _grid.Items.Contains(item);
    public int VisibleCount => _grid.Items.Count;
    public void ClearColumnFilters() { }
    public event EventHandler? SelectionChanged;
    public event EventHandler? RowActivated;
}
