/*
 * An immutable record carries the input for a purchase draft: supplier, payment, notes and lines.
 */
namespace GarviLio.Pro.Api.Documents;

/// <summary>
/// The last three parameters have defaults (no correction source, mode "none", value 0), so callers
/// may leave them out.
/// </summary>
public sealed record PurchaseDraftRequest(
    string ClientRequestId,
    string DocumentTypeCode,
    long? SupplierId,
    string? SupplierName,
    string? SupplierInvoiceReference,
    DateTimeOffset? DocumentDate,
    string? PaymentStatus,
    string? PaymentMethod,
    decimal PaidAmount,
    string? Notes,
    IReadOnlyCollection<PurchaseDraftLineRequest> Lines,
    long? CorrectionSourceDocumentId = null,
    string GlobalDiscountMode = "none",
    decimal GlobalDiscountValue = 0);
