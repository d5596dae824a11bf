/*
 * Registers the purchase HTTP routes in one authenticated group: a paged grid search, a plain
 * document list, a single-document lookup, receipt creation, and correction and cancellation of an
 * existing document. Each handler first checks the caller's "permission" claims, then calls a
 * service and turns its result into an HTTP response. The write routes take the acting user id
 * from the caller's numeric name-identifier claim. They turn InvalidOperationException messages
 * into 404, 400 or 409 responses through one shared table.
 */
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Core.Lists;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;

namespace GarviLio.Pro.Api.Purchases;

public static class PurchasesEndpoints
{
    public static IEndpointRouteBuilder MapPurchasesEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route in this group, including the credit-note consultation routes added below,
        // needs an authenticated caller and gets the Purchases tag. The per-handler permission
        // checks apply on top of this.
        var group = app.MapGroup("/purchases")
            .RequireAuthorization()
            .WithTags("Purchases");

        PurchaseCreditNoteConsultationEndpoints.MapPurchaseCreditNoteConsultation(group);

        // The same handler answers GET and POST. Any one of the four view permissions is enough.
        group.MapMethods("/documents/page", ["GET", "POST"], async (
            string? search,
            string? type,
            DateTimeOffset? from,
            DateTimeOffset? to,
            string? scope,
            GridReadRequest? gridQuery,
            PurchaseDocumentsService documents,
            ClaimsPrincipal principal,
            CancellationToken cancellationToken) =>
        {
            if (!HasAny(principal, "purchases.view", "documents.view", "credit_notes.view", "transactions.view"))
                return Results.Forbid();

            // When the grid query cannot be parsed, Parse yields null and an empty GridReadQuery
            // is used instead, so the search still runs with that query's defaults.
            return await GridReadResult.ExecuteAsync(() => documents.SearchPageAsync(
                search,
                type,
                from,
                to,
                scope,
                GridPageSql.Parse((string?)gridQuery) ?? new GridReadQuery(),
                cancellationToken));
        });

        group.MapGet("/documents", async (
            string? search,
            string? type,
            DateTimeOffset? from,
            DateTimeOffset? to,
            int? limit,
            PurchaseDocumentsService documents,
            ClaimsPrincipal principal) =>
        {
            if (!HasAny(principal, "purchases.view", "documents.view", "credit_notes.view", "transactions.view"))
                return Results.Forbid();

            // Unlike the write routes, this catches every exception type, not only
            // InvalidOperationException.
            try
            {
                var page = await documents.SearchAsync(search, type, from, to, limit);
                return Results.Ok(page);
            }
            catch
            {
                // The failure becomes a 500 problem whose title and extra "error" field carry the
                // same code. The exception text is not sent to the caller.
                return Results.Problem(statusCode: 500, title: "purchase_documents_load_failed", extensions: new Dictionary<string, object?>
                {
                    ["error"] = "purchase_documents_load_failed"
                });
            }
        });

        group.MapGet("/documents/{id:long}", async (
            long id,
            PurchaseDocumentsService documents,
            ClaimsPrincipal principal) =>
        {
            // credit_notes.view is not accepted here, so a caller holding only that permission can
            // list documents but cannot open one by id.
            if (!HasAny(principal, "purchases.view", "documents.view", "transactions.view"))
                return Results.Forbid();

            var document = await documents.GetAsync(id);
            // A null from the service means no document with that id, which becomes 404.
            return document == null ? Results.NotFound() : Results.Ok(document);
        });

