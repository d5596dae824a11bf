/*
 * Records customer and supplier money movements (receipts, refunds and payments) and manual ledger
 * settlements in PostgreSQL, each inside one transaction on one connection. A money command first
 * normalizes the amount and payment method, validates its allocations and builds an idempotency
 * key. It then checks for a saved replay result, upserts a movement row and one ledger entry tied
 * to it, and posts either to the cash journal or to treasury depending on method and account type.
 * Next it settles each allocation against existing ledger entries, records the result for replay
 * and commits. Settlement commands skip the movement and ledger steps and only settle pairs of
 * existing entries.
 */
using System.Linq;
using Dapper;
using GarviLio.Pro.Api.Cash;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Api.Treasury;
using GarviLio.Pro.Api.Shared;
using GarviLio.Pro.Core.Payments;
using Npgsql;

namespace GarviLio.Pro.Api.Payments;

/// <summary>
/// Stateless apart from its injected services, so every call opens its own connection and
/// transaction and passes both down to each collaborator it uses.
/// </summary>
public sealed class PaymentCommandService
{
    /// <summary>
    /// Opens the connection that every public command uses for all of its reads and writes.
    /// </summary>
    private readonly Db _db;
    /// <summary>
    /// Pairs a debit ledger entry with a credit ledger entry for a customer or supplier; used by
    /// every command that has allocations.
    /// </summary>
    private readonly PaymentSettlementService _settlements;
    /// <summary>
    /// Used only for cash that goes through a cash session: no account was given, or the given
    /// account has type register_cash.
    /// </summary>
    private readonly CashJournalService _cashJournal;
    /// <summary>
    /// Resolves account types and default accounts, and posts movements for cash on other accounts
    /// and for bank payments.
    /// </summary>
    private readonly TreasuryMovementService _treasury;

    public PaymentCommandService(
        Db db,
        PaymentSettlementService settlements,
        CashJournalService cashJournal,
        TreasuryMovementService treasury)
    {
        _db = db;
        _settlements = settlements;
        _cashJournal = cashJournal;
        _treasury = treasury;
    }

    /// <summary>
    /// A receipt becomes a credit-only ledger entry for the customer, and each debt allocation
    /// settles one of the customer's debit entries against that credit.
    /// </summary>
    public async Task<MoneyMovementResult> RegisterCustomerReceiptAsync(
        RegisterCustomerPaymentRequest request,
        long? userId)
    {
        // PaymentAmounts.Round is applied first, so an amount that rounds to zero or below is
        // rejected with payment_amount_required before any database work.
        var amount = NormalizeAmount(request.Amount, "payment_amount_required");
        // Checked against the rounded amount: ids must be positive and distinct, and the rounded
        // allocation amounts must not sum to more than the receipt.
        ValidateDebtAllocations(request.DebtAllocations, amount);
        var paymentMethod = NormalizePaymentMethod(request.PaymentMethod);
        // The date feeds the manual idempotency key, so omitting it makes each call's key depend
        // on the current time.
        var paymentDate = request.PaymentDate ?? DateTimeOffset.UtcNow;
        // With a client request id the key depends only on that id. Without one it joins customer,
        // the round-trip ("O") date and amount, so two manual calls agreeing on all three map onto
        // the same movement row.
        var idempotencyKey = !string.IsNullOrWhiteSpace(request.ClientRequestId)
            ? $"customer_receipt:{ClientRequestIdHelper.Normalize(request.ClientRequestId, 80, "payment_client_request_id_required")}"
            : $"customer_receipt:manual:{request.CustomerId}:{paymentDate:O}:{amount}";

        // Both are disposed at the end of the method. The early return at 52 leaves without
        // committing, so nothing from that call persists.
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        var replay = PaymentRequestReplay.Create("customer_receipt", request.ClientRequestId, request);
        if (replay is not null)
        {
            // A result saved under the same key is returned as-is, before any movement, ledger or
            // treasury write.
            var saved = await replay.FindAsync<MoneyMovementResult>(connection, transaction, idempotencyKey);
            if (saved is not null)
            {
                return saved;
            }
        }

        // A retry with the same key and matching fields gets back the existing movement id. One
        // with a different amount, method, kind or party throws payment_request_conflict.
        var movementId = await UpsertCustomerMoneyMovementAsync(
            connection,
            transaction,
            request.CustomerId,
            "customer_receipt",
            null,
            paymentDate,
            paymentMethod,
            amount,
            request.Notes,
            idempotencyKey,
            userId);

        var ledgerEntryId = await UpsertCustomerReceiptLedgerAsync(
            connection,
            transaction,
            request.CustomerId,
            movementId,
            paymentDate,
            amount,
            request.Notes,
            userId);

        // The && short-circuits, so the account type is only looked up for cash. Cheque and card
        // payments get neither a cash journal post nor a treasury post.
        if (paymentMethod == "cash" && await ShouldUseCashSessionAsync(connection, transaction, request.TreasuryAccountId))
        {
            await _cashJournal.PostCustomerReceiptAsync(
                connection,
                transaction,
                null,
                movementId,
                paymentDate,
                amount,
                paymentMethod,
                userId,
                request.Notes,
                request.TreasuryAccountId);
        }
        else if (paymentMethod is "cash" or "bank")
        {
            // Incoming, so the treasury account becomes the destination. The customer movement id
            // also forms the treasury idempotency key.
            await PostBankTreasuryAsync(
                connection,
                transaction,
                "customer_receipt",
                paymentDate,
                amount,
                null,
                movementId,
                null,
                request.Notes,
                request.TreasuryAccountId,
                userId,
                isIncoming: true);
        }

        // Each pair gets its own key built from movement and ledger entry ids. Re-running the same
        // receipt therefore reuses the same settlement keys instead of minting new ones.
        foreach (var allocation in request.DebtAllocations ?? Array.Empty<DebtAllocationRequest>())
        {
            await _settlements.SettleCustomerEntriesAsync(
                connection,
                transaction,
                request.CustomerId,
                allocation.DebitLedgerEntryId,
                ledgerEntryId,
                allocation.Amount,
                "payment_to_document",
                null,
                movementId,
                $"customer:receipt:{movementId}:debit:{allocation.DebitLedgerEntryId}:credit:{ledgerEntryId}",
                userId);
        }

        var result = new MoneyMovementResult(movementId, ledgerEntryId, amount);
        if (replay is not null)
        {
            // Recorded inside the same transaction before commit, so the replay record and the
            // rows it describes are committed together or not at all.
            await replay.RecordAsync(connection, transaction, result, userId);
        }
        await transaction.CommitAsync();
        return result;
    }

