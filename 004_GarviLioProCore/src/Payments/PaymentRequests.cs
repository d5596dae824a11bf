/*
 * Requests that apply money to ledger entries. Payments allocate amounts to debit entries, refunds
 * to credit entries, and settlements match a debit with a credit. In customer payments and
 * refunds, PaymentMethod and Notes are required, while the supplier forms allow null. Payments and
 * refunds default ClientRequestId to null. Settlements require it.
 */
namespace GarviLio.Pro.Core.Payments;

// Client copies of the API's payment request bodies (payments/* routes).
public sealed record RegisterCustomerPaymentRequest(long CustomerId, DateTimeOffset? PaymentDate, string PaymentMethod, decimal Amount, string Notes,
  IReadOnlyCollection<DebtAllocationRequest> DebtAllocations, long? TreasuryAccountId = null, string? ClientRequestId = null);
/// <summary>
/// SourceDocumentId is optional and links the refund to a document.
/// </summary>
public sealed record RegisterCustomerRefundRequest(long CustomerId, long? SourceDocumentId, DateTimeOffset? RefundDate, string PaymentMethod, decimal Amount,
  string Notes, IReadOnlyCollection<RefundCreditAllocationRequest> CreditAllocations, long? TreasuryAccountId = null, string? ClientRequestId = null);

/// <summary>
/// Same shape as the customer payment, but PaymentMethod and Notes may be null.
/// </summary>
public sealed record RegisterSupplierPaymentRequest(
    long SupplierId,
    DateTimeOffset? PaymentDate,
    string? PaymentMethod,
    decimal Amount,
    string? Notes,
    IReadOnlyCollection<DebtAllocationRequest> DebtAllocations,
    long? TreasuryAccountId = null,
    string? ClientRequestId = null);

/// <summary>
/// Same shape as the customer refund, with PaymentMethod and Notes nullable.
/// </summary>
public sealed record RegisterSupplierRefundRequest(
    long SupplierId,
    long? SourceDocumentId,
    DateTimeOffset? RefundDate,
    string? PaymentMethod,
    decimal Amount,
    string? Notes,
    IReadOnlyCollection<RefundCreditAllocationRequest> CreditAllocations,
    long? TreasuryAccountId = null,
    string? ClientRequestId = null);

/// <summary>
/// No amount of its own: the allocations alone define what is settled.
/// </summary>
public sealed record RegisterCustomerSettlementRequest(
    long CustomerId,
    string ClientRequestId,
    IReadOnlyCollection<LedgerSettlementAllocationRequest> Allocations);

/// <summary>
/// Supplier side of the same settlement shape.
/// </summary>
public sealed record RegisterSupplierSettlementRequest(
    long SupplierId,
    string ClientRequestId,
    IReadOnlyCollection<LedgerSettlementAllocationRequest> Allocations);

/// <summary>
/// Amount applied to one debit ledger entry.
/// </summary>
public sealed record DebtAllocationRequest(long DebitLedgerEntryId, decimal Amount);
/// <summary>
/// Amount refunded against one credit ledger entry.
/// </summary>
public sealed record RefundCreditAllocationRequest(long CreditLedgerEntryId, decimal Amount);
/// <summary>
/// Amount that pairs one debit entry with one credit entry.
/// </summary>
public sealed record LedgerSettlementAllocationRequest(long DebitLedgerEntryId, long CreditLedgerEntryId, decimal Amount);
