/*
 * Connects a RuntimeHandoffSource to capture. The source drives the send to the launched broker,
 * and its callback authorizes the actor, captures a snapshot for the source's operation id and
 * returns it serialized.
 */
using System;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using GarviLio.Pro.Core.Runtime.Handoff;

namespace GarviLio.Pro.Api.Runtime;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class BackgroundRuntimeHandoffService
{
    private readonly BackgroundRuntimeCaptureService _capture; private readonly BackgroundInstallAuthorization _authorization;
    public BackgroundRuntimeHandoffService(BackgroundRuntimeCaptureService capture, BackgroundInstallAuthorization authorization) { _capture = capture; _authorization = authorization; }
    /// <summary>
    /// AuthorizeAsync completes before Capture starts, and both run under the source's cancellation
    /// token.
    /// </summary>
    internal Task SendAsync(RuntimeHandoffSource source, System.Diagnostics.Process approvedLaunchedBroker, ClaimsPrincipal actor, CancellationToken token) =>
        source.SendAsync(approvedLaunchedBroker, async cancellation => { await _authorization.AuthorizeAsync(actor, cancellation); return _capture.Capture(source.OperationId).SerializeForPrivilegedHandoff(); }, token);
}
