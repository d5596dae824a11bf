/*
 * Queries the audit log over HTTP with a bearer token. Both list methods build the same filter
 * query string from an optional date range, action, entity type and free text. ListPageAsync
 * passes that string to GridReadClient for a paged grid read. ListAsync fetches at most 500 rows
 * directly. One HttpClient is created per instance, with a 15 second timeout, and both methods
 * share it.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Runtime;

namespace GarviLio.Pro.Core.Audit;

public sealed class AuditApiClient
{
    private readonly HttpClient _http;

    public AuditApiClient(string baseUrl, string accessToken)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(15)
        };
        ApiClientHeaders.Apply(_http);
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
    }

    public Task<ReadPage<AuditLogItem>> ListPageAsync(
        DateTime? from, DateTime? to, string? action, string? entityType, string? text,
        GridReadQuery query, CancellationToken cancellationToken = default)
    {
        var qs = new List<string>();
        AddDate(qs, "from", from);
        // The end date is moved one day later. When the chosen end is a date at midnight, entries
        // from that whole day are then inside the range.
        AddDate(qs, "to", to?.AddDays(1));
        Add(qs, "action", action); Add(qs, "entityType", entityType); Add(qs, "text", text);
        return GridReadClient.ReadAsync<AuditLogItem>(_http, $"audit/logs/page?{string.Join("&", qs)}", query, cancellationToken);
    }

    public async Task<IReadOnlyCollection<AuditLogItem>> ListAsync(DateTime? from, DateTime? to, string? action, string? entityType, string? text)
    {
        // The result is capped at 500 rows. A response body that deserializes to null comes back
        // as an empty array.
        var qs = new List<string> { "limit=500" };
        AddDate(qs, "from", from);
        AddDate(qs, "to", to?.AddDays(1));
        Add(qs, "action", action); Add(qs, "entityType", entityType); Add(qs, "text", text);
        return await _http.GetFromJsonAsync<IReadOnlyCollection<AuditLogItem>>($"audit/logs?{string.Join("&", qs)}") ?? Array.Empty<AuditLogItem>();
    }

    private static void Add(List<string> query, string name, string? value)
    {
        // Null, empty and whitespace-only values add nothing. Any other value is trimmed and
        // URL-escaped.
        if (!string.IsNullOrWhiteSpace(value)) query.Add($"{name}={Uri.EscapeDataString(value.Trim())}");
    }

    private static void AddDate(List<string> query, string name, DateTime? value)
    {
        // A Local or Unspecified value takes the machine's local offset, and a Utc value takes
        // offset zero. "O" writes round-trip ISO 8601 with that offset. Escaping keeps a "+"
        // offset from being read as a space.
        if (value.HasValue) query.Add($"{name}={Uri.EscapeDataString(new DateTimeOffset(value.Value).ToString("O"))}");
    }
}

public sealed class AuditLogItem
{
    public long Id { get; set; }
    public string Action { get; set; } = "";
    public long? UserId { get; set; }
    public string? Username { get; set; }
    public string? EntityType { get; set; }
    public string? EntityId { get; set; }
    public string DetailsJson { get; set; } = "{}";
    public string? IpAddress { get; set; }
    public string? MachineName { get; set; }
    public string? CorrelationId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string CreatedAtDisplay { get; set; } = "";
    [GridReadField("Action", "Audit.ActionCode.")] public string ActionDisplay { get; set; } = "";
    [GridReadField("EntityType", "Audit.EntityType.")] public string EntityTypeDisplay { get; set; } = "";
    [GridReadField("EntityId", "Grid.Label.AuditEntityId.")] public string EntityIdDisplay { get; set; } = "";
    public string DetailsDisplay { get; set; } = "";
}
