/*
 * Carries a product's detail view, adding last-purchase data and barcodes to the list fields, with
 * LastPurchaseRow holding the same four last-purchase fields on their own.
 */
using GarviLio.Pro.Api.Auth;
using System.Data.Common;

namespace GarviLio.Pro.Api.Products;

public sealed class ProductDetailItem : ProductListItem
{
    public long? LastSupplierId { get; set; }
    public string? LastSupplierName { get; set; }
    public DateTimeOffset? LastPurchaseDate { get; set; }
    public decimal? LastPurchaseCost { get; set; }
    /// <summary>
    /// Starts as an empty array, so readers get an empty collection when no barcodes are assigned.
    /// </summary>
    public IReadOnlyCollection<ProductBarcodeItem> Barcodes { get; set; } = Array.Empty<ProductBarcodeItem>();
}

internal sealed class LastPurchaseRow
{
    public long? LastSupplierId { get; set; }
    public string? LastSupplierName { get; set; }
    public DateTimeOffset? LastPurchaseDate { get; set; }
    public decimal? LastPurchaseCost { get; set; }
}
