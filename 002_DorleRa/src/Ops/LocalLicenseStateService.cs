/*
 * Returns the license service's telemetry projection, using settings loaded when the instance is
 * created.
 */
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.Ops;

namespace DorleRa.Ops;

public sealed class LocalLicenseStateService
{
    private readonly ClientLicenseGateService _license = new(AppSettings.Load());

    public LocalLicenseProjection GetProjection() => _license.GetTelemetryProjection();
}
