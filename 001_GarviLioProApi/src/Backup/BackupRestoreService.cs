/*
 * Restores the configured PostgreSQL database from an uploaded archive by loading it into a
 * separate candidate database, checking it, and then swapping it in through a journaled
 * RestoreDatabaseSwitch. RestoreAsync copies the upload to a per-operation directory and creates a
 * restricted login role and a candidate database owned by it. It runs pg_restore, validates the
 * result, hands ownership back to the configured user and records an audit entry inside the
 * candidate. Under the maintenance gate it rechecks admission, prepares the journal, quiesces
 * sessions, clones the live database and verifies a backup of the clone before committing the
 * switch. Both RecoverStartupAsync and the failure path call RecoverAsync when a journal file
 * remains, and the finally block drops leftover temporary objects.
 */
using Dapper;
using GarviLio.Pro.Api.Audit;
using GarviLio.Pro.Api.Auth;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Api.Runtime;
using Npgsql;
using System.Data.Common;
using System.Security.Cryptography;


namespace GarviLio.Pro.Api.Backup;

public sealed class BackupRestoreService(IConfiguration configuration, IWebHostEnvironment environment, PostgresPortableManager postgres, BackupMaintenanceGate maintenance, AuditService audit, ILogger<BackupRestoreService> logger)
{
    /// <summary>
    /// Cap of 512 MiB on the uploaded archive, counted cumulatively while copying in
    /// CopyBoundedAsync.
    /// </summary>
    public const long MaximumArchiveBytes = 512L * 1024 * 1024;
    private string ConnectionString => configuration.GetConnectionString("GarviLio") ?? throw new InvalidOperationException("connection_string_missing");
    /// <summary>
    /// Falls back to a folder under local application data when no recovery directory is
    /// configured; this path is given to every RestoreDatabaseSwitch and is the parent of each
    /// per-operation directory.
    /// </summary>
    private string Storage => configuration["Backup:RecoveryDirectory"] ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorleRa", "backups", "restore-recovery");
    internal string RecoveryDirectory => Storage;

