/*
 * Immutable record capturing a cash session's state: opening amount, totals in and out, and
 * theoretical amount, plus nullable count, difference, close time and users that stay empty until
 * filled.
 */
namespace GarviLio.Pro.Core.Cash;

public sealed record CashSessionSnapshot(
    long SessionId,
    string SessionNumber,
    string Status,
    long TreasuryAccountId,
    string RegisterCode,
    string TreasuryAccountCode,
    string TreasuryAccountName,
    DateTimeOffset OpenedAt,
    DateTimeOffset? ClosedAt,
    decimal OpeningAmount,
    decimal TotalIn,
    decimal TotalOut,
    decimal TheoreticalAmount,
    decimal? CountedAmount,
    decimal? DifferenceAmount,
    string OpenedByUsername,
    string? AssignedUsername,
    string? CountedByUsername,
    string? ClosedByUsername,
    string? Notes,
    string? CloseNotes);
