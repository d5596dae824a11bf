/*
 * Turns license claims into a ClientLicenseDecision that carries authorization, a license type and
 * status, remaining trial days, a message key and the actions the user may take. FromClaims first
 * normalizes the type so that a trial past its expiry counts as expired, then picks one of three
 * outcomes. NeedIdentity and NetworkRequired return fixed unauthorized decisions. The records
 * below are plain data carriers for machine context and for trial, check and heartbeat requests.
 * Expiry checks and day counts read the current UTC clock, so the same claims can give different
 * decisions at different times.
 */
namespace GarviLio.Pro.Core.Ops;

using System;
using System.Text.Json;

/// <summary>
/// Builds client license decisions from license claims.
/// </summary>
public static class ClientLicenseDecisionFactory
{
    public static ClientLicenseDecision FromClaims(ClientLicenseClaims claims)
    {
        // The type is normalized before any branch, so an expired trial never reaches the trial
        // branch below.
        var effectiveType = NormalizeLicenseType(claims);
        // Both checks ignore case, and both must hold; a full license whose status is anything
        // other than activated falls through to the unauthorized result.
        if (string.Equals(effectiveType, "full", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(claims.ActivationStatus, "activated", StringComparison.OrdinalIgnoreCase))
        {
            return new ClientLicenseDecision(
                Authorized: true,
                LicenseType: "full",
                Status: "activated",
                TrialDaysRemaining: 0,
                UserMessageKey: "License.Activated",
                AllowTrialStart: false,
                AllowActivation: true,
                IsStale: false);
        }

        // Reached only when the type is still trial after normalization, which means the expiry is
        // missing or still in the future.
        if (string.Equals(effectiveType, "trial", StringComparison.OrdinalIgnoreCase))
        {
            return new ClientLicenseDecision(
                Authorized: true,
                LicenseType: "trial",
                Status: "trial",
                TrialDaysRemaining: RemainingTrialDays(claims.TrialExpiresAt),
                UserMessageKey: "License.TrialActive",
                AllowTrialStart: true,
                AllowActivation: true,
                IsStale: false);
        }

        // Everything else ends here: expired trials, unknown or null types, and full licenses that
        // are not activated. The raw activation status is kept and mapped to a message key.
        return new ClientLicenseDecision(
            Authorized: false,
            LicenseType: "expired",
            Status: claims.ActivationStatus,
            TrialDaysRemaining: 0,
            UserMessageKey: StatusMessage(claims.ActivationStatus),
            AllowTrialStart: false,
            AllowActivation: true,
            IsStale: false);
    }

    /// <summary>
    /// Unauthorized with no license yet, and both trial start and activation are offered.
    /// </summary>
    public static ClientLicenseDecision NeedIdentity()
    {
        return new ClientLicenseDecision(
            Authorized: false,
            LicenseType: "none",
            Status: "not_started",
            TrialDaysRemaining: 0,
            UserMessageKey: "License.IdentityPrompt",
            AllowTrialStart: true,
            AllowActivation: true,
            IsStale: false);
    }

    /// <summary>
    /// Unlike NeedIdentity, this decision does not allow starting a trial; only activation stays
    /// allowed.
    /// </summary>
    public static ClientLicenseDecision NetworkRequired()
    {
        return new ClientLicenseDecision(
            Authorized: false,
            LicenseType: "unknown",
            Status: "network_required",
            TrialDaysRemaining: 0,
            UserMessageKey: "License.NetworkRequired",
            AllowTrialStart: false,
            AllowActivation: true,
            IsStale: false);
    }

    public static string StatusMessage(string status)
    {
        // Null-conditional access sends a null status to the default key, and lowercasing makes
        // the match ignore case.
        return status?.ToLowerInvariant() switch
        {
            "expired" => "License.TrialExpired",
            "blocked" => "License.Blocked",
            "activation_limit_reached" => "License.ActivationLimitReached",
            "invalid" => "License.KeyInvalid",
            _ => "License.CheckFailed",
        };
    }

    public static string NormalizeLicenseType(ClientLicenseClaims claims)
    {
        // Only a trial whose expiry is at or before now becomes "expired". Any other type is
        // returned unchanged, with its original casing.
        return string.Equals(claims.LicenseType, "trial", StringComparison.OrdinalIgnoreCase) &&
               claims.TrialExpiresAt.HasValue &&
               DateTimeOffset.UtcNow >= claims.TrialExpiresAt.Value
            ? "expired"
            : claims.LicenseType;
    }

    public static int RemainingTrialDays(DateTimeOffset? trialExpiresAt)
    {
        if (!trialExpiresAt.HasValue)
        {
            // With no expiry, zero is reported even though FromClaims still authorizes such a
            // trial.
            return 0;
        }

        // A partial day counts as a whole one. For example, 36 hours left gives 1.5 days, which
        // rounds up to 2. A past expiry gives a negative value, which is clamped to 0.
        return Math.Max(0, (int)Math.Ceiling((trialExpiresAt.Value - DateTimeOffset.UtcNow).TotalDays));
    }
}

/// <summary>
/// Outcome of a licence check as built by ClientLicenseDecisionFactory.
/// </summary>
public sealed record ClientLicenseDecision(
    bool Authorized,
    string LicenseType,
    string Status,
    int TrialDaysRemaining,
    string UserMessageKey,
    bool AllowTrialStart,
    bool AllowActivation,
    bool IsStale = false);

/// <summary>
/// Machine context DTO.
/// </summary>
public sealed record LicenseMachineContext(
    string MachineFingerprint,
    string MachineShortId,
    string MachineName,
    string OsVersion,
    string AppVersion,
    string Channel,
    bool TamperSuspected);

/// <summary>
/// Trial start request DTO.
/// </summary>
public sealed record TrialStartRequest(
    string TrialSubject,
    string MachineFingerprint,
    string MachineShortId,
    string MachineName,
    string OsVersion,
    string AppVersion,
    string Channel,
    bool TamperSuspected,
    string ClientName,
    string ContactLabel,
    string? LegacyMachineFingerprint = null);

/// <summary>
/// License check request DTO.
/// </summary>
public sealed record LicenseCheckRequest(
    string LicenseKey,
    string MachineFingerprint,
    string MachineShortId,
    string MachineName,
    string OsVersion,
    string AppVersion,
    string Channel,
    bool TamperSuspected,
    string? LegacyMachineFingerprint = null,
    JsonElement? MobileConnectorPublicJwk = null);

/// <summary>
/// Heartbeat request DTO.
/// </summary>
public sealed record LicenseHeartbeatRequest(
    string InstallationId,
    string AppVersion,
    string Channel);
