/*
 * Converts amounts between bound values and display text for WPF bindings. Convert takes decimal,
 * double, float, int or long directly, parses the text of any other value, and shows an empty
 * string when nothing can be read. ConvertBack parses text and returns
 * DependencyProperty.UnsetValue on failure, so the binding leaves the source value unchanged.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using GarviLio.Pro.Core.Shared;

namespace DorleRa.Shared;

public sealed class AmountDisplayConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => TryReadDecimal(value, out var amount) ? UiDisplayFormat.Amount(amount) : "";

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => UiNumberParser.TryReadDecimal(value?.ToString(), out var amount) ? amount : DependencyProperty.UnsetValue;

    private static bool TryReadDecimal(object? value, out decimal amount)
    {
        amount = 0m;
        return value switch
        {
            null => false,
            decimal item => Assign(item, out amount),
            double item => Assign((decimal)item, out amount),
            float item => Assign((decimal)item, out amount),
            int item => Assign(item, out amount),
            long item => Assign(item, out amount),
            _ => UiNumberParser.TryReadDecimal(value.ToString(), out amount)
        };
    }

    private static bool Assign(decimal value, out decimal amount)
    {
        amount = value;
        return true;
    }
}
