/*
 * Turns an SfDataGrid's current sorts, column filters and an optional distinct member into a
 * validated GridReadQuery for row type T. Each grid column name becomes a query field through
 * Field. Field first uses the GridReadFieldAttribute that Metadata finds, either through the
 * native source column's binding path or by property name. Without one, it strips an "Item."
 * prefix and a Display, Local or Text suffix. Each column's filter predicates pass through
 * Compact, which can fold them into one set-membership filter. Date values become local day
 * boundaries through Boundary. Label lookups are attached for sorted, filtered and distinct
 * members whose metadata names a label resource prefix.
 */
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using Syncfusion.Data;
using Syncfusion.UI.Xaml.Grid;
using GarviLio.Pro.Core.Lists;
using DorleRa.Shared.Grids;

namespace DorleRa.Shared.Syncfusion;

internal static class SyncfusionGridReadCriteria
{
    internal static GridReadQuery Read<T>(SfDataGrid grid, System.Windows.DependencyObject owner, string? distinctMember = null)
    {
        var sorts = grid.SortColumnDescriptions
            .Select(x => new GridSort(Field<T>(grid, x.ColumnName), x.SortDirection == ListSortDirection.Descending))
            .ToArray();
        // One GridFilter per predicate: Or comes from PredicateType, the calendar flag is set for
        // DateTime or DateTimeOffset values, and CalendarEnd supplies the following midnight for
        // those.
        var filters = grid.Columns.SelectMany(column => Compact(column.FilterPredicates
            .Select(predicate => new GridFilter(Field<T>(grid, column.MappingName), Operator(predicate.FilterType), Text(predicate.FilterValue), predicate.PredicateType == PredicateType.Or,
                predicate.IsCaseSensitive, predicate.FilterValue is DateTime or DateTimeOffset, CalendarEnd(predicate.FilterValue)))
            .ToArray())).ToArray();
        // Members come from sorted columns, filtered columns and the distinct member, deduplicated
        // ordinally. Members without a label prefix are dropped. Two members that map to one
        // field, such as StatusDisplay and Status, keep only the first, compared
        // case-insensitively.
        var displays = grid.SortColumnDescriptions.Select(x => x.ColumnName)
            .Concat(grid.Columns.Where(x => x.FilterPredicates.Count > 0).Select(x => x.MappingName))
            .Concat(distinctMember is null ? System.Array.Empty<string>() : new[] { distinctMember })
            .Distinct(StringComparer.Ordinal)
            .Select(member =>
            {
                var prefix = Metadata<T>(grid, member)?.LabelResourcePrefix;
                return prefix is null ? null : new GridDisplayLabels(
                    Field<T>(grid, member),
                    GridReadLabelResources.Values(GridReadLabelResources.ResolvePrefix(owner, prefix)), true);
            })
            .OfType<GridDisplayLabels>()
            .GroupBy(x => x.Field, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.First())
            .ToArray();
        return new GridReadQuery { Sorts = sorts, Filters = filters, Displays = displays, DistinctField = distinctMember is null ? null : Field<T>(grid, distinctMember) }.Validate();
    }

    // Preserve the grid's Or-joined membership sense for arbitrarily many values.
    private static IEnumerable<GridFilter> Compact(GridFilter[] filters)
    {
        // Folding needs at least two predicates that all share the first one's case sensitivity; a
        // single predicate is never folded.
        var membership = filters.Length > 1 && filters.All(x => x.CaseSensitive == filters[0].CaseSensitive);
        // Example: Status equals A, Or equals B, Or equals C becomes one "in" filter with Values
        // [A, B, C]; any And-joined or non-equals predicate prevents this.
        var positive = membership && filters.All(x => x.Operator == "equals") && filters.Skip(1).All(x => x.Or);
        var negative = membership && filters.All(x => x.Operator == "notEquals") && filters.Skip(1).All(x => !x.Or);
        if (positive || negative)
        {
            // The folded filter keeps the first predicate's field, Or flag and case sensitivity.
            // CalendarDateEnds holds one end per value, in the same order as Values, and is filled
            // only when some value is a date.
            yield return filters[0] with
            {
                Operator = positive ? "in" : "notIn",
                Value = null,
                Values = filters.Select(x => x.Value).ToArray(),
                CalendarDate = filters.Any(x => x.CalendarDate),
                CalendarDateEnd = null,
                CalendarDateEnds = filters.Any(x => x.CalendarDate) ? filters.Select(x => x.CalendarDateEnd).ToArray() : null,
            };
            yield break;
        }
        foreach (var filter in filters) yield return filter;
    }

