/*
 * Builds the status the shell shows: version text, whether the licence server's health endpoint
 * answers, and a licence description. GetSnapshotAsync probes the server with one HttpClient that
 * has a four-second timeout, then asks the licence gate for a decision. All text comes from
 * application resources, falling back to the resource key itself. Dispose releases the HttpClient.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.Ops;
using DorleRa.Ops;

namespace DorleRa.Shared.Shell;

public sealed record ShellStatusSnapshot(
    string VersionText,
    bool IsOnline,
    string ConnectivityText,
    string LicenseText,
    bool IsLicenseAllowed);

public sealed class ShellStatusService : IDisposable
{
    private readonly AppSettings _settings;
    private readonly ClientLicenseGateService _licenseGate;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(4) };

    public ShellStatusService(AppSettings settings)
    {
        _settings = settings;
        _licenseGate = new ClientLicenseGateService(settings);
    }

    public async Task<ShellStatusSnapshot> GetSnapshotAsync(CancellationToken cancellationToken)
    {
        // The steps run one after the other; the online flag comes only from the health probe and
        // is independent of the licence decision.
        var isOnline = await CheckLicenseServerAsync(cancellationToken);
        var decision = await _licenseGate.EvaluateAsync(cancellationToken);
        return new ShellStatusSnapshot(
            FormatVersion(),
            isOnline,
            isOnline ? Text("ShellStatus.Online") : Text("ShellStatus.Offline"),
            FormatLicense(decision),
            decision.Authorized);
    }

    private async Task<bool> CheckLicenseServerAsync(CancellationToken cancellationToken)
    {
        // Disabled licensing or a blank base URL counts as offline without sending any request.
        if (!_settings.Licensing.Enabled || string.IsNullOrWhiteSpace(_settings.Licensing.BaseUrl))
        {
            return false;
        }

        try
        {
            // Forcing exactly one trailing slash makes the relative path extend the base; without
            // it, the last segment of the base path would be replaced.
            var baseUrl = _settings.Licensing.BaseUrl.TrimEnd('/') + "/";
            using var response = await _http.GetAsync(new Uri(new Uri(baseUrl), "v1/health"), cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            // Any failure, including timeout or cancellation, reports offline instead of throwing.
            return false;
        }
    }

    private static string FormatVersion()
    {
        var assembly = typeof(App).Assembly;
        // Tries the informational version, then the file's product version, then a three-part
        // assembly version, then a fixed default.
        var version = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? FileVersionInfo.GetVersionInfo(assembly.Location).ProductVersion
            ?? assembly.GetName().Version?.ToString(3)
            ?? "1.0.0";
        // Drops build metadata after '+', so 1.4.2+abc123 becomes 1.4.2; a '+' at index 0 is kept.
        var plus = version.IndexOf('+', StringComparison.Ordinal);
        if (plus > 0)
        {
            version = version[..plus];
        }

        return string.Format(Text("ShellStatus.VersionFormat"), version);
    }

    private static string FormatLicense(ClientLicenseDecision decision)
    {
        // Licence types match case-insensitively; null or unrecognised types fall through to the
        // unknown text.
        if (string.Equals(decision.LicenseType, "trial", StringComparison.OrdinalIgnoreCase))
        {
            return string.Format(Text("ShellStatus.TrialFormat"), decision.TrialDaysRemaining);
        }

        if (string.Equals(decision.LicenseType, "full", StringComparison.OrdinalIgnoreCase))
        {
            return Text("ShellStatus.LicenseActivated");
        }

        if (string.Equals(decision.LicenseType, "expired", StringComparison.OrdinalIgnoreCase))
        {
            return Text("ShellStatus.TrialExpired");
        }

        return Text("ShellStatus.LicenseUnknown");
    }

    private static string Text(string key)
        => System.Windows.Application.Current.TryFindResource(key) as string ?? key;

    public void Dispose()
        => _http.Dispose();
}
