/*
 * Recomputes the money totals of a purchase editor from its lines and writes each line's computed
 * amounts back onto it. Search rows are dropped, and each remaining line is turned into a
 * DocumentLineInput with its discount and unit cost resolved. The list goes to
 * LineMoneyMath.ComputeDocument together with the global discount and the rounding step. The
 * per-line results are then copied back by position, and the paid and remaining amounts are
 * derived from the document total and the payment status.
 */
using GarviLio.Pro.Core.Calculations;
using GarviLio.Pro.Core.Payments;

namespace GarviLio.Pro.Core.Purchases;

public static class PurchaseCalculationService
{
    public static PurchaseEditorTotals Recalculate(
        IReadOnlyCollection<PurchaseEditorLine> lines,
        PurchaseDocumentType documentType,
        string paymentStatus,
        decimal enteredPaidAmount,
        decimal roundingPrecision = 0.01m,
        string globalDiscountMode = "none",
        decimal globalDiscountValue = 0m)
    {
        var materialLines = lines.Where(l => !l.IsSearchRow).ToList();
        // Tax is applied only to invoices; for other document types every line is passed as
        // non-taxable.
        var taxable = documentType == PurchaseDocumentType.Invoice;
        var summary = LineMoneyMath.ComputeDocument(
            materialLines.Select(l =>
            {
                var (lineDiscountMode, lineDiscountValue) = ResolveLineDiscount(l);
                var effectiveUnitCost = EffectiveUnitCost(l);
                return new DocumentLineInput(
                    l.Quantity,
                    effectiveUnitCost,
                    lineDiscountMode,
                    lineDiscountValue,
                    l.TaxRate,
                    taxable,
                    l.IsSerialTracked ? SerialLineAmounts.SumPrices(l.SerialUnits.Select(s => s.PurchasePrice)) : null);
            }).ToList(),
            globalDiscountMode,
            globalDiscountValue,
            roundingPrecision);

        // This relies on summary.Lines being in the same order as materialLines, because results
        // are matched to lines by index only.
        for (var i = 0; i < materialLines.Count; i++)
        {
            var result = summary.Lines[i];
            // The subtotal stored on the line adds the line's share of the global discount to its
            // net, as the summary reports that share.
            var lineNet = result.Net + result.GlobalDiscountShare;
            materialLines[i].ApplyComputedAmounts(lineNet, result.Tax, lineNet + result.Tax);
        }

        var total = summary.Total;
        var paid = NormalizePaidAmount(documentType, paymentStatus, enteredPaidAmount, total);
        paid = Math.Min(paid, total);

        return new PurchaseEditorTotals(
            summary.SubtotalBeforeGlobalDiscount,
            summary.TaxAmount,
            total,
            paid,
            Math.Max(0, total - paid),
            materialLines.Count,
            summary.GlobalDiscountAmount);
    }

    /// <summary>
    /// Passes the "pending" status so the paid amount is zero and only Total is read, but the lines
    /// still receive their computed amounts as a side effect.
    /// </summary>
    public static decimal CalculateTotal(
        IReadOnlyCollection<PurchaseEditorLine> lines,
        PurchaseDocumentType documentType,
        decimal roundingPrecision = 0.01m,
        string globalDiscountMode = "none",
        decimal globalDiscountValue = 0m)
        => Recalculate(lines, documentType, "pending", 0m, roundingPrecision, globalDiscountMode, globalDiscountValue).Total;

    private static (string Mode, decimal Value) ResolveLineDiscount(PurchaseEditorLine line)
    {
        var mode = DiscountModes.NormalizeLine(line.DiscountMode);
        var value = Math.Max(0, line.DiscountValue);
        // If percent mode has no positive value, the older DiscountPercent is used; for example, a
        // value of 0 with DiscountPercent 10 gives a 10 percent discount, and a negative value is
        // first clamped to 0.
        if (mode == "percent" && value <= 0 && line.DiscountPercent > 0)
        {
            value = line.DiscountPercent;
        }

        return (mode, value);
    }

    public static decimal NormalizePaidAmount(
        PurchaseDocumentType documentType,
        string paymentStatus,
        decimal enteredPaidAmount,
        decimal total)
    {
        if (documentType == PurchaseDocumentType.Order || paymentStatus == "pending")
        {
            return 0m;
        }

        if (paymentStatus == "paid")
        {
            return total;
        }

        // A partial payment is rounded, floored at 0 and capped at the total; with a total of 120,
        // an entry of -5 gives 0 and an entry of 150 gives 120.
        return Math.Min(Math.Max(0, PaymentAmounts.Round(enteredPaidAmount)), total);
    }

    private static decimal EffectiveUnitCost(PurchaseEditorLine line)
    {
        // A serial line that has units costs the average of their purchase prices; otherwise a
        // negative UnitCost counts as 0.
        if (line.IsSerialTracked && line.SerialUnits.Count > 0)
        {
            return SerialLineAmounts.AveragePrices(line.SerialUnits.Select(x => x.PurchasePrice));
        }

        return line.UnitCost >= 0 ? line.UnitCost : 0m;
    }
}
