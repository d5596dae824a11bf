/*
 * Exposes read-only access to the audit log under /audit. Every route needs an authenticated
 * caller, and each handler also checks for the "audit.view" permission claim. One route returns a
 * paged grid result built from filter parameters plus grid state. The other returns a plain
 * filtered list with an optional row limit. Both hand filtering to AuditService. AuditWrite
 * describes an entry to record and AuditLogItem describes a stored entry as read back.
 */
using System.Security.Claims;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Core.Lists;

namespace GarviLio.Pro.Api.Audit;

public static class AuditEndpoints
{
    public static IEndpointRouteBuilder MapAuditEndpoints(this IEndpointRouteBuilder app)
    {
        // Authentication is enforced for the whole group, while permission checks happen inside
        // each handler and answer with Forbid (403) rather than a challenge.
        var group = app.MapGroup("/audit").RequireAuthorization().WithTags("Audit");
        // Serves GET and POST on one path. GridPageSql.Parse turns the grid request into a query,
        // and a default GridReadQuery is used when Parse yields null. GridReadResult.ExecuteAsync
        // wraps the service call to produce the HTTP result.
        group.MapMethods("/logs/page", new[] { HttpMethods.Get, HttpMethods.Post }, async (
            DateTimeOffset? from, DateTimeOffset? to, long? userId, string? action, string? entityType, string? entityId, string? text,
            GridReadRequest? gridQuery, AuditService service, ClaimsPrincipal? principal, CancellationToken cancellationToken) =>
            HasAny(principal, "audit.view")
                ? await GridReadResult.ExecuteAsync(() => service.ListPageAsync(from, to, userId, action, entityType, entityId, text,
                    GridPageSql.Parse(gridQuery) ?? new GridReadQuery(), cancellationToken))
                : Results.Forbid());

        group.MapGet("/logs", async (
            DateTimeOffset? from, DateTimeOffset? to, long? userId, string? action, string? entityType, string? entityId, string? text, int? limit,
            AuditService audit, ClaimsPrincipal principal) =>
        {
            if (!HasAny(principal, "audit.view")) return Results.Forbid();
            var rows = await audit.ListAsync(from, to, userId, action, entityType, entityId, text, limit);
            return Results.Ok(rows);
        });

        return app;
    }

    /// <summary>
    /// True when any requested code appears among the principal's "permission" claims, compared
    /// case-insensitively, so a claim "Audit.View" satisfies "audit.view". An empty permissions
    /// array gives false.
    /// </summary>
    private static bool HasAny(ClaimsPrincipal principal, params string[] permissions)
    {
        var owned = principal.FindAll("permission").Select(c => c.Value).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return permissions.Any(owned.Contains);
    }
}

public sealed record AuditWrite(
    long? UserId, string Action, string EntityType, string EntityId, object? Details = null,
    string? CorrelationId = null, string? IpAddress = null, string? MachineName = null);

public sealed class AuditLogItem
{
    public long Id { get; set; }
    public long? UserId { get; set; }
    public string? Username { get; set; }
    public string Action { get; set; } = "";
    public string? EntityType { get; set; }
    public string? EntityId { get; set; }
    /// <summary>
    /// Defaults to an empty JSON object so an entry with no details still holds valid JSON.
    /// </summary>
    public string DetailsJson { get; set; } = "{}";
    public string? IpAddress { get; set; }
    public string? MachineName { get; set; }
    public string? CorrelationId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
