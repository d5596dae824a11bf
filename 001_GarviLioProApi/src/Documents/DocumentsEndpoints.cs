/*
 * Maps the HTTP routes for the document lifecycle: reference lists, purchase drafts, validate,
 * post and cancel, reads, history, PDF and archive upload, and print data. Every route requires an
 * authenticated user and then checks "permission" claims itself, returning 403 when none match.
 * Handlers pass the numeric user id from the NameIdentifier claim to DocumentLifecycleService or
 * DocumentRenderingService. An InvalidOperationException from those services is turned into 404,
 * 409 or 400 by its message code.
 */
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;
using Microsoft.Net.Http.Headers;

namespace GarviLio.Pro.Api.Documents;

public static class DocumentsEndpoints
{
    public static IEndpointRouteBuilder MapDocumentsEndpoints(this IEndpointRouteBuilder app)
    {
        // RequireAuthorization rejects anonymous callers before the handler runs. Has then adds
        // the permission-level 403.
        app.MapGet("/document-types", async (DocumentLifecycleService documents, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "documents.view")) return Results.Forbid();
            return Results.Ok(await documents.GetDocumentTypesAsync());
        }).RequireAuthorization().WithTags("Documents");

        app.MapGet("/document-series", async (DocumentLifecycleService documents, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "documents.view")) return Results.Forbid();
            return Results.Ok(await documents.GetDocumentSeriesAsync());
        }).RequireAuthorization().WithTags("Documents");

        // Every route in this group inherits authorization and the Documents tag.
        var group = app.MapGroup("/documents").RequireAuthorization().WithTags("Documents");

        group.MapPost("/draft", async (PurchaseDraftRequest request, DocumentLifecycleService documents, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "purchases.create")) return Results.Forbid();
            // GetUserId may return null. The service receives null when the claim is absent or not
            // numeric.
            try { return Results.Ok(await documents.CreatePurchaseDraftAsync(request, GetUserId(principal))); }
            catch (InvalidOperationException ex) { return ToDocumentError(ex); }
        });

        // Validation needs only documents.view, not a create permission.
        group.MapPost("/{id:long}/validate", async (long id, DocumentLifecycleService documents, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "documents.view")) return Results.Forbid();
            try { return Results.Ok(await documents.ValidateDocumentAsync(id, GetUserId(principal))); }
            catch (InvalidOperationException ex) { return ToDocumentError(ex); }
        });

        group.MapPost("/{id:long}/post", async (long id, DocumentLifecycleService documents, ClaimsPrincipal principal) =>
        {
            // A caller holding any one of the three create permissions may post, whatever the
            // document's type.
            if (!HasAny(principal, "purchases.create", "sales.create", "credit_notes.create")) return Results.Forbid();
            try { return Results.Ok(await documents.PostDocumentAsync(id, GetUserId(principal))); }
            catch (InvalidOperationException ex) { return ToDocumentError(ex); }
        });

        group.MapPost("/{id:long}/cancel", async (long id, DocumentLifecycleService documents, ClaimsPrincipal principal) =>
        {
            if (!HasAny(principal, "purchases.create", "sales.create", "credit_notes.create")) return Results.Forbid();
            try { return Results.Ok(await documents.CancelDocumentAsync(id, GetUserId(principal))); }
            catch (InvalidOperationException ex) { return ToDocumentError(ex); }
        });

        // GetDocumentAsync and GetDocumentHistoryAsync are not wrapped in try/catch. A null result
        // becomes 404 here, and any exception propagates.
        group.MapGet("/{id:long}", async (long id, DocumentLifecycleService documents, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "documents.view")) return Results.Forbid();
            var document = await documents.GetDocumentAsync(id);
            return document is null ? Results.NotFound() : Results.Ok(document);
        });
        group.MapGet("/{id:long}/history", async (long id, DocumentLifecycleService documents, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "documents.view")) return Results.Forbid();
            return Results.Ok(await documents.GetDocumentHistoryAsync(id));
        });
        // `archive` is bound from the query string and is passed with the user id to the renderer,
        // which supplies bytes, content type and download name.
        group.MapGet("/{id:long}/pdf", async (long id, bool archive, DocumentRenderingService renderer, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "documents.view")) return Results.Forbid();
            try
            {
                var file = await renderer.GetPdfAsync(id, archive, GetUserId(principal));
                return Results.File(file.Bytes, file.ContentType, file.FileName);
            }
            catch (InvalidOperationException ex) { return ToDocumentError(ex); }
        });
        // Accepts a raw PDF body rather than JSON, so the body is copied into memory before it is
        // checked.
        group.MapPut("/{id:long}/archive", async (long id, HttpRequest request, DocumentRenderingService renderer, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "documents.view")) return Results.Forbid();
            using var buffer = new MemoryStream();
            await request.Body.CopyToAsync(buffer);
            var bytes = buffer.ToArray();
            // The body must be 5 to 5,000,000 bytes long and start with "%PDF". For example, a
            // 4-byte "%PDF" body fails the length test, and a 6,000,000-byte PDF is rejected as
            // well.
            if (bytes.Length < 5 || bytes.Length > 5_000_000 || bytes[0] != (byte)'%' || bytes[1] != (byte)'P' || bytes[2] != (byte)'D' || bytes[3] != (byte)'F')
                return Results.BadRequest(new { error = "invalid_pdf" });
            try
            {
                await renderer.TryStoreClientArchiveAsync(id, bytes, GetUserId(principal));
                return Results.Ok();
            }
            catch (InvalidOperationException ex) { return ToDocumentError(ex); }
        });
        // The print profile and print payload routes need only view permission and share the same
        // error mapping.
        group.MapGet("/{id:long}/print-profile", async (long id, DocumentRenderingService renderer, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "documents.view")) return Results.Forbid();
            try { return Results.Ok(await renderer.GetPrintProfileAsync(id)); }
            catch (InvalidOperationException ex) { return ToDocumentError(ex); }
        });
        group.MapGet("/{id:long}/print-payload", async (long id, DocumentRenderingService renderer, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "documents.view")) return Results.Forbid();
            try { return Results.Ok(await renderer.GetPrintPayloadAsync(id)); }
            catch (InvalidOperationException ex) { return ToDocumentError(ex); }
        });

        return app;
    }

    /// <summary>
    /// Reads NameIdentifier and parses it as long. A missing or non-numeric value gives null
    /// instead of an error.
    /// </summary>
    private static long? GetUserId(ClaimsPrincipal principal)
        => long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var userId) ? userId : null;

    /// <summary>
    /// Uses an exact, case-sensitive match against each "permission" claim, so "Documents.View"
    /// does not grant documents.view.
    /// </summary>
    private static bool Has(ClaimsPrincipal principal, string permission)
        => principal.FindAll("permission").Any(c => c.Value == permission);

    /// <summary>
    /// Collects the claim values into an ordinal set once, then returns true if any requested
    /// permission is in it. An empty argument list returns false.
    /// </summary>
    private static bool HasAny(ClaimsPrincipal principal, params string[] permissions)
    {
        var actual = principal.FindAll("permission").Select(c => c.Value).ToHashSet(StringComparer.Ordinal);
        return permissions.Any(actual.Contains);
    }

    /// <summary>
    /// Translates the service's message codes into HTTP results. The not-found codes give 404;
    /// duplicate_supplier_invoice and both duplicate serial codes give 409; every other listed
    /// code, and any unlisted message, gives 400. In every case the body is `{ error = message }`,
    /// so clients always receive the raw code.
    /// </summary>
    private static IResult ToDocumentError(InvalidOperationException ex) => ex.Message switch
    {
        "document_not_found" => Results.NotFound(new { error = ex.Message }),
        "product_not_found" => Results.NotFound(new { error = ex.Message }),
        "supplier_not_found" => Results.NotFound(new { error = ex.Message }),
        "document_series_not_found" => Results.BadRequest(new { error = ex.Message }),
        "document_archive_failed" => Results.BadRequest(new { error = ex.Message }),
        "document_lines_required" => Results.BadRequest(new { error = ex.Message }),
        "invalid_document_status" => Results.BadRequest(new { error = ex.Message }),
        "posted_documents_cannot_be_cancelled" => Results.BadRequest(new { error = ex.Message }),
        "unsupported_document_type" => Results.BadRequest(new { error = ex.Message }),
        "supplier_inactive" => Results.BadRequest(new { error = ex.Message }),
        "supplier_required" => Results.BadRequest(new { error = ex.Message }),
        "duplicate_supplier_invoice" => Results.Conflict(new { error = ex.Message }),
        "supplier_legal_profile_required" => Results.BadRequest(new { error = ex.Message }),
        "supplier_legal_profile_incomplete" => Results.BadRequest(new { error = ex.Message }),
        "seller_legal_profile_incomplete" => Results.BadRequest(new { error = ex.Message }),
        "supplier_invoice_reference_required" => Results.BadRequest(new { error = ex.Message }),
        "invalid_purchase_payment" => Results.BadRequest(new { error = ex.Message }),
        "invalid_client_request_id" => Results.BadRequest(new { error = ex.Message }),
        "payment_method_required" => Results.BadRequest(new { error = ex.Message }),
        "purchase_order_payment_not_allowed" => Results.BadRequest(new { error = ex.Message }),
        "purchase_line_name_required" => Results.BadRequest(new { error = ex.Message }),
        "purchase_line_unit_required" => Results.BadRequest(new { error = ex.Message }),
        "free_order_line_not_allowed" => Results.BadRequest(new { error = ex.Message }),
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
        "product_not_purchasable" => Results.BadRequest(new { error = ex.Message }),
        _ => Results.BadRequest(new { error = ex.Message })
    };
}