    /// <summary>
    /// Does nothing unless a journal file exists; otherwise it takes the switch lock and lets
    /// RecoverAsync resolve the switch that was interrupted.
    /// </summary>
    public async Task RecoverStartupAsync()
    {
        var switching = new RestoreDatabaseSwitch(ConnectionString, Storage);
        if (!File.Exists(switching.JournalPath)) return;
        await using var admin = await switching.LockAsync();
        await switching.RecoverAsync(admin);
    }
    public async Task<Result> RestoreAsync(Stream input, string actor, string correlationId, CancellationToken uploadCancellation, long? expectedDatabaseOid = null, long? actorId = null)
    {
        // Pooling is turned off for every connection string derived from these settings, so each
        // connection is a real session of its own.
        var settings = new NpgsqlConnectionStringBuilder(ConnectionString) { Pooling = false };
        if (string.IsNullOrWhiteSpace(settings.Database) || settings.Database is "postgres" or "template0" or "template1")
            throw new InvalidOperationException("backup_restore_target_invalid");
        var switching = new RestoreDatabaseSwitch(settings.ConnectionString, Storage);
        await using var admin = await switching.LockAsync();
        // A journal left by an earlier interrupted restore is resolved before this operation
        // starts.
        await switching.RecoverAsync(admin);
        // Skipped entirely when expectedDatabaseOid is null; otherwise it confirms the session
        // database and the actor's backup.restore permission.
        await CheckAdmissionAsync(settings, expectedDatabaseOid, actorId);
        if (!await admin.ExecuteScalarAsync<bool>("SELECT rolsuper FROM pg_roles WHERE rolname = current_user")) throw new InvalidOperationException("backup_restore_permissions_required");
        var tools = BackupEndpoints.FindToolsDirectory(postgres.BinariesDirectory, admin.PostgreSqlVersion.Major) ?? throw new InvalidOperationException("backup_tools_missing");
        // All names share one 32-character hex GUID, so concurrent or retried runs cannot collide;
        // the password is 64 hex characters, so it cannot contain a quote that would break the
        // PASSWORD literal below.
        var operation = Guid.NewGuid().ToString("N"); var candidate = "garvilio_restore_" + operation; var clone = "garvilio_recovery_" + operation; var role = "garvilio_restore_role_" + operation; var rolePassword = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var directory = Path.Combine(Storage, operation); Directory.CreateDirectory(directory);
        var archive = Path.Combine(directory, "input.ebbackup");
        var candidateSettings = new NpgsqlConnectionStringBuilder(settings.ConnectionString) { Database = candidate, Username = role, Password = rolePassword };
        // These flags record what actually exists, so the finally block drops only objects this
        // call created and still owns.
        bool created = false, roleCreated = false, cloneCreated = false; IDisposable? exclusive = null; bool committed = false; Result? result = null;
        try
        {
            // The upload is stored before any database object is created, so an oversized or empty
            // upload leaves nothing to drop.
            await CopyBoundedAsync(input, archive, uploadCancellation);
            await admin.ExecuteAsync($"CREATE ROLE {RestoreDatabaseSwitch.Quote(role)} LOGIN NOSUPERUSER NOCREATEDB NOCREATEROLE NOREPLICATION NOBYPASSRLS PASSWORD '{rolePassword}'");
            roleCreated = true;
            await admin.ExecuteAsync($"CREATE DATABASE {RestoreDatabaseSwitch.Quote(candidate)} OWNER {RestoreDatabaseSwitch.Quote(role)} TEMPLATE template0");
            created = true;
            // pg_restore connects as the restricted role, with --no-owner and --no-privileges, so
            // restored objects belong to that role; --single-transaction with --exit-on-error
            // means one error leaves nothing restored.
            await PgBackupTool.RunAsync(PgBackupTool.PathFor(tools, "pg_restore"), candidateSettings, [.. PgBackupTool.ConnectionArguments(candidateSettings), "--single-transaction", "--exit-on-error", "--no-owner", "--no-privileges", archive], Path.Combine(directory, "restore.log"), uploadCancellation);
            await ValidateCandidateAsync(candidateSettings);
            await RestoreSchemaValidation.VerifyAsync(admin, settings, candidateSettings, tools, directory, operation, environment);

            // Same database as the candidate, but with the configured administrator credentials
            // instead of the temporary role.
            var candidateAdmin = new NpgsqlConnectionStringBuilder(settings.ConnectionString) { Database = candidate };
            await using (var ownerConnection = new NpgsqlConnection(candidateAdmin.ConnectionString))
            {
                await ownerConnection.OpenAsync();
                // Ownership must move off the temporary role before it is dropped below, since
                // PostgreSQL refuses to drop a role that still owns objects.
                await ownerConnection.ExecuteAsync("REASSIGN OWNED BY " + RestoreDatabaseSwitch.Quote(role) + " TO " + RestoreDatabaseSwitch.Quote(settings.Username));
                var archiveHash = await HashAsync(archive);
                // The audit row is written into the candidate, so it is part of the database that
                // becomes live after the switch.
                await audit.WriteAsync(ownerConnection, null, new AuditWrite(null, "backup.restore", "database", operation, new { Actor = actor, ActorId = actorId, DatabaseId = expectedDatabaseOid, ArchiveSha256 = archiveHash }, correlationId));
            }
            await admin.ExecuteAsync("DROP ROLE " + RestoreDatabaseSwitch.Quote(role));
            roleCreated = false;
            // Upload cancellation is checked for the last time here; the later steps take no
            // token.
            uploadCancellation.ThrowIfCancellationRequested();

            // From here on, traffic is held by the maintenance gate until exclusive is disposed in
            // the recovery path or the finally block.
            exclusive = await maintenance.EnterMaintenanceAsync();
            // Checked again because the session database or the actor's permissions may have
            // changed during the long validation.
            await CheckAdmissionAsync(settings, expectedDatabaseOid, actorId);
            var journal = await switching.PrepareAsync(admin, candidate, operation);
            // No other session may use the template while the clone is created, so the live
            // database is quiesced and pooled connections are cleared first.
            await switching.QuiesceAsync(admin, settings.Database);
            NpgsqlConnection.ClearAllPools();
            await admin.ExecuteAsync("CREATE DATABASE " + RestoreDatabaseSwitch.Quote(clone) + " TEMPLATE " + RestoreDatabaseSwitch.Quote(settings.Database));
            cloneCreated = true;
            var cb = new NpgsqlConnectionStringBuilder(settings.ConnectionString) { Database = clone };
            // The clone is a snapshot of the prior database, and the backup verified from it
            // becomes the recovery archive reported to the caller.
            string jwt = await DatabaseBackupVerification.RunAsync(cb.ConnectionString, tools, directory, true);
            // The result is built before the commit, so the catch block can still return it if
            // recovery reports that the switch did commit.
            result = new Result(true, Path.Combine(jwt, "database.ebbackup"), journal.Previous);
            await switching.QuiesceAsync(admin, candidate);
            await switching.CommitAsync(admin, journal);
            committed = true;
            logger.LogInformation("Backup restoration committed: operation {Operation}; prior database retained.", operation);
            return result;
        }
        catch (Exception error)
        {
            logger.LogWarning(error, "Backup restoration interrupted: operation {Operation}", operation);
            try
            {
                // A remaining journal means the switch may be half done; recovery reuses admin
                // while it is open, or else takes the lock again on a new connection.
                if (File.Exists(switching.JournalPath))
                {
                    if (admin.State == System.Data.ConnectionState.Open) committed = await switching.RecoverAsync(admin);
                    else
                    {
                        await admin.DisposeAsync();
                        await using var newAdmin = await switching.LockAsync();
                        committed = await switching.RecoverAsync(newAdmin);
                    }
                }
                // If recovery completed the commit after the failure, the restore counts as
                // successful and the normal result is returned.
                if (committed && result is not null) return result;
            }
            catch (Exception recoveryError)
            {
                // If recovery itself fails, the gate stays blocked and only startup recovery can
                // resolve the state.
                maintenance.KeepBlocked();
                exclusive?.Dispose();
                exclusive = null;
                logger.LogCritical(recoveryError, "Backup recovery requires startup recovery; traffic remains blocked.");
                throw new InvalidOperationException("backup_restore_recovery_required");
            }
            // Codes starting with backup_ and session_database_changed reach the caller unchanged,
            // except backup_tool_ codes, which become backup_restore_failed; every other
            // non-cancellation error does too.
            if (error is InvalidOperationException failure
                && (failure.Message.StartsWith("backup_", StringComparison.Ordinal) || failure.Message == "session_database_changed"))
            {
                if (failure.Message.StartsWith("backup_tool_", StringComparison.Ordinal)) throw new InvalidOperationException("backup_restore_failed");
                throw;
            }
            if (error is OperationCanceledException) throw;
            throw new InvalidOperationException("backup_restore_failed");
        }
        finally
        {
            // The maintenance gate is released before cleanup, which may wait on forced drops.
            exclusive?.Dispose();
            // Cleanup opens a new connection to the postgres database because admin may already be
            // disposed or in a failed state.
            await using var cleanupAdmin = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(settings.ConnectionString) { Database = "postgres", Pooling = false }.ConnectionString);
            try
            {
                await cleanupAdmin.OpenAsync();
                if (cloneCreated) await cleanupAdmin.ExecuteAsync("DROP DATABASE " + RestoreDatabaseSwitch.Quote(clone) + " WITH (FORCE)");
                // While a journal file exists, the candidate and role are left for journal
                // recovery; the candidate is dropped only when the switch did not commit.
                if (created && !committed && !File.Exists(switching.JournalPath)) await cleanupAdmin.ExecuteAsync("DROP DATABASE " + RestoreDatabaseSwitch.Quote(candidate) + " WITH (FORCE)");
                if (roleCreated && !File.Exists(switching.JournalPath)) await cleanupAdmin.ExecuteAsync("DROP ROLE " + RestoreDatabaseSwitch.Quote(role));
            }
            catch (Exception cleanupError)
            {
                // Cleanup errors are logged and swallowed so they do not replace the result or the
                // original exception.
                logger.LogWarning(cleanupError, "Restore temporary database cleanup deferred: {Operation}", operation);
            }
        }
    }
    /// <summary>
    /// Points a separate Db at the candidate through an in-memory configuration, then checks in
    /// order: the schema history table, an active admin with backup.restore, DatabaseInitializer,
    /// CoherenceVerifier and the sequences.
    /// </summary>
    private async Task ValidateCandidateAsync(NpgsqlConnectionStringBuilder candidate)
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:GarviLio"] = candidate.ConnectionString }).Build();
        var db = new Db(config, Microsoft.Extensions.Logging.Abstractions.NullLogger<Db>.Instance, null, null);
        await using (var connection = db.Open())
        {
            if (!await connection.ExecuteScalarAsync<bool>("SELECT to_regclass('public.garvilio_schema_file_history') IS NOT NULL"))
                throw new InvalidOperationException("backup_restore_incompatible");
            if (!await connection.ExecuteScalarAsync<bool>("""
                SELECT EXISTS (SELECT 1 FROM users u JOIN role_permissions rp ON rp.role_id = u.role_id
                  WHERE u.username = 'admin' AND u.is_active AND rp.permission_code = 'backup.restore')
                """)) throw new InvalidOperationException("backup_restore_no_admin");
        }
        // Any InvalidOperationException from the initializer is reported as an incompatible
        // archive.
        try { await new DatabaseInitializer(db, environment, Microsoft.Extensions.Logging.Abstractions.NullLogger<DatabaseInitializer>.Instance).EnsureAsync(); }
        catch (InvalidOperationException) { throw new InvalidOperationException("backup_restore_incompatible"); }
        // Any nonzero exit code from the coherence run rejects the candidate.
        int result = await CoherenceVerifier.RunAsync(["--connection=" + candidate.ConnectionString]);
        if (result != 0) throw new InvalidOperationException("backup_restore_incoherent");
        await using var validated = db.Open();
        await ValidateSequencesAsync(validated);
    }
    private static async Task CheckAdmissionAsync(NpgsqlConnectionStringBuilder source, long? expectedOid, long? actorId)
    {
        if (expectedOid is null) return;
        await using var connection = new NpgsqlConnection(source.ConnectionString);
        await connection.OpenAsync();
        if ((await DatabaseSessionGeneration.ReadAsync(connection)) != expectedOid) throw new InvalidOperationException("session_database_changed");
        if (!await connection.ExecuteScalarAsync<bool>("""
            SELECT EXISTS (SELECT 1 FROM users u JOIN role_permissions rp ON rp.role_id = u.role_id
              WHERE u.id = @actorId AND u.is_active AND rp.permission_code = 'backup.restore')
            """, new { actorId })) throw new InvalidOperationException("backup_restore_forbidden");
    }
    /// <summary>
    /// Finds public sequences that depend on a table column (deptype 'a' or 'i') and makes sure the
    /// next nextval exceeds the column's maximum. Example: max id 10 with is_called true needs
    /// last_value ≥ 10, so the next value is 11; with is_called false, nextval returns last_value
    /// itself, so 10 is rejected and 11 passes. An empty table counts as maximum 0.
    /// </summary>
    private static async Task ValidateSequencesAsync(NpgsqlConnection connection)
    {
        var owned = await connection.QueryAsync<(string Schema, string Name, string Table, string Column)>("""
            SELECT sn.nspname AS Schema, s.relname AS Name, t.relname AS Table, a.attname AS Column
            FROM pg_class s JOIN pg_namespace sn ON sn.oid = s.relnamespace
            JOIN pg_depend d ON d.objid = s.oid AND d.classid = 'pg_class'::regclass AND d.deptype IN ('a','i')
            JOIN pg_class t ON t.oid = d.refobjid
            JOIN pg_attribute a ON a.attrelid = t.oid AND a.attnum = d.refobjsubid
            WHERE s.relkind = 'S' AND sn.nspname = 'public'
            """);
        foreach (var sequence in owned)
        {
            string relation = RestoreDatabaseSwitch.Quote(sequence.Schema) + "." + RestoreDatabaseSwitch.Quote(sequence.Name);
            string table = RestoreDatabaseSwitch.Quote(sequence.Schema) + "." + RestoreDatabaseSwitch.Quote(sequence.Table);
            string column = RestoreDatabaseSwitch.Quote(sequence.Column);
            bool valid = await connection.ExecuteScalarAsync<bool>($"""
                SELECT CASE WHEN is_called THEN last_value >= COALESCE((SELECT max({column}) FROM {table}), 0)
                    ELSE last_value > COALESCE((SELECT max({column}) FROM {table}), 0) END FROM {relation}
                """);
            if (!valid) throw new InvalidOperationException("backup_restore_sequence_invalid");
        }
    }
    /// <summary>
    /// CreateNew throws if the file already exists. The running total is checked before each write,
    /// so at most MaximumArchiveBytes reach disk, and an upload of zero bytes is rejected.
    /// </summary>
    private static async Task CopyBoundedAsync(Stream input, string path, CancellationToken cancellationToken)
    {
        await using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
        var buffer = new byte[81920]; long bytes = 0;
        for (int count; (count = await input.ReadAsync(buffer, cancellationToken)) > 0;)
        {
            bytes += count; if (bytes > MaximumArchiveBytes) throw new InvalidOperationException("backup_restore_file_too_large");
            await output.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
        }
        if (bytes == 0) throw new InvalidOperationException("backup_file_missing");
    }
    /// <summary>
    /// Returns the SHA-256 of the stored archive as a hex string for the audit record.
    /// </summary>
    private static async Task<string> HashAsync(string path)
    {
        await using var input = File.OpenRead(path); byte[] digest = await SHA256.HashDataAsync(input);
        return Convert.ToHexString(digest);
    }
    /// <summary>
    /// RecoveryArchive is the verified backup of the prior database, and PreviousDatabase comes
    /// from the switch journal.
    /// </summary>
    public sealed record Result(bool Restored, string RecoveryArchive, string PreviousDatabase);
}
