/*
 * Recomputes each customer's or supplier's expected balance from posted documents, payments, money
 * movements and imported legacy entries, then compares it with the net of their ledger entries.
 * Both public methods share one query, which interpolates fixed names chosen by the supplier flag.
 * A party with no rows on either side compares as 0 and is not reported.
 */
using Dapper;
using Npgsql;

internal static class LedgerBalanceChecks
{
    internal static Task<IReadOnlyCollection<string>> CheckCustomersAsync(NpgsqlConnection connection) =>
        CheckAsync(connection, supplier: false);

    internal static Task<IReadOnlyCollection<string>> CheckSuppliersAsync(NpgsqlConnection connection) =>
        CheckAsync(connection, supplier: true);

    private static async Task<IReadOnlyCollection<string>> CheckAsync(NpgsqlConnection connection, bool supplier)
    {
        // Each name is spliced into table, column, function or literal positions. For suppliers
        // this yields purchase_orders, supplier_payments, supplier_ledger_entries,
        // report_purchase_line_totals and the purchase_invoice and purchase_credit_note types.
        string party = supplier ? "supplier" : "customer";
        string order = supplier ? "purchase_orders" : "sales_orders";
        string lines = supplier ? "purchase" : "sales";
        string delivery = supplier ? "purchase_receipt" : "sales_delivery";
        string refund = supplier ? "supplier_refund_received" : "customer_refund";
        string legacy = supplier ? "legacy_purchase" : "legacy_sale";
        string projection = supplier ? "report_purchase_line_totals" : "report_sales_line_totals";
        // Document totals are scaled by document_sign_factor. Payments subtract, and money
        // movements subtract except refunds, which add back. For example, an invoice of 100, a
        // payment of 60 and a refund of 10 give an expected 50, and ledger debits minus credits
        // must total the same. COALESCE on the line sum counts a document without lines as 0.
        return (await connection.QueryAsync<string>(
            $$"""
            WITH document_totals AS (
                SELECT o.{{party}}_id AS party_id,
                       document_sign_factor(d.document_type_code) * t.total AS amount
                FROM {{order}} o
                JOIN documents d ON d.id = o.document_id
                CROSS JOIN LATERAL (
                    SELECT COALESCE(SUM(line_total), 0) AS total
                    FROM {{projection}}(d.document_type_code, o.id)
                ) t
                WHERE d.status = 'posted' AND o.{{party}}_id IS NOT NULL
                  AND d.document_type_code IN ('{{delivery}}', '{{lines}}_invoice', '{{lines}}_credit_note')
            ), expected AS (
                SELECT party_id, amount FROM document_totals
                UNION ALL
                SELECT {{party}}_id, -amount FROM {{party}}_payments
                UNION ALL
                SELECT {{party}}_id,
                       CASE WHEN movement_kind = '{{refund}}' THEN amount ELSE -amount END
                FROM {{party}}_money_movements
                UNION ALL
                -- Migrated document debits have no native document: the imported ledger is their authority.
                -- Their payment movements are independently reconciled above, not counted a second time.
                SELECT {{party}}_id, debit_amount - credit_amount
                FROM {{party}}_ledger_entries
                WHERE entry_type = '{{legacy}}'
                  AND document_id IS NULL AND payment_id IS NULL AND money_movement_id IS NULL
            ), expected_balance AS (
                SELECT party_id, SUM(amount) AS balance FROM expected GROUP BY party_id
            ), actual_balance AS (
                SELECT {{party}}_id AS party_id, SUM(debit_amount - credit_amount) AS balance
                FROM {{party}}_ledger_entries GROUP BY {{party}}_id
            )
            SELECT p.code || ' expected=' || COALESCE(e.balance, 0) || ' actual=' || COALESCE(a.balance, 0)
            FROM {{party}}s p
            LEFT JOIN expected_balance e ON e.party_id = p.id
            LEFT JOIN actual_balance a ON a.party_id = p.id
            WHERE COALESCE(e.balance, 0) <> COALESCE(a.balance, 0)
            ORDER BY p.id
            LIMIT 100
            """)).AsList();
    }
}
