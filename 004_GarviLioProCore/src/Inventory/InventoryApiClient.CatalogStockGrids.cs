/*
 * Wraps the inventory HTTP endpoints for lots, stock, shortages, valuation, movements, losses,
 * serial units and count sessions. Each list search builds its query string, sends a GET with the
 * shared client and passes the response to EnsureSuccessAsync before deserializing the JSON. A
 * null list body becomes an empty array, while a null single object throws InventoryApiException
 * with the code Inventory.LoadFailed. The paged methods hand the client, a relative path, the grid
 * query and the same status check to GridReadClient.ReadAsync. Count-session calls that change a
 * session return the session detail from the response body.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Runtime;

namespace GarviLio.Pro.Core.Inventory;

public sealed partial class InventoryApiClient
{
    /// <summary>
    /// Paged count-session reads delegate to GridReadClient.ReadAsync with the shared client and
    /// EnsureSuccessAsync, so any non-success response surfaces as InventoryApiException.
    /// </summary>
    public Task<ReadPage<CountSessionListItem>> ListCountSessionsPageAsync(
        GridReadQuery query,
        CancellationToken ct = default)
        => GridReadClient.ReadAsync<CountSessionListItem>(_http, "inventory/count/page", query, EnsureSuccessAsync, ct);

    /// <summary>
    /// The session id is placed in the path rather than the query, so each session's lines have
    /// their own resource path.
    /// </summary>
    public Task<ReadPage<CountLineItem>> GetCountLinesPageAsync(
        long id,
        GridReadQuery query,
        CancellationToken ct = default)
        => GridReadClient.ReadAsync<CountLineItem>(_http, $"inventory/count/{id}/lines/page", query, EnsureSuccessAsync, ct);

    public Task<ReadPage<CountSerialItem>> GetCountSerialsPageAsync(
        long id,
        GridReadQuery query,
        CancellationToken ct = default)
        => GridReadClient.ReadAsync<CountSerialItem>(_http, $"inventory/count/{id}/serials/page", query, EnsureSuccessAsync, ct);


    /// <summary>
    /// BuildQuery drops null or whitespace filters, so calling with only a search produces
    /// "inventory/lots?search=...", and calling with nothing produces plain "inventory/lots".
    /// </summary>
    public async Task<IReadOnlyCollection<InventoryLotListItem>> SearchLotsAsync(
        string? search,
        string? searchMode = null,
        string? status = null)
    {
        var path = "inventory/lots" + BuildQuery(
            ("search", search),
            ("searchMode", searchMode),
            ("status", status));
        using var response = await _http.GetAsync(path);
        // The status is checked before the body is read, so a failed call throws with the server's
        // error code instead of trying to parse an error payload as a list.
        await EnsureSuccessAsync(response);
        // A JSON null body yields an empty array rather than null, so callers can enumerate the
        // result without a null check.
        return await response.Content.ReadFromJsonAsync<IReadOnlyCollection<InventoryLotListItem>>()
               ?? Array.Empty<InventoryLotListItem>();
    }

    /// <summary>
    /// Uses the same query building, status check and empty-array fallback as SearchLotsAsync,
    /// against the stock resource.
    /// </summary>
    public async Task<IReadOnlyCollection<InventoryProductStockItem>> SearchProductStockAsync(
        string? search,
        string? searchMode = null,
        string? status = null)
    {
        var path = "inventory/stock" + BuildQuery(
            ("search", search),
            ("searchMode", searchMode),
            ("status", status));
        using var response = await _http.GetAsync(path);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<IReadOnlyCollection<InventoryProductStockItem>>()
               ?? Array.Empty<InventoryProductStockItem>();
    }

    /// <summary>
    /// Shortages take no status filter, so only search and searchMode can appear in the query.
    /// </summary>
    public async Task<IReadOnlyCollection<InventoryProductStockItem>> SearchShortagesAsync(
        string? search,
        string? searchMode = null)
    {
        var path = "inventory/shortages" + BuildQuery(
            ("search", search),
            ("searchMode", searchMode));
        using var response = await _http.GetAsync(path);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<IReadOnlyCollection<InventoryProductStockItem>>()
               ?? Array.Empty<InventoryProductStockItem>();
    }

    public async Task<IReadOnlyCollection<InventoryValuationListItem>> SearchValuationAsync(
        string? search,
        string? searchMode = null,
        string? status = null)
    {
        var path = "inventory/valuation" + BuildQuery(
            ("search", search),
            ("searchMode", searchMode),
            ("status", status));
        using var response = await _http.GetAsync(path);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<IReadOnlyCollection<InventoryValuationListItem>>()
               ?? Array.Empty<InventoryValuationListItem>();
    }

    public async Task<IReadOnlyCollection<InventoryMovementListItem>> SearchMovementsAsync(
        string? search,
        int limit = 300,
        DateOnly? from = null,
        DateOnly? to = null,
        string? movementType = null,
        string? searchMode = null)
    {
        // The limit is clamped to 1..1000 before formatting, so 0 is sent as 1 and 5000 as 1000. A
        // clamped number is never blank, so limit always appears even when every other filter is
        // empty. Dates are sent as a four-digit year, two-digit month and two-digit day using the
        // invariant culture.
        var path = "inventory/movements" + BuildQuery(
            ("limit", Math.Clamp(limit, 1, 1000).ToString(CultureInfo.InvariantCulture)),
            ("search", search),
            ("searchMode", searchMode),
            ("movementType", movementType),
            ("from", from?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            ("to", to?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        using var response = await _http.GetAsync(path);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<IReadOnlyCollection<InventoryMovementListItem>>()
               ?? Array.Empty<InventoryMovementListItem>();
    }

    /// <summary>
    /// The parameter order differs from SearchMovementsAsync: status comes second and limit fifth,
    /// which matters to callers passing arguments by position.
    /// </summary>
    public async Task<IReadOnlyCollection<InventoryLossListItem>> SearchLossesAsync(
        string? search,
        string? status = null,
        DateOnly? from = null,
        DateOnly? to = null,
        int limit = 300,
        string? searchMode = null)
    {
        // Uses the same 1..1000 limit clamp and invariant date format as the movements search.
        var path = "inventory/losses" + BuildQuery(
            ("limit", Math.Clamp(limit, 1, 1000).ToString(CultureInfo.InvariantCulture)),
            ("search", search),
            ("searchMode", searchMode),
            ("status", status),
            ("from", from?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            ("to", to?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        using var response = await _http.GetAsync(path);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<IReadOnlyCollection<InventoryLossListItem>>()
               ?? Array.Empty<InventoryLossListItem>();
    }

    /// <summary>
    /// A success response whose body is JSON null is treated as a failure with the code
    /// Inventory.LoadFailed.
    /// </summary>
    public async Task<InventoryLossListItem> RegisterLossAsync(RegisterInventoryLossRequest request)
    {
        using var response = await _http.PostAsJsonAsync("inventory/losses", request);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<InventoryLossListItem>()
               ?? throw new InventoryApiException("Inventory.LoadFailed");
    }

    public async Task<InventoryLossListItem> CancelLossAsync(long adjustmentId, CancelInventoryLossRequest request)
    {
        // The adjustment id goes into the path, and the cancel details travel as the JSON body of
        // a POST.
        using var response = await _http.PostAsJsonAsync($"inventory/losses/{adjustmentId}/cancel", request);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<InventoryLossListItem>()
               ?? throw new InventoryApiException("Inventory.LoadFailed");
    }

    /// <summary>
    /// Builds its query by hand instead of with BuildQuery, so productId and limit are always
    /// present and only search is optional.
    /// </summary>
    public async Task<IReadOnlyCollection<SerialUnitListItem>> SearchAvailableSerialsAsync(
        long productId,
        string? search,
        int limit = 100)
    {
        // The limit is clamped to 1..200, so 0 becomes 1 and 250 becomes 200.
        var parameters = new List<string>
        {
            $"productId={productId}",
            $"limit={Math.Clamp(limit, 1, 200)}"
        };

        // A search is added only if it contains non-whitespace; it is trimmed and escaped, so " A
        // 1 " is sent as search=A%201.
        if (!string.IsNullOrWhiteSpace(search))
            parameters.Add("search=" + Uri.EscapeDataString(search.Trim()));

        using var response = await _http.GetAsync("inventory/serial-units/available?" + string.Join("&", parameters));
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<IReadOnlyCollection<SerialUnitListItem>>()
               ?? Array.Empty<SerialUnitListItem>();
    }

    public async Task<IReadOnlyCollection<SerialUnitListItem>> SearchSerialsAsync(
        string? search,
        string? status = null,
        int limit = 200,
        string? searchMode = null)
    {
        // The limit is clamped to 1..500, and the default of 200 is already within that range.
        var path = "inventory/serial-units" + BuildQuery(
            ("limit", Math.Clamp(limit, 1, 500).ToString(CultureInfo.InvariantCulture)),
            ("search", search),
            ("searchMode", searchMode),
            ("status", status));
        using var response = await _http.GetAsync(path);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<IReadOnlyCollection<SerialUnitListItem>>()
               ?? Array.Empty<SerialUnitListItem>();
    }


    public async Task<IReadOnlyCollection<CountSessionListItem>> ListCountSessionsAsync(
        string? status = null,
        int limit = 100)
    {
        // The status is omitted when blank, but the clamped limit is always sent, so the query is
        // never empty.
        var path = "inventory/count" + BuildQuery(
            ("status", status),
            ("limit", Math.Clamp(limit, 1, 500).ToString(CultureInfo.InvariantCulture)));
        using var response = await _http.GetAsync(path);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<IReadOnlyCollection<CountSessionListItem>>()
               ?? Array.Empty<CountSessionListItem>();
    }

    public async Task<CountSessionDetail> GetCountSessionAsync(
        long id,
        long linesAfterId = 0,
        long serialsAfterId = 0,
        bool includeItems = true,
        CancellationToken ct = default)
    {
        // Both after-id values are always sent and default to 0. includeItems is appended only
        // when false, so a default call carries no includeItems parameter. The token is passed to
        // both the GET and the deserialization.
        using var response = await _http.GetAsync(
            $"inventory/count/{id}?linesAfterId={linesAfterId}&serialsAfterId={serialsAfterId}"
            + (includeItems ? "" : "&includeItems=false"),
            ct);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<CountSessionDetail>(cancellationToken: ct)
               ?? throw new InventoryApiException("Inventory.LoadFailed");
    }

    public async Task<CountSessionDetail> OpenCountSessionAsync(OpenCountSessionRequest request)
    {
        // The server's response to opening a session is deserialized as the full session detail.
        using var response = await _http.PostAsJsonAsync("inventory/count", request);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<CountSessionDetail>()
               ?? throw new InventoryApiException("Inventory.LoadFailed");
    }

    public async Task<CountSessionDetail> SaveCountLineAsync(
        long sessionId,
        long lineId,
        decimal countedQuantity,
        long linesAfterId = 0,
        long serialsAfterId = 0,
        bool gridResponse = false)
    {
        // This is a PUT with the counted quantity wrapped in SaveCountLineRequest. gridResponse is
        // appended only when true, the reverse of includeItems in GetCountSessionAsync.
        using var response = await _http.PutAsJsonAsync(
            $"inventory/count/{sessionId}/lines/{lineId}?linesAfterId={linesAfterId}&serialsAfterId={serialsAfterId}"
            + (gridResponse ? "&gridResponse=true" : ""),
            new SaveCountLineRequest(countedQuantity));
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<CountSessionDetail>()
               ?? throw new InventoryApiException("Inventory.LoadFailed");
    }

    public async Task<CountSessionDetail> RecountLineAsync(
        long sessionId,
        long lineId,
        decimal recountQuantity)
    {
        // A recount takes no after-id or gridResponse parameters; only the new quantity is sent in
        // the body.
        using var response = await _http.PostAsJsonAsync(
            $"inventory/count/{sessionId}/lines/{lineId}/recount",
            new RecountLineRequest(recountQuantity));
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<CountSessionDetail>()
               ?? throw new InventoryApiException("Inventory.LoadFailed");
    }

    public async Task<CountSessionDetail> ScanCountSerialAsync(
        long sessionId,
        string imei,
        long linesAfterId = 0,
        long serialsAfterId = 0,
        bool gridResponse = false)
    {
        // The scanned value travels in the JSON body rather than the URL, so it needs no escaping.
        // The paging flags work as in SaveCountLineAsync.
        using var response = await _http.PostAsJsonAsync(
            $"inventory/count/{sessionId}/scan?linesAfterId={linesAfterId}&serialsAfterId={serialsAfterId}"
            + (gridResponse ? "&gridResponse=true" : ""),
            new ScanSerialRequest(imei));
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<CountSessionDetail>()
               ?? throw new InventoryApiException("Inventory.LoadFailed");
    }

    public async Task<CountSessionDetail> SubmitCountSessionAsync(long sessionId)
    {
        // Null content sends a POST with no body; the session id in the path is the only input.
        using var response = await _http.PostAsync($"inventory/count/{sessionId}/submit", null);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<CountSessionDetail>()
               ?? throw new InventoryApiException("Inventory.LoadFailed");
    }

    public async Task<CountSessionDetail> ValidateCountSessionAsync(long sessionId, string? notes = null)
    {
        // notes may be null and is still wrapped in a request object, so the body is always a JSON
        // object.
        using var response = await _http.PostAsJsonAsync(
            $"inventory/count/{sessionId}/validate",
            new ValidateCountSessionRequest(notes));
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<CountSessionDetail>()
               ?? throw new InventoryApiException("Inventory.LoadFailed");
    }

    public async Task<CountSessionDetail> CancelCountSessionAsync(long sessionId, string? notes = null)
    {
        // Has the same shape as validation: a notes-only body posted to the session's cancel path.
        using var response = await _http.PostAsJsonAsync(
            $"inventory/count/{sessionId}/cancel",
            new CancelCountSessionRequest(notes));
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<CountSessionDetail>()
               ?? throw new InventoryApiException("Inventory.LoadFailed");
    }
}
