/*
 * Maps the liveness and readiness routes. The readiness route opens a connection through Db and
 * checks that the schema history table exists. It then compares the paths recorded there with the
 * shipped script plan and returns a reason code, or null when the database is ready.
 */
using Dapper;
using GarviLio.Pro.Api.Data;

namespace GarviLio.Pro.Api.Runtime;

/// <summary>
/// GET /health answers while the process runs; GET /health/ready answers 200 only when the
/// database opens and every shipped schema script is applied (the body is read by Core's
/// ApiReadinessProbe).
/// </summary>
public static class ApiHealthEndpoints
{
    private const string Service = "GarviLio.Pro.Api";
    /// <summary>
    /// Filled on the first readiness check that gets past the history-table test, then reused for
    /// the life of the process.
    /// </summary>
    private static string[]? _scriptPaths;

    /// <summary>
    /// Matches only these two exact paths, ignoring case, so "/health/other" is not a probe.
    /// </summary>
    public static bool IsProbe(HttpRequest request) =>
        request.Path.Equals("/health", StringComparison.OrdinalIgnoreCase) || request.Path.Equals("/health/ready", StringComparison.OrdinalIgnoreCase);

    public static IEndpointRouteBuilder MapHealthEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/health", () => Results.Ok(new { service = Service, status = "ok" })).WithTags("Health");
        app.MapGet("/health/ready", async (Db db, IWebHostEnvironment environment) =>
            await NotReadyReasonAsync(db, environment.ContentRootPath) is { } error
                ? Results.Json(new { service = Service, probeVersion = 1, status = "not_ready", error }, statusCode: StatusCodes.Status503ServiceUnavailable)
                : Results.Ok(new { service = Service, probeVersion = 1, status = "ready" })).WithTags("Health");
        return app;
    }

    private static async Task<string?> NotReadyReasonAsync(Db db, string contentRoot)
    {
        Npgsql.NpgsqlConnection connection;
        // A busy backup or restore gets its own code; any other failure to open becomes
        // database_unavailable.
        try { connection = db.Open(); }
        catch (InvalidOperationException busy) when (busy.Message == "backup_restore_busy") { return "backup_restore_busy"; }
        catch (Exception) { return "database_unavailable"; }
        await using (connection)
        {
            // Tested before the history is read, so a fresh database answers
            // database_schema_not_ready rather than failing on a missing table.
            if (!await connection.ExecuteScalarAsync<bool>("SELECT to_regclass('garvilio_schema_file_history') IS NOT NULL")) return "database_schema_not_ready";
            _scriptPaths ??= (await SchemaScriptPlan.LoadAsync(contentRoot)).Select(s => s.Path).ToArray();
            var applied = (await connection.QueryAsync<string>("SELECT relative_path FROM garvilio_schema_file_history")).ToHashSet(StringComparer.Ordinal);
            // Extra applied rows do not matter, and paths are compared case-sensitively; a plan of
            // {a, b} with history {a} is not ready.
            return _scriptPaths.All(applied.Contains) ? null : "database_schema_not_ready";
        }
    }
}
