/*
 * Runs the coherence verifier as a library call against a database built by the API's schema setup
 * and the verifier's own seed, capturing what it prints to the console. Every test shares one
 * seeded database through the verifier collection. A test that breaks a row restores it in
 * finally, and the collection is kept off parallel runs while console output is redirected.
 */
using Npgsql;

namespace GarviLio.Pro.Tests;

/// <summary>
/// A fresh database on the local cluster, its schema applied by the API's own DatabaseInitializer
/// (through ApiHostFixture), then seeded by the verifier's own --seed.
/// </summary>
public sealed class VerifierDatabase : IAsyncLifetime
{
    /// <summary>
    /// Creates its own API host fixture rather than taking one injected, so this database belongs
    /// to the collection alone.
    /// </summary>
    private readonly ApiHostFixture _api = new();
    public string ConnectionString => _api.ConnectionString;
    /// <summary>
    /// The seed's exit code is kept rather than asserted here, so a failed seed shows up inside a
    /// test.
    /// </summary>
    public int SeedExitCode { get; private set; }

    public async Task InitializeAsync()
    {
        await _api.InitializeAsync();
        // Seeding runs only after the schema exists.
        SeedExitCode = await CoherenceVerifier.RunAsync(["--seed", "--connection=" + ConnectionString]);
    }

    public Task DisposeAsync() => _api.DisposeAsync();

    /// <summary>
    /// Runs one statement on a fresh connection, which tests use to break and restore rows.
    /// </summary>
    public async Task ExecuteAsync(string sql)
    {
        await using var connection = new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync();
        await new NpgsqlCommand(sql, connection).ExecuteNonQueryAsync();
    }
}

// The verifier writes to the process-wide console, so its tests do not run beside others.
[CollectionDefinition("verifier", DisableParallelization = true)]
public sealed class VerifierCollection : ICollectionFixture<VerifierDatabase>;

[Collection("verifier")]
public class VerifierTests(VerifierDatabase database)
{
    /// <summary>
    /// Appends the connection argument after the caller's, captures console output for the run, and
    /// restores the previous writer in finally. The output string is read before that restore, and
    /// exceptions from the verifier pass through to the caller.
    /// </summary>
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
        // A passing run on the seeded data prints 51 PASS lines and no warning.
        Assert.Equal(51, output.Split('\n').Count(line => line.StartsWith("PASS ")));
        Assert.DoesNotContain("WARNING", output);
    }

    [Fact]
    public async Task A_broken_row_fails_the_check_that_covers_it()
    {
        // Marks a product as lot-tracked while the verifier still reads its tracking as none, an
        // inconsistency the tracking check must catch.
        await database.ExecuteAsync("UPDATE products SET track_by_lot = TRUE WHERE sku = 'SAM-BUDS2P'");
        // The try/finally puts the flag back so the shared database passes again for later tests.
        try
        {
            var (exitCode, output) = await RunAsync();
            Assert.Equal(1, exitCode);
            Assert.Contains("FAIL products.tracking_configuration", output);
            Assert.Contains("SAM-BUDS2P tracking=none", output);
            // Exactly one check fails, and the other 50 still pass.
            Assert.Equal(50, output.Split('\n').Count(line => line.StartsWith("PASS ")));
        }
        finally { await database.ExecuteAsync("UPDATE products SET track_by_lot = FALSE WHERE sku = 'SAM-BUDS2P'"); }
    }

    [Fact]
    public async Task Verify_backup_exports_a_readable_archive()
    {
        // Uses the bin directory of the greatest-named PostgreSQL install for the pg tools.
        var tools = Directory.GetDirectories("/usr/lib/postgresql").Max() + "/bin";
        // A fresh temp directory per run, deleted recursively in finally.
        var directory = Directory.CreateTempSubdirectory("verifier-backup-").FullName;
        try
        {
            var (exitCode, output) = await RunAsync("--verify-backup", "--pg-tools=" + tools, "--backup-directory=" + directory);
            Assert.Equal(0, exitCode);
            // The verifier prints the backup path after "Verified backup: ", and the archive file
            // inside that path must be non-empty.
            var archive = Path.Combine(output.Trim()["Verified backup: ".Length..], "database.ebbackup");
            Assert.True(new FileInfo(archive).Length > 0);
        }
        finally { Directory.Delete(directory, true); }
    }

    [Fact]
    public async Task Verify_backup_refuses_seed_and_missing_arguments()
    {
        // Argument errors come out as exceptions whose message is the error code, not as an exit
        // code.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => RunAsync("--verify-backup", "--seed"));
        Assert.Equal("backup_seed_combination_forbidden", refused.Message);
        // Giving the tools path alone still fails, because the backup directory is missing.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => RunAsync("--verify-backup", "--pg-tools=/usr/bin"));
        Assert.Equal("backup_directory_required", missing.Message);
    }
}
