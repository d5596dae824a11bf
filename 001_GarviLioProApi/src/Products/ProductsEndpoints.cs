/*
 * Registers the authenticated `/products` HTTP routes for paging, searching, barcode and scan
 * lookup, create, edit, activation, barcode generation and label output. Each handler first checks
 * the caller's "permission" claims with `Has` or `HasAny` and returns 403 through `Results.Forbid`
 * before it calls any service. It then hands the work to `ProductsService`,
 * `ProductBarcodeGenerationService` or `ProductLabelService`, which it receives as handler
 * parameters. Most handlers catch `InvalidOperationException` and pass it to `ToProductError`,
 * which turns the exception message into a status code with a JSON error body.
 */
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Core.Lists;
using Microsoft.AspNetCore.Http.HttpResults;
using System.Linq;
using System.Security.Claims;

namespace GarviLio.Pro.Api.Products;

public static class ProductsEndpoints
{
    public static IEndpointRouteBuilder MapProductsEndpoints(this IEndpointRouteBuilder app)
    {
        // `RequireAuthorization` on the group covers every route below, so unauthenticated
        // requests are rejected before any per-route permission check runs.
        var group = app.MapGroup("/products")
            .RequireAuthorization()
            .WithTags("Products");

        // One handler answers both GET and POST on the same path. `includeInactive == true` turns
        // a missing value into false. When `GridPageSql.Parse` returns null, a default
        // `GridReadQuery` is used instead.
        group.MapMethods("/page", new[] { "GET", "POST" }, (
            string? search,
            bool? includeInactive,
            GridReadRequest? gridQuery,
            ProductsService service,
            ClaimsPrincipal principal,
            CancellationToken cancellationToken) =>
        {
            // This lambda is not async, so the forbidden branch wraps its result in a completed
            // task. That matches the task returned by `GridReadResult.ExecuteAsync`.
            if (!Has(principal, "products.view"))
            {
                return Task.FromResult(Results.Forbid());
            }

            return GridReadResult.ExecuteAsync(() =>
                service.SearchPageAsync(
                    search,
                    includeInactive == true,
                    GridPageSql.Parse(gridQuery) ?? new GridReadQuery(),
                    cancellationToken));
        });

        // This route accepts any one of four permissions. A user holding only a sales or purchases
        // permission can therefore still search products, unlike the routes that require
        // `products.view`.
        group.MapGet("/", async (
            string? search,
            bool? includeInactive,
            ProductsService products,
            ClaimsPrincipal principal) =>
        {
            if (!HasAny(principal, "products.view", "sales.create", "sales.view", "purchases.create"))
            {
                return Results.Forbid();
            }

            var items = await products.SearchAsync(search, includeInactive == true);
            return Results.Ok(items);
        });

        // A null lookup result becomes 404 with `product_barcode_not_found`. This handler has no
        // catch, so an `InvalidOperationException` from the service is not mapped by
        // `ToProductError`.
        group.MapGet("/barcode", async (
            string value,
            bool? includeInactive,
            ProductsService products,
            ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "products.view"))
            {
                return Results.Forbid();
            }

            var item = await products.FindByBarcodeAsync(value, includeInactive == true);
            return item is null ? Results.NotFound(new { error = "product_barcode_not_found" }) : Results.Ok(item);
        });

        // `forSale` and `includeInactive` both default to false when absent. They use the same
        // four-permission rule as the search route.
        group.MapGet("/scan", async (
            string value,
            bool? includeInactive,
            bool? forSale,
            ProductsService products,
            ClaimsPrincipal principal) =>
        {
            if (!HasAny(principal, "products.view", "sales.create", "sales.view", "purchases.create"))
            {
                return Results.Forbid();
            }

            try
            {
                var match = await products.ResolveScanAsync(value, includeInactive == true, forSale == true);
                // A null match gives 404 with `product_scan_not_found`. A thrown error such as
                // `serial_not_available_for_sale` becomes 409 through `ToProductError`.
                return match is null ? Results.NotFound(new { error = "product_scan_not_found" }) : Results.Ok(match);
            }
            catch (InvalidOperationException exception)
            {
                return ToProductError(exception);
            }
        });

        // The `:long` constraint means `/products/abc` does not match this route. Literal paths
        // such as `/barcode`, `/scan` and `/page` are routed to their own handlers.
        group.MapGet("/{id:long}", async (
            long id,
            ProductsService products,
            ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "products.view"))
            {
                return Results.Forbid();
            }

            try
            {
                // A missing product arrives here as an exception, not as null. Its
                // `product_not_found` message maps to 404.
                var item = await products.GetDetailAsync(id);
                return Results.Ok(item);
            }
            catch (InvalidOperationException exception)
            {
                return ToProductError(exception);
            }
        });

        group.MapPost("/", async (
            ProductSaveRequest request,
            ProductsService products,
            ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "products.create"))
            {
                return Results.Forbid();
            }

            try
            {
                var item = await products.CreateAsync(request);
                return Results.Ok(item);
            }
            catch (InvalidOperationException exception)
            {
                return ToProductError(exception);
            }
        });

        group.MapPut("/{id:long}", async (
            long id,
            ProductSaveRequest request,
            ProductsService products,
            ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "products.edit"))
            {
                return Results.Forbid();
            }

            try
            {
                var item = await products.UpdateAsync(id, request);
                return Results.Ok(item);
            }
            catch (InvalidOperationException exception)
            {
                return ToProductError(exception);
            }
        });

        // `isActive` is not in the route template, so it binds from the query string. Because it
        // is non-nullable, a request without it fails binding.
        group.MapPatch("/{id:long}/active", async (
            long id,
            bool isActive,
            ProductsService products,
            ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "products.edit"))
            {
                return Results.Forbid();
            }

            try
            {
                var item = await products.SetActiveAsync(id, isActive);
                return Results.Ok(item);
            }
            catch (InvalidOperationException exception)
            {
                return ToProductError(exception);
            }
        });

        group.MapPost("/barcodes/generate", async (
            ProductBarcodeGenerationRequest request,
            ProductBarcodeGenerationService barcodes,
            ClaimsPrincipal principal) =>
        {
            // Either `products.create` or `products.edit` is enough to generate barcodes. A
            // message of `invalid_product_barcode_generation_count` maps to 400 and
            // `product_barcode_generation_exhausted` maps to 409.
            if (!Has(principal, "products.create") && !Has(principal, "products.edit"))
            {
                return Results.Forbid();
            }

            try
            {
                var result = await barcodes.GenerateAsync(request);
                return Results.Ok(result);
            }
            catch (InvalidOperationException exception)
            {
                return ToProductError(exception);
            }
        });

        // `copies` is passed to the label service as given, null included. The resulting bytes are
        // sent as a file download using the content type and file name the service returns.
        group.MapGet("/{id:long}/label/pdf", async (
            long id,
            int? copies,
            ProductLabelService labels,
            ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "products.view"))
            {
                return Results.Forbid();
            }

            try
            {
                var file = await labels.CreateLabelPdfAsync(id, copies);
                return Results.File(file.Bytes, file.ContentType, file.FileName);
            }
            catch (InvalidOperationException exception)
            {
                return ToProductError(exception);
            }
        });

        // Returns the label data as JSON rather than as a rendered PDF.
        group.MapGet("/{id:long}/label/print-payload", async (
            long id,
            ProductLabelService labels,
            ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "products.view"))
            {
                return Results.Forbid();
            }

            try
            {
                var payload = await labels.GetPrintPayloadAsync(id);
                return Results.Ok(payload);
            }
            catch (InvalidOperationException exception)
            {
                return ToProductError(exception);
            }
        });

        // This handler catches nothing, so any exception from `GetSettingsAsync` propagates.
        group.MapGet("/label-print-settings", async (
            ProductLabelService labels,
            ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "products.view"))
            {
                return Results.Forbid();
            }

            var settings = await labels.GetSettingsAsync();
            return Results.Ok(settings);
        });

        return app;
    }

    /// <summary>
    /// Compares claim values with `==`, which is an ordinal, case-sensitive match. A principal with
    /// no "permission" claims yields false, which means 403.
    /// </summary>
    private static bool Has(ClaimsPrincipal principal, string permission) =>
        principal.FindAll("permission").Any(c => c.Value == permission);

    /// <summary>
    /// Returns true as soon as any one claim value appears in `permissions`. An empty list always
    /// yields false.
    /// </summary>
    private static bool HasAny(ClaimsPrincipal principal, params string[] permissions) =>
        principal.FindAll("permission").Any(c => permissions.Contains(c.Value));

    /// <summary>
    /// Uses the exception message as an error code and echoes it in the body. Conflicts and
    /// exhaustion map to 409, `product_not_found` to 404, and validation codes to 400. Any unlisted
    /// message also falls to 400. For example, `"duplicate_product"` gives 409 with `{ error:
    /// "duplicate_product" }`.
    /// </summary>
    private static IResult ToProductError(InvalidOperationException ex) =>
        ex.Message switch
        {
            "duplicate_product" => Results.Conflict(new { error = ex.Message }),
            "probable_duplicate_product" => Results.Conflict(new { error = ex.Message }),
            "product_not_found" => Results.NotFound(new { error = ex.Message }),
            "invalid_lot_tracking" => Results.BadRequest(new { error = ex.Message }),
            "invalid_serial_tracking" => Results.BadRequest(new { error = ex.Message }),
            "invalid_tracking_mode" => Results.BadRequest(new { error = ex.Message }),
            "product_barcode_required" => Results.BadRequest(new { error = ex.Message }),
            "invalid_product_barcode" => Results.BadRequest(new { error = ex.Message }),
            "invalid_product_barcode_generation_count" => Results.BadRequest(new { error = ex.Message }),
            "invalid_product_barcode_format" => Results.BadRequest(new { error = ex.Message }),
            "product_barcode_generation_exhausted" => Results.Conflict(new { error = ex.Message }),
            "serial_not_available_for_sale" => Results.Conflict(new { error = ex.Message }),
            _ => Results.BadRequest(new { error = ex.Message })
        };
}
