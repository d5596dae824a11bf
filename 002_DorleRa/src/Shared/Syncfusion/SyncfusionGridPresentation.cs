/*
 * Builds an SfDataGrid that mirrors a native DataGrid, taking its sort, resize, reorder, context
 * menu, flow direction, enabled state and, when not deferred, its selected item. BindColumn links
 * each Syncfusion column to a native column through bindings, so changes to the native column's
 * header, visibility and widths reach the Syncfusion grid. Converters turn DataGridLength and
 * Visibility into the width, sizer and hidden values the Syncfusion grid uses. Right-clicks select
 * the record under the pointer, which FindRecord finds by walking up from the clicked element.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Data;
using System.Windows.Threading;
using DorleRa.Shared.Grids;
using Syncfusion.SfSkinManager;
using Syncfusion.UI.Xaml.Grid;
using GarviLio.Pro.Core.Shared;

namespace DorleRa.Shared.Syncfusion;

internal static class SyncfusionGridPresentation
{
    /// <summary>
    /// With deferSelection true the caller must call ConnectSelection later, or the two grids'
    /// selected items stay unlinked.
    /// </summary>
    internal static SfDataGrid Create(DataGrid native, bool deferSelection = false)
    {
        GridColumnFill.Apply(native);
        GridResourceWrapper.SetResources(typeof(SyncfusionGridPresentation).Assembly, nameof(DorleRa));
        var grid = new SfDataGrid
        {
            AutoGenerateColumns = false, AllowEditing = false, AllowFiltering = true,
            AllowSorting = native.CanUserSortColumns, AllowResizingColumns = native.CanUserResizeColumns,
            AllowDraggingColumns = native.CanUserReorderColumns, CanUseViewFilter = true,
            RowHeight = 20, HeaderRowHeight = 30, SelectionUnit = GridSelectionUnit.Row,
            SelectionMode = GridSelectionMode.Single, FontSize = 12,
            FontFamily = new FontFamily("Segoe UI"), Language = XmlLanguage.GetLanguage(UiDisplayFormat.Culture.Name),
            BorderThickness = new Thickness(0), RecordContextMenu = native.ContextMenu
        };
        SfSkinManager.SetTheme(grid, new Theme("Windows11Light"));
        // New styles are based on the current row style, or on the theme's default style for the
        // row type, so the theme's setters still apply under the background override.
        var parentStyle = grid.RowStyle ?? grid.TryFindResource(typeof(VirtualizingCellsControl)) as Style;
        var rowStyle = new Style(typeof(VirtualizingCellsControl), parentStyle);
        // Dynamic resources are looked up at run time, so a later change to these brushes shows
        // without rebuilding the grid.
        rowStyle.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("Brush.Surface")));
        var alternatingStyle = new Style(typeof(VirtualizingCellsControl), parentStyle);
        alternatingStyle.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("Brush.GridAltRow")));
        grid.RowStyle = rowStyle;
        grid.AlternatingRowStyle = alternatingStyle;
        // Rows alternate between rowStyle and alternatingStyle.
        grid.AlternationCount = 2;
        grid.SetResourceReference(SfDataGrid.RowSelectionBrushProperty, "Brush.GridSelected");
        grid.SetResourceReference(SfDataGrid.SelectionForegroundBrushProperty, "Brush.TextDark");
        BindingOperations.SetBinding(grid, FrameworkElement.FlowDirectionProperty, new Binding(nameof(FlowDirection)) { Source = native });
        BindingOperations.SetBinding(grid, UIElement.IsEnabledProperty, new Binding(nameof(UIElement.IsEnabled)) { Source = native });
        if (!deferSelection) ConnectSelection(native, grid);
        // Registered with handledEventsToo set to true, so a right-click already handled by the
        // grid still selects the row under the pointer before the context menu opens.
        grid.AddHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler((_, e) =>
        {
            if (e.ChangedButton != MouseButton.Right) return;
            if (FindRecord(native, e.OriginalSource as DependencyObject) is { } record) grid.SelectedItem = record;
        }), true);
        return grid;
    }

    internal static void ConnectSelection(DataGrid native, SfDataGrid grid) =>
        BindingOperations.SetBinding(grid, SfDataGrid.SelectedItemProperty,
            new Binding(nameof(DataGrid.SelectedItem)) { Source = native, Mode = BindingMode.TwoWay });

    /// <summary>
    /// Walks up through logical parents for content elements and visual parents otherwise, and
    /// returns the first DataContext, or the RowData of a DataRowBase DataContext, that is an item
    /// of the native grid; returns null if the walk reaches the root first.
    /// </summary>
    internal static object? FindRecord(DataGrid native, DependencyObject? source)
    {
        for (var current = source; current is not null;
             current = current is FrameworkContentElement content
                 ? content.Parent
                 : VisualTreeHelper.GetParent(current))
        {
            if (current is not FrameworkElement element) continue;
            var row = element.DataContext as DataRowBase;
            var item = row?.RowData ?? element.DataContext;
            if (item is not null && native.Items.Contains(item)) return item;
        }
        return null;
    }

    internal static void BindColumn(GridColumn column, DataGridColumn source)
    {
        // Stores the native column on the Syncfusion column so code that only holds the Syncfusion
        // column can reach it.
        column.SetValue(SyncfusionEditableGridAdapter.SourceColumnProperty, source);
        BindingOperations.SetBinding(column, GridColumnBase.HeaderTextProperty, new Binding(nameof(DataGridColumn.Header)) { Source = source });
        // TwoWay lets hiding a column in the Syncfusion grid set the native column's Visibility as
        // well.
        BindingOperations.SetBinding(column, GridColumnBase.IsHiddenProperty, new Binding(nameof(DataGridColumn.Visibility))
        {
            Source = source, Converter = new HiddenConverter(), Mode = BindingMode.TwoWay
        });
        column.ShowHeaderToolTip = true;
        BindingOperations.SetBinding(column, GridColumnBase.MinimumWidthProperty, new Binding(nameof(DataGridColumn.MinWidth)) { Source = source });
        BindingOperations.SetBinding(column, GridColumnBase.MaximumWidthProperty, new Binding(nameof(DataGridColumn.MaxWidth)) { Source = source });
        BindingOperations.SetBinding(column, GridColumnBase.WidthProperty, new Binding(nameof(DataGridColumn.Width))
        {
            Source = source, Converter = new WidthConverter(source)
        });
        // Width goes to two targets: WidthConverter gives a fixed width, and SizerConverter
        // switches star widths to star sizing.
        BindingOperations.SetBinding(column, GridColumn.ColumnSizerProperty, new Binding(nameof(DataGridColumn.Width))
        {
            Source = source, Converter = new SizerConverter()
        });
    }

    private sealed class WidthConverter(DataGridColumn source) : IValueConverter
    {
        /// <summary>
        /// Star widths give NaN so star sizing sets the width; an absolute 120 gives 120; any other
        /// length gives 180 clamped to the column's limits, so a MinWidth of 200 gives 200.
        /// </summary>
        public object Convert(object value, Type type, object parameter, CultureInfo culture) => value is not DataGridLength length ? double.NaN :
            length.IsStar ? double.NaN :
            length.IsAbsolute ? length.Value :
            Math.Clamp(180, source.MinWidth, source.MaxWidth);
        public object ConvertBack(object value, Type type, object parameter, CultureInfo culture) => Binding.DoNothing;
    }

    private sealed class SizerConverter : IValueConverter
    {
        public object Convert(object value, Type type, object parameter, CultureInfo culture) =>
            value is DataGridLength { IsStar: true } ? GridLengthUnitType.Star : GridLengthUnitType.None;
        public object ConvertBack(object value, Type type, object parameter, CultureInfo culture) => Binding.DoNothing;
    }

    private sealed class HiddenConverter : IValueConverter
    {
        /// <summary>
        /// Both Hidden and Collapsed count as hidden, as does a value that is not a Visibility.
        /// </summary>
        public object Convert(object value, Type type, object parameter, CultureInfo culture) => value is not Visibility visibility || visibility != Visibility.Visible;
        /// <summary>
        /// Hidden becomes Collapsed when written back, so a column hidden with Hidden returns as
        /// Collapsed after a round trip.
        /// </summary>
        public object ConvertBack(object value, Type type, object parameter, CultureInfo culture) => value is bool hidden && hidden ? Visibility.Collapsed : Visibility.Visible;
    }
}
