/*
 * Gates a developer-only API mode on an environment variable and checks that the database and
 * installed payload match the schema scripts shipped with this build. Configure and
 * ValidateDatabaseAsync return at once unless the variable is set; when it is, Configure throws
 * because ConfigureDeveloperHost throws unconditionally. ValidateDatabaseAsync first compares the
 * current and installed script sets, then reads the applied-script history table and requires
 * every shipped script path to be recorded there. ReadExistingConnection separately parses a JSON
 * document and accepts only one fixed local connection shape.
 */
using Dapper;
using GarviLio.Pro.Api.Data;
using Microsoft.AspNetCore.Builder;
using Npgsql;
using System.Data;
using System.Data.Common;
using System.Text.Json;

namespace GarviLio.Pro.Api.Runtime;

internal static class VisualStudioApiSession
{
    /// <summary>
    /// Only the exact string "1" enables the mode; "true", "yes" or an unset variable all leave it
    /// off.
    /// </summary>
    internal static bool Requested => Environment.GetEnvironmentVariable("GARVILIO_VISUAL_STUDIO_API") == "1";

    internal static void Configure(WebApplicationBuilder builder, string machinePath)
    {
        if (!Requested) return;
        ConfigureDeveloperHost(builder, machinePath);
    }

    internal static void ConfigureDeveloperHost(WebApplicationBuilder builder, string machinePath)
    {
        throw new InvalidOperationException("developer_api_debug_build_required");
    }

    internal static NpgsqlConnectionStringBuilder ReadExistingConnection(string machineJson)
    {
        using var document = JsonDocument.Parse(machineJson);
        var cs = document.RootElement.GetProperty("ConnectionStrings").GetProperty("GarviLio").GetString();
        var b = new NpgsqlConnectionStringBuilder(cs);
        if ((b.Host != "localhost" && b.Host != "127.0.0.1") || b.Port != 5433 || b.Database != "dorlera" ||
            b.Username != "garvilio_app" || string.IsNullOrWhiteSpace(b.Password))
            throw new InvalidOperationException("developer_api_existing_database_required");
        return b;
    }

    internal static async Task ValidateDatabaseAsync(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        if (!Requested) return;
        // The installed-payload comparison runs before any connection is opened; an unset variable
        // becomes an empty string, which is not fully qualified and so throws.
        await ValidateInstalledSchemaAsync(
            AppContext.BaseDirectory,
            Environment.GetEnvironmentVariable("GARVILIO_DEV_INSTALLED_API") ?? "");
        var b = new NpgsqlConnectionStringBuilder(configuration.GetConnectionString("GarviLio"));
        await using var c = new NpgsqlConnection(b.ConnectionString);
        await c.OpenAsync();
        var scripts = await SchemaScriptPlan.LoadAsync(AppContext.BaseDirectory);
        var applied = (await c.QueryAsync<SchemaScriptPlan.Applied>(
                "SELECT relative_path AS Path, content_hash AS Hash FROM garvilio_schema_file_history"))
            .ToArray();
        SchemaScriptPlan.Validate(scripts, applied);
        var known = applied.Select(h => h.Path).ToHashSet(StringComparer.Ordinal);
        // Paths are compared ordinally, so a shipped script whose recorded path differs only in
        // letter case counts as not applied.
        if (scripts.Any(s => !known.Contains(s.Path)))
            throw new InvalidOperationException("developer_api_installed_schema_update_required");
    }

    internal static async Task ValidateInstalledSchemaAsync(string currentRoot, string installedRoot)
    {
        if (!Path.IsPathFullyQualified(installedRoot))
            throw new InvalidOperationException("developer_api_installed_payload_required");
        var current = await SchemaScriptPlan.LoadAsync(currentRoot);
        var installed = await SchemaScriptPlan.LoadAsync(installedRoot);
        // Each set is passed as the other's applied history, so a difference in either direction
        // is caught; any InvalidOperationException from either call is rethrown under a single
        // message.
        try
        {
            SchemaScriptPlan.Validate(installed, current
                .Select(s => new SchemaScriptPlan.Applied(s.Path, s.Hash))
                .ToArray());
            SchemaScriptPlan.Validate(current, installed
                .Select(s => new SchemaScriptPlan.Applied(s.Path, s.Hash))
                .ToArray());
        }
        catch (InvalidOperationException)
        {
            throw new InvalidOperationException("developer_api_installed_schema_update_required");
        }
    }
}
