/*
 * Plain data shapes for operations work: a mutable release row, a request record for saving a
 * release, and records for installation heartbeats and events, the latter two with parameterless
 * constructors.
 */
namespace GarviLio.Pro.Api.Ops;

public sealed class OpsReleaseListItem
{
    public long Id { get; set; }
    public string Channel { get; set; } = "";
    public string Version { get; set; } = "";
    public string Status { get; set; } = "";
    public bool Mandatory { get; set; }
    /// <summary>
    /// No range is checked in this type; any int is stored as given.
    /// </summary>
    public int RolloutPercent { get; set; }
    public string PackageFileName { get; set; } = "";
    public string PackageUrl { get; set; } = "";
    public string PackageSha256 { get; set; } = "";
    public long PackageSizeBytes { get; set; }
    public string? ReleaseNotes { get; set; }
    public string? MinimumDbVersion { get; set; }
    public bool IsCurrent { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>
/// Unlike the list item's package properties, which default to empty strings, these package fields
/// and notes may arrive null.
/// </summary>
public sealed record OpsReleaseSaveRequest(
    string Channel,
    string Version,
    bool Mandatory,
    int RolloutPercent,
    string? PackageFileName,
    string? PackageUrl,
    string? PackageSha256,
    long PackageSizeBytes,
    string? ReleaseNotes,
    string? MinimumDbVersion,
    bool PublishAsCurrent);

public sealed record InstallationHeartbeatItem(
    long Id,
    DateTimeOffset ReceivedAt,
    string Version,
    string LicenseType,
    string ActivationStatus,
    int? TrialDaysRemaining,
    string? LocalApiStatus,
    string? UpdateStatus,
    string PayloadJson)
{
    /// <summary>
    /// Leaves every string null, including the non-nullable Version, LicenseType, ActivationStatus
    /// and PayloadJson, with Id 0 and ReceivedAt at default.
    /// </summary>
    public InstallationHeartbeatItem()
        : this(0, default, null!, null!, null!, null, null, null, null!)
    {
    }
}

public sealed record InstallationEventItem(
    long Id,
    DateTimeOffset CreatedAt,
    string EventType,
    string? Message,
    string PayloadJson)
{
    /// <summary>
    /// EventType starts as an empty string but PayloadJson starts null, so the two non-nullable
    /// strings begin differently.
    /// </summary>
    public InstallationEventItem()
        : this(0, default, "", null, null!)
    {
    }
}
