/*
 * Checks that the credit_note_requests table exists and has a valid, ready primary key on exactly
 * (kind, client_request_id). It returns one message for each problem found, or an empty list when
 * both checks pass.
 */
using Dapper;
using Npgsql;

internal static class CreditNoteReplayChecks
{
    internal static async Task<IReadOnlyCollection<string>> CheckAsync(NpgsqlConnection connection)
    {
        // Same shape as PaymentReplayChecks: a missing table is reported before any regclass cast.
        if (!await connection.ExecuteScalarAsync<bool>("SELECT to_regclass('credit_note_requests') IS NOT NULL"))
            return ["credit_note_requests: missing replay registry"];
        // The message row comes back only when no matching key exists. The constraint definition
        // is compared as exact text, so a key with extra columns or a different column order
        // counts as missing.
        return (await connection.QueryAsync<string>(
            """
            SELECT 'credit_note_requests: missing/invalid key (kind, client_request_id)'
            WHERE NOT EXISTS (
                SELECT 1 FROM pg_constraint c JOIN pg_index i ON i.indexrelid = c.conindid
                WHERE c.conrelid = 'credit_note_requests'::regclass AND c.contype = 'p'
                    AND i.indisvalid AND i.indisready
                    AND pg_get_constraintdef(c.oid) = 'PRIMARY KEY (kind, client_request_id)'
            )
            """)).AsList();
    }
}
