/*
 * Manages users, roles and role permissions stored in PostgreSQL through Dapper. It has plain list
 * reads, a grid page read, a keyset-paged user list, and write methods that check their input
 * first. Rule breaks throw InvalidOperationException carrying a short code. PostgreSQL
 * unique-violation (23505) and foreign-key (23503) errors become duplicate_user or invalid_role.
 * Each method opens its own connection. Write methods that return a user read the row back through
 * GetUserAsync, which opens a second connection after the write is done.
 */
using Dapper;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Core.Cash;
using GarviLio.Pro.Core.Lists;
using Npgsql;

namespace GarviLio.Pro.Api.Users;

public sealed class UsersService
{
    private readonly Db _db;

    /// <summary>
    /// Base user query joined to roles, with no ORDER BY or WHERE, used as the input for grid page
    /// reads.
    /// </summary>
    private const string UserListSql = """
        SELECT u.id, u.username, u.full_name AS FullName, u.email,
               u.role_id AS RoleId, r.name AS RoleName,
               u.is_active AS IsActive, u.last_login_at AS LastLoginAt
        FROM users u JOIN roles r ON r.id = u.role_id
        """;

    public UsersService(Db db)
    {
        _db = db;
    }

    /// <summary>
    /// Returns every user with its role name, sorted by username. The inner join leaves out users
    /// whose role_id matches no role.
    /// </summary>
    public async Task<IReadOnlyCollection<UserListItem>> GetUsersAsync()
    {
        await using var connection = _db.Open();
        return (await connection.QueryAsync<UserListItem>(
            """
            SELECT u.id,
                   u.username,
                   u.full_name AS FullName,
                   u.email,
                   u.role_id AS RoleId,
                   r.name AS RoleName,
                   u.is_active AS IsActive,
                   u.last_login_at AS LastLoginAt
            FROM users u
            JOIN roles r ON r.id = u.role_id
            ORDER BY u.username
            """)).AsList();
    }

    /// <summary>
    /// System roles come first, then roles sorted by name.
    /// </summary>
    public async Task<IReadOnlyCollection<RoleListItem>> GetRolesAsync()
    {
        await using var connection = _db.Open();
        return (await connection.QueryAsync<RoleListItem>(
            """
            SELECT id,
                   name,
                   description,
                   is_system_role AS IsSystemRole
            FROM roles
            ORDER BY is_system_role DESC, name
            """)).AsList();
    }

    public async Task<IReadOnlyCollection<PermissionListItem>> GetPermissionsAsync()
    {
        await using var connection = _db.Open();
        return (await connection.QueryAsync<PermissionListItem>(
            """
            SELECT code,
                   description
            FROM permissions
            ORDER BY code
            """)).AsList();
    }

    /// <summary>
    /// Returns the permission codes of one role in code order, or an empty list for an unknown
    /// role.
    /// </summary>
    public async Task<IReadOnlyCollection<string>> GetRolePermissionsAsync(string roleId)
    {
        await using var connection = _db.Open();
        return (await connection.QueryAsync<string>(
            """
            SELECT permission_code
            FROM role_permissions
            WHERE role_id = @RoleId
            ORDER BY permission_code
            """, new { RoleId = roleId })).AsList();
    }

    /// <summary>
    /// Replaces a role's whole permission set. An empty collection clears every permission. The
    /// checks run before any connection is opened, so a rejected call changes nothing.
    /// </summary>
    public async Task UpdateRolePermissionsAsync(string roleId, IReadOnlyCollection<string> permissions)
    {
        if (string.IsNullOrWhiteSpace(roleId))
        {
            throw new InvalidOperationException("invalid_role");
        }

        if (roleId == "admin")
        {
            throw new InvalidOperationException("admin_permissions_cannot_change");
        }

        // Any permission for which CashAccessPolicy.IsAdminOnly is true rejects the whole request.
        if (permissions.Any(CashAccessPolicy.IsAdminOnly))
        {
            throw new InvalidOperationException("cash_admin_required");
        }

        await using var connection = _db.Open();
        // The delete and the inserts share this transaction. If an insert fails before the commit,
        // disposing the uncommitted transaction rolls the delete back and the old permissions
        // stay.
        await using var transaction = await connection.BeginTransactionAsync();
        await connection.ExecuteAsync(
            "DELETE FROM role_permissions WHERE role_id = @RoleId",
            new { RoleId = roleId },
            transaction: transaction);

        if (permissions.Count > 0)
        {
            // Dapper runs the insert once for each element of the sequence. Duplicates are removed
            // ignoring case, keeping the first spelling, so "Cash.View" and "cash.view" become a
            // single row. ON CONFLICT DO NOTHING skips any row that would break a unique
            // constraint.
            await connection.ExecuteAsync(
                """
                INSERT INTO role_permissions (role_id, permission_code)
                VALUES (@RoleId, @Permission)
                ON CONFLICT DO NOTHING
                """,
                permissions.Distinct(StringComparer.OrdinalIgnoreCase).Select(p => new { RoleId = roleId, Permission = p }),
                transaction: transaction);
        }

        await transaction.CommitAsync();
    }

