using System.Runtime.Versioning;
using System.Security.Claims;
using GarviLio.Pro.Api.Auth;
using GarviLio.Pro.Api.Data;

namespace GarviLio.Pro.Api.Runtime;

/// <summary>
/// Run for each transfer: the token must belong to the current database and its user must be an
/// active admin at this moment.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class BackgroundInstallAuthorization(AuthService auth, Db db)
{
    internal async Task AuthorizeAsync(ClaimsPrincipal actor, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!long.TryParse(actor.FindFirstValue(ClaimTypes.NameIdentifier), out var userId) || !await DatabaseSessionGeneration.IsCurrentAsync(actor, db))
            throw new InvalidOperationException("background_installer_authentication_required");
        if ((await auth.GetUserAsync(userId))?.RoleId != "admin") throw new InvalidOperationException("background_installer_admin_required");
    }
}
