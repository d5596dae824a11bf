/*
 * Resolves grid label text from application resources by key prefix. Text tries a profile mapping
 * for prefix plus code, then that key itself, then the fallback, then the code. Values collects
 * every string resource under the prefix, merged dictionaries first, and then lets profile
 * mappings override those entries.
 */
using System.Windows;

namespace DorleRa.Shared.Grids;

internal static class GridReadLabelResources
{
    /// <summary>
    /// The default "" means an element with no scope set has "{scope}" replaced by nothing.
    /// </summary>
    private static readonly DependencyProperty ScopeProperty = DependencyProperty.RegisterAttached(
        "Scope", typeof(string), typeof(GridReadLabelResources), new PropertyMetadata(""));

    internal static void SetScope(DependencyObject owner, string scope) =>
        owner.SetValue(ScopeProperty, scope);
    /// <summary>
    /// For example, prefix "Grid.{scope}." on an owner with scope "Orders" becomes "Grid.Orders.".
    /// </summary>
    internal static string ResolvePrefix(DependencyObject owner, string prefix) => prefix.Replace(
        "{scope}", (string)owner.GetValue(ScopeProperty), StringComparison.Ordinal);

    /// <summary>
    /// A resource that exists but is not a string is treated like a missing one and falls through
    /// to fallback, then code.
    /// </summary>
    internal static string Text(string prefix, string code, string? fallback = null) =>
        Application.Current.TryFindResource(GridReadLabelProfiles.Resources.TryGetValue(prefix + code, out var profile)
            ? profile : prefix + code) as string ?? fallback ?? code ?? "";

    internal static IReadOnlyDictionary<string, string> Values(string prefix)
    {
        // Keys are stored with the prefix stripped and sorted ordinally.
        var values = new SortedDictionary<string, string>(StringComparer.Ordinal);
        Collect(Application.Current.Resources, prefix, values);
        foreach (var (key, value) in GridReadLabelProfiles.Resources)
            if (key.StartsWith(prefix, StringComparison.Ordinal) &&
                Application.Current.TryFindResource(value) is string label)
                values[key[prefix.Length..]] = label;
        return values;
    }

    private static void Collect(ResourceDictionary source, string prefix,
        IDictionary<string, string> values)
    {
        // Merged dictionaries are collected first, so keys in the dictionary itself overwrite
        // equal keys that came from merged ones.
        foreach (var merged in source.MergedDictionaries) Collect(merged, prefix, values);
        foreach (var key in source.Keys.OfType<string>())
            if (key.StartsWith(prefix, StringComparison.Ordinal) &&
                source[key] is string label) values[key[prefix.Length..]] = label;
    }
}
