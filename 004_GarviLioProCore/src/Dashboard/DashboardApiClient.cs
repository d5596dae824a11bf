/*
 * Fetches a dashboard summary from an HTTP API and defines the records that the JSON response is
 * deserialised into. DashboardApiClient owns one HttpClient, set up once in the constructor with a
 * base address, a ten-second timeout, shared headers and a bearer token. GetSummaryAsync then
 * sends a single GET and returns a DashboardSummary, which nests metrics, charts, recent
 * documents, inventory alerts and an optional cash session. Dispose releases the HttpClient, so
 * the client is unusable afterwards.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using GarviLio.Pro.Core.Runtime;

namespace GarviLio.Pro.Core.Dashboard;

public sealed class DashboardApiClient : IDisposable
{
    private readonly HttpClient _http;

    public DashboardApiClient(string baseUrl, string accessToken)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(10)
        };
        ApiClientHeaders.Apply(_http);
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
    }

    /// <summary>
    /// The period is escaped so a value containing "&amp;" or a space stays one query parameter. A
    /// non-success status throws HttpRequestException, and a JSON null body yields null.
    /// </summary>
    public async Task<DashboardSummary?> GetSummaryAsync(CancellationToken cancellationToken, string period = "month")
        => await _http.GetFromJsonAsync<DashboardSummary>(
            $"dashboard/summary?period={Uri.EscapeDataString(period)}", cancellationToken);

    public void Dispose() => _http.Dispose();
}

public sealed record DashboardSummary(
    IReadOnlyCollection<DashboardMetric> Metrics,
    IReadOnlyCollection<DashboardChart> Charts,
    IReadOnlyCollection<DashboardRecentDocument> RecentDocuments,
    IReadOnlyCollection<DashboardInventoryAlert> InventoryAlerts,
    DashboardCashSession? CashSession,
    DateTimeOffset ServerTime,
    IReadOnlyCollection<DashboardChartPoint>? CategoryBreakdown = null,
    IReadOnlyCollection<DashboardChartPoint>? TopProducts = null,
    IReadOnlyCollection<DashboardChartPoint>? SalesObjective = null,
    DashboardPeriod? Period = null);

public sealed record DashboardMetric(string TitleKey, decimal Value, string ValueKind, string Permission, string IconKey, decimal? PreviousValue = null);
public sealed record DashboardChart(string TitleKey, string ChartKind, string Permission, string IconKey, IReadOnlyCollection<DashboardChartPoint> Points);
public sealed record DashboardChartPoint(string Label, string? LabelKey, decimal Value);

/// <summary>
/// Also materialised by the API through Dapper from its row query, so parameter order and types
/// follow the selected columns.
/// </summary>
public sealed record DashboardRecentDocument(long DocumentId, string DocumentTypeCode, string DocumentTypeKey, string DocumentNumber, DateTime DocumentDate, string CounterpartyName, decimal TotalAmount, string Status, string StatusKey);
public sealed record DashboardInventoryAlert(long ProductId, string Sku, string ProductName, decimal QuantityOnHand, decimal Threshold, string AlertKey, string Severity);
public sealed record DashboardCashSession(long SessionId, string SessionNumber, string Status, string StatusKey, string TreasuryAccountName, DateTimeOffset OpenedAt, decimal OpeningAmount, decimal TotalIn, decimal TotalOut, decimal TheoreticalAmount, string? AssignedUsername);
