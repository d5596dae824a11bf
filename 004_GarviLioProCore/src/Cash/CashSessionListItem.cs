/*
 * An immutable flat row for listing one cash session, with its identifiers, status, treasury
 * account, timestamps, amounts and usernames.
 */
namespace GarviLio.Pro.Core.Cash;

/// <summary>
/// Count, close and user fields are nullable, while OpenedAt and OpeningAmount are required.
/// </summary>
public sealed record CashSessionListItem(
    long SessionId,
    string SessionNumber,
    string Status,
    long TreasuryAccountId,
    string TreasuryAccountCode,
    string TreasuryAccountName,
    DateTimeOffset OpenedAt,
    DateTimeOffset? CountedAt,
    DateTimeOffset? ClosedAt,
    decimal OpeningAmount,
    decimal? CountedAmount,
    decimal? TheoreticalAmount,
    decimal? DifferenceAmount,
    string? AssignedUsername,
    string? OpenedByUsername,
    string? CountedByUsername,
    string? ClosedByUsername);