    /// <summary>
    /// Trims the username and role id, uses the username when the full name is blank, and stores a
    /// blank email as null. The password is not trimmed and must be at least 6 characters long.
    /// </summary>
    public async Task<UserListItem> CreateUserAsync(CreateUserRequest request)
    {
        var username = request.Username.Trim();
        var roleId = request.RoleId.Trim();
        var fullName = string.IsNullOrWhiteSpace(request.FullName)
            ? username
            : request.FullName.Trim();
        var email = string.IsNullOrWhiteSpace(request.Email) ? null : request.Email.Trim();

        if (string.IsNullOrWhiteSpace(username)
            || string.IsNullOrWhiteSpace(roleId)
            || string.IsNullOrWhiteSpace(request.Password))
        {
            throw new InvalidOperationException("invalid_user_payload");
        }

        if (request.Password.Length < 6)
        {
            throw new InvalidOperationException("weak_password");
        }

        await using var connection = _db.Open();
        // BCrypt with work factor 12, so 2^12 key-expansion rounds. The random salt is kept inside
        // the stored hash.
        var passwordHash = BCrypt.Net.BCrypt.HashPassword(request.Password, 12, enhancedEntropy: false);
        
        long id;
        try
        {
            id = await connection.ExecuteScalarAsync<long>(
                """
                INSERT INTO users (username, email, full_name, role_id, password_hash, is_active)
                VALUES (@Username, @Email, @FullName, @RoleId, @PasswordHash, TRUE)
                RETURNING id
                """,
                new
                {
                    Username = username,
                    Email = email,
                    FullName = fullName,
                    RoleId = roleId,
                    PasswordHash = passwordHash
                });
        }
        catch (PostgresException ex) when (ex.SqlState == "23505")
        {
            // Unique violation, for example an existing username.
            throw new InvalidOperationException("duplicate_user", ex);
        }
        catch (PostgresException ex) when (ex.SqlState == "23503")
        {
            // Foreign-key violation: the role id matches no role.
            throw new InvalidOperationException("invalid_role", ex);
        }

        return await GetUserAsync(id);
    }

    /// <summary>
    /// Sets the active flag and updated_at. When no row matches the id, this throws user_not_found
    /// and does not read the user back.
    /// </summary>
    public async Task<UserListItem> SetActiveAsync(long id, bool isActive)
    {
        await using var connection = _db.Open();
        var rows = await connection.ExecuteAsync(
            "UPDATE users SET is_active = @IsActive, updated_at = now() WHERE id = @Id",
            new { Id = id, IsActive = isActive });
        
        if (rows == 0)
        {
            throw new InvalidOperationException("user_not_found");
        }

        return await GetUserAsync(id);
    }

    /// <summary>
    /// The role id is trimmed before the update. A role that does not exist fails the foreign key
    /// and becomes invalid_role.
    /// </summary>
    public async Task<UserListItem> ChangeRoleAsync(long id, string roleId)
    {
        if (string.IsNullOrWhiteSpace(roleId))
        {
            throw new InvalidOperationException("invalid_role");
        }

        await using var connection = _db.Open();
        int rows;
        try
        {
            rows = await connection.ExecuteAsync(
                "UPDATE users SET role_id = @RoleId, updated_at = now() WHERE id = @Id",
                new { Id = id, RoleId = roleId.Trim() });
        }
        catch (PostgresException ex) when (ex.SqlState == "23503")
        {
            throw new InvalidOperationException("invalid_role", ex);
        }

        if (rows == 0)
        {
            throw new InvalidOperationException("user_not_found");
        }

        return await GetUserAsync(id);
    }

