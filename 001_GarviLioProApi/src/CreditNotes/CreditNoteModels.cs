/*
 * Defines the data shapes for creating and posting credit notes against an earlier document: sales
 * and purchase create requests, a sales post result, and a response that describes the source
 * document's lines and serial units. Requests are immutable records with optional trailing fields
 * that default to null. Response classes use settable properties whose strings and collections
 * start empty rather than null.
 */
namespace GarviLio.Pro.Api.CreditNotes;

/// <summary>
/// Only the first four values are required; the client request id and the three recovery fields can
/// be omitted and stay null. The recovery fields share their names with properties on
/// SalesCreditNoteSourceResponse.
/// </summary>
public sealed record SalesCreditNoteCreateRequest(
    long SourceDocumentId,
    DateTimeOffset? DocumentDate,
    string Reason,
    IReadOnlyCollection<SalesCreditNoteLineRequest> Lines,
    string? ClientRequestId = null,
    long? RecoveryDatabaseGeneration = null,
    string? RecoverySourceIdentity = null,
    string? RecoveryHistoryBaseline = null);

/// <summary>
/// SerialUnitIds defaults to null, so a line can be built with only a source line id and a
/// quantity.
/// </summary>
public sealed record SalesCreditNoteLineRequest(
    long SourceSalesOrderLineId,
    decimal Quantity,
    IReadOnlyCollection<long>? SerialUnitIds = null);

public sealed record SalesCreditNotePostResult(
    long DocumentId,
    long SalesOrderId,
    string? OfficialNumber,
    string Status);

/// <summary>
/// CustomerName, DocumentTypeCode and Lines start as empty values, so a new instance never holds
/// null there; OfficialNumber and CustomerId may stay null.
/// </summary>
public sealed class SalesCreditNoteSourceResponse
{
    public long? RecoveryDatabaseGeneration { get; set; }
    public string? RecoverySourceIdentity { get; set; }
    public string? RecoveryHistoryBaseline { get; set; }
    public long DocumentId { get; set; }
    public string? OfficialNumber { get; set; }
    public DateTime DocumentDate { get; set; }
    public string DocumentTypeCode { get; set; } = "";
    public long? CustomerId { get; set; }
    public string CustomerName { get; set; } = "";
    public IReadOnlyCollection<SalesCreditNoteSourceLineItem> Lines { get; set; } =
        Array.Empty<SalesCreditNoteSourceLineItem>();
}

public sealed class SalesCreditNoteSourceLineItem
{
    public long SalesOrderLineId { get; set; }
    public long ProductId { get; set; }
    public string ProductSku { get; set; } = "";
    public string ProductName { get; set; } = "";
    /// <summary>
    /// An instance whose unit and tracking mode are never assigned keeps "pcs" and "none".
    /// </summary>
    public string UnitCode { get; set; } = "pcs";
    public string TrackingMode { get; set; } = "none";
    public decimal Quantity { get; set; }
    public decimal ReturnedQuantity { get; set; }
    public decimal RemainingQuantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal TaxRate { get; set; }
    public long? LotId { get; set; }
    public string? LotCode { get; set; }
    public IReadOnlyCollection<SalesCreditNoteSourceSerialItem> SerialUnits { get; set; } =
        Array.Empty<SalesCreditNoteSourceSerialItem>();
}

public sealed class SalesCreditNoteSourceSerialItem
{
    public long SerialUnitId { get; set; }
    public string Imei { get; set; } = "";
    public string? SerialNumber { get; set; }
    public string ConditionCode { get; set; } = "";
    public string Status { get; set; } = "";
    public decimal SalePrice { get; set; }
    public bool IsReturnable { get; set; }
}

/// <summary>
/// Has the same shape as the sales create request, but its lines use PurchaseCreditNoteLineRequest.
/// </summary>
public sealed record PurchaseCreditNoteCreateRequest(
    long SourceDocumentId,
    DateTimeOffset? DocumentDate,
    string Reason,
    IReadOnlyCollection<PurchaseCreditNoteLineRequest> Lines,
    string? ClientRequestId = null,
    long? RecoveryDatabaseGeneration = null,
    string? RecoverySourceIdentity = null,
    string? RecoveryHistoryBaseline = null);
