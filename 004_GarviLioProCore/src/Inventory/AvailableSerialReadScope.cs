/*
 * Holds a read-only list of ids to leave out when reading available serials.
 */
namespace GarviLio.Pro.Core.Inventory;
public sealed record AvailableSerialReadScope(IReadOnlyList<long> ExcludedIds);
