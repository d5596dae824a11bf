/*
 * Holds three independent checks on stock-count postings. CheckAsync verifies the schema: an
 * enabled revision trigger on each of two tables, both calling the same function, plus the
 * snapshot table and the columns count sessions depend on. The two posting checks scan movements
 * that reference a count serial or a count line. They report, at most 100 each, those movements
 * that disagree with their source row.
 */
using Dapper;
using Npgsql;

internal static class InventoryCountStockChecks
{
    internal static async Task<IReadOnlyCollection<string>> CheckAsync(NpgsqlConnection connection)
    {
        // The VALUES list yields one message per table whose trigger is missing, disabled, of a
        // different type or bound to another function. to_regclass keeps a missing table from
        // raising. The structural branch gives at most one combined message however many parts are
        // absent, and only stock_revision must also be NOT NULL.
        return (await connection.QueryAsync<string>(
            """
            WITH required(table_name, trigger_name) AS (
                VALUES ('inventory_movements', 'trg_inventory_movements_00_revision'),
                       ('product_serial_units', 'trg_product_serial_units_stock_revision')
            )
            SELECT r.table_name || ': missing/disabled stock revision trigger'
            FROM required r WHERE NOT EXISTS (
                SELECT 1 FROM pg_trigger t JOIN pg_proc p ON p.oid = t.tgfoid
                WHERE t.tgrelid = to_regclass(r.table_name) AND t.tgname = r.trigger_name
                  AND t.tgenabled IN ('O', 'A') AND t.tgtype = 29
                  AND p.proname = 'inventory_count_stock_revision_apply'
            )
            UNION ALL
            SELECT 'missing count stock snapshot structure'
            WHERE to_regclass('inventory_count_stock_snapshots') IS NULL
               OR NOT EXISTS (SELECT 1 FROM pg_attribute WHERE attrelid = to_regclass('product_stock_balances')
                    AND attname = 'stock_revision' AND NOT attisdropped AND attnotnull)
               OR NOT EXISTS (SELECT 1 FROM pg_attribute WHERE attrelid = to_regclass('inventory_count_sessions')
                    AND attname = 'stock_snapshot_version' AND NOT attisdropped)
               OR NOT EXISTS (SELECT 1 FROM pg_attribute WHERE attrelid = to_regclass('inventory_count_serials')
                    AND attname = 'expected_status' AND NOT attisdropped)
               OR NOT EXISTS (SELECT 1 FROM pg_attribute WHERE attrelid = to_regclass('inventory_count_serials')
                    AND attname = 'lot_id' AND NOT attisdropped)
               OR NOT EXISTS (SELECT 1 FROM pg_attribute WHERE attrelid = to_regclass('inventory_count_lines')
                    AND attname = 'lot_status_snapshot' AND NOT attisdropped)
            """)).AsList();
    }

    /// <summary>
    /// reference_id is text, so the serial id is cast before comparing. The LEFT JOINs keep
    /// movements whose source row is gone, and c.id IS NULL catches those. A valid posting is a
    /// loss of exactly one unit for a serial that was expected, not scanned and flagged missing, in
    /// a validated session. It must point back at this movement with the same product and lot, and
    /// IS DISTINCT FROM treats two NULL lots as equal.
    /// </summary>
    internal static async Task<IReadOnlyCollection<string>> CheckSerialPostingsAsync(NpgsqlConnection connection)
        => (await connection.QueryAsync<string>(
            """
            SELECT 'count serial movement=' || m.id || ': invalid source, lot or quantity'
            FROM inventory_movements m
            LEFT JOIN inventory_count_serials c ON m.reference_id = c.id::text
            LEFT JOIN inventory_count_sessions s ON s.id = c.session_id
            WHERE m.reference_type = 'inventory_count_serial'
              AND (c.id IS NULL OR s.status <> 'validated' OR NOT c.expected OR c.scanned
                   OR c.anomaly IS DISTINCT FROM 'missing' OR c.adjustment_movement_id IS DISTINCT FROM m.id
                   OR m.product_id IS DISTINCT FROM c.product_id OR m.lot_id IS DISTINCT FROM c.lot_id
                   OR m.quantity <> -1 OR m.movement_type <> 'inventory_count_loss')
            LIMIT 100
            """)).AsList();

    /// <summary>
    /// The expected quantity is the recount when present, otherwise the count, minus the system
    /// quantity. For example, counted 7, recount 5 and system 8 give -3, which must be typed as a
    /// loss, while 0 or more must be a gain. Lines without a lot are invalid here.
    /// </summary>
    internal static async Task<IReadOnlyCollection<string>> CheckLotPostingsAsync(NpgsqlConnection connection)
        => (await connection.QueryAsync<string>(
            """
            SELECT 'count lot movement=' || m.id || ': invalid source, lot or quantity'
            FROM inventory_movements m
            LEFT JOIN inventory_count_lines c ON m.reference_id = c.id::text
            LEFT JOIN inventory_count_sessions s ON s.id = c.session_id
            WHERE m.reference_type = 'inventory_count_line'
              AND (c.id IS NULL OR s.status <> 'validated' OR c.lot_id IS NULL
                   OR c.adjustment_movement_id IS DISTINCT FROM m.id
                   OR m.product_id IS DISTINCT FROM c.product_id OR m.lot_id IS DISTINCT FROM c.lot_id
                   OR m.quantity IS DISTINCT FROM COALESCE(c.recount_quantity, c.counted_quantity) - c.system_quantity
                   OR m.movement_type <> CASE WHEN m.quantity < 0 THEN 'inventory_count_loss' ELSE 'inventory_count_gain' END)
            LIMIT 100
            """)).AsList();
}
