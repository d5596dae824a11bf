namespace GarviLio.Pro.Core.Ops;

/// <summary>
/// Pure (side-effect-free) evaluation of the cached remote-access lease.
///
/// A lease needs both IssuedAt and ExpiresAt. Its validity is capped at 24 hours
/// after IssuedAt, and IssuedAt may lie at most 2 minutes ahead of the local clock.
/// </summary>
public static class RemoteAccessLease
{
    /// <summary>
    /// True when <paramref name="now"/> is before the effective validity limit.
    /// Missing IssuedAt keeps the instance disconnected because freshness cannot be proven.
    /// </summary>
    public static bool IsCurrent(DateTimeOffset? issuedAt, DateTimeOffset? expiresAt, DateTimeOffset now)
    {
        // Without IssuedAt the lease cannot be shown to be fresh, so it is treated as not current.
        if (issuedAt is not { } issued) return false;

        DateTimeOffset? validUntil = GetValidUntil(issuedAt, expiresAt);
        if (validUntil is not { } limit) return false;

        // An IssuedAt up to 2 minutes ahead is accepted for clock skew; any later issue time is
        // rejected, even if ExpiresAt is still ahead.
        return issued <= now.AddMinutes(2)
            && now < limit;
    }

    /// <summary>
    /// Returns the expiration instant that callers should enforce, or null when
    /// IssuedAt or ExpiresAt is missing. The result never lies more than 24 hours
    /// after IssuedAt.
    /// </summary>
    public static DateTimeOffset? GetValidUntil(DateTimeOffset? issuedAt, DateTimeOffset? expiresAt)
    {
        if (issuedAt is not { } issued || expiresAt is not { } reportedExpiration)
        {
            return null;
        }

        // Adding 24 hours to an instant within 24 hours of MaxValue would throw, so the cap
        // saturates at MaxValue instead.
        DateTimeOffset maxFromIssue = issued > DateTimeOffset.MaxValue.AddHours(-24)
            ? DateTimeOffset.MaxValue
            : issued.AddHours(24);
        // The earlier of the two limits wins: issued 10:00 with reported expiry 12:00 the next day
        // yields 10:00 the next day.
        return reportedExpiration < maxFromIssue ? reportedExpiration : maxFromIssue;
    }
}
