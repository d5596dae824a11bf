/*
 * Registers the authenticated /sales HTTP routes that page and search sales documents, return one
 * document, create and post a sale, and correct or cancel an existing document. Each handler first
 * checks the caller's "permission" claims through Has or HasAny and returns 403 before any service
 * is called. The write routes read the NameIdentifier claim as an optional numeric user id and
 * pass it to the service. They then turn InvalidOperationException messages into 404, 409 or 400
 * responses through ToError, with the message as the error code.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Threading;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Sales;

namespace GarviLio.Pro.Api.Sales;

public static class SalesEndpoints
{
    public static IEndpointRouteBuilder MapSalesEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below inherits this authorization requirement, so unauthenticated requests
        // are rejected before a handler runs. The per-route permission checks are a second layer
        // on top of it.
        var group = app.MapGroup("/sales")
            .RequireAuthorization()
            .WithTags("Sales");

        // The same handler serves GET and POST on this path. If GridPageSql.Parse yields null, a
        // default GridReadQuery is used so the search still runs rather than failing.
        group.MapMethods("/documents/page", new[] { HttpMethods.Get, HttpMethods.Post }, async (
            string? search,
            string? type,
            DateTimeOffset? from,
            DateTimeOffset? to,
            string? scope,
            GridReadRequest gridQuery,
            SalesDocumentsService documents,
            ClaimsPrincipal principal,
            CancellationToken cancellationToken) =>
        {
            // The list, page and detail routes use the same four view permissions, and holding any
            // one of them is enough.
            if (!HasAny(principal, "sales.view", "documents.view", "credit_notes.view", "transactions.view"))
            {
                return Results.Forbid();
            }

            return await GridReadResult.ExecuteAsync(() => documents.SearchPageAsync(
                search,
                type,
                from,
                to,
                scope,
                GridPageSql.Parse(gridQuery) ?? new GridReadQuery(),
                cancellationToken));
        });

        // This is the unpaged list. Any exception from SearchAsync becomes a 500 problem response
        // whose title and "error" extension are both sales_documents_load_failed, so clients get a
        // fixed code instead of the exception text.
        group.MapGet("/documents", async (string? search, string? type, DateTimeOffset? from, DateTimeOffset? to, int? limit, SalesDocumentsService documents, ClaimsPrincipal principal) =>
        {
            if (!HasAny(principal, "sales.view", "documents.view", "credit_notes.view", "transactions.view"))
            {
                return Results.Forbid();
            }

            try
            {
                var documentsList = await documents.SearchAsync(search, type, from, to, limit);
                return Results.Ok(documentsList);
            }
            catch
            {
                return Results.Problem(statusCode: 500, title: "sales_documents_load_failed", extensions: new Dictionary<string, object?>
                {
                    ["error"] = "sales_documents_load_failed"
                });
            }
        });

        group.MapPost("/", async (SalesOrderCreateRequest request, SalesService sales, ClaimsPrincipal principal) =>
        {
            // Because && binds tighter than ||, this reads as: lacks sales.create, or (a proforma
            // source is given and the caller lacks sales.view). For example, a caller holding only
            // sales.create can post a plain sale but gets 403 when converting a proforma.
            if (!Has(principal, "sales.create") || request.ProformaSourceDocumentId.HasValue && !Has(principal, "sales.view"))
            {
                return Results.Forbid();
            }

            try
            {
                var userIdValue = principal.FindFirstValue(ClaimTypes.NameIdentifier);
                // A missing or non-numeric NameIdentifier claim gives null here instead of
                // rejecting the request, and the service receives no user id.
                long? performedByUserId = long.TryParse(userIdValue, out var parsedUserId) ? parsedUserId : null;
                var result = await sales.CreateAndPostAsync(request, performedByUserId);
                return Results.Ok(result);
            }
            catch (InvalidOperationException ex)
            {
                return ToError(ex);
            }
        });

        group.MapGet("/documents/{id:long}", async (long id, SalesDocumentsService documents, ClaimsPrincipal principal) =>
        {
            if (!HasAny(principal, "sales.view", "documents.view", "credit_notes.view", "transactions.view"))
            {
                return Results.Forbid();
            }

            var detail = await documents.GetAsync(id);
            // A null result from GetAsync, meaning the id is unknown to the service, is reported
            // as 404 rather than an empty 200.
            return detail is null ? Results.NotFound() : Results.Ok(detail);
        });

        group.MapPost("/documents/{id:long}/correct", async (
            long id,
            SalesDocumentCorrectionRequest request,
            SalesCorrectionService corrections,
            ClaimsPrincipal principal) =>
        {
            // A correction is allowed with either create permission, so a user who may only issue
            // credit notes can still reach this route.
            if (!HasAny(principal, "sales.create", "credit_notes.create"))
            {
                return Results.Forbid();
            }

            try
            {
                var userIdValue = principal.FindFirstValue(ClaimTypes.NameIdentifier);
                long? performedByUserId = long.TryParse(userIdValue, out var parsedUserId) ? parsedUserId : null;
                var result = await corrections.CorrectAsync(id, request, performedByUserId);
                return Results.Ok(result);
            }
            catch (InvalidOperationException ex)
            {
                return ToError(ex);
            }
        });

        // Cancellation takes no request body. The document id and the caller's user id are all the
        // service receives.
        group.MapPost("/documents/{id:long}/cancel", async (long id, SalesCorrectionService corrections, ClaimsPrincipal principal) =>
        {
            if (!HasAny(principal, "sales.create", "credit_notes.create"))
            {
                return Results.Forbid();
            }

            try
            {
                var userIdValue = principal.FindFirstValue(ClaimTypes.NameIdentifier);
                long? performedByUserId = long.TryParse(userIdValue, out var parsedUserId) ? parsedUserId : null;
                var result = await corrections.CancelAsync(id, performedByUserId);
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
    /// Compares claim values with exact, case-sensitive equality. HasAny matches
    /// case-insensitively, so a claim "Sales.View" passes HasAny but fails Has.
    /// </summary>
    private static bool Has(ClaimsPrincipal principal, string permission)
        => principal.FindAll("permission").Any(c => c.Value == permission);

    private static bool HasAny(ClaimsPrincipal principal, params string[] permissions)
    {
        // The caller's permission claims are collected once into a case-insensitive set, so each
        // requested permission is a single lookup and duplicate claims collapse.
        var set = principal.FindAll("permission").Select(c => c.Value).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return permissions.Any(set.Contains);
    }

    /// <summary>
    /// Matches on the exact message text. 409 covers state conflicts (already converted, corrected,
    /// cancelled or partially returned, or a serial unit repeated in the request), and 404 covers
    /// referenced records that were not found. Any unlisted message falls to 400, so only the 404
    /// and 409 cases depend on the message spelling matching.
    /// </summary>
    private static IResult ToError(InvalidOperationException ex)
        => ex.Message switch
        {
            "proforma_already_converted" or "proforma_conversion_request_mismatch" => Results.Conflict(new { error = ex.Message }),
            "customer_not_found" => Results.NotFound(new { error = ex.Message }),
            "product_not_found" => Results.NotFound(new { error = ex.Message }),
            "serial_unit_not_found" => Results.NotFound(new { error = ex.Message }),
            "duplicate_serial_unit_in_request" => Results.Conflict(new { error = ex.Message }),
            "customer_required" => Results.BadRequest(new { error = ex.Message }),
            "customer_inactive" => Results.BadRequest(new { error = ex.Message }),
            "customer_legal_profile_incomplete" => Results.BadRequest(new { error = ex.Message }),
            "product_not_sellable" => Results.BadRequest(new { error = ex.Message }),
            "sales_lines_required" => Results.BadRequest(new { error = ex.Message }),
            "invalid_sales_line" => Results.BadRequest(new { error = ex.Message }),
            "insufficient_stock" => Results.BadRequest(new { error = ex.Message }),
            "lot_required" => Results.BadRequest(new { error = ex.Message }),
            "serial_units_required" => Results.BadRequest(new { error = ex.Message }),
            "serial_units_not_allowed" => Results.BadRequest(new { error = ex.Message }),
            "serial_quantity_must_be_integer" => Results.BadRequest(new { error = ex.Message }),
            "serial_quantity_mismatch" => Results.BadRequest(new { error = ex.Message }),
            "serial_product_mismatch" => Results.BadRequest(new { error = ex.Message }),
            "serial_lot_mismatch" => Results.BadRequest(new { error = ex.Message }),
            "serial_unit_not_available" => Results.BadRequest(new { error = ex.Message }),
            "invalid_serial_price" => Results.BadRequest(new { error = ex.Message }),
            "invalid_tracking_configuration" => Results.BadRequest(new { error = ex.Message }),
            "invalid_sales_payment" => Results.BadRequest(new { error = ex.Message }),
            "payment_method_required" => Results.BadRequest(new { error = ex.Message }),
            "invalid_cash_amount" => Results.BadRequest(new { error = ex.Message }),
            "document_series_not_found" => Results.BadRequest(new { error = ex.Message }),
            "unsupported_correction_source" => Results.BadRequest(new { error = ex.Message }),
            "document_already_corrected" => Results.Conflict(new { error = ex.Message }),
            "document_already_cancelled" => Results.Conflict(new { error = ex.Message }),
            "document_already_partially_returned" => Results.Conflict(new { error = ex.Message }),
            "source_sales_document_not_found" => Results.NotFound(new { error = ex.Message }),
            "source_sales_document_not_posted" => Results.BadRequest(new { error = ex.Message }),
            "credit_note_lines_required" => Results.BadRequest(new { error = ex.Message }),
            _ => Results.BadRequest(new { error = ex.Message })
        };
}

/// <summary>
/// Body of the create route. When ProformaSourceDocumentId is set, the route also requires
/// sales.view. If omitted, the defaults give no correction source, discount mode "none" with value
/// 0, and no proforma source.
/// </summary>
public sealed record SalesOrderCreateRequest(
    string? ClientRequestId,
    string DocumentTypeCode,
    long? CustomerId,
    string? CustomerName,
    DateTimeOffset? DocumentDate,
    string? PaymentStatus,
    string? PaymentMethod,
    decimal PaidAmount,
    string? Notes,
    IReadOnlyCollection<SalesOrderLineCreateRequest> Lines,
    long? CorrectionSourceDocumentId = null,
    string? GlobalDiscountMode = "none",
    decimal GlobalDiscountValue = 0m,
    long? ProformaSourceDocumentId = null,
    string? ProformaSourceIdentity = null);
