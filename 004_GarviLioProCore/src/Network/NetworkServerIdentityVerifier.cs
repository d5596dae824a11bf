/*
 * Checks that a network hello reply is signed by the key it advertises. The base64 public key must
 * hash with SHA-256 to the stated hex fingerprint. An ECDSA P-256 signature over a fixed
 * newline-joined text of the reply's fields must then verify against that key. Each failure, from
 * a missing field to bad base64 or a malformed key, yields false rather than an exception.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GarviLio.Pro.Core.Network;

public static class NetworkServerIdentityVerifier
{
    public static bool Verify(NetworkHelloResponse hello)
    {
        if (!string.Equals(hello.ServerSignatureAlgorithm, "ECDSA_P256_SHA256", StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(hello.ServerPublicKey)
            || string.IsNullOrWhiteSpace(hello.ServerPublicKeyFingerprint)
            || string.IsNullOrWhiteSpace(hello.ServerSignature))
        {
            return false;
        }

        byte[] publicKey;
        byte[] signature;
        try
        {
            publicKey = Convert.FromBase64String(hello.ServerPublicKey);
            signature = Convert.FromBase64String(hello.ServerSignature);
        }
        catch (FormatException)
        {
            return false;
        }
        // The hex comparison ignores case, so upper- and lower-case fingerprints both match.
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(publicKey)), hello.ServerPublicKeyFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);
            // The signature must be raw r||s concatenation, 64 bytes for P-256, not DER.
            return ecdsa.VerifyData(
                BuildCanonicalPayload(hello),
                signature,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    private static byte[] BuildCanonicalPayload(NetworkHelloResponse hello)
    {
        // Line order, field names, the leading version line, lowercase booleans, invariant-culture
        // numbers and the round-trip "O" time format must match the signed text byte for byte, or
        // verification fails. A null ServerNodeId yields "serverNodeId=" with an empty value.
        var value = string.Join('\n',
            "garvilio.network.hello.v1",
            "status=" + hello.Status,
            "mode=" + hello.Mode,
            "siteId=" + hello.SiteId,
            "serverNodeId=" + hello.ServerNodeId?.ToString(CultureInfo.InvariantCulture),
            "serverName=" + hello.ServerName,
            "apiBaseUrl=" + hello.ApiBaseUrl,
            "apiPort=" + hello.ApiPort.ToString(CultureInfo.InvariantCulture),
            "discoveryEnabled=" + hello.DiscoveryEnabled.ToString().ToLowerInvariant(),
            "networkLicenseActive=" + hello.NetworkLicenseActive.ToString().ToLowerInvariant(),
            "apiVersion=" + hello.ApiVersion,
            "serverAppVersion=" + hello.ServerAppVersion,
            "apiContractVersion=" + hello.ApiContractVersion.ToString(CultureInfo.InvariantCulture),
            "minimumClientVersion=" + hello.MinimumClientVersion,
            "databaseSchemaVersion=" + hello.DatabaseSchemaVersion,
            "mutationPolicy=" + hello.MutationPolicy,
            $"serverTimeUtc={hello.ServerTimeUtc:O}");
        return Encoding.UTF8.GetBytes(value);
    }
}
