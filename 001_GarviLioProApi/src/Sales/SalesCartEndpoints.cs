/*
 * Maps the authenticated /sales/carts routes onto SalesCartService. A group filter first requires
 * the sales.create permission and a positive numeric user id, stores that id in HttpContext.Items
 * for Owner to read, and turns InvalidOperationException messages that start with sales_cart_ into
 * 409 responses. Submission catches its own InvalidOperationException and returns 400 with the
 * message as the code when it looks like a short lowercase code, otherwise with a generic code.
 */
using System.Linq;
using System.Security.Claims;
using Dapper;
using GarviLio.Pro.Api.Auth;
using GarviLio.Pro.Api.Responses;
using GarviLio.Pro.Core.Sales;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;

namespace GarviLio.Pro.Api.Sales;

public static class SalesCartEndpoints
{
    public static IEndpointRouteBuilder MapSalesCartEndpoints(this IEndpointRouteBuilder app)
    {
        var carts = app.MapGroup("/sales/carts").RequireAuthorization().WithTags("Sales");
        carts.AddEndpointFilter(async (context, next) =>
        {
            if (!context.HttpContext.User.FindAll("permission").Any(x => x.Value == "sales.create"))
                return Results.Forbid();
            // Non-numeric or non-positive ids are refused here, which is what lets Owner below
            // unbox a long without checking.
            if (!long.TryParse(context.HttpContext.User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier), out var owner) || owner <= 0)
                return Results.Forbid();
            context.HttpContext.Items["sales_cart_owner"] = owner;
            try { return await next(context); }
            catch (InvalidOperationException ex) when (ex.Message.StartsWith("sales_cart_", StringComparison.Ordinal))
            { return Results.Conflict(new ApiMessage(ex.Message)); }
        });

        carts.MapGet("/", (HttpContext c, SalesCartService s) => s.ListAsync(Owner(c)));
        // Cost figures are requested only for callers holding products.cost.view.
        carts.MapGet("/{id:guid}", (Guid id, HttpContext c, SalesCartService s) => s.GetAsync(Owner(c), id,
            c.User.FindAll("permission").Any(x => x.Value == "products.cost.view")));
        carts.MapPut("/{id:guid}", (Guid id, SalesCartSave request, HttpContext c, SalesCartService s) => s.SaveAsync(Owner(c), id, request));
        // version comes from the query string, e.g. DELETE /sales/carts/{id}?version=3, and is
        // passed on to DiscardAsync.
        carts.MapDelete("/{id:guid}", async (Guid id, long version, HttpContext c, SalesCartService s) =>
        {
            await s.DiscardAsync(Owner(c), id, version);
            return Results.NoContent();
        });
        carts.MapPost("/{id:guid}/submit", async (Guid id, SalesCartSubmission request, HttpContext c, SalesCartService s) =>
        {
            try
            {
                var result = await s.SubmitAsync(Owner(c), id, request, c.User.FindAll("permission").Any(x => x.Value == "sales.view"));
                return Results.Ok(result);
            }
            catch (InvalidOperationException ex)
            {
                // Example: sales_cart_empty passes through unchanged; a message with spaces or
                // capitals, or one over 100 characters, becomes sales_cart_save_failed. Because
                // this catch runs inside the filter, submit errors become 400 rather than 409.
                var code = ex.Message.Length <= 100 && System.Text.RegularExpressions.Regex.IsMatch(ex.Message, "^[a-z][a-z0-9_]+$")
                    ? ex.Message
                    : "sales_cart_save_failed";
                return Results.BadRequest(new ApiMessage(code));
            }
        });
        return app;
    }

    /// <summary>
    /// Depends on the group filter having stored the owner first; outside this group the item is
    /// missing and the unboxing throws.
    /// </summary>
    private static long Owner(HttpContext c) => (long)c.Items["sales_cart_owner"]!;
}
