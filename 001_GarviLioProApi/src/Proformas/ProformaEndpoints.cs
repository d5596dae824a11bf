/*
 * Maps the authenticated /sales/proformas routes for listing, reading, issuing and converting
 * proformas, each gated by "permission" claims. Reads and issuing go to ProformaService.
 * Conversion is handed to SalesService.CreateAndPostAsync as a sales order request that carries
 * the proforma id.
 */
using System.Security.Claims;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Api.Sales;
using GarviLio.Pro.Core.Proformas;
using Microsoft.AspNetCore.Mvc;

namespace GarviLio.Pro.Api.Proformas;

public static class ProformaEndpoints
{
    public static IEndpointRouteBuilder MapProformaEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/sales/proformas").RequireAuthorization().WithTags("Proformas");
        // Accepts the grid query through either GET or POST; when GridPageSql.Parse returns null,
        // a default GridReadQuery is used.
        group.MapMethods("/page", new[] { "GET", "POST" }, async (
            GridReadRequest? gridQuery, ProformaService service, ClaimsPrincipal user, CancellationToken ct) =>
                Has(user, "sales.view")
                    ? await GridReadResult.ExecuteAsync(() => service.ListPageAsync(GridPageSql.Parse(gridQuery) ??
                        new GarviLio.Pro.Core.Lists.GridReadQuery(), ct))
                    : Results.Forbid());
        // The limit defaults to 50 when omitted.
        group.MapGet("/", async (
            [FromQuery(Name = "beforeId")] long? beforeId, [FromQuery(Name = "limit")] int? limit,
            ProformaService service, ClaimsPrincipal user) =>
                Has(user, "sales.view") ? Results.Ok(await service.ListAsync(beforeId, limit ?? 50)) : Results.Forbid());
        group.MapGet("/{id:long}", async (long id, ProformaService service, ClaimsPrincipal user) =>
        {
            if (!Has(user, "sales.view")) return Results.Forbid();
            var detail = await service.GetAsync(id);
            return detail is null ? Results.NotFound() : Results.Ok(detail);
        });
        // Preparing a conversion needs both view and create permission, the same as the convert
        // call.
        group.MapGet("/{id:long}/conversion", async (long id, ProformaService service, ClaimsPrincipal user) =>
            Has(user, "sales.view") && Has(user, "sales.create")
                ? Results.Ok(await service.PrepareConversionAsync(id)) : Results.Forbid());
        group.MapPost("/{id:long}/convert", async (
            long id, SalesOrderCreateRequest request, SalesService sales, ClaimsPrincipal user) =>
        {
            if (!Has(user, "sales.view") || !Has(user, "sales.create")) return Results.Forbid();
            // The route id must equal the body's proforma id. A null body id compares unequal and
            // is rejected, and so is a non-positive id.
            if (request.ProformaSourceDocumentId != id || id <= 0L)
                return Results.BadRequest(new { code = "invalid_proforma_conversion" });
            // A missing or non-numeric NameIdentifier claim gives a null user id rather than an
            // error.
            long? userId = long.TryParse(user.FindFirstValue(ClaimTypes.NameIdentifier), out var parsed) ? parsed : null;
            var result = await sales.CreateAndPostAsync(request, userId);
            return Results.Ok(result);
        });
        // Issuing needs only sales.create.
        group.MapPost("/", async (ProformaIssueRequest request, ProformaService service, ClaimsPrincipal user) =>
        {
            if (!Has(user, "sales.create")) return Results.Forbid();
            long? userId = long.TryParse(user.FindFirstValue(ClaimTypes.NameIdentifier), out var parsed) ? parsed : null;
            var result = await service.IssueAsync(request, userId);
            return Results.Ok(result);
        });
        return app;
    }

    /// <summary>
    /// Permission claims are matched by exact, case-sensitive value.
    /// </summary>
    private static bool Has(ClaimsPrincipal user, string permission) => user.FindAll("permission").Any(x => x.Value == permission);
}
