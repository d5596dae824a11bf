/*
 * Replaces an editable WPF DataGrid with an SfDataGrid built from the same columns, or returns
 * null when the grid or any column cannot be mirrored. Each native column becomes a Syncfusion
 * column with the same binding, and its editability follows a multi-binding over the grid's and
 * the column's IsReadOnly. Items, context menu, frozen entry row, selection and keyboard
 * navigation are then wired to the native grid. The native grid is kept, collapsed, beside the new
 * grid in a shared host, so the host must be in place before navigation hooks its parent.
 */
using System.Windows;
using System.Windows.Controls;
using Syncfusion.UI.Xaml.Grid;

namespace DorleRa.Shared.Syncfusion;

/// <summary>Builds an editable Syncfusion grid over the columns of a native DataGrid.</summary>
internal static class SyncfusionEditableGrid
{
    internal static SfDataGrid? Attach(DataGrid native, Type rowType)
    {
        // Bail out unless every column can be mirrored: template columns are allowed only on
        // lifecycle-editor grids and need a SortMemberPath, and every other column must be a text,
        // check box or combo column with a plain Binding that has a Path. Grids that let users add
        // or delete rows are rejected too.
        if (!SyncfusionPilotRuntime.IsReady || !SyncfusionGridHost.CanAttach(native) || native.CanUserAddRows || native.CanUserDeleteRows || native.Columns.Any(c => c is DataGridTemplateColumn cx ? Grids.GridRouting.GetMode(native) != Grids.GridRoutingMode.LifecycleEditor || string.IsNullOrEmpty(cx.SortMemberPath) : c is not (DataGridTextColumn or DataGridCheckBoxColumn or DataGridComboBoxColumn) || BindingOf(c)?.Path is null))
            return null;
        var grid = SyncfusionGridPresentation.Create(native, true);
        grid.Name = $"Syncfusion{native.Name}";
        grid.NavigationMode = NavigationMode.Cell;
        grid.AllowFiltering = false;
        grid.AllowEditing = true;
        foreach (var column in native.Columns) {
            var binding = BindingOf(column);
            // Text columns whose IsReadOnly is set locally to true reuse the read-only grid's
            // column builder; if it returns null, the column falls through to the editable
            // branches below.
            GridColumn? syncColumn = column is DataGridTextColumn && column.ReadLocalValue(DataGridColumn.IsReadOnlyProperty) is true ? SyncfusionReadOnlyGrid.CreateColumn(column, rowType) : null;
            if (syncColumn is null) {
                if (column is DataGridTemplateColumn template) {
                    // The mapping name comes from SortMemberPath, which the guard above required
                    // to be non-empty; a null editing template leaves EditTemplate null.
                    syncColumn = new GridTemplateColumn { MappingName = template.SortMemberPath, SetCellBoundValue = false, CellTemplate = Wrap(template.CellTemplate, native), EditTemplate = template.CellEditingTemplate is null ? null : Wrap(template.CellEditingTemplate, native) };
                    FocusManagerHelper.SetWantsKeyInput((GridColumnBase)syncColumn, true);
                } else if (column is DataGridComboBoxColumn combo) {
                    syncColumn = new GridComboBoxColumn { MappingName = binding!.Path.Path, ValueBinding = binding };
                    Bind(syncColumn, GridComboBoxColumn.ItemsSourceProperty, combo, nameof(combo.ItemsSource));
                    Bind(syncColumn, GridComboBoxColumn.DisplayMemberPathProperty, combo, nameof(combo.DisplayMemberPath));
                    Bind(syncColumn, GridComboBoxColumn.SelectedValuePathProperty, combo, nameof(combo.SelectedValuePath));
                } else if (column is DataGridCheckBoxColumn check) {
                    syncColumn = new GridCheckBoxColumn { MappingName = binding!.Path.Path, ValueBinding = binding, IsThreeState = check.IsThreeState };
                } else {
                    var textColumn = (DataGridTextColumn)column;
                    var text = new FrameworkElementFactory(typeof(TextBlock));
                    text.SetBinding(TextBlock.TextProperty, binding);
                    if (textColumn.ElementStyle is not null) text.SetValue(FrameworkElement.StyleProperty, textColumn.ElementStyle);
                    // The display template is built by hand so that the column's ElementStyle
                    // reaches the TextBlock; editing still goes through ValueBinding.
                    syncColumn = new GridTextColumn { MappingName = binding!.Path.Path, DisplayBinding = binding, ValueBinding = binding, CellTemplate = new DataTemplate { VisualTree = text }, SetCellBoundValue = false };
                }
            }
            SyncfusionGridPresentation.BindColumn(syncColumn, column);
            ApplyPresentation(syncColumn, column);
            syncColumn.AllowFiltering = false;
            // The converter allows editing only while all three inputs are false. For example, a
            // template column without an editing template feeds a constant true, so it never
            // becomes editable even when both IsReadOnly values are false.
            var enabled = new System.Windows.Data.MultiBinding { Converter = new CanEditConverter() };
            enabled.Bindings.Add(new System.Windows.Data.Binding(nameof(DataGrid.IsReadOnly)) { Source = native });
            enabled.Bindings.Add(new System.Windows.Data.Binding(nameof(DataGridColumn.IsReadOnly)) { Source = column });
            enabled.Bindings.Add(new System.Windows.Data.Binding { Source = column is DataGridTemplateColumn tc && tc.CellEditingTemplate is null });
            System.Windows.Data.BindingOperations.SetBinding(syncColumn, GridColumnBase.AllowEditingProperty, enabled);
            grid.Columns.Add(syncColumn);
        }
        // Walks from the row style through its BasedOn chain, so a context menu set on the most
        // derived style wins over one on a base style.
        for (var style = native.RowStyle; style is not null; style = style.BasedOn) {
            var setter = style.Setters.OfType<Setter>().FirstOrDefault(s => s.Property == FrameworkElement.ContextMenuProperty);
            if (setter?.Value is ContextMenu menu) { grid.RecordContextMenu = menu; break; }
        }
        if (Grids.GridRouting.GetMode(native) == Grids.GridRoutingMode.LifecycleEditor) SyncfusionGridLifecycle.Attach(native, grid);
        if (Grids.GridEditing.GetKeepEntryVisible(native)) grid.FrozenRowsCount = 1;
        // Binding, rather than copying, ItemsSource lets later source swaps on the native grid
        // reach this grid.
        Bind(grid, SfDataGrid.ItemsSourceProperty, native, nameof(DataGrid.ItemsSource));
        // Host attach must come before navigation attach, because navigation subscribes on
        // grid.Parent, which is only set once the host has added the grid.
        SyncfusionGridHost.Attach(native, grid);
        SyncfusionGridPresentation.ConnectSelection(native, grid);
        SyncfusionEditorNavigation.Attach(native, grid);
        return grid;
    }

