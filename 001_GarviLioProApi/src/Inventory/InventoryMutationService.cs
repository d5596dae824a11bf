/*
 * Posts stock changes to PostgreSQL inside a connection and transaction owned by the caller:
 * purchase receipts, sales issues, supplier and customer returns, and adjustments from an
 * inventory count. Every operation writes a signed row to inventory_movements. For lot-tracked
 * stock it also keeps inventory_lot_balances in step, while on-hand for untracked stock is
 * computed as the sum of movements with no lot. Concurrency rests on FOR UPDATE row locks and
 * transaction-scoped advisory locks, which are held until the caller commits or rolls back.
 * Failures are raised as InvalidOperationException carrying a short code string, and undoing
 * earlier writes is left to the caller's rollback.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;

namespace GarviLio.Pro.Api.Inventory;

/// <summary>
/// Holds no state. The public methods are instance methods, but they work only from their
/// arguments, so each call needs only a connection with an open transaction.
/// </summary>
public sealed class InventoryMutationService
{
    /// <summary>
    /// Turns each count line's variance into an adjustment movement and links that movement back to
    /// the line. Variance is the recount when one exists, otherwise the first count, minus the
    /// system quantity. Example: system 10, counted 7, no recount gives -3, which becomes an
    /// 'inventory_count_loss' movement of -3, and the lot balance drops by 3.
    /// </summary>
    internal static async Task PostCountLinesAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long sessionId,
        string? notes,
        long? userId)
    {
        // FOR UPDATE locks every line of the session. Ordering by product, lot and id fixes the
        // order in which rows are locked and movements are written.
        var lines = await connection.QueryAsync<CountQuantityRow>("""
SELECT id AS Id, product_id AS ProductId, lot_id AS LotId,
       COALESCE(recount_quantity, counted_quantity) - system_quantity AS Variance
FROM inventory_count_lines WHERE session_id = @SessionId
ORDER BY product_id, lot_id, id FOR UPDATE
""", new { SessionId = sessionId }, transaction);
        foreach (var line in lines)
        {
            // A line with zero variance gets no movement, and its adjustment_movement_id is left
            // as it was.
            if (line.Variance == 0) continue;
            if (line.LotId is not null)
            {
                // The guarded update applies the variance and refuses it in the same step when
                // on-hand would fall below reserved. Example: on hand 5, reserved 3, variance -3
                // gives 2 < 3, so no row changes. A missing balance row also changes no row.
                var applied = await connection.ExecuteAsync("""
UPDATE inventory_lot_balances
SET quantity_on_hand = quantity_on_hand + @Variance, updated_at = now()
WHERE lot_id = @LotId AND quantity_on_hand + @Variance >= quantity_reserved
""", line, transaction);
                // Throwing mid-loop leaves the earlier lines' writes pending in the transaction
                // for the caller to roll back.
                if (applied != 1) throw new InvalidOperationException("insufficient_stock");
            }
            // The sign of the variance picks loss or gain. Lot lines reference their own line id;
            // lotless lines reference the session id. Ids are formatted with the invariant
            // culture, so the stored text does not depend on the thread's culture.
            var movementId = await connection.ExecuteScalarAsync<long>("""
INSERT INTO inventory_movements(product_id, lot_id, movement_type, quantity,
    reference_type, reference_id, occurred_at, notes, created_by_user_id)
VALUES (@ProductId, @LotId, @MovementType, @Variance,
    @ReferenceType, @ReferenceId, now(), @Notes, @UserId) RETURNING id
""", new
            {
                line.ProductId, line.LotId, line.Variance,
                MovementType = line.Variance < 0
                    ? "inventory_count_loss" : "inventory_count_gain",
                ReferenceType = line.LotId is null ? "inventory_count" : "inventory_count_line",
                ReferenceId = (line.LotId is null ? sessionId : line.Id)
                    .ToString(CultureInfo.InvariantCulture),
                Notes = notes,
                UserId = userId
            }, transaction);
            // Records which movement settled this count line.
            await connection.ExecuteAsync("""
UPDATE inventory_count_lines SET adjustment_movement_id = @movementId, updated_at = now() WHERE id = @Id
""", new { line.Id, movementId }, transaction);
        }
    }

    /// <summary>
    /// Writes off each serial unit that was expected, was not scanned and is flagged missing. Each
    /// one gets a one-unit loss movement, a lot balance decrement when it has a lot, a status
    /// change to 'blocked' with an event row, and a link from the count row to its movement.
    /// </summary>
    internal static async Task PostMissingCountSerialsAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long sessionId,
        string? notes,
        long? userId)
    {
        var serials = (await connection.QueryAsync<CountSerialLossRow>("""
SELECT id AS Id, serial_unit_id AS SerialUnitId, product_id AS ProductId,
       lot_id AS LotId, expected_status AS ExpectedStatus
FROM inventory_count_serials
WHERE session_id = @SessionId AND expected AND NOT scanned AND anomaly = 'missing'
ORDER BY serial_unit_id FOR UPDATE
""", new { SessionId = sessionId }, transaction)).AsList();
        foreach (var serial in serials)
        {
            // The serial row itself is the parameter object, supplying @LotId or @ProductId. Lot
            // units read on-hand minus reserved; lotless units read on-hand from
            // product_stock_balances. Either row is locked until the transaction ends.
            var available = await connection.ExecuteScalarAsync<decimal?>(
                serial.LotId is not null
                    ? "SELECT quantity_on_hand - quantity_reserved FROM inventory_lot_balances WHERE lot_id = @LotId FOR UPDATE"
                    : "SELECT quantity_on_hand FROM product_stock_balances WHERE product_id = @ProductId FOR UPDATE",
                serial, transaction);
            // A missing balance row gives null and fails here. Less than one free unit also fails.
            // Example: on hand 4, reserved 4 gives 0, which raises insufficient_stock.
            if (available is null || available < 1)
                throw new InvalidOperationException("insufficient_stock");
            // The quantity is always -1, because each serial row stands for one unit. The
            // reference is the id of the count serial row.
            var movementId = await connection.ExecuteScalarAsync<long>("""
INSERT INTO inventory_movements(product_id, lot_id, movement_type, quantity,
    reference_type, reference_id, occurred_at, notes, created_by_user_id)
VALUES (@ProductId, @LotId, 'inventory_count_loss', -1,
    'inventory_count_serial', @ReferenceId, now(), @Notes, @UserId)
RETURNING id
""", new { serial.ProductId, serial.LotId, ReferenceId = serial.Id.ToString(CultureInfo.InvariantCulture),
                       Notes = notes, UserId = userId }, transaction);
            // Only lot balances are decremented here. The update has no guard because availability
            // was checked above while the row was locked.
            if (serial.LotId is not null)
                await connection.ExecuteAsync("""
UPDATE inventory_lot_balances SET quantity_on_hand = quantity_on_hand - 1, updated_at = now() WHERE lot_id = @LotId
""", serial, transaction);
            // The unit is blocked only if its status, product and lot still match what the count
            // recorded. IS NOT DISTINCT FROM lets a null lot match a null lot. Any drift since the
            // count changes zero rows.
            var changed = await connection.ExecuteAsync("""
UPDATE product_serial_units SET status = 'blocked', updated_at = now()
WHERE id = @SerialUnitId AND product_id = @ProductId AND status = @ExpectedStatus
  AND lot_id IS NOT DISTINCT FROM @LotId
""", serial, transaction);
            if (changed != 1) throw new InvalidOperationException("count_stock_changed");
            // A single command runs two statements: it logs the blocked event with the session id
            // in its JSON payload, then links the count serial row to its movement. Blank notes
            // are replaced by a fixed marker.
            await connection.ExecuteAsync("""
INSERT INTO product_serial_events(serial_unit_id, event_type, from_status, to_status,
    notes, created_by_user_id, payload)
VALUES (@SerialUnitId, 'blocked', @ExpectedStatus, 'blocked', @Notes, @UserId,
    jsonb_build_object('inventoryCountSessionId', @SessionId));
UPDATE inventory_count_serials SET adjustment_movement_id = @MovementId, updated_at = now()
WHERE id = @Id;
""", new
            {
                serial.Id, serial.SerialUnitId, serial.ExpectedStatus,
                Notes = notes ?? "inventory_count_missing", UserId = userId,
                SessionId = sessionId, MovementId = movementId
            }, transaction);
        }
    }

    /// <summary>
    /// Books a purchase receipt at most once per product, reference type and reference id. Returns
    /// a lot id: the lot of an earlier posting, the lot upserted now, or null for untracked stock.
    /// </summary>
    public async Task<long?> ReceiveAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long productId,
        bool trackByLot,
        decimal quantity,
        decimal unitCost,
        string referenceType,
        string referenceId,
        long? createdByUserId,
        string? lotCode,
        string? supplierLotCode,
        DateTimeOffset? expiresAt,
        string? notes)
    {
        // Taking the advisory lock before the existence check serialises concurrent receipts for
        // the same reference until the transaction ends. Two different references whose hashes
        // collide only wait on each other; neither is skipped.
        await LockReceiptReferenceAsync(connection, transaction, productId, referenceType, referenceId);
        var existing = await LoadPostedMovementAsync(connection, transaction,
            productId, "purchase_receipt", referenceType, referenceId);
        // A duplicate returns the earlier posting's lot, which may be null, without checking
        // whether the quantity differs.
        if (existing is not null) return existing.LotId;
        long? lotId = null;

        if (trackByLot)
        {
            if (string.IsNullOrWhiteSpace(lotCode))
                throw new InvalidOperationException("lot_code_required");
            // Upserts the lot by product and trimmed lot code, so " A1 " and "A1" resolve to the
            // same lot id. On conflict, supplier code and unit cost are overwritten (a blank
            // supplier code becomes null), while expiry and notes keep their old values when the
            // new ones are null.
            lotId = await connection.ExecuteScalarAsync<long>(
                """
INSERT INTO inventory_lots (
    product_id,
    lot_code,
    supplier_lot_code,
    received_at,
    expires_at,
    unit_cost,
    notes,
    status
)
VALUES (
    @ProductId,
    @LotCode,
    @SupplierLotCode,
    now(),
    @ExpiresAt,
    @UnitCost,
    @Notes,
    'available'
)
ON CONFLICT (product_id, lot_code) DO UPDATE
SET supplier_lot_code = EXCLUDED.supplier_lot_code,
    expires_at = COALESCE(EXCLUDED.expires_at, inventory_lots.expires_at),
    unit_cost = EXCLUDED.unit_cost,
    notes = COALESCE(EXCLUDED.notes, inventory_lots.notes),
    updated_at = now()
RETURNING id
""",
                new
                {
                    ProductId = productId,
                    LotCode = lotCode.Trim(),
                    SupplierLotCode = string.IsNullOrWhiteSpace(supplierLotCode)
                        ? null : supplierLotCode.Trim(),
                    ExpiresAt = expiresAt,
                    UnitCost = unitCost,
                    Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim()
                },
                transaction);

            // With ON CONFLICT DO NOTHING ... RETURNING id, a conflicting insert returns no row,
            // which reads as null here.
            var inserted = await connection.ExecuteScalarAsync<long?>(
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
    'purchase_receipt',
    @Quantity,
    @ReferenceType,
    @ReferenceId,
    now(),
    @Notes,
    @CreatedByUserId
)
ON CONFLICT DO NOTHING
RETURNING id
""",
                new
                {
                    ProductId = productId,
                    LotId = lotId,
                    Quantity = quantity,
                    ReferenceType = referenceType,
                    ReferenceId = referenceId,
                    Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
                    CreatedByUserId = createdByUserId
                },
                transaction);
            // When no movement row was inserted, the balance is left untouched so the quantity is
            // not added twice. The lot upsert above has already run by this point.
            if (inserted is null)
                return lotId;

            // The first receipt for a lot creates its balance row with zero reserved, and later
            // receipts add to it. Example: on hand 12 plus a receipt of 5 gives 17.
            await connection.ExecuteAsync(
                """
INSERT INTO inventory_lot_balances (lot_id, quantity_on_hand, quantity_reserved, updated_at)
VALUES (@LotId, @Quantity, 0, now())
ON CONFLICT (lot_id) DO UPDATE
SET quantity_on_hand = inventory_lot_balances.quantity_on_hand + EXCLUDED.quantity_on_hand,
    updated_at = now()
""",
                new { LotId = lotId.Value, Quantity = quantity },
                transaction);
        }
        else
        {
            // Untracked stock needs only the movement row, because on-hand for it is the sum of
            // lotless movements, as IssueAsync computes it.
            await connection.ExecuteAsync(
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
    'purchase_receipt',
    @Quantity,
    @ReferenceType,
    @ReferenceId,
    now(),
    @Notes,
    @CreatedByUserId
)
ON CONFLICT DO NOTHING
""",
                new
                {
                    ProductId = productId,
                    LotId = lotId,
                    Quantity = quantity,
                    ReferenceType = referenceType,
                    ReferenceId = referenceId,
                    Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
                    CreatedByUserId = createdByUserId
                },
                transaction);
        }

        return lotId;
    }

    /// <summary>
    /// Removes stock for a sale and rejects quantities of zero or below. If a 'sales_issue'
    /// movement already exists for the reference, it returns without doing anything.
    /// </summary>
    public async Task IssueAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long productId,
        long? lotId,
        bool trackByLot,
        decimal quantity,
        string referenceType,
        string referenceId,
        long? createdByUserId,
        string? notes)
    {
        if (quantity <= 0)
            throw new InvalidOperationException("invalid_stock_quantity");
        if (trackByLot)
        {
            if (lotId is null)
                throw new InvalidOperationException("lot_required");

            var targetLotId = lotId.Value;

            // The lot balance row is locked before the existence check, so concurrent issues
            // against the same lot queue here and the later one sees the earlier movement.
            var balance = await connection.QuerySingleOrDefaultAsync<LotBalanceRow>(
                """
SELECT COALESCE(quantity_on_hand, 0) AS QuantityOnHand,
       COALESCE(quantity_reserved, 0) AS QuantityReserved
FROM inventory_lot_balances
WHERE lot_id = @LotId
FOR UPDATE
""",
                new { LotId = targetLotId },
                transaction);
            var existing = await LoadPostedMovementAsync(connection, transaction,
                productId, "sales_issue", referenceType, referenceId);
            if (existing is not null)
                return;
            // Example: on hand 10, reserved 4, request 7 gives 6 < 7, so it throws. A lot with no
            // balance row also throws.
            if (balance is null ||
                (balance.QuantityOnHand - balance.QuantityReserved) < quantity)
            {
                throw new InvalidOperationException("insufficient_stock");
            }

            var inserted = await InsertIssueMovementAsync(
                connection,
                transaction,
                productId,
                targetLotId,
                quantity,
                referenceType,
                referenceId,
                createdByUserId,
                notes);
            if (inserted is null)
                return;
            // The decrement is unguarded, relying on the availability check made under the same
            // row lock.
            await connection.ExecuteAsync(
                """
UPDATE inventory_lot_balances
SET quantity_on_hand = quantity_on_hand - @Quantity,
    updated_at = now()
WHERE lot_id = @LotId
""",
                new { LotId = targetLotId, Quantity = quantity },
                transaction);
        }
        else
        {
            // The single-bigint advisory lock on the product id serialises untracked issues and
            // supplier returns for that product. PostgreSQL keeps this key space separate from the
            // two-key lock used for receipts.
            await connection.ExecuteAsync(
                "SELECT pg_advisory_xact_lock(@LockKey)",
                new { LockKey = productId },
                transaction);
            var existing = await LoadPostedMovementAsync(connection, transaction,
                productId, "sales_issue", referenceType, referenceId);
            if (existing is not null)
                return;

            // On-hand for untracked stock is the sum of signed quantities over lotless movements;
            // a product with no movements gives 0.
            var quantityOnHand = await connection.ExecuteScalarAsync<decimal>(
                """
SELECT COALESCE(SUM(quantity), 0)
FROM inventory_movements
WHERE product_id = @ProductId
  AND lot_id IS NULL
""",
                new { ProductId = productId },
                transaction);
            if (quantityOnHand < quantity)
                throw new InvalidOperationException("insufficient_stock");
            // The insert result is ignored, because untracked stock has no balance row to adjust.
            await InsertIssueMovementAsync(connection, transaction, productId,
                null, quantity, referenceType, referenceId, createdByUserId, notes);
        }
    }

    /// <summary>
    /// The quantity is negated in SQL, so callers pass a positive amount. Returns the new id, or
    /// null when the insert conflicts. Blank notes are stored as null.
    /// </summary>
    private static Task<long?> InsertIssueMovementAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long productId,
        long? lotId,
        decimal quantity,
        string referenceType,
        string referenceId,
        long? createdByUserId,
        string? notes)
    {
        return connection.ExecuteScalarAsync<long?>(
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
    'sales_issue',
    -@Quantity,
    @ReferenceType,
    @ReferenceId,
    now(),
    @Notes,
    @CreatedByUserId
)
ON CONFLICT DO NOTHING
RETURNING id
""",
            new
            {
                ProductId = productId,
                LotId = lotId,
                Quantity = quantity,
                ReferenceType = referenceType,
                ReferenceId = referenceId,
                Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
                CreatedByUserId = createdByUserId
            },
            transaction);
    }

    /// <summary>
    /// The lock key pairs a fixed class hash with a hash of the JSON form of the three values. JSON
    /// keeps the values apart without separator ambiguity, for example
    /// {"productId":7,"referenceType":"po","referenceId":"12"}.
    /// </summary>
    private static Task LockReceiptReferenceAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long productId,
        string referenceType,
        string referenceId)
    {
        return connection.ExecuteAsync(
            "SELECT pg_advisory_xact_lock(hashtext('inventory_receipt'), hashtext(@ReferenceKey))",
            new
            {
                ReferenceKey = JsonSerializer.Serialize(new
                {
                    productId,
                    referenceType,
                    referenceId
                })
            },
            transaction);
    }

    /// <summary>
    /// Returns null when no movement matches, and a row whose LotId may itself be null when one
    /// does, so a lotless posting is still told apart from no posting. More than one matching row
    /// makes the query throw.
    /// </summary>
    private static Task<PostedMovementRow?> LoadPostedMovementAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long productId,
        string movementType,
        string referenceType,
        string referenceId)
    {
        return connection.QuerySingleOrDefaultAsync<PostedMovementRow>(
            """
SELECT lot_id AS LotId
FROM inventory_movements
WHERE product_id = @ProductId AND movement_type = @MovementType
  AND reference_type = @ReferenceType AND reference_id = @ReferenceId
""",
            new { ProductId = productId, MovementType = movementType,
                  ReferenceType = referenceType, ReferenceId = referenceId },
            transaction);
    }

    /// <summary>
    /// Removes stock returned to a supplier. With isCorrection set, the availability checks are
    /// skipped, and for lots a missing balance row is first created at zero, so the balance can end
    /// up below reserved or negative. The untracked path checks no earlier posting before
    /// inserting.
    /// </summary>
    public async Task ReturnToSupplierAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long productId,
        long? lotId,
        bool trackByLot,
        decimal quantity,
        string referenceType,
        string referenceId,
        long? createdByUserId,
        string? notes,
        bool isCorrection = false)
    {
        if (quantity <= 0)
            throw new InvalidOperationException("invalid_stock_quantity");
        long? targetLotId = null;

        if (trackByLot)
        {
            if (lotId is null)
                throw new InvalidOperationException("lot_required");

            targetLotId = lotId.Value;

            // Locks the lot balance row until the transaction ends.
            var balance = await connection.QuerySingleOrDefaultAsync<LotBalanceRow>(
                """
SELECT COALESCE(quantity_on_hand, 0) AS QuantityOnHand,
       COALESCE(quantity_reserved, 0) AS QuantityReserved
FROM inventory_lot_balances
WHERE lot_id = @LotId
FOR UPDATE
""",
                new { LotId = targetLotId.Value },
                transaction);

            if (!isCorrection)
            {
                if (balance is null ||
                    (balance.QuantityOnHand - balance.QuantityReserved) < quantity)
                {
                    throw new InvalidOperationException("insufficient_stock");
                }
            }

            // ON CONFLICT DO NOTHING also covers a balance row that appeared after the read above.
            if (isCorrection && balance is null)
            {
                // During an admin correction, if we are reversing a return (which is a debit),
                // and the balance row is missing, we must create it before decrementing.
                await connection.ExecuteAsync(
                    """
INSERT INTO inventory_lot_balances (lot_id, quantity_on_hand, quantity_reserved, updated_at)
VALUES (@LotId, 0, 0, now())
ON CONFLICT (lot_id) DO NOTHING
""",
                    new { LotId = targetLotId.Value },
                    transaction);
            }
        }
        else
        {
            // This is the same advisory lock key that IssueAsync takes for untracked stock.
            await connection.ExecuteAsync(
                "SELECT pg_advisory_xact_lock(@LockKey)",
                new { LockKey = productId },
                transaction);

            var quantityOnHand = await connection.ExecuteScalarAsync<decimal>(
                """
SELECT COALESCE(SUM(quantity), 0)
FROM inventory_movements
WHERE product_id = @ProductId
  AND lot_id IS NULL
""",
                new { ProductId = productId },
                transaction);

            // A correction skips this check, so lotless on-hand may go below zero.
            if (!isCorrection && quantityOnHand < quantity)
                throw new InvalidOperationException("insufficient_stock");
        }

        // For untracked stock targetLotId is still null here, so the movement has no lot.
        var inserted = await InsertSupplierReturnMovementAsync(
            connection,
            transaction,
            productId,
            targetLotId,
            quantity,
            referenceType,
            referenceId,
            createdByUserId,
            notes);

        // Stops here for untracked stock, or when the movement conflicted, so the lot balance
        // changes only alongside a newly inserted movement.
        if (inserted is null || !trackByLot)
            return;

        // targetLotId was set whenever trackByLot is true, and the return above ensures trackByLot
        // is true here. Example for a correction on a lot with no balance row: 0 - 3 leaves -3.
        await connection.ExecuteAsync(
            """
UPDATE inventory_lot_balances
SET quantity_on_hand = quantity_on_hand - @Quantity,
    updated_at = now()
WHERE lot_id = @LotId
""",
            new { LotId = targetLotId!.Value, Quantity = quantity },
            transaction);
    }

    /// <summary>
    /// Puts returned stock back. Stock only grows here, so there is no lock and no availability
    /// check. Lot balances change only when the movement row is newly inserted.
    /// </summary>
    public async Task ReturnFromCustomerAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long productId,
        long? lotId,
        bool trackByLot,
        decimal quantity,
        string referenceType,
        string referenceId,
        long? createdByUserId,
        string? notes)
    {
        if (quantity <= 0)
            throw new InvalidOperationException("invalid_stock_quantity");
        long? targetLotId = null;

        if (trackByLot)
        {
            if (lotId is null)
                throw new InvalidOperationException("lot_required");
            targetLotId = lotId.Value;
        }

        var inserted = await InsertCustomerReturnMovementAsync(
            connection,
            transaction,
            productId,
            targetLotId,
            quantity,
            referenceType,
            referenceId,
            createdByUserId,
            notes);

        if (inserted is null || !trackByLot)
            return;

        // Creates the lot balance row on the first return, or adds to the existing one, keeping
        // its reserved quantity.
        await connection.ExecuteAsync(
            """
INSERT INTO inventory_lot_balances (lot_id, quantity_on_hand, quantity_reserved, updated_at)
VALUES (@LotId, @Quantity, 0, now())
ON CONFLICT (lot_id) DO UPDATE
SET quantity_on_hand = inventory_lot_balances.quantity_on_hand + EXCLUDED.quantity_on_hand,
    updated_at = now()
""",
            new { LotId = targetLotId!.Value, Quantity = quantity },
            transaction);
    }

    /// <summary>
    /// Writes a 'purchase_return' movement with the quantity negated in SQL. Returns null on
    /// conflict.
    /// </summary>
    private static Task<long?> InsertSupplierReturnMovementAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long productId,
        long? lotId,
        decimal quantity,
        string referenceType,
        string referenceId,
        long? createdByUserId,
        string? notes)
    {
        return connection.ExecuteScalarAsync<long?>(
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
    'purchase_return',
    -@Quantity,
    @ReferenceType,
    @ReferenceId,
    now(),
    @Notes,
    @CreatedByUserId
)
ON CONFLICT DO NOTHING
RETURNING id
""",
            new
            {
                ProductId = productId,
                LotId = lotId,
                Quantity = quantity,
                ReferenceType = referenceType,
                ReferenceId = referenceId,
                Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
                CreatedByUserId = createdByUserId
            },
            transaction);
    }

    /// <summary>
    /// Writes a 'sales_return' movement with a positive quantity. Returns null on conflict.
    /// </summary>
    private static Task<long?> InsertCustomerReturnMovementAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long productId,
        long? lotId,
        decimal quantity,
        string referenceType,
        string referenceId,
        long? createdByUserId,
        string? notes)
    {
        return connection.ExecuteScalarAsync<long?>(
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
    'sales_return',
    @Quantity,
    @ReferenceType,
    @ReferenceId,
    now(),
    @Notes,
    @CreatedByUserId
)
ON CONFLICT DO NOTHING
RETURNING id
""",
            new
            {
                ProductId = productId,
                LotId = lotId,
                Quantity = quantity,
                ReferenceType = referenceType,
                ReferenceId = referenceId,
                Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
                CreatedByUserId = createdByUserId
            },
            transaction);
    }

    /// <summary>
    /// Holds the locked lot balance. The query coalesces null columns to 0, and a lot with no
    /// balance row yields a null object, not zeros.
    /// </summary>
    private sealed class LotBalanceRow
    {
        public decimal QuantityOnHand { get; set; }
        public decimal QuantityReserved { get; set; }
    }

    private sealed class PostedMovementRow
    {
        public long? LotId { get; set; }
    }

    private sealed class CountQuantityRow
    {
        public long Id { get; set; }
        public long ProductId { get; set; }
        public long? LotId { get; set; }
        /// <summary>
        /// Signed: negative means the count found less than the system held.
        /// </summary>
        public decimal Variance { get; set; }
    }

    /// <summary>
    /// Also serves directly as the parameter object for the balance read, the lot decrement and the
    /// status change.
    /// </summary>
    private sealed class CountSerialLossRow
    {
        public long Id { get; set; }
        public long SerialUnitId { get; set; }
        public long ProductId { get; set; }
        public long? LotId { get; set; }
        /// <summary>
        /// The status the unit had at count time. It must still match for the unit to be blocked.
        /// </summary>
        public string ExpectedStatus { get; set; } = "";
    }
}
