/*
 * Runs in one of three modes chosen by command-line arguments: backup verification, database
 * re-seeding, or, by default, a set of coherence checks against a PostgreSQL database through
 * Npgsql and Dapper. In check mode, each entry pairs a code and a title with a delegate. The
 * delegate receives the one shared open connection and returns the issue messages it found; an
 * empty result means the rule holds. The checks run one after another in list order. Their results
 * are printed as PASS/FAIL lines followed by a JSON summary. The returned integer is the exit
 * code: 0 when every check passes, 1 otherwise.
 */
using System.Text.Json;
using Dapper;
using Npgsql;

/// <summary>
/// Holds no state of its own. Every value lives in locals of RunAsync, so each call builds its own
/// check list and its own connection.
/// </summary>
public static class CoherenceVerifier
{
    /// <summary>
    /// Flag arguments such as --seed must equal the flag text exactly, ignoring case. Valued
    /// arguments are found by prefix and split at their first '='. Exceptions thrown before the
    /// check loop are not caught here and leave the method instead of producing an exit code. These
    /// include a rejected flag combination, a missing backup argument, a seeding failure, or a
    /// failure to open the connection.
    /// </summary>
    public static async Task<int> RunAsync(string[] args)
    {
        // The connection string is taken from a --connection= argument first, then the
        // GARVILIO_CONNECTION environment variable, then the built-in default. Split('=', 2) splits
        // on the first '=' only, so the '=' signs inside the connection string stay in the value.
        // A bare "--connection=" gives an empty string rather than null, so it does not fall back
        // to the later sources.
        var connectionString =
            args.FirstOrDefault(a => a.StartsWith("--connection=", StringComparison.OrdinalIgnoreCase))?.Split('=', 2)[1]
            ?? Environment.GetEnvironmentVariable("GARVILIO_CONNECTION")
            ?? "Host=localhost;Port=5433;Database=dorlera;Username=garvilio_app;Password=change_me;Pooling=true;Minimum Pool Size=1;Maximum Pool Size=10";

        // Backup verification is tested before seeding, so it wins the choice of mode. That is why
        // its combination with --seed is rejected explicitly inside this branch, rather than one
        // flag being silently ignored.
        if (args.Contains("--verify-backup", StringComparer.OrdinalIgnoreCase))
        {
            // Throwing here means neither verification nor seeding starts, and the caller sees the
            // exception message rather than a return value.
            if (args.Contains("--seed", StringComparer.OrdinalIgnoreCase))
                throw new InvalidOperationException("backup_seed_combination_forbidden");
            // Uses the same prefix-and-split pattern as the connection string. A bare
            // "--pg-tools=" yields an empty string, which passes the null test below and is handed
            // on unchanged.
            var pgTools = args.FirstOrDefault(a => a.StartsWith("--pg-tools=", StringComparison.OrdinalIgnoreCase))?.Split('=', 2)[1];
            // Only an absent argument is rejected; the content of the value is not inspected in
            // this method.
            if (pgTools == null) throw new InvalidOperationException("backup_tools_required");
            // Follows the same rules as the tools path: absent gives null and throws, while
            // present but empty passes through.
            var backupDirectory = args.FirstOrDefault(a => a.StartsWith("--backup-directory=", StringComparison.OrdinalIgnoreCase))?.Split('=', 2)[1];
            // All inputs are resolved before the verification call, so a missing directory is
            // reported before any database work starts.
            if (backupDirectory == null) throw new InvalidOperationException("backup_directory_required");
            // The connection string used here is the one resolved at the top of the method, so
            // --connection and the environment variable apply to backup verification as well.
            var result = await DatabaseBackupVerification.RunAsync(connectionString, pgTools, backupDirectory, false);
            // The verification result is written through string interpolation, so the line shows
            // whatever the result type's string form produces.
            Console.WriteLine($"Verified backup: {result}");
            // This branch has no path that returns 1. A verification problem changes the outcome
            // only if it surfaces as an exception.
            return 0;
        }

        // Seeding is reached only when --verify-backup is absent, because that branch returns
        // first. It uses the same resolved connection string as the checks.
        if (args.Contains("--seed", StringComparer.OrdinalIgnoreCase))
        {
            Console.WriteLine("Re-seeding database...");
            // The success line below is written only after SeedAsync completes. An exception from
            // seeding skips it and propagates out of RunAsync.
            await DatabaseSeeder.SeedAsync(connectionString);
            Console.WriteLine("Database re-seeded successfully!");
            // Seeding mode ends here, so re-seeding and checking never happen in the same run; a
            // second run without --seed is needed to check the seeded data.
            return 0;
        }

        // The list order is both the execution order and the report order. Each delegate must
        // return a countable collection of messages. For the inline SQL checks, each returned row
        // is itself a message built by string concatenation, so any row at all marks the check as
        // failed. Most inline queries select rows that break a rule, such as duplicates,
        // mismatched totals or invalid states. The schema checks instead compare expected object
        // names against catalog results.
        var checks = new List<CoherenceCheck>
        {
            new("sales.carts", "Unposted carts remain bounded, owner-scoped and replayable", SalesCartChecks.CheckAsync),
            new("sales.proformas", "Proformas remain immutable commercial offers without financial postings", ProformaChecks.CheckAsync),
            new("sales.proforma_conversions", "Complete proforma conversions preserve unique source and target line links", ProformaConversionChecks.CheckAsync),
            new("schema.required_indexes", "Critical DB guards exist", async conn =>
            {
                // Every name here must exist in the public schema. The lookup below searches both
                // the index and the constraint catalogs, so an entry may name either kind of
                // object. Adding a name to this array is enough to make the check demand it.
                var required = new[]
                {
                    "ux_purchase_orders_supplier_invoice_active",
                    "ux_inventory_movements_reference",
                    "ux_product_serial_units_imei_normalized",
                    "uq_sales_order_line_serials_unit",
                    "ux_sales_credit_note_line_links_credit_line",
                    "ux_purchase_credit_note_line_links_credit_line",
                    "ux_document_links_unique",
                    "ux_supplier_ledger_document_entry",
                    "ux_customer_ledger_document_entry",
                    "ux_supplier_payments_source_document",
                    "ux_customer_payments_source_document",
                    "ux_cash_journal_entries_document_type",
                    "ux_cash_sessions_active_register",
                    "ux_treasury_accounts_code",
                    "ix_treasury_accounts_type_active",
                    "ux_treasury_movements_idempotency",
                    "ix_treasury_movements_source_date",
                    "ix_treasury_movements_destination_date",
                    "ix_treasury_movements_session_date",
                    "ux_cash_journal_entries_treasury_movement",
                    "ux_company_branding_one_active",
                    "ck_document_series_period_kind",
                    "ck_document_series_prefix_not_blank",
                    "ck_document_series_prefix_format",
                    "ck_document_series_name_not_blank",
                    "ux_document_render_archives_document_kind",
                    "ix_document_render_archives_type_generated",
                    "ux_product_label_print_one_active",
                    "ix_cash_journal_entries_session_date",
                    "ix_purchase_order_lines_lot_id",
                    "ux_ops_update_releases_channel_version",
                    "ux_ops_update_releases_current_channel",
                    "ck_ops_update_releases_rollout",
                    "ck_ops_update_releases_package_url_https",
                    "ck_ops_update_releases_sha256",
                    "ck_customer_money_movements_kind",
                    "ck_customer_money_movements_amount",
                    "ux_customer_money_movements_idempotency",
                    "ix_customer_money_movements_customer_date",
                    "fk_customer_ledger_entries_money_movement",
                    "ux_customer_ledger_money_movement_entry",
                    "ck_customer_settlements_amount",
                    "ck_customer_settlements_kind",
                    "ux_customer_settlements_idempotency",
                    "ix_customer_settlements_debit",
                    "ix_customer_settlements_credit",
                    "ck_supplier_money_movements_kind",
                    "ck_supplier_money_movements_amount",
                    "ux_supplier_money_movements_idempotency",
                    "ix_supplier_money_movements_supplier_date",
                    "fk_supplier_ledger_entries_money_movement",
                    "ux_supplier_ledger_money_movement_entry",
                    "ck_supplier_settlements_amount",
                    "ck_supplier_settlements_kind",
                    "ux_supplier_settlements_idempotency",
                    "ix_supplier_settlements_debit",
                    "ix_supplier_settlements_credit",
                    "ux_cash_journal_entries_customer_movement_type",
                    "ux_cash_journal_entries_supplier_movement_type"
                };
                // pg_indexes supplies index names and pg_constraint supplies constraint names.
                // UNION removes the duplicate when an object appears in both under the same name.
                // The array is bound as a PostgreSQL array parameter for ANY, so a single round
                // trip covers every name.
                var existing = (await conn.QueryAsync<string>("""
                    SELECT indexname
                    FROM pg_indexes
                    WHERE schemaname = 'public'
                      AND indexname = ANY(@Names)
                    UNION
                    SELECT conname
                    FROM pg_constraint
                    WHERE connamespace = 'public'::regnamespace
                      AND conname = ANY(@Names)
                    """, new { Names = required })).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Messages follow the order of the required array. Example: if only
                // ux_treasury_accounts_code is absent, the result is the single message "Missing
                // guard: ux_treasury_accounts_code". If every name exists, the array is empty and
                // the check passes.
                return required.Where(x => !existing.Contains(x)).Select(x => "Missing guard: " + x).ToArray();
            }),
            new("schema.restore_guard_drift", "Serial loss guards and register-scoped cash guard are current", RestoreGuardChecks.CheckAsync),
            new("schema.request_idempotency_guards", "Active request IDs have valid unique indexes and validated checks", StockAndPostingChecks.CheckRequestGuardsAsync),
            new("schema.return_limit_triggers", "Return limits and stock projection triggers are enabled", StockAndPostingChecks.CheckTriggersAsync),
            new("documents.series", "Document series exist for core purchase/sales types", async conn =>
            {
                // Each of these document types needs at least one active series row; the number of
                // active rows per type does not matter.
                var required = new[] { "purchase_receipt", "purchase_invoice", "purchase_order", "sales_delivery", "sales_invoice", "sales_credit_note", "purchase_credit_note" };
                // Several active series for one type collapse into a single set entry, so
                // duplicates are neither failed nor reported here. A type that has only inactive
                // series counts as missing.
                var found = (await conn.QueryAsync<string>(
                    "SELECT document_type_code \n                     FROM document_series \n                     WHERE is_active = TRUE\n                       AND document_type_code = ANY(@Required)",
                    new { Required = required })).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Example: with no active purchase_credit_note series, the message is "Missing
                // active document series: purchase_credit_note".
                return required.Where(x => !found.Contains(x)).Select(x => "Missing active document series: " + x).ToArray();
            }),
            new("documents.line_discounts", "Line discounts are schema-guarded", async conn =>
            {
                // These table and column pairs are compared against the catalog rows below. The
                // SQL repeats the same pairs literally, so both lists must change together;
                // otherwise the check reports columns it never queried for.
                var requiredColumns = new[]
                {
                    ("purchase_order_lines", "discount_percent"),
                    ("sales_order_lines", "discount_percent")
                };
                // Dapper fills the tuple from the selected columns in order. The resulting set
                // relies on tuple equality, which compares both strings ordinally and
                // case-sensitively, the same way the pairs in requiredColumns are compared.
                var columns = (await conn.QueryAsync<(string TableName, string ColumnName)>(
                    @"SELECT table_name AS TableName,
       column_name AS ColumnName
FROM information_schema.columns
WHERE table_schema = 'public'
  AND (table_name, column_name) IN (
      ('purchase_order_lines', 'discount_percent'),
      ('sales_order_lines', 'discount_percent')
  )")).ToHashSet();
                // Check constraints are recorded in pg_constraint rather than as indexes, so this
                // lookup does not consult pg_indexes.
                var checks = (await conn.QueryAsync<string>(
                    @"SELECT conname
FROM pg_constraint
WHERE connamespace = 'public'::regnamespace
  AND conname = ANY(@Names)",
                    new
                    {
                        Names = new[]
                        {
                            "ck_purchase_order_lines_discount_percent",
                            "ck_sales_order_lines_discount_percent"
                        }
                    })).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Column failures are added first, so missing columns are listed before missing
                // guards in the output.
                var failures = new List<string>();
                // Example: if sales_order_lines has no discount_percent column, the message is
                // "Missing column: sales_order_lines.discount_percent".
                failures.AddRange(requiredColumns
                    .Where(x => !columns.Contains(x))
                    .Select(x => "Missing column: " + x.Item1 + "." + x.Item2));
                // Each constraint is tested by its own literal. Renaming a constraint means
                // changing it here and in the parameter array above, or it will always be reported
                // missing.
                if (!checks.Contains("ck_purchase_order_lines_discount_percent"))
                    failures.Add("Missing guard: ck_purchase_order_lines_discount_percent");
                // The two tests are independent, so both messages appear when neither constraint
                // exists.
                if (!checks.Contains("ck_sales_order_lines_discount_percent"))
                    failures.Add("Missing guard: ck_sales_order_lines_discount_percent");
                // An empty list means both columns and both constraints were found, and the check
                // passes.
                return failures;
            }),
            new("documents.credit_note_links", "Credit note links are schema-guarded", async conn =>
            {
                // information_schema.tables lists views as well as base tables, so a view with one
                // of these names would also satisfy this part of the check.
                var required = new[] { "sales_credit_note_line_links", "purchase_credit_note_line_links" };
                // The case-insensitive set makes the comparison below ignore letter case in the
                // returned table names.
                var tables = (await conn.QueryAsync<string>(
                    @"SELECT table_name
FROM information_schema.tables
WHERE table_schema = 'public'
  AND table_name = ANY(@Names)",
                    new { Names = required })).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Guard names are searched in both the constraint and the index catalogs. The same
                // eight names appear again in the loop below. A name present only in the loop
                // would always be reported missing, and a name present only in this query would
                // never be reported.
                var guards = (await conn.QueryAsync<string>(
                    @"SELECT conname
FROM pg_constraint
WHERE connamespace = 'public'::regnamespace
  AND conname = ANY(@Names)
UNION
SELECT indexname
FROM pg_indexes
WHERE schemaname = 'public'
  AND indexname = ANY(@Names)",
                    new
                    {
                        Names = new[]
                        {
                            "ck_document_links_type",
                            "ux_document_links_unique",
                            "ux_sales_credit_note_line_links_credit_line",
                            "ck_sales_credit_note_line_links_quantity",
                            "ux_purchase_credit_note_line_links_credit_line",
                            "ck_purchase_credit_note_line_links_quantity",
                            "ck_product_serial_units_return_status",
                            "fk_purchase_order_lines_lot"
                        }
                    })).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Missing tables are listed first, then missing guards, each group in the order of
                // its own array.
                var failures = new List<string>();
                // Example: without the purchase link table, the message is "Missing table:
                // purchase_credit_note_line_links".
                failures.AddRange(required.Where(x => !tables.Contains(x)).Select(x => "Missing table: " + x));
                // Iterates over the literal list filtered down to the names absent from the query
                // result.
                foreach (var guard in new[]
                {
                    "ck_document_links_type",
                    "ux_document_links_unique",
                    "ux_sales_credit_note_line_links_credit_line",
                    "ck_sales_credit_note_line_links_quantity",
                    "ux_purchase_credit_note_line_links_credit_line",
                    "ck_purchase_credit_note_line_links_quantity",
                    "ck_product_serial_units_return_status",
                    "fk_purchase_order_lines_lot"
                }.Where(x => !guards.Contains(x)))
                    failures.Add("Missing guard: " + guard);
                // An empty list passes; otherwise every absent table and guard appears as its own
                // message.
                return failures;
            }),
            new("documents.no_duplicate_official_numbers", "Official numbers are unique per document type", async conn =>
                (await conn.QueryAsync<string>("""
                    SELECT document_type_code || ':' || official_number || ' count=' || COUNT(*)
                    FROM documents
                    WHERE official_number IS NOT NULL
                    GROUP BY document_type_code, official_number
                    HAVING COUNT(*) > 1
                    """)).AsList()),
            new("documents.render_archives", "Rendered official PDFs are linked to posted documents", async conn =>
                (await conn.QueryAsync<string>("""
                    SELECT dra.file_name || ' invalid archive for document=' || d.id || ' status=' || d.status
                    FROM document_render_archives dra
                    JOIN documents d ON d.id = dra.document_id
                    WHERE d.status <> 'posted'
                       OR d.official_number IS NULL
                       OR dra.official_number <> d.official_number
                       OR dra.document_type_code <> d.document_type_code
                    """)).AsList()),
            new("purchases.no_duplicate_supplier_invoices", "Supplier invoice references are not duplicated", async conn =>
                (await conn.QueryAsync<string>("""
                    SELECT supplier_id || ':' || upper(btrim(supplier_invoice_number)) || ' count=' || COUNT(*)
                    FROM purchase_orders po
                    JOIN documents d ON d.id = po.document_id
                    WHERE d.document_type_code = 'purchase_invoice'
                      AND d.status <> 'cancelled'
                      AND po.supplier_id IS NOT NULL
                      AND po.supplier_invoice_number IS NOT NULL
                      AND btrim(po.supplier_invoice_number) <> ''
                    GROUP BY supplier_id, upper(btrim(supplier_invoice_number))
                    HAVING COUNT(*) > 1
                    """)).AsList()),
            new("purchases.payment_status_amounts", "Posted purchase payment status matches recalculated totals", async conn =>
                (await conn.QueryAsync<string>("""
                    WITH purchase_totals AS (
                        SELECT po.id,
                               COALESCE(d.official_number, po.document_number) AS number,
                               po.payment_status,
                               po.paid_amount,
                               COALESCE(SUM(lines.line_total), 0) AS total
                        FROM purchase_orders po
                        JOIN documents d ON d.id = po.document_id
                        CROSS JOIN LATERAL report_purchase_line_totals(d.document_type_code, po.id) AS lines(line_total)
                        WHERE d.status = 'posted'
                          AND d.document_type_code IN ('purchase_receipt', 'purchase_invoice')
                        GROUP BY po.id, d.official_number, po.document_number, po.payment_status, po.paid_amount
                    )
                    SELECT number || ' payment_status=' || payment_status || ' paid=' || paid_amount || ' total=' || total
                    FROM purchase_totals
                    WHERE (payment_status = 'paid' AND paid_amount <> total)
                       OR (payment_status = 'pending' AND paid_amount <> 0)
                       OR (payment_status = 'partial' AND NOT (paid_amount > 0 AND paid_amount < total))
                       OR payment_status NOT IN ('paid', 'pending', 'partial')
                    """)).AsList()),
            new("inventory.no_duplicate_movements", "Inventory movements are idempotent by reference", async conn =>
                (await conn.QueryAsync<string>("""
                    SELECT reference_type || ':' || reference_id || ':' || movement_type || ':' || product_id || ' count=' || COUNT(*)
                    FROM inventory_movements
                    WHERE reference_type IS NOT NULL
                      AND reference_id IS NOT NULL
                    GROUP BY reference_type, reference_id, movement_type, product_id
                    HAVING COUNT(*) > 1
                    """)).AsList()),
            new("inventory.movement_references", "Inventory movement references resolve to posted lines", async conn =>
                (await conn.QueryAsync<string>(
                    @"WITH refs AS (
    SELECT im.id,
           im.reference_type,
           im.reference_id,
           CASE WHEN im.reference_id ~ '^[0-9]+$' THEN im.reference_id::BIGINT END AS reference_row_id
    FROM inventory_movements im
    WHERE im.reference_type IN ('purchase_order_line', 'sales_order_line', 'purchase_credit_note_line', 'sales_credit_note_line')
      AND im.reference_id IS NOT NULL
)
SELECT 'movement=' || refs.id || ' unresolved=' || refs.reference_type || ':' || refs.reference_id
FROM refs
LEFT JOIN purchase_order_lines pol
       ON refs.reference_type = 'purchase_order_line'
      AND pol.id = refs.reference_row_id
LEFT JOIN purchase_orders po ON po.id = pol.purchase_order_id
LEFT JOIN documents purchase_doc ON purchase_doc.id = po.document_id
LEFT JOIN sales_order_lines sol
       ON refs.reference_type = 'sales_order_line'
      AND sol.id = refs.reference_row_id
LEFT JOIN sales_orders so ON so.id = sol.sales_order_id
LEFT JOIN documents sales_doc ON sales_doc.id = so.document_id
LEFT JOIN purchase_order_lines pcol
       ON refs.reference_type = 'purchase_credit_note_line'
      AND pcol.id = refs.reference_row_id
LEFT JOIN purchase_orders pco ON pco.id = pcol.purchase_order_id
LEFT JOIN documents purchase_credit_doc ON purchase_credit_doc.id = pco.document_id
LEFT JOIN sales_order_lines scol
       ON refs.reference_type = 'sales_credit_note_line'
      AND scol.id = refs.reference_row_id
LEFT JOIN sales_orders sco ON sco.id = scol.sales_order_id
LEFT JOIN documents sales_credit_doc ON sales_credit_doc.id = sco.document_id
WHERE NOT (
    (refs.reference_type = 'purchase_order_line' AND purchase_doc.status = 'posted')
    OR (refs.reference_type = 'sales_order_line' AND sales_doc.status = 'posted')
    OR (refs.reference_type = 'purchase_credit_note_line' AND purchase_credit_doc.status = 'posted')
    OR (refs.reference_type = 'sales_credit_note_line' AND sales_credit_doc.status = 'posted')
)")).AsList()),
            new("inventory.lot_balances", "Lot balances match posted inventory movements", async conn =>
                (await conn.QueryAsync<string>(
                    @"SELECT il.lot_code || ' expected=' || computed.quantity_on_hand || ' actual=' || COALESCE(ilb.quantity_on_hand, 0)
FROM inventory_lots il
LEFT JOIN inventory_lot_balances ilb ON ilb.lot_id = il.id
JOIN (
    SELECT lot_id, SUM(quantity) AS quantity_on_hand
    FROM inventory_movements
    WHERE lot_id IS NOT NULL
    GROUP BY lot_id
) computed ON computed.lot_id = il.id
WHERE COALESCE(ilb.quantity_on_hand, 0) <> computed.quantity_on_hand")).AsList()),
            new("inventory.product_stock_projection", "Product stock projection matches the inventory ledger", StockAndPostingChecks.CheckStockProjectionAsync),
            new("inventory.count_stock_versions", "Count stock revision guards are installed", InventoryCountStockChecks.CheckAsync),
            new("inventory.count_serial_postings", "Serial count losses retain exact unit and lot links", InventoryCountStockChecks.CheckSerialPostingsAsync),
            new("inventory.count_lot_postings", "Lot count adjustments retain exact lot and variance links", InventoryCountStockChecks.CheckLotPostingsAsync),
            new("inventory.count_cost_snapshots", "Quantity count costs retain full precision and immutable snapshots", InventoryCountCostChecks.CheckAsync),
            new("inventory.serial_state", "Serial/IMEI state is coherent with purchase/sale links", async conn =>
                (await conn.QueryAsync<string>("""
                    SELECT imei || ' has incoherent status=' || status
                    FROM product_serial_units
                    WHERE (status = 'available' AND sale_document_id IS NOT NULL)
                       OR (status = 'sold' AND sale_document_id IS NULL)
                       OR (status = 'returned' AND (sale_document_id IS NULL OR sale_line_id IS NULL OR returned_at IS NULL))
                       OR purchase_document_id IS NULL
                       OR purchase_line_id IS NULL
                    """)).AsList()),
            new("inventory.serial_not_sold_twice", "IMEI units are not sold twice", async conn =>
                (await conn.QueryAsync<string>("""
                    SELECT serial_unit_id || ' count=' || COUNT(*)
                    FROM sales_order_line_serials
                    WHERE id NOT IN (SELECT source_serial_entry_id FROM sales_order_lines WHERE source_serial_entry_id IS NOT NULL)
                    GROUP BY serial_unit_id
                    HAVING COUNT(*) > 1
                    """)).AsList()),
            new("inventory.serial_line_prices", "Serial/IMEI document lines use exact average serial prices", async conn =>
            {
                // Serial purchase prices and planned sale prices are averaged per line and rounded
                // to two decimals. Only lines whose quantity equals the number of recorded serials
                // are compared; lines with any other count are skipped. Example: serials bought at
                // 10.00, 10.00 and 11.00 average 10.333…, which rounds to 10.33, so that line's
                // unit_cost must be exactly 10.33.
                var purchaseIssues = await conn.QueryAsync<string>("""
                    WITH serial_totals AS (
                        SELECT purchase_order_line_id,
                               COUNT(*) AS serial_count,
                               ROUND(AVG(purchase_price), 2) AS avg_purchase_price,
                               ROUND(AVG(planned_sale_price), 2) AS avg_planned_sale_price
                        FROM purchase_order_line_serials
                        GROUP BY purchase_order_line_id
                    )
                    SELECT 'purchase line=' || pol.id || ' unit=' || pol.unit_cost || '/' || pol.sale_price
                        || ' serial_avg=' || st.avg_purchase_price || '/' || st.avg_planned_sale_price
                    FROM purchase_order_lines pol
                    JOIN serial_totals st ON st.purchase_order_line_id = pol.id
                    WHERE pol.quantity = st.serial_count
                      AND (
                          pol.unit_cost <> st.avg_purchase_price
                          OR pol.sale_price <> st.avg_planned_sale_price
                      )
                    """);
                // The sales side applies the same quantity-equals-count rule and compares only
                // unit_price with the rounded average sale price of the line's serials.
                var salesIssues = await conn.QueryAsync<string>("""
                    WITH serial_totals AS (
                        SELECT sales_order_line_id,
                               COUNT(*) AS serial_count,
                               ROUND(AVG(sale_price), 2) AS avg_sale_price
                        FROM sales_order_line_serials
                        GROUP BY sales_order_line_id
                    )
                    SELECT 'sales line=' || sol.id || ' unit=' || sol.unit_price || ' serial_avg=' || st.avg_sale_price
                    FROM sales_order_lines sol
                    JOIN serial_totals st ON st.sales_order_line_id = sol.id
                    WHERE sol.quantity = st.serial_count
                      AND sol.unit_price <> st.avg_sale_price
                    """);
                // Purchase messages come before sales messages. Both deferred results are
                // materialized into a single array here.
                return purchaseIssues.Concat(salesIssues).ToArray();
            }),
            new("inventory.serial_gross_amounts", "New serial line amounts match guarded tracking snapshots", SerialLineAmountChecks.CheckAsync),
            new("documents.serial_reversals", "Exact serial reversals have guarded original entry links and allocations", SerialReversalChecks.CheckAsync),
            new("sales.serial_costs", "Serial cost snapshots reconcile with acquisitions and exact returns", SerialCostChecks.CheckAsync),
            new("inventory.serial_valuation_sources", "Serial stock valuation has one original posted acquisition per unit", InventoryValuationChecks.CheckAsync),
            new("inventory.loss_cost_snapshots", "Manual losses retain guarded costs and exact serial sources", InventoryLossCostChecks.CheckAsync),
            new("documents.rounding_policy", "Document rounding policy is known, immutable and inherited by credits", DocumentRoundingChecks.CheckAsync),
            new("documents.quantity_reversals", "Partial quantity credits preserve cumulative source monetary budgets", conn => QuantityReversalChecks.CheckAsync(conn, null)),
            new("inventory.stock_non_negative", "Product stock quantities are not negative", async conn =>
                (await conn.QueryAsync<string>("""
                    SELECT p.sku || ' stock=' || COALESCE(SUM(im.quantity), 0)
                    FROM products p
                    LEFT JOIN inventory_movements im ON im.product_id = p.id
                    WHERE p.track_inventory = TRUE
                    GROUP BY p.id, p.sku
                    HAVING COALESCE(SUM(im.quantity), 0) < 0
                    """)).AsList()),
            new("sales.walk_in_delivery", "Walk-in sales deliveries are controlled cash sales", async conn =>
                (await conn.QueryAsync<string>("""
                    WITH totals AS (
                        SELECT so.id AS sales_order_id, SUM(lines.line_total) AS total
                        FROM sales_orders so
                        JOIN documents d ON d.id = so.document_id
                        CROSS JOIN LATERAL report_sales_line_totals(d.document_type_code, so.id) AS lines(line_total)
                        GROUP BY so.id
                    )
                    SELECT so.document_number || ' payment=' || so.payment_status || '/' || COALESCE(so.payment_method, '-') || ' paid=' || so.paid_amount || ' total=' || COALESCE(t.total, 0)
                    FROM sales_orders so
                    JOIN documents d ON d.id = so.document_id
                    LEFT JOIN totals t ON t.sales_order_id = so.id
                    WHERE d.document_type_code = 'sales_delivery'
                      AND so.customer_id IS NULL
                      AND (
                            d.counterparty_kind <> 'walk_in_customer'
                            OR so.payment_status <> 'paid'
                            OR COALESCE(so.payment_method, '') <> 'cash'
                            OR so.paid_amount <> COALESCE(t.total, 0)
                            OR EXISTS (
                                SELECT 1
                                FROM customer_ledger_entries cle
                                WHERE cle.document_id = d.id
                            )
                      )
                    """)).AsList()),
            new("cash.walk_in_sales_receipts", "Walk-in paid sales have cash receipts", async conn =>
                (await conn.QueryAsync<string>("""
                    WITH totals AS (
                        SELECT so.id AS sales_order_id,
                               SUM(lines.line_total) AS total
                        FROM sales_orders so
                        JOIN documents d ON d.id = so.document_id
                        CROSS JOIN LATERAL report_sales_line_totals(d.document_type_code, so.id) AS lines(line_total)
                        GROUP BY so.id
                    )
                    SELECT so.document_number || ' missing/mismatched cash receipt'
                    FROM sales_orders so
                    JOIN documents d ON d.id = so.document_id
                    JOIN totals t ON t.sales_order_id = so.id
                    LEFT JOIN cash_journal_entries cash
                      ON cash.source_document_id = d.id
                     AND cash.entry_type = 'cash_sale_receipt'
                    WHERE d.document_type_code = 'sales_delivery'
                      AND d.status = 'posted'
                      AND so.customer_id IS NULL
                      AND so.payment_status = 'paid'
                      AND (
                          cash.id IS NULL
                          OR cash.amount <> t.total
                          OR cash.amount <= 0
                      )
                    """)).AsList()),
            new("cash.walk_in_credit_note_refunds", "Walk-in sales credit notes have cash refunds", async conn =>
                (await conn.QueryAsync<string>("""
                    WITH totals AS (
                        SELECT credit_order.document_id,
                               SUM(lines.line_total) AS total
                        FROM sales_orders credit_order
                        JOIN documents d ON d.id = credit_order.document_id
                        CROSS JOIN LATERAL report_sales_line_totals(d.document_type_code, credit_order.id) AS lines(line_total)
                        GROUP BY credit_order.document_id
                    )
                    SELECT credit_doc.official_number || ' missing/mismatched cash refund'
                    FROM document_links link
                    JOIN documents source_doc ON source_doc.id = link.source_document_id
                    JOIN sales_orders source_order ON source_order.document_id = source_doc.id
                    JOIN documents credit_doc ON credit_doc.id = link.target_document_id
                    JOIN totals t ON t.document_id = credit_doc.id
                    LEFT JOIN cash_journal_entries cash
                      ON cash.source_document_id = credit_doc.id
                     AND cash.entry_type = 'cash_refund'
                    WHERE link.link_type = 'sales_credit_note'
                      AND source_doc.document_type_code = 'sales_delivery'
                      AND source_order.customer_id IS NULL
                      AND credit_doc.document_type_code = 'sales_credit_note'
                      AND credit_doc.status = 'posted'
                      AND (
                          (t.total > 0 AND (cash.id IS NULL OR cash.amount <> -t.total OR cash.amount >= 0))
                          OR (t.total = 0 AND cash.id IS NOT NULL)
                      )
                    """)).AsList()),
            new("cash.entries_have_sessions", "Cash entries belong to valid sessions", async conn =>
                (await conn.QueryAsync<string>("""
                    SELECT 'cash entry=' || cje.id || ' invalid session=' || COALESCE(cje.cash_session_id::TEXT, 'null')
                    FROM cash_journal_entries cje
                    LEFT JOIN cash_sessions cs ON cs.id = cje.cash_session_id
                    WHERE cje.cash_session_id IS NULL
                       OR cs.id IS NULL
                    """)).AsList()),
            new("treasury.accounts", "Treasury accounts exist for register, safe and bank", async conn =>
            {
                // An active account of each listed type is required; inactive accounts do not
                // count.
                var required = new[] { "register_cash", "safe", "bank" };
                // GROUP BY returns each found type once, even when several active accounts share
                // it.
                var found = (await conn.QueryAsync<string>("""
                    SELECT account_type
                    FROM treasury_accounts
                    WHERE is_active = TRUE
                      AND account_type = ANY(@Required)
                    GROUP BY account_type
                    """,
                    new { Required = required })).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Example: with no active bank account, the message is "Missing active treasury
                // account: bank".
                return required.Where(x => !found.Contains(x))
                    .Select(x => "Missing active treasury account: " + x).ToArray();
            }),
            new("treasury.movements", "Treasury movements are append-only and linked coherently", async conn =>
            {
                // A movement is flagged when any of these holds: its amount is not positive; it
                // has neither a source nor a destination; a set account ID points to no account
                // row; or the source and destination are the same account. One-sided movements,
                // with only a source or only a destination, are accepted.
                var movementIssues = await conn.QueryAsync<string>("""
                    SELECT 'treasury movement=' || tm.id || ' invalid account direction'
                    FROM treasury_movements tm
                    LEFT JOIN treasury_accounts src ON src.id = tm.source_account_id
                    LEFT JOIN treasury_accounts dst ON dst.id = tm.destination_account_id
                    WHERE tm.amount <= 0
                       OR (tm.source_account_id IS NULL AND tm.destination_account_id IS NULL)
                       OR (tm.source_account_id IS NOT NULL AND src.id IS NULL)
                       OR (tm.destination_account_id IS NOT NULL AND dst.id IS NULL)
                       OR (tm.source_account_id IS NOT NULL
                           AND tm.source_account_id = tm.destination_account_id)
                    """);
                // Every cash journal entry must link to an existing movement in the same session,
                // with movement_kind equal to the entry type. The movement amount must equal the
                // absolute cash amount, because movements carry positive amounts while cash
                // entries can be negative. Example: a cash entry of -30 needs a movement of 30.
                var cashLinkIssues = await conn.QueryAsync<string>("""
                    SELECT 'cash entry=' || cje.id || ' missing treasury movement'
                    FROM cash_journal_entries cje
                    LEFT JOIN treasury_movements tm ON tm.id = cje.treasury_movement_id
                    WHERE cje.treasury_movement_id IS NULL
                       OR tm.id IS NULL
                       OR tm.cash_session_id <> cje.cash_session_id
                       OR tm.movement_kind <> cje.entry_type
                       OR tm.amount <> ABS(cje.amount)
                    """);
                // Every session except the one numbered CASH-LEGACY must have both a treasury
                // account and a register code.
                var sessionAccountIssues = await conn.QueryAsync<string>("""
                    SELECT 'cash session=' || cs.session_number || ' missing treasury account/register'
                    FROM cash_sessions cs
                    WHERE cs.session_number <> 'CASH-LEGACY'
                      AND (cs.treasury_account_id IS NULL OR cs.register_code IS NULL)
                    """);
                // Messages are grouped as movement problems, then cash-link problems, then session
                // problems.
                return movementIssues.Concat(cashLinkIssues).Concat(sessionAccountIssues).ToArray();
            }),
            new("cash.single_active_session_per_register", "Only one active cash session exists per register", async conn =>
                (await conn.QueryAsync<string>("""
                    SELECT ta.code || ' active cash sessions=' || COUNT(*)
                    FROM cash_sessions
                    JOIN treasury_accounts ta ON ta.id = cash_sessions.treasury_account_id
                    WHERE status IN ('open', 'pending_close')
                    GROUP BY ta.code
                    HAVING COUNT(*) > 1
                    """)).AsList()),
            new("cash.closed_session_reconcile", "Closed cash sessions reconcile counted and theoretical amounts from treasury", async conn =>
                (await conn.QueryAsync<string>("""
                    WITH totals AS (
                        SELECT cs.id AS cash_session_id,
                               COALESCE(SUM(CASE
                                   WHEN tm.destination_account_id = cs.treasury_account_id THEN tm.amount
                                   WHEN tm.source_account_id = cs.treasury_account_id THEN -tm.amount
                                   ELSE 0
                               END), 0)::numeric(18, 2) AS movement_total
                        FROM cash_sessions cs
                        LEFT JOIN treasury_movements tm ON tm.cash_session_id = cs.id
                        GROUP BY cs.id
                    )
                    SELECT cs.session_number || ' counted=' || COALESCE(cs.counted_amount, 0)
                        || ' theoretical=' || COALESCE(cs.theoretical_amount, 0)
                        || ' expected=' || ROUND(COALESCE(t.movement_total, 0), 2)
                    FROM cash_sessions cs
                    LEFT JOIN totals t ON t.cash_session_id = cs.id
                    WHERE cs.status IN ('closed', 'pending_close')
                      AND (
                          (cs.status = 'closed' AND cs.closed_at IS NULL)
                          OR cs.counted_amount IS NULL
                          OR cs.theoretical_amount IS NULL
                          OR cs.difference_amount IS NULL
                          OR cs.theoretical_amount <> ROUND(COALESCE(t.movement_total, 0), 2)
                          OR cs.difference_amount <> ROUND(cs.counted_amount - cs.theoretical_amount, 2)
                      )
                    """)).AsList()),
            new("customers.no_null_ledger", "Customer ledger never stores walk-in rows", async conn =>
                (await conn.QueryAsync<string>("""
                    SELECT 'customer_ledger_entries contains null customer rows: ' || COUNT(*)
                    FROM customer_ledger_entries
                    WHERE customer_id IS NULL
                    HAVING COUNT(*) > 0
                    """)).AsList()),
            new("sales.invoice_customer_profile", "Sales invoices have complete fiscal customers", async conn =>
                (await conn.QueryAsync<string>("""
                    SELECT COALESCE(d.official_number, so.document_number) || ' customer profile incomplete'
                    FROM sales_orders so
                    JOIN documents d ON d.id = so.document_id
                    LEFT JOIN customers c ON c.id = so.customer_id
                    WHERE d.document_type_code = 'sales_invoice'
                      AND (
                            so.customer_id IS NULL
                            OR c.id IS NULL
                            OR btrim(COALESCE(c.name, '')) = ''
                            OR btrim(COALESCE(c.address, '')) = ''
                            OR btrim(COALESCE(c.rc, '')) = ''
                            OR btrim(COALESCE(c.nif, '')) = ''
                            OR btrim(COALESCE(c.nis, '')) = ''
                      )
                    """)).AsList()),
            new("sales.customer_ledger", "Customer sales documents have matching ledger entries", async conn =>
                (await conn.QueryAsync<string>("""
                    WITH totals AS (
                        SELECT so.id AS sales_order_id, SUM(lines.line_total) AS total
                        FROM sales_orders so
                        JOIN documents d ON d.id = so.document_id
                        CROSS JOIN LATERAL report_sales_line_totals(d.document_type_code, so.id) AS lines(line_total)
                        GROUP BY so.id
                    )
                    SELECT so.document_number || ' ledger mismatch'
                    FROM sales_orders so
                    JOIN documents d ON d.id = so.document_id
                    JOIN totals t ON t.sales_order_id = so.id
                    WHERE so.customer_id IS NOT NULL
                      AND d.status = 'posted'
                      AND t.total > 0
                      AND d.document_type_code IN ('sales_delivery', 'sales_invoice')
                      AND (
                            NOT EXISTS (
                                SELECT 1
                                FROM customer_ledger_entries cle
                                WHERE cle.document_id = d.id
                                  AND cle.customer_id = so.customer_id
                                  AND cle.entry_type = d.document_type_code
                                  AND cle.debit_amount = t.total
                                  AND cle.credit_amount = 0
                            )
                            OR (
                                so.paid_amount > 0
                                AND NOT EXISTS (
                                    SELECT 1
                                    FROM customer_ledger_entries cle
                                    WHERE cle.document_id = d.id
                                      AND cle.customer_id = so.customer_id
                                      AND cle.entry_type = 'payment'
                                      AND cle.credit_amount = so.paid_amount
                                      AND cle.debit_amount = 0
                                )
                            )
                      )
                    """)).AsList()),
            new("sales.credit_notes", "Sales credit notes do not exceed source lines and credit customer ledger", async conn =>
            {
                // Quantities linked from non-cancelled credit notes are summed per source sales
                // line and must not exceed that line's quantity. Cancelled credit notes therefore
                // release their quantity. Example: a source quantity of 5 with credit links of 3
                // and 3 is reported as "… returned=6 source=5".
                var overReturned = await conn.QueryAsync<string>(
                    @"SELECT src.id || ' returned=' || SUM(link.quantity) || ' source=' || src.quantity
FROM sales_credit_note_line_links link
JOIN sales_order_lines src ON src.id = link.source_sales_order_line_id
JOIN sales_order_lines credit_line ON credit_line.id = link.credit_sales_order_line_id
JOIN sales_orders credit_order ON credit_order.id = credit_line.sales_order_id
JOIN documents credit_doc ON credit_doc.id = credit_order.document_id
WHERE credit_doc.status <> 'cancelled'
GROUP BY src.id, src.quantity
HAVING SUM(link.quantity) > src.quantity");
                // Every sales credit note document with a sales_orders row needs a document_links
                // row of type sales_credit_note pointing at it as the target. This applies
                // whatever the document's status, including cancelled.
                var missingDocumentLinks = await conn.QueryAsync<string>(
                    @"SELECT credit_doc.official_number || ' missing source link'
FROM documents credit_doc
JOIN sales_orders credit_order ON credit_order.document_id = credit_doc.id
WHERE credit_doc.document_type_code = 'sales_credit_note'
  AND NOT EXISTS (
      SELECT 1
      FROM document_links dl
      WHERE dl.target_document_id = credit_doc.id
        AND dl.link_type = 'sales_credit_note'
  )");
                // Posted credit notes for a known customer with a positive recomputed total need a
                // customer ledger entry of type sales_credit_note. That entry must credit exactly
                // the total and carry zero debit.
                var ledgerIssues = await conn.QueryAsync<string>(
                    @"WITH totals AS (
    SELECT so.id AS sales_order_id, SUM(lines.line_total) AS total
    FROM sales_orders so
    JOIN documents d ON d.id = so.document_id
    CROSS JOIN LATERAL report_sales_line_totals(d.document_type_code, so.id) AS lines(line_total)
    GROUP BY so.id
)
SELECT credit_doc.official_number || ' ledger mismatch'
FROM documents credit_doc
JOIN sales_orders credit_order ON credit_order.document_id = credit_doc.id
JOIN totals t ON t.sales_order_id = credit_order.id
WHERE credit_doc.document_type_code = 'sales_credit_note'
  AND credit_order.customer_id IS NOT NULL
  AND credit_doc.status = 'posted'
  AND t.total > 0
  AND NOT EXISTS (
      SELECT 1
      FROM customer_ledger_entries cle
      WHERE cle.document_id = credit_doc.id
        AND cle.customer_id = credit_order.customer_id
        AND cle.entry_type = 'sales_credit_note'
        AND cle.debit_amount = 0
        AND cle.credit_amount = t.total
  )");
                // For each 'returned' serial event on a non-cancelled credit line, the serial's
                // original sale on the linked source line is located. Its recorded sale price must
                // equal the credit line's unit price. Events whose serial has no matching sale on
                // the source line produce no joined row, so this query does not report them.
                var serialIssues = await conn.QueryAsync<string>(
                    @"SELECT credit_doc.official_number || ' serial exact price mismatch: line=' || credit_line.id || ', imei=' || pse.serial_unit_id
FROM product_serial_events pse
JOIN sales_order_lines credit_line ON credit_line.id = pse.document_line_id
JOIN sales_orders credit_order ON credit_order.id = credit_line.sales_order_id
JOIN documents credit_doc ON credit_doc.id = credit_order.document_id
JOIN sales_credit_note_line_links link ON link.credit_sales_order_line_id = credit_line.id
JOIN sales_order_line_serials sold_serial
  ON sold_serial.sales_order_line_id = link.source_sales_order_line_id
 AND sold_serial.serial_unit_id = pse.serial_unit_id
WHERE pse.event_type = 'returned'
  AND credit_doc.document_type_code = 'sales_credit_note'
  AND credit_doc.status <> 'cancelled'
  AND credit_line.unit_price <> sold_serial.sale_price");
                // Problems are listed in the order over-returns, missing links, ledger problems,
                // then serial price problems.
                return overReturned
                    .Concat(missingDocumentLinks)
                    .Concat(ledgerIssues)
                    .Concat(serialIssues)
                    .ToArray();
            }),
            new("purchases.credit_notes", "Purchase credit notes reverse source lines, serial costs and supplier ledger", async conn =>
            {
                // Follows the same rule as the sales side: link quantities from non-cancelled
                // purchase credit notes, summed per source purchase line, must not exceed that
                // line's quantity.
                var overReturned = await conn.QueryAsync<string>(
                    @"SELECT src.id || ' returned=' || SUM(link.quantity) || ' source=' || src.quantity
FROM purchase_credit_note_line_links link
JOIN purchase_order_lines src ON src.id = link.source_purchase_order_line_id
JOIN purchase_order_lines credit_line ON credit_line.id = link.credit_purchase_order_line_id
JOIN purchase_orders credit_order ON credit_order.id = credit_line.purchase_order_id
JOIN documents credit_doc ON credit_doc.id = credit_order.document_id
WHERE credit_doc.status <> 'cancelled'
GROUP BY src.id, src.quantity
HAVING SUM(link.quantity) > src.quantity");
                // Every purchase credit note document with a purchase_orders row needs a source
                // link of type purchase_credit_note, whatever its status.
                var missingDocumentLinks = await conn.QueryAsync<string>(
                    @"SELECT credit_doc.official_number || ' missing source link'
FROM documents credit_doc
JOIN purchase_orders credit_order ON credit_order.document_id = credit_doc.id
WHERE credit_doc.document_type_code = 'purchase_credit_note'
  AND NOT EXISTS (
      SELECT 1
      FROM document_links dl
      WHERE dl.target_document_id = credit_doc.id
        AND dl.link_type = 'purchase_credit_note'
  )");
                // Totals are computed only for purchase credit notes. A posted credit note with a
                // positive total needs a supplier ledger entry for its own supplier that credits
                // the full total with zero debit.
                var ledgerIssues = await conn.QueryAsync<string>(
                    @"WITH totals AS (
    SELECT credit_doc.id AS document_id,
           SUM(lines.line_total) AS total
    FROM documents credit_doc
    JOIN purchase_orders credit_order ON credit_order.document_id = credit_doc.id
    CROSS JOIN LATERAL report_purchase_line_totals(credit_doc.document_type_code, credit_order.id) AS lines(line_total)
    WHERE credit_doc.document_type_code = 'purchase_credit_note'
    GROUP BY credit_doc.id
)
SELECT credit_doc.official_number || ' ledger mismatch'
FROM documents credit_doc
JOIN totals t ON t.document_id = credit_doc.id
JOIN purchase_orders credit_order ON credit_order.document_id = credit_doc.id
WHERE credit_doc.status = 'posted' AND t.total > 0 AND NOT EXISTS (
    SELECT 1
    FROM supplier_ledger_entries sle
    WHERE sle.document_id = credit_doc.id
      AND sle.supplier_id = credit_order.supplier_id
      AND sle.entry_type = 'purchase_credit_note'
      AND sle.debit_amount = 0
      AND sle.credit_amount = t.total
)");
                // The returned unit is matched to a serial on the source purchase line by IMEI
                // after trimming and upper-casing. The LEFT JOIN keeps events with no matching
                // source serial so they can be flagged. The unit's prior status must be available
                // or returned. The credit line's cost and sale price must equal those recorded for
                // the source serial. The unit must also point back to this credit document and
                // line.
                var serialIssues = await conn.QueryAsync<string>(
                    @"SELECT credit_doc.official_number || ' serial supplier return mismatch: line=' || credit_line.id || ', imei=' || psu.imei
FROM product_serial_events pse
JOIN purchase_order_lines credit_line ON credit_line.id = pse.document_line_id
JOIN purchase_orders credit_order ON credit_order.id = credit_line.purchase_order_id
JOIN documents credit_doc ON credit_doc.id = credit_order.document_id
JOIN purchase_credit_note_line_links link ON link.credit_purchase_order_line_id = credit_line.id
JOIN product_serial_units psu ON psu.id = pse.serial_unit_id
LEFT JOIN purchase_order_line_serials source_serial
    ON source_serial.purchase_order_line_id = link.source_purchase_order_line_id
    AND upper(btrim(source_serial.imei)) = upper(btrim(psu.imei))
WHERE pse.event_type = 'returned_to_supplier'
  AND credit_doc.document_type_code = 'purchase_credit_note'
  AND credit_doc.status <> 'cancelled'
  AND (
        pse.from_status NOT IN ('available', 'returned')
        OR source_serial.id IS NULL
        OR credit_line.unit_cost <> source_serial.purchase_price
        OR credit_line.sale_price <> source_serial.planned_sale_price
        OR psu.supplier_return_document_id <> credit_doc.id
        OR psu.supplier_return_line_id <> credit_line.id
  )");
                // Problems are listed in the order over-returns, missing links, ledger problems,
                // then serial return problems.
                return overReturned.Concat(missingDocumentLinks).Concat(ledgerIssues).Concat(serialIssues).ToArray();
            }),
            new("suppliers.purchase_ledger_entries", "Supplier purchase ledger/payment entries match posted purchase totals", async conn =>
            {
                // Posted receipts and invoices with a positive recomputed total need a ledger
                // entry for the order's supplier. Its entry type must equal the document type, its
                // debit must equal the total, and its credit must be zero. Example: an invoice
                // totalling 250 needs a purchase_invoice entry debiting 250.
                var purchaseDebitIssues = await conn.QueryAsync<string>("""
                    WITH totals AS (
                        SELECT d.id AS document_id,
                               d.document_type_code,
                               COALESCE(d.official_number, po.document_number) AS number,
                               COALESCE(SUM(lines.line_total), 0) AS total
                        FROM documents d
                        JOIN purchase_orders po ON po.document_id = d.id
                        CROSS JOIN LATERAL report_purchase_line_totals(d.document_type_code, po.id) AS lines(line_total)
                        WHERE d.status = 'posted'
                          AND d.document_type_code IN ('purchase_receipt', 'purchase_invoice')
                        GROUP BY d.id, d.document_type_code, d.official_number, po.document_number
                    )
                    SELECT t.number || ' supplier debit mismatch expected=' || t.total
                    FROM totals t
                    JOIN purchase_orders po ON po.document_id = t.document_id
                    WHERE t.total > 0 AND NOT EXISTS (
                        SELECT 1
                        FROM supplier_ledger_entries sle
                        WHERE sle.document_id = t.document_id
                          AND sle.supplier_id = po.supplier_id
                          AND sle.entry_type = t.document_type_code
                          AND sle.debit_amount = t.total
                          AND sle.credit_amount = 0
                    )
                    """);
                // Posted receipts and invoices marked paid or partial with a positive paid_amount
                // need one payment row for that document. Through a single payment, the payment
                // amount, its allocation to this document and its ledger credit must all equal
                // paid_amount. Example: paid_amount 80 needs a payment of 80, an allocation of 80
                // and a payment entry crediting 80 with zero debit.
                var paymentIssues = await conn.QueryAsync<string>("""
                    WITH targets AS (
                        SELECT d.id AS document_id,
                               COALESCE(d.official_number, po.document_number) AS number,
                               po.paid_amount
                        FROM documents d
                        JOIN purchase_orders po ON po.document_id = d.id
                        WHERE d.status = 'posted'
                          AND d.document_type_code IN ('purchase_receipt', 'purchase_invoice')
                          AND po.payment_status IN ('paid', 'partial')
                          AND po.paid_amount > 0
                    )
                    SELECT t.number || ' supplier payment mismatch expected=' || t.paid_amount
                    FROM targets t
                    WHERE NOT EXISTS (
                        SELECT 1
                        FROM supplier_payments sp
                        JOIN supplier_payment_allocations spa ON spa.payment_id = sp.id
                        JOIN supplier_ledger_entries sle ON sle.payment_id = sp.id
                        WHERE sp.source_document_id = t.document_id
                          AND spa.document_id = t.document_id
                          AND sle.document_id = t.document_id
                          AND sle.entry_type = 'payment'
                          AND sp.amount = t.paid_amount
                          AND spa.allocated_amount = t.paid_amount
                          AND sle.debit_amount = 0
                          AND sle.credit_amount = t.paid_amount
                    )
                    """);
                // Checks the reverse direction: posted receipts and invoices with paid_amount 0
                // must have no supplier payment sourced from them and no payment-type ledger entry
                // on them.
                var unpaidButPaidIssues = await conn.QueryAsync<string>("""
                    SELECT COALESCE(d.official_number, po.document_number) || ' has payment rows while paid_amount=' || po.paid_amount
                    FROM purchase_orders po
                    JOIN documents d ON d.id = po.document_id
                    WHERE d.status = 'posted'
                      AND d.document_type_code IN ('purchase_receipt', 'purchase_invoice')
                      AND po.paid_amount = 0
                      AND (
                          EXISTS (SELECT 1 FROM supplier_payments sp WHERE sp.source_document_id = d.id)
                          OR EXISTS (SELECT 1 FROM supplier_ledger_entries sle WHERE sle.document_id = d.id AND sle.entry_type = 'payment')
                      )
                    """);
                // Messages are listed as debit problems, then payment problems, then payment rows
                // on unpaid documents.
                return purchaseDebitIssues.Concat(paymentIssues).Concat(unpaidButPaidIssues).ToArray();
            }),
            new("suppliers.ledger_balance", "Supplier ledger totals reconcile with documents and payments", LedgerBalanceChecks.CheckSuppliersAsync),
            new("customers.ledger_balance", "Customer ledger totals reconcile with documents and payments", LedgerBalanceChecks.CheckCustomersAsync),
            new("payments.allocations", "Payment allocations do not exceed payment amounts", async conn =>
            {
                // Allocations are summed per supplier payment. Through the LEFT JOIN and COALESCE,
                // a payment with no allocations counts as 0 allocated. Example: a payment of 100
                // with allocations of 60 and 50 is reported as "supplier:… paid=100
                // allocated=110".
                var supplierIssues = await conn.QueryAsync<string>("""
                    SELECT 'supplier:' || sp.id || ' paid=' || sp.amount || ' allocated=' || COALESCE(SUM(spa.allocated_amount), 0)
                    FROM supplier_payments sp
                    LEFT JOIN supplier_payment_allocations spa ON spa.payment_id = sp.id
                    GROUP BY sp.id, sp.amount
                    HAVING COALESCE(SUM(spa.allocated_amount), 0) > sp.amount
                    """);
                // Applies the same rule to customer payments and their allocations, with messages
                // prefixed "customer:".
                var customerIssues = await conn.QueryAsync<string>("""
                    SELECT 'customer:' || cp.id || ' paid=' || cp.amount || ' allocated=' || COALESCE(SUM(cpa.allocated_amount), 0)
                    FROM customer_payments cp
                    LEFT JOIN customer_payment_allocations cpa ON cpa.payment_id = cp.id
                    GROUP BY cp.id, cp.amount
                    HAVING COALESCE(SUM(cpa.allocated_amount), 0) > cp.amount
                    """);
                // Three limits are checked. Settlements against a ledger entry's debit side must
                // not exceed its debit amount. Settlements against its credit side must not exceed
                // its credit amount. Settlements against a money movement must not exceed that
                // movement's amount. The inner joins mean only items with at least one settlement
                // are summed. UNION ALL keeps every message, even when two texts are identical.
                var customerSettlementIssues = await conn.QueryAsync<string>("""
                    WITH debit_issues AS (
                        SELECT 'customer_settlement_debit:' || cle.id || ' original=' || cle.debit_amount || ' settled=' || COALESCE(SUM(cs.amount), 0) AS issue
                        FROM customer_ledger_entries cle
                        JOIN customer_settlements cs ON cs.debit_ledger_entry_id = cle.id
                        GROUP BY cle.id, cle.debit_amount
                        HAVING COALESCE(SUM(cs.amount), 0) > cle.debit_amount
                    ),
                    credit_issues AS (
                        SELECT 'customer_settlement_credit:' || cle.id || ' original=' || cle.credit_amount || ' settled=' || COALESCE(SUM(cs.amount), 0) AS issue
                        FROM customer_ledger_entries cle
                        JOIN customer_settlements cs ON cs.credit_ledger_entry_id = cle.id
                        GROUP BY cle.id, cle.credit_amount
                        HAVING COALESCE(SUM(cs.amount), 0) > cle.credit_amount
                    ),
                    movement_issues AS (
                        SELECT 'customer_money_movement:' || cmm.id || ' amount=' || cmm.amount || ' settled=' || COALESCE(SUM(cs.amount), 0) AS issue
                        FROM customer_money_movements cmm
                        JOIN customer_settlements cs ON cs.money_movement_id = cmm.id
                        GROUP BY cmm.id, cmm.amount
                        HAVING COALESCE(SUM(cs.amount), 0) > cmm.amount
                    )
                    SELECT issue FROM debit_issues
                    UNION ALL
                    SELECT issue FROM credit_issues
                    UNION ALL
                    SELECT issue FROM movement_issues
                    """);
                // Applies the same three limits to supplier ledger entries and supplier money
                // movements against supplier settlements.
                var supplierSettlementIssues = await conn.QueryAsync<string>("""
                    WITH debit_issues AS (
                        SELECT 'supplier_settlement_debit:' || sle.id || ' original=' || sle.debit_amount || ' settled=' || COALESCE(SUM(ss.amount), 0) AS issue
                        FROM supplier_ledger_entries sle
                        JOIN supplier_settlements ss ON ss.debit_ledger_entry_id = sle.id
                        GROUP BY sle.id, sle.debit_amount
                        HAVING COALESCE(SUM(ss.amount), 0) > sle.debit_amount
                    ),
                    credit_issues AS (
                        SELECT 'supplier_settlement_credit:' || sle.id || ' original=' || sle.credit_amount || ' settled=' || COALESCE(SUM(ss.amount), 0) AS issue
                        FROM supplier_ledger_entries sle
                        JOIN supplier_settlements ss ON ss.credit_ledger_entry_id = sle.id
                        GROUP BY sle.id, sle.credit_amount
                        HAVING COALESCE(SUM(ss.amount), 0) > sle.credit_amount
                    ),
                    movement_issues AS (
                        SELECT 'supplier_money_movement:' || smm.id || ' amount=' || smm.amount || ' settled=' || COALESCE(SUM(ss.amount), 0) AS issue
                        FROM supplier_money_movements smm
                        JOIN supplier_settlements ss ON ss.money_movement_id = smm.id
                        GROUP BY smm.id, smm.amount
                        HAVING COALESCE(SUM(ss.amount), 0) > smm.amount
                    )
                    SELECT issue FROM debit_issues
                    UNION ALL
                    SELECT issue FROM credit_issues
                    UNION ALL
                    SELECT issue FROM movement_issues
                    """);
                // Messages are listed as supplier allocations, customer allocations, customer
                // settlements, then supplier settlements.
                return supplierIssues.Concat(customerIssues)
                    .Concat(customerSettlementIssues)
                    .Concat(supplierSettlementIssues)
                    .ToArray();
            }),
            new("products.tracking_configuration", "Product tracking flags are coherent", async conn =>
            {
                // Accepted tracking modes are none, lot, serial and lot_serial. The serial modes
                // require track_inventory, the lot modes require track_by_lot, and mode none
                // forbids track_by_lot. Mode lot on its own is not tied to track_inventory by this
                // query.
                var failures = (await conn.QueryAsync<string>("""
                    SELECT sku || ' tracking=' || tracking_mode || ' track_inventory=' || track_inventory || ' track_by_lot=' || track_by_lot
                    FROM products
                    WHERE tracking_mode NOT IN ('none', 'lot', 'serial', 'lot_serial')
                       OR (tracking_mode IN ('serial', 'lot_serial') AND track_inventory = FALSE)
                       OR (tracking_mode IN ('lot', 'lot_serial') AND track_by_lot = FALSE)
                       OR (tracking_mode = 'none' AND track_by_lot = TRUE)
                    """)).AsList();
                // This query's rows are appended to the same list. On posted documents whose order
                // status is received or posted, every line for a lot-tracked product must carry a
                // lot.
                failures.AddRange(await conn.QueryAsync<string>("""
                    SELECT 'Posted purchase line missing lot_id: document=' || d.official_number || ', line=' || pol.id || ', product=' || p.sku
                    FROM purchase_order_lines pol
                    JOIN purchase_orders po ON po.id = pol.purchase_order_id
                    JOIN documents d ON d.id = po.document_id
                    JOIN products p ON p.id = pol.product_id
                    WHERE d.status = 'posted'
                      AND po.status IN ('received', 'posted')
                      AND p.tracking_mode IN ('lot', 'lot_serial')
                      AND pol.lot_id IS NULL
                    """));
                // Flag inconsistencies come first, followed by lines missing a lot.
                return failures;
            })
        };

        // One connection serves every check in sequence. An Npgsql connection runs one command at
        // a time, so each check is awaited before the next starts. The await using disposes the
        // connection when the method returns, after the summary is written.
        await using var connection = new NpgsqlConnection(connectionString);
        // Opening happens outside the per-check try, so an unreachable database throws out of
        // RunAsync instead of producing failed check results.
        await connection.OpenAsync();
        // Probes for any posted document. The result only drives the warning below and a field of
        // the JSON summary; it does not change the exit code.
        var hasPostedDocuments = await connection.ExecuteScalarAsync<bool>(
            "SELECT EXISTS (SELECT 1 FROM documents WHERE status = 'posted')");
        // Many checks only look at posted documents, so with none present they pass without
        // testing anything. The warning makes that visible without failing the run.
        if (!hasPostedDocuments)
            Console.WriteLine("WARNING: No posted documents. Passing data checks does not exercise posting, payments or returns.");
        // Capacity is preset to the number of checks, since each check adds exactly one result.
        var results = new List<CheckResult>(checks.Count);
        foreach (var check in checks)
        {
            // A check that throws is recorded as a failure, so one broken query or missing
            // database function does not stop the remaining checks.
            try
            {
                // The check passes only when the returned collection is empty; every element is
                // kept as one failure line.
                var issues = await check.Run(connection);
                results.Add(new CheckResult(check.Code, check.Title, issues.Count == 0, issues));
            }
            catch (Exception ex)
            {
                // Every exception type is caught here. Only its message is kept, so stack traces
                // and inner exceptions are not shown in the output.
                results.Add(new CheckResult(check.Code, check.Title, false, new[] { ex.Message }));
            }
        }

        // Printing starts only after all checks have finished. Results appear together at the end,
        // in list order, regardless of how long each check took.
        foreach (var result in results)
        {
            // One header line per check, marked PASS or FAIL, followed by its code and title.
            Console.WriteLine($"{(result.Passed ? "PASS" : "FAIL")} {result.Code} - {result.Title}");
            // Each failure message is printed on its own indented line under its check; passing
            // checks print nothing here.
            foreach (var failure in result.Failures) Console.WriteLine($"  - {failure}");
        }

        // Collected once and reused for both the summary counts and the exit code, so the two
        // always agree.
        var failures = results.Where(x => !x.Passed).ToArray();
        Console.WriteLine();
        // The anonymous object's property names are written as JSON keys exactly as declared.
        // generated_at is the current UTC time. passed is derived as the total minus the failed
        // count, so passed plus failed always equals total.
        Console.WriteLine(JsonSerializer.Serialize(new
        {
            generated_at = DateTimeOffset.UtcNow,
            total = results.Count,
            posted_documents = hasPostedDocuments,
            passed = results.Count - failures.Length,
            failed = failures.Length
        }, new JsonSerializerOptions { WriteIndented = true }));
        // Any single failed check, including one that threw, makes the exit code 1.
        return failures.Length == 0 ? 0 : 1;
    }
}
