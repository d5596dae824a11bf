/*
 * Request shapes for creating a purchase order: one header record holding a collection of line
 * records, each line optionally carrying serial units. They are immutable positional records with
 * no behavior.
 */
namespace GarviLio.Pro.Api.Purchases;

/// <summary>
/// Lines is the only non-nullable reference member; omitted trailing arguments leave no correction
/// source and a global discount mode of "none" with value 0.
/// </summary>
public sealed record PurchaseOrderCreateRequest(
    string? ClientRequestId,
    string? DocumentTypeCode,
    long? SupplierId,
    string? SupplierName,
    string? SupplierInvoiceReference,
    DateTimeOffset? OrderDate,
    string? PaymentStatus,
    string? PaymentMethod,
    decimal PaidAmount,
    string? Notes,
    IReadOnlyCollection<PurchaseOrderLineCreateRequest> Lines,
    long? CorrectionSourceDocumentId = null,
    string? GlobalDiscountMode = "none",
    decimal GlobalDiscountValue = 0m);

/// <summary>
/// ProductSku is non-nullable while ProductId may be null; DiscountMode defaults to "percent" with
/// value 0, and carton fields default to null.
/// </summary>
public sealed record PurchaseOrderLineCreateRequest(
    long? ProductId,
    string ProductSku,
    string? ProductName,
    string? UnitCode,
    decimal Quantity,
    decimal UnitCost,
    decimal SalePrice,
    decimal DiscountPercent,
    decimal TaxRate,
    string? Description,
    string? LotCode,
    string? SupplierLotCode,
    DateTimeOffset? ExpiresAt,
    string? Notes,
    IReadOnlyCollection<PurchaseLineSerialCreateRequest>? SerialUnits = null,
    string? DiscountMode = "percent",
    decimal DiscountValue = 0m,
    decimal? CartonsCount = null,
    decimal? UnitsPerCarton = null);
