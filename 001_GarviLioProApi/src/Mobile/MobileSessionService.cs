/*
 * Issues random session tokens, stores only their hash with the owning user, an expiry, a
 * last-seen time and the current database's oid, and writes an audit entry. CreateAsync locks the
 * user row and calls CreateInTransactionAsync inside the same transaction. ResolveAsync rejects
 * malformed tokens, then requires a session that is unrevoked, unexpired, not idle, owned by an
 * active admin and from the same database oid. It then re-reads the user through AuthService and
 * slides last_seen_at. RevokeAsync stamps revoked_at on one token's session or on all of a user's
 * sessions.
 */
using Dapper;
using GarviLio.Pro.Api.Auth;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Api.Shared;
using Microsoft.AspNetCore.Http;
using Npgsql;
using System.Security.Cryptography;
using System.Text;

namespace GarviLio.Pro.Api.Mobile;

/// <summary>
/// Server-owned sessions for the mobile web view. Only a SHA-256 hash of
/// each token is stored in the database.
/// </summary>
public sealed class MobileSessionService
{
    /// <summary>
    /// Absolute limit counted from creation; sliding last_seen_at never extends expires_at.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromHours(8);
    /// <summary>
    /// Measured from last_seen_at: a session last seen at 09:10 is rejected from 09:40 onward.
    /// </summary>
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(30);

    private Db _db;
    private AuthService _auth;
    private TimeProvider _clock;
    /// <summary>
    /// Browsers accept a "__Host-" cookie only if it is Secure, has Path=/ and has no Domain
    /// attribute.
    /// </summary>
    public const string CookieName = "__Host-GarviLio-Mobile";

    public MobileSessionService(Db db,
        AuthService auth,
        TimeProvider clock)
    {
        _db = db;
        _auth = auth;
        _clock = clock;
    }

    private sealed record SessionRow(long UserId,
        long DatabaseGeneration);

    /// <summary>
    /// The password was just verified by AuthService. The user row is locked
    /// FOR UPDATE and its hash compared against the verified copy before
    /// the session is created.
    /// </summary>
    public async Task<(string Token, DateTimeOffset ExpiresAt)?> CreateAsync(
        VerifiedLogin verified,
        HttpContext context)
    {
        AuthUser user = verified.User;
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        // The row matches only if the user is still an active admin whose stored hash equals the
        // verified one. A password change or demotion since verification yields null. FOR UPDATE
        // holds the row until commit.
        long? locked = await connection.QuerySingleOrDefaultAsync<long?>(
            "SELECT id FROM users WHERE id = @Id AND is_active AND role_id = 'admin' AND password_hash = @PasswordHash FOR UPDATE",
            new { user.Id, verified.PasswordHash }, transaction);
        if (locked is null)
        {
            // The transaction is disposed without a commit, so nothing is written and no audit
            // entry is made.
            return null;
        }

        var result = await CreateInTransactionAsync(
            connection, transaction, user.Id, context);
        await transaction.CommitAsync();
        return result;
    }

    /// <summary>
    /// Transactional variant for callers that already hold the user row
    /// inside an open transaction.
    /// </summary>
    internal async Task<(string Token, DateTimeOffset ExpiresAt)> CreateInTransactionAsync(
        NpgsqlConnection connection, NpgsqlTransaction transaction,
        long userId, HttpContext context, Guid? deviceId = null)
    {
        // 32 random bytes give 64 uppercase hex characters, the exact shape ValidToken accepts.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var now = _clock.GetUtcNow();
        // Only Hash(token) is stored. database_generation records the oid of the current database,
        // so a session resolves only against a database with that same oid.
        await connection.ExecuteAsync(
            """
            INSERT INTO mobile_sessions(token_hash, user_id, created_at, expires_at, last_seen_at, database_generation, device_id)
            VALUES (@Hash, @Id, @Now, @ExpiresAt, @Now,
                (SELECT oid::bigint FROM pg_database WHERE datname = current_database()), @DeviceId)
            """, new { Hash = Hash(token), Id = userId,
                Now = now, ExpiresAt = now + Lifetime, DeviceId = deviceId },
            transaction);
        // The audit row shares the caller's transaction, so it commits or rolls back with the
        // insert; this method itself never commits.
        await AuditLogWriter.WriteAsync(connection, transaction, userId,
            "auth.mobile_session_created",
            null, null, null, context.Connection.RemoteIpAddress?.ToString());
        // The raw token exists only in this return value and cannot be recovered from the table
        // later.
        return (token, now + Lifetime);
    }

