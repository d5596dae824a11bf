/*
 * Loads the SQL scripts the schema is built from: Schema.sql, Seed.sql, then every migration file
 * in name order, each with a lowercase SHA-256 hex hash. Validate checks that history against the
 * loaded scripts. Every applied script must still exist with the same hash, unless both the stored
 * and the current hash are listed as accepted for that path. Both base scripts must be present
 * once any history exists. No unapplied script may sort at or before the last applied migration.
 */
using System.Security.Cryptography;
using System.Text;

namespace GarviLio.Pro.Api.Data;

internal static class SchemaScriptPlan
{
    /// <summary>
    /// Hashes accepted for Data/Schema.sql: when the stored and current hashes are both in this
    /// set, the change does not count as an edit.
    /// </summary>
    private static readonly HashSet<string> ReviewedBaselineHashes = new(StringComparer.OrdinalIgnoreCase)
    {
        "65081376072df22fc381e2b2b883dbc735ae477acb53ac871a983e76723c7e25",
        "944572530801d3044c2799d94183285a13a8de793ff9a6780574e848933b4949",
        "b5a5881765bd7a2095619319462ad7af1e2629eb7da7ac1eb00a83ea3582ed9f",
        "39d3fe6ecbaf61764349098694896e7dba479daecf7f0738a3ec00d28f34ae74"
    };
    /// <summary>
    /// Per migration path, the hashes that may replace each other without failing validation; the
    /// keys must match the relative paths built in LoadAsync exactly, since the lookup is
    /// case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> ReviewedMigrationHashes = new(StringComparer.Ordinal)
    {
        ["Data/SchemaMigrations/20260701_001_discount_amount_and_global.sql"] = new(StringComparer.OrdinalIgnoreCase)
        {
            "315800d008ce29403d56c6fa4b477b36718a7169fc64d57360c8490000e41914",
            "b32e371df01125aa50c345cae61fb635f65611d3de6e9e37ffbae94aea8f9c38"
        },
        ["Data/SchemaMigrations/20260701_002_products_cost_view_permission.sql"] = new(StringComparer.OrdinalIgnoreCase)
        {
            "88d033b28b68e1d263e719f51d08d98e32be003d522a9d70e1b9c298dde42674",
            "312d8fbd6deec30364a2a4d92b1bd66fa7c1bbb211eff85e74f01d64baf2e8f5"
        },
        ["Data/SchemaMigrations/20260701_003_sales_search_stock_permission.sql"] = new(StringComparer.OrdinalIgnoreCase)
        {
            "ae0e60430f1d958cdf7af93883d1207e6c5d2ae106ec4dd91cca620d77ca54fa",
            "5599ab79723be83c8874ca9c25b483b1ef2c2ecf8a838014cc23bf7f0bf24ea7"
        },
        ["Data/SchemaMigrations/20260718_001_carton_packaging.sql"] = new(StringComparer.OrdinalIgnoreCase)
        {
            "be557c6b41b4d47969f0da16a2cc3faeeee576f7cc826e31be17be73538386aa",
            "9a51e0a33dd7c169dcc78f930549fc2032b8e42ed8fabbb92e86d0ab6380808c"
        },
        ["Data/SchemaMigrations/20260720_001_report_totals_read_stored_discounts.sql"] = new(StringComparer.OrdinalIgnoreCase)
        {
            "af0c1692bd073f18c84347cec591026474c32be4d716e57f7d26d08851512f3a",
            "5f7a990b76918cc1a8c57cc188bb2b127443aac4fb4a59b77699b0b34907c459"
        }
    };

    internal static async Task<Script[]> LoadAsync(string root)
    {
        var directory = Path.Combine(root, "Data", "SchemaMigrations");
        if (!Directory.Exists(directory)) throw new InvalidOperationException("schema_migrations_missing");
        // Migrations are ordered by file name with the same case-insensitive comparer Validate
        // uses, so file names alone set the run order.
        var relativePaths = new[] { "Data/Schema.sql", "Data/Seed.sql" }
            .Concat(Directory.EnumerateFiles(directory, "*.sql", SearchOption.TopDirectoryOnly)
                .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
                .Select(p => "Data/SchemaMigrations/" + Path.GetFileName(p)));
        var scripts = new List<Script>();
        foreach (var path in relativePaths)
        {
            // The hash is taken over the decoded text encoded again as UTF-8, not over the raw
            // file bytes.
            var sql = await File.ReadAllTextAsync(Path.Combine(root, path));
            scripts.Add(new(path, sql, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sql))).ToLowerInvariant()));
        }
        return [.. scripts];
    }

    internal static void Validate(Script[] scripts, Applied[] history)
    {
        var known = scripts.ToDictionary(s => s.Path, StringComparer.Ordinal);
        foreach (var row in history)
        {
            if (!known.TryGetValue(row.Path, out var script)) throw new InvalidOperationException("schema_applied_script_missing:" + row.Path);
            // A mismatch is tolerated only when both hashes appear in the accepted set for that
            // exact path; otherwise any edit to an applied script stops startup.
            if (!string.Equals(row.Hash, script.Hash, StringComparison.OrdinalIgnoreCase) && !ReviewedBaseline(row.Path, row.Hash, script.Hash) && !ReviewedMigration(row.Path, row.Hash, script.Hash)) throw new InvalidOperationException("schema_applied_script_changed:" + row.Path);
        }
        // Empty history means nothing has run yet, so every script is pending and no order check
        // applies.
        if (history.Length == 0) return;
        var applied = history.Select(h => h.Path).ToHashSet(StringComparer.Ordinal);
        // History that holds migrations but not both base scripts is rejected as incomplete.
        if (!applied.Contains("Data/Schema.sql") || !applied.Contains("Data/Seed.sql")) throw new InvalidOperationException("schema_history_incomplete");
        // The last applied migration is found with the same case-insensitive ordering used to sort
        // the scripts.
        var lastApplied = history.Where(h => h.Path.StartsWith("Data/SchemaMigrations/", StringComparison.Ordinal)).Select(h => h.Path).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).LastOrDefault();
        // For example, if "Data/SchemaMigrations/b.sql" is applied and "a.sql" is not, a.sql sorts
        // before b.sql and is reported as out of order instead of being run late.
        foreach (var pending in scripts.Where(s => !applied.Contains(s.Path)))
            if (lastApplied is not null && StringComparer.OrdinalIgnoreCase.Compare(pending.Path, lastApplied) <= 0) throw new InvalidOperationException("schema_migration_out_of_order:" + pending.Path);
    }

    private static bool ReviewedBaseline(string path, string stored, string current) => path == "Data/Schema.sql"
        && ReviewedBaselineHashes.Contains(stored) && ReviewedBaselineHashes.Contains(current);
    private static bool ReviewedMigration(string path, string stored, string current) =>
        ReviewedMigrationHashes.TryGetValue(path, out var hashes) && hashes.Contains(stored) && hashes.Contains(current);

    /// <summary>
    /// Path is the forward-slash relative path used as the history key, and Hash is lowercase hex.
    /// </summary>
    internal sealed record Script(string Path, string Sql, string Hash);
    /// <summary>
    /// One history row; its Hash is compared without regard to case.
    /// </summary>
    internal sealed record Applied(string Path, string Hash);
}
