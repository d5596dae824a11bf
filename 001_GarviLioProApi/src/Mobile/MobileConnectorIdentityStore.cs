/*
 * Keeps one P-256 ECDSA private key for the connector in a file encrypted with ASP.NET Core data
 * protection. LoadOrCreateAsync first takes an exclusive lock file. It then loads the stored key,
 * or generates one, writes it through a temporary file and a rename, and reads it back. Load
 * checks size, decryption and format before it hands back a key that the caller owns and disposes.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;

namespace GarviLio.Pro.Api.Mobile;

public sealed class MobileConnectorIdentityStore(
    IDataProtectionProvider provider,
    string protectedDirectory)
{
    /// <summary>
    /// The purpose string binds the ciphertext to this use, so data protected under any other
    /// purpose will not unprotect here.
    /// </summary>
    private readonly IDataProtector _protector = provider.CreateProtector(
        "GarviLio.Mobile.ConnectorIdentity.v1");
    public async Task<ECDsa> LoadOrCreateAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The protected directory must already exist; it is never created here.
        if (!Directory.Exists(protectedDirectory))
            throw new InvalidOperationException("mobile_connector_identity_directory_missing");
        var path = Path.Combine(protectedDirectory, "mobile-connector-identity.p256");
        // The lock stays held until the method returns, so concurrent callers cannot both find no
        // file and create two keys.
        await using var gate = await AcquireAsync(path + ".lock", cancellationToken);
        if (File.Exists(path)) return Load(path);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var bytes = key.ExportPkcs8PrivateKey();
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var protectedBytes = _protector.Protect(bytes);
            // CreateNew with a unique name never overwrites, and Flush(true) pushes the bytes to
            // disk before the rename makes the file visible.
            await using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                             FileShare.None, 4096, FileOptions.Asynchronous))
            {
                await file.WriteAsync(protectedBytes, cancellationToken);
                await file.FlushAsync(cancellationToken);
                file.Flush(true);
            }
            File.Move(temporary, path);
        }
        finally
        {
            // The plaintext key bytes are wiped whether or not the write succeeded, and any
            // leftover temporary file is removed.
            CryptographicOperations.ZeroMemory(bytes);
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        // The new key is read back through Load, so a freshly created key passes the same checks
        // as a stored one.
        return Load(path);
    }

    private ECDsa Load(string path)
    {
        byte[]? value = null;
        ECDsa? key = null;
        try
        {
            const int MaxProtectedBytes = 8 * 1024;
            var length = new FileInfo(path).Length;
            // Files outside 1 to 8192 bytes are rejected before any decryption.
            if (length is < 1 or > MaxProtectedBytes)
                throw new CryptographicException();
            value = _protector.Unprotect(File.ReadAllBytes(path));
            key = ECDsa.Create();
            key.ImportPkcs8PrivateKey(value, out var read);
            // Trailing bytes after the PKCS#8 data count as corruption, and PublicJwk's result is
            // discarded, so a key it cannot export fails through the catch.
            if (read != value.Length) throw new CryptographicException();
            Core.Ops.MobileConnectorProof.PublicJwk(key);
            return key;
        }
        catch { key?.Dispose(); throw new InvalidOperationException("mobile_connector_identity_unreadable"); }
        finally { if (value != null) CryptographicOperations.ZeroMemory(value); }
    }

    private static async Task<FileStream> AcquireAsync(string path, CancellationToken cancellationToken)
    {
        // Up to 30 tries, 100 ms apart, so a busy lock waits about 2.9 seconds before failing.
        for (var attempt = 0; attempt < 30; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                if (attempt == 29) throw new InvalidOperationException("mobile_connector_identity_busy");
                await Task.Delay(100, cancellationToken);
            }
        }
        throw new InvalidOperationException("mobile_connector_identity_busy");
    }
}
