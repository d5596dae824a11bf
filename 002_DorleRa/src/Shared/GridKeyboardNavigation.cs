/*
 * Gives a DataGrid with IsEnabled set a fixed Enter/Tab path. The preview key handler leaves the
 * key to hosted editors that own it, pushes and commits the pending edit, then TryMove looks for
 * the next editable cell in the current row and then the adjacent row. It moves forward, or
 * backward with Shift. Rows are scrolled into view and laid out before their content is searched.
 * Editors marked OwnsNavigationKeys are both left alone by the handler and chosen as focus targets
 * in neighbouring rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using DorleRa.Shared.Grids;

namespace DorleRa.Shared;

/// <summary>
/// Provides deterministic Enter navigation for editable DataGrids. DataGrid’s
/// own Enter behaviour has historically depended on edit state and hosted
/// controls, which produced focus flicker in entry grids.
/// </summary>
public static class GridKeyboardNavigation
{
    /// <summary>
    /// Setting this to true on a DataGrid hooks the key handler. On other elements it does nothing.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(GridKeyboardNavigation),
            new PropertyMetadata(false, EnabledChanged));

    public static readonly DependencyProperty OwnsNavigationKeysProperty =
        DependencyProperty.RegisterAttached(
            "OwnsNavigationKeys",
            typeof(bool),
            typeof(GridKeyboardNavigation),
            new PropertyMetadata(false));

    public static bool GetIsEnabled(DependencyObject value) =>
        (bool)value.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject value, bool enabled) =>
        value.SetValue(IsEnabledProperty, enabled);

    /// <summary>
    /// Marks a hosted editor that handles Enter and Tab itself; entry rows
    /// also use it to find the editor that receives focus.
    /// </summary>
    public static bool GetOwnsNavigationKeys(DependencyObject value) =>
        (bool)value.GetValue(OwnsNavigationKeysProperty);

    public static void SetOwnsNavigationKeys(DependencyObject value, bool owns) =>
        value.SetValue(OwnsNavigationKeysProperty, owns);

    private static void EnabledChanged(
        DependencyObject value,
        DependencyPropertyChangedEventArgs e)
    {
        if (value is not DataGrid grid)
        {
            return;
        }

        // Removing first keeps a repeated true from attaching the handler twice, and false leaves
        // it detached.
        grid.PreviewKeyDown -= OnKeyDown;
        if ((bool)e.NewValue)
        {
            grid.PreviewKeyDown += OnKeyDown;
        }
    }

    private static void OnKeyDown(object sender, KeyEventArgs e)
    {
        var grid = (DataGrid)sender;
        // Shift stays allowed because it reverses direction. Other modifiers, read-only grids and
        // already handled keys keep default behaviour.
        if (e.Handled ||
            grid.IsReadOnly ||
            e.Key is not (Key.Enter or Key.Tab) ||
            (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) != 0)
        {
            return;
        }

        var cell = Ancestor<DataGridCell>(e.OriginalSource as DependencyObject);
        // The cell must belong to this grid, so keys from a grid nested inside a cell are left to
        // that inner grid.
        if (cell is null || Ancestor<DataGrid>(cell) != grid)
        {
            return;
        }

        // Walks from the key's source up to the cell. Any element on the way that owns the key
        // gets it unhandled: a marked editor, an open drop-down, or, on Enter, a button or a
        // multi-line text box.
        for (var source = e.OriginalSource as DependencyObject;
             source is not null && source != cell;
             source = Parent(source))
        {
            var ownsKey = GetOwnsNavigationKeys(source) ||
                          source is ComboBox { IsDropDownOpen: true } ||
                          (e.Key == Key.Enter &&
                           (source is ButtonBase || source is TextBox { AcceptsReturn: true }));
            if (ownsKey)
            {
                return;
            }
        }

        // Push the hosted editor's latest value through its binding before
        // DataGrid commits. Otherwise DataGrid can revert the cell to a stale
        // source value while focus leaves the editor. A validation error keeps
        // the user in the editor.
        if (Keyboard.FocusedElement is TextBox focusedText)
        {
            focusedText.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            if (Validation.GetHasError(focusedText))
            {
                e.Handled = true;
                return;
            }
        }

        // Existing grids already rely on an explicit Enter press committing an
        // edit. If validation fails, leave the user in the editor.
        if (!grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true) ||
            !grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true))
        {
            e.Handled = true;
            return;
        }

        var backwards = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        if (TryMove(grid, cell, backwards))
        {
            e.Handled = true;
            return;
        }

        // With nowhere to go, Enter is swallowed so DataGrid does not move on by itself, while Tab
        // falls through to default handling.
        e.Handled = e.Key == Key.Enter;
    }

    /// <summary>
    /// Returns false when no target is found, after making the starting cell current and focused
    /// again.
    /// </summary>
    private static bool TryMove(DataGrid grid, DataGridCell cell, bool backwards)
    {
        var columns = grid.Columns
            .Where(x => x.Visibility == Visibility.Visible)
            .OrderBy(x => x.DisplayIndex)
            .ToArray();
        var itemIndex = grid.Items.IndexOf(cell.DataContext);
        var columnIndex = Array.IndexOf(columns, cell.Column);
        if (itemIndex < 0 || columnIndex < 0)
        {
            return false;
        }

        var direction = backwards ? -1 : 1;
        // Runs two passes. Pass 0 scans the current item beyond the current column, and pass 1
        // scans the neighbouring item from its edge. Example, forward from column 2 of columns 0
        // to 3 on item 5: try column 3, then item 6's marked editor, then item 6 columns 0 to 3.
        // Backward from column 0: nothing on item 5, then item 4 columns 3 down to 0. A grid edge
        // or the new-item placeholder ends the search.
        for (var row = 0; row < 2; row++)
        {
            var targetItemIndex = itemIndex + row * direction;
            if (targetItemIndex < 0 || targetItemIndex >= grid.Items.Count)
            {
                break;
            }

            var item = grid.Items[targetItemIndex];
            if (item == CollectionView.NewItemPlaceholder)
            {
                break;
            }

            // A neighbouring row holding a marked editor has that editor focused before any cell
            // scan.
            if (row > 0 && TryFocusEntryRow(grid, item, columns))
            {
                return true;
            }

            for (var column = row == 0
                     ? columnIndex + direction
                     : backwards ? columns.Length - 1 : 0;
                 column >= 0 && column < columns.Length;
                 column += direction)
            {
                if (TryFocusEditableCell(grid, item, columns[column]))
                {
                    return true;
                }
            }
        }

        // The permanent entry row at the top represents the next add, so
        // Tab/Enter from the last row moves there instead of staying put.
        if (!backwards && GridEditing.GetKeepEntryVisible(grid) &&
            grid.Items.Count > 1 && itemIndex == grid.Items.Count - 1 &&
            TryFocusEntryRow(grid, grid.Items[0], columns))
        {
            return true;
        }

        grid.CurrentCell = new DataGridCellInfo(cell.DataContext, cell.Column);
        cell.Focus();
        return false;
    }

    /// <summary>
    /// Picks the first template column, in display order, whose content holds a visible, enabled,
    /// focusable marked editor. If focusing it fails, the result is false and later columns are not
    /// tried.
    /// </summary>
    private static bool TryFocusEntryRow(
        DataGrid grid,
        object item,
        DataGridColumn[] columns)
    {
        foreach (var templateColumn in columns.OfType<DataGridTemplateColumn>())
        {
            var owned = Realize(grid, item, templateColumn);
            var editor = Descendants(owned)
                .OfType<Control>()
                .FirstOrDefault(x => x.IsVisible && x.IsEnabled && x.Focusable &&
                                     GetOwnsNavigationKeys(x));
            if (editor is null)
            {
                continue;
            }

            grid.CurrentCell = new DataGridCellInfo(item, templateColumn);
            return editor.Focus();
        }

        return false;
    }

    private static bool TryFocusEditableCell(
        DataGrid grid,
        object item,
        DataGridColumn column)
    {
        if (column.IsReadOnly)
        {
            return false;
        }

        var content = Realize(grid, item, column);
        var cell = Ancestor<DataGridCell>(content);
        if (cell is null || cell.IsReadOnly || !cell.IsEnabled)
        {
            return false;
        }

        // A template whose display content already holds a usable editor is focused without
        // entering edit mode. Without one, only a column with an editing template can be edited.
        if (column is DataGridTemplateColumn templateColumn)
        {
            if (FindEditor(content) is { } visibleEditor)
            {
                grid.CurrentCell = new DataGridCellInfo(item, column);
                return visibleEditor.Focus();
            }

            if (templateColumn.CellEditingTemplate is null)
            {
                return false;
            }
        }

        grid.CurrentCell = new DataGridCellInfo(item, column);
        cell.Focus();
        // BeginEdit acts on the current cell set just above, so these steps must stay in this
        // order.
        if (!grid.BeginEdit())
        {
            return false;
        }

        var editor = FindEditor(column.GetCellContent(item));
        if (editor is not null)
        {
            editor.Focus();
            if (editor is TextBox text)
            {
                text.SelectAll();
            }

            return true;
        }

        // An edit that produced no focusable editor is cancelled so the cell does not stay in edit
        // mode, and the scan moves on.
        grid.CancelEdit(DataGridEditingUnit.Cell);
        return false;
    }

    /// <summary>
    /// Virtualized rows have no content until scrolled into view and laid out. The returned content
    /// may still be null, which FindEditor, Descendants and Ancestor all accept.
    /// </summary>
    private static FrameworkElement Realize(
        DataGrid grid,
        object item,
        DataGridColumn column)
    {
        grid.ScrollIntoView(item, column);
        grid.UpdateLayout();
        return column.GetCellContent(item);
    }

    /// <summary>
    /// Searches depth-first with the root included. The first visible, enabled, focusable match
    /// wins: a text box that is not read-only, a combo box or a toggle button.
    /// </summary>
    private static Control? FindEditor(DependencyObject? root) =>
        Descendants(root)
            .OfType<Control>()
            .FirstOrDefault(x =>
                x.IsVisible && x.IsEnabled && x.Focusable &&
                x switch
                {
                    TextBox text => !text.IsReadOnly,
                    ComboBox => true,
                    ToggleButton => true,
                    _ => false
                });

    /// <summary>
    /// Walks the visual tree in pre-order and yields nothing for null.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject? root)
    {
        if (root is null)
        {
            yield break;
        }

        yield return root;
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            foreach (var child in Descendants(VisualTreeHelper.GetChild(root, index)))
            {
                yield return child;
            }
        }
    }

    private static T? Ancestor<T>(DependencyObject? value)
        where T : DependencyObject
    {
        while (value is not null)
        {
            if (value is T match)
            {
                return match;
            }

            value = Parent(value);
        }

        return null;
    }

    /// <summary>
    /// VisualTreeHelper.GetParent accepts only visuals and throws for content elements, so those
    /// climb by their logical parent.
    /// </summary>
    private static DependencyObject? Parent(DependencyObject value) =>
        value is Visual ? VisualTreeHelper.GetParent(value) : LogicalTreeHelper.GetParent(value);
}
