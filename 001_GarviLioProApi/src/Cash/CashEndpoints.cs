/*
 * Maps the cash session HTTP routes and the permission filter that guards them. Each route first
 * passes the group's authorization requirement, then the RequireCashAdmin filter. That filter
 * checks the caller against the users and role_permissions tables before the handler runs.
 * Handlers pass query, route and body values to CashSessionService. Read-only routes return its
 * result directly. Routes that change state, and the sessions list, catch
 * InvalidOperationException and turn its message code into an HTTP status through ToCashError.
 */
using System.Security.Claims;
using Dapper;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Core.Lists;
using Microsoft.AspNetCore.Authentication;
using Npgsql;
using System.Text.Json;

namespace GarviLio.Pro.Api.Cash;

public static class CashAdminAuthorization
{
    /// <summary>
    /// Adds a per-request filter to the endpoint. The caller needs an authenticated identity and a
    /// NameIdentifier claim that parses as a long. The query then needs an active user whose
    /// role_id equals "admin" and whose role grants at least one of the given permissions, because
    /// ANY makes a single match enough. For example, RequireCashAdmin("pos.view") admits such a
    /// user holding only pos.view. Every other case gets Denied.
    /// </summary>
    public static RouteHandlerBuilder RequireCashAdmin(this RouteHandlerBuilder endpoint,
        params string[] permissions) => endpoint.AddEndpointFilter(async (context, next) =>
    {
        var user = context.HttpContext.User;
        if (user.Identity?.IsAuthenticated != true
            || !long.TryParse(user.FindFirstValue(ClaimTypes.NameIdentifier), out var userId))
            return Denied();
        var db = context.HttpContext.RequestServices.GetRequiredService<Db>();
        bool allowed;
        // The connection is disposed before next runs, so it stays open only for the permission
        // query and not for the whole handler.
        await using (var connection = db.Open())
        {
            // RequestAborted cancels the query if the client disconnects.
            allowed = await connection.ExecuteScalarAsync<bool>(new CommandDefinition(
                """
SELECT EXISTS (
    SELECT 1 FROM users u
    JOIN role_permissions rp ON rp.role_id = u.role_id
    WHERE u.id = @UserId AND u.is_active AND u.role_id = @AdminRole
      AND rp.permission_code = ANY(@Permissions)
)
""",
                new { UserId = userId, AdminRole = "admin", Permissions = permissions },
                cancellationToken: context.HttpContext.RequestAborted));
        }
        return allowed ? await next(context) : Denied();
    });

    /// <summary>
    /// Returns 403 with a JSON error code, the same for an unauthenticated caller as for a missing
    /// permission.
    /// </summary>
    private static IResult Denied() =>
        Results.Json(new { error = "cash_admin_required" }, statusCode: 403);
}

/// <summary>
/// Cash session HTTP endpoints: paged journal entries and sessions, the current
/// session, and opening, closing, approving the close of and collecting a session
/// to the safe. Every endpoint requires an active admin user holding one of the
/// listed permissions.
/// </summary>
public static class CashEndpoints
{
    public static IEndpointRouteBuilder MapCashEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route in the group requires an authenticated caller, and each one adds its own
        // RequireCashAdmin permission list on top.
        var g = app.MapGroup("/cash").RequireAuthorization().WithTags("Cash");

