/*
 * Asks the API's /health/ready endpoint whether it can serve, and maps the reply to a ready flag
 * and an error code. The body must be a small JSON object naming the service, probe version 1 and
 * a status. Anything else, including a 404, gives api_health_protocol_required, while transport
 * failures and cancellation give api_unreachable.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace GarviLio.Pro.Core.Runtime;

public sealed record ApiReadinessResult(bool Ready, string Error);

public static class ApiReadinessProbe
{
    public static async Task<ApiReadinessResult> CheckAsync(HttpClient http, string baseUrl, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(baseUrl), "/health/ready"));
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return new(false, "api_health_protocol_required");

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            // One byte past the 4096-byte limit is read, so a full buffer proves the body is too
            // long and the reply is rejected unparsed.
            var buffer = new byte[4097];
            var byteCount = await stream.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, cancellationToken);
            if (byteCount == buffer.Length)
                return new(false, "api_health_protocol_required");

            using var document = JsonDocument.Parse(buffer.AsMemory(0, byteCount));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("service", out var service) ||
                service.GetString() != "GarviLio.Pro.Api" ||
                !root.TryGetProperty("probeVersion", out var probeVersion) ||
                !probeVersion.TryGetInt32(out var version) ||
                version != 1 ||
                !root.TryGetProperty("status", out var status))
                return new(false, "api_health_protocol_required");

            if (response.StatusCode == HttpStatusCode.OK && status.GetString() == "ready")
                return new(true, "");

            if (response.StatusCode == HttpStatusCode.ServiceUnavailable &&
                status.GetString() == "not_ready" &&
                root.TryGetProperty("error", out var error))
            {
                // Only a 503 with not_ready and a known error gets a specific code, and
                // backup_restore_busy surfaces as maintenance.
                var code = error.GetString() switch
                {
                    "database_unavailable" => "api_database_unavailable",
                    "database_schema_not_ready" => "api_database_schema_not_ready",
                    "backup_restore_busy" => "api_service_maintenance",
                    _ => "api_health_protocol_required"
                };
                return new(false, code);
            }

            return new(false, "api_health_protocol_required");
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            // GetString on a non-string value throws InvalidOperationException, so a wrongly typed
            // field also counts as a protocol error.
            return new(false, "api_health_protocol_required");
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or OperationCanceledException)
        {
            return new(false, "api_unreachable");
        }
    }
}
