/*
 * Checks the exact serial cost snapshots on sales lines in order: required columns, enabled guard
 * triggers, constraints, then the lookup index. The first missing prerequisite returns a single
 * message and stops. Once all are present, it returns up to 100 messages naming sales lines whose
 * stored costs disagree with their serial entries or purchase sources.
 */
using Dapper;
using Npgsql;

internal static class SerialCostChecks
{
    internal static async Task<IReadOnlyCollection<string>> CheckAsync(NpgsqlConnection connection)
    {
        if (await connection.ExecuteScalarAsync<int>(@"SELECT COUNT(*) FROM information_schema.columns WHERE table_schema = 'public' AND
    (table_name = 'sales_order_lines' AND column_name = 'serial_cost_amount'
     OR table_name = 'sales_order_line_serials' AND column_name IN ('purchase_serial_entry_id', 'unit_cost'))") != 3)
            return ["Migration 20261006_003_exact_serial_costs.sql is required."];
        // Exactly six enabled triggers are needed. Two are deferrable, initially deferred
        // constraint triggers with tgtype 21, a row-level AFTER INSERT/UPDATE. Four are row-level
        // BEFORE UPDATE/DELETE triggers with tgtype 27, all matched by table and name pair.
        if (await connection.ExecuteScalarAsync<int>(@"SELECT COUNT(*) FROM pg_trigger t JOIN pg_proc p ON p.oid = t.tgfoid
WHERE t.tgenabled IN ('O', 'A') AND (
    ((t.tgrelid, t.tgname) IN (
        ('sales_order_lines'::regclass, 'ct_sales_serial_cost'),
        ('sales_order_line_serials'::regclass, 'ct_sales_serial_entry_cost'))
        AND t.tgdeferrable AND t.tginitdeferred AND t.tgtype = 21
        AND p.proname = 'enforce_serial_cost_snapshot') OR
    ((t.tgrelid, t.tgname) IN (
        ('sales_order_lines'::regclass, 'tr_sales_serial_cost_immutable'),
        ('sales_order_line_serials'::regclass, 'tr_sales_serial_entry_cost_immutable'),
        ('purchase_order_line_serials'::regclass, 'tr_purchase_serial_cost_immutable'),
        ('purchase_order_lines'::regclass, 'tr_purchase_line_cost_immutable'))
        AND t.tgtype = 27 AND p.proname = 'protect_serial_cost_snapshot'))") != 6)
            return ["Serial cost guards are missing or disabled."];
        // Requires the named check constraint on each table and the foreign key to purchase
        // serials, all validated.
        if (await connection.ExecuteScalarAsync<int>(@"SELECT COUNT(*) FROM pg_constraint WHERE convalidated AND
    (conrelid = 'sales_order_lines'::regclass AND conname = 'ck_sales_serial_cost' AND contype = 'c'
     OR conrelid = 'sales_order_line_serials'::regclass AND
        (conname = 'ck_sales_serial_entry_cost' AND contype = 'c'
         OR conname = 'fk_sales_serial_purchase_cost' AND contype = 'f'))") != 3)
            return ["Serial cost constraints are missing or invalid."];
        if (!await connection.ExecuteScalarAsync<bool>(@"SELECT EXISTS (SELECT 1 FROM pg_index i JOIN pg_class c ON c.oid = i.indexrelid
    WHERE c.relname = 'ix_sales_serial_purchase_cost' AND i.indisvalid AND i.indisready
        AND i.indrelid = 'sales_order_line_serials'::regclass AND i.indpred IS NOT NULL)"))
            return ["Serial acquisition cost lookup index is missing or invalid."];
        // A line built from a serial entry must copy that entry's cost as serial_cost_amount. Its
        // unit_cost must be the entry's cost, or the entry line's cost if that is null. Any other
        // line with a serial cost needs one serial per unit, serial costs summing to the amount,
        // and unit_cost equal to the rounded average. For example, costs 100, 100 and 101 give 301
        // and 100.33. Each serial must also match a posted purchase invoice or receipt serial by
        // price, product and trimmed, case-insensitive IMEI. Without an amount, no serial may
        // carry a cost.
        return (await connection.QueryAsync<string>(@"SELECT 'sales:' || l.id || ' invalid serial cost snapshot' FROM sales_order_lines l
LEFT JOIN sales_order_line_serials source ON source.id = l.source_serial_entry_id
LEFT JOIN sales_order_lines src ON src.id = source.sales_order_line_id
WHERE (l.source_serial_entry_id IS NOT NULL AND
    (l.serial_cost_amount IS DISTINCT FROM source.unit_cost OR
     l.unit_cost IS DISTINCT FROM COALESCE(source.unit_cost, src.unit_cost))) OR
    (l.source_serial_entry_id IS NULL AND (
        (l.serial_cost_amount IS NOT NULL AND (
            (SELECT COUNT(*) FROM sales_order_line_serials WHERE sales_order_line_id = l.id) <> l.quantity OR
            (SELECT SUM(unit_cost) FROM sales_order_line_serials WHERE sales_order_line_id = l.id)
                IS DISTINCT FROM l.serial_cost_amount OR
            l.unit_cost IS DISTINCT FROM round(l.serial_cost_amount / NULLIF(l.quantity, 0), 2))) OR
        EXISTS (SELECT 1 FROM sales_order_line_serials s
            LEFT JOIN purchase_order_line_serials p ON p.id = s.purchase_serial_entry_id
            LEFT JOIN purchase_order_lines pl ON pl.id = p.purchase_order_line_id
            LEFT JOIN purchase_orders po ON po.id = pl.purchase_order_id
            LEFT JOIN documents pd ON pd.id = po.document_id
            WHERE s.sales_order_line_id = l.id AND (
                (l.serial_cost_amount IS NOT NULL AND (s.unit_cost IS NULL OR p.id IS NULL
                    OR s.unit_cost <> p.purchase_price OR pl.product_id IS DISTINCT FROM l.product_id
                    OR upper(btrim(s.imei_snapshot)) IS DISTINCT FROM upper(btrim(p.imei))
                    OR pd.status IS DISTINCT FROM 'posted'
                    OR pd.document_type_code NOT IN ('purchase_invoice', 'purchase_receipt')))
                OR (l.serial_cost_amount IS NULL AND s.unit_cost IS NOT NULL)))))
ORDER BY l.id LIMIT 100")).ToArray();
    }
}
