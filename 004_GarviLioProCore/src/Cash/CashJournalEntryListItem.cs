/*
 * Immutable record listing one cash journal entry: an amount between two account codes within a
 * session, with optional document details.
 */
namespace GarviLio.Pro.Core.Cash;

public sealed record CashJournalEntryListItem(
    long Id,
    long CashSessionId,
    DateTimeOffset EntryDate,
    string EntryType,
    decimal Amount,
    string SourceAccountCode,
    string DestinationAccountCode,
    string PaymentMethod,
    long? SourceDocumentId,
    string? DocumentNumber,
    string? DocumentTypeCode,
    string? CounterpartyName,
    string? Notes,
    string CreatedByUsername);
