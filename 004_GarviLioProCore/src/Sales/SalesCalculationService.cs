/*
 * Computes the editor totals for a sales document and writes each line's amounts back onto its
 * row. Search rows are dropped, and each remaining line is turned into a DocumentLineInput with
 * its resolved discount and effective unit price. The set is then priced by LineMoneyMath together
 * with the global discount and rounding. Paid and balance amounts follow from the payment status,
 * and proformas carry neither.
 */
using GarviLio.Pro.Core.Calculations;
using GarviLio.Pro.Core.Payments;

namespace GarviLio.Pro.Core.Sales;

public static class SalesCalculationService
{
    public static SalesEditorTotals Recalculate(
        IReadOnlyCollection<SalesEditorLine> lines,
        SalesDocumentType documentType,
        string paymentStatus,
        decimal enteredPaidAmount,
        decimal roundingPrecision = 0.01m,
        string globalDiscountMode = "none",
        decimal globalDiscountValue = 0m)
    {
        var editorLines = lines.Where(static l => !l.IsSearchRow).ToList();
        // Tax applies only to sales and credit notes; every other type is priced untaxed.
        var taxable = documentType is SalesDocumentType.Sale or SalesDocumentType.CreditNote;
        var computed = LineMoneyMath.ComputeDocument(
            editorLines.Select(l =>
            {
                var (mode, value) = ResolveLineDiscount(l);
                return new DocumentLineInput(
                    l.Quantity,
                    EffectiveUnitPrice(l),
                    mode,
                    value,
                    l.TaxRate,
                    taxable,
                    l.IsSerialTracked
                        ? SerialLineAmounts.SumPrices(l.SerialUnits.Select(s => s.ActualSalePrice))
                        : null);
            }).ToList(),
            globalDiscountMode,
            globalDiscountValue,
            roundingPrecision);
        // The computed lines are read by index, so they must match editorLines in count and order.
        for (var i = 0; i < editorLines.Count; i++)
        {
            var row = computed.Lines[i];
            // The line's gross amount adds its global-discount share to its net, and its total
            // adds tax to that gross.
            var grossLine = row.Net + row.GlobalDiscountShare;
            editorLines[i].ApplyComputedAmounts(grossLine, row.Tax, grossLine + row.Tax);
        }
        var total = computed.Total;
        var paid = documentType == SalesDocumentType.Proforma
            ? 0m
            : NormalizePaidAmount(paymentStatus, enteredPaidAmount, total);
        return new SalesEditorTotals(
            computed.SubtotalBeforeGlobalDiscount,
            computed.TaxAmount,
            total,
            paid,
            documentType == SalesDocumentType.Proforma ? 0m : Math.Max(0m, total - paid),
            editorLines.Count,
            computed.GlobalDiscountAmount);
    }

    /// <summary>
    /// Status "pending" with nothing paid is passed only because the total does not depend on
    /// payment.
    /// </summary>
    public static decimal CalculateTotal(IReadOnlyCollection<SalesEditorLine> lines, SalesDocumentType documentType, decimal roundingPrecision = 0.01m, string globalDiscountMode = "none", decimal globalDiscountValue = 0m)
        => Recalculate(lines, documentType, "pending", 0m, roundingPrecision, globalDiscountMode, globalDiscountValue).Total;

    private static (string Mode, decimal Value) ResolveLineDiscount(SalesEditorLine line)
    {
        var mode = DiscountModes.NormalizeLine(line.DiscountMode);
        // Negative discount values are raised to zero. In percent mode, a zero value falls back to
        // DiscountPercent, so a value of 0 with a percent of 10 gives 10.
        var value = Math.Max(0m, line.DiscountValue);
        if (mode == "percent" && value == 0 && line.DiscountPercent > 0)
        {
            value = line.DiscountPercent;
        }
        return (mode, value);
    }

    /// <summary>
    /// "pending" gives 0 and "paid" gives the full total. Any other status rounds the entered
    /// amount and clamps it to 0..total, so entered 120 against a total of 100 gives 100, and -5
    /// gives 0.
    /// </summary>
    public static decimal NormalizePaidAmount(string paymentStatus, decimal enteredPaidAmount, decimal total)
    {
        if (paymentStatus == "pending")
        {
            return 0m;
        }
        if (paymentStatus == "paid")
        {
            return total;
        }
        return Math.Min(
            Math.Max(0m, PaymentAmounts.Round(enteredPaidAmount)),
            total);
    }

    private static decimal EffectiveUnitPrice(SalesEditorLine line)
    {
        // A serial-tracked line with units is priced at the average of its units' actual sale
        // prices. Otherwise a negative unit price counts as 0.
        if (line.IsSerialTracked && line.SerialUnits.Count > 0)
        {
            return SerialLineAmounts.AveragePrices(
                line.SerialUnits.Select(x => x.ActualSalePrice));
        }
        return line.UnitPrice < 0 ? 0m : line.UnitPrice;
    }
}
