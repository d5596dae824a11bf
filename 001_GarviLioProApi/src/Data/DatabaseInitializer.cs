/*
 * Sets up the PostgreSQL schema at startup and makes sure an initial admin account exists.
 * EnsureAsync holds a session advisory lock so that concurrent starts run one at a time. It then
 * loads the schema scripts and compares them with the recorded history, applying each unrecorded
 * script through ExecuteScriptAsync. Each script is committed together with its history row. The
 * lock is released whether or not these steps succeed, and any failure is rethrown only after
 * that.
 */
using Dapper;
using GarviLio.Pro.Api.Backup;
using Npgsql;
using System.Diagnostics;
using System.Runtime.ExceptionServices;

namespace GarviLio.Pro.Api.Data;

public sealed class DatabaseInitializer
{
    private readonly Db _db;
    private readonly IWebHostEnvironment _environment;
    private readonly ILogger<DatabaseInitializer> _logger;
    public DatabaseInitializer(Db db, IWebHostEnvironment environment, ILogger<DatabaseInitializer> logger) { _db = db; _environment = environment; _logger = logger; }
    public async Task EnsureAsync()
    {
        await using var connection = _db.Open();
        Exception? failure = null;
        const int maintenanceUpgradeLock = 120;
        // The session-level lock waits until no other session holds the same key pair, and the
        // 120-second command timeout bounds that wait. This call runs before the try block, so if
        // it fails no unlock is attempted.
        await connection.ExecuteAsync("SELECT pg_advisory_lock(1161970249, 1)", commandTimeout: maintenanceUpgradeLock);
        try
        {
            var scripts = await SchemaScriptPlan.LoadAsync(_environment.ContentRootPath);
            var historyExists = await connection.ExecuteScalarAsync<bool>("SELECT to_regclass('garvilio_schema_file_history') IS NOT NULL");
            // A users table without a history table means schema objects exist that this process
            // never recorded, so the run stops instead of replaying scripts over them.
            if (!historyExists && await connection.ExecuteScalarAsync<bool>("SELECT to_regclass('users') IS NOT NULL"))
                throw new InvalidOperationException("schema_history_missing");
            var applied = historyExists
                ? (await connection.QueryAsync<SchemaScriptPlan.Applied>("SELECT relative_path AS Path, content_hash AS Hash FROM garvilio_schema_file_history")).ToArray()
                : [];
            // Catches a history table that exists but is empty while users is present. A fresh
            // database with neither table passes both checks.
            if (applied.Length == 0 && await connection.ExecuteScalarAsync<bool>("SELECT to_regclass('users') IS NOT NULL"))
                throw new InvalidOperationException("schema_history_incomplete");
            // Runs before the history table is created or any script executes, so a throw here
            // leaves the database as it was.
            SchemaScriptPlan.Validate(scripts, applied);
            await EnsureSchemaHistoryAsync(connection);
            // Recorded scripts are skipped by ordinal path match alone, so their hashes are not
            // compared at this point.
            var appliedPaths = applied.Select(h => h.Path).ToHashSet(StringComparer.Ordinal);
            foreach (var script in scripts)
            {
                if (appliedPaths.Contains(script.Path)) continue;
                await ExecuteScriptAsync(connection, script);
            }
            // Seeding depends only on a user named 'admin' existing, so later runs never insert a
            // duplicate. The user and audit inserts are separate statements outside any
            // transaction.
            var seeded = await connection.ExecuteScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM users WHERE username = 'admin')");
            if (!seeded)
            {
                await connection.ExecuteAsync("""
                    INSERT INTO users (username, email, full_name, role_id, password_hash, is_active)
                    VALUES ('admin', 'admin@garvilio.local', 'Super Admin', 'admin', @PasswordHash, TRUE)
                    """, new { PasswordHash = BCrypt.Net.BCrypt.HashPassword("admin123", 12) });
                await connection.ExecuteAsync("""
                    INSERT INTO audit_logs (action, entity_type, entity_id, machine_name)
                    VALUES ('system.seed_admin', 'users', 'admin', @MachineName)
                    """, new { MachineName = Environment.MachineName });
            }
        }
        catch (Exception ex)
        {
            // The exception is kept rather than thrown so that the unlock below always runs on the
            // same session that took the lock.
            failure = ex;
        }
        await connection.ExecuteAsync("SELECT pg_advisory_unlock(1161970249, 1)", commandTimeout: maintenanceUpgradeLock);
        // ExceptionDispatchInfo rethrows the original exception with its original stack trace.
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }
    private static async Task EnsureSchemaHistoryAsync(NpgsqlConnection connection)
    {
        await connection.ExecuteAsync("""
        CREATE TABLE IF NOT EXISTS garvilio_schema_file_history (
            relative_path TEXT PRIMARY KEY,
            content_hash TEXT NOT NULL,
            applied_at TIMESTAMPTZ NOT NULL DEFAULT now()
        )
        """);
    }
    private async Task ExecuteScriptAsync(NpgsqlConnection connection, SchemaScriptPlan.Script script)
    {
        var started = Stopwatch.GetTimestamp();
        // The script and its history row commit or roll back together. A script that fails leaves
        // no row behind, so the next start tries it again.
        await using var transaction = await connection.BeginTransactionAsync();
        await connection.ExecuteAsync(script.Sql, transaction: transaction);
        await connection.ExecuteAsync("""
        INSERT INTO garvilio_schema_file_history (relative_path, content_hash, applied_at)
        VALUES (@RelativePath, @Hash, now())
        """, new { RelativePath = script.Path, Hash = script.Hash }, transaction);
        await transaction.CommitAsync();
        // The elapsed time includes the commit.
        _logger.LogInformation("Applied schema file {RelativePath} in {ElapsedMilliseconds:N0} ms", script.Path, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
    }
}
