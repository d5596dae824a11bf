namespace GarviLio.Pro.Api.Purchases;

/// <summary>
/// Borrador editable de una compra para cargar datos previos y reexpedir.
/// </summary>
public sealed record PurchaseCorrectionDraft(
    string DocumentTypeCode,
    long? SupplierId,
    string SupplierName,
    string? SupplierInvoiceReference,
    DateTimeOffset? OrderDate,
    string PaymentStatus,
    string PaymentMethod,
    decimal PaidAmount,
    string? Notes,
    IReadOnlyCollection<PurchaseCorrectionDraftLine> Lines);

/// <summary>
/// Partida original que puede prellenar una compra editable o de correccion.
/// </summary>
public sealed record PurchaseCorrectionDraftLine(
    long? ProductId,
    string ProductSku,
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