    /// <summary>
    /// Returns null when neither the source column's bound property nor the property named by the
    /// field carries the attribute.
    /// </summary>
    internal static GridReadFieldAttribute? Metadata<T>(SfDataGrid grid, string field)
    {
        var column = grid.Columns.FirstOrDefault(c => c.MappingName == field)?.GetValue(SyncfusionEditableGridAdapter.SourceColumnProperty) as System.Windows.Controls.DataGridColumn;
        var path = (column as System.Windows.Controls.DataGridBoundColumn)?.Binding as System.Windows.Data.Binding;
        return (path?.Path?.Path ?? column?.SortMemberPath) is { } source &&
               typeof(T).GetProperty(source)?.GetCustomAttribute<GridReadFieldAttribute>() is { } metadata
            ? metadata :
            typeof(T).GetProperty(field.StartsWith("Item.", System.StringComparison.Ordinal) ? field[5..] : field)?.GetCustomAttribute<GridReadFieldAttribute>();
    }

    private static string Field<T>(SfDataGrid grid, string field)
    {
        // An attribute without a Field is rejected rather than falling back to name stripping.
        if (Metadata<T>(grid, field) is { } metadata) return metadata.Field ?? throw new System.ArgumentException("grid_query_invalid");
        if (field.StartsWith("Item.", System.StringComparison.Ordinal)) field = field[5..];
        // Only the first matching suffix is removed: "Item.TotalDisplay" becomes "Total",
        // "DateLocal" becomes "Date".
        foreach (var suffix in new[] { "Display", "Local", "Text" })
            if (field.EndsWith(suffix, System.StringComparison.Ordinal)) return field[..^suffix.Length];
        return field;
    }

    private static string? Text(object? value)
    {
        // Numbers and other formattable values use the invariant culture, so 1234.5m yields
        // "1234.5" whatever the UI culture.
        return value is null or DBNull ? null
            : value is DateTime or DateTimeOffset ? Boundary(value, false)
            : value is System.IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture)
            : value.ToString();
    }

    private static string? CalendarEnd(object? value) => value is DateTime or DateTimeOffset ? Boundary(value, true) : null;

    /// <summary>
    /// DateTime values of unspecified kind are taken as already local; others are converted to
    /// local time. The result is truncated to midnight, moved one day forward for an end, and
    /// written in round-trip "O" form. The offset is the one in force at that boundary, so a day
    /// that crosses a daylight-saving change still gets its own offset.
    /// </summary>
    private static string Boundary(object value, bool end)
    {
        var local = value is DateTimeOffset offset ? offset.LocalDateTime : ((DateTime)value).ToLocalTime();
        if (value is DateTime raw && raw.Kind == DateTimeKind.Unspecified) local = raw;
        local = DateTime.SpecifyKind(local.Date.AddDays(end ? 1 : 0), DateTimeKind.Unspecified);
        return new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local)).ToString("O", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Any FilterType outside the listed comparisons throws, so an unsupported grid filter makes
    /// Read fail instead of being dropped.
    /// </summary>
    private static string Operator(FilterType type) => type switch
    {
        FilterType.Equals => "equals",
        FilterType.NotEquals => "notEquals",
        FilterType.Contains => "contains",
        FilterType.NotContains => "notContains",
        FilterType.StartsWith => "startsWith",
        FilterType.NotStartsWith => "notStartsWith",
        FilterType.EndsWith => "endsWith",
        FilterType.NotEndsWith => "notEndsWith",
        FilterType.GreaterThan => "greaterThan",
        FilterType.GreaterThanOrEqual => "greaterThanOrEqual",
        FilterType.LessThan => "lessThan",
        FilterType.LessThanOrEqual => "lessThanOrEqual",
        _ => throw new System.ArgumentException("grid_query_invalid"),
    };
}
