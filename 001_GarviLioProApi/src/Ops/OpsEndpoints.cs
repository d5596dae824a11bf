/*
 * Registers the /ops HTTP endpoints in two route groups that share one prefix. Installation-facing
 * routes are gated by a shared key header. Admin routes need an authenticated user plus a matching
 * permission claim. Each handler checks access first and then delegates to OpsService.
 * InvalidOperationException messages from the service are turned into 400 or 404 responses by
 * ToError, and the paged grid routes accept either GET or POST.
 */
using System.Security.Claims;
using GarviLio.Pro.Api.Data;
using Microsoft.Extensions.Options;

namespace GarviLio.Pro.Api.Ops;

public static class OpsEndpoints
{
    public static IEndpointRouteBuilder MapOpsEndpoints(this IEndpointRouteBuilder app)
    {
        // This group has no authorization requirement attached, so every handler mapped on it must
        // call HasOpsKey itself; leaving that call out would expose the route to anyone.
        var installation = app.MapGroup("/ops").WithTags("Ops");
        // Requests without an authenticated user are rejected before any handler here runs. Each
        // handler then adds its own permission check on top.
        var admin = app.MapGroup("/ops").RequireAuthorization().WithTags("Ops");

        // The page routes do not collide with /installations/{installationId:long}, because the
        // literal segment "page" fails the long route constraint.
        MapGridReads(admin);

        // Returns the configured heartbeat and offline thresholds and the minimum desktop version,
        // stamped with the server's current UTC time. Without a valid key it returns 401.
        installation.MapGet("/config", (IOptions<OpsOptions> options, HttpRequest request) =>
        {
            return HasOpsKey(request, options.Value)
                ? Results.Ok(new OpsConfigResponse(
                    options.Value.HeartbeatIntervalMinutes,
                    options.Value.OfflineAfterMinutes,
                    options.Value.MinimumDesktopVersion,
                    DateTimeOffset.UtcNow))
                : Results.Unauthorized();
        });

        installation.MapPost("/installations/register", async (
            InstallationRegistrationRequest request,
            OpsService ops,
            IOptions<OpsOptions> options,
            HttpContext http,
            CancellationToken cancellationToken) =>
        {
            // The key check comes before the body is handed to the service, so an unauthenticated
            // caller never triggers a registration.
            if (!HasOpsKey(http.Request, options.Value))
                return Results.Unauthorized();

            try
            {
                // The remote address can be null when the connection has none, and null is passed
                // through unchanged. The service's result, for example the assigned installation
                // record, is returned as 200.
                var result = await ops.RegisterOrUpdateAsync(request, http.Connection.RemoteIpAddress?.ToString(), cancellationToken);
                return Results.Ok(result);
            }
            catch (InvalidOperationException ex)
            {
                return ToError(ex);
            }
        });

        installation.MapPost("/installations/{installationId:long}/heartbeat", async (
            long installationId,
            InstallationHeartbeatRequest request,
            OpsService ops,
            IOptions<OpsOptions> options,
            HttpContext http,
            CancellationToken cancellationToken) =>
        {
            if (!HasOpsKey(http.Request, options.Value))
                return Results.Unauthorized();

            try
            {
                // The heartbeat records the caller's remote address, like registration does. An
                // unknown installation id surfaces as installation_not_found and becomes 404
                // through ToError.
                await ops.RecordHeartbeatAsync(installationId, request, http.Connection.RemoteIpAddress?.ToString(), cancellationToken);
                // Returns 202 with no body, so the installation gets no data back from a
                // heartbeat.
                return Results.Accepted();
            }
            catch (InvalidOperationException ex)
            {
                return ToError(ex);
            }
        });

        installation.MapPost("/installations/{installationId:long}/events", async (
            long installationId,
            InstallationEventRequest request,
            OpsService ops,
            IOptions<OpsOptions> options,
            HttpContext http,
            CancellationToken cancellationToken) =>
        {
            if (!HasOpsKey(http.Request, options.Value))
                return Results.Unauthorized();

            try
            {
                // Unlike heartbeat and registration, events are recorded without the caller's
                // address.
                await ops.RecordEventAsync(installationId, request, cancellationToken);
                return Results.Accepted();
            }
            catch (InvalidOperationException ex)
            {
                return ToError(ex);
            }
        });

        installation.MapPost("/installations/{installationId:long}/update-status", async (
            long installationId,
            InstallationUpdateStatusRequest request,
            OpsService ops,
            IOptions<OpsOptions> options,
            HttpContext http,
            CancellationToken cancellationToken) =>
        {
            if (!HasOpsKey(http.Request, options.Value))
                return Results.Unauthorized();

            try
            {
                await ops.UpdateStatusAsync(installationId, request, cancellationToken);
                return Results.Accepted();
            }
            catch (InvalidOperationException ex)
            {
                return ToError(ex);
            }
        });

        admin.MapGet("/dashboard/summary", async (
            OpsService ops,
            ClaimsPrincipal principal,
            CancellationToken cancellationToken) =>
        {
            // The group already requires authentication, so a request that reaches this check is
            // signed in. Forbid therefore answers 403 rather than a login challenge.
            if (!Has(principal, "ops.view"))
                return Results.Forbid();

            var result = await ops.GetSummaryAsync(cancellationToken);
            return Results.Ok(result);
        });

        admin.MapGet("/installations", async (
            string? search,
            OpsService ops,
            ClaimsPrincipal principal,
            CancellationToken cancellationToken) =>
        {
            if (!Has(principal, "ops.view"))
                return Results.Forbid();

            // A null or missing search query string is passed through as-is, and the service
            // decides what an empty filter means.
            var result = await ops.SearchAsync(search, cancellationToken);
            return Results.Ok(result);
        });

        admin.MapGet("/installations/{installationId:long}", async (
            long installationId,
            OpsService ops,
            ClaimsPrincipal principal,
            CancellationToken cancellationToken) =>
        {
            if (!Has(principal, "ops.view"))
                return Results.Forbid();

            try
            {
                // A missing installation raises installation_not_found, which ToError maps to 404.
                var result = await ops.GetDetailAsync(installationId, cancellationToken);
                return Results.Ok(result);
            }
            catch (InvalidOperationException ex)
            {
                return ToError(ex);
            }
        });

        admin.MapGet("/installations/{installationId:long}/heartbeats", async (
            long installationId,
            OpsService ops,
            ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "ops.view"))
                return Results.Forbid();

            // No cancellation token is passed to this call, so it runs to completion even if the
            // client disconnects.
            var result = await ops.GetHeartbeatsAsync(installationId);
            return Results.Ok(result);
        });

        admin.MapGet("/installations/{installationId:long}/events", async (
            long installationId,
            OpsService ops,
            ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "ops.view"))
                return Results.Forbid();

            var result = await ops.GetEventsAsync(installationId);
            return Results.Ok(result);
        });

        admin.MapGet("/releases", async (
            string? channel,
            OpsService ops,
            ClaimsPrincipal principal,
            CancellationToken cancellationToken) =>
        {
            if (!Has(principal, "ops.view"))
                return Results.Forbid();

            try
            {
                // A null channel is passed through. Unrecognised channel names can come back as
                // ops_release_channel_invalid, which becomes 400.
                var result = await ops.GetReleasesAsync(channel, cancellationToken);
                return Results.Ok(result);
            }
            catch (InvalidOperationException ex)
            {
                return ToError(ex);
            }
        });

        admin.MapPost("/releases", async (
            OpsReleaseSaveRequest request,
            OpsService ops,
            ClaimsPrincipal principal,
            CancellationToken cancellationToken) =>
        {
            // Writes to releases need ops.manage, while the read routes need ops.view.
            if (!Has(principal, "ops.manage"))
                return Results.Forbid();

            try
            {
                // The acting user's id may be null here when the name identifier claim is absent
                // or not numeric, and the service receives that null.
                var result = await ops.SaveReleaseAsync(request, GetUserId(principal), cancellationToken);
                return Results.Ok(result);
            }
            catch (InvalidOperationException ex)
            {
                return ToError(ex);
            }
        });

        admin.MapPost("/releases/{releaseId:long}/current", async (
            long releaseId,
            OpsService ops,
            ClaimsPrincipal principal,
            CancellationToken cancellationToken) =>
        {
            if (!Has(principal, "ops.manage"))
                return Results.Forbid();

            try
            {
                // Marks the given release as current. An unknown id comes back as
                // ops_release_not_found, which becomes 404.
                var result = await ops.SetCurrentReleaseAsync(releaseId, cancellationToken);
                return Results.Ok(result);
            }
            catch (InvalidOperationException ex)
            {
                return ToError(ex);
            }
        });

        admin.MapGet("/releases/{channel}/manifest", async (
            string channel,
            OpsService ops,
            ClaimsPrincipal principal,
            CancellationToken cancellationToken) =>
        {
            if (!Has(principal, "ops.view"))
                return Results.Forbid();

            try
            {
                // The channel comes straight from the route segment, so any string reaches the
                // service, which validates it.
                var result = await ops.GetCurrentManifestAsync(channel, cancellationToken);
                return Results.Ok(result);
            }
            catch (InvalidOperationException ex)
            {
                return ToError(ex);
            }
        });

        return app;
    }

    /// <summary>
    /// Looks through every claim of type "permission" for an exact, case-sensitive match. A user
    /// holding only ops.manage therefore fails an ops.view check, because one does not imply the
    /// other.
    /// </summary>
    private static bool Has(ClaimsPrincipal principal, string permission)
        => principal.FindAll("permission").Any(c => c.Value == permission);

    /// <summary>
    /// Parses the name identifier claim as a long. For example "42" yields 42, while "abc" or a
    /// missing claim yields null.
    /// </summary>
    private static long? GetUserId(ClaimsPrincipal principal)
        => long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : null;

    private static bool HasOpsKey(HttpRequest request, OpsOptions options)
    {
        // While no key is configured, or the key is only whitespace, every installation route
        // answers 401, whatever header is sent.
        if (string.IsNullOrWhiteSpace(options.ApiKey))
            return false;

        // StringValues.ToString joins repeated headers with commas, so a key header sent twice as
        // "k" and "k" becomes "k,k" and fails. The comparison is ordinal, so letter case must
        // match exactly.
        return request.Headers.TryGetValue("X-Ops-Key", out var value)
            && string.Equals(value.ToString(), options.ApiKey, StringComparison.Ordinal);
    }

    /// <summary>
    /// Only the two not-found codes produce 404. Every other message, listed or not, produces 400
    /// with the message in an error field; the listed 400 arms behave exactly like the default arm.
    /// </summary>
    private static IResult ToError(InvalidOperationException ex)
        => ex.Message switch
        {
            "installation_not_found" => Results.NotFound(new { error = ex.Message }),
            "machine_fingerprint_required" => Results.BadRequest(new { error = ex.Message }),
            "machine_name_required" => Results.BadRequest(new { error = ex.Message }),
            "event_type_required" => Results.BadRequest(new { error = ex.Message }),
            "ops_release_not_found" => Results.NotFound(new { error = ex.Message }),
            "ops_release_channel_required" => Results.BadRequest(new { error = ex.Message }),
            "ops_release_channel_invalid" => Results.BadRequest(new { error = ex.Message }),
            "ops_release_version_required" => Results.BadRequest(new { error = ex.Message }),
            "ops_release_version_invalid" => Results.BadRequest(new { error = ex.Message }),
            "ops_release_package_required" => Results.BadRequest(new { error = ex.Message }),
            "ops_release_package_invalid" => Results.BadRequest(new { error = ex.Message }),
            "ops_release_package_url_required" => Results.BadRequest(new { error = ex.Message }),
            "ops_release_package_url_invalid" => Results.BadRequest(new { error = ex.Message }),
            "ops_release_sha_required" => Results.BadRequest(new { error = ex.Message }),
            "ops_release_sha_invalid" => Results.BadRequest(new { error = ex.Message }),
            "ops_release_rollout_invalid" => Results.BadRequest(new { error = ex.Message }),
            "ops_release_package_size_invalid" => Results.BadRequest(new { error = ex.Message }),
            _ => Results.BadRequest(new { error = ex.Message })
        };

    private static void MapGridReads(RouteGroupBuilder admin)
    {
        // Serves one page of the installation search for either verb. The Forbid result is wrapped
        // in Task.FromResult so that both branches return Task<IResult>, matching
        // GridReadResult.ExecuteAsync.
        admin.MapMethods("/installations/page", new[] { HttpMethods.Get, HttpMethods.Post }, (
            string? search,
            GridReadRequest gridQuery,
            OpsService service,
            ClaimsPrincipal user,
            CancellationToken ct) =>
        {
            if (!Has(user, "ops.view"))
                return Task.FromResult<IResult>(Results.Forbid());

            return GridReadResult.ExecuteAsync(
                () => service.SearchPageAsync(search, GridPageSql.Parse(gridQuery) ?? new GarviLio.Pro.Core.Lists.GridReadQuery(), ct));
        });

        // This route and the next one follow the same pattern as the search page, but are scoped
        // by installation id to its heartbeats and events.
        admin.MapMethods("/installations/{installationId:long}/heartbeats/page", new[] { HttpMethods.Get, HttpMethods.Post }, (
            long installationId,
            GridReadRequest gridQuery,
            OpsService service,
            ClaimsPrincipal user,
            CancellationToken ct) =>
        {
            if (!Has(user, "ops.view"))
                return Task.FromResult<IResult>(Results.Forbid());

            return GridReadResult.ExecuteAsync(
                () => service.GetHeartbeatsPageAsync(installationId, GridPageSql.Parse(gridQuery) ?? new GarviLio.Pro.Core.Lists.GridReadQuery(), ct));
        });

        admin.MapMethods("/installations/{installationId:long}/events/page", new[] { HttpMethods.Get, HttpMethods.Post }, (
            long installationId,
            GridReadRequest gridQuery,
            OpsService service,
            ClaimsPrincipal user,
            CancellationToken ct) =>
        {
            if (!Has(user, "ops.view"))
                return Task.FromResult<IResult>(Results.Forbid());

            return GridReadResult.ExecuteAsync(
                () => service.GetEventsPageAsync(installationId, GridPageSql.Parse(gridQuery) ?? new GarviLio.Pro.Core.Lists.GridReadQuery(), ct));
        });
    }
}
