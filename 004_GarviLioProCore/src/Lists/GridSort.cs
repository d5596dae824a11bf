/*
 * One sort key: a field name, ascending unless Descending is set.
 */
namespace GarviLio.Pro.Core.Lists;

public sealed record GridSort(string Field, bool Descending = false);
