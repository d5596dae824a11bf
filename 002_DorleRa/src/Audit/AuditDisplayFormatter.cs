/*
 * Turns one audit log record into display strings by looking up labels in the WPF application
 * resources and falling back to the raw codes when no resource is found. Apply fills the display
 * fields of the item in place. The details text it builds last reads the display fields set before
 * it, so the order inside Apply matters. The stored details JSON is parsed, and each property is
 * formatted recursively: string values are translated as codes, numbers get two decimals, booleans
 * become yes/no, and arrays and nested objects are flattened to a single line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using DorleRa.Shared;
using GarviLio.Pro.Core.Audit;

namespace DorleRa.Audit;

public static class AuditDisplayFormatter
{
    public static void Apply(AuditLogItem item)
    {
        // The fixed dd/MM/yyyy HH:mm pattern always gives the same field order, but CurrentCulture
        // still supplies the date and time separators.
        item.CreatedAtDisplay = item.CreatedAt.ToLocalTime()
            .ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture);
        // The resource key is "Audit.ActionCode." plus the raw action, and the raw action is shown
        // when no such resource exists.
        item.ActionDisplay = Text("Audit.ActionCode." + item.Action, item.Action);
        item.EntityTypeDisplay = string.IsNullOrWhiteSpace(item.EntityType)
            ? Text("Audit.NoEntity")
            : Text("Audit.EntityType." + item.EntityType, item.EntityType);
        item.EntityIdDisplay = string.IsNullOrWhiteSpace(item.EntityId) ? Text("Audit.NoEntityId") : item.EntityId!;
        // This must stay last, because FormatDetails reads ActionDisplay, CreatedAtDisplay and
        // EntityTypeDisplay, which are set above.
        item.DetailsDisplay = FormatDetails(item);
    }

    private static string FormatDetails(AuditLogItem item)
    {
        // The four header lines are always present, and the user and machine lines show
        // placeholders when those fields are blank.
        var lines = new List<string>
        {
            Pair("Audit.Action", item.ActionDisplay),
            Pair("Audit.User", string.IsNullOrWhiteSpace(item.Username) ? Text("Audit.SystemUser") : item.Username),
            Pair("Audit.Date", item.CreatedAtDisplay),
            Pair("Audit.Machine", string.IsNullOrWhiteSpace(item.MachineName) ? Text("Audit.NoMachine") : item.MachineName)
        };
        if (!string.IsNullOrWhiteSpace(item.EntityType))
            lines.Add(Pair("Audit.Entity", item.EntityTypeDisplay));
        if (!string.IsNullOrWhiteSpace(item.EntityId))
            lines.Add(Pair("Audit.EntityId", item.EntityId!));
        if (!string.IsNullOrWhiteSpace(item.CorrelationId))
            lines.Add(Pair("Audit.CorrelationId", item.CorrelationId!));

        // After the optional lines come a blank separator, the section title, and then either the
        // formatted JSON or the no-details placeholder when it formatted to nothing.
        var detailText = FormatDetailsJson(item.DetailsJson);
        lines.Add("");
        lines.Add(Text("Audit.EventData"));
        lines.Add(string.IsNullOrWhiteSpace(detailText) ? Text("Audit.NoDetails") : detailText);
        return string.Join(Environment.NewLine, lines);
    }

    private static string FormatDetailsJson(string json)
    {
        // A blank string or a trimmed "{}" counts as no details, and the empty result makes the
        // caller show Audit.NoDetails.
        if (string.IsNullOrWhiteSpace(json) || string.Equals(json.Trim(), "{}", StringComparison.Ordinal))
            return "";

        try
        {
            using var document = JsonDocument.Parse(json);
            // A root that is not an object, such as an array or a bare string, is shown as one
            // unlabelled value.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return FormatJsonValue(document.RootElement);

            var lines = new List<string>();
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // Top-level null properties are dropped entirely instead of showing an empty
                // value.
                if (property.Value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
                    continue;
                // The label falls back to the raw property name here, while nested objects
                // humanize the name instead; a value of 1234.5 becomes "1,234.50" under an en-US
                // culture.
                lines.Add(Pair("Audit.Detail." + property.Name, FormatJsonValue(property.Value), property.Name));
            }
            return string.Join(Environment.NewLine, lines);
        }
        catch (JsonException)
        {
            // Malformed JSON produces a single localized line instead of an exception.
            return Text("Audit.DetailsUnreadable");
        }
    }

    /// <summary>
    /// A number that does not fit in a decimal matches no case and falls to the default, so it
    /// shows as empty, just like null.
    /// </summary>
    private static string FormatJsonValue(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => FormatCodeValue(value.GetString() ?? ""),
        JsonValueKind.Number when value.TryGetDecimal(out var number) => number.ToString("N2", CultureInfo.CurrentCulture),
        JsonValueKind.True => Text("App.Yes", "Oui"),
        JsonValueKind.False => Text("App.No", "Non"),
        JsonValueKind.Array => FormatArray(value),
        JsonValueKind.Object => FormatObject(value),
        _ => ""
    };

    private static string FormatArray(JsonElement value)
    {
        // Elements that format to blank are removed before joining, so [null, "A"] yields only the
        // translated "A".
        var items = value.EnumerateArray().Select(FormatJsonValue).Where(x => !string.IsNullOrWhiteSpace(x));
        return string.Join(", ", items);
    }

    private static string FormatObject(JsonElement value)
    {
        var builder = new StringBuilder();
        // Nested properties are joined with "; ", and unlike at the top level, null values here
        // still appear as "Label: " with nothing after it.
        foreach (var property in value.EnumerateObject())
        {
            if (builder.Length > 0) builder.Append("; ");
            builder.Append(Text("Audit.Detail." + property.Name, Humanize(property.Name)))
                .Append(": ")
                .Append(FormatJsonValue(property.Value));
        }
        return builder.ToString();
    }

    /// <summary>
    /// A string value is first looked up as "Audit.Value." plus the value, and only when that
    /// resource is missing or blank is it passed to CatalogDisplayText.TranslateKnownCode.
    /// </summary>
    private static string FormatCodeValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var key = "Audit.Value." + value;
        var translated = Application.Current.TryFindResource(key) as string;
        if (!string.IsNullOrWhiteSpace(translated)) return translated;
        return CatalogDisplayText.TranslateKnownCode(value);
    }

    /// <summary>
    /// Produces "Label : value", and the label falls back to fallbackLabel or, failing that, to the
    /// resource key itself.
    /// </summary>
    private static string Pair(string labelKey, string? value, string? fallbackLabel = null) =>
        Text(labelKey, fallbackLabel ?? labelKey) + " : " + value;

    /// <summary>
    /// A resource that is missing or is not a string falls back to the given fallback, and then to
    /// the key.
    /// </summary>
    private static string Text(string key, string? fallback = null) =>
        Application.Current.TryFindResource(key) as string ?? fallback ?? key;

    /// <summary>
    /// Inserts a space before each uppercase letter except the first character, so "customerName"
    /// becomes "customer Name" and "VATRate" becomes "V A T Rate".
    /// </summary>
    private static string Humanize(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var builder = new StringBuilder();
        for (var i = 0; i < value.Length; i++)
        {
            if (builder.Length > 0 && char.IsUpper(value[i])) builder.Append(' ');
            builder.Append(value[i]);
        }
        return builder.ToString();
    }
}
