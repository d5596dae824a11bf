/*
 * Declares one cancellable async check returning a MobileLicenseRenewal.
 */
using GarviLio.Pro.Core.Ops;

namespace GarviLio.Pro.Api.Mobile;

public interface IMobileLicenseRenewalSource
{
    Task<MobileLicenseRenewal> CheckAsync(CancellationToken cancellationToken);
}
