/*
 * Computes money amounts for lines and documents: gross, line discount, a document-wide discount
 * spread over the lines, then tax and totals. Each intermediate value passes through Round, which
 * keeps amounts on the precision grid. ComputeLine prices one line with a percent discount.
 * ComputeDocument makes three passes over the lines (nets, global allocation, tax), and
 * SumStoredLines rebuilds the totals from stored per-line figures.
 */
namespace GarviLio.Pro.Core.Calculations;

public static class LineMoneyMath
{
    /// <summary>
    /// Snaps to the nearest multiple of precision, with midpoints rounded away from zero: 10.07 at
    /// 0.05 is 201.4 steps, giving 10.05, and 10.075 is 201.5 steps, giving 10.10. A zero or
    /// negative precision falls back to two decimal places.
    /// </summary>
    public static decimal Round(decimal amount, decimal precision)
    {
        if (precision <= 0)
        {
            return decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
        }

        var step = decimal.Round(amount / precision, 0, MidpointRounding.AwayFromZero) * precision;
        return decimal.Round(step, 6, MidpointRounding.AwayFromZero);
    }

    public static decimal NormalizeDiscountPercent(decimal discountPercent)
    {
        return Math.Min(100, Math.Max(0, discountPercent));
    }

    public static decimal ResolveDiscountAmount(
        string? mode,
        decimal value,
        decimal baseAmount,
        decimal precision)
    {
        // Only an explicit amount mode reads value as money, clamped between zero and the base, so
        // 50 off a base of 30 yields 30. Any other mode, including null or none, is read as a
        // percentage clipped to 0 to 100.
        if (string.Equals(mode, DiscountModes.Amount, StringComparison.OrdinalIgnoreCase))
        {
            return Round(Math.Min(Math.Max(0, value), Math.Max(0, baseAmount)), precision);
        }

        return Round(baseAmount * NormalizeDiscountPercent(value) / 100m, precision);
    }

    public static LineAmounts ComputeLine(
        decimal quantity,
        decimal effectiveUnitPrice,
        decimal discountPercent,
        decimal taxRate,
        bool taxable,
        decimal precision)
    {
        var safeQuantity = quantity < 0 ? 0 : quantity;
        var gross = Round(safeQuantity * effectiveUnitPrice, precision);
        var discount = ResolveDiscountAmount(
            DiscountModes.Percent,
            discountPercent,
            gross,
            precision);
        var preTax = Round(gross - discount, precision);
        // Non-taxable lines and negative rates both give zero tax.
        var effectiveTaxRate = taxable ? Math.Max(0, taxRate) : 0m;
        var tax = Round(preTax * effectiveTaxRate / 100m, precision);

        return new LineAmounts(gross, discount, preTax, tax);
    }

