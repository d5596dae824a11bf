/*
 * Stamps outgoing HTTP requests with the running client's version and the API contract number it
 * speaks. Apply removes both default headers before adding them again, so calling it twice on one
 * HttpClient still leaves a single value for each.
 */
using System.Reflection;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Win32;
using System.Net.Http;

namespace GarviLio.Pro.Core.Runtime;

public static class ApiClientHeaders
{
    public const string ClientVersionHeader = "X-GarviLio-Client-Version";
    public const string ApiContractHeader = "X-GarviLio-Api-Contract-Version";
    public const int SupportedApiContractVersion = 1;

    public static void Apply(HttpClient http)
    {
        http.DefaultRequestHeaders.Remove(ClientVersionHeader);
        http.DefaultRequestHeaders.Remove(ApiContractHeader);
        http.DefaultRequestHeaders.TryAddWithoutValidation(ClientVersionHeader, CurrentClientVersion());
        http.DefaultRequestHeaders.TryAddWithoutValidation(ApiContractHeader, SupportedApiContractVersion.ToString(CultureInfo.InvariantCulture));
    }

    public static string CurrentClientVersion()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(ApiClientHeaders).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // The version falls back from the informational version to the file's product version,
        // then to a three-part assembly version, then to empty. Anything after a '+' is cut, so
        // 1.4.2+abc123 gives 1.4.2.
        var version = informational ?? FileVersionInfo.GetVersionInfo(assembly.Location).ProductVersion ?? assembly.GetName().Version?.ToString(3) ?? "";
        var plus = version.IndexOf('+', StringComparison.Ordinal);
        return plus > 0 ? version[..plus] : version;
    }
}
