/*
 * Adds the system horizontal scroll bar height to an absolute GridLength, so 40 becomes 40 plus
 * that height. Auto, star and non-GridLength values pass through unchanged, and ConvertBack
 * throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DorleRa.Shared.Layout;

public sealed class ToolbarOverflowHeightConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not GridLength height || !height.IsAbsolute)
        {
            return value;
        }

        return new GridLength(height.Value + SystemParameters.HorizontalScrollBarHeight);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
