/*
 * Forwards dashboard summary requests to ReportingService and defines the records that make up the
 * returned summary: metrics, charts, chart points and the optional breakdowns and period.
 */
using GarviLio.Pro.Api.Reports;
using GarviLio.Pro.Core.Dashboard;

namespace GarviLio.Pro.Api.Dashboard;

public sealed class DashboardService
{
    private readonly ReportingService _reports;

    public DashboardService(ReportingService reports)
    {
        _reports = reports;
    }

    /// <summary>
    /// Adds no logic of its own. The permission set and period are forwarded unchanged, and a null
    /// period is left for the reporting service to handle.
    /// </summary>
    public Task<DashboardSummary> GetSummaryAsync(
        IReadOnlySet<string> permissions,
        string? period = null,
        CancellationToken cancellationToken = default)
    {
        return _reports.GetDashboardSummaryAsync(permissions, period, cancellationToken);
    }
}

/// <summary>
/// The last four members default to null, so code building a summary may omit them.
/// </summary>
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

public sealed record DashboardMetric(
    string TitleKey,
    decimal Value,
    string ValueKind,
    string? Permission,
    string IconKey,
    decimal? PreviousValue = null);

public sealed record DashboardChart(
    string TitleKey,
    string ChartKind,
    string? Permission,
    string IconKey,
    IReadOnlyCollection<DashboardChartPoint> Points);

/// <summary>
/// Label is required, while LabelKey may be null.
/// </summary>
public sealed record DashboardChartPoint(
    string Label,
    string? LabelKey,
    decimal Value);
