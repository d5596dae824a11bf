/*
 * Rejects mutating requests from clients whose declared API contract or app version does not fit
 * the server's compatibility snapshot, but only when the snapshot's mutation policy asks for
 * blocking. Checks run in a fixed order: a numeric contract header, an equal contract and a client
 * version header. The client must then be at least the minimum version and match the server's
 * major and minor. The first failure writes a JSON body with a message code and ends the request;
 * otherwise the request continues down the pipeline.
 */
using Microsoft.AspNetCore.Http;

namespace GarviLio.Pro.Api.Runtime;

/// <summary>
/// Enforces the client/server compatibility contract for mutating requests.
/// Auth, ops and v1 endpoints are excluded.
/// </summary>
public sealed class RuntimeCompatibilityMiddleware
{
    public const string ClientVersionHeader = "X-GarviLio-Client-Version";
    public const string ApiContractHeader = "X-GarviLio-Api-Contract-Version";

    private readonly RequestDelegate _next;

    public RuntimeCompatibilityMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    /// <summary>
    /// The service is injected per call, and a fresh snapshot is taken for each checked request.
    /// </summary>
    public async Task InvokeAsync(HttpContext context, RuntimeCompatibilityService compatibility)
    {
        if (!MustCheck(context))
        {
            await _next(context);
            return;
        }

        var snapshot = compatibility.GetSnapshot();
        // Any other policy value, including an empty one, lets every mutating request through
        // unchecked.
        if (!string.Equals(snapshot.MutationPolicy, "block_on_incompatible_client", StringComparison.OrdinalIgnoreCase))
        {
            await _next(context);
            return;
        }

        if (!TryReadContract(context, out var clientContract))
        {
            await WriteErrorAsync(context, StatusCodes.Status400BadRequest, "client_api_contract_required");
            return;
        }

        if (clientContract != snapshot.ApiContractVersion)
        {
            await WriteErrorAsync(context, StatusCodes.Status409Conflict, "client_api_contract_mismatch");
            return;
        }

        var clientVersionRaw = context.Request.Headers[ClientVersionHeader].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(clientVersionRaw))
        {
            await WriteErrorAsync(context, StatusCodes.Status400BadRequest, "client_version_required");
            return;
        }

        // If either version fails to parse, this check is skipped rather than failing; a client
        // sending just 1, or an empty minimum, passes.
        if (TryParseVersion(clientVersionRaw, out var clientVersion) &&
            TryParseVersion(snapshot.MinimumClientVersion, out var minimumVersion) &&
            clientVersion < minimumVersion)
        {
            await WriteErrorAsync(context, StatusCodes.Status409Conflict, "client_update_required");
            return;
        }

        // Only major and minor must match: client 1.4.9 against server 1.4.2 passes, while 1.5.0
        // gets the mismatch error.
        if (TryParseVersion(clientVersionRaw, out clientVersion) && TryParseVersion(snapshot.ServerAppVersion, out var serverVersion) &&
            (clientVersion.Major != serverVersion.Major || clientVersion.Minor != serverVersion.Minor))
        {
            await WriteErrorAsync(context, StatusCodes.Status409Conflict, "client_server_version_mismatch");
            return;
        }

        await _next(context);
    }

    private static bool MustCheck(HttpContext context)
    {
        // Safe methods are never checked; StartsWithSegments matches whole segments, so /auth and
        // /auth/login are skipped but /authors is checked.
        if (HttpMethods.IsGet(context.Request.Method) || HttpMethods.IsHead(context.Request.Method) || HttpMethods.IsOptions(context.Request.Method))
        {
            return false;
        }

        var path = context.Request.Path;
        return !path.StartsWithSegments("/auth", StringComparison.OrdinalIgnoreCase) &&
               !path.StartsWithSegments("/ops", StringComparison.OrdinalIgnoreCase) &&
               !path.StartsWithSegments("/v1", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryReadContract(HttpContext context, out int contract)
    {
        var raw = context.Request.Headers[ApiContractHeader].FirstOrDefault();
        return int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out contract);
    }

    /// <summary>
    /// Drops build metadata after + and a prerelease suffix after -, then pads two-part versions
    /// with .0, so 1.2-beta+abc becomes 1.2.0; one-part strings fail Version.TryParse.
    /// </summary>
    private static bool TryParseVersion(string? value, out Version version)
    {
        version = new Version(0, 0, 0);
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = value.Trim();
        var plusIndex = normalized.IndexOf('+', StringComparison.Ordinal);
        if (plusIndex >= 0)
        {
            normalized = normalized[..plusIndex];
        }

        var dashIndex = normalized.IndexOf('-', StringComparison.Ordinal);
        if (dashIndex >= 0)
        {
            normalized = normalized[..dashIndex];
        }

        var parts = normalized.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 2)
        {
            normalized += ".0";
        }

        return Version.TryParse(normalized, out version!);
    }

    private static Task WriteErrorAsync(HttpContext context, int statusCode, string error)
    {
        context.Response.StatusCode = statusCode;
        return context.Response.WriteAsJsonAsync(new { message = error });
    }
}
