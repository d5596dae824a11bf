using System.Runtime.Versioning;
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration.Json;

namespace GarviLio.Pro.Api.Runtime;

/// <summary>
/// SettingsSha256 is the hash of the machine settings file; Origins tells, per state path, whether
/// the machine file ("machine"), another source ("other") or nothing ("default") sets it.
/// </summary>
internal sealed record BackgroundStatePathEvidence(string SettingsSha256, IReadOnlyDictionary<string, string> Origins);

[SupportedOSPlatform("windows")]
internal sealed class BackgroundMachineSettingsCapture
{
    private static readonly string[] StatePaths = ["PostgresPortable:DataDirectory", "PostgresPortable:BinariesDirectory", "Backup:RecoveryDirectory"];

    internal BackgroundStatePathEvidence Read(IConfiguration configuration)
    {
        if (!File.Exists(ApiHost.MachineSettingsPath)) throw new InvalidOperationException("background_capture_machine_settings_required");
        var providers = (configuration as IConfigurationRoot ?? throw new InvalidOperationException("background_capture_change_tracking_required")).Providers.Reverse().ToArray();
        // The last provider that holds a key wins, as in configuration itself.
        var origins = StatePaths.ToDictionary(key => key, key => providers.FirstOrDefault(provider => provider.TryGet(key, out _)) switch
        {
            null => "default",
            JsonConfigurationProvider json when json.Source.Path == Path.GetFileName(ApiHost.MachineSettingsPath) => "machine",
            _ => "other"
        });
        return new(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(ApiHost.MachineSettingsPath))).ToLowerInvariant(), origins);
    }
}
