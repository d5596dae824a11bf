namespace GarviLio.Pro.Api.Auth;

/// <summary>
/// Bound from the "Jwt" section. SigningKey is the HMAC-SHA256 key as UTF-8 text.
/// </summary>
public sealed class JwtOptions
{
    public string Issuer { get; set; } = "GarviLio.Pro.Api";
    public string Audience { get; set; } = "GarviLio.Pro.Desktop";
    public string SigningKey { get; set; } = "";
    public int AccessTokenMinutes { get; set; } = 480;
}
