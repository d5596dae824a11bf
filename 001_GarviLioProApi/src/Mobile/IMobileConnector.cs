using GarviLio.Pro.Api.Licensing;
using GarviLio.Pro.Core.Ops;

namespace GarviLio.Pro.Api.Mobile;

/// <summary>
/// Leave validation after a network-free mobile start. Preparation never installs the full license or store permit;
/// staging validates the edge response and claims before either secure file is used by runtime.
/// </summary>
public interface IMobileConnectorPreparation
{
    /// <summary>
    /// Yields the request to send; nothing is installed at this step.
    /// </summary>
    Task<LicenseCheckRequest> PrepareAsync(LicenseCheckRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// Validation happens here, before runtime uses either secure file.
    /// </summary>
    Task StageAsync(LicenseCheckResponse response, LocalLicenseClaims claims, CancellationToken cancellationToken);
}

/// <summary>Concrete mobile live-listing state. Restart-staged renewals arrive only through preparation.</summary>
public interface IMobileLicense
{
    /// <summary>
    /// Renewals staged for restart do not change this until preparation delivers them.
    /// </summary>
    bool IsAllowed();
}
