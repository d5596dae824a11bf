/*
 * Calls a remote API's document endpoints to download a document's PDF, upload an archived PDF,
 * and read print profile and print payload data as JSON. Each instance owns one HttpClient whose
 * base address, 30-second timeout and bearer token are fixed in the constructor. The read methods
 * throw DocumentPdfApiException on a failed response, using the body's JSON "error" value or else
 * a status-code name. The upload method reports failure as false instead.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace GarviLio.Pro.Core.Documents;

public sealed class DocumentPdfApiClient
{
    private readonly HttpClient _http;

    public DocumentPdfApiClient(string baseUrl, string accessToken)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(30)
        };
        Runtime.ApiClientHeaders.Apply(_http);
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
    }

    public async Task<DocumentPdfDownload> GetPdfAsync(long documentId, bool archive = true)
    {
        // bool.ToString gives "True" or "False", so it is lowercased to send archive=true or
        // archive=false.
        using var response = await _http.GetAsync($"documents/{documentId}/pdf?archive={archive.ToString().ToLowerInvariant()}");
        if (response.IsSuccessStatusCode)
        {
            // The file name comes from the encoded filename* first, then the plain filename with
            // quotes stripped, and otherwise falls back to a built name, so document 42 yields
            // "document-42.pdf".
            var fileName = response.Content.Headers.ContentDisposition?.FileNameStar
                    ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"')
                    ?? $"document-{documentId}.pdf";
            var content = await response.Content.ReadAsByteArrayAsync();
            return new DocumentPdfDownload(fileName, content);
        }
        throw new DocumentPdfApiException(TryReadErrorCode(await response.Content.ReadAsStringAsync()) ?? NormalizeStatusCode(response.StatusCode));
    }

    public async Task<bool> UploadArchiveAsync(long documentId, byte[] pdfBytes)
    {
        using var content = new ByteArrayContent(pdfBytes);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
        using var response = await _http.PutAsync($"documents/{documentId}/archive", content);
        // Non-success statuses give false rather than an exception. Network errors and timeouts
        // still propagate.
        return response.IsSuccessStatusCode;
    }

    public async Task<DocumentPrintProfile?> GetPrintProfileAsync(long documentId)
    {
        using var response = await _http.GetAsync($"documents/{documentId}/print-profile");
        if (response.IsSuccessStatusCode)
            return await response.Content.ReadFromJsonAsync<DocumentPrintProfile>();
        throw new DocumentPdfApiException(TryReadErrorCode(await response.Content.ReadAsStringAsync()) ?? NormalizeStatusCode(response.StatusCode));
    }

    public async Task<DocumentPrintPayload?> GetPrintPayloadAsync(long documentId)
    {
        using var response = await _http.GetAsync($"documents/{documentId}/print-payload");
        if (response.IsSuccessStatusCode)
            return await response.Content.ReadFromJsonAsync<DocumentPrintPayload>();
        throw new DocumentPdfApiException(TryReadErrorCode(await response.Content.ReadAsStringAsync()) ?? NormalizeStatusCode(response.StatusCode));
    }

    /// <summary>
    /// Returns null for a blank body, for a body that fails to parse as JSON, or for JSON with no
    /// top-level "error" property.
    /// </summary>
    private static string? TryReadErrorCode(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;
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
    /// Falls back to the enum member name, so 404 gives "NotFound". A status with no named member
    /// gives its number as text.
    /// </summary>
    private static string NormalizeStatusCode(HttpStatusCode statusCode) => statusCode switch
    {
        HttpStatusCode.Unauthorized => "Unauthorized",
        HttpStatusCode.Forbidden => "Forbidden",
        _ => statusCode.ToString()
    };
}
