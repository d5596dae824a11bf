/*
 * Builds the compatibility snapshot from the bound options and this assembly's version; the
 * middleware compares it against client headers.
 */
using System.Diagnostics;
using System.Reflection;
using Microsoft.Extensions.Options;

namespace GarviLio.Pro.Api.Runtime;

public sealed record RuntimeCompatibilitySnapshot(
    string ServerAppVersion,
    int ApiContractVersion,
    string MinimumClientVersion,
    string DatabaseSchemaVersion,
    string MutationPolicy);

public sealed class RuntimeCompatibilityService
{
    private readonly RuntimeCompatibilityOptions _options;

    public RuntimeCompatibilityService(IOptions<RuntimeCompatibilityOptions> options)
    {
        _options = options.Value;
    }

    public RuntimeCompatibilitySnapshot GetSnapshot()
    {
        var assembly = typeof(RuntimeCompatibilityService).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Falls back from the informational version to the file's product version, then the
        // three-part assembly version, then an empty string. The middleware's parser strips a
        // build suffix, and an empty value makes its major and minor check skip.
        var serverVersion = informational ?? FileVersionInfo.GetVersionInfo(assembly.Location).ProductVersion ?? assembly.GetName().Version?.ToString(3) ?? "";
        // A contract version of 0 or below becomes 1, and null or blank strings become empty.
        return new RuntimeCompatibilitySnapshot(
            serverVersion,
            Math.Max(1, _options.ApiContractVersion),
            Normalize(_options.MinimumClientVersion),
            Normalize(_options.DatabaseSchemaVersion),
            Normalize(_options.MutationPolicy));
    }

    private static string Normalize(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "" : value.Trim();
    }
}
