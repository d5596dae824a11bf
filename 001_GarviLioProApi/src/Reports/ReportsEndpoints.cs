/*
 * Registers the /reports HTTP routes. The group requires an authenticated user for every route,
 * and each handler then checks the caller's permission claims through HasAny before calling
 * ReportingService. The plain routes return the service result as 200 OK or a 403 Forbid. The
 * /page variants accept GET or POST, parse a grid query and run the read through GridReadResult.
 * The two documents routes turn the comma-separated categories value into an array in the same
 * way.
 */
using System.Security.Claims;
using GarviLio.Pro.Api.Data;

namespace GarviLio.Pro.Api.Reports;

public static class ReportsEndpoints
{
    /// <summary>
    /// Returns the same builder it received, so calls can be chained at startup.
    /// </summary>
    public static IEndpointRouteBuilder MapReportsEndpoints(this IEndpointRouteBuilder app)
    {
        // The authorization requirement is set on the group before MapGridReads receives it, so
        // the /page routes inherit it as well.
        var group = app.MapGroup("/reports").RequireAuthorization().WithTags("Reports");
        MapGridReads(group);

        group.MapGet("/summary", async (DateTimeOffset? from, DateTimeOffset? to, ReportingService reports, ClaimsPrincipal principal) =>
        {
            // Access needs any one of the listed permissions. For example, a user holding only
            // "reports.advanced" passes this check.
            if (!HasAny(principal, "reports.view", "reports.advanced")) return Results.Forbid();
            return Results.Ok(await reports.GetSummaryAsync(from, to));
        });

        // from, to and limit are optional query values. When a value is absent it is bound as null
        // and passed to the service unchanged.
        group.MapGet("/sales", async (DateTimeOffset? from, DateTimeOffset? to, int? limit, ReportingService reports, ClaimsPrincipal principal) =>
        {
            if (!HasAny(principal, "reports.view", "sales.view")) return Results.Forbid();
            return Results.Ok(await reports.ListSalesAsync(from, to, limit));
        });

        group.MapGet("/purchases", async (DateTimeOffset? from, DateTimeOffset? to, int? limit, ReportingService reports, ClaimsPrincipal principal) =>
        {
            if (!HasAny(principal, "reports.view", "purchases.view")) return Results.Forbid();
            return Results.Ok(await reports.ListPurchasesAsync(from, to, limit));
        });

        group.MapGet("/expenses", async (DateTimeOffset? from, DateTimeOffset? to, int? limit, ReportingService reports, ClaimsPrincipal principal) =>
        {
            if (!HasAny(principal, "reports.view", "expenses.view")) return Results.Forbid();
            return Results.Ok(await reports.ListExpensesAsync(from, to, limit));
        });

        group.MapGet("/documents", async (
            DateTimeOffset? from,
            DateTimeOffset? to,
            string? categories,
            string? counterparty,
            decimal? min,
            decimal? max,
            int? limit,
            ReportingService reports,
            ClaimsPrincipal principal) =>
        {
            // Only "reports.advanced" grants access here, so a caller holding just "reports.view"
            // receives 403.
            if (!HasAny(principal, "reports.advanced")) return Results.Forbid();
            // A blank or whitespace-only value becomes null rather than an empty array. Entries
            // are trimmed and empty ones are dropped, so "a, b,,c" yields ["a","b","c"].
            var categoryCodes = string.IsNullOrWhiteSpace(categories)
                ? null
                : categories.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            return Results.Ok(await reports.ListDetailedDocumentsAsync(from, to, categoryCodes, counterparty, min, max, limit));
        });

        group.MapGet("/inventory", async (DateTimeOffset? to, int? limit, ReportingService reports, ClaimsPrincipal principal) =>
        {
            if (!HasAny(principal, "reports.view", "inventory.view")) return Results.Forbid();
            return Results.Ok(await reports.ListInventoryAsync(to, limit));
        });

        group.MapGet("/receivables-payables", async (DateTimeOffset? to, int? limit, ReportingService reports, ClaimsPrincipal principal) =>
        {
            if (!HasAny(principal, "reports.view", "customers.view", "suppliers.view")) return Results.Forbid();
            return Results.Ok(await reports.ListReceivablesPayablesAsync(to, limit));
        });

        return app;
    }

