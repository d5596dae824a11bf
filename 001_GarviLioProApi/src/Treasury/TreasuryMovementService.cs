/*
 * Validates and records treasury money movements in PostgreSQL through Dapper, and reads them back
 * as list rows. PostAsync normalizes a movement command, checks that its accounts exist and are
 * active, then inserts it on a connection and transaction the caller supplies, so callers can
 * combine it with their own writes; the lookup helpers follow the same contract. TransferAsync is
 * the self-contained path: it opens its own connection and transaction, posts through PostAsync,
 * commits, then re-reads the row on a fresh connection. ListAsync returns filtered movements,
 * newest first.
 */
using Dapper;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Core.Payments;
using Npgsql;

namespace GarviLio.Pro.Api.Treasury;

/// <summary>
/// Both account ids are nullable so a movement can have only a source or only a destination;
/// PostAsync requires at least one and rejects the two being equal.
/// </summary>
public sealed record TreasuryMovementCommand(
    string MovementKind,
    DateTimeOffset MovementDate,
    long? SourceAccountId,
    long? DestinationAccountId,
    decimal Amount,
    long? CashSessionId,
    long? SourceDocumentId,
    long? CustomerMoneyMovementId,
    long? SupplierMoneyMovementId,
    string? IdempotencyKey,
    string? Notes,
    long? CreatedByUserId,
    long? ApprovedByUserId);

