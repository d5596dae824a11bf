/*
 * Turns short codes (conditions, statuses, product types, lifecycle states, tracking modes,
 * network roles, document states) into display labels read as string resources of the running WPF
 * application, and builds code/label lists for pickers. Every translator goes through Translate,
 * which trims and lowercases the code and builds a key of the form prefix.code. A missing resource
 * gives back the normalized code itself, and TranslateKnownCode relies on that echo to detect a
 * miss.
 */
using DorleRa.Shared.Grids;
using System;
using System.Collections.Generic;
using System.Windows;

namespace DorleRa.Shared;

internal static class CatalogDisplayText
{
    public static string SerialCondition(string code)
    {
        return Translate("Catalog.SerialCondition", code);
    }

    public static string SerialStatus(string status) =>
        Translate("Inventory.Status", status);

    public static string LotStatus(string status) =>
        Translate("Catalog.LotStatus", status);

    public static string ProductType(string type)
    {
        return Translate("Catalog.ProductType", type);
    }

    public static string LifecycleState(string state)
    {
        return Translate("Catalog.Lifecycle", state);
    }

    public static string TrackingMode(string mode) =>
        GridReadLabelResources.Text("Grid.Label.TrackingMode.", mode, Translate("Catalog.TrackingMode", mode));

    public static string NetworkRole(string role) =>
        Translate("Catalog.NetworkRole", role);

    public static string NetworkNodeStatus(string status) =>
        Translate("Catalog.NetworkNodeStatus", status);

    public static string DocumentStatus(string status) =>
        Translate("Catalog.DocumentStatus", status);

    /// <summary>
    /// Used when the kind of code is unknown. It tries each translator in order and returns the
    /// first label that differs from the code, ignoring case, so a code defined under several
    /// prefixes gets the earliest one. A resource equal to the code also counts as a miss. Example:
    /// " Active " becomes "active", and each lookup with no such resource echoes "active" until the
    /// lifecycle lookup returns its text. With no match, the trimmed input keeps its casing, giving
    /// "Active".
    /// </summary>
    public static string TranslateKnownCode(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        var normalized = value.Trim().ToLowerInvariant();
        foreach (var translate in new Func<string>[]
                 {
                     () => SerialCondition(normalized),
                     () => SerialStatus(normalized),
                     () => LotStatus(normalized),
                     () => ProductType(normalized),
                     () => LifecycleState(normalized),
                     () => TrackingMode(normalized),
                     () => NetworkRole(normalized),
                     () => NetworkNodeStatus(normalized),
                     () => DocumentStatus(normalized)
                 })
        {
            var label = translate();
            if (!string.Equals(label, normalized, StringComparison.OrdinalIgnoreCase))
            {
                return label;
            }
        }

        return value.Trim();
    }

    /// <summary>
    /// Labels are read at call time, so each call reflects the current resources. Array order is
    /// the order offered.
    /// </summary>
    public static IReadOnlyList<CodeOption> SerialConditionOptions()
    {
        return new[]
        {
            Option("new"),
            Option("good"),
            Option("average"),
            Option("damaged"),
            Option("refurbished"),
            Option("unknown")
        };
    }

    public static IReadOnlyList<CodeOption> ProductTypeOptions()
    {
        return new[]
        {
            Option("goods", "Catalog.ProductType"),
            Option("service", "Catalog.ProductType")
        };
    }

    public static IReadOnlyList<CodeOption> LifecycleOptions()
    {
        return new[]
        {
            Option("active", "Catalog.Lifecycle"),
            Option("prototype", "Catalog.Lifecycle"),
            Option("obsolete", "Catalog.Lifecycle"),
            Option("end-of-life", "Catalog.Lifecycle")
        };
    }

    /// <summary>
    /// A null prefix means the serial-condition keys.
    /// </summary>
    private static CodeOption Option(string code, string? prefix = null) =>
        new(code, prefix is null ? SerialCondition(code) : Translate(prefix, code));

    /// <summary>
    /// A null or blank code gives "" without a lookup. Example: ("Catalog.Lifecycle", " End-Of-Life
    /// ") looks up "Catalog.Lifecycle.end-of-life" and falls back to "end-of-life".
    /// </summary>
    private static string Translate(string prefix, string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return "";
        }

        var normalized = code.Trim().ToLowerInvariant();
        return Text(prefix + "." + normalized, normalized);
    }

    private static string Text(string key, string fallback)
    {
        // Needs Application.Current to be set. A resource that exists but is not a string also
        // falls back.
        return Application.Current.TryFindResource(key) as string ?? fallback;
    }

    private static string Text(string key)
    {
        return Application.Current.TryFindResource(key) as string ?? key;
    }

    public sealed record CodeOption(string Code, string Label);
}
