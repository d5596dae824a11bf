/*
 * Reads user-typed decimals in display format, invariant format or mixed separators. It tries the
 * display culture first, then the invariant culture, and then rewrites the separators before a
 * final invariant parse.
 */
using System;
using System.Globalization;

namespace GarviLio.Pro.Core.Shared;

public static class UiNumberParser
{
    public static bool TryReadNonNegativeDecimal(string? value, out decimal amount)
        => TryReadDecimal(value, out amount)
           && amount >= decimal.Zero;

    public static bool TryReadDecimal(string? value, out decimal amount)
    {
        amount = default;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        // Removing plain and non-breaking spaces means group separators copied from displayed
        // amounts do not block parsing.
        var text = value.Trim().Replace(" ", "").Replace("\u00A0", "");
        if (decimal.TryParse(
            text,
            NumberStyles.Number,
            UiDisplayFormat.Culture,
            out amount))
        {
            return true;
        }

        if (decimal.TryParse(
            text,
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out amount))
        {
            return true;
        }

        // Reached for input such as "1.234,56": the comma comes after the dot, so it becomes the
        // decimal separator, the dot is removed, and "1234.56" parses to 1234.56.
        var lastComma = text.LastIndexOf(',');
        var lastDot = text.LastIndexOf('.');
        if (lastComma >= 0 && lastDot >= 0)
        {
            var decimalSeparator = lastComma > lastDot ? ',' : '.';
            var groupSeparator = decimalSeparator == ',' ? "." : ",";
            text = text.Replace(groupSeparator, "");
            text = text.Replace(decimalSeparator, '.');
        }
        else
        {
            // With only one separator kind present, commas are read as decimal points.
            text = text.Replace(',', '.');
        }

        return decimal.TryParse(
            text,
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out amount);
    }
}
