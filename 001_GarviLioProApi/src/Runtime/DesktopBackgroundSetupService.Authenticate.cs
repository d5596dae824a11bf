using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;

namespace GarviLio.Pro.Api.Runtime;

internal sealed partial class DesktopBackgroundSetupService
{
    /// <summary>
    /// Checks the desktop's access token as the bearer handler does; a malformed token fails as a
    /// SecurityTokenException too.
    /// </summary>
    private static ClaimsPrincipal Authenticate(string token, JwtBearerOptions options)
    {
        try { return new JwtSecurityTokenHandler { MapInboundClaims = options.MapInboundClaims }.ValidateToken(token, options.TokenValidationParameters, out _); }
        catch (ArgumentException error) { throw new SecurityTokenException("background_installer_authentication_required", error); }
    }
}
