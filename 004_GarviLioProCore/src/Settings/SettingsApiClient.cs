/*
 * Calls the server's settings and network endpoints over HTTP with a bearer token and returns
 * typed records on success. Each public call sends one request and deserializes the JSON body when
 * the status is 2xx. Any other status goes to ReadErrorCodeAsync, which takes a code from the body
 * or falls back to the status name, and the call then throws a SettingsApiException with that
 * code. A null body also throws a SettingsApiException. All calls share one HttpClient with a
 * fixed base address and token.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using GarviLio.Pro.Core.Runtime;

namespace GarviLio.Pro.Core.Settings;

public sealed record SaveNetworkConfigurationRequest(string Mode, int ApiPort, bool DiscoveryEnabled, int MaxClients);

public sealed record RegisterNetworkNodeRequest(
    string Role,
    string MachineName,
    string MachineFingerprint,
    string DisplayName,
    string ApiBaseUrl,
    string AppVersion,
    string? LicenseSubject);

public sealed class NetworkNodeGridItem
{
    public long Id { get; set; }

    public string Role { get; set; } = "";

    public string Status { get; set; } = "";

    public string MachineName { get; set; } = "";

    public string DisplayName { get; set; } = "";

    public string AppVersion { get; set; } = "";

    public string? ApiBaseUrl { get; set; }

    public DateTimeOffset LastSeenAt { get; set; }

    public string? LastIp { get; set; }
}

/// <summary>
/// Code duplicates Message, so callers that read the failure through IApiFailure get the same
/// string.
/// </summary>
public sealed class SettingsApiException : Exception, IApiFailure
{
    public SettingsApiException(string code) : base(code)
    {
        Code = code;
    }

    public string Code { get; }
}

public sealed class SettingsApiClient
{
    private readonly HttpClient _http;

    public SettingsApiClient(string baseUrl, string accessToken)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(10)
        };
        ApiClientHeaders.Apply(_http);
        // The token is set once on the default headers, so a changed token needs a new client
        // instance.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
    }

    public async Task<AppSettingsResponse> GetAsync()
    {
        using HttpResponseMessage response = await _http.GetAsync("settings/");

        if (response.IsSuccessStatusCode)
        {
            // A body of JSON null deserializes to null and is reported as
            // invalid_settings_response instead of being returned.
            return await response.Content.ReadFromJsonAsync<AppSettingsResponse>()
                ?? throw new SettingsApiException("invalid_settings_response");
        }

        throw new SettingsApiException(await ReadErrorCodeAsync(response));
    }

    public async Task<TaxSettingsItem> GetTaxDefaultsAsync()
    {
        using HttpResponseMessage response = await _http.GetAsync("settings/tax-defaults");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<TaxSettingsItem>()
                ?? throw new SettingsApiException("invalid_tax_settings_response");
        }
        throw new SettingsApiException(await ReadErrorCodeAsync(response));
    }

    public async Task<MobileAccessStatus> GetMobileAccessAsync()
    {
        using var response = await _http.GetAsync("network/mobile-access");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<MobileAccessStatus>()
                ?? throw new SettingsApiException("invalid_mobile_status");
        }
        throw new SettingsApiException(await ReadErrorCodeAsync(response));
    }

    public async Task RevokeMobileDevicesAsync()
    {
        // Sends no request body; only the status is checked, and nothing is read on success.
        using var response = await _http.PostAsync("network/mobile-access/revoke-devices", null);
        if (!response.IsSuccessStatusCode)
        {
            throw new SettingsApiException(await ReadErrorCodeAsync(response));
        }
    }

    /// <summary>
    /// Uses PUT on the same path as GetAsync and returns the settings sent back in the response
    /// body.
    /// </summary>
    public async Task<AppSettingsResponse> SaveAsync(SaveAppSettingsRequest request)
    {
        using HttpResponseMessage response = await _http.PutAsJsonAsync("settings/", request);

        if (response.IsSuccessStatusCode)
        {
            return await response.Content
                       .ReadFromJsonAsync<AppSettingsResponse>()
                   ?? throw new SettingsApiException("invalid_settings_response");
        }

        throw new SettingsApiException(await ReadErrorCodeAsync(response));
    }

    /// <summary>
    /// Fallback order: a blank body gives the status name. JSON with an error property gives that
    /// property's string, so {"error":"forbidden"} yields "forbidden". A null error value, a
    /// missing property or unparsable text gives the status name, so a 404 yields "NotFound".
    /// </summary>
    private static async Task<string> ReadErrorCodeAsync(HttpResponseMessage response)
    {
        string text = await response.Content.ReadAsStringAsync();

        if (string.IsNullOrWhiteSpace(text))
            return response.StatusCode.ToString();

        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            return document.RootElement.TryGetProperty("error", out JsonElement value)
                ? value.GetString() ?? response.StatusCode.ToString()
                : response.StatusCode.ToString();
        }
        catch (JsonException)
        {
            return response.StatusCode.ToString();
        }
    }
}
