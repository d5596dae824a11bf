/*
 * Checks username and password logins against the users and roles tables with BCrypt and loads the
 * role's permission codes. It records login success or failure in the audit log and issues a JWT
 * signed with HMAC-SHA256. The token carries the user id, role id, permissions, an optional
 * machine fingerprint and the PostgreSQL oid of the current database. DatabaseSessionGeneration
 * plugs into bearer token validation and compares that stored oid with the live database's oid on
 * each request. A mismatch fails authentication, so tokens issued against a database later
 * replaced by another of the same name stop working.
 */
using System.Data.Common;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using BCrypt.Net;
using Dapper;
using GarviLio.Pro.Api.Runtime;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Npgsql;

namespace GarviLio.Pro.Api.Auth;

public sealed class AuthService
{
    private readonly Data.Db _db;
    private readonly JwtOptions _jwt;

    public AuthService(Data.Db db, IOptions<JwtOptions> jwt)
    {
        _db = db;
        _jwt = jwt.Value;
    }

    /// <summary>
    /// Returns null whenever AuthenticateAsync does. Expiry is now plus AccessTokenMinutes, so with
    /// 60 the token lapses an hour after login. A fresh connection is opened here only to read the
    /// database oid for the token.
    /// </summary>
    public async Task<LoginResponse?> LoginAsync(LoginRequest request, HttpContext context)
    {
        var verified = await AuthenticateAsync(request, context);
        if (verified is null) return null;

        var user = verified.User;
        var expiresAt = DateTimeOffset.UtcNow.AddMinutes(_jwt.AccessTokenMinutes);
        await using var connection = _db.Open();
        var databaseOid = await DatabaseSessionGeneration.ReadAsync(connection);
        return new LoginResponse(user, CreateToken(user, expiresAt, request.MachineFingerprint, databaseOid), expiresAt);
    }

    /// <summary>
    /// Blank username or password returns null before any query or audit write. Only the username
    /// is trimmed before lookup; the password is verified exactly as sent.
    /// </summary>
    public async Task<VerifiedLogin?> AuthenticateAsync(LoginRequest request, HttpContext context)
    {
        if (string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrWhiteSpace(request.Password)) return null;

        await using var connection = _db.Open();
        var user = await connection.QuerySingleOrDefaultAsync<UserAuthRow>(
            """
            SELECT u.id,
                   u.username,
                   u.full_name AS FullName,
                   u.email,
                   u.role_id AS RoleId,
                   r.name AS RoleName,
                   u.password_hash AS PasswordHash,
                   u.is_active AS IsActive
            FROM users u
            JOIN roles r ON r.id = u.role_id
            WHERE u.username = @Username
            LIMIT 1
            """, new { Username = request.Username.Trim() });

        // Unknown, inactive and wrong-password cases share one path and one audit action, so the
        // caller cannot tell them apart. The failure entry has a null user id even when the user
        // exists.
        if (user is null || !user.IsActive || !BCrypt.Net.BCrypt.Verify(request.Password, user.PasswordHash))
        {
            await WriteAuditAsync(connection, null, "auth.login_failed", context, request.MachineName);
            return null;
        }

        // Ordering by code keeps the permission claims in a stable order across tokens.
        var permissions = (await connection.QueryAsync<string>(
            """
            SELECT rp.permission_code
            FROM role_permissions rp
            WHERE rp.role_id = @RoleId
            ORDER BY rp.permission_code
            """,
            new { RoleId = user.RoleId })).AsList();
        // The last-login update and the success audit happen only after the password has been
        // verified.
        await connection.ExecuteAsync("UPDATE users SET last_login_at = now(), updated_at = now() WHERE id = @Id", new { Id = user.Id });
        await WriteAuditAsync(connection, user.Id, "auth.login_success", context, request.MachineName);

        var authUser = new AuthUser(user.Id, user.Username, user.FullName, user.Email, user.RoleId, user.RoleName, permissions);
        // The stored password hash travels with the user in VerifiedLogin.
        return new VerifiedLogin(authUser, user.PasswordHash);
    }

