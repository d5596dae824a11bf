/*
 * Exposes user and role administration as HTTP endpoints under /users. The request records bind
 * JSON bodies, and the list-item classes shape what is returned. MapUsersEndpoints registers every
 * route in one group that requires an authenticated caller. Each handler first checks a permission
 * claim through Has, then delegates to UsersService. An InvalidOperationException thrown by the
 * service becomes an HTTP status through ToUserError, chosen by the exception's message text.
 */
using System.Security.Claims;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Api.Data;
using Microsoft.AspNetCore.Mvc;

namespace GarviLio.Pro.Api.Users;

/// <summary>
/// One user row as returned by the list endpoints; string properties start as empty strings rather
/// than null, while Email and LastLoginAt may be null.
/// </summary>
public sealed class UserListItem
{
    public long Id { get; set; }
    public string Username { get; set; } = "";
    public string FullName { get; set; } = "";
    public string? Email { get; set; }
    public string RoleId { get; set; } = "";
    public string RoleName { get; set; } = "";
    public bool IsActive { get; set; }
    public DateTimeOffset? LastLoginAt { get; set; }
}

public sealed class RoleListItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public bool IsSystemRole { get; set; }
}

public sealed class PermissionListItem
{
    public string Code { get; set; } = "";
    public string Description { get; set; } = "";
}

/// <summary>
/// Body for creating a user; Email is the only nullable field, and the whole record, including
/// Password, is handed to CreateUserAsync as is.
/// </summary>
public sealed record CreateUserRequest(
    string Username,
    string FullName,
    string? Email,
    string RoleId,
    string Password);

public sealed record SetUserActiveRequest(bool IsActive);
public sealed record ChangeUserRoleRequest(string RoleId);
public sealed record ChangeUserPasswordRequest(string NewPassword);
public sealed record UpdateRolePermissionsRequest(IReadOnlyCollection<string> Permissions);

public static class UsersEndpoints
{
    public static IEndpointRouteBuilder MapUsersEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below inherits the /users prefix and RequireAuthorization, so
        // unauthenticated requests are rejected before a handler runs. The per-handler permission
        // checks are a second, finer gate.
        var group = app.MapGroup("/users")
            .RequireAuthorization()
            .WithTags("Users");

        group.MapGet("/", async (UsersService users, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "users.view")) return Results.Forbid();
            return Results.Ok(await users.GetUsersAsync());
        });

        // Accepts both GET and POST so a grid query can arrive in a request body. When gridQuery
        // binds, after and limit are ignored.
        group.MapMethods("/page", new[] { "GET", "POST" }, static async (
            string? after,
            int? limit,
            GridReadRequest? gridQuery,
            UsersService users,
            ClaimsPrincipal principal,
            CancellationToken cancellationToken) =>
        {
            if (!Has(principal, "users.view")) return Results.Forbid();
            if (gridQuery is not null)
            {
                // GridPageSql.Parse converts the grid request, and GridReadResult.ExecuteAsync
                // wraps the service call to produce the IResult. Only this branch receives the
                // cancellation token.
                var gridResponse = await GridReadResult.ExecuteAsync(() =>
                    users.GetGridPageAsync(GridPageSql.Parse(gridQuery), cancellationToken));
                return gridResponse;
            }

            // Cursor paging: after marks where the previous page ended, and limit falls back to 50
            // when the query string omits it, so /users/page with no parameters asks for the first
            // 50.
            var page = await users.GetPageAsync(after, limit ?? 50);
            return Results.Ok(page);
        });
        // Reading roles, the permission catalogue and a role's permissions requires users.roles
        // rather than users.view.
        group.MapGet("/roles", async (UsersService users, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "users.roles")) return Results.Forbid();
            return Results.Ok(await users.GetRolesAsync());
        });

        group.MapGet("/permissions", async (UsersService users, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "users.roles")) return Results.Forbid();
            return Results.Ok(await users.GetPermissionsAsync());
        });

        group.MapGet("/roles/{roleId}/permissions", async (string roleId, UsersService users, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "users.roles")) return Results.Forbid();
            return Results.Ok(await users.GetRolePermissionsAsync(roleId));
        });

        // Replaces a role's permission set; a service refusal with admin_permissions_cannot_change
        // comes back as 409.
        group.MapPut("/roles/{roleId}/permissions", async (string roleId, UpdateRolePermissionsRequest request, UsersService users, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "users.roles")) return Results.Forbid();
            try
            {
                await users.UpdateRolePermissionsAsync(roleId, request.Permissions);
                return Results.NoContent();
            }
            catch (InvalidOperationException ex)
            {
                return ToUserError(ex);
            }
        });

        group.MapPost("/", async (CreateUserRequest request, UsersService users, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "users.create")) return Results.Forbid();
            try
            {
                var created = await users.CreateUserAsync(request);
                return Results.Ok(created);
            }
            catch (InvalidOperationException ex)
            {
                return ToUserError(ex);
            }
        });

        group.MapPatch("/{id:long}/active", async (long id, SetUserActiveRequest request, UsersService users, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "users.edit")) return Results.Forbid();
            try
            {
                var updated = await users.SetActiveAsync(id, request.IsActive);
                return Results.Ok(updated);
            }
            catch (InvalidOperationException ex)
            {
                return ToUserError(ex);
            }
        });

        // Changing a user's role is gated by users.roles, not users.edit, unlike the active flag
        // above.
        group.MapPatch("/{id:long}/role", async (long id, ChangeUserRoleRequest request, UsersService users, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "users.roles")) return Results.Forbid();
            try
            {
                var updated = await users.ChangeRoleAsync(id, request.RoleId);
                return Results.Ok(updated);
            }
            catch (InvalidOperationException ex)
            {
                return ToUserError(ex);
            }
        });

        group.MapPost("/{id:long}/password", async (
            long id,
            ChangeUserPasswordRequest request,
            UsersService users,
            ClaimsPrincipal principal) =>
        {
            // The caller's NameIdentifier claim is compared as text with the route id, so a claim
            // of "42" matches /users/42/password. A missing claim yields null, which never
            // matches, so a user can change their own password without users.edit.
            var isSelf = principal.FindFirstValue(ClaimTypes.NameIdentifier) == id.ToString();
            if (!isSelf && !Has(principal, "users.edit")) return Results.Forbid();
            try
            {
                await users.ChangePasswordAsync(id, request.NewPassword);
                return Results.NoContent();
            }
            catch (InvalidOperationException ex)
            {
                return ToUserError(ex);
            }
        });

        return app;
    }

    /// <summary>
    /// Exact, case-sensitive comparison against every claim of type "permission"; a principal may
    /// carry many, and "Users.View" would not satisfy "users.view".
    /// </summary>
    private static bool Has(ClaimsPrincipal principal, string permission) =>
        principal.FindAll("permission").Any(c => c.Value == permission);

    /// <summary>
    /// Maps service error codes carried in the message: duplicate_user and
    /// admin_permissions_cannot_change give 409, user_not_found gives 404, and any other message
    /// gives 400. Each echoes the message as error; exceptions of other types are not caught here.
    /// </summary>
    private static IResult ToUserError(InvalidOperationException ex) => ex.Message switch
    {
        "duplicate_user" => Results.Conflict(new { error = ex.Message }),
        "user_not_found" => Results.NotFound(new { error = ex.Message }),
        "admin_permissions_cannot_change" => Results.Conflict(new { error = ex.Message }),
        _ => Results.BadRequest(new { error = ex.Message })
    };
}
