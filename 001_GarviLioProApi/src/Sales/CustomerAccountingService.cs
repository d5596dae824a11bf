/*
 * Records the customer ledger effects of sales documents inside an Npgsql transaction supplied by
 * the caller. A credit note becomes one credit row. A sales document becomes a debit row and, when
 * something was paid at once, a customer payment, an allocation of that payment to the document, a
 * matching credit row, and a settlement of the debit and credit rows handed to
 * PaymentSettlementService. Inserts use ON CONFLICT DO NOTHING, and ids are read back by query
 * afterwards, so a skipped insert still lets the later steps find the stored row. The caller owns
 * the connection and transaction and decides whether to commit.
 */
using System.Threading.Tasks;
using Dapper;
using GarviLio.Pro.Api.Payments;
using Npgsql;

namespace GarviLio.Pro.Api.Sales;

/// <summary>
/// Its only state is the settlement collaborator; all database work goes through the connection and
/// transaction passed to each method.
/// </summary>
public sealed class CustomerAccountingService
{
    /// <summary>
    /// Receives the debit and payment ledger entry pair at the end of PostSalesDocumentAsync.
    /// </summary>
    private readonly PaymentSettlementService _settlements;

    public CustomerAccountingService(PaymentSettlementService settlements)
    {
        _settlements = settlements;
    }

    /// <summary>
    /// Writes one sales_credit_note row crediting the full total with a zero debit, so the
    /// customer's balance drops by totalAmount; nothing is settled against earlier debits here.
    /// </summary>
    public async Task PostSalesCreditNoteAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long customerId,
        long documentId,
        string referenceNumber,
        DateTimeOffset documentDate,
        decimal totalAmount,
        long? userId)
    {
        // A zero or negative total writes nothing, e.g. totalAmount 0 returns without touching the
        // database.
        if (totalAmount <= 0)
        {
            return;
        }

        await connection.ExecuteAsync(
            """
            INSERT INTO customer_ledger_entries (
                customer_id,
                entry_date,
                entry_type,
                document_id,
                reference_number,
                debit_amount,
                credit_amount,
                created_by_user_id
            )
            VALUES (
                @CustomerId,
                @EntryDate,
                'sales_credit_note',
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
                CustomerId = customerId,
                EntryDate = documentDate,
                DocumentId = documentId,
                ReferenceNumber = referenceNumber,
                CreditAmount = totalAmount,
                CreatedByUserId = userId
            },
            transaction);
    }

    /// <summary>
    /// Posts a sales document as a debit of totalAmount and, when paidAmount is positive, records
    /// the immediate payment and settles it against that debit. Example: total 500 and paid 200
    /// give a 500 debit row, a 200 payment, a 200 allocation, a 200 payment credit row and a
    /// settlement request for 200.
    /// </summary>
    public async Task PostSalesDocumentAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long customerId,
        long documentId,
        string entryType,
        string referenceNumber,
        DateTimeOffset documentDate,
        decimal totalAmount,
        decimal paidAmount,
        string? paymentMethod,
        long? userId)
    {
        // A non-positive total skips every step, so any paidAmount passed with it is ignored too.
        if (totalAmount <= 0)
        {
            return;
        }

        // The caller supplies entryType; the whole total is the debit and the credit is zero.
        await connection.ExecuteAsync(
            """
            INSERT INTO customer_ledger_entries (
                customer_id,
                entry_date,
                entry_type,
                document_id,
                reference_number,
                debit_amount,
                credit_amount,
                created_by_user_id
            )
            VALUES (
                @CustomerId,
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
                CustomerId = customerId,
                EntryDate = documentDate,
                EntryType = entryType,
                DocumentId = documentId,
                ReferenceNumber = referenceNumber,
                DebitAmount = totalAmount,
                CreatedByUserId = userId
            },
            transaction);

        // The id is queried rather than returned because the insert above may have been skipped on
        // conflict; it takes the lowest id with a positive debit for this customer and document. A
        // null here only prevents the settlement at the end.
        var debitLedgerEntryId = await connection.ExecuteScalarAsync<long?>(
            """
            SELECT id
            FROM customer_ledger_entries
            WHERE customer_id = @CustomerId
              AND document_id = @DocumentId
              AND debit_amount > 0
            ORDER BY id
            LIMIT 1
            """,
            new { CustomerId = customerId, DocumentId = documentId },
            transaction);

        // With nothing paid the document stays an open debit, and the debit id read above goes
        // unused.
        if (paidAmount <= 0)
        {
            return;
        }

        // RETURNING id yields no row when the conflict clause skips the insert, so paymentId is
        // null in that case. A null paymentMethod is stored as cash.
        var paymentId = await connection.ExecuteScalarAsync<long?>(
            """
            INSERT INTO customer_payments (
                customer_id,
                source_document_id,
                payment_date,
                payment_method,
                amount,
                created_by_user_id
            )
            VALUES (
                @CustomerId,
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
                CustomerId = customerId,
                SourceDocumentId = documentId,
                PaymentDate = documentDate,
                PaymentMethod = paymentMethod ?? "cash",
                Amount = paidAmount,
                CreatedByUserId = userId
            },
            transaction);

        // Fallback for a payment already tied to this document, matched only on
        // source_document_id.
        paymentId ??= await connection.ExecuteScalarAsync<long?>(
            "SELECT id FROM customer_payments WHERE source_document_id = @DocumentId LIMIT 1",
            new { DocumentId = documentId },
            transaction);

        // Thrown when neither the insert nor the lookup gave an id; the transaction is left to the
        // caller to roll back.
        if (paymentId is null)
        {
            throw new InvalidOperationException("customer_payment_not_found");
        }

        // Allocates the whole paidAmount to this one document.
        await connection.ExecuteAsync(
            """
            INSERT INTO customer_payment_allocations (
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
            new { PaymentId = paymentId.Value, DocumentId = documentId, AllocatedAmount = paidAmount },
            transaction);

        // The payment_id column lets the next query tell this credit row apart from other credit
        // rows of the same document.
        await connection.ExecuteAsync(
            """
            INSERT INTO customer_ledger_entries (
                customer_id,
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
                @CustomerId,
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
                CustomerId = customerId,
                EntryDate = documentDate,
                DocumentId = documentId,
                PaymentId = paymentId.Value,
                ReferenceNumber = referenceNumber,
                CreditAmount = paidAmount,
                CreatedByUserId = userId
            },
            transaction);

        // Read back for the same reason as the debit id: the insert above may have been skipped.
        var paymentLedgerEntryId = await connection.ExecuteScalarAsync<long?>(
            """
            SELECT id
            FROM customer_ledger_entries
            WHERE customer_id = @CustomerId
              AND document_id = @DocumentId
              AND payment_id = @PaymentId
              AND credit_amount > 0
            ORDER BY id
            LIMIT 1
            """,
            new { CustomerId = customerId, DocumentId = documentId, PaymentId = paymentId.Value },
            transaction);

        // Settlement runs only when both rows were found. The key string, for example
        // customer:payment:42:document:7, names this particular payment and document pairing.
        if (debitLedgerEntryId is not null && paymentLedgerEntryId is not null)
        {
            await _settlements.SettleCustomerEntriesAsync(
                connection,
                transaction,
                customerId,
                debitLedgerEntryId.Value,
                paymentLedgerEntryId.Value,
                paidAmount,
                "payment_to_document",
                documentId,
                null,
                $"customer:payment:{paymentId.Value}:document:{documentId}",
                userId);
        }
    }
}
