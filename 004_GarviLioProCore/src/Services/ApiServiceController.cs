/*
 * Queries, installs, starts and stops the API's Windows service by running sc.exe, plus netsh for
 * the firewall rule. A status query runs unelevated so its output can be read and parsed. Every
 * other action runs one cmd.exe command line elevated, then re-queries the status. Failures
 * surface as ApiServiceException carrying a code such as "service_query_failed",
 * "service_action_failed" or "service_admin_cancelled".
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;

namespace GarviLio.Pro.Core.Services;

/// <summary>
/// Status is "not_installed", "running", "stopped" or "unknown", and RawStatus holds the trimmed
/// sc.exe output.
/// </summary>
public sealed record ApiServiceStatus(string Status, bool IsRunning, string RawStatus);

public sealed class ApiServiceException : InvalidOperationException
{
    public ApiServiceException(string code, string message, Exception? innerException = null)
        : base(message, innerException) => Code = code;
    public string Code { get; }
}

/// <summary>
/// Drives the API's Windows service through sc.exe; install, start and stop run elevated (UAC),
/// and each returns the status read afterwards.
/// </summary>
public sealed class ApiServiceController(string serviceName) : IApiServiceController
{
    public async Task<ApiServiceStatus> GetStatusAsync()
    {
        var (exitCode, output) = await RunAsync("sc.exe", "query " + serviceName, elevated: false);
        // 1060: the service does not exist.
        if (exitCode == 1060) return new("not_installed", false, output.Trim());
        if (exitCode != 0) throw new ApiServiceException("service_query_failed", output.Trim());
        // Pending states such as START_PENDING contain neither word and map to "unknown".
        var status = output.Contains("RUNNING", StringComparison.Ordinal) ? "running"
            : output.Contains("STOPPED", StringComparison.Ordinal) ? "stopped" : "unknown";
        return new(status, status == "running", output.Trim());
    }

    public Task<ApiServiceStatus> StartAsync() => ElevatedAsync($"sc.exe start {serviceName}");

    public Task<ApiServiceStatus> StopAsync() => ElevatedAsync($"sc.exe stop {serviceName}");

    /// <summary>
    /// Replaces any existing service of that name, listening on every interface at the port; the
    /// firewall rule opens that TCP port inbound.
    /// </summary>
    public Task<ApiServiceStatus> InstallAsync(string apiExecutablePath, int port, bool createFirewallRule)
    {
        if (!File.Exists(apiExecutablePath))
            throw new ApiServiceException("service_api_missing", apiExecutablePath);
        var portText = port.ToString(CultureInfo.InvariantCulture);
        // "&" runs the next command even if stop or delete fails, as happens when no service
        // exists yet. "&&" runs start and the firewall rule only if the step before it succeeded.
        // The escaped inner quotes keep an executable path containing spaces intact in binPath.
        var command = $"sc.exe stop {serviceName} & sc.exe delete {serviceName} & " +
            $"sc.exe create {serviceName} binPath= \"\\\"{apiExecutablePath}\\\" --urls http://0.0.0.0:{portText}\" start= auto && " +
            $"sc.exe start {serviceName}";
        if (createFirewallRule)
            command += $" && netsh advfirewall firewall add rule name=\"{serviceName}\" dir=in action=allow protocol=TCP localport={portText}";
        return ElevatedAsync(command);
    }

    private async Task<ApiServiceStatus> ElevatedAsync(string command)
    {
        // With "/s", cmd strips only the outermost quotes, leaving the inner quoting of the
        // command intact. A non-zero exit code from the last command run counts as failure.
        var (exitCode, _) = await RunAsync("cmd.exe", "/s /c \"" + command + "\"", elevated: true);
        if (exitCode != 0) throw new ApiServiceException("service_action_failed", command);
        return await GetStatusAsync();
    }

    private static async Task<(int ExitCode, string Output)> RunAsync(string file, string arguments, bool elevated)
    {
        if (!OperatingSystem.IsWindows())
            throw new ApiServiceException("service_windows_required", "Windows services require Windows.");
        // Elevation goes through the shell, which cannot redirect output.
        var start = new ProcessStartInfo(file, arguments)
        {
            UseShellExecute = elevated,
            Verb = elevated ? "runas" : "",
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = !elevated
        };
        try
        {
            using var process = Process.Start(start) ?? throw new ApiServiceException("service_action_failed", file);
            // Elevated runs capture no output, so their result rests on the exit code alone.
            var output = elevated ? "" : await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            return (process.ExitCode, output);
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            // Native error 1223 is raised when the user declines the UAC prompt.
            throw new ApiServiceException("service_admin_cancelled", exception.Message, exception);
        }
    }
}
