/*
 * Holds the HttpClient that every inventory call in the partial class shares, and the helpers
 * those calls depend on. The constructor fixes the base address, the timeout and the bearer token.
 * BuildQuery turns optional key/value pairs into an escaped query string. EnsureSuccessAsync turns
 * any non-success response into an InventoryApiException, whose code comes from the body's "error"
 * property or, failing that, from the status code. Two paged reads go through GridReadClient.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Runtime;

namespace GarviLio.Pro.Core.Inventory;

public sealed partial class InventoryApiClient
{
    private readonly HttpClient _http;

    public InventoryApiClient(string baseUrl, string accessToken)
    {
        // Trimming trailing slashes and then adding one makes the base end in exactly one slash,
        // so relative paths such as "inventory/count" extend the base path instead of replacing
        // its last segment. The 10-second timeout applies to every request.
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(10)
        };
        ApiClientHeaders.Apply(_http);
        // The bearer token is set once here and sent on every request made through this instance.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
    }

    /// <summary>
    /// A scope is created only when excludedIds holds at least one id; null and empty lists both
    /// pass null.
    /// </summary>
    public Task<ReadPage<SerialUnitListItem>> SearchAvailableSerialsPageAsync(
        long productId,
        string? search,
        GridReadQuery query,
        CancellationToken ct = default,
        IReadOnlyList<long>? excludedIds = null)
        => GridReadClient.ReadAsync<SerialUnitListItem>(
            _http,
            "inventory/serial-units/available/page" + BuildQuery(
                ("productId", productId.ToString(CultureInfo.InvariantCulture)),
                ("search", search)),
            query,
            EnsureSuccessAsync,
            ct,
            excludedIds is { Count: > 0 } ? new AvailableSerialReadScope(excludedIds) : null);

    public Task<ReadPage<T>> ReadGridAsync<T>(
        string resource,
        GridReadQuery query,
        string? search = null,
        string? searchMode = null,
        string? status = null,
        DateOnly? from = null,
        DateOnly? to = null,
        string? movementType = null,
        CancellationToken cancellationToken = default,
        long? productId = null)
    {
        // Only these seven resource names are accepted, so a value such as "count" throws
        // ArgumentException before any request is sent.
        if (resource is not ("stock" or "shortages" or "valuation" or "movements"
            or "lots" or "losses" or "serial-units"))
            throw new ArgumentException("grid_resource_invalid", nameof(resource));
        var path = $"inventory/{resource}/page" + BuildQuery(
            ("search", search),
            ("searchMode", searchMode),
            ("status", status),
            ("from", from?.ToString("yyyy-MM-dd")),
            ("to", to?.ToString("yyyy-MM-dd")),
            ("movementType", movementType),
            ("productId", productId?.ToString(CultureInfo.InvariantCulture)));
        return GridReadClient.ReadAsync<T>(
            _http,
            path,
            query,
            EnsureSuccessAsync,
            cancellationToken);
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
            return;

        // The body is read only on failure, so it can be searched for an error code.
        var body = await response.Content.ReadAsStringAsync();
        throw new InventoryApiException(TryReadErrorCode(body) ?? NormalizeStatusCode(response.StatusCode));
    }

    /// <summary>
    /// Returns null for a blank body, a body that is not JSON, or JSON with no "error" property,
    /// which makes the caller fall back to the status name.
    /// </summary>
    private static string? TryReadErrorCode(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;

        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.TryGetProperty("error", out var error) ? error.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Other statuses use the enum name, so 404 becomes "NotFound", and a code with no enum name
    /// such as 499 becomes "499".
    /// </summary>
    private static string NormalizeStatusCode(HttpStatusCode statusCode)
        => statusCode switch
        {
            HttpStatusCode.Unauthorized => "Unauthorized",
            HttpStatusCode.Forbidden => "Forbidden",
            _ => statusCode.ToString()
        };

    /// <summary>
    /// Null or whitespace values are dropped, and the rest are trimmed and escaped. For example,
    /// ("search", " ab c ") and ("status", null) give "?search=ab%20c", and all-empty input gives
    /// "".
    /// </summary>
    private static string BuildQuery(params (string Key, string? Value)[] values)
    {
        var parts = values
            .Where(x => !string.IsNullOrWhiteSpace(x.Value))
            .Select(x => Uri.EscapeDataString(x.Key) + "=" + Uri.EscapeDataString(x.Value!.Trim()))
            .ToArray();
        return parts.Length == 0 ? "" : "?" + string.Join("&", parts);
    }
}

/// <summary>
/// Code holds the same string as the exception message.
/// </summary>
public sealed class InventoryApiException(string code) : Exception(code), IApiFailure
{
    public string Code { get; } = code;
}
