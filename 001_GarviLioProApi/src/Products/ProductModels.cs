/*
 * Plain data shapes for products: one listing row with stock and barcode summaries, one barcode
 * entry, and the values a save submits together with its barcodes.
 */
namespace GarviLio.Pro.Api.Products;

public class ProductListItem
{
    public long Id { get; set; }
    /// <summary>
    /// Non-nullable strings start as an empty string, so an instance never holds null for them
    /// unless it is assigned explicitly.
    /// </summary>
    public string Sku { get; set; } = "";
    public string Name { get; set; } = "";
    public string? PrimaryBarcode { get; set; }
    public int BarcodeCount { get; set; }
    public string? Description { get; set; }
    public string ProductType { get; set; } = "";
    public string LifecycleState { get; set; } = "";
    public string? Category { get; set; }
    public string? Brand { get; set; }
    public string UnitCode { get; set; } = "";
    public decimal PurchasePrice { get; set; }
    public decimal SalePrice { get; set; }
    public decimal TaxRate { get; set; }
    public decimal MinimumStock { get; set; }
    public decimal ReorderPoint { get; set; }
    public decimal QuantityOnHand { get; set; }
    public decimal QuantityAvailable { get; set; }
    public int AvailableSerialCount { get; set; }
    /// <summary>
    /// Unlike the other string defaults, TrackingMode starts as "none" rather than empty.
    /// </summary>
    public string TrackingMode { get; set; } = "none";
    public bool TrackInventory { get; set; }
    public bool TrackByLot { get; set; }
    public bool CanBeSold { get; set; }
    public bool CanBePurchased { get; set; }
    public bool IsActive { get; set; }
    public string? LegacyId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public decimal? LastUnitsPerCarton { get; set; }
}

public class ProductBarcodeItem
{
    public long Id { get; set; }
    public string Barcode { get; set; } = "";
    public string? Label { get; set; }
    public bool IsPrimary { get; set; }
}

/// <summary>
/// TrackingMode is the only optional parameter, so a caller may omit it and receive null. The other
/// nullable strings must be passed explicitly, even if only as null.
/// </summary>
public sealed record ProductSaveRequest(
    string Name,
    string? Description,
    string? ProductType,
    string? Category,
    string? Brand,
    string? LifecycleState,
    string? UnitCode,
    decimal PurchasePrice,
    decimal SalePrice,
    decimal TaxRate,
    decimal MinimumStock,
    decimal ReorderPoint,
    bool TrackInventory,
    bool TrackByLot,
    bool CanBeSold,
    bool CanBePurchased,
    bool IsActive,
    IReadOnlyCollection<ProductBarcodeSaveRequest> Barcodes,
    string? TrackingMode = null);
