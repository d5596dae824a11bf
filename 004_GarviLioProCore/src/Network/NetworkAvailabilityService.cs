/*
 * Reports whether an HTTP API answers: a GET to "health" under the base URL counts only when it
 * returns a success status. One client with a four-second timeout serves every check until
 * disposal.
 */
using GarviLio.Pro.Core.Runtime;
using System.Net.Http;

namespace GarviLio.Pro.Core.Network;

public sealed class NetworkAvailabilityService : IDisposable
{
    private readonly HttpClient _http;

    public NetworkAvailabilityService(string baseUrl)
    {
        // The trailing slash keeps the relative "health" path beneath the base URL's last segment
        // rather than replacing it.
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(4),
        };
        ApiClientHeaders.Apply(_http);
    }

    public async Task<bool> IsApiAvailableAsync(CancellationToken cancellationToken)
    {
        try
        {
            using HttpResponseMessage response = await _http.GetAsync("health", cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public void Dispose()
    {
        _http.Dispose();
    }
}
