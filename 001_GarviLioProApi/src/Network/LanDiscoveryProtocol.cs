namespace GarviLio.Pro.Api.Network;

/// <summary>Versioned LAN discovery identifiers shared by the server responder and Avalonia client.</summary>
public static class LanDiscoveryProtocol
{
    /// <summary>
    /// Server and client must agree on this port and both protocol strings.
    /// </summary>
    public const int UdpPort = 37317;
    public const string RequestProtocol = "garvilio-pro-discovery-v1";
    public const string ResponseProtocol = "garvilio-pro-server-v1";
}