    /// <summary>
    /// A customer refund becomes a debit-only ledger entry, and each credit allocation settles that
    /// debit against one of the customer's existing credit entries.
    /// </summary>
    public async Task<MoneyMovementResult> RegisterCustomerRefundAsync(
        RegisterCustomerRefundRequest request,
        long? userId)
    {
        var amount = NormalizeAmount(request.Amount, "payment_amount_required");
        ValidateCreditAllocations(request.CreditAllocations, amount);
        var paymentMethod = NormalizePaymentMethod(request.PaymentMethod);
        var refundDate = request.RefundDate ?? DateTimeOffset.UtcNow;
        // A source document outranks the client request id. So every refund for document 7 shares
        // key customer_refund:document:7, and a second one with a different amount fails as a
        // conflict in the movement upsert.
        var idempotencyKey = request.SourceDocumentId is null
            ? string.IsNullOrWhiteSpace(request.ClientRequestId)
                ? $"customer_refund:manual:{request.CustomerId}:{refundDate:O}:{amount}"
                : $"customer_refund:{ClientRequestIdHelper.Normalize(request.ClientRequestId, 80, "payment_client_request_id_required")}"
            : $"customer_refund:document:{request.SourceDocumentId.Value}";

        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        var replay = PaymentRequestReplay.Create("customer_refund", request.ClientRequestId, request);
        if (replay is not null)
        {
            var saved = await replay.FindAsync<MoneyMovementResult>(connection, transaction, idempotencyKey);
            if (saved is not null)
            {
                return saved;
            }
        }

        var movementId = await UpsertCustomerMoneyMovementAsync(
            connection,
            transaction,
            request.CustomerId,
            "customer_refund",
            request.SourceDocumentId,
            refundDate,
            paymentMethod,
            amount,
            request.Notes,
            idempotencyKey,
            userId);

        // Its reference number is the source document's official number, or null when no document
        // is given.
        var ledgerEntryId = await UpsertCustomerRefundLedgerAsync(
            connection,
            transaction,
            request.CustomerId,
            request.SourceDocumentId,
            movementId,
            refundDate,
            amount,
            request.Notes,
            userId);

        if (paymentMethod == "cash" && await ShouldUseCashSessionAsync(connection, transaction, request.TreasuryAccountId))
        {
            await _cashJournal.PostCustomerRefundAsync(
                connection,
                transaction,
                request.SourceDocumentId,
                movementId,
                refundDate,
                amount,
                paymentMethod,
                userId,
                request.Notes,
                request.TreasuryAccountId);
        }
        else if (paymentMethod is "cash" or "bank")
        {
            // Outgoing, so the treasury account is the source. With a document, the treasury key
            // is based on the document rather than the movement.
            await PostBankTreasuryAsync(
                connection,
                transaction,
                "customer_refund",
                refundDate,
                amount,
                request.SourceDocumentId,
                movementId,
                null,
                request.Notes,
                request.TreasuryAccountId,
                userId,
                isIncoming: false);
        }

        // The new refund entry is always the debit side, and each allocation names the credit
        // entry it consumes.
        foreach (var allocation in request.CreditAllocations ?? Array.Empty<RefundCreditAllocationRequest>())
        {
            await _settlements.SettleCustomerEntriesAsync(
                connection,
                transaction,
                request.CustomerId,
                ledgerEntryId,
                allocation.CreditLedgerEntryId,
                allocation.Amount,
                "refund_to_credit",
                request.SourceDocumentId,
                movementId,
                $"customer:refund:{movementId}:debit:{ledgerEntryId}:credit:{allocation.CreditLedgerEntryId}",
                userId);
        }

        var result = new MoneyMovementResult(movementId, ledgerEntryId, amount);
        if (replay is not null)
        {
            await replay.RecordAsync(connection, transaction, result, userId);
        }
        await transaction.CommitAsync();
        return result;
    }

