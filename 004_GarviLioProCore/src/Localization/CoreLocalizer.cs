/*
 * Global localizer hook: with no Instance set, lookups return the key itself or the given
 * fallback.
 */
namespace GarviLio.Pro.Core.Localization;

public static class CoreLocalizer
{
    public static ILocalizer? Instance { get; set; }
    public static string GetText(string key) => Instance?.GetText(key) ?? key;
    public static string GetText(string key, string fallback) => Instance?.GetText(key, fallback) ?? fallback;
}
