namespace DorleRa.Ops;

/// <summary>
/// What the licence gate keeps between runs; ClientLicenseStateStore saves it DPAPI-protected.
/// </summary>
public sealed class ClientLicenseState
{
    public string? Token { get; set; }
    public string? LicenseKey { get; set; }
    public string? TrialSubject { get; set; }
    public string? LastLicenseType { get; set; }
    public string? LastActivationStatus { get; set; }
    public string? LastInstallationId { get; set; }
    public DateTimeOffset LastSavedUtc { get; set; }
    public DateTimeOffset? LastServerTimeUtc { get; set; }
}

public static class LicensePolicy
{
    /// <summary>
    /// The stored state shows a trial once it names a trial subject or last held a trial or an
    /// expired trial; the machine sentinel (TrialSentinelService) is checked besides.
    /// </summary>
    public static bool IsTrialEverUsed(string? lastLicenseType, string? trialSubject) =>
        !string.IsNullOrWhiteSpace(trialSubject)
        || string.Equals(lastLicenseType, "trial", StringComparison.OrdinalIgnoreCase)
        || string.Equals(lastLicenseType, "expired", StringComparison.OrdinalIgnoreCase);
}
