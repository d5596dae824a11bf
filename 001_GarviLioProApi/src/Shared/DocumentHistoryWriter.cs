using Dapper;
using Npgsql;

namespace GarviLio.Pro.Api.Shared;

/// <summary>The same row ExpensesService.WriteDocumentHistoryAsync writes, for the other document services.</summary>
public static class DocumentHistoryWriter
{
    /// <summary>
    /// A transaction is required, so the history row commits or rolls back with the status change.
    /// fromStatus may be null.
    /// </summary>
    public static Task WriteAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, long documentId, string? fromStatus, string toStatus, long? userId, string? notes)
        => connection.ExecuteAsync("""
            INSERT INTO document_status_history (document_id, from_status, to_status, changed_by_user_id, notes)
            VALUES (@DocumentId, @FromStatus, @ToStatus, @UserId, @Notes)
            """, new { DocumentId = documentId, FromStatus = fromStatus, ToStatus = toStatus, UserId = userId, Notes = notes }, transaction);
}
