using System.Diagnostics;
using Dapper;
using Npgsql;

/// <summary>
/// Exports a database with pg_dump (custom format) as database.ebbackup and verifies that
/// pg_restore reads the archive back with the data of every public table. Returns the directory
/// holding the archive.
/// </summary>
public static class DatabaseBackupVerification
{
    public static async Task<string> RunAsync(string connectionString, string toolsDirectory, string directory, bool useDirectory)
    {
        var settings = new NpgsqlConnectionStringBuilder(connectionString);
        // The restore path passes its own operation directory; otherwise each run gets a new
        // subdirectory so that earlier backups are kept.
        var target = useDirectory ? directory : Path.Combine(directory, $"garvilio-{DateTime.Now:yyyyMMdd-HHmmss-fff}");
        Directory.CreateDirectory(target);
        var archive = Path.Combine(target, "database.ebbackup");
        var log = Path.Combine(target, "backup.log");
        await RunToolAsync(toolsDirectory, "pg_dump", settings.Password, log,
            "--format=custom", "--no-password", "--file=" + archive, "--host=" + settings.Host, "--port=" + settings.Port,
            "--username=" + settings.Username, "--dbname=" + settings.Database);
        var listing = await RunToolAsync(toolsDirectory, "pg_restore", null, log, "--list", archive);

        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync();
        var tables = await connection.QueryAsync<string>("SELECT tablename FROM pg_tables WHERE schemaname = 'public'");
        if (tables.Any(t => !listing.Contains($" TABLE DATA public {t} ", StringComparison.Ordinal)))
            throw new InvalidOperationException("backup_verification_incomplete");
        return target;
    }

    private static async Task<string> RunToolAsync(string toolsDirectory, string tool, string? password, string log, params string[] arguments)
    {
        var path = Path.Combine(toolsDirectory, OperatingSystem.IsWindows() ? tool + ".exe" : tool);
        if (!File.Exists(path)) throw new InvalidOperationException("backup_tool_missing");
        var start = new ProcessStartInfo(path) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        // The password goes through the environment, never the command line.
        if (password is not null) start.Environment["PGPASSWORD"] = password;
        using var process = Process.Start(start) ?? throw new InvalidOperationException("backup_tool_failed");
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        await File.AppendAllTextAsync(log, await error);
        if (process.ExitCode != 0) throw new InvalidOperationException("backup_tool_failed");
        return await output;
    }
}
