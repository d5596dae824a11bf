/*
 * Records stock losses against a product, a lot or a single serial unit, cancels them, and lists
 * them. RegisterLossAsync validates the request and looks for an earlier adjustment for it.
 * Otherwise, in one transaction, it checks the product's tracking rules, locks the serial unit or
 * stock source, inserts the adjustment, writes a negative movement, lowers the lot balance and
 * marks the serial lost. CancelLossAsync reverses a posted loss with a positive movement, restores
 * the lot balance and moves a lost serial to blocked. Both read the result back through
 * GetLossAsync after commit. The two search methods share one joined query shape and the same
 * filter parameters.
 */
using System.Globalization;
using Dapper;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Core.Lists;
using Npgsql;

namespace GarviLio.Pro.Api.Inventory;

/// <summary>
/// Holds no state besides the database handle. Each method that touches the database opens its own
/// connection from _db and disposes it before returning.
/// </summary>
public sealed class InventoryAdjustmentService
{
    /// <summary>
    /// Source of the connections opened by every query in this class.
    /// </summary>
    private readonly Db _db;

    public InventoryAdjustmentService(Db db)
    {
        _db = db;
    }

    public async Task<InventoryLossListItem> RegisterLossAsync(
        RegisterInventoryLossRequest request,
        long? userId)
    {
        // Validation and trimming run before any connection is opened, so a malformed request
        // fails without touching the database.
        var normalized = NormalizeLossRequest(request);
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();

        // The lookup runs inside the transaction on the normalized values. It therefore sees the
        // trimmed client request id, reason and notes and the rounded quantity, not the raw input.
        var existingId = await InventoryLossReplay.FindAsync(
            connection,
            transaction,
            new RegisterInventoryLossRequest(
                normalized.ProductId,
                normalized.Quantity,
                normalized.LotId,
                normalized.SerialUnitId,
                normalized.Reason,
                normalized.Notes,
                normalized.ClientRequestId));
        // When an earlier adjustment is found, nothing is written. The empty transaction is
        // committed and that adjustment is returned exactly as a fresh post would return it.
        if (existingId is not null)
        {
            await transaction.CommitAsync();
            return await GetLossAsync(existingId.Value);
        }

        // Reads only the two rules that decide which stock source is debited: whether the product
        // is stocked at all, and its tracking mode.
        var product = await connection.QuerySingleOrDefaultAsync<ProductStockRuleRow>(
            """
            SELECT id,
                   tracking_mode AS TrackingMode,
                   track_inventory AS TrackInventory
            FROM products
            WHERE id = @ProductId
            LIMIT 1
            """,
            new { normalized.ProductId },
            transaction);

        // Failures throughout this class are InvalidOperationException with a short code string as
        // the message. Callers can match on that string.
        if (product is null) throw new InvalidOperationException("product_not_found");
        if (!product.TrackInventory) throw new InvalidOperationException("product_not_stocked");

        var lotId = normalized.LotId;
        var serialUnitId = normalized.SerialUnitId;
        var quantity = normalized.Quantity;
        string? serialFromStatus = null;

        // A serial id in the request takes precedence. The unit decides the quantity and, when the
        // request gives no lot, also the lot.
        if (serialUnitId is not null)
        {
            // FOR UPDATE keeps the serial row locked until commit. Two concurrent losses for the
            // same unit therefore cannot both see it as available.
            var serial = await LockSerialAsync(connection, transaction, serialUnitId.Value);
            if (serial.ProductId != normalized.ProductId) throw new InvalidOperationException("serial_product_mismatch");
            // Only units in the available or returned state can be written off. Units that are
            // lost, blocked or in any other state are refused.
            if (serial.Status is not ("available" or "returned")) throw new InvalidOperationException("serial_unit_not_available");
            if (lotId is not null && serial.LotId != lotId) throw new InvalidOperationException("serial_lot_mismatch");

            // A request that omits the lot inherits the unit's lot, so the lot balance is debited.
            // If the request names a lot, it must equal the unit's lot.
            lotId ??= serial.LotId;
            // The status before the change is kept so the serial event can record the transition
            // from it to lost.
            serialFromStatus = serial.Status;
            // A serial unit is one item, so the requested quantity is replaced. A request for 5
            // with a serial id posts a loss of 1.
            quantity = 1m;
        }
        else if (product.TrackingMode is "serial" or "lot_serial")
        {
            throw new InvalidOperationException("serial_unit_required");
        }

        // The lot, whether given or inherited from the serial, must exist and belong to the
        // product. Lot-tracked products without one are refused.
        if (lotId is not null)
        {
            await EnsureLotMatchesProductAsync(connection, transaction, lotId.Value, normalized.ProductId);
        }
        else if (product.TrackingMode == "lot")
        {
            throw new InvalidOperationException("lot_required");
        }

        // The cost values come back from the cost source and are stored on the adjustment
        // unchanged.
        var cost = await InventoryCostSource.LoadAsync(connection, transaction, normalized.ProductId, lotId, serialUnitId);
        // The adjustment is written as posted straight away. It uses the resolved lot and
        // quantity, not the raw request values.
        var adjustmentId = await connection.ExecuteScalarAsync<long>(
            """
            INSERT INTO inventory_adjustments (
                adjustment_kind,
                status,
                product_id,
                lot_id,
                serial_unit_id,
                quantity,
                reason,
                notes,
                client_request_id,
                unit_cost, cost_method, purchase_serial_entry_id,
                posted_by_user_id
            )
            VALUES (
                'stock_loss',
                'posted',
                @ProductId,
                @LotId,
                @SerialUnitId,
                @Quantity,
                @Reason,
                @Notes,
                @ClientRequestId,
                @UnitCost, @CostMethod, @PurchaseSerialEntryId,
                @UserId
            )
            RETURNING id
            """,
            new
            {
                normalized.ProductId,
                LotId = lotId,
                SerialUnitId = serialUnitId,
                Quantity = quantity,
                normalized.Reason,
                normalized.Notes,
                normalized.ClientRequestId,
                cost.UnitCost,
                cost.CostMethod,
                cost.PurchaseSerialEntryId,
                UserId = userId
            },
            transaction);

        // The stock check and issue run after the adjustment insert because the movement
        // references its id. If stock is short, the exception leaves the transaction uncommitted,
        // so disposal rolls back the adjustment insert too.
        await IssueLossAsync(connection, transaction, adjustmentId, normalized.ProductId, lotId, quantity, normalized.Notes, userId);
        if (serialUnitId is not null)
        {
            // Only serial losses change a unit's status. The recorded from-status is the one seen
            // under the row lock.
            await MarkSerialLostAsync(connection, transaction, serialUnitId.Value, serialFromStatus, adjustmentId, userId, normalized.Notes);
        }

        await transaction.CommitAsync();
        // Read back on a separate connection after commit, so the returned item shows the
        // committed row with its joined names.
        return await GetLossAsync(adjustmentId);
    }

