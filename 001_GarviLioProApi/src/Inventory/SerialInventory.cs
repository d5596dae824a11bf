/*
 * Data shapes for serialized stock units, each tracked on its own by IMEI: a registration batch
 * for one product, a condition update, and a flat read model that carries names of the related
 * product, lot, supplier, purchase and sale next to their ids.
 */
namespace GarviLio.Pro.Api.Inventory;

/// <summary>
/// One unit in a registration batch, where IMEI and condition code are non-nullable while serial
/// number and both note fields may be null.
/// </summary>
public sealed record SerialUnitRegistrationItem(
    string Imei,
    string? SerialNumber,
    string ConditionCode,
    string? ConditionNotes,
    decimal PurchasePrice,
    decimal PlannedSalePrice,
    string? Notes);

/// <summary>
/// Supplier, purchase document, purchase line and ExpectedQuantity are all nullable, so a batch
/// need not be tied to a purchase.
/// </summary>
public sealed record RegisterSerialUnitsRequest(
    long ProductId,
    long? SupplierId,
    long? PurchaseDocumentId,
    long? PurchaseLineId,
    int? ExpectedQuantity,
    IReadOnlyCollection<SerialUnitRegistrationItem> Units);

public sealed record UpdateSerialConditionRequest(
    string ConditionCode,
    string? ConditionNotes);

/// <summary>
/// Non-nullable strings default to empty rather than null, while lot, supplier, purchase and sale
/// links and their names, ActualSalePrice, ReceivedAt and SoldAt may be null.
/// </summary>
public sealed class SerialUnitListItem
{
    public long Id { get; set; }
    public long ProductId { get; set; }
    public string ProductSku { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string Imei { get; set; } = "";
    public string? SerialNumber { get; set; }
    public string ConditionCode { get; set; } = "";
    public string? ConditionNotes { get; set; }
    public long? LotId { get; set; }
    public string? LotCode { get; set; }
    public long? SupplierId { get; set; }
    public string? SupplierName { get; set; }
    public long? PurchaseDocumentId { get; set; }
    public string? PurchaseNumber { get; set; }
    public long? PurchaseLineId { get; set; }
    public long? SaleDocumentId { get; set; }
    public string? SaleNumber { get; set; }
    public long? SaleLineId { get; set; }
    public string Status { get; set; } = "";
    public decimal PurchasePrice { get; set; }
    public decimal PlannedSalePrice { get; set; }
    public decimal? ActualSalePrice { get; set; }
    public DateTimeOffset? ReceivedAt { get; set; }
    public DateTimeOffset? SoldAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
