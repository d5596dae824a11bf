/*
 * Replaces a read-only native WPF DataGrid with an SfDataGrid when every native column has a
 * supported kind. Attach checks eligibility, creates the grid through SyncfusionGridPresentation
 * and adds one converted column per native column. It then binds the items source to the native
 * grid's, hands the grid to SyncfusionGridHost and links selection. CreateColumn resolves the real
 * property on the row type so sorting and filtering act on typed values while display text stays
 * as the native binding showed it.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Syncfusion.UI.Xaml.Grid;
using GarviLio.Pro.Core.Lists;
using DorleRa.Shared.Grids;

namespace DorleRa.Shared.Syncfusion;

internal static class SyncfusionReadOnlyGrid
{
    /// <summary>
    /// Returns null, leaving the native grid in place, when the grid is editable or has a column of
    /// another kind. The same holds for a template column without a SortMemberPath, a bound column
    /// without a path binding, an unusable license or a host refusal. The license is only
    /// initialized once the column checks pass.
    /// </summary>
    internal static SfDataGrid? Attach(DataGrid native, System.Type rowType)
    {
        if (!native.IsReadOnly || native.Columns.Any(c => !(c is DataGridTextColumn or DataGridCheckBoxColumn or DataGridTemplateColumn
            && (c is not DataGridTemplateColumn || !string.IsNullOrEmpty(c.SortMemberPath))
            && (c is not DataGridBoundColumn || c is DataGridBoundColumn { Binding: Binding { Path: not null } })))
            || !SyncfusionPilotRuntime.IsReady || !SyncfusionGridHost.CanAttach(native))
            return null;
        var grid = SyncfusionGridPresentation.Create(native, true);
        grid.Name = "Syncfusion" + native.Name;
        foreach (var source in native.Columns)
        {
            var column = CreateColumn(source, rowType);
            SyncfusionGridPresentation.BindColumn(column, source);
            grid.Columns.Add(column);
        }
        // Binding to the native ItemsSource means a later source swap on the native grid reaches
        // the Syncfusion grid too.
        BindingOperations.SetBinding(grid, SfDataGrid.ItemsSourceProperty, new Binding(nameof(DataGrid.ItemsSource)) { Source = native });
        SyncfusionGridHost.Attach(native, grid);
        SyncfusionGridPresentation.ConnectSelection(native, grid);
        return grid;
    }

    internal static GridColumn CreateColumn(DataGridColumn source, System.Type rowType)
    {
        var binding = (source as DataGridBoundColumn)?.Binding as Binding;
        // Template columns have no binding, so their SortMemberPath serves as the mapping.
        var mapping = binding?.Path.Path ?? source.SortMemberPath;
        // Strip the display suffix to reach the underlying property.
        var property = mapping.EndsWith("Display", System.StringComparison.Ordinal)
            ? mapping[..^"Display".Length]
            : mapping.EndsWith("Text", System.StringComparison.Ordinal)
                ? mapping[..^"Text".Length]
                : mapping;
        // Prefer an explicit semantic field, which must survive a compact
        // column form such as Authorization -> AuthorizationNumber.
        var metadata = rowType.GetProperty(mapping)?.GetCustomAttribute<GridReadFieldAttribute>();
        var explicitField = metadata?.Field;
        // An explicit field is only used when the row type really has that property.
        if (explicitField is not null && rowType.GetProperty(explicitField) is not null) property = explicitField;

        // A column may map to a property whose name carries an Amount suffix.
        if (rowType.GetProperty(property) is null && rowType.GetProperty(property + "Amount") is not null) property += "Amount";
        if (rowType.GetProperty(property + "Local")?.PropertyType == typeof(System.DateTime)) property += "Local";

        var target = rowType.GetProperty(property)?.PropertyType ?? typeof(string);
        // Holds the Nullable underlying type, or the property type itself, and is null when the
        // property does not exist.
        var nullable = System.Nullable.GetUnderlyingType(target) ?? rowType.GetProperty(property)?.PropertyType;
        var numeric = nullable == typeof(decimal) || nullable == typeof(int) || nullable == typeof(long);
        // A column is also typed when its metadata names a field without label resources and the
        // resolved property exists.
        var typed = numeric
            || nullable == typeof(bool) || nullable == typeof(System.DateTime)
            || nullable == typeof(System.DateTimeOffset) || nullable == typeof(System.DateOnly)
            || (metadata is { Field: not null, LabelResourcePrefix: null } && rowType.GetProperty(property) is not null);

        // Numeric columns are chosen only for non-nullable numbers and date columns only for
        // DateTime, in both cases only for a Display binding without a converter. The numeric
        // format shows 1234567.5 as "1 234 567,50". Every other column falls back to text mapped
        // to the typed property when possible, with the native binding kept for display.
        GridColumn column = source switch
        {
            DataGridTemplateColumn template => TemplateColumn(template, mapping),
            DataGridCheckBoxColumn checkbox => new GridCheckBoxColumn
            {
                MappingName = mapping,
                IsThreeState = checkbox.IsThreeState,
                AllowEditing = false,
            },
            // The (persistent) Display twin owns the repository’s inferred amount/date text.
            // Rendering it with a compatibility converter loses the grid’s meaning and format.
            _ when numeric && System.Nullable.GetUnderlyingType(rowType.GetProperty(property)!.PropertyType) is null
                && mapping.EndsWith("Display", System.StringComparison.Ordinal) && binding?.Converter is null => new GridNumericColumn
            {
                MappingName = property,
                NumberDecimalDigits = 2,
                NumberDecimalSeparator = ",",
                NumberGroupSeparator = " ",
                NumberGroupSizes = new Int32Collection { 3 },
            },
            _ when nullable == typeof(System.DateTime)
                && mapping.EndsWith("Display", System.StringComparison.Ordinal) && binding?.Converter is null => new GridDateTimeColumn
            {
                MappingName = property,
                Pattern = global::Syncfusion.Windows.Shared.DateTimePattern.ShortDate,
                CustomPattern = "dd/MM/yyyy",
            },
            _ => new GridTextColumn
            {
                MappingName = typed ? property : mapping,
                DisplayBinding = binding,
            },
        };
        // The actual property type, Nullable included, tells the grid how to sort and filter the
        // typed member.
        if (typed && rowType.GetProperty(property) is { } p) column.ColumnMemberType = p.PropertyType;
        // Carry the native cell style's flow direction over to the grid cell.
        for (var style = source.CellStyle; style is not null; style = style.BasedOn)
            if (style.Setters.OfType<Setter>().FirstOrDefault(s => s.Property == FrameworkElement.FlowDirectionProperty) is { } setter)
        {
            // The style nearest the column wins because the walk stops at the first FlowDirection
            // setter. Only that setter is copied into a new GridCell style.
            var cellStyle = new Style(typeof(GridCell)); cellStyle.Setters.Add(new Setter(FrameworkElement.FlowDirectionProperty, setter.Value)); column.CellStyle = cellStyle; break;
        }
        return column;
    }

    private static GridColumn TemplateColumn(DataGridTemplateColumn source, string member)
    {
        // Host the native cell template in a presenter bound to the row.
        var visual = new FrameworkElementFactory(typeof(ContentPresenter));
        // An empty binding gives the presenter the row object itself, which the native cell
        // template expects as its content.
        visual.SetBinding(ContentPresenter.ContentProperty, new Binding());
        visual.SetValue(ContentPresenter.ContentTemplateProperty, source.CellTemplate);
        visual.SetValue(VisualContainer.WantsMouseInputProperty, true);
        // MappingName keeps the sort member for sorting and filtering while the cell renders
        // through the row-bound presenter.
        return new GridTemplateColumn { MappingName = member, CellTemplate = new DataTemplate { VisualTree = visual }, SetCellBoundValue = false };
    }
}
