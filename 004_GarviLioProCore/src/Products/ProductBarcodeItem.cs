/*
 * Immutable record for one barcode on a product, with an optional label and a primary flag.
 */
namespace GarviLio.Pro.Core.Products;

public sealed record ProductBarcodeItem(
    long Id,
    string Barcode,
    string? Label,
    bool IsPrimary);
