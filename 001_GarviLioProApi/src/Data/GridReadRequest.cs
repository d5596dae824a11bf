/*
 * Binds a grid read query from HTTP, taking it from the "gridQuery" query string for non-POST
 * requests or from a JSON body for POST. The raw text is kept as is. When it is a JSON object, its
 * "query" member is used as the query and its "scope" member can be read as a typed object.
 * Malformed JSON in either path surfaces as an ArgumentException("grid_query_invalid").
 */
using System.Reflection;
using System.Text;
using System.Text.Json;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

namespace GarviLio.Pro.Api.Data;

public sealed class GridReadRequest : IBindableFromHttpContext<GridReadRequest>
{
    private static readonly JsonSerializerOptions TransportJson = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// 32 MiB cap for POST bodies.
    /// </summary>
    private const int MaximumBodyBytes = 32 * 1024 * 1024;
    private string _json;
    public GridReadRequest(string json) => _json = json;
    /// <summary>
    /// Falls back to the whole text when there is no object envelope with a "query" member, so a
    /// bare query document also works.
    /// </summary>
    public string Json => EnvelopeProperty("query")?.GetRawText() ?? _json;
    public T? Scope<T>() where T : class
    {
        try { var value = EnvelopeProperty("scope"); return value is null ? null : value.Value.Deserialize<T>(TransportJson); }
        catch (JsonException) { throw new ArgumentException("grid_query_invalid"); }
    }
    /// <summary>
    /// The text is parsed again on every call, and the element is cloned because the document is
    /// disposed before the value is used.
    /// </summary>
    private JsonElement? EnvelopeProperty(string name)
    {
        try
        {
            using var document = JsonDocument.Parse(_json);
            return document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty(name, out var value) ? value.Clone() : null;
        }
        catch (JsonException) { throw new ArgumentException("grid_query_invalid"); }
    }
    public static implicit operator string(GridReadRequest? request) => request?.Json;
    public static async ValueTask<GridReadRequest?> BindAsync(HttpContext context, ParameterInfo parameter)
    {
        var request = context.Request;
        // A non-POST request without "gridQuery" binds to null.
        if (!HttpMethods.IsPost(request.Method)) return request.Query.TryGetValue("gridQuery", out var queryValue) ? new(queryValue.ToString()) : null;
        if (!request.HasJsonContentType()) throw new BadHttpRequestException("grid_query_invalid", StatusCodes.Status415UnsupportedMediaType);
        // This only checks the declared length; bodies without a Content-Length rely on the server
        // limit set just below.
        if (request.ContentLength > MaximumBodyBytes) throw new BadHttpRequestException("grid_query_invalid", StatusCodes.Status413PayloadTooLarge);
        var limit = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
        // Only lowers the server's body limit to 32 MiB, never raises it, and only while the
        // feature can still be changed.
        if (limit is not null && !limit.IsReadOnly) limit.MaxRequestBodySize = Math.Min(limit.MaxRequestBodySize ?? MaximumBodyBytes, MaximumBodyBytes);
        using var reader = new StreamReader(request.Body, Encoding.UTF8, true, 4096, leaveOpen: true);
        var json = await reader.ReadToEndAsync(context.RequestAborted);
        // An overlong text is replaced with a non-JSON string, so any later read of Json or Scope
        // fails as grid_query_invalid.
        return new(json.Length > MaximumBodyBytes ? "invalid" : json);
    }
}
