using System.Diagnostics;
using System.Net.Http;
using System.Globalization;
using System.IO.Pipes;
using System.Text.Json;
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.Runtime;
using GarviLio.Pro.Core.Runtime.Handoff;

namespace DorleRa.Runtime;

/// <summary>
/// Brings the API to ready before login: starts the bundled API process when this machine hosts
/// it and nothing answers, then polls /health/ready until ready or Api.StartupTimeoutSeconds.
/// Failures are the api_* codes App maps. Dispose stops the process it started.
/// </summary>
public sealed class ApiHostManager : IDisposable
{
    private readonly AppSettings _settings;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(3) };
    private Process? _process;

    public ApiHostManager(AppSettings settings) => _settings = settings;

    public bool BackgroundSetupInProgress { get; private set; }

    /// <summary>
    /// Only an API process this client started can hand its runtime to the background service.
    /// </summary>
    public bool CanInstallBackgroundApi => OperatingSystem.IsWindows() && _process is { HasExited: false } && !BackgroundSetupInProgress;

    public async Task EnsureReadyAsync(bool shouldStartLocalApi, CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow.AddSeconds(Math.Max(1, _settings.Api.StartupTimeoutSeconds));
        var result = await ApiReadinessProbe.CheckAsync(_http, _settings.Api.BaseUrl, cancellationToken);
        // An API that answers at all is never started a second time, nor one the managed
        // background service hosts.
        if (!result.Ready && result.Error == "api_unreachable" && shouldStartLocalApi && _process is not { HasExited: false }
            && !BackgroundApiHosting.IsManaged())
            StartProcess();
        while (!result.Ready)
        {
            if (result.Error == "api_health_protocol_required") throw new InvalidOperationException(result.Error);
            if (_process is { HasExited: true })
                throw new InvalidOperationException("api_process_exited_" + _process.ExitCode.ToString(CultureInfo.InvariantCulture));
            if (DateTime.UtcNow >= deadline)
                throw new InvalidOperationException(result.Error == "api_unreachable" ? "api_startup_timeout" : result.Error);
            await Task.Delay(500, cancellationToken);
            result = await ApiReadinessProbe.CheckAsync(_http, _settings.Api.BaseUrl, cancellationToken);
        }
    }

    private void StartProcess()
    {
        var path = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, _settings.Api.ExecutablePath));
        if (!File.Exists(path)) throw new InvalidOperationException("api_executable_missing");
        var start = new ProcessStartInfo(path)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(path)!
        };
        // The command line wins over the API's own "urls" setting.
        start.ArgumentList.Add("--urls");
        start.ArgumentList.Add(_settings.Api.BaseUrl);
        // Names this desktop as the owner, which opens the API's background-setup channel to it.
        start.Environment["GARVILIO_HOST_OWNER"] = "desktop";
        start.Environment["GARVILIO_HOST_OWNER_PID"] = Environment.ProcessId.ToString(CultureInfo.InvariantCulture);
        _process = Process.Start(start) ?? throw new InvalidOperationException("api_executable_missing");
    }

    /// <summary>
    /// Starts the approved background installer for a new operation, asks the API process over
    /// its setup pipe (one JSON line each way) to hand its runtime to that operation, and waits
    /// for the installer to finish.
    /// </summary>
    public async Task InstallBackgroundApiAsync(AuthSession session)
    {
        if (!OperatingSystem.IsWindows() || _process is not { HasExited: false } api)
            throw new InvalidOperationException("background_installer_local_request_required");
        if (BackgroundSetupInProgress) throw new InvalidOperationException("background_installer_busy");
        BackgroundSetupInProgress = true;
        try
        {
            var operationId = Guid.NewGuid().ToString("N");
            using var broker = await BackgroundBrokerLauncher.LaunchAsync(operationId);
            await using (var pipe = new NamedPipeClientStream(".", "GarviLio.Pro.DesktopSetup." + api.Id, PipeDirection.InOut, PipeOptions.Asynchronous))
            {
                await pipe.ConnectAsync(10_000);
                // The API's DesktopSetupChannel speaks length-prefixed frames of camelCase JSON.
                await RuntimeHandoffFrames.WriteAsync(pipe, JsonSerializer.SerializeToUtf8Bytes(new { operationId, accessToken = session.AccessToken }), CancellationToken.None);
                using var reply = JsonDocument.Parse(await RuntimeHandoffFrames.ReadAsync(pipe, 16384, CancellationToken.None));
                if (reply.RootElement.GetProperty("status").GetString() != "transferred")
                    throw new InvalidOperationException(reply.RootElement.GetProperty("code").GetString() is { Length: > 0 } code ? code : "background_installer_failed");
            }
            await broker.Process.WaitForExitAsync();
            if (broker.Process.ExitCode != 0) throw new InvalidOperationException("background_installer_failed");
        }
        finally
        {
            BackgroundSetupInProgress = false;
        }
    }

    public void Dispose()
    {
        try
        {
            if (_process is { HasExited: false }) _process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // Exited meanwhile.
        }
        _process?.Dispose();
        _process = null;
        _http.Dispose();
    }
}
