using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace GarviLio.Pro.Core.Runtime.Handoff;

public static class RuntimeHandoffFrames
{
    /// <summary>
    /// The operation id must be a lowercase 32-digit GUID ("N" form), as the capture service expects.
    /// </summary>
    public static string PipeName(string operationId)
        => Guid.TryParseExact(operationId, "N", out var id) && id.ToString("N") == operationId
            ? "GarviLio.Pro.RuntimeHandoff." + operationId
            : throw new InvalidOperationException("runtime_handoff_operation_invalid");

    /// <summary>
    /// One frame: a 4-byte little-endian length, then the bytes.
    /// </summary>
    public static async Task WriteAsync(Stream stream, ReadOnlyMemory<byte> body, CancellationToken token)
    {
        var length = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, body.Length);
        await stream.WriteAsync(length, token);
        await stream.WriteAsync(body, token);
        await stream.FlushAsync(token);
    }

    /// <summary>
    /// A frame longer than maximumLength is refused before its body is read.
    /// </summary>
    public static async Task<byte[]> ReadAsync(Stream stream, int maximumLength, CancellationToken token)
    {
        var length = new byte[4];
        await stream.ReadExactlyAsync(length, token);
        var size = BinaryPrimitives.ReadInt32LittleEndian(length);
        if (size < 0 || size > maximumLength) throw new InvalidOperationException("runtime_handoff_frame_invalid");
        var body = new byte[size];
        await stream.ReadExactlyAsync(body, token);
        return body;
    }
}

[SupportedOSPlatform("windows")]
public static class RuntimeHandoffWindows
{
    /// <summary>
    /// The user that started this (non-elevated) process, before the broker is elevated.
    /// </summary>
    public static SecurityIdentifier OriginalUser()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return identity.User ?? throw new InvalidOperationException("runtime_handoff_user_unavailable");
    }

    /// <summary>
    /// A single-instance pipe that only this user and Administrators (the elevated broker) may open.
    /// </summary>
    public static NamedPipeServerStream CreateServer(string name)
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(OriginalUser(), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 0, 0, security);
    }

    /// <summary>
    /// The connected client must be exactly the expected, still running process.
    /// </summary>
    public static void AssertClient(NamedPipeServerStream pipe, Process expected)
    {
        if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var clientId) || clientId != expected.Id || expected.HasExited)
            throw new InvalidOperationException("runtime_handoff_peer_invalid");
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out int clientProcessId);
}