    /// <summary>
    /// Collects every "permission" claim value into a case-insensitive set, so a claim of
    /// "Reports.View" satisfies "reports.view". A caller with no such claims, or a call with an
    /// empty permissions list, gets false. The set is rebuilt on every call.
    /// </summary>
    private static bool HasAny(ClaimsPrincipal principal, params string[] permissions)
    {
        var granted = principal.FindAll("permission")
            .Select(c => c.Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return permissions.Any(granted.Contains);
    }

    /// <summary>
    /// Each page route binds its filters from the request along with a GridReadRequest. It also
    /// passes the request's CancellationToken to the service so an aborted request can stop the
    /// read.
    /// </summary>
    private static void MapGridReads(RouteGroupBuilder group)
    {
        group.MapMethods("/sales/page",
            new[] { HttpMethods.Get, HttpMethods.Post },
            (DateTimeOffset? from, DateTimeOffset? to, GridReadRequest gridQuery, ReportingService reports, ClaimsPrincipal principal, CancellationToken ct) =>
                Read(principal, new[] { "reports.view", "sales.view" }, gridQuery,
                    q => reports.ListDocumentsPageAsync(false, from, to, q, ct)));

        group.MapMethods("/purchases/page",
            new[] { HttpMethods.Get, HttpMethods.Post },
            (DateTimeOffset? from, DateTimeOffset? to, GridReadRequest gridQuery, ReportingService reports, ClaimsPrincipal principal, CancellationToken ct) =>
                Read(principal, new[] { "reports.view", "purchases.view" }, gridQuery,
                    q => reports.ListDocumentsPageAsync(true, from, to, q, ct)));

        // Expenses use a separate page reader. Sales and purchases share ListDocumentsPageAsync
        // and differ only by the leading boolean: false for sales, true for purchases.
        group.MapMethods("/expenses/page",
            new[] { HttpMethods.Get, HttpMethods.Post },
            (DateTimeOffset? from, DateTimeOffset? to, GridReadRequest gridQuery, ReportingService reports, ClaimsPrincipal principal, CancellationToken ct) =>
                Read(principal, new[] { "reports.view", "expenses.view" }, gridQuery,
                    q => reports.ListExpensesPageAsync(from, to, q, ct)));

        group.MapMethods("/inventory/page",
            new[] { HttpMethods.Get, HttpMethods.Post },
            (DateTimeOffset? to, GridReadRequest gridQuery, ReportingService reports, ClaimsPrincipal principal, CancellationToken ct) =>
                Read(principal, new[] { "reports.view", "inventory.view" }, gridQuery,
                    q => reports.ListInventoryPageAsync(to, q, ct)));

        group.MapMethods("/receivables-payables/page",
            new[] { HttpMethods.Get, HttpMethods.Post },
            (DateTimeOffset? to, GridReadRequest gridQuery, ReportingService reports, ClaimsPrincipal principal, CancellationToken ct) =>
                Read(principal, new[] { "reports.view", "customers.view", "suppliers.view" }, gridQuery,
                    q => reports.ListBalancesPageAsync(to, q, ct)));

        // Uses the same category splitting as the non-paged documents route: blank becomes null,
        // and entries are trimmed with empty ones dropped.
        group.MapMethods("/documents/page",
            new[] { HttpMethods.Get, HttpMethods.Post },
            (DateTimeOffset? from, DateTimeOffset? to, string? categories, string? counterparty, decimal? min, decimal? max,
                GridReadRequest gridQuery, ReportingService reports, ClaimsPrincipal principal, CancellationToken ct) =>
                Read(principal, new[] { "reports.advanced" }, gridQuery,
                    q => reports.ListDetailedPageAsync(from, to,
                        string.IsNullOrWhiteSpace(categories) ? null : categories.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries),
                        counterparty, min, max, q, ct)));
    }

    /// <summary>
    /// Shared handler for every page route. The permission check runs before any query parsing, and
    /// a failure returns an already completed Forbid result without calling the service.
    /// </summary>
    private static Task<IResult> Read<T>(
        ClaimsPrincipal principal,
        string[] permissions,
        GridReadRequest gridQuery,
        Func<GarviLio.Pro.Core.Lists.GridReadQuery, Task<GarviLio.Pro.Core.Lists.ReadPage<T>>> read)
    {
        if (!HasAny(principal, permissions)) return Task.FromResult<IResult>(Results.Forbid());
        // The grid request is converted to a string and parsed. If the parse returns null, a
        // default GridReadQuery is used instead, so an absent or unparseable query still performs
        // a read. The read is handed over as a delegate, so it only runs when
        // GridReadResult.ExecuteAsync invokes it.
        return GridReadResult.ExecuteAsync(() => read(GridPageSql.Parse((string)gridQuery) ?? new GarviLio.Pro.Core.Lists.GridReadQuery()));
    }
}
