using System.Security.Cryptography;
using System.Text.Json;

namespace GarviLio.Pro.Core.Ops;

/// <summary>
/// What the licence server's connector enrollment returns: the public host name the connector
/// serves and the token it connects with, for one installation.
/// </summary>
public sealed class MobileConnectorCredentials
{
    public string InstallationId { get; set; } = "";
    public string Hostname { get; set; } = "";
    public string ConnectorToken { get; set; } = "";
}

public static class MobileConnectorProof
{
    /// <summary>
    /// The public half of the connector's P-256 key as a JWK (RFC 7518 §6.2.1).
    /// </summary>
    public static JsonElement PublicJwk(ECDsa key)
    {
        var parameters = key.ExportParameters(false);
        if (parameters.Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value || parameters.Q.X is not { Length: 32 } x || parameters.Q.Y is not { Length: 32 } y)
            throw new InvalidOperationException("mobile_connector_key_invalid");
        return JsonSerializer.SerializeToElement(new { kty = "EC", crv = "P-256", x = Base64Url(x), y = Base64Url(y) });
    }

    /// <summary>
    /// An ES256 signature (IEEE P1363 form) over the UTF-8 text, base64url encoded.
    /// </summary>
    public static string Sign(ECDsa key, string text)
        => Base64Url(key.SignData(System.Text.Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256));

    private static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
