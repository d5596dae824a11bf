/*
 * Builds display-ready view models for dashboard tiles and charts. Each constructor formats its
 * numbers once and picks accent brushes through DashboardAccent, which resolves colour tokens from
 * application resources via ShellBrush. DashboardCard adds a trend badge computed from an optional
 * previous value. DashboardChartCard summarises a collection of DashboardChartPointCard items, and
 * each point sizes its own bar against a maximum the caller supplies.
 */
using GarviLio.Pro.Core.Shared;
using DorleRa.Dashboard;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace DorleRa;

public sealed class DashboardCard
{
    public string SourceKey { get; }
    public string Title { get; }
    public decimal Value { get; }
    public string ValueText { get; }
    public string ValueKind { get; }
    public string Permission { get; }
    public string IconKey { get; }
    public Brush AccentBrush { get; }
    public Brush AccentSoftBrush { get; }
    public string TrendText { get; }
    public string TrendKind { get; }
    public string TrendIconKey { get; }
    /// <summary>
    /// Balance-type sources (cash, customer and supplier debt, low stock, active users) are
    /// labelled as a current state, and every other source as the analysis period. A missing
    /// resource gives an empty string, and the lookup runs on each read.
    /// </summary>
    public string ContextText => Application.Current.TryFindResource(SourceKey is "Dashboard.CashBalance" or "Dashboard.CustomerDebt" or "Dashboard.SupplierDebt" or "Dashboard.LowStock" or "Dashboard.ActiveUsers" ? "Dashboard.CurrentState" : "Dashboard.AnalysisPeriod") as string ?? "";
    /// <summary>
    /// Only today's sales compare against yesterday; every other card uses the period comparison
    /// label.
    /// </summary>
    public string TrendContext => Application.Current.TryFindResource(SourceKey == "Dashboard.SalesToday" ? "Dashboard.ComparedYesterday" : "Dashboard.ComparedPeriod") as string ?? "";
    /// <summary>
    /// Text, accent and trend are fixed here. A zero value gets the neutral slate accent whatever
    /// its keys are, and a null previousValue produces no trend badge.
    /// </summary>
    public DashboardCard(string sourceKey, string title, decimal value, string valueKind, string permission, string iconKey, decimal? previousValue = null)
    {
        SourceKey = sourceKey;
        Title = title;
        Value = value;
        ValueKind = valueKind;
        ValueText = FormatValue(value, valueKind);
        Permission = permission;
        IconKey = iconKey;
        (AccentBrush, AccentSoftBrush) = value != 0 ? DashboardAccent.For(iconKey, sourceKey) : DashboardAccent.Neutral;
        (TrendText, TrendKind, TrendIconKey) = ComputeTrend(sourceKey, value, previousValue);
    }

    /// <summary>
    /// Without a nonzero previous value there is no baseline, so kind is none. Example: previous
    /// 100 and value 120 give a diff of 20 and 20%, so a sales source returns ("20%", "good",
    /// "chevron-up"), while the same rise on any other source is "bad".
    /// </summary>
    private static (string Text, string Kind, string Icon) ComputeTrend(string sourceKey, decimal value, decimal? previousValue)
    {
        if (previousValue is not { } prev || prev == 0)
            return ("", "none", "subtract");
        var diff = value - prev;
        if (diff == 0) return ("—", "flat", "subtract");
        // The percentage is taken against the absolute previous value, so going from -50 to -25 is
        // a 50% rise. Midpoints round away from zero, so 12.5 becomes 13.
        var pct = Math.Round(Math.Abs(diff) / Math.Abs(prev) * 100, 0, MidpointRounding.AwayFromZero);
        var up = diff > 0;
        var goodWhenUp = sourceKey is "Dashboard.SalesToday" or "Dashboard.SalesMonth" or "Dashboard.SalesPeriod";
        var kind = up == goodWhenUp ? "good" : "bad";
        return (pct.ToString("0", UiDisplayFormat.Culture) + "%", kind, up ? "chevron-up" : "chevron-down");
    }

    /// <summary>
    /// Only the "money" kind, in any casing, gets a currency amount. Every other kind is a whole
    /// number with N0, so any fraction is rounded away.
    /// </summary>
    private static string FormatValue(decimal value, string valueKind) =>
        string.Equals(valueKind, "money", StringComparison.OrdinalIgnoreCase)
            ? UiDisplayFormat.AmountWithCurrency(value)
            : value.ToString("N0", UiDisplayFormat.Culture);

    /// <summary>
    /// Shared by the chart, point and inventory cards so all dashboard numbers use one culture;
    /// decimals sets the N precision.
    /// </summary>
    internal static string FormatDashboardNumber(decimal value, int decimals) =>
        value.ToString($"N{decimals}", UiDisplayFormat.Culture);
}