    public async Task<InventoryLossListItem> CancelLossAsync(
        long adjustmentId,
        CancelInventoryLossRequest request,
        long? userId)
    {
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();

        // The adjustment row is locked for the rest of the transaction so concurrent cancels are
        // serialized. Rows of other adjustment kinds are treated as not found.
        var adjustment = await connection.QuerySingleOrDefaultAsync<InventoryAdjustmentRow>(
            """
            SELECT id,
                   status,
                   product_id AS ProductId,
                   lot_id AS LotId,
                   serial_unit_id AS SerialUnitId,
                   quantity,
                   notes
            FROM inventory_adjustments
            WHERE id = @Id
              AND adjustment_kind = 'stock_loss'
            FOR UPDATE
            """,
            new { Id = adjustmentId },
            transaction);

        if (adjustment is null) throw new InvalidOperationException("inventory_adjustment_not_found");
        // A cancel of an already cancelled loss changes nothing and returns the current state.
        // Repeated requests are harmless.
        if (adjustment.Status == "cancelled")
        {
            await transaction.CommitAsync();
            return await GetLossAsync(adjustmentId);
        }

        // Only posted adjustments can be reversed. Any other status fails here before anything is
        // written.
        if (adjustment.Status != "posted") throw new InvalidOperationException("inventory_adjustment_not_posted");

        // The reversing movement carries the original positive quantity, which cancels the
        // negative posted movement. Its notes come from the cancel request, not from the original
        // loss.
        var movementId = await connection.ExecuteScalarAsync<long>(
            """
            INSERT INTO inventory_movements (
                product_id,
                lot_id,
                movement_type,
                quantity,
                reference_type,
                reference_id,
                occurred_at,
                notes,
                created_by_user_id
            )
            VALUES (
                @ProductId,
                @LotId,
                'stock_loss_cancellation',
                @Quantity,
                'inventory_adjustment',
                @ReferenceId,
                now(),
                @Notes,
                @UserId
            )
            RETURNING id
            """,
            new
            {
                adjustment.ProductId,
                adjustment.LotId,
                adjustment.Quantity,
                ReferenceId = adjustment.Id.ToString(CultureInfo.InvariantCulture),
                Notes = NormalizeNotes(request.Notes),
                UserId = userId
            },
            transaction);

        // Puts the quantity back on the lot. A lot holding 4 after a loss of 3 returns to 7.
        if (adjustment.LotId is not null)
        {
            await connection.ExecuteAsync(
                """
                UPDATE inventory_lot_balances
                SET quantity_on_hand = quantity_on_hand + @Quantity,
                    updated_at = now()
                WHERE lot_id = @LotId
                """,
                new { adjustment.LotId, adjustment.Quantity },
                transaction);
        }

        if (adjustment.SerialUnitId is not null)
        {
            // The unit goes to blocked rather than back to available, and only if it is still
            // lost.
            await MoveLostSerialToBlockedAsync(connection, transaction, adjustment.SerialUnitId.Value, adjustment.Id, userId, request.Notes);
        }

        // Links the reversing movement to the adjustment, next to the posted movement id that
        // IssueLossAsync stored.
        await connection.ExecuteAsync(
            """
            UPDATE inventory_adjustments
            SET status = 'cancelled',
                cancelled_at = now(),
                cancelled_by_user_id = @UserId,
                cancellation_movement_id = @MovementId,
                updated_at = now()
            WHERE id = @Id
            """,
            new { adjustment.Id, UserId = userId, MovementId = movementId },
            transaction);

        await transaction.CommitAsync();
        return await GetLossAsync(adjustmentId);
    }

