/*
 * Verifies, for both purchase and sales, that credit-note lines reversing a quantity of an earlier
 * order line have the schema they need and consistent data. Two gates run first: the column on
 * both line tables, then the exact set of enabled guard triggers. If either gate fails, one
 * message is returned and nothing else runs. Each domain then gets a constraint and index check, a
 * check of every reversal line, and a check of the running total against each source line, all
 * collected into one list.
 */
using System.Collections.Concurrent;
using Dapper;
using Npgsql;

internal static class QuantityReversalChecks
{
    /// <summary>
    /// The optional transaction is passed to every query, so the checks can see uncommitted changes
    /// made in the same transaction.
    /// </summary>
    internal static async Task<IReadOnlyCollection<string>> CheckAsync(
        NpgsqlConnection connection, NpgsqlTransaction? transaction = null
    )
    {
        if (await connection.ExecuteScalarAsync<int>(@"SELECT COUNT(*) FROM information_schema.columns WHERE table_schema='public'
    AND table_name IN ('purchase_order_lines','sales_order_lines') AND column_name='source_quantity_line_id'", transaction: transaction) != 2)
            return ["Migration 20261010_006_quantity_credit_allocations.sql is required."];
        // tgenabled 'O' or 'A' means the trigger is enabled. tgtype 29 is a row-level AFTER
        // INSERT/UPDATE/DELETE trigger and 27 a row-level BEFORE UPDATE/DELETE trigger. The total
        // must be exactly 11, so a missing or extra match fails.
        if (await connection.ExecuteScalarAsync<int>(@"SELECT COUNT(*) FROM pg_trigger t JOIN pg_proc p ON p.oid=t.tgfoid WHERE t.tgenabled IN ('O','A') AND (
    (t.tgrelid IN ('purchase_order_lines'::regclass,'sales_order_lines'::regclass,
        'purchase_credit_note_line_links'::regclass,'sales_credit_note_line_links'::regclass) AND (
        (t.tgname LIKE 'ct_%_quantity_reversal_%' AND p.proname='enforce_quantity_reversal' AND t.tgtype=29 AND t.tgdeferrable AND t.tginitdeferred) OR
        (t.tgname LIKE 'tr_%_quantity_reversal_%' AND p.proname='protect_quantity_reversal' AND t.tgtype=27))) OR
    (t.tgrelid IN ('purchase_orders'::regclass,'sales_orders'::regclass) AND t.tgname LIKE 'tr_%_quantity_reversal_order'
        AND p.proname='protect_quantity_reversal_order' AND t.tgtype=27) OR
    (t.tgrelid='document_links'::regclass AND t.tgname='tr_quantity_reversal_document_link'
        AND p.proname='protect_quantity_reversal_document_link' AND t.tgtype=27))", transaction: transaction) != 11)
            return ["Quantity reversal monetary guards are missing or disabled."];
        var issues = new List<string>();
        foreach (var domain in new[] { "purchase", "sales" })
        {
            // Exactly two validated constraints are expected. One is the named check that mentions
            // the column. The other is a self-referencing foreign key on it whose confdeltype 'r'
            // means ON DELETE RESTRICT.
            int constraints = await connection.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM pg_constraint WHERE conrelid=@tableName::regclass AND convalidated AND (\n" +
                "    (contype='c' AND conname=@checkName AND pg_get_constraintdef(oid) LIKE '%source_quantity_line_id%') OR\n" +
                "    (contype='f' AND pg_get_constraintdef(oid) LIKE 'FOREIGN KEY (source_quantity_line_id)%' AND confrelid=conrelid AND confdeltype='r'))",
                new { tableName = domain + "_order_lines", checkName = "ck_" + domain + "_serial_reversal" }, transaction);
            bool index = await connection.ExecuteScalarAsync<bool>(
                @"SELECT EXISTS (SELECT 1 FROM pg_index i JOIN pg_class c ON c.oid=i.indexrelid
    WHERE c.relname=@indexName AND i.indisvalid AND i.indisready AND i.indpred IS NOT NULL AND i.indrelid=@tableName::regclass)",
                new { indexName = "ix_" + domain + "_quantity_reversal_source", tableName = domain + "_order_lines" }, transaction);
            // Adds at most one message per domain, and the data queries below still run.
            if (constraints != 2 || !index) issues.Add(domain + " quantity reversal constraint/index is missing.");
            string unitPriceColumn = domain == "purchase" ? "unit_cost" : "unit_price";
            // A reversal line is flagged when its source line or credit link is missing or
            // mismatched, or its quantity is not positive. It is also flagged when it chains from
            // another reversal or serial line, or differs from the source in product, price, tax
            // or lot. Other failures are unposted or wrong-typed documents, null or negative
            // reversal amounts, or no document link from the source to the credit document.
            issues.AddRange(await connection.QueryAsync<string>($@"SELECT '{domain}:' || c.id || ' invalid quantity reversal source' FROM {domain}_order_lines c
LEFT JOIN {domain}_order_lines s ON s.id=c.source_quantity_line_id
LEFT JOIN {domain}_credit_note_line_links l ON l.credit_{domain}_order_line_id=c.id
LEFT JOIN {domain}_orders co ON co.id=c.{domain}_order_id LEFT JOIN documents cd ON cd.id=co.document_id
LEFT JOIN {domain}_orders so ON so.id=s.{domain}_order_id LEFT JOIN documents sd ON sd.id=so.document_id
WHERE c.source_quantity_line_id IS NOT NULL AND (s.id IS NULL OR l.id IS NULL OR l.source_{domain}_order_line_id<>s.id
    OR l.quantity<>c.quantity OR c.quantity<=0 OR c.source_serial_entry_id IS NOT NULL
    OR s.source_quantity_line_id IS NOT NULL OR s.source_serial_entry_id IS NOT NULL OR s.serial_gross_amount IS NOT NULL
    OR (c.product_id,c.{unitPriceColumn},c.tax_rate,c.lot_id) IS DISTINCT FROM (s.product_id,s.{unitPriceColumn},s.tax_rate,s.lot_id)
    OR cd.status<>'posted' OR cd.document_type_code<>'{domain}_credit_note' OR sd.status<>'posted'
    OR sd.document_type_code NOT IN ('{domain}_invoice','{(domain == "purchase" ? "purchase_receipt" : "sales_delivery")}')
    OR c.reversal_net_amount IS NULL OR c.reversal_tax_amount IS NULL OR c.reversal_net_amount<0 OR c.reversal_tax_amount<0
    OR NOT EXISTS (SELECT 1 FROM document_links dl WHERE dl.source_document_id=sd.id AND dl.target_document_id=cd.id AND dl.link_type=cd.document_type_code))
ORDER BY c.id LIMIT 100", transaction: transaction));
            // Only source lines with at least one quantity-linked credit are grouped; legacy
            // counts links whose credit line points elsewhere. Sums must equal the source amounts
            // pro-rated by reversed quantity. For example, a discount of 10.00 on 4 units with 1
            // reversed expects ROUND(10*1/4,2)=2.50.
            issues.AddRange(await connection.QueryAsync<string>($@"WITH used AS (SELECT l.source_{domain}_order_line_id AS id,SUM(l.quantity) AS quantity,
    SUM(c.line_discount_amount) AS discount,SUM(c.line_global_discount_amount) AS global_discount,
    SUM(c.reversal_net_amount) AS net,SUM(c.reversal_tax_amount) AS tax,
    COUNT(*) FILTER (WHERE c.source_quantity_line_id IS DISTINCT FROM l.source_{domain}_order_line_id) AS legacy
    FROM {domain}_credit_note_line_links l JOIN {domain}_order_lines c ON c.id=l.credit_{domain}_order_line_id
    GROUP BY l.source_{domain}_order_line_id HAVING COUNT(c.source_quantity_line_id)>0)
SELECT '{domain}:' || s.id || ' incoherent cumulative quantity reversal budget' FROM used u
JOIN {domain}_order_lines s ON s.id=u.id JOIN {domain}_orders o ON o.id=s.{domain}_order_id
JOIN documents d ON d.id=o.document_id CROSS JOIN LATERAL report_{domain}_line_amounts(d.document_type_code,o.id) a
WHERE a.line_id=s.id AND (u.legacy<>0 OR u.quantity>s.quantity OR s.quantity<=0
    OR u.discount IS DISTINCT FROM ROUND(s.line_discount_amount*u.quantity/NULLIF(s.quantity,0),2)
    OR u.global_discount IS DISTINCT FROM ROUND(s.line_global_discount_amount*u.quantity/NULLIF(s.quantity,0),2)
    OR u.net IS DISTINCT FROM ROUND(a.line_subtotal*u.quantity/NULLIF(s.quantity,0),2)
    OR u.tax IS DISTINCT FROM ROUND(a.line_tax*u.quantity/NULLIF(s.quantity,0),2)) ORDER BY s.id LIMIT 100", transaction: transaction));
        }
        // Each data query adds at most 100 messages per domain, ordered by line id.
        return issues;
    }
}
