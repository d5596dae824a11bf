/*
 * Parses and validates a label size written as "WIDTHxHEIGHT" in whole millimetres, and Code turns
 * a size back into that form.
 */
using System.Globalization;

namespace GarviLio.Pro.Api.Products;

internal readonly record struct ProductLabelSize(int WidthMm, int HeightMm)
{
    public const int MinWidthMm = 20;
    public const int MaxWidthMm = 120;
    public const int MinHeightMm = 10;
    public const int MaxHeightMm = 80;

    public string Code => $"{WidthMm}x{HeightMm}";

    public static bool TryParse(string value, out ProductLabelSize size)
    {
        size = default;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        // Lowercasing accepts "58X40", and TrimEntries accepts "58 x 40". NumberStyles.None then
        // rejects signs and separators, so "-5x40" or "+58x40" fail.
        var parts = value.Trim().ToLowerInvariant().Split(
            'x',
            StringSplitOptions.TrimEntries);
        if (parts.Length != 2 ||
            !int.TryParse(
                parts[0],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var width) ||
            !int.TryParse(
                parts[1],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var height))
        {
            return false;
        }

        // The bounds are inclusive, so 20x10 and 120x80 pass, while 10x40 fails on width.
        if (width is < MinWidthMm or > MaxWidthMm ||
            height is < MinHeightMm or > MaxHeightMm)
        {
            return false;
        }

        size = new ProductLabelSize(width, height);
        return true;
    }

    public static ProductLabelSize Default => new(58, 40);
}
