/*
 * Proves that the listening TCP sockets on a port belong to exactly one process, the expected one.
 * Verify queries GetExtendedTcpTable once for each address family 2 and 23 and copies each table
 * into managed bytes. ReadOwners parses the rows for the port's owners, and Verify unions the
 * owners of both tables before requiring that single PID.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace GarviLio.Pro.Api.Runtime;
[SupportedOSPlatform("windows")]
internal static class ExistingPostgresListener
{
    internal static void Verify(int port, int masterPid)
    {
        var owners = new HashSet<int>();
        foreach (int family in new[] { 2, 23 })
        {
            int size = 0;
            // The first call passes no buffer only to learn the table size. Any return code other
            // than 122, or a size outside 4 bytes to 4 MiB, is rejected.
            int code = GetExtendedTcpTable(IntPtr.Zero, ref size, false, family, 3, 0);
            if (code != 122 || size is < 4 or > 4_194_304) Fail();
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                int requested = size;
                // If the table grew between the two calls, this fails instead of retrying.
                if (GetExtendedTcpTable(buffer, ref size, false, family, 3, 0) != 0 || size > requested) Fail();
                var bytes = new byte[size];
                Marshal.Copy(buffer, bytes, 0, size);
                foreach (int owner in ReadOwners(bytes, family, port)) owners.Add(owner);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        // A second process listening on the same port, even one on the other address family, fails
        // the check.
        if (owners.Count != 1 || !owners.Contains(masterPid)) Fail();
    }
    internal static IReadOnlyCollection<int> ReadOwners(byte[] bytes, int family, int port)
    {
        // Rows are 24 bytes for family 2 and 56 bytes for family 23. The state, port and owner
        // offsets below depend on that layout.
        int row = family switch { 2 => 24, 23 => 56, _ => throw new InvalidOperationException("local_credentials_listener_unverified") };
        if (bytes.Length < 4) Fail();
        uint count = BitConverter.ToUInt32(bytes, 0);
        // The bound is computed in long, so a huge count cannot overflow before it is compared
        // with the buffer length.
        if (count > 65_535 || 4L + (long)count * row > bytes.Length) Fail();
        var owners = new HashSet<int>();
        for (int offset = 0; offset < count; offset++)
        {
            int position = checked(4 + offset * row);
            int state = BitConverter.ToInt32(bytes, position + (family == 2 ? 0 : 48));
            int raw = BitConverter.ToInt32(bytes, position + (family == 2 ? 8 : 20));
            // The port field holds its bytes in network order, so the low two bytes are swapped.
            // For example, raw 0x3915 gives 0x1539, which is 5433.
            int local = ((raw & 0xff) << 8) | ((raw >> 8) & 0xff);
            if (state != 2 || local != port) continue;
            int owner = BitConverter.ToInt32(bytes, position + row - 4);
            // A listening row on the port with a non-positive owner PID is treated as unverifiable
            // rather than skipped.
            if (owner <= 0) Fail();
            owners.Add(owner);
        }
        return owners;
    }
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern int GetExtendedTcpTable(nint table, ref int size, [MarshalAs(UnmanagedType.Bool)] bool order, int family, int tableClass, uint reserved);
    private static void Fail() => throw new InvalidOperationException("local_credentials_listener_unverified");
}
