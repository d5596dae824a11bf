/*
 * Validates sales proformas as commercial-only documents in three stages. The table must exist,
 * and eight named triggers must be enabled. Each proforma document is then checked for fiscal,
 * stock or accounting effects and, once posted, for a complete and consistent header and lines.
 * Each failed stage returns one message and skips the rest.
 */
using Dapper;
using Npgsql;

internal static class ProformaChecks
{
    internal static async Task<IReadOnlyCollection<string>> CheckAsync(NpgsqlConnection connection)
    {
        if (!await connection.ExecuteScalarAsync<bool>("SELECT to_regclass('public.sales_proformas') IS NOT NULL"))
            return ["Migration 20261016_001_sales_proformas.sql is required."];
        // Five aaa_no_proforma_effect triggers plus three content triggers make 8. tgisinternal
        // excludes system-generated constraint triggers.
        if (await connection.ExecuteScalarAsync<int>(
            """
            SELECT count(*) FROM pg_trigger WHERE NOT tgisinternal AND tgenabled IN ('O','A') AND
                ((tgname = 'aaa_no_proforma_effect' AND tgrelid IN ('sales_orders'::regclass, 'purchase_orders'::regclass,
                    'customer_ledger_entries'::regclass, 'supplier_ledger_entries'::regclass, 'cash_journal_entries'::regclass)) OR
                 (tgname = 'trg_proforma_document' AND tgrelid = 'documents'::regclass) OR
                 (tgname = 'trg_proforma_content' AND tgrelid = 'sales_proformas'::regclass) OR
                 (tgname = 'trg_proforma_lines_content' AND tgrelid = 'sales_proforma_lines'::regclass))
            """) != 8)
            return ["Proforma immutable/commercial-only guards are missing or disabled."];

        // A proforma is incoherent if its type is flagged fiscal, stock or accounting, or if any
        // order, ledger or cash entry references it. A posted one is also incoherent if it lacks a
        // proforma row, an official number or lines, or if it has a posting date, a calculation
        // version other than 1, no precision, or a validity ending before the document date. Its
        // global discount must equal the sum of line shares: lines of 5 and 3 against a header of
        // 10 fail.
        return (await connection.QueryAsync<string>(
            """
            SELECT d.id || ' incoherent proforma' FROM documents d
            LEFT JOIN sales_proformas p ON p.document_id = d.id
            JOIN document_types dt ON dt.code = d.document_type_code
            WHERE d.document_type_code = 'sales_proforma' AND (
                dt.is_fiscal OR dt.affects_stock OR dt.affects_accounting OR
                (d.status = 'posted' AND (p.document_id IS NULL OR d.official_number IS NULL OR d.posting_date IS NOT NULL
                    OR d.rounding_precision IS NULL OR d.calculation_version <> 1 OR p.valid_until < d.document_date
                    OR NOT EXISTS (SELECT 1 FROM sales_proforma_lines l WHERE l.document_id = d.id)
                    OR p.global_discount_amount <> (SELECT SUM(l.global_discount_share) FROM sales_proforma_lines l WHERE l.document_id = d.id))) OR
                EXISTS (SELECT 1 FROM sales_orders WHERE document_id = d.id) OR
                EXISTS (SELECT 1 FROM purchase_orders WHERE document_id = d.id) OR
                EXISTS (SELECT 1 FROM customer_ledger_entries WHERE document_id = d.id) OR
                EXISTS (SELECT 1 FROM supplier_ledger_entries WHERE document_id = d.id) OR
                EXISTS (SELECT 1 FROM cash_journal_entries WHERE source_document_id = d.id))
            ORDER BY d.id LIMIT 100
            """)).AsList();
    }
}
