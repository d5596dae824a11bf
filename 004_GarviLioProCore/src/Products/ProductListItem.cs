/*
 * Immutable record for one product row in a listing, holding catalog fields, prices, stock
 * quantities, tracking flags and timestamps.
 */
namespace GarviLio.Pro.Core.Products;

public sealed record ProductListItem(
    long Id,
    string Sku,
    string? PrimaryBarcode,
    int BarcodeCount,
    string Name,
    string? Description,
    string ProductType,
    string? Category,
    string? Brand,
    string LifecycleState,
    string UnitCode,
    decimal PurchasePrice,
    decimal SalePrice,
    decimal TaxRate,
    decimal MinimumStock,
    decimal ReorderPoint,
    decimal QuantityOnHand,
    decimal QuantityAvailable,
    int AvailableSerialCount,
    bool TrackInventory,
    bool TrackByLot,
    string TrackingMode,
    bool CanBeSold,
    bool CanBePurchased,
    bool IsActive,
    string? LegacyId,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    decimal? LastUnitsPerCarton = null)
{
    /// <summary>
    /// Only true when inventory is tracked and available quantity is zero or below, so an untracked
    /// product with -5 available returns false.
    /// </summary>
    public bool IsOutOfStock => TrackInventory && QuantityAvailable <= 0m;
}
