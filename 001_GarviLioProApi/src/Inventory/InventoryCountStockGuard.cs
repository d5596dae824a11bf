/*
 * Records a count session's view of each in-scope product's stock and later proves, inside the
 * posting transaction, that this view still holds. CaptureAsync must run first: it writes one
 * snapshot row per product and stamps the session with snapshot version 4. EnsureCurrentAsync
 * refuses sessions without that stamp, then takes locks in a fixed order: serial units, products,
 * per-product advisory locks, lots, lot balances and stock balances. Each group is locked in id
 * order, so concurrent sessions take locks in the same sequence. It then compares the snapshot and
 * expected serials against the locked rows, throws if anything differs, and hands off to the
 * serial-scope and lot checks.
 */
using Dapper;
using Npgsql;

namespace GarviLio.Pro.Api.Inventory;

/// <summary>
/// Captures and reproves the accounting facts represented by variance rows.
/// Full snapshot version 4 records every active+track product's stock; serial
/// units remain part of that same atomic fact for serial/lot+serial products
/// (including inactive ones). Count-relevant units and their current lots are
/// then locked. Direct product movements and serial/lot mutations therefore
/// conflict without serializing unrelated inventory.
/// </summary>
internal static class InventoryCountStockGuard
{
    /// <summary>
    /// Scope 'full' takes every eligible product, 'category' matches p.category exactly, and
    /// 'selection' matches ids in productIds. A product without a balance row is snapshotted as
    /// revision 0 and quantity 0. The version stamp is set in the same command, so it is written
    /// even when no product matches.
    /// </summary>
    internal static async Task CaptureAsync(
        NpgsqlConnection connection, NpgsqlTransaction transaction,
        long sessionId, string scopeKind, string scopeCategory, long[] productIds)
    {
        // Accountable inventory includes inactive serial products; deactivating
        // any other product must change the reviewed snapshot.
        await connection.ExecuteAsync(
            """
            INSERT INTO inventory_count_stock_snapshots
                (session_id, product_id, stock_revision, system_quantity, tracking_mode)
            SELECT @SessionId, p.id, COALESCE(b.stock_revision, 0),
                   COALESCE(b.quantity_on_hand, 0), p.tracking_mode
            FROM products p
            LEFT JOIN product_stock_balances b ON b.product_id = p.id
            WHERE p.track_inventory AND p.tracking_mode IN ('none', 'lot', 'serial', 'lot_serial')
              AND (p.tracking_mode IN ('serial', 'lot_serial') OR p.is_active)
              AND (@ScopeKind = 'full'
                   OR (@ScopeKind = 'category' AND p.category = @ScopeCategory)
                   OR (@ScopeKind = 'selection' AND p.id = ANY(@ProductIds)));
            UPDATE inventory_count_sessions SET stock_snapshot_version = 4 WHERE id = @SessionId;
            """,
            new { SessionId = sessionId, ScopeKind = scopeKind,
                ScopeCategory = scopeCategory, ProductIds = productIds }, transaction);
    }

