/*
 * Tests two runtime pieces against a live API host and PostgreSQL. The first is the compatibility
 * middleware, which gates writes on client version and API contract headers. The second is
 * PostgresScramSecret: its verifiers are checked against ones PostgreSQL makes, then used for a
 * real sign-in.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using GarviLio.Pro.Api.Runtime;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.Users;
using Npgsql;

namespace GarviLio.Pro.Tests;

public class RuntimeTests(ApiHostFixture api) : IClassFixture<ApiHostFixture>
{
    [Fact]
    public async Task The_compatibility_gate_lets_the_current_client_write_and_refuses_an_old_or_foreign_one()
    {
        var session = (await new AuthApiClient(api.BaseUrl).LoginAsync("admin", "admin123", default))!;
        // Creating compat_current through the typed client is the write that must get through.
        await new UsersApiClient(api.BaseUrl, session.AccessToken).CreateUserAsync(new CreateUserRequest("compat_current", "Current", "current@example.test", "admin", "Current-123"));

        // Sends a raw create-user post with only the headers given, so each case controls exactly
        // what the gate sees. A fresh HttpClient per call keeps headers from carrying over between
        // cases.
        async Task<(HttpStatusCode, string?)> PostAs(string? version, string? contract)
        {
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
            if (version != null) http.DefaultRequestHeaders.Add(RuntimeCompatibilityMiddleware.ClientVersionHeader, version);
            if (contract != null) http.DefaultRequestHeaders.Add(RuntimeCompatibilityMiddleware.ApiContractHeader, contract);
            using var response = await http.PostAsJsonAsync(api.BaseUrl + "/users/", new CreateUserRequest("compat_old", "Old", "old@example.test", "admin", "Old-12345"));
            // Returns the status code together with the message field of the JSON error body.
            return (response.StatusCode, (await response.Content.ReadFromJsonAsync<Dictionary<string, string>>())?["message"]);
        }
        // An older patch version needs an update, a different minor version is a mismatch, and a
        // wrong contract is refused with 409. A missing header is a 400 instead.
        Assert.Equal((HttpStatusCode.Conflict, "client_update_required"), await PostAs("1.0.18", "1"));
        Assert.Equal((HttpStatusCode.Conflict, "client_server_version_mismatch"), await PostAs("1.1.0", "1"));
        Assert.Equal((HttpStatusCode.Conflict, "client_api_contract_mismatch"), await PostAs("1.0.19", "2"));
        Assert.Equal((HttpStatusCode.BadRequest, "client_api_contract_required"), await PostAs("1.0.19", null));
        Assert.Equal((HttpStatusCode.BadRequest, "client_version_required"), await PostAs(null, "1"));
        // Only compat_current exists, so none of the refused posts created compat_old.
        Assert.Equal(1L, await api.ScalarAsync<long>("SELECT count(*) FROM users WHERE username LIKE 'compat_%'"));
    }

    [Fact]
    public async Task The_scram_secret_reads_and_writes_verifiers_as_postgresql_does()
    {
        // A random hex suffix keeps the role name unique per run.
        var role = "tmp_scram_" + Guid.NewGuid().ToString("N")[..8];
        await using var admin = new NpgsqlConnection(api.ConnectionString);
        await admin.OpenAsync();
        await new NpgsqlCommand($"CREATE ROLE {role} LOGIN PASSWORD 'known-password'", admin).ExecuteNonQueryAsync();
        try
        {
            // Reads the verifier that PostgreSQL itself stored for the password.
            var stored = (string)(await new NpgsqlCommand($"SELECT rolpassword FROM pg_authid WHERE rolname = '{role}'", admin).ExecuteScalarAsync())!;
            Assert.True(PostgresScramSecret.Matches("known-password", stored));
            Assert.False(PostgresScramSecret.Matches("change_me", stored));
            // An md5-style stored value is not matched, even with the right password.
            Assert.False(PostgresScramSecret.Matches("known-password", "md5" + new string('0', 32)));

            // A verifier made here is one PostgreSQL accepts for a sign-in with that password.
            await new NpgsqlCommand($"ALTER ROLE {role} PASSWORD '{PostgresScramSecret.Create("rotated-password")}'", admin).ExecuteNonQueryAsync();
            // Pooling is off so opening performs a real authentication with the rotated password
            // instead of reusing a pooled connection.
            await using (var rotated = new NpgsqlConnection($"{ApiHostFixture.Server};Database={api.Database};Username={role};Password=rotated-password;Pooling=false"))
                await rotated.OpenAsync();
        }
        finally { await new NpgsqlCommand($"DROP ROLE {role}", admin).ExecuteNonQueryAsync(); }
    }
}