    /// <summary>
    /// Mirrors the customer refund but on supplier tables: the refund received is a supplier debit
    /// entry and the money comes in. Its replay scope (supplier_refund) differs from its movement
    /// kind.
    /// </summary>
    public async Task<MoneyMovementResult> RegisterSupplierRefundReceivedAsync(
        RegisterSupplierRefundRequest request,
        long? userId)
    {
        var amount = NormalizeAmount(request.Amount, "payment_amount_required");
        ValidateCreditAllocations(request.CreditAllocations, amount);
        var paymentMethod = NormalizePaymentMethod(request.PaymentMethod);
        var refundDate = request.RefundDate ?? DateTimeOffset.UtcNow;
        var idempotencyKey = request.SourceDocumentId is null
            ? string.IsNullOrWhiteSpace(request.ClientRequestId)
                ? $"supplier_refund_received:manual:{request.SupplierId}:{refundDate:O}:{amount}"
                : $"supplier_refund_received:{ClientRequestIdHelper.Normalize(request.ClientRequestId, 80, "payment_client_request_id_required")}"
            : $"supplier_refund_received:document:{request.SourceDocumentId.Value}";

        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        var replay = PaymentRequestReplay.Create("supplier_refund", request.ClientRequestId, request);
        if (replay is not null)
        {
            var saved = await replay.FindAsync<MoneyMovementResult>(connection, transaction, idempotencyKey);
            if (saved is not null)
            {
                return saved;
            }
        }

        var movementId = await UpsertSupplierMoneyMovementAsync(
            connection,
            transaction,
            request.SupplierId,
            "supplier_refund_received",
            request.SourceDocumentId,
            refundDate,
            paymentMethod,
            amount,
            request.Notes,
            idempotencyKey,
            userId);

        var ledgerEntryId = await UpsertSupplierRefundReceivedLedgerAsync(
            connection,
            transaction,
            request.SupplierId,
            request.SourceDocumentId,
            movementId,
            refundDate,
            amount,
            request.Notes,
            userId);

        if (paymentMethod == "cash" && await ShouldUseCashSessionAsync(connection, transaction, request.TreasuryAccountId))
        {
            await _cashJournal.PostSupplierRefundReceivedAsync(
                connection,
                transaction,
                request.SourceDocumentId,
                movementId,
                refundDate,
                amount,
                paymentMethod,
                userId,
                request.Notes,
                request.TreasuryAccountId);
        }
        else if (paymentMethod is "cash" or "bank")
        {
            // Incoming to the treasury account, tagged with the supplier movement id, not a
            // customer one.
            await PostBankTreasuryAsync(
                connection,
                transaction,
                "supplier_refund_received",
                refundDate,
                amount,
                request.SourceDocumentId,
                null,
                movementId,
                request.Notes,
                request.TreasuryAccountId,
                userId,
                isIncoming: true);
        }

        foreach (var allocation in request.CreditAllocations ?? Array.Empty<RefundCreditAllocationRequest>())
        {
            // The refund's debit entry is settled against each named supplier credit entry under a
            // pair-specific key.
            await _settlements.SettleSupplierEntriesAsync(
                connection,
                transaction,
                request.SupplierId,
                ledgerEntryId,
                allocation.CreditLedgerEntryId,
                allocation.Amount,
                "refund_to_credit",
                request.SourceDocumentId,
                movementId,
                $"supplier:refund:{movementId}:debit:{ledgerEntryId}:credit:{allocation.CreditLedgerEntryId}",
                userId);
        }

        var result = new MoneyMovementResult(movementId, ledgerEntryId, amount);
        if (replay is not null)
        {
            await replay.RecordAsync(connection, transaction, result, userId);
        }
        await transaction.CommitAsync();
        return result;
    }

