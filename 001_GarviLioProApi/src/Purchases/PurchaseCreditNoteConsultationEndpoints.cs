/*
 * Maps a GET route that returns the print payload for a purchase credit note. It answers 403
 * unless the caller holds one of four view permissions, and 404 unless the id belongs to a posted
 * credit note.
 */
using GarviLio.Pro.Api.Documents;

namespace GarviLio.Pro.Api.Purchases;

internal static class PurchaseCreditNoteConsultationEndpoints
{
    internal static void MapPurchaseCreditNoteConsultation(this RouteGroupBuilder group)
    {
        group.MapGet("/credit-notes/{id:long}/preview", async (
            long id,
            PurchaseDocumentsService documents,
            DocumentRenderingService renderer,
            System.Security.Claims.ClaimsPrincipal principal) =>
        {
            if (!PurchasesEndpoints.HasAny(principal, "purchases.view", "documents.view", "credit_notes.view", "transactions.view"))
                return Results.Forbid();
            if (!await documents.IsPostedCreditNoteAsync(id))
                return Results.NotFound();
            return Results.Ok(await renderer.GetPrintPayloadAsync(id));
        });
    }
}
