/*
 * Formats amounts, quantities and dates for display with one shared, read-only French-Algerian
 * culture that uses a space as the group separator and a comma as the decimal separator. UTC date
 * values are shifted to local time before they are formatted.
 */
using System;
using System.Globalization;

namespace GarviLio.Pro.Core.Shared;

public static class UiDisplayFormat
{
    private static readonly CultureInfo AlgerianDisplayCulture = CreateAlgerianDisplayCulture();

    public static CultureInfo Culture => AlgerianDisplayCulture;

    public static string Amount(decimal value)
        => value.ToString("N2", AlgerianDisplayCulture);

    public static string AmountWithCurrency(decimal value)
        => "\u200E" + Amount(value) + " DA\u200E";

    public static string Quantity(decimal value)
        => value.ToString("#,0.##", AlgerianDisplayCulture);

    public static DateTime LocalDate(DateTime value)
    {
        // Only UTC values are converted; Local and Unspecified values keep their clock time. The
        // time part is then dropped and the Kind is set to Unspecified.
        var local = value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value;
        return System.DateTime.SpecifyKind(local.Date, DateTimeKind.Unspecified);
    }

    public static string Date(DateTime value)
    {
        if (value.Kind == DateTimeKind.Utc) value = value.ToLocalTime();
        return value.ToString("dd/MM/yyyy", AlgerianDisplayCulture);
    }

    public static string Date(DateTimeOffset value)
        => Date(value.LocalDateTime);

    public static string DateTime(DateTime value)
    {
        if (value.Kind == DateTimeKind.Utc) value = value.ToLocalTime();
        return value.ToString("dd/MM/yyyy HH:mm", AlgerianDisplayCulture);
    }

    public static string DateTime(DateTimeOffset value)
        => DateTime(value.LocalDateTime);

    private static CultureInfo CreateAlgerianDisplayCulture()
    {
        // The culture from GetCultureInfo is read-only, so it is cloned before the separators are
        // changed. ReadOnly then stops callers of Culture from changing the shared format.
        var culture = (CultureInfo)CultureInfo.GetCultureInfo("fr-DZ").Clone();
        culture.NumberFormat.NumberGroupSeparator = " ";
        culture.NumberFormat.NumberDecimalSeparator = ",";
        culture.NumberFormat.CurrencyGroupSeparator = " ";
        culture.NumberFormat.CurrencyDecimalSeparator = ",";
        return CultureInfo.ReadOnly(culture);
    }
}
