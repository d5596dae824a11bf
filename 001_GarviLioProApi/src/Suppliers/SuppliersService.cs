using Dapper;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Core.Lists;
using Npgsql;

namespace GarviLio.Pro.Api.Suppliers;

/// <summary>
/// Supplier master data, in the shape of CustomersService: codes come from supplier_code_seq and
/// the balance is debit minus credit over the supplier ledger.
/// </summary>
public sealed class SuppliersService(Db db)
{
    /// <summary>
    /// Without ledger rows, the subquery gives NULL, and COALESCE turns that into 0. Debit raises
    /// the balance and credit lowers it.
    /// </summary>
    private const string BalanceSql =
        "COALESCE((SELECT SUM(debit_amount - credit_amount) FROM supplier_ledger_entries WHERE supplier_id = s.id), 0) AS Balance";

    /// <summary>No ORDER BY: each caller adds its own order or paging.</summary>
    private const string ListSql =
        $"""
        SELECT s.id, s.code, s.name, s.phone, s.email, {BalanceSql},
               s.is_active AS IsActive, s.updated_at AS UpdatedAt
        FROM suppliers s
        WHERE (@IncludeInactive = TRUE OR s.is_active = TRUE)
          AND (@Search IS NULL OR s.code ILIKE @Search OR s.name ILIKE @Search
               OR COALESCE(s.phone, '') ILIKE @Search OR COALESCE(s.email, '') ILIKE @Search)
        """;

    private static readonly GridReadDefinition<SupplierListItem> ListDefinition =
        new("Id", [new GridSort("Name", false)]);

    public async Task<ReadPage<SupplierListItem>> SearchPageAsync(string? search, bool includeInactive, GridReadQuery query, CancellationToken cancellationToken = default)
    {
        await using var connection = db.Open();
        // A blank search sends NULL, which turns the filter off. Otherwise the trimmed text is
        // wrapped in % for a case-insensitive contains match, e.g. " acme " becomes "%acme%".
        return await GridPageSql.ReadAsync(connection, ListSql, new { Search = SearchPattern(search), IncludeInactive = includeInactive }, query, ListDefinition, cancellationToken);
    }

    /// <summary>At most 200 rows, by name then id.</summary>
    public async Task<IReadOnlyCollection<SupplierListItem>> SearchAsync(string? search, bool includeInactive)
    {
        await using var connection = db.Open();
        // ListSql ends at its WHERE clause, so ORDER BY can be appended. id breaks ties on name,
        // so the 200-row cut is deterministic.
        return (await connection.QueryAsync<SupplierListItem>(
            ListSql + "\nORDER BY name, id LIMIT 200",
            new { Search = SearchPattern(search), IncludeInactive = includeInactive })).AsList();
    }

    public async Task<SupplierDetailItem> GetDetailAsync(long id)
    {
        await using var connection = db.Open();
        // With no transaction, this read sees only committed rows.
        return await LoadDetailAsync(connection, null, id);
    }

    /// <summary>An unknown id throws "supplier_not_found".</summary>
    internal static async Task<SupplierDetailItem> LoadDetailAsync(NpgsqlConnection connection, NpgsqlTransaction? transaction, long id) =>
        await connection.QuerySingleOrDefaultAsync<SupplierDetailItem>(
            $"""
            SELECT s.id, s.code, s.name, s.phone, s.fax, s.email, s.address,
                   s.legal_form AS LegalForm, s.activity_nature AS ActivityNature,
                   s.rc, s.nif, s.nis, s.ai, {BalanceSql},
                   s.is_active AS IsActive, s.created_at AS CreatedAt, s.updated_at AS UpdatedAt
            FROM suppliers s
            WHERE s.id = @Id
            """,
            new { Id = id },
            transaction) ?? throw new InvalidOperationException("supplier_not_found");

    /// <summary>
    /// The code is "SUP-" and the zero-padded sequence value; a unique violation (23505) is
    /// reported as "duplicate_supplier".
    /// </summary>
    public async Task<SupplierDetailItem> CreateAsync(SupplierSaveRequest request)
    {
        // Normalize throws before any connection opens. Its arguments are positional, so they must
        // follow SupplierSaveRequest's constructor, where IsActive precedes Ai.
        var row = Normalize(request);
        long id;
        await using (var connection = db.Open())
        {
            try
            {
                // Sequence value 42 gives "SUP-000042". nextval is not rolled back, so a failed
                // insert leaves a gap in the codes.
                id = await connection.ExecuteScalarAsync<long>(
                    """
                    INSERT INTO suppliers (code, name, phone, fax, email, address, legal_form, activity_nature, rc, nif, nis, ai, is_active)
                    VALUES ('SUP-' || to_char(nextval('supplier_code_seq'), 'FM000000'), @Name, @Phone, @Fax, @Email, @Address,
                            @LegalForm, @ActivityNature, @Rc, @Nif, @Nis, @Ai, @IsActive)
                    RETURNING id
                    """,
                    row);
            }
            catch (PostgresException ex) when (ex.SqlState == "23505")
            {
                // Any unique constraint on suppliers maps to this one code.
                throw new InvalidOperationException("duplicate_supplier", ex);
            }
        }
        // The row is reread on a new connection after the insert's connection closes, so the reply
        // carries the computed balance.
        return await GetDetailAsync(id);
    }

    /// <summary>The code never changes; an unknown id throws "supplier_not_found".</summary>
    public async Task<SupplierDetailItem> UpdateAsync(long id, SupplierSaveRequest request)
    {
        var row = Normalize(request);
        await using (var connection = db.Open())
        {
            var updated = await connection.ExecuteAsync(
                """
                UPDATE suppliers
                SET name = @Name, phone = @Phone, fax = @Fax, email = @Email, address = @Address,
                    legal_form = @LegalForm, activity_nature = @ActivityNature, rc = @Rc, nif = @Nif,
                    nis = @Nis, ai = @Ai, is_active = @IsActive, updated_at = now()
                WHERE id = @Id
                """,
                new { Id = id, row.Name, row.Phone, row.Fax, row.Email, row.Address, row.LegalForm, row.ActivityNature, row.Rc, row.Nif, row.Nis, row.Ai, row.IsActive });
            // Zero rows updated means no supplier has this id.
            if (updated == 0)
                throw new InvalidOperationException("supplier_not_found");
        }
        return await GetDetailAsync(id);
    }

    /// <summary>A blank name throws "supplier_name_required"; blank optional text is stored as NULL.</summary>
    private static SupplierSaveRequest Normalize(SupplierSaveRequest r) =>
        string.IsNullOrWhiteSpace(r.Name)
            ? throw new InvalidOperationException("supplier_name_required")
            : new(r.Name.Trim(), Optional(r.Phone), Optional(r.Fax), Optional(r.Email), Optional(r.Address), Optional(r.LegalForm),
                Optional(r.ActivityNature), Optional(r.Rc), Optional(r.Nif), Optional(r.Nis), r.IsActive, Optional(r.Ai));

    /// <summary>
    /// Whitespace-only text becomes NULL; anything else is trimmed.
    /// </summary>
    private static string? Optional(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>Blank turns the search off; % and _ in the text act as wildcards.</summary>
    private static string? SearchPattern(string? search) =>
        string.IsNullOrWhiteSpace(search) ? null : $"%{search.Trim()}%";
}
