/*
 * Extends the Syncfusion read-only adapter with commit and cell focusing for editable grids.
 * Commit pushes a focused TextBox's text into its binding, then ends the edit through the grid's
 * lifecycle object or, without one, through the current cell manager. FocusCell commits first,
 * then maps a native column to its Syncfusion twin through the SourceColumn attached property and
 * moves the current cell there, optionally opening its editor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorleRa.Shared.Syncfusion;
using SyncfusionGrid = Syncfusion.UI.Xaml.Grid;
using SyncfusionScrollAxis = Syncfusion.UI.Xaml.ScrollAxis;

namespace DorleRa.Shared.Grids;

internal sealed class SyncfusionEditableGridAdapter(DataGrid native, SyncfusionGrid.SfDataGrid grid) : SyncfusionReadOnlyGridAdapter(native, grid), IEditableGridAdapter
{
    private readonly SyncfusionGrid.SfDataGrid _grid = grid;
    private readonly DataGrid _native = native;
    internal static readonly DependencyProperty SourceColumnProperty =
        DependencyProperty.RegisterAttached("SourceColumn", typeof(DataGridColumn), typeof(SyncfusionEditableGridAdapter));

    public bool Commit(DataGridEditingUnit unit, bool exitEditingMode)
    {
        // In LifecycleEditor mode the TextBox is not pushed here; only the lifecycle commit below
        // runs.
        if (GridRouting.GetMode(_native) != GridRoutingMode.LifecycleEditor &&
            Keyboard.FocusedElement is TextBox editor && _grid.IsKeyboardFocusWithin)
        {
            editor.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            // A validation error keeps the cell open and reports failure.
            if (Validation.GetHasError(editor)) return false;
        }
        if (SyncfusionGridLifecycle.For(_grid) is { } lifecycle)
        {
            if (!lifecycle.Commit()) return false;
        }
        else if (!_grid.SelectionController.CurrentCellManager.EndEdit(true)) return false;
        return true;
    }

    public FrameworkElement? FocusCell(object item, DataGridColumn column, bool beginEdit)
    {
        // A cell that cannot be committed blocks moving focus away from it.
        if (_native.IsReadOnly || !_native.IsEnabled || !Commit(DataGridEditingUnit.Cell, true)) return null;
        var columnIndex = _native.Columns.IndexOf(column);
        if (columnIndex < 0 || columnIndex >= _grid.Columns.Count) return null;
        var syncfusionColumn = _grid.Columns.FirstOrDefault(c => c.GetValue(SourceColumnProperty) == column);
        if (syncfusionColumn == null || syncfusionColumn.IsHidden) return null;
        var rowIndex = SyncfusionGrid.GridIndexResolver.ResolveToRowIndex(_grid, item);
        if (rowIndex < 0) return null;
        // Example: with columns A hidden, B and C, a target of C and a start column index of 1,
        // the result is 1 + 1 = 2.
        var visibleColumnIndex = _grid.Columns.Where(c => !c.IsHidden).ToList().IndexOf(syncfusionColumn) +
            SyncfusionGrid.GridIndexResolver.ResolveToStartColumnIndex(_grid);
        var index = new SyncfusionScrollAxis.RowColumnIndex(rowIndex, visibleColumnIndex);
        _grid.SelectedItem = item;
        _grid.ScrollInView(index);
        // Lays out after scrolling so the target row exists before the current cell moves onto it.
        _grid.UpdateLayout();
        _grid.MoveCurrentCell(index, false);
        _grid.Focus();
        if (beginEdit) _grid.SelectionController.CurrentCellManager.BeginEdit();
        // Lays out again so an editor opened by BeginEdit exists before it is searched for.
        _grid.UpdateLayout();
        var current = _grid.SelectionController.CurrentCellManager.CurrentCell;
        var cell = current?.ColumnElement;
        var target = SyncfusionGridLifecycle.FindEditor(current?.IsEditing == true ? current.Element : cell) as Control;
        if (target is { IsEnabled: true, Focusable: true })
        {
            target.Focus();
            // Selecting all lets typing replace the old value.
            if (target is TextBox text) text.SelectAll();
        }
        return cell;
    }
}
