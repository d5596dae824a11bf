/*
 * Relates a quantity to a carton count and units per carton, either deriving their product or
 * checking that a stated quantity matches it.
 */
namespace GarviLio.Pro.Core.Calculations;

public static class CartonMath
{
    public static decimal? DerivedQuantity(decimal? cartonsCount, decimal? unitsPerCarton)
    {
        return cartonsCount.HasValue && unitsPerCarton.HasValue
            ? cartonsCount.Value * unitsPerCarton.Value
            : null;
    }

    public static bool IsConsistent(decimal quantity, decimal? cartonsCount, decimal? unitsPerCarton)
    {
        // With neither carton field set there is nothing to check, but setting only one is
        // inconsistent: 3 cartons with no units per carton fails.
        if (!cartonsCount.HasValue && !unitsPerCarton.HasValue)
        {
            return true;
        }

        return cartonsCount.HasValue
            && unitsPerCarton.HasValue
            && cartonsCount.Value * unitsPerCarton.Value == quantity;
    }
}
