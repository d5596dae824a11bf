/*
 * Immutable positional record bundling one installation's machine identity, app version,
 * licensing, local API, update status and commercial tags into a single value.
 */
using System;

namespace GarviLio.Pro.Api.Ops;

/// <summary>
/// Only TrialDaysRemaining and LastUpdateCheckAt can be null among the value-typed fields; being a
/// record, two requests with equal fields compare equal.
/// </summary>
public sealed record InstallationRegistrationRequest(
    string MachineFingerprint,
    string MachineShortId,
    string MachineName,
    string WindowsUser,
    string OsVersion,
    string AppVersion,
    string BuildNumber,
    string Channel,
    string AppEdition,
    string LicenseType,
    string ActivationStatus,
    string LicenseCodeHash,
    int? TrialDaysRemaining,
    bool TamperSuspected,
    string LocalApiStatus,
    string ApiMode,
    bool UpdateEnabled,
    DateTimeOffset? LastUpdateCheckAt,
    bool IsUpdateAvailable,
    string LatestAvailableVersion,
    string InstallationSource,
    string ClientName,
    string SiteTag,
    string CommercialTag);
