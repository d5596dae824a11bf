/*
 * Runs a background UDP listener on port 37317 that answers LAN discovery requests. Each datagram
 * is checked for size and for a JSON body whose protocol field matches a fixed identifier.
 * Matching requests get a reply built by a scoped NetworkConfigurationService, serialized as JSON
 * and sent to the sender's endpoint. Packets are handled one at a time, per-packet errors are only
 * logged at debug level, and a bind failure ends the service with a warning.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using GarviLio.Pro.Core.Services;

namespace GarviLio.Pro.Api.Network;

public sealed class LanDiscoveryHostedService(
    IServiceProvider services,
    ILogger<LanDiscoveryHostedService> logger) : BackgroundService
{
    private const int DiscoveryPort = 37317;
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive property matching, so a request field
    /// named "protocol" binds to Protocol.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            using var udp = CreateListener();
            logger.LogInformation("GarviLio LAN discovery listening on UDP {Port}.", DiscoveryPort);

            while (!stoppingToken.IsCancellationRequested)
            {
                UdpReceiveResult packet;
                try
                {
                    packet = await udp.ReceiveAsync(stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // Awaited inline, so a slow reply delays receiving the next packet.
                await HandlePacketAsync(udp, packet, stoppingToken);
            }
        }
        catch (SocketException exception)
        {
            logger.LogWarning(
                exception,
                "GarviLio LAN discovery could not bind UDP {Port}.",
                DiscoveryPort);
        }
        catch (Exception exception)
        {
            logger.LogError(
                exception,
                "GarviLio LAN discovery stopped unexpectedly.");
        }
    }

    private async Task HandlePacketAsync(
        UdpClient udp,
        UdpReceiveResult packet,
        CancellationToken cancellationToken)
    {
        try
        {
            // Datagrams over 4096 bytes are dropped before any JSON parsing.
            if (packet.Buffer.Length > 4096 || !IsValidRequest(packet.Buffer))
            {
                return;
            }

            // The scope, and the service resolved from it, is disposed once this packet's reply is
            // sent.
            using var scope = services.CreateScope();
            var network = scope.ServiceProvider
                .GetRequiredService<NetworkConfigurationService>();
            var discovery = await network.GetDiscoveryResponseAsync();
            // A null response means the requester gets no reply at all.
            if (discovery is null) return;

            var payload = JsonSerializer.SerializeToUtf8Bytes(discovery, JsonOptions);
            if (!cancellationToken.IsCancellationRequested)
            {
                await udp.SendAsync(payload, payload.Length, packet.RemoteEndPoint);
            }
        }
        catch (OperationCanceledException)
        {
            // Service shutdown while answering discovery is expected.
        }
        catch (Exception exception)
        {
            logger.LogDebug(exception, "GarviLio LAN discovery request ignored.");
        }
    }

    private static UdpClient CreateListener()
    {
        // Address sharing must be configured before Bind, so the socket is set up here rather than
        // by the endpoint constructor.
        var udp = new UdpClient(AddressFamily.InterNetwork)
        {
            Client =
            {
                ExclusiveAddressUse = false
            }
        };
        udp.Client.SetSocketOption(
            SocketOptionLevel.Socket,
            SocketOptionName.ReuseAddress,
            true);
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
        return udp;
    }

    private static bool IsValidRequest(byte[] buffer)
    {
        try
        {
            var request = JsonSerializer.Deserialize<LanDiscoveryRequest>(
                buffer,
                JsonOptions);
            // Exact, case-sensitive match; a JSON body of null gives a null request and therefore
            // false.
            return string.Equals(
                request?.Protocol,
                "garvilio-pro-discovery-v1",
                StringComparison.Ordinal);
        }
        catch (JsonException)
        {
            // Malformed JSON counts as an invalid request, so the packet is silently ignored.
            return false;
        }
    }

    /// <summary>
    /// Only Protocol is checked; the other fields are parsed but never read.
    /// </summary>
    private sealed record LanDiscoveryRequest(
        string Protocol,
        string ClientVersion,
        int ApiContractVersion,
        string MachineName);
}
