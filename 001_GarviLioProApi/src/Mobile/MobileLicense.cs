using GarviLio.Pro.Api.Licensing;
using Microsoft.Extensions.Options;

namespace GarviLio.Pro.Api.Mobile;

/// <summary>
/// Remote access as the stored licence grants it: an activated full licence whose remote access
/// has not expired. The claims are read once, so a renewal staged for restart takes effect only
/// with the next start.
/// </summary>
public sealed class MobileLicense(ILocalLicenseStateReader states, ILicenseMachineFingerprint machine, LocalLicenseTokenValidator validator, IOptions<LocalLicenseOptions> options, TimeProvider clock) : IMobileLicense
{
    private readonly Lazy<LocalLicenseClaims?> _claims = new(() => states.Load()?.Token is { Length: > 0 } token
        ? validator.Validate(token, machine.GetFingerprint()) ?? validator.Validate(token, machine.GetLegacyFingerprint())
        : null);

    public bool IsAllowed() => options.Value.Enabled
        && _claims.Value is { LicenseType: "full", ActivationStatus: "activated", RemoteAccess: true, RemoteAccessExpiresAt: { } expires }
        && expires > clock.GetUtcNow();
}
