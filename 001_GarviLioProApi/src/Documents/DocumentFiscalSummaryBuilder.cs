/*
 * Turns document lines into totals: subtotal before tax, tax, grand total, and a per-rate
 * breakdown ordered by ascending rate. FromStoredLines adds the stored amounts as they are. Build
 * passes each line and each total through DocumentCalculationService.RoundMoney with the given
 * policy. An empty collection gives zero totals and an empty breakdown.
 */
using GarviLio.Pro.Api.Shared;

namespace GarviLio.Pro.Api.Documents;

public static class DocumentFiscalSummaryBuilder
{
    public static DocumentFiscalSummary FromStoredLines(
        IReadOnlyCollection<DocumentFiscalLine> lines)
    {
        // No rounding happens here: the line amounts are summed exactly as stored.
        var subtotalHt = lines.Sum(x => x.LineHt);
        var taxAmount = lines.Sum(x => x.LineTax);
        return new DocumentFiscalSummary(
            subtotalHt,
            taxAmount,
            subtotalHt + taxAmount,
            lines.GroupBy(x => x.TaxRate).OrderBy(x => x.Key)
                .Select(x => new DocumentTaxBreakdownEntry(x.Key, x.Sum(l => l.LineHt), x.Sum(l => l.LineTax)))
                .ToArray());
    }

    public static DocumentFiscalSummary Build(
        IReadOnlyCollection<DocumentFiscalLine> lines,
        FiscalCalculationPolicy policy)
    {
        decimal subtotalRaw = 0m;
        decimal taxRaw = 0m;
        var byRate = new SortedDictionary<decimal, (decimal Base, decimal Tax)>();
        foreach (var line in lines)
        {
            // Each line is rounded before it is added, so the subtotal is a sum of rounded amounts
            // and can differ from rounding the raw sum.
            var rounded = DocumentCalculationService.RoundMoney(line.LineHt, policy);
            var roundedTax = DocumentCalculationService.RoundMoney(line.LineTax, policy);
            subtotalRaw += rounded;
            taxRaw += roundedTax;
            var rate = line.TaxRate;
            // Lines with the same TaxRate share one entry. SortedDictionary keeps the rates
            // ascending, so rates 19 and 9 come out as 9, then 19.
            var current = byRate.TryGetValue(rate, out var value) ? value : (0m, 0m);
            byRate[rate] = (current.Item1 + rounded, current.Item2 + roundedTax);
        }
        var entries = byRate
            .Select(x => new DocumentTaxBreakdownEntry(
                x.Key,
                DocumentCalculationService.RoundMoney(x.Value.Base, policy),
                DocumentCalculationService.RoundMoney(x.Value.Tax, policy)))
            .ToArray();
        // The accumulated sums are rounded once more, and the grand total is rounded again from
        // the already rounded subtotal and tax.
        var subtotal = DocumentCalculationService.RoundMoney(subtotalRaw, policy);
        var tax = DocumentCalculationService.RoundMoney(taxRaw, policy);
        return new DocumentFiscalSummary(
            subtotal,
            tax,
            DocumentCalculationService.RoundMoney(subtotal + tax, policy),
            entries);
    }
}
