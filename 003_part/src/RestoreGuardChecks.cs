/*
 * Reads the definitions of two validated check constraints and confirms their allowed values
 * include the serial loss states. It also confirms the global open-cash-session index is gone and
 * a register-scoped one exists. All four checks run and every failure is collected.
 */
using Dapper;
using Npgsql;

internal static class RestoreGuardChecks
{
    internal static async Task<IReadOnlyCollection<string>> CheckAsync(NpgsqlConnection connection)
    {
        var rows = await connection.QueryAsync<(string Name, string Definition)>("""
            SELECT conname AS Name, pg_get_constraintdef(oid) AS Definition FROM pg_constraint
            WHERE connamespace = 'public'::regnamespace AND convalidated
              AND conname IN ('ck_product_serial_units_status', 'ck_product_serial_events_type')
            """);
        var definitions = rows.ToDictionary(row => row.Name, row => row.Definition);
        var failures = new List<string>();
        // Matches the text rendered by pg_get_constraintdef, where each allowed literal appears as
        // 'value'::text; the comparison is ordinal.
        if (!definitions.TryGetValue("ck_product_serial_units_status", out var unitStatus) ||
            !unitStatus.Contains("'lost'::text", StringComparison.Ordinal))
            failures.Add("Serial unit loss status guard is missing.");
        if (!definitions.TryGetValue("ck_product_serial_events_type", out var eventType) ||
            !eventType.Contains("'lost'::text", StringComparison.Ordinal) ||
            !eventType.Contains("'loss_cancelled'::text", StringComparison.Ordinal))
            failures.Add("Serial loss/cancellation event guard is missing.");
        // The old index is a failure if it still exists.
        if (await connection.ExecuteScalarAsync<bool>(
            "SELECT to_regclass('public.ux_cash_sessions_single_open') IS NOT NULL")) failures.Add("Obsolete global cash-session guard remains.");
        // The replacement must be unique, valid and partial.
        if (!await connection.ExecuteScalarAsync<bool>("""
            SELECT EXISTS (SELECT 1 FROM pg_index WHERE indexrelid = to_regclass('public.ux_cash_sessions_active_register')
              AND indisunique AND indisvalid AND indpred IS NOT NULL)
            """)) failures.Add("Register-scoped cash-session guard is missing.");
        return failures;
    }
}
