/*
 * Declares two immutable, flat row records for inventory data, one describing a single stock
 * movement and one describing a product's stock valuation.
 */
namespace GarviLio.Pro.Core.Inventory;

/// <summary>
/// One stock movement, with its product, lot and reference details flattened into plain fields;
/// record equality compares every field, including MovementId.
/// </summary>
public sealed record InventoryMovementListItem(
    long MovementId,
    DateTimeOffset OccurredAt,
    long ProductId,
    string ProductSku,
    string ProductName,
    string UnitCode,
    string MovementType,
    decimal Quantity,
    string LotCode,
    string SupplierLotCode,
    string ReferenceType,
    string ReferenceId,
    string DocumentNumber,
    string CounterpartyName,
    string Notes,
    string CreatedByUsername);

/// <summary>
/// One product's stock and value figures; nothing is derived here, so StockValue, PotentialRevenue
/// and PotentialMargin hold whatever the creator passes, and LastMovementAt is the only nullable
/// member.
/// </summary>
public sealed record InventoryValuationListItem(
    long ProductId,
    string ProductSku,
    string PrimaryBarcode,
    string ProductName,
    string FamilyName,
    string UnitCode,
    string TrackingMode,
    decimal QuantityOnHand,
    decimal QuantityAvailable,
    decimal UnitCost,
    decimal StockValue,
    decimal SalePrice,
    decimal PotentialRevenue,
    decimal PotentialMargin,
    string ValuationMethod,
    DateTimeOffset? LastMovementAt);
