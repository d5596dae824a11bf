using System.Text.Json;
using Dapper;
using Npgsql;

namespace GarviLio.Pro.Api.Backup;

/// <summary>
/// Switches a restored candidate in place of the live database by two renames, the live one being
/// kept under a new name. A journal written before the first rename lets recovery finish the
/// switch once it has begun, or undo it before.
/// </summary>
public sealed class RestoreDatabaseSwitch(string connectionString, string storageDirectory)
{
    public string JournalPath { get; } = Path.Combine(storageDirectory, "switch.journal");
    private readonly NpgsqlConnectionStringBuilder _settings = new(connectionString);

    /// <summary>An admin connection on the maintenance database holding the switch lock for its lifetime.</summary>
    public async Task<NpgsqlConnection> LockAsync()
    {
        var admin = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(_settings.ConnectionString) { Database = "postgres", Pooling = false }.ConnectionString);
        await admin.OpenAsync();
        await admin.ExecuteAsync("SELECT pg_advisory_lock(1161970249, 2)", commandTimeout: 0);
        return admin;
    }

    public async Task<Journal> PrepareAsync(NpgsqlConnection admin, string candidate, string operation)
    {
        var journal = new Journal(operation, _settings.Database!, candidate, "garvilio_previous_" + operation);
        Directory.CreateDirectory(storageDirectory);
        var temporary = JournalPath + ".tmp";
        await using (var file = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await JsonSerializer.SerializeAsync(file, journal);
            file.Flush(true);
        }
        File.Move(temporary, JournalPath, true);
        return journal;
    }

    /// <summary>Closes every other session on the database; renaming and copying need it alone.</summary>
    public Task QuiesceAsync(NpgsqlConnection admin, string database) =>
        admin.ExecuteAsync("SELECT pg_terminate_backend(pid) FROM pg_stat_activity WHERE datname = @database AND pid <> pg_backend_pid()", new { database });

    public async Task CommitAsync(NpgsqlConnection admin, Journal journal)
    {
        await admin.ExecuteAsync("ALTER DATABASE " + Quote(journal.Live) + " RENAME TO " + Quote(journal.Previous));
        await admin.ExecuteAsync("ALTER DATABASE " + Quote(journal.Candidate) + " RENAME TO " + Quote(journal.Live));
        File.Delete(JournalPath);
    }

    /// <summary>
    /// Resolves a journalled switch: once the live database was renamed the candidate is put in
    /// its place, before that the candidate is dropped. The operation's recovery clone, if one was
    /// left, is dropped either way. Returns whether the switch is committed.
    /// </summary>
    public async Task<bool> RecoverAsync(NpgsqlConnection admin)
    {
        if (!File.Exists(JournalPath)) return false;
        var journal = JsonSerializer.Deserialize<Journal>(await File.ReadAllBytesAsync(JournalPath)) ?? throw new InvalidOperationException("backup_restore_recovery_required");
        var names = (await admin.QueryAsync<string>("SELECT datname FROM pg_database WHERE datname IN (@Live, @Candidate, @Previous)", journal)).ToHashSet(StringComparer.Ordinal);
        bool committed = names.Contains(journal.Previous);
        if (committed && !names.Contains(journal.Live))
        {
            await QuiesceAsync(admin, journal.Candidate);
            await admin.ExecuteAsync("ALTER DATABASE " + Quote(journal.Candidate) + " RENAME TO " + Quote(journal.Live));
        }
        else if (!committed && names.Contains(journal.Candidate))
            await admin.ExecuteAsync("DROP DATABASE " + Quote(journal.Candidate) + " WITH (FORCE)");
        await admin.ExecuteAsync("DROP DATABASE IF EXISTS " + Quote("garvilio_recovery_" + journal.Operation) + " WITH (FORCE)");
        File.Delete(JournalPath);
        return committed;
    }

    public static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    public sealed record Journal(string Operation, string Live, string Candidate, string Previous);
}
