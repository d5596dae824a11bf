/*
 * Defines the request shapes for opening, closing and collecting from a cash session, and the flat
 * snapshot that reports a session's state. In each request record the trailing parameters are
 * optional and default to null.
 */
namespace GarviLio.Pro.Api.Cash;

public sealed record OpenCashSessionRequest(
    decimal OpeningAmount,
    string? Notes,
    long? TreasuryAccountId = null,
    long? AssignedUserId = null,
    DateTimeOffset? OpenedAt = null);

public sealed record CloseCashSessionRequest(
    decimal CountedAmount,
    string? Notes,
    DateTimeOffset? CountedAt = null);

public sealed record CollectCashSessionRequest(
    decimal Amount,
    string? Notes,
    DateTimeOffset? CollectedAt = null);

/// <summary>
/// String identity fields default to empty, never null. User names, notes, the close time, and the
/// counted and difference amounts are nullable.
/// </summary>
public sealed class CashSessionSnapshot
{
    public long SessionId { get; set; }
    public string SessionNumber { get; set; } = "";
    public string Status { get; set; } = "";
    public string RegisterCode { get; set; } = "";
    public long TreasuryAccountId { get; set; }
    public string TreasuryAccountCode { get; set; } = "";
    public string TreasuryAccountName { get; set; } = "";
    public DateTimeOffset OpenedAt { get; set; }
    public DateTimeOffset? ClosedAt { get; set; }
    public decimal OpeningAmount { get; set; }
    public decimal TotalIn { get; set; }
    public decimal TotalOut { get; set; }
    public decimal TheoreticalAmount { get; set; }
    public decimal? CountedAmount { get; set; }
    public decimal? DifferenceAmount { get; set; }
    public string? OpenedByUsername { get; set; }
    public string? AssignedUsername { get; set; }
    public string? CountedByUsername { get; set; }
    public string? ClosedByUsername { get; set; }
    public string? Notes { get; set; }
    public string? CloseNotes { get; set; }
}
