/*
 * Request records for opening, counting and closing, and collecting to the safe, each sent as JSON
 * bodies.
 */
namespace GarviLio.Pro.Core.Cash;

/// <summary>
/// Optional fields default to null when left out.
/// </summary>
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
