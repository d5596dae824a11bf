namespace GarviLio.Pro.Api.Backup;

/// <summary>
/// One per process. Request leases keep a backup or restore from starting; maintenance is
/// exclusive and, while held, makes Db.Open refuse new connections.
/// </summary>
public sealed class BackupMaintenanceGate
{
    private readonly SemaphoreSlim _exclusive = new(1, 1);
    private readonly object _sync = new();
    private int _requests;
    private bool _maintenance;
    private bool _keptBlocked;

    public bool IsBlocked { get { lock (_sync) return _maintenance || _keptBlocked; } }

    public IDisposable? TryEnterRequest()
    {
        lock (_sync)
        {
            if (_maintenance || _keptBlocked) return null;
            _requests++;
        }
        return new Lease(() => { lock (_sync) _requests--; });
    }

    public async Task<IDisposable> EnterMaintenanceAsync()
    {
        await _exclusive.WaitAsync();
        lock (_sync) _maintenance = true;
        // New leases are refused from here on; the ones already held are waited out.
        while (true)
        {
            lock (_sync) if (_requests == 0) break;
            await Task.Delay(50);
        }
        return new Lease(() => { lock (_sync) _maintenance = false; _exclusive.Release(); });
    }

    /// <summary>After a failed recovery traffic stays blocked until the next start runs startup recovery.</summary>
    public void KeepBlocked() { lock (_sync) _keptBlocked = true; }

    private sealed class Lease(Action release) : IDisposable
    {
        private int _released;
        public void Dispose() { if (Interlocked.Exchange(ref _released, 1) == 0) release(); }
    }
}
