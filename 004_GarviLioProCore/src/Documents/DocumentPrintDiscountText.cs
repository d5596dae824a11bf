/*
 * Builds the discount text for printed documents: a per-line discount shown as an amount with
 * currency or as a percentage, and a label for the global discount.
 */
using GarviLio.Pro.Core.Shared;

namespace GarviLio.Pro.Core.Documents;

public static class DocumentPrintDiscountText
{
    public static string Line(string? mode, decimal? value, decimal legacyPercent, string currency)
    {
        // A present value wins even when it is zero, so value 0 with legacyPercent 10 prints
        // nothing.
        var discount = value ?? legacyPercent;
        if (discount <= 0)
            return "";
        return mode == "amount"
            ? UiDisplayFormat.Amount(discount) + " " + currency
            : Percent(discount);
    }

    public static string GlobalLabel(string label, string? mode, decimal? value, string currency) =>
        mode == "percent" && value is > 0
            ? $"{label} ({Percent(value.Value)})"
            : mode == "amount" ? $"{label} ({currency})" : label;

    private static string Percent(decimal value) =>
        $"{value.ToString("0.##", UiDisplayFormat.Culture)}%";
}
