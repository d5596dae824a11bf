/*
 * Computes reporting and dashboard figures straight from the database with Dapper SQL: sales,
 * purchase and expense totals, margins, customer and supplier debt, register cash, low stock,
 * document lists and paged grid reads. Each public method first resolves a UTC period, either
 * through NormalizePeriod or, for the detailed report, from whichever bounds are given. It then
 * opens a connection from db and either runs a single query or combines several private queries.
 * The list and page methods share private query builders that return SQL text plus parameters. The
 * list methods append ORDER BY and LIMIT to that SQL, and the page methods hand it to GridPageSql.
 * The dashboard summary runs its queries in parallel, each on its own connection, capped by a
 * per-call semaphore, and skips any query whose permission is missing.
 */
using System.Data;
using Dapper;
using GarviLio.Pro.Api.Cash;
using GarviLio.Pro.Api.Dashboard;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Core.Dashboard;
using GarviLio.Pro.Core.Lists;
using DashboardSummary = GarviLio.Pro.Api.Dashboard.DashboardSummary;
using DashboardMetric = GarviLio.Pro.Api.Dashboard.DashboardMetric;
using DashboardChart = GarviLio.Pro.Api.Dashboard.DashboardChart;
using DashboardChartPoint = GarviLio.Pro.Api.Dashboard.DashboardChartPoint;

namespace GarviLio.Pro.Api.Reports;

/// <summary>
/// Both constructor dependencies are captured as primary-constructor parameters: db opens
/// connections, and cashSessions supplies the current cash session and the dashboard cash balance.
/// </summary>
public sealed class ReportingService(Db db, CashSessionService cashSessions)
{
    public async Task<ReportSummary> GetSummaryAsync(DateTimeOffset? from, DateTimeOffset? to)
    {
        // Missing bounds default to today's local midnight through tomorrow's local midnight,
        // converted to UTC, so calling with both null reports the current day.
        var (fromUtc, toUtc) = NormalizePeriod(from, to);
        // All queries in this method run one after another on this single connection, which is
        // disposed when the method returns.
        await using var connection = db.Open();

        var sales = await SalesTotalAsync(connection, fromUtc, toUtc);
        var purchases = await PurchaseTotalAsync(connection, fromUtc, toUtc);
        var expenses = await ExpenseTotalAsync(connection, fromUtc, toUtc);
        var grossMargin = await GrossMarginAsync(connection, fromUtc, toUtc);
        // Net margin is the gross margin less posted expenses for the same period, rounded to
        // cents with midpoints going away from zero; for example 1500.00 - 320.50 gives 1179.50.
        var netMargin = decimal.Round(grossMargin - expenses, 2, MidpointRounding.AwayFromZero);
        // Debt, cash and low-stock figures are point-in-time values taken before toUtc, since each
        // query uses a strict less-than. They do not depend on fromUtc.
        var customerDebt = await CustomerDebtAsync(connection, toUtc);
        var supplierDebt = await SupplierDebtAsync(connection, toUtc);
        var cashBalance = await CashBalanceAsync(connection, toUtc);
        var lowStock = await LowStockCountAsync(connection, toUtc);

        // The metric order here is the order in which the client receives them; each key is a
        // translation key, and the third value says whether it is a money amount or a count.
        return new ReportSummary(
            fromUtc,
            toUtc,
        [
            new ReportMetric("Reports.Sales", sales, "money"),
            new ReportMetric("Reports.Purchases", purchases, "money"),
            new ReportMetric("Reports.Expenses", expenses, "money"),
            new ReportMetric("Reports.GrossMargin", grossMargin, "money"),
            new ReportMetric("Reports.NetMargin", netMargin, "money"),
            new ReportMetric("Reports.CustomerDebt", customerDebt, "money"),
            new ReportMetric("Reports.SupplierDebt", supplierDebt, "money"),
            new ReportMetric("Reports.CashBalance", cashBalance, "money"),
            new ReportMetric("Reports.LowStock", lowStock, "count")
        ]);
    }

    /// <summary>
    /// Restricts the shared document listing to the three sales document types.
    /// </summary>
    public Task<IReadOnlyCollection<ReportDocumentRow>> ListSalesAsync(
        DateTimeOffset? from,
        DateTimeOffset? to,
        int? limit)
        => ListDocumentsAsync(
            ["sales_delivery", "sales_invoice", "sales_credit_note"],
            from,
            to,
            limit);

    /// <summary>
    /// Restricts the shared document listing to the three purchase document types.
    /// </summary>
    public Task<IReadOnlyCollection<ReportDocumentRow>> ListPurchasesAsync(
        DateTimeOffset? from,
        DateTimeOffset? to,
        int? limit)
        => ListDocumentsAsync(
            ["purchase_receipt", "purchase_invoice", "purchase_credit_note"],
            from,
            to,
            limit);

    public async Task<IReadOnlyCollection<ReportExpenseRow>> ListExpensesAsync(
        DateTimeOffset? from,
        DateTimeOffset? to,
        int? limit)
    {
        // The raw-string SQL from ExpensesQuery has no trailing newline, so the appended clause
        // starts with "\n" to keep ORDER BY off the last WHERE line.
        var (query, parameters) = ExpensesQuery(from, to);
        await using var connection = db.Open();
        // DynamicParameters copies the builder's anonymous parameter object so that Limit can be
        // added alongside FromDate and ToDate.
        var dynamicParameters = new DynamicParameters(parameters);
        dynamicParameters.Add("Limit", BoundLimit(limit));
        // Ordering by id after voucher_date keeps the order stable when several vouchers share a
        // date, so the LIMIT cut is deterministic.
        return (await connection.QueryAsync<ReportExpenseRow>(
            query + "\nORDER BY voucher_date DESC, id DESC LIMIT @Limit",
            dynamicParameters)).AsList();
    }

    public async Task<IReadOnlyCollection<ReportInventoryRow>> ListInventoryAsync(
        DateTimeOffset? to,
        int? limit)
    {
        // Only the upper bound matters for stock on hand; the lower bound NormalizePeriod returns
        // is discarded.
        var (query, parameters) = InventoryQuery(to);
        await using var connection = db.Open();
        var dynamicParameters = new DynamicParameters(parameters);
        dynamicParameters.Add("Limit", BoundLimit(limit));
        // Ascending QuantityOnHand puts the lowest and negative stock first, and Name and
        // ProductId break ties.
        return (await connection.QueryAsync<ReportInventoryRow>(
            query + "\nORDER BY QuantityOnHand, Name, ProductId LIMIT @Limit",
            dynamicParameters)).AsList();
    }

    public async Task<IReadOnlyCollection<ReportBalanceRow>> ListReceivablesPayablesAsync(
        DateTimeOffset? to,
        int? limit)
    {
        // The balances query returns customers and suppliers together, each with a signed balance.
        var (query, parameters) = BalancesQuery(to);
        await using var connection = db.Open();
        var dynamicParameters = new DynamicParameters(parameters);
        dynamicParameters.Add("Limit", BoundLimit(limit));
        // Sorting by the absolute balance ranks large debts and large credits together; Name,
        // PartyKind and PartyId make the order total.
        return (await connection.QueryAsync<ReportBalanceRow>(
            query + "\nORDER BY ABS(Balance) DESC, Name, PartyKind, PartyId LIMIT @Limit",
            dynamicParameters)).AsList();
    }

