/*
 * Calls the supplier REST endpoints for search, create, update, detail, overview, ledger and
 * situation data. It holds one HttpClient with a 10-second timeout, the shared headers and a
 * bearer token. Every direct call checks the status code and throws SuppliersApiException with a
 * code from ReadErrorCodeAsync. Calls that expect an object throw "invalid_supplier_response" on a
 * null body, and calls that expect a collection return an empty array instead. The paged reads go
 * through Lists.GridReadClient.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GarviLio.Pro.Core.Runtime;

namespace GarviLio.Pro.Core.Suppliers;

public sealed class SuppliersApiClient
{
    private readonly HttpClient _http;

    public SuppliersApiClient(string baseUrl, string accessToken)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(10),
        };
        ApiClientHeaders.Apply(_http);
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
    }

    public Task<Lists.ReadPage<SupplierListItem>> SearchPageAsync(
        string search,
        bool includeInactive,
        Lists.GridReadQuery query,
        CancellationToken cancellationToken = default)
        => Lists.GridReadClient.ReadAsync<SupplierListItem>(
            _http,
            "suppliers/page?includeInactive=" + (includeInactive ? "true" : "false")
            + "&search=" + Uri.EscapeDataString(search?.Trim() ?? ""),
            query,
            async response =>
            {
                if (!response.IsSuccessStatusCode)
                    throw new SuppliersApiException(await ReadErrorCodeAsync(response));
            },
            cancellationToken);

    public async Task<IReadOnlyCollection<SupplierListItem>> SearchAsync(string search, bool includeInactive = false)
    {
        var relativePath = $"suppliers/?includeInactive={(includeInactive ? "true" : "false")}";
        // Blank search text is omitted entirely; otherwise it is trimmed and escaped, so " a&b "
        // becomes "&search=a%26b".
        if (!string.IsNullOrWhiteSpace(search))
            relativePath += $"&search={Uri.EscapeDataString(search.Trim())}";

        using var response = await _http.GetAsync(relativePath);
        if (!response.IsSuccessStatusCode)
            throw new SuppliersApiException(await ReadErrorCodeAsync(response));

        var suppliers = await response.Content.ReadFromJsonAsync<IReadOnlyCollection<SupplierListItem>>();
        // A JSON null body becomes an empty array, so callers can always enumerate the result.
        return suppliers ?? Array.Empty<SupplierListItem>();
    }

    public async Task<SupplierDetailItem> CreateAsync(SupplierSaveRequest request)
    {
        using var response = await _http.PostAsJsonAsync("suppliers/", request);
        if (!response.IsSuccessStatusCode)
            throw new SuppliersApiException(await ReadErrorCodeAsync(response));

        return await response.Content.ReadFromJsonAsync<SupplierDetailItem>()
            ?? throw new SuppliersApiException("invalid_supplier_response");
    }

    public async Task<SupplierDetailItem> UpdateAsync(long supplierId, SupplierSaveRequest request)
    {
        // The update uses PUT on the supplier's own path, while creation POSTs to the collection
        // path.
        using var response = await _http.PutAsJsonAsync($"suppliers/{supplierId}", request);
        if (!response.IsSuccessStatusCode)
            throw new SuppliersApiException(await ReadErrorCodeAsync(response));

        return await response.Content.ReadFromJsonAsync<SupplierDetailItem>()
            ?? throw new SuppliersApiException("invalid_supplier_response");
    }

    public async Task<SupplierDetailItem> GetDetailAsync(
        long supplierId,
        CancellationToken cancellationToken = default)
    {
        // Only this call and the paged reads accept a cancellation token; the other calls here
        // rely on the client timeout.
        using var response = await _http.GetAsync($"suppliers/{supplierId}", cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new SuppliersApiException(await ReadErrorCodeAsync(response));
        return await response.Content.ReadFromJsonAsync<SupplierDetailItem>(cancellationToken)
            ?? throw new SuppliersApiException("invalid_supplier_response");
    }

    public async Task<SupplierOverviewResponse> GetOverviewAsync(long supplierId)
    {
        using var response = await _http.GetAsync($"suppliers/{supplierId}/overview");
        if (!response.IsSuccessStatusCode)
            throw new SuppliersApiException(await ReadErrorCodeAsync(response));

        return await response.Content.ReadFromJsonAsync<SupplierOverviewResponse>()
            ?? throw new SuppliersApiException("invalid_supplier_response");
    }

    public async Task<IReadOnlyCollection<SupplierLedgerItem>> GetLedgerAsync(long supplierId)
    {
        using var response = await _http.GetAsync($"suppliers/{supplierId}/ledger");
        if (!response.IsSuccessStatusCode)
            throw new SuppliersApiException(await ReadErrorCodeAsync(response));

        var items = await response.Content.ReadFromJsonAsync<IReadOnlyCollection<SupplierLedgerItem>>();
        return items ?? Array.Empty<SupplierLedgerItem>();
    }

    public Task<Lists.ReadPage<SupplierSituationItem>> GetSituationPageAsync(
        long id,
        Lists.GridReadQuery query,
        CancellationToken cancellationToken = default)
        => Lists.GridReadClient.ReadAsync<SupplierSituationItem>(
            _http,
            $"suppliers/{id.ToString(CultureInfo.InvariantCulture)}/situation/page",
            query,
            cancellationToken);

    public async Task<SupplierSituationResponse> GetSituationAsync(
        long supplierId,
        bool includeItems = true)
    {
        using var response = await _http.GetAsync(
            $"suppliers/{supplierId}/situation{(includeItems ? "" : "?includeItems=false")}");
        if (!response.IsSuccessStatusCode)
            throw new SuppliersApiException(await ReadErrorCodeAsync(response));
        return await response.Content.ReadFromJsonAsync<SupplierSituationResponse>()
            ?? throw new SuppliersApiException("invalid_supplier_response");
    }

    /// <summary>
    /// An empty body or a JSON body without "error" yields the status name. A JSON null "error"
    /// also falls back to the status name.
    /// </summary>
    private static async Task<string> ReadErrorCodeAsync(HttpResponseMessage response)
    {
        var raw = await response.Content.ReadAsStringAsync();
        if (string.IsNullOrWhiteSpace(raw))
            return NormalizeStatusCode(response.StatusCode);

        try
        {
            using var document = JsonDocument.Parse(raw);
            return document.RootElement.TryGetProperty("error", out var error)
                ? error.GetString() ?? NormalizeStatusCode(response.StatusCode)
                : NormalizeStatusCode(response.StatusCode);
        }
        catch (JsonException) when (raw.Contains(
            "INSERT has more target columns than expressions",
            StringComparison.OrdinalIgnoreCase))
        {
            return "supplier_api_schema_mismatch";
        }
        catch (JsonException)
        {
            return NormalizeStatusCode(response.StatusCode);
        }
    }

    /// <summary>
    /// Produces the enum name of the status, so 404 gives "NotFound" and 401 gives "Unauthorized".
    /// </summary>
    private static string NormalizeStatusCode(HttpStatusCode statusCode)
        => statusCode switch
        {
            HttpStatusCode.Unauthorized => "Unauthorized",
            HttpStatusCode.Forbidden => "Forbidden",
            _ => statusCode.ToString(),
        };
}
