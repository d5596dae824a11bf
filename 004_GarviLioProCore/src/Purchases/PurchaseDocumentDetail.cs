/*
 * Immutable read model of one purchase document, linked to a purchase order, carrying header,
 * supplier and payment fields, including the paid amount, together with its lines.
 */
namespace GarviLio.Pro.Core.Purchases;

public sealed record PurchaseDocumentDetail(
    long DocumentId,
    long PurchaseOrderId,
    string DocumentTypeCode,
    string Status,
    string OfficialNumber,
    DateTimeOffset DocumentDate,
    long? SupplierId,
    string SupplierName,
    string? SupplierInvoiceReference,
    string PaymentStatus,
    string? PaymentMethod,
    decimal PaidAmount,
    string? Notes,
    IReadOnlyCollection<PurchaseDocumentDetailLine> Lines);
