/*
 * Wraps a cash-and-treasury HTTP API. Each method builds a relative path and query string, sends a
 * GET or POST through one HttpClient carrying a bearer token, checks the reply with
 * EnsureSuccessAsync, then reads the JSON body. A failed reply becomes a CashApiException whose
 * code is the server's "error" field or else the status name. Paged reads go through
 * GridReadClient with the same error check, and CreateEntriesRead returns a reader that remembers
 * a session id between calls.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Runtime;

namespace GarviLio.Pro.Core.Cash;

public sealed class CashApiClient
{
    private readonly HttpClient _http;

    public CashApiClient(string baseUrl, string accessToken)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(10)
        };
        ApiClientHeaders.Apply(_http);
        // The bearer token is fixed for the lifetime of this instance; a new token needs a new
        // client.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
    }

    public async Task<IReadOnlyCollection<TreasuryAccountListItem>> GetTreasuryAccountsAsync(string? type = null)
    {
        // A whitespace-only type counts as no filter, and any other value is escaped before it
        // goes into the query.
        var path = string.IsNullOrWhiteSpace(type) ? "treasury/accounts" : $"treasury/accounts?type={Uri.EscapeDataString(type)}";
        using var response = await _http.GetAsync(path);
        await EnsureSuccessAsync(response);
        // A body of JSON null gives an empty collection, so callers never receive null from the
        // list reads.
        return await response.Content.ReadFromJsonAsync<IReadOnlyCollection<TreasuryAccountListItem>>()
            ?? Array.Empty<TreasuryAccountListItem>();
    }

    public async Task<CashSessionSnapshot?> GetCurrentSessionAsync(long? treasuryAccountId = null)
    {
        var path = treasuryAccountId is null
            ? "cash/session/current"
            : $"cash/session/current?treasuryAccountId={treasuryAccountId.Value}";
        using var response = await _http.GetAsync(path);
        await EnsureSuccessAsync(response);
        // Unlike the list reads, a null body is passed through, so callers must handle a null
        // snapshot.
        return await response.Content.ReadFromJsonAsync<CashSessionSnapshot>();
    }

    public async Task<IReadOnlyCollection<CashJournalEntryListItem>> GetEntriesAsync(long? sessionId, int limit = 300)
    {
        // The limit is clamped before sending, so 0 becomes 1 and 5000 becomes 1000; because the
        // query always starts with limit, later filters are joined with "&".
        var path = $"cash/entries?limit={Math.Clamp(limit, 1, 1000)}";
        if (sessionId is not null) path += $"&sessionId={sessionId.Value}";
        using var response = await _http.GetAsync(path);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<IReadOnlyCollection<CashJournalEntryListItem>>()
            ?? Array.Empty<CashJournalEntryListItem>();
    }

    public async Task<IReadOnlyCollection<CashSessionListItem>> GetSessionsAsync(long? treasuryAccountId = null, long? assignedUserId = null, string? status = null, DateTimeOffset? from = null, DateTimeOffset? to = null, int limit = 300)
    {
        var path = $"cash/sessions?limit={Math.Clamp(limit, 1, 1000)}";
        if (treasuryAccountId is not null) path += $"&treasuryAccountId={treasuryAccountId.Value}";
        if (assignedUserId is not null) path += $"&assignedUserId={assignedUserId.Value}";
        if (!string.IsNullOrWhiteSpace(status)) path += "&status=" + Uri.EscapeDataString(status);
        // The "O" format keeps the offset, such as "+02:00", and escaping it stops "+" from being
        // read as a space.
        if (from is not null) path += "&from=" + Uri.EscapeDataString(from.Value.ToString("O"));
        if (to is not null) path += "&to=" + Uri.EscapeDataString(to.Value.ToString("O"));
        using var response = await _http.GetAsync(path);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<IReadOnlyCollection<CashSessionListItem>>()
            ?? Array.Empty<CashSessionListItem>();
    }

    /// <summary>
    /// Delegates paging to GridReadClient and passes EnsureSuccessAsync so paged errors raise the
    /// same exception as the other calls.
    /// </summary>
    public async Task<ReadPage<TreasuryAccountBalance>> GetTreasuryBalancesPageAsync(
        GridReadQuery query,
        CancellationToken ct = default) =>
        await GridReadClient.ReadAsync<TreasuryAccountBalance>(
            _http,
            "treasury/balances/page",
            query,
            EnsureSuccessAsync,
            ct);

    public async Task<ReadPage<CashSessionListItem>> GetSessionsPageAsync(
        long? treasuryAccountId,
        string? status,
        DateTimeOffset? from,
        DateTimeOffset? to,
        bool activeOnly,
        GridReadQuery query,
        CancellationToken ct = default) =>
        await GridReadClient.ReadAsync<CashSessionListItem>(
            _http,
            GridReadClient.Path("cash/sessions/page", [
                ("treasuryAccountId", treasuryAccountId?.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                ("status", status),
                ("from", from?.ToString("O")),
                ("to", to?.ToString("O")),
                ("activeOnly", activeOnly ? "true" : null)]),
            query,
            EnsureSuccessAsync,
            ct);

    public Func<GridReadQuery, CancellationToken, Task<ReadPage<CashJournalEntryListItem>>>
        CreateEntriesRead(long? sessionId)
    {
        // The captured local lives as long as the returned delegate and can change between calls.
        long? selectedSession = sessionId;
        return async (query, ct) =>
        {
            var page = await GridReadClient.ReadAsync<CashJournalEntryListItem>(
                _http,
                GridReadClient.Path("cash/entries/page", [
                    ("sessionId", selectedSession?.ToString(System.Globalization.CultureInfo.InvariantCulture))
                ]),
                query,
                EnsureSuccessAsync,
                ct);

            // If no session was given, the first non-empty page pins the reader to that page's
            // first entry's session; if item 0 has CashSessionId 42, every later page and refresh
            // filters by sessionId=42.
            if (selectedSession is null && page.Items.Count > 0)
                selectedSession = page.Items[0].CashSessionId;

            return page;
        };
    }

    public async Task<CashSessionSnapshot?> OpenSessionAsync(OpenCashSessionRequest request)
    {
        using var response = await _http.PostAsJsonAsync("cash/sessions/open", request);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<CashSessionSnapshot>();
    }

    public async Task<CashSessionSnapshot?> CloseSessionAsync(long sessionId, CloseCashSessionRequest request)
    {
        using var response = await _http.PostAsJsonAsync($"cash/sessions/{sessionId}/close", request);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<CashSessionSnapshot>();
    }

    public async Task<CashSessionSnapshot?> ApproveCloseAsync(long sessionId)
    {
        // Approval sends no request body; the session id in the path is the only input.
        using var response = await _http.PostAsync($"cash/sessions/{sessionId}/approve-close", content: null);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<CashSessionSnapshot>();
    }

    public async Task<CashSessionSnapshot?> CollectToSafeAsync(long sessionId, CollectCashSessionRequest request)
    {
        using var response = await _http.PostAsJsonAsync($"cash/sessions/{sessionId}/collect-safe", request);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<CashSessionSnapshot>();
    }

    public async Task CreateTransferAsync(TreasuryTransferRequest request)
    {
        using var response = await _http.PostAsJsonAsync("treasury/transfers", request);
        // Only success is checked; the response body is not read.
        await EnsureSuccessAsync(response);
    }

    public async Task<TreasuryReportSummary?> GetTreasuryReportAsync(DateTimeOffset from, DateTimeOffset to, bool includeBalances = true, CancellationToken ct = default)
    {
        var path = "treasury/report?from=" + Uri.EscapeDataString(from.ToString("O"))
                 + "&to=" + Uri.EscapeDataString(to.ToString("O"));
        // includeBalances is sent only when false, so the default true adds nothing to the query.
        if (!includeBalances) path += "&includeBalances=false";
        using var response = await _http.GetAsync(path, ct);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<TreasuryReportSummary>(ct);
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;
        // The error body is read only on failure, so a JSON error code can replace the generic
        // status name.
        var body = await response.Content.ReadAsStringAsync();
        // For example, {"error":"SessionClosed"} gives "SessionClosed", while an empty body on a
        // 404 gives "NotFound".
        throw new CashApiException(TryReadErrorCode(body) ?? NormalizeStatusCode(response.StatusCode));
    }

    private static string? TryReadErrorCode(string body)
    {
        // Null, empty or whitespace bodies skip parsing and fall back to the status code.
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("error", out var errorProperty)
                ? errorProperty.GetString()
                : null;
        }
        catch (System.Text.Json.JsonException)
        {
            // A body that is not JSON, such as an HTML error page, falls back to the status code
            // instead of throwing.
            return null;
        }
    }

    /// <summary>
    /// Named codes give their enum name; a code with no enum name, such as 499, gives its number as
    /// text.
    /// </summary>
    private static string NormalizeStatusCode(System.Net.HttpStatusCode statusCode) => statusCode switch
    {
        System.Net.HttpStatusCode.Unauthorized => "Unauthorized",
        System.Net.HttpStatusCode.Forbidden => "Forbidden",
        _ => statusCode.ToString()
    };
}
