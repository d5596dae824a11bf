/*
 * An immutable positional record holding one release's channel, version, rollout and package
 * details, compared by value; PublishedAt is its only nullable member.
 */
namespace GarviLio.Pro.Core.Ops;

public sealed record OpsReleaseListItem(
    long Id,
    string Channel,
    string Version,
    string Status,
    bool Mandatory,
    int RolloutPercent,
    string PackageFileName,
    string PackageUrl,
    string PackageSha256,
    long PackageSizeBytes,
    string ReleaseNotes,
    string MinimumDbVersion,
    bool IsCurrent,
    DateTimeOffset CreatedAt,
    DateTimeOffset? PublishedAt,
    DateTimeOffset UpdatedAt);
