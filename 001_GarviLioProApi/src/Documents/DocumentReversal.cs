/*
 * Marks a posted source document as corrected by a reversal document, inside the caller's
 * transaction. It first sets the source's correction fields and then appends a status-history row,
 * so both writes commit or roll back together with the caller's work.
 */
using Dapper;
using Npgsql;

namespace GarviLio.Pro.Api.Documents;

public static class DocumentReversal
{
    public static async Task MarkReversedAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, long sourceDocumentId, long reversalDocumentId, long? userId, string correctionStatus, string historyNote)
    {
        var updated = await connection.ExecuteAsync(new CommandDefinition(
            """
            UPDATE documents
            SET correction_status = @CorrectionStatus,
                corrected_by_document_id = @ReversalDocumentId,
                corrected_by_user_id = @UserId,
                corrected_at = now()
            WHERE id = @SourceDocumentId
              AND correction_status = 'none'
            """,
            new { SourceDocumentId = sourceDocumentId, ReversalDocumentId = reversalDocumentId, UserId = userId, CorrectionStatus = correctionStatus },
            transaction: transaction));
        // The `correction_status = 'none'` filter makes the update a compare-and-set. Zero rows
        // means the id does not exist or the document was already corrected, so a second reversal
        // of the same source fails instead of replacing the first link.
        if (updated != 1)
            throw new InvalidOperationException("document_already_corrected");
        // Runs only after the guarded update succeeded. From and to status both stay 'posted'
        // because a correction changes correction_status, not the lifecycle status.
        await connection.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO document_status_history (document_id, from_status, to_status, changed_by_user_id, notes)
            VALUES (@DocumentId, 'posted', 'posted', @UserId, @Notes)
            """,
            new { DocumentId = sourceDocumentId, UserId = userId, Notes = historyNote },
            transaction: transaction));
    }
}
