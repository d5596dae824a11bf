/*
 * Turns the settable public properties of T into a case-insensitive whitelist of grid columns,
 * each mapped to SQL text of the form "grid_rows.<name>", where an alias can replace the property
 * name. The constructor checks at once that the key, the additional keys and every default sort
 * name an existing column. Sorts then turns a query's sort list into a full ordering by appending
 * the key and the additional keys. Get is the single lookup that rejects unknown names with
 * grid_query_invalid.
 */
using System.Reflection;
using System.Text.RegularExpressions;

using GarviLio.Pro.Core.Lists;

namespace GarviLio.Pro.Api.Data;

public sealed class GridReadDefinition<T>
{
    private readonly IReadOnlyCollection<string> _additionalKeys;
    private readonly Dictionary<string, Column> _columns = new(StringComparer.OrdinalIgnoreCase);
    internal IReadOnlyList<GridSort> DefaultSorts { get; }
    internal string Key { get; }
    public GridReadDefinition(string key, IReadOnlyList<GridSort> defaultSorts, IReadOnlyDictionary<string, string>? aliases = null, IReadOnlyCollection<string>? calendarDateColumns = null, IReadOnlyCollection<string>? additionalKeys = null)
    {
        Key = key; _additionalKeys = additionalKeys ?? []; DefaultSorts = defaultSorts;
        // Only properties with a setter become columns, so read-only properties can never be
        // sorted or filtered on.
        foreach (var property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)) if (property.SetMethod is not null)
        {
            var column = aliases?.GetValueOrDefault(property.Name) ?? property.Name;
            // The column text is joined into SQL, so only plain identifiers pass; an alias such as
            // "total amount" or "x;y" throws at construction.
            if (!Regex.IsMatch(column, @"^[A-Za-z_][A-Za-z0-9_]*$")) throw new ArgumentException("grid_column_invalid");
            // Add throws if two property names differ only by case, because the dictionary ignores
            // case.
            _columns.Add(property.Name, new(property, "grid_rows." + column, calendarDateColumns?.Contains(property.Name, StringComparer.OrdinalIgnoreCase) == true));
        }
        // Calling Get here makes a definition with an unknown key or default sort fail at startup
        // instead of on the first request.
        Get(key); foreach (var part in _additionalKeys) Get(part); foreach (var sort in defaultSorts) Get(sort.Field);
    }
    internal Column Get(string name) => _columns.TryGetValue(name, out var column) ? column : throw new ArgumentException("grid_query_invalid");
    internal IReadOnlyList<GridSort> Sorts(GridReadQuery query)
    {
        var sorts = (query.Sorts.Count == 0 ? DefaultSorts : query.Sorts).ToList();
        // A field named twice in any casing, such as "Name" and "name", is rejected as an invalid
        // query.
        if (sorts.Select(static x => x.Field).Distinct(StringComparer.OrdinalIgnoreCase).Count() != sorts.Count) throw new ArgumentException("grid_query_invalid");
        // Appending the key, with false as its flag, breaks ties between equal rows so the row
        // order is fully fixed.
        if (!sorts.Any(x => x.Field.Equals(Key, StringComparison.OrdinalIgnoreCase))) sorts.Add(new(Key, false));
        foreach (var part in _additionalKeys) if (!sorts.Any(x => x.Field.Equals(part, StringComparison.OrdinalIgnoreCase))) sorts.Add(new(part, false));
        foreach (var sort in sorts) Get(sort.Field);
        return sorts;
    }
    /// <summary>
    /// Type unwraps Nullable, so an int? column reports int; FilterType makes calendar-date columns
    /// filter as DateOnly whatever their property type.
    /// </summary>
    internal sealed record Column(PropertyInfo Property, string Sql, bool CalendarDate) { internal Type Type => Nullable.GetUnderlyingType(Property.PropertyType) ?? Property.PropertyType; internal Type FilterType => CalendarDate ? typeof(DateOnly) : Type; }
}
