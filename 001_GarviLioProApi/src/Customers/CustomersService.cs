/*
 * Reads and writes customer records in PostgreSQL through Dapper. It lists and searches customers
 * with their ledger balance, loads one customer's detail, ledger lines and running-balance
 * situation, and inserts or updates customer rows. Every public method opens its own connection
 * from Db. Reads that combine several queries run in one repeatable-read transaction, so the
 * detail, totals and items come from one snapshot. Writes normalize the request, run in a
 * transaction, commit, and then reload the saved row; unique violations (SQL state 23505) become
 * "duplicate_customer" and absent rows become "customer_not_found".
 */
using System.Data;
using Dapper;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Api.Payments;
using GarviLio.Pro.Core.Lists;
using Npgsql;

namespace GarviLio.Pro.Api.Customers;

public sealed class CustomersService
{
    private readonly Db _db;

    /// <summary>
    /// Gives each ledger entry a sort rank: 20 for payments, 10 for every other type. On the same
    /// date and document, a payment therefore sorts after the entries it settles. RunningBalance is
    /// a window sum of debit minus credit in that same order, for example a debit of 100 then a
    /// payment credit of 40 gives 100 then 60. The window is computed before any outer LIMIT, so
    /// truncated lists still show true balances. The internal reference prefers the document's
    /// official number, then the sales order number, then the entry's own reference.
    /// </summary>
    private const string SituationSql =
        """
        SELECT q.id,
               q.sort_rank AS SortRank,
               q.entry_date AS EntryDate,
               q.entry_type AS EntryType,
               q.document_id AS DocumentId,
               q.payment_id AS PaymentId,
               q.internal_reference AS InternalReference,
               q.external_reference AS ExternalReference,
               COALESCE(q.internal_reference, q.external_reference) AS ReferenceNumber,
               q.debit_amount AS DebitAmount,
               q.credit_amount AS CreditAmount,
               SUM(q.debit_amount - q.credit_amount) OVER (
                   ORDER BY q.entry_date, q.document_id, q.sort_rank, q.id
                   ROWS BETWEEN UNBOUNDED PRECEDING AND CURRENT ROW
               ) AS RunningBalance,
               q.notes
        FROM (
            SELECT cle.id,
                   CASE WHEN cle.entry_type = 'payment' THEN 20 ELSE 10 END AS sort_rank,
                   cle.entry_date::date AS entry_date,
                   cle.entry_type,
                   cle.document_id,
                   cle.payment_id,
                   COALESCE(d.official_number, so.document_number, cle.reference_number) AS internal_reference,
                   cle.reference_number AS external_reference,
                   cle.debit_amount,
                   cle.credit_amount,
                   cle.notes
            FROM customer_ledger_entries cle
            LEFT JOIN documents d ON d.id = cle.document_id
            LEFT JOIN sales_orders so ON so.document_id = d.id
            WHERE cle.customer_id = @CustomerId
        ) q
        """;

    private const string ListSql =
        """
        WITH matched AS (
            SELECT c.id,
                   c.code,
                   c.name,
                   c.phone,
                   c.email,
                   c.is_active,
                   c.updated_at
            FROM customers c
            WHERE (@IncludeInactive = TRUE OR c.is_active = TRUE)
              AND (
                    @Search IS NULL
                    OR c.code ILIKE @Search
                    OR c.name ILIKE @Search
                    OR COALESCE(c.phone, '') ILIKE @Search
                    OR COALESCE(c.email, '') ILIKE @Search
                  )
        )
        SELECT c.id,
               c.code,
               c.name,
               c.phone,
               c.email,
               COALESCE(ledger.balance, 0) AS Balance,
               c.is_active AS IsActive,
               c.updated_at AS UpdatedAt
        FROM matched c
        LEFT JOIN LATERAL (
            SELECT SUM(debit_amount - credit_amount) AS balance
            FROM customer_ledger_entries
            WHERE customer_id = c.id
        ) ledger ON TRUE
        """;

    public CustomersService(Db db) => _db = db;

    /// <summary>
    /// Uses no transaction and throws "customer_not_found" when the id has no row.
    /// </summary>
    public async Task<CustomerDetailItem> GetDetailAsync(long id)
    {
        await using var connection = _db.Open();
        return await LoadDetailAsync(connection, null, id);
    }