    /// <summary>
    /// A supplier payment is a supplier credit entry with a PF- reference and money going out; debt
    /// allocations settle supplier debit entries against it.
    /// </summary>
    public async Task<MoneyMovementResult> RegisterSupplierPaymentAsync(
        RegisterSupplierPaymentRequest request,
        long? userId)
    {
        var amount = NormalizeAmount(request.Amount, "payment_amount_required");
        ValidateDebtAllocations(request.DebtAllocations, amount);
        var paymentMethod = NormalizePaymentMethod(request.PaymentMethod);
        var paymentDate = request.PaymentDate ?? DateTimeOffset.UtcNow;
        var idempotencyKey = !string.IsNullOrWhiteSpace(request.ClientRequestId)
            ? $"supplier_payment:{ClientRequestIdHelper.Normalize(request.ClientRequestId, 80, "payment_client_request_id_required")}"
            : $"supplier_payment:manual:{request.SupplierId}:{paymentDate:O}:{amount}";

        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        var replay = PaymentRequestReplay.Create("supplier_payment", request.ClientRequestId, request);
        if (replay is not null)
        {
            var saved = await replay.FindAsync<MoneyMovementResult>(connection, transaction, idempotencyKey);
            if (saved is not null)
            {
                return saved;
            }
        }

        var movementId = await UpsertSupplierMoneyMovementAsync(
            connection,
            transaction,
            request.SupplierId,
            "supplier_payment",
            null,
            paymentDate,
            paymentMethod,
            amount,
            request.Notes,
            idempotencyKey,
            userId);

        var ledgerEntryId = await UpsertSupplierPaymentLedgerAsync(
            connection,
            transaction,
            request.SupplierId,
            movementId,
            paymentDate,
            amount,
            request.Notes,
            userId);

        if (paymentMethod == "cash" && await ShouldUseCashSessionAsync(connection, transaction, request.TreasuryAccountId))
        {
            await _cashJournal.PostSupplierPaymentAsync(
                connection,
                transaction,
                null,
                movementId,
                paymentDate,
                amount,
                paymentMethod,
                userId,
                request.Notes,
                request.TreasuryAccountId);
        }
        else if (paymentMethod is "cash" or "bank")
        {
            // Outgoing: the account is the source, and the supplier movement id forms the treasury
            // key.
            await PostBankTreasuryAsync(
                connection,
                transaction,
                "supplier_payment",
                paymentDate,
                amount,
                null,
                null,
                movementId,
                request.Notes,
                request.TreasuryAccountId,
                userId,
                isIncoming: false);
        }

        foreach (var allocation in request.DebtAllocations ?? Array.Empty<DebtAllocationRequest>())
        {
            // The allocated debit entry is paired with this payment's credit entry.
            await _settlements.SettleSupplierEntriesAsync(
                connection,
                transaction,
                request.SupplierId,
                allocation.DebitLedgerEntryId,
                ledgerEntryId,
                allocation.Amount,
                "payment_to_document",
                null,
                movementId,
                $"supplier:payment:{movementId}:debit:{allocation.DebitLedgerEntryId}:credit:{ledgerEntryId}",
                userId);
        }

        var result = new MoneyMovementResult(movementId, ledgerEntryId, amount);
        if (replay is not null)
        {
            await replay.RecordAsync(connection, transaction, result, userId);
        }
        await transaction.CommitAsync();
        return result;
    }

    /// <summary>
    /// Settles existing customer debit and credit entries in pairs without moving money. A client
    /// request id is mandatory here because it is both the replay identity and part of every pair's
    /// key.
    /// </summary>
    public async Task<SettlementBatchResult> RegisterCustomerSettlementAsync(
        RegisterCustomerSettlementRequest request,
        long? userId)
    {
        var requestId = ClientRequestIdHelper.Normalize(request.ClientRequestId, 80, "payment_client_request_id_required");
        var allocations = NormalizeSettlementAllocations(request.Allocations);
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        var replay = PaymentRequestReplay.Create("customer_settlement", requestId, request);
        // Looked up without an explicit key, unlike the money commands, so the replay is found
        // from what Create was given.
        var existing = await replay.FindAsync<SettlementBatchResult>(connection, transaction);
        if (existing is not null)
        {
            return existing;
        }

        var count = 0;
        decimal total = 0;
        foreach (var allocation in allocations)
        {
            // All pairs share the transaction. One failure throws before commit, so no pair of the
            // batch persists.
            var entry = await _settlements.SettleCustomerEntriesAsync(
                connection,
                transaction,
                request.CustomerId,
                allocation.DebitLedgerEntryId,
                allocation.CreditLedgerEntryId,
                allocation.Amount,
                "manual",
                sourceDocumentId: null,
                paymentMovementId: null,
                idempotencyKey: $"customer:manual_settlement:{requestId}:{allocation.DebitLedgerEntryId}:{allocation.CreditLedgerEntryId}",
                userId: userId);
            if (entry is null)
            {
                // A null result is treated as failure of the whole batch and names the offending
                // pair.
                throw new InvalidOperationException($"settlement_allocation_failed:{allocation.DebitLedgerEntryId}:{allocation.CreditLedgerEntryId}");
            }

            count += 1;
            // Sums the amount reported back for each settlement, not the requested amount; the
            // total is rounded once at the end.
            total += entry.Amount;
        }

        var batch = new SettlementBatchResult(count, PaymentAmounts.Round(total));
        await replay.RecordAsync(connection, transaction, batch, userId);

        await transaction.CommitAsync();
        return batch;
    }

