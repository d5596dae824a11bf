using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GarviLio.Pro.Api.Licensing;

public sealed class LocalLicenseState
{
    public string? Token { get; set; }
    /// <summary>
    /// The key the desktop activated with; the mobile licence renewal checks it again.
    /// </summary>
    public string? LicenseKey { get; set; }
}

/// <summary>
/// Reads the licence state the desktop stores after activation: a DPAPI (LocalMachine) file in
/// CommonApplicationData\DorleRa. Nothing stored, or a file that cannot be read, gives null.
/// </summary>
public sealed class LocalLicenseStateStore : ILocalLicenseStateReader
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GarviLio.PRO.LicenseState.v2");
    private static readonly JsonSerializerOptions SerializerOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private static readonly string StatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorleRa", "license-state-v2.dat");

    public LocalLicenseState? Load()
    {
        // DPAPI exists only on Windows, so elsewhere no state can be read.
        if (!OperatingSystem.IsWindows() || !File.Exists(StatePath)) return null;
        try
        {
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(StatePath), Entropy, DataProtectionScope.LocalMachine);
            return JsonSerializer.Deserialize<LocalLicenseState>(plain, SerializerOptions);
        }
        catch
        {
            return null;
        }
    }
}
