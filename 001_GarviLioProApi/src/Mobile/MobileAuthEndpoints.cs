/*
 * Maps the /mobile authentication routes. Login verifies credentials through AuthService for the
 * "mobile" channel. It then either registers a remembered device, setting both the session and
 * device cookies, or opens a plain session with only the session cookie. Refresh trades the device
 * cookie for a new pair. Logout revokes whichever cookies arrive and clears both. Revoke-all and
 * the two GET routes require an authenticated caller. Failures answer JSON of the form {error:
 * code} through Error.
 */
using System.Security.Claims;
using GarviLio.Pro.Api.Auth;
using Microsoft.Extensions.Options;

namespace GarviLio.Pro.Api.Mobile;

/// <summary>
/// RememberDevice defaults to false, so a body that leaves it out opens a plain session.
/// </summary>
public sealed record MobileLoginRequest(string Username, string Password, bool RememberDevice = false);

/// <summary>
/// Sign-in, refresh and sign-out of the mobile web app. The session and the remembered device
/// travel only as HttpOnly, Secure, same-site cookies.
/// </summary>
public static class MobileAuthEndpoints
{
    public static IEndpointRouteBuilder MapMobileAuthEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/mobile").WithTags("Mobile");
        // Only an active admin may open a mobile session; any other account is told no more than
        // a wrong password would be.
        group.MapPost("/auth/login", async (MobileLoginRequest request, AuthService auth, MobileSessionService sessions, MobileDeviceService devices, HttpContext context) =>
        {
            // Null usernames or passwords are replaced with empty strings before verification.
            if (await auth.AuthenticateAsync(new LoginRequest(request.Username ?? "", request.Password ?? "", "mobile"), context) is not { } verified)
                return Error(StatusCodes.Status401Unauthorized, "invalid_credentials");
            if (request.RememberDevice)
            {
                // A failed device registration gets the same "invalid_credentials" reply as a
                // wrong password.
                if (await devices.CreateAsync(verified, context) is not { } device) return Error(StatusCodes.Status401Unauthorized, "invalid_credentials");
                SetCookies(context, device);
                // The expiresAt returned is the access token's expiry, not the device cookie's.
                return Results.Ok(new { user = verified.User, expiresAt = device.ExpiresAt });
            }
            if (await sessions.CreateAsync(verified, context) is not { } session) return Error(StatusCodes.Status401Unauthorized, "invalid_credentials");
            SetCookie(context, MobileSessionService.CookieName, session.Token, session.ExpiresAt);
            return Results.Ok(new { user = verified.User, expiresAt = session.ExpiresAt });
        }).RequireRateLimiting("mobile-login");

        // A refused device cookie is dropped, so the app falls back to the sign-in page.
        group.MapPost("/auth/refresh", async (MobileDeviceService devices, HttpContext context) =>
        {
            if (await devices.RefreshAsync(context.Request.Cookies[MobileDeviceService.CookieName] ?? "", context) is not { } device)
            {
                // The cookie is deleted with the same attributes used to set it, with an expiry at
                // the Unix epoch.
                context.Response.Cookies.Delete(MobileDeviceService.CookieName, CookieOptions(DateTimeOffset.UnixEpoch));
                return Error(StatusCodes.Status401Unauthorized, "mobile_device_required");
            }
            SetCookies(context, device);
            return Results.Ok(new { expiresAt = device.ExpiresAt });
        }).RequireRateLimiting("mobile-refresh");

        group.MapPost("/auth/logout", async (MobileSessionService sessions, MobileDeviceService devices, HttpContext context) =>
        {
            // The session is revoked from its cookie, which may be absent.
            await sessions.RevokeAsync(context.Request.Cookies[MobileSessionService.CookieName], null, context);
            // The device is revoked only when its cookie is present.
            if (context.Request.Cookies[MobileDeviceService.CookieName] is { } device) await devices.RevokeAsync(device, null, context);
            ClearCookies(context);
            return Results.NoContent();
        });

        // Every device and session of the signed-in account, this one included.
        group.MapPost("/auth/revoke-all", async (MobileDeviceService devices, HttpContext context, ClaimsPrincipal principal) =>
        {
            // The account id is parsed invariantly from the NameIdentifier claim; a missing or
            // non-numeric claim throws.
            await devices.RevokeAsync(context.Request.Cookies[MobileDeviceService.CookieName] ?? "", long.Parse(principal.FindFirstValue(ClaimTypes.NameIdentifier)!, System.Globalization.CultureInfo.InvariantCulture), context, all: true);
            ClearCookies(context);
            return Results.NoContent();
        }).RequireAuthorization();

        // Answers with the AuthUser stored in HttpContext.Items under its type, or 401
        // "mobile_session_required" when none is there.
        group.MapGet("/auth/me", (HttpContext context) =>
            context.Items[typeof(AuthUser)] is AuthUser user ? Results.Ok(user) : Error(StatusCodes.Status401Unauthorized, "mobile_session_required")).RequireAuthorization();

        // The signed-in phone sees which origin this installation serves and whether that origin
        // was verified.
        group.MapGet("/installation-proof", (IOptions<MobileAccessOptions> options, MobileOriginVerifier verifier) =>
            Results.Ok(new { service = "GarviLio.Pro.Api", origin = options.Value.PublicOrigin, verified = verifier.IsVerified })).RequireAuthorization();
        return app;
    }

    private static IResult Error(int status, string code) => Results.Json(new { error = code }, statusCode: status);

    /// <summary>
    /// IsEssential lets these cookies be written even where a consent policy would hold back
    /// non-essential ones.
    /// </summary>
    private static CookieOptions CookieOptions(DateTimeOffset expires)
        => new() { HttpOnly = true, Secure = true, SameSite = SameSiteMode.Strict, Path = "/", Expires = expires, IsEssential = true };

    private static void SetCookie(HttpContext context, string name, string value, DateTimeOffset expires)
        => context.Response.Cookies.Append(name, value, CookieOptions(expires));

    private static void SetCookies(HttpContext context, MobileDeviceSession device)
    {
        SetCookie(context, MobileSessionService.CookieName, device.AccessToken, device.ExpiresAt);
        // The device cookie's expiry is CookieLifetime from now, set independently of the access
        // token's expiry.
        SetCookie(context, MobileDeviceService.CookieName, device.DeviceToken, DateTimeOffset.UtcNow + MobileDeviceService.CookieLifetime);
    }

    /// <summary>
    /// Both cookies are removed together, as logout and revoke-all leave the client signed out.
    /// </summary>
    private static void ClearCookies(HttpContext context)
    {
        context.Response.Cookies.Delete(MobileSessionService.CookieName, CookieOptions(DateTimeOffset.UnixEpoch));
        context.Response.Cookies.Delete(MobileDeviceService.CookieName, CookieOptions(DateTimeOffset.UnixEpoch));
    }
}
