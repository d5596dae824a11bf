/*
 * Formats treasury values for display. Money uses one shared number format, built once, and the
 * type and method texts come from CashDisplayText or from grid label resources.
 */
using System.Globalization;
using DorleRa.Cash;
using DorleRa.Shared.Grids;

namespace DorleRa.Treasury;

public static class TreasuryFormat
{
    private static readonly NumberFormatInfo MoneyFormat = CreateMoneyFormat();

    /// <summary>
    /// N2 gives two decimals with the custom separators, so 1234567.5 becomes "1 234 567,50".
    /// </summary>
    public static string Money(decimal amount) => amount.ToString("N2", MoneyFormat);
    public static string EntryType(string type) => CashDisplayText.EntryType(type);
    public static string PaymentMethod(string method) => CashDisplayText.PaymentMethod(method);
    public static string AccountType(string accountType) => GridReadLabelResources.Text("Grid.Label.TreasuryAccount.", accountType);

    private static NumberFormatInfo CreateMoneyFormat()
    {
        // The invariant culture's format is read-only, so it is cloned before the separators are
        // set.
        var format = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
        format.NumberGroupSeparator = " ";
        format.NumberDecimalSeparator = ",";
        format.NumberGroupSizes = [3];
        return format;
    }
    private static string Text(string key) => System.Windows.Application.Current.TryFindResource(key) as string ?? key;
}
