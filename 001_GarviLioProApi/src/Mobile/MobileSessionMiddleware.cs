/*
 * Authenticates requests that the mobile options classify as mobile by resolving a session cookie
 * and building the request principal from the session's user. Non-mobile requests pass through
 * untouched. The login, logout and refresh endpoints run with an anonymous principal. Every other
 * mobile request without a valid session is answered here with 401.
 */
using System.Security.Claims;
using Microsoft.Extensions.Options;

namespace GarviLio.Pro.Api.Mobile;

public sealed class MobileSessionMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context, IOptions<MobileAccessOptions> configuration, MobileSessionService sessions)
    {
        if (!configuration.Value.IsMobile(context)) { await next(context); return; }
        // Clears any identity set earlier, so a mobile request is never authorized by some other
        // scheme.
        context.User = new ClaimsPrincipal(new ClaimsIdentity());
        var path = context.Request.Path;
        if (path == "/mobile/auth/login" || path == "/mobile/auth/logout" || path == "/mobile/auth/refresh") { await next(context); return; }
        // A missing cookie is passed on as null, and the session service decides how to treat it.
        if (await sessions.ResolveAsync(context.Request.Cookies["__Host-GarviLio-Mobile"]) is not { } mobileSession)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await context.Response.WriteAsJsonAsync(new { error = "mobile_session_required" });
            return;
        }
        var user = mobileSession.User;
        // The non-null authentication type marks the identity as authenticated, and each
        // permission becomes its own "permission" claim.
        context.User = new ClaimsPrincipal(new ClaimsIdentity(new[]
        {
            new Claim(ClaimTypes.NameIdentifier, user.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            new Claim(ClaimTypes.Name, user.Username),
            new Claim(ClaimTypes.Role, user.RoleId),
            new Claim("database_generation", mobileSession.DatabaseGeneration.ToString(System.Globalization.CultureInfo.InvariantCulture))
        }.Concat(user.Permissions.Select(p => new Claim("permission", p))), "MobileSession"));
        // Code further down can read the resolved user directly, without rebuilding it from the
        // claims.
        context.Items[typeof(Auth.AuthUser)] = user;
        await next(context);
    }
}
