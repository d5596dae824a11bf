using Npgsql;

namespace GarviLio.Pro.Tests;

/// <summary>
/// A fresh database on the local cluster with the API's schema scripts applied, seeded by the
/// verifier's own --seed. Temporary: plain Npgsql until DatabaseInitializer creates it.
/// </summary>
public sealed class VerifierDatabase : IAsyncLifetime
{
    private const string Server = "Host=127.0.0.1;Port=5433;Username=garvilio_app;Password=change_me;Pooling=false";
    private readonly string _name = "verifier_test_" + Guid.NewGuid().ToString("N");
    public string ConnectionString => Server + ";Database=" + _name;
    public int SeedExitCode { get; private set; }

    public async Task InitializeAsync()
    {
        await AdminAsync("CREATE DATABASE " + _name);
        var data = Path.Combine(Root(), "001_GarviLioProApi", "Data");
        await using (var connection = new NpgsqlConnection(ConnectionString))
        {
            await connection.OpenAsync();
            foreach (var script in new[] { "Schema.sql", "Seed.sql" })
                await new NpgsqlCommand(await File.ReadAllTextAsync(Path.Combine(data, script)), connection).ExecuteNonQueryAsync();
            await new NpgsqlCommand("INSERT INTO users (username, full_name, role_id, password_hash, is_active) VALUES ('admin', 'Super Admin', 'admin', '-', TRUE)", connection).ExecuteNonQueryAsync();
        }
        SeedExitCode = await CoherenceVerifier.RunAsync(["--seed", "--connection=" + ConnectionString]);
    }

    public Task DisposeAsync() => AdminAsync($"DROP DATABASE IF EXISTS {_name} WITH (FORCE)");

    public async Task ExecuteAsync(string sql)
    {
        await using var connection = new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync();
        await new NpgsqlCommand(sql, connection).ExecuteNonQueryAsync();
    }

    private static async Task AdminAsync(string sql)
    {
        await using var connection = new NpgsqlConnection(Server + ";Database=postgres");
        await connection.OpenAsync();
        await new NpgsqlCommand(sql, connection).ExecuteNonQueryAsync();
    }

    private static string Root()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "GarviLioPro.sln"))) directory = directory.Parent!;
        return directory.FullName;
    }
}

// The verifier writes to the process-wide console, so its tests do not run beside others.
[CollectionDefinition("verifier", DisableParallelization = true)]
public sealed class VerifierCollection : ICollectionFixture<VerifierDatabase>;

[Collection("verifier")]
public class VerifierTests(VerifierDatabase database)
{
    private async Task<(int ExitCode, string Output)> RunAsync(params string[] args)
    {
        var previous = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { return (await CoherenceVerifier.RunAsync([.. args, "--connection=" + database.ConnectionString]), output.ToString()); }
        finally { Console.SetOut(previous); }
    }

    [Fact]
    public async Task Seeded_database_passes_every_check()
    {
        Assert.Equal(0, database.SeedExitCode);
        var (exitCode, output) = await RunAsync();
        Assert.True(exitCode == 0, output);
        Assert.Equal(51, output.Split('\n').Count(line => line.StartsWith("PASS ")));
        Assert.DoesNotContain("WARNING", output);
    }

    [Fact]
    public async Task A_broken_row_fails_the_check_that_covers_it()
    {
        await database.ExecuteAsync("UPDATE products SET track_by_lot = TRUE WHERE sku = 'SAM-BUDS2P'");
        try
        {
            var (exitCode, output) = await RunAsync();
            Assert.Equal(1, exitCode);
            Assert.Contains("FAIL products.tracking_configuration", output);
            Assert.Contains("SAM-BUDS2P tracking=none", output);
            Assert.Equal(50, output.Split('\n').Count(line => line.StartsWith("PASS ")));
        }
        finally { await database.ExecuteAsync("UPDATE products SET track_by_lot = FALSE WHERE sku = 'SAM-BUDS2P'"); }
    }

    [Fact]
    public async Task Verify_backup_exports_a_readable_archive()
    {
        var tools = Directory.GetDirectories("/usr/lib/postgresql").Max() + "/bin";
        var directory = Directory.CreateTempSubdirectory("verifier-backup-").FullName;
        try
        {
            var (exitCode, output) = await RunAsync("--verify-backup", "--pg-tools=" + tools, "--backup-directory=" + directory);
            Assert.Equal(0, exitCode);
            var archive = Path.Combine(output.Trim()["Verified backup: ".Length..], "database.ebbackup");
            Assert.True(new FileInfo(archive).Length > 0);
        }
        finally { Directory.Delete(directory, true); }
    }

    [Fact]
    public async Task Verify_backup_refuses_seed_and_missing_arguments()
    {
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => RunAsync("--verify-backup", "--seed"));
        Assert.Equal("backup_seed_combination_forbidden", refused.Message);
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => RunAsync("--verify-backup", "--pg-tools=/usr/bin"));
        Assert.Equal("backup_directory_required", missing.Message);
    }
}
