/*
 * Wraps the settings server's network endpoints in typed async calls over one shared HttpClient,
 * which is set up once in the constructor with a base address, shared headers and a bearer token.
 * Each call sends a request, turns any non-success status into a SettingsApiException carrying a
 * code from ReadErrorCodeAsync, and otherwise reads the JSON body into one of the records declared
 * below. A null body counts as an error for configuration and node calls, but gives an empty
 * result for diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GarviLio.Pro.Core.Settings;

public sealed class NetworkApiClient
{
    private readonly HttpClient _http;
    public NetworkApiClient(string baseUrl, string accessToken)
    {
        // The trailing slash is trimmed and then added back once, so a base ending in "/api" or
        // "/api//" both become "/api/". Relative paths such as "network/diagnostics" then resolve
        // under "api" instead of replacing that last segment.
        _http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(10) };
        Runtime.ApiClientHeaders.Apply(_http);
        // Set after the shared headers are applied, so this token is the Authorization value that
        // every later request sends.
        _http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
    }

    public async Task<NetworkConfigurationItem> GetConfigurationAsync(bool includeNodes = true)
    {
        // When includeNodes is true no query parameter is sent at all, so the server's default
        // decides whether nodes are included.
        using var response = await _http.GetAsync("network/configuration" + (includeNodes ? "" : "?includeNodes=false"));
        if (!response.IsSuccessStatusCode) throw new SettingsApiException(await ReadErrorCodeAsync(response));
        return await response.Content.ReadFromJsonAsync<NetworkConfigurationItem>()
            ?? throw new SettingsApiException("invalid_network_configuration");
    }

    /// <summary>
    /// Paging is delegated to GridReadClient; the callback passed in only turns a failed response
    /// into the same exception the other methods throw.
    /// </summary>
    public Task<Lists.ReadPage<NetworkNodeGridItem>> ReadNodesPageAsync(Lists.GridReadQuery query, CancellationToken ct = default)
        => Lists.GridReadClient.ReadAsync<NetworkNodeGridItem>(_http, "network/nodes/page", query, async response =>
        {
            if (!response.IsSuccessStatusCode) throw new SettingsApiException(await ReadErrorCodeAsync(response));
        }, ct);

    public async Task<NetworkDiagnosticsResponse> GetDiagnosticsAsync()
    {
        using var response = await _http.GetAsync("network/diagnostics");
        if (!response.IsSuccessStatusCode) throw new SettingsApiException(await ReadErrorCodeAsync(response));
        // Unlike the other calls, a null body is not an error here: it becomes an empty item list
        // stamped with the client's current UTC time.
        return await response.Content.ReadFromJsonAsync<NetworkDiagnosticsResponse>()
            ?? new NetworkDiagnosticsResponse(DateTimeOffset.UtcNow, Array.Empty<NetworkDiagnosticItem>());
    }

    public async Task<NetworkConfigurationItem> SaveConfigurationAsync(SaveNetworkConfigurationRequest request)
    {
        using var response = await _http.PutAsJsonAsync("network/configuration", request);
        if (!response.IsSuccessStatusCode) throw new SettingsApiException(await ReadErrorCodeAsync(response));
        return await response.Content.ReadFromJsonAsync<NetworkConfigurationItem>()
            ?? throw new SettingsApiException("invalid_network_configuration");
    }

    public async Task<NetworkNodeItem> RegisterNodeAsync(RegisterNetworkNodeRequest request)
    {
        using var response = await _http.PostAsJsonAsync("network/nodes/register", request);
        if (!response.IsSuccessStatusCode) throw new SettingsApiException(await ReadErrorCodeAsync(response));
        return await response.Content.ReadFromJsonAsync<NetworkNodeItem>()
            ?? throw new SettingsApiException("invalid_network_node");
    }

    /// <summary>
    /// Falls back to the status name, such as "NotFound", when the body is blank, is not JSON, has
    /// no "error" property, or that property is JSON null.
    /// </summary>
    private static async Task<string> ReadErrorCodeAsync(HttpResponseMessage response)
    {
        var content = await response.Content.ReadAsStringAsync();
        if (string.IsNullOrWhiteSpace(content)) return response.StatusCode.ToString();
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(content);
            return document.RootElement.TryGetProperty("error", out var error)
                ? error.GetString() ?? response.StatusCode.ToString()
                : response.StatusCode.ToString();
        }
        catch (System.Text.Json.JsonException)
        {
            return response.StatusCode.ToString();
        }
    }
}

/// <summary>
/// Returned by both GetConfigurationAsync and SaveConfigurationAsync.
/// </summary>
public sealed record NetworkConfigurationItem(
    string Mode,
    string? SiteId,
    long? ServerNodeId,
    int ApiPort,
    bool DiscoveryEnabled,
    int MaxClients,
    bool NetworkLicenseActive,
    IReadOnlyCollection<NetworkNodeItem> Nodes);

public sealed record NetworkNodeItem(
    long Id,
    string Role,
    string Status,
    string MachineName,
    string MachineFingerprint,
    string DisplayName,
    string? ApiBaseUrl,
    DateTimeOffset FirstSeenAt,
    DateTimeOffset LastSeenAt,
    string? LastIp,
    string? AppVersion,
    string? LicenseSubject);

public sealed record NetworkDiagnosticsResponse(
    DateTimeOffset CheckedAt,
    IReadOnlyCollection<NetworkDiagnosticItem> Items);

public sealed record NetworkDiagnosticItem(
    string Severity,
    string Code,
    string Detail);
