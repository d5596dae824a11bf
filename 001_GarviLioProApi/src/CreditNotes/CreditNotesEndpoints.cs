/*
 * Exposes the HTTP endpoints under /credit-notes for reading a source document and for posting,
 * recovering or resuming sales and purchase credit notes. Each handler first checks a "permission"
 * claim and reads the caller's numeric user id from the name identifier claim. It then calls
 * CreditNotesService or PurchaseCreditNotesService and returns that result as 200 OK. An
 * InvalidOperationException's message is treated as an error code, and ToError turns it into a
 * 404, 409 or 400. A PostgresException's message text goes through ToPostgresError, which folds
 * the quantity reversal codes into one review code. Handlers keep no state of their own between
 * requests; the services and the principal come in through handler parameters.
 */
using System.Security.Claims;
using GarviLio.Pro.Api.Shared;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;

namespace GarviLio.Pro.Api.CreditNotes;

public static class CreditNotesEndpoints
{
    public static IEndpointRouteBuilder MapCreditNotesEndpoints(this IEndpointRouteBuilder app)
    {
        // RequireAuthorization covers every route in this group, so unauthenticated calls are
        // rejected before any handler's own permission check runs.
        var group = app.MapGroup("/credit-notes").RequireAuthorization().WithTags("Credit Notes");

        group.MapGet("/sales/source/{documentId:long}", async Task<IResult> (
            long documentId,
            CreditNotesService creditNotes,
            ClaimsPrincipal principal) =>
        {
            // The permission check comes before the service call, so a caller without
            // credit_notes.view gets 403 even for a document id that does not exist.
            if (!Has(principal, "credit_notes.view")) return Results.Forbid();

            try
            {
                // Only InvalidOperationException and PostgresException are turned into responses
                // here; any other exception leaves the handler unhandled.
                return Results.Ok(await creditNotes.GetSalesCreditNoteSourceAsync(documentId));
            }
            catch (InvalidOperationException ex)
            {
                return ToError(ex);
            }
            catch (PostgresException ex)
            {
                return ToPostgresError(ex);
            }
        });

        // Posting needs credit_notes.create, a separate permission from the view permission the
        // source lookup needs.
        group.MapPost("/sales", async Task<IResult> (
            SalesCreditNoteCreateRequest request,
            CreditNotesService creditNotes,
            ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "credit_notes.create")) return Results.Forbid();

            try
            {
                // A missing or non-numeric name identifier does not fail the request; it yields a
                // null user id. For example, "42" gives 42 and "abc" gives null.
                var userId = long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var parsedUserId)
                    ? (long?)parsedUserId
                    : null;
                // The normalized value is discarded, so this call matters only for any exception
                // it raises before posting. If it throws an InvalidOperationException, the catch
                // below maps it through ToError (an unlisted message falls to 400). The service
                // still receives the unmodified request.ClientRequestId.
                _ = GarviLio.Pro.Api.Shared.ClientRequestIdHelper.Normalize(request.ClientRequestId, 100, "invalid_client_request_id");
                return Results.Ok(await creditNotes.PostSalesCreditNoteAsync(request, userId));
            }
            catch (InvalidOperationException ex)
            {
                return ToError(ex);
            }
            catch (PostgresException ex)
            {
                return ToPostgresError(ex);
            }
        });

        // Mirrors the sales source lookup but goes through PurchaseCreditNotesService and passes
        // the literal false as the second argument, as PostAsync below also does.
        group.MapGet("/purchases/source/{documentId:long}", async Task<IResult> (
            long documentId,
            PurchaseCreditNotesService creditNotes,
            ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "credit_notes.view")) return Results.Forbid();

            try
            {
                return Results.Ok(await creditNotes.GetSourceAsync(documentId, false));
            }
            catch (InvalidOperationException ex)
            {
                return ToError(ex);
            }
            catch (PostgresException ex)
            {
                return ToPostgresError(ex);
            }
        });

        group.MapPost("/purchases", async Task<IResult> (
            PurchaseCreditNoteCreateRequest request,
            PurchaseCreditNotesService creditNotes,
            ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "credit_notes.create")) return Results.Forbid();

            try
            {
                var userId = long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var parsedUserId)
                    ? (long?)parsedUserId
                    : null;
                _ = GarviLio.Pro.Api.Shared.ClientRequestIdHelper.Normalize(request.ClientRequestId, 100, "invalid_client_request_id");
                return Results.Ok(await creditNotes.PostAsync(request, userId, false));
            }
            catch (InvalidOperationException ex)
            {
                return ToError(ex);
            }
            catch (PostgresException ex)
            {
                return ToPostgresError(ex);
            }
        });

        // The recover and resume routes need the same credit_notes.create permission as posting,
        // but they skip the client request id check that the two posting routes make.
        group.MapPost("/sales/recover", async Task<IResult> (
            SalesCreditNoteCreateRequest request,
            CreditNotesService creditNotes,
            ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "credit_notes.create")) return Results.Forbid();

            try
            {
                var userId = long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var parsedUserId)
                    ? (long?)parsedUserId
                    : null;
                // The recovery codes credit_note_recovery_not_confirmed and
                // credit_note_recovery_requires_review reach the client as 409 Conflict through
                // ToError.
                return Results.Ok(await creditNotes.RecoverAsync(request, userId));
            }
            catch (InvalidOperationException ex)
            {
                return ToError(ex);
            }
            catch (PostgresException ex)
            {
                return ToPostgresError(ex);
            }
        });

        group.MapPost("/purchases/recover", async Task<IResult> (
            PurchaseCreditNoteCreateRequest request,
            PurchaseCreditNotesService creditNotes,
            ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "credit_notes.create")) return Results.Forbid();

            try
            {
                var userId = long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var parsedUserId)
                    ? (long?)parsedUserId
                    : null;
                return Results.Ok(await creditNotes.RecoverAsync(request, userId));
            }
            catch (InvalidOperationException ex)
            {
                return ToError(ex);
            }
            catch (PostgresException ex)
            {
                return ToPostgresError(ex);
            }
        });

        // Resume takes its own request type, SalesCreditNoteResumeRequest, rather than the create
        // request used by posting and recovery.
        group.MapPost("/sales/resume", async Task<IResult> (
            SalesCreditNoteResumeRequest request,
            CreditNotesService creditNotes,
            ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "credit_notes.create")) return Results.Forbid();

            try
            {
                var userId = long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var parsedUserId)
                    ? (long?)parsedUserId
                    : null;
                return Results.Ok(await creditNotes.ResumeAsync(request, userId));
            }
            catch (InvalidOperationException ex)
            {
                return ToError(ex);
            }
            catch (PostgresException ex)
            {
                return ToPostgresError(ex);
            }
        });

        group.MapPost("/purchases/resume", async Task<IResult> (
            PurchaseCreditNoteResumeRequest request,
            PurchaseCreditNotesService creditNotes,
            ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "credit_notes.create")) return Results.Forbid();

            try
            {
                var userId = long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var parsedUserId)
                    ? (long?)parsedUserId
                    : null;
                return Results.Ok(await creditNotes.ResumeAsync(request, userId));
            }
            catch (InvalidOperationException ex)
            {
                return ToError(ex);
            }
            catch (PostgresException ex)
            {
                return ToPostgresError(ex);
            }
        });

        // Returning the same builder lets the caller chain further mappings.
        return app;
    }

    /// <summary>
    /// A principal may carry several "permission" claims. One whose value equals the requested
    /// permission exactly, with an ordinal, case-sensitive comparison, is enough.
    /// </summary>
    private static bool Has(ClaimsPrincipal principal, string permission) =>
        principal.FindAll("permission").Any(c => c.Value == permission);

    /// <summary>
    /// Matches the exception message exactly. Not-found codes give 404. The request conflict, the
    /// two recovery codes and duplicate_serial_unit_in_request give 409. Every other listed code
    /// gives 400, the same as the fallback for unknown messages. The body always echoes the message
    /// as "error". For example, "serial_unit_not_found" becomes 404 with error
    /// "serial_unit_not_found".
    /// </summary>
    private static IResult ToError(InvalidOperationException ex) => ex.Message switch
    {
        "credit_note_request_conflict" => Results.Conflict(new { error = ex.Message }),
        "credit_note_recovery_not_confirmed" => Results.Conflict(new { error = ex.Message }),
        "credit_note_recovery_requires_review" => Results.Conflict(new { error = ex.Message }),
        "source_sales_document_not_found" => Results.NotFound(new { error = ex.Message }),
        "source_sales_line_not_found" => Results.NotFound(new { error = ex.Message }),
        "serial_unit_not_found" => Results.NotFound(new { error = ex.Message }),
        "source_sales_document_not_posted" => Results.BadRequest(new { error = ex.Message }),
        "unsupported_credit_note_source" => Results.BadRequest(new { error = ex.Message }),
        "credit_note_allocation_requires_review" => Results.BadRequest(new { error = ex.Message }),
        "credit_note_lines_required" => Results.BadRequest(new { error = ex.Message }),
        "invalid_credit_note_line" => Results.BadRequest(new { error = ex.Message }),
        "duplicate_credit_note_source_line" => Results.BadRequest(new { error = ex.Message }),
        "credit_note_quantity_exceeds_source" => Results.BadRequest(new { error = ex.Message }),
        "serial_units_required" => Results.BadRequest(new { error = ex.Message }),
        "serial_units_not_allowed" => Results.BadRequest(new { error = ex.Message }),
        "duplicate_serial_unit_in_request" => Results.Conflict(new { error = ex.Message }),
        "serial_quantity_mismatch" => Results.BadRequest(new { error = ex.Message }),
        "serial_product_mismatch" => Results.BadRequest(new { error = ex.Message }),
        "serial_unit_not_sold" => Results.BadRequest(new { error = ex.Message }),
        "serial_sale_line_mismatch" => Results.BadRequest(new { error = ex.Message }),
        "source_purchase_document_not_found" => Results.NotFound(new { error = ex.Message }),
        "source_purchase_line_not_found" => Results.NotFound(new { error = ex.Message }),
        "source_purchase_document_not_posted" => Results.BadRequest(new { error = ex.Message }),
        "unsupported_purchase_credit_note_source" => Results.BadRequest(new { error = ex.Message }),
        "purchase_credit_note_lines_required" => Results.BadRequest(new { error = ex.Message }),
        "invalid_purchase_credit_note_line" => Results.BadRequest(new { error = ex.Message }),
        "duplicate_purchase_credit_note_source_line" => Results.BadRequest(new { error = ex.Message }),
        "purchase_credit_note_quantity_exceeds_source" => Results.BadRequest(new { error = ex.Message }),
        "serial_purchase_line_mismatch" => Results.BadRequest(new { error = ex.Message }),
        "serial_unit_not_returnable_to_supplier" => Results.BadRequest(new { error = ex.Message }),
        "insufficient_stock" => Results.BadRequest(new { error = ex.Message }),
        "document_series_not_found" => Results.BadRequest(new { error = ex.Message }),
        _ => Results.BadRequest(new { error = ex.Message }),
    };

    /// <summary>
    /// Switches on MessageText, the server's message text without the SQL state prefix that Message
    /// adds. All four quantity_reversal_* texts become credit_note_allocation_requires_review, the
    /// same code ToError already answers with 400. The two quantity-exceeds texts and the two
    /// line-not-found texts keep their own text and get the same statuses as in ToError. Any other
    /// text comes back as 400 carrying that text.
    /// </summary>
    private static IResult ToPostgresError(PostgresException ex) => ex.MessageText switch
    {
        "quantity_reversal_budget_mismatch" => Results.BadRequest(new { error = "credit_note_allocation_requires_review" }),
        "quantity_reversal_source_mismatch" => Results.BadRequest(new { error = "credit_note_allocation_requires_review" }),
        "quantity_reversal_legacy_mix" => Results.BadRequest(new { error = "credit_note_allocation_requires_review" }),
        "quantity_reversal_is_immutable" => Results.BadRequest(new { error = "credit_note_allocation_requires_review" }),
        "credit_note_quantity_exceeds_source" => Results.BadRequest(new { error = ex.MessageText }),
        "purchase_credit_note_quantity_exceeds_source" => Results.BadRequest(new { error = ex.MessageText }),
        "source_sales_line_not_found" => Results.NotFound(new { error = ex.MessageText }),
        "source_purchase_line_not_found" => Results.NotFound(new { error = ex.MessageText }),
        _ => Results.BadRequest(new { error = ex.MessageText }),
    };
}
