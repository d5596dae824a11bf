/*
 * Immutable records carry the data for registering a network node, sending its heartbeat and
 * listing known nodes; they hold values only and do no work.
 */
namespace GarviLio.Pro.Api.Network;

public sealed record RegisterNetworkNodeRequest(
    string Role,
    string MachineName,
    string MachineFingerprint,
    string DisplayName,
    string ApiBaseUrl,
    string AppVersion,
    string LicenseSubject);

public sealed record NetworkHeartbeatRequest(
    string MachineFingerprint,
    string AppVersion);

/// <summary>
/// Unlike the registration request, LastIp, AppVersion and LicenseSubject are nullable here, so a
/// listed node may have none of them.
/// </summary>
public sealed record NetworkNodeItem(
    long Id,
    string Role,
    string Status,
    string MachineName,
    string MachineFingerprint,
    string DisplayName,
    string ApiBaseUrl,
    DateTimeOffset FirstSeenAt,
    DateTimeOffset LastSeenAt,
    string? LastIp,
    string? AppVersion,
    string? LicenseSubject);
