/*
 * Sends installation telemetry to an ops service over one HttpClient that carries a fixed base
 * address, timeout and key header. Registration comes first and returns an InstallationId, which
 * the heartbeat, event and update-status calls place in their routes. Each call posts its record
 * as JSON.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using GarviLio.Pro.Core.Runtime;

namespace GarviLio.Pro.Core.Ops;

public sealed class OpsTelemetryApiClient
{
    private readonly HttpClient _http;

    public OpsTelemetryApiClient(string baseUrl, string apiKey)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(12)
        };
        ApiClientHeaders.Apply(_http);
        // Added to the default headers, so every request from this client sends the key.
        _http.DefaultRequestHeaders.Add("X-Ops-Key", apiKey);
    }

    /// <summary>
    /// A non-success status yields null instead of an exception, so callers must check for null
    /// before using InstallationId, while the other sends throw.
    /// </summary>
    public async Task<OpsRegistrationResponse?> RegisterOrUpdateInstallationAsync(OpsRegistrationRequest request, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync("ops/installations/register", request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        return await response.Content.ReadFromJsonAsync<OpsRegistrationResponse>(cancellationToken);
    }

    public async Task SendHeartbeatAsync(long installationId, OpsHeartbeatRequest request, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync($"ops/installations/{installationId}/heartbeat", request, cancellationToken);
        // Throws HttpRequestException on any non-success status, and the event and update-status
        // sends behave the same way.
        response.EnsureSuccessStatusCode();
    }

    public async Task SendEventAsync(long installationId, OpsEventRequest request, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync($"ops/installations/{installationId}/events", request, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public async Task SendUpdateStatusAsync(long installationId, OpsUpdateStatusRequest request, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync($"ops/installations/{installationId}/update-status", request, cancellationToken);
        response.EnsureSuccessStatusCode();
    }
}

// Client copies of the API's Installation* records (ops/installations routes).
public sealed record OpsHeartbeatRequest(
    string AppVersion,
    string BuildNumber,
    string? Channel,
    string? LicenseType,
    string? ActivationStatus,
    string? LicenseCodeHash,
    int? TrialDaysRemaining,
    bool TamperSuspected,
    string? LocalApiStatus,
    string? ApiMode,
    string? LastErrorCode,
    bool UpdateEnabled,
    DateTimeOffset? LastUpdateCheckAt,
    bool IsUpdateAvailable,
    string? LatestAvailableVersion,
    string? PayloadJson);

public sealed record OpsEventRequest(
    string EventType,
    string Message,
    string? PayloadJson = null);

public sealed record OpsUpdateStatusRequest(
    string CurrentVersion,
    string CurrentChannel,
    string? LatestAvailableVersion,
    bool IsOutdated,
    DateTimeOffset? LastUpdateCheckAt,
    string? LastUpdateResult);

/// <summary>
/// InstallationId is the value the other client methods take as installationId.
/// </summary>
public sealed record OpsRegistrationResponse(
    long InstallationId,
    string MachineShortId,
    string Status,
    DateTimeOffset LastSeenAt,
    string? LicenseType,
    string? ActivationStatus);
