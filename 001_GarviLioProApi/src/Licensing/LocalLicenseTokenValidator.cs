using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace GarviLio.Pro.Api.Licensing;

public sealed record LocalLicenseClaims(
    string LicenseType,
    string ActivationStatus,
    bool RemoteAccess,
    DateTimeOffset? RemoteAccessExpiresAt,
    string InstallationId);

/// <summary>
/// A licence token is a JWT from the licence server, for the configured issuer and audience, still
/// valid, and bound to this machine by the SHA-256 of its fingerprint.
/// </summary>
public sealed class LocalLicenseTokenValidator(IOptions<LocalLicenseOptions> options)
{
    // The licence server's verification key is not part of this source; with no key no signature
    // verifies, so every token is refused.
    private static readonly SecurityKey[] LicenseServerKeys = [];

    public LocalLicenseClaims? Validate(string? token, string machineFingerprint)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        try
        {
            var principal = new JwtSecurityTokenHandler { MapInboundClaims = false }.ValidateToken(token, new TokenValidationParameters
            {
                ValidIssuer = options.Value.Issuer,
                ValidAudience = options.Value.Audience,
                IssuerSigningKeys = LicenseServerKeys,
                ClockSkew = TimeSpan.FromMinutes(5)
            }, out _);
            var binding = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machineFingerprint)));
            if (!string.Equals(principal.FindFirst("machine_binding_hash")?.Value, binding, StringComparison.OrdinalIgnoreCase)) return null;
            return new LocalLicenseClaims(
                principal.FindFirst("license_type")?.Value ?? "",
                principal.FindFirst("activation_status")?.Value ?? "",
                bool.TryParse(principal.FindFirst("remote_access")?.Value, out var remote) && remote,
                DateTimeOffset.TryParse(principal.FindFirst("remote_access_expires_at")?.Value, out var until) ? until : null,
                principal.FindFirst("installation_id")?.Value ?? "");
        }
        catch (Exception error) when (error is SecurityTokenException or ArgumentException)
        {
            return null;
        }
    }
}
