using System.Runtime.Versioning;
using System.Security.Principal;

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
}
