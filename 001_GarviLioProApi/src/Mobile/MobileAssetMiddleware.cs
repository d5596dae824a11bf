/*
 * Serves the mobile front end's static assets from MobilePresentation when a request is classified
 * as mobile and targets an asset path. Every other request passes to the next middleware.
 */
using Microsoft.Extensions.Options;

namespace GarviLio.Pro.Api.Mobile;

public sealed class MobileAssetMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(
        HttpContext context,
        IOptions<MobileAccessOptions> options,
        MobilePresentation presentation)
    {
        if (!options.Value.IsMobile(context) || !MobilePresentation.IsAsset(context.Request))
        {
            await next(context);
            return;
        }
        var (body, type) = presentation.Get(context.Request.Path.Value!);
        context.Response.ContentType = type;
        // The policy restricts every resource type to this origin, and Service-Worker-Allowed lets
        // a worker script register with root scope.
        context.Response.Headers.ContentSecurityPolicy = "default-src 'self'; script-src 'self'; style-src 'self'; img-src 'self'; connect-src 'self'; object-src 'none'; frame-ancestors 'none'; base-uri 'none'; form-action 'self'";
        context.Response.Headers["Referrer-Policy"] = "no-referrer";
        context.Response.Headers["Service-Worker-Allowed"] = "/";
        context.Response.ContentLength = body.Length;
        await context.Response.Body.WriteAsync(body, context.RequestAborted);
    }
}
