/*
 * Reports this desktop installation to an ops service, and no failure of that reporting may affect
 * the app. StartAsync registers the installation, then sends trial, expiry and open events, then
 * starts a background loop that sends a heartbeat and update status on a fixed period. StopAsync
 * sends a close event and stops that loop. The shared state is the server-issued installation id,
 * which is persisted to a local JSON file. Every send path first tries to register while the id is
 * null and sends nothing if registration still fails. Exceptions from transport, probing and state
 * saving are swallowed so the app keeps working offline.
 */
using System.Net.Http;
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.Ops;
using GarviLio.Pro.Core.Runtime;
using System.Text.Json;

namespace DorleRa.Ops;

public sealed class OpsTelemetryService : IDisposable
{
    private readonly AppSettings _settings;
    private readonly OpsTelemetryApiClient _api;
    private readonly MachineFingerprintService _fingerprint = new();
    private readonly LocalLicenseStateService _license = new();
    /// <summary>
    /// Used only by the local API readiness probe; the 4-second timeout bounds each probe alongside
    /// the linked token in GetLocalApiStatusAsync.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// Cancelled by StopAsync and Dispose. Its token reaches registration, version updates, the
    /// heartbeat loop and the probe, so one cancel stops all of them.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly string _statePath;
    private Task? _heartbeatLoop;
    /// <summary>
    /// Null until a saved id is loaded or registration succeeds; every sender checks it before
    /// calling the API.
    /// </summary>
    private long? _installationId;

    public OpsTelemetryService(AppSettings settings)
    {
        _settings = settings;
        _api = new OpsTelemetryApiClient(settings.Ops.BaseUrl, settings.Ops.ApiKey);
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorleRa");
        Directory.CreateDirectory(root);
        _statePath = Path.Combine(root, "ops-state.json");
        // A saved id lets events and heartbeats go out even when the registration at startup
        // fails. A missing or unreadable file leaves it null.
        _installationId = LoadState()?.InstallationId;
    }

    public async Task StartAsync()
    {
        // When ops is disabled, nothing is sent and no heartbeat loop exists, so StopAsync later
        // has no loop to wait for.
        if (!_settings.Ops.Enabled)
        {
            return;
        }

        var cancellationToken = _cts.Token;
        // Registration runs on every start, even with a saved id, so the server sees current
        // machine, license and version data. A success overwrites and re-saves the id.
        await RegisterOrUpdateInstallationAsync();

        var projection = _license.GetProjection();
        if (projection.TrialStartedThisRun)
        {
            await TrySendEventAsync("trial_started", "Local trial started", cancellationToken);
        }

        if (projection.ExpiredThisRun)
        {
            await TrySendEventAsync("license_expired", "Local trial expired", cancellationToken);
        }

        await TrySendEventAsync("app_opened", "Desktop app opened", cancellationToken);

        // If StopAsync or Dispose cancelled during the awaits above, the loop is never started.
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // Task.Run gets CancellationToken.None so the delegate always runs; the loop ends through
        // the token it is given. The task is kept so StopAsync can wait for it.
        _heartbeatLoop = Task.Run(() => RunHeartbeatLoopAsync(cancellationToken), CancellationToken.None);
    }

    public async Task StopAsync(TimeSpan? timeout = null)
    {
        // The close event gets its own deadline, 2 seconds by default, and is linked to _cts so an
        // earlier cancel also aborts it.
        using var shutdownCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        shutdownCts.CancelAfter(timeout ?? TimeSpan.FromSeconds(2));

        if (_settings.Ops.Enabled)
        {
            await TrySendEventAsync("app_closed", "Desktop app closed", shutdownCts.Token);
        }
        // Cancelling only after app_closed is sent matters: cancelling first would cancel the
        // linked token and the close event could never go out.
        _cts.Cancel();
        try
        {
            if (_heartbeatLoop is not null)
            {
                // WaitAsync throws TimeoutException if the loop has not ended within 2 seconds;
                // the catch below absorbs that.
                await _heartbeatLoop.WaitAsync(TimeSpan.FromSeconds(2));
            }
        }
        catch
        {
            // Telemetry must never hold up shutdown indefinitely.
        }
    }

