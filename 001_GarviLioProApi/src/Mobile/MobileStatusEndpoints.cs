/*
 * Maps two endpoints that require authorization. Each parses the NameIdentifier claim as a user id
 * and reloads the user through AuthService, returning 401 when the claim or the user is missing
 * and 403 for non-admins. The GET reports whether mobile access is enabled and whether the public
 * origin may be shown, based on the license and origin verification. The POST asks
 * MobileDeviceService to revoke all of the caller's devices. Both responses are marked no-store.
 */
using System.Security.Claims;
using GarviLio.Pro.Api.Auth;
using GarviLio.Pro.Api.Licensing;
using GarviLio.Pro.Core.Settings;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;

namespace GarviLio.Pro.Api.Mobile;

public static class MobileStatusEndpoints
{
    /// <summary>
    /// Small protected widget/status feed.
    /// </summary>
    public static IEndpointRouteBuilder MapMobileStatusEndpoints(
        this IEndpointRouteBuilder app)
    {
        app.MapGet("/network/mobile-access", async (
            HttpContext context, AuthService auth, IMobileLicense license,
            IOptions<MobileAccessOptions> configuration,
            MobileOriginVerifier verification) =>
        {
            // An absent or non-numeric claim yields 401 before any lookup.
            if (!long.TryParse(context.User.FindFirstValue(
                    ClaimTypes.NameIdentifier), out long userId))
            {
                return Results.Unauthorized();
            }
            AuthUser? user = await auth.GetUserAsync(userId);
            if (user is null) return Results.Unauthorized();
            if (user.RoleId != "admin") return Results.Forbid();

            MobileAccessOptions mobile = configuration.Value;
            // Both the license check and the origin verification result feed the options' decision
            // on whether to advertise.
            bool verified = mobile.CanAdvertisePublicOrigin(
                license.IsAllowed(), verification.IsVerified);
            // no-store keeps clients and proxies from caching status that can change with the
            // license or verification.
            context.Response.Headers.CacheControl = "no-store";
            // The origin, with a trailing "/" appended, is returned only when verified; otherwise
            // the field is null.
            return Results.Ok(new MobileAccessStatus(
                mobile.Enabled, verified,
                verified ? mobile.PublicOrigin + "/" : null));
        }).RequireAuthorization();

        // Admin "log out everywhere": revokes every mobile device
        // owned by this account.
        app.MapPost("/network/mobile-access/revoke-devices", async (
            HttpContext context,
            AuthService auth,
            MobileDeviceService devices) =>
        {
            if (!long.TryParse(context.User.FindFirstValue(
                    ClaimTypes.NameIdentifier), out long userId))
            {
                return Results.Unauthorized();
            }
            AuthUser? user = await auth.GetUserAsync(userId);
            if (user is null) return Results.Unauthorized();
            if (user.RoleId != "admin") return Results.Forbid();

            // A null token with all: true scopes the revocation to user.Id rather than to a single
            // device.
            await devices.RevokeAsync(null, user.Id, context, all: true);
            context.Response.Headers.CacheControl = "no-store";
            return Results.NoContent();
        }).RequireAuthorization();
        return app;
    }
}
