/*
 * Checks that a restored candidate has exactly the schema this build creates. It first creates an
 * empty reference database from template0 next to the live one. It then runs DatabaseInitializer
 * against that reference through a throwaway Db configuration. Finally it dumps both schemas with
 * pg_dump and compares them as text. Any difference throws "backup_restore_incompatible", and the
 * reference database is dropped in every case.
 */
using Dapper;
using GarviLio.Pro.Api.Data;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;

namespace GarviLio.Pro.Api.Backup;

/// <summary>
/// The restored candidate must hold exactly the schema this version builds: a reference database
/// is built from the shipped scripts and both schema dumps are compared.
/// </summary>
public static class RestoreSchemaValidation
{
    public static async Task VerifyAsync(NpgsqlConnection admin, NpgsqlConnectionStringBuilder live, NpgsqlConnectionStringBuilder candidate, string tools, string directory, string operation, IWebHostEnvironment environment)
    {
        // The reference uses the live server and credentials, under a name derived from the
        // operation.
        var reference = new NpgsqlConnectionStringBuilder(live.ConnectionString) { Database = "garvilio_schema_" + operation };
        await admin.ExecuteAsync("CREATE DATABASE " + RestoreDatabaseSwitch.Quote(reference.Database!) + " TEMPLATE template0");
        try
        {
            // An in-memory configuration points a fresh Db at the reference alone, so the
            // initializer builds its schema there and not in the live database.
            var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:GarviLio"] = reference.ConnectionString }).Build();
            await new DatabaseInitializer(new Db(config, NullLogger<Db>.Instance), environment, NullLogger<DatabaseInitializer>.Instance).EnsureAsync();
            if (await DumpAsync(reference, "reference") != await DumpAsync(candidate, "candidate")) throw new InvalidOperationException("backup_restore_incompatible");
        }
        finally
        {
            // Pooled connections the initializer left open to the reference are cleared before the
            // database is dropped.
            NpgsqlConnection.ClearAllPools();
            await admin.ExecuteAsync("DROP DATABASE IF EXISTS " + RestoreDatabaseSwitch.Quote(reference.Database!) + " WITH (FORCE)");
        }

        async Task<string> DumpAsync(NpgsqlConnectionStringBuilder settings, string name)
        {
            var file = Path.Combine(directory, name + "-schema.sql");
            // --no-owner and --no-privileges keep role names and grants out of both dumps, so only
            // the structure is compared; both runs append to the same restore.log.
            await PgBackupTool.RunAsync(PgBackupTool.PathFor(tools, "pg_dump"), settings, [.. PgBackupTool.ConnectionArguments(settings), "--schema-only", "--no-owner", "--no-privileges", "--file=" + file], Path.Combine(directory, "restore.log"), CancellationToken.None);
            // Newer pg_dump releases frame a plain dump with \restrict lines carrying a random key.
            return string.Join('\n', (await File.ReadAllLinesAsync(file)).Where(line => !line.StartsWith("\\restrict", StringComparison.Ordinal) && !line.StartsWith("\\unrestrict", StringComparison.Ordinal)));
        }
    }
}
