/*
 * Reads treasury accounts from PostgreSQL through Dapper in two forms: a filtered list of account
 * records, and a list of active accounts with balances worked out from treasury_movements. Each
 * public method opens its own connection from the shared Db and disposes it on return, so calls
 * share no state and need no set order. The balance SQL exists twice, once inline in
 * ListBalancesAsync with its own ORDER BY and LIMIT, and once as BalanceListSql for the paged grid
 * read, so the two copies must be changed together.
 */
using Dapper;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Core.Lists;
using Npgsql;

namespace GarviLio.Pro.Api.Treasury;

public sealed class TreasuryAccountService
{
    /// <summary>
    /// Connection source used by every query here.
    /// </summary>
    private readonly Db _db;

    /// <summary>
    /// A movement adds its amount to its destination account and subtracts it from its source
    /// account. For example, a transfer of 50 from A to B gives A -50 and B +50, while a deposit of
    /// 100 with no source only adds 100 to its destination. Accounts with no movements get 0 from
    /// the COALESCE, the numeric(18, 2) cast rounds to two decimals, and only active accounts are
    /// returned.
    /// </summary>
    private const string BalanceListSql = """
            WITH movement_totals AS (
                SELECT account_id,
                       SUM(amount) AS signed_amount
                FROM (
                    SELECT destination_account_id AS account_id,
                           amount
                    FROM treasury_movements
                    WHERE destination_account_id IS NOT NULL
                    UNION ALL
                    SELECT source_account_id AS account_id,
                           -amount
                    FROM treasury_movements
                    WHERE source_account_id IS NOT NULL
                ) x
                GROUP BY account_id
            )
            SELECT ta.id AS AccountId,
                   ta.code AS Code,
                   ta.name AS Name,
                   ta.code || ' - ' || ta.name AS AccountDisplay,
                   ta.account_type AS AccountType,
                   COALESCE(mt.signed_amount, 0)::numeric(18, 2) AS Balance
            FROM treasury_accounts ta
            LEFT JOIN movement_totals mt ON mt.account_id = ta.id
            WHERE ta.is_active = TRUE
        """;

    public TreasuryAccountService(Db db)
    {
        _db = db;
    }

    /// <summary>
    /// A null or blank accountType means no type filter, and activeOnly set to false also returns
    /// inactive accounts. The result holds at most 200 rows, ordered by type and then code.
    /// </summary>
    public async Task<IReadOnlyCollection<TreasuryAccountListItem>> ListAsync(
        string? accountType,
        bool activeOnly = true)
    {
        await using var connection = _db.Open();
        var rows = await connection.QueryAsync<TreasuryAccountListItem>(
            """
            SELECT id AS Id,
                   code AS Code,
                   name AS Name,
                   account_type AS AccountType,
                   register_code AS RegisterCode,
                   is_active AS IsActive
            FROM treasury_accounts
            WHERE (@AccountType IS NULL OR account_type = @AccountType)
              AND (@ActiveOnly = FALSE OR is_active = TRUE)
            ORDER BY account_type, code
            LIMIT 200
            """,
            new
            {
                AccountType = NormalizeAccountType(accountType),
                ActiveOnly = activeOnly
            });

        return rows.AsList();
    }

    /// <summary>
    /// Runs the same balance calculation as BalanceListSql, but sorts by type and code and caps the
    /// result at 200 rows. The token is passed to the command so the query can be cancelled.
    /// </summary>
    public async Task<IReadOnlyCollection<TreasuryAccountBalance>> ListBalancesAsync(CancellationToken ct = default)
    {
        await using var connection = _db.Open();
        var rows = await connection.QueryAsync<TreasuryAccountBalance>(
            new CommandDefinition("""
                    WITH movement_totals AS (
                        SELECT account_id,
                               SUM(amount) AS signed_amount
                        FROM (
                            SELECT destination_account_id AS account_id,
                                   amount
                            FROM treasury_movements
                            WHERE destination_account_id IS NOT NULL
                            UNION ALL
                            SELECT source_account_id AS account_id,
                                   -amount
                            FROM treasury_movements
                            WHERE source_account_id IS NOT NULL
                        ) x
                        GROUP BY account_id
                    )
                    SELECT ta.id AS AccountId,
                           ta.code AS Code,
                           ta.name AS Name,
                           ta.code || ' - ' || ta.name AS AccountDisplay,
                           ta.account_type AS AccountType,
                           COALESCE(mt.signed_amount, 0)::numeric(18, 2) AS Balance
                    FROM treasury_accounts ta
                    LEFT JOIN movement_totals mt ON mt.account_id = ta.id
                    WHERE ta.is_active = TRUE
                ORDER BY AccountType, Code LIMIT 200
                """, cancellationToken: ct));

        return rows.AsList();
    }

    /// <summary>
    /// Blank input returns null, which turns the type filter off. Otherwise the value is trimmed
    /// and lower-cased, so " Bank " becomes "bank", and any value other than register_cash, safe or
    /// bank throws treasury_account_type_invalid.
    /// </summary>
    private static string? NormalizeAccountType(string? accountType)
    {
        if (string.IsNullOrWhiteSpace(accountType))
        {
            return null;
        }

        var normalized = accountType.Trim().ToLowerInvariant();
        if (normalized is not ("register_cash" or "safe" or "bank"))
        {
            throw new InvalidOperationException("treasury_account_type_invalid");
        }

        return normalized;
    }

    /// <summary>
    /// Grid settings for balance pages: AccountId as the key column, with sorts on AccountType and
    /// then Code.
    /// </summary>
    private static readonly GridReadDefinition<TreasuryAccountBalance> BalanceDefinition = new(
        "AccountId",
        [new GridSort("AccountType", false), new GridSort("Code", false)],
        null,
        null,
        null);

    /// <summary>
    /// Hands the unsorted BalanceListSql, the caller's query and BalanceDefinition to
    /// GridPageSql.ReadAsync on a fresh connection.
    /// </summary>
    public async Task<ReadPage<TreasuryAccountBalance>> ListBalancesPageAsync(
        GridReadQuery query,
        CancellationToken ct = default)
    {
        await using var connection = _db.Open();
        return await GridPageSql.ReadAsync(
            connection,
            BalanceListSql,
            null,
            query,
            BalanceDefinition,
            ct);
    }
}
