/*
 * Turns an available width into a column count: width divided by the minimum column width, rounded
 * down, then clamped between one and a maximum capped at twelve.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DorleRa.Shared.Responsive;

public sealed class ResponsiveColumnCountConverter : IValueConverter
{
    public double MinimumWidth { get; set; } = 220;
    public int MaximumColumns { get; set; } = 4;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        double width = value is double actual && double.IsFinite(actual)
            ? Math.Clamp(actual, 0, 10000)
            : 0;
        var minimumWidth = double.IsFinite(MinimumWidth) ? Math.Clamp(MinimumWidth, 1, 10000) : 220;
        // Example: a width of 700 with the default 220 gives floor(3.18) = 3. Widths under 220,
        // and inputs that are not finite doubles, give 0, which the clamp below raises to 1.
        var columns = (int)Math.Floor(width / minimumWidth);

        return Math.Clamp(columns, 1, Math.Clamp(MaximumColumns, 1, 12));
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => DependencyProperty.UnsetValue;
}
