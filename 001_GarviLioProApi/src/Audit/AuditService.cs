/*
 * Appends activity rows to audit_logs and reads them back as filtered lists or grid pages. Both
 * WriteAsync overloads end in InsertAsync. One opens its own connection, and the other reuses a
 * caller's connection and optional transaction so the row commits or rolls back with that work.
 * Optional text inputs are trimmed and blank ones become null, which turns off the matching
 * ListSql filter, while a blank action makes the insert throw. ListAsync and ListPageAsync bind
 * the same filters to ListSql and differ only in how ordering and limits are added.
 */
using System.Data.Common;
using System.Text.Json;
using Dapper;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Core.Lists;
using Npgsql;

namespace GarviLio.Pro.Api.Audit;

/// <summary>Write-only system activity log. Existing rows expose no update or delete path.</summary>
public sealed class AuditService(Db db)
{
    /// <summary>
    /// Web defaults write Details with camelCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Paging definition that ListPageAsync hands to GridPageSql: the Id column and a CreatedAt
    /// sort entry.
    /// </summary>
    private static readonly GridReadDefinition<AuditLogItem> ListDefinition = new(
        "Id",
        [new GridSort(nameof(AuditLogItem.CreatedAt), true)]);
    /// <summary>
    /// Has no ORDER BY or LIMIT, so each reader appends its own. ToDate is exclusive, and the LEFT
    /// JOIN keeps rows with no matching user, giving them a null Username. Text is a
    /// case-insensitive substring match over action, entity type, entity id, machine name and the
    /// details JSON text.
    /// </summary>
    private const string ListSql = """
SELECT al.id,
       al.user_id AS UserId,
       u.username AS Username,
       al.action,
       al.entity_type AS EntityType,
       al.entity_id AS EntityId,
       al.ip_address AS IpAddress,
       al.machine_name AS MachineName,
       al.correlation_id AS CorrelationId,
       al.details::text AS DetailsJson,
       al.created_at AS CreatedAt
FROM audit_logs al
LEFT JOIN users u ON u.id = al.user_id
WHERE (@FromDate IS NULL OR al.created_at >= @FromDate)
  AND (@ToDate IS NULL OR al.created_at < @ToDate)
  AND (@UserId IS NULL OR al.user_id = @UserId)
  AND (@Action IS NULL OR al.action = @Action)
  AND (@EntityType IS NULL OR al.entity_type = @EntityType)
  AND (@EntityId IS NULL OR al.entity_id = @EntityId)
  AND (
      @Text IS NULL
      OR al.action ILIKE '%' || @Text || '%'
      OR COALESCE(al.entity_type, '') ILIKE '%' || @Text || '%'
      OR COALESCE(al.entity_id, '') ILIKE '%' || @Text || '%'
      OR COALESCE(al.machine_name, '') ILIKE '%' || @Text || '%'
      OR al.details::text ILIKE '%' || @Text || '%'
  )
""";

    public async Task WriteAsync(AuditWrite entry)
    {
        await using var connection = db.Open();
        await WriteAsync(connection, null, entry);
    }

    public Task WriteAsync(NpgsqlConnection connection, NpgsqlTransaction? transaction, AuditWrite entry) => InsertAsync(connection, transaction, entry);

    internal static Task InsertAsync(NpgsqlConnection connection, NpgsqlTransaction? transaction, AuditWrite entry)
    {
        const string sql = """
INSERT INTO audit_logs (
    user_id,
    action,
    entity_type,
    entity_id,
    ip_address,
    machine_name,
    correlation_id,
    details
)
VALUES (
    @UserId,
    @Action,
    @EntityType,
    @EntityId,
    @IpAddress,
    @MachineName,
    @CorrelationId,
    CAST(@DetailsJson AS jsonb)
)
""";
        // A blank Action throws invalid_audit_entry, a blank MachineName falls back to this host's
        // name, and a null Details is stored as the empty JSON object {}.
        return connection.ExecuteAsync(sql, new
        {
            entry.UserId,
            Action = NormalizeRequired(entry.Action),
            EntityType = Normalize(entry.EntityType),
            EntityId = Normalize(entry.EntityId),
            IpAddress = Normalize(entry.IpAddress),
            MachineName = Normalize(entry.MachineName) ?? Environment.MachineName,
            CorrelationId = Normalize(entry.CorrelationId),
            DetailsJson = JsonSerializer.Serialize<object>(entry.Details ?? new { }, JsonOptions)
        }, transaction);
    }

    private static string NormalizeRequired(string value) => Normalize(value)
        ?? throw new InvalidOperationException("invalid_audit_entry");

    /// <summary>
    /// For example, "  sale " becomes "sale" and "   " becomes null.
    /// </summary>
    private static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    public async Task<IReadOnlyCollection<AuditLogItem>> ListAsync(
        DateTimeOffset? from,
        DateTimeOffset? to,
        long? userId,
        string? action,
        string? entityType,
        string? entityId,
        string? text,
        int? limit)
    {
        // Defaults to 200; a limit of 0 gives 1 and 900 gives 500.
        var boundedLimit = Math.Clamp(limit ?? 200, 1, 500);
        var normalizedAction = Normalize(action);
        var normalizedEntityType = Normalize(entityType);
        var normalizedEntityId = Normalize(entityId);
        var normalizedText = Normalize(text);
        await using var connection = db.Open();
        // Id DESC breaks ties between equal timestamps so the order stays stable.
        const string sql = ListSql + """

ORDER BY CreatedAt DESC, Id DESC LIMIT @Limit
""";
        // Date bounds are converted to UTC before binding.
        var rows = await connection.QueryAsync<AuditLogItem>(sql, new
        {
            FromDate = from?.ToUniversalTime(),
            ToDate = to?.ToUniversalTime(),
            UserId = userId,
            Action = normalizedAction,
            EntityType = normalizedEntityType,
            EntityId = normalizedEntityId,
            Text = normalizedText,
            Limit = boundedLimit
        });
        return rows.AsList();
    }

    public async Task<ReadPage<AuditLogItem>> ListPageAsync(
        DateTimeOffset? from,
        DateTimeOffset? to,
        long? userId,
        string? action,
        string? entityType,
        string? entityId,
        string? text,
        GridReadQuery query,
        CancellationToken cancellationToken = default)
    {
        await using var connection = db.Open();
        // No Limit parameter is bound here; ordering and page size come from query and
        // ListDefinition.
        return await GridPageSql.ReadAsync(connection, ListSql, new
        {
            FromDate = from?.ToUniversalTime(),
            ToDate = to?.ToUniversalTime(),
            UserId = userId,
            Action = Normalize(action),
            EntityType = Normalize(entityType),
            EntityId = Normalize(entityId),
            Text = Normalize(text)
        }, query, ListDefinition, cancellationToken);
    }
}
