/*
 * Immutable per-product stock summary: identity and barcode, family and unit, tracking mode,
 * minimum stock, on-hand, reserved and available quantities, available serial count, stock status,
 * optional last movement time and active flag.
 */
namespace GarviLio.Pro.Core.Inventory;

public sealed record InventoryProductStockItem(
    long ProductId,
    string ProductSku,
    string PrimaryBarcode,
    string ProductName,
    string FamilyName,
    string UnitCode,
    string TrackingMode,
    decimal MinimumStock,
    decimal QuantityOnHand,
    decimal QuantityReserved,
    decimal QuantityAvailable,
    int AvailableSerialCount,
    string StockStatus,
    DateTimeOffset? LastMovementAt,
    bool IsActive);
