/*
 * Request records for the count-session workflow: open, save a counted quantity, recount, scan a
 * serial, validate and cancel. Mutable classes receive the replies: list rows, and a session
 * detail that combines a summary, count lines and serials. Most string properties start as "" and
 * collections start empty, so a reply that omits them reads as empty rather than null. Reference
 * and CreatedByUsername have no initializer and stay null when absent.
 */
namespace GarviLio.Pro.Core.Inventory;

// Client copies of the API's count-session contracts (inventory/count routes).
public sealed record OpenCountSessionRequest(string ScopeKind, string? ScopeCategory, IReadOnlyList<long>? ProductIds, bool? BlindCount, string ValidationMode, decimal? VarianceThresholdQty, decimal? VarianceThresholdValue, string? Reference, string? Notes);
/// <summary>
/// Body for saving one line's counted quantity.
/// </summary>
public sealed record SaveCountLineRequest(decimal CountedQuantity);
/// <summary>
/// Body for a second count of a line, separate from CountedQuantity.
/// </summary>
public sealed record RecountLineRequest(decimal RecountQuantity);
/// <summary>
/// A serial is identified only by its IMEI text.
/// </summary>
public sealed record ScanSerialRequest(string Imei);
public sealed record ValidateCountSessionRequest(string? Notes);
public sealed record CancelCountSessionRequest(string? Notes);
/// <summary>
/// One session row in the list reply. LineCount and SerialCount are plain counts and carry no line
/// data.
/// </summary>
public sealed class CountSessionListItem
{
    public long Id { get; set; } public string ScopeKind { get; set; } = ""; public string? ScopeCategory { get; set; } public string Status { get; set; } = "";
    public string Reference { get; set; } public bool BlindCount { get; set; } public string ValidationMode { get; set; } = ""; public int LineCount { get; set; } public int SerialCount { get; set; }
    public string CreatedByUsername { get; set; } public DateTimeOffset CreatedAt { get; set; } public DateTimeOffset? CountedAt { get; set; } public DateTimeOffset? ValidatedAt { get; set; }
}
public sealed class CountLineItem
{
    /// <summary>
    /// UnitCode defaults to "pcs" and TrackingMode to "none" when the reply omits them.
    /// </summary>
    public long LineId { get; set; } public long ProductId { get; set; } public string ProductSku { get; set; } = ""; public string ProductName { get; set; } = ""; public string UnitCode { get; set; } = "pcs"; public string TrackingMode { get; set; } = "none";
    /// <summary>
    /// The quantity fields are nullable and stay null until the reply sets them. RecountRequired is
    /// a separate flag from RecountQuantity.
    /// </summary>
    public long? LotId { get; set; } public string? LotCode { get; set; } public decimal? SystemQuantity { get; set; } public decimal? CountedQuantity { get; set; } public decimal? RecountQuantity { get; set; } public bool RecountRequired { get; set; }
    /// <summary>
    /// Counted is a separate flag, so read it rather than testing CountedQuantity for null.
    /// </summary>
    public decimal UnitCost { get; set; } public decimal? Variance { get; set; } public decimal? VarianceValue { get; set; } public bool Counted { get; set; }
}
/// <summary>
/// One serial in a session, either expected, scanned or both, plus any anomaly text.
/// </summary>
public sealed class CountSerialItem
{
    /// <summary>
    /// ProductId, LotId and their names are nullable, so a serial row can arrive without a product
    /// or lot.
    /// </summary>
    public long Id { get; set; } public string Imei { get; set; } = ""; public long? ProductId { get; set; } public string? ProductSku { get; set; } public string? ProductName { get; set; } public long? LotId { get; set; } public string? LotCode { get; set; } public bool Expected { get; set; } public bool Scanned { get; set; } public string? Anomaly { get; set; } public decimal UnitCost { get; set; }
}
/// <summary>
/// Totals for a whole session, split into line figures and serial figures.
/// </summary>
public sealed class CountSessionSummary
{
    /// <summary>
    /// ShortageValue and SurplusValue are kept as two separate amounts.
    /// </summary>
    public int LinesTotal { get; set; } public int LinesCounted { get; set; } public int LinesWithVariance { get; set; } public int LinesNeedingRecount { get; set; } public decimal ShortageValue { get; set; } public decimal SurplusValue { get; set; }
    public int SerialsExpected { get; set; } public int SerialsScanned { get; set; } public int SerialsMissing { get; set; } public int SerialsAnomalies { get; set; } public int SerialsTotal { get; set; }
}
/// <summary>
/// Full session reply: settings, status, who created and validated it, and the summary with lines
/// and serials.
/// </summary>
public sealed class CountSessionDetail
{
    public long Id { get; set; } public string ScopeKind { get; set; } = ""; public string? ScopeCategory { get; set; } public string Reference { get; set; } public bool BlindCount { get; set; } public string ValidationMode { get; set; } = "";
    /// <summary>
    /// VarianceThresholdQty is non-nullable here, while the request's threshold is nullable.
    /// </summary>
    public decimal VarianceThresholdQty { get; set; } public decimal? VarianceThresholdValue { get; set; } public string? Notes { get; set; } public string Status { get; set; } = "";
    public string CreatedByUsername { get; set; } public DateTimeOffset CreatedAt { get; set; } public DateTimeOffset? CountedAt { get; set; } public DateTimeOffset? ValidatedAt { get; set; } public string? ValidatedByUsername { get; set; }
    /// <summary>
    /// Summary starts as a new instance and the lists start as empty arrays, so a reply that omits
    /// them still gives non-null values.
    /// </summary>
    public CountSessionSummary Summary { get; set; } = new(); public IReadOnlyList<CountLineItem> Lines { get; set; } = Array.Empty<CountLineItem>(); public IReadOnlyList<CountSerialItem> Serials { get; set; } = Array.Empty<CountSerialItem>();
    /// <summary>
    /// When true, Lines or Serials hold only part of the session and the rest has to be fetched
    /// separately.
    /// </summary>
    public bool HasMoreLines { get; set; } public bool HasMoreSerials { get; set; }
}
