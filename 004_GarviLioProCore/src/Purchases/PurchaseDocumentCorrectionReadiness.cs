/*
 * Immutable records report the outcome of correcting or cancelling a purchase document, and each
 * one names the source document by id and official number.
 */
namespace GarviLio.Pro.Core.Purchases;

public sealed record PurchaseDocumentCorrectionResult(
    long SourceDocumentId,
    string SourceOfficialNumber,
    long? CreditNoteDocumentId,
    string? CreditNoteOfficialNumber,
    PurchaseCorrectionDraft ReplacementDraft);

/// <summary>
/// Unlike the correction result, cancellation requires a credit note.
/// </summary>
public sealed record PurchaseDocumentCancellationResult(
    long SourceDocumentId,
    string SourceOfficialNumber,
    long CreditNoteDocumentId,
    string CreditNoteOfficialNumber);
