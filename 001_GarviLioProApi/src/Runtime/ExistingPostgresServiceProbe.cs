/*
 * Derives and validates the identity of the Windows service that runs the PostgreSQL server behind
 * a backend connection. Read walks the process parents from the backend PID to the pg_ctl.exe
 * process and finds its single running service through WMI. Parse and ReadDataArgument check the
 * service's command line against one fixed argument shape. AssertImage and AssertAcl then require
 * both executables, and every folder up to Program Files, to be owned by, and writable only by,
 * the principals IsTrustedImagePrincipal accepts. Process ancestry, creation order and port
 * ownership are confirmed before the identity is returned.
 */
using System.Management;
using EnumerationOptions = System.Management.EnumerationOptions;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace GarviLio.Pro.Api.Runtime;
/// <summary>
/// These five fields define the identity that configuration stores and that later probes must match
/// by record equality.
/// </summary>
internal sealed record ExistingPostgresServiceIdentity(string ServiceName, string ServiceCommand, string ControllerImage, string ServerImage, string DataDirectory)
{
    /// <summary>
    /// The fixed text keeps the command line and paths out of logs and string interpolation.
    /// </summary>
    public override string ToString() => "ExistingPostgresServiceIdentity [read-only evidence]";
}
[SupportedOSPlatform("windows")]
internal static class ExistingPostgresServiceProbe
{
    private const string TrustedInstallerSid = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
    internal static ExistingPostgresServiceIdentity? Read(int backendPid, int port = 5433)
    {
        // The catch turns any failure here, including those from Fail, WMI or parsing, into the
        // same unverified exception, so callers never see the underlying cause.
        try
        {
            // The backend's parent is the server master, and the master's parent must be the
            // service process.
            int controller = LocalPostgresProcessIdentity.Parent(backendPid);
            int servicePid = LocalPostgresProcessIdentity.Parent(controller);
            if (!LocalPostgresProcessIdentity.ProcessName(servicePid).Equals("pg_ctl.exe", StringComparison.OrdinalIgnoreCase)) return null;
            var scope = new ManagementScope(@"\\.\root\cimv2");
            var query = new ObjectQuery("SELECT Name,PathName,State FROM Win32_Service WHERE ProcessId=" + servicePid.ToString(System.Globalization.CultureInfo.InvariantCulture));
            using var searcher = new ManagementObjectSearcher(scope, query, new EnumerationOptions { Timeout = TimeSpan.FromSeconds(3) });
            using var results = searcher.Get();
            ExistingPostgresServiceIdentity? identity = null;
            foreach (ManagementObject row in results)
            using (row)
            {
                // Exactly one running service may own the process. A second row, or a row in any
                // state other than Running, fails.
                if (identity != null || row["State"] as string != "Running") Fail();
                var command = row["PathName"] as string ?? "";
                string exact = CommandExecutable(command);
                // The server executable is expected in the same folder as the executable the
                // service command starts.
                identity = Parse(row["Name"] as string ?? "", command, exact, Path.Combine(Path.GetDirectoryName(exact)!, "postgres.exe"));
            }
            if (identity == null) Fail();
            VerifyProcessGraph(backendPid, controller, servicePid);
            ExistingPostgresListener.Verify(port, controller);
            // Parent links are read again after the slower WMI and socket checks, so a chain that
            // changed in between fails.
            if (LocalPostgresProcessIdentity.Parent(backendPid) != controller || LocalPostgresProcessIdentity.Parent(controller) != servicePid) Fail();
            return identity;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { throw new InvalidOperationException("local_credentials_existing_service_unverified"); }
    }
    /// <summary>
    /// Returns only the first argument as Windows splits the command. The count check repeats the
    /// one ReadDataArgument applies to the same string.
    /// </summary>
    private static string CommandExecutable(string command)
    {
        if (command.Length is < 1 or > 4096 || command.Any(char.IsControl)) Fail();
        IntPtr arguments = CommandLineToArgvW(command, out int count);
        if (arguments == IntPtr.Zero) Fail();
        try
        {
            if (count is < 6 or > 7) throw new InvalidOperationException();
            return Marshal.PtrToStringUni(Marshal.ReadIntPtr(arguments)) ?? "";
        }
        finally { LocalFree(arguments); }
    }
    /// <summary>
    /// In this method, master is the PID Read calls controller, and controller is the service PID.
    /// </summary>
    private static void VerifyProcessGraph(int backend, int master, int controller)
    {
        var scope = new ManagementScope(@"\\.\root\cimv2");
        var query = new ObjectQuery(FormattableString.Invariant($"SELECT ProcessId,ParentProcessId,Name,CreationDate FROM Win32_Process WHERE ProcessId={backend} OR ProcessId={master} OR ProcessId={controller}"));
        using var searcher = new ManagementObjectSearcher(scope, query, new EnumerationOptions { Timeout = TimeSpan.FromSeconds(3) });
        using var rows = searcher.Get();
        var found = new Dictionary<int, (int Parent, string Name, DateTime Created)>();
        foreach (ManagementObject row in rows) using (row)
        {
            // A PID reported twice fails. Creation times are converted to UTC so the ordering
            // checks compare like with like.
            if (!found.TryAdd(Convert.ToInt32(row["ProcessId"], System.Globalization.CultureInfo.InvariantCulture), (Convert.ToInt32(row["ParentProcessId"], System.Globalization.CultureInfo.InvariantCulture), row["Name"] as string ?? "", ManagementDateTimeConverter.ToDateTime(row["CreationDate"] as string ?? "").ToUniversalTime()))) Fail();
        }
        ValidateGraph(found, backend, master, controller);
    }
    internal static void ValidateGraph(IReadOnlyDictionary<int, (int Parent, string Name, DateTime Created)> observed, int backend, int master, int controller)
    {
        // All three processes must be present, linked child to parent, correctly named, and
        // created service first, then master, then worker. A parent created after its child fails.
        if (observed.Count != 3 || !observed.TryGetValue(backend, out var worker) || !observed.TryGetValue(master, out var postgres) || !observed.TryGetValue(controller, out var service) || worker.Parent != master || postgres.Parent != controller || !worker.Name.Equals("postgres.exe", StringComparison.OrdinalIgnoreCase) || !postgres.Name.Equals("postgres.exe", StringComparison.OrdinalIgnoreCase) || !service.Name.Equals("pg_ctl.exe", StringComparison.OrdinalIgnoreCase) || service.Created > postgres.Created || postgres.Created > worker.Created) Fail();
    }
    internal static ExistingPostgresServiceIdentity Parse(string name, string command, string controller, string server)
    {
        string data = ReadDataArgument(name, command, controller);
        string programRoot = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string bindir = BackgroundRuntimeCaptureChecks.DirectoryPath(Path.GetDirectoryName(controller), true);
        // Appending the separator keeps a sibling folder such as "Program FilesX" from passing the
        // prefix test.
        if (!bindir.StartsWith(programRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(controller).Equals("pg_ctl.exe", StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(server).Equals("postgres.exe", StringComparison.OrdinalIgnoreCase) || !Path.GetDirectoryName(server)!.Equals(bindir, StringComparison.OrdinalIgnoreCase)) Fail();
        AssertImage(controller); AssertImage(server);
        return new ExistingPostgresServiceIdentity(name, command, Path.GetFullPath(controller), Path.GetFullPath(server), data);
    }
    internal static string ReadDataArgument(string name, string command, string controller)
    {
        // Service names are limited to 1–128 ASCII letters, digits, '-', '_' and '.'.
        if (name.Length is < 1 or > 128 || name.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_' and not '.') || command.Length is < 1 or > 4096 || command.Any(char.IsControl)) Fail();
        IntPtr pointer = CommandLineToArgvW(command, out int count);
        if (pointer == IntPtr.Zero) Fail();
        try
        {
            if (count is < 6 or > 7) Fail();
            string[] arguments = Enumerable.Range(0, count).Select(i => Marshal.PtrToStringUni(Marshal.ReadIntPtr(pointer, i * IntPtr.Size)) ?? "").ToArray();
            // The only accepted shape is: controller, runservice, -N, the service name, -D, an
            // absolute data directory, and optionally -w as a seventh argument.
            if (!Path.IsPathFullyQualified(arguments[0]) || !Path.GetFullPath(arguments[0]).Equals(Path.GetFullPath(controller), StringComparison.OrdinalIgnoreCase) || arguments[1] != "runservice" || arguments[2] != "-N" || arguments[3] != name || arguments[4] != "-D" || !Path.IsPathFullyQualified(arguments[5]) || (count == 7 && arguments[6] != "-w")) Fail();
            string data = Path.TrimEndingDirectorySeparator(Path.GetFullPath(arguments[5]));
            // Only drive-letter paths below the root pass. For example, "D:\pgdata\" becomes
            // "D:\pgdata", while "D:\" and UNC paths fail the length and root checks.
            if (data.Length <= 3 || Path.GetPathRoot(data)?.Length != 3 || data[1] != ':' || data.Contains('%') || data.IndexOfAny(['*', '?', '"', '<', '>', '|']) >= 0 || data.AsSpan(2).Contains(':')) Fail();
            return data;
        }
        finally { LocalFree(pointer); }
    }
    private static void AssertImage(string path)
    {
        // The file itself must exist and must not be a reparse point.
        if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) Fail();
        string programRoot = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        FileSystemInfo? current = new FileInfo(path);
        // The walk stops at Program Files, whose own ACL is not checked. Each file or folder below
        // it must exist, must not be a reparse point, and must pass AssertAcl.
        while (current != null && !current.FullName.Equals(programRoot, StringComparison.OrdinalIgnoreCase))
        {
            if (!current.Exists || (current.Attributes & FileAttributes.ReparsePoint) != 0) Fail();
            FileSystemSecurity acl = current is DirectoryInfo directory ? directory.GetAccessControl() : ((FileInfo)current).GetAccessControl();
            AssertAcl(acl);
            current = current is DirectoryInfo d ? d.Parent : ((FileInfo)current).Directory;
        }
        // Reaching the top of the drive without meeting Program Files means the image lies outside
        // it.
        if (current == null) Fail();
    }
    internal static void AssertAcl(FileSystemSecurity acl)
    {
        var descriptor = new RawSecurityDescriptor(acl.GetSecurityDescriptorBinaryForm(), 0);
        // Both the owner and the presence of a DACL are required.
        if (!IsTrustedImagePrincipal(descriptor.Owner?.Value) || descriptor.DiscretionaryAcl == null) Fail();
        foreach (GenericAce generic in descriptor.DiscretionaryAcl)
        {
            var ace = (QualifiedAce)generic;
            // Deny entries and inherit-only entries that do not apply to this object are skipped.
            if (ace.AceQualifier != AceQualifier.AccessAllowed || (ace.AceFlags & AceFlags.InheritOnly) != 0) continue;
            int writeDeny = 0x0C0156 | 0x10000;
            // Only allow entries that grant one of the masked rights or either generic bit must
            // belong to an accepted principal.
            if ((ace.AccessMask & writeDeny) == 0 && (ace.AccessMask & (0x10000000 | 0x40000000)) == 0) continue;
            if (!IsTrustedImagePrincipal(ace.SecurityIdentifier.Value)) Fail();
        }
    }
    /// <summary>
    /// Exactly three SIDs are accepted, both as owners and as holders of those rights.
    /// </summary>
    private static bool IsTrustedImagePrincipal(string? sid) => sid is "S-1-5-18" or "S-1-5-32-544" or TrustedInstallerSid;
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern IntPtr CommandLineToArgvW(string command, out int count);
    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);
    private static void Fail() => throw new InvalidOperationException("local_credentials_existing_service_unverified");
}
