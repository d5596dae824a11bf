/*
 * A purchase request and its lines. Default parameters give no global discount ("none", 0m), a
 * percent line discount of 0m, and no serials, cartons or correction source, unless the caller
 * sets them.
 */
namespace GarviLio.Pro.Core.Purchases;

/// <summary>
/// Client copy of the API's purchase request; trailing parameters default as on the server.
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
/// Carries both DiscountPercent and the DiscountMode/DiscountValue pair. SerialUnits, CartonsCount
/// and UnitsPerCarton are optional and default to null.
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
