/*
 * Hosted service that accepts one setup handoff over a named pipe from the desktop process that
 * launched this API in the same session. Each connection is checked against the desktop peer and
 * its request is read under a 10-second limit. The request is authenticated as a JWT bearer token
 * and passed to BackgroundInstallHandoff in a fresh scope, all within a 5-minute deadline. A
 * successful transfer ends the service; a rejection is answered with a code and a new pipe is
 * opened.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using GarviLio.Pro.Core.Runtime.Handoff;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace GarviLio.Pro.Api.Runtime;

[SupportedOSPlatform("windows")]
internal sealed partial class DesktopBackgroundSetupService : BackgroundService
{
    private readonly IServiceScopeFactory _scopes; private readonly IConfiguration _configuration; private readonly IOptionsMonitor<JwtBearerOptions> _authentication; private readonly ILogger<DesktopBackgroundSetupService> _logger;
    public DesktopBackgroundSetupService(IServiceScopeFactory scopes, IConfiguration configuration, IOptionsMonitor<JwtBearerOptions> authentication, ILogger<DesktopBackgroundSetupService> logger)
    { _scopes = scopes; _configuration = configuration; _authentication = authentication; _logger = logger; }
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Returns without listening unless the host is not a managed background service,
        // GARVILIO_HOST_OWNER is desktop and the owner pid is a positive plain integer.
        // NumberStyles.None rejects signs, spaces and separators.
        if (_configuration.GetValue<bool>("Runtime:ManagedBackgroundService") || Environment.GetEnvironmentVariable("GARVILIO_HOST_OWNER") != "desktop"
            || !int.TryParse(Environment.GetEnvironmentVariable("GARVILIO_HOST_OWNER_PID"), NumberStyles.None, CultureInfo.InvariantCulture, out var desktopPid) || desktopPid <= 0) return;
        try
        {
            // Reading SafeHandle opens a handle to the desktop process now, so later exit and peer
            // checks refer to that process.
            using var desktop = Process.GetProcessById(desktopPid); using var current = Process.GetCurrentProcess(); _ = desktop.SafeHandle;
            if (desktop.HasExited || desktop.SessionId != current.SessionId) return;
            while (!stoppingToken.IsCancellationRequested && !desktop.HasExited)
            {
                using var pipe = DesktopSetupChannel.CreateServer(); await pipe.WaitForConnectionAsync(stoppingToken);
                var transferred = false; string? operation = null;
                using var requestDeadline = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                requestDeadline.CancelAfter(TimeSpan.FromMinutes(5));
                try { DesktopSetupChannel.AssertDesktopPeer(pipe, desktop);
                    using var readDeadline = CancellationTokenSource.CreateLinkedTokenSource(requestDeadline.Token); readDeadline.CancelAfter(TimeSpan.FromSeconds(10));
                    var request = await DesktopSetupChannel.ReadRequestAsync(pipe, readDeadline.Token); operation = request.OperationId;
                    var principal = Authenticate(request.ReadAccessToken(), _authentication.Get(JwtBearerDefaults.AuthenticationScheme));
                    using var scope = _scopes.CreateScope();
                    // The callback sets transferred before replying, so a later failure is never
                    // answered with rejected after the desktop was told transferred.
                    await scope.ServiceProvider.GetRequiredService<BackgroundInstallHandoff>().SendAsync(principal, operation, async () => { transferred = true; await DesktopSetupChannel.ReplyAsync(pipe, operation, "transferred", "", requestDeadline.Token); }, requestDeadline.Token);
                    return;
                } catch (Exception error) when (error is not OutOfMemoryException)
                {
                    // Once transferred, the service stops without sending a second reply.
                    if (transferred) return;
                    // Token errors map to one fixed code. Other messages pass only if they are
                    // stable codes; anything else becomes the generic code.
                    var code = error is SecurityTokenException ? "background_installer_authentication_required" : error.Message;
                    if (!DesktopSetupChannel.IsStableCode(code)) code = "background_installer_failed";
                    LogFailure(_logger, operation, code, error);
                    // Replies use stoppingToken rather than the request deadline, so a timed-out
                    // request can still be rejected. IO errors or cancellation during the reply
                    // are ignored.
                    if (operation != null) try { await DesktopSetupChannel.ReplyAsync(pipe, operation, "rejected", code, stoppingToken); } catch (Exception replyError) when (replyError is IOException or OperationCanceledException) { }
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        catch (Exception error) when (error is not OutOfMemoryException) { _logger.LogWarning("background_setup_control_unavailable"); }
    }
    internal static void LogFailure(ILogger logger, string? operation, string code, Exception error)
    {
        // Logged codes are narrowed further: a stable code must also start with background_ or
        // runtime_handoff_, or be backup_restore_busy.
        var stable = DesktopSetupChannel.IsStableCode(code) && (code.StartsWith("background_", StringComparison.Ordinal) || code.StartsWith("runtime_handoff_", StringComparison.Ordinal) || code == "backup_restore_busy") ? code : "background_installer_failed";
        // The operation is logged only in normalized lowercase N form; null or any other value
        // becomes none.
        var operationLog = Guid.TryParseExact(operation, "N", out var operationGuid) ? operationGuid.ToString("N") : "none";
        // The first matching type wins. The message text is never logged, only HResult and, for
        // Win32Exception, its native code (0 otherwise).
        var kind = error switch { Win32Exception => "win32", UnauthorizedAccessException => "access_denied", OperationCanceledException => "cancelled_or_timeout", IOException => "io", SecurityTokenException => "authentication", InvalidOperationException => "validation", _ => "unexpected" };
        logger.LogWarning("background_setup_rejected: operation={Operation}; code={Code}; kind={Kind}; hresult={HResult}; win32={Win32}", operationLog, stable, kind, error.HResult, (error as Win32Exception)?.NativeErrorCode ?? 0);
    }
}
