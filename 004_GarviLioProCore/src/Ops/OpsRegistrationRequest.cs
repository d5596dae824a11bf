/*
 * Carries one installation's identity, build, licensing, local API and update state as the body
 * that OpsTelemetryApiClient serializes to JSON for registration; the last three tags default to
 * null and may be omitted.
 */
using System;

namespace GarviLio.Pro.Core.Ops;

public sealed record OpsRegistrationRequest(
    string MachineFingerprint,
    string? MachineShortId,
    string MachineName,
    string WindowsUser,
    string OsVersion,
    string AppVersion,
    string BuildNumber,
    string Channel,
    string? AppEdition,
    string? LicenseType,
    string? ActivationStatus,
    string? LicenseCodeHash,
    int? TrialDaysRemaining,
    bool TamperSuspected,
    string? LocalApiStatus,
    string? ApiMode,
    bool UpdateEnabled,
    DateTimeOffset? LastUpdateCheckAt,
    bool IsUpdateAvailable,
    string? LatestAvailableVersion,
    string? InstallationSource,
    string? ClientName = null,
    string? SiteTag = null,
    string? CommercialTag = null);
