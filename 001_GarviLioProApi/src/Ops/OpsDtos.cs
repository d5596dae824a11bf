/*
 * Declares an immutable release manifest record and an options class whose settable properties
 * default the ops API key, heartbeat and offline intervals and minimum desktop version.
 */
namespace GarviLio.Pro.Api.Ops;

public sealed record OpsReleaseManifest(
    string Product,
    string Channel,
    string Version,
    bool Mandatory,
    int RolloutPercent,
    string PackageUrl,
    string PackageSha256,
    long PackageSizeBytes,
    string MinimumDbVersion,
    string ReleaseNotes,
    DateTimeOffset PublishedAtUtc);

public sealed class OpsOptions
{
    public string ApiKey { get; set; } = "CHANGE_ME_OPS_API_KEY";
    public int HeartbeatIntervalMinutes { get; set; } = 5;
    /// <summary>
    /// With the defaults, 15 minutes spans three 5-minute heartbeat intervals.
    /// </summary>
    public int OfflineAfterMinutes { get; set; } = 15;
    public string MinimumDesktopVersion { get; set; } = "";
}
