/*
 * Identifies the machine by a SHA-256 hex digest of the Windows MachineGuid, or of the machine
 * name if the registry read fails. GetFingerprint checks an in-memory value, then a cache file
 * under common application data, and only then computes and saves a new digest.
 * GetLegacyFingerprint reads its own cache file, or hashes a composite of GUID, machine name, OS
 * version, BIOS serial and processor ID, without saving or remembering the result.
 */
using System.Management;
using System.Security.Cryptography;
using System.Text;
using GarviLio.Pro.Core.Services;

namespace DorleRa.Ops;

public sealed class MachineFingerprintService : IMachineFingerprintService
{
    private static readonly string CachePath = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "DorleRa",
        "machine-fingerprint-v2.cache");

    private static readonly string LegacyCachePath = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "DorleRa",
        "machine-fingerprint.cache");

    /// <summary>
    /// Holds the fingerprint after the first lookup, so later calls on this instance skip file and
    /// registry access.
    /// </summary>
    private string? _cachedFingerprint;

    public string GetFingerprint()
    {
        if (_cachedFingerprint != null)
        {
            return _cachedFingerprint;
        }

        var cached = LoadCachedFingerprint(CachePath);
        if (cached != null)
        {
            _cachedFingerprint = cached;
            return cached;
        }

        var fresh = ComputeFingerprint();
        // Saving is best effort; if it fails, the next instance computes the digest again from the
        // registry.
        SaveCachedFingerprint(fresh);
        _cachedFingerprint = fresh;
        return fresh;
    }

    private static string ComputeFingerprint()
    {
        using var sha = SHA256.Create();
        // Convert.ToHexString yields 64 uppercase hex characters, which matches what
        // LoadCachedFingerprint accepts.
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(ReadMachineGuid())));
    }

    public string GetLegacyFingerprint()
    {
        var cached = LoadCachedFingerprint(LegacyCachePath);
        if (cached != null)
        {
            return cached;
        }

        // Fields are joined with '|' in a fixed order; changing the order or any field changes the
        // resulting hash.
        var raw = $"{ReadMachineGuid()}|{Environment.MachineName}|{Environment.OSVersion.VersionString}|{ReadBiosSerial()}|{ReadProcessorId()}";
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw)));
    }

    /// <summary>
    /// Slicing ten characters cannot fail, because every fingerprint is a 64-character digest from
    /// ComputeFingerprint or a validated cache file.
    /// </summary>
    public string GetShortId() => GetFingerprint()[..10];

    private static string? LoadCachedFingerprint(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var value = File.ReadAllText(path).Trim();
            // Only a 64-character hex value, the length of a SHA-256 digest in hex, is accepted;
            // anything else, including a damaged file, counts as no cache.
            if (value.Length == 64 && value.All(char.IsAsciiHexDigit))
            {
                return value;
            }
        }
        catch
        {
            // Do not fail licensing or startup because the cache is unavailable.
        }

        return null;
    }

    private static void SaveCachedFingerprint(string fingerprint)
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(CachePath)!);
            File.WriteAllText(CachePath, fingerprint);
        }
        catch
        {
            // Dynamic fingerprinting remains available if the cache directory is not writable.
        }
    }

    private static string ReadMachineGuid()
    {
        try
        {
            // The 64-bit registry view is read so a 32-bit process sees the same MachineGuid as a
            // 64-bit one.
            using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
            var value = key?.GetValue("MachineGuid")?.ToString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }
        catch
        {
            // Fallback below keeps activation deterministic enough if registry read fails.
        }

        return Environment.MachineName;
    }

    private static string ReadBiosSerial()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS");
            foreach (ManagementBaseObject item in searcher.Get())
            {
                var value = item["SerialNumber"]?.ToString()?.Trim();
                // Returns the first non-empty serial that is not the firmware placeholder text;
                // otherwise 'unknown-bios'.
                if (!string.IsNullOrWhiteSpace(value) &&
                    !string.Equals(value, "To be filled by O.E.M.", StringComparison.OrdinalIgnoreCase))
                {
                    return value;
                }
            }
        }
        catch
        {
            // Some locked-down Windows machines block WMI for normal users.
        }

        return "unknown-bios";
    }

    private static string ReadProcessorId()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
            foreach (ManagementBaseObject item in searcher.Get())
            {
                var value = item["ProcessorId"]?.ToString()?.Trim();
                // The first non-empty processor ID wins; with several processors the rest are
                // ignored.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
        }
        catch
        {
            // Some locked-down Windows machines block WMI for normal users.
        }

        return "unknown-cpu";
    }
}
