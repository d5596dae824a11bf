namespace GarviLio.Pro.Core.Sales;

/// <summary>
/// One sales document line; DiscountMode defaults to "percent" and the discount amounts default to
/// zero, so callers without discounts can omit the trailing four arguments. The carton fields are
/// null on a line entered by quantity alone.
/// </summary>
public sealed record SalesDocumentDetailLine(
    long LineId,
    long ProductId,
    string ProductSku,
    string ProductName,
    string UnitCode,
    decimal Quantity,
    decimal UnitPrice,
    decimal DiscountPercent,
    decimal TaxRate,
    long? LotId,
    string? LotCode,
    bool TrackInventory,
    bool TrackByLot,
    string TrackingMode,
    IReadOnlyCollection<SalesDocumentDetailSerial> SerialUnits,
    string DiscountMode = "percent",
    decimal DiscountValue = 0m,
    decimal LineDiscountAmount = 0m,
    decimal LineGlobalDiscountAmount = 0m,
    decimal? CartonsCount = null,
    decimal? UnitsPerCarton = null);

/// <summary>
/// A serial-numbered unit sold on a line, carrying both planned and actual sale price.
/// </summary>
public sealed record SalesDocumentDetailSerial(
    long SalesOrderLineId,
    long SerialUnitId,
    string? Imei,
    string? SerialNumber,
    string? ConditionCode,
    long? LotId,
    decimal PlannedSalePrice,
    decimal ActualSalePrice,
    string? Notes);

public sealed record SalesDocumentCorrectionRequest(
    string Reason);
