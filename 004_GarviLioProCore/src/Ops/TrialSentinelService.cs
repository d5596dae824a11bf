/*
 * Records that this machine has started a trial by storing the same serialized record in two
 * places: a hidden file under the common application data folder and, on Windows, a 64-bit HKLM
 * registry value. On Windows both copies are encrypted with machine-scope DPAPI plus fixed
 * entropy; elsewhere the file holds plain JSON. Every write and read swallows exceptions, so an
 * unreadable, undecryptable or missing copy reads as absent. Callers record with MarkTrialUsed,
 * then ask HasTrialBeenUsed whether any copy exists or DetectSentinelTampering whether exactly one
 * does.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace GarviLio.Pro.Core.Ops;

/// <summary>
/// Maintains a trial-state record in two companion locations:
///   1. Hidden file at C:\ProgramData\DorleRa\.trial-sentinel (DPAPI + entropy)
///   2. Registry HKLM\SOFTWARE\GarviLio\PRO\TrialState (64-bit view, DPAPI + entropy)
///
/// DetectSentinelTampering() returns true when only one of the two records is present.
/// </summary>
public static class TrialSentinelService
{
    /// <summary>
    /// Protect and unprotect must use the same entropy; changing it makes every existing record
    /// undecryptable, and such a record then counts as absent.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GarviLio.PRO.TrialSentinel.v1");
    private static readonly string SentinelDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "DorleRa");
    private static readonly string SentinelPath = Path.Combine(SentinelDir, ".trial-sentinel");
    private const string RegistryPath = @"SOFTWARE\GarviLio\PRO";
    private const string RegistryValueName = "TrialState";

    /// <summary>
    /// Overwrites any earlier record in both places; MarkedAtUtc comes from the clock at this call,
    /// not from the arguments.
    /// </summary>
    public static void MarkTrialUsed(string machineFingerprint, DateTimeOffset trialStartedAt, DateTimeOffset trialExpiresAt)
    {
        TrialSentinelData data = new()
        {
            MachineFingerprint = machineFingerprint,
            TrialStartedAt = trialStartedAt,
            TrialExpiresAt = trialExpiresAt,
            MarkedAtUtc = DateTimeOffset.UtcNow,
        };

        WriteSentinelFile(data);
        if (OperatingSystem.IsWindows())
        {
            WriteRegistrySentinel(data);
        }
    }

    /// <summary>True if either sentinel file OR registry key indicates a trial has been issued before.</summary>
    public static bool HasTrialBeenUsed()
    {
        // A readable file returns true at once, so the registry is read only when the file copy is
        // absent.
        if (ReadSentinelFile() is not null) return true;
        return OperatingSystem.IsWindows() && ReadRegistrySentinel() is not null;
    }

    /// <summary>
    /// Detects simple tampering: file gone but registry exists, or vice-versa.
    /// Returns true when the sentinel state is internally inconsistent.
    /// </summary>
    public static bool DetectSentinelTampering()
    {
        TrialSentinelData? fromFile     = ReadSentinelFile();
        // Both reads go through the same swallow-and-null paths, so a corrupted copy counts the
        // same as a deleted one.
        TrialSentinelData? fromRegistry = OperatingSystem.IsWindows() ? ReadRegistrySentinel() : null;

        bool fileExists     = fromFile is not null;
        bool registryExists = fromRegistry is not null;

        // Mismatch: one side has the record, the other doesn't.
        bool mismatch = fileExists != registryExists;
        // Example: file present but registry value deleted gives true; both present or both absent
        // gives false.
        if (mismatch) return true;

        return false;
    }

    private static void WriteSentinelFile(TrialSentinelData data)
    {
        try
        {
            Directory.CreateDirectory(SentinelDir);
            byte[] json = JsonSerializer.SerializeToUtf8Bytes(data);
            // Machine scope ties decryption to this computer rather than to the writing user, so
            // other accounts here can read the record.
            byte[] encrypted = OperatingSystem.IsWindows()
                ? ProtectedData.Protect(json, Entropy, DataProtectionScope.LocalMachine)
                : json;
            File.WriteAllBytes(SentinelPath, encrypted);

            // Hide the file so end users don't see it in Explorer.
            if (OperatingSystem.IsWindows())
            {
                FileAttributes attrs = File.GetAttributes(SentinelPath);
                File.SetAttributes(SentinelPath, attrs | FileAttributes.Hidden | FileAttributes.System);
            }
        }
        catch { /* non-blocking */ }
    }

    private static TrialSentinelData? ReadSentinelFile()
    {
        try
        {
            if (!File.Exists(SentinelPath))
            {
                return null;
            }

            byte[] encrypted = File.ReadAllBytes(SentinelPath);
            // Decryption fails on a file copied from another machine or written with other
            // entropy; the catch then reports no record.
            byte[] json = OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.LocalMachine)
                : encrypted;
            return JsonSerializer.Deserialize<TrialSentinelData>(json);
        }
        catch { return null; }
    }

    private static void WriteRegistrySentinel(TrialSentinelData data)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            using RegistryKey? key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .CreateSubKey(RegistryPath, true);
            // CreateSubKey creates the PRO key when it is missing and throws when the process
            // lacks write access, which the catch swallows.
            if (key is null)
            {
                return;
            }

            byte[] json      = JsonSerializer.SerializeToUtf8Bytes(data);
            byte[] encrypted = ProtectedData.Protect(json, Entropy, DataProtectionScope.LocalMachine);
            key.SetValue(RegistryValueName, encrypted, RegistryValueKind.Binary);
        }
        catch { /* non-blocking */ }
    }

    private static TrialSentinelData? ReadRegistrySentinel()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using RegistryKey? key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(RegistryPath, false);
            // A missing key yields null through the null-conditional, and a value of another kind
            // fails the byte[] test; both read as no record.
            object? raw = key?.GetValue(RegistryValueName);
            if (raw is not byte[] encrypted)
            {
                return null;
            }

            byte[] json = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.LocalMachine);
            return JsonSerializer.Deserialize<TrialSentinelData>(json);
        }
        catch { return null; }
    }
}

/// <summary>
/// Serialized with default JsonSerializer options, so property names are written exactly as
/// declared.
/// </summary>
public sealed class TrialSentinelData
{
    public string MachineFingerprint { get; set; } = "";
    public DateTimeOffset TrialStartedAt { get; set; }
    public DateTimeOffset TrialExpiresAt { get; set; }
    public DateTimeOffset MarkedAtUtc { get; set; }
}
