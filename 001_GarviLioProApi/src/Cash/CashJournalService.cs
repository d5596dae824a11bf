/*
 * Posts cash movements to a register's current cash session and mirrors each one as a treasury
 * movement. Every public method rounds the amount, rejects one that is not positive, and signs it
 * (money in positive, money out negative) before handing off to PostAsync. PostAsync takes a
 * transaction-scoped advisory lock, finds or auto-opens the open session for the treasury account,
 * posts a treasury movement under an idempotency key, then inserts a journal row that references
 * it. All statements run on the caller's connection and transaction, so session creation, the
 * movement and the journal row commit or roll back together.
 */
using Dapper;
using GarviLio.Pro.Api.Treasury;
using GarviLio.Pro.Core.Payments;
using Npgsql;

namespace GarviLio.Pro.Api.Cash;

public sealed class CashJournalService
{
    /// <summary>
    /// Resolves the default account and register code for session creation, and writes the treasury
    /// movement whose id is stored on each journal row.
    /// </summary>
    private readonly TreasuryMovementService _treasury;

    public CashJournalService(TreasuryMovementService treasury)
    {
        _treasury = treasury;
    }

    /// <summary>
    /// Money comes into the register. An amount that rounds to zero or less throws
    /// invalid_cash_amount before anything is written.
    /// </summary>
    public Task PostCashSaleReceiptAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long sourceDocumentId,
        DateTimeOffset entryDate,
        decimal amount,
        string? paymentMethod,
        long? userId,
        string? notes,
        long? treasuryAccountId = null)
        => PostAsync(connection, transaction, sourceDocumentId, "cash_sale_receipt", null, null, NormalizePositiveAmount(amount), entryDate, paymentMethod, userId, notes, treasuryAccountId);

    /// <summary>
    /// The amount is negated, so PostAsync makes the session's treasury account the movement's
    /// source rather than its destination.
    /// </summary>
    public Task PostCashRefundAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long sourceDocumentId,
        DateTimeOffset entryDate,
        decimal amount,
        string? paymentMethod,
        long? userId,
        string? notes,
        long? treasuryAccountId = null)
        => PostAsync(connection, transaction, sourceDocumentId, "cash_refund", null, null, -NormalizePositiveAmount(amount), entryDate, paymentMethod, userId, notes, treasuryAccountId);

    /// <summary>
    /// Takes a required document id, so the idempotency key is always document based, for example
    /// treasury:document:17:customer_receipt.
    /// </summary>
    public Task PostCustomerReceiptAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long sourceDocumentId,
        DateTimeOffset entryDate,
        decimal amount,
        string? paymentMethod,
        long? userId,
        string? notes,
        long? treasuryAccountId = null)
        => PostAsync(connection, transaction, sourceDocumentId, "customer_receipt", null, null, NormalizePositiveAmount(amount), entryDate, paymentMethod, userId, notes, treasuryAccountId);

    public Task PostCustomerRefundAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long sourceDocumentId,
        DateTimeOffset entryDate,
        decimal amount,
        string? paymentMethod,
        long? userId,
        string? notes,
        long? treasuryAccountId = null)
        => PostAsync(connection, transaction, sourceDocumentId, "customer_refund", null, null, -NormalizePositiveAmount(amount), entryDate, paymentMethod, userId, notes, treasuryAccountId);

    /// <summary>
    /// Money out of the register: the rounded amount is negated before posting.
    /// </summary>
    public Task PostSupplierPaymentAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long sourceDocumentId,
        DateTimeOffset entryDate,
        decimal amount,
        string? paymentMethod,
        long? userId,
        string? notes,
        long? treasuryAccountId = null)
        => PostAsync(connection, transaction, sourceDocumentId, "supplier_payment", null, null, -NormalizePositiveAmount(amount), entryDate, paymentMethod, userId, notes, treasuryAccountId);

    public Task PostSupplierRefundReceivedAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long sourceDocumentId,
        DateTimeOffset entryDate,
        decimal amount,
        string? paymentMethod,
        long? userId,
        string? notes,
        long? treasuryAccountId = null)
        => PostAsync(connection, transaction, sourceDocumentId, "supplier_refund_received", null, null, NormalizePositiveAmount(amount), entryDate, paymentMethod, userId, notes, treasuryAccountId);

    /// <summary>
    /// Money out, like supplier payments, and recorded under its own entry type, so it gets a
    /// distinct idempotency key even for the same document.
    /// </summary>
    public Task PostExpensePaymentAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long sourceDocumentId,
        DateTimeOffset entryDate,
        decimal amount,
        string? paymentMethod,
        long? userId,
        string? notes,
        long? treasuryAccountId = null)
        => PostAsync(connection, transaction, sourceDocumentId, "expense_payment", null, null, -NormalizePositiveAmount(amount), entryDate, paymentMethod, userId, notes, treasuryAccountId);

    public Task PostExpenseRefundAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long sourceDocumentId,
        DateTimeOffset entryDate,
        decimal amount,
        string? paymentMethod,
        long? userId,
        string? notes,
        long? treasuryAccountId = null)
        => PostAsync(connection, transaction, sourceDocumentId, "expense_refund", null, null, NormalizePositiveAmount(amount), entryDate, paymentMethod, userId, notes, treasuryAccountId);

    /// <summary>
    /// The document id may be null here. The key then falls back to the customer money movement,
    /// for example treasury:customer_money:9:customer_receipt. When a document id is given, it
    /// still takes precedence.
    /// </summary>
    public Task PostCustomerReceiptAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long? sourceDocumentId,
        long customerMoneyMovementId,
        DateTimeOffset entryDate,
        decimal amount,
        string? paymentMethod,
        long? userId,
        string? notes,
        long? treasuryAccountId = null)
        => PostAsync(connection, transaction, sourceDocumentId, "customer_receipt", customerMoneyMovementId, null, NormalizePositiveAmount(amount), entryDate, paymentMethod, userId, notes, treasuryAccountId);

    public Task PostCustomerRefundAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long? sourceDocumentId,
        long customerMoneyMovementId,
        DateTimeOffset entryDate,
        decimal amount,
        string? paymentMethod,
        long? userId,
        string? notes,
        long? treasuryAccountId = null)
        => PostAsync(connection, transaction, sourceDocumentId, "customer_refund", customerMoneyMovementId, null, -NormalizePositiveAmount(amount), entryDate, paymentMethod, userId, notes, treasuryAccountId);

    /// <summary>
    /// Links the posting to a supplier money movement, which becomes the idempotency source when no
    /// document id is passed.
    /// </summary>
    public Task PostSupplierPaymentAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long? sourceDocumentId,
        long supplierMoneyMovementId,
        DateTimeOffset entryDate,
        decimal amount,
        string? paymentMethod,
        long? userId,
        string? notes,
        long? treasuryAccountId = null)
        => PostAsync(connection, transaction, sourceDocumentId, "supplier_payment", null, supplierMoneyMovementId, -NormalizePositiveAmount(amount), entryDate, paymentMethod, userId, notes, treasuryAccountId);

    public Task PostSupplierRefundReceivedAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long? sourceDocumentId,
        long supplierMoneyMovementId,
        DateTimeOffset entryDate,
        decimal amount,
        string? paymentMethod,
        long? userId,
        string? notes,
        long? treasuryAccountId = null)
        => PostAsync(connection, transaction, sourceDocumentId, "supplier_refund_received", null, supplierMoneyMovementId, NormalizePositiveAmount(amount), entryDate, paymentMethod, userId, notes, treasuryAccountId);

    /// <summary>
    /// The sign of signedAmount picks the direction: -50 gives source = session account,
    /// destination = null and amount 50; +50 gives the reverse. A zero never gets here, because
    /// NormalizePositiveAmount throws first.
    /// </summary>
    private async Task PostAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long? sourceDocumentId,
        string entryType,
        long? customerMoneyMovementId,
        long? supplierMoneyMovementId,
        decimal signedAmount,
        DateTimeOffset entryDate,
        string? paymentMethod,
        long? userId,
        string? notes,
        long? treasuryAccountId)
    {
        // Runs first because it takes the advisory lock and guarantees an open session, whose id
        // and account are needed for both inserts below.
        var cashSession = await EnsureOpenSessionAsync(connection, transaction, userId, treasuryAccountId);
        var amount = Math.Abs(signedAmount);
        var sourceAccountId = signedAmount < 0 ? cashSession.TreasuryAccountId : (long?)null;
        var destinationAccountId = signedAmount > 0 ? cashSession.TreasuryAccountId : (long?)null;
        // Each public overload passes a non-null document or money-movement id, so the key always
        // resolves. Repeating the same entry type for the same source reuses the same key.
        var idempotencyKey = BuildTreasuryIdempotencyKey(entryType, sourceDocumentId, customerMoneyMovementId, supplierMoneyMovementId);

        // The treasury side gets the absolute amount plus a source/destination pair, while the
        // journal row below keeps the signed amount.
        var treasuryMovementId = await _treasury.PostAsync(
            connection,
            transaction,
            new TreasuryMovementCommand(
                entryType,
                entryDate,
                sourceAccountId,
                destinationAccountId,
                amount,
                cashSession.Id,
                sourceDocumentId,
                customerMoneyMovementId,
                supplierMoneyMovementId,
                idempotencyKey,
                notes,
                userId,
                userId));

        // ON CONFLICT DO NOTHING makes a row that collides with an existing one under any unique
        // constraint be skipped without an error. The payment method is trimmed and lower-cased ("
        // Card " becomes "card"); blank payment methods and notes are stored as NULL.
        await connection.ExecuteAsync(
            new CommandDefinition(
                """
                INSERT INTO cash_journal_entries (
                    cash_session_id,
                    treasury_movement_id,
                    source_document_id,
                    customer_money_movement_id,
                    supplier_money_movement_id,
                    entry_type,
                    entry_date,
                    amount,
                    payment_method,
                    notes,
                    created_by_user_id
                )
                VALUES (
                    @CashSessionId,
                    @TreasuryMovementId,
                    @SourceDocumentId,
                    @CustomerMoneyMovementId,
                    @SupplierMoneyMovementId,
                    @EntryType,
                    @EntryDate,
                    @Amount,
                    @PaymentMethod,
                    @Notes,
                    @UserId
                )
                ON CONFLICT DO NOTHING
                """,
                new
                {
                    CashSessionId = cashSession.Id,
                    TreasuryMovementId = treasuryMovementId,
                    SourceDocumentId = sourceDocumentId,
                    CustomerMoneyMovementId = customerMoneyMovementId,
                    SupplierMoneyMovementId = supplierMoneyMovementId,
                    EntryType = entryType,
                    EntryDate = entryDate,
                    Amount = signedAmount,
                    PaymentMethod = string.IsNullOrWhiteSpace(paymentMethod) ? null : paymentMethod.Trim().ToLowerInvariant(),
                    Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
                    UserId = userId
                },
                transaction: transaction));
    }

    /// <summary>
    /// Returns the open session for the given account, or the default register_cash account when
    /// none is given. Throws if that account has a session pending close; otherwise it opens a new
    /// session with a zero opening amount.
    /// </summary>
    private async Task<CashSessionRow> EnsureOpenSessionAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long? userId,
        long? treasuryAccountId)
    {
        // Uses a single fixed lock key, so cash postings for every account serialize here until
        // the transaction ends. This stops two concurrent postings from each creating an open
        // session.
        await connection.ExecuteAsync(
            new CommandDefinition(
                "SELECT pg_advisory_xact_lock(920001)",
                transaction: transaction));

        var resolvedTreasuryAccountId = treasuryAccountId ?? await _treasury.GetDefaultAccountIdAsync(connection, transaction, "register_cash");
        treasuryAccountId = resolvedTreasuryAccountId;
        var registerCode = await _treasury.GetAccountRegisterCodeAsync(connection, transaction, resolvedTreasuryAccountId);

        // FOR UPDATE also locks the found session row for the rest of the transaction.
        var session = await connection.QuerySingleOrDefaultAsync<CashSessionRow>(
            new CommandDefinition(
                """
                SELECT id AS Id,
                       treasury_account_id AS TreasuryAccountId
                FROM cash_sessions
                WHERE treasury_account_id = @TreasuryAccountId
                  AND status = 'open'
                LIMIT 1
                FOR UPDATE
                """,
                new { TreasuryAccountId = resolvedTreasuryAccountId },
                transaction: transaction));
        if (session is not null)
        {
            return session;
        }

        var pending = await connection.ExecuteScalarAsync<bool>(
            new CommandDefinition(
                """
                SELECT EXISTS (SELECT 1 FROM cash_sessions
                    WHERE treasury_account_id = @AccountId AND status = 'pending_close')
                """,
                new { AccountId = resolvedTreasuryAccountId },
                transaction: transaction));
        // A pending close must be finished before new cash can post. Opening a second session
        // alongside it is refused with cash_session_not_open.
        if (pending)
            throw new InvalidOperationException("cash_session_not_open");

        // The session number joins 'CS/', the current year and the next cash_session_seq value
        // padded to six digits; sequence value 42 gives CS/<year>/000042. The posting user is
        // recorded as both assigned and opening user.
        var createdSessionId = await connection.ExecuteScalarAsync<long>(
            new CommandDefinition(
                """
                INSERT INTO cash_sessions (
                    session_number,
                    status,
                    opened_at,
                    treasury_account_id,
                    register_code,
                    assigned_user_id,
                    opening_amount,
                    opened_by_user_id,
                    notes
                )
                VALUES (
                    'CS/' || to_char(now(), 'YYYY') || '/' || lpad(nextval('cash_session_seq')::TEXT, 6, '0'),
                    'open',
                    now(),
                    @TreasuryAccountId,
                    @RegisterCode,
                    @UserId,
                    0,
                    @UserId,
                    'auto_opened_by_cash_posting'
                )
                RETURNING id
                """,
                new
                {
                    TreasuryAccountId = resolvedTreasuryAccountId,
                    RegisterCode = registerCode,
                    UserId = userId
                },
                transaction: transaction));

        // Built from the inserted id and the resolved account, which avoids a second query.
        return new CashSessionRow
        {
            Id = createdSessionId,
            TreasuryAccountId = resolvedTreasuryAccountId
        };
    }

    private static decimal NormalizePositiveAmount(decimal amount)
    {
        // A value that is positive before rounding can still be rejected if PaymentAmounts.Round
        // brings it to zero.
        var rounded = PaymentAmounts.Round(amount);
        if (rounded <= 0)
        {
            throw new InvalidOperationException("invalid_cash_amount");
        }

        return rounded;
    }

    /// <summary>
    /// Precedence is document id, then customer money movement, then supplier money movement; only
    /// the first one present goes into the key. It throws cash_journal_source_required when all
    /// three are null.
    /// </summary>
    private static string BuildTreasuryIdempotencyKey(string entryType, long? sourceDocumentId, long? customerMoneyMovementId, long? supplierMoneyMovementId)
    {
        if (sourceDocumentId.HasValue)
        {
            return $"treasury:document:{sourceDocumentId.Value}:{entryType}";
        }
        if (customerMoneyMovementId.HasValue)
        {
            return $"treasury:customer_money:{customerMoneyMovementId.Value}:{entryType}";
        }
        if (supplierMoneyMovementId.HasValue)
        {
            return $"treasury:supplier_money:{supplierMoneyMovementId.Value}:{entryType}";
        }

        throw new InvalidOperationException("cash_journal_source_required");
    }

    /// <summary>
    /// Populated by Dapper through the Id and TreasuryAccountId column aliases in the session
    /// query.
    /// </summary>
    private sealed class CashSessionRow
    {
        public long Id { get; set; }
        public long TreasuryAccountId { get; set; }
    }
}
