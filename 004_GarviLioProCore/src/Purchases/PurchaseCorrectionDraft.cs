/*
 * Immutable value records describing a purchase document header, with its supplier, date, payment
 * and notes, and its lines, each with product, unit, quantity, cost, sale price, discount, tax and
 * lot tracking data.
 */
namespace GarviLio.Pro.Core.Purchases;

public sealed record PurchaseCorrectionDraft(
    string DocumentTypeCode,
    long? SupplierId,
    string? SupplierName,
    string? SupplierInvoiceReference,
    DateTimeOffset? OrderDate,
    string PaymentStatus,
    string PaymentMethod,
    decimal PaidAmount,
    string? Notes,
    IReadOnlyCollection<PurchaseCorrectionDraftLine> Lines);

public sealed record PurchaseCorrectionDraftLine(
    long? ProductId,
    string? ProductSku,
    string ProductName,
    string UnitCode,
    decimal Quantity,
    decimal UnitCost,
    decimal SalePrice,
    decimal DiscountPercent,
    decimal TaxRate,
    string TrackingMode,
    bool TrackByLot,
    string? LotCode,
    string? SupplierLotCode,
    DateTimeOffset? ExpiresAt);
