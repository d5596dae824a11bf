using System.Runtime.Versioning;
using System.Security.Claims;
using GarviLio.Pro.Core.Runtime.Handoff;

namespace GarviLio.Pro.Api.Runtime;

/// <summary>
/// Opens the handoff pipe, starts the approved broker for the operation and hands it this runtime;
/// onTransferred runs once the broker has accepted it.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class BackgroundInstallHandoff(BackgroundRuntimeHandoffService handoff)
{
    internal async Task SendAsync(ClaimsPrincipal actor, string operationId, Func<Task> onTransferred, CancellationToken token)
    {
        using var source = new RuntimeHandoffSource(operationId);
        using var launch = await BackgroundBrokerLauncher.LaunchAsync(operationId, token);
        await handoff.SendAsync(source, launch.Process, actor, token);
        await onTransferred();
    }
}
