/*
 * Registers an authenticated GET route that returns the dashboard summary. It gathers the caller's
 * permission claims, rejects users without dashboard.view and any unknown period, then passes the
 * permission set and period to DashboardService.
 */
using GarviLio.Pro.Api.Responses;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Authorization;
using System.Security.Claims;

namespace GarviLio.Pro.Api.Dashboard;

public static class DashboardEndpoints
{
    public static IEndpointRouteBuilder MapDashboardEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/dashboard/summary", async (
                DashboardService dashboard,
                ClaimsPrincipal user,
                string? period,
                CancellationToken cancellationToken) =>
            {
                // Claims are matched case-insensitively, so "Dashboard.View" also passes the check
                // below, and this same set is forwarded.
                var permissions = user.FindAll("permission").Select(c => c.Value).ToHashSet(StringComparer.OrdinalIgnoreCase);
                if (!permissions.Contains("dashboard.view"))
                {
                    return Results.Forbid();
                }

                // A missing period is allowed and forwarded as null; any other value must be
                // month, 7days or 30days.
                if (period is not null and not ("month" or "7days" or "30days"))
                {
                    return Results.BadRequest(new ApiMessage("invalid_dashboard_period"));
                }

                return Results.Ok(await dashboard.GetSummaryAsync(permissions, period, cancellationToken));
            })
            .RequireAuthorization();

        return app;
    }
}
