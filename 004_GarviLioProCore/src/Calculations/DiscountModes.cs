/*
 * Maps free-form discount mode strings to canonical constants, ignoring case.
 */
namespace GarviLio.Pro.Core.Calculations;

public static class DiscountModes
{
    public const string Percent = "percent";
    public const string Amount = "amount";
    public const string None = "none";

    public static string NormalizeLine(string? mode)
    {
        // Line discounts have no none mode, so anything but amount becomes percent, including null
        // or "NONE".
        return string.Equals(mode, Amount, StringComparison.OrdinalIgnoreCase) ? Amount : Percent;
    }

    public static string NormalizeGlobal(string? mode)
    {
        if (string.Equals(mode, Amount, StringComparison.OrdinalIgnoreCase))
        {
            return Amount;
        }

        if (string.Equals(mode, Percent, StringComparison.OrdinalIgnoreCase))
        {
            return Percent;
        }

        // Null, empty or unrecognised global modes mean no global discount.
        return None;
    }
}