    /// <summary>
    /// Loads one loss with product, lot code, IMEI and usernames. LEFT JOINs keep adjustments that
    /// have no lot, serial or user. A missing row throws instead of returning null.
    /// </summary>
    private async Task<InventoryLossListItem> GetLossAsync(long id)
    {
        await using var connection = _db.Open();
        return await connection.QuerySingleOrDefaultAsync<InventoryLossListItem>(
            """
            SELECT ia.id AS AdjustmentId,
                   ia.adjustment_kind AS AdjustmentKind,
                   ia.status,
                   p.id AS ProductId,
                   p.sku AS ProductSku,
                   p.name AS ProductName,
                   p.unit_code AS UnitCode,
                   ia.quantity AS Quantity,
                   ia.unit_cost AS UnitCost,
                   ia.loss_value AS LossValue,
                   ia.cost_method AS CostMethod,
                   ia.lot_id AS LotId,
                   l.lot_code AS LotCode,
                   ia.serial_unit_id AS SerialUnitId,
                   psu.imei AS Imei,
                   ia.reason AS Reason,
                   ia.notes AS Notes,
                   ia.client_request_id AS ClientRequestId,
                   ia.posted_at AS PostedAt,
                   posted_user.username AS PostedByUsername,
                   ia.cancelled_at AS CancelledAt,
                   cancelled_user.username AS CancelledByUsername,
                   ia.posted_movement_id AS PostedMovementId,
                   ia.cancellation_movement_id AS CancellationMovementId
            FROM inventory_adjustments ia
            JOIN products p ON p.id = ia.product_id
            LEFT JOIN inventory_lots l ON l.id = ia.lot_id
            LEFT JOIN product_serial_units psu ON psu.id = ia.serial_unit_id
            LEFT JOIN users posted_user ON posted_user.id = ia.posted_by_user_id
            LEFT JOIN users cancelled_user ON cancelled_user.id = ia.cancelled_by_user_id
            WHERE ia.id = @Id
            LIMIT 1
            """,
            new { Id = id })
            ?? throw new InvalidOperationException("inventory_adjustment_not_found");
    }

