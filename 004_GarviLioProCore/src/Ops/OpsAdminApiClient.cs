/*
 * Each instance builds one HttpClient from a base URL with a 15-second timeout, the shared client
 * headers and a bearer token. It exposes reads of the dashboard summary and of installations,
 * heartbeats and events. Paged reads pass a GridReadQuery and a cancellation token to
 * GridReadClient.ReadAsync. Whole-list reads return an empty list when the body is JSON null.
 * Single-object reads throw HttpRequestException with a code in that case. The records below are
 * the reply shapes these reads return.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Runtime;

namespace GarviLio.Pro.Core.Ops;

/// <summary>
/// Signed-in reads of the ops routes (ops.view permission).
/// </summary>
public sealed class OpsAdminApiClient
{
    /// <summary>
    /// Owned by this instance and configured once, in the constructor.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>
    /// The access token is fixed for the life of the instance, so a new token needs a new client.
    /// </summary>
    public OpsAdminApiClient(string baseUrl, string accessToken)
    {
        // Removing the trailing slash and adding one back gives exactly one slash. Relative paths
        // like "ops/dashboard/summary" then resolve under any path prefix in baseUrl.
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(15)
        };
        ApiClientHeaders.Apply(_http);
        // Every request from this client carries the bearer token.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
    }

    /// <summary>
    /// A non-success status throws from GetFromJsonAsync. A null body throws with
    /// ops_summary_missing.
    /// </summary>
    public async Task<OpsDashboardSummary> GetSummaryAsync()
        => await _http.GetFromJsonAsync<OpsDashboardSummary>("ops/dashboard/summary")
           ?? throw new HttpRequestException("ops_summary_missing");

    /// <summary>
    /// The search text is placed in the path's query string by GridReadClient.Path.
    /// </summary>
    public Task<ReadPage<OpsInstallationListItem>> SearchPageAsync(string? search, GridReadQuery query, CancellationToken cancellationToken)
        => GridReadClient.ReadAsync<OpsInstallationListItem>(_http, GridReadClient.Path("ops/installations/page", ("search", search)), query, cancellationToken);

    /// <summary>
    /// Unlike SearchPageAsync, this returns the whole list in one reply and takes no cancellation
    /// token.
    /// </summary>
    public async Task<IReadOnlyList<OpsInstallationListItem>> SearchInstallationsAsync(string? search)
        => await _http.GetFromJsonAsync<IReadOnlyList<OpsInstallationListItem>>(GridReadClient.Path("ops/installations", ("search", search)))
           ?? Array.Empty<OpsInstallationListItem>();

    /// <summary>
    /// A null body throws with ops_installation_missing rather than returning null.
    /// </summary>
    public async Task<OpsInstallationDetail> GetDetailAsync(long installationId, CancellationToken cancellationToken)
        => await _http.GetFromJsonAsync<OpsInstallationDetail>($"ops/installations/{installationId}", cancellationToken)
           ?? throw new HttpRequestException("ops_installation_missing");

    /// <summary>
    /// Paged form of GetHeartbeatsAsync; installationId goes into the path.
    /// </summary>
    public Task<ReadPage<OpsInstallationHeartbeatItem>> GetHeartbeatsPageAsync(long installationId, GridReadQuery query, CancellationToken cancellationToken)
        => GridReadClient.ReadAsync<OpsInstallationHeartbeatItem>(_http, $"ops/installations/{installationId}/heartbeats/page", query, cancellationToken);

    /// <summary>
    /// A null body gives an empty array.
    /// </summary>
    public async Task<IReadOnlyList<OpsInstallationHeartbeatItem>> GetHeartbeatsAsync(long installationId)
        => await _http.GetFromJsonAsync<IReadOnlyList<OpsInstallationHeartbeatItem>>($"ops/installations/{installationId}/heartbeats")
           ?? Array.Empty<OpsInstallationHeartbeatItem>();

    /// <summary>
    /// Paged form of GetEventsAsync.
    /// </summary>
    public Task<ReadPage<OpsInstallationEventItem>> GetEventsPageAsync(long installationId, GridReadQuery query, CancellationToken cancellationToken)
        => GridReadClient.ReadAsync<OpsInstallationEventItem>(_http, $"ops/installations/{installationId}/events/page", query, cancellationToken);

    /// <summary>
    /// A null body gives an empty array.
    /// </summary>
    public async Task<IReadOnlyList<OpsInstallationEventItem>> GetEventsAsync(long installationId)
        => await _http.GetFromJsonAsync<IReadOnlyList<OpsInstallationEventItem>>($"ops/installations/{installationId}/events")
           ?? Array.Empty<OpsInstallationEventItem>();
}

// Client copies of the API's OpsSummaryResponse, InstallationListItem and InstallationDetailItem
// (the members the ops view reads).
public sealed record OpsDashboardSummary(int TotalInstallations, int OnlineCount, int TrialCount, int OutdatedCount);

/// <summary>
/// Row shape shared by the paged and whole-list installation searches.
/// </summary>
public sealed record OpsInstallationListItem(
    long Id,
    string MachineShortId,
    string? ClientName,
    string MachineName,
    string? CurrentVersion,
    string? CurrentChannel,
    string LicenseType,
    string ActivationStatus,
    string Status,
    DateTimeOffset? LastSeenAt,
    DateTimeOffset? LastOnlineAt,
    bool IsOutdated,
    string? LatestAvailableVersion,
    string? ApiMode,
    string? LocalApiStatus);

/// <summary>
/// Detail reply for one installation, read by GetDetailAsync.
/// </summary>
public sealed record OpsInstallationDetail(
    long Id,
    string MachineShortId,
    string MachineName,
    string Status,
    string LicenseType,
    string ActivationStatus,
    DateTimeOffset? LastSeenAt,
    string? ApiMode,
    string? LocalApiStatus,
    string? CurrentVersion,
    string? CurrentChannel,
    bool IsOutdated,
    string? LatestAvailableVersion);
