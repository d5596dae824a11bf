/*
 * Immutable records hold the fields of trial-start, license-check and heartbeat responses, plus
 * the license claims a client keeps, including an offline-until time.
 */
namespace GarviLio.Pro.Core.Ops;

public sealed record TrialStartResponse(
    string Status,
    string InstallationId,
    string? TrialId,
    DateTimeOffset? TrialStartedAt,
    DateTimeOffset? TrialExpiresAt,
    DateTimeOffset? ServerTimeUtc,
    string? Token);

public sealed record LicenseCheckResponse(
    string Status,
    string InstallationId,
    DateTimeOffset? ServerTimeUtc,
    string? Token,
    string? MobileConnectorToken = null)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would print every property including Token
    /// and MobileConnectorToken, with a fixed name.
    /// </summary>
    public override string ToString() => "LicenseCheckResponse";
}

public sealed record LicenseHeartbeatResponse(
    string Status,
    DateTimeOffset? ServerTimeUtc);

/// <summary>
/// RemoteAccess is false unless a caller passes it.
/// </summary>
public sealed record ClientLicenseClaims(
    string LicenseType,
    string ActivationStatus,
    string InstallationId,
    string MachineBindingHash,
    DateTimeOffset OfflineUntil,
    DateTimeOffset? TrialStartedAt,
    DateTimeOffset? TrialExpiresAt,
    string? TrialId,
    string LicenseKeyId,
    bool RemoteAccess = false);