    /// <summary>
    /// A whitespace-only password or one shorter than 6 characters is rejected, but leading or
    /// trailing spaces count toward the length, so " abcde" passes. The new hash is computed before
    /// the update runs.
    /// </summary>
    public async Task ChangePasswordAsync(long id, string newPassword)
    {
        if (string.IsNullOrWhiteSpace(newPassword) || newPassword.Length < 6)
        {
            throw new InvalidOperationException("weak_password");
        }

        await using var connection = _db.Open();
        var rows = await connection.ExecuteAsync(
            "UPDATE users SET password_hash = @PasswordHash, updated_at = now() WHERE id = @Id",
            new { Id = id, PasswordHash = BCrypt.Net.BCrypt.HashPassword(newPassword, 12, enhancedEntropy: false) });
        
        if (rows == 0)
        {
            throw new InvalidOperationException("user_not_found");
        }
    }

    /// <summary>
    /// QuerySingleAsync throws unless exactly one row comes back, so a user whose role row is
    /// missing makes this fail.
    /// </summary>
    private async Task<UserListItem> GetUserAsync(long id)
    {
        await using var connection = _db.Open();
        return await connection.QuerySingleAsync<UserListItem>(
            """
            SELECT u.id,
                   u.username,
                   u.full_name AS FullName,
                   u.email,
                   u.role_id AS RoleId,
                   r.name AS RoleName,
                   u.is_active AS IsActive,
                   u.last_login_at AS LastLoginAt
            FROM users u
            JOIN roles r ON r.id = u.role_id
            WHERE u.id = @Id
            """,
            new { Id = id });
    }

    /// <summary>
    /// Grid settings for users: Id as the key column and a single sort on Username.
    /// </summary>
    private static readonly GridReadDefinition<UserListItem> GridDefinition = new(
        "Id",
        [new GridSort("Username", false)],
        null,
        null,
        null);

    public async Task<ReadPage<UserListItem>> GetGridPageAsync(GridReadQuery query, CancellationToken cancellationToken = default)
    {
        await using var connection = _db.Open();
        return await GridPageSql.ReadAsync(
            connection,
            UserListSql,
            null,
            query,
            GridDefinition,
            cancellationToken);
    }

    /// <summary>
    /// Keyset paging by username. The limit is clamped to 1–100, so 0 becomes 1 and 500 becomes
    /// 100.
    /// </summary>
    public async Task<UserPage> GetPageAsync(string? after = null, int limit = 50)
    {
        limit = Math.Clamp(limit, 1, 100);
        await using var connection = _db.Open();
        // Only one of these two fixed strings is placed into the SQL, and the cursor value itself
        // goes in as the @After parameter. A null cursor starts from the first username.
        var keyset = after is null ? "" : "WHERE u.username > @After";
        var page = (await connection.QueryAsync<UserListItem>(
            $"""
            SELECT u.id, u.username, u.full_name AS FullName, u.email,
                   u.role_id AS RoleId, r.name AS RoleName,
                   u.is_active AS IsActive, u.last_login_at AS LastLoginAt
            FROM users u JOIN roles r ON r.id = u.role_id
            {keyset}
            ORDER BY u.username LIMIT @Take
            """,
            new { After = after, Take = limit + 1 })).AsList();
        // One extra row is fetched to detect a next page. With limit 50 and 51 rows returned, the
        // 51st is dropped and the cursor becomes the 50th username. With 50 or fewer rows the
        // cursor is null.
        var hasNext = page.Count > limit;
        if (hasNext)
        {
            page.RemoveAt(limit);
        }

        return new UserPage(page, hasNext ? page[^1].Username : null);
    }
}

/// <summary>
/// One page of users. NextCursor is the last username on the page when more rows follow, and
/// otherwise it is null.
/// </summary>
public sealed record UserPage(IReadOnlyList<UserListItem> Items, string? NextCursor);