    /// <summary>
    /// Supplier counterpart of the customer settlement batch, with the same replay, key and
    /// all-or-nothing rules.
    /// </summary>
    public async Task<SettlementBatchResult> RegisterSupplierSettlementAsync(
        RegisterSupplierSettlementRequest request,
        long? userId)
    {
        var requestId = ClientRequestIdHelper.Normalize(request.ClientRequestId, 80, "payment_client_request_id_required");
        var allocations = NormalizeSettlementAllocations(request.Allocations);
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        var replay = PaymentRequestReplay.Create("supplier_settlement", requestId, request);
        var existing = await replay.FindAsync<SettlementBatchResult>(connection, transaction);
        if (existing is not null)
        {
            return existing;
        }

        var count = 0;
        decimal total = 0;
        foreach (var allocation in allocations)
        {
            // Keys use the supplier prefix, so a customer batch and a supplier batch with the same
            // request id and ids still get distinct keys.
            var entry = await _settlements.SettleSupplierEntriesAsync(
                connection,
                transaction,
                request.SupplierId,
                allocation.DebitLedgerEntryId,
                allocation.CreditLedgerEntryId,
                allocation.Amount,
                "manual",
                sourceDocumentId: null,
                paymentMovementId: null,
                idempotencyKey: $"supplier:manual_settlement:{requestId}:{allocation.DebitLedgerEntryId}:{allocation.CreditLedgerEntryId}",
                userId: userId);
            if (entry is null)
            {
                throw new InvalidOperationException($"settlement_allocation_failed:{allocation.DebitLedgerEntryId}:{allocation.CreditLedgerEntryId}");
            }

            count += 1;
            total += entry.Amount;
        }

        var batch = new SettlementBatchResult(count, PaymentAmounts.Round(total));
        await replay.RecordAsync(connection, transaction, batch, userId);

        await transaction.CommitAsync();
        return batch;
    }

