/*
 * Checks that the elevated background installer is approved for a product version and, if so,
 * returns an open read stream of its executable. OpenApprovedCore reads a small JSON approval file
 * under the common application data folder and takes the expected SHA-256 from it through
 * ReadHash. It then opens the executable under Program Files and compares its hash. Before either
 * file is opened, AssertProtectedPath walks from the file up to its root folder, checking reparse
 * points, owners and access entries. Every rejection surfaces as the same exception from Invalid.
 */
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.Versioning;
using System.Text.Json;

namespace GarviLio.Pro.Core.Runtime.Handoff;

[SupportedOSPlatform("windows")]
internal static class BackgroundBrokerApproval
{
    /// <summary>
    /// Drops build metadata after the first '+'. It then accepts only 1–64 characters that start
    /// with a digit, contain no "..", and use ASCII letters, digits, '-' or '.'. For example,
    /// "2.3.1-beta+abc" yields "2.3.1-beta", while "2..3" or "v2" throw. The result is embedded in
    /// file and folder names below.
    /// </summary>
    internal static string ProductVersion =>
        typeof(BackgroundBrokerApproval).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
            ?.Split('+', StringSplitOptions.None)[0]
        is { Length: > 0 and <= 64 } version &&
            char.IsAsciiDigit(version[0]) &&
            !version.Contains("..", StringComparison.Ordinal) &&
            version.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.')
        ? version
        : throw Invalid();

    /// <summary>
    /// Turns file-system, permission and argument failures into the same Invalid exception, so
    /// callers see one error whether a file is missing, unreadable or rejected.
    /// </summary>
    internal static FileStream OpenApprovedExecutable(string productVersion)
    {
        try
        {
            return OpenApprovedCore(productVersion);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException)
        {
            throw Invalid();
        }
    }

