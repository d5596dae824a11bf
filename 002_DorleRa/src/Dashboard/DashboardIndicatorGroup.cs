namespace DorleRa.Dashboard;

/// <summary>
/// Metrics sharing a permission form one group: the first card leads, the others are its details.
/// </summary>
public sealed record DashboardIndicatorGroup(string Title, DashboardCard Lead, IReadOnlyList<DashboardCard> Details)
{
    public static IEnumerable<DashboardIndicatorGroup> Create(IEnumerable<DashboardCard> metrics, Func<string, string> text) =>
        metrics.GroupBy(metric => metric.Permission, StringComparer.OrdinalIgnoreCase)
            .Select(group => new DashboardIndicatorGroup(text(group.First().SourceKey), group.First(), group.Skip(1).ToArray()))
            .ToArray();
}
