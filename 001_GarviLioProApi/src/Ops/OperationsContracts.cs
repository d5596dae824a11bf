/*
 * Immutable positional records describing an installation's heartbeat, events and update status,
 * plus a registration summary for it.
 */
using System.Text.Json.Serialization;

namespace GarviLio.Pro.Api.Ops;

/// <summary>
/// One snapshot of license, tamper, local API and update state, with PayloadJson holding extra data
/// as a raw string.
/// </summary>
public sealed record InstallationHeartbeatRequest(
    string AppVersion,
    string BuildNumber,
    string? Channel,
    string? LicenseType,
    string? ActivationStatus,
    string? LicenseCodeHash,
    int? TrialDaysRemaining,
    bool TamperSuspected,
    string? LocalApiStatus,
    string? ApiMode,
    string? LastErrorCode,
    bool UpdateEnabled,
    DateTimeOffset? LastUpdateCheckAt,
    bool IsUpdateAvailable,
    string? LatestAvailableVersion,
    string? PayloadJson);

/// <summary>
/// PayloadJson defaults to null, so callers may pass only a type and a message.
/// </summary>
public sealed record InstallationEventRequest(
    string EventType,
    string Message,
    string? PayloadJson = null);

public sealed record InstallationUpdateStatusRequest(
    string CurrentVersion,
    string CurrentChannel,
    string? LatestAvailableVersion,
    bool IsOutdated,
    DateTimeOffset? LastUpdateCheckAt,
    string? LastUpdateResult);

/// <summary>
/// LastSeenAt is a DateTimeOffset, so it keeps its UTC offset.
/// </summary>
public sealed record InstallationRegistrationResponse(
    long InstallationId,
    string MachineShortId,
    string Status,
    DateTimeOffset LastSeenAt,
    string? LicenseType,
    string? ActivationStatus);
