/*
 * Turns a label size code and an optional stored layout into four placed elements (price, name,
 * barcode, code) that fit the page. TryParseSizeMm gives the page size and falls back to 58x40.
 * Defaults builds a stacked layout scaled to that size. Resolve replaces any missing layout or
 * null box with the default one, then clamps each box through Place. Layouts are stored as JSON
 * through Serialize and Deserialize, and empty or malformed text comes back as null, which Resolve
 * treats as the defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarviLio.Pro.Core.Products;

public sealed record LabelLayout(
    LabelBox Price,
    LabelBox Name,
    LabelBox Barcode,
    LabelBox Code);

/// <summary>
/// Absolute placement in millimetres of one element on a label.
/// </summary>
public sealed record PlacedLabelElement(
    LabelElementKind Kind,
    double XMm,
    double YMm,
    double WMm,
    double HMm);

public static class ProductLabelLayout
{
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private const double DefaultWidthMm = 58d;
    private const double DefaultHeightMm = 40d;
    private const double MinBoxMm = 2d;

    /// <summary>
    /// Parses a label code like 58x40 into width and height millimetres.
    /// </summary>
    public static bool TryParseSizeMm(string? code, out double widthMm, out double heightMm)
    {
        // The outputs are set to 58x40 before any check, so a caller that gets false still has
        // usable default sizes.
        widthMm = DefaultWidthMm;
        heightMm = DefaultHeightMm;
        if (string.IsNullOrWhiteSpace(code))
        {
            return false;
        }

        // Input such as " 58X40 " or "58 x 40" parses, because the code is trimmed, lowercased and
        // split on x with each part trimmed. NumberStyles.None rejects signs, decimals and inner
        // spaces.
        string[] parts = code.Trim().ToLowerInvariant().Split('x', StringSplitOptions.TrimEntries);
        if (parts.Length != 2
            || !int.TryParse(parts[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int w)
            || !int.TryParse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int h)
            || w is < 20 or > 120
            || h is < 10 or > 80)
        {
            return false;
        }

        widthMm = w;
        heightMm = h;
        return true;
    }

    /// <summary>
    /// Builds the default stack from top (5 percent margin on each side).
    /// </summary>
    public static LabelLayout Defaults(double wMm, double hMm)
    {
        // The margin is 5 percent of the width and at least 1 mm. For 58 mm it is 2.9, which
        // leaves a box width of 52.2.
        double left = Math.Max(1d, (wMm * 0.05d));
        double w = Math.Max(MinBoxMm, wMm - (left * 2d));
        double priceH = hMm * 0.30d;
        double nameH = hMm * 0.20d;
        double barcodeH = hMm * 0.30d;
        double codeH = hMm * 0.11d;
        double gap = hMm * 0.04d;
        // Rows on a 40 mm label: price 1.6 to 13.6, name 14.4 to 22.4, barcode 22.8 to 34.8, and
        // code 35.2 to 39.6.
        double priceY = gap;
        double nameY = hMm * 0.36d;
        double barcodeY = hMm * 0.57d;
        double codeY = hMm * 0.88d;

        return new LabelLayout(
            Price: new LabelBox(left, priceY, w, priceH),
            Name: new LabelBox(left, nameY, w, nameH),
            Barcode: new LabelBox(left, barcodeY, w, barcodeH),
            Code: new LabelBox(left, codeY, w, codeH));
    }

    /// <summary>
    /// Resolves every stored box to one that fits the given page.
    /// </summary>
    public static IReadOnlyList<PlacedLabelElement> Resolve(double wMm, double hMm, LabelLayout? layout)
    {
        LabelLayout defaults = Defaults(wMm, hMm);
        LabelLayout use = layout ?? defaults;

        return new[]
        {
            Place(LabelElementKind.Price, use.Price ?? defaults.Price, wMm, hMm),
            Place(LabelElementKind.Name, use.Name ?? defaults.Name, wMm, hMm),
            Place(LabelElementKind.Barcode, use.Barcode ?? defaults.Barcode, wMm, hMm),
            Place(LabelElementKind.Code, use.Code ?? defaults.Code, wMm, hMm),
        };
    }

    /// <summary>
    /// Chooses one element from a resolved set.
    /// </summary>
    public static PlacedLabelElement Get(IReadOnlyList<PlacedLabelElement> placed, LabelElementKind kind)
    {
        // First throws when the kind is absent, but Resolve's output always holds all four kinds.
        return placed.First(x => x.Kind == kind);
    }

    private static PlacedLabelElement Place(LabelElementKind kind, LabelBox box, double wMm, double hMm)
    {
        // Size is clamped before position, so the box stays on the page. For example, a box 70 mm
        // wide on a 58 mm page becomes 58 mm wide with X forced to 0.
        double w = Math.Clamp(box.WMm, MinBoxMm, wMm);
        double h = Math.Clamp(box.HMm, MinBoxMm, hMm);
        double x = Math.Clamp(box.XMm, 0d, wMm - w);
        double y = Math.Clamp(box.YMm, 0d, hMm - h);
        return new PlacedLabelElement(kind, x, y, w, h);
    }

    /// <summary>
    /// Null boxes are left out of the JSON because of WhenWritingNull.
    /// </summary>
    public static string? Serialize(LabelLayout? layout)
        => layout == null ? null : JsonSerializer.Serialize(layout, Json);

    public static LabelLayout? Deserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<LabelLayout>(json, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
