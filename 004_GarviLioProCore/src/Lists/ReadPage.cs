/*
 * A page of rows plus cursor, totals and filter values; Select maps the rows and keeps everything
 * else.
 */
namespace GarviLio.Pro.Core.Lists;

public record ReadPage<T>(IReadOnlyList<T> Items, string? NextCursor,
    IReadOnlyDictionary<string, decimal>? Totals = null, IReadOnlyList<GridFilterValue>? FilterValues = null)
{
    public ReadPage<TResult> Select<TResult>(Func<T, TResult> project) =>
        new(Items.Select(project).ToArray(), NextCursor, Totals, FilterValues);
}
