/*
 * Checks conversions of posted proformas into posted sales invoices or deliveries. It first
 * confirms the table and three enabled guard triggers, returning one message if either is absent.
 * It then reports conversions whose target has no sales order with the same client request id and
 * a matching customer, or whose lines do not map one-to-one.
 */
using Dapper;
using Npgsql;

internal static class ProformaConversionChecks
{
    internal static async Task<IReadOnlyCollection<string>> CheckAsync(NpgsqlConnection connection)
    {
        if (!await connection.ExecuteScalarAsync<bool>("SELECT to_regclass('public.proforma_conversions') IS NOT NULL"))
            return ["Migration 20261016_002_proforma_conversions.sql is required."];
        // Exactly three named triggers across the two conversion tables must be enabled.
        if (await connection.ExecuteScalarAsync<int>(
            """
            SELECT count(*) FROM pg_trigger WHERE NOT tgisinternal AND tgenabled IN ('O','A') AND (
                (tgrelid = 'proforma_conversions'::regclass AND tgname IN ('tr_proforma_conversion', 'ct_proforma_conversion_complete')) OR
                (tgrelid = 'proforma_conversion_lines'::regclass AND tgname = 'tr_proforma_conversion_line'))
            """) != 3)
            return ["Proforma conversion guards are missing or disabled."];

        // The inner JOINs drop conversions whose proforma or either document row is absent, so
        // those conversions are not listed. The proforma, link and order line counts must agree.
        // Each link must point at a line of this order with an equal quantity, the same product
        // when the proforma line names one, and the same unit code ignoring case and surrounding
        // spaces. A NULL proforma customer accepts any order customer.
        return (await connection.QueryAsync<string>(
            """
            SELECT c.source_document_id || ' incoherent proforma conversion' FROM proforma_conversions c
            JOIN sales_proformas p ON p.document_id = c.source_document_id
            JOIN documents src ON src.id = c.source_document_id JOIN documents dst ON dst.id = c.target_document_id
            LEFT JOIN sales_orders so ON so.document_id = c.target_document_id
            WHERE src.document_type_code <> 'sales_proforma' OR src.status <> 'posted' OR dst.status <> 'posted'
                OR dst.document_type_code NOT IN ('sales_invoice','sales_delivery') OR so.id IS NULL
                OR so.client_request_id <> c.client_request_id
                OR (p.customer_id IS NOT NULL AND p.customer_id IS DISTINCT FROM so.customer_id)
                OR (SELECT count(*) FROM sales_proforma_lines WHERE document_id = c.source_document_id)
                    <> (SELECT count(*) FROM proforma_conversion_lines WHERE source_document_id = c.source_document_id)
                OR (SELECT count(*) FROM sales_proforma_lines WHERE document_id = c.source_document_id)
                    <> (SELECT count(*) FROM sales_order_lines WHERE sales_order_id = so.id)
                OR EXISTS (SELECT 1 FROM proforma_conversion_lines link
                    JOIN sales_proforma_lines a ON a.document_id = link.source_document_id AND a.line_number = link.source_line_number
                    JOIN sales_order_lines b ON b.id = link.target_sales_order_line_id
                    WHERE link.source_document_id = c.source_document_id AND (b.sales_order_id <> so.id OR a.quantity <> b.quantity
                        OR (a.product_id IS NOT NULL AND a.product_id <> b.product_id) OR lower(btrim(a.unit_code)) <> lower(btrim(b.unit_code))))
            ORDER BY c.source_document_id LIMIT 100
            """)).AsList();
    }
}
