/*
 * Records expense vouchers in PostgreSQL through Dapper, lists and pages them, and cancels them.
 * Creation runs in one transaction. An optional client request id is first locked and looked up so
 * a repeated request returns the earlier voucher. Then the calculation service prices the lines,
 * categories and the active series are checked, and an official number is reserved. After that a
 * documents row, a voucher row, its lines, a status-history row, a cash-journal entry for cash
 * payments and an audit record are written before commit. Cancellation locks the voucher row,
 * marks voucher and document cancelled, and reverses cash; reads return the header with its lines
 * ordered by line id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using GarviLio.Pro.Api.Audit;
using GarviLio.Pro.Api.Cash;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Api.Documents;
using GarviLio.Pro.Core.Expenses;
using GarviLio.Pro.Core.Lists;

namespace GarviLio.Pro.Api.Expenses;

public sealed class ExpensesService
{
    /// <summary>
    /// Shared by number reservation, the documents insert and the series lookup, so all three use
    /// the same document type code.
    /// </summary>
    private const string DocumentType = "expense_voucher";
    private readonly Db _db;
    private readonly DocumentNumberingService _numbering;
    private readonly ExpenseCalculationService _calculation;
    private readonly CashJournalService _cash;
    private readonly AuditService _audit;

    /// <summary>
    /// Filter query for paged reads, matching ListAsync's but with no ORDER BY or LIMIT;
    /// ListPageAsync hands it to GridPageSql.ReadAsync. The LEFT JOIN to expense_lines yields one
    /// row per line, which DISTINCT collapses back to one per voucher. So the category filter keeps
    /// a voucher when any of its lines has that category, and vouchers without lines still appear
    /// when no category is given. ToDate is exclusive.
    /// </summary>
    private const string ListSql = """
        SELECT DISTINCT ev.id,
               ev.document_id AS DocumentId,
               ev.document_number AS DocumentNumber,
               ev.voucher_date AS VoucherDate,
               ev.status,
               ev.beneficiary_name AS BeneficiaryName,
               ev.payment_method AS PaymentMethod,
               ev.total_subtotal AS TotalSubtotal,
               ev.total_tax AS TotalTax,
               ev.total_amount AS TotalAmount,
               ev.notes,
               u.username AS CreatedByUsername
        FROM expense_vouchers ev
        JOIN documents d ON d.id = ev.document_id
        LEFT JOIN users u ON u.id = ev.created_by_user_id
        LEFT JOIN expense_lines el ON el.expense_voucher_id = ev.id
        WHERE (@FromDate IS NULL OR ev.voucher_date >= @FromDate)
          AND (@ToDate IS NULL OR ev.voucher_date < @ToDate)
          AND (@Status IS NULL OR ev.status = @Status)
          AND (@CategoryId IS NULL OR el.category_id = @CategoryId)
          AND (
              @Text IS NULL
              OR ev.document_number ILIKE '%' || @Text || '%'
              OR COALESCE(ev.beneficiary_name, '') ILIKE '%' || @Text || '%'
              OR COALESCE(ev.notes, '') ILIKE '%' || @Text || '%'
          )
        """;

    public ExpensesService(Db db, DocumentNumberingService numbering, ExpenseCalculationService calculation, CashJournalService cash, AuditService audit)
    {
        _db = db;
        _numbering = numbering;
        _calculation = calculation;
        _cash = cash;
        _audit = audit;
    }

    /// <summary>
    /// Only active categories, sorted by name and then code so equal names keep a stable order.
    /// </summary>
    public async Task<IReadOnlyCollection<ExpenseCategoryItem>> ListCategoriesAsync()
    {
        await using var connection = _db.Open();
        return (await connection.QueryAsync<ExpenseCategoryItem>("""
            SELECT id,
                   code,
                   name,
                   is_active AS IsActive
            FROM expense_categories
            WHERE is_active = TRUE
            ORDER BY name, code
            """)).AsList();
    }

    public async Task<ExpenseDetail> GetAsync(long id)
    {
        await using var connection = _db.Open();
        // No transaction is passed, so this reads committed data on its own connection; the write
        // methods call it only after CommitAsync.
        return await LoadRequiredAsync(connection, null, id);
    }

    public async Task<ExpenseDetail> CreateAsync(CreateExpenseRequest request, long? userId)
    {
        // The payment method is validated before any connection opens, so a bad method throws
        // without touching the database. Any exception after BeginTransactionAsync leaves the
        // transaction uncommitted, and disposing it rolls back every write made through it.
        var paymentMethod = NormalizePaymentMethod(request.PaymentMethod);
        // A missing voucher date becomes the current UTC time.
        var voucherDate = NormalizeDate(request.VoucherDate ?? DateTimeOffset.UtcNow);
        var clientRequestId = Normalize(request.ClientRequestId);

        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();

        if (clientRequestId is not null)
        {
            // The transaction-scoped advisory lock is keyed by a hash of the client request id. A
            // second request with the same id waits until the first commits or rolls back, so the
            // lookup below sees the first voucher instead of both requests inserting.
            await connection.ExecuteAsync("""
                SELECT pg_advisory_xact_lock(hashtext(@ClientRequestId))
                """, new { ClientRequestId = clientRequestId }, transaction);

            var existingId = await connection.ExecuteScalarAsync<long?>("""
                SELECT id
                FROM expense_vouchers
                WHERE client_request_id = @ClientRequestId
                LIMIT 1
                """, new { ClientRequestId = clientRequestId }, transaction);

            // Replay: the stored voucher is returned as it is, without recalculating or comparing
            // the new request's lines; committing releases the advisory lock.
            if (existingId is not null)
            {
                await transaction.CommitAsync();
                return await GetAsync(existingId.Value);
            }
        }

        // Calculation runs before the category check and number reservation, so invalid lines fail
        // before an official number is taken.
        var (lines, totals) = await _calculation.CalculateAsync(connection, transaction, request.Lines);
        // Distinct ids matter because EnsureCategoriesAsync compares a count of matching rows with
        // the array length: two lines in category 5 must count as one id.
        await EnsureCategoriesAsync(connection, transaction, lines.Select(x => x.Source.CategoryId).Distinct().ToArray());
        var seriesId = await LoadSeriesIdAsync(connection, transaction);
        var officialNumber = await _numbering.ReserveOfficialNumberAsync(connection, transaction, DocumentType, voucherDate);
        // The document is created directly as posted, with document and posting date both set to
        // the voucher date. The beneficiary is also kept as a JSON snapshot, where a blank name
        // becomes JSON null.
        var documentId = await connection.ExecuteScalarAsync<long>("""
            INSERT INTO documents (
                document_type_code,
                series_id,
                official_number,
                status,
                document_date,
                posting_date,
                counterparty_kind,
                counterparty_snapshot,
                posted_by_user_id,
                created_by_user_id,
                posted_at,
                created_at,
                updated_at
            )
            VALUES (
                @DocumentType,
                @SeriesId,
                @OfficialNumber,
                'posted',
                @DocumentDate,
                @DocumentDate,
                'expense',
                jsonb_build_object('beneficiaryName', @BeneficiaryName),
                @UserId,
                @UserId,
                now(),
                now(),
                now()
            )
            RETURNING id
            """, new
        {
            DocumentType,
            SeriesId = seriesId,
            OfficialNumber = officialNumber,
            DocumentDate = voucherDate,
            BeneficiaryName = Normalize(request.BeneficiaryName),
            UserId = userId
        }, transaction);

        // The voucher row reuses the official number as its document_number. It stores the totals
        // from the calculation service rather than summing the inserted lines again.
        var expenseId = await connection.ExecuteScalarAsync<long>("""
            INSERT INTO expense_vouchers (
                document_id,
                document_number,
                voucher_date,
                status,
                beneficiary_name,
                payment_method,
                total_subtotal,
                total_tax,
                total_amount,
                client_request_id,
                notes,
                created_by_user_id
            )
            VALUES (
                @DocumentId,
                @DocumentNumber,
                @VoucherDate,
                'posted',
                @BeneficiaryName,
                @PaymentMethod,
                @TotalSubtotal,
                @TotalTax,
                @TotalAmount,
                @ClientRequestId,
                @Notes,
                @UserId
            )
            RETURNING id
            """, new
        {
            DocumentId = documentId,
            DocumentNumber = officialNumber,
            VoucherDate = voucherDate,
            BeneficiaryName = Normalize(request.BeneficiaryName),
            PaymentMethod = paymentMethod,
            TotalSubtotal = totals.Subtotal,
            TotalTax = totals.TaxAmount,
            TotalAmount = totals.Total,
            ClientRequestId = clientRequestId,
            Notes = Normalize(request.Notes),
            UserId = userId
        }, transaction);

        // Each line keeps its request category id and tax rate, while the amounts come from the
        // calculation. A blank description throws invalid_expense_request and rolls back the whole
        // voucher.
        foreach (var line in lines)
        {
            await connection.ExecuteAsync("""
                INSERT INTO expense_lines (
                    expense_voucher_id,
                    category_id,
                    description,
                    amount_excluding_tax,
                    tax_rate,
                    tax_amount,
                    total_amount,
                    notes
                )
                VALUES (
                    @ExpenseVoucherId,
                    @CategoryId,
                    @Description,
                    @AmountExcludingTax,
                    @TaxRate,
                    @TaxAmount,
                    @TotalAmount,
                    @Notes
                )
                """, new
            {
                ExpenseVoucherId = expenseId,
                CategoryId = line.Source.CategoryId,
                Description = NormalizeRequired(line.Source.Description),
                AmountExcludingTax = line.AmountExcludingTax,
                TaxRate = line.Source.TaxRate,
                TaxAmount = line.TaxAmount,
                TotalAmount = line.TotalAmount,
                Notes = Normalize(line.Source.Notes)
            }, transaction);
        }

        // History starts from a null status because the document was inserted already posted.
        await WriteDocumentHistoryAsync(connection, transaction, documentId, null, "posted", userId, "expense_posted");
        // Only cash vouchers touch the cash journal. Card, bank and other methods produce no journal
        // entry here, and cancelling them produces no refund.
        if (paymentMethod == "cash")
        {
            // The journal entry uses the voucher date and the calculated total, with a reference
            // made of "expense:" and the official number.
            await _cash.PostExpensePaymentAsync(connection, transaction, documentId, voucherDate, totals.Total, paymentMethod, userId, "expense:" + officialNumber, null);
        }

        // The client request id doubles as the audit correlation id, so a replayed request can be
        // tied to the original posting; it is null when no id was sent.
        await _audit.WriteAsync(connection, transaction, new AuditWrite(
            userId,
            "expense.posted",
            "expense_vouchers",
            expenseId.ToString(),
            new
            {
                documentId,
                documentNumber = officialNumber,
                totalAmount = totals.Total,
                paymentMethod
            },
            CorrelationId: clientRequestId));

        await transaction.CommitAsync();
        // Reads the committed voucher back through GetAsync, so the caller gets the same shape as
        // a later read.
        return await GetAsync(expenseId);
    }

    /// <summary>
    /// Cancelling a voucher that is already cancelled returns it unchanged, so no second refund or
    /// history row is written.
    /// </summary>
    public async Task<ExpenseDetail> CancelAsync(long id, long? userId)
    {
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();

        // FOR UPDATE holds the voucher row until commit, so two concurrent cancels run one after
        // the other and the second sees status cancelled.
        var row = await connection.QuerySingleOrDefaultAsync<ExpenseCancelRow>("""
            SELECT ev.id AS Id,
                   ev.document_id AS DocumentId,
                   ev.document_number AS DocumentNumber,
                   ev.status AS Status,
                   ev.payment_method AS PaymentMethod,
                   ev.total_amount AS TotalAmount,
                   ev.voucher_date AS VoucherDate
            FROM expense_vouchers ev
            WHERE ev.id = @Id
            FOR UPDATE
            """, new { Id = id }, transaction);

        if (row is null)
        {
            throw new InvalidOperationException("expense_not_found");
        }

        if (row.Status == "cancelled")
        {
            await transaction.CommitAsync();
            return await GetAsync(id);
        }

        // Voucher and document are both marked cancelled in the same transaction, recording who
        // cancelled them and when.
        await connection.ExecuteAsync("""
            UPDATE expense_vouchers
            SET status = 'cancelled',
                cancelled_by_user_id = @UserId,
                cancelled_at = now(),
                updated_at = now()
            WHERE id = @Id
            """, new { Id = id, UserId = userId }, transaction);

        await connection.ExecuteAsync("""
            UPDATE documents
            SET status = 'cancelled',
                cancelled_by_user_id = @UserId,
                cancelled_at = now(),
                updated_at = now()
            WHERE id = @DocumentId
            """, new { DocumentId = row.DocumentId, UserId = userId }, transaction);

        // The from-status is written as posted because posted and cancelled are the only statuses
        // this service sets, and the cancelled case has already returned.
        await WriteDocumentHistoryAsync(connection, transaction, row.DocumentId, "posted", "cancelled", userId, "expense_cancelled");
        if (row.PaymentMethod == "cash")
        {
            // The refund is dated at cancellation time, not at the voucher date, and reverses the
            // stored total amount.
            await _cash.PostExpenseRefundAsync(connection, transaction, row.DocumentId, DateTimeOffset.UtcNow, row.TotalAmount, row.PaymentMethod, userId, "expense_cancel:" + row.DocumentNumber, null);
        }
        await _audit.WriteAsync(connection, transaction, new AuditWrite(
            userId,
            "expense.cancelled",
            "expense_vouchers",
            id.ToString(),
            new
            {
                documentId = row.DocumentId,
                documentNumber = row.DocumentNumber,
                totalAmount = row.TotalAmount,
                paymentMethod = row.PaymentMethod
            }));

        await transaction.CommitAsync();
        return await GetAsync(id);
    }

    /// <summary>
    /// Loads the header and throws expense_not_found when it is absent, then attaches lines joined
    /// to their categories. The inner join to expense_categories means a line appears only while
    /// its category row exists. Takes a null transaction for plain reads.
    /// </summary>
    private static async Task<ExpenseDetail> LoadRequiredAsync(System.Data.IDbConnection connection, System.Data.IDbTransaction? transaction, long id)
    {
        var detail = await connection.QuerySingleOrDefaultAsync<ExpenseDetail>("""
            SELECT ev.id,
                   ev.document_id AS DocumentId,
                   ev.document_number AS DocumentNumber,
                   ev.voucher_date AS VoucherDate,
                   ev.status,
                   ev.beneficiary_name AS BeneficiaryName,
                   ev.payment_method AS PaymentMethod,
                   ev.total_subtotal AS TotalSubtotal,
                   ev.total_tax AS TotalTax,
                   ev.total_amount AS TotalAmount,
                   ev.notes,
                   u.username AS CreatedByUsername
            FROM expense_vouchers ev
            LEFT JOIN users u ON u.id = ev.created_by_user_id
            WHERE ev.id = @Id
            """, new { Id = id }, transaction);

        if (detail is null)
        {
            throw new InvalidOperationException("expense_not_found");
        }

        var lines = await connection.QueryAsync<ExpenseLineItem>("""
            SELECT el.id,
                   el.category_id AS CategoryId,
                   ec.code AS CategoryCode,
                   ec.name AS CategoryName,
                   el.description,
                   el.amount_excluding_tax AS AmountExcludingTax,
                   el.tax_rate AS TaxRate,
                   el.tax_amount AS TaxAmount,
                   el.total_amount AS TotalAmount,
                   el.notes
            FROM expense_lines el
            JOIN expense_categories ec ON ec.id = el.category_id
            WHERE el.expense_voucher_id = @Id
            ORDER BY el.id
            """, new { Id = id }, transaction);

        // Lines are assigned after the header query because each Dapper query here maps to one
        // flat type.
        detail.Lines = lines.AsList();
        return detail;
    }

    /// <summary>
    /// Example: ids [3, 7] where 7 is inactive gives count 1, which differs from length 2 and
    /// throws expense_category_not_found. An empty array gives count 0 and passes.
    /// </summary>
    private static async Task EnsureCategoriesAsync(System.Data.IDbConnection connection, System.Data.IDbTransaction transaction, long[] categoryIds)
    {
        var count = await connection.ExecuteScalarAsync<int>("""
            SELECT count(*)::INT
            FROM expense_categories
            WHERE id = ANY(@CategoryIds)
              AND is_active = TRUE
            """, new { CategoryIds = categoryIds }, transaction);

        if (count != categoryIds.Length)
        {
            throw new InvalidOperationException("expense_category_not_found");
        }
    }

    private static Task WriteDocumentHistoryAsync(System.Data.IDbConnection connection, System.Data.IDbTransaction transaction, long documentId, string? fromStatus, string toStatus, long? userId, string notes)
        => connection.ExecuteAsync("""
            INSERT INTO document_status_history (document_id, from_status, to_status, changed_by_user_id, notes)
            VALUES (@DocumentId, @FromStatus, @ToStatus, @UserId, @Notes)
            """, new { DocumentId = documentId, FromStatus = fromStatus, ToStatus = toStatus, UserId = userId, Notes = notes }, transaction);

    /// <summary>
    /// When several active series exist for the type, the one with the lowest id is used; when
    /// there are none, document_series_not_found is thrown.
    /// </summary>
    private static async Task<long> LoadSeriesIdAsync(System.Data.IDbConnection connection, System.Data.IDbTransaction transaction)
    {
        var seriesId = await connection.ExecuteScalarAsync<long?>("""
            SELECT id
            FROM document_series
            WHERE document_type_code = @DocumentType
              AND is_active = TRUE
            ORDER BY id
            LIMIT 1
            """, new { DocumentType }, transaction);

        return seriesId ?? throw new InvalidOperationException("document_series_not_found");
    }

    /// <summary>
    /// Accepts cash, card, bank and other; only cash writes a cash-journal entry. Matching ignores
    /// case and surrounding whitespace: " Cash " is stored as "cash". Blank input throws
    /// "invalid_expense_request".
    /// </summary>
    private static string NormalizePaymentMethod(string value)
    {
        var normalized = NormalizeRequired(value).ToLowerInvariant();
        if (normalized is not ("cash" or "card" or "bank" or "other"))
            throw new InvalidOperationException("invalid_expense_payment_method");
        return normalized;
    }


    /// <summary>
    /// Null or blank means no status filter. Any other value must be posted or cancelled after
    /// trimming and lowercasing, or invalid_expense_status is thrown.
    /// </summary>
    private static string? NormalizeStatusOrNull(string? value)
    {
        var normalized = Normalize(value)?.ToLowerInvariant();
        if (normalized is null) return null;
        if (normalized is not ("posted" or "cancelled"))
            throw new InvalidOperationException("invalid_expense_status");
        return normalized;
    }

    /// <summary>
    /// Keeps the same instant but moves it to a zero offset, so 10:00 at +02:00 becomes 08:00 at
    /// +00:00.
    /// </summary>
    private static DateTimeOffset NormalizeDate(DateTimeOffset value) => value.ToUniversalTime();

    private static string NormalizeRequired(string? value)
        => Normalize(value) ?? throw new InvalidOperationException("invalid_expense_request");

    /// <summary>
    /// Blank or whitespace-only strings become null and others are trimmed; this is how empty
    /// optional fields reach SQL as NULL.
    /// </summary>
    private static string? Normalize(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();


    /// <summary>
    /// Limit examples: null gives 200, 0 gives 1, 1000 gives 500. The status is validated before
    /// the connection opens. Results come newest voucher date first, with the higher id breaking
    /// ties.
    /// </summary>
    public async Task<IReadOnlyCollection<ExpenseListItem>> ListAsync(DateTimeOffset? from, DateTimeOffset? to, string? status, long? categoryId, string? text, int? limit)
    {
        var normalizedLimit = Math.Clamp(limit ?? 200, 1, 500);
        var normalizedStatus = NormalizeStatusOrNull(status);
        var normalizedText = Normalize(text);
        await using var connection = _db.Open();
        var items = await connection.QueryAsync<ExpenseListItem>("""
            SELECT DISTINCT ev.id,
                   ev.document_id AS DocumentId,
                   ev.document_number AS DocumentNumber,
                   ev.voucher_date AS VoucherDate,
                   ev.status,
                   ev.beneficiary_name AS BeneficiaryName,
                   ev.payment_method AS PaymentMethod,
                   ev.total_subtotal AS TotalSubtotal,
                   ev.total_tax AS TotalTax,
                   ev.total_amount AS TotalAmount,
                   ev.notes,
                   u.username AS CreatedByUsername
            FROM expense_vouchers ev
            JOIN documents d ON d.id = ev.document_id
            LEFT JOIN users u ON u.id = ev.created_by_user_id
            LEFT JOIN expense_lines el ON el.expense_voucher_id = ev.id
            WHERE (@FromDate IS NULL OR ev.voucher_date >= @FromDate)
              AND (@ToDate IS NULL OR ev.voucher_date < @ToDate)
              AND (@Status IS NULL OR ev.status = @Status)
              AND (@CategoryId IS NULL OR el.category_id = @CategoryId)
              AND (
                  @Text IS NULL
                  OR ev.document_number ILIKE '%' || @Text || '%'
                  OR COALESCE(ev.beneficiary_name, '') ILIKE '%' || @Text || '%'
                  OR COALESCE(ev.notes, '') ILIKE '%' || @Text || '%'
              )
            ORDER BY VoucherDate DESC, Id DESC LIMIT @Limit
            """, new { FromDate = from?.ToUniversalTime(), ToDate = to?.ToUniversalTime(), Status = normalizedStatus, CategoryId = categoryId, Text = normalizedText, Limit = normalizedLimit });

        return items.AsList();
    }

    /// <summary>
    /// Passed with ListSql to GridPageSql.ReadAsync; it names Id and a VoucherDate sort for the
    /// grid reader.
    /// </summary>
    private static readonly GridReadDefinition<ExpenseListItem> ListDefinition = new(
        "Id",
        new[] { new GridSort(nameof(ExpenseListItem.VoucherDate), true) });

    /// <summary>
    /// Applies the same filter normalization as ListAsync, but leaves limits and ordering to the
    /// grid query and ListDefinition instead of clamping them here.
    /// </summary>
    public async Task<ReadPage<ExpenseListItem>> ListPageAsync(
        DateTimeOffset? from,
        DateTimeOffset? to,
        string? status,
        long? categoryId,
        string? text,
        GridReadQuery query,
        CancellationToken cancellationToken = default)
    {
        await using var connection = _db.Open();
        return await GridPageSql.ReadAsync<ExpenseListItem>(
            connection,
            ListSql,
            new
            {
                FromDate = from?.ToUniversalTime(),
                ToDate = to?.ToUniversalTime(),
                Status = NormalizeStatusOrNull(status),
                CategoryId = categoryId,
                Text = Normalize(text)
            },
            query,
            ListDefinition,
            cancellationToken);
    }

    /// <summary>
    /// The columns in CancelAsync's query are aliased to these property names so Dapper can map
    /// them.
    /// </summary>
    private sealed class ExpenseCancelRow
    {
        public long Id { get; set; }
        public long DocumentId { get; set; }
        public string DocumentNumber { get; set; } = "";
        public string Status { get; set; } = "";
        public string PaymentMethod { get; set; } = "";
        public decimal TotalAmount { get; set; }
        public DateTimeOffset VoucherDate { get; set; }
    }
}