    /// <summary>
    /// A combo column's value lives in SelectedValueBinding, and other bound columns use Binding; a
    /// MultiBinding or any non-Binding value yields null, which the guard in Attach rejects.
    /// </summary>
    private static System.Windows.Data.Binding? BindingOf(DataGridColumn column) => column is DataGridComboBoxColumn combo ? combo.SelectedValueBinding as System.Windows.Data.Binding : (column as DataGridBoundColumn)?.Binding as System.Windows.Data.Binding;

    /// <summary>
    /// Hosts the native template in a ContentPresenter whose Content is bound to the current
    /// DataContext, so the template sees the row item as it would in the native grid.
    /// </summary>
    private static DataTemplate? Wrap(DataTemplate? template, DataGrid native)
    {
        if (template is null) return null;
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding());
        presenter.SetValue(ContentPresenter.ContentTemplateProperty, template);
        presenter.SetValue(VisualContainer.WantsMouseInputProperty, true);
        // Template cells stay enabled only while the native grid is editable.
        var enabled = new System.Windows.Data.MultiBinding { Converter = new CanEditConverter() };
        enabled.Bindings.Add(new System.Windows.Data.Binding(nameof(DataGrid.IsReadOnly)) { Source = native });
        // A constant false fills the converter's two-value minimum, so only the native grid's
        // IsReadOnly decides.
        enabled.Bindings.Add(new System.Windows.Data.Binding { Source = false });
        presenter.SetBinding(UIElement.IsEnabledProperty, enabled);
        return new DataTemplate { VisualTree = presenter };
    }

    private sealed class CanEditConverter : System.Windows.Data.IMultiValueConverter
    {
        /// <summary>
        /// Returns true only for two or more inputs that are each a bool false. For example,
        /// (false, false) gives true, while (false, true) or any non-bool input, such as an unset
        /// value, gives false.
        /// </summary>
        public object Convert(object?[] values, Type type, object parameter, System.Globalization.CultureInfo culture) => values.Length >= 2 && values.All(v => v is bool readOnly && !readOnly);
        public object[] ConvertBack(object value, Type[] types, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }

    private static void ApplyPresentation(GridColumn column, DataGridColumn source)
    {
        var style = new Style(typeof(GridCell));
        // Only FlowDirection and TextAlignment setters are carried over, read from both the cell
        // style and the element style.
        var styles = new[] { source.CellStyle, (source as DataGridBoundColumn)?.ElementStyle };
        foreach (var item in styles) {
            var stack = new Stack<Style>();
            // Pushing from the derived style down to its base puts the base on top, so setters are
            // applied base-first and a derived style's TextAlignment overrides its base.
            for (var s = item; s is not null; s = s.BasedOn) stack.Push(s);
            foreach (var layer in stack) foreach (var setter in layer.Setters.OfType<Setter>()) {
                // GridColumn owns the TextAlignment dependency property. Let stock
                // Syncfusion column properties own horizontal text alignment, and
                // preserve the source reading direction inside the synthetic cell.
                if (setter.Property == FrameworkElement.FlowDirectionProperty) style.Setters.Add(new Setter(FrameworkElement.FlowDirectionProperty, setter.Value));
                if (setter.Property == TextBlock.TextAlignmentProperty && setter.Value is TextAlignment alignment)
                    column.TextAlignment = alignment;
            }
        }
        // When no FlowDirection was found, the column keeps whatever CellStyle it already had.
        if (style.Setters.Count > 0) column.CellStyle = style;
    }

    /// <summary>
    /// Sets an explicit Source, so the binding does not depend on the target's DataContext.
    /// </summary>
    private static void Bind(DependencyObject target, DependencyProperty property, object source, string path) => System.Windows.Data.BindingOperations.SetBinding(target, property, new System.Windows.Data.Binding(path) { Source = source });
}
