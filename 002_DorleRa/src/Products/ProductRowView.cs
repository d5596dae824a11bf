/*
 * Wraps a ProductListItem as a product grid row: most properties read straight through to the
 * wrapped item, and two properties turn the item's lifecycle state and tracking mode into display
 * text through CatalogDisplayText.
 */
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Products;
using DorleRa.Shared;

namespace DorleRa.Products;

/// <summary>Product grid row model derived from a canonical product list item.</summary>
internal sealed class ProductRowView
{
    public ProductRowView(ProductListItem item)
    {
        Item = item;
    }

    /// <summary>
    /// The row stores only this reference. Every property below reads Item on each get, so the row
    /// caches no values of its own.
    /// </summary>
    public ProductListItem Item { get; }

    public long Id => Item.Id;
    public string Sku => Item.Sku;
    public string PrimaryBarcode => Item.PrimaryBarcode;
    public int BarcodeCount => Item.BarcodeCount;
    public string Name => Item.Name;
    public string Category => Item.Category;
    public string Brand => Item.Brand;
    public string UnitCode => Item.UnitCode;
    public decimal SalePrice => Item.SalePrice;
    public decimal QuantityOnHand => Item.QuantityOnHand;
    public decimal QuantityAvailable => Item.QuantityAvailable;
    public int AvailableSerialCount => Item.AvailableSerialCount;
    public bool IsActive => Item.IsActive;

    /// <summary>
    /// The attribute pairs this display property with the raw ProductListItem field name and a key
    /// prefix string. The getter returns the text that CatalogDisplayText produces, not the raw
    /// state.
    /// </summary>
    [GridReadField(nameof(ProductListItem.LifecycleState), "Catalog.Lifecycle.")]
    public string LifecycleStateDisplay => CatalogDisplayText.LifecycleState(Item.LifecycleState);

    [GridReadField(nameof(ProductListItem.TrackingMode), "Grid.Label.TrackingMode.")]
    public string TrackingModeDisplay => CatalogDisplayText.TrackingMode(Item.TrackingMode);
}