    public async Task NotifyVersionChangedAsync()
    {
        if (!_settings.Ops.Enabled)
        {
            return;
        }

        var update = BuildUpdateProjection();
        if (_installationId is null)
        {
            await RegisterOrUpdateInstallationAsync();
        }

        // Registration may have failed again, in which case the version update is dropped.
        if (_installationId is null)
        {
            return;
        }

        try
        {
            var request = new OpsUpdateStatusRequest(
                update.CurrentVersion,
                update.CurrentChannel,
                update.LatestAvailableVersion,
                update.IsOutdated,
                update.LastUpdateCheckAt,
                update.LastUpdateResult);
            await _api.SendUpdateStatusAsync(_installationId.Value, request, _cts.Token);
        }
        catch
        {
            // Telemetry stays best-effort.
        }
    }

    private async Task RegisterOrUpdateInstallationAsync()
    {
        try
        {
            var response = await _api.RegisterOrUpdateInstallationAsync(await BuildRegistrationRequestAsync(), _cts.Token);
            // A null response leaves the current id and the saved file untouched.
            if (response is null)
            {
                return;
            }

            _installationId = response.InstallationId;
            // The id is set before saving, so if the file write throws, the id still holds for
            // this run but is lost on restart.
            SaveState(new OpsLocalState { InstallationId = response.InstallationId });
        }
        catch
        {
            // Best-effort only. Local app behavior must not rely on ops success.
        }
    }

    private async Task RunHeartbeatLoopAsync(CancellationToken cancellationToken)
    {
        // The period is HeartbeatMinutes clamped to at least one minute; for example, 0 or -5
        // gives a one-minute period.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(Math.Max(1, _settings.Ops.HeartbeatMinutes)));
        // The first heartbeat goes out as soon as the loop starts. Later ones follow each timer
        // tick.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                if (_installationId is null)
                {
                    await RegisterOrUpdateInstallationAsync();
                }

                if (_installationId is not null)
                {
                    await _api.SendHeartbeatAsync(_installationId.Value, await BuildHeartbeatRequestAsync(), cancellationToken);
                    await _api.SendUpdateStatusAsync(_installationId.Value, BuildUpdateStatusRequest(), cancellationToken);
                }
            }
            catch
            {
                // Swallow transport issues. The local app should keep working offline/local-only.
            }

