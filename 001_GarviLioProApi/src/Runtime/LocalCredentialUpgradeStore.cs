/*
 * Keeps an encrypted journal of a credential change beside the machine settings file so the change
 * can be finished after an interruption. Lock prepares a credential-upgrade directory restricted
 * to the current user, SYSTEM and Administrators, and holds an exclusive lock file for the whole
 * sequence. Write stores the journal with DPAPI, Read decrypts and validates it, Publish swaps in
 * the journal's new settings bytes, and Complete deletes the journal. Settings are written through
 * a flushed temporary file and File.Replace, and buffers holding settings or plaintext are zeroed
 * after use.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GarviLio.Pro.Api.Runtime;

[SupportedOSPlatform("windows")]
internal sealed class LocalCredentialUpgradeStore
{
    private readonly string settingsPath;
    private const int MaximumBytes = 4_500_000;

    public LocalCredentialUpgradeStore(string settingsPath) => this.settingsPath = settingsPath;

    private string Root => Path.Combine(Path.GetDirectoryName(settingsPath)!, "credential-upgrade");
    private string Pending => Path.Combine(Root, "pending.dpapi");
    /// <summary>
    /// True for anything at the pending path, even a directory, which Read and Complete later
    /// reject; only a missing file or directory gives false.
    /// </summary>
    internal bool HasPending
    {
        get { try { File.GetAttributes(Pending); return true; } catch (FileNotFoundException) { return false; } catch (DirectoryNotFoundException) { return false; } }
    }
    /// <summary>
    /// Ties the DPAPI protection to the full settings path, so a journal written for one settings
    /// file will not decrypt for another.
    /// </summary>
    private byte[] Entropy => Encoding.UTF8.GetBytes("GarviLio.LocalCredentials.v1:" + Path.GetFullPath(settingsPath));

    /// <summary>
    /// The returned stream is the lock: FileShare.None makes another Lock fail while it is open,
    /// and disposing it releases the lock.
    /// </summary>
    internal IDisposable Lock()
    {
        BackgroundRuntimeCaptureChecks.DirectoryPath(Path.GetDirectoryName(settingsPath), true);
        using var identity = WindowsIdentity.GetCurrent();
        var sid = identity.User?.Value ?? throw new InvalidOperationException("local_credentials_original_user_required");
        var descriptor = new DirectorySecurity();
        // Owner and group are the current user. The protected DACL grants full access, inherited
        // by child files and folders, only to that user, SYSTEM and built-in Administrators. It
        // applies only when the directory is created here.
        descriptor.SetSecurityDescriptorSddlForm($"O:{sid}G:{sid}D:P(A;OICI;FA;;;{sid})(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)");
        var directory = new DirectoryInfo(Root);
        if (!directory.Exists) directory.Create(descriptor);
        BackgroundRuntimeCaptureChecks.DirectoryPath(Root, true);
        // An existing directory keeps its own security, so its owner and every allow entry are
        // checked; S-1-5-18 is LocalSystem and S-1-5-32-544 is Administrators.
        var rawDescriptor = new System.Security.AccessControl.RawSecurityDescriptor(directory.GetAccessControl().GetSecurityDescriptorBinaryForm(), 0);
        if (rawDescriptor.Owner?.Value != sid) throw new InvalidOperationException("local_credentials_storage_invalid");
        foreach (System.Security.AccessControl.QualifiedAce ace in rawDescriptor.DiscretionaryAcl)
            if (ace.AceQualifier == System.Security.AccessControl.AceQualifier.AccessAllowed && ace.SecurityIdentifier.Value != sid && ace.SecurityIdentifier.Value is not ("S-1-5-18" or "S-1-5-32-544"))
                throw new InvalidOperationException("local_credentials_storage_invalid");
        var lockPath = Path.Combine(Root, "upgrade.lock");
        AssertRegular(lockPath);
        return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    internal byte[] ReadSettings() => ReadBounded(settingsPath);

    /// <summary>
    /// Requires the settings file to be byte-for-byte unchanged, then writes those same bytes back
    /// through the temporary-file and File.Replace path that Publish uses. A replace that fails
    /// therefore shows up while the content is still the original.
    /// </summary>
    internal void CheckPublication(byte[] original)
    {
        var current = ReadSettings();
        try
        {
            if (!current.AsSpan().SequenceEqual(original)) throw new InvalidOperationException("local_credentials_settings_changed");
            var candidate = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".json");
            using (var stream = new FileStream(candidate, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(original); stream.Flush(true); }
            File.Replace(candidate, settingsPath, null);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(current);
        }
    }

    internal CredentialUpgradeJournal Read()
    {
        var protectedBytes = ReadBounded(Pending);
        var json = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
        try
        {
            // The decrypted length is checked as well, since it differs from the encrypted file's
            // length.
            if (json.Length > MaximumBytes) throw new InvalidOperationException("local_credentials_journal_invalid");
            var journal = JsonSerializer.Deserialize<CredentialUpgradeJournal>(json)
                ?? throw new InvalidOperationException("local_credentials_journal_invalid");
            // A journal of another version or for another settings path is refused even though it
            // decrypted.
            if (journal.Version != 1 || journal.SettingsPath != Path.GetFullPath(settingsPath))
                throw new InvalidOperationException("local_credentials_journal_invalid");
            return journal;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(json);
        }
    }

    internal void Write(CredentialUpgradeJournal journal)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(journal);
        try
        {
            var protectedBytes = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
        var candidate = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".pending");
        using (var stream = new FileStream(candidate, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(protectedBytes); stream.Flush(true); }
        // File.Move without overwrite throws if a pending journal already exists, so an unfinished
        // journal is never replaced. The flushed temporary file means the final name never holds
        // partial content.
        File.Move(candidate, Pending);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(json);
        }
    }

    internal void Publish(CredentialUpgradeJournal journal)
    {
        var original = Convert.FromBase64String(journal.OriginalSettings);
        var replacement = Convert.FromBase64String(journal.NewSettings);
        var current = ReadSettings();
        try
        {
            // If the file already holds the new bytes, an earlier run published them and nothing
            // is written; content that is neither the original nor the new bytes is refused.
            if (current.AsSpan().SequenceEqual(replacement)) return;
            if (!current.AsSpan().SequenceEqual(original)) throw new InvalidOperationException("local_credentials_settings_changed");
            var candidate = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".json");
            using (var stream = new FileStream(candidate, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(replacement); stream.Flush(true); }
            File.Replace(candidate, settingsPath, null);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(original);
            CryptographicOperations.ZeroMemory(replacement);
            CryptographicOperations.ZeroMemory(current);
        }
    }

    internal void Complete()
    {
        // A missing file passes this check, and File.Delete does not throw for a missing file in
        // an existing directory.
        AssertRegular(Pending);
        File.Delete(Pending);
    }

    /// <summary>
    /// Each section and key is found case-insensitively and keeps the spelling found. For example,
    /// {"connectionStrings":{"garvilio":"..."}} keeps those names and gets the new value.
    /// SingleOrDefault throws if two keys differ only in case.
    /// </summary>
    internal static byte[] WithConnection(byte[] source, string connection, ExistingPostgresServiceIdentity existingService = null, string systemIdentifier = null)
    {
        using var document = MachineSettingsJson.Parse(source);
        var root = JsonNode.Parse(MachineSettingsJson.Content(source).Span, documentOptions: new JsonDocumentOptions { MaxDepth = 32 })?.AsObject()
            ?? throw new InvalidOperationException("local_credentials_settings_invalid");
        var sectionName = root.Select(p => p.Key).SingleOrDefault(p => p.Equals("ConnectionStrings", StringComparison.OrdinalIgnoreCase)) ?? "ConnectionStrings";
        var connections = root[sectionName] as JsonObject;
        if (connections is null)
        {
            // A section that is present but is not an object is rejected, not replaced.
            if (root[sectionName] is not null) throw new InvalidOperationException("local_credentials_settings_invalid");
            connections = new JsonObject();
            root[sectionName] = connections;
        }
        var name = connections.Select(p => p.Key).SingleOrDefault(p => p.Equals("GarviLio", StringComparison.OrdinalIgnoreCase)) ?? "GarviLio";
        connections[name] = connection;
        // With an existing service, ExternalPostgres is replaced by Enabled true, the system
        // identifier and the service identity. PostgresPortable.Enabled is set to false, and that
        // section is created if needed.
        if (existingService is not null)
        {
            var key = root.Select(p => p.Key).SingleOrDefault(p => p.Equals("ExternalPostgres", StringComparison.OrdinalIgnoreCase)) ?? "ExternalPostgres";
            root[key] = JsonSerializer.SerializeToNode(new { Enabled = true, SystemIdentifier = systemIdentifier, Service = existingService });
            var portableKey = root.Select(p => p.Key).SingleOrDefault(p => p.Equals("PostgresPortable", StringComparison.OrdinalIgnoreCase)) ?? "PostgresPortable";
            var portable = root[portableKey] as JsonObject;
            if (portable is null)
            {
                if (root[portableKey] is not null) throw new InvalidOperationException("local_credentials_settings_invalid");
                portable = new JsonObject();
                root[portableKey] = portable;
            }
            var enabled = portable.Select(p => p.Key).SingleOrDefault(p => p.Equals("Enabled", StringComparison.OrdinalIgnoreCase)) ?? "Enabled";
            portable[enabled] = false;
        }
        return Encoding.UTF8.GetBytes(root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    private static byte[] ReadBounded(string path)
    {
        AssertRegular(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Accepts 1 to 4,500,000 bytes; ReadExactly fills the whole buffer or throws.
        if (stream.Length is < 1 or > MaximumBytes) throw new InvalidOperationException("local_credentials_file_invalid");
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    private static void AssertRegular(string path)
    {
        // A missing path passes and is left to the caller's open or delete; an existing directory
        // or reparse point, such as a symbolic link, is rejected.
        if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            throw new InvalidOperationException("local_credentials_storage_invalid");
    }
}

/// <summary>
/// Write serialises it to JSON; OriginalSettings and NewSettings carry whole settings files as
/// Base64, which Publish decodes and compares.
/// </summary>
internal sealed class CredentialUpgradeJournal
{
    public int Version { get; set; } = 1;
    public bool ProofByAuthentication { get; set; }
    public string SettingsPath { get; set; } = "";
    public string DataDirectory { get; set; } = "";
    public string SystemIdentifier { get; set; } = "";
    public string OldConnection { get; set; } = "";
    public string NewConnection { get; set; } = "";
    public string Verifier { get; set; } = "";
    public string OriginalSettings { get; set; } = "";
    public string NewSettings { get; set; } = "";
    public ExistingPostgresServiceIdentity ExistingService { get; set; }
}
