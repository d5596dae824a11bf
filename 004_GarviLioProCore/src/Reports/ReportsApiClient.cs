using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Runtime;

namespace GarviLio.Pro.Core.Reports;

/// <summary>
/// Each instance builds and keeps its own HttpClient with the token given at construction.
/// </summary>
public sealed class ReportsApiClient
{
    private readonly HttpClient _http;

    public ReportsApiClient(string baseUrl, string accessToken)
    {
        // A base URL with or without a trailing slash gives the same BaseAddress ending in exactly
        // one "/".
        _http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) };
        ApiClientHeaders.Apply(_http);
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
    }

    /// <summary>
    /// Returns null when the body is JSON null, unlike the list reads below.
    /// </summary>
    public Task<ReportSummary?> GetSummaryAsync(DateTimeOffset? from, DateTimeOffset? to, CancellationToken cancellationToken = default) =>
        _http.GetFromJsonAsync<ReportSummary>(GridReadClient.Path("reports/summary", ("from", Date(from)), ("to", Date(to))), cancellationToken);

    /// <summary>
    /// Each list read maps to reports/{name} with the same from/to parameters.
    /// </summary>
    public Task<IReadOnlyCollection<ReportDocumentRow>> GetSalesAsync(DateTimeOffset? from, DateTimeOffset? to) => ListAsync<ReportDocumentRow>("sales", from, to);
    public Task<IReadOnlyCollection<ReportDocumentRow>> GetPurchasesAsync(DateTimeOffset? from, DateTimeOffset? to) => ListAsync<ReportDocumentRow>("purchases", from, to);
    public Task<IReadOnlyCollection<ReportExpenseRow>> GetExpensesAsync(DateTimeOffset? from, DateTimeOffset? to) => ListAsync<ReportExpenseRow>("expenses", from, to);
    /// <summary>
    /// Only the upper bound is sent; from is passed as null.
    /// </summary>
    public Task<IReadOnlyCollection<ReportInventoryRow>> GetInventoryAsync(DateTimeOffset? to) => ListAsync<ReportInventoryRow>("inventory", null, to);
    /// <summary>
    /// The route name receivables-payables differs from the method name.
    /// </summary>
    public Task<IReadOnlyCollection<ReportBalanceRow>> GetBalancesAsync(DateTimeOffset? to) => ListAsync<ReportBalanceRow>("receivables-payables", null, to);

    /// <summary>
    /// Resource is the report route name ("sales", "purchases", "expenses", "inventory",
    /// "receivables-payables"); inventory and balances read only the upper bound.
    /// </summary>
    public Task<ReadPage<T>> ReadPageAsync<T>(string resource, DateTimeOffset? from, DateTimeOffset? to, GridReadQuery query, CancellationToken cancellationToken = default) =>
        GridReadClient.ReadAsync<T>(_http, GridReadClient.Path($"reports/{resource}/page", ("from", Date(from)), ("to", Date(to))), query, cancellationToken);

    /// <summary>
    /// An empty category list sends no category filter.
    /// </summary>
    public Task<ReadPage<ReportDetailRow>> ReadDetailedPageAsync(
        DateTimeOffset? from, DateTimeOffset? to, IReadOnlyCollection<string> categories, string? counterparty,
        decimal? min, decimal? max, GridReadQuery query, CancellationToken cancellationToken = default) =>
        GridReadClient.ReadAsync<ReportDetailRow>(_http, GridReadClient.Path("reports/documents/page",
            ("from", Date(from)), ("to", Date(to)), ("categories", string.Join(",", categories)), ("counterparty", counterparty?.Trim()),
            ("min", min?.ToString(CultureInfo.InvariantCulture)), ("max", max?.ToString(CultureInfo.InvariantCulture))), query, cancellationToken);

    /// <summary>
    /// Takes no cancellation token. A null body gives an empty array.
    /// </summary>
    private async Task<IReadOnlyCollection<T>> ListAsync<T>(string resource, DateTimeOffset? from, DateTimeOffset? to) =>
        await _http.GetFromJsonAsync<IReadOnlyCollection<T>>(GridReadClient.Path("reports/" + resource, ("from", Date(from)), ("to", Date(to)))) ?? Array.Empty<T>();

    /// <summary>
    /// "O" writes round-trip ISO 8601 text with fractional seconds and the UTC offset, in invariant
    /// culture. A null bound stays null.
    /// </summary>
    private static string? Date(DateTimeOffset? value) => value?.ToString("O", CultureInfo.InvariantCulture);
}

/// <summary>
/// ValueKind tells the reader how to interpret Value.
/// </summary>
public sealed record ReportMetric(string Key, decimal Value, string ValueKind);
/// <summary>
/// From and To are the period the server reports on.
/// </summary>
public sealed record ReportSummary(DateTimeOffset From, DateTimeOffset To, IReadOnlyCollection<ReportMetric> Metrics);
/// <summary>
/// Row for the sales and purchases lists.
/// </summary>
public sealed record ReportDocumentRow(long DocumentId, string DocumentTypeCode, string DocumentNumber, DateTimeOffset DocumentDate, string? CounterpartyName, decimal TotalAmount);
public sealed record ReportExpenseRow(long ExpenseId, string DocumentNumber, DateTimeOffset VoucherDate, string? BeneficiaryName, decimal TotalAmount, string Status, string PaymentMethod);
/// <summary>
/// Row for the detailed documents page. Category identifies which kind of record the row comes
/// from.
/// </summary>
public sealed record ReportDetailRow(long RowId, string Category, string DocumentTypeCode, string DocumentNumber, DateTimeOffset DocumentDate, string? CounterpartyName, decimal TotalAmount);
/// <summary>
/// QuantityOnHand is reported beside MinimumStock and ReorderPoint.
/// </summary>
public sealed record ReportInventoryRow(long ProductId, string Sku, string Name, decimal QuantityOnHand, decimal MinimumStock, decimal ReorderPoint);
public sealed record ReportBalanceRow(string PartyKind, long PartyId, string Code, string Name, decimal Balance, decimal BalanceMagnitude);
