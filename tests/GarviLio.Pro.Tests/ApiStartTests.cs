/*
 * Runs end-to-end checks against the API shared by the "api" collection, and against extra API
 * instances started on other databases or in a separate process. The checks cover five behaviours:
 * the schema is applied once across restarts, readiness tells a schema-less database from an
 * unreachable one, the real program enforces its licence gate, a token is bound to its database,
 * and grid filters work on audit log rows. Every HTTP call goes through one static HttpClient.
 * Tests in the collection share the fixture's database, so most assertions look for their own rows
 * with Contains or All rather than exact counts.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using GarviLio.Pro.Core.Audit;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Runtime;

namespace GarviLio.Pro.Tests;

/// <summary>
/// xUnit injects the one ApiHostFixture shared by every class in the "api" collection, so audit
/// rows from earlier tests are still present.
/// </summary>
[Collection("api")]
public class ApiStartTests(ApiHostFixture api)
{
    private static readonly HttpClient Http = new();

    [Fact]
    public async Task Starts_on_an_empty_database_and_a_second_start_applies_nothing()
    {
        (await Http.GetAsync(api.BaseUrl + "/health")).EnsureSuccessStatusCode();
        // The ready answer carries true and an empty error string.
        Assert.Equal(new ApiReadinessResult(true, ""), await ApiReadinessProbe.CheckAsync(Http, api.BaseUrl, default));
        // Each path is joined to its applied_at timestamp, so a re-application would change the
        // string even if the set of paths stayed the same.
        const string history = "SELECT string_agg(relative_path || '@' || applied_at, ',' ORDER BY relative_path) FROM garvilio_schema_file_history";
        var applied = await api.ScalarAsync<string>(history);
        Assert.Contains("Data/Schema.sql@", applied);

        // A second instance on the same database runs the startup steps again and is disposed at
        // once; the two assertions below show it applied nothing and seeded nothing.
        await using (await ApiHostFixture.StartAsync(api.ConnectionString)) { }

        Assert.Equal(applied, await api.ScalarAsync<string>(history));
        // Exactly one seed row after two starts shows that the second start added no admin seed.
        Assert.Equal(1L, await api.ScalarAsync<long>("SELECT count(*) FROM audit_logs WHERE action = 'system.seed_admin'"));
    }

    [Fact]
    public async Task Readiness_tells_a_database_without_schema_from_an_unreachable_one()
    {
        // With startup steps off, the new database stays empty, so the API is reachable but has no
        // schema.
        var bare = new ApiHostFixture { RunStartupSteps = false };
        await bare.InitializeAsync();
        try
        {
            Assert.Equal(new ApiReadinessResult(false, "api_database_schema_not_ready"), await ApiReadinessProbe.CheckAsync(Http, bare.BaseUrl, default));
        }
        finally { await bare.DisposeAsync(); }

        // This database is never created; with startup steps off, the host still starts but cannot
        // connect.
        await using var missing = await ApiHostFixture.StartAsync(ApiHostFixture.Server + ";Database=api_test_missing_" + Guid.NewGuid().ToString("N"), runStartupSteps: false);
        Assert.Equal(new ApiReadinessResult(false, "api_database_unavailable"), await ApiReadinessProbe.CheckAsync(Http, missing.Urls.First(), default));
    }

    [Fact]
    public async Task The_program_with_its_licence_line_answers_402_to_business_routes()
    {
        int port;
        // Binding to port 0 and reading back the assigned port picks a free loopback port, which
        // is freed when the listener is disposed so the child process can bind it.
        using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; }
        var url = "http://127.0.0.1:" + port;
        // The built API dll runs as its own process, so its Program runs with the licence line,
        // unlike the in-process fixture.
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "GarviLio.Pro.Api.dll"), "--urls=" + url, "--ConnectionStrings:GarviLio=" + api.ConnectionString })
            start.ArgumentList.Add(argument);
        using var program = Process.Start(start)!;
        program.BeginOutputReadLine();
        program.BeginErrorReadLine();
        try
        {
            // Health probes pass the licence check, so they tell when the program is up.
            for (var tries = 0; !await IsUpAsync(url + "/health"); tries++)
            {
                // 120 tries at 250 ms give the process about 30 seconds to answer, and an early
                // exit fails the test at once.
                Assert.False(program.HasExited || tries > 120, "the API did not start");
                await Task.Delay(250);
            }
            var refused = await Http.GetAsync(url + "/users");
            Assert.Equal(HttpStatusCode.PaymentRequired, refused.StatusCode);
            Assert.Equal("license_required", (await refused.Content.ReadFromJsonAsync<Dictionary<string, object>>())!["errorCode"].ToString());
            // The auth client turns the 402 into an AuthApiException whose Code is the status
            // name.
            var login = await Assert.ThrowsAsync<AuthApiException>(() => new AuthApiClient(url).LoginAsync("admin", "admin123", default));
            Assert.Equal("PaymentRequired", login.Code);
        }
        finally { program.Kill(true); }
    }

    [Fact]
    public async Task Admin_signs_in_and_the_token_holds_only_for_its_own_database()
    {
        var session = await new AuthApiClient(api.BaseUrl).LoginAsync("admin", "admin123", default);
        Assert.NotNull(session);
        Assert.Contains("audit.view", session.User.Permissions);
        var logins = await new AuditApiClient(api.BaseUrl, session.AccessToken).ListAsync(null, null, "auth.login_success", null, null);
        Assert.Contains(logins, entry => entry.UserId == session.User.Id);

        // Both a wrong password and a blank user name come back as null, not as an exception.
        Assert.Null(await new AuthApiClient(api.BaseUrl).LoginAsync("admin", "wrong-password", default));
        Assert.Null(await new AuthApiClient(api.BaseUrl).LoginAsync(" ", "", default));

        // Same signing key, another database: its generation (the database oid) differs.
        var other = new ApiHostFixture();
        await other.InitializeAsync();
        try
        {
            // The other database answers 401, which ListAsync surfaces as an HttpRequestException.
            var stale = await Assert.ThrowsAsync<HttpRequestException>(() => new AuditApiClient(other.BaseUrl, session.AccessToken).ListAsync(null, null, null, null, null));
            Assert.Equal(HttpStatusCode.Unauthorized, stale.StatusCode);
        }
        finally { await other.DisposeAsync(); }
    }

    [Fact]
    public async Task Grid_filters_match_text_blanks_and_calendar_days()
    {
        var session = (await new AuthApiClient(api.BaseUrl).LoginAsync("admin", "admin123", default))!;
        // This deliberate failed sign-in ensures an auth.login_failed row with no user id exists
        // for the filters below.
        await new AuthApiClient(api.BaseUrl).LoginAsync("admin", "wrong-password", default);
        var audit = new AuditApiClient(api.BaseUrl, session.AccessToken);
        // Reads one page of up to 200 audit rows through the server-side grid query.
        async Task<AuditLogItem[]> Rows(params GridFilter[] filters)
            => (await audit.ListPageAsync(null, null, null, null, null, new GridReadQuery { Filters = filters, Limit = 200 })).Items.ToArray();

        var login = await Rows(new GridFilter("Action", "contains", "LOGIN"));
        Assert.Contains(login, x => x.Action == "auth.login_failed");
        Assert.Contains(login, x => x.Action == "auth.login_success");
        Assert.DoesNotContain(login, x => x.Action == "system.seed_admin");
        // By default "contains" ignores case; with CaseSensitive set, the upper-case "LOGIN"
        // matches none of the lower-case actions.
        Assert.Empty(await Rows(new GridFilter("Action", "contains", "LOGIN", CaseSensitive: true)));
        Assert.All(await Rows(new GridFilter("Action", "startsWith", "system")), x => Assert.StartsWith("system", x.Action));
        // A null value means blank: the seed and the failed sign-in have no user.
        var blank = await Rows(new GridFilter("UserId", "equals", null));
        Assert.Contains(blank, x => x.Action == "system.seed_admin");
        Assert.All(blank, x => Assert.Null(x.UserId));
        // Both filters must hold, so only rows with a user and an action ending in _success
        // remain.
        Assert.All(await Rows(new GridFilter("UserId", "notEquals", null), new GridFilter("Action", "endsWith", "_success")),
            x => Assert.True(x.UserId == session.User.Id && x.Action.EndsWith("_success")));

        // With CalendarDate, the value and CalendarDateEnd give today's UTC midnight and the next
        // midnight; "equals" keeps rows inside that day, and since every row was written today,
        // greaterThan and lessThan return nothing.
        var day = new DateTimeOffset(DateTime.UtcNow.Date, TimeSpan.Zero);
        GridFilter Today(string op) => new("CreatedAt", op, day.ToString("O"), CalendarDate: true, CalendarDateEnd: day.AddDays(1).ToString("O"));
        Assert.Contains(await Rows(Today("equals")), x => x.Action == "system.seed_admin");
        Assert.Empty(await Rows(Today("greaterThan")));
        Assert.Empty(await Rows(Today("lessThan")));
        // "between" with a single value is refused, and the client raises the code as
        // ApiReadException.
        Assert.Equal("grid_query_invalid", (await Assert.ThrowsAsync<ApiReadException>(() => Rows(new GridFilter("Action", "between", "a")))).Code);
    }

    /// <summary>
    /// A refused connection while the process is still starting counts as not up rather than as a
    /// test failure.
    /// </summary>
    private static async Task<bool> IsUpAsync(string url)
    {
        try { return (await Http.GetAsync(url)).IsSuccessStatusCode; }
        catch (HttpRequestException) { return false; }
    }
}
