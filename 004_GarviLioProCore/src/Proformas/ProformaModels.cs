/*
 * Data shapes for proformas. Issue requests carry caller-supplied lines and discount settings.
 * Detail and line classes hold stored values plus computed amounts, and a conversion draft pairs a
 * detail with catalog product data. The only calculation here is the line total, so callers must
 * keep the discount figures consistent.
 */
namespace GarviLio.Pro.Core.Proformas;

public sealed class ProformaSummary
{
    public long DocumentId { get; set; }
    public string OfficialNumber { get; set; } = "";
    public DateTimeOffset DocumentDate { get; set; }
    public DateTimeOffset ValidUntil { get; set; }
    /// <summary>
    /// A nullable id allows a customer given only by name, and CustomerName defaults to empty
    /// rather than null.
    /// </summary>
    public long? CustomerId { get; set; }
    public string CustomerName { get; set; } = "";
    public decimal Total { get; set; }
    /// <summary>
    /// Null when no converted document is recorded.
    /// </summary>
    public long? ConvertedDocumentId { get; set; }
    public string? ConvertedNumber { get; set; }
}

/// <summary>
/// The defaults mean no global discount unless the caller sets a mode and a value, and mode strings
/// are not checked here.
/// </summary>
public sealed record ProformaIssueRequest(
    string ClientRequestId,
    DateTimeOffset DocumentDate,
    DateTimeOffset ValidUntil,
    long? CustomerId,
    string CustomerName,
    string Notes,
    IReadOnlyList<ProformaLineRequest> Lines,
    string GlobalDiscountMode = "none",
    decimal GlobalDiscountValue = 0m);

/// <summary>
/// The per-line discount defaults to percent mode with a zero value, alongside the separate
/// DiscountPercent field.
/// </summary>
public sealed record ProformaLineRequest(
    long? ProductId,
    string ProductName,
    string UnitCode,
    decimal Quantity,
    decimal UnitPrice,
    decimal DiscountPercent,
    decimal TaxRate,
    string DiscountMode = "percent",
    decimal DiscountValue = 0m);

public sealed class ProformaDetail
{
    public ProformaSummary Header { get; set; } = new();
    public string? Notes { get; set; }
    public decimal RoundingPrecision { get; set; }
    public string GlobalDiscountMode { get; set; } = "none";
    public decimal GlobalDiscountValue { get; set; }
    /// <summary>
    /// The resolved discount amount, kept apart from the mode and value that describe it.
    /// </summary>
    public decimal GlobalDiscountAmount { get; set; }
    public IReadOnlyList<ProformaLine> Lines { get; set; } = [];
}

public sealed record ProformaConversionDraft(
    ProformaDetail Proforma,
    IReadOnlyList<ProformaCatalogProduct> Products,
    string SourceIdentity = "");

public sealed class ProformaCatalogProduct
{
    public long Id { get; set; }
    public string Sku { get; set; } = "";
    public string Name { get; set; } = "";
    public string UnitCode { get; set; } = "";
    public bool TrackInventory { get; set; }
    public string TrackingMode { get; set; } = "none";
    public bool TrackByLot { get; set; }
}

public sealed class ProformaLine
{
    public int LineNumber { get; set; }
    public long? ProductId { get; set; }
    public string ProductSku { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string UnitCode { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal DiscountValue { get; set; }
    public decimal TaxRate { get; set; }
    public string DiscountMode { get; set; } = "percent";
    /// <summary>
    /// This line's portion of the global discount, separate from its own line discount.
    /// </summary>
    public decimal GlobalDiscountShare { get; set; }
    public decimal LineHt { get; set; }
    public decimal LineTax { get; set; }
    /// <summary>
    /// Computed on each read and never stored, so LineHt 100 with LineTax 20 gives 120.
    /// </summary>
    public decimal LineTotal => LineHt + LineTax;
}
