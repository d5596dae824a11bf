/*
 * Signs a network hello payload with a per-site ECDSA P-256 key kept in the
 * network_server_identities table. EnsureIdentityAsync returns the site's active row. If there is
 * none, it generates a key pair and stores the public key, its SHA-256 hex fingerprint and a
 * DPAPI-protected PKCS#8 private key. SignHelloAsync works inside the caller's connection and
 * transaction: it unprotects the private key, signs the bytes from BuildCanonicalPayload and
 * returns the key id, the base64 public key, the fingerprint and the signature. GetSummaryAsync
 * opens its own connection and exposes only the key id and the fingerprint. Creating or using a
 * key throws on non-Windows platforms.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using GarviLio.Pro.Api.Data;

namespace GarviLio.Pro.Api.Network;

/// <summary>
/// Mantiene la llave ECDSA P-256 del servidor. Windows protege la privada con DPAPI en la máquina;
/// jamás la envía al cliente ni a discovery.
/// </summary>
public sealed class NetworkServerIdentityService
{
    /// <summary>
    /// The same entropy must be passed to Protect and Unprotect, so changing it leaves every stored
    /// protected key unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GarviLio.PRO.network-server-identity.v1");

    private readonly Db _db;

    public NetworkServerIdentityService(Db db)
    {
        _db = db;
    }

    /// <summary>
    /// A verifier checks Signature against PublicKey over the exact bytes BuildCanonicalPayload
    /// produces for the same payload.
    /// </summary>
    public async Task<NetworkServerSignedIdentity> SignHelloAsync(
        Npgsql.NpgsqlConnection connection,
        Npgsql.NpgsqlTransaction? transaction,
        NetworkHelloSignaturePayload payload)
    {
        // This may insert a new identity, which commits or rolls back with the caller's
        // transaction.
        var identity = await EnsureIdentityAsync(connection, transaction, payload.SiteId);
        var privateKey = UnprotectPrivateKey(identity.ProtectedPrivateKey);

        try
        {
            // The curve comes from the imported PKCS#8 key, not from this Create call.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportPkcs8PrivateKey(privateKey, out _);
            var bytes = BuildCanonicalPayload(payload);
            // IEEE P1363 format gives the fixed-length r||s concatenation (64 bytes for P-256)
            // instead of DER encoding.
            var signature = ecdsa.SignData(
                bytes,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

            return new NetworkServerSignedIdentity(
                KeyId: identity.KeyId,
                PublicKey: Convert.ToBase64String(identity.PublicKeySpki),
                PublicKeyFingerprint: identity.PublicKeySha256,
                Signature: Convert.ToBase64String(signature),
                SignatureAlgorithm: "ECDSA_P256_SHA256");
        }
        finally
        {
            // Clears the plaintext private key whether signing succeeds or throws.
            CryptographicOperations.ZeroMemory(privateKey);
        }
    }

    public async Task<NetworkServerIdentitySummary> GetSummaryAsync(string siteId)
    {
        // There is no transaction here, so an identity created on this path is inserted on its
        // own.
        await using var connection = _db.Open();
        var identity = await EnsureIdentityAsync(connection, null, siteId);
        return new NetworkServerIdentitySummary(identity.KeyId, identity.PublicKeySha256);
    }

    /// <summary>
    /// The fixed header line comes first, then key=value lines joined by LF with no trailing
    /// newline. Numbers use invariant culture, booleans become "true"/"false", and the time uses
    /// the round-trip "O" format. A null ServerNodeId or a null string yields an empty value, e.g.
    /// "serverNodeId=". Any change to order or formatting breaks verification of signatures.
    /// </summary>
    public static byte[] BuildCanonicalPayload(NetworkHelloSignaturePayload payload)
    {
        var text = string.Join((char)10,
            "garvilio.network.hello.v1",
            "status=" + payload.Status,
            "mode=" + payload.Mode,
            "siteId=" + payload.SiteId,
            "serverNodeId=" + payload.ServerNodeId?.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "serverName=" + payload.ServerName,
            "apiBaseUrl=" + payload.ApiBaseUrl,
            "apiPort=" + payload.ApiPort.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "discoveryEnabled=" + payload.DiscoveryEnabled.ToString().ToLowerInvariant(),
            "networkLicenseActive=" + payload.NetworkLicenseActive.ToString().ToLowerInvariant(),
            "apiVersion=" + payload.ApiVersion,
            "serverAppVersion=" + payload.ServerAppVersion,
            "apiContractVersion=" + payload.ApiContractVersion.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "minimumClientVersion=" + payload.MinimumClientVersion,
            "databaseSchemaVersion=" + payload.DatabaseSchemaVersion,
            "mutationPolicy=" + payload.MutationPolicy,
            $"serverTimeUtc={payload.ServerTimeUtc:O}");
        return Encoding.UTF8.GetBytes(text);
    }

    private static async Task<NetworkServerIdentityRow> EnsureIdentityAsync(
        Npgsql.NpgsqlConnection connection,
        Npgsql.NpgsqlTransaction? transaction,
        string siteId)
    {
        // Only rows flagged is_active count; the site id alone selects the key.
        var existing = await connection.QuerySingleOrDefaultAsync<NetworkServerIdentityRow>(
            new CommandDefinition(
                """
                SELECT id,
                       site_id AS SiteId,
                       key_id AS KeyId,
                       public_key_spki AS PublicKeySpki,
                       public_key_sha256 AS PublicKeySha256,
                       protected_private_key AS ProtectedPrivateKey
                FROM network_server_identities
                WHERE site_id = @SiteId
                  AND is_active = TRUE
                LIMIT 1
                """,
                new { SiteId = siteId },
                transaction));
        if (existing is not null)
        {
            return existing;
        }

        // A key is generated only when the site has no active identity.
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var privateKey = ecdsa.ExportPkcs8PrivateKey();
        try
        {
            var publicKey = ecdsa.ExportSubjectPublicKeyInfo();
            // The fingerprint is the uppercase hex SHA-256 of the SPKI DER bytes, 64 characters
            // long.
            var publicKeySha = Convert.ToHexString(SHA256.HashData(publicKey));
            // This is protected before the insert, so on non-Windows it throws and no row is
            // written.
            var protectedPrivateKey = ProtectPrivateKey(privateKey);
            // For example, a fingerprint starting "AB12CD34EF567890" gives the key id
            // "nsi-ab12cd34ef567890".
            var keyId = "nsi-" + publicKeySha[..16].ToLowerInvariant();

            // RETURNING reads the stored row back in the same column shape as the SELECT above.
            var inserted = await connection.QuerySingleAsync<NetworkServerIdentityRow>(
                new CommandDefinition(
                    """
                    INSERT INTO network_server_identities (
                        site_id,
                        key_id,
                        algorithm,
                        public_key_spki,
                        public_key_sha256,
                        protected_private_key
                    )
                    VALUES (
                        @SiteId,
                        @KeyId,
                        'ECDSA_P256_SHA256',
                        @PublicKeySpki,
                        @PublicKeySha256,
                        @ProtectedPrivateKey
                    )
                    RETURNING id,
                              site_id AS SiteId,
                              key_id AS KeyId,
                              public_key_spki AS PublicKeySpki,
                              public_key_sha256 AS PublicKeySha256,
                              protected_private_key AS ProtectedPrivateKey
                    """,
                    new
                    {
                        SiteId = siteId,
                        KeyId = keyId,
                        PublicKeySpki = publicKey,
                        PublicKeySha256 = publicKeySha,
                        ProtectedPrivateKey = protectedPrivateKey
                    },
                    transaction));

            return inserted;
        }
        finally
        {
            // Only the DPAPI-protected copy is kept; the exported plaintext is cleared here.
            CryptographicOperations.ZeroMemory(privateKey);
        }
    }

    /// <summary>
    /// LocalMachine scope ties the blob to this machine, so it cannot be unprotected on another
    /// machine.
    /// </summary>
    private static byte[] ProtectPrivateKey(byte[] privateKey)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("network_server_identity_requires_windows_dpapi");
        }

        return ProtectedData.Protect(privateKey, Entropy, DataProtectionScope.LocalMachine);
    }

    private static byte[] UnprotectPrivateKey(byte[] protectedPrivateKey)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("network_server_identity_requires_windows_dpapi");
        }

        // Unprotect throws a CryptographicException if the blob came from another machine or the
        // entropy differs.
        return ProtectedData.Unprotect(protectedPrivateKey, Entropy, DataProtectionScope.LocalMachine);
    }

    /// <summary>
    /// Dapper fills these properties by the SQL column aliases, and the defaults keep unmapped
    /// values non-null.
    /// </summary>
    private sealed class NetworkServerIdentityRow
    {
        public long Id { get; set; }
        public string SiteId { get; set; } = "";
        public string KeyId { get; set; } = "";
        public byte[] PublicKeySpki { get; set; } = Array.Empty<byte>();
        public string PublicKeySha256 { get; set; } = "";
        public byte[] ProtectedPrivateKey { get; set; } = Array.Empty<byte>();
    }
}
