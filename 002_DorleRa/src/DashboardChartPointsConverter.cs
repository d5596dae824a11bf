using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using GarviLio.Pro.Core.Dashboard;

namespace DorleRa;

/// <summary>
/// Transforme les points du graphique d'évolution en coordonnées dans
/// la zone de tracé.
/// </summary>
public sealed class ChartPointsToPointsConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter,
        CultureInfo culture)
    {
        var points = new PointCollection();
        // A null value, another type, or an empty collection yields an empty point collection
        // instead of an error.
        if (value is not IReadOnlyCollection<DashboardChartPointCard> list || list.Count == 0)
        {
            return points;
        }
        return DorleRa.Dashboard.DashboardChartScale.Points(list);
    }

    /// <summary>
    /// One-way binding only: converting back always throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter,
        CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// Périmètre rempli : la polyligne, plus 2 points à la base (montant zéro) pour
/// fermer le polygone sous la courbe.
/// </summary>
public sealed class ChartPointsToPolygonPointsConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter,
        CultureInfo culture)
    {
        var points = new PointCollection();
        if (value is not IReadOnlyCollection<DashboardChartPointCard> list || list.Count == 0)
        {
            return points;
        }

        // The first and last line points anchor the base corners, which is why an empty list
        // returns early.
        var line = DorleRa.Dashboard.DashboardChartScale.Points(list);
        // The base is the Y position of amount zero, not the bottom of the plot area. With
        // negative values, the area is filled between the curve and zero.
        double baseY = DorleRa.Dashboard.DashboardChartScale.Y(0m, list);
        // The base point comes before the line and the closing base point after it, keeping the
        // polygon's perimeter in order without self-crossing.
        points.Add(new Point(line[0].X, baseY));
        foreach (var p in line)
        {
            points.Add(p);
        }
        points.Add(new Point(line[line.Count - 1].X, baseY));
        return points;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter,
        CultureInfo culture) => throw new NotSupportedException();
}
