/*
 * Holds one cash session as a flat, mutable row for listing, pairing the treasury account id with
 * its code and name. Counted, closed, theoretical and difference values are nullable and stay null
 * until assigned.
 */
namespace GarviLio.Pro.Api.Cash;

public sealed class CashSessionListItem
{
    public long SessionId { get; set; }

    public string SessionNumber { get; set; } = "";

    /// <summary>
    /// Plain string with no enum or validation here; an unassigned status serializes as an empty
    /// string, not null.
    /// </summary>
    public string Status { get; set; } = "";

    public long TreasuryAccountId { get; set; }

    public string TreasuryAccountCode { get; set; } = "";

    public string TreasuryAccountName { get; set; } = "";

    public DateTimeOffset OpenedAt { get; set; }

    public DateTimeOffset? CountedAt { get; set; }

    public DateTimeOffset? ClosedAt { get; set; }

    public decimal OpeningAmount { get; set; }

    public decimal? CountedAmount { get; set; }

    public decimal? TheoreticalAmount { get; set; }

    public decimal? DifferenceAmount { get; set; }

    public string? AssignedUsername { get; set; }

    public string? OpenedByUsername { get; set; }

    public string? CountedByUsername { get; set; }

    public string? ClosedByUsername { get; set; }
}
