/*
 * Registers the /network route group: an anonymous hello probe, plus authorized routes for
 * configuration, node listing and paging, diagnostics, node registration, blocking, unblocking and
 * heartbeats. Handlers other than hello and heartbeat first test the caller's "permission" claims
 * against a route-specific list and return 403 when none match. They then delegate to
 * NetworkConfigurationService or NetworkDiagnosticsService. Write routes and heartbeat turn
 * InvalidOperationException into HTTP errors through ToNetworkError, keyed on the exception
 * message. The acting user id and machine name passed to the service come from the NameIdentifier
 * and Name claims.
 */
using System.Security.Claims;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Settings;

namespace GarviLio.Pro.Api.Network;

public static class NetworkEndpoints
{
    /// <summary>
    /// Returns the same builder so further mappings can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapNetworkEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/network").WithTags("Network");

        // The only route without RequireAuthorization. The service receives the whole HttpContext
        // rather than chosen values.
        group.MapGet("/hello", async (NetworkConfigurationService network, HttpContext context) =>
        {
            var response = await network.GetHelloAsync(context);
            return Results.Ok(response);
        }).AllowAnonymous();

        // An omitted includeNodes and true both include nodes. Only an explicit false leaves them
        // out.
        group.MapGet("/configuration", async (bool? includeNodes, NetworkConfigurationService network, ClaimsPrincipal principal) =>
        {
            if (!HasAny(principal, "network.view", "network.manage", "settings.view", "settings.edit"))
            {
                return Results.Forbid();
            }

            var response = await network.GetConfigurationAsync(includeNodes != false);
            return Results.Ok(response);
        }).RequireAuthorization();

        // GET and POST share one handler. The lambda returns a Task directly, so Forbid is wrapped
        // in Task.FromResult. When parsing the grid query yields null, an empty GridReadQuery is
        // used instead.
        group.MapMethods("/nodes/page", new[] { "GET", "POST" }, (GridReadRequest gridQuery, NetworkConfigurationService network, ClaimsPrincipal principal, CancellationToken ct) =>
        {
            if (!HasAny(principal, "network.view", "network.manage", "settings.view", "settings.edit"))
            {
                return Task.FromResult(Results.Forbid());
            }

            return GridReadResult.ExecuteAsync(() =>
                network.ListNodesPageAsync(GridPageSql.Parse((string)gridQuery) ?? new GridReadQuery(), ct));
        }).RequireAuthorization();

        // Saving accepts only the two manage/edit permissions, a narrower set than the read
        // routes.
        group.MapPut("/configuration", async (SaveNetworkConfigurationRequest request, NetworkConfigurationService network, ClaimsPrincipal principal) =>
        {
            if (!HasAny(principal, "network.manage", "settings.edit"))
            {
                return Results.Forbid();
            }

            try
            {
                var response = await network.SaveConfigurationAsync(request, UserId(principal), MachineName(principal));
                return Results.Ok(response);
            }
            catch (InvalidOperationException ex)
            {
                return ToNetworkError(ex);
            }
        }).RequireAuthorization();

        // Reuses the configuration query with nodes forced on and returns only its Nodes part.
        group.MapGet("/nodes", async (NetworkConfigurationService network, ClaimsPrincipal principal) =>
        {
            if (!HasAny(principal, "network.view", "network.manage", "settings.view", "settings.edit"))
            {
                return Results.Forbid();
            }

            var response = await network.GetConfigurationAsync(includeNodes: true);
            return Results.Ok(response.Nodes);
        }).RequireAuthorization();

        group.MapGet("/diagnostics", async (NetworkDiagnosticsService diagnostics, ClaimsPrincipal principal) =>
        {
            if (!HasAny(principal, "network.view", "network.manage", "settings.view", "settings.edit"))
            {
                return Results.Forbid();
            }

            var response = await diagnostics.GetAsync();
            return Results.Ok(response);
        }).RequireAuthorization();

