/*
 * Times one startup stage: create it in a using block, and on disposal it logs the stage name and
 * the milliseconds elapsed since construction.
 */
using System.Diagnostics;

namespace GarviLio.Pro.Api.Runtime;

internal sealed class StartupTiming : IDisposable
{
    private readonly string _stage;
    private readonly ILogger _logger;
    private readonly long _started;

    public StartupTiming(string stage, ILogger logger)
    {
        _stage = stage;
        _logger = logger;
        _started = Stopwatch.GetTimestamp();
    }

    public void Dispose()
    {
        _logger.LogInformation("Startup stage {Stage}: {ElapsedMilliseconds:N0} ms", _stage, Stopwatch.GetElapsedTime(_started).TotalMilliseconds);
    }
}