            try
            {
                // Cancellation surfaces here as OperationCanceledException, which ends the loop
                // normally instead of faulting the task.
                await timer.WaitForNextTickAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task TrySendEventAsync(string eventType, string message, CancellationToken cancellationToken)
    {
        try
        {
            if (_installationId is null)
            {
                await RegisterOrUpdateInstallationAsync();
            }

            if (_installationId is null)
            {
                return;
            }

            // During shutdown the token is StopAsync's deadline-limited token, so a slow server
            // cannot delay closing beyond it.
            await _api.SendEventAsync(_installationId.Value, new OpsEventRequest(eventType, message), cancellationToken);
        }
        catch
        {
            // Best-effort only.
        }
    }

    private async Task<OpsRegistrationRequest> BuildRegistrationRequestAsync()
    {
        var fingerprint = _fingerprint.GetFingerprint();
        var shortId = _fingerprint.GetShortId();
        var license = _license.GetProjection();
        var update = BuildUpdateProjection();
        // The probe can take up to 4 seconds, so building a registration or heartbeat request
        // waits on it.
        var apiStatus = await GetLocalApiStatusAsync();

        return new OpsRegistrationRequest(
            MachineFingerprint: fingerprint,
            MachineShortId: shortId,
            MachineName: Environment.MachineName,
            WindowsUser: Environment.UserName,
            OsVersion: Environment.OSVersion.VersionString,
            AppVersion: update.CurrentVersion,
            BuildNumber: GetBuildNumber(),
            Channel: update.CurrentChannel,
            AppEdition: _settings.Ops.AppEdition,
            LicenseType: license.LicenseType,
            ActivationStatus: license.ActivationStatus,
            LicenseCodeHash: license.LicenseCodeHash,
            TrialDaysRemaining: license.TrialDaysRemaining,
            TamperSuspected: license.TamperSuspected,
            LocalApiStatus: apiStatus,
            ApiMode: ResolveApiMode(),
            UpdateEnabled: update.UpdateEnabled,
            LastUpdateCheckAt: update.LastUpdateCheckAt,
            IsUpdateAvailable: update.IsOutdated,
            LatestAvailableVersion: update.LatestAvailableVersion,
            InstallationSource: "installer");
    }

    private async Task<OpsHeartbeatRequest> BuildHeartbeatRequestAsync()
    {
        var license = _license.GetProjection();
        var update = BuildUpdateProjection();
        var apiStatus = await GetLocalApiStatusAsync();

        return new OpsHeartbeatRequest(
            AppVersion: update.CurrentVersion,
            BuildNumber: GetBuildNumber(),
            Channel: update.CurrentChannel,
            LicenseType: license.LicenseType,
            ActivationStatus: license.ActivationStatus,
            LicenseCodeHash: license.LicenseCodeHash,
            TrialDaysRemaining: license.TrialDaysRemaining,
            TamperSuspected: license.TamperSuspected,
            LocalApiStatus: apiStatus,
            ApiMode: ResolveApiMode(),
            LastErrorCode: null,
            UpdateEnabled: update.UpdateEnabled,
            LastUpdateCheckAt: update.LastUpdateCheckAt,
            IsUpdateAvailable: update.IsOutdated,
            LatestAvailableVersion: update.LatestAvailableVersion,
            PayloadJson: JsonSerializer.Serialize(new {
                machine = Environment.MachineName,
                user = Environment.UserName,
                appMode = _settings.AppMode
            }));
    }

    private OpsUpdateStatusRequest BuildUpdateStatusRequest()
    {
        var update = BuildUpdateProjection();
        return new OpsUpdateStatusRequest(
            update.CurrentVersion,
            update.CurrentChannel,
            update.LatestAvailableVersion,
            update.IsOutdated,
            update.LastUpdateCheckAt,
            update.LastUpdateResult);
    }

    private UpdateProjection BuildUpdateProjection()
    {
        var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(App).Assembly.Location).ProductVersion
            ?? typeof(App).Assembly.GetName().Version?.ToString(3)
            ?? "1.0.0";
        // The running version is reported as the latest and never outdated, with the check time
        // set to now and the result "up_to_date".
        return new UpdateProjection(
            CurrentVersion: version,
            CurrentChannel: _settings.Ops.Channel,
            LatestAvailableVersion: version,
            IsOutdated: false,
            LastUpdateCheckAt: DateTimeOffset.UtcNow,
            LastUpdateResult: "up_to_date",
            UpdateEnabled: true);
    }

    private async Task<string> GetLocalApiStatusAsync()
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(4));
            var result = await ApiReadinessProbe.CheckAsync(_http, _settings.Api.BaseUrl, timeout.Token);
            // Mapping: ready gives "healthy"; the "api_unreachable" error gives "unreachable"; any
            // other error gives "error". Any exception, including the 4-second timeout, gives
            // "unreachable" below.
            return result.Ready
                ? "healthy"
                : result.Error == "api_unreachable"
                    ? "unreachable"
                    : "error";
        }
        catch
        {
            return "unreachable";
        }
    }

    /// <summary>
    /// Only "Standalone", in any letter case, gives "standalone"; any other value, including null,
    /// gives "remote_server".
    /// </summary>
    private string ResolveApiMode()
        => string.Equals(_settings.AppMode, "Standalone", StringComparison.OrdinalIgnoreCase)
            ? "standalone"
            : "remote_server";

    private static string GetBuildNumber()
        => typeof(App).Assembly.GetName().Version?.Revision.ToString() ?? "0";

    private OpsLocalState? LoadState()
    {
        if (!File.Exists(_statePath))
        {
            return null;
        }

        try
        {
            // Corrupt JSON is caught and treated like a missing file.
            return JsonSerializer.Deserialize<OpsLocalState>(File.ReadAllText(_statePath));
        }
        catch
        {
            return null;
        }
    }

    private void SaveState(OpsLocalState state)
    {
        // Overwrites the whole file; only the installation id is stored.
        File.WriteAllText(_statePath, JsonSerializer.Serialize(state));
    }

    /// <summary>
    /// Dispose sends no close event and does not wait for the loop. StopAsync must run first,
    /// because it reads _cts.Token and that token cannot be read once _cts is disposed.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        _http.Dispose();
        _cts.Dispose();
    }

    /// <summary>
    /// The shape of ops-state.json.
    /// </summary>
    private sealed class OpsLocalState
    {
        public long InstallationId { get; set; }
    }
}