    /// <summary>
    /// Static and taking an optional transaction, so overview reads and post-write reloads can
    /// share a connection or snapshot. The balance is computed from ledger entries on every call,
    /// not read from a stored column.
    /// </summary>
    internal static async Task<CustomerDetailItem> LoadDetailAsync(NpgsqlConnection connection, NpgsqlTransaction? transaction, long id) =>
        await connection.QuerySingleOrDefaultAsync<CustomerDetailItem>(
            """
            SELECT c.id,
                   c.code,
                   c.name,
                   c.phone,
                   c.fax,
                   c.email,
                   c.address,
                   c.legal_form AS LegalForm,
                   c.activity_nature AS ActivityNature,
                   c.rc,
                   c.nif,
                   c.nis,
                   c.ai,
                   COALESCE(ledger.balance, 0) AS Balance,
                   c.is_active AS IsActive,
                   c.created_at AS CreatedAt,
                   c.updated_at AS UpdatedAt
            FROM customers c
            LEFT JOIN LATERAL (
                SELECT SUM(debit_amount - credit_amount) AS balance
                FROM customer_ledger_entries
                WHERE customer_id = c.id
            ) ledger ON TRUE
            WHERE c.id = @Id
            LIMIT 1
            """,
            new { Id = id },
            transaction) ?? throw new InvalidOperationException("customer_not_found");

