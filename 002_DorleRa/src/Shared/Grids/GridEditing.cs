/*
 * Provides attached properties and per-grid editing hooks for WPF DataGrids. Register stores
 * optional begin and end callbacks for each grid in a weak table, and CanBegin and CanEnd consult
 * them. When no callbacks are registered, both allow the edit, though CanBegin still requires that
 * neither the grid nor the column is read-only. Commit and FocusCell go to the
 * IEditableGridAdapter when ReadOnlyGridFactory has one for the grid, and otherwise act on the
 * native DataGrid. BindReadOnly binds a host's inherited IsReadOnly to the grid's own IsReadOnly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Runtime.CompilerServices;

namespace DorleRa.Shared.Grids;

public static class GridEditing
{
    public static readonly DependencyProperty KeepEntryVisibleProperty = DependencyProperty.RegisterAttached(
        "KeepEntryVisible", typeof(bool), typeof(GridEditing), new PropertyMetadata(false));

    /// <summary>
    /// Keyed weakly by grid, so a registration does not keep a grid alive and disappears with it.
    /// </summary>
    private static readonly ConditionalWeakTable<DataGrid, Lifecycle> Lifecycles = new();
    public static bool GetKeepEntryVisible(DependencyObject item) => (bool)item.GetValue(KeepEntryVisibleProperty);
    public static void SetKeepEntryVisible(DependencyObject item, bool value) => item.SetValue(KeepEntryVisibleProperty, value);

    /// <summary>
    /// Inherits lets descendants of the host read the value set on it without their own binding.
    /// </summary>
    public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.RegisterAttached(
        "IsReadOnly", typeof(bool), typeof(GridEditing), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static bool GetIsReadOnly(DependencyObject item) => (bool)item.GetValue(IsReadOnlyProperty);

    public static void SetIsReadOnly(DependencyObject item, bool value) => item.SetValue(IsReadOnlyProperty, value);

    internal static void BindReadOnly(DependencyObject host, DataGrid native) => BindingOperations.SetBinding(host, IsReadOnlyProperty, new Binding("IsReadOnly") { Source = native });

    internal static void Register(DataGrid native, Func<object, DataGridColumn, bool>? begin, Func<GridEditContext, bool> end)
    {
        // ConditionalWeakTable.Add throws on an existing key, so the old entry is removed first
        // and registering again replaces the callbacks.
        Lifecycles.Remove(native);
        Lifecycles.Add(native, new Lifecycle(begin, end));
    }

    /// <summary>
    /// A missing registration or a null Begin allows the edit, since null != false holds. Only an
    /// explicit false from the callback blocks it.
    /// </summary>
    internal static bool CanBegin(DataGrid native, object row, DataGridColumn column) => !native.IsReadOnly && !column.IsReadOnly &&
        (!Lifecycles.TryGetValue(native, out var lifecycle) || lifecycle.Begin?.Invoke(row, column) != false);

    /// <summary>
    /// Follows the same rule as CanBegin: only an explicit false from End vetoes ending the edit.
    /// </summary>
    internal static bool CanEnd(DataGrid native, GridEditContext context) =>
        !Lifecycles.TryGetValue(native, out var lifecycle) || lifecycle.End?.Invoke(context) != false;

    // The defaults are those of DataGrid.CommitEdit().
    internal static bool Commit(DataGrid native, DataGridEditingUnit unit = DataGridEditingUnit.Row, bool exitEditingMode = true) =>
        ReadOnlyGridFactory.Existing(native) is IEditableGridAdapter adapter
            ? adapter.Commit(unit, exitEditingMode)
            : native.CommitEdit(unit, exitEditingMode);

    /// <summary>
    /// Scrolling before UpdateLayout lets a virtualized row be generated, so the current cell and
    /// GetCellContent can find its element. The result can still be null.
    /// </summary>
    internal static FrameworkElement? FocusCell(DataGrid native, object item, DataGridColumn column, bool beginEdit = true)
    {
        if (ReadOnlyGridFactory.Existing(native) is IEditableGridAdapter adapter) return adapter.FocusCell(item, column, beginEdit);
        native.SelectedItem = item;
        native.ScrollIntoView(item, column);
        native.UpdateLayout();
        native.CurrentCell = new DataGridCellInfo(item, column);
        native.Focus();
        if (beginEdit) native.BeginEdit();
        return column.GetCellContent(item);
    }

    private sealed record Lifecycle(
        Func<object, DataGridColumn, bool>? Begin,
        Func<GridEditContext, bool> End);
}
