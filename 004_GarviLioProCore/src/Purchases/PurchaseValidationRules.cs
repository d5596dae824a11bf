/*
 * Static checks for purchase input. Payment status and serial condition are matched against fixed
 * lowercase sets, and constants set 100 as the limit for discount and tax rates. A paid amount is
 * tested against its status and the total after PaymentAmounts rounding.
 */
using GarviLio.Pro.Core.Payments;

namespace GarviLio.Pro.Core.Purchases;

public static class PurchaseValidationRules
{
   public static readonly IReadOnlyCollection<string> ValidPaymentStatuses =
        ["paid", "partial", "pending"];

    public static readonly IReadOnlyCollection<string> ValidSerialConditions =
        ["new", "good", "average", "damaged", "refurbished", "unknown"];

    public const decimal MaxDiscountPercent = 100m;
    public const decimal MaxTaxRate = 100m;

    /// <summary>
    /// Trims and lowercases before the lookup, so " Paid " passes, while null or blank fails.
    /// </summary>
    public static bool IsValidPaymentStatus(string status)
        => !string.IsNullOrWhiteSpace(status)
            && ValidPaymentStatuses.Contains(status.Trim().ToLowerInvariant());

    public static bool IsValidSerialCondition(string condition)
    {
        // A missing condition counts as valid, unlike a missing payment status.
        if (string.IsNullOrWhiteSpace(condition))
        {
            return true;
        }

        return ValidSerialConditions.Contains(condition.Trim().ToLowerInvariant());
    }

    public static bool IsPaymentAmountCoherent(
        string paymentStatus,
        decimal paidAmount,
        decimal total,
        decimal roundingPrecision = 0.01m)
    {
        if (paidAmount < 0m)
        {
            return false;
        }

        var normalizedPaid = PaymentAmounts.Round(paidAmount);
        // Status is matched exactly here, with no trimming or lowercasing, and any other value
        // returns false.
        return paymentStatus switch
        {
            "pending" => normalizedPaid == 0m,
            "partial" => normalizedPaid > 0m && normalizedPaid < total,
            "paid" => normalizedPaid == PaymentAmounts.Round(total),
            _ => false,
        };
    }
}
