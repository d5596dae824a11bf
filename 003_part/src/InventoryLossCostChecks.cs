/*
 * Checks inventory loss valuation in two stages. A single boolean query confirms the snapshot
 * trigger, a validated constraint, a stored generated loss_value column and three source-table
 * triggers. Only if all of these hold does a data query list adjustments whose saved cost does not
 * reconcile. A failed first stage returns one message and skips the data query.
 */
using Dapper;
using Npgsql;

internal static class InventoryLossCostChecks
{
    internal static async Task<IReadOnlyCollection<string>> CheckAsync(NpgsqlConnection connection)
    {
        var errors = new List<string>();
        // The NOT EXISTS over the VALUES list is true only when each of the three named triggers
        // exists and is enabled. The '::regclass' casts raise an error, rather than giving false,
        // when a table is absent.
        if (!await connection.ExecuteScalarAsync<bool>(
            """
            SELECT EXISTS (SELECT 1 FROM pg_trigger WHERE tgrelid = 'inventory_adjustments'::regclass
                AND tgname = 'trg_inventory_loss_cost_snapshot' AND tgenabled IN ('O', 'A'))
            AND EXISTS (SELECT 1 FROM pg_constraint WHERE conrelid = 'inventory_adjustments'::regclass
                AND conname = 'ck_inventory_adjustments_cost_snapshot' AND convalidated)
            AND EXISTS (SELECT 1 FROM pg_attribute WHERE attrelid = 'inventory_adjustments'::regclass
                AND attname = 'loss_value' AND attgenerated = 's' AND NOT attisdropped)
            AND NOT EXISTS (
                SELECT 1 FROM (VALUES ('purchase_order_line_serials', 'trg_loss_purchase_serial_source'),
                    ('purchase_order_lines', 'trg_loss_purchase_line_source'),
                    ('product_serial_units', 'trg_loss_serial_identity')) required(table_name, trigger_name)
                WHERE NOT EXISTS (SELECT 1 FROM pg_trigger WHERE tgrelid = required.table_name::regclass
                    AND tgname = required.trigger_name AND tgenabled IN ('O', 'A')))
            """))
        {
            errors.Add("inventory loss cost guards missing or disabled");
            return errors;
        }
        // Rows without a unit_cost are skipped. loss_value must equal quantity times unit cost
        // rounded to cents: 3 × 4.335 = 13.005 rounds to 13.01. For exact_serial costs, the serial
        // unit must match the referenced purchase serial entry by line and by trimmed,
        // case-insensitive IMEI. That entry must sit on a posted receipt or invoice for the same
        // product at the same price.
        errors.AddRange(await connection.QueryAsync<string>(
            """
            SELECT 'inventory_adjustment=' || a.id || ': invalid saved cost or serial source'
            FROM inventory_adjustments a
            WHERE a.unit_cost IS NOT NULL AND (
                a.loss_value IS DISTINCT FROM round(a.quantity * a.unit_cost, 2)
                OR (a.cost_method = 'exact_serial' AND NOT EXISTS (
                    SELECT 1 FROM purchase_order_line_serials s
                    JOIN product_serial_units u ON u.id = a.serial_unit_id
                        AND u.purchase_line_id = s.purchase_order_line_id
                        AND upper(btrim(u.imei)) = upper(btrim(s.imei))
                    JOIN purchase_order_lines l ON l.id = s.purchase_order_line_id AND l.product_id = a.product_id
                    JOIN purchase_orders o ON o.id = l.purchase_order_id
                    JOIN documents d ON d.id = o.document_id AND d.status = 'posted'
                        AND d.document_type_code IN ('purchase_receipt', 'purchase_invoice')
                    WHERE s.id = a.purchase_serial_entry_id AND s.purchase_price = a.unit_cost
                        AND u.product_id = a.product_id
                ))
            ) ORDER BY a.id LIMIT 100
            """));
        return errors;
    }
}
