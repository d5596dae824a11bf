namespace GarviLio.Pro.Api.Licensing;

public sealed record LocalLicenseStatus(bool IsAllowed, string ErrorCode, string LicenseType, string ActivationStatus);

/// <summary>
/// Decides from the stored licence token alone, without calling the licence server: an activated
/// full licence or a trial is allowed, anything else is refused.
/// </summary>
public sealed class LocalLicenseGuardService(LocalLicenseStateStore states, LocalMachineFingerprintService machine, LocalLicenseTokenValidator validator)
{
    public LocalLicenseStatus GetStatus()
    {
        var token = states.Load()?.Token;
        if (string.IsNullOrWhiteSpace(token)) return new(false, "license_required", "none", "not_started");
        // Tokens signed for the legacy fingerprint stay valid, as on the desktop.
        var claims = validator.Validate(token, machine.GetFingerprint()) ?? validator.Validate(token, machine.GetLegacyFingerprint());
        if (claims is null) return new(false, "license_required", "none", "not_started");
        var allowed = (string.Equals(claims.LicenseType, "full", StringComparison.OrdinalIgnoreCase) && string.Equals(claims.ActivationStatus, "activated", StringComparison.OrdinalIgnoreCase))
            || string.Equals(claims.LicenseType, "trial", StringComparison.OrdinalIgnoreCase);
        return new(allowed, allowed ? "" : "license_expired", claims.LicenseType, claims.ActivationStatus);
    }
}
