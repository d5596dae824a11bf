/*
 * Runs the calculation, carton, reversal, number-parsing and scanner helpers on fixed literal
 * inputs and checks exact results, with no host or database. Most facts call a static helper
 * directly and compare decimals to the cent. The scanner fact uses one buffer across both halves
 * and hand-made timestamps, so its timing decisions are the same on every run.
 */
using GarviLio.Pro.Core.Calculations;
using GarviLio.Pro.Core.Shared;

namespace GarviLio.Pro.Tests;

public class CoreCalculationTests
{
    [Fact]
    public void Rounding_snaps_to_the_document_step_or_to_cents()
    {
        // With a 0.05 step, 10.03 goes up to 10.05. With step 0 the value goes to cents, and the
        // midpoint 2.345 is expected to go up to 2.35, not down to 2.34.
        Assert.Equal(10.05m, LineMoneyMath.Round(10.03m, 0.05m));
        Assert.Equal(2.35m, LineMoneyMath.Round(2.345m, 0m));
        // A 0.05 step is accepted, while 0.001 (finer than a cent) and 2 are both expected to be
        // refused.
        Assert.True(DocumentPrecision.IsSupportedIncrement(0.05m));
        Assert.False(DocumentPrecision.IsSupportedIncrement(0.001m));
        Assert.False(DocumentPrecision.IsSupportedIncrement(2m));
        // A quantity of 1.0005, with a fourth decimal place, makes the line not exact.
        Assert.False(DocumentPrecision.IsLineExact(1.0005m, 1m, 19m, 0m, 0m));
    }

    [Fact]
    public void Line_discount_is_clamped_and_negative_quantity_counts_as_zero()
    {
        // Worked line: 2 × 100 = 200 gross, 10% discount = 20, net 180, 19% of 180 = 34.2 tax.
        Assert.Equal(new LineAmounts(200m, 20m, 180m, 34.2m), LineMoneyMath.ComputeLine(2m, 100m, 10m, 19m, true, 0.01m));
        // A quantity of -3 is treated as zero, so every amount comes out zero rather than
        // negative.
        Assert.Equal(new LineAmounts(0m, 0m, 0m, 0m), LineMoneyMath.ComputeLine(-3m, 100m, 10m, 19m, true, 0.01m));
        // Both calls cap the resolved discount at the 50 base, whether the mode is "AMOUNT" with
        // 80 or an unrecognised mode with 150.
        Assert.Equal(50m, LineMoneyMath.ResolveDiscountAmount("AMOUNT", 80m, 50m, 0.01m));
        Assert.Equal(50m, LineMoneyMath.ResolveDiscountAmount("unknown", 150m, 50m, 0.01m));
    }

    [Fact]
    public void Global_discount_is_shared_in_proportion_and_the_last_line_takes_the_remainder()
    {
        // Three identical lines of 1 × 10, no line discount, 10% tax, flag true: 30 gross before
        // the global discount.
        var lines = Enumerable.Range(0, 3).Select(_ => new DocumentLineInput(1m, 10m, DiscountModes.Percent, 0m, 10m, true)).ToArray();
        var result = LineMoneyMath.ComputeDocument(lines, DiscountModes.Amount, 10m, 0.01m);
        Assert.Equal([3.33m, 3.33m, 3.34m], result.Lines.Select(l => l.GlobalDiscountShare));
        // The subtotal is 30 − 10 = 20. The line nets are 6.67, 6.67 and 6.66, and each tax rounds
        // to 0.67.
        Assert.Equal(20m, result.Subtotal);
        // Tax is summed from rounded line taxes: 0.67 + 0.67 + 0.67.
        Assert.Equal(2.01m, result.TaxAmount);
        Assert.Equal(22.01m, result.Total);

        // An unknown global mode means no global discount, while a line's untaxed flag drops its tax.
        var untaxed = LineMoneyMath.ComputeDocument([new DocumentLineInput(2m, 5m, "amount", 1m, 19m, false)], "bogus", 5m, 0.01m);
        Assert.Equal(0m, untaxed.GlobalDiscountAmount);
        // The lower-case "amount" mode still applies the line discount: 2 × 5 = 10 − 1 = 9. With
        // the false flag, no tax is added.
        Assert.Equal(9m, untaxed.Total);
    }

    [Fact]
    public void Cartons_must_multiply_exactly_to_the_quantity()
    {
        // 2 cartons × 12 per carton = 24. A missing per-carton count gives null, not zero.
        Assert.Equal(24m, CartonMath.DerivedQuantity(2m, 12m));
        Assert.Null(CartonMath.DerivedQuantity(2m, null));
        // Leaving both carton fields empty is consistent. Giving only one is not, and 2 × 12 = 24
        // can't match 25.
        Assert.True(CartonMath.IsConsistent(24m, null, null));
        Assert.True(CartonMath.IsConsistent(24m, 2m, 12m));
        Assert.False(CartonMath.IsConsistent(24m, 2m, null));
        Assert.False(CartonMath.IsConsistent(25m, 2m, 12m));
    }