        group.MapPost("/nodes/register", async (RegisterNetworkNodeRequest request, NetworkConfigurationService network, ClaimsPrincipal principal, HttpContext context) =>
        {
            if (!HasAny(principal, "network.manage", "settings.edit"))
            {
                return Results.Forbid();
            }

            try
            {
                // RemoteIpAddress can be null, and the service then receives null rather than an
                // empty string.
                var response = await network.RegisterNodeAsync(request, UserId(principal), context.Connection.RemoteIpAddress?.ToString(), MachineName(principal));
                return Results.Ok(response);
            }
            catch (InvalidOperationException ex)
            {
                return ToNetworkError(ex);
            }
        }).RequireAuthorization();

        // The long constraint keeps non-numeric ids from matching this route. Blocking also
        // accepts network.clients.manage, which the configuration routes do not.
        group.MapPost("/nodes/{id:long}/block", async (long id, NetworkConfigurationService network, ClaimsPrincipal principal) =>
        {
            if (!HasAny(principal, "network.clients.manage", "network.manage", "settings.edit"))
            {
                return Results.Forbid();
            }

            try
            {
                var response = await network.BlockNodeAsync(id, UserId(principal), MachineName(principal));
                return Results.Ok(response);
            }
            catch (InvalidOperationException ex)
            {
                return ToNetworkError(ex);
            }
        }).RequireAuthorization();

        group.MapPost("/nodes/{id:long}/unblock", async (long id, NetworkConfigurationService network, ClaimsPrincipal principal) =>
        {
            if (!HasAny(principal, "network.clients.manage", "network.manage", "settings.edit"))
            {
                return Results.Forbid();
            }

            try
            {
                var response = await network.UnblockNodeAsync(id, UserId(principal), MachineName(principal));
                return Results.Ok(response);
            }
            catch (InvalidOperationException ex)
            {
                return ToNetworkError(ex);
            }
        }).RequireAuthorization();

        // Only authentication is required here, with no permission claim. The fingerprint test
        // rejects a request only when both the token claim and the request value are non-blank and
        // differ after trimming, compared case-insensitively. If either value is blank, the
        // heartbeat proceeds.
        group.MapPost("/heartbeat", async (NetworkHeartbeatRequest request, NetworkConfigurationService network, HttpContext context, ClaimsPrincipal principal) =>
        {
            var tokenFingerprint = principal.FindFirst("machine_fingerprint")?.Value;
            if (!string.IsNullOrWhiteSpace(tokenFingerprint) &&
                !string.IsNullOrWhiteSpace(request.MachineFingerprint) &&
                !string.Equals(tokenFingerprint.Trim(), request.MachineFingerprint.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return Results.Forbid();
            }

            try
            {
                var response = await network.HeartbeatAsync(request, context.Connection.RemoteIpAddress?.ToString());
                return Results.Ok(response);
            }
            catch (InvalidOperationException ex)
            {
                return ToNetworkError(ex);
            }
        }).RequireAuthorization();

        return app;
    }

    private static bool HasAny(ClaimsPrincipal principal, params string[] permissions)
    {
        // Collects every "permission" claim into a case-insensitive set, so one match among the
        // listed names is enough.
        var set = principal.FindAll("permission").Select(c => c.Value).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return permissions.Any(set.Contains);
    }

    /// <summary>
    /// A missing or non-numeric NameIdentifier gives null instead of throwing.
    /// </summary>
    private static long? UserId(ClaimsPrincipal principal)
        => long.TryParse(principal.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier), out var value) ? value : null;

    /// <summary>
    /// May be null when the token carries no Name claim.
    /// </summary>
    private static string? MachineName(ClaimsPrincipal principal)
        => principal.FindFirstValue(System.Security.Claims.ClaimTypes.Name);

    /// <summary>
    /// Matches the exception message exactly: license 402, client limit 409, blocked 423, and both
    /// not-found codes 404. Any other message becomes a 400. Each body carries the message as
    /// "error".
    /// </summary>
    private static IResult ToNetworkError(InvalidOperationException ex) =>
        ex.Message switch
        {
            "license_network_required" => Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status402PaymentRequired),
            "network_client_limit_reached" => Results.Conflict(new { error = ex.Message }),
            "network_client_blocked" => Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status423Locked),
            "network_node_not_found" => Results.NotFound(new { error = ex.Message }),
            "network_node_not_registered" => Results.NotFound(new { error = ex.Message }),
            _ => Results.BadRequest(new { error = ex.Message })
        };
}