    /// <summary>
    /// Fixes the table and party column for customers so the shared upsert can build its SQL.
    /// </summary>
    private static Task<long> UpsertCustomerMoneyMovementAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long customerId,
        string movementKind,
        long? sourceDocumentId,
        DateTimeOffset movementDate,
        string paymentMethod,
        decimal amount,
        string? notes,
        string idempotencyKey,
        long? userId)
    {
        return UpsertMoneyMovementAsync(
            connection,
            transaction,
            "customer_money_movements",
            "customer_id",
            customerId,
            movementKind,
            sourceDocumentId,
            movementDate,
            paymentMethod,
            amount,
            notes,
            idempotencyKey,
            userId);
    }

    /// <summary>
    /// Same as the customer wrapper, pointed at the supplier movement table and column.
    /// </summary>
    private static Task<long> UpsertSupplierMoneyMovementAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long supplierId,
        string movementKind,
        long? sourceDocumentId,
        DateTimeOffset movementDate,
        string paymentMethod,
        decimal amount,
        string? notes,
        string idempotencyKey,
        long? userId)
    {
        return UpsertMoneyMovementAsync(
            connection,
            transaction,
            "supplier_money_movements",
            "supplier_id",
            supplierId,
            movementKind,
            sourceDocumentId,
            movementDate,
            paymentMethod,
            amount,
            notes,
            idempotencyKey,
            userId);
    }

    /// <summary>
    /// Inserts a movement, or on a repeated idempotency key reuses the existing row. The reuse only
    /// happens when party, kind, source document, method and amount all match; otherwise the
    /// command fails.
    /// </summary>
    private static async Task<long> UpsertMoneyMovementAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string table,
        string partyColumn,
        long partyId,
        string movementKind,
        long? sourceDocumentId,
        DateTimeOffset movementDate,
        string paymentMethod,
        decimal amount,
        string? notes,
        string idempotencyKey,
        long? userId)
    {
        // If the key exists but any compared column differs, the WHERE stops the update, RETURNING
        // yields no row and the scalar is null. Movement date and user are not compared, so a
        // retry with another date still matches.
        const string insertTemplate = """
INSERT INTO {0} (
    {1},
    movement_kind,
    source_document_id,
    movement_date,
    payment_method,
    amount,
    notes,
    idempotency_key,
    created_by_user_id
)
VALUES (
    @PartyId,
    @MovementKind,
    @SourceDocumentId,
    @MovementDate,
    @PaymentMethod,
    @Amount,
    @Notes,
    @IdempotencyKey,
    @UserId
)
ON CONFLICT (idempotency_key) DO UPDATE
SET notes = COALESCE(EXCLUDED.notes, {0}.notes)
WHERE {0}.{1} = EXCLUDED.{1}
  AND {0}.movement_kind = EXCLUDED.movement_kind
  AND {0}.source_document_id IS NOT DISTINCT FROM EXCLUDED.source_document_id
  AND {0}.payment_method = EXCLUDED.payment_method
  AND {0}.amount = EXCLUDED.amount
RETURNING id
""";

        // {0} is the table and {1} the party column. Both come only from constants in the
        // wrappers, and the SQL has no other braces that Format would misread.
        var sql = string.Format(insertTemplate, table, partyColumn);
        // The scalar is the new or reused id, or null when the conflict update was blocked.
        var id = await connection.ExecuteScalarAsync<long?>(
            sql,
            new
            {
                PartyId = partyId,
                MovementKind = movementKind,
                SourceDocumentId = sourceDocumentId,
                MovementDate = movementDate,
                PaymentMethod = paymentMethod,
                Amount = amount,
                Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
                IdempotencyKey = idempotencyKey,
                UserId = userId
            },
            transaction);

        // Example: first call 100.00 cash, retry with the same key at 90.00; the update is
        // blocked, the scalar is null and this throws.
        return id ?? throw new InvalidOperationException("payment_request_conflict");
    }

    /// <summary>
    /// The refund is a debit on the customer ledger. The document number lookup runs before the
    /// upsert because it is evaluated as an argument.
    /// </summary>
    private static async Task<long> UpsertCustomerRefundLedgerAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long customerId,
        long? sourceDocumentId,
        long moneyMovementId,
        DateTimeOffset refundDate,
        decimal amount,
        string? notes,
        long? userId)
    {
        return await UpsertLedgerEntryAsync(
            connection,
            transaction,
            "customer_ledger_entries",
            "customer_id",
            customerId,
            "customer_refund",
            sourceDocumentId,
            moneyMovementId,
            await LoadDocumentNumberAsync(connection, transaction, sourceDocumentId),
            refundDate,
            debitAmount: amount,
            creditAmount: 0m,
            notes: notes,
            userId: userId);
    }

    /// <summary>
    /// The reference pads the movement id to eight digits: movement 42 becomes RC-00000042.
    /// </summary>
    private static Task<long> UpsertCustomerReceiptLedgerAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long customerId,
        long moneyMovementId,
        DateTimeOffset paymentDate,
        decimal amount,
        string? notes,
        long? userId)
    {
        return UpsertLedgerEntryAsync(
            connection,
            transaction,
            "customer_ledger_entries",
            "customer_id",
            customerId,
            "customer_receipt",
            documentId: null,
            moneyMovementId,
            $"RC-{moneyMovementId:D8}",
            paymentDate,
            debitAmount: 0m,
            creditAmount: amount,
            notes: notes,
            userId: userId);
    }

    /// <summary>
    /// The supplier refund received is a debit entry whose reference is the source document's
    /// official number, or null when there is none.
    /// </summary>
    private static async Task<long> UpsertSupplierRefundReceivedLedgerAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long supplierId,
        long? sourceDocumentId,
        long moneyMovementId,
        DateTimeOffset refundDate,
        decimal amount,
        string? notes,
        long? userId)
    {
        return await UpsertLedgerEntryAsync(
            connection,
            transaction,
            "supplier_ledger_entries",
            "supplier_id",
            supplierId,
            "supplier_refund_received",
            sourceDocumentId,
            moneyMovementId,
            await LoadDocumentNumberAsync(connection, transaction, sourceDocumentId),
            refundDate,
            debitAmount: amount,
            creditAmount: 0m,
            notes: notes,
            userId: userId);
    }

    /// <summary>
    /// Same padding as receipts: movement 42 becomes PF-00000042.
    /// </summary>
    private static Task<long> UpsertSupplierPaymentLedgerAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long supplierId,
        long moneyMovementId,
        DateTimeOffset paymentDate,
        decimal amount,
        string? notes,
        long? userId)
    {
        return UpsertLedgerEntryAsync(
            connection,
            transaction,
            "supplier_ledger_entries",
            "supplier_id",
            supplierId,
            "supplier_payment",
            documentId: null,
            moneyMovementId,
            $"PF-{moneyMovementId:D8}",
            paymentDate,
            debitAmount: 0m,
            creditAmount: amount,
            notes: notes,
            userId: userId);
    }

    /// <summary>
    /// Holds at most one entry per money movement and entry type. A repeat call returns the
    /// existing id and changes only notes, never amounts, date or reference.
    /// </summary>
    private static async Task<long> UpsertLedgerEntryAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string table,
        string partyColumn,
        long partyId,
        string entryType,
        long? documentId,
        long moneyMovementId,
        string? referenceNumber,
        DateTimeOffset entryDate,
        decimal debitAmount,
        decimal creditAmount,
        string? notes,
        long? userId)
    {
        // The conflict target carries the WHERE money_movement_id IS NOT NULL predicate so it
        // matches a partial unique index on those columns.
        const string insertTemplate = """
INSERT INTO {0} (
    {1},
    entry_date,
    entry_type,
    document_id,
    money_movement_id,
    reference_number,
    debit_amount,
    credit_amount,
    notes,
    created_by_user_id
)
VALUES (
    @PartyId,
    @EntryDate,
    @EntryType,
    @DocumentId,
    @MoneyMovementId,
    @ReferenceNumber,
    @DebitAmount,
    @CreditAmount,
    @Notes,
    @UserId
)
ON CONFLICT (money_movement_id, entry_type) WHERE money_movement_id IS NOT NULL DO UPDATE
SET notes = COALESCE(EXCLUDED.notes, {0}.notes)
RETURNING id
""";

        var sql = string.Format(insertTemplate, table, partyColumn);
        var id = await connection.ExecuteScalarAsync<long?>(
            sql,
            new
            {
                PartyId = partyId,
                EntryDate = entryDate,
                EntryType = entryType,
                DocumentId = documentId,
                MoneyMovementId = moneyMovementId,
                ReferenceNumber = referenceNumber,
                DebitAmount = debitAmount,
                CreditAmount = creditAmount,
                Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
                UserId = userId
            },
            transaction);

        // A null scalar is turned into ledger_entry_not_found rather than returned as an id.
        return id ?? throw new InvalidOperationException("ledger_entry_not_found");
    }

    /// <summary>
    /// Returns null without querying when no document is given, and null when no documents row has
    /// that id.
    /// </summary>
    private static async Task<string?> LoadDocumentNumberAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long? documentId)
    {
        if (documentId is null)
        {
            return null;
        }

        return await connection.ExecuteScalarAsync<string?>(
            "SELECT official_number FROM documents WHERE id = @DocumentId",
            new { DocumentId = documentId.Value },
            transaction);
    }

    /// <summary>
    /// Only reached for bank, or for cash on a non-register account. With bank and no account, the
    /// default bank account is used; with cash, an account is always present here.
    /// </summary>
    private async Task PostBankTreasuryAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string movementKind,
        DateTimeOffset movementDate,
        decimal amount,
        long? sourceDocumentId,
        long? customerMoneyMovementId,
        long? supplierMoneyMovementId,
        string? notes,
        long? treasuryAccountId,
        long? userId,
        bool isIncoming)
    {
        // A given account is used as-is; only a missing one falls back to the default bank
        // account.
        var resolvedTreasuryAccountId = treasuryAccountId
            ?? await _treasury.GetDefaultAccountIdAsync(connection, transaction, "bank");

        // The direction flag fills exactly one side: incoming sets only the destination, outgoing
        // only the source. The same user is recorded as creator and approver.
        await _treasury.PostAsync(
            connection,
            transaction,
            new TreasuryMovementCommand(
                movementKind,
                movementDate,
                SourceAccountId: isIncoming ? null : resolvedTreasuryAccountId,
                DestinationAccountId: isIncoming ? resolvedTreasuryAccountId : null,
                Amount: amount,
                CashSessionId: null,
                SourceDocumentId: sourceDocumentId,
                CustomerMoneyMovementId: customerMoneyMovementId,
                SupplierMoneyMovementId: supplierMoneyMovementId,
                IdempotencyKey: BuildTreasuryIdempotencyKey(
                    movementKind,
                    sourceDocumentId,
                    customerMoneyMovementId,
                    supplierMoneyMovementId),
                Notes: notes,
                CreatedByUserId: userId,
                ApprovedByUserId: userId));
    }

    /// <summary>
    /// No account means the cash session path. Otherwise only an account whose type is
    /// register_cash uses the cash journal, and any other type goes to treasury.
    /// </summary>
    private async Task<bool> ShouldUseCashSessionAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long? treasuryAccountId)
    {
        if (treasuryAccountId is null)
        {
            return true;
        }

        var accountType = await _treasury.GetAccountTypeAsync(connection, transaction, treasuryAccountId.Value);
        return accountType == "register_cash";
    }

    /// <summary>
    /// Priority is document, then customer movement, then supplier movement. A customer refund on
    /// document 7 gets treasury:document:7:customer_refund, and the kind keeps different commands
    /// on one document apart.
    /// </summary>
    private static string BuildTreasuryIdempotencyKey(
        string movementKind,
        long? sourceDocumentId,
        long? customerMoneyMovementId,
        long? supplierMoneyMovementId)
    {
        if (sourceDocumentId is not null)
        {
            return $"treasury:document:{sourceDocumentId.Value}:{movementKind}";
        }

        if (customerMoneyMovementId is not null)
        {
            return $"treasury:customer_money:{customerMoneyMovementId.Value}:{movementKind}";
        }

        if (supplierMoneyMovementId is not null)
        {
            return $"treasury:supplier_money:{supplierMoneyMovementId.Value}:{movementKind}";
        }

        // Each caller in this class passes a movement id, so one of the branches above applies for
        // them.
        throw new InvalidOperationException("treasury_source_required");
    }

    /// <summary>
    /// Rounds first and then checks, so a positive amount that rounds to zero still fails with the
    /// given code.
    /// </summary>
    private static decimal NormalizeAmount(decimal amount, string errorCode)
    {
        var rounded = PaymentAmounts.Round(amount);
        if (rounded <= 0m)
        {
            throw new InvalidOperationException(errorCode);
        }

        return rounded;
    }

    /// <summary>
    /// Trims and lowercases, maps aliases, then allows only four values. " Transfer " becomes bank,
    /// CHECK becomes cheque, null becomes cash, and anything else throws payment_method_invalid.
    /// </summary>
    private static string NormalizePaymentMethod(string? paymentMethod)
    {
        var normalized = string.IsNullOrWhiteSpace(paymentMethod)
            ? "cash"
            : paymentMethod.Trim().ToLowerInvariant();

        normalized = normalized switch
        {
            "transfer" => "bank",
            "check" => "cheque",
            _ => normalized
        };

        if (normalized is not ("cash" or "bank" or "cheque" or "card"))
        {
            throw new InvalidOperationException("payment_method_invalid");
        }

        return normalized;
    }

    /// <summary>
    /// Null or empty means no allocations and passes. Otherwise each id and raw amount must be
    /// positive and ids must be distinct.
    /// </summary>
    private static void ValidateCreditAllocations(
        IReadOnlyCollection<RefundCreditAllocationRequest>? allocations,
        decimal movementAmount)
    {
        if (allocations is null || allocations.Count == 0)
        {
            return;
        }

        if (allocations.Any(x => x.CreditLedgerEntryId <= 0 || x.Amount <= 0m))
        {
            throw new InvalidOperationException("payment_allocation_invalid");
        }

        if (allocations.Select(x => x.CreditLedgerEntryId).Distinct().Count() != allocations.Count)
        {
            throw new InvalidOperationException("payment_allocation_duplicate");
        }

        // Sums rounded amounts. A movement of 100 with allocations 60 and 50 totals 110 and
        // throws; an allocation rounding to zero throws payment_allocation_invalid from inside the
        // sum.
        var total = allocations.Sum(x => NormalizeAmount(x.Amount, "payment_allocation_invalid"));
        if (total > movementAmount)
        {
            throw new InvalidOperationException("payment_allocation_exceeds_amount");
        }
    }

    /// <summary>
    /// Same rules as the credit check, keyed on debit entry ids; less than the full amount may be
    /// allocated.
    /// </summary>
    private static void ValidateDebtAllocations(
        IReadOnlyCollection<DebtAllocationRequest>? allocations,
        decimal movementAmount)
    {
        if (allocations is null || allocations.Count == 0)
        {
            return;
        }

        if (allocations.Any(x => x.DebitLedgerEntryId <= 0 || x.Amount <= 0m))
        {
            throw new InvalidOperationException("payment_allocation_invalid");
        }

        if (allocations.Select(x => x.DebitLedgerEntryId).Distinct().Count() != allocations.Count)
        {
            throw new InvalidOperationException("payment_allocation_duplicate");
        }

        var total = allocations.Sum(x => NormalizeAmount(x.Amount, "payment_allocation_invalid"));
        if (total > movementAmount)
        {
            throw new InvalidOperationException("payment_allocation_exceeds_amount");
        }
    }

    /// <summary>
    /// Unlike the movement checks, an empty list is rejected here, because a settlement batch
    /// without pairs has nothing to do.
    /// </summary>
    private static IReadOnlyCollection<LedgerSettlementAllocationRequest> NormalizeSettlementAllocations(
        IReadOnlyCollection<LedgerSettlementAllocationRequest>? allocations)
    {
        if (allocations is null || allocations.Count == 0)
        {
            throw new InvalidOperationException("payment_allocation_invalid");
        }

        if (allocations.Any(x => x.DebitLedgerEntryId <= 0 || x.CreditLedgerEntryId <= 0 || x.Amount <= 0m))
        {
            throw new InvalidOperationException("payment_allocation_invalid");
        }

        // Duplicates are judged by the whole pair, so one debit entry may appear against two
        // different credit entries.
        if (allocations
            .Select(x => (x.DebitLedgerEntryId, x.CreditLedgerEntryId))
            .Distinct()
            .Count() != allocations.Count)
        {
            throw new InvalidOperationException("payment_allocation_duplicate");
        }

        // Returns new request objects with rounded amounts as an array, so the settlement loop
        // sees rounded values.
        return allocations
            .Select(x => new LedgerSettlementAllocationRequest(
                x.DebitLedgerEntryId,
                x.CreditLedgerEntryId,
                NormalizeAmount(x.Amount, "payment_allocation_invalid")))
            .ToArray();
    }
}
