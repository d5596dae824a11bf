/*
 * Immutable record whose only member is an optional notes string.
 */
namespace GarviLio.Pro.Core.Inventory;

public sealed record CancelInventoryLossRequest(string? Notes);