    /// <summary>
    /// Call this in the transaction that applies the variances, because the locks taken here last
    /// only until that transaction ends.
    /// </summary>
    internal static async Task EnsureCurrentAsync(
        NpgsqlConnection connection, NpgsqlTransaction transaction, long sessionId)
    {
        // One parameter object is reused by every query below.
        var args = new { SessionId = sessionId };
        // A missing session or a session never captured yields null, which is not 4 and is
        // rejected the same way.
        if (await connection.ExecuteScalarAsync<int?>(
            "SELECT stock_snapshot_version FROM inventory_count_sessions WHERE id = @SessionId",
            args, transaction) != 4)
            throw new InvalidOperationException("count_stock_snapshot_missing");

        // The selected ids are discarded; only the row locks on expected serial units matter.
        // These locks are taken before the product locks.
        await connection.ExecuteAsync(
            """
            SELECT u.id FROM product_serial_units u
            JOIN inventory_count_serials c ON c.serial_unit_id = u.id
            WHERE c.session_id = @SessionId AND c.expected
            ORDER BY u.id FOR UPDATE OF u;
            """, args, transaction);

        // Lock all products used in the calculation first, then current lots.
        await connection.ExecuteAsync(
            """
            SELECT p.id FROM products p
            JOIN inventory_count_stock_snapshots s ON s.product_id = p.id
            WHERE s.session_id = @SessionId ORDER BY p.id FOR SHARE OF p;
            SELECT pg_advisory_xact_lock(product_id)
            FROM inventory_count_stock_snapshots WHERE session_id = @SessionId ORDER BY product_id;
            SELECT l.id FROM inventory_lots l
            WHERE EXISTS (SELECT 1 FROM inventory_count_serials c
                          WHERE c.session_id = @SessionId AND c.expected AND c.lot_id = l.id)
               OR EXISTS (SELECT 1 FROM inventory_count_lines c
                          WHERE c.session_id = @SessionId AND c.lot_id = l.id)
            ORDER BY l.id FOR SHARE OF l;
            INSERT INTO inventory_lot_balances(lot_id, quantity_on_hand)
            SELECT lot_id, 0 FROM inventory_count_lines
            WHERE session_id = @SessionId AND lot_id IS NOT NULL ORDER BY lot_id
            ON CONFLICT (lot_id) DO NOTHING;
            SELECT b.lot_id FROM inventory_lot_balances b
            WHERE EXISTS (SELECT 1 FROM inventory_count_serials c
                          WHERE c.session_id = @SessionId AND c.expected AND c.lot_id = b.lot_id)
               OR EXISTS (SELECT 1 FROM inventory_count_lines c
                          WHERE c.session_id = @SessionId AND c.lot_id = b.lot_id)
            ORDER BY b.lot_id FOR UPDATE OF b;
            INSERT INTO product_stock_balances(product_id, quantity_on_hand)
            SELECT product_id, 0 FROM inventory_count_stock_snapshots
            WHERE session_id = @SessionId ORDER BY product_id
            ON CONFLICT (product_id) DO NOTHING;
            SELECT b.product_id FROM product_stock_balances b
            JOIN inventory_count_stock_snapshots s ON s.product_id = b.product_id
            WHERE s.session_id = @SessionId ORDER BY b.product_id FOR UPDATE OF b;
            """, args, transaction);

        // A product counts as changed when its revision, quantity or tracking mode differs, when
        // tracking was switched off, or when a 'none' or 'lot' product became inactive. For
        // example, a snapshot of revision 7 and quantity 10 against a balance that now reads
        // revision 8 and quantity 10 counts as changed. An expected serial counts as changed when
        // its unit is gone, has no expected status, or differs in status, product, imei or lot. It
        // also counts when it holds a lot under 'serial' tracking, or has no lot, or a lot of
        // another product, under 'lot_serial'. The balance join cannot drop rows because balances
        // were inserted above.
        bool changed = await connection.ExecuteScalarAsync<bool>(
            """
            SELECT EXISTS (
                SELECT 1 FROM inventory_count_stock_snapshots s
                JOIN product_stock_balances b ON b.product_id = s.product_id
                JOIN products p ON p.id = s.product_id
                WHERE s.session_id = @SessionId
                  AND (s.stock_revision <> b.stock_revision OR s.system_quantity <> b.quantity_on_hand
                       OR s.tracking_mode <> p.tracking_mode OR NOT p.track_inventory
                       OR (s.tracking_mode IN ('none', 'lot') AND NOT p.is_active))
            ) OR EXISTS (
                SELECT 1 FROM inventory_count_serials c
                LEFT JOIN product_serial_units u ON u.id = c.serial_unit_id
                LEFT JOIN inventory_lots l ON l.id = c.lot_id
                JOIN inventory_count_stock_snapshots s ON s.session_id = c.session_id AND s.product_id = c.product_id
                WHERE c.session_id = @SessionId AND c.expected
                  AND (u.id IS NULL OR c.expected_status IS NULL OR u.status <> c.expected_status
                       OR u.product_id <> c.product_id OR u.imei <> c.imei
                       OR u.lot_id IS DISTINCT FROM c.lot_id
                       OR (s.tracking_mode = 'serial' AND c.lot_id IS NOT NULL)
                       OR (s.tracking_mode = 'lot_serial' AND
                           (c.lot_id IS NULL OR l.product_id IS DISTINCT FROM c.product_id)))
            );
            """, args, transaction);
        // Raised only after every lock is held, so the caller sees a consistent reason for
        // rejection.
        if (changed) throw new InvalidOperationException("count_stock_changed");
        // These further checks run while the locks above are still held.
        await InventoryCountSerialScope.EnsureCoherentAsync(connection, transaction, sessionId);
        await InventoryCountLots.EnsureCurrentAsync(connection, transaction, sessionId);
    }
}
