/*
 * Reads a supplier's account position from PostgreSQL through Dapper. GetLedgerAsync returns raw
 * ledger rows. The situation methods build on SituationSql, which merges ledger entries with
 * purchase orders that have no ledger entry yet and adds a running balance. GetSituationAsync and
 * GetOverviewAsync pass a repeatable-read transaction to LoadSituationAsync, and
 * GetSituationPageAsync hands the same SQL and SituationDefinition to GridPageSql for paged grid
 * reads.
 */
using System.Data;
using Dapper;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Api.Payments;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Suppliers;
using Npgsql;

namespace GarviLio.Pro.Api.Suppliers;

public sealed class SupplierSituationService
{
    private readonly Db _db;

    public SupplierSituationService(Db db)
    {
        _db = db;
    }

    public async Task<IReadOnlyCollection<SupplierLedgerItem>> GetLedgerAsync(long id)
    {
        await using var connection = _db.Open();
        // Called only for its effect; the returned detail is discarded.
        _ = await SuppliersService.LoadDetailAsync(connection, null, id);
        // Returns at most 300 entries, newest date first, with id DESC breaking ties within a date
        // so the order is stable.
        var rows = await connection.QueryAsync<SupplierLedgerItem>(
            """
            SELECT id,
                   entry_date::date AS EntryDate,
                   entry_type AS EntryType,
                   document_id AS DocumentId,
                   payment_id AS PaymentId,
                   reference_number AS ReferenceNumber,
                   debit_amount AS DebitAmount,
                   credit_amount AS CreditAmount,
                   notes
            FROM supplier_ledger_entries
            WHERE supplier_id = @SupplierId
            ORDER BY entry_date DESC, id DESC
            LIMIT 300
            """,
            new { SupplierId = id });
        return rows.AsList();
    }

