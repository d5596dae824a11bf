using System.Net;
using System.Net.Http.Json;

namespace GarviLio.Pro.Core.Ops;

/// <summary>
/// Client of the licence server's v1 routes. The API registers it as a typed HttpClient; the
/// desktop builds it from Licensing.BaseUrl.
/// </summary>
public sealed class ClientLicenseApiClient
{
    private readonly HttpClient _http;

    public ClientLicenseApiClient(HttpClient http) => _http = http;

    public ClientLicenseApiClient(string baseUrl)
        : this(new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(10) })
    {
    }

    public Task<TrialStartResponse?> StartTrialAsync(TrialStartRequest request, CancellationToken cancellationToken)
        => PostAsync<TrialStartResponse>("v1/trials/start", request, cancellationToken);

    public Task<LicenseCheckResponse?> CheckLicenseAsync(LicenseCheckRequest request, CancellationToken cancellationToken)
        => PostAsync<LicenseCheckResponse>("v1/licenses/check", request, cancellationToken);

    /// <summary>
    /// 204 gives null; any other failure status throws HttpRequestException.
    /// </summary>
    private async Task<T?> PostAsync<T>(string path, object request, CancellationToken cancellationToken) where T : class
    {
        using var response = await _http.PostAsJsonAsync(path, request, cancellationToken);
        if (response.StatusCode == HttpStatusCode.NoContent) return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken);
    }
}
