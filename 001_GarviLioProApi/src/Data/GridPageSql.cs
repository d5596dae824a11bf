/*
 * Runs filtered, sorted and keyset-paged reads, sums and counts against PostgreSQL by wrapping a
 * caller's SQL as a subquery aliased grid_rows and adding WHERE, ORDER BY and LIMIT clauses built
 * from a GridReadQuery. Parse turns request JSON into a validated query, and ReadAsync sends it
 * either to the row reader or to the distinct-value reader for a single column. Conditions turns
 * filters into parameterized predicates, and reads, sums and counts all share it through one
 * DynamicParameters object per call. Paging cursors are base64 JSON that carry a SHA-256 scope of
 * the query inputs, so a cursor stops being accepted once those inputs change. Distinct reads
 * build a grouped query and page through it with the same row reader.
 */
namespace GarviLio.Pro.Api.Data;

using Dapper;
using GarviLio.Pro.Core.Lists;
using Npgsql;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public static partial class GridPageSql
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching when request JSON
    /// is read.
    /// </summary>
    private static readonly JsonSerializerOptions TransportJson =
        new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A null string returns null, meaning no grid query. Oversized input, malformed JSON or a JSON
    /// null literal all raise the same "grid_query_invalid" ArgumentException, so callers handle a
    /// single error code.
    /// </summary>
    public static GridReadQuery? Parse(string? json)
    {
        if (json is null)
            return null;
        try
        {
            // The limit is 33,554,432 characters (32 × 1024 × 1024), checked before any parsing
            // work is done.
            if (json.Length > 33_554_432)
                throw new ArgumentException("grid_query_invalid");
            var query = JsonSerializer.Deserialize<GridReadQuery>(json, TransportJson)
                        ?? throw new ArgumentException("grid_query_invalid");
            return query.Validate();
        }
        catch (JsonException)
        {
            throw new ArgumentException("grid_query_invalid");
        }
    }

    /// <summary>
    /// On the row path the projection is applied around the finished paginated query. On the
    /// distinct path it is applied to the inner SQL before grouping.
    /// </summary>
    public static Task<ReadPage<T>> ReadAsync<T>(
        NpgsqlConnection connection,
        string sql,
        object? parameters,
        GridReadQuery query,
        GridReadDefinition<T> definition,
        CancellationToken cancellationToken = default,
        Func<string, string>? sqlProjection = null)
    {
        query.Validate();
        return query.DistinctField is null
            ? ReadRowsAsync(connection, sql, parameters, query, definition, cancellationToken, sqlProjection)
            : ReadDistinctAsync(connection, sqlProjection?.Invoke(sql) ?? sql, parameters, query, definition,
                cancellationToken);
    }

    /// <summary>
    /// This is keyset paging. It asks for Limit + 1 rows: the extra row only shows that another
    /// page exists and is never returned.
    /// </summary>
    private static async Task<ReadPage<T>> ReadRowsAsync<T>(
        NpgsqlConnection connection,
        string sql,
        object? parameters,
        GridReadQuery query,
        GridReadDefinition<T> definition,
        CancellationToken cancellationToken,
        Func<string, string>? sqlProjection = null)
    {
        GridDisplaySql.Validate(definition, query);
        var sorts = definition.Sorts(query);
        var args = new DynamicParameters(parameters);
        var predicates = Conditions(query, definition, args);
        // The scope hash covers the projected SQL, the parameters, the sorts, the filters and the
        // displays. Changing any of these changes the hash, so a cursor from an older query is
        // rejected at the scope check below.
        var scope = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            (sqlProjection?.Invoke(sql) ?? sql) + "\n" +
            JsonSerializer.Serialize(parameters) + "\n" +
            JsonSerializer.Serialize(sorts) + "\n" +
            JsonSerializer.Serialize(query.Filters) + "\n" +
            JsonSerializer.Serialize(query.Displays))));
        if (query.After is not null)
        {
            Cursor cursor;
            try
            {
                // A bad base64 string throws FormatException and bad JSON throws JsonException.
                // The literal "null" deserializes to null, which the next check catches.
                cursor = JsonSerializer.Deserialize<Cursor>(Convert.FromBase64String(query.After))!;
            }
            catch (Exception error) when (error is FormatException or JsonException)
            {
                throw new ArgumentException("grid_query_invalid");
            }
            // The cursor needs one stored value per sort column, in the same order, because each
            // value is compared against the sort at the same index.
            if (cursor is null || cursor.Scope != scope || cursor.Values is null || cursor.Values.Length != sorts.Count)
                throw new ArgumentException("grid_query_invalid");
            var cursorPredicates = new List<string>();
            var previous = new List<string>();
            // This builds a lexicographic "after" predicate. For sorts A ascending and B
            // descending it yields ((A > @grid_after_0 OR A IS NULL)) OR (A IS NOT DISTINCT FROM
            // @grid_after_0 AND (B < @grid_after_1 OR B IS NULL)).
            for (var index = 0; index < sorts.Count; index++)
            {
                var column = definition.Get(sorts[index].Field);
                var parameter = "grid_after_" + index;
                var value = Value(cursor.Values[index], column.Type);
                args.Add(parameter, value);
                var expression = GridDisplaySql.Column(definition, query, args, sorts[index].Field);
                // Because nulls sort last in both directions, a null cursor value has nothing
                // after it at that level, so the comparison is FALSE. For a non-null value, the
                // null rows still come after it.
                var comparison = value is null
                    ? "FALSE"
                    : "(" + expression + (sorts[index].Descending ? " < @" : " > @") + parameter + " OR " + expression + " IS NULL)";
                cursorPredicates.Add("(" + string.Join(" AND ", previous.Append(comparison)) + ")");
                // IS NOT DISTINCT FROM treats two nulls as equal, so a null cursor value still
                // ties and lets later sort columns decide.
                previous.Add(expression + " IS NOT DISTINCT FROM @" + parameter);
            }
            predicates.Add("(" + string.Join(" OR ", cursorPredicates) + ")");
        }
        // One row more than the limit is fetched to detect a further page without running a
        // separate count.
        args.Add("grid_take", query.Limit + 1);
        // The ORDER BY uses the same column expressions and NULLS LAST as the cursor predicate.
        // Paging moves past ties correctly only when the sort list identifies each row uniquely.
        var order = string.Join(", ", sorts.Select(x =>
            GridDisplaySql.Column(definition, query, args, x.Field) + (x.Descending ? " DESC" : " ASC") + " NULLS LAST"));
        // Trailing semicolons are removed so the caller's statement can be nested as a subquery.
        var paginated = "SELECT grid_rows.* FROM (\n" + sql.Trim().TrimEnd(';') + "\n) grid_rows\n" +
                        (predicates.Count == 0 ? "" : "WHERE " + string.Join(" AND ", predicates) + "\n") +
                        "ORDER BY " + order + "\nLIMIT @grid_take";
        // The order is applied again on the outer query because SQL does not carry row order out
        // of an inner subquery.
        if (sqlProjection is not null)
            paginated = "SELECT grid_rows.* FROM (\n" + sqlProjection(paginated) + "\n) grid_rows ORDER BY " + order;

        var rows = (await connection.QueryAsync<T>(new CommandDefinition(
            paginated, args, cancellationToken: cancellationToken))).AsList();
        string? next = null;
        // For example, with Limit 50 and 51 rows returned, row index 50 is dropped and the cursor
        // is built from row 49. When 50 or fewer rows come back, next stays null.
        if (rows.Count > query.Limit)
        {
            rows.RemoveAt(query.Limit);
            // Cursor values follow the sort order and are read back by column type through Value
            // on the next request.
            var values = sorts.Select(x => JsonSerializer.SerializeToElement(
                GridDisplaySql.CursorValue(definition, query, x.Field, rows[^1]))).ToArray();
            next = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new Cursor(scope, values)));
        }
        return new ReadPage<T>(rows, next);
    }

    /// <summary>
    /// Applies the same filters as the row read but no paging, and returns one row with
    /// COALESCE(SUM(...), 0) per field, so an empty result gives 0 rather than null. Keys are the
    /// field names as passed; the quoted aliases keep their case. The optional row count comes back
    /// under "GridRowCount".
    /// </summary>
    public static async Task<IReadOnlyDictionary<string, decimal>> SumAsync<T>(
        NpgsqlConnection connection,
        string sql,
        object? parameters,
        GridReadQuery query,
        GridReadDefinition<T> definition,
        IReadOnlyList<string> fields,
        CancellationToken cancellationToken = default,
        bool includeCount = false)
    {
        query.Validate();
        GridDisplaySql.Validate(definition, query);
        var args = new DynamicParameters(parameters);
        var predicates = Conditions(query, definition, args);
        var list = string.Join(", ", fields.Select(field =>
            "COALESCE(SUM(" + definition.Get(field).Sql + "), 0) AS \"" + field + "\""));
        if (includeCount)
            list += ", COUNT(*) AS \"GridRowCount\"";
        var summary = "SELECT " + list + " FROM (\n" + sql.Trim().TrimEnd(';') + "\n) grid_rows" +
                      (predicates.Count == 0 ? "" : " WHERE " + string.Join(" AND ", predicates));
        var values = await connection.QuerySingleAsync(new CommandDefinition(
            summary, args, cancellationToken: cancellationToken));
        // Dapper's dynamic row can be read as a string-keyed dictionary. Each value, the count
        // included, is converted to decimal using invariant culture.
        return ((IDictionary<string, object?>)values)
            .ToDictionary(x => x.Key, x => Convert.ToDecimal(x.Value, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Counts the filtered rows of the wrapped SQL. The optional transaction lets the count run
    /// inside a caller's open transaction.
    /// </summary>
    public static Task<long> CountAsync<T>(
        NpgsqlConnection connection,
        string sql,
        object? parameters,
        GridReadQuery query,
        GridReadDefinition<T> definition,
        CancellationToken cancellationToken = default,
        NpgsqlTransaction? transaction = null)
    {
        query.Validate();
        GridDisplaySql.Validate(definition, query);
        var args = new DynamicParameters(parameters);
        var predicates = Conditions(query, definition, args);
        var where = predicates.Count == 0 ? "" : " WHERE " + string.Join(" AND ", predicates);
        return connection.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM (\n" + sql.Trim().TrimEnd(';') + "\n) grid_rows" + where,
            args,
            transaction: transaction,
            cancellationToken: cancellationToken));
    }

    // Filters for one column are accumulated with AND unless that filter has OR=true.
    private static List<string> Conditions<T>(
        GridReadQuery query,
        GridReadDefinition<T> definition,
        DynamicParameters args)
    {
        var predicates = new List<string>();
        // Fields are grouped case-insensitively and each group becomes one parenthesized
        // predicate, which callers join with AND. Within a group the filters fold from the left:
        // f1, f2 (Or), f3 becomes ((f1 OR f2) AND f3), and the first filter's Or flag has no
        // effect.
        foreach (var filters in query.Filters.GroupBy(x => x.Field, StringComparer.OrdinalIgnoreCase))
        {
            string? predicate = null;
            foreach (var filter in filters)
            {
                var column = definition.Get(filter.Field);
                // The name comes from how many parameters args already holds, so it moves on as
                // earlier filters add their own parameters.
                var parameter = "grid_filter_" + args.ParameterNames.Count();
                var expression = Filter(
                    GridDisplaySql.Column(definition, query, args, filter.Field), column.FilterType, filter, parameter, args);
                predicate = predicate is null ? expression : "(" + predicate + (filter.Or ? " OR " : " AND ") + expression + ")";
            }
            predicates.Add("(" + predicate + ")");
        }
        return predicates;
    }

    /// <summary>
    /// A JSON null becomes a SQL null. Any other value is deserialized to the column's CLR type,
    /// and conversion failures are reported as "grid_query_invalid".
    /// </summary>
    private static object? Value(JsonElement element, Type type)
    {
        try
        {
            return element.ValueKind == JsonValueKind.Null
                ? null
                : JsonSerializer.Deserialize(element, type);
        }
        catch (Exception error) when (error is JsonException or NotSupportedException)
        {
            throw new ArgumentException("grid_query_invalid");
        }
    }

    /// <summary>
    /// Strings pass through unchanged. Dates are parsed with invariant culture and RoundtripKind so
    /// that a stated offset or "Z" is kept. Other types go through Convert.ChangeType, so "12.5"
    /// becomes decimal 12.5 whatever the server culture; its failures are caught in SetFilter.
    /// </summary>
    private static object? ConvertValue(string value, Type type)
    {
        if (type == typeof(string)) return value;
        if (type == typeof(DateTimeOffset)) return DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        if (type == typeof(DateTime)) return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        if (type == typeof(DateOnly)) return DateOnly.Parse(value, CultureInfo.InvariantCulture);
        if (type == typeof(Guid)) return Guid.Parse(value);
        return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Lists the distinct values of one column among rows that match every other filter. Each value
    /// is flagged by whether it passes that column's own filters. For example, with Status in ("A")
    /// and Region = X, it returns the statuses found in region X and marks "A" as selected.
    /// </summary>
    private static async Task<ReadPage<T>> ReadDistinctAsync<T>(
        NpgsqlConnection connection,
        string sql,
        object? parameters,
        GridReadQuery query,
        GridReadDefinition<T> definition,
        CancellationToken ct)
    {
        var field = query.DistinctField!;
        var column = definition.Get(field);
        var distinctFilters = query.Filters
            .Where(x => x.Field.Equals(field, StringComparison.OrdinalIgnoreCase)).ToArray();
        // The column's own filters are taken out so its value list is not limited to values
        // already chosen.
        query = query with
        {
            Filters = query.Filters.Where(x => !x.Field.Equals(field, StringComparison.OrdinalIgnoreCase)).ToArray()
        };
        GridDisplaySql.Validate(definition, query);
        var args = new DynamicParameters(parameters);
        var predicates = Conditions(query, definition, args);
        // Both predicate sets share args, so their parameter names keep counting up and never
        // collide.
        var selected = Conditions(query with { Filters = distinctFilters }, definition, args);
        var expression = GridDisplaySql.Column(definition, query, args, field);
        // Calendar-date columns are cast to date so that timestamps group by day.
        if (column.CalendarDate)
            expression = "(" + expression + ")::date";
        // BOOL_OR marks a value selected when any row carrying it passes the column's own filters.
        // Without such filters every value is selected. COALESCE makes a null result count as
        // false.
        var scopedSql = "SELECT " + expression + " AS Value, BOOL_OR(" +
                        (selected.Count == 0
                            ? "TRUE"
                            : "COALESCE((" + string.Join(" AND ", selected) + "), FALSE)") +
                        ") AS IsSelected FROM (\n" + sql.Trim().TrimEnd(';') + "\n) grid_rows" +
                        (predicates.Count == 0 ? "" : " WHERE " + string.Join(" AND ", predicates)) +
                        " GROUP BY " + expression;
        // The hashed SQL comment carries the parameter and filter state into the SQL text. As a
        // result, the cursor scope computed from that text changes whenever those inputs change.
        scopedSql += "\n/* distinct-scope:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(parameters) +
            JsonSerializer.Serialize(query.Filters) +
            JsonSerializer.Serialize(distinctFilters) +
            JsonSerializer.Serialize(query.Displays)))) + " */";
        // The new query keeps only Limit and After, so ReadRowsAsync adds no filters again and
        // sorts by Value from the fixed definition.
        var distinctQuery = new GridReadQuery { Limit = query.Limit, After = query.After };
        // Calendar-date columns are read as DateOnly. The chain below maps each supported type to
        // a nullable reader, and any other type is rejected as "grid_query_invalid".
        var valueType = column.CalendarDate ? typeof(DateOnly) : column.Type;
        var page = valueType == typeof(string)
            ? await ReadDistinctValuesAsync<string?>(connection, scopedSql, args, distinctQuery, ct)
            : valueType == typeof(decimal)
                ? await ReadDistinctValuesAsync<decimal?>(connection, scopedSql, args, distinctQuery, ct)
                : valueType == typeof(long)
                    ? await ReadDistinctValuesAsync<long?>(connection, scopedSql, args, distinctQuery, ct)
                    : valueType == typeof(int)
                        ? await ReadDistinctValuesAsync<int?>(connection, scopedSql, args, distinctQuery, ct)
                        : valueType == typeof(short)
                            ? await ReadDistinctValuesAsync<short?>(connection, scopedSql, args, distinctQuery, ct)
                            : valueType == typeof(double)
                                ? await ReadDistinctValuesAsync<double?>(connection, scopedSql, args, distinctQuery, ct)
                                : valueType == typeof(float)
                        ? await ReadDistinctValuesAsync<float?>(connection, scopedSql, args, distinctQuery, ct)
                        : valueType == typeof(bool)
                            ? await ReadDistinctValuesAsync<bool?>(connection, scopedSql, args, distinctQuery, ct)
                            : valueType == typeof(DateTime)
                                ? await ReadDistinctValuesAsync<DateTime?>(connection, scopedSql, args, distinctQuery, ct)
                                : valueType == typeof(DateTimeOffset)
                                    ? await ReadDistinctValuesAsync<DateTimeOffset?>(connection, scopedSql, args, distinctQuery, ct)
                                    : valueType == typeof(DateOnly)
                                        ? await ReadDistinctValuesAsync<DateTime?>(connection, scopedSql, args, distinctQuery, ct)
                                        : valueType == typeof(Guid)
                                            ? await ReadDistinctValuesAsync<Guid?>(connection, scopedSql, args, distinctQuery, ct)
                                    : throw new ArgumentException("grid_query_invalid");
        // DateOnly values are read through DateTime? and turned back into DateOnly JSON here,
        // while null values are kept as they are.
        var all = valueType != typeof(DateOnly)
            ? page.Items
            : page.Items.Select(x => x with
            {
                Value = x.Value.ValueKind == JsonValueKind.Null
                    ? x.Value
                    : JsonSerializer.SerializeToElement(DateOnly.FromDateTime(x.Value.GetDateTime()))
            }).ToArray();
        // No rows are returned; the distinct values and the next cursor travel in the page
        // instead.
        return new ReadPage<T>(Array.Empty<T>(), page.NextCursor, null, all);
    }

    /// <summary>
    /// Runs the grouped SQL through the keyset row reader and turns each row into a JSON value plus
    /// its selected flag.
    /// </summary>
    private static async Task<ReadPage<GridFilterValue>> ReadDistinctValuesAsync<TValue>(
        NpgsqlConnection connection,
        string sql,
        DynamicParameters args,
        GridReadQuery query,
        CancellationToken ct)
    {
        var page = await ReadRowsAsync(connection, sql, args, query, DistinctDefinition<TValue>.Value, ct);
        return page.Select(x => new GridFilterValue(JsonSerializer.SerializeToElement(x.Value), x.IsSelected));
    }

    /// <summary>
    /// Dapper fills these properties from the Value and IsSelected columns, matching column names
    /// regardless of case.
    /// </summary>
    private sealed class DistinctRow<TValue>
    {
        public TValue Value { get; set; } = default!;
        public bool IsSelected { get; set; }
    }

    private static class DistinctDefinition<TValue>
    {
        /// <summary>
        /// One cached definition exists per TValue. It sorts by Value ascending, which the keyset
        /// reader uses for both the ORDER BY and the cursor.
        /// </summary>
        internal static readonly GridReadDefinition<DistinctRow<TValue>> Value =
            new("Value", new[] { new GridSort("Value", false) });
    }

    /// <summary>
    /// Builds an in or notIn predicate. Null entries in the request stand for blanks and add an IS
    /// NULL alternative.
    /// </summary>
    private static string SetFilter(
        string sql,
        Type type,
        GridFilter filter,
        string parameter,
        DynamicParameters args)
    {
        var requested = filter.Values;
        var includesBlank = requested.Any(x => x is null);
        try
        {
            string predicate;
            // For timestamp columns each requested day is a half-open [start, end) range sent by
            // the caller and paired by index with CalendarDateEnds, so the caller decides where
            // day boundaries fall. Null starts, which stand for blanks, are skipped.
            if (filter.CalendarDate && (type == typeof(DateTime) || type == typeof(DateTimeOffset)))
            {
                if (filter.CalendarDateEnds is null)
                    throw new ArgumentException("grid_query_invalid");
                var days = requested
                    .Select((x, index) => (Start: x, End: filter.CalendarDateEnds[index]))
                    .Where(x => x.Start is not null)
                    .Select(x => (Start: DateTimeOffset.Parse(x.Start, CultureInfo.InvariantCulture),
                        End: DateTimeOffset.Parse(x.End ?? throw new ArgumentException("grid_query_invalid"),
                            CultureInfo.InvariantCulture)))
                    .ToArray();
                // Each range must be positive and no longer than two days, so a start at midnight
                // with an end 24 hours later passes.
                if (days.Any(x => x.End <= x.Start || x.End - x.Start > TimeSpan.FromDays(2)))
                    throw new ArgumentException("grid_query_invalid");
                // Both arrays are UTC and unnest pairs them element by element, so a row matches
                // when it falls inside any of the ranges.
                args.Add(parameter, days.Select(x => x.Start.UtcDateTime).ToArray());
                args.Add(parameter + "_end", days.Select(x => x.End.UtcDateTime).ToArray());
                predicate = "EXISTS (SELECT 1 FROM unnest(@" + parameter + ", @" + parameter +
                            "_end) grid_days(start_at,end_at) WHERE " + sql +
                            " >= grid_days.start_at AND " + sql + " < grid_days.end_at)";
            }
            else
            {
                // Otherwise a calendar date is accepted only on DateOnly columns. Each value is
                // reduced to its clock date at its own offset, written as yyyy-MM-dd and then
                // parsed as DateOnly.
                if (filter.CalendarDate && type != typeof(DateOnly))
                    throw new ArgumentException("grid_query_invalid");
                var values = requested.Where(x => x is not null).Select(x => filter.CalendarDate
                    ? DateOnly.FromDateTime(DateTimeOffset.Parse(x!, CultureInfo.InvariantCulture).DateTime)
                        .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : x).ToArray();
                // An array of the column's CLR type lets the driver send a typed array that can be
                // compared with the column.
                var typed = Array.CreateInstance(type, values.Length);
                for (var index = 0; index < values.Length; index++)
                    typed.SetValue(ConvertValue(values[index]!, type), index);
                args.Add(parameter, typed);
                // Case-insensitive string matching lowers both the column and every requested
                // value.
                predicate = type == typeof(string) && !filter.CaseSensitive
                    ? "LOWER(" + sql + ") = ANY(SELECT LOWER(grid_value) FROM unnest(@" + parameter + "::text[]) grid_value)"
                    : sql + " = ANY(@" + parameter + ")";
            }
            // COALESCE turns a null comparison into false. Because NOT wraps the whole expression,
            // notIn ["a", null] keeps the non-null rows that are not "a".
            predicate = "(COALESCE((" + predicate + "), FALSE)" +
                        (includesBlank ? " OR " + sql + " IS NULL" : "") + ")";
            return filter.Operator == "notIn" ? "NOT " + predicate : predicate;
        }
        catch (Exception error) when (error is FormatException or OverflowException or InvalidCastException)
        {
            // Parse and conversion failures are reported as "grid_query_invalid", the same error
            // code the other checks use.
            throw new ArgumentException("grid_query_invalid");
        }
    }

    /// <summary>
    /// Scope is the query hash and Values holds one JSON value per sort column, in sort order.
    /// </summary>
    private sealed record Cursor(string Scope, JsonElement[] Values);
}