    [Fact]
    public void Partial_returns_never_drift_from_the_source_totals()
    {
        // The source line's budget is net 10 and tax 1.9 for a quantity of 3. Each call returns
        // one unit, given the units already returned and the shares already taken.
        var budget = new QuantityReversalShare(0m, 0m, 10m, 1.9m);
        var first = QuantityReversalAllocation.Allocate(3m, 0m, 1m, budget, new(0m, 0m, 0m, 0m));
        // The first share is passed unchanged as the taken total, because it is the only earlier
        // return.
        var second = QuantityReversalAllocation.Allocate(3m, 1m, 1m, budget, first);
        var taken = new QuantityReversalShare(0m, 0m, first.Net + second.Net, first.Tax + second.Tax);
        var last = QuantityReversalAllocation.Allocate(3m, 2m, 1m, budget, taken);
        // The net shares 3.33, 3.34 and 3.33 add back to exactly 10, and the tax shares add back
        // to exactly 1.9.
        Assert.Equal([3.33m, 3.34m, 3.33m], new[] { first.Net, second.Net, last.Net });
        Assert.Equal(1.9m, first.Tax + second.Tax + last.Tax);

        // Returning 2 units when 2 of 3 are already returned would exceed the quantity, so the
        // call throws.
        var refused = Assert.Throws<InvalidOperationException>(() => QuantityReversalAllocation.Allocate(3m, 2m, 2m, budget, taken));
        Assert.Equal("credit_note_allocation_requires_review", refused.Message);
        // A previous share that earlier returns could not have produced marks the history inconsistent.
        Assert.Throws<InvalidOperationException>(() => QuantityReversalAllocation.Allocate(3m, 1m, 1m, budget, new(0m, 0m, 3m, 0.63m)));
    }

    [Fact]
    public void Serial_reversal_splits_to_the_cent_with_leftovers_to_the_largest_fraction()
    {
        // Three equal weights split a discount of 1. Each gets 0.333…, and the spare cent lands on
        // key 1, although key 1 is listed second.
        var shares = SerialReversalAllocation.Build([new(3, 10m), new(1, 10m), new(2, 10m)], 30m, 1m, 0m, 0m, false, 0.01m);
        Assert.Equal([0.34m, 0.33m, 0.33m], new[] { shares[1].LineDiscount, shares[2].LineDiscount, shares[3].LineDiscount });
        // The nets add to 30 − 1 = 29.
        Assert.Equal(29m, shares.Values.Sum(s => s.Net));

        // Key 1 has weight 0 and so gets a net of 0. Key 2 takes all 30, and 19% of 30 = 5.7 tax.
        var weighted = SerialReversalAllocation.Build([new(1, 0m), new(2, 30m)], 30m, 0m, 0m, 19m, true, 0.01m);
        Assert.Equal(0m, weighted[1].Net);
        Assert.Equal(5.7m, weighted[2].Tax);
    }

    [Fact]
    public void Typed_numbers_parse_in_display_or_invariant_form()
    {
        // Spaces group thousands and the comma marks decimals.
        Assert.True(UiNumberParser.TryReadDecimal("1 234,50", out var grouped));
        Assert.Equal(1234.5m, grouped);
        // Commas group thousands and the dot marks decimals. Both forms give 1234.5.
        Assert.True(UiNumberParser.TryReadDecimal("1,234.5", out var dotted));
        Assert.Equal(1234.5m, dotted);
        // A lone comma with no grouping is read as the decimal separator.
        Assert.True(UiNumberParser.TryReadDecimal("12,5", out var comma));
        Assert.Equal(12.5m, comma);
        // The non-negative variant refuses "-3", and whitespace alone never parses.
        Assert.False(UiNumberParser.TryReadNonNegativeDecimal("-3", out _));
        Assert.False(UiNumberParser.TryReadDecimal("  ", out _));
    }

    [Fact]
    public void Scanner_input_is_told_from_typing_by_its_timing()
    {
        var buffer = new BarcodeScanBuffer();
        var at = new DateTime(2026, 1, 1, 12, 0, 0);
        // The first character can't be timed against anything yet, so it reaches the field.
        Assert.Equal(ScanCharAction.PassThrough, buffer.Push('6', at));
        // A second character 10 ms later marks scanner input. It is swallowed, and the first
        // character, which already went through, must be undone.
        Assert.Equal(ScanCharAction.SwallowAndUndoStray, buffer.Push('1', at.AddMilliseconds(10)));
        Assert.Equal(ScanCharAction.Swallow, buffer.Push('3', at.AddMilliseconds(20)));
        Assert.Equal(ScanCharAction.Swallow, buffer.Push('0', at.AddMilliseconds(30)));
        // Taken 70 ms after the last character, the four swallowed characters come back as one
        // code.
        Assert.True(buffer.TryTake(at.AddMilliseconds(100), out var code));
        Assert.Equal("6130", code);

        // Slow typing, a late Enter and a short code are refused.
        Assert.Equal(ScanCharAction.PassThrough, buffer.Push('a', at.AddSeconds(1)));
        // Characters one second apart count as typing and pass through, so nothing can be taken.
        Assert.Equal(ScanCharAction.PassThrough, buffer.Push('b', at.AddSeconds(2)));
        Assert.False(buffer.TryTake(at.AddSeconds(2).AddMilliseconds(10), out _));
        buffer.Push('1', at.AddSeconds(3)); buffer.Push('2', at.AddSeconds(3).AddMilliseconds(10));
        buffer.Push('3', at.AddSeconds(3).AddMilliseconds(20)); buffer.Push('4', at.AddSeconds(3).AddMilliseconds(30));
        // Four fast characters are buffered, but a take almost a second after the last one is
        // refused. The out value is then the empty string, not null.
        Assert.False(buffer.TryTake(at.AddSeconds(4), out var late));
        Assert.Equal("", late);
    }
}
