using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using GarviLio.Pro.Api.Data;
using Npgsql;

namespace GarviLio.Pro.Api.Runtime;

/// <summary>
/// Moves the application role off the shipped default password at startup: a journal is written
/// first, the role is altered, the machine settings are published and Db serves the new
/// connection. An interrupted upgrade is finished from its journal on the next start.
/// </summary>
internal static class LocalDatabaseCredentialUpgrade
{
    /// <summary>
    /// The machine file's own connection string must be the one in use, so a connection from
    /// another source is never written into it.
    /// </summary>
    internal static void ValidateMachineConnection(byte[] settingsFile, string connection)
    {
        using var document = MachineSettingsJson.Parse(settingsFile);
        var connections = Property(document.RootElement, "ConnectionStrings");
        var value = connections?.ValueKind == JsonValueKind.Object ? Property(connections.Value, "GarviLio") : null;
        if (value?.ValueKind != JsonValueKind.String || value.Value.GetString() != connection)
            throw new InvalidOperationException("local_credentials_settings_changed");
    }

    [SupportedOSPlatform("windows")]
    internal static void Run(IConfiguration configuration, Db db, string dataDirectory, ILocalCredentialDatabase database)
    {
        // Without a machine file there is nowhere to keep a new password.
        if (!File.Exists(ApiHost.MachineSettingsPath)) return;
        var connection = configuration.GetConnectionString("GarviLio") ?? "";
        var store = new LocalCredentialUpgradeStore(ApiHost.MachineSettingsPath);
        CredentialUpgradeJournal journal;
        using (store.Lock())
        {
            if (store.HasPending) journal = store.Read();
            else
            {
                var current = new NpgsqlConnectionStringBuilder(connection);
                if (current.Password != "change_me") return;
                var identity = database.Probe(connection, dataDirectory) ?? throw new InvalidOperationException("local_credentials_database_unavailable");
                var original = store.ReadSettings();
                try
                {
                    ValidateMachineConnection(original, connection);
                    store.CheckPublication(original);
                    var password = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                    current.Password = password;
                    journal = new CredentialUpgradeJournal
                    {
                        ProofByAuthentication = identity.Verifier is null,
                        SettingsPath = Path.GetFullPath(ApiHost.MachineSettingsPath),
                        DataDirectory = dataDirectory,
                        SystemIdentifier = identity.SystemIdentifier,
                        OldConnection = connection,
                        NewConnection = current.ConnectionString,
                        Verifier = PostgresScramSecret.Create(password),
                        OriginalSettings = Convert.ToBase64String(original),
                        NewSettings = Convert.ToBase64String(LocalCredentialUpgradeStore.WithConnection(original, current.ConnectionString)),
                        ExistingService = identity.ExistingService
                    };
                }
                finally { CryptographicOperations.ZeroMemory(original); }
                store.Write(journal);
            }
            // Each step can run again: the role is altered only while the new password is still
            // refused, and Publish accepts settings it already wrote.
            if (database.RejectsPassword(journal.NewConnection))
                database.Rotate(journal.OldConnection, journal.DataDirectory, journal.SystemIdentifier, journal.Verifier, journal.NewConnection);
            if (database.RejectsPassword(journal.NewConnection)) throw new InvalidOperationException("local_credentials_rotation_unverified");
            store.Publish(journal);
            store.Complete();
        }
        // Memory follows disk only after the publish.
        configuration["ConnectionStrings:GarviLio"] = journal.NewConnection;
        db.ReloadBeforeServing(configuration);
    }

    private static JsonElement? Property(JsonElement element, string name)
    {
        foreach (var property in element.EnumerateObject())
            if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return property.Value;
        return null;
    }
}
