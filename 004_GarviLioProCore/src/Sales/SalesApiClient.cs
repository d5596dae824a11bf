/*
 * Wraps the sales HTTP endpoints (posting sales, issuing and listing proformas, converting
 * proformas, searching, reading, correcting and cancelling documents) behind one
 * bearer-authenticated HttpClient. Each call builds a relative path, sends it, and deserializes
 * the JSON body on success. Failures mostly become a SalesApiException whose code comes from
 * TryReadErrorCode, falling back to NormalizeStatusCode. Proforma issue and conversion instead
 * throw HttpRequestException on a 5xx, marking the outcome as unknown. The paged listings hand
 * request and parsing to GridReadClient.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Proformas;
using GarviLio.Pro.Core.Runtime;

namespace GarviLio.Pro.Core.Sales;

public sealed class SalesApiException(string code) : Exception(code), IApiFailure
{
    public string Code { get; } = code;
}

public sealed class SalesApiClient
{
    private readonly HttpClient _http;
    public SalesApiClient(string baseUrl, string accessToken)
    {
        _http = new() { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(10) };
        ApiClientHeaders.Apply(_http);
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
    }
    public async Task<SalesPostResult> PostAsync(SalesOrderCreateRequest request)
    {
        // A request with a proforma id goes to that proforma's convert endpoint, so id 42 posts to
        // "sales/proformas/42/convert". Without one it creates a plain sale.
        var path = request.ProformaSourceDocumentId is long proformaId
            ? $"sales/proformas/{proformaId.ToString(CultureInfo.InvariantCulture)}/convert"
            : "sales/";
        using var response = await _http.PostAsJsonAsync(path, request);
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<SalesPostResult>();
        }
        // A server error during a conversion is thrown as
        // HttpRequestException("proforma_conversion_result_unknown"), not as a SalesApiException
        // with a server code, because the server may or may not have converted it.
        if (request.ProformaSourceDocumentId.HasValue && (int)response.StatusCode >= 500)
        {
            throw new HttpRequestException("proforma_conversion_result_unknown");
        }
        // The code is the body's "error" value when present; otherwise it is the status name, so a
        // 404 with an empty body yields "NotFound".
        throw new SalesApiException(TryReadErrorCode(await response.Content.ReadAsStringAsync()) ?? NormalizeStatusCode(response.StatusCode));
    }
    public async Task<ProformaSummary> IssueProformaAsync(ProformaIssueRequest request)
    {
        using var response = await _http.PostAsJsonAsync("sales/proformas/", request);
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<ProformaSummary>() ?? throw new HttpRequestException("empty_proforma_response");
        }
        // The same 5xx rule as conversion applies: whether the proforma was issued is unknown.
        if ((int)response.StatusCode >= 500)
        {
            throw new HttpRequestException("proforma_result_unknown");
        }
        throw new SalesApiException(TryReadErrorCode(await response.Content.ReadAsStringAsync()) ?? NormalizeStatusCode(response.StatusCode));
    }
    public async Task<IReadOnlyList<ProformaSummary>> ListProformasAsync(long? beforeId = null)
    {
        // Pages hold 50 proformas, and beforeId asks for the page that precedes that id.
        using var response = await _http.GetAsync(
            "sales/proformas/?limit=50" + (beforeId.HasValue ? "&beforeId=" + beforeId.Value.ToString(CultureInfo.InvariantCulture) : ""));
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<ProformaSummary[]>() ?? [];
        }
        throw new SalesApiException(TryReadErrorCode(await response.Content.ReadAsStringAsync()) ?? NormalizeStatusCode(response.StatusCode));
    }
    public Task<ReadPage<ProformaSummary>> ListProformasPageAsync(GridReadQuery query, CancellationToken ct = default)
        => GridReadClient.ReadAsync<ProformaSummary>(_http, "sales/proformas/page", query, ct);
    public async Task<ProformaConversionDraft> PrepareProformaConversionAsync(long id)
    {
        using var response = await _http.GetAsync($"sales/proformas/{id}/conversion");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<ProformaConversionDraft>() ?? throw new HttpRequestException("empty_proforma_response");
        }
        throw new SalesApiException(TryReadErrorCode(await response.Content.ReadAsStringAsync()) ?? NormalizeStatusCode(response.StatusCode));
    }
    public Task<ReadPage<SalesDocumentListItem>> SearchDocumentsPageAsync(string? search, string? type, DateTimeOffset? from, DateTimeOffset? to, string scope, GridReadQuery query, CancellationToken cancellationToken = default)
    {
        // Search, type and scope are always sent, even as empty values, and search is trimmed
        // first. Dates use round-trip "O" format and are escaped, so an offset such as "+02:00"
        // survives in the query.
        var path = "sales/documents/page?search=" + Uri.EscapeDataString(search?.Trim() ?? "")
            + "&type=" + Uri.EscapeDataString(type ?? "")
            + "&scope=" + Uri.EscapeDataString(scope)
            + (from is null ? "" : "&from=" + Uri.EscapeDataString(from.Value.ToString("O")))
            + (to is null ? "" : "&to=" + Uri.EscapeDataString(to.Value.ToString("O")));
        // GridReadClient adds the grid query and reads the page. The callback turns any
        // non-success response it receives into a SalesApiException.
        return GridReadClient.ReadAsync<SalesDocumentListItem>(_http, path, query, async response =>
        {
            if (!response.IsSuccessStatusCode)
            {
                throw new SalesApiException(TryReadErrorCode(await response.Content.ReadAsStringAsync()) ?? NormalizeStatusCode(response.StatusCode));
            }
        }, cancellationToken);
    }
    public async Task<IReadOnlyCollection<SalesDocumentListItem>> SearchDocumentsAsync(string? search, string? type, DateTimeOffset? from = null, DateTimeOffset? to = null, int limit = 100)
    {
        // Unlike the paged search, each filter is added only when set, and limit defaults to 100.
        var path = $"sales/documents?limit={limit}";
        if (!string.IsNullOrWhiteSpace(search))
        {
            path += "&search=" + Uri.EscapeDataString(search.Trim());
        }
        if (!string.IsNullOrWhiteSpace(type))
        {
            path += "&type=" + Uri.EscapeDataString(type.Trim());
        }
        if (from is not null)
        {
            path += "&from=" + Uri.EscapeDataString(from.Value.ToString("O"));
        }
        if (to is not null)
        {
            path += "&to=" + Uri.EscapeDataString(to.Value.ToString("O"));
        }
        using var response = await _http.GetAsync(path);
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<IReadOnlyCollection<SalesDocumentListItem>>() ?? [];
        }
        throw new SalesApiException(TryReadErrorCode(await response.Content.ReadAsStringAsync()) ?? NormalizeStatusCode(response.StatusCode));
    }
    public async Task<SalesDocumentDetail> GetDocumentAsync(long documentId)
    {
        using var response = await _http.GetAsync($"sales/documents/{documentId}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<SalesDocumentDetail>()!;
        }
        throw new SalesApiException(TryReadErrorCode(await response.Content.ReadAsStringAsync()) ?? NormalizeStatusCode(response.StatusCode));
    }
    public async Task<SalesDocumentCorrectionResult> CorrectDocumentAsync(long documentId, SalesDocumentCorrectionRequest request)
    {
        using var response = await _http.PostAsJsonAsync($"sales/documents/{documentId}/correct", request);
        if (response.IsSuccessStatusCode)
        {
            return (await response.Content.ReadFromJsonAsync<SalesDocumentCorrectionResult>())!;
        }
        throw new SalesApiException(TryReadErrorCode(await response.Content.ReadAsStringAsync()) ?? NormalizeStatusCode(response.StatusCode));
    }
    public async Task<SalesDocumentCancellationResult> CancelDocumentAsync(long documentId)
    {
        using var response = await _http.PostAsync($"sales/documents/{documentId}/cancel", null);
        if (response.IsSuccessStatusCode)
        {
            return (await response.Content.ReadFromJsonAsync<SalesDocumentCancellationResult>())!;
        }
        throw new SalesApiException(TryReadErrorCode(await response.Content.ReadAsStringAsync()) ?? NormalizeStatusCode(response.StatusCode));
    }
    /// <summary>
    /// Returns null for a blank body, a body that is not JSON, or JSON without an "error" property.
    /// Callers then fall back to the status name.
    /// </summary>
    private static string? TryReadErrorCode(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.TryGetProperty("error", out var value) ? value.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Any other status uses its enum name, and a code without one uses its number, for example
    /// "499".
    /// </summary>
    private static string NormalizeStatusCode(HttpStatusCode statusCode)
        => statusCode switch
        {
            HttpStatusCode.Unauthorized => "Unauthorized",
            HttpStatusCode.Forbidden => "Forbidden",
            _ => statusCode.ToString(),
        };
}
