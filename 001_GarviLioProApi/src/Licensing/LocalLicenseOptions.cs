namespace GarviLio.Pro.Api.Licensing;

/// <summary>
/// Bound from the "Licensing" section, the desktop's section name for the same four values.
/// </summary>
public sealed class LocalLicenseOptions
{
    public bool Enabled { get; set; } = true;
    public string BaseUrl { get; set; } = "";
    public string Issuer { get; set; } = "garvilio-license";
    public string Audience { get; set; } = "garvilio-pro-desktop";
}
