/*
 * Fetches network/hello, turns transport or timeout failures and unreadable JSON into error codes,
 * then runs Check. Check applies ordered checks and stops at the first failure: signature, the
 * fingerprint stored for this address, contract version, then client versions. An empty code means
 * compatible, and only then is the server reply passed back. The service owns its HttpClient,
 * which Dispose releases.
 */
using System.Net.Http.Json;
using System.Text.Json;
using GarviLio.Pro.Core.Runtime;

namespace GarviLio.Pro.Core.Network;

/// <summary>
/// ErrorCode is "" when IsCompatible is true. Server is non-null only in that case.
/// </summary>
public sealed record NetworkCompatibilityResult(bool IsCompatible, string ErrorCode, NetworkHelloResponse? Server);

/// <summary>
/// Checks the API's signed network/hello before login: identity, the identity last verified for
/// this address, the API contract and the versions on both sides.
/// </summary>
public sealed class NetworkCompatibilityService : IDisposable
{
    private readonly string _baseUrl;
    private readonly HttpClient _http;

    public NetworkCompatibilityService(string baseUrl)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        _http = new HttpClient { BaseAddress = new Uri(_baseUrl + "/"), Timeout = TimeSpan.FromSeconds(8) };
        ApiClientHeaders.Apply(_http);
    }

    public async Task<NetworkCompatibilityResult> VerifyAsync(CancellationToken cancellationToken)
    {
        NetworkHelloResponse? hello;
        try
        {
            hello = await _http.GetFromJsonAsync<NetworkHelloResponse>("network/hello", cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
        {
            // Caller cancellation also lands here and is reported as an unavailable server.
            return new(false, "network_server_unavailable", null);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            // A body that cannot be read as the reply shape is treated differently from an
            // unreachable server.
            return new(false, "network_compatibility_unavailable", null);
        }

        var code = hello is null ? "network_compatibility_unavailable" : Check(hello);
        // Only the empty code means success. The hello reply is dropped on failure so callers
        // cannot act on a rejected server.
        return new(code.Length == 0, code, code.Length == 0 ? hello : null);
    }

    private string Check(NetworkHelloResponse hello)
    {
        // The signature is checked first, so the later checks only read fields from a verified
        // reply.
        if (!NetworkServerIdentityVerifier.Verify(hello))
            return "network_server_identity_invalid";
        // A key other than the one verified before at this address is refused.
        var verified = new VerifiedApiEndpointStore().Load();
        // The mismatch applies only when a stored record for this same URL has a non-blank
        // fingerprint. With no record, a different URL or a blank fingerprint, the key is
        // accepted.
        if (verified is not null
            && string.Equals(verified.BaseUrl, _baseUrl, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(verified.ServerPublicKeyFingerprint)
            && !string.Equals(verified.ServerPublicKeyFingerprint, hello.ServerPublicKeyFingerprint, StringComparison.OrdinalIgnoreCase))
            return "network_server_identity_mismatch";
        // Strict equality, so a newer contract is refused as well as an older one.
        if (hello.ApiContractVersion != ApiClientHeaders.SupportedApiContractVersion)
            return "network_api_contract_mismatch";

        var client = ApiClientHeaders.CurrentClientVersion();
        try
        {
            // The policy throws when the client is older than the version given (or unreadable).
            if (!string.IsNullOrWhiteSpace(hello.MinimumClientVersion))
                ManagedApiVersionPolicy.NeedsUpgrade(client, hello.MinimumClientVersion);
            // A client older than the server's own app version gets app_version_mismatch. A throw
            // from either policy call goes to the catch instead.
            if (!string.IsNullOrWhiteSpace(hello.ServerAppVersion)
                && ManagedApiVersionPolicy.NeedsUpgrade(client, hello.ServerAppVersion))
                return "network_app_version_mismatch";
        }
        catch (InvalidOperationException)
        {
            // Reached when either NeedsUpgrade call throws InvalidOperationException.
            return "network_client_update_required";
        }
        // The empty string is the success signal that VerifyAsync tests with code.Length == 0.
        return "";
    }

    /// <summary>
    /// Releases the HttpClient the constructor created.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
