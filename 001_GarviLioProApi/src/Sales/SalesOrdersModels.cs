/*
 * Data shapes for the sales document API. Requests for new order lines can carry serial units, and
 * the other types cover the result of posting, list rows, a detail view of nested lines and
 * serials, and a correction request. Requests and results are immutable positional records, while
 * the read models are mutable classes. Their text properties default to empty strings or fixed
 * codes, so an unset value serializes as that default rather than null.
 */
using System.Text.Json.Serialization;

namespace GarviLio.Pro.Api.Sales;

/// <summary>
/// Every parameter from SerialUnits onward is optional, so callers may omit them. DiscountMode then
/// falls back to "percent", DiscountValue to 0, and the carton and proforma fields to null.
/// </summary>
public sealed record SalesOrderLineCreateRequest(long ProductId, decimal Quantity, decimal UnitPrice, decimal DiscountPercent, decimal TaxRate, long? LotId, string? Notes, IReadOnlyCollection<SalesLineSerialCreateRequest>? SerialUnits = null, string DiscountMode = "percent", decimal DiscountValue = 0m, decimal? CartonsCount = null, decimal? UnitsPerCarton = null, int? ProformaSourceLineNumber = null);
/// <summary>
/// Names an existing serial unit by id and gives the price actually charged for that single unit.
/// </summary>
public sealed record SalesLineSerialCreateRequest(long SerialUnitId, decimal ActualSalePrice, string? Notes);

/// <summary>
/// Returns both the document id and the sales order id, along with the assigned official number and
/// status.
/// </summary>
public sealed record SalesPostResult(long DocumentId, long SalesOrderId, string OfficialNumber, string Status);
public sealed class SalesDocumentListItem
{
    public long DocumentId { get; set; }
    public string DocumentTypeCode { get; set; } = "";
    public string OfficialNumber { get; set; } = "";
    public DateTime DocumentDate { get; set; }
    public string CounterpartyKind { get; set; } = "";
    public string CustomerName { get; set; } = "";
    /// <summary>
    /// System.Text.Json skips this property when serializing and deserializing, so it never appears
    /// in API payloads.
    /// </summary>
    [JsonIgnore]
    public string CounterpartyDisplayValue { get; set; } = "";
    public string? Notes { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal ReturnedAmount { get; set; }
    public bool CanCreateCreditNote { get; set; }
    public string? LinkedOfficialNumber { get; set; }
    public long? LinkedDocumentId { get; set; }
    /// <summary>
    /// These three status codes fall back to "active", "none" and "not_applicable" when the code
    /// building the row does not set them.
    /// </summary>
    public string PresentationStatusCode { get; set; } = "active";
    public string CorrectionStatus { get; set; } = "none";
    public string PaymentStatus { get; set; } = "not_applicable";
    public decimal SettledAmount { get; set; }
    public decimal OutstandingAmount { get; set; }
}
public sealed class SalesDocumentDetail
{
    public long DocumentId { get; set; }
    public long SalesOrderId { get; set; }
    public string DocumentTypeCode { get; set; } = "";
    public string OfficialNumber { get; set; } = "";
    /// <summary>
    /// Here the date is a DateTimeOffset, whereas the list item uses DateTime, so only the detail
    /// view carries an offset.
    /// </summary>
    public DateTimeOffset DocumentDate { get; set; }
    public string Status { get; set; } = "";
    public string CounterpartyKind { get; set; } = "";
    public long? CustomerId { get; set; }
    public string CustomerName { get; set; } = "";
    public string? PaymentMethod { get; set; }
    public string PaymentStatus { get; set; } = "";
    public decimal PaidAmount { get; set; }
    public string? Notes { get; set; }
    public decimal GlobalDiscountValue { get; set; }
    public string GlobalDiscountMode { get; set; } = "none";
    public decimal GlobalDiscountAmount { get; set; }
    /// <summary>
    /// Defaults to an empty collection, so a detail with no lines serializes as an empty array.
    /// </summary>
    public IReadOnlyCollection<SalesDocumentDetailLine> Lines { get; set; } = [];
}

public sealed class SalesDocumentDetailLine
{
    public long LineId { get; set; }
    public long ProductId { get; set; }
    public string ProductSku { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string UnitCode { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountPercent { get; set; }
    public string DiscountMode { get; set; } = "percent";
    public decimal DiscountValue { get; set; }
    public decimal LineDiscountAmount { get; set; }
    public decimal LineGlobalDiscountAmount { get; set; }
    public decimal TaxRate { get; set; }
    public string TrackingMode { get; set; } = "none";
    public long? LotId { get; set; }
    public decimal? CartonsCount { get; set; }
    public decimal? UnitsPerCarton { get; set; }
    public string? LotCode { get; set; }
    public bool TrackInventory { get; set; }
    public bool TrackByLot { get; set; }
    /// <summary>
    /// Defaults to empty, so lines without serials still yield a collection.
    /// </summary>
    public IReadOnlyCollection<SalesDocumentDetailSerial> SerialUnits { get; set; } = [];
}

public sealed class SalesDocumentDetailSerial
{
    /// <summary>
    /// Points back to the owning line's LineId. It keeps both the planned and the actual sale
    /// price.
    /// </summary>
    public long SalesOrderLineId { get; set; }
    public long SerialUnitId { get; set; }
    public string SerialNumber { get; set; } = "";
    public string Imei { get; set; } = "";
    public long? LotId { get; set; }
    public string ConditionCode { get; set; } = "";
    public decimal PlannedSalePrice { get; set; }
    public decimal ActualSalePrice { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// Carries only the reason text for the correction.
/// </summary>
public sealed record SalesDocumentCorrectionRequest(string Reason);