    /// <summary>
    /// Fresh role/active check on a generation-scoped session, then a
    /// server-owned sliding idle window.
    /// </summary>
    public async Task<MobileSessionIdentity?> ResolveAsync(string? token)
    {
        if (!ValidToken(token))
        {
            return null;
        }
        var now = _clock.GetUtcNow();

        await using var connection = _db.Open();
        // For example, at 09:41 IdleSince is 09:11, so a session last seen at 09:10 is excluded
        // even if it is unexpired.
        var session = await connection.QuerySingleOrDefaultAsync<SessionRow>(
            """
            SELECT s.user_id AS UserId, s.database_generation AS DatabaseGeneration
            FROM mobile_sessions s JOIN users u ON u.id = s.user_id
            WHERE s.token_hash = @Hash AND s.revoked_at IS NULL AND s.expires_at > @Now
              AND s.last_seen_at > @IdleSince AND u.is_active AND u.role_id = 'admin'
              AND s.database_generation = (SELECT oid::bigint FROM pg_database WHERE datname = current_database())
            """, new { Hash = Hash(token!), Now = now, IdleSince = now - IdleTimeout });

        if (session is null)
        {
            return null;
        }

        // The user's role is checked a second time through AuthService, and a missing user also
        // yields null.
        AuthUser? user = await _auth.GetUserAsync(session.UserId);
        if (user?.RoleId != "admin")
        {
            return null;
        }

        // Touch last_seen_at at most once a minute; a session touched within
        // the last minute is still accepted.
        bool slideWarranted = await connection.ExecuteScalarAsync<bool>(
            """
            WITH touched AS (
                UPDATE mobile_sessions SET last_seen_at = @Now
                WHERE token_hash = @Hash AND revoked_at IS NULL AND expires_at > @Now
                  AND last_seen_at > @IdleSince AND last_seen_at <= @TouchBefore RETURNING 1
            )
            SELECT EXISTS(SELECT 1 FROM touched) OR EXISTS(
                SELECT 1 FROM mobile_sessions WHERE token_hash = @Hash AND revoked_at IS NULL
                  AND expires_at > @Now AND last_seen_at > @TouchBefore)
            """,
            new { Hash = Hash(token!), Now = now,
                IdleSince = now - IdleTimeout,
                TouchBefore = now.AddMinutes(-1) });

        return slideWarranted
            ? new MobileSessionIdentity(user, session.DatabaseGeneration)
            : null;
    }

    /// <summary>
    /// With all set, every unrevoked session of userId is revoked; otherwise only the token's
    /// session is. A well-formed token is required in both cases, and a null userId with all set
    /// matches no rows.
    /// </summary>
    public async Task RevokeAsync(
        string? token,
        long? userId,
        HttpContext context,
        bool all = false)
    {
        if (!ValidToken(token))
        {
            return;
        }

        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        var changed = await connection.ExecuteAsync(
            """
            UPDATE mobile_sessions SET revoked_at = @Now WHERE revoked_at IS NULL
              AND ((@All AND user_id = @UserId) OR (NOT @All AND token_hash = @Hash))
            """, new { Now = _clock.GetUtcNow(), All = all, UserId = userId, Hash = Hash(token!) }, transaction);
        // The audit entry is written only when a row actually changed, so repeating a logout logs
        // nothing.
        if (changed > 0)
        {
            await AuditLogWriter.WriteAsync(connection, transaction, userId,
                all ? "auth.mobile_sessions_revoked" : "auth.mobile_logout",
                null, null, null, context.Connection.RemoteIpAddress?.ToString());
        }
        await transaction.CommitAsync();
    }

    /// <summary>
    /// Uri.IsHexDigit accepts both cases, but Hash is case-sensitive, so only the uppercase form
    /// issued at creation finds its stored hash.
    /// </summary>
    private static bool ValidToken(string? value)
        => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    private static string Hash(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(value)));
}

/// <summary>
/// Identity resolved from a valid mobile session.
/// </summary>
public sealed record MobileSessionIdentity(AuthUser User, long DatabaseGeneration);
