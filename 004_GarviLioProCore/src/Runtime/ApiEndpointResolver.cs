/*
 * Chooses the API base URL for the app's mode. Standalone and server modes use the configured URL,
 * and only standalone asks for a local API to be started. Client mode looks for a non-local
 * endpoint: first the stored verified one, then the configured one. It health-checks that
 * endpoint, and if the check fails it discovers LAN servers and takes the first whose hello
 * matches its site and contract. Every successful result carries an empty error code.
 */
using System.Net.Http.Json;

namespace GarviLio.Pro.Core.Runtime;

public sealed class ApiEndpointResolver
{
    private readonly VerifiedApiEndpointStore _store = new();

    public async Task<ApiEndpointResolution> ResolveAsync(AppSettings settings, CancellationToken cancellationToken, bool managedLocalApi = false)
    {
        // Blank or unknown modes collapse to standalone, so an unrecognised AppMode yields a local
        // setup rather than client discovery.
        var mode = NormalizeMode(settings.AppMode);
        if (string.Equals(mode, "standalone", StringComparison.Ordinal))
            return new(mode, LocalBaseUrl(settings.Api.BaseUrl, managedLocalApi), true, "");

        if (string.Equals(mode, "server", StringComparison.Ordinal))
            return new(mode, LocalBaseUrl(settings.Api.BaseUrl, managedLocalApi), false, "");

        var verified = _store.Load();
        // Loopback addresses are skipped because client mode must reach a remote server.
        // IsLocalEndpoint also counts blank or unparsable URLs as local, so those are skipped too.
        var endpoint = !string.IsNullOrWhiteSpace(verified?.BaseUrl) && !IsLocalEndpoint(verified!.BaseUrl)
            ? verified!.BaseUrl.TrimEnd('/')
            : "";
        if (string.IsNullOrWhiteSpace(endpoint) && !IsLocalEndpoint(settings.Api.BaseUrl))
            endpoint = settings.Api.BaseUrl.TrimEnd('/');

        // An endpoint that fails its health check is replaced by discovery rather than retried. If
        // no discovered server verifies, the call throws network_server_unavailable.
        if (string.IsNullOrWhiteSpace(endpoint) || !await IsHealthyAsync(endpoint, cancellationToken))
        {
            var discovered = await DiscoverServerAsync(cancellationToken);
            if (discovered is null)
                throw new InvalidOperationException("network_server_unavailable");
            endpoint = discovered.BaseUrl;
        }

        return new(mode, endpoint, false, "");
    }

    public void SaveVerified(string baseUrl, string siteId, long? serverNodeId, string serverPublicKeyFingerprint)
        => _store.Save(baseUrl, siteId, serverNodeId, serverPublicKeyFingerprint);

    private static string LocalBaseUrl(string baseUrl, bool managedLocalApi)
    {
        if (managedLocalApi &&
            Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) &&
            uri.Scheme == Uri.UriSchemeHttp &&
            uri.Port == 5200 &&
            uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            return new UriBuilder(uri) { Host = "127.0.0.1" }.Uri.AbsoluteUri.TrimEnd('/');

        return baseUrl.TrimEnd('/');
    }

    private static async Task<bool> IsHealthyAsync(string baseUrl, CancellationToken cancellationToken)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
            ApiClientHeaders.Apply(http);
            using var response = await http.GetAsync(new Uri(new Uri(baseUrl.TrimEnd('/') + "/"), "health"), cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    private static async Task<LanServerCandidate?> DiscoverServerAsync(CancellationToken cancellationToken)
    {
        var client = new LanServerDiscoveryClient();
        var candidates = await client.DiscoverAsync(TimeSpan.FromSeconds(4), cancellationToken);
        // Candidates are tried in the order returned, and the first verified one wins. Each check
        // can take up to its four-second timeout.
        foreach (var candidate in candidates)
        {
            if (await IsVerifiedServerAsync(candidate, cancellationToken))
                return candidate;
        }
        return null;
    }

    private static async Task<bool> IsVerifiedServerAsync(LanServerCandidate candidate, CancellationToken cancellationToken)
    {
        try
        {
            using var http = new HttpClient
            {
                BaseAddress = new Uri(candidate.BaseUrl.TrimEnd('/') + "/"),
                Timeout = TimeSpan.FromSeconds(4)
            };
            ApiClientHeaders.Apply(http);
            using var response = await http.GetAsync("network/hello", cancellationToken);
            if (!response.IsSuccessStatusCode)
                return false;

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await System.Text.Json.JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            var root = document.RootElement;
            // All five conditions must hold. Missing or wrongly typed fields read as empty, false
            // or 0 and so fail the match, and the contract number must equal 1.
            return ReadString(root, "status").Equals("ok", StringComparison.OrdinalIgnoreCase)
                   && ReadString(root, "mode").Equals("server", StringComparison.OrdinalIgnoreCase)
                   && ReadString(root, "siteId").Equals(candidate.SiteId, StringComparison.OrdinalIgnoreCase)
                   && ReadBool(root, "networkLicenseActive")
                   && ReadInt(root, "apiContractVersion") == 1;
        }
        catch
        {
            return false;
        }
    }

    private static string ReadString(System.Text.Json.JsonElement root, string propertyName)
        => root.TryGetProperty(propertyName, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString() ?? ""
            : "";

    private static int ReadInt(System.Text.Json.JsonElement root, string propertyName)
        => root.TryGetProperty(propertyName, out var value) && value.TryGetInt32(out var parsed) ? parsed : 0;

    private static bool ReadBool(System.Text.Json.JsonElement root, string propertyName)
        => root.TryGetProperty(propertyName, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.True;

    private static string NormalizeMode(string? value)
    {
        var mode = string.IsNullOrWhiteSpace(value) ? "standalone" : value.Trim().ToLowerInvariant();
        return mode is "standalone" or "server" or "client" ? mode : "standalone";
    }

    private static bool IsLocalEndpoint(string? baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl) || !Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
            return true;

        return string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase)
               || string.Equals(uri.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
               || string.Equals(uri.Host, "::1", StringComparison.OrdinalIgnoreCase);
    }
}

public sealed record ApiEndpointResolution(string Mode, string BaseUrl, bool ShouldStartLocalApi, string ErrorCode);
