/*
 * Turns one grid filter into a SQL predicate over an already-built column expression and adds its
 * values to the shared DynamicParameters under the given name. Set operators are handed to
 * SetFilter. The remaining filters become blank checks, calendar-day ranges on timestamp columns,
 * typed comparisons or LIKE patterns. Format, overflow and cast failures while reading the value
 * are reported as ArgumentException "grid_query_invalid", the same code used for unknown
 * operators.
 */
namespace GarviLio.Pro.Api.Data;

using Dapper;
using GarviLio.Pro.Core.Lists;
using System.Globalization;

public static partial class GridPageSql
{
    /// <summary>
    /// One predicate per grid filter. "in"/"notIn" go to SetFilter; a null Value means blank and
    /// only equals/notEquals accept it. Text operators match the value literally.
    /// </summary>
    private static string Filter(string sql, Type type, GridFilter filter, string parameter, DynamicParameters args)
    {
        if (filter.Operator is "in" or "notIn") return SetFilter(sql, type, filter, parameter, args);
        // For text columns an empty string also counts as blank, so equals with a null value
        // matches NULL or ''.
        var blankText = type == typeof(string) ? " OR " + sql + " = ''" : "";
        if (filter.Value is null)
            return filter.Operator switch
            {
                "equals" => "(" + sql + " IS NULL" + blankText + ")",
                "notEquals" => "NOT (" + sql + " IS NULL" + blankText + ")",
                _ => throw new ArgumentException("grid_query_invalid")
            };
        var at = "@" + parameter;
        try
        {
            if (filter.CalendarDate && (type == typeof(DateTime) || type == typeof(DateTimeOffset)))
            {
                // A calendar day on a timestamp column is the half-open range [Value, CalendarDateEnd).
                var start = DateTimeOffset.Parse(filter.Value, CultureInfo.InvariantCulture);
                var end = DateTimeOffset.Parse(filter.CalendarDateEnd ?? throw new ArgumentException("grid_query_invalid"), CultureInfo.InvariantCulture);
                // A range of one day passes; an end not after the start, or a span over two days,
                // is rejected.
                if (end <= start || end - start > TimeSpan.FromDays(2)) throw new ArgumentException("grid_query_invalid");
                // Both bounds are bound as UTC DateTime values, the end under the parameter name
                // plus "_end".
                args.Add(parameter, start.UtcDateTime);
                args.Add(parameter + "_end", end.UtcDateTime);
                var day = "(" + sql + " >= " + at + " AND " + sql + " < " + at + "_end)";
                // Ordering operators treat the whole day as one value: greaterThan begins at the
                // day's end and lessThanOrEqual stops just before it. The COALESCE in notEquals
                // keeps rows whose column is NULL.
                return filter.Operator switch
                {
                    "equals" => day,
                    "notEquals" => "NOT COALESCE(" + day + ", FALSE)",
                    "greaterThan" => sql + " >= " + at + "_end",
                    "greaterThanOrEqual" => sql + " >= " + at,
                    "lessThan" => sql + " < " + at,
                    "lessThanOrEqual" => sql + " < " + at + "_end",
                    _ => throw new ArgumentException("grid_query_invalid")
                };
            }
            // Outside timestamp columns, a calendar-date filter is accepted only on DateOnly
            // columns.
            if (filter.CalendarDate && type != typeof(DateOnly)) throw new ArgumentException("grid_query_invalid");
            // The date is taken from the parsed value's clock time as written, not from its UTC
            // form, and is formatted as yyyy-MM-dd.
            var value = filter.CalendarDate
                ? DateOnly.FromDateTime(DateTimeOffset.Parse(filter.Value, CultureInfo.InvariantCulture).DateTime).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : filter.Value;
            var comparison = filter.Operator switch
            {
                "equals" => "=", "notEquals" => "<>", "greaterThan" => ">", "greaterThanOrEqual" => ">=",
                "lessThan" => "<", "lessThanOrEqual" => "<=", _ => null
            };
            if (comparison is not null)
            {
                args.Add(parameter, ConvertValue(value, type));
                // Unless the filter is case-sensitive, text comparisons lower both the column and
                // the parameter.
                var lower = type == typeof(string) && !filter.CaseSensitive;
                var predicate = (lower ? "LOWER(" + sql + ")" : sql) + " " + comparison + " " + (lower ? "LOWER(" + at + ")" : at);
                // notEquals keeps rows whose value is NULL.
                return filter.Operator == "notEquals" ? "(" + predicate + " OR " + sql + " IS NULL)" : predicate;
            }
            // The backslash is escaped first so the escapes added for % and _ are not doubled; for
            // example "5%_off" becomes "5\%\_off" and matches literally.
            var literal = value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
            // An operator that is neither a comparison nor a pattern is rejected here.
            args.Add(parameter, filter.Operator switch
            {
                "contains" or "notContains" => "%" + literal + "%",
                "startsWith" or "notStartsWith" => literal + "%",
                "endsWith" or "notEndsWith" => "%" + literal,
                _ => throw new ArgumentException("grid_query_invalid")
            });
            // The column is cast to text, so pattern operators also work on numeric and date
            // columns.
            var like = "(" + sql + ")::text " + (filter.CaseSensitive ? "LIKE " : "ILIKE ") + at;
            // The negated patterns wrap the LIKE in COALESCE so that rows with a NULL column still
            // pass.
            return filter.Operator.StartsWith("not", StringComparison.Ordinal) ? "NOT COALESCE(" + like + ", FALSE)" : like;
        }
        catch (Exception error) when (error is FormatException or OverflowException or InvalidCastException)
        {
            // Only these three exception types are mapped; any other failure propagates unchanged.
            throw new ArgumentException("grid_query_invalid");
        }
    }
}