    /// <summary>Sales, purchases and expenses combined, sorted from the most recent document.</summary>
    public async Task<IReadOnlyCollection<ReportDetailRow>> ListDetailedDocumentsAsync(
        DateTimeOffset? from,
        DateTimeOffset? to,
        string[]? categories,
        string? counterparty,
        decimal? minAmount,
        decimal? maxAmount,
        int? limit)
    {
        // Unlike the other builders, DetailedQuery does not default missing dates, so a null from
        // or to leaves that side of the period open.
        var (query, parameters) = DetailedQuery(
            from, to, categories, counterparty, minAmount, maxAmount);
        await using var connection = db.Open();
        var dynamicParameters = new DynamicParameters(parameters);
        dynamicParameters.Add("Limit", BoundLimit(limit));
        // DocumentDate and DocumentNumber are output aliases of the unified CTE, so they can be
        // used directly in this appended ORDER BY.
        return (await connection.QueryAsync<ReportDetailRow>(
            query + "\nORDER BY DocumentDate DESC, DocumentNumber DESC LIMIT @Limit",
            dynamicParameters)).AsList();
    }

    /// <summary>
    /// Shared by ListSalesAsync and ListPurchasesAsync; documentTypes decides which side of the
    /// business is listed.
    /// </summary>
    private async Task<IReadOnlyCollection<ReportDocumentRow>> ListDocumentsAsync(
        string[] documentTypes,
        DateTimeOffset? from,
        DateTimeOffset? to,
        int? limit)
    {
        // DocumentsQuery binds documentTypes as an array parameter compared with ANY, so the SQL
        // text is the same whatever types are passed.
        var (query, parameters) = DocumentsQuery(documentTypes, from, to);
        await using var connection = db.Open();
        var dynamicParameters = new DynamicParameters(parameters);
        dynamicParameters.Add("Limit", BoundLimit(limit));
        // DocumentId breaks ties between documents with the same date so that paging by LIMIT
        // stays stable.
        return (await connection.QueryAsync<ReportDocumentRow>(
            query + "\nORDER BY DocumentDate DESC, DocumentId DESC LIMIT @Limit",
            dynamicParameters)).AsList();
    }

    /// <summary>
    /// Row shape for SalesTrendAsync: Day receives the bucket label and Value the signed sales
    /// total for that day.
    /// </summary>
    private sealed record DashboardTrendRow(DateTime Day, decimal Value);

    /// <summary>
    /// Row shape for DocumentMixAsync: one count of posted documents per document type code.
    /// </summary>
    private sealed record DashboardDocumentMixRow(string DocumentTypeCode, decimal Value);

    /// <summary>
    /// Returns the eight most recent posted sales and purchase documents. The number falls back
    /// from the official number to the draft number to the id. The total comes from the sales line
    /// totals for sales types and from the purchase line totals for all other types.
    /// </summary>
    private static async Task<IReadOnlyCollection<DashboardRecentDocument>> DashboardRecentDocumentsAsync(IDbConnection connection)
        => (await connection.QueryAsync<DashboardRecentDocument>("""
SELECT d.id AS DocumentId,
       d.document_type_code AS DocumentTypeCode,
       CASE d.document_type_code
           WHEN 'sales_delivery' THEN 'Dashboard.DocumentSalesDelivery'
           WHEN 'sales_invoice' THEN 'Dashboard.DocumentSalesInvoice'
           WHEN 'sales_credit_note' THEN 'Dashboard.DocumentSalesCreditNote'
           WHEN 'purchase_receipt' THEN 'Dashboard.DocumentPurchaseReceipt'
           WHEN 'purchase_invoice' THEN 'Dashboard.DocumentPurchaseInvoice'
           WHEN 'purchase_credit_note' THEN 'Dashboard.DocumentPurchaseCreditNote'
           ELSE 'Dashboard.DocumentOther'
       END AS DocumentTypeKey,
       COALESCE(d.official_number, d.draft_number, d.id::text) AS DocumentNumber,
       d.document_date AS DocumentDate,
       COALESCE(so.customer_name, po.supplier_name) AS CounterpartyName,
       CASE
           WHEN d.document_type_code IN ('sales_delivery', 'sales_invoice', 'sales_credit_note')
               THEN sales.total_amount
           ELSE purchases.total_amount
       END AS TotalAmount,
       d.status AS Status,
       CASE d.status
           WHEN 'posted' THEN 'Dashboard.StatusPosted'
           WHEN 'cancelled' THEN 'Dashboard.StatusCancelled'
           WHEN 'validated' THEN 'Dashboard.StatusValidated'
           ELSE 'Dashboard.StatusOther'
       END AS StatusKey
FROM documents d
LEFT JOIN sales_orders so ON so.document_id = d.id
LEFT JOIN purchase_orders po ON po.document_id = d.id
LEFT JOIN LATERAL (
    SELECT COALESCE(SUM(lines.line_total), 0)::numeric(18, 2) AS total_amount
    FROM report_sales_line_totals(d.document_type_code, so.id) AS lines(line_total)
) sales ON TRUE
LEFT JOIN LATERAL (
    SELECT COALESCE(SUM(lines.line_total), 0)::numeric(18, 2) AS total_amount
    FROM report_purchase_line_totals(d.document_type_code, po.id) AS lines(line_total)
) purchases ON TRUE
WHERE d.status = 'posted'
  AND d.document_type_code IN (
      'sales_delivery',
      'sales_invoice',
      'sales_credit_note',
      'purchase_receipt',
      'purchase_invoice',
      'purchase_credit_note'
  )
ORDER BY d.document_date DESC, d.id DESC
LIMIT 8
""")).AsList();

    /// <summary>
    /// Lists up to eight active, stock-tracked products at or below their threshold, which is the
    /// larger of minimum_stock and reorder_point. Stock is summed over every movement with no date
    /// limit, and a product with no movements counts as zero. Severity is danger at zero or below
    /// and warning otherwise, and the lowest quantities come first.
    /// </summary>
    private static async Task<IReadOnlyCollection<DashboardInventoryAlert>> DashboardInventoryAlertsAsync(IDbConnection connection)
        => (await connection.QueryAsync<DashboardInventoryAlert>("""
WITH balances AS (
    SELECT product_id, SUM(quantity) AS quantity_on_hand
    FROM inventory_movements
    GROUP BY product_id
)
SELECT p.id AS ProductId,
       p.sku AS Sku,
       p.name AS ProductName,
       COALESCE(b.quantity_on_hand, 0)::numeric(18, 3) AS QuantityOnHand,
       GREATEST(p.minimum_stock, p.reorder_point)::numeric(18, 3) AS Threshold,
       'Dashboard.InventoryLowStock' AS AlertKey,
       CASE WHEN COALESCE(b.quantity_on_hand, 0) <= 0 THEN 'danger' ELSE 'warning' END AS Severity
FROM products p
LEFT JOIN balances b ON b.product_id = p.id
WHERE p.is_active = TRUE
  AND p.track_inventory = TRUE
  AND GREATEST(p.minimum_stock, p.reorder_point) > 0
  AND COALESCE(b.quantity_on_hand, 0) <= GREATEST(p.minimum_stock, p.reorder_point)
ORDER BY COALESCE(b.quantity_on_hand, 0), p.name
LIMIT 8
""")).AsList();

    /// <summary>
    /// Maps the current cash session into the dashboard shape, adding a status translation key, or
    /// returns null when cashSessions reports no current session.
    /// </summary>
    private async Task<DashboardCashSession?> DashboardCashSessionAsync()
    {
        // This call goes through cashSessions rather than the Gated helper, so it is not counted
        // against the dashboard's concurrency limit.
        var session = await cashSessions.GetCurrentAsync();
        return session is null ? null : new(
            session.SessionId, session.SessionNumber, session.Status,
            CashSessionStatusKey(session.Status), session.TreasuryAccountName,
            session.OpenedAt, session.OpeningAmount, session.TotalIn,
            session.TotalOut, session.TheoreticalAmount, session.AssignedUsername);
    }

