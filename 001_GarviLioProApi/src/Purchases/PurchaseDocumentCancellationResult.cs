/*
 * Immutable result pairing a source document and its credit note by id and official number.
 */
namespace GarviLio.Pro.Api.Purchases;

public sealed record PurchaseDocumentCancellationResult(
	long SourceDocumentId,
	string SourceOfficialNumber,
	long CreditNoteDocumentId,
	string CreditNoteOfficialNumber);
