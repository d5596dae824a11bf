/*
 * Static helpers that format customer values for display: blank text becomes a dash, entry types
 * and error codes map to localized text, and resource lookups fall back to the key itself.
 */
using System.Windows;

namespace DorleRa.Customers;

internal static class CustomerDisplayText
{
    public static string ValueOrDash(string? value) => string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
    public static string TranslateEntryType(string? entryType) => DorleRa.Shared.Grids.GridReadLabelResources.Text("Grid.Label.CustomerEntry.", entryType, entryType);
    public static string FriendlyError(string code) => DorleRa.Shared.UserFeedback.ApiErrorMapper.ToMessage(code, "Customers.LoadFailed");
    public static string Text(string key) => Application.Current.TryFindResource(key) as string ?? key;
}
