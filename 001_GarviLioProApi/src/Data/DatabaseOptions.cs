/*
 * Holds the connection defaults read from the "Database" configuration section, each already set
 * to a built-in value.
 */
namespace GarviLio.Pro.Api.Data;

public sealed class DatabaseOptions
{
    public string ApplicationName { get; init; } = "GarviLio.Pro.Api";
    public int CommandTimeoutSeconds { get; init; } = 30;
    public int MaxAutoPrepare { get; init; } = 128;
    public int AutoPrepareMinUsages { get; init; } = 5;
    public int SlowOpenWarningMilliseconds { get; init; } = 250;
}
