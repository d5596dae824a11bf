/*
 * Turns category amounts into donut ring segments. Each category gets a sweep proportional to its
 * share of the total and is drawn as a frozen WPF path between two radii. Colours cycle through
 * five theme brushes, and each slice carries a rounded percent label. The total is formatted for
 * the centre. When the total is zero or negative, no slices are built and HasData is false.
 */
using System.Windows;
using System.Windows.Media;
using GarviLio.Pro.Core.Shared;

namespace DorleRa;

/// <summary>
/// Donut de la répartition du CA par catégorie :
/// un anneau par catégorie, couleurs Chart1..5 cycliques, total au centre,
/// légende avec pourcentage par catégorie.
/// </summary>
public sealed class DonutSlice
{
    public Geometry Geometry { get; }
    public Brush Fill { get; }
    public string Label { get; }
    public string PercentText { get; }

    public DonutSlice(Geometry geometry, Brush fill, string label, string percentText)
    {
        Geometry = geometry;
        Fill = fill;
        Label = label;
        PercentText = percentText;
    }
}

public sealed class DashboardCategoryDonut
{
    /// <summary>
    /// Outer also serves as the centre x and y, so the ring sits in a 112 by 112 box centred at
    /// (56, 56).
    /// </summary>
    private const double Outer = 56;
    private const double Inner = 36;

    private static readonly string[] ChartKeys =
        ["Brush.Chart1", "Brush.Chart2", "Brush.Chart3", "Brush.Chart4", "Brush.Chart5"];

    public IReadOnlyList<DonutSlice> Slices { get; }
    public string TotalText { get; }
    public bool HasData => Slices.Count > 0;

    public DashboardCategoryDonut(IReadOnlyList<(string Category, decimal Amount)> points)
    {
        decimal total = points.Sum(p => p.Amount);
        var slices = new List<DonutSlice>();
        if (total > 0)
        {
            double start = 0;
            for (int i = 0; i < points.Count; i++)
            {
                // Example: amounts 30 and 10 give a total of 40, fractions 0.75 and 0.25, sweeps
                // of 270 and 90 and labels "75%" and "25%". The second slice starts at 270.
                double fraction = (double)(points[i].Amount / total);
                // The sweep is capped below 360 because an arc whose start and end points coincide
                // draws nothing, so a single category would vanish. The start advances by the
                // uncapped angle.
                double sweep = Math.Min(359.99, fraction * 360);
                slices.Add(new DonutSlice(
                    BuildRingSegment(Outer, Outer, Outer, Inner, start, sweep),
                    ChartBrush(i),
                    points[i].Category,
                    Math.Round(fraction * 100).ToString("0", UiDisplayFormat.Culture) + "%"));
                start += fraction * 360;
            }
        }

        Slices = slices;
        TotalText = UiDisplayFormat.AmountWithCurrency(total);
    }

    internal static Brush ChartBrush(int index)
        => Application.Current?.TryFindResource(ChartKeys[index % ChartKeys.Length]) as Brush
           ?? Brushes.Gray;

    /// <summary>Anneau : arc extérieur horaire, puis arc intérieur antihoraire.</summary>
    private static Geometry BuildRingSegment(double cx, double cy, double outerR, double innerR,
        double startDeg, double sweepDeg)
    {
        static Point At(double cx, double cy, double r, double deg)
        {
            // Subtracting 90 puts 0 degrees at the top. Because y grows downward in WPF,
            // increasing angles run clockwise.
            double rad = (deg - 90.0) * Math.PI / 180.0;
            return new Point(cx + r * Math.Cos(rad), cy + r * Math.Sin(rad));
        }

        var p0 = At(cx, cy, outerR, startDeg);
        var p1 = At(cx, cy, outerR, startDeg + sweepDeg);
        var p2 = At(cx, cy, innerR, startDeg + sweepDeg);
        var p3 = At(cx, cy, innerR, startDeg);
        // Sweeps over 180 need the large-arc flag, otherwise WPF draws the shorter arc between the
        // same endpoints.
        bool large = sweepDeg > 180;

        var figure = new PathFigure { StartPoint = p0, IsClosed = true, IsFilled = true };
        figure.Segments.Add(new ArcSegment(p1, new Size(outerR, outerR), 0, large,
            SweepDirection.Clockwise, true));
        figure.Segments.Add(new LineSegment(p2, true));
        figure.Segments.Add(new ArcSegment(p3, new Size(innerR, innerR), 0, large,
            SweepDirection.Counterclockwise, true));

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        // Freezing makes the geometry immutable and usable from other threads.
        geometry.Freeze();
        return geometry;
    }
}
