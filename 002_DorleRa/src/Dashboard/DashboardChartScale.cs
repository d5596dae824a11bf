using System.Windows;
using System.Windows.Media;

namespace DorleRa.Dashboard;

/// <summary>
/// Places chart points in a fixed plot area; the vertical axis always includes zero.
/// </summary>
public static class DashboardChartScale
{
    private const double Width = 600, Height = 160;

    public static PointCollection Points(IReadOnlyCollection<DashboardChartPointCard> points)
    {
        var step = points.Count > 1 ? Width / (points.Count - 1) : 0;
        return new PointCollection(points.Select((point, index) => new Point(index * step, Y(point.Value, points))));
    }

    public static double Y(decimal value, IReadOnlyCollection<DashboardChartPointCard> points)
    {
        var max = Math.Max(0, points.Select(x => x.Value).DefaultIfEmpty().Max());
        var min = Math.Min(0, points.Select(x => x.Value).DefaultIfEmpty().Min());
        return max == min ? Height : Height * (double)((max - value) / (max - min));
    }
}
