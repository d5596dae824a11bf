/*
 * Runs the life cycle of cash register sessions on PostgreSQL through Dapper, and serves session
 * and journal listings. A session is opened with an optional float moved from the safe. It is
 * counted and closed, either at once or through a pending_close step that a separate approval
 * finishes. While it is open, cash can be dropped to the safe. Each write runs in one transaction
 * that locks the session row or a lock key and posts money through the treasury movement service.
 * The resulting snapshot is read afterwards on a fresh connection, so callers see committed state.
 * Sessions numbered CASH-LEGACY are skipped by every listing and by current-session lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Api.Treasury;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Payments;
using Npgsql;

namespace GarviLio.Pro.Api.Cash;

/// <summary>
/// Holds no per-request state beyond the injected database factory and treasury service, so one
/// instance can serve concurrent calls; each method opens and disposes its own connection.
/// </summary>
public sealed class CashSessionService
{
    /// <summary>
    /// Paging definition for journal entries: Id is the key column and EntryDate the single default
    /// sort, used by GetEntriesPageAsync together with EntriesSql.
    /// </summary>
    private static readonly GridReadDefinition<CashJournalEntryListItem> EntriesDefinition = new(
        nameof(CashJournalEntryListItem.Id),
        [new GridSort(nameof(CashJournalEntryListItem.EntryDate), true)],
        null,
        null,
        null);

    /// <summary>
    /// Paging definition for session lists: SessionId is the key and OpenedAt the single default
    /// sort, used by ListSessionsPageAsync together with SessionsSql.
    /// </summary>
    private static readonly GridReadDefinition<CashSessionListItem> SessionsDefinition = new(
        nameof(CashSessionListItem.SessionId),
        [new GridSort(nameof(CashSessionListItem.OpenedAt), true)],
        null,
        null,
        null);

    /// <summary>
    /// Base query for paged journal reads with no ORDER BY or LIMIT of its own; those come from
    /// GridPageSql and EntriesDefinition. Blank account codes become NULL so concat_ws drops them:
    /// source "SAFE" with no destination gives "SAFE", and both present gives "SAFE -&gt; REG1".
    /// The counterparty is the sales order customer, else the purchase order supplier, with empty
    /// names treated as missing.
    /// </summary>
    private const string EntriesSql = """
SELECT cje.id AS Id,
       cje.cash_session_id AS CashSessionId,
       cje.entry_date AS EntryDate,
       cje.entry_type AS EntryType,
       cje.amount AS Amount,
       src.code AS SourceAccountCode,
       dst.code AS DestinationAccountCode,
       concat_ws(' -> ', NULLIF(btrim(src.code), ''), NULLIF(btrim(dst.code), '')) AS Account,
       cje.payment_method AS PaymentMethod,
       cje.source_document_id AS SourceDocumentId,
       d.official_number AS DocumentNumber,
       d.document_type_code AS DocumentTypeCode,
       COALESCE(NULLIF(so.customer_name, ''), NULLIF(po.supplier_name, '')) AS CounterpartyName,
       cje.notes AS Notes,
       u.username AS CreatedByUsername
FROM cash_journal_entries cje
LEFT JOIN treasury_movements tm ON tm.id = cje.treasury_movement_id
LEFT JOIN treasury_accounts src ON src.id = tm.source_account_id
LEFT JOIN treasury_accounts dst ON dst.id = tm.destination_account_id
LEFT JOIN documents d ON d.id = cje.source_document_id
LEFT JOIN sales_orders so ON so.document_id = d.id
LEFT JOIN purchase_orders po ON po.document_id = d.id
LEFT JOIN users u ON u.id = cje.created_by_user_id
WHERE cje.cash_session_id = @SessionId
""";

    /// <summary>
    /// Picks a session when the caller gives none: open sessions first, then pending_close, then
    /// any other status. Within a status the latest opened_at wins, and id DESC breaks ties.
    /// Returns NULL when no non-legacy session exists.
    /// </summary>
    private const string LatestSessionSql = """
SELECT id
FROM cash_sessions
WHERE session_number <> 'CASH-LEGACY'
ORDER BY CASE WHEN status = 'open' THEN 0 WHEN status = 'pending_close' THEN 1 ELSE 2 END,
         opened_at DESC,
         id DESC
LIMIT 1
""";

    /// <summary>
    /// Unordered session list query shared with paging; every filter is skipped when its parameter
    /// is NULL. The date range runs against the first non-null of closed_at, counted_at and
    /// opened_at. It is half-open: From is inclusive and To is exclusive. The query ends without a
    /// newline, which lets ListSessionsPageAsync append one more condition.
    /// </summary>
    private const string SessionsSql = """
SELECT cs.id AS SessionId,
       cs.session_number AS SessionNumber,
       cs.status AS Status,
       cs.treasury_account_id AS TreasuryAccountId,
       ta.code AS TreasuryAccountCode,
       ta.name AS TreasuryAccountName,
       cs.opened_at AS OpenedAt,
       cs.counted_at AS CountedAt,
       cs.closed_at AS ClosedAt,
       cs.opening_amount AS OpeningAmount,
       cs.counted_amount AS CountedAmount,
       cs.theoretical_amount AS TheoreticalAmount,
       cs.difference_amount AS DifferenceAmount,
       assigned.username AS AssignedUsername,
       opened.username AS OpenedByUsername,
       counted.username AS CountedByUsername,
       closed.username AS ClosedByUsername
FROM cash_sessions cs
JOIN treasury_accounts ta ON ta.id = cs.treasury_account_id
LEFT JOIN users assigned ON assigned.id = cs.assigned_user_id
LEFT JOIN users opened ON opened.id = cs.opened_by_user_id
LEFT JOIN users counted ON counted.id = cs.counted_by_user_id
LEFT JOIN users closed ON closed.id = cs.closed_by_user_id
WHERE cs.session_number <> 'CASH-LEGACY'
  AND (@Status IS NULL OR cs.status = @Status)
  AND (@TreasuryAccountId IS NULL OR cs.treasury_account_id = @TreasuryAccountId)
  AND (@AssignedUserId IS NULL OR cs.assigned_user_id = @AssignedUserId)
  AND (@From IS NULL OR COALESCE(cs.closed_at, cs.counted_at, cs.opened_at) >= @From)
  AND (@To IS NULL OR COALESCE(cs.closed_at, cs.counted_at, cs.opened_at) < @To)
""";
    /// <summary>
    /// Connection factory; each public method opens its own connection from it.
    /// </summary>
    private readonly Db _db;
    /// <summary>
    /// Resolves default accounts and register codes, and posts every money movement this service
    /// makes.
    /// </summary>
    private readonly TreasuryMovementService _treasury;

    public CashSessionService(Db db, TreasuryMovementService treasury)
    {
        _db = db;
        _treasury = treasury;
    }

    /// <summary>
    /// Returns the preferred session, optionally within one treasury account. Ordering is the same
    /// as LatestSessionSql: open beats pending_close, which beats closed, then the newest
    /// opened_at. Returns null when nothing matches.
    /// </summary>
    public async Task<CashSessionSnapshot?> GetCurrentAsync(long? treasuryAccountId = null)
    {
        await using NpgsqlConnection connection = _db.Open();
        long? sessionId = await connection.ExecuteScalarAsync<long?>(
            """
            SELECT id
            FROM cash_sessions
            WHERE session_number <> 'CASH-LEGACY'
              AND (@TreasuryAccountId IS NULL OR treasury_account_id = @TreasuryAccountId)
            ORDER BY CASE WHEN status = 'open' THEN 0 WHEN status = 'pending_close' THEN 1 ELSE 2 END,
                     opened_at DESC,
                     id DESC
            LIMIT 1
            """,
            new { TreasuryAccountId = treasuryAccountId });

        // Reuses the same connection for the snapshot read; no transaction is involved.
        return sessionId.HasValue ? await GetSnapshotAsync(connection, sessionId.Value) : null;
    }

    /// <summary>
    /// Sums the balances of all active register_cash accounts across every treasury movement, not
    /// only movements of open sessions. Money arriving at an account counts positive and money
    /// leaving counts negative. A movement of 50 into a register and a later 20 out of it give 30.
    /// </summary>
    public async Task<decimal> GetDashboardCashBalanceAsync()
    {
        await using NpgsqlConnection connection = _db.Open();
        // The LEFT JOIN yields NULL amounts for accounts with no movements; SUM skips them, and
        // COALESCE turns the all-empty case into 0.
        return await connection.ExecuteScalarAsync<decimal>(
            """
            WITH register_movements AS (
                SELECT destination_account_id AS account_id,
                       amount
                FROM treasury_movements
                WHERE destination_account_id IS NOT NULL
                UNION ALL
                SELECT source_account_id AS account_id,
                       -amount
                FROM treasury_movements
                WHERE source_account_id IS NOT NULL
            )
            SELECT COALESCE(SUM(rm.amount), 0)::numeric(18, 2)
            FROM treasury_accounts ta
            LEFT JOIN register_movements rm ON rm.account_id = ta.id
            WHERE ta.account_type = 'register_cash'
              AND ta.is_active = TRUE
            """);
    }

    /// <summary>
    /// Opens a new session on the requested register account, or on the default register_cash
    /// account, and fails with cash_session_already_open when that account already has an open or
    /// pending_close session. The optional opening float is posted in the same transaction, so the
    /// session row and its float commit or roll back together.
    /// </summary>
    public async Task<CashSessionSnapshot> OpenAsync(OpenCashSessionRequest request, long? userId)
    {
        // Validation happens before any connection opens; a negative amount after rounding throws
        // invalid_cash_amount.
        decimal openingAmount = NormalizeNonNegative(request.OpeningAmount);
        // Stores times in UTC, for example 10:00+02:00 becomes 08:00+00:00. A missing time
        // defaults to now.
        DateTimeOffset openedAt = NormalizeUtc(request.OpenedAt ?? DateTimeOffset.UtcNow);
        await using NpgsqlConnection connection = _db.Open();
        await using NpgsqlTransaction transaction = await connection.BeginTransactionAsync();
        // Transaction-scoped advisory lock, released on commit or rollback. It makes concurrent
        // OpenAsync calls run one at a time, so two callers cannot both pass the already-open
        // check below before either inserts.
        await connection.ExecuteAsync("SELECT pg_advisory_xact_lock(920001)", transaction: transaction);

        // The register code is read inside the transaction and copied onto the session row.
        long treasuryAccountId = request.TreasuryAccountId ?? await _treasury.GetDefaultAccountIdAsync(connection, transaction, "register_cash");
        string registerCode = await _treasury.GetAccountRegisterCodeAsync(connection, transaction, treasuryAccountId);
        // Any open or pending_close session on the account blocks a new one, so a session must be
        // fully closed before the register reopens.
        long? openSessionId = await connection.ExecuteScalarAsync<long?>(
            """
            SELECT id
            FROM cash_sessions
            WHERE treasury_account_id = @TreasuryAccountId
              AND status IN ('open', 'pending_close')
            LIMIT 1
            FOR UPDATE
            """,
            new { TreasuryAccountId = treasuryAccountId },
            transaction);
        if (openSessionId.HasValue)
        {
            throw new InvalidOperationException("cash_session_already_open");
        }

        // Session numbers look like 'CS/' plus the four-digit year of the database clock, '/', and
        // the next cash_session_seq value left-padded to six digits; sequence value 42 gives the
        // suffix 000042. The assigned user falls back to the calling user when the request names
        // none.
        long sessionId = await connection.ExecuteScalarAsync<long>(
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
                @OpenedAt,
                @TreasuryAccountId,
                @RegisterCode,
                @AssignedUserId,
                @OpeningAmount,
                @UserId,
                @Notes
            )
            RETURNING id
            """,
            new
            {
                OpenedAt = openedAt,
                TreasuryAccountId = treasuryAccountId,
                RegisterCode = registerCode,
                AssignedUserId = request.AssignedUserId ?? userId,
                OpeningAmount = openingAmount,
                UserId = userId,
                Notes = NormalizeText(request.Notes)
            },
            transaction);

        // A zero float posts no movement; the session then starts with nothing moved into the
        // register.
        if (openingAmount > 0m)
        {
            // The float always comes from the default safe account and goes into this session's
            // register account.
            long safeAccountId = await _treasury.GetDefaultAccountIdAsync(connection, transaction, "safe");
            // The idempotency key is tied to the new session id, so it is unique for each
            // session's opening float.
            await _treasury.PostAsync(connection, transaction, new TreasuryMovementCommand(
                MovementKind: "opening_float",
                MovementDate: openedAt,
                SourceAccountId: safeAccountId,
                DestinationAccountId: treasuryAccountId,
                Amount: openingAmount,
                CashSessionId: sessionId,
                SourceDocumentId: null,
                CustomerMoneyMovementId: null,
                SupplierMoneyMovementId: null,
                IdempotencyKey: $"cash_session_opening:{sessionId}",
                Notes: request.Notes,
                CreatedByUserId: userId,
                ApprovedByUserId: userId));
        }

        // The snapshot is read only after commit and on a new connection, so it reflects committed
        // data including the float.
        await transaction.CommitAsync();
        return await GetRequiredAsync(sessionId);
    }

    /// <summary>
    /// Records a count for an open session. The theoretical amount is the net of movements tagged
    /// with this session that touch its register account, and the difference is counted minus
    /// theoretical. With finalClose the session becomes closed at the count time. Otherwise it
    /// becomes pending_close and waits for ApproveCloseAsync.
    /// </summary>
    public async Task<CashSessionSnapshot> CloseAsync(long sessionId, CloseCashSessionRequest request, long? userId, bool finalClose)
    {
        // Counted amounts may be zero but not negative after rounding.
        decimal countedAmount = NormalizeNonNegative(request.CountedAmount);
        DateTimeOffset countedAt = NormalizeUtc(request.CountedAt ?? DateTimeOffset.UtcNow);
        await using NpgsqlConnection connection = _db.Open();
        await using NpgsqlTransaction transaction = await connection.BeginTransactionAsync();
        // FOR UPDATE locks the session row until commit, so a concurrent close or safe drop on the
        // same session waits rather than interleaving.
        CashSessionCloseRow? session = await connection.QuerySingleOrDefaultAsync<CashSessionCloseRow>(
            """
            SELECT id AS Id,
                   treasury_account_id AS TreasuryAccountId,
                   status AS Status
            FROM cash_sessions
            WHERE id = @SessionId
            FOR UPDATE
            """,
            new { SessionId = sessionId },
            transaction);
        if (session is null)
        {
            throw new InvalidOperationException("cash_session_not_found");
        }

        // Only open sessions can be counted; a pending_close session cannot be recounted here and
        // throws cash_session_not_open.
        if (session.Status != "open")
        {
            throw new InvalidOperationException("cash_session_not_open");
        }

        // Net for the register account within this session: inflows add and outflows subtract. A
        // 100 float in, a 50 sale in and a 30 safe drop out give 120.00. With no matching
        // movements the result is 0.
        decimal theoreticalAmount = await connection.ExecuteScalarAsync<decimal>(
            """
            SELECT COALESCE(SUM(CASE
                       WHEN destination_account_id = @TreasuryAccountId THEN amount
                       WHEN source_account_id = @TreasuryAccountId THEN -amount
                       ELSE 0
                   END), 0)::numeric(18, 2)
            FROM treasury_movements
            WHERE cash_session_id = @SessionId
              AND (source_account_id = @TreasuryAccountId OR destination_account_id = @TreasuryAccountId)
            """,
            new { SessionId = sessionId, session.TreasuryAccountId },
            transaction);
        // Positive means surplus and negative means shortage: counted 115.00 against theoretical
        // 120.00 gives -5.00.
        decimal difference = PaymentAmounts.Round(countedAmount - theoreticalAmount);
        // On a pending close, closed_at and closed_by_user_id keep their current values through
        // the CASE expressions. The count fields and close_notes are overwritten either way.
        await connection.ExecuteAsync(
            """
            UPDATE cash_sessions
            SET status = @Status,
                closed_at = CASE WHEN @FinalClose THEN @CountedAt ELSE closed_at END,
                counted_amount = @CountedAmount,
                counted_by_user_id = @UserId,
                counted_at = @CountedAt,
                theoretical_amount = @TheoreticalAmount,
                difference_amount = @DifferenceAmount,
                closed_by_user_id = CASE WHEN @FinalClose THEN @UserId ELSE closed_by_user_id END,
                close_notes = @Notes,
                updated_at = now()
            WHERE id = @SessionId
            """,
            new
            {
                SessionId = sessionId,
                Status = finalClose ? "closed" : "pending_close",
                FinalClose = finalClose,
                CountedAmount = countedAmount,
                CountedAt = countedAt,
                TheoreticalAmount = theoreticalAmount,
                DifferenceAmount = difference,
                UserId = userId,
                Notes = NormalizeText(request.Notes)
            },
            transaction);

        await transaction.CommitAsync();
        return await GetRequiredAsync(sessionId);
    }

    /// <summary>
    /// Finalizes a pending_close session in a single conditional update. A missing session, a wrong
    /// status and missing count figures all show up as zero affected rows and the same error.
    /// </summary>
    public async Task<CashSessionSnapshot> ApproveCloseAsync(long sessionId, long? userId)
    {
        await using NpgsqlConnection connection = _db.Open();
        await using NpgsqlTransaction transaction = await connection.BeginTransactionAsync();
        // closed_at takes the database clock at approval time, not the counted_at recorded by
        // CloseAsync.
        int rows = await connection.ExecuteAsync(
            """
            UPDATE cash_sessions
            SET status = 'closed',
                closed_at = now(),
                closed_by_user_id = @UserId,
                updated_at = now()
            WHERE id = @SessionId
              AND status = 'pending_close'
              AND counted_amount IS NOT NULL
              AND theoretical_amount IS NOT NULL
              AND difference_amount IS NOT NULL
            """,
            new { SessionId = sessionId, UserId = userId },
            transaction);
        // The row count is the only check here; no separate read precedes the update.
        if (rows == 0)
        {
            throw new InvalidOperationException("cash_session_not_pending_close");
        }

        await transaction.CommitAsync();
        return await GetRequiredAsync(sessionId);
    }

    /// <summary>
    /// Moves a positive amount from an open session's register account to the default safe account,
    /// tagged with the session. Legacy sessions are treated as not found. Several drops per session
    /// are allowed.
    /// </summary>
    public async Task<CashSessionSnapshot> CollectToSafeAsync(long sessionId, CollectCashSessionRequest request, long? userId)
    {
        // Zero and negative amounts both throw invalid_cash_amount.
        decimal amount = NormalizePositive(request.Amount);
        DateTimeOffset collectedAt = NormalizeUtc(request.CollectedAt ?? DateTimeOffset.UtcNow);
        await using NpgsqlConnection connection = _db.Open();
        await using NpgsqlTransaction transaction = await connection.BeginTransactionAsync();
        // Locks the session row so the status check and the posting see a stable status until
        // commit.
        CashSessionCloseRow? session = await connection.QuerySingleOrDefaultAsync<CashSessionCloseRow>(
            """
            SELECT id AS Id,
                   treasury_account_id AS TreasuryAccountId,
                   status AS Status
            FROM cash_sessions
            WHERE id = @SessionId
              AND session_number <> 'CASH-LEGACY'
            FOR UPDATE
            """,
            new { SessionId = sessionId },
            transaction);
        if (session is null)
        {
            throw new InvalidOperationException("cash_session_not_found");
        }

        if (session.Status != "open")
        {
            throw new InvalidOperationException("cash_session_not_open");
        }

        // The safe account is looked up inside the transaction, as in OpenAsync, where the float
        // moves the other way.
        long safeAccountId = await _treasury.GetDefaultAccountIdAsync(connection, transaction, "safe");
        // The idempotency key combines the session id, the round-trip formatted collection time
        // and the amount. Two drops therefore get different keys whenever their time or amount
        // differ.
        await _treasury.PostAsync(connection, transaction, new TreasuryMovementCommand(
            MovementKind: "safe_drop",
            MovementDate: collectedAt,
            SourceAccountId: session.TreasuryAccountId,
            DestinationAccountId: safeAccountId,
            Amount: amount,
            CashSessionId: sessionId,
            SourceDocumentId: null,
            CustomerMoneyMovementId: null,
            SupplierMoneyMovementId: null,
            IdempotencyKey: $"cash_session_safe_drop:{sessionId}:{collectedAt:O}:{amount}",
            Notes: request.Notes,
            CreatedByUserId: userId,
            ApprovedByUserId: userId));
        await transaction.CommitAsync();
        return await GetRequiredAsync(sessionId);
    }

    /// <summary>
    /// Used after each write commits. A session that cannot be read back throws
    /// cash_session_not_found instead of returning null.
    /// </summary>
    private async Task<CashSessionSnapshot> GetRequiredAsync(long sessionId)
    {
        await using NpgsqlConnection connection = _db.Open();
        return await GetSnapshotAsync(connection, sessionId)
               ?? throw new InvalidOperationException("cash_session_not_found");
    }

    /// <summary>
    /// Builds the full snapshot of one session: totals in and out of its register account over
    /// movements tagged with the session, plus account and user names. Returns null when the id
    /// does not exist.
    /// </summary>
    private static async Task<CashSessionSnapshot?> GetSnapshotAsync(NpgsqlConnection connection, long sessionId)
    {
        // For closed or pending_close sessions the theoretical amount is the stored value captured
        // at counting. Open sessions get the live net. Later movements therefore do not change a
        // counted session's figure unless the stored value is NULL.
        return await connection.QuerySingleOrDefaultAsync<CashSessionSnapshot>(
            """
            WITH totals AS (
                SELECT cs.id AS cash_session_id,
                       COALESCE(SUM(tm.amount) FILTER (WHERE tm.destination_account_id = cs.treasury_account_id), 0)::numeric(18, 2) AS TotalIn,
                       COALESCE(SUM(tm.amount) FILTER (WHERE tm.source_account_id = cs.treasury_account_id), 0)::numeric(18, 2) AS TotalOut,
                       COALESCE(SUM(CASE
                           WHEN tm.destination_account_id = cs.treasury_account_id THEN tm.amount
                           WHEN tm.source_account_id = cs.treasury_account_id THEN -tm.amount
                           ELSE 0
                       END), 0)::numeric(18, 2) AS MovementTotal
                FROM cash_sessions cs
                LEFT JOIN treasury_movements tm ON tm.cash_session_id = cs.id
                WHERE cs.id = @SessionId
                GROUP BY cs.id
            )
            SELECT cs.id AS SessionId,
                   cs.session_number AS SessionNumber,
                   cs.status AS Status,
                   cs.treasury_account_id AS TreasuryAccountId,
                   cs.register_code AS RegisterCode,
                   ta.code AS TreasuryAccountCode,
                   ta.name AS TreasuryAccountName,
                   cs.opened_at AS OpenedAt,
                   cs.closed_at AS ClosedAt,
                   cs.opening_amount AS OpeningAmount,
                   COALESCE(t.TotalIn, 0) AS TotalIn,
                   COALESCE(t.TotalOut, 0) AS TotalOut,
                   CASE
                       WHEN cs.status IN ('closed', 'pending_close') THEN COALESCE(cs.theoretical_amount, COALESCE(t.MovementTotal, 0))
                       ELSE COALESCE(t.MovementTotal, 0)::numeric(18, 2)
                   END AS TheoreticalAmount,
                   cs.counted_amount AS CountedAmount,
                   cs.difference_amount AS DifferenceAmount,
                   opened.username AS OpenedByUsername,
                   assigned.username AS AssignedUsername,
                   counted.username AS CountedByUsername,
                   closed.username AS ClosedByUsername,
                   cs.notes AS Notes,
                   cs.close_notes AS CloseNotes
            FROM cash_sessions cs
            JOIN treasury_accounts ta ON ta.id = cs.treasury_account_id
            LEFT JOIN totals t ON t.cash_session_id = cs.id
            LEFT JOIN users opened ON opened.id = cs.opened_by_user_id
            LEFT JOIN users assigned ON assigned.id = cs.assigned_user_id
            LEFT JOIN users counted ON counted.id = cs.counted_by_user_id
            LEFT JOIN users closed ON closed.id = cs.closed_by_user_id
            WHERE cs.id = @SessionId
            """,
            new { SessionId = sessionId });
    }

    /// <summary>
    /// Rounds through PaymentAmounts.Round first, so the sign check and the stored value both use
    /// the rounded amount.
    /// </summary>
    private static decimal NormalizeNonNegative(decimal amount)
    {
        decimal rounded = PaymentAmounts.Round(amount);
        if (rounded < 0m)
        {
            throw new InvalidOperationException("invalid_cash_amount");
        }

        return rounded;
    }

    /// <summary>
    /// Adds a zero check on top of NormalizeNonNegative; both failures use the same error code.
    /// </summary>
    private static decimal NormalizePositive(decimal amount)
    {
        decimal rounded = NormalizeNonNegative(amount);
        if (rounded <= 0m)
        {
            throw new InvalidOperationException("invalid_cash_amount");
        }

        return rounded;
    }

    /// <summary>
    /// Whitespace-only or null text becomes null; any other text is trimmed before storing.
    /// </summary>
    private static string? NormalizeText(string? text)
    {
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    /// <summary>
    /// Values already at offset zero are returned unchanged; any other offset is converted to the
    /// same instant in UTC.
    /// </summary>
    private static DateTimeOffset NormalizeUtc(DateTimeOffset value)
    {
        return value.Offset == TimeSpan.Zero ? value : value.ToUniversalTime();
    }

    /// <summary>
    /// Keeps null filters as null so the SQL skips that condition.
    /// </summary>
    private static DateTimeOffset? NormalizeUtcOrNull(DateTimeOffset? value)
    {
        return value.HasValue ? NormalizeUtc(value.Value) : null;
    }

    /// <summary>
    /// Accepts case and surrounding whitespace variants of the three known statuses: " Open "
    /// becomes "open". Blank means no filter, and any other value throws
    /// cash_session_status_invalid.
    /// </summary>
    private static string? NormalizeStatus(string? status)
    {
        if (string.IsNullOrWhiteSpace(status))
        {
            return null;
        }

        string normalized = status.Trim().ToLowerInvariant();
        if (normalized is not ("open" or "pending_close" or "closed"))
        {
            throw new InvalidOperationException("cash_session_status_invalid");
        }

        return normalized;
    }

    /// <summary>
    /// Returns up to the limit of journal entries for the given or preferred session, newest entry
    /// date first, with Id DESC breaking ties. When no session can be resolved it returns an empty
    /// list.
    /// </summary>
    public async Task<IReadOnlyCollection<CashJournalEntryListItem>> GetEntriesAsync(long? sessionId, int? limit)
    {
        await using NpgsqlConnection connection = _db.Open();
        // An explicit session id is used as given without checking it exists; a nonexistent id
        // simply yields no rows.
        long? resolvedSessionId = await ResolveEntriesSessionAsync(connection, sessionId);
        if (!resolvedSessionId.HasValue)
        {
            return Array.Empty<CashJournalEntryListItem>();
        }

        // A missing limit defaults to 300 and values are kept between 1 and 1000: 0 becomes 1 and
        // 5000 becomes 1000.
        int normalizedLimit = Math.Clamp(limit ?? 300, 1, 1000);
        IEnumerable<CashJournalEntryListItem> entries = await connection.QueryAsync<CashJournalEntryListItem>(
            """
            SELECT cje.id AS Id,
                   cje.cash_session_id AS CashSessionId,
                   cje.entry_date AS EntryDate,
                   cje.entry_type AS EntryType,
                   cje.amount AS Amount,
                   src.code AS SourceAccountCode,
                   dst.code AS DestinationAccountCode,
                   concat_ws(' -> ', NULLIF(btrim(src.code), ''), NULLIF(btrim(dst.code), '')) AS Account,
                   cje.payment_method AS PaymentMethod,
                   cje.source_document_id AS SourceDocumentId,
                   d.official_number AS DocumentNumber,
                   d.document_type_code AS DocumentTypeCode,
                   COALESCE(NULLIF(so.customer_name, ''), NULLIF(po.supplier_name, '')) AS CounterpartyName,
                   cje.notes AS Notes,
                   u.username AS CreatedByUsername
            FROM cash_journal_entries cje
            LEFT JOIN treasury_movements tm ON tm.id = cje.treasury_movement_id
            LEFT JOIN treasury_accounts src ON src.id = tm.source_account_id
            LEFT JOIN treasury_accounts dst ON dst.id = tm.destination_account_id
            LEFT JOIN documents d ON d.id = cje.source_document_id
            LEFT JOIN sales_orders so ON so.document_id = d.id
            LEFT JOIN purchase_orders po ON po.document_id = d.id
            LEFT JOIN users u ON u.id = cje.created_by_user_id
            WHERE cje.cash_session_id = @SessionId
            ORDER BY EntryDate DESC, Id DESC LIMIT @Limit
            """,
            new { SessionId = resolvedSessionId.Value, Limit = normalizedLimit });
        // AsList hands back the Dapper result as a list without a further copy when it already is
        // one.
        return entries.AsList();
    }

    /// <summary>
    /// Paged version of GetEntriesAsync; ordering, filtering and limits come from the grid query
    /// and EntriesDefinition instead of fixed values.
    /// </summary>
    public async Task<ReadPage<CashJournalEntryListItem>> GetEntriesPageAsync(
        long? sessionId,
        GridReadQuery query,
        CancellationToken cancellationToken = default)
    {
        await using NpgsqlConnection connection = _db.Open();
        long? resolvedSessionId = await ResolveEntriesSessionAsync(connection, sessionId, cancellationToken);
        if (!resolvedSessionId.HasValue)
        {
            return new ReadPage<CashJournalEntryListItem>(Array.Empty<CashJournalEntryListItem>(), null);
        }

        // EntriesSql carries only the session filter; GridPageSql applies the grid query to it.
        return await GridPageSql.ReadAsync<CashJournalEntryListItem>(
            connection,
            EntriesSql,
            new { SessionId = resolvedSessionId.Value },
            query,
            EntriesDefinition,
            cancellationToken);
    }

    /// <summary>
    /// Avoids a database round trip when the caller supplies an id. Otherwise it runs
    /// LatestSessionSql, which ignores the treasury account and returns null when there are no
    /// sessions.
    /// </summary>
    private static Task<long?> ResolveEntriesSessionAsync(
        NpgsqlConnection connection,
        long? sessionId,
        CancellationToken cancellationToken = default)
    {
        return sessionId.HasValue
            ? Task.FromResult<long?>(sessionId)
            : connection.ExecuteScalarAsync<long?>(new CommandDefinition(LatestSessionSql, cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Lists non-legacy sessions with optional filters, newest opened first, with SessionId DESC
    /// breaking ties. An invalid status throws before any connection is opened.
    /// </summary>
    public async Task<IReadOnlyCollection<CashSessionListItem>> ListSessionsAsync(
        string? status,
        long? treasuryAccountId,
        long? assignedUserId,
        DateTimeOffset? from,
        DateTimeOffset? to,
        int? limit)
    {
        // A missing limit defaults to 200, and the result is kept between 1 and 1000.
        int normalizedLimit = Math.Clamp(limit ?? 200, 1, 1000);
        string? normalizedStatus = NormalizeStatus(status);
        DateTimeOffset? normalizedFrom = NormalizeUtcOrNull(from);
        DateTimeOffset? normalizedTo = NormalizeUtcOrNull(to);

        await using NpgsqlConnection connection = _db.Open();
        // Same filters as SessionsSql, with a fixed order and limit added.
        IEnumerable<CashSessionListItem> items = await connection.QueryAsync<CashSessionListItem>(
            """
            SELECT cs.id AS SessionId,
                   cs.session_number AS SessionNumber,
                   cs.status AS Status,
                   cs.treasury_account_id AS TreasuryAccountId,
                   ta.code AS TreasuryAccountCode,
                   ta.name AS TreasuryAccountName,
                   cs.opened_at AS OpenedAt,
                   cs.counted_at AS CountedAt,
                   cs.closed_at AS ClosedAt,
                   cs.opening_amount AS OpeningAmount,
                   cs.counted_amount AS CountedAmount,
                   cs.theoretical_amount AS TheoreticalAmount,
                   cs.difference_amount AS DifferenceAmount,
                   assigned.username AS AssignedUsername,
                   opened.username AS OpenedByUsername,
                   counted.username AS CountedByUsername,
                   closed.username AS ClosedByUsername
            FROM cash_sessions cs
            JOIN treasury_accounts ta ON ta.id = cs.treasury_account_id
            LEFT JOIN users assigned ON assigned.id = cs.assigned_user_id
            LEFT JOIN users opened ON opened.id = cs.opened_by_user_id
            LEFT JOIN users counted ON counted.id = cs.counted_by_user_id
            LEFT JOIN users closed ON closed.id = cs.closed_by_user_id
            WHERE cs.session_number <> 'CASH-LEGACY'
              AND (@Status IS NULL OR cs.status = @Status)
              AND (@TreasuryAccountId IS NULL OR cs.treasury_account_id = @TreasuryAccountId)
              AND (@AssignedUserId IS NULL OR cs.assigned_user_id = @AssignedUserId)
              AND (@From IS NULL OR COALESCE(cs.closed_at, cs.counted_at, cs.opened_at) >= @From)
              AND (@To IS NULL OR COALESCE(cs.closed_at, cs.counted_at, cs.opened_at) < @To)
            ORDER BY OpenedAt DESC, SessionId DESC LIMIT @Limit
            """,
            new
            {
                Status = normalizedStatus,
                TreasuryAccountId = treasuryAccountId,
                AssignedUserId = assignedUserId,
                From = normalizedFrom,
                To = normalizedTo,
                Limit = normalizedLimit
            });
        return items.AsList();
    }

    /// <summary>
    /// Paged session listing. activeOnly restricts results to open and pending_close sessions on
    /// top of the other filters; a status filter naming closed then matches nothing.
    /// </summary>
    public async Task<ReadPage<CashSessionListItem>> ListSessionsPageAsync(
        string? status,
        long? treasuryAccountId,
        long? assignedUserId,
        DateTimeOffset? from,
        DateTimeOffset? to,
        GridReadQuery query,
        CancellationToken cancellationToken = default,
        bool activeOnly = false)
    {
        await using NpgsqlConnection connection = _db.Open();
        var parameters = new
        {
            Status = NormalizeStatus(status),
            TreasuryAccountId = treasuryAccountId,
            AssignedUserId = assignedUserId,
            From = NormalizeUtcOrNull(from),
            To = NormalizeUtcOrNull(to)
        };
        // The leading newline separates the added condition from the last line of SessionsSql,
        // since the constant has no trailing newline.
        string sql = SessionsSql + (activeOnly
            ? "\nAND cs.status IN ('open', 'pending_close')"
            : string.Empty);
        return await GridPageSql.ReadAsync<CashSessionListItem>(
            connection,
            sql,
            parameters,
            query,
            SessionsDefinition,
            cancellationToken);
    }

    /// <summary>
    /// Row locked by CloseAsync and CollectToSafeAsync. Status defaults to an empty string, so the
    /// "open" checks reject a missing value instead of hitting null.
    /// </summary>
    private sealed class CashSessionCloseRow
    {
        public long Id { get; set; }
        public long TreasuryAccountId { get; set; }
        public string Status { get; set; } = "";
    }
}
