/*
 * Reads server-side grid data page by page: a query is POSTed as JSON and the reply is
 * deserialized into items plus a continuation cursor. GridReadClient sends one request and checks
 * the status through a pluggable validator. GridReadExport wraps any page reader and feeds each
 * NextCursor back as After until none comes back. Failures raise an exception carrying the body's
 * JSON error code, or the status name if there is none.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace GarviLio.Pro.Core.Lists;

public static class GridReadClient
{
    /// <summary>
    /// Empty or whitespace criterion values are dropped. For example, Path("items", ("q", "a b"),
    /// ("x", null)) gives "items?q=a%20b", and with no surviving values the result is just "items".
    /// </summary>
    public static string Path(string resource, params (string Name, string? Value)[] criteria)
    {
        var query = string.Join("&", criteria
            .Where(x => !string.IsNullOrWhiteSpace(x.Value))
            .Select(x => Uri.EscapeDataString(x.Name) + "=" + Uri.EscapeDataString(x.Value!)));
        return resource + (query.Length == 0 ? "" : "?" + query);
    }

    public static Task<ReadPage<T>> ReadAsync<T>(HttpClient http, string path, GridReadQuery query, CancellationToken cancellationToken = default)
        => ReadAsync<T>(http, path, query, ValidateResponseAsync, cancellationToken);

    public static async Task<ReadPage<T>> ReadAsync<T>(
        HttpClient http, string path, GridReadQuery query, Func<HttpResponseMessage, Task> validateResponse,
        CancellationToken cancellationToken = default, object? scope = null)
    {
        query.Validate();
        // When a scope is given, the body wraps both as { query, scope } instead of sending the
        // bare query.
        using var request = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = scope is null ? JsonContent.Create(query) : JsonContent.Create(new { query, scope })
        };
        // Completing on headers lets the body stream straight into the validator or the JSON
        // reader.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        await validateResponse(response);
        return await response.Content.ReadFromJsonAsync<ReadPage<T>>(cancellationToken)
            ?? throw new HttpRequestException("grid_page_missing");
    }

    private static async Task ValidateResponseAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
            return;

        // The status enum name, such as NotFound, is the fallback code when the body is not JSON
        // or has no string "error" property.
        var code = response.StatusCode.ToString();
        try
        {
            using var document = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync());
            if (document.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String)
                code = error.GetString() ?? code;
        }
        catch (JsonException) { }
        throw new Runtime.ApiReadException(code, response.StatusCode);
    }
}

public sealed class GridReadExport<T>
{
    private readonly Func<GridReadQuery, CancellationToken, Task<ReadPage<T>>> _read;
    private readonly GridReadQuery _criteria;
    private readonly CancellationToken _lifetime;

    public GridReadExport(Func<GridReadQuery, CancellationToken, Task<ReadPage<T>>> read, GridReadQuery criteria,
        CancellationToken lifetime = default)
    {
        _read = read;
        _criteria = criteria;
        _lifetime = lifetime;
    }

    public async IAsyncEnumerable<T> ReadAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_lifetime, cancellationToken);
        // Each export restarts from the first page with a fixed page size of 200, whatever After
        // and Limit the criteria carried.
        var query = (_criteria with { After = null, Limit = 200 }).Validate();
        while (true)
        {
            linked.Token.ThrowIfCancellationRequested();
            var page = await _read(query, linked.Token);
            // A cursor returned with an empty page, or one equal to the cursor just sent, would
            // loop forever, so it is rejected.
            if (page.NextCursor != null && (page.Items.Count == 0 || page.NextCursor == query.After))
                throw new InvalidOperationException("grid_page_invalid");
            foreach (var row in page.Items)
            {
                linked.Token.ThrowIfCancellationRequested();
                yield return row;
            }
            if (page.NextCursor is null)
                yield break;
            query = query with { After = page.NextCursor };
        }
    }

    public async Task<IReadOnlyList<T>> MaterializeAsync(CancellationToken cancellationToken = default)
    {
        var rows = new List<T>();
        await foreach (var row in ReadAsync(cancellationToken)) rows.Add(row);
        return rows;
    }
}
