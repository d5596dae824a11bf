/*
 * Pins the app's GarviLio connection to an existing Windows PostgreSQL service and checks later
 * that the pin still holds. ConfigureForInstall runs first. If configuration is already marked
 * external, it only compares the stored service identity and system identifier with the supplied
 * identity. Otherwise, under the credential store lock, it journals the original settings next to
 * rewritten settings, then mirrors the values into the in-memory configuration through Apply.
 * Verify re-reads those keys, checks the connection string's fixed target, and compares a live
 * probe of the database against the stored identity.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using GarviLio.Pro.Api.Runtime;
using Microsoft.Extensions.Configuration;
using Npgsql;

namespace GarviLio.Pro.Api.Runtime;
internal static class ExistingPostgresConfiguration
{
    [SupportedOSPlatform("windows")]
    internal static void ConfigureForInstall(IConfiguration configuration, LocalCredentialIdentity identity)
    {
        // Identities without an existing service are left entirely to other install paths, so
        // nothing is checked or written for them.
        if (identity.ExistingService == null) return;
        string connection = configuration.GetConnectionString("GarviLio") ?? "";
        BackgroundRuntimeCaptureChecks.ConnectionIdentity(connection, connection);
        if (configuration.GetValue<bool>("ExternalPostgres:Enabled"))
        {
            // Record equality compares all five service fields by value. An absent section binds
            // to null and so also fails this comparison.
            if (configuration.GetSection("ExternalPostgres:Service").Get<ExistingPostgresServiceIdentity>() != identity.ExistingService || configuration["ExternalPostgres:SystemIdentifier"] != identity.SystemIdentifier) Fail();
            return;
        }
        // The settings file sits under the machine-wide application data folder, so every account
        // on the machine resolves the same path.
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorleRa", "api-appsettings.json");
        var store = new LocalCredentialUpgradeStore(path);
        using var locked = store.Lock();
        // A journal left by an earlier interrupted publish must be resolved first; building a new
        // one on top would lose the original settings it holds.
        if (store.HasPending) throw new InvalidOperationException("local_credentials_recovery_required");
        // replacement starts as null, so the finally block can tell whether WithConnection ever
        // produced a buffer to wipe.
        byte[] original = store.ReadSettings(), replacement = null!;
        try {
            string connection2 = configuration.GetConnectionString("GarviLio") ?? "";
            LocalDatabaseCredentialUpgrade.ValidateMachineConnection(original, connection2);
            replacement = LocalCredentialUpgradeStore.WithConnection(original, connection2, identity.ExistingService, identity.SystemIdentifier);
            // The journal carries both the old and the new settings as Base64, so an interrupted
            // write can be recovered in either direction.
            store.Publish(new CredentialUpgradeJournal {
                OriginalSettings = Convert.ToBase64String(original),
                NewSettings = Convert.ToBase64String(replacement)
            });
            // Apply runs only after Publish returns, so the in-memory configuration never points
            // at a service whose settings were not journaled.
            Apply(configuration, identity.SystemIdentifier, identity.ExistingService);
        } finally { CryptographicOperations.ZeroMemory(original); if (replacement != null) CryptographicOperations.ZeroMemory(replacement); }
    }
    /// <summary>
    /// Writes the external-mode keys in place and disables the portable server, so later reads and
    /// Verify see the same shape ConfigureForInstall compares against.
    /// </summary>
    internal static void Apply(IConfiguration configuration, string identifier, ExistingPostgresServiceIdentity service)
    {
        configuration["PostgresPortable:Enabled"] = "false";
        configuration["ExternalPostgres:Enabled"] = "true";
        configuration["ExternalPostgres:SystemIdentifier"] = identifier;
        // Each record property becomes its own key, for example
        // ExternalPostgres:Service:ServiceName. This is the layout that
        // Get<ExistingPostgresServiceIdentity> binds back from.
        foreach (var property in JsonSerializer.SerializeToElement(service).EnumerateObject()) configuration[$"ExternalPostgres:Service:{property.Name}"] = property.Value.GetString();
    }
    [SupportedOSPlatform("windows")]
    internal static void Verify(IConfiguration configuration, string dataDirectory)
    {
        // With external mode off there is nothing to verify, and the portable configuration is
        // left to its own checks.
        if (!configuration.GetValue<bool>("ExternalPostgres:Enabled")) return;
        if (configuration.GetValue<bool>("PostgresPortable:Enabled")) Fail();
        string connection = configuration.GetConnectionString("GarviLio") ?? "";
        var values = new NpgsqlConnectionStringBuilder(connection);
        // The connection must name exactly this loopback host, port, database and user, with a
        // real password rather than the blank or change_me placeholder.
        if ((values.Host != "localhost" && values.Host != "127.0.0.1") || values.Port != 5433 || values.Database != "dorlera" || values.Username != "garvilio_app" || string.IsNullOrWhiteSpace(values.Password) || values.Password == "change_me") Fail();
        var service = configuration.GetSection("ExternalPostgres:Service").Get<ExistingPostgresServiceIdentity>();
        var current = new LocalCredentialDatabase().Probe(connection, dataDirectory);
        // A null probe result leaves current?.ExistingService null, which differs from a bound
        // service, so the call fails before SystemIdentifier is read.
        if (service == null || current?.ExistingService != service || current.SystemIdentifier != configuration["ExternalPostgres:SystemIdentifier"]) Fail();
    }
    /// <summary>
    /// Every mismatch in this class surfaces under the same message code.
    /// </summary>
    private static void Fail() => throw new InvalidOperationException("local_credentials_existing_service_changed");
}
