/*
 * Makes credit-note creation idempotent per client request id. A request is reduced to a SHA-256
 * hash of its JSON form, looked up by kind and request id inside the caller's transaction, and
 * recorded once the credit note exists. FindAsync runs before creation and RecordAsync after it,
 * on the same connection and transaction, so the lookup, the new document and its request row
 * commit or roll back together.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using Npgsql;

namespace GarviLio.Pro.Api.CreditNotes;

/// <summary>
/// Confirmed defaults to false, so a resume request that omits it is unconfirmed.
/// </summary>
public sealed record SalesCreditNoteResumeRequest(
    SalesCreditNoteCreateRequest Request,
    bool Confirmed = false);
public sealed record PurchaseCreditNoteResumeRequest(
    PurchaseCreditNoteCreateRequest Request,
    bool Confirmed = false);

internal static class CreditNoteReplay
{
    /// <summary>
    /// Serializes with System.Text.Json, so the hash depends on property names and their order. A
    /// string argument is hashed as a quoted, escaped JSON string rather than as its raw text. The
    /// result is 64 lowercase hex characters.
    /// </summary>
    internal static string Hash(object intent)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(intent));
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    internal static async Task<long?> FindAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string kind,
        string requestId,
        string requestHash)
    {
        await Shared.ClientRequestLock.AcquireTransactionAsync(
            connection, transaction, "credit-notes:" + kind, requestId);
        var row = await connection.QuerySingleOrDefaultAsync<RequestRow>(
            """
            SELECT document_id AS DocumentId, request_hash AS RequestHash
            FROM credit_note_requests WHERE kind = @kind AND client_request_id = @requestId
            """, new { kind, requestId }, transaction);
        if (row is null) return null;
        // The same request id with a different payload hash is refused rather than returning the
        // earlier document.
        if (row.RequestHash != requestHash)
            throw new InvalidOperationException("credit_note_request_conflict");
        return row.DocumentId;
    }

    internal static Task RecordAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string kind,
        string requestId,
        string requestHash,
        long sourceDocumentId,
        long documentId,
        long? userId) =>
        connection.ExecuteAsync(
            """
            INSERT INTO credit_note_requests(kind,client_request_id,request_hash,source_document_id,document_id,created_by_user_id)
            VALUES (@kind,@requestId,@requestHash,@sourceDocumentId,@documentId,@userId)
            """, new { kind, requestId, requestHash, sourceDocumentId, documentId, userId }, transaction);

    private sealed class RequestRow
    {
        public long DocumentId { get; set; }
        public string RequestHash { get; set; } = "";
    }
}
