/*
 * Results of correcting or cancelling a sales document. Only correction's credit note id may be
 * null, and correction also returns a replacement draft.
 */
namespace GarviLio.Pro.Core.Sales;

public sealed record SalesDocumentCorrectionResult(long SourceDocumentId, string SourceOfficialNumber, long? CreditNoteDocumentId, string CreditNoteOfficialNumber, SalesDocumentDetail ReplacementDraft);
public sealed record SalesDocumentCancellationResult(long SourceDocumentId, string SourceOfficialNumber, long CreditNoteDocumentId, string CreditNoteOfficialNumber);
