/*
 * Immutable request records carry the inputs for registering supplier payments and refunds and for
 * customer or supplier ledger settlements, each naming one party by id with a collection of
 * allocation records.
 */
namespace GarviLio.Pro.Api.Payments;

/// <summary>
/// TreasuryAccountId and ClientRequestId default to null, so callers may omit them.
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

public sealed record RegisterCustomerSettlementRequest(
    long CustomerId,
    string ClientRequestId,
    IReadOnlyCollection<LedgerSettlementAllocationRequest> Allocations);

/// <summary>
/// Here ClientRequestId is required, unlike the payment and refund records.
/// </summary>
public sealed record RegisterSupplierSettlementRequest(
    long SupplierId,
    string ClientRequestId,
    IReadOnlyCollection<LedgerSettlementAllocationRequest> Allocations);

/// <summary>
/// Used in payment DebtAllocations, pairing one debit ledger entry id with an amount.
/// </summary>
public sealed record DebtAllocationRequest(long DebitLedgerEntryId, decimal Amount);