    /// <summary>
    /// True when the caller holds at least one of the candidate permissions; an empty candidate
    /// list gives false.
    /// </summary>
    private static bool Can(IReadOnlySet<string> permissions, params string[] candidates)
        => candidates.Any(permissions.Contains);

    /// <summary>
    /// Returns local calendar boundaries as UTC instants: today and tomorrow, the current and next
    /// month starts, yesterday and the previous month start.
    /// </summary>
    private static (DateTimeOffset Today, DateTimeOffset Tomorrow,
        DateTimeOffset MonthStart, DateTimeOffset NextMonthStart,
        DateTimeOffset Yesterday, DateTimeOffset PreviousMonthStart) DashboardPeriods()
    {
        // Each boundary takes the local UTC offset in force on that day, so days around a
        // daylight-saving change convert with their own offset and not today's.
        DateTimeOffset Utc(DateTime local) => new DateTimeOffset(local,
            TimeZoneInfo.Local.GetUtcOffset(local)).ToUniversalTime();
        var today = DateTime.Today;
        // Month boundaries come from the first of the current month; AddMonths(1) and
        // AddMonths(-1) give the next and previous month starts.
        var month = new DateTime(today.Year, today.Month, 1);
        return (Utc(today), Utc(today.AddDays(1)), Utc(month), Utc(month.AddMonths(1)),
            Utc(today.AddDays(-1)), Utc(month.AddMonths(-1)));
    }

    /// <summary>
    /// Turns an optional period into a half-open UTC range [From, To), defaulting each missing side
    /// to today's or tomorrow's local midnight.
    /// </summary>
    private static (DateTimeOffset From, DateTimeOffset To) NormalizePeriod(
        DateTimeOffset? from, DateTimeOffset? to)
    {
        // midnight-to-midnight, en heure locale
        var today = DateTime.Today;
        // The offset is looked up for each midnight separately because today and tomorrow can have
        // different offsets across a daylight-saving change.
        var first = new DateTimeOffset(today, TimeZoneInfo.Local.GetUtcOffset(today));
        var second = new DateTimeOffset(today.AddDays(1), TimeZoneInfo.Local.GetUtcOffset(today.AddDays(1)));
        var fromUtc = from?.ToUniversalTime() ?? first.ToUniversalTime();
        var toUtc = to?.ToUniversalTime() ?? second.ToUniversalTime();

        // An empty or reversed range is widened to one minute after the start. For example, from =
        // to = 10:00 UTC becomes [10:00, 10:01), so the queries receive a non-empty interval.
        if (toUtc <= fromUtc)
        {
            toUtc = fromUtc.AddMinutes(1);
        }

        return (fromUtc, toUtc);
    }

    /// <summary>
    /// A null limit becomes 200 and the result is held between 1 and 500; for example 0 becomes 1
    /// and 1000 becomes 500.
    /// </summary>
    private static int BoundLimit(int? limit)
        => Math.Clamp(limit ?? 200, 1, 500);

    /// <summary>
    /// Net sales for posted sales documents dated in [from, to). Each line total from
    /// report_sales_line_totals is multiplied by the document's document_sign_factor before
    /// summing, and an empty result becomes 0.
    /// </summary>
    private static Task<decimal> SalesTotalAsync(IDbConnection connection, DateTimeOffset from, DateTimeOffset to)
        => connection.ExecuteScalarAsync<decimal>("""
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
            new { FromDate = from, ToDate = to });

    /// <summary>
    /// Groups net sales line subtotals by product category for posted sales in the period. Blank or
    /// whitespace-only categories fall into one empty-string group, categories whose net total is
    /// zero or negative are dropped by HAVING, and only the top eight remain.
    /// </summary>
    private static async Task<IReadOnlyCollection<DashboardChartPoint>> SalesByCategoryAsync(
        IDbConnection connection, DateTimeOffset from, DateTimeOffset to)
        => (await connection.QueryAsync<DashboardCategoryRow>("""
SELECT COALESCE(NULLIF(btrim(p.category), ''), '') AS Category,
       SUM(
           document_sign_factor(d.document_type_code)
           * amounts.line_subtotal
       )::numeric(18, 2) AS total
FROM documents d
JOIN sales_orders so ON so.document_id = d.id
CROSS JOIN LATERAL report_sales_line_amounts(d.document_type_code, so.id) amounts
JOIN sales_order_lines sol ON sol.id = amounts.line_id
JOIN products p ON p.id = sol.product_id
WHERE d.status = 'posted'
  AND d.document_type_code IN ('sales_delivery', 'sales_invoice', 'sales_credit_note')
  AND d.document_date >= @FromDate
  AND d.document_date < @ToDate
GROUP BY COALESCE(NULLIF(btrim(p.category), ''), '')
HAVING SUM(document_sign_factor(d.document_type_code) * amounts.line_subtotal) > 0
ORDER BY Total DESC
LIMIT 8
""", new { FromDate = from, ToDate = to }))
            .Select(r => new DashboardChartPoint(
                string.IsNullOrEmpty(r.Category) ? "Dashboard.CategoryUncategorized" : r.Category,
                string.IsNullOrEmpty(r.Category) ? "Dashboard.CategoryUncategorized" : null,
                r.Total))
            .ToArray();

    /// <summary>
    /// Top five product names by net sales subtotal in the period. Grouping by the name stored on
    /// the order line means that lines with different names for the same product are ranked
    /// separately.
    /// </summary>
    private static async Task<IReadOnlyCollection<DashboardChartPoint>> TopProductsAsync(
        IDbConnection connection, DateTimeOffset from, DateTimeOffset to)
        => (await connection.QueryAsync<DashboardTopProductRow>("""
SELECT sol.product_name AS Name,
       SUM(
           document_sign_factor(d.document_type_code)
           * amounts.line_subtotal
       )::numeric(18, 2) AS total
FROM documents d
JOIN sales_orders so ON so.document_id = d.id
CROSS JOIN LATERAL report_sales_line_amounts(d.document_type_code, so.id) amounts
JOIN sales_order_lines sol ON sol.id = amounts.line_id
WHERE d.status = 'posted'
  AND d.document_type_code IN ('sales_delivery', 'sales_invoice', 'sales_credit_note')
  AND d.document_date >= @FromDate
  AND d.document_date < @ToDate
GROUP BY sol.product_name
HAVING SUM(document_sign_factor(d.document_type_code) * amounts.line_subtotal) > 0
ORDER BY Total DESC
LIMIT 5
""", new { FromDate = from, ToDate = to }))
            .Select(r => new DashboardChartPoint(r.Name, null, r.Total))
            .ToArray();

    /// <summary>
    /// Same signed-sum pattern as SalesTotalAsync, applied to posted purchase documents and
    /// report_purchase_line_totals.
    /// </summary>
    private static Task<decimal> PurchaseTotalAsync(IDbConnection connection, DateTimeOffset from, DateTimeOffset to)
        => connection.ExecuteScalarAsync<decimal>("""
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
            new { FromDate = from, ToDate = to });

    /// <summary>
    /// Sums total_amount of posted expense vouchers dated in [from, to), with no sign factor, and
    /// returns 0 when none match.
    /// </summary>
    private static Task<decimal> ExpenseTotalAsync(IDbConnection connection, DateTimeOffset from, DateTimeOffset to)
        => connection.ExecuteScalarAsync<decimal>("""
SELECT COALESCE(SUM(total_amount), 0)::numeric(18, 2)
FROM expense_vouchers
WHERE voucher_date >= @FromDate
  AND voucher_date < @ToDate
  AND status = 'posted'
""",
            new { FromDate = from, ToDate = to });

