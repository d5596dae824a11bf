/*
 * Immutable positional records carry network data: a server hello with identity, versions, signing
 * key and clock, a configuration snapshot with its node list, and a request holding the editable
 * part of that configuration. They hold no logic and compare by value.
 */
using GarviLio.Pro.Core;

namespace GarviLio.Pro.Api.Network
{
    /// <summary>
    /// Nullable members may be null, while ports, flags, contract version and ServerTimeUtc are
    /// value types and always carry a value.
    /// </summary>
    public sealed record NetworkHelloResponse(
        string Status,
        string Mode,
        string? SiteId,
        long? ServerNodeId,
        string? ServerName,
        string? ApiBaseUrl,
        int ApiPort,
        bool DiscoveryEnabled,
        bool NetworkLicenseActive,
        string ApiVersion,
        string? ServerAppVersion,
        int ApiContractVersion,
        string? MinimumClientVersion,
        string? DatabaseSchemaVersion,
        string? MutationPolicy,
        string? ServerIdentityKeyId,
        string? ServerPublicKey,
        string? ServerPublicKeyFingerprint,
        string? ServerSignature,
        string? ServerSignatureAlgorithm,
        DateTimeOffset ServerTimeUtc);

    public sealed record NetworkConfigurationResponse(
        string Mode,
        string? SiteId,
        long? ServerNodeId,
        int ApiPort,
        bool DiscoveryEnabled,
        int MaxClients,
        bool NetworkLicenseActive,
        IReadOnlyCollection<NetworkNodeItem> Nodes);

    /// <summary>
    /// Holds only Mode, ApiPort, DiscoveryEnabled and MaxClients from the configuration response;
    /// site, node, license and node list are not part of it.
    /// </summary>
    public sealed record SaveNetworkConfigurationRequest(
        string Mode,
        int ApiPort,
        bool DiscoveryEnabled,
        int MaxClients);
}
