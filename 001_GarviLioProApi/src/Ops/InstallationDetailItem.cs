/*
 * Holds one installation's full detail as an immutable positional record: identity, licence,
 * version, activity timestamps, machine environment and update-check state. A parameterless
 * constructor chains to the primary one, so an instance can be built without supplying any values.
 */
namespace GarviLio.Pro.Api.Ops;

/// <summary>
/// Each parameter becomes an init-only property, and two instances are equal only when every
/// component matches.
/// </summary>
public sealed record InstallationDetailItem(
    long Id,
    string MachineFingerprint,
    string MachineShortId,
    string? ClientName,
    string? SiteTag,
    string? CommercialTag,
    string? LicenseCodeHash,
    string LicenseType,
    string ActivationStatus,
    string? CurrentVersion,
    string? CurrentChannel,
    string? AppEdition,
    int? TrialDaysRemaining,
    bool TamperSuspected,
    DateTimeOffset FirstSeenAt,
    DateTimeOffset? LastSeenAt,
    DateTimeOffset? LastOnlineAt,
    DateTimeOffset? OfflineAt,
    string Status,
    string? WindowsUser,
    string MachineName,
    string? OsVersion,
    string? AppBuild,
    string? ApiMode,
    string? LocalApiStatus,
    string? LastIp,
    string? LastErrorCode,
    string? InstallationSource,
    string? LatestAvailableVersion,
    bool IsOutdated,
    DateTimeOffset? LastUpdateCheckAt,
    string? LastUpdateResult,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt)
{
    /// <summary>
    /// Non-nullable strings start as "" rather than null, Id is 0, flags are false, and
    /// FirstSeenAt, CreatedAt and UpdatedAt take default(DateTimeOffset). Nullable fields stay
    /// null.
    /// </summary>
    public InstallationDetailItem()
        : this(
            0,
            "",
            "",
            null,
            null,
            null,
            null,
            "",
            "",
            null,
            null,
            null,
            null,
            false,
            default,
            null,
            null,
            null,
            "",
            null,
            "",
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            false,
            null,
            null,
            default,
            default)
    {
    }
}
