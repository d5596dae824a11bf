/*
 * Wraps the purchases HTTP endpoints in typed async calls over one preconfigured HttpClient that
 * carries a bearer token. Every method sends its request and deserializes the JSON body on
 * success. On failure it reads the body for an "error" field, falls back to the HTTP status name,
 * and throws PurchasesApiException with that code. TryReadErrorCode and NormalizeStatusCode form
 * this shared failure path, and the paged search hands the same check to GridReadClient as a
 * callback.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using GarviLio.Pro.Core.Documents;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Runtime;

namespace GarviLio.Pro.Core.Purchases;

/// <summary>
/// Carries the failure code both as Code and as the exception message, so callers can branch on it
/// without parsing text.
/// </summary>
public sealed class PurchasesApiException : Exception, IApiFailure
{
    public PurchasesApiException(string code) : base(code) => Code = code;

    public string Code { get; }
}

public sealed class PurchasesApiClient
{
    private readonly HttpClient _http;

    public PurchasesApiClient(string baseUrl, string accessToken)
    {
        // Trimming and then re-adding one slash makes the base end in exactly one '/', so relative
        // paths like purchases/receive are appended to it; without this, a base ending in /api
        // would have that last segment replaced.
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(10)
        };
        ApiClientHeaders.Apply(_http);
        // The token is fixed for the life of this client, since nothing else sets it; a new token
        // needs a new instance.
        _http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", accessToken);
    }

    public async Task<PurchaseReceiveResult> ReceiveAsync(PurchaseOrderCreateRequest request)
    {
        using var response = await _http.PostAsJsonAsync("purchases/receive", request);
        if (response.IsSuccessStatusCode)
        {
            var result =
                await response.Content.ReadFromJsonAsync<PurchaseReceiveResult>();
            return result;
        }

        var body = await response.Content.ReadAsStringAsync();
        // The server's own code wins; only a blank body, a body that is not JSON, or a missing or
        // null "error" field lets the status name stand in, so a bare 404 gives "NotFound".
        var error = TryReadErrorCode(body) ?? NormalizeStatusCode(response.StatusCode);
        throw new PurchasesApiException(error);
    }

    public Task<ReadPage<PurchaseDocumentListItem>> SearchDocumentsPageAsync(
        string? search,
        string? type,
        DateTimeOffset? from,
        DateTimeOffset? to,
        string scope,
        GridReadQuery query,
        CancellationToken cancellationToken = default)
    {
        // Unlike SearchDocumentsAsync, search, type and scope are always sent, blank ones as empty
        // values, and only search is trimmed; dates use the round-trip "O" format and are escaped
        // so the '+' of an offset is not read as a space.
        var path = "purchases/documents/page?search=" + Uri.EscapeDataString(search?.Trim() ?? "")
            + "&type=" + Uri.EscapeDataString(type ?? "")
            + "&scope=" + Uri.EscapeDataString(scope)
            + (from.HasValue ? "&from=" + Uri.EscapeDataString(from.Value.ToString("O")) : "")
            + (to.HasValue ? "&to=" + Uri.EscapeDataString(to.Value.ToString("O")) : "");
        return GridReadClient.ReadAsync<PurchaseDocumentListItem>(
            _http,
            path,
            query,
            async response =>
            {
                // Given to GridReadClient as a response check; it turns a non-success reply into
                // the same PurchasesApiException the other methods throw.
                if (!response.IsSuccessStatusCode)
                {
                    var body = await response.Content.ReadAsStringAsync();
                    throw new PurchasesApiException(
                        TryReadErrorCode(body) ?? NormalizeStatusCode(response.StatusCode));
                }
            },
            cancellationToken);
    }

    public async Task<IReadOnlyCollection<PurchaseDocumentListItem>> SearchDocumentsAsync(
        string? search,
        string? type,
        DateTimeOffset? from = null,
        DateTimeOffset? to = null,
        int limit = 100)
    {
        // Optional filters are appended only when present; for example, search "  bolt " with no
        // type gives purchases/documents?limit=100&search=bolt.
        var path = $"purchases/documents?limit={limit}";
        if (!string.IsNullOrWhiteSpace(search))
        {
            path += "&search=" + Uri.EscapeDataString(search.Trim());
        }

        if (!string.IsNullOrWhiteSpace(type))
        {
            path += "&type=" + Uri.EscapeDataString(type.Trim());
        }

        if (from.HasValue)
        {
            path += "&from=" + Uri.EscapeDataString(from.Value.ToString("O"));
        }

        if (to.HasValue)
        {
            path += "&to=" + Uri.EscapeDataString(to.Value.ToString("O"));
        }

        using var response = await _http.GetAsync(path);
        if (response.IsSuccessStatusCode)
        {
            var documents =
                await response.Content.ReadFromJsonAsync<IReadOnlyCollection<PurchaseDocumentListItem>>();
            // A JSON null body yields an empty collection instead of null.
            return documents ?? Array.Empty<PurchaseDocumentListItem>();
        }

        var body = await response.Content.ReadAsStringAsync();
        var error = TryReadErrorCode(body) ?? NormalizeStatusCode(response.StatusCode);
        throw new PurchasesApiException(error);
    }

    public async Task<PurchaseDocumentDetail> GetDocumentAsync(long documentId)
    {
        using var response = await _http.GetAsync($"purchases/documents/{documentId}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<PurchaseDocumentDetail>();
        }

        var body = await response.Content.ReadAsStringAsync();
        var error = TryReadErrorCode(body) ?? NormalizeStatusCode(response.StatusCode);
        throw new PurchasesApiException(error);
    }

    public async Task<DocumentPrintPayload> GetCreditNotePreviewAsync(long documentId)
    {
        using var response = await _http.GetAsync($"purchases/credit-notes/{documentId}/preview");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<DocumentPrintPayload>();
        }

        var body = await response.Content.ReadAsStringAsync();
        var error = TryReadErrorCode(body) ?? NormalizeStatusCode(response.StatusCode);
        throw new PurchasesApiException(error);
    }

    public async Task<PurchaseDocumentCorrectionResult> CorrectDocumentAsync(
        long documentId,
        PurchaseDocumentCorrectionRequest request)
    {
        using var response = await _http.PostAsJsonAsync(
            $"purchases/documents/{documentId}/correct", request);
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<PurchaseDocumentCorrectionResult>();
        }

        var body = await response.Content.ReadAsStringAsync();
        var error = TryReadErrorCode(body) ?? NormalizeStatusCode(response.StatusCode);
        throw new PurchasesApiException(error);
    }

    public async Task<PurchaseDocumentCancellationResult> CancelDocumentAsync(long documentId)
    {
        // Cancel takes no request body, so null content is posted.
        using var response = await _http.PostAsync($"purchases/documents/{documentId}/cancel", null);
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<PurchaseDocumentCancellationResult>();
        }

        var body = await response.Content.ReadAsStringAsync();
        var error = TryReadErrorCode(body) ?? NormalizeStatusCode(response.StatusCode);
        throw new PurchasesApiException(error);
    }

    private static string? TryReadErrorCode(string? body)
    {
        // Returns null rather than throwing for blank or non-JSON bodies, so the caller can fall
        // back to the status code.
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.TryGetProperty("error", out var error)
                ? error.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Codes without their own arm use the enum name, so 409 becomes "Conflict"; a code outside the
    /// enum gives its number as text.
    /// </summary>
    private static string NormalizeStatusCode(System.Net.HttpStatusCode statusCode) => statusCode switch
    {
        System.Net.HttpStatusCode.Unauthorized => "Unauthorized",
        System.Net.HttpStatusCode.Forbidden => "Forbidden",
        _ => statusCode.ToString()
    };
}
