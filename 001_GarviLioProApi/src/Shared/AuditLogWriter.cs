/*
 * Forwards its arguments as an AuditWrite to AuditService.InsertAsync, passing the caller's
 * connection and transaction through unchanged. A null entity type or id is passed on as null.
 */
using GarviLio.Pro.Api.Audit;
using Npgsql;

namespace GarviLio.Pro.Api.Shared;

/// <summary>One audit_logs row in the caller's transaction, written by AuditService.InsertAsync.</summary>
public static class AuditLogWriter
{
    public static Task WriteAsync(NpgsqlConnection connection, NpgsqlTransaction? transaction, long? userId, string action, string? entityType = null, string? entityId = null, string? machineName = null, string? ip = null)
        => AuditService.InsertAsync(connection, transaction, new AuditWrite(userId, action, entityType!, entityId!, IpAddress: ip, MachineName: machineName));
}
