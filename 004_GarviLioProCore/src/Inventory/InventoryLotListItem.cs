/*
 * Immutable row for one inventory lot: its product, optional lot and supplier codes, optional
 * received and expiry dates, unit cost, on-hand, reserved and available quantities, and status.
 */
namespace GarviLio.Pro.Core.Inventory;

public sealed record InventoryLotListItem(
    long LotId,
    long ProductId,
    string ProductSku,
    string ProductName,
    bool TrackByLot,
    string? LotCode,
    string? SupplierLotCode,
    DateTimeOffset? ReceivedAt,
    DateTimeOffset? ExpiresAt,
    decimal UnitCost,
    decimal QuantityOnHand,
    decimal QuantityReserved,
    decimal QuantityAvailable,
    string Status);
