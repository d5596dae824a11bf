/*
 * Runs read-only PostgreSQL consistency queries through Dapper and returns each problem as a
 * readable string, with an empty collection meaning nothing was found. The stock check compares
 * the movement ledger with the stored balance projection. The request-guard check inspects catalog
 * entries and then appends the two replay checkers' findings. The trigger check confirms that
 * required triggers call the expected functions.
 */
using Dapper;
using Npgsql;

internal static class StockAndPostingChecks
{
    internal static async Task<IReadOnlyCollection<string>> CheckStockProjectionAsync(NpgsqlConnection connection)
    {
        // The full join reports products that have movements but no balance row ("missing") and
        // balances that differ from the ledger sum. A balance with no movements is compared
        // against zero, so ledger 5 against projection 3 is reported, and so is projection 3 with
        // no movements. At most 100 rows are returned.
        const string sql = @"WITH ledger AS (
    SELECT product_id, SUM(quantity) AS quantity
    FROM inventory_movements
    GROUP BY product_id
)
SELECT 'product=' || COALESCE(l.product_id, b.product_id)
       || ' ledger=' || COALESCE(l.quantity, 0)
       || ' projection=' || COALESCE(b.quantity_on_hand::text, 'missing')
FROM ledger l
FULL JOIN product_stock_balances b ON b.product_id = l.product_id
WHERE b.product_id IS NULL
   OR b.quantity_on_hand <> COALESCE(l.quantity, 0)
ORDER BY COALESCE(l.product_id, b.product_id)
LIMIT 100";
        var rows = await connection.QueryAsync<string>(sql);
        return rows.AsList();
    }

    internal static async Task<IReadOnlyCollection<string>> CheckRequestGuardsAsync(NpgsqlConnection connection)
    {
        // A table is reported if its named index is not a unique, valid, ready, single-key,
        // non-expression index on client_request_id, or if its named check is absent or
        // unvalidated. A missing table makes to_regclass null, so nothing matches and the table is
        // reported.
        const string sql = @"WITH required(table_name, index_name, check_name) AS (
    VALUES ('sales_orders', 'ux_sales_orders_client_request_active', 'ck_sales_orders_client_request_id'),
           ('purchase_orders', 'ux_purchase_orders_client_request_active', 'ck_purchase_orders_client_request_id')
)
SELECT r.table_name || ': missing/invalid unique request index or unvalidated request check'
FROM required r
WHERE NOT EXISTS (
    SELECT 1 FROM pg_index i
    JOIN pg_class c ON c.oid = i.indexrelid
    WHERE i.indrelid = to_regclass(r.table_name)
      AND c.relname = r.index_name
      AND i.indisunique AND i.indisvalid AND i.indisready
      AND i.indnkeyatts = 1 AND i.indexprs IS NULL
      AND EXISTS (
          SELECT 1 FROM pg_attribute a
          WHERE a.attrelid = i.indrelid AND a.attnum = i.indkey[0]
            AND a.attname = 'client_request_id'
      )
) OR NOT EXISTS (
    SELECT 1 FROM pg_constraint c
    WHERE c.conrelid = to_regclass(r.table_name)
      AND c.conname = r.check_name AND c.contype = 'c' AND c.convalidated
)";
        // Index and check issues come first, then credit-note findings, then payment findings,
        // each awaited in turn on the same connection.
        var indexIssues = (await connection.QueryAsync<string>(sql)).AsEnumerable();
        return indexIssues
            .Concat(await CreditNoteReplayChecks.CheckAsync(connection))
            .Concat(await PaymentReplayChecks.CheckAsync(connection))
            .ToArray();
    }

    internal static async Task<IReadOnlyCollection<string>> CheckTriggersAsync(NpgsqlConnection connection)
    {
        // A trigger passes only if it is user-defined, enabled in origin or always mode, has
        // exactly the listed type value and calls the named function.
        const string sql = @"WITH required(table_name, trigger_name, function_name, trigger_type) AS (
    VALUES ('sales_credit_note_line_links', 'tr_enforce_sales_credit_note_return_limit', 'enforce_sales_credit_note_return_limit', 23),
           ('purchase_credit_note_line_links', 'tr_enforce_purchase_credit_note_return_limit', 'enforce_purchase_credit_note_return_limit', 23),
           ('inventory_movements', 'trg_inventory_movements_balance', 'product_stock_balance_apply', 29)
)
SELECT r.table_name || ': missing/disabled/miswired trigger ' || r.trigger_name
FROM required r
WHERE NOT EXISTS (
    SELECT 1 FROM pg_trigger t
    JOIN pg_proc p ON p.oid = t.tgfoid
    WHERE t.tgrelid = to_regclass(r.table_name)
      AND t.tgname = r.trigger_name AND NOT t.tgisinternal
      AND t.tgenabled IN ('O', 'A')
      AND t.tgtype = r.trigger_type AND p.proname = r.function_name
)";
        return (await connection.QueryAsync<string>(sql)).AsList();
    }
}
