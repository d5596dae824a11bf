/*
 * Request, result and response shapes for purchase credit notes. The line request names a source
 * purchase order line, a quantity and optional serial unit ids. The source response lists
 * creditable lines with their lots and serial units, alongside three recovery values.
 */
namespace GarviLio.Pro.Api.CreditNotes;

public sealed record PurchaseCreditNoteLineRequest(
    long SourcePurchaseOrderLineId,
    decimal Quantity,
    IReadOnlyCollection<long>? SerialUnitIds = null);
public sealed record PurchaseCreditNotePostResult(
    long DocumentId, long PurchaseOrderId, string OfficialNumber, string Status);

public sealed class PurchaseCreditNoteSourceResponse
{
    /// <summary>
    /// These three have the same types as the generation, source identity and history baseline that
    /// EnsureResumableAsync checks. A null generation or identity fails that check.
    /// </summary>
    public long? RecoveryDatabaseGeneration { get; set; }
    public string? RecoverySourceIdentity { get; set; }
    public string? RecoveryHistoryBaseline { get; set; }
    public long DocumentId { get; set; }
    public string DocumentTypeCode { get; set; } = "";
    public string OfficialNumber { get; set; }
    public DateTime DocumentDate { get; set; }
    public long SupplierId { get; set; }
    public string SupplierName { get; set; } = "";
    public IReadOnlyCollection<PurchaseCreditNoteSourceLineItem> Lines { get; set; } =
        Array.Empty<PurchaseCreditNoteSourceLineItem>();
}

public sealed class PurchaseCreditNoteSourceLineItem
{
    public long PurchaseOrderLineId { get; set; }
    public long ProductId { get; set; }
    public string ProductSku { get; set; } = "";
    public string ProductName { get; set; } = "";
    /// <summary>
    /// These defaults apply when the value is not set: unit pcs and tracking mode none.
    /// </summary>
    public string UnitCode { get; set; } = "pcs";
    public string TrackingMode { get; set; } = "none";
    public decimal Quantity { get; set; }
    public decimal ReturnedQuantity { get; set; }
    public decimal RemainingQuantity { get; set; }
    public decimal UnitCost { get; set; }
    public decimal SalePrice { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal TaxRate { get; set; }
    public long? LotId { get; set; }
    public string? LotCode { get; set; }
    public IReadOnlyCollection<PurchaseCreditNoteSourceSerialItem> SerialUnits { get; set; } =
        Array.Empty<PurchaseCreditNoteSourceSerialItem>();
}

public sealed class PurchaseCreditNoteSourceSerialItem
{
    public long SerialUnitId { get; set; }
    public string Imei { get; set; } = "";
    public string? SerialNumber { get; set; }
    public string ConditionCode { get; set; } = "";
    public string Status { get; set; } = "";
    public decimal PurchasePrice { get; set; }
    public decimal PlannedSalePrice { get; set; }
    public bool IsReturnable { get; set; }
}
