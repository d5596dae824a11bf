/*
 * Starts the API host with the mobile listener on a free loopback port and drives it with a small
 * phone client. The client sets Host, Origin and the client headers itself and keeps its own
 * cookie jar. One fact runs with boundary true: it checks the static web files, origin and route
 * refusals, and an unlicensed sign-in. The other runs with boundary false and goes through
 * sign-in, cookie rotation on refresh, sign-out, device revocation from both sides, and replay
 * detection. Mobile routes are reached only through the listener URL; desktop calls use the host's
 * main address.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.Runtime;
using GarviLio.Pro.Core.Settings;
using Microsoft.AspNetCore.Builder;

namespace GarviLio.Pro.Tests;

/// <summary>
/// A phone reaches the mobile listener through the local connector: from loopback, with the
/// public origin's Host and Origin, and cookies it keeps itself (they are Secure, the listener is
/// plain HTTP behind the connector).
/// </summary>
public class MobileTests(ApiHostFixture api) : IClassFixture<ApiHostFixture>
{
    /// <summary>
    /// Must equal the MobileAccess:PublicOrigin value passed below, and its host name is the
    /// default Host the phone sends.
    /// </summary>
    private const string Origin = "https://phone.example.test";

    private static async Task<(WebApplication App, string Url)> StartMobileAsync(string connectionString, bool boundary)
    {
        int port;
        // Port 0 lets the OS pick a free port. The probe is disposed before the host starts, so
        // the listener can bind that port.
        using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; }
        // With boundary true, the sign-in later in the first fact is refused with
        // mobile_license_required. With false, it succeeds.
        var app = await ApiHostFixture.StartAsync(connectionString, runStartupSteps: false, new Dictionary<string, string?>
        {
            ["MobileAccess:Enabled"] = "true", ["MobileAccess:Port"] = port.ToString(), ["MobileAccess:PublicOrigin"] = Origin
        }, boundary);
        // This is the listener's address. The host's own address stays in app.Urls.
        return (app, "http://127.0.0.1:" + port);
    }

    private sealed class Phone(string url) : IDisposable
    {
        /// <summary>
        /// UseCookies = false, so the handler neither stores nor sends cookies. The Cookies
        /// dictionary is the only jar, and it is written into each request by hand.
        /// </summary>
        private readonly HttpClient _http = new(new HttpClientHandler { UseCookies = false });
        public Dictionary<string, string> Cookies { get; } = [];

        public async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body = null, string host = "phone.example.test", string origin = Origin)
        {
            var request = new HttpRequestMessage(method, url + path) { Content = body is null ? null : JsonContent.Create(body) };
            request.Headers.Host = host;
            // GET requests carry no Origin, so on a GET only the Host header can fail the origin
            // check.
            if (method != HttpMethod.Get) request.Headers.Add("Origin", origin);
            request.Headers.Add(ApiClientHeaders.ClientVersionHeader, ApiClientHeaders.CurrentClientVersion());
            request.Headers.Add(ApiClientHeaders.ApiContractHeader, "1");
            // Every stored cookie is joined into a single Cookie header as name=value pairs
            // separated by "; ".
            if (Cookies.Count > 0) request.Headers.Add("Cookie", string.Join("; ", Cookies.Select(c => c.Key + "=" + c.Value)));
            var response = await _http.SendAsync(request);
            // Each Set-Cookie must carry the Secure, SameSite=Strict and HttpOnly flags, in that
            // lower-case order. The name and value are read from before the first ';' and split at
            // the first '=' only, so a value containing '=' stays whole. An empty value deletes
            // the cookie from the jar.
            foreach (var header in response.Headers.TryGetValues("Set-Cookie", out var values) ? values : [])
            {
                Assert.Contains("secure; samesite=strict; httponly", header);
                var pair = header[..header.IndexOf(';')].Split('=', 2);
                if (pair[1].Length == 0) Cookies.Remove(pair[0]); else Cookies[pair[0]] = pair[1];
            }
            return response;
        }

        /// <summary>
        /// Builds "status code" from the JSON "error" property, falling back to "message". A JSON
        /// string prints without quotes, for example "403 mobile_origin_required".
        /// </summary>
        public async Task<string?> ErrorAsync(HttpMethod method, string path, object? body = null, string host = "phone.example.test", string origin = Origin)
        {
            using var response = await SendAsync(method, path, body, host, origin);
            var json = await response.Content.ReadFromJsonAsync<JsonElement>();
            return $"{(int)response.StatusCode} {(json.TryGetProperty("error", out var error) ? error : json.GetProperty("message"))}";
        }

        public void Dispose() => _http.Dispose();
    }

    [Fact]
    public async Task The_mobile_listener_serves_the_web_app_and_refuses_other_origins_routes_and_an_unlicensed_sign_in()
    {
        var (app, url) = await StartMobileAsync(api.ConnectionString, boundary: true);
        await using var _ = app;
        using var phone = new Phone(url);
        // Each tuple is a path, its expected media type, and a piece of text its body must
        // contain.
        foreach (var (path, type, text) in new[] { ("/", "text/html", "/app.js"), ("/views.js", "text/javascript", "/mobile/auth/login"), ("/styles.css", "text/css", "--Brush-Primary"),
            ("/tokens.css", "text/css", "--Brush-Primary:#1F4E79"), ("/resources/ar-DZ.json", "application/json", "SignIn.Title"), ("/icons.json", "application/json", "/icons/08.png"),
            ("/manifest.webmanifest", "application/json", "standalone"), ("/icon-notice.txt", "text/plain", "placeholders") })
        {
            using var response = await phone.SendAsync(HttpMethod.Get, path);
            Assert.Equal((HttpStatusCode.OK, type), (response.StatusCode, response.Content.Headers.ContentType?.MediaType));
            Assert.Contains(text, await response.Content.ReadAsStringAsync());
        }
        // The served transport script must contain no "__GARVILIO_" marker text.
        using (var transport = await phone.SendAsync(HttpMethod.Get, "/transport.js"))
            Assert.DoesNotContain("__GARVILIO_", await transport.Content.ReadAsStringAsync());
        using (var png = await phone.SendAsync(HttpMethod.Get, "/icons/01.png"))
            Assert.Equal("image/png", png.Content.Headers.ContentType?.MediaType);

        var login = new { username = "admin", password = "admin123" };
        // A GET whose Host is the loopback address, not the public host, is refused.
        Assert.Equal("403 mobile_origin_required", await phone.ErrorAsync(HttpMethod.Get, "/mobile/auth/me", host: "127.0.0.1"));
        // A POST from a foreign Origin is refused, even though the Host is right.
        Assert.Equal("403 mobile_origin_required", await phone.ErrorAsync(HttpMethod.Post, "/mobile/auth/login", login, origin: "https://elsewhere.example.test"));
        // Routes outside the mobile set answer 404 even without a session, so the route check
        // comes before any session check.
        Assert.Equal("404 mobile_route_unavailable", await phone.ErrorAsync(HttpMethod.Get, "/users/"));
        Assert.Equal("404 mobile_route_unavailable", await phone.ErrorAsync(HttpMethod.Delete, "/sales/documents/1"));
        // The credentials are correct, but with boundary true the sign-in is refused for the
        // licence.
        Assert.Equal("403 mobile_license_required", await phone.ErrorAsync(HttpMethod.Post, "/mobile/auth/login", login));
        // Signing out with no session still answers 204.
        using (var logout = await phone.SendAsync(HttpMethod.Post, "/mobile/auth/logout"))
            Assert.Equal(HttpStatusCode.NoContent, logout.StatusCode);
        // Mobile routes stay hidden on the main address.
        using (var hidden = await new HttpClient().GetAsync(app.Urls.First() + "/mobile/auth/me"))
            Assert.Equal(HttpStatusCode.NotFound, hidden.StatusCode);

        var session = (await new AuthApiClient(app.Urls.First()).LoginAsync("admin", "admin123", default))!;
        // The desktop settings endpoint, called with a normal bearer token on the main address,
        // reports exactly this status.
        Assert.Equal(new MobileAccessStatus(true, false, null!), await new SettingsApiClient(app.Urls.First(), session.AccessToken).GetMobileAccessAsync());
    }

    [Fact]
    public async Task Behind_the_licence_checks_a_phone_signs_in_refreshes_signs_out_and_its_devices_are_revoked()
    {
        var (app, url) = await StartMobileAsync(api.ConnectionString, boundary: false);
        await using var _ = app;
        using var phone = new Phone(url);
        var remember = new { username = "admin", password = "admin123", rememberDevice = true };
        // A wrong password answers 401 before any cookie is set.
        Assert.Equal("401 invalid_credentials", await phone.ErrorAsync(HttpMethod.Post, "/mobile/auth/login", new { username = "admin", password = "wrong" }));
        Assert.Equal("401 mobile_session_required", await phone.ErrorAsync(HttpMethod.Get, "/mobile/auth/me"));

        // With rememberDevice, the sign-in sets both a session cookie and a device cookie.
        using (var signIn = await phone.SendAsync(HttpMethod.Post, "/mobile/auth/login", remember)) signIn.EnsureSuccessStatusCode();
        // The keys are sorted so the comparison doesn't depend on the order of the Set-Cookie
        // headers.
        Assert.Equal(["__Host-GarviLio-Device", "__Host-GarviLio-Mobile"], phone.Cookies.Keys.Order());
        using (var me = await phone.SendAsync(HttpMethod.Get, "/mobile/auth/me"))
            Assert.Equal("admin", (await me.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("username").GetString());
        (await phone.SendAsync(HttpMethod.Get, "/mobile/installation-proof")).EnsureSuccessStatusCode();
        // The session cookie signs the phone in on the routes it may read.
        (await phone.SendAsync(HttpMethod.Get, "/dashboard/summary")).EnsureSuccessStatusCode();
        (await phone.SendAsync(HttpMethod.Get, "/inventory/stock")).EnsureSuccessStatusCode();

        // A refresh rotates both cookies and ends the earlier session.
        var before = new Dictionary<string, string>(phone.Cookies);
        (await phone.SendAsync(HttpMethod.Post, "/mobile/auth/refresh")).EnsureSuccessStatusCode();
        // The device cookie value must change on every refresh.
        Assert.NotEqual(before["__Host-GarviLio-Device"], phone.Cookies["__Host-GarviLio-Device"]);
        (await phone.SendAsync(HttpMethod.Get, "/mobile/auth/me")).EnsureSuccessStatusCode();
        // A separate client holding only the pre-refresh session cookie is refused, so the old
        // session really ended.
        using (var stale = new Phone(url))
        {
            stale.Cookies["__Host-GarviLio-Mobile"] = before["__Host-GarviLio-Mobile"];
            Assert.Equal("401 mobile_session_required", await stale.ErrorAsync(HttpMethod.Get, "/mobile/auth/me"));
        }

        // Signing out ends the session and forgets the device.
        var device = phone.Cookies["__Host-GarviLio-Device"];
        // The sign-out response clears both cookies with empty values, which the jar treats as
        // deletion.
        Assert.Equal(HttpStatusCode.NoContent, (await phone.SendAsync(HttpMethod.Post, "/mobile/auth/logout")).StatusCode);
        Assert.Empty(phone.Cookies);
        // Putting the old device cookie back shows that the server forgot the device, not just the
        // phone.
        phone.Cookies["__Host-GarviLio-Device"] = device;
        Assert.Equal("401 mobile_device_required", await phone.ErrorAsync(HttpMethod.Post, "/mobile/auth/refresh"));

        // Revoking all devices from the phone, then from the desktop's settings.
        (await phone.SendAsync(HttpMethod.Post, "/mobile/auth/login", remember)).EnsureSuccessStatusCode();
        device = phone.Cookies["__Host-GarviLio-Device"];
        // revoke-all answers 204 and ends the device that was just issued.
        Assert.Equal(HttpStatusCode.NoContent, (await phone.SendAsync(HttpMethod.Post, "/mobile/auth/revoke-all")).StatusCode);
        phone.Cookies["__Host-GarviLio-Device"] = device;
        Assert.Equal("401 mobile_device_required", await phone.ErrorAsync(HttpMethod.Post, "/mobile/auth/refresh"));

        (await phone.SendAsync(HttpMethod.Post, "/mobile/auth/login", remember)).EnsureSuccessStatusCode();
        var session = (await new AuthApiClient(app.Urls.First()).LoginAsync("admin", "admin123", default))!;
        // Revoking from the desktop settings with a bearer token ends both the phone's session and
        // its device.
        await new SettingsApiClient(app.Urls.First(), session.AccessToken).RevokeMobileDevicesAsync();
        Assert.Equal("401 mobile_session_required", await phone.ErrorAsync(HttpMethod.Get, "/mobile/auth/me"));
        Assert.Equal("401 mobile_device_required", await phone.ErrorAsync(HttpMethod.Post, "/mobile/auth/refresh"));

        // A device cookie two rotations old is a replay: the device and the session it last gave end.
        (await phone.SendAsync(HttpMethod.Post, "/mobile/auth/login", remember)).EnsureSuccessStatusCode();
        // This is the device cookie from the sign-in. After the two refreshes below it is two
        // rotations old.
        var rotated = phone.Cookies["__Host-GarviLio-Device"];
        (await phone.SendAsync(HttpMethod.Post, "/mobile/auth/refresh")).EnsureSuccessStatusCode();
        (await phone.SendAsync(HttpMethod.Post, "/mobile/auth/refresh")).EnsureSuccessStatusCode();
        // The replay comes from another client. The phone itself is then refused too, because its
        // current session came from that device.
        using (var replay = new Phone(url))
        {
            replay.Cookies["__Host-GarviLio-Device"] = rotated;
            Assert.Equal("401 mobile_device_required", await replay.ErrorAsync(HttpMethod.Post, "/mobile/auth/refresh"));
        }
        Assert.Equal("401 mobile_session_required", await phone.ErrorAsync(HttpMethod.Get, "/mobile/auth/me"));
    }
}
