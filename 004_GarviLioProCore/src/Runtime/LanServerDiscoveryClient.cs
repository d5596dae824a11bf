/*
 * Sends one JSON discovery request over UDP, then collects server replies until the timeout ends,
 * turning each acceptable reply into a base URL and site id. DiscoverAsync sends the request and
 * loops on ReceiveAsync under a linked token. TryRead parses each packet, and Read pulls out one
 * string property. When the timeout fires, the loop ends and returns what was gathered. When the
 * caller cancels, the exception reaches the caller instead.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace GarviLio.Pro.Core.Runtime;

public sealed record LanServerCandidate(string BaseUrl, string SiteId);

/// <summary>
/// Asks the LAN for GarviLio servers over UDP 37317 (the API's LanDiscoveryHostedService) and
/// collects the replies that arrive before the timeout.
/// </summary>
public sealed class LanServerDiscoveryClient(IPEndPoint? target = null)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly IPEndPoint _target = target ?? new IPEndPoint(IPAddress.Broadcast, 37317);

    public async Task<IReadOnlyList<LanServerCandidate>> DiscoverAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
        var request = JsonSerializer.SerializeToUtf8Bytes(new
        {
            protocol = "garvilio-pro-discovery-v1",
            clientVersion = ApiClientHeaders.CurrentClientVersion(),
            apiContractVersion = ApiClientHeaders.SupportedApiContractVersion,
            machineName = Environment.MachineName
        }, JsonOptions);
        await udp.SendAsync(request, _target, cancellationToken);

        var candidates = new List<LanServerCandidate>();
        using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source cancels on either the timeout or the caller's token. The exception
        // filter tells the two apart, so only the timeout breaks out and returns the list, while a
        // caller cancellation escapes as an exception.
        window.CancelAfter(timeout);
        while (true)
        {
            UdpReceiveResult packet;
            try { packet = await udp.ReceiveAsync(window.Token); }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { break; }
            var candidate = TryRead(packet);
            // Several replies from one server (or several interfaces) are kept once.
            if (candidate is not null && !candidates.Any(x => string.Equals(x.BaseUrl, candidate.BaseUrl, StringComparison.OrdinalIgnoreCase)))
                candidates.Add(candidate);
        }
        return candidates;
    }

    private static LanServerCandidate? TryRead(UdpReceiveResult packet)
    {
        try
        {
            using var document = JsonDocument.Parse(packet.Buffer);
            var root = document.RootElement;
            // Replies without the server protocol tag or a non-empty siteId are dropped. Because
            // Read returns null for a non-object root, a JSON array or number is dropped the same
            // way.
            if (Read(root, "protocol") != "garvilio-pro-server-v1" || Read(root, "siteId") is not { Length: > 0 } siteId)
                return null;
            // A server with no stored base URL is reached at the address it answered from.
            var baseUrl = Read(root, "apiBaseUrl") is { Length: > 0 } url ? url
                : root.TryGetProperty("apiPort", out var port) && port.TryGetInt32(out var apiPort)
                    ? $"http://{packet.RemoteEndPoint.Address}:{apiPort}" : null;
            return baseUrl is null ? null : new LanServerCandidate(baseUrl.TrimEnd('/'), siteId);
        }
        catch (JsonException)
        {
            // Malformed JSON gives null rather than throwing, so one bad packet does not end the
            // receive loop.
            return null;
        }
    }

    private static string? Read(JsonElement root, string name)
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;
}
