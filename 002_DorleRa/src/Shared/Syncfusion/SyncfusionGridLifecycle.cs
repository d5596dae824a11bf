/*
 * Wraps an SfDataGrid so that starting, committing and cancelling a cell edit must pass the same
 * GridEditing checks as the native DataGrid it mirrors. Attach stores one instance per grid in a
 * weak table, so the instance lives as long as the grid does. The constructor hooks begin-edit and
 * validation, and it swaps in renderers whose EndEdit routes through End. The flags _prepared,
 * _cancelling and _validated let Commit, Cancel and the validation handler tell End that a check
 * has already run, so one edit is checked only once.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using DorleRa.Shared.Grids;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.Grid.Cells;

namespace DorleRa.Shared.Syncfusion;

internal sealed class SyncfusionGridLifecycle
{
    private static readonly ConditionalWeakTable<SfDataGrid, SyncfusionGridLifecycle> Instances = new();
    private readonly DataGrid _native;

    private readonly SfDataGrid _grid;
    /// <summary>
    /// Pairs each SfDataGrid column with the native column at the same position, so both grids must
    /// list their columns in the same order.
    /// </summary>
    private readonly Dictionary<GridColumn, DataGridColumn> _columns;
    /// <summary>
    /// Set only while End runs a check, so a nested EndEdit goes straight to completion.
    /// </summary>
    private bool _ending;
    private bool _cancelling;
    private bool _prepared;
    /// <summary>
    /// True when the validation handler has already passed the commit check for the current edit,
    /// so End can skip it.
    /// </summary>
    private bool _validated;

    private SyncfusionGridLifecycle(DataGrid native, SfDataGrid grid)
    {
        _native = native; _grid = grid;
        _columns = grid.Columns.Select((column, index) => (column, native.Columns[index])).ToDictionary(x => x.column, x => x.Item2);
        grid.CurrentCellBeginEdit += (_, e) =>
        {
            _validated = false;
            // A row or column index the grid cannot map, or a refusal from GridEditing.CanBegin,
            // cancels the edit before any editor opens.
            int index = GridIndexResolver.ResolveToRecordIndex(grid, e.RowColumnIndex.RowIndex);
            if (index < 0 || index >= grid.View.Records.Count ||
                !_columns.TryGetValue(e.Column, out var source) ||
                !DorleRa.Shared.Grids.GridEditing.CanBegin(native, grid.View.Records[index].Data, source)) e.Cancel = true;
        };
        grid.CurrentCellValidating += (_, e) =>
        {
            // Commit and Cancel run their own checks first, so validation does not repeat the
            // check while they end the edit.
            if (_prepared || _cancelling) return;
            var cell = grid.SelectionController.CurrentCellManager.CurrentCell;
            _validated = cell is not null && CanEnd(cell, e.RowData, DataGridEditAction.Commit);
            // An empty message marks the cell invalid without showing error text.
            if (!_validated) { e.IsValid = false; e.ErrorMessage = ""; }
        };
        // Replacing both renderers sends every text and template cell's EndEdit through End.
        grid.CellRenderers.Remove("TextBox"); grid.CellRenderers.Add("TextBox", new TextRenderer(this));
        grid.CellRenderers.Remove("Template"); grid.CellRenderers.Add("Template", new TemplateRenderer(this));
    }

    internal static void Attach(DataGrid native, SfDataGrid grid) => Instances.Add(grid, new SyncfusionGridLifecycle(native, grid));
    internal static SyncfusionGridLifecycle? For(SfDataGrid grid) => Instances.TryGetValue(grid, out var value) ? value : null;

    /// <summary>
    /// Runs complete only when the edit may end, and returns false if the check fails; the finally
    /// block clears _validated so its result never carries over to the next edit.
    /// </summary>
    private bool End(DataColumnBase cell, object record, Func<bool> complete)
    {
        // A nested call, or one made during Commit or Cancel, has already been checked.
        if (_ending || _cancelling || _prepared) return complete();
        _ending = true;
        try { return (_validated || CanEnd(cell, record, DataGridEditAction.Commit)) && complete(); }
        finally { _ending = false; _validated = false; }
    }

    private bool CanEnd(DataColumnBase cell, object record, DataGridEditAction action) =>
        _columns.TryGetValue(cell.GridColumn, out var source) &&
        GridEditing.CanEnd(_native, new GridEditContext(record, source, FindEditor(cell.Element) ?? FindEditor(cell.ColumnElement), action));

    internal bool Commit()
    {
        var manager = _grid.SelectionController.CurrentCellManager;
        var cell = manager.CurrentCell;
        // With no cell in edit mode there is nothing to commit, so the call succeeds.
        if (cell is null || !cell.IsEditing) return true;
        int index = GridIndexResolver.ResolveToRecordIndex(_grid, cell.RowIndex);
        if (index < 0 || !CanEnd(cell, _grid.View.Records[index].Data, DataGridEditAction.Commit)) return false;
        // Keeps validation and End from checking again while EndEdit(true) runs.
        _prepared = true;
        try { return manager.EndEdit(true); }
        finally { _prepared = false; _validated = false; }
    }

    internal bool Cancel()
    {
        var cell = _grid.SelectionController.CurrentCellManager.CurrentCell;
        if (cell is null || !cell.IsEditing) return true;
        int index = GridIndexResolver.ResolveToRecordIndex(_grid, cell.RowIndex);
        // Uses the same check as commit, but with the Cancel action, so GridEditing can refuse to
        // discard the edit.
        if (index < 0 || !_columns.TryGetValue(cell.GridColumn, out var source) ||
            !DorleRa.Shared.Grids.GridEditing.CanEnd(_native, new GridEditContext(
                _grid.View.Records[index].Data, source, FindEditor(cell.Element) ?? FindEditor(cell.ColumnElement),
                DataGridEditAction.Cancel))) return false;
        _cancelling = true;
        try { return _grid.SelectionController.CurrentCellManager.EndEdit(false); }
        finally { _cancelling = false; _validated = false; }
    }

    /// <summary>
    /// Searches depth first, root before children, and returns the first visible TextBox, ComboBox
    /// or CheckBox, or null when there is none.
    /// </summary>
    internal static FrameworkElement? FindEditor(DependencyObject? root)
    {
        if (root is FrameworkElement { IsVisible: true } candidate and (TextBox or ComboBox or CheckBox)) return candidate;
        if (root is null) return null;
        for (int i = 0; i < global::System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
            if (FindEditor(global::System.Windows.Media.VisualTreeHelper.GetChild(root, i)) is { } found) return found;
        return null;
    }

    private sealed class TextRenderer(SyncfusionGridLifecycle owner) : GridCellTextBoxRenderer
    {
        public override bool EndEdit(DataColumnBase cell, object record, bool canResetBinding) =>
            owner.End(cell, record, () => base.EndEdit(cell, record, canResetBinding));
    }

    private sealed class TemplateRenderer(SyncfusionGridLifecycle owner) : GridCellTemplateRenderer
    {
        public override bool EndEdit(DataColumnBase cell, object record, bool canResetBinding) =>
            owner.End(cell, record, () => base.EndEdit(cell, record, canResetBinding));
    }
}