/// <summary>
/// Connections come from db.Open() only in TransferAsync, ListAsync and GetRequiredAsync; the other
/// public methods run on the caller's connection and transaction.
/// </summary>
public sealed class TreasuryMovementService(Db db)
{
    public async Task<long> GetDefaultAccountIdAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, string accountType)
    {
        var normalized = NormalizeAccountType(accountType);
        // When several active accounts share the type, system accounts come first (is_system DESC
        // puts TRUE before FALSE), then the lowest code, so the pick is deterministic.
        var id = await connection.ExecuteScalarAsync<long?>(
            @"SELECT id
FROM treasury_accounts
WHERE account_type = @AccountType
  AND is_active = TRUE
ORDER BY is_system DESC, code
LIMIT 1",
            new { AccountType = normalized },
            transaction);
        return id ?? throw new InvalidOperationException("treasury_account_not_found");
    }

    public async Task<string?> GetAccountRegisterCodeAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, long accountId)
    {
        // A safe or bank account, an inactive one, or one with a null register_code all yield null
        // here and end in treasury_register_account_required.
        var registerCode = await connection.ExecuteScalarAsync<string?>(
            @"SELECT register_code
FROM treasury_accounts
WHERE id = @AccountId
  AND account_type = 'register_cash'
  AND is_active = TRUE",
            new { AccountId = accountId },
            transaction);
        return registerCode ?? throw new InvalidOperationException("treasury_register_account_required");
    }

    public async Task<string> GetAccountTypeAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, long accountId)
    {
        var accountType = await connection.ExecuteScalarAsync<string?>(
            @"SELECT account_type
FROM treasury_accounts
WHERE id = @AccountId
  AND is_active = TRUE",
            new { AccountId = accountId },
            transaction);
        return accountType ?? throw new InvalidOperationException("treasury_account_not_found");
    }

    public async Task EnsureActiveAccountAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, long accountId)
    {
        // EXISTS always returns one boolean row, so no null case needs handling.
        var exists = await connection.ExecuteScalarAsync<bool>(
            @"SELECT EXISTS (
    SELECT 1
    FROM treasury_accounts
    WHERE id = @AccountId
      AND is_active = TRUE
)",
            new { AccountId = accountId },
            transaction);

        if (!exists)
        {
            throw new InvalidOperationException("treasury_account_not_found");
        }
    }

    public async Task<long> PostAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, TreasuryMovementCommand command)
    {
        // All normalization runs before any database call, so bad input throws without touching
        // the transaction; the amount is checked first, so its error wins over an invalid kind or
        // key.
        var amount = NormalizePositiveAmount(command.Amount);
        var movementKind = NormalizeMovementKind(command.MovementKind);
        var idempotencyKey = NormalizeIdempotencyKey(command.IdempotencyKey);
        var movementDate = NormalizeUtc(command.MovementDate);

        if (command.SourceAccountId is null && command.DestinationAccountId is null)
        {
            throw new InvalidOperationException("treasury_account_required");
        }

        if (command.SourceAccountId.HasValue
            && command.DestinationAccountId.HasValue
            && command.SourceAccountId.Value == command.DestinationAccountId.Value)
        {
            throw new InvalidOperationException("treasury_accounts_same");
        }

        // Each supplied account is checked on its own; a missing or inactive one throws
        // treasury_account_not_found before anything is inserted.
        if (command.SourceAccountId.HasValue)
        {
            await EnsureActiveAccountAsync(connection, transaction, command.SourceAccountId.Value);
        }

        if (command.DestinationAccountId.HasValue)
        {
            await EnsureActiveAccountAsync(connection, transaction, command.DestinationAccountId.Value);
        }

        // A repeated idempotency key returns the existing row's id instead of inserting; DO UPDATE
        // rather than DO NOTHING is what makes RETURNING yield that id. Only notes change on a
        // conflict, replaced when the new notes are non-null; the repeated command's amount, kind
        // and accounts are neither compared nor applied.
        var movementId = await connection.ExecuteScalarAsync<long?>(
            @"INSERT INTO treasury_movements (
    movement_kind,
    movement_date,
    source_account_id,
    destination_account_id,
    amount,
    cash_session_id,
    source_document_id,
    customer_money_movement_id,
    supplier_money_movement_id,
    idempotency_key,
    notes,
    created_by_user_id,
    approved_by_user_id
)
VALUES (
    @MovementKind,
    @MovementDate,
    @SourceAccountId,
    @DestinationAccountId,
    @Amount,
    @CashSessionId,
    @SourceDocumentId,
    @CustomerMoneyMovementId,
    @SupplierMoneyMovementId,
    @IdempotencyKey,
    @Notes,
    @CreatedByUserId,
    @ApprovedByUserId
)
ON CONFLICT (idempotency_key) DO UPDATE
SET notes = COALESCE(EXCLUDED.notes, treasury_movements.notes)
RETURNING id",
            new
            {
                MovementKind = movementKind,
                MovementDate = movementDate,
                command.SourceAccountId,
                command.DestinationAccountId,
                Amount = amount,
                command.CashSessionId,
                command.SourceDocumentId,
                command.CustomerMoneyMovementId,
                command.SupplierMoneyMovementId,
                IdempotencyKey = idempotencyKey,
                Notes = NormalizeText(command.Notes),
                command.CreatedByUserId,
                command.ApprovedByUserId
            },
            transaction);

        // RETURNING produces a row for both the insert and the conflict update, so this throw is
        // reached only if no row comes back.
        return movementId ?? throw new InvalidOperationException("treasury_movement_not_found");
    }

    public async Task<TreasuryMovementListItem> TransferAsync(TreasuryTransferRequest request, long? userId, bool approved)
    {
        // Unlike PostAsync, a transfer needs both accounts; ids of zero or below are rejected
        // here, before the existence checks.
        if (request.SourceAccountId <= 0)
        {
            throw new InvalidOperationException("treasury_account_required");
        }

        if (request.DestinationAccountId <= 0)
        {
            throw new InvalidOperationException("treasury_account_required");
        }

        var sourceAccountId = request.SourceAccountId;
        var destinationAccountId = request.DestinationAccountId;
        var amount = NormalizePositiveAmount(request.Amount);
        var kind = NormalizeTransferKind(request.MovementKind);
        // Without a client key the fallback embeds the current UTC time in round-trip format, e.g.
        // accounts 3 and 7 with amount 125.50 give "treasury_transfer:3:7:<timestamp>:125.50";
        // because the timestamp differs per call, retries without a key are not deduplicated.
        var key = NormalizeIdempotencyKey(
            request.IdempotencyKey ??
            $"treasury_transfer:{sourceAccountId}:{destinationAccountId}:{DateTimeOffset.UtcNow:O}:{amount}");

        // If PostAsync throws, the transaction is disposed without a commit, which rolls it back.
        await using var connection = db.Open();
        await using var transaction = await connection.BeginTransactionAsync();

        // The movement date is the current time, not taken from the request, and the approver is
        // recorded as the same user only when approved is true.
        var movementId = await PostAsync(
            connection,
            transaction,
            new TreasuryMovementCommand(
                kind,
                DateTimeOffset.UtcNow,
                sourceAccountId,
                destinationAccountId,
                amount,
                null,
                null,
                null,
                null,
                key,
                request.Notes,
                userId,
                approved ? userId : null));

        await transaction.CommitAsync();
        // The row is read after the commit on a separate connection, so it sees the committed
        // movement with its joined codes and usernames.
        return await GetRequiredAsync(movementId);
    }

    public async Task<IReadOnlyCollection<TreasuryMovementListItem>> ListAsync(
        long? accountId,
        DateTimeOffset? from,
        DateTimeOffset? to,
        string? movementKind,
        int? limit)
    {
        // The limit defaults to 300 and is clamped to 1..1000, e.g. 0 becomes 1 and 5000 becomes
        // 1000.
        var safeLimit = Math.Clamp(limit ?? 300, 1, 1000);
        var normalizedFrom = NormalizeUtcOrNull(from);
        var normalizedTo = NormalizeUtcOrNull(to);

        await using var connection = db.Open();
        // The account filter matches either side of a movement; from is inclusive and to is
        // exclusive, and a blank movementKind means no kind filter while a non-blank unknown one
        // throws.
        var rows = await connection.QueryAsync<TreasuryMovementListItem>(
            @"SELECT tm.id AS Id,
       tm.movement_date AS MovementDate,
       tm.movement_kind AS MovementKind,
       src.code AS SourceAccountCode,
       dst.code AS DestinationAccountCode,
       tm.amount AS Amount,
       tm.cash_session_id AS CashSessionId,
       cs.session_number AS CashSessionNumber,
       d.official_number AS DocumentNumber,
       tm.notes AS Notes,
       created.username AS CreatedByUsername,
       approved.username AS ApprovedByUsername
FROM treasury_movements tm
LEFT JOIN treasury_accounts src ON src.id = tm.source_account_id
LEFT JOIN treasury_accounts dst ON dst.id = tm.destination_account_id
LEFT JOIN cash_sessions cs ON cs.id = tm.cash_session_id
LEFT JOIN documents d ON d.id = tm.source_document_id
LEFT JOIN users created ON created.id = tm.created_by_user_id
LEFT JOIN users approved ON approved.id = tm.approved_by_user_id
WHERE (@AccountId IS NULL OR tm.source_account_id = @AccountId OR tm.destination_account_id = @AccountId)
  AND (@From IS NULL OR tm.movement_date >= @From)
  AND (@To IS NULL OR tm.movement_date < @To)
  AND (@MovementKind IS NULL OR tm.movement_kind = @MovementKind)
ORDER BY tm.movement_date DESC, tm.id DESC
LIMIT @Limit",
            new
            {
                AccountId = accountId,
                From = normalizedFrom,
                To = normalizedTo,
                MovementKind = string.IsNullOrWhiteSpace(movementKind) ? null : NormalizeMovementKind(movementKind),
                Limit = safeLimit
            });

        // AsList materializes the Dapper result into a list for the read-only collection return.
        return rows.AsList();
    }

    private async Task<TreasuryMovementListItem> GetRequiredAsync(long movementId)
    {
        await using var connection = db.Open();
        // QuerySingleAsync throws unless exactly one row matches, so an unknown id fails here
        // rather than returning null.
        return await connection.QuerySingleAsync<TreasuryMovementListItem>(
            @"SELECT tm.id AS Id,
       tm.movement_date AS MovementDate,
       tm.movement_kind AS MovementKind,
       src.code AS SourceAccountCode,
       dst.code AS DestinationAccountCode,
       tm.amount AS Amount,
       tm.cash_session_id AS CashSessionId,
       cs.session_number AS CashSessionNumber,
       d.official_number AS DocumentNumber,
       tm.notes AS Notes,
       created.username AS CreatedByUsername,
       approved.username AS ApprovedByUsername
FROM treasury_movements tm
LEFT JOIN treasury_accounts src ON src.id = tm.source_account_id
LEFT JOIN treasury_accounts dst ON dst.id = tm.destination_account_id
LEFT JOIN cash_sessions cs ON cs.id = tm.cash_session_id
LEFT JOIN documents d ON d.id = tm.source_document_id
LEFT JOIN users created ON created.id = tm.created_by_user_id
LEFT JOIN users approved ON approved.id = tm.approved_by_user_id
WHERE tm.id = @MovementId",
            new { MovementId = movementId });
    }

    /// <summary>
    /// Only the three account types are accepted, matched after trimming and lowercasing, e.g. "
    /// Bank " becomes "bank".
    /// </summary>
    private static string NormalizeAccountType(string accountType)
    {
        var normalized = accountType.Trim().ToLowerInvariant();
        return normalized is "register_cash" or "safe" or "bank"
            ? normalized
            : throw new InvalidOperationException("treasury_account_type_invalid");
    }

    /// <summary>
    /// A blank kind defaults to cash_transfer; transfers allow only three kinds, all of which also
    /// pass NormalizeMovementKind in PostAsync.
    /// </summary>
    private static string NormalizeTransferKind(string? movementKind)
    {
        var normalized = string.IsNullOrWhiteSpace(movementKind)
            ? "cash_transfer"
            : movementKind.Trim().ToLowerInvariant();
        return normalized is "cash_transfer" or "safe_drop" or "bank_deposit"
            ? normalized
            : throw new InvalidOperationException("treasury_movement_kind_invalid");
    }

    /// <summary>
    /// Thirteen kinds are accepted, compared after trimming and lowercasing, e.g. " Safe_Drop "
    /// becomes "safe_drop"; anything else throws treasury_movement_kind_invalid.
    /// </summary>
    private static string NormalizeMovementKind(string movementKind)
    {
        var normalized = movementKind.Trim().ToLowerInvariant();
        return normalized is
            "opening_float" or
            "cash_transfer" or
            "cash_sale_receipt" or
            "manual_adjustment" or
            "cash_refund" or
            "customer_receipt" or
            "supplier_payment" or
            "customer_refund" or
            "expense_payment" or
            "supplier_refund_received" or
            "expense_refund" or
            "safe_drop" or
            "bank_deposit"
            ? normalized
            : throw new InvalidOperationException("treasury_movement_kind_invalid");
    }

    /// <summary>
    /// The check runs on the rounded value, so an amount that rounds to zero or less is rejected
    /// even if the raw input was positive.
    /// </summary>
    private static decimal NormalizePositiveAmount(decimal amount)
    {
        var rounded = PaymentAmounts.Round(amount);
        if (rounded <= 0m)
        {
            throw new InvalidOperationException("invalid_treasury_amount");
        }

        return rounded;
    }

    /// <summary>
    /// Trimming means " abc " and "abc" are treated as the same key by the conflict clause.
    /// </summary>
    private static string NormalizeIdempotencyKey(string? idempotencyKey)
    {
        if (string.IsNullOrWhiteSpace(idempotencyKey))
        {
            throw new InvalidOperationException("treasury_idempotency_key_required");
        }

        return idempotencyKey.Trim();
    }

    /// <summary>
    /// Whitespace-only notes become null, which on an idempotent repeat keeps the existing notes.
    /// </summary>
    private static string? NormalizeText(string? text)
        => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// A value with a nonzero offset is converted, e.g. 10:00 at +02:00 becomes 08:00 at +00:00;
    /// the instant itself does not change.
    /// </summary>
    private static DateTimeOffset NormalizeUtc(DateTimeOffset value)
        => value.Offset == TimeSpan.Zero ? value : value.ToUniversalTime();

    private static DateTimeOffset? NormalizeUtcOrNull(DateTimeOffset? value)
        => value is null ? null : NormalizeUtc(value.Value);
}
