/*
 * Manages long-lived remembered-device credentials for admin users, layered over short mobile
 * sessions. CreateAsync registers a device at generation 0 after re-checking the login.
 * RefreshAsync rotates the device token one generation forward and issues a new session.
 * RevokeAsync marks one or all of a user's devices revoked. Each method runs in one transaction
 * that locks the user row with FOR UPDATE, and any early return disposes the transaction
 * uncommitted. Only SHA-256 hashes of device tokens are stored, and each device row is bound to
 * the current database's oid.
 */
using System.Data.Common;
using System.Security.Cryptography;
using Dapper;
using GarviLio.Pro.Api.Auth;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Api.Shared;
using Microsoft.AspNetCore.Http;
using Npgsql;

namespace GarviLio.Pro.Api.Mobile;

public sealed class MobileDeviceService
{
    /// <summary>
    /// Window in which the previous generation's token replays the stored refresh response instead
    /// of being treated as reuse.
    /// </summary>
    public static readonly TimeSpan RetryGrace = TimeSpan.FromMinutes(2);
    /// <summary>
    /// The __Host- prefix makes browsers accept the cookie only if it is Secure, has Path=/ and has
    /// no Domain attribute.
    /// </summary>
    public const string CookieName = "__Host-GarviLio-Device";
    public static readonly TimeSpan CookieLifetime = TimeSpan.FromDays(400);
    private readonly Db _db;
    private readonly MobileSessionService _sessions;
    private readonly MobileDeviceTokens _tokens;
    private readonly TimeProvider _clock;

    public MobileDeviceService(Db db, MobileSessionService sessions, MobileDeviceTokens tokens, TimeProvider clock)
    {
        _db = db; _sessions = sessions; _tokens = tokens; _clock = clock;
    }

    public async Task<MobileDeviceSession?> CreateAsync(VerifiedLogin verified, HttpContext context)
    {
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        // Matching on the verified password hash yields null if the password changed after
        // verification; the row lock also serializes this call with other device operations for
        // the same user.
        var allowed = await connection.QuerySingleOrDefaultAsync<long?>(
            "SELECT id FROM users WHERE id = @Id AND is_active AND role_id = 'admin' AND password_hash = @PasswordHash FOR UPDATE",
            new { verified.User.Id, verified.PasswordHash }, transaction);
        if (allowed is null) return null;

        var deviceId = Guid.NewGuid();
        var token = _tokens.Issue(deviceId, 0);
        var now = _clock.GetUtcNow();
        // Only the token hash is stored, and database_generation records this database's oid, so
        // RefreshAsync rejects the device against a database with another oid.
        await connection.ExecuteAsync(
            """
            INSERT INTO mobile_devices(id, user_id, database_generation, generation, token_hash, created_at, last_seen_at)
            VALUES (@Id, @UserId, (SELECT oid::bigint FROM pg_database WHERE datname = current_database()), 0, @Hash, @Now, @Now)
            """,
            new { Id = deviceId, UserId = allowed.Value, Hash = MobileDeviceTokens.Hash(token), Now = now }, transaction);
        // The session shares the transaction, so the device row, the session and the audit entry
        // commit together or not at all.
        var session = await _sessions.CreateInTransactionAsync(connection, transaction, allowed.Value, context, deviceId);
        await AuditLogWriter.WriteAsync(connection, transaction, allowed.Value, "auth.mobile_device_remembered", ip: context.Connection.RemoteIpAddress?.ToString());
        await transaction.CommitAsync();
        // The raw device token leaves the service only in this result and in RefreshAsync results.
        return new MobileDeviceSession(session.Token, session.ExpiresAt, token);
    }

