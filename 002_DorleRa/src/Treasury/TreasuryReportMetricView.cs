/*
 * Turns a report metric into display values: a resource title (or the key if no resource matches),
 * the amount as money, and a brush chosen by the metric kind.
 */
using GarviLio.Pro.Core.Cash;

namespace DorleRa.Treasury;

public sealed class TreasuryReportMetricView
{
    public TreasuryReportMetricView(TreasuryReportMetric metric)
    {
        Title = Text(metric.Key);
        AmountText = TreasuryFormat.Money(metric.Amount);
        // A "difference" is neutral only at exactly zero, and any other amount of either sign gets
        // the danger brush. Unknown kinds stay neutral.
        AmountBrush = metric.Kind switch
        {
            "positive" => Brush("Brush.Success"),
            "negative" => Brush("Brush.Danger"),
            "difference" => metric.Amount == 0 ? Brush("Brush.TextDark") : Brush("Brush.Danger"),
            _ => Brush("Brush.TextDark")
        };
    }

    public string Title { get; }
    public string AmountText { get; }
    public System.Windows.Media.Brush AmountBrush { get; }

    /// <summary>
    /// Returns null when the key is missing or holds something other than a Brush.
    /// </summary>
    private static System.Windows.Media.Brush? Brush(string key)
        => System.Windows.Application.Current.TryFindResource(key) as System.Windows.Media.Brush;

    private static string Text(string key)
        => System.Windows.Application.Current.TryFindResource(key) as string ?? key;
}
