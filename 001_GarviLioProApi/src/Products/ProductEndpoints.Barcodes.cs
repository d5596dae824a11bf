/*
 * Immutable records hold the inputs for saving a barcode, searching products and generating
 * barcodes, plus the shape of a product scan result.
 */
namespace GarviLio.Pro.Api.Products;

public sealed record ProductBarcodeSaveRequest(string Barcode, string? Label, bool IsPrimary);

public sealed record ProductSearchRequest(string? Search, bool IncludeInactive);

public sealed record ProductBarcodeGenerationRequest(int Count, string? Format);

public sealed record ProductScanSerialInfo(
    long SerialUnitId,
    string Imei,
    string? SerialNumber,
    string? ConditionCode,
    long? LotId,
    string? LotCode,
    decimal PlannedSalePrice,
    string Status);

/// <summary>
/// Serial is nullable, so a match can carry only the product and its match kind, with no
/// serial-unit details.
/// </summary>
public sealed record ProductScanMatch(
    ProductListItem Product,
    string MatchKind,
    ProductScanSerialInfo? Serial);
