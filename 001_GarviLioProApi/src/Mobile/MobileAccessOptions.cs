/*
 * Holds mobile listener settings: Validate, only when enabled, requires a port in 1024–65535 and a
 * bare HTTPS origin, then trims PublicOrigin to scheme and authority; IsMobile matches requests by
 * local port.
 */
namespace GarviLio.Pro.Api.Mobile;

public sealed class MobileAccessOptions
{
    public bool Enabled { get; set; }
    public bool VerifyPublicOrigin { get; set; }
    public int Port { get; set; } = 5210;
    public string PublicOrigin { get; set; } = "";
    public bool AdvertiseOrigin { get; set; } = true;

    /// <summary>
    /// With VerifyPublicOrigin on, AdvertiseOrigin is ignored and the caller's originVerified
    /// decides; while disabled or unlicensed the result is false.
    /// </summary>
    public bool CanAdvertisePublicOrigin(bool licenseAllowed, bool originVerified = false)
        => Enabled && licenseAllowed && (VerifyPublicOrigin ? originVerified : AdvertiseOrigin);

    public bool IsMobile(Microsoft.AspNetCore.Http.HttpContext context)
        => Enabled
            && context.Connection.LocalPort == Port;

    public void Validate()
    {
        if (!Enabled) return;
        if (Port < 1024 || Port > 65535
            || !Uri.TryCreate(PublicOrigin, UriKind.Absolute, out var origin)
            || origin.Scheme != Uri.UriSchemeHttps
            || origin.AbsolutePath != "/"
            || origin.Query.Length > 0
            || origin.Fragment.Length > 0
            || origin.UserInfo.Length > 0)
            throw new InvalidOperationException("mobile_configuration_invalid");
        PublicOrigin = origin.GetLeftPart(UriPartial.Authority);
    }
}
