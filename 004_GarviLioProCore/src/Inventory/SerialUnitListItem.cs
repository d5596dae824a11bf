/*
 * Immutable list row for one serialized inventory unit, flattening its product, lot, supplier,
 * purchase and sale links into one record.
 */
namespace GarviLio.Pro.Core.Inventory;

/// <summary>
/// Id, ProductId, ProductSku, ProductName, Status, PurchasePrice, PlannedSalePrice, CreatedAt and
/// UpdatedAt are non-nullable; every other member may be null.
/// </summary>
public sealed record SerialUnitListItem(
    long Id,
    long ProductId,
    string ProductSku,
    string ProductName,
    string? Imei,
    string? SerialNumber,
    string? ConditionCode,
    string? ConditionNotes,
    string Status,
    long? LotId,
    string? LotCode,
    long? SupplierId,
    string? SupplierName,
    long? PurchaseDocumentId,
    string? PurchaseNumber,
    long? PurchaseLineId,
    long? SaleDocumentId,
    string? SaleNumber,
    long? SaleLineId,
    decimal PurchasePrice,
    decimal PlannedSalePrice,
    decimal? ActualSalePrice,
    DateTimeOffset? ReceivedAt,
    DateTimeOffset? SoldAt,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
