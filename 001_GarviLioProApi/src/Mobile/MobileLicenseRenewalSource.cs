using GarviLio.Pro.Api.Licensing;
using GarviLio.Pro.Core.Ops;

namespace GarviLio.Pro.Api.Mobile;

/// <summary>
/// Status is the licence server's answer, or license_required when no licence key is stored and
/// license_server_unavailable when the server sent nothing.
/// </summary>
public sealed record MobileLicenseRenewal(string Status);

/// <summary>
/// Checks the stored licence key with the licence server; with the connector enabled the request
/// carries its key and an activated answer is staged for the next start.
/// </summary>
public sealed class MobileLicenseRenewalSource(LocalLicenseStateStore states, ILicenseMachineFingerprint machine, LocalLicenseTokenValidator validator, ClientLicenseApiClient licenses, IMobileConnectorPreparation? preparation = null) : IMobileLicenseRenewalSource
{
    public async Task<MobileLicenseRenewal> CheckAsync(CancellationToken cancellationToken)
    {
        var key = states.Load()?.LicenseKey;
        if (string.IsNullOrWhiteSpace(key)) return new("license_required");
        var fingerprint = machine.GetFingerprint();
        var request = new LicenseCheckRequest(key, fingerprint, fingerprint[..10], Environment.MachineName, Environment.OSVersion.VersionString,
            typeof(MobileLicenseRenewalSource).Assembly.GetName().Version?.ToString(3) ?? "", "stable", false, machine.GetLegacyFingerprint());
        if (preparation != null) request = await preparation.PrepareAsync(request, cancellationToken);
        if (await licenses.CheckLicenseAsync(request, cancellationToken) is not { } response) return new("license_server_unavailable");
        if (preparation != null) await preparation.StageAsync(response, validator.Validate(response.Token, fingerprint), cancellationToken);
        return new(response.Status);
    }
}
