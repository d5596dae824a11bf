namespace GarviLio.Pro.Core.Network;

/// <summary>
/// Client copy of the API's network/hello reply; NetworkServerIdentityVerifier checks its signature.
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
