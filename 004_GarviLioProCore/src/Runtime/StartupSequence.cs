using System.Diagnostics;

namespace GarviLio.Pro.Core.Runtime;

/// <summary>
/// Orders the heavy work behind the startup stages. Every stage waits for
/// its asynchronous work to complete before the next stage begins.
/// </summary>
public sealed class StartupSequence
{
    private int _running;

    /// <summary>
    /// Runs every StartupStage in enum declaration order. Reordering the enum members reorders
    /// startup.
    /// </summary>
    public async Task RunAsync(
        Func<StartupStage, CancellationToken, Task> execute,
        Action<StartupProgress> report,
        CancellationToken cancellationToken)
    {
        // A second concurrent call throws instead of waiting. The flag is cleared in finally, so
        // the sequence can run again after a failure or cancellation.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            throw new InvalidOperationException("startup_already_running");

        var elapsed = Stopwatch.StartNew();
        try
        {
            foreach (var stage in Enum.GetValues<StartupStage>())
            {
                cancellationToken.ThrowIfCancellationRequested();
                report(new StartupProgress(stage, elapsed.Elapsed, false));
                await execute(stage, cancellationToken);
                // Cancellation is checked again after the stage finishes, so a cancelled stage is
                // never reported as completed.
                cancellationToken.ThrowIfCancellationRequested();
                report(new StartupProgress(stage, elapsed.Elapsed, true));
            }
        }
        finally
        {
            Interlocked.Exchange(ref _running, 0);
        }
    }
}
