/*
 * Checks the network configuration, hello and discovery routes and the ops telemetry and admin
 * clients against the shared API host. Admin calls use a bearer token from a fresh sign-in, while
 * installation calls use the ops API key instead. Refusals are checked through small local helpers
 * that catch the client's exception and return its code or HTTP status. Installations are
 * registered with a random fingerprint, so repeated runs on the same database don't collide.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Network;
using GarviLio.Pro.Core.Ops;
using GarviLio.Pro.Core.Runtime;
using GarviLio.Pro.Core.Settings;

namespace GarviLio.Pro.Tests;

public class NetworkOpsTests(ApiHostFixture api) : IClassFixture<ApiHostFixture>
{
    /// <summary>
    /// Signs in as admin on each call and returns only the access token. The '!' assumes the login
    /// succeeds.
    /// </summary>
    private async Task<string> TokenAsync() => (await new AuthApiClient(api.BaseUrl).LoginAsync("admin", "admin123", default))!.AccessToken;

    [Fact]
    public async Task Hello_is_anonymous_and_needs_the_windows_key_store_to_sign()
    {
        // Every hello is signed with the server key, which DPAPI protects: off Windows the route fails.
        using var http = new HttpClient();
        // Gives the raw HttpClient the same client headers the API clients send.
        ApiClientHeaders.Apply(http);
        Assert.Equal(HttpStatusCode.InternalServerError, (await http.GetAsync(api.BaseUrl + "/network/hello")).StatusCode);
        Assert.Equal("network_server_unavailable", (await new NetworkCompatibilityService(api.BaseUrl).VerifyAsync(default)).ErrorCode);
    }

    [Fact]
    public async Task Standalone_configuration_is_saved_and_network_modes_need_a_network_licence()
    {
        // Mode is sent as "Standalone" and read back lower-cased, with the network licence
        // reported as inactive.
        var network = new NetworkApiClient(api.BaseUrl, await TokenAsync());
        var saved = await network.SaveConfigurationAsync(new SaveNetworkConfigurationRequest("Standalone", 5300, false, 3));
        Assert.Equal(("standalone", 5300, false, 3, false), (saved.Mode, saved.ApiPort, saved.DiscoveryEnabled, saved.MaxClients, saved.NetworkLicenseActive));
        // Reading the configuration again returns the same site id the save returned.
        Assert.Equal(saved.SiteId, (await network.GetConfigurationAsync()).SiteId);
        Assert.Contains((await network.GetDiagnosticsAsync()).Items, item => item.Code == "network_diagnostics_standalone");
        Assert.Empty((await network.ReadNodesPageAsync(new GridReadQuery())).Items);

        // Returns the error code of the SettingsApiException that the call must throw.
        async Task<string> Refused(Func<Task> call) => (await Assert.ThrowsAsync<SettingsApiException>(call)).Code;
        // The "server" mode and node registration are both refused for lack of a network licence.
        Assert.Equal("license_network_required", await Refused(() => network.SaveConfigurationAsync(new SaveNetworkConfigurationRequest("server", 5300, true, 3))));
        Assert.Equal("license_network_required", await Refused(() => network.RegisterNodeAsync(new RegisterNetworkNodeRequest("client", "POS-2", "AB12", "Caisse 2", "http://127.0.0.1:5200", "1.0.19", null))));
        // In standalone mode, port 80 is refused, and so are 11 clients where 3 are accepted.
        Assert.Equal("invalid_network_port", await Refused(() => network.SaveConfigurationAsync(new SaveNetworkConfigurationRequest("standalone", 80, true, 3))));
        Assert.Equal("invalid_network_client_limit", await Refused(() => network.SaveConfigurationAsync(new SaveNetworkConfigurationRequest("standalone", 5300, true, 11))));
    }

    [Fact]
    public async Task The_discovery_responder_listens_but_an_unlicensed_server_stays_silent()
    {
        // The hosted service holds UDP 37317 ...
        Assert.Throws<SocketException>(() => new UdpClient(new IPEndPoint(IPAddress.Loopback, 37317)));
        // ... and answers only a licensed server in server mode.
        Assert.Empty(await new LanServerDiscoveryClient(new IPEndPoint(IPAddress.Loopback, 37317)).DiscoverAsync(TimeSpan.FromSeconds(1), default));
    }

    [Fact]
    public async Task An_installation_registers_reports_and_is_listed_for_the_admin()
    {
        // The client authenticates with the ops API key from default settings, not with a user
        // token.
        var ops = new OpsTelemetryApiClient(api.BaseUrl, new OpsSettings().ApiKey);
        // The fingerprint is 32 random bytes as upper-case hex and is sent lower-cased. The short
        // id comes back as its first ten characters in upper case.
        var fingerprint = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var registered = (await ops.RegisterOrUpdateInstallationAsync(new OpsRegistrationRequest(fingerprint.ToLowerInvariant(), null, "POS-1", "clerk", "Linux", "1.0.19", "19", "stable",
            null, "Trial", null, null, 14, false, "running", "local", true, null, false, null, null), default))!;
        // "Trial" comes back lower-cased, and no activation state is sent, so it reads "unknown".
        Assert.Equal((fingerprint[..10], "online", "trial", "unknown"), (registered.MachineShortId, registered.Status, registered.LicenseType, registered.ActivationStatus));
        var id = registered.InstallationId;
        var token = await TokenAsync();
        var admin = new OpsAdminApiClient(api.BaseUrl, token);
        // The admin read right after registering changes no status (the events below hold no status_changed).
        Assert.Equal("online", (await admin.GetDetailAsync(id, default)).Status);

        await ops.SendHeartbeatAsync(id, new OpsHeartbeatRequest("1.0.19", "19", "stable", "trial", null, null, 13, false, "running", "local", null, true, null, false, null, null), default);
        await ops.SendEventAsync(id, new OpsEventRequest("app_started", "Started"), default);
        // Reports 1.0.20 as available, with the false flag.
        await ops.SendUpdateStatusAsync(id, new OpsUpdateStatusRequest("1.0.19", "stable", "1.0.20", false, DateTimeOffset.UtcNow, null), default);

        var detail = await admin.GetDetailAsync(id, default);
        // A later version available marks it outdated although the client did not say so.
        Assert.Equal(("online", true, "1.0.20"), (detail.Status, detail.IsOutdated, detail.LatestAvailableVersion));
        Assert.Single(await admin.GetHeartbeatsAsync(id));
        // Registering records install_detected, which sits beside the app_started event sent
        // above.
        Assert.Equal(["app_started", "install_detected"], (await admin.GetEventsAsync(id)).Select(e => e.EventType));
        Assert.Contains(await admin.SearchInstallationsAsync("POS-1"), x => x.Id == id);

        using var http = new HttpClient();
        ApiClientHeaders.Apply(http);
        // The release route is called with raw HTTP using the admin bearer token.
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        (await http.PostAsJsonAsync(api.BaseUrl + "/ops/releases", new OpsReleaseSaveRequest("stable", "1.0.20", false, 100, "setup.exe", "https://updates.example.test/setup.exe", new string('a', 64), 1024, "", "", true))).EnsureSuccessStatusCode();
        Assert.Contains(await http.GetFromJsonAsync<OpsReleaseListItem[]>(api.BaseUrl + "/ops/releases"), r => r.Version == "1.0.20" && r.IsCurrent);
    }

    [Fact]
    public async Task Installation_calls_need_the_ops_key_and_a_registered_installation()
    {
        var heartbeat = new OpsHeartbeatRequest("1.0.19", "19", null, null, null, null, null, false, null, null, null, true, null, false, null, null);
        // Returns the HTTP status of the HttpRequestException that the call must throw.
        async Task<HttpStatusCode?> Refused(Func<Task> call) => (await Assert.ThrowsAsync<HttpRequestException>(call)).StatusCode;
        // A wrong key answers 401, even for an installation id that doesn't exist.
        Assert.Equal(HttpStatusCode.Unauthorized, await Refused(() => new OpsTelemetryApiClient(api.BaseUrl, "wrong-key").SendHeartbeatAsync(1, heartbeat, default)));
        var ops = new OpsTelemetryApiClient(api.BaseUrl, new OpsSettings().ApiKey);
        // With the right key, an unknown installation answers 404 for both heartbeats and events.
        Assert.Equal(HttpStatusCode.NotFound, await Refused(() => ops.SendHeartbeatAsync(987654, heartbeat, default)));
        Assert.Equal(HttpStatusCode.NotFound, await Refused(() => ops.SendEventAsync(987654, new OpsEventRequest("app_started", ""), default)));
        // Without a fingerprint (machine_fingerprint_required) the client reports no registration.
        Assert.Null(await ops.RegisterOrUpdateInstallationAsync(new OpsRegistrationRequest(" ", null, "POS-9", "", "", "", "", "stable", null, null, null, null, null, false, null, null, false, null, false, null, null), default));
    }
}