    public async Task<SupplierSituationResponse> GetSituationAsync(long id, bool includeItems = true)
    {
        await using var connection = _db.Open();
        // RepeatableRead makes every query in LoadSituationAsync read one snapshot, so the totals,
        // items and EntryCount agree even if entries are written meanwhile; nothing is written, so
        // the commit only ends the transaction.
        await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead);
        var situation = await LoadSituationAsync(connection, transaction, id, includeItems);
        await transaction.CommitAsync();
        return situation;
    }

    public async Task<SupplierOverviewResponse> GetOverviewAsync(long id)
    {
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead);
        var supplier = await SuppliersService.LoadDetailAsync(connection, transaction, id);
        var situation = await LoadSituationAsync(connection, transaction, id);
        await transaction.CommitAsync();
        return new SupplierOverviewResponse
        {
            Supplier = supplier,
            Situation = situation
        };
    }

    private static async Task<SupplierSituationResponse> LoadSituationAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long id,
        bool includeItems = true)
    {
        var supplier = await connection.QuerySingleOrDefaultAsync<(long Id, string Code, string Name)>(
            """
            SELECT id, code, name
            FROM suppliers
            WHERE id = @Id
            LIMIT 1
            """,
            new { Id = id },
            transaction);
        // A missing supplier yields the default tuple and is reported as supplier_not_found before
        // any totals are read.
        if (supplier == default)
        {
            throw new InvalidOperationException("supplier_not_found");
        }
        var totals = await LedgerSituationSummary.ReadAsync(
            connection, transaction, id, true);
        List<SupplierSituationItem> items;
        // With includeItems false the totals and count are still computed; only the list stays
        // empty. Otherwise at most 500 rows come back, oldest first, with Id as the last tiebreak.
        if (includeItems)
        {
            items = (await connection.QueryAsync<SupplierSituationItem>(
                $"{SituationSql}\nORDER BY EntryDate, DocumentId, SortRank, Id LIMIT 500",
                new { SupplierId = id },
                transaction)).AsList();
        }
        else
        {
            items = new List<SupplierSituationItem>();
        }
        // Counts SituationSql rows through GridPageSql with a default GridReadQuery, so EntryCount
        // can exceed Items, which is capped at 500.
        var total = await GridPageSql.CountAsync<SupplierSituationItem>(
            connection,
            SituationSql,
            new { SupplierId = id },
            new GridReadQuery(),
            SituationDefinition,
            default,
            transaction);
        // CurrentBalance is debit minus credit: TotalDebit 1500 and TotalCredit 400 give 1100. The
        // checked cast makes a count above int.MaxValue throw OverflowException rather than wrap.
        return new SupplierSituationResponse
        {
            SupplierId = supplier.Id,
            SupplierCode = supplier.Code,
            SupplierName = supplier.Name,
            CurrentBalance = totals.TotalDebit - totals.TotalCredit,
            TotalDebit = totals.TotalDebit,
            TotalCredit = totals.TotalCredit,
            NetDocumentAmount = totals.NetDocumentAmount,
            NetPaymentAmount = totals.NetPaymentAmount,
            CreditNoteAmount = totals.CreditNoteAmount,
            OtherBalanceAmount = totals.OtherBalanceAmount,
            EntryCount = checked((int)total),
            Items = items
        };
    }

    public async Task<ReadPage<SupplierSituationItem>> GetSituationPageAsync(
        long id,
        GridReadQuery query,
        CancellationToken cancellationToken = default)
    {
        await using var connection = _db.Open();
        // Unlike the situation methods, this read uses no transaction and does not reject an
        // unknown supplier id.
        return await GridPageSql.ReadAsync(
            connection,
            SituationSql,
            new { SupplierId = id },
            query,
            SituationDefinition,
            cancellationToken);
    }

    /// <summary>
    /// The default sorts name EntryDate, DocumentId and SortRank in the same sequence as the ORDER
    /// BY in LoadSituationAsync.
    /// </summary>
    private static readonly GridReadDefinition<SupplierSituationItem> SituationDefinition = new(
        "Id",
        [
            new GridSort("EntryDate", false),
            new GridSort("DocumentId", false),
            new GridSort("SortRank", false)
        ],
        null,
        ["EntryDate"],
        null);

    /// <summary>
    /// The first branch takes every ledger entry for the supplier. The second adds non-cancelled
    /// purchase orders whose document has no ledger entry of its own type yet, with zero amounts,
    /// the negated order id as id and the order status as notes. A sort_rank of 20 instead of 10
    /// puts payments after other entries with the same date and document. RunningBalance sums debit
    /// minus credit in that order: a 500 invoice then a 200 payment show 500 and 300. It is
    /// computed inside q, so filters or limits around q leave it unchanged.
    /// </summary>
    private const string SituationSql =
        """
        SELECT *
        FROM (
            SELECT source.id,
                   source.entry_date AS EntryDate,
                   source.entry_type AS EntryType,
                   source.document_id AS DocumentId,
                   source.payment_id AS PaymentId,
                   source.sort_rank AS SortRank,
                   source.internal_reference AS InternalReference,
                   source.external_reference AS ExternalReference,
                   COALESCE(source.internal_reference, source.external_reference) AS ReferenceNumber,
                   source.debit_amount AS DebitAmount,
                   source.credit_amount AS CreditAmount,
                   SUM(source.debit_amount - source.credit_amount) OVER (
                       ORDER BY source.entry_date, source.document_id, source.sort_rank, source.sort_id
                       ROWS BETWEEN UNBOUNDED PRECEDING AND CURRENT ROW
                   ) AS RunningBalance,
                   source.notes
            FROM (
                SELECT sle.id,
                       sle.id AS sort_id,
                       CASE WHEN sle.entry_type = 'payment' THEN 20 ELSE 10 END AS sort_rank,
                       sle.entry_date::date AS entry_date,
                       sle.entry_type,
                       sle.document_id,
                       sle.payment_id,
                       COALESCE(d.official_number, d.draft_number, po.document_number, sle.reference_number) AS internal_reference,
                       CASE
                           WHEN sle.entry_type = 'purchase_invoice' THEN po.supplier_invoice_number
                           ELSE sle.reference_number
                       END AS external_reference,
                       sle.debit_amount,
                       sle.credit_amount,
                       sle.notes
                FROM supplier_ledger_entries sle
                LEFT JOIN documents d ON d.id = sle.document_id
                LEFT JOIN purchase_orders po ON po.document_id = d.id
                WHERE sle.supplier_id = @SupplierId

                UNION ALL

                SELECT -po.id AS id,
                       po.id AS sort_id,
                       10 AS sort_rank,
                       d.document_date::date AS entry_date,
                       d.document_type_code AS entry_type,
                       d.id AS document_id,
                       NULL::BIGINT AS payment_id,
                       COALESCE(d.official_number, d.draft_number, po.document_number) AS internal_reference,
                       po.supplier_invoice_number AS external_reference,
                       0::NUMERIC(18, 2) AS debit_amount,
                       0::NUMERIC(18, 2) AS credit_amount,
                       po.status AS notes
                FROM purchase_orders po
                JOIN documents d ON d.id = po.document_id
                WHERE po.supplier_id = @SupplierId
                  AND d.status <> 'cancelled'
                  AND NOT EXISTS (
                      SELECT 1
                      FROM supplier_ledger_entries sle
                      WHERE sle.document_id = d.id
                        AND sle.entry_type = d.document_type_code
                  )
            ) source
        ) q
        """;
}
