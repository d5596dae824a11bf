/*
 * Immutable record with value-based equality that flattens one adjustment's product, lot, serial,
 * posting and cancellation details into a single row.
 */
namespace GarviLio.Pro.Core.Inventory;

/// <summary>
/// The last three parameters default to null, so a caller may leave out all three.
/// </summary>
public sealed record InventoryLossListItem(
    long AdjustmentId,
    string AdjustmentKind,
    string Status,
    long ProductId,
    string ProductSku,
    string ProductName,
    string UnitCode,
    decimal Quantity,
    long? LotId,
    string? LotCode,
    long? SerialUnitId,
    string? Imei,
    string Reason,
    string? Notes,
    string ClientRequestId,
    DateTimeOffset PostedAt,
    string? PostedByUsername,
    DateTimeOffset? CancelledAt,
    string? CancelledByUsername,
    long? PostedMovementId,
    long? CancellationMovementId,
    decimal? UnitCost = null,
    decimal? LossValue = null,
    string? CostMethod = null);