    /// <summary>
    /// Yields null for missing or inactive users. Permissions are read fresh from role_permissions,
    /// so they reflect the role's current grants rather than those baked into an issued token.
    /// </summary>
    public async Task<AuthUser?> GetUserAsync(long userId)
    {
        await using var connection = _db.Open();
        var user = await connection.QuerySingleOrDefaultAsync<UserProfileRow>(
            """
            SELECT u.id,
                   u.username,
                   u.full_name AS FullName,
                   u.email,
                   u.role_id AS RoleId,
                   r.name AS RoleName
            FROM users u
            JOIN roles r ON r.id = u.role_id
            WHERE u.id = @UserId AND u.is_active = TRUE
            """, new { UserId = userId });
        if (user is null) return null;

        var permissions = (await connection.QueryAsync<string>(
            """
            SELECT rp.permission_code
            FROM role_permissions rp
            WHERE rp.role_id = @RoleId
            ORDER BY rp.permission_code
            """, new { RoleId = user.RoleId })).AsList();
        return new AuthUser(user.Id, user.Username, user.FullName, user.Email, user.RoleId, user.RoleName, permissions);
    }

    private string CreateToken(AuthUser user, DateTimeOffset expiresAt, string? machineFingerprint, long databaseOid)
    {
        // The user id is set as both "sub" and NameIdentifier. The Role claim holds the role id,
        // not the role name.
        var claims = new List<Claim>
        {
            new("sub", user.Id.ToString()),
            new(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new(ClaimTypes.Name, user.Username),
            new(ClaimTypes.Role, user.RoleId),
            new(DatabaseSessionGeneration.Claim, databaseOid.ToString(System.Globalization.CultureInfo.InvariantCulture)),
        };
        // The fingerprint claim is added only when non-blank, and then trimmed.
        if (!string.IsNullOrWhiteSpace(machineFingerprint))
            claims.Add(new Claim("machine_fingerprint", machineFingerprint.Trim()));
        claims.AddRange(user.Permissions.Select(permission => new Claim("permission", permission)));

        // The HMAC key is the UTF-8 bytes of the configured SigningKey string.
        var credentials = new SigningCredentials(
            new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_jwt.SigningKey)),
            SecurityAlgorithms.HmacSha256);

        var token = new JwtSecurityToken(
            issuer: _jwt.Issuer,
            audience: _jwt.Audience,
            claims: claims,
            expires: expiresAt.UtcDateTime,
            signingCredentials: credentials);

        return new JwtSecurityTokenHandler().WriteToken(token);
    }

    /// <summary>
    /// Logs no entity type or id. The IP is the remote address as text, or null when it is unknown.
    /// </summary>
    private static Task WriteAuditAsync(NpgsqlConnection connection, long? userId, string action, HttpContext context, string? machineName)
        => Shared.AuditLogWriter.WriteAsync(connection, null, userId, action, null, null, machineName, context.Connection.RemoteIpAddress?.ToString());
}

public static class DatabaseSessionGeneration
{
    public const string Claim = "database_generation";

    public static async Task ValidateTokenAsync(TokenValidatedContext context)
    {
        // Requests recognized by ApiHealthEndpoints.IsProbe skip the database comparison.
        if (ApiHealthEndpoints.IsProbe(context.Request)) return;

        var current = await IsCurrentAsync(context.Principal, context.HttpContext.RequestServices.GetRequiredService<Data.Db>());
        // Fails authentication with the reason "session_database_changed".
        if (!current) context.Fail("session_database_changed");
    }

    /// <summary>
    /// Reads the oid of the database matching current_database(), cast to bigint so it fits the
    /// long claim value.
    /// </summary>
    public static Task<long> ReadAsync(NpgsqlConnection connection)
        => connection.ExecuteScalarAsync<long>("SELECT oid::bigint FROM pg_database WHERE datname = current_database()");

    public static async Task<bool> IsCurrentAsync(ClaimsPrincipal? principal, Data.Db db)
    {
        // A missing or non-numeric claim counts as not current, so tokens lacking the claim are
        // rejected. Each call opens a connection and runs one query.
        if (!long.TryParse(principal?.FindFirst(Claim)?.Value, out var issued)) return false;

        await using var connection = db.Open();
        return issued == await ReadAsync(connection);
    }
}
