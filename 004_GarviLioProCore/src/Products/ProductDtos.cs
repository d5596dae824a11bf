namespace GarviLio.Pro.Core.Products;

/// <summary>
/// Each filter is null by default, and a null filter narrows nothing.
/// </summary>
public sealed record ProductProductOptionsQuery(
    string? ProductType = null,
    string? Category = null,
    string? Brand = null);

/// <summary>
/// Page and PageSize default to 1 and 20 when omitted. Nothing here rejects zero or negative
/// values, so whoever runs the query must bound them.
/// </summary>
public sealed record ProductPagedQuery(
    string? Search = null,
    string? ProductType = null,
    string? Category = null,
    string? Brand = null,
    string? LifecycleState = null,
    bool? TrackInventory = null,
    bool? IsActive = null,
    string? SortBy = null,
    string? SortDirection = null,
    int Page = 1,
    int PageSize = 20);

// The fuller copy of ProductListItem is in ProductListItem.cs.
#if false
public sealed record ProductListItem(
    long Id,
    string Sku,
    string PrimaryBarcode,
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
    bool TrackInventory,
    bool TrackByLot,
    bool CanBeSold,
    bool CanBePurchased,
    bool IsActive,
    string? LegacyId,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
#endif

/// <summary>
/// Detail adds TrackingMode and the full barcode list to the fields of ProductListItem.
/// </summary>
public sealed record ProductDetailItem(
    long Id,
    string Sku,
    string PrimaryBarcode,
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
    bool TrackInventory,
    bool TrackByLot,
    string TrackingMode,
    bool CanBeSold,
    bool CanBePurchased,
    bool IsActive,
    string? LegacyId,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    IReadOnlyCollection<ProductBarcodeItem> Barcodes)
{
    /// <summary>
    /// Set with init rather than as constructor parameters, so code can build a detail item without
    /// any purchase history. Each of these stays null when none is assigned, which readers should
    /// treat as no recorded purchase.
    /// </summary>
    public long? LastSupplierId { get; init; }
    public string? LastSupplierName { get; init; }
    public DateTimeOffset? LastPurchaseDate { get; init; }
    public decimal? LastPurchaseCost { get; init; }
}

/// <summary>
/// TrackByLot and TrackingMode have defaults, so callers that pass only the earlier fields still
/// compile. The API issues the SKU and reads every code from Barcodes.
/// </summary>
public sealed record ProductSaveRequest(
    string Name,
    string? Description,
    string ProductType,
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
    bool CanBeSold,
    bool CanBePurchased,
    bool IsActive,
    IReadOnlyCollection<ProductBarcodeSaveRequest> Barcodes,
    bool TrackByLot = false,
    string? TrackingMode = null);

public sealed record ProductBarcodeSaveRequest(
    string Barcode,
    string? Label,
    bool IsPrimary);

public sealed record ProductBarcodeGenerationRequest(
    int Count,
    string Format);
