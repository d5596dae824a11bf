/*
 * Shows a Syncfusion SfDataGrid in place of a native DataGrid. The native grid still owns
 * ItemsSource and is the source of selection events. A selection hidden by the grid's filter is
 * cleared after a filter change or a set, so callers are not left holding a row they cannot see.
 * One column chooser is open at a time, with a drag-drop controller swapped in while it is open
 * and the previous one restored when it closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorleRa.Shared.Syncfusion;
using SyncfusionGrid = Syncfusion.UI.Xaml.Grid;

namespace DorleRa.Shared.Grids;

internal class SyncfusionReadOnlyGridAdapter : IReadOnlyGridAdapter, IGridColumnChooser, IDisposable
{
    private readonly DataGrid _native;
    private readonly SyncfusionGrid.SfDataGrid _grid;
    private SyncfusionGrid.ColumnChooser? _chooser;
    internal SyncfusionReadOnlyGridAdapter(DataGrid native, SyncfusionGrid.SfDataGrid grid)
    {
        _native = native;
        _grid = grid;
        native.SelectionChanged += (_, _) => SelectionChanged?.Invoke(this, EventArgs.Empty);
        // Registered with handledEventsToo, so a double-click the grid marks as handled still
        // activates the record.
        grid.AddHandler(Control.MouseDoubleClickEvent, new MouseButtonEventHandler((_, e) =>
        {
            if (e.ChangedButton != MouseButton.Left) return;
            // Double-clicks outside a record, such as on headers, find nothing and raise nothing.
            if (SyncfusionGridPresentation.FindRecord(native, e.OriginalSource as DependencyObject) is { } record)
            {
                SelectedItem = record;
                RowActivated?.Invoke(this, EventArgs.Empty);
            }
        }), true);
        grid.FilterChanged += (_, _) => ClearHiddenSelection();
    }
    public FrameworkElement Element => _grid;
    public System.Collections.IEnumerable? ItemsSource { get => _native.ItemsSource; set => _native.ItemsSource = value; }
    public object? SelectedItem
    {
        get => _grid.SelectedItem;
        set { _grid.SelectedItem = value; ClearHiddenSelection(); }
    }
    public void SelectFirst() => _grid.SelectedItem = _grid.View?.Records.FirstOrDefault()?.Data;
    /// <summary>
    /// Compares records by reference, so an equal but distinct object counts as not visible.
    /// </summary>
    public bool IsVisible(object item) => _grid.View?.Records.Any(r => r.Data == item) == true;
    public int VisibleCount => _grid.View?.Records.Count ?? 0;
    public void ShowColumnChooser(FrameworkElement anchor, Action closed)
    {
        // A second request brings the open chooser forward instead of opening another one.
        if (_chooser != null) { _chooser.Activate(); return; }
        var chooser = new SyncfusionGrid.ColumnChooser(_grid)
        {
            Owner = Window.GetWindow(anchor),
        };
        chooser.FlowDirection = _grid.FlowDirection;
        chooser.Title = Application.Current.TryFindResource("Transactions.Columns.Choose") as string ?? "";
        chooser.WaterMarkText = Application.Current.TryFindResource("Grid.ColumnChooserWatermark") as string ?? "";
        _chooser = chooser;
        var previous = _grid.GridColumnDragDropController;
        // Keeps the chooser from hiding the last visible column.
        var controller = new SyncfusionGrid.GridColumnChooserController(_grid, chooser) { AllowHidingForFinalColumn = false };
        _grid.GridColumnDragDropController = controller;
        // Undoes the controller swap and clears _chooser, so a later request opens a fresh window.
        chooser.Closed += (_, _) =>
        {
            _chooser = null;
            _grid.GridColumnDragDropController = previous;
            controller.Dispose();
            closed();
        };
        chooser.Show();
    }
    public void ClearColumnFilters() => _grid.ClearFilters();
    public event EventHandler? SelectionChanged;
    public event EventHandler? RowActivated;
    public void Dispose()
    {
        // Closing the chooser first runs its Closed handler, which restores the previous
        // controller before the grid is disposed.
        _chooser?.Close(); _grid.ItemsSource = null; _grid.Dispose(); SelectionChanged = RowActivated = null;
    }
    private void ClearHiddenSelection()
    {
        var selected = _grid.SelectedItem;
        if (selected != null && _grid.View is { } view && !view.Records.Any(r => r.Data == selected)) _grid.SelectedItem = null;
    }
}
