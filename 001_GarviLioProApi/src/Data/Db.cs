/*
 * Opens Npgsql connections from the "GarviLio" connection string, with any unset or default values
 * filled from DatabaseOptions. While the maintenance gate reports blocked, Open refuses to
 * connect. For authenticated requests, Open also checks that the database is the one the session's
 * claim names. ReloadBeforeServing rebuilds the connection string from the current configuration,
 * which is why that field is not readonly.
 */
using GarviLio.Pro.Api.Backup;
using Microsoft.AspNetCore.Http;
using Npgsql;
using System.Diagnostics;
using System.Security.Claims;

namespace GarviLio.Pro.Api.Data;

public sealed class Db
{
    private string _connectionString;
    private readonly ILogger<Db> _logger;
    private readonly DatabaseOptions _options;
    /// <summary>
    /// Both the gate and the HTTP context accessor are optional, and Open skips the matching check
    /// when either one is null.
    /// </summary>
    private readonly BackupMaintenanceGate? _maintenance;
    private readonly IHttpContextAccessor? _httpContext;

    internal string EffectiveConnectionString => _connectionString;

    internal void ReloadBeforeServing(IConfiguration configuration)
    {
        _connectionString = BuildConnectionString(
            configuration.GetConnectionString("GarviLio")
                ?? throw new InvalidOperationException("local_credentials_configuration_missing"),
            _options);
    }

    public Db(IConfiguration configuration, ILogger<Db> logger, BackupMaintenanceGate? maintenance = null, IHttpContextAccessor? httpContext = null)
    {
        _maintenance = maintenance;
        _httpContext = httpContext;
        var configured = configuration.GetConnectionString("GarviLio")
            ?? throw new InvalidOperationException("Connection string 'GarviLio' is missing.");
        _logger = logger;
        _options = configuration.GetSection("Database").Get<DatabaseOptions>() ?? new DatabaseOptions();
        _connectionString = BuildConnectionString(configured, _options);
    }
    public NpgsqlConnection Open()
    {
        // The check happens before any connection is created, so nothing needs disposing here.
        if (_maintenance?.IsBlocked == true) throw new InvalidOperationException("backup_restore_busy");
        var started = Stopwatch.GetTimestamp();
        var connection = new NpgsqlConnection(_connectionString);
        try
        {
            connection.Open();
            var user = _httpContext?.HttpContext?.User;
            if (user?.Identity?.IsAuthenticated == true)
            {
                using var command = new NpgsqlCommand("SELECT oid::bigint FROM pg_database WHERE datname = current_database()", connection);
                // A missing or non-numeric claim fails just as a mismatch does. A database
                // recreated under the same name gets a new pg_database oid, so sessions whose
                // claim holds the earlier oid are rejected.
                if (!long.TryParse(user.FindFirst("database_generation")?.Value, out var generation) || generation != (long)command.ExecuteScalar()!)
                    throw new InvalidOperationException("session_database_changed");
            }
            // The measured time covers both the open and the generation query.
            var elapsed = Stopwatch.GetElapsedTime(started);
            if (elapsed.TotalMilliseconds >= _options.SlowOpenWarningMilliseconds)
                _logger.LogWarning("Slow PostgreSQL connection open: {ElapsedMilliseconds:N0} ms", elapsed.TotalMilliseconds);
            return connection;
        }
        catch
        {
            // Any failure, including the two checks above, disposes the connection before
            // rethrowing, because the caller never receives it.
            connection.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Options only replace values still at Npgsql's defaults. For example, an explicit "Command
    /// Timeout=30" with CommandTimeoutSeconds 60 becomes 60, since it cannot be told apart from the
    /// default. An option of zero or less leaves the connection string unchanged.
    /// </summary>
    private static string BuildConnectionString(string configured, DatabaseOptions options)
    {
        NpgsqlConnectionStringBuilder builder = new(configured);
        if (string.IsNullOrWhiteSpace(builder.ApplicationName)) builder.ApplicationName = options.ApplicationName;
        if (options.CommandTimeoutSeconds > 0 && builder.CommandTimeout == 30) builder.CommandTimeout = options.CommandTimeoutSeconds;
        if (options.MaxAutoPrepare > 0 && builder.MaxAutoPrepare == 0) builder.MaxAutoPrepare = options.MaxAutoPrepare;
        if (options.AutoPrepareMinUsages > 0 && builder.AutoPrepareMinUsages == 5) builder.AutoPrepareMinUsages = options.AutoPrepareMinUsages;
        return builder.ConnectionString;
    }
}
