/*
 * Immutable records carrying the input for a purchase draft's lines, with optional per-unit serial
 * details, and the results returned for a draft and a document status change.
 */
namespace GarviLio.Pro.Api.Documents;

/// <summary>
/// Product identifier fields are all nullable. Trailing parameters default to no serial units,
/// "percent" discount mode, zero discount value and no carton counts.
/// </summary>
public sealed record PurchaseDraftLineRequest(
    long? ProductId,
    string? ProductSku,
    string? ProductName,
    string UnitCode,
    decimal Quantity,
    decimal UnitCost,
    decimal SalePrice,
    decimal DiscountPercent,
    decimal TaxRate,
    string? LotCode,
    string? SupplierLotCode,
    DateTimeOffset? ExpiresAt,
    string? Notes,
    IReadOnlyCollection<PurchaseDraftLineSerialRequest>? SerialUnits = null,
    string DiscountMode = "percent",
    decimal DiscountValue = 0m,
    decimal? CartonsCount = null,
    decimal? UnitsPerCarton = null);

/// <summary>
/// Both Imei and SerialNumber are nullable.
/// </summary>
public sealed record PurchaseDraftLineSerialRequest(
    string? Imei,
    string? SerialNumber,
    string ConditionCode,
    string? ConditionNotes,
    decimal PurchasePrice,
    decimal PlannedSalePrice,
    string? Notes);

public sealed record PurchaseDraftResult(
    long DocumentId,
    long PurchaseOrderId,
    string DraftNumber,
    string Status);

/// <summary>
/// OfficialNumber is nullable.
/// </summary>
public sealed record DocumentTransitionResult(
    long DocumentId,
    string Status,
    string? OfficialNumber);
