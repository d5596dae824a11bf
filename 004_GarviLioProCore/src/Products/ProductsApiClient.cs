/*
 * Wraps an authenticated HTTP client for a products REST API: searching and paging lists,
 * resolving barcodes and scan codes, reading, creating, updating and activating products,
 * generating barcodes, and fetching label PDFs and print data. Every response passes through
 * EnsureSuccessAsync, which turns a non-success status into a ProductsApiException. That exception
 * carries either the JSON body's error field or a status name. Only the barcode and scan lookups
 * treat 404 as absence and return null; the other methods throw on it.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Runtime;

namespace GarviLio.Pro.Core.Products;

public sealed class ProductsApiClient
{
    private readonly HttpClient _http;

    public ProductsApiClient(string baseUrl, string accessToken)
    {
        // The base address always ends in exactly one slash, so relative paths such as "products/"
        // are appended to it rather than replacing its last segment. Shared headers are applied
        // first, then the bearer token.
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(10)
        };
        ApiClientHeaders.Apply(_http);
        _http.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
    }

    public Task<ReadPage<ProductListItem>> SearchPageAsync(
        string? search,
        bool includeInactive,
        GridReadQuery query,
        CancellationToken cancellationToken = default)
    {
        // Unlike SearchAsync, this always sends both parameters, and a null search becomes empty.
        // For example, "  tea " with includeInactive false gives
        // products/page?includeInactive=false&search=tea.
        var path = "products/page?includeInactive=" + (includeInactive ? "true" : "false")
                   + "&search=" + Uri.EscapeDataString(search?.Trim() ?? "");
        // GridReadClient is given EnsureSuccessAsync, so paged reads report failures the same way
        // as every other call here.
        return GridReadClient.ReadAsync<ProductListItem>(
            _http,
            path,
            query,
            EnsureSuccessAsync,
            cancellationToken);
    }

    public async Task<IReadOnlyCollection<ProductListItem>> SearchAsync(string? search, bool includeInactive)
    {
        var q = new List<string>();
        if (!string.IsNullOrWhiteSpace(search))
        {
            q.Add("search=" + Uri.EscapeDataString(search.Trim()));
        }

        if (includeInactive)
        {
            q.Add("includeInactive=true");
        }

        // Each parameter is added only when meaningful, and with neither the bare collection path
        // is requested. For example, search "abc" plus includeInactive gives
        // products/?search=abc&includeInactive=true.
        var path = q.Count == 0 ? "products/" : "products/?" + string.Join("&", q);
        using var response = await _http.GetAsync(path);
        await EnsureSuccessAsync(response);
        var list = await response.Content.ReadFromJsonAsync<IReadOnlyCollection<ProductListItem>>();
        // A JSON null body becomes an empty array, so callers get a collection rather than null.
        return list ?? Array.Empty<ProductListItem>();
    }

    /// <summary>Exact barcode lookup for scanners.</summary>
    public async Task<ProductListItem?> FindByBarcodeAsync(string barcode, bool includeInactive)
    {
        if (string.IsNullOrWhiteSpace(barcode))
        {
            return null;
        }

        var path = "products/barcode?value=" + Uri.EscapeDataString(barcode.Trim());
        if (includeInactive)
        {
            path += "&includeInactive=true";
        }

        using var response = await _http.GetAsync(path);
        // A 404 means no product has this barcode and is returned as null. Any other failure
        // throws through EnsureSuccessAsync.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<ProductListItem>();
    }

    public async Task<ProductScanMatch?> ResolveScanAsync(string code, bool includeInactive, bool forSale = false)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        var path = "products/scan?value=" + Uri.EscapeDataString(code.Trim());
        if (includeInactive)
        {
            path += "&includeInactive=true";
        }

        // This follows the same rules as FindByBarcodeAsync: blank input and 404 both give null.
        // forSale is sent only when true and otherwise omitted.
        if (forSale)
        {
            path += "&forSale=true";
        }

        using var response = await _http.GetAsync(path);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<ProductScanMatch>();
    }

    public async Task<ProductDetailItem?> GetAsync(long id)
    {
        // There is no 404 check here, so a missing id throws ProductsApiException instead of
        // returning null.
        using var response = await _http.GetAsync($"products/{id}");
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<ProductDetailItem>();
    }

    public async Task<ProductDetailItem> CreateAsync(ProductSaveRequest request)
    {
        using var response = await _http.PostAsJsonAsync("products/", request);
        await EnsureSuccessAsync(response);
        // A successful response whose body deserializes to null is treated as an error rather than
        // returned.
        return await response.Content.ReadFromJsonAsync<ProductDetailItem>()
               ?? throw new HttpRequestException("empty_product_response");
    }

    public Task UpdateAsync(long id, ProductSaveRequest request)
        => SendAsync(HttpMethod.Put, $"products/{id}", request);

    public async Task SetActiveAsync(long id, bool isActive)
    {
        // bool.ToString gives "True" or "False", so it is lowercased to send true or false. The
        // PATCH carries no body.
        using var response = await _http.PatchAsync(
            $"products/{id}/active?isActive={isActive.ToString(CultureInfo.InvariantCulture).ToLowerInvariant()}",
            null);
        await EnsureSuccessAsync(response);
    }

    public async Task<ProductBarcodeGenerationResult> GenerateBarcodesAsync(int count, string format)
    {
        using var response = await _http.PostAsJsonAsync(
            "products/barcodes/generate",
            new ProductBarcodeGenerationRequest(count, format));
        await EnsureSuccessAsync(response);
        var body = await response.Content.ReadFromJsonAsync<ProductBarcodeGenerationResult>();
        return body!;
    }

    public async Task<ProductLabelDownload> GetLabelPdfAsync(long id, int? copies = null)
    {
        // copies is added only when given, formatted with the invariant culture.
        var path = copies is null
            ? $"products/{id}/label/pdf"
            : $"products/{id}/label/pdf?copies={copies.Value.ToString(CultureInfo.InvariantCulture)}";
        using var response = await _http.GetAsync(path);
        await EnsureSuccessAsync(response);
        // The file name prefers the encoded filename* value, then the plain filename with
        // surrounding quotes trimmed, then label-{id}.pdf.
        var fileName = response.Content.Headers.ContentDisposition?.FileNameStar
            ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"')
            ?? $"label-{id}.pdf";
        var bytes = await response.Content.ReadAsByteArrayAsync();
        return new ProductLabelDownload(fileName, bytes);
    }

    public async Task<ProductLabelPrintSettings?> GetLabelPrintSettingsAsync()
    {
        using var response = await _http.GetAsync("products/label-print-settings");
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<ProductLabelPrintSettings>();
    }

    public async Task<ProductLabelPrintPayload?> GetLabelPrintPayloadAsync(long id)
    {
        using var response = await _http.GetAsync($"products/{id}/label/print-payload");
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<ProductLabelPrintPayload>();
    }

    private async Task SendAsync<T>(HttpMethod method, string path, T body)
    {
        using var request = new HttpRequestMessage(method, path)
        {
            Content = JsonContent.Create(body)
        };
        using var response = await _http.SendAsync(request);
        await EnsureSuccessAsync(response);
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await response.Content.ReadAsStringAsync();
        // The body is read only on failure. A JSON error field wins over the status name, so an
        // empty 403 body gives "Forbidden".
        throw new ProductsApiException(TryReadErrorCode(body) ?? NormalizeStatusCode(response.StatusCode));
    }

    private static string? TryReadErrorCode(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            // An error property holding JSON null also yields null, which falls back to the status
            // name.
            return doc.RootElement.TryGetProperty("error", out var err) ? err.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Status enum names serve as codes, for example 404 becomes "NotFound" and 401 becomes
    /// "Unauthorized".
    /// </summary>
    private static string NormalizeStatusCode(HttpStatusCode statusCode) =>
        statusCode switch
        {
            HttpStatusCode.Unauthorized => "Unauthorized",
            HttpStatusCode.Forbidden => "Forbidden",
            _ => statusCode.ToString()
        };
}
