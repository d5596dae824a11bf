/*
 * Maps the authenticated /inventory HTTP API for stock, shortages, valuation, lots, movements,
 * losses and serial units, each split into plain list reads and paged grid reads. Each handler
 * checks the caller's "permission" claims first and only then calls InventoryService,
 * InventoryAdjustmentService or InventoryTrackingService. Write endpoints read the numeric user id
 * from the NameIdentifier claim and pass it along. The services signal failures with
 * InvalidOperationException messages, which ToInventoryError and ToTrackingError turn into 404,
 * 409 or 400 responses carrying the message as the error code.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using GarviLio.Pro.Core.Inventory;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Core.Lists;
using Microsoft.AspNetCore.Routing;

namespace GarviLio.Pro.Api.Inventory;

/// <summary>
/// Static holder for the route mapping; it keeps no state, so all data flows from route, query or
/// body binding into the injected services.
/// </summary>
public static class InventoryEndpoints
{
    /// <summary>
    /// Extension method called once at startup; it returns the same builder it was given so calls
    /// can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapInventoryEndpoints(this IEndpointRouteBuilder app)
    {
        // RequireAuthorization on the group rejects anonymous callers before any handler runs, so
        // the per-handler checks below only decide between a result and Forbid for signed-in
        // users.
        var group = app.MapGroup("/inventory")
            .RequireAuthorization()
            .WithTags("Inventory");

        // Paged grid routes sit under their own "/page" suffixes, so they do not collide with the
        // list routes mapped after them.
        MapGridReads(group);

        group.MapGet("/stock", async (
            string? search,
            string? searchMode,
            string? status,
            int? limit,
            InventoryService inventory,
            ClaimsPrincipal principal) =>
        {
            // Stock, shortages, valuation, movements and losses need exactly "inventory.view";
            // sales permissions are not enough here.
            if (!Has(principal, "inventory.view"))
            {
                return Results.Forbid();
            }

            // All filters go through unchanged, including null, so any defaulting of limit or
            // status happens in the service.
            var items = await inventory.SearchProductStockAsync(search, searchMode, status, limit);
            return Results.Ok(items);
        });

        group.MapGet("/shortages", async (
            string? search,
            string? searchMode,
            InventoryService inventory,
            ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "inventory.view"))
            {
                return Results.Forbid();
            }

            var items = await inventory.SearchShortagesAsync(search, searchMode);
            return Results.Ok(items);
        });

        group.MapGet("/valuation", async (
            string? search,
            string? searchMode,
            string? status,
            InventoryService inventory,
            ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "inventory.view"))
            {
                return Results.Forbid();
            }

            // Only the exact message "inventory_cost_source_missing" is turned into 409 Conflict;
            // any other InvalidOperationException is not caught here and propagates out of the
            // handler.
            try
            {
                var items = await inventory.SearchValuationAsync(search, searchMode, status);
                return Results.Ok(items);
            }
            catch (InvalidOperationException ex) when (ex.Message == "inventory_cost_source_missing")
            {
                return Results.Conflict(new { error = ex.Message });
            }
        });

        group.MapGet("/lots", async (
            string? search,
            string? searchMode,
            string? status,
            InventoryService inventory,
            ClaimsPrincipal principal) =>
        {
            // Lot lookup accepts any one of three permissions, so a user holding only "sales.view"
            // can read lots but not stock.
            if (!HasAny(principal, "inventory.view", "sales.create", "sales.view"))
            {
                return Results.Forbid();
            }

            var items = await inventory.SearchLotsAsync(search, searchMode, status);
            return Results.Ok(items);
        });

        group.MapGet("/movements", async (
            string? search,
            int? limit,
            DateOnly? from,
            DateOnly? to,
            string? movementType,
            string? searchMode,
            InventoryService inventory,
            ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "inventory.view"))
            {
                return Results.Forbid();
            }

            // Unlike the serial-unit endpoints, a missing limit is passed as null rather than
            // given a default here.
            var items = await inventory.SearchMovementsAsync(search, limit, from, to, movementType, searchMode);
            return Results.Ok(items);
        });

        group.MapGet("/losses", async (
            string? search,
            string? status,
            DateOnly? from,
            DateOnly? to,
            int? limit,
            string? searchMode,
            InventoryAdjustmentService adjustments,
            ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "inventory.view"))
            {
                return Results.Forbid();
            }

            var items = await adjustments.SearchLossesAsync(search, status, from, to, limit, searchMode);
            return Results.Ok(items);
        });

        group.MapPost("/losses", async (
            RegisterInventoryLossRequest request,
            InventoryAdjustmentService adjustments,
            ClaimsPrincipal principal) =>
        {
            // Writing a loss needs "inventory.edit"; "inventory.view" alone gets Forbid.
            if (!Has(principal, "inventory.edit"))
            {
                return Results.Forbid();
            }

            try
            {
                // The user id is optional: a NameIdentifier of "42" gives 42, while a missing or
                // non-numeric claim such as "abc" makes TryParse fail and null is passed to the
                // service instead of rejecting the request.
                var userId = long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var parsedId) ? parsedId : (long?)null;
                var item = await adjustments.RegisterLossAsync(request, userId);
                return Results.Ok(item);
            }
            catch (InvalidOperationException ex)
            {
                // Service failures on write become status codes through the inventory mapping, for
                // example "insufficient_stock" gives 400 and "lot_not_found" gives 404.
                return ToInventoryError(ex);
            }
        });

        // The {id:long} constraint means a non-numeric id does not match this route at all, so the
        // handler never sees it.
        group.MapPost("/losses/{id:long}/cancel", async (
            long id,
            CancelInventoryLossRequest request,
            InventoryAdjustmentService adjustments,
            ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "inventory.edit"))
            {
                return Results.Forbid();
            }

            try
            {
                var userId = long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var parsedId) ? parsedId : (long?)null;
                var item = await adjustments.CancelLossAsync(id, request, userId);
                return Results.Ok(item);
            }
            catch (InvalidOperationException ex)
            {
                return ToInventoryError(ex);
            }
        });

        group.MapGet("/serial-units/available", async (
            long productId,
            string? search,
            int? limit,
            InventoryTrackingService tracking,
            ClaimsPrincipal principal) =>
        {
            if (!HasAny(principal, "inventory.view", "sales.create", "sales.view"))
            {
                return Results.Forbid();
            }

            // An omitted limit becomes 100 for this picker; a supplied value, including 0 or a
            // negative, is passed through as is.
            var items = await tracking.SearchAvailableSerialsAsync(productId, search, limit ?? 100);
            return Results.Ok(items);
        });

        group.MapGet("/serial-units", async (
            string? search,
            string? status,
            string? searchMode,
            int? limit,
            InventoryTrackingService tracking,
            ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "inventory.view"))
            {
                return Results.Forbid();
            }

            try
            {
                // An omitted limit becomes 200 here, twice the default of the available-serials
                // list.
                var items = await tracking.SearchSerialsAsync(search, status, limit ?? 200, searchMode);
                return Results.Ok(items);
            }
            catch (InvalidOperationException ex)
            {
                return ToTrackingError(ex);
            }
        });

        group.MapGet("/serial-units/{id:long}", async (
            long id,
            InventoryTrackingService tracking,
            ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "inventory.view"))
            {
                return Results.Forbid();
            }

            try
            {
                var item = await tracking.GetSerialAsync(id);
                return Results.Ok(item);
            }
            catch (InvalidOperationException ex)
            {
                return ToTrackingError(ex);
            }
        });

        group.MapPost("/serial-units/purchase", async (
            RegisterSerialUnitsRequest request,
            InventoryTrackingService tracking,
            ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "inventory.edit"))
            {
                return Results.Forbid();
            }

            try
            {
                var userId = long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var parsedId) ? parsedId : (long?)null;
                // The purchase-serial registration uses the tracking error mapping, so a repeated
                // serial gives 409 and a product without serial tracking gives 400.
                var items = await tracking.RegisterPurchaseSerialsAsync(request, userId);
                return Results.Ok(items);
            }
            catch (InvalidOperationException ex)
            {
                return ToTrackingError(ex);
            }
        });

        group.MapPatch("/serial-units/{id:long}/condition", async (
            long id,
            UpdateSerialConditionRequest request,
            InventoryTrackingService tracking,
            ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "inventory.edit"))
            {
                return Results.Forbid();
            }

            try
            {
                var userId = long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var parsedId) ? parsedId : (long?)null;
                var item = await tracking.UpdateConditionAsync(id, request, userId);
                return Results.Ok(item);
            }
            catch (InvalidOperationException ex)
            {
                return ToTrackingError(ex);
            }
        });

        return app;
    }

    /// <summary>
    /// Matches claims of type "permission" whose value equals the name exactly; string equality is
    /// ordinal and case-sensitive, so "Inventory.View" does not grant "inventory.view".
    /// </summary>
    private static bool Has(ClaimsPrincipal principal, string permission)
    {
        return principal.FindAll("permission").Any(c => c.Value == permission);
    }

    /// <summary>
    /// True if any permission claim equals any of the given names; with no names passed it is
    /// always false.
    /// </summary>
    private static bool HasAny(ClaimsPrincipal principal, params string[] permissions)
    {
        return principal.FindAll("permission").Any(c => permissions.Contains(c.Value));
    }

    /// <summary>
    /// Matches on the exact message text: lookup failures give 404, duplicate serials give 409, and
    /// every other message, known or not, gives 400 with the message as the error code.
    /// </summary>
    private static IResult ToTrackingError(InvalidOperationException ex)
    {
        return ex.Message switch
        {
            "serial_unit_not_found" => Results.NotFound(new { error = ex.Message }),
            "product_not_found" => Results.NotFound(new { error = ex.Message }),
            "supplier_not_found" => Results.NotFound(new { error = ex.Message }),
            "document_not_found" => Results.NotFound(new { error = ex.Message }),
            "purchase_line_not_found" => Results.NotFound(new { error = ex.Message }),
            "duplicate_serial_unit" => Results.Conflict(new { error = ex.Message }),
            "duplicate_serial_unit_in_request" => Results.Conflict(new { error = ex.Message }),
            "product_not_serial_tracked" => Results.BadRequest(new { error = ex.Message }),
            "invalid_serial_unit" => Results.BadRequest(new { error = ex.Message }),
            "invalid_serial_condition" => Results.BadRequest(new { error = ex.Message }),
            "invalid_serial_status" => Results.BadRequest(new { error = ex.Message }),
            "invalid_serial_price" => Results.BadRequest(new { error = ex.Message }),
            "serial_purchase_source_required" => Results.BadRequest(new { error = ex.Message }),
            "purchase_line_product_mismatch" => Results.BadRequest(new { error = ex.Message }),
            "serial_purchase_document_not_validated" => Results.BadRequest(new { error = ex.Message }),
            "serial_purchase_document_not_posted" => Results.BadRequest(new { error = ex.Message }),
            "serial_purchase_document_not_stock_effective" => Results.BadRequest(new { error = ex.Message }),
            "serial_quantity_mismatch" => Results.BadRequest(new { error = ex.Message }),
            _ => Results.BadRequest(new { error = ex.Message }),
        };
    }

    /// <summary>
    /// Same pattern for stock and loss operations: missing product, lot, serial unit or adjustment
    /// gives 404, and all other messages, including unknown ones, fall through to 400.
    /// </summary>
    private static IResult ToInventoryError(InvalidOperationException ex)
    {
        return ex.Message switch
        {
            "product_not_found" => Results.NotFound(new { error = ex.Message }),
            "lot_not_found" => Results.NotFound(new { error = ex.Message }),
            "serial_unit_not_found" => Results.NotFound(new { error = ex.Message }),
            "inventory_adjustment_not_found" => Results.NotFound(new { error = ex.Message }),
            "invalid_client_request_id" => Results.BadRequest(new { error = ex.Message }),
            "invalid_stock_quantity" => Results.BadRequest(new { error = ex.Message }),
            "inventory_loss_reason_required" => Results.BadRequest(new { error = ex.Message }),
            "product_not_stocked" => Results.BadRequest(new { error = ex.Message }),
            "serial_unit_required" => Results.BadRequest(new { error = ex.Message }),
            "serial_product_mismatch" => Results.BadRequest(new { error = ex.Message }),
            "serial_lot_mismatch" => Results.BadRequest(new { error = ex.Message }),
            "serial_unit_not_available" => Results.BadRequest(new { error = ex.Message }),
            "lot_product_mismatch" => Results.BadRequest(new { error = ex.Message }),
            "insufficient_stock" => Results.BadRequest(new { error = ex.Message }),
            "inventory_adjustment_not_posted" => Results.BadRequest(new { error = ex.Message }),
            _ => Results.BadRequest(new { error = ex.Message }),
        };
    }

    /// <summary>
    /// Each grid route accepts both GET and POST on the same path, and every read delegate receives
    /// the request's cancellation token.
    /// </summary>
    private static void MapGridReads(RouteGroupBuilder group)
    {
        group.MapMethods("/serial-units/available/page", new[] { "GET", "POST" }, async (
            long productId,
            string? search,
            GridReadRequest? gridQuery,
            InventoryTrackingService service,
            ClaimsPrincipal principal,
            CancellationToken ct) =>
        {
            // This picker keeps the sales-friendly permission set of the list route, unlike most
            // grid reads, which go through ReadGrid and need "inventory.view".
            if (!HasAny(principal, "inventory.view", "sales.create", "sales.view"))
            {
                return Results.Forbid();
            }

            // Excluded ids come from the request's AvailableSerialReadScope; if gridQuery is null
            // or has no such scope, the ?. chain passes null.
            return await GridReadResult.ExecuteAsync(() =>
                service.SearchAvailableSerialsPageAsync(
                    productId,
                    search,
                    Query(gridQuery),
                    ct,
                    gridQuery?.Scope<AvailableSerialReadScope>()?.ExcludedIds));
        });

        group.MapMethods("/stock/page", new[] { "GET", "POST" }, async (
            string? search,
            string? searchMode,
            string? status,
            GridReadRequest? gridQuery,
            InventoryService service,
            ClaimsPrincipal principal,
            CancellationToken cancellationToken) =>
            await ReadGrid(principal, () => service.SearchProductStockPageAsync(search, Query(gridQuery), searchMode, status, cancellationToken)));

        // No status parameter is bound here; the literal "shortage" is always sent as the status
        // to the same stock page query.
        group.MapMethods("/shortages/page", new[] { "GET", "POST" }, async (
            string? search,
            string? searchMode,
            GridReadRequest? gridQuery,
            InventoryService service,
            ClaimsPrincipal principal,
            CancellationToken cancellationToken) =>
            await ReadGrid(principal, () => service.SearchProductStockPageAsync(search, Query(gridQuery), searchMode, "shortage", cancellationToken)));

        group.MapMethods("/lots/page", new[] { "GET", "POST" }, async (
            string? search,
            string? searchMode,
            string? status,
            long? productId,
            GridReadRequest? gridQuery,
            InventoryService service,
            ClaimsPrincipal principal,
            CancellationToken cancellationToken) =>
        {
            // Lots can also be narrowed to one product through the optional productId, which is
            // passed as the last argument.
            if (!HasAny(principal, "inventory.view", "sales.create", "sales.view"))
            {
                return Results.Forbid();
            }

            return await GridReadResult.ExecuteAsync(() => service.SearchLotsPageAsync(search, Query(gridQuery), searchMode, status, cancellationToken, productId));
        });

        group.MapMethods("/valuation/page", new[] { "GET", "POST" }, async (
            string? search,
            string? searchMode,
            string? status,
            GridReadRequest? gridQuery,
            InventoryService service,
            ClaimsPrincipal principal,
            CancellationToken cancellationToken) =>
            await ReadGrid(principal, () => service.SearchValuationPageAsync(search, Query(gridQuery), searchMode, status, cancellationToken)));

        group.MapMethods("/movements/page", new[] { "GET", "POST" }, async (
            string? search,
            string? searchMode,
            string? movementType,
            DateOnly? from,
            DateOnly? to,
            GridReadRequest? gridQuery,
            InventoryService service,
            ClaimsPrincipal principal,
            CancellationToken cancellationToken) =>
            await ReadGrid(principal, () => service.SearchMovementsPageAsync(search, Query(gridQuery), from, to, movementType, searchMode, cancellationToken)));

        // The loss page service takes the filters in a different order from the other page reads
        // (status, from, to, searchMode, then the grid query), so positional arguments must keep
        // this order.
        group.MapMethods("/losses/page", new[] { "GET", "POST" }, async (
            string? search,
            string? searchMode,
            string? status,
            DateOnly? from,
            DateOnly? to,
            GridReadRequest? gridQuery,
            InventoryAdjustmentService service,
            ClaimsPrincipal principal,
            CancellationToken cancellationToken) =>
            await ReadGrid(principal, () => service.SearchLossesPageAsync(search, status, from, to, searchMode, Query(gridQuery), cancellationToken)));

        group.MapMethods("/serial-units/page", new[] { "GET", "POST" }, async (
            string? search,
            string? searchMode,
            string? status,
            GridReadRequest? gridQuery,
            InventoryTrackingService service,
            ClaimsPrincipal principal,
            CancellationToken cancellationToken) =>
            await ReadGrid(principal, () => service.SearchSerialsPageAsync(search, status, Query(gridQuery), searchMode, cancellationToken)));
    }

    /// <summary>
    /// Returns the parsed grid query, or a default GridReadQuery when GridPageSql.Parse returns
    /// null, so the services always receive a query object.
    /// </summary>
    private static GridReadQuery Query(string? json) => GridPageSql.Parse(json) ?? new GridReadQuery();

    /// <summary>
    /// The permission check runs before the read delegate is invoked; when it fails the service is
    /// never called and an already completed Forbid result is returned.
    /// </summary>
    private static Task<IResult> ReadGrid<T>(ClaimsPrincipal principal, Func<Task<T>> read)
        => Has(principal, "inventory.view") ? GridReadResult.ExecuteAsync(read) : Task.FromResult<IResult>(Results.Forbid());
}
