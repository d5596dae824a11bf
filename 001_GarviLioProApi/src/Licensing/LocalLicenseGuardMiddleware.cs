/*
 * Requests pass through unchanged when licensing is disabled, for health probes, and for the
 * "/network/hello" path. Every other request asks the per-request guard for the current license
 * status. If the status allows the request, it continues down the pipeline; otherwise it stops
 * here with a 402 response whose JSON body carries the error code, license type and activation
 * status.
 */
using Microsoft.AspNetCore.Http;
using GarviLio.Pro.Api.Runtime;
using Microsoft.Extensions.Options;

namespace GarviLio.Pro.Api.Licensing;

public sealed class LocalLicenseGuardMiddleware(
    RequestDelegate next,
    IOptions<LocalLicenseOptions> options)
{
    private readonly RequestDelegate _next = next;
    private readonly LocalLicenseOptions _options = options.Value;

    /// <summary>
    /// The guard is taken as an InvokeAsync parameter rather than a constructor argument, so
    /// ASP.NET Core resolves it per request.
    /// </summary>
    public async Task InvokeAsync(
        HttpContext context,
        LocalLicenseGuardService guard)
    {
        // Health probes pass through regardless of the license state.
        if (!_options.Enabled || ApiHealthEndpoints.IsProbe(context.Request)
            || IsAllowedWithoutLicense(context.Request.Path))
        {
            await _next(context);
            return;
        }

        var status = guard.GetStatus();
        if (status.IsAllowed)
        {
            await _next(context);
            return;
        }

        // The status code has to be set before the JSON body is written, because writing the body
        // starts the response.
        context.Response.StatusCode = StatusCodes.Status402PaymentRequired;
        await context.Response.WriteAsJsonAsync(new
        {
            errorCode = status.ErrorCode,
            licenseType = status.LicenseType,
            activationStatus = status.ActivationStatus
        });
    }

    /// <summary>
    /// This is an exact, case-insensitive match: "/NETWORK/HELLO" passes, but
    /// "/network/hello/extra" still needs a license.
    /// </summary>
    private static bool IsAllowedWithoutLicense(PathString path) =>
        path.Equals("/network/hello", StringComparison.OrdinalIgnoreCase);
}