    public async Task<MobileDeviceSession?> RefreshAsync(string token, HttpContext context)
    {
        // Malformed or tampered tokens are rejected before any database access.
        var ticket = _tokens.Read(token);
        if (ticket is null) return null;
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        // The device is looked up first only to find its user, whose row must be locked before the
        // device row is locked.
        var userId = await connection.QuerySingleOrDefaultAsync<long?>(
            "SELECT user_id FROM mobile_devices WHERE id = @Id AND revoked_at IS NULL", new { ticket.Id }, transaction);
        if (userId is null) return null;
        var allowed = await connection.QuerySingleOrDefaultAsync<long?>(
            "SELECT id FROM users WHERE id = @Id AND is_active AND role_id = 'admin' FOR UPDATE", new { Id = userId.Value }, transaction);
        if (allowed is null) return null;
        var device = await connection.QuerySingleOrDefaultAsync<Device>(
            """
            SELECT generation, token_hash AS "Hash", previous_token_hash AS "PreviousHash",
                retry_until AS "RetryUntil", retry_payload AS "RetryPayload"
            FROM mobile_devices WHERE id = @Id AND revoked_at IS NULL
              AND database_generation = (SELECT oid::bigint FROM pg_database WHERE datname = current_database()) FOR UPDATE
            """, new { ticket.Id }, transaction);
        if (device is null) return null;

        var now = _clock.GetUtcNow();
        var presented = MobileDeviceTokens.Hash(token);
        // Example: after a rotation to generation 5, a client retrying with its generation-4
        // token, whose hash equals previous_token_hash, within two minutes gets the stored
        // generation-5 response again and causes no new rotation.
        if (ticket.Generation == device.Generation - 1 && presented == device.PreviousHash && now.UtcDateTime < device.RetryUntil)
        {
            var replay = _tokens.ReadRetry(device.RetryPayload!);
            await transaction.CommitAsync();
            return replay;
        }
        if (ticket.Generation != device.Generation || presented != device.Hash)
        {
            // An older generation outside the retry case means a rotated token was reused, so the
            // device and all its open sessions are revoked and the change is committed. A newer
            // generation, or a wrong hash at the current generation, just returns null and leaves
            // the data unchanged.
            if (ticket.Generation < device.Generation)
            {
                await connection.ExecuteAsync(
                    "UPDATE mobile_devices SET revoked_at = @Now WHERE id = @Id", new { ticket.Id, Now = now }, transaction);
                await connection.ExecuteAsync(
                    "UPDATE mobile_sessions SET revoked_at = @Now WHERE device_id = @Id AND revoked_at IS NULL",
                    new { ticket.Id, Now = now }, transaction);
                await AuditLogWriter.WriteAsync(connection, transaction, allowed.Value, "auth.mobile_device_replay",
                    ip: context.Connection.RemoteIpAddress?.ToString());
                await transaction.CommitAsync();
            }
            return null;
        }

        var next = _tokens.Issue(ticket.Id, device.Generation + 1);
        // Revoking the device's open sessions first leaves exactly one live session for the device
        // after a refresh.
        await connection.ExecuteAsync(
            "UPDATE mobile_sessions SET revoked_at = @Now WHERE device_id = @Id AND revoked_at IS NULL",
            new { ticket.Id, Now = now }, transaction);
        var session = await _sessions.CreateInTransactionAsync(connection, transaction, allowed.Value, context, ticket.Id);
        var result = new MobileDeviceSession(session.Token, session.ExpiresAt, next);
        // In PostgreSQL the right side of SET sees the old row, so previous_token_hash receives
        // the hash being replaced. The protected result is stored so a lost response can be
        // replayed within RetryGrace.
        await connection.ExecuteAsync(
            """
            UPDATE mobile_devices SET generation = generation + 1, previous_token_hash = token_hash,
                token_hash = @Hash, last_seen_at = @Now, retry_until = @RetryUntil, retry_payload = @RetryPayload WHERE id = @Id
            """,
            new { ticket.Id, Hash = MobileDeviceTokens.Hash(next), Now = now, RetryUntil = now + RetryGrace, RetryPayload = _tokens.ProtectRetry(result) }, transaction);
        await transaction.CommitAsync();
        return result;
    }

    public async Task RevokeAsync(string token, long? userId, HttpContext context, bool all = false)
    {
        var ticket = _tokens.Read(token);
        // For a single logout an unreadable token is ignored silently; with all set, the token is
        // not needed and userId names the owner.
        if (!all && ticket is null) return;
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        // This lookup ignores revoked_at, so logging out an already revoked device finds its
        // owner, updates no rows and writes no audit entry.
        var owner = all ? userId : await connection.QuerySingleOrDefaultAsync<long?>(
            "SELECT user_id FROM mobile_devices WHERE id = @Id", new { ticket!.Id }, transaction);
        if (owner is null) return;
        // A single logout only needs the user to exist; revoking all devices also requires an
        // active admin.
        var allowed = await connection.QuerySingleOrDefaultAsync<long?>(
            "SELECT id FROM users WHERE id = @Id AND (NOT @All OR (is_active AND role_id = 'admin')) FOR UPDATE",
            new { Id = owner.Value, All = all }, transaction);
        if (allowed is null) return;
        // When no ticket was read, Guid.Empty fills @Id, and the @All branch makes the id test
        // irrelevant.
        var count = await connection.ExecuteAsync(
            "UPDATE mobile_devices SET revoked_at = @Now WHERE user_id = @UserId AND revoked_at IS NULL" +
            "\n  AND (@All OR id = @Id)",
            new { UserId = owner.Value, Now = _clock.GetUtcNow(), All = all, Id = ticket?.Id ?? Guid.Empty }, transaction);
        // Only the revoke-all path also revokes the user's mobile sessions; a single logout here
        // updates only the device row.
        if (all)
            count += await connection.ExecuteAsync(
                "UPDATE mobile_sessions SET revoked_at = @Now WHERE user_id = @Id AND revoked_at IS NULL",
                new { Id = owner.Value, Now = _clock.GetUtcNow() }, transaction);
        // The count sums device and session rows, so an audit entry is written only when something
        // was actually revoked.
        if (count > 0)
            await AuditLogWriter.WriteAsync(connection, transaction, owner.Value,
                all ? "auth.mobile_devices_revoked" : "auth.mobile_device_logout",
                ip: context.Connection.RemoteIpAddress?.ToString());
        await transaction.CommitAsync();
    }

    /// <summary>
    /// Columns are mapped through the SQL aliases; RetryUntil and RetryPayload stay null until the
    /// first refresh.
    /// </summary>
    private sealed record Device(long Generation, string Hash, string? PreviousHash, DateTime? RetryUntil, string? RetryPayload);
}
