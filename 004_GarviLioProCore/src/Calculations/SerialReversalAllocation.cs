/*
 * Splits a serial-tracked line's discounts, net and tax across its serial entries in proportion to
 * their prices, giving each entry whole-cent shares. Build sorts entries by Id so the four share
 * arrays line up by index and ties break the same way each time. It then keys the result by Id, so
 * duplicate Ids make ToDictionary throw.
 */
namespace GarviLio.Pro.Core.Calculations;

public sealed record SerialReversalEntry(long Id, decimal Price);
public sealed record SerialReversalShare(long Id, decimal LineDiscount, decimal GlobalDiscount, decimal Net, decimal Tax);

public static class SerialReversalAllocation
{
    public static IReadOnlyDictionary<long, SerialReversalShare> Build(
        IReadOnlyCollection<SerialReversalEntry> entries,
        decimal sourceGross,
        decimal lineDiscount,
        decimal globalDiscount,
        decimal taxRate,
        bool taxable,
        decimal precision)
    {
        var sorted = entries.OrderBy(e => e.Id).ToArray();
        // The net and tax to split come from LineMoneyMath.SumStoredLines on the whole line, with
        // the gross first rounded to the given precision.
        var sourceTotals = LineMoneyMath.SumStoredLines(
            [new StoredLineInput(LineMoneyMath.Round(sourceGross, precision), lineDiscount, globalDiscount, taxRate, taxable)],
            precision);
        var sourceNet = sourceTotals.Subtotal;
        var sourceTax = sourceTotals.Tax;
        var discounts = Allocate(sorted, lineDiscount);
        var globals = Allocate(sorted, globalDiscount);
        var nets = Allocate(sorted, sourceNet);
        var taxes = Allocate(sorted, sourceTax);
        return sorted
            .Select((e, i) => new SerialReversalShare(e.Id, discounts[i], globals[i], nets[i], taxes[i]))
            .ToDictionary(e => e.Id);
    }

    private static decimal[] Allocate(SerialReversalEntry[] entries, decimal amount)
    {
        // Rejects a negative amount, any negative price and an empty entry list; when all prices
        // are zero, each entry weighs the same.
        if (amount < 0m || entries.Length == 0 || entries.Any(e => e.Price < 0m)) throw new ArgumentOutOfRangeException(nameof(amount));
        var weights = entries.Select(e => e.Price).ToArray();
        var total = weights.Sum();
        if (total == 0m)
        {
            Array.Fill(weights, 1m);
            total = weights.Length;
        }

        var totalCents = LineMoneyMath.Round(amount, 0.01m) * 100m;
        var centsPerWeight = totalCents / total;
        var shares = weights.Select(w => centsPerWeight * w).ToArray();
        var whole = shares.Select(Math.Floor).ToArray();
        // Largest-remainder step: the cents lost to flooring go one each to the largest fractional
        // parts, lowest Id first on ties. For 1.00 over three equal prices, the shares are 0.34,
        // 0.33 and 0.33.
        var remainder = (int)(totalCents - whole.Sum());
        foreach (var index in Enumerable.Range(0, entries.Length)
                     .OrderByDescending(i => shares[i] - whole[i])
                     .ThenBy(i => entries[i].Id)
                     .Take(remainder))
        {
            whole[index]++;
        }
        return whole.Select(c => c / 100m).ToArray();
    }
}
