/*
 * Builds PostgreSQL text that derives per-document payment status and reads aggregate balances for
 * one customer or supplier ledger, both switching between customer and supplier tables through a
 * boolean flag. The SQL from Join is meant to be spliced into a larger query and turns ledger
 * entries and their settlements into settled and outstanding amounts. ReadAsync runs a single
 * aggregate query through Dapper inside the caller's transaction and maps each column alias onto
 * the property of the same name.
 */
using Dapper;
using Npgsql;

namespace GarviLio.Pro.Api.Payments;

internal static class DocumentSettlementSql
{
    /// <summary>
    /// The returned text must follow a FROM clause whose row alias is m and exposes document_id and
    /// document_type_code; true selects the customer tables, false the supplier ones.
    /// </summary>
    public static string Join(bool sales)
    {
        var ledgerTable = sales ? "customer_ledger_entries" : "supplier_ledger_entries";
        var settlementTable = sales ? "customer_settlements" : "supplier_settlements";
        var ledgerSettledExpression = sales
            ? $"(SELECT COALESCE(SUM(s.amount), 0) FROM {settlementTable} s WHERE (e.debit_amount > 0 AND s.debit_ledger_entry_id = e.id) OR (e.credit_amount > 0 AND s.credit_ledger_entry_id = e.id))"
            : $"(SELECT COALESCE(SUM(s.amount), 0) FROM {settlementTable} s WHERE (e.credit_amount > 0 AND s.credit_ledger_entry_id = e.id) OR (e.debit_amount > 0 AND s.debit_ledger_entry_id = e.id))";
        // With no matching ledger entries, sales documents take both original and settled from
        // cash journal totals, so a cash-only sale reads as settled, while purchases fall back to
        // 0 and read as not_applicable.
        var fallbackSettledExpression = sales
            ? "COALESCE((SELECT SUM(abs(amount)) FROM cash_journal_entries WHERE source_document_id = m.document_id), 0)"
            : "0";

        // Example: original 100 and settled 40 give partial with outstanding 60, while settled 120
        // gives settled with outstanding clamped to 0 by GREATEST.
        return $"""
LEFT JOIN LATERAL (
    SELECT SUM(CASE WHEN e.debit_amount > 0 THEN e.debit_amount ELSE e.credit_amount END) AS original,
           SUM({ledgerSettledExpression}) AS settled
    FROM {ledgerTable} e
    WHERE e.document_id = m.document_id AND e.entry_type = m.document_type_code
) ledger_balance ON true
CROSS JOIN LATERAL (
    SELECT CASE WHEN ledger_balance.original IS NULL THEN {fallbackSettledExpression} ELSE ledger_balance.original END AS original,
           CASE WHEN ledger_balance.original IS NULL THEN {fallbackSettledExpression} ELSE ledger_balance.settled END AS settled
) balance
CROSS JOIN LATERAL (
    SELECT CASE WHEN balance.original IS NULL OR balance.original = 0 THEN 'not_applicable'
                WHEN balance.settled >= balance.original THEN 'settled'
                WHEN balance.settled > 0 THEN 'partial' ELSE 'unpaid' END AS payment_status,
           COALESCE(balance.settled, 0) AS settled_amount,
           GREATEST(COALESCE(balance.original - balance.settled, 0), 0) AS outstanding_amount
) payment
""";
    }
}

internal sealed class LedgerSituationSummary
{
    public decimal TotalDebit { get; set; }
    public decimal TotalCredit { get; set; }
    public decimal NetDocumentAmount { get; set; }
    public decimal NetPaymentAmount { get; set; }
    public decimal CreditNoteAmount { get; set; }
    public decimal OtherBalanceAmount { get; set; }

    /// <summary>
    /// Without GROUP BY the aggregates always yield exactly one row, and COALESCE turns a party
    /// with no entries into all zeros.
    /// </summary>
    internal static Task<LedgerSituationSummary> ReadAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long partyId,
        bool supplier)
    {
        // Table and column names are interpolated only from these fixed literals, while every
        // value goes in as a parameter.
        var ledgerTable = supplier ? "supplier_ledger_entries" : "customer_ledger_entries";
        var partyColumn = supplier ? "supplier_id" : "customer_id";
        var documentTypes = supplier
            ? new[] { "purchase_invoice", "purchase_receipt", "purchase_credit_note", "legacy_purchase" }
            : new[] { "sales_invoice", "sales_delivery", "sales_credit_note", "legacy_sale" };
        var paymentTypes = supplier
            ? new[] { "payment", "supplier_payment", "supplier_refund_received", "legacy_supplier_payment" }
            : new[] { "payment", "customer_receipt", "customer_refund" };
        // Credit note types also sit in the document lists, so CreditNoteAmount is a part of
        // NetDocumentAmount rather than an addition to it.
        return connection.QuerySingleAsync<LedgerSituationSummary>(
            $"""
SELECT COALESCE(SUM(debit_amount), 0) AS TotalDebit,
       COALESCE(SUM(credit_amount), 0) AS TotalCredit,
       COALESCE(SUM(debit_amount - credit_amount) FILTER (WHERE entry_type = ANY(@DocumentTypes)), 0) AS NetDocumentAmount,
       COALESCE(SUM(credit_amount - debit_amount) FILTER (WHERE entry_type = ANY(@PaymentTypes)), 0) AS NetPaymentAmount,
       COALESCE(SUM(credit_amount - debit_amount) FILTER (WHERE entry_type = @CreditType), 0) AS CreditNoteAmount,
       COALESCE(SUM(debit_amount - credit_amount) FILTER (
           WHERE NOT (entry_type = ANY(@DocumentTypes) OR entry_type = ANY(@PaymentTypes))), 0) AS OtherBalanceAmount
FROM {ledgerTable} WHERE {partyColumn} = @PartyId
""",
            new
            {
                PartyId = partyId,
                DocumentTypes = documentTypes,
                PaymentTypes = paymentTypes,
                CreditType = supplier ? "purchase_credit_note" : "sales_credit_note"
            },
            transaction);
    }
}
