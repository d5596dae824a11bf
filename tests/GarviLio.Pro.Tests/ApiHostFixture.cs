using GarviLio.Pro.Api;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Npgsql;

namespace GarviLio.Pro.Tests;

/// <summary>
/// A fresh database on the local cluster (scripts/local-postgres.sh) and the API on it, built
/// in-process by Program's own ApiHost methods on a loopback port, behind the licence check
/// (without its line). The startup steps apply the schema and seed the admin; the database is
/// dropped at the end.
/// </summary>
public sealed class ApiHostFixture : IAsyncLifetime
{
    public const string Server = "Host=127.0.0.1;Port=5433;Username=garvilio_app;Password=change_me";
    public string Database { get; } = "api_test_" + Guid.NewGuid().ToString("N");
    public string ConnectionString => Server + ";Database=" + Database;
    public string BaseUrl { get; private set; } = "";
    public bool RunStartupSteps { get; init; } = true;
    private WebApplication? _app;

    // The tests stand in for the desktop: Core's clients send the entry assembly's version, which
    // under the test runner would be the runner's own.
    static ApiHostFixture() => System.Reflection.Assembly.SetEntryAssembly(typeof(ApiHostFixture).Assembly);

    public async Task InitializeAsync()
    {
        await AdminAsync("CREATE DATABASE " + Database);
        _app = await StartAsync(ConnectionString, RunStartupSteps);
        BaseUrl = _app.Urls.First();
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
        NpgsqlConnection.ClearAllPools();
        await AdminAsync($"DROP DATABASE IF EXISTS {Database} WITH (FORCE)");
    }

    /// <summary>One more API instance on a database; its address is app.Urls.First().</summary>
    public static async Task<WebApplication> StartAsync(string connectionString, bool runStartupSteps = true, IDictionary<string, string?>? settings = null, bool mobileBoundary = true)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        ApiHost.AddApiConfiguration(builder);
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:GarviLio"] = connectionString,
            ["urls"] = "http://127.0.0.1:0",
            ["Logging:LogLevel:Default"] = "Warning"
        });
        if (settings is not null) builder.Configuration.AddInMemoryCollection(settings);
        ApiHost.AddApiServices(builder);
        var app = builder.Build();
        ApiHost.UseApiPipeline(app, mobileBoundary);
        ApiHost.MapApiEndpoints(app);
        if (runStartupSteps) await ApiHost.RunStartupStepsAsync(app);
        await app.StartAsync();
        return app;
    }

    public async Task<T> ScalarAsync<T>(string sql)
    {
        await using var connection = new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync();
        return (T)(await new NpgsqlCommand(sql, connection).ExecuteScalarAsync())!;
    }

    private static async Task AdminAsync(string sql)
    {
        await using var connection = new NpgsqlConnection(Server + ";Database=postgres;Pooling=false");
        await connection.OpenAsync();
        await new NpgsqlCommand(sql, connection).ExecuteNonQueryAsync();
    }
}

[CollectionDefinition("api")]
public sealed class ApiCollection : ICollectionFixture<ApiHostFixture>;
