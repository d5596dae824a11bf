namespace GarviLio.Pro.Core.Runtime;

/// <summary>Progress emitted when a startup stage begins and after it has completed.</summary>
public sealed record StartupProgress(
    StartupStage Stage,
    TimeSpan Elapsed,
    bool Completed);
