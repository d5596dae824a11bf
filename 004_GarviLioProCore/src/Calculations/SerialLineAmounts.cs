/*
 * Clamps serial prices to zero or more and rounds them to cents with banker's rounding before
 * averaging or summing them; an empty sequence averages to zero but sums to null.
 */
using GarviLio.Pro.Core.Payments;

namespace GarviLio.Pro.Core.Calculations;

public static class SerialLineAmounts
{
    public static decimal NormalizePrice(decimal price) => decimal.Round(Math.Max(0m, price), 2, MidpointRounding.ToEven);
    public static decimal AveragePrices(IEnumerable<decimal> prices)
    {
        var sum = 0m;
        var count = 0;
        foreach (var price in prices) { sum += NormalizePrice(price); count++; }
        return count == 0 ? 0m : PaymentAmounts.Round(sum / count);
    }
    public static decimal? SumPrices(IEnumerable<decimal> prices)
    {
        decimal? sum = null;
        foreach (var price in prices) sum = sum.GetValueOrDefault() + NormalizePrice(price);
        return sum;
    }
}
