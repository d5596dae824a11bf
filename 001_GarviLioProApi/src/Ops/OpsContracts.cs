/*
 * Immutable records carry operations data: heartbeat and offline timing settings with the server
 * clock, installation counts grouped by connection, license and version state, and one row per
 * installation for listings.
 */
namespace GarviLio.Pro.Api.Ops;

public sealed record OpsConfigResponse(
    int HeartbeatIntervalMinutes,
    int OfflineAfterMinutes,
    string MinimumDesktopVersion,
    DateTimeOffset ServerTimeUtc);

public sealed record OpsSummaryResponse(
    int TotalInstallations,
    int OnlineCount,
    int OfflineCount,
    int TrialCount,
    int ActivatedCount,
    int ExpiredCount,
    int InvalidCount,
    int OutdatedCount);

public sealed record InstallationListItem(
    long Id,
    string MachineShortId,
    string? ClientName,
    string MachineName,
    string? CurrentVersion,
    string? CurrentChannel,
    string LicenseType,
    string ActivationStatus,
    string Status,
    DateTimeOffset? LastSeenAt,
    DateTimeOffset? LastOnlineAt,
    bool IsOutdated,
    string? LatestAvailableVersion,
    string? ApiMode,
    string? LocalApiStatus)
{
    /// <summary>
    /// Lets callers create a row without arguments: Id is 0, required strings are empty, optional
    /// strings and timestamps are null, and IsOutdated is false.
    /// </summary>
    public InstallationListItem()
        : this(0L, "", null, "", null, null, "", "", "", null, null, false, null, null, null)
    {
    }
}
