/*
 * Carries the precision used for money rounding; Default sets 0.01.
 */
namespace GarviLio.Pro.Api.Documents;

public sealed record FiscalCalculationPolicy(decimal RoundingPrecision)
{
    public static FiscalCalculationPolicy Default { get; } = new(0.01m);
}
