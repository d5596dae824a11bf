using System.Diagnostics;
using System.Net.Sockets;

namespace GarviLio.Pro.Api.Runtime;

/// <summary>
/// The bundled PostgreSQL (PostgresPortable:*): where its binaries and data live and, when enabled,
/// its server on the fixed local port, started unless a server already answers there.
/// </summary>
public sealed class PostgresPortableManager(IConfiguration configuration, ILogger<PostgresPortableManager> logger)
{
    private Process? _process;
    private string? _started;

    public bool Enabled => configuration.GetValue<bool>("PostgresPortable:Enabled");
    public int Port => configuration.GetValue("PostgresPortable:Port", 5433);
    public string BinariesDirectory => configuration["PostgresPortable:BinariesDirectory"] ?? Path.Combine(AppContext.BaseDirectory, "postgres", "bin");
    public string DataDirectory => configuration["PostgresPortable:DataDirectory"] ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorleRa", "postgres-data");
    public bool UsesExistingServer { get; private set; }
    public bool OwnsProcess => _process is { HasExited: false };
    /// <summary>The settings still name the server that StartAsync found or started.</summary>
    public bool ConfigurationMatchesRuntime => _started == Runtime();

    public async Task StartAsync()
    {
        _started = Runtime();
        if (!Enabled) return;
        if (await AnswersAsync()) { UsesExistingServer = true; return; }
        var executable = Path.Combine(BinariesDirectory, OperatingSystem.IsWindows() ? "postgres.exe" : "postgres");
        var arguments = $"-D \"{DataDirectory}\" -p {Port} -c listen_addresses=127.0.0.1";
        // postgres refuses to run with administrator rights, so an elevated host starts it under a
        // restricted token.
        _process = RestrictedProcessLauncher.IsRunningWithFullAdminToken()
            ? RestrictedProcessLauncher.Start(executable, arguments, DataDirectory).Process
            : Process.Start(new ProcessStartInfo(executable, arguments) { UseShellExecute = false, CreateNoWindow = true });
        for (var tries = 0; !await AnswersAsync(); tries++)
        {
            if (_process is null || _process.HasExited || tries > 240) throw new InvalidOperationException("postgres_portable_start_failed");
            await Task.Delay(250);
        }
        logger.LogInformation("Bundled PostgreSQL started on port {Port}", Port);
    }

    private string Runtime() => string.Join('|', Enabled, Port, BinariesDirectory, DataDirectory);

    private async Task<bool> AnswersAsync()
    {
        using var client = new TcpClient();
        try { await client.ConnectAsync("127.0.0.1", Port).WaitAsync(TimeSpan.FromSeconds(2)); return true; }
        catch (Exception error) when (error is SocketException or TimeoutException) { return false; }
    }
}
