/*
 * Records the serial units an inventory count session expects. Each unit's cost comes from the
 * posted purchase serial entry that matches its purchase line and IMEI. SnapshotAsync fills the
 * session's expected serial rows in one statement and fails if any unit lacks exactly one cost
 * source. LoadAsync resolves the same cost for a single unit. Both run in the caller's transaction
 * and take share locks on the source rows.
 */
using Dapper;
using Npgsql;

namespace GarviLio.Pro.Api.Inventory;

internal static class InventoryCountSerialCosts
{
    internal static async Task SnapshotAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long sessionId)
    {
        // Only units in status 'available' or 'returned' are expected, and only for products whose
        // snapshot mode is 'serial' or 'lot_serial'. The lateral subquery counts each unit's
        // matching purchase entries, comparing IMEIs after trimming and upper-casing. Units with
        // exactly one entry are inserted as expected but not scanned. The final SELECT counts the
        // units left out.
        const string sql = """
WITH expected AS MATERIALIZED (
    SELECT su.id, su.product_id, su.imei, su.lot_id, su.status, source.entry_count, source.unit_cost
    FROM product_serial_units su
    JOIN inventory_count_stock_snapshots p ON p.product_id = su.product_id
        AND p.session_id = @SessionId
    CROSS JOIN LATERAL (
        SELECT COUNT(*) AS entry_count, MIN(entries.UnitCost) AS unit_cost
        FROM (
            SELECT u.id AS SerialUnitId, s.id AS PurchaseSerialEntryId, s.purchase_price AS UnitCost
FROM product_serial_units u
JOIN purchase_order_line_serials s ON s.purchase_order_line_id = u.purchase_line_id
    AND upper(btrim(s.imei)) = upper(btrim(u.imei))
JOIN purchase_order_lines l ON l.id = s.purchase_order_line_id AND l.product_id = u.product_id
JOIN purchase_orders o ON o.id = l.purchase_order_id
JOIN documents d ON d.id = o.document_id AND d.status = 'posted'
    AND d.document_type_code IN ('purchase_invoice', 'purchase_receipt')
            WHERE u.id = su.id
            FOR SHARE OF s, l, o, d
        ) entries
    ) source
    WHERE su.status IN ('available', 'returned')
      AND p.tracking_mode IN ('serial', 'lot_serial')
    ORDER BY su.id
), inserted AS (
    INSERT INTO inventory_count_serials
        (session_id, product_id, serial_unit_id, imei, expected, scanned, unit_cost, lot_id, expected_status)
    SELECT @SessionId, product_id, id, imei, TRUE, FALSE, unit_cost, lot_id, status
    FROM expected WHERE entry_count = 1
    RETURNING id
)
SELECT COUNT(*) FROM expected WHERE entry_count <> 1
""";
        var missing = await connection.ExecuteScalarAsync<long>(
            sql,
            new { SessionId = sessionId },
            transaction);
        // The insert CTE has already run within the transaction when this throws for a unit with
        // zero or several entries.
        if (missing != 0)
            throw new InvalidOperationException("inventory_cost_source_missing");
    }

    internal static async Task<decimal> LoadAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long serialUnitId)
    {
        const string sql = """
SELECT entries.UnitCost FROM (
    SELECT u.id AS SerialUnitId, s.id AS PurchaseSerialEntryId, s.purchase_price AS UnitCost
FROM product_serial_units u
JOIN purchase_order_line_serials s ON s.purchase_order_line_id = u.purchase_line_id
    AND upper(btrim(s.imei)) = upper(btrim(u.imei))
JOIN purchase_order_lines l ON l.id = s.purchase_order_line_id AND l.product_id = u.product_id
JOIN purchase_orders o ON o.id = l.purchase_order_id
JOIN documents d ON d.id = o.document_id AND d.status = 'posted'
    AND d.document_type_code IN ('purchase_invoice', 'purchase_receipt')
    WHERE u.id = @SerialUnitId
    FOR SHARE OF u, s, l, o, d
) entries
LIMIT 2
""";
        // LIMIT 2 is enough to tell one match from several. Zero rows and two rows both throw
        // below.
        var values = (await connection.QueryAsync<decimal>(
            sql,
            new { SerialUnitId = serialUnitId },
            transaction)).AsList();
        if (values.Count != 1)
            throw new InvalidOperationException("inventory_cost_source_missing");
        return values[0];
    }
}
