/*
 * Defines a grid read request (sorts, filters, per-field display labels, a limit) and one Validate
 * pass that rejects any out-of-bounds request with a single ArgumentException.
 */
using System.Text.Json;
namespace GarviLio.Pro.Core.Lists;
public sealed record GridFilterValue(JsonElement Value, bool IsSelected = true);
public sealed record GridFilter(
    string Field,
    string Operator,
    string? Value,
    bool Or = false,
    bool CaseSensitive = false,
    bool CalendarDate = false,
    string? CalendarDateEnd = null,
    IReadOnlyList<string>? Values = null,
    IReadOnlyList<string>? CalendarDateEnds = null);
public sealed record GridDisplayLabels(string Field, IReadOnlyDictionary<string, string>? Values, bool NullAsEmpty = true);
public sealed record GridReadQuery
{
    public const int DefaultLimit = 100;
    public const int MaximumLimit = 200;
    /// <summary>
    /// Used as the Limit ceiling in place of MaximumLimit whenever DistinctField is set.
    /// </summary>
    public const int FilterValueBatchSize = 5000;
    public const int MaximumBodyBytes = 32 * 1024 * 1024;
    public string? DistinctField { get; init; }
    public string? After { get; init; }
    public int Limit { get; init; } = DefaultLimit;
    public IReadOnlyList<GridSort> Sorts { get; init; } = Array.Empty<GridSort>();
    public IReadOnlyList<GridFilter> Filters { get; init; } = Array.Empty<GridFilter>();
    public IReadOnlyList<GridDisplayLabels> Displays { get; init; } = Array.Empty<GridDisplayLabels>();
    /// <summary>
    /// Returns the same instance so a call can be chained. Any failed rule throws the same
    /// "grid_query_invalid" message, which does not say which rule failed.
    /// </summary>
    public GridReadQuery Validate()
    {
        // A Limit of 500 passes only with DistinctField set. The "in" and "notIn" operators
        // require Values, and any other operator must not have them. CalendarDateEnds must match
        // Values one-to-one. Display fields clash case-insensitively, so "Name" and "name" fail.
        if (Limit < 1 || Limit > (DistinctField is null ? MaximumLimit : FilterValueBatchSize) || DistinctField is not null && !ValidField(DistinctField) || After?.Length > 8192 || Sorts is null || Filters is null || Displays is null || Sorts.Count > 4 || Filters.Count > 20 || Sorts.Any(x => x is null || !ValidField(x.Field)) || Filters.Any(x => x is null || !ValidField(x.Field) || x.Value?.Length > 256 || x.CalendarDateEnd?.Length > 128 || x.Values?.Count > 100000 || x.Values?.Any(v => v?.Length > 256) is true || (x.Operator is "in" or "notIn") != (x.Values is not null) || (x.CalendarDateEnds is not null && (x.Values is null || x.CalendarDateEnds.Count != x.Values.Count || x.CalendarDateEnds.Any(v => v?.Length > 128)))) || Displays.Count > 16 || Displays.Any(x => x is null || !ValidField(x.Field) || x.Values is null || x.Values.Count > 64 || x.Values.Any(pair => pair.Key.Length > 80 || pair.Value is null || pair.Value.Length > 256)) || Displays.Select(x => x.Field).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Displays.Count) throw new ArgumentException("grid_query_invalid");
        return this;
    }
    /// <summary>
    /// Accepts 1 to 80 ASCII letters, digits or underscores, so "order_id" passes and "order-id"
    /// fails.
    /// </summary>
    private static bool ValidField(string field) => !string.IsNullOrEmpty(field) && field.Length <= 80 && field.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');
}