        // Accepts GET and POST. If GridPageSql.Parse returns null for the grid request, the call
        // falls back to a default GridReadQuery.
        g.MapMethods("/entries/page", ["GET", "POST"], async (
            long? sessionId, GridReadRequest? gridQuery, CashSessionService cash, CancellationToken ct
        ) => await GridReadResult.ExecuteAsync(
                () => cash.GetEntriesPageAsync(sessionId, GridPageSql.Parse((string?)gridQuery) ?? new GridReadQuery(), ct)))
            .RequireCashAdmin("pos.view");
        // activeOnly == true turns an absent flag into false.
        g.MapMethods("/sessions/page", ["GET", "POST"], async (
            string? status, long? treasuryAccountId, long? assignedUserId,
            DateTimeOffset? from, DateTimeOffset? to, bool? activeOnly,
            GridReadRequest? gridQuery, CashSessionService cash, CancellationToken ct
        ) => await GridReadResult.ExecuteAsync(
                () => cash.ListSessionsPageAsync(status, treasuryAccountId, assignedUserId,
                    from, to, GridPageSql.Parse((string?)gridQuery) ?? new GridReadQuery(), ct, activeOnly == true)))
            .RequireCashAdmin("treasury.history.view");
        g.MapGet("/session/current", async (
            long? treasuryAccountId, CashSessionService cash, ClaimsPrincipal principal) =>
            Results.Ok(await cash.GetCurrentAsync(treasuryAccountId))).RequireCashAdmin("pos.view");
        g.MapGet("/entries", async (
            long? sessionId, int? limit, CashSessionService cash, ClaimsPrincipal principal) =>
            Results.Ok(await cash.GetEntriesAsync(sessionId, limit)))
            .RequireCashAdmin("pos.view");
        g.MapGet("/sessions", async (
            string? status, long? treasuryAccountId, long? assignedUserId,
            DateTimeOffset? from, DateTimeOffset? to, int? limit,
            CashSessionService cash, ClaimsPrincipal principal) =>
        {
            try
            {
            return Results.Ok(await cash.ListSessionsAsync(status, treasuryAccountId, assignedUserId, from, to, limit));
            }
            catch (InvalidOperationException ex) { return ToCashError(ex); }
        }).RequireCashAdmin("treasury.history.view");
        // The filter has already rejected callers whose NameIdentifier claim does not parse, so
        // UserId yields a value on this route and the others that use it.
        g.MapPost("/sessions/open", async (
            OpenCashSessionRequest request, CashSessionService cash, ClaimsPrincipal principal) =>
        {
            try
            {
                return Results.Ok(await cash.OpenAsync(request, UserId(principal)));
            }
            catch (InvalidOperationException ex) { return ToCashError(ex); }
        }).RequireCashAdmin("cash.session.open");
        g.MapPost("/sessions/{id:long}/close", async (
            long id, CloseCashSessionRequest request, CashSessionService cash, ClaimsPrincipal principal) =>
        {
            try
            {
                // This route always passes finalClose: true.
                return Results.Ok(await cash.CloseAsync(id, request, UserId(principal), finalClose: true));
            }
            catch (InvalidOperationException ex) { return ToCashError(ex); }
        }).RequireCashAdmin("cash.session.close.final");
        g.MapPost("/sessions/{id:long}/approve-close", async (
            long id, CashSessionService cash, ClaimsPrincipal principal) =>
        {
            try { return Results.Ok(await cash.ApproveCloseAsync(id, UserId(principal))); }
            catch (InvalidOperationException ex) { return ToCashError(ex); }
        }).RequireCashAdmin("cash.session.close.final");
        g.MapPost("/sessions/{id:long}/collect-safe", async (
            long id, CollectCashSessionRequest request, CashSessionService cash, ClaimsPrincipal principal) =>
        {
            try { return Results.Ok(await cash.CollectToSafeAsync(id, request, UserId(principal))); }
            catch (InvalidOperationException ex) { return ToCashError(ex); }
        }).RequireCashAdmin("treasury.transfer.approve");
        return app;
    }

    /// <summary>
    /// Returns null instead of throwing when the claim is missing or is not a long.
    /// </summary>
    private static long? UserId(ClaimsPrincipal principal) =>
        long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : null;

    /// <summary>
    /// Maps service error codes to statuses: the not-found codes give 404, session-state conflicts
    /// give 409, and invalid input or any unlisted message gives 400. Each body repeats the code.
    /// Only InvalidOperationException reaches this method; other exceptions escape the handlers.
    /// </summary>
    private static IResult ToCashError(InvalidOperationException ex) => ex.Message switch
    {
        "cash_session_not_found" => Results.NotFound(new { error = ex.Message }),
        "cash_session_already_open" => Results.Conflict(new { error = ex.Message }),
        "cash_session_not_open" => Results.Conflict(new { error = ex.Message }),
        "cash_session_not_pending_close" => Results.Conflict(new { error = ex.Message }),
        "cash_session_status_invalid" => Results.BadRequest(new { error = ex.Message }),
        "invalid_cash_amount" => Results.BadRequest(new { error = ex.Message }),
        "treasury_account_not_found" => Results.NotFound(new { error = ex.Message }),
        "treasury_register_account_required" => Results.BadRequest(new { error = ex.Message }),
        _ => Results.BadRequest(new { error = ex.Message })
    };
}
