/*
 * Normalizes a product type string to one of two lowercase values. For services, it replaces any
 * requested inventory and purchasing capabilities with a fixed set that turns everything off;
 * goods keep their requested capabilities unchanged.
 */
namespace GarviLio.Pro.Core.Products;

/// <summary>Product type rules.</summary>
public static class ProductTypeRules
{
    public const string Goods = "goods";
    public const string Service = "service";

    public static bool IsService(string? productType) =>
        string.Equals(productType?.Trim(), Service, StringComparison.OrdinalIgnoreCase);

    public static string NormalizeType(string? productType)
    {
        // Null, empty or whitespace input defaults to goods; anything else is trimmed and
        // lowercased, so "  Service " becomes "service" and is accepted, while "kit" throws.
        var normalized = string.IsNullOrWhiteSpace(productType) ? Goods : productType.Trim().ToLowerInvariant();
        return normalized switch
        {
            Goods or Service => normalized,
            _ => throw new InvalidOperationException("invalid_product_type")
        };
    }

    /// <summary>Services never track inventory and cannot be purchased.</summary>
    public static ProductCapabilities Apply(string? productType, ProductCapabilities requested) =>
        IsService(productType)
            ? new ProductCapabilities(false, false, "none", false, 0m, 0m, 0m)
            : requested;
}

/// <summary>Inventory and procurement capabilities for a sellable product.</summary>
public readonly record struct ProductCapabilities(
    bool TrackInventory,
    bool TrackByLot,
    string TrackingMode,
    bool CanBePurchased,
    decimal PurchasePrice,
    decimal MinimumStock,
    decimal ReorderPoint);
