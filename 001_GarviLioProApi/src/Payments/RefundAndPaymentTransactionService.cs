/*
 * Defines the data shapes for customer payments, refunds and settlements: immutable request
 * records carry the caller's input, result records report created identifiers and amounts, and a
 * mutable class holds one ledger entry with its settled and open amounts.
 */
using System.Data.Common;
using Dapper;
namespace GarviLio.Pro.Api.Payments;

public sealed record MoneyMovementResult(long MovementId, long LedgerEntryId, decimal Amount);
public sealed record SettlementResult(long SettlementId, decimal Amount);
public sealed record SettlementBatchResult(int SettlementCount, decimal Amount);
/// <summary>
/// Settable properties and a parameterless constructor let the object be filled one property at a
/// time; EntryType and Direction start as empty strings, not null.
/// </summary>
public sealed class OpenLedgerEntry
{
    public long LedgerEntryId { get; set; }
    public long? DocumentId { get; set; }
    public string ReferenceNumber { get; set; }
    public string EntryType { get; set; } = "";
    public string Direction { get; set; } = "";
    public DateTime EntryDate { get; set; }
    public decimal OriginalAmount { get; set; }
    public decimal SettledAmount { get; set; }
    public decimal OpenAmount { get; set; }
}
/// <summary>
/// TreasuryAccountId and ClientRequestId default to null, so callers may leave them out.
/// </summary>
public sealed record RegisterCustomerPaymentRequest(long CustomerId, DateTimeOffset? PaymentDate, string PaymentMethod, decimal Amount, string Notes,
  IReadOnlyCollection<DebtAllocationRequest> DebtAllocations, long? TreasuryAccountId = null, string? ClientRequestId = null);
public sealed record RegisterCustomerRefundRequest(long CustomerId, long? SourceDocumentId, DateTimeOffset? RefundDate, string PaymentMethod, decimal Amount,
  string Notes, IReadOnlyCollection<RefundCreditAllocationRequest> CreditAllocations, long? TreasuryAccountId = null, string? ClientRequestId = null);
