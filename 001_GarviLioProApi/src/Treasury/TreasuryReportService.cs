/*
 * Builds a treasury summary for a period from several totals: sales, sales returns and purchases
 * from posted documents, cash movements grouped by kind, and the closing differences of cash
 * sessions, optionally with account balances. GetSummaryAsync first turns the optional bounds into
 * a half-open UTC range. It then opens one connection and runs each total query on it in turn, and
 * finally wraps the figures and balances in a TreasuryReportSummary. Each query sums rows dated at
 * or after the start and before the end, returns 0 when nothing matches, and rounds to two
 * decimals.
 */
using GarviLio.Pro.Api.Data;
using Dapper;

namespace GarviLio.Pro.Api.Treasury;

public sealed class TreasuryReportService
{
    private readonly Db _db;
    private readonly TreasuryAccountService _accounts;

    public TreasuryReportService(Db db, TreasuryAccountService accounts)
    {
        _db = db;
        _accounts = accounts;
    }

    /// <summary>
    /// Balances are included unless includeBalances is false. The balances call receives no period,
    /// only the cancellation token.
    /// </summary>
    public async Task<TreasuryReportSummary> GetSummaryAsync(
        DateTimeOffset? from,
        DateTimeOffset? to,
        bool includeBalances = true,
        CancellationToken ct = default)
    {
        var (fromUtc, toUtc) = NormalizePeriod(from, to);
        await using var connection = _db.Open();
        // The initializer awaits each query one after another, in the listed order, on the single
        // open connection. The third argument of each metric is a fixed label, such as positive or
        // neutral, passed through unchanged.
        var metrics = new List<TreasuryReportMetric>
        {
            new(
                "Treasury.ReportSales",
                await SalesTotalAsync(connection, fromUtc, toUtc, ct),
                "positive"),
            new(
                "Treasury.ReportSalesReturns",
                await SalesReturnTotalAsync(connection, fromUtc, toUtc, ct),
                "negative"),
            new(
                "Treasury.ReportPurchases",
                await PurchaseTotalAsync(connection, fromUtc, toUtc, ct),
                "negative"),
            new(
                "Treasury.ReportCashIn",
                await MovementTotalAsync(
                    connection,
                    fromUtc,
                    toUtc,
                    [
                        "cash_sale_receipt",
                        "customer_receipt",
                        "supplier_refund_received"
                    ],
                    ct),
                "positive"),
            new(
                "Treasury.ReportCashOut",
                await MovementTotalAsync(
                    connection,
                    fromUtc,
                    toUtc,
                    [
                        "cash_refund",
                        "customer_refund",
                        "supplier_payment"
                    ],
                    ct),
                "negative"),
            new(
                "Treasury.ReportOpeningFloat",
                await MovementTotalAsync(
                    connection,
                    fromUtc,
                    toUtc,
                    ["opening_float"],
                    ct),
                "neutral"),
            new(
                "Treasury.ReportSafeDrops",
                await MovementTotalAsync(
                    connection,
                    fromUtc,
                    toUtc,
                    ["safe_drop"],
                    ct),
                "neutral"),
            new(
                "Treasury.ReportBankDeposits",
                await MovementTotalAsync(
                    connection,
                    fromUtc,
                    toUtc,
                    ["bank_deposit"],
                    ct),
                "neutral"),
            new(
                "Treasury.ReportCashDifferences",
                await CashDifferenceTotalAsync(connection, fromUtc, toUtc, ct),
                "difference")
        };

        // When balances are not wanted, an empty array is passed and the account service is not
        // called.
        var balances = includeBalances
            ? await _accounts.ListBalancesAsync(ct)
            : Array.Empty<TreasuryAccountBalance>();

        return new TreasuryReportSummary(fromUtc, toUtc, metrics, balances);
    }

    /// <summary>
    /// Defaults a missing start to today's local midnight and a missing end to tomorrow's local
    /// midnight, both converted to UTC. Example: in a zone at UTC+2 with no bounds given, today's
    /// 00:00 local becomes 22:00 UTC on the previous day.
    /// </summary>
    private static (DateTimeOffset From, DateTimeOffset To) NormalizePeriod(
        DateTimeOffset? from,
        DateTimeOffset? to)
    {
        var today = DateTime.Today;
        // The offset is taken for that exact date, so a day that starts in daylight saving time
        // gets that day's offset.
        var start = (from ?? new DateTimeOffset(
            today,
            TimeZoneInfo.Local.GetUtcOffset(today)))
            .ToUniversalTime();
        var tomorrow = today.AddDays(1);
        var end = (to ?? new DateTimeOffset(
            tomorrow,
            TimeZoneInfo.Local.GetUtcOffset(tomorrow)))
            .ToUniversalTime();
        // An end at or before the start is replaced by start plus one day. For example, a from of
        // 10:00 and a to of 09:00 on the same day give an end of 10:00 the next day.
        if (end <= start)
        {
            end = start.AddDays(1);
        }

        return (start, end);
    }

