using System.Security.Cryptography;
using GarviLio.Pro.Core.Runtime;
using GarviLio.Pro.Core.Runtime.Handoff;

namespace DorleRa.Runtime;

/// <summary>
/// Upgrades the managed background service before the client applies a downloaded release.
/// </summary>
public static class BackgroundPackageUpgrade
{
    /// <summary>
    /// The package must hash to the release's SHA-256 and be newer than this client; the approved
    /// broker then moves the service to this installation's payload.
    /// </summary>
    public static async Task ApplyServiceAsync(string package, string sha256, string version, CancellationToken token)
    {
        if (!OperatingSystem.IsWindows()) throw new InvalidOperationException("background_update_service_failed");
        byte[] hash;
        try
        {
            await using var stream = File.OpenRead(package);
            hash = await SHA256.HashDataAsync(stream, token);
        }
        catch (IOException)
        {
            throw new InvalidOperationException("background_update_package_invalid");
        }
        if (!string.Equals(Convert.ToHexString(hash), sha256, StringComparison.OrdinalIgnoreCase)
            || !ManagedApiVersionPolicy.NeedsUpgrade(version, ApiClientHeaders.CurrentClientVersion()))
            throw new InvalidOperationException("background_update_package_invalid");
        await BackgroundBrokerLauncher.UpgradeCurrentPayloadAsync(token);
    }
}
