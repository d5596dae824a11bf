using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace GarviLio.Pro.Core.Runtime.Handoff;

/// <summary>
/// The sending end of a runtime handoff: its pipe exists before the broker is launched, and the
/// payload is built only once the approved broker itself is connected.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RuntimeHandoffSource : IDisposable
{
    private readonly NamedPipeServerStream _pipe;

    public RuntimeHandoffSource(string operationId)
    {
        _pipe = RuntimeHandoffWindows.CreateServer(RuntimeHandoffFrames.PipeName(operationId));
        OperationId = operationId;
    }

    public string OperationId { get; }

    /// <summary>
    /// Sends the payload as one frame, wipes it, and waits for the broker's "accepted".
    /// </summary>
    public async Task SendAsync(Process approvedBroker, Func<CancellationToken, Task<byte[]>> payload, CancellationToken token)
    {
        await _pipe.WaitForConnectionAsync(token);
        RuntimeHandoffWindows.AssertClient(_pipe, approvedBroker);
        var body = await payload(token);
        try { await RuntimeHandoffFrames.WriteAsync(_pipe, body, token); }
        finally { CryptographicOperations.ZeroMemory(body); }
        if (Encoding.UTF8.GetString(await RuntimeHandoffFrames.ReadAsync(_pipe, 64, token)) != "accepted")
            throw new InvalidOperationException("runtime_handoff_rejected");
    }

    public void Dispose() => _pipe.Dispose();
}
