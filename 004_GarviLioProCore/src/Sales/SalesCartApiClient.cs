/*
 * Lists, loads, saves, submits and discards server-side sales carts, each identified by a Guid.
 * Reads, saves and submits go through Send, which disposes the request and maps a 5xx to an
 * unknown-result HttpRequestException. Other failures go to Fail, which throws a
 * SalesApiException. The client owns its HttpClient and disposes it in Dispose.
 */
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32;
using GarviLio.Pro.Core.Calculations;

namespace GarviLio.Pro.Core.Sales;

public sealed class SalesCartApiClient : IDisposable
{
    private readonly HttpClient http;

    public SalesCartApiClient(string baseUrl, string token)
    {
        http = new() { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) };
        GarviLio.Pro.Core.Runtime.ApiClientHeaders.Apply(http);
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
    }

    public Task<SalesCartSummary[]> ListAsync() => Send<SalesCartSummary[]>(new(HttpMethod.Get, "sales/carts/"));

    public Task<SalesCartSnapshot> GetAsync(Guid id) =>
        Send<SalesCartSnapshot>(new(HttpMethod.Get, $"sales/carts/{id}"));

    public Task<SalesCartSnapshot> SaveAsync(Guid id, SalesCartSave request) =>
        Send<SalesCartSnapshot>(new(HttpMethod.Put, $"sales/carts/{id}") { Content = JsonContent.Create(request) });

    public Task<SalesCartResult> SubmitAsync(Guid id, SalesCartSubmission request) =>
        Send<SalesCartResult>(new(HttpMethod.Post, $"sales/carts/{id}/submit") { Content = JsonContent.Create(request) });

    /// <summary>
    /// The version travels in the query string. A failed discard, 5xx included, always goes through
    /// Fail.
    /// </summary>
    public async Task DiscardAsync(Guid id, long version)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, $"sales/carts/{id}?version={version}");
        using var response = await http.SendAsync(request);
        if (!response.IsSuccessStatusCode) await Fail(response);
    }

    private async Task<T> Send<T>(HttpRequestMessage request)
    {
        using (request)
        using (var response = await http.SendAsync(request))
        {
            if (!response.IsSuccessStatusCode)
            {
                if ((int)response.StatusCode >= 500)
                    throw new HttpRequestException("sales_cart_result_unknown");
                // Fail always throws, so a failed response never reaches the deserialization
                // below.
                await Fail(response);
            }
            return await response.Content.ReadFromJsonAsync<T>() ??
                   throw new HttpRequestException("sales_cart_empty_response");
        }
    }

    private static async Task Fail(HttpResponseMessage response)
    {
        // This code is kept when the body is not JSON, has no "error" property, or its value is
        // null.
        var code = "sales_cart_save_failed";
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (document.RootElement.TryGetProperty("error", out var error)) code = error.GetString() ?? code;
        }
        catch (System.Text.Json.JsonException) { }
        throw new SalesApiException(code);
    }

    public void Dispose() => http.Dispose();
}
