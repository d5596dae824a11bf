/*
 * Makes Tab, Enter and Escape in an editable Syncfusion grid commit the row, move to the next cell
 * and open and focus its editor, or cancel a lifecycle edit. A custom selection controller
 * replaces the grid's own, so keys are replayed through it instead of being handled twice. The
 * handler runs on the grid's parent in the preview phase, before editors inside the grid see the
 * key. With a pinned entry row, leaving the last cell of the last record sends focus back to the
 * entry row's editor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Syncfusion.UI.Xaml.Grid;
using DorleRa.Shared.Grids;

namespace DorleRa.Shared.Syncfusion;

/// <summary>Native horizontal/wrap navigation for template-hosted Syncfusion editors.</summary>
internal static class SyncfusionEditorNavigation
{
    internal static void Attach(DataGrid native, SfDataGrid grid)
    {
        // Replace, rather than shadow, the framework key listener. SfDataGrid
        // ProcessKeyDown sees HandledEventsToo source bubbling and would toggle
        // the very grid editor this controller just opened.
        var controller = new EditorSelectionController(grid);
        grid.SelectionController = controller;
        ((UIElement)grid.Parent!).PreviewKeyDown += (_, e) =>
        {
            // Only unmodified Tab, Enter and Escape are taken over, and only while the native grid
            // is editable.
            if (e.Handled || native.IsReadOnly || e.Key is not Key.Tab and not Key.Return and not Key.Escape) return;
            if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) != 0) return;
            // Walks up to the grid, using the logical parent for non-visual elements such as text
            // content, which have no visual parent.
            for (var source = e.OriginalSource as DependencyObject; source is not null && source != grid; source = source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source))
            {
                // Keys stay with an open combo drop-down, an element that owns navigation keys, or
                // Enter pressed on a button or multi-line text box.
                if (source is ComboBox { IsDropDownOpen: true } || GridKeyboardNavigation.GetOwnsNavigationKeys(source) || e.Key == Key.Return && source is (ButtonBase or TextBox { AcceptsReturn: true })) return;
            }
            if (!grid.SelectionController.CurrentCellManager.HasCurrentCell) return;
            if (e.Key == Key.Escape)
            {
                // Escape cancels the row edit of a lifecycle grid.
                var lifecycle = SyncfusionGridLifecycle.For(grid);
                if (lifecycle is not null)
                {
                    e.Handled = true;
                    lifecycle.Cancel();
                }
                return;
            }
            e.Handled = true;
            // The key is already marked handled, so a failed row commit keeps focus on the current
            // cell.
            if (!GridEditing.Commit(native, DataGridEditingUnit.Row, true)) return;
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && TryReturnToPinnedEntry(native, grid))
                return;
            // When the controller cannot move further, Tab leaves the grid in the requested
            // direction, just as it would in a native grid.
            if (!controller.Navigate(e) && e.Key == Key.Tab && grid.IsKeyboardFocusWithin)
                grid.MoveFocus(new TraversalRequest(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? FocusNavigationDirection.Previous : FocusNavigationDirection.Next));
            if (e.Key == Key.Tab && !grid.IsKeyboardFocusWithin) return;
            // Layout runs first so the newly current cell's elements exist before the editor is
            // searched for.
            grid.UpdateLayout();
            var cell = controller.CurrentCellManager.CurrentCell;
            var elementHost = cell?.ColumnElement ?? cell?.Element;
            var editor = SyncfusionGridLifecycle.FindEditor(elementHost);
            // With no editor yet, the cell is put into edit mode and searched again, this time
            // preferring the cell element, where the edit template lives.
            if (editor is null && controller.CurrentCellManager.BeginEdit())
            {
                grid.UpdateLayout();
                cell = controller.CurrentCellManager.CurrentCell;
                elementHost = cell?.Element ?? cell?.ColumnElement;
                editor = SyncfusionGridLifecycle.FindEditor(elementHost);
            }
            // Read-only text boxes and hidden, disabled or non-focusable editors are skipped,
            // leaving focus on the cell.
            if (editor is Control control && control.IsVisible && control.IsEnabled && control.Focusable && (editor is not TextBox textBox || !textBox.IsReadOnly))
            {
                control.Focus();
                if (control is TextBox edit) edit.SelectAll();
            }
        };
    }

    // Leaving the last visible cell of the last record returns focus to the
    // pinned entry row when that row is kept visible.
    private static bool TryReturnToPinnedEntry(DataGrid native, SfDataGrid grid)
    {
        // Needs at least two records: with only one, the last record is the entry row itself.
        if (!DorleRa.Shared.Grids.GridEditing.GetKeepEntryVisible(native) || grid.View!.Records.Count < 2)
            return false;
        var current = grid.SelectionController.CurrentCellManager.CurrentCell;
        // Example: with five records, only the current cell on record index 4 in the last
        // non-hidden column qualifies.
        if (current is null || GridIndexResolver.ResolveToRecordIndex(grid, current.RowIndex) != grid.View.Records.Count - 1
            || !ReferenceEquals(current.GridColumn, grid.Columns.Where(c => !c.IsHidden).LastOrDefault()))
            return false;
        // Record 0 is the entry row, kept on screen as the frozen first row.
        var record = grid.View.Records[0].Data;
        foreach (var column in native.Columns.OfType<DataGridTemplateColumn>())
        {
            // Template columns are tried in native order, and the first editor that owns
            // navigation keys takes focus; the result of Focus is returned.
            if (SyncfusionGridLifecycle.FindEditor(GridEditing.FocusCell(native, record, column, false)) is Control owned && GridKeyboardNavigation.GetOwnsNavigationKeys(owned))
                return owned.Focus();
        }
        return false;
    }

    private sealed class EditorSelectionController(SfDataGrid grid) : GridSelectionController(grid)
    {
        // Replays the key through the framework's key handling, with Tab as Right.
        internal bool Navigate(KeyEventArgs source)
        {
            // Enter is replayed as Tab, so it moves forward a cell instead of down a row.
            var key = source.Key == Key.Return ? Key.Tab : source.Key;
            // The copy is raised as a key-down event, so HandleKeyDown treats it as ordinary
            // key-down input.
            var copy = new KeyEventArgs(source.KeyboardDevice, source.InputSource, source.Timestamp, key) { RoutedEvent = Keyboard.KeyDownEvent, Source = source.Source };
            return HandleKeyDown(copy);
        }
    }
}
