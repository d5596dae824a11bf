/*
 * Builds a hex SHA-256 machine fingerprint for licensing in two forms: a current one from the
 * Windows MachineGuid alone, and a legacy one that also mixes in host name, OS version, BIOS
 * serial and processor id. The current value is looked up first in an instance field, then in a
 * cache file under the common application data folder. Only when both are empty is it computed and
 * written to that file. The legacy value is read from its own older cache file but is never saved
 * there. Each registry, WMI and file access swallows its exceptions and falls back to a
 * placeholder or a recomputation.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace GarviLio.Pro.Api.Licensing
{
    public sealed class LocalMachineFingerprintService : ILicenseMachineFingerprint
    {
        private static readonly string CachePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "DorleRa",
            "machine-fingerprint-v2.cache");

        private static readonly string LegacyCachePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "DorleRa",
            "machine-fingerprint.cache");

        /// <summary>
        /// Per-instance memo only; a new instance starts empty and goes back to the disk cache.
        /// </summary>
        private string? _cachedFingerprint;

        /// <summary>v2: SHA256(MachineGuid) only — stable across service restarts; cached to disk.</summary>
        public string GetFingerprint()
        {
            if (_cachedFingerprint is not null)
                return _cachedFingerprint;

            // A cache file that does not hold exactly 64 hex digits counts as absent, so the value
            // is recomputed and the file overwritten.
            var diskCached = LoadCachedFingerprint(CachePath);
            if (diskCached is not null)
            {
                _cachedFingerprint = diskCached;
                return diskCached;
            }

            var fingerprint = ComputeFingerprint();
            // If the write fails it is ignored, and the next process recomputes; the result
            // matches as long as the MachineGuid (or host name fallback) is unchanged.
            SaveCachedFingerprint(fingerprint);
            _cachedFingerprint = fingerprint;
            return fingerprint;
        }

        private static string ComputeFingerprint()
        {
            var source = ReadMachineGuid();
            // The 32-byte digest becomes 64 uppercase hex characters, which is the shape
            // LoadCachedFingerprint accepts.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
        }

        /// <summary>Legacy v1 — MachineGuid + hostname + OS + BIOS serial + CPU id (volatile on some servers).</summary>
        public string GetLegacyFingerprint()
        {
            // Without a legacy cache file the value is recomputed on every call, including both
            // WMI queries, and is never stored.
            var cached = LoadCachedFingerprint(LegacyCachePath);
            if (cached is not null)
                return cached;

            // A field that cannot be read contributes its placeholder, so off Windows the source
            // is the host name twice, the OS string, "unknown-bios" and "unknown-cpu", joined by
            // '|'.
            var source = $"{ReadMachineGuid()}|{Environment.MachineName}|{Environment.OSVersion.VersionString}|{ReadBiosSerial()}|{ReadProcessorId()}";
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
        }

        private static string? LoadCachedFingerprint(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return null;

                var value = File.ReadAllText(path).Trim();
                // Trim drops a trailing newline; letter case is not checked, so a lowercase value
                // is returned as written.
                if (value.Length == 64 && value.All(c => char.IsAsciiHexDigit(c)))
                    return value;
            }
            catch
            {
                // ignore
            }

            return null;
        }

        private static void SaveCachedFingerprint(string fingerprint)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
                File.WriteAllText(CachePath, fingerprint);
            }
            catch
            {
                // ignore
            }
        }

        private static string ReadMachineGuid()
        {
            // Whenever the registry value is unavailable or blank, the host name is used instead,
            // so renaming the machine changes the fingerprint.
            if (!OperatingSystem.IsWindows())
                return Environment.MachineName;

            try
            {
                // The 64-bit view is requested so a 32-bit process reads the real key rather than
                // the redirected one.
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var cryptoKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                var guid = cryptoKey?.GetValue("MachineGuid")?.ToString();
                if (!string.IsNullOrWhiteSpace(guid))
                    return guid.Trim();
            }
            catch
            {
                // fall through
            }

            return Environment.MachineName;
        }

        private static string ReadBiosSerial()
        {
            if (!OperatingSystem.IsWindows())
                return "unknown-bios";

            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS");
                foreach (ManagementBaseObject bios in searcher.Get())
                {
                    var serial = bios["SerialNumber"]?.ToString()?.Trim();
                    // The first BIOS entry with a non-blank serial that is not the firmware
                    // placeholder wins; otherwise the fallback text is returned.
                    if (!string.IsNullOrWhiteSpace(serial) &&
                        !string.Equals(serial, "To be filled by O.E.M.", StringComparison.OrdinalIgnoreCase))
                    {
                        return serial;
                    }
                }
            }
            catch
            {
                // ignore
            }

            return "unknown-bios";
        }

        private static string ReadProcessorId()
        {
            if (!OperatingSystem.IsWindows())
                return "unknown-cpu";

            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
                // On machines reporting several processors, only the first non-blank id returned
                // by the query is used.
                foreach (ManagementBaseObject cpu in searcher.Get())
                {
                    var id = cpu["ProcessorId"]?.ToString()?.Trim();
                    if (!string.IsNullOrWhiteSpace(id))
                        return id;
                }
            }
            catch
            {
                // ignore
            }

            return "unknown-cpu";
        }
    }
}
