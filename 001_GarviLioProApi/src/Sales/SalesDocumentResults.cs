using GarviLio.Pro.Core.Sales;

namespace GarviLio.Pro.Api.Sales;

/// <summary>
/// Korigierten oder stornierten Beleg plus neuen Entwurf zurückgeben.
/// </summary>
public sealed record SalesDocumentCorrectionResult(
    long SourceDocumentId,
    string SourceOfficialNumber,
    long? CreditNoteDocumentId,
    string? CreditNoteOfficialNumber,
    SalesDocumentDetail ReplacementDraft);

/// <summary>
/// Stornierten Beleg plus Gutschrift zurückgeben.
/// </summary>
public sealed record SalesDocumentCancellationResult(
    long SourceDocumentId,
    string SourceOfficialNumber,
    long CreditNoteDocumentId,
    string CreditNoteOfficialNumber);

/// <summary>
/// Serverseitiges Beleg-Berechnungsergebnis (Subtotal, Steuer, Summe, bezahlt, offen).
/// </summary>
internal sealed record SalesCalculationResult(
    decimal Subtotal,
    decimal TaxAmount,
    decimal Total,
    decimal PaidAmount,
    decimal RemainingAmount);
