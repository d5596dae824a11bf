/*
 * Launches a PostgreSQL client tool as a child process. Connection details go in as arguments and
 * the password as PGPASSWORD, so it stays off the command line. Callers combine
 * ConnectionArguments with their own tool options. RunAsync then waits for exit and appends the
 * tool's error output to the log. It turns a missing executable, a failed start or a nonzero exit
 * code into "backup_tool_missing" or "backup_tool_failed".
 */
using System.Diagnostics;
using Npgsql;

namespace GarviLio.Pro.Api.Backup;

/// <summary>
/// Runs the PostgreSQL client tools (pg_restore, pg_dump) with the password in the environment
/// and their error output appended to a log file.
/// </summary>
public static class PgBackupTool
{
    public static string PathFor(string toolsDirectory, string tool) => Path.Combine(toolsDirectory, OperatingSystem.IsWindows() ? tool + ".exe" : tool);

    /// <summary>
    /// --no-password makes the tool fail instead of waiting at a password prompt when the
    /// environment password is not enough.
    /// </summary>
    public static IEnumerable<string> ConnectionArguments(NpgsqlConnectionStringBuilder settings) =>
        ["--host=" + settings.Host, "--port=" + settings.Port, "--username=" + settings.Username, "--dbname=" + settings.Database, "--no-password"];

    public static async Task RunAsync(string executable, NpgsqlConnectionStringBuilder settings, string[] arguments, string logPath, CancellationToken cancellationToken)
    {
        if (!File.Exists(executable)) throw new InvalidOperationException("backup_tool_missing");
        var start = new ProcessStartInfo(executable) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        start.Environment["PGPASSWORD"] = settings.Password;
        using var process = Process.Start(start) ?? throw new InvalidOperationException("backup_tool_failed");
        // Both pipes are drained concurrently with the wait, since a child whose redirected output
        // is never read can block and never exit.
        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        // On cancellation the whole process tree is killed before the exception propagates, so no
        // tool keeps running.
        try { await process.WaitForExitAsync(cancellationToken); }
        catch (OperationCanceledException) { process.Kill(true); throw; }
        await output;
        // Standard output is discarded and only error output is logged, appended so that several
        // runs share one log file.
        await File.AppendAllTextAsync(logPath, await error, CancellationToken.None);
        if (process.ExitCode != 0) throw new InvalidOperationException("backup_tool_failed");
    }
}
