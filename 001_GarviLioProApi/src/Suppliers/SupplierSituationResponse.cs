/*
 * Defines the data shapes returned for a supplier's account situation: one row per ledger line
 * with a running balance, and a response holding the supplier's identity, its totals and those
 * rows. An overview pairs the supplier's details with that situation.
 */
using System.Text.Json.Serialization;
using GarviLio.Pro.Api.Customers;

namespace GarviLio.Pro.Api.Suppliers;

public sealed class SupplierSituationItem
{
    /// <summary>
    /// Available to server code but left out of the serialized JSON by JsonIgnore.
    /// </summary>
    [JsonIgnore]
    public string? ReferenceNumber { get; set; }

    public int SortRank { get; set; }
    public long Id { get; set; }
    public DateTime EntryDate { get; set; }
    public string EntryType { get; set; } = "";
    public long? DocumentId { get; set; }
    public long? PaymentId { get; set; }
    public string? InternalReference { get; set; }
    public string? ExternalReference { get; set; }
    public decimal DebitAmount { get; set; }
    public decimal CreditAmount { get; set; }
    public decimal RunningBalance { get; set; }
    public string? Notes { get; set; }
}

public sealed class SupplierSituationResponse
{
    public long SupplierId { get; set; }
    public string SupplierCode { get; set; } = "";
    public string SupplierName { get; set; } = "";
    public decimal CurrentBalance { get; set; }
    public decimal TotalDebit { get; set; }
    public decimal TotalCredit { get; set; }
    public decimal NetDocumentAmount { get; set; }
    public decimal NetPaymentAmount { get; set; }
    public decimal CreditNoteAmount { get; set; }
    public decimal OtherBalanceAmount { get; set; }
    public int EntryCount { get; set; }
    /// <summary>
    /// Defaults to an empty array, so a response with no entries serializes an empty list rather
    /// than null.
    /// </summary>
    public IReadOnlyCollection<SupplierSituationItem> Items { get; set; } = Array.Empty<SupplierSituationItem>();
}

/// <summary>
/// The supplier list and detail types add nothing to the shared party types.
/// </summary>
public sealed class SupplierListItem : PartyListItem;

public sealed class SupplierDetailItem : PartyDetailItem;

public sealed class SupplierOverviewResponse
{
    public SupplierDetailItem Supplier { get; set; } = new();
    public SupplierSituationResponse Situation { get; set; } = new();
}
