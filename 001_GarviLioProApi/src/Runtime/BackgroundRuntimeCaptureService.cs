/*
 * Builds a BackgroundRuntimeSnapshot for a privileged handoff. It first proves the process runs
 * unimpersonated under a machine or domain account. It then checks that the database, signing key
 * and directories match what the running host uses. A maintenance lease is held for the whole run,
 * a fixed settings list is read twice, and any change seen in between throws
 * InvalidOperationException with a stable code instead of returning a snapshot.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using GarviLio.Pro.Api.Backup;
using GarviLio.Pro.Api.Data;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace GarviLio.Pro.Api.Runtime;

internal sealed class BackgroundRuntimeCaptureService
{
    /// <summary>
    /// Positions matter: index 0 is the connection string, 1 is the signing key and 7 is the
    /// managed-service flag.
    /// </summary>
    private static readonly string[] Keys = { "ConnectionStrings:GarviLio", "Jwt:SigningKey", "PostgresPortable:Enabled", "PostgresPortable:Port", "PostgresPortable:DataDirectory", "PostgresPortable:BinariesDirectory", "Backup:RecoveryDirectory", "Runtime:ManagedBackgroundService", "ExternalPostgres:Enabled", "ExternalPostgres:SystemIdentifier", "ExternalPostgres:Service:ServiceName", "ExternalPostgres:Service:ServiceCommand", "ExternalPostgres:Service:ControllerImage", "ExternalPostgres:Service:ServerImage", "ExternalPostgres:Service:DataDirectory" };
    private readonly IConfiguration _configuration; private readonly PostgresPortableManager _postgres; private readonly BackupRestoreService _backups; private readonly Db _database; private readonly BackupMaintenanceGate _maintenance; private readonly IOptionsMonitor<JwtBearerOptions> _authentication; private readonly BackgroundMachineSettingsCapture _machineSettings; private readonly BackgroundMobileConsentCapture? _mobileConsent;
    public BackgroundRuntimeCaptureService(IConfiguration configuration, PostgresPortableManager postgres, BackupRestoreService backups, Db database, BackupMaintenanceGate maintenance, IOptionsMonitor<JwtBearerOptions> authentication, BackgroundMachineSettingsCapture machineSettings, BackgroundMobileConsentCapture? mobileConsent = null)
    { _configuration = configuration; _postgres = postgres; _backups = backups; _database = database; _maintenance = maintenance; _authentication = authentication; _machineSettings = machineSettings; _mobileConsent = mobileConsent; }
    internal BackgroundRuntimeSnapshot Capture(string operationId)
    {
        // The round trip demands exactly 32 lowercase hex digits. An uppercase id still parses,
        // but ToString("N") emits lowercase, so the comparison fails.
        if (!Guid.TryParseExact(operationId, "N", out var operationGuid) || operationGuid.ToString("N") != operationId) throw new InvalidOperationException("background_capture_operation_invalid");
        if (!OperatingSystem.IsWindows()) throw new InvalidOperationException("background_capture_windows_required");
        // GetCurrent(true) returns null unless the thread is impersonating, so any non-null
        // identity means another account's token is in use.
        using var impersonation = WindowsIdentity.GetCurrent(true); if (impersonation != null) throw new InvalidOperationException("background_capture_original_user_required");
        using var identity = WindowsIdentity.GetCurrent();
        // S-1-5-21- SIDs belong to machine or domain accounts, so built-in identities such as
        // LocalSystem (S-1-5-18) are rejected.
        var runtimeSid = identity.User?.Value; if (runtimeSid == null || !runtimeSid.StartsWith("S-1-5-21-", StringComparison.Ordinal)) throw new InvalidOperationException("background_capture_original_user_required");
        // A null lease fails with backup_restore_busy. The using keeps the lease held until
        // Capture returns or throws.
        using var lease = _maintenance.TryEnterRequest() ?? throw new InvalidOperationException("backup_restore_busy");
        BackgroundRuntimeCaptureChecks.ConnectionIdentity(_configuration.GetConnectionString("GarviLio"), _database.EffectiveConnectionString);
        LocalCredentialIdentity? existingIdentity = null;
        // An external or pre-existing server must be identified by probing the live connection and
        // data directory. A null probe aborts the capture.
        if (_configuration.GetValue<bool>("ExternalPostgres:Enabled") || _postgres.UsesExistingServer)
        {
            existingIdentity = new LocalCredentialDatabase().Probe(_database.EffectiveConnectionString, _postgres.DataDirectory) ?? throw new InvalidOperationException("background_capture_database_identity_unverified");
        }
        if (existingIdentity?.ExistingService != null)
        {
            if (_postgres.OwnsProcess) throw new InvalidOperationException("background_capture_runtime_changed");
            ExistingPostgresConfiguration.ConfigureForInstall(_configuration, existingIdentity);
        }
        // Only the existing-service path records a settings hash here. That hash replaces the
        // reload token in the final change check.
        var firstMachineSettings = existingIdentity?.ExistingService != null ? _machineSettings.Read(_configuration).SettingsSha256 : null;
        var changeToken = _configuration.GetReloadToken() ?? throw new InvalidOperationException("background_capture_change_tracking_required");
        var first = ReadValues();
        // An absent flag or "false" passes. "true" or any unparsable value is rejected as not
        // standalone.
        if (first[7] != null && (!bool.TryParse(first[7], out var managedBackground) || managedBackground)) throw new InvalidOperationException("background_capture_standalone_required");
        // The snapshot always serializes port 5433, so any other runtime port is refused. A
        // standalone runtime must also be enabled and must match its configuration.
        if (_postgres.Port != 5433 || (existingIdentity?.ExistingService == null && (!_postgres.Enabled || !_postgres.ConfigurationMatchesRuntime))) throw new InvalidOperationException("background_capture_runtime_changed");
        BackgroundRuntimeCaptureChecks.ConnectionIdentity(first[0], _database.EffectiveConnectionString);
        var signingKey = first[1];
        // The key needs at least 32 UTF-8 bytes and must not contain the CHANGE_ME placeholder.
        // The JWT handler must also validate with a symmetric key so the two can be compared.
        if (string.IsNullOrWhiteSpace(signingKey) || Encoding.UTF8.GetByteCount(signingKey) < 32 || signingKey.Contains("CHANGE_ME", StringComparison.OrdinalIgnoreCase)
            || _authentication.Get(JwtBearerDefaults.AuthenticationScheme).TokenValidationParameters.IssuerSigningKey is not SymmetricSecurityKey configuredKey) throw new InvalidOperationException("background_capture_identity_mismatch");
        // Compares in constant time against the key the JWT handler actually uses. The temporary
        // byte copy is zeroed whether or not the keys match.
        var left = Encoding.UTF8.GetBytes(signingKey);
        try { if (!CryptographicOperations.FixedTimeEquals(left, configuredKey.Key)) throw new InvalidOperationException("background_capture_identity_mismatch"); }
        finally { CryptographicOperations.ZeroMemory(left); }
        var dataDirectory = existingIdentity?.ExistingService?.DataDirectory ?? BackgroundRuntimeCaptureChecks.DirectoryPath(_postgres.DataDirectory, true);
        var recoveryDirectory = BackgroundRuntimeCaptureChecks.DirectoryPath(_backups.RecoveryDirectory, false);
        var binariesDirectory = BackgroundRuntimeCaptureChecks.DirectoryPath(_postgres.BinariesDirectory, true);
        // Appending the separator prevents false matches: C:\data and C:\data2 do not overlap, but
        // C:\data and C:\data\rec do.
        if (dataDirectory.Equals(recoveryDirectory, StringComparison.OrdinalIgnoreCase) || dataDirectory.StartsWith(recoveryDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || recoveryDirectory.StartsWith(dataDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("background_capture_overlapping_state");
        if (existingIdentity?.ExistingService == null) BackgroundRuntimeCaptureChecks.ExistingCluster(dataDirectory);
        var openedStatePathOrigins = _machineSettings.Read(_configuration);
        // Final recheck: settings must be unchanged by hash or reload token, and both ReadValues
        // results must be equal ordinally (null entries compare equal). A standalone runtime must
        // still match, and maintenance must not be blocked.
        if ((firstMachineSettings is null ? changeToken.HasChanged : firstMachineSettings != openedStatePathOrigins.SettingsSha256)
            || !first.SequenceEqual(ReadValues(), StringComparer.Ordinal) || (existingIdentity?.ExistingService == null && !_postgres.ConfigurationMatchesRuntime) || _maintenance.IsBlocked)
            throw new InvalidOperationException("background_capture_runtime_changed");
        // Mobile consent is captured last and is null when no BackgroundMobileConsentCapture was
        // supplied.
        return new BackgroundRuntimeSnapshot(operationId, runtimeSid, first[0]!, signingKey, dataDirectory, recoveryDirectory, binariesDirectory, openedStatePathOrigins, _mobileConsent?.Capture(), existingIdentity?.ExistingService, existingIdentity?.SystemIdentifier);
    }
    private string?[] ReadValues()
    {
        // Missing keys yield null entries; any value over 16384 characters aborts the capture.
        var values = Keys.Select(key => _configuration[key]).ToArray();
        if (values.Any(value => value?.Length > 16384)) throw new InvalidOperationException("background_capture_settings_size");
        return values;
    }
}
