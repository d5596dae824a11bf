/*
 * Carries one cash journal entry as a flat, mutable row for listing. EntryType and Account default
 * to empty strings, while every other text or id field is nullable.
 */
using System.Text.Json.Serialization;

namespace GarviLio.Pro.Api.Cash;

public sealed class CashJournalEntryListItem
{
    public long Id { get; set; }

    public long CashSessionId { get; set; }

    public DateTimeOffset EntryDate { get; set; }

    public decimal Amount { get; set; }

    /// <summary>
    /// System.Text.Json skips this property on both write and read, so it never appears in JSON
    /// output and a JSON payload cannot set it.
    /// </summary>
    [JsonIgnore]
    public string Account { get; set; } = "";

    public string EntryType { get; set; } = "";

    public string? SourceAccountCode { get; set; }

    public string? DestinationAccountCode { get; set; }

    public string? PaymentMethod { get; set; }

    public long? SourceDocumentId { get; set; }

    public string? DocumentNumber { get; set; }

    public string? DocumentTypeCode { get; set; }

    public string? CounterpartyName { get; set; }

    public string? Notes { get; set; }

    public string? CreatedByUsername { get; set; }
}
