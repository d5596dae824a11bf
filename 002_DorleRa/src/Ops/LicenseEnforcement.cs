/*
 * Decides whether the desktop app may run by combining a signed token cached on disk with calls to
 * a licensing server. ClientLicenseGateService loads persisted state from ClientLicenseStateStore,
 * accepts the cached token while its offline window holds, and otherwise refreshes a full license
 * or a trial over the network, falling back to cached tokens when the server can't be reached.
 * Server responses carrying a token are saved before they are checked locally against this
 * machine's fingerprint or its legacy fingerprint. A machine-level trial sentinel is checked
 * alongside the stored state so that deleting the state file does not grant a new trial.
 * LicenseAccessCoordinator turns API license error codes into a gate dialog on the UI thread and
 * shuts the app down if the dialog is not accepted.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Diagnostics;
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.Ops;
using GarviLio.Pro.Core.Runtime;

namespace DorleRa.Ops;

/// <summary>
/// Every public method reloads state from the store rather than keeping it in memory, so each call
/// sees whatever the last Save wrote, including saves made during the same call.
/// </summary>
public sealed class ClientLicenseGateService
{
    private readonly AppSettings _settings;
    private readonly ClientLicenseTokenValidator _validator;
    private readonly ClientLicenseApiClient _api;
    /// <summary>
    /// Each Load reads and decrypts the state file again; the object it returns is a snapshot, and
    /// later saves do not update it.
    /// </summary>
    private readonly ClientLicenseStateStore _store = new();
    private readonly MachineFingerprintService _fingerprint = new();

    public ClientLicenseGateService(AppSettings settings)
    {
        _settings = settings;
        _validator = new ClientLicenseTokenValidator(settings.Licensing);
        _api = new ClientLicenseApiClient(settings.Licensing.BaseUrl);
    }

    /// <summary>
    /// Tries the sources in order: the cached token with no network call, then a license-key
    /// refresh, then a trial refresh, then the cached token as a last resort. An authorized server
    /// answer always beats a cached one.
    /// </summary>
    public async Task<ClientLicenseDecision> EvaluateAsync(CancellationToken cancellationToken)
    {
        ClientLicenseState? state = _store.Load();
        if (state is null)
        {
            if (TrialSentinelService.HasTrialBeenUsed())
            {
                // Sentinel alive even though the stored state vanished.
                // Refuse a fresh auto-trial — treat as expired.
                return new ClientLicenseDecision(false, "expired", "expired", 0, "License.TrialExpired",
                    AllowTrialStart: false, AllowActivation: true);
            }

            return ClientLicenseDecisionFactory.NeedIdentity();
        }

        // DetectTampering still runs inside BuildMachineContext, so the tamper flag sent to the
        // server can be true even though false is passed here.
        LicenseMachineContext machine = BuildMachineContext(tamperSuspected: false);
        // Clock rollback tampering: client time is > 1h in past vs last save
        bool clockRolledBack = state.LastSavedUtc != default &&
                               DateTimeOffset.UtcNow < state.LastSavedUtc.AddHours(-1);

        ClientLicenseDecision? localDecision = DecisionFromToken(state.Token, machine.MachineFingerprint);
        // Fast path with no network call. Example: last saved 12:00 and now 10:30 means 10:30 <
        // 11:00, so the clock counts as rolled back and the server is consulted; at 11:30 the fast
        // path may still apply if OfflineUntil has not passed.
        if (localDecision?.Authorized == true && !clockRolledBack && IsWithinOfflineWindow(state.Token, machine.MachineFingerprint))
        {
            return localDecision;
        }

        // A stored license key takes precedence over a trial subject, so an activated install
        // never re-requests a trial while the key branch returns.
        if (!string.IsNullOrWhiteSpace(state.LicenseKey))
        {
            ClientLicenseDecision? fullDecision = await TryRefreshLicenseAsync(state.LicenseKey, machine, cancellationToken);
            if (fullDecision is not null && fullDecision.Authorized)
            {
                return fullDecision;
            }

            // The server was reached but did not authorize, or was unreachable, yet the cached
            // token still validates in its primary window and the clock looks sane, so it is kept.
            if (localDecision?.Authorized == true && !clockRolledBack)
            {
                return localDecision;
            }

            if (fullDecision is null && !clockRolledBack)
            {
                // Server unreachable: honor an activated license from the cached token
                // so a network blip can't lock a paying customer out.
                ClientLicenseDecision? offlineActivated = OfflineActivatedDecision(state.Token, machine.MachineFingerprint);
                if (offlineActivated is not null)
                {
                    return offlineActivated;
                }
            }

            // The server answered with a non-authorized result, which is returned and skips the
            // trial branch. Only a failed network call (null) falls through to the trial check
            // below.
            if (fullDecision is not null)
            {
                return fullDecision;
            }
        }

        // Also reached with a license key present when the refresh failed on the network and no
        // offline-activated decision applied.
        if (!string.IsNullOrWhiteSpace(state.TrialSubject))
        {
            ClientLicenseDecision? refreshed = await TryRefreshTrialAsync(state.TrialSubject, machine, cancellationToken);
            if (refreshed is not null && refreshed.Authorized)
            {
                return refreshed;
            }

            if (localDecision?.Authorized == true && !clockRolledBack)
            {
                return localDecision;
            }

            if (refreshed is not null)
            {
                return refreshed;
            }
        }

        // Final fallback re-validates the same cached token; with no valid token, identity is
        // requested.
        return DecisionFromToken(state.Token, machine.MachineFingerprint) ?? ClientLicenseDecisionFactory.NeedIdentity();
    }

    /// <summary>
    /// Auto-starts a trial only when evaluation reports status "not_started" (case-insensitive).
    /// Any other unauthorized status, such as expired or network_required, is returned unchanged.
    /// </summary>
    public async Task<ClientLicenseDecision> EvaluateOrStartTrialAsync(CancellationToken cancellationToken)
    {
        ClientLicenseDecision decision = await EvaluateAsync(cancellationToken);
        if (decision.Authorized)
        {
            return decision;
        }

        if (!string.Equals(decision.Status, "not_started", StringComparison.OrdinalIgnoreCase))
        {
            return decision;
        }

        LicenseMachineContext machine = BuildMachineContext(tamperSuspected: false);
        // The subject is derived from the machine short id, e.g. short id "AB12" gives
        // "auto-AB12".
        return await StartTrialAsync(AutoTrialSubject(machine), cancellationToken);
    }

    public async Task<ClientLicenseDecision> StartTrialAsync(string subject, CancellationToken cancellationToken)
    {
        // Trial already used → do not issue a new trial; force the gate onto the
        // "expired / activate license" path by returning a non-allowed decision
        // that the UI surfaces.
        if (HasTrialHistory())
        {
            return new ClientLicenseDecision(false, "expired", "expired", 0, "License.TrialExpired",
                AllowTrialStart: false, AllowActivation: true);
        }

        // Checked after trial history, so a machine that has already used its trial gets "expired"
        // even with a blank subject.
        if (string.IsNullOrWhiteSpace(subject))
        {
            return new ClientLicenseDecision(false, "none", "missing_identity", 0, "License.IdentityRequired", AllowTrialStart: true, AllowActivation: true);
        }

        LicenseMachineContext machine = BuildMachineContext(tamperSuspected: false);
        // The trimmed subject fills three request fields. The legacy fingerprint is sent only when
        // it differs from the current one, otherwise null.
        TrialStartRequest request = new(
            subject.Trim(),
            machine.MachineFingerprint,
            machine.MachineShortId,
            machine.MachineName,
            machine.OsVersion,
            machine.AppVersion,
            machine.Channel,
            machine.TamperSuspected,
            subject.Trim(),
            subject.Trim(),
            LegacyFingerprintFor(machine));

        // Any exception, including cancellation, and a null response both map to NetworkRequired;
        // server-side rejections arrive as response statuses and go through SaveTrialResponse.
        try
        {
            TrialStartResponse? response = await _api.StartTrialAsync(request, cancellationToken);
            if (response is null)
            {
                return ClientLicenseDecisionFactory.NetworkRequired();
            }

            return SaveTrialResponse(subject.Trim(), response, machine);
        }
        catch
        {
            return ClientLicenseDecisionFactory.NetworkRequired();
        }
    }

    /// <summary>
    /// Activation talks to the server directly and ignores the cached token; a successful check
    /// overwrites the stored token and key.
    /// </summary>
    public async Task<ClientLicenseDecision> ActivateAsync(string licenseKey, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            // Cannot use a trial slot as "unknown" here — frame as no-key guidance.
            bool canTrial = !HasTrialHistory();
            return new ClientLicenseDecision(false, "none", "missing_license_key", 0, "License.KeyRequired", AllowTrialStart: canTrial, AllowActivation: true);
        }

        LicenseMachineContext machine = BuildMachineContext(tamperSuspected: false);
        var (decision, networkFailed) = await TryRefreshLicenseWithDiagAsync(licenseKey.Trim(), machine, cancellationToken);
        if (decision is not null) return decision;
        // A null decision here comes from the refresh helper, which returns null only together
        // with networkFailed set.
        return networkFailed
            ? ClientLicenseDecisionFactory.NetworkRequired()
            : new ClientLicenseDecision(false, "invalid", "invalid", 0, "License.KeyInvalid", AllowTrialStart: true, AllowActivation: true);
    }

    /// <summary>
    /// Validates with the current fingerprint only, with no legacy fallback, so a token bound to
    /// the legacy fingerprint reports "unknown". Tamper and trial-started flags are always false in
    /// this projection.
    /// </summary>
    public LocalLicenseProjection GetTelemetryProjection()
    {
        string fingerprint = _fingerprint.GetFingerprint();
        ClientLicenseClaims? claims = _validator.Validate(_store.Load()?.Token, fingerprint, true);
        if (claims is null)
        {
            return new LocalLicenseProjection(
                LicenseType: "unknown",
                ActivationStatus: "unknown",
                TrialDaysRemaining: 0,
                LicenseCodeHash: null,
                TamperSuspected: false,
                TrialStartedThisRun: false,
                ExpiredThisRun: false);
        }

        int trialDays = RemainingTrialDays(claims);
        string normalized = ClientLicenseDecisionFactory.NormalizeLicenseType(claims);
        return new LocalLicenseProjection(
            LicenseType: normalized,
            ActivationStatus: claims.ActivationStatus,
            TrialDaysRemaining: trialDays,
            LicenseCodeHash: claims.LicenseKeyId,
            TamperSuspected: false,
            TrialStartedThisRun: false,
            ExpiredThisRun: string.Equals(normalized, "expired", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Re-posts the start-trial request with the stored subject to get a fresh token. Returns null
    /// on a null response or any exception, so EvaluateAsync can fall back to the cached token.
    /// </summary>
    private async Task<ClientLicenseDecision?> TryRefreshTrialAsync(string subject, LicenseMachineContext machine, CancellationToken cancellationToken)
    {
        try
        {
            TrialStartResponse? response = await _api.StartTrialAsync(
                new TrialStartRequest(
                    subject,
                    machine.MachineFingerprint,
                    machine.MachineShortId,
                    machine.MachineName,
                    machine.OsVersion,
                    machine.AppVersion,
                    machine.Channel,
                    machine.TamperSuspected,
                    subject,
                    subject,
                    LegacyFingerprintFor(machine)),
                cancellationToken);

            return response is null ? null : SaveTrialResponse(subject, response, machine);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The flag separates "server unreachable" (null response or exception) from a real server
    /// verdict. ActivateAsync uses it to choose between NetworkRequired and KeyInvalid.
    /// </summary>
    private async Task<(ClientLicenseDecision? decision, bool networkFailed)> TryRefreshLicenseWithDiagAsync(string licenseKey, LicenseMachineContext machine, CancellationToken cancellationToken)
    {
        try
        {
            LicenseCheckResponse? response = await _api.CheckLicenseAsync(
                new LicenseCheckRequest(
                    licenseKey,
                    machine.MachineFingerprint,
                    machine.MachineShortId,
                    machine.MachineName,
                    machine.OsVersion,
                    machine.AppVersion,
                    machine.Channel,
                    machine.TamperSuspected,
                    LegacyFingerprintFor(machine)),
                cancellationToken);

            if (response is null)
            {
                StartupDiagnostics.Log("license_refresh: response null (network/NoContent)");
                return (null, networkFailed: true);
            }

            StartupDiagnostics.Log($"license_refresh: server status={response.Status}; hasToken={!string.IsNullOrWhiteSpace(response.Token)}");
            // Anything other than "activated" with a non-empty token is a rejection: nothing is
            // saved, and the server's status becomes the reason and message key.
            if (!string.Equals(response.Status, "activated", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(response.Token))
            {
                return (new ClientLicenseDecision(false, "invalid", response.Status, 0, ClientLicenseDecisionFactory.StatusMessage(response.Status), AllowTrialStart: true, AllowActivation: true), networkFailed: false);
            }

            // Merges into the existing state so fields such as TrialSubject survive an activation.
            // Save also stamps LastSavedUtc, which the rollback check compares against.
            ClientLicenseState state = _store.Load() ?? new ClientLicenseState();
            state.Token = response.Token;
            state.LicenseKey = licenseKey.Trim();
            state.LastServerTimeUtc = response.ServerTimeUtc;
            state.LastInstallationId = response.InstallationId;
            state.LastLicenseType = "full";
            state.LastActivationStatus = "activated";
            _store.Save(state);

            ClientLicenseDecision? returned = DecisionFromToken(response.Token, machine.MachineFingerprint);
            if (returned is not null) return (returned, networkFailed: false);

            // Access is granted only through a signed token that validates locally.
            StartupDiagnostics.Log("license_refresh: server reported activated but local token validation failed; fp=" + machine.MachineFingerprint.Substring(0,10) + "; access refused");
            return (new ClientLicenseDecision(false, "invalid", "invalid", 0, "License.KeyInvalid", AllowTrialStart: true, AllowActivation: true), 
                networkFailed: false);

        }
        catch (Exception ex)
        {
            // Exceptions are logged by type and message only, and are treated the same as an
            // unreachable server.
            StartupDiagnostics.Log("license_refresh: exception " + ex.GetType().Name + ": " + ex.Message);
            return (null, networkFailed: true);
        }
    }

    /// <summary>
    /// Used by EvaluateAsync, which needs only the decision; null still means the network failed.
    /// </summary>
    private async Task<ClientLicenseDecision?> TryRefreshLicenseAsync(string licenseKey, LicenseMachineContext machine, CancellationToken cancellationToken)
    {
        var (dec, _) = await TryRefreshLicenseWithDiagAsync(licenseKey, machine, cancellationToken);
        return dec;
    }
    /// <summary>
    /// Persists the response only when it carries a token. The decision prefers the signed token
    /// and falls back to the raw status when no token validates.
    /// </summary>
    private ClientLicenseDecision SaveTrialResponse(string subject, TrialStartResponse response, LicenseMachineContext machine)
    {
        if (!string.IsNullOrWhiteSpace(response.Token))
        {
            ClientLicenseState state = _store.Load() ?? new ClientLicenseState();
            state.Token = response.Token;
            state.TrialSubject = subject;
            state.LastServerTimeUtc = response.ServerTimeUtc;
            state.LastInstallationId = response.InstallationId;
            // The comparison is exact and case-sensitive: only "trial" is recorded as trial, and
            // any other status is recorded as expired.
            state.LastLicenseType = response.Status == "trial" ? "trial" : "expired";
            state.LastActivationStatus = response.Status;
            _store.Save(state);

            // First successful trial start → burn the machine-level sentinel so
            // future "new local state" cannot grant unlimited fresh trials.
            if (string.Equals(response.Status, "trial", StringComparison.OrdinalIgnoreCase)
                && response.TrialStartedAt is { } startedAt
                && response.TrialExpiresAt is { } expiresAt)
            {
                TrialSentinelService.MarkTrialUsed(machine.MachineFingerprint, startedAt, expiresAt);
            }
        }

        // A token that validates decides the outcome, whatever the response status says.
        ClientLicenseDecision? decision = DecisionFromToken(response.Token, machine.MachineFingerprint);
        if (decision is not null)
        {
            return decision;
        }

        // No valid token and a non-trial status: the trial is refused and only activation is
        // offered.
        if (!string.Equals(response.Status, "trial", StringComparison.OrdinalIgnoreCase))
        {
            return new ClientLicenseDecision(false, "expired",
                response.Status,
                0,
                ClientLicenseDecisionFactory.StatusMessage(response.Status),
                AllowTrialStart: false,
                AllowActivation: true);
        }

        // Status is "trial" but no token validated: access is granted from the response's expiry
        // date alone.
        return new ClientLicenseDecision(true, "trial", "trial",
            ClientLicenseDecisionFactory.RemainingTrialDays(response.TrialExpiresAt),
            "License.TrialActive",
            AllowTrialStart: true,
            AllowActivation: true);
    }

    /// <summary>
    /// Returns null when both fingerprint schemes give the same id, so the server is not sent a
    /// duplicate.
    /// </summary>
    private string? LegacyFingerprintFor(LicenseMachineContext machine)
    {
        string legacyId = _fingerprint.GetLegacyFingerprint();
        return string.Equals(legacyId, machine.MachineFingerprint, StringComparison.Ordinal) ? null : legacyId;
    }

    /// <summary>
    /// Requires the primary validity window. Tries the current fingerprint first and the legacy one
    /// only if they differ; null means no token validates for either.
    /// </summary>
    private ClientLicenseDecision? DecisionFromToken(string? token, string machineFingerprint)
    {
        ClientLicenseClaims? claims = _validator.Validate(token, machineFingerprint, true);
        if (claims is null)
        {
            // Tolerate cached tokens that were signed against the legacy
            // fingerprint so customers keep their session across the
            // fingerprint algorithm upgrade.
            string legacyId = _fingerprint.GetLegacyFingerprint();
            if (legacyId != machineFingerprint)
            {
                claims = _validator.Validate(token, legacyId, true);
            }
        }
        return claims is null ? null : ClientLicenseDecisionFactory.FromClaims(claims);
    }

    /// <summary>
    /// Lenient accept path used ONLY when the licensing server is unreachable.
    /// Honors a previously server-activated full license token even if outside
    /// the primary window; does NOT extend trial expiry offline.
    /// </summary>
    private ClientLicenseDecision? OfflineActivatedDecision(string? token, string machineFingerprint)
    {
        // The primary-window requirement is dropped here, so a token past that window can still
        // authorize, but only for a full, activated license (case-insensitive).
        ClientLicenseClaims? claims = _validator.Validate(token, machineFingerprint, requirePrimaryWindow: false);
        if (claims is null || !string.Equals(claims.LicenseType, "full", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(claims.ActivationStatus, "activated", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        ClientLicenseDecision decision = ClientLicenseDecisionFactory.FromClaims(claims);
        return decision is not null && decision.Authorized ? decision : null;
    }

    /// <summary>
    /// Uses the same validation and legacy fallback as DecisionFromToken, then also requires the
    /// present time to be before the token's OfflineUntil; an invalid token counts as outside the
    /// window.
    /// </summary>
    private bool IsWithinOfflineWindow(string? token, string machineFingerprint)
    {
        ClientLicenseClaims? claims = _validator.Validate(token, machineFingerprint, true);
        if (claims is null)
        {
            string legacyId = _fingerprint.GetLegacyFingerprint();
            if (legacyId != machineFingerprint)
            {
                claims = _validator.Validate(token, legacyId, true);
            }
        }
        return claims is not null && DateTimeOffset.UtcNow < claims.OfflineUntil;
    }

    /// <summary>
    /// Runs DetectTampering on every call, which loads the store again. App version falls back from
    /// the file ProductVersion to the three-part assembly version, e.g. "2.4.1", and then to
    /// "1.0.0".
    /// </summary>
    private LicenseMachineContext BuildMachineContext(bool tamperSuspected)
    {
        bool effectiveTamper = tamperSuspected || DetectTampering();
        return new LicenseMachineContext(
            MachineFingerprint: _fingerprint.GetFingerprint(),
            MachineShortId: _fingerprint.GetShortId(),
            MachineName: Environment.MachineName,
            OsVersion: Environment.OSVersion.VersionString,
            AppVersion: FileVersionInfo.GetVersionInfo(typeof(App).Assembly.Location).ProductVersion
                        ?? typeof(App).Assembly.GetName().Version?.ToString(3)
                        ?? "1.0.0",
            Channel: _settings.Licensing.Channel,
            TamperSuspected: effectiveTamper);
    }

    /// <summary>
    /// Any one of three signals counts as tampering: the sentinel reports tampering, the clock is
    /// more than an hour behind the last save, or the sentinel shows a used trial while the stored
    /// state has no trace of one.
    /// </summary>
    private bool DetectTampering()
    {
        if (TrialSentinelService.DetectSentinelTampering())
        {
            return true;
        }

        // Local clock rolled back by > 1h versus last save (clock-rewind attack).
        ClientLicenseState? state = _store.Load();
        if (state is not null && state.LastSavedUtc != default &&
            DateTimeOffset.UtcNow < state.LastSavedUtc.AddHours(-1))
        {
            return true;
        }

        // Expected state was wiped while sentinel still asserts a trial was used
        // → suspicious (state deletion / profile swap).
        if (TrialSentinelService.HasTrialBeenUsed() &&
            state is not null &&
            string.IsNullOrWhiteSpace(state.TrialSubject) &&
            !string.Equals(state.LastLicenseType, "trial", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(state.LastLicenseType, "expired", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    private static int RemainingTrialDays(ClientLicenseClaims claims)
    {
        return ClientLicenseDecisionFactory.RemainingTrialDays(claims.TrialExpiresAt);
    }

    private static string AutoTrialSubject(LicenseMachineContext machine)
    {
        return $"auto-{machine.MachineShortId}";
    }

    /// <summary>True if a trial was already issued for this machine (local state or sentinel).</summary>
    private bool HasTrialHistory()
    {
        // Local state is checked first; the sentinel still catches a used trial after the state
        // file is deleted or unreadable.
        ClientLicenseState? state = _store.Load();
        if (state is not null && LicensePolicy.IsTrialEverUsed(state.LastLicenseType, state.TrialSubject))
        {
            return true;
        }

        return TrialSentinelService.HasTrialBeenUsed();
    }
}

/// <summary>
/// State lives in a single file under the shared CommonApplicationData folder and is encrypted with
/// DPAPI at machine scope, so every user account on the machine reads the same license state.
/// </summary>
public sealed class ClientLicenseStateStore
{
    /// <summary>
    /// Passed to both Protect and Unprotect; changing it makes existing files unreadable, and Load
    /// then returns null as on a fresh install.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GarviLio.PRO.LicenseState.v2");
    private static readonly JsonSerializerOptions SerializerOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };
    private readonly string _path;

    public ClientLicenseStateStore()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorleRa");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "license-state-v2.dat");
    }

    public ClientLicenseState? Load()
    {
        ClientLicenseState? state = null;
        // One-time migration from the older per-user file, which is protected at CurrentUser
        // scope. It is re-saved at machine scope and the old file is deleted only after a
        // successful parse.
        if (!File.Exists(_path))
        {
            try
            {
                string oldPath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorleRa"), "license-state-v2.dat");
                if (File.Exists(oldPath))
                {
                    byte[] legacyBytes = File.ReadAllBytes(oldPath);
                    state = JsonSerializer.Deserialize<ClientLicenseState>(ProtectedData.Unprotect(legacyBytes, Entropy, DataProtectionScope.CurrentUser), SerializerOptions);
                    if (state is not null)
                    {
                        Save(state);
                        try { File.Delete(oldPath); } catch { }
                        return state;
                    }
                }
            }
            catch { }
        }
        
        if (!File.Exists(_path))
        {
            return null;
        }

        // A corrupt or undecryptable file yields null just like a missing one; EvaluateAsync then
        // relies on the trial sentinel to refuse a new trial.
        try
        {
            byte[] encrypted = File.ReadAllBytes(_path);
            byte[] plain = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.LocalMachine);
            return JsonSerializer.Deserialize<ClientLicenseState>(plain, SerializerOptions);
        }
        catch
        {
            return null;
        }
    }

    public void Save(ClientLicenseState state)
    {
        // Mutates the caller's object, so the timestamp the rollback check uses is also visible on
        // the in-memory state.
        state.LastSavedUtc = DateTimeOffset.UtcNow;

        byte[] json = JsonSerializer.SerializeToUtf8Bytes(state, SerializerOptions);
        byte[] encrypted = ProtectedData.Protect(json, Entropy, DataProtectionScope.LocalMachine);
        File.WriteAllBytes(_path, encrypted);
    }
}

/// <summary>
/// Static, so at most one gate prompt is shown per process at a time, guarded by a flag.
/// </summary>
public static class LicenseAccessCoordinator
{
    /// <summary>
    /// Read and written only on the dispatcher thread through ShowGate, apart from the early read
    /// in HandleIfLicenseError, which ShowGate checks again.
    /// </summary>
    private static bool _isShowing;

    public static bool IsLicenseError(string? code)
    {
        return string.Equals(code, "license_required", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(code, "license_expired", StringComparison.OrdinalIgnoreCase);
    }

    public static void HandleIfLicenseError(string? code, System.Windows.Window? owner = null)
    {
        // Returns silently for non-license codes, while a gate is already showing, or when no WPF
        // application exists.
        if (!IsLicenseError(code) || _isShowing || System.Windows.Application.Current is null)
        {
            return;
        }

        System.Windows.Threading.Dispatcher dispatcher = System.Windows.Application.Current.Dispatcher;
        if (dispatcher.CheckAccess())
        {
            ShowGate(owner);
        }
        else
        {
            // Invoke blocks the calling thread until the gate closes, so a background API caller
            // waits for the user's choice.
            dispatcher.Invoke(() => ShowGate(owner));
        }
    }

    private static void ShowGate(System.Windows.Window? owner)
    {
        if (_isShowing)
        {
            return;
        }

        _isShowing = true;
        try
        {
            // A visible main window handles the block inside itself, so no modal window is opened
            // and the app is not shut down from here.
            if (System.Windows.Application.Current.MainWindow is MainWindow main && main.IsVisible)
            {
                main.ShowLicenseGateForApiBlock();
                return;
            }

            LicenseGateWindow window = new(GarviLio.Pro.Core.AppSettings.Load(), true);
            if (owner is not null)
            {
                window.Owner = owner;
            }

            // ShowDialog returns bool?, so both false and null (closed without a result) lead to
            // shutdown.
            if (window.ShowDialog() != true)
            {
                RequestApplicationShutdown();
            }
        }
        finally
        {
            // Reset in finally so that an exception from the dialog does not block every later
            // prompt.
            _isShowing = false;
        }
    }

    private static void RequestApplicationShutdown()
    {
        // Prefers the app's own shutdown routine and uses the plain WPF Shutdown only when the
        // current application is not App.
        if (System.Windows.Application.Current is App app)
        {
            app.RequestShutdown();
        }
        else
        {
            System.Windows.Application.Current.Shutdown();
        }
    }
}