    /// <summary>
    /// Checks that enough stock exists, writes the negative movement, and lowers the lot balance.
    /// Lot stock lives in a balance row. Stock without a lot is the running sum of movements whose
    /// lot is null.
    /// </summary>
    private static async Task IssueLossAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long adjustmentId,
        long productId,
        long? lotId,
        decimal quantity,
        string? notes,
        long? userId)
    {
        if (lotId is not null)
        {
            // FOR UPDATE on the balance row keeps the check and the later decrement consistent
            // against concurrent issues from the same lot.
            var balance = await connection.QuerySingleOrDefaultAsync<LotBalanceRow>(
                """
                SELECT quantity_on_hand AS QuantityOnHand,
                       quantity_reserved AS QuantityReserved
                FROM inventory_lot_balances
                WHERE lot_id = @LotId
                FOR UPDATE
                """,
                new { LotId = lotId.Value },
                transaction);
            // Reserved stock cannot be lost. With 10 on hand and 4 reserved, 6 is available, so a
            // loss of 6 passes and 7 fails. A lot with no balance row fails as well.
            if (balance is null || balance.QuantityOnHand - balance.QuantityReserved < quantity)
                throw new InvalidOperationException("insufficient_stock");
        }
        else
        {
            // Null-lot stock has no row to lock. A transaction-scoped PostgreSQL advisory lock
            // keyed by the product id is held until commit or rollback, and it serializes this
            // sum-and-insert against other transactions taking the same key.
            await connection.ExecuteAsync(
                "SELECT pg_advisory_xact_lock(@LockKey)",
                new { LockKey = productId },
                transaction);
            // The sum counts every movement of the product without a lot, signed. For example,
            // receipts of 10 and a loss of 3 give 7.
            var currentNullLot = await connection.ExecuteScalarAsync<decimal>(
                """
                SELECT COALESCE(SUM(quantity), 0)
                FROM inventory_movements
                WHERE product_id = @ProductId
                  AND lot_id IS NULL
                """,
                new { ProductId = productId },
                transaction);
            // With 7 on hand, a loss of 8 fails and a loss of 7 brings the sum to 0.
            if (currentNullLot < quantity) throw new InvalidOperationException("insufficient_stock");
        }

        // Losses are stored as negative quantities, so summing a product's movements gives its
        // stock. The adjustment id is stored as invariant-culture text in reference_id.
        var movementId = await connection.ExecuteScalarAsync<long>(
            """
            INSERT INTO inventory_movements (
                product_id,
                lot_id,
                movement_type,
                quantity,
                reference_type,
                reference_id,
                occurred_at,
                notes,
                created_by_user_id
            )
            VALUES (
                @ProductId,
                @LotId,
                'stock_loss',
                -@Quantity,
                'inventory_adjustment',
                @ReferenceId,
                now(),
                @Notes,
                @UserId
            )
            RETURNING id
            """,
            new
            {
                ProductId = productId,
                LotId = lotId,
                Quantity = quantity,
                ReferenceId = adjustmentId.ToString(CultureInfo.InvariantCulture),
                Notes = NormalizeNotes(notes),
                UserId = userId
            },
            transaction);

        // The balance row is lowered only for lot stock. Null-lot stock drops through the negative
        // movement alone.
        if (lotId is not null)
        {
            await connection.ExecuteAsync(
                """
                UPDATE inventory_lot_balances
                SET quantity_on_hand = quantity_on_hand - @Quantity,
                    updated_at = now()
                WHERE lot_id = @LotId
                """,
                new { LotId = lotId.Value, Quantity = quantity },
                transaction);
        }

        // Back-links the adjustment to its movement so the list queries can show both posted and
        // cancellation movement ids.
        await connection.ExecuteAsync(
            """
            UPDATE inventory_adjustments
            SET posted_movement_id = @MovementId,
                updated_at = now()
            WHERE id = @AdjustmentId
            """,
            new { AdjustmentId = adjustmentId, MovementId = movementId },
            transaction);
    }

    /// <summary>
    /// Locks and returns the unit's product, lot and status, and throws when no such unit exists.
    /// </summary>
    private static async Task<SerialRow> LockSerialAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long serialUnitId)
    {
        return await connection.QuerySingleOrDefaultAsync<SerialRow>(
            """
            SELECT id,
                   product_id AS ProductId,
                   lot_id AS LotId,
                   status
            FROM product_serial_units
            WHERE id = @Id
            FOR UPDATE
            """,
            new { Id = serialUnitId },
            transaction)
            ?? throw new InvalidOperationException("serial_unit_not_found");
    }

    /// <summary>
    /// Confirms that the lot exists and belongs to the product. No lock is taken on the lot row.
    /// </summary>
    private static async Task EnsureLotMatchesProductAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long lotId,
        long productId)
    {
        var lotProductId = await connection.ExecuteScalarAsync<long?>(
            "SELECT product_id FROM inventory_lots WHERE id = @LotId",
            new { LotId = lotId },
            transaction);
        if (lotProductId is null) throw new InvalidOperationException("lot_not_found");
        if (lotProductId.Value != productId) throw new InvalidOperationException("lot_product_mismatch");
    }

    /// <summary>
    /// Sets the unit to lost, then logs the transition with the adjustment id in the event payload.
    /// </summary>
    private static async Task MarkSerialLostAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long serialUnitId,
        string? fromStatus,
        long adjustmentId,
        long? userId,
        string? notes)
    {
        await connection.ExecuteAsync(
            """
            UPDATE product_serial_units
            SET status = 'lost',
                updated_at = now()
            WHERE id = @Id
            """,
            new { Id = serialUnitId },
            transaction);

        await WriteSerialEventAsync(connection, transaction, serialUnitId, "lost", fromStatus, "lost", adjustmentId, userId, notes);
    }

    private static async Task MoveLostSerialToBlockedAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long serialUnitId,
        long adjustmentId,
        long? userId,
        string? notes)
    {
        // The status is re-read under a lock rather than trusted from the adjustment. A unit that
        // has moved on since the loss is left alone.
        var status = await connection.ExecuteScalarAsync<string?>(
            "SELECT status FROM product_serial_units WHERE id = @Id FOR UPDATE",
            new { Id = serialUnitId },
            transaction);
        // Covers any status other than lost, and also a missing row, which yields null. Neither
        // the status change nor the event is written.
        if (status is not "lost") return;

        await connection.ExecuteAsync(
            """
            UPDATE product_serial_units
            SET status = 'blocked',
                updated_at = now()
            WHERE id = @Id
            """,
            new { Id = serialUnitId },
            transaction);

        await WriteSerialEventAsync(connection, transaction, serialUnitId, "loss_cancelled", "lost", "blocked", adjustmentId, userId, notes);
    }

    /// <summary>
    /// Appends one row to the unit's event history. The payload is a JSON object holding the
    /// adjustment id, which ties the event back to the loss.
    /// </summary>
    private static Task WriteSerialEventAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long serialUnitId,
        string eventType,
        string? fromStatus,
        string toStatus,
        long adjustmentId,
        long? userId,
        string? notes)
    {
        return connection.ExecuteAsync(
            """
            INSERT INTO product_serial_events (
                serial_unit_id,
                event_type,
                from_status,
                to_status,
                notes,
                created_by_user_id,
                payload
            )
            VALUES (
                @SerialUnitId,
                @EventType,
                @FromStatus,
                @ToStatus,
                @Notes,
                @UserId,
                jsonb_build_object('inventoryAdjustmentId', @AdjustmentId)
            )
            """,
            new
            {
                SerialUnitId = serialUnitId,
                EventType = eventType,
                FromStatus = fromStatus,
                ToStatus = toStatus,
                Notes = NormalizeNotes(notes),
                UserId = userId,
                AdjustmentId = adjustmentId
            },
            transaction);
    }

    /// <summary>
    /// Enforces the request rules: positive product id, positive quantity, non-blank reason and a
    /// non-blank client request id. Text fields are trimmed.
    /// </summary>
    private static NormalizedLossRequest NormalizeLossRequest(RegisterInventoryLossRequest request)
    {
        if (request.ProductId <= 0L) throw new InvalidOperationException("product_not_found");
        if (request.Quantity <= 0m) throw new InvalidOperationException("invalid_stock_quantity");
        if (string.IsNullOrWhiteSpace(request.Reason)) throw new InvalidOperationException("inventory_loss_reason_required");
        // The id is trimmed before its length is checked. Up to 80 characters survive, and padding
        // does not count against the limit.
        var clientRequestId = string.IsNullOrWhiteSpace(request.ClientRequestId)
            ? throw new InvalidOperationException("invalid_client_request_id")
            : request.ClientRequestId.Trim();
        if (clientRequestId.Length > 80) throw new InvalidOperationException("invalid_client_request_id");

        // Quantity is rounded to three decimals with the default midpoint-to-even rule. For
        // example, 2.0005 becomes 2.000 and 2.0015 becomes 2.002.
        return new NormalizedLossRequest(
            request.ProductId,
            decimal.Round(request.Quantity, 3),
            request.LotId,
            request.SerialUnitId,
            request.Reason.Trim(),
            NormalizeNotes(request.Notes),
            clientRequestId);
    }

    /// <summary>
    /// Blank or whitespace-only notes are stored as null instead of as empty text.
    /// </summary>
    private static string? NormalizeNotes(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Matches the mode case-insensitively against the four single-field modes. " SKU " becomes
    /// "sku", while null or an unknown value such as "lot" becomes "all".
    /// </summary>
    private static string NormalizeSearchMode(string? value)
    {
        var normalized = string.IsNullOrWhiteSpace(value) ? "all" : value.Trim().ToLowerInvariant();
        return normalized is "sku" or "name" or "barcode" or "imei" ? normalized : "all";
    }

    /// <summary>
    /// Returns a flat list of stock losses, newest posted first, filtered by status, posted date
    /// range and a text search.
    /// </summary>
    public async Task<IReadOnlyCollection<InventoryLossListItem>> SearchLossesAsync(
        string? search,
        string? status,
        DateOnly? from,
        DateOnly? to,
        int? limit,
        string? searchMode)
    {
        await using var connection = _db.Open();
        // The term is wrapped as a contains-pattern for ILIKE, so "abc" matches any value
        // containing it, regardless of case.
        var normalizedSearch = string.IsNullOrWhiteSpace(search) ? null : "%" + search.Trim() + "%";
        // Status is lowered to match stored values. A blank status applies no status filter.
        var normalizedStatus = string.IsNullOrWhiteSpace(status) ? null : status.Trim().ToLowerInvariant();
        var normalizedSearchMode = NormalizeSearchMode(searchMode);
        // A null limit gives 300, and the limit is kept within 1 to 1000. For example, 0 becomes 1
        // and 5000 becomes 1000.
        var normalizedLimit = Math.Clamp(limit ?? 300, 1, 1000);

        // Joining barcodes gives one row per barcode of the product. GROUP BY on the adjustment
        // and its selected joined values folds those back into one row per loss. Mode "all" also
        // searches lot code and reason.
        const string sql = """
SELECT ia.id AS AdjustmentId,
       ia.adjustment_kind AS AdjustmentKind,
       ia.status,
       p.id AS ProductId,
       p.sku AS ProductSku,
       p.name AS ProductName,
       p.unit_code AS UnitCode,
       ia.quantity AS Quantity,
       ia.unit_cost AS UnitCost,
       ia.loss_value AS LossValue,
       ia.cost_method AS CostMethod,
       ia.lot_id AS LotId,
       l.lot_code AS LotCode,
       ia.serial_unit_id AS SerialUnitId,
       psu.imei AS Imei,
       ia.reason AS Reason,
       ia.notes AS Notes,
       ia.client_request_id AS ClientRequestId,
       ia.posted_at AS PostedAt,
       posted_user.username AS PostedByUsername,
       ia.cancelled_at AS CancelledAt,
       cancelled_user.username AS CancelledByUsername,
       ia.posted_movement_id AS PostedMovementId,
       ia.cancellation_movement_id AS CancellationMovementId
FROM inventory_adjustments ia
JOIN products p ON p.id = ia.product_id
LEFT JOIN inventory_lots l ON l.id = ia.lot_id
LEFT JOIN product_serial_units psu ON psu.id = ia.serial_unit_id
LEFT JOIN users posted_user ON posted_user.id = ia.posted_by_user_id
LEFT JOIN users cancelled_user ON cancelled_user.id = ia.cancelled_by_user_id
LEFT JOIN product_barcodes pb ON pb.product_id = p.id
WHERE ia.adjustment_kind = 'stock_loss'
  AND (@Status IS NULL OR ia.status = @Status)
  AND (@HasFrom = FALSE OR ia.posted_at >= @From)
  AND (@HasTo = FALSE OR ia.posted_at < @ToExclusive)
  AND (
       @Search IS NULL
       OR (@SearchMode = 'sku' AND p.sku ILIKE @Search)
       OR (@SearchMode = 'name' AND p.name ILIKE @Search)
       OR (@SearchMode = 'barcode' AND pb.barcode ILIKE @Search)
       OR (@SearchMode = 'imei' AND psu.imei ILIKE @Search)
       OR (@SearchMode = 'all' AND (
           p.sku ILIKE @Search
           OR p.name ILIKE @Search
           OR pb.barcode ILIKE @Search
           OR l.lot_code ILIKE @Search
           OR psu.imei ILIKE @Search
           OR ia.reason ILIKE @Search
       ))
  )
GROUP BY ia.id, p.id, p.sku, p.name, p.unit_code, l.lot_code, psu.imei,
         posted_user.username, cancelled_user.username
ORDER BY PostedAt DESC, AdjustmentId DESC LIMIT @Limit
""";

        // The HasFrom and HasTo flags switch the date conditions off, so the UnixEpoch value sent
        // for a missing bound is never compared. The to bound becomes midnight at the start of the
        // following day, so the whole last day is included.
        var rows = await connection.QueryAsync<InventoryLossListItem>(sql,
            new {
                Search = normalizedSearch,
                SearchMode = normalizedSearchMode,
                Status = normalizedStatus,
                HasFrom = from.HasValue,
                From = from?.ToDateTime(TimeOnly.MinValue) ?? DateTime.UnixEpoch,
                HasTo = to.HasValue,
                ToExclusive = to?.AddDays(1).ToDateTime(TimeOnly.MinValue) ?? DateTime.UnixEpoch,
                Limit = normalizedLimit
            });
        return rows.AsList();
    }

    /// <summary>
    /// Grid paging key and default ordering for the paged loss list.
    /// </summary>
    private static readonly GridReadDefinition<InventoryLossListItem> LossDefinition = new(
        key: "AdjustmentId",
        defaultSorts: [new("PostedAt", true)]);

    /// <summary>
    /// The same query as in SearchLossesAsync without ORDER BY and LIMIT. Ordering and page size
    /// come from the grid query and LossDefinition passed to GridPageSql.ReadAsync.
    /// </summary>
    const string LossListSql = """
SELECT ia.id AS AdjustmentId,
       ia.adjustment_kind AS AdjustmentKind,
       ia.status,
       p.id AS ProductId,
       p.sku AS ProductSku,
       p.name AS ProductName,
       p.unit_code AS UnitCode,
       ia.quantity AS Quantity,
       ia.unit_cost AS UnitCost,
       ia.loss_value AS LossValue,
       ia.cost_method AS CostMethod,
       ia.lot_id AS LotId,
       l.lot_code AS LotCode,
       ia.serial_unit_id AS SerialUnitId,
       psu.imei AS Imei,
       ia.reason AS Reason,
       ia.notes AS Notes,
       ia.client_request_id AS ClientRequestId,
       ia.posted_at AS PostedAt,
       posted_user.username AS PostedByUsername,
       ia.cancelled_at AS CancelledAt,
       cancelled_user.username AS CancelledByUsername,
       ia.posted_movement_id AS PostedMovementId,
       ia.cancellation_movement_id AS CancellationMovementId
FROM inventory_adjustments ia
JOIN products p ON p.id = ia.product_id
LEFT JOIN inventory_lots l ON l.id = ia.lot_id
LEFT JOIN product_serial_units psu ON psu.id = ia.serial_unit_id
LEFT JOIN users posted_user ON posted_user.id = ia.posted_by_user_id
LEFT JOIN users cancelled_user ON cancelled_user.id = ia.cancelled_by_user_id
LEFT JOIN product_barcodes pb ON pb.product_id = p.id
WHERE ia.adjustment_kind = 'stock_loss'
  AND (@Status IS NULL OR ia.status = @Status)
  AND (@HasFrom = FALSE OR ia.posted_at >= @From)
  AND (@HasTo = FALSE OR ia.posted_at < @ToExclusive)
  AND (
       @Search IS NULL
       OR (@SearchMode = 'sku' AND p.sku ILIKE @Search)
       OR (@SearchMode = 'name' AND p.name ILIKE @Search)
       OR (@SearchMode = 'barcode' AND pb.barcode ILIKE @Search)
       OR (@SearchMode = 'imei' AND psu.imei ILIKE @Search)
       OR (@SearchMode = 'all' AND (
           p.sku ILIKE @Search
           OR p.name ILIKE @Search
           OR pb.barcode ILIKE @Search
           OR l.lot_code ILIKE @Search
           OR psu.imei ILIKE @Search
           OR ia.reason ILIKE @Search
       ))
  )
GROUP BY ia.id, p.id, p.sku, p.name, p.unit_code, l.lot_code, psu.imei,
         posted_user.username, cancelled_user.username
""";

    /// <summary>
    /// The paged variant of SearchLossesAsync. It has the same filters, but paging and sorting come
    /// from the grid query instead of a row limit.
    /// </summary>
    public async Task<ReadPage<InventoryLossListItem>> SearchLossesPageAsync(
        string? search,
        string? status,
        DateOnly? from,
        DateOnly? to,
        string? searchMode,
        GridReadQuery query,
        CancellationToken cancellationToken = default)
    {
        await using var connection = _db.Open();
        // These parameters must keep the same names and the same normalizing as in
        // SearchLossesAsync, because LossListSql references them directly.
        var parameters = new
        {
            Search = string.IsNullOrWhiteSpace(search) ? null : "%" + search.Trim() + "%",
            SearchMode = NormalizeSearchMode(searchMode),
            Status = string.IsNullOrWhiteSpace(status) ? null : status.Trim().ToLowerInvariant(),
            HasFrom = from.HasValue,
            From = from?.ToDateTime(TimeOnly.MinValue) ?? DateTime.UnixEpoch,
            HasTo = to.HasValue,
            ToExclusive = to?.AddDays(1).ToDateTime(TimeOnly.MinValue) ?? DateTime.UnixEpoch
        };

        return await GridPageSql.ReadAsync(connection, LossListSql, parameters, query, LossDefinition, cancellationToken);
    }

    /// <summary>
    /// Request values after trimming, rounding and blank-to-null handling. These are the values the
    /// rest of the register flow relies on.
    /// </summary>
    private sealed record NormalizedLossRequest(
        long ProductId,
        decimal Quantity,
        long? LotId,
        long? SerialUnitId,
        string Reason,
        string? Notes,
        string ClientRequestId);

    /// <summary>
    /// Product columns used to pick the stock source. Dapper maps them by the SQL aliases.
    /// </summary>
    private sealed class ProductStockRuleRow
    {
        public long Id { get; set; }
        public string TrackingMode { get; set; } = "";
        public bool TrackInventory { get; set; }
    }

    /// <summary>
    /// Locked snapshot of a serial unit, used to check ownership, availability and lot.
    /// </summary>
    private sealed class SerialRow
    {
        public long Id { get; set; }
        public long ProductId { get; set; }
        public long? LotId { get; set; }
        public string Status { get; set; } = "";
    }

    /// <summary>
    /// Lot balance figures. The available amount is on hand minus reserved.
    /// </summary>
    private sealed class LotBalanceRow
    {
        public decimal QuantityOnHand { get; set; }
        public decimal QuantityReserved { get; set; }
    }

    /// <summary>
    /// Posted adjustment values that CancelLossAsync needs to write the reversal.
    /// </summary>
    private sealed class InventoryAdjustmentRow
    {
        public long Id { get; set; }
        public string Status { get; set; } = "";
        public long ProductId { get; set; }
        public long? LotId { get; set; }
        public long? SerialUnitId { get; set; }
        public decimal Quantity { get; set; }
        public string? Notes { get; set; }
    }
}
