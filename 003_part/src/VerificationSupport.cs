/*
 * Verifies that exact serial-amount and serial-reversal support exists in the schema and that
 * stored order lines agree with their per-serial rows. Each check counts required columns and
 * triggers first and returns a single message at the first missing piece, so the data queries
 * never run against a schema that lacks their columns. The reversal check repeats its constraint,
 * index and data queries for the purchase and sales sides, filling table and column names into one
 * SQL template.
 */
using Dapper;
using Npgsql;

internal static class SerialLineAmountChecks
{
    internal static async Task<IReadOnlyCollection<string>> CheckAsync(NpgsqlConnection connection)
    {
        // The row-value IN list ties each trigger name to its table. Only enabled, deferrable,
        // initially deferred triggers that call the shared function are counted, so four means all
        // are present.
        const string triggerQuery = @"SELECT COUNT(*) FROM pg_trigger t JOIN pg_proc p ON p.oid = t.tgfoid
WHERE (t.tgrelid, t.tgname) IN (
    ('purchase_order_lines'::regclass, 'ct_purchase_serial_line_amount'),
    ('purchase_order_line_serials'::regclass, 'ct_purchase_serial_snapshot_amount'),
    ('sales_order_lines'::regclass, 'ct_sales_serial_line_amount'),
    ('sales_order_line_serials'::regclass, 'ct_sales_serial_snapshot_amount'))
  AND t.tgenabled IN ('O', 'A') AND t.tgdeferrable AND t.tginitdeferred
  AND p.proname = 'enforce_serial_line_amount'";
        const string columnQuery = @"SELECT COUNT(*) FROM information_schema.columns
WHERE table_schema = 'public' AND table_name IN ('sales_order_lines', 'purchase_order_lines')
  AND column_name = 'serial_gross_amount'";
        // Only lines with serial_gross_amount set are checked. A line with no serial rows gets a
        // null sum and a count of zero from the lateral join, so a stored amount of 100 with no
        // serials is reported, because IS DISTINCT FROM treats null as a comparable value.
        const string issueQuery = @"WITH drift AS (
    SELECT 'purchase:' || line.id AS reference
    FROM purchase_order_lines line
    LEFT JOIN LATERAL (SELECT SUM(purchase_price) AS gross, COUNT(*) AS qty
        FROM purchase_order_line_serials WHERE purchase_order_line_id = line.id) units ON TRUE
    WHERE line.serial_gross_amount IS NOT NULL
      AND (line.serial_gross_amount IS DISTINCT FROM units.gross OR line.quantity <> units.qty)
    UNION ALL
    SELECT 'sales:' || line.id AS reference
    FROM sales_order_lines line
    LEFT JOIN LATERAL (SELECT SUM(sale_price) AS gross, COUNT(*) AS qty
        FROM sales_order_line_serials WHERE sales_order_line_id = line.id) units ON TRUE
    WHERE line.serial_gross_amount IS NOT NULL
      AND (line.serial_gross_amount IS DISTINCT FROM units.gross OR line.quantity <> units.qty)
) SELECT reference || ' serial amount/quantity mismatch' FROM drift ORDER BY reference LIMIT 100";
        // Two columns are expected, one per order-line table, and this test runs before the
        // trigger test and the data query.
        if (await connection.ExecuteScalarAsync<int>(columnQuery) != 2) return ["Migration 20261006_001_exact_serial_line_amounts.sql is required."];
        if (await connection.ExecuteScalarAsync<int>(triggerQuery) != 4) return ["Exact serial amount constraint triggers are missing or disabled."];
        return (await connection.QueryAsync<string>(issueQuery)).AsList();
    }
}

internal static class SerialReversalChecks
{
    internal static async Task<IReadOnlyCollection<string>> CheckAsync(NpgsqlConnection connection)
    {
        // Three columns on each of two tables give six.
        const string columnQuery = @"SELECT COUNT(*) FROM information_schema.columns WHERE table_schema = 'public'
  AND table_name IN ('sales_order_lines', 'purchase_order_lines')
  AND column_name IN ('source_serial_entry_id', 'reversal_net_amount', 'reversal_tax_amount')";
        const string triggerQuery = @"SELECT COUNT(*) FROM pg_trigger t JOIN pg_proc p ON p.oid = t.tgfoid
WHERE (t.tgrelid, t.tgname) IN (
    ('purchase_order_lines'::regclass, 'ct_purchase_serial_reversal'),
    ('purchase_credit_note_line_links'::regclass, 'ct_purchase_serial_reversal_link'),
    ('sales_order_lines'::regclass, 'ct_sales_serial_reversal'),
    ('sales_credit_note_line_links'::regclass, 'ct_sales_serial_reversal_link'))
  AND t.tgenabled IN ('O', 'A') AND t.tgdeferrable AND t.tginitdeferred AND t.tgtype = 29
  AND p.proname = 'enforce_serial_reversal_source'";
        // Only one guard trigger is required, so this returns a boolean rather than a count.
        const string guardQuery = @"SELECT EXISTS (SELECT 1 FROM pg_trigger t JOIN pg_proc p ON p.oid = t.tgfoid
    WHERE t.tgrelid = 'document_links'::regclass AND t.tgname = 'tr_serial_reversal_document_link'
        AND t.tgenabled IN ('O', 'A') AND t.tgtype = 27 AND p.proname = 'protect_serial_reversal_document_link')";
        if (await connection.ExecuteScalarAsync<int>(columnQuery) != 6)
            return ["Migration 20261006_002_exact_serial_reversals.sql is required."];
        if (await connection.ExecuteScalarAsync<int>(triggerQuery) != 4)
            return ["Exact serial reversal triggers are missing or disabled."];
        if (!await connection.ExecuteScalarAsync<bool>(guardQuery))
            return ["Exact serial reversal document-link guard is missing or disabled."];

