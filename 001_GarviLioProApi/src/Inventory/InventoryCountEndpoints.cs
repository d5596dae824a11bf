/*
 * Maps the /inventory/count HTTP routes for stock-count sessions onto InventoryCountService. Each
 * handler first checks a permission claim, then forwards the route, query and body values together
 * with the numeric user id taken from the principal. Service failures raised as
 * InvalidOperationException are turned into HTTP errors by reading the exception message as an
 * error code. The paged grid reads share one permission check and query parsing path.
 */
namespace GarviLio.Pro.Api.Inventory;

using System.Security.Claims;

public static class InventoryCountEndpoints
{
    public static IEndpointRouteBuilder MapInventoryCountEndpoints(this IEndpointRouteBuilder app)
    {
        // The group only demands an authenticated user; each handler below then checks its own
        // permission claim.
        var group = app.MapGroup("/inventory/count").WithTags("InventoryCount")
            .RequireAuthorization();
        MapGridReads(group);
        // This handler is not wrapped in RunAsync, so an InvalidOperationException from ListAsync
        // is not turned into a 4xx response.
        group.MapGet("", async (string? status, int? limit, InventoryCountService service, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "inventory.count.view")) return Results.Forbid();
            var sessions = await service.ListAsync(status, limit);
            return Results.Ok(sessions);
        });
        group.MapGet("/{id:long}", async (long id, long? linesAfterId, long? serialsAfterId, bool? includeItems,
            InventoryCountService service, ClaimsPrincipal principal, CancellationToken ct) =>
        {
            if (!Has(principal, "inventory.count.view")) return Results.Forbid();
            // A missing cursor starts from 0, and items are included unless includeItems is
            // explicitly false.
            return await RunAsync(() => service.GetAsync(id, linesAfterId ?? 0, serialsAfterId ?? 0, includeItems is not false, ct));
        });
        group.MapPost("", async (OpenCountSessionRequest request, InventoryCountService service, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "inventory.count.edit")) return Results.Forbid();
            // UserId can be null when the claim is missing or not numeric; the null is passed to
            // the service unchanged.
            return await RunAsync(() => service.OpenAsync(request, UserId(principal)));
        });
        group.MapPut("/{id:long}/lines/{lineId:long}", async (long id, long lineId, long? linesAfterId,
            long? serialsAfterId, bool? gridResponse, SaveCountLineRequest request, InventoryCountService service,
            ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "inventory.count.edit")) return Results.Forbid();
            // gridResponse counts only when explicitly true; omitted or false both pass false.
            return await RunAsync(() => service.SaveLineAsync(id, lineId, request.CountedQuantity, UserId(principal),
                linesAfterId ?? 0, serialsAfterId ?? 0, gridResponse == true));
        });
        group.MapPost("/{id:long}/lines/{lineId:long}/recount", async (long id, long lineId,
            RecountLineRequest request, InventoryCountService service, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "inventory.count.edit")) return Results.Forbid();
            return await RunAsync(() => service.RecountLineAsync(id, lineId, request.RecountQuantity, UserId(principal)));
        });
        group.MapPost("/{id:long}/scan", async (long id, long? linesAfterId, long? serialsAfterId, bool? gridResponse,
            ScanSerialRequest request, InventoryCountService service, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "inventory.count.edit")) return Results.Forbid();
            return await RunAsync(() => service.ScanSerialAsync(id, request.Imei, UserId(principal), linesAfterId ?? 0,
                serialsAfterId ?? 0, gridResponse == true));
        });
        group.MapPost("/{id:long}/submit", async (long id, InventoryCountService service, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "inventory.count.edit")) return Results.Forbid();
            return await RunAsync(() => service.SubmitAsync(id, UserId(principal)));
        });
        group.MapPost("/{id:long}/validate", async (long id, ValidateCountSessionRequest request,
            InventoryCountService service, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "inventory.count.validate")) return Results.Forbid();
            // This is the only route that needs inventory.count.validate, and it always passes
            // true as the final argument.
            return await RunAsync(() => service.ValidateAsync(id, request.Notes, UserId(principal), true));
        });
        group.MapPost("/{id:long}/cancel", async (long id, CancelCountSessionRequest request,
            InventoryCountService service, ClaimsPrincipal principal) =>
        {
            // Cancelling needs only the edit permission, not validate.
            if (!Has(principal, "inventory.count.edit")) return Results.Forbid();
            return await RunAsync(() => service.CancelAsync(id, request.Notes, UserId(principal)));
        });
        return app;
    }

    /// <summary>
    /// Only InvalidOperationException is translated; any other exception propagates to the host's
    /// pipeline.
    /// </summary>
    private static async Task<IResult> RunAsync(Func<Task<CountSessionDetail>> action)
    {
        try { return Results.Ok(await action()); }
        catch (InvalidOperationException ex) { return ToError(ex); }
    }
    /// <summary>
    /// Passes if any "permission" claim matches exactly, with case-sensitive ordinal comparison, so
    /// a user may carry many such claims.
    /// </summary>
    private static bool Has(ClaimsPrincipal principal, string permission)
        => principal.FindAll("permission").Any(c => c.Value == permission);
    /// <summary>
    /// A NameIdentifier of "42" yields 42, while "abc" or a missing claim yields null instead of
    /// throwing.
    /// </summary>
    private static long? UserId(ClaimsPrincipal principal)
        => long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : null;
    /// <summary>
    /// The exception message doubles as the error code in the body; for example, "lot_not_found"
    /// becomes a 400 with {error:"lot_not_found"}. The approval case uses Json with status 403 so
    /// the code is still returned, which Results.Forbid would not carry.
    /// </summary>
    private static IResult ToError(InvalidOperationException ex) => ex.Message switch
    {
        "count_session_not_found" or "count_line_not_found" => Results.NotFound(new { error = ex.Message }),
        "count_gain_requires_approval" => Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status403Forbidden),
        _ => Results.BadRequest(new { error = ex.Message })
    };

    /// <summary>
    /// Each grid route accepts both GET and POST, so the grid query can be sent in either form.
    /// </summary>
    private static void MapGridReads(RouteGroupBuilder group)
    {
        group.MapMethods("/page", new[] { "GET", "POST" }, (string? status,
            GarviLio.Pro.Api.Data.GridReadRequest gridQuery, InventoryCountService service, ClaimsPrincipal user,
            CancellationToken ct) =>
        {
            // The lambda is not async, so the forbidden result is wrapped in a completed task.
            // Unlike Read, this route does not pass exceptions through ToError.
            if (!Has(user, "inventory.count.view")) return Task.FromResult(Results.Forbid());
            return GarviLio.Pro.Api.Data.GridReadResult.ExecuteAsync(() =>
                service.ListPageAsync(status, ParseQuery(gridQuery), ct));
        });
        group.MapMethods("/{id:long}/lines/page", new[] { "GET", "POST" }, (long id,
            GarviLio.Pro.Api.Data.GridReadRequest gridQuery, InventoryCountService service, ClaimsPrincipal user,
            CancellationToken ct) => Read(user, gridQuery, query =>
                service.GetLinesPageAsync(id, query, ct)));
        group.MapMethods("/{id:long}/serials/page", new[] { "GET", "POST" }, (long id,
            GarviLio.Pro.Api.Data.GridReadRequest gridQuery, InventoryCountService service, ClaimsPrincipal user,
            CancellationToken ct) => Read(user, gridQuery, query =>
                service.GetSerialsPageAsync(id, query, ct)));
    }

    /// <summary>
    /// The request is cast to its string form for parsing; a null parse result falls back to a
    /// default GridReadQuery, meaning no filters or sorting beyond its defaults.
    /// </summary>
    private static GarviLio.Pro.Core.Lists.GridReadQuery ParseQuery(GarviLio.Pro.Api.Data.GridReadRequest gridQuery)
        => GarviLio.Pro.Api.Data.GridPageSql.Parse((string)gridQuery) ?? new GarviLio.Pro.Core.Lists.GridReadQuery();

    /// <summary>
    /// Checks permission before parsing. Parsing happens inside the ExecuteAsync callback, so parse
    /// failures surface through the same error handling as the read itself.
    /// </summary>
    private static async Task<IResult> Read<T>(ClaimsPrincipal user,
        GarviLio.Pro.Api.Data.GridReadRequest gridQuery,
        Func<GarviLio.Pro.Core.Lists.GridReadQuery, Task<GarviLio.Pro.Core.Lists.ReadPage<T>>> read)
    {
        if (!Has(user, "inventory.count.view")) return Results.Forbid();
        try
        {
            return await GarviLio.Pro.Api.Data.GridReadResult.ExecuteAsync(() => read(ParseQuery(gridQuery)));
        }
        catch (InvalidOperationException ex) { return ToError(ex); }
    }
}
