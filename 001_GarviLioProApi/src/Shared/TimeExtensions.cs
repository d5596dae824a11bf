/*
 * Converts DateTimeOffset values to a zero offset while keeping the same instant; a null value
 * stays null.
 */
namespace GarviLio.Pro.Api.Shared;

internal static class TimeExtensions
{
    public static DateTimeOffset ToUtc(this DateTimeOffset value) => value.ToUniversalTime();

    public static DateTimeOffset? ToUtcOrNull(this DateTimeOffset? value) => value?.ToUniversalTime();
}
