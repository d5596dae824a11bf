/*
 * Keeps one MobileConnectorSetup in a single file inside a configured directory, encrypted with
 * Windows DPAPI at machine scope plus a fixed entropy value. Read decrypts and deserializes it and
 * returns null only when the file does not exist. WriteAsync serializes and encrypts the setup,
 * writes it to a uniquely named temporary file, then moves that file over the target. Both methods
 * zero the plaintext JSON buffer afterwards, and both throw off Windows, though Read does so only
 * once a file exists.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GarviLio.Pro.Api.Mobile;

public sealed class MobileConnectorSetupStore
{
    // Stable, DPAPI-specific context. Do not make it process-specific.
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("GarviLio.Mobile.ConnectorSetup.v1");

    private string _directory;

    public MobileConnectorSetupStore(string directory)
    {
        _directory = directory;
    }

    public string Pathname => Path.Combine(_directory, "mobile-connector-setup.dat");

    // Returns null only when no setup has been provisioned. Corrupt,
    // unreadable protected material is never treated as "absent".
    public MobileConnectorSetup? Read()
    {
        if (!File.Exists(Pathname)) return null;
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("mobile_connector_windows_required");

        byte[]? json = null;
        try
        {
            // The protected file is expected to be small; reject an
            // unexpected size before ProtectedData allocates an array of
            // that length.
            long length = new FileInfo(Pathname).Length;
            // The accepted range is 1 to 65,536 bytes; an empty or larger file throws
            // CryptographicException, so it surfaces as corrupt rather than as absent.
            if (length < 1 || length > 64 * 1024)
                throw new CryptographicException();

            json = ProtectedData.Unprotect(
                File.ReadAllBytes(Pathname), Entropy,
                DataProtectionScope.LocalMachine);
            // A file holding the JSON literal null deserializes to null and is turned into an
            // exception, which keeps null reserved for a missing file.
            return JsonSerializer.Deserialize<MobileConnectorSetup>(json)
                ?? throw new InvalidOperationException("mobile_connector_setup_invalid");
        }
        finally
        {
            if (json is not null)
                CryptographicOperations.ZeroMemory(json);
        }
    }

    public async Task WriteAsync(
        MobileConnectorSetup setup, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("mobile_connector_windows_required");
        // Do not create the configured directory here.
        if (!Directory.Exists(_directory))
            throw new InvalidOperationException("mobile_connector_setup_directory_missing");

        byte[]? json = JsonSerializer.SerializeToUtf8Bytes(setup);
        // The "N" format gives 32 hex digits without hyphens, so each write gets its own temporary
        // name, and FileMode.CreateNew fails rather than overwrite an existing file.
        string temporary = Pathname + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            byte[] encrypted = ProtectedData.Protect(
                json, Entropy, DataProtectionScope.LocalMachine);
            await using (var file = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                4096, FileOptions.Asynchronous))
            {
                await file.WriteAsync(encrypted, cancellationToken);
                await file.FlushAsync(cancellationToken);
                // Flush(true) asks the operating system to write the bytes through to disk before
                // the move, so the renamed file holds the full content.
                file.Flush(true);
            }

            // The move overwrites any existing setup, so a reader sees either the old file or the
            // new one, never a partly written one.
            File.Move(temporary, Pathname, true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(json);
            // After a successful move the temporary file no longer exists; if any earlier step
            // failed, the leftover is removed here.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
