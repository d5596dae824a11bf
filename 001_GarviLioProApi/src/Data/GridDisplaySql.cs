/*
 * Turns per-query display labels for string grid columns into SQL CASE expressions. It mirrors the
 * same mapping in memory so that a row's cursor value matches what the database sorted and
 * filtered on.
 */
using GarviLio.Pro.Core.Lists;

namespace GarviLio.Pro.Api.Data;

internal static class GridDisplaySql
{
    internal static void Validate<T>(GridReadDefinition<T> definition, GridReadQuery query)
    {
        foreach (var display in query.Displays)
            if (definition.Get(display.Field).Type != typeof(string))
                throw new ArgumentException("grid_query_invalid");
    }
    internal static string Column<T>(GridReadDefinition<T> definition, GridReadQuery query, Dapper.DynamicParameters args, string field)
    {
        var column = definition.Get(field);
        var display = Find(query, field);
        if (display is null) return column.Sql;
        // Labels apply only to string columns. A display on any other type is treated as an
        // invalid query.
        if (column.Type != typeof(string)) throw new ArgumentException("grid_query_invalid");
        var source = display.NullAsEmpty ? "COALESCE(" + column.Sql + ", '')" : column.Sql;
        if (display.Values.Count == 0) return source;
        var branches = new List<string>();
        var index = 0;
        // With Values {"b":"Beta","a":"Alpha"} on field status, ordinal order puts "a" at
        // grid_label_status_0 and "b" at _1. This yields (CASE src WHEN @grid_label_status_0_code
        // THEN @grid_label_status_0_text WHEN ... ELSE src END). Codes with no label fall through
        // unchanged.
        foreach (var pair in display.Values.OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            var prefix = "grid_label_" + display.Field + "_" + index++;
            args.Add(prefix + "_code", pair.Key);
            args.Add(prefix + "_text", pair.Value);
            branches.Add("WHEN @" + prefix + "_code THEN @" + prefix + "_text");
        }
        return "(CASE " + source + " " + string.Join(" ", branches) + " ELSE " + source + " END)";
    }
    internal static object? CursorValue<T>(GridReadDefinition<T> definition, GridReadQuery query, string field, T row)
    {
        var raw = definition.Get(field).Property.GetValue(row);
        var display = Find(query, field);
        if (display is null) return raw;
        // A null becomes "" when NullAsEmpty is set, just as COALESCE does in SQL, so that "" can
        // then match a label.
        var source = raw as string ?? (display.NullAsEmpty ? "" : null);
        return source is not null && display.Values.TryGetValue(source, out var label) ? label : source;
    }
    private static GridDisplayLabels? Find(GridReadQuery query, string field) =>
        query.Displays.FirstOrDefault(x => x.Field.Equals(field, StringComparison.OrdinalIgnoreCase));
}
