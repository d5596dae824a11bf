/*
 * Starts an executable under a restricted token derived from the Safer normal-user level, with its
 * integrity label set by SetMediumIntegrity. Its standard output and error go to a new temporary
 * log file. Start computes the token, opens an inheritable log handle and passes it as both output
 * streams to CreateProcessAsUser. It then wraps the new process in a Process object and closes, in
 * its finally block, every native handle it opened. IsRunningWithFullAdminToken separately reports
 * whether the current process holds the Administrator role.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace GarviLio.Pro.Api.Runtime;

public static class RestrictedProcessLauncher
{
    /// <summary>
    /// Returns true only on Windows when the current identity is in the built-in Administrators
    /// role; any exception while reading the identity yields false instead of propagating.
    /// </summary>
    public static bool IsRunningWithFullAdminToken()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the Process plus the log path. Off Windows it throws PlatformNotSupportedException,
    /// and a failed Safer, file or process call throws Win32Exception with the last native error.
    /// The log file is never deleted here, so the caller owns it.
    /// </summary>
    public static Result Start(string exePath, string arguments, string workingDirectory)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();

        // The N format gives 32 hex digits without dashes, so each launch writes to its own file
        // in the temp folder.
        var log = Path.Combine(Path.GetTempPath(), $"garvilio-pg-{Guid.NewGuid():N}.log");

        // The level handle is opened before the try block, so the finally closes it whenever it
        // exists; failing here leaves nothing to release.
        if (!SaferCreateLevel(SAFER_SCOPEID_USER, SAFER_LEVELID_NORMALUSER, SAFER_LEVEL_OPEN, out var levelHandle, IntPtr.Zero))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "SaferCreateLevel failed.");

        IntPtr restrictedToken = IntPtr.Zero;
        IntPtr logHandle = IntPtr.Zero;
        try
        {
            // A zero input token makes Safer derive the restricted token from the caller's current
            // token.
            if (!SaferComputeTokenFromLevel(levelHandle, IntPtr.Zero, out restrictedToken, 0, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "SaferComputeTokenFromLevel failed.");

            SetMediumIntegrity(restrictedToken);

            // The handle must be inheritable, and bInheritHandles below must be true, or the child
            // could not use it as stdout and stderr.
            var sa = new SECURITY_ATTRIBUTES
            {
                nLength = Marshal.SizeOf<SECURITY_ATTRIBUTES>(),
                bInheritHandle = true
            };
            // CREATE_ALWAYS creates or truncates the file, and read and write sharing let other
            // code open the log while the child writes to it.
            logHandle = CreateFile(
                log,
                GENERIC_WRITE,
                FILE_SHARE_READ | FILE_SHARE_WRITE,
                ref sa,
                CREATE_ALWAYS,
                FILE_ATTRIBUTE_NORMAL,
                IntPtr.Zero);
            if (logHandle == INVALID_HANDLE_VALUE)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateFile for postgres log failed.");

            // STARTF_USESTDHANDLES makes the child use these handles; stdin is left as zero, so
            // the child gets no input stream.
            var si = new STARTUPINFO
            {
                cb = Marshal.SizeOf<STARTUPINFO>(),
                dwFlags = STARTF_USESTDHANDLES,
                hStdOutput = logHandle,
                hStdError = logHandle,
                hStdInput = IntPtr.Zero,
            };

            // Only the executable path is quoted, so a path with spaces stays one token; arguments
            // are appended as given and must already be quoted by the caller.
            var cmdLine = $"\"{exePath}\" {arguments}";
            if (!CreateProcessAsUser(
                    restrictedToken,
                    null,
                    cmdLine,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    bInheritHandles: true,
                    dwCreationFlags: CREATE_NO_WINDOW,
                    lpEnvironment: IntPtr.Zero,
                    lpCurrentDirectory: workingDirectory,
                    lpStartupInfo: ref si,
                    lpProcessInformation: out var pi))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateProcessAsUser failed.");
            }

            // The process handle is closed only after GetProcessById, so the process object and
            // its id stay alive during the lookup; the Process object then holds its own handle.
            CloseHandle(pi.hThread);
            var proc = Process.GetProcessById(pi.dwProcessId);
            CloseHandle(pi.hProcess);

            return new Result(proc, log);
        }
        finally
        {
            // Closing the parent's log handle leaves the child's inherited copy open.
            if (restrictedToken != IntPtr.Zero) CloseHandle(restrictedToken);
            if (logHandle != IntPtr.Zero && logHandle != INVALID_HANDLE_VALUE) CloseHandle(logHandle);
            SaferCloseLevel(levelHandle);
        }
    }

    /// <summary>
    /// Sets the token's integrity label to the SID parsed from the string; if parsing fails, the
    /// token is left as computed. The label is copied into unmanaged memory because
    /// SetTokenInformation takes a raw buffer, and the parsed SID is released with LocalFree in the
    /// outer finally.
    /// </summary>
    private static void SetMediumIntegrity(IntPtr token)
    {
        if (!ConvertStringSidToSid("S-1-16-8192", out var medSid)) return;
        try
        {
            var tml = new TOKEN_MANDATORY_LABEL
            {
                Label = new SID_AND_ATTRIBUTES
                {
                    Sid = medSid,
                    Attributes = SE_GROUP_INTEGRITY,
                },
            };

            int len = Marshal.SizeOf<TOKEN_MANDATORY_LABEL>();
            IntPtr buffer = Marshal.AllocHGlobal(len);
            try
            {
                Marshal.StructureToPtr(tml, buffer, false);
                uint sidLength = GetLengthSid(medSid);
                SetTokenInformation(token, TokenIntegrityLevel, buffer, (uint)(len + sidLength));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            LocalFree(medSid);
        }
    }

    public sealed record Result(Process Process, string OutputLogPath);

    private const uint SAFER_SCOPEID_USER = 2;
    private const uint SAFER_LEVELID_NORMALUSER = 0x00020000;
    private const uint SAFER_LEVEL_OPEN = 0x00000001;

    private const int TokenIntegrityLevel = 25;
    private const uint SE_GROUP_INTEGRITY = 0x00000020;

    private const uint CREATE_NO_WINDOW = 0x08000000;
    private const int STARTF_USESTDHANDLES = 0x00000100;

    private const uint GENERIC_WRITE = 0x40000000;
    private const uint FILE_SHARE_READ = 0x00000001;
    private const uint FILE_SHARE_WRITE = 0x00000002;
    private const uint CREATE_ALWAYS = 2;
    private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
    private static readonly IntPtr INVALID_HANDLE_VALUE = new(-1);

    [DllImport("advapi32", SetLastError = true)]
    private static extern bool SaferCreateLevel(uint dwScopeId, uint dwLevelId, uint OpenFlags, out IntPtr pLevelHandle, IntPtr lpReserved);

    [DllImport("advapi32", SetLastError = true)]
    private static extern bool SaferComputeTokenFromLevel(IntPtr LevelHandle, IntPtr InAccessToken, out IntPtr OutAccessToken, uint dwFlags, IntPtr lpReserved);

    [DllImport("advapi32", SetLastError = true)]
    private static extern bool SaferCloseLevel(IntPtr hLevelHandle);

    [DllImport("advapi32", SetLastError = true)]
    private static extern bool SetTokenInformation(IntPtr TokenHandle, int TokenInformationClass, IntPtr TokenInformation, uint TokenInformationLength);

    [DllImport("advapi32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ConvertStringSidToSid(string StringSid, out IntPtr Sid);

    [DllImport("advapi32", SetLastError = true)]
    private static extern uint GetLengthSid(IntPtr pSid);

    [DllImport("kernel32", SetLastError = true)]
    private static extern IntPtr LocalFree(IntPtr hMem);

    [DllImport("advapi32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(
        IntPtr hToken,
        string? lpApplicationName,
        string lpCommandLine,
        IntPtr lpProcessAttributes,
        IntPtr lpThreadAttributes,
        bool bInheritHandles,
        uint dwCreationFlags,
        IntPtr lpEnvironment,
        string? lpCurrentDirectory,
        ref STARTUPINFO lpStartupInfo,
        out PROCESS_INFORMATION lpProcessInformation);

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateFile(
        string lpFileName,
        uint dwDesiredAccess,
        uint dwShareMode,
        ref SECURITY_ATTRIBUTES lpSecurityAttributes,
        uint dwCreationDisposition,
        uint dwFlagsAndAttributes,
        IntPtr hTemplateFile);

    [DllImport("kernel32", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr hObject);

    /// <summary>
    /// Field order and the Unicode charset follow the wide Win32 STARTUPINFO layout; unused fields
    /// stay zero or null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public IntPtr lpReserved2;
        public IntPtr hStdInput;
        public IntPtr hStdOutput;
        public IntPtr hStdError;
    }

    private struct PROCESS_INFORMATION
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    private struct SECURITY_ATTRIBUTES
    {
        public int nLength;
        public IntPtr lpSecurityDescriptor;
        public bool bInheritHandle;
    }

    private struct TOKEN_MANDATORY_LABEL
    {
        public SID_AND_ATTRIBUTES Label;
    }

    private struct SID_AND_ATTRIBUTES
    {
        public IntPtr Sid;
        public uint Attributes;
    }
}
