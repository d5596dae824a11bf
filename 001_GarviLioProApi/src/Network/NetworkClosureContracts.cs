/*
 * Positional records for network handshake data: a flat set of server, version and policy fields
 * with a UTC timestamp, a key identity with signature, and a shorter key summary.
 */
namespace GarviLio.Pro.Api.Network
{
    public sealed record NetworkHelloSignaturePayload(
        string Status,
        string Mode,
        string SiteId,
        long? ServerNodeId,
        string ServerName,
        string ApiBaseUrl,
        int ApiPort,
        bool DiscoveryEnabled,
        bool NetworkLicenseActive,
        string ApiVersion,
        string ServerAppVersion,
        int ApiContractVersion,
        string MinimumClientVersion,
        string DatabaseSchemaVersion,
        string MutationPolicy,
        DateTimeOffset ServerTimeUtc);

    public sealed record NetworkServerSignedIdentity(
        string KeyId,
        string PublicKey,
        string PublicKeyFingerprint,
        string Signature,
        string? SignatureAlgorithm);

    /// <summary>
    /// Keeps only the key id and fingerprint from the signed identity, leaving out the public key
    /// and signature.
    /// </summary>
    public sealed record NetworkServerIdentitySummary(
        string KeyId,
        string PublicKeyFingerprint);
}
