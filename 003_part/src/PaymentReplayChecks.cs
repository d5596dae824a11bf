/*
 * Confirms the payment_requests registry exists and is guarded by three things: a primary key on
 * kind and client_request_id backed by a valid, ready index; exactly four validated check
 * constraints; and an enabled history trigger. A missing table returns early, because the later
 * '::regclass' casts would otherwise raise.
 */
using Dapper;
using Npgsql;

internal static class PaymentReplayChecks
{
    internal static async Task<IReadOnlyCollection<string>> CheckAsync(NpgsqlConnection connection)
    {
        if (!await connection.ExecuteScalarAsync<bool>("SELECT to_regclass('payment_requests') IS NOT NULL"))
            return ["payment_requests: missing intent registry"];
        // All three conditions feed one WHERE, so any failure yields the same single message.
        return (await connection.QueryAsync<string>(
            """
            SELECT 'payment_requests: missing/invalid key, checks, or immutable trigger'
            WHERE NOT EXISTS (
                SELECT 1 FROM pg_constraint c JOIN pg_index i ON i.indexrelid = c.conindid
                WHERE c.conrelid = 'payment_requests'::regclass AND c.contype = 'p'
                    AND i.indisvalid AND i.indisready
                    AND pg_get_constraintdef(c.oid) = 'PRIMARY KEY (kind, client_request_id)'
            ) OR (SELECT count(*) FROM pg_constraint WHERE conrelid = 'payment_requests'::regclass
                    AND contype = 'c' AND convalidated) <> 4
              OR NOT EXISTS (
                SELECT 1 FROM pg_trigger t JOIN pg_proc p ON p.oid = t.tgfoid
                WHERE t.tgrelid = 'payment_requests'::regclass AND t.tgname = 'trg_payment_request_history'
                    AND t.tgenabled IN ('O','A') AND t.tgtype = 27 AND p.proname = 'guard_payment_request_history'
            )
            """)).AsList();
    }
}
