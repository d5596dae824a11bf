/*
 * Turns purchase draft lines into a document subtotal, tax and total by mapping each line to a
 * DocumentLineInput and passing them all to LineMoneyMath.ComputeDocument. Lines with serial units
 * take their cost from those units instead of the line's own unit cost.
 */
using GarviLio.Pro.Api.Shared;
using GarviLio.Pro.Core.Calculations;

namespace GarviLio.Pro.Api.Documents;

public sealed record DocumentTotals(decimal Subtotal, decimal TaxAmount, decimal Total);

public static class DocumentCalculationService
{
    /// <summary>
    /// Uses the default fiscal policy and no global discount.
    /// </summary>
    public static DocumentTotals CalculatePurchase(string documentTypeCode, IReadOnlyCollection<PurchaseDraftLineRequest> lines)
        => CalculatePurchase(documentTypeCode, lines, FiscalCalculationPolicy.Default);

    public static DocumentTotals CalculatePurchase(
        string documentTypeCode,
        IReadOnlyCollection<PurchaseDraftLineRequest> lines,
        FiscalCalculationPolicy policy,
        string globalDiscountMode = "none",
        decimal globalDiscountValue = 0m)
    {
        var inputs = lines.Select(line =>
        {
            var lineMode = DiscountModes.NormalizeLine(line.DiscountMode);
            // In percent mode a zero DiscountValue falls back to DiscountPercent, so a value of 0
            // with a percent of 10 applies 10.
            var effectiveDiscount = lineMode == "percent" && line.DiscountValue == 0m
                ? line.DiscountPercent
                : line.DiscountValue;
            // The flag passed here is true only for the purchase_invoice type code.
            return new DocumentLineInput(
                line.Quantity,
                EffectivePurchaseUnitCost(line),
                lineMode,
                effectiveDiscount,
                line.TaxRate,
                documentTypeCode == "purchase_invoice",
                SerialGrossAmount(line));
        }).ToArray();
        // The rounding precision comes from the policy; the global discount mode and value are
        // passed through unchanged.
        var result = LineMoneyMath.ComputeDocument(inputs, globalDiscountMode, globalDiscountValue, policy.RoundingPrecision);
        return new DocumentTotals(result.Subtotal, result.TaxAmount, result.Total);
    }

    /// <summary>
    /// Missing serial units are treated as an empty price list.
    /// </summary>
    public static decimal? SerialGrossAmount(PurchaseDraftLineRequest line)
        => SerialLineAmounts.SumPrices(line.SerialUnits?.Select(s => s.PurchasePrice) ?? Array.Empty<decimal>());

    public static decimal RoundMoney(decimal amount)
        => MoneyRounder.RoundDefault(amount);

    public static decimal RoundMoney(decimal amount, FiscalCalculationPolicy policy)
        => MoneyRounder.Round(amount, policy);

    public static decimal EffectivePurchaseUnitCost(PurchaseDraftLineRequest line)
    {
        // With serial units, the average of their purchase prices replaces UnitCost; otherwise
        // UnitCost is floored at zero, so -3 becomes 0.
        if (line.SerialUnits is { Count: > 0 })
        {
            return SerialLineAmounts.AveragePrices(line.SerialUnits.Select(x => x.PurchasePrice));
        }

        return Math.Max(0m, line.UnitCost);
    }

    public static decimal EffectivePurchaseSalePrice(PurchaseDraftLineRequest line)
    {
        // Follows the same rule as EffectivePurchaseUnitCost, using planned sale prices and
        // SalePrice.
        if (line.SerialUnits is { Count: > 0 })
        {
            return SerialLineAmounts.AveragePrices(line.SerialUnits.Select(x => x.PlannedSalePrice));
        }

        return Math.Max(0m, line.SalePrice);
    }
}
