using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using System.Text;
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.Ops;
using Microsoft.IdentityModel.Tokens;

namespace DorleRa.Ops;

/// <summary>
/// A licence token is a JWT from the licence server for the configured issuer and audience, bound
/// to this machine by the SHA-256 of its fingerprint.
/// </summary>
public sealed class ClientLicenseTokenValidator(LicensingSettings settings)
{
    // The licence server's verification key is not part of this source; with no key no signature
    // verifies, so every token is refused.
    private static readonly SecurityKey[] LicenseServerKeys = [];

    /// <summary>
    /// requirePrimaryWindow also requires the token's own validity period; without it an expired
    /// token still passes (the offline path for activated licences).
    /// </summary>
    public ClientLicenseClaims? Validate(string? token, string machineFingerprint, bool requirePrimaryWindow)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        try
        {
            var principal = new JwtSecurityTokenHandler { MapInboundClaims = false }.ValidateToken(token, new TokenValidationParameters
            {
                ValidIssuer = settings.Issuer,
                ValidAudience = settings.Audience,
                IssuerSigningKeys = LicenseServerKeys,
                ValidateLifetime = requirePrimaryWindow,
                ClockSkew = TimeSpan.FromMinutes(5)
            }, out _);
            string Claim(string name) => principal.FindFirst(name)?.Value ?? "";
            DateTimeOffset? Date(string name) => DateTimeOffset.TryParse(Claim(name), out var value) ? value : null;
            var binding = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machineFingerprint)));
            if (!string.Equals(Claim("machine_binding_hash"), binding, StringComparison.OrdinalIgnoreCase)) return null;
            return new ClientLicenseClaims(
                Claim("license_type"),
                Claim("activation_status"),
                Claim("installation_id"),
                binding,
                Date("offline_until") ?? DateTimeOffset.MinValue,
                Date("trial_started_at"),
                Date("trial_expires_at"),
                principal.FindFirst("trial_id")?.Value,
                Claim("license_key_id"),
                bool.TryParse(Claim("remote_access"), out var remote) && remote);
        }
        catch (Exception error) when (error is SecurityTokenException or ArgumentException)
        {
            return null;
        }
    }
}