    public static DocumentDiscountResult ComputeDocument(
        IReadOnlyList<DocumentLineInput> lines,
        string? globalDiscountMode,
        decimal globalDiscountValue,
        decimal precision)
    {
        var lineCount = lines.Count;
        var gross = new decimal[lineCount];
        var lineDiscount = new decimal[lineCount];
        var net = new decimal[lineCount];
        var globalShare = new decimal[lineCount];
        var subtotal = 0m;

        for (var index = 0; index < lineCount; index++)
        {
            var line = lines[index];
            var quantity = line.Quantity < 0 ? 0 : line.Quantity;
            // A supplied SerialGrossAmount replaces quantity times price and bypasses the
            // negative-quantity clamp.
            gross[index] = Round(
                line.SerialGrossAmount ?? quantity * line.EffectiveUnitPrice,
                precision);
            lineDiscount[index] = ResolveDiscountAmount(
                line.DiscountMode,
                line.DiscountValue,
                gross[index],
                precision);
            net[index] = Round(gross[index] - lineDiscount[index], precision);
            subtotal += net[index];
        }

        var normalizedGlobalMode = DiscountModes.NormalizeGlobal(globalDiscountMode);
        // The global discount is resolved against the sum of line nets after line discounts, so a
        // 10 percent global on nets of 30 and 70 comes to 10.
        var globalFinal = string.Equals(normalizedGlobalMode, DiscountModes.None, StringComparison.Ordinal)
            ? 0m
            : ResolveDiscountAmount(
                normalizedGlobalMode,
                globalDiscountValue,
                subtotal,
                precision);

        // Allocation runs only when there is a discount to spread and a positive subtotal;
        // otherwise every global share stays zero.
        if (globalFinal > 0 && subtotal > 0)
        {
            // Only lines with a positive net receive a share, and the last such line absorbs the
            // rounding remainder.
            var lastPositiveIndex = -1;
            for (var index = 0; index < lineCount; index++)
            {
                if (net[index] > 0)
                {
                    lastPositiveIndex = index;
                }
            }

            var allocated = 0m;
            for (var index = 0; index < lineCount; index++)
            {
                if (net[index] <= 0)
                {
                    continue;
                }

                if (index == lastPositiveIndex)
                {
                    // The remainder makes the shares add up to globalFinal, so a global of 1 over
                    // three nets of 1 gives 0.33, 0.33 and 0.34.
                    globalShare[index] = globalFinal - allocated;
                }
                else
                {
                    var share = Round(globalFinal * net[index] / subtotal, precision);
                    // Each proportional share is capped at its line's net, so a receiving line's
                    // base cannot drop below zero.
                    if (share > net[index])
                    {
                        share = net[index];
                    }

                    globalShare[index] = share;
                    allocated += share;
                }
            }

            // If the remainder exceeds the last line's net it is capped too, and the allocated
            // total then falls short of globalFinal.
            if (lastPositiveIndex >= 0 && globalShare[lastPositiveIndex] > net[lastPositiveIndex])
            {
                globalShare[lastPositiveIndex] = net[lastPositiveIndex];
            }
        }

        var results = new DocumentLineResult[lineCount];
        var taxableBase = 0m;
        var tax = 0m;
        for (var index = 0; index < lineCount; index++)
        {
            var line = lines[index];
            // Tax is rounded per line on net minus global share and then summed, rather than
            // applied once to the summed base.
            var base_ = Round(net[index] - globalShare[index], precision);
            var taxRate = line.Taxable ? Math.Max(0, line.TaxRate) : 0m;
            var lineTax = Round(base_ * taxRate / 100m, precision);
            results[index] = new DocumentLineResult(
                gross[index],
                lineDiscount[index],
                globalShare[index],
                base_,
                lineTax);
            taxableBase += base_;
            tax += lineTax;
        }

        // The reported global total is the sum of the shares actually allocated, so it reflects
        // any capping.
        var globalShareTotal = 0m;
        for (var index = 0; index < lineCount; index++)
        {
            globalShareTotal += globalShare[index];
        }

        return new DocumentDiscountResult(
            results,
            Round(subtotal, precision),
            Round(globalShareTotal, precision),
            Round(taxableBase, precision),
            Round(tax, precision),
            Round(taxableBase + tax, precision));
    }

    /// <summary>
    /// Recomputes base and tax from stored gross, line discount and global share using the same
    /// per-line formula as ComputeDocument's final pass, without resolving or reallocating
    /// discounts.
    /// </summary>
    public static DocumentStoredTotals SumStoredLines(
        IReadOnlyList<StoredLineInput> lines,
        decimal precision)
    {
        var taxableBase = 0m;
        var tax = 0m;
        foreach (var line in lines)
        {
            var base_ = Round(line.Gross - line.LineDiscount - line.GlobalDiscountShare, precision);
            var rate = line.Taxable ? Math.Max(0, line.TaxRate) : 0m;
            var lineTax = Round(base_ * rate / 100m, precision);
            taxableBase += base_;
            tax += lineTax;
        }

        return new DocumentStoredTotals(
            Round(taxableBase, precision),
            Round(tax, precision),
            Round(taxableBase + tax, precision));
    }
}

/// <summary>
/// Per-line figures as stored, read by SumStoredLines.
/// </summary>
public readonly record struct StoredLineInput(
    decimal Gross,
    decimal LineDiscount,
    decimal GlobalDiscountShare,
    decimal TaxRate,
    bool Taxable);
