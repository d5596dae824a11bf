/*
 * Verifies a PostgreSQL database against the document rounding policy in four stages and stops at
 * the first structural failure. The stages check the two policy columns on documents, then a
 * validated check constraint with three enabled triggers, then six read-side functions, and
 * finally the document rows themselves. Each failed stage returns a single message, so later
 * queries never run against a schema that lacks the columns or functions they reference. Only the
 * last stage reports problems row by row.
 */
using Dapper;
using Npgsql;

internal static class DocumentRoundingChecks
{
    internal static async Task<IReadOnlyCollection<string>> CheckAsync(NpgsqlConnection connection)
    {
        // Counts matches in the public schema only. Exactly 2 means both columns exist.
        int columns = await connection.ExecuteScalarAsync<int>(
            """
            SELECT COUNT(*) FROM information_schema.columns WHERE table_schema = 'public' AND table_name = 'documents'
                AND column_name IN ('rounding_precision', 'calculation_version')
            """);
        // This early return matters because the row query below reads both columns directly and
        // would raise an unknown-column error without them.
        if (columns != 2)
            return ["Migration 20261007_001_document_rounding_policy.sql is required."];

        // convalidated excludes a constraint added NOT VALID, which does not yet cover existing
        // rows.
        bool constraint = await connection.ExecuteScalarAsync<bool>(
            """
            SELECT EXISTS (SELECT 1 FROM pg_constraint WHERE conrelid = 'documents'::regclass
                AND conname = 'ck_document_rounding_policy' AND contype = 'c' AND convalidated)
            """);
        // tgtype is a bit mask of row level, timing and events; 27 is a BEFORE row trigger on
        // update and delete, 21 an AFTER row trigger on insert and update, 29 an AFTER row trigger
        // on insert, update and delete.
        int triggers = await connection.ExecuteScalarAsync<int>(
            """
            SELECT COUNT(*) FROM pg_trigger t JOIN pg_proc p ON p.oid = t.tgfoid
            WHERE t.tgenabled IN ('O', 'A') AND (
                (t.tgrelid = 'documents'::regclass AND t.tgname = 'tr_document_rounding_policy' AND t.tgtype = 27
                    AND p.proname = 'protect_document_rounding_policy') OR
                (t.tgrelid = 'documents'::regclass AND t.tgname = 'ct_document_credit_rounding' AND t.tgtype = 21
                    AND t.tgdeferrable AND t.tginitdeferred AND p.proname = 'enforce_credit_rounding_policy') OR
                (t.tgrelid = 'document_links'::regclass AND t.tgname = 'ct_document_link_rounding' AND t.tgtype = 29
                    AND t.tgdeferrable AND t.tginitdeferred AND p.proname = 'enforce_credit_rounding_policy'))
            """);
        // Trigger names are unique per table, so each OR branch can match at most one trigger, and
        // 3 means all are present. tgenabled 'O' or 'A' rules out disabled and replica-only
        // triggers. The two constraint triggers must also be deferrable and initially deferred, so
        // they fire at commit rather than per statement.
        if (!constraint || triggers != 3)
            return ["Document rounding policy guards are missing or disabled."];

        // The LIKE tests look for substrings of each function body, so a rewrite that stops
        // calling the shared helper fails the count. provolatile 's' means stable and 'i'
        // immutable. Overloads with the same name each count, so the total must be exactly 6.
        int projections = await connection.ExecuteScalarAsync<int>(
            """
            SELECT COUNT(*) FROM pg_proc p WHERE p.pronamespace = 'public'::regnamespace AND (
                (p.proname = 'report_sales_line_totals' AND pg_get_functiondef(p.oid) LIKE '%report_sales_line_amounts%') OR
                (p.proname = 'report_purchase_line_totals' AND pg_get_functiondef(p.oid) LIKE '%report_purchase_line_amounts%') OR
                (p.proname IN ('report_sales_line_amounts', 'report_purchase_line_amounts')
                    AND pg_get_functiondef(p.oid) LIKE '%document_rounding_precision%'
                    AND pg_get_functiondef(p.oid) LIKE '%document_line_amounts_v1%') OR
                (p.proname = 'document_rounding_precision' AND p.pronargs = 1 AND p.provolatile = 's'
                    AND pg_get_functiondef(p.oid) LIKE '%FROM documents%') OR
                (p.proname = 'document_line_amounts_v1' AND p.pronargs = 10 AND p.provolatile = 'i'))
            """);
        if (projections != 6)
            return ["Versioned rounding read projections are missing or replaced by legacy SQL."];

        // Flags in-scope documents in three cases. A validated or posted document may have no
        // precision. A precision may fall below one cent or not be a whole number of cents: 0.015
        // fails because mod gives 0.005. A credit note may lack exactly one link of its own type
        // to a posted invoice or delivery/receipt on the same side that shares its precision and
        // calculation version. A second branch adds one message for sub-cent active tax settings,
        // and LIMIT 100 caps the union as a whole.
        return (await connection.QueryAsync<string>(
            """
            SELECT d.id || ' unknown or incoherent document rounding policy' FROM documents d
            WHERE d.document_type_code IN ('sales_invoice', 'sales_delivery', 'sales_credit_note',
                'purchase_invoice', 'purchase_receipt', 'purchase_order', 'purchase_credit_note') AND (
                (d.status IN ('validated', 'posted') AND d.rounding_precision IS NULL) OR
                (d.rounding_precision IS NOT NULL AND (d.rounding_precision < 0.01 OR mod(d.rounding_precision, 0.01) <> 0)) OR
                (d.rounding_precision IS NOT NULL AND d.document_type_code IN ('sales_credit_note', 'purchase_credit_note') AND (
                    (SELECT COUNT(*) FROM document_links l WHERE l.target_document_id = d.id AND l.link_type = d.document_type_code) <> 1 OR
                    NOT EXISTS (SELECT 1 FROM document_links l JOIN documents src ON src.id = l.source_document_id
                        WHERE l.target_document_id = d.id AND l.link_type = d.document_type_code AND src.status = 'posted'
                            AND src.rounding_precision = d.rounding_precision AND src.calculation_version = d.calculation_version
                            AND src.document_type_code IN (
                                CASE WHEN d.document_type_code = 'sales_credit_note' THEN 'sales_invoice' ELSE 'purchase_invoice' END,
                                CASE WHEN d.document_type_code = 'sales_credit_note' THEN 'sales_delivery' ELSE 'purchase_receipt' END)))))
            UNION ALL
            SELECT 'tax_settings: active precision cannot be represented in currency cents'
            WHERE EXISTS (SELECT 1 FROM tax_settings WHERE is_active
                AND (rounding_precision < 0.01 OR mod(rounding_precision, 0.01) <> 0))
            LIMIT 100
            """)).ToArray();
    }
}
