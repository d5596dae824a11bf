/*
 * Rounds money amounts by delegating to LineMoneyMath.Round, using an explicit precision or one
 * taken from a FiscalCalculationPolicy.
 */
using GarviLio.Pro.Api.Documents;
using GarviLio.Pro.Core.Calculations;

namespace GarviLio.Pro.Api.Shared;

internal static class MoneyRounder
{
    public static decimal Round(decimal amount, decimal precision) => LineMoneyMath.Round(amount, precision);

    public static decimal Round(decimal amount, FiscalCalculationPolicy policy) => Round(amount, policy.RoundingPrecision);

    /// <summary>
    /// Uses the RoundingPrecision of FiscalCalculationPolicy.Default.
    /// </summary>
    public static decimal RoundDefault(decimal amount) => Round(amount, FiscalCalculationPolicy.Default);
}
