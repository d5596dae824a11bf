namespace GarviLio.Pro.Core.Ops;

/// <summary>
/// Pure-C# projection of the running version against the update channel
/// manifest.
/// </summary>
public sealed record UpdateProjection(
    string CurrentVersion,
    string CurrentChannel,
    string LatestAvailableVersion,
    bool IsOutdated,
    DateTimeOffset? LastUpdateCheckAt,
    string LastUpdateResult,
    bool UpdateEnabled);
