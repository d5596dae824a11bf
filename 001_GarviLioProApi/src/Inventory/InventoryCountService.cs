/*
 * Runs stock-count sessions in PostgreSQL through Dapper, with one transaction per operation. A
 * session is opened as 'counting', filled in by line quantities and IMEI scans, submitted to
 * 'review', and then either validated, which hands the counted results to
 * InventoryMutationService, or cancelled. Each write first takes a row lock on the session and
 * checks its status before it changes anything. Every public write then re-reads the session
 * through GetAsync, which takes a RepeatableRead snapshot of the header, a keyset page of lines
 * and serials, and the summary. The grid methods read the same lines and serials through
 * GridPageSql.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Npgsql;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Core.Lists;

namespace GarviLio.Pro.Api.Inventory;

/// <summary>
/// Has no state of its own beyond the injected Db, so every call opens a new connection and nothing
/// carries over between calls.
/// </summary>
public sealed class InventoryCountService
{
    private readonly Db _db;
    /// <summary>
    /// Session lists use Id as the key and sort on CreatedAt with Id as the tie-breaker, so rows
    /// that share a timestamp still come out in a stable order.
    /// </summary>
    private static readonly GridReadDefinition<CountSessionListItem> CountSessionsDefinition = new(
        "Id", new[] { new GridSort("CreatedAt", true), new GridSort("Id", true) });
    /// <summary>
    /// Lines and serials use their own ids as both the key and the only sort column, which matches
    /// the keyset paging in GetAsync.
    /// </summary>
    private static readonly GridReadDefinition<CountLineItem> CountLinesDefinition = new("LineId", new[] { new GridSort("LineId", false) });
    private static readonly GridReadDefinition<CountSerialItem> CountSerialsDefinition = new("Id", new[] { new GridSort("Id", false) });
    /// <summary>
    /// Hides SystemQuantity while a blind session is still 'counting', so counters cannot see the
    /// expected figure. The lateral subquery computes the variance once and VarianceValue reuses
    /// it. The variance prefers the recount and stays null until the line is counted or while it is
    /// blind. Example: system 9, counted 10, recount 12, unit cost 2.50 gives variance 3 and
    /// VarianceValue 7.50.
    /// </summary>
    private const string CountLinesSql = """
        SELECT l.id AS LineId, l.product_id AS ProductId, p.sku AS ProductSku, p.name AS ProductName,
               p.unit_code AS UnitCode, p.tracking_mode AS TrackingMode, l.lot_id AS LotId, lt.lot_code AS LotCode,
               CASE WHEN s.blind_count AND s.status = 'counting' THEN NULL::numeric ELSE l.system_quantity END AS SystemQuantity,
               l.counted_quantity AS CountedQuantity, l.recount_quantity AS RecountQuantity,
               l.recount_required AS RecountRequired, l.unit_cost AS UnitCost,
               calculated.variance AS Variance, calculated.variance * l.unit_cost AS VarianceValue,
               l.counted_quantity IS NOT NULL AS Counted
        FROM inventory_count_lines l
        JOIN inventory_count_sessions s ON s.id = l.session_id
        JOIN products p ON p.id = l.product_id
        LEFT JOIN inventory_lots lt ON lt.id = l.lot_id
        CROSS JOIN LATERAL (
            SELECT CASE WHEN l.counted_quantity IS NOT NULL AND NOT (s.blind_count AND s.status = 'counting')
                THEN COALESCE(l.recount_quantity, l.counted_quantity) - l.system_quantity ELSE NULL::numeric END AS variance
        ) calculated
        WHERE l.session_id = @Id
        """;

    /// <summary>
    /// Joins products and lots with LEFT JOIN because serial rows inserted for unknown IMEIs carry
    /// no product_id and no lot_id, and those rows must still appear.
    /// </summary>
    private const string CountSerialsSql = """
        SELECT c.id AS Id,
               c.product_id AS ProductId,
               p.sku AS ProductSku,
               p.name AS ProductName,
               c.imei AS Imei,
               c.lot_id AS LotId,
               lot.lot_code AS LotCode,
               c.expected AS Expected,
               c.scanned AS Scanned,
               c.anomaly AS Anomaly,
               c.unit_cost AS UnitCost
        FROM inventory_count_serials c
        LEFT JOIN products p ON p.id = c.product_id
        LEFT JOIN inventory_lots lot ON lot.id = c.lot_id
        WHERE c.session_id = @Id
        """;

    private const string CountSessionsSql = """
        SELECT s.id AS Id,
               s.reference AS Reference,
               s.scope_kind AS ScopeKind,
               s.scope_category AS ScopeCategory,
               s.status AS Status,
               s.blind_count AS BlindCount,
               s.validation_mode AS ValidationMode,
               (SELECT COUNT(*) FROM inventory_count_lines l WHERE l.session_id = s.id) AS LineCount,
               (SELECT COUNT(*) FROM inventory_count_serials c WHERE c.session_id = s.id) AS SerialCount,
               u.username AS CreatedByUsername,
               s.created_at AS CreatedAt,
               s.counted_at AS CountedAt,
               s.validated_at AS ValidatedAt
        FROM inventory_count_sessions s
        LEFT JOIN users u ON u.id = s.created_by_user_id
        WHERE (@Status IS NULL OR s.status = @Status)
        """;

    public InventoryCountService(Db db) => _db = db;

    /// <summary>
    /// Rejects bad scope input before opening a connection. A null scope kind becomes "full".
    /// ProductIds are reduced to distinct positive ids, so a selection made only of zeros or
    /// negatives fails with scope_selection_required.
    /// </summary>
    public async Task<CountSessionDetail> OpenAsync(OpenCountSessionRequest request, long? userId)
    {
        var scopeKind = (request.ScopeKind ?? "full").Trim().ToLowerInvariant();
        if (scopeKind is not ("full" or "category" or "selection")) throw new InvalidOperationException("invalid_scope_kind");
        var scopeCategory = string.IsNullOrWhiteSpace(request.ScopeCategory) ? null : request.ScopeCategory.Trim();
        if (scopeKind == "category" && scopeCategory is null) throw new InvalidOperationException("scope_category_required");
        var productIds = request.ProductIds?.Where(id => id > 0).Distinct().ToArray() ?? [];
        if (scopeKind == "selection" && productIds.Length == 0) throw new InvalidOperationException("scope_selection_required");
        // Every step below runs in one transaction, so a failure in any capture step leaves no
        // session row behind; disposing the transaction without a commit rolls it back.
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        // Reads the single settings row keyed by TRUE. QuerySingleAsync throws if that row does
        // not exist, so opening a session depends on it being present.
        var settings = await connection.QuerySingleAsync<SettingsRow>("""
            SELECT variance_threshold_qty AS VarianceThresholdQty,
                   variance_threshold_value AS VarianceThresholdValue,
                   blind_count_default AS BlindCountDefault,
                   validation_mode_default AS ValidationModeDefault
            FROM inventory_count_settings
            WHERE id = TRUE
            """, transaction: transaction);
        // Values in the request override the stored defaults one by one. A null
        // VarianceThresholdValue passes the negative check, because a null nullable decimal is not
        // less than zero, and it is stored as null.
        var blindCount = request.BlindCount ?? settings.BlindCountDefault;
        var validationMode = (request.ValidationMode ?? settings.ValidationModeDefault).Trim().ToLowerInvariant();
        if (validationMode is not ("direct" or "approval")) throw new InvalidOperationException("invalid_validation_mode");
        var thresholdQty = request.VarianceThresholdQty ?? settings.VarianceThresholdQty;
        if (thresholdQty < 0) throw new InvalidOperationException("invalid_variance_threshold");
        var thresholdValue = request.VarianceThresholdValue ?? settings.VarianceThresholdValue;
        if (thresholdValue < 0) throw new InvalidOperationException("invalid_variance_threshold");
        // Every new session starts in 'counting'. Blank reference and notes are stored as null
        // rather than empty strings.
        var sessionId = await connection.ExecuteScalarAsync<long>("""
            INSERT INTO inventory_count_sessions (
                reference, scope_kind, scope_category, status, blind_count,
                validation_mode, variance_threshold_qty, variance_threshold_value,
                notes, created_by_user_id
            )
            VALUES (
                @Reference, @ScopeKind, @ScopeCategory, 'counting', @BlindCount,
                @ValidationMode, @ThresholdQty, @ThresholdValue,
                @Notes, @UserId
            )
            RETURNING id
            """, new
        {
            Reference = string.IsNullOrWhiteSpace(request.Reference) ? null : request.Reference.Trim(),
            ScopeKind = scopeKind,
            ScopeCategory = scopeCategory,
            BlindCount = blindCount,
            ValidationMode = validationMode,
            ThresholdQty = thresholdQty,
            ThresholdValue = thresholdValue,
            Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim(),
            UserId = userId
        }, transaction);
        // The order is fixed. The stock guard capture is the only call that receives the scope
        // arguments, and the calls after it take just the session id, working inside the same
        // transaction. EnsureCurrentAsync runs last, before the commit.
        await InventoryCountStockGuard.CaptureAsync(connection, transaction, sessionId, scopeKind, scopeCategory, productIds);
        await InventoryCountOrdinaryCosts.CaptureAsync(connection, transaction, sessionId);
        await InventoryCountLots.CaptureAsync(connection, transaction, sessionId);
        await InventoryCountSerialCosts.SnapshotAsync(connection, transaction, sessionId);
        await InventoryCountStockGuard.EnsureCurrentAsync(connection, transaction, sessionId);
        await transaction.CommitAsync();
        // Re-reads the session only after the commit, because GetAsync uses its own connection and
        // would not see uncommitted rows.
        return await GetAsync(sessionId);
    }

    /// <summary>
    /// Records a first count for a line, and only while the session is 'counting'. With
    /// gridResponse the caller gets the session header plus just the changed line. Otherwise it
    /// gets the full detail paged from linesAfterId and serialsAfterId.
    /// </summary>
    public async Task<CountSessionDetail> SaveLineAsync(long sessionId, long lineId, decimal countedQuantity, long? userId, long linesAfterId = 0, long serialsAfterId = 0, bool gridResponse = false)
    {
        if (countedQuantity < 0) throw new InvalidOperationException("invalid_count_quantity");
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        await EnsureStatusAsync(connection, transaction, sessionId, "counting");
        // Rounds to three decimals with decimal.Round's default to-even rule, so 2.34567 is stored
        // as 2.346 and 1.0005 as 1.000. Matching on both the line id and the session id makes a
        // line from another session count as not found.
        var affected = await connection.ExecuteAsync("""
            UPDATE inventory_count_lines
            SET counted_quantity = @Counted,
                counted_at = now(),
                counted_by_user_id = @UserId,
                updated_at = now()
            WHERE id = @LineId AND session_id = @SessionId
            """, new { Counted = decimal.Round(countedQuantity, 3), UserId = userId, LineId = lineId, SessionId = sessionId }, transaction);
        // Zero affected rows means the line id is not in this session. Throwing here before the
        // commit rolls back the status lock as well.
        if (affected == 0) throw new InvalidOperationException("count_line_not_found");
        await transaction.CommitAsync();
        return gridResponse
            ? await ReadChangedLineAsync(sessionId, lineId)
            : await GetAsync(sessionId, linesAfterId, serialsAfterId);
    }

    /// <summary>
    /// A recount is allowed in 'counting' or 'review'. It clears recount_required and leaves
    /// counted_quantity and counted_at as they were. Reads and validation then prefer the recount
    /// through COALESCE.
    /// </summary>
    public async Task<CountSessionDetail> RecountLineAsync(long sessionId, long lineId, decimal recountQuantity, long? userId)
    {
        if (recountQuantity < 0) throw new InvalidOperationException("invalid_count_quantity");
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        await EnsureStatusInAsync(connection, transaction, sessionId, "counting", "review");
        var affected = await connection.ExecuteAsync("""
            UPDATE inventory_count_lines
            SET recount_quantity = @Recount,
                recount_required = FALSE,
                counted_by_user_id = @UserId,
                updated_at = now()
            WHERE id = @LineId AND session_id = @SessionId
            """, new { Recount = decimal.Round(recountQuantity, 3), UserId = userId, LineId = lineId, SessionId = sessionId }, transaction);
        if (affected == 0) throw new InvalidOperationException("count_line_not_found");
        await transaction.CommitAsync();
        return await GetAsync(sessionId);
    }

    /// <summary>
    /// Trims the IMEI and rejects an empty one. A null IMEI is treated as empty.
    /// </summary>
    public async Task<CountSessionDetail> ScanSerialAsync(long sessionId, string imei, long? userId, long linesAfterId = 0, long serialsAfterId = 0, bool gridResponse = false)
    {
        var normalized = (imei ?? "").Trim();
        if (normalized.Length == 0) throw new InvalidOperationException("imei_required");
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        await EnsureStatusAsync(connection, transaction, sessionId, "counting");
        // Matches case-insensitively within this session, so rescanning the same IMEI in different
        // letter case hits the existing row.
        var existingId = await connection.QuerySingleOrDefaultAsync<long?>("""
            SELECT id FROM inventory_count_serials WHERE session_id = @SessionId AND lower(imei) = lower(@Imei)
            """, new { SessionId = sessionId, Imei = normalized }, transaction);
        // A serial already in the session, whether expected or added by an earlier scan, is only
        // marked scanned again, so repeated scans never create duplicate rows.
        if (existingId is not null)
        {
            await connection.ExecuteAsync("""
                UPDATE inventory_count_serials
                SET scanned = TRUE, scanned_at = now(), scanned_by_user_id = @UserId, updated_at = now()
                WHERE id = @Id
                """, new { Id = existingId.Value, UserId = userId }, transaction);
        }
        else
        {
            // An IMEI that is new to the session is looked up across all serial units. If several
            // units share it, the one with the lowest id wins.
            var unit = await connection.QuerySingleOrDefaultAsync<SerialLookupRow>("""
                SELECT su.id AS Id, su.product_id AS ProductId, su.status AS Status
                FROM product_serial_units su
                WHERE lower(su.imei) = lower(@Imei)
                ORDER BY su.id
                LIMIT 1
                """, new { Imei = normalized }, transaction);
            long? productId = null;
            long? serialUnitId = null;
            decimal unitCost = 0;
            string anomaly;
            // An unknown IMEI is recorded as 'foreign_product', with no product and a unit cost of
            // 0. A known unit becomes 'sold' if its status is "sold" and 'unexpected' otherwise,
            // and its cost comes from InventoryCountSerialCosts.
            if (unit is null)
            {
                anomaly = "foreign_product";
            }
            else
            {
                productId = unit.ProductId;
                serialUnitId = unit.Id;
                unitCost = await InventoryCountSerialCosts.LoadAsync(connection, transaction, unit.Id);
                anomaly = unit.Status == "sold" ? "sold" : "unexpected";
            }
            // Scanned extras are inserted with expected = FALSE, so SubmitAsync never marks them
            // 'missing'. No lot_id is written, so their LotCode reads back null.
            await connection.ExecuteAsync("""
                INSERT INTO inventory_count_serials
                    (session_id, product_id, serial_unit_id, imei, expected, scanned, anomaly, unit_cost, scanned_at, scanned_by_user_id)
                VALUES
                    (@SessionId, @ProductId, @SerialUnitId, @Imei, FALSE, TRUE, @Anomaly, @UnitCost, now(), @UserId)
                """, new { SessionId = sessionId, ProductId = productId, SerialUnitId = serialUnitId, Imei = normalized, Anomaly = anomaly, UnitCost = unitCost, UserId = userId }, transaction);
        }
        await transaction.CommitAsync();
        // Grid callers get the header and summary without item lists, since includeItems is false
        // for them.
        return await GetAsync(sessionId, linesAfterId, serialsAfterId, includeItems: !gridResponse);
    }

    /// <summary>
    /// Moves a fully counted session from 'counting' to 'review'. Any line with a null
    /// counted_quantity stops the submit with count_incomplete.
    /// </summary>
    public async Task<CountSessionDetail> SubmitAsync(long sessionId, long? userId)
    {
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        var session = await LockSessionAsync(connection, transaction, sessionId);
        if (session.Status != "counting") throw new InvalidOperationException("count_session_not_counting");
        var uncounted = await connection.ExecuteScalarAsync<int>("""
            SELECT COUNT(*) FROM inventory_count_lines WHERE session_id = @Id AND counted_quantity IS NULL
            """, new { Id = sessionId }, transaction);
        if (uncounted > 0) throw new InvalidOperationException("count_incomplete");
        // Flags a line for recount when it has no recount yet and the absolute difference between
        // counted and system quantity exceeds the session's quantity threshold. Example: threshold
        // 2, system 8, counted 5 gives 3 > 2, so a recount is required. A line that already has a
        // recount is set to FALSE.
        await connection.ExecuteAsync("""
            UPDATE inventory_count_lines
            SET recount_required = (
                    recount_quantity IS NULL
                    AND abs(counted_quantity - system_quantity) > @ThresholdQty
                ),
                updated_at = now()
            WHERE session_id = @Id
            """, new { Id = sessionId, ThresholdQty = session.VarianceThresholdQty }, transaction);
        // Marks an expected serial as 'missing' only if it was never scanned. Serials added by
        // scanning have expected = FALSE and keep their anomaly.
        await connection.ExecuteAsync("""
            UPDATE inventory_count_serials
            SET anomaly = 'missing', updated_at = now()
            WHERE session_id = @Id AND expected = TRUE AND scanned = FALSE
            """, new { Id = sessionId }, transaction);
        // Sets counted_at and submitted_at to the same now(), which inside one transaction is the
        // transaction start time.
        await connection.ExecuteAsync("""
            UPDATE inventory_count_sessions SET status = 'review', counted_at = now(), submitted_at = now(), updated_at = now() WHERE id = @Id
            """, new { Id = sessionId }, transaction);
        await WriteAuditAsync(connection, transaction, userId, "inventory.count.submitted", sessionId);
        await transaction.CommitAsync();
        return await GetAsync(sessionId);
    }

    /// <summary>
    /// Calling this again on a validated session just returns the current detail, so a repeated
    /// request does not post stock twice. Any status other than 'review' is rejected.
    /// </summary>
    public async Task<CountSessionDetail> ValidateAsync(long sessionId, string? notes, long? userId, bool canApproveGains)
    {
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        var session = await LockSessionAsync(connection, transaction, sessionId);
        if (session.Status == "validated")
        {
            await transaction.CommitAsync();
            return await GetAsync(sessionId);
        }
        if (session.Status != "review") throw new InvalidOperationException("count_session_not_in_review");
        // Locks every line of the session and takes the recount in place of the first count when
        // one exists.
        var lines = (await connection.QueryAsync<PostLineRow>("""
            SELECT id AS Id, product_id AS ProductId, lot_id AS LotId,
                   system_quantity AS SystemQuantity,
                   COALESCE(recount_quantity, counted_quantity) AS CountedQuantity
            FROM inventory_count_lines
            WHERE session_id = @Id
            FOR UPDATE
            """, new { Id = sessionId }, transaction)).AsList();
        // Any line whose effective count is above the system quantity needs approval rights.
        // Example: system 4 and counted 5 is a gain of 1, so without canApproveGains the whole
        // validation fails and nothing is posted.
        var hasGain = lines.Any(l => l.CountedQuantity - l.SystemQuantity > 0);
        if (hasGain && !canApproveGains) throw new InvalidOperationException("count_gain_requires_approval");
        // Runs the stock guard check again before posting, inside the same transaction, so if it
        // throws, no counts or serials are posted.
        await InventoryCountStockGuard.EnsureCurrentAsync(connection, transaction, sessionId);

        var trimmedNotes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        // Posts count lines and then missing serials, both within this transaction, so the session
        // reaches 'validated' only if both postings succeed.
        await InventoryMutationService.PostCountLinesAsync(connection, transaction, sessionId, trimmedNotes, userId);

        await InventoryMutationService.PostMissingCountSerialsAsync(connection, transaction, sessionId, trimmedNotes, userId);

        await connection.ExecuteAsync("""
            UPDATE inventory_count_sessions SET status = 'validated', validated_at = now(), validated_by_user_id = @UserId, updated_at = now() WHERE id = @Id
            """, new { Id = sessionId, UserId = userId }, transaction);
        await WriteAuditAsync(connection, transaction, userId, "inventory.count.validated", sessionId);
        await transaction.CommitAsync();
        return await GetAsync(sessionId);
    }

    /// <summary>
    /// Cancelling an already cancelled session just returns it. Sessions in 'counting' or 'review'
    /// can be cancelled, and a validated one cannot.
    /// </summary>
    public async Task<CountSessionDetail> CancelAsync(long sessionId, string? notes, long? userId)
    {
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        var session = await LockSessionAsync(connection, transaction, sessionId);
        if (session.Status == "cancelled")
        {
            await transaction.CommitAsync();
            return await GetAsync(sessionId);
        }
        if (session.Status == "validated") throw new InvalidOperationException("count_session_already_validated");
        await connection.ExecuteAsync("""
            UPDATE inventory_count_sessions SET status = 'cancelled', cancelled_at = now(), cancelled_by_user_id = @UserId, updated_at = now() WHERE id = @Id
            """, new { Id = sessionId, UserId = userId }, transaction);
        await WriteAuditAsync(connection, transaction, userId, "inventory.count.cancelled", sessionId);
        await transaction.CommitAsync();
        return await GetAsync(sessionId);
    }

    /// <summary>
    /// SELECT ... FOR UPDATE holds a row lock on the session until the caller commits or rolls
    /// back. Concurrent writes to the same session therefore run one after another, and each sees
    /// the status the previous one left. A missing session throws count_session_not_found.
    /// </summary>
    private static async Task<SessionLockRow> LockSessionAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, long sessionId)
        => await connection.QuerySingleOrDefaultAsync<SessionLockRow>("""
            SELECT id AS Id, status AS Status, validation_mode AS ValidationMode, variance_threshold_qty AS VarianceThresholdQty FROM inventory_count_sessions WHERE id = @Id FOR UPDATE
            """, new { Id = sessionId }, transaction) ?? throw new InvalidOperationException("count_session_not_found");

    /// <summary>
    /// Builds the error code from the expected status, so "counting" gives
    /// count_session_not_counting, the same code SubmitAsync throws itself.
    /// </summary>
    private static async Task EnsureStatusAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, long sessionId, string expected)
    {
        var row = await LockSessionAsync(connection, transaction, sessionId);
        if (row.Status != expected) throw new InvalidOperationException($"count_session_not_{expected}");
    }

    /// <summary>
    /// Allows any of several statuses and reports a failure with a single generic code rather than
    /// naming each status.
    /// </summary>
    private static async Task EnsureStatusInAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, long sessionId, params string[] expected)
    {
        var row = await LockSessionAsync(connection, transaction, sessionId);
        if (!expected.Contains(row.Status)) throw new InvalidOperationException("count_session_invalid_status");
    }

    /// <summary>
    /// Writes the audit row in the caller's transaction, so it commits or rolls back together with
    /// the change it records. The session id is stored as invariant-culture text, along with the
    /// server's machine name.
    /// </summary>
    private static Task WriteAuditAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, long? userId, string action, long sessionId)
        => connection.ExecuteAsync("""
            INSERT INTO audit_logs (user_id, action, entity_type, entity_id, machine_name)
            VALUES (@UserId, @Action, 'inventory_count_sessions', @EntityId, @MachineName)
            """, new { UserId = userId, Action = action, EntityId = sessionId.ToString(CultureInfo.InvariantCulture), MachineName = Environment.MachineName }, transaction);

    /// <summary>
    /// Builds the session detail from one RepeatableRead transaction, so the header, items and
    /// summary all reflect the same snapshot. Negative cursors are clamped to 0.
    /// </summary>
    public async Task<CountSessionDetail> GetAsync(long sessionId, long linesAfterId = 0, long serialsAfterId = 0, bool includeItems = true, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await using var connection = _db.Open();
        // Take is 101 so that one extra row shows whether more pages exist. Example: 101 lines
        // come back, HasMoreLines is true, 100 are returned, and the client passes the last
        // returned id as linesAfterId.
        var args = new { Id = sessionId, LinesAfterId = Math.Max(0, linesAfterId), SerialsAfterId = Math.Max(0, serialsAfterId), Take = 101 };
        await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, cancellationToken);
        var session = await connection.QuerySingleOrDefaultAsync<SessionRow>(
            new CommandDefinition("""
                SELECT s.id AS Id,
                       s.reference AS Reference,
                       s.scope_kind AS ScopeKind,
                       s.scope_category AS ScopeCategory,
                       s.status AS Status,
                       s.blind_count AS BlindCount,
                       s.validation_mode AS ValidationMode,
                       s.variance_threshold_qty AS VarianceThresholdQty,
                       s.variance_threshold_value AS VarianceThresholdValue,
                       s.notes AS Notes,
                       cu.username AS CreatedByUsername,
                       s.created_at AS CreatedAt,
                       s.counted_at AS CountedAt,
                       s.validated_at AS ValidatedAt,
                       vu.username AS ValidatedByUsername
                FROM inventory_count_sessions s
                LEFT JOIN users cu ON cu.id = s.created_by_user_id
                LEFT JOIN users vu ON vu.id = s.validated_by_user_id
                WHERE s.id = @Id
                """, args, transaction, cancellationToken: cancellationToken)) ?? throw new InvalidOperationException("count_session_not_found");
        // Keyset paging on id (id > cursor, ordered by id) keeps pages stable while lines are
        // edited, unlike offset paging.
        var lines = includeItems ? (await connection.QueryAsync<CountLineItem>(
            new CommandDefinition($$"""
                {{CountLinesSql}} AND l.id > @LinesAfterId ORDER BY l.id LIMIT @Take
                """, args, transaction, cancellationToken: cancellationToken))).AsList() : [];
        var serials = includeItems ? (await connection.QueryAsync<CountSerialItem>(
            new CommandDefinition("""
                SELECT c.id AS Id,
                       c.product_id AS ProductId,
                       p.sku AS ProductSku,
                       p.name AS ProductName,
                       c.imei AS Imei,
                       c.lot_id AS LotId,
                       lot.lot_code AS LotCode,
                       c.expected AS Expected,
                       c.scanned AS Scanned,
                       c.anomaly AS Anomaly,
                       c.unit_cost AS UnitCost
                FROM inventory_count_serials c
                LEFT JOIN products p ON p.id = c.product_id
                LEFT JOIN inventory_lots lot ON lot.id = c.lot_id
                WHERE c.session_id = @Id AND c.id > @SerialsAfterId ORDER BY c.id LIMIT @Take
                """, args, transaction, cancellationToken: cancellationToken))).AsList() : [];
        // The summary is told to hide system-side figures under the same rule the line SQL uses: a
        // blind session that is still counting.
        var blind = session.BlindCount && session.Status == "counting";
        var detail = new CountSessionDetail
        {
            Id = session.Id,
            Reference = session.Reference,
            ScopeKind = session.ScopeKind,
            ScopeCategory = session.ScopeCategory,
            Status = session.Status,
            BlindCount = session.BlindCount,
            ValidationMode = session.ValidationMode,
            VarianceThresholdQty = session.VarianceThresholdQty,
            VarianceThresholdValue = session.VarianceThresholdValue,
            Notes = session.Notes,
            CreatedByUsername = session.CreatedByUsername,
            CreatedAt = session.CreatedAt,
            CountedAt = session.CountedAt,
            ValidatedAt = session.ValidatedAt,
            ValidatedByUsername = session.ValidatedByUsername,
            HasMoreLines = lines.Count > 100,
            HasMoreSerials = serials.Count > 100,
            Lines = lines.Take(100).ToList(),
            Serials = serials.Take(100).ToList(),
            Summary = await InventoryCountSummary.LoadAsync(connection, transaction, sessionId, blind, cancellationToken)
        };
        await transaction.CommitAsync(cancellationToken);
        return detail;
    }

    /// <summary>
    /// Normalises the status filter to trimmed lowercase. A blank status lists every session.
    /// </summary>
    public async Task<ReadPage<CountSessionListItem>> ListPageAsync(string? status, GridReadQuery query, CancellationToken ct = default)
    {
        await using var connection = _db.Open();
        return await GridPageSql.ReadAsync(connection, CountSessionsSql, new { Status = string.IsNullOrWhiteSpace(status) ? null : status.Trim().ToLowerInvariant() },
            query, CountSessionsDefinition, ct);
    }
    public Task<ReadPage<CountLineItem>> GetLinesPageAsync(long id, GridReadQuery query, CancellationToken ct = default)
        => ReadCountPageAsync(id, CountLinesSql, query, CountLinesDefinition, ct);

    public Task<ReadPage<CountSerialItem>> GetSerialsPageAsync(long id, GridReadQuery query, CancellationToken ct = default)
        => ReadCountPageAsync(id, CountSerialsSql, query, CountSerialsDefinition, ct);
    /// <summary>
    /// Returns the session header and summary with Lines holding only the edited line, fetched
    /// through the grid path with an equals filter on LineId. HasMoreLines stays false because no
    /// item query runs.
    /// </summary>
    private async Task<CountSessionDetail> ReadChangedLineAsync(long sessionId, long lineId)
    {
        var detail = await GetAsync(sessionId, includeItems: false);
        var page = await GetLinesPageAsync(sessionId, new GridReadQuery { Limit = 1, Filters = [new GridFilter("LineId", "equals", lineId.ToString(CultureInfo.InvariantCulture))] });
        detail.Lines = page.Items;
        return detail;
    }

    /// <summary>
    /// Checks that the session exists inside a read-only RepeatableRead transaction and throws
    /// count_session_not_found if it does not. Then it passes the session status and blind flag to
    /// GridPageSql together with the id.
    /// </summary>
    private async Task<ReadPage<T>> ReadCountPageAsync<T>(long id, string sql, GridReadQuery query, GridReadDefinition<T> definition, CancellationToken ct)
    {
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        await connection.ExecuteAsync(new CommandDefinition("SET TRANSACTION READ ONLY", transaction: transaction, cancellationToken: ct));
        var state = await connection.QuerySingleOrDefaultAsync<ReadState>(new CommandDefinition(
            "SELECT status AS Status, blind_count AS BlindCount FROM inventory_count_sessions WHERE id = @Id",
            new { Id = id }, transaction: transaction, cancellationToken: ct)) ?? throw new InvalidOperationException("count_session_not_found");
        var page = await GridPageSql.ReadAsync(connection, sql,
            new { Id = id, Status = state.Status, BlindCount = state.BlindCount }, query, definition, ct);
        await transaction.CommitAsync(ct);
        return page;
    }

    /// <summary>
    /// Defaults to 100 rows and clamps the limit to between 1 and 500, so 0 becomes 1 and 1000
    /// becomes 500. The newest sessions come first, with Id breaking ties.
    /// </summary>
    public async Task<IReadOnlyCollection<CountSessionListItem>> ListAsync(string? status, int? limit)
    {
        await using var connection = _db.Open();
        var result = await connection.QueryAsync<CountSessionListItem>("""
            SELECT s.id AS Id,
                   s.reference AS Reference,
                   s.scope_kind AS ScopeKind,
                   s.scope_category AS ScopeCategory,
                   s.status AS Status,
                   s.blind_count AS BlindCount,
                   s.validation_mode AS ValidationMode,
                   (SELECT COUNT(*) FROM inventory_count_lines l WHERE l.session_id = s.id) AS LineCount,
                   (SELECT COUNT(*) FROM inventory_count_serials c WHERE c.session_id = s.id) AS SerialCount,
                   u.username AS CreatedByUsername,
                   s.created_at AS CreatedAt,
                   s.counted_at AS CountedAt,
                   s.validated_at AS ValidatedAt
            FROM inventory_count_sessions s
            LEFT JOIN users u ON u.id = s.created_by_user_id
            WHERE (@Status IS NULL OR s.status = @Status)
            ORDER BY CreatedAt DESC, Id DESC LIMIT @Limit
            """, new { Status = string.IsNullOrWhiteSpace(status) ? null : status.Trim().ToLowerInvariant(), Limit = Math.Clamp(limit ?? 100, 1, 500) });
        return result.AsList();
    }

    /// <summary>
    /// Maps the single settings row. VarianceThresholdValue is nullable, so a session may have no
    /// value threshold.
    /// </summary>
    private sealed class SettingsRow
    {
        public decimal VarianceThresholdQty { get; set; }
        public decimal? VarianceThresholdValue { get; set; }
        public bool BlindCountDefault { get; set; }
        public string ValidationModeDefault { get; set; } = "approval";
    }

    private sealed class SessionRow
    {
        public long Id { get; set; }
        public string? Reference { get; set; }
        public string ScopeKind { get; set; } = "";
        public string? ScopeCategory { get; set; }
        public string Status { get; set; } = "";
        public bool BlindCount { get; set; }
        public string ValidationMode { get; set; } = "";
        public decimal VarianceThresholdQty { get; set; }
        public decimal? VarianceThresholdValue { get; set; }
        public string? Notes { get; set; }
        public string? CreatedByUsername { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public DateTimeOffset? CountedAt { get; set; }
        public DateTimeOffset? ValidatedAt { get; set; }
        public string? ValidatedByUsername { get; set; }
    }

    /// <summary>
    /// Carries just what the write paths check after taking the lock: the status and the quantity
    /// threshold used by SubmitAsync.
    /// </summary>
    private sealed class SessionLockRow
    {
        public long Id { get; set; }
        public string Status { get; set; } = "";
        public string ValidationMode { get; set; } = "";
        public decimal VarianceThresholdQty { get; set; }
    }

    /// <summary>
    /// CountedQuantity already holds the recount when one exists, because the query applies
    /// COALESCE.
    /// </summary>
    private sealed class PostLineRow
    {
        public long Id { get; set; }
        public long ProductId { get; set; }
        public long? LotId { get; set; }
        public decimal SystemQuantity { get; set; }
        public decimal CountedQuantity { get; set; }
    }

    /// <summary>
    /// Status is compared with "sold" to choose the anomaly for a scanned serial that is new to the
    /// session.
    /// </summary>
    private sealed class SerialLookupRow
    {
        public long Id { get; set; }
        public long ProductId { get; set; }
        public string Status { get; set; } = "";
    }

    /// <summary>
    /// Holds the two session fields that ReadCountPageAsync passes to the grid query.
    /// </summary>
    private sealed class ReadState
    {
        public bool BlindCount { get; set; }
        public string Status { get; set; } = "";
    }

}
