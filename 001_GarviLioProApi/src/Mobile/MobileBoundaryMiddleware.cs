/*
 * Gates every request that the options classify as mobile. Before the pipeline continues, a
 * request must arrive over loopback with the public host, use an allow-listed route, carry a small
 * body, match the origin and pass the license check. It also hides /mobile paths from all other
 * traffic. Asset requests go on after the route check and skip the later gates, and refusals
 * answer with a JSON message code.
 */
using System.Net;

namespace GarviLio.Pro.Api.Mobile;

public sealed class MobileBoundaryMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context, Microsoft.Extensions.Options.IOptions<MobileAccessOptions> configuration, IMobileLicense license)
    {
        var options = configuration.Value;
        if (!options.IsMobile(context))
        {
            // Off the mobile side, /mobile paths get an empty 404, so they look absent.
            if (context.Request.Path.StartsWithSegments("/mobile"))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            await next(context);
            return;
        }
        context.Response.Headers.CacheControl = "no-store";
        context.Response.Headers.XContentTypeOptions = "nosniff";
        context.Response.Headers.XFrameOptions = "DENY";
        var request = context.Request;
        // The Host header must equal the authority of PublicOrigin, which leaves out a default
        // port: an https origin on port 443 expects the bare host name.
        if (context.Connection.RemoteIpAddress is not { } remote || !IPAddress.IsLoopback(remote) ||
            !string.Equals(request.Host.Value, new Uri(options.PublicOrigin).Authority, StringComparison.OrdinalIgnoreCase))
        {
            await Error(context, StatusCodes.Status403Forbidden, "mobile_origin_required");
            return;
        }
        if (!Allowed(request))
        {
            await Error(context, StatusCodes.Status404NotFound, "mobile_route_unavailable");
            return;
        }
        if (MobilePresentation.IsAsset(request))
        {
            await next(context);
            return;
        }
        // The header check rejects declared sizes over 16 KiB, and the feature limit also caps
        // bodies sent without a Content-Length while the server still allows changing it.
        if (request.ContentLength > 16384)
        {
            await Error(context, StatusCodes.Status413PayloadTooLarge, "mobile_request_too_large");
            return;
        }
        var limit = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
        if (limit is { IsReadOnly: false })
        {
            limit.MaxRequestBodySize = 16384;
        }
        var origin = request.Headers.Origin.ToString();
        // An Origin that is present must match PublicOrigin, any non-GET request must carry one,
        // and a fetch the browser reports as cross-site is refused.
        if ((origin.Length > 0 && !string.Equals(origin, options.PublicOrigin, StringComparison.OrdinalIgnoreCase)) ||
            (!HttpMethods.IsGet(request.Method) && origin.Length == 0) ||
            request.Headers["Sec-Fetch-Site"] == "cross-site")
        {
            await Error(context, StatusCodes.Status403Forbidden, "mobile_origin_required");
            return;
        }
        // Logout stays reachable without a license, so a session can still end.
        if (request.Path != "/mobile/auth/logout" &&
            !license.IsAllowed())
        {
            await Error(context, StatusCodes.Status403Forbidden, "mobile_license_required");
            return;
        }
        // Removing Authorization keeps handlers past this point from seeing a bearer header sent
        // on the mobile side.
        request.Headers.Remove("Authorization");
        await next(context);
    }

    /// <summary>
    /// Allow list by method and exact path. A sales id must be plain digits, with no sign or
    /// spaces, and above zero: /sales/documents/12 passes, but /sales/documents/0,
    /// /sales/documents/-1 and /sales/documents/12/x do not.
    /// </summary>
    public static bool Allowed(HttpRequest request)
    {
        if (MobilePresentation.IsAsset(request)) return true;
        var path = request.Path.Value ?? "";
        if (HttpMethods.IsPost(request.Method))
        {
            return path is "/mobile/auth/login" or "/mobile/auth/logout" or "/mobile/auth/revoke-all" or "/mobile/auth/refresh";
        }
        if (!HttpMethods.IsGet(request.Method)) return false;
        if (path is "/mobile/installation-proof" or "/mobile/auth/me" or "/dashboard/summary" or "/sales/documents" or "/inventory/stock")
        {
            return true;
        }
        if (path.StartsWith("/sales/documents/", StringComparison.Ordinal) &&
            long.TryParse(path.AsSpan("/sales/documents/".Length), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var saleId))
        {
            return saleId > 0;
        }
        return false;
    }

    private static Task Error(HttpContext context, int status, string code)
    {
        context.Response.StatusCode = status;
        return context.Response.WriteAsJsonAsync(new { message = code });
    }
}
