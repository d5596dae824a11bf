/*
 * Predicates that test whether values already fit their stored decimal places: two for money,
 * rates and discounts, and three for quantities.
 */
namespace GarviLio.Pro.Core.Calculations;

public static class DocumentPrecision
{
    public static bool IsCurrencyExact(decimal value)
    {
        // A value is exact when rounding it to two places leaves it unchanged, so 1.005 rounds to
        // 1.01 and fails while 1.50 passes.
        return decimal.Round(value, 2, MidpointRounding.AwayFromZero) == value;
    }

    public static bool IsQuantityExact(decimal value)
    {
        return decimal.Round(value, 3, MidpointRounding.AwayFromZero) == value;
    }

    /// <summary>
    /// Accepted rounding increments run from 0.01 to 1 with at most two decimals, so 0.05 passes
    /// while 0.005 and 2 fail.
    /// </summary>
    public static bool IsSupportedIncrement(decimal value)
    {
        return value >= 0.01m && value <= 1m && IsCurrencyExact(value);
    }

    public static bool IsLineExact(
        decimal quantity,
        decimal price,
        decimal taxRate,
        decimal discountPercent,
        decimal discountValue)
    {
        return IsQuantityExact(quantity)
            && IsCurrencyExact(price)
            && IsCurrencyExact(taxRate)
            && IsCurrencyExact(discountPercent)
            && IsCurrencyExact(discountValue);
    }
}