public sealed class DashboardChartCard
{
    public string Title { get; }
    public string Permission { get; }
    public string IconKey { get; }
    public IReadOnlyCollection<DashboardChartPointCard> Points { get; }
    public double CardHeight { get; }
    public System.Windows.Media.Brush AccentBrush { get; }
    public System.Windows.Media.Brush AccentSoftBrush { get; }
    public string TotalText { get; }
    public bool IsLineChart { get; }
    public string FirstLabel => Points.FirstOrDefault()?.Label ?? "";
    /// <summary>
    /// Takes the point at index Count/2, which is index 2 of 5 or index 3 of 6; it is empty when
    /// there are no points.
    /// </summary>
    public string MiddleLabel => Points.Skip(Points.Count / 2).FirstOrDefault()?.Label ?? "";
    public string LastLabel => Points.LastOrDefault()?.Label ?? "";
    public string UnitText => Application.Current.TryFindResource(IsLineChart ? "Dashboard.UnitMoney" : "Dashboard.UnitDocuments") as string ?? "";
    /// <summary>
    /// Axis extremes always include zero. The maximum is floored at 0 and the minimum below is
    /// capped at 0, so an empty series shows 0 for both.
    /// </summary>
    public string MaximumText => DashboardCard.FormatDashboardNumber(Math.Max(0, Points.Count == 0 ? 0 : Points.Max(x => x.Value)), 0);
    public string MinimumText => DashboardCard.FormatDashboardNumber(Math.Min(0, Points.Count == 0 ? 0 : Points.Min(x => x.Value)), 0);
    public bool HasSinglePoint => Points.Count == 1;
    public double SinglePointTop => HasSinglePoint ? DashboardChartScale.Y(Points.First().Value, Points) - 1 : 0;

    public DashboardChartCard(string title, string permission, string iconKey, IReadOnlyCollection<DashboardChartPointCard> points, bool? isLineChart = null)
    {
        Title = title;
        Permission = permission;
        IconKey = iconKey;
        Points = points;
        // When the caller passes null, more than six points render as a line chart and fewer as
        // bars. This choice also picks the unit label and the total's precision.
        IsLineChart = isLineChart ?? points.Count > 6;
        CardHeight = 280; 
        (AccentBrush, AccentSoftBrush) = DashboardAccent.For(iconKey, title);
        // The line above passes the title in place of a source key, so keyword matching sees the
        // title text. The total has two decimals for line charts and none for bars.
        TotalText = DashboardCard.FormatDashboardNumber(points.Sum(x => x.Value), IsLineChart ? 2 : 0);
    }
}

public sealed class DashboardChartPointCard
{
    public string Label { get; }
    public decimal Value { get; }
    public string ValueText { get; }
    public double BarWidth { get; }
    public System.Windows.Media.Brush AccentBrush { get; }

    public DashboardChartPointCard(string label, decimal value, decimal maxValue)
    {
        Label = label;
        Value = value;
        ValueText = DashboardCard.FormatDashboardNumber(value, 0);
        // Width maps |value|/maxValue onto 0–220 with a floor of 8, and a maxValue of zero or less
        // gives 0. With maxValue 100: 50 gives 110, 1 gives 2.2 raised to 8, and 150 gives 330
        // capped at 220.
        BarWidth = maxValue <= 0 ? 0 : Math.Max(8, Math.Min(220, (double)(Math.Abs(value) / maxValue) * 220));
        AccentBrush = DashboardAccent.ForValue(value);
    }
}

internal static class DashboardAccent
{
    // Slate = "empty / neutral" sentinel — rendered muted, never as an alert.
    private static Brush Blue => ShellBrush.Token("Brush.Accent");
    private static Brush BlueSoft => ShellBrush.Token("Brush.InfoSoft");
    private static Brush Green => ShellBrush.Token("Brush.Success");
    private static Brush GreenSoft => ShellBrush.Token("Brush.SuccessSoft");
    private static Brush Amber => ShellBrush.Token("Brush.Warning");
    private static Brush AmberSoft => ShellBrush.Token("Brush.WarningSoft");
    private static Brush Red => ShellBrush.Token("Brush.Danger");
    private static Brush RedSoft => ShellBrush.Token("Brush.DangerSoft");
    private static Brush Slate => ShellBrush.Token("Brush.Neutral");
    private static Brush SlateSoft => ShellBrush.Token("Brush.NeutralSoft");

    public static (Brush Accent, Brush AccentSoft) Neutral => (Slate, SlateSoft);

    public static (Brush Accent, Brush AccentSoft) For(string iconKey, string sourceKey)
    {
        // The joined, lower-cased keys are matched by substring in a fixed order, so the first
        // group wins. A key holding both "sales" and "cash" is blue, and an unmatched key falls
        // back to slate.
        var key = (iconKey + " " + sourceKey).ToLowerInvariant();
        if (key.Contains("sales") || key.Contains("chart")) return (Blue, BlueSoft);
        if (key.Contains("cash") || key.Contains("pos")) return (Green, GreenSoft);
        if (key.Contains("inventory") || key.Contains("purchases") || key.Contains("supplier")) return (Amber, AmberSoft);
        if (key.Contains("expenses")) return (Red, RedSoft);
        return (Slate, SlateSoft);
    }

    public static Brush ForValue(decimal value)
    {
        if (value < 0) return Red;
        if (value == 0) return Slate;
        return Blue;
    }
}

// Reads semantic color tokens from the live resource dictionary.
internal static class ShellBrush
{
    /// <summary>
    /// If the token is missing or no Application is running, this returns magenta rather than null.
    /// </summary>
    public static Brush Token(string key) =>
        (Application.Current?.TryFindResource(key) as Brush) ?? Brushes.Magenta;
}
