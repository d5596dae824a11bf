using Dapper;
using Npgsql;

namespace GarviLio.Pro.Api.Shared;

/// <summary>
/// PostgreSQL advisory locks keyed by (scope, client request id). Two ids can hash alike; that only
/// makes them wait for each other.
/// </summary>
public static class ClientRequestLock
{
    /// <summary>Session lock: held until ReleaseAsync on the same connection.</summary>
    public static Task AcquireAsync(NpgsqlConnection connection, string scope, string clientRequestId) =>
        connection.ExecuteAsync("SELECT pg_advisory_lock(hashtext(@scope), hashtext(@clientRequestId))", new { scope, clientRequestId });

    public static Task ReleaseAsync(NpgsqlConnection connection, string scope, string clientRequestId) =>
        connection.ExecuteAsync("SELECT pg_advisory_unlock(hashtext(@scope), hashtext(@clientRequestId))", new { scope, clientRequestId });

    /// <summary>Transaction lock: released when the transaction ends.</summary>
    public static Task AcquireTransactionAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, string scope, string clientRequestId) =>
        connection.ExecuteAsync("SELECT pg_advisory_xact_lock(hashtext(@scope), hashtext(@clientRequestId))", new { scope, clientRequestId }, transaction);
}
