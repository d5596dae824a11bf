/*
 * Builds the mobile-setup consent record for a background install. It passes the stored license
 * token and this machine's fingerprint to the validator, and only when every license condition
 * holds does it return a version-1 object with the installation id, fingerprint, issuer and
 * audience.
 */
using System;
using GarviLio.Pro.Api.Licensing;
using Microsoft.Extensions.Options;

namespace GarviLio.Pro.Api.Runtime;

internal sealed class BackgroundMobileConsentCapture
{
    private readonly LocalLicenseStateStore _states;
    private readonly LocalMachineFingerprintService _machine;
    private readonly LocalLicenseTokenValidator _validator;
    private readonly IOptions<LocalLicenseOptions> _options;
    public BackgroundMobileConsentCapture(LocalLicenseStateStore states, LocalMachineFingerprintService machine, LocalLicenseTokenValidator validator, IOptions<LocalLicenseOptions> options)
    { _states = states; _machine = machine; _validator = validator; _options = options; }
    internal object Capture()
    {
        var fingerprint = _machine.GetFingerprint();
        var claims = _validator.Validate(_states.Load()?.Token, fingerprint);
        // All failures share one code: licensing disabled, null claims, a license that is not full
        // or not activated, no remote access, or an installation id that is not a hyphenated
        // (format D) GUID.
        if (!_options.Value.Enabled || claims == null || claims.LicenseType != "full" || claims.ActivationStatus != "activated" || !claims.RemoteAccess || !Guid.TryParseExact(claims.InstallationId, "D", out _))
            throw new InvalidOperationException("background_installer_remote_access_required");
        return new { version = 1, installationId = claims.InstallationId, fingerprint, issuer = _options.Value.Issuer, audience = _options.Value.Audience };
    }
}
