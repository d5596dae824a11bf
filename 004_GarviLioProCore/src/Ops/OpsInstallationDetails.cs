/*
 * Immutable records holding installation heartbeat and event data, with each payload kept as an
 * unparsed string.
 */
using System.Text.Json;

namespace GarviLio.Pro.Core.Ops;

/// <summary>
/// TrialDaysRemaining is the only nullable member, so a heartbeat can omit it.
/// </summary>
public sealed record OpsInstallationHeartbeatItem(
    long Id,
    DateTimeOffset ReceivedAt,
    string Version,
    string LicenseType,
    string ActivationStatus,
    int? TrialDaysRemaining,
    string LocalApiStatus,
    string UpdateStatus,
    string PayloadJson);

public sealed record OpsInstallationEventItem(
    long Id,
    DateTimeOffset CreatedAt,
    string EventType,
    string Message,
    string PayloadJson);