    private static FileStream OpenApprovedCore(string productVersion)
    {
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var approvalPath = Path.Combine(programData, "DorleRa_BackgroundInstaller", $"approval-{productVersion}.json");
        AssertProtectedPath(approvalPath, programData);
        using var approval = new FileStream(approvalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Caps the approval file at 2048 bytes before allocating, which also keeps the checked int
        // cast from overflowing.
        if (approval.Length > 2048) throw Invalid();
        var buffer = new byte[checked((int)approval.Length)];
        approval.ReadExactly(buffer);
        var expected = ReadHash(buffer, productVersion);
        var executable = Path.Combine(programFiles, "DorleRa", "BackgroundInstaller", productVersion, "GarviLio.Pro.BackgroundInstaller.exe");
        AssertProtectedPath(executable, programFiles);
        // FileShare.Read stops other handles from opening the file for writing or deletion while
        // this stream stays open. The stream is kept open for the caller.
        var stream = new FileStream(executable, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            // Accepts sizes from 1 to 536,870,912 bytes. The digest comparison takes the same time
            // wherever the bytes differ.
            if (stream.Length is < 1 or > 536_870_912 || !CryptographicOperations.FixedTimeEquals(SHA256.HashData(stream), Convert.FromHexString(expected)))
                throw Invalid();
            // Hashing read to the end, so the stream is rewound for the caller. On failure it is
            // disposed here, because ownership passes only on return.
            stream.Position = 0;
            return stream;
        }
        catch { stream.Dispose(); throw; }
    }

    internal static string ReadHash(byte[] bytes, string productVersion)
    {
        try
        {
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 4 });
            var root = document.RootElement;
            var names = root.EnumerateObject().Select(p => p.Name).ToArray();
            // The object must have exactly three property names that stay distinct even ignoring
            // case, so "Version" next to "version" fails. GetProperty matches names exactly, so
            // the three must be Version (integer 1), ProductVersion (equal to the requested
            // version) and BrokerSha256 (64 hex digits).
            if (names.Length != 3 || names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != 3 ||
                root.GetProperty("Version").GetInt32() != 1 ||
                root.GetProperty("ProductVersion").GetString() != productVersion)
                throw Invalid();
            var hash = root.GetProperty("BrokerSha256").GetString();
            if (hash is null || hash.Length != 64 || !hash.All(Uri.IsHexDigit)) throw Invalid();
            return hash;
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            // A non-object root, a wrong value kind or a missing property ends up here as Invalid.
            throw Invalid();
        }
    }

    internal static void AssertProtectedPath(string path, string anchor)
    {
        // The anchor loses any trailing separator so both the prefix test and the loop's FullName
        // comparison line up. For example, C:\ProgramDataX\a fails against anchor C:\ProgramData.
        anchor = Path.GetFullPath(anchor).TrimEnd(Path.DirectorySeparatorChar);
        var full = Path.GetFullPath(path);
        if (!full.StartsWith(anchor + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            (File.GetAttributes(anchor) & FileAttributes.ReparsePoint) != 0)
            throw Invalid();
        // Walks upward from the target itself and stops at the anchor. The anchor gets only the
        // reparse-point test above, not an ACL check.
        FileSystemInfo? current = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        while (current is not null && !current.FullName.Equals(anchor, StringComparison.OrdinalIgnoreCase))
        {
            if (!current.Exists || (current.Attributes & FileAttributes.ReparsePoint) != 0)
                throw Invalid();
            if (current is DirectoryInfo directory)
                AssertTrustedDirectory(directory);
            else if (current is FileInfo file)
                AssertTrustedAcl(file.GetAccessControl());
            current = current is DirectoryInfo dir ? dir.Parent : ((FileInfo)current).Directory;
        }
    }

    internal static void AssertTrustedDirectory(DirectoryInfo directory)
    {
        // Only the DorleRa folder directly under Program Files may carry the inherited entries
        // allowed in AssertTrustedAcl.
        var productFiles = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DorleRa");
        AssertTrustedAcl(directory.GetAccessControl(), directory.FullName.Equals(productFiles, StringComparison.OrdinalIgnoreCase));
    }

    internal static void AssertTrustedAcl(FileSystemSecurity acl, bool allowWindowsServicingInheritance = false)
    {
        static bool Trusted(string sid) => sid is "S-1-5-18" or "S-1-5-32-544";
        // The owner must be one of the two SIDs in Trusted. A descriptor without a DACL, or with
        // any non-QualifiedAce entry, is rejected.
        var owner = acl.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        if (owner is null || !Trusted(owner.Value)) throw Invalid();
        var raw = new RawSecurityDescriptor(acl.GetSecurityDescriptorBinaryForm(), 0);
        if (raw.DiscretionaryAcl is null) throw Invalid();
        var enumerator = raw.DiscretionaryAcl.GetEnumerator();
        while (enumerator.MoveNext())
        {
            if (enumerator.Current is not QualifiedAce ace) {
                throw Invalid();
            }
            // This exception needs all of the following: the caller allowed it, the ACL belongs to
            // a directory, and the entry is an inherited CommonAce. The entry must also be for the
            // first SID, or for S-1-3-0 when it is inherit-only.
            var trustedWindowsChild = allowWindowsServicingInheritance &&
                acl is DirectorySecurity &&
                ace is CommonAce &&
                (ace.AceFlags & AceFlags.Inherited) != 0 &&
                (ace.SecurityIdentifier.Value == "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464" ||
                 ace.SecurityIdentifier.Value == "S-1-3-0" && (ace.AceFlags & AceFlags.InheritOnly) != 0);
            // Deny entries never fail this test. An allow entry fails when its SID is not trusted,
            // no exception applies, and its mask shares any bit with either constant.
            if (ace.AceQualifier == AceQualifier.AccessAllowed &&
                !Trusted(ace.SecurityIdentifier.Value) &&
                !trustedWindowsChild &&
                ((ace.AccessMask & 0x000d_0156) != 0 || (ace.AccessMask & 0x5000_0000) != 0))
                throw Invalid();
        }
    }

    private static InvalidOperationException Invalid() => new("background_installer_not_approved");
}
