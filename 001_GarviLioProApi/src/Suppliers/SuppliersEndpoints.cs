/*
 * Exposes the supplier HTTP API under /suppliers and lets only authenticated callers in. Each
 * route checks the caller's "permission" claims before handing work to SuppliersService (search,
 * detail, create, update) or SupplierSituationService (overview, ledger, situation). Most routes
 * catch InvalidOperationException and turn its message into an HTTP error through ToSupplierError.
 * The list route and the two paged grid routes have no such handler.
 */
using System.Security.Claims;
using GarviLio.Pro.Api.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace GarviLio.Pro.Api.Suppliers;

/// <summary>
/// Request body shared by create and update. Name is the only string that cannot be null, and Ai
/// defaults to null so clients may leave it out.
/// </summary>
public sealed record SupplierSaveRequest(
    string Name,
    string? Phone,
    string? Fax,
    string? Email,
    string? Address,
    string? LegalForm,
    string? ActivityNature,
    string? Rc,
    string? Nif,
    string? Nis,
    bool IsActive,
    string? Ai = null);

public static class SuppliersEndpoints
{
    public static IEndpointRouteBuilder MapSuppliersEndpoints(this IEndpointRouteBuilder app)
    {
        // With RequireAuthorization on the group, unauthenticated calls are rejected before any
        // handler runs. The per-route permission checks then return 403 to callers who are signed
        // in but lack the claim.
        var group = app.MapGroup("/suppliers").RequireAuthorization().WithTags("Suppliers");

        // GET and POST both reach this handler. If GridPageSql.Parse returns null, an empty
        // GridReadQuery is passed, so the service always gets a query object. The Forbid branch is
        // wrapped in Task.FromResult so both arms of the conditional are tasks.
        group.MapMethods("/page", new[] { HttpMethods.Get, HttpMethods.Post }, (string? search, bool? includeInactive, GridReadRequest? gridQuery, SuppliersService service, ClaimsPrincipal principal, CancellationToken cancellationToken) =>
            !Has(principal, "suppliers.view")
                ? Task.FromResult(Results.Forbid())
                : GridReadResult.ExecuteAsync(() => service.SearchPageAsync(search, includeInactive ?? false, GridPageSql.Parse(gridQuery) ?? new GarviLio.Pro.Core.Lists.GridReadQuery(), cancellationToken)));

        // Also allows purchases.create, so users entering purchases can pick a supplier without
        // suppliers.view. An omitted includeInactive becomes false.
        group.MapGet("/", async (string? search, bool? includeInactive, SuppliersService suppliers, ClaimsPrincipal principal) =>
        {
            if (!HasAny(principal, "suppliers.view", "purchases.create"))
                return Results.Forbid();

            var rows = await suppliers.SearchAsync(search, includeInactive ?? false);
            return Results.Ok(rows);
        });

        group.MapGet("/{id:long}", async (long id, SuppliersService suppliers, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "suppliers.view"))
                return Results.Forbid();

            try
            {
                var detail = await suppliers.GetDetailAsync(id);
                return Results.Ok(detail);
            }
            catch (InvalidOperationException ex)
            {
                return ToSupplierError(ex);
            }
        });

        group.MapGet("/{id:long}/overview", async (long id, SupplierSituationService situation, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "suppliers.view"))
                return Results.Forbid();

            try
            {
                var overview = await situation.GetOverviewAsync(id);
                return Results.Ok(overview);
            }
            catch (InvalidOperationException ex)
            {
                return ToSupplierError(ex);
            }
        });

        group.MapGet("/{id:long}/ledger", async (long id, SupplierSituationService situation, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "suppliers.view"))
                return Results.Forbid();

            try
            {
                var ledger = await situation.GetLedgerAsync(id);
                return Results.Ok(ledger);
            }
            catch (InvalidOperationException ex)
            {
                return ToSupplierError(ex);
            }
        });

        // Same null-query fallback as the supplier page route, scoped to one supplier id.
        group.MapMethods("/{id:long}/situation/page", new[] { HttpMethods.Get, HttpMethods.Post }, (long id, GridReadRequest? gridQuery, SupplierSituationService service, ClaimsPrincipal principal, CancellationToken cancellationToken) =>
            !Has(principal, "suppliers.view")
                ? Task.FromResult(Results.Forbid())
                : GridReadResult.ExecuteAsync(() => service.GetSituationPageAsync(id, GridPageSql.Parse(gridQuery) ?? new GarviLio.Pro.Core.Lists.GridReadQuery(), cancellationToken)));

        // An omitted includeItems becomes true, unlike includeInactive on the list routes, which
        // becomes false.
        group.MapGet("/{id:long}/situation", async (long id, bool? includeItems, SupplierSituationService situation, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "suppliers.view"))
                return Results.Forbid();

            try
            {
                var result = await situation.GetSituationAsync(id, includeItems ?? true);
                return Results.Ok(result);
            }
            catch (InvalidOperationException ex)
            {
                return ToSupplierError(ex);
            }
        });

        group.MapPost("/", async (SupplierSaveRequest request, SuppliersService suppliers, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "suppliers.create"))
                return Results.Forbid();

            try
            {
                var detail = await suppliers.CreateAsync(request);
                return Results.Ok(detail);
            }
            catch (InvalidOperationException ex)
            {
                return ToSupplierError(ex);
            }
        });

        // Editing needs suppliers.edit, a separate permission from suppliers.create on the POST
        // route.
        group.MapPut("/{id:long}", async (long id, SupplierSaveRequest request, SuppliersService suppliers, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "suppliers.edit"))
                return Results.Forbid();

            try
            {
                var detail = await suppliers.UpdateAsync(id, request);
                return Results.Ok(detail);
            }
            catch (InvalidOperationException ex)
            {
                return ToSupplierError(ex);
            }
        });

        return app;
    }

    /// <summary>
    /// Exact, case-sensitive match on any claim of type "permission". A caller may carry many such
    /// claims, and one match is enough.
    /// </summary>
    private static bool Has(ClaimsPrincipal principal, string permission)
        => principal.FindAll("permission").Any(c => c.Value == permission);

    /// <summary>
    /// True when any permission claim equals any listed name. Called with no names, it returns
    /// false.
    /// </summary>
    private static bool HasAny(ClaimsPrincipal principal, params string[] permissions)
        => principal.FindAll("permission").Any(c => permissions.Contains(c.Value));

    /// <summary>
    /// Chooses the status from the exact message text. For example, "duplicate_supplier" gives 409
    /// with {error: "duplicate_supplier"}. Both duplicate codes map to 409, and any other message
    /// falls back to 400 with the message sent back to the client.
    /// </summary>
    private static IResult ToSupplierError(InvalidOperationException ex)
        => ex.Message switch
        {
            "supplier_not_found" => Results.NotFound(new { error = ex.Message }),
            "supplier_name_required" => Results.BadRequest(new { error = ex.Message }),
            "duplicate_supplier" => Results.Conflict(new { error = ex.Message }),
            "probable_duplicate_supplier" => Results.Conflict(new { error = ex.Message }),
            _ => Results.BadRequest(new { error = ex.Message })
        };
}
