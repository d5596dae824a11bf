/*
 * Two immutable records describe a purchase document line and the serial units it holds; record
 * equality compares the SerialUnits collection by its own Equals, not item by item.
 */
namespace GarviLio.Pro.Core.Purchases;

/// <summary>
/// Nullable product, lot and expiry fields let a line exist without them.
/// </summary>
public sealed record PurchaseDocumentDetailLine(
    long LineId, long? ProductId, string? ProductSku, string ProductName,
    string UnitCode, decimal Quantity, decimal UnitCost, decimal SalePrice,
    decimal DiscountPercent, decimal TaxRate, long? LotId, string? LotCode,
    string? SupplierLotCode, DateTimeOffset? ExpiresAt, bool TrackInventory,
    bool TrackByLot, string TrackingMode,
    IReadOnlyCollection<PurchaseDocumentDetailSerial> SerialUnits);

/// <summary>
/// Each unit carries its own purchase and planned sale prices.
/// </summary>
public sealed record PurchaseDocumentDetailSerial(
    long PurchaseOrderLineId, long SerialUnitId, string Imei, string? SerialNumber,
    string ConditionCode, long? LotId, decimal PurchasePrice, decimal PlannedSalePrice,
    string? Notes);
