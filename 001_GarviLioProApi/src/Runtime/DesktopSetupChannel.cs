using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using GarviLio.Pro.Core.Runtime.Handoff;

namespace GarviLio.Pro.Api.Runtime;

/// <summary>
/// The pipe on which the desktop that started this API asks for the background handoff. The
/// desktop knows the name from the child's process id. Each message is one RuntimeHandoffFrames
/// frame of camelCase JSON: request {operationId, accessToken}, reply {operationId, status, code}.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class DesktopSetupChannel
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    internal static NamedPipeServerStream CreateServer() => new(
        "GarviLio.Pro.DesktopSetup." + Environment.ProcessId.ToString(CultureInfo.InvariantCulture), PipeDirection.InOut, 1,
        PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly | PipeOptions.FirstPipeInstance);

    internal static void AssertDesktopPeer(NamedPipeServerStream pipe, Process desktop)
    {
        try { RuntimeHandoffWindows.AssertClient(pipe, desktop); }
        catch (InvalidOperationException) { throw new InvalidOperationException("background_installer_local_request_required"); }
    }

    internal static async Task<DesktopSetupRequest> ReadRequestAsync(NamedPipeServerStream pipe, CancellationToken token)
    {
        var frame = await RuntimeHandoffFrames.ReadAsync(pipe, 16384, token);
        try
        {
            var request = JsonSerializer.Deserialize<DesktopSetupRequest>(frame, Json);
            // Only the lowercase "N" form, which the capture and the broker pipe name require.
            if (request is null || !Guid.TryParseExact(request.OperationId, "N", out var id) || id.ToString("N") != request.OperationId || string.IsNullOrEmpty(request.AccessToken))
                throw new InvalidOperationException("background_installer_request_invalid");
            return request;
        }
        catch (JsonException) { throw new InvalidOperationException("background_installer_request_invalid"); }
        finally { CryptographicOperations.ZeroMemory(frame); }
    }

    internal static Task ReplyAsync(NamedPipeServerStream pipe, string operationId, string status, string code, CancellationToken token)
        => RuntimeHandoffFrames.WriteAsync(pipe, JsonSerializer.SerializeToUtf8Bytes(new { operationId, status, code }, Json), token);

    /// <summary>
    /// A snake_case error code, as thrown by this code base; anything else is free text.
    /// </summary>
    internal static bool IsStableCode(string code)
        => code.Length is > 0 and <= 96 && code.Contains('_') && code.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_');
}

internal sealed class DesktopSetupRequest
{
    public string OperationId { get; set; } = "";
    public string AccessToken { get; set; } = "";

    /// <summary>
    /// Hands the token out once.
    /// </summary>
    internal string ReadAccessToken()
    {
        var token = AccessToken;
        AccessToken = "";
        return token;
    }
}
