/*
 * Appends timestamped lines to two per-user log files in the local application data DorleRa
 * folder, which the static constructor creates once. Every write goes through Write, which
 * serialises callers with one lock and swallows any failure.
 */
namespace GarviLio.Pro.Core.Runtime;

/// <summary>Small, dependency-free recorder for startup failures in every product executable.</summary>
public static class StartupDiagnostics
{
    public static string LogPath { get; }
    public static string ApiLogPath { get; }
    static readonly object Sync = new();

    static StartupDiagnostics()
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorleRa");
        Directory.CreateDirectory(directory);
        LogPath = Path.Combine(directory, "startup.log");
        ApiLogPath = Path.Combine(directory, "api.log");
    }

    public static void ResetForNewRun()
    {
        // Truncates the startup log only when it already exceeds 1,000,000 bytes; otherwise the
        // start line is appended.
        var reset = File.Exists(LogPath) && new FileInfo(LogPath).Length > 1_000_000;
        Write("startup", $"process_started: pid={Environment.ProcessId}", reset);
    }

    public static void Log(string step)
    {
        Write("startup", step, false);
    }

    public static void LogException(string step, Exception exception)
    {
        Write("startup", $"{step}: {exception}", false);
    }

    public static void LogApi(string stream, string message)
    {
        // Blank API output is dropped, and stream becomes the bracketed source tag in api.log.
        if (string.IsNullOrWhiteSpace(message)) return;
        Write(stream, message, false, ApiLogPath);
    }

    private static void Write(string source, string message, bool reset, string? path = null)
    {
        try
        {
            lock (Sync)
            {
                // Each line holds the local time in round-trip format, the bracketed source and
                // the message.
                var line = $"{DateTimeOffset.Now:O} [{source}] {message}{Environment.NewLine}";
                var target = path ?? LogPath;
                if (reset) File.WriteAllText(target, line);
                else File.AppendAllText(target, line);
            }
        }
        catch
        {
            // Diagnostics must never become a second startup failure.
        }
    }
}
