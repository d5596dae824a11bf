/*
 * Resolves text from application string resources, falling back to the key or the given fallback,
 * including when no application exists.
 */
using System.Windows;
using GarviLio.Pro.Core.Localization;

namespace DorleRa;

public sealed class WpfLocalizer : ILocalizer
{
    public string GetText(string key)
    {
        return Application.Current?.TryFindResource(key) as string ?? key;
    }

    public string GetText(string key, string fallback)
    {
        return Application.Current?.TryFindResource(key) as string ?? fallback;
    }
}
