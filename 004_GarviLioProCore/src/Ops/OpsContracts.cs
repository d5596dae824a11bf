/*
 * Defines immutable positional records with value equality that carry release-publishing data and
 * local license status; they hold values only and contain no logic.
 */
using System;

namespace GarviLio.Pro.Core.Ops;

public sealed record OpsReleaseSaveRequest(
    string Channel,
    string Version,
    bool Mandatory,
    int RolloutPercent,
    string PackageFileName,
    string PackageUrl,
    string PackageSha256,
    long PackageSizeBytes,
    string ReleaseNotes,
    string MinimumDbVersion,
    bool PublishAsCurrent);

/// <summary>
/// Unlike the save request, the manifest carries Product and PublishedAtUtc but has no
/// PackageFileName or PublishAsCurrent.
/// </summary>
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

public sealed record LocalLicenseProjection(
    string LicenseType,
    string ActivationStatus,
    int TrialDaysRemaining,
    string LicenseCodeHash,
    bool TamperSuspected,
    bool TrialStartedThisRun,
    bool ExpiredThisRun);