        group.MapPost("/receive", async (
            PurchaseOrderCreateRequest request,
            PurchasesService purchases,
            ClaimsPrincipal principal) =>
        {
            // Has uses exact, case-sensitive matching, while HasAny ignores case.
            if (!Has(principal, "purchases.create"))
                return Results.Forbid();

            try
            {
                // A missing or non-numeric NameIdentifier claim gives null instead of failing. For
                // example, "42" gives 42 and "abc" gives null.
                var stateId = long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var parsed)
                    ? parsed
                    : (long?)null;
                var result = await purchases.CreateAndPostAsync(request, stateId);
                return Results.Ok(result);
            }
            catch (InvalidOperationException ex)
            {
                // Only InvalidOperationException is translated. Any other exception leaves the
                // handler unhandled.
                return ToPurchaseError(ex);
            }
        });

        group.MapPost("/documents/{id:long}/correct", async (
            long id,
            PurchaseDocumentCorrectionRequest request,
            PurchaseCorrectionService corrections,
            ClaimsPrincipal principal) =>
        {
            // Either create permission allows a correction.
            if (!HasAny(principal, "purchases.create", "credit_notes.create"))
                return Results.Forbid();

            try
            {
                var stateId = long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var parsed)
                    ? parsed
                    : (long?)null;
                // The user id is derived the same way as for /receive.
                var result = await corrections.CorrectAsync(id, request, stateId);
                return Results.Ok(result);
            }
            catch (InvalidOperationException ex)
            {
                return ToPurchaseError(ex);
            }
        });

        group.MapPost("/documents/{id:long}/cancel", async (
            long id,
            PurchaseCorrectionService corrections,
            ClaimsPrincipal principal) =>
        {
            // Cancelling uses the same permission pair as correcting.
            if (!HasAny(principal, "purchases.create", "credit_notes.create"))
                return Results.Forbid();

            try
            {
                var stateId = long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var parsed)
                    ? parsed
                    : (long?)null;
                var result = await corrections.CancelAsync(id, stateId);
                return Results.Ok(result);
            }
            catch (InvalidOperationException ex)
            {
                return ToPurchaseError(ex);
            }
        });

        return app;
    }

    private static bool Has(ClaimsPrincipal principal, string permission) =>
        principal.FindAll("permission").Any(c => c.Value == permission);

    /// <summary>
    /// Builds a case-insensitive set from every permission claim value, then returns true as soon
    /// as one requested permission is in it. For example, a claim "Purchases.View" satisfies
    /// "purchases.view". If no permissions are passed, the result is false.
    /// </summary>
    internal static bool HasAny(ClaimsPrincipal principal, params string[] permissions)
    {
        var set = principal.FindAll("permission")
            .Select(c => c.Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return permissions.Any(set.Contains);
    }

    /// <summary>
    /// Matches the exception message exactly and case-sensitively. Not-found codes give 404,
    /// duplicates and already-done states give 409, and the rest give 400. Every body is { error =
    /// message }. Any unlisted message also gives 400 with its text, so the explicit 400 arms
    /// produce the same response as the default.
    /// </summary>
    private static IResult ToPurchaseError(InvalidOperationException ex) =>
        ex.Message switch
        {
            "product_not_found" => Results.NotFound(new { error = ex.Message }),
            "supplier_not_found" => Results.NotFound(new { error = ex.Message }),
            "lot_code_required" => Results.BadRequest(new { error = ex.Message }),
            "serial_units_required" => Results.BadRequest(new { error = ex.Message }),
            "serial_units_not_allowed" => Results.BadRequest(new { error = ex.Message }),
            "serial_quantity_must_be_integer" => Results.BadRequest(new { error = ex.Message }),
            "serial_quantity_mismatch" => Results.BadRequest(new { error = ex.Message }),
            "duplicate_serial_unit" => Results.Conflict(new { error = ex.Message }),
            "duplicate_serial_unit_in_request" => Results.Conflict(new { error = ex.Message }),
            "invalid_serial_unit" => Results.BadRequest(new { error = ex.Message }),
            "invalid_serial_condition" => Results.BadRequest(new { error = ex.Message }),
            "invalid_serial_price" => Results.BadRequest(new { error = ex.Message }),
            "invalid_purchase_line" => Results.BadRequest(new { error = ex.Message }),
            "invalid_purchase_payload" => Results.BadRequest(new { error = ex.Message }),
            "supplier_required" => Results.BadRequest(new { error = ex.Message }),
            "duplicate_supplier_invoice" => Results.Conflict(new { error = ex.Message }),
            "supplier_invoice_reference_required" => Results.BadRequest(new { error = ex.Message }),
            "invalid_purchase_payment" => Results.BadRequest(new { error = ex.Message }),
            "invalid_client_request_id" => Results.BadRequest(new { error = ex.Message }),
            "payment_method_required" => Results.BadRequest(new { error = ex.Message }),
            "purchase_order_payment_not_allowed" => Results.BadRequest(new { error = ex.Message }),
            "purchase_line_name_required" => Results.BadRequest(new { error = ex.Message }),
            "purchase_line_unit_required" => Results.BadRequest(new { error = ex.Message }),
            "free_order_line_not_allowed" => Results.BadRequest(new { error = ex.Message }),
            "product_not_purchasable" => Results.BadRequest(new { error = ex.Message }),
            "unsupported_document_type" => Results.BadRequest(new { error = ex.Message }),
            "supplier_inactive" => Results.BadRequest(new { error = ex.Message }),
            "document_series_not_found" => Results.BadRequest(new { error = ex.Message }),
            "unsupported_purchase_correction_source" => Results.BadRequest(new { error = ex.Message }),
            "document_already_corrected" => Results.Conflict(new { error = ex.Message }),
            "document_already_cancelled" => Results.Conflict(new { error = ex.Message }),
            "document_already_partially_returned" => Results.Conflict(new { error = ex.Message }),
            "stock_already_consumed" => Results.Conflict(new { error = ex.Message }),
            "source_purchase_document_not_found" => Results.NotFound(new { error = ex.Message }),
            "source_purchase_document_not_posted" => Results.BadRequest(new { error = ex.Message }),
            "unsupported_purchase_credit_note_source" => Results.BadRequest(new { error = ex.Message }),
            "purchase_credit_note_lines_required" => Results.BadRequest(new { error = ex.Message }),
            "purchase_credit_note_quantity_exceeds_source" => Results.BadRequest(new { error = ex.Message }),
            "serial_unit_not_returnable_to_supplier" => Results.BadRequest(new { error = ex.Message }),
            _ => Results.BadRequest(new { error = ex.Message })
        };
}
