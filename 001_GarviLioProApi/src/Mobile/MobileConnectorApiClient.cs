using System.Net.Http.Json;
using System.Security.Cryptography;
using GarviLio.Pro.Core.Ops;

namespace GarviLio.Pro.Api.Mobile;

/// <summary>
/// Enrolls the connector with the licence server: the one-time connector token from the licence
/// check, the public key and a signature proving the key is held here.
/// </summary>
public sealed class MobileConnectorApiClient(HttpClient http, string addressDomain)
{
    public async Task<MobileConnectorCredentials> EnrollAsync(string mobileConnectorToken, ECDsa key, string installationId, CancellationToken cancellationToken)
    {
        using var response = await http.PostAsJsonAsync("v1/mobile-connectors/enroll", new
        {
            installationId,
            token = mobileConnectorToken,
            publicJwk = MobileConnectorProof.PublicJwk(key),
            proof = MobileConnectorProof.Sign(key, installationId + "\n" + mobileConnectorToken)
        }, cancellationToken);
        response.EnsureSuccessStatusCode();
        var credentials = await response.Content.ReadFromJsonAsync<MobileConnectorCredentials>(cancellationToken)
            ?? throw new InvalidOperationException("mobile_connector_enrollment_invalid");
        // The host name must be a name under the configured address domain, for this installation.
        if (credentials.InstallationId != installationId || string.IsNullOrEmpty(credentials.ConnectorToken) || addressDomain.Length == 0
            || !credentials.Hostname.EndsWith("." + addressDomain, StringComparison.OrdinalIgnoreCase) || Uri.CheckHostName(credentials.Hostname) != UriHostNameType.Dns)
            throw new InvalidOperationException("mobile_connector_enrollment_invalid");
        return credentials;
    }
}
