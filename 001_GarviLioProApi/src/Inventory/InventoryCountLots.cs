/*
 * Snapshots the per-lot stock of a count session's lot-tracked products into count lines, then
 * checks later that those lines still match live lot data. Both methods run on the caller's
 * connection and transaction and are keyed by session id. CaptureAsync reads the session's stock
 * snapshots, so those snapshots must already exist when it runs. EnsureCurrentAsync then compares
 * live lots against the lines that CaptureAsync wrote.
 */
using Dapper;
using Npgsql;

namespace GarviLio.Pro.Api.Inventory;

internal static class InventoryCountLots
{
    /// <summary>
    /// Writes one line for each lot of every product whose snapshot is lot-tracked. A lot with no
    /// balance row gets a system quantity of 0, and its unit cost and status are copied so they can
    /// be compared later.
    /// </summary>
    internal static Task CaptureAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, long sessionId) => connection.ExecuteAsync(
        """
        INSERT INTO inventory_count_lines
            (session_id, product_id, lot_id, system_quantity, unit_cost, lot_status_snapshot)
        SELECT @SessionId, l.product_id, l.id, COALESCE(b.quantity_on_hand, 0), l.unit_cost, l.status
        FROM inventory_count_stock_snapshots s
        JOIN inventory_lots l ON l.product_id = s.product_id
        LEFT JOIN inventory_lot_balances b ON b.lot_id = l.id
        WHERE s.session_id = @SessionId AND s.tracking_mode = 'lot';
        """, new { SessionId = sessionId }, transaction);

    /// <summary>
    /// Raises an error when the captured lot lines no longer add up to the snapshot or no longer
    /// match the live lots. Incoherent is checked first, so it wins when both conditions hold.
    /// Example: a snapshot of 10 with lot lines of 4 and 5 sums to 9, so count_stock_incoherent is
    /// raised.
    /// </summary>
    internal static async Task EnsureCurrentAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, long sessionId)
    {
        var result = await connection.QuerySingleAsync<LotCheck>(
            """
            SELECT EXISTS (
                SELECT 1 FROM inventory_count_lines c
                LEFT JOIN inventory_lots l ON l.id = c.lot_id
                LEFT JOIN inventory_lot_balances b ON b.lot_id = c.lot_id
                WHERE c.session_id = @SessionId AND c.lot_id IS NOT NULL
                  AND (l.product_id IS DISTINCT FROM c.product_id
                       OR l.status IS DISTINCT FROM c.lot_status_snapshot
                       OR b.quantity_on_hand IS DISTINCT FROM c.system_quantity)
            ) OR EXISTS (
                SELECT 1 FROM inventory_count_stock_snapshots s
                JOIN inventory_lots l ON l.product_id = s.product_id
                WHERE s.session_id = @SessionId AND s.tracking_mode = 'lot'
                  AND NOT EXISTS (SELECT 1 FROM inventory_count_lines c
                      WHERE c.session_id = @SessionId AND c.product_id = l.product_id AND c.lot_id = l.id)
            ) AS Changed, EXISTS (
                SELECT s.product_id FROM inventory_count_stock_snapshots s
                LEFT JOIN inventory_count_lines c ON c.session_id = s.session_id AND c.product_id = s.product_id
                WHERE s.session_id = @SessionId AND s.tracking_mode = 'lot'
                GROUP BY s.product_id, s.system_quantity
                HAVING COALESCE(SUM(c.system_quantity), 0) <> s.system_quantity
            ) AS Incoherent;
            """, new { SessionId = sessionId }, transaction);
        if (result.Incoherent) throw new InvalidOperationException("count_stock_incoherent");
        if (result.Changed) throw new InvalidOperationException("count_stock_changed");
    }

    private sealed record LotCheck(bool Changed, bool Incoherent);
}
