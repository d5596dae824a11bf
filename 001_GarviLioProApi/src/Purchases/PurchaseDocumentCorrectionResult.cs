/*
 * Correction result in which both credit note fields and the replacement draft are nullable, so
 * each may be absent.
 */
namespace GarviLio.Pro.Api.Purchases;

public sealed record PurchaseDocumentCorrectionResult(
	long SourceDocumentId,
	string SourceOfficialNumber,
	long? CreditNoteDocumentId,
	string? CreditNoteOfficialNumber,
	PurchaseCorrectionDraft? ReplacementDraft);
