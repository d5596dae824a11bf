/*
 * Checks and changes the password of the local PostgreSQL login. Probe and RejectsPassword open
 * throwaway connections and report an authentication failure as a result; Probe then reads the
 * cluster identity through Identity. Rotate works in one transaction under an advisory lock. It
 * rechecks that identity, requires the old password and no other sessions, validates the new SCRAM
 * verifier and sets it with ALTER ROLE before committing.
 */
using System;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Npgsql;

namespace GarviLio.Pro.Api.Runtime;

[SupportedOSPlatform("windows")]
internal sealed class LocalCredentialDatabase : ILocalCredentialDatabase
{
    /// <summary>
    /// Returns null when the login is rejected (SQLSTATE 28P01 or 28000) or the TCP connection is
    /// refused; other failures to open propagate.
    /// </summary>
    public LocalCredentialIdentity Probe(string connection, string dataDirectory)
    {
        using var probe = new NpgsqlConnection(ProbeConnection(connection));
        try
        {
            probe.Open();
        }
        catch (PostgresException exception) when (exception.SqlState is "28P01" or "28000")
        {
            return null;
        }
        catch (NpgsqlException exception) when (exception.InnerException is System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.ConnectionRefused })
        {
            return null;
        }
        return Identity(probe, dataDirectory);
    }

    /// <summary>
    /// True only for an authentication rejection; a successful login returns false, and any other
    /// error, such as a refused connection, propagates.
    /// </summary>
    public bool RejectsPassword(string connection)
    {
        using var probe = new NpgsqlConnection(ProbeConnection(connection));
        try
        {
            probe.Open();
            return false;
        }
        catch (PostgresException exception) when (exception.SqlState is "28P01" or "28000")
        {
            return true;
        }
    }

    /// <summary>
    /// Each check throws before ALTER ROLE runs, and disposing the uncommitted transaction rolls it
    /// back and frees the advisory lock.
    /// </summary>
    public void Rotate(string connection, string dataDirectory, string systemIdentifier, string verifier, string newConnection)
    {
        using var database = new NpgsqlConnection(ProbeConnection(connection));
        database.Open();
        using var transaction = database.BeginTransaction();
        using (var lockCommand = new NpgsqlCommand("SELECT pg_advisory_xact_lock(195936478, 193654819)", database, transaction))
            lockCommand.ExecuteNonQuery();
        var identity = Identity(database, dataDirectory);
        // Proceeds only if the cluster is the expected one and the old password equals the
        // literal. When the stored verifier is readable, that literal must also match it, and the
        // new connection string must still fail to log in.
        if (identity.SystemIdentifier != systemIdentifier
            || identity.Verifier is not null && !PostgresScramSecret.Matches("change_me", identity.Verifier)
            || new NpgsqlConnectionStringBuilder(connection).Password != "change_me"
            || !RejectsPassword(newConnection))
            throw new InvalidOperationException("local_credentials_database_changed");
        using var activeCommand = new NpgsqlCommand("SELECT count(*) FROM pg_stat_activity WHERE usename = session_user AND backend_type = 'client backend' AND pid <> pg_backend_pid()", database, transaction);
        if ((long)activeCommand.ExecuteScalar() != 0)
            throw new InvalidOperationException("local_credentials_other_connections_active");
        // Accepts only a 4096-iteration SCRAM-SHA-256 verifier of 101 to 255 characters made of
        // letters, digits and $ + - / : =. None of these is a quote, so the value cannot close the
        // SQL literal it is concatenated into.
        if (!verifier.StartsWith("SCRAM-SHA-256$4096:", StringComparison.Ordinal)
            || verifier.Length <= 100
            || verifier.Length >= 256
            || !verifier.All(static c => char.IsAsciiLetterOrDigit(c) || c is '$' or '+' or '-' or '/' or ':' or '='))
            throw new InvalidOperationException("local_credentials_verifier_invalid");
        using var command = new NpgsqlCommand("ALTER ROLE CURRENT_USER PASSWORD '" + verifier + "'", database, transaction);
        command.ExecuteNonQuery();
        transaction.Commit();
    }

    /// <summary>
    /// Targets the postgres database with pooling off, so every Open performs a real login instead
    /// of reusing a pooled session; short timeouts keep a stalled server from hanging the check.
    /// </summary>
    private static string ProbeConnection(string connection) => new NpgsqlConnectionStringBuilder(connection)
    {
        Database = "postgres",
        Pooling = false,
        Timeout = 3,
        CommandTimeout = 5,
        IncludeErrorDetail = false,
        LogParameters = false
    }.ConnectionString;

    [SupportedOSPlatform("windows")]
    private static LocalCredentialIdentity Identity(NpgsqlConnection database, string dataDirectory)
    {
        using (var command = new NpgsqlCommand("""
SELECT c.system_identifier::text, session_user::text, pg_backend_pid(),
       has_table_privilege(current_user, 'pg_catalog.pg_authid', 'SELECT')
FROM pg_control_system() c
""", database))
        using (var reader = command.ExecuteReader())
        {
            // Exactly one row is expected, and the session user must be garvilio_app.
            if (!reader.Read() || reader.GetString(1) != "garvilio_app")
                throw new InvalidOperationException("local_credentials_database_identity_unverified");
            var systemIdentifier = reader.GetString(0);
            var processId = reader.GetInt32(2);
            var passwordVisible = reader.GetBoolean(3);
            if (reader.Read()) throw new InvalidOperationException("local_credentials_database_identity_unverified");
            reader.Close();
            // If ExistingPostgresServiceProbe.Read returns null, the pid and port are checked
            // against dataDirectory; otherwise the pid and system identifier are read again and
            // must match the first reading.
            var existing = ExistingPostgresServiceProbe.Read(processId, database.Port);
            if (existing is null) LocalPostgresProcessIdentity.Verify(dataDirectory, processId, database.Port);
            else
            {
                using var probe = new NpgsqlCommand("SELECT pg_backend_pid(), system_identifier::text FROM pg_control_system()", database);
                using var current = probe.ExecuteReader();
                if (!current.Read() || current.GetInt32(0) != processId || current.GetString(1) != systemIdentifier || current.Read())
                    throw new InvalidOperationException("local_credentials_existing_service_changed");
            }
            string verifier = null;
            // Without pg_authid access the verifier stays null, and Rotate then skips its
            // comparison with the stored verifier.
            if (passwordVisible)
            {
                using var secret = new NpgsqlCommand("SELECT rolpassword FROM pg_authid WHERE rolname = session_user", database);
                verifier = secret.ExecuteScalar() as string ?? throw new InvalidOperationException("local_credentials_database_identity_unverified");
            }
            return new LocalCredentialIdentity(systemIdentifier, verifier, existing);
        }
    }
}
