using GarviLio.Pro.Core.Purchases;
using GarviLio.Pro.Core.Sales;

namespace DorleRa;

/// <summary>
/// A line is packed by carton when both its carton count and its units per carton are set.
/// </summary>
internal static class CartonPacking
{
    extension(PurchaseEditorLine line)
    {
        public bool HasCarton => line.CartonsCount is not null && line.UnitsPerCarton is not null;
    }

    extension(SalesEditorLine line)
    {
        public bool HasCarton => line.CartonsCount is not null && line.UnitsPerCarton is not null;
    }
}