    public async Task<IReadOnlyCollection<CustomerLedgerItem>> GetLedgerAsync(long id)
    {
        await using var connection = _db.Open();
        // The result is discarded; the call only makes an unknown id throw instead of returning an
        // empty list.
        _ = await LoadDetailAsync(connection, null, id);
        // Returns at most the 500 oldest entries, ordered by date, document id and id. It reads
        // outside a transaction, so the existence check and this query may see different commits.
        var rows = await connection.QueryAsync<CustomerLedgerItem>(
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
            FROM customer_ledger_entries
            WHERE customer_id = @CustomerId
            ORDER BY entry_date, document_id, id
            LIMIT 500
            """,
            new { CustomerId = id });
        return rows.AsList();
    }

    public async Task<CustomerSituationResponse> GetSituationAsync(long id, bool includeItems = true)
    {
        await using var connection = _db.Open();
        // Repeatable read keeps the customer lookup, summary totals, item rows and entry count on
        // one snapshot, so the balance and items agree even while entries are being posted.
        await using var transaction =
            await connection.BeginTransactionAsync(
                IsolationLevel.RepeatableRead);
        // With includeItems false, the item query is skipped but the totals and EntryCount are
        // still filled.
        var situation = await LoadSituationAsync(connection, transaction, id, includeItems);
        await transaction.CommitAsync();
        return situation;
    }

    public async Task<CustomerOverviewResponse> GetOverviewAsync(long id)
    {
        await using var connection = _db.Open();
        await using var transaction =
            await connection.BeginTransactionAsync(
                IsolationLevel.RepeatableRead);
        var customer = await LoadDetailAsync(connection, transaction, id);
        // Detail and situation share the transaction, so Customer.Balance and
        // Situation.CurrentBalance are read from the same snapshot.
        var situation = await LoadSituationAsync(connection, transaction, id, true);
        await transaction.CommitAsync();
        return new CustomerOverviewResponse { Customer = customer, Situation = situation };
    }

    public async Task<CustomerDetailItem> CreateAsync(CustomerSaveRequest request)
    {
        // Validation runs before a connection is opened, so a missing name fails without touching
        // the database.
        var normalized = Normalize(request);
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        try
        {
            // The code comes from a PostgreSQL sequence, and nextval is not rolled back, so a
            // failed insert leaves a gap in the numbering.
            var code = await GenerateCodeAsync(connection, transaction);
            var id = await connection.ExecuteScalarAsync<long>(
                """
                INSERT INTO customers (
                    code,
                    name,
                    phone,
                    fax,
                    email,
                    address,
                    legal_form,
                    activity_nature,
                    rc,
                    nif,
                    nis,
                    ai,
                    is_active
                )
                VALUES (
                    @Code,
                    @Name,
                    @Phone,
                    @Fax,
                    @Email,
                    @Address,
                    @LegalForm,
                    @ActivityNature,
                    @Rc,
                    @Nif,
                    @Nis,
                    @Ai,
                    @IsActive
                )
                RETURNING id
                """,
                new
                {
                    Code = code,
                    normalized.Name,
                    normalized.Phone,
                    normalized.Fax,
                    normalized.Email,
                    normalized.Address,
                    normalized.LegalForm,
                    normalized.ActivityNature,
                    normalized.Rc,
                    normalized.Nif,
                    normalized.Nis,
                    normalized.Ai,
                    normalized.IsActive
                },
                transaction);
            await transaction.CommitAsync();
            // The reload runs on a new connection after commit, which can only see the row because
            // the insert is already committed.
            return await GetDetailAsync(id);
        }
        catch (PostgresException ex) when (ex.SqlState == "23505")
        {
            throw new InvalidOperationException("duplicate_customer", ex);
        }
    }

    public async Task<CustomerDetailItem> UpdateAsync(long id, CustomerSaveRequest request)
    {
        var normalized = Normalize(request);
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        try
        {
            var updated = await connection.ExecuteAsync(
                """
                UPDATE customers
                SET name = @Name,
                    phone = @Phone,
                    fax = @Fax,
                    email = @Email,
                    address = @Address,
                    legal_form = @LegalForm,
                    activity_nature = @ActivityNature,
                    rc = @Rc,
                    nif = @Nif,
                    nis = @Nis,
                    ai = @Ai,
                    is_active = @IsActive,
                    updated_at = now()
                WHERE id = @Id
                """,
                new
                {
                    Id = id,
                    normalized.Name,
                    normalized.Phone,
                    normalized.Fax,
                    normalized.Email,
                    normalized.Address,
                    normalized.LegalForm,
                    normalized.ActivityNature,
                    normalized.Rc,
                    normalized.Nif,
                    normalized.Nis,
                    normalized.Ai,
                    normalized.IsActive
                },
                transaction);
            // Zero affected rows means no customer has this id. Throwing before commit leaves the
            // transaction uncommitted, and disposing it rolls it back.
            if (updated == 0)
            {
                throw new InvalidOperationException("customer_not_found");
            }
            await transaction.CommitAsync();
            return await GetDetailAsync(id);
        }
        catch (PostgresException ex) when (ex.SqlState == "23505")
        {
            throw new InvalidOperationException("duplicate_customer", ex);
        }
    }

    /// <summary>
    /// Needs a live transaction from the caller, because the customer lookup, the summary, the
    /// items and the count must read one snapshot.
    /// </summary>
    private static async Task<CustomerSituationResponse> LoadSituationAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long id,
        bool includeItems = true)
    {
        // The customer code is never changed by UpdateAsync, so the code shown here is always the
        // one generated at creation.
        var customer = await connection.QuerySingleOrDefaultAsync<(long Id, string Code, string Name)>(
            """
            SELECT id, code, name
            FROM customers
            WHERE id = @Id
            LIMIT 1
            """,
            new { Id = id },
            transaction);
        // When no row matches, Dapper returns the default tuple (0, null, null), so that exact
        // combination means "not found".
        if (customer.Id == 0 && customer.Code is null && customer.Name is null)
        {
            throw new InvalidOperationException("customer_not_found");
        }

        var customerSummary = await LedgerSituationSummary.ReadAsync(
            connection,
            transaction,
            id,
            false);

        // Items hold at most 500 rows, while the count below uses SituationSql without that limit,
        // so EntryCount can be larger than Items.Count.
        var items = includeItems
            ? (await connection.QueryAsync<CustomerSituationItem>(
                SituationSql + "\nORDER BY EntryDate, DocumentId, SortRank, Id LIMIT 500",
                new { CustomerId = id },
                transaction)).AsList()
            : [];
        var totalEntries = await GridPageSql.CountAsync(
            connection,
            SituationSql,
            new { CustomerId = id },
            new GridReadQuery(),
            SituationDefinition,
            transaction: transaction);

        return new CustomerSituationResponse
        {
            CustomerId = customer.Id,
            CustomerCode = customer.Code,
            CustomerName = customer.Name,
            CurrentBalance = customerSummary.TotalDebit - customerSummary.TotalCredit,
            TotalDebit = customerSummary.TotalDebit,
            TotalCredit = customerSummary.TotalCredit,
            NetDocumentAmount = customerSummary.NetDocumentAmount,
            NetPaymentAmount = customerSummary.NetPaymentAmount,
            CreditNoteAmount = customerSummary.CreditNoteAmount,
            OtherBalanceAmount = customerSummary.OtherBalanceAmount,
            EntryCount = checked((int)totalEntries),
            Items = items
        };
    }

    /// <summary>
    /// Arguments are positional, so their order (phone, email, address, rc, nif, nis, active flag,
    /// fax, legal form, activity nature, ai) must match the record constructor exactly. Blank
    /// optional fields become null so that the database stores NULL rather than empty or whitespace
    /// text.
    /// </summary>
    private static CustomerSaveRequest Normalize(CustomerSaveRequest request) =>
        new(
            NormalizeRequired(request.Name, "customer_name_required"),
            NormalizeOptional(request.Phone),
            NormalizeOptional(request.Email),
            NormalizeOptional(request.Address),
            NormalizeOptional(request.Rc),
            NormalizeOptional(request.Nif),
            NormalizeOptional(request.Nis),
            request.IsActive,
            NormalizeOptional(request.Fax),
            NormalizeOptional(request.LegalForm),
            NormalizeOptional(request.ActivityNature),
            NormalizeOptional(request.Ai));

    /// <summary>
    /// Rejects null, empty and whitespace-only values with the given error code; otherwise it
    /// returns the value trimmed, so "  Acme " becomes "Acme".
    /// </summary>
    private static string NormalizeRequired(string value, string errorCode)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException(errorCode);
        }
        return value.Trim();
    }

    private static string? NormalizeOptional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Pads to six digits, so sequence value 42 gives "CUS-000042". Values of one million or more
    /// simply get more digits.
    /// </summary>
    private static async Task<string> GenerateCodeAsync(NpgsqlConnection connection, NpgsqlTransaction transaction)
    {
        var value = await connection.ExecuteScalarAsync<long>(
            "SELECT nextval('customer_code_seq')", transaction: transaction);
        return $"CUS-{value:000000}";
    }

    /// <summary>
    /// Default grid ordering by EntryDate, DocumentId and SortRank, the same order the
    /// running-balance window uses, with Id as the key column.
    /// </summary>
    private static readonly GridReadDefinition<CustomerSituationItem> SituationDefinition =
        new("Id", [new GridSort("EntryDate", false), new GridSort("DocumentId", false), new GridSort("SortRank", false)], null, ["EntryDate"]);

    /// <summary>
    /// Unlike GetSituationAsync, this makes no customer existence check and uses no explicit
    /// transaction.
    /// </summary>
    public async Task<ReadPage<CustomerSituationItem>> GetSituationPageAsync(
        long id,
        GridReadQuery query,
        CancellationToken cancellationToken = default)
    {
        await using var connection = _db.Open();
        return await GridPageSql.ReadAsync<CustomerSituationItem>(
            connection,
            SituationSql,
            new { CustomerId = id },
            query,
            SituationDefinition,
            cancellationToken);
    }

    public async Task<IReadOnlyCollection<CustomerListItem>> SearchAsync(string? search, bool includeInactive)
    {
        await using var connection = _db.Open();
        // Ordered by name, then id, so equal names keep a stable order, with at most 200 rows.
        var rows = await connection.QueryAsync<CustomerListItem>(
            ListSql + "\nORDER BY name, id LIMIT 200",
            new { Search = SearchPattern(search), IncludeInactive = includeInactive });
        return rows.AsList();
    }

    public async Task<ReadPage<CustomerListItem>> SearchPageAsync(
        string? search,
        bool includeInactive,
        GridReadQuery query,
        CancellationToken cancellationToken = default)
    {
        await using var connection = _db.Open();
        var sql = ListSql;
        var parameters = new { Search = SearchPattern(search), IncludeInactive = includeInactive };
        return await GridPageSql.ReadAsync<CustomerListItem>(
            connection,
            sql,
            parameters,
            query,
            ListDefinition,
            cancellationToken);
    }

    /// <summary>
    /// Trims and wraps the term for ILIKE, so " acme " becomes "%acme%". Blank input gives null,
    /// which disables the text filter in ListSql.
    /// </summary>
    private static string? SearchPattern(string? search) =>
        string.IsNullOrWhiteSpace(search) ? null : $"%{search.Trim()}%";

    /// <summary>
    /// Grid reads of the customer list default to ordering by Name, with Id as the key column.
    /// </summary>
    private static readonly GridReadDefinition<CustomerListItem> ListDefinition =
        new("Id", [new GridSort("Name", false)]);
}
