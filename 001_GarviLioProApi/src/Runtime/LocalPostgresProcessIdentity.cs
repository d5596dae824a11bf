using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace GarviLio.Pro.Api.Runtime;

/// <summary>
/// Process facts from a Toolhelp snapshot, and the check that a backend belongs to the server of
/// a given data directory.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class LocalPostgresProcessIdentity
{
    internal static int Parent(int pid) => (int)(Find(pid) ?? throw Fail()).th32ParentProcessID;

    /// <summary>
    /// The image name, such as "postgres.exe"; empty when the process no longer exists.
    /// </summary>
    internal static string ProcessName(int pid) => Find(pid)?.szExeFile ?? "";

    /// <summary>
    /// The backend's parent must be the postmaster recorded in the data directory's
    /// postmaster.pid (line 1 its pid, line 4 its port), listening alone on the port.
    /// </summary>
    internal static void Verify(string dataDir, int backendPid, int port)
    {
        var path = Path.Combine(BackgroundRuntimeCaptureChecks.DirectoryPath(dataDir, true), "postmaster.pid");
        string[] lines;
        using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
            lines = reader.ReadToEnd().Split('\n', 5);
        if (lines.Length < 5 || !int.TryParse(lines[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var master)
            || lines[3].Trim() != port.ToString(CultureInfo.InvariantCulture) || Parent(backendPid) != master
            || !ProcessName(master).Equals("postgres.exe", StringComparison.OrdinalIgnoreCase)
            || !ProcessName(backendPid).Equals("postgres.exe", StringComparison.OrdinalIgnoreCase)) throw Fail();
        ExistingPostgresListener.Verify(port, master);
    }

    private static ProcessEntry? Find(int pid)
    {
        using var snapshot = CreateToolhelp32Snapshot(2, 0);
        if (snapshot.IsInvalid) throw Fail();
        var entry = new ProcessEntry { dwSize = (uint)Marshal.SizeOf<ProcessEntry>() };
        for (var found = Process32FirstW(snapshot, ref entry); found; found = Process32NextW(snapshot, ref entry))
            if (entry.th32ProcessID == (uint)pid) return entry;
        return null;
    }

    private static InvalidOperationException Fail() => new("local_credentials_process_unverified");

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry
    {
        public uint dwSize, cntUsage, th32ProcessID;
        public nint th32DefaultHeapID;
        public uint th32ModuleID, cntThreads, th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateToolhelp32Snapshot(uint flags, uint processId);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(Microsoft.Win32.SafeHandles.SafeFileHandle snapshot, ref ProcessEntry entry);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(Microsoft.Win32.SafeHandles.SafeFileHandle snapshot, ref ProcessEntry entry);
}
