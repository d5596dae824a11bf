using Microsoft.Extensions.Options;

namespace GarviLio.Pro.Api.Ops;

/// <summary>
/// Installations are keyed by the machine fingerprint, upper-case hex as the desktop computes it;
/// the short id is its first ten characters, as the desktop shows it.
/// </summary>
public sealed class InstallationIdentityService
{
    public string NormalizeFingerprint(string fingerprint) =>
        string.IsNullOrWhiteSpace(fingerprint) ? throw new InvalidOperationException("machine_fingerprint_required") : fingerprint.Trim().ToUpperInvariant();

    public string BuildShortId(string fingerprint) => fingerprint[..Math.Min(10, fingerprint.Length)];
}

/// <summary>
/// Online while last seen within OfflineAfterMinutes (at least one minute, as reconciliation
/// counts it); a null last-seen means seen now, as at registration.
/// </summary>
public sealed class InstallationStatusService(IOptions<OpsOptions> options)
{
    public string ResolveStatus(DateTimeOffset now, DateTimeOffset? lastSeen) =>
        (lastSeen ?? now) >= now.AddMinutes(-Math.Max(1, options.Value.OfflineAfterMinutes)) ? "online" : "offline";
}

public sealed record InstallationLicensing(string LicenseType, string ActivationStatus);

/// <summary>
/// Stores licence values lower-case, as the summary counts them; a value not sent is "unknown".
/// </summary>
public sealed class InstallationLicensingProjectionService
{
    public InstallationLicensing Normalize(string? licenseType, string? activationStatus) => new(Value(licenseType), Value(activationStatus));

    private static string Value(string? value) => string.IsNullOrWhiteSpace(value) ? "unknown" : value.Trim().ToLowerInvariant();
}

/// <summary>
/// Outdated when the client says so, or when the latest available version is higher than the
/// current one (pre-release and build suffixes ignored).
/// </summary>
public sealed class InstallationUpdateProjectionService
{
    public bool ResolveOutdated(string? currentVersion, string? latestAvailableVersion, bool clientReportsOutdated) =>
        clientReportsOutdated || (Parse(currentVersion) is { } current && Parse(latestAvailableVersion) is { } latest && latest > current);

    private static Version? Parse(string? value) => Version.TryParse(value?.Split('-', '+')[0], out var version) ? version : null;
}
