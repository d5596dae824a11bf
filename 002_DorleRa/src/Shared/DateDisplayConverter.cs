/*
 * Converts a bound DateTime or DateTimeOffset to text through UiDisplayFormat. Any other value,
 * null included, shows as empty, and edits are never written back.
 */
using GarviLio.Pro.Core.Shared;
using System;
using System.Globalization;
using System.Windows.Data;

namespace DorleRa.Shared;

/// <summary>
/// Formats one DateTime or DateTimeOffset according to the configured locale.
/// </summary>
public sealed class DateDisplayConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only a parameter reading "DateTime", in any casing, adds the time. No parameter means
        // date only.
        var includeTime = string.Equals(parameter?.ToString(), "DateTime", StringComparison.OrdinalIgnoreCase);
        return value switch
        {
            DateTime date => includeTime ? UiDisplayFormat.DateTime(date) : UiDisplayFormat.Date(date),
            DateTimeOffset date => includeTime ? UiDisplayFormat.DateTime(date) : UiDisplayFormat.Date(date),
            _ => string.Empty
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