    /// <summary>
    /// Sums the line totals of posted sales deliveries, invoices and credit notes, each multiplied
    /// by the database function document_sign_factor for its type. Line totals per order come from
    /// report_sales_line_totals.
    /// </summary>
    private static Task<decimal> SalesTotalAsync(
        System.Data.IDbConnection connection,
        DateTimeOffset from,
        DateTimeOffset to,
        CancellationToken ct)
    {
        return connection.ExecuteScalarAsync<decimal>(
            new CommandDefinition(
                """
                SELECT COALESCE(SUM(
                    document_sign_factor(d.document_type_code)
                    * lines.line_total
                ), 0)::numeric(18, 2)
                FROM documents d
                JOIN sales_orders so ON so.document_id = d.id
                CROSS JOIN LATERAL report_sales_line_totals(d.document_type_code, so.id) AS lines(line_total)
                WHERE d.status = 'posted'
                  AND d.document_type_code IN ('sales_delivery', 'sales_invoice', 'sales_credit_note')
                  AND d.document_date >= @FromDate
                  AND d.document_date < @ToDate
                """,
                new { FromDate = from, ToDate = to },
                flags: CommandFlags.Buffered,
                cancellationToken: ct));
    }

    /// <summary>
    /// Sums credit-note lines alone, without the sign factor. These same documents also feed the
    /// sales total above.
    /// </summary>
    private static Task<decimal> SalesReturnTotalAsync(
        System.Data.IDbConnection connection,
        DateTimeOffset from,
        DateTimeOffset to,
        CancellationToken ct)
    {
        return connection.ExecuteScalarAsync<decimal>(
            new CommandDefinition(
                """
                SELECT COALESCE(SUM(lines.line_total), 0)::numeric(18, 2)
                FROM documents d
                JOIN sales_orders so ON so.document_id = d.id
                CROSS JOIN LATERAL report_sales_line_totals(d.document_type_code, so.id) AS lines(line_total)
                WHERE d.status = 'posted'
                  AND d.document_type_code = 'sales_credit_note'
                  AND d.document_date >= @FromDate
                  AND d.document_date < @ToDate
                """,
                new { FromDate = from, ToDate = to },
                flags: CommandFlags.Buffered,
                cancellationToken: ct));
    }

    /// <summary>
    /// Same shape as the sales total, for purchase receipts, invoices and credit notes, using
    /// report_purchase_line_totals.
    /// </summary>
    private static Task<decimal> PurchaseTotalAsync(
        System.Data.IDbConnection connection,
        DateTimeOffset from,
        DateTimeOffset to,
        CancellationToken ct)
    {
        return connection.ExecuteScalarAsync<decimal>(
            new CommandDefinition(
                """
                SELECT COALESCE(SUM(
                    document_sign_factor(d.document_type_code)
                    * lines.line_total
                ), 0)::numeric(18, 2)
                FROM documents d
                JOIN purchase_orders po ON po.document_id = d.id
                CROSS JOIN LATERAL report_purchase_line_totals(d.document_type_code, po.id) AS lines(line_total)
                WHERE d.status = 'posted'
                  AND d.document_type_code IN ('purchase_receipt', 'purchase_invoice', 'purchase_credit_note')
                  AND d.document_date >= @FromDate
                  AND d.document_date < @ToDate
                """,
                new { FromDate = from, ToDate = to },
                flags: CommandFlags.Buffered,
                cancellationToken: ct));
    }

    /// <summary>
    /// Npgsql sends the kinds array as a PostgreSQL array for ANY, so an empty array matches no
    /// rows and yields 0. Amounts are summed as stored, with no sign applied here.
    /// </summary>
    private static Task<decimal> MovementTotalAsync(
        System.Data.IDbConnection connection,
        DateTimeOffset from,
        DateTimeOffset to,
        string[] kinds,
        CancellationToken ct)
    {
        return connection.ExecuteScalarAsync<decimal>(
            new CommandDefinition(
                """
                SELECT COALESCE(SUM(amount), 0)::numeric(18, 2)
                FROM treasury_movements
                WHERE movement_kind = ANY(@Kinds)
                  AND movement_date >= @FromDate
                  AND movement_date < @ToDate
                """,
                new { Kinds = kinds, FromDate = from, ToDate = to },
                flags: CommandFlags.Buffered,
                cancellationToken: ct));
    }

    /// <summary>
    /// Sums differences only for closed sessions, by closing time, leaving out the session numbered
    /// CASH-LEGACY. A session closed outside the period is not counted, even if it opened inside
    /// it.
    /// </summary>
    private static Task<decimal> CashDifferenceTotalAsync(
        System.Data.IDbConnection connection,
        DateTimeOffset from,
        DateTimeOffset to,
        CancellationToken ct)
    {
        return connection.ExecuteScalarAsync<decimal>(
            new CommandDefinition(
                """
                SELECT COALESCE(SUM(difference_amount), 0)::numeric(18, 2)
                FROM cash_sessions
                WHERE session_number <> 'CASH-LEGACY'
                  AND status = 'closed'
                  AND closed_at >= @FromDate
                  AND closed_at < @ToDate
                """,
                new { FromDate = from, ToDate = to },
                flags: CommandFlags.Buffered,
                cancellationToken: ct));
    }
}
