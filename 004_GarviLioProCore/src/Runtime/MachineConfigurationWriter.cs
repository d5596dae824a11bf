/*
 * Builds the machine-wide desktop settings JSON and writes it to appsettings.json in the common
 * application data DorleRa folder. WriteJsonWithElevationFallbackAsync first tries a direct write.
 * After an access or I/O failure, it stages the JSON in a per-user folder instead. It then starts
 * an elevated PowerShell that creates the target folder and copies the staged file over the
 * target.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace GarviLio.Pro.Core.Runtime;

/// <summary>
/// Writes deployment configuration into shared ProgramData. If the process is not
/// elevated, a narrow UAC copy is used instead of granting standard users broad
/// write access to the machine-wide deployment root.
/// </summary>
public sealed class MachineConfigurationWriter
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    public string DesktopSettingsPath => Path.Combine(CommonDataDirectory(), "appsettings.json");
    /// <summary>
    /// Only checks that the API settings file exists; its contents are not read.
    /// </summary>
    public bool HasApiMachineSettings => File.Exists(Path.Combine(CommonDataDirectory(), "api-appsettings.json"));

    public async Task WriteDesktopSettingsAsync(string mode, string baseUrl, int apiPort)
    {
        var normalizedMode = NormalizeMode(mode);
        var normalizedBaseUrl = string.IsNullOrWhiteSpace(baseUrl)
            ? $"http://localhost:{apiPort.ToString(CultureInfo.InvariantCulture)}"
            : baseUrl.Trim().TrimEnd('/');
        var payload = new
        {
            Mode = normalizedMode,
            Deployment = new
            {
                BaseUrl = normalizedBaseUrl,
                LocalApiExecutable = @"api\GarviLio.Pro.Api.exe",
                LocalApiInstallTimeoutSeconds = 30
            },
            ClientRegistration = new
            {
                ServerBaseUrl = normalizedBaseUrl
            }
        };
        await WriteJsonWithElevationFallbackAsync(DesktopSettingsPath, payload);
    }

    private static async Task WriteJsonWithElevationFallbackAsync(string targetPath, object payload)
    {
        var json = JsonSerializer.Serialize(payload, JsonOptions);
        try
        {
            // Only access and I/O failures fall through to the elevated path; other exceptions
            // propagate.
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath) ?? CommonDataDirectory());
            await File.WriteAllTextAsync(targetPath, json, Encoding.UTF8);
            return;
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (IOException)
        {
        }

        var tempPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DorleRa",
            $"machine-settings-{Guid.NewGuid():N}.json");
        Directory.CreateDirectory(Path.GetDirectoryName(tempPath) ?? Path.GetTempPath());
        await File.WriteAllTextAsync(tempPath, json, Encoding.UTF8);

        // Both paths sit in single-quoted PowerShell literals. Stop turns any failing command into
        // a nonzero exit code, which is checked below.
        var script = "$ErrorActionPreference = 'Stop'; " +
            $"$target = '{EscapePowerShell(targetPath)}'; " +
            "$dir = Split-Path -Parent $target; " +
            "New-Item -ItemType Directory -Path $dir -Force | Out-Null; " +
            $"Copy-Item -LiteralPath '{EscapePowerShell(tempPath)}' -Destination $target -Force";
        // Double quotes are backtick-escaped so the script stays one -Command argument.
        var startInfo = new ProcessStartInfo
        {
            FileName = "powershell",
            Arguments = "-NoProfile -ExecutionPolicy Bypass -Command \"" +
                script.Replace("\"", "`\"", StringComparison.Ordinal) + "\"",
            UseShellExecute = true,
            Verb = "runas"
        };
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("machine_config_elevation_failed");
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
            throw new InvalidOperationException("machine_config_write_failed");
    }

    private static string CommonDataDirectory() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorleRa");

    private static string NormalizeMode(string mode)
    {
        // Anything other than standalone, server or client becomes standalone. For example, "
        // Server " gives "server" and "admin" gives "standalone".
        var value = string.IsNullOrWhiteSpace(mode) ? "standalone" : mode.Trim().ToLowerInvariant();
        return value is "standalone" or "server" or "client" ? value : "standalone";
    }

    /// <summary>
    /// Doubles single quotes for a single-quoted literal, so a'b becomes a''b.
    /// </summary>
    private static string EscapePowerShell(string value) => value.Replace("'", "''", StringComparison.Ordinal);
}