    /// <summary>
    /// Gross margin is signed net revenue minus signed cost of goods sold for posted sales in the
    /// period, both computed from the same joined lines.
    /// </summary>
    private static async Task<decimal> GrossMarginAsync(
        IDbConnection connection,
        DateTimeOffset from,
        DateTimeOffset to)
    {
        // Both sums are scaled by document_sign_factor. A line's cost is serial_cost_amount when
        // that is not null, otherwise quantity times unit_cost; for example 3 units at 20.00 cost
        // 60.00.
        var totals = await connection.QuerySingleAsync<(decimal NetRevenue, decimal Cogs)>("""
SELECT
    COALESCE(SUM(
        document_sign_factor(d.document_type_code)
        * amounts.line_subtotal
    ), 0)::numeric(18, 2) AS NetRevenue,
    COALESCE(SUM(
        document_sign_factor(d.document_type_code)
        * COALESCE(sol.serial_cost_amount, sol.quantity * sol.unit_cost)
    ), 0)::numeric(18, 2) AS Cogs
FROM documents d
JOIN sales_orders so ON so.document_id = d.id
CROSS JOIN LATERAL report_sales_line_amounts(d.document_type_code, so.id) amounts
JOIN sales_order_lines sol ON sol.id = amounts.line_id
WHERE d.status = 'posted'
  AND d.document_type_code IN ('sales_delivery', 'sales_invoice', 'sales_credit_note')
  AND d.document_date >= @FromDate
  AND d.document_date < @ToDate
""", new { FromDate = from, ToDate = to });

        // With revenue 1000.00 and cost 600.00 this returns 400.00; rounding to two places keeps
        // it in cents.
        return decimal.Round(totals.NetRevenue - totals.Cogs, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Total of positive customer balances, where balance means debit minus credit per customer.
    /// For example, A at +300 and B at -100 give 300, because credit balances are left out instead
    /// of netted. A null asOf uses the whole ledger, while a value counts only entries dated
    /// strictly before it.
    /// </summary>
    private static Task<decimal> CustomerDebtAsync(IDbConnection connection, DateTimeOffset? asOf = null)
        => asOf is null
            ? connection.ExecuteScalarAsync<decimal>("""
WITH customer_balances AS (
    SELECT SUM(debit_amount - credit_amount) AS balance
    FROM customer_ledger_entries
    GROUP BY customer_id
)
SELECT COALESCE(SUM(balance), 0)::numeric(18, 2)
FROM customer_balances
WHERE balance > 0
""")
            : connection.ExecuteScalarAsync<decimal>("""
WITH customer_balances AS (
    SELECT SUM(debit_amount - credit_amount) AS balance
    FROM customer_ledger_entries
    WHERE entry_date < @AsOf
    GROUP BY customer_id
)
SELECT COALESCE(SUM(balance), 0)::numeric(18, 2)
FROM customer_balances
WHERE balance > 0
""", new { AsOf = asOf.Value });

    /// <summary>
    /// Same rule as CustomerDebtAsync applied to the supplier ledger: only suppliers whose debit
    /// minus credit is positive are summed, optionally restricted to entries before asOf.
    /// </summary>
    private static Task<decimal> SupplierDebtAsync(IDbConnection connection, DateTimeOffset? asOf = null)
        => asOf is null
            ? connection.ExecuteScalarAsync<decimal>("""
WITH supplier_balances AS (
    SELECT SUM(debit_amount - credit_amount) AS balance
    FROM supplier_ledger_entries
    GROUP BY supplier_id
)
SELECT COALESCE(SUM(balance), 0)::numeric(18, 2)
FROM supplier_balances
WHERE balance > 0
""")
            : connection.ExecuteScalarAsync<decimal>("""
WITH supplier_balances AS (
    SELECT SUM(debit_amount - credit_amount) AS balance
    FROM supplier_ledger_entries
    WHERE entry_date < @AsOf
    GROUP BY supplier_id
)
SELECT COALESCE(SUM(balance), 0)::numeric(18, 2)
FROM supplier_balances
WHERE balance > 0
""", new { AsOf = asOf.Value });

    /// <summary>
    /// Cash on hand in active register_cash accounts as of asOf. A movement adds its amount to its
    /// destination account and subtracts it from its source account, so a transfer between two such
    /// accounts nets to zero. Accounts with no movements join as null, which SUM ignores, and the
    /// COALESCE yields 0 when nothing matches.
    /// </summary>
    private static Task<decimal> CashBalanceAsync(IDbConnection connection, DateTimeOffset asOf)
        => connection.ExecuteScalarAsync<decimal>("""
WITH register_movements AS (
    SELECT destination_account_id AS account_id,
           amount
    FROM treasury_movements
    WHERE destination_account_id IS NOT NULL
      AND movement_date < @AsOf
    UNION ALL
    SELECT source_account_id AS account_id,
           -amount
    FROM treasury_movements
    WHERE source_account_id IS NOT NULL
      AND movement_date < @AsOf
)
SELECT COALESCE(SUM(rm.amount), 0)::numeric(18, 2)
FROM treasury_accounts ta
LEFT JOIN register_movements rm ON rm.account_id = ta.id
WHERE ta.account_type = 'register_cash'
  AND ta.is_active = TRUE
""", new { AsOf = asOf });

    private static Task<decimal> LowStockCountAsync(IDbConnection connection, DateTimeOffset? asOf = null)
    {
        // The inserted text is one of two constant strings and the date itself stays a bound
        // parameter. When asOf is null, the AsOf parameter is still passed but the SQL does not
        // use it.
        var where = asOf is null ? "" : "WHERE occurred_at < @AsOf";
        // The count is cast to numeric so it reads back as decimal, the same type as the money
        // metrics. A product is counted when its threshold, the larger of minimum_stock and
        // reorder_point, is above zero and stock is at or below it. For example, minimum 5,
        // reorder point 10 and 8 on hand is counted.
        return connection.ExecuteScalarAsync<decimal>($"""
WITH balances AS (
    SELECT product_id, SUM(quantity) AS quantity
    FROM inventory_movements
    {where}
    GROUP BY product_id
)
SELECT COUNT(*)::numeric(18, 2)
FROM products p
LEFT JOIN balances b ON b.product_id = p.id
WHERE p.is_active = TRUE
  AND p.track_inventory = TRUE
  AND GREATEST(p.minimum_stock, p.reorder_point) > 0
  AND COALESCE(b.quantity, 0) <= GREATEST(p.minimum_stock, p.reorder_point)
""", new { AsOf = asOf });
    }

    /// <summary>
    /// One chart point per local day of the period, labelled dd/MM, holding that day's signed sales
    /// total.
    /// </summary>
    private static async Task<IReadOnlyCollection<DashboardChartPoint>> SalesTrendAsync(
        IDbConnection connection, DashboardPeriod period)
    {
        // Days are supplied as a JSON recordset and LEFT JOINed to documents, so a day without
        // sales still produces a row. When there is no order, the lateral join condition so.id IS
        // NOT NULL fails, line_total stays null and COALESCE turns the day's sum into 0.
        var rows = (await connection.QueryAsync<DashboardTrendRow>("""
SELECT bucket.label AS Day, COALESCE(SUM(document_sign_factor(d.document_type_code) * lines.line_total), 0)::numeric(18, 2) AS Value
FROM jsonb_to_recordset(CAST(@Buckets AS jsonb)) AS bucket(label timestamp, start_at timestamptz, end_at timestamptz)
LEFT JOIN documents d ON d.status = 'posted' AND d.document_type_code IN ('sales_delivery','sales_invoice','sales_credit_note')
    AND d.document_date >= bucket.start_at AND d.document_date < bucket.end_at
LEFT JOIN sales_orders so ON so.document_id = d.id
LEFT JOIN LATERAL report_sales_line_totals(d.document_type_code, so.id) AS lines(line_total) ON so.id IS NOT NULL
GROUP BY bucket.label ORDER BY bucket.label
""",
            new { Buckets = DashboardBuckets(period) }))
            .Select(x => new DashboardChartPoint(x.Day.ToString("dd/MM"), null, x.Value)).ToArray();
        return rows;
    }

    /// <summary>
    /// Builds the JSON day buckets that SalesTrendAsync reads. Each bucket has a local-date label
    /// plus start and end instants converted to UTC with that day's own offset.
    /// </summary>
    private static string DashboardBuckets(DashboardPeriod period)
    {
        var zone = TimeZoneInfo.Local;
        // Both period ends are converted to local time before taking the date, so the buckets
        // follow local calendar days rather than UTC days.
        var first = TimeZoneInfo.ConvertTime(period.From, zone).Date;
        var lastInclusive = TimeZoneInfo.ConvertTime(period.To, zone).Date;
        DateTimeOffset Utc(DateTime day) => new DateTimeOffset(day,
            zone.GetUtcOffset(day)).ToUniversalTime();
        // The bucket count is the whole number of days between the two local dates. For example,
        // if From is local midnight on the 1st of a 31-day month and To is local midnight on the
        // 1st of the next month, there are 31 buckets labelled the 1st to the 31st.
        return System.Text.Json.JsonSerializer.Serialize(Enumerable.Range(0,
            (lastInclusive - first).Days).Select(i => new
            { label = first.AddDays(i), start_at = Utc(first.AddDays(i)),
              end_at = Utc(first.AddDays(i + 1)) }));
    }

    /// <summary>
    /// Counts posted documents by type within the period, including expense vouchers, most frequent
    /// type first with the type code breaking ties.
    /// </summary>
    private static async Task<IReadOnlyCollection<DashboardChartPoint>> DocumentMixAsync(
        IDbConnection connection,
        DashboardPeriod period)
    {
        var rows = await connection.QueryAsync<DashboardDocumentMixRow>("""
SELECT d.document_type_code AS DocumentTypeCode,
       COUNT(*)::numeric(18, 2) AS Value
FROM documents d
WHERE d.status = 'posted'
  AND d.document_date >= @From AND d.document_date < @To
  AND d.document_type_code IN (
      'sales_delivery',
      'sales_invoice',
      'sales_credit_note',
      'purchase_receipt',
      'purchase_invoice',
      'purchase_credit_note',
      'expense_voucher'
  )
GROUP BY d.document_type_code
ORDER BY Value DESC, d.document_type_code
""", new { period.From, period.To });

        // Each point keeps the raw type code as its label and adds a translation key from
        // DocumentTypeKey.
        return rows
            .Select(x => new DashboardChartPoint(
                x.DocumentTypeCode,
                DocumentTypeKey(x.DocumentTypeCode),
                x.Value))
            .ToArray();
    }

    /// <summary>
    /// Maps a document type code to its translation key, and any unknown code to
    /// Dashboard.DocumentOther.
    /// </summary>
    private static string DocumentTypeKey(string documentTypeCode) => documentTypeCode switch
    {
        "sales_delivery" => "Dashboard.DocumentSalesDelivery",
        "sales_invoice" => "Dashboard.DocumentSalesInvoice",
        "sales_credit_note" => "Dashboard.DocumentSalesCreditNote",
        "purchase_invoice" => "Dashboard.DocumentPurchaseInvoice",
        "purchase_receipt" => "Dashboard.DocumentPurchaseReceipt",
        "purchase_credit_note" => "Dashboard.DocumentPurchaseCreditNote",
        "expense_voucher" => "Dashboard.DocumentExpenseVoucher",
        _ => "Dashboard.DocumentOther"
    };

    /// <summary>
    /// Maps a document status to the same translation keys that the SQL CASE in
    /// DashboardRecentDocumentsAsync produces.
    /// </summary>
    private static string DashboardStatusKey(string status) => status switch
    {
        "posted" => "Dashboard.StatusPosted",
        "cancelled" => "Dashboard.StatusCancelled",
        "validated" => "Dashboard.StatusValidated",
        _ => "Dashboard.StatusOther"
    };

    /// <summary>
    /// Maps a cash session status to its translation key, and any unrecognised status to
    /// Dashboard.CashSessionUnknown.
    /// </summary>
    private static string CashSessionStatusKey(string status) => status switch
    {
        "open" => "Dashboard.CashSessionOpen",
        "pending_close" => "Dashboard.CashSessionPendingClose",
        "closed" => "Dashboard.CashSessionClosed",
        _ => "Dashboard.CashSessionUnknown"
    };

    /// <summary>
    /// Row shape for SalesByCategoryAsync; Category is an empty string for the uncategorised group.
    /// </summary>
    private sealed record DashboardCategoryRow(string Category, decimal Total);

    /// <summary>
    /// Row shape for TopProductsAsync, keyed by the product name stored on the order line.
    /// </summary>
    private sealed record DashboardTopProductRow(string Name, decimal Total);

    /// <summary>
    /// Builds the dashboard for one caller. Every section is guarded by a permission check, once
    /// when its query is started and again when its result is added. A section the caller may not
    /// see is replaced by an already-completed zero or empty task, so the single WhenAll can await
    /// every task the same way.
    /// </summary>
    public async Task<DashboardSummary> GetDashboardSummaryAsync(
        IReadOnlySet<string> permissions,
        string? periodKey = null,
        CancellationToken cancellationToken = default)
    {
        // Only today, tomorrow and yesterday keep their calendar values; the month bounds are
        // replaced just below by the resolved period.
        var (today, tomorrow, monthStart, nextMonthStart, yesterday, prevMonthStart) = DashboardPeriods();
        var period = DashboardPeriod.Resolve(periodKey, DateTime.Today, TimeZoneInfo.Local);
        // From here on the "month" variables hold the selected period, and the previous period
        // runs from PreviousFrom to PreviousTo for comparison.
        monthStart = period.From;
        nextMonthStart = period.To;
        prevMonthStart = period.PreviousFrom;

        // Respect dashboard-wide concurrency
        using var concurrency = new SemaphoreSlim(4);

        // Runs one query on its own connection while holding a semaphore slot, so several queries
        // can run in parallel without sharing a connection. The slot is released in finally even
        // when the query throws, and cancellation is checked again after the result arrives.
        async Task<T> Gated<T>(Func<Npgsql.NpgsqlConnection, Task<T>> fn)
        {
            await concurrency.WaitAsync(cancellationToken);
            try
            {
                await using var connection = db.Open();
                var result = await fn(connection);
                cancellationToken.ThrowIfCancellationRequested();
                return result;
            }
            finally { concurrency.Release(); }
        }

        // The active user count is only queried when the caller can see users; otherwise a
        // completed zero stands in for it.
        var activeUsersT = Can(permissions, "users.view", "dashboard.users.view")
            ? Gated(c => c.ExecuteScalarAsync<decimal>("SELECT COUNT(*) FROM users WHERE is_active = TRUE"))
            : Task.FromResult(0m);

        // Sales tasks start as completed zero or empty results and are only replaced with real
        // queries when a sales permission is present.
        var salesTodayT = Task.FromResult(0m);
        var salesMonthT = Task.FromResult(0m);
        var salesYesterdayT = Task.FromResult(0m);
        var salesPrevMonthT = Task.FromResult(0m);
        var salesTrendT = Task.FromResult<IReadOnlyCollection<DashboardChartPoint>>([]);
        var categoryT = Task.FromResult<IReadOnlyCollection<DashboardChartPoint>>([]);
        var topProductsT = Task.FromResult<IReadOnlyCollection<DashboardChartPoint>>([]);
        if (Can(permissions, "sales.view", "dashboard.sales.view"))
        {
            salesTodayT = Gated(c => SalesTotalAsync(c, today, tomorrow));
            salesMonthT = Gated(c => SalesTotalAsync(c, monthStart, nextMonthStart));
            salesYesterdayT = Gated(c => SalesTotalAsync(c, yesterday, today));
            // The previous-period comparison ends at period.PreviousTo rather than at the current
            // period's start.
            salesPrevMonthT = Gated(c => SalesTotalAsync(c, prevMonthStart, period.PreviousTo));
            salesTrendT = Gated(c => SalesTrendAsync(c, period));
            categoryT = Gated(c => SalesByCategoryAsync(c, monthStart, nextMonthStart));
            topProductsT = Gated(c => TopProductsAsync(c, monthStart, nextMonthStart));
        }

        var purchasesMonthT   = Can(permissions, "purchases.view", "dashboard.purchases.view")
            ? Gated(c => PurchaseTotalAsync(c, monthStart, nextMonthStart)) : Task.FromResult(0m);
        var purchasesPrevMonthT = Can(permissions, "purchases.view", "dashboard.purchases.view")
            ? Gated(c => PurchaseTotalAsync(c, prevMonthStart, period.PreviousTo)) : Task.FromResult(0m);

        var expensesMonthT    = Can(permissions, "expenses.view", "dashboard.expenses.view")
            ? Gated(c => ExpenseTotalAsync(c, monthStart, nextMonthStart)) : Task.FromResult(0m);
        var expensesPrevMonthT = Can(permissions, "expenses.view", "dashboard.expenses.view")
            ? Gated(c => ExpenseTotalAsync(c, prevMonthStart, period.PreviousTo)) : Task.FromResult(0m);

        // Debt totals pass no date, so they cover the whole ledger instead of the selected period.
        var customerDebtT     = Can(permissions, "customers.view", "payments.view", "dashboard.receivables.view")
            ? Gated(c => CustomerDebtAsync(c)) : Task.FromResult(0m);
        var supplierDebtT     = Can(permissions, "suppliers.view", "payments.view", "dashboard.payables.view")
            ? Gated(c => SupplierDebtAsync(c)) : Task.FromResult(0m);
        // The cash balance comes from the cash session service here, not from CashBalanceAsync,
        // and it is not gated.
        var cashBalanceT      = Can(permissions, "pos.view", "dashboard.cash.view")
            ? cashSessions.GetDashboardCashBalanceAsync() : Task.FromResult(0m);
        var cashSessionT      = Can(permissions, "pos.view", "dashboard.cash.view")
            ? DashboardCashSessionAsync() : Task.FromResult<DashboardCashSession?>(null);

        // Low-stock count uses all inventory movements regardless of the selected period.
        var lowStockT         = Can(permissions, "inventory.view", "products.view", "dashboard.inventory.view")
            ? Gated(c => LowStockCountAsync(c)) : Task.FromResult(0m);
        var inventoryAlertsT  = Can(permissions, "inventory.view", "products.view", "dashboard.inventory.view")
            ? Gated(c => DashboardInventoryAlertsAsync(c)) : Task.FromResult<IReadOnlyCollection<DashboardInventoryAlert>>([]);

        var documentMixT = Task.FromResult<IReadOnlyCollection<DashboardChartPoint>>([]);
        var recentDocsT  = Task.FromResult<IReadOnlyCollection<DashboardRecentDocument>>([]);
        if (Can(permissions, "transactions.view", "documents.view", "dashboard.documents.view"))
        {
            documentMixT = Gated(c => DocumentMixAsync(c, period));
            recentDocsT  = Gated(c => DashboardRecentDocumentsAsync(c));
        }

        // Every task is awaited together, so reading .Result below does not block. If any query
        // fails, this await throws and no summary is returned.
        await Task.WhenAll(
            activeUsersT, salesTodayT, salesMonthT, salesTrendT,
            purchasesMonthT, expensesMonthT, customerDebtT, supplierDebtT,
            cashBalanceT, cashSessionT, lowStockT, inventoryAlertsT,
            documentMixT, recentDocsT,
            salesYesterdayT, salesPrevMonthT, purchasesPrevMonthT, expensesPrevMonthT,
            categoryT, topProductsT);

        var metrics = new List<DashboardMetric>();
        var charts  = new List<DashboardChart>();

        // Each check repeats the matching check used when the task was started, so a metric is
        // added only when its task held a real query.
        if (Can(permissions, "users.view", "dashboard.users.view"))
            metrics.Add(new("Dashboard.ActiveUsers", activeUsersT.Result, "count", "users.view", "users"));

        if (Can(permissions, "sales.view", "dashboard.sales.view"))
        {
            // The last argument carries the comparison value: yesterday's sales for today's figure
            // and the previous period's sales for the period figure.
            metrics.Add(new("Dashboard.SalesToday", salesTodayT.Result, "money",
                "sales.view", "sales", salesYesterdayT.Result));
            metrics.Add(new("Dashboard.SalesPeriod", salesMonthT.Result, "money",
                "sales.view", "chart", salesPrevMonthT.Result));
            charts.Add(new("Dashboard.SalesTrend", "bar", "sales.view", "chart", salesTrendT.Result));
        }

        if (Can(permissions, "purchases.view", "dashboard.purchases.view"))
            metrics.Add(new("Dashboard.PurchasesPeriod", purchasesMonthT.Result, "money",
                "purchases.view", "purchases", purchasesPrevMonthT.Result));

        if (Can(permissions, "expenses.view", "dashboard.expenses.view"))
            metrics.Add(new("Dashboard.ExpensesPeriod", expensesMonthT.Result, "money",
                "expenses.view", "expenses", expensesPrevMonthT.Result));

        if (Can(permissions, "customers.view", "payments.view", "dashboard.receivables.view"))
            metrics.Add(new("Dashboard.CustomerDebt", customerDebtT.Result, "money", "customers.view", "customers"));

        if (Can(permissions, "suppliers.view", "payments.view", "dashboard.payables.view"))
            metrics.Add(new("Dashboard.SupplierDebt", supplierDebtT.Result, "money", "suppliers.view", "suppliers"));

        if (Can(permissions, "pos.view", "dashboard.cash.view"))
            metrics.Add(new("Dashboard.CashBalance", cashBalanceT.Result, "money", "pos.view", "cash"));

        if (Can(permissions, "inventory.view", "products.view", "dashboard.inventory.view"))
            metrics.Add(new("Dashboard.LowStock", lowStockT.Result, "count", "inventory.view", "inventory"));

        // The documents-mix chart is only added with a document permission; the recent-documents
        // list always goes into the result, and without permission it stays empty.
        if (Can(permissions, "transactions.view", "documents.view", "dashboard.documents.view"))
            charts.Add(new("Dashboard.DocumentsMix", "bar", "transactions.view", "transactions", documentMixT.Result));

        // Category and top-product charts, alerts and the cash session are always included;
        // without the needed permission they are the empty or null defaults set above.
        return new(metrics, charts, recentDocsT.Result,
            inventoryAlertsT.Result, cashSessionT.Result, DateTimeOffset.UtcNow,
            categoryT.Result, topProductsT.Result, [], period);
    }

    /// <summary>
    /// Grid definition for document pages. DocumentId is the key field, and the default sort on
    /// DocumentDate with true mirrors the DESC order used by ListDocumentsAsync.
    /// </summary>
    private static readonly GridReadDefinition<ReportDocumentRow> DocumentsDefinition =
        new("DocumentId",
            [new GridSort("DocumentDate", true)], null, null, null);

    /// <summary>
    /// Grid definition for expense pages, keyed by ExpenseId, with a default descending VoucherDate
    /// sort like ListExpensesAsync.
    /// </summary>
    private static readonly GridReadDefinition<ReportExpenseRow> ExpensesDefinition =
        new("ExpenseId",
            [new GridSort("VoucherDate", true)], null, null, null);

    /// <summary>
    /// Grid definition for inventory pages. The default sort is ascending QuantityOnHand then Name,
    /// as in ListInventoryAsync.
    /// </summary>
    private static readonly GridReadDefinition<ReportInventoryRow> InventoryDefinition =
        new("ProductId",
            [new GridSort("QuantityOnHand", false), new GridSort("Name", false)], null, null, null);

    /// <summary>
    /// Grid definition for balance pages. It sorts on BalanceMagnitude, the ABS(Balance) column
    /// that BalancesQuery adds, so large debts and credits rank together.
    /// </summary>
    private static readonly GridReadDefinition<ReportBalanceRow> BalancesDefinition =
        new("PartyId",
            [new GridSort("BalanceMagnitude", true), new GridSort("Name", false)], null, null,
            ["PartyKind"]);

    /// <summary>
    /// Grid definition for the detailed report, keyed by RowId, with a default sort by date and
    /// then number, both flagged true like the DESC order in ListDetailedDocumentsAsync.
    /// </summary>
    private static readonly GridReadDefinition<ReportDetailRow> DetailedDefinition =
        new("RowId",
            [new GridSort("DocumentDate", true), new GridSort("DocumentNumber", true)], null, null,
            ["Category"]);

    /// <summary>
    /// The purchases flag only chooses which three document types DocumentsQuery filters on; paging
    /// and sorting are left to GridPageSql.
    /// </summary>
    public Task<ReadPage<ReportDocumentRow>> ListDocumentsPageAsync(
        bool purchases, DateTimeOffset? from, DateTimeOffset? to, GridReadQuery query,
        CancellationToken ct = default)
    {
        var types = purchases
            ? new[] { "purchase_receipt", "purchase_invoice", "purchase_credit_note" }
            : new[] { "sales_delivery", "sales_invoice", "sales_credit_note" };
        return ReadPageAsync(DocumentsQuery(types, from, to), query, DocumentsDefinition, ct);
    }

    public Task<ReadPage<ReportExpenseRow>> ListExpensesPageAsync(
        DateTimeOffset? from, DateTimeOffset? to, GridReadQuery query,
        CancellationToken ct = default)
        => ReadPageAsync(ExpensesQuery(from, to), query, ExpensesDefinition, ct);

    public Task<ReadPage<ReportInventoryRow>> ListInventoryPageAsync(
        DateTimeOffset? to, GridReadQuery query, CancellationToken ct = default)
        => ReadPageAsync(InventoryQuery(to), query, InventoryDefinition, ct);

    public Task<ReadPage<ReportBalanceRow>> ListBalancesPageAsync(
        DateTimeOffset? to, GridReadQuery query, CancellationToken ct = default)
        => ReadPageAsync(BalancesQuery(to), query, BalancesDefinition, ct);

    /// <summary>
    /// Reads one page of the detailed report and, when the request has no After value and no
    /// DistinctField, also the TotalAmount sum for that report.
    /// </summary>
    public async Task<ReadPage<ReportDetailRow>> ListDetailedPageAsync(
        DateTimeOffset? from, DateTimeOffset? to, string[]? categories,
        string? counterparty, decimal? min, decimal? max, GridReadQuery query,
        CancellationToken ct = default)
    {
        var (sql, parameters) = DetailedQuery(from, to, categories, counterparty, min, max);
        await using var connection = db.Open();
        // Page and totals run inside one repeatable-read, read-only transaction, so both read the
        // same snapshot even if documents are posted between the two queries.
        await using var transaction = await connection.BeginTransactionAsync(
            System.Data.IsolationLevel.RepeatableRead, ct);
        await connection.ExecuteAsync(new CommandDefinition(
            "SET TRANSACTION READ ONLY", transaction: transaction, cancellationToken: ct));
        var page = await GridPageSql.ReadAsync(connection, sql, parameters, query, DetailedDefinition, ct);
        // Totals are only computed when query.After is null and no DistinctField is requested;
        // otherwise the page keeps whatever Totals ReadAsync returned.
        if (query.After is null && query.DistinctField is null)
        {
            var totals = await GridPageSql.SumAsync(
                connection, sql, parameters, query, DetailedDefinition,
                new[] { "TotalAmount" }, ct, true);
            page = page with { Totals = totals };
        }
        // Committing ends the read-only transaction before the page is returned; nothing is
        // written.
        await transaction.CommitAsync(ct);
        return page;
    }

    /// <summary>
    /// Shared helper for the single-query page methods: it opens a connection and hands the
    /// builder's SQL and parameters to GridPageSql.ReadAsync.
    /// </summary>
    private async Task<ReadPage<T>> ReadPageAsync<T>(
        (string Sql, object Parameters) read, GridReadQuery query,
        GridReadDefinition<T> definition, CancellationToken ct)
    {
        await using var connection = db.Open();
        return await GridPageSql.ReadAsync(connection, read.Sql, read.Parameters, query, definition, ct);
    }

    private static (string Sql, object Parameters) ExpensesQuery(
        DateTimeOffset? from,
        DateTimeOffset? to)
    {
        // A missing period defaults to the current local day through NormalizePeriod, and only
        // posted vouchers are selected.
        var (fromUtc, toUtc) = NormalizePeriod(from, to);
        return (
            """
SELECT id AS ExpenseId,
       document_number AS DocumentNumber,
       voucher_date AS VoucherDate,
       status,
       beneficiary_name AS BeneficiaryName,
       payment_method AS PaymentMethod,
       total_amount AS TotalAmount
FROM expense_vouchers
WHERE voucher_date >= @FromDate
  AND voucher_date < @ToDate
  AND status = 'posted'
""",
            new { FromDate = fromUtc, ToDate = toUtc });
    }

    private static (string Sql, object Parameters) InventoryQuery(DateTimeOffset? to)
    {
        // Passing null as the start keeps only the upper bound; a missing to defaults to
        // tomorrow's local midnight, which covers every movement up to the end of today.
        var (_, toUtc) = NormalizePeriod(null, to);
        // Every active, stock-tracked product is listed, including those with no movements before
        // the cutoff, which show zero on hand.
        return (
            """
WITH balances AS (
    SELECT product_id, SUM(quantity) AS quantity_on_hand
    FROM inventory_movements
    WHERE occurred_at < @ToDate
    GROUP BY product_id
)
SELECT p.id AS ProductId,
       p.sku,
       p.name,
       COALESCE(b.quantity_on_hand, 0)::numeric(18, 3) AS QuantityOnHand,
       p.minimum_stock AS MinimumStock,
       p.reorder_point AS ReorderPoint
FROM products p
LEFT JOIN balances b ON b.product_id = p.id
WHERE p.is_active = TRUE
  AND p.track_inventory = TRUE
""",
            new { ToDate = toUtc });
    }

    private static (string Sql, object Parameters) BalancesQuery(DateTimeOffset? to)
    {
        // Balances count ledger entries dated strictly before the cutoff, and a missing to
        // defaults to tomorrow's local midnight.
        var (_, toUtc) = NormalizePeriod(null, to);
        // Customer and supplier rows are unioned with a PartyKind marker. Parties whose balance is
        // exactly zero are left out, and balances keep their sign, unlike the positive-only debt
        // totals.
        return (
            """
SELECT *, ABS(Balance) AS BalanceMagnitude
FROM (
    SELECT 'customer' AS PartyKind,
           c.id AS PartyId,
           c.code,
           c.name,
           SUM(cle.debit_amount - cle.credit_amount)::numeric(18, 2) AS Balance
    FROM customer_ledger_entries cle
    JOIN customers c ON c.id = cle.customer_id
    WHERE cle.entry_date < @ToDate
    GROUP BY c.id, c.code, c.name
    HAVING SUM(cle.debit_amount - cle.credit_amount) <> 0
    UNION ALL
    SELECT 'supplier' AS PartyKind,
           s.id AS PartyId,
           s.code,
           s.name,
           SUM(sle.debit_amount - sle.credit_amount)::numeric(18, 2) AS Balance
    FROM supplier_ledger_entries sle
    JOIN suppliers s ON s.id = sle.supplier_id
    WHERE sle.entry_date < @ToDate
    GROUP BY s.id, s.code, s.name
    HAVING SUM(sle.debit_amount - sle.credit_amount) <> 0
) balances
""",
            new { ToDate = toUtc });
    }

    private static (string Sql, object Parameters) DocumentsQuery(
        string[] documentTypes,
        DateTimeOffset? from,
        DateTimeOffset? to)
    {
        // Dates are normalized, so a missing bound defaults to the current local day.
        var (fromUtc, toUtc) = NormalizePeriod(from, to);
        // Each document's total is the sum from the sales or the purchase line-total function
        // depending on its type; the lateral subqueries return 0 rather than null when there are
        // no lines.
        return (
            """
SELECT d.id AS DocumentId,
       d.document_type_code AS DocumentTypeCode,
       CASE d.document_type_code
           WHEN 'sales_delivery' THEN 'Dashboard.DocumentSalesDelivery'
           WHEN 'sales_invoice' THEN 'Dashboard.DocumentSalesInvoice'
           WHEN 'sales_credit_note' THEN 'Dashboard.DocumentSalesCreditNote'
           WHEN 'purchase_receipt' THEN 'Dashboard.DocumentPurchaseReceipt'
           WHEN 'purchase_invoice' THEN 'Dashboard.DocumentPurchaseInvoice'
           WHEN 'purchase_credit_note' THEN 'Dashboard.DocumentPurchaseCreditNote'
           ELSE 'Dashboard.DocumentOther'
       END AS DocumentTypeKey,
       COALESCE(d.official_number, d.draft_number, d.id::text) AS DocumentNumber,
       d.document_date AS DocumentDate,
       COALESCE(so.customer_name, po.supplier_name) AS CounterpartyName,
       CASE
           WHEN d.document_type_code IN ('sales_delivery', 'sales_invoice', 'sales_credit_note')
               THEN sales.total_amount
           ELSE purchases.total_amount
       END AS TotalAmount
FROM documents d
LEFT JOIN sales_orders so ON so.document_id = d.id
LEFT JOIN purchase_orders po ON po.document_id = d.id
LEFT JOIN LATERAL (
    SELECT COALESCE(SUM(lines.line_total), 0)::numeric(18, 2) AS total_amount
    FROM report_sales_line_totals(d.document_type_code, so.id) AS lines(line_total)
) sales ON TRUE
LEFT JOIN LATERAL (
    SELECT COALESCE(SUM(lines.line_total), 0)::numeric(18, 2) AS total_amount
    FROM report_purchase_line_totals(d.document_type_code, po.id) AS lines(line_total)
) purchases ON TRUE
WHERE d.status = 'posted'
  AND d.document_type_code = ANY(@DocumentTypes)
  AND d.document_date >= @FromDate
  AND d.document_date < @ToDate
""",
            new { DocumentTypes = documentTypes, FromDate = fromUtc, ToDate = toUtc });
    }

    /// <summary>
    /// Builds the detailed report as a union of posted sales and purchase documents and posted
    /// expense vouchers. Each filter that is supplied adds one condition and one named parameter,
    /// so filter values never enter the SQL text.
    /// </summary>
    private static (string Sql, object Parameters) DetailedQuery(
        DateTimeOffset? from,
        DateTimeOffset? to,
        string[]? categories,
        string? counterparty,
        decimal? minAmount,
        decimal? maxAmount)
    {
        var conditions = new List<string>();
        var parameters = new Dictionary<string, object?>();

        // Dates are converted to UTC but not defaulted, so a null bound leaves that side of the
        // range unrestricted.
        if (from.HasValue)
        {
            conditions.Add("DocumentDate >= @FromDate");
            parameters.Add("FromDate", from.Value.ToUniversalTime());
        }

        if (to.HasValue)
        {
            conditions.Add("DocumentDate < @ToDate");
            parameters.Add("ToDate", to.Value.ToUniversalTime());
        }

        // Both a null array and an empty array mean no category filter.
        if (categories is { Length: > 0 })
        {
            conditions.Add("category = ANY(@Categories)");
            parameters.Add("Categories", categories);
        }

        // The trimmed text is wrapped in % and matched with ILIKE, so it finds the counterparty as
        // a case-insensitive substring; for example "dup" matches "Dupont SARL".
        if (!string.IsNullOrWhiteSpace(counterparty))
        {
            conditions.Add("CounterpartyName ILIKE @CounterpartyLike");
            parameters.Add("CounterpartyLike", "%" + counterparty.Trim() + "%");
        }

        if (minAmount.HasValue)
        {
            conditions.Add("TotalAmount >= @MinAmount");
            parameters.Add("MinAmount", minAmount.Value);
        }

        if (maxAmount.HasValue)
        {
            conditions.Add("TotalAmount <= @MaxAmount");
            parameters.Add("MaxAmount", maxAmount.Value);
        }

        // With no filters the WHERE clause is empty and every posted row in the union is returned.
        var where = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";

        // Conditions are applied to the outer select over the unified CTE, so they can refer to
        // aliases such as DocumentDate, TotalAmount and category that exist only there.
        return (
            $"""
WITH unified AS (
    SELECT
        d.id AS RowId,
        CASE WHEN d.document_type_code LIKE 'sales%' THEN 'sales' ELSE 'purchases' END AS category,
        d.document_type_code AS DocumentTypeCode,
        COALESCE(d.official_number, d.draft_number, d.id::text) AS DocumentNumber,
        d.document_date AS DocumentDate,
        COALESCE(so.customer_name, po.supplier_name) AS CounterpartyName,
        CASE
            WHEN d.document_type_code IN ('sales_delivery', 'sales_invoice', 'sales_credit_note')
                THEN sales.total_amount
            ELSE purchases.total_amount
        END AS TotalAmount
    FROM documents d
    LEFT JOIN sales_orders so ON so.document_id = d.id
    LEFT JOIN purchase_orders po ON po.document_id = d.id
    LEFT JOIN LATERAL (
        SELECT COALESCE(SUM(lines.line_total), 0)::numeric(18, 2) AS total_amount
        FROM report_sales_line_totals(d.document_type_code, so.id) AS lines(line_total)
    ) sales ON TRUE
    LEFT JOIN LATERAL (
        SELECT COALESCE(SUM(lines.line_total), 0)::numeric(18, 2) AS total_amount
        FROM report_purchase_line_totals(d.document_type_code, po.id) AS lines(line_total)
    ) purchases ON TRUE
    WHERE d.status = 'posted'
      AND d.document_type_code IN (
          'sales_delivery', 'sales_invoice', 'sales_credit_note',
          'purchase_receipt', 'purchase_invoice', 'purchase_credit_note'
      )
    UNION ALL
    SELECT
        ev.id AS RowId,
        'expenses' AS category,
        'expense_voucher' AS DocumentTypeCode,
        ev.document_number AS DocumentNumber,
        ev.voucher_date AS DocumentDate,
        ev.beneficiary_name AS CounterpartyName,
        ev.total_amount AS TotalAmount
    FROM expense_vouchers ev
    WHERE ev.status = 'posted'
)
SELECT RowId, category AS Category,
       DocumentTypeCode,
       DocumentNumber,
       DocumentDate,
       CounterpartyName,
       TotalAmount
FROM unified
{where}
""",
            parameters);
    }
}
