/*
 * Runs the API's backup export and restore end to end. An extra API instance is started on the
 * class fixture's database, with its recovery directory set to a per-test temporary folder. It is
 * then driven through Core's clients and checked with direct SQL against PostgreSQL. The tests
 * cover a full export and restore round trip, the permission and confirmation checks on restore,
 * and what a starting instance does with a switch journal left behind by an interrupted restore.
 */
using System.Net;
using GarviLio.Pro.Api.Backup;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.Sales;
using GarviLio.Pro.Core.Settings;
using GarviLio.Pro.Core.Users;
using Npgsql;

namespace GarviLio.Pro.Tests;

public class BackupTests(ApiHostFixture api) : IClassFixture<ApiHostFixture>, IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own temporary folder,
    /// which Dispose removes with all its contents.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("backup-tests-").FullName;
    /// <summary>
    /// A new dictionary on each read. It is passed as extra configuration to the instances these
    /// tests start, so their recovery files land in the folder above.
    /// </summary>
    private Dictionary<string, string?> Settings => new() { ["Backup:RecoveryDirectory"] = _directory };

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public async Task An_exported_archive_restored_over_later_changes_brings_the_data_back()
    {
        // The restoring instance keeps its recovery files in this test's directory.
        await using var app = await ApiHostFixture.StartAsync(api.ConnectionString, settings: Settings);
        var url = app.Urls.First();
        var admin = (await new AuthApiClient(url).LoginAsync("admin", "admin123", default))!;
        var users = new UsersApiClient(url, admin.AccessToken);
        await users.CreateUserAsync(new CreateUserRequest("kept", "Kept User", "kept@example.test", "admin", "kept-pass-123"));
        // These rows are inserted with SQL rather than through the API. With inventory tracking
        // off, the product is sold below without any receipt having brought in stock.
        var customerId = await api.ScalarAsync<long>("INSERT INTO customers (code, name) VALUES ('C-BACKUP', 'Client') RETURNING id");
        var productId = await api.ScalarAsync<long>("INSERT INTO products (sku, name, sale_price, track_inventory) VALUES ('P-BACKUP', 'Article', 25, FALSE) RETURNING id");
        var sale = await new SalesApiClient(url, admin.AccessToken).PostAsync(new SalesOrderCreateRequest(Guid.NewGuid().ToString(), "sales_delivery", customerId,
            "Client", null, "pending", "cash", 0m, null, [new SalesOrderLineCreateRequest(productId, 1m, 25m, 0m, 0m, null, null)]));
        // The archive is taken before the second user exists, so the restore must bring back
        // "kept" and lose "later".
        var archive = Path.Combine(_directory, "export.ebbackup");
        await new BackupApiClient(url, admin.AccessToken).ExportAsync(archive);
        await users.CreateUserAsync(new CreateUserRequest("later", "Later User", "later@example.test", "admin", "later-pass-123"));

        // The restore goes to the instance configured with this test's folder, which is why its
        // recovery archive is expected to exist on disk.
        var result = await new BackupApiClient(url, admin.AccessToken).RestoreAsync(archive);
        try
        {
            Assert.True(result.Restored);
            Assert.True(File.Exists(result.RecoveryArchive));
            // The old session names the replaced database's generation.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Assert.ThrowsAsync<HttpRequestException>(() => users.GetUsersAsync())).StatusCode);
            // A fresh login works because the admin account is part of the restored data.
            var again = (await new AuthApiClient(url).LoginAsync("admin", "admin123", default))!;
            var names = (await new UsersApiClient(url, again.AccessToken).GetUsersAsync()).Select(u => u.Username).ToArray();
            Assert.Contains("kept", names);
            Assert.DoesNotContain("later", names);
            Assert.Contains(await new SalesApiClient(url, again.AccessToken).SearchDocumentsAsync(null, null), d => d.DocumentId == sale.DocumentId);
            // The replaced database is kept under the name the restore reports, not dropped. The
            // finally block removes it so it does not outlive the test.
            Assert.Equal(1L, await api.ScalarAsync<long>($"SELECT count(*) FROM pg_database WHERE datname = '{result.PreviousDatabase}'"));
        }
        finally { await AdminAsync($"DROP DATABASE IF EXISTS {result.PreviousDatabase} WITH (FORCE)"); }
    }

    [Fact]
    public async Task Restore_needs_the_confirmation_header_and_the_permission()
    {
        var admin = (await new AuthApiClient(api.BaseUrl).LoginAsync("admin", "admin123", default))!;
        // A role with no permission rows. ScalarAsync only runs the insert, and the returned 1 is
        // discarded.
        await api.ScalarAsync<int>("INSERT INTO roles (id, name, description, is_system_role) VALUES ('clerk', 'Clerk', '', FALSE) RETURNING 1");
        await new UsersApiClient(api.BaseUrl, admin.AccessToken).CreateUserAsync(new CreateUserRequest("clerk", "Clerk", "clerk@example.test", "clerk", "clerk-pass-123"));
        var clerk = (await new AuthApiClient(api.BaseUrl).LoginAsync("clerk", "clerk-pass-123", default))!;
        var archive = Path.Combine(_directory, "any.ebbackup");
        await File.WriteAllTextAsync(archive, "not an archive");

        // Both calls are refused on the role before the file's content matters, so a plain-text
        // file is enough. The code is the HTTP status name.
        Assert.Equal("Forbidden", (await Assert.ThrowsAsync<SettingsApiException>(() => new BackupApiClient(api.BaseUrl, clerk.AccessToken).RestoreAsync(archive))).Code);
        Assert.Equal("Forbidden", (await Assert.ThrowsAsync<SettingsApiException>(() => new BackupApiClient(api.BaseUrl, clerk.AccessToken).ExportAsync(archive + ".out"))).Code);

        using var http = new HttpClient();
        GarviLio.Pro.Core.Runtime.ApiClientHeaders.Apply(http);
        http.DefaultRequestHeaders.Authorization = new("Bearer", admin.AccessToken);
        // A raw multipart post with the admin's token and no confirmation header, so the 400 comes
        // from the confirmation check, not from permissions.
        using var unconfirmed = await http.PostAsync(api.BaseUrl + "/backup/restore", new MultipartFormDataContent { { new StreamContent(File.OpenRead(archive)), "file", "any.ebbackup" } });
        Assert.Equal(HttpStatusCode.BadRequest, unconfirmed.StatusCode);
        Assert.Contains("backup_restore_confirmation_required", await unconfirmed.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task An_interrupted_switch_is_finished_or_undone_at_the_next_start()
    {
        // The scenario runs twice: once as if the process stopped after the live database was
        // renamed away, and once as if it stopped before that rename.
        foreach (var renamed in new[] { true, false })
        {
            var id = Guid.NewGuid().ToString("N");
            // Names are unique per pass. "backup_live_" sorts before "garvilio_previous_", which
            // is the order the assertion below expects from the sorted query.
            string live = "backup_live_" + id, candidate = "backup_candidate_" + id, previous = "garvilio_previous_" + id, clone = "garvilio_recovery_" + id;
            var connection = ApiHostFixture.Server + ";Database=" + live;
            await AdminAsync($"CREATE DATABASE {live}");
            await AdminAsync($"CREATE DATABASE {candidate}");
            await AdminAsync($"CREATE DATABASE {clone}");
            // PrepareAsync runs while the lock is held and leaves a journal at JournalPath. This
            // is the state a restore stopped midway would leave.
            var switching = new RestoreDatabaseSwitch(connection, _directory);
            await using (var admin = await switching.LockAsync()) await switching.PrepareAsync(admin, candidate, id);
            // The process stopped, its recovery clone made, after the first rename or before it.
            if (renamed) await AdminAsync($"ALTER DATABASE {live} RENAME TO {previous}");
            try
            {
                // Starting an instance runs the startup steps, which must act on the journal. The
                // instance is disposed at once because only its startup matters.
                await using (await ApiHostFixture.StartAsync(connection, settings: Settings)) { }
                Assert.False(File.Exists(switching.JournalPath));
                var left = await DatabasesAsync(live, candidate, previous, clone);
                // After the rename, the switch is completed, leaving live and previous. Without
                // it, the switch is undone, leaving live alone. Candidate and clone are gone in
                // both cases.
                Assert.Equal(renamed ? [live, previous] : [live], left);
            }
            finally
            {
                // Pooled connections left by the started instance are released before the
                // databases are dropped.
                NpgsqlConnection.ClearAllPools();
                foreach (var name in new[] { live, candidate, previous, clone }) await AdminAsync($"DROP DATABASE IF EXISTS {name} WITH (FORCE)");
            }
        }
    }

    /// <summary>
    /// Returns which of the given names exist as databases, sorted by name.
    /// </summary>
    private static async Task<string[]> DatabasesAsync(params string[] names)
    {
        await using var connection = new NpgsqlConnection(ApiHostFixture.Server + ";Database=postgres");
        await connection.OpenAsync();
        var found = new List<string>();
        await using var reader = await new NpgsqlCommand("SELECT datname FROM pg_database WHERE datname = ANY(@names) ORDER BY datname", connection) { Parameters = { new("names", names) } }.ExecuteReaderAsync();
        while (await reader.ReadAsync()) found.Add(reader.GetString(0));
        return [.. found];
    }

    private static async Task AdminAsync(string sql)
    {
        // Pooling is off so this maintenance connection to postgres closes fully instead of
        // staying in a pool.
        await using var connection = new NpgsqlConnection(ApiHostFixture.Server + ";Database=postgres;Pooling=false");
        await connection.OpenAsync();
        await new NpgsqlCommand(sql, connection).ExecuteNonQueryAsync();
    }
}
