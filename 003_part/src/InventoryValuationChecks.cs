/*
 * Lists serial units still in stock ('available' or 'returned') for inventory-tracked serial
 * products whose purchase line lacks exactly one matching serial entry on a posted purchase
 * invoice or receipt. IMEIs are compared after trimming and upper-casing, so ' ab1' matches 'AB1'.
 * Both zero entries and duplicates are reported with the count found, at most 100 rows.
 */
using Dapper;
using Npgsql;

internal static class InventoryValuationChecks
{
    internal static async Task<IReadOnlyCollection<string>> CheckAsync(NpgsqlConnection connection)
        => (await connection.QueryAsync<string>(
            """
            SELECT 'serial_unit=' || u.id || ': expected one original posted purchase cost, found ' || source.entry_count
            FROM product_serial_units u
            JOIN products product ON product.id = u.product_id
                AND product.track_inventory AND product.tracking_mode IN ('serial', 'lot_serial')
            CROSS JOIN LATERAL (
                SELECT COUNT(*) AS entry_count
                FROM purchase_order_line_serials s
                JOIN purchase_order_lines l ON l.id = s.purchase_order_line_id AND l.product_id = u.product_id
                JOIN purchase_orders o ON o.id = l.purchase_order_id
                JOIN documents d ON d.id = o.document_id AND d.status = 'posted'
                    AND d.document_type_code IN ('purchase_invoice', 'purchase_receipt')
                WHERE s.purchase_order_line_id = u.purchase_line_id
                    AND upper(btrim(s.imei)) = upper(btrim(u.imei))
            ) source
            WHERE u.status IN ('available', 'returned') AND source.entry_count <> 1
            ORDER BY u.id
            LIMIT 100
            """)).AsList();
}
