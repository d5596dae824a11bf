/*
 * Checks that a count session's serial-tracked scope agrees with live stock, throwing on the first
 * problem found. One query returns two flags. The first says whether any unit of an in-scope
 * product is reserved. The second says whether snapshot quantities, lot balances or scanned
 * blocked units disagree with the session's expected serials.
 */
using Npgsql;
using Dapper;

namespace GarviLio.Pro.Api.Inventory;

internal static class InventoryCountSerialScope
{
    internal static async Task EnsureCoherentAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long sessionId)
    {
        // Incoherent is true in three cases. A product's snapshot quantity differs from its
        // expected serial count, where a product with none counts as 0. A 'lot_serial' lot's
        // on-hand balance, with a missing balance taken as 0, differs from its expected serials. A
        // scanned but unexpected serial is currently blocked. Example: a snapshot of 3 with 2
        // expected rows makes it true.
        const string sql = """
WITH scope AS MATERIALIZED (
    SELECT product_id, system_quantity, tracking_mode
    FROM inventory_count_stock_snapshots
    WHERE session_id = @SessionId AND tracking_mode IN ('serial', 'lot_serial')
), expected AS MATERIALIZED (
    SELECT product_id, lot_id FROM inventory_count_serials
    WHERE session_id = @SessionId AND expected
)
SELECT EXISTS (
    SELECT 1 FROM product_serial_units u JOIN scope s ON s.product_id = u.product_id
    WHERE u.status = 'reserved'
) AS HasReservations,
EXISTS (
    SELECT 1 FROM scope s
    LEFT JOIN (SELECT product_id, COUNT(*) AS quantity FROM expected GROUP BY product_id) e
        ON e.product_id = s.product_id
    WHERE s.system_quantity <> COALESCE(e.quantity, 0)
) OR EXISTS (
    SELECT 1 FROM inventory_lots l
    JOIN scope s ON s.product_id = l.product_id AND s.tracking_mode = 'lot_serial'
    LEFT JOIN inventory_lot_balances b ON b.lot_id = l.id
    LEFT JOIN (SELECT lot_id, COUNT(*) AS quantity FROM expected GROUP BY lot_id) e ON e.lot_id = l.id
    WHERE COALESCE(b.quantity_on_hand, 0) <> COALESCE(e.quantity, 0)
) OR EXISTS (
    SELECT 1 FROM inventory_count_serials c
    JOIN product_serial_units u ON u.id = c.serial_unit_id
    WHERE c.session_id = @SessionId AND c.scanned AND NOT c.expected AND u.status = 'blocked'
) AS Incoherent
""";
        var result = await connection.QuerySingleAsync<ScopeCheck>(sql,
            new { SessionId = sessionId },
            transaction);
        // Reservations are reported ahead of incoherence when both flags are set.
        if (result.HasReservations)
            throw new InvalidOperationException("count_serial_reservations_unresolved");
        if (result.Incoherent)
            throw new InvalidOperationException("count_serial_stock_incoherent");
    }

    private sealed class ScopeCheck
    {
        public bool HasReservations { get; set; }
        public bool Incoherent { get; set; }
    }
}
