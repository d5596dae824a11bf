/*
 * Holds a read-only view of one document's header, payment, supplier and discount data together
 * with its lines, with the counterparty and legal details carried as JSON text.
 */
namespace GarviLio.Pro.Api.Documents;

/// <summary>
/// The last five parameters default to no correction and no global discount, so callers may omit
/// them.
/// </summary>
public sealed record DocumentSnapshot(
    long Id,
    string DocumentTypeCode,
    string DocumentTypeName,
    string Status,
    string? DraftNumber,
    string? OfficialNumber,
    DateTimeOffset DocumentDate,
    DateTimeOffset? PostingDate,
    string CounterpartyKind,
    string CounterpartySnapshotJson,
    string LegalSnapshotJson,
    long? PurchaseOrderId,
    string? PurchaseOrderNumber,
    long? SupplierId,
    string? SupplierName,
    string? SupplierInvoiceReference,
    string PaymentStatus,
    string? PaymentMethod,
    decimal PaidAmount,
    string? Notes,
    IReadOnlyCollection<DocumentSnapshotLine> Lines,
    string CorrectionStatus = "none",
    long? CorrectedByDocumentId = null,
    string GlobalDiscountMode = "none",
    decimal GlobalDiscountValue = 0m,
    decimal GlobalDiscountAmount = 0m);
