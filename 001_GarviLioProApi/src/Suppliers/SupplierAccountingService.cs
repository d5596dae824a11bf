/*
 * Writes a supplier's purchase documents and their payments into the supplier ledger, inside a
 * connection and transaction supplied by the caller. Invoices and receipts share one private path.
 * That path books the total as a debit entry and, when something was paid at once, hands on to the
 * payment path. Credit notes book a single credit entry. The payment path records a supplier
 * payment, allocates it to the document and books a matching credit entry, then looks both ledger
 * entries up again and asks the settlement service to match them. Every insert uses ON CONFLICT DO
 * NOTHING, so where the tables' constraints catch a repeated call with the same keys, no rows are
 * added.
 */
using GarviLio.Pro.Api.Payments;
using Dapper;
using Npgsql;

namespace GarviLio.Pro.Api.Suppliers;

public sealed class SupplierAccountingService
{
    /// <summary>
    /// Settlement service called at the end of PostDocumentPaymentAsync to match a document's debit
    /// entry against its payment's credit entry.
    /// </summary>
    private readonly PaymentSettlementService _settlements;

    public SupplierAccountingService(PaymentSettlementService settlements)
    {
        _settlements = settlements;
    }

    /// <summary>
    /// Books a purchase invoice under the entry type purchase_invoice. The caller's transaction
    /// must already be open, and nothing here commits it.
    /// </summary>
    public Task PostPurchaseInvoiceAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long supplierId,
        long documentId,
        string referenceNumber,
        DateTimeOffset documentDate,
        decimal totalAmount,
        decimal paidAmount,
        string paymentMethod,
        long? userId)
    {
        return PostPurchaseDocumentAsync(
            connection,
            transaction,
            supplierId,
            documentId,
            "purchase_invoice",
            referenceNumber,
            documentDate,
            totalAmount,
            paidAmount,
            paymentMethod,
            userId);
    }

    /// <summary>
    /// Same as the invoice path but tagged purchase_receipt, so the two document kinds stay apart
    /// in the ledger's entry_type column.
    /// </summary>
    public Task PostPurchaseReceiptAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long supplierId,
        long documentId,
        string referenceNumber,
        DateTimeOffset documentDate,
        decimal totalAmount,
        decimal paidAmount,
        string paymentMethod,
        long? userId)
    {
        return PostPurchaseDocumentAsync(
            connection,
            transaction,
            supplierId,
            documentId,
            "purchase_receipt",
            referenceNumber,
            documentDate,
            totalAmount,
            paidAmount,
            paymentMethod,
            userId);
    }

    /// <summary>
    /// Books a purchase credit note as one credit-only ledger entry for the full total. Unlike the
    /// invoice path, it records no payment and no settlement.
    /// </summary>
    public async Task PostPurchaseCreditNoteAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long supplierId,
        long documentId,
        string referenceNumber,
        DateTimeOffset documentDate,
        decimal totalAmount,
        long? userId)
    {
        // A zero or negative total returns without writing anything.
        if (totalAmount <= 0)
        {
            return;
        }

        // Debit is fixed at 0 and the whole total goes to credit_amount. If the insert conflicts,
        // the row is skipped without an error.
        await connection.ExecuteAsync(
            """
            INSERT INTO supplier_ledger_entries (
                supplier_id,
                entry_date,
                entry_type,
                document_id,
                reference_number,
                debit_amount,
                credit_amount,
                created_by_user_id
            )
            VALUES (
                @SupplierId,
                @EntryDate,
                'purchase_credit_note',
                @DocumentId,
                @ReferenceNumber,
                0,
                @CreditAmount,
                @CreatedByUserId
            )
            ON CONFLICT DO NOTHING
            """,
            new
            {
                SupplierId = supplierId,
                EntryDate = documentDate,
                DocumentId = documentId,
                ReferenceNumber = referenceNumber,
                CreditAmount = totalAmount,
                CreatedByUserId = userId
            },
            transaction);
    }

    /// <summary>
    /// Shared body of the invoice and receipt methods: a debit entry for the total, then an
    /// optional payment. Example: a total of 100 with 40 paid gives a debit of 100 here. Through
    /// PostDocumentPaymentAsync it also gives a payment of 40, an allocation of 40 and a credit
    /// entry of 40, which is settled against the debit.
    /// </summary>
    private async Task PostPurchaseDocumentAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long supplierId,
        long documentId,
        string entryType,
        string referenceNumber,
        DateTimeOffset documentDate,
        decimal totalAmount,
        decimal paidAmount,
        string paymentMethod,
        long? userId)
    {
        // When the total is zero or negative, nothing is booked, not even the payment.
        if (totalAmount <= 0)
        {
            return;
        }

        // The entry type comes from the caller, and credit is fixed at 0.
        await connection.ExecuteAsync(
            """
            INSERT INTO supplier_ledger_entries (
                supplier_id,
                entry_date,
                entry_type,
                document_id,
                reference_number,
                debit_amount,
                credit_amount,
                created_by_user_id
            )
            VALUES (
                @SupplierId,
                @EntryDate,
                @EntryType,
                @DocumentId,
                @ReferenceNumber,
                @DebitAmount,
                0,
                @CreatedByUserId
            )
            ON CONFLICT DO NOTHING
            """,
            new
            {
                SupplierId = supplierId,
                EntryDate = documentDate,
                EntryType = entryType,
                DocumentId = documentId,
                ReferenceNumber = referenceNumber,
                DebitAmount = totalAmount,
                CreatedByUserId = userId
            },
            transaction);

        // A document with no immediate payment ends here with only its debit entry.
        if (paidAmount <= 0)
        {
            return;
        }

        await PostDocumentPaymentAsync(
            connection,
            transaction,
            supplierId,
            documentId,
            referenceNumber,
            documentDate,
            paidAmount,
            paymentMethod,
            userId);
    }

    /// <summary>
    /// Public, so a payment for a document that is already booked can be posted on its own. The
    /// settlement step only runs if a debit entry exists for that supplier and document, so the
    /// document must be booked first in the same transaction for the payment to be settled.
    /// </summary>
    public async Task PostDocumentPaymentAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long supplierId,
        long documentId,
        string referenceNumber,
        DateTimeOffset documentDate,
        decimal paidAmount,
        string paymentMethod,
        long? userId)
    {
        // Repeats the check for direct callers: a zero or negative payment writes nothing.
        if (paidAmount <= 0)
        {
            return;
        }

        // When ON CONFLICT DO NOTHING skips the insert, PostgreSQL returns no row from RETURNING,
        // so paymentId comes back null. A null paymentMethod is stored as cash.
        var paymentId = await connection.ExecuteScalarAsync<long?>(
            """
            INSERT INTO supplier_payments (
                supplier_id,
                source_document_id,
                payment_date,
                payment_method,
                amount,
                created_by_user_id
            )
            VALUES (
                @SupplierId,
                @SourceDocumentId,
                @PaymentDate,
                @PaymentMethod,
                @Amount,
                @CreatedByUserId
            )
            ON CONFLICT DO NOTHING
            RETURNING id
            """,
            new
            {
                SupplierId = supplierId,
                SourceDocumentId = documentId,
                PaymentDate = documentDate,
                PaymentMethod = paymentMethod ?? "cash",
                Amount = paidAmount,
                CreatedByUserId = userId
            },
            transaction);

        // Recovers the id of the existing payment row when the insert was skipped, matching by
        // source document only.
        if (!paymentId.HasValue)
        {
            paymentId = await connection.ExecuteScalarAsync<long?>(
                """
                SELECT id
                FROM supplier_payments
                WHERE source_document_id = @SourceDocumentId
                LIMIT 1
                """,
                new { SourceDocumentId = documentId },
                transaction);
        }

        // Reached only if neither the insert nor the lookup produced a row. The exception
        // propagates, and the caller's transaction is left to the caller.
        if (!paymentId.HasValue)
        {
            throw new InvalidOperationException("supplier_payment_not_found");
        }

        // Allocation and credit entry are written before the lookups below, which rely on the
        // credit entry carrying this payment id.
        await PostPaymentEntriesAsync(
            connection,
            transaction,
            supplierId,
            documentId,
            paymentId.Value,
            referenceNumber,
            documentDate,
            paidAmount,
            userId);

        // Takes the earliest positive debit entry, by id, for this supplier and document.
        var debitLedgerEntryId = await connection.ExecuteScalarAsync<long?>(
            """
            SELECT id
            FROM supplier_ledger_entries
            WHERE supplier_id = @SupplierId
              AND document_id = @DocumentId
              AND debit_amount > 0
            ORDER BY id
            LIMIT 1
            """,
            new
            {
                SupplierId = supplierId,
                DocumentId = documentId
            },
            transaction);

        // Finds the credit entry tied to this payment. It may have been written by this call or by
        // an earlier one, in which case the insert in this call was skipped on conflict.
        var creditLedgerEntryId = await connection.ExecuteScalarAsync<long?>(
            """
            SELECT id
            FROM supplier_ledger_entries
            WHERE supplier_id = @SupplierId
              AND document_id = @DocumentId
              AND payment_id = @PaymentId
              AND credit_amount > 0
            ORDER BY id
            LIMIT 1
            """,
            new
            {
                SupplierId = supplierId,
                DocumentId = documentId,
                PaymentId = paymentId.Value
            },
            transaction);

        // Settlement is skipped silently when either entry is missing, such as a payment posted
        // for a document with no debit entry. The key string combines the payment and document
        // ids, e.g. supplier:payment:7:document:42.
        if (debitLedgerEntryId.HasValue && creditLedgerEntryId.HasValue)
        {
            await _settlements.SettleSupplierEntriesAsync(
                connection,
                transaction,
                supplierId,
                debitLedgerEntryId.Value,
                creditLedgerEntryId.Value,
                paidAmount,
                "payment_to_document",
                documentId,
                null,
                $"supplier:payment:{paymentId.Value}:document:{documentId}",
                userId);
        }
    }

    /// <summary>
    /// Writes the allocation that links the payment to the document and the matching payment credit
    /// entry, both for the full paid amount. Each insert is skipped on conflict.
    /// </summary>
    private static async Task PostPaymentEntriesAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long supplierId,
        long documentId,
        long paymentId,
        string referenceNumber,
        DateTimeOffset documentDate,
        decimal paidAmount,
        long? userId)
    {
        await connection.ExecuteAsync(
            """
            INSERT INTO supplier_payment_allocations (
                payment_id,
                document_id,
                allocated_amount
            )
            VALUES (
                @PaymentId,
                @DocumentId,
                @AllocatedAmount
            )
            ON CONFLICT DO NOTHING
            """,
            new
            {
                PaymentId = paymentId,
                DocumentId = documentId,
                AllocatedAmount = paidAmount
            },
            transaction);

        await connection.ExecuteAsync(
            """
            INSERT INTO supplier_ledger_entries (
                supplier_id,
                entry_date,
                entry_type,
                document_id,
                payment_id,
                reference_number,
                debit_amount,
                credit_amount,
                created_by_user_id
            )
            VALUES (
                @SupplierId,
                @EntryDate,
                'payment',
                @DocumentId,
                @PaymentId,
                @ReferenceNumber,
                0,
                @CreditAmount,
                @CreatedByUserId
            )
            ON CONFLICT DO NOTHING
            """,
            new
            {
                SupplierId = supplierId,
                EntryDate = documentDate,
                DocumentId = documentId,
                PaymentId = paymentId,
                ReferenceNumber = referenceNumber,
                CreditAmount = paidAmount,
                CreatedByUserId = userId
            },
            transaction);
    }
}
