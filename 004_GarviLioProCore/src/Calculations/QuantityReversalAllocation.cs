/*
 * Splits a returned line's cent amounts across partial quantity reversals so that repeated returns
 * add up exactly to each original total. Each share is the rounded cumulative amount for all
 * quantity returned so far minus the rounded amount for what was returned before, so the last
 * return takes the leftover cent. Previous shares must match this same formula, or the call
 * throws.
 */
using System.Numerics;

namespace GarviLio.Pro.Core.Calculations;

public static class QuantityReversalAllocation
{
    public static QuantityReversalShare Allocate(decimal sourceQuantity, decimal returnedQuantity, decimal quantity, QuantityReversalShare budget, QuantityReversalShare previous)
    {
        if (sourceQuantity <= 0m
            || returnedQuantity < 0m
            || quantity <= 0m
            || returnedQuantity + quantity > sourceQuantity)
        {
            throw new InvalidOperationException("credit_note_allocation_requires_review");
        }

        decimal Share(decimal total, decimal used)
        {
            // Short-circuit order means Cumulative only sees non-negative totals already at whole
            // cents. For example, total 10.00, source 3, returned 1 and quantity 1 give 6.67 minus
            // 3.33, which is 3.34.
            if (total < 0m
                || LineMoneyMath.Round(total, 0.01m) != total
                || used != Cumulative(total, returnedQuantity, sourceQuantity))
            {
                throw new InvalidOperationException("credit_note_allocation_requires_review");
            }

            return Cumulative(total, returnedQuantity + quantity, sourceQuantity) - used;
        }

        return new QuantityReversalShare(
            Share(budget.LineDiscount, previous.LineDiscount),
            Share(budget.GlobalDiscount, previous.GlobalDiscount),
            Share(budget.Net, previous.Net),
            Share(budget.Tax, previous.Tax));
    }

    private static decimal Cumulative(decimal total, decimal quantity, decimal sourceQuantity)
    {
        // Decimals become an unscaled integer and a power-of-ten scale, so total times quantity
        // over source is computed exactly, and a remainder of half or more rounds up.
        var (qu, qs) = Decompose(quantity);
        var (tu, ts) = Decompose(sourceQuantity);
        var numerator = new BigInteger(total * 100m) * qu * BigInteger.Pow(10, ts);
        var denominator = tu * BigInteger.Pow(10, qs);
        var cents = BigInteger.DivRem(numerator, denominator, out var rest);
        if (rest * 2 >= denominator) cents++;
        return (decimal)cents / 100m;
    }

    internal static (BigInteger Unscaled, int Scale) Decompose(decimal value)
    {
        var bits = decimal.GetBits(value);
        return (((BigInteger)(uint)bits[2] << 64) + ((BigInteger)(uint)bits[1] << 32) + (uint)bits[0], (bits[3] >> 16) & 0xff);
    }
}