        // Missing schema pieces above cause an early return, but per-domain constraint problems
        // are only collected, and that domain's data query still runs.
        var issues = new List<string>();
        foreach (var domain in new[] { "purchase", "sales" })
        {
            // A result of two means both the domain's named check and its named foreign key exist
            // and are validated.
            const string constraintSql = @"SELECT COUNT(*) FROM pg_constraint WHERE conrelid = @tableName::regclass AND convalidated
    AND (conname = @checkName AND contype = 'c' OR conname = @fkName AND contype = 'f')";
            // The index must be unique, usable and partial, meaning it has a predicate.
            const string indexSql = @"SELECT EXISTS (SELECT 1 FROM pg_index i JOIN pg_class c ON c.oid = i.indexrelid
    WHERE c.relname = @indexName AND i.indisunique AND i.indisvalid AND i.indisready
        AND i.indrelid = @tableName::regclass AND i.indpred IS NOT NULL)";
            var constraints = await connection.ExecuteScalarAsync<int>(constraintSql, new
            {
                tableName = domain + "_order_lines",
                checkName = "ck_" + domain + "_serial_reversal",
                fkName = "fk_" + domain + "_reversal_entry"
            });
            var index = await connection.ExecuteScalarAsync<bool>(indexSql, new
            {
                indexName = "ux_" + domain + "_serial_reversal_entry",
                tableName = domain + "_order_lines"
            });
            if (constraints != 2 || !index)
            {
                issues.Add(domain + " exact reversal constraints/index are missing or invalid.");
            }
            // Purchase lines compare unit_cost with the serial's purchase_price and also require
            // sale_price to match planned_sale_price. Sales lines compare unit_price with
            // sale_price and add no extra clause.
            var cost = domain == "purchase" ? "unit_cost" : "unit_price";
            var serialAmount = domain == "purchase" ? "purchase_price" : "sale_price";
            var saleCheck = domain == "purchase" ? "OR c.sale_price <> s.planned_sale_price" : "";
            // A line that names a source serial entry is reported if the serial, its original line
            // or the credit-note link is missing. It is also reported if price, product or tax
            // rate differs from the source, or if it is not a single unit on a posted credit note
            // of its domain. The remaining cases are when no posted invoice or receipt/delivery of
            // the source order links to that credit note with the credit note's type as link type,
            // and when reversal amounts are null or negative.
            var sql = $"""
SELECT '{domain}:' || c.id || ' invalid exact serial reversal source'
FROM {domain}_order_lines c
LEFT JOIN {domain}_order_line_serials s ON s.id = c.source_serial_entry_id
LEFT JOIN {domain}_credit_note_line_links l ON l.credit_{domain}_order_line_id = c.id
LEFT JOIN {domain}_order_lines src ON src.id = s.{domain}_order_line_id
LEFT JOIN {domain}_orders co ON co.id = c.{domain}_order_id
LEFT JOIN documents d ON d.id = co.document_id
WHERE c.source_serial_entry_id IS NOT NULL AND (s.id IS NULL OR src.id IS NULL OR l.id IS NULL
    OR l.source_{domain}_order_line_id <> src.id OR c.{cost} <> s.{serialAmount}
    {saleCheck}
    OR c.product_id IS DISTINCT FROM src.product_id OR c.tax_rate <> src.tax_rate
    OR d.document_type_code <> '{domain}_credit_note' OR d.status <> 'posted' OR c.quantity <> 1
    OR NOT EXISTS (SELECT 1 FROM {domain}_orders so JOIN documents sd ON sd.id = so.document_id
        JOIN document_links dl ON dl.source_document_id = sd.id AND dl.target_document_id = d.id
            AND dl.link_type = d.document_type_code
        WHERE so.id = src.{domain}_order_id AND sd.status = 'posted'
            AND sd.document_type_code IN ('{domain}_invoice', '{(domain == "purchase" ? "purchase_receipt" : "sales_delivery")}'))
    OR c.reversal_net_amount IS NULL OR c.reversal_tax_amount IS NULL
    OR c.reversal_net_amount < 0 OR c.reversal_tax_amount < 0)
ORDER BY c.id LIMIT 100
""";
            // Both domains add to one list, purchase first, each capped at 100 rows.
            issues.AddRange(await connection.QueryAsync<string>(sql));
        }
        return issues;
    }
}
